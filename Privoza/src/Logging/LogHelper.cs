/*
 * Wraps a message with a process-wide running count, local timestamp and an end-of-log separator
 * line; the count runs across both loggers.
 */
using System;

namespace Privoza.Logging
{
	public static class LogHelper
	{
		private static int logCount = 0;

		public static string Loggify(Object message) {
			return "[" + ++logCount + "] [" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message.ToString().Trim() + Environment.NewLine + Environment.NewLine + "".PadLeft(25, '=') + " End of log " + "".PadLeft(25, '=') + Environment.NewLine + Environment.NewLine;
		}
	}
}
