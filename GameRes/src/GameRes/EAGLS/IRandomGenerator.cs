/*
 * Seedable random source: SRand sets the seed and Rand yields the next integer.
 */
namespace GameRes.EAGLS
	{
	public interface IRandomGenerator
		{
		int  Rand();

		void SRand(int seed);
		}
	}
