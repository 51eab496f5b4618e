/*
 * A read-mode CryptoStream that also disposes its transform after the base stream is disposed;
 * clearing the field stops a second Dispose from disposing the transform again.
 */
using System.IO;
using System.Security.Cryptography;

namespace GameRes.Unity
{
    internal class InputCryptoStream : CryptoStream
    {
        private ICryptoTransform m_transform;

        public InputCryptoStream(Stream input, ICryptoTransform transform)
            : base(input, transform, CryptoStreamMode.Read)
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
    }
}
