/*
 * Starts a real sshd and a pyftpdlib FTP server on loopback, each on its own free port, with all
 * keys, config and the FTP root in one temporary directory. The constructor generates keys, writes
 * the sshd config and starts both servers. It returns only after each port accepts a TCP
 * connection, so a test never meets a server that is still starting. The helper methods hand tests
 * connections and backends pointed at these servers. The FTP password goes into the shared
 * in-memory credential store, where the FTP backend looks it up. Dispose kills both server process
 * trees and deletes the directory.
 */
using System.Diagnostics;
using System.Net.Sockets;
using GaldeLio.Core;

namespace GaldeLio.Core.Tests;

/// <summary>Debian's sshd and pyftpdlib on 127.0.0.1, started once for the tests that need a real server.</summary>
public sealed class Servers : IDisposable
{
    /// <summary>
    /// The password holds a space, a backslash and a double quote, so a login only succeeds if all
    /// three reach the server unaltered.
    /// </summary>
    public const string FtpUser = "galdelio", FtpPassword = "ftp pass\\\"word";
    private readonly List<Process> _processes = [];
    public string Dir { get; } = Directory.CreateTempSubdirectory("galdelio-servers").FullName;
    /// <summary>
    /// The port is found free when the fixture is created and is only taken later, when sshd binds
    /// it.
    /// </summary>
    public int SshPort { get; } = UpdateTests.FreePort();
    public int FtpPort { get; } = UpdateTests.FreePort();
    public string Key => Path.Combine(Dir, "id_ed25519");
    public string FtpRoot => Path.Combine(Dir, "ftp");
    public MemoryCredentialStore Credentials { get; } = new();

    public Servers()
    {
        // Both keys have an empty passphrase (-N ""), so neither sshd nor the client ever prompts.
        Run("/usr/bin/ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(Dir, "host_key"));
        Run("/usr/bin/ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Key);
        // The client's own public key is the only authorized key, so the key at Key is the one
        // login that works.
        File.Copy(Key + ".pub", Path.Combine(Dir, "authorized_keys"));
        // Password logins are off, so sshd accepts key logins only. StrictModes is off so that
        // sshd does not check the permissions of the temporary directory, and PAM is off so that
        // no system login setup is needed.
        File.WriteAllText(Path.Combine(Dir, "sshd_config"), $"""
            Port {SshPort}
            ListenAddress 127.0.0.1
            HostKey {Dir}/host_key
            AuthorizedKeysFile {Dir}/authorized_keys
            PidFile {Dir}/sshd.pid
            PermitRootLogin prohibit-password
            PasswordAuthentication no
            StrictModes no
            UsePAM no
            Subsystem sftp internal-sftp
            """);
        // sshd refuses to start if its privilege separation directory is missing.
        Directory.CreateDirectory("/run/sshd");
        Directory.CreateDirectory(FtpRoot);
        // -D keeps sshd in the foreground so the process can be tracked and killed; -e sends its
        // log to stderr.
        Start("/usr/sbin/sshd", "-D", "-e", "-f", Path.Combine(Dir, "sshd_config"));
        // -w allows writes and -d makes FtpRoot the top of the FTP tree, so a folder under FtpRoot
        // appears to clients as "/name".
        Start("/usr/bin/python3", "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", FtpPort.ToString(), "-w", "-d", FtpRoot, "-u", FtpUser, "-P", FtpPassword);
        // Both servers are started before either wait, so their startups overlap.
        WaitFor(SshPort);
        WaitFor(FtpPort);
    }

    /// <summary>A saved connection pointing at the local sshd as the current user.</summary>
    public Connection Ssh(ConnectionKind kind = ConnectionKind.Ssh) => new()
    {
        Kind = kind, Host = "127.0.0.1", Port = SshPort, Username = Environment.UserName, IdentityFile = Key,
        ExtraArgs = "-o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null -o LogLevel=ERROR",
    };

    /// <summary>
    /// A null password is stored as an empty string. Every call makes a new connection Id, so each
    /// call stores its own credential.
    /// </summary>
    public Connection Ftp(string? password = FtpPassword)
    {
        var c = new Connection { Kind = ConnectionKind.Ftp, Host = "127.0.0.1", Port = FtpPort, Username = FtpUser, HasPassword = true };
        Credentials.Save(c.Id, password ?? "");
        return c;
    }

    public SftpBackend Sftp(Connection? c = null)
    {
        c ??= Ssh(ConnectionKind.Sftp);
        // The second delegate always completes with null.
        return new SftpBackend(() => c, _ => Task.FromResult<IDictionary<string, string>?>(null), "/usr/bin/sftp");
    }

    public FtpBackend FtpBackend(Connection? c = null)
    {
        c ??= Ftp();
        // It shares Credentials with Ftp(), so the password saved there is the one the backend
        // finds.
        return new FtpBackend(() => c, Credentials, "/usr/bin/curl");
    }

    /// <summary>A backend and where its folder for one test is, both as the server names it and on this disk.</summary>
    public (IFileBackend Backend, string Remote, string OnDisk) Folder(string backend, string name)
    {
        // FTP folders go under FtpRoot and SFTP folders straight under Dir.
        var onDisk = Directory.CreateDirectory(Path.Combine(backend == "ftp" ? FtpRoot : Dir, name)).FullName;
        // Over FTP the remote path is relative to the FTP root. sshd runs on this machine, so over
        // SFTP the remote path and the on-disk path are the same.
        return backend == "ftp" ? (FtpBackend(), "/" + name, onDisk) : (Sftp(), onDisk, onDisk);
    }

    private static void Run(string exe, params string[] args)
    {
        // Blocks until the tool exits. The exit code is not read.
        using var p = Process.Start(exe, args);
        p.WaitForExit();
    }

    private void Start(string exe, params string[] args)
    {
        var info = new ProcessStartInfo(exe) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        var p = Process.Start(info)!;
        // Output is redirected and read asynchronously into empty handlers, which keeps draining
        // the pipes so that a full pipe buffer cannot stall a server.
        p.ErrorDataReceived += (_, _) => { };
        p.OutputDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();
        _processes.Add(p);
    }

    private static void WaitFor(int port)
    {
        // Up to 100 tries with 100 ms between them gives each server about ten seconds to start
        // listening.
        for (var i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException($"Nothing answered on port {port}.");
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. The exception caught here is the one thrown when
        // the process has already gone.
        foreach (var p in _processes) { try { p.Kill(true); } catch (InvalidOperationException) { } p.Dispose(); }
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// Every test class marked with the "servers" collection shares one Servers instance, which is
/// created before the first such test and disposed after the last.
/// </summary>
[CollectionDefinition("servers")]
public sealed class ServersCollection : ICollectionFixture<Servers>;
