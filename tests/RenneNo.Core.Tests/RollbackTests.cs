/*
 * Tests NewSiteProcessException.fnRollback against one prepared layout: site folders, a
 * certificate in the machine store with its marker, package zips, an unzipped folder and the hosts
 * block. Before most codes, fnLayOut rebuilds the same files, so each rollback starts from a known
 * state. The assertions after each code show which earlier stages that code also undoes. A second
 * test checks that fnLogException writes the message and code to the exception log.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using RenneNo.Core.Enums;
using RenneNo.Core.Exceptions;
using RenneNo.Core.Models;
using RenneNo.Core.Sites;
using Xunit;

namespace RenneNo.Core.Tests
{
    /// <summary>
    /// NewSiteProcessException: the rollback of the new-site stages for "h10site", and its log.
    /// </summary>
    public class RollbackTests
    {
        /// <summary>
        /// Builds a fresh exception for the given stage code and runs its rollback for the site,
        /// passing null as the second argument.
        /// </summary>
        private static bool fnRollback(NewSiteProcessExceptionCode code, NewSiteConfiguration site) => new NewSiteProcessException(code, "h10 rollback").fnRollback(site, null);

        [Fact]
        public void fnRollback_UndoesTheFailedStageAndTheStagesBeforeIt()
        {
            string pfx = TestSupport.fnMakePfx("h10rollback.pfx", "*.h10.example", "pw");
            NewSiteConfiguration site = NewSiteTests.fnMakeSite();
            site.fnSetCertificate(pfx, "pw");
            // As fnInstallCertificate leaves it: in the store, its marker holding the encrypted thumbprint.
            string strToolFolder = "C:\\ProgramData\\QuatefenApplianceManagementTool", strMarker = Path.Combine(strToolFolder, ".h10.example_certificate.txt");
            // Decides the cleanup: delete only the marker if the tool folder already existed,
            // otherwise delete the whole folder.
            bool bHadToolFolder = Directory.Exists(strToolFolder);
            Directory.CreateDirectory(strToolFolder);
            // Writes the same encrypted thumbprint that the install job leaves, so the rollback
            // finds a real marker.
            File.WriteAllText(strMarker, KSecure.SymmIOS.Encrypt(site.certificate.GetCertHashString(), KSecure.Constants.IOSEXCHANGE));
            using (X509Store store = TestSupport.fnOpenMachineStore())
                store.Add(site.certificate);
            string strAppliance = "C:\\appliancefolder\\h10site", strWebRoot = "C:\\inetpub\\VirtualHosts\\h10site", strInstallers = NewSiteTests.InstallersFolder;
            // strOtherZip is an older version of the first package. It shows that the download
            // rollback removes only the current versions' zips.
            string strZip = Path.Combine(strInstallers, NewSiteTests.Packages[0] + ".zip"), strOtherZip = Path.Combine(strInstallers, "quatefen_manager.v0.9.zip");
            string strUnzipped = Path.Combine(strInstallers, NewSiteTests.Packages[4]), strHosts = @"C:\Windows\System32\drivers\etc\hosts";
            string strHostsBefore = File.Exists(strHosts) ? File.ReadAllText(strHosts) : null;
            // Recorded so that cleanup deletes applicationHost.config from the working folder only
            // if it appeared during the test.
            bool bHadIis = File.Exists("applicationHost.config");
            // CreateDirectory tolerates existing folders and WriteAllText overwrites, so calling
            // this again after a rollback restores every piece.
            Action fnLayOut = () =>
            {
                Directory.CreateDirectory(Path.Combine(strAppliance, "appliance"));
                Directory.CreateDirectory(strWebRoot);
                Directory.CreateDirectory(strUnzipped);
                File.WriteAllText(strZip, "zip");
                File.WriteAllText(strOtherZip, "zip");
            };
            try
            {
                fnLayOut();
                Assert.True(fnRollback(NewSiteProcessExceptionCode.CreateDirectoriesException, site));
                // Undoing directory creation also removes the web root, the certificate marker and
                // the store entry.
                Assert.False(Directory.Exists(strAppliance) || Directory.Exists(strWebRoot) || File.Exists(strMarker));
                using (X509Store store = TestSupport.fnOpenMachineStore())
                    Assert.Empty(store.Certificates.Find(X509FindType.FindByThumbprint, site.certificate.Thumbprint, false));
                // The downloaded zip survives, so this code does not undo the download stage.
                Assert.True(File.Exists(strZip));

                fnLayOut();
                Assert.True(fnRollback(NewSiteProcessExceptionCode.DownloadBinariesException, site));
                Assert.False(Directory.Exists(strAppliance) || File.Exists(strZip));
                // The download rollback leaves both the older-version zip and the unzipped folder
                // in place.
                Assert.True(File.Exists(strOtherZip) && Directory.Exists(strUnzipped));

                // The unzip stage undoes itself and the stages before it.
                fnLayOut();
                Assert.True(fnRollback(NewSiteProcessExceptionCode.UnzipBinariesException, site));
                Assert.False(Directory.Exists(strUnzipped) || Directory.Exists(strAppliance) || File.Exists(strZip));

                File.WriteAllText(strHosts, "127.0.0.1 localhost");
                // The hosts block is written by the real job, so the rollback has to remove a
                // genuine block.
                Assert.True(NewSiteManager.GetInstance().fnMakeHostEntry(site, out string strError), strError);
                Directory.CreateDirectory(strUnzipped);
                Assert.True(fnRollback(NewSiteProcessExceptionCode.HostsFileException, site));
                string strHostsAfter = File.ReadAllText(strHosts);
                Assert.DoesNotContain("h10.example", strHostsAfter);
                Assert.DoesNotContain("Quatefen Appliance Configurations", strHostsAfter);
                // The whole block, including its header and end lines, is removed, and the
                // original first line is kept.
                Assert.StartsWith("127.0.0.1 localhost", strHostsAfter);
                // The hosts rollback also deletes the unzipped folder, so it undoes the unzip
                // stage as well.
                Assert.False(Directory.Exists(strUnzipped));

                // A code cast from 0 makes the rollback return false.
                Assert.False(fnRollback((NewSiteProcessExceptionCode)0, site));
            }
            finally
            {
                using (X509Store store = TestSupport.fnOpenMachineStore())
                    store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, site.certificate.Thumbprint, false));
                foreach (string strPath in new[] { strAppliance, strWebRoot, strInstallers, pfx, bHadToolFolder ? strMarker : strToolFolder })
                    TestSupport.fnDelete(strPath);
                if (strHostsBefore == null)
                    TestSupport.fnDelete(strHosts);
                else
                    File.WriteAllText(strHosts, strHostsBefore);
                if (!bHadIis)
                    TestSupport.fnDelete("applicationHost.config");
            }
        }

        [Fact]
        public void fnLogException_WritesTheMessageAndCodeToTheExceptionLog()
        {
            // The GUID makes the message unique, so a match can only come from this run even if
            // the log holds older entries.
            string strMessage = "h10 failed " + Guid.NewGuid();
            new NewSiteProcessException(NewSiteProcessExceptionCode.MoveBinariesException, strMessage).fnLogException();
            // Flushes NLog so the entry is on disk before the file is read.
            NLog.LogManager.Flush();
            // FileShare.ReadWrite lets the test open the log while the logger may still have it
            // open for writing.
            using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "exception.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string strLog = reader.ReadToEnd();
                Assert.Contains("Error Message - " + strMessage, strLog);
                Assert.Contains("Error Code - MoveBinariesException", strLog);
            }
        }
    }
}
