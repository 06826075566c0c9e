/*
 * Comparison and coalescing helpers that treat strings case-insensitively and ignore surrounding
 * whitespace.
 */
using System.Linq;

namespace Privoza.Helpers
{
	public static class GenericExtensions
	{
		public static T Coalesce<T>(params T[] args) {
			foreach (T arg in args) {
				// Skips nulls and values whose text is blank: (null, " ", "a") gives "a"; with
				// none found, default(T).
				if (arg != null && !string.IsNullOrWhiteSpace(arg.ToString())) {
					return arg;
				}
			}
			return default(T);
		}

		public static bool Has(this string s, string t) {
			if (s == null && t == null) {
				return true;
			}
			if (s == null || t == null) {
				return false;
			}
			return s.Trim().ToLower().Contains(t.Trim().ToLower());
		}

		public static bool Is<T>(this T x, T y) {
			if (x == null && y == null) {
				return true;
			}
			if (x == null || y == null) {
				return false;
			}
			// Checked at run time, so strings typed as object also compare this way: " Abc" is
			// "abc".
			if (x is string && y is string) {
				return ((string) ((object) x)).Trim().ToLower().Equals(((string) ((object) y)).Trim().ToLower());
			}
			return x.Equals(y);
		}
	}
}
