using System;
using UnityEngine;

/// <summary>
/// A creature character. Built procedurally from a CreatureScript by CreatureInterpreter,
/// or instantiated from the pipeline roster, with the game's PlayerAvatar systems attached around it:
///   - body animation: CreatureMotor, with CreatureHandVerbs for arm verbs;
///   - gameplay animator: a stub with the donor's animator controller, so the
///     AnimatorFootsteps event aliases stay wired;
///   - disk visual: hand stub transforms fed by the creature's hand bones,
///     disk meshes borrowed from the donor prefab;
///   - ui / victory spot: gameplay avatar and UI podium both.
/// </summary>
public class CharacterCreature : Character
{
    // VISUAL SCALE ONLY - one knob for how big the creature LOOKS.
    // Every body is fitted to a single head-top height before this scale
    // is applied, so 1.0 = everyone the same size.
    //   1.0 = one standard size for all   0.7 = everyone 30% smaller   1.3 = everyone 30% bigger
    public static float VisualScale = 1f;
    public const float TargetHeadTopHeight = 1.9f;
    private const float RunSpeedRef = 11f;
    /// <summary>
    /// This maps the creature's modelled axes onto the appearance root's frame. Build and
    /// BuildForUI must use the same rotation, or podium and gameplay bodies would face different
    /// ways.
    /// </summary>
    private static readonly Quaternion CreatureLocalRotation = Quaternion.LookRotation(
        new Vector3(-1f, 0f, 0f),
        new Vector3(0f, 0f, -1f));

    /// <summary>
    /// "" = comportement existant | "mittens" = moufles tintées d'équipe aux
    /// poignets (CreatureMittenStubs).
    /// </summary>
    public static string ArmedStyle = "mittens";

    private static readonly int TeamTintId = Shader.PropertyToID("_TeamTint");
    private static readonly int ColorTintId = Shader.PropertyToID("_Color");
    private static readonly Color BurntBodyColor = new Color(0.14f, 0.13f, 0.15f, 1f);

    public CreatureAvatar avatar;
    public CreatureMotor motor;
    public CreatureHandVerbs handVerbs;

    private Player player;
    private MaterialPropertyBlock tintBlock;
    private bool wasAiming;
    private bool wasDead;
    private bool wasStunned;
    private bool wasFalling;
    private bool wasDashingObserved;
    private CreatureSliceParts sliceParts;
    private CreatureBoomerangSocket socket;
    private GameObject donorRightDisc;
    private GameObject donorLeftDisc;
    private readonly Renderer[] discRenderers = new Renderer[2];
    // Slot du disque fantome (0 = droit, 1 = gauche). -1 = aucun disque fantome.
    private int ghostSlot = -1;
    private float chipAnimUntil;
    private bool animHasRetrieving;
    private bool animHasHidden;
    private Quaternion donorHatRelRot = Quaternion.identity;
    private bool donorHatRotKnown;

    /// <summary>
    /// Fournisseur externe de creature par joueur (point d'integration reserve) :
    /// s'il rend un objet, celui-ci remplace la creature du roster.
    /// </summary>
    public static Func<int, GameObject> ExternalCreatureProvider;

    // Override PAR JOUEUR : true = ce joueur garde le corps d'origine.
    public static Func<int, bool> UseOriginalCharacter;

    /// <summary>
    /// Deploiement des cosmetiques (chapeau, sac, masque) sur la creature via
    /// CosmeticAnchors et CosmeticAttach.
    /// </summary>
    public static bool EquipCosmetics;

    private CosmeticAttach cosmetics;
    public CreatureFaceController faceController;

