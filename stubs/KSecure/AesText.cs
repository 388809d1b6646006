// Stand-in for the maker's encryption libraries (KSecure and ConfigReader), which can't be had:
// the symmetric encryption both stand-ins share. AES-256-CBC with a key derived from the key
// string (SHA-256), a random IV and an HMAC-SHA256 tag, all carried as Base64 text.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace StandIn.Crypto
{
    internal static class AesText
    {
        public static string Encrypt(string strPlainText, string strKey)
        {
            byte[] key = Derive(strKey, "enc"), iv = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
            byte[] plain = Encoding.UTF8.GetBytes(strPlainText ?? string.Empty), cipher;
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(key, iv))
                cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            byte[] body = iv.Concat(cipher).ToArray();
            return Convert.ToBase64String(body.Concat(Tag(strKey, body)).ToArray());
        }

        /// <summary>Throws when the text was not made by Encrypt with this key.</summary>
        public static string Decrypt(string strCipherText, string strKey)
        {
            byte[] all = Convert.FromBase64String(strCipherText);
            if (all.Length < 16 + 16 + 32)
                throw new CryptographicException("The text is not an encrypted text.");
            byte[] body = all.Take(all.Length - 32).ToArray();
            if (!Tag(strKey, body).SequenceEqual(all.Skip(body.Length)))
                throw new CryptographicException("The text was not encrypted with this key.");
            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(Derive(strKey, "enc"), body.Take(16).ToArray()))
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, 16, body.Length - 16));
        }

        private static byte[] Derive(string strKey, string strPurpose)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(strPurpose + ":" + (strKey ?? string.Empty)));
        }

        private static byte[] Tag(string strKey, byte[] body)
        {
            using (var hmac = new HMACSHA256(Derive(strKey, "mac")))
                return hmac.ComputeHash(body);
        }
    }
}
