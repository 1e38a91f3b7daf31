// Stand-in for Unity's player loop: the host calls Frame once a frame and Quit at the end.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// One frame: Start for components not yet started, then Update, coroutines and
        /// LateUpdate, on enabled components of active objects.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            behaviours.RemoveAll(b => b.m_destroyed);
            List<Behaviour> live = Live();
            foreach (var behaviour in live.Where(b => !b.m_startCalled))
            {
                behaviour.m_startCalled = true;
                Send(behaviour, "Start");
            }

            foreach (var behaviour in live)
            {
                if (IsLive(behaviour))
                    Send(behaviour, "Update");
            }

            foreach (var coroutine in coroutines.ToList())
            {
                if (coroutine.owner.m_destroyed)
                    coroutines.Remove(coroutine);
                else if (!(coroutine.waitingFor is AsyncOperation operation) || operation.isDone)
                    Step(coroutine);
            }

            foreach (var behaviour in live)
            {
                if (IsLive(behaviour))
                    Send(behaviour, "LateUpdate");
            }
        }

        public static void Quit()
        {
            foreach (var behaviour in behaviours.Where(b => !b.m_destroyed).ToList())
                Send(behaviour, "OnApplicationQuit");
        }

        /// <summary>
        /// Drops every object and coroutine, as loading a new scene would.
        /// </summary>
        public static void Clear()
        {
            behaviours.Clear();
            coroutines.Clear();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(coroutine);
            // As in Unity, the coroutine runs at once up to its first yield.
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine coroutine)
        {
            try
            {
                if (coroutine.routine.MoveNext())
                {
                    coroutine.waitingFor = coroutine.routine.Current;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }

            coroutines.Remove(coroutine);
        }

        private static List<Behaviour> Live()
        {
            return behaviours.Where(IsLive).ToList();
        }

        private static bool IsLive(Behaviour behaviour)
        {
            return !behaviour.m_destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
        }

        private static void Send(Behaviour behaviour, string message)
        {
            MethodInfo method = Find(behaviour.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Messages are found by name, private ones too, on the class or any base class.
        /// </summary>
        private static MethodInfo Find(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out var found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                             BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }

            messages[(type, message)] = found;
            return found;
        }
    }
}