    /// <summary>
    /// Build the creature for a player and mount it in place of the original avatar.
    /// Returns null when no creature is active for that player (original body requested,
    /// no roster script, or the build failed).
    /// </summary>
    public static CharacterCreature Build(Player forPlayer, Character setCharacter, Transform appearance)
    {
        if (forPlayer == null || appearance == null) return null;
        // Override par joueur : ce joueur garde le corps d'origine,
        // les autres jouent comme le reglage global.
        if (UseOriginalCharacter != null && UseOriginalCharacter(forPlayer.playerID)) return null;

        CreatureScript script = null;
        ulong hash = 0UL;
        GameObject built = null;
        string pipelineSlug = null;
        // Priority 1 — external provider (reserved integration point).
        if (ExternalCreatureProvider != null)
            built = ExternalCreatureProvider(forPlayer.playerID);
        // Priority 2 — pipeline DB creature matching the selected character.
        if (built == null)
        {
            pipelineSlug = CreatureRosterRegistry.SlugOf(setCharacter);
            if (pipelineSlug != null)
            {
                built = CreatureRosterRegistry.InstantiatePipelinePrefab(pipelineSlug);
                if (built == null)
                    Debug.LogWarning("[CharacterCreature] Slug roster « " + pipelineSlug
                        + " » choisi mais introuvable dans le catalogue — "
                        + "repli sur l'interpréteur procédural.");
            }
        }
        // Priority 3 — the procedural roster script (CreatureRoster).
        if (built == null)
        {
            script = CreatureRoster.ScriptFor(forPlayer.playerID);
            // With no roster script the player keeps the stock body. No default creature is ever
            // created.
            if (script == null) return null;   // no script — no default body
            built = CreatureInterpreter.Build(script, CreatureRoster.SeedFor(forPlayer.playerID), out hash);
        }
        // This catches an interpreter build that returned null.
        if (built == null) return null;
        CreatureAvatar spliceAvatar = built.GetComponentInChildren<CreatureAvatar>(true);
        // A prefab without a CreatureAvatar cannot be animated or sized. It is destroyed here so
        // no orphaned object stays in the scene.
        if (spliceAvatar == null)
        {
            UnityEngine.Object.Destroy(built);
            return null;
        }

        // Mitaines (interrupteur ArmedStyle) : les poignets deviennent des surfaces
        // de prise tintees d'equipe.
        if (ArmedStyle == "mittens")
            CreatureMittenStubs.AddTo(spliceAvatar);
        CreatureHands.AttachToArms(spliceAvatar);
        CreatureHands.ApplyCreatureTint(spliceAvatar);

        // Donor metadata: any player character is a valid donor (GetCharacterPrefab).
        var gm = Singleton<GameManager>.InstanceExists ? Singleton<GameManager>.Instance : null;
        Character donor = null;
        if (gm != null && setCharacter != null)
            donor = gm.GetCharacterPrefab(setCharacter.characterType);
        // Fallback order: the registered prefab for the character type, then the selected
        // character itself, then the game manager's fallback character. donor can still be null
        // when none of these exist.
        if (donor == null) donor = setCharacter;
        if (donor == null
            && gm != null && gm.characters != null && gm.characters.Length > 0)
            donor = gm.characters[gm.IndexDuPersonnageDeRepli()];

        // Slot the creature under the same appearance root the player body uses.
        var wrapper = new GameObject("CharacterCreature_P" + forPlayer.playerID);
        wrapper.transform.SetParent(appearance, false);
        if (pipelineSlug != null)
            wrapper.AddComponent<CreatureRosterMarker>().pipelineSlug = pipelineSlug;
        wrapper.transform.localPosition = Vector3.zero;
        wrapper.transform.localRotation = Quaternion.identity;
        wrapper.transform.localScale = Vector3.one;
        built.transform.SetParent(wrapper.transform, false);
        built.transform.localPosition = Vector3.zero;
        built.transform.localRotation = CreatureLocalRotation;

        // Uniform gameplay size: fit the body's head-top to one standard height
        // (TargetHeadTopHeight), then apply the VisualScale knob.
        float headTopWorld = spliceAvatar.headTopY > 0.01f ? spliceAvatar.headTopY
            : (spliceAvatar.bodyRenderer != null && spliceAvatar.bodyRenderer.sharedMesh != null
                ? spliceAvatar.bodyRenderer.sharedMesh.bounds.max.y * 0.92f : 1.2f);
        // The raw head-top reading is in the body's unscaled units. Multiplying by envelopeScale
        // turns it into the height the body is actually drawn at.
        headTopWorld *= Mathf.Max(1e-4f, spliceAvatar.envelopeScale);
        // Worked example: a head top measured at 1.0 with envelopeScale 1 and VisualScale 1 gives
        // sizeMul = 1.9 / 1.0 = 1.9. The 0.05 floor keeps a near-zero reading from turning into a
        // huge scale.
        float sizeMul = TargetHeadTopHeight / Mathf.Max(0.05f, headTopWorld) * VisualScale;
        built.transform.localScale *= sizeMul;
        // envelopeScale and bodyRadius must follow the transform scale. Otherwise later code that
        // divides by envelopeScale, such as the half-width math in CreateLegacyStubs, would work
        // in the wrong units.
        if (!Mathf.Approximately(sizeMul, 1f))
        {
            spliceAvatar.envelopeScale *= sizeMul;
            spliceAvatar.bodyRadius *= sizeMul;
        }

        // Re-measure the hands after scaling, then center the pelvis on the wrapper.
        CreatureHands.Recalibrate(spliceAvatar, wrapper.transform);
        if (spliceAvatar.pelvis != null)
        {
            Vector3 pc = wrapper.transform.InverseTransformPoint(spliceAvatar.pelvis.position);
            // Only x and y are recentred here. The creature's local rotation maps its height onto
            // the wrapper's z axis, and keeping z untouched preserves the feet-to-ground offset.
            built.transform.localPosition -= new Vector3(pc.x, pc.y, 0f);
        }

        CreatureMotor motor;
        CreatureHandVerbs handVerbs;
        CharacterCreature creature;
        motor = built.AddComponent<CreatureMotor>();
        motor.avatar = spliceAvatar;
        handVerbs = built.AddComponent<CreatureHandVerbs>();
        handVerbs.avatar = spliceAvatar;
        handVerbs.motor = motor;
        creature = wrapper.AddComponent<CharacterCreature>();
        creature.avatar = spliceAvatar;
        creature.motor = motor;
        creature.handVerbs = handVerbs;
        creature.sliceParts = CreatureSliceBaker.Equip(spliceAvatar);
        // CopyDonorMetadata must run before CreateLegacyStubs. The stubs read
        // animControllerGameplay and the donor disc meshes that it fills in.
        creature.CopyDonorMetadata(donor);
        creature.CreateLegacyStubs();
        var faceController = built.GetComponentInChildren<CreatureFaceController>(true);
        if (faceController != null)
        {
            creature.faceController = faceController;
            faceController.Bind(creature);
        }
        if (EquipCosmetics)
        {
            var anchors = built.GetComponent<CosmeticAnchors>();
            if (anchors != null)
                creature.cosmetics = CosmeticAttach.Equip(wrapper, anchors, spliceAvatar,
                    hat: true, glasses: true, boots: true);
        }

        // The log label prefers the script title, then the roster slug, then the object name. The
        // hash stays 0 for anything not built by the interpreter.
        string label = script != null && !string.IsNullOrEmpty(script.title) ? script.title
                       : pipelineSlug != null ? pipelineSlug
                       : built.name;
        Debug.Log("[CharacterCreature] P" + forPlayer.playerID + " → « " + label
                  + " » (hash " + hash.ToString("X16") + ")");
        return creature;
    }


