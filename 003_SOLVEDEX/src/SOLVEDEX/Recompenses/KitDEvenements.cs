/*
 * Describes the fixed set of VFX events as a byte enum and maps each one to a child-object name in
 * a kit and to a PieceVfx slot. Predicates sort the events into groups: explosions, held effects,
 * effects scaled to the shield bubble, effects that may replace the base, and effects that play
 * despite silence. Size limits and a name test find the departure flash by walking up a transform
 * chain. Every event has a PieceVfx member with the same name and a value 8 higher, so
 * ExplosionNormale is event 0 and piece 8, and BouclierPerdu is event 11 and piece 19.
 */
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    /// <summary>Le vocabulaire d’événements du modèle du jeu (VfxPoolManager), comme données.</summary>
    public enum EvenementVfx : byte
    {
        ExplosionNormale,
        ExplosionFeu,
        ExplosionGlace,
        TeleportDepart,
        TeleportArrivee,
        LeurreNaissance,
        LeurreMort,
        Mort,
        Rattrapage,
        Telekinesie,
        Bouclier,
        /// <summary>La bulle quitte le corps du porteur.</summary>
        BouclierPerdu
    }

    /// <summary>
    /// La pièce prefab reprise du jeu pour chaque événement, après les pièces du cosmétique. Each
    /// event has a same-named PieceVfx entry whose value is higher by 8.
    /// </summary>
    public enum PieceVfx
    {
        Aura = 0,
        TraineeDeDash = 1,
        Apparition = 2,
        Victoire = 3,
        TraineeDuFrisbee = 4,
        EtincelleDuFrisbee = 5,
        EclatDuFrisbee = 6,
        MatiereDuFrisbee = 7,
        ExplosionNormale = 8,
        ExplosionFeu = 9,
        ExplosionGlace = 10,
        TeleportDepart = 11,
        TeleportArrivee = 12,
        LeurreNaissance = 13,
        LeurreMort = 14,
        Mort = 15,
        Rattrapage = 16,
        Telekinesie = 17,
        Bouclier = 18,
        BouclierPerdu = 19,
    }

    /// <summary>Les enfants d’un prefab porté par un Actor et leurs noms dans le kit.</summary>
    public static class KitDEvenements
    {
        /// <summary>
        /// This is 11 + 1 = 12 and counts every event only while the values stay contiguous from 0
        /// and BouclierPerdu stays last; an event added after it would be left out.
        /// </summary>
        public const int Nombre = (int)EvenementVfx.BouclierPerdu + 1;

        /// <summary>
        /// These are the names NomDeLEnfant returns. The normal explosion's child is "Explosion",
        /// not its enum name; each other child shares its event's name.
        /// </summary>
        public const string EnfantExplosion = "Explosion";
        public const string EnfantExplosionFeu = "ExplosionFeu";
        public const string EnfantExplosionGlace = "ExplosionGlace";
        public const string EnfantTeleportDepart = "TeleportDepart";
        public const string EnfantTeleportArrivee = "TeleportArrivee";
        public const string EnfantLeurreNaissance = "LeurreNaissance";
        public const string EnfantLeurreMort = "LeurreMort";
        public const string EnfantMort = "Mort";
        public const string EnfantRattrapage = "Rattrapage";
        public const string EnfantTelekinesie = "Telekinesie";
        public const string EnfantBouclier = "Bouclier";
        public const string EnfantBouclierPerdu = "BouclierPerdu";

        /// <summary>Le rayon de la bulle du bouclier, en unités de la racine.</summary>
        public const float RayonDeLaBulleEnUnitesDeRacine = 1.5f;

        public const float EmpriseMaxDuBouclier = 1.15f;

        public const string MarqueEclair = "Eclair";

        /// <summary>Sous ce facteur l’explosion retombe au socle.</summary>
        public const float EchelleMinDUneExplosion = 0.25f;

        /// <summary>L’enfant qu’on reconnaît à son nom.</summary>
        public const string MarqueEclairDeDepart = "EclairDeDepart";

        public const float EmpriseMaxDeLEclairDeDepart = 0.3f;
        public const float VieMaxDeLEclairDeDepart = 0.1f;
        public const int ParticulesMaxDeLEclairDeDepart = 3;

        /// <summary>
        /// The test is a case-insensitive substring, so "root_eclairdedepart_01" matches. Null or
        /// empty never matches.
        /// </summary>
        public static bool EstUnEclairDeDepart(string nom)
            => !string.IsNullOrEmpty(nom) && nom.IndexOf(MarqueEclairDeDepart, System.StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Vrai si t ou l’un de ses parents, jusqu’à la racine exclue, est un éclair de départ.</summary>
        public static bool EstDansLEclairDeDepart(Transform t, Transform racine)
        {
            // Testing starts at t itself and stops before racine, so racine's own name is never
            // checked. If racine is not an ancestor, the walk goes up to the top of the hierarchy;
            // a null t gives false.
            while (t != null && t != racine)
            {
                if (EstUnEclairDeDepart(t.name)) return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Gives null for any value outside the declared events, such as a cast byte of 12 or more.
        /// </summary>
        public static string NomDeLEnfant(EvenementVfx e)
        {
            switch (e)
            {
                case EvenementVfx.ExplosionNormale: return EnfantExplosion;
                case EvenementVfx.ExplosionFeu: return EnfantExplosionFeu;
                case EvenementVfx.ExplosionGlace: return EnfantExplosionGlace;
                case EvenementVfx.TeleportDepart: return EnfantTeleportDepart;
                case EvenementVfx.TeleportArrivee: return EnfantTeleportArrivee;
                case EvenementVfx.LeurreNaissance: return EnfantLeurreNaissance;
                case EvenementVfx.LeurreMort: return EnfantLeurreMort;
                case EvenementVfx.Mort: return EnfantMort;
                case EvenementVfx.Rattrapage: return EnfantRattrapage;
                case EvenementVfx.Telekinesie: return EnfantTelekinesie;
                case EvenementVfx.Bouclier: return EnfantBouclier;
                case EvenementVfx.BouclierPerdu: return EnfantBouclierPerdu;
                default: return null;
            }
        }

        /// <summary>
        /// Telekinesie is reached only through the default case, so any out-of-range value also
        /// maps to the Telekinesie piece.
        /// </summary>
        public static PieceVfx Piece(EvenementVfx e)
        {
            switch (e)
            {
                case EvenementVfx.ExplosionNormale: return PieceVfx.ExplosionNormale;
                case EvenementVfx.ExplosionFeu: return PieceVfx.ExplosionFeu;
                case EvenementVfx.ExplosionGlace: return PieceVfx.ExplosionGlace;
                case EvenementVfx.TeleportDepart: return PieceVfx.TeleportDepart;
                case EvenementVfx.TeleportArrivee: return PieceVfx.TeleportArrivee;
                case EvenementVfx.LeurreNaissance: return PieceVfx.LeurreNaissance;
                case EvenementVfx.LeurreMort: return PieceVfx.LeurreMort;
                case EvenementVfx.Mort: return PieceVfx.Mort;
                case EvenementVfx.Rattrapage: return PieceVfx.Rattrapage;
                case EvenementVfx.Bouclier: return PieceVfx.Bouclier;
                case EvenementVfx.BouclierPerdu: return PieceVfx.BouclierPerdu;
                default: return PieceVfx.Telekinesie;
            }
        }

        public static bool EstUneExplosion(EvenementVfx e)
            => e == EvenementVfx.ExplosionNormale || e == EvenementVfx.ExplosionFeu || e == EvenementVfx.ExplosionGlace;

        /// <summary>
        /// Bouclier is both held and scaled to the bubble; BouclierPerdu is scaled to the bubble
        /// but not held.
        /// </summary>
        public static bool EstTenue(EvenementVfx e)
            => e == EvenementVfx.Telekinesie || e == EvenementVfx.Bouclier;

        public static bool EstNormaliseeALaBulle(EvenementVfx e)
            => e == EvenementVfx.Bouclier || e == EvenementVfx.BouclierPerdu;

        /// <summary>
        /// Explosions, Mort, Telekinesie and Bouclier are excluded here; every other event may
        /// replace the base.
        /// </summary>
        public static bool PeutRemplacerLaBase(EvenementVfx e)
            => e == EvenementVfx.TeleportDepart || e == EvenementVfx.TeleportArrivee
               || e == EvenementVfx.LeurreNaissance || e == EvenementVfx.LeurreMort
               || e == EvenementVfx.Rattrapage || e == EvenementVfx.BouclierPerdu;

        /// <summary>La mort et la fin du leurre se jouent malgré le silence.</summary>
        public static bool JoueMalgreLeSilence(EvenementVfx e)
            => e == EvenementVfx.Mort || e == EvenementVfx.LeurreMort;
    }
}
