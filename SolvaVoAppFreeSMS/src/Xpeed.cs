/*
 * Implements the SMS provider contract by scraping the web pages of one portal with a single
 * shared web agent that reads and writes pages as EUC-KR. Login must run first: it posts the
 * credentials, checks the returned error field, then posts a second confirmation form, so the
 * agent holds the logged-in session for the later calls. GetStatus, GetHistories and Send then
 * fetch pages and cut values out of the raw HTML by searching for fixed marker strings. The
 * address book is not supported.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SolvaVo.Library.Web;
using System.Globalization;

namespace SolvaVo.App.FreeSMS
{
    class Xpeed : ISMSProvider
    {
        /// <summary>
        /// Shared by every method. Each request is made by calling GoToNext with the URL,
        /// optionally setting ThePostHandler, then calling SendRequestAndReadAllHtml.
        /// </summary>
        SWebAgent TheWebAgent;
        /// <summary>
        /// One EUC-KR instance used for the agent, for FormEncode and for the message post in
        /// SendAtomic.
        /// </summary>
        Encoding TheKoreanEncoding;

        public Xpeed()
        {
            TheKoreanEncoding = Encoding.GetEncoding("EUC-KR");
            TheWebAgent = new SWebAgent(TheKoreanEncoding);
        }

        #region ISMSProvider 멤버

        public bool SupportsHistory
        {
            get { return true; }
        }

        public bool SupportsAddressBook
        {
            get { return false; }
        }

        public string Name
        {
            get { return "엑스피드(파워콤)"; }
        }

        public Contact[] GetAddressBook()
        {
            return null;
        }

        public SentHistory[] GetHistories()
        {
            // Dates on the history page are parsed with Korean culture rules.
            CultureInfo culture = new CultureInfo("ko-KR");

            TheWebAgent.GoToNext("http://imory.xpeed.com/imory/sms/mobile/s_sendlist_new1.php");

            // s_sendlist_new1.php
            string data = TheWebAgent.SendRequestAndReadAllHtml();

            int ptr = 0, ptr2 = 0;

            List<SentHistory> histories = new List<SentHistory>();

            // ptr2 carries the search position forward, so each pass starts after the previous
            // row's date cell and reads the next row; the loop ends when no further ID cell is
            // found.
            while (true)
            {
                ptr = data.IndexOf("<td width='20' class='line14' align='center'>", ptr2);
                if (ptr == -1)
                    break;

                ptr += "<td width='20' class='line14' align='center'>".Length;
                ptr2 = data.IndexOf("<", ptr);
                string id = data.Substring(ptr, ptr2 - ptr);

                ptr = data.IndexOf("<td width='94' class='line14' align='center'>", ptr2);
                ptr += "<td width='94' class='line14' align='center'>".Length;
                ptr2 = data.IndexOf("<", ptr);
                string recipient = data.Substring(ptr, ptr2 - ptr);

                // The status text follows the first closing quote-and-bracket after the recipient
                // cell.
                ptr = data.IndexOf("\">", ptr2);
                ptr += "\">".Length;
                ptr2 = data.IndexOf("<", ptr);
                string statusString = data.Substring(ptr, ptr2 - ptr);

                ptr = data.IndexOf("<td width='114' class='line14' align='center'>", ptr2);
                ptr += "<td width='114' class='line14' align='center'>".Length;
                ptr2 = data.IndexOf("<", ptr);
                string dateString = data.Substring(ptr, ptr2 - ptr);

                DateTime sent = DateTime.Parse(dateString, culture);

                SentHistory history = new SentHistory();
                history.ID = id;
                // Rows from this page carry ID, date and status but no message text.
                history.Recipients = new string[] { recipient };
                history.Sent = sent;
                history.Status = statusString;

                histories.Add(history);
            }

            // SMS_List_Details2_pop.asp

            TheWebAgent.GoToNext("http://smszone.hanafos.com/MyPage/SMS_List_Details2_pop.asp");

            data = TheWebAgent.SendRequestAndReadAllHtml();

            ptr = 0;
            ptr2 = 0;

            // The second page lists failed messages. Each entry takes its text from a textarea and
            // its recipient from the text after the next checkbox tag.
            while (true)
            {
                ptr = data.IndexOf("wrap=\"hard\">", ptr2);
                if (ptr == -1)
                    break;

                ptr += "wrap=\"hard\">".Length;
                ptr2 = data.IndexOf("<", ptr);
                string message = data.Substring(ptr, ptr2 - ptr);

                ptr = data.IndexOf("checkbox", ptr2);
                ptr = data.IndexOf(">", ptr);
                ptr += ">".Length;
                ptr2 = data.IndexOf("<", ptr);
                string recipient = data.Substring(ptr, ptr2 - ptr);

                SentHistory history = new SentHistory();
                history.Message = message;
                history.Recipients = new string[] { recipient };
                // Entries from this page get a fixed failure status and no ID or sent time.
                history.Status = "실패";

                histories.Add(history);
            }

            return histories.ToArray();
        }

        public void Login(string id, string password)
        {
            TheWebAgent.GoToNext("http://www.xpeed.com/xpeed/ImoryLogin.pcj");

            StringPost post = new StringPost();
            string encodedId = FormEncode(id);
            string encodedPassword = FormEncode(password);
            // AddRawItems receives text that is already form-encoded, so the ID and password go
            // through FormEncode first; both are sent twice, under two sets of field names.
            post.AddRawItems("retUrl=http%3A%2F%2Fimory.xpeed.com%2Fimory%2Flogin%2FloginCheck.html&imErrUrl=http%3A%2F%2Fimory.xpeed.com%2Fimory%2Flogin%2Findex.html&mbrId=" + encodedId + "&mbrPasswd=" + encodedPassword + "&siteGb=IMORY&imTarget=self&imSaveUserIdYn=&imRetUrl=http%3A%2F%2Fimory.xpeed.com%2Fimory%2Findex.html&iUserId=" + encodedId + "&iUserPasswd=" + encodedPassword + "&x=21&y=16");
            TheWebAgent.ThePostHandler = post;
            string data = TheWebAgent.SendRequestAndReadAllHtml();

            int ptr = 0, ptr2 = 0;
            // The login response holds a hidden imErrMsg field. If the field is missing, the page
            // is not the expected one; if its value is empty, the login succeeded.
            ptr = data.IndexOf("\"imErrMsg\" value=\"");
            if (ptr == -1)
                throw new InvalidOperationException("웹 서버의 응답이 예상과 다릅니다.");
            ptr += "\"imErrMsg\" value=\"".Length;
            ptr2 = data.IndexOf("\"", ptr);
            string errMsg = data.Substring(ptr, ptr2 - ptr);

            if (errMsg.Length > 0)
                throw new InvalidOperationException("로그인할 수 없습니다. " + errMsg);

            // 이렇게 한 번 더 해줘야 한다!! 이게 있다면 로그인 실패이다!!!
            TheWebAgent.GoToNext("http://imory.xpeed.com/imory/login/loginCheck.html");

            StringPost post2 = new StringPost();
            // The second post sends only the encoded ID to the login check page. A response that
            // redirects through a script to the member page makes the call throw, with text asking
            // the user to register for the add-on service first.
            post2.AddRawItems("mbrId=" + encodedId + "&dbSize=&svcYn=&imErrMsg=&imTarget=self&imSaveUserIdYn=&imRetUrl=http%3A%2F%2Fimory.xpeed.com%2Fimory%2Findex.html&retUrl=http%3A%2F%2Fimory.xpeed.com%2Fimory%2Flogin%2FloginCheck.html&addYn=Y");
            TheWebAgent.ThePostHandler = post2;
            data = TheWebAgent.SendRequestAndReadAllHtml();

            if (data.Contains("<script>location.replace('/imory/member/');</script>"))
                throw new Exception("http://imory.xpeed.com/에 가서 부가 사용 등록을 하신 후 문자 메시지를 보낼 수 있습니다. " + errMsg);
        }

        /// <summary>
        /// Percent-encodes the EUC-KR bytes of value. Letters, digits and the characters - _ . ~
        /// are kept, and every other byte becomes %XX. For example "a b" gives "a%20b", and a
        /// Hangul syllable, which is two bytes in EUC-KR, gives two %XX groups. Null is treated as
        /// an empty string.
        /// </summary>
        string FormEncode(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in TheKoreanEncoding.GetBytes(value ?? string.Empty))
            {
                if ((b >= 'a' && b <= 'z') || (b >= 'A' && b <= 'Z') || (b >= '0' && b <= '9') || b == '-' || b == '_' || b == '.' || b == '~')
                    sb.Append((char)b);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        public AccountStatus GetStatus()
        {
            TheWebAgent.GoToNext("http://imory.xpeed.com/imory/sms/mobile/mobile2.php");

            string data = TheWebAgent.SendRequestAndReadAllHtml();

            string used = string.Empty;
            string name = string.Empty;

            // Any failure while locating the markers is rethrown as one generic exception.
            // int.Parse runs after this block, so a non-numeric count surfaces as a
            // FormatException instead.
            try
            {
                int ptr = 0, ptr2 = 0;

                // The text between this label and the next single quote is the remaining free
                // count, not the used count.
                ptr = data.IndexOf("무료건수 :");
                ptr += "무료건수 :".Length;
                ptr2 = data.IndexOf("'", ptr);
                used = data.Substring(ptr, ptr2 - ptr);

                ptr = data.IndexOf("class=\"white\"><b>", ptr2);
                ptr += "class=\"white\"><b>".Length;
                ptr2 = data.IndexOf("<", ptr);
                name = data.Substring(ptr, ptr2 - ptr);
            }
            catch
            {
                throw new Exception("웹 서버의 응답이 예상과 다릅니다.");
            }

            AccountStatus status = new AccountStatus();
            status.UserName = name;
            // The total is fixed at 300, so a page showing a remaining count of 120 yields Used =
            // 180.
            status.Used = 300 - int.Parse(used);
            status.Total = 300;

            return status;
        }

        public void Send(SMS package)
        {
            // A message that needs splitting is sent as separate fragments. They go last to first
            // when the ReverseOrder flag is set, otherwise in order.
            if (package.FragmentationRequired)
            {
                SMS[] fragments = package.Fragment();

                if ((package.Options & FragmentOptions.ReverseOrder) == FragmentOptions.ReverseOrder)
                {
                    for (int i = fragments.Length - 1; i >= 0; i--)
                        SendAtomic(fragments[i]);
                }
                else
                {
                    for (int i = 0; i < fragments.Length; i++ )
                        SendAtomic(fragments[i]);
                }
            }
            else
                SendAtomic(package);
        }

        void SendAtomic(SMS package)
        {
            // Sends one POST per recipient, each time returning to the send page first. The first
            // response without the success text throws, and recipients earlier in the list have
            // already been sent.
            foreach (string recipient in package.Recipients)
            {
                TheWebAgent.GoToNext("http://imory.xpeed.com/imory/sms/mobile/msg_send.php");
                // Unlike the login posts, this one is built with AddItem and given the shared
                // encoding, so the message text is not passed through FormEncode.
                StringPost post = new StringPost(TheKoreanEncoding);
                post.AddItem("msg", package.Message);
                post.AddItem("msglen");
                post.AddItem("remainFreeStr");
                post.AddItem("recv_temp");
                post.AddItem("rCount", 1);
                post.AddItem("phone", package.MyNumber);
                post.AddItem("year", "2008");
                post.AddItem("month", "02");
                post.AddItem("day", "29");
                post.AddItem("hour");
                post.AddItem("minute");
                post.AddItem("recv", recipient);
                post.AddItem("sendCount", 1);
                post.AddItem("svcId", "SMS");
                // Reservation is off and the send time is NOW, so the scheduling fields above do
                // not set a delivery time.
                post.AddItem("resvFlag", "N");
                post.AddItem("sendTime", "NOW");

                post.AddItem("msg_type", 0);
                TheWebAgent.ThePostHandler = post;
                if (!TheWebAgent.SendRequestAndReadAllHtml().Contains("전송되었습니다."))
                    throw new InvalidOperationException("문자 메시지를 보낼 수 없습니다.");
            }
        }

        #endregion
    }
}