    /// <summary>
    /// Player-independent builder for the results-screen UI podium: shows the PIPELINE
    /// creature matching the player's selected shell (characterType), mounted under
    /// the given parent. Returns null if the shell has no pipeline counterpart.
    /// </summary>
    public static CharacterCreature BuildForUI(Character shellCharacter, Transform parent)
    {
        if (shellCharacter == null || parent == null) return null;
        string slug = CreatureRosterRegistry.SlugOf(shellCharacter);
        if (slug == null) return null;
        var built = CreatureRosterRegistry.InstantiatePipelinePrefab(slug);
        if (built == null)
        {
            Debug.LogWarning("[CharacterCreature] Podium UI : slug roster « " + slug
                + " » introuvable au catalogue — repli sur le corps donneur.");
            return null;
        }
        CreatureAvatar spliceAvatar = built.GetComponentInChildren<CreatureAvatar>(true);
        if (spliceAvatar == null)
        {
            UnityEngine.Object.Destroy(built);
            return null;
        }

        if (ArmedStyle == "mittens")
            CreatureMittenStubs.AddTo(spliceAvatar);
        CreatureHands.AttachToArms(spliceAvatar);
        CreatureHands.ApplyCreatureTint(spliceAvatar);

        var gm = Singleton<GameManager>.InstanceExists ? Singleton<GameManager>.Instance : null;
        Character donor = null;
        if (gm != null)
            donor = gm.GetCharacterPrefab(shellCharacter.characterType);
        if (donor == null) donor = shellCharacter;

        var wrapper = new GameObject("UICreature_" + slug);
        wrapper.transform.SetParent(parent, false);
        wrapper.AddComponent<CreatureRosterMarker>().pipelineSlug = slug;
        wrapper.transform.localPosition = Vector3.zero;
        wrapper.transform.localRotation = Quaternion.identity;
        wrapper.transform.localScale = Vector3.one;
        built.transform.SetParent(wrapper.transform, false);
        built.transform.localPosition = Vector3.zero;
        built.transform.localRotation = CreatureLocalRotation;

        // Same uniform normalization as Build.
        float headTopWorld = spliceAvatar.headTopY > 0.01f ? spliceAvatar.headTopY
            : (spliceAvatar.bodyRenderer != null && spliceAvatar.bodyRenderer.sharedMesh != null
                ? spliceAvatar.bodyRenderer.sharedMesh.bounds.max.y * 0.92f : 1.2f);
        headTopWorld *= Mathf.Max(1e-4f, spliceAvatar.envelopeScale);
        float sizeMul = TargetHeadTopHeight / Mathf.Max(0.05f, headTopWorld) * VisualScale;
        built.transform.localScale *= sizeMul;
        if (!Mathf.Approximately(sizeMul, 1f))
        {
            spliceAvatar.envelopeScale *= sizeMul;
            spliceAvatar.bodyRadius *= sizeMul;
        }

        // See Build: re-measure the hands, then center the pelvis.
        CreatureHands.Recalibrate(spliceAvatar, wrapper.transform);
        if (spliceAvatar.pelvis != null)
        {
            Vector3 pc = wrapper.transform.InverseTransformPoint(spliceAvatar.pelvis.position);
            built.transform.localPosition -= new Vector3(pc.x, pc.y, 0f);
        }

        CreatureHandVerbs handVerbs;
        // This variable holds the CharacterCreature component itself, which is distinct from the
        // CreatureFaceController bound a few lines below.
        CharacterCreature faceController;
        var motorP = built.AddComponent<CreatureMotor>();
        motorP.avatar = spliceAvatar;
        // In BuildForUI, the motor and the hand verbs both use unscaled time. With timeScale at 0
        // on that screen, scaled time would freeze the podium pose.
        motorP.useUnscaledTime = true;   // the resolution screen runs timeScale = 0
        handVerbs = built.AddComponent<CreatureHandVerbs>();
        handVerbs.avatar = spliceAvatar;
        handVerbs.motor = motorP;
        handVerbs.useUnscaledTime = true;
        faceController = wrapper.AddComponent<CharacterCreature>();
        faceController.avatar = spliceAvatar;
        faceController.motor = motorP;
        faceController.handVerbs = handVerbs;
        faceController.CopyDonorMetadata(donor);
        faceController.CreateLegacyStubs();
        var face = built.GetComponentInChildren<CreatureFaceController>(true);
        if (face != null) { faceController.faceController = face; face.Bind(faceController); }

        Debug.Log("[CharacterCreature] Podium UI → « " + slug + " »");
        return faceController;
    }

