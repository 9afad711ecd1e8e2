namespace GaldeLio.Core;

// The environment that points ssh.exe's password prompt at the askpass helper: which connection's credential
// to read, whether the session is interactive or batch, and which login is being made. The variable names
// are the contract with the helper.
public static class AskPassEnvironment
{
    /// <summary>
    /// The helper must parse these exact spellings: the Guid in its default ToString form, and the
    /// mode as exactly "interactive" or "batch".
    /// </summary>
    public const string ConnectionVariable = "GALDELIO_ASKPASS_CONNECTION";
    public const string ModeVariable = "GALDELIO_ASKPASS_MODE";
    public const string TargetVariable = "GALDELIO_ASKPASS_TARGET";
    // Passed as environment variables rather than on the command line.
    public static Dictionary<string, string> For(Guid connectionId, string helperExe, bool interactive, string target) => new()
    {
        ["SSH_ASKPASS"] = helperExe,
        ["SSH_ASKPASS_REQUIRE"] = "force",
        ["DISPLAY"] = "galdelio",
        [ConnectionVariable] = connectionId.ToString(),
        [ModeVariable] = interactive ? "interactive" : "batch",
        // The "user@host" being connected to.
        [TargetVariable] = target,
    };
}
