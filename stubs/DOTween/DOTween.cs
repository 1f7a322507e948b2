// Stand-in for DOTween (DG.Tweening, Demigiant): a tween animates its value over the frames of the loop
// (game time) with its ease, then calls OnComplete; Kill stops it. Only the tweens the project starts.
using System;
using UnityEngine;

namespace DG.Tweening
{
    public enum Ease { Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad }

    public enum RotateMode { Fast, FastBeyond360, WorldAxisAdd, LocalAxisAdd }

    public abstract class Tween
    {
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onComplete;
        internal bool killed;
    }

    public delegate void TweenCallback();

    public class Tweener : Tween
    {
        readonly Func<bool> alive;
        readonly Action<float> apply;
        readonly float duration;
        float elapsed;

        // `apply` gets the eased progress (0..1) each frame; the tween stops when `alive` turns false.
        internal Tweener(float duration, Func<bool> alive, Action<float> apply)
        {
            this.duration = duration;
            this.alive = alive;
            this.apply = apply;
            FrameLoop.EveryFrame(Step);
        }

        bool Step()
        {
            if (killed || !alive()) return false;
            elapsed += Time.deltaTime;
            float t = duration <= 0 ? 1 : Mathf.Clamp01(elapsed / duration);
            apply(Evaluate(ease, t));
            if (t < 1) return true;
            Complete();
            return false;
        }

        internal void Complete()
        {
            killed = true;
            onComplete?.Invoke();
        }

        internal void JumpToEnd() => apply(1);

        static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.InSine: return 1 - Mathf.Cos(t * Mathf.PI / 2);
                case Ease.OutSine: return Mathf.Sin(t * Mathf.PI / 2);
                case Ease.InOutSine: return -(Mathf.Cos(Mathf.PI * t) - 1) / 2;
                case Ease.InQuad: return t * t;
                case Ease.Unset:
                case Ease.OutQuad: return 1 - (1 - t) * (1 - t);
                case Ease.InOutQuad: return t < 0.5f ? 2 * t * t : 1 - 2 * (1 - t) * (1 - t);
                default: return t;
            }
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
    }

    public static class TweenExtensions
    {
        // Stops the tween; with complete, it first jumps to its end and calls OnComplete.
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t.killed) return;
            if (complete && t is Tweener tweener) { tweener.JumpToEnd(); tweener.Complete(); }
            t.killed = true;
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            var from = target.localEulerAngles;
            var to = endValue;
            // Both add modes here add endValue to the starting Euler angles; in DOTween,
            // WorldAxisAdd turns the target around the world axes rather than its local ones.
            if (mode == RotateMode.Fast)
                to = new Vector3(from.x + Mathf.DeltaAngle(from.x, to.x), from.y + Mathf.DeltaAngle(from.y, to.y), from.z + Mathf.DeltaAngle(from.z, to.z));
            else if (mode != RotateMode.FastBeyond360)
                to = from + endValue;
            return new Tweener(duration, () => target, e => target.localRotation = Quaternion.Euler(Vector3.LerpUnclamped(from, to, e)));
        }
    }
}
