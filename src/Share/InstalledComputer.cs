namespace GaldeLio.Core.Share;

// A computer set up for unattended access: its id, its name and its operating system.
public sealed record InstalledComputer(string Id, string Name, string Os);
