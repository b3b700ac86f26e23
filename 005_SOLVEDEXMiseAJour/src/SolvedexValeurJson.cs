using System;
using System.Collections.Generic;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Une valeur JSON lue strictement : son genre, et selon lui son booléen, son entier, son texte,
    /// ses éléments (tableau) ou ses membres dans l'ordre du document (objet).
    /// </summary>
    public sealed class SolvedexValeurJson
    {
        private static readonly IReadOnlyList<SolvedexValeurJson> AucunElement = new SolvedexValeurJson[0];
        private static readonly IReadOnlyList<KeyValuePair<string, SolvedexValeurJson>> AucunMembre =
            new KeyValuePair<string, SolvedexValeurJson>[0];

        private SolvedexValeurJson(SolvedexGenreJson genre)
        {
            Genre = genre;
            Elements = AucunElement;
            Membres = AucunMembre;
        }

        public SolvedexGenreJson Genre { get; }
        public bool Booleen { get; private set; }
        public long Entier { get; private set; }
        public string Texte { get; private set; }
        public IReadOnlyList<SolvedexValeurJson> Elements { get; private set; }
        public IReadOnlyList<KeyValuePair<string, SolvedexValeurJson>> Membres { get; private set; }

        /// <summary>La valeur du membre de ce nom (nom exact) ; null hors d'un objet ou sans ce membre.</summary>
        public SolvedexValeurJson Membre(string nom)
        {
            if (Genre != SolvedexGenreJson.Objet || nom == null)
            {
                return null;
            }
            for (int i = 0; i < Membres.Count; i++)
            {
                if (string.Equals(Membres[i].Key, nom, StringComparison.Ordinal))
                {
                    return Membres[i].Value;
                }
            }
            return null;
        }

        public static SolvedexValeurJson Nul()
        {
            return new SolvedexValeurJson(SolvedexGenreJson.Nul);
        }

        public static SolvedexValeurJson DeBooleen(bool valeur)
        {
            return new SolvedexValeurJson(SolvedexGenreJson.Booleen) { Booleen = valeur };
        }

        public static SolvedexValeurJson DEntier(long valeur)
        {
            return new SolvedexValeurJson(SolvedexGenreJson.Entier) { Entier = valeur };
        }

        public static SolvedexValeurJson DeTexte(string valeur)
        {
            return new SolvedexValeurJson(SolvedexGenreJson.Texte) { Texte = valeur ?? string.Empty };
        }

        public static SolvedexValeurJson DeTableau(IList<SolvedexValeurJson> elements)
        {
            return new SolvedexValeurJson(SolvedexGenreJson.Tableau)
            {
                Elements = new List<SolvedexValeurJson>(elements ?? new SolvedexValeurJson[0]).AsReadOnly()
            };
        }

        public static SolvedexValeurJson DObjet(IList<KeyValuePair<string, SolvedexValeurJson>> membres)
        {
            return new SolvedexValeurJson(SolvedexGenreJson.Objet)
            {
                Membres = new List<KeyValuePair<string, SolvedexValeurJson>>(membres ?? new KeyValuePair<string, SolvedexValeurJson>[0]).AsReadOnly()
            };
        }
    }
}
