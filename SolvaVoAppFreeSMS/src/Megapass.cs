/*
 * Implements an SMS provider by scripting a web site's pages over HTTP and scraping the HTML and
 * CSV text that comes back. All calls share one SWebAgent, so whatever it keeps between requests
 * carries from Login into the later address-book, history, status and send requests. Each request
 * follows the same pattern: pick the page with GoToNext, attach a StringPost if there is form
 * data, then send and read. Every parser finds values by searching for fixed markers and taking
 * the text up to the next delimiter.
 */
using System;
using System.Text;
using System.Collections.Generic;
using SolvaVo.Library.Web;

namespace SolvaVo.App.FreeSMS
{
    class Megapass: ISMSProvider
    {
        /// <summary>
        /// The one agent that every method drives, in sequence; each method sets its target page
        /// and post handler just before sending.
        /// </summary>
        SWebAgent TheWebAgent;
        Encoding TheKoreanEncoding;

        public Megapass()
        {
            // The same EUC-KR encoding is given to the agent and to the send form, so Korean text
            // is encoded the same way in requests and responses.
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
            get { return "메가패스"; }
        }

        public Contact[] GetAddressBook()
        {
            TheWebAgent.GoToNext("http://mzsms.megapass.net/MegaSms/mobile/sms/address_downloader.html");
            StringPost post = new StringPost();
            post.AddRawItems("param=LIST&type=csv");

            TheWebAgent.ThePostHandler = post;
            string addressbook = TheWebAgent.SendRequestAndReadAllHtml();

            // The reply is CRLF-separated CSV with '|' between fields; a line reading "a|b|c|d"
            // becomes Contact("a","b","c","d"). Only lines ending in CRLF are read, so a final
            // line without one is not read.
            int begin = 0, end = 0;
            begin = addressbook.IndexOf("\r\n") + "\r\n".Length; //skip the header
            List<Contact> list = new List<Contact>();

            while ((end = addressbook.IndexOf("\r\n", begin)) >= 0)
            {
                string line = addressbook.Substring(begin, end - begin);
                string[] field = line.Split('|');
                Contact one = new Contact(field[0], field[1], field[2], field[3]);
                list.Add(one);
                begin = end + "\r\n".Length;
            }

            return list.ToArray();
        }

        public SentHistory[] GetHistories()
        {
            TheWebAgent.GoToNext("http://mzsms.megapass.net/MegaSms/mobile/sms/send_list.html");
            string result = TheWebAgent.SendRequestAndReadAllHtml();
            
            int begin = 0, end = 0;
            List<SentHistory> list = new List<SentHistory>();

            while (true)
            {
                // Each pass starts searching at the previous record's end. Records are read in the
                // order td2, td3, td4, title, value, and each search starts where the last one
                // stopped, so the fields are matched in page order.
                begin = result.IndexOf("\"td2\">", end); //ID
                if (begin == -1)
                    break;
                begin += "\"td2\">".Length;
                end = result.IndexOf("<", begin);
                string ID = result.Substring(begin, end - begin);

                // An empty td2 cell ends the list, just as a missing td2 marker does.
                if (ID.Length == 0)
                    break;

                begin = result.IndexOf("\"td3\">", end); //Sent Datetime
                begin += "\"td3\">".Length;
                end = result.IndexOf("<", begin);
                string sent = result.Substring(begin, end - begin);

                begin = result.IndexOf("\"td4\">", end); //Recipient. It's not a number, but KT Mega call it 0101234567 외 n(number of other recipients)
                begin += "\"td4\">".Length;
                end = result.IndexOf("<", begin);
                string recipient = result.Substring(begin, end - begin);

                begin = result.IndexOf("title=\"", end) + "title=\"".Length;
                end = result.IndexOf("\"", begin);
                string status = result.Substring(begin, end - begin);

                begin = result.IndexOf("value=\"", end) + "value=\"".Length;
                end = result.IndexOf("\"", begin);
                string message = result.Substring(begin, end - begin);

                SentHistory sh = new SentHistory
                {
                    ID = ID,
                    Recipients = new string[] { recipient },
                    Message = message,
                    Sent = DateTime.Parse(sent),
                    Status = status
                };
                
                list.Add(sh);
            }

            return list.ToArray();
        }

        public void Login(string id, string password)
        {
            TheWebAgent.GoToNext("https://megazone.megapass.net/common/login_form.html");
            
            StringPost post = new StringPost();
            post.AddItem("wbSurl", "http://megazone.megapass.net/top/index.html");
            post.AddItem("ktloginid", id);
            post.AddItem("password", password);

            TheWebAgent.ThePostHandler = post;
            string result = TheWebAgent.SendRequestAndReadAllHtml();

            // The reply to the first post holds a form whose inputs are copied whole into the next
            // post, so the values the server chose are sent back unchanged.
            HtmlFormParser param = new HtmlFormParser();
            param.TolerateStupidity = true;
            param.Parse(ref result);

            TheWebAgent.GoToNext("https://login.megapass.net/auth/loginauth.php");

            StringPost authentication = new StringPost();
            authentication.AddItemRange(param[0].InputElements);
            TheWebAgent.ThePostHandler = authentication;

            result = TheWebAgent.SendRequestAndReadAllHtml();

            // The check searches for the URL-encoded form of "&wbResult=N&", because that is how
            // the value appears in the returned page.
            if (result.Contains("%26wbResult%3DN%26"))
                //wbResult=N means that your login result is not accepted by official results. Your ID and password might be false, or you might be banned. 
                throw new InvalidOperationException("로그인할 수 없습니다. ID, 비밀 번호를 확인하십시오.");

            TheWebAgent.GoToNext("http://withkt.ktmobile.co.kr/auth/saidlogin.php");

            StringPost saidLogin = new StringPost();
            // Reusing param replaces the first parse with the forms from the auth reply; param[0]
            // then refers to that page's first form.
            param.Parse(ref result); //yeah. Same HTML page with different data.
            saidLogin.AddItemRange(param[0].InputElements);
            TheWebAgent.ThePostHandler = saidLogin;

            // The last two requests discard their bodies and are sent only to finish the login
            // chain in order.
            TheWebAgent.SendRequestAndClose();

            TheWebAgent.GoToNext("http://megazone.megapass.net/common/login_auth.html?wbSurl=http://megazone.megapass.net/top/index.html&method=mzLogin&wbResult=Y&wbCoop=megazone&okurl=::");
            TheWebAgent.SendRequestAndClose();
        }

