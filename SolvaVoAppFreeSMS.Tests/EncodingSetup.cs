using System.Runtime.CompilerServices;
using System.Text;

namespace SolvaVo.App.FreeSMS.Tests
{
    static class EncodingSetup
    {
        /// <summary>
        /// EUC-KR, which SMS and every provider use, as Program.Main registers it.
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterCodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
