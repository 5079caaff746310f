using System.IO;
using System.Net;
using System.Text;

namespace SolvaVo.Library.Web
{
    /// <summary>
    /// A browser-like agent: one request at a time, with the cookies of all earlier responses.
    /// </summary>
    public class SWebAgent
    {
        /// <summary>
        /// The form of the next request only; it makes that request a POST.
        /// </summary>
        public StringPost ThePostHandler;
        /// <summary>
        /// Sent as the Accept-Encoding header when set.
        /// </summary>
        public string AcceptEncoding;

        private Encoding TheEncoding;
        private CookieContainer TheCookies = new CookieContainer();
        private string TheNextUrl;

        public SWebAgent(Encoding encoding)
        {
            TheEncoding = encoding;
        }

        public void GoToNext(string url)
        {
            TheNextUrl = url;
        }

        public string SendRequestAndReadAllHtml()
        {
            using (WebResponse response = SendRequest())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), TheEncoding))
            {
                return reader.ReadToEnd();
            }
        }

        public void SendRequestAndClose()
        {
            SendRequest().Close();
        }

        private WebResponse SendRequest()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(TheNextUrl);
            request.CookieContainer = TheCookies;
            if (AcceptEncoding != null)
            {
                request.Headers["Accept-Encoding"] = AcceptEncoding;
            }
            if (ThePostHandler != null)
            {
                byte[] body = Encoding.ASCII.GetBytes(ThePostHandler.ToString());
                ThePostHandler = null;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            return request.GetResponse();
        }
    }
}
