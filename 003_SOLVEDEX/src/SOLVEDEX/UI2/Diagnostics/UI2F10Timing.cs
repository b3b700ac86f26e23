/*
 * Measures when scale and selection changes reach a TextMeshPro label's transform and mesh.
 * Appliquer reads the cached SOLVEDEX_F10_TIMING instruction <mode>:<site>:<value>, resolves the
 * site through UI2F10Force.Trouver, then delegates to SousEchelle, which scales the label's scale
 * ancestor for one frame, or to SousSelection, which selects the ancestor button for a given
 * number of frames. Both write their report to Journal, after which Appliquer yields the rest
 * frames and logs it. PremierUv0W reads uv0.w of the first visible glyph, or NaN when there is
 * none.
 */
using System;
using System.Collections;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2.Diagnostics
{
    /// <summary>SOLVEDEX_F10_TIMING — outil de MESURE DU CALENDRIER, consigne
    /// &lt;mode&gt;:&lt;site&gt;:&lt;valeur&gt;. Mode "echelle" : multiplie l'echelle locale de l'ancetre
    /// d'echelle du libelle pendant une frame et releve lossyScale et uv0.w. Modes "selection" et
    /// "selection-tenue" : selectionne le bouton ancetre pendant &lt;valeur&gt; frames, releve
    /// lossyScale, couleur et uv0.w, puis rend (ou non, en mode tenu) le focus d'avant.
    ///
    /// Mode desarme (defaut) : ZERO comportement. Mode arme :
    /// <see cref="TimingEnvironmentVariable"/>.</summary>
    public static class UI2F10Timing
    {
        /// <summary>
        /// The second colon field of this instruction is also read by
        /// UI2F10Force.EtatReellementPorte as the site.
        /// </summary>
        public const string TimingEnvironmentVariable = "SOLVEDEX_F10_TIMING";
        public const string ReposEnvironmentVariable = "SOLVEDEX_F10_TIMING_REPOS";

        public const string Tag = "UI2_F10_TIMING";

        /// <summary>
        /// Default count of frames waited after a measurement; overridden by
        /// SOLVEDEX_F10_TIMING_REPOS when that holds a non-negative integer.
        /// </summary>
        private const int ReposParDefaut = 30;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static int arme = -1;
        private static string consigne = string.Empty;
        private static string journal = string.Empty;

        public static bool Arme
        {
            get
            {
                if (arme < 0)
                {
                    consigne = UI2Dev.ReadGuardedEnvironmentVariable(TimingEnvironmentVariable);
                    arme = string.IsNullOrEmpty(consigne) ? 0 : 1;
                }

                return arme == 1;
            }
        }

        public static string Consigne
        {
            get
            {
                _ = Arme;
                return consigne ?? string.Empty;
            }
        }

        public static string Journal => journal;

        public static void ResetForTests()
        {
            arme = -1;
            consigne = string.Empty;
            journal = string.Empty;
        }

        /// <summary>
        /// Read from the environment on every access; a negative or non-numeric value falls back to
        /// 30.
        /// </summary>
        private static int Repos
        {
            get
            {
                string raw = UI2Dev.ReadGuardedEnvironmentVariable(ReposEnvironmentVariable);
                return !string.IsNullOrEmpty(raw)
                    && int.TryParse(raw, NumberStyles.Integer, Inv, out int value)
                    && value >= 0
                        ? value
                        : ReposParDefaut;
            }
        }

        /// <summary>
        /// Coroutine; every refusal sets Journal, logs an error and stops before any rest frames,
        /// and on success the final log is written only after the rest frames.
        /// </summary>
        public static IEnumerator Appliquer()
        {
            if (!Arme)
            {
                yield break;
            }

            // Fields beyond the third are ignored; a decimal value such as 1.2 must use a point,
            // since parsing uses the invariant culture.
            string[] morceaux = Consigne.Split(':');
            if (morceaux.Length < 3)
            {
                journal = "REFUS consigne=" + Consigne + " (attendu <mode>:<site>:<valeur>)";
                Debug.LogError("[BBBUI2] " + Tag + " " + journal);
                yield break;
            }

            string mode = morceaux[0].Trim();
            string site = morceaux[1].Trim();
            string argument = morceaux[2].Trim();
            // Null covers both a missing and an ambiguous site, as Trouver refuses to pick among
            // several labels.
            TMP_Text cible = UI2F10Force.Trouver(site);
            if (cible == null)
            {
                journal = "REFUS site=" + site + " introuvable ou ambigu";
                Debug.LogError("[BBBUI2] " + Tag + " " + journal);
                yield break;
            }

            if (mode == "echelle")
            {
                // The scale factor must parse as a strictly positive float, for example
                // echelle:Titre:1.2.
                if (!float.TryParse(argument, NumberStyles.Float, Inv, out float facteur) || facteur <= 0f)
                {
                    journal = "REFUS echelle=" + argument;
                    Debug.LogError("[BBBUI2] " + Tag + " " + journal);
                    yield break;
                }

                yield return SousEchelle(cible, site, facteur);
            }
            else if (mode == "selection" || mode == "selection-tenue")
            {
                // In selection modes the value is a frame count, and 0 measures in the same frame
                // the selection was set.
                if (!int.TryParse(argument, NumberStyles.Integer, Inv, out int offset) || offset < 0)
                {
                    journal = "REFUS offset=" + argument;
                    Debug.LogError("[BBBUI2] " + Tag + " " + journal);
                    yield break;
                }

                yield return SousSelection(cible, site, offset, mode == "selection-tenue");
            }
            else
            {
                journal = "REFUS mode=" + mode + " inconnu";
                Debug.LogError("[BBBUI2] " + Tag + " " + journal);
                yield break;
            }

            // Reached only after a sub-coroutine ran; a sub-coroutine that refused still leads
            // here, and its REFUS journal is then logged with Debug.Log.
            int repos = Repos;
            for (int i = 0; i < repos; i++)
            {
                yield return null;
            }

            Debug.Log("[BBBUI2] " + Tag + " " + journal + " reposFrames=" + repos.ToString(Inv) + " frame=" + Time.frameCount.ToString(Inv));
        }

        /// <summary>
        /// Prefers the CibleDEchelle of the nearest UI2ButtonStyle above the label, including
        /// inactive ones; otherwise the parent, or the label itself at the root.
        /// </summary>
        private static Transform AncetreDEchelle(TMP_Text t)
        {
            UI2ButtonStyle style = t.GetComponentInParent<UI2ButtonStyle>(true);
            return style != null && style.CibleDEchelle != null
                ? style.CibleDEchelle
                : (t.transform.parent != null ? t.transform.parent : t.transform);
        }

        /// <summary>
        /// Scales the ancestor, measures after one frame, restores the original scale and waits one
        /// more frame before writing the report.
        /// </summary>
        private static IEnumerator SousEchelle(TMP_Text t, string site, float s)
        {
            Transform racine = AncetreDEchelle(t);

            // Echelle posee le temps d'une frame, mesure, puis echelle d'origine rendue.
            Vector3 avant = racine.localScale;
            // Only X and Y are multiplied, so for s 1.2 a scale of (1,1,1) becomes (1.2,1.2,1).
            racine.localScale = new Vector3(avant.x * s, avant.y * s, avant.z);
            // Waiting one frame lets the new scale be seen by the frame's normal processing before
            // it is measured.
            yield return null;
            float lsPendant = t.transform.lossyScale.y;
            // Forcing a reparse rebuilds the mesh while the scale is still applied, so the uv0.w
            // read next is the one baked under that scale.
            t.ForceMeshUpdate(false, true);
            float uvPendant = PremierUv0W(t);
            // The original scale is restored before the second wait, so the "apres" value shows
            // whether the label returns to its resting lossy scale.
            racine.localScale = avant;
            yield return null;
            journal = "mode=echelle site=" + site + " s=" + s.ToString("R", Inv) +
                " lossyScaleY pendant=" + lsPendant.ToString("R", Inv) +
                " apres=" + t.transform.lossyScale.y.ToString("R", Inv) +
                " uv0w cuit=" + uvPendant.ToString("R", Inv);
        }

        /// <summary>
        /// Selects the nearest UI2ButtonStyle ancestor through the current EventSystem, waits
        /// offset frames, then records lossy Y scale, component colour and uv0.w.
        /// </summary>
        private static IEnumerator SousSelection(TMP_Text t, string site, int offset, bool tenue)
        {
            EventSystem es = EventSystem.current;
            UI2ButtonStyle style = t.GetComponentInParent<UI2ButtonStyle>(true);
            GameObject bouton = style != null ? style.gameObject : null;
            if (es == null || bouton == null)
            {
                journal = "REFUS selection site=" + site + (es == null ? " (pas d'EventSystem)" : " (pas d'UI2ButtonStyle ancetre)");
                Debug.LogError("[BBBUI2] " + Tag + " " + journal);
                yield break;
            }

            // Stored so the earlier focus, possibly none, can be given back after the measurement.
            GameObject focusAvant = es.currentSelectedGameObject;
            es.SetSelectedGameObject(bouton);
            // With offset 3 the measurement is taken three frames after the selection was set.
            for (int i = 0; i < offset; i++)
            {
                yield return null;
            }

            float lsPendant = t.transform.lossyScale.y;
            Color32 couleur = ((Graphic)t).color;
            t.ForceMeshUpdate(false, true);
            float uv = PremierUv0W(t);
            // In the held mode the button stays selected after the measurement, while focusRendu
            // still names the earlier focus.
            if (!tenue)
            {
                es.SetSelectedGameObject(focusAvant);
            }

            journal = "mode=selection" + (tenue ? "-tenue" : string.Empty) + " site=" + site + " offset=" + offset.ToString(Inv) +
                " lossyScaleY pendant=" + lsPendant.ToString("R", Inv) +
                " couleur pendant=" + ((Color32)couleur).ToString() +
                " uv0w cuit=" + uv.ToString("R", Inv) +
                " focusRendu=" + (focusAvant == null ? "(aucun)" : focusAvant.name);
        }

        /// <summary>
        /// Returns NaN when textInfo is missing or no character is visible, which the reports print
        /// as NaN.
        /// </summary>
        private static float PremierUv0W(TMP_Text t)
        {
            TMP_TextInfo info = t.textInfo;
            if (info == null)
            {
                return float.NaN;
            }

            for (int i = 0; i < info.characterCount; i++)
            {
                if (info.characterInfo[i].isVisible)
                {
                    return info.meshInfo[info.characterInfo[i].materialReferenceIndex]
                        .uvs0[info.characterInfo[i].vertexIndex].w;
                }
            }

            return float.NaN;
        }
    }
}
