/*
 * Stand-in for the Unity engine (UnityEngine): object lifetime, GameObjects and components,
 * transforms, vector math, box-collider physics, IMGUI labels and a player loop that the start
 * and the tests drive. It is not Unity; it holds only what the plugin calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }
    public enum PrimitiveType { Cube }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum SystemLanguage { English, German, Unknown }
    public enum EventType { Repaint, Layout }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum TextClipping { Clip }
    public enum KeyCode { None, Escape, F, LeftShift, RightShift }

    public class Object
    {
        internal bool destroyed;
        private string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!a && !b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>Marks the object; the player loop destroys it at the end of the frame.</summary>
        public static void Destroy(Object o)
        {
            if (o) PlayerLoop.doomed.Add(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyImmediate(child.gameObject);
                foreach (var c in go.components.ToList()) Gone(c);
                go.destroyed = true;
                GameObject.all.Remove(go);
                go.transform.parent?.children.Remove(go.transform);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                // Only OnDestroy is called here, for this component and for those of a destroyed
                // object; Unity calls OnDisable first on active, enabled behaviours.
                Gone(c);
            }
            else o.destroyed = true;
        }

        private static void Gone(Component c)
        {
            c.destroyed = true;
            PlayerLoop.Call(c, "OnDestroy");
        }

        /// <summary>
        /// Copies the object with its children and components; references that point inside the
        /// original are pointed at the matching part of the copy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, map);
            // Every instance field declared below Component is copied, private and non-serialized
            // ones included, unlike Unity, which gives a clone only its serialized fields. Lists
            // are rebuilt with remapped items, but an array stays the same instance in the
            // original and the copy, where Unity's clone gets its own array.
            foreach (var pair in map)
            {
                if (!(pair.Key is Component source) || source is Transform) continue;
                for (var t = source.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(pair.Value, Remap(f.GetValue(source), map));
            }
            copy.transform.SetParent(parent, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Awake runs for every copied component even under an inactive object, and OnEnable is
            // never called; Unity waits until the object is active and then calls Awake and
            // OnEnable.
            foreach (var c in map.Values.OfType<Component>().ToList()) PlayerLoop.Call(c, "Awake");
            return copy;
        }

        private static GameObject CopyTree(GameObject o, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(map.Count == 0 ? o.name + "(Clone)" : o.name) { layer = o.layer };
            copy.SetActive(o.activeSelf);
            map[o] = copy;
            map[o.transform] = copy.transform;
            copy.transform.localPosition = o.transform.localPosition;
            copy.transform.localRotation = o.transform.localRotation;
            copy.transform.localScale = o.transform.localScale;
            foreach (var c in o.components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObject = copy;
                copy.components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in o.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (value is IList list && !(value is Array))
            {
                var fresh = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) fresh.Add(Remap(item, map));
                return fresh;
            }
            return value;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.all.Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object =>
            FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        /// <summary>Every object of the scene; prefabs are taken out of it.</summary>
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Awake runs at once even when the object is inactive, and OnEnable is never called,
            // unlike Unity, which runs both only once the object is active.
            PlayerLoop.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t && c) return t;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Unity's cube also gets a MeshFilter with a cube mesh and a default material; here
            // the renderer has no material, and the collider is a unit box.
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal bool started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var p = position;
            var r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Only world position and rotation are kept. localScale is left as it was, while Unity
            // also adjusts it so that the world scale stays the same.
            if (!worldPositionStays) return;
            position = p;
            rotation = r;
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition
                : parentTransform.position + parentTransform.rotation * Vector3.Scale(parentTransform.lossyScale, localPosition);
            set => localPosition = parentTransform == null ? value
                : Vector3.Scale(Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position),
                    Vector3.Invert(parentTransform.lossyScale));
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0f) { }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Invert(Vector3 a) => new Vector3(1f / a.x, 1f / a.y, 1f / a.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static float Angle(Vector3 a, Vector3 b)
        {
            var d = a.magnitude * b.magnitude;
            return d < 1e-10f ? 0f : (float)(Math.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * 180.0 / Math.PI);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        private static Quaternion Axis(float degrees, Vector3 axis)
        {
            var half = degrees * Math.PI / 360.0;
            var s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        /// <summary>Turns about z, then x, then y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            Axis(y, Vector3.up) * Axis(x, Vector3.right) * Axis(z, Vector3.forward);

        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        public Vector3 eulerAngles
        {
            get
            {
                float m12 = 2 * (y * z - w * x), m02 = 2 * (x * z + w * y), m22 = 1 - 2 * (x * x + y * y);
                float m10 = 2 * (x * y + w * z), m11 = 1 - 2 * (x * x + z * z);
                return new Vector3(Deg(Math.Asin(Mathf.Clamp(-m12, -1f, 1f))), Deg(Math.Atan2(m02, m22)), Deg(Math.Atan2(m10, m11)));
            }
        }

        private static float Deg(double radians)
        {
            var d = (float)(radians * 180.0 / Math.PI);
            return d < 0f ? d + 360f : d;
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            // A zero forward vector falls through to the last branch and gives (0, 0, 0.5, 0),
            // while Unity logs a warning and returns identity.
            var f = forward.normalized;
            var r = Vector3.Cross(up, f).normalized;
            if (r.sqrMagnitude < 1e-6f) r = Vector3.Cross(Vector3.forward, f).normalized;
            var u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                var s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                var s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                var s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            var s2 = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s2, (f.y + u.z) / s2, 0.25f * s2, (r.y - u.x) / s2);
        }
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Abs(float v) => Math.Abs(v);
        public static float Round(float v) => (float)Math.Round(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
    }

    public static class Random
    {
        /// <summary>
        /// A fixed seed makes every process draw the same numbers, where Unity seeds its generator
        /// differently on each start.
        /// </summary>
        internal static System.Random source = new System.Random(1);
        /// <summary>
        /// NextDouble never reaches 1, so max is never returned, unlike Unity's float Range, which
        /// includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : source.Next(min, max);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Each frame lasts exactly 0.05 s, so Time.time after n frames is n times 0.05; Unity's
        /// frame time varies.
        /// </summary>
        public static float deltaTime => PlayerLoop.Step;
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class LayerMask
    {
        private static readonly string[] names =
            { "Default", "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "RoomVolume" };

        /// <summary>
        /// Layer numbers come from the order of this list, so "Player" is layer 1 and "RoomVolume"
        /// is 6; Unity takes them from the project's settings, where layer 1 is a built-in layer.
        /// An unknown name gives -1 in both.
        /// </summary>
        public static int NameToLayer(string name) => Array.IndexOf(names, name);

        public static int GetMask(params string[] layers)
        {
            var mask = 0;
            foreach (var l in layers)
                if (NameToLayer(l) >= 0) mask |= 1 << NameToLayer(l);
            return mask;
        }
    }

    /// <summary>Queries over the scene's box colliders, each an oriented box from its transform.</summary>
    public static class Physics
    {
        private struct Box
        {
            public Vector3 c;
            public Vector3[] axis;
            public Vector3 half;
            public float Half(int i) => i == 0 ? half.x : i == 1 ? half.y : half.z;
        }

        private static Box BoxOf(BoxCollider b)
        {
            var t = b.transform;
            var s = Vector3.Scale(t.lossyScale, b.size) * 0.5f;
            return new Box
            {
                c = t.position + t.rotation * Vector3.Scale(t.lossyScale, b.center),
                axis = new[] { t.right, t.up, t.forward },
                half = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))
            };
        }

        /// <summary>
        /// Only box colliders take part in every query. UseGlobal is treated like Collide, so
        /// triggers are hit, which matches Unity's default setting.
        /// </summary>
        private static IEnumerable<BoxCollider> Colliders(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).Where(b => b.enabled
                && (mask & (1 << b.gameObject.layer)) != 0 && !(b.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask,
            QueryTriggerInteraction query)
        {
            hit = default;
            var d = direction.normalized;
            var best = float.MaxValue;
            foreach (var b in Colliders(layerMask, query))
            {
                var box = BoxOf(b);
                float near = float.MinValue, far = float.MaxValue;
                var normal = Vector3.zero;
                var miss = false;
                for (var i = 0; i < 3 && !miss; i++)
                {
                    var e = Vector3.Dot(box.axis[i], box.c - origin);
                    var f = Vector3.Dot(box.axis[i], d);
                    if (Math.Abs(f) < 1e-7f)
                    {
                        miss = Math.Abs(e) > box.Half(i);
                        continue;
                    }
                    var t1 = (e - box.Half(i)) / f;
                    var t2 = (e + box.Half(i)) / f;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > near) { near = t1; normal = f > 0 ? -box.axis[i] : box.axis[i]; }
                    far = Math.Min(far, t2);
                }
                // A ray that starts inside a box does not hit it.
                if (miss || near > far || near < 0f || near > maxDistance || near >= best) continue;
                best = near;
                hit = new RaycastHit { point = origin + d * near, normal = normal, distance = near, collider = b };
            }
            return best < float.MaxValue;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, query);

        private static bool Touches(Box box, Vector3 p, float radius)
        {
            var closest = box.c;
            for (var i = 0; i < 3; i++)
                closest += box.axis[i] * Mathf.Clamp(Vector3.Dot(p - box.c, box.axis[i]), -box.Half(i), box.Half(i));
            return (closest - p).sqrMagnitude <= radius * radius;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) =>
            Colliders(layerMask, query).Where(b => Touches(BoxOf(b), position, radius)).ToArray<Collider>();

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) =>
            OverlapSphere(position, radius, layerMask, query).Length > 0;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction query)
        {
            var a = new Box { c = center, half = halfExtents,
                axis = new[] { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward } };
            return Colliders(layerMask, query).Any(b => Overlap(a, BoxOf(b)));
        }

        /// <summary>Separating-axis test of two oriented boxes.</summary>
        private static bool Overlap(Box a, Box b)
        {
            var axes = new List<Vector3>(a.axis.Concat(b.axis));
            foreach (var i in a.axis)
                foreach (var j in b.axis)
                    if (Vector3.Cross(i, j).sqrMagnitude > 1e-6f) axes.Add(Vector3.Cross(i, j).normalized);
            foreach (var l in axes)
            {
                float ra = 0, rb = 0;
                for (var i = 0; i < 3; i++)
                {
                    ra += a.Half(i) * Math.Abs(Vector3.Dot(a.axis[i], l));
                    rb += b.Half(i) * Math.Abs(Vector3.Dot(b.axis[i], l));
                }
                if (Math.Abs(Vector3.Dot(b.c - a.c, l)) > ra + rb) return false;
            }
            return true;
        }
    }

    public class Camera : MonoBehaviour
    {
        /// <summary>
        /// The first camera found is returned whatever its tag, where Unity returns the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindFirstObjectByType<Camera>();
    }

    public static class Cursor
    {
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 unless set, where Unity reports the real window and
        /// does not let it be set.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// Only German and English are told apart, from the process's UI culture; any other
        /// language gives Unknown, where Unity reads the system language and has many more values.
        /// </summary>
        public static SystemLanguage systemLanguage =>
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? SystemLanguage.German
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? SystemLanguage.English : SystemLanguage.Unknown;
    }

    public class Shader : Object
    {
        /// <summary>
        /// A name that matches no shader still gives a new Shader here, where Unity returns null.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        public Color color { get; set; }
        /// <summary>
        /// HasProperty is always false and the setters keep nothing, so values set through them
        /// cannot be read back, unlike a Unity material with a shader that has those properties.
        /// </summary>
        public bool HasProperty(string property) => false;
        public void SetFloat(string property, float value) { }
        public void SetColor(string property, Color value) { }
        public void EnableKeyword(string keyword) { }
    }

    public class MeshRenderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class Light : Component
    {
        public LightType type;
        public Color color;
        public float range, intensity;
        public LightShadows shadows;
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) => new Font { name = fontNames[0] };
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public Font font;
        public TextClipping clipping;
        public bool wordWrap, richText;
        public int fontSize;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
    }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
    }

    public static class GUI
    {
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        /// <summary>The labels of the last frame: pixel rect and text.</summary>
        public static readonly List<KeyValuePair<Rect, string>> Labels = new List<KeyValuePair<Rect, string>>();
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// Nothing is drawn; each label's rect and text are kept in Labels instead, and DrawTexture
        /// does nothing at all.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Labels.Add(new KeyValuePair<Rect, string>(position, text));
    }

    /// <summary>The frame driver: the start and the tests call Frame for each frame.</summary>
    public static class PlayerLoop
    {
        public const float Step = 0.05f;
        internal static readonly List<Object> doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Frame()
        {
            REPOLib.Modules.NetworkedEvent.Deliver();
            Time.time += Step;
            Time.unscaledTime += Step;
            // Only Start, Update and OnGUI run. Unity also calls FixedUpdate, LateUpdate,
            // OnEnable, OnDisable and the other messages.
            var behaviours = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (var b in behaviours.Where(b => b && !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (var b in behaviours.Where(b => b)) Call(b, "Update");
            GUI.Labels.Clear();
            // OnGUI is called once per frame with a Repaint event, so Labels holds just that pass;
            // Unity also calls it for Layout and for each input event.
            Event.current = new Event { type = EventType.Repaint };
            foreach (var b in behaviours.Where(b => b)) Call(b, "OnGUI");
            foreach (var o in doomed.ToList()) Object.DestroyImmediate(o);
            doomed.Clear();
            BepInEx.UnityInput.State.EndFrame();
        }

        internal static void Call(Component c, string name)
        {
            var type = c.GetType();
            if (!methods.TryGetValue((type, name), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                methods[(type, name)] = m;
            }
            try
            {
                m?.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[Error: Unity] " + e.InnerException);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Named by a using line only.</summary>
    public static class SceneManager { }
}

namespace UnityEngine.UI
{
    /// <summary>Named by a using line only.</summary>
    public class Image { }
}
