/*
 * Gathers the numeric layout values for the Vitrine part of a Unity interface: sizes, gaps,
 * margins, scales, rectangle corners and colours, most of them paired under Pc and Tel suffixes so
 * a caller picks one side of each pair. The fields have no behaviour of their own. The only logic
 * is ReculDeLObjet, which resolves one float for an object key by trying ExceptionsParAppareil,
 * then ReculsParObjet, then the per-family defaults in Reculs or ReculsDuTelephone. Its compact
 * flag decides which side is read at the first and last of those steps, while the middle table
 * gives the same value either way. The two-argument overload always reads the non-compact side.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    public static partial class UI2Clair
    {
        public static partial class Vitrine
        {
            /// <summary>
            /// 540 divided by 972 is about 0.5556, so a length of 972 multiplied by EchelleTel
            /// comes out at 540. Keeping it as a quotient of the two numbers rather than a rounded
            /// decimal keeps that product exact to float precision.
            /// </summary>
            public const float EchelleTel = 540f / 972f;

            /// <summary>
            /// ReserveHautPc and ReserveBasPc sum to 234 (122 + 112), while the two Tel values sum
            /// to 236 (118 + 118). The sides split the total differently but reserve nearly the
            /// same amount.
            /// </summary>
            public const float ReserveHautPc = 122f;

            public const float ReserveHautTel = 118f;

            public const float ReserveBasPc = 112f;

            public const float ReserveBasTel = 118f;

            /// <summary>
            /// The Tel lateral margin is 16 smaller than the Pc one (40 against 56).
            /// JourSousLaChrome and MiniSceneMargeHaute have no Pc or Tel split, so both sides
            /// share them.
            /// </summary>
            public const float MargeLateralePc = 56f;
            public const float MargeLateraleTel = 40f;
            public const float JourSousLaChrome = 12f;
            public const float MiniSceneMargeHaute = 8f;

            /// <summary>
            /// Only a Pc value is declared for FilHauteur; there is no Tel counterpart in this
            /// class.
            /// </summary>
            public const float FilHauteurPc = 76f;

            /// <summary>
            /// FilCorpsDuCasier holds its proportion as text with a percent sign, while
            /// FilPartDesParents holds 0.6 as a plain fraction. Both read as sixty percent, yet
            /// nothing here ties them together, so editing one leaves the other unchanged.
            /// </summary>
            public const string FilCorpsDuCasier = "60%";
            public const float FilPartDesParents = 0.6f;
            public const string NomDesParentsDuFil = "Parents";

            public const float PastilleMargeDeLAccent = 0.35f;
            public static readonly Vector2 TuileCasierPc;
            public static readonly Vector2 TuileCasierTel;
            public const float TuileCasierReductionMax = 0.72f;
            /// <summary>
            /// The vitrine creature scales are identical on both sides: 1.62 for
            /// EchelleCreatureVitrine and 1.86 for the Tete variants. The split names still let one
            /// side be tuned without touching the other.
            /// </summary>
            public const float EchelleCreatureVitrineTel = 1.62f;
            public const float EchelleCreatureVitrinePc = 1.62f;
            public const float EchelleCreatureVitrineTetePc = 1.86f;
            public const float EchelleCreatureVitrineTeteTel = 1.86f;
            public const float SommetHabilleDansLaBoite = 0.5f;
            public const float JourSousLeHautDeLaScenePc = 16f;
            public const float JourSousLeHautDeLaSceneTel = 16f;
            /// <summary>
            /// TuileCasierEcart (14) has no Pc/Tel split. ColonnesCasierPart is a fraction, so 1000
            /// units multiplied by 0.245 give 245.
            /// </summary>
            public const float TuileCasierEcart = 14f;
            public const float ColonnesCasierPart = 0.245f;
            public const float ConsigneCasierHauteur = 40f;
            public const float ConsigneCasierJour = 10f;
            public const float PiedCasierJour = 24f;
            public const float TuileGlyphe = 56f;
            public const float TuileNomHauteur = 34f;
            public const float PointNouveau = 16f;
            /// <summary>
            /// The Sol values do not follow declaration order: SolDeLaFete 420 is lowest,
            /// SolDeLaFiche 500 is next, and SolDeLaCollection 560 is highest, 140 above the
            /// lowest.
            /// </summary>
            public const float PlafondSousLeHautDeLaScene = 56f;
            public const float PlafondSousLeHautDeLEcranVitrine = 72f;
            public const float SolDeLaFiche = 500f;
            public const float SolDeLaFete = 420f;
            public const float SolDeLaCollection = 560f;
            public static readonly Vector2 AtelierCasierPilulePc;
            public static readonly Vector2 AtelierCasierPiluleTel;
            public static readonly Vector2 AtelierCasierCreerPc;
            public static readonly Vector2 AtelierCasierCreerTel;
            public static readonly Vector2 BoiteCreaturePc;
            public static readonly Vector2 BoiteCreatureTel;
            /// <summary>
            /// EchelleCreatureCasier is 1.07 on both sides, about two thirds of the 1.62 vitrine
            /// scale (1.07 / 1.62 ≈ 0.66).
            /// </summary>
            public const float EchelleCreatureCasierPc = 1.07f;
            public const float EchelleCreatureCasierTel = 1.07f;
            /// <summary>
            /// CentreCreatureVitrine is the first creature value that differs by side: 0.42 on Pc
            /// and 0.5 on Tel. As fractions of a span of 1000, these land at 420 and 500.
            /// </summary>
            public const float CentreCreatureVitrinePc = 0.42f;
            public const float CentreCreatureVitrineTel = 0.5f;
            public const float PiedsDansLaBoite = 0.432f;
            /// <summary>
            /// JourSousLesPiedsCasier (40) is several times JourSousLesPiedsVitrine (6), and
            /// neither is split by side.
            /// </summary>
            public const float JourSousLesPiedsCasier = 40f;
            public const float JourSousLesPiedsVitrine = 6f;
            /// <summary>
            /// RailPasTel at 156 is more than twice RailPasPc at 66. RailPiluleHauteurTel (92) and
            /// RailGlypheTel (52) are likewise larger than their Pc values, yet RailLargeurTel is
            /// narrower, at 236 against 264.
            /// </summary>
            public const float RailLargeurPc = 264f;
            public const float RailLargeurTel = 236f;
            public const float RailPasPc = 66f;
            public const float RailPasTel = 156f;
            public const float RailJourDeGroupe = 22f;
            public const float RailToucheHauteur = 44f;
            public const float RailMargeDroite = 24f;
            public const float RailJour = 12f;
            public const float RailPiluleHauteurPc = 58f;
            public const float RailPiluleHauteurTel = 92f;
            public const float RailGlyphePc = 34f;
            public const float RailGlypheTel = 52f;
            public static readonly Vector2 CarteBandePc;
            public static readonly Vector2 CarteBandeTel;
            public static readonly Vector2 CarteTitrePc;
            public static readonly Vector2 CarteTitreTel;
            public static readonly Vector2 CarteTitreBPc;
            public static readonly Vector2 CarteTitreBTel;
            public static readonly Vector2 CarteBArtTitreMin;
            public static readonly Vector2 CarteBArtTitreMax;
            public static readonly Vector2 CarteBArtTitreEnVenteMin;
            public static readonly Vector2 CarteBArtTitreEnVenteMax;
            public static readonly Vector2 CarteCreatureArtMin;
            public static readonly Vector2 CarteCreatureArtMax;
            public static readonly Vector2 CarteCreatureNomMin;
            public static readonly Vector2 CarteCreatureNomMax;
            public const float CadreDebordVisible = 1.4f;
            public const float CarteBandeEcartPc = 16f;
            public const float CarteBandeEcartTel = 22f;
            public const float BandeJourDeSection = 28f;
            /// <summary>
            /// CarteArtMin to CarteArtMax spans 88 by 40. Both title rectangles share the x range
            /// 38 to 122 and the upper value 252. The EnVente variant raises the lower value from
            /// 214 to 232, shrinking the height from 38 to 20.
            /// </summary>
            public static readonly Vector2 CarteArtMin = new Vector2(36, 164);
            public static readonly Vector2 CarteArtMax = new Vector2(124, 204);
            public static readonly Vector2 CarteArtTitreMin = new Vector2(38, 214);
            public static readonly Vector2 CarteArtTitreMax = new Vector2(122, 252);
            public static readonly Vector2 CarteArtTitreEnVenteMin = new Vector2(38, 232);
            public static readonly Vector2 CarteArtTitreEnVenteMax = new Vector2(122, 252);
            public const float BandeEnteteHauteur = 40f;
            /// <summary>
            /// BandeAjustementMin and BandeAjustementMax bound a factor between 0.85 and 1.18.
            /// BandeFonduSeuilDeToucher at 0.35 sits just under BandeFonduPart at 0.36.
            /// </summary>
            public const float BandeJourDeRepos = 0.2f;
            public const float BandeFonduPart = 0.36f;
            public const float BandeFonduSeuilDeToucher = 0.35f;
            public const float BandeAjustementMin = 0.85f;
            public const float BandeAjustementMax = 1.18f;
            public const float RangeeDeBandeHauteurPc = 52f;
            public const float RangeeDeBandeHauteurTel = 58f;
            public const float RangeeDeBandeJour = 10f;
            public static readonly Vector2 FicheCartePc;
            public static readonly Vector2 FicheCartePcAvecSource;
            public static readonly Vector2 FicheCarteTel;
            public static readonly Vector2 FicheCarteTelAvecSource;
            public static readonly Vector2 BoutonUniquePc;
            public static readonly Vector2 BoutonUniqueTel;
            /// <summary>
            /// NomObjetCorps is larger on Tel (40) than on Pc (34).
            /// </summary>
            public const float NomObjetCorpsPc = 34f;
            public const float NomObjetCorpsTel = 40f;
            public static readonly Vector2 CarteGrillePc;
            public static readonly Vector2 CarteGrilleTel;
            public const float GrilleEcart = 18f;
            /// <summary>
            /// Among the Casier pairs below, only the panel width, the panel centre and the
            /// expression height differ by side. The debord, jour, titre, retrait and card-gap
            /// values hold the same number on both.
            /// </summary>
            public const float CasierPanneauLargeurPc = 330f;
            public const float CasierPanneauLargeurTel = 456f;
            public const float CasierPanneauCentrePc = 525f;
            public const float CasierPanneauCentreTel = 640f;
            public const float CasierExpressionHauteurPc = 185f;
            public const float CasierExpressionHauteurTel = 200f;
            public const float CasierExpressionDebordPc = 25f;
            public const float CasierExpressionDebordTel = 25f;
            public const float CasierJourPc = 25f;
            public const float CasierJourTel = 25f;
            public const float CasierTitreHauteurPc = 44f;
            public const float CasierTitreHauteurTel = 44f;
            public const float CasierRetraitPc = 15f;
            public const float CasierRetraitTel = 15f;
            public const float CasierEcartDesCartesPc = 12f;
            public const float CasierEcartDesCartesTel = 12f;
            public static readonly Vector2 PlaquePc;
            public static readonly Vector2 PlaqueTel;
            public static readonly Vector2 AjusterCasierPc;
            public static readonly Vector2 AjusterCasierTel;
            /// <summary>
            /// In the Plaque pairs, only PlaqueMargeBas differs (65 on Pc, 93 on Tel); the other
            /// Plaque values match across sides.
            /// </summary>
            public const float PlaqueSousLesPiedsPc = 38f;
            public const float PlaqueSousLesPiedsTel = 38f;
            public const float PlaqueJourAjusterPc = 28f;
            public const float PlaqueJourAjusterTel = 28f;
            public const float PlaqueMargeBasPc = 65f;
            public const float PlaqueMargeBasTel = 93f;
            /// <summary>
            /// RailB margins are 40 on both sides, while width, entry and step grow on Tel: 312 to
            /// 350, 52 to 144 and 60 to 152. RailBTouchePc exists only for Pc.
            /// </summary>
            public const float RailBMargeGauchePc = 40f;
            public const float RailBMargeGaucheTel = 40f;
            public const float RailBMargeBasPc = 40f;
            public const float RailBMargeBasTel = 40f;
            public const float RailBLargeurPc = 312f;
            public const float RailBLargeurTel = 350f;
            public const float RailBEntreePc = 52f;
            public const float RailBEntreeTel = 144f;
            public const float RailBPasPc = 60f;
            public const float RailBPasTel = 152f;
            public const float RailBEnteteDeGroupePc = 40f;
            public const float RailBEnteteDeGroupeTel = 44f;
            public const float RailBTouchePc = 40f;
            /// <summary>
            /// PanneauBPart is a fraction, 0.514 on Pc and 0.46 on Tel. The retrait and
            /// right-margin values that follow match across sides.
            /// </summary>
            public const float PanneauBPartPc = 0.514f;
            public const float PanneauBPartTel = 0.46f;
            public const float PanneauBMargeDroitePc = 38f;
            public const float PanneauBMargeDroiteTel = 38f;
            public const float PanneauBRetraitPc = 30f;
            public const float PanneauBRetraitTel = 30f;
            /// <summary>
            /// FicheBMargeBasPc and FicheBJourPc have only a Pc form, and PanneauBMargeBasTel has
            /// only a Tel form, so these three are not interchangeable pairs.
            /// </summary>
            public const float FicheBHauteurPc = 192f;
            public const float FicheBHauteurTel = 205f;
            public const float FicheBMargeBasPc = 30f;
            public const float FicheBJourPc = 13f;
            public const float PanneauBMargeBasTel = 63f;
            public const float FicheBLigneSousLeNomPc = 32f;
            public const float FicheBLigneSousLeNomTel = 64f;
            public const float FiltresBHauteurPc = 56f;
            public const float FiltresBHauteurTel = 84f;
            public const float RecentsBTitrePc = 32f;
            public const float RecentsBTitreTel = 30f;
            public const float RecentsBHauteurPc = 86f;
            public const float RecentsBHauteurTel = 143f;
            public const float BlocsBJourPc = 14f;
            public const float BlocsBJourTel = 14f;
            public static readonly Vector2 CarteGrilleBPc;
            public static readonly Vector2 CarteGrilleBTel;
            public static readonly Vector2 CarteRecenteBPc;
            public static readonly Vector2 CarteRecenteBTel;
            public const float GrilleBEcartPc = 16f;
            public const float GrilleBEcartTel = 18f;
            public static readonly Vector2 BoutonUniqueBPc;
            public static readonly Vector2 BoutonUniqueBTel;
            public static readonly Vector2 AjusterBPc;
            public static readonly Vector2 AjusterBTel;
            /// <summary>
            /// LigneDuNomDeFicheTel and BoutonUniqueBTelAvecAjusterLargeur exist only for Tel. The
            /// latter is a single width of 256, not a Vector2 size like BoutonUniqueBTel.
            /// </summary>
            public const float LigneDuNomDeFicheTel = 56f;
            public const float BoutonUniqueBTelAvecAjusterLargeur = 256f;
            /// <summary>
            /// These two are ints rather than floats: counts, 6 on Pc and 3 on Tel, not lengths.
            /// </summary>
            public const int RecentsMaxPc = 6;
            public const int RecentsMaxTel = 3;
            public const float TuileNomCorps = 26f;
            public const float TuileObjetHauteur = 30f;
            public const float TuileObjetPart = 0.76f;
            public const float TuileObjetCorps = 18f;

            /// <summary>
            /// TuileArt spans -46 to 46 on x and -4 to 40 on y, a box of 92 by 44 centred
            /// horizontally on zero.
            /// </summary>
            public static readonly Vector2 TuileArtMin = new Vector2(-46, -4);
            public static readonly Vector2 TuileArtMax = new Vector2(46, 40);

            /// <summary>
            /// The emote art box is built from 31 and 62 scaled by 0.36. The minimum is (-31,
            /// 11.16) and the maximum is (31, 33.48), so the box is 62 wide but only 22.32 tall,
            /// with its lower edge 11.16 above zero. The factor appears three times across the two
            /// fields, so changing only one occurrence would change that height.
            /// </summary>
            public static readonly Vector2 TuileEmotesArtMinPc = new Vector2(-31f, 31f * 0.36f);
            public static readonly Vector2 TuileEmotesArtMaxPc = new Vector2(31f, 31f * 0.36f + 62f * 0.36f);

            /// <summary>
            /// The RailB trait, trait retrait, retrait and glyph values exist only with the Pc
            /// suffix: 6, 10, 18 and 34.
            /// </summary>
            public const float RailBTraitPc = 6f;
            public const float RailBTraitRetraitPc = 10f;
            public const float RailBRetraitPc = 18f;
            public const float RailBGlyphePc = 34f;

            /// <summary>
            /// CarteB art spans 40 to 120 by 162 to 202, an 80 by 40 box. The name and etiquette
            /// boxes both span 30 to 130, 100 wide. The name runs 216 to 240 (24 tall) and the
            /// etiquettes run 308 to 338 (30 tall), leaving 68 between them.
            /// </summary>
            public static readonly Vector2 CarteBArtMin = new Vector2(40, 162);
            public static readonly Vector2 CarteBArtMax = new Vector2(120, 202);
            public static readonly Vector2 CarteBNomMin = new Vector2(30, 216);
            public static readonly Vector2 CarteBNomMax = new Vector2(130, 240);
            public static readonly Vector2 CarteBEtiquettesMin = new Vector2(30, 308);
            public static readonly Vector2 CarteBEtiquettesMax = new Vector2(130, 338);

            public static readonly Vector2 CarteArtSeulMin;
            public static readonly Vector2 CarteArtSeulMax;
            public static readonly Vector2 CarteArtSeulNomMin;
            public static readonly Vector2 CarteArtSeulNomMax;
            public static readonly Vector2 CarteRecenteTelArtMin;
            public static readonly Vector2 CarteRecenteTelArtMax;
            public static readonly Vector2 CarteRecenteTelNomMin;
            public static readonly Vector2 CarteRecenteTelNomMax;
            /// <summary>
            /// These unsuffixed rarity values (30, 17, 15) are smaller than the Pc-suffixed ones
            /// declared further down (34, 20, 18), so the two sets are separate values.
            /// </summary>
            public const float CarteRareteHauteur = 30f;
            public const float CarteRareteCorps = 17f;
            public const float CarteRareteGlyphe = 15f;
            public const float CarteEtiquetteHauteur = 28f;
            public const float CarteEtiquetteCorps = 16f;
            public const float EtatGlyphe = 56f;
            public const float EtatLigne = 40f;
            public const float RailBLibelleCorpsPc = 26f;
            public const float RailBLibelleCorpsTel = 22f;
            public const float RailBEnteteCorpsPc = 24f;
            public const float RailBEnteteCorpsTel = 20f;
            public const float RailBToucheLettrePc = 26f;
            public const float PuceBCorpsPc = 22f;
            public const float PuceBCorpsTel = 18f;
            public const float PuceBHauteurPoseeTel = 50f;
            public const float ToutVoirLargeurTel = 200f;
            public static readonly Vector2 AjusterMiseEnLigneTel;
            public static readonly Vector2 PlaqueMiseEnLigneTel;
            public static readonly Vector2 CarteGrilleBModeleTel;
            public const float RecentsTitreCorpsPc = 24f;
            public const float RecentsTitreCorpsTel = 20f;
            public const float EcartPoseTel = 12f;
            public const float ToutVoirCompteurCorpsPc = 25f;
            public const float ToutVoirCompteurCorpsTel = 20f;
            public const float ToutVoirPuceHauteurTel = 44f;
            public const float ToutVoirCocheTel = 28f;
            public const float CarteNomCorpsPc = 22f;
            public const float CarteNomCorpsTel = 20f;
            public const float CarteRareteHauteurPc = 34f;
            public const float CarteRareteCorpsPc = 20f;
            public const float CarteRareteGlyphePc = 18f;
            public const float CartePrixCorpsPc = 25f;
            public const float CartePrixCorpsTel = 20f;
            public const float CartePiecePc = 26f;
            public const float CartePrixHauteurPc = 30f;
            public const float CarteEtiquettesJourPc = 2f;
            public const float CarteEtiquetteHauteurPc = 32f;
            public const float CarteEtiquetteCorpsPc = 20f;
            public const float CarteCoinPc = 36f;
            public const float CarteEmplacementCorpsPc = 25f;
            public const float CarteEmplacementCorpsTel = 14f;
            public static readonly Vector2 CarteBArtMinPc;
            public static readonly Vector2 CarteBArtMaxPc;
            public static readonly Vector2 CarteBNomMinPc;
            public static readonly Vector2 CarteBNomMaxPc;
            public static readonly Vector2 CarteBEtiquettesMinPc;
            public static readonly Vector2 CarteBEtiquettesMaxPc;
            public const float FicheBRareteCorpsPc = 26f;
            public const float FicheBRareteCorpsTel = 18f;
            public const float FicheBRareteGlyphePc = 26f;
            public const float FicheBSourceCorpsPc = 22f;
            public const float FicheBSourceCorpsTel = 18f;
            public const float InfoBoitePc = 36f;
            public const float InfoCiblePc = 48f;
            public const float BoutonUniqueBLibellePc = 32f;
            public const float BoutonUniqueBLibelleTel = 28f;
            public const float AjusterLibellePc = 26f;
            public const float AjusterLibelleTel = 18f;
            public const float AjusterGlyphePc = 26f;
            public const float AjusterGlypheTel = 20f;
            public const float PlaqueLibellePc = 24f;
            public const float PlaqueLibelleTel = 22f;
            public const float EtatLigneCorpsPc = 22f;
            public const float EtatLigneCorpsTel = 18f;
            public const float ReessayerCorpsPc = 22f;
            public const float ReessayerCorpsTel = 18f;
            public static readonly Vector2 ReessayerPc;
            public static readonly Vector2 ReessayerTel;
            /// <summary>
            /// Three wheel-cell sizes coexist: RoueCasePc 56, RoueCase 46 and RoueCaseTel 144.
            /// </summary>
            public const float RoueCasePc = 56f;
            public const float TuileObjetCorpsPc = 20f;
            public const float TuileObjetHauteurPc = 32f;
            public const float InfobulleTitreCorpsPc = 20f;
            public const float InfobulleTitreCorpsTel = 14f;
            public const float InfobulleCorpsPc = 22f;
            public const float InfobulleCorpsTel = 18f;
            public const float InfobulleLargeurPc = 400f;
            /// <summary>
            /// ColonnesMinPc is an int count of columns, 3. LargeurPlafondPc (2580) and
            /// GrilleFonduDeBordPixelsMax (32) are the values here whose names mark them as upper
            /// limits.
            /// </summary>
            public const int ColonnesMinPc = 3;
            public const float LargeurPlafondPc = 2580f;
            public const float GrilleEnteteHauteur = 72f;
            public const float GrilleJourMin = 0.08f;
            public const float GrilleFonduDeBord = 24f;
            public const float GrilleFonduDeBordPixelsMax = 32f;
            public const float RailRetraitPc = 20f;
            public const float FicheRareteHauteur = 40f;
            public const float FicheRareteCorps = 18f;
            public const float BoutonUniqueMonnaie = 36f;
            public const float GrilleEnteteHauteurTel = 104f;
            public const float FicheCarteRetraitTel = 28f;
            public const float FicheCarteRetraitPc = 26f;
            public const float RoueCase = 46f;
            public const float RoueCaseTel = 144f;
            public const float RoueEcartTel = 22f;
            public const float RangeeHauteTel = 156f;
            /// <summary>
            /// CompteurCorpsTel (31) and CompteurHauteurTel (44) exceed CompteurCorpsPc (20) and
            /// the unsuffixed CompteurHauteur (26). CompteurLargeur (220) has no Tel form.
            /// </summary>
            public const float CompteurCorpsPc = 20f;
            public const float CompteurHauteur = 26f;
            public const float CompteurLargeur = 220f;
            public const float CompteurCorpsTel = 31f;
            public const float CompteurHauteurTel = 44f;
            public const float CartePiece = 24f;
            public const float CarteCoin = 30f;
            public const float EtatLargeur = 640f;
            public const float BoutonDeScene = 64f;
            public const float JourDesBoutonsDeScene = 20f;
            public const float AfficheRayon = 14f;
            public const float AfficheLisere = 0f;
            public static readonly Vector3 AfficheCadrageAutourDeLaCreature;
            public static readonly Vector3 AfficheCadrageTrainee;
            public static readonly Vector3 AfficheCadrageVictoire;
            /// <summary>
            /// DioramaFonduBord 56, DioramaRayon 40 and DioramaBordNet 8 are plain floats. The
            /// Vector2, Vector4 and Color fields that follow pack several numbers each, so each
            /// component is read by position.
            /// </summary>
            public const float DioramaFonduBord = 56f;
            public const float DioramaRayon = 40f;
            public const float DioramaBordNet = 8f;
            public static readonly Vector2 DioramaFondu;
            public static readonly Vector4 DioramaHalo;
            public static readonly Vector4 DioramaFlaque;
            public static readonly Vector2 DioramaOmbre;
            public static readonly Vector2 DioramaFete;
            public static readonly Color DioramaLumiereNeutre;
            public static readonly Color DioramaSol;
            public static readonly Vector4 DioramaRarete;
            public static readonly Color CartePleineHaut;
            public static readonly Color CartePleineBas;
            public static readonly Color DioramaFondHaut;
            public static readonly Color DioramaFondBas;
            public static readonly Vector4 DioramaCyclo;
            public static readonly Vector4 DioramaMur;
            /// <summary>
            /// readonly fixes only which array DioramaOrbesTeintes refers to; its elements can
            /// still be overwritten, and any such write is seen by every reader.
            /// </summary>
            public static readonly Color[] DioramaOrbesTeintes;
            public const float DioramaOrbeRayonMin = 10f;
            public const float DioramaAvivement = 0.6f;
            public static readonly Vector2 CarteJoueurCasierTel;
            public static readonly Vector2 CarteJoueurCasierPc;
            /// <summary>
            /// EchelleCarteVitrine shrinks on Pc (0.95) and enlarges on Tel (1.14).
            /// </summary>
            public const float EchelleCarteVitrinePc = 0.95f;
            public const float EchelleCarteVitrineTel = 1.14f;
            /// <summary>
            /// CarteJoueurTexteX (236) lies 114 past CarteJoueurPortraitX (122). CarteJoueurPseudoY
            /// 34 and CarteJoueurTitreY -32 are 66 apart, the same as CarteJoueurPseudoHauteur.
            /// </summary>
            public static readonly Vector2 CarteJoueurDessin;
            public const float CarteJoueurPortrait = 176f;
            public const float CarteJoueurPortraitX = 122f;
            public const float CarteJoueurTexteX = 236f;
            public const float CarteJoueurPseudoY = 34f;
            public const float CarteJoueurTitreY = -32f;
            public const float CarteJoueurPseudoCorps = 46f;
            public const float CarteJoueurPseudoHauteur = 66f;
            public const float CarteJoueurTitreEchelle = 1.3f;
            public const float ColonnesCartePart = 0.335f;
            /// <summary>
            /// Reculs and ReculsDuTelephone are the family-keyed fallbacks for ReculDeLObjet.
            /// ReculsParObjet maps a key to one float used on both sides. ExceptionsParAppareil
            /// maps a key to a Vector2 whose x is read when compact is false and whose y is read
            /// when it is true. As with the array above, readonly fixes only the references, so
            /// entries changed at run time alter lookups for every caller.
            /// </summary>
            public static readonly UI2Clair.CollectionRecompenses.ReculsDesEffets Reculs;
            public static readonly UI2Clair.CollectionRecompenses.ReculsDesEffets ReculsDuTelephone;
            public static readonly Dictionary<string, float> ReculsParObjet;
            public static readonly Dictionary<string, Vector2> ExceptionsParAppareil;

            /// <summary>
            /// Non-compact shortcut: it forwards with compact set to false, so an exception's x
            /// value and the Reculs table are the ones consulted.
            /// </summary>
            public static float ReculDeLObjet(string famille, string cle)
            {
                return ReculDeLObjet(famille, cle, false);
            }

            /// <summary>
            /// Resolution order decides the result: a key present in both ExceptionsParAppareil and
            /// ReculsParObjet takes the exception's value, and the family is consulted only when
            /// neither table holds the key. With an exception of (0.2, 0.3), compact false returns
            /// 0.2 and compact true returns 0.3, whatever ReculsParObjet holds. With no exception
            /// but a ReculsParObjet entry of 0.5, both calls return 0.5. famille is used only at
            /// the last step.
            /// </summary>
            public static float ReculDeLObjet(string famille, string cle, bool compact)
            {
                Vector2 exception;
                // A null or empty key skips both key tables and falls straight to the family
                // default. The IsNullOrEmpty check also keeps a null key away from TryGetValue,
                // which throws on a null key.
                if (!string.IsNullOrEmpty(cle) && ExceptionsParAppareil.TryGetValue(cle, out exception))
                {
                    return compact ? exception.y : exception.x;
                }

                float recul;
                // Reached only when no exception matched. This table holds a single float per key,
                // so compact does not affect the result here.
                if (!string.IsNullOrEmpty(cle) && ReculsParObjet.TryGetValue(cle, out recul))
                {
                    return recul;
                }

                // Family fallback: the same compact flag picks ReculsDuTelephone or Reculs, and
                // Pour(famille) supplies the value. A null or empty key always ends here.
                return (compact ? ReculsDuTelephone : Reculs).Pour(famille);
            }
        }
    }
}
