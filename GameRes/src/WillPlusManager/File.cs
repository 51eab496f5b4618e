/*
 * Archive entry record: length, offset, a UCString-attributed name, and an Ignore-attributed
 * content stream.
 */
using System.IO;

namespace WillPlusManager
	{
	public struct File
		{
		// Variables
		public uint Length;

		public uint Offset;

		[AdvancedBinary.UCString]
		public string FileName;

		[AdvancedBinary.Ignore]
		public Stream Content;
		}
	}
