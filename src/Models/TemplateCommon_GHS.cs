using Newtonsoft.Json;

namespace RenneNo.Core.Models
{
    /// <summary>
    /// Represent a template common model holding the common settings of the hosting service.
    /// </summary>
    public class TemplateCommon_GHS
    {
        [JsonProperty(PropertyName = "logfilepath")]
        public string strLogFilePath { get; set; }

        /// <summary>
        /// The JSON key is temporaryWorkFolder with a capital W, unlike temporaryworkfolder in the
        /// site template. This must match the schema exactly.
        /// </summary>
        [JsonProperty(PropertyName = "temporaryWorkFolder")]
        public string strtemporaryWorkFolder { get; set; }

        [JsonProperty(PropertyName = "zippassword")]
        public string strZipPassword { get; set; }

        [JsonProperty(PropertyName = "user_logfilepath")]
        public string strUserLogFilePath { get; set; }

        [JsonProperty(PropertyName = "inetpubfolder")]
        public string strInetPubFolder { get; set; }

        [JsonProperty(PropertyName = "applianceRootfolder")]
        public string strApplianceRootfolder { get; set; }

        /// <summary>
        /// The interval is read as a string, so its unit is minutes only by the key's name and no
        /// number is checked here.
        /// </summary>
        [JsonProperty(PropertyName = "update_interval_in_mins")]
        public string strUpdateIntervalInMinutes { get; set; }


        /// <summary>
        /// Dummy constructor to avoid seriliaztion problem
        /// </summary>
        private TemplateCommon_GHS()
        {

        }

    }
}
