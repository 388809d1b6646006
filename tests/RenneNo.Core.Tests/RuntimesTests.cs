/*
 * Checks RuntimesManager's VC++ runtime lookups. It checks the registry test for an installed
 * runtime, the mapping from runtime id to a local installer path, and the existence check on that
 * path. Registry and file changes are undone in finally.
 */
using System.IO;
using Microsoft.Win32;
using RenneNo.Core.Appliance;
using Xunit;

namespace RenneNo.Core.Tests
{
    /// <summary>
    /// RuntimesManager: the VC++ runtimes' registry entries and their installers in the installers folder.
    /// </summary>
    public class RuntimesTests
    {
        [Fact]
        public void GivenRuntimeIsInstalledOnlyWhenInstalledIsOne()
        {
            RuntimesManager runtimes = RuntimesManager.GetInstance();
            // Uses the manager's own path field, so the test writes exactly where the check reads.
            string strKey = runtimes.strRegistryPath_4;
            // With false as the second argument, DeleteSubKeyTree does not throw when the key is
            // absent.
            Registry.LocalMachine.DeleteSubKeyTree(strKey, false);
            try
            {
                // A missing key counts as not installed rather than throwing.
                Assert.False(runtimes.isGivenRuntimeInstalled(strKey));

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strKey))
                    key.SetValue("Installed", 1, RegistryValueKind.DWord);
                Assert.True(runtimes.isGivenRuntimeInstalled(strKey));

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strKey))
                    key.SetValue("Installed", 0, RegistryValueKind.DWord);
                Assert.False(runtimes.isGivenRuntimeInstalled(strKey));

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strKey))
                    key.SetValue("Installed", "1", RegistryValueKind.String);
                // A string "1" is rejected, so only a DWORD value of 1 counts as installed.
                Assert.False(runtimes.isGivenRuntimeInstalled(strKey));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(strKey, false);
            }
        }

        [Fact]
        public void RuntimeLocalPathIsInTheInstallersFolderForIdsOneToFive()
        {
            RuntimesManager runtimes = RuntimesManager.GetInstance();

            // Paths are relative, built from "Installers/", the id and the architecture. Ids 1 and
            // 4 map to x64; ids 2, 3 and 5 map to x86.
            Assert.Equal("Installers/1_vcredist_x64.exe", runtimes.fnGetRuntimeLocalPath(1));
            Assert.Equal("Installers/2_vcredist_x86.exe", runtimes.fnGetRuntimeLocalPath(2));
            Assert.Equal("Installers/3_vcredist_x86.exe", runtimes.fnGetRuntimeLocalPath(3));
            Assert.Equal("Installers/4_vcredist_x64.exe", runtimes.fnGetRuntimeLocalPath(4));
            Assert.Equal("Installers/5_vcredist_x86.exe", runtimes.fnGetRuntimeLocalPath(5));
            // Ids outside 1 to 5 give null.
            Assert.Null(runtimes.fnGetRuntimeLocalPath(0));
            Assert.Null(runtimes.fnGetRuntimeLocalPath(6));
        }

        [Fact]
        public void RuntimeInstallerExistsLocallyOnlyWhenTheFileIsThere()
        {
            RuntimesManager runtimes = RuntimesManager.GetInstance();
            // The path is relative, so it resolves against the working directory, and its
            // Installers folder must already exist for the write below to succeed.
            string strPath = runtimes.fnGetRuntimeLocalPath(3);
            TestSupport.fnDelete(strPath);
            try
            {
                Assert.False(runtimes.fnRuntimeInstallerExistsLocally(strPath));

                File.WriteAllText(strPath, "h6 installer");
                Assert.True(runtimes.fnRuntimeInstallerExistsLocally(strPath));

                // A null path returns false instead of throwing.
                Assert.False(runtimes.fnRuntimeInstallerExistsLocally(null));
            }
            finally
            {
                TestSupport.fnDelete(strPath);
            }
        }
    }
}
