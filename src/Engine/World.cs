using System;
using System.Collections.Generic;
using System.Numerics;

namespace BlockWorkspaceLE.Engine
{
/// <summary>
/// The workspace's blocks and objects, and the physics that moves the blocks: they fall under
/// gravity, tumble and slide on the ground, land on the objects and on each other, and fall
/// asleep once they rest, so the view's timer can stop. Blocks and objects are solid cubes;
/// the ground is the plane Z = 0, but only over its extent.
/// </summary>
public sealed class World
{
    public readonly List<Block> Blocks = new();
    public readonly List<WorkObject> Objects = new();

    /// <summary>The ground spans ±GroundHalfW in X and ±GroundHalfD in Y.</summary>
    public float GroundHalfW = 10, GroundHalfD = 7;

    /// <summary>Units/s²: a jump at √21 units/s reaches v²/2g = 0.35.</summary>
    const float Gravity = 30;
    const float Friction = .5f;
    const float Restitution = .3f;
    /// <summary>Slower impacts don't bounce, so resting contacts stay quiet.</summary>
    const float BounceSpeed = 1f;
    /// <summary>Penetration left in place, so a resting contact is found again next step.</summary>
    const float Slop = .002f;
    /// <summary>Share of a box-box penetration pushed out per step.</summary>
    const float Correction = .8f;
    const int Iterations = 8;
    const float LinearDamping = .1f, AngularDamping = .4f, RollingDamping = 2f;
    /// <summary>A supported block slower than this for SleepAfter seconds falls asleep.</summary>
    const float SleepSpeed = .2f, SleepSpin = .5f, SleepAfter = .4f;
    /// <summary>A sleeping block hit faster than this wakes; slower, it holds still like the ground.</summary>
    const float WakeSpeed = .5f;

    /// <summary>Whether p lies over the ground (Z not considered).</summary>
    public bool OnGround(Vector3 p) => MathF.Abs(p.X) <= GroundHalfW && MathF.Abs(p.Y) <= GroundHalfD;

    public void WakeAll()
    {
        foreach (var b in Blocks) b.Wake();
    }

    public bool AnyAwake()
    {
        foreach (var b in Blocks)
            if (!b.Asleep) return true;
        return false;
    }

    /// <summary>
    /// The nearest orientation with a face pointing up: the smallest tilt that stands the
    /// most upright axis straight, so the heading is kept.
    /// </summary>
    public Quaternion Upright(Quaternion rot)
    {
        Vector3 best = default;
        foreach (var axis in new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ })
        {
            var a = Vector3.Transform(axis, rot);
            if (a.Z < 0) a = -a;
            if (a.Z > best.Z) best = a;
        }
        var turn = Vector3.Cross(best, Vector3.UnitZ);
        float sin = turn.Length();
        if (sin < 1e-6f) return rot;
        var tilt = Quaternion.CreateFromAxisAngle(turn / sin, MathF.Atan2(sin, best.Z));
        return Quaternion.Normalize(tilt * rot);
    }

    /// <summary>One fixed step of dt seconds.</summary>
    public void Simulate(float dt)
    {
        foreach (var b in Blocks)
        {
            if (!Moves(b)) continue;
            b.Vel.Z -= Gravity * dt;
            b.Supported = false;
        }

        count = 0;
        FindContacts();
        for (int k = 0; k < Iterations; k++)
            for (int i = 0; i < count; i++)
                Solve(ref contacts[i]);

        foreach (var b in Blocks)
        {
            if (!Moves(b)) continue;
            b.Pos += b.Vel * dt;
            float spin = b.AngVel.Length();
            if (spin > 1e-6f)
                b.Rot = Quaternion.Normalize(Quaternion.CreateFromAxisAngle(b.AngVel / spin, spin * dt) * b.Rot);
            b.Vel *= MathF.Max(0, 1 - LinearDamping * dt);
            b.AngVel *= MathF.Max(0, 1 - (b.Supported ? RollingDamping : AngularDamping) * dt);

            if (b.Supported && b.Vel.LengthSquared() < SleepSpeed * SleepSpeed && b.AngVel.LengthSquared() < SleepSpin * SleepSpin)
            {
                b.SleepTimer += dt;
                if (b.SleepTimer >= SleepAfter)
                {
                    b.Asleep = true;
                    b.Vel = Vector3.Zero;
                    b.AngVel = Vector3.Zero;
                }
            }
            else b.SleepTimer = 0;
        }
    }

