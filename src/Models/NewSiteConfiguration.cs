using RenneNo.Core.Common;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RenneNo.Core.Models
{
    /// <summary>
    /// Represents a class that has all model properties re. New Quatefen site.
    /// </summary>
    public class NewSiteConfiguration
    {

        #region INTERNAL STATIC VARIABLES

        /// <summary>
        /// Cryptographic random number generator - used for generating random strings.
        /// </summary>
        private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        #endregion

        #region INTERNAL VARIABLES

        /// <summary>
        /// Holds the PFX path exactly as passed to fnSetCertificate; it is read back through
        /// fnGetCertificateFile.
        /// </summary>
        private string strCertificatePath { get; set; }

        /// <summary>
        /// Holds the certificate password only in encrypted form. It stays null or empty when no
        /// password was supplied, and fnGetCertificatePassword decrypts it on demand.
        /// </summary>
        private string strCertificateSecuredPassword { get; set; }

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Gets name of the site.
        /// </summary>
        public string strSiteName { get; private set; }

        /// <summary>
        /// Gets domain name that would be used for all endpoints on the site.
        /// </summary>
        public string strDomainName { get; private set; }

        /// <summary>
        /// Gets name of the manager endpoint.
        /// </summary>
        public string strManagerName { get; private set; }

        /// <summary>
        /// Gets name of the gwa endpoint.
        /// </summary>
        public string strGWAName { get; private set; }

        /// <summary>
        /// Gets name of the gwp hybrid endpoint.
        /// </summary>
        public string strGWPHybridName { get; private set; }

        /// <summary>
        /// Gets name of the hybrid tools endpoint.
        /// </summary>
        public string strHybridToolsName { get; private set; }

        /// <summary>
        /// Gets name of the workspace endpoint.
        /// </summary>
        public string strWorkspaceName { get; private set; }

        /// <summary>
        /// Gets name of the ad auth endpoint.
        /// </summary>
        public string strAdAuthName { get; private set; }

        /// <summary>
        /// Gets port that has to be used for all endpoints being created on the site.
        /// </summary>
        public int iPort { get; private set; }

        /// <summary>
        /// Gets or sets a string representing the endpoint option that has to be created. Values can be - "common", "individual" or "all".
        /// </summary>
        public string strEndpointOption { get; set; }

        /// <summary>
        /// Gets or sets an instance of <see cref="SiteVersions"/> specifying versions of all endpoints in a site.
        /// </summary>
        public SiteVersions siteVersions { get; set; }

        /// <summary>
        /// Gets X509 certificate corresponding to supplied PFX certificate and its password.
        /// </summary>
        public X509Certificate2 certificate { get; private set; }

        /// <summary>
        /// Gets or sets string signifying the path of individual folder created for the site.
        /// </summary>
        public string strIndividualFolder { get; set; }

        /// <summary>
        /// Gets or sets string signifying the path of corporate folder created for the site.
        /// </summary>
        public string strCorporateFolder { get; set; }

        /// <summary>
        /// Gets or sets string signifying the path of secure document folder created for the site.
        /// </summary>
        public string strSecureDocumentFolder { get; set; }

        /// <summary>
        /// Gets or sets string representing the path for GSSFolder.
        /// </summary>
        public string strGSSFolderPath { get; set; }

        /// <summary>
        /// Gets string representing Private GSS Key value.
        /// </summary>
        public string strPrivateGSSKey { get; private set; }

        /// <summary>
        /// Gets string representing Private GSS Value.
        /// </summary>
        public string strPrivateGSSValue { get; private set; }

        /// <summary>
        /// Gets an integer representing the type of email server. Values: -2(default), -1(later), 0(exchange) or 1(SMTP).
        /// </summary>
        public int iEmailServerType { get; private set; }

        /// <summary>
        /// Gets Exchange URL. To be used only if Email server type is Exchange.
        /// </summary>
        public string strExchangeURL { get; private set; }

        /// <summary>
        /// Gets Exchange User. To be used only if Email server type is Exchange.
        /// </summary>
        public string strExchangeUser { get; private set; }

        /// <summary>
        /// Gets Exchange Password. To be used only if Email server type is Exchange.
        /// </summary>
        public string strExchangeSecuredPassword { get; private set; }

        /// <summary>
        /// Gets SMTP Server. To be used only if Email server type is SMTP.
        /// </summary>
        public string strSMTPServer { get; private set; }

        /// <summary>
        /// Gets SMTP Port. To be used only if Email server type is SMTP.
        /// </summary>
        public int iSMTPPort { get; private set; }

        /// <summary>
        /// Gets SMTP LoginID. To be used only if Email server type is SMTP.
        /// </summary>
        public string strSMTPLoginID { get; private set; }

        /// <summary>
        /// Gets whether SMTP server is secured or not. To be used only if Email server type is SMTP.
        /// </summary>
        public bool bSMTPIsSecured { get; private set; }

        /// <summary>
        /// Gets SMTP Mail From Email ID. To be used only if Email server type is SMTP.
        /// </summary>
        public string strSMTPMailFrom { get; private set; }

        /// <summary>
        /// Gets SMTP Mail From Email Display Name. To be used only if Email server type is SMTP.
        /// </summary>
        public string strSMTPMailFromDisplayName { get; private set; }

        /// <summary>
        /// Gets SMTP Password. To be used only if Email server type is SMTP.
        /// </summary>
        public string strSMTPSecuredPassword { get; private set; }

        #endregion

        #region METHODS

        /// <summary>
        /// Initializes a new instance of <see cref="NewSiteConfiguration"/> class.
        /// </summary>
        public NewSiteConfiguration()
        {
            // Every instance gets its own pair of 20-character random strings, stored only after
            // encryption. Building a second instance therefore yields different GSS values.
            fnSetPrivateGSSKey(fnGenerateRandomString(20, false));
            fnSetPrivateGSSValue(fnGenerateRandomString(20, false));
            // -2 means no mail server choice has been made yet. The fnSetEmailServerType_* methods
            // move it to -1, 0 or 1.
            iEmailServerType = -2;
            strSecureDocumentFolder = @"C:\SecureDocuments";

            // This empty instance has no versions, so fnHasCompulsory returns false until a site
            // name is supplied and the versions are fetched.
            siteVersions = new SiteVersions();
        }

        /// <summary>
        /// Initializes a new instance of <see cref="NewSiteConfiguration"/> class and sets the site name and port.
        /// </summary>
        /// <param name="strSiteName">string representing the name of the site.</param>
        /// <param name="iPort">An integer representing the port number.</param>
        public NewSiteConfiguration(string strSiteName, int iPort) : this()
        {
            // The name is lower-cased and trimmed before it is used in the folder paths, so "
            // MySite " gives C:\appliancefolder\mysite\....
            this.strSiteName = strSiteName.ToLower().Trim();
            strIndividualFolder = $@"C:\appliancefolder\{this.strSiteName}\hybridkeys\individual";
            strCorporateFolder = $@"C:\appliancefolder\{this.strSiteName}\hybridkeys\corporate";
            strGSSFolderPath = $@"C:\appliancefolder\{this.strSiteName}\GSSFolder";
            // This performs a network fetch from the update server during construction. A failed
            // fetch is only logged and leaves the versions empty.
            siteVersions = new SiteVersions(this.strSiteName);
            // iPort must be set before fnSetEndpointNames is called, because the port is stripped
            // from endpoint names using this value.
            this.iPort = iPort;
        }

        /// <summary>
        /// Sets the site name and port in the class.
        /// </summary>
        /// <param name="strSiteName">string representing the name of the site.</param>
        /// <param name="iPort">An integer representing the port number.</param>
        public void fnSetSiteName(string strSiteName, int iPort)
        {
            // The stored name is lower-cased and trimmed, and the folder paths and the version
            // fetch below use it.
            this.strSiteName = strSiteName.ToLower().Trim();
            strIndividualFolder = $@"C:\appliancefolder\{this.strSiteName}\hybridkeys\individual";
            strCorporateFolder = $@"C:\appliancefolder\{this.strSiteName}\hybridkeys\corporate";
            strGSSFolderPath = $@"C:\appliancefolder\{this.strSiteName}\GSSFolder";
            // Changing the site resets the mail server choice to "not chosen". Any mail settings
            // must be supplied again afterwards.
            iEmailServerType = -2;

            // This replaces the previous versions and fetches again from the update server for the
            // new site.
            siteVersions = new SiteVersions(this.strSiteName);

            this.iPort = iPort;
        }

        /// <summary>
        /// Sets the domain name in the class.
        /// </summary>
        /// <param name="strDomainName">string representing the domain name to be set.</param>
        public void fnSetDomainName(string strDomainName)
        {
            this.strDomainName = strDomainName.ToLower().Trim();
        }

        /// <summary>
        /// Sets the endpoint names in the class.
        /// </summary>
        /// <param name="strManagerName">string representing the name of manager endpoint.</param>
        /// <param name="strGWAName">string representing the name of gwa endpoint.</param>
        /// <param name="strGWPHybridName">string representing the name of gwp hybrid endpoint.</param>
        /// <param name="strHybridToolsName">string representing the name of hybrid tools endpoint.</param>
        public void fnSetEndpointNames(string strManagerName, string strGWAName, string strGWPHybridName, string strHybridToolsName, string strWorkspaceName = "", string strAdAuthName = "")
        {
            // This strips a ":port" suffix that matches the current iPort. For example, with iPort
            // 8443, "mgr.example.com:8443" becomes "mgr.example.com". A different port is left in
            // place. The optional names default to empty strings, so they never become null here.
            this.strManagerName = strManagerName.Replace(":" + iPort.ToString(), "");
            this.strGWAName = strGWAName.Replace(":" + iPort.ToString(), "");
            this.strGWPHybridName = strGWPHybridName.Replace(":" + iPort.ToString(), "");
            this.strHybridToolsName = strHybridToolsName.Replace(":" + iPort.ToString(), "");
            this.strWorkspaceName = strWorkspaceName.Replace(":" + iPort.ToString(), "");
            this.strAdAuthName = strAdAuthName.Replace(":" + iPort.ToString(), "");
        }

        /// <summary>
        /// Sets the workspace endpoint name in the class.
        /// </summary>
        /// <param name="strWorkspaceName">string representing the workspace endpoint name to be set.</param>
        public void fnSetWorkspaceEndpointName(string strWorkspaceName)
        {
            // This uses the same port stripping as fnSetEndpointNames, so iPort must already be
            // set.
            this.strWorkspaceName = strWorkspaceName.Replace(":" + iPort.ToString(), "");
        }

        /// <summary>
        /// Sets the Ad Auth endpoint name in the class.
        /// </summary>
        /// <param name="strAdAuthName">string representing the Ad Auth endpoint name to be set.</param>
        public void fnSetAdAuthEndpointName(string strAdAuthName)
        {
            this.strAdAuthName = strAdAuthName.Replace(":" + iPort.ToString(), "");
        }

        /// <summary>
        /// Sets the Exchange's secured password in the class.
        /// </summary>
        /// <param name="strExchangePassword">string representing exchange's password.</param>
        public void fnSetExchangeSecuredPassword(string strExchangePassword)
        {
            // Only a non-empty password is encrypted. Null or empty is stored unchanged, so "no
            // password" stays distinguishable from an encrypted value.
            if (!string.IsNullOrEmpty(strExchangePassword))
            {
                strExchangeSecuredPassword = KSecure.SymmIOS.Encrypt(strExchangePassword, KSecure.Constants.IOSEXCHANGE);
            }
            else
            {
                strExchangeSecuredPassword = strExchangePassword;
            }
        }

        /// <summary>
        /// Sets the SMTP's secured password in the class.
        /// </summary>
        /// <param name="strSMTPPassword">string representing SMTP's password.</param>
        public void fnSetSMTPSecuredPassword(string strSMTPPassword)
        {
            // Only a non-empty password is encrypted. Null or empty is stored unchanged.
            if (!string.IsNullOrEmpty(strSMTPPassword))
            {
                strSMTPSecuredPassword = KSecure.SymmIOS.Encrypt(strSMTPPassword, KSecure.Constants.IOSEXCHANGE);
            }
            else
            {
                strSMTPSecuredPassword = strSMTPPassword;
            }
        }

        /// <summary>
        /// Sets the Private GSS key in the class.
        /// </summary>
        /// <param name="strPrivateGSSKey">string representing the Private GSS key to be set.</param>
        private void fnSetPrivateGSSKey(string strPrivateGSSKey)
        {
            // The key is stored only in encrypted form. Callers reading strPrivateGSSKey get the
            // encrypted text, not the plain string.
            this.strPrivateGSSKey = KSecure.SymmIOS.Encrypt(strPrivateGSSKey, KSecure.Constants.IOSEXCHANGE);
        }

        /// <summary>
        /// Sets the Private GSS value in the class.
        /// </summary>
        /// <param name="strPrivateGSSValue">string representing the Private GSS value to be set.</param>
        private void fnSetPrivateGSSValue(string strPrivateGSSValue)
        {
            this.strPrivateGSSValue = KSecure.SymmIOS.Encrypt(strPrivateGSSValue, KSecure.Constants.IOSEXCHANGE);
        }

        /// <summary>
        /// Sets the Email Server Type: SMTP settings in the class.
        /// </summary>
        /// <param name="strSMTPServer">string representing name/IP of the SMTP server.</param>
        /// <param name="iSMTPPort">An integer representing the port of the SMTP server.</param>
        /// <param name="strSMTPLoginID">string representing login ID to be used for accessing SMTP server.</param>
        /// <param name="bSMTPIsSecured">boolean representing whether the SMTP server communication with/without SSL.</param>
        /// <param name="strSMTPMailFrom">string representing email ID wherefrom all emails would be sent.</param>
        /// <param name="strSMTPMailFromDisplayName">string representing Display name of email ID wherefrom all emails would be sent.</param>
        /// <param name="strSMTPPassword">string representing password to access SMTP server.</param>
        public void fnSetEmailServerType_SMTP(string strSMTPServer, int iSMTPPort, string strSMTPLoginID, bool bSMTPIsSecured, string strSMTPMailFrom, string strSMTPMailFromDisplayName, string strSMTPPassword)
        {
            // Selecting SMTP leaves any earlier Exchange fields in place. Only iEmailServerType
            // says which set applies.
            iEmailServerType = (int)EnumQuatefenEmailIntegration.SMTP;
            this.strSMTPServer = strSMTPServer;
            this.iSMTPPort = iSMTPPort;
            this.strSMTPLoginID = strSMTPLoginID;
            this.bSMTPIsSecured = bSMTPIsSecured;
            this.strSMTPMailFrom = strSMTPMailFrom;
            this.strSMTPMailFromDisplayName = strSMTPMailFromDisplayName;
            fnSetSMTPSecuredPassword(strSMTPPassword);
        }

        /// <summary>
        /// Sets the Email Server Type: Exchange settings in the class.
        /// </summary>
        /// <param name="strExchangeURL">string representing URL to be used for the Exchange Server.</param>
        /// <param name="strExchangeUser">string representing user to be used for the Exchange Server.</param>
        /// <param name="strExchangePassword">string representing password used for accessing Exchange Server.</param>
        public void fnSetEmailServerType_Exchange(string strExchangeURL, string strExchangeUser, string strExchangePassword)
        {
            // Selecting Exchange leaves any earlier SMTP fields in place. iEmailServerType decides
            // which set is used.
            iEmailServerType = (int)EnumQuatefenEmailIntegration.EXCHANGE;
            this.strExchangeURL = strExchangeURL;
            this.strExchangeUser = strExchangeUser;
            fnSetExchangeSecuredPassword(strExchangePassword);
        }

        /// <summary>
        /// Sets the Email Server Type: Later in the class.
        /// </summary>
        public void fnSetEmailServerType_Later()
        {
            iEmailServerType = -1;
        }

        /// <summary>
        /// Gets certificate file supplied by user for all endpoints.
        /// </summary>
        /// <returns>string containing the path of certificate file.</returns>
        public string fnGetCertificateFile()
        {
            return strCertificatePath;
        }

        /// <summary>
        /// Gets certificate password which was supplied by user.
        /// </summary>
        /// <returns>string containing the certificate password.</returns>
        public string fnGetCertificatePassword()
        {
            try
            {
                // If no password was set, the value passed here is null or empty. Any failure is
                // logged and turned into an empty string rather than thrown.
                KSecure.SymmIOS.Decrypt(strCertificateSecuredPassword, KSecure.Constants.IOSEXCHANGE, out string strCertificatePassword);
                return strCertificatePassword;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException($"{System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{System.Reflection.MethodBase.GetCurrentMethod().Name}", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets the passcode of certificate in the class.
        /// </summary>
        /// <param name="strCertificatePassword">string representing the certificate password.</param>
        private void fnSetCertificateSecuredPassword(string strCertificatePassword)
        {
            // Empty or null is kept as-is. Only real passwords are encrypted.
            if (!string.IsNullOrEmpty(strCertificatePassword))
            {
                strCertificateSecuredPassword = KSecure.SymmIOS.Encrypt(strCertificatePassword, KSecure.Constants.IOSEXCHANGE);
            }
            else
            {
                strCertificateSecuredPassword = strCertificatePassword;
            }
        }


        /// <summary>
        /// Generates a random string of size supplied.
        /// </summary>
        /// <param name="size">An integer representing the size of desired random string.</param>
        /// <param name="bLowerCase">A boolean value whether to use only lowercase alphabets.</param>
        /// <returns>string representing the generated random string.</returns>
        private string fnGenerateRandomString(int size, bool bLowerCase)
        {
            try
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                byte[] randomByte = new byte[1];

                // Each character takes one random byte. A byte of 250 or more is redrawn so that
                // byte % 10 is uniform: 250 is an exact multiple of 10.
                for (int i = 0; i < size; i++)
                {
                    // 26 letters in the alphabet, ascii + 65 for the capital letters
                    do { random.GetBytes(randomByte); } while (randomByte[0] >= 250);
                    int num = randomByte[0] % 10;
                    // num 0..9 maps to 26*num/10 + 65, giving only ten letters. For example,
                    // 0→'A', 1→'C', 5→'N' and 9→'X'.
                    char ch = System.Convert.ToChar(Convert.ToInt32(Math.Floor(26 * num / 10.0 + 65)));
                    builder.Append(ch);
                }

                // On any failure this returns an empty string, so callers may receive "" instead
                // of a string of the requested length.
                return bLowerCase ? builder.ToString().ToLower() : builder.ToString();
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException($"{System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{System.Reflection.MethodBase.GetCurrentMethod().Name}", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets the certificate and its password in the class.
        /// </summary>
        /// <param name="strCertificatePath">string representing the path of the Certificate file in PFX format.</param>
        /// <param name="strCertificatePassword">string representing the certificate password.</param>
        public void fnSetCertificate(string strCertificatePath, string strCertificatePassword)
        {
            try
            {
                // The path and the encrypted password are stored before the certificate is loaded.
                // If loading fails, they still hold the new values and the certificate is cleared,
                // so no earlier certificate stays in place of the new file.
                this.strCertificatePath = strCertificatePath;
                fnSetCertificateSecuredPassword(strCertificatePassword);
                // MachineKeySet with PersistKeySet keeps the private key in the machine key store
                // after this object is released. Exportable allows the key to be exported again
                // later.
                certificate = new X509Certificate2(strCertificatePath, strCertificatePassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException($"{System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{System.Reflection.MethodBase.GetCurrentMethod().Name}", ex);
                certificate = null;
            }
        }

        /// <summary>
        /// Sets the certificate in the class.
        /// </summary>
        /// <param name="certificate">An instance of <see cref="X509Certificate2"/> class representing a certificate.</param>
        public void fnSetCertificate(X509Certificate2 certificate)
        {
            try
            {
                this.certificate = certificate;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException($"{System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{System.Reflection.MethodBase.GetCurrentMethod().Name}", ex);
            }
        }

        /// <summary>
        /// Gets the WebConfig values from the class corresponding to the key names.
        /// </summary>
        /// <param name="strKey">string representing the key name. Possible values - "manager_url", "newmanager", "gwa_url", "gwp_url" or "collabserver_url".</param>
        /// <returns>string representing the value of the key inside WebConfig class.</returns>
        public string fnGetWebConfigValueUsingKeyName(string strKey)
        {
            try
            {
                string strWebConfigValue = string.Empty;

                // Both "manager_url" and "newmanager" resolve to the manager endpoint. Unknown
                // keys return an empty string.
                switch (strKey)
                {
                    case "manager_url":
                    case "newmanager":
                        {
                            strWebConfigValue = strManagerName;
                            break;
                        }

                    case "gwa_url":
                        {
                            strWebConfigValue = strGWAName;
                            break;
                        }

                    case "gwp_url":
                        {
                            strWebConfigValue = strGWPHybridName;
                            break;
                        }

                    case "collabserver_url":
                        {
                            strWebConfigValue = strWorkspaceName;
                            break;
                        }
                }

                return strWebConfigValue;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.fnLogException($"{System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{System.Reflection.MethodBase.GetCurrentMethod().Name}", ex);
                return string.Empty;
            }
        }

        #endregion

    }
}
