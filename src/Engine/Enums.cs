namespace BlockWorkspaceLE.Engine
{
    /// <summary>オブジェクトの大きさ。</summary>
    public enum ObjectSize { Small, Medium, Large }

    /// <summary>オブジェクトの形。</summary>
    public enum ObjectShape { Cardboard, Cabinet, Rounded }

    /// <summary>オブジェクトに貼る絵の置き方。</summary>
    public enum WrapMode { Large, Small, Pattern, Faces }
}
