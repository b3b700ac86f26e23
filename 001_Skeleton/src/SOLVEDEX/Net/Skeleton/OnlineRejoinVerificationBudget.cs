using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Seau de jetons qui borne les verifications cryptographiques couteuses : une capacite et un
    /// debit de recharge par seconde, avec le compte des verifications accordees et refusees.
    /// </summary>
    public sealed class OnlineRejoinVerificationBudget
    {
        private readonly double capacity;
        private readonly double refillPerSecond;
        private double tokens;
        private double lastSeconds = double.NaN;

        public OnlineRejoinVerificationBudget(double capacity, double refillPerSecond)
        {
            if (capacity < 1.0 || refillPerSecond < 0.0)
            {
                throw new ArgumentOutOfRangeException(capacity < 1.0 ? nameof(capacity) : nameof(refillPerSecond));
            }
            this.capacity = capacity;
            this.refillPerSecond = refillPerSecond;
            tokens = capacity;
        }

        public long Granted { get; private set; }
        public long Denied { get; private set; }

        public bool TryTake(double nowSeconds)
        {
            if (!double.IsNaN(lastSeconds) && nowSeconds > lastSeconds)
            {
                tokens = Math.Min(capacity, tokens + (nowSeconds - lastSeconds) * refillPerSecond);
            }
            if (double.IsNaN(lastSeconds) || nowSeconds > lastSeconds)
            {
                lastSeconds = nowSeconds;
            }
            if (tokens < 1.0)
            {
                Denied++;
                return false;
            }
            tokens -= 1.0;
            Granted++;
            return true;
        }
    }
}
