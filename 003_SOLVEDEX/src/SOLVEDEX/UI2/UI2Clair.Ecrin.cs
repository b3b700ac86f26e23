/*
 * Holds the light-theme palette, sizes and layout profiles for several UI2 screens, as nested
 * static classes of UI2Clair. Most members are fixed colours made with Hex, or float and string
 * constants. Several borrow other UI2Clair constants, so changing one of those also moves these.
 * EcransR4E computes a rarity chip's fill and ink at run time by darkening the rarity colour until
 * white text on it reaches a contrast ratio. Ecrin and EcrinEscouade each keep one Profil instance
 * for PC and one for phone, and EcrinEtats.De picks between two profiles from a boolean.
 */
using UnityEngine;
namespace SOLVEDEX.UI2
{
    public static partial class UI2Clair
    {
      public static partial class EcransR4D
      {
         /// <summary>
         /// Same dark blue family as NumeroDePalierEncre below, but at 0.7 alpha, so whatever is
         /// behind it shows through.
         /// </summary>
         public static readonly Color SeparateurHudTeinte = Hex( "#14225F", 0.7f );
         public static readonly Color NumeroDePalierEncre = Hex( "#000132", 1f );
         public static readonly Color EtiquetteGratuiteFond = Hex( "#D8DFEF", 1f);
         /// <summary>
         /// PhareVoileHaut and PhareVoileBas are the same white with alpha going from 0.92 to 0,
         /// the two ends of a fade.
         /// </summary>
         public static readonly Color PhareVoileHaut = Hex( "#FFFFFF", 0.92f );
         public static readonly Color PhareVoileBas = Hex( "#FFFFFF", 0f );
      }
      public static class EcransR4E
      {
         /// <summary>
         /// Target contrast ratio between white ink and the chip fill. The ratio runs from 1 (same
         /// luminance) to 21 (black against white), so 4.6 lies near the low end.
         /// </summary>
         public const float ChipRareteContrasteBlanc = 4.6f;
         /// <summary>
         /// Lowest brightness factor the search may apply: each RGB channel is never scaled below
         /// 78% of the rarity colour.
         /// </summary>
         public const float ChipRareteAssombrissementMin = 0.78f;
         /// <summary>
         /// Step between tried factors. From 1 down to 0.78 this gives roughly 45 candidates, the
         /// first passing one wins.
         /// </summary>
         private const float PasDAssombrissement = 0.005f;
         /// <summary>
         /// Runs the darkening search and drops the factor it found. Example: if the search stops
         /// at f = 0.9, a rarity colour (0.8, 0.6, 0.4) becomes (0.72, 0.54, 0.36), with alpha
         /// unchanged.
         /// </summary>
         public static Color ChipRareteFond( Color rarete ) => AssombrirPourLeBlanc( rarete, out _ );
         /// <summary>
         /// Must stay consistent with ChipRareteFond: both run the same search on the same input,
         /// so white ink is used exactly when the resulting background contrasts enough with white.
         /// </summary>
         public static Color ChipRareteEncre( Color rarete ) => ChipRareteEnBlanc( rarete ) ? Blanc : Encre;
         /// <summary>
         /// True when the resulting fill reaches the white-text contrast target, whether at f = 1
         /// or after darkening. A colour that fails even at the floor returns false, so
         /// ChipRareteEncre picks Encre for it.
         /// </summary>
         public static bool ChipRareteEnBlanc( Color rarete )
         {
            // Runs the same search as ChipRareteFond, so ink and fill always agree for a given
            // rarity colour.
            Color fond = AssombrirPourLeBlanc( rarete, out _ );
            return RatioDeContraste( Blanc, fond ) >= ChipRareteContrasteBlanc;
         }
         /// <summary>
         /// Scans brightness factors from 1 downward and returns the first darkened colour whose
         /// contrast with Blanc meets the target, with that factor. A colour that already passes at
         /// f = 1 comes back with its RGB unchanged.
         /// </summary>
         private static Color AssombrirPourLeBlanc( Color rarete, out float facteur )
         {
            // Starting at 1 means a colour that already passes is not darkened at all. The
            // condition stops the scan at the floor.
            for ( float f = 1f; f >= ChipRareteAssombrissementMin; f -= PasDAssombrissement )
            {
               // Only RGB is scaled. Alpha is copied as is, and RatioDeContraste ignores alpha in
               // any case.
               Color candidat = new Color( rarete.r * f, rarete.g * f, rarete.b * f, rarete.a );
               if ( RatioDeContraste( Blanc, candidat ) >= ChipRareteContrasteBlanc )
               {
                  facteur = f;
                  return candidat;
               }
            }
            // Nothing passed, even at the floor: the original colour comes back with factor 1, and
            // ChipRareteEnBlanc then returns false, because the f = 1 candidate had the same RGB
            // and already failed.
            facteur = 1f;
            return rarete;
         }
         /// <summary>
         /// Contrast ratio of two colours from their relative luminances. The order of a and b
         /// doesn't matter, because the larger luminance always goes on top.
         /// </summary>
         private static float RatioDeContraste( Color a, Color b )
         {
            float la = LuminanceRelative( a ), lb = LuminanceRelative( b );
            // The 0.05 offset keeps the divisor above zero when one colour is pure black. Example:
            // luminances 1 and 0 give 1.05 / 0.05 = 21, and equal luminances give exactly 1.
            return ( Mathf.Max( la, lb ) + 0.05f ) / ( Mathf.Min( la, lb ) + 0.05f );
         }
         /// <summary>
         /// Weighted sum of the linearised channels. Green weighs most and blue least, so a
         /// saturated blue keeps a low luminance and needs little darkening.
         /// </summary>
         private static float LuminanceRelative( Color c ) => 0.2126f * Lineaire( c.r ) + 0.7152f * Lineaire( c.g ) + 0.0722f * Lineaire( c.b );
         private static float Lineaire( float canal )
         {
            // Clamping first keeps out-of-range channels from reaching Pow with a negative base or
            // from pushing luminance above 1.
            canal = Mathf.Clamp01( canal );
            // Inverse sRGB transfer curve: a linear segment near black, a 2.4 power above it.
            // Example: 0.5 gives (0.555 / 1.055)^2.4 ≈ 0.214.
            return canal <= 0.04045f ? canal / 12.92f : Mathf.Pow( ( canal + 0.055f ) / 1.055f, 2.4f );
         }
         /// <summary>
         /// Translucent white halo. Its width is the OngletHaloLargeur constant that follows.
         /// </summary>
         public static readonly Color OngletHalo = Hex( "#FFFFFF", 0.25f );
         public const float OngletHaloLargeur = 7f;
      }
      public static class Ecrin
      {
         /// <summary>
         /// NomAncreBulleCreatures and NomAncreModaleAccueil are object names held as strings. A
         /// renamed object no longer matches them, and the compiler gives no warning.
         /// </summary>
         public const string NomAncreBulleCreatures = "AncreBulleCreatures";
         public const string NomAncreModaleAccueil = "AncreModaleAccueil";
         /// <summary>
         /// Each game mode gets its own pale disc colour. DisqueDuModeClasse further down belongs
         /// to the same set.
         /// </summary>
         public static readonly Color DisqueDuModeChacunPourSoi = Hex( "#FFF1C9", 1f );
         public static readonly Color DisqueDuModeDuos = Hex( "#FFE3DF", 1f );
         public static readonly Color DisqueDuModeTrios = Hex( "#DFF3DF", 1f );
         public static readonly Color DisqueDuModePersonnalise = Hex( "#E2ECFB", 1f );
         public static readonly Color TagDuPseudo = Hex( "#223EA0", 1f );
         public static readonly Color LumiereDesSocles = Hex( "#85CCFF", 1f );
         /// <summary>
         /// The three ToucheClaire values are plain fractions: an alpha, a radius and an inset.
         /// </summary>
         public const float ToucheClaireAlpha = 0.13f;
         public const float ToucheClaireRayon = 0.24f;
         public const float ToucheClaireRetrait = 0.62f;
         public const float LumiereSocleVide = 0.35f;
         /// <summary>
         /// The Y scale reuses CadreVitrineEchelle, so this ring's vertical scale follows that
         /// constant.
         /// </summary>
         public static readonly Vector2 AnneauDeSolDouxEchelle = new Vector2( 1.2889f, CadreVitrineEchelle );
         public const string PlancheDuStudio = "UI2_FondClair_Ecrin_Studio";
         public static readonly Color FlecheDeJouer = Hex( "#BA762C", 1f );
         public static readonly Color EncreDeJouer = Hex( "#15235F", 1f );
         public const float CadreTelephoneLargeur = 1153.8f;
         public const float CadreTelephoneMargeBasse = 32.3f;
         public static readonly Color AnneauCaramel = Hex( "#803A08", 1f );
         public static readonly Color AnneauHalo = Hex( "#FFE4A0", 1f );
         public static readonly Color AnneauLueurCouleur = Hex( "#FCC448", 1f );
         public const float AnneauTrait = 3f;
         public const float AnneauEcart = 3.5f;
         public const float AnneauLueur = 18f;
         public const float AnneauLueurHaute = 22f;
         public const float AnneauLueurForce = 0.55f;
         public const float AnneauSolDemiHauteur = 28f;
         public const float AnneauSolLueur = 8f;
         public const float AnneauSolLumiere = 0.32f;
         /// <summary>
         /// AnneauSolPartDeLaBoite is a fraction, not a pixel size, unlike most Anneau values here.
         /// </summary>
         public const float AnneauSolPartDeLaBoite = 0.437f;
         public const string GlypheDuCourrier = "EnveloppeContour";
         public const string TermeToucheEntree = "ui2_ecrin_touche_entree";
         public const float GlypheEpauleLargeur = 50f;
         public const float GlypheBouton = 32f;
         public const float GlypheJouer = 42f;
         public const float GlypheJour = 8f;
         public const float InfobulleCorps = 29.75f;
         public const float InfobulleEcart = 12f;
         public const float AngleDUneRangee = 45f;
         public const float InfobulleLargeur = 560f;
         public const float GlypheEpauleBoite = 50f;
         /// <summary>
         /// Taken from MatiereDouce, so this line colour follows that palette's SurfacePleineHaut.
         /// </summary>
         public static readonly Color LigneCreme = UI2Clair.MatiereDouce.SurfacePleineHaut;
         public static readonly Color DisqueDuModeClasse = Hex( "#E7E4F7", 1f );
         public static readonly Color NomEteint = EncreEteinte;
         /// <summary>
         /// The blue channel is read from ChargementFenetreY rather than a literal, so editing that
         /// constant also changes this colour.
         /// </summary>
         public static readonly Color EmblemeEteint = new Color( 0.7f, 0.71f, ChargementFenetreY, 0.5f );
         public static readonly Color DisqueEteint = Hex( "#E1E1EA", 1f );
         public const float LigneEteinteOpacite = 0.5f;
         public static readonly Color LibelleNonChoisi = EncreEteinte;
         public static readonly Color MessageDeLaFeuille = EncreGrise;
         /// <summary>
         /// The red and green channels come from EchelleEntreeModale and ChargementFenetreY, tying
         /// this glow colour to both constants.
         /// </summary>
         public static readonly Color LueurDeLaLigne = new Color( EchelleEntreeModale, ChargementFenetreY, 0.36f, 0.55f );
         public static readonly Color PisteDeLaBascule = new Color( 1f, 1f, 1f, 0.42f );
         public const string SpriteDeLaLueur = "UI2_Art_LueurDeLigne9S";
         public const float LueurMarge = 14f;
         /// <summary>
         /// Layout values for one device class, kept as public mutable fields. Pc and Telephone are
         /// shared instances, so writing any field changes the layout for every reader. Fields an
         /// initializer leaves out keep their defaults: zero, a zero vector, or null for arrays.
         /// </summary>
         public sealed class Profil
         {
            public bool telephone;
            public Vector2 creatureCentre, creatureBoite, creatureCibleCentre, creatureCibleTaille;
            public Vector2 studioCentre, studioTaille;
            /// <summary>
            /// Each entry packs four numbers. The two profiles give different counts: two on PC,
            /// four on phone.
            /// </summary>
            public Vector4[] orbes;
            public Vector4 ombreDuSocle;
            public Vector2 plaqueCentre, plaqueTaille;
            public float plaquePortrait, plaquePortraitX, plaqueTexteX, plaqueTexteFin, plaqueLigne1, plaqueLigne2, plaquePseudoCorps, plaqueLigneCorps, plaqueJaugeHauteur, plaqueJaugeLargeur, plaqueJaugeJour;
            public Vector2 medaillonGauche, medaillonDroit;
            public float medaillon, medaillonGlyphe, socleLargeur, socleSousLeMedaillon, lueurDuSocle;
            public Vector2 jouerTaille, carteTaille;
            public float blocMargeDroite, blocMargeBas, blocJour, blocRayon;
            public float carteDisque, carteDisqueX, carteEmbleme, carteTexteX;
            public float carteNomCorps, carteLigneCorps, carteNomY, carteLigneY, carteChevron, carteChevronX;
            public float jouerMascotte, jouerCorps, jouerTriangle, jouerJour;
            public float rangeeY, margeX; public float toucheHauteur, toucheCorps, toucheJour;
            public float ongletCorps, ongletJour, ongletJourPastille, amisJour;
            public float rond, rondGlyphe, piecesHauteur, piecesCorps, piecesPiece, courrierJour, piecesJour;
            public float pastille, pastilleCorps;
            public Vector2 roueCentre, courrierCentre, piecesBordDroit;
            public float roue, courrier, piecesLargeur;
            /// <summary>
            /// Only Telephone fills this array (five points). On Pc it stays null, so any code
            /// reading it for Pc must handle null.
            /// </summary>
            public Vector2[] arc;
            public float arcRond, arcGlyphe, arcCorps, arcMotJour;
            public Vector2 porteCentre;
            public float porte, porteGlyphe, porteCorps, porteMotJour;
            public float feuilleLargeur, feuilleMargeDroite, feuilleJourAuBloc, feuilleRayon, feuilleMargeCote, feuilleMargeBas;
            public float feuilleTete, feuilleTitreY, feuilleTitreX, feuilleTitreCorps;
            public float feuilleFermer, feuilleFermerGlyphe, feuilleFermerX;
            public float basculeHauteur, basculeCorps, basculeJour, messageCorps, messageJour;
            public float ligneHauteur, ligneEteinteHauteur, ligneJour, ligneRayon, ligneDisque, ligneDisqueEteint, ligneDisqueX, ligneEmbleme, ligneTexteX, ligneTexteFin, ligneNomCorps, ligneMetaCorps, ligneNomY, ligneMetaY, ligneCoche, ligneCocheX;
            public float soldesLargeur, soldesJourSousLesPieces, soldesMarge, soldesMargeCote, soldesLigneHauteur, soldesLigneJour, soldesIcone, soldesIconeX, soldesTexteX, soldesChiffreFin, soldesChiffreCorps, soldesPlus, soldesPlusGlyphe, soldesPlusX;
         }
         /// <summary>
         /// PC layout. It leaves out roueCentre, courrierCentre, piecesBordDroit, roue, courrier,
         /// piecesLargeur, arc and the arc and porte fields, so those read as zero or null here.
         /// Several entries reuse other constants, for example carteNomCorps = InfobulleCorps, so
         /// tooltip text and card names change together.
         /// </summary>
         public static readonly Profil Pc = new Profil
         {
            telephone = false,
            creatureCentre = new Vector2(-48f, -38.6f), creatureBoite = new Vector2(537f, BlocActionsRevelY), creatureCibleCentre = new Vector2(-48f, -37.1f), creatureCibleTaille = new Vector2(407f, 431f),
            studioCentre = new Vector2(-48f, -150f), studioTaille = new Vector2(1760f, 1060f),
            orbes = new Vector4[] { new Vector4(-0.625f, 0.813f, 17f, 1f), new Vector4(0.656f, 0.49f, 15f, 0f) },
            ombreDuSocle = new Vector4( 1.04f, 0.2f, BlasonTeteLargeur, 0.95f ),
            plaqueCentre = new Vector2(0f, -270f), plaqueTaille = new Vector2(563f, 113f), plaquePortrait = RenommageChampHauteur,
            plaquePortraitX = 70f, plaqueTexteX = BlocRangY, plaqueTexteFin = 26f, plaqueLigne1 = 56f, plaqueLigne2 = 103f,
            plaquePseudoCorps = 38f, plaqueLigneCorps = 27.25f, plaqueJaugeHauteur = 12f, plaqueJaugeLargeur = 88f, plaqueJaugeJour = 20f,
            medaillonGauche = new Vector2(-368f, -136f), medaillonDroit = new Vector2(272f, -136f), medaillon = PiedReglagesBas, medaillonGlyphe = 57f,
            socleLargeur = 287f, socleSousLeMedaillon = 79f, lueurDuSocle = 426f,
            jouerTaille = new Vector2(313f, 100f), carteTaille = new Vector2(410f, 98f),
            blocMargeDroite = 48f, blocMargeBas = 51f, blocJour = 12f, blocRayon = 40f,
            carteDisque = 60f, carteDisqueX = 41.8f, carteEmbleme = 45f, carteTexteX = 82.7f,
            carteNomCorps = InfobulleCorps, carteLigneCorps = 27.25f, carteNomY = 13.4f, carteLigneY = -17.4f,
            carteChevron = 19.9f, carteChevronX = 14.9f,
            jouerMascotte = NomCreationY, jouerCorps = 46f, jouerTriangle = 35f, jouerJour = 13f,
            rangeeY = 60f, margeX = 40f, toucheHauteur = 34f, toucheCorps = 27.25f, toucheJour = 6f,
            ongletCorps = 27.25f, ongletJour = 18f, ongletJourPastille = 29f, amisJour = 26f,
            rond = FicheChipRareteHauteur, rondGlyphe = 26f,
            piecesHauteur = FicheChipRareteHauteur, piecesCorps = 27.25f, piecesPiece = 30f,
            courrierJour = 14f, piecesJour = 12f,
            pastille = 30f, pastilleCorps = 26.5f,
            feuilleLargeur = 610f, feuilleMargeDroite = 48f, feuilleJourAuBloc = 16f, feuilleRayon = 32f,
            feuilleMargeCote = 22f, feuilleMargeBas = 20f,
            feuilleTete = RenommageChampHauteur, feuilleTitreY = 49f, feuilleTitreX = 28f, feuilleTitreCorps = 34f,
            feuilleFermer = FicheChipRareteHauteur, feuilleFermerGlyphe = 22f, feuilleFermerX = 48f,
            basculeHauteur = 62f, basculeCorps = 30f, basculeJour = 12f, messageCorps = 27.25f, messageJour = 12f,
            ligneHauteur = 104f, ligneEteinteHauteur = 104f, ligneJour = 8f, ligneRayon = 18f,
            ligneDisque = 76f, ligneDisqueEteint = 76f, ligneDisqueX = FicheChipRareteHauteur, ligneEmbleme = 62f, ligneTexteX = 108f, ligneTexteFin = 18f,
            ligneNomCorps = 30f, ligneMetaCorps = 27.25f, ligneNomY = 15f, ligneMetaY = -19f, ligneCoche = 26f, ligneCocheX = 32f,
            soldesLargeur = 610f, soldesJourSousLesPieces = 14f, soldesMarge = 16f, soldesMargeCote = 16f,
            soldesLigneHauteur = 96f, soldesLigneJour = 10f, soldesIcone = 40f, soldesIconeX = 42f, soldesTexteX = VitrineAccessoireBas, soldesChiffreFin = 82f, soldesChiffreCorps = 30f,
            soldesPlus = 50f, soldesPlusGlyphe = 24f, soldesPlusX = 40f
         };
         /// <summary>
         /// Phone layout. It sets the touche, onglet, amis, rond, piecesJour, arcMotJour and
         /// porteMotJour sizes to zero, while it alone defines the wheel, mail, arc and porte
         /// placements. ombreDuSocle is the same as on Pc.
         /// </summary>
         public static readonly Profil Telephone = new Profil
         {
            telephone = true,
            creatureCentre = new Vector2(11f, 104f), creatureBoite = new Vector2(354f, 381f), creatureCibleCentre = new Vector2(11f, 100f), creatureCibleTaille = new Vector2(266f, 310f),
            studioCentre = new Vector2(11f, ScoreJetonsY), studioTaille = new Vector2(1300f, 700f),
            orbes = new Vector4[] { new Vector4(-0.46f, 0.63f, 13f, 1f), new Vector4(0.42f, 0.535f, 11f, 0f), new Vector4(-0.6f, 0.26f, 11f, 2f), new Vector4(0.33f, 0.75f, 10f, 3f) },
            ombreDuSocle = new Vector4( 1.04f, 0.2f, BlasonTeteLargeur, 0.95f ),
            plaqueCentre = new Vector2(25f, -128f), plaqueTaille = new Vector2(449f, 88f), plaquePortrait = 58f,
            plaquePortraitX = 46f, plaqueTexteX = 92.3f, plaqueTexteFin = 22.6f, plaqueLigne1 = 35.4f, plaqueLigne2 = 66.2f,
            plaquePseudoCorps = 29.7f, plaqueLigneCorps = 19f, plaqueJaugeHauteur = 9f, plaqueJaugeLargeur = 84f, plaqueJaugeJour = 12f,
            medaillonGauche = new Vector2(-338f, 17f), medaillonDroit = new Vector2(SiegesTriosHaut, 17f), medaillon = 95.4f, medaillonGlyphe = 51f,
            socleLargeur = 190f, socleSousLeMedaillon = 66f, lueurDuSocle = PanneauTriosHautEquipe,
            jouerTaille = new Vector2(297.4f, 82.1f), carteTaille = new Vector2(315.4f, 82.1f),
            blocMargeDroite = 26.2f, blocMargeBas = 11.3f, blocJour = 7.7f, blocRayon = 24.6f,
            carteDisque = 49.3f, carteDisqueX = 34.5f, carteEmbleme = 36.5f, carteTexteX = 68.1f,
            carteNomCorps = 22.6f, carteLigneCorps = 17.9f, carteNomY = 10.9f, carteLigneY = -14.6f, carteChevron = 16f, carteChevronX = 12.3f,
            jouerMascotte = 44.3f, jouerCorps = 34.5f, jouerTriangle = 28.9f, jouerJour = 9f,
            rangeeY = 0f, margeX = 0f, toucheHauteur = 0f, toucheCorps = 0f, toucheJour = 0f,
            ongletCorps = 0f, ongletJour = 0f, ongletJourPastille = 0f, amisJour = 0f,
            rond = 0f, rondGlyphe = 0f, piecesHauteur = 76.9f, piecesCorps = 28.7f, piecesPiece = 42f,
            courrierJour = 12f, piecesJour = 0f,
            pastille = 27.7f, pastilleCorps = 20.5f,
            roueCentre = new Vector2(111.8f, -73.8f), courrierCentre = new Vector2(-224.7f, -74.9f), piecesBordDroit = new Vector2(-4.1f, -73.8f),
            roue = 94.4f, courrier = 86.2f, piecesLargeur = 167.2f,
            arc = new Vector2[] { new Vector2(60f, 190.3f), new Vector2(163.2f, 129.8f), new Vector2(241.4f, 88.7f), new Vector2(335.3f, 69.2f), new Vector2(431.8f, 62.1f) },
            arcRond = 68.7f, arcGlyphe = 31f, arcCorps = 17.9f, arcMotJour = 0f,
            porteCentre = new Vector2(224.6f, 27.4f), porte = 67.7f, porteGlyphe = 36f, porteCorps = 17.9f, porteMotJour = 0f,
            feuilleLargeur = 318.5f, feuilleMargeDroite = 4.1f, feuilleJourAuBloc = 11f, feuilleRayon = 20f,
            feuilleMargeCote = 8.6f, feuilleMargeBas = 7f,
            feuilleTete = OngletsCollectionHaut, feuilleTitreY = 42f, feuilleTitreX = 11.7f, feuilleTitreCorps = 25.8f,
            feuilleFermer = 67.7f, feuilleFermerGlyphe = 28f, feuilleFermerX = 42.6f,
            basculeHauteur = 67.7f, basculeCorps = 19.5f, basculeJour = 5f, messageCorps = 17.9f, messageJour = 6f,
            ligneHauteur = 67.7f, ligneEteinteHauteur = 49.2f, ligneJour = 3.6f, ligneRayon = 12f,
            ligneDisque = 50.7f, ligneDisqueEteint = 40f, ligneDisqueX = 30f, ligneEmbleme = 41f, ligneTexteX = 62f, ligneTexteFin = 9f,
            ligneNomCorps = 20.6f, ligneMetaCorps = 17.9f, ligneNomY = 9.7f, ligneMetaY = -11.8f, ligneCoche = 16f, ligneCocheX = 15f,
            soldesLargeur = 405f, soldesJourSousLesPieces = 8.7f, soldesMarge = 9f, soldesMargeCote = 9.7f,
            soldesLigneHauteur = 76.6f, soldesLigneJour = 5.2f, soldesIcone = 32f, soldesIconeX = 28f, soldesTexteX = 55f, soldesChiffreFin = VitrineAccessoireBas, soldesChiffreCorps = 22f,
            soldesPlus = 67.7f, soldesPlusGlyphe = 28f, soldesPlusX = 41f
         };
      }
      /// <summary>
      /// Squad variant of the Ecrin screen, with its own PC and phone profiles.
      /// </summary>
      public static class EcrinEscouade
      {
         public const float LumiereSocleOccupe = 1f;
         /// <summary>
         /// A fixed canvas height, in the same units as the profile sizes.
         /// </summary>
         public const float HauteurDeLaToileCompacte = 600f;
         /// <summary>
         /// Mutable shared profile, like Ecrin.Profil: editing a field of Pc or Telephone affects
         /// every user.
         /// </summary>
         public sealed class Profil
         {
            public float amiEchelle, amiLacet;
            public bool amiSousLaTuile;
            public float plaqueY, plaqueHauteur, plaqueCorps, plaqueMargeX, plaqueLargeurMax;
            public float plaqueCouronne, plaqueCouronneJour, plaqueTourniquet, plaqueTourniquetJour, plaqueAttenteJour;
            public float maCouronne, maCouronneJour;
            public float bulle, bulleGlyphe;
            public Vector2 bulleDecalage;
            public float sautHauteur;
         }
         /// <summary>
         /// amiLacet is written as 52 - 32, so it equals 20. amiSousLaTuile is true only in this
         /// profile.
         /// </summary>
         public static readonly Profil Pc = new Profil
         {
            amiEchelle = 0.4f, amiLacet = 52f - 32f, amiSousLaTuile = true,
            plaqueY = -188f, plaqueHauteur = 46f, plaqueCorps = 27f, plaqueMargeX = 26f, plaqueLargeurMax = 460f,
            plaqueCouronne = 22f, plaqueCouronneJour = 8f, plaqueTourniquet = 23f, plaqueTourniquetJour = 22f, plaqueAttenteJour = 15f,
            maCouronne = 29f, maCouronneJour = 11f,
            bulle = 56f, bulleGlyphe = 26f, bulleDecalage = new Vector2( 92f, 233f ),
            sautHauteur = 46f
         };
         /// <summary>
         /// amiSousLaTuile is not set, so it stays false on phone. amiLacet is the same 20 as on
         /// PC.
         /// </summary>
         public static readonly Profil Telephone = new Profil
         {
            amiEchelle = 0.55f, amiLacet = 52f - 32f,
            plaqueY = -70f, plaqueHauteur = 35.9f, plaqueCorps = 19f, plaqueMargeX = 18f, plaqueLargeurMax = 300f,
            plaqueCouronne = 15.5f, plaqueCouronneJour = 5.6f, plaqueTourniquet = 14.9f, plaqueTourniquetJour = 11.8f, plaqueAttenteJour = 8.2f,
            maCouronne = 22.6f, maCouronneJour = 8.6f,
            bulle = 67.7f, bulleGlyphe = 31.3f, bulleDecalage = new Vector2( 139.8f, 128.2f ),
            sautHauteur = 25.555555f
         };
      }
      public static partial class EcrinEtats
      {
         /// <summary>
         /// The two opacities are close but separate: greyed-out elements 0.45, faded cards 0.55.
         /// </summary>
         public const float OpaciteGrisee = 0.45f, OpaciteCarteEstompee = 0.55f;
         public const float RelectureInjoignable = 10f;
         /// <summary>
         /// Returns the phone profile when telephone is true, otherwise the PC one. Both are the
         /// shared instances, not copies.
         /// </summary>
         public static UI2Clair.EcrinEtats.Profil De( bool telephone ) => telephone ? Telephone : Pc;
      }
   }
}
