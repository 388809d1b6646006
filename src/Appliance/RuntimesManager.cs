/*
 * Checks whether Visual C++ runtimes are installed by reading an "Installed" value under fixed
 * HKLM registry keys, maps runtime IDs 1 to 5 to installer files in the configured installers
 * folder, and tests whether those files exist. One shared instance is created lazily and returned
 * by GetInstance, and its five registry paths are set once in the private constructor. Removal
 * works in two ways: runtimes under the first two keys are removed through WMI product objects,
 * and the one under the third key by running its installer with uninstall switches. The checking
 * methods catch exceptions, log them and return false or null instead of throwing.
 */
using System;
using System.Reflection;
using System.Management;
using System.IO;
using RenneNo.Core.Common;
using RenneNo.Core.Models;
using Microsoft.Win32;
using RenneNo.Core.Logging;

namespace RenneNo.Core.Appliance
{
    public class RuntimesManager
    {
        /// <summary>
        /// Lazy Instance of the runtime manager.
        /// </summary>
        private static readonly Lazy<RuntimesManager> runtimeManager = new Lazy<RuntimesManager>(() => new RuntimesManager());
        /// <summary>
        /// The five key paths are relative to HKEY_LOCAL_MACHINE and are assigned only in the
        /// constructor; the private setters keep callers from changing them.
        /// </summary>
        public string strRegistryPath_1 { get; private set; }
        public string strRegistryPath_2 { get; private set; }
        public string strRegistryPath_3 { get; private set; }
        public string strRegistryPath_4 { get; private set; }
        public string strRegistryPath_5 { get; private set; }
        /// <summary>
        /// Because the constructor is private, it runs only through the Lazy factory, so
        /// GetInstance always returns the same object; Lazy's default mode also keeps concurrent
        /// first calls from building two instances.
        /// </summary>
        private RuntimesManager()
        {
            strRegistryPath_1 = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\10.0\VC\VCRedist\x64";
            strRegistryPath_2 = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\10.0\VC\VCRedist\x86";
            strRegistryPath_3 = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\11.0\VC\Runtimes\x86";
            strRegistryPath_4 = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\X64";
            strRegistryPath_5 = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\X86";
        }
        public static RuntimesManager GetInstance()
        {
            return runtimeManager.Value;
        }
        public bool isGivenRuntimeInstalled(string strRuntimeRegistryPath)
        {
            try
            {
                bool bIsGivenRuntimeInstalled;
                // OpenSubKey opens the key read-only and returns null for a missing key, which is
                // treated as not installed rather than as an error.
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(strRuntimeRegistryPath))
                {
                    if (registryKey != null)
                    {
                        Object objInstalled = registryKey.GetValue("Installed");
                        // GetValue returns a DWORD as a boxed int, so Equals(1) matches only the
                        // number 1; a value of 0, a string "1" or a missing value all give false.
                        if (objInstalled != null && objInstalled.Equals(1))
                        {
                            bIsGivenRuntimeInstalled = true; /*installed*/
                        }
                        else
                        {
                            bIsGivenRuntimeInstalled = false; /*not installed*/ 
                        }
                    }
                    else
                    {
                        bIsGivenRuntimeInstalled = false; /*not installed*/ 
                    }
                }
                LogHelper.fnLogInfo($"Checked Runtime installation using Registry Entry at '{strRuntimeRegistryPath}' and found {bIsGivenRuntimeInstalled}.");
                return bIsGivenRuntimeInstalled;
            }
            catch (Exception e)
            {
                // Any failure, such as being refused access to the registry key, is logged and
                // reported as not installed.
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", e);
                return false;
            }
        }
        public string fnGetRuntimeLocalPath(int iRuntimeId)
        {
            try
            {
                LogHelper.fnLogInfo($"Getting local path of Runtime file with ID {iRuntimeId}.");
                // IDs outside 1 to 5 return null without reading the configuration; for example, 3
                // gives the installers folder joined with "3_vcredist_x86.exe", while 0 or 6 give
                // null.
                if (iRuntimeId < 1 || iRuntimeId > 5)
                {
                    return null;
                }
                else if (iRuntimeId == 1)
                {
                    // The file suffixes follow the same x64, x86, x86, x64, x86 order as
                    // strRegistryPath_1 to strRegistryPath_5.
                    return Path.Combine(ApplicationConfiguration.GetInstance().strInstallersPath, "1_vcredist_x64.exe");
                }
                else if (iRuntimeId == 2)
                {
                    return Path.Combine(ApplicationConfiguration.GetInstance().strInstallersPath, "2_vcredist_x86.exe");
                }
                else if (iRuntimeId == 3)
                {
                    return Path.Combine(ApplicationConfiguration.GetInstance().strInstallersPath, "3_vcredist_x86.exe");
                }
                else if (iRuntimeId == 4)
                {
                    return Path.Combine(ApplicationConfiguration.GetInstance().strInstallersPath, "4_vcredist_x64.exe");
                }
                else if (iRuntimeId == 5)
                {
                    return Path.Combine(ApplicationConfiguration.GetInstance().strInstallersPath, "5_vcredist_x86.exe");
                }
                else
                {
                    return null;
                }             
            }
            catch (Exception e)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", e);
                return null;
            }
        }
        public bool fnRuntimeInstallerExistsLocally(string strRuntimeLocalPath)
        {
            try
            {
                // Path.GetFullPath throws on a null or malformed path, so such input ends in the
                // catch and returns false; File.Exists itself returns false rather than throwing.
                LogHelper.fnLogInfo($"Checking if {Path.GetFullPath(strRuntimeLocalPath)} exists locally.");
                return File.Exists(strRuntimeLocalPath);
            }
            catch (Exception e)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", e);
                return false;
            }
        }
        private void fnUninstallAllRuntimes()
        {
            try
            {
                LogHelper.fnLogInfo("Trying to uninstall runtimes.");
                // The || short-circuits, so strRegistryPath_2 is checked and logged only when the
                // first key is not marked installed.
                if (isGivenRuntimeInstalled(strRegistryPath_1) || isGivenRuntimeInstalled(strRegistryPath_2))
                {
                    string strToBeUninstalled1 = "Microsoft Visual C++ 2010  x86 Redistributable - 10.0.30319";
                    string strToBeUninstalled2 = "Microsoft Visual C++ 2010  x64 Redistributable - 10.0.30319";
                    // Win32_Product lists products installed through Windows Installer; each one
                    // is enumerated and disposed in turn.
                    using (ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT * FROM Win32_Product"))
                    using (ManagementObjectCollection products = query.Get())
                    {
                        foreach (ManagementObject obj in products)
                        {
                            using (obj)
                            {
                                string strInstalledSoftware = obj["Name"].ToString();
                                // Names must match exactly, including the double space, so a
                                // product whose display name differs in any character is left
                                // alone.
                                if (strInstalledSoftware == strToBeUninstalled1 || strInstalledSoftware == strToBeUninstalled2)
                                {
                                    // A failed removal (a return value other than 0) is logged, not
                                    // retried.
                                    var result = obj.InvokeMethod("Uninstall", null);
                                    if (Convert.ToUInt32(result) != 0)
                                    {
                                        LogHelper.fnLogInfo($"Uninstalling '{strInstalledSoftware}' failed with return value {result}.");
                                    }
                                }
                            }
                        }
                    }
                }
                // This check does not depend on the first one, so both removal paths can run in
                // one call.
                if (isGivenRuntimeInstalled(strRegistryPath_3))
                {
                    string path = Path.Combine(ApplicationConfiguration.GetInstance().strInstallersPath, "3_vcredist_x86.exe");
                    string strCommandText = "/uninstall /quiet";
                    // The command line becomes /C "<installers folder>\3_vcredist_x86.exe"
                    // /uninstall /quiet, where the quotes keep a path with spaces as one argument;
                    // the fixed package cache folder is passed as the third argument.
                    GApplianceUtil.fnRunProcess("cmd", string.Format("{0} \"{1}\" {2}", "/C", path, strCommandText), @"C:\ProgramData\Package Cache\{33d1fd90-4274-48a1-9bc1-97e33d9c2d6f}\");
                }
            }
            catch (Exception e)
            {
                // Errors from WMI or from starting the process are logged and swallowed, so
                // callers are not told whether removal finished.
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", e);
            }
        }
    }
}
