/*
 * Decrypts and encrypts data with a 16-byte rolling key. Each data byte is XORed with the key byte
 * for its place in the current 16-byte block. After each block, ChangeKey updates the key from the
 * plaintext byte at index 14 of that block, so Decrypt and Encrypt evolve the key the same way.
 * Decrypt takes its starting key from bytes 4 to 19 of the input and its data from byte 20 on.
 * Encrypt takes the key from the caller and returns only the encrypted body.
 */
namespace GameRes.Anim
{
    internal class ArcDat
    {
        /// <summary>
        /// Changes keyBuffer in place and returns the same array. Only the low 3 bits of plainByte
        /// pick the update, and byte sums wrap mod 256, e.g. 200 + 100 gives 44.
        /// </summary>
        static public byte[] ChangeKey(ref byte[] keyBuffer, byte plainByte)
        {
            // The low 3 bits of the byte pick the case; 0x0D gives 13 & 7 = 5.
            switch (plainByte & 7)
            {
                case 0:
                    keyBuffer[0] += plainByte;
                    keyBuffer[3] += (byte)(plainByte + 2);
                    keyBuffer[4] = (byte)(keyBuffer[2] + plainByte + 11);
                    keyBuffer[8] = (byte)(keyBuffer[6] + 7);
                    break;
                case 1:
                    keyBuffer[2] = (byte)(keyBuffer[9] + keyBuffer[10]);
                    keyBuffer[6] = (byte)(keyBuffer[7] + keyBuffer[15]);
                    keyBuffer[8] += keyBuffer[1];
                    keyBuffer[15] = (byte)(keyBuffer[5] + keyBuffer[3]);
                    break;
                case 2:
                    keyBuffer[1] += keyBuffer[2];
                    keyBuffer[5] += keyBuffer[6];
                    keyBuffer[7] += keyBuffer[8];
                    keyBuffer[10] += keyBuffer[11];
                    break;
                case 3:
                    keyBuffer[9] = (byte)(keyBuffer[2] + keyBuffer[1]);
                    keyBuffer[11] = (byte)(keyBuffer[6] + keyBuffer[5]);
                    keyBuffer[12] = (byte)(keyBuffer[8] + keyBuffer[7]);
                    keyBuffer[13] = (byte)(keyBuffer[11] + keyBuffer[10]);
                    break;
                case 4:
                    keyBuffer[0] = (byte)(keyBuffer[1] + 111);
                    keyBuffer[3] = (byte)(keyBuffer[4] + 71);
                    keyBuffer[4] = (byte)(keyBuffer[5] + 17);
                    keyBuffer[14] = (byte)(keyBuffer[15] + 64);
                    break;
                case 5:
                    keyBuffer[2] += keyBuffer[10];
                    keyBuffer[4] = (byte)(keyBuffer[5] + keyBuffer[12]);
                    keyBuffer[6] = (byte)(keyBuffer[8] + keyBuffer[14]);
                    keyBuffer[8] = (byte)(keyBuffer[11] + keyBuffer[0]);
                    break;
                case 6:
                    // Case 6 updates in order, so later lines see earlier results: keyBuffer[15]
                    // and keyBuffer[1] both use the new keyBuffer[9].
                    keyBuffer[9] = (byte)(keyBuffer[11] + keyBuffer[1]);
                    keyBuffer[11] = (byte)(keyBuffer[13] + keyBuffer[3]);
                    keyBuffer[13] = (byte)(keyBuffer[15] + keyBuffer[5]);
                    keyBuffer[15] = (byte)(keyBuffer[9] + keyBuffer[7]);
                    keyBuffer[1] = (byte)(keyBuffer[9] + keyBuffer[5]);
                    keyBuffer[2] = (byte)(keyBuffer[10] + keyBuffer[6]);
                    keyBuffer[3] = (byte)(keyBuffer[11] + keyBuffer[7]);
                    keyBuffer[4] = (byte)(keyBuffer[12] + keyBuffer[8]);
                    break;
                default:
                    keyBuffer[1] = (byte)(keyBuffer[9] + keyBuffer[5]);
                    keyBuffer[2] = (byte)(keyBuffer[10] + keyBuffer[6]);
                    keyBuffer[3] = (byte)(keyBuffer[11] + keyBuffer[7]);
                    keyBuffer[4] = (byte)(keyBuffer[12] + keyBuffer[8]);
                    break;
            }
            return keyBuffer;
        }

        /// <summary>
        /// 解密
        /// </summary>
        static public byte[] Decrypt(ref byte[] buffer)
        {
            // The input needs at least 20 bytes: the first 20 are the header and the rest is data.
            byte[] target = new byte[buffer.Length - 20];
            //密钥初始化使用文件第5位开始的16字节
            byte[] keyBuffer = new byte[16];

            for (int i = 0; i < keyBuffer.Length; i++)
            {
                keyBuffer[i] = buffer[i + 4];
            }

            int keyIndex = 0x00;
            for (int i = 0; i < target.Length; i++)
            {
                // (a | b) & ~(a & b) equals a XOR b; 0x5A with key 0x0F gives 0x55.
                target[i] = (byte)((keyBuffer[keyIndex] | buffer[i + 20]) & ~(keyBuffer[keyIndex] & buffer[i + 20]));

                if (++keyIndex == 16)
                {
                    keyIndex = 0;
                    // When keyIndex resets, i is 15, 31 and so on, so target[i - 1] is the
                    // second-to-last decrypted byte of the finished block.
                    ChangeKey(ref keyBuffer, target[i - 1]);
                }

            }
            return target;
        }

        /// <summary>
        /// 加密
        /// </summary>
        static public byte[] Encrypt(ref byte[] buffer, ref byte[] keyBuffer)
        {
            // XOR is its own inverse, so this undoes Decrypt when given the same starting key.
            // keyBuffer is changed in place, so the caller's array holds the final key afterwards.
            byte[] target = new byte[buffer.Length];
            int keyIndex = 0;
            for (int i = 0; i < target.Length; i++)
            {
                target[i] = (byte)((keyBuffer[keyIndex] | buffer[i]) & ~(keyBuffer[keyIndex] & buffer[i]));
                if (++keyIndex == 16)
                {
                    keyIndex = 0;
                    // Uses the plaintext byte buffer[i - 1], the same byte Decrypt uses after
                    // decoding, so both sides update the key identically.
                    ChangeKey(ref keyBuffer, buffer[i - 1]);
                }
            }
            return target;
        }

    }
}
