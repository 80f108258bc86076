/*
 * Encrypts and decrypts byte arrays with a password, either with AES keyed through PBKDF2 or with
 * a repeating XOR of the password's bytes. To round-trip, the AES pair must derive key and IV in
 * the same order from the same password and SaltBytes. The XOR pair is one function applied twice.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace calrivio
{
    public class EncryptUtil
    {
        public static byte[] SaltBytes = {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

        static public byte[] EncryptWithAES(byte[] datas, string password)
        {
            byte[] result;
            using (Aes aes = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, SaltBytes, 1000);
                // Successive GetBytes calls continue one derived stream, so the key comes first
                // and the IV next. With the default 256-bit key and 128-bit block, that is 32
                // bytes and then 16.
                aes.Key = pdb.GetBytes(aes.KeySize/8);
                aes.IV = pdb.GetBytes(aes.BlockSize/8);

                var encrypt = aes.CreateEncryptor(aes.Key, aes.IV);

                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, encrypt, CryptoStreamMode.Write))
                    {
                        cs.Write(datas, 0, datas.Length);
                    }
                    // Read only after the CryptoStream is disposed, because disposing writes the
                    // final padded block.
                    result = ms.ToArray();
                }
            }

            return result;
        }

        static public byte[] DecryptWithAES(byte[] datas, string password)
        {
            byte[] result = null;
            using (Aes aes = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, SaltBytes, 1000);
                aes.Key = pdb.GetBytes(aes.KeySize/8);
                aes.IV = pdb.GetBytes(aes.BlockSize/8);

                var decrypt = aes.CreateDecryptor(aes.Key, aes.IV);

                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, decrypt, CryptoStreamMode.Write))
                    {
                        // A wrong password or corrupted input normally fails during padding
                        // removal when this stream is disposed, which throws
                        // CryptographicException.
                        cs.Write(datas, 0, datas.Length);
                    }
                    result = ms.ToArray();
                }
            }
            return result;
        }

        private static Dictionary<string, byte[]> dictPasswordBytes = new Dictionary<string, byte[]>();

        private static byte[] GetPasswordBytes(string password)
        {
            byte[] Bytes;
            if (!dictPasswordBytes.TryGetValue(password, out Bytes))
            {
                // Encoded bytes are cached per password string. Encoding.Default depends on the
                // platform, so the same password may give different bytes on different machines.
                Bytes = Encoding.Default.GetBytes(password);
                dictPasswordBytes.Add(password, Bytes);
            }
            return Bytes;
        }

        public static byte[] SimpleEncrypt(byte[] datas, string password)
        {
            var passwordBytes = GetPasswordBytes(password);
            int passwordLen = passwordBytes.Length;
            int bytePos = 0;
            for (int i = 0; i < datas.Length; i++)
            {
                if (bytePos >= passwordLen)
                    bytePos = 0;
                unchecked
                {
                    // XORs in place with the password repeating, so with 3 password bytes, data
                    // index 4 uses password byte 1. The input array itself is changed and
                    // returned, and an empty password throws on non-empty data.
                    datas[i] = (byte) (datas[i] ^ passwordBytes[bytePos]);
                }
                bytePos++;
            }

            return datas;
        }

        public static byte[] SimpleDecrypt(byte[] datas, string password)
        {
            return SimpleEncrypt(datas, password);
        }
    }
}
