/*
 * Converts a BMP into an .akb file beside it, and offers static helpers that move images between
 * System.Drawing objects, byte arrays and files. The constructor parses the BMP headers with
 * ReadBMPInfo and takes every byte from bfOffBits onward as pixel data, 3 bytes per pixel. It then
 * writes a 32-byte header followed by an LZSS-compressed body. Before compression, AdjustImage
 * flips the rows to top-down and strips their padding, EncodeDelta delta-codes them, and
 * MovePixels flips them back to bottom-up. The image helpers share no state with the conversion.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Imaging;
using GameRes.Silky;

namespace GameRes.Silky
{
    class ArcAKB
    {
        /// <summary>
        /// Re-encodes the image in its own RawFormat into a byte array. Only JPEG, PNG, BMP, GIF
        /// and icon formats are saved; for any other format nothing is written to the stream and an
        /// empty array is returned.
        /// </summary>
        public static byte[] ImageToBytes(Image image)
        {
            ImageFormat format = image.RawFormat;
            using (MemoryStream ms = new MemoryStream())
            {
                if (format.Equals(ImageFormat.Jpeg))
                {
                    image.Save(ms, ImageFormat.Jpeg);
                }
                else if (format.Equals(ImageFormat.Png))
                {
                    image.Save(ms, ImageFormat.Png);
                }
                else if (format.Equals(ImageFormat.Bmp))
                {
                    image.Save(ms, ImageFormat.Bmp);
                }
                else if (format.Equals(ImageFormat.Gif))
                {
                    image.Save(ms, ImageFormat.Gif);
                }
                else if (format.Equals(ImageFormat.Icon))
                {
                    image.Save(ms, ImageFormat.Icon);
                }
                byte[] buffer = new byte[ms.Length];
                //Image.Save()会改变MemoryStream的Position，需要重新Seek到Begin
                ms.Seek(0, SeekOrigin.Begin);
                ms.Read(buffer, 0, buffer.Length);
                return buffer;
            }
        }

        /// <summary>
        /// The MemoryStream is not disposed here because GDI+ requires the stream behind an Image
        /// from FromStream to stay open for the image's lifetime, so disposing it would break later
        /// use of the returned image.
        /// </summary>
        public static Image BytesToImage(byte[] buffer)
        {
            MemoryStream ms = new MemoryStream(buffer);
            Image image = Image.FromStream(ms);
            return image;
        }

        /// <summary>
        /// Writes buffer unchanged to fileName plus an extension chosen from the decoded format,
        /// e.g. "out/a" with PNG data becomes "out/a.png", and returns that path. The image is
        /// decoded only to detect the format and is disposed before writing. An unrecognized format
        /// gets no extension, and bytes GDI+ cannot decode throw before anything is written.
        /// </summary>
        public static string CreateImageFromBytes(string fileName, byte[] buffer)
        {
            string file = fileName;
            Image image = BytesToImage(buffer);
            ImageFormat format = image.RawFormat;
            if (format.Equals(ImageFormat.Jpeg))
            {
                file += ".jpeg";
            }
            else if (format.Equals(ImageFormat.Png))
            {
                file += ".png";
            }
            else if (format.Equals(ImageFormat.Bmp))
            {
                file += ".bmp";
            }
            else if (format.Equals(ImageFormat.Gif))
            {
                file += ".gif";
            }
            else if (format.Equals(ImageFormat.Icon))
            {
                file += ".icon";
            }
            image.Dispose();
            FileInfo fi = new FileInfo(file);
            // Creates the parent folder if needed, so a fresh output path does not make
            // WriteAllBytes fail.
            Directory.CreateDirectory(fi.Directory.FullName);
            File.WriteAllBytes(file, buffer);
            return file;
        }

        /// <summary>
        /// Reads the 14-byte file header and the 40-byte info header field by field in
        /// little-endian order, leaving the reader right after them. It throws unless the type is
        /// "BM" (0x4D42 read little-endian) and the compression is BI_RGB. The layout is fixed, so
        /// a larger info header is not skipped here; the caller seeks to bfOffBits instead.
        /// </summary>
        public static BMPInfo ReadBMPInfo(BinaryReader reader)
        {
            BMPInfo bmpInfo = new BMPInfo();
            bmpInfo.header.bfType = reader.ReadUInt16();
            if (bmpInfo.header.bfType != 0x4D42)
            {
                throw new Exception("不支持的文件格式!");
            }
            bmpInfo.header.bfSize = reader.ReadInt32();
            bmpInfo.header.bfReserved1 = reader.ReadUInt16();
            bmpInfo.header.bfReserved2 = reader.ReadUInt16();
            bmpInfo.header.bfOffBits = reader.ReadInt32();

            bmpInfo.infoHeader.biSize = reader.ReadInt32();
            bmpInfo.infoHeader.biWidth = reader.ReadInt32();
            bmpInfo.infoHeader.biHeight = reader.ReadInt32();
            bmpInfo.infoHeader.biPlanes = reader.ReadUInt16();
            bmpInfo.infoHeader.biBitCount = reader.ReadUInt16();
            bmpInfo.infoHeader.biCompression = reader.ReadInt32();
            if (bmpInfo.infoHeader.biCompression != (int)CompressionType.BI_RGB)
            {
                throw new Exception("不支持压缩格式!");
            }
            bmpInfo.infoHeader.biSizeImage = reader.ReadInt32();
            bmpInfo.infoHeader.biXPelsPerMeter = reader.ReadInt32();
            bmpInfo.infoHeader.biYPelsPerMeter = reader.ReadInt32();
            bmpInfo.infoHeader.biClrUsed = reader.ReadInt32();
            bmpInfo.infoHeader.biClrImportant = reader.ReadInt32();
            return bmpInfo;
        }
        /// <summary>
        /// Delta-codes pixels in place with wrapping byte subtraction, reading from a clone so
        /// every difference is taken between original values. In the first row, each byte from
        /// pixelSize onward loses the same channel of the pixel to its left, because prev_row runs
        /// at i - pixelSize. Every later byte loses the byte one stride earlier, the same channel
        /// in the previous row. E.g. first-row bytes 10,20,30,12,22,33 become 10,20,30,2,2,3.
        /// </summary>
        private void EncodeDelta(int pixelSize, byte[] pixels, int stride)
        {
            int prev_row = 0;
            var tmp = (byte[])pixels.Clone();

            for (int i = pixelSize; i < stride; ++i)
            {
                pixels[i] -= tmp[prev_row++];
            }
            prev_row = 0;
            for (int i = stride; i < pixels.Length; ++i)
            {
                pixels[i] -= tmp[prev_row++];
            }
        }

        /// <summary>
        /// Inverse of EncodeDelta. It must run front to back in place, since each byte adds a
        /// neighbour that is already restored.
        /// </summary>
        private void RestoreDelta(int pixelSize, byte[] pixels, int stride)
        {
            // prev_row trails i by pixelSize in the first loop and by stride in the second, the
            // same offsets EncodeDelta subtracts.
            int prev_row = 0;
            for (int i = pixelSize; i < stride; ++i)
            {
                pixels[i] += pixels[prev_row++];
            }
            prev_row = 0;
            for (int i = stride; i < pixels.Length; ++i)
            {
                pixels[i] += pixels[prev_row++];
            }
        }

        /// <summary>
        /// Returns a copy with the order of its inner_stride-sized rows reversed, reading from the
        /// last full row back to the first. When the length is an exact multiple of inner_stride,
        /// as AdjustImage produces, every byte is moved; e.g. rows A,B,C become C,B,A.
        /// </summary>
        private byte[] MovePixels(byte[] pixels, int inner_stride)
        {
            var tmp = new byte[pixels.Length];
            int p = 0;
            for (int src = pixels.Length - inner_stride; src >= 0; src -= inner_stride)
            {
                Buffer.BlockCopy(pixels, src, tmp, p, inner_stride);
                p += inner_stride;
            }
            return tmp;
        }

        /// <summary>
        /// Reverses row order for height rows only, and drops the BMP's padding, which fills each
        /// row to a multiple of four bytes.
        /// </summary>
        private byte[] AdjustImage(byte[] pixels, int inner_stride, int height)
        {
            var tmp = new byte[inner_stride * height];
            // Rounds up to a multiple of four, e.g. width 641 gives inner_stride 1923 and
            // bmp_stride 1924.
            int bmp_stride = (inner_stride + 3) & ~3;
            int p = 0;
            for (int src = height - 1; src >= 0; --src)
            {
                Buffer.BlockCopy(pixels, src * bmp_stride, tmp, p, inner_stride);
                p += inner_stride;
            }
            return tmp;
        }

        /// <summary>
        /// Writes &lt;name&gt;.akb next to filePath, replacing any existing file of that name. A
        /// BMP that ReadBMPInfo rejects throws before the output file is opened.
        /// </summary>
        public ArcAKB(string filePath)
        {
            BMPInfo info;
            byte[] buffer, body;
            int actualLength = 0;

            var pixels = default(byte[]);
            using (var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(filePath))))
            {
                info = ReadBMPInfo(reader);
                // Everything from bfOffBits to the end of the file is taken as pixel data,
                // including row padding and any trailing bytes.
                int length = (int)(reader.BaseStream.Length - info.header.bfOffBits);
                reader.BaseStream.Position = info.header.bfOffBits;
                pixels = reader.ReadBytes(length);
            }
            string folder = Path.GetDirectoryName(filePath);
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string file = Path.Combine(folder, fileName + ".akb");
            // The header is 32 bytes: the signature, 16-bit width and height at offsets 4 and 6,
            // the flag at 8, three zero ints from 0x0C to 0x17, and the full 32-bit width and
            // height at 0x18 and 0x1C; the compressed body starts at 0x20.
            using (var writer = new BinaryWriter(new FileStream(file, FileMode.Create)))
            {
                uint signature = 0x20424B41;
                writer.Write(signature);
                writer.Flush();
                // The cast keeps only the low 16 bits, so the ushort fields wrap for values above
                // 65535, while the int fields written later keep the full values.
                ushort width = (ushort)info.infoHeader.biWidth;
                writer.Write(width);
                writer.Flush();
                ushort height = (ushort)info.infoHeader.biHeight;
                writer.Write(height);
                writer.Flush();
                uint flag = 0x400000FF;
                writer.Write(flag);
                writer.Flush();
                int unpackedSize = 0;
                int field_14 = 0;
                int field_18 = 0;
                writer.Write(unpackedSize);
                writer.Flush();
                writer.Write(field_14);
                writer.Flush();
                writer.Write(field_18);
                writer.Flush();
                writer.Write(info.infoHeader.biWidth);
                writer.Flush();
                writer.Write(info.infoHeader.biHeight);
                writer.Flush();
                int pixelSize = 3;//bgr byte[0:3]
                // 3 bytes per pixel, rows without padding, e.g. width 640 gives 1920 bytes per row.
                int inner_stride = info.infoHeader.biWidth * pixelSize;
                // height is unsigned, so only a zero height skips the flip. BMP rows are stored
                // bottom-up, so flipping first makes the delta's row above the visual row above.
                // MovePixels flips them back afterwards.
                if (height > 0)
                {
                    pixels = AdjustImage(pixels, inner_stride, height);
                }
                EncodeDelta(pixelSize, pixels, inner_stride);
                var newPixels = MovePixels(pixels, inner_stride);
                // The output buffer holds twice the pixel count, leaving room in case LZSS coding
                // makes the data larger instead of smaller.
                buffer = new byte[pixels.Length * 2];
                using (var lzss = new LzssStream(new MemoryStream(buffer), System.IO.Compression.CompressionMode.Compress))
                {
                    lzss.Write(newPixels, 0, newPixels.Length);
                    // LastCodeLength is the compressed byte count the stream reports; zero is
                    // treated as failure and throws.
                    if (lzss.LastCodeLength == 0)
                    {
                        throw new Exception("压缩失败!");
                    }
                    body = new byte[lzss.LastCodeLength];
                    actualLength = lzss.LastCodeLength;
                }
                // Only the first actualLength bytes of the oversized buffer form the body, so the
                // unused tail never reaches the file.
                Buffer.BlockCopy(buffer, 0, body, 0, actualLength);
                writer.Write(body);
                writer.Flush();
            }

        }
    }
}
