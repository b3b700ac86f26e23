using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Liaisons des comptes sociaux servies par le serveur : quelles lignes
    /// offrent de lier ou de délier un fournisseur, et pourquoi un délien est
    /// refusé. Le serveur garde l'autorité ; ceci n'est que la politique
    /// d'affichage.
    /// </summary>
    public static class UI2LiaisonsSociales
    {
        public const string GesteTag = "UI2_LIAISONS_SOCIALES";

        public const string RaisonDerniereCredential = "last_credential";

        private static LectureDuCompte lecturePourLesBancs;

        /// <summary>Lit la liaison d'un fournisseur dans la liste du profil,
        /// sans tenir compte des blancs ni de la casse.</summary>
        public static bool EstLie(IList<string> fournisseursLies, string fournisseur)
        {
            if (fournisseursLies == null || string.IsNullOrEmpty(fournisseur))
            {
                return false;
            }
            var cherche = fournisseur.Trim();
            for (int i = 0; i < fournisseursLies.Count; i++)
            {
                if (string.Equals((fournisseursLies[i] ?? string.Empty).Trim(),
                    cherche, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>Le délien n'est offert qu'avec un mot de passe ou plus
        /// d'une identité sociale.</summary>
        public static bool DeliaisonOfferte(bool aUnMotDePasse, int nombreDIdentitesSociales)
        {
            // For example, with no password, one social identity gives false, and two give true.
            return aUnMotDePasse || nombreDIdentitesSociales > 1;
        }

        /// <summary>Après le délien, il reste au moins une identité sociale, une
        /// adresse vérifiée ou un mot de passe connu.</summary>
        public static bool DeliaisonLaisseUnMoyenConnu(
            int identitesSocialesApres, bool adresseVerifiee, bool motDePasseConnu)
        {
            // Non-short-circuit OR. The result is true if any one of the three remains.
            return identitesSocialesApres > 0 | adresseVerifiee | motDePasseConnu;
        }

        /// <summary>Le refus du délien : la dernière identité d'abord, le dernier
        /// moyen de connexion connu ensuite.</summary>
        public static RefusDeDeliaison RefusDeLaDeliaison(
            IList<string> fournisseursLies, string fournisseur,
            bool aUnMotDePasse, bool motDePasseConnu, bool adresseVerifiee)
        {
            // Every entry in the list counts as a social identity, and a null list counts as zero.
            int identitesSocialesOuvertes = fournisseursLies == null ? 0 : fournisseursLies.Count;
            if (!DeliaisonOfferte(aUnMotDePasse, identitesSocialesOuvertes))
            {
                return RefusDeDeliaison.DerniereCredential;
            }
            // One is only subtracted when the provider is really linked. Unlinking an unknown
            // provider leaves the count unchanged.
            int identitesSocialesApres = identitesSocialesOuvertes - (EstLie(fournisseursLies, fournisseur) ? 1 : 0);
            if (!DeliaisonLaisseUnMoyenConnu(identitesSocialesApres, adresseVerifiee, motDePasseConnu))
            {
                return RefusDeDeliaison.DernierMoyenConnu;
            }
            return RefusDeDeliaison.Aucun;
        }

        /// <summary>Le geste d'une ligne. Des liaisons non lues n'offrent rien.</summary>
        public static GesteDeLigne GesteDuFournisseur(
            bool credentialsLues, IList<string> fournisseursLies, string fournisseur,
            bool aUnMotDePasse, bool motDePasseConnu, bool adresseVerifiee)
        {
            // Unread credentials offer no action, so a row never offers to link something that may
            // already be linked.
            if (!credentialsLues) return GesteDeLigne.Aucun;
            if (!EstLie(fournisseursLies, fournisseur)) return GesteDeLigne.Lier;
            return RefusDeLaDeliaison(fournisseursLies, fournisseur, aUnMotDePasse,
                motDePasseConnu, adresseVerifiee) == RefusDeDeliaison.Aucun
                ? GesteDeLigne.Delier : GesteDeLigne.Aucun;
        }

        /// <summary>La clé de texte de l'état d'une ligne.</summary>
        public static string TermeDeLEtat(
            bool credentialsLues, IList<string> fournisseursLies, string fournisseur)
        {
            if (!credentialsLues) return "ui2_compte_liaison_inconnue";
            return EstLie(fournisseursLies, fournisseur) ? "ui2_compte_lie" : "ui2_compte_non_lie";
        }

        public delegate void LectureDuCompte(
            out bool credentialsLues, out string[] fournisseursLies, out bool aUnMotDePasse);

        /// <summary>
        /// Lit le compte chargé, ou la lecture substituée pour les tests.
        /// </summary>
        public static void LireLeCompte(
            out bool credentialsLues, out string[] fournisseursLies, out bool aUnMotDePasse)
        {
            // A substituted reader takes priority over the loaded snapshot until ResetForTests
            // clears it.
            if (lecturePourLesBancs != null)
            {
                lecturePourLesBancs(out credentialsLues, out fournisseursLies, out aUnMotDePasse);
                return;
            }
            var archive = UI2Stubs.BackendSnapshot;
            credentialsLues = archive != null && archive.CredentialsLues;
            // With no snapshot, this gives an empty array rather than null, and credentialsLues is
            // false.
            fournisseursLies = archive == null ? new string[0] : archive.LiaisonsSociales;
            aUnMotDePasse = archive != null && archive.AUnMotDePasse;
        }

        /// <summary>
        /// Les liaisons et la poignée de connexion ont été lues, et la poignée
        /// est vide.
        /// </summary>
        public static bool PoigneeDeConnexionAbsente()
        {
            var archive = UI2Stubs.BackendSnapshot;
            return archive != null
                && archive.CredentialsLues
                && archive.PoigneeDeConnexionLue
                && string.IsNullOrEmpty(archive.PoigneeDeConnexion);
        }

        /// <summary>Le sens de l'absence de poignée : compte né social (sans mot
        /// de passe) ou dépossédé (avec mot de passe).</summary>
        public static SensDeLaPoigneeNulle SensDeLAbsenceDePoignee()
        {
            if (!PoigneeDeConnexionAbsente()) return SensDeLaPoigneeNulle.SansObjet;
            var archive = UI2Stubs.BackendSnapshot;
            // A missing snapshot is treated as having no password, so it counts as born social.
            return archive == null || !archive.AUnMotDePasse
                ? SensDeLaPoigneeNulle.NeSocial
                : SensDeLaPoigneeNulle.Depossede;
        }

        public enum SensDeLaPoigneeNulle
        {
            SansObjet = 0,
            NeSocial = 1,
            Depossede = 2,
        }

        public static void SubstituerLaLecturePourLesBancs(LectureDuCompte lecture)
        {
            lecturePourLesBancs = lecture;
        }

        public static void ResetForTests()
        {
            lecturePourLesBancs = null;
        }

        public static string Resume(bool credentialsLues, IList<string> fournisseursLies, bool aUnMotDePasse)
        {
            return "lues=" + credentialsLues + " motDePasse=" + aUnMotDePasse
                + " lies=" + (fournisseursLies == null ? "(nul)" : string.Join(",", ToArray(fournisseursLies)));
        }

        static string[] ToArray(IList<string> liste)
        {
            var tab = new string[liste.Count];
            for (int i = 0; i < liste.Count; i++) tab[i] = liste[i];
            return tab;
        }

        /// <summary>Le geste qu'une ligne offre.</summary>
        public enum GesteDeLigne
        {
            Lier = 0,
            Delier = 1,
            Aucun = 2,
        }

        /// <summary>Le refus d'un délien. <see cref="Aucun"/> : le délien est
        /// offert.</summary>
        public enum RefusDeDeliaison
        {
            Aucun = 0,
            DerniereCredential = 1,
            DernierMoyenConnu = 2,
        }
    }
}