    private void CopyDonorMetadata(Character donor)
    {
        if (donor == null)
        {
            Debug.LogWarning("[CharacterCreature] Aucun perso donneur — Animator stub sans contrôleur (warnings console possibles)");
            return;
        }
        characterType = donor.characterType;
        animControllerGameplay = donor.animControllerGameplay;
        animControllerUI = donor.animControllerUI;
        colorDefault = donor.colorDefault;
        colorTeamOne = donor.colorTeamOne;
        colorTeamTwo = donor.colorTeamTwo;
        characterOffset = donor.characterOffset;
        shadowOffset = donor.shadowOffset;
        shadowScale = donor.shadowScale;
        groundSlamDelayOnSpawn = donor.groundSlamDelayOnSpawn;
        slicedFaceplantDelay = donor.slicedFaceplantDelay;
        idleFace = donor.idleFace;
        blinkFace = donor.blinkFace;
        victoryFace = donor.victoryFace;
        spawnFace = donor.spawnFace;
        donorRightDisc = donor.rightDisc;
        donorLeftDisc = donor.leftDisc;
        if (donor.hatJoint != null)
        {
            // Keep the donor hat joint's facing relative to the donor's root,
            // so hats face the same way on the creature.
            donorHatRelRot = Quaternion.Inverse(donor.transform.rotation) * donor.hatJoint.rotation;
            donorHatRotKnown = true;
        }
        equippedHat = donor.equippedHat;
    }

