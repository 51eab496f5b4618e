/*
 * A FileCache subclass whose entry factory makes every cached file an AtxCacheFileInfo record.
 */
using System.IO;

namespace DalraDor
{
	namespace File
	{
		public class AtxFileCache : FileCache
		{
			public AtxFileCache(string tagName)
			{

			}


			protected override CacheFileInfo CreateCacheFileInfo(string TagName, string fileName)
			{
                return new AtxCacheFileInfo(TagName, fileName);
			}
		}
	}
}
