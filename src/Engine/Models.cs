using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using BlockWorkspaceLE.Shell;
using Quaternion = System.Numerics.Quaternion;

namespace BlockWorkspaceLE.Engine
{
public static class Meshes
{
    const double Radius = 0.12; const int Segments = 6;
    static MeshGeometry3D perFace, wrapMesh, sharpPerFace;

    /// <summary>
    /// These meshes are built lazily and then frozen, so all models share one instance of each.
    /// This lazy initialisation is not thread-safe, so it relies on being used from the UI thread.
    /// </summary>
    public static MeshGeometry3D PerFace => perFace ??= Build(false, Radius, Segments);
    public static MeshGeometry3D SharpPerFace => sharpPerFace ??= Build(false, 0, 1);
    public static MeshGeometry3D Wrap => wrapMesh ??= Build(true, Radius, Segments);


    static readonly (Vector3D N, Vector3D U, Vector3D V)[] Faces =
    {
        (new(0, 0, 1), new(1, 0, 0), new(0, 1, 0)), (new(0, 0, -1), new(1, 0, 0), new(0, -1, 0)),
        (new(0, -1, 0), new(1, 0, 0), new(0, 0, 1)), (new(0, 1, 0), new(-1, 0, 0), new(0, 0, 1)),
        (new(1, 0, 0), new(0, 1, 0), new(0, 0, 1)), (new(-1, 0, 0), new(0, -1, 0), new(0, 0, 1)),
    };

    static MeshGeometry3D Build(bool wrap, double radius, int segments)
    {
        // With Radius 0.12 the inner box spans ±0.38, and every vertex ends 0.12 beyond it. The
        // flat faces still sit at ±0.5.
        var inset = 0.5 - radius;
        var geo = new MeshGeometry3D();
        var pos = new Point3DCollection(); var nor = new Vector3DCollection();
        var tex = new PointCollection(); var idx = new Int32Collection();
        foreach (var (n, u, v) in Faces)
        {
            // Each face gets its own vertices, so the normals and UVs of one face never blend into
            // the next face at shared edges.
            int baseIndex = pos.Count;
            for (int i = 0; i <= segments; i++)
            {
                for (int j = 0; j <= segments; j++)
                {
                    // s and t run from -1 to 1 across the face. With 6 segments each face is a 7x7
                    // vertex grid.
                    double s = j / (double)segments * 2 - 1, t = i / (double)segments * 2 - 1;
                    var on = n * 0.5 + u * (s * 0.5) + v * (t * 0.5);
                    var q = new Vector3D(Math.Clamp(on.X, -inset, inset), Math.Clamp(on.Y, -inset, inset),
                        Math.Clamp(on.Z, -inset, inset));
                    // The surface point is pulled back into the inner box shrunk by radius, then
                    // pushed out along the direction to the unclamped point. Near edges this gives
                    // a rounded corner; on a face's flat middle, outward is just n * radius.
                    var outward = on - q;
                    // When radius is 0 the clamp does nothing and outward has zero length. The
                    // face normal is used instead, which keeps SharpPerFace from dividing by zero.
                    var normal = outward.LengthSquared > 1e-12 ? outward / outward.Length : n;
                    var point = q + normal * radius;
                    pos.Add((Point3D)point); nor.Add(normal);
                    tex.Add(wrap ? WrapUv(point, normal) : new Point((s + 1) / 2, 1 - (t + 1) / 2));
                }
            }
            int per = segments + 1;
            for (int i = 0; i < segments; i++)
            {
                for (int j = 0; j < segments; j++)
                {
                    int a = baseIndex + i * per + j, b = a + 1, c = a + per, d = c + 1;
                    // The winding order a, b, c then b, d, c follows u by v. That matches n for
                    // every Faces entry, so all faces render front-side outward.
                    idx.Add(a); idx.Add(b); idx.Add(c);
                    idx.Add(b); idx.Add(d); idx.Add(c);
                }
            }
        }
        geo.Positions = pos; geo.Normals = nor; geo.TextureCoordinates = tex; geo.TriangleIndices = idx;
        geo.Freeze();
        return geo;
    }

