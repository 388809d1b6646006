/*
 * Carries what is needed to repair site endpoints: a certificate path and password and the
 * physical folder for each of six endpoints. The password is kept only in the form returned by
 * KSecure.SymmIOS.Encrypt. fnGetCertificatePassword turns it back into plain text on demand.
 * fnGetPhysicalPathUsingEndpointName picks a folder from an endpoint's display name.
 */
using System;
using System.Reflection;

namespace RenneNo.Core.Models
{
    public class FixEndpoints
    {
        public String strCertificatePath { get; set; }

        /// <summary>
        /// Private, so outside code reaches the password only through fnSetCertificatePassword and
        /// fnGetCertificatePassword.
        /// </summary>
        private String strCertificatePassword { get; set; }

        public String strManagerPath { get; set; }
        public String strGwaPath { get; set; }
        public String strGwpHybridPath { get; set; }
        public String strHybridToolsPath { get; set; }
        public String strWorkspacePath { get; set; }
        public String strAdAuthPath { get; set; }

        public FixEndpoints()
        {

        }

        /// <summary>
        /// Sets only the certificate; every endpoint path stays null.
        /// </summary>
        public FixEndpoints(string strCertificatePath, string strCertificatePassword)
        {
            this.strCertificatePath = strCertificatePath;

            fnSetCertificatePassword(strCertificatePassword);
        }

        /// <summary>
        /// Sets the four core paths; the certificate, password, Workspace and Ad Auth stay null.
        /// </summary>
        public FixEndpoints(string strManagerPath, string strGwaPath, string strGwpHybridPath, string strHybridToolsPath)
        {
            this.strManagerPath = strManagerPath;
            this.strGwaPath = strGwaPath;
            this.strGwpHybridPath = strGwpHybridPath;
            this.strHybridToolsPath = strHybridToolsPath;
        }

        /// <summary>
        /// Goes through fnSetCertificatePassword like the two-argument constructor, so the stored
        /// value is never the plain text.
        /// </summary>
        public FixEndpoints(string strCertificatePath, string strCertificatePassword, string strManagerPath, string strGwaPath, string strGwpHybridPath, string strHybridToolsPath, string strWorkspacePath, string strAdAuthPath)
        {
            this.strCertificatePath = strCertificatePath;

            fnSetCertificatePassword(strCertificatePassword);

            this.strManagerPath = strManagerPath;
            this.strGwaPath = strGwaPath;
            this.strGwpHybridPath = strGwpHybridPath;
            this.strHybridToolsPath = strHybridToolsPath;
            this.strWorkspacePath = strWorkspacePath;
            this.strAdAuthPath = strAdAuthPath;
        }

        /// <summary>
        /// Each call replaces the stored value, so the last password set is the one
        /// fnGetCertificatePassword returns.
        /// </summary>
        public void fnSetCertificatePassword(string strPasswordInPlainText) => strCertificatePassword = KSecure.SymmIOS.Encrypt(strPasswordInPlainText, KSecure.Constants.IOSEXCHANGE);

        public String fnGetCertificatePassword()
        {
            try
            {
                String strPasswordInPlainText = String.Empty;

                // The plain text comes back through the out parameter. If this throws, the empty
                // string is returned instead, and callers cannot tell that apart from an empty
                // password.
                KSecure.SymmIOS.Decrypt(strCertificatePassword, KSecure.Constants.IOSEXCHANGE, out strPasswordInPlainText);

                return strPasswordInPlainText;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return String.Empty;
            }
        }

        /// <summary>
        /// Matching is done after lowercasing and trimming, and the first substring match wins.
        /// "gwp" must come before "hybrid", so "gwp hybrid" maps to the GWP path. A null name or no
        /// match is logged and returns an empty string.
        /// </summary>
        public String fnGetPhysicalPathUsingEndpointName(string strEndpointName)
        {
            try
            {
                strEndpointName = strEndpointName.ToLower().Trim();

                if (strEndpointName.Contains("manager"))
                    return strManagerPath;

                if (strEndpointName.Contains("gwa"))
                    return strGwaPath;

                // For example, "GWP Hybrid" lowercases to "gwp hybrid" and stops here, while
                // "Hybrid Tools" goes on to the next check.
                if (strEndpointName.Contains("gwp"))
                    return strGwpHybridPath;

                if (strEndpointName.Contains("hybrid"))
                    return strHybridToolsPath;

                if (strEndpointName.Contains("workspace") || strEndpointName.Contains("collab"))
                    return strWorkspacePath;

                // Checked last, so "Ad Auth" matches here, but a name with both "auth" and an
                // earlier keyword goes to the earlier path.
                if (strEndpointName.Contains("auth"))
                    return strAdAuthPath;
                
                throw new Exception("Unable to get physical path using endpoint name while fixing endpoints as Type 2 failure.");
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return String.Empty;
            }
        }
    }
}
