/*
 * Per-file record for a file cache. Each record is keyed by the lowercase file name without folder
 * or extension, and also holds a size, a loading flag and an open count. Callers pair CountUp with
 * CountDown. CountDown returns true once the count falls to zero or below and resets it to zero,
 * which tells the caller that no opens remain.
 */
using System;
using System.Threading.Tasks;
using System.IO;


namespace DalraDor
{
	namespace File
	{
		public class CacheFileInfo
		{
			public string Key { get; protected set; }
			private string FileName;
			private string TagName;

			public int Size { get; protected set; } // ファイルサイズ

			public bool IsLoading { get; protected set; } // ロード中
			protected Task LoadingTask;
			private Action LoadedCallback;

			public int OpenCount { get; protected set; } // この件数が０になった時、kickされる

			public static string FilenameToKey(string path)
			{
				// For example, "Data/Main.TXT" gives "main".
				return System.IO.Path.GetFileNameWithoutExtension(path).ToLower();
			}
			public CacheFileInfo(string tag, string path)
			{
				TagName = tag;

				FileName = path;
				Size = 0;
				IsLoading = false;
				Key = FilenameToKey(path);
			}
			protected virtual void PostLoad(byte[] data, Action callback)
			{
				IsLoading = false;

				callback?.Invoke();
			}

			public void ClearCount()
			{
				OpenCount = 0;
			}
			public void CountUp()
			{
				OpenCount++;
			}
			public bool CountDown()
			{
				int count = --OpenCount;

				if( count <= 0 )
				{
					ClearCount();
					return true;
				}

				return false;
			}
		}
	}
}
