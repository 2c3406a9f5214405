/*
 * Frames a message. Reset starts it with 255, and Write escapes payload bytes 254 and 255 as 254,1
 * and 254,2, so payload never contains 255. Result appends a one-byte running sum of the unescaped
 * bytes, returns the frame and resets the buffer for reuse.
 */
using System.Collections.Generic;

namespace TinyTransfer
{
    class WriteBuffer
    {
        List<byte> message = new List<byte>();
        byte check;

        public WriteBuffer()
        {
            Reset();
        }

        public void Write(byte b)
        {
            // Sums raw bytes before escaping, wrapping mod 256; writing 200 then 100 gives 44.
            check += b;
            if (b < 254)
            {
                message.Add(b);
            }
            else
            {
                message.Add(254);
                if (b == 254)
                    message.Add(1);
                else
                    message.Add(2);
            }
        }

        public void Write(byte[] output, int start, int count)
        {
            for (int i = start; i < (start + count); i++)
            {
                Write(output[i]);
            }
        }

        public byte[] Result()
        {
            message.Add(check);

            byte[] a = message.ToArray();

            // Resetting here means an immediate second call returns just 255, 0.
            Reset();

            return a;
        }

        public void Reset()
        {
            message.Clear();
            message.Add(255);
            check = 0;
        }
    }
}
