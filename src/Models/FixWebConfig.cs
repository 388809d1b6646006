using System;

namespace RenneNo.Core.Models
{
    public class FixWebConfig
    {
        #region Botton Container Properties
        /// <summary>
        /// Contains Manager URL
        /// </summary>
        public string strManagerUrl { get; set; }

        /// <summary>
        /// Contains Gwa URL
        /// </summary>
        public string strGwaUrl { get; set; }

        /// <summary>
        /// Contains Gwp Hybrid Url
        /// </summary>
        public string strGwpHybridUrl { get; set; }

        /// <summary>
        /// Contains Collabservert Url
        /// </summary>
        public string strWorkspaceUrl { get; set; }
        #endregion

        #region Database Properties
        /// <summary>
        /// Contains Mongo URI String
        /// </summary>
        public string strMongoUrl { get; set; }

        /// <summary>
        /// Contains Mongo Username
        /// </summary>
        public string strMongoUsername { get; set; }

        /// <summary>
        /// Contains Encrypted Mongo Password
        /// </summary>
        public string strMongoPassword_Enc { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Parameterless Constructor
        /// </summary>
        public FixWebConfig() { }

        /// <summary>
        /// Constructor with Manager, GWA and GWP Hybrid Url
        /// </summary>
        /// <param name="strManagerUrl"></param>
        /// <param name="strGwaUrl"></param>
        /// <param name="strGwpHybridUrl"></param>
        public FixWebConfig(string strManagerUrl, string strGwaUrl, string strGwpHybridUrl)
        {
            this.strManagerUrl = strManagerUrl;
            this.strGwaUrl = strGwaUrl;
            this.strGwpHybridUrl = strGwpHybridUrl;
        }

        /// <summary>
        /// Constructor with Manager, GWA, GWP Hybrid and Workspace URLs along with DB Configuration details
        /// </summary>
        /// <param name="strManagerUrl"></param>
        /// <param name="strGwaUrl"></param>
        /// <param name="strGwpHybridUrl"></param>
        /// <param name="strWorkspaceUrl"></param>
        /// <param name="strMongoUrl"></param>
        /// <param name="strMongoUsername"></param>
        /// <param name="strMongoPassword"></param>
        public FixWebConfig(string strManagerUrl, string strGwaUrl, string strGwpHybridUrl, string strWorkspaceUrl,
            string strMongoUrl, string strMongoUsername, string strMongoPassword)
        {
            this.strManagerUrl = strManagerUrl;
            this.strGwaUrl = strGwaUrl;
            this.strGwpHybridUrl = strGwpHybridUrl;
            this.strWorkspaceUrl = strWorkspaceUrl;
            this.strMongoUrl = strMongoUrl;
            this.strMongoUsername = strMongoUsername;
            this.fnSetMongoPassword(strMongoPassword);
        }
        #endregion

        #region Public Helper
        public void fnSetMongoPassword(string strPlainTextPassword)
        {
            this.strMongoPassword_Enc = ConfigReader.ConfigReader.EncryptText(strPlainTextPassword, "ENCRYPTION_KEY_PLACEHOLDER");
        }

        /// <summary>
        /// Decrypts the Password and Return
        /// </summary>
        /// <returns></returns>
        public string fnGetMongoPassword()
        {
            return ConfigReader.ConfigReader.DecryptText(strMongoPassword_Enc, "ENCRYPTION_KEY_PLACEHOLDER");
        }

        public string fnGetPropertyValueUsingKeyName(string strKeyName)
        {
            try
            {
                strKeyName = strKeyName.Trim();
                string strValue = string.Empty;

                switch (strKeyName)
                {
                    case "gwa_url":
                        strValue = this.strGwaUrl;
                        break;

                    case "gwp_url":
                        strValue = this.strGwpHybridUrl;
                        break;

                    case "collabserver_url":
                        strValue = this.strWorkspaceUrl;
                        break;

                    case "manager_url":
                        strValue = this.strManagerUrl;
                        break;

                    case "newmanager":
                        strValue = this.strManagerUrl;
                        break;

                    case "db_server":
                        strValue = this.strMongoUrl.Split(':')[0];
                        break;

                    case "db_port":
                        strValue = this.strMongoUrl.Split(':')[1];
                        break;

                    case "db_username":
                        strValue = this.strMongoUsername;
                        break;

                    case "db_password":
                        strValue = this.fnGetMongoPassword();
                        break;

                    default:
                        break;
                }

                return strValue;
            }
            catch(Exception)
            {
                return string.Empty;
            }
        }
        #endregion
    }
}
