/*
 * Checks one provider's login and refusal, status counting against a total of 50, and long
 * messages sent in pieces.
 */
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
    /// <summary>
    /// Shares an xUnit collection with ProgramTests, which logs into the same account, so their
    /// tests don't run in parallel.
    /// </summary>
    [Collection("LGTelecom")]
    public class LGTelecomTests
    {
        [Fact]
        public void LoginAcceptsTheRightPasswordAndRefusesAWrongOne()
        {
            Providers.LogIn("LGTelecom", "lguser", "lg1234");
            Providers.AssertRefused("LGTelecom", "lguser", "wrong", "로그인할 수 없습니다. ID, 비밀 번호를 확인하십시오.");
        }

        [Fact]
        public void StatusCountsTheMessagesSent()
        {
            Providers.AssertStatusCountsASend(Providers.LogIn("LGTelecom", "lguser", "lg1234"), "이순신", 50);
        }

        [Fact]
        public void LongMessagesAreSentInPiecesInOrderAndBackToFront()
        {
            Providers.AssertLongMessagesSentInPieces(Providers.LogIn("LGTelecom", "lguser", "lg1234"), "0102000001", "0102000002");
        }
    }
}