    /// <summary>Simulated this step: awake and not held (a held block is placed by the view).</summary>
    static bool Moves(Block b) => !b.Asleep && !b.Held;

    // ---- contacts ------------------------------------------------------

    /// <summary>
    /// A contact pushes block A along N, away from B: another block, or null for the ground
    /// and the objects. B takes impulses only while it moves; asleep or held, it holds still.
    /// </summary>
    struct Contact
    {
        public Block A, B;
        public bool BMoves;
        public Vector3 RA, RB, N, Jt;
        public float Mass, Bounce, Jn;
    }

    Contact[] contacts = new Contact[64];
    int count;

    void FindContacts()
    {
        for (int i = 0; i < Blocks.Count; i++)
        {
            var b = Blocks[i];
            if (!Moves(b)) continue;
            if (OnGround(b.Pos)) GroundContacts(b);
            foreach (var o in Objects)
            {
                var centre = new Vector3(o.Pos.X, o.Pos.Y, o.Half);
                if (Vector3.Distance(b.Pos, centre) > (b.Half + o.Half) * 1.75f) continue;
                BoxContacts(b, null, new Box(b.Pos, b.Rot, b.Half), new Box(centre, o.Rot, o.Half));
            }
        }

        for (int i = 0; i < Blocks.Count; i++)
            for (int j = i + 1; j < Blocks.Count; j++)
            {
                Block a = Blocks[i], b = Blocks[j];
                // A is the block that moves, or a sleeping one that a held block may touch.
                if (!Moves(a) && (Moves(b) || a.Held)) (a, b) = (b, a);
                if (!Moves(a) && !(a.Asleep && b.Held)) continue;
                if (Vector3.Distance(a.Pos, b.Pos) > (a.Half + b.Half) * 1.75f) continue;
                BoxContacts(a, b, new Box(a.Pos, a.Rot, a.Half), new Box(b.Pos, b.Rot, b.Half));
            }
    }

    /// <summary>The corners under the plane Z = 0; the block is first lifted to rest on it.</summary>
    void GroundContacts(Block b)
    {
        float sunk = b.LowestOffset() - b.Pos.Z;
        if (sunk <= 0) return;
        if (sunk > Slop) b.Pos.Z += sunk - Slop;
        var box = new Box(b.Pos, b.Rot, b.Half);
        for (int i = 0; i < 8; i++)
        {
            var p = box.Corner(i);
            if (p.Z < 0) Add(b, null, p, Vector3.UnitZ);
        }
    }

    void BoxContacts(Block a, Block b, Box boxA, Box boxB)
    {
        if (!Overlap(boxA, boxB, out var n, out float depth, out int axis)) return;

        // A sleeping block wakes when a held block touches it, or when it is struck, not when
        // something rests on it.
        if (!Moves(a)) a.Wake();
        if (b != null && b.Asleep && Vector3.Dot(a.Vel - b.Vel, n) < -WakeSpeed) b.Wake();

        if (depth > Slop)
        {
            var push = n * ((depth - Slop) * Correction);
            if (b != null && Moves(b)) { a.Pos += push / 2; b.Pos -= push / 2; }
            else a.Pos += push;
            boxA = new Box(a.Pos, a.Rot, a.Half);
            if (b != null) boxB = new Box(b.Pos, b.Rot, b.Half);
        }

        if (axis < 3) FaceContacts(a, b, boxA, axis, boxB, -n, n);
        else if (axis < 6) FaceContacts(a, b, boxB, axis - 3, boxA, n, n);
        else EdgeContact(a, b, boxA, (axis - 6) / 3, boxB, (axis - 6) % 3, n);
    }

    readonly Vector3[] polygon = new Vector3[8], clipped = new Vector3[8];

