using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Le contenu retiré du jeu : la liste servie par le service dans <c>/capabilities</c>
    /// (<c>retired_content</c> : révision, créatures et cosmétiques retirés avec leur remplaçant),
    /// et les retraits que la release montée déclare dans son manifeste. Un contenu retiré n'est
    /// plus proposé ni chargé.
    /// </summary>
    public static class SolvedexContenuRetire
    {
        public const string Champ = "retired_content";
        public const string GenreCreature = "creature";
        public const string GenreCosmetique = "cosmetic";

        private static readonly object s_verrou = new object();
        private static SolvedexListeDeRetraits s_servie = SolvedexListeDeRetraits.Vide;
        private static bool s_recue;
        private static readonly HashSet<string> s_creaturesDeLaRelease = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> s_cosmetiquesDeLaRelease = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string s_releaseDesRetraits;
        private static int s_generation;

        /// <summary>La liste tenue, servie par le service ; vide avant la première réception.</summary>
        public static SolvedexListeDeRetraits Servie
        {
            get { lock (s_verrou) return s_servie; }
        }

        /// <summary>Change à chaque changement des retraits : les caches qui en dépendent se refont.</summary>
        public static int Generation
        {
            get { lock (s_verrou) return s_generation; }
        }

        /// <summary>Rien n'est retiré, ni par le service ni par la release.</summary>
        public static bool AucunRetrait
        {
            get
            {
                lock (s_verrou)
                {
                    return s_servie.Creatures.Count == 0 && s_servie.Cosmetiques.Count == 0
                        && s_creaturesDeLaRelease.Count == 0 && s_cosmetiquesDeLaRelease.Count == 0;
                }
            }
        }

        /// <summary>La clé sous laquelle une créature est comparée : sans espaces autour, en minuscules.</summary>
        public static string CleDeCreature(string identifiant)
        {
            return string.IsNullOrEmpty(identifiant) ? string.Empty : identifiant.Trim().ToLowerInvariant();
        }

        /// <summary>Une créature retirée par le service ou par la release.</summary>
        public static bool CreatureRetiree(string slug)
        {
            string cle = CleDeCreature(slug);
            if (cle.Length == 0) return false;
            lock (s_verrou)
            {
                return s_creaturesDeLaRelease.Contains(cle) || s_servie.Creature(cle) != null;
            }
        }

        /// <summary>Une créature que la release montée déclare retirée.</summary>
        public static bool CreatureRetireeDeLaRelease(string cle)
        {
            if (string.IsNullOrEmpty(cle)) return false;
            lock (s_verrou) return s_creaturesDeLaRelease.Contains(CleDeCreature(cle));
        }

        public static bool CosmetiqueRetire(string identifiant)
        {
            if (string.IsNullOrEmpty(identifiant)) return false;
            lock (s_verrou)
            {
                if (s_cosmetiquesDeLaRelease.Contains(identifiant)) return true;
                for (int i = 0; i < s_servie.Cosmetiques.Count; i++)
                {
                    if (string.Equals(s_servie.Cosmetiques[i].Cle, identifiant, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
        }

        /// <summary>Les retraits déclarés par la release montée remplacent ceux de la release d'avant.</summary>
        public static void PoserLesRetraitsDeLaRelease(string release, ContentReleaseManifest.RetraitsDeLaRelease retraits)
        {
            lock (s_verrou)
            {
                s_releaseDesRetraits = release;
                s_creaturesDeLaRelease.Clear();
                s_cosmetiquesDeLaRelease.Clear();
                if (retraits != null)
                {
                    foreach (string creature in retraits.creatures) s_creaturesDeLaRelease.Add(CleDeCreature(creature));
                    foreach (string cosmetique in retraits.cosmetics) s_cosmetiquesDeLaRelease.Add(cosmetique);
                }
                s_generation++;
            }
            UnityEngine.Debug.Log("[SolvedexContenuRetire] RETRAITS_DE_LA_RELEASE release=" + (release ?? "(aucune)")
                + " creatures=" + (retraits != null ? retraits.creatures.Count : 0)
                + " cosmetiques=" + (retraits != null ? retraits.cosmetics.Count : 0));
        }

        /// <summary>
        /// Un corps dont la révision est plus ancienne que celle de la liste tenue ; un corps sans
        /// liste ou illisible n'est pas plus ancien.
        /// </summary>
        public static bool EstPlusAncienQueLaListeTenue(string corpsCapacites)
        {
            SolvedexListeDeRetraits lue;
            if (!TryLire(corpsCapacites, out lue) || lue == null) return false;
            lock (s_verrou) return s_recue && lue.Revision < s_servie.Revision;
        }

        /// <summary>
        /// Reçoit la liste d'un corps de capacités et la tient. Un corps sans liste ou illisible ne
        /// change rien. Rend le changement : avant, après, les retraits nouveaux et ceux levés.
        /// </summary>
        public static SolvedexChangementDeRetraits Recevoir(string corpsCapacites, string source)
        {
            SolvedexListeDeRetraits lue;
            if (!TryLire(corpsCapacites, out lue) || lue == null)
            {
                return SolvedexChangementDeRetraits.Rien;
            }
            SolvedexListeDeRetraits avant;
            bool premiere;
            lock (s_verrou)
            {
                if (s_recue && lue.Revision < s_servie.Revision)
                {
                    return SolvedexChangementDeRetraits.Rien;
                }
                avant = s_servie;
                premiere = !s_recue;
                if (!premiere && avant.MemesArticles(lue))
                {
                    s_servie = lue;
                    return SolvedexChangementDeRetraits.Rien;
                }
                s_servie = lue;
                s_recue = true;
                s_generation++;
            }
            var nouveaux = new List<SolvedexArticleRetire>();
            var leves = new List<SolvedexArticleRetire>();
            foreach (SolvedexArticleRetire article in lue.Tous())
            {
                if (avant.Article(article.Genre, article.Cle) == null) nouveaux.Add(article);
            }
            foreach (SolvedexArticleRetire article in avant.Tous())
            {
                if (lue.Article(article.Genre, article.Cle) == null) leves.Add(article);
            }
            UnityEngine.Debug.Log("[SolvedexContenuRetire] LISTE_RECUE source=" + (source ?? "(inconnue)")
                + " revision=" + lue.Revision + " creatures=" + lue.Creatures.Count + " cosmetiques=" + lue.Cosmetiques.Count
                + " nouveaux=" + nouveaux.Count + " leves=" + leves.Count + " premiere=" + (premiere ? 1 : 0));
            return new SolvedexChangementDeRetraits(true, premiere, avant, lue, nouveaux, leves);
        }

        /// <summary>La liste d'un corps de capacités ; vrai avec null quand le corps n'en porte pas.</summary>
        private static bool TryLire(string corpsCapacites, out SolvedexListeDeRetraits liste)
        {
            liste = null;
            if (string.IsNullOrEmpty(corpsCapacites) || corpsCapacites.IndexOf(Champ, StringComparison.Ordinal) < 0)
            {
                return true;
            }
            JObject objet;
            try
            {
                JObject racine = JObject.Parse(corpsCapacites);
                objet = racine[Champ] as JObject;
            }
            catch (Exception)
            {
                return false;
            }
            if (objet == null) return true;
            JValue revision = objet["revision"] as JValue;
            if (revision == null || revision.Type != JTokenType.Integer) return false;
            var creatures = new List<SolvedexArticleRetire>();
            var cosmetiques = new List<SolvedexArticleRetire>();
            if (!LireLesArticles(objet["creatures"] as JArray, GenreCreature, creatures)
                || !LireLesArticles(objet["cosmetics"] as JArray, GenreCosmetique, cosmetiques))
            {
                return false;
            }
            liste = new SolvedexListeDeRetraits((long)revision, creatures, cosmetiques);
            return true;
        }

        private static bool LireLesArticles(JArray tableau, string genre, List<SolvedexArticleRetire> articles)
        {
            if (tableau == null) return true;
            for (int i = 0; i < tableau.Count; i++)
            {
                JObject objet = tableau[i] as JObject;
                string cle = objet != null ? (string)(objet["key"] as JValue) : null;
                if (string.IsNullOrEmpty(cle)) return false;
                string remplacant = (string)(objet["replacement"] as JValue) ?? string.Empty;
                if (genre == GenreCreature) cle = CleDeCreature(cle);
                articles.Add(new SolvedexArticleRetire(genre, cle, remplacant));
            }
            return true;
        }
    }
}
