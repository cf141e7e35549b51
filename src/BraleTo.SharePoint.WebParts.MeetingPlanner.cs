namespace BraleTo.SharePoint.WebParts.MeetingPlanner
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Xml.Serialization;
    using BraleTo.SharePoint.Diagnostics;
    using BraleTo.SharePoint.WebParts.MeetingPlanner.Licensing;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Security;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.WebPartPages;

    /// <summary>
    /// The XML namespace here scopes the serialized web part properties, so changing it affects how
    /// already saved property values are read back.
    /// </summary>
    [Guid("5FAEF534-3B86-407f-8B6B-A720130B5CEA")]
    [XmlRoot(Namespace = "BraleTo.Sharepoint.WebParts.MeetingPlanner")]
    public class MeetingPlannerWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        #region Constants

        private const string _CssLinkFormatString = "<link rel='stylesheet' type='text/css' href='{0}'/>\n";
        private const string _CssUrl = "/_layouts/CcMeetingPlanner/styles.css";
        /// <summary>
        /// Property bag keys are built as "&lt;prefix&gt;_&lt;web part ID&gt;", with "_&lt;login
        /// name&gt;" added for per-user destination zones.
        /// </summary>
        private const string PROPERTYBAG_ID_SEPERATOR = "_";        
        /// <summary>
        /// Zone lists are stored and passed around as one string, for example
        /// "Europe/Paris;Asia/Tokyo".
        /// </summary>
        private const string DESTZONE_SEPERATOR = ";";

        #endregion Constants

        #region Fields

        private HtmlGenericControl _LocalZoneControl;
        private Button _SetButton;
        private Button _AddZoneButton;
        private HtmlGenericControl _DestinationZoneControl;
        private DateTimeControl _DateControl;
        private List<TimeZoneConversion> _TimeZoneConversions;
        private SPGridView _DestinationZoneGridView;
        private Literal _litTrialMessage;
        private bool _isEditMode;
        private string _defaultDestinationZones;
        private bool _isUserSpecificDestZones;
        private bool _isIncludeContinentsDestZones;

        #endregion Fields

        #region Properties

        private string _userSourceZone { get; set; }
        private string _userDestinationZones { get; set; }
        /// <summary>
        /// The default zones as a list, with spaces turned into underscores so they match the names
        /// in ReadUserDestinationZones. For example "Europe/Paris;America/New York" gives
        /// ["Europe/Paris", "America/New_York"]. Null or empty gives an empty list. Empty segments
        /// such as "A;;B" are kept as "". The list is rebuilt on every access.
        /// </summary>
        private List<string> _coldefaultDestZones
        {
            get
            {
                List<string> zones = new List<string>();

                if (!string.IsNullOrEmpty(_defaultDestinationZones))
                {                    
                    string[] coldZones = _defaultDestinationZones.Split(DESTZONE_SEPERATOR.ToCharArray());
                    foreach (string coldZone in coldZones)
                    {
                        if (coldZone.Contains(" "))
                        {
                            zones.Add(coldZone.Replace(' ', '_'));
                        }
                        else
                        {
                            zones.Add(coldZone);
                        }
                    }
                }

                return zones;
            }
        }

        protected List<TimeZoneConversion> TimeZoneConversions
        {
            get
            {
                // The cache is rebuilt only when it was never built or when its count differs from
                // the number of selected zones.
                if (_TimeZoneConversions == null || _TimeZoneConversions.Count != SelectedDestinationZones.Count)
                {
                    _TimeZoneConversions = new List<TimeZoneConversion>();

                    if (SelectedDestinationZones.Count > 0)
                    {
                        string sourceZone = GetSourceZone();
                        // With no source zone the list stays empty, so its count differs and a
                        // rebuild is tried again on the next access.
                        if (!string.IsNullOrEmpty(sourceZone))
                        {
                            // _DateControl exists only after CreateChildControls has built the
                            // form.
                            DateTime sourceDateTime = _DateControl.SelectedDate;
                            _TimeZoneConversions = new List<TimeZoneConversion>(SelectedDestinationZones.ConvertAll<TimeZoneConversion>(destZone => 
                                                                                                                                            new TimeZoneConversion(sourceZone, destZone, sourceDateTime)));
                        }
                    }
                }
                return _TimeZoneConversions;
            }
        }

        protected List<string> SelectedDestinationZones
        {
            get
            {
                // ViewState carries the selected zones across postbacks.
                object destinationZones = ViewState["SelectedDestinationZones"];

                if (destinationZones != null)
                {
                    return (List<string>)destinationZones;
                }
                // This new list is not stored, so callers must assign a changed list back through
                // the setter.
                return new List<string>();
            }

            set
            {
                ViewState["SelectedDestinationZones"] = value;
            }
        }

        /// <summary>
        /// Static, so all instances of the part read and write the same product status.
        /// </summary>
        public static ProductStatusInformation StatusInformation
        {
            [SharePointPermission(SecurityAction.Demand, ObjectModel = true)]
            [SharePointPermission(SecurityAction.Demand, Impersonate = true)]
            get
            {
                return LicensingHelper.ReadProductStatus();
            }

            set
            {
                LicensingHelper.StoreProductStatus(value);
            }
        }

        /// <summary>
        /// A semicolon-separated list of zones that are always shown first and cannot be deleted
        /// per row.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebPartStorage(Storage.Shared)]
        [WebBrowsable(true)]
        [Resources("Property_UserDestinationZone_Name", "Property_UserDestinationZone_Category", "Property_UserDestinationZone_Descr")]
        public string DefaultDestZones
        {
            get
            {
                return _defaultDestinationZones;
            }
            set
            {
                _defaultDestinationZones = value;
            }
        }

        [WebBrowsable(true)]
        [Resources("Property_UserSpecificDestZoneStore_Name", "Property_UserSpecificDestZoneStore_Category", "Property_UserSpecificDestZoneStore_Descr")]
        [WebPartStorage(Storage.Shared)]
        [Personalizable(PersonalizationScope.Shared)]
        public bool DestZonesUserSpecific
        {
            get
            {
                return _isUserSpecificDestZones;
            }
            set
            {
                _isUserSpecificDestZones = value;
            }
        }

        #endregion Properties

        #region Overrides

        protected override void OnLoad(EventArgs e)
        {
            try
            {
                base.OnLoad(e);
                // The handler sets the initial property values when a part is added.
                base.WebPartManager.WebPartAdded += new WebPartEventHandler(WebPartManager_WebPartAdded);
                this.RegisterClientResources();
                // In edit mode the zones are loaded later, in OnPreRender, after tool pane changes
                // have been applied.
                if (base.WebPartManager.DisplayMode == WebPartManager.EditDisplayMode)
                {
                    _isEditMode = true;
                }
                else
                {
                    ReadUserDestinationZones();

                    if (!string.IsNullOrEmpty(_userDestinationZones))
                    {
                        // Split keeps empty entries, so "A;;B" selects three zones, one of them
                        // empty.
                        SelectedDestinationZones = new List<string>(_userDestinationZones.Split(DESTZONE_SEPERATOR.ToCharArray()));
                    }
                }
            }
            catch (Exception ex)
            {
                // _litTrialMessage is created in CreateChildControls, which may not have run yet
                // at this point.
                if (_litTrialMessage != null)
                {
                    _litTrialMessage.Text = GetFormattedMessage(Utilities.GetLocalizedString("msg_Unknown_Error"), true);
                }
                TraceProvider.RegisterTraceProvider();
                TraceProvider.WriteTrace(ex, this.GetType());
                TraceProvider.UnregisterTraceProvider();
            }
        }

        protected override void CreateChildControls()
        {
            try
            {
                base.CreateChildControls();

                _litTrialMessage = new Literal();
                _litTrialMessage.EnableViewState = false;
                this.Controls.Add(_litTrialMessage);
                // A null status is treated as a corrupted license.
                ProductStatusInformation statusInformation = LicensingHelper.GetProductStatus(StatusInformation.VerifiedTime, StatusInformation.LicenseLastVerifiedTime);
                if (statusInformation != null)
                {
                    StatusInformation = statusInformation;
                }
                else
                {
                    _litTrialMessage.Text = @"<table cellpadding='3' cellspacing='0'width='100%' style='color:Red; border: 1px solid red; text-align:center; vertical-align:middle; border-style:solid'><tr><td style='text-align:center;'>" + Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_Error_License_Corrupted") + "</td></tr></table><table cellpadding='0' cellspacing='0' border='0'><tr><td height='5px'></td></tr></table>";
                    statusInformation = new ProductStatusInformation();
                    statusInformation.IsError = true;
                    statusInformation.ErrorMessage = Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_Error_License_Corrupted");
                    // Keeps the last license check time, stamps the current time and stores the
                    // error status so later requests see IsError.
                    statusInformation.LicenseLastVerifiedTime = StatusInformation.LicenseLastVerifiedTime;
                    statusInformation.VerifiedTime = DateTime.Now;
                    StatusInformation = statusInformation;
                    // Returning here leaves out every planner control; only the banner renders.
                    return;
                }

                // A status with a message but no IsError still shows the banner and goes on to
                // build the form.
                if (!string.IsNullOrEmpty(statusInformation.ErrorMessage))
                {
                    _litTrialMessage.Text = @"<table cellpadding='3' cellspacing='0'width='100%' style='color:Red; border: 1px solid red; text-align:center; vertical-align:middle; border-style:solid'><tr><td style='text-align:center;'>" + statusInformation.ErrorMessage + "</td></tr></table><table cellpadding='0' cellspacing='0' border='0'><tr><td height='5px'></td></tr></table>";
                }

                // An error status stops before the feature check and adds no form controls.
                if (statusInformation.IsError)
                {
                    if (string.IsNullOrEmpty(statusInformation.ErrorMessage))
                    {
                        _litTrialMessage.Text = _litTrialMessage.Text + "<br /><br />" + statusInformation.ErrorMessage;
                    }

                    return;
                }

                if (!CheckFeatureActivation())
                {
                    _litTrialMessage.Text = _litTrialMessage.Text + "<br />" + Utilities.GetLocalizedString("CcMeetingPlannerLicensing", "msg_FeatureNotActivated");
                    return;
                }

                // Must run before CreateLocalZoneForm so the source dropdown preselects the stored
                // zone.
                ReadUserSourceZone();

                // The order in which controls are added is the render order: source form, Set
                // button, grid, destination picker, Add button.
                this.Controls.Add(this.CreateLocalZoneForm());
                this.Controls.Add(this.CreateSourceZoneFormToolBar());
                this.Controls.Add(this.CreateDestinationZoneGridView());
                this.Controls.Add(this.CreateDestZoneForm());
                this.Controls.Add(this.CreateDestZoneFormToolBar());
            }
            catch (Exception e)
            {
                HandleUnknownException(e);
            }
        }

        public override void DataBind()
        {
            try
            {
                base.DataBind();

                // The grid is null when CreateChildControls returned early because of a license
                // error or an inactive feature.
                if (_DestinationZoneGridView != null)
                {
                    _DestinationZoneGridView.DataSource = TimeZoneConversions;
                    _DestinationZoneGridView.DataBind();
                }
            }
            catch (KeyNotFoundException ex)
            {
                // A KeyNotFoundException during binding is reported as an invalid destination zone
                // rather than as a generic error.
                _litTrialMessage.Text = GetFormattedMessage(Utilities.GetLocalizedString("msg_InvalidDestZone_Error"), true);
                TraceProvider.RegisterTraceProvider();
                TraceProvider.WriteTrace(ex, this.GetType());
                TraceProvider.UnregisterTraceProvider();
            }
            catch (Exception e)
            {
                HandleUnknownException(e);
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            try
            {
                // Storing strips the default zones from the stored value (see
                // ParseUserDestinations), so zones that became defaults in the tool pane drop out.
                // Reading again then rebuilds the merged list.
                if (_isEditMode)
                {
                    ReadUserDestinationZones();

                    StoreUserDestinationZones();

                    ReadUserDestinationZones();
                    if (!string.IsNullOrEmpty(_userDestinationZones))
                    {
                        SelectedDestinationZones = new List<string>(_userDestinationZones.Split(DESTZONE_SEPERATOR.ToCharArray()));
                    }
                    else
                    {
                        SelectedDestinationZones = new List<string>();
                    }
                }
                // Runs after the click handlers, so the grid shows their changes.
                DataBind();                
            }
            catch (Exception ex)
            {
                HandleUnknownException(ex);               
            }
            // Runs even when the try block failed, so the base prerender is never skipped.
            base.OnPreRender(e);
        }

        public override string LoadResource(string id)
        {
            try
            {
                // Supplies the strings for the Resources attributes on the properties. Any failure
                // yields an empty string.
                return (string)HttpContext.GetGlobalResourceObject("CcMeetingPlanner", id, CultureInfo.CurrentCulture);
            }
            catch (Exception e)
            {
                HandleUnknownException(e);
                return string.Empty;
            }
        }

        #endregion Overrides

        #region Private Methods
        private Control CreateLocalZoneForm()
        {
            FormTableBuilder table = new FormTableBuilder("wtmp-form-table");
            FormTableBuilder timezone = table.AddRow(Utilities.GetLocalizedString("WebPart_Lable_LocalTimeZone"), this.CreateLocalZoneFormControl());
            timezone.AddRow(Utilities.GetLocalizedString("WebPart_Label_Time"), this.CreateDateFormControl());
            return table.FormTable;
        }

        private Control CreateLocalZoneFormControl()
        {
            // The dropdown is a plain HTML element, so its posted value is read from the raw form
            // key.
            string sourceZone = this.Page.Request[this.ClientID + "$SourceZone"];

            // The posted selection wins over the stored one, so a change survives a postback made
            // before Set is clicked.
            _LocalZoneControl = TimeZoneLogic.CreateTimeZoneDropDownListControl("SourceZone", "ms-RadioText", string.IsNullOrEmpty(sourceZone) ? _userSourceZone : sourceZone);
            // The name must produce the form key that is read above and in GetSourceZone.
            _LocalZoneControl.Attributes["name"] = this.ClientID + "$" + _LocalZoneControl.ClientID;
            return _LocalZoneControl;
        }

        private Control CreateDateFormControl()
        {
            _DateControl = new DateTimeControl { ID = "Date" };
            // An empty AM designator is taken to mean the culture uses a 24-hour clock.
            if (string.IsNullOrEmpty(CultureInfo.CurrentCulture.DateTimeFormat.AMDesignator))
            {
                _DateControl.HoursMode24 = true;
            }
            else
            {
                _DateControl.HoursMode24 = false;
            }
            // On postback the control keeps the date the user chose.
            if (!this.Page.IsPostBack)
            {
                _DateControl.SelectedDate = DateTime.Now;
            }
            return _DateControl;
        }

        private Control CreateSourceZoneFormToolBar()
        {
            Table table = new Table { CssClass = "ms-formtoolbar", Width = Unit.Percentage(100) };
            TableRow row = new TableRow();
            TableCell cell = new TableCell();
            _SetButton = new Button { ID = "UpdateButton", Text = Utilities.GetLocalizedString("WebPart_ButtonTitle_Set"), CssClass = "ms-ButtonHeightWidth" };
            _SetButton.Click += new EventHandler(SetButton_Click);
            cell.Controls.Add(_SetButton);
            row.Cells.Add(cell);
            table.Rows.Add(row);
            return table;
        }

        private Control CreateDestZoneForm()
        {
            FormTableBuilder table = new FormTableBuilder("wtmp-form-table");
            _DestinationZoneControl = TimeZoneLogic.CreateTimeZoneDropDownListControl("DestZone", "target-zone-list", "");
            _DestinationZoneControl.Attributes["name"] = this.ClientID + "$" + _DestinationZoneControl.ClientID;
            table.AddRow(Utilities.GetLocalizedString("WebPart_ColumnTitle_DestinationZone"), _DestinationZoneControl);
            return table.FormTable;
        }

        private Control CreateDestZoneFormToolBar()
        {
            Table table = new Table { CssClass = "ms-formtoolbar", Width = Unit.Percentage(100) };
            TableRow row = new TableRow();
            TableCell cell = new TableCell();
            _AddZoneButton = new Button { ID = "AddLocationButton", Text = Utilities.GetLocalizedString("WebPart_ButtonTitle_Add"), CssClass = "ms-ButtonHeightWidth" };
            _AddZoneButton.Click += new EventHandler(AddZoneButton_Click);
            cell.Controls.Add(_AddZoneButton);
            row.Cells.Add(cell);
            table.Rows.Add(row);
            return table;
        }

        private SPGridView CreateDestinationZoneGridView()
        {
            _DestinationZoneGridView = new SPGridView { AutoGenerateColumns = false };
            // The DataField names must match property names on TimeZoneConversion.
            BoundField destZone = new BoundField { HeaderText = Utilities.GetLocalizedString("WebPart_ColumnTitle_DestinationZone"), DataField = "DestinationZoneFormatted" };
            BoundField localTime = new BoundField { HeaderText = Utilities.GetLocalizedString("WebPart_ColumnTitle_LocalTime"), DataField = "DestinationDateTime" };
            // The delete column is the third cell, index 2, which RowDataBound hides for default
            // zones.
            CommandField deleteCommand = new CommandField { ShowDeleteButton = true };
            deleteCommand.DeleteText = Utilities.GetLocalizedString("WebPart_CommandText_Delete");
            _DestinationZoneGridView.RowDeleting += new GridViewDeleteEventHandler(DestinationZoneGridView_RowDeleting);
            _DestinationZoneGridView.RowDataBound += new GridViewRowEventHandler(_DestinationZoneGridView_RowDataBound);
            _DestinationZoneGridView.Columns.Add(destZone);
            _DestinationZoneGridView.Columns.Add(localTime);
            _DestinationZoneGridView.Columns.Add(deleteCommand);
            return _DestinationZoneGridView;
        }
        
        private void RegisterClientResources()
        {
            // Links can only be added to a header that runs at the server. The exception is caught
            // and traced in OnLoad.
            if (this.Page.Header == null)
            {
                throw new InvalidProgramException(Utilities.GetLocalizedString("msg_FailedToAddScript"));
            }
            this.Page.Header.Controls.Add(new LiteralControl(string.Format(_CssLinkFormatString, _CssUrl)));
        }

        private string GetSourceZone()
        {
            // The first load uses the stored zone. A postback uses the posted dropdown value,
            // which is null if the field was not posted.
            return this.Page.IsPostBack ? this.Page.Request[this.ClientID + "$SourceZone"] : _userSourceZone;
        }

        private static bool CheckFeatureActivation()
        {
            SPWeb curWeb = SPControl.GetContextWeb(HttpContext.Current);
            String strUrl = curWeb.Url;

            using (SPSite site = new SPSite(strUrl))
            {
                foreach (SPFeature item in site.Features)
                {
                    if (item != null)
                    {
                        // Guid.ToString() yields lowercase hex, so it is upper-cased with the
                        // invariant culture to match the literal.
                        if (item.DefinitionId.ToString().ToUpper(CultureInfo.InvariantCulture) == "BB835145-C38B-4D3E-85BD-CB40C4186F1F")
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Errors get a red border and red text. Other messages get a gray border.
        /// </summary>
        private static string GetFormattedMessage(string message, bool isError)
        {
            StringBuilder formattedMessage = new StringBuilder();

            formattedMessage.Append(@"<table cellpadding='5' cellspacing='0' border='1' style='width:100%;border-top-style:solid;border-bottom-style:solid;border-left-style:solid;border-right-style:solid; border-top-width:1px;border-bottom-width:1px;border-left-width:1px;border-right-width:1px;");
            if (isError)
            {
                formattedMessage.Append("border-top-color:red;border-bottom-color:red;border-left-color:red;border-right-color:red;");
            }
            else
            {
                formattedMessage.Append("border-top-color:gray;border-bottom-color:gray;border-left-color:gray;border-right-color:gray;");
            }

            formattedMessage.Append(@"'><tr><td style='text-align:center'>");

            if (isError)
            {
                formattedMessage.Append(@"<span style='color:red;'>");
            }

            formattedMessage.Append(message);

            if (isError)
            {
                formattedMessage.Append(@"</span>");
            }

            formattedMessage.Append(@"</td></tr></table>");

            return formattedMessage.ToString();
        }

        private void SetButton_Click(object sender, EventArgs e)
        {
            try
            {

                // The stored source zone comes from the posted dropdown, not from the earlier
                // stored value.
                _userSourceZone = GetSourceZone();
                StoreUserSourceZone();
                
                DataBind();
            }
            catch (Exception ex)
            {
                HandleUnknownException(ex);   
            }
        }

        private void AddZoneButton_Click(object sender, EventArgs e)
        {
            try
            {
                string destZone = this.Page.Request[this.ClientID + "$DestZone"];
                if (string.IsNullOrEmpty(destZone))
                {
                    return;
                }

                // Duplicates are ignored, so each zone appears once. The comparison is ordinal and
                // case-sensitive.
                if (SelectedDestinationZones.Contains(destZone))
                {
                    return;
                }

                // Assigning back is needed because the getter may return an unstored new list.
                List<string> updatedDestinationZones = SelectedDestinationZones;
                updatedDestinationZones.Add(destZone);
                SelectedDestinationZones = updatedDestinationZones;

                // This holds the full list including defaults. ParseUserDestinations removes the
                // defaults before storing.
                _userDestinationZones = string.Join(DESTZONE_SEPERATOR, updatedDestinationZones.ToArray());

                StoreUserDestinationZones();

                DataBind();
            }
            catch (Exception ex)
            {
                HandleUnknownException(ex);  
            }
        }

        private void DestinationZoneGridView_RowDeleting(object sender, GridViewDeleteEventArgs e)
        {
            try
            {
                List<string> updatedDestinationZones = SelectedDestinationZones;
                // The row index equals the list index because the grid is bound from conversions
                // built in the same order.
                updatedDestinationZones.RemoveAt(e.RowIndex);
                SelectedDestinationZones = updatedDestinationZones;
                
                _userDestinationZones = string.Join(DESTZONE_SEPERATOR, updatedDestinationZones.ToArray());

                DataBind();

                StoreUserDestinationZones();
            }
            catch (Exception ex)
            {
                HandleUnknownException(ex);  
            }
        }

        private void _DestinationZoneGridView_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            try
            {
                // Default zones come first in the list (see ReadUserDestinationZones), so rows
                // below the default count are defaults. Their zone text loses everything up to the
                // first '/', so "Europe/Paris" shows "Paris". Text without '/' gives IndexOf -1,
                // so Remove(0, 0) leaves it as is.
                if (e.Row.RowType == DataControlRowType.DataRow && e.Row.RowIndex < _coldefaultDestZones.Count && e.Row.Cells.Count > 1)
                {
                    e.Row.Cells[0].Text = e.Row.Cells[0].Text.Remove(0, e.Row.Cells[0].Text.IndexOf('/') + 1);
                    if (e.Row.Cells[2].Controls.Count > 0)
                    {
                        // Hides the Delete link so default zones cannot be removed row by row.
                        e.Row.Cells[2].Controls[0].Visible = false;
                    }
                }
            }
            catch (Exception ex)
            {
                HandleUnknownException(ex);               
            }
        }

        void WebPartManager_WebPartAdded(object sender, WebPartEventArgs e)
        {
            try
            {
                _defaultDestinationZones = Utilities.GetLocalizedString("Property_DefaultDestZones");
                _isUserSpecificDestZones = false;
                _isIncludeContinentsDestZones = true;
                // Marks personalization dirty so the initial values are saved.
                SetPersonalizationDirty();
            }
            catch (Exception ex)
            {
                HandleUnknownException(ex);
            }
        }

        #region properties management
         /// <summary>
         /// The key is shared by every user of this part on the web. The site comes from
         /// Utilities.Instance and is disposed here.
         /// </summary>
         private void StoreUserSourceZone()
        {
            using (SPSite siteCollection = Utilities.Instance(SPContext.Current.Web.Url))
            {
                try
                {
                    Guid webId = SPContext.Current.Web.ID;
                    string key = Constants.PropertyBagUserSourceZone + PROPERTYBAG_ID_SEPERATOR + this.ID;

                    using (SPWeb web = siteCollection.OpenWeb(webId))
                    {
                        // Lets the update go through on requests that carry no form digest
                        // validation.
                        web.AllowUnsafeUpdates = true;
                        if (web.Properties.ContainsKey(key))
                        {
                            web.Properties[key] = _userSourceZone;
                        }
                        else
                        {
                            web.Properties.Add(key, _userSourceZone);
                        }
                        web.Properties.Update();
                        web.Update();
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    siteCollection.AllowUnsafeUpdates = false;
                }
            }

        }
        private void StoreUserDestinationZones()
        {
            using (SPSite siteCollection = Utilities.Instance(SPContext.Current.Web.Url))
            {

                try
                {
                    Guid webId = SPContext.Current.Web.ID;
                    string userDestinationZonesParsed = ParseUserDestinations();
                    // When DestZonesUserSpecific is set, the login name is added so each user
                    // keeps a separate list. Otherwise all users share one list.
                    string key = Constants.PropertyBagUserDestinationZones + PROPERTYBAG_ID_SEPERATOR + this.ID + (_isUserSpecificDestZones ? PROPERTYBAG_ID_SEPERATOR + SPContext.Current.Web.CurrentUser.LoginName : string.Empty);

                    using (SPWeb web = siteCollection.OpenWeb(webId))
                    {
                        web.AllowUnsafeUpdates = true;
                        if (web.Properties.ContainsKey(key))
                        {
                            web.Properties[key] = userDestinationZonesParsed;
                        }
                        else
                        {
                            web.Properties.Add(key, userDestinationZonesParsed);
                        }
                        web.Properties.Update();
                        web.Update();
                    }

                }
                catch
                {
                    throw;
                }
                finally
                {
                    siteCollection.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        /// Removes the default zones from the current list. For example defaults "A;B" and list
        /// "A;B;C;D" give "C;D".
        /// </summary>
        private string ParseUserDestinations()
        {
            StringBuilder userDestZoneBuilder = new StringBuilder();
            string[] userDestinationZones = _userDestinationZones.Split(DESTZONE_SEPERATOR.ToCharArray());

            foreach (string zone in userDestinationZones)
            {
                if (!_coldefaultDestZones.Contains(zone))
                {
                    userDestZoneBuilder.Append(zone).Append(DESTZONE_SEPERATOR);
                }
            }

            // Drops the trailing separator, so "C;D;" becomes "C;D".
            return userDestZoneBuilder.ToString().TrimEnd(DESTZONE_SEPERATOR.ToCharArray());
        }

        private void ReadUserSourceZone()
        {

            string siteUrl = SPContext.Current.Site.Url;
            Guid webId = SPContext.Current.Web.ID;

            using (SPSite siteCollection = new SPSite(siteUrl))
            {
                using (SPWeb web = siteCollection.OpenWeb(webId))
                {
                    string key = Constants.PropertyBagUserSourceZone + PROPERTYBAG_ID_SEPERATOR + this.ID;
                    string value = string.Empty;
                    if (web.Properties.ContainsKey(key))
                    {
                        value = web.Properties[key];
                    }

                    if (!string.IsNullOrEmpty(value))
                    {
                        _userSourceZone = value;
                    }
                }
            }

        }

        /// <summary>
        /// Builds the defaults followed by the stored zones. For example defaults ";America/New
        /// York;" and stored "Asia/Tokyo" give "America/New_York;Asia/Tokyo". Stored values are not
        /// space-converted.
        /// </summary>
        private void ReadUserDestinationZones()
        {

            string siteUrl = SPContext.Current.Site.Url;
            StringBuilder userDestinationBuilder = new StringBuilder();
            Guid webId = SPContext.Current.Web.ID;

            //get the destzones default value
            if (!string.IsNullOrEmpty(_defaultDestinationZones))
            {
               // Converting spaces and trimming outer separators keeps these names the same as in
               // _coldefaultDestZones, which is used for stripping defaults and hiding rows.
               userDestinationBuilder.Append(_defaultDestinationZones.Replace(' ', '_').TrimStart(DESTZONE_SEPERATOR.ToCharArray()).TrimEnd(DESTZONE_SEPERATOR.ToCharArray()));
            }
            

            //compute the custom user value and append to default if any
            using (SPSite siteCollection = new SPSite(siteUrl))
            {                    
                using (SPWeb web = siteCollection.OpenWeb(webId))
                {
                    string key = Constants.PropertyBagUserDestinationZones + PROPERTYBAG_ID_SEPERATOR + this.ID + (_isUserSpecificDestZones ? PROPERTYBAG_ID_SEPERATOR + SPContext.Current.Web.CurrentUser.LoginName : string.Empty);
                    string value = string.Empty;
                    if (web.Properties.ContainsKey(key))
                    {
                        value = web.Properties[key];                            
                    }

                    if (!string.IsNullOrEmpty(value))
                    {
                        // A separator is added only when there are defaults before the stored
                        // value.
                        if (!string.IsNullOrEmpty(_defaultDestinationZones))
                        {
                            userDestinationBuilder.Append(DESTZONE_SEPERATOR);
                        }
                        userDestinationBuilder.Append(value);
                    }
                    _userDestinationZones = userDestinationBuilder.ToString();
                }
            }
        }
        #endregion
        /// <summary>
        /// Shows a generic error and traces the exception. Nothing is rethrown, so the page keeps
        /// rendering.
        /// </summary>
        private void HandleUnknownException(Exception ex)
        {
            _litTrialMessage.Text = GetFormattedMessage(Utilities.GetLocalizedString("msg_Unknown_Error"), true);
            TraceProvider.RegisterTraceProvider();
            TraceProvider.WriteTrace(ex, this.GetType());
            TraceProvider.UnregisterTraceProvider();
        }
        #endregion Private Methods
    }
}
