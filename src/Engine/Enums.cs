/*
 * Defines the size, shape and picture-wrap options for objects, plus lookup tables that pair each
 * size and shape with its menu label.
 */
namespace BlockWorkspaceLE.Engine
{
    /// <summary>オブジェクトの大きさ。</summary>
    public enum ObjectSize { Small, Medium, Large }

    /// <summary>オブジェクトの形。</summary>
    public enum ObjectShape { Cardboard, Cabinet, Rounded }

    /// <summary>オブジェクトに貼る絵の置き方。</summary>
    public enum WrapMode { Large, Small, Pattern, Faces }
}

namespace BlockWorkspaceLE.Engine
{
    /// <summary>大きさの選択肢とメニューの名前（並びは ObjectSize と同じ）。</summary>
    public static class ObjectSizeNames
    {
        /// <summary>
        /// Entries follow the enum's order, so index 1 holds Medium with the label "中".
        /// </summary>
        public static readonly (ObjectSize value, string label)[] All =
        {
            (ObjectSize.Small, "小"), (ObjectSize.Medium, "中"), (ObjectSize.Large, "大"),
        };
    }

    /// <summary>形の選択肢とメニューの名前（並びは ObjectShape と同じ）。</summary>
    public static class ObjectShapeNames
    {
        /// <summary>
        /// Entries follow the enum's order, so index 2 holds Rounded with the label "丸い箱".
        /// </summary>
        public static readonly (ObjectShape value, string label)[] All =
        {
            (ObjectShape.Cardboard, "段ボール"), (ObjectShape.Cabinet, "棚"), (ObjectShape.Rounded, "丸い箱"),
        };
    }
}
