using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace RenneNo.Core.Tests
{
    /// <summary>
    /// What the tests share: certificates made with openssl, the host's LocalMachine store, and
    /// clean paths in the working directory.
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// Makes a .pfx at strPath for CN=strCommonName, valid from iDaysFrom to iDaysTo days from today.
        /// </summary>
        public static string fnMakePfx(string strPath, string strCommonName, string strPassword, int iDaysFrom = -1, int iDaysTo = 365)
        {
            // Mono reads only the older PKCS#12 ciphers. openssl ca is the tool here that signs with any validity window; it keeps its
            // bookkeeping in a folder of its own.
            string strFolder = Path.GetFullPath(strPath + ".ca");
            Directory.CreateDirectory(strFolder);
            File.WriteAllText(Path.Combine(strFolder, "index.txt"), "");
            File.WriteAllText(Path.Combine(strFolder, "serial"), DateTime.UtcNow.Ticks.ToString("X16") + "\n");
            File.WriteAllText(Path.Combine(strFolder, "ca.cnf"), $"[ca]\ndefault_ca = d\n[d]\ndatabase = {strFolder}/index.txt\nnew_certs_dir = {strFolder}\nserial = {strFolder}/serial\ndefault_md = sha256\npolicy = p\nunique_subject = no\n[p]\ncommonName = supplied\n");
            string strKey = Path.Combine(strFolder, "key.pem"), strRequest = Path.Combine(strFolder, "request.csr"), strCert = Path.Combine(strFolder, "cert.pem");
            fnRun("openssl", $"req -new -newkey rsa:2048 -nodes -subj \"/CN={strCommonName}\" -keyout \"{strKey}\" -out \"{strRequest}\"");
            fnRun("openssl", $"ca -config \"{strFolder}/ca.cnf\" -selfsign -batch -notext -keyfile \"{strKey}\" -in \"{strRequest}\" -out \"{strCert}\" -startdate {DateTime.UtcNow.AddDays(iDaysFrom):yyyyMMddHHmmss}Z -enddate {DateTime.UtcNow.AddDays(iDaysTo):yyyyMMddHHmmss}Z");
            fnRun("openssl", $"pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out \"{strPath}\" -inkey \"{strKey}\" -in \"{strCert}\" -passout pass:{strPassword}");
            Directory.Delete(strFolder, true);
            return strPath;
        }

        /// <summary>
        /// Mono keeps LocalMachine\My only once it has been opened for writing (the host's part).
        /// </summary>
        public static void fnEnsureMachineStore()
        {
            using (fnOpenMachineStore()) { }
        }

        /// <summary>
        /// LocalMachine\My, opened for writing (reopened, it reads its certificates again).
        /// </summary>
        public static X509Store fnOpenMachineStore()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            return store;
        }

        /// <summary>
        /// The appSettings entries of a config file, by key.
        /// </summary>
        public static Dictionary<string, string> fnReadAppSettings(string strPath)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(strPath);
            return xmlDocument.SelectNodes("configuration/appSettings/add").Cast<XmlElement>().ToDictionary(e => e.GetAttribute("key"), e => e.GetAttribute("value"));
        }

        /// <summary>
        /// Runs a callback in a fresh AppDomain, so that the library's singletons are made anew.
        /// </summary>
        public static void fnRunInNewDomain(string strName, CrossAppDomainDelegate callback)
        {
            AppDomain domain = AppDomain.CreateDomain(strName, null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(callback);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Runs an action while the update server can't be reached (through a proxy on a closed port).
        /// </summary>
        public static void fnWithoutUpdateServer(Action action)
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            try { action(); }
            finally { WebRequest.DefaultWebProxy = proxy; }
        }

        /// <summary>
        /// Removes a file or folder in the working directory, if there.
        /// </summary>
        public static void fnDelete(string strPath)
        {
            if (Directory.Exists(strPath))
                Directory.Delete(strPath, true);
            else if (File.Exists(strPath))
                File.Delete(strPath);
        }

        public static string fnRun(string strFileName, string strArguments)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo(strFileName, strArguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(processStartInfo))
            {
                string strOutput = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"{strFileName} {strArguments}: {strOutput}");
                return strOutput;
            }
        }
    }
}
