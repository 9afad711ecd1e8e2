/*
 * Builds the remote shell command and one-line queries for an embedded collector script, and runs
 * them over an OpenSSH child process. ConnectAsync starts ssh with a command that carries a fresh
 * random marker, then skips banner output until the remote side prints the marker followed by
 * READY. Each QueryAsync writes one query to stdin under a one-slot semaphore and reads stdout
 * lines until a marker END line, which carries the status, collecting the lines in between as the
 * body. Stderr is drained in the background into a capped buffer, and its text becomes the
 * exception message when stdout closes. Any failure during a query disposes the channel and kills
 * the process.
 */
using System.Diagnostics;
using System.Text;

namespace GaldeLio.Core.Linux;

/// <summary>Status and body returned for one Linux query.</summary>
/// <param name="Status">The remote shell's operation status.</param>
/// <param name="Body">The preserved output text.</param>
public sealed record LinuxReply(int Status, string Body);

/// <summary>Builds and frames queries for the Linux protocol.</summary>
public static class LinuxProtocol
{
  /// <summary>Maximum one-query body size.</summary>
  public const int MaximumBody = 512 * 1024;

  /// <summary>
  /// Reads the embedded script afresh on every access; a missing resource makes the StreamReader
  /// constructor throw.
  /// </summary>
  public static string Script
  {
    get
    {
      using Stream stream = typeof(LinuxProtocol).Assembly.GetManifestResourceStream("GaldeLio.Core.linux-collect.sh")!;
      using StreamReader reader = new(stream);
      return reader.ReadToEnd();
    }
  }

  /// <summary>Builds the POSIX shell command run through SSH.</summary>
  /// <param name="marker">A random 128-bit marker unique to one process.</param>
  /// <returns>The nested shell command whose interactive input carries all later control and query text.</returns>
  /// <exception cref="ArgumentException">The marker is not 32 hexadecimal characters.</exception>
  public static string RemoteCommand(string marker)
  {
    // Guid "N" formatting, as used by ConnectAsync, yields exactly 32 hex digits, so generated
    // markers always pass this check.
    if (marker.Length != 32 || marker.Any(c => !char.IsAsciiHexDigit(c))) throw new ArgumentException("Invalid protocol marker.");
    string script = Script.Replace("@MARKER@", marker, StringComparison.Ordinal);
    // Each single quote becomes '\'' (close the quote, add an escaped quote, reopen), so the whole
    // script reaches sh -c as one literal argument; exec replaces the login shell.
    return "exec sh -c '" + script.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
  }

  /// <summary>
  /// Query rejects any section outside this ordinal set.
  /// </summary>
  public static readonly IReadOnlySet<string> Sections = new HashSet<string>(StringComparer.Ordinal)
  {
    "overview", "processes", "services", "logs", "files", "preview", "file-create", "folder-create", "file-delete", "file-rename",
    "service-start", "service-stop", "service-restart", "server-restart", "server-shutdown", "server-cancel-power"
  };

  /// <summary>Builds one stdin query, including the Base64 arguments for file and service requests.</summary>
  public static string Query(string section, string? path = null, string? destination = null)
  {
    // Null arguments become empty, so an empty string means "no argument" in every check below.
    path ??= ""; destination ??= "";
    if (!Sections.Contains(section)) throw new ArgumentException("Unsupported Linux request.");
    if (section is not "file-rename" && destination.Length > 0) throw new ArgumentException("This request does not accept a destination.");
    if (section.StartsWith("service-", StringComparison.Ordinal))
    {
      // A unit must end in ".service", must not start with '-', and may use only letters, digits
      // and _ . @ : - \; for example "nginx.service" passes and "-x.service" fails.
      if (path.StartsWith('-') || !path.EndsWith(".service", StringComparison.Ordinal) || Encoding.UTF8.GetByteCount(path) > 4096 || path.Any(c => !char.IsAsciiLetterOrDigit(c) && !"_.@:-\\".Contains(c)))
        throw new ArgumentException("Choose a valid .service unit.");
    }
    else if (section is "files" or "preview" or "file-create" or "folder-create" or "file-delete" or "file-rename")
    {
      // A bare "files" request sends no argument at all.
      if (section is "files" && path.Length == 0) return "files\n";
      ValidatePath(path);
      if (section == "file-rename") ValidatePath(destination);
    }
    else
    {
      if (path.Length > 0) throw new ArgumentException("This request does not accept an argument.");
      return section + "\n";
    }
    // Arguments are Base64 of their UTF-8 bytes, so spaces or newlines in paths cannot break the
    // one-line framing; for example ("files", "/etc") becomes "files L2V0Yw==\n".
    return section + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(path)) + (destination.Length == 0 ? "" : " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(destination))) + "\n";
  }

