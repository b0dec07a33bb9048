/*
 * Keeps a small per-user text log of failures and lets the user save it to a file of their choice,
 * under a header with the version and the Windows version.
 */
using System.IO;
using Microsoft.Win32;
using System.Windows;

namespace DraleNia;

internal static class Diagnostics
{
    private static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRALENIA");
    private static string LogPath => Path.Combine(DirectoryPath, "diagnostics.log");

    internal static void Record(string kind, string detail, int status = 0)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            // Once the log passes 64 KiB it is deleted before the append, so it starts again from
            // the new line instead of growing.
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 64 * 1024) File.Delete(LogPath);
            // Each entry is one line holding the UTC time in round-trip format, the kind, the
            // detail and the status, which is 0 when not given.
            File.AppendAllText(LogPath, $"{DateTime.UtcNow:O} {kind} {detail} HTTP={status}\n");
        }
        catch { }
    }

    internal static void Export(Window owner)
    {
        var dialog = new SaveFileDialog { Title = "ذخیره گزارش خطا", FileName = "DRALENIA-diagnostics.txt", Filter = "Text file|*.txt" };
        if (dialog.ShowDialog(owner) != true) return;
        try
        {
            // With no log, the export still writes the header and a placeholder line.
            var content = File.Exists(LogPath) ? File.ReadAllText(LogPath) : "No recorded errors.\n";
            File.WriteAllText(dialog.FileName, "DRALENIA 1.2.6\nWindows: " + Environment.OSVersion.Version + "\n" + content);
            NoticeWindow.Show(owner, "گزارش خطا", "گزارش ذخیره شد. می‌توانید آن را برای پشتیبانی ارسال کنید.");
        }
        catch { NoticeWindow.Show(owner, "گزارش خطا", "ذخیره گزارش ممکن نشد."); }
    }
}
