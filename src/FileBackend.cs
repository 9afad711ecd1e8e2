namespace GaldeLio.Core;

/// <summary>
/// File transfer between here and a remote computer: listing, uploading, downloading and
/// creating or deleting folders.
/// </summary>
public interface IFileBackend
{
    /// <summary>Whatever a new browser opens in when there is nowhere better: the account's home directory.</summary>
    Task<string> HomeAsync();
    Task<List<RemoteEntry>> ListAsync(string path);
    Task DownloadAsync(string remotePath, string localPath);
    /// <summary>
    /// Downloads several files at once. Pairs are (remote, local).
    /// </summary>
    Task DownloadFilesAsync(IReadOnlyList<(string RemotePath, string LocalPath)> files);

    Task UploadAsync(string localPath, string remoteDirectory);
    /// <summary>Uploads one file under the given remote path. Sibling of <see cref="DownloadAsync(string,string)"/>.</summary>
    Task UploadFileToAsync(string localPath, string remotePath);
    /// <summary>Uploads several files at once; pairs are (local, remote) — an explicit remote path, unlike <see cref="UploadAsync(string,string)"/>, whose remote name comes from the local file's own name.</summary>
    async Task UploadFilesAsync(IReadOnlyList<(string LocalPath, string RemotePath)> files)
    {
        // One at a time: a backend with a real batch overrides this.
        foreach (var f in files)
        {
            // "Stopped." is the exact text ProcessRunner uses for cancellation; changing either
            // one breaks this filter. Exceptions other than BackendException end the batch.
            try { await UploadFileToAsync(f.LocalPath, f.RemotePath); }
            // A failed file is skipped so the rest still go; a cancelled transfer stops the
            // whole batch.
            catch (BackendException e) when (e.Message != "Stopped.") { }
        }
    }

    Task MakeDirectoryAsync(string path);
    Task DeleteAsync(string path, bool isDirectory);

    /// <summary>Stops whatever is running in a background shell, which nothing else can reach.</summary>
    void CancelAll();
}

/// <summary>
/// Runs a process and returns what it printed, with its output and error read concurrently.
/// The concurrency is the point, not a nicety: a child that fills its own pipe blocks until
/// something reads the other end.
/// </summary>
public static class ProcessRunner
{
    public static async Task<string> RunAsync(
        string exe,
        IEnumerable<string> args,
        string? input = null,
        IDictionary<string, string>? env = null,
        TimeSpan? timeout = null,
        CancellationToken cancel = default)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo(exe)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
            // UTF-8 without a byte-order mark, not the console code page, so names outside ASCII reach sftp and curl intact.
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
        };
        foreach (var a in args) startInfo.ArgumentList.Add(a);   // never re-split a space-joined string
        // These entries are added to the inherited environment and override any of the same name.
        if (env != null) foreach (var (k, v) in env) startInfo.Environment[k] = v;

        using var p = new System.Diagnostics.Process { StartInfo = startInfo };
        try { p.Start(); }
        catch (Exception e) { throw new BackendException($"Couldn't start {Path.GetFileName(exe)}: {e.Message}"); }

        // Both readers start before the input is written, so a child that prints a lot before
        // reading stdin can't deadlock against us.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        try
        {
            if (input != null) await p.StandardInput.WriteAsync(input);
            // Closing stdin gives the child end-of-input. A batch read from "-" runs until it sees
            // that.
            p.StandardInput.Close();
        }
        catch (IOException) { }   // the program may have exited before reading everything

        // With no timeout, only the caller's token can stop the wait.
        using var timer = new CancellationTokenSource(timeout ?? Timeout.InfiniteTimeSpan);
        using var either = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancel);
        try { await p.WaitForExitAsync(either.Token); }
        catch (OperationCanceledException)
        {
            // Kill can throw if the process has already exited; the result is the same.
            try { p.Kill(entireProcessTree: true); } catch { }
            throw new BackendException(cancel.IsCancellationRequested
                ? "Stopped." : $"{Path.GetFileName(exe)} took too long and was stopped.");
        }

        // After exit the pipes close, so both reads complete.
        var output = await stdout;
        var stderrText = (await stderr).Trim();
        if (p.ExitCode != 0)
            throw new BackendException(stderrText.Length > 0 ? stderrText : $"{Path.GetFileName(exe)} failed (exit {p.ExitCode})");
        return output;
    }
}

