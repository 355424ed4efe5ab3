using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using SYSALIN.Animation;
using Xunit;

namespace ElectronicFundTransfer.Tests
{
    public class CGAnimationTests
    {
        /// <summary>
        /// Lays out a RIFF chunk: four-character id, the unpadded data length (BitConverter uses
        /// machine byte order, so this layout holds on little-endian machines), the data, then one
        /// zero byte when the length is odd. For example, 5 data bytes give 8 + 5 + 1 = 14 bytes.
        /// </summary>
        private static byte[] Chunk(string id, params byte[][] parts)
        {
            byte[] data = parts.SelectMany(p => p).ToArray();
            byte[] pad = new byte[data.Length % 2];
            return Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(data.Length)).Concat(data).Concat(pad).ToArray();
        }

        private static byte[] Ints(params int[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        /// <summary>
        /// A 2x2, 24-bit uncompressed AVI of two frames, each one colour (rows padded to 8 bytes).
        /// </summary>
        private static byte[] Avi(Color first, Color second)
        {
            // Each row is two BGR pixels (6 bytes) plus two zeros to reach 8. Two rows make the 16
            // bytes that the image size in bitmapInfo gives.
            Func<Color, byte[]> frame = c => Enumerable.Repeat(new byte[] { c.B, c.G, c.R, c.B, c.G, c.R, 0, 0 }, 2).SelectMany(r => r).ToArray();
            // A 40-byte header: size 40, width 2, height 2, one plane, 24 bits, no compression,
            // image size 16, the rest zero.
            byte[] bitmapInfo = Ints(40, 2, 2).Concat(BitConverter.GetBytes((short)1)).Concat(BitConverter.GetBytes((short)24)).Concat(Ints(0, 16, 0, 0, 0, 0)).ToArray();
            // The main header gives 100000 µs a frame, 2 frames, 1 stream and 2x2 pixels.
            byte[] header = Chunk("LIST", Encoding.ASCII.GetBytes("hdrl"),
                Chunk("avih", Ints(100000, 0, 0, 0, 2, 0, 1, 0, 2, 2, 0, 0, 0, 0)),
                Chunk("LIST", Encoding.ASCII.GetBytes("strl"),
                    Chunk("strh", Encoding.ASCII.GetBytes("vidsDIB "), new byte[48]),
                    Chunk("strf", bitmapInfo)));
            byte[] movie = Chunk("LIST", Encoding.ASCII.GetBytes("movi"), Chunk("00db", frame(first)), Chunk("00db", frame(second)));
            return Chunk("RIFF", Encoding.ASCII.GetBytes("AVI "), header, movie);
        }

        [Fact]
        public void FileName_ShowsTheFirstFrame_AndNullClearsIt()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, Avi(Color.Red, Color.Blue));
            using (CGAnimation animation = new CGAnimation())
            using (Bitmap shown = new Bitmap(4, 4))
            {
                animation.BackColor = Color.White;
                animation.Size = new Size(4, 4);

                animation.FileName = file;
                animation.DrawToBitmap(shown, new Rectangle(0, 0, 4, 4));
                // The 2x2 frame is drawn unscaled at the top left, so the rest of the 4x4 control
                // keeps the back colour.
                Assert.Equal(Color.Red.ToArgb(), shown.GetPixel(1, 1).ToArgb());
                Assert.Equal(Color.White.ToArgb(), shown.GetPixel(3, 3).ToArgb());

                animation.FileName = null;
                animation.DrawToBitmap(shown, new Rectangle(0, 0, 4, 4));
                Assert.Equal(Color.White.ToArgb(), shown.GetPixel(1, 1).ToArgb());
            }
            File.Delete(file);
        }
    }
}
