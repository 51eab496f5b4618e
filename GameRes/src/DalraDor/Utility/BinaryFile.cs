/*
 * Reads and writes whole files at one path, set through the constructor or SetPath, and turns
 * every exception into a null or false result. The hash variants store the data followed by its
 * digest (MD5 when no algorithm is given, so 16 bytes). On load they split that trailer off,
 * recompute the digest and reject the file when the two differ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace DalraDor.Utility
{
    public class BinaryFile
    {
        private string filePath;
        public string FilePath
        {
            get { return filePath; }
        }

        public BinaryFile()
        {
        }

        public BinaryFile(string path)
        {
            SetPath(path);
        }

        public void SetPath(string path)
        {
            filePath = path;
        }

        public byte[] Load()
        {
            try
            {
                using (var stream = System.IO.File.OpenRead(filePath))
                {
                    int fileSize = (int)stream.Length;
                    var fileBytes = new byte[fileSize];

                    // A short read returns null rather than a partial array.
                    if (fileSize != stream.Read(fileBytes, 0, fileSize))
                    {
                        return null;
                    }
                    return fileBytes;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool Save(byte[] data)
        {
            try
            {
                var ms = new MemoryStream(data);
                return Save(ms);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Save(Stream inputStream)
        {
            try
            {
                // Rewinding means the whole stream is written, wherever its position was; a stream
                // that can't seek throws here and the method returns false.
                inputStream.Seek(0, SeekOrigin.Begin);

                using (var fileStream = System.IO.File.Create(filePath))
                {
                    inputStream.CopyTo(fileStream);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public byte[] LoadWithHash(HashAlgorithm hash = null)
        {
            try
            {
                if (hash == null)
                    hash = MD5.Create();

                // HashSize is in bits, so MD5's 128 bits give a 16-byte trailer.
                int hashLength = hash.HashSize / 8;

                using (var stream = System.IO.File.OpenRead(filePath))
                {
                    // A file shorter than the trailer gives a negative size, which makes the array
                    // allocation throw, so the method returns null.
                    int fileSize = (int)stream.Length - hashLength;
                    var fileBytes = new byte[fileSize];

                    if (fileSize != stream.Read(fileBytes, 0, fileSize))
                    {
                        return null;
                    }

                    var hashBytes = new byte[hashLength];

                    if (hashLength != stream.Read(hashBytes, 0, hashLength))
                    {
                        return null;
                    }

                    if (!hash.ComputeHash(fileBytes).SequenceEqual(hashBytes))
                    {
                        return null;
                    }
                    return fileBytes;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool SaveWithHash(byte[] data, HashAlgorithm hash = null)
        {
            try
            {
                var ms = new MemoryStream(data);
                return SaveWithHash(ms, hash);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SaveWithHash(Stream inputStream, HashAlgorithm hash = null)
        {
            try
            {
                if (hash == null)
                {
                    hash = MD5.Create();
                }

                inputStream.Seek(0, SeekOrigin.Begin);
                // The digest covers the stream from its start, and the second rewind lets CopyTo
                // write the same bytes the hash saw.
                var hashByte = hash.ComputeHash(inputStream);
                inputStream.Seek(0, SeekOrigin.Begin);

                using (var fileStream = System.IO.File.Create(filePath))
                {
                    inputStream.CopyTo(fileStream);
                    fileStream.Write(hashByte, 0, hashByte.Length);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
