/*
 * Exercises the shared WindowsServicesManager instance against real folders under Program Files,
 * the configured installers folder and IIS through ServerManager, so every test changes machine
 * state and undoes it in a finally block. Each test builds its input files, calls one manager job,
 * then checks the files that job left behind. fnAppSettings produces the minimal config text the
 * jobs read and write. fnMakeSite writes a manager Web.config and registers an IIS site, and
 * fnRemoveSite undoes both. The unzip test downloads first, because the download is what names the
 * package that unzip and move then handle.
 */
using Microsoft.Web.Administration;
using RenneNo.Core.Appliance;
using RenneNo.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

namespace RenneNo.Core.Tests
{
    /// <summary>
    /// WindowsServicesManager's file jobs for GHS and GDSS: packages, settings and backups.
    /// </summary>
    public class WindowsServicesTests
    {
        /// <summary>
        /// The install folders of both services share one root, so deleting strRoot after a test
        /// also removes anything either service folder left behind.
        /// </summary>
        private const string strRoot = @"C:\Program Files (x86)\Quatefen Limited", strGHS = strRoot + @"\Quatefen Hybrid Service", strGDSS = strRoot + @"\QuatefenDigitalSignServiceHybrid";
        private const string strGHSConfig = strGHS + @"\QuatefenHybridService.exe.config", strGDSSConfig = strGDSS + @"\SecureSignService.exe.config";
        /// <summary>
        /// The mixed "\/" separators are kept exactly as written, because fnMakeSite and
        /// fnRemoveSite join sibling paths the same way, so the names they create and the names
        /// they delete match.
        /// </summary>
        private const string strSite = "h8site", strManager = @"C:\inetpub\VirtualHosts\/h8site/quatefen_manager";
        // Mono's XmlDocument.Load reads a C:\... path as a file URI and turns its '/' into '\'.
        private static readonly string strManagerLoadedAs = new XmlUrlResolver().ResolveUri(null, strManager + "/Web.config").LocalPath;
        /// <summary>
        /// GetInstance returns one shared manager, so its state, such as the version lists it
        /// reads, carries over from one test to the next.
        /// </summary>
        private readonly WindowsServicesManager manager = WindowsServicesManager.GetInstance();

        /// <summary>
        /// Resolves a name inside ApplicationConfiguration's installers folder, where these tests
        /// expect downloaded zips, unzipped packages and the kept ".temp" config.
        /// </summary>
        private static string fnInstallers(string strName) => Path.Combine(ApplicationConfiguration.GetInstance().strInstallersPath, strName);

        /// <summary>
        /// Values go in without XML escaping, so keys and values must contain no quotes or '&lt;';
        /// for example ("a","old-a") becomes &lt;add key="a" value="old-a"/&gt; inside appSettings.
        /// </summary>
        private static string fnAppSettings(IEnumerable<(string, string)> entries) =>
            "<configuration><configSections/><appSettings>" + string.Concat(entries.Select(e => $"<add key=\"{e.Item1}\" value=\"{e.Item2}\"/>")) + "</appSettings></configuration>";

        /// <summary>A site whose manager folder holds strWebConfig, registered in IIS.</summary>
        private static QuatefenSite fnMakeSite(string strWebConfig)
        {
            // Clearing first means a site left over from an interrupted run cannot sit beside the
            // new registration.
            fnRemoveSite();
            Directory.CreateDirectory(@"C:\appliancefolder\/" + strSite);
            Directory.CreateDirectory(strManager);
            File.WriteAllText(strManager + "/Web.config", strWebConfig);
            // The jobs only read it, so the name Mono loads gets the same text.
            File.WriteAllText(strManagerLoadedAs, strWebConfig);
            // Sites.Add only changes the in-memory list, and CommitChanges is what writes it to
            // the IIS configuration.
            ServerManager serverManager = new ServerManager();
            serverManager.Sites.Add("manager.h8site.example", strManager, 443);
            serverManager.CommitChanges();
            return new QuatefenSite(strSite);
        }

