using KSecure;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using RenneNo.Core.Appliance;
using RenneNo.Core.Models;
using RenneNo.Core.Sites;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using YamlDotNet.Serialization;

namespace RenneNo.Core.Tests
{
    /// <summary>
    /// MongoManager's jobs, against the MongoDB stand-in (stubs/mongo-server, started by stubs/start.sh
    /// on 127.0.0.1:27017) and the update-server stand-in.
    /// </summary>
    public class MongoJobsTests
    {
        /// <summary>
        /// The port of the shared server, kept as text because MongoInput takes the port as a
        /// string.
        /// </summary>
        private const string PORT = "27017";
        /// <summary>
        /// The key given to ConfigReader.DecryptText to read back the Web.config values that
        /// fnAddMongoConfigValuesToWebConfig writes encrypted.
        /// </summary>
        private const string CONFIG_KEY = "YOUR_CONFIG_ENCRYPTION_KEY";
        /// <summary>
        /// One instance, from GetInstance, serves every fact in the class.
        /// </summary>
        private static readonly MongoManager mongo = MongoManager.GetInstance();

        /// <summary>
        /// Builds an input with data under &lt;root&gt;/data/db and logs under &lt;root&gt;/log,
        /// for example h9mongo/data/db. The password is SymmIOS-encrypted with IOSEXCHANGE, and the
        /// service name is MongoDB_h9.
        /// </summary>
        private static MongoInput fnInput(string strRoot = "h9mongo") =>
            new MongoInput(PORT, Path.Combine(strRoot, "data", "db"), Path.Combine(strRoot, "log"), SymmIOS.Encrypt("h9-secret", Constants.IOSEXCHANGE), "MongoDB_h9");

        /// <summary>
        /// POSIX symlink from libc, which returns 0 on success. It is used to give one file a
        /// second name.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int symlink(string strTarget, string strLink);

