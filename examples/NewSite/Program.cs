using System;
using System.Collections.Generic;
using RenneNo.Core.Enums;
using RenneNo.Core.Exceptions;
using RenneNo.Core.Models;
using RenneNo.Core.Sites;

namespace RenneNo.Core.Examples
{
    /// <summary>
    /// Sets up the site "demosite", which the update server serves, the way a caller of the library
    /// does: it fills a <see cref="NewSiteConfiguration"/>, runs the new-site steps of
    /// <see cref="NewSiteManager"/> in order and prints each one's result and message. On the first
    /// failed step it builds a <see cref="NewSiteProcessException"/> with that step's code, rolls
    /// back and stops. Run it from its output folder, where the settings files are:
    /// mono NewSite.exe &lt;certificate.pfx&gt; &lt;password&gt;.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The form every new-site step of <see cref="NewSiteManager"/> shares.
        /// </summary>
        private delegate bool NewSiteStep(NewSiteConfiguration newSiteConfiguration, out string strErrorMessage);

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: mono NewSite.exe <certificate.pfx> <password>");
                return 2;
            }

            // The site name picks the versions on the update server; the port is stripped from the
            // endpoint names; the certificate must be for the domain.
            NewSiteConfiguration newSiteConfiguration = new NewSiteConfiguration("demosite", 443);
            newSiteConfiguration.fnSetDomainName("demosite.example");
            newSiteConfiguration.fnSetEndpointNames("manager.demosite.example", "gwa.demosite.example", "gwphybrid.demosite.example", "hybridtools.demosite.example");
            newSiteConfiguration.fnSetCertificate(args[0], args[1]);
            newSiteConfiguration.fnSetEmailServerType_Later();

            NewSiteManager newSiteManager = NewSiteManager.GetInstance();
            List<(string strName, NewSiteProcessExceptionCode code, NewSiteStep step)> lstSteps = new List<(string, NewSiteProcessExceptionCode, NewSiteStep)>
            {
                ("Check certificate", NewSiteProcessExceptionCode.CertificateException, newSiteManager.isCertificateValid),
                ("Create directories", NewSiteProcessExceptionCode.CreateDirectoriesException, newSiteManager.fnCreateDirectories),
                ("Binaries available", NewSiteProcessExceptionCode.BinariesCheckException, newSiteManager.fnAreBinariesAvailable),
                ("Download binaries", NewSiteProcessExceptionCode.DownloadBinariesException, newSiteManager.fnDownloadBinariesRemote),
                ("Unzip binaries", NewSiteProcessExceptionCode.UnzipBinariesException, newSiteManager.fnUnzipLocalBinaries),
                ("Move binaries", NewSiteProcessExceptionCode.MoveBinariesException, newSiteManager.fnMoveUnzippedBinaries),
                ("Add IIS endpoints", NewSiteProcessExceptionCode.AddEndpointsIISException, newSiteManager.fnAddEndpointsToIIS),
                ("Install certificate", NewSiteProcessExceptionCode.CertificateException, newSiteManager.fnInstallCertificate),
                ("Copy appliance files", NewSiteProcessExceptionCode.CopyTemplateFilesException, newSiteManager.fnCopyFilesToApplianceFolder),
                ("Add Web.config values", NewSiteProcessExceptionCode.AddValuesToWebConfigException, newSiteManager.fnAddValuesToWebConfigs),
                ("Reconfigure secure sign config", NewSiteProcessExceptionCode.ReconfigureSecureSignConfigException, newSiteManager.fnReconfigureSecureSignConfig),
                ("Add app pool users", NewSiteProcessExceptionCode.AppPoolUsersToDirectoriesException, newSiteManager.fnAddAppPoolUsersToDirectories),
                ("Make hosts entry", NewSiteProcessExceptionCode.HostsFileException, newSiteManager.fnMakeHostEntry),
                ("Add MongoDB values", NewSiteProcessExceptionCode.ReconfigureMongoException, newSiteManager.fnAddMongoConfigValuesToWebConfig),
                ("Add default templates", NewSiteProcessExceptionCode.CopyTemplateFilesException, newSiteManager.fnAddDefaultTemplates),
            };

            foreach ((string strName, NewSiteProcessExceptionCode code, NewSiteStep step) in lstSteps)
            {
                bool bResult = step(newSiteConfiguration, out string strMessage);
                Console.WriteLine("{0}: {1}{2}", strName, bResult ? "done" : "failed", string.IsNullOrEmpty(strMessage) ? "" : " - " + strMessage);
                if (!bResult)
                {
                    NewSiteProcessException newSiteProcessException = new NewSiteProcessException(code, strMessage);
                    newSiteProcessException.fnLogException();
                    bool bRolledBack = newSiteProcessException.fnRollback(newSiteConfiguration, new List<string>());
                    Console.WriteLine("Rollback ({0}): {1}", code, bRolledBack ? "done" : "failed");
                    return 1;
                }
            }
            Console.WriteLine("Site '{0}' set up.", newSiteConfiguration.strSiteName);
            return 0;
        }
    }
}
