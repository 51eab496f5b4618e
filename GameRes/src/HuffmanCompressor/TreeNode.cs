/*
 * Tree node with ushort parent, lchild, rchild and isrchild fields plus a uint weight.
 */
namespace HuffmanCompressor
	{
	internal struct TreeNode
		{
		// Variables
		public ushort parent;

		public ushort isrchild;

		public ushort lchild;

		public ushort rchild;

		public uint weight;
		}
	}
