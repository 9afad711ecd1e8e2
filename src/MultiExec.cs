namespace GaldeLio.Core;

/// <summary>
/// Multi Exec targeting: everything typed is broadcast only to other sessions that are alive
/// and have the flag on. The session being typed in is always included.
/// </summary>
public static class MultiExec
{
    /// <summary>
    /// Keeps the order of the sessions passed in. The source is added last, only if absent, even
    /// when it is dead or has broadcasting off. Contains uses T's equality.
    /// </summary>
    public static List<T> Targets<T>(IEnumerable<T> sessions, T source) where T : class, IBroadcastTarget
    {
        List<T> list = [.. sessions.Where(s => s.HasTerminal && s.ReceivesBroadcast && s.IsAlive)];
        if (!list.Contains(source))
        {
            list.Add(source);
        }
        return list;
    }
}
