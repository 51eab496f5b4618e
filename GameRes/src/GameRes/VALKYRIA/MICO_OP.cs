/*
 * Script opcode numbers with explicit values, including message window text and name.
 */
namespace GameRes.VALKYRIA
	{
	public enum MICO_OP
		{
		MSGWNDTEXT = 61950,
		MSGWNDNAME = 61951,
		MacroPriority = 62863,
		R = 61947,
		SelEXSet = 61923
		}
	}
