using System.Diagnostics;

namespace GaldeLio.Core;

/// <summary>
/// The running program can be <i>renamed</i> while it's open, just not
/// overwritten. So the old one is set aside as ".old" (which is also what makes
/// restoring it possible) and the new one is moved into its place; the
/// relaunched program deletes ".old" once it's up.
/// </summary>
public static class UpdateInstaller
{
    /// <param name="expectedBuild">The build number the release says is inside.
    /// The file's own embedded version is checked against it, so a manifest that
    /// no longer matches the file can't smuggle a program through. The check only
    /// runs on Windows.</param>
    public static void Install(string newExe, string exePath, int? expectedBuild)
    {
        // Checked before any file is moved, so a mismatch leaves the installed program untouched.
        if (expectedBuild is int build && OperatingSystem.IsWindows()) {
            var inFile = FileVersionInfo.GetVersionInfo(newExe).ProductVersion;
            if (AppVersion.BuildIdFrom(inFile) != build)
                throw new UpdateException($"The downloaded program isn't build {build} (it says \"{inFile}\"), so it wasn't installed.");
        }

        var old = exePath + ".old";
        try { if (File.Exists(old)) File.Delete(old); } catch (IOException) { }  // a still-locked leftover is just orphaned
        File.Move(exePath, old, overwrite: true);
        // Only this second move is guarded. If it fails, nothing sits at exePath, so the set-aside
        // copy is moved back before rethrowing.
        try {
            File.Move(newExe, exePath);
        } catch {
            File.Move(old, exePath, overwrite: true);   // put the current version back
            throw;
        }
    }

    /// <summary>Best-effort removal of a previous version's leftovers (".old" from
    /// the last update, ".download" from an attempt that never got as far as the
    /// swap). Anything locked is left alone rather than failing.</summary>
    public static void CleanUp(string exePath)
    {
        foreach (var leftover in new[] { exePath + ".old", exePath + ".download" }) {
            // Each leftover is tried on its own, so a locked ".old" doesn't stop ".download" from
            // being removed.
            try { if (File.Exists(leftover)) File.Delete(leftover); } catch { }
        }
    }
}

public sealed class UpdateException(string message) : Exception(message);
