/*
 * Turns the live game world into per-tick trace records for a MatchTraceRecorder.
 * FillMissingInputs writes an input record for each seat still lacking one. CaptureState first
 * opens a state record; if that works it writes the tick-level state, then on entity ticks one
 * actor per seat, the discs, pickups, decoys, zone and registry dynamics, and on net ticks the
 * per-seat net data, and finally closes the record. The remaining static helpers pack flags, pick
 * a pose, clamp seats and derive the map key, sudden-death time and recorder id.
 */
using System;
using System.IO;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

// Read-only per-tick state capture: it reads the world and writes nothing back.
public static class MatchTraceStateReader
{
    /// <summary>
    /// Covers only seats where the recorder reports a missing input. A seat with no sink gets an
    /// all-zero record with flags 0x60. Otherwise flags are 0x40, plus 4 when the host is absent,
    /// with the sink's tick clamped to a byte, the held bits and both axes quantized.
    /// </summary>
    public static void FillMissingInputs(MatchTraceRecorder recorder, int seatCount)
    {
        for (int seat = 0; seat < seatCount; seat++)
        {
            if (!recorder.NeedsInput(seat)) continue;
            NetInputSink sink = NetInputSink.ForSeat(seat);
            if (sink == null)
            {
                recorder.AppendInput(seat, (byte)0x60, (byte)0, (byte)0, 0U, (sbyte)0, (sbyte)0, (sbyte)0, (sbyte)0,
                    0U, (byte)0, (sbyte)0, (sbyte)0, (byte)0);
                continue;
            }
            sink.ReadTraceContinuousState(out int traceTick, out float axisX, out float axisY,
                out bool hasExplicitAim, out bool throwHeld, out bool waveHeld, out bool hostAbsent);
            byte flags = (byte)(0x40 | (hostAbsent ? 4 : 0));
            recorder.AppendInput(seat, flags, MatchTraceRecords.ClampU8(traceTick),
                Held(throwHeld, waveHeld, hasExplicitAim),
                0U, (sbyte)0, (sbyte)0,
                NetProtocol.QuantizeAxis(axisX), NetProtocol.QuantizeAxis(axisY),
                0U, (byte)0, (sbyte)0, (sbyte)0, (byte)0);
        }
    }

    /// <summary>
    /// Bit 1 is throw, 2 is wave, 4 is explicit aim; throw plus explicit aim gives 5.
    /// </summary>
    public static byte Held(bool throwHeld, bool wave, bool aimExplicit)
        => (byte)((throwHeld ? 1 : 0) | (wave ? 2 : 0) | (aimExplicit ? 4 : 0));

    public static void CaptureState(MatchTraceRecorder recorder, IMatchTraceWorld world, bool wallClock, Player[] playersScratch)
    {
        // When TryBeginState fails nothing is written this tick and EndState is not called.
        if (recorder.TryBeginState(out bool captureEntities))
        {
            GameManager gameManager = Singleton<GameManager>.InstanceExists ? Singleton<GameManager>.Instance : null;
            LevelManager levelManager = Singleton<LevelManager>.InstanceExists ? Singleton<LevelManager>.Instance : null;
            int seats = world.SeatCount;
            // Three bits per seat for six seats. SeatPresence is masked to 3 bits and seats past
            // SeatCount get 7. With two seats coded 1 and 0, bits 6 to 17 are all ones and the
            // mask is 262081.
            uint presence = 0;
            for (int seat = 0; seat < 6; seat++)
            {
                uint code = seat < seats ? (uint)((int)world.SeatPresence(seat) & 7)
                                         : 7U;
                presence |= code << (3 * seat);
            }
            // Without a GameManager the state, flags and timer are written as zero or false.
            recorder.SetTickState(gameManager != null ? (byte)(int)gameManager.gameState : (byte)0,
                                  gameManager != null && gameManager.suddenDeathStarted,
                                  levelManager != null && levelManager.isLevelBoundaryShrinking,
                (gameManager != null ? gameManager.roundTimer : 0f), presence, world.BotControlledMask,
                world.AnnouncedTakeoverMask);
            if (captureEntities)
            {
                CaptureActors(recorder, world, gameManager, wallClock, playersScratch);
                // Discs, pickups and decoys need the GameManager; the zone record is always
                // appended, as zeros when there is no boundary.
                if (gameManager != null)
                {
                    CaptureDiscs(recorder, world, gameManager, wallClock);
                    CapturePickups(recorder, world, gameManager, wallClock);
                    CaptureDecoys(recorder, world, gameManager, wallClock);
                }
                CaptureZone(recorder, levelManager);
                recorder.AppendRegistryDynamics();
            }
            if (recorder.IsNetTick)
            {
                // One net record per demo seat; when TryGetNet fails both values are
                // ushort.MaxValue and the flag byte is 0.
                for (int seat = 0; seat < seats; seat++)
                {
                    if (!recorder.IsDemoSeat(seat)) continue;
                    if (!world.TryGetNet(seat, out ushort a, out ushort b, out byte f))
                    { a = ushort.MaxValue; b = ushort.MaxValue; f = 0; }
                    recorder.AppendNet(seat, a, b, f);
                }
            }
            recorder.EndState();
        }
    }

