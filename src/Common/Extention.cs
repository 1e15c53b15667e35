/*
 * Extension methods that turn text, enums, doubles and objects into numbers, ticks into DateTime
 * values and ints into enums. The string, object, tick and int OrNull forms give null on null or
 * unparsable input.
 */
using System;

namespace Common.Helper.Extention
{
	/// <summary>
	/// Conversions of settings, registry and table values. Ticks stand for dates.
	/// </summary>
	public static class Extention
	{
		public static bool IsNullOrEmpties(this string value) => string.IsNullOrWhiteSpace(value);

		public static int? ToIntOrNull(this string value) => int.TryParse(value, out int result) ? result : (int?)null;

		public static int? ToIntOrNull(this System.Enum value) => Convert.ToInt32(value);

		/// <summary>
		/// Casts toward zero, so 2.9 gives 2 and -2.9 gives -2.
		/// </summary>
		public static int ToInt(this double value) => (int)value;

		public static long? ToLongOrNull(this object value) => long.TryParse(value?.ToString(), out long result) ? result : (long?)null;

		/// <summary>
		/// Convert.ToInt64 rounds a double to the nearest even number, so 2.5 gives 2, and it gives
		/// 0 for null.
		/// </summary>
		public static long ToLong(this object value) => Convert.ToInt64(value);

		public static DateTime? ToDatetimeOrNull(this long? ticks) => ticks?.ToDateTime();

		public static DateTime ToDateTime(this long ticks) => new DateTime(ticks);

		/// <summary>
		/// Enum.ToObject does not check that the value is defined, so
		/// ToEnumOrNull&lt;ServerType&gt;(5) gives (ServerType)5.
		/// </summary>
		public static T? ToEnumOrNull<T>(this int? value) where T : struct => value == null ? (T?)null : (T)System.Enum.ToObject(typeof(T), value.Value);
	}
}