    /// <summary>
    /// Face against face: the incident box's face most opposed to the reference face, clipped
    /// to the reference face's sides; its points at or under that face touch.
    /// </summary>
    void FaceContacts(Block a, Block b, in Box reference, int axis, in Box incident, Vector3 face, Vector3 n)
    {
        int m = 0;
        for (int k = 1; k < 3; k++)
            if (MathF.Abs(Vector3.Dot(incident.Axis(k), face)) > MathF.Abs(Vector3.Dot(incident.Axis(m), face))) m = k;
        var toward = incident.Axis(m);
        if (Vector3.Dot(toward, face) > 0) toward = -toward;
        var centre = incident.C + toward * incident.H;
        var iu = incident.Axis((m + 1) % 3) * incident.H;
        var iv = incident.Axis((m + 2) % 3) * incident.H;
        polygon[0] = centre - iu - iv;
        polygon[1] = centre + iu - iv;
        polygon[2] = centre + iu + iv;
        polygon[3] = centre - iu + iv;

        int points = 4;
        for (int side = 1; side < 3; side++)
        {
            var u = reference.Axis((axis + side) % 3);
            float at = Vector3.Dot(reference.C, u);
            points = Clip(polygon, points, clipped, u, at + reference.H);
            points = Clip(clipped, points, polygon, -u, reference.H - at);
        }

        float top = Vector3.Dot(reference.C, face) + reference.H;
        for (int i = 0; i < points; i++)
            if (Vector3.Dot(polygon[i], face) - top <= Slop) Add(a, b, polygon[i], n);
    }

    /// <summary>Sutherland–Hodgman: keeps the part of the polygon where p·normal ≤ limit.</summary>
    static int Clip(Vector3[] from, int count, Vector3[] to, Vector3 normal, float limit)
    {
        int kept = 0;
        for (int i = 0; i < count; i++)
        {
            Vector3 p = from[i], q = from[(i + 1) % count];
            float dp = Vector3.Dot(p, normal) - limit, dq = Vector3.Dot(q, normal) - limit;
            if (dp <= 0) to[kept++] = p;
            if ((dp <= 0) != (dq <= 0)) to[kept++] = p + (q - p) * (dp / (dp - dq));
        }
        return kept;
    }

    /// <summary>Edge across edge: one contact, midway between the closest points of the two edges.</summary>
    void EdgeContact(Block a, Block b, in Box boxA, int i, in Box boxB, int j, Vector3 n)
    {
        Vector3 da = boxA.Axis(i), db = boxB.Axis(j), pa = boxA.C, pb = boxB.C;
        for (int k = 0; k < 3; k++)
        {
            if (k != i) pa += boxA.Axis(k) * MathF.CopySign(boxA.H, -Vector3.Dot(boxA.Axis(k), n));
            if (k != j) pb += boxB.Axis(k) * MathF.CopySign(boxB.H, Vector3.Dot(boxB.Axis(k), n));
        }
        var r = pa - pb;
        float d = Vector3.Dot(da, db), e = Vector3.Dot(da, r), f = Vector3.Dot(db, r);
        float s = Math.Clamp((d * f - e) / (1 - d * d), -boxA.H, boxA.H);
        float t = Math.Clamp(f + s * d, -boxB.H, boxB.H);
        Add(a, b, (pa + da * s + pb + db * t) / 2, n);
    }

    void Add(Block a, Block b, Vector3 at, Vector3 n)
    {
        if (count == contacts.Length) Array.Resize(ref contacts, count * 2);
        bool bMoves = b != null && Moves(b);
        var c = new Contact { A = a, B = b, BMoves = bMoves, N = n, RA = at - a.Pos, RB = b == null ? default : at - b.Pos };
        c.Mass = 1 / Resistance(c, n);
        float approach = Vector3.Dot(Velocity(c), n);
        c.Bounce = approach < -BounceSpeed ? -Restitution * approach : 0;
        contacts[count++] = c;

        if (n.Z > .5f) a.Supported = true;
        if (n.Z < -.5f && bMoves) b.Supported = true;
    }

    /// <summary>A solid cube of unit mass: I = m (2h)² / 6.</summary>
    static float InverseInertia(Block b) => 1.5f / (b.Half * b.Half);

    /// <summary>
    /// How much a unit impulse along the unit direction d changes the contact's relative
    /// velocity along d: 1/m + |r × d|²/I for each body that moves.
    /// </summary>
    static float Resistance(in Contact c, Vector3 d)
    {
        float k = 1 + InverseInertia(c.A) * Vector3.Cross(c.RA, d).LengthSquared();
        if (c.BMoves) k += 1 + InverseInertia(c.B) * Vector3.Cross(c.RB, d).LengthSquared();
        return k;
    }

