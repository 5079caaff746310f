/*
 * Drives Program.RunCommand as the console loop would, capturing what it prints by swapping
 * Console.Out for a StringWriter.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
    [Collection("LGTelecom")]
    public class ProgramTests
    {
        [Fact]
        public void SendTakesTheRestOfTheLineAndAnUnsupportedCommandIsSaidSo()
        {
            ISMSProvider provider = Providers.LogIn("LGTelecom", "lguser", "lg1234");
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The message is the fourth word and keeps the rest of the line, so its spaces and
                // comma survive into one sent message.
                Program.RunCommand(provider, "send 0191234567 0102000009 안녕 하세요, 여러분");
                Program.RunCommand(provider, "contacts");
            }
            finally
            {
                // Restored in finally, so a command that throws doesn't leave later tests writing
                // into this StringWriter.
                Console.SetOut(console);
            }

            Assert.Equal(new string[] { "안녕 하세요, 여러분" }, Providers.SentTo(provider, "0102000009", "성공").Select(history => history.Message));
            Assert.Equal("보냈습니다." + Environment.NewLine + "LG 텔레콤은(는) 이 기능을 지원하지 않습니다." + Environment.NewLine, output.ToString());
        }
    }
}
