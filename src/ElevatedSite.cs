/*
 * Opens a site collection under the system account's token. GetElevatedSite uses a temporary
 * SPSite only for its ID and a system-account token, then returns a new SPSite bound to that
 * token, which the caller must dispose.
 */
using System;
using Microsoft.SharePoint;
using System.Security.Principal;


namespace BraleTo.SharePoint.WebParts.MeetingPlanner
{

	class ElevatedSite
	{
		internal SPSite GetElevatedSite(string url)
        {
			using (SPSite site = new SPSite(url))
			{
				SPUserToken sysToken = GetSystemToken(site);
				return new SPSite(site.ID, sysToken);
			}

        }
        #region Private Methods
		/// <summary>
		/// Gets the system token.
		/// </summary>
        private static SPUserToken GetSystemToken(SPSite site)
        {
            // Turning off CatchAccessDeniedException lets a denied read of SystemAccount throw
            // UnauthorizedAccessException, so the catch below can take over.
            site.CatchAccessDeniedException = false;
            try
            {
                return site.SystemAccount.UserToken;
            }
            catch (UnauthorizedAccessException)
            {
                SPUserToken sysToken = null;
                // As a fallback, a fresh SPSite opened by ID inside the elevated block reads the
                // token.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite s = new SPSite(site.ID))
                    {
                        sysToken = s.SystemAccount.UserToken;
                    }
                });
                return sysToken;
            }
        }
        #endregion

	}
}
