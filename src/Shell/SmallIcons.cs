/*
 * Caches 32-pixel icons from ShellIcons.GetImage. Folders, extensionless files and ownIconExt
 * types are keyed by full path, while other files share one "ext:" key per extension. Null results
 * are cached too, so a failed lookup is not retried.
 */
using System.IO;
using System.Windows.Media;

namespace BlockWorkspaceLE.Shell;

// ファイルごとにアイコンを取ると負荷が大きいので、拡張子ごとに 1 つ。
// .exe .ico .lnk などは拡張子では決まらないので個別に取る。
public static class SmallIcons
{
    const int Size = 32;
    static readonly Dictionary<string, ImageSource?> cache = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> ownIconExt = new(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".lnk", ".ico", ".url", ".appref-ms", ".msc", ".cpl", ".scr" };

    public static ImageSource? Get(string path, bool isFolder)
    {
        if (string.IsNullOrEmpty(path)) return null;
        string key;
        if (isFolder) key = path;
        else
        {
            string ext = Path.GetExtension(path);
            // "a.txt" and "b.TXT" share a single entry, because the dictionary ignores case.
            key = string.IsNullOrEmpty(ext) || ownIconExt.Contains(ext) ? path : "ext:" + ext;
        }
        if (!cache.TryGetValue(key, out ImageSource? icon))
        {
            icon = ShellIcons.GetImage(path, Size);
            cache[key] = icon;
        }
        return icon;
    }
}
