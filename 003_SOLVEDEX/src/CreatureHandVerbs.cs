using System;
using UnityEngine;

/// <summary>⚔ Gestes MAIN des créatures — moteur de rejeu.
///
/// Rejoue les verbes extraits (Resources/Refonte/Anim/hand_verbs_v1.json, généré par
/// "Tools ▸ Refonte ▸ Extract Hand Verb Curves") sur les bras de chaque créature.
///
///   poignet CIBLE = shoulder + lerp(bindOff + M·(clip − bind), M·clip, verbBase)
///   avec M = creatureReach / donorReach × handTravelScale ; verbBase tend vers 1
///   pendant un geste et vers 0 sinon (lissage exponentiel, montée plus rapide
///   que la relâche). Les cibles poignet passent par une IK à deux os ; la
///   rotation de main vient du clip.
///
/// Bassin et cou suivent les courbes du clip pondérées par bodyWeight. À la fin
/// d'un geste, le clip est figé et s'efface sur ExitBlendSeconds. Sans données
/// (fichier absent ou vide), le composant n'a aucun effet.</summary>
[DefaultExecutionOrder(60)]
public class CreatureHandVerbs : MonoBehaviour
{
    // ============================================================
    // Données extraites (lecture seule)
    // ============================================================

    [Serializable]
    public class HandVerbTrackData
    {
        public float[] rot;       // frames × 4 (xyzw)
        public float[] pos;       // frames × 3
        public float[] bindPos;   // position locale de l'os au bind du donneur
        public float[] bindRot;   // rotation locale xyzw de l'os au bind du donneur
        /// <summary>
        /// The frame count comes from the rot array alone. SampleTrack assumes pos holds at least
        /// as many frames.
        /// </summary>
        public int FrameCount => rot == null ? 0 : rot.Length / 4;
        public bool IsValid => rot != null && rot.Length >= 4 && pos != null
                               && pos.Length >= 3;
    }

    [Serializable]
    public class HandVerbClipData
    {
        public string id;
        public string sourceClip;
        public float rawLength;
        public float stateSpeed;
        public bool speedParamAttack;
        public bool loop;
        public float sampleRate;
        public HandVerbTrackData rHand;   // poignet droit
        public HandVerbTrackData lHand;   // poignet gauche
        public HandVerbTrackData hips;    // bassin
        public HandVerbTrackData neck;    // cou
        /// <summary>Fin du geste rapportée à la durée RAW (1 = fin de piste).</summary>
        public float exitNorm = 1.0f;
    }

    [Serializable]
    public class HandVerbLibrary
    {
        public int version;
        public string donor;
        public float donorReach;
        public float donorHipsY;
        public HandVerbClipData[] verbs;
    }

    public const string ResourcePath = "Refonte/Anim/hand_verbs_v1";

    static HandVerbLibrary library;
    static bool libraryLoadAttempted;
    /// <summary>
    /// Only one load is attempted. A missing or failed file is not read again each frame until
    /// InvalidateLibraryCache resets the flag.
    /// </summary>
    static HandVerbLibrary LoadLibrary()
    {
        if (library != null) return library;
        if (libraryLoadAttempted) return null;
        libraryLoadAttempted = true;
        var ta = Resources.Load<TextAsset>(ResourcePath);
        if (ta == null)
        {
            Debug.LogWarning(
                "[CreatureHandVerbs] Données introuvables (Resources/" + ResourcePath
                + ".json) — lancer Tools ▸ Refonte ▸ Extract Hand Verb Curves. "
                + "Repli sur les gestes moteur.");
            return null;
        }
        try
        {
            library = JsonUtility.FromJson<HandVerbLibrary>(ta.text);
        }
        catch (Exception e)
        {
            Debug.LogError("[CreatureHandVerbs] JSON illisible : " + e.Message);
            library = null;
        }
        // A library with no verbs counts as absent. The component then has no effect, just as when
        // the file is missing.
        if (library != null && (library.verbs == null || library.verbs.Length == 0))
        {
            Debug.LogWarning("[CreatureHandVerbs] Bibliothèque vide — extraction à relancer.");
            library = null;
        }
        return library;
    }

    /// <summary>Purge l'image en mémoire (rechargement depuis disque).</summary>
    public static void InvalidateLibraryCache()
    {
        library = null;
        libraryLoadAttempted = false;
    }