    /// <summary>Velocity of A's contact point relative to B's.</summary>
    static Vector3 Velocity(in Contact c)
    {
        var v = c.A.Vel + Vector3.Cross(c.A.AngVel, c.RA);
        if (c.B != null) v -= c.B.Vel + Vector3.Cross(c.B.AngVel, c.RB);
        return v;
    }

    /// <summary>Sequential impulses: the normal impulse stays a push, friction stays within μ of it.</summary>
    static void Solve(ref Contact c)
    {
        float jn = (c.Bounce - Vector3.Dot(Velocity(c), c.N)) * c.Mass;
        float total = MathF.Max(c.Jn + jn, 0);
        Apply(c, c.N * (total - c.Jn));
        c.Jn = total;

        var v = Velocity(c);
        var slide = v - c.N * Vector3.Dot(v, c.N);
        float speed = slide.Length();
        if (speed < 1e-6f) return;
        var t = slide / speed;
        var jt = c.Jt - slide / Resistance(c, t);
        float max = Friction * c.Jn;
        if (jt.LengthSquared() > max * max) jt *= max / jt.Length();
        Apply(c, jt - c.Jt);
        c.Jt = jt;
    }

    static void Apply(in Contact c, Vector3 impulse)
    {
        c.A.Vel += impulse;
        c.A.AngVel += Vector3.Cross(c.RA, impulse) * InverseInertia(c.A);
        if (!c.BMoves) return;
        c.B.Vel -= impulse;
        c.B.AngVel -= Vector3.Cross(c.RB, impulse) * InverseInertia(c.B);
    }

    // ---- boxes ---------------------------------------------------------

    /// <summary>A cube: its centre, its three axes and its half-size.</summary>
    readonly struct Box
    {
        public readonly Vector3 C, X, Y, Z;
        public readonly float H;

        public Box(Vector3 centre, Quaternion rot, float half)
        {
            C = centre;
            H = half;
            X = Vector3.Transform(Vector3.UnitX, rot);
            Y = Vector3.Transform(Vector3.UnitY, rot);
            Z = Vector3.Transform(Vector3.UnitZ, rot);
        }

        public Vector3 Axis(int i) => i == 0 ? X : i == 1 ? Y : Z;

        /// <summary>Half the cube's extent along the unit direction l.</summary>
        public float Reach(Vector3 l) =>
            H * (MathF.Abs(Vector3.Dot(X, l)) + MathF.Abs(Vector3.Dot(Y, l)) + MathF.Abs(Vector3.Dot(Z, l)));

        /// <summary>Bits 0, 1 and 2 of i pick the sign along X, Y and Z.</summary>
        public Vector3 Corner(int i) =>
            C + X * ((i & 1) != 0 ? H : -H) + Y * ((i & 2) != 0 ? H : -H) + Z * ((i & 4) != 0 ? H : -H);
    }

    /// <summary>
    /// Separating axes: false when the cubes are apart; otherwise the axis of least overlap,
    /// pointing from b to a, the overlap along it and which axis it is: 0–2 a's faces, 3–5
    /// b's faces, 6–14 an edge of a across an edge of b.
    /// </summary>
    static bool Overlap(in Box a, in Box b, out Vector3 normal, out float depth, out int axis)
    {
        normal = Vector3.UnitZ;
        depth = float.MaxValue;
        axis = 0;
        float best = float.MaxValue;
        var d = a.C - b.C;
        for (int k = 0; k < 15; k++)
        {
            var l = k < 3 ? a.Axis(k) : k < 6 ? b.Axis(k - 3) : Vector3.Cross(a.Axis((k - 6) / 3), b.Axis((k - 6) % 3));
            float len = l.Length();
            // Parallel edges give no axis of their own; the face axes cover them.
            if (len < 1e-3f) continue;
            l /= len;
            float along = Vector3.Dot(d, l);
            float overlap = a.Reach(l) + b.Reach(l) - MathF.Abs(along);
            if (overlap < 0) return false;
            // An edge axis wins only when clearly shallower, so a face resting on a face keeps
            // its face normal.
            float rank = k < 6 ? overlap : overlap * 1.05f + .01f;
            if (rank < best)
            {
                best = rank;
                depth = overlap;
                normal = along < 0 ? -l : l;
                axis = k;
            }
        }
        return true;
    }
}
}
