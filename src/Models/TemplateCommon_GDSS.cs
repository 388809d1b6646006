/*
 * Holds the document service's common settings under JSON keys that match the element names of the
 * document-service schema, and returns one setting by that same key. There is no public
 * constructor, so code outside the class cannot create an instance with new.
 */
using RenneNo.Core.Logging;
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace RenneNo.Core.Models
{
    /// <summary>
    /// Represent a template common model holding the common settings of the document service.
    /// </summary>
    public class TemplateCommon_GDSS
    {
        /// <summary>
        /// Each JsonProperty name below is also a case label in fnGetValueUsingKeyName, so renaming
        /// a key means changing both places, plus the schema.
        /// </summary>
        [JsonProperty(PropertyName = "gwpserviceurl")]
        public string strGwpServiceUrl { get; set; }

        [JsonProperty(PropertyName = "logfilepath")]
        public string strLogFilePath { get; set; }

        [JsonProperty(PropertyName = "secureddocumentfolder")]
        public string strSecuredDocumentFolder { get; set; }

        [JsonProperty(PropertyName = "secure_url")]
        public string strSecureUrl { get; set; }

        [JsonProperty(PropertyName = "asmxForGWPSecureService")]
        public string strAsmxForGwpSecureService { get; set; }

        [JsonProperty(PropertyName = "support_url")]
        public string strSupportUrl { get; set; }

        [JsonProperty(PropertyName = "EmailAddressForExceptions")]
        public string strEmailAddressForExceptions { get; set; }

        [JsonProperty(PropertyName = "notification_sender_email")]
        public string strNotificationSenderEmail { get; set; }

        [JsonProperty(PropertyName = "default_sponsor_message")]
        public string strDefaultSponsorMessage { get; set; }

        [JsonProperty(PropertyName = "smtpmailtimeout")]
        public string strSmtpMailTimeout { get; set; }


        /// <summary>
        /// Dummy constructor to avoid seriliaztion problem
        /// </summary>
        private TemplateCommon_GDSS()
        {

        }

        /// <summary>
        /// This function get value based on key name eg logfilepath from the common template settings which will used to apply setting changes to JSON and respective configuration file
        /// </summary>
        /// <param name="strKeyName">key name eg logfilepath, gwpserviceurl etc</param>
        /// <returns>Return a string</returns>
        public string fnGetValueUsingKeyName(string strKeyName)
        {
            try
            {
                // Starts as empty so that a key matching no case returns String.Empty rather than
                // null. A matched property that was never set still returns null.
                string strValue = String.Empty;

                // The match is ordinal and case-sensitive. For example, "LogFilePath" hits no case
                // and yields "". A null key also falls through every case without throwing.
                switch (strKeyName)
                {
                    case "gwpserviceurl":
                        strValue = strGwpServiceUrl;
                        break;
                    case "logfilepath":
                        strValue = strLogFilePath;
                        break;
                    case "secureddocumentfolder":
                        strValue = strSecuredDocumentFolder;
                        break;
                    case "secure_url":
                        strValue = strSecureUrl;
                        break;
                    case "asmxForGWPSecureService":
                        strValue = strAsmxForGwpSecureService;
                        break;
                    case "support_url":
                        strValue = strSupportUrl;
                        break;
                    case "EmailAddressForExceptions":
                        strValue = strEmailAddressForExceptions;
                        break;
                    case "notification_sender_email":
                        strValue = strNotificationSenderEmail;
                        break;
                    case "default_sponsor_message":
                        strValue = strDefaultSponsorMessage;
                        break;
                    case "smtpmailtimeout":
                        strValue = strSmtpMailTimeout;
                        break;
                }

                return strValue;
            }
            catch (Exception e)
            {
                // The logged location reads as the full type name plus the method, for example
                // RenneNo.Core.Models.TemplateCommon_GDSS.fnGetValueUsingKeyName.
                LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                // Returns the same empty string as an unknown key, so a caller cannot tell a
                // failure from a key that has no case.
                return String.Empty;
            }
        }
    }
}
