/*
 * AES-encrypts a string or a byte range with the caller's key or, when key is null, a built-in
 * default key. Both methods use the Aes.Create() defaults of CBC with PKCS7 padding and a new
 * 16-byte IV each call, so the same input and key always give the same ciphertext.
 */
using System.IO;
using System.Security.Cryptography;

namespace CurtainController   
{
    class HelperCrypt
    {
        /// <summary>
        /// The string goes through a StreamWriter with its default UTF-8 encoding, so the
        /// ciphertext covers the encoded bytes.
        /// </summary>
        public static byte[] OwnAesEncryptString(string plainText, byte[] key)
        {
            byte[] encrypted;
            byte[] Key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            using (Aes aesAlg = Aes.Create())
            {
                // A non-null key must be 16, 24 or 32 bytes or assigning it throws;
                // CreateCryptKeey supplies 16.
                if (key != null)
                {
                    aesAlg.Key = key;
                }
                else
                {
                    aesAlg.Key = Key;
                }

                aesAlg.IV = new byte[16];

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor();

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                        // Disposing the writer also closes the CryptoStream, which writes the
                        // padded final block, so the array read here is complete.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }
            return encrypted;
        }


        /// <summary>
        /// Encrypts data[0..len), and a len larger than data throws. With PKCS7 padding, a 4-byte
        /// frame becomes 16 bytes, while exactly 16 bytes become 32 because a full padding block is
        /// added.
        /// </summary>
        public static byte[] OwnAesEncryptByte(byte[] data, int len, byte[] key)
        {
            byte[] encrypted;
            byte[] Key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            using (Aes aesAlg = Aes.Create())
            {
                if (key != null)
                {
                    aesAlg.Key = key;
                }
                else
                {
                    aesAlg.Key = Key;
                }

                aesAlg.IV = new byte[16];

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor();

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(data, 0, len);
                    }
                    // Read after the CryptoStream's using block, so its padded final block has
                    // already been flushed into the MemoryStream.
                    encrypted = msEncrypt.ToArray();
                }
            }
            return encrypted;
        }

    }
}
