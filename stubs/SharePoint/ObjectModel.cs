/*
 * Stand-in for the SharePoint server object model (a farm is a host server, not rebuilt here): only
 * the members the installer calls. The farm is one XML file named by SHAREPOINT_FARM_FILE, read
 * when the object model is used and written back when an extension is created or deleted:
 * <farm sspAdministrationSiteId="guid">
 *   <webApplication url="http://portal/">
 *     <site id="guid" url="http://portal/" />
 *     <searchContext><extension>doc</extension></searchContext>
 *   </webApplication>
 * </farm>
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Server.Administration;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.Server
{
    public class ServerContext
    {
        private readonly XElement farm = SPFarm.Load();

        public static ServerContext Default
        {
            get { return new ServerContext(); }
        }

        private SharedResourceProvider SharedResourceProvider
        {
            get { return new SharedResourceProvider((Guid?)farm.Attribute("sspAdministrationSiteId") ?? Guid.Empty); }
        }
    }
}

namespace Microsoft.Office.Server.Administration
{
    public class SharedResourceProvider
    {
        internal SharedResourceProvider(Guid administrationSiteId)
        {
            AdministrationSiteId = administrationSiteId;
        }

        public Guid AdministrationSiteId { get; private set; }
    }
}

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        private readonly XElement site;

        internal SPSite(XElement site)
        {
            this.site = site;
        }

        public SPSite(Guid id)
        {
            site = SPFarm.Load().Descendants("site").FirstOrDefault(s => (Guid)s.Attribute("id") == id);
            if (site == null)
            {
                throw new FileNotFoundException("The site with the id " + id + " could not be found.");
            }
        }

        /// <summary>
        /// Opens the site collection whose URL is the longest prefix of the given URL.
        /// </summary>
        public SPSite(string requestUrl)
        {
            string url = requestUrl.TrimEnd('/') + "/";
            site = SPFarm.Load().Descendants("site")
                .Where(s => url.StartsWith(((string)s.Attribute("url")).TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => ((string)s.Attribute("url")).Length).FirstOrDefault();
            if (site == null)
            {
                throw new FileNotFoundException("The Web application at " + requestUrl + " could not be found.");
            }
        }

        public string Url
        {
            get { return (string)site.Attribute("url"); }
        }

        public SPWebApplication WebApplication
        {
            get { return new SPWebApplication(site.Parent); }
        }

        /// <summary>
        /// The real SPSite releases its unmanaged resources on Dispose; this stub does nothing, so
        /// a missing using block goes unnoticed here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone
    {
        Default
    }

    public class SPFarm
    {
        private readonly XElement farm = Load();

        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        public SPServiceCollection Services
        {
            get { return new SPServiceCollection(farm); }
        }

        internal static XElement Load()
        {
            return XDocument.Load(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE")).Root;
        }

        internal static void Save(XElement element)
        {
            element.Document.Save(Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE"));
        }
    }

    public class SPServiceCollection
    {
        private readonly XElement farm;

        internal SPServiceCollection(XElement farm)
        {
            this.farm = farm;
        }

        /// <summary>
        /// The farm holds one web service, registered under the empty name.
        /// </summary>
        public T GetValue<T>(string name) where T : class
        {
            return name == "" ? new SPWebService(farm) as T : null;
        }
    }

    public class SPWebService
    {
        private readonly XElement farm;

        internal SPWebService(XElement farm)
        {
            this.farm = farm;
        }

        public IEnumerable<SPWebApplication> WebApplications
        {
            get { return farm.Elements("webApplication").Select(w => new SPWebApplication(w)).ToList(); }
        }
    }

    public class SPWebApplication
    {
        internal readonly XElement Element;

        internal SPWebApplication(XElement element)
        {
            Element = element;
        }

        public SPSiteCollection Sites
        {
            get { return new SPSiteCollection(Element.Elements("site").Select(s => new SPSite(s)).ToList()); }
        }

        public Uri GetResponseUri(SPUrlZone zone)
        {
            // The zone argument is ignored, and the webApplication url is always returned. The
            // real method returns the URL configured for the given zone.
            return new Uri((string)Element.Attribute("url"));
        }
    }

    public class SPSiteCollection
    {
        private readonly List<SPSite> sites;

        internal SPSiteCollection(List<SPSite> sites)
        {
            this.sites = sites;
        }

        public int Count
        {
            get { return sites.Count; }
        }

        public SPSite this[int index]
        {
            get { return sites[index]; }
        }
    }
}

namespace Microsoft.Office.Server.Search.Administration
{
    public class SearchContext
    {
        internal readonly XElement Element;

        private SearchContext(XElement element)
        {
            Element = element;
        }

        public static SearchContext GetContext(Microsoft.SharePoint.SPSite site)
        {
            return new SearchContext(site.WebApplication.Element.Element("searchContext"));
        }
    }

    public class Content
    {
        private readonly SearchContext context;

        public Content(SearchContext context)
        {
            this.context = context;
        }

        public ExtensionCollection ExtensionList
        {
            get { return new ExtensionCollection(context.Element); }
        }
    }

    public class ExtensionCollection : IEnumerable
    {
        private readonly XElement list;

        internal ExtensionCollection(XElement list)
        {
            this.list = list;
        }

        public Extension Create(string fileExtension)
        {
            XElement extension = new XElement("extension", fileExtension);
            list.Add(extension);
            SPFarm.Save(list);
            return new Extension(extension);
        }

        public IEnumerator GetEnumerator()
        {
            return list.Elements("extension").Select(e => new Extension(e)).ToList().GetEnumerator();
        }
    }

    public class Extension
    {
        private readonly XElement element;

        internal Extension(XElement element)
        {
            this.element = element;
        }

        public string FileExtension
        {
            get { return element.Value; }
        }

        public void Delete()
        {
            XElement farm = element.Document.Root;
            element.Remove();
            SPFarm.Save(farm);
        }
    }
}
