using System;
using System.IO;
using System.Text.Json;

namespace BlockWorkspaceLE.Core
{
    /// <summary>アプリの設定。データフォルダーの settings.json に保存する。</summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// The program's data folder: settings.json, workspace.json and error.log live here.
        /// </summary>
        public static string DataDir { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BlockWorkspaceSE");

        /// <summary>Shared by the settings and the workspace files.</summary>
        public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

        /// <summary>Set for test runs, so that neither the settings nor the workspace is written.</summary>
        public static bool SaveDisabled { get; set; }

        /// <summary>
        /// Told the path and the error when the settings or the workspace file cannot be written;
        /// App sets it to tell the user.
        /// </summary>
        public static Action<string, Exception> SaveFailed { get; set; }

        static string FilePath => Path.Combine(DataDir, "settings.json");

        public bool LightTheme { get; set; }
        public ShadowMode Shadow { get; set; } = ShadowMode.Solid;
        public LabelMode Labels { get; set; } = LabelMode.Always;
        public bool ShowGround { get; set; } = true;
        public bool Smooth3D { get; set; } = true;
        public bool UseOwnWindow { get; set; } = true;
        public bool ShowInTaskbar { get; set; }
        public bool WallpaperLight { get; set; } = true;
        public double LongPressSeconds { get; set; } = 0.5;
        /// <summary>
        /// The ground is 20 by 14 units, so the default PC and home objects at Y = -6 stand on it.
        /// </summary>
        public int GroundWidth { get; set; } = 20;
        public int GroundDepth { get; set; } = 14;
        public int Fps { get; set; } = 60;
        public string FileListFont { get; set; } = "Yu Gothic UI";
        public double FileListFontSize { get; set; } = 13;
        /// <summary>0 until a list window has been closed once; the window then keeps its XAML size.</summary>
        public double FileListWidth { get; set; }
        public double FileListHeight { get; set; }
        public double? FileListLeft { get; set; }
        public double? FileListTop { get; set; }
        public double EditPanelX { get; set; }
        public double EditPanelY { get; set; }

        /// <summary>
        /// A missing, unreadable or malformed file gives the defaults; the result is clamped.
        /// </summary>
        public static AppSettings Load()
        {
            AppSettings s = null;
            try
            {
                if (File.Exists(FilePath))
                    s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json);
            }
            catch { }
            s ??= new AppSettings();
            s.Clamp();
            return s;
        }

        public void Save()
        {
            if (SaveDisabled) return;
            try
            {
                Directory.CreateDirectory(DataDir);
                // Like WorkspaceData.SaveTo, a failed write is passed to SaveFailed.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
            }
            catch (Exception ex) { SaveFailed?.Invoke(FilePath, ex); }
        }

        /// <summary>Keeps every value inside what the control panel offers.</summary>
        public void Clamp()
        {
            LongPressSeconds = Math.Clamp(LongPressSeconds, 0.2, 2);
            FileListFontSize = Math.Clamp(FileListFontSize, 9, 24);
            GroundWidth = Math.Clamp(GroundWidth, 4, 64);
            GroundDepth = Math.Clamp(GroundDepth, 4, 64);
            Fps = Math.Clamp(Fps, 15, 120);
            if (!Enum.IsDefined(Shadow)) Shadow = ShadowMode.Solid;
            if (!Enum.IsDefined(Labels)) Labels = LabelMode.Always;
        }
    }
}
