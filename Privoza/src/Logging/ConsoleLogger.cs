/*
 * Writes log entries to the console and, in step-debug mode, pauses after each one until Enter is
 * pressed.
 */
using System;

using Privoza.Helpers;

namespace Privoza.Logging
{
	public class ConsoleLogger : ILogger
	{
		private void StepDebug() {
			// && binds tighter than ||, so this pauses for debug with step, or for ds alone; bare
			// flags such as --debug read as true.
			if (Argv.argv.debug && Argv.argv.step || Argv.argv.ds) {
				System.Console.WriteLine("Press ENTER to continue.");
				System.Console.ReadLine();
			}
		}

		public void Error(Exception ex) {
			System.Console.Write(LogHelper.Loggify(ExceptionHelper.ExceptionToString(ex)));
			StepDebug();
		}

		public void Error(object message) {
			System.Console.Write(LogHelper.Loggify(message));
			StepDebug();
		}

		public void Trace(object message) {
			System.Console.Write(LogHelper.Loggify(message));
			StepDebug();
		}
	}
}
