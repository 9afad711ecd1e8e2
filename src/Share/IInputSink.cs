/*
 * Takes pointer position and buttons, key symbols going down or up, and clipboard text.
 */
namespace GaldeLio.Core.Share;

public interface IInputSink
{
    void Pointer(int x, int y, int buttons);
    void Key(uint keysym, bool down);
    void Clipboard(string text);
}