    /// <summary>Preset de ressenti : "A", "B", sinon valeurs neutres.</summary>
    public static string FeelPreset = "A";
    /// <summary>Durée (s) pendant laquelle la préparation est tenue avant
    /// d'enchaîner la frappe (windup_melee*).</summary>
    public float strikeAnticipationHold = 0.0f;
    const float MaxDt = 1f / 30f;

    enum VerbState { None, Windup, AimHold, Strike, Disarm, DashStart, DashEnd, Retrieve }

    public CreatureAvatar avatar;
    public CreatureMotor motor;
    public bool useUnscaledTime;
    string appliedFeelPreset;            // détecte un changement de FeelPreset

    void SyncFeelPreset()
    {
        // Presets are applied only when FeelPreset changes. Inspector edits to these three fields
        // then stay until the next preset switch.
        if (appliedFeelPreset == FeelPreset) return;
        appliedFeelPreset = FeelPreset;
        switch (FeelPreset)
        {
            case "A":
                handTravelScale = 1.15f; bodyWeight = 1.15f; strikeAnticipationHold = 0.035f; break;
            case "B":
                handTravelScale = 1.30f; bodyWeight = 1.35f; strikeAnticipationHold = 0.06f; break;
            default:
                handTravelScale = 1.00f; bodyWeight = 1.00f; strikeAnticipationHold = 0.00f; break;
        }
    }

    /// <summary>Poids d'accroupissement du corps : bodyDuck pendant un geste,
    /// puis fondu de sortie.</summary>
    public float BodyDuck01
    {
        get
        {
            // While a gesture plays, the full duck applies. After it, the duck follows the same
            // SmoothStep fade as the arms.
            if (state != VerbState.None) return Mathf.Clamp01(bodyDuck);
            // Exit decay: after ClearVerb, state=None and current is null;
            // the clip and exitRawT captured at ClearVerb drive the decay.
            if (exitBlendEnabled && exitBlend > 0.001f && exitClip != null)
                return Mathf.SmoothStep(0f, 1f, exitBlend) * Mathf.Clamp01(bodyDuck);
            return 0f;
        }
    }

    /// <summary>Vrai si la bibliothèque et le rig sont utilisables.</summary>
    public bool CanReplayArms
    {
        get
        {
            if (avatar == null || avatar.arms == null || avatar.arms.Count == 0) return false;
            return LoadLibrary() != null;
        }
    }

    // ============================================================
    // API
    // ============================================================

    /// <summary>Préparation de visée (windup / windup_left), puis aim_hold tant
    /// que la visée est maintenue.</summary>
    public void OnAimWindup(bool leftHand, float attackSpeed)
    {
        if (!CanReplayArms || IsDeadNow()) return;
        aimingHeld = true;
        actLeft = leftHand;
        attackSpeedHeld = ClampAttackSpeed(attackSpeed);
        chainStrike = false;
        chainDisarm = false;
        StartClip(leftHand ? "windup_left" : "windup", attackSpeedHeld, VerbState.Windup);
    }

    /// <summary>Fin de visée : coupe le geste s'il est en préparation ou en
    /// pose de visée.</summary>
    public void OnAimStop()
    {
        aimingHeld = false;
        if (state == VerbState.Windup || state == VerbState.AimHold) ClearVerb();
    }

    /// <summary>Frappe ; withPreWindup joue d'abord la préparation
    /// windup_melee puis enchaîne la frappe.</summary>
    public void OnStrike(bool leftHand, float attackSpeed, bool withPreWindup)
    {
        if (!CanReplayArms || IsDeadNow()) return;
        actLeft = leftHand;
        attackSpeedHeld = ClampAttackSpeed(attackSpeed);
        chainDisarm = false;
        if (withPreWindup)
        {
            chainStrike = true;   // la frappe s'enchaîne à la fin de la préparation
            StartClip(leftHand ? "windup_melee_left" : "windup_melee",
                      attackSpeedHeld, VerbState.Windup);
        }
        else
        {
            chainStrike = false;
            StartClip(leftHand ? "melee_left" : "melee",
                      attackSpeedHeld, VerbState.Strike);
        }
    }

    /// <summary>Désarmement : windup_disarm puis disarm.</summary>
    public void OnDisarm(float attackSpeed)
    {
        if (!CanReplayArms || IsDeadNow()) return;
        actLeft = false;
        attackSpeedHeld = ClampAttackSpeed(attackSpeed);
        chainStrike = false;
        chainDisarm = true;
        StartClip("windup_disarm", attackSpeedHeld, VerbState.Windup);
    }

