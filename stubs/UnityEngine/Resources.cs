// Stand-in for UnityEngine.Resources (Unity engine): there is no Resources folder, so a load hands out a blank
// placeholder of the asked type named after the path (missing art is blank): textures, sprites, materials, fonts,
// empty text assets, ScriptableObjects, and prefabs (a GameObject kept under an inactive holder, so it does not run,
// while Instantiate of it gives an active copy). The same path and type give the same object, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();
        static GameObject prefabHolder;

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            var key = (path, systemTypeInstance);
            if (loaded.TryGetValue(key, out var asset) && asset) return asset;
            asset = Placeholder(path, systemTypeInstance);
            if (asset != null) loaded[key] = asset;
            return asset;
        }

        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
        public static Object[] LoadAll(string path) => new Object[0];
        public static Object[] LoadAll(string path, Type systemTypeInstance) => new Object[0];

        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(path);


        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        static Object Placeholder(string path, Type type)
        {
            var name = path.Substring(path.LastIndexOf('/') + 1);
            if (type == typeof(Sprite)) return Sprite.Blank(name);
            if (type == typeof(Texture2D) || type == typeof(Texture)) return new Texture2D(4, 4) { name = name };
            if (type == typeof(RenderTexture)) return new RenderTexture(4, 4, 0) { name = name };
            if (type == typeof(Material)) return new Material(Shader.Find("Standard")) { name = name };
            if (type == typeof(Shader)) return Shader.Find(name);
            if (type == typeof(Font)) return new Font(name);
            if (type == typeof(TextAsset)) return new TextAsset("") { name = name };
            if (type == typeof(GameObject)) return Prefab(name, null);
            if (typeof(Component).IsAssignableFrom(type) && !type.IsAbstract) return Prefab(name, type).GetComponent(type);
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                var so = ScriptableObject.CreateInstance(type);
                so.name = name;
                return so;
            }
            if (type != typeof(Object) && typeof(Object).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var o = (Object)Activator.CreateInstance(type);
                o.name = name;
                return o;
            }
            return null;
        }

        static GameObject Prefab(string name, Type component)
        {
            if (!prefabHolder)
            {
                prefabHolder = new GameObject("Resources (prefabs)");
                prefabHolder.SetActive(false);
            }
            var go = new GameObject(name);
            go.transform.SetParent(prefabHolder.transform, false);
            if (component != null && component != typeof(Transform) && component != typeof(RectTransform)) go.AddComponent(component);
            return go;
        }
    }
}
