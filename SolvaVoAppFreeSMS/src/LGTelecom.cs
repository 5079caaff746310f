/*
 * Sends SMS messages and reads account data by driving a carrier's web pages through one EUC-KR
 * web agent and cutting values out of the returned HTML. Login must run first: it posts the
 * credentials, pulls a request token and the display name, relays hidden "data" fields to a pass
 * page, and reads the UI and MUI hidden values. GetHistories, GetStatus and SendAtomic pass UI and
 * MUI, or rely on the session Login opened. Send splits long messages and hands each piece to
 * SendAtomic, which posts once per recipient.
 */
using System;
using System.Net;
using System.Web;
using System.Text;
using System.Collections.Generic;
using SolvaVo.Library.Web;

namespace SolvaVo.App.FreeSMS
{
    class LGTelecom : ISMSProvider
    {
        /// <summary>
        /// One agent serves every request, so the login chain and all later calls go through the
        /// same instance.
        /// </summary>
        private SWebAgent TheWebAgent;
        /// <summary>
        /// EUC-KR decodes the pages and encodes the send form, and it also sizes the msglen field
        /// in SendAtomic.
        /// </summary>
        private Encoding TheKoreanEncoding;
        private string UserName;
        /// <summary>
        /// Both are empty until Login reads them from the hidden fields of the web-to-phone page.
        /// </summary>
        private string UI, MUI;

        public LGTelecom()
        {
            // This is a static setting for the whole process. POST bodies are sent at once instead
            // of waiting for a 100 Continue reply.
            ServicePointManager.Expect100Continue = false;
            TheKoreanEncoding = Encoding.GetEncoding("EUC-KR");
            TheWebAgent = new SWebAgent(TheKoreanEncoding);
        }

        public bool SupportsHistory
        {
            get
            {
                return true;
            }
        }

        public bool SupportsAddressBook
        {
            get
            {
                return false;
            }
        }

        public string Name
        {
            get
            {
                return "LG 텔레콤";
            }
        }

        /// <summary>
        /// Returns null to match SupportsAddressBook being false.
        /// </summary>
        public Contact[] GetAddressBook()
        {
            return null;
        }

        /// <summary>
        /// Each history row is a run of cells that open with the "t2000" class marker. Cell 1 is
        /// the ID, cell 3 the recipient and cell 5 the date. Cells 2 and 4 are stepped over, and
        /// the message follows the next "return false" link marker. The scan goes on from the end
        /// of each row and stops when no marker is left or an ID cell is empty.
        /// </summary>
        public SentHistory[] GetHistories()
        {
            // Dates on the page are parsed with Korean culture rules, not the machine's culture.
            System.Globalization.CultureInfo KoreanCultureInfo = new System.Globalization.CultureInfo("ko-KR");
            int StartIndex = 0, EndIndex = 0;
            TheWebAgent.GoToNext(String.Format("http://cworld.ez-i.co.kr/mylgt2007/jsp/mp/mylgt_sendlist.asp?UI={0}&MUI={1}", HttpUtility.UrlEncode(UI), HttpUtility.UrlEncode(MUI)));
            string HTML = TheWebAgent.SendRequestAndReadAllHtml();
            List<SentHistory> TheList = new List<SentHistory>();

            while (true)
            {
                StartIndex = HTML.IndexOf("\"t2000\">", EndIndex);
                if (StartIndex == -1)
                {
                    break;
                }

                StartIndex = StartIndex + "\"t2000\">".Length;
                EndIndex = HTML.IndexOf("<", StartIndex);
                string MsgID = HTML.Substring(StartIndex, EndIndex - StartIndex);
                if (MsgID.Length == 0)
                {
                    break;
                }

                // The first IndexOf lands on cell 2 and the second on cell 3, so only cell 3's
                // text is kept as the recipient.
                StartIndex = HTML.IndexOf("\"t2000\">", EndIndex);
                StartIndex = StartIndex + "\"t2000\">".Length;
                StartIndex = HTML.IndexOf("\"t2000\">", StartIndex);
                StartIndex = StartIndex + "\"t2000\">".Length;
                EndIndex = HTML.IndexOf("<", StartIndex);
                string Recipient = HTML.Substring(StartIndex, EndIndex - StartIndex);

                // The same two-step skip passes over cell 4 and reads cell 5 as the sent date.
                StartIndex = HTML.IndexOf("\"t2000\">", EndIndex);
                StartIndex = StartIndex + "\"t2000\">".Length;
                StartIndex = HTML.IndexOf("\"t2000\">", StartIndex);
                StartIndex = StartIndex + "\"t2000\">".Length;
                EndIndex = HTML.IndexOf("<", StartIndex);
                string SentDate = HTML.Substring(StartIndex, EndIndex - StartIndex);

                StartIndex = HTML.IndexOf("return false\">", EndIndex);
                StartIndex = StartIndex + "return false\">".Length;
                EndIndex = HTML.IndexOf("<", StartIndex);
                string Message = HTML.Substring(StartIndex, EndIndex - StartIndex);

                SentHistory TheHistory = new SentHistory();
                TheHistory.ID = MsgID;
                TheHistory.Message = Message;
                TheHistory.Recipients = new string[] { Recipient };
                // Every entry gets the same fixed status string. Only one recipient is recorded
                // per row.
                TheHistory.Sent = DateTime.Parse(SentDate, KoreanCultureInfo);
                TheHistory.Status = "성공";
                TheList.Add(TheHistory);
            }

            return TheList.ToArray();
        }

