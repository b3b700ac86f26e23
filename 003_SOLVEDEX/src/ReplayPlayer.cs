/*
 * Decodes one replay packet asynchronously. Then, on each Update, it advances a ReplayClock and
 * feeds interpolated frames, events, emotes and scores to a ReplaySnapshotView. A lease, made of a
 * deadline and a generation string, bounds the whole lifetime. Expiry, a generation mismatch, a
 * failed renewal, a presentation error or an application pause calls Revoke, which closes the
 * player and marks it unavailable. An epoch counter, bumped by every Close, lets an open that
 * resumes after an await detect that it was superseded and erase its decoded packet. Packet
 * disposal runs on the thread pool and is chained into Erasure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Replays;
using UnityEngine;

/// <summary>
/// Owns one decoded replay and presents it on the Unity main thread until its lease expires or is revoked.
/// </summary>
public sealed class ReplayPlayer : MonoBehaviour
{
    private CancellationTokenSource pending;
    /// <summary>
    /// Incremented by every Close; OpenOwnedAsync compares its captured value after each await.
    /// </summary>
    private int epoch;
    /// <summary>
    /// Forward-only cursors into the packet's arrays; currentRound -1 means that no round has
    /// begun.
    /// </summary>
    private int frameIndex, eventIndex, scoreIndex, emoteIndex, currentRound = -1;
    private double deadline;
    private string generation;

    public string State { get; private set; } = "closed";
    public ReplayClock Clock { get; private set; }
    public ReplayPacket Packet { get; private set; }
    public ReplaySnapshotView View { get; private set; }
    public string[] SeatNames { get; private set; }
    public ReplayScore Score { get; private set; }
    public int PresentedFrames { get; private set; }
    public int DecoderThreadId { get; private set; }
    public Task Erasure { get; private set; } = Task.CompletedTask;

    public async Task OpenOwnedAsync(byte[] packet, ReplayAdmission admission, string[] names,
        double leaseDeadline, string leaseGeneration, ReplaySnapshotView view)
    {
        // Closing first cancels any earlier load and bumps the epoch before this call captures its
        // own.
        Close();
        int ownEpoch = ++epoch;
        double now = Time.realtimeSinceStartupAsDouble;
        // The lease must end in the future and no more than 30 seconds ahead, and names needs one
        // entry per emote wheel. On rejection, the caller's packet bytes are cleared before the
        // exception is thrown.
        if (packet == null || admission == null || view == null || names == null
            || names.Length != admission.EmoteWheels.Length
            || string.IsNullOrEmpty(leaseGeneration) || leaseDeadline <= now
            || leaseDeadline > now + 30d)
        { if (packet != null) Array.Clear(packet, 0, packet.Length);
            throw new ArgumentException("replay_lease_invalid"); }
        deadline = leaseDeadline;
        generation = leaseGeneration;
        View = view;
        View.Hide();
        State = "loading";
        DecoderThreadId = 0;
        pending = new CancellationTokenSource();
        CancellationToken cancellation = pending.Token;
        ReplayPacket decoded = null;
        try
        {
            decoded = await ReplayPacketReader.ReadOwnedAsync(packet, admission, cancellation);
            // The player revokes only if it is still the current epoch, so a newer open is not
            // disturbed by a stale one.
            if (ownEpoch != epoch || cancellation.IsCancellationRequested
                || Time.realtimeSinceStartupAsDouble >= deadline)
            {
                Erase(decoded);
                if (ownEpoch == epoch) Revoke();
                return;
            }
            if (decoded.Frames.Length == 0) throw new InvalidOperationException("replay_has_no_frames");
            DecoderThreadId = decoded.DecoderThreadId;
            await view.PrepareAsync(decoded, cancellation);
            now = Time.realtimeSinceStartupAsDouble;
            if (ownEpoch != epoch || cancellation.IsCancellationRequested || now >= deadline)
            {
                Erase(decoded);
                decoded = null;
                if (ownEpoch == epoch) Revoke();
                return;
            }
            // Ownership passes to Packet, and decoded is nulled so that the catch block cannot
            // erase the live packet.
            Packet = decoded;
            decoded = null;
            SeatNames = (string[])names.Clone();
            // The clock receives the remaining lease time, deadline minus now.
            Clock = new ReplayClock(Packet, now, deadline - now);
            frameIndex = eventIndex = scoreIndex = emoteIndex = PresentedFrames = 0;
            currentRound = -1;
            State = "ready";
            Present();
            View.Show();
        }
        catch (Exception exception)
        { if (decoded != null) Erase(decoded);
            // Cancellation is silent; other failures are logged by exception type name only.
            if (ownEpoch == epoch) { Revoke(); if (!(exception is OperationCanceledException))
                Debug.LogWarning("[SOLVEDEXReplay] lecture-indisponible " + exception.GetType().Name); } }
    }

    private void Update()
    {
        // The "loading" state is included so that a lease can expire during decoding, while Clock
        // is still null.
        if (State != "ready" && State != "loading") return;
        double now = Time.realtimeSinceStartupAsDouble;
        if (now >= deadline) { Revoke(); return; }
        if (Clock == null) return;
        Clock.Advance(now);
        if (Clock.Unavailable) { Revoke(); return; }
        try { Present(); }
        catch (Exception exception)
        { Debug.LogWarning("[SOLVEDEXReplay] presentation-indisponible " + exception.GetType().Name); Revoke(); }
    }

    private void Present()
    {
        if (Packet == null || Clock == null || View == null) return;
        // Rounds are entered one at a time; before a round is left, its remaining events and
        // emotes up to its LastTick are flushed.
        while (currentRound < Clock.RoundIndex)
        {
            if (currentRound >= 0) PresentEventsThrough(Packet.Rounds[currentRound].LastTick);
            View.BeginRound(++currentRound);
        }
        var frames = Packet.Frames;
        while (frameIndex + 1 < frames.Length && frames[frameIndex + 1].Tick <= Clock.Tick) frameIndex++;
        var left = frames[frameIndex];
        // If the clock has not reached a frame of the current round, nothing is drawn.
        if (left.Round != currentRound) return;
        // The right sample falls back to left at the last frame or at a round boundary, which
        // gives alpha 0.
        var right = frameIndex + 1 < frames.Length && frames[frameIndex + 1].Round == currentRound ? frames[frameIndex + 1] : left;
        // Example: with left tick 10, right tick 14 and clock tick 11, alpha is 1/4 = 0.25.
        float alpha = right.Tick > left.Tick ? Mathf.Clamp01((float)((Clock.Tick - left.Tick) / (right.Tick - left.Tick))) : 0f;
        View.PrepareSamples(left, right);
        PresentEventsThrough(Clock.Tick);
        while (scoreIndex < Packet.Scores.Length && Packet.Scores[scoreIndex].Tick <= Clock.Tick) Score = Packet.Scores[scoreIndex++];
        // The view receives speed 0 while paused.
        View.Present(left, right, alpha, Clock.Tick, Clock.Playing ? (float)Clock.Speed : 0f, Clock.FollowedSeat);
        PresentedFrames++;
    }

    private void PresentEventsThrough(double tick)
    {
        while (eventIndex < Packet.Events.Length && Packet.Events[eventIndex][0] <= tick) View.ApplyEvent(Packet.Events[eventIndex++]);
        while (emoteIndex < Packet.Emotes.Length && Packet.Emotes[emoteIndex].Tick <= tick) View.ApplyEmote(Packet.Emotes[emoteIndex++]);
    }

    public void TogglePlay()
    {
        if (Clock != null) Clock.SetPlaying(!Clock.Playing, Time.realtimeSinceStartupAsDouble);
    }
    public void SetSpeed(double speed)
    {
        if (Clock != null) Clock.SetSpeed(speed, Time.realtimeSinceStartupAsDouble);
    }
    public void Follow(int seat) { Clock?.Follow(seat); }
    public void NotifyRevocation() { Revoke(); }

    public void ObserveGeneration(string value)
    {
        if (generation != value) Revoke();
    }

    public bool RenewLease(double leaseDeadline, string leaseGeneration)
    {
        // A renewal needs the same generation, a current lease, a new deadline within 30 seconds,
        // and the clock's acceptance; any failure revokes the player.
        if (State != "ready" && State != "loading") return false;
        double now = Time.realtimeSinceStartupAsDouble;
        if (string.IsNullOrEmpty(leaseGeneration) || leaseGeneration != generation
            || now >= deadline || !(leaseDeadline > now) || leaseDeadline > now + 30d
            || (Clock != null && !Clock.Extend(now, leaseDeadline)))
        { Revoke(); return false; }
        deadline = leaseDeadline;
        return true;
    }

    public void Revoke() { Close(); State = "unavailable"; }

    public void Close()
    {
        // Bumping the epoch here invalidates any open that is still in flight.
        epoch++;
        pending?.Cancel(); pending?.Dispose(); pending = null;
        Clock?.Revoke(); Clock = null;
        View?.ClearPresentation(); View = null;
        var packet = Packet; Packet = null;
        if (packet != null) Erase(packet);
        if (SeatNames != null) Array.Clear(SeatNames, 0, SeatNames.Length); SeatNames = null;
        Score = null;
        generation = null; State = "closed";
    }

    private void Erase(ReplayPacket packet)
    {
        // Chains this disposal after earlier ones on a pool thread, so awaiting Erasure covers
        // every packet erased so far.
        Erasure = Task.WhenAll(Erasure, Task.Run(packet.Dispose));
    }
    private void OnDisable() { Close(); }
    private void OnDestroy() { Close(); }
    /// <summary>
    /// A pause revokes rather than only closing, which leaves State as "unavailable".
    /// </summary>
    private void OnApplicationPause(bool paused) { if (paused) Revoke(); }
    private void OnApplicationQuit() { Close(); }
}
