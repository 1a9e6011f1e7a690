// Stand-in for Microsoft.Web.Administration, IIS's configuration API, which is not served and
// needs IIS's native configuration store. Only the members the Valnovan code calls are here.
// Sites, applications and their physical folders come from the applicationHost.config-format
// file named by the environment variable VALNOVAN_APPLICATIONHOST_CONFIG; each application's
// web.config is read and written as a real file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        public const string ApplicationHostConfigVariable = "VALNOVAN_APPLICATIONHOST_CONFIG";

        private readonly List<Configuration> _opened = new List<Configuration>();

        public ServerManager()
        {
            string path = Environment.GetEnvironmentVariable(ApplicationHostConfigVariable);
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException(ApplicationHostConfigVariable + " is not set");
            Sites = new SiteCollection(XDocument.Load(path), Path.GetDirectoryName(Path.GetFullPath(path)));
        }

        public SiteCollection Sites { get; private set; }

        /// <summary>
        /// The web.config of the application that holds the path, in the folder the path names.
        /// </summary>
        public Configuration GetWebConfiguration(string siteName, string virtualPath)
        {
            Site site = Sites[siteName];
            if (site == null)
                throw new ArgumentException("No such site: " + siteName);
            if (string.IsNullOrEmpty(virtualPath))
                virtualPath = "/";

            Application application = site.Applications.Cast<Application>()
                .Where(a => IsUnder(virtualPath, a.Path))
                .OrderByDescending(a => a.Path.Length)
                .First();
            string rest = virtualPath.Substring(application.Path.TrimEnd('/').Length).Trim('/');
            string folder = Path.Combine(application.PhysicalPath, rest.Replace('/', Path.DirectorySeparatorChar));

            Configuration configuration = new Configuration(Path.Combine(folder, "web.config"));
            _opened.Add(configuration);
            return configuration;
        }

        public void CommitChanges()
        {
            foreach (Configuration configuration in _opened)
                configuration.Save();
        }

        public void Dispose()
        {
            _opened.Clear();
        }

        private static bool IsUnder(string virtualPath, string applicationPath)
        {
            string root = applicationPath.TrimEnd('/');
            return root.Length == 0 || string.Equals(virtualPath, root, StringComparison.OrdinalIgnoreCase)
                || virtualPath.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class SiteCollection : IEnumerable
    {
        private readonly List<Site> _sites;

        internal SiteCollection(XDocument applicationHost, string baseFolder)
        {
            _sites = applicationHost.Descendants("sites").Elements("site")
                .Select(e => new Site(e, baseFolder)).ToList();
        }

        public Site this[string name]
        {
            get { return _sites.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator GetEnumerator()
        {
            return _sites.GetEnumerator();
        }
    }

    public sealed class Site
    {
        internal Site(XElement site, string baseFolder)
        {
            Name = (string)site.Attribute("name");
            Applications = new ApplicationCollection(site.Elements("application")
                .Select(e => new Application(e, baseFolder)).ToList());
        }

        public string Name { get; private set; }

        public ApplicationCollection Applications { get; private set; }
    }

    public sealed class ApplicationCollection : IEnumerable
    {
        private readonly List<Application> _applications;

        internal ApplicationCollection(List<Application> applications)
        {
            _applications = applications;
        }

        public Application this[string path]
        {
            get { return _applications.FirstOrDefault(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator GetEnumerator()
        {
            return _applications.GetEnumerator();
        }
    }

    public sealed class Application
    {
        internal Application(XElement application, string baseFolder)
        {
            Path = (string)application.Attribute("path");
            XElement root = application.Elements("virtualDirectory").FirstOrDefault(v => (string)v.Attribute("path") == "/");
            string physical = Environment.ExpandEnvironmentVariables((string)root.Attribute("physicalPath"));
            PhysicalPath = System.IO.Path.Combine(baseFolder, physical);
        }

        public string Path { get; private set; }

        internal string PhysicalPath { get; private set; }
    }

    public sealed class Configuration
    {
        private readonly string _fileName;
        private readonly XDocument _document;

        internal Configuration(string fileName)
        {
            _fileName = fileName;
            _document = File.Exists(fileName) ? XDocument.Load(fileName) : new XDocument(new XElement("configuration"));
        }

        /// <summary>
        /// The section's element under configuration, created on first use.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            // Any missing element along the path is created. The real GetSection throws for a
            // section that the configuration schema does not declare.
            XElement element = _document.Root;
            foreach (string name in sectionPath.Split('/'))
            {
                XElement child = element.Element(name);
                if (child == null)
                {
                    child = new XElement(name);
                    element.Add(child);
                }
                element = child;
            }
            return new ConfigurationSection(element);
        }

        internal void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_fileName));
            _document.Save(_fileName);
        }
    }

    public class ConfigurationElement
    {
        internal ConfigurationElement(XElement element)
        {
            Element = element;
            Attributes = new ConfigurationAttributeCollection(element);
        }

        internal XElement Element { get; private set; }

        public ConfigurationAttributeCollection Attributes { get; private set; }
    }

    public sealed class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(Element);
        }
    }

    public sealed class ConfigurationElementCollection : IEnumerable
    {
        private readonly XElement _parent;

        internal ConfigurationElementCollection(XElement parent)
        {
            _parent = parent;
        }

        public ConfigurationElement CreateElement(string elementTagName)
        {
            return new ConfigurationElement(new XElement(elementTagName));
        }

        public void Add(ConfigurationElement element)
        {
            _parent.Add(element.Element);
        }

        public void Remove(ConfigurationElement element)
        {
            element.Element.Remove();
        }

        /// <summary>
        /// Lists only this file's "add" children. The real collection also holds entries inherited
        /// from parent configuration, and removing one of those writes a "remove" element, which
        /// this stub never does.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _parent.Elements("add").Select(e => new ConfigurationElement(e)).ToList().GetEnumerator();
        }
    }

    public sealed class ConfigurationAttributeCollection
    {
        private readonly XElement _element;

        internal ConfigurationAttributeCollection(XElement element)
        {
            _element = element;
        }

        public ConfigurationAttribute this[string name]
        {
            get { return new ConfigurationAttribute(_element, name); }
        }
    }

    public sealed class ConfigurationAttribute
    {
        private readonly XElement _element;
        private readonly string _name;

        internal ConfigurationAttribute(XElement element, string name)
        {
            _element = element;
            _name = name;
        }

        /// <summary>
        /// Always gives the raw string, or null when the attribute is absent. The real Value is
        /// typed by the schema, for example a bool for a boolean attribute.
        /// </summary>
        public object Value
        {
            get { return (string)_element.Attribute(_name); }
            set { _element.SetAttributeValue(_name, value == null ? null : value.ToString()); }
        }
    }
}
