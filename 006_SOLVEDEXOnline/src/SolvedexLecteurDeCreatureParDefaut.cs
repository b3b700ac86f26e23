using System;
using System.Collections.Generic;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Lit la créature par défaut servie dans le corps des capacités (<c>default_creature</c>).
    /// Absente ou nulle : un slug vide, qui rend le défaut constant.
    /// </summary>
    public static class SolvedexLecteurDeCreatureParDefaut
    {
        public const string Champ = "default_creature";

        public static bool TryLire(string corpsCapacites, out string slug, out string raison)
        {
            slug = string.Empty;
            raison = string.Empty;
            if (string.IsNullOrWhiteSpace(corpsCapacites)) { raison = "corps-absent"; return false; }
            bool objetValide = false;
            List<SolvedexLecteurDePolitiqueDeCoquille.ChampDePremierNiveau> champs =
                SolvedexLecteurDePolitiqueDeCoquille.ChampsDePremierNiveau(corpsCapacites, ref objetValide);
            if (!objetValide) { raison = "corps-illisible"; return false; }
            foreach (var champ in champs)
            {
                if (!string.Equals(champ.Nom, Champ, StringComparison.Ordinal)) continue;
                if (champ.EstUnTexte)
                {
                    slug = (champ.Valeur ?? string.Empty).Trim();
                    return true;
                }
                if (string.Equals((champ.Valeur ?? string.Empty).Trim(), "null", StringComparison.Ordinal)) return true;
                raison = "creature-hors-type";
                return false;
            }
            return true;
        }
    }
}
