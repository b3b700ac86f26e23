using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// Le pur de la suppression de compte, sans le moindre MonoBehaviour : clé d'idempotence,
    /// lecture des refus par leur code, et sort de la page selon le dépôt et la consultation.
    public static class UI2SuppressionDeCompte
    {
        // Clé d'idempotence côté client : 8 à 128 caractères.
        public static string NouvelleClef()
        {
            // The prefix plus a 32-character "N" GUID gives 38 characters from [a-z0-9-], which
            // lies within 8..128 and always passes ClefValide.
            return PrefixeDeClef + Guid.NewGuid().ToString("N");
        }

        public const string Route = "/me/deletion";
        public const string Tag = "UI2_SUPPRESSION_COMPTE";
        public const string PrefixeDeClef = "suppr-";

        public const int ClefLongueurMinimale = 8;

        public const int ClefLongueurMaximale = 128;

        public static bool ClefValide(string clef)
        {
            // The length bounds are checked first, so an empty or null key is rejected before any
            // character is read.
            if (string.IsNullOrEmpty(clef) || clef.Length < ClefLongueurMinimale || clef.Length > ClefLongueurMaximale)
            {
                return false;
            }

            for (int i = 0; i < clef.Length; i++)
            {
                char c = clef[i];
                // Only ASCII letters and digits plus '-', '_' and '.' are allowed; any accented or
                // other Unicode letter makes the key invalid.
                bool autorise = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.';
                if (!autorise)
                {
                    return false;
                }
            }

            return true;
        }

        public enum Issue
        {
            // La programmation est acquise : remplacée, rejouée ou neuve, le statut et l'échéance sont là.
            Programmee = 0,

            // Ni échéance ni refus lisibles : la demande a pu leur passer sous le nez.
            Incertaine = 1,

            // Le pseudo relu par la fenêtre n'est pas celui du compte : rien n'a été changé.
            PseudoChange = 2,

            MotDePasseRefuse = 3,
            TropDeTentatives = 4,
            DemandeTropRapprochee = 5,
            AppareilNonReconnu = 6,
            DejaProgrammee = 7,
            ConflitDeClef = 8,

            // La session ne répond plus : aucune relance ne servirait.
            SessionExpiree = 9,
            Transport = 10,
            ServeurIndisponible = 11,
            ReponseInvalide = 12,
            RefusInattendu = 13,

            // La consultation a vu le compte sans demande de suppression en attente.
            AucuneDemande = 14,

            // Refus locaux, avant tout envoi.
            PseudoInconnu = 15,
            PreuveManquante = 16,
            SessionAbsente = 17,
            ClefInvalide = 18,
            NonConfigure = 19,
        }

        public enum VarianteDuResultat
        {
            EcheanceServie = 0,
            DejaProgrammeeSansDate = 1,
            AucuneDemandeEnAttente = 2,
            Incertaine = 3,
        }

        public static VarianteDuResultat VarianteDeLaPage(Resultat depot, Resultat consultation)
        {
            // A deposit that is scheduled wins, even if a later read saw no pending request.
            if (depot != null && depot.Programmee)
            {
                return VarianteDuResultat.EcheanceServie;
            }

            // A read that found no request comes before an "already scheduled" deposit refusal,
            // since the read is the more direct evidence.
            if (consultation != null && consultation.issue == Issue.AucuneDemande)
            {
                return VarianteDuResultat.AucuneDemandeEnAttente;
            }

            if (depot != null && depot.issue == Issue.DejaProgrammee)
            {
                return VarianteDuResultat.DejaProgrammeeSansDate;
            }

            return VarianteDuResultat.Incertaine;
        }

        /// L'accusé de réception du dépôt : envoyé, aucun, ou inconnu quand la réponse ne le tranche pas.
        public enum EtatDeLAccuse
        {
            Envoye = 0,
            Aucun = 1,
            Inconnu = 2,
        }

        /// <summary>
        /// Unknown whenever the result cannot settle it: a null result, a replay, a read, or any
        /// refusal.
        /// </summary>
        public static EtatDeLAccuse EtatDeLAccuseDeReception(Resultat resultat)
        {
            if (resultat == null || !resultat.AccuseDeReceptionConnu)
            {
                return EtatDeLAccuse.Inconnu;
            }

            return resultat.accuseDeReceptionEnFile ? EtatDeLAccuse.Envoye : EtatDeLAccuse.Aucun;
        }

        public enum EtatDeMarque
        {
            /// La demande est servie : la marque est confirmée.
            Confirmer = 0,

            /// On ne sait pas encore : la marque reste telle quelle.
            Tenir = 1,

            /// Le serveur a tranché sans programmer : la marque est retirée.
            Retirer = 2,
        }

        public static EtatDeMarque SortDeLaMarque(Issue issue)
        {
            switch (issue)
            {
                // Only a scheduled result confirms the mark. Every refusal not listed below, such
                // as a password refusal or a key conflict, removes it.
                case Issue.Programmee:
                    return EtatDeMarque.Confirmer;

                // Rien ne prouve encore que la demande existe ou non.
                case Issue.Incertaine:
                // Already-scheduled holds rather than confirms, because no due date was served
                // with it.
                case Issue.DejaProgrammee:
                // A dead session, a transport failure or a local refusal proves nothing either way
                // about the request, so the mark is kept.
                case Issue.SessionExpiree:
                case Issue.Transport:
                case Issue.ServeurIndisponible:
                case Issue.ReponseInvalide:
                case Issue.PseudoInconnu:
                case Issue.PreuveManquante:
                case Issue.SessionAbsente:
                case Issue.ClefInvalide:
                case Issue.NonConfigure:
                    return EtatDeMarque.Tenir;
                default:
                    return EtatDeMarque.Retirer;
            }
        }

        // Le code nommé pose le sort. Le statut seul ne suffit pas.

        public static bool EstUnRefusDeSession(long statut, string code)
        {
            // `reauthentication_required` et `guest_device_token_invalid` sont des preuves refusées,
            // jamais une session morte.
            return statut == 401 && !string.Equals(code, "reauthentication_required", StringComparison.Ordinal) && !string.Equals(code, "guest_device_token_invalid", StringComparison.Ordinal);
        }

        public static Issue InterpreterUnRefus(long statut, string code)
        {
            // The named code is matched first. A null code falls through to the status-based
            // defaults.
            switch (code ?? string.Empty)
            {
                case "deletion_confirmation_mismatch":
                    return Issue.PseudoChange;
                case "reauthentication_required":
                    return Issue.MotDePasseRefuse;
                case "auth_rate_limit":
                    return Issue.TropDeTentatives;
                case "deletion_rate_limit":
                    return Issue.DemandeTropRapprochee;

                // Le jeton d'appareil venu du client — invité orphelin ou bascule trahie —, jamais l'INVALID_CREDENTIALS ordinaire d'une session adressée.
                case "invalid_device_token":
                case "guest_device_token_invalid":
                    return Issue.AppareilNonReconnu;
                case "deletion_already_pending":
                    return Issue.DejaProgrammee;
                case "idempotency_conflict":
                    return Issue.ConflitDeClef;
                case "auth_session_invalid":
                case "bearer_token_required":
                    return Issue.SessionExpiree;
                case "deletion_not_found":
                    return Issue.AucuneDemande;
                default:
                    // Unnamed 5xx and 408 responses mean the server was unavailable, as opposed to
                    // refusing the request.
                    if (statut >= 500 || statut == 408)
                    {
                        return Issue.ServeurIndisponible;
                    }

                    // An unnamed 401 is still a dead session. The two named 401 codes above are
                    // instead rejected proofs.
                    return statut == 401 ? Issue.SessionExpiree : Issue.RefusInattendu;
            }
        }

        public sealed class Resultat
        {
            /// Vraie pour une lecture par consultation, jamais pour un dépôt.
            public readonly bool consultee;

            public readonly Issue issue;
            public readonly long statut;
            public readonly string codeServeur;
            public readonly int secondesAvantDeReessayer;
            public readonly string identifiantDeDemande;
            public readonly DateTime echeanceUtc;
            public readonly int joursRestants;
            public readonly bool accuseDeReceptionEnFile;
            public readonly int recompensesNonReclamees;
            public readonly int premiumNonReclame;
            public readonly bool rejeuIdempotent;

            Resultat(Issue issue, long statut, string codeServeur, int secondes, string identifiant, DateTime echeance, int jours, bool accuse, int recompenses, int premium, bool rejeu, bool consultee)
            {
                this.consultee = consultee;
                this.issue = issue;
                this.statut = statut;
                this.codeServeur = codeServeur ?? string.Empty;
                // Negative counts are clamped to 0, so callers never see a negative wait or reward
                // count.
                secondesAvantDeReessayer = Mathf.Max(0, secondes);
                identifiantDeDemande = identifiant;
                echeanceUtc = echeance;
                joursRestants = jours;
                accuseDeReceptionEnFile = accuse;
                recompensesNonReclamees = Mathf.Max(0, recompenses);
                premiumNonReclame = Mathf.Max(0, premium);
                rejeuIdempotent = rejeu;
            }

            public bool Programmee
            {
                get { return issue == Issue.Programmee; }
            }

            // Seul un dépôt neuf, ni rejoué ni consulté, dit si l'accusé est parti.
            public bool AccuseDeReceptionConnu
            {
                get { return issue == Issue.Programmee && !rejeuIdempotent && !consultee; }
            }

            public bool RefusLocal
            {
                // Relies on the local refusals being declared last in Issue, from PseudoInconnu
                // (15) upward; inserting a server issue after it would misclassify it.
                get { return issue >= Issue.PseudoInconnu; }
            }

            public static Resultat Succes(long statut, string identifiant, DateTime echeanceUtc, int joursRestants, bool accuse, int recompenses, int premium, bool rejeu)
            {
                return new Resultat(Issue.Programmee, statut, string.Empty, 0, identifiant, echeanceUtc, joursRestants, accuse, recompenses, premium, rejeu, false);
            }

            public static Resultat Consultee(long statut, string identifiant, DateTime echeanceUtc, int joursRestants, int recompenses, int premium)
            {
                // A read never reports the receipt as sent and is never a replay, so its receipt
                // state is always unknown.
                return new Resultat(Issue.Programmee, statut, string.Empty, 0, identifiant, echeanceUtc, joursRestants, false, recompenses, premium, false, true);
            }

            public static Resultat Refus(Issue issue, long statut, string code, int secondes)
            {
                // A refusal has no request id, no due date and -1 remaining days, so -1 marks days
                // that are not known.
                return new Resultat(issue, statut, code, secondes, null, default(DateTime), -1, false, 0, 0, false, false);
            }

            public override string ToString()
            {
                return issue.ToString()
                    + (statut != 0 ? " statut=" + statut : string.Empty)
                    + (string.IsNullOrEmpty(codeServeur) ? string.Empty : " code=" + codeServeur)
                    + (consultee ? " consultee=1" : string.Empty);
            }
        }
    }
}
