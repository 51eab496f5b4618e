/*
 * One copy entry's paths, file details, size and flags; only the relative path is settable from
 * outside, by CopyProgress.NextInfo.
 */
using System.IO;

namespace DalraDor
{
	namespace File
	{
		public class CopyFileInfo
		{
			public string FilePath { get; private set; }
			public string RelativePath { get; private set; }
			public FileInfo Info { get; private set; }
			public long FileSize { get; private set; }
			public bool IsExist { get; private set; }
			public bool IsDirectory { get; private set; }

			public CopyFileInfo()
			{
				
			}

			public void SetRelativePath(string path)
			{
				RelativePath = path;
			}
		}
	}
}
