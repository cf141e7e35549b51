/*
 * Decides and stores the product's license status for the current web. GetProductStatus reads the
 * license from the CcLicenseManager hive again only when the last check is more than a day old or
 * the license's update time has changed. It then maps the license status and edition to an error
 * flag and a localized message. StoreProductStatus encrypts the status's string form and saves it
 * in the web property bag through an elevated site, and ReadProductStatus reads that entry back
 * and decrypts it. The private token and site helpers supply that elevated SPSite.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;

using BraleTo.SharePoint.Diagnostics;

using CcLicenseManager;
using System.Globalization;

namespace BraleTo.SharePoint.WebParts.MeetingPlanner.Licensing
{
	/// <summary>
	/// Static and stateless: each call opens and disposes its own SharePoint objects and keeps
	/// nothing between calls.
	/// </summary>
	internal static class LicensingHelper
	{
		#region Internal Methods
		/// <summary>
		/// Returns null only when no recheck is due; every other path returns a filled status.
		/// Example: a last check 30 hours ago exceeds one day, so the license is read again, while
		/// a check 10 hours ago with an unchanged update time goes straight to the final return.
		/// </summary>
		public static ProductStatusInformation GetProductStatus(DateTime LastVerifiedTime, DateTime LicenseLastUpdatedTime)
		{
			//initializing if the timerservice stopped
			//Verifying license for every one day
			//Verifying if there are any changes in the license
			//If exception occur while reading license create a status
			ProductStatusInformation status = null;
			// The update time is read on every call, so a change to the license forces a read even
			// inside the one-day window.
			DateTime LicenseUpdatedTime = LicenseCollection.GetLicenseLastUpdatedTime(Constants.ProductName, Constants.Token);
			if (DateTime.Now - LastVerifiedTime > TimeSpan.FromDays(1) || LicenseUpdatedTime != LicenseLastUpdatedTime)
			{
				status = new ProductStatusInformation();
				// Stores the license's update time, not the current time. If the caller later
				// passes this value back as LicenseLastUpdatedTime, the second condition stays
				// false while the license is unchanged.
				status.LicenseLastVerifiedTime = LicenseUpdatedTime;
				CcLicenseManager.License licenseinfo = null;
				try
				{
					// Any read failure becomes an error status with VerifiedTime set, after the
					// exception is traced. A missing file gets a localized message, and any other
					// exception shows its own Message text.
					licenseinfo = CcLicenseManager.LicenseCollection.ReadLicenseFromHive(Constants.ProductName, Constants.Token);
				}
				catch (System.IO.FileNotFoundException ex)
				{
					status.IsError = true;
					status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_LicenceFileNotFound");
					status.VerifiedTime = DateTime.Now;
					TraceProvider.RegisterTraceProvider();
					TraceProvider.WriteTrace(ex, typeof(LicensingHelper));
					TraceProvider.UnregisterTraceProvider();
					return status;
				}

				catch (Exception ex)
				{
					status.IsError = true;
					status.ErrorMessage = ex.Message;
					status.VerifiedTime = DateTime.Now;
					TraceProvider.RegisterTraceProvider();
					TraceProvider.WriteTrace(ex, typeof(LicensingHelper));
					TraceProvider.UnregisterTraceProvider();
					return status;
				}

				if (licenseinfo != null)
				{

					//If license seems to be changed more than 24hours - the timer service is not running
					if (licenseinfo.Status != CcLicenseManager.Common.LicenseStatus.Expired)
					{
						// Example: an InProgress license last stamped two days ago returns the
						// timer-service-stopped error before its status is examined. Expired
						// licenses skip this check, so they always get their own message.
						if ((DateTime.Now - licenseinfo.LastVerifiedTimestamp) > TimeSpan.FromDays(1))
						{
							status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_TimerService_Stopped");
							status.IsError = true;
							status.VerifiedTime = DateTime.Now;
							return status;
						}
					}

					// Each status and edition pair sets IsError, a message and VerifiedTime, then
					// returns. An unlisted status goes to default. An edition other than Full or
					// Trial leaves its inner switch through break and gets the corrupted-license
					// message below.
					switch (licenseinfo.Status)
					{
						case CcLicenseManager.Common.LicenseStatus.InProgress:
							status.IsError = false;
							switch (licenseinfo.Edition)
							{
								case CcLicenseManager.Common.LicenseEdition.Full:
									//Full edition. But still in normal inprogress
									status.ErrorMessage = string.Empty;
									status.VerifiedTime = DateTime.Now;
									return status;
								case CcLicenseManager.Common.LicenseEdition.Trial:
									// A trial with no expiration date is treated like a full
									// license: no error and an empty message.
									if (licenseinfo.Expiration == null)
									{
										status.ErrorMessage = string.Empty;
										status.VerifiedTime = DateTime.Now;
										return status;
									}

									// Expiration was checked above, so this nullable difference
									// has a value. Days truncates toward zero: 12 hours past
									// expiry gives 0, which still counts as active with 0 days
									// left. Only a full day past expiry is negative.
									TimeSpan? activeDays = (licenseinfo.Expiration - DateTime.Now);
									if (activeDays.Value.Days < 0)
									{

										status.IsError = true;
										status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_TrialExpired_Message"); ;
										status.VerifiedTime = DateTime.Now;
										return status;
									}
									else
									{
										string formatString = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_Trial_Message"); ;
										// The XX marker in the localized template is replaced by
										// the day count in invariant digits, so 5 days left gives
										// "5".
										status.ErrorMessage = formatString.Replace("XX", activeDays.Value.Days.ToString(CultureInfo.InvariantCulture));
										status.VerifiedTime = DateTime.Now;
										return status;
									}
							}
							break;
						case CcLicenseManager.Common.LicenseStatus.Expired:
							//Error may be no. product is expired
							//Check this from the schedule
							status.IsError = true;
							switch (licenseinfo.Edition)
							{
								case CcLicenseManager.Common.LicenseEdition.Full:
									status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_FullExpired_Message");
									status.VerifiedTime = DateTime.Now;
									return status;
								case CcLicenseManager.Common.LicenseEdition.Trial:
									status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_TrialExpired_Message");
									status.VerifiedTime = DateTime.Now;
									return status;
							}
							break;

						case CcLicenseManager.Common.LicenseStatus.ScopeChanged:
							// A changed scope is always an error, with a farm-configuration
							// message chosen by edition.
							status.IsError = true;
							switch (licenseinfo.Edition)
							{
								case CcLicenseManager.Common.LicenseEdition.Full:
									status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_Full_FarmConfiguraionChanged");
									status.VerifiedTime = DateTime.Now;
									return status;
								case CcLicenseManager.Common.LicenseEdition.Trial:
									status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_Trial_FarmConfiguraionChanged"); ;
									status.VerifiedTime = DateTime.Now;
									return status;
							}
							break;
						case CcLicenseManager.Common.LicenseStatus.DateChangeDetected:
							//Server date is modified. Get the license info from timer service
							status.IsError = false;
							switch (licenseinfo.Edition)
							{
								case CcLicenseManager.Common.LicenseEdition.Full:
									//Full licence. Activated
									//Never checked. Date changed error may be
									//Show the number of remaining days
									TimeSpan? DateDifference = (DateTime.Now - licenseinfo.KeyUploadedDate);
									// Example with TrialPeriod 30: a key uploaded 31 days ago
									// gives 31 >= 30 and an expired error. A key uploaded 12.9
									// days ago counts as 12 days, so the message shows 30 - 12 =
									// 18 remaining days and IsError stays false.
									if (DateDifference.Value.Days >= licenseinfo.TrialPeriod.Value)
									{
										status.IsError = true;
										status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_FullExpired_Message"); ;
										status.VerifiedTime = DateTime.Now;
										return status;
									}
									else
									{
										// A Full license in this state uses the not-activated
										// template rather than the trial one, with the same XX
										// substitution.
										int remainingDays = licenseinfo.TrialPeriod.Value - DateDifference.Value.Days;
										string returnString = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_Licence_Full_NotActivated"); ;
										status.ErrorMessage = returnString.Replace("XX", remainingDays.ToString(CultureInfo.InvariantCulture));
										status.VerifiedTime = DateTime.Now;
										return status;
									}
								case CcLicenseManager.Common.LicenseEdition.Trial:
									//Trial licence. Activated
									//Never checked. Date changed error may be
									//Show the number of remaining days
									TimeSpan? DateDiff = (DateTime.Now - licenseinfo.KeyUploadedDate);
									// Trial editions use the same elapsed-days rule, with the
									// trial-expired and trial messages.
									if (DateDiff.Value.Days >= licenseinfo.TrialPeriod.Value)
									{
										status.IsError = true;
										status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_TrialExpired_Message");
										status.VerifiedTime = DateTime.Now;
										return status;
									}
									else
									{
										int remainingDays = licenseinfo.TrialPeriod.Value - DateDiff.Value.Days;
										string returnString = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_Trial_Message"); ;
										status.ErrorMessage = returnString.Replace("XX", remainingDays.ToString(CultureInfo.InvariantCulture));
										status.VerifiedTime = DateTime.Now;
										return status;
									}
							}
							break;
						// Applies the same per-edition elapsed-days logic as DateChangeDetected,
						// comparing the days since KeyUploadedDate with TrialPeriod.
						case CcLicenseManager.Common.LicenseStatus.NotActived:
							//Licence not activated 
							//Get the number of days available from Timer service
							status.IsError = false;
							switch (licenseinfo.Edition)
							{
								case CcLicenseManager.Common.LicenseEdition.Full:
									//Full licence. Activated
									//Never checked. Date changed error may be
									//Show the number of remaining days
									TimeSpan? DateDifference = (DateTime.Now - licenseinfo.KeyUploadedDate);
									if (DateDifference.Value.Days >= licenseinfo.TrialPeriod.Value)
									{
										status.IsError = true;
										status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_FullExpired_Message"); ;
										status.VerifiedTime = DateTime.Now;
										return status;
									}
									else
									{
										int remainingDays = licenseinfo.TrialPeriod.Value - DateDifference.Value.Days;
										string returnString = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_Licence_Full_NotActivated"); ;
										status.ErrorMessage = returnString.Replace("XX", remainingDays.ToString(CultureInfo.InvariantCulture));
										status.VerifiedTime = DateTime.Now;
										return status;
									}
								case CcLicenseManager.Common.LicenseEdition.Trial:
									//Trial licence. Activated
									//Never checked. Date changed error may be
									//Show the number of remaining days
									TimeSpan? DateDiff = (DateTime.Now - licenseinfo.KeyUploadedDate);
									if (DateDiff.Value.Days >= licenseinfo.TrialPeriod.Value)
									{
										status.IsError = true;
										status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_TrialExpired_Message");
										status.VerifiedTime = DateTime.Now;
										return status;
									}
									else
									{
										int remainingDays = licenseinfo.TrialPeriod.Value - DateDiff.Value.Days;
										string returnString = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_Trial_Message"); ;
										status.ErrorMessage = returnString.Replace("XX", remainingDays.ToString(CultureInfo.InvariantCulture));
										status.VerifiedTime = DateTime.Now;
										return status;
									}
							}
							break;
						default:
							status.IsError = true;
							// Any status value not listed above is reported as a corrupted
							// license.
							status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_Error_License_Corrupted");
							status.VerifiedTime = DateTime.Now;
							return status;
					}

					// Reached only when a listed status had an edition that matched no inner case.
					status.IsError = true;
					status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_Error_License_Corrupted");
					status.VerifiedTime = DateTime.Now;
					return status;
				}

				// Reached when the hive read returned null without throwing.
				status.IsError = true;
				status.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_Error_License_Corrupted");
				status.VerifiedTime = DateTime.Now;
				return status;

			}
			//If the license is verified earlier and no configuration changes, 
			//Create a variable to hold the value as false and the product status string is empty
			return status;
		}

		/// <summary>
		/// Reads license status from metabase
		/// </summary>
		/// <returns></returns>
		[SharePointPermission(System.Security.Permissions.SecurityAction.Demand, ObjectModel = true)]
		[SharePointPermission(System.Security.Permissions.SecurityAction.Demand, Impersonate = true)]
		internal static ProductStatusInformation ReadProductStatus()
		{
			ProductStatusInformation value = null;
			// Unlike StoreProductStatus, reading uses a site opened under the current user rather
			// than the system token.
			string siteUrl = SPContext.Current.Site.Url;
			Guid webId = SPContext.Current.Web.ID;
			using (SPSite site = new SPSite(siteUrl))
			{
				using (SPWeb web = site.OpenWeb(webId))
				{
					value = new ProductStatusInformation();
					string key = Constants.PropertyBagLicenseInfoKey;
					string existingVal = string.Empty;
					// A missing key or an empty value yields a default status. Otherwise the
					// stored Base64 text is decrypted and passed to the string constructor;
					// StoreProductStatus writes that text from ToString.
					if (web.Properties.ContainsKey(key))
					{
						existingVal = web.Properties[key];
					}

					if (!string.IsNullOrEmpty(existingVal))
					{
						string decryptedValue = Cryptography.Decrypt(existingVal);
						value = new ProductStatusInformation(decryptedValue);
					}
					else
					{
						value = new ProductStatusInformation();
					}

				}
			}
			return value;
		}

		/// <summary>
		/// Stores the Product status.
		/// </summary>
		/// <param name="value">The value.</param>
		[SharePointPermission(System.Security.Permissions.SecurityAction.Demand, ObjectModel = true)]
		[SharePointPermission(System.Security.Permissions.SecurityAction.Demand, Impersonate = true)]
		internal static void StoreProductStatus(ProductStatusInformation value)
		{
			// Writes go through an SPSite opened with the system account's token. The using block
			// disposes it.
			using (SPSite elSite = GetElevatedSite(SPContext.Current.Web.Url))
			{
				Guid webId = SPContext.Current.Web.ID;
				using (SPWeb web = elSite.OpenWeb(webId))
				{
					// Encrypt generates a new random key and IV on each call, so storing the same
					// status twice produces different stored strings.
					string encryptedValue = Cryptography.Encrypt(value.ToString());
					// SharePoint blocks object-model writes on GET requests unless
					// AllowUnsafeUpdates is set. It is therefore enabled only for this write and
					// reset afterwards.
					web.AllowUnsafeUpdates = true;

					// Overwrites the existing entry or adds a new one. Properties.Update saves the
					// property bag, and web.Update saves the web.
					if (web.Properties.ContainsKey(Constants.PropertyBagLicenseInfoKey))
					{
						web.Properties[Constants.PropertyBagLicenseInfoKey] = encryptedValue;
					}
					else
					{
						web.Properties.Add(Constants.PropertyBagLicenseInfoKey, encryptedValue);
					}
					web.Properties.Update();
					web.Update();
					web.AllowUnsafeUpdates = false;
				}
			}

		}
		#endregion
		#region Private Methods
		/// <summary>
		/// Gets the system token.
		/// </summary>
		/// <returns></returns>
		private static SPUserToken GetSystemToken(SPSite site)
		{
			// With CatchAccessDeniedException off, a denied SystemAccount read throws
			// UnauthorizedAccessException into the catch below instead of going to SharePoint's
			// access-denied handling.
			site.CatchAccessDeniedException = false;
			try
			{
                SPUserToken systemToken = site.SystemAccount.UserToken;
				return systemToken;
			}
			catch (UnauthorizedAccessException)
			{
				SPUserToken sysToken = null;
				// Inside RunWithElevatedPrivileges, a new SPSite opened by ID runs as the process
				// identity and can read the system account. The token is kept in the outer
				// variable and returned after that site is disposed.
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

		/// <summary>
		/// Get the elevated site permission
		/// </summary>
		/// <param name="url">Site url</param>
		/// <returns>Elevated site object</returns>
		private static SPSite GetElevatedSite(string url)
		{
			// The temporary site supplies only its ID and the token. The returned SPSite is a new
			// object, and the caller must dispose it.
			using (SPSite site = new SPSite(url))
			{
				SPUserToken sysToken = GetSystemToken(site);
				return new SPSite(site.ID, sysToken);
			}
		}


		#endregion

	}
}
