// Stands in for DOTween's DG.Tweening.Plugins.Options.PathOptions: the options of a path tween.
namespace DG.Tweening.Plugins.Options
{
    public struct PathOptions
    {
        public PathMode mode;
    }
}
