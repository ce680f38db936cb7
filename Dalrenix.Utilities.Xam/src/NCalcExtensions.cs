/*
 * Adds date functions to NCalc expressions. A handler matches the function name, ignoring case,
 * against CurrentDate, DatePart, DateAdd and DateDiff, and stores the result of the matching
 * method in args.Result. Each function method checks its argument count first. It then evaluates
 * its argument expressions in order and returns null as soon as one is missing or has the wrong
 * type. A unit string is parsed into TimeUnit and then switched on to read a DateTime field, take
 * a TimeSpan total, or build a TimeSpan.
 */
using System;
using NCalc;

namespace Dalrenix.Utilities.Xam
{
    public static class NCalcExtensions
    {           
        #region DateFunctions

        /// <summary>
        /// Returns local time from DateTime.Now, or null if any argument is passed.
        /// </summary>
        private static DateTime? CurrentDate(FunctionArgs args)
        {
            if (args.Parameters.Length != 0)
            {                
                return null;
            }
            return DateTime.Now;
        }

        /// <summary>
        /// Expects DatePart(unit, date). For example, DatePart('hour', d) with d at 14:30 gives 14
        /// as a double.
        /// </summary>
        private static double? DatePart(FunctionArgs args)
        {
            if (args.Parameters.Length != 2)
            {
                return null;
            }
            var unit = ParseTimeUnit(args.Parameters[0]);
            if (!unit.HasValue)
            {
                return null;
            }
            var dateTime = ParseDateTime(args.Parameters[1]);
            if (!dateTime.HasValue)
            {
                return null;
            }
            return DatePart(unit.Value, dateTime.Value);
        }   

        /// <summary>
        /// Expects DateAdd(unit, amount, date). For example, DateAdd('day', 1.5, d) adds 36 hours.
        /// The Month and Year units give null here because CreateTimeSpan has no case for them.
        /// </summary>
        private static DateTime? DateAdd(FunctionArgs args)
        {
            if (args.Parameters.Length != 3)
            {
                return null;
            }
            var unit = ParseTimeUnit(args.Parameters[0]);
            if (!unit.HasValue)
            {
                return null;
            }
            var value = ParseDouble(args.Parameters[1]);
            if (!value.HasValue)
            {
                return null;
            }
            var dateTime = ParseDateTime(args.Parameters[2]);
            if (!dateTime.HasValue)
            {
                return null;
            }
            var timeSpan = CreateTimeSpan(unit.Value, value.Value);
            if (!timeSpan.HasValue)
            {
                return null;
            }
            // DateTime.Add throws ArgumentOutOfRangeException if the sum falls outside the
            // DateTime range.
            return dateTime.Value.Add(timeSpan.Value);
        }

        /// <summary>
        /// Expects DateDiff(unit, start, end). Start and end 90 minutes apart with unit 'hour' give
        /// 1.5.
        /// </summary>
        private static double? DateDiff(FunctionArgs args)
        {
            if (args.Parameters.Length != 3)
            {
                return null;
            }
            var unit = ParseTimeUnit(args.Parameters[0]);
            if (!unit.HasValue)
            {
                return null;
            }
            var dateTime1 = ParseDateTime(args.Parameters[1]);
            if (!dateTime1.HasValue)
            {
                return null;
            }
            var dateTime2 = ParseDateTime(args.Parameters[2]);
            if (!dateTime2.HasValue)
            {
                return null;
            }
            // The first date is subtracted from the second, so the result is negative when the
            // second date comes earlier.
            return TimePart(unit.Value, dateTime2.Value.Subtract(dateTime1.Value));
        }

        public enum TimeUnit
        {
            Millisecond,
            Second,
            Minute,
            Hour,
            Day,
            Month,
            Year
        }

