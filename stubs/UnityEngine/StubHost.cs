// Stand-in for the Unity engine loop: the host drives frames, messages and coroutines through it (Unity is not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class StubHost
    {
        /// True for a dedicated server: no graphics device. Set before anything else.
        public static bool Headless;

        private static readonly List<GameObject> _gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> _destroyQueue = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, int> _reported = new Dictionary<string, int>();

        /// Number of exceptions thrown by behaviours, coroutines and constructors so far.
        public static int ExceptionCount { get; private set; }

        /// Every live GameObject, in creation order.
        public static GameObject[] LiveGameObjects() => _gameObjects.ToArray();
        /// The GameObjects without a parent, in creation order.
        public static GameObject[] RootGameObjects() => _gameObjects.Where(g => g.transform._parent == null).ToArray();

        internal static void Register(GameObject go) => _gameObjects.Add(go);
        internal static void Unregister(GameObject go) => _gameObjects.Remove(go);
        internal static void Register(MonoBehaviour mb) => _behaviours.Add(mb);
        internal static void Unregister(MonoBehaviour mb) => _behaviours.Remove(mb);
        internal static void QueueDestroy(Object obj, float at) => _destroyQueue.Add(new KeyValuePair<Object, float>(obj, at));

        /// One frame: Time, Start, Update, coroutines, LateUpdate, OnGUI, end-of-frame coroutines, destroys.
        public static void Frame(float dt = 1f / 30f)
        {
            // No FixedUpdate or physics step runs in this frame, unlike Unity's player loop, which
            // also calls FixedUpdate.
            Time.Advance(dt);
            MonoBehaviour[] all = _behaviours.ToArray();
            foreach (MonoBehaviour b in all)
            {
                if (b._started || !Runs(b)) continue;
                b._started = true;
                object r = Send(b, Msg.Start);
                if (r is IEnumerator e && Runs(b)) StartCoroutine(b, e);
            }
            foreach (MonoBehaviour b in all) if (b._started && Runs(b)) Send(b, Msg.Update);
            StepCoroutines(false);
            foreach (MonoBehaviour b in all) if (b._started && Runs(b)) Send(b, Msg.LateUpdate);
            GUIHost.BeginFrame();
            // Each behaviour gets OnGUI once per frame here; Unity calls it at least twice, for
            // the layout and the repaint events.
            foreach (MonoBehaviour b in _behaviours.ToArray()) if (Runs(b)) Send(b, Msg.OnGUI);
            GUIHost.EndFrame();
            StepCoroutines(true);
            ProcessDestroys();
        }

        /// Runs the given number of frames.
        public static void Frames(int count, float dt = 1f / 30f)
        {
            for (int i = 0; i < count; i++) Frame(dt);
        }

        private static bool Runs(MonoBehaviour b) => !b._destroyed && b._enabled && b._awoken && b._gameObject != null && b._gameObject.activeInHierarchy;

        private static void ProcessDestroys()
        {
            float now = Time.time;
            var due = _destroyQueue.Where(p => p.Value <= now).ToList();
            _destroyQueue.RemoveAll(p => p.Value <= now);
            foreach (var p in due) if (!p.Key._destroyed) p.Key.DestroyNow();
        }

        // ---------- messages ----------

        internal enum Msg { Awake, Start, Update, LateUpdate, OnGUI, OnEnable, OnDisable, OnDestroy }
        private static readonly Dictionary<Type, MethodInfo[]> _messages = new Dictionary<Type, MethodInfo[]>();

        private static MethodInfo[] MessagesOf(Type type)
        {
            if (_messages.TryGetValue(type, out MethodInfo[] found)) return found;
            string[] names = Enum.GetNames(typeof(Msg));
            var methods = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && methods[i] == null; t = t.BaseType)
                    methods[i] = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _messages[type] = methods;
        }

        /// Calls a Unity message on a behaviour if it declares one; an exception is printed, not thrown.
        internal static object Send(MonoBehaviour b, Msg msg)
        {
            MethodInfo m = MessagesOf(b.GetType())[(int)msg];
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Report(b.GetType(), msg.ToString(), e.InnerException ?? e); }
            return null;
        }

        /// Prints an exception thrown by stand-in-driven code to Console.Error; repeats are printed rarely.
        public static void Report(Type type, string where, Exception e)
        {
            // Unity sends such exceptions to its log through Debug.LogException; here they are
            // counted and written to Console.Error, the first in full and then only every 300th
            // repeat.
            ExceptionCount++;
            string key = type.FullName + "." + where + ":" + e.GetType().Name + ":" + e.Message;
            _reported.TryGetValue(key, out int n);
            _reported[key] = ++n;
            if (n == 1) Console.Error.WriteLine("[StubHost] exception in " + type.FullName + "." + where + ": " + e);
            else if (n % 300 == 0) Console.Error.WriteLine("[StubHost] exception in " + type.FullName + "." + where + " again (" + n + " times): " + e.Message);
        }

        // ---------- coroutines ----------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner._gameObject == null || !owner._gameObject.activeInHierarchy || owner._destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { Owner = owner, Root = routine };
            co.Stack.Push(routine);
            _coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, object which)
        {
            foreach (Coroutine co in _coroutines.ToArray())
                if (co.Owner == (object)owner && (which == null || which == co || which == co.Root)) Finish(co);
        }

        private static void Finish(Coroutine co)
        {
            co.Done = true;
            _coroutines.Remove(co);
        }

        private static void StepCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (co.Done) continue;
                if (co.Owner._destroyed) { Finish(co); continue; }
                if ((co.Waiting is WaitForEndOfFrame) != endOfFrame || (!endOfFrame && co.LastStep == Time.frameCount)) continue;
                if (Ready(co)) Step(co);
            }
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.Waiting)
            {
                case WaitForSeconds _: return Time.time >= co.ResumeAt;
                case Coroutine inner: return inner.Done;
                case CustomYieldInstruction custom:
                    try { return !custom.keepWaiting; }
                    catch (Exception e) { Report(co.Owner.GetType(), "coroutine", e); Finish(co); return false; }
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        // Runs the coroutine until its next yield.
        private static void Step(Coroutine co)
        {
            co.LastStep = Time.frameCount;
            while (!co.Done)
            {
                IEnumerator top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(co.Owner.GetType(), "coroutine " + co.Root.GetType().Name, e); Finish(co); return; }
                if (!more)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) Finish(co);
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { co.Stack.Push(nested); continue; }
                co.Waiting = y;
                if (y is WaitForSeconds w) co.ResumeAt = Time.time + w.Seconds;
                return;
            }
        }
    }
}
