using System;
using System.Collections.Generic;

namespace SOLVEDEX.Online
{
    /// <summary>Une liste de retraits servie, à une révision : les créatures et les cosmétiques retirés.</summary>
    public sealed class SolvedexListeDeRetraits
    {
        public static readonly SolvedexListeDeRetraits Vide =
            new SolvedexListeDeRetraits(-1L, new List<SolvedexArticleRetire>(), new List<SolvedexArticleRetire>());

        public SolvedexListeDeRetraits(long revision, List<SolvedexArticleRetire> creatures, List<SolvedexArticleRetire> cosmetiques)
        {
            Revision = revision;
            Creatures = creatures ?? new List<SolvedexArticleRetire>();
            Cosmetiques = cosmetiques ?? new List<SolvedexArticleRetire>();
        }

        /// <summary>-1 pour la liste vide d'avant toute réception.</summary>
        public long Revision { get; }

        public List<SolvedexArticleRetire> Creatures { get; }

        public List<SolvedexArticleRetire> Cosmetiques { get; }

        /// <summary>Le retrait d'une créature sous cette clé, ou null.</summary>
        public SolvedexArticleRetire Creature(string cle)
        {
            return Article(SolvedexContenuRetire.GenreCreature, cle);
        }

        public SolvedexArticleRetire Article(string genre, string cle)
        {
            List<SolvedexArticleRetire> articles = genre == SolvedexContenuRetire.GenreCreature ? Creatures : Cosmetiques;
            string cherchee = genre == SolvedexContenuRetire.GenreCreature ? SolvedexContenuRetire.CleDeCreature(cle) : cle;
            for (int i = 0; i < articles.Count; i++)
            {
                if (string.Equals(articles[i].Cle, cherchee, StringComparison.OrdinalIgnoreCase)) return articles[i];
            }
            return null;
        }

        public IEnumerable<SolvedexArticleRetire> Tous()
        {
            for (int i = 0; i < Creatures.Count; i++) yield return Creatures[i];
            for (int i = 0; i < Cosmetiques.Count; i++) yield return Cosmetiques[i];
        }

        /// <summary>Les mêmes articles, avec les mêmes remplaçants, quelle que soit la révision.</summary>
        public bool MemesArticles(SolvedexListeDeRetraits autre)
        {
            if (autre == null || autre.Creatures.Count != Creatures.Count || autre.Cosmetiques.Count != Cosmetiques.Count) return false;
            foreach (SolvedexArticleRetire article in Tous())
            {
                SolvedexArticleRetire meme = autre.Article(article.Genre, article.Cle);
                if (meme == null || !string.Equals(meme.Remplacant, article.Remplacant, StringComparison.Ordinal)) return false;
            }
            return true;
        }
    }
}
