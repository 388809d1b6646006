using RenneNo.Core.Common;
using Newtonsoft.Json;
using System;

namespace RenneNo.Core.Models
{
    /// <summary>
    /// Represents a class representing all versions of a Quatefen site.
    /// </summary>
    public class SiteVersions
    {
        #region PROPERTIES

        /// <summary>
        /// Gets Site Name on which the versions are based.
        /// </summary>
        public string strSiteName { get; private set; }

        /// <summary>
        /// Gets Manager Version.
        /// </summary>
        [JsonProperty(PropertyName = "Manager Version")]
        public string strManagerVersion { get; private set; }

        /// <summary>
        /// Gets GWA Version.
        /// </summary>
        [JsonProperty(PropertyName = "GWA Version")]
        public string strGwaVersion { get; private set; }

        /// <summary>
        /// Gets GWP Hybrid Version.
        /// </summary>
        [JsonProperty(PropertyName = "GWP Hybrid Version")]
        public string strGwpHybridVersion { get; private set; }

        /// <summary>
        /// Gets Hybrid Tools Version.
        /// </summary>
        [JsonProperty(PropertyName = "Hybrid Tools Version")]
        public string strHybridToolsVersion { get; private set; }

        /// <summary>
        /// Gets Workspace Version.
        /// </summary>
        [JsonProperty(PropertyName = "Workspace Tools Version")]
        public string strWorkspaceVersion { get; private set; }

        /// <summary>
        /// Gets Ad Auth Version.
        /// </summary>
        [JsonProperty(PropertyName = "AD Auth Version")]
        public string strAdAuthVersion { get; private set; }

        #endregion

        /// <summary>
        /// Constructor for SiteVersions.
        /// </summary>
        public SiteVersions()
        {
        }

        /// <summary>
        /// Constructor for SiteVersions to initialise Site Versions based on Site Name.
        /// </summary>
        public SiteVersions(string strSiteName)
        {
            // The constructor performs the remote fetch immediately. On failure the versions stay
            // null and the error is only logged.
            fnGetVersionsDetailsFromFtp(strSiteName);
        }

        /// <summary>
        /// Sets Site Name on which the versions are based.
        /// </summary>
        /// <param name="strSiteName"></param>
        public void fnSetSiteName(string strSiteName)
        {
            fnGetVersionsDetailsFromFtp(strSiteName);
        }

        #region METHODS

        /// <summary>
        /// Checks whether this instance has all compulsory (Manager, GWA, GWP Hybrid, Hybrid Tools) or not.
        /// </summary>
        /// <returns>A boolean value - true or false.</returns>
        public bool fnHasCompulsory()
        {

            // All four core versions must be non-empty. Workspace and AD Auth are optional and are
            // checked separately.
            return !string.IsNullOrEmpty(strManagerVersion) &&
                   !string.IsNullOrEmpty(strGwaVersion) &&
                   !string.IsNullOrEmpty(strGwpHybridVersion) &&
                   !string.IsNullOrEmpty(strHybridToolsVersion);
        }

        /// <summary>
        /// Checks whether this instance has Workspace Version or not.
        /// </summary>
        /// <returns>A boolean value - true or false.</returns>
        public bool fnHasWorkspace()
        {
            return !string.IsNullOrEmpty(strWorkspaceVersion);
        }

        /// <summary>
        /// Checks whether this instance has Ad Auth Version or not.
        /// </summary>
        /// <returns>A boolean value - true or false.</returns>
        public bool fnHasAdAuth()
        {
            return !string.IsNullOrEmpty(strAdAuthVersion);
        }

        /// <summary>
        /// Gets the version of corresponding Quatefen endpoint.
        /// </summary>
        /// <param name="endpoint">An instance of <see cref="QuatefenSiteEndpoint"/> class.</param>
        /// <returns>string - QuatefenSiteEndpoint class' version.</returns>
        public string fnGetVersionUsingEndpoint(QuatefenSiteEndpoint endpoint)
        {
            try
            {
                string strVersion = string.Empty;

                if (endpoint != null)
                {
                    // The endpoint kind is taken from the end of its physical path. A path
                    // matching none of these suffixes yields an empty string.
                    if (endpoint.strPhysicalPath.EndsWith("quatefen_manager")) { strVersion = strManagerVersion; }
                    else if (endpoint.strPhysicalPath.EndsWith("quatefen_gwa")) { strVersion = strGwaVersion; }
                    else if (endpoint.strPhysicalPath.EndsWith("quatefen_gwp_hybrid")) { strVersion = strGwpHybridVersion; }
                    else if (endpoint.strPhysicalPath.EndsWith("quatefen_hybrid_tools")) { strVersion = strHybridToolsVersion; }
                    else if (endpoint.strPhysicalPath.EndsWith("quatefen_collabservice")) { strVersion = strWorkspaceVersion; }
                    else if (endpoint.strPhysicalPath.EndsWith("quatefen_adauth")) { strVersion = strAdAuthVersion; }
                }

                return strVersion;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets Site Versions using Site Name.
        /// </summary>
        /// <param name="strSiteName"></param>
        private void fnGetVersionsDetailsFromFtp(string strSiteName)
        {
            try
            {
                this.strSiteName = strSiteName;

                string strContents = string.Empty;
                // The JSON file is tried first. If it is missing or empty, the .txt file at the
                // same location is used as a fallback.
                string strVersionsFolder = $@"https://updates.vendor.example/applianceupdates/{strSiteName}/";
                string strVersionsLink = strVersionsFolder + "versions.json";
                strContents = GNetworking.fnReadContentsFromRemoteFile(strVersionsLink, false);

                // If both reads return nothing, the method returns quietly and all versions keep
                // their previous values.
                if (string.IsNullOrEmpty(strContents))
                {
                    strVersionsLink = strVersionsFolder + "versions.txt";
                    strContents = GNetworking.fnReadContentsFromRemoteFile(strVersionsLink, false);
                }

                if (!string.IsNullOrEmpty(strContents))
                {
                    // The JSON keys must match the JsonProperty names, such as "Manager Version".
                    // Missing keys deserialize to null.
                    var versions = JsonConvert.DeserializeObject<SiteVersions>(strContents);

                    if (versions != null)
                    {
                        strManagerVersion = versions.strManagerVersion;
                        strGwaVersion = versions.strGwaVersion;
                        strGwpHybridVersion = versions.strGwpHybridVersion;
                        strHybridToolsVersion = versions.strHybridToolsVersion;
                        strWorkspaceVersion = versions.strWorkspaceVersion;
                        strAdAuthVersion = versions.strAdAuthVersion;
                    }
                    else
                    {
                        // This is thrown only so that the catch below logs it. The exception never
                        // leaves this method.
                        throw new Exception($"Unable to de-serialise Site Versions for site - {strSiteName}.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException($"{System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{System.Reflection.MethodBase.GetCurrentMethod().Name}", ex);
            }
        }

        #endregion
    }
}
