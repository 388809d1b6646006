using Newtonsoft.Json;
using RenneNo.Core.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace RenneNo.Core.Common
{
    /// <summary>
    /// Represents a class having general methods for the appliance.
    /// </summary>
    public static class GApplianceUtil
    {
        /// <summary>
        /// Reads a JSON array of strings from a file in the working directory.
        /// </summary>
        /// <returns>List&lt;string&gt; - the strings; an empty list when the file can't be read.</returns>
        public static List<string> fnDeserialiseListStringJson(string strFileName)
        {
            try
            {
                return JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(strFileName)) ?? new List<string>();
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// Gets the names of the services installed on this machine.
        /// </summary>
        /// <returns>List&lt;string&gt; - the service names; an empty list on failure.</returns>
        public static List<string> fnGetListOfInstalledServices()
        {
            try
            {
                return ServiceController.GetServices().Select(s => s.ServiceName).ToList();
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// Runs a program hidden and waits for it. It never throws.
        /// </summary>
        /// <returns>string - its standard output and error text; the exception's text when it can't be run.</returns>
        public static string fnRunProcess(string strFileName, string strArguments, string strWorkingDirectory)
        {
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo(strFileName, strArguments)
                {
                    WorkingDirectory = strWorkingDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (Process process = Process.Start(processStartInfo))
                {
                    var taskError = process.StandardError.ReadToEndAsync();
                    string strOutput = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return strOutput + taskError.Result;
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return ex.ToString();
            }
        }
    }
}
