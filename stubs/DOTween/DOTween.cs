// Stand-in for DOTween: the tween registry, its defaults and the update hook into the frame loop (a hidden MonoBehaviour).
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Core.Easing;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    internal static class TweenManager
    {
        internal static readonly List<Tween> Active = new List<Tween>();

        internal static void Add(Tween t)
        {
            DOTween.EnsureHook();
            Active.Add(t);
        }

        internal static void Remove(Tween t)
        {
            Active.Remove(t);
        }

        /// <summary>Advances the root tweens of one update type; completed auto-kill tweens and dead links are killed.</summary>
        internal static void Update(UpdateType type, float deltaTime, float unscaledDeltaTime)
        {
            if (Active.Count == 0)
            {
                return;
            }
            foreach (Tween t in Active.ToArray())
            {
                if (!t.active || t.updateType != type)
                {
                    continue;
                }
                if (!CheckLink(t))
                {
                    continue;
                }
                try
                {
                    t.Update(t.isIndependentUpdate ? unscaledDeltaTime * DOTween.unscaledTimeScale : deltaTime * DOTween.timeScale);
                }
                catch (Exception e)
                {
                    // Safe mode: a tween that throws (its target gone, a callback failing) is killed, the others go on.
                    Debug.LogWarning("DOTween: a tween was killed after an error: " + e.Message);
                    t.Kill(false);
                    continue;
                }
                if (t.active && t.isComplete && !t.isBackwards)
                {
                    if (t.autoKill) t.Kill(false);
                    else t.isPlaying = false;
                }
            }
        }

        /// <summary>Applies the link's behaviour: a destroyed object always kills the tween.</summary>
        private static bool CheckLink(Tween t)
        {
            if (ReferenceEquals(t.linkedGameObject, null))
            {
                return true;
            }
            if (t.linkedGameObject == null)
            {
                t.Kill(false);
                return false;
            }
            bool activeNow = t.linkedGameObject.activeInHierarchy;
            bool wasActive = t.linkWasActive;
            t.linkWasActive = activeNow;
            if (activeNow == wasActive)
            {
                return activeNow || t.linkBehaviour == LinkBehaviour.KillOnDestroy;
            }
            switch (t.linkBehaviour)
            {
                case LinkBehaviour.KillOnDisable:
                    if (!activeNow) { t.Kill(false); return false; }
                    break;
                case LinkBehaviour.CompleteAndKillOnDisable:
                    if (!activeNow) { t.Kill(true); return false; }
                    break;
                case LinkBehaviour.CompleteOnDisable:
                    if (!activeNow) t.CompleteNow();
                    break;
                case LinkBehaviour.RewindAndKillOnDisable:
                    if (!activeNow) { t.Rewind(true); t.Kill(false); return false; }
                    break;
                case LinkBehaviour.RewindOnDisable:
                    if (!activeNow) t.Rewind(true);
                    break;
                case LinkBehaviour.PauseOnDisable:
                    if (!activeNow) t.isPlaying = false;
                    break;
                case LinkBehaviour.PauseOnDisablePlayOnEnable:
                case LinkBehaviour.PlayOnEnable:
                    t.isPlaying = activeNow;
                    break;
                case LinkBehaviour.PauseOnDisableRestartOnEnable:
                case LinkBehaviour.RestartOnEnable:
                    if (activeNow)
                    {
                        t.Rewind(true);
                        t.isPlaying = true;
                    }
                    else
                    {
                        t.isPlaying = false;
                    }
                    break;
            }
            return t.active && (activeNow || t.linkBehaviour == LinkBehaviour.KillOnDestroy);
        }
    }

    /// <summary>Created on the first tween; steps the tweens in the engine's Update, LateUpdate and FixedUpdate.</summary>
    [AddComponentMenu("")]
    public class DOTweenComponent : MonoBehaviour
    {
        private void Update()
        {
            TweenManager.Update(UpdateType.Normal, Time.deltaTime, Time.unscaledDeltaTime);
        }

        private void LateUpdate()
        {
            TweenManager.Update(UpdateType.Late, Time.deltaTime, Time.unscaledDeltaTime);
        }

        private void FixedUpdate()
        {
            TweenManager.Update(UpdateType.Fixed, Time.fixedDeltaTime, Time.fixedDeltaTime);
        }
    }

    public static class DOTween
    {
        public static float timeScale = 1f;
        public static float unscaledTimeScale = 1f;
        public static bool useSafeMode = true;
        public static bool defaultAutoKill = true;
        public static bool defaultAutoPlay = true;
        public static bool defaultTimeScaleIndependent;
        public static UpdateType defaultUpdateType = UpdateType.Normal;
        public static Ease defaultEaseType = Ease.OutQuad;
        public static float defaultEaseOvershootOrAmplitude = 1.70158f;
        public static float defaultEasePeriod;
        public static LoopType defaultLoopType = LoopType.Restart;

        private static DOTweenComponent hook;

        internal static void EnsureHook()
        {
            if (hook != null)
            {
                return;
            }
            var go = new GameObject("[DOTween]");
            UnityEngine.Object.DontDestroyOnLoad(go);
            hook = go.AddComponent<DOTweenComponent>();
        }

        public static void SetTweensCapacity(int tweenersCapacity, int sequencesCapacity)
        {
            TweenManager.Active.Capacity = Math.Max(TweenManager.Active.Capacity, tweenersCapacity + sequencesCapacity);
        }

        /// <summary>Steps the tweens whose update type is Manual.</summary>
        public static void ManualUpdate(float deltaTime, float unscaledDeltaTime)
        {
            TweenManager.Update(UpdateType.Manual, deltaTime, unscaledDeltaTime);
        }

        private static T Register<T>(T t) where T : Tween
        {
            TweenManager.Add(t);
            return t;
        }

        public static TweenerCore<float, float, FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return Register(new TweenerCore<float, float, FloatOptions>(getter, setter, endValue, duration,
                v => v, (a, b, s) => a + (b - a) * s, (a, b) => a + b, (a, b) => a - b));
        }

        public static TweenerCore<int, int, NoOptions> To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration)
        {
            return Register(new TweenerCore<int, int, NoOptions>(getter, setter, endValue, duration,
                v => v, (a, b, s) => (int)Math.Round(a + (b - a) * s), (a, b) => a + b, (a, b) => a - b));
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
        {
            return Register(new TweenerCore<Vector2, Vector2, VectorOptions>(getter, setter, endValue, duration,
                v => v, (a, b, s) => a + (b - a) * s, (a, b) => a + b, (a, b) => a - b));
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
        {
            return Register(new TweenerCore<Vector3, Vector3, VectorOptions>(getter, setter, endValue, duration,
                v => v, (a, b, s) => a + (b - a) * s, (a, b) => a + b, (a, b) => a - b));
        }

        public static TweenerCore<Color, Color, ColorOptions> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            return Register(new TweenerCore<Color, Color, ColorOptions>(getter, setter, endValue, duration,
                v => v, (a, b, s) => a + (b - a) * s, (a, b) => a + b, (a, b) => a - b));
        }

        /// <summary>A tween on the current value with a custom evaluation (punches, single axes, rotations).</summary>
        internal static TweenerCore<T, T2, TOptions> Custom<T, T2, TOptions>(DOGetter<T> getter, DOSetter<T> setter, T2 endValue, float duration,
            Func<T, T2> toValue, Func<T2, T2, float, T> evaluate, Func<T2, T2, T2> add, Func<T2, T2, T2> subtract, object target) where TOptions : struct
        {
            var t = new TweenerCore<T, T2, TOptions>(getter, setter, endValue, duration, toValue, evaluate, add, subtract);
            t.target = target;
            return Register(t);
        }

        public static Sequence Sequence()
        {
            return Register(new Sequence());
        }

        private static bool Matches(Tween t, object targetOrId)
        {
            return Equals(t.target, targetOrId) || Equals(t.id, targetOrId) || targetOrId is string s && t.stringId == s;
        }

        /// <summary>Kills the tweens with this target or id; returns how many.</summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            int count = 0;
            foreach (Tween t in TweenManager.Active.ToArray())
            {
                if (t.active && Matches(t, targetOrId))
                {
                    t.Kill(complete);
                    count++;
                }
            }
            return count;
        }

        public static int KillAll(bool complete = false)
        {
            int count = 0;
            foreach (Tween t in TweenManager.Active.ToArray())
            {
                t.Kill(complete);
                count++;
            }
            return count;
        }

        public static int Complete(object targetOrId, bool withCallbacks = false)
        {
            int count = 0;
            foreach (Tween t in TweenManager.Active.ToArray())
            {
                if (t.active && Matches(t, targetOrId))
                {
                    t.CompleteNow();
                    if (t.autoKill) t.Kill(false);
                    count++;
                }
            }
            return count;
        }

        public static bool IsTweening(object targetOrId, bool alsoCheckIfIsPlaying = false)
        {
            return TweenManager.Active.Exists(t => t.active && Matches(t, targetOrId) && (!alsoCheckIfIsPlaying || t.isPlaying));
        }

        /// <summary>Playing root tweens, or null if there are none.</summary>
        public static List<Tween> PlayingTweens(List<Tween> fillableList = null)
        {
            return Collect(t => t.isPlaying, fillableList);
        }

        public static List<Tween> PausedTweens(List<Tween> fillableList = null)
        {
            return Collect(t => !t.isPlaying, fillableList);
        }

        public static List<Tween> TweensByTarget(object target, bool playingOnly = false, List<Tween> fillableList = null)
        {
            return Collect(t => Equals(t.target, target) && (!playingOnly || t.isPlaying), fillableList);
        }

        public static List<Tween> TweensById(object id, bool playingOnly = false, List<Tween> fillableList = null)
        {
            return Collect(t => Equals(t.id, id) && (!playingOnly || t.isPlaying), fillableList);
        }

        private static List<Tween> Collect(Predicate<Tween> match, List<Tween> list)
        {
            list?.Clear();
            foreach (Tween t in TweenManager.Active)
            {
                if (t.active && match(t))
                {
                    (list ?? (list = new List<Tween>())).Add(t);
                }
            }
            return list;
        }

        public static int TotalActiveTweens()
        {
            return TweenManager.Active.Count;
        }

        public static int TotalPlayingTweens()
        {
            return TweenManager.Active.FindAll(t => t.active && t.isPlaying).Count;
        }
    }

    public static class DOVirtual
    {
        public static float EasedValue(float from, float to, float lifetimePercentage, Ease easeType)
        {
            return from + (to - from) * EaseManager.Evaluate(easeType, null, lifetimePercentage, 1f, DOTween.defaultEaseOvershootOrAmplitude, DOTween.defaultEasePeriod);
        }

        public static float EasedValue(float from, float to, float lifetimePercentage, Ease easeType, float overshoot)
        {
            return from + (to - from) * EaseManager.Evaluate(easeType, null, lifetimePercentage, 1f, overshoot, DOTween.defaultEasePeriod);
        }

        /// <summary>Calls back after a delay (by default unscaled time).</summary>
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            Sequence s = DOTween.Sequence();
            s.AddInterval(delay);
            s.AddCallback(delay, callback);
            s.isIndependentUpdate = ignoreTimeScale;
            return s;
        }

        public static Tween Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate)
        {
            float value = from;
            return DOTween.To(() => value, v => { value = v; onVirtualUpdate(v); }, to, duration);
        }
    }
}
