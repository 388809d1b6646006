using RenneNo.Core.Common;
using Newtonsoft.Json;
using System;

namespace RenneNo.Core.Models
{

    /// <summary>
    /// Represents a class to Template File Paths
    /// </summary>
    public class TemplateFilePaths
    {
        #region PROPERTIES

        /// <summary>
        /// Gets URL of CORPORATE_PORTAL_LOGO template file
        /// </summary>
        [JsonProperty(PropertyName = "CORPORATE_PORTAL_LOGO")]
        public string strCorporatePortalLogoUrl;


        /// <summary>
        /// Gets URL of LOGIN_LOGO template file
        /// </summary>
        [JsonProperty(PropertyName = "LOGIN_LOGO")]
        public string strLoginLogoUrl;


        /// <summary>
        /// Gets URL of SECURE_SIGN_LOGO template file
        /// </summary>
        [JsonProperty(PropertyName = "SECURE_SIGN_LOGO")]
        public string strSecureSignLogoUrl;


        /// <summary>
        /// Gets URL of QuatefenConfig template file
        /// </summary>
        [JsonProperty(PropertyName = "QuatefenConfig")]
        public string strQuatefenConfigUrl;


        /// <summary>
        /// Gets URL of Log4Net template file
        /// </summary>
        [JsonProperty(PropertyName = "Log4Net")]
        public string strLog4NetUrl;


        /// <summary>
        /// Gets URL of EmailHtml template file
        /// </summary>
        [JsonProperty(PropertyName = "EmailHtml")]
        public string strEmailHtmlFileUrl;

        #endregion

        #region METHODS

        /// <summary>
        /// Hiding the zero-parametrised constructor of TemplateFilePaths Class.
        /// </summary>
        private TemplateFilePaths()
        {
        }

        /// <summary>
        /// Private Constructor for TemplateFilePaths Class.
        /// </summary>
        /// <param name="strUrlOfFile">String representing URL of the JSON file containing the template file paths.</param>
        private TemplateFilePaths(string strUrlOfFile)
        {
            try
            {
                // The read is passed true here, unlike the version fetch. A failed read or a null
                // result is caught below, logged and thrown on.
                TemplateFilePaths templateFilePaths = JsonConvert.DeserializeObject<TemplateFilePaths>(GNetworking.fnReadContentsFromRemoteFile(strUrlOfFile, true));
                strCorporatePortalLogoUrl = templateFilePaths.strCorporatePortalLogoUrl;
                strLoginLogoUrl = templateFilePaths.strLoginLogoUrl;
                strSecureSignLogoUrl = templateFilePaths.strSecureSignLogoUrl;
                strQuatefenConfigUrl = templateFilePaths.strQuatefenConfigUrl;
                strLog4NetUrl = templateFilePaths.strLog4NetUrl;
                strEmailHtmlFileUrl = templateFilePaths.strEmailHtmlFileUrl;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException($"{System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{System.Reflection.MethodBase.GetCurrentMethod().Name}", ex);
                throw;
            }
        }

        /// <summary>
        /// Gets instance of the Class TemplateFilePaths.
        /// </summary>
        /// <returns>An instance of TemplateFilePaths.</returns>
        public static TemplateFilePaths GetInstance()
        {
            // A successful fetch is kept and reused for every later call. A failed fetch throws and
            // is not kept, so the next call fetches again.
            return templateFilePaths.Value;
        }

        /// <summary>
        /// Static variable to hold the URL of Template_File_Paths file. It initialises the TemplateFilePaths class using lazy initialisation.
        /// </summary>
        private static readonly Lazy<TemplateFilePaths> templateFilePaths = new Lazy<TemplateFilePaths>(() =>
        {
            return new TemplateFilePaths("https://updates.vendor.example/appliancesetup/configurations/Template_File_Paths.txt");
        }, System.Threading.LazyThreadSafetyMode.PublicationOnly);

        #endregion

    }
}