    /// <summary>
    /// The scratch array is indexed by playerID and cleared on every call so no player from an
    /// earlier tick survives. It must hold at least SeatCount entries. The first player with a
    /// given id wins, and ids outside the array or seat range are skipped.
    /// </summary>
    private static void CaptureActors(MatchTraceRecorder recorder, IMatchTraceWorld world, GameManager gameManager, bool wallClock, Player[] players)
    {
        int seats = world.SeatCount;
        Array.Clear(players, 0, players.Length);
        if (gameManager != null && gameManager.players != null)
        {
            for (int index = 0; index < gameManager.players.Count; index++)
            {
                Player player = gameManager.players[index];
                if (player == null) continue;
                int id = player.playerID;
                if (id >= 0 && id < players.Length && id < seats && players[id] == null)
                {
                    players[id] = player;
                }
            }
        }
        for (int seat = 0; seat < seats; seat++)
        {
            MatchTraceActorRecord record = new MatchTraceActorRecord { Tick = recorder.CurrentTick, Seat = (byte)seat };
            Player player = players[seat];
            // A seat without a player still gets a record, with ActorState 255 and every other
            // field at its default.
            if (player == null)
            {
                record.ActorState = 255;
                recorder.AppendActor(in record);
                continue;
            }
            FixedPose(player.transform, wallClock, out Vector3 position, out float rotation);
            record.ActorState = (byte)(int)player.actorState;
            record.HeldDiscs = MatchTraceRecords.ClampU8(player.HasDiscs);
            record.ThrownDiscs = MatchTraceRecords.ClampU8(player.thrownDiscs != null ? player.thrownDiscs.Count : 0);
            record.PositionX = position.x;
            record.PositionY = position.y;
            record.VelocityX = player.velocity.x;
            record.VelocityY = player.velocity.y;
            record.OrientationX = player.lastRotation.x;
            record.OrientationY = player.lastRotation.y;
            record.AimPower = player.aimPower;
            record.Flags = ActorFlags(player, player.character) | PlayerOnlyFlags(player);
            record.ActivePowerup = (uint)(int)player.activePowerup;
            record.RetrieveCharge = player.retrieveCharge;
            record.OutOfBoundsTimerSeconds = player.outOfBoundsTimer;
            record.DashCooldownSeconds = player.DashCooldownRemainingForTrace;
            record.CounterChargeSeconds = player.CounterchargeRemaining;
            record.ReviveProgress = player.ReviveProgressNormalized;
            // When the world has no wire data for the seat, AckedInputTick and TeleportTargetDisc
            // stay zero.
            if (world.TryGetWireActor(seat, out uint ackedInputTick, out uint teleportTargetDisc))
            {
                record.AckedInputTick = ackedInputTick;
                record.TeleportTargetDisc = teleportTargetDisc;
            }
            PlayerMetadata metadata = player.metadata;
            if (metadata != null)
            {
                record.TotalKills = MatchTraceRecords.ClampU16(metadata.TotalKills);
                record.ThrowKills = MatchTraceRecords.ClampU16(metadata.ThrowKills);
                record.MeleeKills = MatchTraceRecords.ClampU16(metadata.MeleeKills);
                record.Throws = MatchTraceRecords.ClampU16(metadata.Throws);
                record.Dashes = MatchTraceRecords.ClampU16(metadata.Dashes);
                record.Teleports = MatchTraceRecords.ClampU16(metadata.Teleports);
                record.Blocks = MatchTraceRecords.ClampU16(metadata.Blocks);
                record.Deaths = MatchTraceRecords.ClampU16(metadata.Deaths);
            }
            recorder.AppendActor(in record);
        }
    }