    internal static System.Windows.Point WrapUv(Vector3D p, Vector3D n)
    {
        // Position on the projected face.
        double px = Math.Clamp(p.X / 0.5, -1, 1), py = Math.Clamp(p.Z / 0.5, -1, 1),
               pz = Math.Clamp(p.Y / 0.5, -1, 1);
        // Axes are relabelled so the mapping's "up" is world Y: nx and px read world X, ny and py
        // read world Z, and nz and pz read world Y. The cap is therefore the pair of faces with
        // normals along world Y.
        double nx = n.X, ny = n.Z, nz = n.Y, ax = Math.Abs(nx), ay = Math.Abs(ny), az = Math.Abs(nz);
        double uu, vv;
        if (az >= ax && az >= ay)
        {   // cap
            if (nz < 0) { uu = 0.5 + px * 0.25; vv = 0.5 + py * 0.25; }
            else        { uu = 0.5 - px * 0.25; vv = 0.5 + py * 0.25; }
        }
        else if (ax >= ay)
        {   // X+/X- panel
            if (nx > 0) { uu = 0.875 + pz * 0.125; vv = 0.5 + py * 0.25; }
            else        { uu = 0.125 - pz * 0.125; vv = 0.5 + py * 0.25; }
        }
        else
        {   // Y+/Y- panel
            if (ny > 0) { uu = 0.5 + px * 0.25; vv = 0.875 + pz * 0.125; }
            else        { uu = 0.5 + px * 0.25; vv = 0.125 - pz * 0.125; }
        }
        // Rotated 45° about the texture centre.
        double du = uu - 0.5, dv = vv - 0.5;
        const double c = 0.70710678;
        // Rotating by 45° with c = cos 45° maps the cap centre (0.5, 0.5) to itself. A panel
        // centre such as (0.875, 0.5) moves to about (0.765, 0.765), so the panels land on the
        // diagonals of the image.
        double nu = 0.5 + du * c - dv * c, nv = 0.5 + du * c + dv * c;
        // V is flipped because image rows run downward while vv grows upward.
        return new System.Windows.Point(nu, 1 - nv);
    }
}

public static class ObjectModels
{
    /// <summary>Flap hinge height above the centre plane.</summary>
    const double Rim = 0.36;
    /// <summary>Flap edge length.</summary>
    const double FlapLength = 0.47;
    /// <summary>Flap opening angle in degrees.</summary>
    const double FlapAngle = 16;
    /// <summary>Short-side flap height.</summary>
    const double ShortFlap = 0.28;
    /// <summary>Short-side flap opening angle in degrees.</summary>
    const double ShortFlapAngle = 4;
    /// <summary>Half the short-side flap edge from the mid-line.</summary>
    const double ShortFlapHalfWidth = 0.42;
    /// <summary>Band height of the rim strips.</summary>
    const double RimBand = 0.022;
    /// <summary>Topmost drawer area top.</summary>
    const double DrawerArea = 0.35;
    /// <summary>Gap between adjacent drawer areas.</summary>
    const double DrawerGap = 0.03;
    /// <summary>Backing protrusion beyond the drawer plate.</summary>
    const double PlateOut = 0.012;
    /// <summary>Plate corner radius.</summary>
    const double PlateCorner = 0.045;

