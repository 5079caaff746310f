using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace SolvaVo.Library.Web
{
    /// <summary>
    /// One form of a page: the names and values of its inputs, in page order.
    /// </summary>
    public class HtmlForm
    {
        public List<KeyValuePair<string, string>> InputElements = new List<KeyValuePair<string, string>>();
    }

    /// <summary>
    /// Reads the forms of a page and their inputs.
    /// </summary>
    public class HtmlFormParser
    {
        /// <summary>
        /// When set, a form that is never closed runs to the next form or the end of the page
        /// instead of being refused.
        /// </summary>
        public bool TolerateStupidity;

        private static Regex TheInputPattern = new Regex(@"<input\b[^>]*>", RegexOptions.IgnoreCase);
        private List<HtmlForm> TheForms = new List<HtmlForm>();

        public HtmlForm this[int index]
        {
            get { return TheForms[index]; }
        }

        public void Parse(ref string html)
        {
            TheForms.Clear();
            string[] parts = Regex.Split(html, @"<form\b", RegexOptions.IgnoreCase);
            for (int i = 1; i < parts.Length; i++)
            {
                int end = parts[i].IndexOf("</form>", StringComparison.OrdinalIgnoreCase);
                if (end < 0 && !TolerateStupidity)
                {
                    throw new FormatException("웹 페이지의 " + i + "번째 form이 닫히지 않았습니다.");
                }
                HtmlForm form = new HtmlForm();
                foreach (Match input in TheInputPattern.Matches(end < 0 ? parts[i] : parts[i].Substring(0, end)))
                {
                    string name = ReadAttribute(input.Value, "name");
                    if (name != null)
                    {
                        form.InputElements.Add(new KeyValuePair<string, string>(name, ReadAttribute(input.Value, "value") ?? string.Empty));
                    }
                }
                TheForms.Add(form);
            }
        }

        private static string ReadAttribute(string tag, string name)
        {
            Match match = Regex.Match(tag, @"\s" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]*))", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return null;
            }
            return WebUtility.HtmlDecode(match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value);
        }
    }
}
