/*
 * Loads application settings once per process from an encrypted JSON text file and exposes them
 * through a lazily built singleton. The first GetInstance call reads the file and passes its text
 * through KSecure.SymmIOS.Decrypt. It then deserializes the text with Json.NET, copies the values
 * onto the singleton and creates the installer and site-backup folders. Failures are logged rather
 * than thrown, so the singleton can exist with null paths and false flags. fnChangeSkipMongoValue
 * writes the file back, encrypted the same way, while fnToggleLogFlag changes its flag in memory
 * only.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;

namespace RenneNo.Core.Models
{
    public class ApplicationConfiguration
    {
        /// <summary>
        /// Each JSON name is both the key read from the decrypted file and the key written back by
        /// fnChangeSkipMongoValue, so renaming one stops existing files from loading that value.
        /// </summary>
        [JsonProperty(PropertyName = "Copyright Text")]
        public string strCopyrightText { get; private set; }

        [JsonProperty(PropertyName = "Current Theme")]
        public string strCurrentTheme { get; private set; }

        [JsonProperty(PropertyName = "Font Path")]
        public string strFontPath { get; private set; }

        [JsonProperty(PropertyName = "Icons Path")]
        public string strIconsPath { get; private set; }

        [JsonProperty(PropertyName = "Installers Path")]
        public string strInstallersPath { get; private set; }

        [JsonProperty(PropertyName = "Remove Site Backup Path")]
        public string strRemoveSiteBackupRoot { get; private set; }

        [JsonProperty(PropertyName = "Product Name")]
        public string strProductName { get; private set; }

        [JsonProperty(PropertyName = "Enable Application Logging")]
        public bool bEnableLogging { get; private set; }
        
        [JsonProperty(PropertyName = "Skip Mongo DB")]
        public bool bSkipMongo { get; private set; }

        /// <summary>
        /// Set once the file has been read, decrypted and parsed; a failed load keeps it false, so
        /// its defaults are never saved over the file.
        /// </summary>
        private bool bIsLoaded;

        /// <summary>
        /// Gives Json.NET a bare instance to fill during deserialization, so parsing does not rerun
        /// the file-reading constructor.
        /// </summary>
        private ApplicationConfiguration()
        {
        }

        private ApplicationConfiguration(string strPathOfJsonFile)
        {
            try
            {
                // GetInstance always passes the file name, so this default only matters for other
                // callers. A relative name resolves against the process's current directory.
                if (String.IsNullOrEmpty(strPathOfJsonFile))
                    strPathOfJsonFile = "Application_Configuration.txt";

                String strFileContents = String.Empty;
                using (StreamReader streamReader = new StreamReader(new FileStream(strPathOfJsonFile, FileMode.Open, FileAccess.Read, FileShare.Read)))
                    strFileContents = streamReader.ReadToEnd();

                // The same variable is both input and output: after this call it holds the text
                // that is parsed below.
                KSecure.SymmIOS.Decrypt(strFileContents, KSecure.Constants.IOSEXCHANGE, out strFileContents);

                // Json.NET returns null for empty text, so the copy below then throws and is
                // caught, leaving bIsLoaded false.
                ApplicationConfiguration applicationConfiguration = JsonConvert.DeserializeObject<ApplicationConfiguration>(strFileContents);

                strCopyrightText = applicationConfiguration.strCopyrightText;
                strCurrentTheme = applicationConfiguration.strCurrentTheme;
                strFontPath = applicationConfiguration.strFontPath;
                strIconsPath = applicationConfiguration.strIconsPath;
                strInstallersPath = applicationConfiguration.strInstallersPath;
                strRemoveSiteBackupRoot = applicationConfiguration.strRemoveSiteBackupRoot;
                strProductName = applicationConfiguration.strProductName;
                bEnableLogging = applicationConfiguration.bEnableLogging;
                bSkipMongo = applicationConfiguration.bSkipMongo;

                bIsLoaded = true;

                // Runs only after a full load. If the folders cannot be created, fnInit logs that
                // itself and the settings stay loaded.
                fnInit();
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }
        }

        /// <summary>
        /// The Lazy uses the default thread-safe mode. The constructor never throws, so its first
        /// result, loaded or not, is kept for the life of the process.
        /// </summary>
        public static ApplicationConfiguration GetInstance() => applicationConfiguration.Value;
        private static readonly Lazy<ApplicationConfiguration> applicationConfiguration = new Lazy<ApplicationConfiguration>(() => new ApplicationConfiguration("Application_Configuration.txt"));

        /// <summary>
        /// Writes to disk only when the value changes and the file was loaded; the whole object is
        /// serialized and re-encrypted into the same relative file. After a failed load the value
        /// changes in memory only, and the failure is logged.
        /// </summary>
        public void fnChangeSkipMongoValue(bool bValue)
        {
            try
            {
                if (this.bSkipMongo != bValue)
                {
                    this.bSkipMongo = bValue;
                    if (!bIsLoaded)
                        throw new Exception("Application configuration was not loaded, so its file is not overwritten.");
                    String strFileContents = JsonConvert.SerializeObject(this);
                    String strEncryptedFileContents = KSecure.SymmIOS.Encrypt(strFileContents, KSecure.Constants.IOSEXCHANGE);
                    File.WriteAllText("Application_Configuration.txt", strEncryptedFileContents);
                }
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }
        }

        /// <summary>
        /// Flips the flag in memory only; the file keeps its stored value.
        /// </summary>
        public void fnToggleLogFlag() => bEnableLogging = !bEnableLogging;

        private void fnInit()
        {
            try
            {
                // Directory.Exists returns false for a null path and CreateDirectory then throws.
                // A missing "Installers Path" therefore also skips the backup-folder step below.
                if (!Directory.Exists(strInstallersPath))
                    Directory.CreateDirectory(strInstallersPath);

                if (!Directory.Exists(strRemoveSiteBackupRoot))
                    Directory.CreateDirectory(strRemoveSiteBackupRoot);
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }
        }
    }
}
