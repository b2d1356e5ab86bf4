/*
 * Starts the application and manages settings shared across it. Unless a test switch is given, a
 * named mutex limits the app to one running instance. Settings are then loaded, test overrides
 * applied, the theme brushes set and the workspace window shown; closing that window ends the
 * process. Remaining command-line switches start the test runs. The static Settings is shared by
 * all parts, and NotifySettingsChanged and ExitApp write it back.
 */
using System;
using System.IO;
using System.Windows;
using BlockWorkspaceLE.Core;
using BlockWorkspaceLE.Engine;
using BlockWorkspaceLE.FileList;
using BlockWorkspaceLE.Workspace;

namespace BlockWorkspaceLE;

public partial class App : Application
{
    /// <summary>
    /// Starts as a default instance and is replaced with the loaded settings during OnStartup.
    /// </summary>
    public static AppSettings Settings { get; private set; } = new();
    /// <summary>
    /// Stays null until OnStartup creates the window, so callers here use the null-conditional
    /// operator.
    /// </summary>
    public static WorkspaceWindow? Workspace { get; private set; }

    /// <summary>設定が変わったとき（FileList 等が購読する）。</summary>
    public static event Action? SettingsChanged;

    /// <summary>
    /// Held in a static field so the owned mutex stays referenced while the app runs. It stays null
    /// in test launches.
    /// </summary>
    private static System.Threading.Mutex? single;

    /// <summary>表示用バージョン "v.r.l"。</summary>
    public static string VersionText
    {
        get
        {
            Version? v = typeof(App).Assembly.GetName().Version;
            return v == null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // テスト用の起動ではミューテックスをスキップ
        bool selfTest = e.Args.Contains("-selftest") || e.Args.Contains("-interactive")
            || e.Args.Contains("-falltest") || e.Args.Contains("-shapetest") || e.Args.Contains("-idletest");
        bool createdNew = true;
        // createdNew comes back false when another process already created this named mutex. Test
        // launches skip the mutex, so createdNew stays true and several test runs can run side by
        // side.
        if (!selfTest) single = new System.Threading.Mutex(true, "FendaTo.BWShack", out createdNew);
        if (!createdNew)
        {
            System.Windows.MessageBox.Show("BWorkSpaceSE は既に起動しています。", "BWorkSpaceSE",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // Returns before the handlers are hooked and settings are loaded, so the second
            // instance touches no data files.
            Shutdown();
            return;
        }
        DispatcherUnhandledException += OnUnhandled;
        // 保存できなかったことはその場で知らせる
        AppSettings.SaveFailed = (path, ex) => System.Windows.MessageBox.Show("保存できませんでした。\n" + path + "\n\n" + ex.Message,
            "BWorkSpaceSE", MessageBoxButton.OK, MessageBoxImage.Warning);

        // 自己テスト中は設定を保存しない
        AppSettings.SaveDisabled = selfTest;
        // Load runs after SaveFailed and SaveDisabled are set, so both apply to anything it
        // triggers.
        Settings = AppSettings.Load();
        // 自己テスト中のスムージング有無の比較用。設定保存は抑止されているので設定は変わらない
        if (selfTest && e.Args.Contains("-nosmooth")) Settings.Smooth3D = false;
        // 自己テスト中の影の有無の比較用
        if (selfTest && e.Args.Contains("-noshadow")) Settings.Shadow = ShadowMode.None;
        // 自己テスト中の壁紙ライト有無の比較用
        if (selfTest && e.Args.Contains("-noibl")) Settings.WallpaperLight = false;
        // 自己テスト中の背景壁紙有無の比較用：-wallbg で走行中に ON にする
        if (selfTest && e.Args.Contains("-wallbg")) SelfTest.WallpaperBackground = true;
        // The brushes are put into Resources before the workspace window is created.
        ApplyTheme();

        Workspace = new WorkspaceWindow();
        Workspace.Closed += (_, _) => Current.Shutdown();
        Workspace.Show();

        // ---- 常駐・放置テスト：起動後 sec 秒で終了する ----
        int it = Array.IndexOf(e.Args, "-idletest");
        // "-idletest 30" quits after 30 seconds. If the number is missing or does not parse, no
        // timer is set and the switches inside this block are ignored.
        if (it >= 0 && it + 1 < e.Args.Length && double.TryParse(e.Args[it + 1], out double idleSec))
        {
            var quit = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(idleSec) };
            // The timer is stopped first so the tick cannot fire again while shutdown is in
            // progress.
            quit.Tick += (_, _) => { quit.Stop(); Current.Shutdown(); };
            quit.Start();
            if (e.Args.Contains("-rounded"))                      // ワーク全体を丸めてから見せる
                foreach (var obj in Workspace.View.World.Objects) obj.Shape = ObjectShape.Rounded;
            if (e.Args.Contains("-empty")) Workspace.View.Load(new WorkspaceData());   // ワーク無し（-empty）
            if (e.Args.Contains("-panel")) BlockWorkspaceLE.ControlPanel.ControlPanelWindow.ShowSingle();   // 制御パネル表示
            if (e.Args.Contains("-list")) FileListManager.Open("test", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), null, null);  // ファイルリスト表示
        }
        // ---- 描画形状スクショ：-shapetest OUT_DIR SHAPES ----
        int ix = Array.IndexOf(e.Args, "-shapetest");
        // Needs both following arguments. With fewer, the switch is silently ignored.
        if (ix >= 0 && ix + 2 < e.Args.Length) SelfTest.RunShapes(e.Args[ix + 1], e.Args[ix + 2]);
        // ---- 物理テスト：-falltest OUT_DIR ----
        int fx = Array.IndexOf(e.Args, "-falltest");
        if (fx >= 0 && fx + 1 < e.Args.Length) SelfTest.RunFall(e.Args[fx + 1]);
        int iix = Array.IndexOf(e.Args, "-interactive");
        // Takes two arguments plus a fixed value of 12.
        if (iix >= 0 && iix + 2 < e.Args.Length) SelfTest.RunInteractive(e.Args[iix + 1], e.Args[iix + 2], 12d);
        int tx = Array.IndexOf(e.Args, "-selftest");
        // The second argument is used only if it exists and does not start with "-". Otherwise the
        // user profile folder is used, so "-selftest out -top" runs on the profile with top set.
        if (tx >= 0 && tx + 1 < e.Args.Length)
            SelfTest.Run(e.Args[tx + 1], tx + 2 < e.Args.Length && !e.Args[tx + 2].StartsWith("-")
                ? e.Args[tx + 2] : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                e.Args.Contains("-top"));
    }

