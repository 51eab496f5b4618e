/*
 * Extra unary operator kinds; csxuotMax equals 11, the number of operators listed before it.
 */
namespace GameRes.EntisGLS
	{
	internal enum CSExtraUniOperatorType
		{
		csxuotDeselect,
		csxuotBoolean,
		csxuotSizeOf,
		csxuotTypeOf,
		csxuotStaticCast,
		csxuotDynamicCast,
		csxuotDuplicate,
		csxuotDelete,
		csxuotDeleteArray,
		csxuotLoadAddress,
		csxuotRefAddress,
		csxuotMax
		}
	}
