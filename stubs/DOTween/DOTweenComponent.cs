// Stands in for DOTween's DG.Tweening.Core.DOTweenComponent: the hidden component, on a GameObject kept
// across scene loads, that advances every playing tween once a frame by Time.deltaTime (so
// Time.timeScale is honoured). A tween whose target has been destroyed is killed. Only playing tweens
// are held here: a paused one is let go, and Play hands it back.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening.Core
{
    public class DOTweenComponent : MonoBehaviour
    {
        private static DOTweenComponent instance;
        private static readonly List<Tween> tweens = new List<Tween>();

        internal static void Add(Tween t)
        {
            if (instance == null)
            {
                var go = new GameObject("[DOTween]");
                Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<DOTweenComponent>();
            }
            if (!t.isRegistered)
            {
                t.isRegistered = true;
                tweens.Add(t);
            }
        }

        void Update()
        {
            float deltaTime = Time.deltaTime;
            foreach (var t in tweens.ToArray())
            {
                if (t.isActive && t.target == null)
                {
                    t.isActive = false;
                }
                if (t.isActive && t.isPlaying)
                {
                    t.Step(deltaTime);
                }
            }
            tweens.RemoveAll(t => {
                t.isRegistered = t.isActive && t.isPlaying;
                return !t.isRegistered;
            });
        }
    }
}
