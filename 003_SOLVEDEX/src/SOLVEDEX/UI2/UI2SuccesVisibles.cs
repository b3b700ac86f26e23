using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Les familles de succès qui se présentent en catalogue : la famille « classée » est
    // écartée lorsque le classé est fermé. Le filtre se fait AVANT le compte : le « n/m »
    // du titre dit ce qu'on voit.
    public static class UI2SuccesVisibles
    {
        public const string CategorieClasse = "ranked";

        public static void Filtrer(UI2EtatDesSucces etat, bool classeOuvert, List<UI2FamilleDeSucces> sortie)
        {
            if (sortie == null)
            {
                return;
            }

            // The output list is cleared before any early return, so an unserved state always
            // yields an empty list, not stale families.
            sortie.Clear();
            if (etat == null || !etat.Servi)
            {
                return;
            }

            IList<UI2FamilleDeSucces> familles = etat.Familles;
            for (int i = 0; i < familles.Count; i++)
            {
                // The category match is ordinal and case-sensitive: "Ranked" would stay visible
                // while ranked play is closed.
                if (classeOuvert || !string.Equals(familles[i].categorie, CategorieClasse, System.StringComparison.Ordinal))
                {
                    sortie.Add(familles[i]);
                }
            }
        }

        // atteints, total et aReclamer bornés aux paliers visibles — zéro au mieux.
        public static void Compter(IList<UI2FamilleDeSucces> visibles, out int atteints, out int total, out int aReclamer)
        {
            atteints = 0;
            total = 0;
            aReclamer = 0;
            if (visibles == null)
            {
                return;
            }

            for (int i = 0; i < visibles.Count; i++)
            {
                IList<UI2PalierDeSucces> paliers = visibles[i].paliers;
                if (paliers == null)
                {
                    continue;
                }

                for (int p = 0; p < paliers.Count; p++)
                {
                    // Every tier counts toward the total; a tier both reached and claimable adds
                    // to both counters.
                    total++;
                    if (paliers[p].atteint)
                    {
                        atteints++;
                    }
                    if (paliers[p].AReclamer)
                    {
                        aReclamer++;
                    }
                }
            }
        }
    }
}
