/*
 * Parses the process command line, once at type initialization, into a read-only dynamic object
 * keyed by argument name.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Text.RegularExpressions;

using Privoza.Facilities;

namespace Privoza.Helpers
{
	public class Argv : Dynamic
	{
		public static readonly dynamic argv = new Argv();

		private Argv() {
			// Stores each value under the raw name plus lower-case, camel-cased, underscored and
			// dashed forms, so "--log-level" reads as logLevel or log_level.
			Action<string, dynamic> parseArg = (argName, value) => {
				var camelCasedArgName = Regex.Replace(argName.ToLower(), @"(-|_)+([a-z])", (match) => {
						return match.Groups[2].Value.ToUpper();
					}
				);

				var argNameWithUnderscores = Regex.Replace(argName.ToLower(), @"[^a-z0-9]+", "_");

				var argNameWithDashes = Regex.Replace(argName.ToLower(), @"[^a-z0-9]+", "-");

				this[argName] = this[argName.ToLower()] = this[camelCasedArgName] = this[argNameWithUnderscores] = this[argNameWithDashes] = value;
			};

			var cmdlineArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
			for (int i = 0; i < cmdlineArgs.Length; ++i) {
				var arg = cmdlineArgs[i].TrimStart('-', '/');
				if (arg.Contains('=')) {
					var kvp = arg.Split(new[] { '=' }, 2);
					parseArg(kvp[0], kvp[1]);
				} else if (i < cmdlineArgs.Length - 1 && Regex.IsMatch(cmdlineArgs[i], @"^[\-\/]") && !Regex.IsMatch(cmdlineArgs[i + 1], @"^[\-\/]")) {
					parseArg(arg, cmdlineArgs[i + 1]);
					++i;
				} else {
					// Other arguments, positional ones included, become true.
					parseArg(arg, true);
				}
			}
		}

		public override bool TryGetMember(GetMemberBinder binder, out dynamic result) {
			base.TryGetMember(binder, out result);
			// Empty values, as from "--name=", read as false, and the lookup reports success
			// whatever the base returned.
			if (result is string && string.IsNullOrWhiteSpace(result)) {
				result = false;
			}
			return true;
		}

		public override bool TrySetMember(SetMemberBinder binder, dynamic value) {
			return false;
		}
	}
}
