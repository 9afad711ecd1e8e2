// Lists a saved connections file by group, then prints the ssh command line for a quick-connect text.
// Usage: dotnet run --project example -- [connections.json] [quick-connect text]
using GaldeLio.Core;

var store = new ConnectionStore(args.Length > 0 && args[0].Length > 0 ? args[0] : null);
Console.WriteLine($"Saved connections in {store.FilePath}:");
if (store.Problem is { } problem) Console.WriteLine("  " + problem);
foreach (var group in store.Groups)
{
    Console.WriteLine(group.Length > 0 ? group : "(no group)");
    foreach (var c in store.InGroup(group, ""))
        Console.WriteLine($"  {c.DisplayName}: {c.Summary}");
}

if (args.Length > 1)
{
    if (Connection.ParseQuick(args[1]) is { } quick)
        Console.WriteLine(CommandLine.Join("ssh", SshCommand.Arguments(quick, false)));
    else
        Console.WriteLine($"\"{args[1]}\" isn't a connection GaldeLio can open: type a host, user@host or a kind and a host.");
}
