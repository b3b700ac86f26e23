/*
 * Holds the fixed measures and colours of several light-theme screens as static fields of nested
 * classes of UI2Clair. These screens are the profile panel and its participant band, the public
 * appearance collection, rarity text, the obtained-item screens and the end-of-match board.
 * Profil9 and Resultats each keep one filled profile for PC and one for the phone, and
 * Resultats.De picks between them by a boolean. Colours come from UI2Clair.Hex or from other
 * UI2Clair fields and are set once during static initialisation. RareteTexte is the only part that
 * computes values: it darkens each rarity colour step by step until text in that colour reaches a
 * contrast target on every background it is drawn over.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static partial class UI2Clair
    {
        // ───────── le panneau et la bande d'un participant ─────────
        public static partial class Profil9
        {
            /// <summary>
            /// Six inks, as many as the rungs each profile's ladder holds: 800 + 5 × 184 = 1720 and
            /// 1110 + 5 × 232 = 2270 land exactly on the end of each rail. An index above 5 throws.
            /// </summary>
            public static readonly Color[] EncreDuPalier =
            {
                UI2Clair.Hex("#34701E", 1f),
                UI2Clair.Hex("#A43A28", 1f),
                UI2Clair.Hex("#12684E", 1f),
                UI2Clair.Hex("#0A6C3E", 1f),
                UI2Clair.Hex("#683AB2", 1f),
                UI2Clair.Hex("#805210", 1f),
            };

            /// <summary>
            /// Drawn at 0.6 alpha, unlike the opaque inks above.
            /// </summary>
            public static readonly Color EmblemeGrise = UI2Clair.Hex("#A7ABC2", 0.6f);
            /// <summary>
            /// Reading Resultats.JaugePiste runs the Resultats static initialiser first if it has
            /// not run yet, so this field receives the same gauge track colour.
            /// </summary>
            public static readonly Color PisteDeJauge = UI2Clair.Resultats.JaugePiste;
            public static readonly Color FormePale = PisteEteinte;

            /// <summary>
            /// CremeDeTaRangee and CremeDeLaCarteAReclamer both copy Passe.PiluleCreme. Color is a
            /// struct, so each field holds its own value, and editing one initialiser leaves the
            /// other on the pill cream.
            /// </summary>
            public static readonly Color CremeDeTaRangee = UI2Clair.Passe.PiluleCreme;
            /// <summary>
            /// JaugeEnCours, OrDesSucces and JaugeTerminee take the shared Info, OrBlason and
            /// Succes colours, so the profile gauges follow the theme's general palette.
            /// </summary>
            public static readonly Color JaugeEnCours = UI2Clair.Info;
            public static readonly Color OrDesSucces = UI2Clair.OrBlason;
            public static readonly Color JaugeTerminee = UI2Clair.Succes;
            public static readonly Color CremeDeLaCarteAReclamer = UI2Clair.Passe.PiluleCreme;

            /// <summary>
            /// PC layout. Every Vector4 rectangle here is a corner pair (x0, y0, x1, y1): the first
            /// success card, from (48, 228) to (906, 352), gives the 858 × 124 noted beside it. Two
            /// such cards plus the 12 gutter fill the grid's 1776 − 48 = 1728 width. Fields not
            /// written here (modesX0, bande, emblemeDeBande, deplieHistorique) keep the struct's
            /// zero default, and teteSucces is zero as well.
            /// </summary>
            public static readonly Profil Pc = new Profil
            {
                // ── commun ──
                zone          = new Vector4(32f, 124f, 1792f, 1048f),
                retour        = new Vector4(32f, 124f, 96f, 188f),
                toucheAvant   = new Vector2(140f, 156f),
                tailleDeTouche = 40f,
                ongletX0      = 172f,
                rangeeY0      = 124f,
                rangeeY1      = 188f,
                ecartOnglets  = 12f,
                toucher       = 64f,
                modesX1       = 1792f,
                modesY0       = 128f,
                modesY1       = 184f,
                ecartModes    = 12f,
                rembourrageMode = 26f,
                emblemeDOnglet = 40f,
                ecartEmblemeDOnglet = 8f,

                // ── SUR MON PROFIL ──
                carte       = new Vector4(32f, 212f, 952f, 460f),
                personnaliser = new Vector4(976f, 404f, 1276f, 460f),
                creature    = new Vector4(1400f, 187f, 1600f, 387f),

                statistiques = new Vector4(32f, 484f, 760f, 1048f),
                ligneClasse  = new Vector4(48f, 956f, 744f, 1032f),

                historique     = new Vector4(784f, 484f, 1792f, 1048f),
                rangeeHistorique = new Vector4(800f, 600f, 1776f, 652f),
                pasHistorique  = 64f,
                rangeesHistorique = 7,

                titreStatistiques  = new Vector2(56f, 520f),
                titreChacunPourSoi = new Vector2(56f, 578f),
                titreEscouades     = new Vector2(56f, 740f),
                titreHistorique    = new Vector2(808f, 520f),

                colonnesStatistiques     = new Vector4(141f, 311f, 481f, 651f),
                largeurColonneStatistique = 170f,
                nombresChacunY    = 638f,
                libellesChacunY   = 682f,
                nombresEscouadesY = 800f,
                libellesEscouadesY = 844f,

                capitalesHistoriqueY = 568f,
                colResultatX  = 824f,
                colModeX      = 984f,
                colCartesX    = 1284f,
                colQuandX1    = 1752f,
                largeurQuand  = 128f,

                // ── PALIERS ──
                heros              = new Vector4(32f, 212f, 1792f, 540f),
                emblemeHeros       = new Vector2(192f, 370f),
                tailleEmblemeHeros = 200f,
                nomDuPalier        = new Vector2(332f, 315f),
                points             = new Vector2(332f, 372f),
                versSuivant        = new Vector2(332f, 448f),
                meilleure          = new Vector2(332f, 492f),
                jaugeHeros         = new Vector4(332f, 397f, 712f, 407f),

                // ── les chemins : l'échelle ──
                premierPalier  = new Vector2(800f, 408f),
                pasEchelle     = 184f,
                tailleEchelle  = 88f,
                disqueCourant  = 96f,
                railEchelle    = new Vector4(800f, 404f, 1720f, 412f),
                nomsEchelleY   = 481f,
                seuilsEchelleY = 514f,
                bulleY0        = 304f,
                bulleY1        = 340f,

                // ── LES MEILLEURS ──
                top          = new Vector4(32f, 564f, 1176f, 1048f),
                enTeteTop    = new Vector4(56f, 564f, 1152f, 626f),
                capitalesTop = new Vector4(48f, 626f, 1160f, 666f),
                fenetreTop   = new Vector4(48f, 666f, 1160f, 936f),
                maLigne      = new Vector4(48f, 968f, 1160f, 1032f),
                pasTop       = 54f,
                retraitRangeeTop = 6f,
                rangeesTop   = 5,
                colRangX     = 80f,
                colJoueurX   = 182f,
                colPalierX   = 612f,
                colPartiesX1 = 965f,
                colPointsX1  = 1136f,
                pointsDeSuite = new Vector2(604f, 947f),

                // ── L'HISTOIRE ──
                saison              = new Vector4(1200f, 564f, 1792f, 1048f),
                carteRecompense     = new Vector4(1216f, 680f, 1776f, 836f),
                titreSaison         = new Vector2(1224f, 601f),
                finDeSaison         = new Vector2(1224f, 647f),
                enSavoirPlus        = new Vector2(1224f, 1015f),
                reglesY             = new Vector4(873f, 915f, 957f, 0f),

                // ── SUCCÈS ──
                panneauSucces = new Vector4(32f, 212f, 1792f, 1048f),
                teteSucces    = Vector4.zero,   // sur le PC il n'y a pas de bandeau d'en-tête
                grille        = new Vector4(48f, 228f, 1776f, 1032f),
                premiereCarteDeSucces = new Vector4(48f, 228f, 906f, 352f),  // 858 × 124
                gouttiereSucces = 12f,
                pasSucces       = 136f,
                reclamerDansLaCarte = new Vector4(618f, 60f, 20f, 108f),
            };

            /// <summary>
            /// Phone layout. Its zone starts at x 141 and ends at 2391, the same values as
            /// Resultats.Telephone's origineX and 2532 − 141. toucheAvant, tailleDeTouche,
            /// disqueCourant and pointsDeSuite are zero here. The first success card ends at 2375 −
            /// 1114.5 = 1260.5, so it is 1102.5 wide, and two cards with the 12 gutter fill the
            /// 2375 − 158 = 2217 grid.
            /// </summary>
            public static readonly Profil Telephone = new Profil
            {
                // ── commun ──
                zone          = new Vector4(141f, 0f, 2391f, 1107f),
                retour        = new Vector4(182f, 40f, 294f, 152f),
                toucheAvant   = Vector2.zero,
                tailleDeTouche = 0f,
                ongletX0      = 322f,
                rangeeY0      = 40f,
                rangeeY1      = 152f,
                ecartOnglets  = 16f,
                toucher       = 144f,
                modesX0       = 0f,
                modesX1       = 2391f,
                modesY0       = 184f,
                modesY1       = 296f,
                ecartModes    = 12f,
                rembourrageMode = 28f,
                bande         = new Vector4(142f, 184f, 1524f, 296f),
                emblemeDeBande  = 72f,
                emblemeDOnglet = 46f,
                ecartEmblemeDOnglet = 10f,

                // ── SUR MON PROFIL ──
                carte           = new Vector4(142f, 184f, 1062f, 432f),
                personnaliser   = new Vector4(1094f, 324f, 1514f, 432f),
                creature        = new Vector4(1880f, 160f, 2080f, 360f),

                statistiques    = new Vector4(142f, 456f, 1180f, 1107f),
                ligneClasse     = new Vector4(164f, 982f, 1158f, 1085f),

                historique       = new Vector4(1204f, 456f, 2391f, 1107f),
                rangeeHistorique = new Vector4(1226f, 614f, 2369f, 690f),
                pasHistorique    = 88f,
                rangeesHistorique = 5,

                titreStatistiques  = new Vector2(166f, 500f),
                titreChacunPourSoi = new Vector2(166f, 584f),
                titreEscouades     = new Vector2(166f, 806f),
                titreHistorique    = new Vector2(1228f, 500f),

                colonnesStatistiques     = new Vector4(297f, 540f, 782f, 1025f),
                largeurColonneStatistique = 230f,
                nombresChacunY    = 667f,
                libellesChacunY   = 728f,
                nombresEscouadesY = 886f,
                libellesEscouadesY = 949f,

                capitalesHistoriqueY = 574f,
                colResultatX   = 1262f,
                colModeX       = 1470f,
                colCartesX     = 1816f,
                colQuandX1     = 2345f,
                largeurQuand   = 170f,
                deplieHistorique = 56f,

                // ── PALIERS ──
                heros              = new Vector4(142f, 320f, 2391f, 652f),
                emblemeHeros       = new Vector2(254f, 472f),
                tailleEmblemeHeros = 160f,
                nomDuPalier        = new Vector2(354f, 420f),
                points             = new Vector2(354f, 470f),
                versSuivant        = new Vector2(354f, 546f),
                meilleure          = new Vector2(354f, 592f),
                jaugeHeros         = new Vector4(354f, 494f, 900f, 504f),

                // ── LES CHEMINS ──
                premierPalier  = new Vector2(1110f, 448f),
                pasEchelle     = 232f,
                tailleEchelle  = 72f,
                disqueCourant  = 0f,
                railEchelle    = new Vector4(1110f, 444f, 2270f, 452f),
                nomsEchelleY   = 528f,
                seuilsEchelleY = 572f,
                bulleY0        = 366f,
                bulleY1        = 406f,

                // ── LES MEILLEURS ──
                top          = new Vector4(142f, 320f, 1524f, 1107f),
                enTeteTop    = new Vector4(182f, 336f, 1490f, 392f),
                capitalesTop = new Vector4(158f, 392f, 1508f, 436f),
                fenetreTop   = new Vector4(158f, 436f, 1508f, 959f),
                maLigne      = new Vector4(158f, 959f, 1508f, 1091f),
                pasTop       = 132f,
                retraitRangeeTop = 0f,
                rangeesTop   = 3,
                colRangX     = 182f,
                colJoueurX   = 320f,
                colPalierX   = 820f,
                colPartiesX1 = 1250f,
                colPointsX1  = 1490f,
                pointsDeSuite = Vector2.zero,

                // ── L'HISTOIRE ──
                saison              = new Vector4(1548f, 320f, 2391f, 1107f),
                carteRecompense     = new Vector4(1564f, 426f, 2375f, 600f),
                titreSaison         = new Vector2(1572f, 360f),
                finDeSaison         = new Vector2(1572f, 402f),
                enSavoirPlus        = new Vector2(1572f, 768f),
                reglesY             = new Vector4(634f, 672f, 710f, 0f),

                // ── SUCCÈS ──
                panneauSucces = new Vector4(142f, 184f, 2391f, 1107f),
                teteSucces    = new Vector4(158f, 184f, 2375f, 260f),
                grille        = new Vector4(158f, 276f, 2375f, 1091f),
                premiereCarteDeSucces = new Vector4(158f, 276f, 2375f - 1114.5f, 434.72f), // 1 102,5 × 158,72
                gouttiereSucces = 12f,
                pasSucces = 170.72f,
                reclamerDansLaCarte = new Vector4(792f, 77f, 26f, 138f),
            };

            /// <summary>
            /// Plain mutable struct. Pc and Telephone are static readonly, so writing
            /// Profil9.Pc.zone does not compile, while a local copy can be changed without touching
            /// them. Positions are in pixels, and Vector4 rectangles are (x0, y0, x1, y1) corners.
            /// </summary>
            public struct Profil
            {
                /// <summary>
                /// retour is 64 × 64 on PC, equal to that profile's toucher, and 112 × 112 on the
                /// phone, where toucher is 144.
                /// </summary>
                public Vector4 zone, retour;
                /// <summary>
                /// toucheAvant is a point with tailleDeTouche as its size, and the phone sets both
                /// to zero.
                /// </summary>
                public Vector2 toucheAvant;
                public float   tailleDeTouche;
                /// <summary>
                /// Tabs start at ongletX0, are spaced by ecartOnglets and sit between rangeeY0 and
                /// rangeeY1. In both profiles the back button spans exactly that height: 124..188
                /// on PC and 40..152 on the phone.
                /// </summary>
                public float   ongletX0, rangeeY0, rangeeY1, ecartOnglets, toucher;
                /// <summary>
                /// On PC the mode band runs 128..184, inside the tab row with 4 px kept above and
                /// below. On the phone it runs 184..296, a separate band under that row. Only the
                /// phone profile writes modesX0, as zero, so both profiles read zero.
                /// </summary>
                public float   modesX1, modesY0, modesY1, ecartModes, rembourrageMode, modesX0;
                public float   emblemeDOnglet, ecartEmblemeDOnglet;

                /// <summary>
                /// carte and personnaliser share a bottom edge in each profile (460 on PC, 432 on
                /// the phone). creature is a 200 × 200 square in both.
                /// </summary>
                public Vector4 carte, personnaliser, creature;
                /// <summary>
                /// ligneClasse is inset evenly inside statistiques: 48..744 within 32..760 leaves
                /// 16 px per side on PC, and 164..1158 within 142..1180 leaves 22 px on the phone.
                /// </summary>
                public Vector4 statistiques, ligneClasse, historique, rangeeHistorique;
                /// <summary>
                /// History rows start at rangeeHistorique and repeat every pasHistorique,
                /// rangeesHistorique times. On PC, rows 52 high from y 600 every 64 put the seventh
                /// at 984..1036, inside historique's bottom at 1048. On the phone, rows 76 high
                /// from 614 every 88 put the fifth at 966..1042, inside 1107.
                /// </summary>
                public float   pasHistorique;
                public int     rangeesHistorique;
                /// <summary>
                /// Each title sits 24 px right of its block's left edge in both profiles (56 − 32,
                /// 808 − 784, 166 − 142, 1228 − 1204).
                /// </summary>
                public Vector2 titreStatistiques, titreChacunPourSoi, titreEscouades, titreHistorique;
                /// <summary>
                /// Four x positions, one per statistic column. On PC they are 170 apart, equal to
                /// largeurColonneStatistique, so neighbouring columns touch. On the phone they are
                /// about 242.7 apart with a width of 230.
                /// </summary>
                public Vector4 colonnesStatistiques;
                /// <summary>
                /// Labels sit 44 px under their numbers on PC (638 → 682, 800 → 844) and 61 to 63
                /// px under them on the phone. deplieHistorique is set only by the phone profile,
                /// and PC reads zero.
                /// </summary>
                public float   largeurColonneStatistique, nombresChacunY, libellesChacunY,
                               nombresEscouadesY, libellesEscouadesY, capitalesHistoriqueY,
                               colResultatX, colModeX, colCartesX, colQuandX1, largeurQuand, deplieHistorique;

                public Vector4 heros;
                public Vector2 emblemeHeros;
                public float   tailleEmblemeHeros;
                public Vector2 nomDuPalier, points, versSuivant, meilleure;
                /// <summary>
                /// The tier name, points, next-step and best lines share one x (332 on PC, 354 on
                /// the phone), the same x where jaugeHeros starts. The gauge is 10 px tall, 380
                /// wide on PC and 546 on the phone.
                /// </summary>
                public Vector4 jaugeHeros;
                public Vector2 premierPalier;
                /// <summary>
                /// The first rung sits on the rail's vertical middle: 404..412 around 408 on PC and
                /// 444..452 around 448 on the phone. Rungs then step by pasEchelle. disqueCourant
                /// is zero on the phone.
                /// </summary>
                public float   pasEchelle, tailleEchelle, disqueCourant;
                public Vector4 railEchelle;
                /// <summary>
                /// On both profiles the bubble band bulleY0..bulleY1 lies above the rail (304..340
                /// against 408 on PC). nomsEchelleY and seuilsEchelleY lie below it, names first.
                /// </summary>
                public float   nomsEchelleY, seuilsEchelleY, bulleY0, bulleY1;

                /// <summary>
                /// Header, column capitals, row window and the player's own line stack downward in
                /// that order. On the phone maLigne starts at 959, where fenetreTop ends. On PC it
                /// starts at 968, 32 px lower, with pointsDeSuite at y 947 inside that gap.
                /// </summary>
                public Vector4 top, enTeteTop, capitalesTop, fenetreTop, maLigne;
                /// <summary>
                /// bande and emblemeDeBande are set only on the phone, where the band spans
                /// 184..296, the same height as the mode band.
                /// </summary>
                public Vector4 bande;
                public float   emblemeDeBande;
                /// <summary>
                /// PC fits 5 rows × 54 = 270, exactly fenetreTop's 936 − 666. The phone uses 3 ×
                /// 132 = 396 of its 523 height. retraitRangeeTop is 6 on PC and zero on the phone.
                /// </summary>
                public float   pasTop, retraitRangeeTop;
                public int     rangeesTop;
                public float   colRangX, colJoueurX, colPalierX, colPartiesX1, colPointsX1;
                /// <summary>
                /// Zero on the phone.
                /// </summary>
                public Vector2 pointsDeSuite;

                /// <summary>
                /// carteRecompense is inset 16 px from saison's sides in both profiles: 1216..1776
                /// within 1200..1792, and 1564..2375 within 1548..2391.
                /// </summary>
                public Vector4 saison, carteRecompense;
                public Vector2 titreSaison, finDeSaison, enSavoirPlus;
                /// <summary>
                /// Three y values, with w unused at zero. They are 42 apart on PC (873, 915, 957)
                /// and 38 apart on the phone (634, 672, 710).
                /// </summary>
                public Vector4 reglesY;

                /// <summary>
                /// grille and the first success card start at the same corner in both profiles.
                /// teteSucces is zero on PC.
                /// </summary>
                public Vector4 panneauSucces, teteSucces, grille, premiereCarteDeSucces;
                /// <summary>
                /// pasSucces is a card height plus the gutter: 124 + 12 = 136 on PC and 158.72 + 12
                /// = 170.72 on the phone.
                /// </summary>
                public float   gouttiereSucces, pasSucces;
                /// <summary>
                /// Its third value is below its first, so unlike the rectangles it is not a corner
                /// pair. The phone values are close to the PC ones times the card height ratio
                /// 158.72 / 124 = 1.28 (108 × 1.28 ≈ 138, 60 × 1.28 ≈ 77).
                /// </summary>
                public Vector4 reclamerDansLaCarte;
            }
        }

        // ───────── l'apparence publique du profil, hors des doubles ─────────
        public static class ProfilCollection
        {
            // ───────── les tailles que le PC fixe ─────────

            /// Le panneau d'apparence, en mesures absolues
            public const float ChoixHauteurPc = 836f;   // 948 − 112
            // La marge de pied que la disposition des boutons réserve sous le panneau.
            public const float PiedPc         = 780f;

            public const float PagePcY        = 704f;
            /// <summary>
            /// RechercheLargeurPc repeats this 288 as a literal, so both must change together to
            /// keep the search as wide as the counter.
            /// </summary>
            public const float CompteurLargeurPc = 288f;

            // ── la recherche et les filtres, à la place des statistiques ──
            public const float RechercheLargeurPc = 288f;  // comme le compteur
            public const float RechercheXPc        = 476f;  // 32 + 288 + 156
            // ═══════════ Le défilement ═══════════
            public const float PageLargeur = 448f;
            public const float FlecheLargeur = 160f;
            public const float PageEcart = 144f;

            // ───────── les tailles que le téléphone fixe ─────────
            public const float ApercuPartCompacte = 0.28f;
            public const float MargeCompacte      = 16f;
            public const float JourCompact        = 16f;
            /// <summary>
            /// The tab, search and filter rows come downward in that order, at 28, 82 and 130. The
            /// filter row is FiltresCompactHauteur, 44, high.
            /// </summary>
            public const float OngletsCompactY    = 28f;
            public const float RechercheCompactY  = 82f;
            public const float FiltresCompactY    = 130f;
            public const float FiltresCompactHauteur = 44f;
            public const float GrilleCompactHaut  = 158f;
            public const float PiedCompactReserve = 116f;
            public const float PageCompactBas     = 82f;
            public const float ActionCompactLargeur = 184f;

            /// <summary>
            /// Equal to ApercuContenuHaut below (120), so the context band covers 120..192.
            /// </summary>
            public const float ApercuContexteY = 120f;
            public const float ApercuContexteHauteur = 72f;
            public const float ActionCompactBas = 32f;
            public const float HistoriqueCompactHauteur  = 72f;
            public const float HistoriqueCompactInterligne = 28f;

            public const float ProfilActionY       = 650f;
            public const float ProfilActionLargeur = 440f;

            // ── les zones du PC ──
            public static readonly Vector2 IdentitePublique  = new Vector2(520f, 640f);
            /// <summary>
            /// IdentitePublique and ActionsPubliques share a second value of 640. Their first
            /// values are 520 and 624.
            /// </summary>
            public static readonly Vector2 ActionsPubliques  = new Vector2(624f, 640f);

            /// <summary>
            /// Together they make 0.94 of one whole.
            /// </summary>
            public const float CompteurPart       = 0.44f;
            public const float FiltresPart        = 0.50f;

            // ── Le bandeau des apparences ──
            public const float ApercuListeRemontee  = 256f;
            /// <summary>
            /// TuileNomPart is exactly twice TuileApercuPart.
            /// </summary>
            public const float TuileApercuPart      = 0.34f;
            public const float TuileNomPart         = 0.68f;
            public const float TuilePortraitPart    = 0.42f;
            public const float ApercuEtatY      = 28f;
            public const float ApercuOngletsY   = 80f;
            public const float ApercuContenuHaut = 120f;
            public const float BandeDisqueCompacte = 80f;

            /// <summary>
            /// Both centres share y −540, half of 1080 taken negative. They sit 1236 − 612 = 624
            /// apart on x, the same as ActionsPubliques' first value.
            /// </summary>
            public static readonly Vector2 IdentitePubliqueCentre   = new Vector2(612f, -540f);
            public static readonly Vector2 ActionsPubliquesCentre   = new Vector2(1236f, -540f);
            public static readonly Vector2 HistoriqueRetrait        = new Vector2(16f, 12f);
        }

        // ───────── les rôles de la page des récompenses ─────────

        /// Le texte par-dessus la couleur de sa catégorie, à contraste bloqué.
        public static class RareteTexte
        {
            /// <summary>
            /// Every derived text colour must reach this contrast, as measured by
            /// Boutique161.Contraste, against all four backgrounds from FondsDe.
            /// </summary>
            public const float Contraste = 4.6f;
            /// <summary>
            /// Share of the rarity mixed into white for the card foot. A channel of 0.2 becomes 1 +
            /// 0.35 × (0.2 − 1) = 0.72, a tint that leans to white.
            /// </summary>
            public const float PartDuPiedDeCarte = 0.35f;
            /// <summary>
            /// Ranks 1 to 5 pick the derived colours. Zero, negatives and anything above 5 fall
            /// back to the theme ink.
            /// </summary>
            public static Color De(int rang) => rang switch
            {
                1 => Commun,
                2 => PeuCommun,
                3 => Rare,
                4 => Epique,
                5 => Legendaire,
                _ => UI2Clair.Encre,
            };
            /// <summary>
            /// Builds a new four-entry array on each call, so a caller can change the result
            /// without affecting others.
            /// </summary>
            public static Color[] FondsDe(Color rarete) => new[]
            {
                UI2Clair.Blanc, UI2Clair.Teinte, UI2Clair.Pale(rarete),
                // Le pied de carte : sans lui, le contraste du
                // surlignage d'une carte se mesurait à la rareté, mais
                // il se lit sur le pied.
                Color.Lerp(UI2Clair.Blanc, rarete, PartDuPiedDeCarte),
            };

            /// Le pas le plus petit vers le noir qui atteint la cible sur
            /// toutes les surfaces visitées.
            static Color Deriver(Color rarete)
            {
                // The backgrounds are built once per rarity and reused for every darkening step.
                var fonds = FondsDe(rarete);
                // De la rareté vers le noir, de 0.005 en 0.005
                for (float k = 1f; k > 0f; k -= 0.005f)
                {
                    // Scales each channel by k, keeping their ratios and forcing full opacity. For
                    // example, k = 0.9 turns (0.8, 0.4, 0.2) into (0.72, 0.36, 0.18). The loop
                    // tries about 200 values from k = 1 and stops once k is no longer above zero,
                    // so pure black is never tested.
                    var d = new Color(rarete.r * k, rarete.g * k, rarete.b * k, 1f);
                    bool ok = true;
                    // One background below the target rejects this k. The first k that passes all
                    // four wins, which makes it the lightest shade tested that qualifies.
                    foreach (var f in fonds)
                        if (UI2Clair.Boutique161.Contraste(d, f) < Contraste) { ok = false; break; }
                    if (ok) return d;
                }
                // Reached only when no tested shade clears the target on all four backgrounds.
                return UI2Clair.Encre;
            }

            /// <summary>
            /// Computed once during type initialisation, in textual order. Any call to De runs that
            /// initialisation before reading them.
            /// </summary>
            public static readonly Color Commun = Deriver(
                UI2Clair.Rarete.Commun);
            public static readonly Color PeuCommun = Deriver(
                UI2Clair.Rarete.PeuCommun);
            public static readonly Color Rare = Deriver(
                UI2Clair.Rarete.Rare);
            public static readonly Color Epique = Deriver(
                UI2Clair.Rarete.Epique);
            public static readonly Color Legendaire = Deriver(
                UI2Clair.Rarete.Legendaire);
        }

        // ───────── les écrans de l'objet obtenu ─────────
        public static class ResultatU4
        {
            public const float CarteHaut = 128f;
            public const float LigneAcquiseHauteur = 28f;
            public const float SceneHauteur = 264f;
            public const float BasculeHauteur = 56f;
            public const float BasculeLargeur = 336f;
            public const float LigneNomPriveHauteur = 20f;
            public const float LigneJetonHauteur = 20f;
            public const float LigneJetonLargeur = 240f;
            public const float EquiperLargeur = 466f;
            public const float CollectionLargeur = 380f;
            public const float PublierLargeur = 236f;
            public const float GesteEcart = 16f;
            public const float RenommerLargeur = 880f;
            public const float RenommerContenuHaut = 128f;
            public const float SujetHauteur = 112f;
            /// <summary>
            /// The 96 thumbnail inside the 112 subject height leaves 16 px, 8 on each side.
            /// </summary>
            public const float SujetVignette = 96f;
            public const float SujetMedaille = 48f;
            public const float SujetNomLargeur = 360f;
            public const float ChampHauteur = 96f;
            public const float CompteurHauteur = 24f;
            public const float LigneNoteHauteur = 24f;
            public const float BlocReseauHauteur = 88f;
            public const float ConfirmerLargeur = 320f;
            public const float AnnulerLargeur = 268f;
            public const float StatutHauteur = 152f;
            public const float StatutChipHauteur = 44f;
            public const float StatutLigneHauteur = 36f;
            public const float SlotHauteur = 124f;
            public const float SlotGlyphe = 48f;
            public const float PalierHauteur = 124f;
            public const float PalierMedaille = 56f;
            public const float TeinteNoteHauteur = 24f;
            public const float ActionEquiperLargeur = 300f;
            public const float DetailCase = 70f;
            public const float AuteurHauteur = 24f;
            public const float LigneSousPlaque = 24f;
            /// <summary>
            /// FiltresQuatre below shifts Filtres by this same 208, written there as a literal.
            /// </summary>
            public const float FiltrePas = 208f;
            public const float ChipFiltreHauteur = 44f;
            public const float ChipFiltreLargeur = 292f;
            public const float EntreeDossiersLargeur = 336f;
            public const float EntreeDossiersHauteur = 56f;
            public const float SceauCreation = 44f;
            public const float SceauCreationAnneau = 4f;
            public const float CarteEnRetraitAlpha = 0.55f;
            public const float ChipDeCarteHauteur = 32f;

            public static readonly Vector2 DetailPlaque = new Vector2(
                520f, 80f);
            /// <summary>
            /// Filtres is read from outside this class. This point takes its x plus 208, one
            /// FiltrePas, and keeps its y.
            /// </summary>
            public static readonly Vector2 FiltresQuatre = new Vector2(
                Filtres.x + 208f, Filtres.y);
        }

        // ───────── le tableau de fin de partie ─────────
        public static partial class Resultats
        {
            // ───────── le ton principal et ses facteurs ─────────

            /// En thème clair, la toile posée sur blanc met le texte d'en haut 
            /// sous contraste. L'or sombre de carte se retourne alors en pastel.
            public static readonly Color TuileNiveauMonte = Hex("#FFF9E4", 1f);
            /// <summary>
            /// Glow at 0.55 alpha. The other colours in this group are opaque.
            /// </summary>
            public static readonly Color LueurNiveauMonte  = Hex("#FFECAA", 0.55f);
            public static readonly Color PuceDeBonus  = Hex("#FFECB0", 1f);

            // ───────── l'encre des teintes claires et le signal d'exequo ─────────

            public static readonly Color EncreDeBonus = UI2Clair.EncreDeBonus;

            /// Le pastel d'un socle de couronne portée.
            public static readonly Color PuceDeTitre = Hex("#FFF4D6", 1f);

            /// Une couronne à égalité garde un socle bleuté, neutre et non l'or.
            public static readonly Color PuceExAequo = Hex("#E8ECFA", 1f);

            public static readonly Color TagDuPseudo = Hex("#223EA0", 1f);

            public static readonly Color VertLisible = Hex("#117A4A", 1f);
            /// <summary>
            /// Profil9.PisteDeJauge also reads this colour, so changing it changes both gauge
            /// tracks.
            /// </summary>
            public static readonly Color JaugePiste   = Hex("#E3E6F2", 1f);
            public static readonly Color JaugeAvant   = Hex("#F6C343", 1f);
            public static readonly Color JaugeGagnee  = Hex("#FCE08C", 1f);
            public static readonly Color MedailleOr     = Hex("#F7C948", 1f);
            public static readonly Color MedailleArgent = Hex("#D5DAE6", 1f);
            public static readonly Color MedailleBronze = Hex("#E7A56B", 1f);
            public static readonly Color MedailleVerre  = Hex("#F4F5FB", 1f);
            
            /// <summary>
            /// Same value as PuceDeTitre, but kept as a separate field.
            /// </summary>
            public static readonly Color LigneDuJoueur = Hex("#FFF4D6", 1f);

            // ───────── les écrans de fin ─────────

            public const float ToucheDeRarete        = 0.3f;
            public const float RemplissageDeLaVitrine = 0.81f;

            /// <summary>
            /// PiedsDansLaBoite and SemellesSousLaRacine feed DecalageDeLaBoiteSurLesPieds, which
            /// computes hauteur × 0.067 − boite × 0.125. With hauteur 432 and boite 400 it gives
            /// 28.944 − 50 = −21.056, and the result is negative whenever the box share outweighs
            /// the sole share.
            /// </summary>
            public const float PiedsDansLaBoite      = 0.125f;   // 1 ⁄ 8
            /// <summary>
            /// 0.067 is 1/15 rounded, and 1/15 itself is 0.0667, so a 432 creature gives 28.944
            /// here rather than 28.8.
            /// </summary>
            public const float SemellesSousLaRacine  = 0.067f;   // 1 ⁄ 15

            /// Le socle d'un champion et le degradé d'un gagne, en fractions de
            /// la boite.
            public const float RayonDuSocle  = 0.44f;
            public const float AplatDuSocle  = 0.24f;

            public const float PartUtileDuPrimaire = 0.8f;

            public const float RayonsDuMoment      = 1.9f;
            public const float CreuxDuMoment       = 3.2f;
            public const float PlancherDeLaLigne2  = 0.72f;

            public const float JourDuGlyphe     = 8f;
            public const float LigneDeLaValeur  = 1.15f;
            public const float HauteurDeLaValeur = 1.22f;

            /// Le reflet en haut de la ligne de l'équipe du joueur : un
            /// tiers haut, un tiers transparent, un tiers du ton principal.
            /// La part reste distincte du creux interne de médaille, plus
            /// ample.
            public const float PartDuReflet = 0.34f;

            // ───────── les cartes du gagnant ─────────

            public const float EffetDuVainqueur = 1f;

            /// <summary>
            /// The other players' effect is 0.6 of the winner's 1.
            /// </summary>
            public const float EffetDesAutres   = 0.6f;

            /// <summary>
            /// The card fade keys rise in order: start at 0.02, middle at 0.2 with alpha 0.82, end
            /// at 0.42.
            /// </summary>
            public const float CarteFonduDebut = 0.02f;
            public const float CarteFonduMilieu = 0.2f;
            public const float CarteFonduAlphaMilieu = 0.82f;
            public const float CarteFonduFin = 0.42f;

            public const float JourSousLeChevron = 24f;

            /// <summary>
            /// A tiny positive scale, not zero.
            /// </summary>
            public const float EchelleAvantLArrivee = 0.001f;

            /// Le titre, les cartes et le verdict sous le tiroir des gestes.
            public const float TitreDeCarteLargeurMax                = 1.7f;
            /// <summary>
            /// The phone caps card titles at 1.15, against 1.7 on PC.
            /// </summary>
            public const float TitreDeCarteLargeurMaxAuTelephone     = 1.15f;
            public const float ActionsSousLeTiroir                   = 0.45f;
            /// Le décalage vertical de la boite de creature par rapport à
            /// ses pieds, calcule une fois que la hauteur a l'enseigne.
            public static float DecalageDeLaBoiteSurLesPieds(float boite, float hauteurCreature)
                => (hauteurCreature * SemellesSousLaRacine) - (boite * PiedsDansLaBoite);

            /// La vraie reduction demandee pour les rangees secondaires.
            /// L'echelle d'une page est une emprise de layout et ne reduirait
            /// pas le texte des cartes non principales.
            public static float CorpsDuSecondaire(Profil p) => p.corpsCapitales
                * (p.telephone ? 1.08f : 1f) * p.echelle;

            /// <summary>
            /// A true telephone flag returns Telephone and anything else returns Pc. No other
            /// property of the device is consulted.
            /// </summary>
            public static Profil De(bool telephone) => telephone ? Telephone : Pc;

            /// <summary>
            /// Must stay qualified: inside Resultats a bare OrBrule binds to this very field, whose
            /// initialiser would then read its own unset default.
            /// </summary>
            public static readonly Color OrBrule = UI2Clair.OrBrule;

            /// <summary>
            /// Board in a 1920 × 1080 frame. joueurX, the halo and flaque x, and the third
            /// demonstration place are all 960, half the width. Both flank rectangles and
            /// primaire's end keep the 48 margin from the edges (1920 − 48 = 1872). Secondaries
            /// start at 1224, bande's 1210 plus bandeJour 14. Plates sit 40 below feet (676 → 716,
            /// 596 → 636). plaqueJoueurCorpsNom is corpsNom × 1.15 = 39.1. The four orbs carry 0 to
            /// 3 in w. CorpsDuSecondaire gives 27.25 × 1 × 1 = 27.25 here.
            /// </summary>
            public static readonly Profil Pc = new Profil
            {
                telephone      = false,
                echelle        = 1f,
                origineX       = 0f,
                format         = new Vector2(1920f, 1080f),
                marge          = 48f,
                margeHaut      = 28f,
                corpsMeta      = 27f,
                corpsLecture   = 29.75f,
                corpsCapitales = 27.25f,
                corpsNom       = 34f,
                corpsVerdict   = 128f,
                corpsGain      = 46f,
                rayonPanneau   = 28f,
                rayonCarte     = 20f,
                horizon        = 600f,
                halo           = new Vector4(960f, 430f, 560f, 400f),
                flaque         = new Vector4(960f, 664f, 300f, 40f),
                joueurX        = 960f,
                joueurPieds    = 676f,
                joueurHauteur  = 432f,
                socleJoueur    = new Vector3(200f, 24f, 12f),
                autresPieds    = 596f,
                autresHauteurProches = 212f,
                autresHauteurLoin    = 200f,
                repartitionMarge = 48f,
                repartitionJour  = 30f,
                placesDeDemonstration = new float[] { 165f, 608f, 960f, 1312f, 1557f, 1755f },
                orbes = new Vector4[]
                {
                    new Vector4(560f, 250f, 16f, 0f),
                    new Vector4(1380f, 214f, 20f, 1f),
                    new Vector4(330f, 452f, 13f, 2f),
                    new Vector4(1660f, 430f, 15f, 3f),
                },
                plaqueAutresY  = 636f,
                plaqueJoueurY  = 716f,
                plaqueMedaillon = 44f,
                plaquePad      = 14f,
                plaqueCorpsNom = 28f,
                plaqueJoueurMedaillon = 64f,
                plaqueJoueurPad = 16f,
                plaqueJoueurCorpsNom = 39.1f,
                plaquePseudoMax = 210f,
                verdictY       = 160f,
                sousTitreY     = 180f,
                sousTitreHauteur = 46f,
                laurier        = 118f,
                couronne       = 51f,
                couronneDuVainqueur = 44f,
                bande          = new Vector4(48f, 862f, 1210f, 1052f),
                bandePad       = 16f,
                bandeJour      = 14f,
                tuilePad       = 16f,
                secondaires    = new Vector2(1224f, 1468f),
                primaire       = new Vector2(1500f, 1872f),
                hauteurSecondaire = 68f,
                hauteurPrimaire   = 120f,
                jourSecondaires   = 12f,
                corpsPrimaire     = 46f,
                corpsLigne2       = 29.75f,
                pastille       = 30f,
                pastilleCorps  = 22f,
                soldesHauteur  = 56f,
                soldesCorps    = 29.75f,
                tiroir         = new Vector4(1180f, 236f, 1880f, 848f),
                tiroirPad      = 24f,
                tiroirTete     = 92f,
                tiroirReplay   = 96f,
                tiroirEnTete   = 40f,
                tiroirMargeBasse = 24f,
                tiroirFermer   = 52f,
                tiroirRejouer  = 0f,
                momentTitreY   = 96f,
                momentNomY     = 860f,
                momentSujet    = 615f,
                momentObjetSeul = 380f,
                momentMedaille = 420f,
                momentCarte    = new Vector2(900f, 356f),
                socleMoment    = new Vector3(240f, 22f, 10f),
                momentHalo     = new Vector2(420f, 340f),
                flancs         = true,
                flancGauche    = new Vector4(48f, 40f, 540f, 360f),
                flancDroit     = new Vector4(1380f, 100f, 1872f, 360f),
                flancPad       = 22f,
                flancTete      = 58f,
                flancLigne     = 44f,
                flancJour      = 8f,
                ciel           = new Vector4(560f, 250f, 1360f, 560f),
                iconesDesMots  = true,
            };

            /// <summary>
            /// Board in a 2532 × 1170 frame, with marge and origineX both 141. joueurX and the
            /// third demonstration place are 1266, half of 2532. Secondaries, primary and drawer
            /// all end at 2532 − 141 = 2391, and the drawer starts at y 30, equal to margeHaut.
            /// Plates sit 36 below feet (586 → 622). plaqueJoueurCorpsNom is 42 × 1.15 = 48.3.
            /// flancs is false and the flank rectangles are left unset. CorpsDuSecondaire gives 36
            /// × 1.08 × 0.5128205 ≈ 19.94.
            /// </summary>
            public static readonly Profil Telephone = new Profil
            {
                telephone      = true,
                echelle        = 0.5128205f,
                origineX       = 141f,
                format         = new Vector2(2532f, 1170f),
                marge          = 141f,
                margeHaut      = 30f,
                corpsMeta      = 35f,
                corpsLecture   = 37f,
                corpsCapitales = 36f,
                corpsNom       = 42f,
                corpsVerdict   = 124f,
                corpsGain      = 48f,
                rayonPanneau   = 40f,
                rayonCarte     = 30f,
                horizon        = 520f,
                halo           = new Vector4(1266f, 400f, 680f, 380f),
                flaque         = new Vector4(1266f, 570f, 320f, 44f),
                joueurX        = 1266f,
                joueurPieds    = 586f,
                joueurHauteur  = 360f,
                socleJoueur    = new Vector3(180f, 22f, 10f),
                autresPieds    = 506f,
                autresHauteurProches = 176f,
                autresHauteurLoin    = 166f,
                repartitionMarge = 48f,
                repartitionJour  = 40f,
                placesDeDemonstration = new float[] { 285f, 814f, 1266f, 1718f, 2010f, 2247f },
                orbes = new Vector4[]
                {
                    new Vector4(820f, 250f, 18f, 0f),
                    new Vector4(1720f, 214f, 22f, 1f),
                    new Vector4(520f, 400f, 15f, 2f),
                    new Vector4(2020f, 380f, 16f, 3f),
                },
                plaqueAutresY  = 542f,
                plaqueJoueurY  = 622f,
                plaqueMedaillon = 80f,
                plaquePad      = 18f,
                plaqueCorpsNom = 35f,
                plaqueJoueurMedaillon = 88f,
                plaqueJoueurPad = 22f,
                plaqueJoueurCorpsNom = 48.3f,
                plaquePseudoMax = 250f,
                verdictY       = 132f,
                sousTitreY     = 160f,
                sousTitreHauteur = 57f,
                laurier        = 114f,
                couronne       = 50f,
                couronneDuVainqueur = 64f,
                bande          = new Vector4(141f, 808f, 1652f, 1107f),
                bandePad       = 16f,
                bandeJour      = 12f,
                tuilePad       = 20f,
                secondaires    = new Vector2(1680f, 2391f),
                primaire       = new Vector2(1680f, 2391f),
                hauteurSecondaire = 132f,
                hauteurPrimaire   = 150f,
                jourSecondaires   = 22f,
                corpsPrimaire     = 58f,
                corpsLigne2       = 38f,
                pastille       = 54f,
                pastilleCorps  = 36f,
                soldesHauteur  = 96f,
                soldesCorps    = 37f,
                tiroir         = new Vector4(1350f, 30f, 2391f, 1107f),
                tiroirPad      = 30f,
                tiroirTete     = 132f,
                tiroirReplay   = 150f,
                tiroirEnTete   = 56f,
                tiroirMargeBasse = 24f,
                tiroirFermer   = 132f,
                tiroirRejouer  = 150f,
                momentTitreY   = 120f,
                momentNomY     = 900f,
                momentSujet    = 550f,
                momentObjetSeul = 360f,
                momentMedaille = 400f,
                momentCarte    = new Vector2(1100f, 435f),
                socleMoment    = new Vector3(240f, 22f, 10f),
                momentHalo     = new Vector2(560f, 450f),
                flancs         = false,
                ciel           = new Vector4(160f, 40f, 2370f, 620f),
                iconesDesMots  = false,
            };
        }
    }
}