    static readonly Dictionary<(ObjectShape, Material), Model3D> built = new();
    public static Model3D Get(ObjectShape shape, Material wrap)
    {
        // The cache is keyed by shape and material reference, so each distinct Material instance
        // builds and keeps its own group. The cache is never evicted.
        if (built.TryGetValue((shape, wrap), out var cached)) return cached;
        Model3D result = shape switch
        {
            ObjectShape.Cabinet => new Model3DGroup
            {
                Children =
                {
                        new GeometryModel3D(Meshes.Wrap, wrap),
                        new GeometryModel3D(CabinetPlates, wrap),
                        new GeometryModel3D(CabinetGrooves, Groove),
                        new GeometryModel3D(CabinetEdges, Steel),
                }
            },
            ObjectShape.Rounded => new GeometryModel3D(Meshes.Wrap, wrap),
            // Cardboard box: wrapped walls, base and flaps (back = interior),
            // then the kraft end flaps and rim bands.
            _ => new Model3DGroup
            {
                Children =
                {
                        new GeometryModel3D(CardboardSkin, wrap) { BackMaterial = Interior },
                        new GeometryModel3D(CardboardKraft, Kraft) { BackMaterial = Kraft },
                }
            },
        };
        // A lone GeometryModel3D is wrapped in a group so every result is a frozen Model3DGroup.
        var group = result as Model3DGroup ?? new Model3DGroup { Children = { result } };
        group.Freeze();
        return built[(shape, wrap)] = group;
    }

    // --- Cardboard: four walls, base and two flaps on one wrapped mesh ------

    static MeshGeometry3D cardboardSkin;
    /// <summary>Four walls, the base and two tilted flaps, all carrying the
    /// wrapped card image (back = interior).</summary>
    static MeshGeometry3D CardboardSkin => cardboardSkin ??= BuildCardboardSkin();

    static MeshGeometry3D BuildCardboardSkin()
    {
        var b = new MeshBuilder();
        double h = 0.86; // wall height from the bottom to the flap hinge
        // Each wall spans 1 unit along the box and h = 0.86 upward. That takes it from -0.5 to
        // 0.36, which equals Rim, where the flaps hinge.
        b.Wrapped(P(-0.5, -0.5, -0.5), V(1, 0, 0), V(0, 0, h));
        b.Wrapped(P(0.5, 0.5, -0.5), V(-1, 0, 0), V(0, 0, h));
        b.Wrapped(P(0.5, -0.5, -0.5), V(0, 1, 0), V(0, 0, h));
        b.Wrapped(P(-0.5, 0.5, -0.5), V(0, -1, 0), V(0, 0, h));
        // The base's du by dv cross product points along -Z, so its front faces downward. The
        // BackMaterial then shows as the interior floor.
        b.Wrapped(P(-0.5, 0.5, -0.5), V(1, 0, 0), V(0, -1, 0)); // base
        // Two opposite flaps hinged at the rim, opened by FlapAngle; their UVs
        // are mapped as if seen from above.
        double ca = Math.Cos(FlapAngle * Math.PI / 180);
        double sa = Math.Sin(FlapAngle * Math.PI / 180);
        // The flap UVs use the +Z axis as the mapping normal, so the flaps sample the top cap of
        // the wrap image instead of the image of their tilted plane.
        b.Wrapped(P(-0.5, -0.5, Rim), V(ca * FlapLength, 0, sa * FlapLength), V(0, 1, 0),
            V(0, 0, 1));
        b.Wrapped(P(0.5, 0.5, Rim), V(-ca * FlapLength, 0, sa * FlapLength), V(0, -1, 0),
            V(0, 0, 1));
        return b.Done();
    }

    static MeshGeometry3D cardboardKraft;
    /// <summary>The cardboard box's short end flaps and the rim bands, in kraft.</summary>
    static MeshGeometry3D CardboardKraft => cardboardKraft ??= BuildCardboardKraft();

    static MeshGeometry3D BuildCardboardKraft()
    {
        var b = new MeshBuilder();
        // Both short flaps rise outward from the end walls by ShortFlapAngle.
        double reach = ShortFlap * Math.Cos(ShortFlapAngle * Math.PI / 180);
        double rise = ShortFlap * Math.Sin(ShortFlapAngle * Math.PI / 180);
        double flap = 0.356; // short flap hinge height
        // Back end at y=-0.5.
        b.Plain(P(-ShortFlapHalfWidth, -0.5, flap), V(0.84, 0, 0), V(0, reach, rise));
        // Front end at y=+0.5.
        b.Plain(P(ShortFlapHalfWidth, 0.5, flap), V(-0.84, 0, 0), V(0, -reach, rise));
        // Rim bands along the four top edges.
        b.Plain(P(-0.5, -0.5, Rim), V(1, 0, 0), V(0, RimBand, 0));
        b.Plain(P(0.5, 0.5, Rim), V(-1, 0, 0), V(0, -RimBand, 0));
        b.Plain(P(0.5, -0.5, Rim), V(0, 1, 0), V(-RimBand, 0, 0));
        b.Plain(P(-0.5, 0.5, Rim), V(0, -1, 0), V(RimBand, 0, 0));
        return b.Done();
    }

