// Stands in for DOTween's DG.Tweening.ShortcutExtensions: the Transform.DOPath shortcut.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Core.PathCore;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        /// <summary>
        /// A playing tween that moves target from its position through path in duration seconds.
        /// </summary>
        public static TweenerCore<Vector3, Path, PathOptions> DOPath(this Transform target, Vector3[] path, float duration, PathType pathType = PathType.Linear, PathMode pathMode = PathMode.Full3D, int resolution = 10, Color? gizmoColor = null)
        {
            var t = new TweenerCore<Vector3, Path, PathOptions>();
            t.target = target;
            t.waypoints = (Vector3[])path.Clone();
            t.pathType = pathType;
            t.resolution = resolution;
            t.duration = duration;
            t.plugOptions.mode = pathMode;
            DOTweenComponent.Add(t);
            return t;
        }
    }
}
