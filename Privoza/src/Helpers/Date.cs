/*
 * Date helpers: weekend-skipping arithmetic, range and overlap checks, Unix-second conversions and
 * an elapsed-time phrase; GetNextWorkingDay hands out weekdays from a caller-owned cursor under a
 * caller-supplied lock.
 */
using System;
using System.Linq;

namespace Privoza.Helpers
{
	public static class Date
	{
		public static readonly int TicksPerSecond = 10000000;
		public static readonly long UnixEpochTicks = (new DateTime(1970, 1, 1)).Ticks;

		public static class Dates
		{
			public const string yyyy0MM0dd = "yyyy-MM-dd";
			public const string yyyy_MM_dd = "yyyy_MM_dd";
			public const string yyyyMMdd = "yyyyMMdd";
			public const string yyyy0MM0dd_HH1mm1ss = "yyyy-MM-dd HH:mm:ss";
			public const string HH1mm1ss = "HH:mm:ss";
		}

		public static DateTime AddWorkingDays(this DateTime date, int days) {
			int i = 0;
			DateTime dateWillBe = date;
			// Steps one day at a time toward the sign of days, counting only weekdays, and keeps
			// stepping while on a weekend: Friday plus 1 gives Monday, and 0 on a Saturday gives
			// the previous Friday.
			while (i < Math.Abs(days) || dateWillBe.DayOfWeek == DayOfWeek.Saturday || dateWillBe.DayOfWeek == DayOfWeek.Sunday) {
				dateWillBe = dateWillBe.AddDays(days > 0 ? 1 : -1);
				if (dateWillBe.DayOfWeek != DayOfWeek.Saturday && dateWillBe.DayOfWeek != DayOfWeek.Sunday) {
					i++;
				}
			}
			return dateWillBe;
		}

		public static bool CheckRange(DateTime? from, DateTime? to) {
			// Problems are reported on standard error, not thrown.
			if (from == null || to == null) {
				System.Console.Error.WriteLine("Both a From Date and To Date is required.");
				return false;
			}
			if (to < from) {
				System.Console.Error.WriteLine("The From Date is after the To Date, please try again.");
				return false;
			}
			// Both ends must be strictly earlier than the current local time; equal from and to
			// pass.
			if (from >= DateTime.Now || to >= DateTime.Now) {
				System.Console.Error.WriteLine("Both the From Date and the To Date should either be today or in the past.");
				return false;
			}
			return true;
		}

		public static long UnixTimestamp {
			get {
				try {
					return DateTimeToUnixTimestamp(DateTime.UtcNow);
				} catch {
					return 0;
				}
			}
		}

		public static long DateTimeToUnixTimestamp(DateTime dateTime) {
			// ToUniversalTime treats unspecified-kind values as local; the division truncates
			// partial seconds.
			return (dateTime.ToUniversalTime().Ticks - UnixEpochTicks) / TicksPerSecond;
		}

		public static bool DateTimeOverlaps(DateTime startDate1, DateTime endDate1, DateTime startDate2, DateTime endDate2, bool inclusive) {
			if (!inclusive) {
				// Exclusive mode ignores intervals that only touch, e.g. 1–3 and 3–5, and counts
				// identical intervals only when non-empty; inclusive mode counts touching.
				return (startDate1 == startDate2 && endDate1 == endDate2 && startDate1 < endDate1) ||
						(startDate1 > startDate2 && startDate1 < endDate2) ||
						(endDate1 > startDate2 && endDate1 < endDate2) ||
						(startDate2 > startDate1 && startDate2 < endDate1) ||
						(endDate2 > startDate1 && endDate2 < endDate1);
			} else {
				return (startDate1 >= startDate2 && startDate1 <= endDate2) ||
						(endDate1 >= startDate2 && endDate1 <= endDate2) ||
						(startDate2 >= startDate1 && startDate2 <= endDate1) ||
						(endDate2 >= startDate1 && endDate2 <= endDate1);
			}
		}

		public static DateTime GetNextWorkingDay(object locker, ref DateTime curDay, out DateTime date) {
			lock (locker) {
				// Skips the cursor past a weekend, returns that day, and leaves the cursor on the
				// following weekday: Saturday yields Monday with the cursor on Tuesday.
				while (curDay.DayOfWeek == DayOfWeek.Saturday || curDay.DayOfWeek == DayOfWeek.Sunday) {
					curDay = curDay.AddDays(1);
				}
				date = curDay;
				do {
					curDay = curDay.AddDays(1);
				} while (curDay.DayOfWeek == DayOfWeek.Saturday || curDay.DayOfWeek == DayOfWeek.Sunday);
				return date;
			}
		}

		public static string TimeSince(DateTime from) {
			Func<double[], string> conjugate = (conjugateAmounts) => {
				// Separator is chosen by how many later units are non-zero: none gives nothing,
				// one gives " and ", more give ", ".
				switch (conjugateAmounts.ToList().Where((x) => (int) x > 0).Count()) {
					case 0:
						return "";
					case 1:
						return " and ";
					default:
						return ", ";
				}
			};

			Func<double, string, double[], string> stringForAmount = (amount, amountType, conjugateAmounts) => {
				if ((int) amount <= 0) {
					return "";
				}
				return ((int) amount) + " " + amountType + ((int) amount > 1 ? "s" : "") + conjugate(conjugateAmounts);
			};

			var diff = (DateTime.Now - from);

			// Each unit is truncated; 1 day, 2 hours, 0 minutes and 5 seconds gives "1 day, 2
			// hours and 5 secs ago".
			string text = stringForAmount(diff.TotalDays, "day", new[] { diff.TotalHours % 24, diff.TotalMinutes % 60, diff.TotalSeconds % 60 })
							+ stringForAmount(diff.TotalHours % 24, "hour", new[] { diff.TotalMinutes % 60, diff.TotalSeconds % 60 })
							+ stringForAmount(diff.TotalMinutes % 60, "min", new[] { diff.TotalSeconds % 60 })
							+ stringForAmount(diff.TotalSeconds % 60, "sec", new double[] { });

			if (!string.IsNullOrWhiteSpace(text)) {
				return text + " ago";
			}
			// Under a second elapsed, or a future from, gives this.
			return "just now";
		}

		/// <summary>
		/// Rounds down to the last UTC midnight: 90000 gives 86400.
		/// </summary>
		public static long UnixTimestampMidnight => UnixTimestamp - (UnixTimestamp % 86400);

		public static DateTime UnixTimestampToDateTime(long unixTimestamp) {
			// The result holds UTC time but has unspecified kind.
			return new DateTime(UnixEpochTicks + unixTimestamp * TicksPerSecond);
		}
	}
}
