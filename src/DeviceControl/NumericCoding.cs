/*
 * Converts between bytes and text in a 64-character alphabet with no padding, packing each 3 bytes
 * into 4 characters with the high bits first and using a 2- or 3-character tail for 1 or 2
 * leftover bytes. The length helpers give the character and byte counts for this layout. The
 * encoder and decoder loops walk the input in 3-byte groups. Decoding is given the byte count
 * rather than the character count, and throws IndexOutOfRangeException on any character outside
 * the alphabet.
 */
using System;

namespace DeviceControl {

	/// <summary>
	/// Zahlenumsetzung
	/// </summary>
	internal static class NumericCoding {

		/// <summary>
		/// Each character's index is its 6-bit value. The order differs from RFC 4648 Base64, so
		/// text produced here decodes only with this class.
		/// </summary>
		private const string base_64_digits = "0123456789abcdefghijklmnopqrstuvwxyzGHIJKLMNOPQRSTUVWXYZ()*+,-./";

		public static char encode_base_64(int val) {
			// Only the low 6 bits are used, so 70 becomes index 6, which is '6'.
			return base_64_digits[val & 0x3f];
		}

		public static int decode_base_64(char ch) {
			// This is a linear search, so any character not in the alphabet falls through to the
			// exception.
			for (int i = base_64_digits.Length - 1; i >= 0; i--) {
				if (base_64_digits[i] == ch)
					return i;
			}

			// Fehlerfall
			throw new System.IndexOutOfRangeException("NumericCoding.decode_base_64 undefined");
		}


		public static int encodedHexLength(int decodedLength) {
			// immer gerade Anzahl
			return 2 * decodedLength;
		}

		// encodedLength durch 4 und mal 3, rechne abwärts
		public static int decodedBase64Length(int encodedLength) {
			// Integer division rounds down: 6 characters give 18/4 = 4 bytes, matching a 3+1 byte
			// input.
			return 3 * encodedLength / 4;
		}

		// decodedLength durch 3 Byte (24 Bit) und mal 4
		public static int encodedBase64Length(int decodedLength) {
			// With no padding, 1 byte gives 2 characters, 2 bytes give 3, 3 bytes give 4, and 4
			// bytes give (16+2)/3 = 6.
			return (decodedLength * 4 + 2) / 3;
		}

		// Wandle je 3 Bytes in 4 Base 64 Codes

		public static string encode_bytes_base_64(byte[] value, int offset, int value_length) {
			// w indexes the source bytes across all groups, counted from offset.
			int w = 0;
			string outbuf = "";

			// bitweise Umkodierung über drei Bytes hinweg

			while (value_length >= 1) {
				byte temp;
				int carryover;

				// byte 1
				temp = value[offset + w++];
				carryover = (temp << 4) & 0x30;  // behalte die letzten 2 Bits im carryover
				temp >>= 2;  // schreibe die 6 höherwertigen Bits kodiert in die Ausgabe

				outbuf += base_64_digits[temp & 0x3f];
				if (value_length < 2) {
					outbuf += base_64_digits[carryover];
				}
				else {
					// byte 2
					temp = value[offset + w++];
					outbuf += base_64_digits[carryover | ((temp >> 4) & 0x0f)];
					carryover = (temp << 2) & 0x3c;
					if (value_length < 3) {
						outbuf += base_64_digits[carryover];
					}
					else {
						// byte 3
						temp = value[offset + w++];
						outbuf += base_64_digits[carryover | ((temp >> 6) & 0x03)];
						outbuf += base_64_digits[temp & 0x3f];
					}
				}

				// If a short tail drives the count to zero or below, the loop ends; a length of 0
				// returns an empty string.
				value_length -= 3;
			}

			return outbuf;
		}


		/// <summary>
		/// value_length is the number of bytes to produce. Each group reads 2, 3 or 4 characters,
		/// mirroring the encoder, so value must hold at least value_length bytes.
		/// </summary>
		public static void decode_bytes_base_64(byte[] value, int value_length, string buffer) {
			int w = 0;
			int v = 0;

			// bitweise Umkodierung

			while (value_length >= 1) {

				// byte 1
				int first = NumericCoding.decode_base_64(buffer[w++]);
				int second = NumericCoding.decode_base_64(buffer[w++]);
				int new_val = (first << 2) | ((second >> 4) & 0x03);
				value[v++] = (byte)new_val;
				if (value_length >= 2) {
					// byte 2
					int third = NumericCoding.decode_base_64(buffer[w++]);
					new_val = ((second << 4) & 0xf0) | ((third >> 2) & 0x0f);
					value[v++] = (byte)new_val;
					if (value_length >= 3) {
						// byte 3
						int fourth = NumericCoding.decode_base_64(buffer[w++]);
						// fourth needs no mask, because decode_base_64 only returns 0 to 63.
						new_val = ((third << 6) & 0xc0) | fourth;
						value[v++] = (byte)new_val;
					}
				}

				value_length -= 3;
			}
		}

		/// <summary>
		/// Works like the overload above but reads buffer from srcOffset and writes value from
		/// dstOffset. RleCompressor.DecodeData relies on this overload.
		/// </summary>
		public static void decode_bytes_base_64(byte[] value, int value_length, int dstOffset, string buffer, int srcOffset) {
			int w = 0;
			int v = 0;

			// bitweise Umkodierung über drei Bytes hinweg
			while (value_length >= 1) {

				// byte 1
				int first = NumericCoding.decode_base_64(buffer[srcOffset + w++]);
				int second = NumericCoding.decode_base_64(buffer[srcOffset + w++]);
				int new_val = (first << 2) | ((second >> 4) & 0x03);
				value[dstOffset + v++] = (byte)new_val;
				if (value_length >= 2) {
					// byte 2
					int third = NumericCoding.decode_base_64(buffer[srcOffset + w++]);
					new_val = ((second << 4) & 0xf0) | ((third >> 2) & 0x0f);
					value[dstOffset + v++] = (byte)new_val;
					if (value_length >= 3) {
						// byte 3
						int fourth = NumericCoding.decode_base_64(buffer[srcOffset + w++]);
						new_val = ((third << 6) & 0xc0) | fourth;
						value[dstOffset + v++] = (byte)new_val;
					}
				}

				value_length -= 3;
			}
		}

		/// <summary>
		/// Bitweise Kodierung in 2 Zeichen
		/// </summary>
		public static void encode_base_64_2(ushort val, out string str) {
			// Keeps only 12 bits, high part first. For example, 100 becomes '1' (100>>6) and 'G'
			// (100&63 = 36).
			str = "";
			str += encode_base_64(val >> 6);
			str += encode_base_64(val);
		}

		// Test
		private static byte[] test(byte len, byte[] buffer_in) {
			// Encodes len bytes and decodes them back into a fresh array, so the result should
			// equal the first len input bytes.
			string buffer = encode_bytes_base_64(buffer_in, 0, len);
			byte[] store = new byte[len];
			decode_bytes_base_64(store, len, buffer);
			return store;
		}

		/// <summary>
		/// Lengths 0 to 9 cover each tail case of 0, 1 and 2 leftover bytes several times.
		/// </summary>
		public static void test_base_64() {
			byte[] cc1 = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
			byte[] cc2 = { 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31 };
			byte[] cc3 = { 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51 };

			byte[] result;
			result = test(0, cc3);
			result = test(1, cc1);
			result = test(2, cc2);
			result = test(3, cc3);
			result = test(4, cc1);
			result = test(5, cc2);
			result = test(6, cc3);
			result = test(7, cc1);
			result = test(8, cc2);
			result = test(9, cc3);
		}
	}
}
