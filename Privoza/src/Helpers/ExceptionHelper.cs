/*
 * Formats an exception and its InnerException chain as text under one local timestamp, with
 * message and stack trace for each level and a marker line between levels.
 */
using System;
using System.Text;

namespace Privoza.Helpers
{
	public static class ExceptionHelper
	{
		public static string ExceptionToString(Exception ex) {
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			while (ex != null) {
				sb.AppendLine();
				sb.AppendLine("Exception message: " + ex.Message);
				sb.AppendLine();
				sb.AppendLine("Exception stack trace:\n" + ex.StackTrace);
				if (ex.InnerException != null) {
					sb.AppendLine("\n--- Inner exception below ---");
				}
				ex = ex.InnerException;
			}
			return sb.ToString();
		}
	}
}
