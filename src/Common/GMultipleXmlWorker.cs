using RenneNo.Core.Logging;
using System;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace RenneNo.Core.Common
{
    /// <summary>
    /// Represents a class that aligns the appSettings of one config file (the destination, the
    /// settings kept from an old install) to those of another (the source, a new version's config).
    /// </summary>
    public class GMultipleXmlWorker
    {
        private const string strAppSettingsPath = "configuration/appSettings";

        private readonly string strDestinationXmlPath;
        private readonly string strSourceXmlPath;
        private readonly bool bAddKeys;
        private readonly bool bReplaceValues;
        private readonly bool bDeleteKeys;

        /// <summary>
        /// Constructor for GMultipleXmlWorker class.
        /// </summary>
        /// <param name="strDestinationXmlPath">string - the config whose appSettings are aligned and saved.</param>
        /// <param name="strSourceXmlPath">string - the config they are aligned to.</param>
        /// <param name="bAddKeys">bool - adds the keys only the source has.</param>
        /// <param name="bReplaceValues">bool - takes the source's value for the keys both have.</param>
        /// <param name="bDeleteKeys">bool - removes the keys the source no longer has.</param>
        public GMultipleXmlWorker(string strDestinationXmlPath, string strSourceXmlPath, bool bAddKeys, bool bReplaceValues, bool bDeleteKeys)
        {
            this.strDestinationXmlPath = strDestinationXmlPath;
            this.strSourceXmlPath = strSourceXmlPath;
            this.bAddKeys = bAddKeys;
            this.bReplaceValues = bReplaceValues;
            this.bDeleteKeys = bDeleteKeys;
        }

        /// <summary>
        /// Aligns the destination's appSettings to the source's as the flags say and saves the destination.
        /// </summary>
        /// <returns>bool - true on success.</returns>
        public bool fnAlignDocuments()
        {
            try
            {
                XmlDocument xmlDestination = new XmlDocument();
                xmlDestination.Load(strDestinationXmlPath);
                XmlDocument xmlSource = new XmlDocument();
                xmlSource.Load(strSourceXmlPath);
                XmlNode xmlDestinationSettings = xmlDestination.SelectSingleNode(strAppSettingsPath);
                XmlNodeList xmlSourceEntries = xmlSource.SelectNodes(strAppSettingsPath + "/add");

                foreach (XmlElement xmlSourceEntry in xmlSourceEntries)
                {
                    string strKey = xmlSourceEntry.GetAttribute("key");
                    XmlElement xmlEntry = (XmlElement)xmlDestinationSettings.SelectSingleNode(string.Format("add[@key='{0}']", strKey));
                    if (xmlEntry == null && bAddKeys)
                        xmlDestinationSettings.AppendChild(xmlDestination.ImportNode(xmlSourceEntry, true));
                    else if (xmlEntry != null && bReplaceValues)
                        xmlEntry.SetAttribute("value", xmlSourceEntry.GetAttribute("value"));
                }

                if (bDeleteKeys)
                {
                    var lstSourceKeys = xmlSourceEntries.Cast<XmlElement>().Select(e => e.GetAttribute("key")).ToList();
                    foreach (XmlElement xmlEntry in xmlDestinationSettings.SelectNodes("add").Cast<XmlElement>().ToList())
                        if (!lstSourceKeys.Contains(xmlEntry.GetAttribute("key")))
                            xmlDestinationSettings.RemoveChild(xmlEntry);
                }

                xmlDestination.Save(strDestinationXmlPath);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }
    }
}
