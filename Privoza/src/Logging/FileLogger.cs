/*
 * Appends timestamped entries to Error.log or Trace.log under a folder named from the current
 * time, optionally echoing them to the console; when writing fails, the entry and the failure are
 * emailed to the developer address instead. Settings are read once, through the shared
 * ConfigurationHelper.
 */
using System;
using System.IO;
using System.Linq;

using Microsoft.Extensions.Configuration;

using Privoza.Email;
using Privoza.Helpers;

namespace Privoza.Logging
{
	public class FileLogger : ILogger
	{
		private readonly string _appName;
		private readonly string _developerEmail;
		private readonly IEmail _email;
		private readonly string _logFileBasePath;
		private readonly string _logFileSubPath;
		private readonly bool _logToConsole;
		private readonly int _timezoneMinutesOffset;

		public FileLogger(IConfiguration config, IEmail email) {
			// Registration is shared and per type, so if an IConfiguration of the same type was
			// added earlier, that earlier one supplies these settings.
			ConfigurationHelper.AddConfigurationSystem(config);
			_appName = ConfigurationHelper.Get("AppName");
			_developerEmail = ConfigurationHelper.Get("Logging:DeveloperEmail");
			_email = email;
			_logFileBasePath = ConfigurationHelper.Get("Logging:LogFileBasePath");
			_logFileSubPath = ConfigurationHelper.Get("Logging:LogFileSubPath");
			// LogToConsole and TimezoneMinutesOffset must both be present, and the offset must
			// parse as an integer.
			_logToConsole = new[] { "1", "on", "true", "y", "yes" }.Contains(ConfigurationHelper.Get("Logging:LogToConsole").ToLower());
			_timezoneMinutesOffset = int.Parse(ConfigurationHelper.Get("Logging:TimezoneMinutesOffset"));
		}

		public void Error(Exception ex) {
			Log("Error.log", ExceptionHelper.ExceptionToString(ex));
		}

		public void Error(object message) {
			Log("Error.log", message);
		}

		public void Trace(object message) {
			Log("Trace.log", message);
		}

		private void Log(string filename, object message) {
			// The offset shifts UTC, e.g. 120 gives UTC+2; Loggify adds a second, local-time
			// stamp.
			string timestamp = DateTime.UtcNow.AddMinutes(_timezoneMinutesOffset).ToString("yyyy-MM-dd HH:mm:ss");
			string loggedMessage = LogHelper.Loggify(timestamp + Environment.NewLine + message);

			try {
				File.AppendAllText(Path.Combine(GetDynamicLogFilePath(), filename), loggedMessage);

				if (_logToConsole) {
					Console.WriteLine(loggedMessage);
				}
			} catch (Exception ex) {
				loggedMessage += LogHelper.Loggify(timestamp + Environment.NewLine + ExceptionHelper.ExceptionToString(ex));
				// Blocks until the email task completes.
				_email.Send(_developerEmail, _appName + " FileLogger - " + filename, loggedMessage).Wait();

				if (_logToConsole) {
					Console.WriteLine(loggedMessage);
				}
			}
		}

		private string GetDynamicLogFilePath() {
			// The sub path is a DateTime format string: "yyyy-MM" gives one folder per month,
			// created on each call if missing.
			var dynamicPath = DateTime.UtcNow.AddMinutes(_timezoneMinutesOffset).ToString(_logFileSubPath);
			var path = Path.Combine(_logFileBasePath, dynamicPath);
			Directory.CreateDirectory(path);
			return path;
		}
	}
}
