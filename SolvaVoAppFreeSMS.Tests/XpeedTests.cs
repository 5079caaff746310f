/*
 * Checks one provider's login with its two kinds of refusal, a status total of 300, and a long
 * message sent in pieces.
 */
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
    public class XpeedTests
    {
        [Fact]
        public void LoginRefusesAWrongPasswordAndAnAccountNotSignedUp()
        {
            Providers.LogIn("Xpeed", "xpuser", "xp1234");
            Providers.AssertRefused("Xpeed", "xpuser", "wrong", "로그인할 수 없습니다. 아이디 또는 비밀번호가 올바르지 않습니다.");
            // An account that has not registered for the messaging service is refused with a
            // message of its own.
            Providers.AssertRefused("Xpeed", "nosms", "nosms1234", "http://imory.xpeed.com/에 가서 부가 사용 등록을 하신 후 문자 메시지를 보낼 수 있습니다. ");
        }

        [Fact]
        public void StatusCountsTheMessagesSent()
        {
            Providers.AssertStatusCountsASend(Providers.LogIn("Xpeed", "xpuser", "xp1234"), "유관순", 300);
        }

        [Fact]
        public void ALongMessageIsSentInPieces()
        {
            ISMSProvider xpeed = Providers.LogIn("Xpeed", "xpuser", "xp1234");
            // 40, 40 and 10 Korean characters are 80, 80 and 20 bytes, so three pieces are
            // recorded as sent.
            xpeed.Send(Providers.LongPackage("0102000001", FragmentOptions.None));

            Assert.Equal(3, Providers.SentTo(xpeed, "0102000001", "성공").Length);
        }
    }
}
