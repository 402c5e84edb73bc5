// Stands in for the Unity engine's player loop: lifecycle calls, coroutines, simulated time, main thread, Instantiate/Destroy.
#pragma warning disable SYSLIB0050
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Events;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public const float FrameTime = 0.02f;
        public static int Pending;

        static int mainThreadId = -1;
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static readonly List<(Func<bool> cond, TaskCompletionSource<bool> tcs)> untils = new List<(Func<bool>, TaskCompletionSource<bool>)>();
        static readonly List<Component> components = new List<Component>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static List<Coroutine> endOfFrame = new List<Coroutine>();
        static readonly List<(Object obj, double time)> destroyQueue = new List<(Object, double)>();
        internal static readonly List<Transform> RootTransforms = new List<Transform>();
        static readonly object untilLock = new object();

        sealed class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => EngineLoop.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Exception err = null;
                EngineLoop.Post(() => { try { d(state); } catch (Exception e) { err = e; } finally { done.Set(); } });
                done.Wait();
                if (err != null) throw err;
            }
            public override SynchronizationContext CreateCopy() => this;
        }
        static readonly MainContext context = new MainContext();

        public static bool IsMainThread => mainThreadId < 0 || Thread.CurrentThread.ManagedThreadId == mainThreadId;

        public static void Init(string dataRoot)
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context);
            foreach (var t in RootTransforms.ToArray())
                try { DestroyNow(t.go); } catch (Exception e) { Debug.LogException(e); }
            RootTransforms.Clear();
            components.Clear(); coroutines.Clear(); endOfFrame.Clear(); destroyQueue.Clear();
            while (posted.TryDequeue(out _)) { }
            lock (untilLock) untils.Clear();
            Interlocked.Exchange(ref Pending, 0);
            idleBusyWorkers = BusyWorkers();
            Time.Reset();
            Input.Reset();
            UIElements.MouseCaptureController.captured = null; // a new scene: nothing holds the mouse
            Application.SetRoot(dataRoot);
            PlayerPrefs.Load(System.IO.Path.Combine(System.IO.Path.GetFullPath(dataRoot), "PlayerPrefs.json"));
        }

        static int idleBusyWorkers;
        static int BusyWorkers() { ThreadPool.GetMaxThreads(out int max, out _); ThreadPool.GetAvailableThreads(out int free, out _); return max - free; }

        public static void Post(Action a) { if (a != null) posted.Enqueue(a); }

        public static Task NextFrame()
        {
            var tcs = new TaskCompletionSource<bool>();
            Post(() => tcs.TrySetResult(true));
            return tcs.Task;
        }

        public static Task Until(Func<bool> c)
        {
            var tcs = new TaskCompletionSource<bool>();
            lock (untilLock) untils.Add((c, tcs));
            return tcs.Task;
        }

        public static void Run(float seconds)
        {
            double end = Time.unscaledTimeD + seconds - 1e-6;
            while (Time.unscaledTimeD < end) Step();
        }

        public static void Step()
        {
            if (mainThreadId < 0) { mainThreadId = Thread.CurrentThread.ManagedThreadId; SynchronizationContext.SetSynchronizationContext(context); }
            else if (SynchronizationContext.Current != context && IsMainThread) SynchronizationContext.SetSynchronizationContext(context);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (Volatile.Read(ref Pending) > 0 && sw.Elapsed.TotalSeconds < 10) Thread.Sleep(1);
            // Work handed to the thread pool (Task.Run) ends before the clock moves on, as if it took no game time.
            while ((ThreadPool.PendingWorkItemCount > 0 || BusyWorkers() > idleBusyWorkers) && sw.ElapsedMilliseconds < 50) Thread.Sleep(1);
            Time.Advance();

            int n = posted.Count;
            for (int i = 0; i < n && posted.TryDequeue(out var a); i++) Guard(a);
            List<(Func<bool> cond, TaskCompletionSource<bool> tcs)> us;
            lock (untilLock) us = untils.ToList();
            foreach (var u in us)
            {
                bool done;
                try { done = u.cond(); }
                catch (Exception e) { lock (untilLock) untils.Remove(u); u.tcs.TrySetException(e); continue; }
                if (done) { lock (untilLock) untils.Remove(u); u.tcs.TrySetResult(true); }
            }

            var snap = components.ToArray();
            foreach (var c in snap)
                if (c is Behaviour b && b.lcEnabled && !b.lcStarted && !b.destroyed && b.go.liveActive)
                {
                    b.lcStarted = true;
                    var m = Messages.Of(c.GetType()).Start;
                    if (m == null) continue;
                    if (typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
                    {
                        var r = (IEnumerator)Call(c, m);
                        if (r != null && c is MonoBehaviour mb) StartCoroutine(mb, r, "Start");
                    }
                    else Call(c, m);
                }
            foreach (var c in snap)
                if (c is Behaviour b && b.lcEnabled && b.lcStarted && !b.destroyed && b.go.liveActive)
                {
                    var m = Messages.Of(c.GetType()).Update;
                    if (m != null) Call(c, m);
                }

            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner == null || co.owner.destroyed || !co.owner.go.liveActive) { Finish(co); continue; }
                if (Ready(co)) Advance(co);
            }
            coroutines.RemoveAll(c => c.done);

            foreach (var c in snap)
                if (c is Behaviour b && b.lcEnabled && b.lcStarted && !b.destroyed && b.go.liveActive)
                {
                    var m = Messages.Of(c.GetType()).LateUpdate;
                    if (m != null) Call(c, m);
                }

            var eof = endOfFrame; endOfFrame = new List<Coroutine>();
            foreach (var co in eof)
            {
                if (co.done) continue;
                if (co.owner == null || co.owner.destroyed || !co.owner.go.liveActive) { Finish(co); continue; }
                Advance(co);
            }

            var due = destroyQueue.Where(d => d.time <= Time.timeD).ToList();
            foreach (var d in due) { destroyQueue.Remove(d); DestroyNow(d.obj); }
            components.RemoveAll(c => c.destroyed);

            Input.EndFrame();
            Thread.Sleep(1);
        }

        static void Guard(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        // ---------------- scene bookkeeping ----------------
        internal static void Register(GameObject go, bool live)
        {
            go.liveActive = live;
            RootTransforms.Add(go.transform);
        }
        internal static void Register(GameObject go) => Register(go, true);
        internal static void AddRoot(GameObject go) { if (!RootTransforms.Contains(go.transform)) RootTransforms.Add(go.transform); }
        internal static void RemoveRoot(GameObject go) => RootTransforms.Remove(go.transform);

        public static IEnumerable<GameObject> SceneRoots => RootTransforms.Where(t => !t.go.destroyed && !t.go.isPrefab).Select(t => t.go).ToList();

        public static void MarkAsPrefab(GameObject go)
        {
            go.isPrefab = true;
            foreach (var g in go.SelfAndDescendants())
            {
                g.liveActive = false;
                foreach (var c in g.components)
                {
                    c.lcEnabled = false;
                    if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                }
            }
        }

        internal static bool IsPrefabObject(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parentTr) if (t.go.isPrefab) return true;
            return false;
        }
        static bool ShouldBeLive(GameObject g) => !g.destroyed && g.activeInHierarchy && !IsPrefabObject(g);

        internal static void RefreshActivation(GameObject go)
        {
            foreach (var g in go.SelfAndDescendants().ToList())
            {
                bool now = ShouldBeLive(g);
                if (now == g.liveActive) continue;
                g.liveActive = now;
                if (now) Activate(g); else Deactivate(g);
            }
        }

        static void Activate(GameObject g)
        {
            foreach (var c in g.components.ToArray())
            {
                if (!g.liveActive) return;
                if (c.destroyed) continue;
                Wake(c);
            }
        }
        static void Wake(Component c)
        {
            if (!c.lcAwoken)
            {
                c.lcAwoken = true;
                var m = Messages.Of(c.GetType()).Awake;
                if (m != null) Call(c, m);
            }
            if (c is Behaviour b && b.EnabledRaw && !b.lcEnabled && !b.destroyed && b.go.liveActive)
            {
                b.lcEnabled = true;
                var m = Messages.Of(c.GetType()).OnEnable;
                if (m != null) Call(c, m);
            }
        }
        static void Deactivate(GameObject g)
        {
            foreach (var c in g.components.ToArray())
            {
                Disable(c);
                if (c is MonoBehaviour mb) StopAllCoroutines(mb);
            }
        }
        static void Disable(Component c)
        {
            if (!c.lcEnabled) return;
            c.lcEnabled = false;
            var m = Messages.Of(c.GetType()).OnDisable;
            if (m != null) Call(c, m);
        }

        internal static void OnComponentAdded(Component c)
        {
            components.Add(c);
            if (c.go.liveActive) Wake(c);
        }

        internal static void RefreshEnabled(Behaviour b)
        {
            if (b.destroyed || b.go == null || !b.go.liveActive) return;
            if (b.EnabledRaw) Wake(b); else Disable(b);
        }

        // ---------------- messages ----------------
        sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy;
            static readonly ConcurrentDictionary<Type, Messages> cache = new ConcurrentDictionary<Type, Messages>();
            public static Messages Of(Type t) => cache.GetOrAdd(t, tt => new Messages
            {
                Awake = FindMethod(tt, "Awake", 0), OnEnable = FindMethod(tt, "OnEnable", 0), Start = FindMethod(tt, "Start", 0),
                Update = FindMethod(tt, "Update", 0), LateUpdate = FindMethod(tt, "LateUpdate", 0),
                OnDisable = FindMethod(tt, "OnDisable", 0), OnDestroy = FindMethod(tt, "OnDestroy", 0),
            });
        }

        internal static MethodInfo FindMethod(Type t, string name, int maxParams = 1)
        {
            for (var tt = t; tt != null && tt != typeof(MonoBehaviour) && tt != typeof(Behaviour) && tt != typeof(Component); tt = tt.BaseType)
                foreach (var m in tt.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length <= maxParams && !m.IsGenericMethodDefinition) return m;
            return null;
        }

        static object Call(object target, MethodInfo m, params object[] args)
        {
            try { return m.Invoke(target, m.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        // ---------------- coroutines ----------------
        sealed class FrameWait { public int frame; }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var co = new Coroutine { owner = owner, root = routine, methodName = methodName };
            co.stack.Push(routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        static bool Ready(Coroutine co)
        {
            if (Time.frameCount <= co.yieldFrame) return false;
            switch (co.waitingOn)
            {
                case FrameWait fw: return Time.frameCount > fw.frame;
                case WaitForSeconds _: return Time.timeD >= co.waitUntilTime - 1e-6;
                case Coroutine other: return other.done;
                case CustomYieldInstruction cy:
                    try { return !cy.keepWaiting; } catch (Exception e) { Debug.LogException(e); Finish(co); return false; }
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        static void Advance(Coroutine co)
        {
            co.waitingOn = null;
            co.yieldFrame = Time.frameCount;
            while (!co.done)
            {
                if (co.stack.Count == 0)
                {
                    Finish(co);
                    foreach (var w in coroutines.ToArray())
                        if (!w.done && w.waitingOn == co && w.owner != null && !w.owner.destroyed && w.owner.go.liveActive) Advance(w);
                    return;
                }
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (co.done) return;
                if (!moved) { co.stack.Pop(); continue; }
                var y = top.Current;
                switch (y)
                {
                    case null: co.waitingOn = new FrameWait { frame = Time.frameCount }; return;
                    case WaitForSeconds ws: co.waitingOn = ws; co.waitUntilTime = Time.timeD + ws.seconds; return;
                    case WaitForEndOfFrame _: co.waitingOn = y; endOfFrame.Add(co); return;
                    case Coroutine other: co.waitingOn = other.done ? (object)new FrameWait { frame = Time.frameCount } : other; return;
                    case CustomYieldInstruction _: co.waitingOn = y; return;
                    case AsyncOperation _: co.waitingOn = y; return;
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    default: co.waitingOn = new FrameWait { frame = Time.frameCount }; return;
                }
            }
        }

        static void Finish(Coroutine co) { co.done = true; co.stack.Clear(); co.waitingOn = null; }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co, IEnumerator routine, string methodName)
        {
            foreach (var c in coroutines.ToArray())
                if (c.owner == owner && !c.done && (co != null ? c == co : routine != null ? c.root == routine : methodName != null && c.methodName == methodName))
                    Finish(c);
        }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines.ToArray()) if (c.owner == owner) Finish(c);
        }

        // ---------------- destroy ----------------
        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            destroyQueue.Add((obj, Time.timeD + Math.Max(0f, t)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject g:
                    var all = g.SelfAndDescendants().ToList();
                    foreach (var x in all) { if (x.liveActive) { x.liveActive = false; Deactivate(x); } }
                    foreach (var x in all)
                        foreach (var c in x.components.ToArray()) DestroyComponentState(c);
                    if (g.transform.parentTr != null) g.transform.parentTr.children.Remove(g.transform);
                    else RemoveRoot(g);
                    foreach (var x in all) { x.destroyed = true; foreach (var c in x.components) c.destroyed = true; }
                    break;
                case Transform tr:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponentState(c);
                    c.destroyed = true;
                    c.go?.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void DestroyComponentState(Component c)
        {
            if (c.destroyed) return;
            Disable(c);
            if (c is MonoBehaviour mb) StopAllCoroutines(mb);
            if (c.lcAwoken)
            {
                c.lcAwoken = false;
                var m = Messages.Of(c.GetType()).OnDestroy;
                if (m != null) Call(c, m);
            }
        }

        // ---------------- find ----------------
        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            var list = new List<Object>();
            foreach (var root in SceneRoots)
                foreach (var g in root.SelfAndDescendants())
                {
                    if (g.destroyed || !includeInactive && !g.activeInHierarchy || IsPrefabObject(g)) continue;
                    if (type.IsInstanceOfType(g)) list.Add(g);
                    foreach (var c in g.components) if (!c.destroyed && type.IsInstanceOfType(c)) list.Add(c);
                }
            return list;
        }

        // ---------------- instantiate ----------------
        internal static Object InstantiateObject(Object original, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot == null)
            {
                var copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            var clone = CloneTree(srcRoot, map, pairs);
            clone.name = srcRoot.name + "(Clone)";
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);

            var ct = clone.transform;
            if (parent != null)
            {
                RemoveRoot(clone);
                ct.parentTr = parent;
                parent.children.Add(ct);
                ct.OnParentChanged();
                if (worldSpace && pos == null) { ct.position = srcRoot.transform.position; ct.rotation = srcRoot.transform.rotation; }
            }
            if (pos != null) ct.position = pos.Value;
            if (rot != null) ct.rotation = rot.Value;
            RefreshActivation(clone);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var st = src.transform;
            Transform t = st is RectTransform ? new RectTransform() : new Transform();
            var g = new GameObject(src.name, t) { tag = src.tag, layer = src.layer };
            g.activeSelfFlag = src.activeSelfFlag;
            g.liveActive = false;
            t.localPos = st.localPos; t.localRot = st.localRot; t.localScl = st.localScl;
            if (st is RectTransform sr) ((RectTransform)t).CopyFrom(sr);
            map[src] = g; map[st] = t;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(nc);
                components.Add(nc);
                if (c is Behaviour b) ((Behaviour)nc).EnabledRaw = b.EnabledRaw;
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (var ch in st.children.ToArray())
            {
                if (ch.go.destroyed) continue;
                var cg = CloneTree(ch.go, map, pairs);
                RemoveRoot(cg);
                cg.transform.parentTr = t;
                t.children.Add(cg.transform);
            }
            return g;
        }

        static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly && t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro"));

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Attributes.HasFlag(FieldAttributes.NotSerialized)) continue;
                    if (!engine && !IsSerializedField(f)) continue;
                    f.SetValue(dst, CloneValue(f.GetValue(src), map, engine, 0));
                }
            }
        }

        internal static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.Attributes.HasFlag(FieldAttributes.NotSerialized)) return false;
            // In Unity, a SerializeReference field may have an interface or abstract type, and
            // instances shared between such fields stay shared in the copy. In this stub,
            // IsSerializableType turns down interface and abstract types, so those fields are not
            // copied. Any class instance that does get cloned is deep-copied separately for each
            // field.
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null) return false;
            return IsSerializableType(f.FieldType, true);
        }

        internal static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            if (t.IsGenericTypeDefinition || t.IsAbstract || t.IsInterface) return false;
            if (IsEngineType(t)) return true;
            return (t.Attributes & TypeAttributes.Serializable) != 0 && t.Namespace?.StartsWith("System") != true;
        }

        static object CloneValue(object v, Dictionary<Object, Object> map, bool engine, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object uo: return map.TryGetValue(uo, out var m) ? m : uo;
                case string _: return v;
                // Unlike Unity, which copies a UnityEvent's serialized persistent listeners into
                // the clone, this stub gives each cloned event field a new, empty instance, so
                // listeners set on the original are not carried over.
                case UnityEventBase ev: return Activator.CreateInstance(ev.GetType(), true);
                case Delegate _: return engine ? null : v;
            }
            var t = v.GetType();
            if (t.IsValueType) return v;
            if (depth > 10) return null;
            if (v is Array arr && arr.Rank == 1)
            {
                var na = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) na.SetValue(CloneValue(arr.GetValue(i), map, engine, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)v) nl.Add(CloneValue(item, map, engine, depth + 1));
                return nl;
            }
            if (engine || IsEngineType(t) || (t.Attributes & TypeAttributes.Serializable) == 0 || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                return v;
            var copy = Activator.CreateInstance(t, true);
            for (var tt = t; tt != null && tt != typeof(object); tt = tt.BaseType)
                foreach (var f in tt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerializedField(f)) f.SetValue(copy, CloneValue(f.GetValue(v), map, false, depth + 1));
            return copy;
        }
    }
}
