/*
 * Installs, configures and runs a local MongoDB 4.0 server on Windows through one lazily created
 * MongoManager, whose only state is a set of install, registry and zip paths fixed at
 * construction. Setup runs as a chain: the zip is downloaded to the installers folder, extracted
 * to a staging folder named after it, checked against the file list in MongoDB_Binaries.txt, then
 * moved under Program Files, where isMongoServerInstalled later checks the same list. A MongoInput
 * is turned into a MongoConfig, written as a YAML .cfg near the data directory and handed to
 * mongod.exe --install. The service is then driven through ServiceController, a first user is
 * created through the MongoDB driver, and connection settings are copied into other applications'
 * XML config files. Most methods catch every exception, log it and return false, null or an empty
 * string instead of throwing.
 */
using RenneNo.Core.Common;
using RenneNo.Core.Logging;
using RenneNo.Core.Models;
using KSecure;
using Microsoft.Win32;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Xml;
using YamlDotNet.Serialization;

namespace RenneNo.Core.Appliance
{
    /// <summary>
    /// All state lives in four path fields set by the constructor, so the instance carries nothing
    /// between calls. Callers pass service names, ports and MongoInput values each time, and each
    /// method derives what it needs from them.
    /// </summary>
    public class MongoManager
    {
        #region ::Member Variables::
        /// <summary>
        /// With its default thread-safety mode, Lazy&lt;T&gt; runs the private constructor at most
        /// once, on the first GetInstance call, even when threads race. An exception from the
        /// factory is cached and rethrown on every later GetInstance call.
        /// </summary>
        private static readonly Lazy<MongoManager> mongoManager = new Lazy<MongoManager>(() => { return new MongoManager(); });
        /// <summary>
        /// Root of the server binaries; it ends in a backslash. isMongoServerInstalled,
        /// fnMoveUnzippedFiles and fnInstallMongoAsService all resolve paths beneath it, and
        /// fnDeleteMongoFiles removes the folder two levels above it.
        /// </summary>
        private readonly string strMongoLocalDirectory;
        /// <summary>
        /// The mongod.exe under bin whose file version fnGetMongoVersion reports.
        /// </summary>
        private readonly string strMongoDPath;
        /// <summary>
        /// Key under HKLM in the 64-bit view that fnMakeRegistryEntry creates or fills.
        /// fnDeleteRegistryEntry removes the tree two segments above it.
        /// </summary>
        private string strMongoRegistryPath;
        /// <summary>
        /// Local target of the download. With ".zip" removed, the same path is the staging folder
        /// for extraction, verification and the move.
        /// </summary>
        private string strMongoZipPath;
        #endregion

        #region ::Constructors::

        private MongoManager()
        {
            this.strMongoLocalDirectory = @"C:\Program Files\MongoDB\Server\4.0\";
            this.strMongoDPath = Path.Combine(strMongoLocalDirectory, "bin", "mongod.exe");
            this.strMongoRegistryPath = @"SOFTWARE\MongoDB\Server\4.0";
            // The zip file name is the URL's last '/'-separated segment, so a URL ending in
            // /mongo.zip gives <installers path>\mongo.zip. ApplicationConfiguration and
            // DownloadPaths must already be usable at the first GetInstance call, because this
            // runs once inside the Lazy factory.
            this.strMongoZipPath = Path.Combine(ApplicationConfiguration.GetInstance().strInstallersPath, DownloadPaths.GetInstance().strMongoUrl.Split(new char[] { '/' }).Last());
        }

        #endregion

        #region ::Public Functions::

        public static MongoManager GetInstance()
        {
            return mongoManager.Value;
        }

        /// <summary>
        /// Request to get the version of MongoD Binary.
        /// </summary>
        /// <returns>String respresentation of MongoDVersion.</returns>
        public string fnGetMongoVersion()
        {
            // Reports the FileVersion from mongod.exe's version resource only when every listed
            // binary exists and mongod.exe itself exists. Either check failing gives the fixed
            // text "MongoDB not installed.", while an exception gives an empty string, so callers
            // can tell the two outcomes apart.
            try
            {
                LogHelper.fnLogInfo(string.Format("Getting Version of MongoDB by getting version of File at {0}.", strMongoDPath));
                if (isMongoServerInstalled())
                {
                    if (File.Exists(strMongoDPath))
                        return FileVersionInfo.GetVersionInfo(strMongoDPath).FileVersion;
                    else
                        return "MongoDB not installed.";
                }
                else
                {
                    return "MongoDB not installed.";
                }
                    
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return string.Empty;
            }
        }


