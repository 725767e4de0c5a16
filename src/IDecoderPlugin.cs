/*
 * Receives each message the screenshot decoder reads with a valid checksum.
 */
namespace WarcraftScreenshotReader {
    public interface IDecoderPlugin {
        void ScreenshotDecoded(string code);
    }
}
