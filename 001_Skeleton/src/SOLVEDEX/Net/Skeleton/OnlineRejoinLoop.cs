using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Compteurs et billet d'une campagne de reprise pour une reference : tentatives lancees et
    /// echouees, echecs de validation (deux au plus), delai entre tentatives qui double de 1 s a
    /// 15 s, et le billet garde tant qu'il reste valide.
    /// </summary>
    public sealed class OnlineRejoinLoop
    {
        public const int MaximumFailedAttempts = 12;
        public const int MaximumValidationFailures = 2;
        public const double FirstDelaySeconds = 1.0;
        public const double MaximumDelaySeconds = 15.0;
        /// <summary>Un billet est renouvele avant cette marge de son expiration.</summary>
        public const double TicketMarginSeconds = 5.0;

        private readonly bool inert;
        private double ticketExpiresAtSeconds = double.NaN;
        private int consecutiveFailures;
        private double requestedDelaySeconds;

        public OnlineRejoinLoop(bool inert)
        {
            this.inert = inert;
        }

        public int AttemptsStarted { get; private set; }
        public int FailedAttempts { get; private set; }
        public int ValidationFailures { get; private set; }
        public string Ticket { get; private set; }

        public bool HasTicket
        {
            get { return Ticket != null; }
        }

        public void BeginAttempt()
        {
            AttemptsStarted++;
        }

        /// <summary>Une cible inerte n'a jamais besoin de billet.</summary>
        public bool NeedsNewTicket(double nowSeconds)
        {
            if (inert)
            {
                return false;
            }
            return Ticket == null || double.IsNaN(ticketExpiresAtSeconds)
                   || nowSeconds >= ticketExpiresAtSeconds - TicketMarginSeconds;
        }

        public void OnTicketIssued(string ticket, double ttlSeconds, double nowSeconds)
        {
            Ticket = ticket;
            ticketExpiresAtSeconds = nowSeconds + Math.Max(0.0, ttlSeconds);
        }

        public void OnTicketConsumed()
        {
            DiscardTicket();
        }

        public void DiscardTicket()
        {
            Ticket = null;
            ticketExpiresAtSeconds = double.NaN;
        }

        /// <summary>
        /// Une chute de session ouvre ou prolonge la campagne ; une chute terminale passe telle
        /// quelle.
        /// </summary>
        public OnlineRejoinDecision ObserveLoss(OnlineRejoinDecision decision)
        {
            consecutiveFailures = 0;
            requestedDelaySeconds = decision.DelaySeconds;
            return decision;
        }

        /// <summary>
        /// Compte l'echec d'une tentative et rend la decision finale : la meme, ou terminale
        /// quand les tentatives ou les validations sont epuisees.
        /// </summary>
        public OnlineRejoinDecision Observe(OnlineRejoinDecision decision)
        {
            FailedAttempts++;
            consecutiveFailures++;
            requestedDelaySeconds = decision.DelaySeconds;
            if (decision.IsTerminal)
            {
                return decision;
            }
            if (decision.CountsAsValidationFailure)
            {
                ValidationFailures++;
                if (ValidationFailures >= MaximumValidationFailures)
                {
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal,
                        "validation-epuisee:" + decision.Cause, 0.0, true);
                }
            }
            if (FailedAttempts >= MaximumFailedAttempts)
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal,
                    "tentatives-epuisees:" + decision.Cause, 0.0, decision.CountsAsValidationFailure);
            }
            if (decision.Verdict == OnlineRejoinVerdict.RetryWithNewTicket)
            {
                DiscardTicket();
            }
            return decision;
        }

        /// <summary>1 s, 2 s, 4 s... jusqu'a 15 s, jamais moins que le delai demande.</summary>
        public double NextDelaySeconds()
        {
            double delay = FirstDelaySeconds;
            for (int i = 0; i < consecutiveFailures && delay < MaximumDelaySeconds; i++)
            {
                delay *= 2.0;
            }
            delay = Math.Min(delay, MaximumDelaySeconds);
            return Math.Max(delay, requestedDelaySeconds);
        }

        public void OnAdmitted()
        {
            DiscardTicket();
            consecutiveFailures = 0;
            requestedDelaySeconds = 0.0;
        }

        /// <summary>La main est reprise : la campagne repart de zero pour une prochaine chute.</summary>
        public void OnResumed()
        {
            ResetCampaign();
        }

        public void ResetCampaign()
        {
            AttemptsStarted = 0;
            FailedAttempts = 0;
            ValidationFailures = 0;
            consecutiveFailures = 0;
            requestedDelaySeconds = 0.0;
        }
    }
}