        /// <summary>
        /// The steps must run in this order because each page relies on what the one before it set
        /// up. A missing token, or one shorter than 5 characters, is reported as a wrong ID or
        /// password.
        /// </summary>
        public void Login(string id, string password)
        {
            int StartIndex = 0, EndIndex = 0;
            string HTML;

            TheWebAgent.GoToNext("https://www.lgtelecom.com/siteminderagent/forms/lgtlogin.fcc");
            StringPost post = new StringPost();
            // The ID and password are each sent under two field names, and the other fields are
            // fixed values.
            post.AddItem("login_id", id);
            post.AddItem("login_pw", password);
            post.AddItem("id", id);
            post.AddItem("password", password);
            post.AddItem("smauthreason", 0);
            post.AddItem("target", "/redirect.jsp?afterLogin=");
            post.AddItem("x", 27);
            post.AddItem("y", 7);
            TheWebAgent.ThePostHandler = post;
            HTML = TheWebAgent.SendRequestAndReadAllHtml();

            TheWebAgent.AcceptEncoding = "ko";
            TheWebAgent.GoToNext("http://www.lgtelecom.com/SmsLoginCmd.lgtservice");
            HTML = TheWebAgent.SendRequestAndReadAllHtml();

            // The pattern includes a space and a tab between the attribute quote and value=, so
            // the page markup must match exactly.
            StartIndex = HTML.IndexOf("TOKEN_REQUEST\" \tvalue=\"");
            if (StartIndex == -1)
            {
                throw new InvalidOperationException("로그인할 수 없습니다. ID, 비밀 번호를 확인하십시오.");
            }
            StartIndex = StartIndex + "TOKEN_REQUEST\" \tvalue=\"".Length;
            EndIndex = HTML.IndexOf("\"", StartIndex);
            string token = HTML.Substring(StartIndex, EndIndex - StartIndex);
            if (token.Length < 5)
            {
                throw new InvalidOperationException("로그인할 수 없습니다. ID, 비밀 번호를 확인하십시오.");
            }

            StartIndex = HTML.IndexOf("class=\"name\"><strong>", EndIndex);
            StartIndex = StartIndex + "class=\"name\"><strong>".Length;
            // The display name is the text between the strong tag and the first "님" character
            // after it.
            EndIndex = HTML.IndexOf("님", StartIndex);
            UserName = HTML.Substring(StartIndex, EndIndex - StartIndex);

            TheWebAgent.GoToNext("http://www.lgtelecom.com/jsp/mp/smsLogin.jsp");
            StringPost post2 = new StringPost();
            post2.AddItem("TOKEN_REQUEST", token);
            TheWebAgent.ThePostHandler = post2;
            HTML = TheWebAgent.SendRequestAndReadAllHtml();

            // Resetting EndIndex makes the scan start at the top of the new page. Every hidden
            // "data" value is added in page order as a repeated "data" field.
            EndIndex = 0;
            StringPost post3 = new StringPost();
            while (true)
            {
                StartIndex = HTML.IndexOf("data\" value=\"", EndIndex);
                if (StartIndex == -1)
                {
                    break;
                }

                StartIndex = StartIndex + "data\" value=\"".Length;
                EndIndex = HTML.IndexOf("\"", StartIndex);
                post3.AddItem("data", HTML.Substring(StartIndex, EndIndex - StartIndex));
            }

            TheWebAgent.GoToNext("http://lgtel.ez-i.co.kr/jsp/mp/smsPass.jsp");
            TheWebAgent.ThePostHandler = post3;
            HTML = TheWebAgent.SendRequestAndReadAllHtml();

            TheWebAgent.GoToNext("http://cworld.ez-i.co.kr/mylgt2007/web2phone.asp");
            HTML = TheWebAgent.SendRequestAndReadAllHtml();

            StartIndex = HTML.IndexOf("UI\" type=\"hidden\" value=\"");
            StartIndex = StartIndex + "UI\" type=\"hidden\" value=\"".Length;
            EndIndex = HTML.IndexOf("\"", StartIndex);
            UI = HTML.Substring(StartIndex, EndIndex - StartIndex);

            // MUI is searched only after the end of the UI value. So the page must list UI first,
            // because the UI pattern would also match inside the MUI field's name.
            StartIndex = HTML.IndexOf("MUI\" type=\"hidden\" value=\"", EndIndex);
            StartIndex = StartIndex + "MUI\" type=\"hidden\" value=\"".Length;
            EndIndex = HTML.IndexOf("\"", StartIndex);
            MUI = HTML.Substring(StartIndex, EndIndex - StartIndex);
        }

