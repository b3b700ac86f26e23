/*
 * Deliberately freezes chosen frames by busy-waiting on the main thread, as a diagnostic. When
 * SOLVEDEX_F10_STALL is non-empty, Amorcer creates one hidden, persistent host object after the
 * first scene load. Its Awake parses comma-separated <frame>:<ms> entries into a schedule, and
 * Update spins for each entry once Time.frameCount reaches its frame, then records the requested
 * and actual frame and milliseconds in the shared Journaux list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SOLVEDEX.UI2.Diagnostics
{
    /// <summary>SOLVEDEX_F10_STALL — gel volontaire de frames pour le diagnostic. Chaque entree
    /// &lt;frame&gt;:&lt;ms&gt; de la consigne gele, en attente active mesuree par Stopwatch, la premiere
    /// frame atteinte. Le message de fin n'est emis qu'APRES le gel et indique la frame
    /// DEMANDEE ET la frame REELLE.</summary>
    public sealed class UI2F10Stall : MonoBehaviour
    {
        public const string EnvironmentVariable = "SOLVEDEX_F10_STALL";

        public const string Tag = "UI2_F10_STALL";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Guards against creating a second host when Amorcer runs again.
        /// </summary>
        private static UI2F10Stall instance;

        private static int arme = -1;
        private static string consigne = string.Empty;
        /// <summary>
        /// Each entry is {frame, milliseconds}; entries are removed once executed, so each freezes
        /// at most once.
        /// </summary>
        private readonly List<int[]> programme = new List<int[]>(4);
        /// <summary>
        /// Static so that refusals and reports stay readable after the host object is gone;
        /// ResetForTests clears it.
        /// </summary>
        private static readonly List<string> journaux = new List<string>(8);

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

        public static List<string> Journaux => journaux;

        public static void ResetForTests()
        {
            arme = -1;
            consigne = string.Empty;
            journaux.Clear();
        }

        /// <summary>
        /// Runs after the first scene has loaded; the host persists across scene loads and is
        /// hidden from the hierarchy and never saved.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Amorcer()
        {
            if (!Arme || instance != null)
            {
                return;
            }

            GameObject go = new GameObject("UI2F10Stall");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            instance = go.AddComponent<UI2F10Stall>();
        }

        private void Awake()
        {
            // For "120:200, 300:50" this yields two entries; a piece such as "abc" or "10:0" is
            // refused and logged while the rest are still scheduled.
            string[] entrees = Consigne.Split(',');
            for (int i = 0; i < entrees.Length; i++)
            {
                string[] deux = entrees[i].Trim().Split(':');
                // Frame 0 is allowed while a zero or negative duration is refused, since a freeze
                // of 0 ms would do nothing.
                if (deux.Length != 2
                    || !int.TryParse(deux[0].Trim(), NumberStyles.Integer, Inv, out int frame) || frame < 0
                    || !int.TryParse(deux[1].Trim(), NumberStyles.Integer, Inv, out int ms) || ms <= 0)
                {
                    journaux.Add("REFUS morceau=" + entrees[i]);
                    Debug.LogError("[BBBUI2] " + Tag + " REFUS morceau=" + entrees[i] + " (attendu <frame>:<ms>)");
                    continue;
                }

                programme.Add(new[] { frame, ms });
            }

            Debug.Log("[BBBUI2] " + Tag + " arme=1 consigne=" + Consigne + " geles=" + programme.Count.ToString(Inv));
        }

        private void Update()
        {
            // Walking backwards lets RemoveAt drop the current entry without skipping the next
            // one.
            for (int i = programme.Count - 1; i >= 0; i--)
            {
                // A frame already passed when the host starts fires on the first Update, which is
                // why the report gives both requested and actual frame.
                if (Time.frameCount < programme[i][0])
                {
                    continue;
                }

                int frameDemandee = programme[i][0];
                int msDemandes = programme[i][1];
                programme.RemoveAt(i);

                Stopwatch sw = Stopwatch.StartNew();
                // The loop blocks the main thread until the requested milliseconds have elapsed;
                // several entries due on the same frame run one after another, so their freezes
                // add up.
                while (sw.ElapsedMilliseconds < msDemandes)
                {
                    // attente active volontaire
                }

                sw.Stop();
                string rapport = "gele frameDemandee=" + frameDemandee.ToString(Inv) +
                    " frameReelle=" + Time.frameCount.ToString(Inv) +
                    " msDemandes=" + msDemandes.ToString(Inv) +
                    " msReels=" + sw.ElapsedMilliseconds.ToString(Inv);
                journaux.Add(rapport);
                Debug.Log("[BBBUI2] " + Tag + " " + rapport);
            }
        }
    }
}
