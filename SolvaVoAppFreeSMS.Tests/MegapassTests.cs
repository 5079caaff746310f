/*
 * Runs the shared Providers checks for one provider: login and refusal, a status total of 110,
 * long messages in pieces and the address book.
 */
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
    public class MegapassTests
    {
        [Fact]
        public void LoginAcceptsTheRightPasswordAndRefusesAWrongOne()
        {
            Providers.LogIn("Megapass", "megauser", "mega1234");
            Providers.AssertRefused("Megapass", "megauser", "wrong", "로그인할 수 없습니다. ID, 비밀 번호를 확인하십시오.");
        }

        [Fact]
        public void StatusCountsTheMessagesSentAgainstTheQuotaWithItsBonus()
        {
            Providers.AssertStatusCountsASend(Providers.LogIn("Megapass", "megauser", "mega1234"), "강감찬", 110);
        }

        [Fact]
        public void LongMessagesAreSentInPiecesInOrderAndBackToFront()
        {
            Providers.AssertLongMessagesSentInPieces(Providers.LogIn("Megapass", "megauser", "mega1234"), "0102000001", "0102000002");
        }

        [Fact]
        public void AddressBookListsTheContacts()
        {
            // Contact fields are joined with "|", so the second contact, which has no phone
            // number, shows two bars side by side.
            Assert.Equal(new string[] { "을지문덕|010-5555-6666|02-333-4444|eulji@example.com", "계백|010-7777-8888||gye@example.com" },
                Providers.ContactLines(Providers.LogIn("Megapass", "megauser", "mega1234")));
        }
    }
}
