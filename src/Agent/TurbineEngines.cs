/*
 * Turns a set of particle-system engine effects on or off and keeps their simulation speed in step
 * with the game timer. Awake caches each system's main module, hides its rendering and deactivates
 * the engines. Update then copies GameTimer.Speed into the cached modules only when the speed is
 * nonzero and has changed.
 */
using UnityEngine;
namespace Agent
{
    public class TurbineEngines : MonoBehaviour
    {
        public ParticleSystem[] Engines;
        /// <summary>
        /// Index-matched to Engines and filled in Awake, so Engines must be assigned before Awake
        /// runs.
        /// </summary>
        private ParticleSystem.MainModule[] Mains;
        /// <summary>
        /// Last recorded game speed. Used to prevent unnecessary changes to Engines.
        /// </summary>
        private int LastGameSpeed = -1;

        public void SetEngines(bool OnOrOff)
        {
            for (int i = 0; i < Engines.Length; i++)
            {
                Engines[i].gameObject.SetActive(OnOrOff);
            }
        }

        void Awake()
        {
            Mains = new ParticleSystem.MainModule[Engines.Length];
            for (int i = 0; i < Engines.Length; i++)
            {
                Mains[i] = Engines[i].main;
                Engines[i].GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.None;
            }
            SetEngines(false);
        }
        void Update()
        {
            // A speed of zero is skipped, so a paused game keeps the last nonzero simulation
            // speed.
            if (GameTimer.Speed != 0 && GameTimer.Speed != LastGameSpeed)
            {
                LastGameSpeed = GameTimer.Speed;
                for (int i = 0; i < Engines.Length; i++)
                {
                    Mains[i].simulationSpeed = GameTimer.Speed;
                }
            }
        }
    }
}
