/*
 * Turns the data bytes read from a book tag into an identifier string. Both methods read an
 * encoding code from the high bits of the first byte and a payload length from a following byte.
 * The payload is then rendered as a decimal number, uppercase hex, packed 5-, 6- or 7-bit
 * characters, or UTF-8. GetBookId returns null on short or unknown input. Decode also checks a
 * version nibble and an optional extra length byte, and it throws ArgumentException on bad input.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Text;

namespace RfidStation.Utils.Rfid
{
    public static class SpecDmMode
    {
        public static string GetBookId(byte[] data)
        {
            if (data != null) ByteArrayToString(data);

            if (data == null || data.Length < 2)
            {
                return null;
            }

            // This takes the whole high nibble, so codes 8 to 15 reach the default branch and give
            // null.
            byte enc = (byte) (data[0] >> 4);

            int len = data[1];
            // The two header bytes plus the full payload must be present; any extra trailing bytes
            // are ignored.
            if (data.Length < len + 2)
            {
                return null;
            }

            byte[] innerData = new byte[len];
            Array.Copy(data, 2, innerData, 0, len);

            switch (enc)
            {
                case 1:
                    // BigInteger reads little-endian, so reversing the bytes treats the payload as
                    // big-endian: 01 00 gives 256. The zero byte added on top keeps the number
                    // unsigned, so FF gives 255.
                    return new BigInteger(innerData.Reverse().Concat(new byte[] { 0 }).ToArray()).ToString();
                case 2:
                    return BitConverter.ToString(innerData.ToArray()).Replace("-", string.Empty) ?? String.Empty;
                case 3:
                case 4:
                case 5:
                    // Codes 3, 4 and 5 map to character widths of 5, 6 and 7 bits.
                    return GetStringByBits(innerData, (byte)(enc + 2));
                case 6:
                    return BitConverter.ToString(innerData).Replace("-", string.Empty) ?? String.Empty;
                case 7:
                    return System.Text.Encoding.UTF8.GetString(innerData);
                default:
                    return null;
            }
        }

        static string GetStringByBits(byte[] array, byte bitLength)
        {
            // Each byte becomes eight binary digits, most significant first, so the payload reads
            // as one continuous bit string.
            var s = String.Join("", array.Select(x => Convert.ToString(x, 2).PadLeft(8, '0')));

            // Bits left over after the last whole character are dropped.
            var len = s.Length / bitLength;
            var result = String.Empty;
            for (int i = 0; i < len; i++)
            {
                var ib = (Convert.ToInt32(s.Substring(i * bitLength, bitLength), 2));
                // Widths 5 and 6 add 0x40 to values below 32, so 1 becomes 'A'. At width 5, bytes
                // 08 42 give 0000100001000010, which is read as 00001, 00001 and 00001 with one
                // bit left over: "AAA".
                ib = (byte) (ib + ((bitLength < 7 && ib < 32) ? 0x40 : 0));
                result += Convert.ToChar(ib);
            }
            return result;
        }

        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-","");
        }

        public static string Decode(byte[] data)
        {
            if (data == null || data.Length < 3)
            {
                throw new ArgumentException("Input data is missing or corrupt", "data");
            }

            byte header = data[0];

            // The low nibble holds the version, bits 4 to 6 the encoding, and the top bit marks an
            // extra start-length byte.
            int version = header & 0xF;
            bool hasStart = (header & 0x80) > 0;
            int encoding = (header >> 4) & 0x7;
            int srtartLen = hasStart ? data[1] : 0;
            int length = hasStart ? data[2] : data[1];

            if (version != 1 || encoding == 0 ||
                (data.Length < length + 2 + (hasStart ? 1 : 0)))
            {
                throw new ArgumentException("Input data is corrupt", "data");
            }

            // The start length is subtracted from the payload length, and a start length above the
            // length makes ArraySegment throw. Example: 11 02 01 00 has version 1, encoding 1, no
            // extra byte and payload 01 00, and it decodes to "256".
            ArraySegment<byte> dataSegment = new ArraySegment<byte>(
                    data, hasStart ? 3 : 2, length - srtartLen);

            switch (encoding)
            {
                case 1:
                    return new BigInteger(dataSegment.ToArray().Reverse().Concat(new byte[] { 0 }).ToArray()).ToString();
                case 2:
                    return BitConverter.ToString(dataSegment.ToArray()).Replace("-", string.Empty) ?? String.Empty;
                case 3:
                case 4:
                case 5:
                    {
                        int bits = encoding + 2;
                        int isNeedDisp = bits < 7 ? 0x40 : 0;
                        // x counts the bits the current character still needs, and buf collects
                        // them most significant first, matching GetStringByBits.
                        int x = bits;
                        int buf = 0;
                        StringBuilder result = new StringBuilder();
                        foreach (int b in dataSegment)
                        {
                            int i = b;
                            for (int ix = 0; ix < 8; ix++)
                            {
                                buf = (buf << 1) + ((i & 0x80) > 0 ? 1 : 0);
                                i <<= 1;
                                if (--x == 0)
                                {
                                    x = bits;
                                    if (buf < 0x20)
                                    {
                                        buf += isNeedDisp;
                                    }
                                    result.Append((char)buf);
                                    buf = 0;
                                }
                            }
                        }
                        return result.ToString();
                    }
                case 6:
                    return BitConverter.ToString(dataSegment.ToArray()).Replace("-", string.Empty) ?? String.Empty;
                case 7:
                    return System.Text.Encoding.UTF8.GetString(dataSegment.ToArray());
                // The encoding is between 1 and 7 here, because 0 was rejected above.
                default:
                    return string.Empty;
            }
        }
    }
}
