using System;
using System.Linq;
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
    /// <summary>
    /// The providers as Program creates them, against the stand-in for their sites (stubs/with-isp-sites).
    /// </summary>
    static class Providers
    {
        internal const string MyNumber = "0101234567";

        internal static ISMSProvider LogIn(string name, string id, string password)
        {
            ISMSProvider provider = Program.CreateProvider(name);
            provider.Login(id, password);
            return provider;
        }

        internal static void AssertRefused(string name, string id, string password, string message)
        {
            Exception refusal = Assert.ThrowsAny<Exception>(() => LogIn(name, id, password));
            Assert.Equal(message, refusal.Message);
        }

        internal static SMS Package(string recipient, string message)
        {
            return new SMS() { MyNumber = MyNumber, Recipients = new string[] { recipient }, Message = message };
        }

        /// <summary>
        /// Three pieces that differ: 40 and 40 Korean characters, then 10.
        /// </summary>
        internal static SMS LongPackage(string recipient, FragmentOptions options)
        {
            SMS package = Package(recipient, new string('가', 40) + new string('나', 40) + new string('다', 10));
            package.Options = options;
            return package;
        }

        internal static SentHistory[] SentTo(ISMSProvider provider, string recipient, string status)
        {
            return provider.GetHistories().Where(history => history.Recipients[0] == recipient && history.Status == status).ToArray();
        }

        internal static string[] ContactLines(ISMSProvider provider)
        {
            return provider.GetAddressBook().Select(contact => string.Join("|", contact.Name, contact.Mobile, contact.Phone, contact.Email)).ToArray();
        }

        /// <summary>
        /// Reads the status before and after a message is sent to two recipients: each counts as used.
        /// </summary>
        internal static void AssertStatusCountsASend(ISMSProvider provider, string userName, int total)
        {
            AccountStatus before = provider.GetStatus();
            SMS package = Package("0102000000", "안녕하세요");
            package.Recipients = new string[] { "0102000000", "0102000010" };
            provider.Send(package);
            AccountStatus after = provider.GetStatus();

            Assert.Equal(userName, after.UserName);
            Assert.Equal(total, after.Total);
            Assert.Equal(before.Used + 2, after.Used);
            Assert.Single(SentTo(provider, "0102000010", "성공"));
        }

        /// <summary>
        /// Sends a long message in order to one recipient and back to front to another, and reads
        /// both back in the history in the order the pieces were sent.
        /// </summary>
        internal static void AssertLongMessagesSentInPieces(ISMSProvider provider, string inOrder, string backToFront)
        {
            string[] pieces = LongPackage(inOrder, FragmentOptions.None).Fragment().Select(piece => piece.Message).ToArray();
            provider.Send(LongPackage(inOrder, FragmentOptions.None));
            provider.Send(LongPackage(backToFront, FragmentOptions.ReverseOrder));

            Assert.Equal(pieces, SentTo(provider, inOrder, "성공").Select(history => history.Message));
            Assert.Equal(pieces.Reverse(), SentTo(provider, backToFront, "성공").Select(history => history.Message));
        }
    }
}
