/*
 * Keeps a size-bounded cache of file entries, indexed by key in Files and ordered by recency in
 * CacheOrder with the most recent at the front. Close finds an entry by name and calls CountDown
 * on it. Eviction works from the tail and drops only entries that are neither loading nor open,
 * removing each from both collections and subtracting its Size.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace DalraDor.File
{
	public class FileCache
	{
		private FileTag FileTag;
		public string TagName { get; protected set; }
		/// <summary>
		/// Default is 100 * 1024 * 1024 = 104,857,600 bytes.
		/// </summary>
		public int CacheLimit { get; protected set; } = 100 * 1024 * 1024;
		public int CacheSize { get; protected set; }
		private Dictionary<string, CacheFileInfo> Files = new Dictionary<string, CacheFileInfo>();
		private LinkedList<CacheFileInfo> CacheOrder = new LinkedList<CacheFileInfo>();
		protected virtual CacheFileInfo CreateCacheFileInfo(string TagName, string fileName)
		{
			return new CacheFileInfo(TagName, fileName);
		}
		public void Close(string fileName)
		{
			var info = Find(fileName);
			if (info != null)
			{
				info.CountDown();
			}
		}
		private CacheFileInfo Find(string path)
		{
			// Entries are keyed as CacheFileInfo.Key: the lower-cased name without folder and
			// extension.
			path = CacheFileInfo.FilenameToKey(path);
			return Files.TryGetValue(path, out var val) ? val : null;
		}
		private void ToFirst(CacheFileInfo info)
		{
			CacheOrder.Remove(info);
			CacheOrder.AddFirst(info);
		}
		private void AdjustmentCacheSize()
		{
			// Stops once under the limit, or when every remaining entry is open or loading, so
			// CacheSize can stay above CacheLimit.
			while (CacheSize > CacheLimit)
			{
				// 从链表的尾部开始尝试释放未打开的文件
				bool dropped = DropCache();
				// 如果无法再释放缓存，则退出
				if (!dropped)
				{
					break;
				}
			}
		}
		private bool DropCache()
		{
			// 从链表尾部向前搜索
			for (var node = CacheOrder.Last; node != null; node = node.Previous)
			{
				// Removing the node inside the loop works only because the method returns straight
				// after.
				var info = node.Value;

				// 如果文件未打开且未正在加载
				if (!info.IsLoading && info.OpenCount == 0)
				{
					// 减少缓存大小
					CacheSize -= info.Size;

					// 从链表中移除节点
					CacheOrder.Remove(node);

					// 从字典中移除文件
					Files.Remove(info.Key);

					// 成功释放缓存
					return true;
				}
			}

			// 如果未找到可以释放的文件，则返回 false
			return false;
		}
	}
}