    // --- Cabinet: three drawer plates on the wrapped cube --------

    static MeshGeometry3D cabinetPlates, cabinetGrooves, cabinetEdges;
    /// <summary>Three drawer fronts with rounded corners and the wrapped image,
    /// a dark backing and finger groove per drawer, a keyhole on the top one,
    /// and steel side walls around each plate.</summary>
    static MeshGeometry3D CabinetPlates => cabinetPlates ??= BuildCabinet(out cabinetGrooves, out cabinetEdges);
    /// <summary>
    /// Reading CabinetPlates first forces BuildCabinet to run, because that call fills the grooves
    /// and edges fields through its out parameters.
    /// </summary>
    static MeshGeometry3D CabinetGrooves { get { _ = CabinetPlates; return cabinetGrooves; } }
    /// <summary>
    /// Same dependency as CabinetGrooves: the edges field is only set as a side effect of building
    /// the plates.
    /// </summary>
    static MeshGeometry3D CabinetEdges { get { _ = CabinetPlates; return cabinetEdges; } }

    static MeshGeometry3D BuildCabinet(out MeshGeometry3D grooves, out MeshGeometry3D edges)
    {
        var plateMesh = new MeshBuilder();
        var grooveMesh = new MeshBuilder();
        var edgeMesh = new MeshBuilder();
        // drawerHeight is the height of one drawer. Three drawers plus two DrawerGap gaps total
        // 0.64 + 0.06 = 0.70, which fills DrawerArea 0.35 down to -0.35. The plates span the same
        // ±0.35 across, and their front is the plane y = front.
        double left = -DrawerArea, right = DrawerArea, width = right - left, drawerHeight = 0.2133333333333333,
               o = PlateOut, front = -0.512;
        for (int i = 0; i < 3; i++)
        {
            // Drawer i runs from top down to bottom. For example, i = 1 gives top = 0.35 - 0.2433 ≈
            // 0.107 and bottom ≈ -0.107.
            double top = DrawerArea - (i * (drawerHeight + DrawerGap)), bottom = top - drawerHeight;
            // Dark backing, slightly larger than the plate.
            grooveMesh.RoundRect(left - o, right + o, bottom - o, top + o, PlateCorner + o, -0.5005, false);
            // Plate: wrapped front face, its side wall reaching back to the box.
            var outline = plateMesh.RoundRect(left, right, bottom, top, PlateCorner, front, true);
            edgeMesh.Side(outline, -0.5, front);
            double waistZ = top - (drawerHeight * 0.3), half = width * 0.16, gh = 0.017;
            // The finger groove is offset 0.0008 further out than the plate and placed 30% of the
            // drawer height below its top. Its half-width is 16% of the plate width.
            grooveMesh.RoundRect(-half, half, waistZ - gh, waistZ + gh, gh, front - 0.0008, false);
            if (i == 0) grooveMesh.Disc(P(right - 0.07, front - 0.0008, top - 0.055), 0.018, 12); // keyhole
        }
        grooves = grooveMesh.Done(); edges = edgeMesh.Done();
        return plateMesh.Done();
    }

    static Vector3D V(double x, double y, double z) => new(x, y, z);
    static Point3D P(double x, double y, double z) => new(x, y, z);

    sealed class MeshBuilder
    {
        readonly Point3DCollection pos = new();
        readonly Vector3DCollection nor = new();
        readonly PointCollection tex = new();
        readonly Int32Collection idx = new();

