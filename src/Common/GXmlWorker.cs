using RenneNo.Core.Logging;
using System;
using System.Reflection;
using System.Xml;

namespace RenneNo.Core.Common
{
    /// <summary>
    /// Represents a class having methods to read and write appSettings-style entries
    /// (&lt;add key=".." value=".."/&gt;) under a parent path such as "configuration/appSettings/".
    /// </summary>
    public static class GXmlWorker
    {
        /// <summary>
        /// Reads the value of the entry with the given key.
        /// </summary>
        /// <returns>string - the value; string.Empty when the entry is absent.</returns>
        public static string fnReadKeyValueFromXml(this XmlDocument xmlDocument, string strKey, string strParentPath)
        {
            try
            {
                XmlElement xmlElement = (XmlElement)xmlDocument.SelectSingleNode(string.Format("{0}add[@key='{1}']", strParentPath, strKey));
                return xmlElement?.GetAttribute("value") ?? string.Empty;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets the value of the entry with the given key, adding the entry when it is missing and
        /// bAddIfMissing is true, then saves the document to strFilePath.
        /// </summary>
        /// <returns>bool - true when the document was saved.</returns>
        public static bool fnWriteKeyValueToXml(string strFilePath, ref XmlDocument xmlDocument, string strKey, string strValue, bool bAddIfMissing, string strParentPath)
        {
            try
            {
                XmlElement xmlElement = (XmlElement)xmlDocument.SelectSingleNode(string.Format("{0}add[@key='{1}']", strParentPath, strKey));
                if (xmlElement == null && bAddIfMissing)
                {
                    xmlElement = xmlDocument.CreateElement("add");
                    xmlElement.SetAttribute("key", strKey);
                    xmlDocument.SelectSingleNode(strParentPath.TrimEnd('/')).AppendChild(xmlElement);
                }
                xmlElement?.SetAttribute("value", strValue);
                xmlDocument.Save(strFilePath);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        /// <summary>
        /// Tells whether the parent holds an element strElementName whose attribute strAttributeName is strValue.
        /// </summary>
        public static bool fnEntryExists(XmlDocument xmlDocument, string strValue, string strElementName, string strAttributeName, string strParentPath)
        {
            try
            {
                return xmlDocument.SelectSingleNode(string.Format("{0}{1}[@{2}='{3}']", strParentPath, strElementName, strAttributeName, strValue)) != null;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        /// <summary>
        /// Appends an empty element strTagName under the parent when there is none, then saves the
        /// document to strFilePath.
        /// </summary>
        /// <returns>bool - true when the document was saved.</returns>
        public static bool fnAddTagToXml(string strFilePath, ref XmlDocument xmlDocument, string strTagName, string strParentPath)
        {
            try
            {
                XmlNode xmlParent = xmlDocument.SelectSingleNode(strParentPath.TrimEnd('/'));
                if (xmlParent.SelectSingleNode(strTagName) == null)
                    xmlParent.AppendChild(xmlDocument.CreateElement(strTagName));
                xmlDocument.Save(strFilePath);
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
