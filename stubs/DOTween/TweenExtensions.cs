// Stands in for DOTween's DG.Tweening.TweenExtensions: controlling a tween and reading its path.
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenExtensions
    {
        /// <summary>
        /// Builds the path now (from the target's present position) instead of at the first step.
        /// </summary>
        public static void ForceInit(this Tween t)
        {
            if (t != null && t.isActive)
            {
                t.Startup();
            }
        }

        public static T Pause<T>(this T t) where T : Tween
        {
            if (t != null && t.isActive)
            {
                t.isPlaying = false;
            }
            return t;
        }

        public static T Play<T>(this T t) where T : Tween
        {
            if (t != null && t.isActive)
            {
                t.isPlaying = true;
                DOTweenComponent.Add(t);
            }
            return t;
        }

        /// <summary>
        /// Stops the tween for good; with complete, it first goes to its end and calls OnComplete.
        /// </summary>
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.isActive)
            {
                return;
            }
            if (complete)
            {
                t.Complete();
            }
            t.isActive = false;
            t.isPlaying = false;
        }

        /// <summary>
        /// The point at fraction pathPercentage (clamped to 0..1) of the path's length.
        /// </summary>
        public static Vector3 PathGetPoint(this Tween t, float pathPercentage)
        {
            t.Startup();
            return t.path.GetPoint(pathPercentage);
        }

        public static float PathLength(this Tween t)
        {
            t.Startup();
            return t.path.length;
        }
    }
}
