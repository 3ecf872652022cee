using System;
using System.Text;
using DeviceControl;

namespace DrabeLix {
	public static class RleCompressor {

   private const int RL_LENGTH = 8;

   public const int RLE_KEY = 1;

   private const int EOF = -1;

		private const int RLE_MAX_LENGTH = 254;


		/// <summary>
		/// Reihenfolge der Prozesse RLE, BASE64
		/// buf wird in EncodeRle neu dimensioniert
		/// konvertiert Bytes des Puffers pSrcData, beginnend bei Position offset,
		/// in den Base64-String buf
		/// </summary>
		public static int EncodeData(out string buf, byte[] pSrcData, int offset, uint dwMaxCount) {
			byte[] dstBuf;
			int erg = 0, consumed = 0;

			// dwMaxCount limits the Base64 output, so it is turned into a budget of RLE bytes: 8
			// chars allow 6 bytes.
			int encodedMaxLength = NumericCoding.decodedBase64Length((int) dwMaxCount);
			if (offset + encodedMaxLength > pSrcData.Length ) {
				encodedMaxLength = pSrcData.Length - offset;
			}
			// A zero budget is raised to one byte.
			if (encodedMaxLength == 0) {
				encodedMaxLength = 1;
			}

			buf = "";
			erg = EncodeRle(out dstBuf, pSrcData, offset, encodedMaxLength, out consumed);
			buf = NumericCoding.encode_bytes_base_64(dstBuf, 0, erg);

			// The return value counts consumed source bytes, not chars, so the caller continues at
			// offset plus this value.
			return consumed;
		}

		/// <summary>
		/// RLE-Komprimierung
		/// Run Length Encoding, Lauflängenkodierung
		/// RLE-Kompressor erzeugt aus einem Quellpuffer (buf) einen komprimierten
		/// Zielpuffer (endBuf) und ersetzt Folgen gleicher Zeichen im Quellpuffer
		/// im Zielpuffer durch das doppelte Zeichen und die Lauflänge.
		/// </summary>
		private static int EncodeRle(out Byte[] endBuf, Byte[] buf, int offset, int maxCount, out int consumed) {
			int b;
			int bSave;
			int ic = 0, ie = 0, iz = 0;
			int iLen = buf.Length - offset;

			endBuf = new Byte[maxCount];

			bSave = EOF;
      while (iz < maxCount && ie < iLen) {
				b = buf[offset + ie++];
          endBuf[iz++] = (byte)b;
          // A byte equal to its predecessor is followed by a count of further repeats. The count
          // is at most RLE_MAX_LENGTH so it fits in a byte: AAAAB becomes A A 2 B.
          if (b == bSave) {
            ic = 0;
            if (iz > maxCount - 2)
				  break;
				while ((iz < maxCount) && (ie < iLen)) {
					if (((b = buf[offset+ie++]) == bSave)) {
              // die Zeichen werden noch gezählt werden
              ++ic;
						if ((ic == RLE_MAX_LENGTH) || (ie >= iLen-1)) {
							// es wurde ein Ende gezählt und entweder die maximale Lauflänge oder das Ende des Quellstrings erreicht
							endBuf[iz++] = (byte)ic;
							// bSave is reset so a third equal byte after the count starts a new
							// pair instead of extending this one. DecodeRLE resets the same way.
							bSave = EOF;
							break;
						}
					}
					else {
						endBuf[iz++] = (byte)ic;
						endBuf[iz++] = (byte)b;
                        bSave = b;
						break;
                    }
				}
				// der Zähler ic hat den Zählwert, iz ist die neue Zielposition
				// und ie ist die neue Sourceposition
			}
          else {
				bSave = b;
          }
			if (b == EOF) {
              endBuf[iz++] = (byte) ic;
              break;
            }
      } // ende while
		consumed = ie;
      return iz;
   }

   /// <summary>
   /// die Quelle "str" ist ein base64-codierter String, der zunächst
   /// in ein temporäres Array (srcBuf) decodiert wird, das RLE-codiert ist;
   /// aus diesem Array wird nach buf in unkomprimierter Form zurückkopiert
   /// </summary>
   public static int DecodeData(Byte[] buf, int destOffset, string str, int srcOffset, int count) {
	   int decodedLength = NumericCoding.decodedBase64Length(count);
	   // count is the number of Base64 characters read from str.
	   Byte[] srcBuf = new byte[decodedLength + 10];
	   NumericCoding.decode_bytes_base_64(srcBuf, decodedLength, 0, str, srcOffset);
	   // This returns the bytes written. buf must hold the expanded data, up to 256 bytes for each
	   // pair and count.
	   count = DecodeRLE(buf, destOffset, srcBuf, 0, decodedLength);
	   return count;
	}
	private static int DecodeRLE(Byte[] buf, int dstOffset, Byte[] srcBuf, int srcOffset, int maxCount) {
      int b, bSave;
      int ie = 0, iz = 0;

		bSave = EOF;
		while (ie < maxCount) {

			b = srcBuf[srcOffset + ie++];
			buf[dstOffset + iz++] = (byte) b;   // Werte kopieren
			if (b == bSave) {
				// The byte after a pair is always its count, even when that count is zero.
				for (byte itmp = srcBuf[srcOffset+ie++]; itmp > 0; itmp--) { //Lauflänge kopieren
					buf[dstOffset + iz++] = (byte) b;
				}
				bSave = EOF;
			}
			else {
				bSave = b;
			}
		}
		return iz;
   }

	}
}
