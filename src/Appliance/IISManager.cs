/*
 * Wraps the Windows web server (IIS) in one lazily created shared instance that reports whether it
 * is installed and its version, checks and installs required features, controls the W3SVC service
 * and lists local machine certificates. Installation state comes from the InetStp registry keys,
 * and required and installable feature names come from two list files read through GApplianceUtil.
 * Start and stop first read the status through fnGetStatusOfIIS and act only when needed, while
 * restart reads the status itself. Each public method catches every exception, logs it and returns
 * a fallback value instead of throwing, so callers must check for null, false or a message string.
 */
using RenneNo.Core.Common;
using RenneNo.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;

namespace RenneNo.Core.Appliance
{
    /// <summary>
    /// A singleton class which handles IIS operations.
    /// </summary>
    public class IISManager
    {
        /// <summary>
        /// Private constructor.
        /// </summary>
        private IISManager()
        {
            // Every ServiceController in the class is built from this service name, so status,
            // start, stop and restart all act on the same Windows service.
            strServiceName = "W3SVC";
        }

        /// <summary>
        /// Lazy with its default mode runs the factory once, on the first GetInstance call, even
        /// under concurrent callers, and the private constructor keeps other code from creating a
        /// second instance.
        /// </summary>
        private static readonly Lazy<IISManager> iisManager = new Lazy<IISManager>(() => new IISManager());

        /// <summary>
        /// Name of the IIS service.
        /// </summary>
        private readonly string strServiceName;

        /// <summary>
        /// Get <see cref="IISManager"/> instance.
        /// </summary>
        /// <returns></returns>
        public static IISManager GetInstance()
        {
            return iisManager.Value;
        }

        /// <summary>
        /// Gets name of IIS server name.
        /// </summary>
        /// <returns>IIS server name.</returns>
        public string fnGetIISServerName()
        {
            try
            {
                // On failure the exception is logged and null is returned instead of a name.
                return Environment.MachineName;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
                return null;
            }
        }