    /// <summary>
    /// Bits shared by players and decoys; 0x200 to 0x800 and 0x20000 upward come from the
    /// player-only or decoy-only helpers. A null character counts as visible (0x1000) and skips the
    /// squished, burnt and slimed bits.
    /// </summary>
    public static uint ActorFlags(Actor actor, Character character)
    {
        uint flags = 0U;
        if (actor.IsDashing) flags |= 0x1U;
        if (actor.canDash) flags |= 0x2U;
        if (actor.IsAiming) flags |= 0x4U;
        if (actor.IsAttacking) flags |= 0x8U;
        if (actor.isCoolingAttack) flags |= 0x10U;
        if (actor.IsStunned) flags |= 0x20U;
        if (actor.IsFrozen) flags |= 0x40U;
        if (actor.isOnFire) flags |= 0x80U;
        if (actor.IsInvulnerable) flags |= 0x100U;
        if (character == null || character.IsVisible) flags |= 0x1000U;
        if (character != null)
        {
            if (character.IsSquished) flags |= 0x2000U;
            if (character.IsBurnt) flags |= 0x4000U;
            if (character.IsSlimed) flags |= 0x8000U;
        }
        if (actor.IsSlimeTimingOnline) flags |= 0x10000U;
        return flags;
    }

    /// <summary>
    /// 0x200, 0x400 and 0x800 match the decoy bits, so both entity kinds read the same way.
    /// </summary>
    private static uint PlayerOnlyFlags(Player player)
    {
        uint flags = 0U;
        if (player.IsHidden) flags |= 0x200U;
        if (player.IsShielded) flags |= 0x400U;
        if (player.isOutOfBounds) flags |= 0x800U;
        if (player.RescueSpentThisRound) flags |= 0x20000U;
        if (player.DecoySpentThisRound) flags |= 0x40000U;
        if (player.IsDisguised) flags |= 0x80000U;
        if (player.IsInTheShadows) flags |= 0x100000U;
        return flags;
    }

    private static uint DecoyOnlyFlags(Decoy decoy)
    {
        uint flags = 0U;
        if (decoy.IsHidden) flags |= 0x200U;
        if (decoy.IsShielded) flags |= 0x400U;
        if (decoy.isOutOfBounds) flags |= 0x800U;
        return flags;
    }

    /// <summary>
    /// With wallClock and an InterpolatedTransform present, it reports DernierePositionFixeMonde
    /// and the z angle of DerniereRotationFixeMonde instead of the transform's current values.
    /// Rotation is the z Euler angle in degrees.
    /// </summary>
    public static void FixedPose(Transform transform, bool wallClock, out Vector3 position, out float rotationDegrees)
    {
        if (wallClock && transform.TryGetComponent<InterpolatedTransform>(out InterpolatedTransform interpolated))
        {
            position = interpolated.DernierePositionFixeMonde;
            rotationDegrees = interpolated.DerniereRotationFixeMonde.eulerAngles.z;
            return;
        }
        position = transform.position;
        rotationDegrees = transform.eulerAngles.z;
    }

