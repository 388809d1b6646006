/*
 * Tests for the classes that read from the update server: download and template URLs, endpoint
 * settings, site versions, the templates of the two Windows services, package downloads into
 * Installers, and update checks against an installed exe. The expected values come from the
 * content under update-server/content, copied to the output, so every expected URL is built from
 * strServer. Some tests create real host state, such as an IIS site through
 * Microsoft.Web.Administration, folders under C:\ and files under Program Files, and remove it in
 * finally. The refetch test runs in its own AppDomain so the singletons are built afresh.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenneNo.Core.Appliance;
using RenneNo.Core.Models;
using Xunit;

namespace RenneNo.Core.Tests
{
    /// <summary>Settings, versions and service packages fetched from the update server (stubs/update-server/content, copied to the output).</summary>
    public class UpdateServerTests
    {
        /// <summary>
        /// Base address that all served URLs are expected to start with; expectations are built by
        /// appending paths to it.
        /// </summary>
        private const string strServer = "https://updates.vendor.example/appliancesetup/";
        /// <summary>
        /// Relative to the working directory; downloaded files are compared with these bytes, and
        /// the endpoint list is read from here.
        /// </summary>
        private const string strServed = "update-server/content/";

        [Fact]
        public void DownloadPaths_ReadsEveryUrl()
        {
            DownloadPaths paths = DownloadPaths.GetInstance();

            // Range(1, 5) gives the five runtime URLs in order; for example, i = 3 gives
            // runtimes/vc_redist_3.exe, compared with strRuntimeUrl_3.
            Assert.Equal(Enumerable.Range(1, 5).Select(i => $"{strServer}runtimes/vc_redist_{i}.exe"),
                new[] { paths.strRuntimeUrl_1, paths.strRuntimeUrl_2, paths.strRuntimeUrl_3, paths.strRuntimeUrl_4, paths.strRuntimeUrl_5 });
            Assert.Equal(strServer + "mongodb/mongodb-win32-x86_64-2008plus-ssl-4.0.zip", paths.strMongoUrl);
            Assert.Equal(strServer + "robo3t/robo3t-1.4.zip", paths.strRobot3tUrl);
            Assert.Equal(strServer + "templates/Templates.zip", paths.templatesUrl);
            // Assert.Single requires exactly one entry in each version list and returns it.
            Models.Version ghs = Assert.Single(paths.ghsVersions), gdss = Assert.Single(paths.gdssVersions);
            Assert.Equal(("2.0.0", strServer + "services/QuatefenHybridService.v2.0.0.zip"), (ghs.strVersion, ghs.strUrl));
            Assert.Equal(("2.0.0", strServer + "services/QuatefenDigitalSignService.v2.0.0.zip"), (gdss.strVersion, gdss.strUrl));
        }

        [Fact]
        public void TemplateFilePaths_ReadsEveryUrl()
        {
            TemplateFilePaths paths = TemplateFilePaths.GetInstance();

            // The six file names are matched in order, property by property, each under
            // templates/.
            Assert.Equal(new[] { "corporate_portal_logo.png", "login_logo.png", "secure_sign_logo.png", "QuatefenConfig-Template.xml", "Log4Net.config.xml", "EmailTemplate.html" }.Select(f => strServer + "templates/" + f),
                new[] { paths.strCorporatePortalLogoUrl, paths.strLoginLogoUrl, paths.strSecureSignLogoUrl, paths.strQuatefenConfigUrl, paths.strLog4NetUrl, paths.strEmailHtmlFileUrl });
        }

        [Fact]
        public void TemplateFilePathsAndDownloadPaths_FetchAgainAfterAFailedFirstFetch()
        {
            // A domain of its own, so that both are fetched afresh.
            TestSupport.fnRunInNewDomain("refetch", fnFetchAfterAFailure);
        }

        /// <summary>
        /// Runs inside the new AppDomain, where neither singleton exists yet.
        /// </summary>
        private static void fnFetchAfterAFailure()
        {
            // Logging off: this domain's logger would write to the same files as the tests' own.
            ApplicationConfiguration.GetInstance().fnToggleLogFlag();
            // With the default proxy pointed at a closed local port, each first GetInstance must
            // throw a WebException or a subclass of it.
            TestSupport.fnWithoutUpdateServer(() =>
            {
                Assert.ThrowsAny<WebException>(() => TemplateFilePaths.GetInstance());
                Assert.ThrowsAny<WebException>(() => DownloadPaths.GetInstance());
            });
            // Once the proxy is restored, GetInstance must fetch again rather than keep the failed
            // first attempt.
            Assert.Equal(strServer + "templates/Log4Net.config.xml", TemplateFilePaths.GetInstance().strLog4NetUrl);
            Assert.Equal(strServer + "templates/Templates.zip", DownloadPaths.GetInstance().templatesUrl);
        }

        [Fact]
        public void WebConfig_GivesEachEndpointsExpectedValues()
        {
            // Every key of every endpoint in the served file, through the endpoint's full name.
            foreach (JObject entry in JArray.Parse(File.ReadAllText(strServed + "appliancesetup/configurations/Web_Config.txt")))
            {
                // Each endpoint is looked up by its full name, taken from the served file itself.
                WebConfig webConfig = WebConfig.GetValues((string)entry["Endpoint Name"]);
                foreach (JProperty key in entry["Expected Key Values"])
                    Assert.Equal((string)key.Value, webConfig.expectedKeyValues.fnGetValueByKey(key.Name));
            }

            // A part of the name, in any case, finds the endpoint; an unknown key gives "", an unknown endpoint null.
            Assert.Equal("Quatefen GWA", WebConfig.GetValues("gwa").strEndpointName);
            // A known endpoint with an unknown key gives an empty string.
            Assert.Equal("", WebConfig.GetValues("gwa").expectedKeyValues.fnGetValueByKey("GWP_URL"));
            // A name that matches no endpoint gives null rather than throwing.
            Assert.Null(WebConfig.GetValues("workspace"));
        }

        [Fact]
        public void SiteVersions_ReadsVersionsJsonFirst()
        {
            // h7site is expected to have a versions file whose values are asserted below; AD Auth
            // is absent from it and stays null.
            SiteVersions versions = new SiteVersions("h7site");

            Assert.Equal(("1.0.0", "1.0.1", "1.0.2", "1.0.3", "1.1.0", (string)null),
                (versions.strManagerVersion, versions.strGwaVersion, versions.strGwpHybridVersion, versions.strHybridToolsVersion, versions.strWorkspaceVersion, versions.strAdAuthVersion));
            Assert.True(versions.fnHasCompulsory());

            // The endpoint's kind comes from the end of its physical path.
            string strFolder = "h7endpoint/quatefen_gwa";
            // Only the last segment, quatefen_gwa, matters: it selects the GWA version, 1.0.1.
            Directory.CreateDirectory(strFolder);
            try
            {
                QuatefenSiteEndpoint endpoint = new QuatefenSiteEndpoint();
                endpoint.setPhysicalPath(strFolder);
                Assert.Equal("1.0.1", versions.fnGetVersionUsingEndpoint(endpoint));
                // A null endpoint gives an empty string, not null.
                Assert.Equal("", versions.fnGetVersionUsingEndpoint(null));
            }
            finally
            {
                // Deleting the top folder removes the endpoint folder inside it as well.
                TestSupport.fnDelete("h7endpoint");
            }
        }

        [Fact]
        public void SiteVersions_FallsBackToVersionsTxt_AndNeedsTheFourCoreVersions()
        {
            // Expected values for a site read through the versions.txt fallback.
            SiteVersions versions = new SiteVersions("h7jsontxt");
            Assert.Equal(("3.0.0", "3.0.3", "3.1.0", (string)null), (versions.strManagerVersion, versions.strHybridToolsVersion, versions.strAdAuthVersion, versions.strWorkspaceVersion));
            Assert.True(versions.fnHasCompulsory());

            // A site with no version files leaves every version null and so lacks the compulsory
            // ones.
            SiteVersions none = new SiteVersions("h7none");
            Assert.Null(none.strManagerVersion);
            Assert.False(none.fnHasCompulsory());
            // The JSON has Manager, GWA and GWP Hybrid versions but no Hybrid Tools version, so
            // fnHasCompulsory must be false.
            Assert.False(JsonConvert.DeserializeObject<SiteVersions>("{\"Manager Version\":\"1\",\"GWA Version\":\"1\",\"GWP Hybrid Version\":\"1\"}").fnHasCompulsory());
        }

        [Fact]
        public void QuatefenHybridService_FillsTheSiteAndListsApplianceKeys()
        {
            QuatefenHybridService ghs = new QuatefenHybridService("h7site");

            Assert.Equal(new[] { "QuatefenHybridService.exe", "QuatefenHybridService.exe.config" }, ghs.listOfFiles);
            // Common template values do not depend on the site.
            Assert.Equal("60", ghs.templateCommon["update_interval_in_mins"]);
            Assert.Equal("h7site", ghs.templateSite["sitename"]);
            // The site name is filled into the appliance path,
            // C:\appliancefolder\<site>\appliance.
            Assert.Equal("C:\\appliancefolder\\h7site\\appliance", ghs.templateSite["appliancefolder"]);
            Assert.Equal(new[] { "keysbasefolder", "zippassword" }, ghs.fnGetApplianceKeys());

            // Built without a site, the site template keeps its "{0}" placeholder until
            // fnSetSiteName fills it.
            QuatefenHybridService later = new QuatefenHybridService();
            Assert.Equal("{0}", later.templateSite["sitename"]);
            later.fnSetSiteName("h7other");
            Assert.Equal("C:\\appliancefolder\\h7other\\appliance", later.templateSite["appliancefolder"]);
        }

        [Fact]
        public void QuatefenDigitalSignService_TakesTheSiteNameAndTheManagersSenderEmail()
        {
            // A site as QuatefenSite finds it: its folders and the manager endpoint registered in IIS.
            string strManager = Path.Combine(strHosts, "quatefen_manager");
            // Remembers whether applicationHost.config existed, so cleanup deletes it only if this
            // test created it.
            bool bHadHostConfig = File.Exists("applicationHost.config");
            // Clears leftovers from an earlier run before building the site.
            fnRemoveSite();
            Directory.CreateDirectory(strAppliance);
            Directory.CreateDirectory(strManager);
            // Mono's XmlDocument.Load(string) reads a "C:\..." name with every '/' turned into '\',
            // so the job checks the file at one name and reads it at the other.
            foreach (string strWebConfig in new[] { Path.Combine(strManager, "Web.config"), strManagerWebConfigAsLoaded })
                File.WriteAllText(strWebConfig, "<configuration><appSettings><add key=\"notification_sender_email\" value=\"alerts@h7gdss.example\" /></appSettings></configuration>");
            // Registers the manager site on port 443 with strManager as its physical path;
            // CommitChanges writes it to the host configuration.
            ServerManager serverManager = new ServerManager();
            serverManager.Sites.Add("manager.h7gdss.example", strManager, 443);
            serverManager.CommitChanges();
            try
            {
                (string, string) fnSiteValues(QuatefenDigitalSignService g) => (g.templateAppliance["temporaryworkfolder"], g.templateAppliance["notification_sender_email"]);
                // With no site, the appliance values keep the placeholder and fall back to the
                // default sender address.
                QuatefenDigitalSignService gdss = new QuatefenDigitalSignService(null);
                Assert.Equal(new[] { "SecureSignService.exe", "SecureSignService.exe.config" }, gdss.listOfFiles);
                Assert.Equal(("100000", "https://secure.vendor.example/"), (gdss.templateCommon["smtpmailtimeout"], gdss.templateSite["secure_url"]));
                Assert.Equal(("C:\\appliancefolder\\{0}\\temp", "noreply@vendor.example"), fnSiteValues(gdss));

                // Setting the name fills the folder path and reads the sender address from the
                // manager site's Web.config.
                gdss.fnSetSiteName("h7gdss");
                Assert.Equal(("C:\\appliancefolder\\h7gdss\\temp", "alerts@h7gdss.example"), fnSiteValues(gdss));
                // Building the service from a QuatefenSite must give the same values as setting
                // the name afterwards.
                Assert.Equal(fnSiteValues(gdss), fnSiteValues(new QuatefenDigitalSignService(new QuatefenSite("h7gdss"))));
            }
            finally
            {
                fnRemoveSite();
                if (!bHadHostConfig)
                    TestSupport.fnDelete("applicationHost.config");
            }
        }

        [Fact]
        public void DownloadGHSAndGDSS_CompleteIntoTheInstallersFolder()
        {
            WindowsServicesManager manager = WindowsServicesManager.GetInstance();
            string[] arrZips = { "QuatefenHybridService.v2.0.0.zip", "QuatefenDigitalSignService.v2.0.0.zip" };
            // Deleted first, so the downloaded check starts false and the files compared later
            // come from this run.
            foreach (string strZip in arrZips)
                TestSupport.fnDelete("Installers/" + strZip);
            Assert.False(manager.isGHSDownloaded());
            try
            {
                // Each completion callback signals once, so the wait ends when both downloads
                // finish or after 30 seconds.
                using (CountdownEvent done = new CountdownEvent(2))
                {
                    AsyncCompletedEventArgs[] results = new AsyncCompletedEventArgs[2];
                    // The returned true means the download was started; its result arrives later
                    // through the callback.
                    Assert.True(manager.fnDownloadGHS(null, (sender, e) => { results[0] = e; done.Signal(); }));
                    Assert.True(manager.fnDownloadGDSS(null, (sender, e) => { results[1] = e; done.Signal(); }));
                    Assert.True(done.Wait(30000));
                    Assert.All(results, r => Assert.Null(r.Error));
                }
                Assert.True(manager.isGHSDownloaded());
                Assert.True(manager.isGDSSDownloaded());
                // Each download must match the served file byte for byte.
                foreach (string strZip in arrZips)
                    Assert.Equal(File.ReadAllBytes(strServed + "appliancesetup/services/" + strZip), File.ReadAllBytes("Installers/" + strZip));
            }
            finally
            {
                foreach (string strZip in arrZips)
                    TestSupport.fnDelete("Installers/" + strZip);
            }
        }

        [Fact]
        public void IsGHSAndGDSSUpdateable_CompareTheServersVersionWithTheInstalledExe()
        {
            // Any PE with a version resource stands for the installed service: 1.0.0.0 is older
            // than the served 2.0.0, 13.0.x newer.
            const string strGhsExe = "C:\\Program Files (x86)\\Quatefen Limited\\Quatefen Hybrid Service\\QuatefenHybridService.exe";
            const string strGdssExe = "C:\\Program Files (x86)\\Quatefen Limited\\QuatefenDigitalSignServiceHybrid\\SecureSignService.exe";
            // FileVersionInfo reads the version resource of whatever file is at the installed
            // path, so a library DLL stands in for the exe.
            File.Copy("RenneNo.Core.dll", strGhsExe, true);
            File.Copy("Newtonsoft.Json.dll", strGdssExe, true);
            try
            {
                WindowsServicesManager manager = WindowsServicesManager.GetInstance();
                // The installed version is older than the served 2.0.0, so an update is offered;
                // both out values are set.
                Assert.True(manager.fnIsGHSUpdateable(out string strCurrent, out string strUpdate));
                Assert.Equal((FileVersionInfo.GetVersionInfo("RenneNo.Core.dll").FileVersion, "2.0.0"), (strCurrent, strUpdate));
                // A newer installed version means no update, yet both out values are still filled.
                Assert.False(manager.fnIsGDSSUpdateable(out strCurrent, out strUpdate));
                Assert.Equal((FileVersionInfo.GetVersionInfo("Newtonsoft.Json.dll").FileVersion, "2.0.0"), (strCurrent, strUpdate));
            }
            finally
            {
                TestSupport.fnDelete(strGhsExe);
                TestSupport.fnDelete(strGdssExe);
            }
        }

        /// <summary>
        /// Folders for site h7gdss under the appliance root and the virtual hosts root.
        /// </summary>
        private static readonly string strAppliance = Path.Combine("C:\\appliancefolder\\", "h7gdss"), strHosts = Path.Combine("C:\\inetpub\\VirtualHosts\\", "h7gdss");
        /// <summary>
        /// Path.Combine may insert '/' on Mono; the copy with '\' is the name the job loads, as the
        /// comment above the writes explains.
        /// </summary>
        private static readonly string strManagerWebConfigAsLoaded = Path.Combine(strHosts, "quatefen_manager", "Web.config").Replace('/', '\\');

        private static void fnRemoveSite()
        {
            ServerManager serverManager = new ServerManager();
            // Matching sites are copied to a list first, so the collection is not changed while it
            // is being enumerated.
            serverManager.Sites.Where(s => s.Name == "manager.h7gdss.example").ToList().ForEach(serverManager.Sites.Remove);
            serverManager.CommitChanges();
            TestSupport.fnDelete(strManagerWebConfigAsLoaded);
            foreach (string strPath in new[] { strAppliance, strHosts })
            {
                TestSupport.fnDelete(strPath);
                string strParent = Path.GetDirectoryName(strPath);
                // A parent folder is removed only when empty, so folders belonging to other sites
                // stay.
                if (Directory.Exists(strParent) && !Directory.EnumerateFileSystemEntries(strParent).Any())
                    Directory.Delete(strParent);
            }
        }
    }
}
