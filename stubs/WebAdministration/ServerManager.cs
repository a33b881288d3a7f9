// Stand-in for IIS's Microsoft.Web.Administration. IIS doesn't run here, so the server's
// configuration is kept in an applicationHost.config-style XML file: the one named by the
// IIS_APPHOST_CONFIG environment variable, else IIS's own under the system folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Started,
        Stopped,
    }

    public sealed class ServerManager : IDisposable
    {
        XDocument document;

        internal static string ConfigPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("IIS_APPHOST_CONFIG");
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "config", "applicationHost.config")
                    : path;
            }
        }

        internal static XElement HostSection(XDocument document, string section) => document.Root.Element("system.applicationHost").Element(section);

        // Loaded on first use; a missing file throws, as a server without IIS does.
        XElement Section(string section) => HostSection(document ??= XDocument.Load(ConfigPath), section);

        public SiteCollection Sites => new SiteCollection(Section("sites"));

        public ApplicationPoolCollection ApplicationPools => new ApplicationPoolCollection(Section("applicationPools"));

        public void CommitChanges() => document?.Save(ConfigPath);

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A live view of the child elements of one tag under a configuration element.
    /// </summary>
    public class ConfigurationCollection<T> : IEnumerable<T>
    {
        protected readonly XElement Parent;
        readonly string tag;
        readonly Func<XElement, T> wrap;

        internal ConfigurationCollection(XElement parent, string tag, Func<XElement, T> wrap)
        {
            Parent = parent;
            this.tag = tag;
            this.wrap = wrap;
        }

        public int Count => Parent.Elements(tag).Count();

        public T this[int index] => wrap(Parent.Elements(tag).ElementAt(index));

        protected T AddElement(XElement element)
        {
            Parent.Add(element);
            return wrap(element);
        }

        public IEnumerator<T> GetEnumerator() => Parent.Elements(tag).Select(wrap).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SiteCollection : ConfigurationCollection<Site>
    {
        internal SiteCollection(XElement sites) : base(sites, "site", e => new Site(e)) { }

        /// <summary>
        /// Adds a site with one binding and a root application whose folder is physicalPath.
        /// </summary>
        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            long id = this.Select(s => s.Id).DefaultIfEmpty(0).Max() + 1;
            return AddElement(new XElement("site", new XAttribute("name", name), new XAttribute("id", id),
                new XElement("application", new XAttribute("path", "/"),
                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))),
                new XElement("bindings",
                    new XElement("binding", new XAttribute("protocol", bindingProtocol), new XAttribute("bindingInformation", bindingInformation)))));
        }
    }

    public class ApplicationPoolCollection : ConfigurationCollection<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement pools) : base(pools, "add", e => new ApplicationPool(e)) { }

        public ApplicationPool Add(string name) => AddElement(new XElement("add", new XAttribute("name", name)));
    }

    public class Site
    {
        readonly XElement element;

        internal Site(XElement element) => this.element = element;

        public string Name => (string)element.Attribute("name");

        public long Id => (long?)element.Attribute("id") ?? 0;

        public ConfigurationCollection<Application> Applications => new ConfigurationCollection<Application>(element, "application", e => new Application(e));

        public ConfigurationCollection<Binding> Bindings => new ConfigurationCollection<Binding>(element.Element("bindings") ?? new XElement("bindings"), "binding", e => new Binding(e));
    }

    public class Application
    {
        readonly XElement element;

        internal Application(XElement element) => this.element = element;

        public string Path => (string)element.Attribute("path");

        public string ApplicationPoolName
        {
            get => (string)element.Attribute("applicationPool");
            set => element.SetAttributeValue("applicationPool", value);
        }

        public ConfigurationCollection<VirtualDirectory> VirtualDirectories => new ConfigurationCollection<VirtualDirectory>(element, "virtualDirectory", e => new VirtualDirectory(e));
    }

    public class VirtualDirectory
    {
        readonly XElement element;

        internal VirtualDirectory(XElement element) => this.element = element;

        public string Path => (string)element.Attribute("path");

        public string PhysicalPath => (string)element.Attribute("physicalPath");
    }

    public class Binding
    {
        readonly XElement element;

        internal Binding(XElement element) => this.element = element;

        public string Protocol => (string)element.Attribute("protocol");

        /// <summary>
        /// "ip:port:host", the address in brackets when it is IPv6.
        /// </summary>
        public string BindingInformation => (string)element.Attribute("bindingInformation");
    }

    public class ApplicationPool
    {
        readonly XElement element;

        internal ApplicationPool(XElement element) => this.element = element;

        public string Name => (string)element.Attribute("name");

        /// <summary>
        /// Kept in the pool's state attribute; none means Started.
        /// </summary>
        public ObjectState State => Enum.Parse<ObjectState>((string)element.Attribute("state") ?? nameof(ObjectState.Started));

        // As on IIS, stopping a pool that is already stopped throws.
        public ObjectState Stop() => State == ObjectState.Stopped
            ? throw new InvalidOperationException($"Application pool {Name} is already stopped.")
            : SetState(ObjectState.Stopped);

        public ObjectState Start() => SetState(ObjectState.Started);

        // As on IIS, a state change takes effect at once, without CommitChanges: it is written
        // straight to the pool's element in the file.
        ObjectState SetState(ObjectState state)
        {
            element.SetAttributeValue("state", state);
            var file = XDocument.Load(ServerManager.ConfigPath);
            ServerManager.HostSection(file, "applicationPools").Elements("add")
                .First(e => (string)e.Attribute("name") == Name).SetAttributeValue("state", state);
            file.Save(ServerManager.ConfigPath);
            return state;
        }
    }
}
