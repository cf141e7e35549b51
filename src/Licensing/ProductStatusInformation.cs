using System;
using System.Globalization;

namespace BraleTo.SharePoint.WebParts.MeetingPlanner.Licensing
{
	/// <summary>
	/// The licence status that LicensingHelper checks, and keeps encrypted in the web's property bag as its string.
	/// </summary>
	public class ProductStatusInformation
	{
		private const char Separator = '|';

		#region Constructors
		public ProductStatusInformation()
		{
		}

		/// <summary>
		/// Reads back a status from the string that <see cref="ToString" /> gives.
		/// </summary>
		public ProductStatusInformation(string value)
		{
			string[] fields = value.Split(new char[] { Separator }, 4);
			IsError = bool.Parse(fields[0]);
			VerifiedTime = DateTime.FromBinary(long.Parse(fields[1], CultureInfo.InvariantCulture));
			LicenseLastVerifiedTime = DateTime.FromBinary(long.Parse(fields[2], CultureInfo.InvariantCulture));
			ErrorMessage = fields[3];
		}
		#endregion

		public bool IsError { get; set; }

		public string ErrorMessage { get; set; }

		public DateTime VerifiedTime { get; set; }

		public DateTime LicenseLastVerifiedTime { get; set; }

		public override string ToString()
		{
			return IsError.ToString() + Separator
				+ VerifiedTime.ToBinary().ToString(CultureInfo.InvariantCulture) + Separator
				+ LicenseLastVerifiedTime.ToBinary().ToString(CultureInfo.InvariantCulture) + Separator
				+ ErrorMessage;
		}
	}
}
