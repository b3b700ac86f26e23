using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Reponse du service a une demande de billet de retour : accordee (match, tunnel, billet,
    /// duree, protocole, identite du serveur) ou refusee (statut HTTP, code, delai demande).
    /// </summary>
    public sealed class OnlineRejoinTicketReply
    {
        private OnlineRejoinTicketReply()
        {
        }

        public bool Success { get; private set; }
        public int Status { get; private set; }
        public string ReasonCode { get; private set; }
        public double RetryAfterSeconds { get; private set; }
        public string MatchId { get; private set; }
        public string Host { get; private set; }
        public ushort Port { get; private set; }
        public string Ticket { get; private set; }
        public double TicketTtlSeconds { get; private set; }
        public int ProtocolVersion { get; private set; }
        public IdentiteDuServeurDePartie ServerIdentity { get; private set; }

        public static OnlineRejoinTicketReply Granted(
            string matchId,
            string host,
            ushort port,
            string ticket,
            double ticketTtlSeconds,
            int protocolVersion,
            IdentiteDuServeurDePartie serverIdentity)
        {
            return new OnlineRejoinTicketReply
            {
                Success = true,
                Status = 200,
                MatchId = matchId,
                Host = host,
                Port = port,
                Ticket = ticket,
                TicketTtlSeconds = ticketTtlSeconds,
                ProtocolVersion = protocolVersion,
                ServerIdentity = serverIdentity,
            };
        }

        public static OnlineRejoinTicketReply Refused(int status, string reasonCode, double retryAfterSeconds)
        {
            return new OnlineRejoinTicketReply
            {
                Success = false,
                Status = status,
                ReasonCode = reasonCode,
                RetryAfterSeconds = retryAfterSeconds,
            };
        }
    }
}
