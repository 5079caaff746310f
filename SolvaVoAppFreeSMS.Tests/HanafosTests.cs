/*
 * Runs one provider through the shared checks in Providers: login and refusal, status counts, long
 * messages sent in pieces, the quota case and the address book. Each test logs in afresh through
 * Program.CreateProvider, so no session carries over between tests.
 */
using System;
using System.Linq;
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
    public class HanafosTests
    {
        [Fact]
        public void LoginAcceptsTheRightPasswordAndRefusesAWrongOne()
        {
            // LogIn throws when the site refuses, so reaching the next line means the right
            // password was accepted.
            Providers.LogIn("Hanafos", "hong", "hong1234");
            Providers.AssertRefused("Hanafos", "hong", "wrong", "로그인할 수 없습니다. ID, 비밀 번호를 확인하십시오.");
        }

        [Fact]
        public void StatusCountsTheMessagesSentAgainstThePlan()
        {
            Providers.AssertStatusCountsASend(Providers.LogIn("Hanafos", "hong", "hong1234"), "홍길동", 50);
        }

        [Fact]
        public void LongMessagesAreSentInPiecesInOrderAndBackToFront()
        {
            Providers.AssertLongMessagesSentInPieces(Providers.LogIn("Hanafos", "hong", "hong1234"), "0102000001", "0102000002");
        }

        [Fact]
        public void AMessagePastTheQuotaIsInTheFailedList()
        {
            // This account has no free messages left: Send throws, the total reads 0, and the
            // message is recorded with the "실패" (failed) status.
            ISMSProvider hanafos = Providers.LogIn("Hanafos", "online", "online1234");
            Assert.Throws<InvalidOperationException>(() => hanafos.Send(Providers.Package("0102000003", "무료 건수 초과")));

            Assert.Equal(0, hanafos.GetStatus().Total);
            Assert.Equal(new string[] { "무료 건수 초과" }, Providers.SentTo(hanafos, "0102000003", "실패").Select(history => history.Message));
        }

        [Fact]
        public void AddressBookListsTheContacts()
        {
            Assert.Equal(new string[] { "이몽룡|010-1111-2222|02-555-1234|mong@example.com", "성춘향|010-3333-4444|031-777-5678|chun@example.com" },
                Providers.ContactLines(Providers.LogIn("Hanafos", "hong", "hong1234")));
        }
    }
}