        /// <summary>
        /// Get the name of the Mongo Service registered on the machine.
        /// </summary>
        /// <returns>Mongo Service name it is registered as on the system.</returns>
        public string fnGetNameOfMongoService()
        {
            // Picks the first service whose name contains "MongoDB", in the order
            // fnGetListOfInstalledServices returns them. String.Contains is an ordinal,
            // case-sensitive match, so "mongodb" would not count. No match, or any exception,
            // yields an empty string, never null.
            try
            {
                LogHelper.fnLogInfo("Getting name of MongoDB Service installed on the current machine.");
                List<string> listOfServices = GApplianceUtil.fnGetListOfInstalledServices();
                string strMongoServiceName = string.Empty;
                List<string> listOfMongoServices = listOfServices.Where((s) => s.Contains("MongoDB")).ToList();
                if (listOfMongoServices.Count >= 1)
                    strMongoServiceName = listOfMongoServices.First();
                if (string.IsNullOrEmpty(strMongoServiceName))
                {
                    LogHelper.fnLogInfo("No suitable MongoDB Service found on Machine.");
                }
                else
                {
                    LogHelper.fnLogInfo("Returning MongoDB Service found on machine - " + strMongoServiceName);
                }
                return strMongoServiceName;
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the display name of the MongoDB Service
        /// </summary>
        public string fnGetDisplayNameOfMongoService(string strMongoServiceName)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Getting Display Name of MongoDB Service installed on the current machine with name - {0}.", strMongoServiceName));
                // Creating the ServiceController does not touch the service. Reading DisplayName
                // does, so an unknown or empty name throws inside the try and the method returns
                // null, unlike the empty string from fnGetNameOfMongoService.
                using (ServiceController sc = new ServiceController(strMongoServiceName))
                {
                    return sc.DisplayName;
                }
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return null;
            }
        }