  private static void ValidatePath(string path)
  {
    // Paths must be absolute, contain no NUL and stay within 4096 UTF-8 bytes.
    if (!path.StartsWith('/') || path.Contains('\0') || Encoding.UTF8.GetByteCount(path) > 4096) throw new ArgumentException("Enter an absolute file path of at most 4096 bytes.");
  }
}

/// <summary>
/// Splits text into lines through its own buffer and keeps unread characters between calls, so
/// every read from the stream must go through the same instance.
/// </summary>
internal sealed class LinuxLineReader(TextReader reader)
{
  private readonly char[] _buffer = new char[4096];
  private int _position, _length;

  public async Task<string?> NextAsync(CancellationToken cancel)
  {
    StringBuilder line = new();
    while (true)
    {
      if (_position == _length)
      {
        _length = await reader.ReadAsync(_buffer.AsMemory(), cancel);
        _position = 0;
        // At end of stream, a final unterminated line is returned first, and null only on the next
        // call.
        if (_length == 0) return line.Length == 0 ? null : line.ToString();
      }
      char value = _buffer[_position++];
      // Trailing carriage returns are stripped so CRLF output reads the same as LF output.
      if (value == '\n') return line.ToString().TrimEnd('\r');
      // The limit is checked before appending, so 65536 characters are accepted and the next
      // character throws.
      if (line.Length >= 64 * 1024) throw new IOException("The server returned a line larger than 64 KiB.");
      line.Append(value);
    }
  }
}

/// <summary>An OpenSSH connection to one remote Linux protocol session.</summary>
public sealed class LinuxSshChannel : IDisposable
{
  private readonly Process _process;
  private readonly string _marker;
  private readonly LinuxLineReader _reader;
  /// <summary>
  /// Replies are matched to queries only by order, so just one query may be in flight.
  /// </summary>
  private readonly SemaphoreSlim _gate = new(1);
  private readonly CancellationTokenSource _closed = new();
  /// <summary>
  /// Holds the latest stderr text; the drain task and LineAsync share it under a lock.
  /// </summary>
  private readonly StringBuilder _error = new();

  /// <summary>
  /// Draining stderr from the start keeps a full stderr pipe from stalling ssh.
  /// </summary>
  private LinuxSshChannel(Process process, string marker) { _process = process; _marker = marker; _reader = new(process.StandardOutput); _ = DrainErrorsAsync(); }
  public bool IsClosed => _closed.IsCancellationRequested;

