/*
 * Records one time-zone conversion. The constructor stores the zone names and the source time,
 * then computes the destination time at once through TimeZoneLogic.ConvertZoneDateTime. Every
 * property is therefore fixed once construction finishes.
 */
using System;

namespace BraleTo.SharePoint.WebParts.MeetingPlanner
{
	public class TimeZoneConversion
	{
		public DateTime DestinationDateTime { get; private set; }

		public DateTime SourceDateTime { get; private set; }

		public string DestinationZone { get; private set; }

		public string DestinationZoneFormatted
		{
			get
			{
				if (!String.IsNullOrEmpty(DestinationZone))
				{
					// Underscores become spaces for display, so "America/New_York" shows as
					// "America/New York". A null or empty zone gives an empty string.
					return DestinationZone.Replace("_", " ");
				}
				else
				{
					return "";
				}
			}

		}

		public string SourceZone { get; private set; }


		#region Public Methods
		/// <summary>
		/// Converts this instance.
		/// </summary>
		/// <returns>TimeZoneConversion class</returns>		
		public TimeZoneConversion(string sourceZoneName, string destZoneName, DateTime sourceDateTime)
		{
			DestinationZone = destZoneName;
			SourceZone = sourceZoneName;
			SourceDateTime = sourceDateTime;
			DestinationDateTime = TimeZoneLogic.ConvertZoneDateTime(sourceZoneName, destZoneName, sourceDateTime);
		}

		#endregion
	}
}
