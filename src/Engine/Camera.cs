using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Vector3 = System.Numerics.Vector3;

namespace BlockWorkspaceLE.Engine
{
/// <summary>
/// The view's perspective camera. World: Z up, the ground is the plane Z = 0. At yaw 0 the
/// camera stands on the -Y side looking towards +Y, with +X to the right. Project and Unproject
/// use the same projection as WPF's PerspectiveCamera (horizontal field of view, the viewport's
/// aspect), so the overlay lands exactly on the models.
/// </summary>
public sealed class Camera
{
    /// <summary>Degrees: yaw turns about Z, pitch looks down (0 level, 90 straight down).</summary>
    public double Yaw, Pitch = 55;
    /// <summary>1 frames the ground; larger comes closer.</summary>
    public double Zoom = 1;
    /// <summary>The point looked at.</summary>
    public double PanX, PanY, PanUp;
    /// <summary>Horizontal field of view in degrees, as PerspectiveCamera.FieldOfView.</summary>
    public double Fov = 35;

    /// <summary>Share of the view the ground fills at Zoom 1, so its outline stays in sight.</summary>
    const double Frame = 0.9;

    double width = 1, height = 1;
    Point3D position;
    Vector3D forward, right, up;
    /// <summary>DIPs per unit of (offset / depth): half the width over tan(Fov / 2).</summary>
    double focal;

    public Camera() => Update(1, 1, 1, 1);

    /// <summary>Takes the view size in DIPs and the ground size, and rebuilds the view.</summary>
    public void Update(double width, double height, int groundWidth, int groundDepth)
    {
        this.width = width;
        this.height = height;
        double yaw = Yaw * Math.PI / 180, pitch = Pitch * Math.PI / 180;
        forward = new Vector3D(-Math.Cos(pitch) * Math.Sin(yaw), Math.Cos(pitch) * Math.Cos(yaw), -Math.Sin(pitch));
        right = new Vector3D(Math.Cos(yaw), Math.Sin(yaw), 0);
        up = Vector3D.CrossProduct(right, forward);

        double tanH = Math.Tan(Fov * Math.PI / 360);
        focal = width / 2 / tanH;

        // The distance from which every ground corner lies inside the framed part of the view:
        // for a corner c, |c·right| <= tanH·(d + c·forward) and the same vertically.
        double tanX = tanH * Frame, tanY = tanH * height / width * Frame, distance = 1;
        foreach (var (cx, cy) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
        {
            var c = new Vector3D(cx * groundWidth / 2.0, cy * groundDepth / 2.0, 0);
            double along = Vector3D.DotProduct(c, forward);
            distance = Math.Max(distance, Math.Abs(Vector3D.DotProduct(c, right)) / tanX - along);
            distance = Math.Max(distance, Math.Abs(Vector3D.DotProduct(c, up)) / tanY - along);
        }
        position = new Point3D(PanX, PanY, PanUp) - forward * (distance / Zoom);
    }

    /// <summary>Sets the viewport's camera to this view.</summary>
    public void ApplyTo(PerspectiveCamera camera)
    {
        camera.Position = position;
        camera.LookDirection = forward;
        camera.UpDirection = up;
        camera.FieldOfView = Fov;
    }

    /// <summary>Camera-space coordinates: right, up, and depth along the view.</summary>
    (double x, double y, double z) ToView(Vector3 world)
    {
        var d = new Point3D(world.X, world.Y, world.Z) - position;
        return (Vector3D.DotProduct(d, right), Vector3D.DotProduct(d, up), Vector3D.DotProduct(d, forward));
    }

    /// <summary>A point behind the camera is held just in front of it, so the result stays finite.</summary>
    const double Near = 1e-3;

    /// <summary>World point to the view's DIP coordinates.</summary>
    public Point Project(Vector3 world)
    {
        var (x, y, z) = ToView(world);
        z = Math.Max(z, Near);
        return new Point(width / 2 + focal * x / z, height / 2 - focal * y / z);
    }

    /// <summary>
    /// The point on the plane Z = z under a view point. A ray that never meets the plane gives
    /// a finite point far away in the ray's heading, which no ground holds.
    /// </summary>
    public Vector3 Unproject(Point view, double z)
    {
        var ray = forward + right * ((view.X - width / 2) / focal) - up * ((view.Y - height / 2) / focal);
        double t = Math.Abs(ray.Z) < 1e-9 ? -1 : (z - position.Z) / ray.Z;
        if (t > 0 && t < Far)
            return new Vector3((float)(position.X + ray.X * t), (float)(position.Y + ray.Y * t), (float)z);
        var flat = new Vector(ray.X, ray.Y);
        if (flat.Length < 1e-9) flat = new Vector(forward.X - up.X, forward.Y - up.Y);
        flat.Normalize();
        return new Vector3((float)(position.X + flat.X * Far), (float)(position.Y + flat.Y * Far), (float)z);
    }

    /// <summary>How far away Unproject puts a point whose ray misses the plane.</summary>
    const double Far = 1e5;

    /// <summary>DIPs per world unit at that point.</summary>
    public float ScaleAt(Vector3 world) => (float)(focal / Math.Max(ToView(world).z, Near));

    /// <summary>Draw-order key: a nearer point gives a larger value.</summary>
    public double Depth(Vector3 world) => -ToView(world).z;

    /// <summary>
    /// The affine map from ground coordinates (X, Y) to view DIPs that is exact at (x, y, 0) and
    /// first-order around it: the projection's Jacobian there.
    /// </summary>
    public Matrix GroundMatrixAt(float x, float y)
    {
        var (vx, vy, vz) = ToView(new Vector3(x, y, 0));
        vz = Math.Max(vz, Near);
        // d(focal·vx/vz)/dX = focal·(right.X·vz − vx·forward.X)/vz², and likewise for Y and up.
        double k = focal / (vz * vz);
        double m11 = k * (right.X * vz - vx * forward.X), m12 = -k * (up.X * vz - vy * forward.X);
        double m21 = k * (right.Y * vz - vx * forward.Y), m22 = -k * (up.Y * vz - vy * forward.Y);
        var at = Project(new Vector3(x, y, 0));
        return new Matrix(m11, m12, m21, m22, at.X - (x * m11 + y * m21), at.Y - (x * m12 + y * m22));
    }
}
}
