/*
 * Turns dropped data and shell parsing names into path strings and display names. FromDataObject
 * prefers the FileDrop list. Otherwise it walks a "Shell IDList Array", combines each child ID
 * list with the parent, and names it by file-system path or else by desktop parsing name.
 * Normalize prefixes names that are not absolute with shell:AppsFolder\. DisplayName memoizes
 * results in a static dictionary that nothing clears.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace BlockWorkspaceLE.Shell;

public static class ShellItems
{
    /// <summary>
    /// Uses the default ordinal comparer, so paths differing only in case get separate entries.
    /// </summary>
    static readonly Dictionary<string, string> names = new();

    [DllImport("shell32.dll")]
    static extern IntPtr ILCombine(IntPtr parent, IntPtr child);
    [DllImport("shell32.dll")]
    static extern void ILFree(IntPtr pidl);
    [DllImport("shell32.dll")]
    static extern int SHGetNameFromIDList(IntPtr pidl, uint sigdn, out IntPtr name);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHParseDisplayName(string name, IntPtr pbc, out IntPtr pidl,
        uint sfgaoIn, out uint sfgaoOut);

    const uint SIGDN_NORMALDISPLAY = 0;
    const uint SIGDN_DESKTOPABSOLUTEPARSING = 0x8002_8000;
    const uint SIGDN_FILESYSPATH = 0x8005_8000;

    const string AppsFolder = @"shell:AppsFolder\";

    /// <summary>
    /// Strings starting with "::{" or "shell:" are treated as shell parsing names rather than file
    /// system paths.
    /// </summary>
    public static bool IsShellItem(string? path) =>
        path != null && (path.StartsWith("::{") || path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase));

    public static string[]? FromDataObject(IDataObject data)
    {
        if (data.GetData(DataFormats.FileDrop) is string[] p && p.Length > 0)
            return Array.ConvertAll(p, Normalize);
        if (data.GetData("Shell IDList Array") is not MemoryStream ms) return null;
        try
        {
            byte[] buf = ms.ToArray();
            uint count = BitConverter.ToUInt32(buf, 0);
            // The buffer holds a uint count followed by count+1 uint offsets, with the parent
            // first. With count=2, at least 4+3*4 = 16 bytes are required.
            if (count == 0 || (ulong)(4 + (count + 1) * 4) > (ulong)buf.Length) return null;
            var list = new List<string>();
            // The offsets are relative to the start of the buffer, so the whole buffer is copied
            // to unmanaged memory and each offset is added to its base.
            IntPtr baseMem = Marshal.AllocHGlobal(buf.Length);
            try
            {
                Marshal.Copy(buf, 0, baseMem, buf.Length);
                IntPtr parent = baseMem + (int)BitConverter.ToUInt32(buf, 4);
                for (uint i = 1; i <= count; i++)
                {
                    IntPtr rel = baseMem + (int)BitConverter.ToUInt32(buf, 4 + (int)i * 4);
                    // ILCombine allocates a new absolute ID list that must be freed with ILFree.
                    // parent and rel point into baseMem, which is released after the loop.
                    IntPtr full = ILCombine(parent, rel);
                    if (full == IntPtr.Zero) continue;
                    try
                    {
                        string? n = NameOf(full, SIGDN_FILESYSPATH);
                        // When an item has no file-system path, or that path does not exist, the
                        // normalized desktop absolute parsing name is used instead.
                        if (string.IsNullOrEmpty(n) || (!File.Exists(n) && !Directory.Exists(n)))
                            n = Normalize(NameOf(full, SIGDN_DESKTOPABSOLUTEPARSING));
                        if (!string.IsNullOrEmpty(n)) list.Add(n);
                    }
                    finally { ILFree(full); }
                }
            }
            finally { Marshal.FreeHGlobal(baseMem); }
            return list.Count > 0 ? list.ToArray() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Empty strings, shell items, the PC path and fully qualified paths pass through unchanged.
    /// Any other string, e.g. "App", becomes "shell:AppsFolder\App".
    /// </summary>
    public static string? Normalize(string? path) =>
        string.IsNullOrEmpty(path) || IsShellItem(path) || path == ShellOps.PcPath
            || Path.IsPathFullyQualified(path)
            ? path : AppsFolder + path;

    public static bool HasItems(IDataObject data) =>
        data.GetDataPresent(DataFormats.FileDrop) || data.GetDataPresent("Shell IDList Array");

    public static bool Exists(string path)
    {
        // A path counts as existing when the shell can parse it. The resulting ID list is freed at
        // once.
        if (SHParseDisplayName(path, IntPtr.Zero, out var pidl, 0, out _) != 0 || pidl == IntPtr.Zero)
            return false;
        ILFree(pidl);
        return true;
    }

    public static string DisplayName(string path)
    {
        if (names.TryGetValue(path, out string? cached)) return cached;
        string? n = null;
        if (SHParseDisplayName(path, IntPtr.Zero, out IntPtr pidl, 0, out _) == 0 && pidl != IntPtr.Zero)
        {
            try { n = NameOf(pidl, SIGDN_NORMALDISPLAY); }
            finally { ILFree(pidl); }
        }
        // Falls back to the text after the last backslash, or the whole string if there is none.
        // For example, "shell:Foo\Bar" gives "Bar".
        if (string.IsNullOrEmpty(n))
        {
            n = path[(path.LastIndexOf('\\') + 1)..];
        }
        names[path] = n;
        return n;
    }

    public static void Open(string path)
    {
        // "::{...}" names get a "shell:" prefix before being passed to explorer.exe.
        string s = path.StartsWith("::") ? "shell:" + path : path;
        System.Diagnostics.Process.Start("explorer.exe", "\"" + s + "\"");
    }

    static string? NameOf(IntPtr pidl, uint sigdn)
    {
        // The string buffer from SHGetNameFromIDList is freed with FreeCoTaskMem after being
        // copied.
        if (SHGetNameFromIDList(pidl, sigdn, out IntPtr np) != 0 || np == IntPtr.Zero) return null;
        try { return Marshal.PtrToStringUni(np); }
        finally { Marshal.FreeCoTaskMem(np); }
    }
}
