/*
 * Wrapper holding a single HeapNode in its data field.
 */
namespace HuffmanCompressor
	{
	internal struct MinHeap
		{
		// Variables
		public HeapNode data;
		}
	}
