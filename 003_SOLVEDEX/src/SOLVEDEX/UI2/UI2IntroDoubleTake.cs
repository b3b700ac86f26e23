/*
 * Describes the intro animation as data and samples it at any time. Choregraphie lists timed
 * segments, each moving one Piste from De to Vers either with a DOTween ease or with a spring.
 * Echantillonner turns a time in seconds into a Pose by evaluating each track through Valeur and
 * Progression. A spring segment has no fixed end: Fin derives one from ReposDuRessort, the time at
 * which the spring's decay bound falls below ResteDuReposPx of its travel. DureeJusquAuRepos, the
 * latest Fin of all segments, is computed once at type initialization and marks when playback can
 * snap to PoseFinale.
 */
using DG.Tweening;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2IntroDoubleTake
    {
        public const string Tag = "UI2_INTRO_DOUBLE_TAKE";

        public const float EchelleDeLaReference = 1.2f;

        public const float RayonExterieur = 159.35f;
        public const float RayonInterieur = 111.3f;
        public const float CentreDesArcsX = 26.73f;
        public const float CentreDesArcsY = 20.52f;
        public const float DemiFente = 15.49f;
        public const float RayonDeLaPupille = 49.37f;
        public const float CentreDuSymboleY = 89.44f;

        public const float LigneDeBaseDuNom = -140.40f;
        public const float CapitaleDuNom = 61.20f;
        public const float InterlettrageDuNom = -1.75f;

        public const float LigneDeBaseDeStudio = -198.00f;
        public const float CapitaleDeStudio = 31.20f;
        public const float InterlettrageDeStudio = 71.25f;

        public const float CapitaleMontserrat = 0.700f;

        public const string TexteDouble = "DOUBLE";
        public const string TexteTake = "TAKE";
        public const string TexteStudio = "STUDIO";
        public const string TexteDuNom = "DOUBLE TAKE";

        /// <summary>
        /// Half the chord that a horizontal line at DemiFente + CentreDesArcsY from the centre cuts
        /// from a circle of radius RayonExterieur: sqrt(159.35² − 36.01²) ≈ 155.23 with the values
        /// here.
        /// </summary>
        public static float DemiLargeurDeLArc
        {
            get
            {
                float demiFenteReelle = DemiFente + CentreDesArcsY;
                return Mathf.Sqrt(RayonExterieur * RayonExterieur - demiFenteReelle * demiFenteReelle);
            }
        }

        /// <summary>
        /// RayonExterieur minus CentreDesArcsY, 138.83 here. Both eyelid springs use it as their
        /// pixels-per-unit, so their settle tolerance is measured against this distance.
        /// </summary>
        public static float SommetDeLArc
        {
            get { return RayonExterieur - CentreDesArcsY; }
        }

        /// <summary>
        /// Divides the cap height by the CapitaleMontserrat ratio: 61.2 / 0.7 ≈ 87.43.
        /// CorpsDeStudio below does the same: 31.2 / 0.7 ≈ 44.57.
        /// </summary>
        public static float CorpsDuNom
        {
            get { return CapitaleDuNom / CapitaleMontserrat; }
        }

        public static float CorpsDeStudio
        {
            get { return CapitaleDeStudio / CapitaleMontserrat; }
        }

        public enum Piste
        {
            PaupieresAlpha,
            PaupieresLargeur,
            PaupiereHauteOuverture,
            PaupiereBasseOuverture,
            Pupille,
            Prise,
            DoubleMontee,
            DoubleAlpha,
            TakeMontee,
            TakeAlpha,
            StudioInterlettrage,
            StudioAlpha
        }

        /// <summary>
        /// Sampled state of every animated property. Most fields are fractions where 1 is rest, the
        /// Montee fields are offsets where 0 is rest, and StudioInterlettrage is an absolute
        /// spacing. PupilleAlpha has no track of its own and is derived in Echantillonner.
        /// </summary>
        public struct Pose
        {
            public float PaupieresAlpha;
            public float PaupieresLargeur;
            public float PaupiereHauteOuverture;
            public float PaupiereBasseOuverture;
            public float PupilleEchelle;
            public float PupilleAlpha;
            public float Prise;
            public float DoubleMontee;
            public float DoubleAlpha;
            public float TakeMontee;
            public float TakeAlpha;
            public float StudioInterlettrage;
            public float StudioAlpha;
        }

        /// <summary>
        /// Distance in pixels that a spring may still be from its target when its segment counts as
        /// finished; see ToleranceDuRepos.
        /// </summary>
        public const float ResteDuReposPx = 0.25f;

        public const float FenteFermee = 0.06f;
        public const float LargeurDeLaFente = 0.60f;
        public const float Anticipation = -0.12f;
        public const float MonteeDuNom = -0.40f;
        public const float InterlettrageDeDepartDeStudio = 115f;
        public const float FonduDeLaPupilleReduit = 0.2f;

        public static readonly float[] AttaquesDuJingle = new float[]
        {
            0.045f, 0.165f, 0.355f, 0.630f, 0.865f
        };

        /// <summary>
        /// One timed change of a track. Curve segments use Duree and Courbe. Spring segments use
        /// Duree, Rebond and PixelsParUnite, and their Courbe is Ease.Unset.
        /// </summary>
        public struct Segment
        {
            public Piste Piste;
            public float Depart;
            public bool EstUnRessort;
            public float Duree;
            public float Rebond;
            public Ease Courbe;
            public float De;
            public float Vers;
            public float PixelsParUnite;
            /// <summary>
            /// Absolute end time. For a curve it is Depart + Duree; for a spring the settle time
            /// replaces Duree. The pupil spring (Depart 0.19, Duree 0.32, Rebond 0.35, 49.37 px of
            /// travel) ends near 0.19 + 0.436 = 0.626, not at 0.51.
            /// </summary>
            public float Fin
            {
                get
                {
                    return Depart + (EstUnRessort ? ReposDuRessort(Duree, Rebond, ToleranceDuRepos(this)) : Duree);
                }
            }
        }

        /// <summary>
        /// Segments of one track must be listed in increasing Depart order, because Valeur lets
        /// each started segment overwrite the previous one in array order. Prise shows the pattern:
        /// a short curve to Anticipation, then a spring starting from that same value so the
        /// handover has no jump. The last Vers on each track must match PoseFinale, since playback
        /// snaps to that pose at the end.
        /// </summary>
        public static readonly Segment[] Choregraphie = new Segment[]
        {
            Courbe(Piste.PaupieresAlpha, 0.06f, 0.10f, Ease.OutCubic, 0f, 1f),

            Courbe(Piste.PaupieresLargeur, 0.06f, 0.32f, Ease.OutQuart, LargeurDeLaFente, 1f),

            Ressort(Piste.PaupiereHauteOuverture, 0.10f, 0.42f, 0.25f, FenteFermee, 1f, SommetDeLArc),
            Ressort(Piste.PaupiereBasseOuverture, 0.12f, 0.42f, 0.25f, FenteFermee, 1f, SommetDeLArc),

            Ressort(Piste.Pupille, 0.19f, 0.32f, 0.35f, 0f, 1f, RayonDeLaPupille),

            Courbe(Piste.Prise, 0.44f, 0.05f, Ease.InOutSine, 0f, Anticipation),
            Ressort(Piste.Prise, 0.49f, 0.28f, 0.35f, Anticipation, 1f, CentreDesArcsX),

            Courbe(Piste.DoubleMontee, 0.57f, 0.50f, Ease.OutQuart, MonteeDuNom, 0f),
            Courbe(Piste.DoubleAlpha, 0.57f, 0.22f, Ease.OutCubic, 0f, 1f),

            Courbe(Piste.TakeMontee, 0.64f, 0.50f, Ease.OutQuart, MonteeDuNom, 0f),
            Courbe(Piste.TakeAlpha, 0.64f, 0.22f, Ease.OutCubic, 0f, 1f),

            Courbe(Piste.StudioInterlettrage, 0.71f, 0.50f, Ease.OutQuart, InterlettrageDeDepartDeStudio, InterlettrageDeStudio),
            Courbe(Piste.StudioAlpha, 0.71f, 0.25f, Ease.OutCubic, 0f, 1f),
        };

        /// <summary>
        /// Must stay declared after Choregraphie: static field initializers run in textual order,
        /// and CalculerLeRepos would otherwise read a null array. With the segments above, the
        /// maximum is the StudioInterlettrage curve at 0.71 + 0.50 = 1.21; the springs all settle
        /// earlier, for example the Prise spring near 0.49 + 0.347.
        /// </summary>
        public static readonly float DureeJusquAuRepos = CalculerLeRepos();

        private static float CalculerLeRepos()
        {
            float repos = 0f;
            for (int indice = 0; indice < Choregraphie.Length; indice++)
            {
                repos = Mathf.Max(repos, Choregraphie[indice].Fin);
            }
            return repos;
        }

        private static Segment Courbe(Piste piste, float depart, float duree, Ease courbe, float de, float vers)
        {
            return new Segment
            {
                Piste = piste,
                Depart = depart,
                EstUnRessort = false,
                Duree = duree,
                Rebond = 0f,
                Courbe = courbe,
                De = de,
                Vers = vers,
                PixelsParUnite = 0f
            };
        }

        private static Segment Ressort(Piste piste, float depart, float duree, float rebond,
            float de, float vers, float pixelsParUnite)
        {
            return new Segment
            {
                Piste = piste,
                Depart = depart,
                EstUnRessort = true,
                Duree = duree,
                Rebond = rebond,
                Courbe = Ease.Unset,
                De = de,
                Vers = vers,
                PixelsParUnite = pixelsParUnite
            };
        }

        /// <summary>
        /// Latest Fin among the track's segments, or 0 when the track has none.
        /// </summary>
        public static float FinDe(Piste piste)
        {
            float fin = 0f;
            for (int indice = 0; indice < Choregraphie.Length; indice++)
            {
                if (Choregraphie[indice].Piste == piste)
                {
                    fin = Mathf.Max(fin, Choregraphie[indice].Fin);
                }
            }
            return fin;
        }

        /// <summary>
        /// The time when both words have finished fading in: max(0.57 + 0.22, 0.64 + 0.22) = 0.86
        /// with the current segments.
        /// </summary>
        public static float NomLisibleA
        {
            get { return Mathf.Max(FinDe(Piste.DoubleAlpha), FinDe(Piste.TakeAlpha)); }
        }

        /// <summary>
        /// Earliest Depart on the track, or float.MaxValue when it has no segment, so a caller
        /// comparing t against it treats the track as never started.
        /// </summary>
        public static float DepartDe(Piste piste)
        {
            float depart = float.MaxValue;
            for (int indice = 0; indice < Choregraphie.Length; indice++)
            {
                if (Choregraphie[indice].Piste == piste)
                {
                    depart = Mathf.Min(depart, Choregraphie[indice].Depart);
                }
            }
            return depart;
        }

        /// <summary>
        /// Returns zero before the start or for a non-positive duration; otherwise passes 1 / duree
        /// and 1 − rebond to UI2Motion.Ressort.
        /// </summary>
        public static float ProgressionDuRessort(float t, float duree, float rebond)
        {
            if (t <= 0f || duree <= 0f)
            {
                return 0f;
            }
            return UI2Motion.Ressort(t, 1f / duree, 1f - rebond);
        }

        /// <summary>
        /// Solves exp(−ζωt) / sqrt(1 − ζ²) = tolerance for t, with ζ = 1 − rebond clamped to [0.05,
        /// 0.99] and ω = 2π / duree. For the lower eyelid (duree 0.42, rebond 0.25, tolerance ≈
        /// 0.00192): ζ = 0.75 and ω ≈ 14.96, so t ≈ 6.67 / 11.22 ≈ 0.595. The clamps keep the root
        /// real and the log and division finite for rebond 0 or 1, zero duration or zero tolerance.
        /// </summary>
        public static float ReposDuRessort(float duree, float rebond, float tolerance)
        {
            float facteur = Mathf.Clamp(1f - rebond, 0.05f, 0.99f);
            float pulsation = Mathf.PI * 2f / Mathf.Max(duree, 0.0001f);
            float seuilReduit = Mathf.Max(tolerance, 1e-6f);
            float amplitudeReduite = Mathf.Sqrt(1f - facteur * facteur);
            return -Mathf.Log(seuilReduit * amplitudeReduite) / (facteur * pulsation);
        }

        /// <summary>
        /// Peak overshoot fraction exp(−ζπ / sqrt(1 − ζ²)) with the same clamped ζ. Rebond 0.25
        /// gives ζ = 0.75, about 0.028 past the target.
        /// </summary>
        public static float DepassementDuRessort(float rebond)
        {
            float facteur = Mathf.Clamp(1f - rebond, 0.05f, 0.99f);
            return Mathf.Exp(-facteur * Mathf.PI / Mathf.Sqrt(1f - facteur * facteur));
        }

        /// <summary>
        /// Converts ResteDuReposPx into a fraction of the segment's travel. The Prise spring moves
        /// |1 − (−0.12)| × 26.73 ≈ 29.94 px, so its tolerance is 0.25 / 29.94 ≈ 0.0084. The 0.001
        /// floors keep a zero-length move or a zero pixel scale from dividing by zero.
        /// </summary>
        private static float ToleranceDuRepos(Segment s)
        {
            float deportEnPixels = Mathf.Abs(s.Vers - s.De) * Mathf.Max(s.PixelsParUnite, 0.001f);
            return ResteDuReposPx / Mathf.Max(deportEnPixels, 0.001f);
        }

        /// <summary>
        /// Normalized 0..1 progress, given the time since the segment's own Depart. A spring
        /// returns exactly 1 once past its settle time, cutting off its last sub-tolerance wobble
        /// so the value lands on Vers. A curve returns 1 at or after Duree and treats a zero
        /// duration as done.
        /// </summary>
        public static float Progression(Segment s, float ecoule)
        {
            if (ecoule <= 0f)
            {
                return 0f;
            }
            if (s.EstUnRessort)
            {
                if (ecoule >= s.Fin - s.Depart)
                {
                    return 1f;
                }
                return ProgressionDuRessort(ecoule, s.Duree, s.Rebond);
            }
            if (s.Duree <= 0f || ecoule >= s.Duree)
            {
                return 1f;
            }
            return DOVirtual.EasedValue(0f, 1f, ecoule / s.Duree, s.Courbe);
        }

        /// <summary>
        /// Value of a track at absolute time t. Before the track's first segment starts, the value
        /// is that segment's De; after that, each started segment overwrites the result. For Prise
        /// at t = 0.46 only the anticipation curve has started (0.02 / 0.05 of its ease toward
        /// −0.12); from 0.49 the spring takes over. Returns 0 for a track with no segments.
        /// </summary>
        public static float Valeur(Piste piste, float t)
        {
            float valeur = 0f;
            bool initialisee = false;
            for (int indice = 0; indice < Choregraphie.Length; indice++)
            {
                Segment s = Choregraphie[indice];
                if (s.Piste != piste)
                {
                    continue;
                }
                if (!initialisee)
                {
                    valeur = s.De;
                    initialisee = true;
                }
                if (t >= s.Depart)
                {
                    valeur = s.De + (s.Vers - s.De) * Progression(s, t - s.Depart);
                }
            }
            return valeur;
        }

        /// <summary>
        /// Vers of the segment with the greatest Depart; when two share a Depart, the later array
        /// entry wins because of &gt;=. Returns 0 for a track with no segments.
        /// </summary>
        public static float ValeurFinale(Piste piste)
        {
            float valeur = 0f;
            float departLePlusTardif = float.MinValue;
            for (int indice = 0; indice < Choregraphie.Length; indice++)
            {
                if (Choregraphie[indice].Piste == piste && Choregraphie[indice].Depart >= departLePlusTardif)
                {
                    departLePlusTardif = Choregraphie[indice].Depart;
                    valeur = Choregraphie[indice].Vers;
                }
            }
            return valeur;
        }

        /// <summary>
        /// Desactive, or a NaN time, returns the rest pose directly. Reduit keeps only the fades:
        /// geometry sits at rest, and instead of springing the pupil fades in over
        /// FonduDeLaPupilleReduit from the pupil track's start. At t = 0.29 that fade is halfway,
        /// and OutCubic(0.5) = 0.875. Any other regime evaluates every track.
        /// </summary>
        public static Pose Echantillonner(float t, UI2Motion.Regime regime)
        {
            if (regime == UI2Motion.Regime.Desactive || float.IsNaN(t))
            {
                return PoseFinale();
            }

            Pose pose = new Pose
            {
                PaupieresAlpha = Valeur(Piste.PaupieresAlpha, t),
                DoubleAlpha = Valeur(Piste.DoubleAlpha, t),
                TakeAlpha = Valeur(Piste.TakeAlpha, t),
                StudioAlpha = Valeur(Piste.StudioAlpha, t)
            };

            if (regime == UI2Motion.Regime.Reduit)
            {
                pose.PaupieresLargeur = 1f;
                pose.PaupiereHauteOuverture = 1f;
                pose.PaupiereBasseOuverture = 1f;
                pose.PupilleEchelle = 1f;
                float departPupille = DepartDe(Piste.Pupille);
                pose.PupilleAlpha = t <= departPupille
                    ? 0f
                    : DOVirtual.EasedValue(0f, 1f, Mathf.Clamp01((t - departPupille) / FonduDeLaPupilleReduit), Ease.OutCubic);
                pose.Prise = 1f;
                pose.DoubleMontee = 0f;
                pose.TakeMontee = 0f;
                pose.StudioInterlettrage = InterlettrageDeStudio;
                return pose;
            }

            pose.PaupieresLargeur = Valeur(Piste.PaupieresLargeur, t);
            pose.PaupiereHauteOuverture = Valeur(Piste.PaupiereHauteOuverture, t);
            pose.PaupiereBasseOuverture = Valeur(Piste.PaupiereBasseOuverture, t);
            // Floored at 0 so a value below zero never flips the pupil. Alpha is 1 exactly while
            // the floored scale is positive.
            pose.PupilleEchelle = Mathf.Max(0f, Valeur(Piste.Pupille, t));
            pose.PupilleAlpha = pose.PupilleEchelle > 0f ? 1f : 0f;
            pose.Prise = Valeur(Piste.Prise, t);
            pose.DoubleMontee = Valeur(Piste.DoubleMontee, t);
            pose.TakeMontee = Valeur(Piste.TakeMontee, t);
            pose.StudioInterlettrage = Valeur(Piste.StudioInterlettrage, t);
            return pose;
        }

        /// <summary>
        /// Rest values of every property. Each equals the last Vers of its track in Choregraphie,
        /// so the snap at DureeJusquAuRepos does not jump.
        /// </summary>
        public static Pose PoseFinale()
        {
            return new Pose
            {
                PaupieresAlpha = 1f,
                PaupieresLargeur = 1f,
                PaupiereHauteOuverture = 1f,
                PaupiereBasseOuverture = 1f,
                PupilleEchelle = 1f,
                PupilleAlpha = 1f,
                Prise = 1f,
                DoubleMontee = 0f,
                DoubleAlpha = 1f,
                TakeMontee = 0f,
                TakeAlpha = 1f,
                StudioInterlettrage = InterlettrageDeStudio,
                StudioAlpha = 1f
            };
        }

        /// <summary>
        /// Horizontal offset of the upper eyelid derived from Prise: 1 gives 0, 0 gives
        /// CentreDesArcsX (26.73), and the anticipation value −0.12 gives 26.73 × 1.12 ≈ 29.94.
        /// </summary>
        public static float TranslationDeLaPaupiereHaute(float prise)
        {
            return CentreDesArcsX * (1f - prise);
        }
    }
}