    /// <summary>Début de dash.</summary>
    public void OnDashStart()
    {
        if (!CanReplayArms || IsDeadNow()) return;
        chainStrike = false;
        chainDisarm = false;
        StartClip("dash_start", 1f, VerbState.DashStart);
    }

    /// <summary>Fin de dash ; sans effet hors de l'état DashStart.</summary>
    public void OnDashEnd()
    {
        // OnDashEnd only acts from DashStart. A dash_start clip that runs to its end moves to
        // dash_end by itself.
        if (state != VerbState.DashStart || !CanReplayArms || IsDeadNow()) return;
        StartClip("dash_end", 1f, VerbState.DashEnd);
    }

    /// <summary>Coupe le geste en cours et la visée.</summary>
    public void Interrupt()
    {
        aimingHeld = false;
        ClearVerb();
    }

    /// <summary>Force une nouvelle capture du bind à la prochaine frame.</summary>
    public void Rebind()
    {
        bound = false;
    }

    // ============================================================
    // Boucle réduite
    // ============================================================

    void Start()
    {
        CaptureBind();
    }

    void LateUpdate()
    {
        float dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        // timeScale du moteur (gel).
        if (motor != null) dt *= Mathf.Max(0f, motor.timeScale);
        Step(dt);
    }

    /// <summary>Une frame.</summary>
    public void Step(float dt)
    {
        if (avatar == null || avatar.root == null) return;
        var lib = LoadLibrary();
        if (lib == null) return;  // fail-safe: pas de revert
        if (!bound) { CaptureBind(); if (!bound) return; }
        // The component does nothing while the motor is disabled. It does not reset any state.
        if (motor != null && !motor.enabled) return;

        bool dead = IsDeadNow();
        if (dead != wasDeadVisual)
        {
            if (dead) Interrupt();
            else { ClearVerb(); verbBase = 0f; exitBlend = 0f; exitClip = null; idleClock = 0f; hasLastRootPos = false; }
            wasDeadVisual = dead;
        }
        if (dead) return;

        // dt is clamped after the death check and capped at 1/30 s, so a frame hitch cannot skip
        // through a whole short gesture.
        dt = Mathf.Clamp(dt, 0.0001f, MaxDt);
        SyncFeelPreset();
        // S'enregistre auprès du moteur.
        if (motor != null && motor.handVerbs != this) motor.handVerbs = this;
        idleClock += dt;
        ObserveSpeed(dt);
        AdvanceState(dt);
        UpdateRetrieve();
        float targetBase = state == VerbState.None ? 0f : 1f;
        // Exponential smoothing that does not depend on frame rate. It rises at rate 25 and falls
        // at rate 10, so a gesture comes in faster than it is released. At dt = 1/60, one frame
        // covers about 34% of the gap on the way up and about 15% on the way down.
        verbBase = Mathf.Lerp(verbBase, targetBase,
                              1f - Mathf.Exp(-(targetBase > verbBase ? 25f : 10f) * dt));
        // Exit decay: after state=None, decay exitBlend toward 0.
        // ClearVerb captured clip+rawT into exitClip/exitRawT.
        if (state == VerbState.None && exitBlend > 0f)
        {
            // The fade runs linearly over ExitBlendSeconds, about 12 frames at 60 fps. Once it
            // reaches 0 the frozen clip is released.
            exitBlend = Mathf.Max(0f, exitBlend - dt / ExitBlendSeconds);
            if (exitBlend <= 0f) exitClip = null;
        }
        Apply();
    }

    // ============================================================
    // State machine
    // ============================================================

