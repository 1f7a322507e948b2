// Stand-in for what Unity's scene and prefab serialization gives a component (Unity engine core):
// each null serialized reference is wired to the scene's root instance of its type, else to a new
// object named after the field (under a parent of its own, below the owner); null strings, arrays,
// lists and [Serializable] classes get empty values; Instantiate copies the serialized fields and
// points references inside the copied tree at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Wiring
    {
        // Abstract component types and the concrete type that a scene holds for them.
        public static readonly Dictionary<string, string> ConcreteTypes = new Dictionary<string, string>
        {
            ["TMPro.TMP_Text"] = "TMPro.TextMeshProUGUI",
            ["UnityEngine.UI.Graphic"] = "UnityEngine.UI.Image",
            ["UnityEngine.UI.MaskableGraphic"] = "UnityEngine.UI.Image",
            ["UnityEngine.UI.Selectable"] = "UnityEngine.UI.Button",
            ["UnityEngine.Renderer"] = "UnityEngine.MeshRenderer",
        };

        static readonly string[] uiNamespaces = { "UnityEngine.UI", "TMPro" };
        static readonly string[] uiTypes = { "UnityEngine.Canvas", "UnityEngine.CanvasGroup", "UnityEngine.CanvasRenderer", "UnityEngine.EventSystems.EventTrigger" };
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Stack<object> chain = new Stack<object>();

        public static Type Concrete(Type t)
        {
            if (!t.IsAbstract && !t.IsInterface) return t;
            if (ConcreteTypes.TryGetValue(t.FullName, out var name))
            {
                var c = t.Assembly.GetType(name) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(x => x != null);
                if (c != null) return c;
            }
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes)
                .Where(x => t.IsAssignableFrom(x) && !x.IsAbstract && !x.IsInterface && !x.ContainsGenericParameters)
                .OrderBy(x => x.Assembly == t.Assembly ? 0 : 1).ThenBy(x => x.FullName).FirstOrDefault() ?? t;
        }

        static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        // A UI component that the scene would have held where the code looks for it.
        public static bool AddsWhenMissing(Type t) =>
            typeof(Component).IsAssignableFrom(t) && (uiNamespaces.Contains(t.Namespace) || uiTypes.Contains(t.FullName));

        public static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t.Assembly != typeof(Wiring).Assembly; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)
                        && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)))
                        list.Add(f);
            // Stand-in components (UnityEvent fields of a Button...) are wired too.
            for (var t = type; t != null && t != typeof(object) && t.Assembly == typeof(Wiring).Assembly; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && f.IsDefined(typeof(SerializeField), true)) list.Add(f);
            return fieldCache[type] = list.ToArray();
        }

        public static void Wire(object owner)
        {
            if (chain.Contains(owner)) return;
            chain.Push(owner);
            try
            {
                foreach (var f in SerializedFields(owner.GetType()))
                {
                    if (f.IsDefined(typeof(HideInInspector), true)) continue;
                    var value = f.GetValue(owner);
                    var ft = f.FieldType;
                    // A component the code made with `new` has no object: Unity's null, that the scene replaces.
                    if (value is Object uo) { if (!uo || uo is Component c && c.gameObject == null) f.SetValue(owner, Resolve(ft, f.Name, owner)); continue; }
                    if (value != null)
                    {
                        if (ft.IsClass && ft != typeof(string) && !(value is IEnumerable) && ft.IsSerializable) Wire(value);
                        continue;
                    }
                    if (ft == typeof(string)) f.SetValue(owner, "");
                    else if (ft.IsArray) f.SetValue(owner, Array.CreateInstance(ft.GetElementType(), 0));
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(owner, Activator.CreateInstance(ft));
                    else if (typeof(Object).IsAssignableFrom(ft)) f.SetValue(owner, Resolve(ft, f.Name, owner));
                    else if (ft.IsClass && ft.IsSerializable && !ft.IsAbstract && ft.GetConstructor(Type.EmptyTypes) != null)
                    {
                        var inner = Activator.CreateInstance(ft);
                        f.SetValue(owner, inner);
                        Wire(inner);
                    }
                }
            }
            finally { chain.Pop(); }
        }

        static Object Resolve(Type type, string fieldName, object owner)
        {
            var root = FrameLoop.Roots.FirstOrDefault(r => type.IsInstanceOfType(r) && r);
            if (root != null) return root;
            var ancestor = chain.OfType<Object>().FirstOrDefault(type.IsInstanceOfType);
            if (ancestor != null) return ancestor;
            if (type == typeof(Object)) return null;
            if (typeof(ScriptableObject).IsAssignableFrom(type))
                return Concrete(type).IsAbstract ? null : ScriptableObject.CreateInstance(Concrete(type));
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                var asset = Concrete(type);
                if (asset.IsAbstract) return null;
                var o = (Object)Activator.CreateInstance(asset, true);
                o.name = fieldName;
                return o;
            }
            var holder = new GameObject(fieldName + " (parent)");
            var ownerTransform = IsPrefab(type, fieldName) ? Prefabs : (owner as Component)?.transform ?? (owner as GameObject)?.transform;
            if (ownerTransform != null) holder.transform.SetParent(ownerTransform, false);
            var go = new GameObject(fieldName);
            go.transform.SetParent(holder.transform, false);
            if (type == typeof(GameObject)) return go;
            if (typeof(Transform).IsAssignableFrom(type)) return go.transform;
            var concrete = Concrete(SceneType(type, owner));
            if (concrete.IsAbstract || concrete.IsInterface) return null;
            return go.AddComponent(concrete);
        }

        // A field typed with a library base class (a scroller's cell view prefab) holds, in the scene, the project's
        // subclass that the owner's other fields name.
        static Type SceneType(Type type, object owner)
        {
            if (type.Assembly != typeof(Wiring).Assembly) return type;
            foreach (var f in SerializedFields(owner.GetType()))
            {
                var t = f.FieldType.IsArray ? f.FieldType.GetElementType() : f.FieldType.IsGenericType ? f.FieldType.GetGenericArguments()[0] : f.FieldType;
                if (t != type && type.IsAssignableFrom(t) && t.Assembly != type.Assembly && !t.IsAbstract) return t;
            }
            return type;
        }

        // A prefab is an asset, not a scene object: it sits under an inactive root, so it never runs and
        // isn't shown, while its copies (Instantiate) are active.
        // (A component type named ...Prefab, such as a web view's CanvasWebViewPrefab, is a scene object.)
        static bool IsPrefab(Type type, string fieldName) =>
            fieldName.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 && type.Name.IndexOf("Prefab", StringComparison.Ordinal) < 0
            || Ancestry(type).Any(t => t.Name == "EnhancedScrollerCellView");

        static IEnumerable<Type> Ancestry(Type t) { for (; t != null; t = t.BaseType) yield return t; }

        static Transform prefabs;
        static Transform Prefabs
        {
            get
            {
                if (prefabs) return prefabs;
                var root = new GameObject("Prefabs");
                root.SetActive(false);
                return prefabs = root.transform;
            }
        }

        internal static void CopyFields(object source, object target)
        {
            foreach (var f in SerializedFields(source.GetType())) f.SetValue(target, CopyValue(f.GetValue(source), 0));
        }

        static object CopyValue(object value, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object _: return value;
                case string _: return value;
                case Array a:
                    var copy = (Array)a.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), depth + 1), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var l = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) l.Add(CopyValue(item, depth + 1));
                    return l;
            }
            var t = value.GetType();
            if (t.IsClass && t.IsSerializable && depth < 8 && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var c = Activator.CreateInstance(t);
                foreach (var f in SerializedFields(t)) f.SetValue(c, CopyValue(f.GetValue(value), depth + 1));
                return c;
            }
            return value;
        }

        // Points references to objects of the original tree at their copies.
        internal static void Remap(object target, Dictionary<object, object> map, int depth = 0)
        {
            foreach (var f in SerializedFields(target.GetType()))
            {
                var v = f.GetValue(target);
                if (v == null) continue;
                if (v is Object && map.TryGetValue(v, out var mapped)) f.SetValue(target, mapped);
                else if (v is IList list && !(v is string))
                {
                    for (int i = 0; i < list.Count; i++)
                        if (list[i] is Object o && map.TryGetValue(o, out var m)) list[i] = m;
                }
                else if (!(v is Object) && v.GetType().IsClass && v.GetType().IsSerializable && depth < 8) Remap(v, map, depth + 1);
            }
        }
    }
}
