/*
 * Running checksum: Update folds len bytes from pos into Value.
 */
namespace GameRes.Utility
	{
	public interface ICheckSum
		{
		// Properties
		uint Value { get; }

		// Methods
		void Update(byte[] buf, int pos, int len);
		}
	}