    void AdvanceState(float dt)
    {
        if (current == null || state == VerbState.None) return;

        // Anticipation de la frappe : on TIENT le geste de préparation à rawT
        // borné puis on ENCHAÎNE le geste-frappe à t=0.
        if (holdingAnticipation)
        {
            holdRemaining -= dt;
            if (holdRemaining > 0f) return;     // hold actif
            holdingAnticipation = false;
            StartClip(actLeft ? "melee_left" : "melee", attackSpeedHeld, VerbState.Strike);
            return;
        }

        // Speed is floored at 0.01 so rawT always advances. A zero speed would leave a non-loop
        // clip stuck forever.
        rawT += dt * Mathf.Max(0.01f, speedMul);
        // The gesture ends at rawLength × exitNorm, with exitNorm clamped to 0..1. A value of 0 or
        // below counts as 1, meaning the full track.
        float length = current.rawLength
                       * Mathf.Clamp01(current.exitNorm <= 0f ? 1f : current.exitNorm);
        // Looping clips never leave their state here. Only an outside call such as OnAimStop,
        // Interrupt, a retrieve release or death ends them.
        if (current.loop) return;
        if (rawT < length) return;

        switch (state)
        {
            case VerbState.Windup:
                if (chainStrike)
                {
                    chainStrike = false;
                    if (strikeAnticipationHold > 0.001f)
                    {
                        holdingAnticipation = true;
                        holdRemaining = strikeAnticipationHold;
                        // rawT is pinned to the end boundary so the wind-up pose is held still
                        // while the hold runs down.
                        rawT = length;        // tenu sur la borne exitNorm
                    }
                    else StartClip(actLeft ? "melee_left" : "melee",
                                   attackSpeedHeld, VerbState.Strike);
                }
                else if (chainDisarm)
                {
                    chainDisarm = false;
                    StartClip("disarm", 1f, VerbState.Disarm);
                }
                else if (aimingHeld)
                    StartClip(actLeft ? "aim_hold_left" : "aim_hold", 1f, VerbState.AimHold);
                else ClearVerb();
                break;

            case VerbState.Strike:
            case VerbState.Disarm:
                // Frappe done: if aim still held, go back to the aim pose;
                // otherwise, idle.
                if (aimingHeld)
                    StartClip(actLeft ? "aim_hold_left" : "aim_hold", 1f, VerbState.AimHold);
                else ClearVerb();
                break;

            case VerbState.DashStart:
                StartClip("dash_end", 1f, VerbState.DashEnd);
                break;

            case VerbState.DashEnd:
                // Dash done: aim still held ⇒ bascule à la pose d'aim ;
                // sinon None.
                if (aimingHeld)
                    StartClip(actLeft ? "aim_hold_left" : "aim_hold", 1f, VerbState.AimHold);
                else ClearVerb();
                break;

            default:
                ClearVerb();
                break;
        }
    }

    void StartClip(string id, float attackSpeed, VerbState newState)
    {
        var clip = FindVerb(id);
        // A missing verb id cancels the current gesture instead of keeping the old clip under a
        // new state.
        if (clip == null) { ClearVerb(); return; }
        current = clip;
        state = newState;
        rawT = 0f;
        holdingAnticipation = false;
        // The attack-speed multiplier is applied only to clips marked speedParamAttack.
        speedMul = Mathf.Max(0.01f, clip.stateSpeed)
                   * (clip.speedParamAttack ? ClampAttackSpeed(attackSpeed) : 1f);
    }

    void UpdateRetrieve()
    {
        bool held = motor != null && motor.RetrieveHeld;
        if (state == VerbState.Retrieve)
        {
            // Relâché ⇒ fin du geste retrieve.
            if (!held) ClearVerb();
            return;
        }
        // Entrée seulement au repos (vitesse observée basse) et sans autre geste.
        if (held && state == VerbState.None && observedSpeed < RetrieveEnterMaxSpeed
            && CanReplayArms)
            StartClip("retrieve", 1f, VerbState.Retrieve);
    }

    /// <summary>
    /// The frozen clip and time must be copied before current and rawT are reset. Apply samples
    /// them during the exit fade. Without the copy, the fade would have nothing to show and the
    /// pose would snap.
    /// </summary>
    void ClearVerb()
    {
        // Freeze clip data + rawT for exit decay.
        // Capture BEFORE setting null.
        if (exitBlendEnabled && current != null && state != VerbState.None)
        {
            exitClip = current;
            exitRawT = rawT;
            exitBlend = 1f;
        }
        state = VerbState.None;
        current = null;
        rawT = 0f;
        chainStrike = chainDisarm = holdingAnticipation = false;
    }

    static float ClampAttackSpeed(float v)
    {
        // Speeds of 0.05 or below, including zero and negative values, count as unset and become
        // 1. Other values are limited to 0.4–3.
        return v > 0.05f ? Mathf.Clamp(v, 0.4f, 3f) : 1f;
    }

    bool IsDeadNow()
    {
        return motor != null && motor.IsDeadVisual;
    }

    // ============================================================
    // Application
    // ============================================================

