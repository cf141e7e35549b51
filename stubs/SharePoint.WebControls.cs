// Stand-in for SharePoint's controls (Microsoft.SharePoint.WebControls and WebPartPages), which can't be had here.
// WebPart is built on Panel as a naming container, since Mono's own WebPart drops the children it is given.
// SharePoint's tool pane, web part gallery and personalization store are not rebuilt.
namespace Microsoft.SharePoint.WebControls
{
    using System;
    using System.Globalization;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    public static class SPControl
    {
        public static SPWeb GetContextWeb(HttpContext context)
        {
            return SPContext.For(context).Web;
        }
    }

    public class SPGridView : GridView
    {
    }

    /// <summary>
    /// A date (yyyy-MM-dd) and a time the user picks: hours 0 to 23 with HoursMode24, else 1 to 12 with AM/PM, and minutes.
    /// </summary>
    public class DateTimeControl : WebControl, INamingContainer
    {
        private const string _DateFormat = "yyyy-MM-dd";
        private readonly TextBox _Date = new TextBox { ID = "Date" };
        private readonly DropDownList _Hours = new DropDownList { ID = "Hours" };
        private readonly DropDownList _Minutes = new DropDownList { ID = "Minutes" };
        private readonly DropDownList _AmPm = new DropDownList { ID = "AmPm" };

        public bool HoursMode24 { get; set; }

        public DateTime SelectedDate
        {
            get
            {
                EnsureChildControls();
                int hour = int.Parse(_Hours.SelectedValue, CultureInfo.InvariantCulture);
                if (!HoursMode24)
                {
                    hour = hour % 12 + (_AmPm.SelectedValue == "PM" ? 12 : 0);
                }
                DateTime date = DateTime.ParseExact(_Date.Text, _DateFormat, CultureInfo.InvariantCulture);
                return date.AddHours(hour).AddMinutes(int.Parse(_Minutes.SelectedValue, CultureInfo.InvariantCulture));
            }

            set
            {
                EnsureChildControls();
                _Date.Text = value.ToString(_DateFormat, CultureInfo.InvariantCulture);
                int hour = HoursMode24 ? value.Hour : (value.Hour + 11) % 12 + 1;
                _Hours.SelectedValue = hour.ToString(CultureInfo.InvariantCulture);
                _Minutes.SelectedValue = value.Minute.ToString(CultureInfo.InvariantCulture);
                _AmPm.SelectedValue = value.Hour < 12 ? "AM" : "PM";
            }
        }

        protected override void CreateChildControls()
        {
            for (int hour = HoursMode24 ? 0 : 1; hour <= (HoursMode24 ? 23 : 12); hour++)
            {
                _Hours.Items.Add(hour.ToString(CultureInfo.InvariantCulture));
            }
            for (int minute = 0; minute < 60; minute++)
            {
                _Minutes.Items.Add(minute.ToString(CultureInfo.InvariantCulture));
            }
            _AmPm.Items.Add("AM");
            _AmPm.Items.Add("PM");
            _AmPm.Visible = !HoursMode24;
            Controls.Add(_Date);
            Controls.Add(_Hours);
            Controls.Add(_Minutes);
            Controls.Add(_AmPm);
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;

    public class WebPart : Panel, INamingContainer
    {
        public WebPartManager WebPartManager
        {
            get { return WebPartManager.Of(Page); }
        }

        /// <summary>
        /// Tells SharePoint to save the properties; there is no personalization store here.
        /// </summary>
        public void SetPersonalizationDirty()
        {
        }

        /// <summary>
        /// The text of a resource id that a [Resources] attribute names, for SharePoint's tool pane.
        /// </summary>
        public virtual string LoadResource(string id)
        {
            return id;
        }
    }

    public enum Storage
    {
        Shared
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WebPartStorageAttribute : Attribute
    {
        public WebPartStorageAttribute(Storage storage)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ResourcesAttribute : Attribute
    {
        public ResourcesAttribute(string nameId, string categoryId, string descriptionId)
        {
        }
    }
}

namespace System.Web.UI.WebControls.WebParts
{
    // Stand-in for ASP.NET's WebPartManager and WebPartDisplayMode, which Mono's System.Web lacks.
    public sealed class WebPartDisplayMode
    {
        internal WebPartDisplayMode()
        {
        }
    }

    /// <summary>
    /// The page's web part manager: the display mode, and the web parts that the host adds to the page.
    /// </summary>
    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode();
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode();

        public WebPartManager()
        {
            DisplayMode = BrowseDisplayMode;
        }

        public event WebPartEventHandler WebPartAdded;

        public WebPartDisplayMode DisplayMode { get; set; }

        /// <summary>
        /// Adds a web part to the page, as the host does from its gallery; call it once the page has loaded.
        /// </summary>
        public void AddWebPart(Microsoft.SharePoint.WebPartPages.WebPart webPart)
        {
            Controls.Add(webPart);
            if (WebPartAdded != null)
            {
                WebPartAdded(this, new WebPartEventArgs(null));
            }
        }

        internal static WebPartManager Of(Page page)
        {
            return (WebPartManager)page.Items[typeof(WebPartManager)];
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
        }
    }
}
