/*
 * Switches the app between dark and light palettes by replacing shared brush resources, and sets a
 * DWM attribute on the window's native handle to match.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace DraleNia;

internal static class DesktopTheme
{
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    /// <summary>
    /// Last palette applied; null until the first call, so the first call always writes brushes and
    /// later calls in the same mode only set the window attribute.
    /// </summary>
    private static bool? dark;

    internal static void Apply(Window window, bool useDark)
    {
        if (dark != useDark)
        {
            dark = useDark;
            var values = useDark
                ? new[] { "#10121E", "#0B0D17", "#292E47", "#251947", "#EDECFA", "#969BB8", "#181B2C", "#A17AFF", "#211A38", "#D5C5FF", "#30234C", "#3B2A59" }
                : new[] { "#FFFFFF", "#F6F5FB", "#E3D8F9", "#F2EBFF", "#202750", "#78689A", "#F8F6FC", "#7541E8", "#F4F0FF", "#5637A0", "#EAE2FF", "#DACEFF" };
            // Keys and both colour arrays pair up by index, and each key gets a Brush suffix, so
            // "Accent" is stored as AccentBrush.
            var keys = new[] { "Surface", "Background", "Border", "AccentSurface", "Text", "Muted", "Card", "Accent", "ButtonBackground", "ButtonText", "ButtonHover", "ButtonPressed" };
            for (var i = 0; i < keys.Length; i++)
                Application.Current.Resources[keys[i] + "Brush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(values[i]));
        }
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // A window without a handle yet, before it is shown, gets no attribute; errors from
            // the native call are ignored.
            if (hwnd != IntPtr.Zero)
            {
                var value = useDark ? 1 : 0;
                DwmSetWindowAttribute(hwnd, 20, ref value, sizeof(int));
            }
        }
        catch { }
    }
}