    void Apply()
    {
        // Clip actif, sinon clip figé du fondu de sortie.
        var clip = (state != VerbState.None && current != null) ? current : null;
        // In the None state the live time is 0. The fade uses exitRawT instead, which is set just
        // below.
        float t = state != VerbState.None ? rawT : 0f;
        float exitBlendApply = 1f;
        if (clip == null && exitBlendEnabled && exitBlend > 0.001f && exitClip != null)
        {
            clip = exitClip;
            t = exitRawT;
            exitBlendApply = Mathf.SmoothStep(0f, 1f, exitBlend);
        }
        var idle = FindVerb("idle_sway");
        Transform root = avatar.root;
        float swayWeight = idleSwayWeight
                           * (1f - Mathf.Clamp01(observedSpeed / 2f));

        for (int i = 0; i < armCount && i < avatar.arms.Count; i++)
        {
            var arm = avatar.arms[i];
            if (arm == null || arm.shoulder == null || arm.elbow == null
                || arm.hand == null) continue;

            if (clip != null)
            {
                var track = arm.side < 0 ? clip.lHand : clip.rHand;
                if (track == null || !track.IsValid) continue;
                Vector3 clipPos; Quaternion clipRot;
                SampleTrack(track, clip, t, out clipPos, out clipRot);
                ApplyArmAbsolute(i, arm, root, track, clipPos, clipRot,
                                 exitBlendApply);
            }
            else if (idle != null && swayWeight > 0.01f)
            {
                var track = arm.side < 0 ? idle.lHand : idle.rHand;
                if (track == null || !track.IsValid) continue;
                Vector3 dummyPos; Quaternion clipRot;
                SampleTrack(track, idle, idleClock * Mathf.Max(0.01f, idle.stateSpeed),
                            out dummyPos, out clipRot);
                Quaternion deltaRot = clipRot * Quaternion.Inverse(ReadBindRot(track));
                deltaRot = Quaternion.Slerp(Quaternion.identity, deltaRot, swayWeight);
                // The sway delta is taken in root space and added on top of the hand's current
                // rotation, as expressed relative to the root. This way the sway stacks with the
                // pose already set rather than replacing it.
                arm.hand.rotation = root.rotation * deltaRot
                                    * (Quaternion.Inverse(root.rotation) * arm.hand.rotation);
            }
        }

        if (clip != null && bodyWeight > 0.01f)
        {
            float lib = bodyWeight * exitBlendApply;
            var library = LoadLibrary();
            Transform pelvis = avatar.pelvis;
            if (pelvis != null && clip.hips != null && clip.hips.IsValid)
            {
                Vector3 hPos; Quaternion hRot;
                SampleTrack(clip.hips, clip, t, out hPos, out hRot);
                Quaternion dq = hRot * Quaternion.Inverse(ReadBindRot(clip.hips));
                dq = Quaternion.Slerp(Quaternion.identity, dq, lib);
                // The rotation delta is applied before the existing local rotation, so the clip
                // adds to whatever pose the animator wrote this frame.
                pelvis.localRotation = dq * pelvis.localRotation;
                if (library != null && library.donorHipsY > 0.001f)
                {
                    Vector3 dOff = hPos - ReadBindPos(clip.hips);
                    // Hip translation is rescaled by the ratio of the creature's bind pelvis
                    // height to the donor's hip height. Example: a pelvis at 0.3 and a donor at
                    // 0.9 scale the offset by one third. A donorHipsY of 0.001 or less skips the
                    // translation.
                    Vector3 local = dOff * (pelvisBindY / library.donorHipsY) * lib;
                    pelvis.localPosition += local;
                }
            }
            Transform neck = avatar.neck;
            if (neck != null && clip.neck != null && clip.neck.IsValid)
            {
                Vector3 nPos; Quaternion nRot;
                SampleTrack(clip.neck, clip, t, out nPos, out nRot);
                Quaternion dq = nRot * Quaternion.Inverse(ReadBindRot(clip.neck));
                dq = Quaternion.Slerp(Quaternion.identity, dq, lib);
                neck.localRotation = dq * neck.localRotation;
            }
        }
    }