        /// <summary>
        /// Gets the Binary Path of the MongoDB Exe.
        /// </summary>
        /// <param name="strMongoServiceName">Service Name of Mongo Service.</param>
        /// <returns>Path where mongod.exe is located.</returns>
        public string fnGetBinPathOfMongoService(string strMongoServiceName)
        {
            // Present in - @"System\CurrentControlSet\Services\MongoDB"
            try
            {
                LogHelper.fnLogInfo(string.Format("Getting Bin Path of MongoDB Service installed on the current machine with name - {0}.", strMongoServiceName));
                // The service's registry key holds ImagePath, the command line the service manager
                // runs for it.
                string strServicePath = string.Format(@"System\CurrentControlSet\Services\{0}\", strMongoServiceName);
                string strImagePath = string.Empty;
                // OpenSubKey returns null when no such service key exists. key.GetValue then
                // throws and the catch returns null.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(strServicePath))
                {
                    var keyValue = key.GetValue("ImagePath");
                    if (keyValue != null)
                        strImagePath = keyValue.ToString();
                }
                // Keeps only the executable part of the command line. "\"C:\X\bin\mongod.exe\"
                // --config \"C:\Y.cfg\" --service" splits to "\"C:\X\bin\mongod.exe\" ", which
                // Trim and the two Removes below reduce to C:\X\bin\mongod.exe. An empty ImagePath
                // leaves no entries, so [0] throws and null is returned.
                strImagePath = strImagePath.Split(new string[] { "--config" }, StringSplitOptions.RemoveEmptyEntries)[0];
                strImagePath = strImagePath.Trim();
                // The two Removes drop the first and last character, which the code expects to be
                // the quotes around the executable path. The result is the full mongod.exe file
                // path, not its folder.
                strImagePath = strImagePath.Remove(0, 1);
                strImagePath = strImagePath.Remove(strImagePath.Length - 1, 1);
                return strImagePath;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return null;
            }
        }

        /// <summary>
        /// This function checks if mongod.exe exists or not.
        /// </summary>
        /// <returns>True or false.</returns>
        public bool isMongoServerInstalled()
        {
            try
            {
                // Installation is judged by file presence alone. Each name in the JSON list read
                // from MongoDB_Binaries.txt is resolved under strMongoLocalDirectory, and the
                // first missing one makes the result false. An empty list gives true, and a
                // failure reading the list is caught and gives false.
                LogHelper.fnLogInfo(string.Format("Checking if MongoDB installation exists by checking files at {0}.", strMongoLocalDirectory));
                List<string> listOfFiles = GApplianceUtil.fnDeserialiseListStringJson("MongoDB_Binaries.txt");
                foreach (string strFileName in listOfFiles)
                {
                    if (!File.Exists(Path.Combine(strMongoLocalDirectory, strFileName)))
                    {
                        LogHelper.fnLogInfo(string.Format("Mongo Installation not found. File '{0} missing.", strFileName));
                        return false;
                    }
                }
                LogHelper.fnLogInfo("Mongo Installation found.");
                return true;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// This function downloads the MongoDB.zip to program data location.
        /// </summary>
        public bool fnDownloadMongoRemote(DownloadProgressChangedEventHandler downloadProgressChangedEventHandler, AsyncCompletedEventHandler asyncCompletedEventHandler)
        {
            try
            {
                string strMongoURI = DownloadPaths.GetInstance().strMongoUrl;
                LogHelper.fnLogInfo(string.Format("Donwloading MongoDB from Remote URL {0}.", strMongoURI));

                // Nothing is downloaded when the server is already installed or the zip already
                // sits at strMongoZipPath. True is returned in all three cases, so it means only
                // that starting or skipping the download raised no exception, not that the zip
                // exists. The passed handlers are handed to GNetworking for progress and
                // completion.
                if (!isMongoServerInstalled())
                {
                    if (!(isZipDownloaded()))
                    {
                        GNetworking.fnDownloadFromRemotePath_Async(strMongoURI, strMongoZipPath, downloadProgressChangedEventHandler, asyncCompletedEventHandler);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// Writes the Edition string value under strMongoRegistryPath in the 64-bit registry view,
        /// so a 32-bit process reaches the same key a 64-bit one would, not a WOW6432Node copy. An
        /// existing Edition value is left unchanged, and a missing key is created with the value.
        /// Writing under HKLM needs administrative rights; without them the call throws and false
        /// is returned.
        /// </summary>
        public bool fnMakeRegistryEntry()
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Making registry entry of MongoDB to {0}.", strMongoRegistryPath));

                string strEditionName = "Edition";
                string strEditionValue = "MongoDB 4.0 2008R2Plus SSL (64 bit)";
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey key = baseKey.OpenSubKey(strMongoRegistryPath, true)) // Null is old value
                    {
                        if (key != null) //Exists
                        {
                            if (key.GetValue(strEditionName) == null)
                            {
                                key.SetValue(strEditionName, strEditionValue, RegistryValueKind.String);
                            }
                        }
                        else //Not Exist
                        {
                            using (RegistryKey key2 = baseKey.CreateSubKey(strMongoRegistryPath, true))
                            {
                                key2.SetValue(strEditionName, strEditionValue, RegistryValueKind.String);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// Checks existence only. Size and content are not looked at, so the unpacked files are
        /// first confirmed in fnVerifyUnzippedFiles.
        /// </summary>
        public bool isZipDownloaded()
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Checking if MongoDB Zip is downloaded at {0}.", strMongoZipPath));
                return File.Exists(strMongoZipPath);
            }
            catch(Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// Extracts the zip into a staging folder beside it named without ".zip", so …\mongo.zip
        /// unpacks into …\mongo. Returns false when no zip is present.
        /// </summary>
        public bool fnUnzip()
        {
            try
            {
                if (isZipDownloaded())
                {
                    // String.Replace removes every ".zip" in the whole path, not only the
                    // extension. fnVerifyUnzippedFiles and fnMoveUnzippedFiles repeat the same
                    // expression, so all three agree on the folder.
                    string strZipExtractPath = strMongoZipPath.Replace(".zip", string.Empty);
                    if (Directory.Exists(strZipExtractPath))
                    {
                        // ZipFile.ExtractToDirectory throws when a file it would write already
                        // exists, so any earlier staging folder is removed before extracting.
                        Directory.Delete(strZipExtractPath, true);
                    }
                    ZipFile.ExtractToDirectory(strMongoZipPath, strZipExtractPath);
                    return true;
                }
                return false;
            }
            catch(Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// Checks the same file list as isMongoServerInstalled, but against the staging folder.
        /// Passing here means the later move carries those relative paths into
        /// strMongoLocalDirectory. Only presence is checked, and an empty list passes.
        /// </summary>
        public bool fnVerifyUnzippedFiles()
        {
            try
            {
                LogHelper.fnLogInfo("Verifying Unzipped MongoDB Files.");
                List<string> listOfMongoFiles = GApplianceUtil.fnDeserialiseListStringJson("MongoDB_Binaries.txt");
                string strMongoStagingDirectoryPath = strMongoZipPath.Replace(".zip", string.Empty);
                foreach (string strMongoFileName in listOfMongoFiles)
                {
                    if(!File.Exists(Path.Combine(strMongoStagingDirectoryPath, strMongoFileName)))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch(Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        public bool fnMoveUnzippedFiles()
        {
            try
            {
                // Where unzipped files lie
                string strMongoStagingDirectoryPath = strMongoZipPath.Replace(".zip", string.Empty);

                // Root of installation
                string strRootDirectory = @"C:\Program Files\MongoDB\Server\";

                // Must run after fnUnzip, because the staging folder is the source of the move.
                LogHelper.fnLogInfo(string.Format("Moving MongoDB Files from {0} to {1}.", strMongoStagingDirectoryPath, strMongoLocalDirectory));
                // Delete Previous Installation if any.
                if (Directory.Exists(strMongoLocalDirectory))
                {
                    // Directory.Move throws when the destination exists, so the old install folder
                    // is removed first. This delete throws while files in it are locked, for
                    // example by a running service, and the method then returns false.
                    Directory.Delete(strMongoLocalDirectory, true);
                }

                // Directory.Move needs the destination's parent to exist. CreateDirectory does
                // nothing when it already does.
                Directory.CreateDirectory(strRootDirectory);
                // Move renames the staging folder into place, so it works only when staging and
                // Program Files are on the same volume. Afterwards the staging folder is gone, and
                // fnVerifyUnzippedFiles fails until fnUnzip runs again.
                Directory.Move(strMongoStagingDirectoryPath, strMongoLocalDirectory);

                return true;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// "Taken" means only that a directory already exists at the path; its contents are not
        /// examined. There is no try block, so a null mongoInput throws to the caller.
        /// </summary>
        public bool fnIsDataPathTaken(MongoInput mongoInput)
        {
            LogHelper.fnLogInfo(string.Format("Checking if the given Data directory path is taken - {0}", mongoInput.strDataDirectoryPath));
            return Directory.Exists(mongoInput.strDataDirectoryPath);
        }

        /// <summary>
        /// Same existence test, applied to the log directory.
        /// </summary>
        public bool fnIsLogPathTaken(MongoInput mongoInput)
        {
            LogHelper.fnLogInfo(string.Format("Checking if the given Logfile path is taken - {0}", mongoInput.strLogDirectoryPath));
            return Directory.Exists(mongoInput.strLogDirectoryPath);
        }

        /// <summary>
        /// Refuses to reuse a data directory: it returns false when the directory exists and true
        /// only when it was newly created. fnCreateLogPath has no such check.
        /// </summary>
        public bool fnCreateDataPath(MongoInput mongoInput)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Creating the Data directory at - {0}", mongoInput.strDataDirectoryPath));
                if (!fnIsDataPathTaken(mongoInput))
                {
                    Directory.CreateDirectory(mongoInput.strDataDirectoryPath);
                    return true;
                }
                return false;
            }
            catch(Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// CreateDirectory also creates missing parents and does nothing for an existing directory,
        /// so this returns true whether or not the log directory was already there.
        /// </summary>
        public bool fnCreateLogPath(MongoInput mongoInput)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Creating the Log Directory at - {0}", mongoInput.strLogDirectoryPath));
                Directory.CreateDirectory(mongoInput.strLogDirectoryPath);
                return true;
            }
            catch(Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// Copies the port and data path across and points the system log at a fixed file name. A
        /// log directory of D:\Logs gives D:\Logs\mongod.log with destination "file". The port
        /// stays the string it was given.
        /// </summary>
        public MongoConfig fnMongoInputToConfig(MongoInput mongoInput)
        {
            try
            {
                LogHelper.fnLogInfo("Converting MongoInput to MongoConfig.", mongoInput);
                MongoConfig mongoConfig = new MongoConfig();
                mongoConfig.net.port = mongoInput.strPortNumber;
                mongoConfig.storage.dbPath = mongoInput.strDataDirectoryPath;
                mongoConfig.systemLog.destination = "file";
                mongoConfig.systemLog.path = Path.Combine(mongoInput.strLogDirectoryPath, "mongod.log");
                LogHelper.fnLogInfo("Converted MongoInput to MongoConfig.", mongoConfig);
                return mongoConfig;
            }
            catch(Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return null;
            }
            
        }

        public string fnCreateCfgFile(MongoConfig mongoConfig, bool bAuthorization)
        {
            try
            {
                // Derives the .cfg location from dbPath. For C:\Mongo\Data\db the parent is
                // C:\Mongo\Data and the grandparent C:\Mongo, giving C:\Mongo\Data.cfg. A dbPath
                // such as C:\db has no grandparent, so GetParent returns null, the next line
                // throws and null is returned.
                DirectoryInfo dataDbFolder = System.IO.Directory.GetParent(mongoConfig.storage.dbPath);
                DirectoryInfo grandParent = System.IO.Directory.GetParent(dataDbFolder.FullName);
                string strCfgFilePath = Path.Combine(grandParent.FullName, string.Format(@"{0}.cfg", dataDbFolder.Name));
                // Created here because File.CreateText does not create missing folders.
                if (!Directory.Exists(grandParent.FullName))
                {
                    Directory.CreateDirectory(grandParent.FullName);
                }
                LogHelper.fnLogInfo(string.Format("Creating Configuration File at - {0}, with Authorization - {1}.", strCfgFilePath, bAuthorization), mongoConfig);
                if(bAuthorization)
                {
                    // Sets security on the caller's own MongoConfig object, so the change remains
                    // visible after the call. With bAuthorization false, any security already on
                    // the object is written as it is.
                    mongoConfig.security = new MongoConfig.Security() { authorization = "enabled" };
                }
                // YamlDotNet's default Serializer keeps member names unchanged, so MongoConfig's
                // lower-case members become mongod's YAML keys, such as net.port and
                // storage.dbPath.
                Serializer sr = new Serializer();
                // CreateText overwrites an existing file of the same name.
                using (TextWriter writer = File.CreateText(strCfgFilePath))
                {
                    sr.Serialize(writer, mongoConfig);
                }
                return strCfgFilePath;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return null;
            }
        }

        public bool fnInstallMongoAsService(string strPathToConfigurationFile, string strMongoServiceName, string strMongoServiceDisplayName)
        {
            try
            {
                string commandToRun = "cmd";
                // Builds cmd /C mongod.exe --config "<cfg>" --install --serviceName <name>
                // --serviceDisplayName "<display>". Spaces in the service name become underscores,
                // so "Mongo Main" is registered as Mongo_Main, and later calls that take a service
                // name must use that form. The display name keeps its spaces inside the quotes.
                string strArguments = string.Format(@"/C {0} --config ""{1}"" --install --serviceName {2} --serviceDisplayName ""{3}""", "mongod.exe", strPathToConfigurationFile, strMongoServiceName.Replace(" ", "_"), strMongoServiceDisplayName);
                string strMongoBinPath = Path.Combine(strMongoLocalDirectory, "bin");
                LogHelper.fnLogInfo(string.Format("Installing MongoDB Server as a Windows Service from - {0} with Service Name - {1} and Service Display Name - {2}.", Path.Combine(strMongoBinPath, "mongod.exe"), strMongoServiceName, strMongoServiceDisplayName));
                // The bare mongod.exe is found through the working directory, which is the bin
                // folder under strMongoLocalDirectory. fnMoveUnzippedFiles must therefore have
                // placed the binaries first, and the .cfg from fnCreateCfgFile supplies the path
                // argument.
                string strResult = GApplianceUtil.fnRunProcess(commandToRun, strArguments, strMongoBinPath);
                // Success is inferred from output text alone. Any occurrence of error, Error,
                // Exception or exception means failure; anything else, including empty output,
                // counts as installed.
                if ((strResult.Contains("error")) || (strResult.Contains("Error")) || (strResult.Contains("Exception")) || (strResult.Contains("exception")))
                {
                    LogHelper.fnLogInfo("MongoDB Service failed to install.", strResult);
                    return false;
                }
                else
                {
                    LogHelper.fnLogInfo("MongoDB Service successfully installed.");
                    return true;
                }
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        public bool fnStartMongoService(string strMongoServiceName)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Starting MongoDB Service with Service Name - {0}.", strMongoServiceName));
                using (ServiceController sc = new ServiceController(strMongoServiceName))
                {
                    // Start throws if the service is already running or does not exist.
                    // WaitForStatus throws a timeout exception if the service is not Running after
                    // 10000 ms. Both paths return false, and after a timeout the service may still
                    // finish starting.
                    TimeSpan timeout = TimeSpan.FromMilliseconds(10000);
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                return true;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        public bool fnStopMongoService(string strMongoServiceName)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Stopping MongoDB Service with Service Name - {0}.", strMongoServiceName));
                using (ServiceController sc = new ServiceController(strMongoServiceName))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(10000);
                    // Only a Running service is stopped. A stopped, paused or pending service is
                    // left as it is and the method still returns true.
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        public bool fnRestartMongoService(string strMongoServiceName)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Restarting MongoDB Service with Service Name - {0}.", strMongoServiceName));
                using (ServiceController sc = new ServiceController(strMongoServiceName))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(10000);
                    // Restarts only a Running service. A stopped service is not started and the
                    // method still returns true, so bringing a stopped server up is
                    // fnStartMongoService's job.
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                        // Each wait has its own 10-second limit, so a restart can take up to 20
                        // seconds before a timeout exception ends it with false.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// Reading Status throws InvalidOperationException for a service that does not exist. The
        /// nullable result turns that into null, so callers can tell "absent" from a real status.
        /// </summary>
        public ServiceControllerStatus? fnGetStatusOfMongoServer(string strMongoServiceName)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Returning Status of MongoDB Service with Service Name - {0}.", strMongoServiceName));
                using (ServiceController sc = new ServiceController(strMongoServiceName))
                {
                    return sc.Status;
                }
            }
            catch(Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return null;
            }
        }

        public MongoClient fnConnectToMongoClient(string strPortNumber)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Connecting to MongoDB Server at - 127.0.0.1:{0}", strPortNumber));
                // The driver's MongoClient does not connect in its constructor, so null comes only
                // from a connection string the driver rejects. An unreachable server surfaces at
                // the first command, as in fnAddSuperUserToMongo.
                return new MongoClient(string.Format("mongodb://127.0.0.1:{0}", strPortNumber));
            }
            catch(Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return null;
            }
        }

        public bool fnAddSuperUserToMongo(MongoInput mongoInput)
        {
            try
            {
                LogHelper.fnLogInfo("Adding user to MongoDB Database. See eventProperties for details.", mongoInput.ToString());
                // The stored password is passed through SymmIOS.Decrypt with
                // Constants.IOSEXCHANGE, the same key fnSaveConfigDataToFile uses with Encrypt.
                // Only the result is sent in the createUser command.
                SymmIOS.Decrypt(mongoInput.strPassword, Constants.IOSEXCHANGE, out string strPassword);
                // No credentials are supplied. On a server started with authorization enabled,
                // this works only while MongoDB's localhost exception applies, that is, before any
                // user exists.
                IMongoDatabase database = fnConnectToMongoClient(mongoInput.strPortNumber).GetDatabase(mongoInput.strDatabase);
                // The readWriteAnyDatabase, userAdminAnyDatabase and dbAdminAnyDatabase roles are
                // defined only in the admin database, so the command succeeds only when
                // strDatabase is "admin".
                BsonDocument command = new BsonDocument
                {
                    { "createUser", mongoInput.strUsername },
                    { "pwd", strPassword },
                    {
                        "roles", new BsonArray
                        {
                            new BsonDocument{ { "role", "readWriteAnyDatabase" }, { "db", mongoInput.strDatabase } },
                            new BsonDocument { { "role", "userAdminAnyDatabase" }, { "db", mongoInput.strDatabase } },
                            new BsonDocument { { "role", "dbAdminAnyDatabase" }, { "db", mongoInput.strDatabase } }
                        }
                    }
                };
                // RunCommand throws MongoCommandException when the server rejects the command,
                // which lands in the catch. A normal reply renders as { "ok" : 1.0 } and passes
                // the text test below, which looks only for the substrings "ok" and "1".
                string strResult = database.RunCommand<BsonDocument>(command).ToString();
                if (strResult.Contains("ok") && strResult.Contains("1"))
                {
                    LogHelper.fnLogInfo("Successfully added user.", strResult);
                    return true;
                }
                else
                {
                    LogHelper.fnLogInfo("Failed to add user.", strResult);
                    return false;
                }
            }
            catch(Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// This function checks if a Port is being used by another process or not.
        /// </summary>
        /// <param name="strHostname">Local Host Name.</param>
        /// <param name="iPort">Local Port.</param>
        public bool fnIsPortAvailable(string strHostname, int iPort)
        {
            try {
                LogHelper.fnLogInfo(string.Format("Checking if Port number - {0} is available at host - {1}.", iPort, strHostname));
                using (var tcpClient = new TcpClient())
                {
                    // A completed TCP connect means something is already listening, so the port is
                    // reported as not available. The connection closes when the client is
                    // disposed.
                    tcpClient.Connect(strHostname, iPort);
                    return false;
                }
            } 
            catch(SocketException)
            {
                // A refused connection throws SocketException and is read as "free". An
                // unresolvable host name also throws SocketException and therefore also gives
                // true. Other errors, such as a port outside 0–65535, give false.
                return true;
            }
            catch(Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// This file saves the Configuration Data as a hidden file.
        /// </summary>
        public bool fnSaveConfigDataToFile(MongoInput mongoInput)
        {
            try
            {
                // The file name is the service name with a leading dot and a .txt suffix, under a
                // fixed ProgramData folder, so each service gets its own file; "MongoMain" gives
                // .MongoMain.txt. A missing folder makes WriteAllText throw, and the method
                // returns false.
                string strPathToConfigDataFile = Path.Combine(@"C:\ProgramData\QuatefenApplianceManagementTool", "." + mongoInput.strServiceName + ".txt");
                LogHelper.fnLogInfo(string.Format("Saving MongoDB Config Data at - {0}, temporarily.", strPathToConfigDataFile), mongoInput);
                // The old file is deleted first because File.WriteAllText over an existing hidden
                // file throws UnauthorizedAccessException. The hidden attribute is set again after
                // the write.
                if (File.Exists(strPathToConfigDataFile))
                {
                    File.Delete(strPathToConfigDataFile);
                }
                // The whole MongoInput is serialized to JSON and passed through SymmIOS.Encrypt
                // with Constants.IOSEXCHANGE before it is written.
                string strMongoInput = SymmIOS.Encrypt(JsonConvert.SerializeObject(mongoInput), Constants.IOSEXCHANGE);
                File.WriteAllText(strPathToConfigDataFile, strMongoInput);
                File.SetAttributes(strPathToConfigDataFile, File.GetAttributes(strPathToConfigDataFile) | FileAttributes.Hidden);
                return true;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        public bool fnVerifMongoConnectionString(string strConnectionString)
        {
            try
            {
                LogHelper.fnLogInfo("Verifying if the provided MongoDB Connection string is valid or not.");
                // The constructor rejects a malformed string at once. The ping below actually
                // contacts the server, so an unreachable host blocks until the driver's server
                // selection timeout, and the resulting exception returns false.
                var mongoClient = new MongoClient(strConnectionString);
                var database = mongoClient.GetDatabase("admin");
                string strResult = database.RunCommand<BsonDocument>("{ping:1}").ToString();
                // A successful ping reply is { "ok" : 1.0 }. The check lowercases the text and
                // looks only for "ok".
                return (strResult.ToLower().Contains("ok"));
            }
            catch(Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }


        public bool fnCopySettingsToHybridService(MongoInput mongoInput)
        {
            try
            {
                LogHelper.fnLogInfo("Starting to copy MongoDB Connection settings to Quatefen Hybrid Service config file.");
                bool bResult = true;
                // Writes nothing and still returns true when the service is not installed or its
                // config file is absent. bResult is never changed, so true means only that no
                // exception occurred.
                if(WindowsServicesManager.GetInstance().isGHSInstalled())
                {
                    // The config path is fixed under Program Files (x86); it is not read from the
                    // installed service.
                    string strGHSConfigPath = @"C:\Program Files (x86)\Quatefen Limited\Quatefen Hybrid Service\QuatefenHybridService.exe.config";
                    if (File.Exists(strGHSConfigPath))
                    {
                        XmlDocument xmlDocument = new XmlDocument();
                        xmlDocument.Load(strGHSConfigPath);
                        GXmlWorker.fnWriteKeyValueToXml(strGHSConfigPath, ref xmlDocument, "db_server", "127.0.0.1", true, "configuration/appSettings/");
                        GXmlWorker.fnWriteKeyValueToXml(strGHSConfigPath, ref xmlDocument, "db_port", mongoInput.strPortNumber, true, "configuration/appSettings/");
                        GXmlWorker.fnWriteKeyValueToXml(strGHSConfigPath, ref xmlDocument, "db_username", mongoInput.strUsername, true, "configuration/appSettings/");
                        GXmlWorker.fnWriteKeyValueToXml(strGHSConfigPath, ref xmlDocument, "db_password", mongoInput.strPassword, true, "configuration/appSettings/");
                    }
                }
                return bResult;
            }
            catch (Exception exception)
            {
                // The exception message is passed through SymmIOS.Encrypt before logging, unlike
                // the other methods, which log the original exception.
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), new Exception(SymmIOS.Encrypt(exception.Message, Constants.IOSEXCHANGE)));
                return false;
            }
        }

        public bool fnCopySettingsToSites(List<QuatefenSite> quatefenSites, MongoInput mongoInput)
        {
            try
            {
                LogHelper.fnLogInfo("Starting to copy MongoDB Connection settings to given Quatefen sites.", quatefenSites);
                bool bResult = true;
                
                // A null or empty list writes nothing and returns true.
                if(quatefenSites != null && quatefenSites.Count > 0)
                {
                    // An exception on any site ends the loop and returns false. Web.config files
                    // already written for earlier sites keep their new values.
                    foreach(QuatefenSite quatefenSite in quatefenSites)
                    {
                        // A site may have a manager part, a workspace part or both. Each part's
                        // Web.config gets the same four appSettings keys as in
                        // fnCopySettingsToHybridService, but only when the part is set and the
                        // file exists.
                        if(quatefenSite.siteManager != null)
                        {
                            string strSiteManagerPath = Path.Combine(quatefenSite.siteManager.strPhysicalPath, "Web.config");
                            if(File.Exists(strSiteManagerPath))
                            {
                                XmlDocument xmlDocument = new XmlDocument();
                                xmlDocument.Load(strSiteManagerPath);
                                GXmlWorker.fnWriteKeyValueToXml(strSiteManagerPath, ref xmlDocument, "db_server", "127.0.0.1", true, "configuration/appSettings/");
                                GXmlWorker.fnWriteKeyValueToXml(strSiteManagerPath, ref xmlDocument, "db_port", mongoInput.strPortNumber, true, "configuration/appSettings/");
                                GXmlWorker.fnWriteKeyValueToXml(strSiteManagerPath, ref xmlDocument, "db_username", mongoInput.strUsername, true, "configuration/appSettings/");
                                GXmlWorker.fnWriteKeyValueToXml(strSiteManagerPath, ref xmlDocument, "db_password", mongoInput.strPassword, true, "configuration/appSettings/");
                            }
                        }
                        if (quatefenSite.siteWorkspace != null)
                        {
                            string strSiteManagerPath = Path.Combine(quatefenSite.siteWorkspace.strPhysicalPath, "Web.config");
                            if (File.Exists(strSiteManagerPath))
                            {
                                XmlDocument xmlDocument = new XmlDocument();
                                xmlDocument.Load(strSiteManagerPath);
                                GXmlWorker.fnWriteKeyValueToXml(strSiteManagerPath, ref xmlDocument, "db_server", "127.0.0.1", true, "configuration/appSettings/");
                                GXmlWorker.fnWriteKeyValueToXml(strSiteManagerPath, ref xmlDocument, "db_port", mongoInput.strPortNumber, true, "configuration/appSettings/");
                                GXmlWorker.fnWriteKeyValueToXml(strSiteManagerPath, ref xmlDocument, "db_username", mongoInput.strUsername, true, "configuration/appSettings/");
                                GXmlWorker.fnWriteKeyValueToXml(strSiteManagerPath, ref xmlDocument, "db_password", mongoInput.strPassword, true, "configuration/appSettings/");
                            }
                        }
                    }
                }
                return bResult;
            }
            catch(Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), new Exception(SymmIOS.Encrypt(exception.Message, Constants.IOSEXCHANGE)));
                return false;
            }
        }

        #endregion

        #region ::Private Functions::

        /// <summary>
        /// This function deletes the Mongo Configuration data file located at program data.
        /// </summary>
        /// <param name="strPathToFile">Path to file to be deleted.</param>
        /// <returns>True or False.</returns>
        private bool fnDeleteConfigFile(string strPathToFile)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Deleting Mongo Configuration Data file at - {0}", strPathToFile));
                // A missing file counts as already deleted, so repeated calls all return true.
                if (!File.Exists(strPathToFile))
                {
                    return true;
                }
                else
                {
                    File.Delete(strPathToFile);
                    return true;
                }
            }
            catch(Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// This function deletes the Mongo Service.
        /// </summary>
        /// <param name="strMongoServiceName">Mongo Service to be deleted.</param>
        /// <returns>True or False.</returns>
        private bool fnDeleteMongoService(string strMongoServiceName)
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Deleting Mongo Service with name - {0}", strMongoServiceName));
                // SC DELETE runs through cmd from the current directory and its output is ignored.
                // True is returned even when the service does not exist or cannot be removed.
                GApplianceUtil.fnRunProcess("cmd", string.Format(@"/C SC DELETE ""{0}""", strMongoServiceName), @".\");
                return true;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// This function deletes the Registry entry associated with MongoDB.
        /// </summary>
        private bool fnDeleteRegistryEntry()
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Deleting registry entry of MongoDB from {0}.", strMongoRegistryPath));
                // Drops the last two path segments, so SOFTWARE\MongoDB\Server\4.0 becomes
                // SOFTWARE\MongoDB. The whole SOFTWARE\MongoDB tree, including keys for other
                // server versions, is then removed from the same 64-bit view fnMakeRegistryEntry
                // writes to.
                List<string> listOfRegistryValues = strMongoRegistryPath.Split('\\').ToList();
                listOfRegistryValues.RemoveRange(listOfRegistryValues.Count - 2, 2);
                string strMongoRegistryPathToFind = string.Join(@"\", listOfRegistryValues.ToArray());
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey key = baseKey.OpenSubKey(strMongoRegistryPathToFind)) // Null is old value
                    {
                        if (key != null) //Exists
                        {
                            baseKey.DeleteSubKeyTree(strMongoRegistryPathToFind);
                        }
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// This function deletes C:/MongodData folder (Default Data folder).
        /// </summary>
        /// <returns>True or False.</returns>
        private bool fnDeleteMongoData()
        {
            try
            {
                LogHelper.fnLogInfo("Deleting MongodData.", strMongoRegistryPath);
                // Removes the fixed folder C:\MongodData, not the data directory given in
                // MongoInput, so data at a custom path stays in place.
                string strMongoDataPath = @"C:\MongodData";
                if (Directory.Exists(strMongoDataPath))
                {
                    Directory.Delete(strMongoDataPath, true);
                }
                return true;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }

        /// <summary>
        /// This function deletes the MongoDB folder (Default location where MongoDB binaries are installed).
        /// </summary>
        /// <returns>True or False.</returns>
        private bool fnDeleteMongoFiles()
        {
            try
            {
                LogHelper.fnLogInfo("Deleting MongodDB installed files.", strMongoRegistryPath);
                // Removes C:\Program Files\MongoDB, the folder above strMongoLocalDirectory's
                // Server\4.0, so every server version installed beneath it goes too. Files held
                // open by a running service make the delete throw, and the method returns false.
                string strPathToMongoFiles = @"C:\Program Files\MongoDB"; 
                if (Directory.Exists(strPathToMongoFiles))
                {
                    Directory.Delete(strPathToMongoFiles, true);
                }
                return true;
            }
            catch (Exception exception)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), exception);
                return false;
            }
        }


        #endregion
    }
}
