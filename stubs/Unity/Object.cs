// Stand-in for Unity: objects, game objects and components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Cube = 3 }

    public class Object : Il2CppObjectBase
    {
        private string _name = "";
        internal bool Destroyed;
        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        /// <summary>
        /// The ID here comes from the object's pointer, so every object built with the
        /// parameterless constructor gets 0, where Unity gives each object its own instance ID.
        /// </summary>
        public int GetInstanceID() => (int)(Pointer.ToInt64() >> 4);

        public static void Destroy(Object obj) => Engine.QueueDestroy(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.QueueDestroy(obj, t);
        public static void DontDestroyOnLoad(Object obj)
        {
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null) go.transform.Root.gameObject.KeepOnLoad = true;
        }

        /// <summary>
        /// Only components are searched here, so asking for GameObject finds nothing, where Unity
        /// returns the active game objects themselves.
        /// </summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) =>
            Engine.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components)
                .Where(c => type.Managed.IsInstanceOfType(c)).Cast<Object>().ToArray();
        public static Object FindObjectOfType(Il2CppSystem.Type type) => FindObjectsOfType(type).FirstOrDefault();

        private static bool IsNull(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o is null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool KeepOnLoad;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            Attach(t);
            Engine.Live.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        private void Attach(Component c) { c.Owner = this; Components.Add(c); }

        public T AddComponent<T>() where T : Component
        {
            var type = typeof(T);
            if (type == typeof(RectTransform) || type == typeof(Canvas) || typeof(UI.Graphic).IsAssignableFrom(type)) ReplaceTransform();
            if (type == typeof(RectTransform)) return (T)(Component)transform;
            Component c;
            if (type.GetConstructor(Type.EmptyTypes) is { } plain) c = (Component)plain.Invoke(null);
            else if (ClassInjector.Registered.Contains(type))
                c = (Component)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { NewPointer() }, null);
            else throw new InvalidOperationException($"AddComponent: {type.Name} is not registered with ClassInjector");
            Attach(c);
            return (T)c;
        }

        // A RectTransform takes the place of the plain Transform, keeping its place in the tree.
        private void ReplaceTransform()
        {
            if (transform is RectTransform) return;
            var old = transform;
            var rt = new RectTransform { Owner = this };
            old.MoveTo(rt);
            Components[0] = rt;
            old.Destroyed = true;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component => transform.GetComponentsInChildren<T>(includeInactive);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // The type argument is ignored, so this always builds a cube named "Cube", where Unity
            // builds the primitive that was asked for and names it after that type.
            var g = new GameObject("Cube");
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            g.AddComponent<BoxCollider>();
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;
        public override string name { get => Owner.name; set => Owner.name = value; }

        public T GetComponent<T>() where T : Component => Owner.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : Component => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.GetComponent<T>() is { } c) return c;
            return null;
        }
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var c in t.Children) Walk(c);
            }
            Walk(transform);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !Destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }
}
