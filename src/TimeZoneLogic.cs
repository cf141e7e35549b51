using System;
using System.Collections.Generic;
using System.Linq;
using PublicDomain.ZoneInfo;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace BraleTo.SharePoint.WebParts.MeetingPlanner
{
	public static class TimeZoneLogic
	{
		private static readonly string[] _Regions;

		static TimeZoneLogic()
		{
			// Only zone names starting with these prefixes appear in the drop-down, and this order
			// is the optgroup order.
			_Regions = new string[] { "Africa", "America", "Antarctica", "Asia", "Atlantic", "Australia", "Etc", "Europe", "Indian", "Pacific" };
			// This static constructor needs HttpContext.Current. First use of the class outside a
			// web request fails to initialize the type.
			PublicDomain.ZoneInfo.Database.LoadFiles(HttpContext.Current.Server.MapPath("/_layouts/CcMeetingPlanner/tzdata"));
		}
		/// <summary>
		/// Create web control to a drop down with all the dates
		/// This drop down will be used by the user to choose a time zone
		/// </summary>
		/// <param name="id">control ID</param>
		/// <param name="cssClass">css class</param>
		/// <param name="selectedValue">the selected value</param>
		/// <returns></returns>
		public static HtmlGenericControl CreateTimeZoneDropDownListControl(string id, string cssClass, string selectedValue)
		{
			HtmlGenericControl ddl = new HtmlGenericControl("select") { ID = id };
			ddl.Attributes["class"] = cssClass;
			HtmlGenericControl selectOption = new HtmlGenericControl("option");
			selectOption.Controls.Add(new LiteralControl(Utilities.GetLocalizedString("WebPart_DDL_DefaultText")));
			// The default option has an empty value, so leaving it selected posts an empty string.
			selectOption.Attributes["value"] = "";
			ddl.Controls.Add(selectOption);
			string[] zoneNames = PublicDomain.ZoneInfo.Database.GetZoneNames();
			foreach (string region in _Regions)
			{
				HtmlGenericControl optGroup = new HtmlGenericControl("optgroup");
				optGroup.Attributes.Add("label", region);
				ddl.Controls.Add(optGroup);

				// Strips the region and its slash: "Europe/Paris" becomes "Paris", while
				// "America/Argentina/Salta" keeps "Argentina/Salta".
				IEnumerable<string> regionZones =
						from zoneName in zoneNames
						where zoneName.StartsWith(region)
						select zoneName.Remove(0, region.Length + 1);

				foreach (string val in regionZones.ToList<string>())
				{
					HtmlGenericControl option = new HtmlGenericControl("option");
					option.Controls.Add(new LiteralControl(val.Replace("_", " ")));
					// The full zone name is rebuilt here, and selectedValue must equal it exactly
					// for the option to be preselected.
					string optionValue = region + "/" + val;//this is actually the time zone ID
					option.Attributes.Add("value", optionValue);//the zone name

					if (selectedValue == optionValue)
					{
						option.Attributes.Add("selected", "selected");
					}
					optGroup.Controls.Add(option);
				}

			}
			return ddl;


		}

		/// <summary> 
		///  Converts date and time from source zone to destination zone 
		/// </summary>
		/// <param name="sourceZoneName">The source zone (entered as string).</param>
		/// <param name="destZoneName">Name of the destination zone (entered as string).</param>
		/// <param name="sourceDateTime">The source Date and Time (entered as Date Time class).</param>
		/// <returns></returns>
		public static DateTime ConvertZoneDateTime(string sourceZoneName, string destZoneName, DateTime sourceDateTime)
		{
			Zone sourceZone = Database.GetZone(sourceZoneName);
			Zone destinationZone = Database.GetZone(destZoneName);
			// sourceDateTime is read as local time in the source zone. For example, 09:00
			// Europe/Berlin in winter becomes 08:00 UTC, which is 03:00 America/New_York.
			DateTime utc = sourceZone.ConvertToUtc(sourceDateTime);
			return destinationZone.ConvertToLocal(utc);
		}

	}
}