    void ApplyArmAbsolute(int i, CreatureAvatar.AvatarArm arm, Transform root,
                          HandVerbTrackData track, Vector3 clipPos,
                          Quaternion clipRot, float weight)
    {
        var library = LoadLibrary();
        // 0.691 is used as the donor reach when the library gives none or a value near zero. This
        // keeps the division below finite.
        float donorReach = library != null && library.donorReach > 0.001f
            ? library.donorReach : 0.691f;
        float handTravel = creatureReach / donorReach * handTravelScale;
        Vector3 handLocal = root.InverseTransformPoint(arm.hand.position);
        Quaternion currentHandRot = arm.hand.rotation;
        Vector3 shoulder = root.InverseTransformPoint(arm.shoulder.position);
        Vector3 bindOff = armBindOffRs[i];
        Vector3 deltaOff = bindOff + (clipPos - ReadBindPos(track)) * handTravel;
        Vector3 forwardOff = clipPos * handTravel;
        // LerpUnclamped blends two targets. At verbBase 0 the wrist sits at the bind offset plus
        // the scaled clip motion. At verbBase 1 it takes the scaled absolute clip position.
        // Example: donorReach 0.691, creatureReach 0.5 and handTravelScale 1.15 give a scale of
        // 0.5 / 0.691 × 1.15 ≈ 0.832.
        Vector3 wrist = shoulder + Vector3.LerpUnclamped(
            deltaOff, forwardOff, verbBase);
        // Weight below 1 only happens during the exit fade. It pulls the wrist from where the
        // animator left it toward the replayed target, so the arm does not snap back when a
        // gesture ends.
        if (weight < 0.999f) wrist = Vector3.Lerp(handLocal, wrist, weight);
        Vector3 pole = new Vector3(arm.side * 0.80f, -0.2f, -0.55f);
        Vector3 mid, end;
        SolveTwoBoneRs(shoulder, wrist, armL1[i], armL2[i], pole,
                       out mid, out end);
        Vector3 coreMid = root.TransformPoint(mid);
        Vector3 coreEnd = root.TransformPoint(end);
        Vector3 oldE = arm.elbow.position - arm.shoulder.position;
        Vector3 newE = coreMid - arm.shoulder.position;
        // Both bone vectors must be nonzero before FromToRotation is used. A bone of zero length
        // has no direction, and the rotation would be undefined.
        if (oldE.sqrMagnitude > 1e-10f && newE.sqrMagnitude > 1e-10f)
            arm.shoulder.rotation = Quaternion.FromToRotation(oldE, newE)
                                    * arm.shoulder.rotation;
        // The elbow position is set after the shoulder has been rotated. Then oldH is measured
        // from the new elbow, so the second rotation is built on the corrected chain.
        arm.elbow.position = coreMid;
        Vector3 oldH = arm.hand.position - arm.elbow.position;
        Vector3 newH = coreEnd - arm.elbow.position;
        if (oldH.sqrMagnitude > 1e-10f && newH.sqrMagnitude > 1e-10f)
            arm.elbow.rotation = Quaternion.FromToRotation(oldH, newH)
                                 * arm.elbow.rotation;
        arm.hand.position = coreEnd;
        // The hand rotation comes from the clip delta: applied on top of the
        // bind hand rotation at verbBase=0, taken as is at verbBase=1.
        Quaternion clipDelta = clipRot * Quaternion.Inverse(ReadBindRot(track));
        // At verbBase 0 the clip delta is applied on top of the captured bind hand rotation. At
        // verbBase 1 the delta is used as the full root-relative rotation.
        Quaternion deltaRot = root.rotation * Quaternion.Slerp(clipDelta * armHandBindRotRs[i],
                                                               clipDelta, verbBase);
        arm.hand.rotation = weight < 0.999f
            ? Quaternion.Slerp(currentHandRot, deltaRot, weight) : deltaRot;
    }

    HandVerbClipData FindVerb(string id)
    {
        var lib = LoadLibrary();
        if (lib == null || lib.verbs == null) return null;
        for (int i = 0; i < lib.verbs.Length; i++)
        {
            if (lib.verbs[i] != null && lib.verbs[i].id == id) return lib.verbs[i];
        }
        return null;
    }

    // ============================================================
    // Échantillonnage d'une piste
    // ============================================================

