/*
 * Builds a form body of name=value items joined by "&". AddItem URL-encodes both sides in the
 * post's encoding, while AddRawItems appends text that is already encoded, and ToString gives the
 * body.
 */
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace SolvaVo.Library.Web
{
    /// <summary>
    /// An application/x-www-form-urlencoded form body; values are encoded in the post's encoding.
    /// </summary>
    public class StringPost
    {
        private Encoding TheEncoding;
        private StringBuilder TheBody = new StringBuilder();

        public StringPost() : this(Encoding.UTF8)
        {
        }

        public StringPost(Encoding encoding)
        {
            TheEncoding = encoding;
        }

        public void AddItem(string name)
        {
            AddItem(name, string.Empty);
        }

        public void AddItem(string name, int value)
        {
            AddItem(name, value.ToString());
        }

        public void AddItem(string name, string value)
        {
            // Each non-ASCII character becomes percent escapes of its bytes in TheEncoding: two
            // for a syllable such as 가 in EUC-KR, three in UTF-8. Spaces become "+".
            AddRawItems(HttpUtility.UrlEncode(name, TheEncoding) + "=" + HttpUtility.UrlEncode(value, TheEncoding));
        }

        public void AddItemRange(IEnumerable<KeyValuePair<string, string>> items)
        {
            foreach (KeyValuePair<string, string> item in items)
            {
                AddItem(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Adds items that are already encoded, as in "a=b&amp;c=d".
        /// </summary>
        public void AddRawItems(string items)
        {
            // The separator goes only between items, so AddItem("a", "b") followed by
            // AddRawItems("c=d") gives "a=b&c=d".
            if (TheBody.Length > 0)
            {
                TheBody.Append('&');
            }
            TheBody.Append(items);
        }

        public override string ToString()
        {
            return TheBody.ToString();
        }
    }
}
