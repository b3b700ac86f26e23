/*
 * Triggers the UIManager zoom transient on shakeRoot and records, for one label, its lossy Y scale
 * at rest, at a chosen frame offset into the transient, and after the transient plus rest frames,
 * together with its first visible glyph's uv0.w during and after. Appliquer parses the cached
 * SOLVEDEX_F10_ZOOM instruction <site>:<offsetFrames>[:<scale>[:<duration>]], resolves the site
 * through UI2F10Force.Trouver, and sends every rejection through Refus, which sets Journal and
 * logs an error. The final report, including the during/rest scale ratio, is stored in Journal and
 * logged.
 */
using System;
using System.Collections;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2.Diagnostics
{
    /// <summary>SOLVEDEX_F10_ZOOM — declenche le zoom transitoire du UIManager legacy
    /// (UIManager.ZoomFrom, echelle EchelleParDefaut en DureeParDefaut par defaut) et releve,
    /// a une FRAME D'OFFSET DONNEE, lossyScale et uv0.w du site nomme, puis leurs valeurs
    /// une fois le transitoire fini et les frames de repos passees. Le site est resolu comme
    /// pour le levier F10 (UI2F10Force.Trouver, ambigu = rien).
    /// Refus journalise si aucun UIManager.shakeRoot n'est accessible.</summary>
    public static class UI2F10Zoom
    {
        public const string EnvironmentVariable = "SOLVEDEX_F10_ZOOM";
        public const string ReposEnvironmentVariable = "SOLVEDEX_F10_ZOOM_REPOS";

        public const string Tag = "UI2_F10_ZOOM";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Echelle et duree par defaut du transitoire.
        private const float EchelleParDefaut = 1.111f;
        /// <summary>
        /// Duration passed to ZoomFrom when the fourth field is absent; the same value, plus a
        /// margin, sets how long Appliquer waits for the transient to end.
        /// </summary>
        private const float DureeParDefaut = 0.15f;

        /// <summary>
        /// Frames waited after the transient when the rest variable is absent, invalid or negative.
        /// </summary>
        private const int ReposParDefaut = 30;

        private static int arme = -1;
        private static string consigne = string.Empty;
        private static string journal = string.Empty;

        public static bool Arme
        {
            get
            {
                if (arme < 0)
                {
                    consigne = UI2Dev.ReadGuardedEnvironmentVariable(EnvironmentVariable);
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
        /// Coroutine; each refusal stops it before the zoom is triggered, so a rejected instruction
        /// never changes the UI.
        /// </summary>
        public static IEnumerator Appliquer()
        {
            if (!Arme)
            {
                yield break;
            }

            // "Titre:3" gives offset 3 with the default scale 1.111 and duration 0.15;
            // "Titre:3:1.2:0.3" overrides both.
            string[] morceaux = Consigne.Split(':');
            if (morceaux.Length < 2)
            {
                Refus("consigne=" + Consigne + " (attendu <site>:<offsetFrames>[:<echelle>[:<duree>]])");
                yield break;
            }

            string site = morceaux[0].Trim();
            if (!int.TryParse(morceaux[1].Trim(), NumberStyles.Integer, Inv, out int offset) || offset < 0)
            {
                Refus("offset=" + morceaux[1]);
                yield break;
            }

            // The optional fields are checked in order, and an invalid or non-positive one refuses
            // the whole instruction rather than falling back to the default.
            float echelle = EchelleParDefaut;
            if (morceaux.Length > 2)
            {
                if (!float.TryParse(morceaux[2].Trim(), NumberStyles.Float, Inv, out echelle) || echelle <= 0f)
                {
                    Refus("echelle=" + morceaux[2]);
                    yield break;
                }
            }

            float duree = DureeParDefaut;
            if (morceaux.Length > 3)
            {
                if (!float.TryParse(morceaux[3].Trim(), NumberStyles.Float, Inv, out duree) || duree <= 0f)
                {
                    Refus("duree=" + morceaux[3]);
                    yield break;
                }
            }

            // The site is resolved only after all numeric fields are valid.
            TMP_Text cible = UI2F10Force.Trouver(site);
            if (cible == null)
            {
                Refus("site=" + site + " introuvable ou ambigu");
                yield break;
            }

            // Both the UIManager instance and its shakeRoot must be present, since the measurement
            // reads shakeRoot's scale during the transient.
            UIManager manager = Singleton<UIManager>.Instance;
            if (manager == null || manager.shakeRoot == null)
            {
                Refus("pas d'UIManager.shakeRoot — le zoom legacy n'a pas de porteur");
                yield break;
            }

            // Taken before the zoom starts and used as the denominator of the ratio in the report.
            float lsRepos = cible.transform.lossyScale.y;
            // Only the zoom is started here; the coroutine then counts frames on its own to reach
            // the measuring point.
            manager.ZoomFrom(echelle, duree);

            // With offset 0 the measurement is taken in the same frame as the ZoomFrom call.
            for (int i = 0; i < offset; i++)
            {
                yield return null;
            }

            // Mesure a la frame d'offset, pendant le transitoire.
            float lsPendant = cible.transform.lossyScale.y;
            float echelleZoomPendant = manager.shakeRoot.localScale.y;
            cible.ForceMeshUpdate(false, true);
            float uvPendant = PremierUv0W(cible);

            // Attente de la fin du transitoire en temps reel, puis frames de repos.
            float attente = duree + 0.1f;
            // Real time is used so the wait does not depend on the time scale; with a duration of
            // 0.15 s the coroutine yields until 0.25 s have passed.
            float t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < attente)
            {
                yield return null;
            }

            // Rest frames come after the timed wait, so the final values describe the settled
            // state.
            int repos = Repos;
            for (int i = 0; i < repos; i++)
            {
                yield return null;
            }

            // Read without a forced rebuild, so the final uv0.w is whatever the last normal mesh
            // update produced.
            float b = cible.transform.lossyScale.y;
            float c = PremierUv0W(cible);
            journal = "site=" + site + " offset=" + offset.ToString(Inv) + " echelle=" + echelle.ToString("R", Inv) +
                " duree=" + duree.ToString("R", Inv) +
                " lossyScaleY repos=" + lsRepos.ToString("R", Inv) + " pendant=" + lsPendant.ToString("R", Inv) +
                " apres=" + b.ToString("R", Inv) + " rapportPendant=" + (lsRepos > 0f ? lsPendant / lsRepos : float.NaN).ToString("R", Inv) +
                " zoomLocalY=" + echelleZoomPendant.ToString("R", Inv) +
                " uv0w cuit=" + uvPendant.ToString("R", Inv) + " final=" + c.ToString("R", Inv) +
                " reposFrames=" + repos.ToString(Inv) + " frame=" + Time.frameCount.ToString(Inv);
            Debug.Log("[BBBUI2] " + Tag + " " + journal);
        }

        /// <summary>
        /// Single exit for refusals: records "REFUS " plus the reason in Journal and logs it as an
        /// error.
        /// </summary>
        private static void Refus(string quoi)
        {
            journal = "REFUS " + quoi;
            Debug.LogError("[BBBUI2] " + Tag + " " + journal);
        }

        /// <summary>
        /// Same first-visible-glyph read as in the timing lever, also tolerating a null label; NaN
        /// when nothing is visible.
        /// </summary>
        private static float PremierUv0W(TMP_Text t)
        {
            TMP_TextInfo info = t != null ? t.textInfo : null;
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
