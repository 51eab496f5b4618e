/*
 * Holds a read-only current path and the name of a folder config file.
 */
using System.IO;

namespace DalraDor
{
	namespace File
	{
		public class DevelopFolder
		{
			const string infoFileName = "config/folder.json";

			public string CurrentPath { get; private set; }
		}
	}
}
