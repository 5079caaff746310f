/*
 * Sends SMS messages and reads account data from a Korean web SMS service by driving one EUC-KR
 * web agent. It logs in with a form post, then scrapes the address book, the sent and failed
 * histories and the remaining quota out of the returned HTML, and posts messages. Each public
 * method points the shared agent at a page with GoToNext, attaches a post handler when it needs to
 * post, then reads the whole reply with SendRequestAndReadAllHtml. Scraping finds a fixed marker
 * with IndexOf, skips past it and cuts the text up to the next '<'. Long messages are split into
 * fragments and sent one request at a time, with pauses between them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SolvaVo.Library.Web;

namespace SolvaVo.App.FreeSMS
{
    class Hanafos : ISMSProvider
    {
        /// <summary>
        /// Single agent shared by every method, which retargets it on each call, so concurrent
        /// calls on one instance would interleave page and post state.
        /// </summary>
        private SWebAgent TheWebAgent;
        private Encoding TheKoreanEncoding;

        public Hanafos()
        {
            // The same encoding goes to the agent for reading replies and to the StringPost in
            // SendAtomic for encoding the message, so Korean text is handled as EUC-KR both ways.
            TheKoreanEncoding = Encoding.GetEncoding("EUC-KR");
            TheWebAgent = new SWebAgent(TheKoreanEncoding);
        }

        public bool SupportsHistory
        {
            get { return true; }
        }

        public bool SupportsAddressBook
        {
            get { return true; }
        }

        public string Name
        {
            get { return "하나포스"; }
        }

        public Contact[] GetAddressBook()
        {
            // Each contact is four consecutive cells carrying the same marker, read in order as
            // name, mobile, phone and email; endIndex carries each search past the cell just
            // consumed.
            TheWebAgent.GoToNext("http://msnzone.hanafos.com/mypage/xls.asp");
            string contents = TheWebAgent.SendRequestAndReadAllHtml();
            int startIndex = 0;
            int endIndex = 0;
            List<Contact> returnValue = new List<Contact>();
            while (true)
            {
                startIndex = contents.IndexOf(@"<td class=xl25 width=80 style='border-left:none;width:60pt'>", endIndex);
                // Only the first cell of a record is tested for absence, so a record is expected
                // to have all four cells once its first cell is found.
                if (startIndex < 0) break;
                startIndex += @"<td class=xl25 width=80 style='border-left:none;width:60pt'>".Length;
                endIndex = contents.IndexOf("<", startIndex);
                string name = contents.Substring(startIndex, endIndex - startIndex);

                startIndex = contents.IndexOf(@"<td class=xl25 width=80 style='border-left:none;width:60pt'>", endIndex);
                startIndex += @"<td class=xl25 width=80 style='border-left:none;width:60pt'>".Length;
                endIndex = contents.IndexOf("<", startIndex);
                string mobile = contents.Substring(startIndex, endIndex - startIndex);

                startIndex = contents.IndexOf(@"<td class=xl25 width=80 style='border-left:none;width:60pt'>", endIndex);
                startIndex += @"<td class=xl25 width=80 style='border-left:none;width:60pt'>".Length;
                endIndex = contents.IndexOf("<", startIndex);
                string phone = contents.Substring(startIndex, endIndex - startIndex);

                startIndex = contents.IndexOf(@"<td class=xl25 width=80 style='border-left:none;width:60pt'>", endIndex);
                startIndex += @"<td class=xl25 width=80 style='border-left:none;width:60pt'>".Length;
                endIndex = contents.IndexOf("<", startIndex);
                string email = contents.Substring(startIndex, endIndex - startIndex);

                Contact person = new Contact(name, mobile, phone, email);
                returnValue.Add(person);
            }
            return returnValue.ToArray();
        }

        public SentHistory[] GetHistories()
        {
            // Korean culture rules for DateTime.Parse of the scraped date text.
            CultureInfo provider =
                new CultureInfo("ko-KR");

            TheWebAgent.GoToNext(@"http://smszone.hanafos.com/MyPage/SMS_List_Details_pop.asp");
            string contents = TheWebAgent.SendRequestAndReadAllHtml();
            int startIndex = 0;
            int endIndex = 0;
            List<SentHistory> returnValue = new List<SentHistory>();
            while (true)
            {
                // A record is the text following wrap="hard">, then the recipient after the '>'
                // that closes the next checkbox input, then the date after the colour marker.
                startIndex = contents.IndexOf(@"wrap=""hard"">", endIndex);
                if (startIndex == -1) break;
                startIndex += @"wrap=""hard"">".Length;
                endIndex = contents.IndexOf("<", startIndex);
                string message = contents.Substring(startIndex, endIndex - startIndex);

                startIndex = contents.IndexOf(@"checkbox", endIndex);
                startIndex = contents.IndexOf(">", startIndex);
                startIndex += ">".Length;
                endIndex = contents.IndexOf("<", startIndex);
                string number = contents.Substring(startIndex, endIndex - startIndex);

                startIndex = contents.IndexOf("#D83D00\">", endIndex);
                startIndex += "#D83D00\">".Length;
                endIndex = contents.IndexOf("<", startIndex);
                string date = contents.Substring(startIndex, endIndex - startIndex);
                SentHistory history = new SentHistory();
                history.Message = message;
                history.Recipients = new string[] { number };
                history.Sent = DateTime.Parse(date, provider);
                // Every record from this page gets the success status string.
                history.Status = "성공";
                returnValue.Add(history);
            }

            // The second page lists failed sends in the same layout but with no date, so Sent is
            // left unset; these records are appended after the successful ones in the same list.
            TheWebAgent.GoToNext(@"http://smszone.hanafos.com/MyPage/SMS_List_Details2_pop.asp");
            contents = TheWebAgent.SendRequestAndReadAllHtml();
            startIndex = 0;
            endIndex = 0;
            while (true)
            {
                startIndex = contents.IndexOf(@"wrap=""hard"">", endIndex);
                if (startIndex == -1) break;
                startIndex += @"wrap=""hard"">".Length;
                endIndex = contents.IndexOf("<", startIndex);
                string message = contents.Substring(startIndex, endIndex - startIndex);

                startIndex = contents.IndexOf(@"checkbox", endIndex);
                startIndex = contents.IndexOf(">", startIndex);
                startIndex += ">".Length;
                endIndex = contents.IndexOf("<", startIndex);
                string number = contents.Substring(startIndex, endIndex - startIndex);

                SentHistory history = new SentHistory();
                history.Message = message;
                history.Recipients = new string[] { number };
                history.Status = "실패";
                returnValue.Add(history);
            }
            return returnValue.ToArray();
        }

        public void Login(string id, string password)
        {
            TheWebAgent.GoToNext("http://xlogon.hanafos.com/signup/proc.asp");
            StringPost loginForm = new StringPost();
            // The body is added raw, already URL-encoded, so id and password are escaped here with
            // null treated as empty; the redir value is a pre-encoded return address.
            loginForm.AddRawItems("redir=http%3A%2F%2Fsmszone.hanafos.com%2Fdefault_msg.asp%26ispopup%3D0&isencrypted=no&AutoFlag=0&userid=" + Uri.EscapeDataString(id ?? string.Empty) + @"&passwd=" + Uri.EscapeDataString(password ?? string.Empty));
            TheWebAgent.ThePostHandler = loginForm;
            string loginResult = TheWebAgent.SendRequestAndReadAllHtml();

            // Success is judged only by content: if the reply still contains the login-page text,
            // the credentials are treated as rejected; otherwise login is assumed to have worked.
            if (loginResult.Contains("하나포스 로그인"))
            {
                throw new InvalidOperationException("로그인할 수 없습니다. ID, 비밀 번호를 확인하십시오.");
            }
        }

        public AccountStatus GetStatus()
        {
            TheWebAgent.GoToNext(@"http://smszone.hanafos.com/default_msg.asp");
            string contents = TheWebAgent.SendRequestAndReadAllHtml();
            int startIndex = 0;
            int endIndex = 0;
            string userName = string.Empty;
            int totalContracted = 0;
            string leftContracted = string.Empty;

            // 이름
            try
            {
                // Any exception from the three extractions, such as an out-of-range Substring when
                // a marker is missing, is replaced with one generic unexpected-response exception.
                startIndex = contents.IndexOf(@"<td width=""150"" height=""22""><strong>");
                startIndex += @"<td width=""150"" height=""22""><strong>".Length;
                // The user name ends at the first space after the marker.
                endIndex = contents.IndexOf(@" ", startIndex);
                userName = contents.Substring(startIndex, endIndex - startIndex);

                // 계약 유형(최대 건수)
                startIndex = contents.IndexOf(@"<b> ", endIndex);
                startIndex += @"<b> ".Length;
                endIndex = contents.IndexOf(@"<", startIndex);
                string accountType = contents.Substring(startIndex, endIndex - startIndex);
                // The plan name sets the quota total; unrecognised names fall back to 10.
                if (accountType == "하나버드") totalContracted = 100;
                else if (accountType == "플래티넘") totalContracted = 100;
                else if (accountType == "골드") totalContracted = 50;
                else if (accountType == "실버") totalContracted = 50;
                else if (accountType == "일반") totalContracted = 50;
                else if (accountType == "온라인") totalContracted = 0;
                else totalContracted = 10;

                // 남은 건수
                startIndex = contents.IndexOf(@": <b>", endIndex);
                startIndex += @": <b>".Length;
                endIndex = contents.IndexOf(@"<", startIndex);
                leftContracted = contents.Substring(startIndex, endIndex - startIndex);
            }
            catch { throw new Exception("웹 서버의 응답이 예상과 다릅니다."); }

            AccountStatus returnValue = new AccountStatus();
            returnValue.UserName = userName;
            // This parse sits outside the try, so a non-numeric count raises its own exception.
            // Example: plan "골드" gives 50; 30 left yields Used 20 and Total 50. With 120 left on a
            // 100 plan, Total is raised to 120 so Used is 0 rather than negative.
            int leftContractedInteger = Int32.Parse(leftContracted);
            if (leftContractedInteger > totalContracted)
            {
                totalContracted = leftContractedInteger;
            }
            returnValue.Used = totalContracted - leftContractedInteger;
            returnValue.Total = totalContracted;
            return returnValue;
        }

        public void Send(SMS package)
        {
            // Fragments are sent one request each; a failure in any SendAtomic throws and stops
            // the remaining fragments.
            if (package.FragmentationRequired)
            {
                SMS[] fragments = package.Fragment();
                if ((package.Options & FragmentOptions.ReverseOrder) == FragmentOptions.ReverseOrder)
                {
                    // With ReverseOrder, three fragments go out as indexes 2, 1 and 0.
                    for (int index = fragments.Length - 1; index >= 0; index--)
                    {
                        SendAtomic(fragments[index]);
                        // Sleeps one second between sends but not after the last, so three
                        // fragments take two pauses.
                        if (index != 0) System.Threading.Thread.Sleep(1000);
                    }
                }
                else
                {
                    for (int index = 0; index < fragments.Length; index++)
                    {
                        SendAtomic(fragments[index]);
                        if (index != fragments.Length - 1) System.Threading.Thread.Sleep(1000);
                    }
                }
            }
            else
            {
                SendAtomic(package);
            }
        }

        private void SendAtomic(SMS package)
        {
            TheWebAgent.GoToNext(@"http://smszone.hanafos.com/sending/SMS_process.asp");
            StringPost parameters = new StringPost(TheKoreanEncoding);
            parameters.AddItem("Msg", package.Message);
            parameters.AddItem("EmoIdx", 0);
            parameters.AddItem("SendLenCount", 1);
            // Dashes are stripped from each number and the comma-joined list is padded with a run
            // of empty comma-separated slots.
            parameters.AddItem("var_ToNumList", string.Join(",", package.Recipients).Replace("-", "") + ",,,,,,,,,,,,,,,,,,,,,,,,,,,,,");
            parameters.AddItem("var_FromNum", package.MyNumber.Replace("-", ""));
            parameters.AddItem("var_Reserved", "F");
            parameters.AddItem("ReserveTime", "2008-02-29 01:44:00");
            parameters.AddItem("aCHK", "ok");
            parameters.AddItem("Cplmi", 0);
            parameters.AddItem("vurl", 103);

            TheWebAgent.ThePostHandler = parameters;
            // Success is detected only by the sent confirmation text in the reply; anything else,
            // including a changed page, throws.
            if (!TheWebAgent.SendRequestAndReadAllHtml().Contains("전송되었습니다."))
            {
                throw new InvalidOperationException("문자 메시지를 보낼 수 없습니다.");
            }
        }
    }
}
