using RenneNo.Core.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenneNo.Core.Models
{
    /// <summary>
    /// Represents a class representing Web.Config of a Quatefen Site endpoint.
    /// </summary>
    public class WebConfig
    {
        #region PROPERTIES

        /// <summary>
        /// Gets name of the endpoint.
        /// </summary>
        [JsonProperty(PropertyName = "Endpoint Name")]
        public string strEndpointName { get; private set; }

        /// <summary>
        /// Gets an instance of ExpectedKeyValues class, which contains all key values of the corresponding Quatefen endpoint.
        /// </summary>
        [JsonProperty(PropertyName = "Expected Key Values")]
        public ExpectedKeyValues expectedKeyValues { get; private set; }

        #endregion

        #region METHODS

        /// <summary>
        /// Hiding the zero-parametrised constructor of WebConfig class.
        /// </summary>
        private WebConfig()
        {
            // An empty ExpectedKeyValues is created so that instances built without that JSON
            // section never expose a null.
            expectedKeyValues = new ExpectedKeyValues();
        }

        /// <summary>
        /// Fetches contents from JSON file link and deserialises it into List of WebConfig class.
        /// </summary>
        /// <param name="strUrlOfFile">string - URL of JSON file.</param>
        /// <returns>List of WebConfig.</returns>
        private static List<WebConfig> fnDeserialiseJson(string strUrlOfFile)
        {
            try
            {

                Logging.LogHelper.fnLogInfo($"Fetching Web.config template from {strUrlOfFile}.");
                // Any fetch or parse failure becomes an empty list, so GetValues returns null
                // rather than throwing.
                return JsonConvert.DeserializeObject<List<WebConfig>>(GNetworking.fnReadContentsFromRemoteFile(strUrlOfFile, true));
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException($"{System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{System.Reflection.MethodBase.GetCurrentMethod().Name}", ex);
                return new List<WebConfig>();
            }
        }

        /// <summary>
        /// Gets WebConfig values corresponding to an endpoint name passed. Endpoint name can either be Manager, GWA or GWP Hybrid.
        /// Returns an instance of WebConfig class.
        /// </summary>
        /// <param name="strEndpointName">string - name of the endpoint.</param>
        /// <returns>An instance of WebConfig class.</returns>
        public static WebConfig GetValues(string strEndpointName)
        {
            // This does a case-insensitive substring match, and the first matching entry wins. For
            // example, "gwa" matches "Quatefen GWA". It returns null when nothing matches.
            return webConfigValues.Value.Where(w => w.strEndpointName.ToLower().Contains(strEndpointName.ToLower())).FirstOrDefault();
        }

        /// <summary>
        /// Static variable to hold the URL of Web.Config file. It initialises the WebConfig class using lazy initialisation.
        /// </summary>
        private static readonly Lazy<List<WebConfig>> webConfigValues = new Lazy<List<WebConfig>>(() =>
        {
            // The list is loaded once per process. A failed first load leaves it empty for the
            // rest of the run.
            return fnDeserialiseJson("https://updates.vendor.example/appliancesetup/configurations/Web_Config.txt");
        });

        #endregion
    }

    /// <summary>
    /// Represents a class representing expected key values of a Quatefen site endpoint.
    /// </summary>
    public class ExpectedKeyValues
    {
        #region PROPERTIES

        /// <summary>
        /// Gets temporaryworkfolder value.
        /// </summary>
        [JsonProperty(PropertyName = "temporaryworkfolder")]
        public string strTemporaryWorkFolder { get; private set; }

        /// <summary>
        /// Gets logfilepath value.
        /// </summary>
        [JsonProperty(PropertyName = "logfilepath")]
        public string strLogFilePath { get; private set; }

        /// <summary>
        /// Gets maildatafolder value.
        /// </summary>
        [JsonProperty(PropertyName = "maildatafolder")]
        public string strMailDataFolder { get; private set; }

        /// <summary>
        /// Gets securesignservicefolder value.
        /// </summary>
        [JsonProperty(PropertyName = "securesignservicefolder")]
        public string strSecureSignServiceFolder { get; private set; }

        /// <summary>
        /// Gets support_url value.
        /// </summary>
        [JsonProperty(PropertyName = "support_url")]
        public string strSupportUrl { get; private set; }

        /// <summary>
        /// Gets secure_url value.
        /// </summary>
        [JsonProperty(PropertyName = "secure_url")]
        public string strSecureUrl { get; private set; }

        /// <summary>
        /// Gets gwp_url value.
        /// </summary>
        [JsonProperty(PropertyName = "gwp_url")]
        public string strGwpUrl { get; private set; }

        /// <summary>
        /// Gets asmxForGWPSecureService value.
        /// </summary>
        [JsonProperty(PropertyName = "asmxForGWPSecureService")]
        public string strAsmxForGwpSecureService { get; private set; }

        /// <summary>
        /// Gets appliancefolder value.
        /// </summary>
        [JsonProperty(PropertyName = "appliancefolder")]
        public string strApplianceFolder { get; private set; }

        /// <summary>
        /// Gets corporateadminfolder value.
        /// </summary>
        [JsonProperty(PropertyName = "corporateadminfolder")]
        public string strCorporateAdminFolder { get; private set; }

        /// <summary>
        /// Gets individualfolder value.
        /// </summary>
        [JsonProperty(PropertyName = "individualfolder")]
        public string strIndividualFolder { get; private set; }

        /// <summary>
        /// Gets secureddocumentfolder value.
        /// </summary>
        [JsonProperty(PropertyName = "secureddocumentfolder")]
        public string strSecuredDocumentFolder { get; private set; }

        /// <summary>
        /// Gets keysbasefolder value.
        /// </summary>
        [JsonProperty(PropertyName = "keysbasefolder")]
        public string strKeysbaseFolder { get; private set; }

        /// <summary>
        /// Gets service_url value.
        /// </summary>
        [JsonProperty(PropertyName = "service_url")]
        public string strServiceUrl { get; private set; }

        /// <summary>
        /// Gets EmailAddressForExceptions value.
        /// </summary>
        [JsonProperty(PropertyName = "EmailAddressForExceptions")]
        public string strExceptionsEmail { get; private set; }

        /// <summary>
        /// Gets notification_sender_email value.
        /// </summary>
        [JsonProperty(PropertyName = "notification_sender_email")]
        public string strNotificationSenderEmail { get; private set; }

        /// <summary>
        /// Gets default_sponsor_message value.
        /// </summary>
        [JsonProperty(PropertyName = "default_sponsor_message")]
        public string strDefaultSponsorMessage { get; private set; }

        #endregion

        #region METHODS

        /// <summary>
        /// Gets a particular value from ExpectedKeyValues using the key name.
        /// </summary>
        /// <param name="strKey">string - key name.</param>
        /// <returns>string - value of key.</returns>
        public string fnGetValueByKey(string strKey)
        {
            try
            {
                string strValue = string.Empty;

                // Keys are case-sensitive and must match the JSON property names exactly. Unknown
                // keys give an empty string.
                switch (strKey)
                {
                    case "temporaryworkfolder": { strValue = strTemporaryWorkFolder; break; }
                    case "logfilepath": { strValue = strLogFilePath; break; }
                    case "maildatafolder": { strValue = strMailDataFolder; break; }
                    case "securesignservicefolder": { strValue = strSecureSignServiceFolder; break; }
                    case "secure_url": { strValue = strSecureUrl; break; }
                    case "asmxForGWPSecureService": { strValue = strAsmxForGwpSecureService; break; }
                    case "support_url": { strValue = strSupportUrl; break; }
                    case "appliancefolder": { strValue = strApplianceFolder; break; }
                    case "corporateadminfolder": { strValue = strCorporateAdminFolder; break; }
                    case "individualfolder": { strValue = strIndividualFolder; break; }
                    case "secureddocumentfolder": { strValue = strSecuredDocumentFolder; break; }
                    case "keysbasefolder": { strValue = strKeysbaseFolder; break; }
                    case "service_url": { strValue = strServiceUrl; break; }
                    case "EmailAddressForExceptions": { strValue = strExceptionsEmail; break; }
                    case "notification_sender_email": { strValue = strNotificationSenderEmail; break; }
                    case "default_sponsor_message": { strValue = strDefaultSponsorMessage; break; }
                    case "gwp_url": { strValue = strGwpUrl; break; }
                    default: { strValue = string.Empty; break; }
                }

                return strValue;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException($"{System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{System.Reflection.MethodBase.GetCurrentMethod().Name}", ex);
                return string.Empty;
            }
        }

        #endregion
    }
}
