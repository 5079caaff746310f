using System;
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
    public class SendTests
    {
        /// <summary>
        /// Without a session the site refuses the message, and Send says so.
        /// </summary>
        [Theory]
        [InlineData("LGTelecom")]
        [InlineData("Megapass")]
        [InlineData("Xpeed")]
        public void AMessageTheSiteRefusesThrows(string name)
        {
            Assert.Throws<InvalidOperationException>(() => Program.CreateProvider(name).Send(Providers.Package("0102000011", "로그인 없이")));
        }
    }
}
