// Stand-in for the Unity engine's player loop, which the host runs: Step advances one frame, Reset
// clears the scene. Awake runs inside AddComponent, Start before a behaviour's first Update, then
// Update every frame, then coroutines; OnDestroy runs on Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> notStarted = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> started = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static int frame;

        public static void Step(float seconds)
        {
            frame++;
            Time.Advance(seconds);
            var starting = notStarted.ToArray();
            notStarted.Clear();
            foreach (MonoBehaviour b in starting)
            {
                if (b == null) continue;
                started.Add(b);
                Call(b, "Start");
            }
            // Update runs for every started behaviour even on an inactive GameObject in this stub,
            // unlike Unity, which skips inactive objects.
            foreach (MonoBehaviour b in started.ToArray())
                if (b != null) Call(b, "Update");
            foreach (Coroutine c in coroutines.ToArray())
                if (!c.stopped && c.owner != null && c.resumeFrame <= frame && c.resumeTime <= Time.unscaledTime) Resume(c);
            started.RemoveAll(b => b == null);
            coroutines.RemoveAll(c => c.stopped || c.owner == null);
        }

        // Destroys every object, puts time back to 0 and releases every input button.
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) Destroy(go);
            notStarted.Clear();
            started.Clear();
            coroutines.Clear();
            frame = 0;
            Time.Reset();
            ButtonControl.ReleaseAll();
        }

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Awaken(MonoBehaviour b)
        {
            Call(b, "Awake");
            if (b != null) notStarted.Add(b);
        }

        // A coroutine runs at once to its first yield.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(c);
            Resume(c);
            return c;
        }

        /// <summary>
        /// Destruction happens at once here, OnDestroy included, and the object compares equal to
        /// null straight after; Unity delays it until the end of the current frame.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                objects.Remove(go);
            }
            else if (obj is MonoBehaviour b)
            {
                Call(b, "OnDestroy");
            }
            obj.destroyed = true;
        }

        internal static T FindFirst<T>() where T : Object
        {
            foreach (GameObject go in objects)
                foreach (Component c in go.components)
                    if (c is T match && !c.destroyed) return match;
            return null;
        }

        internal static GameObject FindGameObject(string name) => objects.Find(go => go.activeSelf && go.name == name);

        // `yield return null` resumes next frame; WaitForSecondsRealtime once that much unscaled time has passed.
        private static void Resume(Coroutine c)
        {
            if (!c.routine.MoveNext())
            {
                c.stopped = true;
                return;
            }
            c.resumeFrame = frame + 1;
            c.resumeTime = c.routine.Current is WaitForSecondsRealtime wait ? Time.unscaledTime + wait.waitTime : 0f;
        }

        private static void Call(MonoBehaviour b, string method)
        {
            MethodInfo m = b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            m?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        /// <summary>
        /// Only stored in this stub and scales nothing, unlike Unity, where it scales Time.time and
        /// Time.deltaTime.
        /// </summary>
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
        }

        internal static void Reset()
        {
            unscaledTime = 0f;
            unscaledDeltaTime = 0f;
            timeScale = 1f;
        }
    }
}
