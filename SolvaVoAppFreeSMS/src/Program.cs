/*
 * Takes a provider name, id and password from the command line, logs in once, then runs one
 * command per input line until input ends. Bad arguments exit with 2 and a failed login with 1.
 * After login, a failing command's message is printed and the loop goes on.
 */
using System;
using System.Text;

namespace SolvaVo.App.FreeSMS
{
    /// <summary>
    /// FreeSMS &lt;Hanafos|LGTelecom|Megapass|Xpeed&gt; &lt;id&gt; &lt;password&gt;: logs in, then runs the commands typed one a line.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Registers the code-page encodings, which .NET does not offer until a provider is
            // registered, so the legacy EUC-KR encoding can be obtained.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // A wrong number of arguments and a name CreateProvider does not know both give null,
            // and so the usage line.
            ISMSProvider provider = (args.Length == 3) ? CreateProvider(args[0]) : null;
            if (provider == null)
            {
                Console.WriteLine("사용법: FreeSMS <Hanafos|LGTelecom|Megapass|Xpeed> <id> <password>");
                return 2;
            }
            try
            {
                provider.Login(args[1], args[2]);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            Console.WriteLine(provider.Name);
            string line;
            // ReadLine returns null at the end of input, which ends the loop and the program with
            // 0.
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    RunCommand(provider, line.Trim());
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            return 0;
        }

        /// <summary>
        /// Names match case-sensitively, and any other name gives null, which callers must check.
        /// </summary>
        internal static ISMSProvider CreateProvider(string name)
        {
            switch (name)
            {
                case "Hanafos": return new Hanafos();
                case "LGTelecom": return new LGTelecom();
                case "Megapass": return new Megapass();
                case "Xpeed": return new Xpeed();
                default: return null;
            }
        }

        internal static void RunCommand(ISMSProvider provider, string line)
        {
            // At most four words: the first three are cut at spaces and the rest stays whole, so
            // "send A B hello there" gives the message "hello there". An empty line gives an empty
            // command, and nothing is printed.
            string[] words = line.Split(new char[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
            string command = (words.Length > 0) ? words[0] : string.Empty;
            if (command == "status")
            {
                AccountStatus status = provider.GetStatus();
                Console.WriteLine("{0}: {1} / {2}건 사용", status.UserName, status.Used, status.Total);
            }
            else if ((command == "send" || command == "send-reverse") && words.Length == 4)
            {
                SMS package = new SMS();
                package.MyNumber = words[1];
                package.Recipients = new string[] { words[2] };
                package.Message = words[3];
                package.Options = (command == "send-reverse") ? FragmentOptions.ReverseOrder : FragmentOptions.None;
                provider.Send(package);
                Console.WriteLine("보냈습니다.");
            }
            else if (command == "history" && !provider.SupportsHistory || command == "contacts" && !provider.SupportsAddressBook)
            {
                Console.WriteLine("{0}은(는) 이 기능을 지원하지 않습니다.", provider.Name);
            }
            else if (command == "history")
            {
                foreach (SentHistory history in provider.GetHistories())
                {
                    Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}", history.Sent, history.Status, string.Join(",", history.Recipients), history.Message);
                }
            }
            else if (command == "contacts")
            {
                foreach (Contact contact in provider.GetAddressBook())
                {
                    Console.WriteLine("{0}\t{1}\t{2}\t{3}", contact.Name, contact.Mobile, contact.Phone, contact.Email);
                }
            }
            else if (command.Length > 0)
            {
                // Reached for an unknown command, or for a send with fewer than four words.
                Console.WriteLine("명령: status | send <내 번호> <받는 번호> <메시지> | send-reverse <내 번호> <받는 번호> <메시지> | history | contacts");
            }
        }
    }
}
