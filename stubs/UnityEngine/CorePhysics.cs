// The stand-in for Unity, not Unity: 2D trigger overlaps (circles and boxes, OnTriggerEnter2D/Stay2D/Exit2D) and an orthographic Camera.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    public class Rigidbody2D : Component
    {
        public bool simulated = true;
        public float gravityScale = 1f;
        public RigidbodyType2D bodyType;
        public Vector2 velocity;
        public Vector2 position { get => transform.position; set => transform.position = value; }
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>(true);
        internal Vector2 Center => transform.TransformPoint(offset);
        internal abstract Vector2 HalfExtents { get; }
        public Bounds bounds => new Bounds(Center, HalfExtents * 2f);
        public abstract Vector2 ClosestPoint(Vector2 position);
        internal abstract bool Overlaps(Collider2D other);
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;
        internal float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)); } }
        internal override Vector2 HalfExtents => new Vector2(WorldRadius, WorldRadius);
        public override Vector2 ClosestPoint(Vector2 p)
        {
            var d = p - Center;
            return d.magnitude <= WorldRadius ? p : Center + d.normalized * WorldRadius;
        }
        internal override bool Overlaps(Collider2D other)
        {
            if (other is CircleCollider2D c) { var r = WorldRadius + c.WorldRadius; return (Center - c.Center).sqrMagnitude <= r * r; }
            return (other.ClosestPoint(Center) - Center).sqrMagnitude <= WorldRadius * WorldRadius;
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;
        private Vector2 Half { get { var s = transform.lossyScale; return new Vector2(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y)) * 0.5f; } }
        private float Angle => transform.eulerAngles.z * Mathf.Deg2Rad;
        private Vector2 AxisX => new Vector2(Mathf.Cos(Angle), Mathf.Sin(Angle));
        private Vector2 AxisY => new Vector2(-Mathf.Sin(Angle), Mathf.Cos(Angle));
        internal override Vector2 HalfExtents
        {
            get { var h = Half; Vector2 x = AxisX, y = AxisY; return new Vector2(Mathf.Abs(x.x) * h.x + Mathf.Abs(y.x) * h.y, Mathf.Abs(x.y) * h.x + Mathf.Abs(y.y) * h.y); }
        }
        public override Vector2 ClosestPoint(Vector2 p)
        {
            var d = p - Center; var h = Half;
            float lx = Mathf.Clamp(Dot(d, AxisX), -h.x, h.x), ly = Mathf.Clamp(Dot(d, AxisY), -h.y, h.y);
            return Center + AxisX * lx + AxisY * ly;
        }
        private static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        internal override bool Overlaps(Collider2D other)
        {
            if (other is CircleCollider2D) return other.Overlaps(this);
            var b = (BoxCollider2D)other;
            var d = b.Center - Center;
            foreach (var axis in new[] { AxisX, AxisY, b.AxisX, b.AxisY })
            {
                float ra = Half.x * Mathf.Abs(Dot(AxisX, axis)) + Half.y * Mathf.Abs(Dot(AxisY, axis));
                float rb = b.Half.x * Mathf.Abs(Dot(b.AxisX, axis)) + b.Half.y * Mathf.Abs(Dot(b.AxisY, axis));
                if (Mathf.Abs(Dot(d, axis)) > ra + rb) return false;
            }
            return true;
        }
    }

    public static class Physics2D
    {
        private static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();

        private static List<Collider2D> Live()
        {
            var list = new List<Collider2D>();
            foreach (var go in Engine.objects)
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go.components)
                    if (c is Collider2D col && !col.destroyed && col.enabled)
                    {
                        var rb = col.attachedRigidbody;
                        if (rb == null || rb.simulated) list.Add(col);
                    }
            }
            return list;
        }

        internal static void Clear() => touching.Clear();

        private const float Cell = 1f;

        internal static void Simulate()
        {
            // Broad phase: a grid of 1-unit cells, so each body is checked only against the colliders near it.
            var all = Live().Select(c => (c, rb: c.attachedRigidbody, center: c.Center, half: c.HalfExtents)).ToList();
            var grid = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < all.Count; i++)
                foreach (var cell in Cells(all[i].center, all[i].half))
                {
                    if (!grid.TryGetValue(cell, out var list)) grid[cell] = list = new List<int>();
                    list.Add(i);
                }
            var now = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < all.Count; i++)
            {
                var a = all[i];
                if (a.rb == null) continue;
                foreach (var cell in Cells(a.center, a.half))
                    foreach (int j in grid[cell])
                    {
                        var b = all[j];
                        // Pairs where neither collider is a trigger are skipped, so solid contacts
                        // send no OnCollisionEnter2D, Stay2D or Exit2D and push nothing apart in
                        // this stub, unlike Unity, which resolves such contacts and sends
                        // collision messages.
                        if (i == j || !(a.c.isTrigger || b.c.isTrigger) || a.rb == b.rb) continue;
                        var key = a.c.GetInstanceID() < b.c.GetInstanceID() ? (a.c, b.c) : (b.c, a.c);
                        if (now.Contains(key)) continue;
                        var d = a.center - b.center;
                        if (Mathf.Abs(d.x) > a.half.x + b.half.x || Mathf.Abs(d.y) > a.half.y + b.half.y || !a.c.Overlaps(b.c)) continue;
                        now.Add(key);
                    }
            }
            foreach (var p in now) Send(p, touching.Contains(p) ? "OnTriggerStay2D" : "OnTriggerEnter2D");
            foreach (var p in touching) if (!now.Contains(p)) Send(p, "OnTriggerExit2D");
            touching = now;
        }

        private static IEnumerable<(int, int)> Cells(Vector2 center, Vector2 half)
        {
            int x0 = Mathf.FloorToInt((center.x - half.x) / Cell), x1 = Mathf.FloorToInt((center.x + half.x) / Cell);
            int y0 = Mathf.FloorToInt((center.y - half.y) / Cell), y1 = Mathf.FloorToInt((center.y + half.y) / Cell);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++) yield return (x, y);
        }

        private static void Send((Collider2D a, Collider2D b) pair, string message)
        {
            Deliver(pair.a, pair.b, message);
            Deliver(pair.b, pair.a, message);
        }

        private static void Deliver(Collider2D self, Collider2D other, string message)
        {
            if (self == null || other == null) return;
            var targets = new List<GameObject> { self.gameObject };
            var rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != self.gameObject) targets.Add(rb.gameObject);
            foreach (var go in targets)
                foreach (var c in go.components.ToList())
                    if (c is MonoBehaviour mb && !mb.destroyed && self != null && other != null) Engine.Call(mb, message, other);
        }

        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask)
        {
            int n = 0;
            foreach (var c in OverlapCircleAll(point, radius, layerMask)) { if (n >= results.Length) break; results[n++] = c; }
            return n;
        }
        /// <summary>
        /// The default mask of -1 takes every layer in this stub, unlike Unity, whose default is
        /// Physics2D.DefaultRaycastLayers and leaves out the Ignore Raycast layer.
        /// </summary>
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = -1)
            => Live().Where(c => (layerMask & (1 << c.gameObject.layer)) != 0 && (c.ClosestPoint(point) - point).sqrMagnitude <= radius * radius).ToArray();
    }

    public class Camera : Behaviour
    {
        public bool orthographic;
        public float orthographicSize = 5f;
        /// <summary>
        /// Read-only and always taken from the screen size here, unlike Unity, where a camera's
        /// aspect can also be set.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;

        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        /// <summary>
        /// Always projects orthographically, even when orthographic is false, unlike Unity, which
        /// uses a perspective projection for such a camera.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            return new Vector3(l.x / (2f * orthographicSize * aspect) + 0.5f, l.y / (2f * orthographicSize) + 0.5f, l.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var l = new Vector3((v.x - 0.5f) * 2f * orthographicSize * aspect, (v.y - 0.5f) * 2f * orthographicSize, v.z);
            return transform.position + transform.rotation * l;
        }
    }
}
