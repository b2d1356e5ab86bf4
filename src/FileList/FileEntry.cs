/*
 * Builds the rows and folder lists behind the file-list view. Read returns a folder's visible
 * sub-folders first and then its files, each with its path, name, write time, size and shell type
 * name. ReadDrives lists the ready drives as folder rows for the top level. SubFolders returns
 * only folder paths, sorted for menus. IsHidden drops hidden and system entries everywhere, and
 * each entry fetches its shell icon once, on the first read of Icon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using BlockWorkspaceLE.Shell;

namespace BlockWorkspaceLE.FileList;

/// <summary>One entry of a directory listing.</summary>
public sealed class FileEntry
{
    public string Path { get; init; }
    public string Name { get; init; }      // the file name with its extension
    public bool IsFolder { get; init; }
    public DateTime Modified { get; init; }
    public long Size { get; init; }              // bytes; -1 for folders
    public string TypeName { get; init; }  // "メディアファイル", "~ ファイル", "フォルダー"…

    // Small shell icons, loaded on first use only.
    private ImageSource? icon;
    /// <summary>
    /// A separate flag means a null result from SmallIcons.Get is also cached, so a missing icon
    /// isn't looked up again on every read.
    /// </summary>
    private bool iconLoaded;
    public ImageSource? Icon
    {
        get
        {
            if (!iconLoaded)
            {
                icon = SmallIcons.Get(Path, IsFolder);
                iconLoaded = true;
            }
            return icon;
        }
    }

    /// <summary>
    /// DateTime.MinValue marks a row with no time, such as a drive, and it shows as an empty cell.
    /// </summary>
    public string ModifiedText => Modified == DateTime.MinValue ? "" : Modified.ToString("yyyy/MM/dd HH:mm");
    public string SizeText => IsFolder ? "" : FormatSize(Size);

    public static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "0 KB";
        // Rounds up to whole kilobytes: 1 byte gives 1 KB, 1024 gives 1 KB and 1025 gives 2 KB. N0
        // adds the current culture's group separators.
        return ((bytes + 1023) / 1024).ToString("N0") + " KB";
    }

    /// <summary>The "Type" column's text, from the shell's type names.</summary>
    public static string TypeNameOf(string path, bool isFolder) => ShellTypes.Get(path, isFolder);

    public static List<FileEntry> ReadDrives()
    {
        var list = new List<FileEntry>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // The try lets a drive whose properties throw be skipped without ending the loop
                // over the other drives.
                if (!d.IsReady) continue;
                // A drive without a volume label gets a name chosen by its type. Name then reads
                // like "label (C:)", with the root's trailing backslash trimmed.
                string label = string.IsNullOrEmpty(d.VolumeLabel)
                    ? d.DriveType switch
                    {
                        DriveType.Removable => "リムーバブル ディスク",
                        DriveType.Network => "ネットワーク ドライブ",
                        _ => "ローカル ディスク",
                    }
                    : d.VolumeLabel;
                list.Add(new FileEntry
                {
                    Path = d.RootDirectory.FullName, Name = label + " (" + d.Name.TrimEnd('\\') + ")", IsFolder = true,
                    Modified = DateTime.MinValue, Size = -1, TypeName = "ドライブ",
                });
            }
            catch { }
        }
        return list;
    }

    public static List<FileEntry> Read(string folder)
    {
        var list = new List<FileEntry>();
        var di = new DirectoryInfo(folder);
        // A missing folder yields an empty list, not an exception.
        if (!di.Exists) return list;
        // An access or I/O error keeps the entries already added. Folders are listed first, so a
        // failure while listing files still returns every folder.
        try
        {
            foreach (var d in di.EnumerateDirectories())
            {
                if (IsHidden(d.Attributes)) continue;
                list.Add(new FileEntry
                {
                    Path = d.FullName, Name = d.Name, IsFolder = true,
                    Modified = d.LastWriteTime, Size = -1, TypeName = TypeNameOf(d.FullName, true),
                });
            }
            foreach (var f in di.EnumerateFiles())
            {
                if (IsHidden(f.Attributes)) continue;
                list.Add(new FileEntry
                {
                    Path = f.FullName, Name = f.Name, IsFolder = false,
                    Modified = f.LastWriteTime, Size = f.Length, TypeName = TypeNameOf(f.FullName, false),
                });
            }
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
        return list;
    }

    /// <summary>The folder menus: one fresh read of the top level's sub-folders,
    /// collected in StrCmpLogicalW order (numbers sort numerically).</summary>
    public static List<string> SubFolders(string folder)
    {
        // Drive roots come back in DriveInfo's order and aren't sorted.
        if (ShellOps.IsPc(folder))
            return ReadDrives().ConvertAll(e => e.Path);
        var list = new List<string>();
        try
        {
            foreach (var d in new DirectoryInfo(folder).EnumerateDirectories())
                if (!IsHidden(d.Attributes)) list.Add(d.FullName);
        }
        catch { }
        // Only the last path part is compared, so for example "2" sorts before "10".
        list.Sort((a, b) => ShellOps.StrCmpLogicalW(System.IO.Path.GetFileName(a), System.IO.Path.GetFileName(b)));
        return list;
    }

    private static bool IsHidden(FileAttributes a) =>
        (a & FileAttributes.Hidden) != 0 || (a & FileAttributes.System) != 0;
}
