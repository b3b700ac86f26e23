using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Un jalon de la piste des niveaux : son niveau, ses libellés, ses Baps, ses objets et son versement.
    /// </summary>
    public struct UI2JalonDeNiveau
    {
        public int niveau;
        public UI2TexteServi libelles;
        public int baps;
        public IList<string> objets;
        /// <summary>Le jalon est-il déjà au Journal pour ce compte ?</summary>
        public bool verse;
        /// <summary>
        /// Quand il l'a été — relevé du Journal. Vide tant qu'il ne l'a pas été.
        /// </summary>
        public string verseLe;

        /// <summary>La date de versement, si elle est là et qu'on la comprend.</summary>
        public bool EssayerLaDateDeVersement(out DateTime utc)
        {
            // This is true only for a paid milestone whose date parses. The date is read as UTC
            // when it has no offset and is converted to UTC otherwise.
            utc = default(DateTime);
            return verse
                && string.IsNullOrEmpty(verseLe) == false
                && DateTime.TryParse(verseLe, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
        }
    }

    /// <summary>
    /// La piste des niveaux : servie (vide ou avec des jalons) ou non servie — une piste non servie
    /// n'est pas une piste vide.
    /// </summary>
    public sealed class UI2PisteDesNiveaux
    {
        /// <summary>Le poste ne SERT PAS la piste du Journal.</summary>
        public static readonly UI2PisteDesNiveaux NonServie
            = new UI2PisteDesNiveaux(false, new List<UI2JalonDeNiveau>());

        private readonly IList<UI2JalonDeNiveau> jalons;

        public UI2PisteDesNiveaux(bool servie, IList<UI2JalonDeNiveau> jalonsTriesParNiveau)
        {
            Servie = servie;
            // The list is copied and wrapped read-only, so later changes to the caller's list do
            // not reach the track. The constructor does not sort; callers pass milestones already
            // sorted by level.
            jalons = jalonsTriesParNiveau == null
                ? new List<UI2JalonDeNiveau>().AsReadOnly()
                : new List<UI2JalonDeNiveau>(jalonsTriesParNiveau).AsReadOnly();
        }

        /// <summary>La piste est-elle SERVIE ?</summary>
        public bool Servie { get; private set; }

        public IList<UI2JalonDeNiveau> Jalons
        {
            get { return jalons; }
        }

        /// <summary>
        /// This is a linear scan that returns the first milestone with this level. Lire keeps only
        /// one milestone per level.
        /// </summary>
        public bool EssayerLeJalon(int niveau, out UI2JalonDeNiveau jalon)
        {
            for (int i = 0; i < jalons.Count; i++)
            {
                if (jalons[i].niveau == niveau)
                {
                    jalon = jalons[i];
                    return true;
                }
            }
            jalon = default(UI2JalonDeNiveau);
            return false;
        }

        /// <summary>Le premier jalon pas encore versé dans l'ordre de la piste — ou <b>rien</b>.</summary>
        public bool EssayerLeProchainJalon(out UI2JalonDeNiveau jalon)
        {
            // Order follows the list, which is ascending by level when it comes from Lire. For
            // example, with levels 2 (paid), 5 (unpaid) and 8 (unpaid), the result is 5.
            for (int i = 0; i < jalons.Count; i++)
            {
                if (!jalons[i].verse)
                {
                    jalon = jalons[i];
                    return true;
                }
            }
            jalon = default(UI2JalonDeNiveau);
            return false;
        }

        /// <summary>Les Baps des jalons déjà versés.</summary>
        public int BapsVerses
        {
            get
            {
                int total = 0;
                for (int i = 0; i < jalons.Count; i++)
                {
                    if (jalons[i].verse)
                    {
                        // The Baps of paid milestones are summed. Lire clamps each value to at
                        // least 0.
                        total += jalons[i].baps;
                    }
                }
                return total;
            }
        }
    }

    /// <summary>
    /// La piste des niveaux, lue depuis la progression servie du compte. Le client n'ajoute, n'ôte et
    /// ne recalcule rien ; une progression non servie donne une piste non servie.
    /// </summary>
    public static class UI2RecompensesDeNiveau
    {
        /// <summary>
        /// Only keys with exactly "account:&lt;id&gt;:level-reward:&lt;digits&gt;:soft" match. The
        /// account part cannot contain ':' and the level must be decimal digits.
        /// </summary>
        private static readonly Regex ClefDeJalon = new Regex(
            "^account:[^:]+:level-reward:([0-9]+):soft$",
            RegexOptions.CultureInvariant);

        public static UI2PisteDesNiveaux Courante
        {
            get
            {
                UI2BackendSnapshot snap = UI2Stubs.BackendSnapshot;
                // The track is non-served when the backend is offline, the snapshot is missing,
                // progression has not loaded, or no track was parsed.
                if (UI2Stubs.BackendEnLigne == false
                    || snap == null
                    || snap.ProgressionLoaded == false
                    || snap.PisteDesNiveaux == null)
                {
                    return UI2PisteDesNiveaux.NonServie;
                }
                return snap.PisteDesNiveaux;
            }
        }

        /// <summary><b>Un corps de progression servi → la piste.</b> Un corps vide ou illisible donne une
        /// piste non servie ; les jalons sont dédoublonnés par niveau et triés.</summary>
        public static UI2PisteDesNiveaux Lire(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return UI2PisteDesNiveaux.NonServie;
            }
            ProgressionWire enveloppe;
            try
            {
                enveloppe = JsonUtility.FromJson<ProgressionWire>(json);
            }
            catch (ArgumentException)
            {
                return UI2PisteDesNiveaux.NonServie;
            }
            if (enveloppe == null || enveloppe.level_rewards == null)
            {
                return UI2PisteDesNiveaux.NonServie;
            }
            List<UI2JalonDeNiveau> jalons = new List<UI2JalonDeNiveau>(enveloppe.level_rewards.Length);
            HashSet<int> dejaVus = new HashSet<int>();
            for (int i = 0; i < enveloppe.level_rewards.Length; i++)
            {
                JalonWire w = enveloppe.level_rewards[i];
                // Entries that are null or have a level of 0 or less are skipped. A repeated level
                // keeps only its first occurrence, because HashSet.Add returns false for a
                // duplicate.
                if (w == null || w.level <= 0 || dejaVus.Add(w.level) == false)
                {
                    continue;
                }
                List<string> items = new List<string>();
                if (w.items != null)
                {
                    for (int k = 0; k < w.items.Length; k++)
                    {
                        if (string.IsNullOrEmpty(w.items[k]) == false)
                        {
                            items.Add(w.items[k]);
                        }
                    }
                }
                // Negative Baps become 0. The payment date is kept only when the entry is marked
                // paid, so an unpaid milestone always has an empty verseLe.
                jalons.Add(new UI2JalonDeNiveau
                {
                    niveau = w.level,
                    libelles = UI2TexteServi.Lu(w.labels),
                    baps = Mathf.Max(0, w.soft),
                    objets = items.AsReadOnly(),
                    verse = w.granted,
                    verseLe = w.granted ? (w.granted_at ?? string.Empty) : string.Empty
                });
            }
            // Sorting runs after deduplication, so it is the first occurrence in server order that
            // survives, not the lowest position after sorting.
            jalons.Sort(delegate(UI2JalonDeNiveau a, UI2JalonDeNiveau b)
            {
                return a.niveau.CompareTo(b.niveau);
            });
            return new UI2PisteDesNiveaux(true, jalons);
        }

        /// <summary>
        /// L'étiquette du jalon dans la langue courante.
        /// </summary>
        public static string Libelle(UI2JalonDeNiveau jalon)
        {
            return Libelle(jalon, UI2Strings.CurrentLanguageCode());
        }

        /// <summary>
        /// L'étiquette d'un jalon <b>dans une langue donnée</b> ; le repli est le libellé français, puis
        /// le numéro du niveau.
        /// </summary>
        public static string Libelle(UI2JalonDeNiveau jalon, string langue)
        {
            // The French label is the fallback. When it is empty, the invariant level number is
            // used, for example "12".
            string franco = string.IsNullOrEmpty(jalon.libelles.fr)
                ? jalon.niveau.ToString(CultureInfo.InvariantCulture)
                : jalon.libelles.fr;
            return UI2TextesServis.Resoudre(jalon.libelles, null, franco, langue);
        }

        /// <summary>
        /// Le niveau chiffré d'une clé de récompense jalon — <c>account:&lt;compte&gt;:level-reward:&lt;n&gt;:soft</c>.
        /// <c>false</c> pour toute autre clé.
        /// </summary>
        public static bool EssayerLeNiveauDeLaClef(string clef, out int niveau)
        {
            niveau = 0;
            if (string.IsNullOrEmpty(clef))
            {
                return false;
            }
            Match m = ClefDeJalon.Match(clef);
            return m.Success
                && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out niveau)
                && niveau > 0;
        }

        /// <summary>
        /// <b>Les niveaux que ce reçu atteste</b>, déduits de ses octrois connus : chaque clé de
        /// récompense jalon y est un niveau atteint.
        /// </summary>
        public static IList<int> NiveauxFranchis(UI2Recus.Recu recu)
        {
            // Grants that are not marked as known count as no grants, so the result is empty.
            return NiveauxFranchis(recu.octroisConnus ? recu.octrois : null);
        }

        /// <summary>Les mêmes niveaux, depuis les octrois — voir <see cref="NiveauxFranchis(UI2Recus.Recu)"/>.</summary>
        public static IList<int> NiveauxFranchis(IList<UI2Recus.Octroi> octrois)
        {
            List<int> niveaux = new List<int>();
            if (octrois == null)
            {
                return niveaux.AsReadOnly();
            }
            for (int i = 0; i < octrois.Count; i++)
            {
                int niveau;
                // Levels are deduplicated and then sorted in ascending order. For example, keys
                // for levels 5, 2 and 5 give [2, 5].
                if (EssayerLeNiveauDeLaClef(octrois[i].clef, out niveau) && niveaux.Contains(niveau) == false)
                {
                    niveaux.Add(niveau);
                }
            }
            niveaux.Sort();
            return niveaux.AsReadOnly();
        }

        /// <summary>
        /// Les jalons franchis d'après le reçu, complétés par la piste quand elle les connaît. Les Baps
        /// viennent de CE reçu seulement.
        /// </summary>
        public static IList<UI2JalonDeNiveau> JalonsFranchis(UI2Recus.Recu recu, UI2PisteDesNiveaux piste)
        {
            List<UI2JalonDeNiveau> franchis = new List<UI2JalonDeNiveau>();
            IList<int> niveaux = NiveauxFranchis(recu);
            for (int i = 0; i < niveaux.Count; i++)
            {
                UI2JalonDeNiveau jalon;
                if (piste != null && piste.EssayerLeJalon(niveaux[i], out jalon))
                {
                    // The struct copy from the track is changed here, not the track's own entry.
                    // The Baps come only from this receipt, even when the track has another value.
                    jalon.verse = true;
                    jalon.baps = BapsDuRecu(recu.octrois, niveaux[i]);
                    franchis.Add(jalon);
                }
                else
                {
                    franchis.Add(new UI2JalonDeNiveau
                    {
                        niveau = niveaux[i],
                        baps = BapsDuRecu(recu.octrois, niveaux[i]),
                        objets = new List<string>().AsReadOnly(),
                        verse = true,
                        verseLe = string.Empty
                    });
                }
            }
            return franchis.AsReadOnly();
        }

        /// Les Baps <b>de CE reçu</b> pour le jalon du niveau donné — 0 si le reçu ne le mentionne pas.
        private static int BapsDuRecu(IList<UI2Recus.Octroi> octrois, int niveau)
        {
            if (octrois == null)
            {
                return 0;
            }
            for (int i = 0; i < octrois.Count; i++)
            {
                int n;
                if (EssayerLeNiveauDeLaClef(octrois[i].clef, out n) && n == niveau)
                {
                    // The first matching key wins, and a negative quantity becomes 0.
                    return Mathf.Max(0, octrois[i].quantite);
                }
            }
            return 0;
        }

        /// <summary>
        /// The field names match the JSON keys of the served body, so renaming them breaks parsing.
        /// </summary>
        [Serializable]
        private sealed class JalonWire
        {
            public int level;
            public UI2TexteServiWire labels;
            public int soft;
            public string[] items;
            public bool granted;
            public string granted_at;
        }

        [Serializable]
        private sealed class ProgressionWire
        {
            public JalonWire[] level_rewards;
        }
    }
}
