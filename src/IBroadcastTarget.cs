/*
 * Describes a target by three read-only flags: terminal present, receives broadcasts, alive.
 */
namespace GaldeLio.Core;

public interface IBroadcastTarget
{
    bool HasTerminal { get; }
    bool ReceivesBroadcast { get; }
    bool IsAlive { get; }
}
