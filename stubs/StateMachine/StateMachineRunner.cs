// Stands in for MonsterLove.StateMachine's StateMachineRunner: the component that updates the state
// machines of its GameObject. It has no Update of its own; the owner calls Tick once a frame (the game's
// agents do it from Game.Update), so the states run once per frame.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MonsterLove.StateMachine
{
    public interface IStateMachine
    {
        MonoBehaviour Component { get; }
        void Update();
    }

    public class StateMachineRunner : MonoBehaviour
    {
        [NonSerialized] private List<IStateMachine> stateMachines;

        public void Initialize(IStateMachine fsm)
        {
            if (stateMachines == null)
            {
                stateMachines = new List<IStateMachine>();
            }
            stateMachines.Add(fsm);
        }

        /// <summary>
        /// Runs the current state's Update of every machine registered here that is not in transition.
        /// </summary>
        public void Tick()
        {
            if (stateMachines == null)
            {
                return;
            }
            for (int i = 0; i < stateMachines.Count; i++)
            {
                if (stateMachines[i].Component != null)
                {
                    stateMachines[i].Update();
                }
            }
        }
    }
}
