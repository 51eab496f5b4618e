/*
 * Extends CacheFileInfo, passing its tag and path unchanged to the base constructor.
 */
using System.IO;

namespace DalraDor.File
{
    public class AtxCacheFileInfo : CacheFileInfo
    {
        private bool IsExpandAtx;

        public AtxCacheFileInfo(string tag, string path) : base(tag, path)
        {
        }
    }
}
