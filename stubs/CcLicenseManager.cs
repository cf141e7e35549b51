// Stand-in for the maker's licence manager (CcLicenseManager), which can't be had here. It always refuses: there is no
// licence in the hive, and no file, setting, date or call makes one.
namespace CcLicenseManager.Common
{
    public enum LicenseStatus
    {
        InProgress,
        Expired,
        ScopeChanged,
        DateChangeDetected,
        NotActived
    }

    public enum LicenseEdition
    {
        Full,
        Trial
    }
}

namespace CcLicenseManager
{
    using System;
    using System.IO;
    using CcLicenseManager.Common;

    public sealed class License
    {
        private License()
        {
        }

        public LicenseStatus Status { get; private set; }

        public LicenseEdition Edition { get; private set; }

        public DateTime? Expiration { get; private set; }

        public DateTime LastVerifiedTimestamp { get; private set; }

        public DateTime? KeyUploadedDate { get; private set; }

        public int? TrialPeriod { get; private set; }
    }

    public static class LicenseCollection
    {
        /// <summary>
        /// No licence was ever updated.
        /// </summary>
        public static DateTime GetLicenseLastUpdatedTime(string productName, string token)
        {
            return DateTime.MinValue;
        }

        public static License ReadLicenseFromHive(string productName, string token)
        {
            throw new FileNotFoundException("No licence of " + productName + " is in the hive.");
        }
    }
}