        /// <summary>One planar quad (two triangles), UV from the wrap mapping.</summary>
        public void Wrapped(Point3D o, Vector3D du, Vector3D dv,
            Vector3D? uvNormal = null, Point3D? uvOrigin = null)
        {
            var n = Vector3D.CrossProduct(du, dv); n.Normalize();
            var un = uvNormal ?? n;                        // mapping axis override
            Point3D uo = uvOrigin ?? o;
            // The UV is taken at the point shifted by uvOrigin - o, so a quad can borrow the
            // mapping of a different location.
            Quad(o, du, dv, n, point => Meshes.WrapUv((Vector3D)(uo + (point - o)), un));
        }

        /// <summary>Quad with a constant texture coordinate.</summary>
        public void Plain(Point3D o, Vector3D du, Vector3D dv)
        {
            var n = Vector3D.CrossProduct(du, dv); n.Normalize();
            // The constant UV (0, 0) means these quads rely on solid materials and ignore any
            // texture.
            Quad(o, du, dv, n, _ => new System.Windows.Point(0, 0));
        }

        void Quad(Point3D o, Vector3D du, Vector3D dv, Vector3D n,
            Func<Point3D, System.Windows.Point> uv)
        {
            int i0 = pos.Count;
            foreach (var p in new[] { o, o + du, o + du + dv, o + dv })
            { pos.Add(p); nor.Add(n); tex.Add(uv(p)); }
            idx.Add(i0); idx.Add(i0 + 1); idx.Add(i0 + 2);
            idx.Add(i0); idx.Add(i0 + 2); idx.Add(i0 + 3);
        }

        /// <summary>Flat rectangle on the plane y, x0..x1 by z0..z1, with corners
        /// rounded by <paramref name="r"/> and facing -Y; when
        /// <paramref name="wrapped"/>, UVs come from the wrap mapping of the
        /// front face. Returns the outline.</summary>
        public List<Point3D> RoundRect(double x0, double x1, double z0, double z1, double r, double y,
            bool wrapped, int arc = 6)
        {
            System.Windows.Point UvOf(Point3D p) => wrapped
                ? Meshes.WrapUv(V(p.X, -0.5, p.Z), V(0, -1, 0))
                : new System.Windows.Point(0, 0);

            // The corner radius is capped at half the shorter side so that opposite arcs never
            // cross.
            r = Math.Min(r, Math.Min(x1 - x0, z1 - z0) / 2);
            var outline = new List<Point3D>();
            // Each corner sweeps 90° starting at its listed angle. Together the four corners trace
            // the outline in one direction, and the fan triangles and Side both depend on that
            // order.
            var corners = new[]
            {
                (x1 - r, z0 + r, -90.0), (x1 - r, z1 - r, 0.0), (x0 + r, z1 - r, 90.0), (x0 + r, z0 + r, 180.0),
            };
            foreach (var (cx, cz, start) in corners)
            {
                for (int i = 0; i <= arc; i++)
                {
                    double angle = (start + 90.0 * i / arc) * Math.PI / 180;
                    outline.Add(P(cx + (r * Math.Cos(angle)), y, cz + (r * Math.Sin(angle))));
                }
            }
            var centre = P((x0 + x1) / 2, y, (z0 + z1) / 2);
            int i0 = pos.Count;
            pos.Add(centre); nor.Add(V(0, -1, 0)); tex.Add(UvOf(centre));
            foreach (var p in outline)
            { pos.Add(p); nor.Add(V(0, -1, 0)); tex.Add(UvOf(p)); }
            // This is a fan from the centre. It closes with modulo, so the last outline point
            // joins the first.
            for (int i = 0; i < outline.Count; i++)
            { idx.Add(i0); idx.Add(i0 + 1 + i); idx.Add(i0 + 1 + ((i + 1) % outline.Count)); }
            return outline;
        }