        /// <summary>
        /// Reads the remaining and sent counts from the web-to-phone page. An empty remaining count
        /// becomes 50 and an empty sent count becomes 0. Total is their sum: 30 remaining and 20
        /// sent give Total 50, and both empty also give 50.
        /// </summary>
        public AccountStatus GetStatus()
        {
            int StartIndex = 0, EndIndex = 0;
            TheWebAgent.GoToNext("http://cworld.ez-i.co.kr/mylgt2007/web2phone.asp");
            string HTML = TheWebAgent.SendRequestAndReadAllHtml();
            StartIndex = HTML.IndexOf("<strong>남은건수</strong> <strong><span class=\"accent\">");
            StartIndex = StartIndex + "<strong>남은건수</strong> <strong><span class=\"accent\">".Length;
            EndIndex = HTML.IndexOf("<", StartIndex);
            string StrRemain = HTML.Substring(StartIndex, EndIndex - StartIndex);

            StartIndex = HTML.IndexOf("<strong>전송건수</strong> <strong><span class=\"accent\">");
            StartIndex = StartIndex + "<strong>전송건수</strong> <strong><span class=\"accent\">".Length;
            EndIndex = HTML.IndexOf("<", StartIndex);
            string StrUsed = HTML.Substring(StartIndex, EndIndex - StartIndex);

            int Remain = 0, Used = 0;
            if (StrRemain.Length == 0)
            {
                Remain = 50;
            }
            else
            {
                Remain = int.Parse(StrRemain);
            }
            if (StrUsed.Length == 0)
            {
                Used = 0;
            }
            else
            {
                Used = int.Parse(StrUsed);
            }

            AccountStatus TheStatus = new AccountStatus();
            TheStatus.UserName = UserName;
            TheStatus.Used = Used;
            TheStatus.Total = Remain + Used;
            return TheStatus;
        }

        public void Send(SMS package)
        {
            // Fragments are sent in order by default. With ReverseOrder the last fragment goes
            // first, so a three-part message is sent as parts 3, 2, 1.
            if (package.FragmentationRequired == true)
            {
                SMS[] packages = package.Fragment();

                if ((package.Options & FragmentOptions.ReverseOrder) == FragmentOptions.ReverseOrder)
                {
                    for (int I = packages.Length - 1; I >= 0; I--)
                    {
                        SendAtomic(packages[I]);
                    }
                }
                else
                {
                    for (int I = 0; I < packages.Length; I++)
                    {
                        SendAtomic(packages[I]);
                    }
                }
            }
            else
            {
                SendAtomic(package);
            }
        }

        /// <summary>
        /// Each recipient gets its own POST with phonecount 1. The first reply without the
        /// confirmation text throws, and recipients already posted are not undone.
        /// </summary>
        private void SendAtomic(SMS package)
        {
            foreach (string recipient in package.Recipients)
            {
                TheWebAgent.GoToNext("http://cworld.ez-i.co.kr/mylgt2007/jsp/mp/SmsSendProc.asp");
                StringPost post = new StringPost(TheKoreanEncoding);
                post.AddItem("sendcheck", "N");
                post.AddItem("gubun", "W");
                post.AddItem("phonecount", 1);
                post.AddItem("msgcnt", 1);
                post.AddItem("price", 20);
                post.AddItem("namezmoney", 0);
                post.AddItem("UI", UI);
                post.AddItem("MUI", MUI);
                post.AddItem("message", package.Message);
                // msglen is the EUC-KR byte count, not the character count. "안녕ab" has 4
                // characters but gives 6, with 2 bytes per Hangul syllable and 1 per ASCII letter.
                post.AddItem("msglen", TheKoreanEncoding.GetByteCount(package.Message));
                post.AddItem("aliasphone", package.MyNumber);						// 보내는 사람 번호
                post.AddItem("asRphone", recipient);					// 받는 사람 번호
                TheWebAgent.ThePostHandler = post;
                if (!TheWebAgent.SendRequestAndReadAllHtml().Contains("전송되었습니다."))
                {
                    throw new InvalidOperationException("문자 메시지를 보낼 수 없습니다.");
                }
            }
        }
    }
}
