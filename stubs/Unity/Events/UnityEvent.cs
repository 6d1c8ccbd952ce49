// Stand-in for the Unity engine: UnityEvent. Runtime listeners (AddListener) are called in order;
// persistent listeners (what the editor wires: a target object and a method name) are serialized,
// so Instantiate copies them pointing into the copy, and they run before the runtime ones.
// Nothing here is Unity's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    internal class PersistentCall
    {
        public Object target;
        public string methodName;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField] internal List<PersistentCall> persistentCalls = new List<PersistentCall>();
        readonly List<Delegate> runtimeCalls = new List<Delegate>();

        protected void AddCall(Delegate call) => runtimeCalls.Add(call);
        protected void RemoveCall(Delegate call) => runtimeCalls.Remove(call);
        public void RemoveAllListeners() => runtimeCalls.Clear();

        /// <summary>Persistent calls first; an exception in a listener goes to the caller.</summary>
        protected List<Delegate> InvokePersistent(params object[] args)
        {
            foreach (PersistentCall p in persistentCalls.ToList())
            {
                if (p.target == null) continue;
                MethodInfo m = p.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(x => x.Name == p.methodName)
                    .OrderByDescending(x => x.GetParameters().Length == args.Length)
                    .FirstOrDefault(x => x.GetParameters().Length == 0 || x.GetParameters().Length == args.Length);
                if (m == null) continue;
                try
                {
                    m.Invoke(p.target, m.GetParameters().Length == 0 ? null : args);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            return runtimeCalls.ToList();
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke()
        {
            foreach (Delegate call in InvokePersistent()) ((UnityAction)call)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0)
        {
            foreach (Delegate call in InvokePersistent(arg0)) ((UnityAction<T0>)call)(arg0);
        }
    }
}
