/*
 * Calls the action on each item in order, eagerly, for any sequence.
 */
using System;
using System.Collections.Generic;

namespace Privoza.Helpers
{
	public static class Linq
	{
		public static void ForEach<T>(IEnumerable<T> items, Action<T> action) {
			foreach (T item in items) {
				action(item);
			}
		}
	}
}
