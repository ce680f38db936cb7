/*
 * Describes a value's data type by id and name. It also holds fixed ids for the known types and
 * static checks that a text value parses as the integer, decimal, date-time or boolean type.
 */
using System;

namespace Dalrenix.Contract.Xam
{
    public class DataType
    {
		/////// uniqueidentifier 
		public static readonly Guid DecimalTypeId = Guid.Parse("DDC31686-57D4-4159-A062-EBCF10044627");
		public static readonly Guid IntegerTypeId = Guid.Parse("E649EE0D-7721-4009-91EF-E664CCE732D0");
		public static readonly Guid TextTypeId = Guid.Parse("14E51D0E-8E11-41DC-B8B4-000FD21825AE");
		public static readonly Guid DateTypeId = Guid.Parse("A376C40C-E447-4E6C-B423-FFB5604DB9A2");
		public static readonly Guid DateTimeTypeId = Guid.Parse("D38DD666-2CA3-400B-8E70-5DBFA72A45FA");
		public static readonly Guid BooleanTypeId = Guid.Parse("7996C97F-AA5E-43B8-BDE7-7BFE6DCB95A0");


		/// <summary>
		/// Uses int.TryParse with the current culture: "12" passes, while "12.5" and numbers
		/// outside the int range fail.
		/// </summary>
		public static bool IsValidIntegerTypeValue(string value)
		{
			int d;
			return int.TryParse(value, out d);
		}

		/// <summary>
		/// Uses decimal.TryParse with the current culture, so whether a decimal separator is
		/// accepted depends on the device locale.
		/// </summary>
		public static bool IsValidDecimalTypeValue(string value)
		{
			decimal d;
			return decimal.TryParse(value, out d);
		}

		/// <summary>
		/// Uses DateTime.TryParse with the current culture, so the same text can pass on one locale
		/// and fail on another.
		/// </summary>
		public static bool IsValidDateTimeTypeValue(string value)
		{
			DateTime d;
			return DateTime.TryParse(value, out d);
		}

		public static bool IsValidBooleanTypeValue(string value)
		{
			// Only "yes" or "no", in any letter case, pass; null also counts as valid because of
			// the first check, while "true" or "1" fail.
			return value == null || value.ToLower().Equals("yes") || value.ToLower().Equals("no");
		}

		public Guid? DataTypeId { get; set; }
        public String Name { get; set; }
	}
}
