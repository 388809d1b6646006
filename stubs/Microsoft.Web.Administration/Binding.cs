// A plain stand-in for IIS's configuration API (Microsoft.Web.Administration) over one XML file,
// for running the library off Windows: a site's bindings, each a <binding> element with its
// protocol, "ip:port:host" binding information, and for https the certificate hash (hex), store
// name and SSL flags.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    [Flags]
    public enum SslFlags
    {
        None = 0,
        Sni = 1,
        CentralCertStore = 2,
    }

    public class BindingCollection : ElementList<Binding>
    {
        internal BindingCollection(XElement bindings) : base(bindings, "binding", e => new Binding(e)) { }

        public void Clear() => Parent.Elements(Name).Remove();

        /// <summary>An https binding with the certificate of that hash in that store.</summary>
        public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
        {
            Binding binding = Add(bindingInformation, "https");
            binding.CertificateHash = certificateHash;
            binding.CertificateStoreName = certificateStoreName;
            return binding;
        }

        public Binding Add(string bindingInformation, string bindingProtocol) =>
            AddElement(new XElement("binding",
                new XAttribute("protocol", bindingProtocol),
                new XAttribute("bindingInformation", bindingInformation)));
    }

    public class Binding
    {
        private readonly XElement element;

        internal Binding(XElement element) { this.element = element; }

        public string Protocol
        {
            get => Xml.Attr(element, "protocol");
            set => element.SetAttributeValue("protocol", value);
        }

        /// <summary>"ip:port:host"; the ip is "*" for any address, the host may be empty.</summary>
        public string BindingInformation
        {
            get => Xml.Attr(element, "bindingInformation");
            set => element.SetAttributeValue("bindingInformation", value);
        }

        public string Host => Parts().Host;

        public IPEndPoint EndPoint
        {
            get
            {
                var (ip, port, _) = Parts();
                IPAddress address = ip == "*" || ip.Length == 0 ? IPAddress.Any : IPAddress.Parse(ip.Trim('[', ']'));
                return new IPEndPoint(address, port);
            }
        }

        /// <summary>The certificate's hash, or null when the binding has none.</summary>
        public byte[] CertificateHash
        {
            get
            {
                string hex = Xml.Attr(element, "certificateHash");
                if (string.IsNullOrEmpty(hex)) return null;
                return Enumerable.Range(0, hex.Length / 2)
                    .Select(i => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber))
                    .ToArray();
            }
            set => element.SetAttributeValue("certificateHash",
                value == null ? null : string.Concat(value.Select(b => b.ToString("X2"))));
        }

        public string CertificateStoreName
        {
            get => Xml.Attr(element, "certificateStoreName");
            set => element.SetAttributeValue("certificateStoreName", value);
        }

        public SslFlags SslFlags
        {
            get => (SslFlags)((int?)element.Attribute("sslFlags") ?? 0);
            set => element.SetAttributeValue("sslFlags", (int)value);
        }

        /// <summary>
        /// Splits "ip:port:host" at its last two colons, so an IPv6 address in brackets keeps its
        /// own colons.
        /// </summary>
        private (string Ip, int Port, string Host) Parts()
        {
            string info = BindingInformation ?? "";
            int hostColon = info.LastIndexOf(':');
            int portColon = hostColon > 0 ? info.LastIndexOf(':', hostColon - 1) : -1;
            if (portColon < 0)
            {
                throw new FormatException(string.Format("Binding information '{0}' is not of the form ip:port:host.", info));
            }
            int port = int.Parse(info.Substring(portColon + 1, hostColon - portColon - 1), CultureInfo.InvariantCulture);
            return (info.Substring(0, portColon), port, info.Substring(hostColon + 1));
        }
    }
}
