using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Closes a custom lobby that nobody joins (75 s), that everybody left (at once after explicit
    /// departures, after a 30 s return grace when someone was lost), or where seated players do
    /// nothing for 900 s.
    /// </summary>
    public sealed class CustomLobbyLifecyclePolicy
    {
        public const double NeverJoinedSeconds = 75d;
        public const double ReturnGraceSeconds = 30d;
        public const double InactivitySeconds = 900d;

        private readonly Func<double> clock;
        private int seatedArrivals;
        private int seatedDepartures;
        private double lastActionSeconds;
        private double conditionSinceSeconds = double.NaN;
        private CustomLobbyCloseDecision heldCondition = CustomLobbyCloseDecision.None;

        public CustomLobbyLifecyclePolicy(Func<double> clock)
        {
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            lastActionSeconds = clock();
        }

        public double UptimeSeconds
        {
            get { return clock(); }
        }

        public double SecondsSinceLastAction
        {
            get { return clock() - lastActionSeconds; }
        }

        /// <summary>Seated players that left without an explicit close.</summary>
        public int LostDepartures { get; private set; }

        /// <summary>How long the close condition returned by the last Evaluate has held.</summary>
        public double CloseHeldSeconds
        {
            get { return double.IsNaN(conditionSinceSeconds) ? 0d : clock() - conditionSinceSeconds; }
        }

        public void NoteSeated()
        {
            seatedArrivals++;
            lastActionSeconds = clock();
        }

        public void NoteSeatedDeparture(CustomLobbyDeparture departure)
        {
            seatedDepartures++;
            if (departure == CustomLobbyDeparture.Lost)
            {
                LostDepartures++;
            }
            lastActionSeconds = clock();
        }

        public void NoteAction()
        {
            lastActionSeconds = clock();
        }

        public CustomLobbyCloseDecision Evaluate(int seatedPresent, int unseatedPending)
        {
            double now = clock();
            CustomLobbyCloseDecision condition = CustomLobbyCloseDecision.None;
            double threshold = 0d;
            if (seatedPresent == 0 && unseatedPending == 0)
            {
                if (seatedArrivals == 0)
                {
                    condition = CustomLobbyCloseDecision.NeverJoined;
                    threshold = NeverJoinedSeconds;
                }
                else
                {
                    condition = CustomLobbyCloseDecision.Empty;
                    threshold = LostDepartures > 0 ? ReturnGraceSeconds : 0d;
                }
            }
            else if (seatedPresent > 0 && now - lastActionSeconds >= InactivitySeconds)
            {
                condition = CustomLobbyCloseDecision.Inactive;
            }
            if (condition != heldCondition)
            {
                heldCondition = condition;
                // A never-joined lobby counts from boot; the other conditions from when they
                // started to hold.
                conditionSinceSeconds = condition == CustomLobbyCloseDecision.None
                    ? double.NaN
                    : condition == CustomLobbyCloseDecision.NeverJoined ? 0d : now;
            }
            if (condition == CustomLobbyCloseDecision.None || now - conditionSinceSeconds < threshold)
            {
                return CustomLobbyCloseDecision.None;
            }
            return condition;
        }

        public static ServerCloseReason ReasonOf(CustomLobbyCloseDecision decision)
        {
            switch (decision)
            {
                case CustomLobbyCloseDecision.NeverJoined:
                    return ServerCloseReason.LobbyNeverJoined;
                case CustomLobbyCloseDecision.Empty:
                    return ServerCloseReason.LobbyEmpty;
                case CustomLobbyCloseDecision.Inactive:
                    return ServerCloseReason.LobbyInactive;
                default:
                    return ServerCloseReason.Unspecified;
            }
        }
    }
}
