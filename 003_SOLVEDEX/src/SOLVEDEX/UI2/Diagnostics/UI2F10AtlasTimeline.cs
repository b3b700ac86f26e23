/*
 * Records, for diagnostics only, how the tables and atlas of a fixed set of TextMeshPro font
 * assets change during a session. The component is created after the first scene load only when
 * its arming variable is set. Its Update runs three steps in order: a scan every 30 frames that
 * adds any newly found tracked fonts, a single atlas prewarm, and an observation of each tracked
 * font that notes a line whenever its signature string changes. Every noted line goes into a
 * static list shared by all callers, and is also logged when the journal variable is set.
 * ResetForTests puts the static flags and caches back to their starting values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SOLVEDEX.UI2.Diagnostics
{
    // Registre du parcours de l'atlas : ce composant observe les tables et
    // l'atlas des polices suivies tout au long de la session, sans rien y
    // changer, et note chaque transition. Un prechauffage optionnel remplit
    // une fois l'atlas de la premiere police suivie.
    public sealed class UI2F10AtlasTimeline : MonoBehaviour
    {
        /// <summary>
        /// Arme reads this variable once; any non-empty value arms the component.
        /// </summary>
        public const string ArmementEnvironmentVariable = "SOLVEDEX_F10_DUMP";
        public const string PrewarmEnvironmentVariable = "SOLVEDEX_F10_PREWARM";
        public const string JournalEnvironmentVariable = "SOLVEDEX_F10_TIMELINE_LOG";
        public const string Tag = "UI2_F10_TIMELINE";
        public const string PrewarmTag = "UI2_F10_PREWARM";

        /// <summary>
        /// A font asset is tracked only if its name exactly matches one entry; the first entry is
        /// the only font that Prechauffer fills.
        /// </summary>
        static readonly string[] NomsSuivis =
        {
            "Cinzel-Regular SDF", "Cinzel-Bold SDF", "EBGaramond-Regular SDF", "EBGaramond-Italic SDF",
            "Inter-Regular SDF", "Inter-SemiBold SDF"
        };

        /// <summary>
        /// prochainBalayage starts at 0, so the first Update scans, and the next scan happens 30
        /// frames after each scan.
        /// </summary>
        const int PasDeBalayage = 30;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Tri-state cache: -1 means not read yet, 0 off, 1 on, so the variable is read only once.
        /// </summary>
        static int arme = -1;
        static UI2F10AtlasTimeline instance;
        /// <summary>
        /// Every Noter call appends here, and only ResetForTests empties it.
        /// </summary>
        static readonly List<string> transitions = new List<string>(256);
        static bool prewarmFait;
        static string prewarmResume = string.Empty;

        readonly List<TMP_FontAsset> polices = new List<TMP_FontAsset>(8);
        /// <summary>
        /// Keyed by GetInstanceID, this holds the last signature noted for each font, so Observer
        /// only notes changes.
        /// </summary>
        readonly Dictionary<int, string> dernierEtat = new Dictionary<int, string>(8);
        int prochainBalayage;

        public static bool Arme
        {
            get
            {
                if (arme < 0)
                    arme = string.IsNullOrEmpty(UI2Dev.ReadGuardedEnvironmentVariable(ArmementEnvironmentVariable)) ? 0 : 1;
                return arme == 1;
            }
        }

        public static List<string> Transitions { get { return transitions; } }
        public static string PrewarmResume { get { return prewarmResume; } }

        /// <summary>
        /// Returns the static caches and flags to their starting values, so the next Arme or
        /// AuJournal read checks its variable again.
        /// </summary>
        public static void ResetForTests()
        {
            arme = -1;
            journal = -1;
            transitions.Clear();
            prewarmFait = false;
            prewarmResume = string.Empty;
        }

        /// <summary>
        /// Runs after the first scene has loaded; the object is hidden and kept across later scene
        /// loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Amorcer()
        {
            // The instance check prevents a second GameObject from being created.
            if (!Arme || instance != null) return;
            // Arme aussi le journal du repos de texte.
            UI2ReposDeTexte.JournalArme = true;
            var go = new GameObject("UI2F10AtlasTimeline");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            instance = go.AddComponent<UI2F10AtlasTimeline>();
            Debug.Log("[BBBUI2] " + Tag + " arme=1 frame=" + Time.frameCount.ToString(Inv)
                + " scene=" + SceneManager.GetActiveScene().name);
        }

        void Update()
        {
            // The scan comes before Prechauffer and Observer, so a font found on this frame can be
            // prewarmed and observed in the same Update.
            if (Time.frameCount >= prochainBalayage)
            {
                Balayer();
                prochainBalayage = Time.frameCount + PasDeBalayage;
            }
            Prechauffer();
            for (int i = 0; i < polices.Count; i++) Observer(polices[i]);
        }

        void Balayer()
        {
            var trouvees = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < trouvees.Length; i++)
            {
                TMP_FontAsset fa = trouvees[i];
                if (fa == null || polices.Contains(fa)) continue;
                if (Array.IndexOf(NomsSuivis, fa.name) < 0) continue;
                polices.Add(fa);
                // dernierEtat has no entry for this font yet, so Observer will also note it as
                // INITIAL.
                Noter("DECOUVERTE", fa, Signature(fa));
            }
        }

        // Remplit une fois l'atlas de la premiere police suivie avec le jeu de
        // caracteres donne par la variable d'environnement, et note l'etat
        // avant et apres.
        void Prechauffer()
        {
            if (prewarmFait) return;
            string charset = UI2Dev.ReadGuardedEnvironmentVariable(PrewarmEnvironmentVariable);
            // With no charset, the prewarm is marked done, so the variable is not read again.
            if (string.IsNullOrEmpty(charset)) { prewarmFait = true; return; }
            TMP_FontAsset fa = null;
            for (int i = 0; i < polices.Count && fa == null; i++)
                if (polices[i] != null && polices[i].name == NomsSuivis[0]) fa = polices[i];
            // prewarmFait stays false, so this retries every frame until a scan adds the first
            // tracked font.
            if (fa == null) return; // police pas encore enregistree, on retentera
            // Set before the attempt, so a failing call is not repeated on later frames.
            prewarmFait = true;
            string avant = Signature(fa);
            string manquants = null;
            bool ok = false;
            // If the call throws, ok stays false and the exception's type and message are recorded
            // in place of the missing characters.
            try { ok = fa.TryAddCharacters(charset, out manquants, false); }
            catch (Exception ex) { manquants = ex.GetType().Name + ": " + ex.Message; }
            string apres = Signature(fa);
            prewarmResume = "charset=" + charset + " ok=" + (ok ? "1" : "0") + " manquants=" + (manquants ?? string.Empty)
                + " frame=" + Time.frameCount.ToString(Inv) + " scene=" + SceneManager.GetActiveScene().name
                + " avant=" + avant + " apres=" + apres;
            Debug.Log("[BBBUI2] " + PrewarmTag + " " + prewarmResume);
            // dernierEtat is not updated here, so Observer in the same Update also notes the new
            // signature as INITIAL or TRANSITION.
            Noter("PREWARM", fa, apres);
        }

        void Observer(TMP_FontAsset fa)
        {
            if (fa == null) return;
            string sig = Signature(fa);
            string prec;
            int id = fa.GetInstanceID();
            // TryGetValue leaves prec null when there is no entry, which selects INITIAL below; an
            // unchanged signature notes nothing.
            if (dernierEtat.TryGetValue(id, out prec) && prec == sig) return;
            dernierEtat[id] = sig;
            Noter(prec == null ? "INITIAL" : "TRANSITION", fa, sig);
        }

        // Resume des tables de glyphes et de caracteres, de l'atlas et des
        // dimensions declarees d'une police.
        static string Signature(TMP_FontAsset fa)
        {
            // -1 stands for a null table, array or texture; an exception keeps whatever was
            // already appended and adds erreur= with the type name.
            var sb = new StringBuilder(96);
            try
            {
                sb.Append("g=").Append(fa.glyphTable != null ? fa.glyphTable.Count : -1);
                sb.Append(" c=").Append(fa.characterTable != null ? fa.characterTable.Count : -1);
                sb.Append(" atlas=").Append(fa.atlasTextures != null ? fa.atlasTextures.Length : -1);
                sb.Append(" idx=").Append(fa.atlasTextureCount);
                Texture2D t = fa.atlasTexture;
                // The resulting format is, for example, "g=120 c=118 atlas=1 idx=1 tex=1024x1024
                // decl=1024x1024", which lets the actual texture size be compared with the
                // declared size.
                sb.Append(" tex=").Append(t != null ? t.width : -1).Append('x').Append(t != null ? t.height : -1);
                sb.Append(" decl=").Append(fa.atlasWidth).Append('x').Append(fa.atlasHeight);
            }
            catch (Exception ex) { sb.Append(" erreur=").Append(ex.GetType().Name); }
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same -1/0/1 cache as arme, for the journal variable.
        /// </summary>
        static int journal = -1;
        static bool AuJournal
        {
            get
            {
                if (journal < 0)
                    journal = string.IsNullOrEmpty(UI2Dev.ReadGuardedEnvironmentVariable(JournalEnvironmentVariable)) ? 0 : 1;
                return journal == 1;
            }
        }

        static void Noter(string quoi, TMP_FontAsset fa, string sig)
        {
            // realtimeSinceStartup uses four decimals with the invariant culture, so lines are
            // formatted the same in every locale.
            string ligne = "frame=" + Time.frameCount.ToString(Inv)
                + " t=" + Time.realtimeSinceStartup.ToString("F4", Inv)
                + " scene=" + SceneManager.GetActiveScene().name
                + " " + quoi + " police=" + (fa != null ? fa.name : "(null)") + " " + sig;
            transitions.Add(ligne);
            // The transitions list is always filled; the log is written only when the journal
            // variable is set.
            if (AuJournal) Debug.Log("[BBBUI2] " + Tag + " " + ligne);
        }
    }
}
