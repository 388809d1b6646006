/*
 * Tests IISManager, WindowsServicesManager and MongoManager against services made to look
 * installed by writing keys under the LocalMachine Services registry path. fnRegister creates such
 * a key and fnUnregister removes it, and every test unregisters its names in finally. The
 * assertions pin down which start, stop and restart calls tolerate the service already being in
 * the target state. They also show what status returns for a missing service and how a version or
 * binary path is read from ImagePath.
 */
using Microsoft.Win32;
using RenneNo.Core.Appliance;
using System;
using System.IO;
using System.ServiceProcess;
using Xunit;

namespace RenneNo.Core.Tests
{
    /// <summary>
    /// The jobs that go through the service manager: IIS (W3SVC), GHS, GDSS and MongoDB.
    /// </summary>
    public class ServiceJobsTests
    {
        /// <summary>
        /// A key path under LocalMachine. The trailing backslash lets a service name be appended
        /// directly.
        /// </summary>
        private const string strServices = @"System\CurrentControlSet\Services\";
        private const ServiceControllerStatus Stopped = ServiceControllerStatus.Stopped, Running = ServiceControllerStatus.Running;
        private readonly WindowsServicesManager manager = WindowsServicesManager.GetInstance();

        /// <summary>The host's part of installing a service: its key, with the name as registered.</summary>
        private static void fnRegister(string strName, string strImagePath = null, string strDisplayName = null)
        {
            // Clears any earlier key first, so values such as an ImagePath from another test do
            // not linger.
            fnUnregister(strName);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strServices + strName))
            {
                key.SetValue("StandInName", strName);
                // ImagePath and DisplayName are written only when given, so a service can be
                // registered without them to test the fallbacks.
                if (strImagePath != null)
                    key.SetValue("ImagePath", strImagePath);
                if (strDisplayName != null)
                    key.SetValue("DisplayName", strDisplayName);
            }
        }

        private static void fnUnregister(string strName) => Registry.LocalMachine.DeleteSubKeyTree(strServices + strName, false);

        [Fact]
        public void IIS_StatusStartStopRestart_FollowW3SVC()
        {
            IISManager iis = IISManager.GetInstance();
            try
            {
                fnRegister("W3SVC");
                // A newly registered service reports Stopped.
                Assert.Equal(Stopped, iis.fnGetStatusOfIIS());
                // Stopping a service that is already stopped still returns true.
                Assert.True(iis.fnStopIIS());
                // Restart starts a stopped service.
                Assert.True(iis.fnRestartIIS());
                Assert.Equal(Running, iis.fnGetStatusOfIIS());
                Assert.True(iis.fnStartIIS());
                // A second start on a running service succeeds, so IIS start tolerates a service
                // that is already running.
                Assert.True(iis.fnStartIIS());
                Assert.True(iis.fnRestartIIS());
                Assert.Equal(Running, iis.fnGetStatusOfIIS());
                Assert.True(iis.fnStopIIS());
                Assert.Equal(Stopped, iis.fnGetStatusOfIIS());

                fnUnregister("W3SVC");
                Assert.Null(iis.fnGetStatusOfIIS());
                // Without the key, status is null and every action returns false.
                Assert.False(iis.fnStartIIS() || iis.fnStopIIS() || iis.fnRestartIIS());
            }
            finally
            {
                fnUnregister("W3SVC");
            }
        }

        [Fact]
        public void Services_InstalledStatusStartStopRestart_GHSAndGDSS()
        {
            // Runs the same sequence for GHS and GDSS. The casts in the first tuple fix the
            // element types, so the method groups in the second tuple convert to the same
            // delegates.
            foreach (var (strName, isInstalled, fnStatus, fnStart, fnStop, fnRestart) in new[] {
                (WindowsServicesManager.strGHSName, (Func<bool>)manager.isGHSInstalled, (Func<ServiceControllerStatus>)manager.fnGetStatusOfGHS,
                    (Func<bool>)manager.fnStartGHS, (Func<bool>)manager.fnStopGHS, (Func<bool>)manager.fnRestartGHS),
                (WindowsServicesManager.strGDSSName, manager.isGDSSInstalled, manager.fnGetStatusOfGDSS, manager.fnStartGDSS, manager.fnStopGDSS, manager.fnRestartGDSS) })
            {
                try
                {
                    fnUnregister(strName);
                    Assert.False(isInstalled() || fnStart() || fnStop());
                    // Unlike the IIS status, status for a missing service throws
                    // InvalidOperationException instead of returning null.
                    Assert.Throws<InvalidOperationException>(() => fnStatus());

                    fnRegister(strName);
                    Assert.True(isInstalled());
                    // Restart on a stopped service succeeds but leaves it stopped, unlike the IIS
                    // restart.
                    Assert.True(fnStop() && fnRestart());
                    Assert.Equal(Stopped, fnStatus());
                    Assert.True(fnStart() && fnStart());
                    Assert.Equal(Running, fnStatus());
                    Assert.True(fnRestart());
                    Assert.Equal(Running, fnStatus());
                    Assert.True(fnStop());
                    Assert.Equal(Stopped, fnStatus());
                }
                finally
                {
                    fnUnregister(strName);
                }
            }
        }

        [Fact]
        public void Services_Version_IsImagePathsFileVersion()
        {
            // A PE file with a file version: the service-manager stand-in's assembly.
            string strExe = Path.GetFullPath("ServiceManager.StandIn.dll");
            try
            {
                fnUnregister(WindowsServicesManager.strGHSName);
                Assert.Equal("Not Installed.", manager.fnGetGHSVersion());
                fnRegister(WindowsServicesManager.strGHSName);
                // A key without ImagePath reports the same text as no key at all.
                Assert.Equal("Not Installed.", manager.fnGetGHSVersion());
                // The quoted form works here, and the unquoted GDSS form below works too, so
                // surrounding quotes are stripped before the file is read.
                fnRegister(WindowsServicesManager.strGHSName, $"\"{strExe}\"");
                // The version is the file version of the executable that ImagePath points to.
                Assert.Equal("1.0.0.0", manager.fnGetGHSVersion());
                fnRegister(WindowsServicesManager.strGDSSName, strExe);
                Assert.Equal("1.0.0.0", manager.fnGetGDSSVersion());
            }
            finally
            {
                fnUnregister(WindowsServicesManager.strGHSName);
                fnUnregister(WindowsServicesManager.strGDSSName);
            }
        }

        [Fact]
        public void Services_InstallAndUninstall_StopAtCmd()
        {
            string strExe = @"C:\Program Files (x86)\Quatefen Limited\Quatefen Hybrid Service\QuatefenHybridService.exe";
            try
            {
                fnRegister(WindowsServicesManager.strGHSName);
                // When the service is already registered, install reports success.
                Assert.True(manager.fnInstallGHS());

                fnUnregister(WindowsServicesManager.strGHSName);
                // Not installed and no program to install: nothing is installed.
                Assert.False(manager.fnInstallGHS());
                File.WriteAllText(strExe, "exe");
                // Not installed and the program is there: SC CREATE needs cmd, which is missing here.
                Assert.False(manager.fnInstallGHS());

                fnRegister(WindowsServicesManager.strGHSName);
                Assert.True(manager.fnStartGHS());
                // The service is stopped first; SC DELETE then needs cmd.
                Assert.False(manager.fnUninstallGHS());
                // The service was stopped before the uninstall failed.
                Assert.Equal(Stopped, manager.fnGetStatusOfGHS());
            }
            finally
            {
                TestSupport.fnDelete(strExe);
                fnUnregister(WindowsServicesManager.strGHSName);
            }
        }

        [Fact]
        public void Mongo_ServiceNameBinPathAndStatus()
        {
            MongoManager mongo = MongoManager.GetInstance();
            string strName = "MongoDB_h8", strBin = @"C:\Program Files\MongoDB\Server\4.0\bin\mongod.exe";
            try
            {
                // The ImagePath is a quoted executable followed by arguments, and the bin path
                // returned is only the text inside the quotes.
                fnRegister(strName, $"\"{strBin}\" --config \"C:\\data\\h8.cfg\" --service", "MongoDB h8 Server");
                Assert.Equal(strName, mongo.fnGetNameOfMongoService());
                Assert.Equal("MongoDB h8 Server", mongo.fnGetDisplayNameOfMongoService(strName));
                Assert.Equal(strBin, mongo.fnGetBinPathOfMongoService(strName));

                Assert.Equal(Stopped, mongo.fnGetStatusOfMongoServer(strName));
                // Stop on a stopped service succeeds, then start succeeds.
                Assert.True(mongo.fnStopMongoService(strName) && mongo.fnStartMongoService(strName));
                Assert.Equal(Running, mongo.fnGetStatusOfMongoServer(strName));
                // Start is not guarded: a running service refuses it.
                Assert.False(mongo.fnStartMongoService(strName));
                // Restart succeeds on a running service.
                Assert.True(mongo.fnRestartMongoService(strName));
                Assert.Equal(Running, mongo.fnGetStatusOfMongoServer(strName));
                Assert.True(mongo.fnStopMongoService(strName));
                Assert.Equal(Stopped, mongo.fnGetStatusOfMongoServer(strName));

                fnUnregister(strName);
                Assert.Null(mongo.fnGetStatusOfMongoServer(strName));
                Assert.Null(mongo.fnGetDisplayNameOfMongoService(strName));
                Assert.Null(mongo.fnGetBinPathOfMongoService(strName));
                // After unregistering, lookups return null and start returns false instead of
                // throwing.
                Assert.False(mongo.fnStartMongoService(strName));
            }
            finally
            {
                fnUnregister(strName);
            }
        }
    }
}
