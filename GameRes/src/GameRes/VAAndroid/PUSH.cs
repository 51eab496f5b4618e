/*
 * Push operand kinds numbered from 1: literal int or string, variable, or global.
 */
namespace GameRes.VAAndroid
	{
	public enum PUSH
		{
		INT = 1,
		STRING = 2,
		VARINT = 3,
		VARSTRING = 4,
		GLOBALVAR = 5
		}
	}
