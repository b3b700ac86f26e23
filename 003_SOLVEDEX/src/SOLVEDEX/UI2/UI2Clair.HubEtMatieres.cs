/*
 * Gathers the light theme's tuning values into nested static classes of UI2Clair: label and hub
 * cards, hover and selection effects, soft materials, cast shadows, the showcase material,
 * progression layout and the Passe track. Most colors are built once, through UI2Clair.Hex from a
 * hex string and an alpha, when their nested class is first used. The few members with logic are
 * these: Rebond rescales the scene's ground ambience on each read, Studio and Socle build fresh
 * shadow settings on each read, and Passe picks a device profile and maps a horizontal position to
 * portal edges and content opacity through that profile's ranges.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
public static partial class UI2Clair
{
    /// <summary>
    /// Label tuning, made only of constants plus one color; as a nested static class it needs no
    /// instance and starts no other work.
    /// </summary>
    public static class Etiquette
    {
        /// <summary>
        /// JourMin and JourMax bound a range from 8 up to 16; keep the minimum below the maximum if
        /// either is changed.
        /// </summary>
        public const float JourParHauteur = 0.5f; public const float JourMax = 16f;
        public const float JourMin = 8f; public const float CorpsDuPasse = 17f;
        public const float LosangeFraction = 0.55f;
        public const float LosangeEmprise = 0.875f;
        public const float EcartDuLosange = 8f;
        public const float DegradeBas = 0.92f;
        public const float OmbreAlpha = 0.1f;
        /// <summary>
        /// Unlike the const floats above, static readonly Color values are not compile-time
        /// constants, so they cannot serve as default parameter values or in attributes; Hex runs
        /// here once, when Etiquette is first touched.
        /// </summary>
        public static readonly Color Lueur = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.3f);
    }
#region Cosmétique
    /// <summary>
    /// Hub card and call-to-action tuning: widths, radii and alphas as const floats, then colors
    /// grouped in top, middle and bottom sets for vertical gradients.
    /// </summary>
    public static class Hub
    {
        public const float CtaJanteLargeur = 9f; public const float CtaJanteDurete = 0.85f;
        /// <summary>
        /// A stop position of 0.42 sits between 0 and 1, the range the three Cosmetique stop colors
        /// below are spread over.
        /// </summary>
        public const float CosmetiqueArretMilieu = 0.42f;
        public const float CarteJanteLargeur = 2f;
        public const float EluLisereLargeur = 4f; public const float EluHaloLargeur = 14f;
        public const float RayonCarte = 18f;
        public const float VerrouAlphaDuTexte = 0.72f;
        public const float PrixDevise = 32f; public const float PrixCorps = 30f;
        public const float PastilleAnneauLargeur = 3f; public const float PastilleHaloLargeur = 6f;
        public const float CarteSurvolLevee = 6f; public const float CarteSurvolOmbre = 0.8f;
        public const float CarteSurvolBordLargeur = 8f;
        public const float PuitsDeChatAlpha = 0.12f; public const float SaisieDeChatAlpha = 0.6f;
        public static readonly Color CtaJante = SOLVEDEX.UI2.UI2Clair.Hex("#FFEA96", 1f);
        /// <summary>
        /// Both ends are built with alpha 0, so this pair is fully transparent whatever its RGB.
        /// </summary>
        public static readonly Color CerneHaut = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0f);
        public static readonly Color CerneBas = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0f);
        public static readonly Color CosmetiqueHaut = SOLVEDEX.UI2.UI2Clair.Hex("#D3E2FD", 1f);           // bleu ciel
        public static readonly Color CosmetiqueMilieu = SOLVEDEX.UI2.UI2Clair.Hex("#E3ECFC", 1f);
        public static readonly Color CosmetiqueBas = SOLVEDEX.UI2.UI2Clair.Hex("#F3F6FD", 1f);
        /// <summary>
        /// The elected variant mirrors the plain Haut, Milieu and Bas set one for one, so a caller
        /// can switch sets without changing stop positions.
        /// </summary>
        public static readonly Color CosmetiqueEluHaut = SOLVEDEX.UI2.UI2Clair.Hex("#FFEAB5", 1f);         // elu cosmétique — crème chaud
        public static readonly Color CosmetiqueEluMilieu = SOLVEDEX.UI2.UI2Clair.Hex("#FEE6A2", 1f);
        public static readonly Color CosmetiqueEluBas = SOLVEDEX.UI2.UI2Clair.Hex("#FFEFBF", 1f);
        /// <summary>
        /// The locked set has only a top and a bottom color, unlike the three-stop plain and
        /// elected sets.
        /// </summary>
        public static readonly Color CosmetiqueVerrouHaut = SOLVEDEX.UI2.UI2Clair.Hex("#E0DEEA", 1f);
        public static readonly Color CosmetiqueVerrouBas = SOLVEDEX.UI2.UI2Clair.Hex("#F4F1F4", 1f);
        public static readonly Color CreatureHaut = SOLVEDEX.UI2.UI2Clair.Hex("#F6EFE7", 1f);              // chaud
        public static readonly Color CreatureBas = SOLVEDEX.UI2.UI2Clair.Hex("#FAF3E7", 1f);
        public static readonly Color CreatureEluHaut = SOLVEDEX.UI2.UI2Clair.Hex("#EEEEF5", 1f);
        public static readonly Color CreatureEluBas = SOLVEDEX.UI2.UI2Clair.Hex("#FBF3EA", 1f);
        public static readonly Color CarteJante = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.92f);
        public static readonly Color EluLisereHaut = SOLVEDEX.UI2.UI2Clair.Hex("#F7D05E", 1f);
        public static readonly Color EluLisereBas = SOLVEDEX.UI2.UI2Clair.Hex("#F0C35A", 1f);
        public static readonly Color EluHalo = SOLVEDEX.UI2.UI2Clair.Hex("#FFD66B", 0.55f);
        /// <summary>
        /// This pair runs from 0.72 alpha at the bottom to fully transparent at the top, giving a
        /// band that fades upward.
        /// </summary>
        public static readonly Color BandeFondueBas = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.72f);
        public static readonly Color BandeFondueHaut = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.0f);
        public static readonly Color PastilleOrHaut = SOLVEDEX.UI2.UI2Clair.Hex("#FBBD1E", 1f);
        public static readonly Color PastilleOrBas = SOLVEDEX.UI2.UI2Clair.Hex("#EEA802", 1f);
        public static readonly Color PastilleAnneau = SOLVEDEX.UI2.UI2Clair.Hex("#FFFDF0", 1f);
        public static readonly Color PastilleHalo = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.85f);
        public static readonly Color SeparateurOr = SOLVEDEX.UI2.UI2Clair.Hex("#D9A441", 1f);
        public static readonly Color CarteSurvolBord = SOLVEDEX.UI2.UI2Clair.Hex("#FFF1C2", 0.9f);
    }
#endregion
#region Injections du rendu humain (contrat v5-onir)
    /// <summary>
    /// Jus de survol, focus, sélection, et le bouton-signature.
    /// </summary>
    public static class Juice
    {
        /// <summary>
        /// The plain hover lift and shadow (3 and 0.6) are smaller than the hub card's own hover
        /// values (6 and 0.8), so the two sets are not interchangeable.
        /// </summary>
        public const float SurvolLevee = 3f; public const float SurvolOmbre = 0.6f;
        public const float SurvolBordLargeur = 6f; public const float SurvolLueurAlpha = 0.22f;
        public const float SurvolEclat = 0.06f;
        /// <summary>
        /// Selection and focus each pair a halo width with a pulse value; the two halos share the
        /// same hex base, differing only in alpha (0.55 against 0.5).
        /// </summary>
        public const float SelectionHaloLargeur = 16f; public const float SelectionPulse = 0.35f;
        public const float FocusHaloLargeur = 12f; public const float FocusPulse = 0.45f;
        public const float DesactiveGris = 0.5f; public const float BrillanceLargeur = 0.14f;
        public static readonly Color SurvolBordBlanc = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.6f);
        public static readonly Color SurvolBordChaud = SOLVEDEX.UI2.UI2Clair.Hex("#FFF4C0", 0.8f);
        public const float BrillanceAngle = -16f;
        public static readonly Color CtaOmbre = SOLVEDEX.UI2.UI2Clair.Hex("#A8641E", 1f);
        /// <summary>
        /// Call-to-action body stop, inner glow width and bevel inset and width; the secondary
        /// button repeats this layout a few lines down with its own values.
        /// </summary>
        public const float CtaArretDuCorps = 0.5f; public const float CtaLueurInterneLargeur = 7f;
        public const float CtaBiseauRetrait = 3f; public const float CtaBiseauLargeur = 3f;
        public const float LumiereHaut = 90f; public const float LumiereHautGauche = 120f; public const float LumiereBas = -90f;
        public const float ContourBiseauRetrait = 2f; public const float ContourBiseauLargeur = 2f;
        /// <summary>
        /// The secondary stop (0.5) matches the call-to-action stop, while its inner glow is
        /// narrower (5 against 7).
        /// </summary>
        public const float SecondaireArretDuCorps = 0.5f; public const float SecondaireLueurInterneLargeur = 5f;
        public static readonly Color SelectionHalo = SOLVEDEX.UI2.UI2Clair.Hex("#FDD35E", 0.55f);
        public static readonly Color FocusHalo = SOLVEDEX.UI2.UI2Clair.Hex("#FDD35E", 0.5f);
        public static readonly Color Brillance = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.45f);
        public static readonly Color CtaHaut = SOLVEDEX.UI2.UI2Clair.Hex("#FEE482", 1f);
        public static readonly Color CtaLueurInterne = SOLVEDEX.UI2.UI2Clair.Hex("#FFEC8C", 0.8f);
        public static readonly Color CtaBiseau = SOLVEDEX.UI2.UI2Clair.Hex("#FFFDF0", 0.85f);
        public static readonly Color CtaBiseauSombre = SOLVEDEX.UI2.UI2Clair.Hex("#E8A233", 0.35f);
        public static readonly Color CtaContourHaut = SOLVEDEX.UI2.UI2Clair.Hex("#FFF1BE", 1f);
        public static readonly Color CtaContourBas = SOLVEDEX.UI2.UI2Clair.Hex("#F2AE3A", 1f);
        public static readonly Color ContourBiseau = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.9f);
        public static readonly Color SecondaireHaut = SOLVEDEX.UI2.UI2Clair.Hex("#F9FAFE", 1f);
        public static readonly Color SecondaireCorps = SOLVEDEX.UI2.UI2Clair.Hex("#F1F4FD", 1f);
        public static readonly Color SecondaireBas = SOLVEDEX.UI2.UI2Clair.Hex("#E8EEFB", 1f);
        public static readonly Color SecondaireContourHaut = SOLVEDEX.UI2.UI2Clair.Hex("#C1CDF1", 1f);
        public static readonly Color SecondaireContourBas = SOLVEDEX.UI2.UI2Clair.Hex("#B6C5EF", 1f);
        public static readonly Color SecondaireLueurInterne = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.7f);
        /// <summary>
        /// Elected ring layers from outside in: outer ring, ring, band, halo with its softness,
        /// then the wide inner glow of 34.
        /// </summary>
        public const float EluAnneauExterneLargeur = 2f; public const float EluAnneauLargeur = 5f;
        public const float EluBandeLargeur = 10f; public const float EluHaloLargeur = 14f;
        public const float EluHaloDouceur = 1.5f; public const float EluLueurInterneLargeur = 34f;
        public static readonly Color EluFondHaut = SOLVEDEX.UI2.UI2Clair.Hex("#FFFBF0", 0.96f);
        public static readonly Color EluFondBas = SOLVEDEX.UI2.UI2Clair.Hex("#FFFDF8", 0.96f);
        public static readonly Color EluAnneauExterne = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.95f);
        public static readonly Color EluAnneau = SOLVEDEX.UI2.UI2Clair.Hex("#FDC93B", 1f);
        public static readonly Color EluBande = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.95f);
        public static readonly Color EluHalo = SOLVEDEX.UI2.UI2Clair.Hex("#FFD966", 0.6f);
        public static readonly Color EluLueurInterne = SOLVEDEX.UI2.UI2Clair.Hex("#FFE9A0", 0.4f);
        /// <summary>
        /// Mode tile values are kept apart from the elected ring values above, even where names
        /// repeat, so changing one group leaves the other alone.
        /// </summary>
        public const float ModeContourLargeur = 3f; public const float ModeAnneauLargeur = 4f;
        public const float ModeLueurInterneLargeur = 22f;
        public const float ModeEluLigneLargeur = 3f; public const float ModeEluBandeLargeur = 3f;
        public const float ModeEluHaloLargeur = 20f;
        public static readonly Color ModeFond = SOLVEDEX.UI2.UI2Clair.Hex("#F8F9FD", 0.94f);
        public static readonly Color ModeContour = SOLVEDEX.UI2.UI2Clair.Hex("#B9CBEA", 1f);
        public static readonly Color ModeAnneau = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 1f);
        public static readonly Color ModeLueurInterne = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.55f);
        public static readonly Color ModeEluFondHaut = SOLVEDEX.UI2.UI2Clair.Hex("#FFF4D5", 0.97f);
        public static readonly Color ModeEluFondBas = SOLVEDEX.UI2.UI2Clair.Hex("#FEF8E8", 0.97f);
        public static readonly Color ModeEluLigne = SOLVEDEX.UI2.UI2Clair.Hex("#F3C440", 1f);
        public static readonly Color ModeEluBande = SOLVEDEX.UI2.UI2Clair.Hex("#FFFDF1", 1f);
        public static readonly Color ModeEluHalo = SOLVEDEX.UI2.UI2Clair.Hex("#FFDF8A", 0.95f);
        /// <summary>
        /// The gradient scale of 1.15 is above 1 and the middle stop sits at 0.45;
        /// VedetteCentreDuDegrade below shifts the gradient centre by a fraction (-0.3, 0.2) rather
        /// than in pixels.
        /// </summary>
        public const float VedetteEchelleDuDegrade = 1.15f; public const float VedetteArretMilieu = 0.45f;
        public const float VedetteAnneauLargeur = 7f;
        public const float VedetteFiletLargeur = 3f; public const float VedetteFiletClairLargeur = 2f;
        /// <summary>
        /// Bokeh cell size paired with a density between 0 and 1.
        /// </summary>
        public const float VedetteBokehCellule = 96f; public const float VedetteBokehDensite = 0.45f;
        public const float VedetteLueurInterneLargeur = 20f;
        public static readonly Color VedetteCentre = SOLVEDEX.UI2.UI2Clair.Hex("#EBE1FC", 1f);
        public static readonly Color VedetteMilieu = SOLVEDEX.UI2.UI2Clair.Hex("#D9C3FD", 1f);
        public static readonly Color VedetteBord = SOLVEDEX.UI2.UI2Clair.Hex("#C8A9FB", 1f);
        public static readonly Vector2 VedetteCentreDuDegrade = new Vector2(-0.3f, 0.2f);
        public static readonly Color VedetteAnneau = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 1f);
        public static readonly Color VedetteFilet = SOLVEDEX.UI2.UI2Clair.Hex("#DCC7FD", 1f);
        public static readonly Color VedetteFiletClair = SOLVEDEX.UI2.UI2Clair.Hex("#FAF0FE", 1f);
        public static readonly Color VedetteBokeh = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.22f);
        public static readonly Color VedetteLueurInterne = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.45f);
        /// <summary>
        /// The badge uses three gradient colors around a middle stop of 0.55, plus a height of 46
        /// and a top inset of 12.
        /// </summary>
        public const float BadgeArretMilieu = 0.55f;
        public const float BadgeLueurInterneLargeur = 5f; public const float BadgeBiseauLargeur = 3f;
        public static readonly Color BadgeHaut = SOLVEDEX.UI2.UI2Clair.Hex("#FEED8B", 1f);
        public static readonly Color BadgeMilieu = SOLVEDEX.UI2.UI2Clair.Hex("#FDDF72", 1f);
        public static readonly Color BadgeBas = SOLVEDEX.UI2.UI2Clair.Hex("#FDDA68", 1f);
        public static readonly Color BadgeLueurInterne = SOLVEDEX.UI2.UI2Clair.Hex("#FFF7C8", 0.85f);
        public static readonly Color BadgeBiseauSombre = SOLVEDEX.UI2.UI2Clair.Hex("#E9B04A", 0.45f);
        public const float BadgeHauteur = 46f; public const float BadgeRetraitHaut = 12f;
        public const float MiniatureLueurInterneLargeur = 10f;
        public static readonly Color MiniatureCentre = SOLVEDEX.UI2.UI2Clair.Hex("#EFEAF1", 1f);
        public static readonly Color MiniatureBord = SOLVEDEX.UI2.UI2Clair.Hex("#FCF9F9", 1f);
        /// <summary>
        /// The thumbnail gradient centre is lowered by 0.15 on the vertical axis and left centred
        /// horizontally.
        /// </summary>
        public static readonly Vector2 MiniatureCentreDuDegrade = new Vector2(0f, -0.15f);
        public static readonly Color MiniatureFilet = SOLVEDEX.UI2.UI2Clair.Hex("#E4E4EE", 1f);
        public static readonly Color MiniatureLueurInterne = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.65f);
        public const float OmbreDouceAdoucir = 12f;
        public static readonly Color OmbreDouce = SOLVEDEX.UI2.UI2Clair.Hex("#262A57", 0.2f);
        /// <summary>
        /// Bubble tuning is the largest group: ring and bevel widths, a highlight given as an angle
        /// with a fractional position and size, a corner radius of 22, and a separate focus set.
        /// </summary>
        public const float BulleFiletLargeur = 2f; public const float BulleAnneauLargeur = 3f;
        public const float BulleLueurInterneLargeur = 16f;
        public const float BulleBiseauRetrait = 3f; public const float BulleBiseauLargeur = 4f;
        public const float BulleEclatAngle = 45f; public const float BulleRefraction = 6f;
        public static readonly Color BulleHaut = SOLVEDEX.UI2.UI2Clair.Hex("#D8E4FC", 0.9f);
        public static readonly Color BulleMilieu = SOLVEDEX.UI2.UI2Clair.Hex("#E2EAFD", 0.9f);
        public static readonly Color BulleBas = SOLVEDEX.UI2.UI2Clair.Hex("#EFF4FD", 0.92f);
        public static readonly Color BulleFilet = SOLVEDEX.UI2.UI2Clair.Hex("#C0CDF6", 1f);
        public static readonly Color BulleAnneau = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.9f);
        public static readonly Color BulleLueurInterne = SOLVEDEX.UI2.UI2Clair.Hex("#C9D8FA", 0.45f);
        public static readonly Color BulleBiseau = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.9f);
        public static readonly Color BulleEclat = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.85f);
        /// <summary>
        /// The highlight position and size are fractions (-0.56, 0.58) and (0.22, 0.09) rather than
        /// pixels.
        /// </summary>
        public static readonly Vector2 BulleEclatPosition = new Vector2(-0.56f, 0.58f);
        public static readonly Vector2 BulleEclatTaille = new Vector2(0.22f, 0.09f);
        public const float BulleRayon = 22f;
        public const float BulleFocusFiletLargeur = 3f; public const float BulleFocusHaloLargeur = 14f;
        public const float BulleFocusLueurLargeur = 14f;
        public static readonly Color BulleFocusFilet = SOLVEDEX.UI2.UI2Clair.Hex("#8DB0FC", 1f);
        public static readonly Color BulleFocusHalo = SOLVEDEX.UI2.UI2Clair.Hex("#6E9BFF", 0.5f);
        public static readonly Color BulleFocusLueur = SOLVEDEX.UI2.UI2Clair.Hex("#BFE0FD", 0.85f);
        /// <summary>
        /// The fusion panel colors pair with the shadow width, fillet sizes and cartouche radius on
        /// the next lines.
        /// </summary>
        public static readonly Color FusionPanneau = SOLVEDEX.UI2.UI2Clair.Hex("#EAEFFB", 0.68f);
        public static readonly Color FusionCartouche = SOLVEDEX.UI2.UI2Clair.Hex("#F4F7FE", 0.97f);
        public static readonly Color FusionOmbre = SOLVEDEX.UI2.UI2Clair.Hex("#14225F", 0.1f);
        public static readonly Color FusionLueurInterne = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.4f);
        public const float FusionOmbreLargeur = 14f; public const float FusionConge = 8f;
        public const float FusionCongeDome = 14f; public const float FusionCartoucheRayon = 24f;
        public const float FusionLueurInterneLargeur = 14f;
        public static readonly Color HaloTitre = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.8f);
        public static readonly Color HaloTitreSousTrait = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 1f);
        /// <summary>
        /// The title halo softening comes with a veil value of 0.45 and an underline dilation and
        /// softness, all between 0 and 28.
        /// </summary>
        public const float HaloTitreAdoucir = 28f; public const float HaloTitreVoileAvecContour = 0.45f;
        public const float HaloTitreSousTraitDilatation = 0.85f; public const float HaloTitreSousTraitDouceur = 0.12f;
        /// <summary>
        /// The curved text values hold a base angle and radius, then one angle per context
        /// (celebration 20, onboarding 14, reveal 12) and an end factor of 1.06 for onboarding.
        /// </summary>
        public const float TexteCourbeAngle = 16f; public const float TexteCourbeRayon = 1400f;
        public const float TexteCourbeCelebration = 20f; public const float TexteCourbeOnboarding = 14f;
        public const float TexteCourbeRevelation = 12f; public const float TexteCourbeBoutsOnboarding = 1.06f;
        public const float PortraitRetrait = 2f;
    }
#endregion
#region Contrat de la vague 2
    /// <summary>
    /// Matières douces pour les surfaces statiques. Elles gèrent les appuis vers l'intérieur.
    /// </summary>
    public static class MatiereDouce
    {
        /// <summary>
        /// The inward press shadow uses this fraction together with the nearly transparent
        /// OmbreInterneAppui color below.
        /// </summary>
        public const float OmbreInterneAppuiFrac = 0.3f;
        /// <summary>
        /// Several related constants are declared in one statement; each name keeps its own value,
        /// from 12 down to 0.15.
        /// </summary>
        public const float LueurCourte = 12f, LueurAllonge = 2.5f,
            LueurAllege = 0.5f, OmbreCourte = 0.15f;
        public static readonly Color ChampFond = SOLVEDEX.UI2.UI2Clair.Hex("#FBFCFF", 1f);
        public static readonly Color ChampFondBas = SOLVEDEX.UI2.UI2Clair.Hex("#F4F7FE", 1f);
        public static readonly Color OmbreInterneAppui = SOLVEDEX.UI2.UI2Clair.Hex("#000000", 0.04f);
        public static readonly Color SurfacePleineHaut = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 1f);
        public static readonly Color SurfacePleineBas = SOLVEDEX.UI2.UI2Clair.Hex("#F7F8FB", 1f);
        public const float SelectionHaloLargeur = 26f;
        /// <summary>
        /// The selection lift, shadow and density, a scale step of 0.02 and a glint of 0.04 go
        /// together with the wide SelectionHaloLargeur of 26 above.
        /// </summary>
        public const float SelectionLevee = 3f, SelectionOmbre = 0.6f, SelectionOmbreDensite = 0.1f,
            SelectionEchelle = 0.02f, SelectionEclat = 0.04f;
        public static readonly Color SelectionHalo = SOLVEDEX.UI2.UI2Clair.Hex("#FFEBA8", 0.8f);
        public static readonly Color LueurDeSurvol = SOLVEDEX.UI2.UI2Clair.Hex("#F4F8FF", 1f);
        public const float SalonPanneauOpacite = 0.7f;
        public const float PisteEteinteAlpha = 0.9f, PoigneeOmbreAlpha = 0.12f;
        public static readonly Color ModaleDenseLueur = SOLVEDEX.UI2.UI2Clair.Hex("#FFFFFF", 0.35f);
    }
#endregion
#region Réglages de matière au contact
    /// <summary>
    /// Cast-shadow tuning: loose constants for the studio and plinth setups, then Studio and Socle
    /// bundle them into UI2OmbrePortee.Reglages values.
    /// </summary>
    public static class OmbrePortee
    {
        /// <summary>
        /// StudioElevation is 0, while SocleElevation further down is 75.
        /// </summary>
        public const float StudioOuverture = 20f, StudioElevation = 0f, StudioForceOmbre = 0.35f,
            StudioForceContact = 1f, StudioForceLarge = 0.6f, StudioOpacite = 1f,
            StudioSolRayon = 1.35f;
        public const float SocleFlou = 2.5f, SocleOuverture = 3f, SocleMarge = 1.05f,
            SocleElevation = 75f, SocleForceOmbre = 0.55f;
        public const float SocleForceContact = 0f, SocleForceLarge = 0.18f;
        public const float SocleBordDouceur = 0.1f;
        public static readonly Color StudioTeinte = SOLVEDEX.UI2.UI2Clair.Hex("#2E2B48", 1f);
        public const float CadenceVitrine = 120f;
        /// <summary>
        /// An integer count, unlike the float constants around it; it is set to 1.
        /// </summary>
        public const int CapturesDeSocleParImage = 1;
        public const float RafraichissementBornes = 0.5f;
        /// <summary>
        /// An expression-bodied property, so every read builds a new Reglages from an object
        /// initializer; edits made by a caller to the returned settings never reach the next read.
        /// </summary>
        public static UI2OmbrePortee.Reglages Studio => new UI2OmbrePortee.Reglages
        {
            profondeur = 512,
            dessous = 256,
            solLargeur = 256,
            solHauteur = 256,
            ouvertureDegres = StudioOuverture,
            hauteurContact = SocleBordDouceur,
            hauteurLarge = 1f,
            lodContact = SocleFlou,
            lodLarge = 5f,
            forceContact = 2f,
            forceLarge = 1.8f,
            fonduBord = 0.6f,
            elevationOmbre = StudioElevation
        };
        /// <summary>
        /// Built on each read like Studio, with a wide, short ground and the plinth constants for
        /// the opening angle, elevation and blur.
        /// </summary>
        public static UI2OmbrePortee.Reglages Socle => new UI2OmbrePortee.Reglages
        {
            profondeur = 512,
            dessous = 256,
            solLargeur = 512,
            solHauteur = 128,
            ouvertureDegres = SocleOuverture,
            hauteurContact = 0.03f,
            hauteurLarge = 0.6f,
            lodContact = 1f,
            lodLarge = 4.5f,
            forceContact = 3f,
            forceLarge = 1f,
            fonduBord = DiagnosticAlpha,
            elevationOmbre = SocleElevation,
            flou = SocleFlou
        };
    }
#endregion
#region Vitrine Aurore (16 avril 2026 - visuel phase 1 → 2)
    /// <summary>
    /// `Rebond` est calculé, pas déclaré : il dérive de
    /// `UI2Clair.Scene3D.AmbianceSol` avec le facteur `RebondForce`,
    /// pour rester dans la même famille de couleur que l'ambiance.
    /// </summary>
    public static class MatiereDeVitrine
    {
        public const float Enveloppe = 0.5f; public const float Lumiere = 0.84f;
        public const float Ambiance = 0.28f; public const float Brillance = 0.07f;
        public const float Durete = 16f; public const float LiserePuissance = 3f;
        public const float Saturation = 1f; public const float Lissage = 0.65f;
        public const float PartDeHColor = 0.5f; public const float SolOcclusion = 0.45f;
        public const float SolLateral = 0.4f; public const float SolHauteur = 0.15f;
        public const float RebondForce = 0.22f;
        /// <summary>
        /// A property rather than a readonly field, so a change to Scene3D.AmbianceSol shows up on
        /// the next read. Each RGB channel is scaled by RebondForce and alpha is forced to 1; for
        /// example an ambience of (0.5, 0.6, 1.0, 0.8) gives (0.11, 0.132, 0.22, 1).
        /// </summary>
        public static Color Rebond
        {
            get { var a = UI2Clair.Scene3D.AmbianceSol;
                return new Color(a.r * RebondForce, a.g * RebondForce, a.b * RebondForce, 1f); }
        }
        /// <summary>
        /// Built straight from float components instead of Hex; the Lisere color on the next line
        /// is nearly transparent (alpha 0.12).
        /// </summary>
        public static readonly Color OmbreTeinte = new Color(0.45f, 0.45f, 0.55f, 1f);
        public static readonly Color Lisere = new Color(0.88f, 0.93f, 1f, 0.12f);
        public const float ArrondiDesExtremites = 1f;
    }
#endregion
#region Contrats des surfaces de progression et de vitrine
        /// <summary>
        /// Layout anchors for the progression screens; the Vector2 values are offsets from
        /// positions declared on UI2Clair.
        /// </summary>
        public static class ParcoursProgression
        {
            public const float EnteteRetour = 160f, PiedRetour = 64f;
            public const float LienLargeur = 304f, LienGainsLargeur = 288f;
            public const float DetailOrigineLargeur = 448f, DetailMontantsLargeur = 448f;
            /// <summary>
            /// These sums are taken once, when ParcoursProgression is first used; for example
            /// Cadences sits 192 units to the right of OngletsDefis on the same y.
            /// </summary>
            public static readonly Vector2 Cadences = new Vector2(UI2Clair.OngletsDefis.x + 192f, UI2Clair.OngletsDefis.y);
            /// <summary>
            /// Retour takes its x 48 to the right of LigneDefi and its y 419 below PanneauDefisBas;
            /// ResumeFin sits 384 to the left of RecompensesPanneauXp.x at a fixed y of 64.
            /// </summary>
            public static readonly Vector2 Retour = new Vector2(UI2Clair.LigneDefi.x + 48f, UI2Clair.PanneauDefisBas - 419f);
            public static readonly Vector2 ResumeFin = new Vector2(UI2Clair.RecompensesPanneauXp.x - 384f, 64f);
        }

        /// <summary>
        /// Profils et cache de miniatures du Passe.
        /// </summary>
        public static partial class Passe
        {
            /// <summary>
            /// The plain and taken variants come in pairs (0.55 and 0.8, 0.8 and 0.88), the taken
            /// value being the larger in each.
            /// </summary>
            public const float JanteForce = 0.55f;
            public const float JanteForcePrise = 0.8f;
            /// <summary>
            /// An integer literal assigned to a float constant; C# widens it implicitly to 928f.
            /// </summary>
            public const float LigneDeSaisonY = 928;
            public const float JanteDuMedaillon = 0.8f, JanteDuMedaillonPris = 0.88f;
            public const float EpaisseurDeJante = 10;
            public const float RayonDuMedaillon = 34f;
            public const float EchelleDeLaVedette = 0.73f;
            public const float PiedsDeLaVedette = 0.062f;
            /// <summary>
            /// A string constant used as a name for the premium visual; it is followed by that
            /// visual's height and ink fractions.
            /// </summary>
            public const string VisuelDuPremium = "UI2_Embleme_PassePremium";
            public const float VisuelDuPremiumHauteur = 0.42f;
            public const float VisuelDuPremiumEncre = 0.89f;
            public const float LueurDuSurvol = 0.7f, LueurDeLEclair = 0.95f;
            public const float ToucheDeRarete = 0.30f;
            public const float LeveeDeStation = 4f, ZoomDeStation = 1.06f;
            public const float FonduDuContenu = 0.80f;
            /// <summary>
            /// Per-device limits come in pairs, the phone value being the smaller (6 against 12
            /// mini scenes, 11 against 14 slots).
            /// </summary>
            public const int MiniScenesMaxPc = 12, MiniScenesMaxTelephone = 6;
            public const int EmplacementsPc = 14, EmplacementsTelephone = 11;
            /// <summary>
            /// The preload radius and the jump are both 10; the scroll tuning that follows mixes a
            /// friction, a minimum speed, a wheel step of 120 and a screen count before jumping.
            /// </summary>
            public const int RayonDePrechargement = 10, Saut = 10;
            public const float Frottement = 6f, VitesseMin = 20f, PasDeMolette = 120f,
                EcransAvantLeSaut = 2f;

            /// <summary>Profil téléphone si compacte, sinon profil Pc.</summary>
            public static UI2Clair.Passe.Profil De(bool compacte) => compacte ? Telephone : Pc;

            /// <summary>
            /// Maps position x to an edge height using a Vector4 read as (start value, end value,
            /// start x, end x). The span is held to at least 1, so equal or reversed x bounds never
            /// divide by zero. With perspective, t is clamped to 0..1.2 and raised to 0.92, so past
            /// the end x the edge keeps moving slightly beyond b.y; otherwise t is clamped to 0..1
            /// and smoothstepped. Example: b = (100, 200, 0, 400), x = 200 gives t = 0.5, so 150
            /// smoothstepped or about 152.9 with perspective.
            /// </summary>
            static float Bord(UI2Clair.Passe.Profil p, Vector4 b, float x)
            {
                float f = Mathf.Max(1f, b.w - b.z), t = (x - b.z) / f;
                // In the perspective case t can reach 1.2^0.92, about 1.18, so the interpolation
                // below is not capped at b.y.
                if (p.perspective) t = Mathf.Pow(Mathf.Clamp(t, 0f, 1.2f), 0.92f);
                else { t = Mathf.Clamp01(t); t *= t * (3 - 2 * t); }
                // The interpolation is left unclamped on purpose to carry the overshoot that the
                // perspective branch allows.
                return b.x + (b.y - b.x) * t;
            }
            /// <summary> Les bords du portail à la position x : haut et bas. </summary>
            public static void Bords(UI2Clair.Passe.Profil p, float x, out float haut, out float bas)
            { haut = Bord(p, p.bordHaut, x); bas = Bord(p, p.bordBas, x); }
            /// <summary> Opacité du contenu d'un médaillon selon sa position dans le fondu.
            /// 1 tant qu'on est dans le couloir ; s'éteint dans la fente.</summary>
            public static float OpaciteDuContenu(UI2Clair.Passe.Profil p, float x)
            { float f = Mathf.Max(1f, p.fondu.y - p.fondu.x), t = Mathf.Clamp01((x - p.fondu.x) / f);
              // Smoothstep (3t² - 2t³) flattens both ends of the fade, so opacity leaves 1 and
              // reaches its floor without a sudden change in slope.
              t *= t * (3 - 2 * t);
              return 1f - t * (p.fonduDuVerre ? 1f : 0.8f); }
        }
#endregion
}
}
