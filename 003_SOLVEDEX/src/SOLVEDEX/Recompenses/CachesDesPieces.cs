/*
 * Keeps caches for reward effect prefabs that work only while Actifs is true. They hold an integer
 * rendront per prefab and quality cap, per-prefab flag arrays for each particle system and
 * renderer, and one knockout decision that is valid for a single frame. Lookups also require the
 * cached object to be the same reference as the one being asked about. Oublier empties everything.
 * SimulerPourTests replaces Application.isPlaying and Time.frameCount so tests can drive the
 * caches outside play mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    public static class CachesDesPieces
    {
        /// <summary>
        /// Identifies one cached entry by the prefab instance ID, the three PlafondVfx values and
        /// two flags. Equals compares all six fields, so a hash collision never merges two entries.
        /// </summary>
        private struct CleDeCouches : IEquatable<CleDeCouches>
        {
            public int prefab;
            public int particulesMax;
            public int qualiteDuShader;
            public bool matiereAPart;
            public bool eclairsTus;
            public bool couleursFixes;

            public bool Equals(CleDeCouches o)
            {
                return prefab == o.prefab &&
                       particulesMax == o.particulesMax &&
                       qualiteDuShader == o.qualiteDuShader &&
                       matiereAPart == o.matiereAPart &&
                       eclairsTus == o.eclairsTus &&
                       couleursFixes == o.couleursFixes;
            }

            public override bool Equals(object o)
            {
                return o is CleDeCouches && Equals((CleDeCouches)o);
            }

            public override int GetHashCode()
            {
                // Example: prefab 1, particulesMax 2, qualiteDuShader 3. (1*397)^2 = 399, 399*397
                // = 158403, ^3 = 158400, and *8 = 1267200. Setting couleursFixes then adds 4,
                // giving 1267204. Overflow wraps because the code is unchecked by default.
                return ((((prefab * 397) ^ particulesMax) * 397) ^
                        qualiteDuShader) * 8 +
                       (couleursFixes ? 4 : 0) +
                       (matiereAPart ? 2 : 0) +
                       (eclairsTus ? 1 : 0);
            }
        }

        private struct Couches
        {
            public GameObject prefab;
            public int rendront;
        }

        /// <summary>
        /// A null value means the live value is used.
        /// </summary>
        private static bool? s_actifsSimules;
        private static int? s_imageSimulee;

        private static readonly Dictionary<CleDeCouches, Couches> s_couches =
            new Dictionary<CleDeCouches, Couches>();

        private static readonly Dictionary<int, Marques> s_marques =
            new Dictionary<int, Marques>();

        public sealed class Marques
        {
            public GameObject prefab;
            public bool[] equipe;
            public bool[] eclair;
            public bool[] eclairDeDepartDesSystemes;
            public bool[] eclairDeDepartDesRendus;
        }

        /// <summary>
        /// A single knockout slot. RetenirLeKo overwrites it, and it matches only in the same
        /// frame, for the same victim and killer references.
        /// </summary>
        private static bool s_koRetenu;
        private static int s_koImage;
        private static Actor s_koVictime;
        private static Player s_koTueur;
        private static VfxCosmetiques.PieceDuKo s_koPiece;
        private static bool s_koBaseTue;

        /// <summary>
        /// Outside play mode and without a simulated value, nothing is stored and every lookup
        /// misses.
        /// </summary>
        public static bool Actifs
        {
            get { return s_actifsSimules ?? Application.isPlaying; }
        }

        private static int Image
        {
            get { return s_imageSimulee ?? Time.frameCount; }
        }

        /// <summary>
        /// Passing null restores the live values. The caches are emptied so no entry built under
        /// other conditions survives.
        /// </summary>
        public static void SimulerPourTests(bool? actifs, int? image = null)
        {
            s_actifsSimules = actifs;
            s_imageSimulee = image;
            Oublier();
        }

        public static void Oublier()
        {
            s_couches.Clear();
            s_marques.Clear();
            OublierLeKo();
        }

        private static void OublierLeKo()
        {
            s_koRetenu = false;
            s_koVictime = null;
            s_koTueur = null;
            s_koPiece = VfxCosmetiques.PieceDuKo.Base;
            s_koBaseTue = false;
        }

        internal static bool TrouverLesCouches(
            GameObject prefab,
            PlafondVfx plafond,
            bool eclairsTus,
            bool couleursFixes,
            out int rendront)
        {
            rendront = 0;
            if (!Actifs)
            {
                return false;
            }

            Couches couche;
            // An equal key is not enough: the stored prefab must be the same object passed in.
            if (s_couches.TryGetValue(Cle(prefab, plafond, eclairsTus, couleursFixes), out couche) &&
                ReferenceEquals(couche.prefab, prefab))
            {
                rendront = couche.rendront;
                return true;
            }

            return false;
        }

        internal static void RetenirLesCouches(
            GameObject prefab,
            PlafondVfx plafond,
            bool eclairsTus,
            bool couleursFixes,
            int rendront)
        {
            if (Actifs)
            {
                s_couches[Cle(prefab, plafond, eclairsTus, couleursFixes)] = new Couches
                {
                    prefab = prefab,
                    rendront = rendront,
                };
            }
        }

        private static CleDeCouches Cle(
            GameObject prefab,
            PlafondVfx plafond,
            bool eclairsTus,
            bool couleursFixes)
        {
            return new CleDeCouches
            {
                prefab = prefab.GetInstanceID(),
                particulesMax = plafond.particulesMax,
                qualiteDuShader = plafond.qualiteDuShader,
                matiereAPart = plafond.matiereAPart,
                eclairsTus = eclairsTus,
                couleursFixes = couleursFixes,
            };
        }

        /// <summary>
        /// Builds flags once per prefab and reuses them while the stored prefab is the same
        /// reference. Index i of equipe, eclair and eclairDeDepartDesSystemes matches the i-th
        /// element of GetComponentsInChildren&lt;ParticleSystem&gt;(true). eclairDeDepartDesRendus
        /// follows the Renderer array in the same way.
        /// </summary>
        public static Marques MarquesDe(GameObject prefab)
        {
            if (prefab == null || !Actifs)
            {
                return null;
            }

            Marques marques;
            int instance = prefab.GetInstanceID();
            if (s_marques.TryGetValue(instance, out marques) && ReferenceEquals(marques.prefab, prefab))
            {
                return marques;
            }

            // true includes inactive children, so the arrays also cover objects that start
            // disabled.
            ParticleSystem[] systemes = prefab.GetComponentsInChildren<ParticleSystem>(true);
            Renderer[] rendus = prefab.GetComponentsInChildren<Renderer>(true);
            marques = new Marques
            {
                prefab = prefab,
                equipe = new bool[systemes.Length],
                eclair = new bool[systemes.Length],
                eclairDeDepartDesSystemes = new bool[systemes.Length],
                eclairDeDepartDesRendus = new bool[rendus.Length],
            };
            for (int i = 0; i < systemes.Length; i++)
            {
                marques.equipe[i] = PaletteDesEffets.EstDEquipe(systemes[i].gameObject.name);
                marques.eclair[i] = MonteurDeVfx.EstUnEclair(systemes[i].gameObject.name);
                marques.eclairDeDepartDesSystemes[i] =
                    KitDEvenements.EstDansLEclairDeDepart(
                        systemes[i].transform, prefab.transform);
            }

            for (int i = 0; i < rendus.Length; i++)
            {
                marques.eclairDeDepartDesRendus[i] =
                    KitDEvenements.EstDansLEclairDeDepart(
                        rendus[i].transform, prefab.transform);
            }

            s_marques[instance] = marques;
            return marques;
        }

        internal static bool TrouverLeKo(
            Actor victime,
            Player tueur,
            out VfxCosmetiques.PieceDuKo piece,
            out bool baseTue)
        {
            piece = VfxCosmetiques.PieceDuKo.Base;
            baseTue = false;
            // Any mismatch of activity, stored flag, frame, victim or killer returns false and
            // leaves piece as Base and baseTue as false. s_koImage is not reset by OublierLeKo,
            // and s_koRetenu false is what blocks a match.
            if (!Actifs || !s_koRetenu || s_koImage != Image ||
                !ReferenceEquals(s_koVictime, victime) || !ReferenceEquals(s_koTueur, tueur))
            {
                return false;
            }

            piece = s_koPiece;
            baseTue = s_koBaseTue;
            return true;
        }

        internal static void RetenirLeKo(
            Actor victime,
            Player tueur,
            VfxCosmetiques.PieceDuKo piece,
            bool baseTue)
        {
            if (!Actifs)
            {
                return;
            }

            s_koRetenu = true;
            // Records the current frame, so the decision is found again only until the frame count
            // changes.
            s_koImage = Image;
            s_koVictime = victime;
            s_koTueur = tueur;
            s_koPiece = piece;
            s_koBaseTue = baseTue;
        }
    }
}
