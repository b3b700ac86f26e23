using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La memoire des classements, mode par mode : la derniere page recue pour chaque mode, sa
    /// fraicheur et les echecs de chargement. Chaque publication ou echec est annonce par
    /// <see cref="Change"/>.
    /// </summary>
    public static class UI2ClassementParMode
    {

        /// <summary>Une page reste fraiche pendant une minute apres sa publication.</summary>
        public const float FraicheurSecondes = 60f;
        public const int TailleDeLaPage = 100;

        /// <summary>Marqueur des journaux de diagnostic.</summary>
        public const string Tag = "UI2_CLASSEMENT_PAR_MODE";

        /// <summary>Une page de classement recue pour un mode.</summary>
        public sealed class Page
        {
            public string mode;
            public readonly List<UI2BackendLeaderboardEntry> lignes = new List<UI2BackendLeaderboardEntry>();
            public UI2BackendLeaderboardEntry moi;
            public int placementRestant;
            public int placementRequis;
            public int total;
            public bool aUneSuite;
            public bool saisonServie;
            public int seuilDuPalierServi = -1;
            public string palierSuivant = string.Empty;
            /// <summary>Le seuil de placement du palier suivant.</summary>
            public int seuilDuPalierSuivantServi = -1;
            public UI2SaisonClassee.Donnees saison;
            /// <summary>L'instant de la publication, lu sur <see cref="Maintenant"/>.</summary>
            public double luA;

            /// <summary>Vrai si la ligne du joueur figure dans la page.</summary>
            public bool MoiDansLeTop
            {
                get
                {
                    if (moi == null)
                    {
                        return false;
                    }
                    for (int i = 0; i < lignes.Count; i++)
                    {
                        if (lignes[i] != null && string.Equals(lignes[i].AccountId, moi.AccountId, StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        static readonly Dictionary<string, Page> pages = new Dictionary<string, Page>(StringComparer.Ordinal);
        static readonly HashSet<string> echecs = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Incremente a chaque publication ou echec : repere leger pour la vue.</summary>
        public static int Version { get; private set; }

        /// <summary>
        /// L'horloge a double precision. Les lectures passent ici pour que le banc puisse remplacer
        /// le temps sans attendre des heures reelles.
        /// </summary>
        public static System.Func<double> HorlogePourLesBancs;

        /// <summary>
        /// Every freshness check reads this clock, so a test can replace it and step time forward
        /// without waiting.
        /// </summary>
        public static double Maintenant => HorlogePourLesBancs != null ? HorlogePourLesBancs() : Time.realtimeSinceStartupAsDouble;

        public static bool Lire(string mode, out Page page)
        {
            page = null;
            // An empty or null mode is never looked up and always reports no page.
            return !string.IsNullOrEmpty(mode) && pages.TryGetValue(mode, out page) && page != null;
        }

        public static bool Frais(string mode)
        {
            // A page is fresh for strictly less than 60 seconds after it was published; at exactly
            // 60 it is stale.
            return Lire(mode, out Page page) && Maintenant - page.luA < FraicheurSecondes;
        }

        /// <summary>Enregistre la page de son mode, horodatee par <see cref="Maintenant"/>, et efface l'echec du mode.</summary>
        public static void Publier(Page page)
        {
            if (page == null || string.IsNullOrEmpty(page.mode))
            {
                return;
            }
            // The timestamp is set here and overwrites any luA the caller filled in.
            page.luA = Maintenant;
            pages[page.mode] = page;
            // A successful page clears that mode's failure, so a view never sees both a page and a
            // failure for one mode.
            echecs.Remove(page.mode);
            Version++;

            Debug.Log("[BBBUI2] " + Tag
                + " mode=" + page.mode
                + " lignes=" + page.lignes.Count
                + " total=" + page.total
                + " saison=" + (page.saisonServie ? 1 : 0));

            // Listeners run after the store and Version are updated, so they read the new state.
            Change?.Invoke(page.mode);
        }

        /// <summary>Le banc depose une page.</summary>
        public static void PoserPourLesBancs(Page page)
        {
            Publier(page);
        }

        /// <summary>Marque l'echec du chargement de ce mode seul.</summary>
        public static void PublierLEchec(string mode)
        {
            if (string.IsNullOrEmpty(mode))
            {
                return;
            }
            // A failure keeps any previous page for the mode; only the failure flag is added.
            echecs.Add(mode);
            Version++;

            Debug.Log("[BBBUI2] " + Tag + " mode=" + mode + " echec=1");

            Change?.Invoke(mode);
        }

        public static bool AEchoue(string mode)
        {
            return !string.IsNullOrEmpty(mode) && echecs.Contains(mode);
        }

        /// <summary>
        /// Unlike the publish calls, this neither bumps Version nor raises Change, so views are not
        /// told.
        /// </summary>
        public static void OublierLEchec(string mode)
        {
            if (!string.IsNullOrEmpty(mode))
            {
                echecs.Remove(mode);
            }
        }

        /// <summary>
        /// Vide les pages et les echecs, rend l'horloge reelle et remet la version a zero.
        /// </summary>
        public static void OublierPourLesBancs()
        {
            pages.Clear();
            echecs.Clear();
            HorlogePourLesBancs = null;
            Version = 0;
        }

        public static event Action<string> Change;
    }
}
