/*
 * Heap entry pairing a uint element with its uint weight.
 */
namespace HuffmanCompressor
	{
	internal struct HeapNode
		{
		// Variables
		public uint elem;

		public uint weight;
		}
	}
