/*
 * Holds the UI2 tuning values for layout, typography, animation and the glass effect as a
 * ScriptableObject, reached through the static Current property. Current loads the asset from
 * Resources on first use and caches it. If the load throws or returns null, it logs one error and
 * builds a hidden in-memory instance whose field initializers act as the defaults. OverrideCurrent
 * replaces the cached instance. TryGetNumber reads any public float, int or enum field by its
 * exact name through a reflection map that is built once and shared by all instances.
 */
namespace SOLVEDEX.UI2
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    using DG.Tweening;
    using UnityEngine;

    [CreateAssetMenu(fileName = "UI2Metrics", menuName = "SOLVEDEX/UI2/Metrics", order = 2)]
    public sealed class UI2Metrics : ScriptableObject
    {
        /// <summary>
        /// Path relative to a Resources folder, with no file extension, as Resources.Load expects.
        /// The same string is printed in the missing-asset log line.
        /// </summary>
        public const string ResourcePath = "UI2/UI2Metrics";
        public const string MissingAssetTag = "UI2_METRICS_ASSET_MISSING";

        /// <summary>
        /// Shared by every caller of Current. Unity's overloaded null check makes a destroyed
        /// instance count as null, so Current then loads again.
        /// </summary>
        private static UI2Metrics cached;
        /// <summary>
        /// Ensures the missing-asset error is logged only once until ResetReportingForTests clears
        /// it.
        /// </summary>
        private static bool missingAssetReported;
        private static Dictionary<string, FieldInfo> numberFields;
        /// <summary>
        /// Takes effect only while cached is null, so a test must first clear the cache with
        /// OverrideCurrent(null) before the fallback path can run.
        /// </summary>
        internal static bool ForceMissingAssetForTests;

        /// <summary>
        /// Returns the cached instance, or else resolves one once. A load exception and a null
        /// result are both routed to ReportMissingAsset; because the report fires only once, the
        /// exception's detail is the one that appears in the log.
        /// </summary>
        public static UI2Metrics Current
        {
            get
            {
                if (cached != null)
                {
                    return cached;
                }

                UI2Metrics metrics = null;
                try
                {
                    if (!ForceMissingAssetForTests)
                    {
                        metrics = Resources.Load<UI2Metrics>(ResourcePath);
                    }
                }
                catch (Exception erreurChargement)
                {
                    ReportMissingAsset(erreurChargement.GetType().Name + " " + erreurChargement.Message);
                }

                if (metrics == null)
                {
                    ReportMissingAsset("Resources.Load a rendu null");
                    // The fallback gets its values from the field initializers below. The two
                    // fields with product constants are set by hand because their declarations
                    // leave them at 0 and false.
                    metrics = ScriptableObject.CreateInstance<UI2Metrics>();
                    metrics.name = "UI2Metrics (defauts du code)";
                    // HideAndDontSave keeps the fallback out of the hierarchy and out of saved
                    // data. CurrentComesFromAsset relies on these flags to tell the fallback apart
                    // from a loaded asset.
                    metrics.hideFlags = HideFlags.HideAndDontSave;
                    metrics.regimeDeMouvement = RegimeDeMouvementProduit;
                    metrics.verreActif = VerreActifProduit;
                }

                cached = metrics;
                return cached;
            }
        }

        /// <summary>
        /// The fallback's HideAndDontSave includes every DontSave bit, so the masked test is
        /// non-zero and the property returns false. An instance passed to OverrideCurrent is judged
        /// by its own flags in the same way.
        /// </summary>
        public static bool CurrentComesFromAsset
        {
            get
            {
                UI2Metrics metrics = Current;
                return metrics != null && (metrics.hideFlags & (HideFlags.DontUnloadUnusedAsset | HideFlags.DontSave)) == 0;
            }
        }

        /// <summary>
        /// Takes effect immediately for all later Current reads. Passing null makes the next read
        /// run the load path again.
        /// </summary>
        public static void OverrideCurrent(UI2Metrics metrics)
        {
            cached = metrics;
        }

        /// <summary>
        /// Clears the once-only report flag and the forced-missing switch, but leaves the cached
        /// instance in place.
        /// </summary>
        public static void ResetReportingForTests()
        {
            missingAssetReported = false;
            ForceMissingAssetForTests = false;
        }

        /// <summary>
        /// Multiplies a font size by echelleTypo, and treats a zero or negative factor as "no
        /// scaling". Example: with echelleTypo 1.25, a size of 26 gives 32.5; with 0 it stays 26.
        /// </summary>
        public static float Echelonner(float taille)
        {
            float facteur = Current.echelleTypo;
            return facteur <= 0f ? taille : taille * facteur;
        }

        /// <summary>
        /// Name matching is ordinal and case-sensitive. A null, empty or unknown name returns false
        /// with value 0. Enum fields such as the Ease settings come back as their underlying
        /// numeric value. For example, "refusVibrato" yields 15 on the default instance.
        /// </summary>
        public bool TryGetNumber(string fieldName, out float value)
        {
            value = 0f;
            FieldInfo field;
            if (string.IsNullOrEmpty(fieldName) || !NumberFields.TryGetValue(fieldName, out field))
            {
                return false;
            }

            object raw = field.GetValue(this);
            if (raw is float)
            {
                value = (float)raw;
                return true;
            }

            if (raw is int)
            {
                value = (int)raw;
                return true;
            }

            if (raw != null && raw.GetType().IsEnum)
            {
                value = Convert.ToSingle(raw);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lists every name that TryGetNumber accepts. The order of the names is the dictionary's
        /// and is not guaranteed.
        /// </summary>
        public static IEnumerable<string> ChampsNumeriques
        {
            get { return NumberFields.Keys; }
        }

        /// <summary>
        /// Built on first access and reused afterwards. It scans public instance fields and keeps
        /// float, int and enum types. bool fields such as verreActif are left out, so TryGetNumber
        /// rejects them.
        /// </summary>
        private static Dictionary<string, FieldInfo> NumberFields
        {
            get
            {
                if (numberFields != null)
                {
                    return numberFields;
                }

                Dictionary<string, FieldInfo> resultat =
                    new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
                FieldInfo[] champs = typeof(UI2Metrics).GetFields(BindingFlags.Instance | BindingFlags.Public);
                for (int i = 0; i < champs.Length; i++)
                {
                    if (champs[i].FieldType == typeof(float) || champs[i].FieldType == typeof(int)
                        || champs[i].FieldType.IsEnum)
                    {
                        resultat[champs[i].Name] = champs[i];
                    }
                }

                numberFields = resultat;
                return numberFields;
            }
        }

        /// <summary>
        /// Logs only the first call. A later failure with different detail stays silent until the
        /// flag is reset.
        /// </summary>
        private static void ReportMissingAsset(string detail)
        {
            if (missingAssetReported)
            {
                return;
            }

            missingAssetReported = true;
            Debug.LogError("[BBBUI2] " + MissingAssetTag + " path=" + ResourcePath
                + " detail=" + detail + " consequence=mesures-par-defaut-du-code-utilisees");
        }

        /// <summary>
        /// Each public float, int or enum field below can also be read by name through
        /// TryGetNumber. Renaming a field therefore changes that lookup key. Values stored in the
        /// asset take precedence over these initializers.
        /// </summary>
        public float escouadeActionHauteur = 32f;

        public float escouadeActionMarge = 12f;

        public float escouadeActionCorps = 14f;
        public float escouadePresenceTaille = 12f;
        // Ascenseur du defilement des vignettes : épaisseur de piste.
        public float collectionAscenseurLargeur = 8f;

        public float cosmetiqueMiniatureMarge = 16f;

        public float chatLobbyLargeur = 420f;

        public float chatLobbyHauteur = 260f;
        public float chatLobbyMarge = 16f;
        public float chatLobbyEcartIcone = 12f;
        public float chatLobbySaisieHauteur = 48f;
        public float chatLobbyEnvoiLargeur = 72f;
        public float chatLobbyCorps = 20f;
        public float chatLobbyHeureCorps = 14f;
        public float chatLobbyLigneHauteur = 30f;
        public float chatLobbyAuteurMax = 112f;
        public float chatLobbyHeureLargeur = 42f;

        public float chatLobbySeuilBas = 0.03f;

        /// <summary>
        /// An int, so TryGetNumber returns it converted to float.
        /// </summary>
        public int chatLobbyLongueurMaxi = 280;

        [Header("Reperes de releve")]
        public float echelleMaquette = 1.1483253f;

        [Header("Chrome d'ecran")]
        public float margeEcran = 46f;

        public float hauteurBandeau = 138f;
        public float hauteurNav = 88f;
        public float margeBasNav = 32f;
        public float insetCadre = 24f;
        public float gouttiere = 18f;
        public float gouttiereLarge = 40f;

        [Header("Filets et coins")]
        public float epaisseurFilet = 2f;

        public float rayonAngle = 12f;
        public float echelleCoinEcran = 0.625f;

        public float coinRailExterieur = 17.5f;
        public float coinRailEpaisseur = 4f;
        public float multiplicateurFiletCompact = 2.5f;

        [Header("Hauteurs de bouton par variante")]
        public float hauteurBoutonPrimaire = 176f;
        public float hauteurBoutonSecondaire = 92f;
        public float hauteurBoutonMini = 50f;
        public float hauteurOnglet = 58f;

        [Header("Typographie")]
        public float echelleTypo = 1f;

        public float plancherEncre = 18f;

        public float tailleTitreHeros = 92f;
        public float tailleTitreEcran = 44f;
        public float tailleTitreCarte = 30f;
        public float tailleCorps = 26f;
        public float tailleLibelle = 26f;
        public float tailleNote = 26f;

        /// <summary>
        /// The selection and validation timings below are durations paired with DOTween Ease
        /// curves. The refusal shake uses refusVibrato as an int count.
        /// </summary>
        [Header("Grammaire d'animation (reprise du jeu de base)")]
        public float selectionEchelleX = 1.2f;

        public float selectionDureeX = 0.16f;
        public float selectionEchelleY = 1.14f;
        public float selectionDureeY = 0.2f;
        public float validationEchelle = 0.66f;
        public float validationDuree = 0.2f;
        public float refusDuree = 0.4f;
        public int refusVibrato = 15;
        public float refusRepos = 0.5f;
        public Ease selectionEaseX = Ease.OutBack;
        public Ease selectionEaseY = Ease.OutSine;
        public Ease validationEase = Ease.OutBack;

        /// <summary>
        /// As the header states, every duration in this group is in seconds and not in frames.
        /// </summary>
        [Header("Couche d'animation (vague ANIM) — durees en SECONDES")]
        public float appuiEchelle = 0.97f;

        public float appuiDuree = 0.07f;
        public float relachementDuree = 0.12f;
        public Ease appuiEase = Ease.OutQuad;
        public Ease relachementEase = Ease.OutCubic;
        public float ecranEntreeDuree = 0.24f;
        public Ease ecranEntreeEase = Ease.OutCubic;
        public Ease ecranSortieEase = Ease.InCubic;
        public float ecranEchelleDepart = 0.98f;
        public float modaleVoileDuree = 0.16f;
        public Ease modaleVoileEase = Ease.OutQuad;
        public float modalePanneauDuree = 0.24f;
        public Ease modalePanneauEase = Ease.OutCubic;
        public float modaleEchelleDepart = 0.96f;
        public float modaleGlissementX = 48f;
        public float overlayDeJeuDuree = 0.09f;

        public float ceremonieHaloDuree = 0.55f;
        public float ceremonieSceneDuree = 0.45f;
        public float ceremoniePlaqueDuree = 0.35f;
        public float ceremonieActionsDuree = 0.25f;
        public float ceremoniePlaqueGlissementY = 34f;

        public float sortieRatio = 0.75f;

        public float curseurDuree = 0.09f;
        public Ease curseurEase = Ease.OutSine;

        public float focusLisereEpaisseurPx = 2f;

        public float focusLisereEntreeDuree = 0.1f;
        public float focusLisereSweepDuree = 0.2f;
        public float focusLisereSortieDuree = 0.05f;
        public Ease focusLisereEase = Ease.OutCubic;

        public float curseurDebord = 14f;

        public float curseurTaille = 15f;

        /// <summary>
        /// Left at 0 by the declaration. Only the code-built fallback receives
        /// RegimeDeMouvementProduit automatically; a loaded asset keeps whatever value it stores.
        /// </summary>
        public int regimeDeMouvement;
        public const int RegimeDeMouvementProduit = 1;

        [Header("Verre depoli (liquid glass, classe K)")]
        public bool verreActif;
        public const bool VerreActifProduit = true;

        public float verreRayonPx = 2f;

        public float verreOpacite = 0.85f;

        public float verreGain = 0.22f;

        public float verreSaturation = 0.7f;
        public float verreCouverture = 1.22f;
        public float verreLumiere = 0.02f;
        public float verrePrecisionSource = 1f;

        public float verreDither = 1f;

        public float verreBordFonduX = 0.16f;
        public float verreBordFonduY = 0.22f;

        public float verreDetailCorps;

        public float verreHabitAuthore;

        public int verreCadence;

        public float verreDetailNet = 0.7f;

        public float verreRayonCoinPx = 24f;

        /// <summary>
        /// Every field in this group has no initializer, so the code-built fallback holds 0 in all
        /// of them.
        /// </summary>
        [Header("Liquid glass : refraction de bord et lisere (vague V5B) — DOSE ZERO (Ravel 16/08)")]
        public float verreLentillePx;
        public float verreLentillePicPx;
        public float verreRefractionPx;
        public float verreLiserePx;
        public float verreLisereForce;
        public float verreLisereOmbre;
        public float verreSpeculaire;
        public float verreTeinte;
        public float verreGrossissement;
        public float verreAberration;

        [Header("Liquid glass : la signature des references de Ravel (vague V8)")]
        public float verreExpoK = 3f;

        public float verreGrossissementMaxPx = 96f;

        public float verreFlouCorps = 1f;

        public float verreSeuilChromatique = 0.63f;

        public float verreHighlightExpo = 1.8f;

        /// <summary>
        /// Written as the int literal 0, which is converted to float. TryGetNumber reports it as 0.
        /// </summary>
        public float verreHighlightDiag = 0;

        public float verreGlareLargeurPx;

        public float verreRelevement = 0.04f;
    }
}
