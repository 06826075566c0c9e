/*
 * Reads settings from the first registered IConfiguration, else from
 * ConfigurationManager.AppSettings.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

using Microsoft.Extensions.Configuration;

namespace Privoza.Helpers
{
	public static class ConfigurationHelper
	{
		private static List<object> _configurations = new List<object>();

		public static void AddConfigurationSystem(object configurationSystem) {
			// Only one source per runtime type is kept; a later instance of the same type is
			// ignored.
			if (!_configurations.Any((configuration) => configuration.GetType().Equals(configurationSystem.GetType()))) {
				_configurations.Add(configurationSystem);
			}
		}

		public static string Get(string setting) {
			var dotnet = _configurations.FirstOrDefault((configuration) => configuration is IConfiguration) as IConfiguration;
			if (dotnet != null) {
				try {
					// A missing key returns null here without falling back; only an exception
					// reaches AppSettings.
					return dotnet[setting];
				} catch { }
			}
			try {
				return ConfigurationManager.AppSettings[setting];
			} catch { }
			return null;
		}
	}
}
