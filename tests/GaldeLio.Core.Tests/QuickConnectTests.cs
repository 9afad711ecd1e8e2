using GaldeLio.Core;

namespace GaldeLio.Core.Tests;

public class QuickConnectTests
{
    [Fact]
    public void QuickConnectTextBecomesAConnection()
    {
        var c = Connection.ParseQuick("sftp a@b@files.example:2222")!;
        Assert.Equal((ConnectionKind.Sftp, "a@b", "files.example", 2222), (c.Kind, c.Username, c.Host, c.Port));
        Assert.Equal("SFTP · a@b@files.example:2222", c.Summary);
    }
}
