/*
 * Wraps a SharpZipLib ZipEntry and copies its name, sizes and offset into fields. The constructor
 * always sets IsPacked to true, whatever compression the entry uses.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using GameRes.Silky;
using GameRes.Utility;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;

using Directory=System.IO.Directory;
using File=System.IO.File;
using Path=System.IO.Path;


namespace GameRes.PkWare
{
    internal class PKZIP 
    {
        public readonly ZipEntry    NativeEntry;
        public          string  fileName;
        public          bool IsPacked;
        uint    Size;
        public uint UnpackedSize;
        long    Offset;
        public PKZIP (ZipEntry entry)
        {
            NativeEntry    = entry;
            fileName    = entry.Name;
            IsPacked    = true;
            // Sizes above 0xFFFFFFFF are clamped before the cast, so they cannot wrap around.
            Size        = (uint)Math.Min (entry.CompressedSize, 0xffffffffU);
            UnpackedSize = (uint)Math.Min (entry.Size, 0xffffffffU);
            Offset = entry.Offset;
        }
    }
}
