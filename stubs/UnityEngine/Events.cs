// The stand-in for Unity, not Unity: UnityEvent as plain delegates plus inspector-style (persistent) calls by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Has no EditorAndRuntime value (1), which Unity's enum has between Off and RuntimeOnly.
    /// </summary>
    public enum UnityEventCallState { Off = 0, RuntimeOnly = 2 }

    /// <summary>A call wired in the scene/prefab (target object + method name), copied with the object.</summary>
    [Serializable]
    internal class PersistentCall
    {
        public Object target;
        public string methodName;
        public UnityEventCallState callState = UnityEventCallState.RuntimeOnly;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        [NonSerialized] private List<Delegate> m_RuntimeCalls;

        private List<Delegate> RuntimeCalls => m_RuntimeCalls ??= new List<Delegate>();

        public int GetPersistentEventCount() => m_PersistentCalls.Count;

        public void SetPersistentListenerState(int index, UnityEventCallState state) => m_PersistentCalls[index].callState = state;

        /// <summary>Removes the listeners added from code; the persistent (inspector) ones stay, as in Unity.</summary>
        public void RemoveAllListeners() => RuntimeCalls.Clear();

        /// <summary>Host-facing (not Unity API): wires a call the way the Unity editor's inspector did.</summary>
        public void AddPersistentListener(Object target, string methodName) =>
            m_PersistentCalls.Add(new PersistentCall { target = target, methodName = methodName });

        protected void AddCall(Delegate d) { if (d != null) RuntimeCalls.Add(d); }
        protected void RemoveCall(Delegate d) => RuntimeCalls.RemoveAll(x => x.Equals(d));

        /// <summary>Invokes the persistent calls and returns a copy of the runtime ones for the caller to invoke next.</summary>
        protected Delegate[] InvokePersistent(object[] args)
        {
            foreach (var call in m_PersistentCalls.ToArray())
            {
                if (call.callState == UnityEventCallState.Off || call.target == null || string.IsNullOrEmpty(call.methodName)) continue;
                var m = FindMethod(call.target.GetType(), call.methodName, args);
                if (m == null) continue;
                try { m.Invoke(call.target, m.GetParameters().Length == 0 ? null : args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
            return RuntimeCalls.ToArray();
        }

        private static MethodInfo FindMethod(Type type, string name, object[] args)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null; t = t.BaseType)
            {
                foreach (var m in t.GetMethods(flags))
                {
                    if (m.Name != name) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0) return m;
                    if (ps.Length == 1 && args.Length == 1 && (args[0] == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(args[0]))) return m;
                }
            }
            return null;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke()
        {
            foreach (var d in InvokePersistent(Array.Empty<object>())) ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0)
        {
            foreach (var d in InvokePersistent(new object[] { arg0 })) ((UnityAction<T0>)d)(arg0);
        }
    }
}
