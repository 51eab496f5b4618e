/*
 * A write-mode CryptoStream that owns and disposes its transform, as the input variant does. It
 * adds Write overloads for int, short, byte and whole byte arrays. Each overload pushes the
 * value's bytes through the transform, flushes, and adds the byte count to Total_byte.
 */
using System.IO;
using System.Security.Cryptography;

namespace GameRes.Unity
{
    internal class OutputCryptoStream : CryptoStream
    {
        private ICryptoTransform m_transform;

        /// <summary>
        /// Counts only plaintext bytes sent through the Write overloads below; calls to the
        /// inherited Write(byte[], int, int) are not counted.
        /// </summary>
        public int Total_byte = 0;

        public OutputCryptoStream(Stream input, ICryptoTransform transform)
            : base(input, transform, CryptoStreamMode.Write)
        {
            m_transform = transform;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing && m_transform != null)
            {
                m_transform.Dispose();
                m_transform = null;
            }
        }

        public void Write(int data)
        {
            // Least significant byte first, so 0x12345678 is written as 78 56 34 12.
            byte[] buffer = new System.Collections.Generic.List<byte>
                                {
                                    (byte)data,
                                    (byte)(data >> 8),
                                    (byte)(data >> 16),
                                    (byte)(data >> 24)
                                }.ToArray();
            Write(buffer, 0, buffer.Length);
            this.Flush();
            Total_byte += 4;
        }

        public void Write(short data)
        {
            // Same little-endian order: 0x1234 goes out as 34 12.
            byte[] buffer = new System.Collections.Generic.List<byte>
                                {
                                    (byte)data,
                                    (byte)(data >> 8)
                                }.ToArray();
            Write(buffer, 0, buffer.Length);
            this.Flush();
            Total_byte += 2;
        }

        public void Write(byte data)
        {
            byte[] buffer = new System.Collections.Generic.List<byte>
                                {
                                    data
                                }.ToArray();
            Write(buffer, 0, buffer.Length);
            this.Flush();
            Total_byte += 1;
        }

        public void Write(byte[] buffer)
        {
            Write(buffer, 0, buffer.Length);
            this.Flush();
            Total_byte += buffer.Length;
        }
    }
}