  /// <summary>Starts OpenSSH and verifies the remote sign-in output.</summary>
  public static async Task<LinuxSshChannel> ConnectAsync(string exe, IEnumerable<string> arguments, IDictionary<string, string>? environment = null, CancellationToken cancel = default)
  {
    string marker = Guid.NewGuid().ToString("N");
    ProcessStartInfo info = new(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
    foreach (string value in arguments) info.ArgumentList.Add(value);
    info.ArgumentList.Add(LinuxProtocol.RemoteCommand(marker));
    if (environment is not null) foreach (var (name, value) in environment) info.Environment[name] = value;
    Process process = Process.Start(info) ?? throw new IOException("Couldn't start SSH.");
    process.StandardInput.AutoFlush = true;
    LinuxSshChannel channel = new(process, marker);
    try
    {
      using CancellationTokenSource ready = CancellationTokenSource.CreateLinkedTokenSource(cancel, channel._closed.Token); ready.CancelAfter(TimeSpan.FromSeconds(90));
      int output = 0;
      // Banner lines are skipped but their characters (newlines excluded) are counted, and sign-in
      // fails once the count exceeds MaximumBody.
      while (output <= LinuxProtocol.MaximumBody)
      {
        string line = await channel.LineAsync(ready.Token);
        if (line == marker + " READY") return channel;
        // Skipping the marker and " ERROR " (7 characters) leaves the remote error text.
        if (line.StartsWith(marker + " ERROR ", StringComparison.Ordinal)) throw new IOException(line[(marker.Length + 7)..]);
        output += line.Length;
      }
      throw new IOException("SSH returned an oversized sign-in banner.");
    }
    catch { channel.Dispose(); throw; }
  }

  /// <summary>Runs one detail query while serializing use of the session.</summary>
  public Task<LinuxReply> QueryAsync(string section, string? path = null, CancellationToken cancel = default)
    => QueryAsync(section, path, null, cancel);

  public async Task<LinuxReply> QueryAsync(string section, string? path, string? destination, CancellationToken cancel = default)
  {
    // The 30-second limit covers waiting for the gate as well as the whole exchange.
    string query = LinuxProtocol.Query(section, path, destination); using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel, _closed.Token); timeout.CancelAfter(TimeSpan.FromSeconds(30));
    await _gate.WaitAsync(timeout.Token);
    try
    {
      await _process.StandardInput.WriteAsync(query.AsMemory(), timeout.Token);
      if (await LineAsync(timeout.Token) != _marker + " BEGIN") throw new IOException("The Linux response was out of sequence.");
      StringBuilder body = new();
      while (true)
      {
        string line = await LineAsync(timeout.Token);
        if (line.StartsWith(_marker + " END ", StringComparison.Ordinal))
        {
          // The slice skips the marker and " END " (5 characters), leaving only the status number.
          if (!int.TryParse(line[(_marker.Length + 5)..], out int status)) throw new IOException("Invalid Linux response status.");
          return new LinuxReply(status, body.ToString().TrimEnd('\n'));
        }
        // The +1 counts the newline appended after each line.
        if (body.Length + line.Length + 1 > LinuxProtocol.MaximumBody) throw new IOException("The server response exceeded 512 KiB.");
        body.Append(line).Append('\n');
      }
    }
    catch { Dispose(); throw; }
    finally { _gate.Release(); }
  }

  private async Task<string> LineAsync(CancellationToken cancel)
  {
    string? line = await _reader.NextAsync(cancel);
    if (line is not null) return line;
    // The lock is needed because the drain task may still be appending; stderr text explains why
    // the connection ended when there is any.
    lock (_error) { string message = _error.ToString().Trim(); throw new IOException(message.Length == 0 ? "The SSH connection closed." : message); }
  }

  private async Task DrainErrorsAsync()
  {
    char[] buffer = new char[2048];
    try
    {
      int count;
      // Only the most recent 16384 characters of stderr are kept.
      while ((count = await _process.StandardError.ReadAsync(buffer)) > 0)
        lock (_error) { _error.Append(buffer, 0, count); if (_error.Length > 16384) _error.Remove(0, _error.Length - 16384); }
    }
    catch (Exception) { }
  }

  public void Dispose()
  {
    // Repeated calls return here without touching the process again.
    if (_closed.IsCancellationRequested) return;
    _closed.Cancel();
    // Kill(true) also ends child processes; errors here are ignored so disposal still completes.
    try { if (!_process.HasExited) _process.Kill(true); } catch { }
    _process.Dispose();
  }
}
