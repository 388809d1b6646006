/*
 * Carries the inputs for setting up a database instance and its service: port, data and log
 * folders, password, and service names. The parameterless constructor fixes database and username
 * to "admin", and both other constructors chain to it. ToString returns an encrypted multi-line
 * summary rather than plain text.
 */
using KSecure;
using System;

namespace RenneNo.Core.Models
{
    public class MongoInput
    {        
        #region Configuration Attributes
        public string strPortNumber { get; set; }
        public string strDataDirectoryPath { get; set; }
        public string strLogDirectoryPath { get; set; }
        
        public string strDatabase { get; private set; }
        public string strUsername { get; private set; }
        /// <summary>
        /// Held as ciphertext. ToString decrypts it with the IOSEXCHANGE key before writing it into
        /// the summary.
        /// </summary>
        public string strPassword { get; set; }
        #endregion
        #region Service Attributes
        public string strServiceName { get; set; }
        public string strServiceDisplayName { get; set; }
        #endregion
        public MongoInput()
        {
            strDatabase = "admin";
            strUsername = "admin";
        }
        public MongoInput(string strPortNumber,string strDataDirectoryPath,string strLogDirectoryPath,string strPassword,string strServiceName):this()
        {
            this.strPortNumber = strPortNumber;
            this.strDataDirectoryPath = strDataDirectoryPath;
            this.strLogDirectoryPath = strLogDirectoryPath;
            this.strPassword = strPassword;
            this.strServiceName = strServiceName;
        }
        /// <summary>
        /// Chains to the five-argument constructor, which chains to the parameterless one, so the
        /// "admin" defaults are always set before the other fields.
        /// </summary>
        public MongoInput(string strPortNumber, string strDataDirectoryPath, string strLogDirectoryPath, string strPassword, string strServiceName,string strServiceDisplayName):this(strPortNumber, strDataDirectoryPath, strLogDirectoryPath, strPassword, strServiceName)
        {
            this.strServiceDisplayName = strServiceDisplayName;
        }
        public override string ToString()
        {
            try
            {
                string strDecryptedPassword;
                // The decrypted password is written into the summary, and the whole text is
                // encrypted again with the same key, so callers get ciphertext. An exception in
                // either call returns the default object ToString, the type's full name.
                SymmIOS.Decrypt(strPassword, KSecure.Constants.IOSEXCHANGE, out strDecryptedPassword);

                return SymmIOS.Encrypt(
                    $"Port Number : {strPortNumber}\nData Directory Path : {strDataDirectoryPath}\nLog Directory path : {strLogDirectoryPath}\nDatabase : {strDatabase}\nUsername : {strUsername}\nPassword : {strDecryptedPassword}\nService Name : {strServiceName}\nService Display Name : {strServiceDisplayName}\n",
                    KSecure.Constants.IOSEXCHANGE);
            }
            catch (Exception)
            {
                return base.ToString();
            }
        }
    }
}
