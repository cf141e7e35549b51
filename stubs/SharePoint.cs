// Stand-in for SharePoint's object model (Microsoft.SharePoint), which can't be had here; SharePoint is the host program.
// A site is the request's application root URL, with one web. What SharePoint keeps in its content database, the web's
// property bag and the site's activated features, lives here in memory as long as the process.
namespace Microsoft.SharePoint
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Web;

    internal sealed class SiteStore
    {
        private static readonly List<SiteStore> _Sites = new List<SiteStore>();

        internal readonly Guid SiteId = Guid.NewGuid();
        internal readonly Guid WebId = Guid.NewGuid();
        internal readonly string Url;
        internal readonly StringDictionary Properties = new StringDictionary();
        internal readonly List<Guid> Features = new List<Guid>();

        private SiteStore(string url)
        {
            Url = url;
        }

        internal static SiteStore Find(string url)
        {
            url = url.TrimEnd('/');
            lock (_Sites)
            {
                SiteStore site = _Sites.Find(s => string.Equals(s.Url, url, StringComparison.OrdinalIgnoreCase));
                if (site == null)
                {
                    site = new SiteStore(url);
                    _Sites.Add(site);
                }
                return site;
            }
        }

        internal static SiteStore Find(Guid id)
        {
            lock (_Sites)
            {
                return _Sites.Find(s => s.SiteId == id);
            }
        }
    }

    public sealed class SPContext
    {
        private SPContext(HttpContext context)
        {
            Uri url = context.Request.Url;
            Site = new SPSite(url.GetLeftPart(UriPartial.Authority) + context.Request.ApplicationPath);
            Web = Site.OpenWeb(Site.Store.WebId);
        }

        public static SPContext Current
        {
            get { return For(HttpContext.Current); }
        }

        public SPSite Site { get; private set; }

        public SPWeb Web { get; private set; }

        internal static SPContext For(HttpContext context)
        {
            return new SPContext(context);
        }
    }

    public class SPSite : IDisposable
    {
        internal readonly SiteStore Store;

        /// <summary>
        /// Any URL gives a site, which is made on first use; SharePoint throws
        /// FileNotFoundException when no site is found there.
        /// </summary>
        public SPSite(string requestUrl)
        {
            Store = SiteStore.Find(requestUrl);
        }

        public SPSite(Guid id)
        {
            Store = SiteStore.Find(id);
        }

        /// <summary>
        /// The user token is ignored here, whereas SharePoint opens the site as that user.
        /// </summary>
        public SPSite(Guid id, SPUserToken userToken)
            : this(id)
        {
        }

        public Guid ID
        {
            get { return Store.SiteId; }
        }

        public string Url
        {
            get { return Store.Url; }
        }

        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(Store); }
        }

        public SPUser SystemAccount
        {
            get { return new SPUser("SHAREPOINT\\system"); }
        }

        public bool CatchAccessDeniedException { get; set; }

        public bool AllowUnsafeUpdates { get; set; }

        public SPWeb OpenWeb(Guid webId)
        {
            if (webId != Store.WebId)
            {
                throw new ArgumentException("No web " + webId + " in " + Url);
            }
            return new SPWeb(Store);
        }

        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        private readonly SiteStore _Store;

        internal SPWeb(SiteStore store)
        {
            _Store = store;
            Properties = new SPPropertyBag(store.Properties);
        }

        public Guid ID
        {
            get { return _Store.WebId; }
        }

        public string Url
        {
            get { return _Store.Url; }
        }

        public SPPropertyBag Properties { get; private set; }

        /// <summary>
        /// The user that the request is signed in as; the host's sign-in isn't rebuilt, so it is HttpContext.User.
        /// </summary>
        public SPUser CurrentUser
        {
            get { return new SPUser(HttpContext.Current.User.Identity.Name); }
        }

        public bool AllowUnsafeUpdates { get; set; }

        public void Update()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// This object's copy of the web's properties; Update() writes it back for every other object of the web to read.
    /// </summary>
    public class SPPropertyBag : StringDictionary
    {
        private readonly StringDictionary _Stored;

        internal SPPropertyBag(StringDictionary stored)
        {
            _Stored = stored;
            lock (stored)
            {
                foreach (DictionaryEntry entry in stored)
                {
                    Add((string)entry.Key, (string)entry.Value);
                }
            }
        }

        public void Update()
        {
            lock (_Stored)
            {
                foreach (DictionaryEntry entry in this)
                {
                    _Stored[(string)entry.Key] = (string)entry.Value;
                }
            }
        }
    }

    public class SPFeature
    {
        internal SPFeature(Guid definitionId)
        {
            DefinitionId = definitionId;
        }

        public Guid DefinitionId { get; private set; }
    }

    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly List<Guid> _Activated;

        internal SPFeatureCollection(SiteStore store)
        {
            _Activated = store.Features;
        }

        /// <summary>
        /// Activates a feature on the site, as the host does.
        /// </summary>
        public SPFeature Add(Guid featureId)
        {
            lock (_Activated)
            {
                if (!_Activated.Contains(featureId))
                {
                    _Activated.Add(featureId);
                }
            }
            return new SPFeature(featureId);
        }

        public IEnumerator<SPFeature> GetEnumerator()
        {
            lock (_Activated)
            {
                return _Activated.ConvertAll(id => new SPFeature(id)).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPUser
    {
        internal SPUser(string loginName)
        {
            LoginName = loginName;
        }

        public string LoginName { get; private set; }

        public SPUserToken UserToken
        {
            get { return new SPUserToken(); }
        }
    }

    public class SPUserToken
    {
    }

    public static class SPSecurity
    {
        /// <summary>
        /// The delegate runs as the current user on the calling thread, whereas SharePoint runs it
        /// under the application pool's account.
        /// </summary>
        public static void RunWithElevatedPrivileges(Action secureCode)
        {
            secureCode();
        }
    }
}

namespace Microsoft.SharePoint.Security
{
    using System;
    using System.Security.Permissions;

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class SharePointPermissionAttribute : Attribute
    {
        public SharePointPermissionAttribute(SecurityAction action)
        {
        }

        public bool ObjectModel { get; set; }

        public bool Impersonate { get; set; }
    }
}
