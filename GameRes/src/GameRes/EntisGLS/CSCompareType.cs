/*
 * Comparison operators; the last two compare pointers, and csctPointerComparatorFirst equals
 * csctNotEqualPointer's value 6.
 */
namespace GameRes.EntisGLS
	{
	internal enum CSCompareType
		{
		csctNotEqual,
		csctEqual,
		csctLessThan,
		csctLessEqual,
		csctGreaterThan,
		csctGreaterEqual,
		csctNotEqualPointer,
		csctEqualPointer,
		csctMax,
		csctPointerComparatorFirst = 6
		}
	}
