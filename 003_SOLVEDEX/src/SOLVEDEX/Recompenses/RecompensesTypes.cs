/*
 * Declares the names and settings used by reward cosmetics: string keys for effect anchors, pose
 * channels and quantities, emote shapes and filters, effect quality levels, palette roles and a
 * cap on effect cost. ImpulsionDePose is serialisable, so Unity stores its three floats in the
 * assets that use it.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    /// <summary>
    /// These are const strings, so each use is compiled into the caller as a literal; a changed
    /// value reaches other assemblies only when they are rebuilt.
    /// </summary>
    public static class AncresVfx
    {
        public const string Sol = "sol";
        public const string Dos = "dos";
        public const string Cou = "cou";
        public const string Tete = "tete";
    }

    public enum CanalDePose
    {
        Bassin = 0,
        Colonne = 1,
        Poitrine = 2,
        Cou = 3,
        Tete = 4,
        /// <summary>
        /// The arm channels jump to 10, leaving 5 to 9 unnamed, so these values are not a dense
        /// index from zero.
        /// </summary>
        BrasLibre = 10,
        BrasArme = 11,
        TousLesBras = 12,
    }

    public enum ConditionDePiste
    {
        Toujours = 0,
        SansBras = 1,
    }

    public enum FiltreDesEmotes
    {
        Tous = 0,
        Allies = 1,
        Aucun = 2,
    }

    public enum FormeDEmote
    {
        Texte = 0,
        Image = 1,
        Animation = 2,
    }

    public enum GrandeurDePose
    {
        Rotation = 0,
        Position = 1,
        Echelle = 2,
        Main = 3,
    }

    [Serializable]
    public struct ImpulsionDePose
    {
        [Tooltip("L'instant (s) ; 0 = au départ de la pose.")]
        public float temps;
        [Tooltip("La force de l'impulsion (les verbes du jeu : 3 à 6).")]
        public float force;
        [Tooltip("La part transmise (0..1).")]
        public float quantite;
    }

    public enum NiveauVfx
    {
        Bas = 0,
        Moyen = 1,
        Haut = 2,
    }

    /// <summary>
    /// Every field defaults to zero or false, so a default PlafondVfx has actif false and all its
    /// limits at zero.
    /// </summary>
    public struct PlafondVfx
    {
        public bool actif;
        public int qualiteDuShader;
        public int particulesMax;
        public int particulesDeReference;
        public float vieMax;
        public float dureeMax;
        public float echelleMax;
        public float alpha;
        public bool tempsNonScale;
        public bool reduit;
        public bool matiereAPart;
    }

    public enum RoleDePalette
    {
        Principale = 0,
        Secondaire = 1,
        Accent = 2,
    }
}
