/*
 * Three string encoding styles that a binary string field can use.
 */
namespace AdvancedBinary
	{
	public enum StringStyle
		{
		CString,
		UCString,
		PString
		}
	}
