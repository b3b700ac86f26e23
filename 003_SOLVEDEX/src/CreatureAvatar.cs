using System;
using System.Collections.Generic;
using UnityEngine;
using SOLVEDEX.Simulation.Motor;

// =============================================================================
// CreatureAvatar
// Porte le rig de la creature : os du squelette (pelvis/spineMid/chest/neck/
// head), jambes, bras, chaines de corps secondaires et elements du visage.
// =============================================================================
public class CreatureAvatar : MonoBehaviour
{
    // Hauteur nominale de l'enveloppe (metres).
    public const float EnvelopeHeight = 1.2f;

    public CreatureScript script;
    public ulong seed;

    // Os du squelette
    public Transform root;
    public Transform pelvis;
    public Transform spineMid;
    public Transform chest;
    public Transform neck;
    public Transform headBone;
    public SkinnedMeshRenderer bodyRenderer;

    [Serializable]
    public class AvatarLeg
    {
        public Transform hip;      // attache en haut
        public Transform knee;     // milieu de jambe
        public Transform foot;     // bout
        public float restLength;
        /// <summary>
        /// Rest pose in the parent's local space, used as the foot's reference position.
        /// </summary>
        public Vector3 restFootLocal; // foot.localPosition de repos
        /// <summary>
        /// Only -1 or +1 mirrors left/right; other values are not interpreted by this class.
        /// </summary>
        public int side; // -1 = left, +1 = right
    }

    [Serializable]
    public class AvatarArm
    {
        public Transform shoulder;
        public Transform elbow;
        public Transform hand;
        public float restLength;
        public bool holdsWeapon; // true -> main qui porte l'arme
        public int side;
    }

    // Chaine de corps secondaire (queue, crete, antenne, tentacule, ...).
    [Serializable]
    public class AvatarChain
    {
        public Transform[] bones;
        public float wobble;
        public string role;
        public float baseRadius;
        /// <summary>
        /// Chain thickness runs from baseRadius at the first bone to tipRadius at the last.
        /// </summary>
        public float tipRadius; // epaisseur a l'extremite de la chaine
    }

    public List<AvatarLeg> legs = new List<AvatarLeg>();
    public List<AvatarArm> arms = new List<AvatarArm>();

    public List<AvatarChain> wobbleChains = new List<AvatarChain>();

    /// <summary>
    /// Top of the head as a Y value.
    /// </summary>
    public float headTopY;

    // ---------- Visage ----------
    public List<Transform> eyes = new List<Transform>();
    public List<Transform> pupils = new List<Transform>();
    public List<Transform> brows = new List<Transform>();

    /// <summary>
    /// Ratio between body size and the nominal envelope; divisors elsewhere guard against it being
    /// 0.
    /// </summary>
    public float envelopeScale = 1f;
    public float bodyRadius = 0.4f;

    // Main qui porte l'arme, ou null si aucune.
    public Transform WeaponHand
    {
        get
        {
            for (int i = 0; i < arms.Count; i++)
            {
                // Returns the first arm that both holds the weapon and has a hand; arms without a
                // hand are skipped even when flagged.
                if (arms[i].holdsWeapon && arms[i].hand != null) return arms[i].hand;
            }
            return null;
        }
    }
}