        public AccountStatus GetStatus()
        {
            TheWebAgent.GoToNext("http://megazone.megapass.net/top/index.html");
            string result = TheWebAgent.SendRequestAndReadAllHtml();

            int begin = 0, end = 0;
            // The first "green b" match is skipped and the name is read from the second.
            begin = result.IndexOf("class=\"green b\">");
            if (begin < 0)
                throw new Exception("웹 서버의 응답이 예상과 다릅니다.");
            begin += "class=\"green b\">".Length;
            begin = result.IndexOf("class=\"green b\">", begin); //The username is colored by green too.
            begin += "class=\"green b\">".Length;
            end = result.IndexOf("<", begin);
            string name = result.Substring(begin, end - begin);

            begin = result.IndexOf("\"orange b\">", end); //Usage. EMPTY means all of them are used.
            if (begin < 0)
                throw new Exception("웹 서버의 응답이 예상과 다릅니다.");
            begin += "\"orange b\">".Length;
            end = result.IndexOf("<", begin);
            // An empty usage cell is reported below as Used equal to Total.
            string used = result.Substring(begin, end - begin).Trim();

            begin = result.IndexOf(" / ", end); //Number of free SMSs
            if (begin < 0)
                throw new Exception("웹 서버의 응답이 예상과 다릅니다.");
            begin += " / ".Length;
            // The quota text runs from " / " to the next carriage return, so it is read as raw
            // text and parsed by hand below.
            end = result.IndexOf("\r", begin);
            string Quota = result.Substring(begin, end - begin); //I can't trust number parsing of KT Mega

            int bonusIndex = Quota.IndexOf("(+"); //I have to intercept "100(+10)" => 100
            int Total, More;
            if (bonusIndex > -1)
            { //"100(+10)", 110 is the total number of free SMSs. 
                // For "100(+10)", bonusIndex is 3, the search for ")" starts at 5 and finds 7, the
                // substring from 5 with length 2 gives More = 10, and Quota is cut to "100".
                end = Quota.IndexOf(")", bonusIndex + 2);
                More = Int32.Parse(Quota.Substring(bonusIndex + 2, end - bonusIndex - 2));
                Quota = Quota.Substring(0, bonusIndex);
                Total = Int32.Parse(Quota) + More;
            }
            else //"100"
            {
                Total = Int32.Parse(Quota);
            }

            return new AccountStatus
            {
                UserName = name,
                Used = (used.Length == 0) ? Total : Int32.Parse(used),
                Total = Total
            };
        }

        /// <summary>
        /// A package that needs fragmentation is split by Fragment, and the pieces are sent one by
        /// one through SendAtomic. The ReverseOrder flag on the package decides the direction.
        /// </summary>
        public void Send(SMS package)
        {
            //KT Mega recommended to send a fragemented package from tail to head. Otherwise, KT might rearrange the order. 
            if (package.FragmentationRequired)
            {
                SMS[] list = package.Fragment();
                
                if ((package.Options & FragmentOptions.ReverseOrder) == FragmentOptions.ReverseOrder)
                {
                    for (int i = list.Length - 1; i >= 0; --i)
                        SendAtomic(list[i]);
                }
                else
                {
                    for (int i = 0; i < list.Length; ++i)
                        SendAtomic(list[i]);
                }
            }
            else
            {
                SendAtomic(package);
            }
        }

        void SendAtomic(SMS package)
        {
            // Each recipient gets a separate request, even when the package lists several. If one
            // recipient fails, the earlier ones have already been sent and the rest are not tried.
            foreach (string recipient in package.Recipients)
            {
                TheWebAgent.GoToNext("http://mzsms.megapass.net/MegaSms/mobile/sms/sms_sending.html");
                // This form is built with the EUC-KR encoding so the message text is encoded to
                // match the agent.
                StringPost post = new StringPost(TheKoreanEncoding);

                post.AddItem("reName", "|NULL");
                // The recipient is sent twice: once wrapped in '|' and ',' in reNum, and once bare
                // in phoneArea0.
                post.AddItem("reNum", "|" + recipient + ",");
                post.AddItem("reserveDate");
                post.AddItem("pageNo");
                post.AddItem("MsgContent", package.Message);
                post.AddItem("myphoneno", package.MyNumber);
                post.AddItem("phoneArea0", recipient);

                TheWebAgent.ThePostHandler = post;

                // Success is judged only by whether a fixed Korean phrase appears in the reply
                // page. Any other reply throws.
                if (!TheWebAgent.SendRequestAndReadAllHtml().Contains("전송되었습니다."))
                    throw new InvalidOperationException("문자 메시지를 보낼 수 없습니다.");
            }
        }
    }
}
