// Stand-in for the engine's UnityEngine.Events (see README.md): events with runtime listeners and scene-wired persistent calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // What a scene file stores for a persistent listener: target, public method name, optional fixed argument.
    [Serializable]
    internal sealed class PersistentCall
    {
        [SerializeField] internal UnityEngine.Object m_Target;
        [SerializeField] internal string m_MethodName;
        [SerializeField] internal UnityEngine.Object m_ObjectArgument;
        [SerializeField] internal string m_StringArgument;
        [SerializeField] internal bool m_HasArgument;

        internal void Invoke(object[] args, Type[] argTypes)
        {
            if (m_Target == null)
            {
                return;
            }
            MethodInfo noArgs = null;
            foreach (MethodInfo m in m_Target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != m_MethodName)
                {
                    continue;
                }
                ParameterInfo[] ps = m.GetParameters();
                if (m_HasArgument)
                {
                    if (ps.Length == 1)
                    {
                        Call(m, new[] { m_ObjectArgument != null ? m_ObjectArgument : Convert(m_StringArgument, ps[0].ParameterType) });
                        return;
                    }
                }
                else if (ps.Length == argTypes.Length && Matches(ps, argTypes))
                {
                    Call(m, args);
                    return;
                }
                else if (ps.Length == 0)
                {
                    noArgs = m;
                }
            }
            if (noArgs == null)
            {
                throw new MissingMethodException(m_Target.GetType().Name, m_MethodName);
            }
            Call(noArgs, null);
        }

        // A listener's exception reaches the caller as itself, as a delegate call's would.
        void Call(MethodInfo m, object[] args)
        {
            try
            {
                m.Invoke(m_Target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        static bool Matches(ParameterInfo[] ps, Type[] types)
        {
            for (int i = 0; i < ps.Length; i++)
            {
                if (!ps[i].ParameterType.IsAssignableFrom(types[i]))
                {
                    return false;
                }
            }
            return true;
        }

        static object Convert(string s, Type t)
        {
            if (t.IsEnum)
            {
                return Enum.Parse(t, s);
            }
            return t == typeof(string) ? s : System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField] List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        readonly List<Delegate> m_Calls = new List<Delegate>(); // runtime listeners: not copied by Instantiate

        public int GetPersistentEventCount()
        {
            return m_PersistentCalls.Count;
        }

        public void RemoveAllListeners()
        {
            m_Calls.Clear();
        }

        // Host hook (scene wiring): a persistent listener, e.g. (button, "set_interactable", false) or (manager, "Save").
        public void AddPersistentListener(UnityEngine.Object target, string methodName, object argument = null)
        {
            var call = new PersistentCall { m_Target = target, m_MethodName = methodName, m_HasArgument = argument != null };
            call.m_ObjectArgument = argument as UnityEngine.Object;
            if (argument != null && call.m_ObjectArgument == null)
            {
                call.m_StringArgument = System.Convert.ToString(argument, CultureInfo.InvariantCulture);
            }
            m_PersistentCalls.Add(call);
        }

        protected void AddCall(Delegate call)
        {
            if (call != null)
            {
                m_Calls.Add(call);
            }
        }

        // Persistent calls run first, then a snapshot of the runtime listeners is handed back to be called.
        protected Delegate[] InvokePersistent(object[] args, params Type[] argTypes)
        {
            foreach (PersistentCall call in m_PersistentCalls.ToArray())
            {
                call.Invoke(args, argTypes);
            }
            return m_Calls.ToArray();
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            AddCall(call);
        }

        public void Invoke()
        {
            foreach (Delegate d in InvokePersistent(new object[0]))
            {
                ((UnityAction)d)();
            }
        }
    }

    [Serializable]
    public abstract class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            AddCall(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in InvokePersistent(new object[] { arg0 }, typeof(T0)))
            {
                ((UnityAction<T0>)d)(arg0);
            }
        }
    }
}
