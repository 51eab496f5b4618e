/*
 * Variable type codes: the first seven form the base set, ending at csvtMax 7. Extended types
 * restart at 7 with csvtInteger64. csvtBuffer reuses csvtExTypeMax's 22, and csvtInvalid is -1.
 */
namespace GameRes.EntisGLS
	{
	internal enum CSVariableType
		{
		csvtObject,
		csvtReference,
		csvtArray,
		csvtHash,
		csvtInteger,
		csvtReal,
		csvtString,
		csvtMax,
		csvtInteger64 = 7,
		csvtPointer,
		csvtClassObject,
		csvtBoolean,
		csvtInt8,
		csvtUint8,
		csvtInt16,
		csvtUint16,
		csvtInt32,
		csvtUint32,
		csvtArrayDimension,
		csvtHashContainer,
		csvtReal32,
		csvtReal64,
		csvtPointerReference,
		csvtExTypeMax,
		csvtBuffer = 22,
		csvtFunction,
		csvtValidMax,
		csvtInvalid = -1
		}
	}
