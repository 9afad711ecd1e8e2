namespace GaldeLio.Core;

// The FTP leg of the file backend, over the system curl.exe: folder listing, uploads and downloads.
// Stateless per command: one curl process per operation. Deletes and folder creation go through
// curl's own FTP commands, with the same credentials and TLS setting.
public sealed class FtpBackend : IFileBackend
{
    private readonly Func<Connection> _connection;
    private readonly ICredentialStore _credentials;
    private readonly string _exe;
    private CancellationTokenSource _cancel = new();

    public FtpBackend(Func<Connection> connection, ICredentialStore credentials, string? curlExe = null)
    {
        _connection = connection;
        _credentials = credentials;
        _exe = curlExe ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "curl.exe");
    }

    /// <summary>
    /// The fresh source is swapped in before the old one is cancelled. Commands already running
    /// hold the old token and stop; commands started afterwards run under the new one.
    /// </summary>
    public void CancelAll()
    {
        var previous = _cancel;
        _cancel = new CancellationTokenSource();
        previous.Cancel();
    }

    /// <summary>
    /// Each segment is escaped on its own, so '/' still separates folders while spaces, '#' or '?'
    /// in a name are percent-encoded. Empty segments are dropped: "/a//b/" becomes "a/b".
    /// </summary>
    private string Url(string path, bool directory)
    {
        var c = _connection();
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString).ToList();
        // The credentials stay out of the URL: username@host in it would fail with "not a correctly
        // formatted URL" the moment someone typed an @ in their user name.
        var url = $"ftp://{UrlHost(c.Host)}:{c.Port}/" + string.Join('/', segments);
        if (directory && segments.Count > 0) url += "/";  // a listing wants the trailing slash
        return url;
    }

    // An IPv6 host must be bracketed in a URL or curl reads its colons as the port. Connection.Host itself
    // stays bare.
    private static string UrlHost(string host) => host.Contains(':') && !host.StartsWith('[') ? "[" + host + "]" : host;

    // The password goes in through curl's --config on stdin, as one quoted "user" directive: "user:pass!"
    // fails curl's URL parsing, and a backslash is an escape character inside a config string.
    private Task<string> CurlAsync(params string[] args)
    {
        var c = _connection();
        var config = "";
        if (c.Username.Length > 0)
        {
            // With no stored password the user directive is still sent, with an empty password
            // after the colon.
            var pass = (c.HasPassword ? _credentials.Get(c.Id) : null) ?? "";
            // Backslashes are doubled before quotes are escaped. Reversing the order would double
            // the backslash just added for each quote. Example: a"b\c becomes a\"b\\c.
            var user = (c.Username + ":" + pass).Replace("\\", "\\\\").Replace("\"", "\\\"");
            config = "user = \"" + user + "\"\n";
        }
        // "-K -" makes curl read the config string above from stdin, so the password never appears
        // in the process's arguments. "-g" keeps [ ] and { } in local paths and URLs from being read as globs.
        var a = new List<string> { "-sS", "-g", "--ftp-pasv", "--connect-timeout", "15", "-K", "-" };
        if (c.FtpUseTls) a.Add("--ssl-reqd");
        a.AddRange(args);
        return ProcessRunner.RunAsync(_exe, a, config, null, TimeSpan.FromMinutes(30), _cancel.Token);
    }

    private static string Relative(string path)
    {
        RemoteName.CheckNoControlCharacters(path);
        // The leading slash is stripped ("/a//b/" becomes "a/b"), so the FTP command names the
        // path relative to the login folder that the "/" URL opens.
        return string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries));
    }

    public Task<string> HomeAsync() => Task.FromResult("/");

    public async Task<List<RemoteEntry>> ListAsync(string path) => ListingParser.Parse(await CurlAsync(Url(path, directory: true)));

    public Task DownloadAsync(string remotePath, string localPath) => CurlAsync("-o", localPath, Url(remotePath, directory: false));

    // Several files one after another, one curl run each.
    public async Task DownloadFilesAsync(IReadOnlyList<(string RemotePath, string LocalPath)> files)
    {
        // The token is taken first: CancelAll swaps in a fresh source before cancelling this one.
        var cancel = _cancel.Token;
        var failed = 0;
        foreach (var (remotePath, localPath) in files)
        {
            try { await DownloadAsync(remotePath, localPath); }   // one unreadable name needn't end the whole copy
            catch (BackendException) when (!cancel.IsCancellationRequested) { failed++; }
        }
        // This is thrown only after every file has been tried.
        if (failed > 0) throw new BackendException($"{failed} file(s) couldn't be downloaded.");
    }

    // A folder is uploaded level by level: each remote folder is created before the files that go into it.
    public async Task UploadAsync(string localPath, string remoteDirectory)
    {
        if (Directory.Exists(localPath))
        {
            var cancel = _cancel.Token;
            // Trailing separators are trimmed first; otherwise GetFileName of "C:\x\" would be
            // empty and the folder name lost.
            var top = remoteDirectory.TrimEnd('/') + "/" + Path.GetFileName(localPath.TrimEnd('\\', '/'));
            // A failure here is swallowed because the folder may already exist on the server.
            await MakeDirectoryIfMissingAsync(top);
            var failed = 0;   // a file that won't go up needn't strand the rest of the folder
            foreach (var e in FileSync.ListLocal(localPath, recursive: true))
            {
                var remote = top + "/" + e.Path;
                if (e.IsDirectory) await MakeDirectoryIfMissingAsync(remote);
                else
                {
                    try { await UploadFileToAsync(Path.Combine(localPath, e.Path.Replace('/', Path.DirectorySeparatorChar)), remote); }
                    catch (BackendException) when (!cancel.IsCancellationRequested) { failed++; }
                }
            }
            // This is thrown only after every file has been tried.
            if (failed > 0) throw new BackendException($"{failed} file(s) in {Path.GetFileName(localPath)} couldn't be uploaded.");
        }
        else
        {
            var u = Url(remoteDirectory, directory: true);
            // A URL ending in "/" makes curl name the uploaded file after the local file.
            await CurlAsync("-T", localPath, u.EndsWith('/') ? u : u + "/");
        }
    }

    private async Task MakeDirectoryIfMissingAsync(string path)
    {
        var cancel = _cancel.Token;
        try { await MakeDirectoryAsync(path); }
        catch (BackendException) when (!cancel.IsCancellationRequested) { }
    }

    public Task UploadFileToAsync(string localPath, string remotePath) => CurlAsync("-T", localPath, Url(remotePath, directory: false));

    // Control characters are refused before the path reaches an FTP command, where a line break would
    // start another command.
    public Task MakeDirectoryAsync(string path) => CurlAsync("--list-only", "-Q", "MKD " + Relative(path), Url("/", directory: true));

    /// <summary>
    /// The -Q command is sent before the transfer, and the transfer itself is just a name listing
    /// of the root whose output is ignored. The sync plan deletes a folder's contents before the
    /// folder.
    /// </summary>
    public Task DeleteAsync(string path, bool isDirectory) => CurlAsync("--list-only", "-Q", (isDirectory ? "RMD" : "DELE") + " " + Relative(path), Url("/", directory: true));
}
