namespace BlockWorkspaceLE.Core
{
    /// <summary>影の種類。</summary>
    public enum ShadowMode { None, Simple, Solid }

    /// <summary>オブジェクトの名前をいつ出すか。</summary>
    public enum LabelMode { Always, Hover, Never }
}
