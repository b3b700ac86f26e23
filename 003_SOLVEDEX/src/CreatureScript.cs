using System;

/// <summary>
/// DSL JSON de description d'une créature, lu par <see cref="CreatureRoster"/>
/// via JsonUtility.
/// </summary>
[Serializable]
public class CreatureScript
{
    public int dslVersion;

    /// <summary>
    /// The accepted range for dslVersion is MinDslVersion to CurrentDslVersion.
    /// </summary>
    public const int CurrentDslVersion = 3;
    public const int MinDslVersion = 1;

    public string title;
    public string locomotion;       // bipede | quadrupede | radial | statique
    public string bodyPlan;
    /// <summary>
    /// Each value is a 0..1 class, not a length in units.
    /// </summary>
    public float heightClass;       // [0..1]

    public ScriptPalette palette;

    /// <summary>Nom de préréglage de texture de détail, ou "".</summary>
    public string skinDetail;
    /// <summary>Intensité du motif [0..1].</summary>
    public float skinDetailStrength;

    public ScriptPart[] parts;
    public ScriptLimb[] limbs;
    public ScriptFace face;
    public ScriptPattern[] patterns;
    public ScriptMotion motion;
}

[Serializable]
public class ScriptPalette
{
    public float hueBase;     // [0..1]
    public float hueAccent;   // [0..1]
    /// <summary>
    /// Integer flags, not bool, across the DSL: 1 means on and 0 means off.
    /// </summary>
    public int lockHues;      // 0|1
}

/// <summary>
/// Une partie symbolique : primitive (ellipsoïde, tonneau, sphère, capsule,
/// cylindre, bande) entre pos et end.
/// </summary>
[Serializable]
public class ScriptPart
{
    public string role;
    /// <summary>
    /// An empty string means the part is rooted directly rather than attached to a parent role.
    /// </summary>
    public string parentRole;   // "" = enracinée directement
    public string prim;         // ellipsoide | tonneau | sphere | capsule | cylindre | bande
    /// <summary>
    /// Positions are float arrays; JsonUtility leaves them null when the key is absent.
    /// </summary>
    public float[] pos;         // point de départ
    public float[] end;         // point d'arrivée
    /// <summary>
    /// ra and rb are half-sizes at pos and end, so a part can taper along its length.
    /// </summary>
    public float ra;            // demi-taille au départ
    public float rb;            // demi-taille à l'arrivée
    public string colorRole;
    public float blendCapMul;
    public int mirrorX;         // 1 = émettre la forme en miroir autour de x=0
    public int surfaceAttach;   // 1 = ancrer à la surface
    public float[] dir;         // direction de la partie
    public float lenRel;        // longueur relative
    public float radRel;        // rayon relatif
    public int segments;
    public float wobble;
    /// <summary>
    /// How many times the part is repeated; arrayMode, arraySpread and arrayTaper shape the repeat.
    /// </summary>
    public int count;           // répétition
    public string arrayMode;

    public string template;

    public float arraySpread;

    public float arrayTaper;
}

/// <summary>
/// Appendage (bras, jambe, patte…). <c>kind</c> porte le sens.
/// </summary>
[Serializable]
public class ScriptLimb
{
    public string kind;
    public float[] anchor;       // insertion sur le torse
    public float length;
    public float thickness;
    /// <summary>
    /// With 1, a single entry yields a left and a right limb.
    /// </summary>
    public int mirrorX;          // 1 = l'appendage est posé à gauche ET à droite
    public int holdsWeapon;      // 1 = tient l'arme
    public string colorRole;
}

/// <summary>
/// Visage — tous les champs optionnels.
/// </summary>
[Serializable]
public class ScriptFace
{
    public float[] anchor;
    public int eyeCount;
    public float eyeSize;
    public float eyeSpacing;
    public string browStyle;
    public string pupilStyle;
    public string mouth;
    public string eyeStyle;
    /// <summary>
    /// With 1, any cheek or blush is removed.
    /// </summary>
    public int noBlush;    // 1 = supprimer toute joue/blush
}

[Serializable]
public class ScriptPattern
{
    public string kind;
    public string colorRole;
    /// <summary>
    /// Must be above zero.
    /// </summary>
    public float scale;     // >0
    public float strength;  // [0..1]
}

[Serializable]
public class ScriptMotion
{
    public float weight;    // [0..1]
    public float energy;    // [0..1]
    public float gaitCadence;
    public float gaitBounce;
    public float gaitSway;
    public string windupStyle;
    public string dashStyle;
    public string deathStyle;
    public ScriptTic[] tics;
}

[Serializable]
public class ScriptTic
{
    public string kind;
    /// <summary>
    /// Time between tic occurrences.
    /// </summary>
    public float period;
    public float strength;  // [0..1]
}
