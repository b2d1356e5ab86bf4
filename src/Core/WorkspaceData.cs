using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace BlockWorkspaceLE.Core
{
    /// <summary>ワークスペースに立てる旗のデータ。ワークスペースのファイルに保存する。</summary>
    public sealed class FlagData
    {
        public string Id { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public string Text { get; set; } = "";
        public double Width { get; set; } = 120;
        public double Height { get; set; } = 34;
        /// <summary>#FFF3A6 の形。</summary>
        public string Color { get; set; } = "#FFF3A6";

        /// <summary>描画のときに求める布とポールの位置。保存しない。</summary>
        [JsonIgnore] public Rect Cloth;
        /// <summary>
        /// Pole points, like Cloth, are recomputed while drawing and are never written to JSON.
        /// </summary>
        [JsonIgnore] public Point PoleBase;
        [JsonIgnore] public Point PoleTop;
    }

    /// <summary>視点。既定値は「視点をリセット」で戻る見え方。</summary>
    public sealed class CameraData
    {
        public double Yaw { get; set; }
        public double Pitch { get; set; } = 55;
        public double Zoom { get; set; } = 1;
        public double PanX { get; set; }
        public double PanY { get; set; }
        public double PanUp { get; set; }
        public double Fov { get; set; } = 35;
    }

    /// <summary>地面に置いたオブジェクトのデータ。ワークスペースのファイルに保存する。</summary>
    public sealed class ObjectData
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Label { get; set; }
        /// <summary>ObjectSize の名前。Medium は null。</summary>
        public string Size { get; set; }
        public string Tint { get; set; }
        /// <summary>ObjectShape の名前。</summary>
        public string Shape { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Angle { get; set; }
        public bool Ghost { get; set; }
        /// <summary>このオブジェクトのファイルリストの位置と大きさ（X, Y, 幅, 高さ）。</summary>
        public double[]? ListBounds { get; set; }
    }

    /// <summary>ワークスペース全体。JSON で読み書きする。</summary>
    public sealed class WorkspaceData
    {
        public int Version { get; set; } = 1;
        public CameraData Camera { get; set; } = new();
        public List<ObjectData> Objects { get; set; } = new();
        public List<FlagData> Flags { get; set; } = new();

        static string FilePath => Path.Combine(AppSettings.DataDir, "workspace.json");

        /// <summary>保存したワークスペースの既定の置き場所。</summary>
        public static string LayoutDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BlockWorkspaceSE");

        public static ObjectData NewPc() => new ObjectData
        { Id = NewId(), X = -0.5, Y = -6, Path = "::PC", Label = "PC", Shape = "Rounded" };

        public static ObjectData NewHome() => new ObjectData
        { Id = NewId(), X = 0.75, Y = -6, Path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Label = "ホーム", Shape = "Rounded" };

        /// <summary>
        /// Takes the first 8 hex digits of a GUID, so IDs are short but not guaranteed unique.
        /// </summary>
        public static string NewId() => Guid.NewGuid().ToString("N")[..8];

        public static WorkspaceData CreateDefault()
        {
            var w = new WorkspaceData();
            w.Objects.Add(NewPc());
            w.Objects.Add(NewHome());
            return w;
        }

        /// <summary>
        /// Falls back to a fresh PC-and-home workspace when the file is missing or cannot be
        /// parsed. A file that is there but cannot be read is first moved aside as
        /// workspace.json.(date).bad, so the next save does not overwrite it; a test run, which
        /// saves nothing, leaves it where it is.
        /// </summary>
        public static WorkspaceData Load()
        {
            var w = LoadFrom(FilePath);
            if (w == null && !AppSettings.SaveDisabled && File.Exists(FilePath))
                try { File.Move(FilePath, $"{FilePath}.{DateTime.Now:yyyyMMdd-HHmmss}.bad"); } catch { }
            return w ?? CreateDefault();
        }

        public static WorkspaceData? LoadFrom(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // Unreadable or malformed JSON returns null instead of throwing, so a failed load
                // looks the same as a missing file.
                return JsonSerializer.Deserialize<WorkspaceData>(File.ReadAllText(path), AppSettings.Json);
            }
            catch { return null; }
        }

        public void Save()
        {
            // When saving is disabled this returns without writing, but SaveTo can still write to
            // an explicit path.
            if (AppSettings.SaveDisabled) return;
            SaveTo(FilePath);
        }

        public void SaveTo(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Any failure to create the folder or write the file is passed to SaveFailed, which
                // tells the user.
                File.WriteAllText(path, JsonSerializer.Serialize(this, AppSettings.Json));
            }
            catch (Exception ex) { AppSettings.SaveFailed?.Invoke(path, ex); }
        }
    }
}
