/*
 * Downloads a JSON configuration as text and loads its Files, Template_Common and Template_Site
 * sections into a list and two string dictionaries. Site template values that contain "{0}" get
 * the site name, either in the constructor or later through fnSetSiteName. fnGetApplianceKeys then
 * reports which keys in the site and common templates carry the TAKE_FROM_APPLIANCE marker,
 * meaning their values must be taken from the current appliance. A section with no entries leaves
 * its property null.
 */
using RenneNo.Core.Common;
using RenneNo.Core.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RenneNo.Core.Models
{
    /// <summary>
    /// Holder for Quatefen Hybrid Service
    /// </summary>
    public class QuatefenHybridService
    {
        /// <summary>
        /// Contains Required File List
        /// </summary>
        public List<string> listOfFiles { get; private set; }

        /// <summary>
        /// Contains Common File Template
        /// </summary>
        public Dictionary<string, string> templateCommon { get; private set; }

        /// <summary>
        /// Contains Site Specific File Template
        /// </summary>
        public Dictionary<string, string> templateSite { get; private set; }

        /// <summary>
        /// Constructor; a configuration that cannot be fetched or read is logged and thrown on.
        /// </summary>
        /// <param name="strSiteName"></param>
        public QuatefenHybridService(string strSiteName = "")
        {
            try
            {
                string strFilePath = "https://updates.vendor.example/appliancesetup/configurations/Quatefen_Hybrid_Service.txt";
                LogHelper.fnLogInfo($"Fetching Quatefen Hybrid Service Information from {strFilePath}.");

                // A failed download, or a missing section, makes the code below throw. The catch
                // logs the error and rethrows it, so no instance is returned.
                string strJsonString = GNetworking.fnReadContentsFromRemoteFile(strFilePath, true);

                JObject serviceConfig = JObject.Parse(strJsonString);

                // Fetch all required files
                JEnumerable<JToken> files = serviceConfig["Files"].Children();

                // Fetch all common configurations 
                JEnumerable<JToken> applicationPropertiesCommon = serviceConfig["Template_Common"].Children();

                // Fetch all site specific configurations
                JEnumerable<JToken> applicationPropertiesSite = serviceConfig["Template_Site"].Children();

                // Each collection is created only when its section has entries, so an empty
                // section leaves the property null.
                if (files.Count() > 0)
                {
                    if (listOfFiles == null)
                        listOfFiles = new List<string>();

                    foreach (JToken item in files)
                    {
                        listOfFiles.Add(item.Value<string>());
                    }
                }

                if (applicationPropertiesCommon.Count() > 0)
                {
                    if (templateCommon == null)
                        templateCommon = new Dictionary<string, string>();

                    foreach (JToken item in applicationPropertiesCommon)
                    {
                        JProperty property = (JProperty)item;
                        templateCommon.Add(property.Name, property.Value.Value<string>());
                    }
                }

                if (applicationPropertiesSite.Count() > 0)
                {
                    if (templateSite == null)
                        templateSite = new Dictionary<string, string>();

                    foreach (JToken item in applicationPropertiesSite)
                    {
                        JProperty property = (JProperty)item;
                        string strValue = property.Value.Value<string>();

                        // Example: "Hybrid-{0}" with strSiteName "North" becomes "Hybrid-North".
                        // With the default empty name the placeholder stays for fnSetSiteName.
                        if (strValue.Contains("{0}") && !string.IsNullOrEmpty(strSiteName))
                        {
                            strValue = strValue.Replace("{0}", strSiteName);
                        }

                        templateSite.Add(property.Name, strValue);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
                throw;
            }
        }

        /// <summary>
        /// Fills any "{0}" placeholders still left in the site template. Entries the constructor
        /// already filled are left unchanged. Errors are logged and not rethrown.
        /// </summary>
        public void fnSetSiteName(string strSiteName)
        {
            try
            {
                if (!string.IsNullOrEmpty(strSiteName) && templateSite != null && templateSite.Count > 0)
                {
                    // ToList takes a snapshot of the entries, so writing to templateSite inside
                    // the loop does not invalidate the enumeration.
                    foreach (KeyValuePair<string, string> item in templateSite.ToList())
                    {
                        if (item.Value.Contains("{0}"))
                        {
                            templateSite[item.Key] = item.Value.Replace("{0}", strSiteName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
            }
        }

        /// <summary>
        /// Fetches all keys that need to be derived from Currect Appliance
        /// </summary>
        /// <returns></returns>
        public List<string> fnGetApplianceKeys()
        {
            try
            {
                // Site keys come first, then common keys. The comparison is exact and
                // case-sensitive, so only values that are exactly TAKE_FROM_APPLIANCE are listed.
                List<string> listApplianceKeys = new List<string>();
                // A section that was empty in the configuration leaves its dictionary null.
                if (templateSite != null)
                    listApplianceKeys.AddRange(templateSite.Keys.Where(k => templateSite[k].Equals("TAKE_FROM_APPLIANCE")));
                if (templateCommon != null)
                    listApplianceKeys.AddRange(templateCommon.Keys.Where(k => templateCommon[k].Equals("TAKE_FROM_APPLIANCE")));
                return listApplianceKeys;
            }
            catch(Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
                // On an error the caller receives null, not an empty list, so callers must check
                // for null.
                return null;
            }
        }
    }
}
