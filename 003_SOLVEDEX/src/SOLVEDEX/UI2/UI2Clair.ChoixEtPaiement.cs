/*
 * Holds fixed layout, opacity and timing values for several screens, grouped into nested static
 * classes under UI2Clair, with no logic, state or call order. Most entries are float const sizes
 * and offsets, so any code that uses them compiles the literal value in and must be rebuilt to see
 * a change. The Vector2 and Color entries are static readonly because those struct types can't be
 * const; each is built once, before its class is first used.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Toutes les coordonnées sont lues au plan 1280×720 du canevas U2.
    public static partial class UI2Clair
    {
        /// <summary>
        /// Sizes for the choice screen's title, card row, zoom view and confirmation view. Each
        /// Mobile entry has a desktop counterpart with the same root and a larger value: title 208
        /// against 200, bar 352 against 280, cards 456 against 336, footer 112 against 40.
        /// </summary>
        public static class ChoixU2
        {
            public const float TitreHaut = 200f;
            public const float TitreHauteur = 80f;
            public const float SousTitreHaut = 244f;

            public const float BarreHaut = 280f;
            /// <summary>
            /// CartesHaut sits 56 below BarreHaut (336 − 280), the same amount as BandeHauteur,
            /// though neither value is derived from the other.
            /// </summary>
            public const float CartesHaut = 336f;
            public const float CarteLargeur = 464f;
            public const float CarteHauteur = 568f;
            public const float CarteJour = 24f;
            public const float CarteMarge = 16f;
            public const float VueHauteur = 360f;
            public const float VuesHauteur = 96f;
            public const float BandeHauteur = 56f;
            public const float Medaille = 64f;
            public const float Coche = 64f;
            public const float OngletsLargeur = 320f;
            public const float RerollLargeur = 304f;
            public const float CompteurLargeur = 88f;
            /// <summary>
            /// ActionLargeur is exactly twice RerollLargeur (2 × 304 = 608), but each is a literal,
            /// so editing one does not update the other.
            /// </summary>
            public const float ActionLargeur = 608f;
            public const float ContinuerLargeur = 368f;
            public const float PiedBas = 40f;
            public const float ActionHauteur = 80f;
            public const float AvisHauteur = 48f;
            public const float ZoomLargeur = 920f;

            /// <summary>
            /// ZoomVueLargeur and ZoomVueLargeurMax are both 728 but are declared separately;
            /// changing only one makes them differ.
            /// </summary>
            public const float ZoomVueLargeur = 728f;
            public const float ZoomVueHauteur = 432f;
            public const float ZoomVuesHauteur = 128f;
            public const float ZoomFermerLargeur = 224f;
            /// <summary>
            /// ZoomChoisirLargeur is double ZoomFermerLargeur: 2 × 224 = 448.
            /// </summary>
            public const float ZoomChoisirLargeur = 448f;
            public const float ZoomHaut = 40f;
            public const float ZoomContenuHaut = 96f;

            public const float ZoomVuePortraitLargeur = 424f;
            public const float ZoomVuePortraitHauteur = 624f;
            /// <summary>
            /// Together with ZoomVueLargeurMax, this gives a range of 320 to 728, a span of 408;
            /// ZoomVuePortraitLargeur (424) falls inside it.
            /// </summary>
            public const float ZoomVueLargeurMin = 320f;
            public const float ZoomVueLargeurMax = 728f;
            public const float ZoomMedaille = 48f;
            public const float ConfirmationLargeur = 1008f;
            public const float ConfirmationHaut = 104f;
            public const float ConfirmationVueLargeur = 544f;
            public const float ConfirmationVueHauteur = 256f;
            public const float ConfirmationNoteHauteur = 64f;
            public const float ConfirmationContenuHaut = 120f;
            public const float ConfirmationVuePortraitLargeur = 320f;
            public const float ConfirmationVuePortraitHauteur = 472f;
            public const float ConfirmationColonneLargeur = 528f;
            public const float ConfirmationRangeeEcart = 32f;
            /// <summary>
            /// MobileFraction (0.8) and MobilePortraitRatio (1.1) are small factors among values
            /// otherwise in the tens or hundreds, so they can't be edited like the canvas sizes
            /// beside them.
            /// </summary>
            public const float MobileFraction = 0.8f;
            public const float MobileLargeurMax = 680f;
            public const float MobileTitreHaut = 208f;
            public const float MobileBarreHaut = 352f;
            public const float MobileCartesHaut = 456f;
            public const float MobilePiedBas = 112f;
            public const float MobilePortraitRatio = 1.1f;
            public const float MobileSeuilLargeur = 1500f;
            public const float FocusDebord = 6f;
            public const float FocusEpaisseur = 4f;
            public const float AvisBas = 140f;
            /// <summary>
            /// The only int in ChoixU2, so it holds a whole count, 30 here, rather than a canvas
            /// size.
            /// </summary>
            public const int DelaiChargementSecondes = 30;
        }

        /// <summary>
        /// Three spacing steps from widest to tightest: 32, then 24, then 12, where the gap inside
        /// a group is half the gap between surfaces.
        /// </summary>
        public static class EspacementPc
        {
            public const float MargeDEcran = 32f;
            public const float EcartEntreSurfaces = 24f;
            public const float EcartDansUnGroupe = 12f;
        }

        public static class GalerieU5
        {
            public const int Colonnes = 4;
            public const int Rangees = 2;
            /// <summary>
            /// Derived at compile time from the two counts above: 4 × 2 = 8. Changing Colonnes or
            /// Rangees changes it with no further edit.
            /// </summary>
            public const int ParPage = Colonnes * Rangees;
            /// <summary>
            /// PublicationLargeur, SignalerLargeur and ChoixU2.ZoomLargeur all equal 920 but are
            /// separate consts; a change to one leaves the others at 920.
            /// </summary>
            public const float PublicationLargeur = 920f;
            public const float PublicationContenuHaut = 136f;
            public const float SujetHauteur = 112f;
            /// <summary>
            /// SujetHauteur (112) is 16 taller than this thumbnail size (96).
            /// </summary>
            public const float SujetVignette = 96f;
            public const float SujetMedaille = 48f;
            public const float SujetNomLargeur = 380f;
            public const float SujetPalierLargeur = 136f;
            public const float LigneEffetHauteur = 56f;
            public const float ChipHauteur = 44f;
            public const float LigneResiduelleHauteur = 48f;
            public const float BlocRefusHauteur = 96f;
            public const float BlocRefusCompact = 72f;
            /// <summary>
            /// PublierLargeur plus AnnulerLargeur comes to 300 + 268 = 568.
            /// </summary>
            public const float PublierLargeur = 300f;
            public const float AnnulerLargeur = 268f;
            public const float SignalerLargeur = 920f;
            public const float SignalerContenuHaut = 128f;
            public const float RappelHauteur = 56f;
            public const float RappelVignette = 48f;
            public const float MotifHauteur = 44f;
            public const float MotifRond = 26f;
            public const float PrecisionHauteur = 64f;
            public const float CompteurHauteur = 0f;
            public const float CaseHauteur = 44f;
            public const float LegendeHauteur = 20f;
            public const float EnvoyerLargeur = 300f;
        }

        // Reprise des surfaces sociales au langage clair : un verre lumineux
        // sur le paysage pastel, deux plans seulement — le fond, puis les cartes.
        public static class SocialReprise
        {
            /// <summary>
            /// The outer radius (34) is larger than the card radius RayonCarte (24).
            /// </summary>
            public const float Rayon = 34f;
            public const float RayonCarte = 24f;
            public const float Lisere = 3f;
            public const float Ombre = 0.08f;
            public const float SocleProfil = 520f;
            /// <summary>
            /// SocleRang and SocleDefis share the value 344 but are independent consts.
            /// </summary>
            public const float SocleRang = 344f;
            public const float SocleDefis = 344f;
            public const float RangEmbleme = 48f;
            public const float RangVedette = 72f;
            public const float ListeTexte = 24f;
            public const float PetitTexte = 20f;
            public const float TitreEmbleme = 96f;
            public const float TitreCarte = 36f;
            public const float TitreAide = 40f;
            public const float TitreHistoireGlyphe = 40f;
            public const float HistoireFiletLargeur = 608f;
            public const float HistoireFiletY = 68f;
            /// <summary>
            /// CreationReprise also declares a FantomeAlpha, with 0.4 rather than 0.32, so a
            /// reference must name its nested class to get the intended one.
            /// </summary>
            public const float FantomeAlpha = 0.32f;
            public const float FantomeTexte = 20f;
            public const float AscenseurLargeur = 18f;
            public const float DefiGesteCorps = 26f;
            public const float DefiGesteHauteur = 80f;
            public const float DefiJaugeHauteur = 20f;
            public const float PieceXP = 48f;

            // Pieds
            public const float PiedDefisBas = 152f;
            public const float PiedHowToBas = 100f;
            public const float PiedRetrait = 56f;
            public const float PiedOrnement = 32f;

            // Ajout d'un ami
            public const float AjoutArt = 224f;
            public const float AjoutRetrait = 32f;
            public const float AjoutTitreY = 44f;
            public const float AjoutChampY = 106f;
            public const float AjoutAideY = 34f;
            public const float AjoutChampX = 128f;
            public const float AjoutChampLargeur = 456f;
            public const float AjoutTitreGlyphe = 56f;

            // Message privé
            public const float MessageTitreY = 40f;
            public const float MessageTitreRetrait = 24f;
            public const float MessageTitreCorps = 30f;
            public const float HeureLargeur = 88f;
            public const float HeureCorps = 18f;
            public const float EnteteAmisHauteur = 48f;

            // Profil
            public const float ProfilDecorY = 280f;
            public const float ProfilGauche = 104f;
            public const float ProfilLargeur = 568f;
            public const float ProfilBas = 48f;
            public const float ProfilActionCorps = 28f;
            public const float ProfilActionHauteur = 84f;
            public const float ProfilReplay = 240f;
            public const float ProfilLien = 20f;
            public const float ProfilReleveLiens = 16f;

            // Inspection
            public const float InspectCadreLargeur = 368f;
            public const float InspectCadreHauteur = 400f;
            public const float InspectMascotte = 128f;
            /// <summary>
            /// Being a static readonly struct field, it can't be reassigned, and code that reads it
            /// receives a copy of the Vector2.
            /// </summary>
            public static readonly Vector2 InspectMascottePosition = new Vector2(136f, -112f);
            public const float InspectFantomePas = 208f;
            public const float InspectFantomeY = 204f;
            public static readonly Vector2 InspectFantome = new Vector2(184f, 160f);
            public const float InspectPresenceLargeur = 256f;
            public const float InspectPresenceHauteur = 48f;

            // Succès
            public const float SuccesTrophee = 104f;
            public const float SuccesReleve = 16f;
            public const float SuccesFiletY = 44f;
            public const float SuccesFiletLargeur = 280f;

            // Courrier
            public const float CourrierSujet = 336f;
            public const float CourrierSujetY = 140f;

            public const float CourrierTitreY = 48f;
            public const float CourrierBarreTitre = 248f;
            public const float CourrierBarreAide = 440f;

            public const float CourrierGeste = 288f;
            public const float CourrierTuile = 96f;
            public const float CourrierAvionX = 772f;
            public const float CourrierAvionY = 104f;
            public const float CourrierAvion = 64f;
            public static readonly Vector2 CourrierEtat = new Vector2(840f, 320f);
            public static readonly Vector2 CourrierIllustration = new Vector2(768f, 328f);

            // Replays
            public const float ReplaysEnTete = 64f;
            public const float ReplaysGlyphes = 28f;
            public const float ReplaysTitreCorps = 30f;
            public const float ReplaysIllustration = 344f;

            // Aide
            public const float AideFiletX = 624f;
            public const float AideFiletY = 172f;
            public const float AideFiletLargeur = 472f;
            public const float AideSouris = 72f;

            /// <summary>
            /// Unity Color channels run from 0 to 1. Verre and Carte are both white, at alpha 0.68
            /// and 0.9, so Carte is the more opaque of the two. Teinte is a pale blue (0.84, 0.88,
            /// 1) at alpha 0.6.
            /// </summary>
            public static readonly Color Verre = new Color(1f, 1f, 1f, 0.68f);
            public static readonly Color Carte = new Color(1f, 1f, 1f, 0.9f);
            public static readonly Color Teinte = new Color(0.84f, 0.88f, 1f, 0.6f);
            /// <summary>
            /// Both Vector2 values here give a width and a height in their x and y components.
            /// </summary>
            public static readonly Vector2 ProfilDecor = new Vector2(400f, 352f);
            public static readonly Vector2 ProfilActions = new Vector2(328f, 280f);
        }

        // Reprise de R2.B « handflow » (replays)
        public static class Replay
        {
            public const float Largeur = 1536f;
            public const float Hauteur = 192f;
            public const float Bas = 32f;
            public const float Commande = 264f;
            public const float Suivi = 544f;
            public const float Ecart = 16f;
            public const float LigneEtat = 48f;
            /// <summary>
            /// Both centre values are negative, unlike the other entries in Replay.
            /// </summary>
            public const float CentreCommandes = -36f;
            public const float HauteurCompacte = 144f;
            public const float EtatCompact = 40f;
            public const float CommandesCompactes = -24f;
        }

        // Retour du combat : une carte de compte rendu posée sur l'arène.
        public static class Retour
        {
            /// <summary>
            /// Largeur is a canvas width of 800; ArcPart (0.3) below is a factor, not a size.
            /// </summary>
            public const float Largeur = 800f;
            public const float Anneau = 140f;
            public const float ArcPart = 0.3f;
            public const float StatutHauteur = 40f;
            public const float StatutGlyphe = 22f;
            public const float PileEcart = 16f;
            public const float LegendeHauteur = 32f;
            public const float ContenuHauteur = 40f;
            public const float PiedBas = 68f;
            public const float LegendeBas = 24f;
        }

        public static class DetailsR2C
        {
            public const float EquipementTitreHaut = 12f;
            public const float LancerJourSousLePanneau = 8f;
            public const float ReglagesBoutonRayon = 36f;
        }

        // ── Titres et préambules ──────────────────────────────────────────
        public static class TitresR2F
        {
            /// <summary>
            /// TitresR2F mixes canvas sizes with gains, opacities and a curve exponent. The values
            /// are plain numbers whose meaning depends on where they are used.
            /// </summary>
            public const float VoileTexel = 3f;
            public const float VoileCoeurFlouCorps = 0.37f;
            public const float VoileCoeurGain = 5f;
            public const float VoileCoeurOpacite = 0.9f;
            public const float VoileBrumeFlouCorps = 1f;
            public const float VoileBrumeGain = 3f;
            public const float VoileBrumeOpacite = 0.55f;
            public const float VoileSigmaEnTexelsMax = 8f;
            public const float VoileCourbe = 1.5f;
            /// <summary>
            /// Its value (0.55) matches VoileBrumeOpacite only by coincidence; the two are separate
            /// consts.
            /// </summary>
            public const float VoileIntensiteSurVoileDeModale = 0.55f;
            public const float VoileBrumeSurVoileDeModale = 0.35f;
            /// <summary>
            /// The only int in TitresR2F, so unlike the float entries around it, it holds a
            /// whole-number limit.
            /// </summary>
            public const int VoileCarteMax = 1024;
            public const float TitreBlocSocialPasTenu = 16f;
            public const float TexteCourbeDeblocage = 7.4f;
            public const float TexteCourbePresentation = 7.8f;
        }

        // Les touches du tablier des appareils sans manette : on peint le geste lui-même.
        public static class Touches
        {
            /// <summary>
            /// The text body is a fixed share of each key height: 27.25 / 34 ≈ 0.80 for the normal
            /// size and 36 / 48 = 0.75 for the large size.
            /// </summary>
            public const float HauteurNormale = 34f;
            public const float CorpsNormal = 27.25f;
            public const float HauteurGrande = 48f;
            public const float CorpsGrand = 36f;
            /// <summary>
            /// The iPhone heights are close to double the standard ones: 66 against 34 and 94
            /// against 48.
            /// </summary>
            public const float HauteurNormaleIphone = 66f;
            public const float HauteurGrandeIphone = 94f;
            /// <summary>
            /// From here on, most entries are fractions below 1.6, not canvas sizes.
            /// </summary>
            public const float RayonTouche = 0.24f;
            public const float Fond = 0.13f;
            public const float Retrait = 0.62f;
            public const float EpauleLargeurMin = 1.5f;
            public const float LettreDansUnDisque = 1f;
            public const float AnneauDuStick = 1f;
            public const float AnneauDuJoystickAlpha = 0.2f;
            public const float BilleDuJoystick = 0.5f;
            public const float BoutonInactifDeLaSouris = 0.15f;
            public const float MargeDeGachette = 0.1f;
            public const float PastilleSurUnRond = 0.5f;
            public const float PastilleCoin = 0.44f;
            public const float Symbole = 0.62f;
            public const float SymbolePartager = 0.72f;
            public const float SymboleSouris = 0.84f;
            public const float Icone = 0.62f;
            public const float TraitDuSymbole = 0.26f;
            public const float TraitDuSymboleFort = 0.32f;
            public const float JourEntreTouches = 0.14f;
            /// <summary>
            /// An exception among its neighbours: at 8 it has the scale of a canvas size, not a
            /// fraction.
            /// </summary>
            public const float JourAutourDuSeparateur = 8f;
            public const float SeparateurPart = 0.8f;
            public const float LigneDeLettre = 1.4f;
        }

        public static class Paiement
        {
            /// <summary>
            /// The vertical offsets stack inside a content height of 340.
            /// </summary>
            public const float ContenuHauteur = 340f;
            public const float PrixY = 24f;
            public const float PrixHauteur = 80f;
            /// <summary>
            /// CreditsY is where the price block ends: PrixY 24 + PrixHauteur 80 = 104.
            /// </summary>
            public const float CreditsY = 104f;
            public const float TtcY = 136f;
            /// <summary>
            /// The waiver spans 156 to 284 (156 + 128), which leaves 28 before AideY at 312.
            /// </summary>
            public const float RenonciationY = 156f;
            public const float RenonciationHauteur = 128f;
            public const float AideY = 312f;
            public const float MessageY = 40f;
            public const float MessageHauteur = 80f;
            public const float StatutY = 104f;
            public const float StatutHauteur = 48f;
            /// <summary>
            /// LienY begins where the status block ends: StatutY 104 + StatutHauteur 48 = 152.
            /// </summary>
            public const float LienY = 152f;
            /// <summary>
            /// The note ends at 224 + 80 = 304, inside ContenuHauteur (340).
            /// </summary>
            public const float NoteY = 224f;
            public const float NoteHauteur = 80f;
            public const float LienLargeur = 480f;
            public const float HistoriqueLargeur = 1120f;
            public const float HistoriqueContenuHauteur = 560f;
            /// <summary>
            /// This width and HistoriqueLargeur are sizes for views separate from the 340-high
            /// content block above.
            /// </summary>
            public const float VitrineDefilanteLargeur = 1792f;
            public const float HistoriqueBoutonLargeur = 320f;
        }

        public static class LigneXp
        {
            /// <summary>
            /// BarreMin (40) is more than twice BarreEteinte (16).
            /// </summary>
            public const float BarreMin = 40f;
            public const float BarreEteinte = 16f;
            public const float JourRang = 12f;
            public const float JourValeur = 8f;
            public const float JourChevron = 8f;
            /// <summary>
            /// An int, unlike the float sizes around it, so it is compared as a whole number; its
            /// value is 10000.
            /// </summary>
            public const int SeuilCompact = 10000;
        }

        public static class CreationReprise
        {
            /// <summary>
            /// CreationReprise pairs scalar positions with Vector2 sizes, where x is the width and
            /// y is the height.
            /// </summary>
            public const float PlaquePpu = 2f;
            public const float SocleDetail = 560f;
            public const float SocleRevelation = 432f;
            public const float SocleAccessoire = 464f;
            public const float SocleCreature = 512f;
            public const float SocleVideY = 168f;
            public const float DetailEclatsX = 176f;
            public const float DetailEclatsY = 152f;
            public const float AccessoireEclatsX = 160f;
            public const float AccessoireEclatsY = 160f;
            public const float SeparateurHauteur = 32f;
            public const float VueSeparateur = 408f;
            public const float JetonsSeparateur = 320f;
            public const float ClocheY = 364f;
            public const float ForgeSocleY = 614f;
            public const float ForgePatienceX = 1464f;
            public const float RevelEmblemeY = 144f;
            public const float FiligraneX = 336f;
            public const float FiligraneY = 310f;
            public const float Filigrane = 128f;
            /// <summary>
            /// FiligraneAlpha (0.55) sits above FantomeAlpha (0.4) in this class.
            /// </summary>
            public const float FiligraneAlpha = 0.55f;
            public const float RevelBadge = 96f;
            public const float RevelBadgeY = 482f;
            public const float RevelPalierY = 548f;
            public const float Legende = 16f;
            public const float JetonCercle = 240f;
            public const float Info = 80f;
            public const float JetonEclatX = 96f;
            public const float GenererAccessoire = 736f;
            public const float FaisceauY = 376f;
            public const float VoluteX = 288f;
            public const float CoutRetrait = 88f;
            public const float FantomeAlpha = 0.4f;
            public const float GaleriePlume = 64f;
            /// <summary>
            /// Like every Vector2 here, it is static readonly and is built once, before
            /// CreationReprise is first used.
            /// </summary>
            public static readonly Vector2 VueFond = new Vector2(600f, 584f);
            public static readonly Vector2 DetailEmbleme = new Vector2(88f, 72f);
            public static readonly Vector2 Eclat = new Vector2(40f, 72f);
            public static readonly Vector2 PetitEclat = new Vector2(24f, 40f);
            public static readonly Vector2 Cloche = new Vector2(456f, 496f);
            public static readonly Vector2 ForgeSocle = new Vector2(624f, 192f);
            public static readonly Vector2 ForgeMascotte = new Vector2(400f, 400f);
            public static readonly Vector2 RevelEmbleme = new Vector2(196f, 128f);
            public static readonly Vector2 Rayons = new Vector2(768f, 480f);
            public static readonly Vector2 VueCadre = new Vector2(704f, 712f);
            public static readonly Vector2 Artisan = new Vector2(320f, 320f);
            public static readonly Vector2 Faisceau = new Vector2(416f, 352f);
            public static readonly Vector2 Volute = new Vector2(64f, 32f);
            public static readonly Vector2 Montagnes = new Vector2(160f, 120f);
            public static readonly Vector2 GaleriePhrase = new Vector2(560f, 88f);
        }
    }
}
