// Tests of the contract's conversions that the jobs rest on: ISO date text and barcode format names.
using System;
using Dalrenix.Contract.Xam;
using Xunit;

namespace Dalrenix.Tests
{
    public class ContractUtilitiesTests
    {
        [Fact]
        public void IsoDateTextKeepsNullAndTheDatePart()
        {
            Assert.Null(Contract.Xam.Utilities.DateToUniversalISOString(null));
            // DateToUniversalISOString passes null through, and for a value it keeps only the
            // yyyy-MM-dd part, so a time as late as 23:59 leaves the day unchanged.
            Assert.Equal("2024-03-05", Contract.Xam.Utilities.DateToUniversalISOString(new DateTime(2024, 3, 5, 23, 59, 0)));
            var utc = new DateTime(2024, 3, 5, 10, 0, 0, DateTimeKind.Utc);
            // A Utc value comes back in round-trip form, with seven fraction digits and a trailing
            // Z.
            Assert.Equal("2024-03-05T10:00:00.0000000Z", Contract.Xam.Utilities.DateTimeToUniversalISOString(utc));
        }

        [Fact]
        public void UtcDateIsShiftedByTheOffsetInMinutes()
        {
            // The offset in minutes is subtracted from the UTC time, so 12:00 with 60 becomes
            // 11:00, and the result's Kind is Local.
            var local = Contract.Xam.Utilities.ConvertUtcDateToLocalDate(new DateTime(2024, 3, 5, 12, 0, 0), 60);
            Assert.Equal(new DateTime(2024, 3, 5, 11, 0, 0), local);
            Assert.Equal(DateTimeKind.Local, local.Value.Kind);
            Assert.Null(Contract.Xam.Utilities.ConvertUtcDateToLocalDate(null, 60));
        }

        [Fact]
        public void BarcodeFormatNamesGoBothWays()
        {
            // Formats whose display name is null are skipped. Every other format must map back to
            // itself.
            foreach (BarcodeFormat format in Enum.GetValues(typeof(BarcodeFormat)))
            {
                var name = format.ToDisplayString();
                if (name != null)
                {
                    Assert.Equal(format, name.FromDisplayString());
                }
            }
            // The name lookup ignores case, and an unknown name gives null rather than throwing.
            Assert.Equal(BarcodeFormat.QRCode, "qr code".FromDisplayString());
            Assert.Null("no such format".FromDisplayString());
        }
    }
}