    private static void CaptureDiscs(MatchTraceRecorder recorder, IMatchTraceWorld world, GameManager gameManager, bool wallClock)
    {
        if (gameManager.activeDiscs == null) return;
        for (int index = 0; index < gameManager.activeDiscs.Count; index++)
        {
            Disc disc = gameManager.activeDiscs[index];
            // Null or inactive discs are skipped; a disc the world cannot map is written with
            // entity 0 and an ownerless one with seat -1.
            if (disc == null || !disc.gameObject.activeInHierarchy) continue;
            if (!world.TryGetDiscEntity(disc.GetInstanceID(), out uint entity)) entity = 0U;
            Player owner = disc.DiscOwner;
            ushort flags = 0;
            if (disc.canBePickedUp) flags |= 0x1;
            if (disc.IsGoldenDisc) flags |= 0x2;
            if (disc.isMiniDisc) flags |= 0x4;
            if (disc.BankShotSpent) flags |= 0x8;
            if (disc.isBurning) flags |= 0x10;
            if (disc.isSliming) flags |= 0x20;
            // 0x40 is set only when the owner's thrownDiscs list contains this disc.
            if (owner != null && owner.thrownDiscs != null && owner.thrownDiscs.Contains(disc)) flags |= 0x40;
            FixedPose(disc.transform, wallClock, out Vector3 position, out float rotation);
            recorder.AppendDisc(entity, owner != null ? ClampSeat(owner.playerID) : (sbyte)-1, (byte)(int)disc.movement, flags,
                position.x, position.y, disc.velocity.x, disc.velocity.y, rotation, disc.aimPower,
                (uint)(int)disc.discPowerup, disc.CaptureOnlinePowerupTrailFlags());
        }
    }

    private static void CapturePickups(MatchTraceRecorder recorder, IMatchTraceWorld world, GameManager gameManager, bool wallClock)
    {
        if (gameManager.spawnedPowerups == null) return;
        for (int index = 0; index < gameManager.spawnedPowerups.Count; index++)
        {
            GameObject spawned = gameManager.spawnedPowerups[index];
            // Pickups are found through the Powerup component on each spawned object, and the last
            // byte is always written as 0.
            if (spawned == null || !spawned.activeInHierarchy || !spawned.TryGetComponent<Powerup>(out Powerup powerup)) continue;
            if (!world.TryGetPickupEntity(powerup.GetInstanceID(), out uint entity)) entity = 0U;
            FixedPose(powerup.transform, wallClock, out Vector3 position, out float rotation);
            recorder.AppendPickup(entity, (uint)(int)powerup.power, position.x, position.y, (byte)(int)powerup.powerupState, (byte)0);
        }
    }

    private static void CaptureDecoys(MatchTraceRecorder recorder, IMatchTraceWorld world, GameManager gameManager, bool wallClock)
    {
        if (gameManager.activeDecoys == null) return;
        for (int index = 0; index < gameManager.activeDecoys.Count; index++)
        {
            Decoy decoy = gameManager.activeDecoys[index];
            if (decoy == null || !decoy.gameObject.activeInHierarchy) continue;
            if (!world.TryGetDecoyEntity(decoy.GetInstanceID(), out uint entity)) entity = 0U;
            FixedPose(decoy.transform, wallClock, out Vector3 position, out float rotation);
            recorder.AppendDecoy(entity, decoy.owner != null ? ClampSeat(decoy.owner.playerID) : (sbyte)-1,
                (byte)(int)decoy.actorState, MatchTraceRecords.ClampU8(decoy.HasDiscs),
                position.x, position.y, decoy.velocity.x, decoy.velocity.y,
                decoy.lastRotation.x, decoy.lastRotation.y,
                ActorFlags(decoy, decoy.character) | DecoyOnlyFlags(decoy), (uint)(int)decoy.activePowerup);
        }
    }

    /// <summary>
    /// The centre is the collider offset moved into world space; the size is the collider's own
    /// size and the angle is the transform's z angle. Flag 1 marks shrinking and flag 2 marks
    /// players allowed out of bounds.
    /// </summary>
    private static void CaptureZone(MatchTraceRecorder recorder, LevelManager levelManager)
    {
        if (levelManager == null || levelManager.levelBoundary == null)
        {
            recorder.AppendZone(0f, 0f, 0f, 0f, 0f, (byte)0);
            return;
        }
        BoxCollider2D boundary = levelManager.levelBoundary;
        Vector3 centre = boundary.transform.TransformPoint(boundary.offset);
        byte flags = (byte)((levelManager.isLevelBoundaryShrinking ? 1 : 0)
                            | (levelManager.level != null && levelManager.level.allowPlayersOutOfBounds ? 2 : 0));
        recorder.AppendZone(centre.x, centre.y, boundary.size.x, boundary.size.y, boundary.transform.eulerAngles.z, flags);
    }

