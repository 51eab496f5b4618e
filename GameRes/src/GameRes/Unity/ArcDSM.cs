/*
 * Reads a whole text file into memory and offers static helpers that encrypt and decrypt strings
 * with Rijndael, plus a one-byte shift for PSM data. Encryption UTF-8 encodes, encrypts and Base64
 * encodes the text. Decryption reverses the Base64 and Rijndael steps but returns raw bytes, so
 * the caller decodes the text. Both directions derive the key and IV the same way, so the same
 * password round-trips.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace GameRes.Unity
{
	internal class ArcDSM
    {
		public string sourceString;
		public string decryptString;
		public string encryptString;

        /// <summary>
        /// Reads the entire file as text into sourceString; decryptString and encryptString stay
        /// null here.
        /// </summary>
        public ArcDSM(string arcPath)
        {
            StreamReader fileContent = new StreamReader(arcPath);
			sourceString = fileContent.ReadToEnd();
			fileContent.Close();
        }

		public static byte[] DecryptString(string sourceString, string password)
		{
			var rijndael = new RijndaelManaged();

			byte[] key, iv;
			// With the RijndaelManaged defaults (256-bit key, 128-bit block), this yields a
			// 32-byte key and a 16-byte IV.
			GenerateKeyFromPassword(password, rijndael.KeySize, out key, rijndael.BlockSize, out iv);
			rijndael.Key = key;
			rijndael.IV = iv;

			byte[] strBytes = System.Convert.FromBase64String(sourceString);
			var decryptor = rijndael.CreateDecryptor();
			byte[] decryptBytes = decryptor.TransformFinalBlock(strBytes, 0, strBytes.Length);
			decryptor.Dispose();

			return decryptBytes;
		}

		/// <summary>
		/// Changes the caller's array in place and returns that same array. Byte arithmetic wraps
		/// in an unchecked context, so 50 becomes 206. An empty array throws. EncryptPSM undoes
		/// this shift.
		/// </summary>
		public static byte[] DecryptPSM(byte[] imageSource)
		{
			imageSource[0] -= 100;
			return imageSource;
		}

		public static byte[] EncryptPSM(byte[] imageSource)
		{
			imageSource[0] += 100;
			return imageSource;
		}

		public static string EncryptString(string sourceString, string password)
		{

			var rijndael = new RijndaelManaged();

			byte[] key, iv;
			GenerateKeyFromPassword(password, rijndael.KeySize, out key, rijndael.BlockSize, out iv);
			rijndael.Key = key;
			rijndael.IV = iv;

			byte[] strBytes = System.Text.Encoding.UTF8.GetBytes(sourceString);
			RijndaelManagedTransform encryptor = rijndael.CreateEncryptor() as RijndaelManagedTransform;
			byte[] encryptBytes = encryptor.TransformFinalBlock(strBytes, 0, strBytes.Length);
			encryptor.Dispose();

			return System.Convert.ToBase64String(encryptBytes);
		}

		/// <summary>
		/// The key and IV come from one derivation stream with the key taken first; swapping the
		/// two calls would change both values and stop existing ciphertext from decrypting.
		/// </summary>
		private static void GenerateKeyFromPassword(string password, int keySize, out byte[] key, int blockSize, out byte[] iv)
		{
			// パスワードから共有キーと初期化ベクタを作成
			// saltを決める
			byte[] salt = System.Text.Encoding.UTF8.GetBytes("saltは必ず8バイト以上");
			// Rfc2898DeriveBytesオブジェクトを作成する
			var deriveBytes = new Rfc2898DeriveBytes(password, salt);
			//反復処理回数を指定する デフォルトで1000回
			deriveBytes.IterationCount = 1000;
			//パスワードから共有キーを作成する
			key = deriveBytes.GetBytes(keySize / 8);
			//パスワードから初期化ベクタを作成する
			iv = deriveBytes.GetBytes(blockSize / 8);
		}
	}
}
