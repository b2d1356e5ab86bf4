using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using BlockWorkspaceLE.Shell;

namespace BlockWorkspaceLE.Engine
{
/// <summary>
/// The face images of blocks and objects, and their materials. A face is one square image
/// that Meshes.WrapUv wraps round the model: the ±Y faces take the centre square turned by
/// 45° (the cap), the other faces the strips round it. The item's icon stands upright on the
/// -Y face, the front, over a paper colour that covers the whole image. Images and materials
/// are frozen and cached, so the same inputs give the same reference: the view swaps a
/// model only when that reference changes.
/// </summary>
public static class FaceCache
{
    /// <summary>Edge of a face image in pixels.</summary>
    const int Size = 256;
    static readonly Color Paper = Color.FromRgb(0xF4, 0xF1, 0xEA);

    static readonly Dictionary<(string path, WrapMode wrap, string tint), ImageSource> faces = new();
    static readonly Dictionary<(ImageSource face, bool lit), Material> materials = new();
    static ImageSource blank;
    static Material ghost;

    /// <summary>
    /// The paper alone, see-through: the face of an object with nothing assigned, which the
    /// view draws among the translucent models.
    /// </summary>
    public static ImageSource BlankObject => blank ??= Render(null, WrapMode.Large, Color.FromArgb(0x99, Paper.R, Paper.G, Paper.B));

    /// <summary>A light, see-through plain material for ghost objects.</summary>
    public static Material GhostMaterial => ghost ??= Frozen(new DiffuseMaterial(Frozen(new SolidColorBrush(Color.FromArgb(0x50, 0x9C, 0xD4, 0xFF)))));

    public static ImageSource ForBlock(string path) => For(path, WrapMode.Large, null);

    public static ImageSource ForObject(string path) => path == null ? BlankObject : For(path, WrapMode.Large, null);

    /// <summary>The item's icon laid on the paper as wrap says, the paper in the tint's colour.</summary>
    public static ImageSource For(string path, WrapMode wrap, string tint)
    {
        if (faces.TryGetValue((path, wrap, tint), out var face)) return face;
        var paper = Paper;
        foreach (var (key, _, value) in Tints.All)
            if (key == tint) paper = Tints.Swatch(value);
        return faces[(path, wrap, tint)] = Render(ShellIcons.GetImage(path, Size), wrap, paper);
    }

    /// <summary>Lit: shaded by the scene's lights. Unlit: the image at full strength whatever the light.</summary>
    public static Material MaterialFor(ImageSource face, bool lit)
    {
        if (!materials.TryGetValue((face, lit), out var m))
            materials[(face, lit)] = m = Make(Brush(face, 1), lit);
        return m;
    }

    /// <summary>The image at the given opacity (the drop preview).</summary>
    public static Material Translucent(ImageSource source, double opacity, bool lit) => Make(Brush(source, opacity), lit);

    static Material Make(Brush brush, bool lit)
    {
        if (lit) return Frozen(new DiffuseMaterial(brush));
        // Black diffuse keeps the model solid; the emissive image adds its colours unshaded.
        var group = new MaterialGroup();
        group.Children.Add(new DiffuseMaterial(Brushes.Black));
        group.Children.Add(new EmissiveMaterial(brush));
        return Frozen(group);
    }

    /// <summary>
    /// Texture coordinates are taken as they are (0–1 over the image), not relative to each
    /// mesh's bounding box, so the cabinet's plates and the box's flaps sample the same places
    /// as the cube; the few beyond the edge wrap onto paper.
    /// </summary>
    static ImageBrush Brush(ImageSource image, double opacity) => Frozen(new ImageBrush(image)
    {
        ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 1, 1),
        TileMode = TileMode.Tile, Opacity = opacity,
    });

    static ImageSource Render(ImageSource icon, WrapMode wrap, Color paper)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Frozen(new SolidColorBrush(paper)), null, new Rect(0, 0, Size, Size));
            if (icon != null)
            {
                // Turned by -45° the cap is the upright centre square (±0.25 of the image) and
                // the side panels the strips round it, out to ±0.5.
                dc.PushTransform(new RotateTransform(-45, Size / 2.0, Size / 2.0));
                switch (wrap)
                {
                    case WrapMode.Small:
                        Icon(dc, icon, 0, 0, .22);
                        break;
                    case WrapMode.Pattern:
                        for (int i = -2; i < 2; i++)
                            for (int j = -2; j < 2; j++)
                                Icon(dc, icon, (i + .5) * .25, (j + .5) * .25, .18);
                        break;
                    case WrapMode.Faces:
                        Icon(dc, icon, 0, 0, .42);
                        foreach (var (x, y) in new[] { (.375, 0.0), (-.375, 0.0), (0.0, .375), (0.0, -.375) })
                            Icon(dc, icon, x, y, .2);
                        break;
                    default:
                        Icon(dc, icon, 0, 0, .42);
                        break;
                }
                dc.Pop();
            }
        }
        var bitmap = new RenderTargetBitmap(Size, Size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return Frozen(bitmap);
    }

    /// <summary>The icon centred at (x, y) from the image's centre, size across; all in image widths.</summary>
    static void Icon(DrawingContext dc, ImageSource icon, double x, double y, double size) =>
        dc.DrawImage(icon, new Rect((.5 + x - size / 2) * Size, (.5 + y - size / 2) * Size, size * Size, size * Size));

    static T Frozen<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }
}
}
