namespace MeetingPlanner.Tests
{
    using System.Reflection;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using BraleTo.SharePoint.WebParts.MeetingPlanner;

    /// <summary>
    /// The web part with its licence check left out, since the licence manager's stand-in always refuses: it builds its
    /// forms the way CreateChildControls does after that check, through the part's own methods.
    /// </summary>
    public class BehindTheLicenceCheck : MeetingPlannerWebPart
    {
        protected override void CreateChildControls()
        {
            Literal message = new Literal { EnableViewState = false };
            Controls.Add(message);
            typeof(MeetingPlannerWebPart).GetField("_litTrialMessage", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, message);
            if (!(bool)Call("CheckFeatureActivation"))
            {
                message.Text += "<br />" + Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_FeatureNotActivated");
                return;
            }

            Call("ReadUserSourceZone");
            foreach (string form in new[] { "CreateLocalZoneForm", "CreateSourceZoneFormToolBar", "CreateDestinationZoneGridView", "CreateDestZoneForm", "CreateDestZoneFormToolBar" })
            {
                Controls.Add((Control)Call(form));
            }
        }

        private object Call(string method)
        {
            return typeof(MeetingPlannerWebPart).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(this, null);
        }
    }
}
