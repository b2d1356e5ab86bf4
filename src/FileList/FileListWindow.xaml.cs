/*
 * Browses one folder at a time in a WPF window, or the entries from FileEntry.ReadDrives when the
 * current location is the PC, and lets the user filter, sort, open items and drag them out.
 * Navigate sets Current, clears the search, reloads entries through Refresh, rebuilds the
 * breadcrumb and records history, and ApplyView then filters and sorts the cached entries into the
 * list. Mouse input on the list and on breadcrumb bubbles runs small press state machines that
 * choose between click, marquee, long press and a DragSession drag, holding mouse capture for the
 * gesture. Window bounds go to App.Settings on closing, and history is kept per Origin in a static
 * map shared by every window.
 */
using BlockWorkspaceLE.Shell;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BlockWorkspaceLE.FileList;

public partial class FileListWindow : Window
{
    /// <summary>
    /// Keys the static history map; on closing, a value starting with "obj:" also passes the rest
    /// of the string to RememberListBounds.
    /// </summary>
    public string Origin { get; }
    /// <summary>
    /// Holds either a folder path or a location ShellOps.IsPc accepts; only Navigate sets it, after
    /// checking that it exists.
    /// </summary>
    public string Current { get; private set; } = "";

    // History / view state
    private static readonly Dictionary<string, List<string>> histories = new();
    /// <summary>
    /// The unfiltered entries of Current; ApplyView derives the shown list from it, so searching
    /// and sorting never reread the disk.
    /// </summary>
    private List<FileEntry> all = new();
    /// <summary>
    /// sortKey matches a column header's Tag; "name" falls to the default branch of Compare, which
    /// leaves only the name comparison.
    /// </summary>
    private string sortKey = "name", search = "";
    /// <summary>
    /// suppressSearch is raised while Navigate clears the box, so the TextChanged handler does not
    /// start the debounce timer.
    /// </summary>
    private bool ascending = true, suppressSearch;
    /// <summary>
    /// Each text change restarts this timer, so the filter applies 350 ms after the last keystroke.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer searchTimer;

    // Drag / marquee
    private enum Press { None, PendingDrag, PendingMarquee, Dragging, Marquee }
    /// <summary>
    /// PendingDrag and PendingMarquee wait for more than 5 pixels of movement; Dragging and Marquee
    /// are active gestures; None means no left press on the list is tracked.
    /// </summary>
    private Press press = Press.None;
    /// <summary>
    /// Press point in List coordinates, used for the movement threshold and as the fixed corner of
    /// the marquee.
    /// </summary>
    private Point pressPt;
    /// <summary>
    /// Entry under the press, or null on empty space; a plain click restores it as the only
    /// selection.
    /// </summary>
    private FileEntry? pressEntry;

    // Breadcrumb
    private Border? crumbPress;
    /// <summary>
    /// Press point in window coordinates, compared against later moves for the drag threshold.
    /// </summary>
    private Point crumbPt;
    /// <summary>
    /// crumbLong marks that the press became a long press, so the release must not also navigate.
    /// </summary>
    private bool crumbDrag, crumbLong;
    private readonly System.Windows.Threading.DispatcherTimer crumbTimer;
    /// <summary>
    /// One bubble per level, root first and current folder last; crumbEllipsis is placed right
    /// after the root.
    /// </summary>
    private readonly List<Border> crumbs = new();
    private Border crumbEllipsis = null!;
    /// <summary>
    /// Width used by the last fit; the SizeChanged handler refits only when the width moves by more
    /// than half a pixel.
    /// </summary>
    private double fittedWidth;

