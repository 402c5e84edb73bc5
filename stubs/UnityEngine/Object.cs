// Stands in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal int instanceId = System.Threading.Interlocked.Increment(ref nextId);
        internal bool destroyed;
        string objName = "";

        public virtual string name { get => objName; set => objName = value ?? ""; }
        internal virtual Object CloneAsset() { var o = (Object)MemberwiseClone(); o.instanceId = System.Threading.Interlocked.Increment(ref nextId); return o; }
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().Name})";
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other is null || other is Object) && IsNull(this) && IsNull(other as Object);
        public override int GetHashCode() => instanceId;

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || IsNull(a) && IsNull(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
            => EngineLoop.InstantiateObject(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate(original, parent, false);

        public static void Destroy(Object obj) => EngineLoop.ScheduleDestroy(obj, 0f);
        /// <summary>
        /// Does nothing here, unlike Unity, which moves the object into a scene that survives scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => (T)EngineLoop.FindObjects(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)EngineLoop.FindObjects(typeof(T), includeInactive).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal bool liveActive;   // lifecycle state: last known "active in a live scene"
        internal bool isPrefab;     // set on the root of a prefab asset by EngineLoop.MarkAsPrefab
        Transform tr;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            tr = rect ? new RectTransform() : new Transform();
            tr.go = this;
            this.components.Add(tr);
            EngineLoop.Register(this);
            if (components != null)
                foreach (var t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, Transform transform) // used by Instantiate: no lifecycle yet
        {
            this.name = name;
            tr = transform;
            tr.go = this;
            components.Add(tr);
            EngineLoop.Register(this);
        }

        public Transform transform => tr;
        /// <summary>
        /// Any string is accepted here, unlike Unity, which rejects a tag that is not defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is kept here, unlike Unity, which only accepts layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && (tr.parentTr == null || tr.parentTr.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            activeSelfFlag = value;
            EngineLoop.RefreshActivation(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req == typeof(RectTransform) && !(tr is RectTransform)) ToRectTransform();
                    else if (req != null && !typeof(Transform).IsAssignableFrom(req) && GetComponent(req) == null && !req.IsAbstract) AddComponent(req);
            if (componentType == typeof(RectTransform) && !(tr is RectTransform)) return ToRectTransform();
            if (typeof(Transform).IsAssignableFrom(componentType)) return tr;
            // DisallowMultipleComponent is not checked, so a second copy of such a component is
            // always added, unlike Unity, which refuses it.
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            EngineLoop.OnComponentAdded(c);
            return c;
        }
        internal void Attach(Component c) { c.go = this; components.Add(c); }

        // Unity turns the Transform into a RectTransform when a UI component needs one.
        RectTransform ToRectTransform()
        {
            var old = tr;
            var rt = new RectTransform { go = this };
            rt.localPos = old.localPos; rt.localRot = old.localRot; rt.localScl = old.localScl;
            rt.parentTr = old.parentTr;
            var siblings = old.parentTr != null ? old.parentTr.children : EngineLoop.RootTransforms;
            int i = siblings.IndexOf(old);
            if (i >= 0) siblings[i] = rt;
            foreach (var ch in old.children) { ch.parentTr = rt; rt.children.Add(ch); }
            old.children.Clear();
            old.destroyed = true;
            components[components.IndexOf(old)] = rt;
            tr = rt;
            rt.localPosition = old.localPos;
            return rt;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (var ch in tr.children.ToArray())
                foreach (var g in ch.go.SelfAndDescendants()) yield return g;
        }
        internal IEnumerable<Component> ComponentsInChildren(Type type, bool includeInactive)
        {
            foreach (var g in SelfAndDescendants())
            {
                if (g.destroyed || !includeInactive && g != this && !g.activeInHierarchy) continue; // the object itself is always searched
                foreach (var c in g.components) if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)ComponentsInChildren(typeof(T), includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = tr; t != null; t = t.parentTr)
                if (includeInactive || t.go.activeInHierarchy) list.AddRange(t.go.GetComponents<T>());
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split('/');
                foreach (var root in EngineLoop.SceneRoots)
                    if (root.activeInHierarchy && root.name == parts[0])
                    {
                        var t = parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            foreach (var root in EngineLoop.SceneRoots)
                foreach (var g in root.SelfAndDescendants())
                    if (!g.destroyed && g.activeInHierarchy && g.name == name && !EngineLoop.IsPrefabObject(g)) return g;
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool lcAwoken, lcStarted, lcEnabled;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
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
                EngineLoop.RefreshEnabled(this);
            }
        }
        public bool isActiveAndEnabled => enabledFlag && go != null && !destroyed && go.activeInHierarchy && !EngineLoop.IsPrefabObject(go);
        internal bool EnabledRaw { get => enabledFlag; set => enabledFlag = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.activeInHierarchy || destroyed)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return EngineLoop.StartCoroutine(this, routine, null);
        }
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(this, routine, null, null);
        public void StopAllCoroutines() => EngineLoop.StopAllCoroutines(this);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTr;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos;
        internal Quaternion localRot = Quaternion.identity;
        internal Vector3 localScl = Vector3.one;

        protected internal Transform() { }

        public Transform parent { get => parentTr; set => SetParent(value, true); }
        public int childCount => children.Count;
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list here, unlike
        /// Unity, which throws a UnityException about the child being out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            for (var a = p; a != null; a = a.parentTr) if (a == this) return; // no cycles
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ls = lossyScale;
            var old = parentTr;
            if (old != null) old.children.Remove(this); else EngineLoop.RemoveRoot(go);
            parentTr = p;
            if (p != null) p.children.Add(this); else EngineLoop.AddRoot(go);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(ls.x, ps.x), Div(ls.y, ps.y), Div(ls.z, ps.z));
            }
            OnParentChanged();
            EngineLoop.RefreshActivation(go);
        }
        static float Div(float a, float b) => b == 0 ? a : a / b;
        internal virtual void OnParentChanged() { }

        public Transform Find(string n)
        {
            var parts = n.Split('/');
            Transform cur = this;
            foreach (var part in parts)
            {
                Transform next = null;
                if (part == "..") next = cur.parentTr;
                else foreach (var c in cur.children) if (c.go.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 lossyScale
        {
            get
            {
                var s = localScl;
                for (var p = parentTr; p != null; p = p.parentTr) s = Vector3.Scale(s, p.localScl);
                return s;
            }
        }
        public Quaternion rotation
        {
            get { var r = localRot; for (var p = parentTr; p != null; p = p.parentTr) r = p.localRot * r; return r; }
            set => localRot = parentTr == null ? value : Quaternion.Inverse(parentTr.rotation) * value;
        }
        public Vector3 position
        {
            get => parentTr == null ? localPosition : parentTr.TransformPoint(localPosition);
            set => localPosition = parentTr == null ? value : parentTr.InverseTransformPoint(value);
        }
        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localRot * Vector3.Scale(p, localScl) + localPosition;
            return parentTr == null ? v : parentTr.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = parentTr == null ? p : parentTr.InverseTransformPoint(p);
            v = Quaternion.Inverse(localRot) * (v - localPosition);
            return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 anchorMinV = new Vector2(0.5f, 0.5f), anchorMaxV = new Vector2(0.5f, 0.5f), pivotV = new Vector2(0.5f, 0.5f);
        Vector2 anchoredPos, sizeD = new Vector2(100f, 100f);
        float posZ;

        public RectTransform() { }

        public Vector2 anchorMin { get => anchorMinV; set => anchorMinV = value; }
        public Vector2 anchorMax { get => anchorMaxV; set => anchorMaxV = value; }
        public Vector2 pivot { get => pivotV; set => pivotV = value; }
        public Vector2 sizeDelta { get => sizeD; set => sizeD = value; }
        public Vector2 anchoredPosition { get => anchoredPos; set => anchoredPos = value; }

        Rect ParentRect => parentTr is RectTransform prt ? prt.rect : new Rect(0, 0, 0, 0);
        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                var size = new Vector2(pr.width * (anchorMaxV.x - anchorMinV.x) + sizeD.x, pr.height * (anchorMaxV.y - anchorMinV.y) + sizeD.y);
                return new Rect(-pivotV.x * size.x, -pivotV.y * size.y, size.x, size.y);
            }
        }
        Vector2 AnchorReference()
        {
            var pr = ParentRect;
            if (!(parentTr is RectTransform)) return Vector2.zero;
            return new Vector2(pr.x + pr.width * Mathf.Lerp(anchorMinV.x, anchorMaxV.x, pivotV.x),
                               pr.y + pr.height * Mathf.Lerp(anchorMinV.y, anchorMaxV.y, pivotV.y));
        }
        public override Vector3 localPosition
        {
            get { var a = AnchorReference(); return new Vector3(a.x + anchoredPos.x, a.y + anchoredPos.y, posZ); }
            set { var a = AnchorReference(); anchoredPos = new Vector2(value.x - a.x, value.y - a.y); posZ = value.z; }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
        internal void CopyFrom(RectTransform o)
        {
            anchorMinV = o.anchorMinV; anchorMaxV = o.anchorMaxV; pivotV = o.pivotV;
            anchoredPos = o.anchoredPos; sizeD = o.sizeD; posZ = o.posZ;
        }
    }

    public class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal double waitUntilTime;
        internal int yieldFrame;
        internal bool done;
        internal Coroutine() { }
    }
}
