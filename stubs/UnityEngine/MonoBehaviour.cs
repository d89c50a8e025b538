// Stand-in for Unity's MonoBehaviour, ScriptableObject, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Step(false);
            return c;
        }
        public void StopAllCoroutines() { foreach (Coroutine c in coroutines) c.Done = true; coroutines.Clear(); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T instance = (T)Activator.CreateInstance(typeof(T), true);
            PlayerLoop.Invoke(instance, "Awake");
            PlayerLoop.Invoke(instance, "OnEnable");
            return instance;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForSecondsRealtime : YieldInstruction { internal readonly float Seconds; public WaitForSecondsRealtime(float time) { Seconds = time; } }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitingFor;
        double resumeAt;
        int steppedFrame = -1;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // Resumes the routine when what it waits for is over; endOfFrame tells which point of the frame this is.
        internal void Step(bool endOfFrame)
        {
            if (Done) return;
            if (waitingFor is WaitForEndOfFrame != endOfFrame && waitingFor != null) return;
            if (waitingFor is Coroutine inner && !inner.Done) return;
            if (Time.realtimeSinceStartupAsDouble < resumeAt) return;
            if (waitingFor == null && endOfFrame) return;
            if (!endOfFrame && waitingFor == null && steppedFrame == Time.frameCount) return;
            steppedFrame = Time.frameCount;
            waitingFor = null; resumeAt = 0;
            while (stack.Count > 0)
            {
                bool moved;
                try { moved = stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (!moved) { stack.Pop(); continue; }
                object current = stack.Peek().Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                waitingFor = current;
                if (current is WaitForSecondsRealtime r) { resumeAt = Time.realtimeSinceStartupAsDouble + r.Seconds; }
                if (current is Coroutine c && c.Done) { waitingFor = null; continue; }
                return;
            }
            Finish();
        }
        void Finish() { Done = true; owner.coroutines.Remove(this); }
    }
}
