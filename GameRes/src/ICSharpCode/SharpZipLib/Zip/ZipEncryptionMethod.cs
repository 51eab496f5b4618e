/*
 * Zip entry encryption: none, ZipCrypto, or AES with 128-bit or 256-bit keys.
 */
namespace ICSharpCode.SharpZipLib.Zip
	{
	public enum ZipEncryptionMethod
		{
		None,
		ZipCrypto,
		AES128,
		AES256
		}
	}
