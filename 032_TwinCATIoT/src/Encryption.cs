namespace TwinCAT.IoT
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using TwinCAT.IoT.Definition;


    /// <summary>
    /// Stores text as Base64 of DES ciphertext followed by the 8-byte key and the 8-byte IV used
    /// for it. DecryptString reads that same layout back, so both methods must change together.
    /// </summary>
    public class Encryption : ITcIoTEncryption
    {
        private static SymmetricAlgorithm CreateDES()
        {
            return DES.Create();
        }
        /// <summary> Encrypts a String.
        /// </summary>
        /// <param name="Value">Text to encrypt.</param>
        /// <remarks>This function is used for encrypting passwords.
        /// It uses the System.Security.Cryptography namespace. Encrypted text contains letters and
        /// numbers.
        /// </remarks>
        public static string EncryptString(string Value)
        {
            try
            {
                using (var cryptoProvider = CreateDES())
                {
                    byte[] IV = new byte[8];
                    byte[] Salt = new byte[8];

                    RandomNumberGenerator.Fill(IV);

                    DateTime CreationTimeValue = DateTime.UtcNow;
                    CreationTimeValue = CreationTimeValue.AddHours(1);

                    // The IV is the 8 bytes of the 64-bit file time for now (UTC) plus one hour,
                    // which matches the 8-byte DES block size.
                    Salt = BitConverter.GetBytes(CreationTimeValue.ToFileTime());

                    cryptoProvider.Key = IV;
                    cryptoProvider.IV = Salt;


                    // Encoding.Default depends on the platform. DecryptString must decode with the
                    // same encoding or non-ASCII text changes.
                    byte[] ByteValue = System.Text.Encoding.Default.GetBytes(Value);

                    // Create a MemoryStream.
                    using (ICryptoTransform ct = cryptoProvider.CreateEncryptor(cryptoProvider.Key, cryptoProvider.IV))
                    {
                        using (System.IO.MemoryStream memoryStream = new MemoryStream())
                        {
                            // Create a CryptoStream using the MemoryStream 
                            // and the passed key and initialization vector (IV).

                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, ct, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(ByteValue, 0, ByteValue.Length);
                                // The final padded block must be flushed before the key and IV are
                                // appended. Otherwise they would land inside the ciphertext.
                                // Example: 5 bytes pad to 8, plus 16 trailing bytes gives 24
                                // bytes, which is 32 Base64 characters.
                                cryptoStream.FlushFinalBlock();
                                memoryStream.Write(IV, 0, IV.Length);
                                memoryStream.Write(Salt, 0, Salt.Length);
                            }
                            // Convert the encrypted stream to a printable string.
                            return (Convert.ToBase64String(memoryStream.ToArray()));
                        }
                    }
                }
            }
            catch
            {
                // Any failure, including a null Value, yields an empty string instead of an
                // exception.
                return string.Empty;
            }
        }


        /// <summary> Decrypts a String.
        /// </summary>
        /// <param name="Value">String to decrypt.</param>
        /// <remarks>Use this function to decrypt encrypted passwords
        /// It uses the System.Security.Cryptography namespace.
        /// Encrypted text contains letters and numbers.
        /// </remarks>
        public static string DecryptString(string Value)
        {
            try
            {
                using (var algorithm = CreateDES())
                {
                    byte[] buffer = Convert.FromBase64String(Value);
                    byte[] Key = new byte[8];
                    byte[] Salt = new byte[8];
                    // The last 16 bytes are the key and then the IV. Input shorter than 16 bytes
                    // throws here and ends as an empty string.
                    Array.Copy(buffer, buffer.Length - (2 * 8), Key, 0, 8);
                    Array.Copy(buffer, buffer.Length - (8), Salt, 0, 8);
                    algorithm.Key = Key;
                    algorithm.IV = Salt;
                    // Create a MemoryStream
                    // Create a CryptoStream using the MemoryStream and the
                    // passed key and initialization vector (IV).

                    using (ICryptoTransform decryptor = algorithm.CreateDecryptor(algorithm.Key, algorithm.IV))
                    {
                        System.IO.MemoryStream memoryStream = new MemoryStream();
                        using (CryptoStream cs = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                        {
                            // Only the bytes before the trailing key and IV are ciphertext.
                            cs.Write(buffer, 0, buffer.Length - (2 * 8));
                            cs.FlushFinalBlock();
                            // Retrieve the decrypted data out of the MemoryStream.
                            return Encoding.Default.GetString(memoryStream.ToArray(), 0, (int)memoryStream.Length);
                        }
                    }
                }
            }
            catch
            {
                // Bad Base64, wrong padding or a bad length all return an empty string, which
                // callers cannot tell apart from an empty password.
                return string.Empty;
            }
        }

        public string Encrypt(string value)
        {
            return EncryptString(value);
        }
        public string Decrypt(string value)
        {
            return DecryptString(value);
        }
    }

}
