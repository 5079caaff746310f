/*
 * Checks where a message is cut: the limit is 80 bytes, with two bytes for each Korean character
 * and one for each ASCII letter.
 */
using System.Linq;
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
    public class SMSTests
    {
        static SMS Package(string message)
        {
            return new SMS() { MyNumber = "0101112222", Recipients = new string[] { "0103334444" }, Message = message, Options = FragmentOptions.ReverseOrder };
        }

        [Fact]
        public void FragmentationIsRequiredPastEightyBytes()
        {
            // 40 Korean characters are exactly 80 bytes and fit, 41 are 82 bytes and must be
            // split, and 80 letters are 80 bytes and fit.
            Assert.False(Package(new string('가', 40)).FragmentationRequired);
            Assert.True(Package(new string('가', 41)).FragmentationRequired);
            Assert.False(Package(new string('a', 80)).FragmentationRequired);
        }

        [Fact]
        public void FragmentCutsBeforeATwoByteCharacterWouldCrossByteEighty()
        {
            SMS package = Package("a" + new string('가', 40));
            SMS[] pieces = package.Fragment();

            // "a" plus 39 characters is 79 bytes, and one more would make 81, so the piece ends
            // there and the last character goes alone.
            Assert.Equal(new string[] { "a" + new string('가', 39), "가" }, pieces.Select(piece => piece.Message));
            // Every piece shares the original's recipients array and keeps its options and sender
            // number.
            Assert.All(pieces, piece => Assert.Same(package.Recipients, piece.Recipients));
            Assert.All(pieces, piece => Assert.Equal(FragmentOptions.ReverseOrder, piece.Options));
            Assert.All(pieces, piece => Assert.Equal(package.MyNumber, piece.MyNumber));
        }

        [Fact]
        public void FragmentCutsAtEightyBytesAndSendsNoEmptyPiece()
        {
            Assert.Equal(new string[] { new string('가', 40), "가" }, Package(new string('가', 41)).Fragment().Select(piece => piece.Message));
            // 80 characters are 160 bytes and give exactly two full pieces, with no empty third.
            Assert.Equal(new string[] { new string('가', 40), new string('가', 40) }, Package(new string('가', 80)).Fragment().Select(piece => piece.Message));
        }
    }
}
