/*
 * Holds the layout numbers, fraction pairs, recoil factors and colours for the UI2Clair screens.
 * The nested Vitrine static constructor fills its Pc/Tel size pairs, fraction pairs, colours and
 * two recoil dictionaries once, reading other UI2Clair values by simple name. The other nested
 * classes are constants or static readonly fields, and their initializers run in textual order
 * within each class. Rarete reads Accents.Lavande, so first use of Rarete also initializes
 * Accents. The only behaviour is in Rarete, which maps a creature rank to a colour and passes chip
 * background and ink choice to EcransR4E.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static partial class UI2Clair
    {
        public static partial class Vitrine
        {
            /// <summary>
            /// Runs once, before the first access to any static member of Vitrine, and no value is
            /// set after it. If any statement here throws, the runtime raises
            /// TypeInitializationException and every later use of Vitrine fails for the rest of the
            /// run. A repeated key in either dictionary initializer below would throw, because
            /// collection initializers call Add.
            /// </summary>
            static Vitrine()
            {
                // Vitrine & emplacement vide.
                TuileCasierPc = new Vector2(196f, 160f);
                // The tile pair keeps x at 196 on both and differs only in y: 160 on Pc against
                // 156 on Tel.
                TuileCasierTel = new Vector2(196f, 156f);

                AtelierCasierPilulePc = new Vector2(560f, 72f);
                AtelierCasierPiluleTel = new Vector2(560f, 76f);

                AtelierCasierCreerPc = new Vector2(358f, 100f);
                AtelierCasierCreerTel = new Vector2(404f, 108f);

                // Both box sizes take x from LancerSalonLargeur, so changing that name changes
                // both. Only y is a literal, 700 on each.
                BoiteCreaturePc = new Vector2(LancerSalonLargeur, 700f);
                BoiteCreatureTel = new Vector2(LancerSalonLargeur, 700f);

                // Cartes du jeu de main.
                CarteBandePc = new Vector2(236f, 172f);
                // The Tel card is larger on both axes: 296 by 216 against 236 by 172, which is 60
                // more in x and 44 more in y.
                CarteBandeTel = new Vector2(296f, 216f);

                CarteTitrePc = new Vector2(268f, 112f);
                CarteTitreTel = new Vector2(400f, 132f);
                // The B variants keep the x of the plain title cards and only grow y: 112 to 128
                // on Pc and 132 to 172 on Tel.
                CarteTitreBPc = new Vector2(268f, 128f);
                CarteTitreBTel = new Vector2(400f, 172f);

                // Les deux dispositions des cartes du musée.
                CarteBArtTitreMin = new Vector2(0.03f, 0.40f);
                // Each layout is a Min/Max pair of x,y fractions. Every literal component lies
                // between 0 and 1, and each Min x literal is below its Max x. Some components are
                // read by name, such as ToucheHauteurRapport here.
                CarteBArtTitreMax = new Vector2(0.97f, ToucheHauteurRapport);
                // The EnVente variant raises the lower y from 0.40 to 0.50 and replaces the named
                // top with a fixed 0.97, while x stays 0.03 to 0.97.
                CarteBArtTitreEnVenteMin = new Vector2(0.03f, 0.50f);
                CarteBArtTitreEnVenteMax = new Vector2(0.97f, 0.97f);
                // The art region starts at y 0.30, and the name region below ends at that same
                // 0.30, so the two meet with no gap or overlap.
                CarteCreatureArtMin = new Vector2(0.10f, 0.30f);
                CarteCreatureArtMax = new Vector2(0.90f, DiagnosticAlpha);
                CarteCreatureNomMin = new Vector2(0.04f, ZoneVitrineAlpha);
                CarteCreatureNomMax = new Vector2(EchelleEntreeModale, 0.30f);

                // The second layout narrows x to start at 0.05, with the right edge read from
                // EchelleCarteVitrinePc in all three of its pairs. The art-only pair runs in y
                // from 0.33 to 1.
                CarteArtMin = new Vector2(0.05f, 0.33f);
                CarteArtMax = new Vector2(EchelleCarteVitrinePc, 1f);
                CarteArtTitreMin = new Vector2(0.05f, BlasonEclatYFraction);
                CarteArtTitreMax = new Vector2(EchelleCarteVitrinePc, VerreModaleDenseOpacite);
                // The lower y of EnVente comes from JaugeDeMaintienPart, and its top is fixed at
                // 0.94.
                CarteArtTitreEnVenteMin = new Vector2(0.05f, JaugeDeMaintienPart);
                CarteArtTitreEnVenteMax = new Vector2(EchelleCarteVitrinePc, 0.94f);

                // Fiche détaillée.
                FicheCartePc = new Vector2(500f, 280f);
                // The AvecSource sizes keep x and add height: 280 to 330 on Pc (+50), and 300 to
                // 352 on Tel (+52).
                FicheCartePcAvecSource = new Vector2(500f, 330f);
                FicheCarteTel = new Vector2(ColonneAmisLargeur, 300f);
                FicheCarteTelAvecSource = new Vector2(ColonneAmisLargeur, 352f);

                BoutonUniquePc = new Vector2(440f, 84f);
                // The Tel x is read from RailSocialHauteur, and the Tel y is a literal 100,
                // against 440 by 84 on Pc.
                BoutonUniqueTel = new Vector2(RailSocialHauteur, 100f);

                CarteGrillePc = new Vector2(232f, 214f);
                CarteGrilleTel = new Vector2(320f, 258f);
                PlaquePc = new Vector2(420f, 64f);
                // OngletsCollectionHaut supplies y for both PlaqueTel and AjusterCasierTel below,
                // so changing it resizes both at once.
                PlaqueTel = new Vector2(476f, OngletsCollectionHaut);

                AjusterCasierPc = new Vector2(236f, 64f);
                AjusterCasierTel = new Vector2(ChargementArc, OngletsCollectionHaut);

                // Face B — grille.
                CarteGrilleBPc = new Vector2(293f, CarteRejoindreHaut);
                CarteGrilleBTel = new Vector2(500f, 280f);

                CarteRecenteBPc = new Vector2(140f, 86f);
                // The Tel recent card takes y from RecentsBHauteurTel. Its x is 330, against 140
                // by 86 on Pc.
                CarteRecenteBTel = new Vector2(330f, RecentsBHauteurTel);

                BoutonUniqueBPc = new Vector2(453f, 96f);
                BoutonUniqueBTel = new Vector2(334f, 132f);
                AjusterBPc = new Vector2(453f, 64f);
                AjusterBTel = new Vector2(310f, 110f);

                // Recadrages des illustrations.
                TuileArtMin = new Vector2(0.2f, BlasonCraneLargeur);
                // The tile art spans x from 0.2 to DiagnosticAlpha and y from BlasonCraneLargeur
                // to 0.76.
                TuileArtMax = new Vector2(DiagnosticAlpha, 0.76f);

                TuileEmotesArtMinPc = new Vector2(0.03f, GrilleJourMin);
                TuileEmotesArtMaxPc = new Vector2(0.97f, 0.76f);
                // On the B card, art starts at y 0.50, and the name pair below ends at 0.50, so
                // they meet. The name starts at BlasonCraneLargeur, and the labels sit lowest at
                // 0.04 to 0.26.
                CarteBArtMin = new Vector2(0.1f, 0.50f);
                CarteBArtMax = new Vector2(0.9f, 0.97f);
                CarteBNomMin = new Vector2(0.04f, BlasonCraneLargeur);
                CarteBNomMax = new Vector2(EchelleEntreeModale, 0.50f);
                CarteBEtiquettesMin = new Vector2(0.04f, 0.04f);
                CarteBEtiquettesMax = new Vector2(EchelleEntreeModale, 0.26f);
                // The art-only card uses GrilleJourMin for both lower components and 0.92 for both
                // upper ones. Its name pair spans y 0.04 to 0.50 beneath.
                CarteArtSeulMin = new Vector2(GrilleJourMin, GrilleJourMin);
                CarteArtSeulMax = new Vector2(0.92f, 0.92f);
                CarteArtSeulNomMin = new Vector2(0.04f, 0.04f);
                CarteArtSeulNomMax = new Vector2(EchelleEntreeModale, 0.50f);
                // The recent Tel card splits at y 0.38: art from 0.38 up to EchelleEntreeModale,
                // and name from 0.05 to 0.38.
                CarteRecenteTelArtMin = new Vector2(0.15f, 0.38f);
                CarteRecenteTelArtMax = new Vector2(0.85f, EchelleEntreeModale);
                CarteRecenteTelNomMin = new Vector2(0.04f, 0.05f);
                CarteRecenteTelNomMax = new Vector2(EchelleEntreeModale, 0.38f);

                AjusterMiseEnLigneTel = new Vector2(236f, 58f);
                PlaqueMiseEnLigneTel = new Vector2(382f, 58f);

                // This template shares x 293 with CarteGrilleBPc.
                CarteGrilleBModeleTel = new Vector2(293f, 132f);
                // The Pc B-card bands stack from the top down. Art spans 0.616 to 0.977, name
                // 0.419 to 0.605 and labels 0.023 to 0.407. This leaves a gap of 0.011 (0.616 −
                // 0.605) between art and name, and 0.012 (0.419 − 0.407) between name and labels.
                CarteBArtMinPc = new Vector2(0.10f, 0.616f);
                CarteBArtMaxPc = new Vector2(0.90f, 0.977f);
                CarteBNomMinPc = new Vector2(0.04f, 0.419f);
                CarteBNomMaxPc = new Vector2(EchelleEntreeModale, 0.605f);
                CarteBEtiquettesMinPc = new Vector2(0.04f, 0.023f);
                CarteBEtiquettesMaxPc = new Vector2(EchelleEntreeModale, 0.407f);

                // États latéraux.
                ReessayerPc = new Vector2(240f, 56f);
                // The Pc retry size is 240 by 56, and the Tel size is smaller on both axes at 220
                // by 40.
                ReessayerTel = new Vector2(220f, 40f);

                // Cadrages de l'illustration dans l'écran d'arrivée.
                AfficheCadrageAutourDeLaCreature = new Vector3(0.5f, 0.5f, 1.7f);
                // Each cadrage packs three numbers into one Vector3. The x and y literals stay
                // near 0.5, while z is 1.7 in the first entry and read by name in the other two.
                AfficheCadrageTrainee = new Vector3(0.42f, 0.52f, HaloDeMancheFacteur);
                AfficheCadrageVictoire = new Vector3(0.5f, 0.6f, CarteJoueurTitreEchelle);

                // Dioramas & Projecteur.
                DioramaFondu = new Vector2(0.17f, BlasonEclatYFraction);
                DioramaHalo = new Vector4(0.42f, 0.40f, 1.00f, 2.5f);
                DioramaFlaque = new Vector4(0.30f, 0.055f, 0.55f, 1f);
                DioramaOmbre = new Vector2(0.11f, 0.42f);
                DioramaFete = new Vector2(980f, 500f);

                DioramaLumiereNeutre = Hex("#F6F9FF", 1f);
                DioramaSol = Hex("#FFFFFF", 1f);
                DioramaRarete = new Vector4(0.00f, 0.3f, 0.036f, 0f);

                // Color is a struct, so this stores the value EncreCreme holds when this
                // constructor runs.
                CartePleineHaut = EncreCreme;
                CartePleineBas = Hex("#F8F3E6", 1f);
                // The top background's alpha is read from EchelleEntreeModale, and the bottom
                // one's alpha is a literal 0.98.
                DioramaFondHaut = new Color(0.825f, 0.842f, 0.925f, EchelleEntreeModale);
                DioramaFondBas = new Color(0.862f, 0.87f, 0.915f, 0.98f);
                DioramaCyclo = new Vector4(0.11f, 0.035f, 0.30f, 1f);
                DioramaMur = new Vector4(0.10f, 0.115f, 2.4f, 0.55f);
                // Four tints, each with a blue component of 1 or 0.94. Some red, green and alpha
                // components are read by name rather than given as literals.
                DioramaOrbesTeintes = new Color[] {
                    new Color(0.620f, ToucheHauteurRapport, 1.000f, EchelleCarteVitrinePc),
                    new Color(ToucheHauteurRapport, 0.620f, 1.000f, 0.90f),
                    new Color(0.500f, VerreModaleDenseOpacite, 0.94f, 0.90f),
                    new Color(0.930f, EchelleEntreeModale, 1.000f, 1.00f),
                };

                // Fiche de la carte joueur.
                CarteJoueurCasierTel = new Vector2(954f, PageDAideLargeur);
                CarteJoueurCasierPc = new Vector2(840f, 360f);
                // A single drawing size shared by both Pc and Tel, at 628 by 268.
                CarteJoueurDessin = new Vector2(628f, 268f);

                // Effets du révélé : un recul par effet.
                Reculs = new CollectionRecompenses.ReculsDesEffets
                {
                    aura = 0.67f, apparition = 0.74f, victoire = 0.29f, frisbee = 0.92f, trainee = 1f,
                };

                // Differs from Reculs only in aura (0.67 to 0.74) and victoire (0.29 to 0.36);
                // apparition, frisbee and trainee match. ExceptionsParAppareil below repeats these
                // steps as x to y: victory_star_burst goes 0.29 to 0.36, and aura_aurora_veil goes
                // 0.67 to 0.74. Each of its six x values equals the ReculsParObjet entry for the
                // same key. Both dictionaries use StringComparer.Ordinal, so a key matches only
                // with identical characters and case.
                ReculsDuTelephone = new CollectionRecompenses.ReculsDesEffets
                {
                    aura = 0.74f, apparition = 0.74f, victoire = 0.36f, frisbee = 0.92f, trainee = 1f,
                };

                // Recul par objet.
                ReculsParObjet = new Dictionary<string, float>(System.StringComparer.Ordinal)
                {
                    { "arcane_aura", VerreModaleDenseOpacite }, { "aura_aurora_veil", 0.67f }, { "aura_ranked_top10", 0.75f },
                    { "aura_soft_stars", 0.79f }, { "braise_aura", 1f }, { "feerie_aura", 0.86f },
                    { "foudre_aura", 0.87f }, { "givre_aura", 1f },
                    { "arcane_spawn", 1f }, { "braise_spawn", 0.74f }, { "feerie_spawn", 1f },
                    { "foudre_spawn", 1f }, { "givre_spawn", 0.93f }, { "spawn_arrival_circle", 1f },
                    { "spawn_sky_beam", 0.77f },
                    { "arcane_victory", 0.55f }, { "braise_victory", 0.54f }, { "feerie_victory", 0.54f },
                    { "foudre_victory", 0.53f }, { "givre_victory", 0.54f },
                    { "victory_fireworks", 0.43f }, { "victory_star_burst", 0.29f },
                };

                // Objets à deux reculs : x = départ, y = second recul.
                ExceptionsParAppareil = new Dictionary<string, Vector2>(System.StringComparer.Ordinal)
                {
                    { "victory_star_burst", new Vector2(0.29f, 0.36f) },
                    { "victory_fireworks", new Vector2(0.43f, 0.50f) },
                    { "aura_aurora_veil", new Vector2(0.67f, 0.74f) },
                    { "aura_ranked_top10", new Vector2(0.75f, 0.87f) },
                    { "aura_soft_stars", new Vector2(0.79f, 0.87f) },
                    { "spawn_sky_beam", new Vector2(0.77f, 1f) },
                };
            }
        }

        /// <summary>Dimensions de l'Équipe, du Résultat et des Profils repris.</summary>
        public static class Reprise2
        {
            /// <summary>
            /// The float members are compile-time constants. Code in another assembly keeps the old
            /// number until that assembly is rebuilt.
            /// </summary>
            public const float EquipeTitreY = 40f;
            public const float EquipeObjectifY = -24f;
            public const float MascotteEquipe = 256f;
            public const float MascotteEquipeX = 160f;
            public const float MascotteEquipeY = 108f;
            public const float EquipeSceneReserve = 216f;
            public const float EquipeTitreInterligne = -24f;
            public const float VueCadreRetrait = 24f;
            public const float VueFondReleve = 0f;
            public const float JetonsTitre = 56f;
            public const float DefiLibelle = 28f;
            public const float DefiTitre = 80f;
            public const float GalerieFantomesAlpha = 0.48f;
            public const float GaleriePiedRetrait = 64f;
            public const float ChatRetrait = 12f;
            public const float ChatAir = 6f;
            public const float ChatLigne = 64f;
            public const float MascotteMenu = 256f;
            // La vignette modale est une mascotte accrochée au coin du modal.
            public static readonly Vector2 MenuMascotteBas = new Vector2(-80f, 176f);
            public const float MenuMascotteHautX = 144f;
            public const float MenuMascotteHautY = 96f;
            /// <summary>
            /// The left and right gain mascots have x of opposite sign, 144 and −152, and different
            /// y, 248 and 272.
            /// </summary>
            public static readonly Vector2 GainMascotteGauche = new Vector2(144f, 248f);
            public static readonly Vector2 GainMascotteDroite = new Vector2(-152f, 272f);
            public static readonly Vector2 TabMascotte = new Vector2(-144f, 192f);
            public static readonly Vector2 PresentationMascotte = new Vector2(16f, 80f);
            public const float EclatResultat = 40f;
            public const float PirateEchelle = 1.48f;
            public const float RangListeCorps = 28f;
            public const float RangRegion = 20f;
            public const float GlypheSocial = 32f;
            public const float DetailEclat = 64f;
            public const float ArticleEclatX = 0.48f;
            public const float TableauTitre = 24f;
            public const float SocialGeste = 22f;
            public const float ProfilSceneHauteur = 368f;
            public const float ProfilDecorAlpha = 0.55f;
            public const float CarteCreatureEclat = 32f;
            public const float VitrineAccessoireAlpha = 0.86f;
            public const float RenommageCorps = 18f;
            public const float PremiumDecorHauteur = 364f;
        }

        public static class FinReprise
        {
            /// <summary>
            /// Most values here are sizes or offsets, but NomSurSocle is a fraction, 0.72.
            /// </summary>
            public const float SocleClasse = 352f;
            public const float SocleEquipe = 232f;
            public const float SolEquipe = 152f;
            public const float NomSurSocle = 0.72f;
            public const float ScoreSousNom = 40f;
            public const float MedaillePodium = 48f;
            public const float MedailleSousContact = 24f;
            public const float ResumeGainsHaut = 744f;
            public const float ResumeGainsListe = 784f;
            public const float ResumeGainPiece = 48f;
            public const float ResumeTableBas = 736f;
            public const float ResumeBadge = 72f;
            public const float ResumeNom = 26f;
            /// <summary>
            /// The gains area is 1368 by 184, against a 176 by 96 tile. The list and header y
            /// values nearby are 784 and 744.
            /// </summary>
            public static readonly Vector2 ResumeGains = new Vector2(1368f, 184f);
            public static readonly Vector2 ResumeGainTuile = new Vector2(176f, 96f);
            public static readonly Vector2 ResumeEtat = new Vector2(456f, 112f);
            public const float ConfettiTaille = 40f;
            public const float ConfettiAngle = 37f;
            /// <summary>
            /// Sixteen offsets in eight pairs. The second offset of each pair has the opposite x
            /// sign, and every y is negative. One array instance is shared by every reader.
            /// </summary>
            public static readonly Vector2[] Confettis =
            {
                new Vector2(-480f, -88f), new Vector2(460f, -104f),
                new Vector2(-548f, -248f), new Vector2(516f, -304f),
                new Vector2(-432f, -408f), new Vector2(444f, -440f),
                new Vector2(-320f, -64f), new Vector2(312f, -40f),
                new Vector2(-640f, -328f), new Vector2(624f, -216f),
                new Vector2(-224f, -320f), new Vector2(216f, -392f),
                new Vector2(-584f, -528f), new Vector2(608f, -496f),
                new Vector2(-368f, -184f), new Vector2(376f, -152f),
            };
            public const float AvertissementReserve = 80f;
            public const float ChatAuteurHauteur = 22f;
            /// <summary>
            /// ChatLigneHauteur (48) differs from Reprise2.ChatLigne (64), so the two chat layouts
            /// do not share a line height.
            /// </summary>
            public const float ChatLigneHauteur = 48f;
            public const float ChatReserveHeure = 64f;
            public const float ChatQuatreHauteur = 344f;
            public const float RecuMontantX = 656f;
            public const float RecuMontantLargeur = 152f;
            public const float SocleRecompenses = 344f;
            /// <summary>
            /// SocleDeblocage, at 480, is the largest socle value in this class, above SocleClasse
            /// at 352 and SocleRecompenses at 344.
            /// </summary>
            public const float SocleDeblocage = 480f;
            public const float SceneRecompenses = 288f;
            public const float SceneDeblocageHauteur = 280f;
            public const float SceneDeblocageRemonte = 32f;
            public const float DeblocageContinuerLargeur = 264f;
            public const float DeblocageContinuerHauteur = 72f;
        }

        public static class Accents
        {
            /// <summary>
            /// The five base accents are declared before their pale forms on purpose. Static
            /// initializers run top to bottom, and a Pale call placed above its source would read
            /// default(Color), which is all zero.
            /// </summary>
            public static readonly Color Corail = Hex("#FF8B8B", 1f);
            public static readonly Color Menthe = Hex("#7ED957", 1f);
            public static readonly Color Lavande = Hex("#B96CFF", 1f);
            public static readonly Color Cyan = Hex("#4DD6E0", 1f);
            public static readonly Color Orange = Hex("#FFB36B", 1f);

            /// <summary>
            /// Each pale accent is computed once, at type initialization, from the base colour
            /// declared above it.
            /// </summary>
            public static readonly Color CorailPale = Pale(Corail);
            public static readonly Color MenthePale = Pale(Menthe);
            public static readonly Color LavandePale = Pale(Lavande);
            public static readonly Color CyanPale = Pale(Cyan);
            public static readonly Color OrangePale = Pale(Orange);

            /// <summary>
            /// Both methods build a new array on every call, so changing a returned array leaves
            /// the fields alone. Tous and Noms list the same five accents in the same order, so
            /// index i of each refers to the same colour.
            /// </summary>
            public static Color[] Tous() { return new[] { Corail, Menthe, Lavande, Cyan, Orange }; }
            public static string[] Noms() { return new[] { "Corail", "Menthe", "Lavande", "Cyan", "Orange" }; }
        }

        public static class Rarete
        {
            /// <summary>
            /// Common, uncommon and rare copy existing UI2Clair colours. Epique reads
            /// Accents.Lavande, which initializes Accents first if it has not run yet.
            /// </summary>
            public static readonly Color Commun = TeinteBord;
            public static readonly Color PeuCommun = Succes;
            public static readonly Color Rare = Bleu;
            public static readonly Color Epique = Accents.Lavande;
            /// <summary>
            /// Legendaire must stay above LegendairePale, which calls Pale on it. With the order
            /// reversed, Pale would receive an all-zero colour.
            /// </summary>
            public static readonly Color Legendaire = Hex("#F29A2E", 1f);

            public static readonly Color CommunPale = Teinte;
            public static readonly Color PeuCommunPale = SuccesPale;
            public static readonly Color RarePale = BleuPale;
            public static readonly Color EpiquePale = Accents.LavandePale;
            public static readonly Color LegendairePale = Pale(Legendaire);

            /// <summary>Convention de rang des créatures : 1 = commun, ascendant jusqu'à 5.</summary>
            public static Color De(int rang)
            {
                // Only ranks 2 to 5 have their own case, and every other int falls to Commun. For
                // example, De(4) returns Epique, while De(1), De(0), De(−3) and De(7) all return
                // Commun.
                switch (rang)
                {
                    case 2: return PeuCommun;
                    case 3: return Rare;
                    case 4: return Epique;
                    case 5: return Legendaire;
                    default: return Commun;
                }
            }

            public static Color PaleDe(int rang)
            {
                // Same rank mapping as De, returning the pale set. PaleDe(5) returns
                // LegendairePale, and any rank outside 2 to 5 returns CommunPale.
                switch (rang)
                {
                    case 2: return PeuCommunPale;
                    case 3: return RarePale;
                    case 4: return EpiquePale;
                    case 5: return LegendairePale;
                    default: return CommunPale;
                }
            }

            /// <summary>
            /// The chip background and ink both come from EcransR4E, given the full rarity colour
            /// rather than a rank.
            /// </summary>
            public static Color FondDuChip(Color rarete) { return EcransR4E.ChipRareteFond(rarete); }
            /// <summary>
            /// Resolves the rank through De first. FondDuChipDe(3) passes Rare to FondDuChip, and
            /// FondDuChipDe(9) passes Commun.
            /// </summary>
            public static Color FondDuChipDe(int rang) { return FondDuChip(De(rang)); }
            public static Color EncreDuChip(Color rarete) { return EcransR4E.ChipRareteEncre(rarete); }

            /// <summary>
            /// Ordered by rank, so Noms()[rang − 1] names the colour De(rang) returns for ranks 1
            /// to 5. A new array is built on each call.
            /// </summary>
            public static string[] Noms() { return new[] { "Commun", "PeuCommun", "Rare", "Epique", "Legendaire" }; }
        }

        public static class Creation3
        {
            /// <summary>
            /// Mixes small fractions, such as StageDecalage, Voile, SocleVideDecalage and
            /// NomPlaqueBlanc, with larger layout values. The negative sign of StageDecalage is
            /// part of the value.
            /// </summary>
            public const float StageDecalage = -0.058f;
            public const float Voile = 0.08f;
            public const float CreationSceneHauteur = 344f;
            public const float CreationSceneHaut = 96f;
            public const float SocleVideRayon = 1.5f;
            public const float SocleVideDecalage = 0.010f;
            public const float DetailGlypheX = 152f;
            public const float DetailLibelleX = 208f;
            public const float DetailGlyphe = 48f;
            public const float NomPlaqueBlanc = 0.94f;
            public const float SuggestionTexte = 176f;
            public const float PetitTexte = 20f;
            public const float JetonsMascotteX = 1744f;
            public const float JetonsMascotteY = 864f;
            public const float JetonsMascotte = 256f;
            public static readonly Vector2 HaloSocleVide = new Vector2(192f, 400f);
            /// <summary>
            /// Shares x 608 with ForgeFil further down but is taller, at 112 against 88.
            /// </summary>
            public static readonly Vector2 ForgeFilBoite = new Vector2(608f, 112f);
            public static readonly Vector2 VueCompagnon = new Vector2(336f, 304f);
            // Brique J
            public static readonly Color Verre = new Color(1f, 1f, 1f, 0.68f);
            public static readonly Color Interieur = new Color(0.96f, 0.98f, 1f, 0.88f);
            /// <summary>
            /// Inside Creation3, the simple name Vitrine resolves to this Color field, not to the
            /// Vitrine class. Code here must write UI2Clair.Vitrine to reach the class.
            /// </summary>
            public static readonly Color Vitrine = new Color(1f, 1f, 1f, 0.10f);
            public const float VueLaurier = 64f;
            public static readonly Vector2 VueCarte = new Vector2(640f, 648f);
            public static readonly Vector2 VuePosition = new Vector2(1312f, -508f);
            public static readonly Vector2 VueMedaille = new Vector2(336f, 336f);
            public static readonly Vector2 VueScene = new Vector2(400f, 184f);
            public const float VueNomCorps = 38f;
            public const float NuanceRayon = 10f;
            public const float GalerieBarreY = 340f;
            public const float GalerieBarreLargeur = 256f;
            public const float DetailFiletX = 472f;
            public const float DetailFiletLargeur = 152f;
            public const float DetailGauche = 144f;
            public const float DetailSceneRetrait = 80f;
            public const float JetonsBadgeY = 52f;
            public const float JetonsNomY = 120f;
            public const float JetonsPromesseY = 152f;
            public const float JetonsCitationY = 184f;
            /// <summary>
            /// The Jetons y offsets rise in order: 52, 120, 152, 184, 320, 692 and 784. Each is
            /// below JetonsHauteur (856).
            /// </summary>
            public const float JetonsDisqueY = 320f;
            public const float JetonsPiedY = 692f;
            public const float JetonsBoutonsY = 784f;
            public const float JetonsHauteur = 856f;
            public const float CreationJetonsTuileHaut = 48f;
            public const float CreationJetonsTitreY = 24f;
            public const float ChampCompteurLargeur = 136f;
            public const float ForgeEtapeCote = 52f;
            public const float ForgeEtapeTexteY = 60f;
            public const float GalerieOngletsLargeur = 536f;
            public const float GalerieTitreX = 128f;
            public const float GalerieRechercheCorps = 26f;
            public const float VueCompagnonY = 824f;
            public const float Titre = 60f;
            public const float TitreDetail = 48f;
            public const float Corps = 26f;
            public const float Petit = 22f;
            public const float EnTete = 32f;
            public const float Geste = 38f;
            public const float Rayon = 36f;
            public const float RayonInterne = 22f;
            public const float Lisere = 3f;
            public const float OmbreAlpha = 0.14f;
            /// <summary>
            /// The badge sizes decrease from Badge 112 through BadgeCompact 100 and BadgeCout 72 to
            /// BadgePalier 62.
            /// </summary>
            public const float Badge = 112f;
            public const float BadgeCompact = 100f;
            public const float BadgePalier = 62f;
            public const float BadgeCout = 72f;
            public const float SuggestionH = 76f;
            public const float SuggestionCorps = 20f;
            public const float SuggestionArt = 56f;
            public const float VueMedailleY = 220f;
            public const float VuePalierY = 416f;
            public const float VueFiletY = 484f;
            public const float VueCoeursY = 572f;
            public const float VueSceneX = 256f;
            public const float VueSceneY = 818f;
            public const float VueAuteurX = 744f;
            public const float VueAuteurY = 192f;
            public const float VueBoutonY = 936f;
            public const float VueFermerX = 1136f;
            public const float VueBoutonLargeur = 288f;
            public const float VueChevron = 92f;
            public const float JetonsLargeur = 1200f;
            public const float JetonsHaut = 128f;
            public const float JetonsColonnesH = 448f;
            public const float JetonsDisque = 224f;
            public const float JetonsTitreY = 64f;
            public const float JetonsContenuY = 120f;
            public const float JetonsPiedH = 88f;
            public const float JetonsGesteH = 76f;
            public static readonly Vector2 GalerieIllustration = new Vector2(448f, 336f);
            public static readonly Vector2 GalerieEtat = new Vector2 (688f, 464f);
            public static readonly Vector2 GalerieFantome = new Vector2(248f, 248f);
            public const float GalerieArtY = 180f;
            /// <summary>
            /// A mostly transparent tint, with alpha 0.24.
            /// </summary>
            public static readonly Color Fantome = new Color(0.65f, 0.68f, 0.79f, 0.24f);
            public const float GaleriePhraseY = 366f;
            public const float GaleriePhraseH = 80f;
            public const float GalerieFantomeMarge = 24f;
            /// <summary>
            /// The step of 264 exceeds the GalerieFantome size of 248 by 16. The image inside
            /// measures 172.
            /// </summary>
            public const float GalerieFantomePas = 264f;
            public const float GalerieFantomeImage = 172f;
            public const float GalerieApercuH = 192f;
            public const float GalerieApercuY = 212f;
            public const float DetailHaut = 304f;
            // Retouches de la vue détaillée
            public static readonly Vector2 DetailEnTete = new Vector2(752f, 120f);
            public static readonly Vector2 DetailCarte = new Vector2(784f, 640f);
            public const float DetailColonneX = 1208f;
            public const float DetailColonneHaut = 252f;
            public const float DetailCase = 88f;
            public const float DetailNomY = 520f;
            public static readonly Vector2 DetailScene = new Vector2(624f, 400f);
            public const float DetailActionsY = 936f;
            public static readonly Vector2 DetailPlaque = new Vector2(400f, 80f);
            public const float DetailTeinte = 60f;
            public static readonly Vector2 ForgeCloche = new Vector2(400f, 400f);
            public static readonly Vector2 ForgeSocle = new Vector2(624f, 264f);
            public static readonly Vector2 ForgeMascotte = new Vector2(368f, 368f);
            public const float ForgeClocheY = 390f;
            public const float ForgeSocleY = 584f;
            public const float ForgeMascotteY = 556f;
            /// <summary>
            /// Both forge mascots share ForgeMascotteY (556) and the 368 by 368 ForgeMascotte size,
            /// and differ only in x: 472 and 1512.
            /// </summary>
            public const float ForgeMascotteGaucheX = 472f;
            public const float ForgeMascotteDroiteX = 1512f;
            public const float ForgeTitre = 56f;
            public const float ForgePourcentX = 156f;
            public const float ForgeJaugeLargeur = 286f;
            public const float ForgeJaugeY = -16f;
            public static readonly Vector2 ForgeFil = new Vector2(608f, 88f);
            public const float ForgeFilX = -96f;
            public const float ForgeFilY = 64f;
            public static readonly Vector2 ForgeChip = new Vector2(192f, 72f);
            public const float ForgeChipX = 368f;
            public const float ForgeChipY = 60f;
            public const float ForgeFileY = 164f;
            public const float ForgeGesteY = 228f;
            public const float RevelTitre = 56f;
            public static readonly Vector2 RevelRayons = new Vector2(672f, 480f);
            public static readonly Vector2 RevelScene = new Vector2(504f, 264f);
            public const float RevelEmbleme = 176f;
            public const float RevelEmblemeY = 112f;
            public const float RevelRayonsY = 302f;
            public const float RevelPlaqueY = 494f;
            public const float RevelSceneY = 266f;
            public const float RevelGarder = 640f;
        }

        public static class HubReprise
        {
            /// <summary>
            /// Lisere is 3 here and in Creation3. The two are separate constants, so changing one
            /// leaves the other.
            /// </summary>
            public const float RayonArt = 24f;
            public const float Lisere = 3f;
            /// <summary>
            /// SocleContact (0.16) and SocleFace (0.60) are fractions, and SocleAspect (3.3) is a
            /// ratio. The socle heights below are per screen.
            /// </summary>
            public const float SocleAspect = 3.3f;
            public const float SocleContact = 0.16f;
            public const float SocleFace = 0.60f;
            /// <summary>
            /// Of the per-screen socle values, SocleAccueil at 600 is the largest and SocleSiege at
            /// 280 the smallest.
            /// </summary>
            public const float SocleAccueil = 600f;
            public const float SocleSiege = 280f;
            public const float SocleCreatures = 504f;
            public const float SocleCollection = 560f;
            public const float SoclePasse = 352f;
            public const float SocleBoutique = 344f;
            public const float PetitSeuil = 180f;
            public const float SiegeDescente = 40f;
            public const float UrgenceLargeur = 248f;
            public const float NomPetit = 14f;
            public const float Nom = 16f;
            public const float StatutCorps = 20f;
            public const float Prix = 26f;
            public const float ChipRareteCorps = 22f;
            public const float StatutBas = 12f;
            public const float MouvementBas = 132f;
            public const float MouvementHauteur = 80f;
            public const float DecorAlpha = 0.92f;
            public const float ChatAlpha = 0.66f;
            public const float CartoucheHaut = 48f;
            public const float CartoucheTexteX = 250f;
            public const float Laurier = 198f;
            public const float PalierLibelleY = 44f;
            public const float DescriptionHauteur = 64f;
            public static readonly Vector2 StatutEquipe = new Vector2(168f, 42f);
            public static readonly Vector2 ChipVedette = new Vector2(188f, 40f);
            public static readonly Color BanniereHaut = Hex("#D7BFFF", 1f);
            public static readonly Color BanniereBas = Hex("#F0E2FB", 1f);
            /// <summary>
            /// Both card colours are partly transparent, with alpha 0.66 at the top and 0.70 at the
            /// bottom.
            /// </summary>
            public static readonly Color CarteHaut = Hex("#F8FBFF", 0.66f);
            public static readonly Color CarteBas = Hex("#FFFCF6", 0.70f);
            /// <summary>
            /// OrHaut and OrBas both read Primaire, so the pair holds one identical colour.
            /// </summary>
            public static readonly Color OrHaut = Primaire;
            public static readonly Color OrBas = Primaire;
        }
    }
}
