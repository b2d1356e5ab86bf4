using System;
using System.Windows;
using System.Windows.Controls;

namespace BlockWorkspaceLE.FileList;

/// <summary>
/// 折り返して 2 行まで出す TextBlock。収まらない文字列は 2 行目の末尾を「…」にする。
/// </summary>
public class TwoLineText : TextBlock
{
    public TwoLineText()
    {
        TextWrapping = TextWrapping.Wrap;
        TextTrimming = TextTrimming.CharacterEllipsis;
        FitTwoLines();
    }

    static TwoLineText()
    {
        // The list's font and size change with the settings, so the height follows them.
        FontSizeProperty.OverrideMetadata(typeof(TwoLineText),
            new FrameworkPropertyMetadata((d, _) => ((TwoLineText)d).FitTwoLines()));
        FontFamilyProperty.OverrideMetadata(typeof(TwoLineText),
            new FrameworkPropertyMetadata((d, _) => ((TwoLineText)d).FitTwoLines()));
    }

    /// <summary>The height of two lines in the current font; the line past it is cut with the ellipsis.</summary>
    private void FitTwoLines() => MaxHeight = Math.Ceiling(FontFamily.LineSpacing * FontSize * 2);
}
