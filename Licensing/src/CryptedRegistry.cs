/*
 * Stores string settings in the current user's registry in encrypted form by overriding the base
 * get and set calls. Each write derives a Rijndael key from the instance password and a fixed
 * salt, then encrypts with a fresh IV. It stores Base64 text laid out as a four-byte IV length,
 * the IV, then the ciphertext, and each read reverses that layout. Both directions need a
 * non-empty password, and reading needs the same password that wrote the value.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Licensing
{
    class CryptedRegistry : RegistryUtils
    {

        private string password;

        /// <summary>
        /// Fixed salt shared by every instance; changing it leaves all previously stored values
        /// undecryptable.
        /// </summary>
        private static byte[] _salt = Encoding.ASCII.GetBytes("<PASSWORD_SALT>");

        public CryptedRegistry(string password)
        {
            this.password = password;
        }

        public CryptedRegistry(string appName, string password)
            : base(appName)
        {
            this.password = password;
        }

        public override string GetHKCUValue(string key)
        {
            // A missing or non-string value comes back as null, which decrypt returns as null
            // rather than throwing.
            string valenc = base.GetHKCUValue(key);
            return decrypt(valenc);
        }

        public override void SetHKCUValue(string key, string value)
        {
            string ecnValue = encrypt(value);
            base.SetHKCUValue(key, ecnValue);
        }

        private string encrypt(string val)
        {
            if (string.IsNullOrEmpty(val))
                throw new ArgumentNullException("val");

            if (string.IsNullOrEmpty(this.password))
                throw new ArgumentNullException("password");


            string base64val = null;
            RijndaelManaged alg = null;

            try
            {
                var key1 = new Rfc2898DeriveBytes(this.password, _salt);
                alg = new RijndaelManaged();
                // KeySize is in bits, so the default 256 gives a 32-byte key; the IV stays the
                // random one the algorithm generates, so encrypting the same text twice gives
                // different output.
                alg.Key = key1.GetBytes(alg.KeySize / 8);

                var encryptor = alg.CreateEncryptor(alg.Key, alg.IV);

                using (var msEncrypt = new MemoryStream())
                {
                    // This header lets decrypt recover the IV: with the default 16-byte IV, the
                    // stream holds 4 length bytes, then 16 IV bytes, then the ciphertext.
                    msEncrypt.Write(BitConverter.GetBytes(alg.IV.Length), 0, 4);
                    msEncrypt.Write(alg.IV, 0, alg.IV.Length);

                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(val);
                        }
                    }

                    // Read only after both inner usings end, because disposing the CryptoStream
                    // writes the final padded block.
                    base64val = Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
            finally
            {
                if (alg != null)
                    alg.Clear();
            }
            return base64val;
        }

        private string decrypt(string cipher)
        {
            if (string.IsNullOrEmpty(cipher))
                return null;

            if (string.IsNullOrEmpty(this.password))
                throw new ArgumentNullException("password");

            RijndaelManaged alg = null;
            string decryptval = null;


            try
            {
                var key1 = new Rfc2898DeriveBytes(this.password, _salt);
                // Invalid Base64 or a malformed header throws, and nothing in this method catches
                // it.
                var encbytes = Convert.FromBase64String(cipher);

                using (var msEncrypt = new MemoryStream(encbytes))
                {
                    alg = new RijndaelManaged();
                    alg.Key = key1.GetBytes(alg.KeySize / 8);
                    // Consumes the length prefix and IV, which leaves the stream at the start of
                    // the ciphertext for the CryptoStream.
                    alg.IV = ReadByteArray(msEncrypt);


                    var decryptor = alg.CreateDecryptor(alg.Key, alg.IV);
                    
                    using (var csDecrypt = new CryptoStream(msEncrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {
                            decryptval = srDecrypt.ReadToEnd();
                        }
                    }
                }
                
            }
            finally
            {
                if (alg != null)
                    alg.Clear();
            }

            return decryptval;
        }

        /// <summary>
        /// Reads a four-byte length, then that many bytes; a stream too short for either part
        /// throws.
        /// </summary>
        private static byte[] ReadByteArray(Stream s)
        {
            byte[] rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }

            return buffer;
        }
    }
}
