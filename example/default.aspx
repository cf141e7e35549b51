<%@ Page Language="C#" %>
<%@ Register TagPrefix="wp" Namespace="System.Web.UI.WebControls.WebParts" Assembly="MeetingPlanner.Stubs" %>
<%@ Register TagPrefix="mp" Namespace="BraleTo.SharePoint.WebParts.MeetingPlanner" Assembly="BraleTo.SharePoint.WebParts.MeetingPlanner" %>
<html>
<head runat="server"><title>Meeting Planner</title></head>
<body>
  <form runat="server">
    <wp:WebPartManager ID="Manager" runat="server" />
    <mp:MeetingPlannerWebPart ID="MeetingPlanner" runat="server" />
  </form>
</body>
</html>
