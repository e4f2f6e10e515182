// Stand-in for Unity's player loop: Awake, Start, Update, coroutines and end-of-frame destruction, with
// simulated time. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stubs
{
    public static class Engine
    {
        /// <summary>
        /// Each Frame adds this fixed step to Time.time, where Unity adds each frame's real length.
        /// </summary>
        public const float Step = 0.02f;

        class Routine
        {
            public MonoBehaviour Owner;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public bool AtEndOfFrame;
        }

        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        static readonly HashSet<Behaviour> s_unstarted = new HashSet<Behaviour>();
        static List<Routine> s_routines = new List<Routine>();
        static readonly List<Object> s_doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        public static int Coroutines => s_routines.Count;

        // A new game in the same process: nothing of the last one is left.
        public static void Reset()
        {
            s_objects.Clear(); s_behaviours.Clear(); s_unstarted.Clear(); s_routines.Clear(); s_doomed.Clear();
            Time.time = 0f;
        }

        internal static void Created(GameObject go) => s_objects.Add(go);

        // Unity's messages are found by name, private ones included.
        static MethodInfo Message(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return s_messages[(type, name)] = found;
        }

        static void Send(Component c, string name)
        {
            try { Message(c.GetType(), name)?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"[Error  :     Unity] {name} of {c.GetType().Name}: {e.InnerException}"); }
        }

        /// <summary>
        /// Awake is sent at once even on an inactive object here, where Unity waits for activation;
        /// only Awake, Start and Update are ever sent.
        /// </summary>
        internal static void Added(Component c)
        {
            Send(c, "Awake");
            if (c is Behaviour b && (Message(c.GetType(), "Start") != null || Message(c.GetType(), "Update") != null))
            {
                s_behaviours.Add(b);
                s_unstarted.Add(b);
            }
        }

        static bool Running(Behaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var r = new Routine { Owner = owner };
            r.Stack.Push(routine);
            if (Advance(r)) s_routines.Add(r);
        }

        // Runs a coroutine to its next yield; false once it has ended. A yielded IEnumerator runs to its end first.
        static bool Advance(Routine r)
        {
            while (r.Stack.Count > 0)
            {
                var top = r.Stack.Peek();
                try
                {
                    if (!top.MoveNext()) { r.Stack.Pop(); continue; }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"[Error  :     Unity] coroutine of {r.Owner.GetType().Name}: {e}");
                    return false;
                }
                if (top.Current is IEnumerator inner) { r.Stack.Push(inner); continue; }
                // Any other yielded value, WaitForSeconds too, resumes next frame here; Unity
                // waits out the seconds.
                r.AtEndOfFrame = top.Current is WaitForEndOfFrame;
                return true;
            }
            return false;
        }

        internal static void DestroyLater(Object o) => s_doomed.Add(o);

        static void DestroyNow(Object o)
        {
            if (o is null || o.m_destroyed) return;
            o.m_destroyed = true;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.m_components) c.m_destroyed = true;
                go.transform.parent = null;
                s_objects.Remove(go);
            }
            else if (o is Component c) c.gameObject.m_components.Remove(c);
        }

        // A level load: every root object not kept by DontDestroyOnLoad goes.
        internal static void UnloadScene()
        {
            foreach (var go in s_objects.Where(go => go.transform.parent == null && !go.m_keepOnLoad).ToList()) DestroyNow(go);
        }

        public static void Frame()
        {
            Time.time += Step;
            s_behaviours.RemoveAll(b => b == null);
            foreach (var b in s_behaviours.ToList())
            {
                if (!Running(b)) continue;
                if (s_unstarted.Remove(b)) Send(b, "Start");
                if (Running(b)) Send(b, "Update");
            }
            Resume(false);
            Resume(true);
            foreach (var o in s_doomed.ToList()) DestroyNow(o);
            s_doomed.Clear();
        }

        static void Resume(bool endOfFrame)
        {
            var running = s_routines;
            s_routines = new List<Routine>();
            foreach (var r in running)
            {
                if (r.Owner == null) continue;
                // A routine whose owner is disabled or inactive is kept and paused here; Unity
                // keeps running it when the behaviour is disabled and ends it when the object is
                // deactivated.
                if (r.AtEndOfFrame != endOfFrame || !Running(r.Owner) || Advance(r)) s_routines.Add(r);
            }
        }
    }
}
