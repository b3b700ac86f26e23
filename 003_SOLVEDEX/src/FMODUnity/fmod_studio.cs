/*
 * Provides the FMODUnity entry points on top of the shim. RuntimeManager wraps FmodShimCore
 * handles in the Studio structs, and every one-shot creates, starts and then releases its instance
 * in that order. RuntimeUtils builds 3D attributes from Unity transforms and vectors. The
 * component classes carry no members, except StudioListener. StudioListener keeps a static list of
 * enabled listeners ordered by enable time and, after each change, leaves exactly one
 * UnityEngine.AudioListener enabled, adding one when the scene has none.
 */
using System;

namespace FMODUnity
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class EventRefAttribute : UnityEngine.PropertyAttribute
    {
    }

    public static class RuntimeManager
    {
        /// <summary>
        /// Each access returns a new struct with initialized set, so isValid on it is always true.
        /// </summary>
        public static FMOD.Studio.System StudioSystem
        {
            get { return new FMOD.Studio.System { initialized = true }; }
        }

        /// <summary>
        /// Returns the struct even when the path does not resolve; callers check isValid before
        /// use.
        /// </summary>
        public static FMOD.Studio.EventInstance CreateInstance(string path)
        {
            return new FMOD.Studio.EventInstance
            {
                handle = FMODShim.FmodShimCore.CreateInstance(path),
            };
        }

        public static FMOD.Studio.Bus GetBus(string path)
        {
            return new FMOD.Studio.Bus { handle = FMODShim.FmodShimCore.ResolveBusHandle(path) };
        }

        /// <summary>
        /// The instance is released right after start. When isValid reports false, nothing is
        /// played.
        /// </summary>
        public static void PlayOneShot(string path)
        {
            FMOD.Studio.EventInstance instance = CreateInstance(path);
            if (!instance.isValid()) return;
            instance.start();
            instance.release();
        }

        /// <summary>
        /// The 3D attributes are set before start, with default forward and up axes at the given
        /// position.
        /// </summary>
        public static void PlayOneShot(string path, UnityEngine.Vector3 position)
        {
            FMOD.Studio.EventInstance instance = CreateInstance(path);
            if (!instance.isValid()) return;
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            instance.start();
            instance.release();
        }

        /// <summary>
        /// A null gameObject still plays the event, just without attachment.
        /// </summary>
        public static void PlayOneShotAttached(string path, UnityEngine.GameObject gameObject)
        {
            FMOD.Studio.EventInstance instance = CreateInstance(path);
            if (!instance.isValid()) return;
            if (gameObject != null)
            {
                AttachInstanceToGameObject(instance, gameObject.transform, null);
            }
            instance.start();
            instance.release();
        }

        /// <summary>
        /// The rigidBody argument is ignored; only the transform reaches the core.
        /// </summary>
        public static void AttachInstanceToGameObject(
            FMOD.Studio.EventInstance instance,
            UnityEngine.Transform transform,
            UnityEngine.Rigidbody rigidBody)
        {
            FMODShim.FmodShimCore.InstanceAttachTransform(instance.handle, transform);
        }
    }

    public static class RuntimeUtils
    {
        public static FMOD.VECTOR ToFMODVector(this UnityEngine.Vector3 v)
        {
            return new FMOD.VECTOR { x = v.x, y = v.y, z = v.z };
        }

        /// <summary>
        /// Velocity is always zero; forward and up come from the transform.
        /// </summary>
        public static FMOD.ATTRIBUTES_3D To3DAttributes(this UnityEngine.Transform transform)
        {
            return new FMOD.ATTRIBUTES_3D
            {
                position = transform.position.ToFMODVector(),
                velocity = UnityEngine.Vector3.zero.ToFMODVector(),
                forward = transform.forward.ToFMODVector(),
                up = transform.up.ToFMODVector(),
            };
        }

        /// <summary>
        /// Forward and up are the world axes, because a bare position carries no orientation.
        /// </summary>
        public static FMOD.ATTRIBUTES_3D To3DAttributes(this UnityEngine.Vector3 position)
        {
            return new FMOD.ATTRIBUTES_3D
            {
                position = position.ToFMODVector(),
                velocity = UnityEngine.Vector3.zero.ToFMODVector(),
                forward = UnityEngine.Vector3.forward.ToFMODVector(),
                up = UnityEngine.Vector3.up.ToFMODVector(),
            };
        }
    }

    [UnityEngine.AddComponentMenu("FMOD Studio/FMOD Studio Bank Loader")]
    public class StudioBankLoader : UnityEngine.MonoBehaviour
    {
    }

    [UnityEngine.AddComponentMenu("FMOD Studio/FMOD Studio Event Emitter")]
    public class StudioEventEmitter : UnityEngine.MonoBehaviour
    {
    }

    [UnityEngine.AddComponentMenu("FMOD Studio/FMOD Studio Global Parameter Trigger")]
    public class StudioGlobalParameterTrigger : UnityEngine.MonoBehaviour
    {
    }

    [UnityEngine.AddComponentMenu("FMOD Studio/FMOD Studio Listener")]
    public class StudioListener : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Entries are kept in enable order, and Current reads the last one.
        /// </summary>
        private static readonly System.Collections.Generic.List<StudioListener> active =
            new System.Collections.Generic.List<StudioListener>();

        public UnityEngine.GameObject attenuationObject;
        public int ListenerNumber = -1;

        // Whichever listener was enabled most recently.
        internal static StudioListener Current
        {
            get { return active.Count > 0 ? active[active.Count - 1] : null; }
        }

        /// <summary>
        /// Falls back to this component's own transform when no attenuation object is set.
        /// </summary>
        internal UnityEngine.Vector3 Position
        {
            get
            {
                return attenuationObject != null
                    ? attenuationObject.transform.position
                    : transform.position;
            }
        }

        private void OnEnable()
        {
            active.Add(this);
            EnsureSingleAudioListener();
        }

        /// <summary>
        /// Removing before EnsureSingleAudioListener runs hands the AudioListener to the listener
        /// that was enabled before this one, if any remains.
        /// </summary>
        private void OnDisable()
        {
            active.Remove(this);
            EnsureSingleAudioListener();
        }

        // Leaves the UnityEngine.AudioListener enabled only on the GameObject that
        // carries the active StudioListener (or its attenuation object), adding one
        // there when the scene has none.
        private static void EnsureSingleAudioListener()
        {
            // Nothing is touched while FmodShimCore.IsQuitting reports true.
            if (FMODShim.FmodShimCore.IsQuitting) return;
            var listeners = UnityEngine.Object.FindObjectsByType<UnityEngine.AudioListener>(
                UnityEngine.FindObjectsSortMode.None);
            StudioListener owner = Current;
            // With no AudioListener and no enabled StudioListener, the scene is left without an
            // AudioListener.
            if (listeners.Length == 0)
            {
                if (owner != null) owner.gameObject.AddComponent<UnityEngine.AudioListener>();
                return;
            }

            // The fallback is the first result of an unsorted search. When there is no owner, or
            // the owner's objects carry no AudioListener, which listener survives is arbitrary.
            var keep = listeners[0];
            if (owner != null)
            {
                for (int i = 0; i < listeners.Length; i++)
                {
                    if (listeners[i].gameObject == owner.gameObject ||
                        (owner.attenuationObject != null && listeners[i].gameObject == owner.attenuationObject))
                    {
                        keep = listeners[i];
                        break;
                    }
                }
            }
            // Exactly one listener, keep, stays enabled, and every other one is disabled.
            for (int i = 0; i < listeners.Length; i++)
            {
                listeners[i].enabled = listeners[i] == keep;
            }
        }
    }

    [UnityEngine.AddComponentMenu("FMOD Studio/FMOD Studio Parameter Trigger")]
    public class StudioParameterTrigger : UnityEngine.MonoBehaviour
    {
    }
}
