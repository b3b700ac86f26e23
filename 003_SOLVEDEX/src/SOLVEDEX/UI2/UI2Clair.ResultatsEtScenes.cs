/*
 * Holds fixed numbers, vectors and colors as nested static classes of the partial UI2Clair class,
 * plus one data struct, Profil. Almost every member is a constant or a static readonly field that
 * is set once, when its class is first used. Only two pieces compute anything: a light direction
 * built from Euler angles, and a recipe switch that returns one of three parameter sets. Several
 * readonly fields copy other fields, so the order of their declarations matters.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static partial class UI2Clair
    {
        public static partial class Resultats
        {
            /// <summary>
            /// Mutable value type made only of public fields, with no constructor. default(Profil)
            /// therefore has every number and vector at zero, both bools false and both arrays
            /// null, and code that reads a fresh Profil must allow for that. Assigning a Profil
            /// copies all its fields at once.
            /// </summary>
            public struct Profil
            {
                public bool telephone;
                public float echelle;
                public float origineX;
                public Vector2 format;
                public float marge, margeHaut;
                public float corpsMeta, corpsLecture, corpsCapitales, corpsNom,
                             corpsVerdict, corpsGain;
                public float rayonPanneau, rayonCarte;

                public float horizon;
                public Vector4 halo, flaque;
                public float joueurX, joueurPieds, joueurHauteur;
                public Vector3 socleJoueur;
                public float autresPieds, autresHauteurProches, autresHauteurLoin;
                public float repartitionMarge, repartitionJour;
                /// <summary>
                /// One of two array fields, with orbes. A copied Profil still points at the same
                /// array, so writing an element through one copy is seen through every copy, unlike
                /// the number and vector fields.
                /// </summary>
                public float[] placesDeDemonstration;
                public Vector4[] orbes;

                // Les pastilles
                public float plaqueAutresY, plaqueJoueurY;
                /// <summary>
                /// Medallion, padding and name-size values for the other pastilles; the
                /// plaqueJoueur fields just below repeat the same set as a second group with its
                /// own values.
                /// </summary>
                public float plaqueMedaillon, plaquePad,
                             plaqueCorpsNom;
                public float plaqueJoueurMedaillon, plaqueJoueurPad,
                             plaqueJoueurCorpsNom;
                public float plaquePseudoMax;

                public float verdictY, sousTitreY, sousTitreHauteur;
                public float laurier, couronne, couronneDuVainqueur;
                public Vector4 bande;
                public float bandePad, bandeJour, tuilePad;
                public Vector2 secondaires;
                public Vector2 primaire;
                public float hauteurSecondaire, hauteurPrimaire;
                public float jourSecondaires, corpsPrimaire, corpsLigne2;

                public float pastille, pastilleCorps;
                public float soldesHauteur, soldesCorps;
                public Vector4 tiroir;
                public float tiroirPad, tiroirTete, tiroirReplay, tiroirEnTete,
                             tiroirMargeBasse, tiroirFermer, tiroirRejouer;

                public float momentTitreY, momentNomY, momentSujet,
                             momentObjetSeul, momentMedaille;
                public Vector2 momentCarte;
                public Vector3 socleMoment;
                public Vector2 momentHalo;
                public bool flancs;
                public Vector4 flancGauche, flancDroit;
                public float flancPad, flancTete, flancLigne, flancJour;
                public Vector4 ciel;

                /// <summary>
                /// Defaults to false like every bool in the struct, so a Profil left at default has
                /// both this and telephone off.
                /// </summary>
                public bool iconesDesMots;
            }
        }
        public static class AnnonceDePartie
        {
            public const float LargeurAvecInvite = 720f;
            public const float CabochonHauteur = 32f;
            public const float FiletHauteur = 48f;
            /// <summary>
            /// Read from ToastGenerique once, when AnnonceDePartie is first initialized. Vector2 is
            /// a value type, so Taille holds its own copy from then on rather than a live link.
            /// </summary>
            public static readonly Vector2 Taille = ToastGenerique;
        }
        public static class SaisieU1
        {
            /// <summary>
            /// A plain float near the middle of the 0 to 1 range; EsquisseAlpha below lies in the
            /// same range.
            /// </summary>
            public const float ActionGrisee = 0.58f;
            public const float ModaleLargeur = 1040f;
            public const float ConfirmationHaut = 112f;
            public const float RefusHaut = 192f;
            public const float ContenuHaut = 144f;
            public const float CitationHauteur = 120f;
            public const float LigneSolde = 80f;
            public const float NoteHauteur = 48f;
            public const float RefusHauteur = 96f;
            public const float PromesseHauteur = 40f;
            public const float CompteurHauteur = 48f;
            public const float EtatHauteur = 32f;
            public const float CompteHauteur = 48f;
            public const float MedailleCompteur = 104f;
            public const float MedailleCompteurAccessoire = 64f;
            public const float InfoPedagogieHauteur = 152f;
            public const float InfoRefusHauteur = 64f;
            public const float OnboardingPromesseY = 824f;
            public const float OnboardingPromesseH = 32f;

            public const float EsquisseAlpha = 0.36f;
            public const float ChampVoeuPlancher = 120f;
            public const float CorpsModale = 24f;
            public const float CorpsCitation = 30f;
            public const float RatioColonne = 2.1666667f;
            public const float PageHaut = 320f;
            public const float PageBas = 144f;
            /// <summary>
            /// EsquissePositions and EsquisseTailles are parallel three-entry arrays paired by
            /// index: entry 0 sits at (0, 88) with size (104, 72), and entry 2 at (0, -112) with
            /// size (112, 56). Adding or removing an entry in one without the other breaks the
            /// pairing. The fields are readonly references only, so elements can still be
            /// overwritten at run time and every reader would see the change.
            /// </summary>
            public static readonly Vector2[] EsquissePositions =
                { new Vector2(0, 88), new Vector2(0, 40), new Vector2(0, -112) };
            public static readonly Vector2[] EsquisseTailles =
                { new Vector2(104, 72), new Vector2(104, 48), new Vector2(112, 56) };
        }
        public static class Scene3D
        {
            /// <summary>
            /// Scene3D's light and ambient values are separate from MiniScene's, which has its own
            /// LumiereIntensite of 1.15 and its own LumiereEuler.
            /// </summary>
            public const float LumiereIntensite = 1.05f;
            public const float AmbianceForce = 0.6f;
            public const float AmbianceLectureHorsCast = 0.3f;
            public const float CreatureContour = 0f;
            public const float CreatureFlat = 0.55f;
            public const float CreatureDouceur = 0.3f;
            public static readonly Vector3 LumiereEuler = new Vector3(23.3f, -30.9f, 0f);
            /// <summary>
            /// Recomputed on every read: the rotation built from LumiereEuler turns
            /// Vector3.forward, and the minus sign flips the result to point the other way. Traced
            /// with Unity's order (Z, then X, then Y), forward first tilts by 23.3 degrees about X
            /// to about (0, -0.396, 0.918), then turns by -30.9 degrees about Y to about (-0.472,
            /// -0.396, 0.788), and negation gives about (0.47, 0.40, -0.79). Editing LumiereEuler
            /// changes this value too.
            /// </summary>
            public static Vector3 DirectionVersLaLumiereMonde =>
                -(Quaternion.Euler(LumiereEuler) * Vector3.forward);
            /// <summary>
            /// Each Hex call here runs once, during Scene3D's static initialization, not on each
            /// read; the colors are stored values afterwards.
            /// </summary>
            public static readonly Color LumiereCouleur = Hex("#FFF4E4", 1f);
            public static readonly Color AmbianceCiel = Hex("#B9CBF0", 1f);
            public static readonly Color AmbianceSol = Hex("#E8D9C4", 1f);
            public static readonly Color CreatureRim = Hex("#FFF2DC", 0.45f);
            /// <summary>
            /// Centre plus and minus PlateauDemiAxe gives x from 0.103 to 0.897 and y from 0.684 to
            /// 1.022, so the y span reaches above 1.
            /// </summary>
            public static readonly Vector2 PlateauCentre = new Vector2(0.5f, 0.853f);
            public static readonly Vector2 PlateauDemiAxe = new Vector2(0.397f, 0.169f);
            public static readonly Color OmbreTeinte = Hex("#595F70", 1f);
            /// <summary>
            /// Being const, this string is copied into every place that uses it when that code is
            /// compiled, so a change here only reaches callers that are rebuilt.
            /// </summary>
            public const string SpriteDuPlateau = "UI2_Art_SocleHubOrne";
            public const float SocleFiche = 500f;
            public const float SocleCelebration = 420f;
        }
        public static class MiniScene
        {
            public const string MateriauSol = "UI2MiniSceneSol";
            /// <summary>
            /// Integer limits in this class (renders, hovers, subjects, cache entries, portraits)
            /// are plain counts; none of them is checked here.
            /// </summary>
            public const int RendusParImage = 2;
            public const float BudgetMsParImage = 3f;
            public const int SurvolsMax = 4;
            public const int SujetsMax = 4;
            public const int CacheMax = 64;
            public const int PortraitsEnVolMax = 2;
            public const int Msaa = 1;
            public const int Surechantillonnage = 2;
            public const float LumiereIntensite = 1.15f;
            public const float LacetDeRepos = -24f;
            public const float Plongee = 20f;
            public const float Remplissage = 0.9f;
            public const float DecalageVertical = 0.04f;
            public const float CompensationDesCoins = 1.18f;
            /// <summary>
            /// TailleMin and TailleMax are both multiples of PasDeTaille: starting at 64, 56 steps
            /// of 8 land exactly on 512. Changing one of the three without the others can break
            /// that.
            /// </summary>
            public const int PasDeTaille = 8;
            public const int TailleMin = 64;
            public const int TailleMax = 512;
            /// <summary>
            /// Separate from Scene3D.LumiereEuler; changing one leaves the other and
            /// DirectionVersLaLumiereMonde as they were.
            /// </summary>
            public static readonly Vector3 LumiereEuler = new Vector3(38f, 24f, 0f);
        }
        public static class SocialV3
        {
            public const float SuccesConge = 8f;
            public const float SuccesCartoucheRayon = 34f;
            public const float CartoucheOmbreLargeur = 16f;
            public const float SuccesRecouvrement = 20f;
            public const float DomeCote = 192f;
            public const float DomeEnfoncement = 14f;
            public const float DomeConge = 6f;
            public const float DomeMascotte = 114f;
            public const float DomeEclatsEcart = 66f;
            public const float DomeContenuY = 44f;
            public const float TitreArc = 11f;
            public const float ChampNomJour = 16f;
            public const float AvisMarge = 50f;
            public const float ActionsJour = 8f;
            public const float ActionsMargeDroite = 16f;
            public const float DetailPanneauRayon = 26f;
            public const float DetailRangeeRayon = 18f;
            public const float SceauDebord = 0.34f;
            /// <summary>
            /// Copied from SocialReprise.Verre once, when SocialV3 is initialized, and kept as a
            /// stored value.
            /// </summary>
            public static readonly Color CartoucheVerre = SocialReprise.Verre;
            /// <summary>
            /// Built with the Color constructor directly, so the four floats are red, green, blue
            /// and alpha in the 0 to 1 range, with 0.07 as the alpha.
            /// </summary>
            public static readonly Color CartoucheOmbre = new Color(0.078f, 0.133f, 0.373f, 0.07f);
            /// <summary>
            /// Unlike the colors around it, this Vector2 is a size, 32 by 64, next to
            /// DomeEclatsEcart's 66.
            /// </summary>
            public static readonly Vector2 DomeEclatsBoite = new Vector2(32f, 64f);
            public static readonly Color CadreVoile = new Color(0.93f, 0.95f, 1f, 0.46f);
        }
        public static class StyleR2D
        {
            /// <summary>
            /// Mixes Hex-built colors, whose second argument carries the alpha given with each one,
            /// and plain float widths, radii and insets that sit near the color they go with.
            /// </summary>
            public static readonly Color ModaleBordExterne = Hex("#FFFFFF", 0.95f);
            public static readonly Color ModaleBandeDeVerre = Hex("#CCDBF7", 0.55f);
            public static readonly Color ModaleBiseau = Hex("#FFFFFF", 0.45f);
            public static readonly Color ModaleHalo = Hex("#E8EEFC", 0.20f);
            public const float ModaleBordExterneLargeur = 3f;
            public const float ModaleBandeDeVerreLargeur = 12f;
            public const float ModaleBiseauLargeur = 3f;
            public const float ModaleBiseauRetrait = 4f;
            public const float ModaleHaloLargeur = 8f;
            public const float ModaleHaloDouceur = 1.60f;
            public static readonly Color PanneauHalo = Hex("#E8EEFC", 0.15f);
            public const float PanneauHaloLargeur = 6f;
            public static readonly Color ChampHaut = Hex("#F8FAFE", 0.95f);
            public static readonly Color ChampBas = Hex("#ECF0FC", 0.95f);
            public static readonly Color ChampContour = Hex("#B3C7F1", 1f);
            public static readonly Color ChampFiletInterne = Hex("#FFFFFF", 0.95f);
            public const float EmblemeDomeMarge = 12f;
            public const float EmblemeDomeConge = 5f;
            public const float EmblemeDomeEclatAir = 4f;
            /// <summary>
            /// Five curve values, one per screen, from 4.8 up to 7.7, apart from
            /// TexteCourbeVictoireEquipe at 21.5, a little over three times TexteCourbeVictoire.
            /// </summary>
            public const float TexteCourbeMenuDePartie = 7.7f;
            public const float TexteCourbeTableauDesScores = 7f;
            public const float TexteCourbeVictoire = 6.8f;
            public const float TexteCourbeVictoireEquipe = 21.5f;
            public const float TexteCourbeRenommage = 4.8f;
            public const float ChampContourLargeur = 2f;
            public const float ChampFiletInterneLargeur = 2f;
            public const float ChampFiletInterneRetrait = 2f;
            public const float EpauleHoteDebord = 10f;
            public const float EpauleHoteRayon = 76f;
            public const float EpauleReleve = 86f;
            public const float EpauleChevauchement = 80f;
            public const float EpauleCartoucheDemiLargeur = 456f;
            public const float EpauleCartoucheRayon = 31f;
            public const float EpauleConge = 22f;
            public const float OngletDeModeConge = 6f;
            public static readonly Color FocusTuileFilet = Hex("#FFFFFF", 0.95f);
            public static readonly Color FocusTuileHalo = Hex("#FDD35E", 0.62f);
            public const float FocusTuileFiletLargeur = 2f;
            public const float FocusTuileAnneauLargeur = 4f;
            public const float FocusTuileHaloLargeur = 16f;
            /// <summary>
            /// DangerDoux colors come in top and bottom pairs, Haut then Bas, for both the fill and
            /// the outline, followed by the widths and inset that go with them.
            /// </summary>
            public static readonly Color DangerDouxHaut = Hex("#FDEEF1", 1f);
            public static readonly Color DangerDouxBas = Hex("#F8DFE3", 1f);
            public static readonly Color DangerDouxContourHaut = Hex("#F5A7A4", 1f);
            public static readonly Color DangerDouxContourBas = Hex("#EF8F88", 1f);
            public static readonly Color DangerDouxBiseau = Hex("#FFFFFF", 0.85f);
            public static readonly Color DangerDouxLueurInterne = Hex("#FFFFFF", 0.55f);
            public const float DangerDouxContourLargeur = 2f;
            public const float DangerDouxBiseauLargeur = 2f;
            public const float DangerDouxBiseauRetrait = 2f;
            public const float DangerDouxLueurInterneLargeur = 5f;
        }
        public static class Tactile
        {
            /// <summary>
            /// Opacity values. Each Nuit variant is higher than its plain one: 0.58 against 0.36 at
            /// rest, and 0.36 against 0.22 when unavailable.
            /// </summary>
            public const float VerreRepos = 0.36f;
            public const float VerreAppui = 0.86f;
            public const float VerreIndisponible = 0.22f;
            public const float VerreReposNuit = 0.58f;
            public const float VerreIndisponibleNuit = 0.36f;
            /// <summary>
            /// These readonly colors copy other UI2Clair colors once, at class initialization, and
            /// do not follow later changes to them.
            /// </summary>
            public static readonly Color VerreHaut = Blanc;
            public static readonly Color VerreBas = Teinte;
            public static readonly Color VerreLevre = TeinteBord;
            public static readonly Color VerreLisere = Blanc;
            public static readonly Color VerreLisereIndisponible = TeinteFoncee;
            public const float VerreLevreMm = 0.25f;
            public const float VerreReflet = 0.70f;
            public static readonly Color LancerHaut = PrimaireClair;
            /// <summary>
            /// LancerBas must stay declared above LueurLancer and Eclats, which read it. Static
            /// initializers run in textual order, and moving it below would hand them the default
            /// Color, all four components zero.
            /// </summary>
            public static readonly Color LancerBas = Hex("#FDC935", 1f);
            public static readonly Color LancerLevre = Hex("#F58C0C", 1f);
            public static readonly Color LancerLisere = CtaLisereExterne;
            /// <summary>
            /// Copied from PasseR2C.EncreSurJaune when Tactile is initialized.
            /// </summary>
            public static readonly Color EncreSurJaune = PasseR2C.EncreSurJaune;
            public static readonly Color LueurVerre = Blanc;
            public static readonly Color LueurLancer = LancerBas;
            public static readonly Color EncreIcone = Encre;
            public static readonly Color EncreIndisponible = Hex("#363E68", 0.55f);
            public static readonly Color Eclats = LancerBas;
            public static readonly Color JaugePiste = Blanc;
            public static readonly Color ChargeDebut = Hex("#FFC21F", 1f);
            public static readonly Color ChargeFin = Hex("#FF7A14", 1f);
            public static readonly Color ChargeTete = Blanc;
            public static readonly Color Rappel = Accents.Lavande;
            public static readonly Color Recharge = Blanc;
            /// <summary>
            /// Lancer has a depressed lip value as well as its rest value, 0.6 down to 0.35; the
            /// OmbreEnfoncee value further down likewise stands next to OmbreOpacite.
            /// </summary>
            public const float LancerLevreMm = 0.6f;
            public const float LancerLevreEnfoncee = 0.35f;
            public const float LancerReflet = 0.85f;
            public const float LancerCourseIconeMm = 1.5f;
            public const float MeleeCourseIconeMm = 1.1f;
            public const float LisereMm = 0.24f;
            public const float OmbreDecalageMm = 0.35f;
            public const float OmbreFlouMm = 0.85f;
            public const float OmbreOpacite = 0.30f;
            public const float OmbreEnfoncee = 0.45f;
            public const float LueurMm = 1f;
            public const float MargeDuQuadMm = 2.5f;
            /// <summary>
            /// Icon scale factors all below 1, from 0.44 for IconePause to 0.66 for IconeLancer and
            /// IconeDash.
            /// </summary>
            public const float IconeLancer = 0.66f;
            public const float IconeAction = 0.58f;
            public const float IconeDash = 0.66f;
            public const float IconePause = 0.44f;
            public const float IconeEmote = 0.52f;
            public const float EclatLongueurMm = 1.1f;
            public const float EclatEpaisseurMm = 0.4f;
            /// <summary>
            /// The only integer in Tactile; every other member is a float or a Color.
            /// </summary>
            public const int EtincellesNombre = 4;
            public const float EtincelleMm = 1.1f;
            public const float JaugeEcartMm = 0.8f;
            public const float JaugeEpaisseurMm = 0.65f;
            public const float JaugePisteMm = 0.3f;
            public const float JaugePisteOpacite = 0.6f;
            public const float JaugeTeteMm = 0.95f;
            public const float JaugeLueurMm = 1.1f;
            public const float JaugeLueurRepos = 0.55f;
            public const float FiletDecalageMm = 0.09f;
            public const float FiletFlouMm = 0.25f;
            public const float FiletOpacite = 0.35f;
            public const float PointeurMm = 0.85f;
            public const float PointeurReculMm = 0.7f;
            public const float PointeurLisereMm = 0.16f;
            public const float RechargeEpaisseurMm = 0.5f;
            public const float RechargeTeteMm = 0.55f;
            public const float EclairEpaisseurMm = 0.35f;
            public const float EclairEchelle = 1.3f;
            public const float StickAnneauMm = 0.5f;
            public const float StickAnneauTenuMm = 0.65f;
            /// <summary>
            /// Stick values come in rest and held pairs. The ring goes from 0.22 to 0.88, the veil
            /// from 0 to 0.2 and the pastille from 0 to 0.72, and each Nuit rest value here is also
            /// 0.
            /// </summary>
            public const float StickAnneauRepos = 0.22f;
            public const float StickAnneauTenu = 0.88f;
            public const float StickVoileRepos = 0f;
            public const float StickVoileTenu = 0.2f;
            public const float StickVoileReposNuit = 0f;
            public const float StickPastilleRepos = 0f;
            public const float StickPastilleTenue = 0.72f;
            public const float StickPastilleReposNuit = 0f;
            public const float ChevronMm = 0.75f;
            public const float ChevronReculMm = 0.65f;
            /// <summary>
            /// A ratio rather than one of the Mm sizes around it.
            /// </summary>
            public const float ChevronZoneMorte = 0.25f;
        }
        public static class VerreLiquide
        {
            /// <summary>
            /// Shared values used whatever recipe is active; the values that change between recipes
            /// come from the properties further down.
            /// </summary>
            public const float Opacite = 0.68f;
            public const float Decalage = 23.5f;
            public const float DecalageFraction = 0.46f;
            public const float PliDoux = 7f;
            public const float CoeurFlou = 11f;
            public const float Saturation = 1.25f;
            public const float Releve = 0.2f;
            public const float TraitCotes = 0.6f;
            /// <summary>La douceur gaussienne perçue pour le décalage arrière.</summary>
            public const float SigmaDeLaSourcePx = 5.4f;

            /// <summary>
            /// Three recipes. RecetteActive picks which one the properties below return, and since
            /// it is static readonly that choice is fixed once the class is initialized.
            /// </summary>
            public enum Recette { B3Fin, B3Fondu, Mixte }
            public static readonly Recette RecetteActive = Recette.B3Fondu;
            /// <summary>
            /// B3Fin, B3Fondu and Mixte keep each recipe as named constants for direct use. The
            /// properties below do not read them but pass the same literals in fin, fondu, mixte
            /// order, so editing a recipe means changing both places to keep them in step.
            /// </summary>
            public static class B3Fin
            {
                public const float LevreLargeur = 30f, Levre = 34f, Lentille = 0f,
                                   Fondu = 0f, Gain = 2f, Echo = 0.08f, Melange = 0f,
                                   Frange = 1f, Reflet = 0.55f, OmbreLevre = 0.18f;
            }
            public static class B3Fondu
            {
                public const float LevreLargeur = 38f, Levre = 29f, Lentille = 0f,
                                   Fondu = 2f, Gain = 1.45f, Echo = 0.08f, Melange = 0f,
                                   Frange = 0.40f, Reflet = 0.55f, OmbreLevre = 0f;
            }
            public static class Mixte
            {
                public const float LevreLargeur = 30f, Levre = 12f, Lentille = 40f,
                                   Fondu = 0f, Gain = 1.60f, Echo = 0.08f, Melange = 0.30f,
                                   Frange = 1.50f, Reflet = 0.55f, OmbreLevre = 0.10f;
            }
            /// <summary>
            /// Tests Mixte first, then B3Fondu, and returns fin in every other case, B3Fin
            /// included. Any enum value added later would also get the fin value.
            /// </summary>
            static float Choisir(float fin, float fondu, float mixte) =>
                RecetteActive == Recette.Mixte ? mixte :
                RecetteActive == Recette.B3Fondu ? fondu : fin;
            /// <summary>
            /// With RecetteActive set to B3Fondu, each property returns its middle argument:
            /// LevreLargeur gives 38, Levre 29, Gain 1.45 and Frange 0.40. The property runs
            /// Choisir on every read, but the result cannot change at run time.
            /// </summary>
            public static float LevreLargeur => Choisir(30f, 38f, 30f);
            public static float Levre => Choisir(34f, 29f, 12f);
            public static float Lentille => Choisir(0f, 0f, 40f);
            public static float Fondu => Choisir(0f, 2f, 0f);
            public static float Gain => Choisir(2f, 1.45f, 1.60f);
            /// <summary>
            /// Echo and Reflet pass the same value for all three recipes, so the recipe choice
            /// never changes them.
            /// </summary>
            public static float Echo => Choisir(0.08f, 0.08f, 0.08f);
            public static float Melange => Choisir(0f, 0f, 0.30f);
            public static float Frange => Choisir(1f, 0.40f, 1.50f);
            public static float Reflet => Choisir(0.55f, 0.55f, 0.55f);
            public static float OmbreLevre => Choisir(0.18f, 0f, 0.10f);
            /// <summary>
            /// Built directly with four floats, the last one zero; it goes through neither Choisir
            /// nor the recipe classes.
            /// </summary>
            public static readonly Vector4 Dispersion = new Vector4(1.10f, 1.00f, 0.90f, 0f);
        }
        public static class Victoire
        {
            public const float Colonne = 380f;
            public const float MarcheX = 400f;
            public const float MarcheXDuo = 216f;
            public const float DescenteDuPodium = 63f;
            public const float PodiumBas = 821f;
            public const float PodiumHaut = 206f;
            /// <summary>
            /// Plaque, Icone, IconeAir, SolSurAnneau, Socle, Scene and Etendard are three-entry
            /// arrays sharing an index from 0 to 2. An index of 3 or more throws. Like every
            /// readonly array here, their elements stay writable.
            /// </summary>
            public static readonly float[] Plaque = { 288f, 264f, 264f };
            /// <summary>
            /// Each minimum is below its matching Plaque width: 220 against 288, then 200 against
            /// 264 twice.
            /// </summary>
            public static readonly float[] PlaqueMin = { 220f, 200f, 200f };
            public const float PlaqueMarge = 18f;
            public const float PlaqueEquipe = 216f;
            public const float PlaqueRetrait = 12f;
            public const float PlaqueHaut = 6f;
            public const float PlaqueBas = 8f;
            public const float PlaqueEcart = 4f;
            public const float PlaqueSousLeBord = 12f;
            public const float PseudoCorps = 26f;
            /// <summary>
            /// Pseudo sizes come in ceiling and floor pairs, 26 down to 15 and, for the Equipe
            /// values, 22 down to 14. The one-line floors, 18 and 16, sit between each pair.
            /// </summary>
            public const float PseudoCorpsMin = 15f;
            public const float PseudoBoite = 50f;
            public const float PseudoCorpsEquipe = 22f;
            public const float PseudoCorpsMinEquipe = 14f;
            public const float PseudoUneLignePlancher = 18f;
            public const float PseudoUneLignePlancherEquipe = 16f;
            public const float TitreHauteur = 28f;
            public const float TitreCorps = 15f;
            public const float TitreMedaille = 30f;
            public const float ChipHauteur = 24f;
            public const float ChipDebord = 10f;
            public const float ChipEchelle = 1.25f;
            public const float CoinDansLaPlaque = 6f;
            public const float CoinAirAuMedaillon = 8f;
            /// <summary>
            /// MetalDeRang lines up with MetalDeRangFond by index; only the third metal is built
            /// here with Hex, the other two copy existing colors.
            /// </summary>
            public static readonly Color[] MetalDeRang = { OrBlason, ArgentBord, Hex("#C98246", 1f) };
            /// <summary>
            /// Reads MetalDeRang[2] during static initialization, so MetalDeRang must stay declared
            /// above Bronze. Moved below, the array would still be null here and initializing
            /// Victoire would throw.
            /// </summary>
            public static readonly Color Bronze = MetalDeRang[2];
            public static readonly Color[] MetalDeRangFond = { Primaire, Argent, Accents.Orange };
            public const float MedaillonVisible = 0.56f;
            public const float IconeEquipe = 72f;
            public const float IconeAirEquipe = 12f;
            public static readonly float[] Icone = { 96f, 80f, 80f };
            public static readonly float[] IconeAir = { 20f, 12f, 12f };
            public const float AnneauDeRangLisere = 4f;
            public const float AnneauDeRangEcart = 3f;
            public const float MedaillePosition = 52f;
            public const float MedailleDecalageX = 0.62f;
            public const float MedailleDecalageY = -0.36f;
            /// <summary>
            /// Values fall with the index, 51, 45 and then 33; the Equipe value of 14 stands apart
            /// from the array.
            /// </summary>
            public static readonly float[] SolSurAnneau = { 51f, 45f, 33f };
            public const float SolSurAnneauEquipe = 14f;
            public static readonly float[] Socle = { 370f, 310f, 310f };
            public const float SocleEquipe = 208f;
            public const float CraneSurEtendard = 1f;
            public const float VainqueurPlusGrand = 1f;
            public const float SceneEquipe = 204f;
            public const float SceneMargeHaute = 0.06f;
            /// <summary>
            /// All three entries are equal, so the index does not change this value until they are
            /// edited apart.
            /// </summary>
            public static readonly float[] Scene = { 316f, 316f, 316f };
            /// <summary>
            /// Width and height per index: entry 0 is 244 by 214, and entries 1 and 2 are both 212
            /// by 216.
            /// </summary>
            public static readonly Vector2[] Etendard =
            {
                new Vector2(244f, 214f),
                new Vector2(212f, 216f),
                new Vector2(212f, 216f)
            };
            public static readonly Vector2 EtendardEquipe = new Vector2(192f, 146f);
            public const float EtendardSousLeSol = 24f;
            public const float EtendardRayon = 10f;
            public const float EtendardLisere = 6f;
            public const float EtendardLueur = 12f;
            public const float TringleDebord = 16f;
            public const float TringleEpaisseur = 16f;
            public const float TringlePommeau = 26f;
            /// <summary>
            /// Same value as PodiumBas, 821, but the two are separate constants, so changing one
            /// does not move the other. TableauBasMax is 115 above it.
            /// </summary>
            public const float TableauHaut = 821f;
            public const float TableauRangee = 36f;
            public const float TableauListeHaut = 27f;
            public const float TableauRetrait = 12f;
            public const float TableauEcartDesRangees = 4f;
            public const float TableauMedailleMax = 32f;
            public const float TableauSautCorps = 16f;
            public const float RangeeDeFinRetrait = 14f;
            public const float TableauRetraitDesRangees = 12f;
            public const float TableauGouttiere = 16f;
            public const float RangeeDeFinDescente = 7f;
            public const float TableauBasMax = 936f;
            public const float TitreY = 119f;
            public const float CouronneY = 47f;
            public const float ChipY = 181f;
            public const float CouronneEchelle = 0.8f;
            public const float TitreCorpsVitrine = 90f;
            public const float TitreRetrait = 48f;
            public const float TitreResserrement = 0.8f;
            public const float TitreLargeurMax = 960f;
            public const float TitreAirDesLauriers = 12f;
            public const float EquipeBlocsHaut = 428f;
            public const float EquipeVerdictAir = 22f;
            public const float EquipeBlocMargeBasse = 4f;
            public const float EquipeVerdictFiletEcart = 20f;
            public const float EquipeVerdictFiletAlpha = 0.4f;
            public const float EquipeVerdictCorps = 22f;
            public static readonly Vector2 EquipeVerdictFilet =
                new Vector2(72f, 2f);
            public const float EchelleEffetEnVitrine = 0.6f;
            public const float Lumiere = 760f;
            public const float LumiereDesExAequo = 0.75f;
            /// <summary>
            /// The Onde values run from OndeDepart 1 to OndeFin 1.8.
            /// </summary>
            public const float OndeDepart = 1f;
            public const float OndeFin = 1.8f;
            public const float OndeAlpha = 0.95f;
            public const float OndeAspect = 5f;
            public const float EclairAlpha = 0.45f;
            public const float OndeRayon = 0.8f;
            public const float OndeLargeur = 0.14f;
            public const float EchelleDesAutres = 0.6f;
            public const float ReculDesEffets = 2f;
            /// <summary>
            /// Dorure stops rise from 0.18 through 0.86 to 1.14, so DorureFin goes past 1;
            /// DorureAlpha is listed between them.
            /// </summary>
            public const float DorureDebut = 0.18f;
            public const float DorureMilieu = 0.86f;
            public const float DorureAlpha = 0.5f;
            public const float DorureFin = 1.14f;
            public const float InclinaisonDesEffets = 45f;
            /// <summary>
            /// Integer values, unlike the floats around them: an order of 32 and 10 arrival sparks.
            /// </summary>
            public const int OrdreDesEffets = 32;
            public const int EtincellesDArrivee = 10;
            public static readonly Color LumiereDuVainqueur = Hex("#FFD35A", 1f);
        }
    }
}
