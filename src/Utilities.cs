namespace BraleTo.SharePoint.WebParts.MeetingPlanner
{
    using System;
    using System.Globalization;
    using System.Web;
    using System.Xml.Serialization;
    using System.Security.Permissions;
    using Microsoft.SharePoint;


    internal static class Utilities
    {
        #region Constants

        private static object _syncRoot = new Object();

        #endregion Constants

        #region Methods

        /// <summary>
        /// Looks the key up in the CcMeetingPlanner resources for the current culture. A missing
        /// key or a failed lookup gives an empty string, never null.
        /// </summary>
        internal static string GetLocalizedString(string resourceKey)
        {
            string resourceString = string.Empty;
            try
            {
                resourceString = (string)HttpContext.GetGlobalResourceObject("CcMeetingPlanner", resourceKey, CultureInfo.CurrentCulture);
            }
            catch
            {
                resourceString = string.Empty;
            }

            if (resourceString != null)
            {
                return resourceString;
            }
            return string.Empty;
        }

        /// <summary>
        /// The same as above, but for any resource class.
        /// </summary>
        internal static string GetLocalizedString(string classKey, string resourceKey)
        {
            string resourceString = string.Empty;
            try
            {
                resourceString = (string)HttpContext.GetGlobalResourceObject(classKey, resourceKey, CultureInfo.CurrentCulture);
            }
            catch
            {
                resourceString = string.Empty;
            }

            if (resourceString != null)
            {
                return resourceString;
            }
            return string.Empty;
        }

        /// <summary>
        /// Copies length bytes starting at startIndex. A length of 0 gives an empty array, and a
        /// range past the end of source throws IndexOutOfRangeException.
        /// </summary>
        internal static byte[] ExtractBytes(byte[] source, int startIndex, int length)
        {
            byte[] data = new byte[length];

            for (int i = startIndex; i < startIndex + length; i++)
            {
                data[i - startIndex] = source[i];
            }

            return data;
        }

        /// <summary>
        /// The field is volatile so that, with the double-checked lock below, other threads see the
        /// instance only after it is fully built.
        /// </summary>
        private static volatile ElevatedSite _instance;
        public static SPSite Instance(string url)
        {
  
            if (_instance == null)
            {
                lock (_syncRoot)
                {
                    if (_instance == null)
                        _instance = new ElevatedSite();
                }
            }

            // Every call goes through the single ElevatedSite, and callers dispose the SPSite that
            // comes back.
            return _instance.GetElevatedSite(url);
        }

        #endregion Methods
    }
}
