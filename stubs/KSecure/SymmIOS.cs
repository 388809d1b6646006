// Stand-in for the maker's KSecure library, which can't be had: SymmIOS encrypts and decrypts
// text with real AES (see AesText.cs); only the members that RenneNo.Core calls.
using StandIn.Crypto;

namespace KSecure
{
    /// <summary>
    /// Symmetric encryption of text with a key string.
    /// </summary>
    public static class SymmIOS
    {
        /// <summary>
        /// Encrypts the text with the key; the result is Base64 text.
        /// </summary>
        public static string Encrypt(string strPlainText, string strKey) => AesText.Encrypt(strPlainText, strKey);

        /// <summary>
        /// Decrypts a text that Encrypt made with this key. Any other input gives false, and the
        /// input is handed back unchanged. It never throws.
        /// </summary>
        public static bool Decrypt(string strCipherText, string strKey, out string strPlainText)
        {
            try
            {
                strPlainText = AesText.Decrypt(strCipherText, strKey);
                return true;
            }
            catch
            {
                strPlainText = strCipherText;
                return false;
            }
        }
    }

    /// <summary>
    /// Keys the library passes to SymmIOS.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The key string for settings and passwords exchanged within the tool.
        /// </summary>
        public const string IOSEXCHANGE = "KSecure stand-in exchange key";
    }
}
