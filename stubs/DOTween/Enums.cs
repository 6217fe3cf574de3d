// Stands in for DOTween's DG.Tweening enums used by path tweens: Ease, PathType and PathMode.
namespace DG.Tweening
{
    public enum Ease
    {
        Linear,
        InQuad,
        OutQuad,
        InOutQuad,
    }

    public enum PathType
    {
        Linear,
        CatmullRom,
    }

    // How a path tween would orient its target; the position is the same in every mode.
    public enum PathMode
    {
        Ignore,
        Full3D,
        TopDown2D,
        Sidescroller2D,
    }

    public delegate void TweenCallback();

    public delegate void TweenCallback<in T>(T value);
}
