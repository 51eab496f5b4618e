/*
 * Object storage modes; csomArgument reuses csomMax's value 6, and the heap modes follow as 7 and
 * 8.
 */
namespace GameRes.EntisGLS
	{
	internal enum CSObjectMode
		{
		csomImmediate,
		csomStack,
		csomThis,
		csomGlobal,
		csomData,
		csomAuto,
		csomMax,
		csomArgument = 6,
		csomHeap,
		csomHeapShared
		}
	}