        private static int fnFreePort()
        {
            // Binding to port 0 lets the operating system pick an unused port. It is read and
            // released before being returned, so nothing listens on it at that moment.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        /// <summary>
        /// Writes a minimal config whose appSettings hold one add element per key, each with the
        /// value "old". This lets a fact check which values a job replaces and which keys it adds.
        /// </summary>
        private static void fnWriteWebConfig(string strPath, params string[] keys)
        {
            // Taking the full path first means a bare file name still yields a parent folder;
            // GetDirectoryName of a bare name would give an empty string.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(strPath)));
            File.WriteAllText(strPath, "<configuration><appSettings>" + string.Concat(keys.Select(k => $"<add key=\"{k}\" value=\"old\" />")) + "</appSettings></configuration>");
        }

        /// <summary>Removes a shared parent folder once nobody's content is left in it.</summary>
        private static void fnDeleteIfEmpty(string strPath)
        {
            // Deletes only a folder that exists and is empty, so content from other facts or
            // programs in a shared parent survives.
            if (Directory.Exists(strPath) && !Directory.EnumerateFileSystemEntries(strPath).Any())
                Directory.Delete(strPath);
        }

        [Fact]
        public void AddSuperUser_CreatesTheUserOnce()
        {
            // A stand-in of its own on a free port, so that the user isn't there yet.
            string strPort = fnFreePort().ToString();
            // Runs the MongoDB server under mono on the chosen free port.
            using (Process server = Process.Start(new ProcessStartInfo("mono", "mongo-server.exe " + strPort) { UseShellExecute = false }))
            {
                try
                {
                    // Polls while the port still reads as available, that is until the server
                    // starts listening, for at most 100 × 100 ms = 10 s.
                    for (int i = 0; i < 100 && mongo.fnIsPortAvailable("127.0.0.1", int.Parse(strPort)); i++)
                        Thread.Sleep(100);
                    MongoInput mongoInput = new MongoInput(strPort, "h9mongo", "h9mongo", SymmIOS.Encrypt("h9-secret", Constants.IOSEXCHANGE), "MongoDB_h9");
                    Assert.NotNull(mongo.fnConnectToMongoClient(strPort));
                    Assert.True(mongo.fnAddSuperUserToMongo(mongoInput));
                    // The server answers 51003 "User \"admin@admin\" already exists".
                    Assert.False(mongo.fnAddSuperUserToMongo(mongoInput));
                }
                finally
                {
                    // Kills the server even when an assertion failed, so the process and its port
                    // do not outlive the fact.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void VerifyConnectionString_TrueOnlyWhereAServerAnswers()
        {
            Assert.True(mongo.fnVerifMongoConnectionString("mongodb://127.0.0.1:" + PORT));
            // A free port has no server behind it. The serverSelectionTimeoutMS and
            // connectTimeoutMS options cap how long the driver waits, so the false result arrives
            // within a couple of seconds.
            Assert.False(mongo.fnVerifMongoConnectionString($"mongodb://127.0.0.1:{fnFreePort()}/?serverSelectionTimeoutMS=1500&connectTimeoutMS=1000"));
        }

        [Fact]
        public void IsPortAvailable_FalseForTheServersPort()
        {
            // "Available" means nothing is listening, so the shared server's port must read as
            // taken.
            Assert.False(mongo.fnIsPortAvailable("127.0.0.1", int.Parse(PORT)));
            Assert.True(mongo.fnIsPortAvailable("127.0.0.1", fnFreePort()));
        }

        [Fact]
        public void CfgFile_HoldsTheInputAndAuthorizationOnlyWhenAsked()
        {
            TestSupport.fnDelete("h9mongo");
            try
            {
                MongoInput mongoInput = fnInput();
                // Maps the input to a config object and writes it without authorization. With the
                // root h9mongo, the file lands at the full path of h9mongo/data.cfg.
                string strCfgPath = mongo.fnCreateCfgFile(mongo.fnMongoInputToConfig(mongoInput), false);
                Assert.Equal(Path.GetFullPath(Path.Combine("h9mongo", "data.cfg")), strCfgPath);
                // The file is read back as a two-level map of section to key to value.
                var yaml = new Deserializer().Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(strCfgPath));
                Assert.Equal(PORT, yaml["net"]["port"]);
                Assert.Equal(mongoInput.strDataDirectoryPath, yaml["storage"]["dbPath"]);
                Assert.Equal("file", yaml["systemLog"]["destination"]);
                Assert.Equal(Path.Combine(mongoInput.strLogDirectoryPath, "mongod.log"), yaml["systemLog"]["path"]);
                // Without authorization, the security section is either absent or empty.
                Assert.False(yaml.TryGetValue("security", out var security) && security != null);

                // Writing again with authorization overwrites the same file and adds
                // security.authorization: enabled.
                mongo.fnCreateCfgFile(mongo.fnMongoInputToConfig(mongoInput), true);
                yaml = new Deserializer().Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(strCfgPath));
                Assert.Equal("enabled", yaml["security"]["authorization"]);
            }
            finally
            {
                TestSupport.fnDelete("h9mongo");
            }
        }

        [Fact]
        public void DataAndLogPaths_CreatedAndReportedTaken()
        {
            TestSupport.fnDelete("h9mongo");
            try
            {
                MongoInput mongoInput = fnInput();
                // Neither path counts as taken before its folder exists.
                Assert.False(mongo.fnIsDataPathTaken(mongoInput));
                Assert.False(mongo.fnIsLogPathTaken(mongoInput));
                Assert.True(mongo.fnCreateDataPath(mongoInput));
                Assert.True(mongo.fnCreateLogPath(mongoInput));
                Assert.True(mongo.fnIsDataPathTaken(mongoInput) && Directory.Exists(mongoInput.strDataDirectoryPath));
                Assert.True(mongo.fnIsLogPathTaken(mongoInput) && Directory.Exists(mongoInput.strLogDirectoryPath));
                // The two create jobs differ on an existing folder: creating the data path again
                // returns false, while creating the log path again still returns true.
                Assert.False(mongo.fnCreateDataPath(mongoInput));
                Assert.True(mongo.fnCreateLogPath(mongoInput));
            }
            finally
            {
                TestSupport.fnDelete("h9mongo");
            }
        }

        [Fact]
        public void SavedConfigData_GoesEncryptedIntoTheSitesWebConfigs()
        {
            const string strFolder = "C:\\ProgramData\\QuatefenApplianceManagementTool";
            string strDataFile = Path.Combine(strFolder, ".MongoDB_h9.txt");
            const string strManager = "C:\\inetpub\\VirtualHosts\\h9site\\quatefen_manager\\Web.config";
            const string strWorkspace = "C:\\inetpub\\VirtualHosts\\h9site\\quatefen_collabservice\\Web.config";
            // Records whether the ProgramData folder already existed, so that finally removes only
            // a folder this fact made, and only if it is empty.
            bool bMadeFolder = !Directory.Exists(strFolder);
            Directory.CreateDirectory(strFolder);
            try
            {
                // Saves the input to .MongoDB_h9.txt in that folder, encrypted with SymmIOS.
                // Decrypting the file gives JSON that carries the port.
                Assert.True(mongo.fnSaveConfigDataToFile(fnInput()));
                SymmIOS.Decrypt(File.ReadAllText(strDataFile), Constants.IOSEXCHANGE, out string strJson);
                Assert.Contains("\"strPortNumber\":\"27017\"", strJson);

                NewSiteConfiguration newSiteConfiguration = new NewSiteConfiguration("h9site", 443);
                newSiteConfiguration.fnSetEndpointNames("manager.h9site.example", "gwa.h9site.example", "gwp.h9site.example", "tools.h9site.example", "workspace.h9site.example");
                fnWriteWebConfig(strManager, "db_port", "db_username", "db_password");
                fnWriteWebConfig(strWorkspace, "db_port", "db_username", "db_password");
                // The site configuration carries no MongoDB settings, so the port, user and
                // password written here come from the save just above. Both the manager and the
                // collab-service Web.config are updated.
                Assert.True(NewSiteManager.GetInstance().fnAddMongoConfigValuesToWebConfig(newSiteConfiguration, out string strError), strError);
                Assert.Equal("", strError);
                foreach (string strPath in new[] { strManager, strWorkspace })
                {
                    // Each value is encrypted with CONFIG_KEY. The user is "admin", and the
                    // password is the plain "h9-secret" rather than the SymmIOS text the input
                    // holds.
                    Assert.Equal(PORT, ConfigReader.ConfigReader.DecryptText(TestSupport.fnReadAppSettings(strPath)["db_port"], CONFIG_KEY));
                    Assert.Equal("admin", ConfigReader.ConfigReader.DecryptText(TestSupport.fnReadAppSettings(strPath)["db_username"], CONFIG_KEY));
                    Assert.Equal("h9-secret", ConfigReader.ConfigReader.DecryptText(TestSupport.fnReadAppSettings(strPath)["db_password"], CONFIG_KEY));
                }

                // A manager Web.config without db_username is reported and left as it was.
                fnWriteWebConfig(strManager, "db_port", "db_password");
                string strBefore = File.ReadAllText(strManager);
                Assert.False(NewSiteManager.GetInstance().fnAddMongoConfigValuesToWebConfig(newSiteConfiguration, out strError));
                // The error names the missing key, and the file stays byte for byte as it was, so
                // no partial update is written.
                Assert.Contains("Couldn't find entry for db_username.", strError);
                Assert.Equal(strBefore, File.ReadAllText(strManager));
            }
            finally
            {
                // Removes the data file and both Web.config files even if an assertion failed.
                TestSupport.fnDelete(strDataFile);
                TestSupport.fnDelete(strManager);
                TestSupport.fnDelete(strWorkspace);
                if (bMadeFolder)
                    fnDeleteIfEmpty(strFolder);
            }
        }

        [Fact]
        public void CopySettingsToSites_WritesTheSitesManagerWebConfig()
        {
            string strVirtualHosts = Path.Combine("C:\\inetpub\\VirtualHosts\\", "h9site"), strAppliance = Path.Combine("C:\\appliancefolder\\", "h9site");
            string strManagerFolder = Path.Combine(strVirtualHosts, "quatefen_manager"), strWebConfig = Path.Combine(strManagerFolder, "Web.config");
            TestSupport.fnDelete(strVirtualHosts);
            TestSupport.fnDelete(strAppliance);
            // Both site folders are cleared first, then the appliance folder is recreated empty
            // before the site is built.
            Directory.CreateDirectory(strAppliance);
            fnWriteWebConfig(strWebConfig, "db_port");
            // Mono's XmlDocument.Load reads a C:\... path as a file URI and turns its '/' into '\': that
            // name is linked to the same file, as on Windows both are one file.
            string strLoadedAs = new System.Uri(strWebConfig).LocalPath;
            TestSupport.fnDelete(strLoadedAs);
            // Links the name the XML loader will use to the file written above, so reads and
            // writes reach the one file.
            Assert.Equal(0, symlink(Path.GetFullPath(strWebConfig), strLoadedAs));
            ServerManager serverManager = new ServerManager();
            // Removes any leftover IIS site with the manager's name, then adds one rooted at the
            // manager folder. QuatefenSite needs that site to resolve siteManager.
            serverManager.Sites.Where(s => s.Name == "manager.h9site.example").ToList().ForEach(serverManager.Sites.Remove);
            serverManager.Sites.Add("manager.h9site.example", strManagerFolder, 44309);
            serverManager.CommitChanges();
            try
            {
                QuatefenSite quatefenSite = new QuatefenSite("h9site");
                Assert.NotNull(quatefenSite.siteManager);
                MongoInput mongoInput = fnInput();
                // The Web.config started with only db_port, so the job must add db_server,
                // db_username and db_password as new keys.
                Assert.True(mongo.fnCopySettingsToSites(new List<QuatefenSite> { quatefenSite }, mongoInput));
                Assert.Equal("127.0.0.1", TestSupport.fnReadAppSettings(strWebConfig)["db_server"]);
                Assert.Equal(PORT, TestSupport.fnReadAppSettings(strWebConfig)["db_port"]);
                Assert.Equal("admin", TestSupport.fnReadAppSettings(strWebConfig)["db_username"]);
                // Here the password is copied as the input holds it, SymmIOS-encrypted, unlike
                // fnAddMongoConfigValuesToWebConfig, which writes it re-encrypted with CONFIG_KEY.
                Assert.Equal(mongoInput.strPassword, TestSupport.fnReadAppSettings(strWebConfig)["db_password"]);
            }
            finally
            {
                // A fresh ServerManager removes the test site and commits, so no IIS site outlives
                // the fact.
                serverManager = new ServerManager();
                serverManager.Sites.Where(s => s.Name == "manager.h9site.example").ToList().ForEach(serverManager.Sites.Remove);
                serverManager.CommitChanges();
                TestSupport.fnDelete(strLoadedAs);
                TestSupport.fnDelete(strVirtualHosts);
                TestSupport.fnDelete(strAppliance);
                // The shared parents go only once nothing else is left in them.
                fnDeleteIfEmpty("C:\\inetpub\\VirtualHosts\\");
                fnDeleteIfEmpty("C:\\appliancefolder\\");
            }
        }

        [Fact]
        public void CopySettingsToHybridService_WritesTheInstalledServicesConfig()
        {
            const string strServiceKey = "System\\CurrentControlSet\\Services\\Quatefen Hybrid Service";
            const string strConfig = "C:\\Program Files (x86)\\Quatefen Limited\\Quatefen Hybrid Service\\QuatefenHybridService.exe.config";
            // Records whether the service key existed beforehand, so that finally deletes only a
            // key this fact created.
            bool bMadeService = Registry.LocalMachine.OpenSubKey(strServiceKey) == null;
            // Registers the service under Services with a DisplayName before the copy job runs.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strServiceKey))
                key.SetValue("DisplayName", "Quatefen Hybrid Service");
            fnWriteWebConfig(strConfig, "db_port");
            try
            {
                MongoInput mongoInput = fnInput();
                // As with the site copy, keys that are missing from the service config are added
                // rather than reported.
                Assert.True(mongo.fnCopySettingsToHybridService(mongoInput));
                Assert.Equal("127.0.0.1", TestSupport.fnReadAppSettings(strConfig)["db_server"]);
                Assert.Equal(PORT, TestSupport.fnReadAppSettings(strConfig)["db_port"]);
                Assert.Equal("admin", TestSupport.fnReadAppSettings(strConfig)["db_username"]);
                Assert.Equal(mongoInput.strPassword, TestSupport.fnReadAppSettings(strConfig)["db_password"]);
            }
            finally
            {
                TestSupport.fnDelete(strConfig);
                if (bMadeService)
                    Registry.LocalMachine.DeleteSubKeyTree(strServiceKey, false);
            }
        }

        [Fact]
        public void DownloadedZip_UnzippedVerifiedAndMovedIsTheInstallation()
        {
            // The archive sits in the configured installers folder, and its unzip folder is the
            // same path without ".zip".
            string strZip = Path.Combine(ApplicationConfiguration.GetInstance().strInstallersPath, "mongodb-win32-x86_64-2008plus-ssl-4.0.zip");
            string strStaging = strZip.Replace(".zip", "");
            const string strInstalled = "C:\\Program Files\\MongoDB\\Server\\4.0\\", strRoot = "C:\\Program Files\\MongoDB\\Server\\";
            // Clears the archive, the unzip folder, the install folder and its parent, so the fact
            // starts with nothing installed.
            foreach (string strPath in new[] { strZip, strStaging, strInstalled, strRoot })
                TestSupport.fnDelete(strPath);
            try
            {
                Assert.False(mongo.isMongoServerInstalled());
                Assert.Equal("MongoDB not installed.", mongo.fnGetMongoVersion());
                Assert.False(mongo.isZipDownloaded());
                Assert.False(mongo.fnUnzip());

                using (ManualResetEventSlim done = new ManualResetEventSlim())
                {
                    System.Exception error = null;
                    // A true return only means the download started. The callback receives the
                    // completion, and its Error is captured for the check that follows.
                    Assert.True(mongo.fnDownloadMongoRemote(null, (s, e) => { error = e.Error; done.Set(); }));
                    // Waits up to 30 s for the callback before the fact gives up.
                    Assert.True(done.Wait(30000));
                    Assert.Null(error);
                }
                Assert.True(mongo.isZipDownloaded());

                Assert.True(mongo.fnUnzip());
                Assert.True(mongo.fnVerifyUnzippedFiles());
                // Deleting one listed file makes verification fail, and unzipping again over the
                // existing folder restores it.
                File.Delete(Path.Combine(strStaging, "bin\\mongos.exe"));
                Assert.False(mongo.fnVerifyUnzippedFiles());
                Assert.True(mongo.fnUnzip());
                Assert.True(mongo.fnVerifyUnzippedFiles());

                // Moving the files empties the unzip folder into the install folder, after which
                // the server reads as installed.
                Assert.True(mongo.fnMoveUnzippedFiles());
                Assert.False(Directory.Exists(strStaging));
                Assert.True(mongo.isMongoServerInstalled());
                // fnGetMongoVersion names mongod.exe as Path.Combine(folder, "bin", "mongod.exe"), which
                // here is another file than the list's bin\mongod.exe (one file on Windows).
                Directory.CreateDirectory(Path.Combine(strInstalled, "bin"));
                File.Copy(Path.Combine(strInstalled, "bin\\mongod.exe"), Path.Combine(strInstalled, "bin", "mongod.exe"));
                Assert.Equal("4.0.28", mongo.fnGetMongoVersion());
                // Installing as a service runs mongod --install through cmd, which this machine lacks.
                Assert.False(mongo.fnInstallMongoAsService(Path.GetFullPath("h9mongo.cfg"), "MongoDB h9", "MongoDB h9"));
            }
            finally
            {
                // Removes every path again, including anything the download or move produced.
                foreach (string strPath in new[] { strZip, strStaging, strInstalled, strRoot })
                    TestSupport.fnDelete(strPath);
            }
        }

        [Fact]
        public void RegistryEntry_EditionWrittenOnce()
        {
            const string strKey = "SOFTWARE\\MongoDB\\Server\\4.0";
            // Opens the 64-bit registry view explicitly, so the key is read where the job writes
            // it.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // Starts from no MongoDB key at all, so the first call has to create it.
                baseKey.DeleteSubKeyTree("SOFTWARE\\MongoDB", false);
                try
                {
                    Assert.True(mongo.fnMakeRegistryEntry());
                    using (RegistryKey key = baseKey.OpenSubKey(strKey, true))
                    {
                        Assert.Equal("MongoDB 4.0 2008R2Plus SSL (64 bit)", key.GetValue("Edition"));
                        key.SetValue("Edition", "h9 edition");
                    }
                    // A second call succeeds without overwriting the changed Edition, so an
                    // existing value is left alone.
                    Assert.True(mongo.fnMakeRegistryEntry());
                    using (RegistryKey key = baseKey.OpenSubKey(strKey))
                        Assert.Equal("h9 edition", key.GetValue("Edition"));
                }
                finally
                {
                    // Deletes the whole MongoDB key even if an assertion failed.
                    baseKey.DeleteSubKeyTree("SOFTWARE\\MongoDB", false);
                }
            }
        }
    }
}
