// Tests of the NCalc date functions, wired into an NCalc Expression as ExpressionEvaluator does,
// and of the app's database text of a date and time.
using System;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Utilities.Xam;
using NCalc;
using Xunit;

namespace Dalrenix.Tests
{
    public class DateFunctionTests
    {
        /// <summary>
        /// Every expression runs through this helper, so each test sees the same setup. The handler
        /// attached to EvaluateFunction answers the date function calls. The start and end
        /// parameters are fixed values 36 hours apart, which the DateDiff checks rely on. The raw
        /// result is returned as an object, so a test compares a boxed DateTime or double, or gets
        /// null.
        /// </summary>
        private static object Evaluate(string text)
        {
            var expression = new Expression(text);
            expression.EvaluateFunction += NCalcExtensions.DateFunctionEvaluator;
            expression.Parameters["start"] = new DateTime(2024, 1, 1, 0, 0, 0);
            expression.Parameters["end"] = new DateTime(2024, 1, 2, 12, 0, 0);
            return expression.Evaluate();
        }

        [Fact]
        public void CurrentDateIsNow()
        {
            var value = (DateTime)Evaluate("CurrentDate()");
            // The result is compared with local DateTime.Now. The five-second allowance only
            // covers the time the call takes.
            Assert.True(Math.Abs((DateTime.Now - value).TotalSeconds) < 5);
        }

        [Fact]
        public void DatePartTakesTheNamedUnitIgnoringCase()
        {
            // The expected values are doubles. Assert.Equal on objects would fail on a boxed int,
            // so DatePart must return a double. The names 'hour' and 'YEAR' differ in case from
            // each other.
            Assert.Equal(12d, Evaluate("DatePart('hour', [end])"));
            Assert.Equal(2024d, Evaluate("DatePart('YEAR', [end])"));
        }

        [Fact]
        public void DateAddAddsFractionsButNoMonths()
        {
            // Midnight plus 1.5 hours gives 01:30, so the fraction is kept and not rounded.
            Assert.Equal(new DateTime(2024, 1, 1, 1, 30, 0), Evaluate("DateAdd('Hour', 1.5, [start])"));
            Assert.Null(Evaluate("DateAdd('Month', 1, [start])"));
        }

        [Fact]
        public void DateDiffIsSecondMinusFirst()
        {
            // The end value minus the start value is 36 hours. Swapping the two in days gives -36
            // / 24 = -1.5.
            Assert.Equal(36d, Evaluate("DateDiff('Hour', [start], [end])"));
            Assert.Equal(-1.5d, Evaluate("DateDiff('Day', [end], [start])"));
        }

        [Fact]
        public void DbTextOfAUtcTimeIsThatInstantToTheSecond()
        {
            // The app's DateTimeUtil, on a device whose zone is not UTC.
            var zone = Environment.GetEnvironmentVariable("TZ");
            // TimeZoneInfo.Local is cached. Clearing the cache makes the new TZ value take effect,
            // and the finally block clears it again after restoring the earlier value.
            Environment.SetEnvironmentVariable("TZ", "America/Chicago");
            TimeZoneInfo.ClearCachedData();
            try
            {
                // The UTC hour stays the same, but the 500 ms are dropped: the text runs to the
                // second, then seven zero digits and Z.
                Assert.Equal("2024-01-02T12:00:00.0000000Z", DateTimeUtil.FormatForDb(new DateTime(2024, 1, 2, 12, 0, 0, 500, DateTimeKind.Utc)));
                // An unspecified-kind time is read as local. Chicago in January is UTC-6, so 12:00
                // becomes 18:00Z.
                Assert.Equal("2024-01-02T18:00:00.0000000Z", DateTimeUtil.FormatForDb(new DateTime(2024, 1, 2, 12, 0, 0)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void WrongArgumentsGiveNull()
        {
            // Too few arguments, too many arguments, and a string in the place of a date each give
            // null, not an exception.
            Assert.Null(Evaluate("DatePart('Day')"));
            Assert.Null(Evaluate("CurrentDate(1)"));
            Assert.Null(Evaluate("DatePart('Day', '2024-01-01')"));
        }
    }
}
