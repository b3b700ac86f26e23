// Stand-in for DOTween: tweens, tweeners and sequences that advance with the frame loop, loop, ease and fire their callbacks.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Core.Easing;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// A timed animation. Time is kept as the position inside the current loop and the number of
    /// loops completed; the delay runs before the first loop.
    /// </summary>
    public abstract class Tween
    {
        public object id;
        public string stringId;
        public int intId = -999;
        public object target;
        public float timeScale = 1f;
        public bool isBackwards;
        public TweenCallback onPlay;
        public TweenCallback onPause;
        public TweenCallback onRewind;
        public TweenCallback onUpdate;
        public TweenCallback onStepComplete;
        public TweenCallback onComplete;
        public TweenCallback onKill;
        public TweenCallback onStart;

        internal UpdateType updateType;
        internal bool isIndependentUpdate;
        internal bool autoKill;
        internal float delay;
        internal float elapsedDelay;
        internal bool delayComplete = true;
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease easeType;
        internal EaseFunction customEase;
        internal float easeOvershootOrAmplitude;
        internal float easePeriod;
        internal bool isPlaying;
        internal bool isComplete;
        internal bool startupDone;
        internal bool playedOnce;
        internal float position;
        internal int completedLoops;
        internal Sequence sequenceParent;
        internal GameObject linkedGameObject;
        internal LinkBehaviour linkBehaviour;
        internal bool linkWasActive = true;
        internal bool isRelative;
        internal bool loopRendered;

        public bool active { get; internal set; }
        public bool isSequenced => sequenceParent != null;

        protected Tween()
        {
            active = true;
            updateType = DOTween.defaultUpdateType;
            isIndependentUpdate = DOTween.defaultTimeScaleIndependent;
            autoKill = DOTween.defaultAutoKill;
            loopType = DOTween.defaultLoopType;
            easeType = DOTween.defaultEaseType;
            easeOvershootOrAmplitude = DOTween.defaultEaseOvershootOrAmplitude;
            easePeriod = DOTween.defaultEasePeriod;
            isPlaying = DOTween.defaultAutoPlay;
        }

        /// <summary>Duration of all loops, without the delay; infinite when looping forever.</summary>
        internal float FullDuration => loops < 0 ? float.PositiveInfinity : duration * loops;

        internal float FullPosition => completedLoops * duration + position;

        internal abstract void Startup();

        /// <summary>Shows the tween at a position inside a loop, coming from another position of the same loop.</summary>
        internal abstract void Render(float fromPosition, float toPosition, bool fromLoopStart);

        /// <summary>Ease share at a position inside a loop.</summary>
        internal float EasedShare(float loopPosition)
        {
            return EaseManager.Evaluate(easeType, customEase, loopPosition, duration, easeOvershootOrAmplitude, easePeriod);
        }

        private float Effective(int loop, float loopPosition)
        {
            return loopType == LoopType.Yoyo && loop % 2 == 1 ? duration - loopPosition : loopPosition;
        }

        /// <summary>Goes to a position counted over all loops, crossing loop ends with their callbacks.</summary>
        internal void GotoFull(float to)
        {
            if (!active)
            {
                return;
            }
            if (!startupDone)
            {
                startupDone = true;
                Startup();
                if (!playedOnce)
                {
                    playedOnce = true;
                    onStart?.Invoke();
                }
            }
            if (to < 0f) to = 0f;
            if (loops >= 0 && to > FullDuration) to = FullDuration;

            int loop;
            float local;
            if (duration <= 0f)
            {
                loop = to > 0f || loops >= 0 ? Math.Max(0, loops - 1) : 0;
                local = 0f;
            }
            else
            {
                loop = (int)(to / duration);
                local = to - loop * duration;
                if (loops >= 0 && loop >= loops)
                {
                    loop = loops - 1;
                    local = duration;
                }
            }

            while (completedLoops < loop && active)
            {
                Render(Effective(completedLoops, position), Effective(completedLoops, duration), !loopRendered);
                completedLoops++;
                position = 0f;
                loopRendered = false;
                onStepComplete?.Invoke();
                OnLoopStart(completedLoops);
            }
            while (completedLoops > loop && active)
            {
                Render(Effective(completedLoops, position), Effective(completedLoops, 0f), false);
                completedLoops--;
                position = duration;
                loopRendered = true;
            }
            if (!active)
            {
                return;
            }
            Render(Effective(completedLoops, position), Effective(completedLoops, local), !loopRendered);
            loopRendered = true;
            position = local;
            onUpdate?.Invoke();

            bool complete = loops >= 0 && (duration <= 0f || to >= FullDuration);
            if (complete && !isComplete)
            {
                isComplete = true;
                onStepComplete?.Invoke();
                onComplete?.Invoke();
            }
            else if (!complete)
            {
                isComplete = false;
            }
        }

        /// <summary>A new loop begins: Incremental loops move their start, Restart loops rewind sequences.</summary>
        internal virtual void OnLoopStart(int loop) { }

        /// <summary>Advances by the frame's time; the delay runs out first.</summary>
        internal void Update(float deltaTime)
        {
            if (!active || !isPlaying)
            {
                return;
            }
            if (!delayComplete)
            {
                elapsedDelay += deltaTime;
                if (elapsedDelay < delay)
                {
                    return;
                }
                deltaTime = elapsedDelay - delay;
                delayComplete = true;
            }
            if (!playedOnce)
            {
                onPlay?.Invoke();
            }
            float step = deltaTime * timeScale;
            float to = isBackwards ? FullPosition - step : FullPosition + step;
            GotoFull(to);
            if (isBackwards && FullPosition <= 0f && active)
            {
                isPlaying = false;
                onRewind?.Invoke();
            }
        }

        internal void Kill(bool complete)
        {
            if (!active)
            {
                return;
            }
            if (complete)
            {
                CompleteNow();
            }
            if (!active)
            {
                return;
            }
            active = false;
            isPlaying = false;
            KillChildren();
            TweenManager.Remove(this);
            onKill?.Invoke();
        }

        internal virtual void KillChildren() { }

        internal void CompleteNow()
        {
            if (!active || isComplete && loops >= 0)
            {
                return;
            }
            delayComplete = true;
            float end = loops < 0 ? (completedLoops + 1) * duration : FullDuration;
            GotoFull(end);
            isPlaying = false;
        }

        internal void Rewind(bool includeDelay)
        {
            if (!active)
            {
                return;
            }
            if (startupDone && (FullPosition > 0f || !isComplete))
            {
                GotoFull(0f);
            }
            isComplete = false;
            loopRendered = false;
            isPlaying = false;
            if (includeDelay)
            {
                elapsedDelay = 0f;
                delayComplete = delay <= 0f;
            }
            onRewind?.Invoke();
        }
    }

    public abstract class Tweener : Tween
    {
        internal bool isFrom;

        /// <summary>Makes the tween go from its end value to the current one, showing the end value at once.</summary>
        internal abstract void SetFrom(bool relative);

        /// <summary>Changes the end value (and, with snapStartValue, restarts from the current value).</summary>
        public abstract Tweener ChangeEndValue(object newEndValue, bool snapStartValue);
    }

    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        public T2 startValue;
        public T2 endValue;
        public T2 changeValue;
        public TPlugOptions plugOptions;
        public DOGetter<T1> getter;
        public DOSetter<T1> setter;

        private readonly Func<T1, T2> toValue;
        private readonly Func<T2, T2, float, T1> evaluate;
        private readonly Func<T2, T2, T2> add;
        private readonly Func<T2, T2, T2> subtract;
        private bool startSet;

        /// <param name="evaluate">Value between start and end at an ease share.</param>
        internal TweenerCore(DOGetter<T1> getter, DOSetter<T1> setter, T2 endValue, float duration,
            Func<T1, T2> toValue, Func<T2, T2, float, T1> evaluate, Func<T2, T2, T2> add, Func<T2, T2, T2> subtract)
        {
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = duration;
            this.toValue = toValue;
            this.evaluate = evaluate;
            this.add = add;
            this.subtract = subtract;
        }

        internal override void Startup()
        {
            if (!startSet)
            {
                startValue = toValue(getter());
                startSet = true;
                if (isRelative && !isFrom)
                {
                    endValue = add(startValue, endValue);
                }
            }
            changeValue = subtract(endValue, startValue);
        }

        internal override void SetFrom(bool relative)
        {
            T2 current = toValue(getter());
            startValue = relative ? add(current, endValue) : endValue;
            endValue = current;
            startSet = true;
            isFrom = true;
            isRelative = false;
            changeValue = subtract(endValue, startValue);
            Apply(evaluate(startValue, endValue, 0f));
        }

        public override Tweener ChangeEndValue(object newEndValue, bool snapStartValue)
        {
            endValue = (T2)newEndValue;
            if (snapStartValue)
            {
                startValue = toValue(getter());
                startSet = true;
            }
            changeValue = subtract(endValue, startValue);
            return this;
        }

        internal override void OnLoopStart(int loop)
        {
            if (loopType == LoopType.Incremental)
            {
                T2 change = subtract(endValue, startValue);
                startValue = endValue;
                endValue = add(endValue, change);
            }
        }

        internal override void Render(float fromPosition, float toPosition, bool fromLoopStart)
        {
            Apply(evaluate(startValue, endValue, EasedShare(toPosition)));
        }

        /// <summary>Sets the value; a destroyed target or a failing setter kills the tween, as DOTween's safe mode does.</summary>
        private void Apply(T1 value)
        {
            if (target is UnityEngine.Object unityTarget && unityTarget == null)
            {
                Kill(false);
                return;
            }
            try
            {
                setter(value);
            }
            catch (Exception e) when (target is UnityEngine.Object)
            {
                Debug.LogWarning("DOTween: a tween's target is gone, the tween is killed (" + e.Message + ")");
                Kill(false);
            }
        }
    }

    /// <summary>Tweens and callbacks placed on one timeline, played as one tween.</summary>
    public sealed class Sequence : Tween
    {
        private sealed class Item
        {
            public float start;
            public Tween tween;
            public TweenCallback callback;
        }

        private readonly List<Item> items = new List<Item>();
        private float lastTweenStart;

        internal Sequence()
        {
            easeType = Ease.Linear;
        }

        private static float Span(Tween t)
        {
            return t.delay + (t.loops < 0 ? 0f : t.duration * t.loops);
        }

        internal void Add(float start, Tween t)
        {
            if (t == null || !t.active || t.sequenceParent != null)
            {
                return;
            }
            TweenManager.Remove(t);
            t.sequenceParent = this;
            t.isPlaying = true;
            if (t.loops < 0)
            {
                t.loops = 1;
            }
            items.Add(new Item { start = start, tween = t });
            lastTweenStart = start;
            duration = Math.Max(duration, start + Span(t));
        }

        internal void AddCallback(float at, TweenCallback callback)
        {
            if (callback == null)
            {
                return;
            }
            items.Add(new Item { start = at, callback = callback });
            duration = Math.Max(duration, at);
        }

        internal void AddAtEnd(Tween t) { Add(duration, t); }
        internal void AddWithLast(Tween t) { Add(lastTweenStart, t); }
        internal void AddInterval(float interval) { duration += interval; }

        internal void ShiftAndAddFirst(float shift, Tween t)
        {
            foreach (Item item in items)
            {
                item.start += shift;
            }
            lastTweenStart += shift;
            duration += shift;
            if (t != null)
            {
                float keep = lastTweenStart;
                Add(0f, t);
                lastTweenStart = keep;
            }
        }

        internal override void Startup() { }

        internal override void OnLoopStart(int loop)
        {
            if (loopType == LoopType.Restart)
            {
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    Tween t = items[i].tween;
                    if (t != null && t.startupDone)
                    {
                        t.GotoFull(0f);
                        t.loopRendered = false;
                    }
                }
            }
        }

        internal override void Render(float fromPosition, float toPosition, bool fromLoopStart)
        {
            if (toPosition >= fromPosition)
            {
                foreach (Item item in items.ToArray())
                {
                    if (!active) return;
                    if (item.callback != null)
                    {
                        bool crossed = item.start > fromPosition && item.start <= toPosition;
                        bool atStart = fromLoopStart && item.start == fromPosition;
                        if (crossed || atStart) item.callback();
                        continue;
                    }
                    Tween t = item.tween;
                    float local = toPosition - item.start - t.delay;
                    if (local < 0f || fromPosition > item.start + Span(t) && t.isComplete) continue;
                    t.GotoFull(local);
                }
            }
            else
            {
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    if (!active) return;
                    Tween t = items[i].tween;
                    if (t == null || !t.startupDone) continue;
                    float local = toPosition - items[i].start - t.delay;
                    if (fromPosition - items[i].start - t.delay < 0f) continue;
                    t.GotoFull(Math.Max(0f, local));
                }
            }
        }

        internal override void KillChildren()
        {
            foreach (Item item in items)
            {
                if (item.tween != null && item.tween.active)
                {
                    item.tween.active = false;
                    item.tween.isPlaying = false;
                    item.tween.onKill?.Invoke();
                }
            }
        }

        internal bool Contains(Tween t)
        {
            return items.Exists(i => i.tween == t);
        }
    }
}
