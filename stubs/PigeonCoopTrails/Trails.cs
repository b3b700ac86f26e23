// Stand-in for PigeonCoop's Trails: the trail components hold their settings; nothing is drawn.
using UnityEngine;

namespace PigeonCoopToolkit.Effects.Trails
{
    public class PCTrailRendererData
    {
        public Material TrailMaterial;
        public float Lifetime = 1f;
        public bool UsingSimpleSize;
        public float SimpleSizeOverLifeStart;
        public float SimpleSizeOverLifeEnd;
        public bool UsingSimpleColor;
        public Color SimpleColorOverLifeStart = Color.white;
        public Color SimpleColorOverLifeEnd = Color.white;
        public bool StretchToFit;
    }

    public abstract class TrailRenderer_Base : MonoBehaviour
    {
        public PCTrailRendererData TrailData = new PCTrailRendererData();
        public bool Emit = true;

        public void ClearSystem(bool emitState)
        {
            Emit = emitState;
        }
    }

    public class Trail : TrailRenderer_Base
    {
    }

    public class SmokePlume : TrailRenderer_Base
    {
        public float TimeBetweenPoints = 0.1f;
        public Vector3 StartVelocity;
        public Vector3 ConstantForce;
        public float RandomForceScale = 0.05f;
        public int MaxNumberOfPoints = 50;
    }
}
