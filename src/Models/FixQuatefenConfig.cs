using RenneNo.Core.Common;
using System;

namespace RenneNo.Core.Models
{
    public class FixQuatefenConfig
    {
        #region Configuration Properties
        /// <summary>
        /// Contains Configured Server Type -> Exchange or SMTP
        /// </summary>
        public int iEmailServerType { get; set; }

        /// <summary>
        /// Contains Exchange Url
        /// </summary>
        public string strExchangeUrl { get; set; }

        /// <summary>
        /// Contains Exchange User
        /// </summary>
        public string strExchangeUser { get; set; }

        /// <summary>
        /// Contains Encrypted Exchange Password
        /// </summary>
        public string strExchangePassword_Enc { get; private set; }

        /// <summary>
        /// Contains SMTP Server
        /// </summary>
        public string strSmtpServer { get; set; }

        /// <summary>
        /// Contains SMTP Server Port
        /// </summary>
        public int iSmtpPort { get; set; }

        /// <summary>
        /// Checks if SMTP Server Configuration is Secured
        /// </summary>
        public bool bSmtpIsSecured { get; set; }

        /// <summary>
        /// Contains SMTP Login Id
        /// </summary>
        public string strSmtpLoginId { get; set; }

        /// <summary>
        /// Contains Encrypted SMTP Server Password
        /// </summary>
        public string strSmtpPassword_Enc { get; private set; }

        /// <summary>
        /// Contains SMTP Email ID
        /// </summary>
        public string strSmtpMailFrom { get; set; }

        /// <summary>
        /// Contains SMTP Email Display Name
        /// </summary>
        public string strSmtpMailFromDisplayName { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public FixQuatefenConfig() { }

        /// <summary>
        /// Constructor for Exchange Details
        /// </summary>
        /// <param name="strExhchangeUrl">Exchange Server Url</param>
        /// <param name="strExchangeUser">Exchange User Id</param>
        /// <param name="strExchangePassword">Exchange Password</param>
        public FixQuatefenConfig(string strExhchangeUrl, string strExchangeUser, string strExchangePassword)
        {
            try
            {
                this.iEmailServerType = (int)EnumQuatefenEmailIntegration.EXCHANGE;

                this.strExchangeUrl = strExhchangeUrl;
                this.strExchangeUser = strExchangeUser;
                this.fnSetExchangePassword(strExchangePassword);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Constructor for SMTP Details
        /// </summary>
        /// <param name="strSmtpServer"></param>
        /// <param name="iSmtpPort"></param>
        /// <param name="strSmtpLoginId"></param>
        /// <param name="bSmtpIsSecured"></param>
        /// <param name="strSmtpMailFrom"></param>
        /// <param name="strSmtpMailFromDisplayName"></param>
        /// <param name="strSmtpPassword"></param>
        public FixQuatefenConfig(string strSmtpServer, int iSmtpPort,
            string strSmtpLoginId, bool bSmtpIsSecured,
            string strSmtpMailFrom, string strSmtpMailFromDisplayName,
            string strSmtpPassword)
        {
            try
            {
                this.iEmailServerType = (int)EnumQuatefenEmailIntegration.SMTP;
                this.strSmtpServer = strSmtpServer;
                this.iSmtpPort = iSmtpPort;

                this.strSmtpLoginId = strSmtpLoginId;
                this.bSmtpIsSecured = bSmtpIsSecured;
                this.strSmtpMailFrom = strSmtpMailFrom;
                this.strSmtpMailFromDisplayName = strSmtpMailFromDisplayName;
                this.fnSetSmtpPassword(strSmtpPassword);
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Public Helpers
        /// <summary>
        /// Sets encrypted exchange password.
        /// </summary>
        /// <param name="strExchangePassword"></param>
        public void fnSetExchangePassword(string strExchangePassword)
        {
            try
            {
                this.strExchangePassword_Enc = KSecure.SymmIOS.Encrypt(strExchangePassword, KSecure.Constants.IOSEXCHANGE);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Set encrypted SMTP Password
        /// </summary>
        /// <param name="strSmtpPassword"></param>
        public void fnSetSmtpPassword(string strSmtpPassword)
        {
            try
            {
                this.strSmtpPassword_Enc = KSecure.SymmIOS.Encrypt(strSmtpPassword, KSecure.Constants.IOSEXCHANGE);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Decrypts and Returns the Exchange Password
        /// </summary>
        /// <returns></returns>
        public string fnGetExchangePassword()
        {
            string strPassword = string.Empty;
            KSecure.SymmIOS.Decrypt(this.strExchangePassword_Enc, KSecure.Constants.IOSEXCHANGE, out strPassword);
            return strPassword;
        }

        /// <summary>
        /// Decrypts and Returns the SMTP Password
        /// </summary>
        /// <returns></returns>
        public string fnGetSmtpPassword()
        {
            string strPassword = string.Empty;
            KSecure.SymmIOS.Decrypt(this.strSmtpPassword_Enc, KSecure.Constants.IOSEXCHANGE, out strPassword);
            return strPassword;
        }

        /// <summary>
        /// Sets configuration for Microsoft Exchange
        /// </summary>
        /// <param name="strExhchangeUrl">Exchange Web App URL</param>
        /// <param name="strExchangeUser">Exchange User Id</param>
        /// <param name="strExchangePassword">Exchange Service Password</param>
        public void fnSetEmailServerType_Exchange(string strExhchangeUrl, string strExchangeUser, string strExchangePassword)
        {
            this.iEmailServerType = (int)EnumQuatefenEmailIntegration.EXCHANGE;

            this.strExchangeUrl = strExhchangeUrl;
            this.strExchangeUser = strExchangeUser;
            this.fnSetExchangePassword(strExchangePassword);
        }

        /// <summary>
        /// Sets configuration for SMTP Server
        /// </summary>
        /// <param name="strSmtpServer"></param>
        /// <param name="iSmtpPort"></param>
        /// <param name="strSmtpLoginId"></param>
        /// <param name="bSmtpIsSecured"></param>
        /// <param name="strSmtpMailFrom"></param>
        /// <param name="strSmtpMailFromDisplayName"></param>
        /// <param name="strSmtpPassword"></param>
        public void fnSetEmailServerType_SMTP(string strSmtpServer, int iSmtpPort,
            string strSmtpLoginId, bool bSmtpIsSecured,
            string strSmtpMailFrom, string strSmtpMailFromDisplayName,
            string strSmtpPassword)
        {
            this.iEmailServerType = (int)EnumQuatefenEmailIntegration.SMTP;

            this.strSmtpServer = strSmtpServer;
            this.iSmtpPort = iSmtpPort;

            this.strSmtpLoginId = strSmtpLoginId;
            this.bSmtpIsSecured = bSmtpIsSecured;
            this.strSmtpMailFrom = strSmtpMailFrom;
            this.strSmtpMailFromDisplayName = strSmtpMailFromDisplayName;
            this.fnSetSmtpPassword(strSmtpPassword);
        }
        #endregion
    }
}