    /// <summary>アプリ配色とブラシを設定する。</summary>
    public static void ApplyTheme()
    {
        Current.ThemeMode = Settings.LightTheme ? ThemeMode.Light : ThemeMode.Dark;
        var fill = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xF8, 0xCB, 0x4E));
        // Frozen brushes are immutable and can be shared across threads.
        fill.Freeze();
        Current.Resources["FolderFillBrush"] = fill;
        // 名前の強調色。明色テーマでは黄は地色と見分けがつきにくいため赤に替える
        var hilite = new System.Windows.Media.SolidColorBrush(Settings.LightTheme
            ? System.Windows.Media.Color.FromRgb(0xE5, 0x53, 0x4B)
            : System.Windows.Media.Color.FromRgb(0xFF, 0xEB, 0x5A));
        hilite.Freeze();
        Current.Resources["NameHighlight"] = hilite;
        // フォルダ上の強調色は暗赤で固定（フォルダ地色はテーマによらず黄なので
        // テーマで切り替える必要がない）
        var hiliteOnFolder = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xB0, 0x24, 0x1C));
        hiliteOnFolder.Freeze();
        Current.Resources["NameHighlightOnFolder"] = hiliteOnFolder;
    }

    /// <summary>設定ウィンドウでの変更を即時反映する。</summary>
    public static void NotifySettingsChanged()
    {
        // Values are clamped before saving, so the saved file, the view and every SettingsChanged
        // subscriber all see the same limited values.
        Settings.Clamp();
        Settings.Save();
        Workspace?.View.ApplySettings();
        SettingsChanged?.Invoke();
    }

    public static void ExitApp()
    {
        // The workspace is saved before the settings, and both are saved before shutdown begins.
        Workspace?.View.SaveWorkspace();
        Settings.Save();
        Current.Shutdown();
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.DataDir);
            File.AppendAllText(Path.Combine(AppSettings.DataDir, "error.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.Exception}\n\n");
        }
        catch { }
        System.Windows.MessageBox.Show("エラーが発生しました。\n" + e.Exception.Message,
            "BWorkSpaceSE", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled keeps the application running instead of letting WPF
        // terminate it.
        e.Handled = true;
    }
}
