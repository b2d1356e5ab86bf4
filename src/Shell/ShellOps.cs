/*
 * Path-level queries and launch helpers for three kinds of path: the PcPath marker, shell items
 * recognized by ShellItems, and ordinary file system paths. Each method checks these kinds in that
 * order. Launching goes through explorer.exe or shell execute. Open reports a failure in a warning
 * box, while the other launch helpers ignore errors.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace BlockWorkspaceLE.Shell;

public static class ShellOps
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct OPENASINFO { public string? pcszFile; public string? pcszClass; public int oaifInFlags; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHOpenWithDialog(IntPtr hwnd, ref OPENASINFO info);

    /// <summary>
    /// Compares strings in natural order, so "file2" sorts before "file10".
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    public static extern int StrCmpLogicalW(string a, string b);

    const int OAIF_ALLOW_REGISTRATION = 0x01;
    const int OAIF_EXEC = 0x04;

    public const string PcPath = "::PC";

    public static bool IsPc(string path) => path == PcPath;
    public static bool IsFolder(string path) => IsPc(path) || Directory.Exists(path);

    public static bool Exists(string path) =>
        IsPc(path) || Directory.Exists(path) || File.Exists(path) || (ShellItems.IsShellItem(path) && ShellItems.Exists(path));

    /// <summary>
    /// Shell items never count as having a location. The PC entry always does, and other paths do
    /// when they are fully qualified.
    /// </summary>
    public static bool HasLocation(string path) =>
        IsPc(path) || (!ShellItems.IsShellItem(path) && Path.IsPathFullyQualified(path));

    /// <summary>
    /// Resolves a .lnk through WScript.Shell's CreateShortcut and returns the target only when it
    /// is an existing directory. Both COM objects are fully released in finally, even on an early
    /// return.
    /// </summary>
    public static string? FolderShortcutTarget(string path)
    {
        if (string.IsNullOrEmpty(path) || !path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            return null;
        object? shell = null, link = null;
        try
        {
            Type? t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return null;
            shell = Activator.CreateInstance(t);
            dynamic ws = shell!;
            link = ws.CreateShortcut(path);
            string? target = ((dynamic)link!).TargetPath as string;
            return !string.IsNullOrEmpty(target) && Directory.Exists(target) ? target : null;
        }
        catch { return null; }
        finally
        {
            if (link != null) Marshal.FinalReleaseComObject(link);
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
    }

    public static string DisplayName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        if (IsPc(path)) return "PC";
        if (ShellItems.IsShellItem(path)) return ShellItems.DisplayName(path);
        // Trimming lets "C:\Dir\" name "Dir", and a bare drive such as "c:\" becomes "C:". If
        // GetFileName is empty, the trimmed path is returned.
        string p = path.TrimEnd('\\');
        return p.Length == 2 && p[1] == ':' ? p.ToUpperInvariant() : Path.GetFileName(p) is { Length: > 0 } n ? n : p;
    }

    public static string LabelName(string path)
    {
        string s = DisplayName(path);
        // Only files lose their extension, so "report.txt" becomes "report". For ".gitignore" the
        // stripped name is empty, so the full name is kept.
        if (IsFolder(path) || ShellItems.IsShellItem(path)) return s;
        string d = Path.GetFileNameWithoutExtension(s);
        return d.Length > 0 ? d : s;
    }

    public static string ParentOf(string path)
    {
        if (IsPc(path)) return PcPath;
        string p = path.TrimEnd('\\');
        // "C:\Dir" gives "C:\". A root such as "C:\" trims to "C:", which has no directory name,
        // so its parent is the PC entry.
        return Path.GetDirectoryName(p) is { Length: > 0 } d ? d : PcPath;
    }

    public static void Open(string path)
    {
        try {
            if (IsPc(path)) System.Diagnostics.Process.Start("explorer.exe", "shell:MyComputerFolder");
            else if (ShellItems.IsShellItem(path)) ShellItems.Open(path);
            else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        } catch (Exception ex) {
            MessageBox.Show("開けませんでした。\n" + path + "\n\n" + ex.Message, "BWorkSpaceSE", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public static void OpenWith(string path, IntPtr owner)
    {
        // Folders and the PC have no Open With choice, so they are simply opened. EXEC runs the
        // chosen program, and ALLOW_REGISTRATION lets the dialog register it; the result is
        // ignored.
        if (IsPc(path) || Directory.Exists(path)) { Open(path); return; }
        var info = new OPENASINFO { pcszFile = path, oaifInFlags = OAIF_EXEC | OAIF_ALLOW_REGISTRATION };
        SHOpenWithDialog(owner, ref info);
    }

    public static void ShowInExplorer(string path)
    {
        // A drive root, whose trimmed length is at most 2 as in "D:", opens the PC folder instead
        // of selecting the drive.
        try {
            if (IsPc(path)) System.Diagnostics.Process.Start("explorer.exe", "shell:MyComputerFolder");
            else if (path.TrimEnd('\\').Length <= 2) System.Diagnostics.Process.Start("explorer.exe", "shell:MyComputerFolder");
            else System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
        } catch { }
    }

    public static void OpenFolderInExplorer(string folder)
    {
        try {
            if (IsPc(folder)) System.Diagnostics.Process.Start("explorer.exe", "shell:MyComputerFolder");
            else System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\"");
        } catch { }
    }

    public static void CopyPath(string path)
    {
        // The PC entry is copied as the text "PC".
        try { Clipboard.SetText(IsPc(path) ? "PC" : path); }
        catch { }
    }
}
