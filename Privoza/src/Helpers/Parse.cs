using System.Text.RegularExpressions;

namespace Privoza.Helpers
{
	public static class Parse
	{
		public static string EscapeRegex(string text) {
			return Regex.Escape(text);
		}

		/// <summary>
		/// Gives replacement when the text matches pattern anywhere, else the text unchanged.
		/// </summary>
		public static string IfMatch(this string text, string pattern, string replacement) {
			return Regex.IsMatch(text, pattern) ? replacement : text;
		}

		/// <summary>
		/// Escapes text for a JavaScript string literal delimited by quote: backslashes are
		/// doubled, and quote, carriage return, line feed and tab are each replaced by the text
		/// given for it. An empty replacement leaves that character as it is, for the caller to
		/// escape in its own way.
		/// </summary>
		public static string JSEscape(this string text, string quote, string quoteReplacement, string carriageReturnReplacement, string lineFeedReplacement, string tabReplacement) {
			text = text.Replace("\\", "\\\\");
			if (!string.IsNullOrEmpty(quoteReplacement)) {
				text = text.Replace(quote, quoteReplacement);
			}
			if (!string.IsNullOrEmpty(carriageReturnReplacement)) {
				text = text.Replace("\r", carriageReturnReplacement);
			}
			if (!string.IsNullOrEmpty(lineFeedReplacement)) {
				text = text.Replace("\n", lineFeedReplacement);
			}
			if (!string.IsNullOrEmpty(tabReplacement)) {
				text = text.Replace("\t", tabReplacement);
			}
			return text;
		}
	}
}
