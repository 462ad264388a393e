// Stand-in for UnityEngine.Events (UnityEvent, UnityAction) (Unity is not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// Listeners kept in order; Invoke calls each of them.
    public abstract partial class UnityEventBase
    {
        /// <summary>
        /// Always zero: listeners here are only those added with AddListener, while Unity also
        /// counts listeners set up in the Inspector.
        /// </summary>
        public int GetPersistentEventCount() { return 0; }
        public abstract void RemoveAllListeners();
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) _calls.Add(call); }
        public void RemoveListener(UnityAction call) { _calls.Remove(call); }
        public override void RemoveAllListeners() { _calls.Clear(); }
        public void Invoke() { foreach (UnityAction c in _calls.ToArray()) c(); }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { if (call != null) _calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { _calls.Remove(call); }
        public override void RemoveAllListeners() { _calls.Clear(); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in _calls.ToArray()) c(arg0); }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        readonly List<UnityAction<T0, T1>> _calls = new List<UnityAction<T0, T1>>();
        public void AddListener(UnityAction<T0, T1> call) { if (call != null) _calls.Add(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { _calls.Remove(call); }
        public override void RemoveAllListeners() { _calls.Clear(); }
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> c in _calls.ToArray()) c(arg0, arg1); }
    }
}
