// Stand-in for Unity's MonoBehaviour and Coroutine (UnityEngine): messages by reflection and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        // True between OnEnable and OnDisable.
        internal bool m_On;
        internal bool m_Started;
        internal List<Coroutine> m_Coroutines = new List<Coroutine>();

        public bool useGUILayout = true;

        internal override void ResetCopy()
        {
            m_Awoken = false;
            m_On = false;
            m_Started = false;
            m_Coroutines = new List<Coroutine>();
        }

        // Brings the messages up to date with the behaviour's state: Awake once its object is
        // active, then OnEnable or OnDisable as it comes on or goes off.
        internal void Refresh()
        {
            if (m_Destroyed) return;
            if (!m_GameObject.activeInHierarchy)
            {
                StopAllCoroutines();
                if (m_On)
                {
                    m_On = false;
                    StandInLoop.Send(this, "OnDisable");
                }
                return;
            }
            if (!m_Awoken)
            {
                m_Awoken = true;
                StandInLoop.Send(this, "Awake");
                if (m_Destroyed || !m_GameObject.activeInHierarchy) return;
            }
            if (enabled && !m_On)
            {
                m_On = true;
                StandInLoop.Send(this, "OnEnable");
            }
            else if (!enabled && m_On)
            {
                m_On = false;
                StandInLoop.Send(this, "OnDisable");
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            StandInLoop.coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_Coroutines.ToArray()) co.Finish();
        }
    }

    public sealed partial class Coroutine
    {
        readonly MonoBehaviour owner;
        IEnumerator routine;
        // The frame in which the routine last ran.
        internal int steppedFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Done => routine == null;

        // Runs the routine up to its next yield; whatever it yields, it goes on in the next frame.
        internal void Step()
        {
            steppedFrame = Time.frameCount;
            bool more;
            try
            {
                more = routine.MoveNext();
            }
            catch (Exception e)
            {
                StandInLoop.Report(e, owner, "coroutine");
                more = false;
            }
            // The routine may have stopped itself.
            if (!more) Finish();
        }

        internal void Finish()
        {
            if (Done) return;
            routine = null;
            owner.m_Coroutines.Remove(this);
            StandInLoop.coroutines.Remove(this);
        }
    }

    // The messages Unity sends, looked up once per type: any visibility, no parameters, base classes too.
    internal static class Messages
    {
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> cache = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (!cache.TryGetValue(type, out var methods)) cache[type] = methods = new Dictionary<string, MethodInfo>();
            if (methods.TryGetValue(message, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == message && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                    {
                        found = m;
                        break;
                    }
                if (found != null) break;
            }
            methods[message] = found;
            return found;
        }
    }
}
