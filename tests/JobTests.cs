namespace MeetingPlanner.Tests
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Text.RegularExpressions;
    using BraleTo.SharePoint.WebParts.MeetingPlanner.Licensing;
    using Xunit;

    /// <summary>
    /// The jobs of the web part on the example site: the licence banner on its own page, and behind the licence check
    /// the test page with the site feature active, each test with a part of its own.
    /// </summary>
    public class JobTests : IClassFixture<ExampleHost>
    {
        /// <summary>
        /// The query turns the site feature on. The appended part name keeps each test's stored
        /// zones apart, since every test in the class shares one host.
        /// </summary>
        private const string Behind = "behind.aspx?feature=on&part=";
        /// <summary>
        /// At 9:00 AM in New York on 14 Dec 2026 (UTC-5) it is 14:00 UTC, which is 14:00 in London
        /// and 23:00 in Tokyo (UTC+9).
        /// </summary>
        private static readonly string[] LondonAndTokyoFromNewYork = { "Europe/London|12/14/2026 14:00:00|Delete", "Asia/Tokyo|12/14/2026 23:00:00|Delete" };
        private readonly ExampleHost _Host;

        public JobTests(ExampleHost host)
        {
            _Host = host;
        }

        [Fact]
        public void LicenceBannerShowsTheRefusalThenTheCorruptedStatusWithinADay()
        {
            Browser page = new Browser(_Host, "default.aspx");
            DateTime before = DateTime.Now.AddSeconds(-1);
            page.Get();
            Assert.Contains("border: 1px solid red; text-align:center; vertical-align:middle; border-style:solid'><tr><td style='text-align:center;'>No licence of Meeting Planner was found.</td>", page.Html);
            // A missing licence file ends in a FileNotFoundException that is logged, not shown on
            // the page.
            Assert.Contains("System.IO.FileNotFoundException", _Host.Errors);

            // The status is read straight from the web's property bag, where it is kept encrypted.
            ProductStatusInformation stored = new ProductStatusInformation(Cryptography.Decrypt(_Host.Probe("bag=2C065872FDEF44229B53622C3909960E")));
            Assert.True(stored.IsError);
            Assert.Equal("No licence of Meeting Planner was found.", stored.ErrorMessage);
            Assert.InRange(stored.VerifiedTime, before, DateTime.Now);
            // Nothing was ever verified, so the last-verified time stays at MinValue.
            Assert.Equal(DateTime.MinValue, stored.LicenseLastVerifiedTime);

            // The postback falls within the day, so the page shows the corrupted message in place
            // of the refusal and still builds no form.
            page.Post();
            Assert.Equal(HttpStatusCode.OK, page.Status);
            Assert.Contains("<td style='text-align:center;'>The licence information of Meeting Planner is corrupted.</td>", page.Html);
            Assert.DoesNotContain("SourceZone", page.Html);
            // Styles under _layouts are served even while the licence is refused.
            Browser styles = new Browser(_Host, "_layouts/CcMeetingPlanner/styles.css");
            styles.Get();
            Assert.Equal(HttpStatusCode.OK, styles.Status);
        }

        [Fact]
        public void FormsAreBuiltOnlyOnceTheSiteFeatureIsActive()
        {
            // This test uses its own host because the shared site may already have the feature on
            // from another test.
            using (ExampleHost site = new ExampleHost())
            {
                Browser page = new Browser(site, "behind.aspx");
                page.Get();
                Assert.Contains("The Meeting Planner feature is not activated on this site.", page.Html);
                Assert.DoesNotContain("SourceZone", page.Html);

                // A separate browser turns the feature on site-wide; the first page then sees it
                // without the query.
                new Browser(site, "behind.aspx?feature=on").Get();
                page.Get();
                Assert.DoesNotContain("not activated", page.Html);
                Assert.Contains("name=\"MeetingPlanner$SourceZone\"", page.Html);
            }
        }

        [Fact]
        public void LocalZoneIsPickedFromEveryRegionAndStoredForThePart()
        {
            Browser page = new Browser(_Host, Behind + "job3");
            page.Get();
            foreach (string region in new[] { "Africa", "America", "Antarctica", "Asia", "Atlantic", "Australia", "Etc", "Europe", "Indian", "Pacific" })
            {
                Assert.Contains("<optgroup label=\"" + region + "\"><option value=\"" + region + "/", page.Html);
            }
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), page.Field("job3$Date$Date"));

            SetLocal(page, "job3", "Asia/Tokyo", "2026-12-14");
            Assert.Equal("Asia/Tokyo", _Host.Probe("bag=UserSourceZone_job3"));
            page.Get();
            Assert.Equal("Asia/Tokyo", page.Field("job3$SourceZone"));
        }

        [Fact]
        public void AddedZonesShowTheirLocalTimeAndAreStoredForEveryone()
        {
            Browser page = AddLondonAndTokyoToNewYork("job4");
            Add(page, "job4", "Europe/London");
            // Adding London a second time or an empty zone adds no row.
            Add(page, "job4", string.Empty);
            Assert.Equal(LondonAndTokyoFromNewYork, page.GridRows);
            Assert.Equal("Europe/London;Asia/Tokyo", _Host.Probe("bag=UserDestinationZones_job4"));

            // Changing the local time recomputes the rows already added. 9:00 AM on 1 Jul 2026 in
            // New York (UTC-4) is 13:00 UTC, which is 14:00 in London, 22:00 in Tokyo and 23:00 in
            // Sydney (UTC+10).
            SetLocal(page, "job4", "America/New_York", "2026-07-01");
            Add(page, "job4", "Australia/Sydney");
            Assert.Equal(new[] { "Europe/London|07/01/2026 14:00:00|Delete", "Asia/Tokyo|07/01/2026 22:00:00|Delete", "Australia/Sydney|07/01/2026 23:00:00|Delete" }, page.GridRows);
        }

        [Fact]
        public void UserSpecificZonesAreStoredForThatUserAlone()
        {
            Browser page = AddLondonAndTokyoToNewYork("job4u", "&userSpecific=true&user=ann");
            Assert.Equal(LondonAndTokyoFromNewYork, page.GridRows);
            // User-specific zones are not written to the shared key, and another user sees none of
            // them.
            Assert.Equal(string.Empty, _Host.Probe("bag=UserDestinationZones_job4u"));
            page.Get();
            Assert.Equal(new[] { "Europe/London", "Asia/Tokyo" }, page.GridRows.Select(row => row.Split('|')[0]));
            Browser otherUser = new Browser(_Host, Behind + "job4u&userSpecific=true&user=bob");
            otherUser.Get();
            Assert.Empty(otherUser.GridRows);
        }

        [Fact]
        public void DeleteRemovesAnAddedZoneAndDefaultZonesShowTheirCityWithoutDelete()
        {
            Browser page = new Browser(_Host, Behind + "job5&defaults=America/New%20York;Europe/London");
            page.Get();
            SetLocal(page, "job5", "Asia/Tokyo", "2026-12-14");
            Add(page, "job5", "Asia/Kolkata");
            // 9:00 AM in Tokyo on 14 Dec is 00:00 UTC, which is 19:00 on 13 Dec in New York and
            // 05:30 in Kolkata (UTC+5:30). Default zones show their city, with "%20" read as a
            // space, and have no Delete.
            Assert.Equal(new[] { "New York|12/13/2026 19:00:00|", "London|12/14/2026 00:00:00|", "Asia/Kolkata|12/14/2026 05:30:00|Delete" }, page.GridRows);
            Assert.Equal("Asia/Kolkata", _Host.Probe("bag=UserDestinationZones_job5"));

            // Row index 2 is the added Kolkata row, because the default zones count in the index.
            page.PostBack("Delete$2");
            Assert.Equal(new[] { "New York|12/13/2026 19:00:00|", "London|12/14/2026 00:00:00|" }, page.GridRows);
            Assert.Equal(string.Empty, _Host.Probe("bag=UserDestinationZones_job5"));
        }

        [Fact]
        public void PartAddedInEditModeTakesItsDefaultZonesFromTheResources()
        {
            Browser page = new Browser(_Host, Behind + "job6");
            page.Get();
            SetLocal(page, "job6", "America/New_York", "2026-12-14");
            Browser edit = new Browser(_Host, "behind.aspx?feature=on&mode=edit&add=job6");
            edit.Get();
            // The pattern strips only a trailing "|time|", so a row that still carried Delete
            // would fail the comparison.
            Assert.Equal(new[] { "New York", "London", "Tokyo" }, edit.GridRows.Select(row => Regex.Replace(row, @"\|[^|]+\|$", string.Empty)));
            Assert.Equal(string.Empty, _Host.Probe("bag=UserDestinationZones_job6"));

            foreach (string property in new[] { "Property_UserDestinationZone", "Property_UserSpecificDestZoneStore" })
            {
                foreach (string id in new[] { property + "_Name", property + "_Category", property + "_Descr" })
                {
                    string text = _Host.Probe("resource=" + id);
                    // Each text must exist and be more than its own id echoed back.
                    Assert.False(string.IsNullOrEmpty(text) || text == id, id);
                }
            }
        }

        [Fact]
        public void UnknownDestinationZoneShowsItsErrorInPlaceOfTheGrid()
        {
            // "Londn" is not a zone, so the lookup throws KeyNotFoundException.
            Browser page = new Browser(_Host, Behind + "job7&defaults=Europe/Londn");
            page.Get();
            SetLocal(page, "job7", "America/New_York", "2026-12-14");
            Assert.Contains("<span style='color:red;'>A destination zone is not a known time zone.", page.Html);
            Assert.Empty(page.GridRows);
            Assert.Contains("System.Collections.Generic.KeyNotFoundException", _Host.Errors);
        }

        [Fact]
        public void AnyOtherFailureShowsTheUnknownErrorAndGoesToTheTrace()
        {
            // With head=off the page has no header, which causes a failure the part does not
            // otherwise handle.
            Browser page = new Browser(_Host, Behind + "job7b&head=off");
            page.Get();
            page.Post("job7b$UpdateButton", "Set");
            Assert.Contains("<span style='color:red;'>An unexpected error occurred.", page.Html);
            Assert.Contains("System.InvalidProgramException: The page has no header", _Host.Errors);
        }

        private Browser AddLondonAndTokyoToNewYork(string part, string settings = "")
        {
            Browser page = new Browser(_Host, Behind + part + settings);
            page.Get();
            SetLocal(page, part, "America/New_York", "2026-12-14");
            Add(page, part, "Europe/London");
            Add(page, part, "Asia/Tokyo");
            return page;
        }

        private static void SetLocal(Browser page, string part, string zone, string date)
        {
            // The time is fixed at 9:00 AM, and the worked times in these tests depend on it.
            page.Post(part + "$SourceZone", zone, part + "$Date$Date", date, part + "$Date$Hours", "9", part + "$Date$Minutes", "0", part + "$Date$AmPm", "AM", part + "$UpdateButton", "Set");
        }

        private static void Add(Browser page, string part, string zone)
        {
            page.Post(part + "$DestZone", zone, part + "$AddLocationButton", "Add");
        }
    }
}
