// Stands in for the Unity engine's coroutine types: YieldInstruction, Coroutine, WaitForSeconds,
// WaitForSecondsRealtime, WaitForEndOfFrame and CustomYieldInstruction. EngineLoop resumes them.
using System;
using System.Collections;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, where WaitForSecondsRealtime is a CustomYieldInstruction with a settable
    /// waitTime, here it is a sealed plain instruction whose wait Coroutine.Ready times itself.
    /// </summary>
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal readonly string methodName;
        internal bool done;
        object waitFor;
        Coroutine nestedChild, waiter;
        double until;
        int minFrame;
        bool endOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            this.owner = owner;
            this.routine = routine;
            this.methodName = methodName;
        }

        internal void Stop()
        {
            done = true;
            if (nestedChild != null) nestedChild.Stop();
        }

        internal bool Ready(bool endOfFramePhase)
        {
            if (done || endOfFrame != endOfFramePhase || Time.frameCount < minFrame) return false;
            if (waitFor is Coroutine c) return c.done;
            if (waitFor is WaitForSeconds) return Time.now + 1e-5 >= until;
            if (waitFor is WaitForSecondsRealtime) return Time.unscaledNow + 1e-5 >= until;
            if (waitFor is CustomYieldInstruction cy) {
                try { return !cy.keepWaiting; }
                catch (Exception e) { done = true; Debug.LogException(e, owner); return false; }
            }
            return true;
        }

        internal void Step()
        {
            object current;
            try {
                if (done) return;
                if (!routine.MoveNext()) {
                    done = true;
                    // The coroutine waiting for this one goes on at once, as in the engine.
                    if (waiter != null && waiter.waitFor == this && !waiter.done && !waiter.owner.destroyed) waiter.Step();
                    return;
                }
                current = routine.Current;
            }
            catch (Exception e) {
                done = true;
                Debug.LogException(e, owner);
                return;
            }
            waitFor = current;
            nestedChild = null;
            endOfFrame = false;
            minFrame = Time.frameCount + 1;
            if (current is WaitForSeconds w) until = Time.now + w.seconds;
            else if (current is WaitForSecondsRealtime r) until = Time.unscaledNow + r.seconds;
            else if (current is WaitForEndOfFrame) {
                endOfFrame = true;
                minFrame = EngineLoop.inEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
            }
            else if (current is Coroutine c) { c.waiter = this; minFrame = Time.frameCount; }
            else if (current is IEnumerator e && !(current is CustomYieldInstruction)) {
                waitFor = nestedChild = EngineLoop.StartCoroutine(owner, e, null);
                if (nestedChild != null) nestedChild.waiter = this;
                minFrame = Time.frameCount;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }
}
