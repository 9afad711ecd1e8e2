/*
 * Reports a size pair and fills a caller-supplied BGRA byte buffer, returning a bool.
 */
namespace GaldeLio.Core.Share;

public interface IScreenSource
{
    (int, int) Size { get; }
    bool Capture(byte[] bgra, int width, int height);
}
