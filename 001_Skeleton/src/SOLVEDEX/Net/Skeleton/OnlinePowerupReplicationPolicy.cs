using System.Text;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Power-ups online: which drop, which masks are valid (only powers of the product), how an
    /// actor's power-up sub-state travels in one uint of the snapshot, what an invalid state loses
    /// on the wire, and the power rules the online runtime and puppets share.
    /// </summary>
    public static class OnlinePowerupReplicationPolicy
    {
        public const int ProductMask =
            (int)(PowerupType.MoveFaster | PowerupType.DashThroughWalls | PowerupType.ReverseInputs
                | PowerupType.Shield | PowerupType.ExplosiveDisc | PowerupType.MultiDisc
                | PowerupType.TeleportDisc | PowerupType.FireDisc | PowerupType.ExtraDisc
                | PowerupType.SlimeDisc | PowerupType.Disguise | PowerupType.ControlledDisc
                | PowerupType.ShrinkingBounds | PowerupType.Decoy | PowerupType.OverdriveDisc
                | PowerupType.MobileRecall | PowerupType.RescueSpecialist | PowerupType.PhaseDisc
                | PowerupType.WideSlash);

        /// <summary>Disguise needs the hide-and-seek props, which online matches have not.</summary>
        public const int OfflineOnlyMask = (int)PowerupType.Disguise;

        public const int MaximumDisguiseIndex = 15;

        /// <summary>Countercharge travels in eighths of a second, up to 31/8 s.</summary>
        public const float CounterchargeStep = 0.125f;
        public const float MaximumCountercharge = 31 * CounterchargeStep;

        public const float TicksPerSecond = 60f;

        // Actor metadata layout, low bit first.
        private const int ReverseTimerShift = 0;      // 8 bits
        private const int DisguiseShift = 8;          // 5 bits: index + 1, 0 for none
        private const int SeedShift = 13;             // 8 bits
        private const int CounterchargeShift = 21;    // 5 bits
        private const int RescueSpentShift = 26;      // 1 bit
        private const int DecoySpentShift = 27;       // 1 bit
        private const int ReviveShift = 28;           // 4 bits, fifteenths

        // Disc flags: fire trail, slime trail, spent bank shot.
        private const byte FireTrailFlag = 1;
        private const byte SlimeTrailFlag = 2;
        private const byte BankShotSpentFlag = 4;

        /// <summary>
        /// The powers that may drop online: every power of the product but the offline-only ones,
        /// with the rescue only in team matches with revives.
        /// </summary>
        public static int ResolveOnlineDropMask(bool teamMatch, bool teamRevives)
        {
            int mask = ProductMask & ~OfflineOnlyMask;
            if (!teamMatch || !teamRevives)
            {
                mask &= ~(int)PowerupType.RescueSpecialist;
            }
            return mask;
        }

        /// <summary>True for zero or any combination of the product's powers.</summary>
        public static bool IsValidProductMask(int mask)
        {
            return mask >= 0 && (mask & ~ProductMask) == 0;
        }

        public static bool IsSingleProductPowerup(int power)
        {
            return power > 0 && (power & (power - 1)) == 0 && IsValidProductMask(power);
        }

        /// <summary>The powers that shape a melee swing: the wide slash.</summary>
        public static int MeleeAttackPowerMask(int activePowerup, int variant)
        {
            if (!IsValidProductMask(activePowerup))
            {
                return 0;
            }
            return activePowerup & (int)PowerupType.WideSlash;
        }

        /// <summary>
        /// Dash and attack pressed together with no disc in hand under the teleport disc: the
        /// teleport dash (which brings a disc back) goes first.
        /// </summary>
        public static bool ShouldPrioritizeTeleportDash(bool dash, bool attack, int heldDiscs, int activePowerup)
        {
            return dash && attack && heldDiscs <= 0 && (activePowerup & (int)PowerupType.TeleportDisc) != 0;
        }

        /// <summary>
        /// Prediction stops while a power moves the local actor in ways the motor does not
        /// simulate, or its own discs carry a power that moves it.
        /// </summary>
        public static bool ShouldSuspendPrediction(PlayableOnlinePredictionMode mode, int localDiscPower, PlayerMotorContaminationFlags contamination)
        {
            if (mode == PlayableOnlinePredictionMode.Off)
            {
                return false;
            }
            const PlayerMotorContaminationFlags powers = PlayerMotorContaminationFlags.ReverseInputsPowerup
                | PlayerMotorContaminationFlags.MoveFasterPowerup | PlayerMotorContaminationFlags.TeleportDiscPowerup
                | PlayerMotorContaminationFlags.DashThroughWallsPowerup | PlayerMotorContaminationFlags.DecoyPowerup;
            return (contamination & powers) != 0
                || (localDiscPower & (int)(PowerupType.TeleportDisc | PowerupType.ControlledDisc)) != 0;
        }

        /// <summary>Seconds since the grenade was armed, once the render tick has reached it.</summary>
        public static bool TryGetExplosiveCountdownElapsedSeconds(uint armServerTick, double renderServerTick, out float elapsedSeconds)
        {
            elapsedSeconds = 0f;
            if (armServerTick == 0u || double.IsNaN(renderServerTick) || renderServerTick < armServerTick)
            {
                return false;
            }
            elapsedSeconds = (float)((renderServerTick - armServerTick) / TicksPerSecond);
            return true;
        }

        #region Actor metadata

        private static OnlinePowerupWireDiscardV28 ActorFaults(int powerup, int reverseTimer, int disguiseIndex, int disguiseSeed,
            bool hiddenForSelf, float countercharge, float reviveProgress, bool isDead)
        {
            OnlinePowerupWireDiscardV28 faults = OnlinePowerupWireDiscardV28.None;
            if (!IsValidProductMask(powerup))
            {
                faults |= OnlinePowerupWireDiscardV28.OutsideProduct;
            }
            if (reverseTimer < 0 || reverseTimer > 255 || (reverseTimer != 0 && (powerup & (int)PowerupType.ReverseInputs) == 0))
            {
                faults |= OnlinePowerupWireDiscardV28.ReverseTimer;
            }
            if (hiddenForSelf
                ? (powerup & (int)PowerupType.Disguise) == 0 || disguiseIndex < 0 || disguiseIndex > MaximumDisguiseIndex
                : disguiseIndex != -1)
            {
                faults |= OnlinePowerupWireDiscardV28.Disguise;
            }
            if (disguiseSeed < 0 || disguiseSeed > 255 || (!hiddenForSelf && disguiseSeed != 0))
            {
                faults |= OnlinePowerupWireDiscardV28.DisguiseSeed;
            }
            if (float.IsNaN(countercharge) || countercharge < 0f || countercharge > MaximumCountercharge)
            {
                faults |= OnlinePowerupWireDiscardV28.Countercharge;
            }
            if (float.IsNaN(reviveProgress) || reviveProgress < 0f || reviveProgress > 1f || (!isDead && reviveProgress != 0f))
            {
                faults |= OnlinePowerupWireDiscardV28.ReviveProgress;
            }
            return faults;
        }

        private static uint Pack(int reverseTimer, int disguiseIndex, int disguiseSeed, float countercharge,
            bool rescueSpent, bool decoySpent, float reviveProgress)
        {
            uint packed = (uint)(reverseTimer & 0xFF) << ReverseTimerShift;
            packed |= (uint)((disguiseIndex + 1) & 0x1F) << DisguiseShift;
            packed |= (uint)(disguiseSeed & 0xFF) << SeedShift;
            packed |= (uint)(Mathf.RoundToInt(countercharge / CounterchargeStep) & 0x1F) << CounterchargeShift;
            packed |= (rescueSpent ? 1u : 0u) << RescueSpentShift;
            packed |= (decoySpent ? 1u : 0u) << DecoySpentShift;
            packed |= (uint)(Mathf.RoundToInt(reviveProgress * 15f) & 0xF) << ReviveShift;
            return packed;
        }

        /// <summary>The actor's power-up sub-state in one uint; false (nothing packed) when any part is invalid.</summary>
        public static bool TryPackActorMetadata(int powerup, int reverseTimer, int disguiseIndex, int disguiseSeed, bool hiddenForSelf,
            float countercharge, bool rescueSpent, bool decoySpent, float reviveProgress, bool isDead, out uint metadata)
        {
            metadata = 0u;
            if (ActorFaults(powerup, reverseTimer, disguiseIndex, disguiseSeed, hiddenForSelf, countercharge, reviveProgress, isDead)
                != OnlinePowerupWireDiscardV28.None)
            {
                return false;
            }
            metadata = Pack(reverseTimer, disguiseIndex, disguiseSeed, countercharge, rescueSpent, decoySpent, reviveProgress);
            return true;
        }

        /// <summary>
        /// The wire copy of an invalid state: each invalid part is dropped (powers outside the
        /// product, the reverse timer, the disguise, the countercharge, the revive progress),
        /// the rest is packed. hiddenValid is false when the disguise had to go. Returns the
        /// powers to send.
        /// </summary>
        public static int SanitizeActorMetadataForWire(int powerup, int reverseTimer, int disguiseIndex, int disguiseSeed, bool hiddenForSelf,
            float countercharge, bool rescueSpent, bool decoySpent, float reviveProgress, bool isDead, out uint metadata,
            out bool hiddenValid, out OnlinePowerupWireDiscardV28 discarded)
        {
            discarded = ActorFaults(powerup, reverseTimer, disguiseIndex, disguiseSeed, hiddenForSelf, countercharge, reviveProgress, isDead);
            int powers = powerup < 0 ? 0 : powerup & ProductMask;
            if ((discarded & OnlinePowerupWireDiscardV28.ReverseTimer) != 0 || (powers & (int)PowerupType.ReverseInputs) == 0)
            {
                reverseTimer = 0;
            }
            hiddenValid = hiddenForSelf && (discarded & (OnlinePowerupWireDiscardV28.Disguise | OnlinePowerupWireDiscardV28.DisguiseSeed)) == 0
                && (powers & (int)PowerupType.Disguise) != 0;
            if (!hiddenValid)
            {
                disguiseIndex = -1;
                disguiseSeed = 0;
            }
            if ((discarded & OnlinePowerupWireDiscardV28.Countercharge) != 0)
            {
                countercharge = 0f;
            }
            if ((discarded & OnlinePowerupWireDiscardV28.ReviveProgress) != 0)
            {
                reviveProgress = 0f;
            }
            metadata = Pack(reverseTimer, disguiseIndex, disguiseSeed, countercharge, rescueSpent, decoySpent, reviveProgress);
            return powers;
        }

        public static void UnpackActorMetadata(uint metadata, out byte reverseTimer, out int disguiseIndex, out byte disguiseSeed,
            out float countercharge, out bool rescueSpent, out bool decoySpent, out float reviveProgress)
        {
            reverseTimer = (byte)((metadata >> ReverseTimerShift) & 0xFF);
            disguiseIndex = (int)((metadata >> DisguiseShift) & 0x1F) - 1;
            disguiseSeed = (byte)((metadata >> SeedShift) & 0xFF);
            countercharge = ((metadata >> CounterchargeShift) & 0x1F) * CounterchargeStep;
            rescueSpent = ((metadata >> RescueSpentShift) & 1u) != 0;
            decoySpent = ((metadata >> DecoySpentShift) & 1u) != 0;
            reviveProgress = ((metadata >> ReviveShift) & 0xF) / 15f;
        }

        public static string DescribeInvalidActorMetadata(int powerup, int reverseTimer, int disguiseIndex, int disguiseSeed, bool hiddenForSelf,
            float countercharge, float reviveProgress, bool isDead)
        {
            return "bonus=" + powerup + " minuteurInverse=" + reverseTimer + " deguisement=" + disguiseIndex
                + " graine=" + disguiseSeed + " cache=" + (hiddenForSelf ? 1 : 0)
                + " contrecharge=" + countercharge.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                + " relevee=" + reviveProgress.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                + " mort=" + (isDead ? 1 : 0)
                + " fautes=" + DescribeWireDiscard(ActorFaults(powerup, reverseTimer, disguiseIndex, disguiseSeed, hiddenForSelf, countercharge, reviveProgress, isDead));
        }

        #endregion

        #region Disc state

        private static OnlinePowerupWireDiscardV28 DiscFaults(int powerup, byte flags)
        {
            OnlinePowerupWireDiscardV28 faults = OnlinePowerupWireDiscardV28.None;
            if (!IsValidProductMask(powerup))
            {
                faults |= OnlinePowerupWireDiscardV28.OutsideProduct;
            }
            if ((flags & ~(FireTrailFlag | SlimeTrailFlag | BankShotSpentFlag)) != 0
                || ((flags & FireTrailFlag) != 0 && (powerup & (int)PowerupType.FireDisc) == 0)
                || ((flags & SlimeTrailFlag) != 0 && (powerup & (int)PowerupType.SlimeDisc) == 0)
                || ((flags & BankShotSpentFlag) != 0 && (powerup & (int)PowerupType.BankShot) == 0))
            {
                faults |= OnlinePowerupWireDiscardV28.Trail;
            }
            return faults;
        }

        /// <summary>Product powers only; a trail flag only with its power (fire, slime, bank shot).</summary>
        public static bool IsValidDiscPowerupState(int powerup, byte flags)
        {
            return DiscFaults(powerup, flags) == OnlinePowerupWireDiscardV28.None;
        }

        /// <summary>The powers to send, without the ones outside the product, and the flags their powers allow.</summary>
        public static int SanitizeDiscPowerupStateForWire(int powerup, byte flags, out byte sanitizedFlags, out OnlinePowerupWireDiscardV28 discarded)
        {
            discarded = DiscFaults(powerup, flags);
            int powers = powerup < 0 ? 0 : powerup & ProductMask;
            byte kept = 0;
            if ((flags & FireTrailFlag) != 0 && (powers & (int)PowerupType.FireDisc) != 0) kept |= FireTrailFlag;
            if ((flags & SlimeTrailFlag) != 0 && (powers & (int)PowerupType.SlimeDisc) != 0) kept |= SlimeTrailFlag;
            if ((flags & BankShotSpentFlag) != 0 && (powers & (int)PowerupType.BankShot) != 0) kept |= BankShotSpentFlag;
            sanitizedFlags = kept;
            return powers;
        }

        public static string DescribeInvalidDiscPowerupState(int powerup, byte flags)
        {
            return "bonus=" + powerup + " drapeaux=" + flags + " fautes=" + DescribeWireDiscard(DiscFaults(powerup, flags));
        }

        #endregion

        /// <summary>The dropped parts, joined by '+'; "aucun" for none.</summary>
        public static string DescribeWireDiscard(OnlinePowerupWireDiscardV28 discarded)
        {
            if (discarded == OnlinePowerupWireDiscardV28.None)
            {
                return "aucun";
            }
            StringBuilder text = new StringBuilder();
            Append(text, discarded, OnlinePowerupWireDiscardV28.OutsideProduct, "hors-produit");
            Append(text, discarded, OnlinePowerupWireDiscardV28.ReverseTimer, "minuteur-inverse");
            Append(text, discarded, OnlinePowerupWireDiscardV28.Disguise, "deguisement");
            Append(text, discarded, OnlinePowerupWireDiscardV28.DisguiseSeed, "graine-de-deguisement");
            Append(text, discarded, OnlinePowerupWireDiscardV28.Trail, "trainee");
            Append(text, discarded, OnlinePowerupWireDiscardV28.Countercharge, "contrecharge");
            Append(text, discarded, OnlinePowerupWireDiscardV28.ReviveProgress, "relevee");
            return text.ToString();
        }

        private static void Append(StringBuilder text, OnlinePowerupWireDiscardV28 discarded, OnlinePowerupWireDiscardV28 part, string name)
        {
            if ((discarded & part) == 0)
            {
                return;
            }
            if (text.Length > 0)
            {
                text.Append('+');
            }
            text.Append(name);
        }
    }
}
