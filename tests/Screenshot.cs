/*
 * Builds test screenshots as Color grids indexed [x, y], paints save codes onto them as the game
 * draws them, and writes them out as TGA files in the temp folder. New gives a dark 200 by 100
 * background, Paint draws a marker and cell rows on it, Checksum gives the character a caller
 * appends to a code, and Write saves the picture for the reader to open.
 */
using System.Drawing;
using System.IO;
using System.Text;

namespace WarcraftScreenshotReader.Tests {
    /// <summary>
    /// Paints save codes as the game draws them and writes pictures as TGA files.
    /// </summary>
    internal static class Screenshot {
        public static Color[,] New() {
            Color[,] picture = new Color[200, 100];
            Fill(picture, 0, 0, 200, 100, Color.FromArgb(20, 30, 40));
            return picture;
        }

        /// <summary>
        /// Paints a marker at (x, y), the first row of cells after it and each further row 20 pixels
        /// lower from the marker's x. The rows are painted as given, checksum included.
        /// </summary>
        public static void Paint(Color[,] picture, int x, int y, params string[] rows) {
            // The marker is three white bars, each half a cell wide and one cell apart, so the
            // first row's cells begin three cell widths after x.
            for (int bar = 0; bar < 3; ++bar)
                Fill(picture, x + bar * CellWidth, y, CellWidth / 2, CellHeight, Color.White);

            for (int row = 0; row < rows.Length; ++row) {
                int cellX = row == 0 ? x + 3 * CellWidth : x;
                foreach (char character in rows[row]) {
                    int code = CharacterTable.IndexOf(character);
                    // Each character's table index becomes four base-3 digits, most significant
                    // first, each picking red, green or blue; for example 'a' is 10, giving 0, 1,
                    // 0, 1, so red, green, red, green.
                    for (int digit = 27; digit > 0; digit /= 3) {
                        Fill(picture, cellX, y + row * 20, CellWidth, CellHeight, CellColours[code / digit % 3]);
                        cellX += CellWidth;
                    }
                }
            }
        }

        public static char Checksum(string code) {
            int sum = 0;
            foreach (char character in code)
                sum += CharacterTable.IndexOf(character);
            // The sum of the table indices is wrapped by the table length; for example "ab" sums
            // 10 + 11 = 21, giving 'l'.
            return CharacterTable[sum % CharacterTable.Length];
        }

        /// <summary>
        /// Writes an uncompressed true-colour TGA file with an image ID field and returns its name.
        /// </summary>
        public static string Write(Color[,] picture, int pixelDepth = 24, bool topDown = false) {
            int width = picture.GetLength(0), height = picture.GetLength(1);
            byte[] id = Encoding.ASCII.GetBytes("test");
            string fileName = Path.GetTempFileName();

            using (BinaryWriter writer = new BinaryWriter(File.Create(fileName))) {
                writer.Write((byte) id.Length);
                // No colour map, image type 2 (uncompressed true-colour), then nine zero bytes for
                // the colour map fields and the origin.
                writer.Write((byte) 0);
                writer.Write((byte) 2);
                writer.Write(new byte[9]);
                writer.Write((ushort) width);
                writer.Write((ushort) height);
                writer.Write((byte) pixelDepth);
                // Bit 5 marks the top row as stored first; without it rows go bottom-up, which the
                // loop below matches.
                writer.Write((byte) (topDown ? 0x20 : 0));
                writer.Write(id);

                for (int row = 0; row < height; ++row) {
                    int y = topDown ? row : height - 1 - row;
                    for (int x = 0; x < width; ++x) {
                        // TGA stores pixels as blue, green, red, with alpha added only at 32 bits.
                        writer.Write(new[] { picture[x, y].B, picture[x, y].G, picture[x, y].R });
                        if (pixelDepth == 32)
                            writer.Write(picture[x, y].A);
                    }
                }
            }
            return fileName;
        }

        /// <summary>
        /// Nothing is clipped, so the rectangle must lie inside the picture.
        /// </summary>
        private static void Fill(Color[,] picture, int x, int y, int width, int height, Color colour) {
            for (int i = x; i < x + width; ++i)
                for (int j = y; j < y + height; ++j)
                    picture[i, j] = colour;
        }

        private const string CharacterTable = "1234567890abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ- ";
        private const int CellWidth = 4;
        private const int CellHeight = 10;
        private static readonly Color[] CellColours = { Color.FromArgb(220, 0, 0), Color.FromArgb(0, 220, 0), Color.FromArgb(0, 0, 220) };
    }
}
