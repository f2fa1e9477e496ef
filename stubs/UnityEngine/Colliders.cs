// Stand-in for the Unity engine: colliders (box, sphere, capsule, mesh as the box of its bounds), their physics materials, and the shape geometry that physics queries and contacts use.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        internal static readonly List<Collider> All = new();
        static int nextId;
        bool colliderEnabled = true;
        [NonSerialized] internal int id;
        [NonSerialized] internal HashSet<Collider> ignored;
        // State of the current physics step.
        [NonSerialized] internal Shape shape, localShape;
        [NonSerialized] internal Rigidbody body;
        [NonSerialized] internal Bounds area;

        public bool enabled { get => colliderEnabled; set => colliderEnabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody
        {
            get
            {
                // A character controller is never part of a Rigidbody, not even its parent's.
                if (!this || this is CharacterController) return null;
                for (Transform t = transform; t; t = t.parent)
                {
                    Rigidbody r = t.gameObject.GetComponent<Rigidbody>();
                    if (r) return r;
                }
                return null;
            }
        }
        public Bounds bounds => Live && TryShape(out Shape s) ? s.Bounds : default;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live || !TryShape(out Shape s) || !Collide.Ray(s, ray.origin, ray.direction, out float t, out Vector3 normal) || t > maxDistance) return false;
            hitInfo = new RaycastHit(this, ray.GetPoint(t), normal, t);
            return true;
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!this || !TryShape(out Shape s)) return position;
            return Collide.Closest(s, position);
        }

        internal bool Live => this && colliderEnabled && gameObject.activeInHierarchy;

        /// <summary>The collider's shape in world space, from its transform; false when it has none.</summary>
        internal virtual bool TryShape(out Shape s)
        {
            s = default;
            return false;
        }

        internal bool Ignores(Collider other) => ignored != null && ignored.Contains(other);

        internal override void Attached()
        {
            id = ++nextId;
            All.Add(this);
        }

        internal override void Detached()
        {
            All.Remove(this);
            if (ignored != null)
                foreach (Collider other in ignored) other.ignored?.Remove(this);
            ignored = null;
        }

        internal static Vector3 AbsScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        }

        internal static Shape CapsuleShape(Transform t, Vector3 center, float radius, float height)
        {
            Vector3 scale = AbsScale(t);
            float r = radius * Mathf.Max(scale.x, scale.z);
            float half = Mathf.Max(height * scale.y * .5f - r, 0);
            // The axis is always the transform's up: this stub has no direction setting, which
            // Unity's CapsuleCollider offers for X and Z as well.
            Vector3 c = t.TransformPoint(center), axis = t.rotation * Vector3.up;
            return Shape.Capsule(c - axis * half, c + axis * half, r);
        }
    }

    /// <summary>How a collider's surface grips what it slides on; without one a collider has the default friction.</summary>
    public class PhysicsMaterial : Object
    {
        /// <summary>
        /// Only dynamic friction and its combine mode exist here; Unity's material also has static
        /// friction and bounciness.
        /// </summary>
        public float dynamicFriction { get; set; } = .6f;
        public PhysicsMaterialCombine frictionCombine { get; set; }
    }

    public enum PhysicsMaterialCombine { Average, Multiply, Minimum, Maximum }

    public class BoxCollider : Collider
    {
        Vector3 boxCenter;
        Vector3 boxSize = Vector3.one;
        public Vector3 center { get => boxCenter; set => boxCenter = value; }
        public Vector3 size { get => boxSize; set => boxSize = value; }

        internal override bool TryShape(out Shape s)
        {
            Transform t = transform;
            Vector3 half = Vector3.Scale(AbsScale(t), boxSize) * .5f;
            s = Shape.Box(t.TransformPoint(boxCenter), t.rotation, new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z)));
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        float sphereRadius = .5f;
        public float radius { get => sphereRadius; set => sphereRadius = value; }

        internal override bool TryShape(out Shape s)
        {
            Transform t = transform;
            Vector3 scale = AbsScale(t);
            // The sphere sits at the transform's position: this stub has no center offset, which
            // Unity's SphereCollider adds.
            Vector3 c = t.position;
            s = Shape.Capsule(c, c, Mathf.Abs(sphereRadius) * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z)));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 capsuleCenter;
        float capsuleRadius = .5f, capsuleHeight = 2;
        public Vector3 center { get => capsuleCenter; set => capsuleCenter = value; }
        public float radius { get => capsuleRadius; set => capsuleRadius = value; }
        public float height { get => capsuleHeight; set => capsuleHeight = value; }

        internal override bool TryShape(out Shape s)
        {
            s = CapsuleShape(transform, capsuleCenter, Mathf.Abs(capsuleRadius), Mathf.Abs(capsuleHeight));
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        Mesh mesh;
        public Mesh sharedMesh { get => mesh; set => mesh = value; }

        internal override void Attached()
        {
            base.Attached();
            if (!mesh && gameObject.TryGetComponent(out MeshFilter filter)) mesh = filter.sharedMesh;
        }

        internal override bool TryShape(out Shape s)
        {
            s = default;
            if (!mesh) return false;
            Transform t = transform;
            Bounds b = mesh.bounds;
            // Every mesh collides as the oriented box of its mesh bounds, convex or not, where
            // Unity tests against the mesh itself.
            s = Shape.Box(t.TransformPoint(b.center), t.rotation, Vector3.Scale(AbsScale(t), b.extents));
            return true;
        }
    }

    /// <summary>A convex shape: an oriented box, or the points within radius of segment a-b (a sphere when a == b).</summary>
    internal struct Shape
    {
        public bool isBox;
        public Vector3 center, half, a, b;
        public Quaternion rotation;
        public float radius;

        public static Shape Box(Vector3 center, Quaternion rotation, Vector3 half) =>
            new Shape { isBox = true, center = center, rotation = rotation, half = half };
        public static Shape Capsule(Vector3 a, Vector3 b, float radius) =>
            new Shape { a = a, b = b, radius = radius, center = (a + b) * .5f, rotation = Quaternion.identity };

        public Shape Moved(Vector3 offset)
        {
            Shape s = this;
            s.center += offset; s.a += offset; s.b += offset;
            return s;
        }
        public Shape Posed(Vector3 p, Quaternion q)
        {
            Shape s = this;
            s.center = p + q * center; s.a = p + q * a; s.b = p + q * b; s.rotation = q * rotation;
            return s;
        }
        public Shape Unposed(Vector3 p, Quaternion q) => Posed(Vector3.zero, Quaternion.Inverse(q)).Moved(-(Quaternion.Inverse(q) * p));

        public Vector3 Axis(int i) => rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
        public float Half(int i) => i == 0 ? half.x : i == 1 ? half.y : half.z;

        public Bounds Bounds
        {
            get
            {
                if (!isBox)
                {
                    var r = new Vector3(radius, radius, radius);
                    var bb = new Bounds();
                    bb.min = Vector3.Min(a, b) - r;
                    bb.max = Vector3.Max(a, b) + r;
                    return bb;
                }
                Vector3 x = Axis(0), y = Axis(1), z = Axis(2);
                var e = new Vector3(
                    Mathf.Abs(x.x) * half.x + Mathf.Abs(y.x) * half.y + Mathf.Abs(z.x) * half.z,
                    Mathf.Abs(x.y) * half.x + Mathf.Abs(y.y) * half.y + Mathf.Abs(z.y) * half.z,
                    Mathf.Abs(x.z) * half.x + Mathf.Abs(y.z) * half.y + Mathf.Abs(z.z) * half.z);
                return new Bounds(center, e * 2);
            }
        }

        public float Volume => isBox ? 8 * half.x * half.y * half.z
            : Mathf.PI * radius * radius * ((b - a).magnitude + radius * 4 / 3);
    }

    /// <summary>Distances, contacts, rays and sweeps between shapes.</summary>
    internal static class Collide
    {
        internal const float Tolerance = 1e-4f;

        static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 At(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

        public static float SegmentParam(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = Dot(ab, ab);
            return l < 1e-12f ? 0 : Mathf.Clamp01(Dot(p - a, ab) / l);
        }

        /// <summary>Closest points of segments p1-q1 and p2-q2 (Ericson, Real-Time Collision Detection 5.1.9); parallel ones meet mid-overlap.</summary>
        public static void Segments(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r), s, t;
            if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-12f) { s = 0; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Dot(d1, r);
                if (e <= 1e-12f) { t = 0; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Dot(d1, d2), denom = a * e - b * b;
                    if (denom > 1e-6f * a * e) s = Mathf.Clamp01((b * f - c * e) / denom);
                    else s = (Mathf.Clamp01(-c / a) + Mathf.Clamp01((b - c) / a)) * .5f;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        /// <summary>Signed distance from p to the box (negative inside), the outward normal and the nearest surface point.</summary>
        public static float PointBox(in Shape box, Vector3 p, out Vector3 normal, out Vector3 surface)
        {
            Vector3 l = Quaternion.Inverse(box.rotation) * (p - box.center), h = box.half;
            var c = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            Vector3 d = l - c;
            float sq = d.sqrMagnitude;
            if (sq > 1e-14f)
            {
                float m = Mathf.Sqrt(sq);
                normal = box.rotation * (d / m);
                surface = box.center + box.rotation * c;
                return m;
            }
            float bx = h.x - Mathf.Abs(l.x), by = h.y - Mathf.Abs(l.y), bz = h.z - Mathf.Abs(l.z), depth;
            Vector3 n;
            if (bx <= by && bx <= bz) { n = new Vector3(Mathf.Sign(l.x), 0, 0); depth = bx; c.x = n.x * h.x; }
            else if (by <= bz) { n = new Vector3(0, Mathf.Sign(l.y), 0); depth = by; c.y = n.y * h.y; }
            else { n = new Vector3(0, 0, Mathf.Sign(l.z)); depth = bz; c.z = n.z * h.z; }
            normal = box.rotation * n;
            surface = box.center + box.rotation * c;
            return -depth;
        }

        static float BoxSqrDistance(Vector3 l, Vector3 h)
        {
            float dx = Mathf.Max(Mathf.Abs(l.x) - h.x, 0), dy = Mathf.Max(Mathf.Abs(l.y) - h.y, 0), dz = Mathf.Max(Mathf.Abs(l.z) - h.z, 0);
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>Parameter of the point of segment a-b nearest the box: the distance is convex along the segment, so a golden-section search finds it.</summary>
        static float SegmentBoxParam(Vector3 a, Vector3 b, in Shape box)
        {
            Quaternion inv = Quaternion.Inverse(box.rotation);
            Vector3 la = inv * (a - box.center), lb = inv * (b - box.center), h = box.half;
            const float g = 0.618034f;
            float lo = 0, hi = 1, x1 = hi - g, x2 = g;
            float f1 = BoxSqrDistance(Collide.At(la, lb, x1), h), f2 = BoxSqrDistance(Collide.At(la, lb, x2), h);
            for (int i = 0; i < 36; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = BoxSqrDistance(Collide.At(la, lb, x1), h); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = BoxSqrDistance(Collide.At(la, lb, x2), h); }
            }
            float t = (lo + hi) * .5f, ft = BoxSqrDistance(Collide.At(la, lb, t), h);
            float f0 = BoxSqrDistance(la, h), fe = BoxSqrDistance(lb, h);
            if (f0 <= ft && f0 <= fe) return 0;
            if (fe < ft) return 1;
            return t;
        }

        /// <summary>Signed gap between capsule and box, the normal from the capsule to the box and the nearest (or deepest) points.</summary>
        static float CapsuleBox(in Shape cap, in Shape box, out Vector3 normal, out Vector3 onCap, out Vector3 onBox)
        {
            bool sphere = (cap.b - cap.a).sqrMagnitude < 1e-12f;
            float t = sphere ? 0 : SegmentBoxParam(cap.a, cap.b, box);
            Vector3 p = Collide.At(cap.a, cap.b, t);
            float d = PointBox(box, p, out Vector3 outward, out onBox);
            if (d > 0 || sphere)
            {
                normal = -outward;
                onCap = p - outward * cap.radius;
                return d - cap.radius;
            }
            // The segment passes through the box: take the axis of least overlap.
            Vector3 dir = (cap.b - cap.a).normalized;
            float best = float.MaxValue;
            normal = Vector3.up;
            for (int i = 0; i < 6; i++)
            {
                Vector3 l = i < 3 ? box.Axis(i) : Vector3.Cross(dir, box.Axis(i - 3));
                float m = l.magnitude;
                if (m < 1e-4f) continue;
                l /= m;
                float ca = Dot(cap.a, l), cb = Dot(cap.b, l), cc = Dot(box.center, l);
                float e = Mathf.Abs(box.half.x * Dot(box.Axis(0), l)) + Mathf.Abs(box.half.y * Dot(box.Axis(1), l)) + Mathf.Abs(box.half.z * Dot(box.Axis(2), l));
                float up = Mathf.Max(ca, cb) + cap.radius - (cc - e), down = cc + e - (Mathf.Min(ca, cb) - cap.radius);
                if (up < best) { best = up; normal = l; }
                if (down < best) { best = down; normal = -l; }
            }
            float da = Dot(cap.a, normal), db = Dot(cap.b, normal);
            Vector3 deepest = Mathf.Abs(da - db) < 1e-4f ? (cap.a + cap.b) * .5f : da > db ? cap.a : cap.b;
            onCap = deepest + normal * cap.radius;
            onBox = onCap - normal * best;
            return -best;
        }

        static float CapsuleCapsule(in Shape p, in Shape q, out Vector3 normal, out Vector3 onP, out Vector3 onQ)
        {
            Segments(p.a, p.b, q.a, q.b, out Vector3 c1, out Vector3 c2);
            Vector3 v = c2 - c1;
            float d = v.magnitude;
            if (d > 1e-6f) normal = v / d;
            else
            {
                normal = Vector3.Cross(p.b - p.a, q.b - q.a).normalized;
                if (normal == Vector3.zero) normal = Vector3.Cross(p.b - p.a + q.b - q.a, Vector3.up).normalized;
                if (normal == Vector3.zero) normal = Vector3.up;
            }
            onP = c1 + normal * p.radius;
            onQ = c2 - normal * q.radius;
            return d - p.radius - q.radius;
        }

        static readonly Vector3[] axesA = new Vector3[3], axesB = new Vector3[3];

        /// <summary>Separating-axis test of two boxes: the signed gap along the best axis (from A to B) and which axis it is (0-2 A's faces, 3-5 B's, 6+ edge pairs).</summary>
        static float BoxBoxAxis(in Shape A, in Shape B, out Vector3 normal, out int kind)
        {
            for (int i = 0; i < 3; i++) { axesA[i] = A.Axis(i); axesB[i] = B.Axis(i); }
            Vector3 d = B.center - A.center;
            float best = float.MinValue;
            normal = Vector3.up;
            kind = 0;
            for (int k = 0; k < 15; k++)
            {
                Vector3 l;
                if (k < 3) l = axesA[k];
                else if (k < 6) l = axesB[k - 3];
                else
                {
                    l = Vector3.Cross(axesA[(k - 6) / 3], axesB[(k - 6) % 3]);
                    float m = l.magnitude;
                    if (m < 1e-5f) continue;
                    l /= m;
                }
                float dist = Dot(d, l);
                if (dist < 0) { l = -l; dist = -dist; }
                float ea = Mathf.Abs(A.half.x * Dot(axesA[0], l)) + Mathf.Abs(A.half.y * Dot(axesA[1], l)) + Mathf.Abs(A.half.z * Dot(axesA[2], l));
                float eb = Mathf.Abs(B.half.x * Dot(axesB[0], l)) + Mathf.Abs(B.half.y * Dot(axesB[1], l)) + Mathf.Abs(B.half.z * Dot(axesB[2], l));
                float s = dist - ea - eb;
                bool better = k < 6 ? s > best + 1e-6f : best < 0 ? s > best * .95f + 1e-3f : s > best;
                if (better) { best = s; normal = l; kind = k; }
            }
            return best;
        }

        static readonly List<Vector3> polygon = new(), clipped = new();

        static void Clip(List<Vector3> from, List<Vector3> to, Vector3 n, float offset)
        {
            to.Clear();
            for (int i = 0; i < from.Count; i++)
            {
                Vector3 p = from[i], q = from[(i + 1) % from.Count];
                float dp = Dot(p, n) - offset, dq = Dot(q, n) - offset;
                if (dp <= 0) to.Add(p);
                if (dp < 0 != dq < 0 && dp != dq) to.Add(p + (q - p) * (dp / (dp - dq)));
            }
        }

        /// <summary>Contact points of two boxes: the incident face clipped to the reference face, or the closest points of two edges.</summary>
        static float BoxBox(in Shape A, in Shape B, out Vector3 normal, List<Vector3> points, List<float> gaps, float margin)
        {
            float gap = BoxBoxAxis(A, B, out normal, out int kind);
            points.Clear();
            gaps.Clear();
            if (kind >= 6)
            {
                int i = (kind - 6) / 3, j = (kind - 6) % 3;
                Vector3 ca = A.center, cb = B.center;
                for (int k = 0; k < 3; k++)
                {
                    if (k != i) ca += A.Axis(k) * (A.Half(k) * Mathf.Sign(Dot(A.Axis(k), normal)));
                    if (k != j) cb -= B.Axis(k) * (B.Half(k) * Mathf.Sign(Dot(B.Axis(k), normal)));
                }
                Vector3 ea = A.Axis(i) * A.Half(i), eb = B.Axis(j) * B.Half(j);
                Segments(ca - ea, ca + ea, cb - eb, cb + eb, out Vector3 pa, out Vector3 pb);
                points.Add((pa + pb) * .5f);
                gaps.Add(gap);
                return gap;
            }
            bool aRef = kind < 3;
            Shape reference = aRef ? A : B, incident = aRef ? B : A;
            int r = aRef ? kind : kind - 3;
            Vector3 n = aRef ? normal : -normal;
            Vector3 refCenter = reference.center + n * reference.Half(r);
            int f = 0;
            float most = -1;
            for (int k = 0; k < 3; k++)
            {
                float m = Mathf.Abs(Dot(incident.Axis(k), n));
                if (m > most) { most = m; f = k; }
            }
            Vector3 fn = incident.Axis(f) * -Mathf.Sign(Dot(incident.Axis(f), n));
            Vector3 fc = incident.center + fn * incident.Half(f);
            Vector3 u = incident.Axis((f + 1) % 3) * incident.Half((f + 1) % 3), v = incident.Axis((f + 2) % 3) * incident.Half((f + 2) % 3);
            polygon.Clear();
            polygon.Add(fc + u + v); polygon.Add(fc - u + v); polygon.Add(fc - u - v); polygon.Add(fc + u - v);
            for (int k = 0; k < 3 && polygon.Count > 0; k++)
            {
                if (k == r) continue;
                Vector3 side = reference.Axis(k);
                float c = Dot(reference.center, side), h = reference.Half(k);
                Clip(polygon, clipped, side, c + h);
                Clip(clipped, polygon, -side, -c + h);
            }
            float plane = Dot(refCenter, n);
            foreach (Vector3 p in polygon)
            {
                float g = Dot(p, n) - plane;
                if (g > margin) continue;
                points.Add(p - n * (g * .5f));
                gaps.Add(g);
            }
            if (points.Count == 0)
            {
                points.Add(fc - n * (gap * .5f));
                gaps.Add(gap);
            }
            return gap;
        }

        static readonly List<Vector3> scratchPoints = new();
        static readonly List<float> scratchGaps = new();

        /// <summary>Signed gap between two shapes (negative when they overlap), the unit normal from A to B and the nearest points on each.</summary>
        public static float Gap(in Shape A, in Shape B, out Vector3 normal, out Vector3 onA, out Vector3 onB)
        {
            if (!A.isBox && !B.isBox) return CapsuleCapsule(A, B, out normal, out onA, out onB);
            if (!A.isBox) return CapsuleBox(A, B, out normal, out onA, out onB);
            if (!B.isBox)
            {
                float g = CapsuleBox(B, A, out normal, out onB, out onA);
                normal = -normal;
                return g;
            }
            float gap = BoxBox(A, B, out normal, scratchPoints, scratchGaps, float.MaxValue);
            Vector3 sum = Vector3.zero;
            foreach (Vector3 p in scratchPoints) sum += p;
            Vector3 mid = sum / scratchPoints.Count;
            onA = mid - normal * (gap * .5f);
            onB = mid + normal * (gap * .5f);
            return gap;
        }

        /// <summary>Contact manifold: the normal from A to B and each point with its gap, for the points within margin; returns the least gap.</summary>
        public static float Manifold(in Shape A, in Shape B, float margin, out Vector3 normal, List<Vector3> points, List<float> gaps)
        {
            if (A.isBox && B.isBox) return BoxBox(A, B, out normal, points, gaps, margin);
            points.Clear();
            gaps.Clear();
            float gap = Gap(A, B, out normal, out Vector3 onA, out Vector3 onB);
            if (gap > margin) return gap;
            // A capsule lying along a face touches it with both ends.
            Shape cap = A.isBox ? B : A, other = A.isBox ? A : B;
            if (other.isBox && (cap.b - cap.a).sqrMagnitude > 1e-8f && gap > -cap.radius)
            {
                float ga = PointBox(other, cap.a, out Vector3 na, out Vector3 sa) - cap.radius, gb = PointBox(other, cap.b, out Vector3 nb, out Vector3 sb) - cap.radius;
                if (ga <= margin && gb <= margin && Dot(na, nb) > .99f)
                {
                    points.Add((sa + cap.a - na * cap.radius) * .5f); gaps.Add(ga);
                    points.Add((sb + cap.b - nb * cap.radius) * .5f); gaps.Add(gb);
                    return gap;
                }
            }
            points.Add((onA + onB) * .5f);
            gaps.Add(gap);
            return gap;
        }

        /// <summary>Nearest point of the shape to p; p itself when inside.</summary>
        public static Vector3 Closest(in Shape s, Vector3 p)
        {
            if (s.isBox)
            {
                Vector3 l = Quaternion.Inverse(s.rotation) * (p - s.center), h = s.half;
                return s.center + s.rotation * new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            }
            Vector3 q = Collide.At(s.a, s.b, SegmentParam(s.a, s.b, p)), v = p - q;
            return v.sqrMagnitude <= s.radius * s.radius ? p : q + v.normalized * s.radius;
        }

        /// <summary>First entry of the ray (unit direction) into the shape; none when it starts inside, as Unity.</summary>
        public static bool Ray(in Shape s, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0;
            normal = Vector3.zero;
            if (s.isBox)
            {
                Quaternion inv = Quaternion.Inverse(s.rotation);
                Vector3 o = inv * (origin - s.center), d = inv * dir;
                float enter = float.MinValue, exit = float.MaxValue;
                int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, h = s.Half(i);
                    if (Mathf.Abs(di) < 1e-12f)
                    {
                        if (oi < -h || oi > h) return false;
                        continue;
                    }
                    float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > enter) { enter = t1; axis = i; }
                    exit = Mathf.Min(exit, t2);
                }
                if (axis < 0 || enter > exit || enter < 0) return false;
                distance = enter;
                normal = s.Axis(axis) * -Mathf.Sign(axis == 0 ? d.x : axis == 1 ? d.y : d.z);
                return true;
            }
            Vector3 near = Collide.At(s.a, s.b, SegmentParam(s.a, s.b, origin));
            if ((origin - near).sqrMagnitude <= s.radius * s.radius) return false;
            float best = float.MaxValue;
            Sphere(s.a, s.radius, origin, dir, ref best);
            Sphere(s.b, s.radius, origin, dir, ref best);
            Vector3 ba = s.b - s.a, oa = origin - s.a;
            float baba = Dot(ba, ba), bard = Dot(ba, dir), baoa = Dot(ba, oa), rdoa = Dot(dir, oa), oaoa = Dot(oa, oa);
            float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - s.radius * s.radius * baba;
            if (baba > 1e-12f && qa > 1e-9f)
            {
                float h = qb * qb - qa * qc;
                if (h >= 0)
                {
                    float t = (-qb - Mathf.Sqrt(h)) / qa, y = baoa + t * bard;
                    if (t >= 0 && y > 0 && y < baba && t < best) best = t;
                }
            }
            if (best == float.MaxValue) return false;
            distance = best;
            Vector3 p = origin + dir * best;
            normal = (p - Collide.At(s.a, s.b, SegmentParam(s.a, s.b, p))).normalized;
            return true;
        }

        static void Sphere(Vector3 c, float r, Vector3 origin, Vector3 dir, ref float best)
        {
            Vector3 oc = origin - c;
            float b = Dot(oc, dir), q = Dot(oc, oc) - r * r, h = b * b - q;
            if (h < 0) return;
            float t = -b - Mathf.Sqrt(h);
            if (t >= 0 && t < best) best = t;
        }

        /// <summary>
        /// First contact of `moving` translated along unit dir within maxDistance, by conservative advancement on the
        /// separating plane. The normal is the target's, pointing back at the mover. A sweep that starts overlapping reports
        /// distance 0 and startOverlap; one that starts touching without closing in reports nothing.
        /// </summary>
        public static bool Sweep(in Shape moving, Vector3 dir, float maxDistance, in Shape target, out float distance, out Vector3 normal, out Vector3 point, out bool startOverlap)
        {
            float t = 0;
            startOverlap = false;
            for (int i = 0; i < 64; i++)
            {
                float gap = Gap(moving.Moved(dir * t), target, out Vector3 n, out _, out Vector3 onTarget);
                float closing = Dot(dir, n);
                distance = t;
                normal = -n;
                point = onTarget;
                if (i == 0 && gap < -Tolerance) { startOverlap = true; return true; }
                if (gap <= Tolerance) return i > 0 || closing > 1e-5f;
                if (closing <= 1e-6f) return false;
                t += gap / closing;
                if (t > maxDistance) return false;
            }
            distance = 0;
            normal = Vector3.zero;
            point = Vector3.zero;
            return false;
        }
    }
}
