/*
 * Checks that forms are split at a case-insensitive "<form", that an unclosed form is refused
 * unless TolerateStupidity is set, and how input names and values are read.
 */
using System;
using System.Collections.Generic;
using SolvaVo.Library.Web;
using Xunit;

namespace SolvaVo.App.FreeSMS.Tests
{
    public class HtmlFormParserTests
    {
        [Fact]
        public void FormsAreReadInPageOrderAndAnUnclosedOneOnlyWhenTolerated()
        {
            string html = "<form action=a><input type=hidden name=\"said\" value='x&amp;y'><input type=submit></form>"
                + "<FORM><input name=returl value=\"http%3A%2F%2Fa%26wbResult%3DN%26\"><input name=empty>";
            HtmlFormParser parser = new HtmlFormParser();
            Assert.Throws<FormatException>(() => parser.Parse(ref html));

            parser.TolerateStupidity = true;
            parser.Parse(ref html);
            // The submit input has no name and is skipped, and "&amp;" in the single-quoted value
            // is decoded to "&".
            Assert.Equal(new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("said", "x&y") }, parser[0].InputElements);
            // Percent escapes stay as they are, since only HTML entities are decoded, and an input
            // with no value reads as the empty string.
            Assert.Equal(new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("returl", "http%3A%2F%2Fa%26wbResult%3DN%26"), new KeyValuePair<string, string>("empty", "") }, parser[1].InputElements);
        }
    }
}
