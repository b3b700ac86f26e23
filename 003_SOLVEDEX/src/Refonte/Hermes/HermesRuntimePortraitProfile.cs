/*
 * An asset that holds the animator controller used for idle UI portraits; Validate throws
 * InvalidOperationException when none is assigned, so callers can check the asset before reading
 * IdleController.
 */
using System;
using UnityEngine;

namespace Refonte.Hermes
{
    [CreateAssetMenu(fileName = "HermesRuntimePortraitProfile", menuName = "Refonte/Hermes Runtime Portrait Profile")]
    public sealed class HermesRuntimePortraitProfile : ScriptableObject
    {
        public const string ResourcePath = "Refonte/HermesRuntimePortraitProfile";

        [SerializeField] private RuntimeAnimatorController idleController;
        public RuntimeAnimatorController IdleController { get { return idleController; } }

        public void Validate()
        {
            if (idleController == null)
                throw new InvalidOperationException("HermesRuntimePortraitProfile : contrôleur idle UI absent.");
        }
    }
}