    static void SampleTrack(HandVerbTrackData track, HandVerbClipData clip,
                            float rawTime, out Vector3 pos, out Quaternion rot)
    {
        int frames = track.FrameCount;
        if (frames <= 0) { pos = Vector3.zero; rot = Quaternion.identity; return; }
        float length = Mathf.Max(0.0001f, clip.rawLength);
        float t;
        if (clip.loop) t = Mathf.Repeat(rawTime, length);
        else t = Mathf.Clamp(rawTime, 0f, length);
        // The sample rate falls back to 60 when it is 0 or less. fi and fiNext are clamped to the
        // last frame, so a track shorter than the clip duration holds its final frame.
        float sid = t * (clip.sampleRate > 0f ? clip.sampleRate : 60f);
        int fi = Mathf.Clamp(Mathf.FloorToInt(sid), 0, frames - 1);
        int fiNext = (fi + 1 < frames) ? fi + 1 : frames - 1;
        float frac = Mathf.Clamp01(sid - fi);
        Vector3 p0 = new Vector3(track.pos[fi * 3], track.pos[fi * 3 + 1], track.pos[fi * 3 + 2]);
        Vector3 p1 = new Vector3(track.pos[fiNext * 3], track.pos[fiNext * 3 + 1], track.pos[fiNext * 3 + 2]);
        var q0 = new Quaternion(track.rot[fi * 4], track.rot[fi * 4 + 1], track.rot[fi * 4 + 2], track.rot[fi * 4 + 3]);
        var q1 = new Quaternion(track.rot[fiNext * 4], track.rot[fiNext * 4 + 1], track.rot[fiNext * 4 + 2], track.rot[fiNext * 4 + 3]);
        pos = Vector3.LerpUnclamped(p0, p1, frac);
        rot = Quaternion.Slerp(q0, q1, frac);
    }

    static Vector3 ReadBindPos(HandVerbTrackData track)
    {
        return track.bindPos != null && track.bindPos.Length >= 3
            ? new Vector3(track.bindPos[0], track.bindPos[1], track.bindPos[2]) : Vector3.zero;
    }

    static Quaternion ReadBindRot(HandVerbTrackData track)
    {
        if (track.bindRot != null && track.bindRot.Length >= 4)
        {
            var q = new Quaternion(track.bindRot[0], track.bindRot[1],
                                   track.bindRot[2], track.bindRot[3]);
            // A bind quaternion of near-zero length is treated as missing, so its inverse stays
            // well defined.
            if (q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w > 1e-4f) return q;
        }
        return Quaternion.identity;
    }

    void CaptureBind()
    {
        if (avatar == null || avatar.root == null || avatar.arms == null) return;
        Transform root = avatar.root;
        armCount = avatar.arms.Count;
        armL1 = new float[armCount]; armL2 = new float[armCount];
        armBindOffRs = new Vector3[armCount]; armHandBindRotRs = new Quaternion[armCount];
        creatureReach = 0f;
        bool any = false;
        for (int i = 0; i < armCount; i++)
        {
            var arm = avatar.arms[i];
            if (arm == null || arm.shoulder == null || arm.elbow == null
                || arm.hand == null) { armL1[i] = 0.05f; armL2[i] = 0.05f;
                                       armBindOffRs[i] = Vector3.zero;
                                       armHandBindRotRs[i] = Quaternion.identity; continue; }
            Vector3 s = root.InverseTransformPoint(arm.shoulder.position);
            Vector3 el = root.InverseTransformPoint(arm.elbow.position);
            Vector3 h = root.InverseTransformPoint(arm.hand.position);
            armL1[i] = Mathf.Max(0.01f, (el - s).magnitude);
            armL2[i] = Mathf.Max(0.01f, (h - el).magnitude);
            armBindOffRs[i] = h - s;
            armHandBindRotRs[i] = Quaternion.Inverse(root.rotation) * arm.hand.rotation;
            any = true;
            float reach = armL1[i] + armL2[i];
            // Longueur du bras principal (bras porteur d'arme en priorité).
            if (arm.holdsWeapon || creatureReach <= 0f) creatureReach = reach;
        }
        // When no arm is valid, the reach comes from the body radius divided by the envelope
        // scale, with a floor of 0.05.
        if (creatureReach <= 0.001f)
            creatureReach = Mathf.Max(0.05f, avatar.bodyRadius
                                             / Mathf.Max(0.0001f, avatar.envelopeScale));
        pelvisBindY = avatar.pelvis != null ? avatar.pelvis.localPosition.y : 0.3f;
        // Binding counts only if at least one arm had all three bones. Otherwise Step tries again
        // every frame.
        bound = any;
    }

