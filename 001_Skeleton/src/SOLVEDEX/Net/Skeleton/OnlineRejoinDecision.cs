namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Ce que la campagne de reprise fait d'un echec : reessayer (avec ou sans nouveau billet)
    /// ou s'arreter, avec une cause courte, un delai minimal et le fait que l'echec compte
    /// contre la validation du billet.
    /// </summary>
    public struct OnlineRejoinDecision
    {
        public OnlineRejoinVerdict Verdict;
        public string Cause;
        public double DelaySeconds;
        public bool CountsAsValidationFailure;

        public static OnlineRejoinDecision Of(
            OnlineRejoinVerdict verdict,
            string cause,
            double delaySeconds,
            bool countsAsValidationFailure)
        {
            return new OnlineRejoinDecision
            {
                Verdict = verdict,
                Cause = cause,
                DelaySeconds = delaySeconds < 0.0 || double.IsNaN(delaySeconds) ? 0.0 : delaySeconds,
                CountsAsValidationFailure = countsAsValidationFailure,
            };
        }

        public bool IsTerminal
        {
            get { return Verdict == OnlineRejoinVerdict.Terminal || Verdict == OnlineRejoinVerdict.TerminalUpdate; }
        }

        public override string ToString()
        {
            return "verdict=" + Verdict + " cause=" + (string.IsNullOrEmpty(Cause) ? "(aucune)" : Cause);
        }
    }
}
