/*
 * Reflection helpers for invoking a method from an assembly file, dating the entry assembly, and
 * building WPF pack URIs.
 */
using System;
using System.Reflection;

namespace Privoza.Helpers
{
	public static class AssemblyHelper
	{
		public static ReturnType Invoke<ReturnType>(string pathToAssembly, string typeInAssembly, string methodName, params object[] argumentsToPassToMethod) {
			// The type needs a parameterless constructor; a missing type or method makes the chain
			// yield null instead of invoking anything.
			return (ReturnType) Assembly.LoadFile(pathToAssembly).GetType(typeInAssembly)?.GetMethod(methodName)?.Invoke(Activator.CreateInstance(Assembly.LoadFile(pathToAssembly).GetType(typeInAssembly)), argumentsToPassToMethod);
		}

		public static string GetBuildData() {
			Version version = Assembly.GetEntryAssembly().GetName().Version;
			// Build counts days from the base date and Revision counts two-second units since
			// midnight, so Revision 1800 is 01:00.
			DateTime buildDate = new DateTime(2000, 1, 1).Add(new TimeSpan(TimeSpan.TicksPerDay * version.Build + 2 * TimeSpan.TicksPerSecond * version.Revision));
			return buildDate.ToShortDateString() + " " + buildDate.ToShortTimeString();
		}

		public static string GetEmbeddedResourceURI(string assemblyNameWithoutDllExtension, string pathInAssembly) {
			return "pack://application:,,,/" + assemblyNameWithoutDllExtension + ";component/" + pathInAssembly;
		}
	}
}
