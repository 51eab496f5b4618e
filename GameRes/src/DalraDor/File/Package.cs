/*
 * Declares the abstract interface for a package archive. Subclasses open it from a path with an
 * optional password and answer file, existence, listing and timestamp queries, either by full name
 * or by directory plus file name. The ref overloads call the abstract listing methods and merge
 * the results into a caller-supplied set, so several packages can fill one set without duplicates.
 */
using System.Collections.Generic;

namespace DalraDor.File
{
	public abstract class Package
	{
		public string packageName { get; protected set; } = "";
		public int Version { get; protected set; }
		public abstract bool OpenPackage(string path, string password = null);
		public abstract File GetFile(string name, bool searchChild = true);
		public abstract File GetFile(string dir, string filename, bool searchChild = true);
		public abstract bool IsExist(string name, bool searchChild = true);
		public abstract bool IsExist(string dir, string file, bool searchChild = true);
		public abstract HashSet<string> GetFileList(string dir, bool searchChild);
		public void GetFileList(string dir, ref HashSet<string> list, bool searchChild)
		{
			var result = GetFileList(dir, searchChild);
			list.UnionWith(result);
		}
		public abstract HashSet<string> GetDirectoryList(string dir, bool searchChild);
		public void GetDirectoryList(string dir, ref HashSet<string> list, bool searchChild)
		{
			var result = GetDirectoryList(dir, searchChild);
			list.UnionWith(result);
		}
		public abstract System.DateTime GetFileTime(string name, bool searchChild = true);
		public abstract System.DateTime GetFileTime(string dir, string filename, bool searchChild = true);
	}
}
