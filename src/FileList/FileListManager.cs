using System.Collections.Generic;
using System.Windows;
using WpfApp = System.Windows.Application;
using BlockWorkspaceLE.Shell;

namespace BlockWorkspaceLE.FileList;

/// <summary>
/// Opens file-list windows (one per origin — opening the same origin again, from the same
/// object or the same menu item, moves the existing window to the folder).
/// </summary>
public static class FileListManager
{
    private static readonly Dictionary<string, FileListWindow> windows = new();

    /// <summary>True when the remembered bounds still sit on the virtual screen well
    /// enough to reach the title bar. A monitor it was saved on may be gone.</summary>
    private static bool IsVisibleOnScreen(Rect r)
    {
        // The remembered bounds are checked against the whole virtual screen, across all monitors.
        var v = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // Bounds wider or taller than the screen by more than 16 units are treated as unusable.
        if (r.Width <= 0 || r.Height <= 0 || r.Width > v.Width + 16 || r.Height > v.Height + 16) return false;
        // Only a 40-unit strip at the top is tested: at least 120 by 20 of it must be visible to
        // drag.
        var top = new Rect(r.Left, r.Top, r.Width, 40);
        var inter = Rect.Intersect(top, v);   // the title bar, not just part of the window
        return !inter.IsEmpty && inter.Width >= 120 && inter.Height >= 20;
    }

    public static void Open(string origin, string folder, string? select, System.Windows.Point? anchorScreenPx)
    {
        if (!App.Settings.UseOwnWindow)
        {
            if (select != null) ShellOps.ShowInExplorer(select);
            else ShellOps.OpenFolderInExplorer(folder);
            return;
        }
        if (windows.TryGetValue(origin, out var existing))
        {
            // Moved folder: navigate there.
            if (!string.Equals(existing.Current, folder, System.StringComparison.OrdinalIgnoreCase))
                existing.Navigate(folder);
            existing.SelectPath(select);
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }
        var w = new FileListWindow(origin, folder, select);
        // "obj:" origins keep their own bounds by the id after the prefix; others share one saved
        // position.
        System.Windows.Rect? saved = !origin.StartsWith("obj:")
            ? (App.Settings.FileListLeft is double l && App.Settings.FileListTop is double t ? new System.Windows.Rect(l, t, w.Width, w.Height) : null)
            : App.Workspace?.View.GetListBounds(origin[4..]);
        if (saved is System.Windows.Rect sr && IsVisibleOnScreen(sr)) { w.Left = sr.Left; w.Top = sr.Top; w.Width = sr.Width; w.Height = sr.Height; }
        else Place(w, anchorScreenPx);
        // The entry is dropped on close, so the next open for this origin makes a new window.
        w.Closed += (_, _) => windows.Remove(origin);
        windows[origin] = w;
        w.Show();
        w.Activate();
    }

    /// <summary>Bottom-left near the click: right, above the cursor when there's room.</summary>
    private static void Place(Window w, System.Windows.Point? anchorPx)
    {
        double area = SystemParameters.WorkArea.Width;
        w.Width = System.Math.Min(w.Width, area);
        w.Height = System.Math.Min(w.Height, SystemParameters.WorkArea.Height);
        var wa = SystemParameters.WorkArea;
        var p = new System.Windows.Point(wa.Left + wa.Width / 2 - w.Width / 2, wa.Top + wa.Height / 2 - w.Height / 2);
        // The anchor is in device pixels; it is turned into WPF units before use.
        if (anchorPx is System.Windows.Point px && PresentationSource.FromVisual(App.Workspace!) is PresentationSource src && src.CompositionTarget != null)
        {
            var a = src.CompositionTarget.TransformFromDevice.Transform(px);
            p = new System.Windows.Point(a.X + 40, a.Y - 120);   // bottom-left at the click
            // With no room on the right, the window flips to the left of the click.
            if (p.X + w.Width > wa.Right) p.X = a.X - 40 - w.Width;
        }
        // Max keeps the range valid when the window is larger than the work area, pinning it to
        // the left or top edge.
        w.Left = System.Math.Clamp(p.X, wa.Left, System.Math.Max(wa.Left, wa.Right - w.Width));
        w.Top = System.Math.Clamp(p.Y, wa.Top, System.Math.Max(wa.Top, wa.Bottom - w.Height));
    }
}
