/*
 * Drives the running workspace through scripted sequences and writes what it sees into an output
 * folder: PNG screenshots, a positions file and a timestamped log. Each public Run method first
 * sets the shared outDir and loads a fresh workspace. It then chains DispatcherTimer ticks so that
 * each step runs after a delay, which lets physics and layout move on between steps. Steps call
 * Shot or ShotWindow, which pass a window's content to Save for rendering into a PNG, and Log or
 * State, which append to one in-memory log. That log reaches log.txt only where a step writes it,
 * and the last step of each sequence writes it and exits the app.
 */
using System.IO;
using BlockWorkspaceLE.Core;
using BlockWorkspaceLE.Engine;
using BlockWorkspaceLE.FileList;
using BlockWorkspaceLE.ControlPanel;
using BlockWorkspaceLE.Native;
using BlockWorkspaceLE.Shell;
using BlockWorkspaceLE.Workspace;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace BlockWorkspaceLE;

/// <summary>動作確認用の自動実行。ブロックが降る様子などを連写して書き出す。</summary>
public static class SelfTest
{
    /// <summary>
    /// Output folder shared by every writer (log.txt, positions.txt and PNGs); each Run method
    /// assigns it and creates the folder before any step can write.
    /// </summary>
    private static string outDir = "";
    /// <summary>
    /// Folder shown by the file-list step when it exists on this machine; otherwise that step falls
    /// back to the source folder.
    /// </summary>
    private const string DeepFolder = @"C:\ClaudeCodeWorkspace\block_workspace\BlockWorkspace\Assets\BlockWorkspace\Scripts";

    /// <summary>true のとき、連写にライト壁紙の下敷きを描き込む。</summary>
    public static bool WallpaperBackground;

