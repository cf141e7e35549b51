<%@ Page Language="C#" %>
<%@ Register TagPrefix="wp" Namespace="System.Web.UI.WebControls.WebParts" Assembly="MeetingPlanner.Stubs" %>
<%@ Register TagPrefix="test" Namespace="MeetingPlanner.Tests" Assembly="MeetingPlanner.Tests" %>
<script runat="server">
    // What SharePoint does for this page, as the query asks: it signs the user in, activates the site feature, sets the
    // part's ID and properties, switches to edit mode, drops the page's header, and adds a part from its gallery.
    protected override void OnPreInit(EventArgs e)
    {
        if (Request["user"] != null)
        {
            Context.User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(Request["user"]), new string[0]);
        }
        if (Request["feature"] == "on")
        {
            Microsoft.SharePoint.SPContext.Current.Site.Features.Add(new Guid("BB835145-C38B-4D3E-85BD-CB40C4186F1F"));
        }
        if (Request["head"] == "off")
        {
            Controls.Remove(Head);
        }
        Part.ID = Request["part"] ?? "MeetingPlanner";
        Part.DefaultDestZones = Request["defaults"];
        Part.DestZonesUserSpecific = Request["userSpecific"] == "true";
        if (Request["mode"] == "edit")
        {
            Manager.DisplayMode = WebPartManager.EditDisplayMode;
        }
        base.OnPreInit(e);
    }

    protected override void OnLoadComplete(EventArgs e)
    {
        base.OnLoadComplete(e);
        if (Request["add"] != null)
        {
            Manager.AddWebPart(new MeetingPlanner.Tests.BehindTheLicenceCheck { ID = Request["add"] });
        }
    }
</script>
<html>
<head id="Head" runat="server"><title>Behind the licence check</title></head>
<body>
  <form runat="server">
    <wp:WebPartManager ID="Manager" runat="server" />
    <test:BehindTheLicenceCheck ID="Part" runat="server" />
  </form>
</body>
</html>