    private void CreateLegacyStubs()
    {
        // The Animator stub is only created when the hierarchy has no Animator yet. This keeps a
        // second InitCharacter call from adding a duplicate.
        if (GetComponentInChildren<Animator>(true) == null)
        {
            var animStub = new GameObject("AnimStub");
            animStub.transform.SetParent(transform, false);
            var animator = animStub.AddComponent<Animator>();
            animStub.AddComponent<AnimatorFootsteps>();
            animator.runtimeAnimatorController = animControllerGameplay;
        }

        Transform rightMount = null, leftMount = null;
        Transform rightSocket = null, leftSocket = null;
        if (avatar != null && avatar.WeaponHand != null)
        {
            // Held-disc visuals sit on each arm's hand (CreatureHands.Attach), with a
            // boomerang socket per hand when the attach succeeds.
            for (int i = 0; i < avatar.arms.Count; i++)
            {
                var arm = avatar.arms[i];
                if (arm == null || arm.hand == null) continue;
                var disc = CreatureHands.Attach(arm.hand, arm.side);
                var boomSocket = disc != null
                    ? CreatureHands.EnsureBoomerangSocket(disc, arm.side) : null;
                // The weapon-holding arm becomes the right mount, and the first other arm becomes
                // the left. Extra arms still get a disc attached but are not used as mounts.
                if (arm.holdsWeapon) { rightMount = arm.hand; rightSocket = boomSocket; }
                else if (leftMount == null) { leftMount = arm.hand; leftSocket = boomSocket; }
            }
            // A body with a single arm shares that hand for both discs.
            if (leftMount == null) { leftMount = rightMount; leftSocket = rightSocket; }
        }
        else
        {
            // No weapon hand: the mounts come from a CreatureBoomerangSocket that
            // follows the body.
            if (socket == null && avatar != null && motor != null)
                socket = CreatureBoomerangSocket.Create(
                    avatar.root != null ? avatar.root.parent.gameObject : gameObject, avatar, motor);
            rightMount = socket != null ? socket.mountA : transform;
            leftMount = socket != null ? socket.mountB : transform;
        }

        // Disc stubs are only created once, so the call from Build and the later call from
        // InitCharacter do not duplicate them.
        if (rightDisc == null)
        {
            // A socket disc copies the donor's local transform. A plain stub instead rescales to
            // match the donor's world size.
            rightDisc = rightSocket != null
                ? CreateDiscOnHandSocket("DiscStubR", rightSocket, donorRightDisc)
                : CreateDiscStub("DiscStubR", rightMount, donorRightDisc, transform);
            discRenderers[0] = rightDisc.GetComponent<Renderer>();
            rightDisc.SetActive(false);
        }
        if (leftDisc == null)
        {
            // When the donor has no left disc, the right disc's mesh is used on both sides.
            GameObject leftProto = donorLeftDisc != null ? donorLeftDisc : donorRightDisc;
            leftDisc = leftSocket != null
                ? CreateDiscOnHandSocket("DiscStubL", leftSocket, leftProto)
                : CreateDiscStub("DiscStubL", leftMount, leftProto, transform);
            discRenderers[1] = leftDisc.GetComponent<Renderer>();
            leftDisc.SetActive(false);
        }
        if (leftHandJoint == null) leftHandJoint = leftMount;
        if (rightHandJoint == null) rightHandJoint = rightMount;
        if (hipJoint == null && avatar != null && avatar.pelvis != null)
        {
            hipJoint = avatar.pelvis;
            hipJointPosZ = avatar.pelvis.position.z;
        }

        // Hat anchor: HEAD TOP, measured in the wrapper's local frame (inverse-transform
        // of the head bone's world position), so it is independent of the spot's world scale.
        // When the avatar has a head-top reading (headTopY), the hat sits on it; otherwise it
        // stays at the head bone height. The face joint sits in front of the head.
        if (hatJoint == null && avatar != null && avatar.headBone != null && avatar.root != null)
        {
            Vector3 headLocal = avatar.root.InverseTransformPoint(avatar.headBone.position); // wrapper frame
            // This is the body radius converted back into wrapper units by dividing out
            // envelopeScale, then taken at 55%. It is used as the face joint's forward offset from
            // the head.
            float halfWrapper = avatar.bodyRadius / Mathf.Max(1e-4f, avatar.envelopeScale) * 0.55f;
            var newHatJoint = new GameObject("HatJoint").transform;
            newHatJoint.SetParent(avatar.headBone, false);
            Vector3 backMount = headLocal;
            backMount.y = avatar.headTopY > 0.01f ? avatar.headTopY : backMount.y; // head top seat
            newHatJoint.position = avatar.root.TransformPoint(backMount);
            // Donor hat facing when known; otherwise the wrapper root's facing.
            newHatJoint.rotation = donorHatRotKnown
                ? transform.rotation * donorHatRelRot
                : avatar.root.rotation;
            // This scale cancels the head bone's world scale. Hats attached to the joint then keep
            // the character root's scale regardless of the bone's scale.
            newHatJoint.localScale = Vector3.one * (transform.lossyScale.x
                / Mathf.Max(1e-4f, avatar.headBone.lossyScale.x));
            hatJoint = newHatJoint;
            var faceJoint = new GameObject("FaceJoint").transform;
            faceJoint.SetParent(avatar.headBone, false);
            faceJoint.position = avatar.root.TransformPoint(headLocal + Vector3.forward * halfWrapper);
            faceJoint.rotation = hatJoint.rotation;
            faceJoint.localScale = hatJoint.localScale;
            this.faceJoint = faceJoint;
        }
    }

    /// <summary>
    /// Creates a held-disc stub under a hand's boomerang socket, borrowing the donor disc's
    /// mesh and copying its local position, rotation and scale.
    /// </summary>
    public static GameObject CreateDiscOnHandSocket(string stubName, Transform boomSocket, GameObject donorDisc)
    {
        var result = new GameObject(stubName);
        result.transform.SetParent(boomSocket, false);
        result.AddComponent<MeshRenderer>();
        var mf = donorDisc != null ? donorDisc.GetComponent<MeshFilter>() : null;
        if (mf != null && mf.sharedMesh != null)
        {
            result.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            result.transform.localPosition = donorDisc.transform.localPosition;
            result.transform.localRotation = donorDisc.transform.localRotation;
            result.transform.localScale = donorDisc.transform.localScale;
        }
        return result;
    }

    private static GameObject CreateDiscStub(string stubName, Transform parent, GameObject donorDisc, Transform characterRoot)
    {
        var result = new GameObject(stubName);
        result.transform.SetParent(parent, false);
        result.AddComponent<MeshRenderer>();
        var mf = donorDisc != null ? donorDisc.GetComponent<MeshFilter>() : null;
        if (mf != null && mf.sharedMesh != null)
        {
            result.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            // Match the donor disc's world size under the character root, compensating
            // for the parent's own world scale.
            float discWorld = donorDisc.transform.lossyScale.x * characterRoot.lossyScale.x;
            float parentWorld = Mathf.Max(1e-4f, parent.lossyScale.x);
            result.transform.localScale = Vector3.one * (discWorld / parentWorld);
        }
        return result;
    }