    /// <summary>
    /// Saturates instead of wrapping: 200 becomes 127 and -300 becomes -128.
    /// </summary>
    public static sbyte ClampSeat(int slot)
    {
        if (slot < sbyte.MinValue) return sbyte.MinValue;
        if (slot > sbyte.MaxValue) return sbyte.MaxValue;
        return (sbyte)slot;
    }

    /// <summary>
    /// Takes the text after the last '/' and before a trailing ".unity".
    /// "Assets/Scenes/Arena.unity" gives "Arena", a path without '/' starts at index 0, and
    /// "Assets/.unity" gives length 0 and so null.
    /// </summary>
    public static string MapKey(string levelPath)
    {
        if (string.IsNullOrEmpty(levelPath)) return null;
        int slash = levelPath.LastIndexOf('/');
        int end = levelPath.EndsWith(".unity", StringComparison.Ordinal) ? levelPath.Length - ".unity".Length : levelPath.Length;
        int length = end - slash - 1;
        if (length <= 0) return null;
        return levelPath.Substring(slash + 1, length);
    }

    /// <summary>
    /// Converts seconds to milliseconds rounded half away from zero, so 90 gives 90000. Missing
    /// settings, NaN, infinity, negative values and values past int.MaxValue all yield 0.
    /// </summary>
    public static int SuddenDeathMilliseconds()
    {
        if (!Singleton<SettingsManager>.InstanceExists || Singleton<SettingsManager>.Instance.MatchSettings == null) return 0;
        float seconds = Singleton<SettingsManager>.Instance.MatchSettings.suddenDeathTime;
        if (float.IsNaN(seconds) || float.IsInfinity(seconds)) return 0;
        double milliseconds = Math.Round(seconds * 1000d, MidpointRounding.AwayFromZero);
        if (milliseconds < 0d || milliseconds > int.MaxValue) return 0;
        return (int)milliseconds;
    }

    /// <summary>
    /// Reads a provenance JSON beside the folder that holds Application.dataPath, up to 1 MiB, with
    /// plain text search instead of a JSON parser. Any missing piece, bad shape or exception yields
    /// "game-unknown".
    /// </summary>
    public static string RecorderId()
    {
        const string unknown = "game-unknown";
        const string key = "\"gameCommitShort\"";
        try
        {
            string root = Path.GetDirectoryName(Application.dataPath);
            if (string.IsNullOrEmpty(root)) return unknown;
            string path = Path.Combine(root, "solvedex-build-provenance.json");
            if (!File.Exists(path)) return unknown;
            if (new FileInfo(path).Length > 1048576L) return unknown;
            string text = File.ReadAllText(path);
            int keyIndex = text.IndexOf(key, StringComparison.Ordinal);
            if (keyIndex < 0) return unknown;
            // The value's opening quote is the first '"' after the first ':' that follows the key;
            // the closing quote must sit exactly nine characters later, leaving eight characters
            // between.
            int quote = text.IndexOf('"', text.IndexOf(':', keyIndex + key.Length) + 1);
            if (quote < 0 || quote + 9 > text.Length || text[quote + 9] != '"') return unknown;
            string commit = text.Substring(quote + 1, 8);
            foreach (char character in commit)
            {
                // Only 0-9 and lowercase a-f pass, so "1a2b3c4d" gives "game-1a2b3c4d" while any
                // uppercase letter gives the unknown id.
                if ((character < '0' || character > '9') && (character < 'a' || character > 'f')) return unknown;
            }
            return "game-" + commit;
        }
        catch (Exception)
        {
            return unknown;
        }
    }
}
