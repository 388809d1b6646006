/*
 * Exercises the NewSiteManager jobs that pull files from the update server. These jobs check that
 * each product version has a package, download the packages into Installers/<site>, and fill the
 * site's appliance folder. Filling the folder means copying the logos and log config and writing
 * QuatefenConfig.xml from a downloaded template, and a separate job unpacks the mail templates.
 * The site names pick different server data: h7site has every package, h7missing lacks one, and
 * h7none has no versions. Each fact clears the folders it writes before and after it runs, and one
 * fact temporarily swaps a URL in the shared TemplateFilePaths instance.
 */
using System.IO;
using System.Linq;
using System.Xml;
using RenneNo.Core.Exceptions;
using RenneNo.Core.Models;
using RenneNo.Core.Sites;
using Xunit;

namespace RenneNo.Core.Tests
{
    /// <summary>New-site jobs that fetch packages and templates from the update server.</summary>
    public class NewSiteDownloadTests
    {
        /// <summary>
        /// strServedSite is the local copy of what the server serves for h7site, used to compare
        /// downloaded bytes. strInstallers is where the jobs save downloads.
        /// </summary>
        private const string strServedSite = "data/update-server/applianceupdates/h7site/", strInstallers = "Installers/h7site";
        private const string strAppliance = "C:\\appliancefolder\\h7site\\appliance", strSiteConfig = strAppliance + "\\QuatefenConfig.xml";
        private readonly NewSiteManager manager = NewSiteManager.GetInstance();

        [Fact]
        public void AreBinariesAvailable_NeedsEveryVersionedPackageOnTheServer()
        {
            // The message is passed as the assertion's text, so a failure shows why the check
            // refused.
            Assert.True(manager.fnAreBinariesAvailable(new NewSiteConfiguration("h7site", 443), out string strError), strError);

            Assert.False(manager.fnAreBinariesAvailable(new NewSiteConfiguration("h7missing", 443), out strError));
            Assert.Equal("1 or more assigned Quatefen Products don't have a binary uploaded to FTP.", strError);

            Assert.False(manager.fnAreBinariesAvailable(new NewSiteConfiguration("h7none", 443), out strError));
            // A site with no versions fails on the version check, which comes before any package
            // lookup.
            Assert.Equal("1 or more of Manager, GWA, GWP Hybrid and Hybrid Tools doesn't have a version associated with.", strError);
        }

        [Fact]
        public void DownloadBinariesRemote_FetchesNewAndResized_KeepsSameSized()
        {
            TestSupport.fnDelete(strInstallers);
            Directory.CreateDirectory(strInstallers);
            const string strManagerZip = "quatefen_manager.v1.0.0.zip";
            // The manager archive is faked with zeros of exactly the served file's length.
            byte[] arrSameSize = new byte[new FileInfo(strServedSite + strManagerZip).Length];
            File.WriteAllBytes(Path.Combine(strInstallers, strManagerZip), arrSameSize);
            // The GWA archive is only 3 bytes long, so its size differs from the served one.
            File.WriteAllBytes(Path.Combine(strInstallers, "quatefen_gwa.v1.0.1.zip"), new byte[3]);
            try
            {
                Assert.True(manager.fnDownloadBinariesRemote(new NewSiteConfiguration("h7site", 443), out string strError), strError);

                // The same-sized file still holds zeros, so a local file whose size matches is
                // kept without a download.
                Assert.Equal(arrSameSize, File.ReadAllBytes(Path.Combine(strInstallers, strManagerZip)));
                // The resized GWA archive is replaced, and the three archives that were absent are
                // fetched, each byte for byte equal to the served copy.
                foreach (string strZip in new[] { "quatefen_gwa.v1.0.1.zip", "quatefen_gwp_hybrid.v1.0.2.zip", "quatefen_hybrid_tools.v1.0.3.zip", "quatefen_collabservice.v1.1.0.zip" })
                    Assert.Equal(File.ReadAllBytes(strServedSite + strZip), File.ReadAllBytes(Path.Combine(strInstallers, strZip)));
            }
            finally
            {
                TestSupport.fnDelete(strInstallers);
            }
        }

        [Fact]
        public void DownloadBinariesRemote_FailsWhenAPackageIsMissingOnTheServer()
        {
            TestSupport.fnDelete("Installers/h7missing");
            try
            {
                // The download job reports the same message as the availability check when a
                // package is missing.
                Assert.False(manager.fnDownloadBinariesRemote(new NewSiteConfiguration("h7missing", 443), out string strError));
                Assert.Equal("1 or more assigned Quatefen Products don't have a binary uploaded to FTP.", strError);
            }
            finally
            {
                TestSupport.fnDelete("Installers/h7missing");
            }
        }

