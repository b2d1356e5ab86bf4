/*
 * Keeps a WPF window that covers the primary screen placed just above the desktop in the Z order,
 * and switches its mouse transparency on a 100 ms poll. The constructor loads the workspace into
 * View, subscribes to events and starts the poll. OnSourceInitialized gets the HWND, installs
 * WndProc to rewrite Z-order changes and creates the tray icon. Poll sets WS_EX_TRANSPARENT from
 * the left-button state, where the press began, edit mode and what lies under the cursor, and
 * every third tick it repairs minimization and desktop order. The other handlers cover toolbar
 * clicks, flag and new-object drag gestures, the draggable edit panel kept inside the work area,
 * and camera sliders kept in step with View.Cam through the syncing flag.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Markup;
using BlockWorkspaceLE.ControlPanel;
using BlockWorkspaceLE.Core;
using BlockWorkspaceLE.Native;

namespace BlockWorkspaceLE.Workspace;

/// <summary>
/// 作業場の窓。
///
/// 窓は常に最下層(デスクトップの直前)に置かれる。他アプリへのマウス操作は透過させるが、
/// 自分のUIの上ではクリック/ドラッグできる。
/// Window at the bottom layer. Mouse-transparent operation; clicks/drags work over own overlay UI.
/// </summary>
public partial class WorkspaceWindow : Window
{
    /// <summary>
    /// Zero until OnSourceInitialized runs; every method that touches native window state returns
    /// early while it is zero.
    /// </summary>
    private nint hwnd;
    /// <summary>起動自動テスト専用: 窓のZオーダーを最下層へ動かさない(通常運用では無効)。</summary>
    public static bool ForceTopForTest;
    /// <summary>
    /// Single UI-thread timer that drives Poll; it lives as long as the window.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer poll;
    /// <summary>
    /// Left-button state at the previous tick, used to detect the press edge.
    /// </summary>
    private bool wasDown;
    /// <summary>
    /// True when the current press began over another application's window rather than over this
    /// window, the desktop or a topmost window.
    /// </summary>
    private bool downOutside;
    /// <summary>
    /// Mirrors whether WS_EX_TRANSPARENT is currently set, so SetClickThrough only changes the
    /// style on a real transition.
    /// </summary>
    private bool clickThrough;
    /// <summary>
    /// True while SyncSliders writes slider values, so Camera_Changed ignores the change events it
    /// raises.
    /// </summary>
    private bool syncing;
    private int pollCount;
    private TrayIcon? tray;
    /// <summary>
    /// Time of the last accepted ShowDesktopAndApp, used to debounce it.
    /// </summary>
    private DateTime lastShowDesktop;
    /// <summary>
    /// Screen position of the current press, the origin for the drag distance test.
    /// </summary>
    private Native.Win32.POINT pressAt;
    /// <summary>
    /// Set once a press that began outside moves past the threshold; reset on each new press.
    /// </summary>
    private bool dragFromOutside;
    /// <summary>
    /// Flag created by the current button drag; stays null until the drag threshold is crossed.
    /// </summary>
    private FlagData? newFlag;
    private System.Windows.Point flagDown;
    private bool flagDragging;
    /// <summary>
    /// Window position of the press and the panel shift at that moment; a panel drag adds the
    /// cursor's movement to this start shift.
    /// </summary>
    private System.Windows.Point panelDown;
    private double panelStartX;
    private double panelStartY;
    /// <summary>
    /// Press position on a new-object tile, for the same 4 DIP drag threshold used by the flag
    /// button.
    /// </summary>
    private System.Windows.Point tileDown;
    private bool tileDragging;

    public WorkspaceWindow()
    {
        InitializeComponent();
        // Size the window before loading, so View starts with its full-screen extent.
        FitToWorkArea();
        View.UndoChanged += () => UndoButton.IsEnabled = View.CanUndo;
        View.EditModeChanged += OnEditModeChanged;
        ShowInTaskbar = App.Settings.ShowInTaskbar;
        App.SettingsChanged += () => ShowInTaskbar = App.Settings.ShowInTaskbar;
        // Loading comes after the UndoChanged and EditModeChanged subscriptions, so any events
        // raised by Load reach the toolbar and edit panel.
        View.Load(WorkspaceData.Load());

        SourceInitialized += OnSourceInitialized;
        Activated += OnActivated;         // 前面に上がったら最下層へ戻す
        PreviewKeyDown += OnKeyDown;
        // The work area changes when the taskbar is moved, resized or auto-hidden; the window is
        // refitted each time.
        System.Windows.SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(System.Windows.SystemParameters.WorkArea)) FitToWorkArea();
        };

        // At 100 ms per tick, the every-third-tick checks in Poll run about every 300 ms.
        poll = new() { Interval = TimeSpan.FromMilliseconds(100) };
        poll.Tick += Poll;
        poll.Start();
    }

    /// <summary>
    /// ウィンドウはプライマリ画面全体を覆い、作業域はChromeのマージンで表す。
    /// Viewは逆向きのマージンで画面全体へ広げる。
    /// </summary>
    private void FitToWorkArea()
    {
        // Example: a 1920×1080 primary screen with a 40 px taskbar at the bottom gives WorkArea
        // (0,0,1920,1040), so Chrome gets margin (0,0,0,40) and View gets (0,0,0,−40), still
        // spanning all 1080. Math.Max keeps margins from going negative when the work area reaches
        // past the primary screen.
        var wa = System.Windows.SystemParameters.WorkArea;
        double pw = System.Windows.SystemParameters.PrimaryScreenWidth;
        double ph = System.Windows.SystemParameters.PrimaryScreenHeight;
        Left = 0;
        Top = 0;
        Width = pw;
        Height = ph;
        var m = new System.Windows.Thickness(wa.Left, wa.Top,
            Math.Max(0, pw - wa.Right), Math.Max(0, ph - wa.Bottom));
        Chrome.Margin = m;
        View.Margin = new System.Windows.Thickness(-m.Left, -m.Top, -m.Right, -m.Bottom);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Save before the base handler runs, so the workspace is written even if closing
        // continues.
        View.SaveWorkspace();
        base.OnClosing(e);
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The HWND exists only once the source is initialized, which is why this setup is not in
        // the constructor.
        hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Zオーダーの配置はこのHWNDのWM_WINDOWPOSCHANGINGで行う:
        // 窓が動く前に挿入先を差し替える。
        System.Windows.Interop.HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
        // Install the hook first, so later Z-order changes are caught, then place the window once
        // right away.
        SendToBottom();
        SetupTray();
    }

    /// <summary>WM_WINDOWPOSCHANGING: Zオーダーが変わる時は挿入先をデスクトップの直前に差し替える。</summary>
    private nint WndProc(nint h, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Only this message is changed; handled stays false so WPF still processes it, and zero is
        // returned.
        if (msg == Native.Win32.WM_WINDOWPOSCHANGING)
        {
            var pos = Marshal.PtrToStructure<Native.Win32.WINDOWPOS>(lParam);
            // Only moves that change the Z order (SWP_NOZORDER clear) are redirected.
            if ((pos.flags & Native.Win32.SWP_NOZORDER) == 0 && !ForceTopForTest)
            {
                nint slot = SlotAboveDesktop();
                // Inserting after itself is not a valid target, so when the window already sits in
                // its slot the Z-order change is cancelled instead.
                if (slot == hwnd) pos.flags |= Native.Win32.SWP_NOZORDER;
                else pos.hwndInsertAfter = slot;
                // Write the edited struct back into lParam so the window manager uses the new
                // target.
                Marshal.StructureToPtr(pos, lParam, false);
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// 本窓を入れる場所: 前面から数えて最初の可視デスクトップ窓の直前
    /// (その手前にある窓の後ろ)。
    /// </summary>
    private nint SlotAboveDesktop()
    {
        // Walks top-level windows front to back; under holds the window just in front of the
        // current one, so it is the insert-after target once the desktop is reached.
        nint under = IntPtr.Zero;
        nint w = Native.Win32.GetTopWindow(IntPtr.Zero);
        // The guard caps the walk at 4096 windows in case the list keeps changing during
        // enumeration.
        for (int guard = 0; w != IntPtr.Zero && guard < 4096; w = Native.Win32.GetWindow(w, Native.Win32.GW_HWNDNEXT), guard++)
        {
            if (w != hwnd && Native.Win32.IsWindowVisible(w) && Native.Win32.IsDesktopWindowClass(w))
            {
                if (under == IntPtr.Zero) return Native.Win32.HWND_TOP; // デスクトップが最前面
                if (under == hwnd) return hwnd;                         // 既にデスクトップの直前:位置を動かさない
                // If the window in front of the desktop is topmost, HWND_NOTOPMOST is returned
                // instead of that topmost window.
                if ((Native.Win32.GetWindowLong(under, Native.Win32.GWL_EXSTYLE) & Native.Win32.WS_EX_TOPMOST) != 0)
                    return Native.Win32.HWND_NOTOPMOST;
                return under;
            }
            under = w;
        }
        // No visible desktop window was found, so the window simply goes to the bottom.
        return Native.Win32.HWND_BOTTOM;
    }

    /// <summary>窓をデスクトップの直前へ戻す。</summary>
    private void SendToBottom()
    {
        if (hwnd == IntPtr.Zero || ForceTopForTest) return;
        nint slot = SlotAboveDesktop();
        // Calling SetWindowPos when already in place would only cause needless Z-order churn.
        if (slot == hwnd) return;                                   // 既にデスクトップの直前にいる=触れない
        // Only the Z order changes; size, position and activation are left alone. WndProc sees
        // this move too and will find the same slot.
        Native.Win32.SetWindowPos(hwnd, slot, 0, 0, 0, 0, Native.Win32.SWP_NOSIZE | Native.Win32.SWP_NOMOVE | Native.Win32.SWP_NOACTIVATE);
    }

    private void OnActivated(object? sender, EventArgs e)
    {
        // Activation brings the window to the front, so push it straight back down.
        SendToBottom();
        // カーソルが作業域の外(タスクバー上)にある時はデスクトップを出す。
        if (App.Settings.ShowInTaskbar && Native.Win32.GetCursorPos(out var pt))
        {
            // The cursor is converted to window coordinates before being tested against the work
            // area.
            var p = PointFromScreen(new System.Windows.Point(pt.X, pt.Y));
            if (!System.Windows.SystemParameters.WorkArea.Contains(p)) ShowDesktopAndApp();
        }
    }

    private void SetupTray()
    {
        tray = new TrayIcon("BWorkSpaceSE");
        tray.LeftClick += ShowDesktopAndApp;
        tray.RightClick += ShowTrayMenu;
        tray.DoubleClick += ShowDesktopAndApp;
        // The tray icon is released when the window closes.
        Closed += (_, _) => tray.Dispose();
    }

    /// <summary>
    /// 他のウィンドウを最小化してデスクトップを出し、少し待ってから作業場を復元する。
    /// </summary>
    private void ShowDesktopAndApp()
    {
        // A 700 ms debounce: the tray's click and double-click both call this, so a second call
        // 250 ms after the first is ignored.
        if ((DateTime.Now - lastShowDesktop).TotalMilliseconds < 700) return;
        lastShowDesktop = DateTime.Now;
        MinimizeOthers();
        // Win+M also minimizes this window; a one-shot 300 ms timer gives the minimize time to
        // finish before RestoreIfMinimized brings the workspace back.
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            RestoreIfMinimized();
            View.Kick();
        };
        t.Start();
    }

    private void ShowTrayMenu()
    {
        tray!.ShowMenu(
            ("デスクトップを表示", ShowDesktopAndApp),
            ("終了", App.ExitApp));
    }

    /// <summary>
    /// Win+Mのキー入力を送って他のウィンドウを最小化する。
    /// </summary>
    private void MinimizeOthers()
    {
        // Win down, M down, M up, Win up; releasing in reverse order keeps Win from staying held.
        Native.Win32.keybd_event(Native.Win32.VK_LWIN, 0, 0, UIntPtr.Zero);
        Native.Win32.keybd_event(Native.Win32.VK_M, 0, 0, UIntPtr.Zero);
        Native.Win32.keybd_event(Native.Win32.VK_M, 0, Native.Win32.KEYEVENTF_KEYUP, UIntPtr.Zero);
        Native.Win32.keybd_event(Native.Win32.VK_LWIN, 0, Native.Win32.KEYEVENTF_KEYUP, UIntPtr.Zero);
    }

    private void RestoreIfMinimized()
    {
        // Does nothing unless the window is minimized.
        if (hwnd == IntPtr.Zero || !Native.Win32.IsIconic(hwnd)) return;
        // Try restoring without activating first, and fall back to SW_RESTORE only if the window
        // is still minimized.
        Native.Win32.ShowWindow(hwnd, Native.Win32.SW_SHOWNOACTIVATE);
        if (Native.Win32.IsIconic(hwnd)) Native.Win32.ShowWindow(hwnd, Native.Win32.SW_RESTORE);
        // Restoring can change the Z order, so put the window back above the desktop.
        SendToBottom();
    }

    /// <summary>デスクトップより奥にいたら戻す。安い確認を先に見て、要る時だけデスクトップ窓を押し下げる。</summary>
    private void KeepAboveDesktop()
    {
        // Two passes: a read-only scan first, and window moves only when needed.
        if (hwnd == IntPtr.Zero) return;
        // 本窓より手前に可視のデスクトップ窓があるか。
        bool dropped = false;
        // The scan stops at this window, so only windows in front of it count.
        for (var c = Native.Win32.GetTopWindow(IntPtr.Zero); c != IntPtr.Zero && c != hwnd; c = Native.Win32.GetWindow(c, Native.Win32.GW_HWNDNEXT))
            if (Native.Win32.IsWindowVisible(c) && Native.Win32.IsDesktopWindowClass(c)) { dropped = true; break; }
        // Most ticks end here without moving anything.
        if (!dropped) return;
        // 本窓より手前の可視デスクトップ窓を最下層へ押し下げてから戻る。
        nint next;
        // next is read before SetWindowPos, because sending c to the bottom changes what follows
        // it.
        for (var c = Native.Win32.GetTopWindow(IntPtr.Zero); c != IntPtr.Zero && c != hwnd; c = next)
        {
            next = Native.Win32.GetWindow(c, Native.Win32.GW_HWNDNEXT);
            if (Native.Win32.IsWindowVisible(c) && Native.Win32.IsDesktopWindowClass(c))
                Native.Win32.SetWindowPos(c, Native.Win32.HWND_BOTTOM, 0, 0, 0, 0,
                    Native.Win32.SWP_NOMOVE | Native.Win32.SWP_NOSIZE | Native.Win32.SWP_NOACTIVATE);
        }
        // With the desktop windows pushed down, re-place this window just above them.
        SendToBottom();
    }

    /// <summary>
    /// マウスの状態を見てクリックスルーを切り替える。他アプリの上で始まったドラッグは全面で捕捉する。
    /// </summary>
    private void Poll(object? sender, EventArgs e)
    {
        // The button is read from the global key state, so presses over other applications are
        // seen even while the window is click-through.
        bool down = Native.Win32.IsButtonDown(Native.Win32.VK_LBUTTON);
        if (down && !wasDown)
        {
            Native.Win32.GetCursorPos(out pressAt);
            // Presses over this window, the desktop or a topmost window are not treated as outside
            // drags.
            downOutside = !Native.Win32.IsOwnWindowUnderCursor() && !Native.Win32.IsDesktopUnderCursor() && !Native.Win32.IsTopmostUnderCursor();
            dragFromOutside = false;
        }
        wasDown = down;
        // The squared distance avoids a square root; more than 64 means moved over 8 px, e.g.
        // (6,6) gives 72 and counts as a drag.
        if (down && downOutside && !dragFromOutside && Native.Win32.GetCursorPos(out var cur))
        {
            int dx = cur.X - pressAt.X, dy = cur.Y - pressAt.Y;
            if (dx * dx + dy * dy > 64) dragFromOutside = true;
        }

        // Capture only while the button is held, the drag began outside and has moved, and no
        // DragSession is running.
        bool capture = down && dragFromOutside && !DragSession.Active;
        View.SetCaptureAll(capture);
        // A full-screen overlay in front comes first: the window stays transparent regardless of
        // capture or edit mode.
        if (Native.Win32.IsFullScreenOverlayInFront())
        {
            SetClickThrough(true);
        }
        else if (capture)
        {
            // A captured drag needs the window to receive the mouse, so transparency is turned
            // off.
            SetClickThrough(false);
        }
        else if (View.EditMode)
        {
            // 編集中は作業域の内側とパネルの上で捕捉し、その外は透過する。
            if (!down && Native.Win32.GetCursorPos(out var cp))
            {
                // Rechecked only while the button is up, so the state chosen at the press lasts
                // for the whole drag.
                var p = PointFromScreen(new System.Windows.Point(cp.X, cp.Y));
                bool transparent = !System.Windows.SystemParameters.WorkArea.Contains(p) && !IsOverPanel(p);
                // The taskbar is raised only on the switch to transparent, not on every tick.
                if (transparent && !clickThrough) Native.Win32.RaiseTaskbar();
                SetClickThrough(transparent);
            }
        }
        else if (!App.Settings.ShowGround)
        {
            // With the ground hidden, the window takes all mouse input.
            SetClickThrough(false);
        }
        else if (!down && Native.Win32.GetCursorPos(out var p2))
        {
            // Otherwise the window is transparent everywhere except over interactive View content
            // or a visible panel.
            var local = View.PointFromScreen(new System.Windows.Point(p2.X, p2.Y));
            SetClickThrough(!View.IsInteractiveAt(local) && !IsOverPanel(local));
        }

        // 数周期ごとに最小化からの復帰とデスクトップとの前後を確認する。
        if (++pollCount % 3 == 0 && !ForceTopForTest)
        {
            RestoreIfMinimized();
            KeepAboveDesktop();
        }
    }

    /// <summary>編集パネル(上部ツールバー含む)の上か。</summary>
    private bool IsOverPanel(System.Windows.Point p)
    {
        // p is in window coordinates; each visible element's bounds are mapped into the same
        // space. Hidden elements are skipped.
        foreach (var fe in new System.Windows.FrameworkElement[] { Toolbar, EditBar, EditPanel })
        {
            if (!fe.IsVisible) continue;
            var rect = fe.TransformToAncestor(this).TransformBounds(new System.Windows.Rect(fe.RenderSize));
            if (rect.Contains(p)) return true;
        }
        return false;
    }

    private void SetClickThrough(bool on)
    {
        // Returns early if nothing would change or the HWND does not exist yet.
        if (on == clickThrough || hwnd == IntPtr.Zero) return;
        clickThrough = on;
        var ex = Native.Win32.GetWindowLong(hwnd, Native.Win32.GWL_EXSTYLE);
        // Only the WS_EX_TRANSPARENT bit is toggled; other extended styles are kept.
        ex = on ? ex | Native.Win32.WS_EX_TRANSPARENT : ex & ~Native.Win32.WS_EX_TRANSPARENT;
        Native.Win32.SetWindowLong(hwnd, Native.Win32.GWL_EXSTYLE, ex);
    }

    // ツールバー・編集ボタン

    private void Edit_Click(object sender, System.Windows.RoutedEventArgs e)
        => View.SetEditMode(!View.EditMode);

    private void Undo_Click(object sender, System.Windows.RoutedEventArgs e)
        => View.Undo();

    private void Option_Click(object sender, System.Windows.RoutedEventArgs e)
        => ControlPanelWindow.ShowSingle();

    // フラグ: ボタンからドラッグして置く。クリックは盤の中央に置く。

    private void FlagButton_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Capturing the mouse keeps move and up events on the button even after the cursor leaves
        // it.
        flagDown = e.GetPosition(this);
        flagDragging = false;
        newFlag = null;
        FlagButton.CaptureMouse();
        e.Handled = true;
    }

    private void FlagButton_Move(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!FlagButton.IsMouseCaptured) return;
        // Movement over 4 DIPs turns the press into a drag, and the flag is created under the
        // cursor at that moment.
        if (!flagDragging && (e.GetPosition(this) - flagDown).Length > 4)
        {
            flagDragging = true;
            newFlag = View.AddFlag(e.GetPosition(View));
        }
        if (newFlag != null) View.MoveFlag(newFlag, e.GetPosition(View));
        e.Handled = true;
    }

    private void FlagButton_Up(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!FlagButton.IsMouseCaptured) return;
        FlagButton.ReleaseMouseCapture();
        // EndNewFlag is told whether the drop landed on a panel. If AddFlag returned null during a
        // drag, neither branch runs and nothing is added.
        if (flagDragging && newFlag != null)
            View.EndNewFlag(newFlag, IsOverPanel(e.GetPosition(this)));
        else if (!flagDragging)
            View.AddFlagAtCenter(); // クリック=盤の中央に置く
        // Reset so the next press starts clean.
        newFlag = null;
        flagDragging = false;
        e.Handled = true;
    }

    // 編集中にTキーでカーソル下の地面へオブジェクトを置く。
    private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Reacts only in edit mode, to a plain T with no Alt, Ctrl or Shift, and never to key
        // auto-repeat.
        if (!View.EditMode || e.Key != System.Windows.Input.Key.T || e.IsRepeat) return;
        if ((System.Windows.Input.Keyboard.Modifiers & (System.Windows.Input.ModifierKeys.Alt
            | System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift)) != 0) return;
        var p = System.Windows.Input.Mouse.GetPosition(View);
        // Unproject with height 0 maps the cursor onto the ground plane; an object is added only
        // if that point lies on the ground.
        var at = View.Cam.Unproject(p, 0);
        if (View.World.OnGround(at)) View.Pulse(View.AddObject(null, at.X, at.Y, transparent: true));
        e.Handled = true;
    }

    private void Exit_Click(object sender, System.Windows.RoutedEventArgs e) => App.ExitApp();

    // 編集パネル

    private void OnEditModeChanged()
    {
        bool on = View.EditMode;
        EditPanel.Visibility = on ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        EditButton.Tag = on ? "on" : null;
        if (on)
        {
            SyncSliders();
            // Runs at Loaded priority so the panel has been laid out; before that MovePanel cannot
            // clamp because ActualWidth is 0.
            Dispatcher.BeginInvoke(new Action(() => MovePanel(App.Settings.EditPanelX, App.Settings.EditPanelY)),
                System.Windows.Threading.DispatcherPriority.Loaded);
            // Activate triggers OnActivated, which puts the window back above the desktop.
            Activate();
            Native.Win32.RaiseTaskbar();
        }
    }

    /// <summary>
    /// Climbs from the clicked element up to EditPanel, using the visual parent for visuals and the
    /// logical parent for other nodes such as text elements.
    /// </summary>
    private void EditPanel_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // スライダー・ボタン等の上では操作をそのまま渡す。
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null && d != EditPanel;
            d = d is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                                                 : System.Windows.LogicalTreeHelper.GetParent(d))
        {
            // If any ancestor is a slider, button, text box or combo box, the press is left to
            // that control and no panel drag starts.
            if (d is System.Windows.Controls.Primitives.RangeBase or System.Windows.Controls.Primitives.ButtonBase
                or System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.ComboBox)
                return;
        }
        panelDown = e.GetPosition(this);
        panelStartX = EditPanelShift.X;
        panelStartY = EditPanelShift.Y;
        EditPanel.CaptureMouse();
        e.Handled = true;
    }

    private void EditPanel_Move(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!EditPanel.IsMouseCaptured) return;
        // Offset is measured from the press, so the panel moves relative to its start shift rather
        // than jumping.
        var d = e.GetPosition(this) - panelDown;
        MovePanel(panelStartX + d.X, panelStartY + d.Y);
        e.Handled = true;
    }

    private void EditPanel_Up(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!EditPanel.IsMouseCaptured) return;
        EditPanel.ReleaseMouseCapture();
        // The position is saved only when the drag ends, not on every move.
        App.Settings.EditPanelX = EditPanelShift.X;
        App.Settings.EditPanelY = EditPanelShift.Y;
        App.Settings.Save();
        e.Handled = true;
    }

    private void MovePanel(double x, double y)
    {
        // The requested shift is applied first; if the panel cannot be measured yet, it stays
        // unclamped.
        EditPanelShift.X = x;
        EditPanelShift.Y = y;
        // 作業域の内側に収める。
        if (!EditPanel.IsVisible || EditPanel.ActualWidth == 0) return;
        var wa = System.Windows.SystemParameters.WorkArea;
        var r = EditPanel.TransformToAncestor(this).TransformBounds(new System.Windows.Rect(EditPanel.RenderSize));
        // Work-area corners are turned into window coordinates by subtracting the window's Left
        // and Top.
        var bounds = new System.Windows.Rect(PointFromScreenDip(wa.TopLeft), PointFromScreenDip(wa.BottomRight));
        double dx = 0, dy = 0;
        // Example: right edge 2000 and bounds right 1920 give dx = −80. The left check runs after
        // it, so a panel wider than the area is aligned to the left edge.
        if (r.Right > bounds.Right) dx = bounds.Right - r.Right;
        if (r.Left + dx < bounds.Left) dx = bounds.Left - r.Left;
        if (r.Bottom > bounds.Bottom) dy = bounds.Bottom - r.Bottom;
        if (r.Top + dy < bounds.Top) dy = bounds.Top - r.Top;
        EditPanelShift.X += dx;
        EditPanelShift.Y += dy;
    }

    private System.Windows.Point PointFromScreenDip(System.Windows.Point p)
        => new System.Windows.Point(p.X - Left, p.Y - Top);

    // カメラスライダー

    private void SyncSliders()
    {
        // Setting Value raises Camera_Changed; syncing makes those calls return early so
        // half-updated values are not written back.
        syncing = true;
        PitchSlider.Value = View.Cam.Pitch;
        YawSlider.Value = View.Cam.Yaw;
        ZoomSlider.Value = View.Cam.Zoom;
        FovSlider.Value = View.Cam.Fov;
        // Pan X spans half the ground width each way, e.g. a width of 40 gives −20 to 20.
        PanXSlider.Minimum = -App.Settings.GroundWidth / 2;
        PanXSlider.Maximum = App.Settings.GroundWidth / 2;
        // 奥行きの1.6倍までパンできるように。
        PanYSlider.Minimum = -App.Settings.GroundDepth * 1.6;
        PanYSlider.Maximum = App.Settings.GroundDepth * 1.6;
        PanXSlider.Value = View.Cam.PanX;
        PanYSlider.Value = View.Cam.PanY;
        PanUpSlider.Value = View.Cam.PanUp;
        syncing = false;
        // Labels are refreshed once after all values are set.
        UpdateSliderTexts();
    }

    private void UpdateSliderTexts()
    {
        if (PanUpText == null) return; // 編集パネル生成前
        // Angles show whole degrees, zoom two decimals, and pans one decimal.
        PitchText.Text = $"{View.Cam.Pitch:0}°";
        YawText.Text = $"{View.Cam.Yaw:0}°";
        ZoomText.Text = $"{View.Cam.Zoom:0.00}×";
        FovText.Text = $"{View.Cam.Fov:0}°";
        PanXText.Text = $"{View.Cam.PanX:0.0}";
        PanYText.Text = $"{View.Cam.PanY:0.0}";
        PanUpText.Text = $"{View.Cam.PanUp:0.0}";
    }

    private void Camera_Changed(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider events also fire during InitializeComponent, before View or the later sliders
        // exist, so those calls are ignored.
        if (syncing || View == null || PanUpSlider == null || !IsInitialized) return;
        // All seven values are copied on any one slider's change, so the camera always matches
        // every slider.
        View.Cam.Pitch = PitchSlider.Value;
        View.Cam.Yaw = YawSlider.Value;
        View.Cam.Zoom = ZoomSlider.Value;
        View.Cam.Fov = FovSlider.Value;
        View.Cam.PanX = PanXSlider.Value;
        View.Cam.PanY = PanYSlider.Value;
        View.Cam.PanUp = PanUpSlider.Value;
        UpdateSliderTexts();
        View.CameraChanged();
    }

    private void ResetView_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        View.ResetCamera();
        // The sliders are refreshed from the reset camera without feeding back into it.
        SyncSliders();
    }

    // 新規オブジェクトのタイル: ドラッグで置く場所を選び、クリックは盤の中央に置く。
    private void NewObject_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        tileDown = e.GetPosition(this);
        tileDragging = false;
        ((System.Windows.UIElement)sender).CaptureMouse();
        e.Handled = true;
    }

    private void NewObject_Move(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var tile = (System.Windows.FrameworkElement)sender;
        if (!tile.IsMouseCaptured) return;
        var p = e.GetPosition(this);
        if (!tileDragging && (p - tileDown).Length > 4)
        {
            tileDragging = true;
            // A drag from a tile tagged "ghost" starts a transparent ghost with no content strings.
            View.BeginGhost(new string[0], transparent: (string)tile.Tag == "ghost");
        }
        // Over a panel, the ghost gets a null position.
        if (tileDragging) View.UpdateGhost(IsOverPanel(p) ? null : e.GetPosition(View));
    }

    private void NewObject_Up(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var tile = (System.Windows.FrameworkElement)sender;
        if (!tile.IsMouseCaptured) return;
        tile.ReleaseMouseCapture();
        var p = e.GetPosition(this);
        if (tileDragging)
        {
            // パネルの上で放したら置かない
            View.EndGhost(IsOverPanel(p) ? null : e.GetPosition(View));
        }
        else
        {
            // A plain click places the object on the ground point under View's center; a tile
            // tagged "ghost" makes it transparent.
            var at = View.Cam.Unproject(new System.Windows.Point(View.ActualWidth / 2, View.ActualHeight / 2), 0);
            View.Pulse(View.AddObject(null, at.X, at.Y, transparent: (string)tile.Tag == "ghost"));
        }
        // Reset so the next press on any tile starts as a click.
        tileDragging = false;
        e.Handled = true;
    }

}
