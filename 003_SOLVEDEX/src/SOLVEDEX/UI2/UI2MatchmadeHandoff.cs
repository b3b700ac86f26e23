using System;
using System.Threading;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.UI2
{
    /// <summary>Relais étroit entre l'entrée en file (serveur d'attente) et l'arête de jonction (worker de lancement) :
    /// la connexion déjà engagée et la clef éphémère. Thread-safe ; vidé si le joueur sort de la file.</summary>
    public static class UI2MatchmadeHandoff
    {
        /// <summary>Issue nommée d'une charge : aucune encore, connexion engagée, échec nommé, ou MatchStart reçu.</summary>
        public enum IssueDeLaCharge : byte { Aucune = 0, ConnexionEngagee, EchecNomme, MatchStartRecu }

        /// <summary>
        /// An immutable snapshot of the join details. The handoff owns Clef while the payload is
        /// held, and whoever takes it owns Clef afterwards.
        /// </summary>
        public sealed class Charge
        {
            public Charge(string code, string hote, ushort port, string billet, JoinEphemeralKey clef, IdentiteDuServeurDePartie identiteDuServeur = null)
            {
                Code = code;
                Hote = hote;
                Port = port;
                Billet = billet;
                Clef = clef;
                IdentiteDuServeur = identiteDuServeur;
            }

            public string Code { get; }
            public string Hote { get; }
            public ushort Port { get; }
            public string Billet { get; }
            public JoinEphemeralKey Clef { get; }
            public IdentiteDuServeurDePartie IdentiteDuServeur { get; }
        }

        private static readonly object Verrou = new object();
        private static Charge enAttente;
        private static IssueDeLaCharge issue = IssueDeLaCharge.Aucune;
        private static string causeDeLIssue;
        private static string abandonDemande;

        public static bool EnAttente { get { lock (Verrou) return enAttente != null; } }

        /// <summary>La conversation de file peut-elle se clore ? VRAI seulement sur un match servi dont l'issue est
        /// le MatchStart reçu.</summary>
        public static bool LaConversationDeFilePeutSeFermer(bool matchServi)
        {
            // Only a served match whose recorded outcome is MatchStartRecu allows closing. Any
            // other outcome keeps the queue conversation open.
            lock (Verrou) return matchServi && issue == IssueDeLaCharge.MatchStartRecu;
        }

        public static IssueDeLaCharge Issue { get { lock (Verrou) return issue; } }
        /// <summary>
        /// Null is returned as an empty string so callers never need a null check.
        /// </summary>
        public static string CauseDeLIssue { get { lock (Verrou) return causeDeLIssue ?? string.Empty; } }

        /// <summary>Le worker d'entrée en file a engagé la connexion (issue heureuse).</summary>
        public static void MarquerConnexionEngagee(string code)
        {
            lock (Verrou)
            {
                issue = IssueDeLaCharge.ConnexionEngagee;
                causeDeLIssue = code ?? string.Empty;
            }
        }

        /// <summary>Le MatchStart a été reçu.</summary>
        public static void MarquerMatchStartRecu(string code)
        {
            lock (Verrou)
            {
                issue = IssueDeLaCharge.MatchStartRecu;
                causeDeLIssue = code ?? string.Empty;
            }
        }

        public static void MarquerEchecNomme(string cause)
        {
            lock (Verrou)
            {
                issue = IssueDeLaCharge.EchecNomme;
                causeDeLIssue = cause ?? string.Empty;
            }
        }

        public static void Deposer(Charge charge)
        {
            if (charge == null) throw new ArgumentNullException(nameof(charge));
            lock (Verrou)
            {
                // A replaced payload's key is disposed, unless the same instance is being
                // deposited again, which would dispose the key still in use.
                if (enAttente != null && !ReferenceEquals(enAttente, charge)) enAttente.Clef?.Dispose();
                enAttente = charge;
                // A new payload resets the outcome, so a previous match's result cannot be read
                // for this one.
                issue = IssueDeLaCharge.Aucune;
                causeDeLIssue = string.Empty;
            }
        }

        public static bool TryPrendre(out Charge charge)
        {
            lock (Verrou)
            {
                charge = enAttente;
                // Taking is one-shot: the payload leaves the handoff and the caller now owns the
                // key.
                enAttente = null;
                return charge != null;
            }
        }

        /// <summary>Le joueur est sorti de la file sans match : la charge ne doit jamais survivre côté client.</summary>
        public static void Vider()
        {
            Charge a;
            lock (Verrou)
            {
                a = enAttente;
                enAttente = null;
                issue = IssueDeLaCharge.Aucune;
                causeDeLIssue = string.Empty;
            }
            // The key is disposed outside the lock so Dispose never runs while other threads wait
            // on Verrou.
            a?.Clef?.Dispose();
        }

        /// <summary>Le joueur a quitté pendant que la connexion était engagée dans un worker arrière-plan :
        /// la cause est gardée pour ce worker.</summary>
        public static void DemanderLAbandon(string cause)
        {
            // An empty cause is stored as "file" so that TryPrendreLAbandon still reports a
            // request.
            lock (Verrou) abandonDemande = string.IsNullOrEmpty(cause) ? "file" : cause;
            // Une charge pas encore prise devient inutile ; le worker deja connecte la prend ensuite pour abandonner.
            Vider();
        }

        public static bool TryPrendreLAbandon(out string cause)
        {
            lock (Verrou)
            {
                cause = abandonDemande;
                // The request is cleared on read, so only one worker receives it.
                abandonDemande = null;
                return cause != null;
            }
        }
    }
}
