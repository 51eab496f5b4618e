/*
 * Named sections of a compiled image, numbered 0 to 20 in order; @global escapes the keyword.
 */
namespace GameRes.EntisGLS
	{
	public enum Section
		{
		header,
		image,
		imgglobl,
		imgconst,
		imgshare,
		classinf,
		function,
		initnfnc,
		funcinfo,
		symblinf,
		@global,
		data,
		conststr,
		linkinf,
		linkex64,
		reffunc,
		refcode,
		refclass,
		impnativ,
		nativfnc,
		nakedfnc
		}
	}