/// <summary>
/// File transfer over the same ssh and sftp programs a terminal would use.
///
/// The point of using those programs is that they already know this user's setup — the right
/// account, keys, a bastion, anything in their ssh configuration.
/// </summary>
public sealed class SftpBackend(
    Func<Connection> connection,
    Func<Connection, Task<IDictionary<string, string>?>> askPassEnvironment,
    string? sftpExe = null) : IFileBackend
{
    private readonly Func<Connection> _connection = connection;
    private readonly Func<Connection, Task<IDictionary<string, string>?>> _askPassEnvironment = askPassEnvironment;
    private readonly string _exe = sftpExe ?? SshCommand.SftpExe;

    /// <summary>
    /// Controls this backend's sftp sessions, so everything sharing it can be stopped at once.
    /// </summary>
    /// <remarks>
    /// Cancellation gets a new source and cancels the old one rather than cancelling in place,
    /// so sessions started afterwards are not affected.
    /// </remarks>
    private CancellationTokenSource _cancel = new();

    /// <summary>
    /// Stops every sftp session this backend has running, and leaves it able to start new ones.
    /// </summary>
    public void CancelAll()
    {
        // The new source is installed before the old one is cancelled, so a session starting
        // during the call picks up a fresh token.
        var spent = _cancel;
        _cancel = new CancellationTokenSource();
        spent.Cancel();
    }

    private async Task<string> BatchAsync(params string[] commands)
    {
        var connection = _connection();
        // The token is taken before awaiting the password environment, so CancelAll during that
        // wait still stops this session.
        var cancel = _cancel.Token;
        // The environment that answers a password prompt, if a password is stored.
        var askPass = await _askPassEnvironment(connection);
        var args = new List<string>();
        // A stored password isn't an interactive batch — askPass carries it — but sftp's own
        // default is BatchMode=yes, which refuses the askpass prompt outright.
        if (askPass != null) args.AddRange(["-o", "BatchMode=no"]);
        // Ten seconds to connect. One password prompt means a wrong password fails at once instead
        // of asking again.
        args.AddRange(["-o", "ConnectTimeout=10", "-o", "NumberOfPasswordPrompts=1"]);
        // GALDELIO_SFTP_DEBUG=1 adds sftp's -v. Off by default so ordinary diagnostics don't
        // pick up ssh's identity probing.
        if (Environment.GetEnvironmentVariable("GALDELIO_SFTP_DEBUG") == "1") args.Insert(0, "-v");
        // The key path is expanded before sftp sees it.
        if (connection.IdentityFile.Length > 0)
            args.AddRange(["-i", SshCommand.ExpandKeyPath(connection.IdentityFile)]);
        // sftp takes the port by a different flag than ssh does (-P, not -p).
        if (connection.Port != 22) args.AddRange(["-P", connection.Port.ToString()]);
        // -b - reads the batch from stdin instead of an interactive session.
        args.AddRange(["-b", "-"]);
        // Extra options go before "--"; the target after it is never read as an option, even if it
        // starts with '-'.
        args.AddRange(SshCommand.SftpCompatible(connection.ExtraArgs));
        args.AddRange(["--", connection.Target]);
        // A generous timeout, and cancellable: a remote call may be a directory listing on a slow
        // link or a file of whatever size at SFTP's rate.
        return await ProcessRunner.RunAsync(
            _exe, args, string.Join("\n", commands) + "\n", askPass,
            timeout: TimeSpan.FromMinutes(30), cancel: cancel);
    }

    /// <summary>
    /// Quotes a path for the batch commands, refusing control characters.
    /// </summary>
    public static string Q(string s)
    {
        // A line break inside a name would end the command and start another batch line.
        RemoteName.CheckNoControlCharacters(s);
        // Backslashes are escaped before quotes; the other order would double the quote's own
        // escape. a"b\c becomes "a\"b\\c".
        return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    public async Task<string> HomeAsync()
    {
        // sftp's `pwd` answers with the directory the connection opened in. Without an answer
        // the root is used.
        foreach (var line in (await BatchAsync("pwd")).Split('\n'))
        {
            // sftp answers `pwd` with a line like "Remote working directory: /path". Trim also
            // drops a trailing \r.
            if (line.Contains("working directory:"))
            {
                var idx = line.IndexOf(": ", System.StringComparison.Ordinal);
                if (idx >= 0) return line[(idx + 2)..].Trim();
            }
        }
        return "/";
    }

    public async Task<List<RemoteEntry>> ListAsync(string path)
        => ListingParser.Parse(await BatchAsync($"ls -la {Q(path)}"));

    /// <summary>
    /// sftp's own <c>get</c>/<c>put</c> batch form treats backslash as an escape character, so a
    /// local Windows path like <c>C:\Users\...</c> gets its backslashes eaten ("unknown escape
    /// character Users", "Couldn't canonicalize") — the batch mis-parses instead of opening the
    /// file. Forward slashes pass through unscathed and Windows' file APIs accept them just as
    /// well.
    /// </summary>
    private static string LocalForSftp(string localPath) => localPath.Replace('\\', '/');

    /// <summary>
    /// Without a '-' prefix, a failed get ends the batch and sftp reports failure.
    /// </summary>
    public Task DownloadAsync(string remotePath, string localPath)
        => BatchAsync($"get {Q(remotePath)} {Q(LocalForSftp(localPath))}");

    public async Task DownloadFilesAsync(IReadOnlyList<(string RemotePath, string LocalPath)> files)
    {
        // An empty selection starts no session.
        if (files.Count == 0) return;
        // One sftp session for the whole selection: the commands run in order over one
        // connection, which is where the file-at-a-time approach lost most of the link.
        await BatchAsync([.. files.Select(
            f => $"-get {Q(f.RemotePath)} {Q(LocalForSftp(f.LocalPath))}")]);
    }

    public Task UploadAsync(string localPath, string remoteDirectory)
        => BatchAsync($"put -r {Q(LocalForSftp(localPath))} {Q(remoteDirectory.TrimEnd('/') + "/" + Path.GetFileName(localPath))}");

    public Task UploadFileToAsync(string localPath, string remotePath)
        => BatchAsync($"put {Q(LocalForSftp(localPath))} {Q(remotePath)}");

    public async Task UploadFilesAsync(IReadOnlyList<(string LocalPath, string RemotePath)> files)
    {
        if (files.Count == 0) return;
        // One sftp session for the whole selection, as with downloads.
        await BatchAsync([.. files.Select(
            f => $"-put {Q(LocalForSftp(f.LocalPath))} {Q(f.RemotePath)}")]);
    }

    public Task MakeDirectoryAsync(string path)
        => BatchAsync($"mkdir {Q(path)}");

    public Task DeleteAsync(string path, bool isDirectory)
        => BatchAsync($"{(isDirectory ? "rmdir" : "rm")} {Q(path)}");
}
