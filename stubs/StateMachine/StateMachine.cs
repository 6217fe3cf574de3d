// Stands in for MonsterLove.StateMachine's StateMachine<T>: a finite state machine over the enum T whose
// states are methods of the component, found by name: <State>_Enter, <State>_Update and <State>_Exit
// (public or not, declared on the component's class or any base). An Enter or Exit that returns
// IEnumerator runs as a coroutine on the component, and the machine is in transition until it ends;
// the current state's Update runs on StateMachineRunner.Tick while no transition is running.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MonsterLove.StateMachine
{
    public class StateMachine<T> : IStateMachine where T : struct, IConvertible, IComparable
    {
        private class StateMapping
        {
            public Action Enter;
            public Func<IEnumerator> EnterRoutine;
            public Action Update;
            public Action Exit;
            public Func<IEnumerator> ExitRoutine;
        }

        private readonly MonoBehaviour component;
        private readonly Dictionary<T, StateMapping> stateLookup = new Dictionary<T, StateMapping>();

        private StateMapping currentState;
        private T currentStateValue;
        private bool hasState;

        private bool isInTransition;
        private int transitionId;
        private Coroutine currentTransition;
        private int routineSerial;
        private int runningId;

        private bool hasQueuedChange;
        private T queuedState;
        private bool queuedForced;

        public StateMachine(StateMachineRunner engine, MonoBehaviour component)
        {
            this.component = component;

            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("Supplied generic type is not an Enum: " + typeof(T).Name);
            }
            foreach (T value in Enum.GetValues(typeof(T)))
            {
                stateLookup[value] = Map(value.ToString());
            }
            engine.Initialize(this);
        }

        /// <summary>
        /// Creates the machine for component and registers it with the StateMachineRunner of the
        /// component's GameObject, adding the runner if the GameObject has none.
        /// </summary>
        public static StateMachine<T> Initialize(MonoBehaviour component)
        {
            var engine = component.GetComponent<StateMachineRunner>();
            if (engine == null)
            {
                engine = component.gameObject.AddComponent<StateMachineRunner>();
            }
            return new StateMachine<T>(engine, component);
        }

        public MonoBehaviour Component
        {
            get { return component; }
        }

        /// <summary>
        /// The state last changed to; during its Enter it is already the new state.
        /// </summary>
        public T State
        {
            get { return currentStateValue; }
        }

        public bool IsInTransition
        {
            get { return isInTransition; }
        }

        public void ChangeState(T newState)
        {
            ChangeState(newState, StateTransition.Safe, true);
        }

        public void ChangeState(T newState, bool forced)
        {
            ChangeState(newState, StateTransition.Safe, forced);
        }

        /// <summary>
        /// Exits the current state and enters newState. A change into the state the machine is already in
        /// enters it again, unless forced is false, in which case it is ignored. While a transition runs,
        /// Safe waits for it (the latest waiting change wins) and Overwrite stops it.
        /// </summary>
        public void ChangeState(T newState, StateTransition transition, bool forced = true)
        {
            if (!forced && hasState && EqualityComparer<T>.Default.Equals(newState, currentStateValue))
            {
                return;
            }

            if (isInTransition)
            {
                if (transition == StateTransition.Safe)
                {
                    hasQueuedChange = true;
                    queuedState = newState;
                    queuedForced = forced;
                    return;
                }
                StopTransition();
            }
            hasQueuedChange = false;

            int id = ++transitionId;
            isInTransition = true;

            if (currentState != null && currentState.ExitRoutine != null)
            {
                StartTransition(currentState.ExitRoutine(), id, () => EnterState(newState, id));
                return;
            }
            if (currentState != null && currentState.Exit != null)
            {
                currentState.Exit();
            }
            EnterState(newState, id);
        }

        public void Update()
        {
            if (!isInTransition && currentState != null && currentState.Update != null)
            {
                currentState.Update();
            }
        }

        private void EnterState(T newState, int id)
        {
            // A change made during the Exit has replaced this one.
            if (id != transitionId)
            {
                return;
            }

            currentStateValue = newState;
            currentState = stateLookup[newState];
            hasState = true;

            if (currentState.EnterRoutine != null)
            {
                StartTransition(currentState.EnterRoutine(), id, () => EndTransition(id));
                return;
            }
            try
            {
                if (currentState.Enter != null)
                {
                    currentState.Enter();
                }
            }
            finally
            {
                EndTransition(id);
            }
        }

        private void EndTransition(int id)
        {
            if (id != transitionId)
            {
                return;
            }
            isInTransition = false;
            currentTransition = null;

            if (hasQueuedChange)
            {
                hasQueuedChange = false;
                ChangeState(queuedState, StateTransition.Safe, queuedForced);
            }
        }

        private void StopTransition()
        {
            // A coroutine that changes state from inside itself is not stopped here: it ends after its
            // current step, when it sees the change.
            if (currentTransition != null && runningId != transitionId && component != null)
            {
                component.StopCoroutine(currentTransition);
            }
            currentTransition = null;
            isInTransition = false;
        }

        private void StartTransition(IEnumerator routine, int id, Action onDone)
        {
            int serial = ++routineSerial;
            var coroutine = component.StartCoroutine(RunTransition(routine, id, onDone));
            // Unless the routine finished, changed state or started the next routine within its first step.
            if (serial == routineSerial && id == transitionId && isInTransition)
            {
                currentTransition = coroutine;
            }
        }

        private IEnumerator RunTransition(IEnumerator routine, int id, Action onDone)
        {
            while (id == transitionId)
            {
                bool more;
                int outer = runningId;
                runningId = id;
                try
                {
                    try
                    {
                        more = routine.MoveNext();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        more = false;
                    }
                    if (!more && id == transitionId)
                    {
                        onDone();
                    }
                }
                finally
                {
                    runningId = outer;
                }

                if (!more || id != transitionId)
                {
                    yield break;
                }
                yield return routine.Current;
            }
        }

        private StateMapping Map(string stateName)
        {
            var mapping = new StateMapping();

            MethodInfo enter = FindMethod(stateName + "_Enter");
            if (enter != null)
            {
                if (enter.ReturnType == typeof(IEnumerator))
                {
                    mapping.EnterRoutine = (Func<IEnumerator>)Delegate.CreateDelegate(typeof(Func<IEnumerator>), component, enter);
                }
                else
                {
                    mapping.Enter = (Action)Delegate.CreateDelegate(typeof(Action), component, enter);
                }
            }

            MethodInfo exit = FindMethod(stateName + "_Exit");
            if (exit != null)
            {
                if (exit.ReturnType == typeof(IEnumerator))
                {
                    mapping.ExitRoutine = (Func<IEnumerator>)Delegate.CreateDelegate(typeof(Func<IEnumerator>), component, exit);
                }
                else
                {
                    mapping.Exit = (Action)Delegate.CreateDelegate(typeof(Action), component, exit);
                }
            }

            MethodInfo update = FindMethod(stateName + "_Update");
            if (update != null && update.ReturnType == typeof(void))
            {
                mapping.Update = (Action)Delegate.CreateDelegate(typeof(Action), component, update);
            }

            return mapping;
        }

        /// <summary>
        /// The parameterless instance method of that name, looked up from the component's own class down
        /// to its bases, so private methods of a base class are found too and overrides win.
        /// </summary>
        private MethodInfo FindMethod(string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method != null && (method.ReturnType == typeof(void) || method.ReturnType == typeof(IEnumerator)))
                {
                    return method;
                }
            }
            return null;
        }
    }
}
