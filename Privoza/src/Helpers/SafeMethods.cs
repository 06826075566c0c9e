using System.Collections.Generic;

namespace Privoza.Helpers
{
	public static class SafeMethods
	{
		/// <summary>
		/// Adds under a lock on the list itself, so parallel tasks can share one list.
		/// </summary>
		public static void SafeAdd<T>(this List<T> list, T item) {
			lock (list) {
				list.Add(item);
			}
		}
	}
}
