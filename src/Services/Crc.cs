/*
 * Computes CRC-32 bit by bit with the reflected polynomial below, without a lookup table.
 */
namespace BulletTime.Services
{
    public static class Crc
    {
        private const uint Poly = 0xedb88320;

        public static uint Crc32(uint crc, byte[] buf, int offset, int len)
        {
            // The inversions on entry and exit let a previous result be passed back as crc to
            // continue over the next chunk; start with 0.
            crc = ~crc;

            while (len-- > 0)
            {
                crc ^= buf[offset];
                offset++;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ Poly : crc >> 1;
                }
            }

            return ~crc;
        }
    }
}
