// Stand-in for the game engine's frame loop (UnityEngine): the part a host calls to run one frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        internal static void Register(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            Call(behaviour, "Awake");
        }

        /// <summary>
        /// One frame of the given length: time advances, the keys pressed since the last frame go
        /// down, then Start (once), Update, LateUpdate and OnGUI run on every behaviour of an active
        /// object in [DefaultExecutionOrder] order, and last the Destroys of the frame take effect.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Keyboard.current.BeginFrame();
            foreach (var behaviour in Live())
            {
                if (behaviour.started) continue;
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (var method in new[] { "Update", "LateUpdate", "OnGUI" })
            {
                foreach (var behaviour in Live())
                {
                    if (behaviour.started) Call(behaviour, method);
                }
            }
            foreach (var target in pendingDestroy.ToArray()) target.DestroyNow();
            pendingDestroy.Clear();
            behaviours.RemoveAll(behaviour => behaviour.destroyed);
        }

        /// <summary>Destroys every object at once, as loading an empty scene would.</summary>
        public static void Clear()
        {
            foreach (var gameObject in objects.ToArray()) gameObject.DestroyNow();
            behaviours.Clear();
            pendingDestroy.Clear();
            GUI.calls.Clear();
        }

        private static List<MonoBehaviour> Live()
        {
            return behaviours
                .Where(behaviour => !behaviour.destroyed && behaviour.gameObject.activeInHierarchy)
                .OrderBy(behaviour => behaviour.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0)
                .ToList();
        }

        /// <summary>The engine finds its message methods by name, whatever their access.</summary>
        private static void Call(MonoBehaviour behaviour, string name)
        {
            for (var type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(behaviour, null); }
                catch (TargetInvocationException exception) { Console.WriteLine(exception.InnerException); }
                return;
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance(float seconds)
        {
            deltaTime = unscaledDeltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
        }
    }
}
