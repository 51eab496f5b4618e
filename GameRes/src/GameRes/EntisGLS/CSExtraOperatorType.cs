/*
 * Extra binary operators for array dimensions, hash containers and reference moves; csxotMax
 * counts them.
 */
namespace GameRes.EntisGLS
	{
	internal enum CSExtraOperatorType
		{
		csxotArrayDim,
		csxotHashContainer,
		csxotMoveReference,
		csxotMax
		}
	}
