/*
 * Saves and restores the window's bounds and maximized state as JSON in the per-user folder.
 * Restore first sets a default size of 96% of the work area, capped at 1664×1105. It replaces that
 * only with saved bounds that pass every check.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace DraleNia;

internal static class WindowPreferences
{
    private record Data(double Left, double Top, double Width, double Height, bool Maximized);
    private static string PathName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRALENIA", "window.json");

    internal static void Restore(Window w)
    {
        w.Width = Math.Min(1664, SystemParameters.WorkArea.Width * 0.96);
        w.Height = Math.Min(1105, SystemParameters.WorkArea.Height * 0.96);
        try
        {
            var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(PathName));
            // Saved bounds are ignored if any value is not finite, smaller than 760×560, or partly
            // outside the virtual screen, for example a window saved on a monitor that is now
            // gone. A missing or unreadable file ends in the catch and also keeps the defaults.
            if (d == null || !double.IsFinite(d.Left) || !double.IsFinite(d.Top) || !double.IsFinite(d.Width) || !double.IsFinite(d.Height) || d.Width < 760 || d.Height < 560 || d.Left < SystemParameters.VirtualScreenLeft || d.Top < SystemParameters.VirtualScreenTop || d.Left + d.Width > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth || d.Top + d.Height > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight) return;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = d.Left; w.Top = d.Top; w.Width = d.Width; w.Height = d.Height;
            // Normal bounds are set before maximizing, so leaving the maximized state returns to
            // them.
            if (d.Maximized) w.WindowState = WindowState.Maximized;
        }
        catch { }
    }

    internal static void Save(Window w)
    {
        try
        {
            // For a maximized or minimized window, RestoreBounds gives the normal-state rectangle,
            // so that rectangle is what gets stored.
            var b = w.WindowState == WindowState.Normal ? new Rect(w.Left, w.Top, w.Width, w.Height) : w.RestoreBounds;
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            File.WriteAllText(PathName, JsonSerializer.Serialize(new Data(b.Left, b.Top, b.Width, b.Height, w.WindowState == WindowState.Maximized)));
        }
        catch { }
    }
}