        /// <summary>
        /// Gets the version of IIS installed.
        /// </summary>
        /// <returns></returns>
        public string fnGetIISVersion()
        {
            try
            {
                LogHelper.fnLogInfo("Getting version of IIS on the current machine.");

                // OpenSubKey returns null for a missing key, and the ?. below turns that into a
                // null value, so a missing key and a missing value both give the "IIS Not
                // Installed." text, while an exception gives null; callers see three distinct
                // results.
                using (var componentsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp"))
                {
                    var objValue = componentsKey?.GetValue("VersionString");

                    if (objValue != null)
                    {
                        return objValue.ToString();
                    }
                    else
                    {
                        return "IIS Not Installed.";
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
                return null;
            }
        }

        /// <summary>
        /// Checks if IIS is installed or not.
        /// </summary>
        /// <returns></returns>
        public bool isInstalled()
        {
            try
            {
                LogHelper.fnLogInfo("Checking if IIS is installed or not.");

                using (var componentsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp"))
                {
                    // Only the presence of MajorVersion counts, not its value; if the InetStp key
                    // is missing, componentsKey is null, this call throws, and the catch returns
                    // false, so a missing key reads the same as not installed.
                    var objValue = componentsKey.GetValue("MajorVersion");
                    if (objValue != null)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
                return false;
            }
        }

        /// <summary>
        /// Checks if all necessary IIS components are enabled.
        /// The list of IIS components is taken from IIS_Components.txt file.
        /// </summary>
        /// <returns><see langword="true"/> on success. <see langword="false"/> when failed.</returns>
        public bool areAllComponentsEnabled()
        {
            try
            {
                // Each entry is a registry value name expected under InetStp\Components.
                List<string> lstRequiredComponents = GApplianceUtil.fnDeserialiseListStringJson("IIS_Components.txt");

                LogHelper.fnLogInfo($"Checking if {lstRequiredComponents.Count} IIS components are enabled.");

                if (lstRequiredComponents != null)
                {
                    using (var componentsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp\Components"))
                    {
                        object objValueToCompare = 1;
                        foreach (var component in lstRequiredComponents)
                        {
                            var componentValue = componentsKey.GetValue(component);
                            // The boxed int 1 matches only a value that is read back as the
                            // integer 1; a value of 0, a string "1" or a missing value fails. For
                            // example, with ["A","B"] where A is 1 and B is 0, A is logged as
                            // enabled, B as NOT enabled, and false is returned at once, so any
                            // entries after B are never checked.
                            if (componentValue == null || !componentValue.Equals(objValueToCompare))
                            {
                                LogHelper.fnLogInfo($"'{component}' is NOT enabled.");
                                return false;
                            }
                            else
                            {
                                LogHelper.fnLogInfo($"'{component}' is enabled.");
                            }
                        }
                    }
                }

                // Reached only when every listed component matched; an empty list passes and logs
                // "All 0 components are enabled."
                LogHelper.fnLogInfo($"All {lstRequiredComponents.Count} components are enabled.");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
                return false;
            }
        }

        /// <summary>
        /// Installs IIS with all the necessary features.
        /// The list of IIS components is taken from IIS_Install.txt file.
        /// </summary>
        /// <returns>Output from installing the IIS features.</returns>
        public string fnInstallIISWithAllComponents()
        {
            try
            {
                LogHelper.fnLogInfo("Installing IIS with all necessary features.");

                // Stays empty when the install list is null or has no entries, so no process runs
                // and an empty string is returned.
                string strIisInstallOutput = "";

                List<string> lstIisComponentsToInstall = GApplianceUtil.fnDeserialiseListStringJson("IIS_Install.txt");

                if (lstIisComponentsToInstall != null && lstIisComponentsToInstall.Count > 0)
                {
                    var strDismloc = System.IO.Path.Combine(Environment.ExpandEnvironmentVariables("%windir%") + @"\system32\", "dism.exe");
                    // A 32-bit process on 64-bit Windows has system32 redirected to SysWOW64, so
                    // the sysnative alias is needed to reach the native 64-bit dism.exe.
                    if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                    {
                        strDismloc = System.IO.Path.Combine(Environment.ExpandEnvironmentVariables("%windir%") + @"\sysnative\", "dism.exe");
                    }

                    // Each name becomes its own /FeatureName switch: ["X","Y"] gives "/NoRestart
                    // /Online /Enable-Feature /all /FeatureName:X /FeatureName:Y". /all also
                    // enables parent features, and /NoRestart stops DISM from rebooting the
                    // machine.
                    strIisInstallOutput = GApplianceUtil.fnRunProcess(strDismloc, $"/NoRestart /Online /Enable-Feature /all {String.Join(" ", lstIisComponentsToInstall.Select(name => $"/FeatureName:{name}"))}", $@".\");
                }
                return strIisInstallOutput;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
                // The exception message is returned in place of process output, so a failure
                // cannot be told apart from output by checking for null.
                return ex.Message;
            }
        }

        /// <summary>
        /// Gets the status of the IIS service.
        /// </summary>
        /// <returns>The <seealso cref="ServiceControllerStatus"/> object if successful. <see langword="null"/> when failed.</returns>
        public ServiceControllerStatus? fnGetStatusOfIIS()
        {
            try
            {
                // Reading Status throws when the service does not exist or cannot be queried, and
                // that path returns null.
                using (var sc = new ServiceController(strServiceName))
                {
                    ServiceControllerStatus eRetVal = sc.Status;
                    LogHelper.fnLogInfo("Status of IIS is - " + eRetVal.ToString());
                    return eRetVal;
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
                return null;
            }
        }

        /// <summary>
        /// Starts the IIS service.
        /// </summary>
        /// <returns><see langword="true"/> if started or already started. <see langword="false"/> when failed.</returns>
        public bool fnStartIIS()
        {
            try 
            { 
                LogHelper.fnLogInfo("Trying to Start IIS.");

                //Check if IIS is already running.
                var iisSrvStatus = fnGetStatusOfIIS();
                // Null means the status query failed and was already logged there, so no start is
                // attempted.
                if (iisSrvStatus == null)
                {
                    return false;
                }

                // Running and StartPending count as success without waiting; any other status
                // leads to a Start call.
                if (!iisSrvStatus.Equals(ServiceControllerStatus.Running) && !iisSrvStatus.Equals(ServiceControllerStatus.StartPending))
                {
                    // If the service does not reach Running within 10 seconds, WaitForStatus
                    // throws, and the catch returns false even though Start was already issued.
                    TimeSpan timeout = TimeSpan.FromMilliseconds(10000);

                    using (var sc = new ServiceController(strServiceName))
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
                return false;
            }
        }

        /// <summary>
        /// Stops the IIS service.
        /// </summary>
        /// <returns><see langword="true"/> if stopped or already stopped. <see langword="false"/> when failed.</returns>
        public bool fnStopIIS()
        {
            try
            {
                LogHelper.fnLogInfo("Trying to Stop IIS.");

                //Check if IIS is already stopped.
                var iisSrvStatus = fnGetStatusOfIIS();
                if (iisSrvStatus == null)
                    return false;

                // Stopped and StopPending count as success without waiting; any other status leads
                // to a Stop call.
                if (!iisSrvStatus.Equals(ServiceControllerStatus.Stopped) && !iisSrvStatus.Equals(ServiceControllerStatus.StopPending))
                {
                    // A stop that takes longer than 10 seconds throws from WaitForStatus and makes
                    // the method return false.
                    TimeSpan timeout = TimeSpan.FromMilliseconds(10000);

                    using (var sc = new ServiceController(strServiceName))
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
                return false;
            }
        }


        /// <summary>
        /// Restarts the IIS service.
        /// </summary>
        /// <returns></returns>
        public bool fnRestartIIS()
        {
            try
            {
                LogHelper.fnLogInfo("Trying to Restart IIS.");

                // The same 10-second limit applies separately to the stop wait and the start wait,
                // so a restart can block for up to about 20 seconds.
                TimeSpan timeout = TimeSpan.FromMilliseconds(10000);

                using (var sc = new ServiceController(strServiceName))
                {
                    // Stop throws if the service is already stopped, so a stopped service is only
                    // started.
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                    sc.Start();
                    // A start that times out, or a Start call on a service that is in neither the
                    // stopped state nor a state that allows starting, throws and the method
                    // returns false.
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
                return false;
            }
        }

        /// <summary>
        /// Gets list of all installed certificates in IIS certificate store.
        /// </summary>
        /// <param name="bShouldBeExportable">True to ignore non-exportable certificates.</param>
        /// <param name="bIgnoreExpired">True to exclude expired certificates.</param>
        /// <returns></returns>
        public List<X509Certificate2> fnGetCertificatesInstalledInIIS(bool bShouldBeExportable = true, bool bIgnoreExpired = true)
        {
            try
            {
                LogHelper.fnLogInfo("Trying to get all certificates installed in IIS.");

                // Reads the Personal (My) store of the local machine in read-only mode, so nothing
                // in the store is changed.
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);

                var lstValidCerts = new List<X509Certificate2>();

                foreach (var cert in store.Certificates)
                {
                    // isExportable stays true when no export check is asked for.
                    bool isExportable = true;

                    if (bShouldBeExportable)
                    {
                        try
                        {
                            // A trial PFX export tells exportable certificates apart; a
                            // CryptographicException marks this one as not exportable, while any
                            // other exception escapes to the outer catch and the whole call
                            // returns null.
                            cert.Export(X509ContentType.Pfx);
                            isExportable = true;
                        }
                        catch (System.Security.Cryptography.CryptographicException)
                        {
                            isExportable = false;
                        }
                    }

                    // With both flags true, a certificate is kept only if it is unexpired and
                    // exportable; with only bIgnoreExpired, every unexpired certificate is kept;
                    // with only bShouldBeExportable, every exportable certificate is kept; with
                    // neither, all are kept.
                    if (bIgnoreExpired)
                    {
                        // NotAfter is compared with the local current time, so a certificate whose
                        // NotAfter was yesterday is dropped, and one expiring tomorrow is kept.
                        if (cert.NotAfter > DateTime.Now && isExportable)
                        {
                            lstValidCerts.Add(cert);
                        }
                    }
                    else if(isExportable)
                    {
                        lstValidCerts.Add(cert);
                    }
                }

                store.Close();

                return lstValidCerts;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", ex);
                // Null marks a failure, whereas an empty list means the store was read but no
                // certificate passed the filters.
                return null;
            }
        }
    }
}
