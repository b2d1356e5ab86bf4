using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using BlockWorkspaceLE.Core;
using BlockWorkspaceLE.Engine;
using BlockWorkspaceLE.FileList;
using BlockWorkspaceLE.ControlPanel;
using BlockWorkspaceLE.Shell;
using Microsoft.Win32;
using Camera = BlockWorkspaceLE.Engine.Camera;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Point = System.Windows.Point;
using Quaternion = System.Numerics.Quaternion;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace BlockWorkspaceLE.Workspace;

/// <summary>

/// The 3D workspace: a Viewport3D seen through the <see cref="Camera"/>, an overlay for

/// labels and flags, the current <see cref="WorkspaceData"/>, and all the gestures on it.

/// </summary>

public sealed class WorkspaceView : FrameworkElement

{
    //

    // The 3D part. Blocks and objects are real meshes on the GPU; only the draw

    // order is recomputed on the CPU every frame.

    //

    private readonly Viewport3D viewport;

    /// <summary>

    /// Labels, flags and edit-mode outlines, drawn above the 3D view.

    /// </summary>

    private readonly Layer overlay;

    private static Model3D ghostContent;

    private static Model3D Frozen(Model3D m) { m.Freeze(); return m; }

    private WorkspaceData data;

    public WorkspaceView()

    {
        timer = new DispatcherTimer(DispatcherPriority.Render);
        timer.Tick += OnTick;

        longTimer = new DispatcherTimer();
        longTimer.Tick += OnLongPress;

        AllowDrop = true;
        Focusable = false;

        var outer = new Model3DGroup();

        outer.Children.Add(lights);
        outer.Children.Add(opaqueGroup);
        outer.Children.Add(clearGroup);

        ghostModel.Geometry = Meshes.PerFace;
        ghostModel.Transform = ghostTransform;
        viewport = new Viewport3D { Camera = pcam, IsHitTestVisible = false, ClipToBounds = true };
        viewport.Children.Add(new ModelVisual3D { Content = outer });

        overlay = new Layer { IsHitTestVisible = false, Draw = DrawOverlay };
        AddVisualChild(viewport);
        AddVisualChild(overlay);
        // neither layer re-renders on its own when the size changes
        SizeChanged += (_, _) => Redraw();

        ApplySettings();

        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        // SystemEvents is static and holds the handler. Unhooking it on unload lets the view be
        // collected.
        Unloaded += (_, _) => Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
    }

    protected override int VisualChildrenCount => 2;

    /// <summary>
    /// The viewport is child 0 and the overlay child 1, so the overlay draws on top.
    /// </summary>
    protected override Visual GetVisualChild(int index) => index == 0 ? viewport : overlay;

    protected override Size MeasureOverride(Size s)
    {
        viewport.Measure(s);
        overlay.Measure(s);
        // An infinite available size is reported as 0, because WPF rejects an infinite desired
        // size.
        return new Size(double.IsInfinity(s.Width) ? 0 : s.Width, double.IsInfinity(s.Height) ? 0 : s.Height);
    }

    protected override Size ArrangeOverride(Size s)
    {
        viewport.Arrange(new Rect(s));
        overlay.Arrange(new Rect(s));
        return s;
    }

    private static AppSettings Settings => App.Settings;

    public bool EditMode { get; private set; }

    public void Load(WorkspaceData d)

    {
        data = d;
        Cam.Yaw = d.Camera.Yaw;
        Cam.Pitch = d.Camera.Pitch;
        Cam.Zoom = d.Camera.Zoom;
        // Pan is clamped against the current ground size, which may have changed since the layout
        // was saved. X may go half a width out, Y 1.6 depths, and the height ±12.
        Cam.PanX = Math.Clamp(d.Camera.PanX, -Settings.GroundWidth / 2.0, Settings.GroundWidth / 2.0);
        Cam.PanY = Math.Clamp(d.Camera.PanY, -Settings.GroundDepth * 1.6, Settings.GroundDepth * 1.6);
        Cam.PanUp = Math.Clamp(d.Camera.PanUp, -12, 12);
        Cam.Fov = d.Camera.Fov;

        World.Objects.Clear();
        // The cached label geometry is keyed by the object and would keep the replaced ones alive.
        iconLabels.Clear();
        foreach (var od in d.Objects)
        {
            var o = MakeObject(od.Id, od.Path, od.Label, (float)od.X, (float)od.Y, od.Ghost,
                od.Size, od.Tint, od.Shape ?? "Cardboard");
            o.Angle = (float)od.Angle;
            // Saved list bounds are used only with exactly four values and a positive size.
            if (od.ListBounds is { Length: 4 } lb && lb[2] > 0 && lb[3] > 0) o.ListBounds = new Rect(lb[0], lb[1], lb[2], lb[3]);
            World.Objects.Add(o);
        }
        flags.Clear();
        // A null Flags list from older data is treated as empty.
        flags.AddRange(d.Flags ?? []);
        World.WakeAll();
        Kick();
    }

    private WorkObject MakeObject(string id, string path, string label, float x, float y, bool ghost,
        string size = null, string tint = null, string shape = null)
    {
        var o = new WorkObject(ghost)
        {
            Id = id ?? WorkspaceData.NewId(),
            Path = ghost ? null : ShellItems.Normalize(path),
            CustomLabel = ghost ? null : label
        };

        o.Face = ghost ? null : FaceCache.ForObject(o.Path);
        o.Tint = tint;
        if (!ghost) o.RefreshFace();
        o.ShowUnassignedLabel = EditMode;
        o.PlaceAt(x, y);
        // Unknown or missing size and shape names leave the WorkObject defaults in place.
        if (Enum.TryParse<ObjectSize>(size, out var sz)) o.Size = sz;
        if (Enum.TryParse<ObjectShape>(shape, out var sh)) o.Shape = sh;
        return o;
    }

    public WorkspaceData Snapshot()

    {
        var d = new WorkspaceData
        {
            Camera = new CameraData { Yaw = Cam.Yaw, Pitch = Cam.Pitch, Zoom = Cam.Zoom, PanX = Cam.PanX, PanY = Cam.PanY, PanUp = Cam.PanUp, Fov = Cam.Fov }
        };

        foreach (var o in World.Objects)
            d.Objects.Add(new ObjectData
            {
                Id = o.Id,
                X = o.Pos.X,
                Y = o.Pos.Y,
                Path = o.Path,
                Label = o.CustomLabel,
                Ghost = o.Ghost,
                Size = o.Size == ObjectSize.Medium ? null : o.Size.ToString(),
                Tint = o.Tint,
                Shape = o.Shape.ToString(),
                Angle = o.Angle,
                ListBounds = o.ListBounds is { } lb ? [lb.X, lb.Y, lb.Width, lb.Height] : null
            });
        d.Flags.AddRange(flags);
        return d;
    }

    public void SaveWorkspace()

    {
        // data is replaced by the snapshot before saving, so the stored copy always matches what
        // was last written.
        data = Snapshot();
        data.Save();
    }

    private bool? lightsFromWallpaper;

    /// <summary>

    /// Re-lights the scene when the wallpaper-light setting changed, or always when forced.

    /// </summary>

    public void ApplyLights(bool force = false)

    {
        // The lights are rebuilt only when the wallpaper setting actually changed, unless forced.
        // Reading the wallpaper is not free.
        if (!force && lightsFromWallpaper == Settings.WallpaperLight) return;
        lightsFromWallpaper = Settings.WallpaperLight;

        // LightTo points from the scene toward the light, so it is negated to give the direction
        // the light travels.
        var to = -LightTo;

        WallpaperLight.Apply(lights, Settings.WallpaperLight ? WallpaperLight.Read() : null, new Vector3D(to.X, to.Y, to.Z), .6);

        Redraw();
    }

