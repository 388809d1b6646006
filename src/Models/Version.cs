using Newtonsoft.Json;

namespace RenneNo.Core.Models
{
    /// <summary>
    /// Represents a class representing Version and Url of update to that version.
    /// </summary>
    public class Version
    {
        /// <summary>
        /// Gets or sets version string.
        /// </summary>
        [JsonProperty(PropertyName = "Version")]
        public string strVersion { get; set; }

        /// <summary>
        /// Gets or sets URL of update to the mentioned version.
        /// </summary>
        [JsonProperty(PropertyName = "URL")]
        public string strUrl { get; set; }

        /// <summary>
        /// Constructor for Version.
        /// </summary>
        public Version()
        {

        }

        /// <summary>
        /// Constructor for Version, which initialises with Version and URL.
        /// </summary>
        /// <param name="strVersion">string - Version to be initialised for the instance.</param>
        /// <param name="strUrl">string - URL to be initialised for the instance.</param>
        public Version(string strVersion, string strUrl)
        {
            // This stores the pair as given, with no validation. Null is accepted for either
            // value.
            this.strVersion = strVersion;
            this.strUrl = strUrl;
        }
    }
}
