using RenneNo.Core.Logging;
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace RenneNo.Core.Models
{
    /// <summary>
    /// Represent a template site model holding the settings of a specific site.
    /// </summary>
    public class TemplateSite_GDSS
    {
        [JsonProperty(PropertyName = "logfilepath")]
        public string strLogFilePath { get; set; }

        /// <summary>
        /// Each path here may hold a {0} placeholder, which fnApplySiteName replaces with the site
        /// name.
        /// </summary>
        [JsonProperty(PropertyName = "temporaryworkfolder")]
        public string strTemporaryWorkFolder { get; set; }

        [JsonProperty(PropertyName = "maildatafolder")]
        public string strMailDataFolder { get; set; }

        [JsonProperty(PropertyName = "appliancefolder")]
        public string strApplianceFolder { get; set; }

        [JsonProperty(PropertyName = "corporateadminfolder")]
        public string strCorporateAdminFolder { get; set; }

        [JsonProperty(PropertyName = "individualfolder")]
        public string strIndividualFolder { get; set; }


        /// <summary>
        /// Dummy constructor to avoid seriliaztion problem
        /// </summary>
        private TemplateSite_GDSS()
        {

        }

        /// <summary>
        /// This function formats the folder and file paths by putting the site name in place of {0}.
        /// Site name is also the virutal directory name.
        /// </summary>
        /// <param name="strSiteName">This is the virutal directory used as site name</param>
        public void fnApplySiteName(string strSiteName)
        {
            try
            {
                // Example: "D:\Logs\{0}\app.log" with the site "Docs" becomes
                // "D:\Logs\Docs\app.log". A literal brace in a path must be written as {{ or }},
                // or String.Format throws a FormatException.
                this.strLogFilePath = String.Format(this.strLogFilePath, strSiteName);
                // Fields are formatted in this order. If one throws, for example because it is
                // null, the fields before it stay formatted and the fields after it keep their raw
                // template text.
                this.strTemporaryWorkFolder = String.Format(this.strTemporaryWorkFolder, strSiteName);
                this.strApplianceFolder = String.Format(this.strApplianceFolder, strSiteName);
                this.strCorporateAdminFolder = String.Format(this.strCorporateAdminFolder, strSiteName);
                this.strIndividualFolder = String.Format(this.strIndividualFolder, strSiteName);
                // Once formatted, a path no longer holds {0}, so a second call with a different
                // site name changes nothing.
                this.strMailDataFolder =  String.Format(this.strMailDataFolder, strSiteName);
            }
            catch (Exception e)
            {
                // The failure is only logged. The object is left partly formatted and no error
                // reaches the caller.
                LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// This function get value based on key name eg logfilepath from the site template settings which will used to apply setting changes to JSON and respective configuration file
        /// </summary>
        /// <param name="strKeyName">key name eg logfilepath, temporaryworkfolder etc</param>
        /// <returns>Return a string</returns>
        public string fnGetValueUsingKeyName(string strKeyName)
        {
            try
            {
                string strValue = String.Empty;

                // The keys are case-sensitive and the same as the JsonProperty names above. An
                // unmatched key returns String.Empty, while a matched but unset setting returns
                // null.
                switch (strKeyName)
                {
                    case "logfilepath":
                        strValue = strLogFilePath;
                        break;
                    case "temporaryworkfolder":
                        strValue = this.strTemporaryWorkFolder;
                        break;
                    case "maildatafolder":
                        strValue = this.strMailDataFolder;
                        break;
                    case "appliancefolder":
                        strValue = this.strApplianceFolder;
                        break;
                    case "corporateadminfolder":
                        strValue = this.strCorporateAdminFolder;
                        break;
                    case "individualfolder":
                        strValue = this.strIndividualFolder;
                        break;
                }
                return strValue;
            }
            catch (Exception e)
            {
                // Logs under the name "Namespace.Type.Method" and returns an empty string in place
                // of a value.
                LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return String.Empty;
            }
        }
    }
}
