/*
 * Abstracts a pixel image; the decoder reads its size and pixel colours.
 */
using System.Drawing;

namespace WarcraftScreenshotReader {
    public interface IImage {
        Color GetPixel(int x, int y);

        int Height { get; }
        int Width { get; }

        Image CreateImage();

        double[,] GetPixels();
    }
}
