using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// Les regles du parcours de liaison d'un compte social : ouverture depuis l'invite, cle
    /// d'idempotence, refus du serveur et leurs phrases.
    public static class UI2ParcoursLiaison
    {
        public const string TermeCreerMonCompte = "ui2_invite_creer_compte";
        public const string TermeCreerMonCompteCourt = "ui2_invite_creer_compte_court";

        public const string GesteTag = "UI2_PARCOURS_LIAISON";
        public const string RaisonTransport = "backend_unreachable";

        public const string RouteDeLaConclusion = "/auth/social/link/complete";
        public const string RouteDeLaDeliaison = "/auth/social/unlink";

        /// Prefixe hache avec l'etat pour former la cle d'idempotence.
        const string DomaineDeLaClef = "solvedex/lien-social/idempotence/v1|";
        public const string PrefixeDeLaClef = "lien-social-";

        public const string TermeDuTitreDeCession = "ui2_cession_titre";
        public const string TermeDeLAvertissementDeCession = "ui2_cession_pas_de_progression";

        /// Ouvre la modale de connexion en mode liaison. Si la liaison est fermee, ou si la modale
        /// ne s'ouvre pas, le geste est refuse et on ne part pas.
        public static bool OuvrirPourUnInvite(UI2ButtonStyle geste, Action apresLaLiaison, out string raison)
        {
            raison = null;
            // Refused before any modal opens; the reason text comes from the capability's resolved
            // code.
            if (!UI2Capabilities.IsAvailable(Capability_account_link))
            {
                raison = UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode(Capability_account_link));
                if (geste != null) geste.Refuse();
                return false;
            }
            if (!UI2LoginModal.Ouvrir(UI2LoginModal.Mode.Liaison, apresLaLiaison, null, null, false))
            {
                if (geste != null) geste.Refuse();
                return false;
            }
            UnityEngine.Debug.Log("[BBBUI2] UI2_INVITE_VERS_COMPTE geste=liaison-ouverte");
            return true;
        }

        /// Vrai si la capability de liaison est disponible.
        public static bool LiaisonOuverte
        {
            get { return UI2Capabilities.IsAvailable(Capability_account_link); }
        }

        public static string RaisonDeLaLiaisonFermee()
        {
            if (!LiaisonOuverte) return UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode(Capability_account_link));
            return string.Empty;
        }

        const string Capability_account_link = "account_link";

        /// Cle derivee de l'etat ; vide si l'etat est vide.
        public static string ClefDIdempotence(string etat)
        {
            string brute = (etat ?? string.Empty).Trim();
            // An empty or blank state gives an empty key rather than the hash of the prefix alone.
            if (brute.Length == 0) return string.Empty;
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                // The fixed domain prefix keeps this hash apart from any other SHA-256 of the same
                // state string.
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(DomaineDeLaClef + brute));
            }
            StringBuilder sb = new StringBuilder(PrefixeDeLaClef, PrefixeDeLaClef.Length + 32);
            // Only the first 16 of the 32 hash bytes are used, giving 32 hex characters after the
            // prefix, which matches the builder capacity.
            for (int i = 0; i < 16; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// Traduit la raison renvoyee par le serveur en refus.
        public static Refus RefusDuServeur(long statut, string raison)
        {
            // The server code is trimmed and lowercased, so "  Account_Already_Linked" still maps
            // to DejaLie.
            string code = (raison ?? string.Empty).Trim().ToLowerInvariant();
            switch (code)
            {
                case "social_identity_already_taken": return Refus.IdentiteDejaPrise;
                case "account_already_linked": return Refus.DejaLie;
                case "social_email_held_unverified": return Refus.AdresseTenueSansPreuve;
                case "social_email_requires_link": return Refus.AdresseExigeUneLiaison;
                case "last_credential": return Refus.DerniereCredential;
                case "reauthentication_required": return Refus.PreuveExigee;
                case "link_recent_grace": return Refus.LiaisonSuspendue;
                default:
                    // Status 0 with an unrecognised reason means there was no refusal, and it is
                    // not logged as unknown.
                    if (statut == 0) return Refus.Aucun;
                    UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PARCOURS_LIAISON refus-inconnu statut=" + statut + " raison=" + code);
                    return Refus.Inconnu;
            }
        }

        /// Un echec est lu comme un 409 portant le code du serveur.
        public static Refus RefusDunResultat(UI2Auth.Resultat resultat)
        {
            if (resultat.Reussi) return Refus.Aucun;
            // The status is always 409 here, so a failure with an unknown code gives Inconnu and
            // never Aucun.
            return RefusDuServeur(409, resultat.CodeServeur);
        }

        public static string TermeDunRefus(Refus refus)
        {
            switch (refus)
            {
                case Refus.IdentiteDejaPrise: return "ui2_liaison_identite_deja_prise";
                case Refus.DejaLie: return "ui2_liaison_deja_lie";
                case Refus.AdresseTenueSansPreuve: return "ui2_liaison_adresse_tenue";
                case Refus.AdresseExigeUneLiaison: return "ui2_liaison_adresse_verifiee";
                case Refus.DerniereCredential: return "ui2_liaison_derniere_credential";
                case Refus.PreuveExigee: return "ui2_liaison_preuve_exigee";
                case Refus.Inconnu: return "ui2_liaison_refus_inconnu";
                case Refus.LiaisonSuspendue: return "ui2_auth_echec_liaison_suspendue_sans_delai";
                default: return string.Empty;
            }
        }

        /// La phrase d'un refus dans la langue donnee, avec le nom du fournisseur.
        public static string Phrase(Refus refus, string fournisseur, string langue)
        {
            if (refus == Refus.Aucun) return string.Empty;
            return UI2Strings.Format(TermeDunRefus(refus), langue, string.Empty, UI2ParcoursSocial.NomDuFournisseur(fournisseur));
        }

        public static string PhraseDunePreuveExigee(bool motDePasseEnvoye, string langue)
        {
            if (!motDePasseEnvoye) return UI2Strings.Resolve("ui2_liaison_preuve_exigee", langue, "Prove it's you to continue.");
            return UI2Strings.Resolve("ui2_liaison_mot_de_passe_faux", langue, "Incorrect password.");
        }

        /// Vrai a partir de l'appel numero 2, et uniquement si la cession est acceptee.
        public static bool DrapeauDeCession(int numeroDeLAppel, bool cessionAcceptee)
        {
            // The first call never carries the cession flag, even when the cession has already
            // been accepted.
            return numeroDeLAppel >= 2 && cessionAcceptee;
        }

        public static bool LaisseLeFluxVivant(Refus refus)
        {
            // Only this refusal keeps the link flow open; every other one ends it.
            return refus == Refus.AdresseTenueSansPreuve;
        }

        public static string TermeDunGesteDeCession(GesteDeCession geste)
        {
            if (geste == GesteDeCession.MeConnecterACeCompte) return "ui2_cession_me_connecter";
            return "ui2_cession_retirer_et_lier";
        }

        public static bool MotDePasseExigeAvantLeNavigateur(bool compteComplet, bool aUnMotDePasse)
        {
            // The password is asked for before the browser only on a full account that already has
            // a password.
            return compteComplet && aUnMotDePasse;
        }

        /// le mot de passe ne passe jamais par la trace
        public static string TraceDuMotDePasse(string motDePasse)
        {
            // Longueur exclue aussi.
            return string.IsNullOrEmpty(motDePasse) ? "absent" : "present";
        }

        /// <summary>
        /// The order shown on screen; the sign-in choice comes first.
        /// </summary>
        public static readonly GesteDeCession[] GestesDeCessionDansLOrdre =
        {
            GesteDeCession.MeConnecterACeCompte,
            GesteDeCession.LaRetirerEtLaLierIci
        };

        public enum GesteDeCession
        {
            /// Abandonner le brouillon et se connecter a ce compte.
            MeConnecterACeCompte,
            LaRetirerEtLaLierIci
        }

        public enum Refus
        {
            /// Le POST a abouti.
            Aucun,
            IdentiteDejaPrise,
            DejaLie,
            AdresseTenueSansPreuve,
            AdresseExigeUneLiaison,
            DerniereCredential,
            PreuveExigee,
            /// Une raison hors du vocabulaire ci-dessus.
            Inconnu,
            LiaisonSuspendue
        }
    }
}
