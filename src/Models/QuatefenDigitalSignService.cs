/*
 * Downloads a JSON configuration as text and loads it into a list of required file names and three
 * string dictionaries: common, site and appliance templates. Appliance template values that
 * contain the "{0}" placeholder get the site name put in, either in the constructor when a named
 * site is passed or later through fnSetSiteName. Once that is done, fnSetValuesUsingSiteName
 * overwrites the notification_sender_email entry with the value from the site manager's Web.config
 * appSettings, when that file exists and holds a non-empty value.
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
    /// Holder for Quatefen Digital Sign Service
    /// </summary>
    public class QuatefenDigitalSignService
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
        /// Contains Appliance Specific File Template
        /// </summary>
        public Dictionary<string, string> templateAppliance { get; private set; }

        /// <summary>
        /// Constructor; a configuration that cannot be fetched or read is logged and thrown on.
        /// </summary>
        /// <param name="site"></param>
        public QuatefenDigitalSignService(QuatefenSite site = null)
        {
            try
            {
                string strFilePath = "https://updates.vendor.example/appliancesetup/configurations/Quatefen_Digital_Sign_Service.txt";
                LogHelper.fnLogInfo($"Fetching Quatefen Digital Sign Service Information from {strFilePath}.");

                // The whole response is parsed as one JSON object. If the Files section or any
                // Template_ section is missing, the Children() call below throws, and the catch
                // logs the error and rethrows it.
                string strJsonString = GNetworking.fnReadContentsFromRemoteFile(strFilePath, true);

                JObject serviceConfig = JObject.Parse(strJsonString);

                // Fetch all required files
                JEnumerable<JToken> files = serviceConfig["Files"].Children();

                // Fetch all common configurations 
                JEnumerable<JToken> applicationPropertiesCommon = serviceConfig["Template_Common"].Children();

                // Fetch all site specific configurations
                JEnumerable<JToken> applicationPropertiesSite = serviceConfig["Template_Site"].Children();

                // Fetch all appliance specific configurations
                JEnumerable<JToken> applicationPropertiesAppliance = serviceConfig["Template_Appliance"].Children();

                // Each list and dictionary is created only when its section has at least one
                // entry, so callers must expect a null property when the section is empty.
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
                        // The children of a JSON object are its properties, so this cast holds
                        // when the section is an object. Each value is read as a string.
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
                        templateSite.Add(property.Name, property.Value.Value<string>());
                    }
                }

                if (applicationPropertiesAppliance.Count() > 0)
                {
                    if (templateAppliance == null)
                        templateAppliance = new Dictionary<string, string>();

                    foreach (JToken item in applicationPropertiesAppliance)
                    {
                        JProperty property = (JProperty)item;
                        string strValue = property.Value.Value<string>();

                        // Example: "Sign-{0}" with site name "North" becomes "Sign-North". Without
                        // a site, or with an empty name, the placeholder stays so fnSetSiteName
                        // can fill it later.
                        if(strValue.Contains("{0}") && site != null && !string.IsNullOrEmpty(site.strSiteName))
                        {
                            strValue = strValue.Replace("{0}", site.strSiteName);
                        }

                        templateAppliance.Add(property.Name, strValue);
                    }
                }

                // Runs only after templateAppliance is filled, because fnSetValuesUsingSiteName
                // writes into it. It is called even when the name is empty, and the called method
                // then does nothing.
                if (site != null)
                {
                    this.fnSetValuesUsingSiteName(site.strSiteName);
                }
            }
            catch (Exception ex)
            {
                // Logs with the declaring type and method name, then rethrows, so a caller never
                // receives a half-loaded instance.
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
                throw;
            }
        }

        /// <summary>
        /// Fills the "{0}" placeholders still left in the appliance template with the given name,
        /// then reloads the sender setting from the site's Web.config. Entries already filled by
        /// the constructor have no placeholder, so they stay as they are. Unlike the constructor,
        /// errors here are only logged.
        /// </summary>
        public void fnSetSiteName(string strSiteName)
        {
            try
            {
                if (!string.IsNullOrEmpty(strSiteName) && templateAppliance != null && templateAppliance.Count > 0)
                {
                    // Keys are collected first and updated afterwards, because assigning to a
                    // dictionary entry while enumerating it invalidates the enumerator.
                    List<string> keysToUpdate = new List<string>();

                    foreach (KeyValuePair<string, string> item in templateAppliance)
                    {
                        if (item.Value.Contains("{0}"))
                        {
                            keysToUpdate.Add(item.Key);
                        }
                    }

                    if(keysToUpdate.Count > 0)
                    {
                        foreach (string item in keysToUpdate)
                        {
                            // Replace substitutes every occurrence of the placeholder in the
                            // value, not just the first.
                            templateAppliance[item] = templateAppliance[item].Replace("{0}", strSiteName);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(strSiteName))
                {
                    this.fnSetValuesUsingSiteName(strSiteName);
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
            }
        }

        private void fnSetValuesUsingSiteName(string strSiteName)
        {
            try
            {
                if (!string.IsNullOrEmpty(strSiteName))
                {
                    // Only this one appSettings key is copied from the site manager's
                    // configuration into the appliance template.
                    List<string> listSettingKeys = new List<string>(new string[] { "notification_sender_email" });

                    // A fresh QuatefenSite is built from the name; the caller's site object is not
                    // reused.
                    QuatefenSite site = new QuatefenSite(strSiteName);

                    if (site != null && site.siteManager != null)
                    {
                        string strPath = System.IO.Path.Combine(site.siteManager.strPhysicalPath, "Web.config");

                        if (System.IO.File.Exists(strPath))
                        {
                            System.Xml.XmlDocument xdManagerConfig = new System.Xml.XmlDocument();
                            xdManagerConfig.Load(strPath);

                            foreach (string item in listSettingKeys)
                            {
                                // An empty result leaves the existing template entry unchanged.
                                string value = xdManagerConfig.fnReadKeyValueFromXml(item, "configuration/appSettings/");

                                if (!string.IsNullOrEmpty(value))
                                {
                                    try
                                    {
                                        // The indexer adds the key when it is absent. The inner
                                        // catch swallows failures, for example a null
                                        // templateAppliance when its section was empty, so one key
                                        // cannot stop the loop.
                                        templateAppliance[item] = value;
                                    }
                                    catch(Exception)
                                    {   }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the constructor and fnSetSiteName still
                // complete.
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
            }
        }
    }
}
