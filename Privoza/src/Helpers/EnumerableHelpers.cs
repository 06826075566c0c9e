using System;
using System.Collections.Generic;
using System.Linq;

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

		/// <summary>
		/// Drops repeated items and sorts the rest by their text in ordinal order.
		/// </summary>
		public static List<T> UniqueSort<T>(this IEnumerable<T> source) {
			List<T> list = source.Distinct().ToList();
			list.Sort((a, b) => string.CompareOrdinal(a?.ToString(), b?.ToString()));
			return list;
		}
	}
}
