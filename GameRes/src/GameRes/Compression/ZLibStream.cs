/*
 * Wraps SharpZipLib's inflater or deflater around a stream as a forward-only Stream. The mode
 * picks which one the constructor builds, and reads, writes, flushes and disposal go straight to
 * it, while seeking, length and position throw NotSupportedException.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace GameRes.Compression
	{
	/// <summary>
	/// zlib data (2-byte header, deflate, Adler-32) read from or written to a stream; SharpZipLib
	/// does the work.
	/// </summary>
	public class ZLibStream : Stream
		{
		private readonly Stream baseStream;

		/// <summary>
		/// With leaveOpen false the wrapper owns the inner stream and closes it on disposal; true
		/// leaves it open for the caller.
		/// </summary>
		public ZLibStream(Stream stream, CompressionMode mode, bool leaveOpen = false)
			{
			if (mode == CompressionMode.Decompress)
				baseStream = new InflaterInputStream(stream) { IsStreamOwner = !leaveOpen };
			else
				baseStream = new DeflaterOutputStream(stream) { IsStreamOwner = !leaveOpen };
			}

		public override bool CanRead { get { return baseStream.CanRead; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return baseStream.CanWrite; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position
			{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
			}

		public override int Read(byte[] buffer, int offset, int count)
			{
			return baseStream.Read(buffer, offset, count);
			}

		public override void Write(byte[] buffer, int offset, int count)
			{
			baseStream.Write(buffer, offset, count);
			}

		public override void Flush()
			{
			baseStream.Flush();
			}

		public override long Seek(long offset, SeekOrigin origin)
			{
			throw new NotSupportedException();
			}

		public override void SetLength(long value)
			{
			throw new NotSupportedException();
			}

		/// <summary>
		/// When compressing, disposing the deflater is what finishes the compressed data, so the
		/// output is incomplete until this runs.
		/// </summary>
		protected override void Dispose(bool disposing)
			{
			if (disposing)
				baseStream.Dispose();
			base.Dispose(disposing);
			}
		}
	}
