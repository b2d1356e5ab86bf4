using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace BlockWorkspaceLE.Engine
{
/// <summary>
/// The scene's lights: an ambient light and one directional light. With a reading they take its
/// colours (the wallpaper's upper half for the light from above, the lower for the ambient fill,
/// or the accent colour for both where there is no wallpaper picture), so the blocks sit in the
/// desktop's light; without one (the setting off) they are neutral.
/// </summary>
public static class WallpaperLight
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool SystemParametersInfo(uint action, uint param, StringBuilder value, uint winIni);

    const uint SPI_GETDESKWALLPAPER = 0x0073;
    /// <summary>How far a wallpaper colour moves the light away from white.</summary>
    const double Tint = .35;

    /// <summary>
    /// Replaces the group's lights. direction is the way the directional light travels;
    /// strength is its share, the ambient light filling the rest.
    /// </summary>
    public static void Apply(Model3DGroup lights, (Color upper, Color lower)? wallpaper, Vector3D direction, double strength)
    {
        Color above = Colors.White, fill = Colors.White;
        if (wallpaper is { } w)
        {
            above = Tinted(w.upper);
            fill = Tinted(w.lower);
        }
        // The ambient light fills in 1 − ¾·strength, so faces turned from the light stay well
        // lit and those facing it come near full strength.
        var ambient = new AmbientLight(Scaled(fill, 1 - strength * .75));
        var sun = new DirectionalLight(Scaled(above, strength), direction);
        ambient.Freeze();
        sun.Freeze();
        lights.Children.Clear();
        lights.Children.Add(ambient);
        lights.Children.Add(sun);
    }

    /// <summary>
    /// The average colours of the wallpaper's upper and lower halves, decoded small; the
    /// system accent colour as both when there is no wallpaper file or it cannot be read.
    /// </summary>
    public static (Color upper, Color lower) Read()
    {
        var accent = System.Windows.SystemColors.AccentColor;
        var path = WallpaperPath();
        if (path == null) return (accent, accent);
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path);
            image.DecodePixelWidth = 64;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            var pixels = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            int w = pixels.PixelWidth, h = pixels.PixelHeight;
            var bytes = new byte[w * h * 4];
            pixels.CopyPixels(bytes, w * 4, 0);
            return (Average(bytes, w, 0, h / 2), Average(bytes, w, h / 2, h));
        }
        catch { return (accent, accent); }
    }

    /// <summary>The current wallpaper file, or null when none is set or the file is gone.</summary>
    public static string? WallpaperPath()
    {
        var buffer = new StringBuilder(1024);
        string? path = SystemParametersInfo(SPI_GETDESKWALLPAPER, (uint)buffer.Capacity, buffer, 0) ? buffer.ToString() : null;
        if (string.IsNullOrEmpty(path))
            path = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Desktop", "WallPaper", null) as string;
        return !string.IsNullOrEmpty(path) && File.Exists(path) ? path : null;
    }

    /// <summary>The mean colour of rows from (inclusive) to to (exclusive) of Bgra32 pixels.</summary>
    static Color Average(byte[] bgra, int width, int from, int to)
    {
        long b = 0, g = 0, r = 0, n = Math.Max(1, (long)(to - from) * width);
        for (int i = from * width * 4; i < to * width * 4; i += 4)
        {
            b += bgra[i];
            g += bgra[i + 1];
            r += bgra[i + 2];
        }
        return Color.FromRgb((byte)(r / n), (byte)(g / n), (byte)(b / n));
    }

    /// <summary>The colour's hue at full brightness, moved from white by Tint; black gives white.</summary>
    static Color Tinted(Color c)
    {
        double top = Math.Max(c.R, Math.Max(c.G, c.B));
        if (top == 0) return Colors.White;
        byte Mix(byte v) => (byte)Math.Round(255 * (1 - Tint) + v / top * 255 * Tint);
        return Color.FromRgb(Mix(c.R), Mix(c.G), Mix(c.B));
    }

    static Color Scaled(Color c, double k) =>
        Color.FromRgb((byte)Math.Round(c.R * k), (byte)Math.Round(c.G * k), (byte)Math.Round(c.B * k));
}
}
