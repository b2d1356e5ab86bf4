using System.Windows.Controls;

namespace BlockWorkspaceLE.FileList;

/// <summary>ファイル名を出す TextBlock。自己テストが一覧の中から名前の表示を探す目印になる。</summary>
public class NameText : TextBlock
{
}
