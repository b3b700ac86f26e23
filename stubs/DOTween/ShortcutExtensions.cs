// Stand-in for DOTween: the DO… shortcuts on transforms, cameras, materials and UI elements, built on the tween engine.
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        internal static TweenerCore<Vector3, Vector3, VectorOptions> Vector3Tween(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration, object target)
        {
            return DOTween.Custom<Vector3, Vector3, VectorOptions>(getter, setter, endValue, duration,
                v => v, (a, b, s) => a + (b - a) * s, (a, b) => a + b, (a, b) => a - b, target);
        }

        internal static TweenerCore<Vector2, Vector2, VectorOptions> Vector2Tween(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration, object target)
        {
            return DOTween.Custom<Vector2, Vector2, VectorOptions>(getter, setter, endValue, duration,
                v => v, (a, b, s) => a + (b - a) * s, (a, b) => a + b, (a, b) => a - b, target);
        }

        internal static TweenerCore<float, float, FloatOptions> FloatTween(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration, object target)
        {
            return DOTween.Custom<float, float, FloatOptions>(getter, setter, endValue, duration,
                v => v, (a, b, s) => a + (b - a) * s, (a, b) => a + b, (a, b) => a - b, target);
        }

        internal static TweenerCore<Color, Color, ColorOptions> ColorTween(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration, object target)
        {
            return DOTween.Custom<Color, Color, ColorOptions>(getter, setter, endValue, duration,
                v => v, (a, b, s) => a + (b - a) * s, (a, b) => a + b, (a, b) => a - b, target);
        }

        /// <summary>A damped back-and-forth around the start value, ending where it began.</summary>
        internal static TweenerCore<Vector3, Vector3, VectorOptions> PunchTween(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 punch, float duration, int vibrato, float elasticity, object target)
        {
            float swings = Math.Max(1, vibrato);
            float spring = Mathf.Clamp01(elasticity);
            var t = DOTween.Custom<Vector3, Vector3, VectorOptions>(getter, setter, Vector3.zero, duration,
                v => v,
                (start, end, s) =>
                {
                    if (s >= 1f) return start;
                    float wave = (float)Math.Sin(s * swings * Math.PI);
                    if (wave < 0f) wave *= spring;
                    return start + punch * (wave * (1f - s));
                },
                (a, b) => a + b, (a, b) => a - b, target);
            t.easeType = Ease.Linear;
            return t;
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return Vector3Tween(() => target.localScale, x => target.localScale = x, endValue, duration, target);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, float endValue, float duration)
        {
            return DOScale(target, new Vector3(endValue, endValue, endValue), duration);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScaleX(this Transform target, float endValue, float duration)
        {
            return Vector3Tween(() => target.localScale, x => target.localScale = new Vector3(x.x, target.localScale.y, target.localScale.z),
                new Vector3(endValue, 0f, 0f), duration, target).SetFromAxisOnly(0);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScaleY(this Transform target, float endValue, float duration)
        {
            return Vector3Tween(() => target.localScale, x => target.localScale = new Vector3(target.localScale.x, x.y, target.localScale.z),
                new Vector3(0f, endValue, 0f), duration, target).SetFromAxisOnly(1);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScaleZ(this Transform target, float endValue, float duration)
        {
            return Vector3Tween(() => target.localScale, x => target.localScale = new Vector3(target.localScale.x, target.localScale.y, x.z),
                new Vector3(0f, 0f, endValue), duration, target).SetFromAxisOnly(2);
        }

        /// <summary>Tweens of one axis: the other axes of the end value follow the start value.</summary>
        private static TweenerCore<Vector3, Vector3, VectorOptions> SetFromAxisOnly(this TweenerCore<Vector3, Vector3, VectorOptions> t, int axis)
        {
            Vector3 current = t.getter();
            Vector3 end = current;
            end[axis] = t.endValue[axis];
            t.endValue = end;
            return t;
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return Vector3Tween(() => target.position, x => target.position = x, endValue, duration, target);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return Vector3Tween(() => target.localPosition, x => target.localPosition = x, endValue, duration, target);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return Vector3Tween(() => target.localPosition, x => target.localPosition = new Vector3(x.x, target.localPosition.y, target.localPosition.z),
                new Vector3(endValue, 0f, 0f), duration, target).SetFromAxisOnly(0);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return Vector3Tween(() => target.localPosition, x => target.localPosition = new Vector3(target.localPosition.x, x.y, target.localPosition.z),
                new Vector3(0f, endValue, 0f), duration, target).SetFromAxisOnly(1);
        }

        private static TweenerCore<Quaternion, Vector3, QuaternionOptions> RotationTween(Transform target, bool local, Vector3 endValue, float duration, RotateMode mode)
        {
            Quaternion startRotation = local ? target.localRotation : target.rotation;
            DOGetter<Quaternion> getter = () => local ? target.localRotation : target.rotation;
            DOSetter<Quaternion> setter = x =>
            {
                if (local) target.localRotation = x;
                else target.rotation = x;
            };
            bool additive = mode == RotateMode.LocalAxisAdd || mode == RotateMode.WorldAxisAdd;
            TweenerCore<Quaternion, Vector3, QuaternionOptions> t = DOTween.Custom<Quaternion, Vector3, QuaternionOptions>(getter, setter, endValue, duration,
                q => additive ? Vector3.zero : q.eulerAngles,
                (a, b, s) =>
                {
                    if (additive)
                    {
                        Quaternion step = Quaternion.Euler(b * s);
                        return mode == RotateMode.LocalAxisAdd ? startRotation * step : step * startRotation;
                    }
                    Vector3 end = b;
                    if (mode == RotateMode.Fast)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            end[i] = a[i] + Mathf.DeltaAngle(a[i], b[i]);
                        }
                    }
                    return Quaternion.Euler(a + (end - a) * s);
                },
                (a, b) => a + b, (a, b) => a - b, target);
            t.plugOptions.rotateMode = mode;
            return t;
        }

        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            return RotationTween(target, false, endValue, duration, mode);
        }

        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            return RotationTween(target, true, endValue, duration, mode);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOPunchPosition(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f, bool snapping = false)
        {
            return PunchTween(() => target.localPosition, x => target.localPosition = x, punch, duration, vibrato, elasticity, target);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            return PunchTween(() => target.localScale, x => target.localScale = x, punch, duration, vibrato, elasticity, target);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOPunchRotation(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            return PunchTween(() => target.localEulerAngles, x => target.localEulerAngles = x, punch, duration, vibrato, elasticity, target);
        }

        public static TweenerCore<float, float, FloatOptions> DOFieldOfView(this Camera target, float endValue, float duration)
        {
            return FloatTween(() => target.fieldOfView, x => target.fieldOfView = x, endValue, duration, target);
        }

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Material target, Color endValue, float duration)
        {
            return ColorTween(() => target.color, x => target.color = x, endValue, duration, target);
        }

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Material target, Color endValue, string property, float duration)
        {
            return ColorTween(() => target.GetColor(property), x => target.SetColor(property, x), endValue, duration, target);
        }

        public static TweenerCore<Color, Color, ColorOptions> DOFade(this Material target, float endValue, float duration)
        {
            return ColorTween(() => target.color, x => target.color = x, WithAlpha(target.color, endValue), duration, target);
        }

        internal static Color WithAlpha(Color c, float alpha)
        {
            c.a = alpha;
            return c;
        }

        /// <summary>Kills the tweens whose target is this component; returns how many.</summary>
        public static int DOKill(this Component target, bool complete = false)
        {
            return DOTween.Kill(target, complete);
        }

        public static int DOKill(this Material target, bool complete = false)
        {
            return DOTween.Kill(target, complete);
        }

        /// <summary>Completes the tweens whose target is this component; returns how many.</summary>
        public static int DOComplete(this Component target, bool withCallbacks = false)
        {
            return DOTween.Complete(target, withCallbacks);
        }

        public static int DOComplete(this Material target, bool withCallbacks = false)
        {
            return DOTween.Complete(target, withCallbacks);
        }
    }

    public static class DOTweenModuleUI
    {
        public static TweenerCore<float, float, FloatOptions> DOFade(this CanvasGroup target, float endValue, float duration)
        {
            return ShortcutExtensions.FloatTween(() => target.alpha, x => target.alpha = x, endValue, duration, target);
        }

        public static TweenerCore<Color, Color, ColorOptions> DOFade(this Graphic target, float endValue, float duration)
        {
            return ShortcutExtensions.ColorTween(() => target.color, x => target.color = x, ShortcutExtensions.WithAlpha(target.color, endValue), duration, target)
                .AlphaOnly(target);
        }

        /// <summary>Fades only the alpha: the colour is read back at each step.</summary>
        private static TweenerCore<Color, Color, ColorOptions> AlphaOnly(this TweenerCore<Color, Color, ColorOptions> t, Graphic target)
        {
            t.plugOptions.alphaOnly = true;
            t.setter = x => target.color = ShortcutExtensions.WithAlpha(target.color, x.a);
            return t;
        }

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Graphic target, Color endValue, float duration)
        {
            return ShortcutExtensions.ColorTween(() => target.color, x => target.color = x, endValue, duration, target);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return ShortcutExtensions.Vector2Tween(() => target.anchoredPosition, x => target.anchoredPosition = x, endValue, duration, target);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return ShortcutExtensions.Vector2Tween(() => target.anchoredPosition, x => target.anchoredPosition = new Vector2(x.x, target.anchoredPosition.y),
                new Vector2(endValue, target.anchoredPosition.y), duration, target);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return ShortcutExtensions.Vector2Tween(() => target.anchoredPosition, x => target.anchoredPosition = new Vector2(target.anchoredPosition.x, x.y),
                new Vector2(target.anchoredPosition.x, endValue), duration, target);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return ShortcutExtensions.Vector2Tween(() => target.sizeDelta, x => target.sizeDelta = x, endValue, duration, target);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOPunchAnchorPos(this RectTransform target, Vector2 punch, float duration, int vibrato = 10, float elasticity = 1f, bool snapping = false)
        {
            return ShortcutExtensions.PunchTween(() => target.anchoredPosition, x => target.anchoredPosition = x, punch, duration, vibrato, elasticity, target);
        }
    }
}
