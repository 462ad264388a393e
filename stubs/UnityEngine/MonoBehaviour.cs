// Stand-in for UnityEngine's MonoBehaviour, Coroutine and the yield instructions (Unity is not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _live, _started;

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine) => StubHost.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return m != null ? StartCoroutine((IEnumerator)m.Invoke(this, null)) : null;
        }
        public void StopCoroutine(Coroutine routine) => StubHost.StopCoroutines(this, routine);
        public void StopCoroutine(IEnumerator routine) => StubHost.StopCoroutines(this, routine);
        public void StopAllCoroutines() => StubHost.StopCoroutines(this, null);

        public static void print(object message) => Debug.Log(message);

        // Awake the first time the object is active, then OnEnable while enabled.
        internal void Activate()
        {
            if (_destroyed) return;
            if (!_awoken)
            {
                _awoken = true;
                StubHost.Send(this, StubHost.Msg.Awake);
                if (_destroyed || !gameObject.activeInHierarchy) return;
            }
            if (_enabled && !_live)
            {
                _live = true;
                StubHost.Send(this, StubHost.Msg.OnEnable);
            }
        }

        internal void Deactivate()
        {
            if (_live)
            {
                _live = false;
                StubHost.Send(this, StubHost.Msg.OnDisable);
            }
            StubHost.StopCoroutines(this, null);
        }

        internal override void EnabledChanged()
        {
            if (!_awoken || _gameObject == null || !_gameObject.activeInHierarchy) return;
            if (_enabled) Activate();
            else if (_live) { _live = false; StubHost.Send(this, StubHost.Msg.OnDisable); }
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            Deactivate();
            if (_awoken) StubHost.Send(this, StubHost.Msg.OnDestroy);
            base.DestroyNow();
            StubHost.Unregister(this);
        }

        internal override Component CloneFor(GameObject owner)
        {
            var mb = (MonoBehaviour)base.CloneFor(owner);
            mb._awoken = mb._live = mb._started = false;
            return mb;
        }
    }

    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Root;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal float ResumeAt;
        internal int LastStep = -1;
        internal bool Done;
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float _until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < _until;
                if (!wait) _until = -1f;
                return wait;
            }
        }
        public override void Reset() { _until = -1f; }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }
}
