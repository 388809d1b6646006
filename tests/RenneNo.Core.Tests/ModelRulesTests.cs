/*
 * Checks the rules that the model classes enforce on their own, each fact building fresh objects
 * with no state shared between them. NewSiteConfiguration is checked for how it normalises names
 * and derives folders, how it stores email settings and GSS secrets encrypted, and how it loads a
 * certificate from a pfx file. The two GDSS template classes are checked for key lookup after JSON
 * deserialisation, QuatefenSiteEndpoint for measuring a folder, and Certificate for its expiry
 * flags. Encrypted fields are checked by decrypting them back through fnDecrypt. Facts that touch
 * the disk create their files in the working folder and delete them in finally blocks, so a failed
 * assertion leaves nothing behind.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using RenneNo.Core.Models;
using Xunit;

namespace RenneNo.Core.Tests
{
    /// <summary>The models' own rules: a new site's settings, the templates, an endpoint's folder, a certificate.</summary>
    public class ModelRulesTests
    {
        /// <summary>
        /// Turns a value that NewSiteConfiguration stored encrypted back into plain text with the
        /// same cipher and key. It fails the fact right there if Decrypt reports failure, so a
        /// later comparison never runs against an unset string.
        /// </summary>
        private static string fnDecrypt(string strCipherText)
        {
            Assert.True(KSecure.SymmIOS.Decrypt(strCipherText, KSecure.Constants.IOSEXCHANGE, out string strPlainText));
            return strPlainText;
        }

        /// <summary>
        /// Both ways of naming a site must end in the same state: the (name, port) constructor, and
        /// the empty constructor followed by fnSetSiteName.
        /// </summary>
        [Fact]
        public void NewSiteConfiguration_NormalisesSiteAndEndpointNames()
        {
            // Versions come from applianceupdates/h11site/versions.json on the update server.
            NewSiteConfiguration configuration = new NewSiteConfiguration(" H11Site ", 8443);
            // The email type is set to later (-1) before the name is set. The loop below still
            // expects -2 for this object, so fnSetSiteName puts the email type back to its
            // starting value.
            NewSiteConfiguration renamed = new NewSiteConfiguration();
            renamed.fnSetEmailServerType_Later();
            renamed.fnSetSiteName(" H11Site ", 8443);

            foreach (NewSiteConfiguration c in new[] { configuration, renamed })
            {
                // Trace: " H11Site " is trimmed and lower-cased to "h11site", and every folder
                // below is built under C:\appliancefolder\h11site.
                Assert.Equal("h11site", c.strSiteName);
                Assert.Equal(8443, c.iPort);
                Assert.Equal(@"C:\appliancefolder\h11site\hybridkeys\individual", c.strIndividualFolder);
                Assert.Equal(@"C:\appliancefolder\h11site\hybridkeys\corporate", c.strCorporateFolder);
                Assert.Equal(@"C:\appliancefolder\h11site\GSSFolder", c.strGSSFolderPath);
                Assert.Equal("5.1.0", c.siteVersions.strManagerVersion);
                // Setting the name by either route also loads the site's versions, and
                // fnHasCompulsory must then report the required ones present.
                Assert.True(c.siteVersions.fnHasCompulsory());
                Assert.Equal(-2, c.iEmailServerType);
            }

            // The arguments go in this order: manager, GWA, GWP, tools, workspace. The manager and
            // workspace names lose their ":8443", while the GWA name keeps ":443".
            configuration.fnSetEndpointNames("mgr.h11.example.com:8443", "gwa.h11.example.com:443", "gwp.h11.example.com", "tools.h11.example.com", "ws.h11.example.com:8443");
            configuration.fnSetAdAuthEndpointName("ad.h11.example.com:8443");
            Assert.Equal("mgr.h11.example.com", configuration.strManagerName);
            Assert.Equal("gwa.h11.example.com:443", configuration.strGWAName);
            Assert.Equal("ws.h11.example.com", configuration.strWorkspaceName);
            Assert.Equal("ad.h11.example.com", configuration.strAdAuthName);
            // manager_url and newmanager both map to the manager name, and collabserver_url maps
            // to the workspace name. hybridtools_url yields "" even though a tools name was passed
            // above.
            Assert.Equal(new[] { "mgr.h11.example.com", "mgr.h11.example.com", "gwa.h11.example.com:443", "gwp.h11.example.com", "ws.h11.example.com", "" },
                new[] { "manager_url", "newmanager", "gwa_url", "gwp_url", "collabserver_url", "hybridtools_url" }.Select(configuration.fnGetWebConfigValueUsingKeyName));
        }

        [Fact]
        public void NewSiteConfiguration_EmailServerTypesKeepPasswordsEncrypted()
        {
            NewSiteConfiguration configuration = new NewSiteConfiguration();
            // The email type codes are: -2 for a new object, -1 for later, 0 for Exchange and 1
            // for SMTP.
            Assert.Equal(-2, configuration.iEmailServerType);
            configuration.fnSetEmailServerType_Later();
            Assert.Equal(-1, configuration.iEmailServerType);

            configuration.fnSetEmailServerType_Exchange("https://mail.h11.example.com/ews", "h11user", "exchange secret");
            Assert.Equal(0, configuration.iEmailServerType);
            Assert.Equal("https://mail.h11.example.com/ews", configuration.strExchangeURL);
            // The password is held only in encrypted form, and decrypting it must give back
            // exactly what was passed in.
            Assert.Equal("exchange secret", fnDecrypt(configuration.strExchangeSecuredPassword));

            configuration.fnSetEmailServerType_SMTP("smtp.h11.example.com", 587, "h11login", true, "noreply@h11.example.com", "H11 Sites", "smtp secret");
            Assert.Equal(1, configuration.iEmailServerType);
            Assert.Equal(587, configuration.iSMTPPort);
            Assert.Equal("smtp secret", fnDecrypt(configuration.strSMTPSecuredPassword));
            // Exchange's settings stay; an empty password is kept as it is.
            Assert.Equal("h11user", configuration.strExchangeUser);
            configuration.fnSetEmailServerType_SMTP("smtp.h11.example.com", 25, "", false, "", "", "");
            Assert.Equal("", configuration.strSMTPSecuredPassword);
        }

        [Fact]
        public void NewSiteConfiguration_GssKeyAndValueStoredEncrypted()
        {
            NewSiteConfiguration first = new NewSiteConfiguration(), second = new NewSiteConfiguration();
            // Each new configuration makes its own GSS key and value and holds both encrypted.
            string strKey = fnDecrypt(first.strPrivateGSSKey), strValue = fnDecrypt(first.strPrivateGSSValue);
            foreach (string strPlain in new[] { strKey, strValue })
            {
                // Each decrypted secret is 20 characters long, and every character lies in 'A' to
                // 'Z'.
                Assert.Equal(20, strPlain.Length);
                Assert.All(strPlain, ch => Assert.InRange(ch, 'A', 'Z'));
            }
            // A second instance gets a different key, so the key is generated per object rather
            // than fixed.
            Assert.NotEqual(strKey, fnDecrypt(second.strPrivateGSSKey));
        }

        [Fact]
        public void NewSiteConfiguration_SetCertificateFromPfx()
        {
            string strPfx = "h11model.pfx";
            try
            {
                // Writes a pfx for the given subject, protected by the given password, into the
                // working folder.
                TestSupport.fnMakePfx(strPfx, "h11model.example.com", "pfxsecret");
                NewSiteConfiguration configuration = new NewSiteConfiguration();
                configuration.fnSetCertificate(strPfx, "pfxsecret");
                Assert.Equal("CN=h11model.example.com", configuration.certificate.Subject);
                Assert.True(configuration.certificate.HasPrivateKey);
                // The file name and password are kept exactly as they were passed in, alongside
                // the loaded certificate.
                Assert.Equal(strPfx, configuration.fnGetCertificateFile());
                Assert.Equal("pfxsecret", configuration.fnGetCertificatePassword());

                // A wrong password: the certificate loaded before is not kept for the new file.
                configuration.fnSetCertificate(strPfx, "wrong");
                Assert.Null(configuration.certificate);
                // The password is stored even though the load failed, so fnGetCertificatePassword
                // reflects the last call rather than the last success.
                Assert.Equal("wrong", configuration.fnGetCertificatePassword());
            }
            finally
            {
                // Runs even after a failed assertion, so the next run does not find an old pfx.
                TestSupport.fnDelete(strPfx);
            }
        }

        [Fact]
        public void TemplateSite_GDSS_AppliesSiteNameAndReadsKeys()
        {
            string[] arrKeys = { "logfilepath", "temporaryworkfolder", "maildatafolder", "appliancefolder", "corporateadminfolder", "individualfolder" };
            // Each key maps to "C:\\<key>\\{0}" in the JSON. After parsing this becomes, for
            // example, C:\logfilepath\{0}: the doubled backslashes collapse and the doubled braces
            // become a literal {0}.
            TemplateSite_GDSS template = JsonConvert.DeserializeObject<TemplateSite_GDSS>(
                "{" + string.Join(",", arrKeys.Select(k => $"\"{k}\":\"C:\\\\{k}\\\\{{0}}\"")) + "}");
            // Fills the {0} in every path with the site name, so C:\logfilepath\{0} becomes
            // C:\logfilepath\h11site.
            template.fnApplySiteName("h11site");
            Assert.All(arrKeys, k => Assert.Equal($@"C:\{k}\h11site", template.fnGetValueUsingKeyName(k)));
            // Lookup is case-sensitive: "LogFilePath" matches no key and gives "" rather than the
            // path.
            Assert.Equal("", template.fnGetValueUsingKeyName("LogFilePath"));
        }

        [Fact]
        public void TemplateCommon_GDSS_ReadsKeys()
        {
            string[] arrKeys = { "gwpserviceurl", "logfilepath", "secureddocumentfolder", "secure_url", "asmxForGWPSecureService", "support_url",
                "EmailAddressForExceptions", "notification_sender_email", "default_sponsor_message", "smtpmailtimeout" };
            TemplateCommon_GDSS template = JsonConvert.DeserializeObject<TemplateCommon_GDSS>(
                "{" + string.Join(",", arrKeys.Skip(1).Select(k => $"\"{k}\":\"value of {k}\"")) + "}");
            Assert.All(arrKeys.Skip(1), k => Assert.Equal("value of " + k, template.fnGetValueUsingKeyName(k)));
            // A known key that the JSON did not supply comes back null. An unknown name, such as
            // the wrong case, or a null name comes back "".
            Assert.Null(template.fnGetValueUsingKeyName("gwpserviceurl"));
            Assert.Equal("", template.fnGetValueUsingKeyName("SMTPMailTimeout"));
            Assert.Equal("", template.fnGetValueUsingKeyName(null));
        }

        [Fact]
        public void QuatefenSiteEndpoint_SetPhysicalPathCountsWholeMegabytes()
        {
            string strFolder = "h11endpoint";
            try
            {
                // Clears what an earlier, interrupted run may have left behind.
                TestSupport.fnDelete(strFolder);
                Directory.CreateDirectory(Path.Combine(strFolder, "bin"));
                File.WriteAllBytes(Path.Combine(strFolder, "Web.config"), new byte[1024 * 1024]);
                // Together the files hold 1 MiB + 1.875 MiB = 2.875 MiB, part of it in a
                // subfolder.
                File.WriteAllBytes(Path.Combine(strFolder, "bin", "a.dll"), new byte[1024 * 1024 + 900 * 1024]);
                QuatefenSiteEndpoint endpoint = new QuatefenSiteEndpoint();
                endpoint.setPhysicalPath(strFolder);
                Assert.Equal(strFolder, endpoint.strPhysicalPath);
                // Only whole megabytes are reported, so 2.875 becomes "2". The bin subfolder is
                // counted, since Web.config alone would give "1".
                Assert.Equal("2", endpoint.strDiskSpace);

                QuatefenSiteEndpoint missing = new QuatefenSiteEndpoint();
                // For a folder that does not exist, the path and the disk space are both left null
                // instead of being set.
                missing.setPhysicalPath(Path.Combine(strFolder, "nothing"));
                Assert.Null(missing.strPhysicalPath);
                Assert.Null(missing.strDiskSpace);
            }
            finally
            {
                TestSupport.fnDelete(strFolder);
            }
        }

        [Fact]
        public void Certificate_SetExpiryDatePastOrFuture()
        {
            Certificate certificate = new Certificate();
            // The future date is 30 days ahead and the past one a minute ago, so neither sits
            // close to the current time.
            DateTime future = DateTime.Now.AddDays(30), past = DateTime.Now.AddMinutes(-1);
            certificate.setCertificateExpiryDate(future);
            // Setting any date marks the object as holding a certificate, and a future date leaves
            // it unexpired.
            Assert.True(certificate.bHasCertificate);
            Assert.False(certificate.bHasExpired);
            Assert.Equal(future, certificate.certificateExpiryDate);
            certificate.setCertificateExpiryDate(past);
            // The same object flips to expired when it is given a past date later on.
            Assert.True(certificate.bHasExpired);
            Assert.Equal(past, certificate.certificateExpiryDate);
        }
    }
}
