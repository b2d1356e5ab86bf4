using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BlockWorkspaceLE.FileList;

/// <summary>ファイル名を出す TextBlock。自己テストが一覧の中から名前の表示を探す目印になる。
/// 行の FileEntry（DataContext）の名前を Run に分け、数字の並びは強調色で出す。フォルダーは地色に乗せる。
/// 色はリソース参照なので、配色の切り替えが開いている一覧にも届く。</summary>
public class NameText : TextBlock
{
    public NameText() => DataContextChanged += (_, _) => Build();

    private void Build()
    {
        Inlines.Clear();
        ClearValue(BackgroundProperty);
        if (DataContext is not FileEntry entry) return;
        if (entry.IsFolder) SetResourceReference(BackgroundProperty, "FolderFillBrush");
        // The captured digit stretches land at the odd places of the split; empty pieces are dropped.
        var parts = Regex.Split(entry.Name, "([0-9]+)");
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0) continue;
            var run = new Run(parts[i]);
            if (i % 2 == 1)
                run.SetResourceReference(TextElement.ForegroundProperty, entry.IsFolder ? "NameHighlightOnFolder" : "NameHighlight");
            Inlines.Add(run);
        }
    }
}
