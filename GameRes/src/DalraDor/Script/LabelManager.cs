/*
 * Builds a tree of script labels: a line starting with '#' names a label, dots split the name into
 * nested levels, and each node keeps the script file it was first seen in. EnumerateLabels loads
 * the saved label file on its first call; otherwise it scans the scripts on a background task and
 * saves the new tree. FindLabel waits for a running scan first. The saved form is a "CSLB" chunk
 * and a zlib-encoded body holding a sorted file-path table, then the tree, with files given by
 * table index.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DalraDor.File;
using DalraDor.Utility;

namespace DalraDor
{
	namespace Script
	{
		/// <summary>
		/// One node of the label tree; subLabels holds its children keyed by the next name part, so
		/// "a.b" is node b under node a.
		/// </summary>
		public class LabelInfo
		{
			public LabelInfo(string name, string path)
			{
				SceneName = name;
				FilePath = path;
				subLabels = new Dictionary<string, LabelInfo>();
			}

			public string SceneName { get; set; }
			public string FilePath { get; set; }
			public Dictionary<string, LabelInfo> subLabels { get; set; }

			/// <summary>
			/// Null or empty input gives null; otherwise {"b","c"} finds child b, then b's child c.
			/// </summary>
			public LabelInfo FindSubLabel(string[] labelNames)
			{
				if( (labelNames == null) || (labelNames.Length == 0) )
				{
					return null;
				}

                var names = new List<string>(labelNames);
				var enumerator = names.GetEnumerator();
				enumerator.MoveNext();
				return FindSubLabel(enumerator);
			}
			public LabelInfo FindSubLabel(IEnumerator<string> labelNames)
			{
				// The enumerator must already sit on a name. A miss at any depth returns null, and
				// the last matched node is returned when the names run out.
				if( subLabels.TryGetValue(labelNames.Current, out var info) )
				{
					if( labelNames.MoveNext() )
					{
						return info.FindSubLabel(labelNames);
					}
					else
					{
						return info;
					}
				}

				return null;
			}
		}

		public class LabelManager : CompilerBase
		{
			protected Dictionary<string, LabelInfo> labels = new Dictionary<string, LabelInfo>();
			protected char labelHeader = '#';
			protected char labelSplitter = '.';
			protected char[] spaces = new char[] {' ', '\t'};

			protected FileTag fileTag;

			public LabelManager(FileTag tag)
			{
				fileTag = tag;
			}
			
			private bool loadingFlag = false;
			private Task LoadingTask;
			public bool IsLoading { get { return LoadingTask != null; } }
			public bool IsOK { get; protected set; } = false;

			private System.Action loadingEndCallback;
			/// <summary>
			/// The callback runs once, after a saved-file load or a scan finishes, and is then
			/// cleared, so it has to be set again for each run.
			/// </summary>
			public void SetLoadingEndCallback(Action action = null)
			{
				loadingEndCallback = action;
			}

			public IReadOnlyDictionary<string, LabelInfo> GetLabels()
			{
				return labels;
			}

			public LabelInfo FindLabel(string label)
			{
				// Waits out a running scan so the tree is complete, then matches the dot-separated
				// parts level by level: "a.b" gives node b under a, or null if any level is
				// missing.
				LoadingWait();

				var nameList = SplitLabel(label);
                var names = nameList.GetEnumerator();
				names.MoveNext();
				if( labels.TryGetValue(names.Current, out var info) )
				{
					if( names.MoveNext() )
					{
						return info.FindSubLabel(names);
					}
					return info;
				}
				return null;
			}

			public virtual bool EnumerateLabels(List<string> fileGroup)
			{
				if( IsLoading )
				{
					return false;
				}

				return EnumerateLabels(fileGroup, labelFilePath, labelFilePath);
			}

			const string labelFilePath = "@Labels.cslb";
			const string fileHeaderChunk = "CSLB";

			/// <summary>
			/// Only the first call tries the saved file; every later call rescans the scripts.
			/// </summary>
			private bool isFirstLoad = true;
			public virtual bool EnumerateLabels(IList<string> files, string filePath, string savePath)
			{
				if (IsLoading)
				{
					return false;
				}

				// Labels and errors are reset first, so a saved file that fails to load falls
				// through to a full scan on an empty tree.
				ClearError();
				labels.Clear();

				IsOK = false;

				if (isFirstLoad)
				{
					isFirstLoad = false;

					// A good saved file finishes synchronously: the callback runs, IsOK is set,
					// and no scan starts.
					if (Load(filePath))
					{
						loadingEndCallback?.Invoke();
						loadingEndCallback = null;

						IsOK = true;

						return true;
					}
				}

				loadingFlag = true;

				// Runs on the task's thread when the scan ends. IsOK reflects whether errors were
				// recorded, clearing LoadingTask turns IsLoading false, and the new tree is saved
				// for the next first load.
				LoadingTask = EnumerateLabelsTask(files, () => {
					IsOK = !IsError;
					loadingFlag = false;
					LoadingTask = null;
					loadingEndCallback?.Invoke();
					loadingEndCallback = null;

					Save(savePath);
				});
				LoadingTask.Start();

				

				return IsError;
			}

			public void LoadingWait()
			{
				// The task clears LoadingTask when it ends, so it is read once.
				var task = LoadingTask;
				if( task != null )
				{
					task.Wait();
				}
			}

			private Task EnumerateLabelsTask(IList<string> files, System.Action callback)
			{
				return new Task(() => {
					foreach(var filePath in files)
					{
						// Files rejected here add no labels, and neither do files whose ReadString
						// result is null.
						if( CheckScriptPath(filePath) )
						{
							// A script that cannot be read is reported, and the scan goes on.
							byte[] bytes;
							try { bytes = System.IO.File.ReadAllBytes(filePath); }
							catch( Exception e ) { AddError(e.Message); continue; }
							var fileMem = new FileMem(filePath, bytes);
							var data = fileMem.ReadString();
							if( data != null )
							{
								var textFile = new TextFile(filePath, data);

								EnumerateLabels(textFile, filePath);
							}
						}
					}

					callback();
				});
			}

			public virtual void EnumerateLabels(TextFile textFile, string filePath)
			{
				// Rewinds and checks every line; a line "#include" yields the name "include",
				// which is not recorded.
				textFile.Seek(0);
				for(;;)
				{
					if( !textFile.GetLine(out string text) ) { break; }

					var label = CheckLabel(text);
					if( (label != null) && (label != "include") )
					{
						AddLabel(label, filePath);
					}

					textFile.StepLine(1);
				}
			}

			protected virtual void AddLabel(string label, string filePath)
			{
                // Creates missing nodes level by level. "a.b.c" from file f adds a, a.b and a.b.c
                // as needed, each new node tagged with f, while existing nodes keep their first
                // file.
                var names = SplitLabel(label);

				var labelList = labels;
				for(int i = 0; i < names.Count; i++)
				{
					var name = names[i];

					LabelInfo info;
					if( !(labelList.TryGetValue(name, out info)) )
					{
						info = new LabelInfo(name, filePath);
						labelList[name] = info;
					}

					labelList = info.subLabels;
				}
			}

			public virtual bool CheckScriptPath(string filePath)
			{
				var fileName = Path.GetFileName(filePath);

				// Paths with no file name, or with a name starting with '&' such as
				// "scripts/&common.txt", are not scanned.
				if( !string.IsNullOrEmpty(fileName) && (fileName[0] != '&') )
				{
					return true;
				}

				return false;
			}

			public virtual string CheckLabel(string str)
			{
				if( !string.IsNullOrEmpty(str) )
				{
					if( str[0] == labelHeader )
					{
						// コメントやスペースで切り捨てていく対抗
						int c = str.IndexOf("//");
						// The name ends at the earliest "//", space or tab: "#main.start // entry"
						// gives "main.start", and "#main" gives "main".
						int s = str.IndexOfAny(spaces);

						if( (c >= 0) || (s >= 0) )
						{
							c = (c >= 0)? c : str.Length;
							s = (s >= 0)? s : str.Length;

							int p = Math.Min(c, s);
							
							str = str.Substring(1, p-1);
						}
						else
						{
							str = str.Substring(1);
						}

						return str;
					}
				}

				return null;
			}

			public virtual List<string> SplitLabel(string label)
			{
                return new List<string>(label.Split(labelSplitter));
			}


            public bool IsLoadOK { get; protected set; } = false;

			// バイナリ版ラベルLoad/Save仕様

			public bool Load(string filePath)
			{
				// No saved label file yet, as on a first run: not loaded.
				if( !System.IO.File.Exists(filePath) )
				{
					return false;
				}

				var data = System.IO.File.ReadAllBytes(filePath);
				return Load(data);
			}

			public bool Save(string path)
			{
				var buffer = new BinaryBuffer();

				if( BinaryPack(buffer) )
				{
					if( buffer.Save(path) )
					{
						return true;
					}
				}

				return false;
			}

			public bool Load(byte[] data)
			{
				var buffer = new BinaryBuffer(data);
				IsLoadOK = Load(buffer);

				return IsLoadOK;
			}

			private bool Load(BinaryBuffer buffer)
			{
				// An exception while unpacking counts as a failed load, so the byte-array Load
				// sets IsLoadOK false instead of throwing.
				try
				{
					if( !BinaryUnpack(buffer) ) { return false; }
				}
				catch
				{
					return false;
				}

				return true;
			}

			

			// 仮想関数
			protected virtual bool BinaryPack(BinaryBuffer fileBuffer)
			{
				// The tree is written into its own buffer first, then appended after the "CSLB"
				// chunk as one zlib-compressed block.
				var buffer = new BinaryBuffer();
				if( !BinaryStore(buffer) ) { return false; }

				fileBuffer.WriteChunk(fileHeaderChunk);
				fileBuffer.WriteEncode(buffer, BinaryBuffer.CompressionType.zlib);

				return true;
			}
			protected virtual bool BinaryUnpack(BinaryBuffer fileBuffer)
			{
				if( !fileBuffer.CheckChunk(fileHeaderChunk) ) { return false; }

				return fileBuffer.ReadDecode() && BinaryLoad(fileBuffer);
			}

			// 圧縮の前に呼ばれる
			SortedDictionary<string, int> fileIndexedDic;
			public virtual bool BinaryStore(BinaryBuffer buffer)
			{
				// Collects each distinct file path in the tree and numbers the paths in sorted
				// order, so b.txt and a.txt become a.txt=0 and b.txt=1. The count and paths are
				// written before the tree that refers to them by number.
				fileIndexedDic = new SortedDictionary<string, int>();
				EnumerateFiles(labels);

				buffer.WriteLength(fileIndexedDic.Count);

				int i = 0;
				// Keys are copied to an array because the loop writes values back into the same
				// dictionary while walking it.
				foreach(var key in fileIndexedDic.Keys.ToArray())
				{
					fileIndexedDic[key] = i++;

					buffer.Write(key);
				}

				return BinaryStore(buffer, labels);
			}
			private void EnumerateFiles(Dictionary<string, LabelInfo> labelList)
			{
				foreach( var labelSet in labelList )
				{
					var info = labelSet.Value;
					var path = info.FilePath;

					// Only the set of keys matters here; the real numbers are assigned afterwards
					// in BinaryStore.
					fileIndexedDic[path] = 0;

					EnumerateFiles(info.subLabels);
				}
			}
			
	

			/// <summary>
			/// Each level is written as a count, then name, file number and children for each
			/// label, depth first.
			/// </summary>
			private bool BinaryStore(BinaryBuffer buffer, Dictionary<string, LabelInfo> labelList)
			{
				int length = labelList.Count;
				buffer.WriteLength(length);

				foreach( var labelSet in labelList )
				{
					var name = labelSet.Key;
					var info = labelSet.Value;
					var path = info.FilePath;

					buffer.Write(name);
					var id = fileIndexedDic[path];
					buffer.WriteLength(id);

					BinaryStore(buffer, info.subLabels);
				}

				return true;
			}



			
			string[] fileList;
			public virtual bool BinaryLoad(BinaryBuffer buffer)
			{
				labels.Clear();

				// Paths were saved in sorted order, so taking the sorted keys rebuilds the same
				// numbering for fileList.
				fileIndexedDic = new SortedDictionary<string, int>();
				int length = buffer.ReadLength();
				for(int i = 0; i < length; i++)
				{
					var path = buffer.ReadString();
					fileIndexedDic[path] = i;
				}
				fileList = fileIndexedDic.Keys.ToArray();

				return BinaryLoad(buffer, labels);
			}

			private bool BinaryLoad(BinaryBuffer buffer, Dictionary<string, LabelInfo> labelList)
			{
                int length = buffer.ReadLength();
				for(int i = 0; i < length; i++)
				{
					var name = buffer.ReadString();
					var fileIndex = buffer.ReadLength();
					// An out-of-range file number stops this level with false.
					if( (fileIndex < 0) || (fileIndex >= fileList.Length) )
					{
						return false;
					}

					var path = fileList[fileIndex];

					var info = new LabelInfo(name, path);
					labelList[name] = info;

					BinaryLoad(buffer, info.subLabels);
				}

				return true;
			}
		}
	}
}
