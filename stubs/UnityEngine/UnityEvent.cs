// Stand-in for UnityEngine.Events (what the parts call): UnityEvent with persistent listeners
// (the calls saved with a prefab, copied by Instantiate) and runtime listeners (AddListener).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    [Serializable]
    public partial class PersistentCall
    {
        public Object m_Target;
        public string m_MethodName;
        public UnityEventCallState m_CallState = UnityEventCallState.RuntimeOnly;
    }

    [Serializable]
    public abstract partial class UnityEventBase
    {
        [SerializeField] private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        public int GetPersistentEventCount() => m_PersistentCalls.Count;

        public void SetPersistentListenerState(int index, UnityEventCallState state)
        {
            m_PersistentCalls[index].m_CallState = state;
        }

        /// <summary>
        /// Stands in for the scene data (a call set up in the editor): a method without arguments
        /// on target, called by name.
        /// </summary>
        public void AddPersistentListener(Object target, string methodName)
        {
            m_PersistentCalls.Add(new PersistentCall { m_Target = target, m_MethodName = methodName });
        }

        protected void InvokePersistent()
        {
            foreach (PersistentCall call in m_PersistentCalls.ToArray())
            {
                if (call.m_CallState == UnityEventCallState.Off || call.m_Target == null) continue;
                MethodInfo m = call.m_Target.GetType().GetMethod(call.m_MethodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                m?.Invoke(call.m_Target, null);
            }
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        // Runtime listeners are not serialized: a clone starts without them.
        private readonly List<UnityAction> m_calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_calls.Add(call);
        // Removes the runtime listeners only; persistent ones stay, as in Unity.
        public void RemoveAllListeners() => m_calls.Clear();

        public void Invoke()
        {
            InvokePersistent();
            foreach (UnityAction call in m_calls.ToArray()) call();
        }
    }
}
