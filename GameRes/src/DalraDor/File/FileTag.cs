/*
 * Declares the tag-name constants and a flags enum, and provides FindFolder, which lists matching
 * files on disk. FindFolder.Find resets Paths on every call and splits the path into folder and
 * name. It adds Extension when the name has none, or matches every file when the path names only a
 * folder, then enumerates the matches.
 */
using System.Collections.Generic;
using System.IO;

namespace DalraDor.File
{
	public class FileTag
	{
		public const string Image = "IMAGE";
		public const string Scene = "SCENE";
		public const string Config = "CONFIG";
		public const string Sound = "SOUND";
		public const string SoundTag = "SOUNDTAG";
		public const string Movie = "MOVIE";
		public const string FeScript = "FESCRIPT";
		public const string WipeMask = "WIPE";
		public const string ParticleTex = "PARTICLETEX";
		public const string EmotionTable = "EMOTIONTABLE";
		public const string Table = "TABLE";
		public const string Python = "PYTHON";
		public const string CSharp = "CSHARP";
		public const string Effekseer = "EFFEKSEER";
		public const string EfkTexture = "EFKTEX";
		public const string EfkSE = "EFKSE";
		public const string EfkModel = "EFKMODEL";
		public const string SoundScript = "SOUNDSCRIPT";
		public string TagName { get; private set; }
		public string PrefixName { get; private set; }

		public FileTag()
		{
		}

		/// <summary>
		/// Values are powers of two so they can be combined, e.g. ChildFolder | DontSort = 5.
		/// </summary>
		[System.Flags]
		public enum Search
		{
			ChildFolder = 1,
			Directory = 2,
			DontSort = 4
		}

		private Search currentSearchState;
		private List<string> fileList;
	}

	public class FindFolder
	{
		private List<string> paths;
		public IReadOnlyList<string> Paths => paths;
		public string FolderPath { get; private set; }
		public string FilePath { get; private set; }
		public string Extension { get; private set; }
		public int Find(string path)
		{
			// Reset first so that a null or empty path returns 0 with an empty Paths rather than
			// the previous result.
			paths = new List<string>();
			if (string.IsNullOrEmpty(path))
			{
				return 0;
			}

			// For "data/a.png" this gives "data" and "a.png"; a path ending in a separator yields
			// an empty file name, which the else branch handles.
			FolderPath = Path.GetDirectoryName(path);
			FilePath   = Path.GetFileName(path);

			if (!string.IsNullOrEmpty(FilePath))
			{
				if (string.IsNullOrEmpty(Path.GetExtension(FilePath)))
				{
					FilePath = AddExtension(FilePath);
					path     = Path.Combine(FolderPath, FilePath);
				}
			}
			else
			{
				// A folder-only path matches everything, e.g. "*.png" when Extension is "png",
				// otherwise "*".
				FilePath = AddExtension("*");
				path     = Path.Combine(FolderPath, FilePath);
			}

			// EnumerateFiles treats FilePath as a wildcard pattern and searches only the top
			// folder; a missing folder leaves Paths empty.
			if (Directory.Exists(FolderPath))
			{
				// 搜索文件并合并到 paths 列表中
				paths.AddRange(Directory.EnumerateFiles(FolderPath, FilePath));
			}

			return paths.Count;
		}

		private string AddExtension(string fileName)
		{
			// e.g. "bg01" with Extension "png" becomes "bg01.png".
			return string.IsNullOrEmpty(Extension) ? fileName : fileName + "." + Extension;
		}
	}
}
