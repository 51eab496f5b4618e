/*
 * Storage contract for archive updates: temporary output or copies, a direct-update stream,
 * converting the temporary stream to the final one, and disposal.
 */
using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
	{
	public interface IArchiveStorage
		{
		// Properties
		FileUpdateMode UpdateMode { get; }

		// Methods
		Stream ConvertTemporaryToFinal();

		void Dispose();

		Stream GetTemporaryOutput();

		Stream MakeTemporaryCopy(Stream stream);

		Stream OpenForDirectUpdate(Stream stream);
		}
	}
