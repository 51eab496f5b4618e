/*
 * Callback taking a stream, a reader flag and the struct instance, returning an object.
 */
using System.IO;

namespace AdvancedBinary
	{
	public delegate object FieldInvoke(Stream Stream, bool FromReader, object StructInstance);
	}