        /// <summary>Side wall: the outline extruded along y from
        /// <paramref name="yBack"/> to <paramref name="yFront"/>, with normals
        /// horizontal across the outline.</summary>
        public void Side(List<Point3D> outline, double yBack, double yFront)
        {
            int n = outline.Count;
            int baseIdx = pos.Count;
            for (int i = 0; i < n; i++)
            {
                // The normal at each point comes from the chord between its two neighbours,
                // rotated in the xz plane. This smooths the shading around the arcs.
                var prev = outline[(i - 1 + n) % n];
                var dir = outline[(i + 1) % n] - prev;
                var nrm = V(dir.Z, 0, -dir.X);
                // Duplicate neighbouring points give a zero-length chord, and such a normal is
                // left unnormalised instead of producing NaN.
                if (nrm.LengthSquared > 1e-12) nrm.Normalize();
                var p = outline[i];
                pos.Add(P(p.X, yBack, p.Z)); nor.Add(nrm);
                tex.Add(new System.Windows.Point(0, 0));
                pos.Add(P(p.X, yFront, p.Z)); nor.Add(nrm);
                tex.Add(new System.Windows.Point(0, 0));
            }
            for (int i = 0; i < n; i++)
            {
                int a = baseIdx + (i * 2), b = baseIdx + (((i + 1) % n) * 2);
                idx.Add(a); idx.Add(b); idx.Add(b + 1);
                idx.Add(a); idx.Add(b + 1); idx.Add(a + 1);
            }
        }

        public void Disc(Point3D c, double r, int n)
        {
            int i0 = pos.Count;
            pos.Add(c); nor.Add(V(0, -1, 0)); tex.Add(new System.Windows.Point(0, 0));
            for (int i = 0; i < n; i++)
            {
                double angle = i * 2 * Math.PI / n;
                pos.Add(P(c.X + (r * Math.Cos(angle)), c.Y, c.Z + (r * Math.Sin(angle))));
                nor.Add(V(0, -1, 0)); tex.Add(new System.Windows.Point(0, 0));
            }
            for (int i = 0; i < n; i++) { idx.Add(i0); idx.Add(i0 + 1 + i); idx.Add(i0 + 1 + ((i + 1) % n)); }
        }

        public MeshGeometry3D Done()
        {
            var geo = new MeshGeometry3D
            {
                Positions = pos, Normals = nor, TextureCoordinates = tex, TriangleIndices = idx
            };
            geo.Freeze();
            return geo;
        }
    }

    static Material Solid(System.Windows.Media.Color c)
    {
        var m = new DiffuseMaterial(new SolidColorBrush(c)); m.Freeze(); return m;
    }

    static Material Metal(System.Windows.Media.Color c)
    {
        var m = new MaterialGroup();
        m.Children.Add(new DiffuseMaterial(new SolidColorBrush(c)));
        m.Children.Add(new SpecularMaterial(new SolidColorBrush(System.Windows.Media.Color.FromArgb(144, 255, 255, 255)), 30));
        m.Freeze(); return m;
    }

    // Interior and kraft are plain diffuse, no sheen.
    static readonly Material Interior = Solid(System.Windows.Media.Color.FromRgb(110, 77, 46));
    static readonly Material Kraft = Solid(System.Windows.Media.Color.FromRgb(196, 150, 92));
    static readonly Material Groove = Solid(System.Windows.Media.Color.FromRgb(42, 46, 51));
    /// <summary>Chrome steel edging.</summary>
    static readonly Material Steel = Metal(System.Windows.Media.Color.FromRgb(210, 214, 220));
}

public abstract class Thing
{
    public Vector3 Pos;
    public Quaternion Rot = Quaternion.Identity;
    public float Half;
    public string Path;
    public ImageSource Face;
    public Rect LabelRect = Rect.Empty;
    public float Lift; // transient height above the floor
    public WrapMode Wrap;
    public string Tint;
    public Point[] Hull;
    public double Depth; // cached pseudo-depth

    public abstract string LabelText { get; }

    public void RefreshFace()
    {
        Face = Path == null ? FaceCache.BlankObject : FaceCache.For(Path, Wrap, Tint);
    }