    void ObserveSpeed(float dt)
    {
        Vector3 p = avatar.root.position;
        if (!hasLastRootPos)
        {
            lastRootPos = p; hasLastRootPos = true; observedSpeed = 0f;
            return;
        }
        // Step clamps dt to at least 0.0001 before this runs, so the division cannot be by zero.
        float s = (p - lastRootPos).magnitude / dt;
        lastRootPos = p;
        // Speeds above 30 are treated as teleports and read as 0, so a warp does not block
        // retrieve or cancel idle sway.
        if (s > 30f) s = 0f;
        observedSpeed = Mathf.Lerp(observedSpeed, s, 1f - Mathf.Exp(-10f * dt));
    }

    // IK à deux os dans l'espace racine : coude placé dans le plan du pôle.
    static void SolveTwoBoneRs(Vector3 a, Vector3 target, float l1, float l2,
                               Vector3 pole, out Vector3 mid, out Vector3 end)
    {
        Vector3 to = target - a;
        float d = to.magnitude;
        // The reach is clamped strictly inside the range |l1 − l2| to l1 + l2. This keeps the
        // law-of-cosines term real, so the Sqrt below never sees a negative value and the elbow
        // never fully straightens.
        float dMin = Mathf.Max(Mathf.Abs(l1 - l2) + 0.001f, 0.01f);
        float dMax = l1 + l2 - 0.001f;
        float dc = Mathf.Clamp(d, dMin, dMax);
        // A target exactly at the shoulder has no direction, so straight down is used instead.
        Vector3 axis = to.sqrMagnitude > 1e-10f ? to.normalized : Vector3.down;
        end = a + axis * dc;
        // x is the distance along the axis from the shoulder to the elbow's projection, and y is
        // the elbow's height off that axis. Example: l1 = l2 = 0.3 and dc = 0.4 give x = 0.2 and y
        // ≈ 0.224.
        float x = (l1 * l1 - l2 * l2 + dc * dc) / (2f * dc);
        float y = Mathf.Sqrt(Mathf.Max(l1 * l1 - x * x, 0f));
        // The pole is projected onto the plane at right angles to the axis. If the pole lies along
        // the axis, forward and then right are used as fallback bend directions.
        Vector3 poleDir = pole - axis * Vector3.Dot(pole, axis);
        if (poleDir.sqrMagnitude < 1e-8f)
        {
            poleDir = Vector3.forward - axis * Vector3.Dot(Vector3.forward, axis);
            if (poleDir.sqrMagnitude < 1e-8f) poleDir = Vector3.right - axis * Vector3.Dot(Vector3.right, axis);
        }
        mid = a + axis * x + poleDir.normalized * y;
    }

    // ── State ────────────────────────────────────────────────────────────
    // Feel/calibration (inspector-exposed)
    public float bodyWeight = 1.0f;
    public float handTravelScale = 1.0f;
    public float idleSwayWeight = 1.0f;
    public float bodyDuck = 1.0f;       // BodyDuck01 multiplier
    VerbState state = VerbState.None;
    HandVerbClipData current;
    HandVerbClipData exitClip;     // frozen at ClearVerb for post-state decay
    float rawT;                 // raw time since clip start (AdvanceState reads)
    float exitRawT;             // frozen at ClearVerb for the exit decay sample
    float exitBlend;            // 1 at ClearVerb, decays to 0
    float speedMul = 1f;
    float attackSpeedHeld = 1f;
    bool actLeft;               // source arm is the left one
    bool chainStrike;           // windup_melee* ⇒ melee* at reached exitNorm
    bool chainDisarm;           // windup_disarm ⇒ disarm at reached exitNorm
    bool aimingHeld;            // visée maintenue
    bool holdingAnticipation;   // retient rawT sur le geste de préparation
    float holdRemaining;        // secondes restantes de l'anticipation
    float verbBase;             // 0 ⇒ offset depuis le bind, 1 ⇒ clip
    const float ExitBlendSeconds = 0.20f;
    public bool exitBlendEnabled = true;

    // Binding
    bool bound;
    int armCount;
    float[] armL1 = new float[0], armL2 = new float[0];
    Vector3[] armBindOffRs = new Vector3[0];
    Quaternion[] armHandBindRotRs = new Quaternion[0];
    float creatureReach;
    float pelvisBindY = 0.3f;   // bind's local Pelvis Y (offset-track retarget)

    // Motion
    float idleClock;            // idle tracks sampled at stateSpeed×clock
    Vector3 lastRootPos;
    bool hasLastRootPos;
    float observedSpeed;
    bool wasDeadVisual;

    const float RetrieveEnterMaxSpeed = 2.75f;
}
