/*
 * Round-trips data through the codecs. RLE pieces of at most 32 characters decode and join back
 * into the source. Base-64 text has the length encodedBase64Length predicts and decodes back. Hex
 * conversion gives two lowercase digits and reads uppercase too.
 */
using System;
using System.Collections.Generic;
using DeviceControl;
using DrabeLix;
using Xunit;

namespace Tests
{
    public class CodecTests
    {
        [Fact]
        public void RleBase64PiecesRoundTrip()
        {
            // single bytes, a run longer than 254, a short run, and a pair at the very end
            List<Byte> source = new List<Byte>();
            for (int i = 0; i < 40; i++) source.Add((Byte)(i * 7));
            for (int i = 0; i < 300; i++) source.Add(0x55);
            source.AddRange(new Byte[] { 1, 2, 2, 2, 3, 9, 9 });
            Byte[] data = source.ToArray();

            Byte[] decoded = new Byte[data.Length];
            int offset = 0, received = 0;
            while (offset < data.Length)
            {
                String piece;
                // Each piece is capped at 32 characters or at the base-64 length of what is left,
                // whichever is less. EncodeData returns the source bytes it consumed, which moves
                // offset, while DecodeData returns the bytes it produced, which moves received.
                int max = Math.Min(NumericCoding.encodedBase64Length(data.Length - offset), 32);
                offset += RleCompressor.EncodeData(out piece, data, offset, (UInt32)max);
                Assert.True(piece.Length <= 32);
                received += RleCompressor.DecodeData(decoded, received, piece, 0, piece.Length);
            }
            Assert.Equal(data.Length, received);
            Assert.Equal(data, decoded);
        }

        [Fact]
        public void Base64DigitsRoundTripAndRejectOthers()
        {
            Byte[] value = { 0, 1, 0x3f, 0x80, 0xff, 0x7e, 42 };
            String text = NumericCoding.encode_bytes_base_64(value, 0, value.Length);
            Assert.Equal(NumericCoding.encodedBase64Length(value.Length), text.Length);
            Byte[] back = new Byte[value.Length];
            NumericCoding.decode_bytes_base_64(back, value.Length, 0, text, 0);
            Assert.Equal(value, back);
            // 'A' is not one of the digits, so decode_base_64 throws; DeviceStandIn's HeaderLength
            // catches this exception to refuse a register header.
            Assert.Throws<IndexOutOfRangeException>(() => NumericCoding.decode_base_64('A'));
        }

        [Fact]
        public void HexDigits()
        {
            Assert.Equal("3c", HexEncoding.Hex2String(0x3c));
            Assert.Equal(0x3c, HexEncoding.Ascii2Hex("3c".ToCharArray(), 0));
            // Ascii2Hex reads the two characters starting at the given index, here "AF" after the
            // 'x'.
            Assert.Equal(0xaf, HexEncoding.Ascii2Hex("xAF".ToCharArray(), 1));
        }
    }
}
