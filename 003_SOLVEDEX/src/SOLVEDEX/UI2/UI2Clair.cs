/*
 * Declares named numbers, flags and short strings as const members of the static class UI2Clair in
 * the SOLVEDEX.UI2 namespace, so every value is fixed at compile time and read through the class
 * name. The members declared here are all constants: there are no methods, no instances, no
 * mutable state and no call order. Most values are independent literals. A few are expressions
 * over other members (MedailleCout, PlancheLargeur, RayonRechargeInterieur, LigneLiaisonEcart,
 * ReadySoulignement, PrepLigneHauteur and the Suppr spacings), so editing the source constant
 * moves them too. C# copies const values into each compiled caller, so a changed value reaches
 * another assembly only after that assembly is rebuilt.
 */
namespace SOLVEDEX.UI2
{
    public static partial class UI2Clair
    {
        /// <summary>
        /// MarqueV2c is the first of seventeen Marque string constants in the class. Each value is
        /// its name's suffix in lower case, then a hyphen and a number, and all seventeen values
        /// differ. The == operator on C# strings is ordinal and case-sensitive, so "V2C-1" would
        /// not equal this value.
        /// </summary>
        public const string MarqueV2c = "v2c-1";
        /// <summary>
        /// BlasonDeModeLarge (224) and BlasonDeModeLargeTrios (140) are separate literals from
        /// BlasonDeMode (120), which is declared much later. Resizing either of them leaves
        /// BlasonDeMode and its derived BlasonBoomerangs unchanged, and resizing BlasonDeMode does
        /// not touch these two.
        /// </summary>
        public const float BlasonDeModeLarge = 224f;
        public const float BlasonDeModeLargeTrios = 140f;
        /// <summary>
        /// The f suffixes make 45f / 100f fold at compile time to the float 0.45. Written as 45 /
        /// 100 it would be integer division giving 0 before any conversion to float. As a worked
        /// number, 224 × 0.45 = 100.8.
        /// </summary>
        public const float BlasonHauteurFraction = 45f / 100f;
        /// <summary>
        /// These three Largeur values are plain ratios below 1, not sizes. Multiplying 224 by 0.44,
        /// 0.27 and 0.7 gives 98.56, 60.48 and 156.8.
        /// </summary>
        public const float BlasonTeteLargeur = 0.44f;
        public const float BlasonCraneLargeur = 0.27f;
        public const float BlasonBoomerangsLargeur = 0.7f;
        /// <summary>
        /// The Blason Y values carry different signs: BlasonTeteY (-0.02) and
        /// BlasonBoomerangsYFraction (-0.44) are negative, while BlasonCraneYFraction (0.07) and
        /// BlasonEclatYFraction (0.12) are positive. A product with a positive size keeps the sign;
        /// for example, 224 × -0.02 = -4.48.
        /// </summary>
        public const float BlasonTeteY = -2f / 100f;
        public const float BlasonCraneYFraction = 7f / 100f;
        public const float BlasonBoomerangsYFraction = -44f / 100f;
        /// <summary>
        /// BlasonBoomerangsPart holds 0.55, the same value as ReglagesGlypheFraction and
        /// SocialGlypheFraction further down. All three are separate literals, so changing one does
        /// not change the others.
        /// </summary>
        public const float BlasonBoomerangsPart = 55f / 100f;
        /// <summary>
        /// BlasonEclatV2c (36) is independent of BlasonEclat (40) and BlasonEclatAir declared near
        /// BlasonDeMode. Neither references the other.
        /// </summary>
        public const float BlasonEclatV2c = 36f;
        public const float BlasonEclatYFraction = 12f / 100f;
        /// <summary>
        /// ColonneSalonHautV2c (228) sits beside two other independent literals, ColonneSalonHaut
        /// (208) and ColonneSalonHautMesure (240). Together with ColonneSalonHauteurV2c (636) it
        /// reaches 864, below EcranHauteur (1080).
        /// </summary>
        public const float ColonneSalonHautV2c = 228f;
        public const float ColonneSalonHauteurV2c = 636f;
        /// <summary>
        /// SalonResumeLignesMax is typed float (3f), unlike int line limits such as ToastLignesMax
        /// or FicheDescriptionLignesMax. Comparing it with an int promotes the int to float, and
        /// using it as an array length or loop bound of type int needs an explicit cast.
        /// </summary>
        public const float SalonResumeLignesMax = 3f;
        public const float SalonFiletMode = 80f;
        public const float RejoindreCaseRayon = 24f;
        public const float LiaisonGlyphe = 32f;
        public const float OnboardingTitreArc = 11f;
        public const float HaloTitreMargeFin = 40f;
        /// <summary>
        /// MarqueV3 through MarqueV2b continue the Marque strings. Their declaration order has no
        /// effect, because const members can be read in any order and their values never change at
        /// runtime.
        /// </summary>
        public const string MarqueV3 = "v3-4";
        public const string MarqueV3b = "v3b-8";
        public const string MarqueV3c = "v3c-1";
        public const string MarqueR2D = "r2d-12";
        public const string MarqueR4B = "r4b-1";
        public const string MarqueR2F = "r2f-8";
        public const string MarqueR2C = "r2c-9";
        public const string MarqueR4C = "r4c-5";
        public const string MarqueB5b = "b5b-2";
        public const string MarqueF2 = "f2-7";
        public const string MarqueR2S = "r2s-1";
        public const string MarqueR2B = "r2b-19";
        public const string MarqueR4D = "r4d-1";
        public const string MarqueR4E = "r4e-2";
        public const string MarqueV2a = "v2a-12";
        public const string MarqueV2b = "v2b-1";
        /// <summary>
        /// PseudoPlancher is a plain float literal (15). No other constant in the class is defined
        /// from it.
        /// </summary>
        public const float PseudoPlancher = 15f;
        /// <summary>
        /// The Fin Y values are independent literals. Each Equipe variant is larger than its plain
        /// counterpart (FinTitreEquipeY 188 against FinTitreY 128, FinCouronneEquipeY 72 against
        /// FinCouronneY 48), so moving the plain value does not move the Equipe one.
        /// </summary>
        public const float FinTitreY = 128f;
        public const float FinTitreEquipeY = 188f;
        public const float FinCouronneY = 48f;
        public const float FinCouronneEquipeY = 72f;
        public const float FinEquipeTitreInterieurY = 56f;
        public const float FinEquipeObjectifInterieurY = 112f;
        /// <summary>
        /// FinTitreCorps (104) and FinTitreEquipeCorps (100) differ by 4. FinTableTitreCorps (48)
        /// is under half of either.
        /// </summary>
        public const float FinTitreCorps = 104f;
        public const float FinTitreEquipeCorps = 100f;
        public const float FinEclatBouton = 32f;
        public const float FinBarreRetraitDroite = 24f;
        public const float FinTableTitreCorps = 48f;
        public const float FinTableObjectifY = 144f;
        /// <summary>
        /// ResumePortraitGrand (80) is a separate literal from ResumePortrait (48), declared
        /// further down, and from Portrait (72). Changing one size leaves the others where they
        /// are.
        /// </summary>
        public const float ResumeLigneHaute = 88f;
        public const float ResumePortraitGrand = 80f;
        public const float DeblocageVedetteDescente = 16f;
        /// <summary>
        /// BulleMargeCote (16) and BulleMargeHaut (12) equal Espace4 and Espace3 by value but are
        /// written as literals. Retuning the Espace scale does not move them.
        /// </summary>
        public const float BulleMargeCote = 16f;
        public const float BulleMargeHaut = 12f;
        public const float BulleBandeHeure = 24f;
        public const float BulleJourHeure = 4f;
        public const float BulleSignalerCote = 32f;
        public const float BulleSignalerRetrait = 8f;
        public const float SeparateurDeFilHauteur = 32f;
        /// <summary>
        /// ComposerBouton (56) matches BoutonM by value only. ComposerEcart (8), on the next line,
        /// is read by ReadySoulignementY, so changing it also shifts that Ready value.
        /// </summary>
        public const float ComposerBouton = 56f;
        public const float ComposerEcart = 8f;
        /// <summary>
        /// MenuRapide and MenuDeLigne share the same Retrait (8) and Item (56) values but have
        /// different widths (280 against 240). Every one of these is its own literal, so aligning
        /// or splitting the two menus means editing each constant.
        /// </summary>
        public const float MenuRapideLargeur = 280f;
        public const float MenuRapideRetrait = 8f;
        public const float MenuRapideItem = 56f;
        public const float HudJourDeGroupe = 32f;
        public const float EnteteSectionHauteur = 48f;
        public const float EnteteSectionChevron = 24f;
        public const float MenuDeLigneLargeur = 240f;
        public const float MenuDeLigneRetrait = 8f;
        public const float MenuDeLigneItem = 56f;
        public const float MenuDeLigneGlyphe = 24f;
        /// <summary>
        /// ListeVirtuelleReserve is an int (2), not a float like its neighbours. Arithmetic mixing
        /// it with a float constant promotes it to float, while arithmetic with other ints stays
        /// integral.
        /// </summary>
        public const int ListeVirtuelleReserve = 2;
        /// <summary>
        /// The Espace scale keeps one rule: EspaceN equals N × 4 for every member shown (Espace1 =
        /// 4, Espace3 = 12, Espace12 = 48, Espace16 = 64). Only steps 1, 2, 3, 4, 6, 8, 12 and 16
        /// are declared. A new step that follows the naming would hold N × 4.
        /// </summary>
        public const float Espace1 = 4f;
        /// <summary>
        /// Espace2 is read by SupprListeEcart, so changing it from 8 also changes that Suppr
        /// spacing.
        /// </summary>
        public const float Espace2 = 8f;
        public const float Espace3 = 12f;
        public const float Espace4 = 16f;
        public const float Espace6 = 24f;
        public const float Espace8 = 32f;
        public const float Espace12 = 48f;
        public const float Espace16 = 64f;
        /// <summary>
        /// RayonCarte (28) exceeds RayonCarteInterne (20) by 8. RayonModale (35) is the only odd
        /// value among these Rayon constants.
        /// </summary>
        public const float RayonCarte = 28f;
        public const float RayonCarteInterne = 20f;
        /// <summary>
        /// RayonTuile is read by RayonRechargeInterieur, which adds RechargeInterieurRetrait: 16 +
        /// 8 = 24. Raising RayonTuile to 20 would make it 28.
        /// </summary>
        public const float RayonTuile = 16f;
        public const float RayonChip = 12f;
        public const float RayonInfobulle = 20f;
        public const float RayonModale = 35f;
        public const float RayonKeycap = 8f;
        /// <summary>
        /// IconeLibreCarte (40) and IconeOngletMin (26) are sizes. The IconeFraction values that
        /// follow are ratios below 1.
        /// </summary>
        public const float IconeLibreCarte = 40f;
        public const float IconeOngletMin = 26f;
        /// <summary>
        /// 3f / 5f folds to 0.6; as integer division 3 / 5 would be 0. For a 76 size such as
        /// Onglet, 76 × 0.6 = 45.6.
        /// </summary>
        public const float IconeFractionOnglet = 3f / 5f;
        /// <summary>
        /// IconeFractionBouton and IconeFractionLigne both fold to 21f / 50f = 0.42 but are
        /// separate constants, so changing one leaves the other at 0.42. For example, 56 × 0.42 =
        /// 23.52.
        /// </summary>
        public const float IconeFractionBouton = 21f / 50f;
        public const float IconeFractionLigne = 21f / 50f;
        /// <summary>
        /// 31f / 50f folds to 0.62, the largest of the IconeFraction ratios. Applied to 56 it gives
        /// 34.72.
        /// </summary>
        public const float IconeFractionCommande = 31f / 50f;
        /// <summary>
        /// IconeLibre (57.12) is not a whole number, unlike the sizes around it. As a float literal
        /// it is stored as the nearest binary float rather than exactly 57.12.
        /// </summary>
        public const float IconeLibre = 57.12f;
        /// <summary>
        /// PastilleCoche is read by SupprLigneEcart, SupprLigneRetrait and SupprPageEcart, each set
        /// to PastilleCoche / 3f. At 36 that gives 12. Setting it to 40 would make all three
        /// 13.333…
        /// </summary>
        public const float PastilleCoche = 36f;
        public const float MedailleRang = 40f;
        public const float DoodleEclat = 48f;
        /// <summary>
        /// DoodleEtincelle is read by SuccesFantomeMarge, so the two stay equal (24) as long as
        /// that definition stands.
        /// </summary>
        public const float DoodleEtincelle = 24f;
        public const float MascotteJouer = 104f;
        public const float NomDeCarte = 16f;
        /// <summary>
        /// LisereLargeur (2) and AnneauFocus (3) are the smallest sizes in this block.
        /// LisereCarteClaire and LisereModale declared later are independent literals with values 2
        /// and 3.
        /// </summary>
        public const float LisereLargeur = 2f;
        public const float AnneauFocus = 3f;
        /// <summary>
        /// The Bouton sizes rise S &lt; M &lt; L &lt; XL (40, 56, 96, 144). Nothing enforces that
        /// order, so an edit can break it silently.
        /// </summary>
        public const float BoutonS = 40f;
        public const float BoutonM = 56f;
        public const float BoutonL = 96f;
        public const float BoutonXL = 144f;
        public const float PiluleInvite = 70f;
        public const float ParticuleEtoile = 28f;
        public const float ParticuleEclat = 22f;
        /// <summary>
        /// OngletInsert (8) and LigneReglageGouttiere (12) are separate from the larger Onglet (76)
        /// and LigneReglage (136) sizes that follow.
        /// </summary>
        public const float OngletInsert = 8f;
        public const float LigneReglageGouttiere = 12f;
        public const float Onglet = 76f;
        public const float LigneReglage = 136f;
        public const float TuileIcone = 56f;
        public const float Pastille = 22f;
        /// <summary>
        /// The display sizes run DisplayBouton 68 &gt; Display 64 &gt; DisplayPetit 56, and the
        /// title sizes run Titre 36 &gt; TitrePetit 28. DisplayFinDeMatch (80) and DisplaySousEcran
        /// (72), declared further down, are larger than all of them.
        /// </summary>
        public const float DisplayBouton = 68f;
        public const float Display = 64f;
        public const float DisplayPetit = 56f;
        public const float Titre = 36f;
        public const float TitrePetit = 28f;
        public const float BoutonGrand = 28f;
        public const float OngletTexte = 22f;
        public const float Libelle = 20f;
        public const float LibelleCapitales = 27f;
        public const float Corps = 18f;
        public const float Legende = 14f;
        public const float Manuscrit = 26f;
        public const float Secondaire = 24f;
        /// <summary>
        /// EncreMinimaleDesConcepts (9) is the smallest value in this typography run. The nearest
        /// others are Legende (14) and Corps (18).
        /// </summary>
        public const float EncreMinimaleDesConcepts = 9f;
        public const float DisplayFinDeMatch = 80f;
        public const float DisplaySousEcran = 72f;
        public const float CorpsModale = 26f;
        /// <summary>
        /// EspacementCapitales (6) is a float like the sizes around it. It is not tied to any
        /// Espace step.
        /// </summary>
        public const float EspacementCapitales = 6f;
        /// <summary>
        /// OpaciteVerrePanneau, VerreModaleOpacite and VerrePanneauOpacite all hold 0.68, and
        /// FlouPanneau and VerrePanneauFlou both hold 12. They are independent literals, so editing
        /// one leaves its twin unchanged.
        /// </summary>
        public const float OpaciteVerrePanneau = 0.68f;
        public const float FlouPanneau = 12f;
        /// <summary>
        /// VerrePanneauSurMobile is a const bool. An if on it is a constant condition: the compiler
        /// can mark the branch it never takes as unreachable. Flipping the value takes effect in a
        /// caller only after that caller is recompiled.
        /// </summary>
        public const bool VerrePanneauSurMobile = true;
        /// <summary>
        /// The pyramid divisors and descent counts are ints: 4 and 1 for the Mobile variants, 2 and
        /// 2 otherwise. Dividing an int by them truncates; for example, 1081 / 2 = 540 and 1080 / 4
        /// = 270.
        /// </summary>
        public const int VerreMobileDiviseurPyramide = 4;
        public const int VerreDiviseurPyramide = 2;
        public const int VerreMobileDescentes = 1;
        public const int VerreDescentes = 2;
        /// <summary>
        /// 11f / 10f folds to 1.1, while 11 / 10 as integers would be 1. The float result is the
        /// nearest representable value, not exactly 1.1.
        /// </summary>
        public const float VerreMobileFacteurEcart = 11f / 10f;
        /// <summary>
        /// VerreMobileBudgetImageMs is a float (25), while the three window counts after it are
        /// ints. VerreMobileFenetreImages (90) minus VerreMobileEchauffementImages (60) equals
        /// VerreMobileStabiliteImages (30), but each is written as its own literal.
        /// </summary>
        public const float VerreMobileBudgetImageMs = 25f;
        public const int VerreMobileEchauffementImages = 60;
        public const int VerreMobileFenetreImages = 90;
        public const int VerreMobileStabiliteImages = 30;
        /// <summary>
        /// VerreMobileStabiliteSecondes (1.5) is the only fractional value in this Mobile group.
        /// Mixing it with the int counts yields float arithmetic.
        /// </summary>
        public const float VerreMobileStabiliteSecondes = 1.5f;
        /// <summary>
        /// VerrePanneauEnQualiteBasse is another const bool, so conditions on it are constant in
        /// each compiled caller. NiveauxDeQualiteMin, on the next line, is an int (3).
        /// </summary>
        public const bool VerrePanneauEnQualiteBasse = true;
        public const int NiveauxDeQualiteMin = 3;
        /// <summary>
        /// The VerreModale opacities rise VerreModaleOpacite 0.68 &lt; VerreModaleLeger 0.72 &lt;
        /// VerreModaleDenseOpacite 0.88. VerreModaleFlou (24) is twice VerrePanneauFlou (12) by
        /// value only.
        /// </summary>
        public const float VerreModaleOpacite = 0.68f;
        public const float VerreModaleDenseOpacite = 0.88f;
        public const float VerreModaleLeger = 0.72f;
        public const float VerreModaleFlou = 24f;
        public const float VerrePanneauOpacite = 0.68f;
        public const float VerrePanneauFlou = 12f;
        /// <summary>
        /// PopSelection (160), GlissementOnglet (220) and EclatDoodle (400) are plain float
        /// literals. No other constant is derived from them.
        /// </summary>
        public const float PopSelection = 160f;
        public const float GlissementOnglet = 220f;
        public const float EclatDoodle = 400f;
        /// <summary>
        /// MargeEcran is 88. Taken from both sides of EcranLargeur it leaves 1920 − 2 × 88 = 1744,
        /// wider than OngletsLargeur (1412).
        /// </summary>
        public const float MargeEcran = 88f;
        public const float DisqueTitre = 128f;
        public const float IconeTitre = 80f;
        public const float MargeHaut = 40f;
        /// <summary>
        /// OngletsHaut (190) plus OngletsHauteur (92) reaches 282, which is 22 below
        /// PanneauReglagesHaut (304).
        /// </summary>
        public const float OngletsHaut = 190f;
        public const float OngletsHauteur = 92f;
        public const float OngletsLargeur = 1412f;
        public const float PanneauReglagesRetraitV = 24f;
        /// <summary>
        /// LignesVisiblesReglages is an int (4). Multiplying it by a float such as LigneReglage
        /// (136) promotes it to float and gives 544f.
        /// </summary>
        public const int LignesVisiblesReglages = 4;
        public const float PanneauReglagesHaut = 304f;
        public const float PiedReglagesBas = 107f;
        public const float PiedReglagesEcart = 16f;
        public const float AirCtaPrimaire = 116f;
        public const float AirCtaSecondaire = 16f;
        public const float CurseurPoignee = 32f;
        /// <summary>
        /// CarteProfilX (307) and CarteProfilY (98) are independent coordinates, unrelated to HudX
        /// (398) and HudY (70) further down.
        /// </summary>
        public const float CarteProfilX = 307f;
        public const float CarteProfilY = 98f;
        /// <summary>
        /// OmbreCarteAlphaClaire (0.14) lies between 0 and 1, unlike OmbreCarteHauteurMax (120)
        /// beside it. LisereCarteClaire (2) equals LisereLargeur only by value.
        /// </summary>
        public const float OmbreCarteHauteurMax = 120f;
        public const float OmbreCarteAlphaClaire = 0.14f;
        public const float LisereCarteClaire = 2f;
        public const float ChevronCarteProfil = 24f;
        public const float BarreXpProfil = 160f;
        public const float BarreXpProfilHauteur = 14f;
        public const float ResumeDeSaisonY = 204f;
        public const float DisqueSaison = 56f;
        /// <summary>
        /// HudX and HudY are plain coordinates (398, 70). PasHudAcces (80) and IconeAcces (46)
        /// below are separate literals, not computed from them.
        /// </summary>
        public const float HudX = 398f;
        public const float HudY = 70f;
        public const float NavBasseCentre = 82f;
        public const float Portrait = 72f;
        public const float PortraitSiege = 96f;
        public const float BarreProgression = 12f;
        public const float DisqueRecompense = 24f;
        public const float IconeMonnaie = 44f;
        public const float IconeAcces = 46f;
        public const float BoutonIcone = 48f;
        public const float PasHudAcces = 80f;
        public const float PastilleCompteur = 20f;
        public const float TuileIconeCarte = 48f;
        public const float TuileChat = 56f;
        public const float CarteModeHauteur = 80f;
        public const float DoodleVedetteRetrait = 40f;
        public const float DoodleVedetteHaut = 96f;
        public const float MascotteCoin = 224f;
        /// <summary>
        /// CibleTactile holds 44, the same as IconeMonnaie, BoutonPlusCredits and FactureCoin.
        /// These are independent literals.
        /// </summary>
        public const float CibleTactile = 44f;
        /// <summary>
        /// PlaqueVedetteY is negative (-259), so adding it to a positive coordinate moves the
        /// result the opposite way from the positive Y values around it.
        /// </summary>
        public const float PlaqueVedetteY = -259f;
        /// <summary>
        /// SiegeEcart (700), SiegeEscouadeRendue (360) and SiegeEcartMin (18) are independent.
        /// SiegesAvecScene3D, below, is an int (5) rather than a size.
        /// </summary>
        public const float SiegeEcart = 700f;
        public const float SiegeEscouadeRendue = 360f;
        public const float SiegeEcartMin = 18f;
        public const int SiegesAvecScene3D = 5;
        public const float SiegeLibreBouton = 72f;
        public const float SiegeLibreGlyphe = 36f;
        public const float SiegeLibreEnvol = 12f;
        public const float JouerLargeur = 500f;
        public const float CarteModeY = 133f;
        public const float CarteModeLargeurConcept = 488f;
        public const float AnnonceLargeur = 1000f;
        public const float InfobulleLargeur = 320f;
        public const float BandeHauteur = 56f;
        /// <summary>
        /// MargeHub (64) and MargeHubDroite (50) differ, so the two sides are not symmetric. Each
        /// must be edited on its own.
        /// </summary>
        public const float MargeHub = 64f;
        public const float MargeHubDroite = 50f;
        public const float DisqueTitreHub = 72f;
        public const float IconeTitreHub = 40f;
        public const float FiltresHaut = 112f;
        public const float ActionsY = 140f;
        public const float VitrineHaut = 190f;
        public const float VitrineSceneHaut = 56f;
        public const float VitrinePlaqueY = 497f;
        public const float CouronnePlaque = 22f;
        public const float DoodleManuscritRotation = 8f;
        public const float FicheLigneHauteur = 40f;
        public const float VitrineFicheDescriptionHauteur = 64f;
        /// <summary>
        /// VitrineCreaturesX and MargeCreaturesDroite both hold 120 but are separate literals, so
        /// changing one side does not change the other.
        /// </summary>
        public const float VitrineCreaturesX = 120f;
        public const float MargeCreaturesDroite = 120f;
        public const float DisqueTitreCreaturesX = 90f;
        public const float CoeurDoodle = 20f;
        public const float EstradeDebord = 64f;
        public const float VitrineFicheLargeur = 500f;
        /// <summary>
        /// RangeesCreatures (3) and GrilleColonnesCreatures (4) are ints whose product is 12.
        /// GrilleEcartCreatures between them is a float (16).
        /// </summary>
        public const int RangeesCreatures = 3;
        public const float GrilleEcartCreatures = 16f;
        public const int GrilleColonnesCreatures = 4;
        public const float EnteteRangHauteur = 36f;
        public const float SceauRang = 36f;
        public const float IconeRang = 32f;
        public const float IllustrationVide = 128f;
        public const float CaseEquipement = 118f;
        public const float CaseObjet = 88f;
        public const float CaseTemoin = 56f;
        public const float PanneauCollectionHaut = 150f;
        public const float CompteurCollectionY = 180f;
        public const float FenetreCollectionHaut = 200f;
        public const float OngletsCollectionHaut = 78f;
        public const float CreerAccessoireHauteur = 74f;
        public const float CreerAccessoireInterligne = -16f;
        /// <summary>
        /// GrilleColonnesObjets (5) times RangeesObjets (2) is 10, in integer arithmetic since both
        /// are int.
        /// </summary>
        public const int GrilleColonnesObjets = 5;
        public const int RangeesObjets = 2;
        public const float PaginationEcart = 8f;
        /// <summary>
        /// AscenseurPoigneeAlpha (0.40) is a fraction between 0 and 1. The Ascenseur size after it
        /// is 8.
        /// </summary>
        public const float AscenseurPoigneeAlpha = 0.40f;
        public const float Ascenseur = 8f;
        /// <summary>
        /// DefilementSensibilite (65) and DefilementDeceleration (0.04) differ in scale by more
        /// than a thousand times. They are independent literals.
        /// </summary>
        public const float DefilementSensibilite = 65f;
        public const float DefilementDeceleration = 0.04f;
        public const float DisqueGlyphe = 32f;
        public const float IconeMonnaieCarte = 24f;
        /// <summary>
        /// AlphaDEmplacementVide (0.25) lies between 0 and 1 and holds the same value as
        /// VoileTiroirAlpha and VoileAlphaClavier, each of them a separate literal.
        /// </summary>
        public const float AlphaDEmplacementVide = 0.25f;
        public const float ChipEtat = 28f;
        public const float TuileVerrou = 28f;
        public const float IconeVerrou = 20f;
        public const float MargePasse = 40f;
        public const float DisqueLaurier = 230f;
        public const float IconeLaurier = 24f;
        public const float PalierChiffre = 88f;
        public const float PalierLibelleY = 58f;
        /// <summary>
        /// PalierChiffreY is negative (-4), while PalierLibelleY (58) is positive.
        /// </summary>
        public const float PalierChiffreY = -4f;
        public const float MedailleY = 44f;
        public const float IconePlume = 32f;
        public const float EmblemePisteY = 48f;
        public const float CartoucheTitreY = 44f;
        public const float CartoucheTimerY = 96f;
        public const float CartoucheJaugeY = 140f;
        public const float JaugeLargeur = 375f;
        public const float JaugeHauteur = 16f;
        public const float IconeTimer = 24f;
        /// <summary>
        /// EtiquettePremiumY minus EtiquetteGratuiteY is 256 (726 − 470). The same gap of 256 holds
        /// for CartePremiumY − CarteGratuiteY (424 − 168) and EtatPremiumY − EtatGratuitY (530 −
        /// 274). All six are literals, so keeping the gaps equal means editing each pair by hand.
        /// </summary>
        public const float EtiquetteGratuiteY = 470f;
        public const float EtiquettePremiumY = 726f;
        public const float IconePiste = 48f;
        public const float EmblemePiste = 128f;
        public const float RailAdoucissement = 64f;
        public const float PaginationX = 820f;
        public const float PageLibelleLargeur = 112f;
        public const float DetailRetrait = 16f;
        public const float PointDePage = 14f;
        public const float PointDePageEcart = 22f;
        /// <summary>
        /// PointsDePageMax is an int (10) beside float sizes for each point (14) and their spacing
        /// (22).
        /// </summary>
        public const int PointsDePageMax = 10;
        public const float PanneauPremiumLargeur = 475f;
        public const float PanneauPremiumX = 1650f;
        public const float PremiumRareteY = 36f;
        public const float PremiumRecompenseY = 80f;
        public const float PremiumFinaleY = 112f;
        public const float PremiumVitrineHaut = 130f;
        public const float PremiumTitreY = 480f;
        public const float PremiumRecompenseCorps = 38f;
        public const float CartoucheTitreCorps = 50f;
        public const float PremiumBeneficesY = 564f;
        public const float PremiumBeneficesHauteur = 96f;
        public const float PremiumRaisonY = 592f;
        public const float IconeBenefice = 24f;
        public const float BoutonObtenirHauteur = 90f;
        public const float IconePrix = 32f;
        /// <summary>
        /// AbsenceSaisonY (492) and EtatVidePasseY (641) are independent. EtatVidePasseLargeur
        /// (960) is exactly half of EcranLargeur by value only.
        /// </summary>
        public const float AbsenceSaisonY = 492f;
        public const float EtatVidePasseY = 641f;
        public const float EtatVidePasseLargeur = 960f;
        /// <summary>
        /// PasPalier (150) is not tied to PalierChiffre (88) or PalierLibelleLargeur (96).
        /// </summary>
        public const float PasPalier = 150f;
        public const float RailMargeGauche = 8f;
        public const float LueurColonneMarge = 4f;
        public const float CarteGratuiteY = 168f;
        public const float CartePremiumY = 424f;
        public const float EtatGratuitY = 274f;
        public const float EtatPremiumY = 530f;
        public const float ReclamerPalierY = 572f;
        /// <summary>
        /// BandeMatchmakingX is negative (-108), while BandeMatchmakingLargeur (560) is positive.
        /// </summary>
        public const float BandeMatchmakingX = -108f;
        public const float BandeMatchmakingLargeur = 560f;
        public const float BandeLibellePlancher = 12f;
        /// <summary>
        /// BandeBoutiqueBas (944) minus BandeBoutiqueHaut (180) spans 764.
        /// </summary>
        public const float BandeBoutiqueHaut = 180f;
        public const float BandeBoutiqueBas = 944f;
        public const float SectionsX = 210f;
        public const float SectionsLargeur = 300f;
        public const float RailInvitesY = 40f;
        public const float RailInviteHauteur = 40f;
        public const float RailSectionsHaut = 88f;
        public const float RailSectionEcart = 16f;
        public const float RailRetourY = 48f;
        public const float IconeSection = 32f;
        public const float VitrineBoutiqueX = 768f;
        /// <summary>
        /// GrilleColonnesBoutique is an int (6). CarteBoutiqueAspect (0.685) is a ratio below 1:
        /// 200 × 0.685 = 137.
        /// </summary>
        public const int GrilleColonnesBoutique = 6;
        public const float CarteBoutiqueAspect = 0.685f;
        public const float BarreSectionHauteur = 48f;
        public const float IconeHorloge = 24f;
        public const float IconeBarreSection = 32f;
        public const float PiedVitrineHauteur = 32f;
        public const float BanniereBoutiqueHauteur = 284f;
        public const float CtaVedetteLargeur = 320f;
        /// <summary>
        /// Several Essayage Y values coincide by value only: EssayagePorteY and EssayageNomY are
        /// both 104, and EssayagePrixY and EssayageRareteY are both 594. Moving one does not move
        /// its twin.
        /// </summary>
        public const float EssayageX = 1694f;
        public const float EssayageEnTeteY = 40f;
        public const float EssayagePorteY = 104f;
        public const float EssayageNomY = 104f;
        public const float EssayageSceneY = 300f;
        public const float EssayageAcheterY = 706f;
        public const float EssayageEtatY = 634f;
        public const float EssayagePrixY = 594f;
        public const float EssayageInviteY = 600f;
        public const float EssayageRareteY = 594f;
        /// <summary>
        /// RaisonBoutiqueY (190) and RaisonBoutiqueX (460) are plain coordinates. KeycapX and
        /// KeycapLargeur below are separate literals.
        /// </summary>
        public const float RaisonBoutiqueY = 190f;
        public const float RaisonBoutiqueX = 460f;
        public const float KeycapX = 64f;
        public const float KeycapLargeur = 230f;
        public const float BoutonPlusCredits = 44f;
        public const float IconePlusCredits = 20f;
        /// <summary>
        /// SoldeLargeurMax (108) is a single upper value. No matching minimum is declared next to
        /// it.
        /// </summary>
        public const float SoldeLargeurMax = 108f;
        public const float FicheSceneY = 44f;
        public const float FicheChipHorlogeY = 12f;
        public const float FicheHorlogeRetrait = 48f;
        public const float FicheChipRotationY = 20f;
        public const float FicheActionsBas = 20f;
        public const float FicheEnTeteHauteur = 40f;
        public const float FicheTuileContenu = 104f;
        public const float FicheLotHauteur = 150f;
        public const float FichePieceLargeur = 176f;
        public const float PieceLot = 88f;
        public const float FichePileEcart = 16f;
        public const float FicheChipRotationHauteur = 56f;
        public const float FicheFermer = 80f;
        /// <summary>
        /// 90f / 100f folds to 0.9 and 20f / 100f to 0.2. The integer forms 90 / 100 and 20 / 100
        /// would both be 0.
        /// </summary>
        public const float FichePlateauPart = 90f / 100f;
        public const float FichePlateauFace = 20f / 100f;
        public const float FichePrixHauteur = 72f;
        public const float FicheEtatHauteur = 24f;
        /// <summary>
        /// ModaleFactureLargeur (1120) stands apart from the column widths FactureNomLargeur (352),
        /// FacturePrixLargeur (120) and FactureQuantiteLargeur (40), which add up to 512.
        /// </summary>
        public const float ModaleFactureLargeur = 1120f;
        public const float FactureTitreY = 64f;
        public const float FactureDevisY = 120f;
        public const float FactureMiniatureImage = 176f;
        public const float FactureBandeauRarete = 40f;
        public const float FactureCarteRetrait = 12f;
        public const float FactureLigneHauteur = 56f;
        public const float FactureNomLargeur = 352f;
        public const float FacturePrixLargeur = 120f;
        public const float FactureQuantiteLargeur = 40f;
        public const float FactureCoin = 44f;
        public const float FactureMentionPas = 8f;
        public const float FactureActionsBas = 24f;
        public const float FactureTotalHauteur = 56f;
        /// <summary>
        /// CelebrationHaloY and CelebrationSceneY are both 400. The name, rarete and etat Y values
        /// rise 673 &lt; 721 &lt; 778, with steps of 48 and 57.
        /// </summary>
        public const float CelebrationTitreY = 72f;
        public const float CelebrationSeparateurY = 122f;
        public const float CelebrationSeparateurLargeur = 440f;
        public const float CelebrationHaloY = 400f;
        public const float CelebrationSceneY = 400f;
        public const float CelebrationVisuelY = 440f;
        /// <summary>
        /// RayonsCelebration (1000) is a size. RayonsAlpha (0.85) lies between 0 and 1.
        /// </summary>
        public const float RayonsCelebration = 1000f;
        public const float RayonsAlpha = 0.85f;
        public const float CelebrationNomY = 673f;
        public const float CelebrationRareteY = 721f;
        public const float CelebrationEtatY = 778f;
        public const float CelebrationActionsBas = 32f;
        /// <summary>
        /// The Sticker size and offsets (160, 96, 140) are independent. CelebrationStickerAlpha
        /// (0.9) is a fraction.
        /// </summary>
        public const float CelebrationSticker = 160f;
        public const float CelebrationStickerX = 96f;
        public const float CelebrationStickerY = 140f;
        public const float CelebrationStickerAlpha = 0.9f;
        public const float CelebrationRetourX = 325f;
        /// <summary>
        /// RechargeTitreY (164) is smaller than RechargeExplicationY (244), which is smaller than
        /// RechargeSeparateurY (280) and RechargeContexteY (284), despite the declaration order.
        /// </summary>
        public const float RechargeTitreY = 164f;
        public const float RechargeSeparateurY = 280f;
        public const float RechargeSeparateurLargeur = 448f;
        public const float RechargeContexteY = 284f;
        public const float RechargeExplicationY = 244f;
        public const float RechargeExplicationHauteur = 48f;
        public const float RechargeSoldeY = 92f;
        public const float RechargeSoldeX = 56f;
        public const float RechargeSoldeLargeur = 264f;
        public const float RayonRecharge = 32f;
        public const float RechargeLosange = 22f;
        /// <summary>
        /// RechargeVitrineY is negative (-40), unlike the other Recharge Y values.
        /// </summary>
        public const float RechargeVitrineY = -40f;
        public const float RechargeNoteHauteur = 32f;
        public const float RechargePiedY = 160f;
        public const float RechargeRaisonY = 104f;
        public const float PackPrixLargeur = 336f;
        public const float PackMontantY = 176f;
        public const float PackUniteY = 128f;
        public const float PackBandeauHauteur = 48f;
        /// <summary>
        /// VoileAlpha (0.45), VoileAlphaCelebration (0.2) and VoileClairAlpha (0.48) are fractions.
        /// 480f / 1000f folds to 0.48, whereas 480 / 1000 in integers would be 0.
        /// </summary>
        public const float VoileAlpha = 0.45f;
        public const float VoileAlphaCelebration = 0.2f;
        public const float VoileClairAlpha = 480f / 1000f;
        /// <summary>
        /// EntreeModale (0.22) is longer than SortieModale (0.13). EchelleEntreeModale (0.96) is a
        /// scale just below 1.
        /// </summary>
        public const float EntreeModale = 0.22f;
        public const float SortieModale = 0.13f;
        public const float EchelleEntreeModale = 0.96f;
        /// <summary>
        /// ModaleStandard (944) is slightly wider than ModaleLarge (928), and both exceed
        /// ModaleEtroite (720).
        /// </summary>
        public const float ModaleEtroite = 720f;
        public const float ModaleLarge = 928f;
        public const float ModaleStandard = 944f;
        public const float ModaleTitreY = 72f;
        public const float ModaleTitreHauteur = 48f;
        public const float ModaleCorpsHaut = 136f;
        public const float ModaleMarge = 64f;
        public const float ModaleCorpsBas = 24f;
        public const float ModaleBoutonsBas = 32f;
        /// <summary>
        /// ModaleBoutonPlancher (240) is below ModaleBoutonLargeur (380). Nothing here ties them,
        /// so raising the floor past 380 would not be caught by the compiler.
        /// </summary>
        public const float ModaleBoutonPlancher = 240f;
        public const float ModaleKeycapX = 32f;
        public const float ModaleBoutonLargeur = 380f;
        public const float ModaleBoutonHauteur = 90f;
        /// <summary>
        /// ModaleCorpsCourt (72) is less than ModaleCorpsLong (96). The Contenu values that follow
        /// (108, 40, 120) are separate literals.
        /// </summary>
        public const float ModaleCorpsCourt = 72f;
        public const float ModaleCorpsLong = 96f;
        public const float ModaleContenuAlerte = 108f;
        public const float ModaleContenuGeneration = 40f;
        public const float ModaleContenuRefus = 120f;
        public const float ModaleDetailsHauteur = 60f;
        public const float ModaleGestesEcart = 56f;
        public const float ModaleRejoinY = 32f;
        /// <summary>
        /// ColonneJetonEcart is read by LigneLiaisonEcart, defined as ColonneJetonEcart / 2f = 4.
        /// Changing it to 12 would make that 6.
        /// </summary>
        public const float ColonneJetonEcart = 8f;
        public const float PiedJetonsHauteur = 48f;
        public const float SceauJeton = 72f;
        public const float ColonneJetonTexteY = 96f;
        public const float ModaleJetons = 1200f;
        public const float VitrineJetonDisque = 224f;
        public const float MedailleJetons = 112f;
        public const float PiedJetonsRetrait = 23f;
        public const float JetonsMarge = 39f;
        public const float ContenuJetonsHaut = 102f;
        public const float ModaleJetonsHaut = 128f;
        /// <summary>
        /// The VueGalerie Y values rise 72 &lt; 132 &lt; 184 &lt; 560. VueGalerieVoeuY plus
        /// VueGalerieVoeuHauteur reaches 484, still below VueGalerieCoeursY.
        /// </summary>
        public const float VueGalerieSceauY = 72f;
        public const float VueGalerieNomPalierY = 132f;
        public const float VueGalerieVoeuY = 184f;
        public const float VueGalerieVoeuHauteur = 300f;
        public const float VueGalerieCoeursY = 560f;
        public const float VueGalerieRetrait = 32f;
        public const float VueGalerieChevron = 64f;
        public const float VueGalerieChevronAir = 24f;
        public const float VueGalerieMedaille = 96f;
        public const float ChampHauteur = 64f;
        public const float ChampMultiligne = 200f;
        public const float ChampEtiquetteHauteur = 32f;
        /// <summary>
        /// CaseCodeEcart (14) and CaseCodeModaleEcart (22) are independent. CaseCurseur (4) is the
        /// narrowest value here.
        /// </summary>
        public const float CaseCodeEcart = 14f;
        public const float CaseCurseur = 4f;
        public const float CaseCodeModaleEcart = 22f;
        public const float CtaAlerte = 360f;
        /// <summary>
        /// ToucheHauteurRapport (0.78) is a ratio. Applied to ToucheLargeurMaxi it gives 112 × 0.78
        /// = 87.36.
        /// </summary>
        public const float ToucheEcart = 8f;
        public const float ToucheLargeurMaxi = 112f;
        public const float ToucheHauteurRapport = 0.78f;
        public const float ToucheEcartClavier = 12f;
        public const float LienSoulignement = 2f;
        public const float SeparateurTrait = 2f;
        public const float SeparateurHauteur = 24f;
        public const float VoileAlphaClavier = 0.25f;
        public const float ColonneTitreLargeur = 849f;
        /// <summary>
        /// LogoTitreY, LogoTitreYAttente and LogoTitreLargeur lie between 0 and 1 (0.2278, 0.5,
        /// 0.285), unlike the pixel-sized values around them.
        /// </summary>
        public const float LogoTitreY = 0.2278f;
        public const float LogoTitreYAttente = 0.5f;
        public const float LogoTitreLargeur = 0.285f;
        public const float TitreCarteMarge = 87f;
        public const float TitrePilePas = 20f;
        public const float TitreBlocSocialPas = 24f;
        public const float TitreBoutonSocial = 85f;
        public const float TitreCarteBas = 29f;
        public const float TitreBoutonConnexion = 133f;
        public const float TitreCtaCorps = 53f;
        public const float SceneTitreBas = 96f;
        public const float InviteTitreY = 250f;
        /// <summary>
        /// ChargementLibelleY (0.858) and ChargementBarreY (0.912) are fractions. Together with
        /// ChargementFenetreY (0.76) they rise 0.76 &lt; 0.858 &lt; 0.912, whatever the declaration
        /// order.
        /// </summary>
        public const float ChargementLibelleY = 0.858f;
        public const float ChargementBarreY = 0.912f;
        public const float MentionsBas = 31f;
        public const float MentionsMarge = 24f;
        public const float ChargementFenetreY = 0.76f;
        /// <summary>
        /// The modal widths ModaleLogin (776), ModaleCode (950), ModaleReset (640), ModaleClavier
        /// (1240) and ModaleFeedback (1072) are each independent. ModaleClavier exceeds
        /// EcranHauteur by value, but it is compared here with no other constant.
        /// </summary>
        public const float ModaleLogin = 776f;
        public const float ModaleCode = 950f;
        public const float ModaleReset = 640f;
        public const float ModaleClavier = 1240f;
        public const float ModaleFeedback = 1072f;
        public const float ResetCta = 416f;
        public const float ResetIcone = 60f;
        public const float ResetFilY = 16f;
        public const float ResetExplicationHauteur = 56f;
        public const float ComptePanneauLargeur = 1480f;
        public const float OnboardingColonneLargeur = 432f;
        public const float OnboardingColonneEcart = 32f;
        public const float OnboardingSceau = 160f;
        public const float OnboardingResultatHauteur = 296f;
        public const float OnboardingTeteHauteur = 304f;
        public const float OnboardingPiedHauteur = 24f;
        public const float OnboardingCarteMarge = 24f;
        public const float OnboardingMedailleY = 64f;
        public const float OnboardingNomY = 168f;
        public const float OnboardingAccrocheY = 200f;
        public const float OnboardingSeparateurY = 224f;
        public const float OnboardingDescriptionY = 264f;
        public const float OnboardingDescriptionHauteur = 56f;
        /// <summary>
        /// OnboardingTitreCorps (72) is the largest Onboarding type size. OnboardingCorps (22) is
        /// the smallest Corps value in the Onboarding group.
        /// </summary>
        public const float OnboardingTitreCorps = 72f;
        public const float OnboardingNomCorps = 40f;
        public const float OnboardingCorps = 22f;
        public const float OnboardingCtaCorps = 42f;
        public const float OnboardingCtaHaut = 848f;
        /// <summary>
        /// OnboardingLienY (1000) is 80 below EcranHauteur (1080) and 152 past OnboardingCtaHaut
        /// (848).
        /// </summary>
        public const float OnboardingLienY = 1000f;
        public const float OnboardingCtaMascotte = 88f;
        public const float OnboardingCtaEtoile = 48f;
        /// <summary>
        /// OnboardingVoileAlpha (0.04) is a very small fraction, much lower than the other voile
        /// values such as VoileAlpha (0.45).
        /// </summary>
        public const float OnboardingVoileAlpha = 0.04f;
        public const float OnboardingIllustrationCote = 192f;
        public const float OnboardingIllustrationY = 104f;
        public const float OnboardingSocleLargeur = 256f;
        public const float OnboardingSocleY = 184f;
        public const float OnboardingCristalY = 216f;
        public const float OnboardingCristalCote = 60f;
        public const float OnboardingResultatTexteBas = 32f;
        public const float OnboardingEclatsX = 112f;
        public const float OnboardingEclatsY = 64f;
        public const float PlaqueOnboardingX = 389f;
        public const float PlaqueOnboardingHaut = 23f;
        public const float CartesOnboardingX = 281f;
        public const float CartesOnboardingHaut = 199f;
        public const float OnboardingVedetteX = 150f;
        public const float OnboardingVedetteBas = 112f;
        public const float OnboardingTitreMarge = 100f;
        public const float OnboardingSousTitreCorps = 24f;
        public const float OnboardingSousTitreEspacement = 16f;
        public const float OnboardingOrnementY = 12f;
        public const float OnboardingOrnementLargeur = 96f;
        public const float PlaqueOnboardingEclatY = 48f;
        public const float OnboardingDescriptionCorps = 24f;
        public const float OnboardingResultatCorps = 24f;
        public const float OnboardingLienCorps = 28f;
        public const float KeycapBasY = 70f;
        public const float SousTitreHubY = 124f;
        public const float SousTitreHubHauteur = 32f;
        /// <summary>
        /// CarteSaisieHaut (240) and CarteSaisieLargeur (920) are independent of the CarteVoeu and
        /// CarteAccessoire boxes below.
        /// </summary>
        public const float CarteSaisieHaut = 240f;
        public const float CarteSaisieLargeur = 920f;
        public const float CategoriesHaut = 285f;
        public const float CategoriesHauteur = 64f;
        /// <summary>
        /// CarteVoeuX + CarteVoeuLargeur = 1066, and ColonneCreatureX (1156) is 90 past it.
        /// CarteAccessoireX + CarteAccessoireLargeur = 1147, and ColonneAccessoireX (1237) is also
        /// 90 past it. Both gaps come from separate literals, so they stay equal only if edited
        /// together.
        /// </summary>
        public const float CarteVoeuX = 117f;
        public const float CarteVoeuHaut = 330f;
        public const float CarteVoeuLargeur = 949f;
        public const float CarteVoeuHauteur = 596f;
        public const float CarteAccessoireX = 160f;
        public const float CarteAccessoireHaut = 373f;
        public const float CarteAccessoireLargeur = 987f;
        public const float CarteAccessoireHauteur = 575f;
        public const float CarteSaisieMarge = 42f;
        public const float CarteSaisieMargeBasse = 8f;
        public const float PiedDeSaisieHauteur = 56f;
        public const float PlotPalierBas = 15f;
        public const float TitreCreationJour = 50f;
        public const float TitreCreationGauche = 118f;
        public const float TitreCreationHaut = 172f;
        public const float TitreAccessoireGauche = 88f;
        public const float TitreAccessoireHaut = 175f;
        public const float ChampVoeuHauteur = 208f;
        public const float ChampAccessoireHauteur = 252f;
        public const float SousTitreCreationY = 272f;
        /// <summary>
        /// VoeuLimite is an int (160), not a float size.
        /// </summary>
        public const int VoeuLimite = 160;
        public const float SuggestionLargeur = 280f;
        public const float GenererHauteur = 95f;
        public const float IconeIdees = 24f;
        public const float IconeRaison = 20f;
        public const float ColonneCreation = 640f;
        public const float CartoucheJetonsHaut = 136f;
        public const float JetonsTitreHauteur = 32f;
        public const float VitrineCreationBas = 104f;
        /// <summary>
        /// ColonneCreatureX plus ColonneCreatureLargeur reaches 1812, and ColonneAccessoireX plus
        /// ColonneAccessoireLargeur reaches 1789. Both stay inside EcranLargeur (1920).
        /// </summary>
        public const float ColonneCreatureX = 1156f;
        public const float ColonneCreatureLargeur = 656f;
        public const float CartoucheJetonsCreatureHaut = 154f;
        public const float CartoucheJetonsCreatureHauteur = 250f;
        public const float VitrineCreatureHaut = 423f;
        public const float VitrineCreatureBas = 93f;
        public const float ColonneAccessoireX = 1237f;
        public const float ColonneAccessoireLargeur = 552f;
        public const float CartoucheJetonsAccessoireHaut = 156f;
        public const float CartoucheJetonsAccessoireHauteur = 213f;
        public const float VitrineAccessoireHaut = 379f;
        public const float VitrineAccessoireBas = 83f;
        /// <summary>
        /// MedailleJeton is read by MedailleCout, so the two stay equal (40). MedailleJetonColonne
        /// (72) and MedailleJetonColonneCompact (53) are separate literals.
        /// </summary>
        public const float MedailleJeton = 40f;
        public const float MedailleJetonColonne = 72f;
        public const float MedailleJetonColonneCompact = 53f;
        public const float MedailleCout = MedailleJeton;
        public const float EsquisseTrace = 64f;
        public const float PalierLibelleLargeur = 96f;
        public const float MedaillePalier = 28f;
        public const float CochePalier = 16f;
        /// <summary>
        /// PlotJaugeForgeY (622) and ForgeJaugeY (616) differ by 6. Both sit below PanneauForgeHaut
        /// (671).
        /// </summary>
        public const float PanneauForgeX = 488f;
        public const float PanneauForgeHaut = 671f;
        public const float PlotJaugeForgeY = 622f;
        /// <summary>
        /// Inside the card, the Forge Y values rise ForgeEtapesY 556 &lt; ForgeJaugeY 616 &lt;
        /// ForgeFileY 656 &lt; ForgePromesseY 688. The Ecran variants (173, 216, 118, 150, 282) are
        /// separate literals that do not follow them.
        /// </summary>
        public const float ForgeTitreY = 72f;
        public const float ForgeEmblemeDansLaCarte = 32f;
        public const float ForgeTitreEcranY = 173f;
        public const float ForgeSousTitreEcranY = 216f;
        public const float ForgeSceneEcranHaut = 230f;
        public const float ForgeFilY = 58f;
        public const float ForgeFileEcranY = 118f;
        public const float ForgePromesseEcranY = 150f;
        public const float ForgeGesteY = 210f;
        public const float ForgeNoteEcranY = 282f;
        public const float ForgeSceneHaut = 120f;
        public const float ForgeEtapesY = 556f;
        public const float ForgeJaugeY = 616f;
        public const float ForgeFileY = 656f;
        public const float ForgePromesseY = 688f;
        public const float ForgeEtapesLargeur = 560f;
        public const float SilhouetteForgeLargeur = 300f;
        public const float SilhouetteForgeAlpha = 0.85f;
        /// <summary>
        /// AnneauxOrbite (440) and PerleOrbite (16) are independent. SilhouetteDeRepliPart (0.62)
        /// and SilhouetteDeRepliAlpha (0.35) below are ratios below 1.
        /// </summary>
        public const float AnneauxOrbite = 440f;
        public const float PerleOrbite = 16f;
        public const float SilhouetteDeRepliPart = 0.62f;
        public const float SilhouetteDeRepliAlpha = 0.35f;
        public const float CometeForge = 24f;
        public const float CarteRevelY = 166f;
        public const float EmblemeRevelHorsCarte = 45f;
        public const float CarteRevelationLargeur = 972f;
        public const float TitreRevelY = 70f;
        public const float HaloRevelation = 460f;
        public const float HaloRayonsRevelation = 640f;
        public const float SceneRevelHaut = 104f;
        /// <summary>
        /// PlaqueRevelX is negative (-43), while PlaqueRevelY (489) is positive.
        /// </summary>
        public const float PlaqueRevelX = -43f;
        public const float PlaqueRevelY = 489f;
        public const float SceauPlaque = 80f;
        public const float SceauPlaqueLibelleY = 56f;
        public const float TraitsRevelY = 543f;
        public const float TraitsRevelHauteur = 20f;
        public const float BlocActionsRevelY = 554f;
        /// <summary>
        /// GarderLargeur (466) and PartagerLargeur (460) differ by 6. Each is its own literal.
        /// </summary>
        public const float GarderLargeur = 466f;
        public const float PartagerLargeur = 460f;
        public const float PlusTardNoteBas = 110f;
        public const float PlusTardNoteLargeur = 384f;
        public const float PanneauGalerieX = 109f;
        public const float PanneauGalerieHaut = 347f;
        public const float CarteSelectionGalerieX = 1376f;
        public const float CarteSelectionGalerieHaut = 348f;
        public const float RechercheGalerieX = 1400f;
        public const float RechercheGalerieHaut = 207f;
        public const float TitreGalerieHaut = 176f;
        public const float OngletsGalerieHaut = 275f;
        public const float ChipPiedGalerieBas = 51f;
        public const float ChipPiedGalerieHauteur = 64f;
        public const float RaisonOngletsGalerieX = 520f;
        /// <summary>
        /// GalerieGrilleHaut (240) and GrilleEcartCreations (16) are independent of
        /// GrilleEcartCreatures, which also holds 16.
        /// </summary>
        public const float GalerieGrilleHaut = 240f;
        public const float RaisonOngletsY = 184f;
        public const float GrilleEcartCreations = 16f;
        public const float BandeCreation = 80f;
        public const float NomCreationY = 54f;
        public const float MetaCreationY = 24f;
        public const float CouronneCreation = 28f;
        public const float CoeurCreation = 16f;
        public const float IllustrationVideGalerie = 224f;
        public const float CarteEnTeteDetailX = 168f;
        public const float CarteEnTeteDetailHaut = 152f;
        public const float TitreDetailGauche = 12f;
        public const float TitreDetailHaut = 15f;
        public const float TitreDetailJour = 53f;
        public const float SousTitreDetailY = 98f;
        public const float DetailHaut = 200f;
        public const float DetailPlaqueX = 63f;
        public const float DetailPlaqueBas = 27f;
        public const float DetailColonneX = 1108f;
        public const float DetailColonneEcart = 24f;
        public const float DetailColonneHaut = 136f;
        /// <summary>
        /// PastilleTeinte (56) and PastilleTeinteEcart (16) are independent. NuancierChip (16) on a
        /// later line is read by PrepLigneHauteur.
        /// </summary>
        public const float PastilleTeinte = 56f;
        public const float PastilleTeinteEcart = 16f;
        public const float NuancierChip = 16f;
        public const float TitreSousCarteHaut = 150f;
        public const float TitreDefisX = 108f;
        public const float TitreDefisHaut = 210f;
        public const float OngletsDefisX = 92f;
        public const float OngletsDefisHaut = 303f;
        public const float RangeesDefisX = 172f;
        public const float RangeesDefisHaut = 419f;
        public const float PanneauDefisRetrait = 24f;
        /// <summary>
        /// LigneDefiEcart is read by ReadySoulignement as LigneDefiEcart / 4f, which gives 16 / 4 =
        /// 4. Changing this Defi spacing therefore also changes that Ready value.
        /// </summary>
        public const float LigneDefiEcart = 16f;
        public const float TuileDefi = 64f;
        public const float EclatMedaillon = 28f;
        public const float PastilleDefi = 28f;
        public const float JaugeDefiX = 560f;
        public const float JaugeDefiHauteur = 20f;
        public const float CompteurDefiLargeur = 120f;
        public const float ChipXPIcone = 32f;
        public const float PiedDefisY = 960f;
        /// <summary>
        /// EcranLargeur and EcranHauteur give 1920 × 1080, a 16:9 ratio. PlancheLargeur is defined
        /// as EcranLargeur, so it follows any change to it.
        /// </summary>
        public const float EcranLargeur = 1920f;
        public const float EcranHauteur = 1080f;
        /// <summary>
        /// ColonnesSucces (4) times RangeesSucces (2) is 8, as an int product.
        /// </summary>
        public const float GrilleSuccesX = 155f;
        public const float GrilleSuccesHaut = 260f;
        public const float PanneauSuccesRetrait = 32f;
        public const float TitreSuccesX = 110f;
        public const float TitreSuccesHaut = 156f;
        public const float PanneauSuccesLargeur = 1610f;
        public const int ColonnesSucces = 4;
        public const int RangeesSucces = 2;
        public const float MedaillonSucces = 96f;
        public const float PastilleSucces = 28f;
        public const float DescriptionSuccesHauteur = 48f;
        public const float BornesSuccesLargeur = 64f;
        public const float JaugeSuccesHauteur = 12f;
        public const float TuileSuccesRetrait = 16f;
        public const float TitreSuccesHauteur = 48f;
        public const float TuileSuccesBasY = 44f;
        public const float TuileSuccesJaugeY = 96f;
        public const float PanneauSuccesBas = 142f;
        /// <summary>
        /// RefusCompactHauteur (32) and RefusCompactGlyphe (18) are independent.
        /// SuccesVerrouilleAlpha (0.4) is a fraction.
        /// </summary>
        public const float RefusCompactHauteur = 32f;
        public const float RefusCompactGlyphe = 18f;
        public const float SuccesVerrouilleAlpha = 0.4f;
        public const float PageDAideLargeur = 408f;
        public const float PagesEcart = 40f;
        public const float PagesHaut = 220f;
        public const float PageTitreHauteur = 40f;
        public const float PageRetrait = 24f;
        public const float PageEcart = 12f;
        public const float GlypheManette = 40f;
        public const float IconeSource = 24f;
        public const float PiedHowToY = 60f;
        public const float TitreHowToHaut = 82f;
        /// <summary>
        /// ReplaysSqueletteRangees is an int (5). CourrierSqueletteRangees further down is a
        /// separate int (2).
        /// </summary>
        public const float ListeReplaysHaut = 211f;
        public const float PanneauReplaysRetrait = 24f;
        public const float EnTeteReplaysHauteur = 40f;
        public const float PiedReplaysY = 56f;
        public const int ReplaysSqueletteRangees = 5;
        public const float TitreReplaysX = 166f;
        public const float TitreReplaysHaut = 56f;
        public const float SousTitreReplaysHaut = 40f;
        public const float TuileReplay = 56f;
        public const float HorlogeReplay = 16f;
        public const float IllustrationVideProgression = 224f;
        /// <summary>
        /// RareteDegradeBas (0.35) is a fraction, while ChipRareteHauteur and BandeauRareteHauteur
        /// are sizes.
        /// </summary>
        public const float RareteDegradeBas = 0.35f;
        public const float ChipRareteHauteur = 44f;
        public const float ChipRareteGlyphe = 24f;
        public const float BandeauRareteHauteur = 28f;
        /// <summary>
        /// PanneauSocialLargeur (704) equals ContenuSocialX (120) + ContenuSocialLargeur (560) +
        /// PanneauSocialRetrait (24), but each is written as a literal. Changing one leaves the sum
        /// out of step unless the others are edited too.
        /// </summary>
        public const float PanneauSocialLargeur = 704f;
        public const float PanneauSocialHauteur = 844f;
        public const float PanneauSocialHaut = 142f;
        public const float PanneauSocialRetrait = 24f;
        public const float VoileTiroirAlpha = 0.25f;
        public const float RailSocialLargeur = 96f;
        public const float RailSocialGlyphe = 40f;
        public const float RailSocialEcart = 8f;
        public const float RailSocialPoint = 12f;
        /// <summary>
        /// RailSocialEmplacements is an int (5), while RailSocialHauteur (472) is a float size.
        /// </summary>
        public const int RailSocialEmplacements = 5;
        public const float RailSocialHauteur = 472f;
        public const float RailSocialLibelleUtile = 88f;
        public const float ContenuSocialX = 120f;
        public const float ContenuSocialLargeur = 560f;
        public const float EnteteSocialHauteur = 48f;
        public const float ContenuSocialHaut = 84f;
        public const float CorpsSocialHauteur = 736f;
        public const float ColonnesSocialHaut = 160f;
        /// <summary>
        /// ColonneAmisLargeur (536) equals ContenuSocialLargeur minus PanneauSocialRetrait (560 −
        /// 24). ColonneMessagesLargeur (560) matches ContenuSocialLargeur by value. All are
        /// literals.
        /// </summary>
        public const float ColonneAmisLargeur = 536f;
        public const float CarteAjoutHauteur = 132f;
        public const float CopierMonIdLargeur = 176f;
        public const float SocialAjouterHauteur = 80f;
        public const float PiedSocialHauteur = 116f;
        public const float ColonneMessagesLargeur = 560f;
        public const float ColonnesSocialHauteur = 568f;
        public const float IllustrationVideColonne = 160f;
        public const float LigneAmiEcart = 8f;
        public const float PortraitAmi = 80f;
        public const float BoutonDeLigne = 48f;
        public const float PortraitDemande = 64f;
        public const float PortraitConversation = 56f;
        public const float PortraitToast = 56f;
        public const float PortraitInspect = 128f;
        public const float PointEtat = 8f;
        public const float BulleLargeur = 400f;
        public const float BulleEcart = 12f;
        /// <summary>
        /// CourrierRangeeLargeur (1328) equals ModaleCourrier − 2 × CourrierMarge = 1408 − 80, but
        /// it is written as a literal, so changing the modal width or margin does not change it.
        /// </summary>
        public const float ModaleCourrier = 1408f;
        public const float CourrierMarge = 40f;
        public const float CourrierRangeeLargeur = 1328f;
        public const float CourrierRangeeEcart = 16f;
        public const float LigneCourrierHauteur = 112f;
        public const float CarteActualiteHauteur = 192f;
        public const float TuileLivraison = 72f;
        public const float VignetteLivraison = 48f;
        public const float SceneLivraison = 64f;
        /// <summary>
        /// CourrierEtatVideHaut is 0, so adding it leaves a value unchanged. As a float divisor it
        /// would yield infinity or NaN rather than throw.
        /// </summary>
        public const float CourrierEtatVideHaut = 0f;
        public const int CourrierSqueletteRangees = 2;
        public const float CourrierIllustrationVide = 288f;
        public const float MentionSuiteY = 28f;
        /// <summary>
        /// VitrineProfilHaut and ColonneProfilHaut both hold 206 but are separate literals.
        /// </summary>
        public const float VitrineProfilHaut = 206f;
        public const float ColonneProfilHaut = 206f;
        public const float VitrineProfilLargeur = 604f;
        public const float SceneProfilHaut = 24f;
        /// <summary>
        /// 5f / 4f folds to 1.25, while the integer expression 5 / 4 would be 1.
        /// </summary>
        public const float CadreVitrineEchelle = 5f / 4f;
        public const float BadgeProfil = 88f;
        public const float BadgesEcart = 24f;
        public const float IconeBadge = 32f;
        /// <summary>
        /// NombreDeBadges is an int (4). BadgeProfil (88) and BadgesEcart (24) next to it are
        /// floats.
        /// </summary>
        public const int NombreDeBadges = 4;
        /// <summary>
        /// ColonneProfilX (700) plus ColonneProfilLargeur (1121) reaches 1821, inside EcranLargeur.
        /// </summary>
        public const float ColonneProfilX = 700f;
        public const float CartesStatsEcart = 16f;
        public const float CarteStatsTitreY = 32f;
        public const float CarteStatsSeparateurY = 60f;
        public const float CarteStatsLignesHaut = 80f;
        public const float ColonneProfilLargeur = 1121f;
        public const float PanneauTitreY = 36f;
        public const float PanneauFenetreHaut = 64f;
        public const float LigneHistoriqueEcart = 4f;
        public const float HistoriqueModeX = 224f;
        public const float HistoriqueAreneX = 480f;
        public const float HistoriqueDateLargeur = 192f;
        public const float ColonneProfilBas = 88f;
        public const float ColonneInspectX = 232f;
        public const float ColonneInspectBas = 40f;
        public const float CarteJoueurHaut = 120f;
        public const float CarteJoueurLargeur = 440f;
        public const float GestesInspectEcart = 8f;
        public const float GesteInspectHauteur = 80f;
        /// <summary>
        /// ModaleRenommage holds 1016, the same as ModaleDeblocage further down. The two are
        /// independent literals.
        /// </summary>
        public const float ModaleRenommage = 1016f;
        public const float MentionRenommageHauteur = 56f;
        /// <summary>
        /// The mode card Y values rise EmblemeModeY 146 &lt; CategorieModeY 278 &lt; NomModeY 320
        /// &lt; FormatModeY 362 &lt; SeparateurModeY 390 &lt; ResumeModeHaut 427. The three middle
        /// values step by 42 each.
        /// </summary>
        public const float CartesModesHaut = 288f;
        public const float CartesModesEcart = 16f;
        public const float NoteModesY = 62f;
        public const float EmblemeMode = 232f;
        public const float EmblemeModeY = 146f;
        public const float CategorieModeY = 278f;
        public const float NomModeY = 320f;
        public const float NomModeHauteur = 100f;
        public const float FormatModeY = 362f;
        public const float SeparateurModeY = 390f;
        public const float ResumeModeHaut = 427f;
        public const float ResumeModeHauteur = 64f;
        public const float BlocRangJour = 110f;
        public const float BlocRangY = 129f;
        public const float BlocRangHauteur = 60f;
        public const float BlocRangColonne = 200f;
        public const float PionDeRang = 36f;
        public const float SelectionModeY = 46f;
        public const float SelectionModeHauteur = 72f;
        /// <summary>
        /// RaisonModeY is negative (-16), while the other Mode Y values here are positive.
        /// </summary>
        public const float RaisonModeY = -16f;
        public const float MedailleRangMode = 76f;
        public const float PastilleCocheMode = 40f;
        public const float PastilleCocheModeRetrait = 24f;
        public const float OngletsClassementHaut = 243f;
        public const float OngletsClassementX = 96f;
        public const float RegionClassementHaut = 329f;
        public const float RegionClassementHauteur = 40f;
        public const float TitreClassementX = 128f;
        public const float TitreClassementHaut = 158f;
        public const float CarteMonRangX = 126f;
        public const float CarteMonRangHaut = 397f;
        /// <summary>
        /// The MonRang Y values rise 40, 208, 416, 456, 496, 528. The last steps are 40, 40 and 32.
        /// </summary>
        public const float MonRangEnTeteY = 40f;
        public const float MonRangSceneY = 208f;
        public const float MonRangPalierY = 416f;
        public const float MonRangRpY = 456f;
        public const float MonRangJaugeY = 496f;
        public const float MonRangBornesY = 528f;
        public const float PanneauTop10X = 613f;
        public const float PanneauTop10Haut = 335f;
        public const float Top10EnTeteY = 40f;
        public const float Top10ColonnesY = 88f;
        public const float Top10LignesHaut = 80f;
        public const float Top10Retrait = 12f;
        /// <summary>
        /// LigneClassementEcart is 0, so it adds no spacing. It is a literal, not tied to any other
        /// Ecart constant.
        /// </summary>
        public const float LigneClassementEcart = 0f;
        public const float RangClassementLargeur = 48f;
        public const float PortraitClassement = 48f;
        public const float PortraitClassementX = 56f;
        public const float PseudoClassementX = 112f;
        public const float RpClassementLargeur = 150f;
        public const float ModaleReadyCheck = 1172f;
        public const float ReadyCarteHauteur = 813f;
        public const float AnneauDecompte = 264f;
        public const float AnneauEpaisseur = 12f;
        public const float PastilleSiege = 160f;
        public const float PastillesEcart = 16f;
        public const float ReadyMascotteDisque = 190f;
        public const float ReadyMascotte = 176f;
        public const float PastilleSiegeCoche = 48f;
        public const float PastilleSiegeGlyphe = 36f;
        /// <summary>
        /// By value, ReadyRegleY (581) comes before ReadyCompteY (611), the reverse of their
        /// declaration order. The full Ready Y sequence is 149, 227, 302, 352, 454, 581, 611, 640.
        /// ReadyContenuHauteur (454) equals ReadyPastillesY only by value.
        /// </summary>
        public const float ReadyAnneauY = 149f;
        public const float ReadyTitreY = 302f;
        public const float ReadySeparateurY = 352f;
        public const float ReadyPastillesY = 454f;
        public const float ReadyCompteY = 611f;
        public const float ReadyRegleY = 581f;
        public const float ReadyAttenteY = 640f;
        public const float ReadyBoutonsBas = 47f;
        public const float ReadyContenuHauteur = 454f;
        public const float ReadyDecompteY = 227f;
        public const float ReadyRefuserHauteur = 102f;
        public const float ReadyAccepterCorps = 65f;
        public const float ReadyRefuserCorps = 33f;
        public const float ReadyDecompteCorps = 50f;
        public const float ReadyRegleCorps = 25f;
        /// <summary>
        /// ReadyBattementSeuil is an int (3) among float sizes.
        /// </summary>
        public const int ReadyBattementSeuil = 3;
        public const float ModificateursY = 258f;
        public const float ModificateursTriosX = 940f;
        public const float ModificateursTriosY = 190f;
        public const float ModificateursPas = 72f;
        public const float CodeSalonY = 190f;
        public const float NoticeSalonY = 258f;
        public const float NoticeSalonHauteur = 40f;
        public const float SiegesHaut = 360f;
        public const float SiegesEcart = 22f;
        public const float SiegesMarge = 56f;
        public const float SceneSiegeHaut = 16f;
        public const float SceneSiegeLargeur = 208f;
        public const float PseudoSiegeBas = 128f;
        public const float EtatSiegeBas = 84f;
        public const float PastilleSiegeBas = 32f;
        public const float AjouterBotSiegeBas = 64f;
        public const float DisqueInviterSiege = 80f;
        public const float CouronneSiege = 36f;
        public const float IconeCoinSiege = 24f;
        public const float SilhouetteSiegeAlpha = 0.35f;
        public const float PanneauEquipeHaut = 314f;
        public const float PanneauEquipeEnTete = 96f;
        public const float PanneauEquipeRetrait = 8f;
        /// <summary>
        /// PairesDuosEcart (48) and PairesDuosEcartMesure (47) are separate literals with different
        /// values. Nothing links a plain constant to its Mesure counterpart anywhere in this class.
        /// </summary>
        public const float PairesDuosEcart = 48f;
        public const float SiegesEcartDuos = 15f;
        public const float SiegesEcartTrios = 26f;
        public const float PanneauEquipeRetraitEquipes = 17f;
        public const float PanneauDuosEnTete = 48f;
        public const float PanneauDuosHautEquipe = 339f;
        public const float PairesDuosEcartMesure = 47f;
        public const float PanneauTriosEnTete = 42f;
        public const float PanneauTriosHautEquipe = 290f;
        public const float PanneauTriosCentre = 458f;
        public const float BanniereDuosHauteur = 102f;
        public const float BanniereTriosHauteur = 59f;
        public const float JoinEquipeHauteur = 34f;
        public const float JoinEquipeLargeur = 148f;
        public const float BanniereDuosDebord = 38f;
        public const float BanniereTriosDebord = 46f;
        /// <summary>
        /// PanneauDuosHautMesure (687) differs from PanneauDuosHaut (706) by 19.
        /// </summary>
        public const float PanneauDuosHautMesure = 687f;
        public const float ColonneTriosHaut = 305f;
        /// <summary>
        /// LancerDuosY (961) and LancerTriosY (946) are independent. LancerDuosYMesure further down
        /// holds 972.
        /// </summary>
        public const float LancerDuosY = 961f;
        public const float LancerTriosY = 946f;
        public const float BanniereEquipeHauteur = 96f;
        public const float ColonneSalonHaut = 208f;
        public const float PanneauDuosHaut = 706f;
        public const float EmblemeModeSalon = 120f;
        public const float LancerSalonLargeur = 620f;
        public const float LancerSalonHauteur = 100f;
        /// <summary>
        /// LancerSalonY (930) plus LancerSalonHauteur (100) reaches 1030, which is 50 below
        /// EcranHauteur. LancerRaisonY (1000) falls inside that span.
        /// </summary>
        public const float LancerSalonY = 930f;
        public const float LancerRaisonY = 1000f;
        public const float PaireValeurHauteur = 48f;
        public const float ChatSalonJour = 8f;
        public const float ChatSalonEnTete = 40f;
        public const float ChatSalonGlyphe = 30f;
        public const float ChatSalonRetrait = 16f;
        public const float ChatSalonSaisie = 34f;
        public const float ChatSalonSaisieBas = 6f;
        public const float ChatSalonPiedAir = 2f;
        public const float ChatSalonPied = 42f;
        public const float ChatSalonEnvoi = 32f;
        public const float ChatSalonAuteurCorps = 15f;
        public const float ChatSalonMessageCorps = 15f;
        public const float ChatSalonHeureCorps = 14f;
        public const float ChatSalonHeureLargeur = 56f;
        /// <summary>
        /// ChatSalonLigneAir is 0, while ChatSalonLigneEcart (4) supplies the only nonzero chat
        /// line spacing among these constants.
        /// </summary>
        public const float ChatSalonLigneAir = 0f;
        public const float ChatSalonLigneEcart = 4f;
        public const float ChatSalonLigneMesuree = 21f;
        public const float ChatSalonTitreCorps = 24f;
        public const float PlaqueRejoindreY = 880f;
        public const float CarteRejoindreDroite = 267f;
        public const float CarteRejoindreHaut = 169f;
        /// <summary>
        /// Both RejoindreHauteur values exceed EcranHauteur (1080): 1200 and 1440.
        /// </summary>
        public const float RejoindreHauteurSansRecentrage = 1200f;
        public const float RejoindreHauteurRecentree = 1440f;
        public const float BoutonRejoindreLargeur = 517f;
        /// <summary>
        /// BoutonCollerLargeur (362), BoutonCollerHauteur (81) and BoutonRejoindreHauteur (111)
        /// each have a Mesure counterpart further down with a different value (320, 84, 112).
        /// Neither references the other.
        /// </summary>
        public const float BoutonCollerLargeur = 362f;
        public const float BoutonCollerHauteur = 81f;
        public const float BoutonRejoindreHauteur = 111f;
        public const float RejoindreMarge = 60f;
        public const float RejoindrePilePas = 30f;
        public const float RejoindreEnTetePas = 8f;
        public const float RejoindreEnTeteHaut = 64f;
        public const float RejoindreConsigneHaut = 40f;
        public const float SeparateurRejoindreLargeur = 320f;
        public const float CarteHebergerHauteur = 109f;
        public const float CarteHebergerLargeur = 658f;
        public const float RejoindreCollerCorps = 31f;
        public const float RejoindreValiderCorps = 51f;
        public const float RejoindreHebergerCorps = 33f;
        public const float HebergerDisque = 77f;
        public const float HebergerRetrait = 53f;
        public const float HebergerEcart = 60f;
        public const float SalonMarge = 29f;
        public const float SalonColonne = 728f;
        public const float SalonColonnesEcart = 30f;
        public const float SalonColonneRetrait = 4f;
        public const float SalonEnTeteCarteHaut = 182f;
        public const float SalonSousTitreY = 200f;
        public const float SalonOngletsHaut = 13f;
        public const float SalonOngletsHauteur = 63f;
        public const float SalonPanneauxHaut = 101f;
        public const float SalonAppliquerBas = 99f;
        public const float SalonAppliquerX = 203f;
        public const float SalonDisqueTitre = 118f;
        public const float SalonBandeX = 165f;
        public const float SalonBandeY = 44f;
        public const float SalonBandeEcart = 14f;
        public const float SalonBandeSousTitreY = 68f;
        public const float SalonEnTeteGrilleY = 116f;
        public const float SalonEnTeteGrilleHauteur = 40f;
        public const float SalonGrilleHaut = 79f;
        public const float SalonEnTeteGrilleCorps = 28f;
        public const float SalonAppliquerCorps = 35f;
        public const float SalonKeycapX = 460f;
        public const float SalonKeycapY = 975f;
        /// <summary>
        /// SalonGrilleRangees is typed float (2f). An int loop counter compared with it is promoted
        /// to float, and using it as an int count needs a cast.
        /// </summary>
        public const float SalonGrilleRangees = 2f;
        public const float SalonAvisHauteur = 70f;
        public const float SalonAscenseurRetrait = 24f;
        public const float VignetteAreneTuile = 136f;
        public const float IconeAleatoire = 80f;
        public const float CaseVideArene = 36f;
        public const float ModaleDeblocage = 1016f;
        public const float DeblocageHalo = 640f;
        public const float DeblocageHaloAlpha = 0.7f;
        public const float DeblocageEtincelleRayon = 280f;
        public const float DeblocageSceneDegagement = 72f;
        public const float DeblocageChampLargeur = 760f;
        public const float DeblocageChampHauteur = 120f;
        public const float DeblocageSceau = 120f;
        public const float DeblocageRaisonHauteur = 32f;
        public const float DeblocageEquiperCorps = 60f;
        /// <summary>
        /// DeblocageMascotteDebord (-24) and DeblocageMascotteY (-40) are both negative.
        /// </summary>
        public const float DeblocageMascotteDebord = -24f;
        public const float DeblocageMascotteY = -40f;
        public const float PresentationCarteY = 16f;
        public const float PresentationTitreY = 64f;
        public const float PresentationChipsY = 176f;
        public const float PresentationChipHauteur = 48f;
        public const float PresentationChipsEcart = 16f;
        public const float ReboursX = 40f;
        public const float ReboursY = 104f;
        public const float ReboursHorloge = 48f;
        public const float ReboursLabelCorps = 24f;
        /// <summary>
        /// PresentationListeY is negative (-52), unlike the other Presentation Y values.
        /// </summary>
        public const float PresentationListeY = -52f;
        public const float PresentationVignetteEcart = 12f;
        public const float BandeauPreparationY = 64f;
        public const float VignettePortrait = 216f;
        public const float VignettePortraitY = 128f;
        public const float VignettePseudoY = 88f;
        public const float VignetteChipY = 32f;
        public const float VignetteMiniature = 28f;
        public const float ResumeTitreY = 96f;
        public const float ResumeSceneTitre = 128f;
        public const float ResumePanneauHaut = 192f;
        public const float ResumeEnteteY = 48f;
        public const float ResumeColonnesY = 112f;
        public const float ResumeListeHaut = 128f;
        public const float ResumeRangeeEcart = 2f;
        public const float ResumeIconeColonne = 24f;
        public const float ResumeContinuerX = 60f;
        public const float ResumeContinuerY = 88f;
        public const float ResumeEnteteSectionCorps = 32f;
        public const float FinContinuerLargeur = 440f;
        public const float ResumePanneauBas = 48f;
        /// <summary>
        /// DissolutionLargeur (0.2) and DissolutionDouceur (0.3) are fractions, unlike the pixel
        /// sizes around them.
        /// </summary>
        public const float DissolutionLargeur = 0.2f;
        public const float DissolutionDouceur = 0.3f;
        public const float ResumeMascotte = 192f;
        public const float ResumeMascotteX = 160f;
        public const float ResumeMascotteY = 240f;
        public const float ResumeBadgeX = 40f;
        public const float ResumeBadge = 48f;
        /// <summary>
        /// The Resume columns start at 648, 824 and 984. KillsX plus ResumeColonneLargeur reaches
        /// 808, which is 16 before SuicidesX.
        /// </summary>
        public const float ResumePortraitX = 132f;
        public const float ResumePortrait = 48f;
        public const float ResumePseudoX = 208f;
        public const float ResumeColonneKillsX = 648f;
        public const float ResumeColonneSuicidesX = 824f;
        public const float ResumeColonneTotalX = 984f;
        public const float ResumeColonneLargeur = 160f;
        public const float ResumeColonneTotalLargeur = 200f;
        public const float VictoireTitreY = 96f;
        public const float VictoireCouronne = 96f;
        public const float VictoireCouronneDebord = 40f;
        public const float VictoireRameauX = 520f;
        public const float TitrePeintFinHauteur = 176f;
        public const float VictoireChipY = 208f;
        public const float VictoireVerdictY = 208f;
        public const float PodiumHaut = 144f;
        public const float TableauFinLargeur = 1222f;
        public const float TableauFinHaut = 726f;
        public const float TableauFinBas = 96f;
        public const float TableauFinListeHaut = 58f;
        public const float TableauFinColonnesY = 28f;
        public const float TableauFinRetrait = 12f;
        public const float EnteteColonneCorps = 18f;
        public const float RangeeDeFinX = 48f;
        public const float RangeeDeFinY = 80f;
        public const float RangeeDeFinEcart = 16f;
        public const float ColonnePodium = 352f;
        public const float PodiumChipsHaut = 80f;
        public const float ChipRecompense = 24f;
        public const float ChipRecompenseEcart = 4f;
        public const float PlaqueScorePodiumY = 112f;
        public const float PlaqueNomPodiumY = 160f;
        public const float SoclePodiumBas = 88f;
        public const float SoclePodiumLargeur = 288f;
        public const float ScenePodium = 312f;
        public const float MedaillePodium = 72f;
        public const float MedaillePodiumDebord = 40f;
        public const float LiserePodium = 3f;
        public const float PointJoueur = 12f;
        public const float SceneColonneEquipe = 264f;
        public const float BulleRecompenseRetrait = 8f;
        public const int BulleRecompenseLignesMax = 2;
        /// <summary>
        /// PodiumMarcheXDuo (176) is half of PodiumMarcheX (352) by value only, and PodiumMarcheX
        /// equals ColonnePodium by value only.
        /// </summary>
        public const float PodiumMarcheX = 352f;
        public const float PodiumMarcheXDuo = 176f;
        public const float PodiumHalo = 320f;
        public const float PodiumHaloAlpha = 0.45f;
        public const float VictoireEquipeTitreY = 136f;
        public const float VictoireEquipeChipY = 312f;
        public const float VictoireEquipePiluleY = 376f;
        public const float VictoireEquipePilule = 72f;
        /// <summary>
        /// VictoireEquipeBande (1728) is 192 narrower than EcranLargeur.
        /// </summary>
        public const float VictoireEquipeBande = 1728f;
        public const float VictoireEquipeBlocsHaut = 416f;
        public const float VictoireEquipeBlocEcart = 32f;
        public const float BlocMargeClaire = 24f;
        public const float ColonneEquipe = 240f;
        public const float ColonneEquipeEcart = 24f;
        public const float BandeauEquipe = 64f;
        public const float BandeauEquipeRetrait = 16f;
        public const float BandeauEquipeEmblemePlace = 80f;
        public const float BandeauEquipeNomCorps = 24f;
        public const float VictoireEquipeVerdictY = 920f;
        public const float ScoreTitreY = 88f;
        /// <summary>
        /// ScoreLigneLargeur (1352) equals ScorePanneauLargeur minus 64 (1416 − 2 × 32), but it is
        /// a literal, so it does not follow changes to the panel width.
        /// </summary>
        public const float ScorePanneauLargeur = 1416f;
        public const float ScorePanneauHaut = 152f;
        public const float ScoreColonnesY = 48f;
        public const float ScoreListeHaut = 96f;
        public const float ScoreLigneEcart = 14f;
        public const float ScorePanneauBas = 40f;
        public const float ScoreMascotte = 192f;
        public const float ScoreMascotteX = 160f;
        public const float ScoreMascotteY = 160f;
        public const float ScorePanneauDecalage = 32f;
        public const float ScoreCouronne = 32f;
        public const float ScoreCouronneX = 40f;
        public const float ScoreBadgeX = 36f;
        public const float ScoreBadge = 64f;
        public const float ScorePortraitX = 136f;
        public const float ScorePortrait = 72f;
        public const float ScorePseudoX = 248f;
        /// <summary>
        /// ScoreColonneKillsX plus ScoreColonneKillsLargeur reaches 846, which is 24 before
        /// ScoreColonneScoreX (870). The score column then extends to 1142.
        /// </summary>
        public const float ScoreColonneKillsX = 686f;
        public const float ScoreColonneKillsLargeur = 160f;
        public const float ScoreColonneScoreX = 870f;
        public const float ScoreColonneScoreLargeur = 272f;
        public const float ScoreValeurY = 16f;
        /// <summary>
        /// ScoreJetonsY is negative (-20), while ScoreValeurY (16) is positive.
        /// </summary>
        public const float ScoreJetonsY = -20f;
        public const float ScoreJetonsHauteur = 20f;
        public const float ScoreJetonsLargeur = 466f;
        public const float ScoreLigneLargeur = 1352f;
        public const float ScoreEnteteJoueurX = 184f;
        public const float ScorePseudoCorps = 28f;
        public const float ScoreValeurCorps = 35f;
        /// <summary>
        /// ScoreEquipeCadreLargeur (1648) exceeds ScoreEquipeBande (1592) by 56. Both are literals.
        /// </summary>
        public const float ScoreEquipeCadreLargeur = 1648f;
        public const float ScoreEquipeBande = 1592f;
        public const float ScoreEquipeBlocsHaut = 152f;
        public const float ScoreEquipeBlocEcart = 16f;
        public const float BlocRetrait = 16f;
        public const float BlocBandeauY = 16f;
        public const float BlocPlacesHaut = 96f;
        public const float PlaqueEquipierEcart = 8f;
        public const float BlocJetonsHauteur = 24f;
        public const float BlocJetonsBas = 24f;
        public const float ScoreEquipeLegendeEcart = 24f;
        public const float ScoreEquipeLegendeHauteur = 40f;
        public const float ScoreEquipeAir = 32f;
        public const float ScoreEquipeMascotte = 176f;
        public const float ScoreEquipeMascotteX = 96f;
        public const float ScoreEquipeMascotteY = 88f;
        public const float PlaqueEquipier = 84f;
        public const float PlaquePortraitX = 16f;
        public const float PlaquePortrait = 72f;
        public const float PlaqueNomX = 112f;
        public const float RecompensesTitreY = 176f;
        public const float RecompensesTexteX = 380f;
        public const float RecompensesMedailleX = 264f;
        public const float RecompensesMedaille = 96f;
        public const float RecompensesSousTitreY = 224f;
        public const float RecompensesChipsY = 264f;
        public const float RecompensesChipsEcart = 16f;
        public const float RecompensesChipHauteur = 40f;
        public const float RecompensesPanneauX = 256f;
        public const float RecompensesPanneauHaut = 288f;
        public const float RecompensesMonnaiesDroite = 248f;
        public const float RecompensesFilHaut = 736f;
        public const float PanneauEnteteY = 36f;
        public const float PanneauEnteteGlyphe = 28f;
        public const float PanneauRetrait = 32f;
        public const float PanneauContenuHaut = 72f;
        public const float RecompensesScene = 304f;
        public const float RecompensesHalo = 340f;
        public const float RecompensesHaloAlpha = 0.35f;
        public const float RecompensesEtoile = 112f;
        public const float PiluleGainDroite = 212f;
        public const float PiluleGainY = 112f;
        public const float MedaillonPalier = 112f;
        public const float MedaillonPalierY = 232f;
        public const float MedaillonLegendeY = 40f;
        public const float BarreXpLargeur = 320f;
        public const float BarreXpHauteur = 24f;
        public const float BarreXpEcart = 24f;
        public const float LienPasseY = 36f;
        public const float TuileMonnaieEcart = 11f;
        public const float TuileMonnaiePiece = 80f;
        public const float TuileMonnaiePieceX = 48f;
        public const float TuileMonnaieMontantX = 144f;
        public const float MentionButinY = 32f;
        /// <summary>
        /// Along a LigneRecu row, LigneRecuModeX + LigneRecuMode = 44, below LigneRecuLibelleX
        /// (68). LigneRecuLibelleX + LigneRecuLibelleLargeur = 368, below LigneRecuPastillesX
        /// (392).
        /// </summary>
        public const float LigneRecuEcart = 8f;
        public const float LigneRecuModeX = 16f;
        public const float LigneRecuMode = 28f;
        public const float LigneRecuLibelleX = 68f;
        public const float LigneRecuLibelleLargeur = 300f;
        public const float LigneRecuPastillesX = 392f;
        public const float LigneRecuPastillePas = 128f;
        public const float LigneRecuPiece = 24f;
        public const float LigneRecuMontantLargeur = 88f;
        public const float LigneRecuDateLargeur = 128f;
        public const float LigneRecuDateDroite = 16f;
        public const float RecompensesContinuerX = 280f;
        public const float RecompensesContinuerY = 184f;
        public const float RecompensesMascotte = 192f;
        /// <summary>
        /// MatchColonneGauche (560) plus MatchColonneDroite (466) is 1026. MatchColonneGaucheX and
        /// MatchColonneDroiteX are both 32 but independent.
        /// </summary>
        public const float ModaleDePartie = 1248f;
        public const float MatchColonneGauche = 560f;
        public const float MatchColonneDroite = 466f;
        public const float MatchActionHauteur = 128f;
        public const float MatchActionsEcart = 22f;
        public const float MatchColonneDroiteRemonte = 128f;
        public const float MatchCartePiedRemonte = 80f;
        public const float MatchKeycapY = 16f;
        public const float MatchCarteY = 40f;
        public const float MatchColonneGaucheX = 32f;
        public const float MatchColonneDroiteX = 32f;
        public const float MatchActionLabelCorps = 40f;
        public const float MatchActionGlyphe = 64f;
        public const float MatchBlocEcart = 16f;
        public const float MatchMascotte = 160f;
        public const float MatchMascotteDebord = 40f;
        public const float MatchChatHauteur = 256f;
        public const float LigneJoueurEcart = 4f;
        public const float LigneJoueurPortraitX = 12f;
        public const float LigneJoueurPortrait = 56f;
        public const float LigneJoueurPastilleX = 56f;
        public const float LigneJoueurPastille = 16f;
        public const float LigneJoueurPseudoX = 104f;
        public const float LigneJoueurChipDroite = 12f;
        public const float PanneauJoueursRetrait = 16f;
        public const float PanneauJoueursBas = 8f;
        public const float TitreDeManche = 128f;
        public const float TitreDeMancheHauteur = 312f;
        public const float TitrePeintMancheHauteur = 320f;
        public const float CarteDeMancheHaut = 251f;
        /// <summary>
        /// 19f / 10f folds to 1.9, whereas 19 / 10 in integers would be 1.
        /// </summary>
        public const float HaloDeMancheFacteur = 19f / 10f;
        /// <summary>
        /// The TitreManche fractions fold to 0.22, 0.3 and 0.4. TitreMancheOmbreDecalage is -1f /
        /// 2f = -0.5; the integer form -1 / 2 would truncate toward zero and give 0.
        /// </summary>
        public const float TitreMancheContour = 11f / 50f;
        public const float TitreMancheOmbreDilatation = 3f / 10f;
        public const float TitreMancheOmbreDouceur = 2f / 5f;
        public const float TitreMancheOmbreDecalage = -1f / 2f;
        public const float TitreMancheOmbreAlpha = 0.35f;
        /// <summary>
        /// CarteDeMancheMin (640) is below CarteDeMancheMax (1664). Nothing checks that order if
        /// either is edited.
        /// </summary>
        public const float CarteDeMancheMin = 640f;
        public const float CarteDeMancheMax = 1664f;
        public const float CarteDeMancheY = 40f;
        public const float CarteDeMancheRetrait = 48f;
        public const float CarteDeMancheRetraitHaut = 24f;
        public const float ChipDeManche = 62f;
        public const float ChipDeMancheEcart = 16f;
        public const float ChipDeMancheGlyphe = 24f;
        public const float ChipDeMancheRetrait = 20f;
        public const float RangeeDeChipsLargeur = 1568f;
        public const float RangeesDeChipsEcart = 12f;
        public const float SceneDeManche = 192f;
        public const float DoodleDeManche = 48f;
        public const float DoodleDeMancheRetrait = 56f;
        public const float ToastMargeHaut = 24f;
        public const float ToastEcart = 12f;
        public const float ToastIcone = 40f;
        /// <summary>
        /// ToastPile, ToastLignesMax and ToastLignesEtendues are ints (3, 2, 6).
        /// ToastLignesEtendues is three times ToastLignesMax by value only.
        /// </summary>
        public const int ToastPile = 3;
        public const int ToastLignesMax = 2;
        public const int ToastLignesEtendues = 6;
        /// <summary>
        /// Each Compact toast size is smaller than its plain one: 20 against 27 for the title and
        /// 18 against 26 for the text.
        /// </summary>
        public const float ToastTitreCorps = 27f;
        public const float ToastTexteCorps = 26f;
        public const float ToastTitreCorpsCompact = 20f;
        public const float ToastTexteCorpsCompact = 18f;
        public const float ChargementAnneau = 72f;
        public const float ChargementArc = 270f;
        public const float ChargementTexteY = 48f;
        public const float EtatVideIllustrationY = 96f;
        public const float EtatVideTitreY = 104f;
        public const float EtatVideTexteY = 56f;
        public const float EtatVideRetrait = 48f;
        /// <summary>
        /// EmblemeDebord (0.5) is a fraction among pixel-sized Embleme values.
        /// </summary>
        public const float EmblemeModale = 120f;
        public const float EmblemeModaleGlyphe = 64f;
        public const float EmblemeDebord = 0.5f;
        public const float CroixModale = 40f;
        public const float CroixRetrait = 16f;
        public const float EmblemeEclatAir = 12f;
        public const float SeparateurModaleLargeur = 320f;
        public const float BoutonModale = 40f;
        public const float ModaleTitreAirSousEmbleme = 24f;
        public const float EmblemeAlerte = 224f;
        public const float EmblemeCode = 168f;
        public const float ModaleOrnementNuY = 64f;
        public const float DoodleCoinModale = 40f;
        public const float CoinModaleRetrait = 24f;
        /// <summary>
        /// QuitterResterLargeur plus QuitterPartirLargeur is 704, which leaves 184 of ModaleQuitter
        /// (888).
        /// </summary>
        public const float QuitterResterLargeur = 392f;
        public const float QuitterPartirLargeur = 312f;
        public const float ModaleQuitter = 888f;
        public const float ModaleCorpsHautCompact = 104f;
        public const float AlerteOffsetY = 64f;
        public const float SeparateurModaleGlyphe = 28f;
        public const float EmblemeNuEclatAir = 32f;
        public const float BoutonEclatAir = 12f;
        public const float CodeRetourHauteur = 64f;
        public const float ModaleBasCompact = 32f;
        public const float CaseCodeHalo = 40f;
        public const float CaseCodeEclatX = -24f;
        public const float CaseCodeEclatY = 16f;
        public const float ChampGlypheModale = 30f;
        public const float ChampGlypheRetrait = 24f;
        public const float ChampOeilGlyphe = 32f;
        public const float EtiquetteChampCorps = 24f;
        /// <summary>
        /// InviteAlpha (0.72) is a fraction and matches VerreModaleLeger by value only.
        /// </summary>
        public const float InviteAlpha = 0.72f;
        public const float FilDEtapesPilule = 40f;
        public const float FilDEtapesPastilleChip = 48f;
        public const float FilDEtapesChipRetrait = 16f;
        /// <summary>
        /// FilDEtapesPointille is read by SiegeSilhouetteY and InspectTitreHaut, so those two stay
        /// at 8 only while this value does.
        /// </summary>
        public const float FilDEtapesPointille = 8f;
        public const float ResetTitreY = 131f;
        public const float ResetOrnementY = 105f;
        public const float ResetCorpsHaut = 165f;
        public const float ResetCarteInterieureHaut = 80f;
        public const float ResetCarteInterieureRetrait = 16f;
        public const float LoginTitreY = 88f;
        public const float LoginContenuHaut = 120f;
        public const float RenommageMarge = 140f;
        public const float RenommageContenuHaut = 116f;
        public const float RenommageChampHauteur = 86f;
        public const float ClavierContenuHaut = 116f;
        public const float ClavierApercuHauteur = 80f;
        public const float ClavierGrilleAir = 8f;
        public const float ClavierOffsetY = 40f;
        public const float FeedbackBulle = 104f;
        public const float KeycapCabochonHauteur = 44f;
        public const float LisereModale = 3f;
        /// <summary>
        /// ContourFondAlpha (0.6), CarteInterieureAlpha (0.55) and ZoneVitrineAlpha (0.06) are
        /// fractions between 0 and 1.
        /// </summary>
        public const float ContourFondAlpha = 0.6f;
        public const float CarteInterieureAlpha = 0.55f;
        public const float ZoneVitrineAlpha = 0.06f;
        public const float EclatsDeTitreModale = 48f;
        public const float EclatsDeTitreModaleAir = 12f;
        public const float ResetTitre = 40f;
        public const float ResetPiedBas = 64f;
        public const float ResetCarteInterieureBas = 32f;
        public const float ResetAideBas = 12f;
        public const float ResetSousTitreCorps = 24f;
        public const float ResetEclatBouton = 40f;
        public const float ResetFilLargeur = 608f;
        public const float LoginLiensHauteur = 44f;
        public const float LoginBasDeCarte = 40f;
        public const float RenommageBoutonAnnuler = 272f;
        public const float RenommageSeparateur = 480f;
        public const float ClavierMarge = 46f;
        public const float FeedbackBulleX = 135f;
        public const float FeedbackBulleY = 84f;
        public const float FeedbackTitreX = 308f;
        public const float FeedbackSousTitreY = 122f;
        public const float FeedbackRail = 104f;
        public const float FeedbackCoche = 44f;
        public const float FeedbackSeparateurTrait = 120f;
        public const float DiagnosticAlpha = 0.8f;
        public const float FeedbackSaisieCorps = 22f;
        public const float FeedbackContexteHauteur = 24f;
        public const float CompteEmbleme = 104f;
        public const float CompteEnTeteHauteur = 112f;
        public const float CompteBouclier = 128f;
        public const float CompteActionHauteur = 64f;
        public const float CompteMessageCorps = 24f;
        public const float CompteSousCarteRetrait = 12f;
        public const float CompteFiletPied = 712f;
        public const float RechargeEclatY = 8f;
        /// <summary>
        /// SocleClairLissage (0.35) and SocleEclairement (0.58) are fractions.
        /// </summary>
        public const float SocleClairLissage = 0.35f;
        public const float SocleEclairement = 0.58f;
        public const float PlancheEcart = 16f;
        public const float PlancheTitre = 48f;
        public const float PlancheRetrait = 48f;
        /// <summary>
        /// PlancheLargeur is defined as EcranLargeur, so it is 1920 and follows any change to the
        /// screen width.
        /// </summary>
        public const float PlancheLargeur = EcranLargeur;
        /// <summary>
        /// HaloTexteDilatation (1) and HaloTexteDouceur (0.35) are small ratios, unlike the
        /// BlocDeRefus sizes after them.
        /// </summary>
        public const float HaloTexteDilatation = 1f;
        public const float HaloTexteDouceur = 0.35f;
        public const float BlocDeRefusLargeur = 560f;
        public const float BlocDeRefusRetrait = 16f;
        public const float BlocDeRefusGlyphe = 28f;
        public const float BlocDeRefusEcart = 12f;
        public const float SeparateurOrneGlyphe = 20f;
        public const float SeparateurOrneAir = 12f;
        public const float FantomeAlpha = 0.7f;
        public const float FantomeBarre = 16f;
        public const float FantomeEcart = 12f;
        public const float FantomePilule = 48f;
        /// <summary>
        /// FantomeSecondeBarre (0.62) is a fraction, while FantomeBarre (16) and the other Fantome
        /// values are sizes.
        /// </summary>
        public const float FantomeSecondeBarre = 0.62f;
        public const float FantomeRetrait = 24f;
        public const float FantomeColonneEcart = 24f;
        /// <summary>
        /// ZebrageAlpha (0.6) is a float fraction. ZebragePas, on the next line, is an int (2).
        /// </summary>
        public const float ZebrageAlpha = 0.6f;
        public const int ZebragePas = 2;
        public const float ModaleInviteSous = 32f;
        public const float ModaleBasMinimum = 32f;
        public const float ModaleJetonsHautMinimum = 64f;
        public const float ModaleEnTeteY = 56f;
        public const float ModaleEnTeteHauteur = 152f;
        public const float ModaleEnTeteBas = 16f;
        public const float ModaleEnTeteMascotte = 192f;
        public const float ModaleEnTeteDebord = 150f;
        public const float ModaleEnTeteEcart = 16f;
        public const float ModaleEnTeteSousTitre = 40f;
        public const float ModaleEnTeteContenuHaut = 24f;
        public const float ModaleEnTeteTitreY = 4f;
        public const float ModaleEnTeteCarteHaut = 224f;
        public const float DisqueModale = 120f;
        public const float FilDEtapesPastille = 32f;
        public const float FilDEtapesHauteur = 40f;
        public const float FilDEtapesTrait = 64f;
        public const float LigneLiaisonHauteur = 44f;
        public const float LigneLiaisonMarque = 32f;
        /// <summary>
        /// LigneLiaisonEcart is ColonneJetonEcart / 2f, which gives 8 / 2 = 4. The f suffix keeps
        /// the division in float, so an odd source value such as 9 would give 4.5 rather than 4.
        /// </summary>
        public const float LigneLiaisonEcart = ColonneJetonEcart / 2f;
        public const float PanneauCompteHaut = 96f;
        public const float BandeDeTitreRetraitX = 48f;
        public const float BandeDeTitreRetraitY = 12f;
        public const float VersionPiluleRetrait = 16f;
        public const float ChevronBouton = 28f;
        public const float EclatsDeTitreAir = 8f;
        public const float PortraitCompte = 136f;
        public const float CtaFeedback = 440f;
        public const float CtaFeedbackHauteur = 100f;
        public const float CompteSousTitreCorps = 20f;
        public const float CompteChipHauteur = 40f;
        public const float CompteChipGlyphe = 22f;
        public const float CompteEnTeteLiaisons = 72f;
        public const float CompteCopier = 40f;
        public const float CompteCopierGlyphe = 22f;
        /// <summary>
        /// CompteCameePart (0.5), CompteBouclierPart (9f / 25f = 0.36) and JaugeDeMaintienPart (6f
        /// / 25f = 0.24) are fractions. The integer forms 9 / 25 and 6 / 25 would both be 0.
        /// </summary>
        public const float CompteCameePart = 0.5f;
        public const float CompteBouclierPart = 9f / 25f;
        public const float JaugeDeMaintienPart = 6f / 25f;
        public const float FicheCarteRetrait = 60f;
        public const float FicheDescriptionCorps = 22f;
        public const float FicheChipRareteHauteur = 52f;
        public const float FicheChipRareteCorps = 32f;
        public const float FicheChipRareteGlyphe = 28f;
        public const float FicheHorlogeHauteur = 48f;
        public const float FicheHorlogeGlyphe = 28f;
        public const float FicheDevise = 72f;
        public const float FicheMontantCorps = 64f;
        public const float FichePrixAir = 24f;
        public const float FicheCtaCorps = 34f;
        public const float FicheCtaJour = 16f;
        /// <summary>
        /// FicheFermerRetrait (0.2) is a fraction among Fiche pixel sizes.
        /// </summary>
        public const float FicheFermerRetrait = 0.2f;
        public const float PackPrixHauteur = 80f;
        public const float PackPrixCorps = 40f;
        public const float RechargeSoldeHauteur = 72f;
        public const float RechargeSoldeGlyphe = 40f;
        public const float RechargeSeparateurGlyphe = 20f;
        public const float PackBandeauGlyphe = 28f;
        public const float PackBandeauRetrait = 8f;
        public const float AnneauCarteOr = 6f;
        public const float HaloCarteMarge = 32f;
        public const float RechargeInterieurRetrait = 8f;
        /// <summary>
        /// RayonRechargeInterieur is RayonTuile + RechargeInterieurRetrait = 16 + 8 = 24. Changing
        /// either source constant changes it.
        /// </summary>
        public const float RayonRechargeInterieur = RayonTuile + RechargeInterieurRetrait;
        public const float CarteRechargeInterieureAlpha = 0.3f;
        public const float CelebrationSeparateurGlyphe = 28f;
        public const float CelebrationHaloAlpha = 0.9f;
        public const float CelebrationEtincelle = 44f;
        public const float CelebrationStickerHaut = 296f;
        public const float FicheMarge = 29f;
        public const float FicheCarteRetraitDroit = 24f;
        public const float FicheCarteRetraitHaut = 28f;
        public const float VerreFicheOpacite = 0.36f;
        public const float FicheSilhouetteCote = 600f;
        public const float FicheEclat = 56f;
        public const float FicheNomCorps = 64f;
        public const float FichePrixLibelleCorps = 36f;
        public const float FicheContenuCorps = 22f;
        public const float FichePileJeu = 12f;
        public const float FichePileEcartMinimal = 8f;
        public const float FichePileEcartPlancher = 4f;
        /// <summary>
        /// FicheDescriptionLignesMax and FicheRefusLignesMax are ints (2 each). They are
        /// independent of one another.
        /// </summary>
        public const int FicheDescriptionLignesMax = 2;
        public const int FicheRefusLignesMax = 2;
        public const float FicheRefusAirVertical = 4f;
        public const float FicheVisuel2DY = 40f;
        public const float HaloCtaMarge = 32f;
        public const float CelebrationPanneauY = 16f;
        public const float CelebrationHalo = 900f;
        public const float CelebrationSilhouetteCote = 520f;
        /// <summary>
        /// 72f / 100f folds to 0.72, whereas 72 / 100 in integers would be 0.
        /// </summary>
        public const float CelebrationPlateauPart = 72f / 100f;
        public const float CelebrationEquiperLargeur = 552f;
        public const float CelebrationRetourLargeur = 474f;
        public const float CelebrationActionsEcart = 32f;
        public const float TitreCarteHaut = 263f;
        public const float TitreLogoAir = 48f;
        public const float TitreCtaChevron = 40f;
        public const float TitreChevronRetrait = 40f;
        public const float TitreChevronPastille = 56f;
        /// <summary>
        /// TitreChevronPastilleAlpha folds to 16f / 100f = 0.16.
        /// </summary>
        public const float TitreChevronPastilleAlpha = 16f / 100f;
        public const float VersionPiluleHauteur = 48f;
        public const float VersionCorps = 24f;
        public const float RayonPlaqueSociale = 14f;
        public const float TitreMuetCote = 64f;
        public const float TitreMuetGlyphe = 36f;
        public const float TitreMuetBarre = 4f;
        /// <summary>
        /// TitreMuetBarreLongueur (43.2) is not a whole number. As a float it is stored as the
        /// nearest representable value.
        /// </summary>
        public const float TitreMuetBarreLongueur = 43.2f;
        public const float TitreMuetEcart = 16f;
        public const float ReadyAnneauEpaisseur = 7f;
        public const float ReadySeparateurLargeur = 640f;
        public const float ReadySeparateurTrait = 3f;
        public const float ReadySeparateurPoint = 14f;
        public const float ReadySeparateurPointsEcart = 40f;
        public const float ReadyCompteCorps = 20f;
        public const float ReadyCompteHauteur = 32f;
        public const float ReadyRefuserLargeur = 344f;
        /// <summary>
        /// ReadySoulignement is LigneDefiEcart / 4f = 16 / 4 = 4, so it follows the Defi row
        /// spacing. ReadySoulignementDebord (16) is an independent literal.
        /// </summary>
        public const float ReadySoulignement = LigneDefiEcart / 4f;
        public const float ReadySoulignementDebord = 16f;
        /// <summary>
        /// ReadySoulignementY is ComposerEcart, currently 8, and it changes whenever ComposerEcart
        /// does.
        /// </summary>
        public const float ReadySoulignementY = ComposerEcart;
        public const float ReadyMascotteAccepter = 140f;
        public const float ReadyMascotteAccepterX = -18f;
        public const float ReadyMascotteRefuser = 100f;
        public const float ReadyMascotteRefuserX = -62f;
        public const float ReadyMascotteRefuserY = 14f;
        /// <summary>
        /// SiegeAnneau (9) is thicker than SiegeAttenteAnneau (7). SiegeAnneauInterieur (2) is the
        /// thinnest of the three.
        /// </summary>
        public const float SiegeAnneau = 9f;
        public const float SiegeAttenteAnneau = 7f;
        public const float SiegeAnneauInterieur = 2f;
        public const float SiegeAnneauRetrait = 12f;
        public const float SiegeGlyphePret = 72f;
        public const float SiegeSilhouette = 88f;
        /// <summary>
        /// SiegeSilhouetteY is FilDEtapesPointille (8), so it moves with that value.
        /// </summary>
        public const float SiegeSilhouetteY = FilDEtapesPointille;
        public const float SiegePoint = 10f;
        public const float SiegePointPas = 18f;
        public const float SiegePointsBas = 22f;
        public const float PastilleSiegeCocheY = 11f;
        /// <summary>
        /// SalonTitreCorpsMin (28) is below SalonTitreCorps (38). SalonTitreLargeurMax (900) is an
        /// independent upper width.
        /// </summary>
        public const float SalonTitreY = 190f;
        public const float SalonTitreHauteur = 64f;
        public const float SalonTitreCorps = 38f;
        public const float SalonTitreGlyphe = 34f;
        public const float SalonTitreTuile = 56f;
        public const float SalonTitreEcart = 16f;
        public const float SalonDoodleX = 36f;
        public const float SalonTitreLargeurMax = 900f;
        public const float SalonTitreCorpsMin = 28f;
        /// <summary>
        /// The Trios tile values TuilesDeModePasTrios (100) and TuilesDeModeYTrios (257) differ
        /// from TuilesDeModePas (96) and TuilesDeModeY (250). They are separate literals.
        /// </summary>
        public const float TuileDeModeHauteur = 69f;
        public const float TuilesDeModePas = 96f;
        public const float TuilesDeModeY = 250f;
        public const float TuileDeModeGlyphe = 34f;
        public const float SiegesEcartDuosMesure = 17f;
        public const float PanneauDuosRetrait = 16f;
        public const float PanneauDuosRetraitBas = 22f;
        public const float PanneauDuosEnTeteMesure = 79f;
        public const float PanneauDuosBordHaut = 332f;
        /// <summary>
        /// BanniereDuosDebordMesure is 0, while BanniereDuosDebord is 38.
        /// </summary>
        public const float BanniereDuosDebordMesure = 0f;
        public const float JoinEquipeY = 44f;
        public const float JoinEquipeLargeurMesure = 160f;
        public const float JoinEquipeCorps = 20f;
        /// <summary>
        /// LancerDuosYMesure (972) is 11 below LancerDuosY... no: it is 11 above LancerDuosY (961).
        /// NoticeLancementDuosY (1042) stays below EcranHauteur.
        /// </summary>
        public const float LancerDuosYMesure = 972f;
        public const float NoticeLancementDuosY = 1042f;
        public const float PanneauDuosModeJour = 8f;
        public const float CodeSalonHauteur = 64f;
        public const float CodeSalonCorps = 28f;
        public const float CodeValeurCorps = 36f;
        public const float CopierHauteur = 42f;
        public const float ChevronsEchangeEcart = 12f;
        public const float BanniereTriosHaut = 296f;
        public const float BanniereTriosCorps = 28f;
        public const float SiegesTriosHaut = 363f;
        public const float ColonneTriosHautMesure = 320f;
        public const float ColonneTriosOngletHaut = 225f;
        public const float SiegeBordure = 4f;
        /// <summary>
        /// NoticeLancementTriosY (1020) is 22 above LancerTriosY... it is independent of
        /// LancerTriosY (946) and of the Duos notice (1042).
        /// </summary>
        public const float NoticeLancementTriosY = 1020f;
        public const float BanniereEclatAir = 8f;
        public const float BanniereTriosMascotte = 40f;
        public const float BanniereTriosMascotteRetrait = 48f;
        public const float BanniereTriosLisere = 3f;
        /// <summary>
        /// ColonneSalonHautMesure (240) is one of three separate literals for this column top, the
        /// others being 208 and 228.
        /// </summary>
        public const float ColonneSalonHautMesure = 240f;
        public const float SiegeEtatCorps = 20f;
        public const float SiegePointEtat = 16f;
        /// <summary>
        /// PseudoSiegeBasMesure (110), EtatSiegeBasMesure (30) and DisqueInviterSiegeMesure (69)
        /// differ from their plain counterparts (128, 84, 80). Editing one of a pair leaves the
        /// other untouched.
        /// </summary>
        public const float PseudoSiegeBasMesure = 110f;
        public const float EtatSiegeBasMesure = 30f;
        public const float DisqueInviterSiegeMesure = 69f;
        public const float SiegeInviterCorps = 24f;
        public const float AjouterBotLargeur = 190f;
        public const float CouronneSiegePeinte = 44f;
        public const float SiegeEclatX = 74f;
        public const float SiegeEclatY = 84f;
        /// <summary>
        /// SilhouetteSiegeAlphaMesure (0.55) differs from SilhouetteSiegeAlpha (0.35). Both are
        /// fractions.
        /// </summary>
        public const float SilhouetteSiegeAlphaMesure = 0.55f;
        public const float SilhouetteSiegeCote = 168f;
        public const float SiegeCremeRetrait = 4f;
        public const float SiegePointRetrait = 4f;
        public const float SalonModeNomCorps = 32f;
        public const float SalonAreneCorps = 30f;
        public const float SalonModeEtiquetteCorps = 16f;
        public const float SalonModeValeurCorps = 20f;
        public const float SalonModeSousLigneCorps = 14f;
        /// <summary>
        /// The Duos sizes are smaller than the plain ones: SalonAreneCorpsDuos 24 against
        /// SalonAreneCorps 30, and SalonModeValeurCorpsDuos 16 against SalonModeValeurCorps 20.
        /// </summary>
        public const float SalonAreneCorpsDuos = 24f;
        public const float SalonModeValeurCorpsDuos = 16f;
        public const float SalonModeResumeCorps = 15f;
        /// <summary>
        /// BlasonDeMode is read by BlasonBoomerangs, so changing it from 120 changes that ratio.
        /// </summary>
        public const float BlasonDeMode = 120f;
        /// <summary>
        /// BlasonBoomerangs is BlasonDeMode / 120f, so it is 1 at the current value. Setting
        /// BlasonDeMode to 140 would make it 1.1667.
        /// </summary>
        public const float BlasonBoomerangs = BlasonDeMode / 120f;
        /// <summary>
        /// BlasonBoomerangsY (-0.06) is negative and independent of BlasonBoomerangsYFraction
        /// (-0.44). BlasonCraneY (0.14) is likewise independent of BlasonCraneYFraction (0.07).
        /// </summary>
        public const float BlasonBoomerangsY = -6f / 100f;
        /// <summary>
        /// BlasonCrane folds to 50f / 100f = 0.5. It is not tied to BlasonCraneLargeur (0.27).
        /// </summary>
        public const float BlasonCrane = 50f / 100f;
        public const float BlasonCraneY = 14f / 100f;
        public const float BlasonRetraitHaut = 10f;
        public const float BlasonEclat = 40f;
        public const float BlasonEclatAir = 8f;
        public const float ModeSeparateurLargeur = 420f;
        public const float ModeColonneGlyphe = 32f;
        public const float VignetteCadre = 4f;
        /// <summary>
        /// ReglagesGlypheFraction folds to 55f / 100f = 0.55, the same value as
        /// SocialGlypheFraction and BlasonBoomerangsPart.
        /// </summary>
        public const float ReglagesGlypheFraction = 55f / 100f;
        public const float LancerCorps = 38f;
        public const float LancerMascotte = 80f;
        public const float LancerTriangle = 40f;
        public const float NoticeGlyphe = 30f;
        public const float NoticeHauteur = 40f;
        /// <summary>
        /// RejoindrePilePasMesure (26) and SeparateurRejoindreLargeurMesure (520) differ from
        /// RejoindrePilePas (30) and SeparateurRejoindreLargeur (320). These Mesure pairs are
        /// unlinked.
        /// </summary>
        public const float RejoindrePilePasMesure = 26f;
        public const float BoutonCollerLargeurMesure = 320f;
        public const float BoutonCollerHauteurMesure = 84f;
        public const float BoutonRejoindreHauteurMesure = 112f;
        public const float SeparateurRejoindreLargeurMesure = 520f;
        public const float RejoindreTriangle = 40f;
        public const float RefusRejoindreGlyphe = 40f;
        public const float RefusRejoindreCorps = 28f;
        public const float HebergerEclatX = 44f;
        public const float RefusRejoindreRetrait = 48f;
        public const float RejoindreEclat = 56f;
        public const float RejoindreEclatAir = 24f;
        public const float HebergerPlus = 36f;
        public const float SalonOngletLargeur = 215f;
        /// <summary>
        /// SalonOngletsHauteurMesure (73) and SalonOngletsHautMesure (10) differ from
        /// SalonOngletsHauteur (63) and SalonOngletsHaut (13).
        /// </summary>
        public const float SalonOngletsHauteurMesure = 73f;
        public const float SalonOngletsEcart = 15f;
        public const float SalonOngletsHautMesure = 10f;
        public const float SalonOngletGlyphe = 36f;
        /// <summary>
        /// SalonColonneGauche (725) is 3 below SalonColonne (728). SalonColonnesEcartMesure (20)
        /// differs from SalonColonnesEcart (30).
        /// </summary>
        public const float SalonColonneGauche = 725f;
        public const float SalonColonneDroite = 790f;
        public const float SalonColonnesEcartMesure = 20f;
        public const float SalonLigneHauteur = 96f;
        public const float SalonLigneBascule = 72f;
        public const float SalonLigneGlyphe = 40f;
        public const float SalonStepperCorps = 20f;
        public const float SalonStepperChevron = 22f;
        public const float SalonStepperRetrait = 20f;
        public const float SalonFilet = 2f;
        public const float SalonLibelleX = 104f;
        public const float SalonBulleAvatar = 68f;
        public const float SalonBulleHauteur = 70f;
        public const float SalonBullePointe = 16f;
        public const float SalonBulleEcart = 12f;
        /// <summary>
        /// SalonGrilleHautMesure (69) is 10 below SalonGrilleHaut (79).
        /// </summary>
        public const float SalonGrilleHautMesure = 69f;
        public const float SalonGrilleRetrait = 10f;
        public const float SalonTuileImageRetrait = 9f;
        public const float SalonTuileNomY = 205f;
        public const float SalonTuileNomCorps = 21f;
        public const float SalonCocheArene = 40f;
        public const float SalonAscenseurLargeur = 18f;
        public const float SalonAscenseurInterieur = 14f;
        public const float SalonTitreModaleCorps = 50f;
        public const float SalonSousTitreCorps = 24f;
        public const float SalonAppliquerHauteur = 84f;
        public const float SalonAppliquerLargeur = 340f;
        public const float SalonEnTeteGrilleGlyphe = 36f;
        public const float SalonBulleCorps = 20f;
        public const float SalonLibelleCorps = 22f;
        /// <summary>
        /// SalonTuileNomCorpsMin (16) is below SalonTuileNomCorps (21). Nothing here checks that
        /// order.
        /// </summary>
        public const float SalonTuileNomCorpsMin = 16f;
        /// <summary>
        /// SalonPiedRang is an int (3) among float sizes.
        /// </summary>
        public const int SalonPiedRang = 3;
        public const float SalonTitrePilule = 56f;
        public const float SalonTitreDisque = 44f;
        public const float SalonTitreDisqueGlyphe = 30f;
        public const float SalonTitrePiluleRetrait = 20f;
        public const float SalonTitrePiluleRetraitDroit = 32f;
        public const float TuilesDeModePasTrios = 100f;
        public const float TuilesDeModeYTrios = 257f;
        public const float ChatSalonJourTrios = 24f;
        public const float OngletArcRayon = 56f;
        public const float VignetteCadreBlanc = 2f;
        public const float VignetteRetraitBlanc = 2f;
        public const float AjouterBotCorpsPlein = 13f;
        public const float AjouterBotMargeCarte = 16f;
        public const float AjouterBotGlyphe = 20f;
        public const float AjouterBotEcart = 4f;
        public const float CommandeSalonRetrait = 18f;
        public const float KeycapSalonHauteur = 46f;
        public const float KeycapSalonCabochon = 32f;
        public const float KeycapSalonToucheCorps = 16f;
        public const float KeycapSalonActionCorps = 18f;
        public const float KeycapSalonEcart = 8f;
        public const float NoticeTriosLargeur = 447f;
        public const float NoticeTriosHauteur = 46f;
        public const float NoticeTriosCorps = 15f;
        public const float LancerPastille = 48f;
        public const float InviterAmisAir = 44f;
        public const float InviterAmisGlyphe = 36f;
        public const float InviterAmisChevron = 24f;
        /// <summary>
        /// SilhouettePersonnageAlpha (0.85) matches SilhouetteForgeAlpha by value only.
        /// </summary>
        public const float SilhouettePersonnageAlpha = 0.85f;
        public const float SocialCorps = 24f;
        public const float SocialTitre = 32f;
        public const float SqueletteSocialAlpha = 0.18f;
        public const float SocialVideIllustration = 256f;
        public const float SocialVideLargeur = 1000f;
        public const float InspectHistoriqueX = 728f;
        public const float InspectHistoriqueHaut = 336f;
        public const float InspectTitreX = 232f;
        /// <summary>
        /// InspectTitreHaut is FilDEtapesPointille, currently 8, so it follows that constant.
        /// </summary>
        public const float InspectTitreHaut = FilDEtapesPointille;
        public const float SocialAmisArt = 176f;
        public const float SocialChampLargeur = 544f;
        public const float PageSeparateurLargeur = 176f;
        public const float PageTitreCorps = 40f;
        public const float PageToucheCorps = 30f;
        public const float HowToTitreX = 208f;
        public const float HowToTitreCentreY = 116f;
        public const float SocialPiedCorps = 22f;
        public const float SocialPiedHauteur = 80f;
        public const float SocialTitreGlyphe = 104f;
        public const float SocialTitreEclat = 56f;
        public const float SilhouetteInspect = 272f;
        /// <summary>
        /// SuccesFantomeMarge is DoodleEtincelle (24) and changes with it.
        /// </summary>
        public const float SuccesFantomeMarge = DoodleEtincelle;
        public const float SuccesFantomeCentre = 416f;
        public const float SuccesFantomeGlypheY = 72f;
        public const float SuccesFantomeBarre = 216f;
        public const float SuccesFantomeGesteY = 40f;
        public const float SuccesVideIllustration = 320f;
        public const float SuccesTitreCorps = 56f;
        public const float SocialRechercheLargeur = 400f;
        public const float SocialGesteCorps = 28f;
        public const float SocialAmiNom = 26f;
        public const float SocialActivite = 20f;
        public const float DefiDeuxHauteur = 144f;
        public const float DefiDeuxMedaille = 104f;
        public const float SocialReplaysIllustration = 320f;
        public const float SocialReplaysTitre = 30f;
        public const float SocialVidePhraseY = 80f;
        public const float SocialVideAideY = 36f;
        public const float SocialTitreSuccesX = 96f;
        public const float SocialTitreSuccesY = 224f;
        public const float ProfilCadreY = 248f;
        public const float InspectCadreLargeur = 320f;
        public const float HistoriqueVideIllustration = 192f;
        public const float HistoriqueVideArtY = 112f;
        public const float HistoriqueVidePhraseY = 48f;
        public const float InspectVidePhraseY = 72f;
        public const float SocialSuccesPhraseY = 120f;
        public const float PageIllustrationCote = 416f;
        public const float PageCorps = 22f;
        /// <summary>
        /// ReplaysFantomePas (100) exceeds ReplaysFantomeHauteur (96) by 4.
        /// </summary>
        public const float ReplaysTitreDisque = 144f;
        public const float ReplaysTitreDisqueX = 160f;
        public const float ReplaysTitreGlyphe = 96f;
        public const float ReplaysFantomeHauteur = 96f;
        public const float ReplaysFantomePas = 100f;
        public const float ReplaysFantomeBas = 420f;
        public const float ReplaysFantomeNom = 248f;
        public const float ReplaysFantomeVignette = 118f;
        public const float ReplaysFantomeDate = 176f;
        public const float ReplaysArtY = 132f;
        public const float ReplaysMessageY = 112f;
        public const float ReplaysAideY = 72f;
        public const float SourceToucheCote = 56f;
        public const float SourceToucheGlyphe = 36f;
        public const float CourrierPhraseCorps = 32f;
        public const float CourrierArtCote = 360f;
        public const float SocialConversationHauteur = 128f;
        public const float SocialConversationBulle = 48f;
        public const float SocialSeparateurLargeur = 320f;
        public const float SocialGlypheFraction = 55f / 100f;
        public const float MajRecoursLargeur = 244f;
        public const float MajRecoursCorps = 26f;
        public const float MajRecoursJour = 84f;
        public const float PrepCartePlancher = 1040f;
        public const float PrepContenuHaut = 96f;
        public const float PrepEtapeCorps = 20f;
        public const float PrepJaugeHauteur = 20f;
        /// <summary>
        /// PrepLigneHauteur is NuancierChip * 7f / 4f, evaluated left to right: 16 × 7 = 112, then
        /// 112 / 4 = 28. Changing NuancierChip to 20 would make it 35.
        /// </summary>
        public const float PrepLigneHauteur = NuancierChip * 7f / 4f;
        public const float PrepRefusBudget = 96f;
        public const float PrepBarreLargeur = 560f;
        public const float PrepBarreBas = 108f;
        public const float PrepBarreJauge = 8f;
        public const float PrepBarreRangee = 44f;
        public const float PrepBarreEcart = 4f;
        public const float PrepBarreCorps = 18f;
        public const float PrepBarreInterlettrage = 15f;
        public const float PrepBarreGlyphe = 16f;
        public const float PrepBarreActivite = 22f;
        /// <summary>
        /// PrepBarreMesureAlpha (0.62) and PrepBarreRailAlpha (0.22) are fractions between 0 and 1.
        /// </summary>
        public const float PrepBarreMesureAlpha = 0.62f;
        public const float PrepBarreRailAlpha = 0.22f;
        public const float SupprCarte = 880f;
        public const float SupprContenuHaut = 96f;
        public const float SupprLigneGlyphe = 32f;
        /// <summary>
        /// SupprLigneEcart, SupprLigneRetrait and SupprPageEcart are each PastilleCoche / 3f = 36 /
        /// 3 = 12. They move together whenever PastilleCoche changes.
        /// </summary>
        public const float SupprLigneEcart = PastilleCoche / 3f;
        public const float SupprLigneRetrait = PastilleCoche / 3f;
        public const float SupprPageEcart = PastilleCoche / 3f;
        /// <summary>
        /// SupprListeEcart is Espace2 (8), so it follows the Espace scale's second step.
        /// </summary>
        public const float SupprListeEcart = Espace2;
        public const float SupprSeparateurGlyphe = 20f;
        public const float SupprEtiquetteHauteur = 24f;
        public const float SupprNomHauteur = 64f;
        public const float SupprEcheanceHauteur = 64f;
        public const float SupprMessageHauteur = 56f;
        /// <summary>
        /// PiluleDePartieLisere (3) equals LisereModale and LiserePodium by value only.
        /// </summary>
        public const float PiluleDePartieLisere = 3f;
    }
}
