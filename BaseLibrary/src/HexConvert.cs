/*
 * Converts between bytes and uppercase hexadecimal text, two characters per byte with the high
 * nibble first, using lookup tables that the static constructor builds once. Strings pass through
 * UTF-8 and GUIDs through Guid.ToByteArray, and each ToHex overload has a From method that
 * reverses it.
 */
using System;
using System.Text;

namespace BaseLibrary
{
    public class HexConvert
    {
        private static int[] decodeLookup;
        private static char[] encodeLookup;

        static HexConvert()
        {
            encodeLookup = new char[] {
                '0', '1', '2', '3', '4', '5', '6', '7',
                '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
            };

            // Indexed by character code. Every entry is -1 except '0'-'9' and both cases of
            // 'a'-'f', so decoding accepts lowercase even though encoding only emits uppercase.
            decodeLookup = new int[256];

            // Invalid fill
            for (var i = 0; i < 256; i++)
            {
                decodeLookup[i] = -1;
            }

            // Numeric region
            for (var i = 0; i < 10; i++)
            {
                decodeLookup[i + '0'] = i;
            }

            // Alpha region
            for (var i = 0; i < 6; i++)
            {
                decodeLookup[i + 'a'] = i + 10;
                decodeLookup[i + 'A'] = i + 10;
            }
        }


        private static int FromHex(char c)
        {
            // A character above 255 falls outside the table, so it throws IndexOutOfRangeException
            // instead of the exception below.
            var value = decodeLookup[c];
            if (value < 0) 
                throw new System.Exception("Error in HexConvert.FromHex()");
            return value;
        }

        private static char ToHex(int nibble)
        {
            return encodeLookup[nibble];
        }

        public static string ToHex(string data)
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            return ToHex(bytes);
        }

        public static string ToHex(Guid g)
        {
            var data = g.ToByteArray();
            return ToHex(data);
        }

        public static string ToHex(byte[] data)
        {
            var bytes = data.Length;
            // The output is twice the input length; for example, bytes 0x3C and 0x05 become 3C05.
            var encoded = new char[bytes << 1];
            var i = 0;
            var j = 0;

            while (i < bytes)
            {
                var valueByte = data[i];
                encoded[j] = ToHex(valueByte >> 4);
                encoded[j + 1] = ToHex(valueByte & 15);
                i++;
                j += 2;
            }

            return new string(encoded);
        }

        public static byte[] FromHex(string hex)
        {
            var chars = hex.ToCharArray();
            // Odd-length input drops its last character, so A1F yields the single byte 0xA1.
            var bytes = chars.Length >> 1;
            var data = new byte[bytes];

            var i = 0;
            var j = 0;
            while (i < bytes)
            {
                data[i] = (byte)((FromHex(chars[j]) << 4) | FromHex(chars[j + 1]));
                i++;
                j += 2;
            }

            return data;
        }

        public static string FromHexToString(string hex)
        {
            var data = FromHex(hex);
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }

        public static Guid FromHexToGuid(string hex)
        {
            // The Guid constructor needs exactly 16 bytes, so the decoded hex must give 16 bytes
            // or the constructor throws.
            return new Guid(FromHex(hex));
        }
    }
}