        private static void fnRemoveSite()
        {
            ServerManager serverManager = new ServerManager();
            // ToList takes a copy first, so Remove does not alter the collection while it is being
            // enumerated.
            serverManager.Sites.Where(s => s.Name == "manager.h8site.example").ToList().ForEach(serverManager.Sites.Remove);
            serverManager.CommitChanges();
            // applicationHost.config is deleted only when no site and no pool remain, so a file
            // that still holds other registrations is kept.
            if (serverManager.Sites.Count == 0 && serverManager.ApplicationPools.Count == 0)
                TestSupport.fnDelete("applicationHost.config");
            foreach (string strPath in new[] { @"C:\appliancefolder\/" + strSite, @"C:\inetpub\VirtualHosts\/" + strSite, strManagerLoadedAs })
                TestSupport.fnDelete(strPath);
            // Each parent folder is removed only when empty, so content that existed before the
            // test survives.
            foreach (string strParent in new[] { @"C:\appliancefolder\", @"C:\inetpub\VirtualHosts\" })
                if (Directory.Exists(strParent) && !Directory.EnumerateFileSystemEntries(strParent).Any())
                    Directory.Delete(strParent);
        }

        [Fact]
        public void UnzipAndMove_PutThePackageInItsFolder()
        {
            // Each tuple holds a package name, its executable, its install folder and the unzip
            // and move jobs; the first row's casts fix the delegate types for the whole array.
            var forms = new[]
            {
                ("QuatefenHybridService.v2.0.0", "QuatefenHybridService.exe", strGHS + @"\", (Func<bool>)manager.fnUnzipGHS, (Func<bool>)manager.fnMoveGHS),
                ("QuatefenDigitalSignService.v2.0.0", "SecureSignService.exe", strGDSS + @"\", manager.fnUnzipGDSS, manager.fnMoveGDSS),
            };
            try
            {
                // The download names the package; the test's own package then takes its place.
                using (var downloaded = new CountdownEvent(2))
                {
                    // The countdown starts at 2 and reaches zero only after both completion
                    // callbacks signal, and Wait gives them 30 seconds in all.
                    Assert.True(manager.fnDownloadGHS(null, (s, e) => downloaded.Signal()));
                    Assert.True(manager.fnDownloadGDSS(null, (s, e) => downloaded.Signal()));
                    Assert.True(downloaded.Wait(30000));
                }
                foreach (var (strPackage, strExe, strFolder, fnUnzip, fnMove) in forms)
                {
                    // Leftovers from earlier runs are cleared, so the asserts below see only this
                    // pass's output.
                    TestSupport.fnDelete(fnInstallers(strPackage));
                    TestSupport.fnDelete(strFolder);
                    using (var zip = new Ionic.Zip.ZipFile())
                    {
                        // The entry sits under a folder named like the package, so unzipping
                        // yields installers\<package>\<exe>, which the next check expects; its
                        // text "exe" is checked again after the move.
                        zip.AddEntry(strPackage + "/" + strExe, "exe");
                        zip.Save(fnInstallers(strPackage + ".zip"));
                    }
                    Assert.True(fnUnzip());
                    Assert.True(File.Exists(Path.Combine(fnInstallers(strPackage), strExe)));
                    Assert.True(fnMove());
                    // After the move the executable sits directly in the service folder with its
                    // content intact.
                    Assert.Equal("exe", File.ReadAllText(Path.Combine(strFolder, strExe)));
                    // Nothing unzipped is left to move.
                    Assert.False(fnMove());
                }
            }
            finally
            {
                foreach (var (strPackage, _, strFolder, _, _) in forms)
                    foreach (string strPath in new[] { fnInstallers(strPackage + ".zip"), fnInstallers(strPackage), strFolder })
                        TestSupport.fnDelete(strPath);
                TestSupport.fnDelete(strRoot);
            }
        }

        [Fact]
        public void UpdateableAndDownload_TakeTheHighestVersion()
        {
            // 10.0.0 comes before 2.0.0 as text; its package here is GDSS's, to tell the downloads apart.
            List<Models.Version> lstVersions = DownloadPaths.GetInstance().ghsVersions;
            // The URL comes from GDSS's first version, its last path segment names the zip the
            // download should produce, and strExe is where GHS's executable is expected.
            string strUrl = DownloadPaths.GetInstance().gdssVersions[0].strUrl, strZip = fnInstallers(strUrl.Split('/').Last()), strExe = strGHS + @"\QuatefenHybridService.exe";
            // This changes the shared list, so the finally block removes the last entry again;
            // that works only if nothing else appends in between.
            lstVersions.Add(new Models.Version("10.0.0", strUrl));
            try
            {
                TestSupport.fnDelete(strZip);
                // A program whose file version is 1.0.0.0.
                File.Copy("ServiceManager.StandIn.dll", strExe, true);
                Assert.True(manager.fnIsGHSUpdateable(out _, out string strUpdateVersion));
                Assert.Equal("10.0.0", strUpdateVersion);
                using (var downloaded = new ManualResetEventSlim())
                {
                    Assert.True(manager.fnDownloadGHS(null, (s, e) => downloaded.Set()));
                    Assert.True(downloaded.Wait(30000));
                }
                // The file is named from the GDSS URL, which shows the GHS download followed the
                // 10.0.0 entry.
                Assert.True(File.Exists(strZip));
            }
            finally
            {
                lstVersions.RemoveAt(lstVersions.Count - 1);
                TestSupport.fnDelete(strExe);
                TestSupport.fnDelete(strZip);
            }
        }

        [Fact]
        public void Verify_NeedsEveryListedFile()
        {
            foreach (var (strFolder, lstFiles, fnVerify) in new[] {
                (strGHS + @"\", new QuatefenHybridService("").listOfFiles, (Func<bool>)manager.fnVerifyGHS),
                (strGDSS + @"\", new QuatefenDigitalSignService(null).listOfFiles, manager.fnVerifyGDSS) })
            {
                try
                {
                    Directory.CreateDirectory(strFolder);
                    // An empty list would let the verify checks below pass without testing
                    // anything.
                    Assert.NotEmpty(lstFiles);
                    // Empty files are enough here, since only their presence is checked.
                    lstFiles.ForEach(strFile => File.WriteAllText(Path.Combine(strFolder, strFile), ""));
                    Assert.True(fnVerify());
                    // A list that can't be fetched verifies nothing.
                    TestSupport.fnWithoutUpdateServer(() => Assert.False(fnVerify()));
                    // Removing just one listed file must make verification fail.
                    File.Delete(Path.Combine(strFolder, lstFiles.Last()));
                    Assert.False(fnVerify());
                }
                finally
                {
                    TestSupport.fnDelete(strFolder);
                }
            }
        }

        [Fact]
        public void DeleteFilesThenUpdateSettings_AlignTheKeptSettingsAsTheFlagsSay()
        {
            foreach (var (strFolder, strConfig, fnDeleteFiles, fnUpdate) in new[] {
                (strGHS, "QuatefenHybridService.exe.config", (Func<bool>)manager.fnDeleteGHSFiles, (Func<bool, bool, bool, bool>)manager.fnUpdateSettings_GHS),
                (strGDSS, "SecureSignService.exe.config", manager.fnDeleteGDSSFiles, manager.fnUpdateSettings_GDSS) })
            {
                // strKept is where fnDeleteFiles keeps the old config in the installers folder,
                // and strNew is the new version's config in the service folder.
                string strKept = fnInstallers(strConfig + ".temp"), strNew = strFolder + @"\" + strConfig;
                try
                {
                    // Two passes use opposite flag patterns: replace and delete on with add off,
                    // then add only.
                    foreach (bool bOn in new[] { true, false })
                    {
                        TestSupport.fnDelete(strNew + "_update");
                        Directory.CreateDirectory(strFolder);
                        File.WriteAllText(Path.Combine(strFolder, strConfig), fnAppSettings(new[] { ("a", "old-a"), ("gone", "x") }));
                        // Deleting removes the whole service folder but leaves a copy of its
                        // config at strKept; a second call with the folder already gone still
                        // returns true.
                        Assert.True(fnDeleteFiles());
                        Assert.False(Directory.Exists(strFolder));
                        Assert.True(File.Exists(strKept));
                        Assert.True(fnDeleteFiles());

                        // The new version's config is aligned to the kept settings.
                        File.WriteAllText(strNew, fnAppSettings(new[] { ("a", "new-a"), ("added", "y") }));
                        // bReplaceValues, bAddKeys, bDeleteKeys
                        Assert.True(fnUpdate(bOn, !bOn, bOn));
                        var settings = TestSupport.fnReadAppSettings(strNew);
                        // The update job uses up the kept copy.
                        Assert.False(File.Exists(strKept));
                        // Traced: with bOn true, "a" becomes new-a and both "added" and "gone" are
                        // absent; with bOn false, "a" stays old-a and both keys are present.
                        Assert.Equal(bOn ? "new-a" : "old-a", settings["a"]);
                        Assert.Equal(!bOn, settings.ContainsKey("added"));
                        Assert.Equal(!bOn, settings.ContainsKey("gone"));
                    }
                }
                finally
                {
                    foreach (string strPath in new[] { strFolder, strNew, strNew + "_update", strKept })
                        TestSupport.fnDelete(strPath);
                }
            }
        }

        [Fact]
        public void TakeBackup_ZipsTheServiceFolder()
        {
            string strBackups = @"C:\TemporaryWorkFolder\ServicesBackups";
            // GHS's folder is passed without a trailing backslash and GDSS's with one, so both
            // forms are exercised.
            foreach (var (strName, strFolder) in new[] { (WindowsServicesManager.strGHSName, strGHS), (WindowsServicesManager.strGDSSName, strGDSS + @"\") })
            {
                string strBackup = null;
                try
                {
                    // With no service folder the backup fails, yet strBackup is still set to a
                    // path.
                    Assert.False(manager.fnTakeBackupOfService(strName, out strBackup));
                    // The zip is begun before the folder is read.
                    TestSupport.fnDelete(strBackup);
                    Directory.CreateDirectory(strFolder);
                    File.WriteAllText(Path.Combine(strFolder, "settings.config"), "settings");
                    Assert.True(manager.fnTakeBackupOfService(strName, out strBackup));
                    // The backup lands in the backups folder and holds only settings.config, named
                    // relative to the service folder.
                    Assert.Equal(strBackups, Path.GetDirectoryName(strBackup));
                    using (var zip = Ionic.Zip.ZipFile.Read(strBackup))
                        Assert.Equal(new[] { "settings.config" }, zip.EntryFileNames);
                }
                finally
                {
                    TestSupport.fnDelete(strFolder);
                    // The null fallback covers a failure before any backup path was assigned.
                    TestSupport.fnDelete(strBackup ?? "");
                }
            }
            // A service name the manager does not know makes the backup fail.
            Assert.False(manager.fnTakeBackupOfService("h8 no such service", out _));
            // The backups folder is removed only when the test left it empty.
            if (!Directory.EnumerateFileSystemEntries(strBackups).Any())
                Directory.Delete(strBackups);
        }

        [Fact]
        public void CopySettingsGHS_TakesApplianceKeysFromTheManager()
        {
            // The GHS appliance keys decide which settings are copied from the site's manager
            // Web.config.
            List<string> lstKeys = new QuatefenHybridService("").fnGetApplianceKeys();
            try
            {
                Assert.NotEmpty(lstKeys);
                QuatefenSite site = fnMakeSite(fnAppSettings(lstKeys.Select(k => (k, "site-" + k))));
                // logfilepath is not among the appliance keys, so it must come through the copy
                // unchanged.
                File.WriteAllText(strGHSConfig, fnAppSettings(lstKeys.Select(k => (k, "old")).Append(("logfilepath", "kept"))));
                Assert.True(manager.fnCopySettings_GHS(site));
                var settings = TestSupport.fnReadAppSettings(strGHSConfig);
                // Every appliance key takes the site's value in place of "old".
                Assert.All(lstKeys, k => Assert.Equal("site-" + k, settings[k]));
                Assert.Equal("kept", settings["logfilepath"]);
                // A null site makes the copy fail.
                Assert.False(manager.fnCopySettings_GHS(null));
            }
            finally
            {
                fnRemoveSite();
                TestSupport.fnDelete(strGHSConfig);
            }
        }

        [Fact]
        public void CopySettingsGDSS_AddsTheSiteOnce()
        {
            try
            {
                QuatefenSite site = fnMakeSite(fnAppSettings(new[] { ("notification_sender_email", "h8@site.example") }));
                // The existing name begins with "h8site", so the expected "h8sitewest,h8site"
                // shows the site is matched as a whole name and not as a prefix.
                File.WriteAllText(strGDSSConfig, fnAppSettings(new[] { ("configuredsites", "h8sitewest") }));
                Assert.True(manager.fnCopySettings_GDSS(new List<QuatefenSite> { site }));
                // The second call must not add the site, its section declaration or its section
                // again, as the Single checks below show.
                Assert.True(manager.fnCopySettings_GDSS(new List<QuatefenSite> { site }));

                XmlDocument xml = new XmlDocument();
                xml.Load(strGDSSConfig);
                Assert.Equal("h8sitewest,h8site", TestSupport.fnReadAppSettings(strGDSSConfig)["configuredsites"]);
                Assert.Single(xml.SelectNodes("configuration/configSections/section[@name='h8site']"));
                XmlNodeList sections = xml.SelectNodes("configuration/h8site");
                Assert.Single(sections);
                // Each value in the site's section is stored encrypted and is read back with
                // ConfigReader.DecryptText before comparing.
                var values = sections[0].SelectNodes("add").Cast<XmlElement>()
                    .Select(e => (e.GetAttribute("key"), ConfigReader.ConfigReader.DecryptText(e.GetAttribute("value"), "<CONFIG_ENCRYPTION_KEY>"))).ToList();
                var template = new QuatefenDigitalSignService(null);
                // The section holds one entry for each site template entry plus one for each
                // appliance template entry.
                Assert.Equal(template.templateSite.Count + template.templateAppliance.Count, values.Count);
                Assert.Contains(("notification_sender_email", "h8@site.example"), values);
                // The appliance template's {0} is the site.
                Assert.Contains(values, v => v.Item2.Contains(@"\h8site\"));
                Assert.DoesNotContain(values, v => v.Item2.Contains("{0}"));

                // A site that does not exist has no name: it fails before anything is written.
                string strBefore = File.ReadAllText(strGDSSConfig);
                Assert.False(manager.fnCopySettings_GDSS(new List<QuatefenSite> { new QuatefenSite("nosuchsite") }));
                // The config must be unchanged, so the failure happens before any write.
                Assert.Equal(strBefore, File.ReadAllText(strGDSSConfig));
            }
            finally
            {
                // The site and the GDSS config are removed even when an assertion failed.
                fnRemoveSite();
                TestSupport.fnDelete(strGDSSConfig);
            }
        }
    }
}
