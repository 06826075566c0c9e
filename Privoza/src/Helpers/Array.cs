/*
 * Concatenates sequences, skipping nulls, and merges two int arrays by repeatedly taking the
 * larger of their last unused elements.
 */
using System;
using System.Collections.Generic;

namespace Privoza.Helpers
{
	public static class Array
	{
		public static List<T> Merge<T>(params IEnumerable<T>[] arrays) {
			List<T> outputArray = new List<T>();
			foreach (IEnumerable<T> array in arrays) {
				if (array != null) {
					outputArray.AddRange(array);
				}
			}
			return outputArray;
		}

		public static int[] MergeAndReorder(int[] a, int[] b) {
			int[] merged = new int[a.Length + b.Length];
			int ai = a.Length - 1;
			int bi = b.Length - 1;
			// From ascending inputs this yields descending output: [1,4] and [2,3] give [4,3,2,1].
			for (int oi = 0; oi < merged.Length; ++oi) {
				merged[oi] = ai == -1 ? b[bi--]
							: bi == -1 ? a[ai--]
							: a[ai] > b[bi] ? a[ai--]
							: b[bi--];
			}
			return merged;
		}
	}
}
