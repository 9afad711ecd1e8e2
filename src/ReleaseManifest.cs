namespace GaldeLio.Core;

/// <summary>A release as its signed manifest describes it: the build, its files by kind, and its notes.</summary>
public sealed record ReleaseManifest(int Build, string Version, DateTimeOffset Published,
                                     Dictionary<string, ReleaseFile> Files, List<string> Notes);

/// <summary>One downloadable file of a release, with the lowercase hex SHA-256 and byte count it must have.</summary>
public sealed record ReleaseFile(string Url, string Sha256, long Size);
