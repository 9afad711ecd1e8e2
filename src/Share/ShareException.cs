namespace GaldeLio.Core.Share;

/// <summary>A remote-access failure whose message the user can read.</summary>
public sealed class ShareException(string message, bool computerUnavailable = false) : Exception(message)
{
    /// <summary>The computer isn't waiting at the relay (asleep or offline), so waking it may help.</summary>
    public bool ComputerUnavailable { get; } = computerUnavailable;
}
