/*
 * Holds the fixed layout measures, colors and a few color helpers that the UI2Clair screens read,
 * grouped in nested static classes of a partial class so each screen finds its numbers under one
 * name. Most values are const, so the compiler copies them into the code that reads them. The
 * Vector2 values, the three Vector4 particle tables of the adjustment backdrop (four numbers per
 * entry), the Color values and the Profil objects are static readonly and are built once, when
 * their class first initializes. AtelierB offers two Profil objects with the same fields, one for
 * the wide canvas and one for the compact device canvas. Boutique161 turns a rarity rank into an
 * offer tint, a surface preset and a label ink, and uses a WCAG-style luminance and contrast ratio
 * to keep that ink readable on its pill.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public static partial class UI2Clair
    {
        /// <summary>Les mesures de l’atelier d’ajustement (titre, devises, panneau, onglets, lignes, plateau).</summary>
        public static class Ajustement
        {
            /// <summary>
            /// The title group. TitreX 196 and SousTitreX 198 differ by 2, so title and subtitle
            /// starts are close but not equal. Move both if either changes, or the two texts will
            /// drift apart.
            /// </summary>
            public const float TitreDisque = 112f;
            public const float TitreDisqueGlyphe = 60f;
            public const float TitreX = 196f;
            public const float TitreHaut = 34f;
            public const float TitreLigne = 78f;
            public const float TitreEclat = 46f;
            /// <summary>
            /// The only negative value in the title group. The minus sign is part of the value, and
            /// dropping it reverses the tilt of the title flare.
            /// </summary>
            public const float TitreEclatRotation = -12f;
            public const float TitreEclatJour = 6f;
            public const float TitreEclatCentreY = 45f;
            public const float SousTitreX = 198f;
            public const float SousTitreHaut = 112f;
            public const float SousTitreLigne = 23f;
            public const float SousTitreTaille = 20f;
            /// <summary>
            /// The currency strip. The three gaps (DevisesRetraitGauche 18, DevisesRetraitDroit 24,
            /// DevisesEcart 22) are all different, so the strip is not symmetric.
            /// </summary>
            public const float DevisesHaut = 38f;
            public const float DevisesHauteur = 60f;
            public const float DevisesRetraitGauche = 18f;
            public const float DevisesRetraitDroit = 24f;
            public const float DevisesEcart = 22f;
            public const float DevisesPiece = 34f;
            public const float DevisesPieceJour = 8f;
            public const float DevisesTaille = 20f;
            /// <summary>
            /// PanneauLargeur 584 minus PanneauRetrait 28 on each side gives 528, which is exactly
            /// LigneLargeur. The three values stay consistent only when they are changed together.
            /// </summary>
            public const float PanneauLargeur = 584f;
            public const float PanneauHaut = 120f;
            public const float PanneauMargeDroite = 48f;
            public const float PanneauMargeBas = 48f;
            public const float PanneauRayon = 32f;
            public const float PanneauRetrait = 28f;
            public const float LigneLargeur = 528f;
            /// <summary>
            /// OngletsControle 424 equals four OngletTuileLargeur tiles of 104 (416) plus
            /// OngletsRetrait 4 at each end. OngletsHauteur 68 is OngletTuileHauteur 60 plus 4
            /// above and below. OngletsRayon 20 is OngletTuileRayon 16 plus the same 4.
            /// </summary>
            public const float OngletsHauteur = 68f;
            public const float OngletsControle = 424f;
            public const float OngletsRayon = 20f;
            public const float OngletsRetrait = 4f;
            public const float OngletTuileLargeur = 104f;
            public const float OngletTuileHauteur = 60f;
            public const float OngletTuileRayon = 16f;
            /// <summary>
            /// The face-tab measures. The VisageMiroirInterrupteur size lives with the Vector2
            /// values further down, not here.
            /// </summary>
            public const float VisageChipCentre = 106f;
            public const float VisageChipHauteur = 36f;
            public const float VisageChipTexte = 20f;
            public const float VisageCartesHaut = 140f;
            public const float VisageCarteHauteur = 72f;
            public const float VisageCartesEcart = 12f;
            public const float VisageCarteRayon = 16f;
            public const float VisageCarteGlyphe = 22f;
            public const float VisageCarteTexte = 17f;
            public const float VisageVisibiliteCote = 40f;
            public const float VisageVisibiliteGlyphe = 22f;
            public const float VisageVisibiliteDroite = 10f;
            public const float VisageMiroirCentre = 255f;
            public const float VisageMiroirTexte = 18f;
            public const float VisageRepereCote = 64f;
            public const float VisageReperePoint = 14f;
            /// <summary>
            /// The face section starts at 294, 532 and 650 are absolute values. They are not built
            /// from VisageLignePas 84, so adding a row to a section means editing the starts that
            /// follow it.
            /// </summary>
            public const float VisageSectionPositionHaut = 294f;
            public const float VisageLignePas = 84f;
            public const float VisageSectionTailleHaut = 532f;
            public const float VisageSectionRotationHaut = 650f;
            /// <summary>
            /// OngletGriseAlpha 0.36 matches DisqueGriseAlpha. EntreeGriseAlpha is 0.4, so greyed
            /// entries fade slightly less than greyed tabs and discs.
            /// </summary>
            public const float OngletGlyphe = 28f;
            public const float OngletTexte = 16f;
            public const float OngletInterligne = 19f;
            public const float OngletJour = 1f;
            public const float OngletGriseAlpha = 0.36f;
            public const float EpauleEcart = 8f;
            public const float EpauleClavierHauteur = 30f;
            public const float EpauleClavierTexte = 16f;
            /// <summary>
            /// EntreeInterlettrage is the one fractional spacing in this group (3.75). Every other
            /// entry measure is a whole number.
            /// </summary>
            public const float EntreeHauteur = 42f;
            public const float EntreeGlyphe = 20f;
            public const float EntreeTexte = 16f;
            public const float EntreeInterlettrage = 3.75f;
            public const float EntreeGriseAlpha = 0.4f;
            public const float DetailCaseMiniatureRetrait = 9f;
            public const float DisqueGriseAlpha = 0.36f;
            /// <summary>
            /// PadBoiteSurPiece is a ratio just above 1, not a length. Treat it as a multiplier
            /// when reading it.
            /// </summary>
            public const float PadBoiteSurPiece = 1.0666667f;
            /// <summary>
            /// The modified-marker dot: a 10 dot with a 2 border, set 9 from the right and 7 from
            /// the top.
            /// </summary>
            public const float PointModifie = 10f;
            public const float PointModifieDroite = 9f;
            public const float PointModifieHaut = 7f;
            public const float PointModifieLisere = 2f;
            /// <summary>
            /// PieceHauteur 40 equals PieceVignette 40, so the thumbnail fills the piece row's
            /// height.
            /// </summary>
            public const float PieceHaut = 84f;
            public const float PieceHauteur = 40f;
            public const float PieceVignette = 40f;
            public const float PieceVignetteRayon = 12f;
            public const float PieceNomJour = 12f;
            public const float PieceNomTaille = 18f;
            public const float PieceGlyphe = 24f;
            /// <summary>
            /// SectionFiletAlpha 0.09 is the faintest alpha in this class. The rule under a section
            /// title is meant to stay barely visible.
            /// </summary>
            public const float SectionHauteur = 28f;
            public const float SectionTexte = 22f;
            public const float SectionFiletJour = 14f;
            public const float SectionFilet = 2f;
            public const float SectionFiletAlpha = 0.09f;
            public const float SectionPremierHaut = 144f;
            public const float SectionJourApres = 10f;
            public const float SectionJourAvant = 22f;
            /// <summary>
            /// LigneRangeeY 26 plus LigneRangeeHauteur 36 gives 62, which is
            /// LigneAjustementHauteur. Adding LigneEcart 10 gives LignePas 72, the step from one
            /// row to the next.
            /// </summary>
            public const float LigneAjustementHauteur = 62f;
            public const float LignePas = 72f;
            public const float LigneLibelleHauteur = 22f;
            public const float LigneLibelleTaille = 18f;
            public const float LigneRangeeY = 26f;
            public const float LigneRangeeHauteur = 36f;
            /// <summary>
            /// BoutonCranCote 36 matches LigneRangeeHauteur 36. BoutonCranZone 44 is 8 larger, so
            /// the step button's hit area spills 4 past each side of its drawn square.
            /// </summary>
            public const float BoutonCranCote = 36f;
            public const float BoutonCranZone = 44f;
            public const float BoutonCranGlyphe = 16f;
            public const float LigneEcart = 10f;
            /// <summary>
            /// The slider: an 8-high rail, a 26 handle with a 10 dot and a 1.5 border.
            /// CurseurRetrait 13 is half of PoigneeCote 26.
            /// </summary>
            public const float RailHauteur = 8f;
            public const float CurseurRetrait = 13f;
            public const float PoigneeCote = 26f;
            public const float PoigneePoint = 10f;
            public const float PoigneePointLisere = 1.5f;
            /// <summary>
            /// Tick marks on the rail: 2 wide, 18 high, at half opacity.
            /// </summary>
            public const float RepereLargeur = 2f;
            public const float RepereHauteur = 18f;
            public const float RepereAlpha = 0.5f;
            /// <summary>
            /// The focus outline spills 12 horizontally and 8 vertically beyond the focused item,
            /// with an 18 corner radius.
            /// </summary>
            public const float FocusDebordX = 12f;
            public const float FocusDebordY = 8f;
            public const float FocusRayon = 18f;
            /// <summary>
            /// The value bubble. BulleFleche 5 and BulleJour 4 are small next to BulleHauteur 26.
            /// </summary>
            public const float BulleHauteur = 26f;
            public const float BulleRetrait = 9f;
            public const float BulleTexte = 15f;
            public const float BulleFleche = 5f;
            public const float BulleJour = 4f;
            /// <summary>
            /// HistoriqueCote 52 is smaller than ConfirmerHauteur 64, so the history buttons sit
            /// shorter than the confirm button.
            /// </summary>
            public const float HistoriqueCote = 52f;
            public const float HistoriqueGlyphe = 24f;
            public const float HistoriqueEcart = 12f;
            public const float ConfirmerLargeur = 240f;
            public const float ConfirmerHauteur = 64f;
            public const float ConfirmerGlyphe = 24f;
            public const float ConfirmerTexte = 24f;
            public const float ConfirmerEcart = 10f;
            /// <summary>
            /// PiedHauteur 64 equals ConfirmerHauteur 64, so the confirm button fills the footer's
            /// height.
            /// </summary>
            public const float PiedHauteur = 64f;
            /// <summary>
            /// The hints bar. IndicesPointAir 6 is 1 more than the IndicesPoint dot 5.
            /// </summary>
            public const float IndicesHauteur = 56f;
            public const float IndicesJourRetour = 20f;
            public const float IndicesRetraitGauche = 14f;
            public const float IndicesRetraitDroit = 22f;
            public const float IndicesGlyphe = 32f;
            public const float IndicesTexte = 16f;
            public const float IndicesPoint = 5f;
            public const float IndicesPointAir = 6f;
            public const float IndicesPointAlpha = 0.35f;
            public const float IndicesEcart = 10f;
            /// <summary>
            /// LumiereAlpha 0.78 goes with LumiereTaille 1200×1120, which is declared with the
            /// Vector2 values below.
            /// </summary>
            public const float LumiereCentreY = 500f;
            public const float LumiereAlpha = 0.78f;
            /// <summary>
            /// Vertical offsets of the pedestal layers: shadow at 0, glow at 3, ring at 4, top at
            /// 21. The order of these values sets which layer sits higher.
            /// </summary>
            public const float PlateauLueurY = 3f;
            public const float PlateauY = 21f;
            public const float PlateauAnneauY = 4f;
            public const float PlateauOmbreY = 0f;
            public const float PlateauLueurAlpha = 0.55f;
            public const float PlateauAnneauAlpha = 0.55f;
            public const float PlateauOmbreAlpha = 0.72f;
            /// <summary>
            /// Two ratios (about 1.10 horizontally, 1.28 vertically) rather than lengths. Both are
            /// above 1, so the shape they scale grows more in height than in width.
            /// </summary>
            public const float AnneauPlancheSurEllipse = 1.1034483f;
            public const float AnneauPlancheSurEllipseY = 1.28f;
            /// <summary>
            /// SolSousLaChrome 86 stands alone. Nothing else in this class is derived from it.
            /// </summary>
            public const float SolSousLaChrome = 86f;
            /// <summary>
            /// ParticuleLueur 2.2 and BokehLueur 3 are multipliers near the low single digits, not
            /// sizes. They sit next to the particle tables declared at the end of this class.
            /// </summary>
            public const float ParticuleLueur = 2.2f;
            public const float ParticuleLueurAlpha = 0.55f;
            public const float BokehLueur = 3f;
            /// <summary>
            /// The piece marker: a 34 marker with a 12 dot and a 2 border, a 3 stroke, and a 38
            /// backing at 0.3 alpha.
            /// </summary>
            public const float RepereDePiece = 34f;
            public const float RepereDePiecePoint = 12f;
            public const float RepereDePiecePointLisere = 2f;
            public const float RepereTrait = 3f;
            public const float RepereFond = 38f;
            public const float RepereFondAlpha = 0.3f;
            public const float RepereOmbre = 16f;
            /// <summary>
            /// Unlike the whole-number measures around them, the three Repere…Hauteur values lie
            /// between 0 and 1. Keep them in that range when editing.
            /// </summary>
            public const float RepereChapeauHauteur = 0.34f;
            public const float RepereLunettesHauteur = 0.75f;
            public const float RepereChaussuresHauteur = 0.25f;
            /// <summary>
            /// EclatsJourLunettes 38 replaces the general EclatsJour 16 for one case. The three
            /// EclatsHauteur values are again between 0 and 1.
            /// </summary>
            public const float EclatsTaille = 50f;
            public const float EclatsRotation = 14f;
            public const float EclatsJour = 16f;
            public const float EclatsJourLunettes = 38f;
            public const float EclatsHauteur = 0.45f;
            public const float EclatsHauteurLunettes = 0.15f;
            public const float EclatsHauteurChaussures = 0.7f;
            public const float TeteSousLeTitre = 4f;
            public const float TeteSousLeHaut = 24f;
            /// <summary>
            /// EchelleStudioMax 0.245 is a scale factor well below 1. The zoom, pedestal and
            /// framing values that follow are also factors, not lengths.
            /// </summary>
            public const float EchelleStudioMax = 0.245f;
            /// <summary>
            /// The feet zoom stays between 1.3 and 1.9. PiedsTeteHorsChamp 24 is the only length in
            /// this small group.
            /// </summary>
            public const float PiedsZoomMin = 1.3f;
            public const float PiedsZoomMax = 1.9f;
            public const float PiedsTeteHorsChamp = 24f;
            public const float PlateauEchelleMax = 1.7f;
            /// <summary>
            /// CadrageEchelleMin 0.6 and CadrageEchelleMax 2.6 bound the framing scale.
            /// CadrageMarge 1.35 is a factor between them.
            /// </summary>
            public const float CadrageMarge = 1.35f;
            public const float CadrageEchelleMax = 2.6f;
            public const float CadrageEchelleMin = 0.6f;
            /// <summary>
            /// The view window insets: 24 at the left and beside the panel, 16 at the top, 4 at the
            /// bottom. FenetrePiedsPartHaute 0.2 is a fraction.
            /// </summary>
            public const float FenetreGauche = 24f;
            public const float FenetreJourPanneau = 24f;
            public const float FenetreJourHaut = 16f;
            public const float FenetreJourBas = 4f;
            public const float FenetrePiedsPartHaute = 0.2f;
            /// <summary>
            /// FlashLisereForce 0.85 and FlashEclaircissement 0.3 are strengths between 0 and 1.
            /// </summary>
            public const float FlashLisereForce = 0.85f;
            public const float FlashEclaircissement = 0.3f;

            /// <summary>
            /// The Vector2 values are static readonly rather than const, because const cannot hold
            /// a struct. They are built once when the class initializes.
            /// </summary>
            public static readonly Vector2 TitreDisqueCoin = new Vector2(64f, 36f);
            public static readonly Vector2 VisageMiroirInterrupteur = new Vector2(64f, 38f);
            public static readonly Vector2 EpauleTouche = new Vector2(40f, 22f);
            public static readonly Vector2 PieceMiniature = new Vector2(36f, 34f);
            public static readonly Vector2 LumiereTaille = new Vector2(1200f, 1120f);
            /// <summary>
            /// The pedestal layers shrink in order: glow 780×230, top 448×112, ring 348×50, shadow
            /// 284×44. The top's width is exactly four times its height.
            /// </summary>
            public static readonly Vector2 PlateauLueur = new Vector2(780f, 230f);
            public static readonly Vector2 Plateau = new Vector2(448f, 112f);
            public static readonly Vector2 PlateauAnneau = new Vector2(348f, 50f);
            public static readonly Vector2 PlateauOmbre = new Vector2(284f, 44f);

            /// <summary>Les étoiles du décor : x, y, taille, alpha.</summary>
            public static readonly Vector4[] ParticulesEtoiles = new Vector4[]
            {
                new Vector4(-359f, 299f, 26f, 0.95f),
                new Vector4(323f, 245f, 18f, 0.9f),
                new Vector4(407f, 559f, 22f, 0.85f),
                new Vector4(-396.5f, 657.5f, 15f, 0.8f),
                new Vector4(326.5f, 806.5f, 13f, 0.7f),
                new Vector4(-292.5f, 457.5f, 11f, 0.7f)
            };

            /// <summary>Les étincelles du décor : x, y, taille, alpha.</summary>
            public static readonly Vector4[] ParticulesEtincelles = new Vector4[]
            {
                new Vector4(385f, 345f, 30f, 0.9f),
                new Vector4(-333f, 571f, 22f, 0.9f)
            };

            /// <summary>Les bokehs du décor : x, y, taille, rang.</summary>
            public static readonly Vector4[] ParticulesBokeh = new Vector4[]
            {
                new Vector4(-313.5f, 376.5f, 9f, 0f),
                new Vector4(357.5f, 429.5f, 7f, 1f),
                new Vector4(442f, 710f, 8f, 2f),
                new Vector4(-425f, 551f, 6f, 3f),
                new Vector4(257f, 185f, 6f, 4f),
                new Vector4(-167.5f, 230.5f, 5f, 5f)
            };
        }

        /// <summary>Le cadre « comme ça dans le jeu » (marque apercus-en-jeu-2).</summary>
        public static class ApercuEnJeu
        {
            /// <summary>La marque des panneaux « en jeu ».</summary>
            public const string Marque = "apercus-en-jeu-2";

            /// <summary>Le ratio d’usage du cadre (4 / 3).</summary>
            public const float RatioEcran = 4f / 3f;

            /// <summary>Le gris du jeu entourant la vue, à l’échelle d’un 1920×1080.</summary>
            public const float Cadre = 14f;

            /// <summary>Le cadre extérieur de la carte — plus arrondi que le cadre intérieur, comme dans le jeu.</summary>
            public const float RayonCarte = 26f;

            /// <summary>Les angles du cadre intérieur.</summary>
            public const float RayonEcran = 13f;

            /// <summary>La vue rend le corps entier à cette fraction de la hauteur du cadre, quand le panneau sert de support.</summary>
            public const float CorpsSurUnPanneau = 0.90f;

            /// <summary>La vue rend le corps à cette fraction de la hauteur du cadre, quand le décor plein cadre sert de fond.</summary>
            public const float CorpsSurLeDecor = 0.42f;

            /// <summary>Le débord de l’ombre du panneau, au-delà de la carte — à l’échelle 1920.</summary>
            public const float MargeDeLOmbre = 30f;

            /// <summary>La fine ligne claire autour du cadre intérieur.</summary>
            public const float LisereEcran = 2f;

            // ── L’ÉTIQUETTE de l’aperçu : un cartouche ──

            /// <summary>La hauteur du cartouche (30 px).</summary>
            public const float EtiquetteHauteur = 30f;

            /// <summary>Le retrait entre le cartouche et le bord du cadre (10 px).</summary>
            public const float EtiquetteRetrait = 10f;

            /// <summary>Le corps du libellé (13 px).</summary>
            public const float EtiquetteCorps = 13f;

            /// <summary>Le glyphe du cartouche (17 px).</summary>
            public const float EtiquetteGlyphe = 17f;

            /// <summary>Le jour à l’intérieur du cartouche (6 px).</summary>
            public const float EtiquetteJour = 6f;

            /// <summary>L’espace entre l’icône et le libellé à l’intérieur du cartouche (12 px).</summary>
            public const float EtiquetteMarge = 12f;

            /// <summary>
            /// EtiquetteAlpha 0.94 leaves the label pill slightly see-through.
            /// </summary>
            public const float EtiquetteAlpha = 0.94f;

            /// <summary>La largeur de référence du cartouche.</summary>
            public const float EtiquetteLargeurDeReference = 300f;

            /// <summary>Les bornes de l’échelle du cartouche.</summary>
            public const float EtiquetteEchelleMin = 0.92f;
            /// <summary>
            /// Applied to EtiquetteLargeurDeReference 300, the bounds 0.92 and 1.35 give widths
            /// from 276 to 405.
            /// </summary>
            public const float EtiquetteEchelleMax = 1.35f;

            /// <summary>La manette, jamais la touche : l’aperçu ne vit pas en clavier.</summary>
            public const string GlypheDeLEtiquette = "UI2_IcoClair_GameController";

            /// <summary>
            /// Measures for the shop preview. BoutiqueBoiteMin 110 is a floor, and the others are
            /// gaps and widths.
            /// </summary>
            public const float BoutiqueMarge = 24f;
            public const float BoutiqueSousLeNom = 12f;
            public const float BoutiqueLargeur = 264f;
            public const float BoutiqueSousLaCarte = 6f;
            public const float BoutiqueBoiteMin = 110f;
            /// <summary>
            /// RefontePartMinDeLaCreature 0.72 is a minimum share, between 0 and 1, beside two
            /// lengths.
            /// </summary>
            public const float RefonteLargeur = 280f;
            public const float RefonteJourDeColonne = 16f;
            public const float RefontePartMinDeLaCreature = 0.72f;
            public const float ConfirmationJour = 24f;
            public const float BoutiqueJourSousLeSocle = 12f;
            /// <summary>
            /// Two Fiche values come in a normal and a Compacte form: FicheDebord 58 against 8, and
            /// FichePartMax 0.6 against 0.5. Edit each pair together.
            /// </summary>
            public const float FicheLargeur = 400f;
            public const float FicheMargeDroite = 24f;
            public const float FicheJour = 16f;
            public const float FicheDebord = 58f;
            public const float FicheDebordCompacte = 8f;
            public const float FichePartMax = 0.6f;
            public const float FichePartMaxCompacte = 0.5f;
            public const float FicheMargeBord = 12f;
            public const float FicheSocleSousLaCarte = 70f;
            /// <summary>
            /// FicheRecul 0.94 with a floor of FicheReculMin 0.72. Both are factors below 1.
            /// </summary>
            public const float FicheRecul = 0.94f;
            public const float FicheReculMin = 0.72f;
            /// <summary>
            /// The collection card width runs from 280 to 380. CollectionRecul 0.55 and
            /// CollectionDemiCorps 0.33 are fractions.
            /// </summary>
            public const float CollectionLargeurMin = 280f;
            public const float CollectionLargeurMax = 380f;
            public const float CollectionEcart = 20f;
            public const float CollectionRecul = 0.55f;
            public const float CollectionRejouerRetrait = 12f;
            public const float CollectionDemiCorps = 0.33f;
            /// <summary>
            /// The phone layout values for the collection. CollectionTelephoneBasDeLaCarte 236 is
            /// the largest by far.
            /// </summary>
            public const float CollectionTelephoneJour = 12f;
            public const float CollectionTelephoneSousLaCarte = 8f;
            public const float CollectionTelephoneDescenteDeLaPuce = 64f;
            public const float CollectionTelephoneJourBande = 12f;
            public const float CollectionTelephoneBasDeLaCarte = 236f;
            public const float CollectionTelephonePiedsAuBas = 64f;
            /// <summary>
            /// FeteDemiCorps 0.355 is close to CollectionDemiCorps 0.33 but kept separate.
            /// </summary>
            public const float FeteLargeur = 440f;
            public const float FeteMargeDroite = 40f;
            public const float FeteJour = 16f;
            public const float FeteDemiCorps = 0.355f;
            /// <summary>
            /// PassePartMax 0.56 and PasseRecul 0.8 are fractions. PasseLargeurMax 300, PasseJour
            /// 14 and PasseLevee 6 are lengths.
            /// </summary>
            public const float PasseLargeurMax = 300f;
            public const float PasseJour = 14f;
            public const float PassePartMax = 0.56f;
            public const float PasseLevee = 6f;
            public const float PasseRecul = 0.8f;

            /// <summary>Le fond de l’écran tant que la vue n’est pas prête.</summary>
            public static readonly Color EcranEnAttente = Hex("#E6EEFD", 1f);
        }

        /// <summary>Les réglages de l’atelier B.</summary>
        public static class AtelierB
        {
            /// <summary>
            /// Two integer counts, not measures: 6 rows and 8 milestones.
            /// </summary>
            public const int LignesPrechauffees = 6;
            public const int JalonsPrechauffes = 8;

            /// <summary>L’icône nichée dans sa pastille de vignette.</summary>
            public const float GlypheDeVignetteAlpha = 0.90f;

            /// <summary>Les mesures d’une toile. Le texte y reste grand ;
            /// seuls le cadrage et l’occupation s’échelonnent avec la toile.</summary>
            public sealed class Profil
            {
                /// <summary>
                /// Left false by Pc, whose initializer does not set it, and set true only by
                /// Compact.
                /// </summary>
                public bool compact;
                /// <summary>
                /// The design canvas size each profile is drawn for.
                /// </summary>
                public Vector2 toile;

                /// <summary>
                /// The slab margins and corner radius. Pc uses 104/72/80/72 and Compact uses
                /// 24/16/16/40.
                /// </summary>
                public float dalleMargeX, dalleMargeHaut, dalleMargeBas, dalleRayon;
                public float enTeteHauteur, enTeteRetrait;
                public float retourLargeur, actionLargeur, actionHauteur;
                public float titreCorps, sousTitreCorps, arche, eclatsCote, contenuRetraitX, contenuRetraitBas;
                /// <summary>
                /// Text and spacing sizes. In Compact, corps and petit are both 21, so the two text
                /// sizes become the same there.
                /// </summary>
                public float jour, corps, petit, legende, grandTitre, titreDeCarte;
                /// <summary>Les hauteurs des boutons.</summary>
                public float bouton, boutonGrand, boutonM, boutonL;
                /// <summary>Le glyphe des boutons.</summary>
                public float glyphe;
                /// <summary>La largeur du rail et les hauteurs des rubriques et des lignes.</summary>
                public float railLargeur, rubriqueHauteur, ligneHauteur, ligneJour;
                /// <summary>La vignette, les boutons des lignes, les colonnes.</summary>
                public float vignetteLigne, ouvrirLargeur, reprendreLargeur, colonneJetons;
                /// <summary>
                /// In Compact, champIdeeHauteur, segmentHauteur and serieHauteur all shrink to 66.
                /// That is the same value as boutonM and boutonL there.
                /// </summary>
                public float champIdeeHauteur, segmentHauteur, jetonCarteHauteur, serieLargeur, serieHauteur, piedHauteur;
                /// <summary>La légende sous la vitrine et la part qu’elle occupe de la toile.</summary>
                public float carteDessinLegende, partDeLaVitrine;
                /// <summary>
                /// dossierLargeur is 600 in Pc and 380 in Compact.
                /// </summary>
                public float dossierLargeur;
                /// <summary>La confirmation : carte, pictogramme.</summary>
                public Vector2 confirmation, confirmationImage;
                /// <summary>
                /// The mascot size (248 in Pc, 128 in Compact), with its center given separately in
                /// mascotteCentre.
                /// </summary>
                public float mascotte;
                public Vector2 mascotteCentre;
                /// <summary>
                /// banniereHauteur is 96 in Pc and 66 in Compact.
                /// </summary>
                public float banniereHauteur;
            }

            /// <summary>
            /// Pc and Compact are shared static readonly references, but every Profil field is a
            /// public writable field. A write through either object is seen by every reader of that
            /// profile. Compact names UI2Clair.Compact fully because, inside AtelierB, the bare
            /// name Compact means the profile field.
            /// </summary>
            public static readonly Profil Pc = new Profil
            {
                toile = new Vector2(1920, 1080),
                dalleMargeX = 104, dalleMargeHaut = 72, dalleMargeBas = 80, dalleRayon = 72,
                enTeteHauteur = 136, enTeteRetrait = 48,
                retourLargeur = 280, actionLargeur = 392, actionHauteur = 80,
                titreCorps = 64, sousTitreCorps = 28, arche = 72, eclatsCote = 40,
                contenuRetraitX = 48, contenuRetraitBas = 40,
                jour = 24, corps = 26, petit = 22, legende = 20,
                grandTitre = 48, titreDeCarte = 38,
                bouton = 30, boutonGrand = 36, boutonM = 72, boutonL = 88, glyphe = 32,
                railLargeur = 360, rubriqueHauteur = 88, ligneHauteur = 216, ligneJour = 24,
                vignetteLigne = 176, ouvrirLargeur = 232, reprendreLargeur = 232, colonneJetons = 520,
                champIdeeHauteur = 168, segmentHauteur = 72, jetonCarteHauteur = 142,
                serieLargeur = 280, serieHauteur = 64, piedHauteur = 128,
                carteDessinLegende = 112, partDeLaVitrine = 0.50f,
                dossierLargeur = 600,
                confirmation = new Vector2(1104, 472), confirmationImage = new Vector2(400, 320),
                mascotte = 248,
                mascotteCentre = new Vector2(176, 160),
                banniereHauteur = 96
            };

            /// <summary>La toile compacte de l’appareil réel.</summary>
            public static readonly Profil Compact = new Profil
            {
                compact = true, toile = UI2Clair.Compact.ToileDeConception,
                dalleMargeX = 24, dalleMargeHaut = 16, dalleMargeBas = 16, dalleRayon = 40,
                enTeteHauteur = 92, enTeteRetrait = 20,
                retourLargeur = 240, actionLargeur = 248, actionHauteur = 66,
                titreCorps = 32, sousTitreCorps = 21, arche = 36, eclatsCote = 22,
                contenuRetraitX = 20, contenuRetraitBas = 16,
                jour = 12, corps = 21, petit = 21, legende = 17,
                grandTitre = 30, titreDeCarte = 24,
                bouton = 21, boutonGrand = 24, boutonM = 66, boutonL = 66, glyphe = 24,
                railLargeur = 300, rubriqueHauteur = 66, ligneHauteur = 136, ligneJour = 12,
                vignetteLigne = 88, ouvrirLargeur = 160, reprendreLargeur = 160, colonneJetons = 340,
                champIdeeHauteur = 66, segmentHauteur = 66, jetonCarteHauteur = 92,
                serieLargeur = 152, serieHauteur = 66, piedHauteur = 80,
                carteDessinLegende = 72, partDeLaVitrine = 0.48f,
                dossierLargeur = 380,
                confirmation = new Vector2(760, 380), confirmationImage = new Vector2(240, 200),
                mascotte = 128,
                mascotteCentre = new Vector2(84, 76),
                banniereHauteur = 66
            };
        }

        /// <summary>
        /// Cabin and list measures, mostly lengths, plus one page count, one date format and two
        /// colors/offsets.
        /// </summary>
        public static class AtelierU3
        {
            /// <summary>La ligne d’état de la cabine : une ligne de hauteur 32, jamais un panneau à cadre.</summary>
            public const float LigneEtat = 32f;

            /// <summary>
            /// BlocHauteur 88 is the block tile height, read with LargeurUtile 816.
            /// </summary>
            public const float BlocHauteur = 88f;

            /// <summary>La largeur utile du panneau partagée des tuiles de bloc.</summary>
            public const float LargeurUtile = 816f;

            /// <summary>
            /// GesteSecondaire 336 is 32 narrower than GesteLargeur 368.
            /// </summary>
            public const float GesteHauteur = 72f;
            public const float GesteLargeur = 368f;
            public const float GesteSecondaire = 336f;
            public const float GesteEcart = 24f;

            /// <summary>La pile des deux tuiles de geste, ancrée haut.</summary>
            public const float PileHaut = 128f;

            /// <summary>La hauteur nominale du panneau.</summary>
            public const float PanneauNominal = 310f;

            /// <summary>La hauteur maximale du panneau.</summary>
            public const float PanneauMaximum = 400f;

            /// <summary>Le fil de progression.</summary>
            public const float FilLargeur = 700f;
            /// <summary>
            /// FilX and ColonneX are negative, so they mark offsets to one side of zero rather than
            /// widths.
            /// </summary>
            public const float FilX = -122f;
            public const float LibelleEtapePlancher = 16f;

            /// <summary>La colonne du panneau : utile 608, centre −96.</summary>
            public const float ColonneLargeur = 608f;
            public const float ColonneX = -96f;
            public const float PiedDuPanneau = 24f;

            /// <summary>
            /// HaloCloche 520 is a separate value from HaloDeCloche 312 further down. The two names
            /// are close but the numbers are not.
            /// </summary>
            public const float HaloCloche = 520f;

            /// <summary>
            /// NavetteFraction 0.34 and NavetteAuRepos 0.33 differ by 0.01. NavettePeriode 1.4 is
            /// the only value in the group above 1.
            /// </summary>
            public const float NavetteFraction = 0.34f;
            public const float NavettePeriode  = 1.4f;

            public const float NavetteAuRepos = 0.33f;

            /// <summary>Le petit reflet lumineux de la pastille.</summary>
            public const float RefletLargeur = 40f;
            public const float RefletHauteur = 8f;

            /// <summary>
            /// The title and subtitle starts are 48 apart (148 and 196).
            /// </summary>
            public const float TitreHaut = 148f;
            public const float SousTitreHaut = 196f;

            /// <summary>
            /// ActivesHaut 236 plus CarteActiveHauteur 220 reaches 456, leaving 12 before QuotaHaut
            /// 468. The quota ends at 500 (468 + 32), leaving 12 before ListeHaut 512. Both gaps
            /// equal ListeEcart 12, so moving one block means moving the ones below it.
            /// </summary>
            public const float ActivesHaut = 236f;
            public const float CarteActiveLargeur = 848f;
            public const float CarteActiveHauteur = 220f;
            public const float CarteActiveJour = 32f;

            public const float QuotaHaut = 468f;
            public const float QuotaHauteur = 32f;

            public const float ListeHaut = 512f;
            public const float ListeLargeur = 1728f;
            public const float ListeRetrait = 24f;
            public const float ListeEcart = 12f;
            /// <summary>
            /// With LignesParPage 3, three rows of 104 take 312 before any gap between them.
            /// </summary>
            public const float LigneHauteur = 104f;

            public const float EnteteHauteur = 32f;
            public const float PaginationHauteur = 48f;
            /// <summary>
            /// An integer count of rows per page, not a measure.
            /// </summary>
            public const int LignesParPage = 3;
            public const float PiedBas = 40f;

            public const float Vignette = 96f;

            public const float LigneRetrait = 16f;

            /// <summary>
            /// The action button is 272 by 56.
            /// </summary>
            public const float ActionLargeur = 272f;
            public const float ActionHauteur = 56f;
            public const float EcheanceHauteur = 20f;
            public const float VoeuHauteur = 26f;

            public const float ChipsHauteur = 28f;

            /// <summary>
            /// The medal is 28 in a list row and 48 on the active card.
            /// </summary>
            public const float MedailleLigne = 28f;
            public const float MedailleCarte = 48f;

            public const float VignetteActive = 128f;

            /// <summary>
            /// A .NET custom date format: day without a leading zero, then the full month name. The
            /// month name follows whatever culture is used when formatting.
            /// </summary>
            public const string FormatEcheance = "d MMMM";

            /// <summary>
            /// The outage panel, 920 wide. Its close and list buttons are 288 and 384 wide.
            /// </summary>
            public const float PanneLargeur = 920f;
            public const float PanneContenuHaut = 132f;
            public const float LigneArgent = 72f;
            public const float GlypheArgent = 40f;
            public const float LignePlaces = 40f;
            public const float LienAssistance = 40f;
            public const float PanneFermerLargeur = 288f;
            public const float PanneListeLargeur = 384f;

            public const float HaloDeCloche = 312f;

            /// <summary>
            /// Copies the r, g and b of Primaire with alpha 0.38. The copy is taken once, when the
            /// class initializes.
            /// </summary>
            public static readonly Color HaloAttente =
                new Color(Primaire.r, Primaire.g, Primaire.b, 0.38f);

            /// <summary>
            /// A fixed offset of −16, −20 for the bell halo.
            /// </summary>
            public static readonly Vector2 HaloDeClocheDecalage = new Vector2(-16f, -20f);
        }

        /// <summary>
        /// A single color whose channels are written as fractions between 0 and 1, with alpha 0.97.
        /// </summary>
        public static class BalayageV3b
        {
            /// <summary>Le fond du cadre d’inspection de la boutique.</summary>
            public static readonly Color FondCadreInspect = new Color(0.96862745f, 0.94509804f, 0.92156863f, 0.97f);
        }

        public static partial class Boutique161
        {
            /// <summary>La marque boutique-161-1.</summary>
            public const string Marque = "boutique-161-1";

            /// <summary>
            /// The band runs from 180 to 944, a span of 764.
            /// </summary>
            public const float BandeHaut = 180f;
            public const float BandeBas = 944f;
            /// <summary>
            /// The showcase spans 60 to 1476 (60 + 1416), and the preview spans 1500 to 1888 (1500
            /// + 388). That leaves a 24 gap between them.
            /// </summary>
            public const float VitrineGauche = 60f;
            public const float VitrineLargeur = 1416f;
            public const float ApercuGauche = 1500f;
            public const float ApercuLargeur = 388f;
            /// <summary>
            /// BarreHaut 16 plus BarreHauteur 64 plus BarreJourDessous 16 gives 96 from the top of
            /// the area to the content below the bar.
            /// </summary>
            public const float BarreHaut = 16f;
            public const float BarreHauteur = 64f;
            public const float BarreJourDessous = 16f;
            public const float BarreRetrait = 6f;
            public const float BarreEcart = 4f;
            public const float OngletGlyphe = 30f;
            public const float OngletJour = 12f;
            public const float OngletCorps = 22f;
            public const float ToucheHauteur = 48f;
            public const float ToucheChevron = 22f;
            public const float ToucheCabochon = 34f;

            /// <summary>
            /// An integer column count.
            /// </summary>
            public const int Colonnes = 6;
            public const float PileRetrait = 16f;
            public const float BandeDeLaRaison = 24f;
            public const float HerosHauteur = 284f;

            /// <summary>
            /// CarteEtirementMax 1.15 is the card stretch limit above 1. The two tassement values
            /// below it are floors below 1, with 0.76 lower than 0.9.
            /// </summary>
            public const float CarteEtirementMax = 1.15f;

            public const float CarteTassementMin = 0.9f;
            public const float CarteTassementMinRangees = 0.76f;

            /// <summary>
            /// CarteDeRecompenseLargeurMax 440 is larger than CarteDeRotationLargeurMax 300.
            /// </summary>
            public const float CarteDeRotationLargeurMax = 300f;
            public const float CarteDeRecompenseLargeurMax = 440f;
            public const float CarteDeRecompenseEcart = 24f;
            public const float BandeauRecompensesHauteur = 96f;
            public const float BandeauRecompensesEmbleme = 64f;

            public const float BandeauRecompensesTitreCorps = 32f;

            public const float BandeauRecompensesSousTitreCorps = 18f;

            public const float BandeauRecompensesTexteLargeur = 760f;
            /// <summary>
            /// BandeauRecompensesArretMilieu 0.5 is a position between 0 and 1, not a length.
            /// </summary>
            public const float BandeauRecompensesArretMilieu = 0.5f;

            /// <summary>
            /// The reward strip outline widths: a 2 border, a 16 glow and a 10 halo.
            /// </summary>
            public const float BandeauRecompensesLisere = 2f;
            public const float BandeauRecompensesLueurLargeur = 16f;
            public const float BandeauRecompensesHaloLargeur = 10f;

            /// <summary>
            /// The clock strip: 44 high with a 24 glyph, capped at 800 wide.
            /// </summary>
            public const float HorlogeHauteur = 44f;
            public const float HorlogeGlyphe = 24f;
            public const float HorlogeJour = 16f;
            public const float HorlogeLargeurMax = 800f;

            /// <summary>
            /// The blend shares that TeinteDOffre uses: 0.62 for a normal card and 0.42 for a large
            /// one.
            /// </summary>
            public const float OffrePartDeRarete = 0.62f;
            public const float OffrePartDeRareteGrande = 0.42f;
            public const float OffreTeinteAuPied = 0.2f;
            public const float OffreEchelleDeGrandeCarte = 1.3f;
            public const float OffrePartJeton = 0.45f;
            /// <summary>
            /// OffreRefletLargeur 0.2 is a fraction among the pixel-like widths around it.
            /// </summary>
            public const float OffreCadreLargeur = 2.5f;
            public const float OffreJanteLargeur = 2f;
            public const float OffreHaloLargeur = 22f;
            public const float OffreHaloDouceur = 2f;
            public const float OffreLueurInterneForteLargeur = 26f;
            public const float OffreRefletLargeur = 0.2f;

            /// <summary>
            /// The offer label pill. Its text size runs from OffreEtiquetteCorps 15 down to a floor
            /// of OffreEtiquetteCorpsMin 13. EchelleDEtiquetteMax 1.3 caps its scale.
            /// </summary>
            public const float OffreEtiquetteHauteur = 25f;
            public const float OffreEtiquetteCorps = 15f;
            public const float OffreEtiquetteJour = 12f;
            public const float OffreEtiquetteHaut = 9f;
            public const float OffreEtiquetteEspacement = 6f;
            public const float EchelleDEtiquetteMax = 1.3f;
            public const float OffreEtiquetteCorpsMin = 13f;
            public const float OffreEtiquetteFlanc = 12f;

            /// <summary>
            /// The offer card text and price. OffrePrixDevise 27 is set slightly larger than
            /// OffrePrixCorps 25.
            /// </summary>
            public const float OffreArtHaut = 36f;
            public const float OffreNomHauteur = 34f;
            public const float OffreNomCorps = 15f;
            public const float OffreDescriptionCorps = 11f;
            public const float OffrePrixHauteur = 38f;
            public const float OffrePrixBas = 10f;
            public const float OffrePrixFlanc = 10f;
            public const float OffrePrixCorps = 25f;
            public const float OffrePrixDevise = 27f;

            /// <summary>
            /// The preview chip, 38 high with a 17 text size and a 20 glyph.
            /// </summary>
            public const float ApercuChipCorps = 17f;
            public const float ApercuChipHauteur = 38f;
            public const float ApercuChipGlyphe = 20f;
            /// <summary>
            /// LotMedailleMilieuHausse 8 is a small lift applied with the 64 lot medal.
            /// </summary>
            public const float LotMedaille = 64f;
            public const float LotMedailleMilieuHausse = 8f;

            public const float OffrePossedeCorps = 17f;

            /// <summary>
            /// The featured-offer burst. GerbeRayons is an integer count of rays, and
            /// GerbeAnneauMilieu and GerbeAlphaMilieu share 0.42 but are separate values.
            /// </summary>
            public const float VedetteHaloLargeur = 14f;
            public const float VedetteRefletLargeur = 0.12f;
            public const float VedetteGerbePart = 3.4f;
            public const float VedetteGerbeAngle = 8f;
            public const int GerbeRayons = 16;
            public const float GerbeDemiOuverture = 3.4f;
            public const float GerbeAnneauInterne = 0.1f;
            public const float GerbeAnneauMilieu = 0.42f;
            public const float GerbeAlphaMilieu = 0.42f;
            /// <summary>
            /// The Part values scale the featured card. The centre values are negative (−0.37 and
            /// −0.36), placing those shapes below the middle.
            /// </summary>
            public const float VedetteCoeurPart = 0.95f;
            public const float VedetteCoeurY = 0.07f;
            public const float VedetteOmbreLargeurPart = 0.56f;
            public const float VedetteOmbreHauteurPart = 0.08f;
            public const float VedetteOmbreCentrePart = -0.37f;
            public const float VedetteSocleLargeurPart = 1.3f;
            public const float VedetteSocleHauteurPart = 0.28f;
            public const float VedetteSocleCentrePart = -0.36f;
            /// <summary>
            /// FlaqueAlphaEpaule 0.45 is an opacity, while FlaquePlateau and FlaqueEpaule are
            /// shares.
            /// </summary>
            public const float FlaquePlateau = 0.35f;
            public const float FlaqueEpaule = 0.7f;
            public const float FlaqueAlphaEpaule = 0.45f;

            /// <summary>
            /// The title plate. The two Part values are fractions, PlaqueDeTitreHoteMin 300 is a
            /// floor, and PlaqueDeTitreY is negative.
            /// </summary>
            public const float PlaqueDeTitreLargeurPart = 0.94f;
            public const float PlaqueDeTitreHauteurPart = 0.86f;
            public const float PlaqueDeTitreHoteMin = 300f;
            public const float PlaqueDeTitrePseudoCorps = 30f;
            public const float PlaqueDeTitrePseudoY = 22f;
            public const float PlaqueDeTitreHauteur = 44f;
            public const float PlaqueDeTitreCorps = 24f;
            public const float PlaqueDeTitreMedaille = 40f;
            public const float PlaqueDeTitreY = -24f;

            /// <summary>
            /// The material glow. MatiereFlaqueY −0.34 is the only signed value, and the alphas all
            /// lie between 0 and 1.
            /// </summary>
            public const float MatiereLueurPart = 1.1f;
            public const float MatiereLueurY = 0.03f;
            public const float MatiereLueurAlpha = 0.75f;
            public const float MatiereFlaqueY = -0.34f;
            public const float MatiereFlaqueAlpha = 0.9f;
            public const float MatiereFlaqueClaireAlpha = 0.85f;
            public const float MatiereCoeurPart = 0.56f;
            public const float MatiereCoeurBlanc = 0.8f;
            public const float MatiereCoeurAlpha = 1f;
            public const float MatiereEtoileLueurPart = 2.4f;
            public const float MatiereEtoileLueurAlpha = 0.7f;
            public const float MatiereEtoileClaire = 0.35f;

            /// <summary>
            /// VedetteChipY 0.176, VedetteNomY 0 and VedetteRangeeY −0.254 are signed fractions:
            /// above, on and below the middle.
            /// </summary>
            public const float VedetteChipHauteur = 34f;
            public const float VedetteChipJour = 18f;
            public const float VedetteChipY = 0.176f;
            public const float VedetteNomY = 0f;
            public const float VedetteNomHauteurPart = 0.2f;
            public const float VedetteRangeeY = -0.254f;
            public const float VedetteNomMax = 44f;
            public const float VedettePrixCorps = 44f;
            public const float VedettePrixDevise = 40f;
            public const float VedettePrixLargeur = 220f;
            /// <summary>
            /// The call-to-action button is 300 by 64, and the row gap is 24.
            /// </summary>
            public const float VedetteCtaLargeur = 300f;
            public const float VedetteCtaHauteur = 64f;
            public const float VedetteRangeeEcart = 24f;
            public const float VedettePossedeCorps = 24f;
            public const float VedettePossedeHauteur = 48f;

            /// <summary>
            /// The urgency badge: an 18 text size, a 3 spacing, a 22 glyph and an 18 inner gap.
            /// </summary>
            public const float BadgeUrgenceCorps = 18f;
            public const float BadgeUrgenceEspacement = 3f;
            public const float BadgeUrgenceGlyphe = 22f;
            public const float BadgeUrgenceJour = 18f;
            /// <summary>
            /// The short form for a normal-sized card. It gives the same result as the two-argument
            /// form with grande false.
            /// </summary>
            public static Color TeinteDOffre(int rang)
            {
                return TeinteDOffre(rang, false);
            }
            /// <summary>
            /// For a positive rank, blends from Blanc toward Rarete.De(rang). For example, rank 3
            /// goes 62% of the way, or 42% with grande, which stays closer to Blanc.
            /// </summary>
            public static Color TeinteDOffre(int rang, bool grande)
            {
                // A rank of zero or below ignores grande and blends 45% toward Accents.Orange.
                // Color.Lerp clamps its factor, so every result stays between the two colors.
                if (rang <= 0) return Color.Lerp(Blanc, Accents.Orange, 0.45f);
                return Color.Lerp(Blanc, Rarete.De(rang), grande ? OffrePartDeRareteGrande : OffrePartDeRarete);
            }
            /// <summary>
            /// Returns the ink for an offer label, searched so that it reads against the label's
            /// own pill color.
            /// </summary>
            public static Color EncreDeLEtiquette(int rang)
            {
                // Rank 5 and ranks of zero or below skip the search and share AttentionTexte.
                if (rang == 5 || rang <= 0) return AttentionTexte;
                // The search starts from the rank's chip background color.
                Color pied = Rarete.FondDuChipDe(rang);
                // The pill is the normal-size offer tint pushed toward Blanc by the alpha of
                // OffreEtiquetteFond. The large-card tint is never used here.
                Color pastille = Color.Lerp(TeinteDOffre(rang), Blanc, OffreEtiquetteFond.a);
                // Each pass multiplies r, g and b by 0.92 and forces alpha to 1, stopping at a
                // ratio of 4.6 or after 12 passes. Twelve passes leave about 0.37 of each starting
                // channel. Darkening raises the ratio only while the ink is the darker of the two
                // colors.
                for (int i = 0; i < 12 && Contraste(pied, pastille) < 4.6f; i++)
                    pied = new Color(pied.r * 0.92f, pied.g * 0.92f, pied.b * 0.92f, 1f);
                // The final test uses 4.5, the common minimum ratio for body text. An ink that
                // stopped between 4.5 and 4.6 is still kept, and anything lower falls back to
                // EncreDouce.
                return Contraste(pied, pastille) >= 4.5f ? pied : EncreDouce;
            }
            /// <summary>
            /// Ranks 5 and 4 get their own presets. Any other rank, including zero, negatives and
            /// values above 5, gets CarteOffre.
            /// </summary>
            public static UI2Surface.Preset PresetDOffre(int rang)
            {
                if (rang == 5) return UI2Surface.Preset.CarteOffreLegendaire;
                if (rang == 4) return UI2Surface.Preset.CarteOffreLueur;
                return UI2Surface.Preset.CarteOffre;
            }
            /// <summary>
            /// The order of the arguments does not matter, and the result is at least 1. For colors
            /// with channels between 0 and 1 it runs from 1 for equal luminance to 21 for Luminance
            /// 1 against 0, since 1.05 / 0.05 = 21.
            /// </summary>
            public static float Contraste(Color a, Color b)
            {
                // The 0.05 added to each side keeps the divisor above zero even for black.
                float la = Luminance(a) + 0.05f, lb = Luminance(b) + 0.05f;
                return la > lb ? la / lb : lb / la;
            }
            /// <summary>
            /// Relative luminance from linear r, g and b, weighted 0.2126, 0.7152 and 0.0722. Alpha
            /// is ignored.
            /// </summary>
            static float Luminance(Color c)
            {
                return 0.2126f * Lineaire(c.r) + 0.7152f * Lineaire(c.g) + 0.0722f * Lineaire(c.b);
            }

            /// <summary>La composante sRGB ramenée en lumière linéaire.</summary>
            static float Lineaire(float v)
            {
                // Values up to 0.03928 use the straight segment, so 0.03 gives about 0.0023. Above
                // that the curve applies: 0.5 gives about 0.214, and 1 gives 1.
                return v <= 0.03928f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f);
            }
        }
    }
}
