/*
 * Helpers on strings and exceptions: they strip html from descriptions to plain text, check
 * whether text looks like html, capitalize, and log exceptions only while a debugger is attached.
 */
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;

namespace Podcasts.Helpers
{
    public static class StringHelpers
    {
        private static readonly Regex _NewLineTags = new Regex(@"<\s*(br|/p|/div|/li)\s*/?\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _Tags = new Regex(@"<[^>]*>", RegexOptions.Compiled);
        private static readonly Regex _HtmlMarker = new Regex(@"<\s*/?\s*[a-zA-Z][a-zA-Z0-9]*[^>]*>|&[a-zA-Z]+;|&#\d+;", RegexOptions.Compiled);

        /// <summary>
        /// The text of an html fragment: tags removed, entities decoded; line breaks kept as new lines if asked
        /// </summary>
        public static string RemoveHtml(this string input, bool afterBrNewLine = false)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // Break, paragraph, div and list-item ends become new lines or spaces before the other
            // tags are stripped, so the words on either side of them don't run together.
            var text = _NewLineTags.Replace(input, afterBrNewLine ? "\n" : " ");
            text = WebUtility.HtmlDecode(_Tags.Replace(text, string.Empty));
            // In newline mode, each run of blank lines collapses to one empty line; otherwise all
            // whitespace, new lines included, becomes single spaces. Example: "a<br><br>b" gives
            // "a\n\nb", or "a b" without newline mode.
            return afterBrNewLine ? Regex.Replace(text, @"[ \t]*\n\s*\n\s*", "\n\n").Trim() : Regex.Replace(text, @"\s+", " ").Trim();
        }

        public static bool IsHtmlDescription(string input)
        {
            // A match is either a tag such as <p> or </b>, or a named or numeric entity such as
            // &amp; or &#39;. Null or empty text is never html.
            return !string.IsNullOrEmpty(input) && _HtmlMarker.IsMatch(input);
        }

        public static string Capitalize(this string input)
        {
            // Only the first character is upper-cased, by the current culture's rules; the rest of
            // the string is kept as it is.
            return string.IsNullOrEmpty(input) ? input : char.ToUpper(input[0]) + input[1..];
        }

        public static void WriteLineIfDebuggerAttached(this Exception exception)
        {
            if (Debugger.IsAttached)
            {
                Debug.WriteLine(exception);
            }
        }
    }
}
