using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    public class RejoinSessionTests
    {
        private sealed class Effects : IOnlineRejoinEffects
        {
            public double Now;
            public readonly List<string> Calls = new List<string>();
            public Action<OnlineRejoinTicketReply> PendingTicket;
            public Action<string> PendingAddress;
            public OnlineRejoinAttempt LastAttempt;
            public OnlineRejoinOutcome? Ended;

            public double NowSeconds => Now;
            public JoinEphemeralKey CreateJoinKey() => JoinEphemeralKey.Create();
            public bool JoinKeyPending(ref bool backgroundRequested) => false;
            public void RequestTicket(string matchId, string joinPublicKey, Action<OnlineRejoinTicketReply> completed)
            {
                Calls.Add("ticket:" + matchId);
                PendingTicket = completed;
            }
            public void ResolveEndpoint(string host, Action<string> completed)
            {
                Calls.Add("resolve:" + host);
                PendingAddress = completed;
            }
            public bool BeginAttempt(OnlineRejoinAttempt attempt)
            {
                Calls.Add("connect:" + attempt.Address + ":" + attempt.Port);
                LastAttempt = attempt;
                return true;
            }
            public void CancelAttempt() => Calls.Add("cancel");
            public void TearDownLostSession(string reason) => Calls.Add("teardown");
            public void EndSession(OnlineRejoinOutcome outcome, OnlineRejoinDecision decision) => Ended = outcome;
        }

        private static OnlineRejoinTicketReply Granted(string matchId) =>
            OnlineRejoinTicketReply.Granted(matchId, "match.example", 7777, "ticket", 60, 35, null);

        [Fact]
        public void ALostSessionGetsATicketReconnectsAndIsSeatedAgain()
        {
            Effects effects = new Effects();
            OnlineRejoinSession session = new OnlineRejoinSession(effects);
            OnlineRejoinTarget target = new OnlineRejoinTarget("match-resume", "match.example", 7777, 1, 2);

            Assert.Equal(OnlineRejoinLossVerdict.Reconnect, session.TakeLoss(target, "transport-event", out _));
            session.Tick();
            effects.Now += 30;
            session.Tick();
            Assert.Equal(OnlineRejoinStage.RequestingTicket, session.Stage);
            effects.PendingTicket(Granted("match-resume"));
            effects.PendingAddress("127.0.0.1");
            Assert.Equal(OnlineRejoinStage.Connecting, session.Stage);
            Assert.Equal(1, effects.LastAttempt.ExpectedSlot);
            Assert.Equal("ticket", effects.LastAttempt.Ticket);
            session.OnAttemptAdmitted();
            session.OnSeated();

            Assert.Equal(new[] { "teardown", "ticket:match-resume", "resolve:match.example", "connect:127.0.0.1:7777" }, effects.Calls);
            Assert.Equal(OnlineRejoinOutcome.Resumed, session.LastOutcome);
            Assert.Equal(OnlineRejoinStage.Idle, session.Stage);
        }

        [Theory]
        [InlineData(410, OnlineRejoinStage.Idle, true)]
        [InlineData(426, OnlineRejoinStage.Idle, true)]
        [InlineData(503, OnlineRejoinStage.Scheduled, false)]
        [InlineData(0, OnlineRejoinStage.Scheduled, false)]
        public void ARefusedTicketEndsTheCampaignOnlyWhenTheRefusalIsFinal(int status, OnlineRejoinStage stage, bool masked)
        {
            Effects effects = new Effects();
            OnlineRejoinSession session = new OnlineRejoinSession(effects);
            string matchId = "match-refused-" + status;
            session.TakeLoss(new OnlineRejoinTarget(matchId, "match.example", 7777, 0, 2), "transport-event", out _);
            session.Tick();
            effects.Now += 30;
            session.Tick();

            effects.PendingTicket(OnlineRejoinTicketReply.Refused(status, null, 0));

            Assert.Equal(stage, session.Stage);
            Assert.Equal(masked, OnlineRejoinMatchMask.IsMasked(matchId));
            Assert.Equal(masked, effects.Ended.HasValue);
        }

        [Fact]
        public void TwoRejectedTicketsEndTheCampaign()
        {
            Effects effects = new Effects();
            OnlineRejoinSession session = new OnlineRejoinSession(effects);
            session.TakeLoss(new OnlineRejoinTarget("match-twice", "match.example", 7777, 0, 2), "transport-event", out _);
            session.Tick();
            for (int attempt = 0; attempt < 2; attempt++)
            {
                effects.Now += 30;
                session.Tick();
                effects.PendingTicket(Granted("match-twice"));
                effects.PendingAddress("127.0.0.1");
                session.OnAttemptFailed("admission-rejected", JoinAdmissionReason.TicketSignatureInvalid, false);
            }

            Assert.Equal(OnlineRejoinOutcome.Terminal, effects.Ended);
            Assert.True(OnlineRejoinMatchMask.IsMasked("match-twice"));
        }
    }
}
