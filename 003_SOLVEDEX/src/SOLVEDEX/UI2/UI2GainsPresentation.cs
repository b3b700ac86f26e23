using System.Collections.Generic;
using System.Globalization;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Fonctions pures de présentation des fins de parcours : pluriel, montants non nuls et détails des gains.
    /// </summary>
    public static class UI2GainsPresentation
    {
        // Fin de défi: compteur de défis COMPLÉTÉS (et non d'étapes atteintes), pluralisé, ou call-to-action s'il n'y en a aucun.
        public static string ResumeDefis(int nombre, string langue)
        {
            // A zero or negative count shows the call-to-action instead of a counter, so "0
            // completed" never appears.
            if (nombre <= 0)
                return UI2Strings.Resolve("ui2_fin_prochain_objectif", langue, "Find your next objective in Challenges.");
            // The singular check takes the language, since which counts read as singular differs
            // by language; the number is formatted invariantly so digits never pick up local
            // separators.
            return UI2Strings.Format(
                UI2Strings.AuSingulier(nombre, langue) ? "ui2_fin_defis_termines_un" : "ui2_fin_defis_termines",
                langue, "Completed challenges: {0}", nombre.ToString(CultureInfo.InvariantCulture));
        }

        // Ligne de détail : origine métier.
        public static string Origine(UI2Recus.LigneDetail ligne, string langue)
        {
            switch (ligne.origine)
            {
                case UI2Recus.OrigineDetail.Partie: return UI2Strings.Resolve("ui2_detail_partie", langue, "Match");
                case UI2Recus.OrigineDetail.VictoireDuJour: return UI2Strings.Resolve("ui2_detail_victoire_du_jour", langue, "Daily win");
                case UI2Recus.OrigineDetail.Defi:
                    // Served titles win; the local challenge title is only built when no served
                    // title resolves for the language.
                    return UI2Strings.Format("ui2_detail_defi", langue, "Challenge: {0}",
                        UI2TextesServis.Resoudre(ligne.titresDuDefi, langue, () => UI2TextesDesDefis.TitreDuDefi(ligne.defi, langue)));
                case UI2Recus.OrigineDetail.Compte: return UI2Strings.Resolve("ui2_detail_compte", langue, "Account progression");
                default: return UI2Strings.Resolve("ui2_detail_autre", langue, "Other rewards");
            }
        }

        // Montants: XP saison, BAP, crédits, jetons, XP joueur — seuls ceux non nuls.
        public static string Montants(UI2Recus.LigneDetail ligne, string langue)
        {
            var valeurs = new List<string>();
            Ajouter(valeurs, ligne.xpSaison, "ui2_detail_xp_saison", langue);
            Ajouter(valeurs, ligne.baps, "ui2_defi_baps", langue);
            Ajouter(valeurs, ligne.credits, "ui2_passe_k_credits", langue);
            // Tokens are the only amount whose key is pluralised, so the singular check uses the
            // token count itself.
            Ajouter(valeurs, ligne.jetons, UI2Strings.AuSingulier(ligne.jetons, langue) ? "ui2_passe_k_jetons_un" : "ui2_passe_k_jetons", langue);
            Ajouter(valeurs, ligne.xpCompte, "ui2_detail_xp_compte", langue);
            // Grants outside the totals add at most one "details unavailable" notice, however many
            // carry a default class.
            if (ligne.horsTotaux != null)
                foreach (var octroi in ligne.horsTotaux)
                    if (octroi.classe == default)
                    {
                        // vu une seule fois : une classe inconnue n'est pas une valeur de montant connue
                        valeurs.Add(UI2Strings.Resolve("ui2_detail_inconnu", langue, "Reward details unavailable"));
                        break;
                    }
            return string.Join(" · ", valeurs.ToArray());
        }

        /// <summary>
        /// Zero amounts are dropped; a line with only zero amounts and no unknown grant joins to an
        /// empty string.
        /// </summary>
        private static void Ajouter(List<string> valeurs, int quantite, string cle, string langue)
        {
            if (quantite == 0) return;
            // The format "+0;-0;0" always shows the sign, for example 25 becomes "+25" and -3
            // becomes "-3".
            valeurs.Add(UI2Strings.Format(cle, langue, "{0}", quantite.ToString("+0;-0;0", CultureInfo.InvariantCulture)));
        }
    }
}
