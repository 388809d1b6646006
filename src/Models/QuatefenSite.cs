/*
 * Builds a picture of one installed site by matching six expected folders under the site's
 * VirtualHosts directory against IIS virtual directories. For each match, the constructor fills an
 * endpoint with the IIS site name, folder, DLL file version, first https binding and certificate
 * expiry. It then derives strDomainName from the first endpoint that has a site name. Later calls
 * read those endpoints to list them, reread versions from disk, fold certificate states or map
 * keys to IIS site names. fnIsSolidSite repeats the folder and IIS match statically for the four
 * core folders. Each method catches and logs its exceptions, so callers get defaults or partly
 * filled objects.
 */
using RenneNo.Core.Logging;
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RenneNo.Core.Models
{
    public class QuatefenSite
    {
        /// <summary>
        /// Lower-cased, and set only when both site folders exist and IIS has at least one site;
        /// otherwise it stays null.
        /// </summary>
        public string strSiteName { get; private set; }
        /// <summary>
        /// Stays null when no endpoint ends up with a site name, or when the split in the
        /// constructor throws.
        /// </summary>
        public string strDomainName { get; private set; }

        /// <summary>
        /// Each endpoint stays null until the constructor finds an IIS virtual directory for its
        /// folder. The same instances are handed out by fnGetEndpoints, so later updates are
        /// visible through these properties.
        /// </summary>
        public QuatefenSiteEndpoint siteManager { get; private set; }
        public QuatefenSiteEndpoint siteGWA { get; private set; }
        public QuatefenSiteEndpoint siteGWPHybrid { get; private set; }
        public QuatefenSiteEndpoint siteHybridTools { get; private set; }
        public QuatefenSiteEndpoint siteWorkspace { get; private set; }
        public QuatefenSiteEndpoint siteAdAuth { get; private set; }

        public QuatefenSite(string strSiteName)
        {
            try
            {
                // Lower-casing happens before the paths are built, so the stored name and both
                // folder paths use lower case. A null name throws here, is logged, and leaves
                // every property null.
                strSiteName = strSiteName.ToLower();
                string strFullappliancePath = Path.Combine("C:\\appliancefolder\\", strSiteName);
                string strFullVirtualHostDirectorypath = Path.Combine("C:\\inetpub\\VirtualHosts\\", strSiteName);
                // When either folder is missing, the constructor ends without setting anything and
                // without writing a log entry.
                if (Directory.Exists(strFullappliancePath) && Directory.Exists(strFullVirtualHostDirectorypath))
                {
                    // The list order is the processing order. The collabservice and adauth folders
                    // are not required on disk, because fnDoesPhysicalPathExist accepts them
                    // unchecked.
                    List<string> physicalPathsList = new List<string>
                    {
                        Path.Combine(strFullVirtualHostDirectorypath,"quatefen_manager"),
                        Path.Combine(strFullVirtualHostDirectorypath,"quatefen_gwa"),
                        Path.Combine(strFullVirtualHostDirectorypath,"quatefen_gwp_hybrid"),
                        Path.Combine(strFullVirtualHostDirectorypath,"quatefen_hybrid_tools"),
                        Path.Combine(strFullVirtualHostDirectorypath,"quatefen_collabservice"),
                        Path.Combine(strFullVirtualHostDirectorypath,"quatefen_adauth"),
                    };
                    // One ServerManager reads the IIS configuration and is shared by all six
                    // lookups below.
                    ServerManager serverManager = new ServerManager();
                    if (String.IsNullOrEmpty(strSiteName))
                    {
                        throw new Exception("Given Site Name is empty.");
                    }
                    else if (!Directory.Exists(strFullappliancePath))
                    {
                        throw new Exception(string.Format("Site's Appliance folder doesn't exist at - {0}.", strFullappliancePath));
                    }
                    else if (!Directory.Exists(strFullVirtualHostDirectorypath))
                    {
                        throw new Exception(string.Format("Dirctory for site doesn't exist under VirtualHosts at - {0}.", strFullVirtualHostDirectorypath));
                    }
                    else if (serverManager.Sites.Count > 0)
                    {
                        LogHelper.fnLogInfo(string.Format("Getting all site details for site with name - {0}.", strSiteName));
                        this.strSiteName = strSiteName;

                        foreach (var strPhysicalPath in physicalPathsList)
                        {
                            Site tempSite;
                            // && short-circuits, so IIS is searched only for folders that pass the
                            // existence check. The out site is null whenever the search fails.
                            if (fnDoesPhysicalPathExist(strPhysicalPath) && fnIsThereASiteWithThisPhysicalPath(strPhysicalPath, serverManager, out tempSite))
                            {
                                if (tempSite != null)
                                {
                                    // Returns the existing endpoint for that folder kind, or
                                    // creates it on first use. It returns null for an unrecognised
                                    // path, which skips the rest of this iteration.
                                    QuatefenSiteEndpoint tempEndpoint = fnGetSiteEndpointUsingPhysicalPath(strPhysicalPath);
                                    if (tempEndpoint != null)
                                    {
                                        // The endpoint's name is the IIS site's name, not the
                                        // folder name. This is what fnGetValueUsingKeyName returns
                                        // and what the domain split reads.
                                        tempEndpoint.strSiteName = tempSite.Name;
                                        // setPhysicalPath checks the folder itself. For a
                                        // collabservice or adauth entry that passed without a disk
                                        // check, a missing folder is logged and leaves
                                        // strPhysicalPath null.
                                        tempEndpoint.setPhysicalPath(strPhysicalPath);

                                        // An empty name means the path was not recognised. The
                                        // version then stays null, as it also does when the DLL
                                        // file is absent.
                                        string strDllName = fnGetDllNameUsingPhysicalPath(strPhysicalPath);
                                        if (!String.IsNullOrEmpty(strDllName))
                                        {
                                            string strDllFullPath = Path.Combine(strPhysicalPath, "bin", strDllName);
                                            if (File.Exists(strDllFullPath))
                                            {
                                                tempEndpoint.strVersion = FileVersionInfo.GetVersionInfo(strDllFullPath).FileVersion;
                                            }
                                        }

                                        // Only the first https binding is used. An endpoint with
                                        // no https binding keeps strUrl null and the default iPort
                                        // of 80.
                                        if (tempSite.Bindings.Count > 0)
                                        {
                                            foreach (Binding bind in tempSite.Bindings)
                                            {
                                                if (bind.Protocol.Equals("https"))
                                                {
                                                    tempEndpoint.strUrl = bind.Protocol + "://" + bind.Host;
                                                    tempEndpoint.iPort = bind.EndPoint.Port;

                                                    if (bind.CertificateHash != null)
                                                    {
                                                        // Each hash byte becomes two lowercase hex digits,
                                                        // for example bytes 0xAB, 0x01 give "ab01". The text
                                                        // is upper-cased to "AB01" for the thumbprint search
                                                        // below.
                                                        StringBuilder thumbprintSB = new StringBuilder(bind.CertificateHash.Length * 2);
                                                        foreach (byte b in bind.CertificateHash)
                                                        {
                                                            thumbprintSB.AppendFormat("{0:x2}", b);
                                                        }

                                                        // Searches the local machine's Personal (My)
                                                        // certificate store.
                                                        X509Store x509Store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                                                        x509Store.Open(OpenFlags.ReadOnly);

                                                        // validOnly is false, so expired or untrusted
                                                        // certificates are still found, and an already
                                                        // expired certificate is recorded as expired rather
                                                        // than as missing.
                                                        X509Certificate2Collection x509Certificates = x509Store.Certificates.Find(X509FindType.FindByThumbprint,
                                                           thumbprintSB.ToString().ToUpper(), validOnly: false);

                                                        if (x509Certificates.Count > 0)
                                                        {
                                                            X509Certificate2 cert = x509Certificates[0];
                                                            // Takes the first match's NotAfter, which marks the
                                                            // certificate as present and judges expiry now. With
                                                            // no match, the endpoint keeps the default
                                                            // no-certificate, expired state.
                                                            tempEndpoint.certificate.setCertificateExpiryDate(cert.NotAfter);
                                                        }
                                                    }
                                                    // Stops at the first https binding whether or not a
                                                    // certificate was found for it.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Picks the endpoint in manager, GWA, GWP hybrid, hybrid tools, workspace,
                        // adauth order, so the domain comes from the manager's IIS site name when
                        // it is present.
                        QuatefenSiteEndpoint endpointForSiteDomain = fnGetFirstNotNullEndpoint();
                        if (endpointForSiteDomain != null)
                        {
                            // Expects a registered site name with at least three dot-separated
                            // parts; the domain is every part after the first, so "app.example.com"
                            // gives "example.com", and fewer parts throw and are logged.
                            string[] arrSiteNameAssigned = endpointForSiteDomain.strSiteName.Split('.');
                            strDomainName = String.Join(".", arrSiteNameAssigned, 1, Math.Max(2, arrSiteNameAssigned.Length - 1));
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Whatever was set before the exception stays on the object, so a caller can
                // receive a partly filled site.
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Folds endpoint certificate flags: presence is ANDed and expiry is ORed. The starting
        /// values true and false mean an absent endpoint neither clears presence nor marks expiry.
        /// The four core endpoints count only as a group: if any one is null, all four are skipped.
        /// For example, with hybrid tools null and the workspace certificate expired, the result is
        /// present and expired.
        /// </summary>
        public void fnSiteHasValidCertificate(out bool bHasCertificate,out bool bHasExpired)
        {
            try
            {
                bHasCertificate = true;
                bHasExpired = false;

                if (siteManager != null && siteGWA != null && siteGWPHybrid != null && siteHybridTools != null)
                {
                    bHasCertificate = siteManager.certificate.bHasCertificate && siteGWA.certificate.bHasCertificate
                        && siteGWPHybrid.certificate.bHasCertificate && siteHybridTools.certificate.bHasCertificate;
                    // Expired is true when any counted endpoint has expired; one expired
                    // certificate makes the whole site read as expired.
                    bHasExpired = siteManager.certificate.bHasExpired || siteGWA.certificate.bHasExpired
                        || siteGWPHybrid.certificate.bHasExpired || siteHybridTools.certificate.bHasExpired;
                }
                if (siteWorkspace != null)
                {
                    bHasCertificate = bHasCertificate && siteWorkspace.certificate.bHasCertificate;
                    bHasExpired = bHasExpired || siteWorkspace.certificate.bHasExpired;
                }
                if (siteAdAuth != null)
                {
                    bHasCertificate = bHasCertificate && siteAdAuth.certificate.bHasCertificate;
                    bHasExpired = bHasExpired || siteAdAuth.certificate.bHasExpired;
                }
            }
            catch(Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                // On an exception it reports no certificate and expired, matching the default
                // state of a new Certificate.
                bHasCertificate = false;
                bHasExpired = true;
            }                          
        }

        /// <summary>
        /// Lists the filled endpoints in a fixed order and skips nulls. The list is empty when the
        /// constructor matched nothing, and null is returned only after an exception.
        /// </summary>
        public List<QuatefenSiteEndpoint> fnGetEndpoints()
        {
            try
            {
                LogHelper.fnLogInfo(String.Format("Returning list of endpoints for Site - {0}.", strSiteName));
                List<QuatefenSiteEndpoint> endpointsList = new List<QuatefenSiteEndpoint>();
                if (siteManager != null)
                {
                    endpointsList.Add(siteManager);
                }
                if (siteGWA != null)
                {
                    endpointsList.Add(siteGWA);
                }
                if (siteGWPHybrid != null)
                {
                    endpointsList.Add(siteGWPHybrid);
                }
                if (siteHybridTools != null)
                {
                    endpointsList.Add(siteHybridTools);
                }
                if (siteWorkspace != null)
                {
                    endpointsList.Add(siteWorkspace);
                }
                if (siteAdAuth != null)
                {
                    endpointsList.Add(siteAdAuth);
                }
                return endpointsList;
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return null;
            }
        }

        /// <summary>
        /// Rereads file versions from disk into the existing endpoint objects, using each
        /// endpoint's stored physical path.
        /// </summary>
        public void fnUpdateSiteVersions()
        {
            try
            {
                LogHelper.fnLogInfo(string.Format("Updating latest versions of site '{0}' from disk.", strSiteName));
                List<QuatefenSiteEndpoint> endpoints = fnGetEndpoints();
                // The try wraps the whole loop. An exception for one endpoint, such as a null
                // stored path reaching Path.Combine, ends the update for every endpoint after it.
                foreach(QuatefenSiteEndpoint endpoint in endpoints)
                {
                    string strDllName = fnGetDllNameUsingPhysicalPath(endpoint.strPhysicalPath);
                    string strDllFullPath = Path.Combine(endpoint.strPhysicalPath, "bin", strDllName);
                    // When the DLL is missing, the endpoint keeps its previous version.
                    if (File.Exists(strDllFullPath))
                    {
                        endpoint.strVersion = FileVersionInfo.GetVersionInfo(strDllFullPath).FileVersion;
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Maps a key to the IIS site name of one endpoint, matched case-sensitively. An unknown or
        /// null key returns an empty string. A key whose endpoint is null throws a
        /// NullReferenceException inside, which is logged and also returns an empty string. Hybrid
        /// tools and adauth have no key.
        /// </summary>
        public string fnGetValueUsingKeyName(string strKey)
        {
            try
            {
                string strValue = String.Empty;
                switch (strKey)
                {
                    // Both "newmanager" and "manager_url" resolve to the manager endpoint's IIS
                    // site name.
                    case "newmanager":
                        strValue = siteManager.strSiteName;
                        break;
                    case "manager_url":
                        strValue = siteManager.strSiteName;
                        break;
                    case "gwa_url":
                        strValue = siteGWA.strSiteName;
                        break;
                    case "gwp_url":
                        strValue = siteGWPHybrid.strSiteName;
                        break;
                    case "collabserver_url":
                        strValue = siteWorkspace.strSiteName;
                        break;                    
                }
                return strValue;
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns true only when the appliance folder, the VirtualHosts folder and all four core
        /// subfolders exist, and each core subfolder is the physical path of some IIS virtual
        /// directory. Unlike the constructor, it uses the name as given, without lower-casing it.
        /// Collabservice and adauth are not required.
        /// </summary>
        public static bool fnIsSolidSite(string strSiteName)
        {
            try
            {
                bool bIsSolidSite = false;
                // Stays null for an empty name, which the final check turns into false.
                Dictionary<string, bool> paths = null;
                if (!String.IsNullOrEmpty(strSiteName))
                {
                    LogHelper.fnLogInfo(string.Format("Checking if '{0}' is a solid site or not.", strSiteName));
                    if (!(Directory.Exists(Path.Combine("C:\\appliancefolder", strSiteName))))
                    {
                        return bIsSolidSite;
                    }
                    string strRoot = Path.Combine("C:\\inetpub\\VirtualHosts", strSiteName);
                    if (!(Directory.Exists(strRoot)))
                    {
                        return bIsSolidSite;
                    }
                    var strManager = Path.Combine(strRoot, "quatefen_manager");
                    var strGWA = Path.Combine(strRoot, "quatefen_gwa");
                    var strGWP_Hybrid = Path.Combine(strRoot, "quatefen_gwp_hybrid");
                    var strHybridTools = Path.Combine(strRoot, "quatefen_hybrid_tools");
                    if (!(Directory.Exists(strManager) && Directory.Exists(strGWA) && Directory.Exists(strGWP_Hybrid) && Directory.Exists(strHybridTools)))
                    {
                        return bIsSolidSite;
                    }
                    ServerManager serverManager = new ServerManager();
                    // The keys compare case-insensitively, so writing paths[virDir.PhysicalPath]
                    // with the casing IIS stores updates the existing key. Adding a fifth entry
                    // would leave a false value in place.
                    paths = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase)
                    {
                        {strManager,false },
                        {strGWA,false },
                        {strGWP_Hybrid,false },
                        {strHybridTools,false }
                    };
                    if (serverManager.Sites.Count > 0)
                    {
                        foreach (Site site in serverManager.Sites)
                        {
                            if (site.Applications.Count > 0)
                            {
                                foreach (Application app in site.Applications)
                                {
                                    if (app.VirtualDirectories.Count > 0)
                                    {
                                        foreach (VirtualDirectory virDir in app.VirtualDirectories)
                                        {
                                            // The IIS path must equal the built path exactly apart
                                            // from case. A path that differs in any other
                                            // character, such as an extra trailing backslash, does
                                            // not count.
                                            if (virDir.PhysicalPath.Equals(strManager, StringComparison.OrdinalIgnoreCase)
                                                || virDir.PhysicalPath.Equals(strGWA, StringComparison.OrdinalIgnoreCase)
                                                || virDir.PhysicalPath.Equals(strGWP_Hybrid, StringComparison.OrdinalIgnoreCase)
                                                || virDir.PhysicalPath.Equals(strHybridTools, StringComparison.OrdinalIgnoreCase)
                                                )
                                            {
                                                paths[virDir.PhysicalPath] = true;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
                // Every one of the four keys must have been marked. For example, with manager, GWA
                // and GWP hybrid found but hybrid tools not, the result is false.
                if(paths != null && !(paths.ContainsValue(false)))
                {
                    bIsSolidSite = true;
                }
                else
                {
                    bIsSolidSite = false;
                }
                
                return bIsSolidSite;
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }

        /// <summary>
        /// GetFullPath normalises the path first, and an invalid path throws, is logged and returns
        /// false. Collabservice and adauth paths are reported as existing without a disk check, so
        /// those endpoints depend only on the IIS match.
        /// </summary>
        private bool fnDoesPhysicalPathExist(string strPhysicalPath)
        {
            try
            {
                strPhysicalPath = Path.GetFullPath(strPhysicalPath);
                if (strPhysicalPath.Contains("quatefen_collabservice") || strPhysicalPath.Contains("quatefen_adauth"))
                    return true;

                return Directory.Exists(strPhysicalPath);
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }

        /// <summary>
        /// Uses substring checks in a fixed order, and the first match wins. The endpoint is
        /// created lazily, so repeated calls for the same kind return the same object. An
        /// unrecognised path is logged and returns null, which the constructor skips.
        /// </summary>
        private QuatefenSiteEndpoint fnGetSiteEndpointUsingPhysicalPath(string strPhysicalPath)
        {
            try
            {
                if (strPhysicalPath.Contains("quatefen_manager"))
                {
                    if(siteManager == null)
                    {
                        siteManager = new QuatefenSiteEndpoint();
                    }
                    return siteManager;
                }
                else if (strPhysicalPath.Contains("quatefen_gwa"))
                {
                    if (siteGWA == null)
                    {
                        siteGWA = new QuatefenSiteEndpoint();
                    }
                    return siteGWA;
                }
                else if (strPhysicalPath.Contains("quatefen_gwp_hybrid"))
                {
                    if (siteGWPHybrid == null)
                    {
                        siteGWPHybrid = new QuatefenSiteEndpoint();
                    }
                    return siteGWPHybrid;
                }
                else if (strPhysicalPath.Contains("quatefen_hybrid_tools"))
                {
                    if (siteHybridTools == null)
                    {
                        siteHybridTools = new QuatefenSiteEndpoint();
                    }
                    return siteHybridTools;
                }
                else if (strPhysicalPath.Contains("quatefen_collabservice"))
                {
                    if (siteWorkspace == null)
                    {
                        siteWorkspace = new QuatefenSiteEndpoint();
                    }
                    return siteWorkspace;
                }
                else if (strPhysicalPath.Contains("quatefen_adauth"))
                {
                    if (siteAdAuth == null)
                    {
                        siteAdAuth = new QuatefenSiteEndpoint();
                    }
                    return siteAdAuth;
                }
                else
                {
                    throw new Exception("Physical Path for getting Endpoint is neither of 6 expected.");
                }
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return null;
            }
        }

        /// <summary>
        /// Uses the same substring order as the endpoint lookup, so a path maps to the DLL of the
        /// endpoint it fills. An unrecognised path is logged and returns an empty string.
        /// </summary>
        private string fnGetDllNameUsingPhysicalPath(string strPhysicalPath)
        {
            try
            {
                if (strPhysicalPath.Contains("quatefen_manager"))
                {                    
                    return "Quatefen Manager.dll";
                }
                else if (strPhysicalPath.Contains("quatefen_gwa"))
                {                   
                    return "GWA.dll";
                }
                else if (strPhysicalPath.Contains("quatefen_gwp_hybrid"))
                {                   
                    return "GWPService.dll";
                }
                else if (strPhysicalPath.Contains("quatefen_hybrid_tools"))
                {
                    return "HybridTools.dll";
                }
                else if (strPhysicalPath.Contains("quatefen_collabservice"))
                {
                    return "Quatefen Collaboration Portal.dll";
                }
                else if (strPhysicalPath.Contains("quatefen_adauth"))
                {
                    return "ADAuth.dll";
                }
                else
                {
                    throw new Exception("Physical Path for getting DLL name is neither of 6 expected.");
                }
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the first endpoint in the fixed priority order that exists and has a non-empty
        /// IIS site name. It returns null when there is none, which leaves strDomainName null.
        /// </summary>
        private QuatefenSiteEndpoint fnGetFirstNotNullEndpoint()
        {
            try
            {
                if (siteManager != null && !String.IsNullOrEmpty(siteManager.strSiteName))
                {
                    return siteManager;
                }
                else if (siteGWA != null && !String.IsNullOrEmpty(siteGWA.strSiteName))
                {
                    return siteGWA;
                }
                else if (siteGWPHybrid != null && !String.IsNullOrEmpty(siteGWPHybrid.strSiteName))
                {
                    return siteGWPHybrid;
                }
                else if (siteHybridTools != null && !String.IsNullOrEmpty(siteHybridTools.strSiteName))
                {
                    return siteHybridTools;
                }
                else if (siteWorkspace != null && !String.IsNullOrEmpty(siteWorkspace.strSiteName))
                {
                    return siteWorkspace;
                }
                else if (siteAdAuth != null && !String.IsNullOrEmpty(siteAdAuth.strSiteName))
                {
                    return siteAdAuth;
                }
                return null;
                
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return null;
            }
        }

        /// <summary>
        /// Walks sites, their applications and their virtual directories in the order IIS returns
        /// them, and the first case-insensitive exact path match wins. It returns true with that
        /// site, or false with a null site, including after a logged exception.
        /// </summary>
        private bool fnIsThereASiteWithThisPhysicalPath(string strPhysicalPath, ServerManager serverManager,out Site tempSite)
        {
            try
            {
                LogHelper.fnLogInfo("Checking if there is a valid site in IIS with the given Physical Path.", strPhysicalPath);
                bool bSiteWithPathFound = false;
                tempSite = null;
                if (serverManager.Sites.Count > 0)
                {
                    foreach (Site site in serverManager.Sites)
                    {
                        if (site.Applications.Count > 0)
                        {
                            foreach (Application app in site.Applications)
                            {
                                if (app.VirtualDirectories.Count > 0)
                                {
                                    foreach (VirtualDirectory virDir in app.VirtualDirectories)
                                    {
                                        if (virDir.PhysicalPath.Equals(strPhysicalPath, StringComparison.OrdinalIgnoreCase))
                                        {
                                            bSiteWithPathFound = true;
                                            tempSite = site;
                                            break;
                                        }
                                    }
                                }
                                // Carries the match out of the application loop. The inner break
                                // leaves only the virtual-directory loop.
                                if (bSiteWithPathFound)
                                    break;
                            }
                        }
                        // Carries the match out of the site loop, so no later site can replace the
                        // first one found.
                        if (bSiteWithPathFound)
                            break;
                    }
                }
                return bSiteWithPathFound;
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                tempSite = null;
                return false;
            }
        }
    }
}
