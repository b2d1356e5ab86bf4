/*
 * Produces frozen WPF bitmaps for files, folders, shell items and the PC entry. GetImage first
 * tries UrlShortcutIcon for .url files. That method reads the shortcut's IconFile and IconIndex
 * lines, then loads either the best .ico frame or an icon extracted at the requested size.
 * Otherwise GetImage asks the shell's IShellItemImageFactory for an icon-only image and converts
 * the returned HBITMAP through FromHBitmap. Native handles and the COM object are released in
 * finally blocks, and failures end in null rather than an exception.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BlockWorkspaceLE.Shell;

public static class ShellIcons
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint PrivateExtractIcons(string file, int index, int cx, int cy, IntPtr[] icons, int[]? ids, uint count, uint flags);
    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr h);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

    [StructLayout(LayoutKind.Sequential)]
    struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public IntPtr bmBits; }

    [DllImport("gdi32.dll")]
    static extern int GetObject(IntPtr h, int size, ref BITMAP bmp);

    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant, pad0, pad1, pad2, pad3;
    }

    [DllImport("gdi32.dll")]
    static extern int GetDIBits(IntPtr hdc, IntPtr hbm, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER bmi, uint usage);
    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(IntPtr h);
    [DllImport("user32.dll")]
    static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")]
    static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

    /// <summary>
    /// Parsing name handed to the shell in place of ShellOps.PcPath when an image for the PC entry
    /// is requested.
    /// </summary>
    const string PcParsingName = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
    const int SIIGBF_BIGGERSIZEOK = 0x01;
    const int SIIGBF_ICONONLY = 0x04;

    /// <summary>
    /// Only GetImage is declared. PreserveSig keeps the HRESULT as the return value, so a nonzero
    /// result is tested in code instead of being thrown.
    /// </summary>
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SIZE { public int cx, cy; }

    /// <summary>
    /// size is used for both width and height. BIGGERSIZEOK lets the shell return a larger image,
    /// so callers may receive a bitmap bigger than size.
    /// </summary>
    public static BitmapSource? GetImage(string path, int size = 128)
    {
        // A .url shortcut uses the icon file it names. If that yields nothing, control falls
        // through to the shell image below.
        if (path != null && path.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
        {
            var u = UrlShortcutIcon(path, size);
            if (u != null) return u;
        }
        string parsing = ShellOps.IsPc(path) ? PcParsingName : path;
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            // A nonzero HRESULT or a null interface means the name could not be resolved, and the
            // caller gets null.
            if (SHCreateItemFromParsingName(parsing, IntPtr.Zero, ref iid, out var sif) != 0
                || sif == null) return null;
            try
            {
                var sz = new SIZE { cx = size, cy = size };
                if (sif.GetImage(sz, SIIGBF_BIGGERSIZEOK | SIIGBF_ICONONLY, out IntPtr hbm) != 0
                    || hbm == IntPtr.Zero) return null;
                // The HBITMAP is deleted only after FromHBitmap has copied its pixels into a
                // managed array.
                try { return FromHBitmap(hbm); }
                finally { DeleteObject(hbm); }
            }
            finally { Marshal.ReleaseComObject(sif); }
        }
        catch { return null; }
    }

    // ショートカットが直接指している .ico や .dll 内アイコンを使う。
    static BitmapSource? UrlShortcutIcon(string path, int size)
    {
        try
        {
            string? file = null;
            int index = 0;
            foreach (string line in File.ReadLines(path))
            {
                // A later IconFile= or IconIndex= line overwrites an earlier one. The slices skip
                // the key text, so "IconFile= C:\a.ico " yields "C:\a.ico". A non-numeric index
                // leaves index at 0, because TryParse writes 0 on failure.
                if (line.StartsWith("IconFile=", StringComparison.OrdinalIgnoreCase))
                    file = line[9..].Trim();
                else if (line.StartsWith("IconIndex=", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(line[10..].Trim(), out index);
            }
            if (string.IsNullOrEmpty(file)) return null;
            // %VAR% references are expanded before the existence check.
            file = Environment.ExpandEnvironmentVariables(file);
            if (!File.Exists(file)) return null;
            if (file.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
            {
                // All frames are decoded and the widest wins, with ties going to the higher bit
                // depth. For example, frames 32px/32bpp, 256px/8bpp and 256px/32bpp pick the last.
                // The size argument plays no part here. OnLoad caching lets the stream close
                // before the frame is returned.
                BitmapFrame? best = null;
                using (var s = File.OpenRead(file))
                    foreach (var fr in new IconBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames)
                        if (best == null || fr.PixelWidth > best.PixelWidth
                            || (fr.PixelWidth == best.PixelWidth && fr.Format.BitsPerPixel > best.Format.BitsPerPixel))
                            best = fr;
                if (best == null) return null;
                best.Freeze();
                return best;
            }
            // Any other file, such as a .dll or .exe, has the icon at index extracted at
            // size×size. A zero count or a null handle means there is no icon there.
            var big = new IntPtr[1];
            if (PrivateExtractIcons(file, index, size, size, big, null, 1, 0) == 0 || big[0] == IntPtr.Zero)
                return null;
            try
            {
                // The icon's pixels are copied into the BitmapSource, so the icon handle can be
                // destroyed in finally.
                var bmp = Imaging.CreateBitmapSourceFromHIcon(
                    big[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                bmp.Freeze();
                return bmp;
            }
            finally { DestroyIcon(big[0]); }
        }
        catch { return null; }
    }

    static BitmapSource? FromHBitmap(IntPtr hbm)
    {
        var bmp = default(BITMAP);
        if (GetObject(hbm, Marshal.SizeOf<BITMAP>(), ref bmp) == 0) return null;
        int w = bmp.bmWidth, h = bmp.bmHeight;
        if (w <= 0 || h <= 0) return null;

        // The negative height requests top-down rows, so row 0 comes first in bits, as
        // BitmapSource.Create expects. biBitCount 32 gives 4 bytes per pixel, and the zero
        // compression field means uncompressed RGB.
        var bmi = new BITMAPINFOHEADER
        {
            biSize = 40,
            biWidth = w,
            biHeight = -h,
            biPlanes = 1,
            biBitCount = 32,
        };
        // The stride is w*4 with no row padding, so a 48×48 bitmap needs 9216 bytes.
        var bits = new byte[w * h * 4];
        IntPtr dc = GetDC(IntPtr.Zero);
        try
        {
            if (GetDIBits(dc, hbm, 0, (uint)h, bits, ref bmi, 0) == 0) return null;
        }
        finally { ReleaseDC(IntPtr.Zero, dc); }

        // Chooses how to read alpha. If every alpha byte is zero, the bitmap carries no alpha. If
        // any color byte exceeds its alpha, the data cannot be premultiplied and is read as
        // straight Bgra32; for example, B=200 with A=128 forces straight. Otherwise Pbgra32 is
        // used.
        bool any = false, straight = false;
        for (int i = 0; i < bits.Length; i += 4)
        {
            byte a = bits[i + 3];
            if (a != 0) any = true;
            if (bits[i] > a || bits[i + 1] > a || bits[i + 2] > a) straight = true;
        }
        if (!any)
        {
            // Every pixel is made opaque, which also guarantees color ≤ alpha, so straight is
            // reset.
            for (int i = 3; i < bits.Length; i += 4) bits[i] = 255;
            straight = false;
        }

        var format = straight ? PixelFormats.Bgra32 : PixelFormats.Pbgra32;
        var img = BitmapSource.Create(w, h, 96, 96, format, null, bits, w * 4);
        img.Freeze();
        return img;
    }
}
