// A plain stand-in for IIS's configuration API (Microsoft.Web.Administration) over one XML file,
// for running the library off Windows: configuration sections under
// <location path="..."> in applicationHost.config, their attributes and their collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class Configuration
    {
        private readonly XElement root;

        internal Configuration(XElement root) { this.root = root; }

        /// <summary>
        /// The section at sectionPath ("system.webServer/security/...") inside
        /// &lt;location path="locationPath"&gt;, created when it is not there yet.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XElement location = root.Elements("location").FirstOrDefault(l => (string)l.Attribute("path") == locationPath);
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", locationPath));
                root.Add(location);
            }
            XElement section = sectionPath.Split('/').Aggregate(location, Xml.Child);
            return new ConfigurationSection(section);
        }
    }

    public class ConfigurationElement
    {
        internal ConfigurationElement(XElement element) { Element = element; }

        internal XElement Element { get; }

        /// <summary>
        /// An attribute's value: a bool for "true"/"false", otherwise its text, or null when unset.
        /// Setting null removes the attribute; bools are written as "true"/"false".
        /// </summary>
        public object this[string attributeName]
        {
            get
            {
                string text = Xml.Attr(Element, attributeName);
                return bool.TryParse(text, out bool flag) ? flag : text;
            }
            set
            {
                string text = value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
                Element.SetAttributeValue(attributeName, text);
            }
        }

        /// <summary>The child collection of that name, created when it is not there yet.</summary>
        public ConfigurationElementCollection GetCollection(string collectionName) =>
            new ConfigurationElementCollection(Xml.Child(Element, collectionName));
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element) { }
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement element) : base(element) { }

        public int Count => Element.Elements().Count();

        public void Clear() => Element.RemoveNodes();

        /// <summary>A new element for this collection, not in it until added.</summary>
        public ConfigurationElement CreateElement(string elementTagName) => new ConfigurationElement(new XElement(elementTagName));

        public void AddAt(int index, ConfigurationElement element)
        {
            List<XElement> items = Element.Elements().ToList();
            if (index < 0 || index > items.Count) throw new ArgumentOutOfRangeException(nameof(index));
            if (index == items.Count) Element.Add(element.Element);
            else items[index].AddBeforeSelf(element.Element);
        }

        public IEnumerator<ConfigurationElement> GetEnumerator() =>
            Element.Elements().Select(e => new ConfigurationElement(e)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
