/*
 * Runs delegates with exceptions caught: silently, through a failure callback, or returning
 * default(T) when a value-returning call throws.
 */
using System;

namespace Privoza.Helpers
{
	public static class CodeBlocks
	{
		public static void Try(Action f) {
			try {
				f();
			} catch { }
		}

		public static void Try(Action f, Action<Exception> fail) {
			try {
				f();
			} catch (Exception ex) {
				fail(ex);
			}
		}

		public static T Try<T>(Func<T> f, Action<Exception> fail = null) {
			try {
				return f();
			} catch (Exception ex) {
				if (fail != null) {
					fail(ex);
				}
			}

			return default;
		}
	}
}
