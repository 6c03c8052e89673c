/*
 * Tests whether a file is held open elsewhere by trying to open it exclusively; a null, blank or
 * missing path counts as unlocked, and either caught open failure returns true with a German
 * message naming the file.
 */
using System.IO;

namespace AppUpdates;

internal static class FileLockChecker
{
    public static bool IsFileLocked(string? workbookPath, out string reason)
    {
        reason = string.Empty;
        var normalizedPath = (workbookPath ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedPath) || !File.Exists(normalizedPath))
        {
            return false;
        }

        try
        {
            // FileShare.None makes the open fail while any other handle on the file is open, and
            // the discard variable closes the stream at once.
            using var _ = new FileStream(normalizedPath, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            reason = "Datei gesperrt: " + Path.GetFileName(normalizedPath) + " ist aktuell geöffnet (z. B. in Excel).";
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            reason = "Datei gesperrt: " + Path.GetFileName(normalizedPath) + " ist schreibgeschützt oder wird von einem Programm verwendet.";
            return true;
        }
    }
}
