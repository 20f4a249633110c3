/*
 * Computes a table-driven CRC-32 of bytes given as hexadecimal text, rebuilding the 256-entry
 * lookup table on each call.
 */
using System;

namespace VMM65
{
    class CRCProvider
    {
        internal static uint CRC32(string buf)
        {
            // Dashes are dropped so dash-separated text like "0A-FF" reads as two bytes; an odd
            // number of digits or a non-hex pair makes the parse throw.
            buf = buf.Replace("-", "");
            ulong[] crc32Table = GetCRC32Table();
            uint crc = 0xffffffff;
            for (int i = 0; i < buf.Length; i = i + 2)
            {
                byte b = Convert.ToByte(buf.Substring(i, 2), 16);
                uint temp = (crc ^ b) & 0xff;
                crc = (crc >> 8) & 0x00ffffff ^ (uint)crc32Table[temp];
            }
            // Empty input leaves the register at all ones, so the result is 0.
            return ~crc;
        }

        private static ulong[] GetCRC32Table()
        {
            ulong[] crc32Table = new ulong[256];
            ulong temp = 0;

            for (int i = 0; i < 256; i++)
            {
                temp = (ulong)i;
                for (int intJ = 8; intJ > 0; intJ--)
                {
                    if ((temp & 1) == 1)
                        temp = (ulong)((temp >> 1) ^ 0xedb88320); //low bit is 1
                    else
                        temp >>= 1;      //low bit is 0
                }
                crc32Table[i] = temp;
            }
            return crc32Table;
        }
    }
}
