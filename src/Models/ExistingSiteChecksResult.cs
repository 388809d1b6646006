/*
 * Collects the results of checking one existing site: folder, hosts-file, log4net and web-service
 * flags, a Quatefen config summary, missing folder permissions and one EndpointResult per
 * endpoint. The constructor always creates the four core endpoints, but creates Workspace and Ad
 * Auth only when their folders hold files. Callers then set the flags through the public setters.
 * Each fnGetMissing* method and fnGetNotReachableWebsites reads one flag across the endpoints and
 * returns the display names of those where it is false. fnGetEndpointResultUsingEndpoint maps an
 * endpoint to its result object by physical path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;

namespace RenneNo.Core.Models
{
    public class ExistingSiteChecksResult
    {
        public string strSiteName { get; set; }
        public Boolean hasCommonDirectories { get; set; }
        public Boolean hasSiteDirectories { get; set; }
        public Boolean isHostsFileConfigured { get; set; }
        public QuatefenConfigResult quatefenConfigResult { get; set; }
        public Boolean isLog4netCorrect { get; set; }
        public Boolean isGwpWebServiceConfigured { get; set; }
        public Boolean isHybridToolsWebServiceConfigured { get; set; }
        public List<MissingPermission> missingPermissions { get; set; }

        /// <summary>
        /// manager, gwa, gwpHybrid and hybridTools are set by the constructor before anything there
        /// can throw. workspace and adauth stay null when their folders are empty or absent, and
        /// every method below checks for that.
        /// </summary>
        public EndpointResult manager { get; set; }
        public EndpointResult gwa { get; set; }
        public EndpointResult gwpHybrid { get; set; }
        public EndpointResult hybridTools { get; set; }
        public EndpointResult workspace { get; set; }
        public EndpointResult adauth { get; set; }

        public ExistingSiteChecksResult(string strSiteName)
        {
            try
            {
                this.strSiteName = strSiteName;

                // Every endpoint starts with all flags false, so until a caller sets them each one
                // shows as missing in every list.
                manager = new EndpointResult();
                gwa = new EndpointResult();
                gwpHybrid = new EndpointResult();
                hybridTools = new EndpointResult();

                // Set before the folder listings below, which can throw on an unreadable subfolder.
                missingPermissions = new List<MissingPermission>();

                quatefenConfigResult = new QuatefenConfigResult();

                // The site folder is a fixed path under C:\inetpub\VirtualHosts. For example, site
                // "alpha" gives C:\inetpub\VirtualHosts\alpha\quatefen_collabservice for
                // Workspace.
                String strPathOfVirtualHosts = @"C:\inetpub\VirtualHosts\" + strSiteName;
                String strPathOfWorkspace = Path.Combine(strPathOfVirtualHosts, "quatefen_collabservice");
                // A folder counts only if it holds at least one file in any subfolder. An empty
                // folder tree leaves workspace null, which keeps Workspace out of every list
                // below. Count() walks the whole tree before comparing.
                if (Directory.Exists(strPathOfWorkspace) && Directory.EnumerateFiles(strPathOfWorkspace, "*.*", SearchOption.AllDirectories).Count() > 0)
                    workspace = new EndpointResult();

                strPathOfWorkspace = Path.Combine(strPathOfVirtualHosts, "quatefen_adauth");
                // If the listing above throws, for example on denied access, this Ad Auth check
                // never runs and adauth also stays null.
                if (Directory.Exists(strPathOfWorkspace) && Directory.EnumerateFiles(strPathOfWorkspace, "*.*", SearchOption.AllDirectories).Count() > 0)
                    adauth = new EndpointResult();
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the object is still returned with
                // whatever was set before the failure.
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }
        }

        /// <summary>
        /// Returns names in a fixed order: Manager, GWA, GWP Hybrid, Hybrid Tools, then Workspace
        /// and Ad Auth when present. For example, a fresh result for a site without those two
        /// folders gives the four core names, since hasEndpointInIis starts false. The next six
        /// methods follow the same pattern on other flags.
        /// </summary>
        public List<string> fnGetMissingEndpoints()
        {
            try
            {
                List<string> lstMissingEndpoints = new List<string>();

                if (!manager.hasEndpointInIis)
                    lstMissingEndpoints.Add("Manager");

                if (!gwa.hasEndpointInIis)
                    lstMissingEndpoints.Add("GWA");

                if (!gwpHybrid.hasEndpointInIis)
                    lstMissingEndpoints.Add("GWP Hybrid");

                if (!hybridTools.hasEndpointInIis)
                    lstMissingEndpoints.Add("Hybrid Tools");

                if (workspace != null && !workspace.hasEndpointInIis)
                    lstMissingEndpoints.Add("Workspace");

                if (adauth != null && !adauth.hasEndpointInIis)
                    lstMissingEndpoints.Add("Ad Auth");

                return lstMissingEndpoints;
            }
            catch (Exception ex)
            {
                // Reached only if a caller set one of the four core endpoints to null. The empty
                // list then looks the same as "nothing missing".
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// Lists endpoints whose hasValidPhysicalPath is false, with the same order and null
        /// handling as fnGetMissingEndpoints.
        /// </summary>
        public List<string> fnGetMissingPhysicalPaths()
        {
            try
            {
                List<string> lstMissingPhysicalPaths = new List<string>();

                if (!manager.hasValidPhysicalPath)
                    lstMissingPhysicalPaths.Add("Manager");

                if (!gwa.hasValidPhysicalPath)
                    lstMissingPhysicalPaths.Add("GWA");

                if (!gwpHybrid.hasValidPhysicalPath)
                    lstMissingPhysicalPaths.Add("GWP Hybrid");

                if (!hybridTools.hasValidPhysicalPath)
                    lstMissingPhysicalPaths.Add("Hybrid Tools");

                if (workspace != null && !workspace.hasValidPhysicalPath)
                    lstMissingPhysicalPaths.Add("Workspace");

                if (adauth != null && !adauth.hasValidPhysicalPath)
                    lstMissingPhysicalPaths.Add("Ad Auth");

                return lstMissingPhysicalPaths;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return new List<string>();
            }
        }

        public List<string> fnGetMissingBindings()
        {
            try
            {
                List<string> lstMissingBindings = new List<string>();

                if (!manager.hasBinding)
                    lstMissingBindings.Add("Manager");

                if (!gwa.hasBinding)
                    lstMissingBindings.Add("GWA");

                if (!gwpHybrid.hasBinding)
                    lstMissingBindings.Add("GWP Hybrid");

                if (!hybridTools.hasBinding)
                    lstMissingBindings.Add("Hybrid Tools");

                if (workspace != null && !workspace.hasBinding)
                    lstMissingBindings.Add("Workspace");

                if (adauth != null && !adauth.hasBinding)
                    lstMissingBindings.Add("Ad Auth");

                return lstMissingBindings;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// hasServerNameIndication is a separate flag from hasBinding, so an endpoint can appear
        /// here even when its binding is present.
        /// </summary>
        public List<string> fnGetMissingSni()
        {
            try
            {
                List<string> lstMissingSni = new List<string>();

                if (!manager.hasServerNameIndication)
                    lstMissingSni.Add("Manager");

                if (!gwa.hasServerNameIndication)
                    lstMissingSni.Add("GWA");

                if (!gwpHybrid.hasServerNameIndication)
                    lstMissingSni.Add("GWP Hybrid");

                if (!hybridTools.hasServerNameIndication)
                    lstMissingSni.Add("Hybrid Tools");

                if (workspace != null && !workspace.hasServerNameIndication)
                    lstMissingSni.Add("Workspace");

                if (adauth != null && !adauth.hasServerNameIndication)
                    lstMissingSni.Add("Ad Auth");

                return lstMissingSni;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// Reads hasSslCertificate. Like the others it returns an empty list, not null, on failure,
        /// so callers can iterate without a null check.
        /// </summary>
        public List<string> fnGetMissingSsl()
        {
            try
            {
                List<string> lstMissingSsl = new List<string>();

                if (!manager.hasSslCertificate)
                    lstMissingSsl.Add("Manager");

                if (!gwa.hasSslCertificate)
                    lstMissingSsl.Add("GWA");

                if (!gwpHybrid.hasSslCertificate)
                    lstMissingSsl.Add("GWP Hybrid");

                if (!hybridTools.hasSslCertificate)
                    lstMissingSsl.Add("Hybrid Tools");

                if (workspace != null && !workspace.hasSslCertificate)
                    lstMissingSsl.Add("Workspace");

                if (adauth != null && !adauth.hasSslCertificate)
                    lstMissingSsl.Add("Ad Auth");

                return lstMissingSsl;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// Reads hasAppPoolUser. The names match those in the other lists, so results can be joined
        /// by name.
        /// </summary>
        public List<string> fnGetMissingAppPoolUsers()
        {
            try
            {
                List<string> lstMissingAppPoolUsers = new List<string>();

                if (!manager.hasAppPoolUser)
                    lstMissingAppPoolUsers.Add("Manager");

                if (!gwa.hasAppPoolUser)
                    lstMissingAppPoolUsers.Add("GWA");

                if (!gwpHybrid.hasAppPoolUser)
                    lstMissingAppPoolUsers.Add("GWP Hybrid");

                if (!hybridTools.hasAppPoolUser)
                    lstMissingAppPoolUsers.Add("Hybrid Tools");

                if (workspace != null && !workspace.hasAppPoolUser)
                    lstMissingAppPoolUsers.Add("Workspace");

                if (adauth != null && !adauth.hasAppPoolUser)
                    lstMissingAppPoolUsers.Add("Ad Auth");

                return lstMissingAppPoolUsers;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// Reads bResponse, so an endpoint that was never probed is reported as not reachable.
        /// </summary>
        public List<string> fnGetNotReachableWebsites()
        {
            try
            {
                List<string> lstNotReachableWebsites = new List<string>();

                if (!manager.bResponse)
                    lstNotReachableWebsites.Add("Manager");

                if (!gwa.bResponse)
                    lstNotReachableWebsites.Add("GWA");

                if (!gwpHybrid.bResponse)
                    lstNotReachableWebsites.Add("GWP Hybrid");

                if (!hybridTools.bResponse)
                    lstNotReachableWebsites.Add("Hybrid Tools");

                if (workspace != null && !workspace.bResponse)
                    lstNotReachableWebsites.Add("Workspace");

                if (adauth != null && !adauth.bResponse)
                    lstNotReachableWebsites.Add("Ad Auth");

                return lstNotReachableWebsites;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// Matches by case-sensitive substring of strPhysicalPath, and the first match wins. A path
        /// containing "manager" returns manager even if it also contains "gwa". For example,
        /// C:\sites\alpha\gwp_hybrid returns gwpHybrid, while a path with only "Manager" in upper
        /// case matches nothing and returns null.
        /// </summary>
        public EndpointResult fnGetEndpointResultUsingEndpoint(QuatefenSiteEndpoint endpoint)
        {
            try
            {
                if (endpoint.strPhysicalPath.Contains("manager"))
                    return manager;

                else if (endpoint.strPhysicalPath.Contains("gwa"))
                    return gwa;

                else if (endpoint.strPhysicalPath.Contains("gwp_hybrid"))
                    return gwpHybrid;

                else if (endpoint.strPhysicalPath.Contains("hybrid_tools"))
                    return hybridTools;

                else if (endpoint.strPhysicalPath.Contains("collabservice"))
                    return workspace;

                else if (endpoint.strPhysicalPath.Contains("adauth"))
                    return adauth;

                // No match returns null. A null strPhysicalPath throws inside the try and also
                // ends in null, so callers must check the result.
                return null;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return null;
            }
        }
    }

    /// <summary>
    /// Holds one endpoint's check flags, all false until set, plus webConfigResult as pairs of a
    /// name and a pass flag.
    /// </summary>
    public class EndpointResult
    {
        public Boolean hasEndpointInIis { get; set; }
        public Boolean hasAppPoolUser { get; set; }
        public Boolean hasValidPhysicalPath { get; set; }
        public Boolean hasBinding { get; set; }
        public Boolean hasServerNameIndication { get; set; }
        public Boolean hasSslCertificate { get; set; }
        public Boolean bResponse { get; set; }
        public List<KeyValuePair<String, Boolean>> webConfigResult { get; set; }

        public EndpointResult()
        {
            webConfigResult = new List<KeyValuePair<string, bool>>();
        }

        /// <summary>
        /// Counts entries whose value is false: [(a, true), (b, false), (c, false)] gives 2. An
        /// empty list gives 0, and a null list set by a caller is logged and gives -1.
        /// </summary>
        public int fnGetCountOfFailedWebConfig()
        {
            try
            {
                return webConfigResult.Where(w => w.Value.Equals(false)).ToList().Count;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return -1;
            }
        }
    }

    /// <summary>
    /// Describes one folder right an app-pool user lacks. isUserThere can only be set through the
    /// constructor, while the other properties stay writable.
    /// </summary>
    public class MissingPermission
    {
        public String strAppPoolUserName { get; set; }
        public String strDirectoryPath { get; set; }
        public FileSystemRights right { get; set; }
        public Boolean isUserThere { get; private set; }

        public MissingPermission(String strAppPoolUserName, String strDirectoryPath, FileSystemRights right, Boolean isUserThere)
        {
            this.strAppPoolUserName = strAppPoolUserName;
            this.strDirectoryPath = strDirectoryPath;
            this.right = right;
            this.isUserThere = isUserThere;
        }
    }

    public class QuatefenConfigResult
    {
        public Boolean bHasSecuredDocumentFolder { get; set; }
        public Boolean bHasIndividualFolder { get; set; }
        public Boolean bHasCorporateFolder { get; set; }
        public Boolean bHasCorrectEmailHtml { get; set; }
        public Boolean bHasEmailServerSet { get; set; }
        public Boolean bHasPrivateGssKey { get; set; }
        public Boolean bHasPrivateGssValue { get; set; }

        /// <summary>
        /// True only when all seven flags are true; a fresh instance, with every flag false, gives
        /// false.
        /// </summary>
        public bool fnConsolidatedResult()
        {
            return bHasSecuredDocumentFolder && bHasIndividualFolder && bHasCorporateFolder
                   && bHasCorrectEmailHtml && bHasEmailServerSet
                   && bHasPrivateGssKey && bHasPrivateGssValue;
        }

        public QuatefenConfigResult()
        {

        }
    }
}