    /// <summary>動作確認用の対話実行。指定秒数のあいだ目視できるようにしてから終了する。</summary>
    public static void RunInteractive(string dir, string source, double seconds)
    {
        // outDir must be set before the timers start, because every file written later is combined
        // with it.
        outDir = dir;
        Directory.CreateDirectory(outDir);
        var view = App.Workspace.View;
        view.Load(WorkspaceData.CreateDefault());
        FixCamera(view);
        WorkspaceWindow.ForceTopForTest = true;
        // Makes the workspace window topmost; with SWP_NOSIZE and SWP_NOMOVE the zero coordinates
        // are ignored, and SWP_NOACTIVATE keeps focus where it is.
        Win32.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(App.Workspace).Handle,
            Win32.HWND_TOPMOST, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE);
        // The three timers are nested, and each one stops itself on its first tick, so the steps
        // run once in order: 1 s, then spawn; 3 s, then record positions; `seconds` later, exit.
        var t1 = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        t1.Tick += (_, _) =>
        {
            t1.Stop();
            // Takes at most 14 files or folders; a smaller folder spawns fewer blocks, and an
            // empty one spawns none.
            var files = Directory.EnumerateFileSystemEntries(source).Take(14).ToList();
            view.SpawnBlocks(files);
            var t2 = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            t2.Tick += (_, _) =>
            {
                t2.Stop();
                // Each line is "screenX<TAB>screenY<TAB>name". The block's world position is
                // projected to view coordinates and then to screen pixels, and the cast to int
                // truncates the fractions.
                var shots = view.World.Blocks.Select(b =>
                {
                    var p = view.Cam.Project(b.Pos);
                    var sc = view.PointToScreen(p);
                    return $"{(int)sc.X}\t{(int)sc.Y}\t{Path.GetFileName(b.Path)}";
                }).ToList();
                view.SetEditMode(true);
                // 設定パネルのつまみの位置（編集位置取りのため）
                App.Workspace.UpdateLayout();
                foreach (var name in new[] { "PanXSlider", "PitchSlider", "ZoomSlider" })
                {
                    if (App.Workspace.FindName(name) is Slider s)
                    {
                        // The first Thumb found in the slider's visual tree; if the template has
                        // none, no position line is written, but the logging handlers are still
                        // attached.
                        var th = Descendants<Thumb>(s).FirstOrDefault();
                        if (th != null)
                        {
                            var p = th.PointToScreen(new System.Windows.Point(th.ActualWidth / 2, th.ActualHeight / 2));
                            var right = s.PointToScreen(new System.Windows.Point(s.ActualWidth, s.ActualHeight / 2));
                            shots.Add($"{(int)p.X}\t{(int)p.Y}\tslider {name} thumb (right end x={(int)right.X}, " +
                                $"value={s.Value:0.00}, thumb {th.ActualWidth:0}x{th.ActualHeight:0})");
                        }
                        s.ValueChanged += (_, e) => Log($"value {name} {e.OldValue:0.000} -> {e.NewValue:0.000} " +
                            $"left={System.Windows.Input.Mouse.LeftButton} captured={System.Windows.Input.Mouse.Captured?.GetType().Name}");
                        // The final true registers the handler for events already marked handled,
                        // so the mouse-up and mouse-down the Slider handles itself still get
                        // logged.
                        s.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new System.Windows.Input.MouseButtonEventHandler((_, e) =>
                            Log($"mouseup on {name} value={s.Value:0.000} at {e.GetPosition(s).X:0}")), true);
                        s.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new System.Windows.Input.MouseButtonEventHandler((_, e) =>
                            Log($"mousedown on {name} value={s.Value:0.000} at {e.GetPosition(s).X:0} src={e.OriginalSource?.GetType().Name}")), true);
                    }
                }
                // positions.txt is written before "ready" is logged, so anything waiting for the
                // ready state can already read the coordinates.
                File.WriteAllLines(Path.Combine(outDir, "positions.txt"), shots);
                State("ready");
                var t3 = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
                t3.Tick += (_, _) =>
                {
                    t3.Stop();
                    State("end");
                    Log($"canUndo={view.CanUndo}");
                    // This is the only point where this sequence writes log.txt, so the value and
                    // mouse entries logged while the window was shown are saved only if the run
                    // reaches this tick.
                    File.WriteAllLines(Path.Combine(outDir, "log.txt"), log);
                    App.ExitApp();
                };
                t3.Start();
            };
            t2.Start();
        };
        t1.Start();
    }

    public static void RunFall(string dir)
    {
        outDir = dir;
        Directory.CreateDirectory(outDir);
        var view = App.Workspace.View;
        view.Load(WorkspaceData.CreateDefault());
        FixCamera(view);
        WorkspaceWindow.ForceTopForTest = true;
        Win32.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(App.Workspace).Handle,
            Win32.HWND_TOPMOST, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE);
        // Every undo-state change appends a line and rewrites log.txt at once, so the removal is
        // on disk even if the run stops early.
        view.UndoChanged += () =>
        {
            Log("removed (undo changed)");
            File.WriteAllLines(Path.Combine(outDir, "log.txt"), log);
        };
        var t1 = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        t1.Tick += (_, _) =>
        {
            t1.Stop();
            // Spawns a single block, which the later step reaches as Blocks[0].
            view.SpawnBlocks(new[] { @"C:\Windows\explorer.exe" });
            var t2 = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            t2.Tick += (_, _) =>
            {
                t2.Stop();
                // Expects the spawned block to exist after 2.5 s; an empty block list throws here.
                var b = view.World.Blocks[0];
                // Wakes the block, marks it thrown, then gives it a velocity that points mostly
                // downward (Y = -14) with a small Z part; Kick follows, as in the throw step of
                // Run.
                b.Wake();
                b.Thrown = true;
                b.Vel = new System.Numerics.Vector3(0, -14, 3);
                view.Kick();
                Log("thrown");
                File.WriteAllLines(Path.Combine(outDir, "log.txt"), log);
                var t3 = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                t3.Tick += (_, _) =>
                {
                    t3.Stop();
                    File.WriteAllLines(Path.Combine(outDir, "log.txt"), log);
                    App.ExitApp();
                };
                t3.Start();
            };
            t2.Start();
        };
        t1.Start();
    }

    /// <summary>形の表現の確認用。段ボール・棚・丸みのある箱・傾いた箱をいくつかの角度から撮る。</summary>
    public static void RunShapes(string dir, string path)
    {
        outDir = dir;
        Directory.CreateDirectory(outDir);
        var view = App.Workspace.View;
        // Starts from an empty WorkspaceData rather than the default layout, so only the five
        // objects added below are in the scene.
        view.Load(new WorkspaceData());
        WorkspaceWindow.ForceTopForTest = true;
        Win32.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(App.Workspace).Handle,
            Win32.HWND_TOPMOST, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE);
        // Objects go on a grid: three shapes in a row at Z = 0, then at Z = -1.5 a cardboard box
        // with no path and a cabinet turned 30 degrees.
        view.AddObject(path, -1f, 0f, false).Shape = ObjectShape.Cardboard;
        view.AddObject(path, 0f, 0f, false).Shape = ObjectShape.Cabinet;
        view.AddObject(path, 1f, 0f, false).Shape = ObjectShape.Rounded;
        view.AddObject(null, -1f, -1.5f, false).Shape = ObjectShape.Cardboard;
        var rot = view.AddObject(path, 1f, -1.5f, false);
        rot.Shape = ObjectShape.Cabinet;
        rot.Angle = 30;
        // Each pair is (pitch, yaw) in degrees; the tick applies one pair with fixed zoom, pan and
        // field of view.
        var views = new[] { (35.0, 0.0), (55.0, 25.0), (20.0, -35.0), (80.0, 0.0) };
        int k = 0;
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
        t.Tick += (_, _) =>
        {
            // Each tick first shoots the view set on the tick before, then sets the next one. Five
            // ticks give shape_1 to shape_4: tick 1 sets view 0, tick 2 saves it as shape_1, and
            // tick 5 (k = 4) saves shape_4 and exits.
            if (k > 0) Shot($"shape_{k}");
            if (k >= views.Length)
            {
                t.Stop();
                File.WriteAllLines(Path.Combine(outDir, "log.txt"), log);
                App.ExitApp();
                return;
            }
            view.Cam.Pitch = views[k].Item1;
            view.Cam.Yaw = views[k].Item2;
            view.Cam.Zoom = 5;
            view.Cam.PanY = -0.5;
            view.Cam.PanX = 0;
            view.Cam.PanUp = 0;
            view.Cam.Fov = 35;
            view.CameraChanged();
            k++;
        };
        t.Start();
    }

    public static void Run(string dir, string source, bool top = false)
    {
        outDir = dir;
        Directory.CreateDirectory(outDir);
        var view = App.Workspace.View;
        view.Load(WorkspaceData.CreateDefault());
        FixCamera(view);
        // Unlike the other sequences, the window is made topmost here only when asked.
        if (top)
        {
            WorkspaceWindow.ForceTopForTest = true;
            Win32.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(App.Workspace).Handle,
                Win32.HWND_TOPMOST, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE);
        }

        // Each entry holds a time in seconds and an action. The entries run in list order, and
        // each one waits for the difference between its time and the time of the entry before it.
        var script = new List<(double at, Action act)>
        {
            (0.4, () =>
            {
                var icon = Directory.EnumerateFiles(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))
                    .Where(f => f.EndsWith(".url") || f.EndsWith(".lnk")).Take(12);
                foreach (var f in icon)
                {
                    var img = ShellIcons.GetImage(f, 256);
                    Log("icon " + Path.GetFileName(f) + ": " + IconBounds(img));
                    // Icons whose file name contains this fragment are also saved as PNGs, both
                    // raw and as their face image. The cast to BitmapSource throws if the face has
                    // another type, and the step loop then logs that error.
                    if (img != null && f.Contains("Horizon")) SavePng(img, "icon_horizon_raw");
                    if (f.Contains("Horizon")) SavePng((BitmapSource)FaceCache.ForObject(f), "icon_horizon_face");
                }
            }),
            (0.5, () =>
            {
                // ショートカットがフォルダーを指しているかを調べる
                foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) })
                    foreach (var f in Directory.EnumerateFiles(dir, "*.lnk").Take(40))
                        Log("lnk " + Path.GetFileName(f) + " -> " + (ShellOps.FolderShortcutTarget(f) ?? "(フォルダーではない)"));
            }),
            (1.0, () =>
            {
                var files = Directory.EnumerateFileSystemEntries(source).Take(14).ToList();
                view.SpawnBlocks(files);
                Log($"spawn {files.Count}");
            }),
            (1.35, () =>
            {
                Shot("01_falling");
                foreach (var n in new[] { "FlagButton", "EditButton", "UndoButton" })
                    if (App.Workspace.FindName(n) is FrameworkElement fe && fe is Button)
                        Log($"size {n}: {fe.ActualWidth:0.0} x {fe.ActualHeight:0.0}" +
                            (fe is Button b && b.Content is FrameworkElement c ? $"  content {c.ActualWidth:0.0} x {c.ActualHeight:0.0}" : ""));
            }),
            (3.9, () =>
            {
                var p0 = System.Diagnostics.Process.GetCurrentProcess();
                p0.Refresh();
                // Memory is logged in MB by integer division by 1048576, so 157,286,400 bytes logs
                // as 150MB.
                Log($"memory before shots: workingSet={p0.WorkingSet64 / 1048576}MB private={p0.PrivateMemorySize64 / 1048576}MB cpu={p0.TotalProcessorTime.TotalMilliseconds:0}ms");
            }),
            (4.0, () => { Shot("02_landed"); State("landed"); }),
            (4.1, () =>
            {
                // Needs at least two blocks from the spawn step, or the step throws and is logged
                // as an error. The two blocks are thrown in opposite X directions with spin, and
                // Kick is called once both are set.
                var b1 = view.World.Blocks[0];
                b1.Wake();
                b1.Thrown = true;
                b1.Vel = new Vector3(9, 6, 3);
                b1.AngVel = new Vector3(-12, 18, 2);
                var b2 = view.World.Blocks[1];
                b2.Wake();
                b2.Thrown = true;
                b2.Vel = new Vector3(-22, 0, 3);
                b2.AngVel = new Vector3(0, -40, 0);
                view.Kick();
            }),
            (4.25, () => { Shot("03_rolling_a"); State("rolling"); }),
            (4.4, () => { Shot("04_rolling_b"); }),
            (7.5, () => { Shot("05_after_throw"); State("after throw"); Log($"canUndo={view.CanUndo}"); }),
            (7.6, () => { view.Undo(); Log("undo"); }),
            (10.0, () => { Shot("06_after_undo"); State("after undo"); }),
            (10.1, () => { App.Settings.Shadow = ShadowMode.Simple; view.InvalidateVisual(); }),
            (10.3, () => { Shot("07_shadow_simple"); }),
            (10.4, () => { App.Settings.Shadow = ShadowMode.None; view.InvalidateVisual(); }),
            (10.6, () => { Shot("08_shadow_none"); }),
            // 物の見た目の確認用。色・形・大きさの違いを並べて撮る
            (10.65, () =>
            {
                view.AddObject(@"C:\Windows\explorer.exe", 4f, 3f, false);
                view.AddObject(source, 6f, 3f, false);
                // Adds four objects with no path at X = 3, 4, 5, 6 and Z = -2.
                for (int i = 0; i < 4; i++) view.AddObject(null, 3 + i, -2, true);
                // Flags are placed by view-pixel positions taken as fractions of the view size,
                // for example 30% across and 62% down.
                var f1 = view.AddFlag(new System.Windows.Point(view.ActualWidth * 0.30, view.ActualHeight * 0.62));
                f1.Text = "これはメモです。\n2 行目（10/21）";
                var f2 = view.AddFlag(new System.Windows.Point(view.ActualWidth * 0.62, view.ActualHeight * 0.40));
                f2.Color = "#CDEBFF";
                f2.Width = 200;
                f2.Height = 70;
                f2.Text = "水色の旗。布の右端と上端で大きさが変わります";
                var all = view.World.Blocks;
                // Tints are given to blocks 3 to 7 only when there are at least eight blocks, and
                // every block's face is refreshed after that.
                if (all.Count >= 8)
                {
                    all[3].Tint = "blue";
                    all[4].Tint = "green";
                    all[5].Tint = "red";
                    all[6].Tint = "purple";
                    all[7].Tint = "gray";
                    foreach (var block in all) block.RefreshFace();
                }
                // Among objects that have a path, in list order, the first becomes Small, the
                // second becomes blue, Large and Cabinet, and the third becomes Rounded.
                foreach (var o in view.World.Objects.Where(o => o.Path != null).Skip(1).Take(1))
                {
                    o.Tint = "blue";
                    o.RefreshFace();
                    o.Size = ObjectSize.Large;
                }
                foreach (var o in view.World.Objects.Where(o => o.Path != null).Take(1)) o.Size = ObjectSize.Small;
                foreach (var o in view.World.Objects.Where(o => o.Path != null).Skip(1).Take(1)) o.Shape = ObjectShape.Cabinet;
                foreach (var o in view.World.Objects.Where(o => o.Path != null).Skip(2).Take(1)) o.Shape = ObjectShape.Rounded;
                view.CameraChanged();
                Shot("08b_objects_normal");
            }),
            // 編集中に角度を変えた見え方（影は塗りつぶし）
            (10.7, () =>
            {
                App.Settings.Shadow = ShadowMode.Solid;
                view.SetEditMode(true);
                view.Cam.Pitch = 35;
                view.Cam.Yaw = 30;
                view.CameraChanged();
            }),
            (11.0, () => { Shot("09_edit_angle"); }),
            (11.1, () => { view.ResetCamera(); view.SetEditMode(false); }),
            // ファイルリスト
            (11.3, () => FileListManager.Open("selftest", Directory.Exists(DeepFolder) ? DeepFolder : source, null, null)),
            (12.3, () => ShotWindow<FileListWindow>("10_filelist")),
            // ファイルリストも画面と同じ配色に切り替わることの確認
            (12.35, () => { App.Settings.LightTheme = !App.Settings.LightTheme; App.ApplyTheme(); }),
            (12.9, () => ShotWindow<FileListWindow>("10b_filelist_other_theme")),
            (12.92, () => Application.Current.Windows.OfType<FileListWindow>().FirstOrDefault()?.Navigate(source)),  // 表示するフォルダーを source に切り替える
            // タスクバーを出す設定に変えても同じ窓のまま、表示も失われないこと
            (13.3, () =>
            {
                var w = App.Workspace;
                var hBefore = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                // Toggles ShowInTaskbar on and back off and reads the window handle at each stage;
                // "same=True" in the log means the window kept one native handle through both
                // changes.
                App.Settings.ShowInTaskbar = true;
                App.NotifySettingsChanged();
                var hMid = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                App.Settings.ShowInTaskbar = false;
                App.NotifySettingsChanged();
                var hAfter = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                Log($"taskbar toggle: handle same={hBefore == hMid && hMid == hAfter} visible={w.IsVisible} showInTaskbar={w.ShowInTaskbar}");
            }),
            // 記憶した位置と大きさは物ごとに残る
            (13.38, () =>
            {
                // First throws if no object has the path "::PC"; the step loop catches and logs
                // it. The window is found again by its Origin, which matches the key it was opened
                // with.
                var pc = view.World.Objects.First(o => o.Path == "::PC");
                // 1 回開いて位置と大きさを変え、閉じて記憶させる
                FileListManager.Open("obj:" + pc.Id, pc.Path, null, null);
                var w = Application.Current.Windows.OfType<FileListWindow>().First(x => x.Origin == "obj:" + pc.Id);
                // Moves and resizes the window and closes it so its bounds are stored for this
                // object, then reopens it to log whether it comes back to 123,77 with size
                // 640x420.
                w.Left = 123;
                w.Top = 77;
                w.Width = 640;
                w.Height = 420;
                w.Close();
                Log($"remembered {view.GetListBounds(pc.Id)}");
                // もう一度開いて、置いた位置に戻ることを確かめる
                FileListManager.Open("obj:" + pc.Id, pc.Path, null, null);
                var w2 = Application.Current.Windows.OfType<FileListWindow>().First(x => x.Origin == "obj:" + pc.Id);
                Log($"reopened {w2.Left},{w2.Top},{w2.Width},{w2.Height}");
                w2.Close();
            }),
            // アルファベットと数字の区別
            (13.4, () =>
            {
                ShotWindow<FileListWindow>("10c_filelist_digits");
                var w = Application.Current.Windows.OfType<FileListWindow>().FirstOrDefault();
                // Bounds of the first three list rows in window coordinates. The gap is the top of
                // a row minus the bottom of the row above, so rows at 0 to 24 and 26 to 50 log
                // "row gap 2.0".
                var rows = Descendants<ListViewItem>(w).Take(3).Select(r => r.TransformToAncestor(w).TransformBounds(new Rect(r.RenderSize))).ToList();
                for (int i = 1; i < rows.Count; i++) Log($"row gap {rows[i].Top - rows[i - 1].Bottom:0.0} (row height {rows[i].Height:0.0})");
                foreach (var nt in Descendants<NameText>(w).Take(6))
                    Log("name " + string.Join(" | ", nt.Inlines.OfType<System.Windows.Documents.Run>().Select(r => $"{r.Text}:{r.FontWeight}:{r.FontFamily}")));
            }),
            // 操作パネル
            // 操作パネルの配色切り替え
            (12.95, () => { App.Settings.LightTheme = !App.Settings.LightTheme; App.ApplyTheme(); }),
            (12.5, () => ControlPanelWindow.ShowSingle()),
            (13.5, () => ShotWindow<ControlPanelWindow>("11_controlpanel")),
            (13.6, () =>
            {
                var p = System.Diagnostics.Process.GetCurrentProcess();
                p.Refresh();
                Log($"memory: workingSet={p.WorkingSet64 / 1048576}MB private={p.PrivateMemorySize64 / 1048576}MB");
                Log($"cpu total={p.TotalProcessorTime.TotalMilliseconds:0}ms");
            }),
            // 動いていない間は CPU を消費しないことの確認
            (17.6, () =>
            {
                var p = System.Diagnostics.Process.GetCurrentProcess();
                // Taken four seconds after the previous CPU reading; any difference between the
                // two is CPU used while idle.
                Log($"cpu total after idle={p.TotalProcessorTime.TotalMilliseconds:0}ms");
                File.WriteAllLines(Path.Combine(outDir, "log.txt"), log);
                App.ExitApp();
            })
        };

        // The stopwatch measures time since the previous step finished, not since the start. The
        // 10 ms timer polls it: if the steps at 4.0 and 4.1 run back to back, the second waits 0.1
        // s after the first returns.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        double prevAt = 0;
        int next = 0;
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
        t.Tick += (_, _) =>
        {
            if (next < script.Count && clock.Elapsed.TotalSeconds >= script[next].at - prevAt)
            {
                // A failing step is logged with its index, and the script goes on to the next
                // entry.
                try { script[next].act(); }
                catch (Exception ex) { Log($"ERROR step {next}: {ex}"); }
                prevAt = script[next].at;
                next++;
                // Restarting after the step means a slow step does not shorten the wait before the
                // next one.
                clock.Restart();  // 前処理の時間の分だけ後の待ちを減らさない
            }
            // Stops polling once every entry has run; the last entry has already exited the app by
            // then.
            if (next >= script.Count) t.Stop();
        };
        t.Start();
    }

    /// <summary>
    /// Puts the camera into one fixed pose so that shots from different runs line up; CameraChanged
    /// tells the view that the new values are in place.
    /// </summary>
    private static void FixCamera(WorkspaceView view)
    {
        view.Cam.Yaw = 0;
        view.Cam.Pitch = 55;
        view.Cam.Zoom = 1;
        view.Cam.PanX = 0;
        view.Cam.PanY = 0;
        view.Cam.PanUp = 0;
        view.Cam.Fov = 35;
        view.CameraChanged();
    }

    /// <summary>
    /// One log shared by every sequence; it is only held in memory until some step writes log.txt.
    /// </summary>
    private static readonly List<string> log = new();
    /// <summary>
    /// Each line starts with local time to the millisecond, for example "14:03:07.125 spawn 14".
    /// </summary>
    private static void Log(string s) => log.Add($"{DateTime.Now:HH:mm:ss.fff} {s}");

    // アイコン画像が透過を保っているかを確かめる用。書き出して人が見る
    private static void SavePng(System.Windows.Media.Imaging.BitmapSource b, string name)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(b));
        // File.Create replaces any file of the same name, so repeated saves keep only the latest
        // image.
        using var f = File.Create(Path.Combine(outDir, name + ".png"));
        enc.Save(f);
    }

    /// <summary>アイコンの絵がある範囲（PixelsPerDip=1で揃えて数える）。
    /// アイコンの大きさが揃わない原因が画像の中身にあるかを確かめる用。</summary>
    private static string IconBounds(System.Windows.Media.Imaging.BitmapSource? b)
    {
        if (b == null) return "null";
        // Converting to Bgra32 fixes the layout at 4 bytes per pixel with alpha at offset 3,
        // whatever the source format was.
        var f = new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0);
        int w = f.PixelWidth, h = f.PixelHeight;
        var px = new byte[w * h * 4];
        f.CopyPixels(px, w * 4, 0);
        int x0 = w, y0 = h, x1 = -1, y1 = -1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Counts as drawn only the pixels whose alpha is above 16, so faint edge pixels do
                // not widen the box.
                if (px[(y * w + x) * 4 + 3] > 16)
                {
                    x0 = Math.Min(x0, x); y0 = Math.Min(y0, y);
                    x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
                }
            }
        // x1 stays -1 when no pixel passes. For example, drawn pixels spanning (10,20) to
        // (200,230) in a 256x256 image give "256x256 content 191x211 at (10,20)".
        return x1 < 0 ? $"{w}x{h} (empty)" : $"{w}x{h} content {x1 - x0 + 1}x{y1 - y0 + 1} at ({x0},{y0})";
    }

    /// <summary>
    /// Depth-first walk of the visual tree in child order that yields every match at any depth,
    /// including matches inside other matches. The root itself is never yielded, and a null root
    /// yields nothing.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root == null) yield break;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is T t) yield return t;
            foreach (var x in Descendants<T>(c)) yield return x;
        }
    }

    private static void State(string tag)
    {
        var w = App.Workspace.View.World;
        // A block counts as awake when Asleep is false; a line for each block follows, with its
        // file name padded to 30 characters and its position.
        Log($"[{tag}] blocks={w.Blocks.Count} awake={w.Blocks.Count(b => !b.Asleep)}");
        foreach (var b in w.Blocks)
        {
            Log($"   {Path.GetFileName(b.Path),-30} pos=({b.Pos.X:0.00},{b.Pos.Y:0.00},{b.Pos.Z:0.00}) asleep={b.Asleep}");
        }
    }

    private static void Shot(string name)
    {
        // Lays out the workspace window's content before rendering, so ActualWidth and
        // ActualHeight are current; the fixed color is the background behind it.
        var workspace = (FrameworkElement)App.Workspace.Content;
        workspace.UpdateLayout();
        Save(workspace, name, Color.FromRgb(42, 74, 110));
    }

    private static void ShotWindow<T>(string name) where T : Window
    {
        var w = Application.Current.Windows.OfType<T>().FirstOrDefault();
        var root = w?.Content as FrameworkElement;
        // Uses WhiteSmoke when either the window's ThemeMode is Light or the app setting is light,
        // and dark gray otherwise; if no window of that type is open, the miss is logged and
        // nothing is saved.
        if (root != null) Save(root, name, w.ThemeMode == ThemeMode.Light || App.Settings.LightTheme ? Colors.WhiteSmoke : Color.FromRgb(32, 32, 32));
        else Log("window not found: " + typeof(T).Name);
    }

    private static void Save(FrameworkElement root, string name, Color bg)
    {
        // 今の画面（倍率を含む）と同じ大きさで保存する
        double dpi = VisualTreeHelper.GetDpi(root).PixelsPerInchX;
        // Scale turns device-independent size into pixels: at 144 DPI the scale is 1.5, so an
        // 800x600 element becomes a 1200x900 image, with fractions truncated.
        double scale = dpi / 96;
        int w = (int)(root.ActualWidth * scale), h = (int)(root.ActualHeight * scale);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Layers are painted from bottom to top: a solid background, then the wallpaper if
            // enabled, then the element itself, so transparent parts of the element show the
            // layers below.
            dc.DrawRectangle(new SolidColorBrush(bg), null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
            // WallpaperBackground のとき、ライト壁紙の下敷きを通して見た姿にする
            if (WallpaperBackground && root != null)
            {
                var wp = Engine.WallpaperLight.WallpaperPath();
                if (wp != null)
                {
                    var img = new BitmapImage();
                    img.BeginInit();
                    img.UriSource = new Uri(wp);
                    // OnLoad reads the whole file during EndInit, so the image is ready before it
                    // is drawn. UniformToFill then covers the whole rectangle and crops any
                    // overflow.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.EndInit();
                    dc.DrawRectangle(new ImageBrush(img) { Stretch = Stretch.UniformToFill }, null,
                        new Rect(0, 0, root.ActualWidth, root.ActualHeight));
                }
            }
            // A VisualBrush draws the element as it is shown on screen right now, without changing
            // its place in the window.
            dc.DrawRectangle(new VisualBrush(root), null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
        }
        // Passing the real DPI lets the drawing, which is in device-independent units, fill the
        // pixel size computed above.
        var rtb = new RenderTargetBitmap(w, h, dpi, dpi, PixelFormats.Pbgra32);
        rtb.Render(dv);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = File.Create(Path.Combine(outDir, name + ".png"));
        png.Save(fs);
        Log("shot " + name);
    }
}
