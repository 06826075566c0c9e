using System;
using System.Collections.Generic;

namespace Privoza.Helpers
{
	public static class EnumerableHelpers
	{
		/// <summary>
		/// Lazily yields the first element for each key, in source order, using the key type's
		/// default equality.
		/// </summary>
		public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector) {
			HashSet<TKey> seenKeys = new HashSet<TKey>();
			foreach (TSource element in source) {
				if (seenKeys.Add(keySelector(element))) {
					yield return element;
				}
			}
		}
	}
}
