// Stands in for DOTween's DG.Tweening.Tween and Tweener: a path tween that moves its target transform
// from where it stands along the given waypoints over its duration (or at a speed, when speed based),
// advanced each frame by DOTweenComponent with Time.deltaTime. It starts playing when made; it calls
// OnUpdate after each step, OnWaypointChange(index) when it reaches a waypoint (0 is the start) and
// OnComplete at the end, after which it is killed.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Core.PathCore;
using UnityEngine;

namespace DG.Tweening
{
    public abstract class Tween
    {
        internal Transform target;
        internal Vector3[] waypoints;
        internal PathType pathType;
        internal int resolution;
        internal Path path;

        internal float duration;
        internal float elapsed;
        internal Ease ease = Ease.OutQuad;
        internal bool isSpeedBased;
        internal bool isPlaying = true;
        internal bool isActive = true;
        internal bool isRegistered;
        internal int waypointIndex = -1;

        internal TweenCallback onUpdate;
        internal TweenCallback onComplete;
        internal TweenCallback<int> onWaypointChange;

        /// <summary>
        /// Builds the path from the target's present position, once.
        /// </summary>
        internal void Startup()
        {
            if (path != null)
            {
                return;
            }
            var wps = new Vector3[waypoints.Length + 1];
            wps[0] = target != null ? target.position : Vector3.zero;
            waypoints.CopyTo(wps, 1);
            path = new Path(pathType, wps, resolution);
        }

        internal void Step(float deltaTime)
        {
            Startup();
            // Speed based: duration holds units per second.
            float total = isSpeedBased ? (duration > 0f ? path.length / duration : 0f) : duration;
            elapsed += deltaTime;
            bool complete = elapsed >= total;
            if (complete)
            {
                elapsed = total;
            }
            Goto(total > 0f ? elapsed / total : 1f);
            if (onUpdate != null)
            {
                onUpdate();
            }
            if (complete && isActive)
            {
                isPlaying = false;
                if (onComplete != null)
                {
                    onComplete();
                }
                isActive = false;
            }
        }

        private void Goto(float time)
        {
            float perc = Evaluate(ease, Mathf.Clamp01(time));
            if (target != null)
            {
                target.position = path.GetPoint(perc);
            }
            int index = path.WaypointIndexAt(perc);
            if (index != waypointIndex)
            {
                waypointIndex = index;
                if (onWaypointChange != null)
                {
                    onWaypointChange(index);
                }
            }
        }

        internal void Complete()
        {
            Startup();
            float total = isSpeedBased ? (duration > 0f ? path.length / duration : 0f) : duration;
            elapsed = total;
            Goto(1f);
            isPlaying = false;
            if (onComplete != null)
            {
                onComplete();
            }
        }

        private static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.InQuad:
                    return t * t;
                case Ease.OutQuad:
                    return -t * (t - 2f);
                case Ease.InOutQuad:
                    return t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;
                default:
                    return t;
            }
        }
    }

    public abstract class Tweener : Tween
    {
    }
}

namespace DG.Tweening.Core
{
    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        public T2 endValue;
        public TPlugOptions plugOptions;

        internal TweenerCore()
        {
        }
    }
}