    public FileListWindow(string origin, string folder, string select)
    {
        InitializeComponent();
        // Saved size is used only when both values reach the window minimums; otherwise the
        // default size stays.
        if (App.Settings.FileListWidth >= MinWidth && App.Settings.FileListHeight >= MinHeight)
        {
            Width = App.Settings.FileListWidth;
            Height = App.Settings.FileListHeight;
        }
        Closing += (_, _) =>
        {
            // When maximized or minimized, RestoreBounds gives the normal-state rectangle, so the
            // maximized size is never saved.
            var b = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
            // A zero or negative size skips saving entirely.
            if (b.Width <= 0 || b.Height <= 0)
                return;
            App.Settings.FileListWidth = Math.Round(b.Width);
            App.Settings.FileListHeight = Math.Round(b.Height);
            App.Settings.FileListLeft = Math.Round(b.Left);
            App.Settings.FileListTop = Math.Round(b.Top);
            App.Settings.Save();
            if (Origin.StartsWith("obj:"))
                App.Workspace?.View.RememberListBounds(Origin[4..], b);
        };
        Origin = origin;
        ApplyFont();
        App.SettingsChanged += ApplyFont;
        // App.SettingsChanged is reached through the type, so without this unsubscribe a closed
        // window would stay referenced and keep reapplying fonts.
        Closed += (_, _) => App.SettingsChanged -= ApplyFont;
        searchTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        searchTimer.Tick += (_, _) => { searchTimer.Stop(); ApplySearch(); };
        // Initial interval only; Crumb_Down reloads it from settings on every press, so a changed
        // setting takes effect at the next press.
        crumbTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(App.Settings.LongPressSeconds) };
        crumbTimer.Tick += CrumbLongPress;
        SearchBox.GotKeyboardFocus += (_, _) => UpdateHint();
        SearchBox.LostKeyboardFocus += (_, _) => UpdateHint();
        // Escape cancels a drag
        PreviewKeyDown += Window_PreviewKeyDown;
        // マウスの戻るボタンで親フォルダーへ移動.
        PreviewMouseDown += (_, e) =>
        {
            // Only XButton1 is handled here; every other button passes on to normal handling.
            if (e.ChangedButton != MouseButton.XButton1)
                return;
            // At the PC there is no parent, yet the button is still marked handled.
            if (!ShellOps.IsPc(Current))
                Navigate(ShellOps.ParentOf(Current));
            e.Handled = true;
        };

