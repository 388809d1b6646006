/*
 * Tests the job that writes endpoints of a new site into IIS, its rollback, and the solid-site
 * check. Each test uses its own site name, and fnClean removes that site's pfx files, package
 * folders and the host config before the test and again in finally. fnMakeConfiguration builds a
 * NewSiteConfiguration as a caller does; NewSiteManager.fnAddEndpointsToIIS commits it, and a new
 * ServerManager reads back sites, bindings, pools and authentication sections. The rollback test
 * runs the add job, undoes it through NewSiteProcessException.fnRollback at one stage, reruns the
 * job, then undoes it at a later stage.
 */
using Microsoft.Web.Administration;
using RenneNo.Core.Enums;
using RenneNo.Core.Exceptions;
using RenneNo.Core.Models;
using RenneNo.Core.Sites;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace RenneNo.Core.Tests
{
    /// <summary>
    /// The jobs that write and read IIS's configuration: endpoints of a new site, their rollback,
    /// and the solid-site check. A second ServerManager reads what a job committed.
    /// </summary>
    public class IisEndpointTests
    {
        private const string strHostConfig = "applicationHost.config";
        /// <summary>
        /// Index i here pairs with index i of fnEndpointNames: manager, gwa, gwphybrid,
        /// hybridtools, workspace (collab service folder), adauth.
        /// </summary>
        private static readonly string[] arrPackages = { "quatefen_manager", "quatefen_gwa", "quatefen_gwp_hybrid", "quatefen_hybrid_tools", "quatefen_collabservice", "quatefen_adauth" };

        /// <summary>The package folder fnAddEndpointsToIIS names for a site.</summary>
        private static string fnPackageFolder(string strSite, string strPackage) => $"C:\\inetpub\\VirtualHosts\\{strSite}\\{strPackage}";

        /// <summary>
        /// For "h45site" these run from "h45site-manager.h45.example.org" to
        /// "h45site-adauth.h45.example.org"; the job is expected to use each as both site name and
        /// pool name.
        /// </summary>
        private static string[] fnEndpointNames(string strSite) =>
            new[] { "manager", "gwa", "gwphybrid", "hybridtools", "workspace", "adauth" }.Select(s => $"{strSite}-{s}.h45.example.org").ToArray();

        private static void fnClean(string strSite)
        {
            TestSupport.fnDelete(strHostConfig);
            TestSupport.fnDelete(strSite + ".pfx");
            TestSupport.fnDelete(strSite + ".pfx.ca");
            foreach (string strPackage in arrPackages)
                TestSupport.fnDelete(fnPackageFolder(strSite, strPackage));
        }

        /// <summary>A configuration built as a caller does, with the optional endpoints when asked.</summary>
        private static NewSiteConfiguration fnMakeConfiguration(string strSite, int iPort, bool bAllEndpoints, string strPfxPath = null)
        {
            NewSiteConfiguration newSiteConfiguration = new NewSiteConfiguration(strSite, iPort);
            newSiteConfiguration.fnSetDomainName("h45.example.org");
            // Each name carries the port, e.g. "h45site-manager.h45.example.org:8443"; with a
            // certificate, that port is expected to turn up in the binding information.
            string[] arrNames = fnEndpointNames(strSite).Select(s => s + ":" + iPort).ToArray();
            // Six names add the workspace and adauth endpoints; four give the core endpoints only.
            if (bAllEndpoints)
                newSiteConfiguration.fnSetEndpointNames(arrNames[0], arrNames[1], arrNames[2], arrNames[3], arrNames[4], arrNames[5]);
            else
                newSiteConfiguration.fnSetEndpointNames(arrNames[0], arrNames[1], arrNames[2], arrNames[3]);
            // Without a pfx path no certificate is set, and the job then binds plain http on port
            // 80.
            if (strPfxPath != null)
                newSiteConfiguration.fnSetCertificate(strPfxPath, "h45pfx");
            return newSiteConfiguration;
        }

        /// <summary>
        /// A substring match is enough because the test site names (h45site, h45plain, h45roll) do
        /// not contain one another.
        /// </summary>
        private static bool fnAnySiteOrPool(string strSite)
        {
            // A new ServerManager reads what is committed, not what an earlier instance holds in
            // memory.
            ServerManager serverManager = new ServerManager();
            return serverManager.Sites.Any(s => s.Name.Contains(strSite)) || serverManager.ApplicationPools.Any(a => a.Name.Contains(strSite));
        }

        [Fact]
        public void AddEndpointsToIIS_WithCertificate_AddsHttpsSniSitesAndAdAuth()
        {
            const string strSite = "h45site";
            fnClean(strSite);
            try
            {
                TestSupport.fnEnsureMachineStore();
                foreach (string strPackage in arrPackages)
                    Directory.CreateDirectory(fnPackageFolder(strSite, strPackage));
                // The wildcard subject covers all six host names, so one certificate serves every
                // endpoint.
                NewSiteConfiguration newSiteConfiguration = fnMakeConfiguration(strSite, 8443, true, TestSupport.fnMakePfx(strSite + ".pfx", "*.h45.example.org", "h45pfx"));
                Assert.NotNull(newSiteConfiguration.certificate);

                // strError is passed as the assert message, so a failure shows the job's own
                // error.
                Assert.True(NewSiteManager.GetInstance().fnAddEndpointsToIIS(newSiteConfiguration, out string strError), strError);

                ServerManager serverManager = new ServerManager();
                string[] arrNames = fnEndpointNames(strSite);
                for (int i = 0; i < arrNames.Length; i++)
                {
                    // Single also checks that the job added exactly one site per name.
                    Site site = serverManager.Sites.Single(s => s.Name == arrNames[i]);
                    Application application = site.Applications.Single();
                    Assert.Equal(fnPackageFolder(strSite, arrPackages[i]), application.VirtualDirectories.Single().PhysicalPath);
                    Assert.Equal(arrNames[i], application.ApplicationPoolName);
                    Assert.Equal(arrNames[i], site.ApplicationDefaults.ApplicationPoolName);
                    Assert.True(serverManager.ApplicationPools[arrNames[i]].Enable32BitAppOnWin64);

                    Binding binding = site.Bindings.Single();
                    Assert.Equal("https", binding.Protocol);
                    // For i = 1 this is "*:8443:h45site-gwa.h45.example.org".
                    Assert.Equal("*:8443:" + arrNames[i], binding.BindingInformation);
                    Assert.Equal(newSiteConfiguration.certificate.GetCertHash(), binding.CertificateHash);
                    Assert.Equal(SslFlags.Sni, binding.SslFlags);
                }

                // Only the adauth endpoint is switched to Windows authentication, NTLM first.
                Microsoft.Web.Administration.Configuration configuration = serverManager.GetApplicationHostConfiguration();
                string strAdAuth = arrNames[5];
                // The section value comes back as a boxed bool, so it is compared with a bool
                // literal.
                Assert.Equal(false, configuration.GetSection("system.webServer/security/authentication/anonymousAuthentication", strAdAuth)["enabled"]);
                ConfigurationSection windowsAuthentication = configuration.GetSection("system.webServer/security/authentication/windowsAuthentication", strAdAuth);
                Assert.Equal(true, windowsAuthentication["enabled"]);
                // The provider order is checked too: NTLM before Negotiate.
                Assert.Equal(new object[] { "NTLM", "Negotiate" }, windowsAuthentication.GetCollection("providers").Select(e => e["value"]).ToArray());
                // The manager's location has no windowsAuthentication value of its own, so it
                // reads null.
                Assert.Null(configuration.GetSection("system.webServer/security/authentication/windowsAuthentication", arrNames[0])["enabled"]);
            }
            finally
            {
                fnClean(strSite);
            }
        }

        [Fact]
        public void AddEndpointsToIIS_WithoutCertificate_BindsHttpOn80_AndFailsOnAMissingFolder()
        {
            const string strSite = "h45plain";
            fnClean(strSite);
            try
            {
                TestSupport.fnEnsureMachineStore();
                // Only the first three folders exist; the hybrid tools folder is missing.
                foreach (string strPackage in arrPackages.Take(3))
                    Directory.CreateDirectory(fnPackageFolder(strSite, strPackage));
                // Port 8080 and no pfx, so the job takes the http path.
                NewSiteConfiguration newSiteConfiguration = fnMakeConfiguration(strSite, 8080, false);

                // The hybrid tools folder is missing: nothing is committed.
                Assert.False(NewSiteManager.GetInstance().fnAddEndpointsToIIS(newSiteConfiguration, out string strError));
                // The error names the first missing folder's full path.
                Assert.Equal("Directory not found at - C:\\inetpub\\VirtualHosts\\h45plain\\quatefen_hybrid_tools.", strError);
                // No site or pool with this name exists after the failure, so nothing was written
                // before the folder check failed.
                Assert.False(fnAnySiteOrPool(strSite));

                Directory.CreateDirectory(fnPackageFolder(strSite, arrPackages[3]));
                Assert.True(NewSiteManager.GetInstance().fnAddEndpointsToIIS(newSiteConfiguration, out strError), strError);

                ServerManager serverManager = new ServerManager();
                string[] arrNames = fnEndpointNames(strSite).Take(4).ToArray();
                // Sites are expected in the order the endpoints were added: manager, gwa,
                // gwphybrid, hybridtools.
                Assert.Equal(arrNames, serverManager.Sites.Select(s => s.Name).Where(s => s.Contains(strSite)).ToArray());
                foreach (string strName in arrNames)
                {
                    Binding binding = serverManager.Sites.Single(s => s.Name == strName).Bindings.Single();
                    Assert.Equal("http", binding.Protocol);
                    // Without a certificate the port is 80, whatever port the endpoint names
                    // carry.
                    Assert.Equal(80, binding.EndPoint.Port);
                    // The endpoint name becomes the host header.
                    Assert.Equal(strName, binding.Host);
                    Assert.Null(binding.CertificateHash);
                }
            }
            finally
            {
                fnClean(strSite);
            }
        }

        [Fact]
        public void Rollback_RemovesTheSites_AndAtAppPoolUsersAlsoThePools()
        {
            const string strSite = "h45roll";
            fnClean(strSite);
            try
            {
                TestSupport.fnEnsureMachineStore();
                foreach (string strPackage in arrPackages)
                    Directory.CreateDirectory(fnPackageFolder(strSite, strPackage));
                // The rollback reaches the certificate stage, which needs the site's certificate file.
                NewSiteConfiguration newSiteConfiguration = fnMakeConfiguration(strSite, 443, true, TestSupport.fnMakePfx(strSite + ".pfx", "*.h45.example.org", "h45pfx"));
                string[] arrNames = fnEndpointNames(strSite);
                Assert.True(NewSiteManager.GetInstance().fnAddEndpointsToIIS(newSiteConfiguration, out string strError), strError);

                // Undoing the endpoints stage removes the sites; the pools go at the app pool users stage.
                Assert.True(new NewSiteProcessException(NewSiteProcessExceptionCode.AddEndpointsIISException, "h45").fnRollback(newSiteConfiguration, new List<string>()));
                ServerManager serverManager = new ServerManager();
                Assert.DoesNotContain(serverManager.Sites, s => s.Name.Contains(strSite));
                // All six pools are left, in the order they were created.
                Assert.Equal(arrNames, serverManager.ApplicationPools.Select(a => a.Name).Where(s => s.Contains(strSite)).ToArray());

                // A second run takes the pools that are left.
                Assert.True(NewSiteManager.GetInstance().fnAddEndpointsToIIS(newSiteConfiguration, out strError), strError);
                Assert.Equal(arrNames.Length, new ServerManager().Sites.Count(s => s.Name.Contains(strSite)));

                // The app pool users stage is further along, so its rollback removes both the
                // sites and the pools.
                Assert.True(new NewSiteProcessException(NewSiteProcessExceptionCode.AppPoolUsersToDirectoriesException, "h45").fnRollback(newSiteConfiguration, new List<string>()));
                Assert.False(fnAnySiteOrPool(strSite));
            }
            finally
            {
                fnClean(strSite);
            }
        }

        [Fact]
        public void IsSolidSite_NeedsBothRoots_TheFourCoreFolders_AndARegistrationForEach()
        {
            const string strSite = "h45solid";
            string strAppliance = Path.Combine("C:\\appliancefolder", strSite);
            string strRoot = Path.Combine("C:\\inetpub\\VirtualHosts", strSite);
            // Records whether the parent folders existed, so finally deletes them only when this
            // test made them.
            bool bHadAppliance = Directory.Exists("C:\\appliancefolder"), bHadVirtualHosts = Directory.Exists("C:\\inetpub\\VirtualHosts");
            string[] arrCore = arrPackages.Take(4).Select(s => Path.Combine(strRoot, s)).ToArray();
            TestSupport.fnDelete(strHostConfig);
            TestSupport.fnDelete(strAppliance);
            TestSupport.fnDelete(strRoot);
            try
            {
                Directory.CreateDirectory(strAppliance);
                foreach (string strFolder in arrCore)
                    Directory.CreateDirectory(strFolder);
                ServerManager serverManager = new ServerManager();
                // Three of the four core folders are registered; the fourth has none, so the site
                // is not solid.
                for (int i = 0; i < 3; i++)
                    serverManager.Sites.Add($"{strSite}-{i}.h45.example.org", arrCore[i], 443);
                serverManager.CommitChanges();
                Assert.False(QuatefenSite.fnIsSolidSite(strSite));

                // The registration may differ in case.
                serverManager.Sites.Add($"{strSite}-3.h45.example.org", arrCore[3].ToUpper(), 443);
                serverManager.CommitChanges();
                Assert.True(QuatefenSite.fnIsSolidSite(strSite));

                // A missing core folder fails the check; restoring it and removing the appliance
                // folder fails it too, so both roots are required.
                Directory.Delete(arrCore[1]);
                Assert.False(QuatefenSite.fnIsSolidSite(strSite));
                Directory.CreateDirectory(arrCore[1]);
                Directory.Delete(strAppliance);
                Assert.False(QuatefenSite.fnIsSolidSite(strSite));
            }
            finally
            {
                TestSupport.fnDelete(strHostConfig);
                TestSupport.fnDelete(strAppliance);
                TestSupport.fnDelete(strRoot);
                if (!bHadAppliance) TestSupport.fnDelete("C:\\appliancefolder");
                if (!bHadVirtualHosts) TestSupport.fnDelete("C:\\inetpub\\VirtualHosts");
            }
        }
    }
}
