// Stand-in for UnityEngine.GameObject, Component, Behaviour and MonoBehaviour (Unity engine core):
// the object tree, components, active/enabled flags and the lifecycle calls (Awake, OnEnable, Start,
// Update, LateUpdate, OnDisable, OnDestroy) that the frame loop (FrameLoop.cs) makes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfFlag = true;
        Transform transformComponent;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            FrameLoop.Register(this);
            // Every object gets a RectTransform in this stub; in Unity a plain GameObject has a
            // Transform, and only UI objects get a RectTransform.
            transformComponent = (Transform)AddComponentInternal(typeof(RectTransform), false);
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => transformComponent;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted; Unity throws when a tag is set that is not defined in the Tag
        /// Manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && !destroyed && (transform?.parent == null || transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value || destroyed) return;
            bool wasActive = activeInHierarchy;
            activeSelfFlag = value;
            if (wasActive != activeInHierarchy) FrameLoop.ActiveChanged(this, activeInHierarchy);
        }

        /// <summary>
        /// Matches only the exact name; Unity also accepts a hierarchy path with '/' separators.
        /// </summary>
        public static GameObject Find(string name) => FrameLoop.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform) || componentType == typeof(RectTransform)) return transform;
            return AddComponentInternal(componentType, true);
        }

        internal Component AddComponentInternal(Type componentType, bool wire)
        {
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(Wiring.Concrete(t));
            var c = (Component)Activator.CreateInstance(Wiring.Concrete(componentType), true);
            c.gameObjectRef = this;
            components.Add(c);
            if (wire) Wiring.Wire(c);
            FrameLoop.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (type.IsInstanceOfType(c) && c) return c;
            // For some types, a missing component is added here instead; Unity's GetComponent
            // never adds one and returns null.
            return Wiring.AddsWhenMissing(type) ? AddComponent(Wiring.Concrete(type)) : null;
        }

        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type && c);

        public bool TryGetComponent<T>(out T component)
        {
            component = (T)(object)components.FirstOrDefault(c => c is T && c);
            return component != null;
        }

        public T[] GetComponents<T>() => components.Where(c => c is T && c).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => type.IsInstanceOfType(c) && c).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = Descendants(includeInactive).SelectMany(g => g.components).OfType<T>().FirstOrDefault(c => (c as Object));
            if (found == null && Wiring.AddsWhenMissing(typeof(T))) return (T)(object)AddComponent(Wiring.Concrete(typeof(T)));
            return found;
        }

        public Component GetComponentInChildren(Type type, bool includeInactive = false) =>
            Descendants(includeInactive).SelectMany(g => g.components).FirstOrDefault(c => type.IsInstanceOfType(c) && c);

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.components).OfType<T>().Where(c => (c as Object)).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(false)); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.components.OfType<T>().FirstOrDefault(x => (x as Object));
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.components.OfType<T>().Where(x => (x as Object)));
            return list.ToArray();
        }

        public void SendMessage(string methodName, object value = null) => FrameLoop.SendMessage(this, methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => FrameLoop.SendMessage(this, methodName, value);
        public void BroadcastMessage(string methodName, object value = null)
        {
            foreach (var g in Descendants(false).ToList()) FrameLoop.SendMessage(g, methodName, value);
        }

        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            foreach (var child in transform.children.ToList())
                foreach (var g in child.gameObject.Descendants(includeInactive))
                    yield return g;
        }

        internal GameObject CloneTree(Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<object, object>();
            var copy = CopyTree(this, map);
            copy.name = name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            foreach (var pair in map)
                if (pair.Value is Component c) Wiring.Remap(c, map);
            FrameLoop.Wake(copy);
            return copy;
        }

        static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { tag = source.tag, layer = source.layer };
            copy.activeSelfFlag = source.activeSelfFlag;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            ((RectTransform)copy.transform).CopyLayout((RectTransform)source.transform);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.components)
            {
                if (c is Transform || !c) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                Wiring.CopyFields(c, cc);
                cc.gameObjectRef = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in source.transform.children.ToList())
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            if (activeInHierarchy) FrameLoop.ActiveChanged(this, false);
            foreach (var c in components.ToList()) FrameLoop.ComponentDestroyed(c);
            // Marked destroyed before it leaves its parent, so that nothing on it wakes again.
            base.DestroyNow();
            foreach (var c in components) c.destroyed = true;
            transform.SetParent(null, false);
            FrameLoop.Unregister(this);
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Component : Object
    {
        internal GameObject gameObjectRef;

        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;
        public override string name { get => gameObjectRef?.name ?? ""; set { if (gameObjectRef != null) gameObjectRef.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null) => gameObject.SendMessage(methodName, value);
        public void BroadcastMessage(string methodName, object value = null) => gameObject.BroadcastMessage(methodName, value);

        internal override void DestroyNow()
        {
            if (destroyed || this is Transform) return;
            FrameLoop.ComponentDestroyed(this);
            base.DestroyNow();
            gameObjectRef?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (gameObject != null && gameObject.activeInHierarchy) FrameLoop.EnabledChanged(this, value);
            }
        }

        public bool isActiveAndEnabled => enabledFlag && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();


        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }

        public Coroutine StartCoroutine(string methodName, object value = null)
        {
            var m = FrameLoop.FindMethod(GetType(), methodName);
            var routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            return StartCoroutine(routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in coroutines.ToList())
                if (co.Root == routine) co.Stop();
        }

        public void StopCoroutine(string methodName)
        {
            foreach (var co in coroutines.ToList())
                if (co.MethodName == methodName) co.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (var co in coroutines.ToList()) co.Stop();
        }

        /// <summary>
        /// Runs as a coroutine in this stub, so StopAllCoroutines and deactivating the object also
        /// cancel it; in Unity, StopAllCoroutines leaves pending invokes running.
        /// </summary>
        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            var m = FrameLoop.FindMethod(GetType(), methodName);
            if (m == null) { Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called."); return; }
            IEnumerator Run()
            {
                yield return new WaitForSeconds(time);
                while (true)
                {
                    m.Invoke(this, null);
                    if (repeatRate < 0) yield break;
                    yield return new WaitForSeconds(repeatRate);
                }
            }
            var co = StartCoroutine(Run());
            if (co != null) co.InvokeName = methodName;
        }

        public void CancelInvoke()
        {
            foreach (var co in coroutines.ToList())
                if (co.InvokeName != null) co.Stop();
        }

        public void CancelInvoke(string methodName)
        {
            foreach (var co in coroutines.ToList())
                if (co.InvokeName == methodName) co.Stop();
        }

        public bool IsInvoking(string methodName) => coroutines.Any(c => c.InvokeName == methodName && !c.Done);
        public bool IsInvoking() => coroutines.Any(c => c.InvokeName != null && !c.Done);
    }
}
