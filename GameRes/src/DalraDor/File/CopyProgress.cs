/*
 * Tracks a batch copy between a source and a destination directory, with an entry list, collected
 * errors and byte totals. StartCopy resets the counters and opens a pass. NextInfo then hands out
 * entries in list order, filling in each one's path relative to the source directory, and returns
 * null after the last entry to close the pass.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Directory = System.IO.Directory;

namespace DalraDor
{
	namespace File
	{
		public class CopyProgress
		{
			public string DestinationDirectory { get; private set; }
			public string SourceDirectory { get; private set; }

			public bool IsEnableDirectory { get { return (DestinationDirectory != null) && (SourceDirectory != null); } }

			private List<CopyFileInfo> CopyFiles = new List<CopyFileInfo>();
			private Dictionary<string, bool> ExistFiles = new Dictionary<string, bool>();

			public List<string> Errors { get; private set; } = new List<string>();

			public long TotalFileSize { get; private set; }		// コピー対象全体のサイズ
			public long CopyFileSize { get; private set; }      // ここまでにコピーしたサイズ

			public int Count { get { return CopyFiles.Count; } }
			public int RemainCount { get; private set; }

			public bool IsInProgress { get; private set; }

			public string LastError { get; private set; }

			private void ClearError()
			{
				Errors.Clear();
				LastError = null;
			}
			/// <summary>
			/// Called with no message, it adds nothing to Errors but sets LastError to null, which
			/// is how StartCopy reacts when a pass is already running.
			/// </summary>
			private void AddError(string msg = null)
			{
				if( msg != null )
				{
					Errors.Add(msg);
				}
				LastError = msg;
			}

			public void Clear()
			{
				CopyFiles.Clear();
				ExistFiles.Clear();

				ClearError();

				TotalFileSize = 0;
			}

			public bool StartCopy()
			{
				if( IsInProgress )
				{
					AddError();
					return false;
				}

				if( CopyFiles.Count == 0 )
				{
					return false;
				}

				ClearError();

				currentIndex = -1;
				CopyFileSize = 0;
				RemainCount  = CopyFiles.Count;

				IsInProgress = true;

				return true;
			}
			private int currentIndex = -1;
			private CopyFileInfo currentInfo;
			public CopyFileInfo NextInfo()
			{
				if( !IsInProgress ) { return null; }

				// currentIndex starts at -1, so the first call yields entry 0 and the call after
				// the last entry clears IsInProgress.
				if( ++currentIndex >= CopyFiles.Count )
				{
					IsInProgress = false;

					return null;
				}
				else
				{
					currentInfo = CopyFiles[currentIndex];

					var relativePath = GetRelativePath(currentInfo.FilePath);
					currentInfo.SetRelativePath(relativePath);

					return currentInfo;
				}
			}

			private void NormalizePath(ref string path, bool isDir = false)
			{
				if( !string.IsNullOrEmpty(path) )
				{
					path = path.Replace('\\', '/');
					if( isDir )
					{
						// A directory gets a trailing slash, so "C:\src" becomes "C:/src/" and
						// cutting it off a file path leaves no leading slash.
						if( path[path.Length - 1] != '/' )
						{
							path = path + "/";
						}
					}
				}
			}
			private string GetRelativePath(string path)
			{
				// Expects path to start with SourceDirectory: "C:/src/a/b.txt" under "C:/src/"
				// gives "a/b.txt".
				return path.Substring(SourceDirectory.Length);
			}

			private bool CreateDirectory(string relativePath)
			{
				var path = DestinationDirectory + relativePath;
				try
				{
					Directory.CreateDirectory(path);
				}
				catch
				{
					AddError(relativePath + " : ディレクトリが作成できませんでした");
					return false;
				}

				return true;
			}
		}
	}
}