    public override void InitCharacter(Character.CharacterMode mode)
    {
        // An empty array keeps base colour code from hitting null, since the creature tints
        // through property blocks instead of colorableBits.
        if (colorableBits == null) colorableBits = new Renderer[0];
        CreateLegacyStubs();
        base.InitCharacter(mode);
        player = actor as Player;
        if (actor != null)
        {
            // The edge-tracking flags start from the live state, so a respawn into an already-dead
            // or aiming actor does not fire a false transition on the first Update.
            wasDead = actor.actorState == Actor.ActorState.Dead;
            wasAiming = actor.IsAiming;
            wasStunned = actor.IsStunned;
        }
        animHasRetrieving = false;
        animHasHidden = false;
        if (anim != null && anim.runtimeAnimatorController != null)
        {
            // Only parameters that exist on the donor controller are read. GetBool on a missing
            // parameter would log warnings every frame.
            foreach (var p in anim.parameters)
            {
                if (p.name == "IsRetrieving") animHasRetrieving = true;
                else if (p.name == "IsHiddenByPlants") animHasHidden = true;
            }
        }
        UpdateColors();
        if (motor != null) motor.OnSpawn();   // gameplay pop-in
    }

    protected override void Update()
    {
        base.Update();
        if (motor == null) return;

        if (characterMode == CharacterMode.UI)
        {
            // Podium: idle animation, no live gameplay state.
            var uiInput = new CreatureMotionInput { maxSpeed = RunSpeedRef };
            motor.Feed(in uiInput);
            return;
        }
        if (characterMode != CharacterMode.Gameplay || actor == null) return;

        var input = new CreatureMotionInput
        {
            planarVelocity = actor.velocity,
            maxSpeed = RunSpeedRef,
            isDashing = actor.IsDashing,
            isCarryingWeapon = player != null && player.HasDiscs > 0,
            aimDirection = actor.IsAiming ? FacingDir() : Vector2.zero,
        };
        motor.Feed(in input);

        bool aiming = actor.IsAiming;
        if (aiming != wasAiming)
        {
            if (aiming)
            {
                // Arm windup through CreatureHandVerbs when the arms can be replayed,
                // otherwise the motor's own throw windup.
                if (handVerbs != null && handVerbs.CanReplayArms)
                    handVerbs.OnAimWindup(!(player == null) && (player.HasDiscs >= 2), AttackSpeedParam());
                else
                    motor.OnThrowWindup(FacingDir());
            }
            else
            {
                if (handVerbs != null) handVerbs.OnAimStop();
                motor.OnThrowCancel();
            }
            wasAiming = aiming;
        }

        // Dash edges: the motor plays the dash impulse, the hand verbs hold the arms
        // for the duration of the dash.
        bool dashing = actor.IsDashing;
        if (dashing != wasDashingObserved)
        {
            if (dashing)
            {
                motor.OnDash(FacingDir());
                if (handVerbs != null) handVerbs.OnDashStart();
            }
            else
            {
                if (handVerbs != null) handVerbs.OnDashEnd();
            }
            wasDashingObserved = dashing;
        }

        bool dead = actor.actorState == Actor.ActorState.Dead;
        if (dead != wasDead)
        {
            if (dead) motor.OnDeath(); else motor.OnSpawn();
            wasDead = dead;
        }
        bool stunned = actor.IsStunned;
        // A ChipOut hit suspends the freeze pose for 0.30 seconds, so the hit animation can play
        // before the motor pauses again.
        bool chipped = actor.IsFrozen && !dead && Time.time >= chipAnimUntil;
        if (stunned && !wasStunned)
        {
            motor.OnHit();
            if (handVerbs != null) handVerbs.Interrupt();
        }
        wasStunned = stunned;
        motor.SetStunned(stunned);
        if (anim != null)
        {
            if (animHasRetrieving) motor.SetRetrieving(anim.GetBool("IsRetrieving"));
            if (animHasHidden) motor.SetHidden(anim.GetBool("IsHiddenByPlants"));
        }
        motor.timeScale = actor.timeScaler;

        // While frozen (outside the short ChipOut window) the motor is paused,
        // so the creature holds its last pose.
        if (((Behaviour)motor).enabled == chipped) ((Behaviour)motor).enabled = !chipped;

        // A running emote is interrupted when frozen or when the player's emotes must stay silent.
        if (motor.EmoteEnCours)
            if (chipped || (player != null && SOLVEDEX.Recompenses.EmotesEnPartie.DoitSeTaire(player))) motor.InterrompreLEmote();

        // Falling starts the fall reaction; getting back to alive from a fall is a save.
        bool falling = actor.actorState == Actor.ActorState.Falling;
        // The fall reaction is edge-triggered. A fall only counts as saved when the actor returns
        // straight to Alive, not when it dies.
        if (falling && !wasFalling) motor.OnFallStart(0.55f);
        else if (!falling && wasFalling && actor.actorState == Actor.ActorState.Alive) motor.OnFallSaved();
        wasFalling = falling;
    }

    public override void TriggerAnim(string trigger)
    {
        PlayVerb(trigger);   // animation trigger names map 1:1 onto verbs
    }