        /// <summary>
        /// Returns the calendar field, not a total, so 'minute' on 14:30 gives 30. Unlike TimePart
        /// and CreateTimeSpan, this method also handles Month and Year.
        /// </summary>
        private static double? DatePart(TimeUnit unit, DateTime dateTime)
        {
            switch (unit)
            {
                case TimeUnit.Millisecond:
                    return dateTime.Millisecond;
                case TimeUnit.Second:
                    return dateTime.Second;
                case TimeUnit.Minute:
                    return dateTime.Minute;
                case TimeUnit.Hour:
                    return dateTime.Hour;
                case TimeUnit.Day:
                    return dateTime.Day;
                case TimeUnit.Month:
                    return dateTime.Month;
                case TimeUnit.Year:
                    return dateTime.Year;                 
                default:                    
                    return null;
            }
        }

        /// <summary>
        /// Month and Year fall to the default case and return null, since TimeSpan has no month or
        /// year totals.
        /// </summary>
        private static double? TimePart(TimeUnit unit, TimeSpan timeSpan)
        {
            switch (unit)
            {
                case TimeUnit.Millisecond:
                    return timeSpan.TotalMilliseconds;
                case TimeUnit.Second:
                    return timeSpan.TotalSeconds;
                case TimeUnit.Minute:
                    return timeSpan.TotalMinutes;
                case TimeUnit.Hour:
                    return timeSpan.TotalHours;
                case TimeUnit.Day:
                    return timeSpan.TotalDays;                
                default:                    
                    return null;
            }
        }

        /// <summary>
        /// Fractional amounts are allowed, so 0.5 hours becomes 30 minutes. The TimeSpan.From
        /// methods throw OverflowException when the value is too large for a TimeSpan.
        /// </summary>
        private static TimeSpan? CreateTimeSpan(TimeUnit unit, double value)
        {
            switch (unit)
            {
                case TimeUnit.Millisecond:
                    return TimeSpan.FromMilliseconds(value);
                case TimeUnit.Second:
                    return TimeSpan.FromSeconds(value);
                case TimeUnit.Minute:
                    return TimeSpan.FromMinutes(value);
                case TimeUnit.Hour:
                    return TimeSpan.FromHours(value);
                case TimeUnit.Day:
                    return TimeSpan.FromDays(value);
                default:
                    return null;
            }
        }

        private static double? ParseDouble(Expression arg)
        {
            // The evaluated value is parsed from its string form with the current culture. Numbers
            // and numeric strings both pass this way, and a null result fails the parse.
            if (double.TryParse(arg.Evaluate()?.ToString(), out double value))
            {
                return value;
            }
            return null;
        }        

        private static DateTime? ParseDateTime(Expression arg)
        {            
            // Only a value that already is a DateTime passes. A date string gives null and is not
            // parsed.
            return arg.Evaluate() as DateTime?;
        }        

        private static TimeUnit? ParseTimeUnit(Expression arg)
        {
            var s = arg.Evaluate()?.ToString();
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }
            // Enum.TryParse also accepts numeric strings. For example, "2" gives Minute, and an
            // undefined number such as "9" gives a value that every switch sends to its default
            // case, which returns null.
            if (Enum.TryParse(s, true, out TimeUnit unit))
            {
                return unit;
            }
            return null;
        }

        #endregion        

        /// <summary>
        /// Attach this to an Expression's EvaluateFunction event. For any other function name,
        /// args.Result is left unset, and bad arguments set a null result instead of throwing.
        /// </summary>
        public static EvaluateFunctionHandler DateFunctionEvaluator = (name, args) =>
        {
            if (string.Equals(name, "CurrentDate", StringComparison.OrdinalIgnoreCase))
            {
                args.Result = CurrentDate(args);
                return;
            }
            if (string.Equals(name, "DatePart", StringComparison.OrdinalIgnoreCase))
            {
                args.Result = DatePart(args);
                return;
            }
            if (string.Equals(name, "DateAdd", StringComparison.OrdinalIgnoreCase))
            {
                args.Result = DateAdd(args);
                return;
            }
            if (string.Equals(name, "DateDiff", StringComparison.OrdinalIgnoreCase))
            {
                args.Result = DateDiff(args);
                return;
            }                        
        };
    }
}
