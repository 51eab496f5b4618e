using System.IO;

namespace DalraDor.File
{
	/// <summary>
	/// A file's data, wherever it is held.
	/// </summary>
	public abstract class File
	{
		public string Filename { get; protected set; }

		public abstract Stream GetStream();
		public abstract byte[] ReadBytes();
		public abstract void Dispose();
		public abstract int GetSize();

		/// <summary>
		/// The data as text, its encoding taken from a byte order mark (UTF-8 without one); null
		/// when there is no data.
		/// </summary>
		public string ReadString()
		{
			var stream = GetStream();
			if( stream == null )
			{
				return null;
			}

			using( var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true) )
			{
				return reader.ReadToEnd();
			}
		}
	}
}