    /// <summary>Verb vocabulary: "Appear","StopAppear","ThrowLeft/Right","AttackLeft/Right",
    /// "AttackDisarm","ChipOut","Teleport","Wave","Hero".</summary>
    public void PlayVerb(string trigger)
    {
        if (motor == null) return;
        switch (trigger)
        {
            case "Appear": motor.OnSpawn(); break;
            case "StopAppear": break;
            case "ThrowLeft": case "ThrowRight":
                if (handVerbs != null && handVerbs.CanReplayArms)
                    handVerbs.OnStrike(trigger == "ThrowLeft", AttackSpeedParam(), false);
                else
                    motor.OnThrowRelease(FacingDir(), AttackSpeedParam());
                break;
            case "AttackDisarm":
                if (handVerbs != null && handVerbs.CanReplayArms)
                    handVerbs.OnDisarm(AttackSpeedParam());
                else
                    motor.OnThrowRelease(FacingDir(), AttackSpeedParam());
                break;
            case "AttackRight": case "AttackLeft":
                if (handVerbs != null && handVerbs.CanReplayArms)
                    handVerbs.OnStrike(trigger == "AttackLeft", AttackSpeedParam(), withPreWindup: true);
                else
                    motor.OnThrowRelease(FacingDir(), AttackSpeedParam());
                break;
            // Short hit animation that stays visible even while frozen.
            case "ChipOut":
                chipAnimUntil = Time.time + 0.30f;
                ((Behaviour)motor).enabled = true;
                motor.OnHit();
                break;
            case "Teleport": motor.OnDash(FacingDir()); break;   // reposition lunge, same impulse language
            case "Wave":
                motor.OnCelebrate("wave");
                if (faceController != null) SetFacialExpression(victoryFace, 1f);
                break;
            case "Hero":
                motor.OnCelebrate("hero");
                if (faceController != null) SetFacialExpression(victoryFace, 2.28f);
                break;
        }
    }

    private float AttackSpeedParam()
    {
        if (anim == null || anim.runtimeAnimatorController == null) return 1f;
        float s = anim.GetFloat("AttackSpeed");
        // Values at or below 0.05, including 0 during death and a missing default, fall back to
        // normal speed 1.
        return s > 0.05f ? s : 1f;                 // ×0 (death) and default both read 1 here
    }

    private Vector2 FacingDir()
    {
        if (actor == null) return Vector2.up;
        return actor.transform.up;
    }

    public override void UpdateColors()
    {
        if (actor != null && Singleton<GameManager>.InstanceExists
                          && Singleton<GameManager>.Instance.characterColors.TryGetValue(actor.playerID, out var c)
                          && c != null && c.Length != 0)
        {
            colorDefault = c[0];
            // The colour array may hold one to three entries. Entries that are absent leave the
            // previous team colour untouched.
            if (c.Length > 1) colorTeamOne = c[1];
            if (c.Length > 2) colorTeamTwo = c[2];
        }
        if (avatar == null || avatar.bodyRenderer == null) return;
        // Team tint goes to _TeamTint; _Color carries the burnt / danger body tint.
        Color tint = Color;
        if (tintBlock == null) tintBlock = new MaterialPropertyBlock();
        avatar.bodyRenderer.GetPropertyBlock(tintBlock);
        // Alpha is forced to 1, so a translucent player colour never makes the body see-through.
        tintBlock.SetColor(TeamTintId, new Color(tint.r, tint.g, tint.b, 1f));
        Color burnt = _isBurnt ? BurntBodyColor : Color.white;
        if (_dangerEffect > 0.001f)
            burnt = Color.Lerp(burnt, new Color(1f, 0.14f, 0.12f), 0.8f * Mathf.Clamp01(_dangerEffect));
        tintBlock.SetColor(ColorTintId, burnt);
        avatar.bodyRenderer.SetPropertyBlock(tintBlock);
        UrpXRaySubjects.SetOccludedColor(gameObject, tint);   // silhouette behind scenery (XRay pass)
        UpdateDiscColors();
    }

    private void UpdateDiscColors()
    {
        if (!Singleton<ColorManager>.InstanceExists) return;
        var cm = Singleton<ColorManager>.Instance;
        Color discColor = Color;
        // Team 0, or a team outside the team colour table, keeps the player's own colour for the
        // discs.
        if (actor != null && actor.team > 0 && cm.teamColors != null && actor.team < cm.teamColors.Length)
            discColor = cm.teamColors[actor.team];
        if (_isBurnt) discColor = cm.burntDiscColor;   // scorched discs
        for (int i = 0; i < discRenderers.Length; i++)
        {
            if (discRenderers[i] == null) continue;
            if (i == ghostSlot && cm.discMaterialGhost != null && !_isBurnt)
                cm.SetDiscGhost(discRenderers[i]);
            else
            {
                // Only the right-hand slot can show gold. Burning overrides both the gold and the
                // ghost look.
                bool gold = (i == 0 && _hasGoldenDisc && !_isBurnt);
                cm.SetDiscColor(discRenderers[i], gold ? cm.goldenDiscColor : discColor,
                    isMiniDisc: false, isGoldenDisc: gold);
            }
        }
    }

