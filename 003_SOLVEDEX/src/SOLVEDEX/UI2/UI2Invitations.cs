/*
 * Keeps the client's static list of pending invitations, plus the set of invitation ids already
 * dismissed or expired. Poser replaces the list with a server response minus any id in that set.
 * NoterLeRetrait and Perimer remove entries and add their ids to the set, so a later response
 * cannot bring them back, and each change raises Change. EcheanceLocale converts a server expiry
 * into the local clock that TryLaPlusRecente and Perimer compare against. The routes, refusal
 * codes and capability checks support calling and interpreting the invitation endpoints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2Invitations
    {
        public static event Action Change;
        private static void Notifier()
        {
            if (Change != null)
            {
                Change();
            }
        }

        public const string Tag = "UI2_INVITATIONS";

        public const string Capabilite = "social_invitations";

        public const string RouteDeLecture = "/me/invitations";

        public const string RaisonCompteIntrouvable = "account_not_found";

        public const string RaisonCompteRequis = "account_required";

        public const string RaisonCompteBanni = "account_banned";

        public const string RaisonCompteSuspendu = "account_suspended";

        public const string RaisonConflitDeClef = "idempotency_conflict";

        public const string RaisonClefInvalide = "invalid_idempotency_key";

        public const string RaisonSalonInvalide = "invitation_lobby_invalid";

        public const string RaisonSalonPlein = "invitation_lobby_full";

        public const string RaisonDebitAtteint = "invitation_rate_limited";

        public const string RaisonInvitationsFermees = "social_invitations_disabled";

        public const string RaisonTransport = "backend_unreachable";

        public const string RaisonRefusInconnu = "capability_unknown";

        public const string RaisonPasDeSalon = "invitation_no_lobby";

        public const string TermeInviter = "ui2_social_inviter";
        public const string TermeEnvoyee = "ui2_social_invitation_envoyee";
        public const string TermeToast = "ui2_social_invitation_toast";
        public const string TermeIgnorer = "ui2_social_invitation_ignorer";
        public const string TermeSalonRejoignable = "ui2_reglages_salon_rejoignable";
        /// <summary>
        /// Refusal codes that RaisonDuRefus passes through unchanged. RaisonTransport and
        /// RaisonRefusInconnu are not in this list, so they map to RaisonRefusInconnu.
        /// </summary>
        private static readonly string[] refusConnus =
        {
            RaisonCompteIntrouvable,
            RaisonCompteRequis,
            RaisonCompteBanni,
            RaisonCompteSuspendu,
            RaisonConflitDeClef,
            RaisonClefInvalide,
            RaisonSalonInvalide,
            RaisonSalonPlein,
            RaisonDebitAtteint,
            RaisonInvitationsFermees,
            RaisonPasDeSalon
        };

        public struct Invitation
        {
            public string invitationId;
            public string solvedexId;
            public string displayName;
            public string handle;
            public string code;
            public string expiresAt;
            /// <summary>
            /// Expiry on the local clock, from EcheanceLocale; NegativeInfinity when the server
            /// value could not be read.
            /// </summary>
            public double echeanceLocale;
            public bool anonymise;

            public string TexteRiche()
            {
                return UI2Handle.Riche(handle, displayName, UI2Clair.EncreDouce, anonymise);
            }
        }

        private static readonly List<Invitation> pendantes = new List<Invitation>();

        /// <summary>
        /// Ids dismissed or expired under the current account, compared ordinally. Only
        /// OublierLeCompte and ResetForTests clear it.
        /// </summary>
        private static readonly HashSet<string> traitees = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// False until the first accepted Poser, so an empty list can be told apart from one never
        /// received.
        /// </summary>
        private static bool servies;

        /// <summary>
        /// The id is percent-escaped as a single path segment, so "a/b" becomes a%2Fb; null gives
        /// an empty segment.
        /// </summary>
        public static string RouteDEnvoi(string solvedexId)
        {
            return "/me/friends/" + Uri.EscapeDataString(solvedexId ?? string.Empty) + "/invitations";
        }

        public static string RouteDeRetrait(string invitationId)
        {
            return "/me/invitations/" + Uri.EscapeDataString(invitationId ?? string.Empty) + "/dismiss";
        }

        public static IEnumerable<string> RefusConnus
        {
            get { return refusConnus; }
        }

        /// <summary>
        /// Trims the code and matches it ordinally against refusConnus. Null, empty or any other
        /// code, including case variants, gives RaisonRefusInconnu.
        /// </summary>
        public static string RaisonDuRefus(string codeServi)
        {
            string code = (codeServi ?? string.Empty).Trim();
            for (int i = 0; i < refusConnus.Length; i++)
            {
                if (string.Equals(refusConnus[i], code, StringComparison.Ordinal))
                {
                    return code;
                }
            }
            return RaisonRefusInconnu;
        }

        /// <summary>
        /// Exposes the same list instance this class edits, in served order.
        /// </summary>
        public static IList<Invitation> Pendantes
        {
            get { return pendantes; }
        }

        public static bool Servies
        {
            get { return servies; }
        }

        public static bool Ouvertes
        {
            get { return UI2Capabilities.IsAvailable(Capabilite); }
        }

        public static string RaisonDeLaFermeture
        {
            get { return UI2Capabilities.ResolveReasonCode(Capabilite); }
        }

        /// <summary>
        /// Ignored entirely when UI2Stubs.EcritureSocialeObsolete returns true. Otherwise the list
        /// is replaced rather than merged, and a null response yields an empty list that still
        /// counts as served.
        /// </summary>
        public static void Poser(IEnumerable<Invitation> servi)
        {
            if (UI2Stubs.EcritureSocialeObsolete(Tag))
            {
                return;
            }

            pendantes.Clear();
            if (servi != null)
            {
                foreach (Invitation invitation in servi)
                {
                    if (!traitees.Contains(invitation.invitationId))
                    {
                        pendantes.Add(invitation);
                    }
                }
            }
            servies = true;
            Notifier();
        }

        public static void NoterLeRetrait(string invitationId)
        {
            if (UI2Stubs.EcritureSocialeObsolete(Tag))
            {
                return;
            }

            bool retire = false;
            // The id is remembered even when nothing pending matches, so a later Poser filters it
            // out too; null is stored as an empty string. Walking backwards keeps indices valid
            // across RemoveAt.
            traitees.Add(invitationId ?? string.Empty);
            for (int i = pendantes.Count - 1; i >= 0; i--)
            {
                if (string.Equals(pendantes[i].invitationId, invitationId, StringComparison.Ordinal))
                {
                    pendantes.RemoveAt(i);
                    retire = true;
                }
            }
            if (retire)
            {
                Notifier();
            }
        }

        /// <summary>
        /// Returns the first entry in list order whose local expiry is still after maintenant, not
        /// the one with the latest date.
        /// </summary>
        public static bool TryLaPlusRecente(double maintenant, out Invitation invitation)
        {
            for (int i = 0; i < pendantes.Count; i++)
            {
                if (pendantes[i].echeanceLocale > maintenant)
                {
                    invitation = pendantes[i];
                    return true;
                }
            }
            invitation = default(Invitation);
            return false;
        }

        /// <summary>
        /// Removes every entry whose expiry is at or before maintenant and remembers its id.
        /// Unreadable expiries (NegativeInfinity) go on the first call. Unlike Poser and
        /// NoterLeRetrait, it has no obsolete-write check.
        /// </summary>
        public static int Perimer(double maintenant)
        {
            int retirees = 0;
            for (int i = pendantes.Count - 1; i >= 0; i--)
            {
                if (pendantes[i].echeanceLocale <= maintenant)
                {
                    traitees.Add(pendantes[i].invitationId);
                    pendantes.RemoveAt(i);
                    retirees++;
                }
            }
            if (retirees > 0)
            {
                Notifier();
            }
            return retirees;
        }

        /// <summary>
        /// Shifts the server expiry onto the local clock: 30 s left on the server with
        /// maintenantPoste at 100 gives 130. The parse yields a UTC DateTime and DateTime
        /// subtraction ignores Kind, so maintenantServeur must also be UTC.
        /// </summary>
        public static double EcheanceLocale(string expiresAt, DateTime maintenantServeur, double maintenantPoste)
        {
            DateTime echeance;
            if (string.IsNullOrEmpty(expiresAt)
                || !DateTime.TryParse(expiresAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out echeance))
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " expires_at=illisible consequence=invitation-consideree-expiree");
                return double.NegativeInfinity;
            }
            double restant = (echeance - maintenantServeur).TotalSeconds;
            return maintenantPoste + restant;
        }

        /// <summary>
        /// Clears everything and notifies subscribers. ResetForTests differs: it also drops the
        /// subscribers and raises nothing.
        /// </summary>
        public static void OublierLeCompte()
        {
            traitees.Clear();
            pendantes.Clear();
            servies = false;
            Notifier();
        }

        public static void ResetForTests()
        {
            traitees.Clear();
            Change = null;
            pendantes.Clear();
            servies = false;
        }
    }
}
