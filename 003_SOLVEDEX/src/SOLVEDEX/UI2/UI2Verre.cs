/*
 * Runs the frosted-glass UI effect from one static hub. Tuning values are read by Reglage, which
 * tries a matrix override, then an environment variable, then the asset default; PoserLesReglages
 * clamps them and publishes them as shader globals. The class also keeps a registry of glass
 * cameras and decides whether the effect is on, checking a non-finite-asset latch, then a test
 * gate, then the environment, then the metrics. NeutraliserLesGlobales and Eteindre switch the
 * capture globals off, and Eteindre also turns off the consumers. It builds procedural test
 * patterns, can move glass materials onto grab-pass shaders, and Installer adds the carrier
 * component to a camera.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// UI 2.0 — le verre dépoli réel.
    ///
    /// Le porteur de l'effet vit sur le GameObject de la caméra qui rend le
    /// monde. Le matériau UI ne met en route l'effet que s'il voit la mention
    /// globale publiée par cette page.
    /// </summary>
    public static class UI2Verre
    {
        /// <summary>
        /// Shader.SetGlobal* binds values by property name, so any shader reading one of these
        /// globals must use exactly the same string.
        /// </summary>
        public const string TextureGlobale = "_UI2VerreTex";
        public const string SceneTextureGlobale = "_UI2SceneTex";
        public const string ActifGlobale = "_UI2VerreActif";
        public const string LiquideTextureGlobale = "_UI2VerreLiquideTex";
        public const string LiquideActifGlobale = "_UI2VerreLiquideActif";
        public const string UneLectureGlobale = "_UI2VerreUneLecture";
        /// <summary>
        /// These suffixes go through Reglage, which looks for the environment variable
        /// PrefixeDeReglage plus the suffix, for example SOLVEDEX_UI2_VERRE_PRECISION.
        /// </summary>
        public const string SuffixePrecision = "PRECISION";
        public const string SuffixeHabit = "HABIT";
        public const float HabitNeutre = 0f;
        public const string OpaciteGlobale = "_UI2VerreOpacite";
        public const string CouvertureGlobale = "_UI2VerreCouverture";
        public const string LumiereGlobale = "_UI2VerreLumiere";
        public const string GainGlobale = "_UI2VerreGain";
        public const string SaturationGlobale = "_UI2VerreSat";
        public const string DetailCorpsGlobale = "_UI2VerreDetailCorps";
        public const string LentilleGlobale = "_UI2VerreLentillePx";
        public const string RefractionGlobale = "_UI2VerreRefractionPx";
        public const string RayonCoinGlobale = "_UI2VerreRayonCoinPx";
        public const string LisereGlobale = "_UI2VerreLiserePx";
        public const string LisereForceGlobale = "_UI2VerreLisereForce";
        public const string LisereOmbreGlobale = "_UI2VerreLisereOmbre";
        public const string TeinteGlobale = "_UI2VerreTeinte";
        public const float TeinteRapportMaximum = 3f;
        public const float TeinteLuminancePlancher = 0.001f;
        public const float TeinteConservationPlancher = 0.0001f;
        public const string LentillePicGlobale = "_UI2VerreLentillePicPx";
        public const string DetailNetGlobale = "_UI2VerreDetailNet";
        public const string SpeculaireGlobale = "_UI2VerreSpeculaire";
        public const string ExpoKGlobale = "_UI2VerreExpoK";
        public const string GrossissementGlobale = "_UI2VerreGrossissementDelta";
        public const string GrossissementMaxGlobale = "_UI2VerreGrossissementMaxPx";
        public const string FlouCorpsGlobale = "_UI2VerreFlouCorps";
        public const string AberrationGlobale = "_UI2VerreAberration";
        public const string SeuilChromatiqueGlobale = "_UI2VerreChromatiqueSeuil";
        public const string HighlightDiagGlobale = "_UI2VerreHighlightDiag";
        public const string HighlightExpoGlobale = "_UI2VerreHighlightExpo";
        public const string GlareLargeurGlobale = "_UI2VerreGlareLargeurPx";
        public const string RelevementGlobale = "_UI2VerreRelevement";
        public const string DitherGlobale = "_UI2VerreDither";
        public const string RectMinGlobale = "_UI2VerreRectMin";
        public const string RectMaxGlobale = "_UI2VerreRectMax";
        public const string RectActifGlobale = "_UI2VerreRectActif";
        public const string RectRayonGlobale = "_UI2VerreRectRayonPx";
        public const string RectTag = "UI2_VERRE_RECT";
        public const string RayonGrabGlobale = "_UI2VerreRayonGrab";
        public const string ShaderFlou = "Hidden/SOLVEDEX/UI2/VerreFlou";
        public const string CheminResourceFlou = "UI2/Shaders/UI2VerreFlou";
        public const string ShaderVerre = "SOLVEDEX/UI2/VerreDepoli";
        /// <summary>
        /// VariableDEnvironnement is the on/off switch read by LireLEnvironnement. PrefixeDeReglage
        /// is put in front of every tuning suffix that Reglage looks up.
        /// </summary>
        public const string VariableDEnvironnement = "SOLVEDEX_UI2_VERRE";
        public const string PrefixeDeReglage = "SOLVEDEX_UI2_VERRE_";
        public const string ReglagesTag = "UI2_VERRE_REGLAGES";
        public const string InstalleTag = "UI2_VERRE_INSTALLE";
        public const string SondeTag = "UI2_VERRE_SONDE";
        public const string EchecTag = "UI2_VERRE_ECHEC";
        public const string EtatTag = "UI2_VERRE_ETAT";
        /// <summary>
        /// PointDeCaptureEnVigueur logs this text as the detail when the injection setting asks for
        /// point 1 or 2.
        /// </summary>
        public const string RefusPointImpossible = "point-publie-apres-son-consommateur";
        public const PointDeCapture PointCanonique = PointDeCapture.AvantLUI;
        public const string SuffixeInjection = "INJECTION";
        public const string RefusTag = "UI2_VERRE_REFUS";

        public enum Cadence
        {
            Continu = 0,
            Gele = 1
        }

        /// <summary>
        /// The enum has a single member, 0. PointDeCaptureEnVigueur refuses any other integer it
        /// reads.
        /// </summary>
        public enum PointDeCapture { AvantLUI = 0 }

        /// <summary>
        /// Holds the last invalid injection value that was logged, so a bad value repeated on every
        /// call is logged only once. int.MinValue means nothing has been logged; reading a valid
        /// value resets it, so the same bad value is logged again if it comes back later.
        /// </summary>
        static int pointInvalideSignale = int.MinValue;

        public static float DernierePrecisionPosee { get; private set; }
        public static float DernierHabitPose { get; private set; }

        public static PointDeCapture DernierPointDeCapture { get; private set; }

        /// <summary>
        /// Une valeur inconnue est signalée une fois puis remplacée par le point
        /// canonique.
        /// </summary>
        public static PointDeCapture PointDeCaptureEnVigueur(PointDeCapture parDefaut)
        {
            // Reglage returns a float, and rounding gives the integer to test. A setting of 0.4
            // rounds to 0 and is accepted; 0.6 rounds to 1 and is refused. A non-finite value has
            // already been replaced inside Reglage.
            int valeur = Mathf.RoundToInt(Reglage(SuffixeInjection, (int)parDefaut));
            PointDeCapture point;
            if (valeur == (int)PointDeCapture.AvantLUI)
            {
                point = (PointDeCapture)valeur;
                pointInvalideSignale = int.MinValue;
            }
            else
            {
                if (pointInvalideSignale != valeur)
                {
                    pointInvalideSignale = valeur;
                    // A value of 1 or 2 is reported with RefusPointImpossible; any other value,
                    // such as 7, is reported as point-inconnu.
                    string detail = (valeur == 1 || valeur == 2) ? RefusPointImpossible : "point-inconnu";
                    Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC variable=SOLVEDEX_UI2_VERRE_INJECTION valeur=" + valeur +
                        " detail=" + detail + " attendu=0 consequence=point-par-defaut-conserve");
                }
                // The refusal branch also falls back to AvantLUI, so every branch ends with
                // AvantLUI.
                point = PointDeCapture.AvantLUI;
            }
            // The chosen point is kept for instrumentation before it is returned.
            DernierPointDeCapture = point;
            return point;
        }

        /// <summary>
        /// The argument is not read: the single capture point always maps to
        /// BeforeRenderingTransparents.
        /// </summary>
        public static RenderPassEvent EvenementDuPoint(PointDeCapture point)
        {
            return RenderPassEvent.BeforeRenderingTransparents;
        }

        /// <summary>
        /// Registry of cameras that carry the effect. A destroyed Unity object compares equal to
        /// null through Unity's overloaded ==, and that is how Nettoyer finds dead entries.
        /// </summary>
        static readonly List<Camera> CamerasDeVerre = new List<Camera>();

        /// <summary>Le nombre de caméras de verre — le journal et l'instrumentation.</summary>
        public static int NombreDeCamerasDeVerre { get { Nettoyer(); return CamerasDeVerre.Count; } }

        /// <summary>
        /// La caméra est-elle une caméra de verre ? Le test identifie l'instance.
        /// </summary>
        public static bool EstCameraDeVerre(Camera camera)
        {
            if (camera == null) return false;
            // ReferenceEquals matches only the same instance and ignores Unity's destroyed-object
            // equality.
            for (int canal = 0; canal < CamerasDeVerre.Count; canal++)
                if (ReferenceEquals(CamerasDeVerre[canal], camera)) return true;
            return false;
        }

        public static void DeclarerLaCamera(Camera camera)
        {
            if (camera == null) return;
            // Dead entries are pruned first. The membership check keeps the list free of
            // duplicates, so declaring the same camera twice leaves one entry.
            Nettoyer();
            if (!EstCameraDeVerre(camera)) CamerasDeVerre.Add(camera);
        }

        public static void RetirerLaCamera(Camera camera)
        {
            // Iterating backwards lets RemoveAt run without skipping the next element. The same
            // pass also drops any destroyed cameras.
            for (int i = CamerasDeVerre.Count - 1; i >= 0; i--)
                if (CamerasDeVerre[i] == null || ReferenceEquals(CamerasDeVerre[i], camera)) CamerasDeVerre.RemoveAt(i);
        }

        /// <summary>
        /// Les caméras détruites quittent la liste.
        /// </summary>
        static void Nettoyer()
        {
            // Iterating backwards keeps RemoveAt from skipping elements.
            for (int i = CamerasDeVerre.Count - 1; i >= 0; i--)
                if (CamerasDeVerre[i] == null) CamerasDeVerre.RemoveAt(i);
        }

        /// <summary>Les identifiants des caméras de verre — la propriété testée.</summary>
        public static List<int> IdentifiantsDesCamerasDeVerre()
        {
            // Pruning first means GetInstanceID is called only on cameras that are still alive.
            Nettoyer();
            List<int> ids = new List<int>();
            for (int i = 0; i < CamerasDeVerre.Count; i++) ids.Add(CamerasDeVerre[i].GetInstanceID());
            return ids;
        }

        public static void OublierLesCameras()
        {
            // Only the registry is emptied; any UI2VerreDepoli components already added to cameras
            // stay in place.
            CamerasDeVerre.Clear();
        }

        public static string DernierRefusDeProduction { get; private set; }

        /// <summary>
        /// Une capture n'a pu être produite : les globales sont REMISES à zéro.
        /// </summary>
        public static void NeutraliserLesGlobales(string motif)
        {
            // Clears only the capture flags and textures. Unlike Eteindre, it leaves the rect
            // globals and the consumer materials alone.
            Shader.SetGlobalFloat(UI2Verre.ActifGlobale, 0f);
            Shader.SetGlobalTexture(UI2Verre.TextureGlobale, null);
            Shader.SetGlobalTexture(UI2Verre.SceneTextureGlobale, null);
            Shader.SetGlobalFloat(UI2Verre.LiquideActifGlobale, 0f);
            Shader.SetGlobalTexture(UI2Verre.LiquideTextureGlobale, null);
            Shader.SetGlobalFloat(UI2Verre.UneLectureGlobale, 0f);
            // A null motif is stored as an empty string, so DernierRefusDeProduction is never null
            // after this call.
            DernierRefusDeProduction = motif ?? string.Empty;
            // A warning is logged only when the motif differs from the last one logged, so the
            // same refusal repeated every frame logs once. An empty motif updates the memory but
            // logs nothing.
            if (refusJournalise != DernierRefusDeProduction)
            {
                refusJournalise = DernierRefusDeProduction;
                if (DernierRefusDeProduction.Length > 0)
                {
                    Debug.LogWarning("[BBBUI2] UI2_VERRE_REFUS detail=" + DernierRefusDeProduction +
                        " consequence=globales-neutralisees-le-jeu-rend-l-etat-A");
                }
            }
        }

        /// <summary>
        /// Une capture a été posée avec succès : le refus n'est plus d'actualité,
        /// et le premier refus du PROCHAIN cas doit être signalé.
        /// </summary>
        public static void ProductionReussie()
        {
            // Clearing both values re-arms the log. For example: refusal "x" is logged, a second
            // "x" is silent, then a success, then "x" is logged again.
            DernierRefusDeProduction = string.Empty;
            refusJournalise = string.Empty;
        }
        /// <summary>
        /// The last refusal motif that was written to the log; NeutraliserLesGlobales compares
        /// against it.
        /// </summary>
        static string refusJournalise = string.Empty;

        /// <summary>
        /// Holds whatever texture PoserLaMire was given, null included; this class does not destroy
        /// it.
        /// </summary>
        public static Texture2D MirePosee { get; private set; }

        public static void PoserLaMire(Texture2D mire)
        {
            MirePosee = mire;
        }

        /// <summary>
        /// A test gate that takes priority over the environment and the metrics in EstActif.
        /// </summary>
        static Func<bool> overrideDeBanc;
        /// <summary>
        /// Checked first by Reglage for every suffix; null turns the override off.
        /// </summary>
        static Dictionary<string, float> surchargeDeMatrice;
        public const float ReglageNeutreDeSecours = 0f;
        /// <summary>
        /// Suffix of the first setting whose asset default was non-finite. While it is non-null,
        /// EstActif returns false.
        /// </summary>
        static string assetNonFini;
        /// <summary>
        /// Caches the environment variable name for each suffix, so the string is concatenated only
        /// once per suffix.
        /// </summary>
        static readonly Dictionary<string, string> nomsDeReglage = new Dictionary<string, string>();

        public static void OverrideForTests(Func<bool> gate)
        {
            overrideDeBanc = gate;
        }

        public static bool CommandBufferInterditParSrp
        {
            // True whenever a scriptable render pipeline asset is active. EchangerPourLePlanB1
            // refuses to run in that case.
            get { return GraphicsSettings.currentRenderPipeline != null; }
        }

        public static bool EstActif
        {
            get
            {
                // The checks run in this order: a non-finite asset latch, then the test gate, then
                // the environment variable, then the metrics.
                if (assetNonFini != null) return false;
                Func<bool> porte = overrideDeBanc;
                if (porte != null)
                {
                    try
                    {
                        return porte();
                    }
                    catch (Exception)
                    {
                        // A gate that throws counts as off rather than passing the exception to
                        // the caller.
                        return false;
                    }
                }
                bool? environnement = LireLEnvironnement();
                // With no variable set, or a value that cannot be read, the metrics decide.
                if (!environnement.HasValue) return UI2Metrics.Current.verreActif;
                return environnement.GetValueOrDefault();
            }
        }

        public static bool? LireLEnvironnement()
        {
            return Interpreter(UI2Dev.ReadGuardedEnvironmentVariable(VariableDEnvironnement));
        }

        public static bool? Interpreter(string brut)
        {
            // Null or empty means no opinion, and EstActif then falls back to the metrics.
            if (string.IsNullOrEmpty(brut)) return null;
            // Trimming and lower-casing make " ON " count as true. Anything outside the two lists,
            // such as "yes", is logged and gives null.
            string valeur = brut.Trim().ToLowerInvariant();
            if (valeur == "1" || valeur == "on" || valeur == "true" || valeur == "oui") return true;
            if (valeur == "0" || valeur == "off" || valeur == "false" || valeur == "non") return false;
            Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC variable=SOLVEDEX_UI2_VERRE valeur=" + brut +
                " attendu=1/0/on/off/true/false consequence=valeur-ignoree");
            return null;
        }

        public static void Eteindre()
        {
            // Clears everything NeutraliserLesGlobales clears plus the rect globals, then switches
            // each consumer off. It does not change DernierRefusDeProduction.
            Shader.SetGlobalFloat(UI2Verre.ActifGlobale, 0f);
            Shader.SetGlobalTexture(UI2Verre.TextureGlobale, null);
            Shader.SetGlobalTexture(UI2Verre.SceneTextureGlobale, null);
            Shader.SetGlobalFloat(UI2Verre.LiquideActifGlobale, 0f);
            Shader.SetGlobalTexture(UI2Verre.LiquideTextureGlobale, null);
            Shader.SetGlobalFloat(UI2Verre.UneLectureGlobale, 0f);
            Shader.SetGlobalFloat(UI2Verre.RectActifGlobale, 0f);
            Shader.SetGlobalFloat(UI2Verre.RectRayonGlobale, 0f);
            UI2VerreRectEcran.AccorderLesMateriaux(false);
            UI2VerrePanneau.Accorder(false);
            UI2VitreInset.Accorder(false);
            UI2CadreOuvert.Accorder(false);
            UI2CoucheModale.Demonter("chaine-eteinte");
        }

        /// <summary>
        /// EtiquetteDeMatrice labels the current matrix override. EtiquetteDocumentee is set by
        /// MarquerReglagesPublies and cleared whenever the matrix label changes.
        /// </summary>
        public static string EtiquetteDeMatrice { get; private set; }
        public static string EtiquetteDocumentee { get; private set; }

        public static void MarquerReglagesPublies(string etiquette)
        {
            EtiquetteDocumentee = etiquette ?? string.Empty;
        }

        public static void SurchargerLaMatrice(Dictionary<string, float> valeurs, string etiquette)
        {
            // Only the dictionary reference is kept, so later changes the caller makes to it show
            // up in the next Reglage calls.
            surchargeDeMatrice = valeurs;
            // Null and empty labels count as equal. Only a real label change drops the provenance
            // and the documented label; calling again with the same label keeps both.
            if ((etiquette ?? string.Empty) != (EtiquetteDeMatrice ?? string.Empty))
            {
                UI2VerreRendererFeature.OublierLaProvenance();
                EtiquetteDocumentee = null;
            }
            EtiquetteDeMatrice = etiquette ?? string.Empty;
        }

        public static string AssetNonFiniDetecte { get { return assetNonFini; } }

        public static void OublierLAssetNonFini()
        {
            // Clearing the latch lets EstActif return true again. If an asset default is still
            // non-finite, the next Reglage call sets the latch again.
            assetNonFini = null;
        }

        /// <summary>
        /// Returns the value when it is finite. Otherwise it logs and returns the asset default; if
        /// that default is also non-finite, it records the first such suffix and returns 0.
        /// </summary>
        static float Fini(float valeur, string suffixe, string source, float parDefaut)
        {
            // A finite value returns here; the rest of the method handles NaN and infinity.
            if (!float.IsNaN(valeur) && !float.IsInfinity(valeur)) return valeur;
            Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC variable=SOLVEDEX_UI2_VERRE_" + suffixe + " source=" + source +
                " valeur=" + valeur.ToString(CultureInfo.InvariantCulture) + " attendu=nombre-fini consequence=valeur-ignoree");
            if (float.IsNaN(parDefaut) || float.IsInfinity(parDefaut))
            {
                // Only the first non-finite suffix is kept and logged; later ones still return 0
                // but log no second latch message.
                if (assetNonFini == null)
                {
                    assetNonFini = suffixe;
                    Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC variable=SOLVEDEX_UI2_VERRE_" + suffixe + " source=asset valeur=" +
                        parDefaut.ToString(CultureInfo.InvariantCulture) + " attendu=nombre-fini consequence=verre-eteint-le-jeu-rend-l-etat-A");
                }
                return 0f;
            }
            return parDefaut;
        }

        /// <summary>
        /// The lookup order is the matrix override first, then the environment variable with
        /// PrefixeDeReglage plus the suffix, then the asset default. For example, with no override
        /// and SOLVEDEX_UI2_VERRE_RAYON set to " 3.5 ", the result is 3.5.
        /// </summary>
        public static float Reglage(string suffixe, float parDefaut)
        {
            // The override wins even over an environment variable set for the same suffix.
            Dictionary<string, float> matrice = surchargeDeMatrice;
            float surcharge;
            if (matrice != null && matrice.TryGetValue(suffixe, out surcharge))
                return Fini(surcharge, suffixe, "matrice", parDefaut);
            string variable;
            if (!nomsDeReglage.TryGetValue(suffixe, out variable))
            {
                variable = PrefixeDeReglage + suffixe;
                nomsDeReglage.Add(suffixe, variable);
            }
            string brut = UI2Dev.ReadGuardedEnvironmentVariable(variable);
            // With no variable set, the asset default still goes through Fini, so a non-finite
            // default is caught here as well.
            if (string.IsNullOrEmpty(brut)) return Fini(parDefaut, suffixe, "asset", parDefaut);
            float lu;
            // Parsing uses the invariant culture without thousands separators. "1,5" fails, is
            // logged, and falls back to the asset default. "NaN" does parse, and Fini then rejects
            // it.
            if (float.TryParse(brut.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lu))
                return Fini(lu, suffixe, "environnement", parDefaut);
            Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC variable=SOLVEDEX_UI2_VERRE_" + suffixe + " valeur=" + brut +
                " attendu=nombre consequence=valeur-ignoree");
            return Fini(parDefaut, suffixe, "asset", parDefaut);
        }

        public const string MireSuffixe = "MIRE";
        public const string MireTag = "UI2_VERRE_MIRE";
        public const int MirePeriode = 32;

        public static string MireDemandee()
        {
            // Read directly rather than through Reglage, because the pattern is a name, not a
            // number.
            string valeur = UI2Dev.ReadGuardedEnvironmentVariable("SOLVEDEX_UI2_VERRE_MIRE");
            // Trimmed and lower-cased; an unset variable gives an empty string, and
            // FabriquerLaMire returns null for that.
            return string.IsNullOrEmpty(valeur) ? string.Empty : valeur.Trim().ToLowerInvariant();
        }

        public static Texture2D FabriquerLaMire(string nom, int largeur, int hauteur)
        {
            if (string.IsNullOrEmpty(nom)) return null;
            // Each dimension is raised to at least 4, so a 0×0 request gives a 4×4 texture.
            largeur = Mathf.Max(largeur, 4);
            hauteur = Mathf.Max(hauteur, 4);
            int motif;
            switch (nom)
            {
                case "verticale": motif = 0; break;
                case "diagonale": motif = 1; break;
                case "damier": motif = 2; break;
                case "rampe": motif = 3; break;
                case "rampe-x": motif = 4; break;
                case "rampe-d": motif = 6; break;
                // Code 5 has no case of its own in the pixel switch; it reaches the default
                // branch, which makes noise.
                case "bruit": motif = 5; break;
                default: motif = -1; break;
            }
            if (motif < 0)
            {
                Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC variable=SOLVEDEX_UI2_VERRE_MIRE valeur=" + nom +
                    " attendu=verticale|diagonale|damier|rampe|rampe-x|rampe-d|bruit consequence=aucune-mire-le-banc-tirerait-sur-le-decor");
                return null;
            }
            Color32[] pixels = new Color32[largeur * hauteur];
            // The fixed seed makes the noise the same on every call of the same size. The state
            // advances once per pixel in row order.
            uint graine = 2654435769u;
            const int pas = 8;
            for (int y = 0; y < hauteur; y++)
            {
                for (int x = 0; x < largeur; x++)
                {
                    int gris;
                    switch (motif)
                    {
                        case 0:
                            // One-pixel columns that alternate between grey levels 0 and 64.
                            gris = (x & 1) == 0 ? 0 : 64;
                            break;
                        case 1:
                            gris = ((x + y) & 1) == 0 ? 0 : 64;
                            break;
                        case 2:
                            // Cells 8 pixels wide. An odd column cell is 32; an even column cell
                            // is 8 or 64 depending on the row cell. For example, x=10 gives 32,
                            // and x=3, y=12 gives 64.
                            gris = ((x >> 3) & 1) == 0 ? (((y >> 3) & 1) == 0 ? 8 : 64) : 32;
                            break;
                        case 3:
                            // The modulo is taken before the multiply, so the ramp runs from 0 to
                            // 248 in steps of 8 and repeats every 32 rows. For example, y=33 gives
                            // 8.
                            gris = y % MirePeriode * pas;
                            break;
                        case 4:
                            gris = x % MirePeriode * pas;
                            break;
                        case 6:
                            // The same ramp along the diagonal: x=20, y=20 gives 40 % 32 * 8 = 64.
                            gris = (x + y) % MirePeriode * pas;
                            break;
                        default:
                            // An xorshift step; the low byte of the state becomes the grey level.
                            graine ^= graine << 13;
                            graine ^= graine >> 17;
                            graine ^= graine << 5;
                            gris = (int)(graine & 255u);
                            break;
                    }
                    byte octet = (byte)gris;
                    // Pixels are stored row by row, and Unity's SetPixels32 treats the first row
                    // as the bottom of the texture.
                    pixels[y * largeur + x] = new Color32(octet, octet, octet, 255);
                }
            }
            Texture2D mire = new Texture2D(largeur, hauteur, TextureFormat.RGBA32, false, false) { name = "UI2VerreMire-" + nom };
            // Point filtering and clamping keep the one-pixel stripes sharp at the edges.
            mire.filterMode = FilterMode.Point;
            mire.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture out of saved scenes and out of automatic
            // unloading, so whoever receives it has to destroy it.
            mire.hideFlags = HideFlags.HideAndDontSave;
            mire.SetPixels32(pixels);
            // Uploads without mipmaps and leaves the pixel data readable.
            mire.Apply(false, false);
            return mire;
        }

        /// <summary>
        /// The floor for the refraction cap; a REFRACTIONMAX setting can raise the cap but never
        /// lower it.
        /// </summary>
        public const float PlafondRefractionParDefaut = 8f;

        public static float DernierRayonPose { get; private set; }
        public static Vector4 DerniereLentillePosee { get; private set; }
        public static float DernierPlafondRefraction { get; private set; }
        public static float DerniereLumierePosee { get; private set; }
        public static Vector4 DernierProfilV8 { get; private set; }
        public static Vector4 DernierBordV8 { get; private set; }
        public static Vector2 DerniereSondeW8 { get; private set; }

        public static float DernierDetailCorpsPose { get; private set; }
        public static float DernierDitherPose { get; private set; }

        /// <summary>
        /// Each value goes through Reglage, is clamped, and is published as a global. The Dernier*
        /// properties keep the clamped values for inspection. The return order (opacity, gain,
        /// saturation, coverage) is not the order of publication.
        /// </summary>
        public static Vector4 PoserLesReglages(UI2Metrics m)
        {
            float opacite = Mathf.Clamp01(Reglage("OPACITE", m.verreOpacite));
            // Coverage is kept between 1 and 2, so an asset value of 0 is published as 1.
            float couverture = Mathf.Clamp(Reglage("COUVERTURE", m.verreCouverture), 1f, 2f);
            float lumiere = Mathf.Clamp(Reglage("LUMIERE", m.verreLumiere), 0, 0.3f);
            float gain = Mathf.Clamp(Reglage("GAIN", m.verreGain), 0, 1f);
            float sat = Mathf.Clamp01(Reglage("SAT", m.verreSaturation));
            Shader.SetGlobalFloat(UI2Verre.OpaciteGlobale, opacite);
            Shader.SetGlobalFloat(UI2Verre.CouvertureGlobale, couverture);
            Shader.SetGlobalFloat(UI2Verre.LumiereGlobale, lumiere);
            Shader.SetGlobalFloat(UI2Verre.GainGlobale, gain);
            Shader.SetGlobalFloat(UI2Verre.SaturationGlobale, sat);

            float detailCorps = Mathf.Clamp01(Reglage("DETAILCORPS", m.verreDetailCorps));
            Shader.SetGlobalFloat(DetailCorpsGlobale, detailCorps);
            DernierDetailCorpsPose = detailCorps;

            float rayonPx = Mathf.Clamp(Reglage("RAYON", m.verreRayonPx), 0.5f, 6f);
            Shader.SetGlobalFloat(UI2Verre.RayonGrabGlobale, rayonPx);

            float lentillePx = Mathf.Clamp(Reglage("LENTILLE", m.verreLentillePx), 0f, 48f);
            Shader.SetGlobalFloat(UI2Verre.LentilleGlobale, lentillePx);

            // A REFRACTIONMAX of 4 leaves the cap at 8; a value of 20 raises it to 20.
            float plafondRefractionEffectif = Mathf.Max(PlafondRefractionParDefaut, Reglage("REFRACTIONMAX", PlafondRefractionParDefaut));
            // With the default cap, an asset refraction of 12 is published as 8.
            float refractionPx = Mathf.Clamp(Reglage("REFRACTION", m.verreRefractionPx), 0f, plafondRefractionEffectif);
            Shader.SetGlobalFloat(UI2Verre.RefractionGlobale, refractionPx);

            float lentillePic = Mathf.Clamp(Reglage("LENTILLEPIC", m.verreLentillePicPx), 0f, 12f);
            Shader.SetGlobalFloat(UI2Verre.LentillePicGlobale, lentillePic);

            float detailNet = Mathf.Clamp01(Reglage("DETAILNET", m.verreDetailNet));
            Shader.SetGlobalFloat(UI2Verre.DetailNetGlobale, detailNet);
            Shader.SetGlobalFloat(UI2Verre.SpeculaireGlobale,
                Mathf.Clamp01(Reglage("SPECULAIRE", m.verreSpeculaire)));

            float rayonCoinPx = Mathf.Clamp(Reglage("RAYONCOIN", m.verreRayonCoinPx), 0f, 120f);
            Shader.SetGlobalFloat(UI2Verre.RayonCoinGlobale, rayonCoinPx);

            float lisere = Mathf.Clamp(Reglage("LISERE", m.verreLiserePx), 0f, 8f);
            Shader.SetGlobalFloat(UI2Verre.LisereGlobale, lisere);
            Shader.SetGlobalFloat(UI2Verre.LisereForceGlobale, Mathf.Clamp01(Reglage("LISEREFORCE", m.verreLisereForce)));
            Shader.SetGlobalFloat(UI2Verre.LisereOmbreGlobale, Mathf.Clamp01(Reglage("LISEREOMBRE", m.verreLisereOmbre)));

            float teinte = Mathf.Clamp01(Reglage("TEINTE", m.verreTeinte));
            Shader.SetGlobalFloat(UI2Verre.TeinteGlobale, teinte);

            float expoK = Mathf.Clamp(Reglage("EXPOK", m.verreExpoK), 0f, 8f);
            float grossissement = Mathf.Clamp(Reglage("GROSSISSEMENT", m.verreGrossissement), 0f, 0.5f);
            float grossissementMax = Mathf.Clamp(Reglage("GROSSISSEMENTMAX", m.verreGrossissementMaxPx), 0f, 512f);
            float flouCorps = Mathf.Clamp01(Reglage("FLOUCORPS", m.verreFlouCorps));
            float aberration = Mathf.Clamp(Reglage("ABERRATION", m.verreAberration), 0f, 0.5f);
            float seuilChromatique = Mathf.Clamp01(Reglage("CHROMASEUIL", m.verreSeuilChromatique));
            float highlightDiag = Mathf.Clamp01(Reglage("HIGHLIGHTDIAG", m.verreHighlightDiag));
            float highlightExpo = Mathf.Clamp(Reglage("HIGHLIGHTEXPO", m.verreHighlightExpo), 1f, 8f);
            float glareLargeur = Mathf.Clamp(Reglage("GLARELARGEUR", m.verreGlareLargeurPx), 0f, 16f);
            float relevement = Mathf.Clamp(Reglage("RELEVEMENT", m.verreRelevement), 0f, 0.2f);
            Shader.SetGlobalFloat(UI2Verre.ExpoKGlobale, expoK);
            Shader.SetGlobalFloat(UI2Verre.GrossissementGlobale, grossissement);
            Shader.SetGlobalFloat(UI2Verre.GrossissementMaxGlobale, grossissementMax);
            Shader.SetGlobalFloat(UI2Verre.FlouCorpsGlobale, flouCorps);
            Shader.SetGlobalFloat(UI2Verre.AberrationGlobale, aberration);
            Shader.SetGlobalFloat(UI2Verre.SeuilChromatiqueGlobale, seuilChromatique);
            Shader.SetGlobalFloat(UI2Verre.HighlightDiagGlobale, highlightDiag);
            Shader.SetGlobalFloat(UI2Verre.HighlightExpoGlobale, highlightExpo);
            Shader.SetGlobalFloat(UI2Verre.GlareLargeurGlobale, glareLargeur);
            Shader.SetGlobalFloat(UI2Verre.RelevementGlobale, relevement);
            float dither = Mathf.Clamp01(Reglage("DITHER", m.verreDither));
            Shader.SetGlobalFloat(UI2Verre.DitherGlobale, dither);
            DernierDitherPose = dither;
            // These packed vectors exist only for instrumentation; the same values were published
            // separately above.
            DernierProfilV8 = new Vector4(expoK, grossissement, grossissementMax, flouCorps);
            DernierBordV8 = new Vector4(aberration, highlightDiag, highlightExpo, relevement);
            DerniereSondeW8 = new Vector2(seuilChromatique, glareLargeur);

            // Precision and habit are clamped and recorded here but not published as shader
            // globals by this method.
            DernierePrecisionPosee = Mathf.Clamp01(Reglage(SuffixePrecision, m.verrePrecisionSource));
            DernierHabitPose = Mathf.Clamp01(Reglage(SuffixeHabit, m.verreHabitAuthore));

            DernierRayonPose = rayonPx;
            DerniereLentillePosee = new Vector4(lentillePx, lentillePic, refractionPx, detailNet);
            DernierPlafondRefraction = plafondRefractionEffectif;
            DerniereLumierePosee = lumiere;

            return new Vector4(opacite, gain, sat, couverture);
        }

        public const string CheminResourceGrab = "UI2/Shaders/UI2VerreGrab";
        public const string ShaderGrab = "SOLVEDEX/UI2/VerreGrab";
        public const string CheminResourceGrabParObjet = "UI2/Shaders/UI2VerreGrabParObjet";
        public const string ShaderGrabParObjet = "SOLVEDEX/UI2/VerreGrabParObjet";
        public const string PlanEnvironmentVariable = "SOLVEDEX_UI2_VERRE_PLAN";
        public const string PlanTag = "UI2_VERRE_PLAN";

        public static string PlanDemande()
        {
            string valeur = UI2Dev.ReadGuardedEnvironmentVariable(PlanEnvironmentVariable);
            if (string.IsNullOrEmpty(valeur)) return string.Empty;
            // Upper-casing makes "b1o" come back as "B1O"; any other text is logged and gives an
            // empty string.
            string code = valeur.Trim().ToUpperInvariant();
            if (code == "B1" || code == "B1O") return code;
            Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC variable=" + PlanEnvironmentVariable + " valeur=" + valeur +
                " attendu=B1|B1o consequence=valeur-ignoree");
            return string.Empty;
        }

        public static bool PlanB1Demande()
        {
            // PlanDemande has already rejected invalid text, so any non-empty result is B1 or B1O.
            return PlanDemande().Length > 0;
        }

        public static int EchangerPourLePlanB1()
        {
            // The swap needs camera command buffers, which are not available when a scriptable
            // pipeline is active, so it stops at once with zero swaps.
            if (CommandBufferInterditParSrp)
            {
                Debug.LogError("[BBBUI2] echec detail=commandbuffer-camera-non-supporte-en-SRP consequence=aucun-verre");
                return 0;
            }
            // Le plan choisit le chemin de capture, pas seulement une étiquette.
            string plan = PlanDemande();
            // An empty or "B1" plan selects the named grab shader; only "B1O" selects the
            // per-object one.
            bool b1o = plan == "B1O";
            string cheminResource = b1o ? CheminResourceGrabParObjet : CheminResourceGrab;
            string nomShader = b1o ? ShaderGrabParObjet : ShaderGrab;
            // A Resources asset is tried first; Shader.Find is the second chance, by shader name.
            Shader shader = Resources.Load<Shader>(cheminResource);
            if (shader == null) shader = Shader.Find(nomShader);
            if (shader == null)
            {
                Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC shader=" + nomShader + " detail=introuvable consequence=plan-B1-non-mesure");
                return 0;
            }
            int echanges = 0;
            // Inactive objects are included, so glass on hidden panels is switched as well.
            Image[] images = UnityEngine.Object.FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < images.Length; i++)
            {
                Material mat = images[i] != null ? images[i].material : null;
                // Only materials whose shader is the glass shader are changed. The count is the
                // number of Images whose material was switched.
                if (mat == null || mat.shader == null || mat.shader.name != UI2Verre.ShaderVerre) continue;
                mat.shader = shader;
                echanges++;
            }
            // Zero swaps is reported as an error because the capture would then be labelled B1
            // while still showing the default path.
            if (echanges == 0)
            {
                Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC plan=" + plan +
                    " detail=aucun-materiau-de-verre consequence=la-capture-rendrait-le-plan-A-sous-le-nom-du-plan-B1");
            }
            else
            {
                Debug.Log("[BBBUI2] UI2_VERRE_PLAN plan=" + plan + " materiaux=" + echanges +
                    " source=" + (b1o ? "GrabPass-ANONYME-par-objet" : "GrabPass-nomme-_UI2GrabTex"));
            }
            return echanges;
        }

        /// <summary>
        /// Rend le verre dépoli effectif sur la caméra (installation unique).
        /// </summary>
        public static UI2VerreDepoli Installer(Camera camera)
        {
            if (camera == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_VERRE_ECHEC detail=aucune-camera-d-ui consequence=aucun-verre-le-jeu-rend-l-etat-A");
                return null;
            }
            // The camera is registered before the component check, so calling this again on an
            // equipped camera still makes sure it is in the registry, and the registry blocks
            // duplicates.
            DeclarerLaCamera(camera);
            UI2VerreDepoli porteur = camera.GetComponent<UI2VerreDepoli>();
            // An existing carrier is returned silently; the install log is written only when a
            // component is added.
            if (porteur != null) return porteur;
            porteur = camera.gameObject.AddComponent<UI2VerreDepoli>();
            Debug.Log("[BBBUI2] UI2_VERRE_INSTALLE camera=" + camera.name +
                " masque=" + camera.cullingMask + " actif=" + (EstActif ? 1 : 0) + " voie=rendergraph");
            return porteur;
        }
    }
}
