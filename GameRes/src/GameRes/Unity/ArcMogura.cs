/*
 * Encrypts and decrypts script data with Rijndael in CBC mode with PKCS7 padding, using a key and
 * IV derived from a fixed password and salt through PBKDF2. The string pair works on Base64 text
 * holding UTF-8 data and keeps the managed class's default 256-bit key. The byte pair sets a
 * 128-bit key, so data made by one pair cannot be read by the other. The constructor only loads a
 * file into sourceString, and the static methods share no state.
 */
using System;
using GameRes.Utility;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GameRes.Unity
{
    internal class ArcMogura
    {
        public string sourceString;
        public string decryptString;
        public string encryptString;

        /// <summary>
        /// Reads the whole file as text with StreamReader's default UTF-8 handling.
        /// </summary>
        public ArcMogura(string arcPath)
        {
            //打开脚本文件
            StreamReader streamReader = new StreamReader(arcPath);
            sourceString = streamReader.ReadToEnd();
            //关闭脚本文件
            streamReader.Close();
            //这个程序有一个原始字符串
            //一个解密字符串
            //一个加密字符串
       }

        /// <summary>
        /// 解密脚本
        /// </summary>
        /// <returns></returns>
        public static string DecryptString(string sourceString)
        {
            //创建Rijndael加密或解密算法
            RijndaelManaged rijndaelManaged = new RijndaelManaged();
            byte[] key;
            byte[] iv;
            // Key and IV sizes come from the instance defaults of 256 and 128 bits, so the key is
            // 32 derived bytes and the IV is the next 16.
            GenerateKeyFromPassword("mogurasofttype", "mogumogumogu", rijndaelManaged.KeySize, out key, rijndaelManaged.BlockSize, out iv);
            rijndaelManaged.Key = key;
            rijndaelManaged.IV = iv;
            //把字符串传到一个byte数组中
            byte[] sourceArray = Convert.FromBase64String(sourceString); //看起来应该是先转Base64再解密

            //使用Rijndael解密数据流
            var cryptoTransform = rijndaelManaged.CreateDecryptor();
            // With a wrong key or damaged data, decryption usually fails the padding check and
            // throws CryptographicException.
            var decrypted = cryptoTransform.TransformFinalBlock(sourceArray, 0, sourceArray.Length);
            cryptoTransform.Dispose();

            //返回解密后的字符串
            return Encoding.UTF8.GetString(decrypted);
        }

        /// <summary>
        /// Byte-array counterpart of DecryptString without the Base64 step, using a 128-bit key.
        /// </summary>
        public static byte[] DecryptBin(byte[] sourceArray)
        {
            byte[] retBinary;
            using (var memoryStream = new System.IO.MemoryStream(sourceArray))
            using (var binaryReader = new BinaryReader(memoryStream))
            {
                byte[] key;
                byte[] iv;

                using (var rijndaelManaged = System.Security.Cryptography.Rijndael.Create())
                {
                    // The sizes are set before deriving, so the derivation yields a 16-byte key
                    // and a 16-byte IV; changing them changes both values and breaks existing
                    // data.
                    rijndaelManaged.BlockSize = 128;
                    rijndaelManaged.KeySize = 128;
                    rijndaelManaged.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    rijndaelManaged.Mode = System.Security.Cryptography.CipherMode.CBC;

                    GenerateKeyFromPassword("mogurasofttype", "mogumogumogu", rijndaelManaged.KeySize, out key, rijndaelManaged.BlockSize, out iv);
                    rijndaelManaged.IV = iv;
                    rijndaelManaged.Key = key;
                    using (var cryptoTransform = rijndaelManaged.CreateDecryptor())
                    {
                        retBinary = cryptoTransform.TransformFinalBlock(sourceArray, 0, sourceArray.Length);
                    }
                }
            }

            //返回解密后的数据
            return retBinary;
        }

        /// <summary>
        /// Inverse of DecryptBin with identical settings; PKCS7 rounds the output up to the next
        /// multiple of 16 and adds a full block when the input is already aligned, so 32 bytes in
        /// gives 48 out.
        /// </summary>
        public static byte[] EncryptBin(byte[] sourceArray)
        {
            byte[] retBinary;

            using (var memoryStream = new System.IO.MemoryStream(sourceArray))
            using (var binaryReader = new BinaryReader(memoryStream))
            {
                byte[] key;
                byte[] iv;

                using (System.Security.Cryptography.Rijndael rijndaelManaged = System.Security.Cryptography.Rijndael.Create())
                {
                    rijndaelManaged.BlockSize = 128;
                    rijndaelManaged.KeySize = 128;
                    rijndaelManaged.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    rijndaelManaged.Mode = System.Security.Cryptography.CipherMode.CBC;

                    GenerateKeyFromPassword("mogurasofttype", "mogumogumogu", rijndaelManaged.KeySize, out key, rijndaelManaged.BlockSize, out iv);
                    rijndaelManaged.IV = iv;
                    rijndaelManaged.Key = key;
                    using (System.Security.Cryptography.ICryptoTransform cryptoTransform = rijndaelManaged.CreateEncryptor())
                    {
                        retBinary = cryptoTransform.TransformFinalBlock(sourceArray, 0, sourceArray.Length);
                    }
                }
            }

            //返回加密后的数据
            return retBinary;
        }
        /// <summary>
        /// Inverse of DecryptString: encodes the text as UTF-8, encrypts it with the default
        /// 256-bit key and returns Base64.
        /// </summary>
        public static string EncryptString(string sourceString)
        {
            //创建Rijndael加密或解密算法
            RijndaelManaged rijndaelManaged = new RijndaelManaged();
            byte[] key;
            byte[] iv;
            GenerateKeyFromPassword("mogurasofttype", "mogumogumogu", rijndaelManaged.KeySize, out key, rijndaelManaged.BlockSize, out iv);
            rijndaelManaged.Key = key;
            rijndaelManaged.IV = iv;
            //把字符串传到一个byte数组中
            byte[] sourceArray = Encoding.UTF8.GetBytes(sourceString);

            //使用Rijndael加密数据流
            RijndaelManagedTransform transform = rijndaelManaged.CreateEncryptor() as RijndaelManagedTransform;

            //输出加密的内容
            var encrypted = transform.TransformFinalBlock(sourceArray, 0, sourceArray.Length); // バイナリを変換する
            transform.Dispose();

            //返回加密后的字符串
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Derives the key and then the IV from one PBKDF2 stream with 1000 iterations and the
        /// default HMAC-SHA1, so the IV is the bytes that follow the key; swapping the two calls or
        /// changing the count gives different values.
        /// </summary>
        private static void GenerateKeyFromPassword(string password, string salt, int keySize, out byte[] key, int blockSize, out byte[] iv)
        {
            byte[] saltBytes = Encoding.UTF8.GetBytes(salt);
            Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(password, saltBytes);
            rfc2898DeriveBytes.IterationCount = 1000;
            key = rfc2898DeriveBytes.GetBytes(keySize / 8);
            iv = rfc2898DeriveBytes.GetBytes(blockSize / 8);
        }
    }
}
