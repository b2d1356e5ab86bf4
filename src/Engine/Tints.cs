using System.Windows.Media;

namespace BlockWorkspaceLE.Engine
{
/// <summary>The colours a block or object can be given (the カラー menu). The face's paper takes the colour.</summary>
public static class Tints
{
    /// <summary>Key as saved, the menu's name, and the colour as 0xRRGGBB.</summary>
    public static readonly (string key, string jp, uint value)[] All =
    {
        ("blue", "青", 0x8FB8F0), ("green", "緑", 0x9CD89A), ("red", "赤", 0xF09A9A),
        ("purple", "紫", 0xC4A8EE), ("gray", "灰色", 0xB8BCC2),
    };

    public static Color Swatch(uint value) => Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
}
}
