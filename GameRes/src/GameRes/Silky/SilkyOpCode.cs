/*
 * Script opcode values for jumps, messages, selections and string handling, listed out of numeric
 * order.
 */
namespace GameRes.Silky
	{
	public enum SilkyOpCode
		{
		Skip = 50,
		JUMP = 20,
		MSG_OFSETTER = 21,
		MESSAGE = 25,
		u3 = 22,
		STR_CRYPT = 10,
		u2 = 27,
		Select = 26,
		STR_UNCRYPT = 11,
		STR_RAW = 51,
		TO_NEW_STRING = 28,
		u1 = 54
		}
	}
