// Stand-in for UnityEngine.Object and ScriptableObject (Unity engine core): names, instance ids,
// Destroy/Instantiate, and Unity's null semantics (a destroyed object == null, `if (obj)`).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        readonly int instanceId = ++nextId;
        string objectName;
        internal bool destroyed;

        public virtual string name { get => objectName ?? ""; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = Alive(a), aliveB = Alive(b);
            if (!aliveA || !aliveB) return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        // Marks the object (and, for a GameObject, its children and components) destroyed at the end of the frame.
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            FrameLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (Alive(obj)) obj.DestroyNow(); }

        internal virtual void DestroyNow() { destroyed = true; }


        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = (T)Clone(original, parent, false);
            var t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        public static Object Instantiate(Object original) => Clone(original, null, false);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace);

        static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return go.CloneTree(parent, worldPositionStays);
            if (original is Component c)
            {
                var clone = c.gameObject.CloneTree(parent, worldPositionStays);
                return clone.GetComponent(c.GetType());
            }
            // MemberwiseClone copies the readonly instanceId as well, so the copy shares
            // GetInstanceID and GetHashCode with the original, and its fields are a shallow copy;
            // in Unity every Instantiate gives an object with a new instance ID and copies its
            // serialized data.
            var copy = (Object)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => Find(type, false).FirstOrDefault();

        static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (var go in FrameLoop.AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.components)
                    if (type.IsInstanceOfType(c) && c) yield return c;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = type.Name;
            Wiring.Wire(so);
            FrameLoop.Invoke(so, "Awake");
            FrameLoop.Invoke(so, "OnEnable");
            return so;
        }
    }
}