    /// <summary>Position including the transient lift.</summary>
    public Vector3 DrawPos => new(Pos.X, Pos.Y, Pos.Z + Lift);

    string labelCacheKey;
    FormattedText labelCache;

    /// <summary>Cached so layout runs only when text, typeface, size, scale or brush change.</summary>
    public FormattedText GetLabel(Typeface face, double size, System.Windows.Media.Brush brush, double pixelsPerDip)
    {
        string text = LabelText;
        if (string.IsNullOrEmpty(text)) return null;
        // The typeface and the brush are keyed by their hash codes.
        string key = text + "|" + face.GetHashCode() + "|" + size + "|" + pixelsPerDip + "|" + brush.GetHashCode();
        if (key != labelCacheKey)
        {
            // Labels longer than 28 characters keep 27 characters plus an ellipsis, which makes
            // them 28 long.
            string shown = text.Length > 28 ? text[..27] + "…" : text;
            labelCache = new FormattedText(shown, CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                face, size, brush, pixelsPerDip);
            labelCacheKey = key;
        }
        return labelCache;
    }
}

public sealed class Block : Thing
{
    public const float BlockHalf = 0.25f; public const float Radius = 0.26f;

    public Vector3 Vel, AngVel;
    public bool Held, Thrown, Asleep, Supported;
    public float SleepTimer;
    public Vector3 Home;

    public Block() { Half = BlockHalf; }

    public override string LabelText => ShellOps.LabelName(Path);

    public void Wake() { Asleep = false; SleepTimer = 0; }

    public float LowestOffset()
    {
        var m = Matrix4x4.CreateFromQuaternion(Rot);
        // This is the half-height of the rotated cube along world Z: Half times the sum of the
        // absolute Z components of the three rotated axes. At identity it is Half; tilted 45°
        // about one axis it is Half·√2 ≈ 0.354.
        return Half * (MathF.Abs(m.M13) + MathF.Abs(m.M23) + MathF.Abs(m.M33));
    }
}

public sealed class WorkObject : Thing
{
    public const float ObjectHalf = 0.25f, GhostHalf = 0.25f;
    private float angle;
    private ObjectSize size = ObjectSize.Medium;

    public string Id;
    public bool Ghost { get; }
    public string CustomLabel;
    public bool ShowUnassignedLabel;
    public ObjectShape Shape = ObjectShape.Rounded;
    public double PulseUntil;
    public double JumpStart = -10;
    public Rect? ListBounds;

    public WorkObject(bool ghost = false) { Ghost = ghost; Half = ghost ? GhostHalf : ObjectHalf; }

    /// <summary>Presets small / medium / large; re-seats the object on change.</summary>
    public ObjectSize Size
    {
        get => size;
        // Setting the size calls PlaceAt, which resets Z to the new Half so the object rests on
        // the floor. X and Y are kept.
        set { size = value; Half = HalfOf(value); PlaceAt(Pos.X, Pos.Y); }
    }

    public float Angle
    {
        get => angle;
        // The angle is normalised into [0, 360): for example, -90 becomes 270. Rot is rebuilt as a
        // pure rotation about Z, which drops any other tilt.
        set { angle = ((value % 360) + 360) % 360; Rot = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, angle * MathF.PI / 180f); }
    }

    public static float HalfOf(ObjectSize s) => s switch
    {
        ObjectSize.Small => 0.175f, ObjectSize.Large => 0.375f, _ => ObjectHalf,
    };

    /// <summary>
    /// A CustomLabel takes priority over the path. Ghosts never show a label.
    /// </summary>
    public override string LabelText => Ghost ? null : CustomLabel ?? (Path == null ? (ShowUnassignedLabel ? "（未割り当て）" : null) : ShellOps.LabelName(Path));

    /// <summary>
    /// Z = Half puts the object's centre one half-extent above the floor plane.
    /// </summary>
    public void PlaceAt(float x, float y) => Pos = new Vector3(x, y, Half);
}
}
