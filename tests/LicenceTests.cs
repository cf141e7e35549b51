namespace MeetingPlanner.Tests
{
    using System;
    using BraleTo.SharePoint.WebParts.MeetingPlanner.Licensing;
    using Xunit;

    public class LicenceTests
    {
        [Fact]
        public void StatusIsCheckedAfterADayOrOnALicenceChangeAndElseIsNull()
        {
            // With both times at MinValue the status was never verified, so a check runs and, with
            // no licence, fails.
            ProductStatusInformation refused = LicensingHelper.GetProductStatus(DateTime.MinValue, DateTime.MinValue);
            Assert.True(refused.IsError);
            Assert.InRange(refused.VerifiedTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal(DateTime.MinValue, refused.LicenseLastVerifiedTime);

            // A status 23 hours old is still within the day, so no check runs; at 25 hours one
            // runs. A licence time other than MinValue forces a check even right after one.
            Assert.Null(LicensingHelper.GetProductStatus(DateTime.Now.AddHours(-23), DateTime.MinValue));
            Assert.NotNull(LicensingHelper.GetProductStatus(DateTime.Now.AddHours(-25), DateTime.MinValue));
            Assert.NotNull(LicensingHelper.GetProductStatus(DateTime.Now, DateTime.Now));
        }

        [Fact]
        public void StoredStatusDecryptsToTheSameValuesWhateverTheMessageHolds()
        {
            ProductStatusInformation status = new ProductStatusInformation
            {
                IsError = true,
                ErrorMessage = "Trial: 12 days | left;\r\nnächste Prüfung " + new string('x', 300),
                VerifiedTime = DateTime.Now,
                LicenseLastVerifiedTime = new DateTime(2026, 7, 1, 9, 30, 15, DateTimeKind.Utc),
            };
            ProductStatusInformation read = new ProductStatusInformation(Cryptography.Decrypt(Cryptography.Encrypt(status.ToString())));
            Assert.Equal(status.IsError, read.IsError);
            Assert.Equal(status.ErrorMessage, read.ErrorMessage);
            Assert.Equal(status.VerifiedTime, read.VerifiedTime);
            Assert.Equal(status.LicenseLastVerifiedTime, read.LicenseLastVerifiedTime);
        }
    }
}