        // Navigate runs first so the list exists for SelectPath; if the folder is missing,
        // Navigate returns early and SelectPath finds no match.
        Navigate(folder);
        SelectPath(select);
    }

    private void ApplyFont()
    {
        FontFamily = new FontFamily(App.Settings.FileListFont);
        FontSize = App.Settings.FileListFontSize;
    }

    // --- Navigation ---------------------------------------------------

    private List<string> History =>
        histories.TryGetValue(Origin, out var h) ? h : histories[Origin] = new List<string>();

    /// <summary>フォルダーを表示する。</summary>
    public void Navigate(string path)
    {
        // An empty path is ignored silently; a missing folder shows a message and leaves Current
        // and the view unchanged.
        if (string.IsNullOrEmpty(path))
            return;
        if (!ShellOps.IsPc(path) && !Directory.Exists(path))
        {
            MessageBox.Show(this, $"フォルダーが見つかりません。\n{path}", "BWorkSpaceSE",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Current = path;
        // Clearing the box raises TextChanged; the flag keeps that from starting the search timer.
        suppressSearch = true;
        SearchBox.Text = "";
        suppressSearch = false;
        // The field is reset directly because ApplySearch does not run here, so Refresh shows the
        // unfiltered folder.
        search = "";
        UpdateHint();
        Refresh();
        RebuildCrumbs();
        AddHistory(path);
        Title = ShellOps.DisplayName(path);
    }

    public void Refresh()
    {
        // Reads from disk on every call; F5 in List_KeyDown uses this to pick up changes.
        all = ShellOps.IsPc(Current) ? FileEntry.ReadDrives() : FileEntry.Read(Current);
        ApplyView();
    }

    /// <summary>指定した項目を選択し表示する。</summary>
    public void SelectPath(string? path)
    {
        // ApplyView sets ItemsSource to a List<FileEntry>; before that there is nothing to select.
        if (path is null || List.ItemsSource is not List<FileEntry> views)
            return;
        // Paths match ignoring case, so a differently cased select argument still finds its entry.
        var target = views.FirstOrDefault(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
        if (target is null)
            return;
        List.SelectedItems.Clear();
        List.SelectedItem = target;
        List.ScrollIntoView(target);
    }

    private void ApplyView()
    {
        IEnumerable<FileEntry> view = all;
        // search is already trimmed by ApplySearch, so an empty value shows every entry.
        if (search.Length > 0)
            view = view.Where(e => e.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase));
        var list = view.ToList();
        list.Sort(Compare);
        List.ItemsSource = list;
        // The message tells an empty folder apart from a search with no match; it shows only when
        // the filtered list is empty.
        EmptyText.Text = search.Length == 0 ? "（空のフォルダー）" : $"「{search}」に一致する項目はありません";
        EmptyText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateHeaders();
    }

    private int Compare(FileEntry a, FileEntry b)
    {
        // Returns before the direction is applied, so folders come before files in both ascending
        // and descending order.
        if (a.IsFolder != b.IsFolder)
            return a.IsFolder ? -1 : 1;
        // For modified, type and size, ties fall back to name; "name" or any other key yields 0
        // and goes straight to the name comparison.
        int c = sortKey switch
        {
            "modified" => a.Modified.CompareTo(b.Modified),
            "type" => string.Compare(a.TypeName, b.TypeName, StringComparison.CurrentCultureIgnoreCase),
            "size" => a.Size.CompareTo(b.Size),
            _ => 0,
        };
        if (c == 0)
            c = ShellOps.StrCmpLogicalW(a.Name, b.Name);
        // Negating the result reverses the order only within the folder group and within the file
        // group.
        return ascending ? c : -c;
    }

    private void Header_Click(object sender, RoutedEventArgs e)
    {
        // Only headers carrying a string Tag sort; clicks landing on anything else are ignored.
        if (e.OriginalSource is not GridViewColumnHeader { Tag: string key })
            return;
        // Clicking the active column flips direction; another column starts ascending, so clicking
        // "size" twice gives size descending.
        if (key == sortKey) ascending = !ascending;
        else { sortKey = key; ascending = true; }
        ApplyView();
    }

    private void UpdateHeaders()
    {
        (GridViewColumnHeader h, string name)[] items =
            { (HeaderName, "名前"), (HeaderModified, "更新日時"), (HeaderType, "種類"), (HeaderSize, "サイズ") };
        foreach (var (h, name) in items)
            h.Content = (string)h.Tag == sortKey ? name + (ascending ? "  ▲" : "  ▼") : name;
    }

    private void Activate(FileEntry e)
    {
        if (e.IsFolder)
        {
            Navigate(e.Path);
            return;
        }
        // フォルダーへのショートカットはフォルダーとして開く.
        var target = ShellOps.FolderShortcutTarget(e.Path);
        if (target is not null)
            Navigate(target);
        else
            ShellOps.Open(e.Path);
    }

    // --- Search -------------------------------------------------------

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateHint();
        if (suppressSearch)
            return;
        // Stopping before starting restarts the full interval, giving the debounce.
        searchTimer.Stop();
        searchTimer.Start();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            searchTimer.Stop();
            ApplySearch();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Setting Text starts the timer through TextChanged; stopping it afterwards and
            // applying at once avoids a second apply when the timer would have fired.
            SearchBox.Text = "";
            searchTimer.Stop();
            ApplySearch();
            e.Handled = true;
        }
    }

    private void ApplySearch()
    {
        // Trimmed, so a box holding only spaces filters nothing.
        search = SearchBox.Text.Trim();
        ApplyView();
    }

    private void UpdateHint() =>
        SearchHint.Visibility = SearchBox.Text.Length == 0 && !SearchBox.IsKeyboardFocused
            ? Visibility.Visible : Visibility.Collapsed;

    // --- History shelf ------------------------------------------------

    private void AddHistory(string path)
    {
        var h = History;
        // An existing copy is removed ignoring case, so revisiting a folder moves it to the front
        // rather than duplicating it.
        h.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        h.Insert(0, path);
        // Caps the history at 50; a 51st distinct folder drops the oldest entry.
        if (h.Count > 50)
            h.RemoveRange(50, h.Count - 50);
        HistoryList.Items.Clear();
        foreach (var p in h)
        {
            HistoryList.Items.Add(new System.Windows.Controls.ListBoxItem
            {
                Content = new TwoLineText { Text = ShellOps.DisplayName(p) },
                Tag = p,
                ToolTip = ShellOps.IsPc(p) ? "PC" : p,
            });
        }
        // Index 0 is the folder just opened, so the shelf highlights the current location.
        HistoryList.SelectedIndex = 0;
    }

    private void HistoryList_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks that miss an item, or that hit the current folder, do nothing, so the view is not
        // reloaded needlessly.
        if (FindAncestor<System.Windows.Controls.ListBoxItem>(e.OriginalSource as DependencyObject) is { Tag: string path }
            && !string.Equals(path, Current, StringComparison.OrdinalIgnoreCase))
            Navigate(path);
    }

    // --- Breadcrumb ---------------------------------------------------

    /// <summary>パンくずを根から現在のフォルダーまで作り直す。</summary>
    private void RebuildCrumbs()
    {
        CrumbPanel.Children.Clear();
        var ids = new List<string>();
        var cur = Current;
        // Walks up through parents inserting at the front, so ids ends root first and current
        // last.
        for (;;)
        {
            ids.Insert(0, cur);
            // Stops at the PC, or once 65 entries exist, which bounds the loop when ParentOf never
            // reaches the PC.
            if (ShellOps.IsPc(cur) || ids.Count > 64) break;
            cur = ShellOps.ParentOf(cur);
        }

        crumbs.Clear();
        for (int i = 0; i < ids.Count; i++)
            crumbs.Add(MakeCrumb(ids[i], i == ids.Count - 1));
        // A fresh ellipsis is built because the panel was cleared and the previous one discarded.
        crumbEllipsis = MakeEllipsisCrumb();

        // Order is root, ellipsis, then the rest, so crumbs hidden from index 1 onward sit right
        // behind the ellipsis.
        CrumbPanel.Children.Add(crumbs[0]);
        CrumbPanel.Children.Add(crumbEllipsis);
        for (int i = 1; i < crumbs.Count; i++)
            CrumbPanel.Children.Add(crumbs[i]);

        FitCrumbs();
    }

    private void CrumbPanel_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged && Math.Abs(e.NewSize.Width - fittedWidth) > 0.5)
            FitCrumbs();
    }

    private void FitCrumbs()
    {
        double width = CrumbPanel.ActualWidth;
        // ActualWidth is 0 before the first layout; the fit then happens later through
        // CrumbPanel_SizeChanged.
        if (width <= 0 || crumbs.Count == 0)
            return;
        fittedWidth = width;

        // Everything is made visible again so the measurement starts from the full path on every
        // fit.
        foreach (var c in crumbs)
            c.Visibility = Visibility.Visible;
        crumbEllipsis.Visibility = Visibility.Collapsed;

        int hidden = 0;
        // Hides crumbs from the second onward until at most two rows remain; hidden < Count - 2
        // keeps root and current visible, so six crumbs hide at most four.
        while (Rows(width) > 2 && hidden < crumbs.Count - 2)
        {
            crumbs[1 + hidden].Visibility = Visibility.Collapsed;
            crumbEllipsis.Visibility = Visibility.Visible;
            hidden++;
        }
        // collapsed crumbs popup on click: the suppressed path prefix (excl. root)
        crumbEllipsis.Tag = crumbs.Skip(1).Take(hidden).Select(c => (string)c.Tag).ToList();
    }

    /// <summary>
    /// Simulates a wrapping layout: with width 300 and visible children of 120, 120 and 120, the
    /// third starts a second row and the result is 2.
    /// </summary>
    private int Rows(double width)
    {
        int rows = 1;
        double x = 0;
        foreach (UIElement c in CrumbPanel.Children)
        {
            if (c.Visibility != Visibility.Visible)
                continue;
            c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = c.DesiredSize.Width;
            // The x > 0 test keeps a child wider than the panel on its row instead of counting an
            // empty row before it.
            if (x > 0 && x + w > width)
            {
                rows++;
                x = 0;
            }
            x += w;
        }
        return rows;
    }

    /// <summary>途中のフォルダーが隠れているときの「…」。クリックで隠れたフォルダーの一覧を出す。</summary>
    private Border MakeEllipsisCrumb()
    {
        var b = new Border
        {
            Child = new TextBlock { Text = "…", FontWeight = FontWeights.SemiBold },
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(11, 4, 11, 5),
            Margin = new Thickness(0, 0, 6, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
            Visibility = Visibility.Collapsed,
            ToolTip = "途中のフォルダー",
        };
        // A resource reference rather than a fixed brush, so a theme change repaints the bubble.
        b.SetResourceReference(Border.BackgroundProperty, "ControlFillColorSecondaryBrush");
        b.MouseLeftButtonUp += (_, e) =>
        {
            // FitCrumbs stores the hidden paths in Tag; with none hidden no menu opens.
            if (b.Tag is not List<string> paths || paths.Count == 0)
                return;
            var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = b, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var p in paths)
            {
                var item = new System.Windows.Controls.MenuItem
                {
                    Header = ShellOps.DisplayName(p),
                    ToolTip = p,
                };
                item.Click += (_, _) => Navigate(p);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
            e.Handled = true;
        };
        return b;
    }

    private Border MakeCrumb(string path, bool last)
    {
        var text = new TwoLineText { Text = ShellOps.DisplayName(path), FontWeight = FontWeights.SemiBold, MaxWidth = 180 };
        var bubble = new Border
        {
            Child = text,
            Tag = path,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(11, 4, 11, 5),
            Margin = new Thickness(0, 0, 6, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "クリックで移動／長押しで同じ階層のフォルダー／ドラッグでブロックにする",
        };
        // The current folder's bubble uses the accent brush and accent text so it stands out from
        // its ancestors.
        bubble.SetResourceReference(Border.BackgroundProperty,
            last ? "AccentFillColorDefaultBrush" : "ControlFillColorSecondaryBrush");
        if (last)
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
        bubble.MouseLeftButtonDown += Crumb_Down;
        bubble.MouseMove += Crumb_Move;
        bubble.MouseLeftButtonUp += Crumb_Up;
        bubble.LostMouseCapture += Crumb_LostMouseCapture;
        return bubble;
    }

    private void Crumb_Down(object sender, MouseButtonEventArgs e)
    {
        crumbPress = (Border)sender;
        crumbPt = e.GetPosition(this);
        crumbDrag = crumbLong = false;
        // Capture keeps move and release events arriving after the pointer leaves the bubble.
        crumbPress.CaptureMouse();
        crumbTimer.Interval = TimeSpan.FromSeconds(App.Settings.LongPressSeconds);
        crumbTimer.Start();
        e.Handled = true;
    }

    private void Crumb_Move(object sender, MouseEventArgs e)
    {
        // Ignores moves unless this bubble still holds the press and capture, which a long press
        // or a release has already cleared.
        if (!ReferenceEquals(crumbPress, sender) || !crumbPress.IsMouseCaptured)
            return;
        // Moving more than 5 pixels starts a drag of this crumb's path and stops the timer so no
        // long press fires.
        if (!crumbDrag && (e.GetPosition(this) - crumbPt).Length > 5)
        {
            crumbTimer.Stop();
            crumbDrag = true;
            Workspace.DragSession.Begin(this, new[] { (string)crumbPress.Tag });
        }
        if (crumbDrag)
            Workspace.DragSession.Move();
    }

    private void Crumb_Up(object sender, MouseButtonEventArgs e)
    {
        // A release after a long press finds crumbPress already cleared and ends here.
        if (!ReferenceEquals(crumbPress, sender))
            return;
        crumbTimer.Stop();
        var b = crumbPress!;
        // Cleared before releasing capture, so the LostMouseCapture raised by the release is
        // ignored and does not cancel.
        crumbPress = null;
        b.ReleaseMouseCapture();
        if (crumbDrag)
            Workspace.DragSession.End(true);
        else if (!crumbLong)
            Navigate((string)b.Tag);   // short press → enter
        crumbDrag = false;
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture for any other reason, while the crumb still holds it, cancels the press and
    /// a drag without dropping it. A release or a long press clears crumbPress before releasing.
    /// </summary>
    private void Crumb_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (!ReferenceEquals(crumbPress, sender))
            return;
        crumbTimer.Stop();
        crumbPress = null;
        if (crumbDrag)
            Workspace.DragSession.End(false);
        crumbDrag = false;
    }

    private void CrumbLongPress(object? sender, EventArgs e)
    {
        crumbTimer.Stop();
        // The tick can arrive after the press ended or a drag began; both cases are ignored.
        if (crumbPress is null || crumbDrag)
            return;
        crumbLong = true;
        var b = crumbPress;
        // Cleared before releasing capture for the same reason as in Crumb_Up.
        crumbPress = null;
        b.ReleaseMouseCapture();
        ShowSiblings(b);
    }

    /// <summary>同じ階層のフォルダーをメニューで出す。</summary>
    private void ShowSiblings(Border crumb)
    {
        var path = (string)crumb.Tag;
        // The PC lists its own children; an entry whose parent is the PC lists its own subfolders
        // instead of its peers; anything else lists its parent.
        var parent = ShellOps.IsPc(path) ? "::PC"
                   : ShellOps.ParentOf(path) == "::PC" ? path
                   : ShellOps.ParentOf(path);
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = crumb,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        FillFolderMenu(menu.Items, parent, menu);
        menu.IsOpen = true;
    }

    /// <summary>フォルダーのサブフォルダーをメニュー項目にする（開いたときに下の階層を読む）。</summary>
    private void FillFolderMenu(System.Windows.Controls.ItemCollection items, string folder,
        System.Windows.Controls.ContextMenu root)
    {
        var subs = FileEntry.SubFolders(folder);
        if (subs.Count == 0)
        {
            items.Add(new System.Windows.Controls.MenuItem { Header = "（フォルダーはありません）", IsEnabled = false });
            return;
        }
        // At most 300 subfolders appear per level.
        foreach (var sub in subs.Take(300))
        {
            var item = new System.Windows.Controls.MenuItem
            {
                Header = ShellOps.DisplayName(sub),
                Tag = sub,
            };
            // The disabled placeholder gives the item a submenu arrow and is replaced on first
            // opening.
            item.Items.Add(new System.Windows.Controls.MenuItem { Header = "…", IsEnabled = false });
            // Captured per item, so each submenu reads its folder once however often it is
            // reopened.
            bool filled = false;
            item.SubmenuOpened += (_, _) =>
            {
                if (filled)
                    return;
                filled = true;
                item.Items.Clear();
                FillFolderMenu(item.Items, sub, root);
            };
            item.PreviewMouseLeftButtonUp += (_, e) =>
            {
                // Preview events pass through every ancestor item, so only the item nearest the
                // click navigates.
                if (FindAncestor<System.Windows.Controls.MenuItem>(e.OriginalSource as DependencyObject) != item)
                    return;
                // Closes the whole menu tree, not just this submenu, before navigating.
                root.IsOpen = false;
                Navigate(sub);
                e.Handled = true;
            };
            items.Add(item);
        }
    }

    // --- List: drag & right click ------------------------------------

    private void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var src = e.OriginalSource as DependencyObject;
        // Scrollbar and header clicks keep their default handling and start no press.
        if (FindAncestor<System.Windows.Controls.Primitives.ScrollBar>(src) is not null
            || FindAncestor<GridViewColumnHeader>(src) is not null)
            return;
        // With any modifier held, the ListView's own selection handling runs and no press is
        // tracked.
        if (Keyboard.Modifiers != ModifierKeys.None)
            return;
        var item = FindAncestor<System.Windows.Controls.ListViewItem>(src);
        FileEntry? hit = item?.DataContext as FileEntry;
        // Double-click activates the hit entry and is consumed even on empty space.
        if (e.ClickCount >= 2)
        {
            if (hit is not null) Activate(hit);
            e.Handled = true;
            return;
        }
        pressPt = e.GetPosition(List);
        pressEntry = hit;
        // Pressing an already selected item keeps the whole selection so all of it can be dragged;
        // an unselected item becomes the only selection.
        if (hit is not null && item!.IsSelected)
            press = Press.PendingDrag;
        else if (hit is not null)
        {
            List.SelectedItems.Clear();
            List.SelectedItem = hit;
            press = Press.PendingDrag;
        }
        else
            press = Press.PendingMarquee;
        List.Focus();
        // Capture keeps moves and the release coming after the pointer leaves the list.
        List.CaptureMouse();
        e.Handled = true;
    }

    private void List_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (press == Press.None)
            return;
        var p = e.GetPosition(List);
        if (press == Press.PendingDrag && (p - pressPt).Length > 5)
        {
            press = Press.Dragging;
            Workspace.DragSession.Begin(this, SelectedPaths());
        }
        else if (press == Press.PendingMarquee && (p - pressPt).Length > 5)
        {
            press = Press.Marquee;
            // A marquee starts from an empty selection; UpdateMarquee then selects what it covers.
            List.SelectedItems.Clear();
            Marquee.Visibility = Visibility.Visible;
        }
        if (press == Press.Dragging)
            Workspace.DragSession.Move();
        else if (press == Press.Marquee)
            UpdateMarquee(p);
    }

    private void List_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (press == Press.None)
            return;
        var was = press;
        press = Press.None;
        switch (was)
        {
            // A click without movement ends with only the pressed entry selected, or nothing when
            // it was on empty space.
            case Press.PendingDrag:   // plain click: reduce to one selection
            case Press.PendingMarquee:
                List.SelectedItems.Clear();
                if (pressEntry is not null) List.SelectedItem = pressEntry;
                break;
            case Press.Dragging:
                Workspace.DragSession.End(true);
                break;
            case Press.Marquee:
                Marquee.Visibility = Visibility.Collapsed;
                break;
        }
        // press was reset to None first, so the LostMouseCapture raised here does nothing.
        List.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void List_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture lost for any other reason cancels a drag without dropping and hides the marquee.
        if (press == Press.Dragging)
            Workspace.DragSession.End(false);
        if (press == Press.Marquee)
            Marquee.Visibility = Visibility.Collapsed;
        press = Press.None;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape acts only during an active drag; pending presses and marquees are unaffected.
        if (e.Key == Key.Escape && press == Press.Dragging)
        {
            Workspace.DragSession.End(false);
            // Reset before releasing capture, so List_LostMouseCapture does not end the drag a
            // second time.
            press = Press.None;
            List.ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    private void UpdateMarquee(Point p)
    {
        // Rect built from two points is normalized, so dragging up or left still gives a positive
        // size.
        var rect = new Rect(pressPt, p);
        Canvas.SetLeft(Marquee, rect.X);
        Canvas.SetTop(Marquee, rect.Y);
        Marquee.Width = rect.Width;
        Marquee.Height = rect.Height;
        for (int i = 0; i < List.Items.Count; i++)
        {
            // ContainerFromIndex returns null for items without a generated container, so those
            // keep their selection.
            if (List.ItemContainerGenerator.ContainerFromIndex(i) is System.Windows.Controls.ListViewItem c)
            {
                var b = c.TransformToAncestor(List).TransformBounds(new Rect(c.RenderSize));
                // Selection is recomputed on each move, so shrinking the marquee deselects items
                // it no longer touches.
                c.IsSelected = b.IntersectsWith(rect);
            }
        }
    }

    private string[] SelectedPaths() =>
        List.SelectedItems.Cast<FileEntry>().Select(x => x.Path).ToArray();

    private void List_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter activates only the primary SelectedItem, even when several are selected.
        if (e.Key == Key.Enter && List.SelectedItem is FileEntry sel)
        {
            Activate(sel);
            e.Handled = true;
        }
        else if (e.Key == Key.Back && !ShellOps.IsPc(Current))
        {
            Navigate(ShellOps.ParentOf(Current));
            e.Handled = true;
        }
        else if (e.Key == Key.F5)
        {
            Refresh();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Right-click on an unselected item makes it the only selection; on a selected item the
    /// multi-selection stays for the menu.
    /// </summary>
    private void List_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var item = FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject);
        if (item is not null && !item.IsSelected)
        {
            List.SelectedItems.Clear();
            item.IsSelected = true;
        }
    }

    private void List_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var item = FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject);
        // Right-click on empty space opens no menu.
        if (item is null)
            return; // empty space → none
        var sel = List.SelectedItems.Cast<FileEntry>().ToList();
        if (sel.Count == 0)
            return;
        var first = sel[0];
        var menu = new System.Windows.Controls.ContextMenu();
        menu.Items.Add(Item("開く", () =>
        {
            // Opens at most 10 entries; with several selected, folders are skipped, since each
            // would Navigate this window in turn.
            foreach (var x in sel.Take(10))
                if (sel.Count == 1 || !x.IsFolder) Activate(x);
        }));
        // Enabled only for a single file; the window handle is passed as owner.
        menu.Items.Add(Item("プログラムから開く...",
            () => ShellOps.OpenWith(first.Path, new WindowInteropHelper(this).Handle),
            sel.Count == 1 && !first.IsFolder));
        menu.Items.Add(Item("ワークスペースに置く",
            () => App.Workspace.View.SpawnBlocks(sel.Select(x => x.Path).ToList(), null)));
        menu.Items.Add(Item("エクスプローラーで場所を開く", () => ShellOps.ShowInExplorer(first.Path)));
        // Multiple paths are joined with newlines.
        menu.Items.Add(Item("パスをコピー", () => ShellOps.CopyPath(string.Join(Environment.NewLine, sel.Select(x => x.Path)))));
        menu.PlacementTarget = List;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private static System.Windows.Controls.MenuItem Item(string header, Action action, bool enabled = true)
    {
        var m = new System.Windows.Controls.MenuItem { Header = header, IsEnabled = enabled };
        m.Click += (_, _) => action();
        return m;
    }

    /// <summary>
    /// Returns d itself when it matches; non-visual elements such as text content have no visual
    /// parent, so the walk falls back to the logical parent.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null)
        {
            if (d is T match)
                return match;
            d = d is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }
}
