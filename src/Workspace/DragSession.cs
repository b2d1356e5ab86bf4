using System.Windows;
using BlockWorkspaceLE.Native;

namespace BlockWorkspaceLE.Workspace;

/// <summary>
/// Workspace drop-preview session. While active, the workspace shows a translucent
/// preview of the drag content tracking the cursor. Cursor mapping uses screen coordinates.
/// </summary>
public static class DragSession
{
    public static bool Active { get; private set; }
    private static WorkspaceView View => App.Workspace.View;
    private static Window? source;

    /// <summary>Start a workspace drag. Null source = external drop.</summary>
    public static void Begin(Window? src, string[] paths)
    {
        // A null or empty path list starts no session.
        if (paths == null || paths.Length == 0) return;
        Active = true; source = src;
        View.BeginGhost(paths, transparent: false);
        Move();
    }

    public static void Move()
    {
        if (!Active) return;
        Point wsGhost = CursorOnWorkspace(out bool overSource);
        View.UpdateGhost(overSource ? null : wsGhost);
    }

    public static void End(bool drop)
    {
        if (!Active) return;
        // Cleared before the last lookup so a repeated End is ignored.
        Active = false;
        Point wsGhost = CursorOnWorkspace(out bool overSource);
        // Passing null cancels the drop, both when drop is false and when the cursor is still over
        // the source window.
        View.EndGhost(drop && !overSource ? wsGhost : null);
        source = null;
    }

    /// <summary>Cursor position mapped into the workspace canvas; overSource when
    /// the cursor is over the window that started the drag.</summary>
    private static Point CursorOnWorkspace(out bool overSource)
    {
        Win32.POINT pt;
        Win32.GetCursorPos(out pt);
        var screen = new Point(pt.X, pt.Y);
        // A null source (external drop) never counts as over the source, so the preview always
        // tracks and the drop always lands.
        overSource = source != null && IsInside(source, screen);
        return View.PointFromScreen(screen);
    }

    private static bool IsInside(Window w, Point screen)
    {
        var fe = w.Content as FrameworkElement;
        if (fe == null || !w.IsVisible) return false;
        var p = fe.PointFromScreen(screen);
        // Offsets widen the content bounds to cover the window frame: 8 on the left, right and
        // bottom, and 40 above for the title bar, all in content-local units.
        return p.X >= -8 && p.Y >= -40 && p.X < fe.ActualWidth + 8 && p.Y < fe.ActualHeight + 8;
    }
}
