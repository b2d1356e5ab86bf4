/*
 * Returns the shell's type description for a file or folder. Query calls SHGetFileInfo with
 * USEFILEATTRIBUTES, so the shell consults only the given name and attributes. The folder text is
 * fetched once, and file types are cached per extension, ignoring case.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace BlockWorkspaceLE.Shell;

public static class ShellTypes
{
    const uint SHGFI_TYPENAME = 0x0000_0400;
    const uint SHGFI_USEFILEATTRIBUTES = 0x0000_0010;
    const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    static readonly Dictionary<string, string> cache = new(StringComparer.OrdinalIgnoreCase);
    static string? folderName;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    public static string Get(string path, bool isFolder)
    {
        // The folder type is queried once with a placeholder name and the directory attribute; it
        // falls back to a fixed Japanese label.
        if (isFolder) return folderName ??= Query("folder", FILE_ATTRIBUTE_DIRECTORY) ?? "ファイル フォルダー";
        string ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext)) return "ファイル";
        if (!cache.TryGetValue(ext, out string? type))
        {
            // A placeholder such as "x.pdf" is enough to look up the type for ".pdf". A blank
            // answer becomes the uppercased extension plus " ファイル", e.g. "PDF ファイル". That fallback
            // is also cached.
            type = Query("x" + ext, FILE_ATTRIBUTE_NORMAL);
            if (string.IsNullOrWhiteSpace(type)) type = ext.Substring(1).ToUpperInvariant() + " ファイル";
            cache[ext] = type;
        }
        return type;
    }

    static string? Query(string name, uint attributes)
    {
        var info = new SHFILEINFO();
        // A zero return from SHGetFileInfo means failure, and the method then returns null.
        return SHGetFileInfo(name, attributes, ref info,
            (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES) != IntPtr.Zero
                ? info.szTypeName : null;
    }
}
