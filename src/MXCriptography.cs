/*
 * Text encryption helpers built on Rijndael with its default CBC mode and PKCS7 padding, using
 * base64 for keys, IVs and ciphertext. GeneraKey and GeneraIV produce the base64 key and IV
 * strings. EncriptarCadena turns UTF-8 text into base64 ciphertext, and DesencriptaCadena reverses
 * it when given the same key and IV strings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ClsConexionBD
{
    public class MXCriptography
    {
        public string DesencriptaCadena(string CadenaEncriptada, string key, string iv)
        {
            string result;
            try
            {
                byte[] keyBytes = Convert.FromBase64String(key);
                byte[] ivBytes = Convert.FromBase64String(iv);
                byte[] encryptedBytes = Convert.FromBase64String(CadenaEncriptada);
                // Padding is removed on decryption, so the plain text is always shorter than the
                // ciphertext. For example, 32 ciphertext bytes give 16 to 31 bytes.
                byte[] decryptedBytes = new byte[encryptedBytes.Length];
                // The key must decode to 16, 24 or 32 bytes and the IV to 16 bytes for the default
                // 128-bit block; any other length makes CreateDecryptor throw.
                Rijndael rijndael = Rijndael.Create();
                MemoryStream memoryStream = new MemoryStream(encryptedBytes);
                CryptoStream cryptoStream = new CryptoStream(memoryStream,
                    rijndael.CreateDecryptor(keyBytes, ivBytes), CryptoStreamMode.Read);
                // A read may return fewer bytes than asked for, so it repeats until the stream ends.
                int count = 0;
                int read;
                while ((read = cryptoStream.Read(decryptedBytes, count, decryptedBytes.Length - count)) > 0)
                    count += read;
                memoryStream.Close();
                cryptoStream.Close();
                // Only the count bytes actually read are decoded; the rest of the buffer is left
                // out.
                result = Encoding.UTF8.GetString(decryptedBytes, 0, count);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return result;
        }
        public string EncriptarCadena(string Cadena, string key, string iv)
        {
            string result;
            try
            {
                byte[] keyBytes = Convert.FromBase64String(key);
                byte[] ivBytes = Convert.FromBase64String(iv);
                Rijndael rijndael = Rijndael.Create();
                // 128 bits is also the default block size, matching what DesencriptaCadena uses,
                // and it requires a 16-byte IV.
                rijndael.BlockSize = 128;
                MemoryStream memoryStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(memoryStream,
                    rijndael.CreateEncryptor(keyBytes, ivBytes), CryptoStreamMode.Write);
                byte[] bytes = Encoding.UTF8.GetBytes(Cadena);
                cryptoStream.Write(bytes, 0, bytes.Length);
                // This writes the final padded block. For example, 20 UTF-8 bytes become 32
                // encrypted bytes, which encode to 44 base64 characters.
                cryptoStream.FlushFinalBlock();
                byte[] encryptedBytes = memoryStream.ToArray();
                memoryStream.Close();
                cryptoStream.Close();
                result = Convert.ToBase64String(encryptedBytes);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return result;
        }
        public string GeneraIV()
        {
            string result;
            try
            {
                Rijndael rijndael = Rijndael.Create();
                // The IV length equals the 128-bit block: 16 bytes, which is 24 base64 characters.
                rijndael.GenerateIV();
                result = Convert.ToBase64String(rijndael.IV);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return result;
        }
        public string GeneraKey()
        {
            string result;
            try
            {
                Rijndael rijndael = Rijndael.Create();
                // Sets a 16-byte key, which is 24 base64 characters and a length DesencriptaCadena
                // accepts.
                rijndael.KeySize = 128;
                RandomNumberGenerator.Create().GetBytes(rijndael.Key);
                result = Convert.ToBase64String(rijndael.Key);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return result;
        }
    }
}
