using System;
using UnityEngine;

// =============================================================================
// CreatureDesign
// Forme structurée et sérialisable du design d'une créature : corps,
// membres, visage et variations.
//
// Serialization : JsonUtility ne sait pas sérialiser les tuples POCO ; les
// vecteurs sont donc stockés en simple float[] (x,y,z).
// =============================================================================
[Serializable]
public class CreatureDesign
{
    // --- meta ---
    public string speciesName;
    public string locomotion;

    /// Hauteur nominale du corps (metres).
    public float bodyHeight;

    // --- morphologie ---
    public DesignPart[] parts;

    // --- appendages ---
    public DesignLeg[] legs;
    public DesignArm[] arms;

    // --- visage ---
    public DesignFace face;

    // --- variations ---
    public DesignJitter[] jitters;
}

// Primitive volumétrique du corps.
[Serializable]
public class DesignPart
{
    public string role; // torso, head, leg, wing, tail, arm, neck, etc.
    public string prim; // type de primitive

    /// <summary>
    /// Three floats, x, y, z, since JsonUtility does not serialise these as vectors directly.
    /// </summary>
    public float[] a; // centre
    public float[] b; // capsule/ellipse : centre2

    public float ra;
    public float rb;
    public string colorRole;
    public float blendCapMul;

    // Symétrie optionnelle selon X.
    public int mirrorX;
}

[Serializable]
public class DesignLeg
{
    public float[] hip;
    public float length;
    public float thickness;
    public int mirrorX;
}

[Serializable]
public class DesignArm
{
    public float[] shoulder;
    public float length;
    public float thickness;
    /// <summary>
    /// Also stored as an int flag, nonzero meaning this arm holds the weapon.
    /// </summary>
    public int holdsWeapon;
    public int mirrorX;
}

[Serializable]
public class DesignFace
{
    public float[] anchor;
    public float eyeSize;
    public float eyeSpacing;
    public string mouth;
}

[Serializable]
public class DesignJitter
{
    /// <summary>
    /// Names the design value that gets a random variation in [min, max].
    /// </summary>
    public string target;
    public float min;
    public float max;
}
