/*
 * Reads an existing site back from the machine and checks what it reports. Each test builds
 * package folders under the virtual-hosts root, IIS sites through ServerManager, and certificates
 * in the local machine's personal store, then constructs QuatefenSite or ExistingSiteChecksResult
 * over the site name. The constructor and Dispose both run fnClean, so every test starts and ends
 * without the h11 folders, the host config file, the pfx files or any CN=h11 certificate. Order
 * matters in setup: a certificate must be in the store before fnAddEndpoint binds its hash, and
 * CommitChanges must run before the site under test is constructed. The last tests drive the
 * result models' list, matching and counting methods directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using RenneNo.Core.Appliance;
using RenneNo.Core.Models;
using Xunit;

namespace RenneNo.Core.Tests
{
    /// <summary>An existing site read from its folders, IIS and the machine store; its checks report.</summary>
    public class ExistingSiteTests : IDisposable
    {
        // The very strings QuatefenSite and ExistingSiteChecksResult build for the site "h11site".
        private static readonly string strAppliance = Path.Combine("C:\\appliancefolder\\", "h11site");
        private static readonly string strVirtualHosts = Path.Combine("C:\\inetpub\\VirtualHosts\\", "h11site");
        /// <summary>
        /// Same path as strVirtualHosts, written as a literal; the checks tests create folders
        /// under it directly, and fnClean deletes both names.
        /// </summary>
        private const string strChecksRoot = @"C:\inetpub\VirtualHosts\h11site";

        /// <summary>
        /// arrFolders and arrDlls are parallel: index i names a package folder and the bin DLL it
        /// holds. The order (manager, GWA, GWP hybrid, hybrid tools, collab service) matches the
        /// order fnGetEndpoints returns, so index 4 lands in siteWorkspace.
        /// </summary>
        private static readonly string[] arrFolders = { "quatefen_manager", "quatefen_gwa", "quatefen_gwp_hybrid", "quatefen_hybrid_tools", "quatefen_collabservice" };
        private static readonly string[] arrDlls = { "Quatefen Manager.dll", "GWA.dll", "GWPService.dll", "HybridTools.dll", "Quatefen Collaboration Portal.dll" };
        // Two built assemblies with different file versions stand for the packages' bin DLLs.
        private static readonly string strCoreDll = typeof(QuatefenSite).Assembly.Location;
        private static readonly string strJsonDll = typeof(JsonConvert).Assembly.Location;

        /// <summary>
        /// xUnit builds a new instance for every test, so the store check and a first cleanup run
        /// before each one and clear leftovers from a run that never reached Dispose.
        /// </summary>
        public ExistingSiteTests() { TestSupport.fnEnsureMachineStore(); fnClean(); }

        public void Dispose() => fnClean();

        private static void fnClean()
        {
            foreach (string strPath in new[] { "applicationHost.config", strAppliance, strVirtualHosts, strChecksRoot, "h11valid.pfx", "h11expired.pfx" })
                TestSupport.fnDelete(strPath);
            // A parent folder is removed only when it is empty, so folders that hold other sites
            // survive the cleanup.
            foreach (string strParent in new[] { "C:\\appliancefolder\\", "C:\\inetpub\\VirtualHosts\\" })
                if (Directory.Exists(strParent) && !Directory.EnumerateFileSystemEntries(strParent).Any())
                    Directory.Delete(strParent);
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                // Matches both h11valid and h11expired by subject prefix; ToList collects the
                // matches before any Remove runs on the store.
                foreach (X509Certificate2 cert in store.Certificates.Cast<X509Certificate2>().Where(c => c.Subject.StartsWith("CN=h11")).ToList())
                    store.Remove(cert);
            }
        }

        private static X509Certificate2 fnAddCertificate(string strName, int iDaysFrom, int iDaysTo)
        {
            // Loads the pfx with password "pw" into the machine key set, matching the LocalMachine
            // store it is added to. Exportable lets both modes of fnGetCertificatesInstalledInIIS
            // list it. The day offsets go to fnMakePfx: (-30, -1) gives the certificate the tests
            // treat as expired, and (-1, 365) gives the valid one.
            X509Certificate2 cert = new X509Certificate2(TestSupport.fnMakePfx(strName + ".pfx", strName, "pw", iDaysFrom, iDaysTo), "pw", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet);
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
            return cert;
        }

        /// <summary>A package folder with its bin DLL (when given) and an IIS site over it, as IIS would hold it.</summary>
        private static void fnAddEndpoint(ServerManager serverManager, int i, string strIisName, byte[] certificateHash, string strSourceDll = null)
        {
            string strPhysicalPath = Path.Combine(strVirtualHosts, arrFolders[i]);
            // bin is created even when no DLL is copied, so a folder can exist with no version
            // file (the GWA case in the second test).
            Directory.CreateDirectory(Path.Combine(strPhysicalPath, "bin"));
            if (strSourceDll != null)
                File.Copy(strSourceDll, Path.Combine(strPhysicalPath, "bin", arrDlls[i]));
            // Sites.Add gives the site a plain binding on port 80; an endpoint with no hash keeps
            // only that binding.
            Site site = serverManager.Sites.Add(strIisName, strPhysicalPath, 80);
            if (certificateHash != null)
                site.Bindings.Add("*:" + (8443 + i) + ":" + strIisName, certificateHash, "My").SslFlags = SslFlags.Sni;
        }

        [Fact]
        public void QuatefenSite_ReadsEndpointsFromFoldersIisAndStore()
        {
            X509Certificate2 cert = fnAddCertificate("h11valid", -1, 365);
            Directory.CreateDirectory(strAppliance);
            ServerManager serverManager = new ServerManager();
            for (int i = 0; i < arrFolders.Length; i++)
                fnAddEndpoint(serverManager, i, $"h11{i}.example.com", cert.GetCertHash(), strCoreDll);
            serverManager.CommitChanges();

            // Mixed-case input; the site name is expected in lower case.
            QuatefenSite site = new QuatefenSite("H11Site");

            Assert.Equal("h11site", site.strSiteName);
            // Expected domain: the manager's registered name h110.example.com minus its first
            // label.
            Assert.Equal("example.com", site.strDomainName);
            List<QuatefenSiteEndpoint> endpoints = site.fnGetEndpoints();
            // The adauth slot has no folder or IIS site, so the list holds exactly the five other
            // slots, in slot order.
            Assert.Equal(new[] { site.siteManager, site.siteGWA, site.siteGWPHybrid, site.siteHybridTools, site.siteWorkspace }, endpoints);
            Assert.Null(site.siteAdAuth);
            string strCoreVersion = FileVersionInfo.GetVersionInfo(strCoreDll).FileVersion;
            for (int i = 0; i < endpoints.Count; i++)
            {
                Assert.Equal($"h11{i}.example.com", endpoints[i].strSiteName);
                Assert.Equal($"https://h11{i}.example.com", endpoints[i].strUrl);
                Assert.Equal(8443 + i, endpoints[i].iPort);
                Assert.Equal(Path.Combine(strVirtualHosts, arrFolders[i]), endpoints[i].strPhysicalPath);
                // Every bin DLL was copied from strCoreDll, so one version is expected for all
                // five.
                Assert.Equal(strCoreVersion, endpoints[i].strVersion);
                Assert.True(endpoints[i].certificate.bHasCertificate);
                Assert.False(endpoints[i].certificate.bHasExpired);
                Assert.Equal(cert.NotAfter, endpoints[i].certificate.certificateExpiryDate);
            }
            site.fnSiteHasValidCertificate(out bool bHasCertificate, out bool bHasExpired);
            Assert.True(bHasCertificate);
            Assert.False(bHasExpired);
            // The keys map to the manager's and GWA's registered names, and an unknown key gives
            // "" rather than null.
            Assert.Equal(new[] { "h110.example.com", "h111.example.com", "" }, new[] { "manager_url", "gwa_url", "no_such_key" }.Select(site.fnGetValueUsingKeyName));

            // A package upgraded on disk: the version is read again from its bin DLL.
            File.Copy(strJsonDll, Path.Combine(strVirtualHosts, arrFolders[0], "bin", arrDlls[0]), true);
            site.fnUpdateSiteVersions();
            Assert.Equal(FileVersionInfo.GetVersionInfo(strJsonDll).FileVersion, site.siteManager.strVersion);
            // GWA's file is untouched, so its version stays the core one.
            Assert.Equal(strCoreVersion, site.siteGWA.strVersion);

            // One certificate expired among valid ones: the site reads as expired.
            site.siteManager.certificate.setCertificateExpiryDate(DateTime.Now.AddDays(-1));
            site.fnSiteHasValidCertificate(out bHasCertificate, out bHasExpired);
            Assert.True(bHasExpired);
        }

        [Fact]
        public void QuatefenSite_EndpointsWithoutAUsableCertificateOrDomain()
        {
            X509Certificate2 valid = fnAddCertificate("h11valid", -1, 365), expired = fnAddCertificate("h11expired", -30, -1);
            Directory.CreateDirectory(strAppliance);
            ServerManager serverManager = new ServerManager();
            // "h11manager" has no dot, so there is no domain part to take.
            fnAddEndpoint(serverManager, 0, "h11manager", valid.GetCertHash(), strCoreDll);
            fnAddEndpoint(serverManager, 1, "h11gwa.example.com", expired.GetCertHash());
            // A null hash leaves only the port 80 binding, so this endpoint has no https URL.
            fnAddEndpoint(serverManager, 2, "h11gwp.example.com", null, strCoreDll);
            // Three bytes that match no certificate in the store.
            fnAddEndpoint(serverManager, 3, "h11tools.example.com", new byte[] { 0x0A, 0xFF, 0x01 }, strCoreDll);
            serverManager.CommitChanges();

            // No collab service folder or site exists, so the workspace slot stays empty.
            QuatefenSite site = new QuatefenSite("h11site");

            // The manager's registered name has no domain part: no domain, the endpoints still read.
            Assert.Null(site.strDomainName);
            Assert.Equal(4, site.fnGetEndpoints().Count);
            // An expired certificate is still found and dated; the GWA folder has no bin DLL.
            Assert.True(site.siteGWA.certificate.bHasCertificate);
            Assert.True(site.siteGWA.certificate.bHasExpired);
            Assert.Equal(expired.NotAfter, site.siteGWA.certificate.certificateExpiryDate);
            Assert.Null(site.siteGWA.strVersion);
            // Without an https binding the endpoint keeps port 80 and no URL.
            Assert.Equal(80, site.siteGWPHybrid.iPort);
            Assert.Null(site.siteGWPHybrid.strUrl);
            Assert.False(site.siteGWPHybrid.certificate.bHasCertificate);
            // A hash that is not in the store gives no certificate.
            Assert.Equal("https://h11tools.example.com", site.siteHybridTools.strUrl);
            Assert.False(site.siteHybridTools.certificate.bHasCertificate);
            // Two endpoints lack a certificate and GWA's has expired; the site then reports no
            // certificate and expired at once.
            site.fnSiteHasValidCertificate(out bool bHasCertificate, out bool bHasExpired);
            Assert.False(bHasCertificate);
            Assert.True(bHasExpired);
            // With no workspace endpoint, its key gives "".
            Assert.Equal("", site.fnGetValueUsingKeyName("collabserver_url"));
        }

        [Fact]
        public void IISManager_CertificatesInStore_ExpiredLeftOutOrKeptAsAsked()
        {
            string strValid = fnAddCertificate("h11valid", -1, 365).Thumbprint, strExpired = fnAddCertificate("h11expired", -30, -1).Thumbprint;
            IISManager iisManager = IISManager.GetInstance();

            // Both certificates were loaded exportable, so they are expected under either flag.
            foreach (bool bShouldBeExportable in new[] { true, false })
            {
                // A second argument of true leaves out expired certificates; false keeps them.
                List<string> lstWithoutExpired = iisManager.fnGetCertificatesInstalledInIIS(bShouldBeExportable, true).Select(c => c.Thumbprint).ToList();
                Assert.Contains(strValid, lstWithoutExpired);
                Assert.DoesNotContain(strExpired, lstWithoutExpired);
                List<string> lstAll = iisManager.fnGetCertificatesInstalledInIIS(bShouldBeExportable, false).Select(c => c.Thumbprint).ToList();
                Assert.Contains(strValid, lstAll);
                Assert.Contains(strExpired, lstAll);
            }
        }

        [Fact]
        public void ExistingSiteChecksResult_MissingListsInFixedOrder()
        {
            // A file in the collab service folder is enough for the workspace slot to exist, so
            // all five names take part.
            Directory.CreateDirectory(Path.Combine(strChecksRoot, "quatefen_collabservice"));
            File.WriteAllText(Path.Combine(strChecksRoot, "quatefen_collabservice", "Web.config"), "<configuration/>");
            ExistingSiteChecksResult result = new ExistingSiteChecksResult("h11site");
            string[] arrAll = { "Manager", "GWA", "GWP Hybrid", "Hybrid Tools", "Workspace" };
            // Each list reads its own flag: one slot passes each check.
            result.manager.hasEndpointInIis = true;
            result.gwa.hasValidPhysicalPath = true;
            result.gwpHybrid.hasBinding = true;
            result.hybridTools.hasServerNameIndication = true;
            result.workspace.hasSslCertificate = true;
            result.manager.hasAppPoolUser = true;
            result.gwa.bResponse = true;

            // Except keeps arrAll's order, so these asserts also check that each list comes out in
            // the fixed order.
            Assert.Equal(arrAll.Except(new[] { "Manager" }), result.fnGetMissingEndpoints());
            Assert.Equal(arrAll.Except(new[] { "GWA" }), result.fnGetMissingPhysicalPaths());
            Assert.Equal(arrAll.Except(new[] { "GWP Hybrid" }), result.fnGetMissingBindings());
            Assert.Equal(arrAll.Except(new[] { "Hybrid Tools" }), result.fnGetMissingSni());
            Assert.Equal(arrAll.Except(new[] { "Workspace" }), result.fnGetMissingSsl());
            Assert.Equal(arrAll.Except(new[] { "Manager" }), result.fnGetMissingAppPoolUsers());
            Assert.Equal(arrAll.Except(new[] { "GWA" }), result.fnGetNotReachableWebsites());
        }

        [Fact]
        public void ExistingSiteChecksResult_OptionalSlotsAndEndpointMatching()
        {
            // Not deployed: no folder, or a folder without files.
            Directory.CreateDirectory(Path.Combine(strChecksRoot, "quatefen_adauth", "bin"));
            ExistingSiteChecksResult empty = new ExistingSiteChecksResult("h11site");
            Assert.Null(empty.workspace);
            Assert.Null(empty.adauth);
            Assert.Equal(new[] { "Manager", "GWA", "GWP Hybrid", "Hybrid Tools" }, empty.fnGetMissingEndpoints());

            // One file under bin is enough for each optional slot to be built; "Ad Auth" is listed
            // last.
            File.WriteAllText(Path.Combine(strChecksRoot, "quatefen_adauth", "bin", "ADAuth.dll"), "x");
            Directory.CreateDirectory(Path.Combine(strChecksRoot, "quatefen_collabservice", "bin"));
            File.WriteAllText(Path.Combine(strChecksRoot, "quatefen_collabservice", "bin", "a.dll"), "x");
            ExistingSiteChecksResult result = new ExistingSiteChecksResult("h11site");
            Assert.Equal(new[] { "Manager", "GWA", "GWP Hybrid", "Hybrid Tools", "Workspace", "Ad Auth" }, result.fnGetMissingEndpoints());

            // Slots in the same order as arrEndpointFolders, which is arrFolders plus the adauth
            // folder.
            EndpointResult[] arrSlots = { result.manager, result.gwa, result.gwpHybrid, result.hybridTools, result.workspace, result.adauth };
            string[] arrEndpointFolders = arrFolders.Concat(new[] { "quatefen_adauth" }).ToArray();
            for (int i = 0; i < arrEndpointFolders.Length; i++)
            {
                string strPhysicalPath = Path.Combine(strChecksRoot, arrEndpointFolders[i]);
                Directory.CreateDirectory(strPhysicalPath);
                QuatefenSiteEndpoint endpoint = new QuatefenSiteEndpoint();
                // Only the physical path is set, so the match is made from the folder alone.
                endpoint.setPhysicalPath(strPhysicalPath);
                // Assert.Same: the method returns the slot object itself, so changes made to it
                // reach the result.
                Assert.Same(arrSlots[i], result.fnGetEndpointResultUsingEndpoint(endpoint));
            }
            // An endpoint with no path, on a result without optional slots, matches nothing and
            // gives null.
            Assert.Null(empty.fnGetEndpointResultUsingEndpoint(new QuatefenSiteEndpoint()));
        }

        [Fact]
        public void EndpointResult_CountsFailedWebConfigKeys()
        {
            EndpointResult endpointResult = new EndpointResult();
            // The constructor leaves webConfigResult as a list that can be added to.
            foreach (bool b in new[] { false, true, false })
                endpointResult.webConfigResult.Add(new KeyValuePair<string, bool>("key", b));
            // Two of the three entries are false, so the count is 2.
            Assert.Equal(2, endpointResult.fnGetCountOfFailedWebConfig());
            endpointResult.webConfigResult = null;
            // A null list gives -1, which keeps it apart from zero failed keys.
            Assert.Equal(-1, endpointResult.fnGetCountOfFailedWebConfig());
        }

        [Fact]
        public void QuatefenConfigResult_ConsolidatesAllSevenChecks()
        {
            QuatefenConfigResult configResult = new QuatefenConfigResult
            {
                bHasSecuredDocumentFolder = true, bHasIndividualFolder = true, bHasCorporateFolder = true, bHasCorrectEmailHtml = true,
                bHasEmailServerSet = true, bHasPrivateGssKey = true, bHasPrivateGssValue = true,
            };
            Assert.True(configResult.fnConsolidatedResult());
            // One false flag out of seven makes the consolidated result false.
            configResult.bHasPrivateGssValue = false;
            Assert.False(configResult.fnConsolidatedResult());
        }
    }
}
