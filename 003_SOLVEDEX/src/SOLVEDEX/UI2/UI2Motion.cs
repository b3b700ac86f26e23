/*
 * Holds the motion timings, scales and pixel offsets for the menu screens, and turns each nominal
 * value into an effective one under the current motion regime: Complet, Reduit or Desactive. The
 * regime comes from a test override, the SOLVEDEX_UI2_MOUVEMENT environment variable, the
 * UI2Metrics regime and the reduced-motion preference, in that order. That preference lives in
 * GameOptions when a SettingsManager exists and in PlayerPrefs otherwise. The tween helpers pass
 * their durations, scales and offsets through DureeClaire, EchelleClaire and DeplacementClair, and
 * they return null after snapping to the end state when PoserSansAnimer says not to animate.
 * Static state holds the override, the preference and environment regime read once, and the last
 * frame published to shaders.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Mouvement et mise en relief partagés par les écrans du menu : entrées,
    /// sorties, pressions, célébrations, toasts et infobulles.
    ///
    /// Les constantes donnent la mesure initiale ; le régime de mouvement
    /// (complet, réduit ou désactivé) vient des réglages, d'UI2Metrics ou
    /// d'une variable d'environnement.
    /// </summary>
    public static class UI2Motion
    {
        /// <summary>
        /// TryLireRegime parses this variable's value. RegimeCourant reads it on every call, while
        /// RegimeClair reads it only once, through LirePreferenceBoutique, and keeps the result in
        /// environnementBoutique.
        /// </summary>
        public const string RegimeEnvironmentVariable = "SOLVEDEX_UI2_MOUVEMENT";
        /// <summary>
        /// PlayerPrefs key holding the reduced-motion flag as 1 or 0. LirePreferenceBoutique reads
        /// it once, and the DeplacementsReduits setter rewrites and saves it on every assignment.
        /// </summary>
        private const string ClePreferenceBoutique = "SOLVEDEX.UI2.Boutique.DeplacementsReduits";

        /// <summary>
        /// The property IDs are resolved once, when the class is initialised. PublierAuxShaders and
        /// PoserLesGlobalesDuJuice both write these two shader globals.
        /// </summary>
        private static readonly int IdHorloge = Shader.PropertyToID("_UI2Horloge");
        private static readonly int IdMouvement = Shader.PropertyToID("_UI2Mouvement");
        /// <summary>
        /// Starts at -1 so the first call to PublierAuxShaders always publishes, since
        /// Time.frameCount is never negative.
        /// </summary>
        private static int derniereFramePubliee = -1;
        /// <summary>
        /// When it has a value, it beats every other source in both RegimeCourant and RegimeClair.
        /// Only OverrideRegimePourLesBancs sets it, and passing null clears it.
        /// </summary>
        private static Regime? regimeOverride;
        /// <summary>
        /// Set before anything else is read, so the one-time load in LirePreferenceBoutique never
        /// runs twice, even if the environment read that follows throws.
        /// </summary>
        private static bool preferenceBoutiqueLue;
        /// <summary>
        /// Fallback reduced-motion flag, used only when no GameOptions can be reached. The
        /// PlayerPrefs load sets it once, then only the setter changes it.
        /// </summary>
        private static bool deplacementsReduits;
        /// <summary>
        /// Stays null when the variable is missing or does not parse, and is not read again
        /// afterwards. Changing the variable at run time therefore affects RegimeCourant but not
        /// RegimeClair.
        /// </summary>
        private static Regime? environnementBoutique;

        /// <summary>
        /// The numeric values 0, 1 and 2 match the integer cases in RegimeDesMesures, so reordering
        /// the members would change how metric values map to regimes.
        /// </summary>
        public enum Regime
        {
            Complet = 0,
            Reduit = 1,
            Desactive = 2,
        }

        // Entrée d'un écran.
        public const float EntreeEcran = 0.22f;
        // Sortie d'un écran.
        public const float SortieEcran = 0.13f;
        // Pas d'une cascade : chaque ancre entre juste après la précédente.
        public const float Cascade = 0.035f;
        // Durée propre d'une arrivée en cascade.
        public const float CascadeDuree = 0.22f;

        /// <summary>
        /// Cubic ease-in-out over [0, 1], symmetric about 0.5. For example, t = 0.25 gives 4 ×
        /// 0.015625 = 0.0625, t = 0.5 gives 0.5, and t = 0.75 gives 1 − 0.5³ × 0.5 = 0.9375.
        /// </summary>
        public static float ProgressionDouce(float t)
        {
            // Clamping makes inputs outside [0, 1] return exactly 0 or 1 instead of running past
            // the ends of the curve.
            t = Mathf.Clamp01(t);
            // Computed on both branches, but used only when t ≥ 0.5. At t = 1 it is 0, which gives
            // exactly 1.
            float reste = -2f * t + 2f;
            return t < 0.5f
                ? 4f * t * t * t
                : 1f - reste * reste * reste * 0.5f;
        }

        // Survol et relâchement.
        public const float Survol = 0.1f;
        // Enfoncement à l'appui.
        public const float Pression = 0.06f;
        public const Ease CourbePression = Ease.OutQuad;
        public const float Relachement = 0.16f;
        // Le relâchement rebondit par-dessus 1.
        public const Ease CourbeRelachement = Ease.OutBack;
        public const float RebondRelachement = 1.6f;

        public const float FlashDeRefus = 0.120f;
        public const float Selection = 0.16f;
        // Onglet et contenu d'onglet.
        public const float Onglet = 0.22f;
        public const float OngletContenuSortie = 0.13f;
        public const float OngletContenuEntree = 0.22f;
        public const float GlissementOngletContenu = 12f;
        // Modale : papier et voile.
        public const float Modale = 0.22f;
        public const float SortieModale = 0.13f;
        public const float RatioDeSortie = 0.6f;
        public const float FonduModale = 0.12f;
        public const float VoileModale = 0.16f;
        public const float SortieVoileModale = 0.13f;
        public const Ease CourbeVoile = Ease.OutQuad;
        public const float Celebration = 0.35f;
        public const float CelebrationVie = 1.1f;

        // Infobulle.
        public const float Infobulle = 0.12f;
        public const float InfobulleALAppui = 3.5f;
        public const float LectureHorsLigne = 0.25f;
        public const float SondeHorsLigne = 5f;
        public const float EclatDoodle = 0.4f;
        public const float PodiumMonte = 0.42f;
        public const float CascadePodium = 0.12f;
        public const float CompteurQuiMonte = 0.5f;

        // Voile des surfaces transitoires.
        public const float Overlay = 0.12f;
        public const float OverlaySortie = 0.09f;
        public const float Battement = 0.18f;
        public const float BattementJouerPeriode = 6f;
        // Bascule des onglets.
        public const float Bascule = 0.12f;
        /// <summary>
        /// Where these factors go through EchelleClaire or Echelle, they collapse to 1 outside
        /// Complet, so reduced motion keeps the fades but drops every scale change.
        /// </summary>
        public const float EchelleBattement = 1.08f;
        public const float EchelleBasculeSortie = 1.12f;
        public const float EchelleBasculeEntree = 0.88f;
        public const float EchelleEntree = 0.98f;
        public const float EchelleCascade = 0.96f;
        public const float EchellePression = 0.95f;
        public const float EchelleSelection = 1.06f;
        public const float EchelleModale = 0.96f;
        public const float EchelleCarteModale = 0.92f;
        public const float EchelleSortieModale = 0.96f;
        public const float Rebond = 1.15f;

        // Glissements en pixels.
        public const float GlissementEntree = 12f;
        /// <summary>
        /// Pixel offsets like these become 0 when they go through DeplacementClair outside Complet,
        /// so elements only fade in place.
        /// </summary>
        public const float GlissementCascade = 12f;
        public const float GlissementSortie = 4f;
        public const float ChevauchementDeSortie = 0.7f;
        public const float RetardDEntreeApresSortie = 0.058799f;

        public const Ease CourbeSortieFantome = Ease.OutQuad;
        public const Ease CourbeSortieDeContenu = Ease.OutQuad;
        // Toast des arrivées : part du haut.
        public const float GlissementPodium = 48f;
        public const float Toast = 0.22f;
        public const float SortieToast = 0.13f;
        public const float ToastVie = 3.5f;
        // Le temps minimal de lecture tient compte de la longueur du texte.
        public const float LectureBase = 1f;
        /// <summary>
        /// With LectureBase at 1 s, the 7 s cap in DureeDeLecture is reached at 90 characters: 1 +
        /// 90/15 = 7.
        /// </summary>
        public const float LectureParCaractere = 1f / 15f;
        public const float LecturePlafond = 7f;
        public const float GlissementToast = 16f;

        // Chargement.
        public const float ChargementTour = 1f;
        public const float ChargementDiscretDelai = 0.4f;
        public const float ChargementRetarde = 0.4f;
        // Bascule du mode.
        public const float GlissementDeBascule = 0.12f;
        public const Ease CourbeBascule = Ease.OutCubic;

        // Respiration des actions principales.
        public const float Respiration = 1.6f;
        // Respiration douce : le halo s'efface et revient au même rythme.
        public const Ease CourbeRespiration = Ease.InOutSine;

        // Lisère du focus.
        public const float FocusLisereEntree = 0.10f;
        public const float FocusLisereBalayage = 0.20f;
        public const float FocusLisereSortie = 0.05f;
        public const Ease CourbeFocusLisere = Ease.OutCubic;
        // Curseur de focus.
        public const float CurseurDeFocus = 0.10f;
        public const Ease CourbeCurseurDeFocus = Ease.OutSine;

        // Démarrage à froid.
        public const float FonduDeBoot = 0.4f;
        public const Ease CourbeDeBoot = Ease.InOutSine;

        public const float FonduDApparition = 0.12f;

        // Plafond d'éléments suivis par la cascade.
        public const int CascadePlafond = 8;

        // Particules de fête.
        public const int ParticulesParFete = 28;
        /// <summary>
        /// Particle speed and gravity are plain numbers and are not scaled by the regime here.
        /// </summary>
        public const float ParticulesVitesse = 720f;
        public const float ParticulesGravite = 1500f;

        // Courbes communes.
        public const Ease CourbeEntree = Ease.OutQuart;
        public const Ease CourbeSortie = Ease.InQuad;
        public const Ease CourbePop = Ease.OutBack;

        #region Cadrage, crans et pièces
        public const float CadrageDeScene = 0.36f;
        public const float RetourAuZero = 0.18f;
        public const float SurbrillanceDePiece = 0.45f;
        public const float CranRepetitionDelai = 0.35f;
        public const float CranRepetitionPas = 0.06f;
        public const int CransAvantAcceleration = 8;
        public const float CoalescenceDuGeste = 0.5f;
        public const float BulleDeValeur = 0.12f;
        public const float RepereDePiece = 0.2f;
        public const float ScintillementDecor = 2.6f;
        public const float AmplitudeScintillement = 0.45f;
        public const float ApercuEnJeuFondu = 0.18f;
        public const float ApercuEnJeuPreparationMax = 10f;
        #endregion

        #region Mouvement de l'atelier
        public const float AtelierPage = 0.18f;
        public const float AtelierSurface = 0.20f;
        public const float AtelierVerrouDEntree = 0.20f;
        // Sauvegarde après la dernière frappe.
        public const float AtelierSauvegardeApresFrappe = 1.2f;
        #endregion

        #region Mouvement de la Boutique
        public const float BoutiqueEntree = 0.22f;
        public const float BoutiqueCascade = 0.035f;
        /// <summary>
        /// Equals 8 × BoutiqueCascade, which is the largest delay CascadeBoutique can return,
        /// because it clamps the rank at CascadePlafond.
        /// </summary>
        public const float BoutiqueCascadeMax = 0.28f;
        public const float BoutiqueFocus = 0.16f;
        public const float BoutiqueRetourFocus = 0.08f;
        public const float BoutiqueGrille = 0.22f;
        public const float BoutiqueModale = 0.22f;
        public const float BoutiqueSortie = 0.13f;
        public const float BoutiqueObjet = 0.22f;
        public const float BoutiqueHalo = 0.18f;
        public const float BoutiqueCompteur = 0.5f;
        public const float BoutiqueEchelleFocus = 1.03f;
        public const float BoutiqueEchelleModale = 0.96f;
        public const float BoutiqueGlissement = 12f;
        public const float BoutiqueRayons = 12f;
        public const Ease BoutiqueCourbe = Ease.OutQuart;
        public const Ease BoutiqueCourbeSortie = Ease.InQuad;
        #endregion

        #region Aura, brillance et gerbe de la Boutique
        public const float BrillanceSurvol = 0.5f;
        public const float BrillancePeriodeCta = 5.5f;
        public const float BrillanceDureeCta = 0.7f;
        public const float PulseSelection = 1.6f;
        public const float MiniScenePlatine = 8f;
        public const float BrillancePeriodeLegendaire = 4.2f;
        public const float BrillanceDureeLegendaire = 0.9f;
        public const float BrillancePeriodeVedette = 7f;
        public const float BrillanceDureeVedette = 1.4f;
        public const float BoutiqueGerbe = 48f;
        #endregion

        #region Cartes, jauges et secousses
        public const float CarteEntreeDuree = 0.42f;
        public const float CarteEntreeDecalage = 0.08f;
        public const float CarteEntreeMontee = 40f;
        public const float CartePopDuree = 0.36f;
        public const float CartePopEchelle = 0.72f;
        public const float CartePopRetard = 0.18f;
        public const float CarteArriveeDuContenu = 0.22f;
        public const float CarteApercuRebond = 0.28f;
        public const float CarteApercuEchelle = 1.04f;
        public const float CarteCadreRetardDuReflet = 1.5f;
        public const float BulleEntree = 0.16f;
        public const float Secousse = 0.26f;
        /// <summary>
        /// Secouer uses this horizontal amplitude and SecousseVibrato, over Secousse seconds.
        /// Outside Complet, DeplacementClair brings it to 0 and no shake plays.
        /// </summary>
        public const float SecousseAmplitude = 8f;
        public const int SecousseVibrato = 6;
        public const float BasculeEtatTitre = 0.2f;
        public const float RefletDeJauge = 1.1f;
        public const float RefletDeJaugePause = 1.3f;
        public const float RefletDeJaugeFondu = 0.3f;
        public const float RefletDeJaugeAlpha = 0.6f;
        public const float RespirationDeJauge = 1.6f;
        public const float RespirationDeJaugeCreux = 0.55f;
        public const float EchelleSurvolDeCarte = 1.03f;
        public const float EchelleFocusDeCarte = 1.04f;
        public const float HauteurDuSautDAmi = 46f;
        #endregion

        #region Roue
        public const float RoueOuverture = 0.2f;
        public const float RoueCascade = 0.018f;
        public const float RoueEchelleDepart = 0.86f;
        public const float RoueSecteurRecul = 22f;
        public const float RoueFermeture = 0.12f;
        public const float RoueEchelleFermee = 0.92f;
        public const float RoueSurvol = 0.1f;
        public const float RoueSurvolSortie = 9f;
        public const float RoueSurvolEchelle = 1.05f;
        public const float RouePointeurRaideur = 26f;
        public const float RoueEnvoi = 0.26f;
        public const float RoueEnvoiEchelle = 1.12f;
        public const float RoueRefus = 0.24f;
        public const float RoueGraceDeSelection = 0.12f;
        public const float RoueAnneauPret = 0.3f;
        public const float RouePulsation = 1.1f;
        public const float RouePulsationEchelle = 1.06f;
        #endregion

        #region Bulles et autocollants
        public const float BulleApparition = 0.15f;
        public const float BulleEchelleDepart = 0.55f;
        public const float BulleMontee = 10f;
        public const float BulleRessortFrequence = 3.1f;
        public const float BulleRessortAmortissement = 0.5f;
        public const float BulleTenue = 2.5f;
        public const float BulleDisparition = 0.3f;
        public const float BulleSortieEchelle = 0.9f;
        public const float BulleSortieMontee = 12f;
        public const float BulleRemplacee = 0.12f;
        public const float BulleMuette = 0.12f;
        public const float BulleFlottePeriode = 1.6f;
        public const float BulleFlotteAmplitude = 2.5f;
        public const float AutocollantBalancePeriode = 2.2f;
        public const float AutocollantBalanceAmplitude = 2.5f;
        public const float AutocollantEchelleDepart = 1.35f;
        public const float AutocollantRotationDepart = -12f;
        public const float AutocollantEclair = 0.14f;
        public const float BulleRefletRetard = 0.1f;
        public const float BulleRefletDuree = 0.42f;
        public const float EclatsVie = 0.46f;
        public const float EclatsDistance = 34f;
        public const float OndeVie = 0.3f;
        public const float OndeEchelle = 1.38f;
        public const float BulleOcclusion = 0.1f;
        public const float BulleOcclusionAlpha = 0.22f;
        public const string MarqueJuiceF1 = "juice-f1-9";
        public const float SortieSurvol = 0.08f;
        #endregion

        #region Menus de ligne et appuis longs
        public const float MenuDeLigne = 0.14f;
        public const float AppuiLong = 0.45f;
        public const float MaintienPourConfirmer = 3f;
        public const float VidageDeJauge = 0.16f;
        #endregion

        #region Mouvement des mini-jeux et de la boîte
        public const float MomentEssaye = 0.4f;
        public const float MomentRatioPic = 0.6f;
        public const float MomentPasserPose = 0.15f;
        public const float MomentMaintienPasseTout = 0.5f;
        public const int MomentFileResumeDes = 3;
        public const float MomentCameraPoussee = 1.04f;
        public const float MomentCameraAller = 0.30f;
        public const float MomentCameraRetour = 0.50f;
        public const float MomentSeuil = 0.6f;
        public const float MomentPasDesCoches = 0.05f;
        public const float MomentBref = 0.12f;
        public const float MomentCreuxMax = 0.07f;
        public const float MomentHaloDepart = 1.4f;
        public const float MomentRayonsOpacite = 1f;
        public const float MomentMoyen = 0.22f;
        public const float MomentRayonsVitesse = 8f;
        public const float ResultatsDecalage = 0.12f;
        public const float ResultatsPose = 0.30f;
        public const float ResultatsCompte = 0.50f;
        public const float ResultatsDepartDesCompteurs = 0.35f;
        public const float ResultatsArriveeMax = 1.8f;
        public const float ResultatsNiveauEnPlus = 0.30f;
        public const float ResultatsPlafondDeCompte = 1.5f;
        public const float MomentCourt = 0.16f;
        public const float ResultatsImpulsionDeNiveau = 1.05f;
        public const float ResultatsChute = 28f;
        public const float ResultatsGemmeEstompee = 0.55f;
        public const float TiroirTourniquet = 300f;
        public const float ResultatsRelectureDuRecu = 0.50f;
        public const int ResultatsVerificationDeLIdle = 30;
        #endregion

        #region Mouvement de la planche de défis
        public const float PlanchePasFin = 1f / 30f;
        public const float PlanchePasLarge = 2f / 30f;
        public const float PlancheAvantLaRevelation = 1f / 120f;
        public const float PlancheTolerance = 0.002f;
        public const float PlanchePasRapide = 2f / 120f;
        public const float PlancheDebutRapide = 0.1f;
        public const float PlancheNiveauDe = 0.30f;
        public const float PlancheNiveauA = 0.60f;
        // Un compte ne dépasse jamais ce nombre de pas.
        public const int ResultatsPasDuCompte = 64;
        public const string MarqueR2E = "r2e-5";
        public const string MarqueR3C = "r3c-3";
        public const float PasInitialDuGeste = 1f / 60f;
        #endregion

        #region Onglets, pages et sections
        public const float OngletLiquide = 0.3f;
        public const float OngletLiquideLoin = 0.4f;
        public const float OngletNaissance = 0.26f;
        public const float OngletDisparition = 0.18f;
        public const float PageGlissee = 0.3f;
        public const float PageRetour = 0.22f;
        public const float PassageDeSection = 0.3f;
        public const float SortieDeLEcrin = 0.1f;
        public const float EntreeDeSection = 0.22f;
        public const float DebutDeLEntreeDeSection = 0.08000001f;
        public const float PassageDeSectionRetour = 0.21000001f;
        public const float SortieDeLaSectionRetour = 0.07f;
        public const float EntreeDeLEcrinRetour = 0.154f;
        public const float DebutDeLEntreeDeLEcrinRetour = 0.05600001f;
        public const float PassageDeSectionReduit = 0.16f;
        public const string MarqueRevueFable = "revue-fable-1";
        public const float PanneauLateral = 0.22f;
        public const float PanneauLateralGlissement = 72f;
        #endregion

        #region Passe de récompenses
        public const float PasseTrajetProche = 0.22f;
        public const float PasseTrajetLointain = 0.3f;
        public const float PasseTrajetLePlusLoin = 0.4f;
        public const float PasseFonduDuSaut = 0.16f;
        public const float PasseEclairReduit = 0.12f;
        public const float PassePopDeReclamation = 0.16f;
        public const float PasseEchelleDuPop = 1.04f;
        public const float PasseLevee = 0.1f;
        public const float PasseRetombee = 0.08f;
        public const float PasseMotReclame = 2f;
        public const float FonduRappel = 0.15f;
        #endregion

        /// <summary>
        /// These static readonly fields are read once from UI2Mouvement.Recompense when the class
        /// is initialised. Readonly stops the fields from being reassigned, but not the array
        /// elements from being written.
        /// </summary>
        public static readonly float[] MomentTenue = UI2Mouvement.Recompense.Tenue;
        public static readonly int[] MomentParticules = UI2Mouvement.Recompense.ParticulesPc;
        public static readonly int[] MomentParticulesTelephone = UI2Mouvement.Recompense.ParticulesTelephone;
        public static readonly float[] MomentEclair = UI2Mouvement.Recompense.Eclair;
        public static readonly float[] MomentVibration = UI2Mouvement.Recompense.Vibration;
        public static readonly float[] RecompenseAnticipation = UI2Mouvement.Recompense.Anticipation;
        /// <summary>
        /// Readonly applies to the field only, so the three values in this array can still be
        /// written by any caller.
        /// </summary>
        public static readonly float[] VictoireColonne = { 0.98f, 0.76f, 0.56f };
        /// <summary>
        /// Timing plan for a section transition: total length, exit length, entry length and entry
        /// start offset, plus flags for the creature slide and fade-only mode. Fields a case does
        /// not set stay at 0 or false.
        /// </summary>
        public struct PlanDuPassage
        {
            public float duree;
            public float sortie;
            public float entree;
            public float debutDeLEntree;
            public bool laCreatureGlisse;
            public bool fonduSeul;
        }

        /// <summary>Le plan d'un passage de section selon le régime de mouvement.</summary>
        public static UI2Motion.PlanDuPassage PassageAuRegime(
            UI2Motion.Regime regime,
            bool retour)
        {
            // Takes its regime from the caller and never reads RegimeClair itself. In each timed
            // plan the entry ends exactly at duree: going forward, 0.08 + 0.22 = 0.30, and going
            // back, 0.056 + 0.154 = 0.21. Every return value is 0.7 times the forward one.
            switch (regime)
            {
                case UI2Motion.Regime.Complet:
                    if (!retour)
                    {
                        return new UI2Motion.PlanDuPassage
                        {
                            duree = PassageDeSection,
                            sortie = SortieDeLEcrin,
                            entree = EntreeDeSection,
                            debutDeLEntree = DebutDeLEntreeDeSection,
                            laCreatureGlisse = true,
                        };
                    }
                    return new UI2Motion.PlanDuPassage
                    {
                        duree = PassageDeSectionRetour,
                        sortie = SortieDeLaSectionRetour,
                        entree = EntreeDeLEcrinRetour,
                        debutDeLEntree = DebutDeLEntreeDeLEcrinRetour,
                        laCreatureGlisse = true,
                    };
                // Exit and entry both last 0.16 s and both start at 0, so they overlap completely
                // as a crossfade, and the creature does not slide.
                case UI2Motion.Regime.Reduit:
                    return new UI2Motion.PlanDuPassage
                    {
                        duree = PassageDeSectionReduit,
                        sortie = PassageDeSectionReduit,
                        entree = PassageDeSectionReduit,
                        fonduSeul = true,
                    };
                // Catches Desactive and any value cast outside the enum. Every timing is 0 and
                // only fonduSeul is set, so the caller is expected to switch instantly.
                default:
                    return new UI2Motion.PlanDuPassage { fonduSeul = true };
            }
        }

        #region Ouverture de pack et révélations
        public const float RecompenseRevelation = 0.35f;
        public const float EchelleRevelation = 1.15f;
        public const float EchelleDepartRevelation = 0.5f;
        public const float EchelleDepartScene = 0.85f;
        public const float EtendueCouronne = 0.4f;
        public const Ease CourbeRevelation = Ease.OutBack;
        public const float EclairRecompense = 0.12f;
        public const float EclairAlphaLegendaire = 0.85f;
        public const float EclairAlphaVoile = 0.35f;
        public const float PartieTrouveeFlash = 0.12f;
        public const float PartieTrouveeAlpha = 0.35f;
        public const float EchelleAnticipation = 0.6f;
        public const float TeinteHaloRarete = 0.55f;
        public const float TeinteHaloCommun = 0.25f;
        public const float EchelleRespirationHalo = 1.04f;
        public const float FlashReduit = 0.12f;
        public const float PasCouronne = 0.09f;
        public const float VieCouronne = 0.9f;
        public const int EtincellesCouronne = 14;
        #endregion

        #region Mouvement de progression
        // Volant de monnaie : les pièces partent en vague.
        public const float VolDeMonnaie = 0.55f;
        public const float PasDeVol = 0.05f;
        public const Ease CourbeVolDeMonnaie = Ease.InQuad;
        public const int PiecesDeVolMin = 6;
        public const int PiecesDeVolMax = 10;
        public const float FlecheDuVol = 0.35f;
        public const float DispersionDuVol = 46f;
        public const int TicsDeVolMax = 5;
        public const float RetenueDuGainDiffere = 20f;
        public const float TenueDuGain = 0.90f;
        public const float MonteeDuGain = 34f;
        public const float DecalageDuGain = 28f;
        public const float TailleDuGain = 42f;
        public const float ContourDuGain = 0.28f;
        // Solde : le chiffre monte.
        public const float CompteurDeSolde = 0.5f;
        public const float PulsationSolde = 0.12f;
        public const float EchellePulsationSolde = 1.12f;
        // Entrées-sorties d'éléments.
        public const float ElementAjoute = 0.22f;
        public const float ElementRetire = 0.13f;
        public const float EchelleElementAjoute = 0.9f;
        // Petit pop doux 1 -> 1.04 -> 1, sans glissement.
        public const float PopDeReclamation = 0.16f;
        public const float EchellePopDeReclamation = 1.04f;
        public const float PopPastille = 0.22f;
        public const float EchellePopPastille = 1.15f;
        public const float RespirationInviteAlphaBas = 0.55f;
        public const float RespirationInviteAlphaHaut = 1f;
        public const float PointsDAttente = 0.40f;
        #endregion

        #region Aperçus
        public const float ApercuRejeuPonctuel = 2.8f;
        public const float ApercuRejeuEmote = 3.4f;
        public const float ApercuRejeuMarge = 0.15f;
        public const float ApercuDashDuree = 0.2f;
        public const float ApercuDashRepos = 0.8f;
        public const float ApercuApparitionVide = 0.5f;
        public const float ApercuApparitionImpact = 0.4333f;
        public const float ApercuApparitionFinDuVerbe = 0.5f;
        public const float ApercuApparitionTenue = 0.9f;
        public const float ApercuApparitionChute = 0.25f;
        public const float ApercuVictoireDebut = 0.25f;
        public const float ApercuVictoireDureeDeLaPose = 2.28f;
        public const float ApercuVictoireTenue = 0.50f;
        public const float ApercuDashSillageRalentiMin = 0.1f;
        public const float ApercuFrisbeeTour = 1.9f;
        public const float ApercuDisqueLance = 0.2f;
        public const float ApercuDisqueLache = 0.03f;
        public const float ApercuDisqueAller = 0.4f;
        public const float ApercuDisqueRetour = 0.5f;
        public const float ApercuDisquePilotage = 1.2f;
        public const float ApercuDisqueReapparition = 0.45f;
        public const float ApercuDisqueToursParSeconde = 3f;
        public const float ApercuDisqueSceneLancer = 2.1f;
        public const float ApercuDisqueSceneKo = 2.3f;
        public const float ApercuDisqueSceneExplosion = 2.2f;
        public const float ApercuDisqueSceneTeleport = 3f;
        public const float ApercuDisqueSceneLeurre = 2.3f;
        public const float ApercuDisqueSceneTelekinesie = 2.8f;
        public const float ApercuDisqueSceneBouclier = 2.5f;
        public const float ApercuPoseTrainee = 0.19f;
        public const float ApercuPoseFrisbee = 0.47000003f;
        public const float ApercuPoseApparition = 0.30f;
        public const float ApercuPoseVictoire = 0.80f;
        public const float ApercuPoseAura = 1.30f;
        public const float ApercuRebond = 0.26f;
        public const float ApercuRebondEchelle = 1.05f;
        #endregion

        #region Équipe, achats et réclamations
        public const float EquipePop = 0.32f;
        public const float EquipePopEchelle = 1.12f;
        public const float GroupeFondu = 0.18f;
        public const float AchatCelebrationDuree = 0.55f;
        public const float AchatCelebrationEchelle = 1.1f;
        public const float ReclamationDuree = 0.46f;
        public const float ReclamationEchelle = 1.14f;
        public const float NouveauFondu = 0.35f;
        #endregion

        #region Commandes tactiles
        public const float TactileAppui = 0.06f;
        public const float TactileRelache = 0.14f;
        public const float TactileAppuiEchelle = 0.94f;
        public const float TactilePret = 0.28f;
        public const float TactileChargePleinePeriode = 0.9f;
        public const float TactileChargePleineAmplitude = 0.55f;
        public const float TactileEtincelles = 0.45f;
        public const float TactileEtincelleEchelle = 0.6f;
        public const float TactileBascule = 0.12f;
        public const float TactileStick = 0.1f;
        public const float TactileChevronRaideur = 30f;
        public const float TactileDashReference = 0.55f;
        public const float TactileDashArcMax = 0.95f;
        public const float TactileMeleeReference = 0.5f;
        public const float TactileRechargeFigee = 2f;
        public const float TactileChargeDebut = 0.1f;
        public const float TactileChargeDuree = 0.9f;
        public const float TactileChargeConfirmation = 0.35f;
        #endregion

        #region Écran de victoire
        public const float VictoireTitre = 0.05f;
        public const float VictoireTitrePop = 0.42f;
        public const float VictoireTitreEchelle = 1.35f;
        public const float VictoireCouronne = 0.22f;
        public const float VictoireCouronneChute = 40f;
        public const float VictoireLauriers = 0.18f;
        public const float VictoireChip = 0.36f;
        public const float VictoireEquipeColonne = 0.42f;
        public const float VictoireEquipePas = 0.09f;
        public const float VictoireBlocs = 0.42f;
        public const float VictoireEtendard = 0f;
        public const float VictoireEtendardDuree = 0.4f;
        public const float VictoireSocle = 0.06f;
        public const float VictoireCreature = 0.2f;
        public const float VictoireCreatureDuree = 0.34f;
        public const float VictoireCreatureEchelle = 0.35f;
        public const float VictoireIcone = 0.32f;
        public const float VictoirePlaque = 0.4f;
        public const float VictoirePlaqueDuree = 0.26f;
        public const float VictoireFete = 0.3f;
        public const float VictoireLumiereDuree = 0.4f;
        public const float VictoireLumiereEchelle = 0.6f;
        public const float VictoireAvanceDuVainqueur = 0.45f;
        public const float VictoireOndeDuree = 0.35f;
        public const float VictoireEclairDuree = 0.12f;
        public const float VictoireEchoDesAutres = 0.85f;
        public const float VictoireTableau = 2.2f;
        public const float VictoireTableauDuree = 0.3f;
        public const float VictoireRangees = 2.28f;
        public const float VictoireActions = 2.5f;
        public const float VictoireActionsDuree = 0.24f;
        public const float VictoireFin = 2.8f;
        #endregion

        #region Vitrine et listes
        public const float VitrineOuverture = 0.3f;
        public const float VitrineRetour = 0.18f;
        public const float VitrineFonduReduit = 0.16f;
        public const float VitrineCascadeEmplacement = 0.022f;
        public const float VitrineDepartDeLaBande = 0.3f;
        public const float VitrineChangementSortie = 0.1f;
        public const float VitrineChangementEntree = 0.22f;
        public const float AimantationDeListe = 0.22f;
        public const float InertieDeListe = 5.5f;
        public const float InertieArret = 220f;
        public const float DioramaTeinte = 0.35f;
        public const float ToutVoirOuverture = 0.22f;
        public const float ToutVoirFermeture = 0.13f;
        public const Ease CourbeVitrine = Ease.InOutCubic;
        public const Ease CourbeAimantation = Ease.OutQuart;
        #endregion

        #region Préférence de mouvement réduit
        /// <summary>
        /// The getter prefers GameOptions.uiReducedMotion and falls back to the flag loaded once
        /// from PlayerPrefs. The setter writes to the cache, to GameOptions if present, and to
        /// PlayerPrefs, then saves. Saving flushes to disk, so the setter should not be called
        /// every frame.
        /// </summary>
        public static bool DeplacementsReduits
        {
            get
            {
                GameOptions options = OptionsDuJeu();
                if (options != null)
                    return options.uiReducedMotion;
                LirePreferenceBoutique();
                return deplacementsReduits;
            }
            set
            {
                // Forces the one-time load before writing, so that a later lazy load cannot run
                // and replace the value being assigned. It also caches the environment regime.
                LirePreferenceBoutique();
                deplacementsReduits = value;
                GameOptions options = OptionsDuJeu();
                if (options != null)
                    options.uiReducedMotion = value;
                PlayerPrefs.SetInt(ClePreferenceBoutique, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Returns null both when no SettingsManager instance exists and when reaching it throws.
        /// Either way, callers fall back to the PlayerPrefs-backed flag.
        /// </summary>
        private static GameOptions OptionsDuJeu()
        {
            try
            {
                return Singleton<SettingsManager>.InstanceExists
                    ? Singleton<SettingsManager>.Instance.GameOptions
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// One-shot loader for the PlayerPrefs flag and the environment regime. A value that does
        /// not parse leaves environnementBoutique null permanently, so RegimeClair goes on to the
        /// metrics and the preference.
        /// </summary>
        private static void LirePreferenceBoutique()
        {
            if (preferenceBoutiqueLue)
                return;
            preferenceBoutiqueLue = true;
            deplacementsReduits = PlayerPrefs.GetInt(ClePreferenceBoutique, 0) != 0;
            Regime regime;
            if (TryLireRegime(UI2Dev.ReadGuardedEnvironmentVariable(RegimeEnvironmentVariable), out regime))
                environnementBoutique = regime;
        }
        #endregion

        #region Boutique
        /// <summary>
        /// Alias of RegimeClair, so shop screens follow the same regime as the other helpers based
        /// on RegimeClair.
        /// </summary>
        public static Regime RegimeBoutique
        {
            get { return RegimeClair; }
        }

        public static float DureeBoutique(float nominale)
        {
            return DureeClaire(nominale);
        }

        public static float EchelleBoutique(float echelle)
        {
            return EchelleClaire(echelle);
        }

        /// <summary>
        /// Delay for the shop card at position rang, only in Complet. The rank is clamped to [0,
        /// 8]: rank 3 gives 0.105 s, a negative rank gives 0, and rank 20 gives 0.28 s.
        /// RetardDeCascade instead returns 0 from rank 8 on.
        /// </summary>
        public static float CascadeBoutique(int rang)
        {
            if (RegimeClair != Regime.Complet)
                return 0f;
            return Mathf.Min(Mathf.Max(0, rang), CascadePlafond) * BoutiqueCascade;
        }

        /// <summary>
        /// A null screen fails both type tests and returns false.
        /// </summary>
        public static bool EstUneSurfaceMarchande(UI2MenuBase ecran)
        {
            return ecran is UI2BoutiqueScreen || ecran is UI2Recharge;
        }

        /// <summary>
        /// Same quartic ease-out as Progression.
        /// </summary>
        public static float ProgressionBoutique(float t)
        {
            return Progression(t);
        }
        #endregion

        #region Tweens communs
        /// <summary>
        /// Returns null, without touching the target, when there is no target, when animation is
        /// off, or when the amplitude is zero, which is the case whenever the regime is not
        /// Complet. Otherwise it plays a horizontal punch on anchoredPosition that ignores
        /// timeScale and is killed with the owner.
        /// </summary>
        public static Tween Secouer(RectTransform cible, GameObject proprietaire)
        {
            float duree = DureeClaire(Secousse);
            float amplitude = DeplacementClair(SecousseAmplitude);
            if (cible == null || PoserSansAnimer(duree) || amplitude <= 0f)
                return null;

            // DOKill(true) first completes any tween still running on this RectTransform, so a
            // repeated shake starts from a settled position instead of from a mid-punch offset.
            cible.DOKill(true);
            Tween tween = cible.DOPunchAnchorPos(new Vector2(amplitude, 0f), duree, SecousseVibrato, 0f, false)
                .SetEase(Ease.InQuad)
                .SetUpdate(true);
            if (proprietaire != null)
                tween.SetLink(proprietaire, LinkBehaviour.KillOnDestroy);
            return tween;
        }

        /// <summary>
        /// Drops the logo from decalageY back to Y = 0, keeping its X, and fades the incoming group
        /// from 0 to 1 at the same time. Returning null leaves both objects as they were, so
        /// callers must set the final state themselves.
        /// </summary>
        public static DG.Tweening.Sequence BasculerLeTitre(
            RectTransform logo,
            float decalageY,
            CanvasGroup entrant,
            GameObject proprietaire)
        {
            float duree = DureeClaire(BasculeEtatTitre);
            if (PoserSansAnimer(duree) || (logo == null && entrant == null))
                return null;

            DG.Tweening.Sequence sequence = Sequence(proprietaire);
            float decalage = DeplacementClair(decalageY);
            // Outside Complet the offset is 0, so the logo is not moved at all and only the fade
            // plays.
            if (logo != null && Mathf.Abs(decalage) > 0f)
            {
                logo.anchoredPosition = new Vector2(logo.anchoredPosition.x, decalage);
                sequence.Append(logo.DOAnchorPosY(0f, duree).SetEase(Ease.OutQuart));
            }
            if (entrant != null)
            {
                entrant.alpha = 0f;
                // Join adds the fade alongside the logo tween. When there is no logo tween, the
                // sequence is still empty and the fade starts at time 0 anyway.
                sequence.Join(entrant.DOFade(1f, duree).SetEase(Ease.OutQuart));
            }
            return sequence;
        }

        /// <summary>
        /// Unlock pop that scales the target up from EchelleBasculeEntree (0.88) to 1. When the
        /// scale would be 1, which is every regime but Complet, or when animation is off, the
        /// target snaps to scale 1 and the method returns null.
        /// </summary>
        public static Tween Deverrouiller(RectTransform cible, GameObject proprietaire)
        {
            float duree = DureeClaire(Bascule);
            float echelle = EchelleClaire(EchelleBasculeEntree);
            if (cible == null || PoserSansAnimer(duree) || Mathf.Approximately(echelle, 1f))
            {
                if (cible != null)
                    cible.localScale = Vector3.one;
                return null;
            }

            cible.DOKill(true);
            cible.localScale = Vector3.one * echelle;
            Tween tween = cible.DOScale(1f, duree).SetEase(Ease.OutQuart).SetUpdate(true);
            if (proprietaire != null)
                tween.SetLink(proprietaire, LinkBehaviour.KillOnDestroy);
            return tween;
        }

        /// <summary>Réponse d'un ressort amorti, de 0 vers 1.</summary>
        public static float Ressort(float t, float frequence, float amortissement)
        {
            // Step response of an underdamped spring. For example, with frequency 3.1 and damping
            // 0.5: ω ≈ 19.48, ωd ≈ 16.87, and at t = 0.1 the envelope is about 0.378, giving a
            // result of about 0.83. Any time at or before zero returns 0.
            if (t <= 0f)
                return 0f;
            float pulsation = 2f * Mathf.PI * Mathf.Max(0.01f, frequence);
            // Clamping damping to [0.05, 0.99] keeps 1 − ζ² positive, so pulsationAmortie never
            // reaches zero and the division below stays finite. The frequency floor of 0.01 keeps
            // ω above zero.
            float amorti = Mathf.Clamp(amortissement, 0.05f, 0.99f);
            float pulsationAmortie = pulsation * Mathf.Sqrt(1f - amorti * amorti);
            // Exponential decay, e^(−ζωt), which shrinks the oscillation so the result settles at
            // 1.
            float enveloppe = Mathf.Exp(-amorti * pulsation * t);
            return 1f - enveloppe * (Mathf.Cos(pulsationAmortie * t)
                + amorti * pulsation / pulsationAmortie * Mathf.Sin(pulsationAmortie * t));
        }

        /// <summary>
        /// Publishes the motion flag and the clock at most once per frame, and only in play mode,
        /// so it can be called from many places each frame. Outside Complet it writes 0 and 0,
        /// which freezes time-driven shader effects.
        /// </summary>
        public static void PublierAuxShaders()
        {
            if (!Application.isPlaying)
                return;
            int frame = Time.frameCount;
            if (frame == derniereFramePubliee)
                return;
            derniereFramePubliee = frame;
            bool complet = RegimeClair == Regime.Complet;
            Shader.SetGlobalFloat(IdMouvement, complet ? 1f : 0f);
            Shader.SetGlobalFloat(IdHorloge, complet ? Time.unscaledTime : 0f);
        }

        /// <summary>
        /// Writes both globals with no regime check and no frame guard. A value written here lasts
        /// until the next PublierAuxShaders on a later frame, because that method skips any frame
        /// it has already published.
        /// </summary>
        public static void PoserLesGlobalesDuJuice(float mouvement, float horloge)
        {
            Shader.SetGlobalFloat(IdMouvement, mouvement);
            Shader.SetGlobalFloat(IdHorloge, horloge);
        }

        /// <summary>
        /// Quadratic ease-in. For example, t = 0.5 gives 0.25, so exits start slowly and speed up.
        /// </summary>
        public static float ProgressionDeSortie(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t;
        }

        /// <summary>
        /// Writes the final count and fill first, then returns null if there is nothing to animate.
        /// Otherwise it resets the fill to de and drives a single 0-to-1 progress that interpolates
        /// both the fill and the count. For example, counting from 10 to 25 at v = 0.5 gives 17.5,
        /// which RoundToInt makes 18.
        /// </summary>
        public static Tween RemplirLaJauge(
            Image remplissage,
            float de,
            float vers,
            float duree,
            int deCompte,
            int versCompte,
            Action<int> ecrire,
            GameObject proprietaire)
        {
            float dureeClaire = DureeClaire(duree);
            // Skips animation when it is disabled or when neither the fill nor the count changes.
            bool poser = PoserSansAnimer(dureeClaire)
                || (Mathf.Approximately(de, vers) && deCompte == versCompte);
            if (ecrire != null)
                ecrire(versCompte);
            if (remplissage != null)
            {
                // DOKill(false) stops tweens targeting the image without jumping them to their
                // end, before the fill is overwritten.
                remplissage.DOKill(false);
                remplissage.fillAmount = vers;
            }
            if (poser)
                return null;

            float progression = 0f;
            if (remplissage != null)
                remplissage.fillAmount = de;
            // The tween runs a local progress variable instead of targeting the image, so the fill
            // and the count stay in lockstep under one ease.
            Tween tween = DOTween.To(
                    () => progression,
                    v =>
                    {
                        progression = v;
                        if (remplissage != null)
                            remplissage.fillAmount = Mathf.Lerp(de, vers, v);
                        if (ecrire != null)
                            ecrire(Mathf.RoundToInt(Mathf.Lerp(deCompte, versCompte, v)));
                    },
                    1f,
                    dureeClaire)
                .SetEase(Ease.OutQuart)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    // Rewrites the exact end values, because the eased interpolation can leave
                    // floating-point residue.
                    if (remplissage != null)
                        remplissage.fillAmount = vers;
                    if (ecrire != null)
                        ecrire(versCompte);
                });
            if (proprietaire != null)
                tween.SetLink(proprietaire, LinkBehaviour.KillOnDestroy);
            return tween;
        }

        /// <summary>
        /// Count-only use of RemplirLaJauge over CompteurDeSolde. Since the fill bounds 0 and 1
        /// always differ, even equal counts still run a tween whenever animation is allowed.
        /// </summary>
        public static Tween Compter(int de, int vers, Action<int> ecrire, GameObject proprietaire)
        {
            return RemplirLaJauge(null, 0f, 1f, CompteurDeSolde, de, vers, ecrire, proprietaire);
        }

        /// <summary>
        /// Scale pop from 0.96 up to 1, with OutBack overshoot of 1.15, over 0.22 s. Outside
        /// Complet it snaps to scale 1 and returns null.
        /// </summary>
        public static Tween Popper(RectTransform cible, GameObject proprietaire)
        {
            float duree = DureeClaire(0.22f);
            float echelle = EchelleClaire(0.96f);
            if (cible == null || PoserSansAnimer(duree) || Mathf.Approximately(echelle, 1f))
            {
                if (cible != null)
                    cible.localScale = Vector3.one;
                return null;
            }

            cible.DOKill(true);
            cible.localScale = Vector3.one * echelle;
            Tween tween = cible.DOScale(1f, duree).SetEase(Ease.OutBack, 1.15f).SetUpdate(true);
            if (proprietaire != null)
                tween.SetLink(proprietaire, LinkBehaviour.KillOnDestroy);
            return tween;
        }

        /// <summary>
        /// Meant to be called every frame: each call moves alpha toward the target by
        /// unscaledDeltaTime / duration. At 60 fps with 0.15 s, each step is about 0.111, so it
        /// takes about 9 frames. groupe is used without a null check and must be set.
        /// </summary>
        public static void AvancerRappel(CanvasGroup groupe, bool visible)
        {
            float cible = visible ? 1f : 0f;
            if (Mathf.Approximately(groupe.alpha, cible))
                return;
            float duree = Duree(FonduRappel);
            // Snaps directly when animation is off or the regime is Desactive, since Duree then
            // returns 0. This also avoids dividing by zero.
            groupe.alpha = PoserSansAnimer(duree)
                ? cible
                : Mathf.MoveTowards(groupe.alpha, cible, Time.unscaledDeltaTime / duree);
        }

        /// <summary>
        /// Kills without completing and always returns null, so callers can clear their field in
        /// one statement: t = TuerLeTween(t).
        /// </summary>
        public static Tween TuerLeTween(Tween tween)
        {
            if (tween != null && tween.IsActive())
                tween.Kill(false);
            return null;
        }
        #endregion

        #region Régime de mouvement
        /// <summary>
        /// Reads the environment variable on every call. After that, Desactive from the metrics
        /// wins, the reduced-motion preference forces Reduit, and otherwise the metric regime
        /// applies. For example, metrics at Reduit with the preference off give Reduit here but
        /// Complet from RegimeClair.
        /// </summary>
        public static Regime RegimeCourant
        {
            get
            {
                if (regimeOverride.HasValue)
                    return regimeOverride.Value;
                Regime environnement;
                if (TryLireRegime(UI2Dev.ReadGuardedEnvironmentVariable(RegimeEnvironmentVariable), out environnement))
                    return environnement;
                Regime mesure = RegimeDesMesures(UI2Metrics.Current);
                if (mesure == Regime.Desactive || !DeplacementsReduits)
                    return mesure;
                return Regime.Reduit;
            }
        }

        /// <summary>
        /// Maps the metric value by its integer. A null metrics object and any unknown value both
        /// give Reduit.
        /// </summary>
        public static Regime RegimeDesMesures(UI2Metrics mesures)
        {
            if (mesures == null)
                return Regime.Reduit;
            switch ((int)mesures.regimeDeMouvement)
            {
                case 0:
                    return Regime.Complet;
                case 1:
                    return Regime.Reduit;
                case 2:
                    return Regime.Desactive;
                default:
                    return Regime.Reduit;
            }
        }

        /// <summary>
        /// Trims and lowercases with invariant rules, then accepts French and English spellings,
        /// with or without accents: " RÉDUIT " matches "réduit". On failure, regime is still set to
        /// Complet, so callers must check the return value.
        /// </summary>
        public static bool TryLireRegime(string valeur, out Regime regime)
        {
            regime = Regime.Complet;
            if (string.IsNullOrEmpty(valeur))
                return false;
            switch (valeur.Trim().ToLowerInvariant())
            {
                case "complet":
                case "full":
                    regime = Regime.Complet;
                    return true;
                case "reduit":
                case "réduit":
                case "reduced":
                    regime = Regime.Reduit;
                    return true;
                case "aucun":
                case "desactive":
                case "désactivé":
                case "none":
                    regime = Regime.Desactive;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Passing null removes the override, and the next regime read falls back to the
        /// environment, the metrics and the preference.
        /// </summary>
        public static void OverrideRegimePourLesBancs(Regime? regime)
        {
            regimeOverride = regime;
        }

        /// <summary>
        /// Gives the same results as DureeClaire: values at or below 0 return 0, Desactive returns
        /// 0, and anything else keeps the nominal value.
        /// </summary>
        public static float Duree(float nominale)
        {
            if (nominale <= 0f)
                return 0f;
            return RegimeClair == Regime.Desactive ? 0f : nominale;
        }

        /// <summary>
        /// Uses RegimeCourant, unlike EchelleClaire, so the two can disagree when the metrics say
        /// Reduit but the preference is off.
        /// </summary>
        public static float Echelle(float nominale)
        {
            if (RegimeCourant != Regime.Complet)
                return 1f;
            return nominale;
        }

        /// <summary>
        /// Based on RegimeCourant. The permissions below are based on RegimeClair, so they can
        /// differ under the same settings.
        /// </summary>
        public static bool DeplacementAutorise
        {
            get { return RegimeCourant == Regime.Complet; }
        }

        public static bool GlissementDeModaleAutorise
        {
            get { return RegimeClair == Regime.Complet; }
        }

        public static bool EnfoncementDAppuiAutorise
        {
            get { return RegimeClair == Regime.Complet; }
        }

        /// <summary>
        /// Also allowed in Reduit. Only Desactive turns off the sliding toggle.
        /// </summary>
        public static bool BasculeQuiGlisseAutorisee
        {
            get { return RegimeClair != Regime.Desactive; }
        }

        /// <summary>
        /// Reading time is 1 s plus 1/15 s per character, kept between plancher and 7 s. For
        /// example, 30 characters with a floor of 2 gives 3 s, and 0 characters gives 2 s. If
        /// plancher is above 7, the ceiling rises to match and the result is plancher.
        /// </summary>
        public static float DureeDeLecture(int caracteres, float plancher)
        {
            return Mathf.Clamp(
                LectureBase + Mathf.Max(0, caracteres) * LectureParCaractere,
                plancher,
                Mathf.Max(plancher, LecturePlafond));
        }

        /// <summary>
        /// Quartic ease-out. For example, t = 0.5 gives 1 − 0.5⁴ = 0.9375, so most of the motion
        /// happens early.
        /// </summary>
        public static float Progression(float t)
        {
            t = 1f - Mathf.Clamp01(t);
            return 1f - t * t * t * t;
        }

        /// <summary>
        /// Resolution order: override, then the cached environment regime, then Desactive from the
        /// metrics, then the preference. Only Desactive is taken from the metrics, so metrics at
        /// Reduit with the preference off still give Complet. The first call also triggers the
        /// one-time preference load.
        /// </summary>
        public static Regime RegimeClair
        {
            get
            {
                LirePreferenceBoutique();
                if (regimeOverride.HasValue)
                    return regimeOverride.Value;
                if (environnementBoutique.HasValue)
                    return environnementBoutique.Value;
                if (RegimeDesMesures(UI2Metrics.Current) == Regime.Desactive)
                    return Regime.Desactive;
                if (!DeplacementsReduits)
                    return Regime.Complet;
                return Regime.Reduit;
            }
        }

        /// <summary>
        /// Negative nominal values are clamped to 0. Desactive always gives 0, which
        /// PoserSansAnimer treats as a signal to snap.
        /// </summary>
        public static float DureeClaire(float nominale)
        {
            if (RegimeClair != Regime.Desactive)
                return Mathf.Max(0f, nominale);
            return 0f;
        }

        public static float EchelleClaire(float nominale)
        {
            if (RegimeClair != Regime.Complet)
                return 1f;
            return nominale;
        }

        /// <summary>
        /// Pixel offsets only survive in Complet. Reduced and disabled motion both give 0, so
        /// elements fade in place.
        /// </summary>
        public static float DeplacementClair(float nominal)
        {
            if (RegimeClair != Regime.Complet)
                return 0f;
            return nominal;
        }

        /// <summary>
        /// Delays 0 to 0.245 s for ranks 0 to 7, in steps of 0.035 s. Rank 8 and above, negative
        /// ranks, and any regime other than Complet all get 0 rather than a capped delay.
        /// </summary>
        public static float RetardDeCascade(int rang)
        {
            if (rang < 0 || rang >= CascadePlafond || RegimeClair != Regime.Complet)
                return 0f;
            return rang * Cascade;
        }

        /// <summary>
        /// Every helper here takes the snap-to-end path when UI2Mouvement.Anime is false or when
        /// the effective duration is zero or less.
        /// </summary>
        public static bool PoserSansAnimer(float duree)
        {
            return !UI2Mouvement.Anime || duree <= 0f;
        }

        /// <summary>
        /// Scales an entry duration by the metrics exit ratio, clamped to [0.3, 0.95]. For example,
        /// a 0.22 s entry with ratio 0.6 gives 0.132 s. UI2Metrics.Current is used without a null
        /// check and must exist.
        /// </summary>
        public static float DureeDeSortie(float dureeDEntree)
        {
            float ratio = Mathf.Clamp(UI2Metrics.Current.sortieRatio, 0.3f, 0.95f);
            return dureeDEntree * ratio;
        }
        #endregion

        #region Séquences
        /// <summary>
        /// Delegates setup of the sequence and its owner to UI2Mouvement.Preparer.
        /// </summary>
        public static DG.Tweening.Sequence Preparer(DG.Tweening.Sequence sequence, GameObject proprietaire)
        {
            return UI2Mouvement.Preparer(sequence, proprietaire);
        }

        /// <summary>
        /// Every new sequence in this class goes through Preparer with its owner, as
        /// BasculerLeTitre does.
        /// </summary>
        public static DG.Tweening.Sequence Sequence(GameObject proprietaire)
        {
            return Preparer(DOTween.Sequence(), proprietaire);
        }

        /// <summary>
        /// Same pattern as TuerLeTween: it kills without completing and returns null so the caller
        /// can clear its reference.
        /// </summary>
        public static DG.Tweening.Sequence Tuer(DG.Tweening.Sequence sequence)
        {
            if (sequence != null && sequence.IsActive())
                sequence.Kill(false);
            return null;
        }

        /// <summary>
        /// Jumps an active sequence to its end and fires its callbacks, since Complete(true) runs
        /// them. It returns false when there was nothing active to finish.
        /// </summary>
        public static bool Terminer(DG.Tweening.Sequence sequence)
        {
            if (sequence == null || !sequence.IsActive())
                return false;
            sequence.Complete(true);
            return true;
        }
        #endregion
    }
}
