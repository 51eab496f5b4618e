/*
 * Contract that decrypts an entry's byte array; it returns void, so it must work on the array it
 * is given.
 */
namespace GameRes.EAGLS
	{
	public interface IEntryEncryption
		{
		void Decrypt(byte[] data);
		}
	}
