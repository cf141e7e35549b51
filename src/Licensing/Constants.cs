/*
 * Holds fixed licensing strings. LicensingHelper passes the product name and token to every
 * license read, and uses the key to store the encrypted product status in the web property bag.
 */
namespace BraleTo.SharePoint.WebParts.MeetingPlanner.Licensing
{
	class Constants
	{
		public static string ProductName
		{
			get { return "Meeting Planner"; }
		}

		internal static string Token
		{
			get { return "LICENSE_TOKEN_PLACEHOLDER"; }
		}
		internal static string PropertyBagLicenseInfoKey
		{
			get { return "2C065872FDEF44229B53622C3909960E"; }
		}

		internal static string PropertyBagUserSourceZone
		{
			get { return "UserSourceZone"; }
		}

		internal static string PropertyBagUserDestinationZones
		{
			get { return "UserDestinationZones"; }
		}
	}
}
