/*
 * Manages two Windows services, named by strGHSName and strGDSSName, through their lifecycle on
 * the local machine. The steps are downloading a zipped package, extracting it with a password
 * into the installers folder, moving it into a fixed folder under Program Files (x86), registering
 * it with SC CREATE, controlling it through ServiceController, checking its files and versions,
 * and removing it. A single lazily created instance holds the application configuration, and
 * static fields keep the last downloaded zip names, which the download step writes and the
 * downloaded-check, unzip and move steps read. Settings survive a reinstall: deleting files copies
 * the exe.config to a .temp file in the installers folder, and the update-settings methods restore
 * it and align it with the newly installed copy. Nearly every method catches all exceptions, logs
 * them with the declaring type and method name, and returns false or null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Diagnostics;

using System.ServiceProcess;
using System.Threading;
using System.Xml;
using System.Net;
using System.ComponentModel;

using KSecure;

using RenneNo.Core.Logging;
using RenneNo.Core.Common;
using RenneNo.Core.Models;

using Microsoft.Win32;

using MongoDB.Driver;

namespace RenneNo.Core.Appliance
{
    /// <summary>
    /// Public GHS/GDSS wrappers forward to private methods that switch on the two name constants,
    /// so a name matching neither case leaves paths empty and usually ends in false or a no-op.
    /// </summary>
    public class WindowsServicesManager
    {
        #region Singleton and Constructor
        /// <summary>
        /// Lazy with its default mode builds the instance once, even when GetInstance is first
        /// called from several threads at the same time.
        /// </summary>
        private static readonly Lazy<WindowsServicesManager> windowsServicesManager
            = new Lazy<WindowsServicesManager>(() => new WindowsServicesManager());

        /// <summary>
        /// Besides labelling the switch cases, this is the Windows service name passed to SC
        /// CREATE, SC DELETE and ServiceController, and it is also used as the GHS folder name
        /// under Program Files (x86).
        /// </summary>
        public const string strGHSName = "Quatefen Hybrid Service";
        /// <summary>
        /// Must be a const, as strGHSName is, because both are used as case labels in the switch
        /// statements below.
        /// </summary>
        public const string strGDSSName = "QuatefenDigitalSignService";
        /// <summary>
        /// Empty until fnDownloadGivenService stores the last segment of the download URL here, so
        /// isGHSDownloaded, fnUnzipGHS and fnMoveGHS only work after a GHS download was started in
        /// the same process.
        /// </summary>
        private static string strGHSZipName = string.Empty;
        /// <summary>
        /// Set the same way by a GDSS download, and shared by every caller because it is static.
        /// </summary>
        private static string strGDSSZipName = string.Empty;
        /// <summary>
        /// Supplies strInstallersPath, the folder that holds downloaded zips, extracted folders and
        /// the .temp config copies.
        /// </summary>
        private ApplicationConfiguration applicationConfiguration = null;

        private WindowsServicesManager()
        {
            // Runs only once, on the first GetInstance call, so the configuration object is
            // fetched a single time and reused.
            applicationConfiguration = ApplicationConfiguration.GetInstance();
        }

        public static WindowsServicesManager GetInstance()
        {
            return windowsServicesManager.Value;
        }
        #endregion

        #region Check Status/Version/Verifications
        /// <summary>
        /// Gives information about Quatefen Hybrid Service is installed or not.
        /// </summary>
        /// <returns>Returns TRUE if Quatefen Hybrid Service is already installed else returns FALSE.</returns>
        public bool isGHSInstalled()
        {
            // Returns false as well when listing the installed services throws, because the helper
            // catches and logs the exception.
            return isGivenServiceInstalled(strGHSName);
        }

        /// <summary>
        ///  Gives information about Quatefen Digital Sign Service is installed or not.
        /// </summary>
        /// <returns>Returns TRUE if Quatefen Digital Sign Service is already installed else returns FALSE.</returns>
        public bool isGDSSInstalled()
        {
            return isGivenServiceInstalled(strGDSSName);
        }

        /// <summary>
        /// Fetches and returns Version of Quatefen Hybrid Service if it already installed.
        /// </summary>
        /// <returns> Returns "Not Installed." if Quatefen Hybrid Service is not installed else returns Version(string) of Quatefen Hybrid Service.</returns>
        public string fnGetGHSVersion()
        {
            // Besides a version string or "Not Installed.", this can return null when the registry
            // or file lookup throws.
            return fnGetVersionOfService(strGHSName);
        }

        /// <summary>
        /// Fetches and returns Version of Quatefen Digital Sign Service if it already installed.
        /// </summary>
        /// <returns> Returns "Not Installed." if Quatefen Digital Sign Service is not installed else returns Version(string) of Quatefen Digital Sign Service.</returns>
        public string fnGetGDSSVersion()
        {
            return fnGetVersionOfService(strGDSSName);
        }

        /// <summary>
        /// Gives information about whether Quatefen Hybrid Service is already downloaded or not.
        /// </summary>
        /// <returns>Returns TRUE if already downloaded else returns FALSE.</returns>
        public bool isGHSDownloaded()
        {
            try
            {
                // The check only looks at the file in the installers folder; it does not open or
                // test the zip.
                LogHelper.fnLogInfo("Checking if GHS is already downloaded.");
                // Uses the zip name from the last GHS download in this process, so it needs
                // fnDownloadGHS to have run first.
                FileInfo fi = new FileInfo(System.IO.Path.Combine(applicationConfiguration.strInstallersPath, strGHSZipName));
                // A file that exists but has zero length counts as not downloaded.
                return fi.Exists && fi.Length > 0;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        /// <summary>
        /// Gives information about whether Quatefen Digital Sign Service is already downloaded or not.
        /// </summary>
        /// <returns>Returns TRUE if already downloaded else returns FALSE.</returns>
        public bool isGDSSDownloaded()
        {
            try
            {
                LogHelper.fnLogInfo("Checking if GDSS is already downloaded.");
                // Depends on strGDSSZipName, which only a GDSS download call sets.
                FileInfo fi = new FileInfo(System.IO.Path.Combine(applicationConfiguration.strInstallersPath, strGDSSZipName));
                return fi.Exists && fi.Length > 0;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }
        #endregion

        #region OperationalMethods
        /// <summary>
        /// Downloads Quatefen Hybrid Service from predefined location.
        /// </summary>
        /// <param name="downloadProgressChangedEventHandler">DownloadProgressChangedEventHandler for which function to be called on ProgressChanged.</param>
        /// <param name="asyncCompletedEventHandler">AsyncCompletedEventHandler for which function to be called on Download Complete.</param>
        /// <param name="strVersion">Download Version.</param>
        /// <returns>Returns TRUE if Download was started else returns FALSE.</returns>
        public bool fnDownloadGHS(DownloadProgressChangedEventHandler downloadProgressChangedEventHandler, AsyncCompletedEventHandler asyncCompletedEventHandler, string strVersion = "")
        {
            // True only means the asynchronous download was started; the finished result arrives
            // through asyncCompletedEventHandler, and unzipping should wait for that callback.
            return fnDownloadGivenService(strGHSName, downloadProgressChangedEventHandler, asyncCompletedEventHandler, strVersion);
        }

        /// <summary>
        /// Downloads Quatefen Digital Sign Service from predefined location.
        /// </summary>
        /// <param name="downloadProgressChangedEventHandler">DownloadProgressChangedEventHandler for which function to be called on ProgressChanged.</param>
        /// <param name="asyncCompletedEventHandler">AsyncCompletedEventHandler for which function to be called on Download Complete.</param>
        /// <param name="strVersion">Download Version.</param>
        /// <returns>Returns TRUE if Download was started else returns FALSE.</returns>
        public bool fnDownloadGDSS(DownloadProgressChangedEventHandler downloadProgressChangedEventHandler, AsyncCompletedEventHandler asyncCompletedEventHandler, string strVersion = "")
        {
            // An empty strVersion selects the highest version listed for GDSS; an unknown version
            // also falls back to the highest one.
            return fnDownloadGivenService(strGDSSName, downloadProgressChangedEventHandler, asyncCompletedEventHandler, strVersion);
        }

        /// <summary>
        /// Unzips downloaded Quatefen Hybrid Service to al predefined location.
        /// </summary>
        /// <returns>Returns TRUE if Unzip was successfull else returns FALSE.</returns>
        public bool fnUnzipGHS()
        {
            // Reads the zip named by the last GHS download and extracts it into the installers
            // folder itself.
            return fnUnzipDownloadedService(strGHSZipName);
        }

        /// <summary>
        /// Unzips downloaded Quatefen Digital Sign Service to al predefined location.
        /// </summary>
        /// <returns>Returns TRUE if Unzip was successfull else returns FALSE.</returns>
        public bool fnUnzipGDSS()
        {
            // Blocks the caller for at least twelve seconds on success, because of the pause after
            // extraction.
            return fnUnzipDownloadedService(strGDSSZipName);
        }

        /// <summary>
        /// Moves unzipped files of Quatefen Hybrid Service to installation path.
        /// </summary>
        /// <returns>Returns TRUE if Move was successfull else returns FALSE.</returns>
        public bool fnMoveGHS()
        {
            // Expects the folder produced by fnUnzipGHS; any existing install folder is deleted
            // and replaced.
            return fnMoveDownloadedService(strGHSName, strGHSZipName);
        }

        /// <summary>
        /// Moves unzipped files of Quatefen Digital Sign Service to installation path.
        /// </summary>
        /// <returns>Returns TRUE if Move was successfull else returns FALSE.</returns>
        public bool fnMoveGDSS()
        {
            // Passes the GDSS zip name, from which the extracted folder name is derived.
            return fnMoveDownloadedService(strGDSSName, strGDSSZipName);
        }

        /// <summary>
        /// Installs Quatefen Hybrid Service.
        /// </summary>
        /// <returns>Returns TRUE if Installation was successfull else returns false.</returns>
        public bool fnInstallGHS()
        {
            // Registers the executable that fnMoveGHS placed under Program Files; it returns true
            // without changes if the service already exists.
            return fnInstallGivenService(strGHSName);
        }

        /// <summary>
        /// Installs Quatefen Digital Sign Service.
        /// </summary>
        /// <returns>Returns TRUE if Installation was successfull else returns FALSE.</returns>
        public bool fnInstallGDSS()
        {
            // Fails with false when the GDSS executable is missing and the service is not yet
            // registered.
            return fnInstallGivenService(strGDSSName);
        }

        /// <summary>
        /// Deletes all installer files associated with Quatefen Hybrid Service.
        /// </summary>
        /// <returns>Returns TRUE if Deletion of files was successfull or files does not exists else returns false.</returns>
        public bool fnDeleteGHSFiles()
        {
            // Before deleting the install folder, this saves its config as a .temp file that
            // fnUpdateSettings_GHS later restores.
            return fnDeleteFilesGivenService(strGHSName);
        }

        /// <summary>
        /// Deletes all installer files associated with Quatefen Digital Sign Service.
        /// </summary>
        /// <returns>Returns TRUE if Deletion of files was successfull or files does not exists else returns false.</returns>
        public bool fnDeleteGDSSFiles()
        {
            // Returns true when the install folder does not exist.
            return fnDeleteFilesGivenService(strGDSSName);
        }

        /// <summary>
        /// Uninstalls Quatefen Hybrid Service.
        /// </summary>
        /// <returns>Returns TRUE if Uninstallation was successfull else returns FALSE.</returns>
        public bool fnUninstallGHS()
        {
            // Stops the service before SC DELETE, and ignores whether that stop succeeded.
            return fnUninstallGivenService(strGHSName);
        }

        /// <summary>
        /// Uninstalls Quatefen Digital Sign Service.
        /// </summary>
        /// <returns>Returns TRUE if Uninstallation was successfull else returns FALSE.</returns>
        public bool fnUninstallGDSS()
        {
            // Success is decided by scanning the text output of sc, not an exit code.
            return fnUninstallGivenService(strGDSSName);
        }

        /// <summary>
        /// Verifies Quatefen Hybrid Service if it is installed.
        /// </summary>
        /// <returns>Returns TRUE if Quatefen Hybrid Service is installed fine else returns FALSE.</returns>
        public bool fnVerifyGHS()
        {
            // Checks only that each expected file exists, not its contents or version.
            return fnVerifyService(strGHSName);
        }

        /// <summary>
        /// Verifies Quatefen Digital Service if it is installed.
        /// </summary>
        /// <returns>Returns TRUE if Quatefen Digital Service is installed fine else returns FALSE.</returns>
        public bool fnVerifyGDSS()
        {
            // An empty or missing expected-file list makes this return true.
            return fnVerifyService(strGDSSName);
        }

        /// <summary>
        /// Gets Status of Quatefen Hybrid Service
        /// </summary>
        /// <returns>Returns ServiceControllerStatus of Quatefen Hybrid Service.</returns>
        public ServiceControllerStatus fnGetStatusOfGHS()
        {
            // Not wrapped in try/catch, so an unknown service name raises an exception to the
            // caller instead of returning a status.
            return fnGetStatusOfService(strGHSName);
        }

        /// <summary>
        /// Gets Status of Quatefen Digital Sign Service
        /// </summary>
        /// <returns>Returns ServiceControllerStatus of Quatefen Digital Sign Service.</returns>
        public ServiceControllerStatus fnGetStatusOfGDSS()
        {
            // Creates a new ServiceController for each call, so the status is read fresh every
            // time.
            return fnGetStatusOfService(strGDSSName);
        }

        /// <summary>
        /// Starts Quatefen Hybrid Service
        /// </summary>
        /// <returns>Returns TRUE if Quatefen Hybrid Service has been started succesfully else FALSE.</returns>
        public bool fnStartGHS()
        {
            // Returns true at once if the service is already Running.
            return fnStartGivenService(strGHSName);
        }

        /// <summary>
        /// Starts Quatefen Digital Sign Service
        /// </summary>
        /// <returns>Returns TRUE if Quatefen Digital Sign Service has been started succesfully else FALSE.</returns>
        public bool fnStartGDSS()
        {
            // Waits up to ten seconds for Running; a timeout returns false.
            return fnStartGivenService(strGDSSName);
        }

        /// <summary>
        /// Stops Quatefen Hybrid Service
        /// </summary>
        /// <returns>Returns TRUE if Quatefen Hybrid Service has been stopped succesfully else FALSE.</returns>
        public bool fnStopGHS()
        {
            // A service that is not Running is left untouched and the call still returns true.
            return fnStopGivenService(strGHSName);
        }

        /// <summary>
        /// Stops Quatefen Digital Sign Service
        /// </summary>
        /// <returns>Returns TRUE if Quatefen Digital Sign Service has been stopped succesfully else FALSE.</returns>
        public bool fnStopGDSS()
        {
            // Waits up to ten seconds for Stopped before returning.
            return fnStopGivenService(strGDSSName);
        }

        /// <summary>
        /// Restarts Quatefen Hybrid Service
        /// </summary>
        /// <returns>Returns TRUE if Quatefen Hybrid Service has been restarted succesfully else FALSE.</returns>
        public bool fnRestartGHS()
        {
            // Only a Running service is restarted; a stopped one stays stopped and the call
            // returns true.
            return fnRestartGivenService(strGHSName);
        }

        /// <summary>
        /// Restarts Quatefen Digital Sign Service
        /// </summary>
        /// <returns>Returns TRUE if Quatefen Digital Sign Service has been restarted succesfully else FALSE.</returns>
        public bool fnRestartGDSS()
        {
            // Uses the same ten-second timeout for the stop wait and then for the start wait.
            return fnRestartGivenService(strGDSSName);
        }
        #endregion

        #region Upgrades
        public bool fnIsGHSUpdateable(out string strCurrentVersion, out string strUpdateVersion)
        {
            // True only when the highest listed GHS version is greater than the FileVersion of the
            // installed executable; the out values stay empty if the check fails.
            return fnIsGivenServiceUpdateable(strGHSName, out strCurrentVersion, out strUpdateVersion);
        }

        public bool fnIsGDSSUpdateable(out string strCurrentVersion, out string strUpdateVersion)
        {
            // Reads the GDSS executable under Program Files, so it fails with false when that file
            // is absent.
            return fnIsGivenServiceUpdateable(strGDSSName, out strCurrentVersion, out strUpdateVersion);
        }
        #endregion

        #region Settings Management
        public bool fnTakeBackupOfService(string strServiceName, out string strBackupFileName)
        {
            // Set before the try so the out value is defined even when an exception makes the
            // method return false.
            strBackupFileName = string.Empty;
            try
            {
                LogHelper.fnLogInfo(string.Format("Checking if Service {0} is installed.", strServiceName));
                bool result = false;
                string strDirToCompress = string.Empty;
                // Backups always go to this fixed folder, which is created on first use.
                string tempBackUpFolder = "C:\\TemporaryWorkFolder\\ServicesBackups";
                if (!Directory.Exists(tempBackUpFolder))
                {
                    Directory.CreateDirectory(tempBackUpFolder);
                }
                // Any name other than the two constants leaves both strings empty, so nothing is
                // zipped and false is returned.
                switch (strServiceName)
                {
                    case strGHSName:
                        strDirToCompress = "C:\\Program Files (x86)\\Quatefen Limited\\Quatefen Hybrid Service";
                        // The timestamp runs from year to second, so two backups made within the
                        // same second get the same name.
                        strBackupFileName = string.Format("Quatefen_Hybrid_Service_{0}.zip", DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
                        break;
                    case strGDSSName:
                        strDirToCompress = "C:\\Program Files (x86)\\Quatefen Limited\\QuatefenDigitalSignServiceHybrid\\";
                        strBackupFileName = string.Format("Quatefen_Secure_Sign_Service_{0}.zip", DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
                        break;
                }

                if (!string.IsNullOrEmpty(strDirToCompress) && !string.IsNullOrEmpty(strBackupFileName))
                {
                    // The out value becomes the full path of the zip, which the caller receives on
                    // success.
                    strBackupFileName = System.IO.Path.Combine(tempBackUpFolder, strBackupFileName);
                    if (File.Exists(strBackupFileName))
                    {
                        // Removes a zip with the same name, because ZipFile.CreateFromDirectory
                        // throws if the target file already exists.
                        File.Delete(strBackupFileName);
                    }
                    // Zips the whole install folder; a missing source folder throws, and the catch
                    // returns false.
                    System.IO.Compression.ZipFile.CreateFromDirectory(strDirToCompress, strBackupFileName);
                    result = true;
                }

                return result;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        public bool fnCopySettings_GHS(QuatefenSite site)
        {
            try
            {
                // A null site goes to the else branch, whose exception is caught, so the method
                // returns false.
                if (site != null)
                {
                    LogHelper.fnLogInfo(string.Format("Copying site settings for GHS from site '{0}'.", site.strSiteName));
                    // Stays true when either config file is missing, so in that case the method
                    // reports success without copying anything.
                    bool result = true;
                    string strSiteWebConfigPath = string.Empty;
                    string strFileToUpdate = "C:\\Program Files (x86)\\Quatefen Limited\\Quatefen Hybrid Service\\QuatefenHybridService.exe.config";
                    if (site.siteManager != null)
                    {
                        // A site manager takes precedence; the workspace path is used only when no
                        // manager is attached.
                        strSiteWebConfigPath = System.IO.Path.Combine(site.siteManager.strPhysicalPath, "Web.config");
                    }
                    else if (site.siteWorkspace != null)
                    {
                        strSiteWebConfigPath = System.IO.Path.Combine(site.siteWorkspace.strPhysicalPath, "Web.config");
                    }

                    if (!string.IsNullOrEmpty(strSiteWebConfigPath) && File.Exists(strSiteWebConfigPath)
                        && !string.IsNullOrEmpty(strFileToUpdate) && File.Exists(strFileToUpdate))
                    {
                        XmlDocument sourceXML = new XmlDocument();
                        sourceXML.Load(strSiteWebConfigPath);

                        XmlDocument targetXML = new XmlDocument();
                        targetXML.Load(strFileToUpdate);
                        
                        // The key list comes from the hybrid service model; only these appSettings
                        // keys are copied, and other target settings are left as they are.
                        List<string> keysToFilter = new QuatefenHybridService("").fnGetApplianceKeys();
                        if(keysToFilter != null && keysToFilter.Count > 0)
                        {
                            foreach (string key in keysToFilter)
                            {
                                // Each value is read from the site's Web.config appSettings and
                                // written under the same key in the GHS exe.config, once per key
                                // in list order.
                                string value = GXmlWorker.fnReadKeyValueFromXml(sourceXML, key, "configuration/appSettings/");
                                GXmlWorker.fnWriteKeyValueToXml(strFileToUpdate, ref targetXML, key, value, false, "configuration/appSettings/");
                            }
                        }
                    }
                    return result;
                }
                else
                {
                    throw new Exception();
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        public bool fnCopySettings_GDSS(List<QuatefenSite> quatefenSites)
        {
            try
            {
                // Count is read before the null check, so a null list throws here and the catch
                // returns false.
                LogHelper.fnLogInfo(string.Format("Copying settings for GDSS from {0} sites.", quatefenSites.Count));

                bool result = true;
                // Every site is merged into this one GDSS config file, which must already exist or
                // nothing is changed.
                string strFileToUpdate = "C:\\Program Files (x86)\\Quatefen Limited\\QuatefenDigitalSignServiceHybrid\\SecureSignService.exe.config";
                string strKeyParentToUpdate = "configuration/appSettings/";
                if (quatefenSites != null && quatefenSites.Count > 0)
                {
                    if (File.Exists(strFileToUpdate))
                    {
                        foreach(QuatefenSite site in quatefenSites)
                        {
                            XmlDocument xmlFileToUpdate = new XmlDocument();
                            // Reloaded from disk on each pass so that a site added and saved in an
                            // earlier pass is seen by the later checks.
                            xmlFileToUpdate.Load(strFileToUpdate);

                            // configuredsites holds a comma-separated list of site names.
                            string strAlreadyConfiguredSites = GXmlWorker.fnReadKeyValueFromXml(xmlFileToUpdate, "configuredsites", strKeyParentToUpdate);
                            // Names are trimmed before comparing; for example, with "A, B" stored
                            // and site "B", the name is found and not appended again.
                            if (!strAlreadyConfiguredSites.Split(',').Select(a => a.Trim()).Contains(site.strSiteName.Trim()))
                            {
                                if (!string.IsNullOrEmpty(strAlreadyConfiguredSites))
                                {
                                    // Appends with a bare comma, so adding "C" to "A,B" gives
                                    // "A,B,C".
                                    strAlreadyConfiguredSites = strAlreadyConfiguredSites + "," + site.strSiteName;
                                }
                                else
                                {
                                    strAlreadyConfiguredSites = site.strSiteName;
                                }
                                GXmlWorker.fnWriteKeyValueToXml(strFileToUpdate, ref xmlFileToUpdate, "configuredsites", strAlreadyConfiguredSites, false, strKeyParentToUpdate);
                            }

                            // A site gets its own element directly under configuration, named
                            // after the site; it is built only when that element does not exist,
                            // so existing site sections are never overwritten.
                            if (xmlFileToUpdate.SelectSingleNode(string.Format("{0}{1}", "configuration/", site.strSiteName)) == null)
                            {
                                XmlNode siteSection = xmlFileToUpdate.CreateElement(site.strSiteName);

                                // A fresh GDSS model, told the site name, supplies the default
                                // key/value templates for the new section.
                                QuatefenDigitalSignService gdssSite = new QuatefenDigitalSignService(null);
                                gdssSite.fnSetSiteName(site.strSiteName);
                                if (gdssSite.templateSite != null && gdssSite.templateSite.Count > 0)
                                {
                                    foreach (KeyValuePair<string, string> pair in gdssSite.templateSite)
                                    {
                                        XmlElement temp = xmlFileToUpdate.CreateElement("add");
                                        temp.SetAttribute("key", pair.Key);
                                        // Each template value is encrypted with
                                        // ConfigReader.EncryptText before it is stored in the
                                        // section.
                                        temp.SetAttribute("value", ConfigReader.ConfigReader.EncryptText(pair.Value, "<CONFIG_ENCRYPTION_KEY>"));
                                        siteSection.AppendChild(temp);
                                    }
                                }
                                // Appliance template entries go into the same site section after
                                // the site entries.
                                if (gdssSite.templateAppliance != null && gdssSite.templateAppliance.Count > 0)
                                {
                                    foreach (KeyValuePair<string, string> pair in gdssSite.templateAppliance)
                                    {
                                        XmlElement temp = xmlFileToUpdate.CreateElement("add");
                                        temp.SetAttribute("key", pair.Key);
                                        temp.SetAttribute("value", ConfigReader.ConfigReader.EncryptText(pair.Value, "<CONFIG_ENCRYPTION_KEY>"));
                                        siteSection.AppendChild(temp);
                                    }
                                }

                                // A custom section must be declared in configSections, or the .NET
                                // configuration system cannot read it; the declaration is added
                                // only once per site.
                                if (!GXmlWorker.fnEntryExists(xmlFileToUpdate, site.strSiteName, "section", "name", "configuration/configSections/"))
                                {
                                    XmlElement tempSiteSection = xmlFileToUpdate.CreateElement("section");
                                    tempSiteSection.SetAttribute("name", site.strSiteName);
                                    // NameValueSectionHandler lets the service read the section's
                                    // add entries as key/value pairs.
                                    tempSiteSection.SetAttribute("type", "System.Configuration.NameValueSectionHandler");
                                    tempSiteSection.SetAttribute("requirePermission", "false");
                                    xmlFileToUpdate.SelectSingleNode("configuration/configSections").AppendChild(tempSiteSection);
                                }

                                xmlFileToUpdate.SelectSingleNode("configuration").AppendChild(siteSection);
                                // Saving happens only in the branch that added a new site section.
                                xmlFileToUpdate.Save(strFileToUpdate);
                            }
                        }                        
                    }
                    
                }
                // True also when the list is empty or the config file is missing, because then no
                // work is done and nothing throws.
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        public bool fnUpdateSettings_GHS(bool bReplaceValues, bool bAddKeys, bool bDeleteKeys)
        {
            try
            {
                // Settings are aligned between the live config and a copy with the suffix _update.
                string destinationXmlPath = "C:\\Program Files (x86)\\Quatefen Limited\\Quatefen Hybrid Service\\QuatefenHybridService.exe.config";
                string sourceXmlPath = Path.Combine(applicationConfiguration.strInstallersPath, "QuatefenHybridService.exe.config.temp");

                // The .temp file exists only if fnDeleteGHSFiles saved it before a reinstall.
                if (System.IO.File.Exists(sourceXmlPath))
                {
                    if (File.Exists(destinationXmlPath))
                    {
                        // The newly installed config is moved aside to the _update name; if a file
                        // with that name already exists, File.Move throws and the method returns
                        // false.
                        File.Move(destinationXmlPath, string.Format("{0}_update", destinationXmlPath));
                    }
                    // The saved config from before the reinstall becomes the live file again, and
                    // the .temp copy is then removed so it is not used twice.
                    File.Copy(sourceXmlPath, destinationXmlPath);
                    File.Delete(sourceXmlPath);
                }

                // The flags are passed in the order add, replace, delete, which differs from this
                // method's own parameter order.
                GMultipleXmlWorker multipleXmlWorker = new GMultipleXmlWorker(destinationXmlPath, string.Format("{0}_update", destinationXmlPath), bAddKeys, bReplaceValues, bDeleteKeys);
                // The result of the alignment is returned directly; it still runs when no .temp
                // file was found, using whatever files are at the two paths.
                return multipleXmlWorker.fnAlignDocuments();
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        public bool fnUpdateSettings_GDSS(bool bReplaceValues, bool bAddKeys, bool bDeleteKeys)
        {
            try
            {
                string destinationXmlPath = "C:\\Program Files (x86)\\Quatefen Limited\\QuatefenDigitalSignServiceHybrid\\SecureSignService.exe.config";
                // Uses the GDSS .temp config that fnDeleteGDSSFiles writes.
                string sourceXmlPath = Path.Combine(applicationConfiguration.strInstallersPath, "SecureSignService.exe.config.temp");

                if (System.IO.File.Exists(sourceXmlPath))
                {
                    if (File.Exists(destinationXmlPath))
                    {
                        // Same swap as for GHS: the fresh config goes to _update and the saved
                        // config is restored to the live path.
                        File.Move(destinationXmlPath, string.Format("{0}_update", destinationXmlPath));
                    }
                    File.Copy(sourceXmlPath, destinationXmlPath);
                    File.Delete(sourceXmlPath);
                }

                GMultipleXmlWorker multipleXmlWorker = new GMultipleXmlWorker(destinationXmlPath, string.Format("{0}_update", destinationXmlPath), bAddKeys, bReplaceValues, bDeleteKeys);
                // Returns whatever fnAlignDocuments reports, so a failure to align is shown as
                // false.
                return multipleXmlWorker.fnAlignDocuments();
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }
        #endregion


        #region Private Methods

        private bool isGivenServiceInstalled(string strServiceName)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Checking if Service {0} is installed.", strServiceName));
                bool result = false;
                // Compares exact names against the list of installed services; List.Contains
                // matches case-sensitively.
                List<string> listOfServicesInstalled = GApplianceUtil.fnGetListOfInstalledServices();
                // An unrecognised name matches no case and leaves the result false.
                switch (strServiceName)
                {
                    case strGHSName:
                        result = listOfServicesInstalled.Contains(strGHSName);
                        break;
                    case strGDSSName:
                        result = listOfServicesInstalled.Contains(strGDSSName);
                        break;
                }

                LogHelper.fnLogInfo(string.Format("Service {0} Installation Check Result - {1}.", strServiceName, result));
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        public string fnGetVersionOfService(string strServiceName)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Trying to Fetch version of Service {0}.", strServiceName));
                // Only registered services are looked up; others get "Not Installed." without
                // reading the registry.
                if (isGivenServiceInstalled(strServiceName))
                {
                    string keyPath = string.Empty;
                    string strServiceExePath = string.Empty;

                    switch (strServiceName)
                    {
                        case strGHSName:
                            // The service's registry key under HKLM holds the ImagePath value,
                            // which is the command the service control manager runs.
                            keyPath = string.Format(@"System\CurrentControlSet\Services\{0}\", strGHSName);
                            break;
                        case strGDSSName:
                            keyPath = string.Format(@"System\CurrentControlSet\Services\{0}\", strGDSSName);
                            break;
                    }

                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
                    {
                        // If the key cannot be opened, key is null, the call throws, and the
                        // method returns null from the catch.
                        Object objImagePath = key.GetValue("ImagePath");
                        if (objImagePath != null)
                        {
                            strServiceExePath = objImagePath.ToString();
                        }
                    }

                    if (strServiceExePath.Contains("\""))
                    {
                        // A quoted ImagePath such as "\"C:\\dir\\svc.exe\"" becomes
                        // C:\dir\svc.exe, so it can be passed as a file path.
                        strServiceExePath = strServiceExePath.Replace("\"", "");
                    }

                    if (String.IsNullOrEmpty(strServiceExePath))
                    {
                        // A registered service with no ImagePath value is reported the same way as
                        // one that is not installed.
                        return "Not Installed.";
                    }
                    else
                    {
                        FileVersionInfo installedAppProductVersion = FileVersionInfo.GetVersionInfo(strServiceExePath);
                        // Returns the file version resource of the executable, which can differ
                        // from its product version.
                        return installedAppProductVersion.FileVersion;
                    }
                }
                else
                {
                    return "Not Installed.";
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                // Null, unlike "Not Installed.", means the lookup failed with an exception.
                return null;
            }
        }

        private bool fnDownloadGivenService(string strServiceName, DownloadProgressChangedEventHandler downloadProgressChangedEventHandler, AsyncCompletedEventHandler asyncCompletedEventHandler, string strVersionToInstall = "")
        {
            try
            {
                string strDownloadPath = string.Empty;
                switch (strServiceName)
                {
                    case strGHSName:
                        if (string.IsNullOrEmpty(strVersionToInstall))
                        {
                            // Versions are compared as System.Version, so "1.10.0" ranks above
                            // "1.9.0" even though it sorts lower as text.
                            strDownloadPath = DownloadPaths.GetInstance().ghsVersions.OrderByDescending(v => new System.Version(v.strVersion)).FirstOrDefault().strUrl;
                        }
                        else
                        {
                            try
                            {
                                // First throws when no entry has exactly this version string, and
                                // the catch below falls back to the highest version.
                                strDownloadPath = DownloadPaths.GetInstance().ghsVersions.Where(v => v.strVersion.Equals(strVersionToInstall)).First().strUrl;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                                strDownloadPath = DownloadPaths.GetInstance().ghsVersions.OrderByDescending(v => new System.Version(v.strVersion)).FirstOrDefault().strUrl;
                            }
                        }
                        // The zip name is the last URL segment; for example, a path ending in
                        // "/pkg-2.0.zip" gives "pkg-2.0.zip", which later steps use.
                        strGHSZipName = strDownloadPath.Split('/').Last();
                        break;
                    case strGDSSName:
                        if (string.IsNullOrEmpty(strVersionToInstall))
                        {
                            // An empty version list makes FirstOrDefault return null, so reading
                            // strUrl throws and the method returns false.
                            strDownloadPath = DownloadPaths.GetInstance().gdssVersions.OrderByDescending(v => new System.Version(v.strVersion)).FirstOrDefault().strUrl;
                        }
                        else
                        {
                            try
                            {
                                strDownloadPath = DownloadPaths.GetInstance().gdssVersions.Where(v => v.strVersion.Equals(strVersionToInstall)).First().strUrl;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                                strDownloadPath = DownloadPaths.GetInstance().gdssVersions.OrderByDescending(v => new System.Version(v.strVersion)).FirstOrDefault().strUrl;
                            }
                        }
                        // Overwrites any earlier GDSS zip name, so only the most recent download
                        // is tracked.
                        strGDSSZipName = strDownloadPath.Split('/').Last();
                        break;
                }

                // A name matching neither case leaves strDownloadPath empty, and the download call
                // below receives that empty path.
                LogHelper.fnLogInfo(string.Format("Downloading {0} from {1}.", strServiceName, strDownloadPath));

                //Start Downloading
                GNetworking.fnDownloadFromRemotePath_Async(strDownloadPath, ApplicationConfiguration.GetInstance().strInstallersPath + strDownloadPath.Split('/').Last()
                     , downloadProgressChangedEventHandler, asyncCompletedEventHandler);
                // Returns true once the download has started; errors during the transfer arrive
                // only through asyncCompletedEventHandler.
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        private bool fnUnzipDownloadedService(string strFileName)
        {
            try
            {
                // Extracts into the installers folder itself, so the archive's top folder appears
                // next to the zip.
                string strUnzipFrom = System.IO.Path.Combine(ApplicationConfiguration.GetInstance().strInstallersPath, strFileName);
                string strUnzipTo = ApplicationConfiguration.GetInstance().strInstallersPath;

                string strZipPassword = string.Empty;
                // The archive password is decrypted at run time from a stored value and never
                // appears in plain text here.
                SymmIOS.Decrypt("<ENCRYPTED_ZIP_PASSWORD>", KSecure.Constants.IOSEXCHANGE, out strZipPassword);

                LogHelper.fnLogInfo(string.Format("Unzipping {0} to {1}.", strUnzipFrom, strUnzipTo));
                using (Ionic.Zip.ZipFile zipFile = Ionic.Zip.ZipFile.Read(strUnzipFrom))
                {
                    zipFile.Password = strZipPassword;
                    // Existing files with the same names are overwritten without prompting, so
                    // extracting again replaces earlier contents.
                    zipFile.ExtractAll(strUnzipTo, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                }

                //Added to give extra time to unzip
                Thread.Sleep(12000);
                // Reached only after the twelve-second pause, so each successful call takes at
                // least that long.
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        private bool fnMoveDownloadedService(string strServiceName, string strFileName)
        {
            try
            {
                if (!Directory.Exists("C:\\Program Files (x86)\\Quatefen Limited"))
                {
                    // The parent vendor folder is created when missing, because Directory.Move
                    // needs the target's parent to exist.
                    Directory.CreateDirectory("C:\\Program Files (x86)\\Quatefen Limited");
                }

                // The extracted folder name is the zip name without ".zip", cut at the first
                // hyphen; for example, "abc-1.0.zip" gives "abc".
                string strFolderToMove = System.IO.Path.Combine(ApplicationConfiguration.GetInstance().strInstallersPath, strFileName.Replace(".zip", "").Split('-').First());

                string strMoveTo = string.Empty;
                if (Directory.Exists(strFolderToMove))
                {
                    // This rename is applied after the existence check above, so only the source
                    // path passed to Directory.Move changes.
                    if (strFolderToMove.Contains(strGHSName))
                    {
                        strFolderToMove = strFolderToMove.Replace(strGHSName, "QuatefenHybridService");
                    }
                    // A name matching neither case leaves strMoveTo empty, and the move below
                    // throws, giving false.
                    switch (strServiceName)
                    {
                        case strGHSName:
                            strMoveTo = "C:\\Program Files (x86)\\Quatefen Limited\\Quatefen Hybrid Service\\";
                            break;
                        case strGDSSName:
                            strMoveTo = "C:\\Program Files (x86)\\Quatefen Limited\\QuatefenDigitalSignServiceHybrid\\";
                            break;
                    }

                    LogHelper.fnLogInfo(string.Format("Moving from {0} to {1}.", strFolderToMove, strMoveTo));
                    if (System.IO.Directory.Exists(strMoveTo))
                    {
                        // The old install folder and all its contents are deleted first, because
                        // Directory.Move fails if the target already exists.
                        System.IO.Directory.Delete(strMoveTo, true);
                    }
                    // Moving within one volume renames the folder rather than copying it, so the
                    // extracted folder disappears from the installers folder.
                    System.IO.Directory.Move(strFolderToMove, strMoveTo);
                }
                else
                {
                    // Raised so that a missing extracted folder is logged and the method returns
                    // false.
                    throw new Exception("Couldn't find unzipped directory.");
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        private bool fnInstallGivenService(string strServiceName)
        {
            try
            {
                string strInstallFrom = string.Empty;
                bool bToBeInstalled = false;
                switch (strServiceName)
                {
                    case strGHSName:
                        strInstallFrom = @"C:\Program Files (x86)\Quatefen Limited\Quatefen Hybrid Service\QuatefenHybridService.exe";
                        // Install proceeds only when the service is not registered yet and its
                        // executable is present.
                        bToBeInstalled = !isGHSInstalled() ? File.Exists(strInstallFrom) : false;
                        break;
                    case strGDSSName:
                        strInstallFrom = @"C:\Program Files (x86)\Quatefen Limited\QuatefenDigitalSignServiceHybrid\SecureSignService.exe";
                        bToBeInstalled = !isGDSSInstalled() ? File.Exists(strInstallFrom) : false;
                        break;
                }

                if (bToBeInstalled)
                {
                    LogHelper.fnLogInfo(string.Format("Installing {0} from {1}.", strServiceName, strInstallFrom));
                    // For example this runs: cmd /C SC CREATE "name" binPath="path" start="auto",
                    // registering the service to start automatically.
                    string strOutputForProcessInstallService = GApplianceUtil.fnRunProcess("cmd", string.Format("/C SC CREATE \"{0}\" binPath=\"{1}\" start=\"auto\"", strServiceName, strInstallFrom), ".\\");
                    // Success is judged by scanning the command output for the words error or
                    // exception in three letter cases; no exit code is checked.
                    if (!strOutputForProcessInstallService.Contains("Error") && !strOutputForProcessInstallService.Contains("ERROR") && !strOutputForProcessInstallService.Contains("error")
                    && !strOutputForProcessInstallService.Contains("Exception") && !strOutputForProcessInstallService.Contains("EXCEPTION") && !strOutputForProcessInstallService.Contains("exception"))
                        return true;
                    else
                        throw new Exception(strOutputForProcessInstallService);

                }
                else if (isGivenServiceInstalled(strServiceName))
                {
                    LogHelper.fnLogInfo(string.Format("Installing Service {0} - Already exists.", strServiceName));
                    return true;
                }
                else
                {
                    // Reached when the service is not registered and its executable is missing.
                    throw new Exception(string.Format("Couldn't find {0}.", strInstallFrom));
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        private bool fnDeleteFilesGivenService(string strServiceName)
        {
            try
            {
                // Each case appends the service's folder name to this base path.
                string strServiceLocation = "C:\\Program Files (x86)\\Quatefen Limited\\";
                string strSourceConfigFilePath = string.Empty;
                string strTempConfigFilePath = string.Empty;
                switch (strServiceName)
                {
                    case strGHSName:
                        // The GHS folder name is the service name itself.
                        strServiceLocation += strGHSName;
                        strSourceConfigFilePath = Path.Combine(strServiceLocation, "QuatefenHybridService.exe.config");
                        strTempConfigFilePath = Path.Combine(applicationConfiguration.strInstallersPath, "QuatefenHybridService.exe.config.temp");
                        break;
                    case strGDSSName:
                        strServiceLocation += "QuatefenDigitalSignServiceHybrid";
                        strSourceConfigFilePath = Path.Combine(strServiceLocation, "SecureSignService.exe.config");
                        strTempConfigFilePath = Path.Combine(applicationConfiguration.strInstallersPath, "SecureSignService.exe.config.temp");
                        break;
                }

                LogHelper.fnLogInfo(string.Format("Deleting files for Service - {0} from Location - {1}.", strServiceName, strServiceLocation));
                if (Directory.Exists(strServiceLocation))
                {
                    // The live config is saved to the installers folder before the folder is
                    // deleted, so fnUpdateSettings can restore it after reinstalling.
                    if (File.Exists(strSourceConfigFilePath))
                    {
                        if (File.Exists(strTempConfigFilePath))
                        {
                            File.Delete(strTempConfigFilePath);
                        }
                        // Copies with overwrite allowed, so any earlier .temp file is replaced
                        // with the current config.
                        File.Copy(strSourceConfigFilePath, strTempConfigFilePath, true);
                    }
                    // Deletes recursively; a file that is locked, for example by a running
                    // service, throws and the method returns false.
                    Directory.Delete(strServiceLocation, true);
                }
                // Also true when the folder did not exist, so calling this twice is harmless.
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        private bool fnUninstallGivenService(string strServiceName)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Uninstalling Service {0}.", strServiceName));
                // Any name containing "Hybrid" is mapped to the GHS service name before stopping
                // and deleting.
                if (strServiceName.Contains("Hybrid"))
                {
                    strServiceName = strGHSName;
                }
                // Stops the service first so that SC DELETE can take effect; the stop result is
                // not checked.
                fnStopGivenService(strServiceName);
                // Runs cmd /C SC DELETE "name" and captures its text output.
                string strOutputOfUninstall = GApplianceUtil.fnRunProcess("cmd", string.Format("/C SC DELETE \"{0}\"", strServiceName), ".\\");
                // Success means the output contains none of the listed error or exception words.
                if (!strOutputOfUninstall.Contains("Error") && !strOutputOfUninstall.Contains("error") && !strOutputOfUninstall.Contains("Exception") && !strOutputOfUninstall.Contains("exception"))
                {
                    return true;
                }
                else
                {
                    // The sc output is logged as information along with the message, so the reason
                    // for the failure can be seen in the logs.
                    LogHelper.fnLogInfo(string.Format("Error While uninstalling Service {0}.", strServiceName), strOutputOfUninstall);
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        private bool fnVerifyService(string strServiceName)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Verifying Files of Service {0}.", strServiceName));
                // Stays null for an unrecognised name, which makes the method return true without
                // checking anything.
                List<string> filesToVerify = null;
                string installDir = string.Empty;
                switch (strServiceName)
                {
                    case strGHSName:
                        installDir = "C:\\Program Files (x86)\\Quatefen Limited\\Quatefen Hybrid Service\\";
                        // Each model supplies the file names expected under its install folder.
                        filesToVerify = new QuatefenHybridService("").listOfFiles;
                        break;
                    case strGDSSName:
                        installDir = "C:\\Program Files (x86)\\Quatefen Limited\\QuatefenDigitalSignServiceHybrid\\";
                        filesToVerify = new QuatefenDigitalSignService(null).listOfFiles;
                        break;
                }

                if (filesToVerify != null && filesToVerify.Count > 0)
                {
                    #region Verifying Existance of Files.
                    foreach (string strFile in filesToVerify)
                    {
                        // Names are combined with the install folder, so they may include
                        // subfolders relative to it.
                        if (!File.Exists(System.IO.Path.Combine(installDir, strFile)))
                        {
                            // Stops at the first missing file.
                            return false;
                        }
                    }
                    #endregion
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        private ServiceControllerStatus fnGetStatusOfService(string strServiceName)
        {
            LogHelper.fnLogInfo(string.Format("Getting status of Service with Service Name - {0}.", strServiceName));
            // The ServiceController is disposed after the status is read; an unknown service
            // throws from the Status getter.
            using (ServiceController serviceController = new ServiceController(strServiceName))
            {
                return serviceController.Status;
            }
        }

        private bool fnStartGivenService(string strServiceName)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Starting Service with Service Name - {0}.", strServiceName));
                using (ServiceController serviceController = new ServiceController(strServiceName))
                {
                    // Ten seconds is the limit for reaching Running; WaitForStatus throws a
                    // timeout exception, which the catch turns into false.
                    TimeSpan timeout = TimeSpan.FromMilliseconds(10000);
                    // Any status other than Running, including StartPending, leads to a Start
                    // call.
                    if (serviceController.Status != ServiceControllerStatus.Running)
                    {
                        serviceController.Start();
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        private bool fnStopGivenService(string strServiceName)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Stopping Service with Service Name - {0}.", strServiceName));
                using (ServiceController serviceController = new ServiceController(strServiceName))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(10000);
                    // Only a Running service is stopped; services in other states, including
                    // StopPending, are left alone and true is returned.
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        serviceController.Stop();
                        // Waits for Stopped so that callers such as uninstall act only after the
                        // service has halted, or get false after ten seconds.
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        private bool fnRestartGivenService(string strServiceName)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Restarting Service with Service Name - {0}.", strServiceName));
                using (ServiceController serviceController = new ServiceController(strServiceName))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(10000);
                    // Both waits must succeed within ten seconds each, so a restart can take up to
                    // about twenty seconds before it fails.
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        serviceController.Stop();
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                        serviceController.Start();
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        private bool fnIsGivenServiceUpdateable(string strServiceName, out string strCurrentVersion, out string strUpdateVersion)
        {
            // Both out values start empty so they are defined on every return path, including the
            // catch.
            strCurrentVersion = string.Empty;
            strUpdateVersion = string.Empty;
            try
            {
                LogHelper.fnLogInfo(string.Format("Checking if '{0}' has an available update or not.", strServiceName));

                string strPathForVersionCheck = string.Empty;
                Models.Version latestUpdateAvailable = null;
                bool isUpdateable = false;
                switch (strServiceName)
                {
                    case strGHSName:
                        strPathForVersionCheck = "C:\\Program Files (x86)\\Quatefen Limited\\Quatefen Hybrid Service\\QuatefenHybridService.exe";
                        // Takes the highest listed version, ordered numerically through
                        // System.Version.
                        latestUpdateAvailable = DownloadPaths.GetInstance().ghsVersions.OrderByDescending(v => new System.Version(v.strVersion)).FirstOrDefault();
                        break;
                    case strGDSSName:
                        strPathForVersionCheck = "C:\\Program Files (x86)\\Quatefen Limited\\QuatefenDigitalSignServiceHybrid\\SecureSignService.exe";
                        latestUpdateAvailable = DownloadPaths.GetInstance().gdssVersions.OrderByDescending(v => new System.Version(v.strVersion)).FirstOrDefault();
                        break;
                }

                // An unrecognised name or an empty version list skips the comparison and returns
                // false.
                if (!string.IsNullOrEmpty(strPathForVersionCheck) && latestUpdateAvailable != null)
                {
                    System.Version versionFromVersionFile = new System.Version(latestUpdateAvailable.strVersion);
                    // A missing executable throws FileNotFoundException here, so an uninstalled
                    // service reports false.
                    FileVersionInfo installedAppProductVersion = FileVersionInfo.GetVersionInfo(strPathForVersionCheck);
                    // Throws if the file has no parsable version, for example an empty
                    // FileVersion, and the method then returns false.
                    System.Version versionOfInstalledApp = new System.Version(installedAppProductVersion.FileVersion);

                    // For example, 2.1.0 listed against 2.0.5 installed gives true; equal versions
                    // give false.
                    isUpdateable = versionFromVersionFile > versionOfInstalledApp;

                    strCurrentVersion = installedAppProductVersion.FileVersion;
                    // The out values are filled whenever the comparison runs, so callers see both
                    // versions even when no update is available.
                    strUpdateVersion = latestUpdateAvailable.strVersion;
                }

                return isUpdateable;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }
        #endregion
    }
}
