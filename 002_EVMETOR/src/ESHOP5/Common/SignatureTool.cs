/*
 * Does the cryptography for license traffic: AES-CBC with its key and IV taken from strings, and
 * RSA signature checks against a PEM public key that a small DER reader parses. Encryption and
 * decryption must use the same charset, key and IV, because CreateAes takes the raw bytes through
 * that charset. ReadPublicKey walks the SubjectPublicKeyInfo structure with ReadHeader and
 * ReadInteger, which advance a shared position.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EVMETOR.ESHOP5.Common
{
    /// <summary>
    /// 许可通讯的 AES 加解密与 RSA 验签
    /// </summary>
    public static class SignatureTool
    {
        /// <summary>
        /// AES(CBC, PKCS7) 加密，返回 Base64
        /// </summary>
        public static string AESEncrypt(string content, string charset, string key, string iv)
        {
            Encoding encoding = Encoding.GetEncoding(charset);
            using (Aes aes = CreateAes(encoding, key, iv))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = encoding.GetBytes(content);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        /// <summary>
        /// AES(CBC, PKCS7) 解密 Base64 密文
        /// </summary>
        public static string AESDecrypt(string content, string charset, string key, string iv)
        {
            Encoding encoding = Encoding.GetEncoding(charset);
            using (Aes aes = CreateAes(encoding, key, iv))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(content);
                // A wrong key, IV or charset usually fails the PKCS7 padding check with
                // CryptographicException. Invalid Base64 throws FormatException.
                return encoding.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        /// <summary>
        /// 用 RSA 公钥（PEM 的 Base64 内容，或 keyFromFile 时为 PEM 文件路径）验证 content 的签名
        /// </summary>
        public static bool RSACheckContent(string content, string sign, string publicKeyPem, string charset, string signType, bool keyFromFile)
        {
            string pem = keyFromFile ? File.ReadAllText(publicKeyPem) : publicKeyPem;
            // Only the PUBLIC KEY armour is removed. A PKCS#1 "RSA PUBLIC KEY" block keeps its
            // header text, and Convert.FromBase64String rejects it.
            pem = pem.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Replace("\r", "").Replace("\n", "");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(ReadPublicKey(Convert.FromBase64String(pem)));
                byte[] data = Encoding.GetEncoding(charset).GetBytes(content);
                // signType names the hash, such as SHA1 or SHA256, and the check uses PKCS#1 v1.5
                // padding. A malformed sign string throws and does not return false.
                return rsa.VerifyData(data, signType, Convert.FromBase64String(sign));
            }
        }

        /// <summary>
        /// 密钥/向量按字节取用，长度不足 AES 密钥长度(16/24/32)时补 0，超出 32 截断
        /// </summary>
        private static Aes CreateAes(Encoding encoding, string key, string iv)
        {
            byte[] k = encoding.GetBytes(key);
            // The key length rounds up to the next AES size: 10 bytes become a 16-byte key with 6
            // trailing zeros, 20 bytes become 24, and 40 bytes are cut to the first 32.
            int keyLen = k.Length <= 16 ? 16 : (k.Length <= 24 ? 24 : 32);
            byte[] keyBytes = new byte[keyLen];
            Array.Copy(k, keyBytes, Math.Min(k.Length, keyLen));
            byte[] v = encoding.GetBytes(iv);
            byte[] ivBytes = new byte[16];
            Array.Copy(v, ivBytes, Math.Min(v.Length, 16));
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = keyBytes;
            aes.IV = ivBytes;
            return aes;
        }

        /// <summary>
        /// 读取 X.509 SubjectPublicKeyInfo(DER) 中的 RSA 模数与指数
        /// </summary>
        private static RSAParameters ReadPublicKey(byte[] der)
        {
            int pos = 0;
            ReadHeader(der, ref pos, 0x30);              // SubjectPublicKeyInfo
            int algLen = ReadHeader(der, ref pos, 0x30); // AlgorithmIdentifier
            // The AlgorithmIdentifier content is skipped by its length and not inspected.
            pos += algLen;
            ReadHeader(der, ref pos, 0x03);              // BIT STRING
            pos++;                                       // 未用位数
            ReadHeader(der, ref pos, 0x30);              // RSAPublicKey
            byte[] modulus = ReadInteger(der, ref pos);
            byte[] exponent = ReadInteger(der, ref pos);
            return new RSAParameters { Modulus = modulus, Exponent = exponent };
        }

        private static int ReadHeader(byte[] der, ref int pos, byte tag)
        {
            if (der[pos++] != tag)
                throw new CryptographicException("公钥格式错误");
            int len = der[pos++];
            // The short form stores the length in one byte. The long form 0x8N means N big-endian
            // length bytes follow, so 0x82 0x01 0x0F gives 0x010F = 271.
            if (len > 0x80)
            {
                int count = len - 0x80;
                len = 0;
                for (int i = 0; i < count; i++)
                    len = (len << 8) | der[pos++];
            }
            return len;
        }

        private static byte[] ReadInteger(byte[] der, ref int pos)
        {
            int len = ReadHeader(der, ref pos, 0x02);
            int start = pos;
            // pos moves past the whole integer before trimming, so the next read starts at the
            // following element.
            pos += len;
            // DER adds a leading 0x00 when the top bit is set, and RSAParameters wants unsigned
            // bytes. A 257-byte modulus with that prefix becomes 256 bytes, and at least one byte
            // is always kept.
            while (len > 1 && der[start] == 0)
            {
                start++;
                len--;
            }
            byte[] value = new byte[len];
            Array.Copy(der, start, value, 0, len);
            return value;
        }
    }
}
