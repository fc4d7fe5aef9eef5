/*
 * Encrypts and decrypts strings with AES, storing a random IV in front of the ciphertext and
 * encoding the pair as Base64. Both directions pass through a randomly named file in the temp
 * folder. Encryption writes the IV and ciphertext there and reads the bytes back. Decryption
 * writes the decoded Base64 there and streams it through a decrypting reader. Both sides build the
 * key with GetCheckedKey, which falls back to the stored "key" setting when no key is given.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;

namespace saWebSqlHelper
{
    /// <summary>
    /// saWebSqlEncrypt
    /// </summary>
    [Guid("c0690049-15f2-4aa9-a5fc-5bbb883639ad")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class saWebSqlEncrypt : IsaWebSqlEncrypt
    {
        /// <summary>
        /// AES-Verschlüsselung eines Strings nach Base64
        /// </summary>
        /// <param name="bsKey"></param>
        /// <param name="stringToEncrypt"></param>
        /// <returns></returns>
        public string EncryptString(string bsKey, string stringToEncrypt)
        {
            string bsFileName = Path.GetTempPath() + Path.GetRandomFileName();
            byte[] btKey = GetCheckedKey(bsKey);
            try
            {
                using (FileStream fileStream = new(bsFileName, FileMode.OpenOrCreate))
                {
                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = btKey;

                        // Aes.Create supplies a random IV. It is written unencrypted at the start
                        // of the file so DecryptString can read it back before it decrypts
                        // anything.
                        byte[] iv = aes.IV;

                        fileStream.Write(iv, 0, iv.Length);

                        using (CryptoStream cryptoStream = new(
                            fileStream,
                            aes.CreateEncryptor(),
                            CryptoStreamMode.Write))
                        {
                            // Disposing the writer and the crypto stream flushes the final padded
                            // block, so the file is complete only after these using blocks close.
                            using (StreamWriter encryptWriter = new(cryptoStream, Encoding.UTF8))
                            {
                                encryptWriter.Write(stringToEncrypt);
                            }
                        }
                    }
                }
                // The bytes are the IV followed by the ciphertext. With AES's 16-byte blocks and
                // the default PKCS7 padding, the ciphertext is always a whole number of blocks.
                byte[] btResult = File.ReadAllBytes(bsFileName);
                saWebSqlHelperTools.DeleteFile(bsFileName);
                return Convert.ToBase64String(btResult);
            }
            catch (Exception e)
            {
                // On any failure the exception message is returned in place of the Base64 text.
                return e.Message;
            }
        }

        /// <summary>
        /// AES-Entschlüsselung eines Strings aus Base64
        /// </summary>
        /// <param name="bsKey"></param>
        /// <param name="stringToDecrypt"></param>
        /// <returns></returns>
        public string DecryptString(string bsKey, string stringToDecrypt)
        {
            // Im Windows-Temp Ordner die Eingabe abholen. Base64 --> Bytes --> File-Write --> File-Read aes-aufbereitet
            string bsFileName = Path.GetTempPath() + Path.GetRandomFileName();
            // Base64 decoding and the file write run before the try, so invalid Base64 or a write
            // error throws to the caller instead of producing an empty string.
            byte[] input = Convert.FromBase64String(stringToDecrypt);
            File.WriteAllBytes(bsFileName, input);
            string result = "";
            try
            {
                using (FileStream fileStream = new(bsFileName, FileMode.Open))
                {
                    using (Aes aes = Aes.Create())
                    {
                        byte[] iv = new byte[aes.IV.Length];
                        int numBytesToRead = aes.IV.Length;
                        int numBytesRead = 0;
                        // FileStream.Read may return fewer bytes than requested, so the loop keeps
                        // reading until the whole IV is filled or the file ends. If the file is
                        // shorter than the IV, the rest of the IV stays zero.
                        while (numBytesToRead > 0)
                        {
                            int n = fileStream.Read(iv, numBytesRead, numBytesToRead);
                            if (n == 0)
                                break;
                            numBytesRead += n;
                            numBytesToRead -= n;
                        }
                        byte[] btKey = GetCheckedKey(bsKey);
                        using (CryptoStream cryptoStream = new(
                           fileStream,
                           aes.CreateDecryptor(btKey, iv),
                           CryptoStreamMode.Read))
                        {
                            using (StreamReader decryptReader = new(cryptoStream, Encoding.UTF8))
                            {
                                result = decryptReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception while reading or decrypting yields an empty string.
                result = "";
            }
            // Cleanup des Zwischenschritts.
            saWebSqlHelperTools.DeleteFile(bsFileName);
            return result;
        }

        /// <summary>
        /// The key text is padded with a fixed 16-character suffix and cut to 16 characters, giving
        /// a 128-bit AES key. For example, "abc" becomes "abc0123456789ABC", and a 20-character key
        /// loses its last 4 characters. Null or empty input falls back to the stored "key" setting.
        /// ASCII encoding turns any non-ASCII character into '?'.
        /// </summary>
        private byte[] GetCheckedKey(string bsKey)
        {
            if (string.IsNullOrEmpty(bsKey)) { bsKey = saWebSqlHelperTools.GetSetting("key"); }
            return Encoding.ASCII.GetBytes((bsKey + "0123456789ABCDEF").Substring(0, 16));
        }
    }
}
