// Stand-in for IIS's management library: it reads and writes the applicationHost.config of a server,
// found in the folder named after the server inside the folder that IIS_CONFIG_ROOT names.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration {
    public class ServerManager : IDisposable {
        readonly string path;
        readonly XDocument document;

        public ServerManager() : this("localhost") {
        }

        ServerManager(string serverName) {
            path = Path.Combine(Environment.GetEnvironmentVariable("IIS_CONFIG_ROOT") ?? "", serverName, "applicationHost.config");
            document = XDocument.Load(path);
            Sites = new SiteCollection(document.Root.Element("system.applicationHost").Element("sites"));
        }

        public static ServerManager OpenRemote(string serverName) {
            return new ServerManager(serverName);
        }

        public SiteCollection Sites { get; private set; }

        public void CommitChanges() {
            document.Save(path);
        }

        /// <summary>
        /// Empty here, while the library's Dispose releases the configuration objects it holds;
        /// this stub holds no open file, since XDocument.Load reads the whole document at once.
        /// </summary>
        public void Dispose() {
        }
    }

    public class SiteCollection {
        readonly XElement sites;

        internal SiteCollection(XElement sites) {
            this.sites = sites;
        }

        public int Count {
            get { return sites.Elements("site").Count(); }
        }

        public Site this[int index] {
            get { return new Site(sites.Elements("site").ElementAt(index)); }
        }

        public Site this[string name] {
            get {
                XElement site = sites.Elements("site").FirstOrDefault(e => (string)e.Attribute("name") == name);
                return site != null ? new Site(site) : null;
            }
        }

        public void Remove(Site site) {
            site.Element.Remove();
        }
    }

    public class Site {
        internal Site(XElement element) {
            Element = element;
            Applications = new ApplicationCollection(element);
        }

        internal XElement Element { get; private set; }

        public string Name {
            get { return (string)Element.Attribute("name"); }
        }

        public long Id {
            get { return (long)Element.Attribute("id"); }
        }

        public ApplicationCollection Applications { get; private set; }
    }

    public class ApplicationCollection {
        readonly XElement site;

        internal ApplicationCollection(XElement site) {
            this.site = site;
        }

        public int Count {
            get { return site.Elements("application").Count(); }
        }

        public Application this[int index] {
            get { return new Application(site.Elements("application").ElementAt(index)); }
        }

        public Application this[string path] {
            get {
                XElement application = site.Elements("application").FirstOrDefault(e => (string)e.Attribute("path") == path);
                return application != null ? new Application(application) : null;
            }
        }
    }

    public class Application {
        readonly XElement element;

        internal Application(XElement element) {
            this.element = element;
        }

        public string Path {
            get { return (string)element.Attribute("path"); }
        }
    }
}
