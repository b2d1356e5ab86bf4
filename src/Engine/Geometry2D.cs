using System;
using System.Windows;
using System.Windows.Media;

namespace BlockWorkspaceLE.Engine
{
/// <summary>Outlines on the view: convex hulls of projected points, hit tests and fills.</summary>
public static class Geometry2D
{
    /// <summary>
    /// The convex hull of the first count points, in order round the outline (monotone chain).
    /// A new array, since callers keep it while reusing their input.
    /// </summary>
    public static Point[] ConvexHull(Point[] points, int count)
    {
        var sorted = new Point[count];
        Array.Copy(points, sorted, count);
        Array.Sort(sorted, (a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
        if (count < 3) return sorted;

        var hull = new Point[count * 2];
        int k = 0;
        // Lower chain left to right, then upper chain right to left; each drops the points that
        // would make a clockwise turn.
        for (int i = 0; i < count; i++)
        {
            while (k >= 2 && Cross(hull[k - 2], hull[k - 1], sorted[i]) <= 0) k--;
            hull[k++] = sorted[i];
        }
        for (int i = count - 2, lower = k + 1; i >= 0; i--)
        {
            while (k >= lower && Cross(hull[k - 2], hull[k - 1], sorted[i]) <= 0) k--;
            hull[k++] = sorted[i];
        }
        // The last point repeats the first.
        Array.Resize(ref hull, Math.Max(1, k - 1));
        return hull;
    }

    /// <summary>Whether p is inside the hull; false for a null or degenerate hull.</summary>
    public static bool Contains(Point[] hull, Point p)
    {
        if (hull == null || hull.Length < 3) return false;
        for (int i = 0; i < hull.Length; i++)
            if (Cross(hull[i], hull[(i + 1) % hull.Length], p) < 0) return false;
        return true;
    }

    /// <summary>A closed, filled, frozen geometry through the points.</summary>
    public static Geometry Polygon(Point[] points)
    {
        var g = new StreamGeometry();
        if (points.Length > 0)
            using (var c = g.Open())
            {
                c.BeginFigure(points[0], isFilled: true, isClosed: true);
                c.PolyLineTo(points[1..], isStroked: true, isSmoothJoin: true);
            }
        g.Freeze();
        return g;
    }

    /// <summary>Positive when o → a → b turns one way, negative the other, 0 when in line.</summary>
    static double Cross(Point o, Point a, Point b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
}
}