    private void OnUserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)

    {
        if (e.Category != Microsoft.Win32.UserPreferenceCategory.Desktop || !Settings.WallpaperLight) return;
        // The wallpaper and the accent colour are written separately, and often by a
        // different process than the one that fires this. Without the delay, we read the
        // old values and never hear about the change.

        var t = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            ApplyLights(force: true);
        };

        // The timer is given the view's dispatcher and started through it, because this event can
        // arrive off the UI thread, and a DispatcherTimer otherwise runs on the thread that creates it.
        Dispatcher.BeginInvoke(t.Start);
    }

    /// <summary>

    /// Picks up changed settings without a restart.

    /// </summary>

    public void ApplySettings()

    {
        World.GroundHalfW = Settings.GroundWidth / 2f;
        World.GroundHalfD = Settings.GroundDepth / 2f;
        // The frame interval is 1000 / Fps ms; 60 fps gives about 16.7 ms. The physics step stays
        // fixed at 1/120 s regardless.
        timer.Interval = TimeSpan.FromMilliseconds(1000.0 / Settings.Fps);

        RenderOptions.SetEdgeMode(viewport, Settings.Smooth3D ? EdgeMode.Unspecified : EdgeMode.Aliased);
        ApplyLights();
        longTimer.Interval = TimeSpan.FromSeconds(Settings.LongPressSeconds);
        World.WakeAll();
        Kick();
    }

    // ---- simulation ---------------------------------------------------

    private const float Dt = 1f / 120f;

    private readonly DispatcherTimer timer;

    private double lastTick;
    private float acc;

    public void Kick()
    {
        // lastTick and acc are reset only when the timer was stopped. The first tick after an idle
        // period then measures from now, not from when the timer last ran.
        if (!timer.IsEnabled)
        {
            lastTick = clock.Elapsed.TotalSeconds;
            acc = 0;
            timer.Start();
        }
        Redraw();
    }

    private void OnTick(object sender, EventArgs e)
    {
        var now = clock.Elapsed.TotalSeconds;
        // The clamp keeps a long pause, such as a debugger break or a hidden window, from feeding
        // one huge step into the accumulator. For example, a 2 s gap counts as 0.1 s.
        var dt = (float)Math.Min(0.1, now - lastTick);   // 10fps floor after a stall
        lastTick = now;

        // The held block moves once per tick with the real dt, before the fixed steps. Its
        // velocity therefore matches the pointer's motion over that same interval.
        if (held != null)
            UpdateHeld(dt);
        acc += dt;
        int steps = 0;

        // With the step at 1/120 s and each tick's dt held to 0.1 s, a normal tick runs at most 12
        // steps (0.1 × 120). The cap of 24 only matters if time has still piled up in acc, and it
        // bounds the work done in one tick.
        while (acc >= Dt && steps < 24)
        {
            World.Simulate(Dt);
            acc -= Dt;
            steps++;
        }
        // Hitting the cap drops the leftover time instead of carrying it over. Otherwise a slow
        // machine would owe more steps every tick and never catch up.
        if (steps == 24) acc = 0;   // never chase the clock when we're too slow
        CheckLost();
        Redraw();

        // Objects jump and pulse on the clock rather than through physics, so World.AnyAwake
        // cannot see them. The timer has to keep running until both effects have finished, or they
        // would freeze partway.
        bool jumping = World.Objects.Any(o => o.PulseUntil > now || now - o.JumpStart < JumpSeconds);
        // The timer stops only when nothing is moving: no awake body, no held block, no drop
        // preview and no running animation. Kick restarts it.
        if (!World.AnyAwake() && held == null && ghostPt == null && !jumping)
            timer.Stop();
    }

    /// <summary>

    /// Moves a held block to the pointer at HoldZ and sets its velocity to match the move,

    /// so letting go carries the motion on.

    /// </summary>

    private void UpdateHeld(float dt)
    {
        // grabOffset is the gap, measured at the hold height, between the pointer and the block's
        // centre when the drag began. Adding it back keeps the block under the point where it was
        // grabbed instead of snapping its centre to the cursor.
        var mouse3 = Cam.Unproject(mouse, HoldZ) + grabOffset;

        // ease the height toward HoldZ instead of snapping to it
        float target = held.Pos.Z + (HoldZ - held.Pos.Z) * MathF.Min(1f, 12f * dt);

        var moved = new Vector3(mouse3.X, mouse3.Y, target);
        // The velocity is the distance moved this tick divided by dt. The 1 ms floor keeps a zero
        // dt from producing an infinite velocity.
        held.Vel = (moved - held.Pos) / MathF.Max(dt, .001f);
        held.Pos = moved;
        // Spin is cleared while held, and the rotation is slerped toward upright, so a block
        // settles level in the hand however it was picked up.
        held.AngVel = Vector3.Zero;
        held.Rot = Quaternion.Normalize(Quaternion.Slerp(held.Rot, World.Upright(held.Rot), MathF.Min(1f, 10f * dt)));
    }

    private void CheckLost()
    {
        // A block off the ground is lost once it drops out of view or far below; one still
        // on the ground only if it was thrown out of view. Thrown blocks go (undoably),
        // others are put back above where they came from.
        var w = ActualWidth;
        var h = ActualHeight;

        // The loop runs backwards because RemoveAt(i) shifts every later index. A forward loop
        // would skip the block after each one removed.
        for (int i = World.Blocks.Count - 1; i >= 0; i--)
        {
            var b = World.Blocks[i];

            // Held and sleeping blocks are never treated as lost. A sleeping block is at rest by
            // definition, and a held one follows the pointer.
            if (b.Held || b.Asleep) continue;

            var p = Cam.Project(b.Pos);
            // The margin scales with the block's projected size plus 20 px. A block counts as off
            // screen only once it is fully clear of the edge, not as soon as its centre crosses
            // it.
            var margin = b.Half * 3f * Cam.ScaleAt(b.Pos) + 20;

            bool offscreen = p.X < -margin || p.X > w + margin;

            // Off the ground, or already sunk below its own half-height, a block is lost when it
            // leaves the bottom or the sides of the view or falls under Z = -60. On the ground,
            // only a thrown block can be lost. Its top limit is three margins out, which leaves
            // room for a high arc.
            bool lost = !World.OnGround(b.Pos) || b.Pos.Z < -b.Half
                ? p.Y > h + margin || offscreen || b.Pos.Z < -60
                : b.Thrown && (offscreen || p.Y > h + margin || p.Y < -margin * 3);

            if (!lost) continue;

            // Only thrown blocks are removed, and they go on the undo stack. Any other block, for
            // example one pushed off by an object moved under it, is dropped back 3 units above
            // its Home.
            if (b.Thrown)
            {
                World.Blocks.RemoveAt(i);
                PushUndo(b);
            }
            else
            {
                b.Pos = b.Home + new Vector3(0, 0, 3);
                b.Vel = Vector3.Zero;
                b.AngVel = Vector3.Zero;
                b.Wake();
            }
        }
    }

    // ---- undo ---------------------------------------------------------

    private const int UndoLimit = 60;

    private readonly List<object> undo = new();

    public event Action UndoChanged;

    public bool CanUndo => undo.Count > 0;

    /// <summary>
    /// The undo stack holds Block and FlagData instances and nothing else; Undo casts on that
    /// basis. Past 60 entries the oldest is discarded.
    /// </summary>
    private void PushUndo(object b)
    {
        undo.Add(b);

        if (undo.Count > UndoLimit)
            undo.RemoveAt(0);

        UndoChanged?.Invoke();
    }

    /// <summary>

    /// Spawns blocks for the given paths; a path that already has a block bumps

    /// that block instead.

    /// </summary>

    public void SpawnBlocks(IReadOnlyList<string> paths, Point? at = null)

    {
        if (paths == null || paths.Count == 0) return;

        // The spawn point is unprojected at SpawnHeight, not at the ground, so the pile appears
        // under the pointer at the height it falls from.
        var anchor = Cam.Unproject(at ?? new Point(ActualWidth / 2, ActualHeight / 2), SpawnHeight);
        anchor = ClampToGround(anchor, .8f);   // keep the pile over the ground
        // Only the first 200 paths are considered. The pile is laid out on a square grid of
        // ceil(√n) columns; for example 10 paths give 4 columns.
        int n = Math.Min(paths.Count, 200);   // at most 200 at a time
        int cols = (int)Math.Ceiling(Math.Sqrt(n));
        int slot = 0;

        for (int i = 0; i < n; i++)
        {
            var path = paths[i];
            // Paths are compared case-insensitively, matching Windows file names. Dropping a path
            // that already has a block bumps that block and uses up no grid slot.
            var same = World.Blocks.FirstOrDefault(b => string.Equals(b.Path, path, StringComparison.OrdinalIgnoreCase));
            if (same != null) { Bump(same); continue; }

            // grid slots so a pile doesn't land in one spot

            const float sep = 2.3f;
            // Grid slots are centred on the anchor with a spacing of 0.25 × 2.3 = 0.575. With 3
            // columns, slot 0 lands at x = -0.575 and slot 4 at x = 0. Y is negated so that later
            // rows go away from the viewer.
            float gx = (slot % cols - (cols - 1) / 2f) * .25f * sep;
            float gy = -(slot / cols - (cols - 1) / 2f) * .25f * sep;
            slot++;

            var blk = new Block { Path = path, Face = FaceCache.ForBlock(path) };
            var dp = ClampToGround(new Vector3(anchor.X + gx, anchor.Y + gy, 0), .6f);
            // Each block starts a little higher than the one before (0.04 × slot). Blocks sharing
            // a column then don't start interpenetrating.
            blk.Pos = new Vector3(dp.X, dp.Y, SpawnHeight + slot * .04f);
            // Home is where a non-thrown lost block is put back by CheckLost, and where Undo
            // re-drops a removed block.
            blk.Home = new Vector3(dp.X, dp.Y, .25f);
            blk.Rot = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)(rng.NextDouble() - .5) * .6f);
            blk.AngVel = new Vector3((float)(rng.NextDouble() - .5) * 3, (float)(rng.NextDouble() - .5) * 3, 0);
            World.Blocks.Add(blk);
        }

        Kick();
    }

    private Vector3 ClampToGround(Vector3 v, float margin)

    {
        return new Vector3(
            Math.Clamp(v.X, -World.GroundHalfW + margin, World.GroundHalfW - margin),
            Math.Clamp(v.Y, -World.GroundHalfD + margin, World.GroundHalfD - margin), v.Z);
    }

    private void Bump(Block b)
    {
        b.Wake();
        b.Vel.Z = 5;
        b.AngVel += new Vector3(0, 0, 6);
        Kick();
    }

    public void RemoveBlock(Block b)
    {
        if (!World.Blocks.Remove(b)) return;
        if (held == b) { held = null; dragging = false; }
        PushUndo(b);
        World.WakeAll();
        Kick();
    }

    public void Undo()
    {
        if (undo.Count == 0) return;

        // Only the top entry is peeked at here. It is popped inside each branch, and UndoChanged
        // fires after the pop so that listeners see the new CanUndo.
        var last = undo[^1];
        if (last is FlagData f)
        {
            undo.RemoveAt(undo.Count - 1);
            UndoChanged?.Invoke();
            flags.Add(f);
            SaveWorkspace();
            Redraw();
            return;
        }
        var b = (Block)last;
        undo.RemoveAt(undo.Count - 1);
        UndoChanged?.Invoke();

        // If a block with the same path has been spawned since, restoring this one would create a
        // duplicate. The existing block gets a bump instead, and the undone entry is still
        // consumed.
        var existing = World.Blocks.FirstOrDefault(x => string.Equals(x.Path, b.Path, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            Bump(existing);
            return;
        }
        // The block is re-dropped from 3.5 units above its Home, clamped inside the ground. Held
        // and Thrown are cleared because it may have been removed mid-drag or after a throw.
        var dp = ClampToGround(b.Home, .6f);
        b.Pos = new Vector3(dp.X, dp.Y, 3.5f);
        b.Vel = Vector3.Zero;
        b.AngVel = new Vector3(1.5f, -1f, 0);
        b.Held = false;
        b.Thrown = false;
        b.Wake();
        World.Blocks.Add(b);
        Kick();
    }

    // ---- objects and panes --------------------------------------------

    public readonly World World = new();

    public readonly Camera Cam = new();

    public WorkObject AddObject(string path, float x, float y, bool transparent = false)

    {
        var half = transparent ? WorkObject.GhostHalf : WorkObject.ObjectHalf;
        // The position is snapped to the 0.25 grid, then clamped so the object stays inside the
        // ground by its half-size.
        var clamped = ClampToGround(new Vector3(Snap(x), Snap(y), 0), half);
        var o = MakeObject(null, path, null, clamped.X, clamped.Y, transparent);
        World.Objects.Add(o);
        // Objects are solid to blocks, so sleeping blocks are woken to react to the new one.
        World.WakeAll();   // displaced blocks fall back onto it
        SaveWorkspace();
        Kick();
        return o;
    }

    /// <summary>
    /// This rounds to the nearest quarter unit. For example, 1.13 × 4 = 4.52, which rounds to 5,
    /// giving 1.25.
    /// </summary>
    private static float Snap(float v) => MathF.Round(v * 4f) / 4f;

    public void Assign(WorkObject o, string path)

    {
        // Ghost objects keep no path; Assign leaves them unchanged.
        if (o.Ghost) return;
        o.Path = ShellItems.Normalize(path);
        o.CustomLabel = null;
        o.RefreshFace();
        Pulse(o);
        SaveWorkspace();
    }

    public void RemoveObject(WorkObject o)

    {
        World.Objects.Remove(o);

        // The cached label geometry is keyed by the object and would otherwise keep the removed
        // object alive.
        iconLabels.Remove(o);
        World.WakeAll();
        SaveWorkspace();
        Kick();
    }

    public Rect? GetListBounds(string objectId) => World.Objects.FirstOrDefault(o => o.Id == objectId)?.ListBounds;

    public void RememberListBounds(string objectId, Rect bounds)

    {
        var o = World.Objects.FirstOrDefault(x => x.Id == objectId);

        // Zero or negative sizes are ignored so that a collapsed window never gets restored. Load
        // applies the same check.
        if (o == null || bounds.Width <= 0 || bounds.Height <= 0) return;
        o.ListBounds = bounds;
        SaveWorkspace();
    }

    /// <summary>

    /// Every activation gives the object (or block) a small vertical bounce.

    /// </summary>

    private void Jump(Thing t)

    {
        if (t is Block b)
        {
            // A held block follows the pointer, so it doesn't jump.
            if (b.Held) return;
            b.Wake();
            // A launch speed of √21 ≈ 4.58 is what reaches a height of v²/2g = 21/(2g) under the
            // world's gravity.
            b.Vel.Z = MathF.Sqrt(21f);
            b.AngVel += new Vector3(0, 0, (float)(rng.NextDouble() - .5) * 4);
        }
        else if (t is WorkObject o)
        {
            o.JumpStart = clock.Elapsed.TotalSeconds;
        }

        Kick();
    }

    /// <summary>

    /// A block's jump is simulated. An object's jump is an arc over JumpSeconds evaluated

    /// from the clock, peaking at 0.35 (1.4 × 1/4 at the midpoint).

    /// </summary>

    private static float JumpLift(WorkObject o, double now)

    {
        var n = (now - o.JumpStart) / JumpSeconds;

        // Outside the jump window there is no lift. Objects that never jumped have a JumpStart far
        // in the past.
        if (n is < 0 or > 1) return 0;

        // This is the parabola 1.4·n·(1−n), zero at both ends. At n = 0.5 it peaks at 1.4 × 0.25 =
        // 0.35.
        return (float)(1.4f * n * (1 - n));
    }

    /// <summary>

    /// Duration of an object's activation bounce.

    /// </summary>

    private const double JumpSeconds = .45;

    private const float JumpHeight = .35f;

    public void Pulse(WorkObject o)

    {
        o.PulseUntil = clock.Elapsed.TotalSeconds + 0.6;
        Kick();
    }

    public void EnsureSpecialObject(bool pc)

    {
        // The local data shadows the field. It is only a template giving the special item's path,
        // label and position.
        var data = pc ? WorkspaceData.NewPc() : WorkspaceData.NewHome();
        // An existing object with the same path is pulsed instead of creating a second one.
        var existing = World.Objects.FirstOrDefault(o => string.Equals(o.Path, data.Path, StringComparison.OrdinalIgnoreCase));

        if (existing != null) { Pulse(existing); return; }

        var o = AddObject(data.Path, (float)data.X, (float)data.Y);
        o.CustomLabel = data.Label;
        Pulse(o);
        SaveWorkspace();
    }

    /// <summary>

    /// Restores the initial layout: only the two special icons.

    /// </summary>

    public void ResetObjects()

    {
        var d = WorkspaceData.CreateDefault();
        // The current camera and flags are kept. Only the objects return to the default layout.
        d.Camera = Snapshot().Camera;
        d.Flags.AddRange(flags);
        Load(d);
        SaveWorkspace();
    }

    public void LoadLayout(WorkspaceData d) { Load(d); SaveWorkspace(); }

    public void SetEditMode(bool on)

    {
        if (EditMode == on) return;
        EditMode = on;

        foreach (var o in World.Objects) o.ShowUnassignedLabel = on;
        if (!on) SaveWorkspace();

        EditModeChanged?.Invoke();
        Redraw();
    }

    public event Action EditModeChanged;

    public void CameraChanged() => Redraw();

    public void ResetCamera()

    {
        var d = new CameraData();
        Cam.Yaw = d.Yaw; Cam.Pitch = d.Pitch; Cam.Zoom = d.Zoom; Cam.PanX = d.PanX; Cam.PanY = d.PanY;
        Cam.PanUp = d.PanUp; Cam.Fov = d.Fov;
        Redraw();
    }

    // "Capture all": when on, the whole view takes the mouse, not just what is drawn on it.

    private bool captureAll;

    /// <summary>

    /// Off by default so the desktop and other windows stay clickable.

    /// </summary>

    public void SetCaptureAll(bool on)

    {
        if (captureAll == on) return;
        captureAll = on;
        InvalidateVisual();
    }

    // ---- rendering ----------------------------------------------------

    /// <summary>

    /// True where a block, object or flag is under the point.

    /// </summary>

    public bool IsInteractiveAt(Point p) => HitTest(p) != null || HitTestFlag(p, out _) != null;

    // New-item rendering: a translucent preview following the pointer during a drop.

    private readonly Block ghost = new();   // reused for every ghost frame instead of allocating one per pointer move

    public void BeginGhost(string[] paths, bool transparent = false)

    {
        ghostPaths = paths;
        // A transparent ghost is possible only when no paths are being dragged. It is the preview
        // for placing a ghost object.
        ghostTransparent = paths.Length == 0 && transparent;
        // With paths, the preview shows an object's face in edit mode, where dropping assigns or
        // creates objects, and a block's face otherwise, where dropping spawns blocks.
        var onObjects = EditMode || paths.Length == 0;   // edit mode or a transparent drop: physical shape

        ghost.Path = paths.Length > 0 ? paths[0] : null;
        ghost.Half = ghostTransparent ? WorkObject.GhostHalf : onObjects ? WorkObject.ObjectHalf : Block.BlockHalf;

        if (ghostTransparent)
        {
            ghostModel.Geometry = Meshes.SharpPerFace;
            ghostModelMaterial = FaceCache.GhostMaterial;
        }
        else
        {
            ImageSource source = paths.Length == 0 ? FaceCache.BlankObject
                : onObjects ? FaceCache.ForObject(paths[0]) : FaceCache.ForBlock(paths[0]);

            ghostModel.Geometry = Meshes.Wrap;
            ghostModelMaterial = FaceCache.Translucent(source, .8, true);
        }
        ghostModel.Material = ghostModelMaterial;
    }

    public void UpdateGhost(Point? p)

    {
        ghostPt = p;
        // A hover ring appears only in edit mode and only over a visible object, the one a drop
        // would assign to.
        hover = p != null && EditMode ? HitTest(p.Value) as WorkObject is { Ghost: false } o ? o : null : null;   // hover ring only in edit mode
        Kick();
    }

    public void EndGhost(Point? dropAt)

    {
        var paths = ghostPaths;

        ghostPaths = null;
        ghostPt = null;
        hover = null;

        if (dropAt is { } p && paths != null)
        {
            // Zero paths means placing a new object. It is created only if the drop point is over
            // the ground.
            if (paths.Length == 0)
            {
                var w = Cam.Unproject(p, 0);

                if (World.OnGround(w)) { var o = AddObject(null, w.X, w.Y, ghostTransparent); Pulse(o); }
            }
            else
                DropPaths(paths, p);
        }

        Redraw();
    }

    public void DropPaths(string[] paths, Point p)

    {
        if (paths == null || paths.Length == 0) return;

        if (EditMode)
        {
            // In edit mode, dropping onto a visible object assigns the first path and ignores the
            // rest.
            if (HitTest(p) as WorkObject is { Ghost: false } o0) { Assign(o0, paths[0]); return; }

            var w = Cam.Unproject(p, 0);
            // Otherwise up to 30 objects are laid in a row 1.5 units apart. AddObject clamps each
            // one onto the ground, so a long row piles up at the edge.
            int n = Math.Min(paths.Length, 30);

            for (int i = 0; i < n; i++)

                AddObject(paths[i], w.X + i * 1.5f, w.Y);
        }
        else
            SpawnBlocks(paths, p);
    }

    protected override void OnDragOver(DragEventArgs e)

    {
        // Link is offered so the drop never suggests copying or moving the files. Only their paths
        // are used.
        e.Effects = ShellItems.HasItems(e.Data) ? DragDropEffects.Link : DragDropEffects.None;
        e.Handled = true;
    }

    protected override void OnDrop(DragEventArgs e)

    {
        var paths = ShellItems.FromDataObject(e.Data);
        if (paths != null) DropPaths(paths, e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>

    /// Topmost first in draw order: labels are checked before the projected hulls,

    /// since they're drawn on top.

    /// </summary>

    public Thing HitTest(Point p)

    {
        // Labels are drawn over the 3D hulls, so they are tested first. Both passes walk the draw
        // list backwards, nearest first, matching what the user sees on top.
        for (int i = drawList.Count - 1; i >= 0; i--)

            if (drawList[i].LabelRect.Contains(p))
                return drawList[i];

        for (int i = drawList.Count - 1; i >= 0; i--)

            if (Geometry2D.Contains(drawList[i].Hull, p))
                return drawList[i];

        return null;
    }

    /// <summary>
    /// Every point in the element's bounds counts as a hit. Whether the view actually takes the
    /// mouse depends on the fill drawn in OnRender.
    /// </summary>
    protected override HitTestResult HitTestCore(PointHitTestParameters p) => new PointHitTestResult(this, p.HitPoint);

    protected override void OnMouseWheel(MouseWheelEventArgs e)

    {
        // transparent padding passes wheel over to apps below
        var h = HitTest(e.GetPosition(this));
        // The wheel is handled only over a visible object, or over a ghost object in edit mode.
        // Anything else is left unhandled so the wheel reaches whatever is underneath.
        if (h is not WorkObject o || o.Ghost && !EditMode) return;

        e.Handled = true;
        // wheel: 15-degree steps

        var step = e.Delta > 0 ? 15 : -15;
        // The angle is rounded to a multiple of 15 after the step, so an odd stored angle snaps.
        // For example, 7 + 15 = 22 becomes 15.
        o.Angle = MathF.Round((o.Angle + step) / 15) * 15;
        World.WakeAll();
        SaveWorkspace();
        Kick();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)

    {
        var p = e.GetPosition(this);
        // mouse is set before BeginDrag reads it for the first sample. Otherwise the first drag
        // frame would use a stale pointer position.
        mouse = p;   // update before BeginDrag so the held block doesn't jump on the first drag frame

        // Flags are handled on their own, before the block/object hit test.
        if (FlagMouseDown(e, p))
        {
            e.Handled = true;
            return;
        }

        var hit = HitTest(p);
        e.Handled = true;

        // A second click cancels the press started by the first, so the long-press timer cannot
        // also fire and open a list.
        if (e.ClickCount >= 2)
        {
            CancelPress();

            // double-click opens, outside edit mode only

            if (hit != null && !EditMode) Activate(hit);
            return;
        }

        pressed = true;
        pressPt = p;
        pressThing = hit;
        dragging = false;
        dragKind = DragKind.None;
        // Capture keeps move and up events coming while the pointer is outside the view or over
        // other windows during a drag.
        CaptureMouse();   // 移動操作中のカーソル座標確定

        // Non-edit mode only: long press. Empty space takes no press at all.
        if (hit != null && !EditMode)
        {
            longTimer.Stop();
            longTimer.Start();
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)

    {
        var p = e.GetPosition(this);
        mouse = p;

        // checked before the generic below, or a flag press would end up driving
        // block/object state it never set.
        if (FlagMouseMove(p)) return;

        // Moving more than 4 px turns a press into a drag; flags use 3 px. Below that the press
        // still counts as a click or long press.
        if (pressed && !dragging && (p - pressPt).Length > 4) BeginDrag();

        if (dragging)
            switch (dragKind)

            {
                case DragKind.Block:
                    RecordSample(p);
                    Kick();
                    break;

                case DragKind.Object:
                    var target3 = Cam.Unproject(p, 0) + grabOffset;
                    var cell = ClampToGround(new Vector3(Snap(target3.X), Snap(target3.Y), 0), movingObj.Half);

                    // Positions snap to a 0.25 grid, so most pointer moves change nothing.
                    // Placement and WakeAll happen only when the snapped cell changes, which
                    // avoids re-waking every block on every mouse move.
                    if (cell.X != movingObj.Pos.X || cell.Y != movingObj.Pos.Y)
                    {
                        movingObj.PlaceAt(cell.X, cell.Y);
                        World.WakeAll();
                        Kick();
                    }
                    break;
            }
        else
        {
            UpdateFlagCursor(p);

            var h = HitTest(p);

            if (h != hover)
            {
                hover = h;

                // The overlay redraws on a hover change only when hover affects what is drawn:
                // hover labels, or the edit-mode outline.
                if (Settings.Labels == LabelMode.Hover || EditMode)
                    overlay.InvalidateVisual();
            }
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)

    {
        if (hover != null && !dragging) { hover = null; overlay.InvalidateVisual(); }
    }

    // ---- gestures ------------------------------------------------------

    private const float HoldZ = .475f;

    private const float SpawnHeight = 1.6f;

    private bool pressed, dragging;

    private Point pressPt, mouse;

    private Thing pressThing, hover;

    private enum DragKind { None, Block, Object }

    private DragKind dragKind;

    private Block held;

    private WorkObject movingObj;

    private Vector3 grabOffset;

    private void BeginDrag()

    {
        // Starting a drag stops the long-press timer, so holding still after moving cannot also
        // open a list.
        dragging = true;
        longTimer.Stop();

        if (pressThing is Block b)
        {
            held = b;
            b.Held = true;
            b.Thrown = false;
            b.Wake();

            var p3 = Cam.Unproject(pressPt, HoldZ);
            grabOffset = new Vector3(b.Pos.X - p3.X, b.Pos.Y - p3.Y, 0);

            samples.Clear();
            RecordSample(mouse);
            dragKind = DragKind.Block;
            Kick();
            return;
        }

        // A press on an object starts a move only in edit mode. Otherwise dragKind stays None and
        // the drag does nothing until release.
        if (pressThing is WorkObject o && EditMode)
        {
            movingObj = o;
            var p3 = Cam.Unproject(pressPt, 0);

            grabOffset = new Vector3(o.Pos.X - p3.X, o.Pos.Y - p3.Y, 0);
            dragKind = DragKind.Object;
        }
    }

    private readonly Stopwatch clock = Stopwatch.StartNew();

    private readonly List<(double t, Vector3 p)> samples = new();

    private void RecordSample(Point p)
    {
        var now = clock.Elapsed.TotalSeconds;
        samples.Add((now, Cam.Unproject(p, HoldZ)));

        // At least two samples are always kept, even if they are old, so ReleaseVelocity always
        // has a span to measure. Others are dropped once they are older than 150 ms.
        while (samples.Count > 2 && now - samples[0].t > .15)
            samples.RemoveAt(0);
    }

    /// <summary>

    /// Velocity from the last ≤80 ms of samples, but only if one landed within the last 60 ms -

    /// otherwise the pointer stopped before the button, and flinging backwards would be worse than not moving.

    /// </summary>

    private Vector2 ReleaseVelocity()

    {
        // Nothing is returned if the newest sample is older than 60 ms. This compares against the
        // current time, not against the other samples.
        var now = clock.Elapsed.TotalSeconds;

        if (samples.Count < 2 || now - samples[^1].t > .06) return Vector2.Zero;

        var end = samples[^1];
        var start = samples[0];

        // Samples are oldest first, so the first one within 80 ms of the newest is the earliest
        // usable start. If none qualifies, start stays the oldest sample.
        foreach (var s in samples)
            if (end.t - s.t <= .08) { start = s; break; }

        double dt = end.t - start.t;

        // A span under 5 ms is too short to give a stable velocity; dividing by it would amplify
        // jitter.
        if (dt < .005) return Vector2.Zero;

        var d = end.p - start.p;

        return new Vector2(d.X, d.Y) / (float)dt;
    }

    private void ReleaseHeld()

    {
        if (held == null) return;
        var b = held;
        // held is cleared before the velocity is set. UpdateHeld stops overwriting Pos and Vel on
        // the next tick, and the throw takes effect.
        held = null;

        // throw velocity, capped at 25

        var v2 = ReleaseVelocity();
        float speed = v2.Length();

        // The speed is capped at 25 by scaling the vector, so the direction is kept. A 30-unit
        // throw becomes 25, with a vertical kick of min(25 × 0.2, 4) = 4. A 10-unit throw gets a
        // kick of 2. At speed 2 or below there is no lift at all.
        if (speed > 25) { v2 *= 25 / speed; speed = 25; }

        b.Vel = new Vector3(v2.X, v2.Y, speed > 2 ? MathF.Min(speed * .2f, 4) : 0);

        // torque while moving sideways; a straight down drop barely spins

        b.AngVel = new Vector3(-v2.Y / b.Half, v2.X / b.Half, 0) * .7f
            + new Vector3(0, 0, (float)(rng.NextDouble() - .5) * speed * .6f);
        b.Held = false;
        // Thrown marks the block for CheckLost: leaving the view now removes it, undoably, instead
        // of resetting it.
        b.Thrown = true;
        b.Wake();
        Kick();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)

    {
        // a flag releases before the block/object logic below, which a flag press never set up.
        if (FlagMouseUp())
        {
            e.Handled = true;
            return;
        }

        longTimer.Stop();

        if (dragging)
            switch (dragKind)

            {
                case DragKind.Block:
                    ReleaseHeld();
                    break;

                // A moved object is saved on release rather than on every snapped step.
                case DragKind.Object:
                    // position persists immediately
                    SaveWorkspace();
                    break;
            }

        CancelPress();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)

    {
        // losing capture mid-drag still lets go of whatever was held, where it is.
        pressFlag = null;

        if (held != null) ReleaseHeld();
        if (dragKind == DragKind.Object) SaveWorkspace();
        pressed = false;
        dragging = false;
        dragKind = DragKind.None;
    }

    private void CancelPress()

    {
        longTimer.Stop();
        pressed = false;
        dragging = false;
        dragKind = DragKind.None;
        pressThing = null;
        movingObj = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    private readonly DispatcherTimer longTimer;
    private string[] ghostPaths;
    private bool ghostTransparent;
    private Point? ghostPt;
    private Material ghostModelMaterial;
    private readonly GeometryModel3D ghostModel = new();
    private readonly MatrixTransform3D ghostTransform = new();

    private void OnLongPress(object sender, EventArgs e)

    {
        longTimer.Stop();
        // The timer can fire after the press has already ended or turned into a drag. Both cases
        // are ignored.
        if (!pressed || dragging) return;

        var t = pressThing;
        // CancelPress clears pressThing, so the target is read first.
        CancelPress();

        // A long press on a block opens the list of its parent folder with the block's item
        // selected. On an object it opens the object's own list.
        if (t is Block b) OpenLocation(b.Path, b);
        else if (t is WorkObject o && o.Path != null) OpenObjectList(o);
    }

    // ---- context menus --------------------------------------------------

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)

    {
        var p = e.GetPosition(this);

        // Flags come first, and unconditionally - a flag stays editable regardless of mode.
        if (HitTestFlag(p, out _) is { } flag)
        {
            var fm = FlagMenu(flag);
            fm.PlacementTarget = this;
            fm.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            fm.IsOpen = true;
            e.Handled = true;
            return;
        }

        var hit = HitTest(p);
        // Objects get a menu in every mode. Empty space has one only in edit mode, where it
        // creates objects.
        ContextMenu menu = hit switch
        {
            Block b => BlockMenu(b),
            WorkObject o => ObjectMenu(o),   // not edit-gated: opening is an ordinary (if slow) primary action, and its submenus are edit-gated individually
            _ => EditMode ? EmptyMenu(p) : null   // empty space is only a tap target for edit-mode creation
        };

        if (menu != null)

        {
            menu.PlacementTarget = this;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        e.Handled = true;
    }

    private Point ScreenAnchor(Thing t)

    {
        // PointToScreen throws when the element has no presentation source, for example while it
        // isn't shown. A fixed fallback point keeps the list from failing to open.
        try { return PointToScreen(Cam.Project(t.Pos)); }
        catch { return new Point(200, 200); }
    }

    private void Activate(Thing t)

    {
        Jump(t);
        if (t.Path == null) return;

        // A missing target still gets the jump from Jump above; only the open is skipped.
        if (!ShellOps.Exists(t.Path))
        {
            #pragma warning disable CA1416   // warn for non-Windows targets; this project is Windows-only

            System.Windows.MessageBox.Show("見つかりません。\n" + t.Path, "BWorkSpaceSE", MessageBoxButton.OK, MessageBoxImage.Information);

            #pragma warning restore CA1416
            return;
        }

        var anchor = ScreenAnchor(t);

        if (ShellOps.IsFolder(t.Path))

        {
            // Folder objects are keyed by their id, so two objects pointing at the same folder
            // open separate list windows. Blocks are keyed by path and share one.
            var key = t is WorkObject o ? "obj:" + o.Id : t.Path;   // same folder on two objects = two windows
            FileListManager.Open(key, t.Path, null, anchor);
        }
        else if (ShellOps.FolderShortcutTarget(t.Path) is { } target)

        {
            // A folder shortcut is an ordinary .lnk whose target is a folder. In this app the point
            // of one is to get a browsable list - the same treatment a real folder gets above.

            FileListManager.Open(target, target, null, anchor);
        }
        else
            ShellOps.Open(t.Path);
    }

    private void OpenLocation(string path, Thing t)

    {
        var parent = ShellOps.ParentOf(path);
        FileListManager.Open(parent, parent, path, ScreenAnchor(t));
    }

    /// <summary>

    /// For a folder, its own list; for anything else, the list of the folder it's in.

    /// </summary>

    private void OpenObjectList(WorkObject o)

    {
        if (ShellOps.IsFolder(o.Path)) FileListManager.Open("obj:" + o.Id, o.Path, null, ScreenAnchor(o));
        else OpenLocation(o.Path, o);
    }

    // ---- menu builders ---------------------------------------------------

    private static MenuItem Item(string header, Action action, bool enabled = true)

    {
        var i = new MenuItem { Header = header, IsEnabled = enabled };
        i.Click += (_, _) => action();
        return i;
    }

    private IntPtr OwnerHandle => new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(this)).Handle;

    // ---- new-object flags -------------------------------------------------------------------

    private readonly List<FlagData> flags = new();

    public FlagData AddFlag(Point p)

    {
        var w = Cam.Unproject(p, 0);
        var f = new FlagData { Id = WorkspaceData.NewId(), X = w.X, Y = w.Y };
        flags.Add(f);
        SaveWorkspace();
        Redraw();
        return f;
    }

    public FlagData AddFlagAtCenter() => AddFlag(new Point(ActualWidth / 2, ActualHeight / 2));

    public void MoveFlag(FlagData f, Point p)

    {
        var w = Cam.Unproject(p, 0);
        f.X = w.X;
        f.Y = w.Y;
        overlay.InvalidateVisual();
    }

    public void EndNewFlag(FlagData f, bool cancel)

    {
        // A new flag outside the ground, or a cancelled one, is dropped instead of being kept.
        // Removing it is not put on the undo stack.
        if (cancel || !World.OnGround(new Vector3((float)f.X, (float)f.Y, 0)))
            flags.Remove(f);   // dropped off the ground or escaped: cancel

        SaveWorkspace();
        Redraw();
    }

    private void RemoveFlag(FlagData f)

    {
        if (!flags.Remove(f)) return;
        PushUndo(f);   // flags are personal data, as undoable as blocks
        SaveWorkspace();
        Redraw();
    }

    private void EditFlag(FlagData f)

    {
        var text = TextInputDialog.Ask(Window.GetWindow(this), "旗に書く", "旗に書く文字（改行もできます）", f.Text, true);
        if (text == null) return;
        f.Text = text.TrimEnd();
        SaveWorkspace();
        Redraw();
    }

    private ContextMenu FlagMenu(FlagData f)

    {
        var menu = new ContextMenu();
        menu.Items.Add(Item("文字を書く...", () => EditFlag(f)));

        var colours = new MenuItem { Header = "色" };

        foreach (var (name, hex) in FlagColors)

        {
            var mi = new MenuItem { Header = name, IsCheckable = true, IsChecked = string.Equals(f.Color, hex, StringComparison.OrdinalIgnoreCase) };

            mi.Icon = new Border
                {
                    Width = PoleClearance, Height = PoleClearance, CornerRadius = new CornerRadius(3),
                    Background = Brush(hex), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1)
                };

            mi.Click += (_, _) => { f.Color = hex; SaveWorkspace(); Redraw(); };
            colours.Items.Add(mi);
        }

        menu.Items.Add(colours);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("この旗を消す", () => RemoveFlag(f)));
        return menu;
    }

    // ---- moving and resizing ------------------------------------------------------------

    private enum FlagPart { None, Body, Width, Height }

    private FlagData pressFlag;

    private FlagPart flagPart = FlagPart.None;

    private Vector2 flagGrab;   // grab offset relative to the flag's ground point, in ground units

    private double flagStartX, flagStartY;

    private FlagData HitTestFlag(Point p, out FlagPart part)

    {
        // Flags are drawn in list order, so the last one is on top. Testing from the end picks it
        // first.
        for (int i = flags.Count - 1; i >= 0; i--)

        {
            var f = flags[i];
            var c = f.Cloth;
            // Cloth is set only while drawing. A flag not yet drawn has an empty rect and can't be
            // hit.
            if (c.IsEmpty) continue;

            const double resize = 5;
            bool onVert = p.Y >= c.Top - 4 && p.Y <= c.Bottom + 6;
            bool onHoriz = p.X >= c.Left && p.X <= c.Right + 5;

            // The resize strips come before the body test so that a point on the edge resizes.
            // They reach a few pixels past the cloth so the edge can be grabbed from outside.
            if (onVert && p.X >= c.Right - 6 && p.X <= c.Right + 5) { part = FlagPart.Width; return f; }
            if (onHoriz && p.Y >= c.Top - 5 && p.Y <= c.Top + 5) { part = FlagPart.Height; return f; }
            if (c.Contains(p)) { part = FlagPart.Body; return f; }
            if (Math.Abs(p.X - f.PoleBase.X) <= resize && p.Y >= f.PoleTop.Y - 4 && p.Y <= f.PoleBase.Y + 4)
                { part = FlagPart.Body; return f; }   // the pole counts as grabbing the whole flag
        }

        part = FlagPart.None;
        return null;
    }

    private bool FlagMouseDown(MouseButtonEventArgs e, Point p)

    {
        var f = HitTestFlag(p, out var part);
        if (f == null) return false;

        if (e.ClickCount >= 2) { CancelPress(); EditFlag(f); return true; }

        pressed = true;
        dragging = false;
        pressPt = p;
        pressThing = null;
        pressFlag = f;
        flagPart = part;
        flagStartX = f.X;
        flagStartY = f.Y;
        var ground = Cam.Unproject(p, 0);
        // The offset from the pointer's ground point to the flag's foot keeps the flag from
        // jumping to the cursor when a drag starts.
        flagGrab = new Vector2((float)(f.X - ground.X), (float)(f.Y - ground.Y));
        CaptureMouse();
        return true;
    }

    private bool FlagMouseMove(Point p)

    {
        if (pressFlag == null || !pressed) return false;

        if (!dragging)
        {
            // A press under 3 px of movement stays a click, and the flag is left untouched.
            if ((p - pressPt).Length > 3) dragging = true;
        }
        if (!dragging) return true;

        var f = pressFlag;
        switch (flagPart)

        {
            case FlagPart.Body:
                var ground = Cam.Unproject(p, 0);
                f.X = ground.X + flagGrab.X;
                f.Y = ground.Y + flagGrab.Y;
                break;
            case FlagPart.Width:
                // Width follows the pointer's x from the cloth's left edge, kept between 50 and
                // 480 px.
                f.Width = Math.Clamp(p.X - f.Cloth.Left, 50, 480);   // right edge follows the pointer
                break;
            case FlagPart.Height:
                // The cloth's bottom is fixed by the pole height, so height is measured from there
                // up to the pointer, kept between 24 and 360 px.
                f.Height = Math.Clamp(f.Cloth.Bottom - p.Y, 24, 360);   // top edge follows the pointer; bottom stays put
                break;
        }

        overlay.InvalidateVisual();
        return true;
    }

    private bool FlagMouseUp()

    {
        if (pressFlag == null) return false;

        var f = pressFlag;
        pressFlag = null;

        if (dragging)

        {
            if (flagPart == FlagPart.Body && !World.OnGround(new Vector3((float)f.X, (float)f.Y, 0)))
            {
                // Dragged off the ground: put it back where it started

                // and remove it, undoably.

                f.X = flagStartX;
                f.Y = flagStartY;
                RemoveFlag(f);
            }
            else

                SaveWorkspace();
        }

        CancelPress();
        return true;
    }

    private void UpdateFlagCursor(Point p)

    {
        HitTestFlag(p, out var part);
        Cursor = part switch
        {
            FlagPart.Width => Cursors.SizeWE,
            FlagPart.Height => Cursors.SizeNS,
            _ => null
        };
    }

    private static readonly Dictionary<string, Brush> flagBrushes = new(StringComparer.OrdinalIgnoreCase);

    private static Brush Brush(string hex)

    {
        // A null colour shares the "" cache key. A colour string that fails to parse gets the
        // default yellow and is cached too, so it isn't parsed again.
        if (!flagBrushes.TryGetValue(hex ?? "", out var b))
        {
            try { b = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex)); }
            catch { b = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xF3, 0xA6)); }
            b.Freeze();
            flagBrushes[hex ?? ""] = b;
        }
        return b;
    }

    private readonly Dictionary<WorkObject, (string key, Geometry geometry)> iconLabels = new();

    private const double IconLabelWidth = 96;

    private static readonly Typeface IconLabelFace = new("Yu Gothic UI");

    /// <summary>

    /// Three stroked outlines (wider first) around a white fill, so a label keeps its

    /// contrast over both light and dark backgrounds.

    /// </summary>

    private void DrawIconLabel(DrawingContext dc, WorkObject o, double ppd)

    {
        var text = o.LabelText;

        if (string.IsNullOrEmpty(text) || o.Hull == null) return;

        // DPI is part of the key, because the geometry is built at a given pixels-per-dip and must
        // be rebuilt when the window moves to another monitor.
        var key = text + "|" + ppd;

        if (!iconLabels.TryGetValue(o, out var entry) || entry.key != key)

        {
            // BuildGeometry instead of holding a FormattedText per icon.

            Geometry g = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    IconLabelFace, 12, Brushes.White, ppd)
                {
                    MaxTextWidth = IconLabelWidth, MaxLineCount = 2, Trimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center
                }
                .BuildGeometry(new Point(0, 0));
            g.Freeze();

            iconLabels[o] = entry = (key, g);
        }

        // Under the footprint, centred on the ground point.

        var drop = o.Hull.Max(p => p.Y);
        var centre = Cam.Project(o.DrawPos);
        var origin = new Point(centre.X - IconLabelWidth / 2, drop + 3);
        dc.PushTransform(new System.Windows.Media.TranslateTransform(origin.X, origin.Y));

        // Wide to narrow: each translucent stroke stacks on the last, so the halo is darkest right
        // at the glyph edge.
        foreach (var halo in HaloPens)
            dc.DrawGeometry(null, halo, entry.geometry);
        dc.DrawGeometry(Brushes.White, null, entry.geometry);
        dc.Pop();

        var b = entry.geometry.Bounds;

        if (!b.IsEmpty)
        {
            b.Offset(origin.X, origin.Y);
            b.Inflate(3, 2);
            // Recording the rect makes the label hit-testable and lets block labels avoid it.
            o.LabelRect = b;   // same placedLabels below, so blocks avoid it too
            placedLabels.Add(b);
        }
    }

    private static readonly Brush HaloBrush = B(0x58_00_00_00);

    private static readonly Pen[] HaloPens =

    [
        MakePen(HaloBrush, 2.6), MakePen(HaloBrush, 1.7), MakePen(HaloBrush, 0.9)
    ];   // built once, not per frame

    // Colours offered for a flag. Hex is stored rather than the name.

    public static readonly (string name, string hex)[] FlagColors =

    [
        ("黄色", "#FFF3A6"), ("ピンク", "#FFD6E3"), ("水色", "#CDEBFF"), ("若草", "#D9F5C9"),
        ("藤色", "#E6DBFF"), ("白", "#FFFFFF")
    ];

    private static readonly Pen PolePen = MakePen(B(0xFF_F4_F6_F8), 3);

    private static readonly Pen PoleEdgePen = MakePen(B(0x80_30_38_40), 5);

    private static readonly Pen ClothEdgePen = MakePen(B(0x40_00_00_00), 1);

    private static readonly Brush ClothShadow = B(0x26_00_00_00);

    private static readonly Brush FlagText = B(0xFF_33_36_3B);

    private static readonly Brush FlagHint = B(0x80_55_5A_60);

    private static readonly Brush FlagFoot = B(0x40_00_00_00);

    private static readonly Typeface FlagFace = new("Yu Gothic UI");

    private const double PoleClearance = 14;

    private void DrawFlags(DrawingContext dc)

    {
        var dpi = VisualTreeHelper.GetDpi(this);

        foreach (var f in flags)

        {
            var foot = Cam.Project(new Vector3((float)f.X, (float)f.Y, 0));

            // The cloth hangs above the foot by PoleClearance (14 px) and grows upward as its
            // height increases.
            var clothY = foot.Y - PoleClearance - f.Height;
            double step = 1;   // a touch further right than the pole, so the pole doesn't sit on the cloth's own edge

            var cloth = new Rect(foot.X + step, clothY, f.Width, f.Height);
            // Cloth and pole positions are stored on the flag each frame for hit testing, so they
            // must match what is drawn here.
            f.Cloth = cloth;
            f.PoleBase = foot;
            f.PoleTop = new Point(foot.X, clothY - 3);   // extended 3px past the cloth's top

            // a flag off the ground is drawn faded

            bool offGround = !World.OnGround(new Vector3((float)f.X, (float)f.Y, 0));

            // Every PushOpacity here has a matching Pop at the end of the loop, under the same
            // condition.
            if (offGround) dc.PushOpacity(.45);

            // Pole base shadow

            dc.DrawEllipse(FlagFoot, null, foot, 7, 3);

            dc.DrawLine(PoleEdgePen, f.PoleTop, foot);
            dc.DrawLine(PolePen, f.PoleTop, foot);
            dc.DrawEllipse(Brushes.White, ClothEdgePen, f.PoleTop, 3.5, 3.5);

            // cloth drawn at its own (X, Y, W, H) rectangle; the shadow is offset, so drag
            // hit-testing (which uses f.Cloth) agrees with what's on screen
            var geo = ClothGeometry(cloth);
            dc.PushTransform(new System.Windows.Media.TranslateTransform(3, 3));
            dc.DrawGeometry(ClothShadow, null, geo);
            dc.Pop();
            dc.DrawGeometry(Brush(f.Color), ClothEdgePen, geo);

            bool empty = string.IsNullOrWhiteSpace(f.Text);
            Brush brush;

            if (empty)
                brush = FlagHint;
            else
                brush = FlagText;

            var ft = new FormattedText(empty ? "ダブルクリックで書く" : f.Text,
                CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, FlagFace,
                13, brush, dpi.PixelsPerDip)
                {
                    MaxTextWidth = Math.Max(10, f.Width - 20),
                    MaxTextHeight = Math.Max(10, f.Height - 8),
                    Trimming = TextTrimming.CharacterEllipsis
                };

            // top padding 4, then the text centred in what's left of the cloth
            var textY = clothY + 4 + Math.Max(1, (f.Height - 8 - ft.Height) / 2);
            dc.DrawText(ft, new Point(foot.X + step + 9, textY));

            if (offGround) dc.Pop();
        }
    }

    /// <summary>

    /// Cloth whose right edge starts a little lower and waves slightly.

    /// </summary>

    private static StreamGeometry ClothGeometry(Rect r)

    {
        // The right edge drops by 5% of the width, at most 8 px. A 100 px cloth drops 5 px.
        double pull = Math.Min(8, r.Width * .05);
        var g = new StreamGeometry();

        using (var c = g.Open())
        {
            c.BeginFigure(r.TopLeft, isFilled: true, isClosed: true);
            c.LineTo(new Point(r.Right, r.Top + pull), isStroked: true, isSmoothJoin: true);
            c.BezierTo(new Point(r.Right - 7, r.Top + pull + r.Height * .33), new Point(r.Right + 7, r.Top + pull + r.Height * .66),
                new Point(r.Right, r.Bottom + pull), isStroked: true, isSmoothJoin: true);
            c.LineTo(r.BottomLeft, isStroked: true, isSmoothJoin: true);
        }
        g.Freeze();
        return g;
    }

    protected override void OnRender(DrawingContext dc)

    {
        double w = ActualWidth, h = ActualHeight;

        // Zero size happens before the first layout. Projection needs a real viewport.
        if (w <= 0 || h <= 0) return;

        // near-clear fill so the whole view takes the mouse while capturing all
        if (EditMode)
            dc.DrawRectangle(EditTint, null, new Rect(0, 0, w, h));
        else if (captureAll)
            dc.DrawRectangle(NearlyClear, null, new Rect(0, 0, w, h));

        if (EditMode || Settings.ShowGround)
            DrawGround(dc);

        if (Settings.Shadow == ShadowMode.None)
            return;

        // Shadows grow with the pulse scale, like the meshes they belong to.

        var now = clock.Elapsed.TotalSeconds;

        foreach (var t in drawList)

            if (t is not WorkObject { Ghost: true })
                DrawShadow(dc, t, t.Half * PulseScale(t, now));
    }

    // ---- ground, shadows, labels ---------------------------------------

    private static readonly Brush NearlyClear = B(0x01_000000);

    private static readonly Brush EditTint = B(0x30_00_08_14);

    private static readonly Brush GroundFill = B(0x28_FF_FF_FF);

    private static readonly Brush GroundLine = B(0x90_FF_FF_FF);

    private static readonly Brush GridLine = B(0x38_FF_FF_FF);
    /// <summary>

    /// The ground plane; the unit grid only in edit mode.

    /// </summary>

    private void DrawGround(DrawingContext dc)

    {
        Point P(float x, float y) => Cam.Project(new Vector3(x, y, 0));
        float hw = World.GroundHalfW;
        float hd = World.GroundHalfD;

        var poly = new[] { P(-hw, -hd), P(hw, -hd), P(hw, hd), P(-hw, hd) };
        dc.DrawGeometry(GroundFill, MakePen(GroundLine, 1.5), Geometry2D.Polygon(poly));
        if (!EditMode) return;

        var grid = MakePen(GridLine, 1);

        // Lines at each whole unit from the left edge, excluding both edges, which the outline
        // draws.
        for (float x = -hw + 1; x < hw; x++) dc.DrawLine(grid, P(x, -hd), P(x, hd));
        for (float y = -hd + 1; y < hd; y++) dc.DrawLine(grid, P(-hw, y), P(hw, y));
    }

    private static readonly Brush ShadowLayer = B(0x0D_000000);

    /// <summary>

    /// A soft ellipse in Simple mode; otherwise layered hulls of the corners projected

    /// along the light, widening with each corner's height. Fainter the higher it's lifted.

    /// </summary>

    private void DrawShadow(DrawingContext dc, Thing t, float half)

    {
        // No shadow is drawn for something off the ground or below it: there is no ground to fall
        // on.
        if (!World.OnGround(t.Pos) || t.Pos.Z < 0) return;

        float liftNow = MathF.Max(0, t.DrawPos.Z - half);

        // Opacity falls with height; for example a lift of 2 gives 1 / (1 + 1) = 0.5.
        double veil = 1 / (1 + liftNow * .5);

        var light = -LightTo;

        if (Settings.Shadow == ShadowMode.Simple)

        {
            // one ellipse on the ground where the centre's shadow falls

            var centre = t.DrawPos - light * (t.DrawPos.Z / light.Z);
            double radius = half * (1 + .2 * liftNow);
            dc.PushTransform(new System.Windows.Media.MatrixTransform(
                Cam.GroundMatrixAt(centre.X, centre.Y)));
            dc.PushOpacity(veil);
            dc.DrawEllipse(ShadowEllipse, null, new Point(centre.X, centre.Y), radius, radius);
            dc.Pop();
            dc.Pop();
            return;
        }

        float shrink = t is Block ? ShadowInset : 1;
        var m = System.Numerics.Matrix4x4.CreateFromQuaternion(t.Rot);
        var ax = new Vector3(m.M11, m.M12, m.M13) * (half * shrink);
        var ay = new Vector3(m.M21, m.M22, m.M23) * (half * shrink);
        var az = new Vector3(m.M31, m.M32, m.M33) * (half * shrink);

        for (int i = 0; i < 8; i++)

        {
            var c = t.DrawPos + ax * ((i & 1) != 0 ? 1 : -1) + ay * ((i & 2) != 0 ? 1 : -1) + az * ((i & 4) != 0 ? 1 : -1);
            // Corners below the ground are clamped to Z = 0, so they cast at their own spot with
            // no penumbra.
            float z = MathF.Max(0, c.Z);
            var g = c - light * (z / light.Z);
            shadowGround[i] = new Vector3(g.X, g.Y, z);
        }

        // constant veil over every layer (below), not one per layer

        dc.PushOpacity(veil);

        // Each layer expands every corner by its height times that layer's factor and

        // fills the hull of the result; the layers stack into a soft edge.

        for (int k = 0; k < ShadowLayers; k++)

        {
            // f runs from 0 to 0.35 over the 7 layers, so a corner 1 unit up spreads its shadow by
            // up to 0.35. The stacked translucent fills give a soft edge.
            float f = PenumbraPerHeight * k / (ShadowLayers - 1);
            int n = 0;

            foreach (var g in shadowGround)
            {
                float r = g.Z * f;

                // Zero-height corners add a single point, so n can be less than 64. Only the first
                // n entries of shadowPts are hulled.
                if (r < .0001f) { shadowPts[n++] = Cam.Project(new Vector3(g.X, g.Y, 0)); continue; }

                foreach (var d in Circle8) shadowPts[n++] = Cam.Project(new Vector3(g.X + d.X * r, g.Y + d.Y * r, 0));
            }

            dc.DrawGeometry(ShadowLayer, null, Geometry2D.Polygon(Geometry2D.ConvexHull(shadowPts, n)));
        }

        dc.Pop();
    }

    // ---- drawing --------------------------------------------------------

    private readonly PerspectiveCamera pcam = new();

    private readonly Model3DGroup lights = new();

    /// <summary>

    /// Opaque models, and translucent ones kept in painter order.

    /// </summary>

    private readonly Model3DGroup opaqueGroup = new(), clearGroup = new();

    /// <summary>

    /// One entry per drawn thing: each model is built once and thereafter only moved.

    /// </summary>

    private readonly Dictionary<Thing, Entry> models = new();

    private sealed class Entry { public Model3DGroup Model; public MatrixTransform3D Transform; public Model3D Content; public bool Clear; }

    /// <summary>

    /// A plain element that renders whatever <see cref="Draw"/> draws; used as the overlay.

    /// </summary>

    private sealed class Layer : FrameworkElement

    {
        public Action<System.Windows.Media.DrawingContext> Draw;

        protected override void OnRender(System.Windows.Media.DrawingContext dc) => Draw?.Invoke(dc);
    }

    private void AddLookMenus(ContextMenu m, Thing t)

    {
        m.Items.Add(new Separator());

        var colour = new MenuItem { Header = "カラー" };
        var none = new MenuItem { Header = "元の色", IsCheckable = true, IsChecked = t.Tint == null };
        none.Click += (_, _) => { t.Tint = null; ApplyLook(t); };
        colour.Items.Add(none);

        foreach (var (key, jp, value) in Tints.All)

        {
            // A swatch in the actual tint's colour, so the menu shows what each item does.

            var swatch = new System.Windows.Media.SolidColorBrush(Tints.Swatch(value));
            swatch.Freeze();

            var i = new MenuItem
            {
                Header = jp,
                IsCheckable = true,
                IsChecked = t.Tint == key,
                Icon = new Border { Width = PoleClearance, Height = PoleClearance, CornerRadius = new CornerRadius(3), Background = swatch }
            };
            i.Click += (_, _) => { t.Tint = key; ApplyLook(t); };
            colour.Items.Add(i);
        }

        m.Items.Add(colour);
    }

    private void ApplyLook(Thing t)

    {
        t.RefreshFace();
        // Only objects are saved; blocks live only for the session.
        if (t is WorkObject) SaveWorkspace();   // blocks aren't persisted at all
        Redraw();
    }

    private ContextMenu BlockMenu(Block b)

    {
        var m = new ContextMenu();
        m.Items.Add(Item("開く", () => Activate(b)));
        m.Items.Add(Item("プログラムから開く...", () => ShellOps.OpenWith(b.Path, OwnerHandle),
            enabled: !ShellOps.IsFolder(b.Path) && ShellOps.HasLocation(b.Path)));
        m.Items.Add(Item("場所をファイル一覧で開く", () => OpenLocation(b.Path, b), enabled: ShellOps.HasLocation(b.Path)));
        m.Items.Add(Item("エクスプローラーで場所を開く", () => ShellOps.ShowInExplorer(b.Path), enabled: ShellOps.HasLocation(b.Path)));
        m.Items.Add(Item("パスをコピー", () => ShellOps.CopyPath(b.Path), enabled: true));
        m.Items.Add(new Separator());
        AddLookMenus(m, b);   // blocks get the colour menu too

        m.Items.Add(new Separator());
        m.Items.Add(Item("このブロックを消す", () => RemoveBlock(b)));
        return m;
    }

    private ContextMenu ObjectMenu(WorkObject o)

    {
        var m = new ContextMenu();

        if (o.Ghost)
            m.Items.Add(Item("（透明オブジェクト：ふだんは見えず、ブロックだけが当たります）", () => { }, enabled: false));
        else if (o.Path != null)

        {
            var isFolder = ShellOps.IsFolder(o.Path);
            m.Items.Add(Item("開く", () => Activate(o)));

            var hasLoc = ShellOps.HasLocation(o.Path);

            if (!isFolder)
                m.Items.Add(Item("プログラムから開く...", () => ShellOps.OpenWith(o.Path, OwnerHandle), enabled: hasLoc));
            m.Items.Add(Item(isFolder ? "ファイル一覧で開く" : "場所をファイル一覧で開く", () => OpenObjectList(o), enabled: hasLoc));
            m.Items.Add(Item("エクスプローラーで場所を開く", () => ShellOps.ShowInExplorer(o.Path), enabled: hasLoc));
            m.Items.Add(Item("パスをコピー", () => ShellOps.CopyPath(o.Path)));
            m.Items.Add(new Separator());
            AddLookMenus(m, o);
            m.Items.Add(new Separator());
            m.Items.Add(Item("ラベルの変更...", () => EditLabel(o)));
            m.Items.Add(AssignMenu(o));
            m.Items.Add(Item("割り当ての解除", () => { o.Path = null; o.CustomLabel = null; o.RefreshFace(); SaveWorkspace(); Redraw(); }));
        }
        else

        {
            m.Items.Add(Item("（未割り当て：エディット中にファイル等を落とすと割り当てます）", () => { }, enabled: false));
            m.Items.Add(AssignMenu(o));
        }

        m.Items.Add(new Separator());

        // Size for every object; shape only for visible ones.

        var size = new MenuItem { Header = "サイズ" };

        foreach (var (value, label) in ObjectSizeNames.All)

        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = o.Size == value };
            item.Click += (_, _) => { o.Size = value; World.WakeAll(); SaveWorkspace(); Pulse(o); };
            size.Items.Add(item);
        }

        m.Items.Add(size);

        if (!o.Ghost)
        {
            var shape = new MenuItem { Header = "形" };

            foreach (var (value, label) in ObjectShapeNames.All)

            {
                var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = o.Shape == value };
                item.Click += (_, _) => { o.Shape = value; SaveWorkspace(); Pulse(o); };
                shape.Items.Add(item);
            }
            m.Items.Add(shape);
        }

        if (EditMode)
        {
            m.Items.Add(new Separator());
            m.Items.Add(Item("オブジェクトを削除", () => RemoveObject(o)));
        }

        return m;
    }

    /// <summary>

    /// Assigns a file or shortcut, a folder, or the PC to the object.

    /// </summary>

    private MenuItem AssignMenu(WorkObject o)

    {
        var mi = new MenuItem { Header = "割り当て" };

        mi.Items.Add(Item("ファイル・ショートカットを選ぶ...", () =>

        {
            // DereferenceLinks is off so that choosing a shortcut assigns the .lnk itself, not its
            // target.
            var dlg = new OpenFileDialog { Title = "割り当てるファイル・ショートカット", Filter = "すべてのファイル (*.*)|*.*", DereferenceLinks = false };

            // Offer the Start menu's Programs folders as places: shortcuts there are not
            // easy to reach through a plain browse.

            foreach (var f in new[] { Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu })

            {
                var programs = Path.Combine(Environment.GetFolderPath(f), "Programs");
                if (Directory.Exists(programs)) dlg.CustomPlaces.Add(new Microsoft.Win32.FileDialogCustomPlace(programs));
            }

            // Where to start looking: a folder object is browsed from inside itself; a
            // file/shortcut object opens in its current folder.
            if (o.Path != null && ShellOps.HasLocation(o.Path) && !ShellOps.IsPc(o.Path))
            {
                // A folder object is browsed from inside itself; a file from its parent. The start
                // folder is used only if it exists.
                var start = ShellOps.IsFolder(o.Path) ? o.Path : ShellOps.ParentOf(o.Path);
                if (Directory.Exists(start)) dlg.InitialDirectory = start;
            }

            if (dlg.ShowDialog(Window.GetWindow(this)) == true) { Assign(o, dlg.FileName); Redraw(); }
        }));
        mi.Items.Add(Item("フォルダーを選ぶ...", () =>
        {
            var dlg = new OpenFolderDialog { Title = "割り当てるフォルダー" };

            // A folder object is browsed from inside itself.

            if (o.Path != null && !ShellOps.IsPc(o.Path) && Directory.Exists(o.Path))
                dlg.InitialDirectory = o.Path;
            if (dlg.ShowDialog(Window.GetWindow(this)) == true) { Assign(o, dlg.FolderName); Redraw(); }
        }));
        mi.Items.Add(Item("PC", () => { Assign(o, "::PC"); Redraw(); }));
        return mi;
    }

    private ContextMenu EmptyMenu(Point p)

    {
        var m = new ContextMenu();
        var world = Cam.Unproject(p, 0);
        // Both items are disabled when the click is off the ground; AddObject would otherwise
        // clamp the object onto the edge.
        m.Items.Add(Item("ここにオブジェクトを置く", () => AddObject(null, world.X, world.Y), enabled: World.OnGround(world)));
        m.Items.Add(Item("ここに透明オブジェクトを置く", () => AddObject(null, world.X, world.Y, transparent: true), enabled: World.OnGround(world)));
        return m;
    }

    private void EditLabel(WorkObject o)

    {
        var auto = o.Path != null ? ShellOps.LabelName(o.Path) : "";

        var n = TextInputDialog.Ask(Window.GetWindow(this), "ラベルの変更", "表示するラベル（空にすると元の名前に戻ります）",
            o.CustomLabel ?? auto, false);

        if (n == null) return;
        n = n.Trim();
        // Clearing the label, or leaving it equal to the automatic name, stores null. The label
        // then keeps following the item's name.
        o.CustomLabel = n.Length == 0 || n == auto ? null : n;
        SaveWorkspace();
        Redraw();
    }

    // ---- render --------------------------------------------------------

    private readonly Random rng = new();

    private readonly List<Thing> drawList = new();

    private void Redraw()

    {
        UpdateScene();
        InvalidateVisual();
        overlay.InvalidateVisual();
    }

    /// <summary>

    /// The whole 3D part, as retained Model3D data.

    ///

    /// Each model is built once and only moved afterwards; what is recomputed per frame

    /// is the draw order, the transforms and the projected hulls.

    /// </summary>

    private void UpdateScene()

    {
        double w = ActualWidth, h = ActualHeight;

        if (w <= 0 || h <= 0) return;

        Cam.Update(w, h, Settings.GroundWidth, Settings.GroundDepth);
        Cam.ApplyTo(pcam);
        double now = clock.Elapsed.TotalSeconds;

        drawList.Clear();

        // ghost objects are invisible in normal mode; only block physics uses them

        foreach (var o in World.Objects)
            if (EditMode || !o.Ghost) drawList.Add(o);

        drawList.AddRange(World.Blocks);

        foreach (var t in drawList) { t.Lift = t is WorkObject o ? JumpLift(o, now) : 0; t.Depth = Cam.Depth(t.Pos); }
        // Sorted by camera depth. Later entries are nearer and are drawn and hit-tested on top.
        drawList.Sort((a, b) => a.Depth.CompareTo(b.Depth));

        var alive = new HashSet<Thing>(drawList);

        // The list is copied first because models is modified inside the loop.
        foreach (var t in models.Keys.Where(k => !alive.Contains(k)).ToList())
        {
            var e = models[t];
            (e.Clear ? clearGroup : opaqueGroup).Children.Remove(e.Model);
            models.Remove(t);
        }

        foreach (var t in drawList)
        {
            float half = t.Half * PulseScale(t, now);
            SyncModel(t, half);
            t.Hull = ProjectHull(t, half);
        }

        // Translucent things composite bottom-up, so their relative order has to be the painter order.

        if (clearGroup.Children.Count > 1)

        {
            var ordered = drawList.Where(t => models.TryGetValue(t, out var e) && e.Clear)
                .Select(t => models[t].Model).ToList();

            clearGroup.Children.Clear();

            foreach (var m in ordered) clearGroup.Children.Add(m);
        }

        if (ghostPt != null && ghostPaths != null)

        {
            // The preview floats at height 1.2 under the pointer.
            ghost.Pos = Cam.Unproject(ghostPt.Value, 1.2);
            ghost.Rot = System.Numerics.Quaternion.Identity;
            ghostTransform.Matrix = ModelMatrix(ghost, ghost.Half);

            // The drop preview is re-added last every frame, after the reordering above, so it
            // always blends over the other translucent models.
            if (!clearGroup.Children.Contains(ghostModel)) clearGroup.Children.Add(ghostModel);
            else { clearGroup.Children.Remove(ghostModel); clearGroup.Children.Add(ghostModel); }   // keep the ghost last, on top

        }
        else if (clearGroup.Children.Contains(ghostModel)) clearGroup.Children.Remove(ghostModel);
    }

    private void SyncModel(Thing t, float half)

    {
        // An unassigned object is drawn translucent; ghost objects always are.
        bool clear = t is WorkObject && t.Path == null;

        if (t is WorkObject { Ghost: true })
            clear = true;

        Model3D content;

        if (t is WorkObject { Ghost: true })
        {
            // Frozen, shared: constructed once for the whole process and never mutated again.
            content = ghostContent ??= Frozen(new GeometryModel3D(Meshes.SharpPerFace, FaceCache.GhostMaterial));
        }
        else

        {
            var mat = FaceCache.MaterialFor(t.Face, lit: true);

            // blocks always use the rounded shape
            content = t is WorkObject o
                ? ObjectModels.Get(o.Shape, mat)
                : ObjectModels.Get(ObjectShape.Rounded, mat);
        }

        if (!models.TryGetValue(t, out var e))
        {
            e = new Entry { Transform = new MatrixTransform3D() };
            e.Model = new Model3DGroup { Transform = e.Transform };
            e.Model.Children.Add(content);   // frozen already; the group just places it
            e.Content = content;
            e.Clear = clear;
            (clear ? clearGroup : opaqueGroup).Children.Add(e.Model);
            models[t] = e;
        }
        else

        {
            // Content is swapped only when a shape or face change produced a different model. This
            // compares references.
            if (e.Content != content)

            {
                e.Model.Children.Clear();
                e.Model.Children.Add(content);
                e.Content = content;
            }

            // When an object gains or loses a path it moves between the opaque and translucent
            // groups.
            if (e.Clear != clear)

            {
                (e.Clear ? clearGroup : opaqueGroup).Children.Remove(e.Model);
                (clear ? clearGroup : opaqueGroup).Children.Add(e.Model);
                e.Clear = clear;
            }
        }

        var m = ModelMatrix(t, half);

        // The transform is assigned only when it differs, so objects at rest trigger no change
        // notification and the 3D scene isn't re-sent.
        if (e.Transform.Matrix != m)
            e.Transform.Matrix = m;
    }

    /// <summary>

    /// Order is scale, then rotate, then translate, always from the pristine model, so

    /// float error doesn't compound from frame to frame.

    /// </summary>

    private static Matrix3D ModelMatrix(Thing t, float half)

    {
        var m = Matrix3D.Identity;
        // Meshes are unit-sized, so the scale is 2 × half, the full edge. Scaling comes before
        // rotation so the cube is scaled along its own axes.
        m.Scale(new Vector3D(half * 2, half * 2, half * 2));
        m.Rotate(new System.Windows.Media.Media3D.Quaternion(t.Rot.X, t.Rot.Y, t.Rot.Z, t.Rot.W));
        m.Translate(new Vector3D(t.DrawPos.X, t.DrawPos.Y, t.DrawPos.Z));
        return m;
    }

    /// <summary>The projected footprint only - no 3D drawing.</summary>

    private Point[] ProjectHull(Thing t, float half)

    {
        var m = System.Numerics.Matrix4x4.CreateFromQuaternion(t.Rot);
        var ax = new Vector3(m.M11, m.M12, m.M13) * half;
        var ay = new Vector3(m.M21, m.M22, m.M23) * half;
        var az = new Vector3(m.M31, m.M32, m.M33) * half;

        // Bit 0, 1 and 2 of i pick the sign along x, y and z, so i = 0…7 visits all eight corners
        // of the rotated cube once.
        for (int i = 0; i < 8; i++)
            corners[i] = Cam.Project(t.DrawPos + ax * ((i & 1) != 0 ? 1 : -1) + ay * ((i & 2) != 0 ? 1 : -1) + az * ((i & 4) != 0 ? 1 : -1));

        return Geometry2D.ConvexHull(corners, 8);
    }

    private readonly Point[] corners = new Point[8];

    private readonly Vector3[] shadowGround = new Vector3[8];

    private readonly Point[] shadowPts = new Point[8 * 8];   // 8 corners × 8 circle points, reused every render

    /// <summary>

    /// Peak 1 + 0.18 while pulsing, back to 1 when done.

    /// </summary>

    private static float PulseScale(Thing t, double now)

    {
        if (t is not WorkObject o || o.PulseUntil <= now) return 1;

        // n runs from 1 down to 0 over the 0.6 s pulse, so sin(nπ) rises from 0 to a peak of 1.18
        // at the midpoint, 0.3 s in, and falls back to 1.
        double n = (o.PulseUntil - now) / 0.6;
        return 1 + 0.18f * (float)Math.Sin(n * Math.PI);
    }

    private static SolidColorBrush B(uint argb)

    {
        // The uint is packed as AARRGGBB; the top byte is alpha.
        var b = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        b.Freeze();
        return b;
    }

    private static Pen MakePen(Brush b, double w) { var p = new Pen(b, w) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; p.Freeze(); return p; }

    private static Pen MakeDashedPen(Brush b, double w) { var p = new Pen(b, w) { LineJoin = PenLineJoin.Round, DashStyle = new DashStyle(new double[] { 3, 2 }, 0) }; p.Freeze(); return p; }

    private static readonly Vector3 LightTo = Vector3.Normalize(new Vector3(-.4f, -.55f, .75f));

    private static readonly Vector2[] Circle8 = Enumerable.Range(0, 8).Select(i => new Vector2(MathF.Cos(i * MathF.PI / 4), MathF.Sin(i * MathF.PI / 4))).ToArray();

    private const int ShadowLayers = 7;

    private const float PenumbraPerHeight = .35f;

    private const float ShadowInset = .86f;   // blocks' shadows are drawn slightly smaller than the block

    private static readonly RadialGradientBrush ShadowEllipse = MakeShadowEllipse();

    private static RadialGradientBrush MakeShadowEllipse()

    {
        var b = new RadialGradientBrush();

        for (int k = 0; k < ShadowLayers; k++)

        {
            var o = k / (double)(ShadowLayers - 1);
            // Alpha falls with the square of the radius, 80 at the centre to 0 at the rim. Halfway
            // out it is 80 × 0.75 = 60.
            byte a = (byte)(80 * (1 - o * o));  // peak opacity 80/255 at the centre, fading to the rim
            b.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(a, 0, 0, 0), o));
        }
        b.Freeze();
        return b;
    }

    private static readonly Pen LabelBorder = MakePen(B(0x50_FF_FF_FF), 1);

    private static readonly Pen LeaderPen = MakePen(B(0xC0_FF_FF_FF), 1.2);

    private static readonly Typeface LabelFace = new(new FontFamily("Yu Gothic UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    private void DrawOverlay(DrawingContext dc)

    {
        if (EditMode)
        {
            foreach (var t in drawList)
                // ghost outline (edit mode only; invisible otherwise)
                if (t is WorkObject { Ghost: true } && t.Hull != null)
                    dc.DrawGeometry(null, GhostPen, Geometry2D.Polygon(t.Hull));

            if (hover is WorkObject && hover.Hull != null)
                dc.DrawGeometry(null, HoverPen, Geometry2D.Polygon(hover.Hull));
        }

        if (ghostPt is { } gp && ghostPaths is { Length: > 1 })

        {
            var count = new FormattedText(ghostPaths.Length.ToString(), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, LabelFace, 13, LabelFg, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            var badge = gp + new System.Windows.Vector(18, -18);
            double r = Math.Max(11, count.Width / 2 + 6);
            dc.DrawEllipse(Accent, null, badge, r, 11);
            dc.DrawText(count, new Point(badge.X - count.Width / 2, badge.Y - count.Height / 2));
        }

        DrawLabels(dc);
        DrawFlags(dc);
    }

    // ---- labels ---------------------------------------------------------

    /// <summary>

    /// Block labels go in draw order; each is nudged up while it overlaps one already

    /// placed, icon labels included.

    /// </summary>
    private readonly List<Rect> placedLabels = new();

    private void DrawLabels(DrawingContext dc)

    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        placedLabels.Clear();

        // LabelRect is cleared first so that labels hidden this frame no longer catch clicks.
        foreach (var t in drawList)
            t.LabelRect = Rect.Empty;

        // Object labels are drawn below the icons, before any block label is placed.
        foreach (var t in drawList)
            if (t is WorkObject o) DrawIconLabel(dc, o, dpi);

        foreach (var t in drawList)
        {
            if (t is WorkObject) continue;

            bool show = Settings.Labels switch

            {
                LabelMode.Hover => t == hover || t == held,
                LabelMode.Always => true,
                _ => false
            };

            if (!show) continue;

            var ft = t.GetLabel(LabelFace, 12, LabelFg, dpi);

            if (ft == null) continue;

            var top = Cam.Project(t.DrawPos + new Vector3(0, 0, t.Half * 1.05f));
            double bw = ft.Width + 12, bh = ft.Height + 4;

            var r = new Rect(top.X + 10, top.Y - 24 - bh, bw, bh);

            // nudge up while it overlaps an already-placed label

            for (int n = 0; n < 6 && placedLabels.Any(p => p.IntersectsWith(r)); n++)
                r.Y -= bh + 3;

            placedLabels.Add(r);

            dc.DrawLine(LeaderPen, top, new Point(r.X + 6, r.Bottom));
            dc.DrawRoundedRectangle(LabelBg, LabelBorder, r, 5, 5);
            dc.DrawText(ft, new Point(r.X + 6, r.Y + 2));
            t.LabelRect = r;
        }
    }

    private static readonly Brush LabelBg = B(0xD8_26_2A_31);

    private static readonly Brush LabelFg = B(0xFF_FF_FF_FF);

    private static readonly Brush Accent = B(0xFF_4D_A3_FF);

    private static readonly Pen HoverPen = MakePen(Accent, 2.5);

    private static readonly Pen GhostPen = MakeDashedPen(B(0xC0_9C_D4_FF), 1.5);
}
