using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IXVEVO.VELLANEX.Bios.PublicWmi.Exceptions;

namespace IXVEVO.VELLANEX.Bios.PublicWmi
{
    /// <summary>
    /// This simple type encapsulates symmetric key encryption/decryption using the
    /// .NET Framework's RijndaelManaged implementation of the AES algorithm.
    /// </summary>
    public sealed class SimpleSymmetricCrypt
    {
        /// <summary>
        /// The key used for the symmetric encryption/decryption
        /// </summary>
        private const string IKEY = "SYMMETRIC_KEY_PLACEHOLDER";

        /// <summary>
        /// Defines the symmetric key size (in bits) that we'll use for the 
        /// RijndaelManaged-based processing.
        /// </summary>
        private const int KEYSIZE = 256;

        /// <summary>
        /// Defines the number of iterations for the password-bytes generator function 
        /// of .NET's Rfc2898DeriveBytes class.
        /// </summary>
        private const int DERIVATION_ITERATIONS = 1000;

        public SimpleSymmetricCrypt() { }

        /// <summary>
        /// Encrypts a supplied simple (non Unicode) string and Base64-encodes the result. 
        /// </summary>
        /// <param name="plainText">The string to encrypt</param>
        /// <returns>A Base64-encoded encrypted representation of the original string</returns>        
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Close and dispose do the same thing here")]
        public static string Encrypt(string plainText, string key = IKEY)
        {
            // Generate a 256-bits from cipher.Entropy value
            var entropyBytes = generate256BitsOfRandomEntropy();

            // Generate a 256-bits from cipher.InitialVector value
            var initVectorBytes = generate256BitsOfRandomEntropy();

            // Encode the string we need to encrypt
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            // A fresh random 32-byte salt on each call makes the same text and key give different
            // output each time. The key comes from PBKDF2 with DERIVATION_ITERATIONS rounds.
            using (var password = new Rfc2898DeriveBytes(key, entropyBytes, DERIVATION_ITERATIONS))
            {
                // Generate a 32-byte binary key from the seed value 
                var keyBytes = password.GetBytes(KEYSIZE / 8);

                using (var symmetricKey = new RijndaelManaged())
                {
                    // A 256-bit block makes Rijndael use 32-byte blocks, so the IV must be 32
                    // bytes, which generate256BitsOfRandomEntropy supplies. Standard AES uses
                    // 128-bit blocks, so only Rijndael with these same settings can read this
                    // output.
                    symmetricKey.BlockSize = KEYSIZE;
                    symmetricKey.KeySize =  KEYSIZE;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;

                    try
                    {
                        using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes))
                        {
                            using (var memoryStream = new MemoryStream())
                            {
                                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                                {
                                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                    cryptoStream.FlushFinalBlock();

                                    // The output layout is [32-byte salt][32-byte IV][ciphertext],
                                    // and Decrypt slices at offsets 32 and 64. For example, 5
                                    // plaintext bytes pad to one 32-byte block, giving 96 bytes,
                                    // which Base64 turns into 128 characters.
                                    var cipherTextBytes = entropyBytes.Concat(initVectorBytes).ToArray();
                                    cipherTextBytes = cipherTextBytes.Concat(memoryStream.ToArray()).ToArray();

                                    memoryStream.Close();
                                    cryptoStream.Close();

                                    return Convert.ToBase64String(cipherTextBytes);
                                }
                            }
                        }
                    }
                    catch (CryptographicException ex)                    
                    {
                        // Cryptographic failures are rethrown as BiosWmiException with the
                        // original as the inner exception.
                        throw new BiosWmiException("Could not encrypt string", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a Base64-encoded encrypted string, decodes and decrypts it into
        /// a simple (non Unicode) plain text string. 
        /// </summary>
        /// <param name="encryptedText">The encrypted text to decrypt</param>
        /// <returns>The plain text result of decrypting the supplied parameter</returns>        
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Close and dispose do the same thing here")]
        public static string Decrypt(string encryptedText, string key = IKEY)
        {
            // Null and empty input are both rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(encryptedText)) { throw new ArgumentNullException("encryptedText"); }

            byte[] cipherTextBytesWithSaltAndIv;
            try
            {
                // Get the complete stream of bytes that represent:
                // [32 bytes of Salt] + [32 bytes of IV] + [n bytes of CipherText]
                cipherTextBytesWithSaltAndIv = Convert.FromBase64String(encryptedText);
            }
            catch (FormatException formatException)
            {
                // A malformed Base64 string is reported as BiosWmiException, the same type as
                // decryption failures, so callers handle one exception type.
                throw new BiosWmiException("Encrypted text appears invalid", formatException);
            }

            // Get the first 32 bytes which is the cryptographic salt
            // We'll use this to generate the key bytes
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(32).ToArray();

            // Get the next 32 bytes which is the IV that we'll use for this encryption/decryption
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(32).Take(32).ToArray();

            // Everything after the first 64 bytes is ciphertext. Its length must be a multiple of
            // 32 for the CBC decryptor to accept it.
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip(64).Take(cipherTextBytesWithSaltAndIv.Length - 64).ToArray();

            try
            {
                using (var password = new Rfc2898DeriveBytes(key, saltStringBytes, DERIVATION_ITERATIONS))
                {
                    var keyBytes = password.GetBytes(KEYSIZE / 8);
                    using (var symmetricKey = new RijndaelManaged())
                    {
                        // These settings must match Encrypt's exactly, or decryption fails or
                        // yields garbage.
                        symmetricKey.BlockSize = KEYSIZE;
                        symmetricKey.KeySize = KEYSIZE;
                        symmetricKey.Mode = CipherMode.CBC;
                        symmetricKey.Padding = PaddingMode.PKCS7;

                        using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                        {
                            using (var memoryStream = new MemoryStream(cipherTextBytes))
                            {
                                using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                                {
                                    // The plaintext is never longer than the ciphertext because
                                    // padding only adds bytes, so this buffer is large enough.
                                    // actualByteCount excludes the stripped PKCS7 padding.
                                    var plainTextBytes = new byte[cipherTextBytes.Length];
                                    var actualByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);

                                    memoryStream.Close();
                                    cryptoStream.Close();

                                    // Encrypt encodes with UTF-8, so decoding must also use UTF-8
                                    // to round-trip non-ASCII text.
                                    return Encoding.UTF8.GetString(plainTextBytes, 0, actualByteCount);
                                }
                            }
                        }
                    }
                }
            }
            catch (CryptographicException ex)
            {
                throw new BiosWmiException("Could not decrypt string", ex);
            }
        }

        /// <summary>
        /// Generates a seed list of random bytes from the 
        /// RNGCryptoServiceProvider to be used in subsequent processing.
        /// </summary>
        /// <returns>A list of random bytes</returns>
        private static byte[] generate256BitsOfRandomEntropy()
        {
            // 32 bytes give 256 bits. Encrypt uses this for both the salt and the IV, and Decrypt
            // expects both at this length.
            var randomBytes = new byte[32];

            // Fill the array with cryptographically secure random bytes
            using (var rngCryptoCsp = new RNGCryptoServiceProvider())
            {
                rngCryptoCsp.GetBytes(randomBytes);
            }

            return randomBytes;
        }
    }
}
