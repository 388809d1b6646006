/*
 * Tests for the library's settings and logging, run against the real host. The configuration tests
 * share the ApplicationConfiguration singleton and its file in the working directory. Any test
 * that rewrites or toggles the configuration restores it in a finally block. The IIS tests work on
 * the registry key under HKLM that IISManager is expected to read, and delete it before and after.
 * Log checks go through fnReadLog, which flushes NLog and parses each line of a log file as JSON,
 * so every entry must be one line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using RenneNo.Core.Appliance;
using RenneNo.Core.Configuration;
using RenneNo.Core.Logging;
using RenneNo.Core.Models;
using RenneNo.Core.Sites;
using Xunit;

namespace RenneNo.Core.Tests
{
    /// <summary>
    /// The settings and data files the library reads: Application_Configuration.txt, NLog.config,
    /// IIS_Components.txt, Common_Directories.txt and New_Site_Directory_Structure.txt.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// Resolved against the current directory, so the test that switches folders makes this
        /// file absent; tests that rewrite it save its text first and write it back in finally.
        /// </summary>
        private const string strConfigFile = "Application_Configuration.txt";
        private const string strInetStp = @"Software\Microsoft\InetStp";

        /// <summary>
        /// Every line of a log file, each read back into a LogModel.
        /// </summary>
        private static List<LogModel> fnReadLog(string strName)
        {
            // Without the flush, entries just logged may still be buffered, and a DoesNotContain
            // check could pass by accident.
            LogManager.Flush();
            // Log files live in a logs folder under the application base directory, not under the
            // working directory.
            string strPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", strName);
            // A log that was never written reads as no entries, so the absence checks still hold.
            if (!File.Exists(strPath))
                return new List<LogModel>();
            // Sharing ReadWrite and Delete lets NLog keep the file open while it is read; each
            // non-empty line becomes one LogModel.
            using (StreamReader reader = new StreamReader(new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => JsonConvert.DeserializeObject<LogModel>(l)).ToList();
        }

        [Fact]
        public void ShippedConfigurationLoads()
        {
            ApplicationConfiguration cfg = ApplicationConfiguration.GetInstance();

            // Both paths are relative with a trailing slash, so the Directory.Exists checks below
            // resolve them against the working directory.
            Assert.Equal("Installers/", cfg.strInstallersPath);
            Assert.Equal("RemoveSiteBackup/", cfg.strRemoveSiteBackupRoot);
            Assert.False(string.IsNullOrEmpty(cfg.strProductName));
            Assert.True(cfg.bEnableLogging);
            Assert.False(cfg.bSkipMongo);
            Assert.True(Directory.Exists(cfg.strInstallersPath));
            Assert.True(Directory.Exists(cfg.strRemoveSiteBackupRoot));
        }

        [Fact]
        public void MissingConfigurationGivesTheDefaults()
        {
            // A domain of its own, so that its ApplicationConfiguration is read afresh.
            TestSupport.fnRunInNewDomain("noconfig", fnLoadWithoutConfiguration);
        }

        /// <summary>
        /// Runs inside the new AppDomain as a CrossAppDomainDelegate, so GetInstance there loads
        /// from scratch instead of returning the shared instance.
        /// </summary>
        private static void fnLoadWithoutConfiguration()
        {
            // The current directory is process-wide, so the finally block must put it back for the
            // other tests.
            string strWorkingFolder = Directory.GetCurrentDirectory();
            Directory.CreateDirectory("noconfig");
            // Inside the new empty folder the relative strConfigFile is missing, which drives
            // GetInstance down its failed-load path.
            Directory.SetCurrentDirectory("noconfig");
            try
            {
                ApplicationConfiguration cfg = ApplicationConfiguration.GetInstance();
                Assert.Null(cfg.strInstallersPath);
                Assert.False(cfg.bEnableLogging);
                // Logging with no configuration loaded must not throw, or the test fails here.
                LogHelper.fnLogInfo("no configuration");
                // A change after the failed load is kept in memory, and no file of defaults is written.
                cfg.fnChangeSkipMongoValue(true);
                Assert.True(cfg.bSkipMongo);
                Assert.False(File.Exists(strConfigFile));
            }
            finally
            {
                Directory.SetCurrentDirectory(strWorkingFolder);
                // The folder can only be removed after leaving it, hence the order in finally.
                TestSupport.fnDelete("noconfig");
            }
        }

        [Fact]
        public void ConfigXMLSchemasLoadAndValidate()
        {
            // XmlSchemaCollection.Add throws on a malformed schema, so simply adding each of the
            // four strings checks that it parses.
            foreach (string strSchema in new[] { ConfigXMLSchemas.ApplianceRootXMLSchema, ConfigXMLSchemas.ApplianceSetupCommonXMLSchema,
                ConfigXMLSchemas.ApplianceSetupCommonXMLSchema_GHS, ConfigXMLSchemas.ApplianceSetupCommonXMLSchema_GDSS })
                new XmlSchemaCollection().Add("", new XmlTextReader(new StringReader(strSchema)));

            // The six elements the common schema is expected to require, in the order the
            // documents below list them.
            string[] arrKeys = { "logfilepath", "temporaryworkfolder", "maildatafolder", "appliancefolder", "corporateadminfolder", "individualfolder" };
            // For example, iKeys = 2 builds
            // <Settings><logfilepath>C:\x</logfilepath><temporaryworkfolder>C:\x</temporaryworkfolder></Settings>.
            // The document is validated as XDR against the common schema, and the result is the
            // number of validation events.
            Func<int, int> fnErrors = iKeys =>
            {
                XmlValidatingReader reader = new XmlValidatingReader(new XmlTextReader(new StringReader(
                    "<Settings>" + string.Concat(arrKeys.Take(iKeys).Select(k => $"<{k}>C:\\x</{k}>")) + "</Settings>"))) { ValidationType = ValidationType.XDR };
                reader.Schemas.Add("", new XmlTextReader(new StringReader(ConfigXMLSchemas.ApplianceSetupCommonXMLSchema)));
                int iErrors = 0;
                // With a handler attached, validation problems are reported here instead of being
                // thrown, so reading goes on to the end and every error is counted.
                reader.ValidationEventHandler += (o, e) => iErrors++;
                while (reader.Read()) { }
                return iErrors;
            };
            // With all six keys the document is valid; leaving out the last one, individualfolder,
            // must give at least one error.
            Assert.Equal(0, fnErrors(6));
            Assert.NotEqual(0, fnErrors(5));
        }

        [Fact]
        public void ChangeSkipMongoValueWritesTheEncryptedFile()
        {
            // fnChangeSkipMongoValue rewrites the file, so the shipped text is kept to be written
            // back exactly.
            string strShipped = File.ReadAllText(strConfigFile);
            ApplicationConfiguration cfg = ApplicationConfiguration.GetInstance();
            try
            {
                cfg.fnChangeSkipMongoValue(true);

                Assert.True(cfg.bSkipMongo);
                // The file on disk must decrypt, with this KSecure call and key constant, into the
                // configuration's JSON; Decrypt returning false fails the test.
                Assert.True(KSecure.SymmIOS.Decrypt(File.ReadAllText(strConfigFile), KSecure.Constants.IOSEXCHANGE, out string strJson));
                // Deserialized into a separate object, not the singleton, so the check covers what
                // was written to disk.
                ApplicationConfiguration reread = JsonConvert.DeserializeObject<ApplicationConfiguration>(strJson);
                Assert.True(reread.bSkipMongo);
                // The rewrite keeps the other fields, not only the changed flag.
                Assert.Equal(cfg.strInstallersPath, reread.strInstallersPath);
                Assert.Equal(cfg.bEnableLogging, reread.bEnableLogging);
            }
            finally
            {
                // Resetting in memory also writes the file again, so the shipped text is restored
                // after it.
                cfg.fnChangeSkipMongoValue(false);
                File.WriteAllText(strConfigFile, strShipped);
            }
        }

        [Fact]
        public void ToggleLogFlagStopsLoggingInMemoryOnly()
        {
            string strShipped = File.ReadAllText(strConfigFile);
            ApplicationConfiguration cfg = ApplicationConfiguration.GetInstance();
            // A fresh GUID keeps matches to this run, since the log files collect entries across
            // runs.
            string strMarker = "h6 toggled " + Guid.NewGuid().ToString("N");
            try
            {
                cfg.fnToggleLogFlag();

                Assert.False(cfg.bEnableLogging);
                LogHelper.fnLogInfo(strMarker);
                LogHelper.fnLogException(strMarker, new Exception(strMarker));
                Assert.DoesNotContain(fnReadLog("info.log"), l => l.strMessage.Contains(strMarker));
                Assert.DoesNotContain(fnReadLog("exception.log"), l => l.strMessage.Contains(strMarker));
                // Toggling is in memory only: unlike fnChangeSkipMongoValue, the file keeps its
                // shipped text.
                Assert.Equal(strShipped, File.ReadAllText(strConfigFile));
            }
            finally
            {
                // A second toggle undoes the first, which the assertion after finally confirms.
                cfg.fnToggleLogFlag();
            }
            Assert.True(cfg.bEnableLogging);
        }

        [Fact]
        public void LogHelperWritesJsonLinesThatReadBackIntoLogModel()
        {
            string strId = Guid.NewGuid().ToString("N");

            LogHelper.fnLogInfo("h6 info " + strId);
            // An object argument is expected to follow the message after ": ", with its properties
            // kept in objEventProperties.
            LogHelper.fnLogInfo("h6 object " + strId, new { Site = "h6site", Port = 443 });
            LogHelper.fnLogException("h6.method." + strId, new InvalidOperationException("h6 failure " + strId));

            List<LogModel> lstInfo = fnReadLog("info.log").Where(l => l.strMessage.Contains(strId)).ToList();
            Assert.Equal(2, lstInfo.Count);
            Assert.All(lstInfo, l => Assert.Equal("INFO", l.strLevel));
            // Entries come back in file order, which is the order of the calls above.
            Assert.Equal("h6 info " + strId, lstInfo[0].strMessage);
            Assert.StartsWith("h6 object " + strId + ": ", lstInfo[1].strMessage);
            // Serializing the properties back to JSON finds the site name whatever type they were
            // read into.
            Assert.Contains("h6site", JsonConvert.SerializeObject(lstInfo[1].objEventProperties));

            // Exactly one exception entry carries the id; its message names the method, and the
            // exception text carries the type and message.
            LogModel exception = Assert.Single(fnReadLog("exception.log"), l => l.strMessage.Contains(strId));
            Assert.Equal("ERROR", exception.strLevel);
            Assert.Equal($"*******EXCEPTION OCCURRED IN h6.method.{strId}*******", exception.strMessage);
            Assert.Contains("InvalidOperationException", exception.strException);
            Assert.Contains("h6 failure " + strId, exception.strException);
        }

        [Fact]
        public void IISServerNameVersionAndInstalledComeFromTheHost()
        {
            // The same instance gives different answers as the registry changes below, so it reads
            // the registry on each call.
            IISManager iis = IISManager.GetInstance();
            // Passing false means a missing key does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(strInetStp, false);
            try
            {
                // The server name is the machine name whatever the registry holds.
                Assert.Equal(Environment.MachineName, iis.fnGetIISServerName());
                // With no InetStp key, the version is a fixed text rather than null.
                Assert.Equal("IIS Not Installed.", iis.fnGetIISVersion());
                Assert.False(iis.isInstalled());

                // A VersionString on its own is returned as the version but does not count as
                // installed.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strInetStp))
                    key.SetValue("VersionString", "Version 10.0");
                Assert.Equal("Version 10.0", iis.fnGetIISVersion());
                Assert.False(iis.isInstalled());

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strInetStp))
                    key.SetValue("MajorVersion", 10, RegistryValueKind.DWord);
                Assert.True(iis.isInstalled());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(strInetStp, false);
            }
        }

        [Fact]
        public void AreAllComponentsEnabledChecksIISOwnValueNames()
        {
            // The values IIS itself writes for the parts the sites need (the host's part); a part
            // the tool doesn't need may be off.
            string[] arrParts = { "W3SVC", "StaticContent", "DefaultDocument", "DirectoryBrowse", "HttpErrors", "HttpLogging",
                "RequestFiltering", "HttpCompressionStatic", "NetFxExtensibility45", "ASPNET45", "ISAPIExtensions", "ISAPIFilter",
                "WindowsAuthentication", "ManagementConsole" };
            IISManager iis = IISManager.GetInstance();
            Registry.LocalMachine.DeleteSubKeyTree(strInetStp, false);
            try
            {
                // With no Components key, nothing counts as enabled.
                Assert.False(iis.areAllComponentsEnabled());

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strInetStp + @"\Components"))
                {
                    foreach (string strPart in arrParts)
                        key.SetValue(strPart, 1, RegistryValueKind.DWord);
                    // BasicAuthentication is not among the needed parts, so setting it to 0 must
                    // not affect the result.
                    key.SetValue("BasicAuthentication", 0, RegistryValueKind.DWord);
                }
                Assert.True(iis.areAllComponentsEnabled());

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strInetStp + @"\Components"))
                    key.SetValue("ASPNET45", 0, RegistryValueKind.DWord);
                Assert.False(iis.areAllComponentsEnabled());

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strInetStp + @"\Components"))
                {
                    key.SetValue("ASPNET45", 1, RegistryValueKind.DWord);
                    // A needed part whose value is missing also counts as off, even when every
                    // other part is 1.
                    key.DeleteValue("WindowsAuthentication");
                }
                Assert.False(iis.areAllComponentsEnabled());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(strInetStp, false);
            }
        }

        [Fact]
        public void CreateDirectoriesMakesCommonFoldersAndSiteStructure()
        {
            // Shared folders that fnCreateDirectories is expected to make for any site.
            string[] arrCommon = { @"C:\ProgramData\QuatefenApplianceManagementTool", @"C:\SCFiles", @"C:\SecureDocuments",
                @"C:\inetpub\VirtualHosts", @"C:\appliancefolder" };
            // Folders expected for a site named h6site, under the hosts root and the appliance
            // folder.
            string[] arrSite = { @"C:\inetpub\VirtualHosts\h6site", @"C:\appliancefolder\h6site\appliance",
                @"C:\appliancefolder\h6site\appliance\GSSFolder\SecureSignService", @"C:\appliancefolder\h6site\hybridkeys\individual",
                @"C:\appliancefolder\h6site\hybridkeys\corporate", @"C:\appliancefolder\h6site\GSSFolder",
                @"C:\appliancefolder\h6site\mail\templates" };
            // Cleared first, so the existence checks prove this call made them.
            foreach (string strPath in arrSite)
                TestSupport.fnDelete(strPath);
            // Shared folders other tests may hold stay; only those made here go at the end.
            string[] arrMadeHere = arrCommon.Where(p => !Directory.Exists(p)).ToArray();
            NewSiteConfiguration site = new NewSiteConfiguration("h6site", 443);
            try
            {
                // strError is passed as the assertion message, so a failure shows the reason.
                Assert.True(NewSiteManager.GetInstance().fnCreateDirectories(site, out string strError), strError);

                // On success the error is the empty string, not null.
                Assert.Equal(string.Empty, strError);
                Assert.All(arrCommon.Concat(arrSite), p => Assert.True(Directory.Exists(p), p));
                // The folders the site's configuration names for later steps are among them.
                Assert.All(new[] { site.strIndividualFolder, site.strCorporateFolder, site.strGSSFolderPath, site.strSecureDocumentFolder },
                    p => Assert.True(Directory.Exists(p), p));
            }
            finally
            {
                // Removes the site's folders, plus only those shared folders that did not exist
                // before the test.
                foreach (string strPath in arrSite.Concat(arrMadeHere))
                    TestSupport.fnDelete(strPath);
            }
        }
    }
}
