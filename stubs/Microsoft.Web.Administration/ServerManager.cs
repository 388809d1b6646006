// A plain stand-in for IIS's configuration API (Microsoft.Web.Administration) over one XML file,
// for running the library off Windows. It holds only the members the library calls. The state is
// "applicationHost.config" in the current working directory, in IIS's own layout: each new
// ServerManager reads it (a missing file is an empty server) and CommitChanges writes it back.
// Every object below is a thin view over an element of that document, so changes made through
// one view are seen by every other view of the same ServerManager.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager
    {
        private readonly string path;
        private readonly XDocument document;

        public ServerManager()
        {
            path = Path.Combine(Environment.CurrentDirectory, "applicationHost.config");
            document = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("configuration"));
            XElement host = Xml.Child(document.Root, "system.applicationHost");
            ApplicationPools = new ApplicationPoolCollection(Xml.Child(host, "applicationPools"));
            Sites = new SiteCollection(Xml.Child(host, "sites"));
        }

        public SiteCollection Sites { get; }
        public ApplicationPoolCollection ApplicationPools { get; }

        public Configuration GetApplicationHostConfiguration() => new Configuration(document.Root);

        public void CommitChanges() => document.Save(path);
    }

    /// <summary>Small helpers over XElement shared by the views.</summary>
    internal static class Xml
    {
        /// <summary>The first child of that name, created when there is none.</summary>
        public static XElement Child(XElement parent, string name)
        {
            XElement child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }

        public static string Attr(XElement element, string name) => (string)element.Attribute(name);

        public static Exception Duplicate(string type, string name) => new COMException(
            string.Format("Cannot add duplicate collection entry of type '{0}' with unique key attribute 'name' set to '{1}'", type, name),
            unchecked((int)0x800700B7));
    }

    /// <summary>The elements of one name under a parent element, each seen through a view.</summary>
    public abstract class ElementList<T> : IEnumerable<T>
    {
        internal ElementList(XElement parent, string name, Func<XElement, T> view)
        {
            Parent = parent;
            Name = name;
            View = view;
        }

        internal XElement Parent { get; }
        internal string Name { get; }
        internal Func<XElement, T> View { get; }

        public int Count => Parent.Elements(Name).Count();

        public IEnumerator<T> GetEnumerator() => Parent.Elements(Name).Select(View).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal T AddElement(XElement element)
        {
            Parent.Add(element);
            return View(element);
        }
    }

    public class SiteCollection : ElementList<Site>
    {
        internal SiteCollection(XElement sites) : base(sites, "site", e => new Site(e)) { }

        /// <summary>
        /// A site with a root application "/" whose root virtual directory "/" is at physicalPath,
        /// and one http binding on the port for any address and host. Names are unique.
        /// </summary>
        public Site Add(string name, string physicalPath, int port)
        {
            if (this.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw Xml.Duplicate("site", name);
            }
            long id = Parent.Elements(Name).Select(e => (long?)e.Attribute("id") ?? 0).DefaultIfEmpty(0).Max() + 1;
            return AddElement(new XElement("site",
                new XAttribute("name", name),
                new XAttribute("id", id),
                new XElement("application", new XAttribute("path", "/"),
                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))),
                new XElement("bindings",
                    new XElement("binding", new XAttribute("protocol", "http"), new XAttribute("bindingInformation", "*:" + port + ":")))));
        }

        public void Remove(Site site)
        {
            if (site == null) throw new ArgumentNullException(nameof(site));
            site.Element.Remove();
        }
    }

    public class Site
    {
        internal Site(XElement element) { Element = element; }

        internal XElement Element { get; }

        public string Name => Xml.Attr(Element, "name");

        public BindingCollection Bindings => new BindingCollection(Xml.Child(Element, "bindings"));

        public ApplicationCollection Applications => new ApplicationCollection(Element);

        public ApplicationDefaults ApplicationDefaults => new ApplicationDefaults(Xml.Child(Element, "applicationDefaults"));
    }

    public class ApplicationDefaults
    {
        private readonly XElement element;

        internal ApplicationDefaults(XElement element) { this.element = element; }

        public string ApplicationPoolName
        {
            get => Xml.Attr(element, "applicationPool");
            set => element.SetAttributeValue("applicationPool", value);
        }
    }

    public class ApplicationCollection : ElementList<Application>
    {
        internal ApplicationCollection(XElement site) : base(site, "application", e => new Application(e)) { }
    }

    public class Application
    {
        private readonly XElement element;

        internal Application(XElement element) { this.element = element; }

        public string Path => Xml.Attr(element, "path");

        public string ApplicationPoolName
        {
            get => Xml.Attr(element, "applicationPool");
            set => element.SetAttributeValue("applicationPool", value);
        }

        public VirtualDirectoryCollection VirtualDirectories => new VirtualDirectoryCollection(element);
    }

    public class VirtualDirectoryCollection : ElementList<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(XElement application) : base(application, "virtualDirectory", e => new VirtualDirectory(e)) { }
    }

    public class VirtualDirectory
    {
        private readonly XElement element;

        internal VirtualDirectory(XElement element) { this.element = element; }

        public string Path => Xml.Attr(element, "path");

        public string PhysicalPath
        {
            get => Xml.Attr(element, "physicalPath");
            set => element.SetAttributeValue("physicalPath", value);
        }
    }

    public class ApplicationPoolCollection : ElementList<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement pools) : base(pools, "add", e => new ApplicationPool(e)) { }

        /// <summary>The pool of that name, or null when there is none.</summary>
        public ApplicationPool this[string name] =>
            this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public ApplicationPool Add(string name)
        {
            if (this[name] != null)
            {
                throw Xml.Duplicate("add", name);
            }
            return AddElement(new XElement("add", new XAttribute("name", name)));
        }

        public void Remove(ApplicationPool pool)
        {
            if (pool == null) throw new ArgumentNullException(nameof(pool));
            pool.Element.Remove();
        }
    }

    public class ApplicationPool
    {
        internal ApplicationPool(XElement element) { Element = element; }

        internal XElement Element { get; }

        public string Name => Xml.Attr(Element, "name");

        public bool Enable32BitAppOnWin64
        {
            get => (bool?)Element.Attribute("enable32BitAppOnWin64") ?? false;
            set => Element.SetAttributeValue("enable32BitAppOnWin64", value ? "true" : "false");
        }
    }
}
