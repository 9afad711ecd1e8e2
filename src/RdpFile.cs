/*
 * Builds the text of a .rdp file from a connection's host, port, screen, clipboard and drive
 * settings, one "name:type:value" line each. The lines are joined with CRLF and end with one.
 */
namespace GaldeLio.Core;

public static class RdpFile
{
    public static string Contents(Connection c)
    {
        var user = c.RdpDomain.Length == 0 || c.Username.Length == 0 ? c.Username : c.RdpDomain + @"\" + c.Username;
        List<string> lines =
        [
            $"full address:s:{c.Host}:{c.Port}",
            $"screen mode id:i:{(c.RdpFullScreen ? 2 : 1)}",
            $"use multimon:i:{(c.RdpMultiMonitor ? 1 : 0)}",
            $"desktopwidth:i:{c.RdpWidth}",
            $"desktopheight:i:{c.RdpHeight}",
            "session bpp:i:32",
            "dynamic resolution:i:1",
            "smart sizing:i:1",
            $"redirectclipboard:i:{(c.RdpShareClipboard ? 1 : 0)}",
            "audiomode:i:0",
            "autoreconnection enabled:i:1",
            "prompt for credentials:i:0",
            "connection type:i:7",
            "networkautodetect:i:1",
        ];
        if (user.Length > 0)
        {
            lines.Add("username:s:" + user);
        }
        if (c.RdpRedirectDrives)
        {
            lines.Add("drivestoredirect:s:*");
        }
        return string.Join("\r\n", lines) + "\r\n";
    }
}
