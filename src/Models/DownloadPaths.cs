/*
 * Fetches download locations for five runtimes, Mongo, Robo3t and templates, plus the GHS and GDSS
 * version lists, from a remote JSON file and keeps them as a singleton. The first GetInstance call
 * blocks while GNetworking reads the file. Json.NET parses the text into a temporary instance, and
 * its values are copied onto the singleton. All setters are private, so callers cannot change the
 * values afterwards.
 */
using RenneNo.Core.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RenneNo.Core.Models
{
    public class DownloadPaths
    {
        [JsonProperty(PropertyName = "Runtimes_1_URL")]
        public string strRuntimeUrl_1 { get; private set; }
        [JsonProperty(PropertyName = "Runtimes_2_URL")]
        public string strRuntimeUrl_2 { get; private set; }
        [JsonProperty(PropertyName = "Runtimes_3_URL")]
        public string strRuntimeUrl_3 { get; private set; }
        [JsonProperty(PropertyName = "Runtimes_4_URL")]
        public string strRuntimeUrl_4 { get; private set; }
        [JsonProperty(PropertyName = "Runtimes_5_URL")]
        public string strRuntimeUrl_5 { get; private set; }

        [JsonProperty(PropertyName = "Mongo_URL")]
        public string strMongoUrl { get; private set; }

        [JsonProperty(PropertyName = "Robo3t_URL")]
        public string strRobot3tUrl { get; private set; }

        /// <summary>
        /// Lists of Version objects, taken as they are from the JSON; a missing key leaves the list
        /// null.
        /// </summary>
        [JsonProperty(PropertyName = "Quatefen_Hybrid_Service")]
        public List<Version> ghsVersions { get; private set; }

        [JsonProperty(PropertyName = "Quatefen_Digital_Sign_Service")]
        public List<Version> gdssVersions { get; private set; }

        [JsonProperty(PropertyName = "Templates_URL")]
        public string templatesUrl { get; private set; }

        /// <summary>
        /// Used by Json.NET while parsing, so deserialization does not start another network fetch.
        /// </summary>
        private DownloadPaths()
        { }

        /// <summary>
        /// On a network or parse failure the error is logged and thrown on, so no instance with
        /// null URLs and lists is kept.
        /// </summary>
        private DownloadPaths(string strUrlOfFile)
        {
            try
            {
                Logging.LogHelper.fnLogInfo(String.Format("Fetching Download Paths from {0}.", strUrlOfFile), null);
                // Empty response text makes DeserializeObject return null. The copy below then
                // throws a NullReferenceException, which is logged and rethrown.
                DownloadPaths downloadPaths = JsonConvert.DeserializeObject<DownloadPaths>(GNetworking.fnReadContentsFromRemoteFile(strUrlOfFile, true));

                strRuntimeUrl_1 = downloadPaths.strRuntimeUrl_1;
                strRuntimeUrl_2 = downloadPaths.strRuntimeUrl_2;
                strRuntimeUrl_3 = downloadPaths.strRuntimeUrl_3;
                strRuntimeUrl_4 = downloadPaths.strRuntimeUrl_4;
                strRuntimeUrl_5 = downloadPaths.strRuntimeUrl_5;

                strMongoUrl = downloadPaths.strMongoUrl;
                strRobot3tUrl = downloadPaths.strRobot3tUrl;

                ghsVersions = downloadPaths.ghsVersions;
                gdssVersions = downloadPaths.gdssVersions;

                templatesUrl = downloadPaths.templatesUrl;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                // The bare throw keeps the original stack trace for the caller of GetInstance.
                throw;
            }
        }

        /// <summary>
        /// Singleton; the first call blocks on the network request. A failed fetch throws and is
        /// not kept, so the next call fetches again.
        /// </summary>
        public static DownloadPaths GetInstance() => downloadPaths.Value;
        /// <summary>
        /// PublicationOnly lets concurrent first callers each run the fetch. The first to finish is
        /// published and the other results are dropped.
        /// </summary>
        private static readonly Lazy<DownloadPaths> downloadPaths = new Lazy<DownloadPaths>(() => new DownloadPaths("https://updates.vendor.example/appliancesetup/configurations/Download_Paths.txt"), System.Threading.LazyThreadSafetyMode.PublicationOnly);
    }
}