        [Fact]
        public void CopyFilesToApplianceFolder_FillsQuatefenConfigForExchangeAndForSmtp()
        {
            NewSiteConfiguration config = fnPrepareApplianceFolder();
            try
            {
                config.fnSetEmailServerType_Exchange("https://mail.h7site.example/EWS/Exchange.asmx", "svc@h7site.example", "exchange-secret");
                Assert.True(manager.fnCopyFilesToApplianceFolder(config, out string strError), strError);

                foreach (string strFile in new[] { "corporate_portal_logo.png", "login_logo.png", "secure_sign_logo.png" })
                    Assert.Equal(File.ReadAllBytes("update-server/content/appliancesetup/templates/" + strFile), File.ReadAllBytes(Path.Combine(strAppliance, strFile.Replace(".png", "").ToUpper())));
                Assert.True(File.Exists(Path.Combine(strAppliance, "Log4Net.config.xml")));
                XmlNode general = fnLoadSiteConfig(config);
                // The Exchange password goes into the file exactly as the configuration holds it,
                // encrypted, and the SMTP server node stays blank.
                Assert.Equal(new[] { "0", "https://mail.h7site.example/EWS/Exchange.asmx", "svc@h7site.example", config.strExchangeSecuredPassword, "" },
                    new[] { "emailservertype", "exchange_url", "exchange_user", "exchange_secured_password", "smtpserver" }.Select(n => general[n].InnerText));

                config.fnSetEmailServerType_SMTP("smtp.h7site.example", 587, "mailer", true, "from@h7site.example", "H7 Site", "smtp-secret");
                // The second run rewrites the whole file. exchange_url is now blank even though
                // the object still holds its Exchange settings.
                Assert.True(manager.fnCopyFilesToApplianceFolder(config, out strError), strError);

                general = fnLoadSiteConfig(config);
                Assert.Equal(new[] { "1", "smtp.h7site.example", "587", "mailer", config.strSMTPSecuredPassword, "True", "from@h7site.example", "H7 Site", "" },
                    new[] { "emailservertype", "smtpserver", "smtpport", "smtploginid", "smtp_secured_password", "smtpissecured", "smtp_mail_from", "smtp_mail_from_displayName", "exchange_url" }.Select(n => general[n].InnerText));
            }
            finally
            {
                fnCleanApplianceFolder();
            }
        }

        [Fact]
        public void CopyFilesToApplianceFolder_ReportsTheNodeATemplateLacks()
        {
            NewSiteConfiguration config = fnPrepareApplianceFolder();
            TemplateFilePaths paths = TemplateFilePaths.GetInstance();
            string strTemplateUrl = paths.strQuatefenConfigUrl;
            // TemplateFilePaths is a shared instance, so the original URL is saved first and
            // restored in finally.
            paths.strQuatefenConfigUrl = "https://updates.vendor.example/applianceupdates/h7site/QuatefenConfig-NoSmtpPort.xml";
            try
            {
                config.fnSetEmailServerType_SMTP("smtp.h7site.example", 25, "mailer", false, "from@h7site.example", "H7 Site", "smtp-secret");

                Assert.False(manager.fnCopyFilesToApplianceFolder(config, out string strError));
                // The error is the message of a QuatefenConfigCorruptException built from the
                // XPath of the missing node and the path the template was downloaded to.
                Assert.Equal(new QuatefenConfigCorruptException("/quatefen_config/general/smtpport", Path.Combine(strInstallers, "QuatefenConfig-Template.xml")).Message, strError);
                // Because the job failed, no site config is left behind.
                Assert.False(File.Exists(strSiteConfig));
            }
            finally
            {
                paths.strQuatefenConfigUrl = strTemplateUrl;
                fnCleanApplianceFolder();
            }
        }

        [Fact]
        public void AddDefaultTemplates_UnpacksTheTemplatesArchiveIntoTheSitesMailFolder()
        {
            const string strTemplates = "C:\\appliancefolder\\h7site\\mail\\templates";
            TestSupport.fnDelete(strTemplates);
            TestSupport.fnDelete("Installers/Templates.zip");
            try
            {
                // Fetches Templates.zip into Installers and unpacks it into the site's
                // mail\templates folder.
                Assert.True(manager.fnAddDefaultTemplates(new NewSiteConfiguration("h7site", 443), out string strError), strError);

                // The folder holds exactly these two files, compared in sorted order.
                Assert.Equal(new[] { "NewSecureMessage.html", "PasswordReset.html" }, Directory.GetFiles(strTemplates).Select(Path.GetFileName).OrderBy(f => f));
                // Placeholders such as {sender} stay in the unpacked file and are not filled in.
                Assert.Contains("{sender}", File.ReadAllText(Path.Combine(strTemplates, "NewSecureMessage.html")));
            }
            finally
            {
                TestSupport.fnDelete(strTemplates);
                TestSupport.fnDelete("Installers/Templates.zip");
            }
        }

        /// <summary>The folders from fnCreateDirectories the job needs.</summary>
        private static NewSiteConfiguration fnPrepareApplianceFolder()
        {
            // Clears first, so no earlier run's files can make a copy job look successful.
            fnCleanApplianceFolder();
            Directory.CreateDirectory(strAppliance);
            Directory.CreateDirectory(strInstallers);
            return new NewSiteConfiguration("h7site", 443);
        }

        private static void fnCleanApplianceFolder()
        {
            foreach (string strPath in new[] { strAppliance, strInstallers, strSiteConfig, strAppliance + "\\GSSFolder\\SecureSignService\\SiteName.txt" })
                TestSupport.fnDelete(strPath);
        }

        private static XmlNode fnLoadSiteConfig(NewSiteConfiguration config)
        {
            XmlDocument xml = new XmlDocument();
            // Reads the file the copy job wrote, then checks the nodes that do not depend on the
            // email type.
            xml.Load(strSiteConfig);
            // The GSS folder, key and value must equal the configuration's own fields, so the key
            // and value are written in their encrypted form.
            Assert.Equal(new[] { config.strGSSFolderPath, config.strPrivateGSSKey, config.strPrivateGSSValue },
                new[] { "gssfolderpath", "privategss_key", "privategss_value" }.Select(n => xml.SelectSingleNode("/quatefen_config/gss/" + n).InnerText));
            XmlNode general = xml.SelectSingleNode("/quatefen_config/general");
            Assert.Equal(new[] { config.strIndividualFolder, config.strCorporateFolder, config.strSecureDocumentFolder },
                new[] { "individualfolder", "corporatefolder", "secureddocumentfolder" }.Select(n => general[n].InnerText));
            // The general node is returned so that callers can check the email nodes for the type
            // they set.
            return general;
        }
    }
}
