/*
 * Tests NewSiteManager's new-site jobs against real paths on the test machine. The jobs covered
 * are certificate checks, reading a certificate's expiry, unzipping and moving packages,
 * installing the certificate, writing Web.config and sign-service settings, the hosts block and
 * directory permissions. Each test lays out the files it needs, runs one job, and compares the
 * result and the exact out error text. It then removes what it made in a finally block, so a
 * failed assertion does not leave files behind for the next test. fnMakeSite, Packages and
 * InstallersFolder are internal static so RollbackTests can build the same site and folder layout.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Ionic.Zip;
using KSecure;
using RenneNo.Core.Common;
using RenneNo.Core.Models;
using RenneNo.Core.Sites;
using Xunit;

namespace RenneNo.Core.Tests
{
    /// <summary>
    /// NewSiteManager's new-site jobs for the site "h10site" (versions in
    /// data/update-server/applianceupdates/h10site/versions.json) on the domain "h10.example".
    /// </summary>
    public class NewSiteTests
    {
        /// <summary>
        /// Taken from GetInstance rather than constructed, so every test in the class calls its
        /// jobs through this one reference.
        /// </summary>
        private readonly NewSiteManager manager = NewSiteManager.GetInstance();

        /// <summary>
        /// Each entry is "&lt;folder&gt;.v&lt;version&gt;". The full name is used for the zip file
        /// and the unzip folder, and the part before the first dot is used for the web-root folder.
        /// Order matters: the move job reports Packages[0] first, the unzip test removes
        /// Packages[1], and RollbackTests uses Packages[4].
        /// </summary>
        internal static readonly string[] Packages = { "quatefen_manager.v1.2", "quatefen_gwa.v1.3", "quatefen_gwp_hybrid.v1.4", "quatefen_hybrid_tools.v1.5", "quatefen_collabservice.v1.6" };

        /// <summary>
        /// Evaluated on every read, so it follows whatever strInstallersPath holds at that moment.
        /// The "h10site" subfolder matches the site name that fnMakeSite gives.
        /// </summary>
        internal static string InstallersFolder => Path.Combine(ApplicationConfiguration.GetInstance().strInstallersPath, "h10site");

        /// <summary>
        /// The port defaults to 8443 and ends up in the expected Web.config URLs. The five endpoint
        /// names appear in the hosts block in this same order: mgr, gwa, gwp, tools, ws.
        /// </summary>
        internal static NewSiteConfiguration fnMakeSite(int iPort = 8443)
        {
            NewSiteConfiguration site = new NewSiteConfiguration("h10site", iPort);
            site.fnSetDomainName("h10.example");
            site.fnSetEndpointNames("mgr.h10.example", "gwa.h10.example", "gwp.h10.example", "tools.h10.example", "ws.h10.example");
            return site;
        }

        /// <summary>
        /// Asserts that the string overload rejects the file, then returns its message, so each
        /// call in the test checks both the false result and the exact text.
        /// </summary>
        private string fnCertificateError(string strPath, string strPassword)
        {
            Assert.False(manager.isCertificateValid("h10site", "h10.example", strPath, strPassword, out string strError));
            return strError;
        }

        [Fact]
        public void isCertificateValid_ChecksFileOpeningValidityAndDomain()
        {
            // The expired file is made with a validity window that has already ended, as the
            // expiry message asserted below requires.
            string good = TestSupport.fnMakePfx("h10good.pfx", "*.h10.example", "pw"), expired = TestSupport.fnMakePfx("h10expired.pfx", "*.h10.example", "pw", -30, -1);
            string other = TestSupport.fnMakePfx("h10other.pfx", "*.other.example", "pw");
            // The .p12 copy holds the same bytes as a valid pfx but is still rejected as "no valid
            // .pfx file". So the path's extension is checked as well as the content.
            File.Copy(good, "h10good.p12", true);
            try
            {
                NewSiteConfiguration site = new NewSiteConfiguration();
                // A leading space and upper case in the domain still pass the site-form check.
                site.fnSetDomainName(" H10.example");
                site.fnSetCertificate(good, "pw");
                Assert.True(manager.isCertificateValid(site, out string strError), strError);
                // On success the error is the empty string, not null.
                Assert.Equal("", strError);
                Assert.True(manager.isCertificateValid("h10site", "h10.example", good, "pw", out strError), strError);

                // An empty path is reported before any attempt to open a file.
                Assert.Equal("Please enter a path for Certificate File.", fnCertificateError("", "pw"));
                Assert.Equal("There seems to be no valid .pfx file with the given path. Please check.", fnCertificateError("h10good.p12", "pw"));
                // Mono's message for a wrong password names no password, so it is handed on as it is.
                Assert.NotEmpty(fnCertificateError(good, "wrong"));
                // The expected date is read back from the file through ToShortDateString, so the
                // message follows the current culture's short date format.
                Assert.Equal($"The certificate has already expired on '{new X509Certificate2(expired, "pw").NotAfter.ToShortDateString()}'.", fnCertificateError(expired, "pw"));
                // The message quotes the certificate's own subject and the site domain prefixed
                // with "*.".
                Assert.Equal("The certificate you have given is for domain '*.other.example'. Please provide a valid certificate for domain '*.h10.example'.", fnCertificateError(other, "pw"));
            }
            finally
            {
                // Every path is handed to fnDelete, including the .p12 copy, whether or not an
                // earlier step created it.
                foreach (string strPath in new[] { good, expired, other, "h10good.p12" })
                    TestSupport.fnDelete(strPath);
            }
        }

        [Fact]
        public void fnGetExpirationDateFromCertificateFile_ReadsTheExpiryWithTheEncryptedPassword()
        {
            string pfx = TestSupport.fnMakePfx("h10expiry.pfx", "*.h10.example", "pw", -1, 100);
            try
            {
                // The job takes the password encrypted with SymmIOS under Constants.IOSEXCHANGE,
                // not in plain text, and must decrypt it before opening the file.
                string strEncrypted = SymmIOS.Encrypt("pw", Constants.IOSEXCHANGE);
                Assert.Equal(new X509Certificate2(pfx, "pw").NotAfter.ToShortDateString(), manager.fnGetExpirationDateFromCertificateFile(pfx, strEncrypted));
                // A file that does not exist yields an empty string rather than an exception.
                Assert.Equal("", manager.fnGetExpirationDateFromCertificateFile("h10missing.pfx", strEncrypted));
            }
            finally
            {
                TestSupport.fnDelete(pfx);
            }
        }

        [Fact]
        public void fnUnzipLocalBinaries_ExtractsEachVersionIntoAFolderNamedAfterIt()
        {
            string strFolder = InstallersFolder;
            // Removes leftovers from earlier runs so the job starts from an empty installers
            // folder.
            TestSupport.fnDelete(strFolder);
            Directory.CreateDirectory(strFolder);
            try
            {
                // The password is the placeholder itself: the stand-in's Decrypt hands back what is no encrypted text.
                foreach (string strPackage in Packages)
                    using (ZipFile zip = new ZipFile { Password = "YOUR_ENCRYPTED_ARCHIVE_PASSWORD" })
                    {
                        // Each archive holds one Web.config whose text is the package name. After
                        // extraction, the content proves which archive landed in which folder.
                        zip.AddEntry("Web.config", strPackage);
                        // The archive is named after the full package, for example
                        // quatefen_gwa.v1.3.zip, directly inside the installers folder.
                        zip.Save(Path.Combine(strFolder, strPackage + ".zip"));
                    }
                NewSiteConfiguration site = fnMakeSite();
                Assert.True(manager.fnUnzipLocalBinaries(site, out string strError), strError);
                foreach (string strPackage in Packages)
                    Assert.Equal(strPackage, File.ReadAllText(Path.Combine(strFolder, strPackage, "Web.config")));

                // After a full successful run, the second package's zip is removed. The job then
                // fails, and the message gives that zip's full path.
                string strMissing = Path.Combine(strFolder, Packages[1] + ".zip");
                File.Delete(strMissing);
                Assert.False(manager.fnUnzipLocalBinaries(site, out strError));
                Assert.Equal($"Expected zip file not found at path - {strMissing}.", strError);
            }
            finally
            {
                TestSupport.fnDelete(strFolder);
            }
        }

        [Fact]
        public void fnMoveUnzippedBinaries_MovesEachPackageIntoTheSiteWebRoot()
        {
            // The web root is a fixed path under C:\inetpub\VirtualHosts plus the site name, not
            // taken from configuration.
            string strFolder = InstallersFolder, strWebRoot = Path.Combine("C:\\inetpub\\VirtualHosts", "h10site");
            // Recorded so that cleanup deletes only what this test created: just the site folder
            // if VirtualHosts already existed, otherwise the whole VirtualHosts tree.
            bool bHadVirtualHosts = Directory.Exists("C:\\inetpub\\VirtualHosts");
            TestSupport.fnDelete(strFolder);
            TestSupport.fnDelete(strWebRoot);
            try
            {
                foreach (string strPackage in Packages)
                {
                    Directory.CreateDirectory(Path.Combine(strFolder, strPackage));
                    File.WriteAllText(Path.Combine(strFolder, strPackage, "Web.config"), strPackage);
                }
                // A leftover folder in the web root must be gone after the move, so the job clears
                // the web root before moving packages in.
                Directory.CreateDirectory(Path.Combine(strWebRoot, "stale"));
                NewSiteConfiguration site = fnMakeSite();
                Assert.True(manager.fnMoveUnzippedBinaries(site, out string strError), strError);
                foreach (string strPackage in Packages)
                {
                    // The destination folder is the package name up to its first dot, for example
                    // quatefen_gwp_hybrid.v1.4 becomes quatefen_gwp_hybrid.
                    Assert.Equal(strPackage, File.ReadAllText(Path.Combine(strWebRoot, strPackage.Split('.')[0], "Web.config")));
                    // The source folders no longer exist, so the packages were moved rather than
                    // copied.
                    Assert.False(Directory.Exists(Path.Combine(strFolder, strPackage)));
                }
                Assert.False(Directory.Exists(Path.Combine(strWebRoot, "stale")));

                // The unpacked folders have moved away, so a second run finds none.
                Assert.False(manager.fnMoveUnzippedBinaries(site, out strError));
                // The message names the first package's folder, so packages are checked in
                // Packages order and the job stops at the first one missing.
                Assert.Equal($"Expected unzipped binaries not found at - {Path.Combine(strFolder, Packages[0])}.", strError);
            }
            finally
            {
                TestSupport.fnDelete(strFolder);
                TestSupport.fnDelete(bHadVirtualHosts ? strWebRoot : "C:\\inetpub\\VirtualHosts");
            }
        }

        [Fact]
        public void fnInstallCertificate_AddsToTheMachineStoreAndWritesTheMarker()
        {
            TestSupport.fnEnsureMachineStore();
            string pfx = TestSupport.fnMakePfx("h10install.pfx", "*.h10.example", "pw");
            // The marker file is named after the domain with a leading dot and sits under
            // ProgramData; its content is encrypted text.
            string strMarker = "C:\\ProgramData\\QuatefenApplianceManagementTool\\.h10.example_certificate.txt";
            TestSupport.fnDelete(strMarker);
            NewSiteConfiguration site = new NewSiteConfiguration();
            site.fnSetCertificate(pfx, "pw");
            // Decrypts the marker with the same key the job uses. The assertion makes a plain-text
            // or unreadable marker fail the test.
            Func<string> fnMarker = () => { Assert.True(SymmIOS.Decrypt(File.ReadAllText(strMarker), Constants.IOSEXCHANGE, out string strText)); return strText; };
            try
            {
                // certutil runs on a thread through cmd, which this machine lacks: its output has
                // no "successfully", so the job reports false once the store and marker are done.
                Assert.False(manager.fnInstallCertificate(site, out string strError));
                // The error stays empty even though the result is false.
                Assert.Equal("", strError);
                using (X509Store store = TestSupport.fnOpenMachineStore())
                    Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, site.certificate.Thumbprint, false));
                // The first install writes the certificate's hash string, its thumbprint, into the
                // marker in encrypted form.
                Assert.Equal(site.certificate.GetCertHashString(), fnMarker());

                // On a second run, with the certificate already in the store, the marker is
                // rewritten to the text "false" in place of the hash.
                Assert.False(manager.fnInstallCertificate(site, out strError));
                Assert.Equal("false", fnMarker());
            }
            finally
            {
                // Removes the certificate by thumbprint so the machine store ends as it began,
                // even when an assertion above failed.
                using (X509Store store = TestSupport.fnOpenMachineStore())
                    store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, site.certificate.Thumbprint, false));
                TestSupport.fnDelete(strMarker);
                TestSupport.fnDelete(pfx);
            }
        }

        /// <summary>The appSettings of an XML file as "key=value;..." in document order.</summary>
        private static string fnAppSettings(string strPath)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(strPath);
            // GetAttribute returns an empty string for an absent attribute, so an entry without a
            // value still shows up, as "key=".
            return string.Join(";", xmlDocument.SelectNodes("configuration/appSettings/add").Cast<XmlElement>().Select(e => e.GetAttribute("key") + "=" + e.GetAttribute("value")));
        }

        [Fact]
        public void fnAddValuesToWebConfigs_WritesEachPackagesUrls()
        {
            // These are the package names up to the first dot, the folder names that the move job
            // produces.
            string[] folders = { "quatefen_manager", "quatefen_gwa", "quatefen_gwp_hybrid", "quatefen_hybrid_tools", "quatefen_collabservice" };
            // File.WriteAllText does not create folders, so these package folders under the
            // h10site web root must already exist when the test runs.
            Func<string, string> fnPath = strFolder => $"C:\\inetpub\\VirtualHosts\\h10site\\{strFolder}\\Web.config";
            try
            {
                // Every file starts with one gwa_url entry valued "old". This shows which packages
                // have that entry replaced in place and which leave it untouched.
                foreach (string strFolder in folders)
                    File.WriteAllText(fnPath(strFolder), "<configuration><appSettings><add key=\"gwa_url\" value=\"old\" /></appSettings></configuration>");
                Assert.True(manager.fnAddValuesToWebConfigs(fnMakeSite(8443), out string strError), strError);
                // The central gwp URL is a fixed address, not built from the site's endpoint
                // names.
                string mgr = "https://mgr.h10.example:8443", gwa = "https://gwa.h10.example:8443", gwp = "https://gwp.h10.example:8443", central = "https://gwp.vendor.example/";
                // The manager's existing gwa_url is overwritten in place. The other keys are
                // appended after it in this order, and collabserver_url is built from the ws
                // endpoint.
                Assert.Equal($"gwa_url={gwa};gwp_url={gwp};collabserver_url=https://ws.h10.example:8443;manager_url={mgr}", fnAppSettings(fnPath("quatefen_manager")));
                // The gwa package keeps the old gwa_url and gets a manager entry under the key
                // newmanager.
                Assert.Equal($"gwa_url=old;gwp_url={gwp};newmanager={mgr}", fnAppSettings(fnPath("quatefen_gwa")));
                // The gwp_hybrid package's gwp_url points at the central address, not at the
                // site's gwp endpoint.
                Assert.Equal($"gwa_url={gwa};manager_url={mgr};gwp_url={central}", fnAppSettings(fnPath("quatefen_gwp_hybrid")));
                Assert.Equal($"gwa_url={gwa};manager_url={mgr}", fnAppSettings(fnPath("quatefen_hybrid_tools")));
                // The collab service keeps the old gwa_url, and its gwp_url is the central
                // address.
                Assert.Equal($"gwa_url=old;gwp_url={central};manager_url={mgr}", fnAppSettings(fnPath("quatefen_collabservice")));

                // On 443 (and 80) no port is appended.
                Assert.True(manager.fnAddValuesToWebConfigs(fnMakeSite(443), out strError), strError);
                // With port 443, the URLs are plain https with no ":443" suffix.
                Assert.Equal("gwa_url=https://gwa.h10.example;manager_url=https://mgr.h10.example", fnAppSettings(fnPath("quatefen_hybrid_tools")));

                File.Delete(fnPath("quatefen_gwa"));
                // With the gwa file removed, the job fails, and the message it gives names the
                // manager package's Web.config path.
                Assert.False(manager.fnAddValuesToWebConfigs(fnMakeSite(443), out strError));
                Assert.Equal($"Web.config file not found at - {fnPath("quatefen_manager")}.", strError);
            }
            finally
            {
                foreach (string strFolder in folders)
                    TestSupport.fnDelete(fnPath(strFolder));
            }
        }

        [Fact]
        public void fnReconfigureSecureSignConfig_AndFnAddValuesToSecureSignConfig_RegisterTheSiteOnce()
        {
            // A fixed install path under Program Files (x86). The test deletes it both before and
            // after running.
            const string strConfig = "C:\\Program Files (x86)\\Quatefen Limited\\Quatefen Secure Sign Service\\SecureSignService.exe.config";
            // A minimal config with an empty configSections and one other site already listed in
            // configuredsites, used to show that h10site is appended after it.
            const string strFresh = "<configuration>\n  <configSections>\n  </configSections>\n  <appSettings>\n    <add key=\"configuredsites\" value=\"h10sitewest\" />\n  </appSettings>\n</configuration>\n";
            // Loads the config, checks the site's section and its declaration are there once, and gives configuredsites.
            Func<XmlDocument, string> fnCheckOnce = xmlConfig =>
            {
                // Loads into the document the caller passed in, so the caller can go on to inspect
                // the same document.
                xmlConfig.Load(strConfig);
                XmlElement section = (XmlElement)Assert.Single(xmlConfig.SelectNodes("configuration/configSections/section[@name='h10site']").Cast<XmlNode>());
                Assert.Equal("System.Configuration.NameValueSectionHandler", section.GetAttribute("type"));
                Assert.Single(xmlConfig.SelectNodes("configuration/h10site").Cast<XmlNode>());
                return GXmlWorker.fnReadKeyValueFromXml(xmlConfig, "configuredsites", "configuration/appSettings/");
            };
            TestSupport.fnDelete(strConfig);
            try
            {
                NewSiteConfiguration site = fnMakeSite();
                Assert.True(manager.fnReconfigureSecureSignConfig(site, out string strError), strError);
                Assert.True(manager.fnAddValuesToSecureSignConfig(site, out strError), strError);
                // With no config file, both jobs report success and neither one creates the file.
                Assert.False(File.Exists(strConfig));

                File.WriteAllText(strConfig, strFresh);
                Assert.True(manager.fnReconfigureSecureSignConfig(site, out strError), strError);
                // Running the job twice still leaves exactly one declaration, one section and one
                // list entry. The name is appended with a comma and no space.
                Assert.True(manager.fnReconfigureSecureSignConfig(site, out strError), strError);
                XmlDocument xmlConfig = new XmlDocument();
                Assert.Equal("h10sitewest,h10site", fnCheckOnce(xmlConfig));
                // The section holds the service's site and appliance templates, values encrypted.
                QuatefenDigitalSignService gdss = new QuatefenDigitalSignService(null);
                gdss.fnSetSiteName("h10site");
                Assert.Equal(gdss.templateSite.Concat(gdss.templateAppliance).Select(p => p.Key + "=" + p.Value),
                    xmlConfig.SelectNodes("configuration/h10site/add").Cast<XmlElement>().Select(e => e.GetAttribute("key") + "=" + ConfigReader.ConfigReader.DecryptText(e.GetAttribute("value"), "YOUR_CONFIG_ENCRYPTION_KEY")));
                // The second form finds all three parts written.
                Assert.True(manager.fnAddValuesToSecureSignConfig(site, out strError), strError);
                Assert.Equal("h10sitewest,h10site", fnCheckOnce(xmlConfig));

                File.WriteAllText(strConfig, strFresh);
                // On a fresh file, the add job by itself writes the declaration and the section
                // and appends the site to the list. Running it a second time adds nothing.
                Assert.True(manager.fnAddValuesToSecureSignConfig(site, out strError), strError);
                Assert.True(manager.fnAddValuesToSecureSignConfig(site, out strError), strError);
                // This job joins with a comma and a space, unlike the reconfigure job's plain
                // comma.
                Assert.Equal("h10sitewest, h10site", fnCheckOnce(xmlConfig));
                // The section it creates is empty; only the reconfigure job fills it with template
                // entries.
                Assert.False(xmlConfig.SelectSingleNode("configuration/h10site").HasChildNodes);
            }
            finally
            {
                TestSupport.fnDelete(strConfig);
            }
        }

        [Fact]
        public void fnMakeHostEntry_AddsOneBlockForTheEndpointsOnce()
        {
            const string strHosts = @"C:\Windows\System32\drivers\etc\hosts";
            // Saves the existing hosts text, or null when the file is absent, so the finally block
            // can either restore it or delete the file.
            string strBefore = File.Exists(strHosts) ? File.ReadAllText(strHosts) : null;
            // Replaces the file with a single localhost line so the whole expected text can be
            // compared exactly.
            File.WriteAllText(strHosts, "127.0.0.1 localhost");
            try
            {
                NewSiteConfiguration site = fnMakeSite();
                Assert.True(manager.fnMakeHostEntry(site, out string strError), strError);
                string nl = Environment.NewLine;
                string strExpected = $"127.0.0.1 localhost{nl}{nl}# Start Quatefen Appliance Configurations{nl}# Do not delete these entries{nl}{nl}"
                    + string.Concat(new[] { "mgr", "gwa", "gwp", "tools", "ws" }.Select(s => $"127.0.0.1 {s}.h10.example{nl}"))
                    + $"{nl}# End Quatefen Appliance Configurations{nl}{nl}";
                Assert.Equal(strExpected, File.ReadAllText(strHosts));

                // A second run finds the block already present and leaves the file byte-for-byte
                // unchanged.
                Assert.True(manager.fnMakeHostEntry(site, out strError), strError);
                Assert.Equal(strExpected, File.ReadAllText(strHosts));
            }
            finally
            {
                if (strBefore == null)
                    TestSupport.fnDelete(strHosts);
                else
                    File.WriteAllText(strHosts, strBefore);
            }
        }

        [Fact]
        public void fnAddAppPoolUsersToDirectories_ReportsThatAclsAreUnsupportedHere()
        {
            string strWebRoot = "C:\\inetpub\\VirtualHosts\\h10site";
            // The web root must exist so the job gets as far as reading the folder's access
            // control.
            Directory.CreateDirectory(strWebRoot);
            try
            {
                // Mono has no directory ACLs: GetAccessControl throws PlatformNotSupportedException.
                Assert.False(manager.fnAddAppPoolUsersToDirectories(fnMakeSite(), out string strError));
                // The error is the platform exception's own message, passed through unchanged.
                Assert.Equal("Operation is not supported on this platform.", strError);
            }
            finally
            {
                TestSupport.fnDelete(strWebRoot);
            }
        }
    }
}
