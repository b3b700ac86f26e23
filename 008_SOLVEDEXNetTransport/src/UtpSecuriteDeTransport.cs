using System;
using Unity.Networking.Transport;
using Unity.Networking.Transport.TLS;

namespace SOLVEDEX.Net.Transport
{
    /// <summary>
    /// Rôle DTLS de ce transport. Un serveur détient son certificat et sa clé
    /// PEM ; un client détient l'autorité épinglée et le nom attendu. Les
    /// paramètres ne sont appliqués qu'aux réglages Unity Transport.
    /// </summary>
    public sealed class UtpSecuriteDeTransport
    {
        private readonly string certificatPem;
        private readonly string clePriveePem;
        private readonly string autoriteEpingleePem;
        private readonly string nomAttendu;

        public bool EstServeur { get; }

        /// <summary>
        /// Each role keeps only its own material: a server has no pinned authority, a client has no
        /// private key.
        /// </summary>
        private UtpSecuriteDeTransport(
            bool estServeur,
            string certificatPem,
            string clePriveePem,
            string autoriteEpingleePem,
            string nomAttendu)
        {
            EstServeur = estServeur;
            this.certificatPem = certificatPem;
            this.clePriveePem = clePriveePem;
            this.autoriteEpingleePem = autoriteEpingleePem;
            this.nomAttendu = nomAttendu;
        }

        /// <summary>
        /// Serveur DTLS : certificat et clé PEM dont il est seul dépositaire.
        /// </summary>
        public static UtpSecuriteDeTransport Serveur(
            string certificatPem,
            string clePriveePem)
        {
            if (string.IsNullOrEmpty(certificatPem)
                || string.IsNullOrEmpty(clePriveePem))
            {
                throw new ArgumentException(
                    "Un serveur DTLS exige un certificat et une cle.");
            }

            return new UtpSecuriteDeTransport(
                true, certificatPem, clePriveePem, null, null);
        }

        /// <summary>
        /// Client DTLS : certificat épinglé de la partie et nom hôte attendu,
        /// jamais vide.
        /// </summary>
        public static UtpSecuriteDeTransport Client(
            string certificatEpinglePem,
            string nomAttendu)
        {
            if (string.IsNullOrEmpty(certificatEpinglePem))
            {
                throw new ArgumentException(
                    "Un client DTLS exige le certificat epingle de sa partie.");
            }

            // Whitespace is rejected here, unlike the certificate check, because the name is
            // matched against the peer.
            if (string.IsNullOrWhiteSpace(nomAttendu))
            {
                throw new ArgumentException(
                    "Un client DTLS exige le nom attendu de sa partie.");
            }

            return new UtpSecuriteDeTransport(
                false, null, null, certificatEpinglePem, nomAttendu);
        }

        /// <summary>
        /// Client de mesure : autorité épinglée obligatoire, nom attendu
        /// facultatif.
        /// </summary>
        public static UtpSecuriteDeTransport ClientDeMesure(
            string autoriteEpingleePem,
            string nomAttendu)
        {
            // Unlike Client, the expected name is optional here; null becomes an empty string
            // before it reaches the settings.
            if (string.IsNullOrEmpty(autoriteEpingleePem))
            {
                throw new ArgumentException(
                    "Un client DTLS de mesure exige une autorite epinglee.");
            }

            return new UtpSecuriteDeTransport(
                false, null, null, autoriteEpingleePem, nomAttendu ?? string.Empty);
        }

        /// <summary>
        /// Applique les paramètres sécurisés du rôle aux réglages Unity
        /// Transport.
        /// </summary>
        internal void Appliquer(ref NetworkSettings settings)
        {
            // The role decides the parameter set, so a server never receives client parameters or
            // the reverse.
            if (EstServeur)
            {
                settings.WithSecureServerParameters(certificatPem, clePriveePem);
            }
            else
            {
                settings.WithSecureClientParameters(autoriteEpingleePem, nomAttendu);
            }
        }

        public override string ToString()
        {
            // Prints only the role, never the PEM material it holds.
            return EstServeur ? "dtls-serveur" : "dtls-client";
        }
    }
}
