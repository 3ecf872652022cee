/*
 * Converts bytes to and from two lowercase hex characters and measures message lengths. Encoding
 * splits a byte into high and low nibbles that index the digit table, and Ascii2Hex reverses this
 * through GetHex.
 */
using System;

namespace DrabeLix
{
    static class HexEncoding {

        static char[] HexToAscii = new char[] {
           '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f'
        };
        /// <summary>
        /// Needs room at offset and offset+1; 0xA7 becomes 'a','7'.
        /// </summary>
        public static void Hex2Ascii(byte val, char[] szAscii, int offset)
        {
            szAscii[offset] = HexToAscii[(val & 0xf0) >> 4];
            szAscii[offset + 1] = HexToAscii[(val & 0x0f)];
        }
        public static String Hex2String(byte val)
        {
            String result;
            result = new string(HexToAscii[(val & 0xf0) >> 4], 1);
            result += HexToAscii[(val & 0x0f)];
            return result;
        }

        /// <summary>
        /// Accepts either case; any other character yields 0.
        /// </summary>
        public static byte GetHex(Char Val)
        {
            if (Val >= '0' && Val <= '9')
                return (byte)(Val - 0x30);
            else if (Val >= 'a' && Val <= 'f')
            {
                return (byte)(Val - 0x61 + 0x0A);
            }
            else if (Val >= 'A' && Val <= 'F')
            {
                return (byte)(Val - 0x41 + 0x0A);
            }
            return 0;
        }

        /// <summary>
        /// For "7F", 7 shifts to 0x70 and is ORed with 0x0F, giving 0x7F.
        /// </summary>
        public static byte Ascii2Hex(char[] szVal, int offset)
        {
            byte result = 0;
            result = (byte)(GetHex(szVal[offset]) << 4);
            result |= GetHex(szVal[offset + 1]);
            return result;
        }

        /// <summary>
        /// Counts from offset to the first CR, LF, NUL or array end, so "AB\r\n" at offset 0 gives
        /// 2.
        /// </summary>
        public static int GetMsgLength(char[] msg, int offset)
        {
            int result = 0;
            while ((offset + result < msg.Length) && (msg[offset + result] != 0x0d) && (msg[offset + result] != 0x0a) && (msg[offset + result] != 0x00))
            {
                result++;
            }
            return result;
        }

        /// <summary>
        /// Unlike the array overload, counts to the string end without checking for terminators.
        /// </summary>
        public static int GetMsgLength(string msg, int offset)
        {
            return (msg.Length - offset);
        }

    }
}
