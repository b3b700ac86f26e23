namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Règles du serveur pour un joueur qui revient : place dans la table des poignées de main,
    /// attente du début de manche pour les invités qui chargent, et conditions de remise du
    /// siège tenu par un bot.
    /// </summary>
    public static class OnlineRejoinAdmissionPolicy
    {
        /// <summary>
        /// A newcomer takes a free place. An address already engaged in a handshake is refused;
        /// an idle one is replaced. A full table evicts its oldest idle handshake, or refuses when
        /// every handshake is engaged. replacedIndex names the entry replaced or evicted, or -1.
        /// </summary>
        public static OnlineRejoinAcceptVerdict ResolveAccept(OnlineRejoinHandshakeView[] views,
            int count, int capacity, OnlineRejoinAddressKey key, out int replacedIndex)
        {
            replacedIndex = -1;
            for (int i = 0; i < count; i++)
            {
                if (!views[i].Key.Equals(key)) continue;
                if (views[i].Engaged) return OnlineRejoinAcceptVerdict.RefuseSameAddressEngaged;
                replacedIndex = i;
                return OnlineRejoinAcceptVerdict.AdmitReplacingSameAddress;
            }
            if (count < capacity) return OnlineRejoinAcceptVerdict.Admit;
            for (int i = 0; i < count; i++)
            {
                if (views[i].Engaged) continue;
                if (replacedIndex < 0 || views[i].AcceptedAtSeconds < views[replacedIndex].AcceptedAtSeconds)
                    replacedIndex = i;
            }
            return replacedIndex >= 0
                ? OnlineRejoinAcceptVerdict.AdmitEvictingOldest
                : OnlineRejoinAcceptVerdict.RefuseTableFull;
        }

        public static string Label(OnlineRejoinAcceptVerdict verdict)
        {
            switch (verdict)
            {
                case OnlineRejoinAcceptVerdict.Admit: return "admis";
                case OnlineRejoinAcceptVerdict.AdmitReplacingSameAddress: return "admis-remplace-meme-adresse";
                case OnlineRejoinAcceptVerdict.AdmitEvictingOldest: return "admis-evince-le-plus-ancien";
                case OnlineRejoinAcceptVerdict.RefuseSameAddressEngaged: return "refuse-meme-adresse-engagee";
                case OnlineRejoinAcceptVerdict.RefuseTableFull: return "refuse-table-pleine";
                default: return "inconnu";
            }
        }

        /// <summary>
        /// The round start waits for invitees still loading, at most maximumHoldSeconds after the
        /// level load began and at most othersReadyGraceSeconds after the connected players were
        /// ready, and never for an invitee already deferred. A live match with nobody connected
        /// and nobody to promote holds as a station without a human.
        /// </summary>
        public static OnlineReturneeBarrierVerdict ResolveRoundStart(bool anyConnected, bool parked,
            int loading, int promotable, double nowSeconds, double levelLoadStartedAtSeconds,
            double maximumHoldSeconds, double othersReadyAtSeconds, double othersReadyGraceSeconds,
            int maximumDeferrals)
        {
            if (!anyConnected && promotable == 0)
                return loading > 0 || parked
                    ? OnlineReturneeBarrierVerdict.StationWithoutHuman
                    : OnlineReturneeBarrierVerdict.Proceed;
            if (loading == 0 || maximumDeferrals > 0) return OnlineReturneeBarrierVerdict.Proceed;
            bool withinLoad = nowSeconds - levelLoadStartedAtSeconds < maximumHoldSeconds;
            bool withinGrace = double.IsNaN(othersReadyAtSeconds) ||
                nowSeconds - othersReadyAtSeconds < othersReadyGraceSeconds;
            return withinLoad && withinGrace
                ? OnlineReturneeBarrierVerdict.HoldForReturnees
                : OnlineReturneeBarrierVerdict.Proceed;
        }

        /// <summary>Null when the seat may be handed back; otherwise the first missing condition.</summary>
        public static string VerifyPromotion(ref OnlinePromotionFacts facts)
        {
            if (!facts.RejoinPossible) return "retour-impossible";
            if (!facts.ConnectionReady) return "connexion-pas-prete";
            if (!facts.LoadedThisEpoch) return "niveau-non-charge";
            if (!facts.HeardWithinLiveness) return "silence";
            if (!facts.SeatAbsent) return "siege-pas-absent";
            if (!facts.SeatBotControlled) return "siege-sans-bot";
            if (!facts.SeatBotAnnounced) return "bot-non-annonce";
            if (!facts.SeatTakeoverSettled) return "reprise-en-cours";
            if (!facts.NoFailClosePending) return "fermeture-en-attente";
            if (!facts.AckPublished) return "accuse-non-publie";
            if (!facts.WorldReady) return "monde-pas-pret";
            if (!facts.SeatRestoredValid) return "restauration-invalide";
            if (!facts.NoHandbackPending) return "remise-en-attente";
            return null;
        }
    }
}
