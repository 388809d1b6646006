// Stand-in for the maker's ConfigReader library (the encryption of values in config files),
// which can't be had: real AES through the code it shares with the KSecure stand-in
// (../KSecure/AesText.cs); only the members that RenneNo.Core calls.
using StandIn.Crypto;

namespace ConfigReader
{
    /// <summary>
    /// Encrypts and decrypts values kept in config files.
    /// </summary>
    public static class ConfigReader
    {
        /// <summary>
        /// Encrypts the text with the key; the result is Base64 text.
        /// </summary>
        public static string EncryptText(string strText, string strKey) => AesText.Encrypt(strText, strKey);

        /// <summary>
        /// Decrypts a text that EncryptText made with this key; throws on any other text.
        /// </summary>
        public static string DecryptText(string strText, string strKey) => AesText.Decrypt(strText, strKey);
    }
}
