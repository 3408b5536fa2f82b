/*
 * Runs actions on later frames through polling coroutines, forwards logging and destroying to
 * Unity, estimates frame rate and adds set-like list operations. RunAfter and RunNextFrame start
 * their coroutine on MagicLibCoroutineHandler.singleton, which is found or created on first use.
 * Each coroutine yields once per frame until its time or frame test passes, then calls the action
 * once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Magic.Helpers
{
    public class SingletonMagic<T> : SingletonNoEdit<T> where T : MonoBehaviour
    {
    }

    /// <summary>
    /// Runs the coroutines of the helpers and of objects that don't own one.
    /// </summary>
    public class MagicLibCoroutineHandler : SingletonMagic<MagicLibCoroutineHandler>
    {
    }

    public static class MagicUtility
    {
        public static void RunAfter(Action action, float delay, bool unscaled = false, string name = "")
        {
            MagicLibCoroutineHandler.singleton.StartCoroutine(RunAfterRoutine(action, delay, unscaled));
        }

        private static IEnumerator RunAfterRoutine(Action action, float delay, bool unscaled)
        {
            float start = unscaled ? Time.unscaledTime : Time.time;
            // Compares elapsed time, not a frame count. With delay 0.5 and start 10.0, the loop
            // yields until the clock reaches 10.5. A delay of zero or less skips the loop and
            // calls the action in the coroutine's first step.
            while ((unscaled ? Time.unscaledTime : Time.time) - start < delay)
            {
                yield return null;
            }
            action();
        }

        public static IEnumerator RunWhenTrue(Action action, Func<bool> condition)
        {
            while (!condition())
            {
                yield return null;
            }
            action();
        }

        public static void RunNextFrame(Action action)
        {
            // The frame count is captured now, so the condition first holds on the frame after
            // this call, and the action never runs in the current frame.
            MagicLibCoroutineHandler.singleton.StartCoroutine(RunWhenTrue(action, NextFrame(Time.frameCount)));
        }

        public static void RunAfterOneFixedFrame(Action action)
        {
            RunNextFrame(action);
        }

        private static Func<bool> NextFrame(int frame)
        {
            return () => Time.frameCount > frame;
        }
    }

    public static class MagicDebug
    {
        public static void DebugLogError(string message)
        {
            Debug.LogError(message);
        }

        public static void DebugLogException(Exception exception)
        {
            Debug.LogException(exception);
        }
    }

    public static class MagicGameObject
    {
        public static void Destroy(GameObject gameObject)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public static class PerfTracker
    {
        public static float FPS => Time.unscaledDeltaTime > 0 ? 1f / Time.unscaledDeltaTime : 0f;
    }

    public static class ListExtensions
    {
        /// <summary>
        /// Equality is whatever List.Contains uses for T, so for a reference type without its own
        /// Equals this only blocks the same instance.
        /// </summary>
        public static void AddUniqueList<T>(this List<T> list, T item)
        {
            if (!list.Contains(item))
            {
                list.Add(item);
            }
        }

        public static void AddRangeUniqueList<T>(this List<T> list, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                list.AddUniqueList(item);
            }
        }

        public static bool ContainsCustom<T>(this List<T> list, T item)
        {
            return list.Contains(item);
        }

        public static void RemoveFrom<T>(this List<T> list, List<T> toRemove)
        {
            // Drops every element equal to any entry of toRemove, duplicates included. Each test
            // scans toRemove, so the cost grows with both lengths.
            list.RemoveAll(toRemove.Contains);
        }
    }
}