    /// <summary>
    /// Disques fantomes : 1 ou 2 disques affiches, le dernier slot devient fantome ;
    /// toute autre valeur retire le slot fantome.
    /// </summary>
    public override void SetMiniDiscs(int numGhostDiscs)
    {
        if (numGhostDiscs > 0 && numGhostDiscs < 3)
        {
            SetMeleeDiscs(numGhostDiscs);
            if (actor != null && anim != null)
                anim.SetInteger("HasDiscs", numGhostDiscs);
        }
        // Worked example: one ghost disc makes slot 0 the ghost, and two make slot 1 the ghost.
        // Zero, negative numbers or 3 and above clear the ghost slot.
        ghostSlot = numGhostDiscs > 0 && numGhostDiscs < 3 ? numGhostDiscs - 1 : -1;
        UpdateDiscColors();
    }

    public override bool IsHoldingGoldenDisc
    {
        get { return base.IsHoldingGoldenDisc; }
        // Colours are refreshed only on a real change, which avoids redundant property-block
        // writes.
        set { if (base.IsHoldingGoldenDisc != value) { base.IsHoldingGoldenDisc = value; UpdateDiscColors(); } }
    }

    public override bool IsBurnt
    {
        get { return base.IsBurnt; }
        set { if (base.IsBurnt == value) return; base.IsBurnt = value; UpdateColors(); }
    }

    public override float DangerEffect
    {
        get { return base.DangerEffect; }
        set { if (value != base.DangerEffect) { base.DangerEffect = value; UpdateColors(); } }
    }

    public override void Slice(Vector3 sliceVector)
    {
        base.Slice(sliceVector);
        // Baked two-part slice when the creature has slice parts.
        bool twoPartSlice = sliceParts != null && sliceParts.SliceNow(sliceVector);
        if (motor != null)
        {
            // Two-part slices topple, otherwise spin; the side follows the cut direction.
            int side = 1;
            if (avatar != null && avatar.root != null)
                side = Vector3.Dot(sliceVector, avatar.root.right) >= 0f ? -1 : 1;
            motor.ForceDeathStyle(twoPartSlice ? "slicetopple" : "spin", side);
        }
        SetMeleeDiscs(0);
        // Cosmetics are cut along with the body.
        if (cosmetics != null) cosmetics.OnCreatureSliced(sliceVector);
        StartCoroutine(DelayFaceplant());
    }

    private System.Collections.IEnumerator DelayFaceplant()
    {
        // slicedFaceplantDelay comes from the donor, so the dust and the sound match the donor's
        // timing.
        yield return new WaitForSeconds(slicedFaceplantDelay);
        // There is no faceplant effect if the body was hidden or squished during the delay.
        if (IsVisible && !IsSquished && actor != null)
        {
            Singleton<ParticleManager>.Instance.PlayPFX(PFXType.CorpseDust, actor.shadow.transform.position, null);
            Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/faceplant", transform.position);
        }
    }

    public override void EvaporateSlice()
    {
        base.EvaporateSlice();
        if (sliceParts != null && sliceParts.Flying != null && sliceParts.Flying.gameObject.activeSelf)
        {
            Vector3 p = sliceParts.HideFlying();
            Singleton<ParticleManager>.Instance.PlayPFX(PFXType.CorpseDust, p, null);
        }
    }

    public override void Reset()
    {
        // These are set through the properties so their setters refresh colours and discs. Setting
        // the raw fields would leave stale tints.
        IsHoldingGoldenDisc = false;
        IsVisible = true;
        IsBurnt = false;
        IsSlimed = false;
        IsSquished = false;
        IsSliced = false;
        if (sliceParts != null) sliceParts.ResetParts();
        if (actor != null && anim != null)
        {
            // reset slice / fall state for the next round
            anim.SetBool("IsSliced", false);
            anim.SetBool("IsFalling", false);
        }
        SetHat();
    }

    public override bool IsSquished
    {
        get { return base.IsSquished; }
        set
        {
            // The setter returns early for a repeated value, so the squish sound and the flat
            // death are played once per squish.
            if (_isSquished == value) return;
            if (value)
            {
                if (actor != null) actor.shadow.SetActive(false);
                SetMeleeDiscs(0);
                if (motor != null) motor.ForceDeathStyle("flat", 0);
                Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/squished", transform.position);
            }
            else if (actor != null)
            {
                actor.shadow.SetActive(true);
            }
            // The field is assigned last. During the block above, IsSquished still reads the old
            // value, so SetMeleeDiscs(0) hides the discs explicitly.
            _isSquished = value;
        }
    }

    public override void SetFaceSheetOffset(FacialExpression expression)
    {
        if (motor != null) motor.SetFaceMood(expression.ToString());  // face material mood tint
        if (faceController != null) faceController.SetExpression(expression);
    }

    // Squished creatures show no discs.
    public override void SetMeleeDiscs(int numDiscs)
    {
        // Squished overrides any requested disc count.
        if (IsSquished) numDiscs = 0;
        if (rightDisc != null) rightDisc.SetActive(numDiscs >= 1);
        // One disc shows the right stub only, and two or more show both.
        if (leftDisc != null) leftDisc.SetActive(numDiscs >= 2);
    }
}
