// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour and Transform.
// Destroyed objects compare equal to null, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object o) { if (!IsNull(o)) PlayerLoop.QueueDestroy(o); }
        /// <summary>
        /// The delay is ignored, so the object is queued for destruction at once; Unity waits the
        /// given seconds first.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);
        public static void DestroyImmediate(Object o) { if (!IsNull(o)) o.DestroyNow(); }
        /// <summary>
        /// This does nothing here; in Unity it keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>
        /// The sort mode is ignored, and results follow the order of the game object list; Unity
        /// sorts by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public bool CompareTag(string t) => gameObject.tag == t;
        public void SendMessage(string method, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObject.SendMessage(method, value, options);
        internal override void DestroyNow()
        {
            if (destroyed) return;
            gameObject.RemoveComponent(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour m && gameObject != null && gameObject.activeInHierarchy && m.awoken)
                    PlayerLoop.Send(m, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            All.Add(this);
            foreach (Type t in types) AddComponent(t);
        }

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy) PlayerLoop.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            // The name is copied once here, so renaming the game object later leaves its
            // components' names unchanged; in Unity a component's name is always its game object's
            // name.
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour m) PlayerLoop.Register(m);
            return c;
        }
        internal void RemoveComponent(Component c) => components.Remove(c);
        internal IEnumerable<Component> Components => components;

        public T GetComponent<T>() { foreach (Component c in components) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }
        static void Collect<T>(GameObject g, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.GetComponents<T>());
            foreach (Transform child in g.transform.Children) Collect(child.gameObject, found, includeInactive);
        }
        public bool CompareTag(string t) => tag == t;

        public void SendMessage(string method, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            foreach (Component c in components.ToArray())
            {
                var info = c.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (info == null) continue;
                info.Invoke(c, info.GetParameters().Length == 0 ? null : new[] { value });
                received = true;
            }
            if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + method + " has no receiver!");
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            var filter = g.AddComponent<MeshFilter>();
            // Only the cube gets a mesh here, and every primitive gets a BoxCollider; Unity gives
            // each shape its own mesh and a matching collider (a SphereCollider for a sphere, a
            // CapsuleCollider for a capsule or cylinder, a MeshCollider for a plane or quad).
            if (type == PrimitiveType.Cube) filter.sharedMesh = UnitCube();
            g.AddComponent<MeshRenderer>();
            g.AddComponent<BoxCollider>();
            return g;
        }

        // Unity's built-in cube: 1 unit, centred, four vertices and two triangles a face.
        static Mesh UnitCube()
        {
            var vertices = new Vector3[24]; var normals = new Vector3[24]; var uv = new Vector2[24]; var triangles = new int[36];
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            for (int face = 0; face < 6; face++)
            {
                Vector3 n = axes[face], u = face < 2 ? Vector3.forward : Vector3.right, v = Vector3.Cross(n, u);
                for (int corner = 0; corner < 4; corner++)
                {
                    float a = corner == 0 || corner == 3 ? -0.5f : 0.5f, b = corner < 2 ? -0.5f : 0.5f;
                    vertices[face * 4 + corner] = n * 0.5f + u * a + v * b; normals[face * 4 + corner] = n;
                    uv[face * 4 + corner] = new Vector2(a + 0.5f, b + 0.5f);
                }
                int[] quad = { 0, 2, 1, 0, 3, 2 };
                for (int i = 0; i < 6; i++) triangles[face * 6 + i] = face * 4 + quad[i];
            }
            return new Mesh { name = "Cube", vertices = vertices, normals = normals, uv = uv, triangles = triangles };
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour m) PlayerLoop.Unregister(m, activeInHierarchy);
            transform.SetParent(null);
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        Transform parentValue;
        // Bumped by every change of any pose, so that cached world matrices (the colliders') know when to refresh.
        internal static int Version;
        Vector3 position0; Quaternion rotation0 = Quaternion.identity; Vector3 scale0 = Vector3.one;
        public Vector3 localPosition { get => position0; set { position0 = value; Version++; } }
        public Quaternion localRotation { get => rotation0; set { rotation0 = value; Version++; } }
        public Vector3 localScale { get => scale0; set { scale0 = value; Version++; } }
        internal IEnumerable<Transform> Children => children;
        public System.Collections.IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation; Vector3 s = lossyScale;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            Version++;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            rotation = r;
            position = p;
            Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(ps.x == 0 ? s.x : s.x / ps.x, ps.y == 0 ? s.y : s.y / ps.y, ps.z == 0 ? s.z : s.z / ps.z);
        }
        public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t.parentValue) if (t == other) return true; return false; }

        public Matrix4x4 localToWorldMatrix => parentValue == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : parentValue.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 lossyScale => parentValue == null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);

        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }
}
