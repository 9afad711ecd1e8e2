/*
 * Checks two pure CloudShellClient helpers: which shell a session asks for, and how the terminal's
 * WebSocket address is built from the console URL, an optional socket URI and the terminal id.
 */
using GaldeLio.Core;

namespace GaldeLio.Core.Tests;

public class CloudShellPiecesTests
{
    /// <summary>
    /// The connection's own setting wins if it names a known shell, in any case or padding;
    /// otherwise the account's preference is used, and with neither (zsh with an empty preference)
    /// the result is pwsh.
    /// </summary>
    [Theory]
    [InlineData(" Bash ", "pwsh", "bash")]
    [InlineData("", "BASH", "bash")]
    [InlineData("zsh", "", "pwsh")]
    [InlineData("", null, "pwsh")]
    public void ShellIsTheConnectionsThenTheAccounts(string configured, string? preferred, string shell) =>
        Assert.Equal(shell, CloudShellClient.ChooseShell(configured, preferred));

    [Fact]
    public void TerminalSocketAddresses()
    {
        Assert.Equal("wss://console.example/terminals/t1", CloudShellClient.SocketUri("https://console.example", null, "t1"));
        Assert.Equal("ws://127.0.0.1:5080/azure/console/terminals/t1", CloudShellClient.SocketUri("http://127.0.0.1:5080/azure/console/", "ignored", "t1"));
        // Unlike the first two, these console URLs need a socket URI on the same host plus a path
        // segment, and $hc is put before that segment; a missing socket URI, one on another host,
        // or a console with no path throws.
        Assert.Equal("wss://cc.servicebus.windows.net/$hc/cc-1/terminals/t1",
            CloudShellClient.SocketUri("https://cc.servicebus.windows.net/cc-1/", "wss://cc.servicebus.windows.net/cc-1/abc", "t1"));
        Assert.Throws<CloudShellException>(() => CloudShellClient.SocketUri("https://cc.servicebus.windows.net/cc-1/", null, "t1"));
        Assert.Throws<CloudShellException>(() => CloudShellClient.SocketUri("https://cc.servicebus.windows.net/cc-1/", "wss://elsewhere/cc-1/abc", "t1"));
        Assert.Throws<CloudShellException>(() => CloudShellClient.SocketUri("https://cc.servicebus.windows.net/", "wss://cc.servicebus.windows.net", "t1"));
    }
}
