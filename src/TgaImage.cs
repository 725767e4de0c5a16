/*
 * Loads an uncompressed true-colour TGA file into memory as packed ARGB integers, checking the
 * header's image type, pixel depth and length before any pixel is read. The constructor does all
 * the parsing once. After that, GetPixel, GetPixels and CreateImage read only the width, height
 * and pixels fields, which never change. Rows are put into top-down order while reading, so every
 * accessor counts y down from the top whichever order the file used.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace WarcraftScreenshotReader {
    /// <summary>
    /// A Truevision TGA screenshot: uncompressed true-colour data (image type 2) of 24 or 32 bits a
    /// pixel, stored bottom-up unless the image descriptor says top-down.
    /// </summary>
    public class TgaImage : IImage {
        public TgaImage(string fileName) {
            byte[] data = File.ReadAllBytes(fileName);
            if (data.Length < HeaderLength)
                throw new EndOfStreamException("The file is too short to hold a TGA header.");

            int imageType = data[2];
            int pixelDepth = data[16];
            if (imageType != TrueColourImageType)
                throw new NotSupportedException(string.Format(
                    "TGA image type {0} is not supported; only uncompressed true-colour images (type 2) are.", imageType));
            if (pixelDepth != 24 && pixelDepth != 32)
                throw new NotSupportedException(string.Format(
                    "A pixel depth of {0} bits is not supported; only 24 and 32 bits are.", pixelDepth));

            // Header fields are little-endian 16-bit values: width at bytes 12 and 13, height at
            // 14 and 15.
            width = ReadUInt16(data, 12);
            height = ReadUInt16(data, 14);
            bool topDown = (data[17] & TopDownFlag) != 0;
            int bytesPerPixel = pixelDepth / 8;

            // The pixels follow the image ID field and, where the header has one, the colour map.
            int offset = HeaderLength + data[0];
            // Byte 1 is the colour-map type; when it is nonzero, bytes 5 and 6 give the entry
            // count and byte 7 the bits per entry, rounded up to whole bytes, so 256 entries of 15
            // bits skip 256 × 2 = 512 bytes.
            if (data[1] != 0)
                offset += ReadUInt16(data, 5) * ((data[7] + 7) / 8);
            // This covers every byte the loop will read, so the loop needs no bounds test; a 2 × 2
            // 24-bit image with no ID or colour map needs 18 + 12 = 30 bytes.
            if (offset + width * height * bytesPerPixel > data.Length)
                throw new EndOfStreamException("The TGA file is cut short.");

            pixels = new int[width * height];
            for (int row = 0; row < height; ++row) {
                // The file row becomes a y in the array; with height 3 and no top-down flag, file
                // row 0 lands at y = 2.
                int y = topDown ? row : height - 1 - row;
                for (int x = 0; x < width; ++x) {
                    // The offset follows file order (row), while the store above uses y.
                    int i = offset + (row * width + x) * bytesPerPixel;
                    // Stored as B, G, R (then A, which is not used: the picture is opaque).
                    pixels[y * width + x] = Color.FromArgb(data[i + 2], data[i + 1], data[i]).ToArgb();
                }
            }
        }

        public Color GetPixel(int x, int y) {
            return Color.FromArgb(pixels[y * width + x]);
        }

        public int Height {
            get { return height; }
        }

        public int Width {
            get { return width; }
        }

        public Image CreateImage() {
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            // The pixel array already has the bitmap's 32-bit ARGB layout, top row first, so one
            // copy fills the whole bitmap.
            Marshal.Copy(pixels, 0, bits.Scan0, pixels.Length);
            bitmap.UnlockBits(bits);
            return bitmap;
        }

        /// <summary>
        /// Each pixel's brightness from 0 to 1, indexed like GetPixel.
        /// </summary>
        public double[,] GetPixels() {
            // Indexed [x, y], column first, matching GetPixel's argument order.
            double[,] brightness = new double[width, height];
            for (int y = 0; y < height; ++y)
                for (int x = 0; x < width; ++x)
                    brightness[x, y] = GetPixel(x, y).GetBrightness();
            return brightness;
        }

        private static int ReadUInt16(byte[] data, int index) {
            // Low byte first: bytes 0x20, 0x03 give 0x0320, which is 800.
            return data[index] | data[index + 1] << 8;
        }

        private const int HeaderLength = 18;
        private const int TrueColourImageType = 2;
        private const int TopDownFlag = 0x20;

        private readonly int width;
        private readonly int height;
        private readonly int[] pixels;
    }
}
