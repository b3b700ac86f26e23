/*
 * Drives a character prefab's visuals. It picks animator controllers and render layers per mode,
 * chooses a facial expression from the actor's state each frame, and toggles renderers for
 * visibility, burn, slime, slice and squish states. It also spawns, seats and hides the main hat
 * and extra cosmetic pieces on the hat and face joints. Cosmetic pieces are kept in two parallel
 * lists and stripped from the visibleBits snapshot, so IsVisible and plant hiding drive them apart
 * from the body. A legacy layer keeps up to two wanted placements by HatType, applies them through
 * CosmeticAttach after each spawn, replays cached poses by an identity string and re-applies them
 * when the face's eye offsets move. InitCharacter must run first, because it caches the Animator,
 * shader id and renderer snapshot that the setters and Update read.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using DG.Tweening;
using SOLVEDEX.Net.Skeleton;

/// <summary>
///     Script for character prefabs. Characters are the final form used by the player during a match.
/// </summary>
public class Character : MonoBehaviour {
    //Déclaration de sa signature de porteur côté client : une coiffe placée
    //avant que le calcul ne traite déjà l'identique n'est pas recalculée.
    private CosmeticAttach.SignatureDePorteur signatureLegacy;
    /// <summary>
    /// ReposerLaPieceLegacyProvisoire invokes this with the instance and its Hat after a
    /// provisional head piece is re-seated from its stored departure and before its wanted
    /// placement is re-applied; null is allowed because the call uses ?.Invoke.
    /// </summary>
    internal System.Action<GameObject, Hat> PresentationDesPiecesLegacy;

    /// <summary>
    /// Selects the animator controller, update mode and render layer in InitCharacter, the time
    /// source in Update, and which facial expression branch runs; None matches no case in
    /// InitCharacter, so the controller and layers are left as they were.
    /// </summary>
    public enum CharacterMode {
        None,
        Gameplay,
        UI
    }

    /// <summary>
    /// Set by InitCharacter; Update reads it every frame to count the face timer down with unscaled
    /// time in UI mode and scaled time otherwise.
    /// </summary>
    public CharacterMode characterMode;
    [Header("Details")]
    // For UI / Player Select screen, which character is represented
    public CharacterType characterType;
    public Vector3 characterOffset = new Vector3(0.4f, 0f, 0f);
    // For gameplay action
    public Vector3 shadowOffset = new Vector3(0f, 0f, 0f);
    /// <summary>
    /// InitCharacter passes this to SetFacialExpression, and SetFacialExpression draws it whenever
    /// FacialExpression.idle is requested outside the blink path.
    /// </summary>
    public FacialExpression idleFace;
    /// <summary>
    /// Last expression recorded by SetFacialExpression; it holds blink during a blink, so the next
    /// idle request leaves the blink path and restores idleFace.
    /// </summary>
    private FacialExpression currentFacialExpression;
    /// <summary>
    /// Sheet cell drawn while a blink is in progress.
    /// </summary>
    public FacialExpression blinkFace = FacialExpression.blinkcontent;
    /// <summary>
    /// Shown by Update at the end of a round outside HideAndSeek, when the actor is showing off
    /// either locally or through the online presentation flag.
    /// </summary>
    public FacialExpression victoryFace = FacialExpression.happy;
    public FacialExpression spawnFace = FacialExpression.aggressive;
    /// <summary>
    /// Seconds left before Update chooses a new face; SetFacialExpression refills it, and a
    /// negative value makes the next Update choose again at once.
    /// </summary>
    public float facialExpressionTimer;
    [HideInInspector]
    public Actor actor;
    [HideInInspector]
    public Animator anim;
    /// <summary>
    /// Assigned to the Animator by InitCharacter, this one in Gameplay mode and the next one in UI
    /// mode.
    /// </summary>
    public AnimatorOverrideController animControllerGameplay;
    public AnimatorOverrideController animControllerUI;

    [Header("Materials")]
    [SerializeField]
    public Color colorDefault;
    [SerializeField]
    public Color colorTeamOne;
    [SerializeField]
    public Color colorTeamTwo;
    /// <summary>
    /// Body renderers whose material IsBurnt swaps and whose property block IsSlimed writes;
    /// GetBodyHeight measures the bounds of entry 0, so that method needs at least one entry.
    /// </summary>
    public Renderer[] colorableBits;
    public Sprite lobbySpriteIdle;
    public Sprite lobbySpriteHappy;
    public Sprite scoresSpriteIdle;
    /// <summary>
    /// Exposed through the overridable BodyMatNormal, which IsBurnt restores when the burn is
    /// cleared.
    /// </summary>
    public Material _bodyMatNormal;
    public Material bodyMatBurnt;

    /// <summary>
    /// Snapshot of child renderers that IsVisible toggles; InitCharacter rebuilds it from every
    /// child, inactive ones included, and RetirerDeLInstantane strips cosmetic piece renderers and
    /// nulls out of it so the pieces follow their own visibility rules.
    /// </summary>
    [SerializeField]
    protected Renderer[] visibleBits;

    [Header("Components")]
    public Renderer faceplate;
    public Transform leftHandJoint;
    public Transform rightHandJoint;
    public Transform neckJoint;
    public Transform hipJoint;
    public Transform hatJoint;
    public Transform faceJoint;
    /// <summary>
    /// Main hat asset; currentHatInstance, currentHatCosmeticScale and currentHatDebrisInstance
    /// belong to it, and RemoveCurrentHat clears the asset and the scale together.
    /// </summary>
    protected Hat _currentHat;
    /// <summary>
    /// Scale chosen by SpawnCosmeticPiece for the main hat; BounceCurrentHat, SquashTallHat and the
    /// debris scale multiply by it, and it returns to 1 when the hat is removed.
    /// </summary>
    private float currentHatCosmeticScale = 1f;
    private GameObject currentHatInstance;
    /// <summary>
    /// Spawned on the first LoseCurrentHat that has an actor and a debris prefab, then reused by
    /// moving and resetting it; RemoveCurrentHat resets, recycles and clears it.
    /// </summary>
    private Debris3D currentHatDebrisInstance;
    /// <summary>
    /// When not None, SetHat adds this type instead of deciding on the leader crown.
    /// </summary>
    public HatType equippedHat;
    /// <summary>
    /// Created lazily by SetFaceSheetOffset and reused for every later face change.
    /// </summary>
    private MaterialPropertyBlock faceplatePropertyBlock;
    public GameObject leftDisc;
    public GameObject rightDisc;
    /// <summary>
    /// Filled by InitCharacter only when both discs are set, index 0 being the right disc and 1 the
    /// left; IsVisible toggles these, and Reset forces visibility only once this and visibleBits
    /// exist.
    /// </summary>
    protected Renderer[] meleeDiscRenderers;

    [Header("State")]
    [SerializeField]
    protected bool _isVisible;
    [SerializeField]
    protected bool _isSliced;
    [SerializeField]
    protected float _dangerEffect;
    [SerializeField]
    protected bool _isBurnt;
    [SerializeField]
    protected bool _isSlimed;
    /// <summary>
    /// Cached by InitCharacter from the _SnowThr shader property; IsSlimed writes through this id,
    /// so it depends on InitCharacter having run.
    /// </summary>
    protected int snowShaderPropertyID = -1;
    /// <summary>
    /// Shared by both branches of IsSlimed; created on first use and cleared before each reuse.
    /// </summary>
    private MaterialPropertyBlock snowPropertyBlock;
    [SerializeField]
    protected bool _hasGoldenDisc;
    [SerializeField]
    protected bool _isSquished;

    [Header("Death")]
    public GameObject[] squishableBits;
    public GameObject bodySquished;

    // Cosmetic hats/crown held in uMod inventory slots beyond equipped Player.hat.crown.
    // Slot 0 uses the hat joint; slot 1 uses the faceplate joint.
    private readonly Hat[] extraCosmeticPieces = new Hat[2];
    /// <summary>
    /// Instance spawned for the piece in the same slot of extraCosmeticPieces; AddCosmetic and
    /// RemoveExtraCosmeticAt write the piece, instance and scale of a slot together.
    /// </summary>
    private readonly GameObject[] extraCosmeticInstances = new GameObject[2];
    /// <summary>
    /// Per-slot scale produced by SpawnCosmeticPiece, reset to 1 when the slot is cleared and read
    /// back through ExtraCosmeticScale.
    /// </summary>
    private readonly float[] extraCosmeticScales = new float[] { 1f, 1f };

    // Ancre utilisateur par emplacement, rejouée à chaque reconstruction de la
    // même coiffe.
    private readonly CosmeticAttach.CosmeticPlacementPiece[] piecesReglablesLegacy = {
        new CosmeticAttach.CosmeticPlacementPiece(),
        new CosmeticAttach.CosmeticPlacementPiece()
    };
    /// <summary>
    /// Up to two wanted legacy placements keyed by HatType, where typesVoulusLegacy[i] pairs with
    /// placementsVoulusLegacy[i] and HatType.None marks a free rank. These wishes outlive respawns
    /// and are replayed by ApresLaPoseDUnePieceLegacy, whereas piecesReglablesLegacy is indexed by
    /// attachment, 0 for the head and 1 for the faceplate, and is checked against one instance
    /// through Vaut.
    /// </summary>
    private readonly HatType[] typesVoulusLegacy = new HatType[2];
    private readonly CosmeticPlacement[] placementsVoulusLegacy = new CosmeticPlacement[2];

    //Départ figé d'une coiffe légacy volante : c'est ce repère qui sert de
    //départ au retour sur le joueur, jamais la position courante du volant.
    private struct DepartLegacy {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 echelle;
    }

    /// <summary>
    /// Pre-seat transform of each head piece whose seat came out provisional, keyed by instance;
    /// AssoirLaPieceLegacy fills it and ReposerLaPieceLegacyProvisoire consumes and removes the
    /// entry.
    /// </summary>
    private readonly Dictionary<GameObject, DepartLegacy> departsLegacyProvisoires =
        new Dictionary<GameObject, DepartLegacy>();

    /// <summary>
    /// Frees both wanted ranks so RangDuVouloir can hand them out again; records already applied to
    /// live instances are left in place.
    /// </summary>
    public void OublierLesPlacementsLegacy() {
        for (int i = 0; i < typesVoulusLegacy.Length; i++) {
            typesVoulusLegacy[i] = HatType.None;
            placementsVoulusLegacy[i] = CosmeticPlacement.Defaut;
        }
    }

    /// <summary>
    /// Copies only the wanted types and placements, not the per-instance records, and applies
    /// nothing here; later spawns and eye-follow calls read the copied wishes. Null and self
    /// sources are ignored.
    /// </summary>
    public void CopierLesPlacementsLegacyDe(Character source) {
        if (source == null || source == this) {
            return;
        }
        for (int i = 0; i < typesVoulusLegacy.Length; i++) {
            typesVoulusLegacy[i] = source.typesVoulusLegacy[i];
            placementsVoulusLegacy[i] = source.placementsVoulusLegacy[i];
        }
    }

    public void DefinirLesPlacementsLegacy(
        HatType principale,
        CosmeticPlacement placementPrincipale,
        HatType secondaire,
        CosmeticPlacement placementSecondaire) {
        // Clearing first means a type missing from the new pair loses its wish. If both arguments
        // name the same type, the second call finds the rank the first one took and overwrites it
        // with placementSecondaire. The boolean results of both calls are dropped.
        OublierLesPlacementsLegacy();
        DefinirLePlacementLegacy(principale, placementPrincipale);
        DefinirLePlacementLegacy(secondaire, placementSecondaire);
    }

    /// Mémorise puis applique l'ancre d'une pièce legacy déjà portée ou déjà
    /// reçue.
    public bool DefinirLePlacementLegacy(HatType piece, CosmeticPlacement placement) {
        // None cannot be stored because None is the marker of a free rank in typesVoulusLegacy.
        if (piece == HatType.None) {
            return false;
        }
        // Reuses the rank already holding this type, else takes the first free one; when both
        // ranks hold other types the result is -1 and nothing is stored. A wish for a type that is
        // not worn is still stored, and the apply step then returns false.
        int rang = RangDuVouloir(piece);
        if (rang < 0) {
            return false;
        }
        typesVoulusLegacy[rang] = piece;
        placementsVoulusLegacy[rang] = placement;
        return AppliquerLePlacementLegacy(piece, placement);
    }

    /// La pièce est-elle réellement posée sur l'hôte courant ?
    public bool PorteLaPieceLegacy(HatType piece) {
        // True only when the main hat or an extra slot currently holds a live instance of this
        // type.
        GameObject inst;
        bool faceplate;
        return InstanceLegacy(piece, out inst, out faceplate);
    }

    /// Part d'échelle que le chapeau posé emporte avec l'avatar.
    public float FacteurDeCoiffeLegacy(HatType piece) {
        // Faceplate pieces and types that are not worn report a neutral factor of 1.
        GameObject inst;
        bool faceplate;
        if (!InstanceLegacy(piece, out inst, out faceplate) || faceplate) {
            return 1f;
        }
        var enregistrement = EnregistrementLegacy(piece);
        // When the slot record is not accepted for the live instance, the factor is computed from
        // the instance itself, with a base scale taken from the record's x when a record exists
        // and from the instance's local x scale otherwise; an accepted record drives the
        // calculation directly.
        if (enregistrement == null || enregistrement.instance != inst) {
            return CosmeticHatCrown.FacteurDuChapeauPose(
                inst, enregistrement != null ? enregistrement.echelleDeBase.x : inst.transform.localScale.x,
                GetComponent<CosmeticAnchors>());
        }
        return CosmeticHatCrown.FacteurDuChapeauPose(enregistrement, GetComponent<CosmeticAnchors>());
    }

    /// Les renderers de la pièce.
    public bool CollecterLesRenderersLegacy(HatType piece, List<Renderer> sortie) {
        // Short-circuits, so nothing is added to sortie when the type is not worn.
        GameObject inst;
        bool faceplate;
        return InstanceLegacy(piece, out inst, out faceplate) &&
               CosmeticAttach.CollecterLesRenderers(inst, sortie);
    }

    /// Dernier placement appliqué à l'enregistrement de cette cosmétique.
    public CosmeticPlacement PlacementLegacyApplique(HatType piece) {
        // Applied is what CosmeticAttach last produced for the record, which can differ from the
        // requested placement returned by PlacementLegacyDemande; both fall back to
        // CosmeticPlacement.Defaut when no record is accepted for the worn instance.
        var enregistrement = EnregistrementLegacy(piece);
        return enregistrement == null
            ? CosmeticPlacement.Defaut
            : enregistrement.applique;
    }

    public CosmeticPlacement PlacementLegacyDemande(HatType piece) {
        var enregistrement = EnregistrementLegacy(piece);
        return enregistrement == null
            ? CosmeticPlacement.Defaut
            : enregistrement.demande;
    }

    /// Enregistrement côté client de la pièce, s'il vaut pour l'instance
    /// portée sur l'hôte courant.
    private CosmeticAttach.CosmeticPlacementPiece EnregistrementLegacy(HatType piece) {
        // Picks record 1 for a faceplate piece and record 0 otherwise, and returns null when Vaut
        // does not accept the worn instance, so data tied to another instance is not handed out.
        GameObject inst;
        bool faceplate;
        if (!InstanceLegacy(piece, out inst, out faceplate)) {
            return null;
        }
        int index = faceplate ? 1 : 0;
        var enregistrement = piecesReglablesLegacy[index];
        return enregistrement.Vaut(inst) ? enregistrement : null;
    }

    /// <summary>
    /// Scale multiplier of the main hat's applied placement, used by SquashTallHat. It is 1 without
    /// a hat, when the record is not accepted for the instance, or when the applied placement is
    /// default. Crown headwear folds in the seated hat factor before the CosmeticPlacementEnvelope
    /// for the record's kind turns the placement into a scale.
    /// </summary>
    private float FacteurDEchelleDuPlacementPrincipal() {
        if (_currentHat == null || currentHatInstance == null) {
            return 1f;
        }
        var enregistrement = piecesReglablesLegacy[
            _currentHat.hatAttachment == Hat.HatAttachment.Faceplate ? 1 : 0];
        if (!enregistrement.Vaut(currentHatInstance) || enregistrement.applique.EstDefaut) {
            return 1f;
        }
        float chapeau = enregistrement.kind == CosmeticPlacementKind.CrownHeadwear
            ? CosmeticHatCrown.FacteurDuChapeauPose(enregistrement, GetComponent<CosmeticAnchors>())
            : 1f;
        return CosmeticPlacementEnvelope.Pour(enregistrement.kind)
            .Echelle(enregistrement.applique, chapeau);
    }

    /// <summary>
    /// Runs after every spawn in SpawnCosmeticPiece and after a provisional head piece is re-seated
    /// from its departure.
    /// </summary>
    private void ApresLaPoseDUnePieceLegacy(GameObject instance, Hat piece, HatType type) {
        if (instance == null || piece == null) {
            return;
        }
        bool faceplate = piece.hatAttachment == Hat.HatAttachment.Faceplate;
        // Clears the slot record's instance reference before the new piece's placement is decided,
        // so state tied to an earlier instance in this slot is not carried over.
        piecesReglablesLegacy[faceplate ? 1 : 0].instance = null;
        // With no stored wish the default placement is used, and then nothing is applied unless
        // the piece is a faceplate on a face whose eyes have already moved.
        int rang = RangDuVouloirExistant(type);
        var voulu = rang >= 0
            ? placementsVoulusLegacy[rang]
            : CosmeticPlacement.Defaut;
        //Une pièce de visage suit aussi les yeux déplacés, même sans placement voulu.
        if (!voulu.EstDefaut || (faceplate && YeuxDeplaces())) {
            AppliquerAUneInstanceLegacy(instance, piece, faceplate, voulu);
        }
    }

    /// Le visage du porteur a-t-il déjà été déplacé par l'emplacement « yeux » ?
    private bool YeuxDeplaces() {
        // Searches inactive children too, so a face that is currently hidden still counts.
        return CosmeticAttach.YeuxDeplaces(GetComponentInChildren<CreatureFaceController>(true));
    }

    /// Le visage vient de changer de forme, de position ou d'échelle : les
    /// coiffes posées dessus doivent épouser ce nouveau placement.
    public void SuivreLesYeuxLegacy(CreatureFaceController visage) {
        // Finds the faceplate piece: the main hat when it is a faceplate, else the first extra
        // slot holding a live faceplate instance.
        Hat enregistreePrincipale = null;
        GameObject instancePrincipale = null;
        if (_currentHat != null && _currentHat.hatAttachment == Hat.HatAttachment.Faceplate &&
            currentHatInstance != null) {
            enregistreePrincipale = _currentHat;
            instancePrincipale = currentHatInstance;
        }
        for (int i = 0; instancePrincipale == null && i < extraCosmeticPieces.Length; i++) {
            if (extraCosmeticPieces[i] != null &&
                extraCosmeticPieces[i].hatAttachment == Hat.HatAttachment.Faceplate &&
                extraCosmeticInstances[i] != null) {
                enregistreePrincipale = extraCosmeticPieces[i];
                instancePrincipale = extraCosmeticInstances[i];
            }
        }
        // The head piece is followed first and on its own, so it is refreshed even when no
        // faceplate is worn.
        SuivreLesYeuxDuChapeauLegacy(visage);
        if (instancePrincipale == null) {
            return;
        }
        CosmeticAttach.DecalagesDesYeux(visage, out Vector4 decalages);
        var enregistrement = piecesReglablesLegacy[1];
        // Skips the work when an accepted record already holds these eye offsets, or, for a piece
        // with no accepted record, when the offsets are zero and the face is at rest. Example: an
        // accepted record with yeuxAppliques (0, 0, 0, 0) and new offsets (0, 0.1, 0, 0) goes on
        // to re-apply.
        if (enregistrement.Vaut(instancePrincipale) ? enregistrement.yeuxAppliques == decalages
                                                    : decalages == Vector4.zero) {
            return;
        }
        // A result of -1 from RangDuVouloirExistant means there is no wish, so the default
        // placement is applied and the faceplate still follows the moved eyes.
        var type = RangDuVouloirExistant(enregistreePrincipale.hatType);
        AppliquerAUneInstanceLegacy(instancePrincipale, enregistreePrincipale, true,
            type >= 0 ? placementsVoulusLegacy[type] : CosmeticPlacement.Defaut);
        // Offsets are stored only when the record accepts the instance after applying; otherwise
        // they stay unset, and the next call tries again as long as the offsets are nonzero.
        if (enregistrement.Vaut(instancePrincipale)) {
            enregistrement.yeuxAppliques = decalages;
        }
    }

    /// Le visage du porteur vient de changer de placement : la coiffe de tête
    /// portée avec un placement voulu est réappliquée.
    private void SuivreLesYeuxDuChapeauLegacy(CreatureFaceController visage) {
        // Same search as for the faceplate, but for the head piece: the main hat first, then the
        // first extra slot holding a live non-faceplate instance.
        Hat enregistreeSecondaire = null;
        GameObject instanceSecondaire = null;
        if (_currentHat != null && _currentHat.hatAttachment != Hat.HatAttachment.Faceplate &&
            currentHatInstance != null) {
            enregistreeSecondaire = _currentHat;
            instanceSecondaire = currentHatInstance;
        }
        for (int i = 0; instanceSecondaire == null && i < extraCosmeticPieces.Length; i++) {
            if (extraCosmeticPieces[i] != null &&
                extraCosmeticPieces[i].hatAttachment != Hat.HatAttachment.Faceplate &&
                extraCosmeticInstances[i] != null) {
                enregistreeSecondaire = extraCosmeticPieces[i];
                instanceSecondaire = extraCosmeticInstances[i];
            }
        }
        if (instanceSecondaire == null) {
            return;
        }
        int type = RangDuVouloirExistant(enregistreeSecondaire.hatType);
        var voulu = type >= 0
            ? placementsVoulusLegacy[type]
            : CosmeticPlacement.Defaut;
        var enregistrement = piecesReglablesLegacy[0];
        CosmeticAttach.DecalagesDesYeux(visage, out Vector4 decalages);
        // A head piece moves with the face only when it carries a non-default wish, its record is
        // accepted, and the offsets differ from those stored when it was last applied.
        if (voulu.EstDefaut || !enregistrement.Vaut(instanceSecondaire) || enregistrement.yeuxAppliques == decalages) {
            return;
        }
        AppliquerAUneInstanceLegacy(instanceSecondaire, enregistreeSecondaire, false, voulu);
        if (enregistrement.Vaut(instanceSecondaire)) {
            enregistrement.yeuxAppliques = decalages;
        }
    }

    /// <summary>
    /// Resolves the worn instance and its asset for the type; returns false when the type is not
    /// worn.
    /// </summary>
    private bool AppliquerLePlacementLegacy(HatType piece, CosmeticPlacement placement) {
        GameObject inst;
        bool faceplate;
        Hat asset;
        if (!InstanceLegacy(piece, out inst, out faceplate, out asset)) {
            return false;
        }
        return AppliquerAUneInstanceLegacy(inst, asset, faceplate, placement);
    }

    private bool AppliquerAUneInstanceLegacy(
        GameObject inst, Hat asset, bool faceplate, CosmeticPlacement placement) {
        // Head pieces record the current eye offsets after applying, even when the apply returned
        // false, as long as the record accepts the instance; SuivreLesYeuxDuChapeauLegacy compares
        // later offsets against these.
        bool applique = AppliquerAUneInstanceLegacyInterne(inst, asset, faceplate, placement);
        //Une coiffe de tête retient les décalages des yeux pour lesquels elle a été posée.
        if (!faceplate && inst != null && piecesReglablesLegacy[0].Vaut(inst)) {
            CosmeticAttach.DecalagesDesYeux(GetComponentInChildren<CreatureFaceController>(true), out Vector4 decalages);
            piecesReglablesLegacy[0].yeuxAppliques = decalages;
        }
        return applique;
    }

    private bool AppliquerAUneInstanceLegacyInterne(
        GameObject inst, Hat asset, bool faceplate, CosmeticPlacement placement) {
        // CalculDePosePermis gates every pose change in the legacy layer; when it is false nothing
        // moves and false is returned.
        if (!CosmeticAttach.CalculDePosePermis || inst == null) {
            return false;
        }
        int index = faceplate ? 1 : 0;
        var enregistrement = piecesReglablesLegacy[index];
        // Un placement par défaut appliqué tant que le visage de l'avatar
        // n'a pas bougé n'a rien à déplacer.
        if (!enregistrement.Vaut(inst) && placement.EstDefaut &&
            (!faceplate || !YeuxDeplaces())) {
            return true;
        }
        // Cache keys combine the identity string with slot 10 for head pieces or 11 for
        // faceplates; a null identity, meaning no asset or prefab, turns off both the cache lookup
        // and the storing step below.
        string identite = IdentiteLegacy(asset);
        int emplacement = faceplate ? 11 : 10;
        CosmeticAttach.ClePose cle = default;
        bool rejouee = identite != null && CosmeticAttach.TrouverLaCle(
            gameObject, CosmeticAttach.ReferenceDePose.PoseSauvee, ref signatureLegacy,
            identite, emplacement, placement, out cle);
        CosmeticAttach.PoseEnCache entree;
        // On a cache hit, a piece without an accepted record is replayed through CosmeticAttach so
        // that its record gets built; an accepted record instead receives the cached transform and
        // the applied and requested placements, and the replay counter is incremented. Either way
        // the cached pose flag is returned.
        if (CosmeticAttach.TrouverLaPose(rejouee, cle, out entree)) {
            if (!enregistrement.Vaut(inst)) {
                CosmeticAttach.RejouerSurLaPiece(
                    enregistrement, inst,
                    faceplate
                        ? CosmeticPlacementKind.FrontBordDecor
                        : CosmeticPlacementKind.CrownHeadwear,
                    entree, placement, identite, emplacement);
            } else {
                var transform = inst.transform;
                transform.localPosition = entree.position;
                transform.localRotation = entree.rotation;
                transform.localScale = entree.echelle;
                enregistrement.applique = entree.applique;
                enregistrement.demande = placement;
                CosmeticAttach.PosesRejouees++;
            }
            return entree.pose;
        }
        // gardeOuvert is handed back to FermerLeCalcul, calculOuvert decides whether the result
        // may be stored, and detache notes that a fresh capture was made.
        bool gardeOuvert = false;
        bool calculOuvert = false;
        bool applique;
        bool detache = false;
        try {
            // The finally block closes the calculation even on the early false return after a
            // failed capture.
            calculOuvert = CosmeticAttach.OuvrirLeCalcul(gameObject, CosmeticAttach.ReferenceDePose.PoseSauvee, out gardeOuvert);
            var contexte = CosmeticAttach.CosmeticPlacementContexte.De(
                gameObject, GetComponentInChildren<CreatureAvatar>(true));
            if (!enregistrement.Vaut(inst)) {
                // Capture du corps avant pose ; un échec laisse la pièce sans pose.
                if (!CosmeticAttach.CapturerUnePieceLegacy(enregistrement, inst, faceplate, contexte, gameObject)) {
                    return false;
                }
                detache = true;
            }
            applique = CosmeticAttach.AppliquerLePlacement(enregistrement, contexte, placement);
        } finally {
            CosmeticAttach.FermerLeCalcul(gardeOuvert);
        }
        // Identity and slot are written on a fresh capture or when the record has none yet, so a
        // record that is only re-applied keeps the identity it was captured with.
        if (detache || enregistrement.identite == null) {
            enregistrement.identite = identite;
            enregistrement.emplacement = emplacement;
        }
        // Only a result computed with a found key and an opened calculation goes into the cache.
        if (rejouee && calculOuvert) {
            CosmeticAttach.RangerLaPoseCalculee(cle, enregistrement, applique, false, 0f, 0f);
        }
        return applique;
    }

    /// <summary>
    /// Assoit une coiffe légacy de tête sur le porteur : rejoue la pose en cache
    /// si elle existe, sinon la calcule et retient le départ d'une pose provisoire.
    /// </summary>
    private void AssoirLaPieceLegacy(
        GameObject instance, Hat piece, HatType targetHatType,
        CosmeticAnchors hatAnchors, bool isFaceplate) {
        // Only head pieces are seated here; faceplates return at once, as does every piece when
        // pose calculation is not allowed.
        if (isFaceplate || instance == null || !CosmeticAttach.CalculDePosePermis) {
            return;
        }
        // Any earlier provisional mark and departure for this instance are dropped first, so
        // entries from an earlier seat of the same instance cannot outlive this one.
        CosmeticAttach.OublierLaPoseProvisoire(instance);
        departsLegacyProvisoires.Remove(instance);
        var transform = instance.transform;
        // The pre-seat transform is read before any pose is written; it becomes the departure if
        // the seat turns out provisional.
        var positionAvant = transform.localPosition;
        var rotationAvant = transform.localRotation;
        var echelleAvant = transform.localScale;
        // Without CosmeticAnchors there is no identity, so the cache is neither read nor written
        // and no calculation is opened.
        string identite = hatAnchors != null ? IdentiteLegacy(piece) : null;
        CosmeticAttach.ClePose cle = default;
        bool rejouee = identite != null && CosmeticAttach.TrouverLaCle(
            gameObject, CosmeticAttach.ReferenceDePose.PoseSauvee, ref signatureLegacy,
            identite, 10,
            CosmeticPlacement.Defaut, out cle);
        CosmeticAttach.PoseEnCache entree;
        // A cached seat is written straight onto the transform, and no departure is stored for it.
        if (CosmeticAttach.TrouverLaPose(rejouee, cle, out entree)) {
            var t = instance.transform;
            t.localPosition = entree.position;
            t.localRotation = entree.rotation;
            t.localScale = entree.echelle;
            CosmeticAttach.PosesRejouees++;
            return;
        }
        bool gardeOuvert = false;
        bool calculOuvert = false;
        try {
            calculOuvert = hatAnchors != null && CosmeticAttach.OuvrirLeCalcul(gameObject, CosmeticAttach.ReferenceDePose.PoseSauvee, out gardeOuvert);
            var rendu = CosmeticAttach.ResolveBodyRenderer(
                gameObject, GetComponentInChildren<CreatureAvatar>(true));
            // SeatHatPiece receives the anchors, the instance and the resolved body renderer; its
            // out results are discarded.
            CosmeticAttach.SeatHatPiece(
                hatAnchors, instance, rendu, null, false,
                out _, out _, out _, true);
        } finally {
            if (hatAnchors != null) {
                CosmeticAttach.FermerLeCalcul(gardeOuvert);
            }
        }
        // Stored only for provisional seats; a definitive seat leaves no departure behind.
        if (CosmeticAttach.EstProvisoire(instance)) {
            departsLegacyProvisoires[instance] = new DepartLegacy {
                position = positionAvant,
                rotation = rotationAvant,
                echelle = echelleAvant
            };
        }
        // Same storing rule as in AppliquerAUneInstanceLegacyInterne: a found key and an opened
        // calculation.
        if (rejouee && calculOuvert) {
            CosmeticAttach.RangerLAssiseLegacy(cle, instance);
        }
    }

    /// <summary>
    /// Repose une coiffe légacy dont la pose était provisoire, à partir de son
    /// départ retenu, ou réapplique son placement voulu.
    /// </summary>
    internal bool ReposerLaPieceLegacyProvisoire(GameObject inst) {
        // The provisional mark is cleared before the null and permission checks, so it is dropped
        // even when nothing is re-posed.
        CosmeticAttach.OublierLaPoseProvisoire(inst);
        if (inst == null || !CosmeticAttach.CalculDePosePermis) {
            return false;
        }
        // Works out which worn asset owns the instance: the main hat first, then the extra slots.
        Hat piece = null;
        if (_currentHat != null && currentHatInstance == inst) {
            piece = _currentHat;
        }
        for (int i = 0; piece == null && i < extraCosmeticPieces.Length; i++) {
            if (extraCosmeticPieces[i] != null && extraCosmeticInstances[i] == inst) {
                piece = extraCosmeticPieces[i];
            }
        }
        // Instances that match no worn piece, and faceplates, lose any departure and report false.
        if (piece == null || piece.hatAttachment == Hat.HatAttachment.Faceplate) {
            departsLegacyProvisoires.Remove(inst);
            return false;
        }
        // With a departure, the pre-seat transform is restored, the piece is seated again, the
        // presentation callback runs and the wanted placement is re-applied, in that order, so the
        // placement starts from a fresh seat.
        if (departsLegacyProvisoires.TryGetValue(inst, out DepartLegacy depart)) {
            departsLegacyProvisoires.Remove(inst);
            var t = inst.transform;
            t.localPosition = depart.position;
            t.localRotation = depart.rotation;
            t.localScale = depart.echelle;
            AssoirLaPieceLegacy(inst, piece, piece.hatType, GetComponent<CosmeticAnchors>(), false);
            PresentationDesPiecesLegacy?.Invoke(inst, piece);
            ApresLaPoseDUnePieceLegacy(inst, piece, piece.hatType);
            return true;
        }
        // Without a departure, an accepted head record is re-applied with its wish or the default
        // placement; otherwise false.
        if (piecesReglablesLegacy[0].Vaut(inst)) {
            var type = RangDuVouloirExistant(piece.hatType);
            AppliquerAUneInstanceLegacy(inst, piece, false,
                type >= 0 ? placementsVoulusLegacy[type] : CosmeticPlacement.Defaut);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reconstruit la coiffe de tête principale sur une pose fraîche, en gardant
    /// son état actif.
    /// </summary>
    internal bool ReposerLeChapeauPourLaGarde() {
        // Only a live head-joint main hat can be rebuilt; a faceplate main hat or a missing
        // instance returns false.
        if (_currentHat == null || currentHatInstance == null ||
            _currentHat.hatAttachment == Hat.HatAttachment.Faceplate) {
            return false;
        }
        var type = _currentHat.hatType;
        bool actif = currentHatInstance.activeSelf;
        //Pose fraîche : la signature retenue n'est pas rejouée.
        signatureLegacy = null;
        // RemoveCurrentHat nulls _currentHat, so AddHat runs a full SpawnCosmeticPiece with
        // seating, registration and placement replay instead of just re-activating the old
        // instance.
        RemoveCurrentHat();
        AddHat(type);
        // False when the respawn produced no instance.
        if (currentHatInstance == null) {
            return false;
        }
        //AddHat active la pièce : une pièce repliée le reste.
        currentHatInstance.SetActive(actif);
        return true;
    }

    /// <summary>
    /// Empreinte stable d'une pièce legacy (type + identité du prefab) :
    /// volontairement sans identité d'instance.
    /// </summary>
    private static string IdentiteLegacy(Hat piece) {
        // Example: a type named Crown whose prefab has instance id 42 and name Hat gives
        // legacy:Crown#42/Hat, so two prefabs that share a name still get different keys through
        // their instance ids.
        if (piece == null || piece.hatPrefab == null) {
            return null;
        }
        return "legacy:" + piece.hatType + "#" + piece.hatPrefab.GetInstanceID() + "/" + piece.hatPrefab.name;
    }

    /// La coiffe de tête posée sur le porteur, s'il en a une.
    internal GameObject ChapeauLegacyPose() {
        // The main hat counts only while it is active in the hierarchy, so a hidden main hat falls
        // through to the extra slots, which are checked only for a live instance.
        if (_currentHat != null && currentHatInstance != null && currentHatInstance.activeInHierarchy &&
            _currentHat.hatAttachment != Hat.HatAttachment.Faceplate) {
            return currentHatInstance;
        }
        for (int i = 0; i < extraCosmeticPieces.Length; i++) {
            if (extraCosmeticPieces[i] != null &&
                extraCosmeticInstances[i] != null &&
                extraCosmeticPieces[i].hatAttachment != Hat.HatAttachment.Faceplate) {
                return extraCosmeticInstances[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Overload for callers that do not need the asset.
    /// </summary>
    private bool InstanceLegacy(HatType piece, out GameObject inst, out bool faceplate) {
        return InstanceLegacy(piece, out inst, out faceplate, out _);
    }

    /// <summary>
    /// Outputs are reset first, so on false inst is null, faceplate is false and asset is null. The
    /// main hat is checked before the extra slots when both hold the same type.
    /// </summary>
    private bool InstanceLegacy(HatType piece, out GameObject inst, out bool faceplate, out Hat asset) {
        inst = null;
        faceplate = false;
        asset = null;
        if (piece == HatType.None) {
            return false;
        }
        if (_currentHat != null && _currentHat.hatType == piece && currentHatInstance != null) {
            inst = currentHatInstance;
            faceplate = _currentHat.hatAttachment == Hat.HatAttachment.Faceplate;
            asset = _currentHat;
            return true;
        }
        for (int i = 0; i < extraCosmeticPieces.Length; i++) {
            if (extraCosmeticPieces[i] != null &&
                extraCosmeticPieces[i].hatType == piece &&
                extraCosmeticInstances[i] != null) {
                inst = extraCosmeticInstances[i];
                faceplate = extraCosmeticPieces[i].hatAttachment
                    == Hat.HatAttachment.Faceplate;
                asset = extraCosmeticPieces[i];
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the rank of an existing wish for the type, or -1; passing HatType.None returns the
    /// first free rank.
    /// </summary>
    private int RangDuVouloirExistant(HatType piece) {
        for (int i = 0; i < typesVoulusLegacy.Length; i++) {
            if (typesVoulusLegacy[i] == piece) {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Example: ranks [Crown, None] give 0 when asked for Crown and 1 when asked for any other
    /// type; ranks holding two other types give -1.
    /// </summary>
    private int RangDuVouloir(HatType piece) {
        int existant = RangDuVouloirExistant(piece);
        if (existant >= 0) {
            return existant;
        }
        for (int i = 0; i < typesVoulusLegacy.Length; i++) {
            if (typesVoulusLegacy[i] == HatType.None) {
                return i;
            }
        }
        return -1;
    }

    [HideInInspector]
    public float hipJointPosZ = 0.889f; // The value of the character's aorta joint. Used for adjusting the character's position wile falling

    /// <summary>
    /// Teams 1 and 2 use the serialized colors, higher teams ask ColorManager when it exists, and
    /// no actor, team 0 or lower, or a missing ColorManager fall back to colorDefault.
    /// </summary>
    public virtual Color Color {
        get {
            if (actor == null) {
                return colorDefault;
            }
            else if (actor != null && actor.team == 1) {
                return colorTeamOne;
            }
            else if (actor != null && actor.team == 2) {
                return colorTeamTwo;
            }
            else if (actor != null && actor.team > 2 && Singleton<ColorManager>.Instance != null) {
                return Singleton<ColorManager>.Instance.GetTeamColor(actor.team);
            }
            else {
                return colorDefault;
            }
        }
    }

    [Header("Delays")]
    public float groundSlamDelayOnSpawn = 0.4333f;
    public float slicedFaceplantDelay = 0.75f;

    [Header("Shadow")]
    public float shadowScale = 1f;

    /// <summary>
    /// IsBurnt restores the body through this getter rather than the field, so an override changes
    /// the restored material.
    /// </summary>
    public virtual Material BodyMatNormal {
        get {
            return _bodyMatNormal;
        }
    }

    public Hat CurrentHat {
        get {
            return _currentHat;
        }
    }

    public bool IsVisible {
        get {
            return _isVisible;
        }
        // Order matters: the shadow and body renderers switch first, the hat is shown only for an
        // actor that is not Dead, and the registered pieces follow last; the hide path hides the
        // hat whatever the actor's state.
        set {
            //Commande identique déjà passée : seules les pièces cosmétiques
            //reçoivent de nouveau l'état.
            if (visibiliteExplicite && _isVisible == value) {
                AppliquerLaVisibiliteAuxPieces(value);
                return;
            }
            if (value) {
                if (actor != null && actor.shadow != null) {
                    actor.shadow.SetActive(true);
                }
                IsSliced = IsSliced;
                IsBurnt = IsBurnt;
                IsSquished = IsSquished;
                for (int i = 0; visibleBits != null && i < visibleBits.Length; i++) {
                    if (visibleBits[i] != null) {
                        visibleBits[i].enabled = true;
                    }
                }
                for (int j = 0; meleeDiscRenderers != null && j < meleeDiscRenderers.Length; j++) {
                    if (meleeDiscRenderers[j] != null) {
                        meleeDiscRenderers[j].enabled = true;
                    }
                }
                if (actor == null || actor.actorState != Actor.ActorState.Dead) {
                    ShowCurrentHat();
                }
                // Pieces receive true here, but AppliquerLaVisibiliteAuxPieces still keeps every
                // piece except the main hat hidden while in plants.
                AppliquerLaVisibiliteAuxPieces(true);
            }
            else {
                if (actor != null && actor.shadow != null) {
                    actor.shadow.SetActive(false);
                }
                for (int k = 0; visibleBits != null && k < visibleBits.Length; k++) {
                    if (visibleBits[k] != null) {
                        visibleBits[k].enabled = false;
                    }
                }
                for (int l = 0; meleeDiscRenderers != null && l < meleeDiscRenderers.Length; l++) {
                    if (meleeDiscRenderers[l] != null) {
                        meleeDiscRenderers[l].enabled = false;
                    }
                }
                HideCurrentHat();
                AppliquerLaVisibiliteAuxPieces(false);
            }
            // The flag is set after the first full command, which makes PorteurEffectivementEteint
            // read _isVisible instead of the renderers.
            _isVisible = value;
            visibiliteExplicite = true;
        }
    }

    //État intentionnel : tant que la commande n'a jamais été passée,
    //l'initialisation ne réapplique rien.
    [System.NonSerialized]
    private bool visibiliteExplicite;

    /// <summary>
    /// Set by SquashTallHat; together with Player.IsHidden it makes DansLesPlantes true, which
    /// hides every registered piece except the main hat.
    /// </summary>
    [System.NonSerialized]
    private bool cosmetiquesCachesParPlantes;

    /// <summary>
    /// The slice sound plays only on a change from false to true; any other assignment just stores
    /// the value.
    /// </summary>
    public virtual bool IsSliced {
        get {
            return _isSliced;
        }
        set {
            if (!_isSliced && value) {
                Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/sliced", transform.position);
            }
            _isSliced = value;
        }
    }

    public virtual float DangerEffect {
        get {
            return _dangerEffect;
        }
        set {
            _dangerEffect = value;
        }
    }

    /// <summary>
    /// The equality guard means a repeated assignment does not reassign materials. Burning puts
    /// bodyMatBurnt on every colorable renderer; clearing restores BodyMatNormal and, when an actor
    /// exists, resets the IsBurnt animator bool.
    /// </summary>
    public virtual bool IsBurnt {
        get {
            return _isBurnt;
        }
        set {
            if (_isBurnt == value) {
                return;
            }
            if (value) {
                for (int i = 0; i < colorableBits.Length; i++) {
                    colorableBits[i].material = bodyMatBurnt;
                }
            }
            else {
                if (actor != null) {
                    anim.SetBool("IsBurnt", false);
                }
                for (int j = 0; j < colorableBits.Length; j++) {
                    colorableBits[j].material = BodyMatNormal;
                }
            }
            _isBurnt = value;
        }
    }

    /// <summary>
    /// Writes the _SnowThr threshold through the shared property block, 0.425 when slimed and 0
    /// when cleared; clearing the block first drops any other values previously set through it.
    /// </summary>
    public virtual bool IsSlimed {
        get {
            return _isSlimed;
        }
        set {
            if (_isSlimed == value) {
                return;
            }
            if (snowPropertyBlock == null) {
                snowPropertyBlock = new MaterialPropertyBlock();
            }
            else {
                snowPropertyBlock.Clear();
            }
            if (value) {
                for (int i = 0; i < colorableBits.Length; i++) {
                    snowPropertyBlock.SetFloat(snowShaderPropertyID, 0.425f);
                    colorableBits[i].SetPropertyBlock(snowPropertyBlock);
                }
            }
            else {
                for (int j = 0; j < colorableBits.Length; j++) {
                    snowPropertyBlock.SetFloat(snowShaderPropertyID, 0.0f);
                    colorableBits[j].SetPropertyBlock(snowPropertyBlock);
                }
            }
            _isSlimed = value;
        }
    }

    public virtual bool IsHoldingGoldenDisc {
        get {
            return _hasGoldenDisc;
        }
        set {
            _hasGoldenDisc = value;
        }
    }

    /// <summary>
    /// Squishing hides the squishable parts and the shadow, shows bodySquished and pops it from
    /// scale 0 to 0.8 over 0.25 seconds with an OutBack ease, with DOComplete first finishing any
    /// earlier tween so it cannot overwrite the reset scale. Melee discs drop to zero and the
    /// squish sound plays. Unsquishing restores the parts and shadow and hides bodySquished,
    /// leaving its scale as it was.
    /// </summary>
    public virtual bool IsSquished {
        get {
            return _isSquished;
        }
        set {
            if (_isSquished == value) {
                return;
            }
            if (value) {
                if (actor != null) {
                    actor.shadow.SetActive(false);
                }
                for (int i = 0; i < squishableBits.Length; i++) {
                    squishableBits[i].SetActive(false);
                }
                bodySquished.SetActive(true);
                bodySquished.transform.DOComplete();
                bodySquished.transform.localScale = Vector3.zero;
                bodySquished.transform.DOScale(0.8f, 0.25f).SetEase(Ease.OutBack);
                SetMeleeDiscs(0);
                Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/squished", transform.position);
            }
            else {
                for (int j = 0; j < squishableBits.Length; j++) {
                    squishableBits[j].SetActive(true);
                }
                bodySquished.SetActive(false);
                if (actor != null) {
                    actor.shadow.SetActive(true);
                }
            }
            _isSquished = value;
        }
    }

    //---

    public virtual void InitCharacter(CharacterMode mode) {
        // Has to run before most other members: the shader id, Animator, renderer snapshot and
        // disc renderers cached here are read by IsSlimed, IsVisible, TriggerAnim and Update.
        snowShaderPropertyID = Shader.PropertyToID("_SnowThr");
        anim = GetComponentInChildren<Animator>();
        // Any overlay registration for this Animator is dropped before the new mode is applied;
        // the Gameplay case registers it again below.
        DashThrowOverlayPresentation.Unregister(anim);
        characterMode = mode;
        if (leftDisc != null && rightDisc != null) {
            meleeDiscRenderers = new Renderer[] { rightDisc.GetComponent<Renderer>(), leftDisc.GetComponent<Renderer>() };
        }
        // Taken before SetHat, so the snapshot holds the body and any pieces already under the
        // joints; the loop after SetHat strips every registered piece's renderers back out.
        visibleBits = transform.GetComponentsInChildren<Renderer>(true);
        SetHat();
        for (int i = 0; i < cosmeticPieceRenderers.Count; i++) {
            RetirerDeLInstantane(cosmeticPieceRenderers[i]);
        }
        switch (mode) {
        case CharacterMode.Gameplay:
            transform.localScale = Vector3.one;
            // Gameplay resets the scale, runs the Animator on scaled time and moves the hierarchy
            // from the UI layer to Default; UI mode keeps its scale, runs on unscaled time so it
            // still animates when the time scale is zero, and moves to the UI layer.
            anim.runtimeAnimatorController = animControllerGameplay;
            anim.updateMode = AnimatorUpdateMode.Normal;
            DashThrowOverlayPresentation.Configure(anim, mode);
            HandIdleLoopSmoother.Ensure(this);
            HandMotionProbe.Ensure(this);
            LayerExt.MoveFromLayerToLayer(transform, LayerMask.NameToLayer("UI"), LayerMask.NameToLayer("Default"));
            break;
        case CharacterMode.UI:
            anim.runtimeAnimatorController = animControllerUI;
            anim.updateMode = AnimatorUpdateMode.UnscaledTime;
            LayerExt.MoveFromLayerToLayer(transform, LayerMask.NameToLayer("Default"), LayerMask.NameToLayer("UI"));
            // A random idle offset between 0 and 0.99 is set only while the Animator's object is
            // active, so separate UI characters start their idle cycles at different points.
            if (anim.gameObject.activeSelf) {
                anim.SetFloat("IdleOffset", UnityEngine.Random.Range(0f, 0.99f));
            }
            HandIdleLoopSmoother.Ensure(this);
            break;
        }
        SetFacialExpression(idleFace);
        // Clearing the flag before assigning again bypasses the setter's early return, so the full
        // show or hide path runs on the rebuilt renderers and respawned pieces.
        if (visibiliteExplicite)
        {
            //La commande explicite est rejouée : les pièces recréées
            //reçoivent le même état.
            bool invisiliteInitiale = _isVisible;
            visibiliteExplicite = false;
            IsVisible = invisiliteInitiale;
        }
    }

    public virtual void TriggerAnim(string trigger) {
        //Sans Animator, l'action est sans effet.
        if (anim == null) {
            return;
        }
        // Resetting first clears a trigger still pending from an earlier call before it is set
        // again.
        anim.ResetTrigger(trigger);
        anim.SetTrigger(trigger);
    }

    /// <summary>
    /// Returns the character to its default state: the overlay is released, the state flags are
    /// cleared through their setters, the squished body is hidden, animator bools are reset when an
    /// actor exists, and SetHat decides the hat again. Visibility is forced on only once
    /// InitCharacter has filled both renderer arrays.
    /// </summary>
    public virtual void Reset() {
        if (anim != null) {
            DashThrowOverlayPresentation.Release(anim);
        }
        IsHoldingGoldenDisc = false;
        if (visibleBits != null && meleeDiscRenderers != null) {
            IsVisible = true;
        }
        IsBurnt = false;
        IsSlimed = false;
        IsSquished = false;
        IsSliced = false;
        if (bodySquished != null) {
            bodySquished.SetActive(false);
        }
        if (actor != null && anim != null) {
            anim.SetBool("IsSliced", false);
            anim.SetBool("IsFalling", false);
        }
        SetHat();
        // Resets the debris when a main hat remains after SetHat.
        if (_currentHat != null && currentHatDebrisInstance != null) {
            currentHatDebrisInstance.Reset();
        }
    }

    /// <summary>
    /// Does nothing unless both joints exist. A non-None equippedHat is always added; otherwise a
    /// leading Player gets the crown outside trailer mode and HideAndSeek, and every other case
    /// removes the main hat. The extra cosmetic slots are not touched.
    /// </summary>
    public void SetHat() {
        //Joints Intacts
        if (hatJoint != null && faceJoint != null) {
            if (equippedHat != HatType.None) {
                AddHat(equippedHat);
            }
            else if (actor != null && actor is Player) {
                if (Singleton<GameManager>.Instance.IsLeadingPlayer(actor as Player) && !Singleton<SettingsManager>.Instance.trailerMode &&
                    Singleton<SettingsManager>.Instance.matchType != SettingsManager.MatchType.HideAndSeek) {
                    AddHat(HatType.Crown);
                }
                else {
                    RemoveCurrentHat();
                }
            }
            else {
                RemoveCurrentHat();
            }
        }
    }

    /// <summary>
    /// DOComplete settles any running tween first, then From(false) animates from 0.8 times the
    /// cosmetic scale back to the current scale. Example: with a cosmetic scale of 1.5 the hat
    /// grows from 1.2 back to its current scale over 0.15 seconds.
    /// </summary>
    public void BounceCurrentHat() {
        if (currentHatInstance != null) {
            currentHatInstance.transform.DOComplete();
            currentHatInstance.transform.DOScale(0.8f * currentHatCosmeticScale, 0.15f).From(false).SetEase(Ease.OutBack);
        }
    }

    /// <summary>
    /// Applies parallel squash for a tall hat while the actor is hidden in a plant.
    /// </summary>
    public void SquashTallHat(bool squash) {
        // The plant flag is stored before the pieces are refreshed so DansLesPlantes already sees
        // it, and pieces stay hidden whenever the wearer is off.
        cosmetiquesCachesParPlantes = squash;
        AppliquerLaVisibiliteAuxPieces(!PorteurEffectivementEteint());
        if (currentHatInstance != null && _currentHat != null && _currentHat.isTall) {
            //Le facteur du placement vaut pour la coiffe principale.
            float echelle = currentHatCosmeticScale * FacteurDEchelleDuPlacementPrincipal();
            // Example: a cosmetic scale of 1.2 and a placement factor of 1 give (1.2, 0.48, 1.2)
            // when squashed and (1.2, 1.2, 1.2) when restored.
            if (squash) {
                currentHatInstance.transform.localScale = new Vector3(1f, 0.4f, 1f) * echelle;
            }
            else {
                currentHatInstance.transform.localScale = Vector3.one * echelle;
            }
        }
    }

    /// <summary>
    /// Each frame polls the pending overlay release, counts the face timer down, and picks a new
    /// face only once the timer reaches zero or below.
    /// </summary>
    protected virtual void Update() {
        DashThrowOverlayPresentation.UpdatePendingRelease(anim);
        if (characterMode == CharacterMode.UI) {
            facialExpressionTimer -= Time.unscaledDeltaTime;
        }
        else {
            facialExpressionTimer -= Time.deltaTime;
        }
        if (facialExpressionTimer <= 0f) {
            //Gameplay
            if (characterMode == CharacterMode.Gameplay && actor != null && actor is Player) {
                if (actor.actorState == Actor.ActorState.Dead) {
                    SetFacialExpression(FacialExpression.dead);
                }
                else if ((actor as Player).activePowerup.HasPowerup(PowerupType.ReverseInputs)) {
                    SetFacialExpression(FacialExpression.bamboozled);
                }
                else if (actor.IsAiming) {
                    SetFacialExpression(FacialExpression.focus);
                }
                else if (actor.IsFrozen) {
                    SetFacialExpression(FacialExpression.retrieving);
                }
                else if (actor.actorState == Actor.ActorState.Falling || actor.isOnFire) {
                    SetFacialExpression(FacialExpression.panic);
                }
                else if (Singleton<SettingsManager>.Instance.matchType != SettingsManager.MatchType.GoldenDisc && Singleton<SettingsManager>.Instance.matchType != SettingsManager.MatchType.KingOfTheHill && Singleton<GameManager>.Instance.OpponentsLeftStandingNow() < 2f) {
                    if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek) {
                        if (Singleton<GameManager>.Instance.IsPlayerSeeker(actor as Player) && Singleton<GameManager>.Instance.HidersLeftStandingNow() > 0) {
                            SetFacialExpression(FacialExpression.shocked);
                        }
                        else {
                            SetFacialExpression(FacialExpression.happy);
                        }
                    }
                    else if (actor.isShowingOff || ((actor as Player) != null && (actor as Player).OnlineShowingOffPresentationActive)) {
                        SetFacialExpression(victoryFace);
                    }
                    else {
                        SetFacialExpression(FacialExpression.happy);
                    }
                }
                else if ((actor as Player).isOutOfBounds && (actor as Player).outOfBoundsTimer < Player.outOfBoundsDuration * 0.5f) {
                    SetFacialExpression(FacialExpression.worried);
                }
                else if (actor.IsStunned) {
                    SetFacialExpression(FacialExpression.hurt);
                }
                else if (actor.IsDashing || actor.IsAttacking || actor.isLunging) {
                    SetFacialExpression(FacialExpression.aggressive);
                }
                else {
                    SetFacialExpression(FacialExpression.idle);
                }
            }
            //UI / Decoy
            else if (characterMode == CharacterMode.UI || actor is Decoy) {
                SetFacialExpression(FacialExpression.idle);
            }
        }
    }

    /// <summary>
    /// Registers the overlay again for the cached Animator on re-enable; before InitCharacter anim
    /// is null and this is skipped.
    /// </summary>
    protected virtual void OnEnable() {
        if (anim != null) {
            DashThrowOverlayPresentation.Configure(anim, characterMode);
        }
    }

    /// <summary>
    /// Both disable and destroy unregister the Animator, so a disabled character does not stay
    /// registered.
    /// </summary>
    protected virtual void OnDisable() {
        DashThrowOverlayPresentation.Unregister(anim);
    }

    protected virtual void OnDestroy() {
        DashThrowOverlayPresentation.Unregister(anim);
    }

    /// <summary>
    /// A duration of zero or less sets the timer to -1 so the next Update chooses again at once;
    /// otherwise the face holds for a random time between duration and duration plus 0.1 seconds,
    /// 0.7 to 0.8 by default.
    /// </summary>
    public void SetFacialExpression(FacialExpression expression, float duration = 0.7f) {
        // If regular blink, use blink sprite
        if (currentFacialExpression == FacialExpression.idle && expression == FacialExpression.idle) {
            // Idle after idle blinks only when Chance allows it; otherwise nothing changes and the
            // timer is not refilled, so when called from Update the choice is made again next
            // frame. A blink lasts 0.07 to 0.1 seconds.
            if (Chance.PercentageTrue(0.2f)) {
                SetFaceSheetOffset(blinkFace);
                facialExpressionTimer = UnityEngine.Random.Range(0.07f, 0.1f);
                currentFacialExpression = FacialExpression.blink;
            }
            return;
        }
        // Idle after non-idle, use regular idle face
        currentFacialExpression = expression;
        if (expression == FacialExpression.idle) {
            SetFaceSheetOffset(idleFace);
        }
        // Any other case just use whatever face we have
        else {
            SetFaceSheetOffset(expression);
        }
        if (duration > 0f) {
            facialExpressionTimer = UnityEngine.Random.Range(duration, duration + 0.1f);
        }
        else {
            facialExpressionTimer = -1f;
        }
    }

    /// <summary>
    /// The face texture is a 4 by 4 sheet indexed by the expression's integer value, row by row
    /// from the top. Example: value 6 gives column 6 mod 4 = 2 and row floor(6 / 4) = 1, so the
    /// offset is (0.5, 0.75 - 0.25 = 0.5) with a tiling of 0.25 on both axes.
    /// </summary>
    public virtual void SetFaceSheetOffset(FacialExpression expression) {
        float UVDivider = 4f;
        float UVOffsetX = (int)expression % UVDivider;
        float UVOffsetY = Mathf.Floor((int)expression / UVDivider);
        Vector2 UVOffset = new Vector2(UVOffsetX / UVDivider, (UVDivider - 1f) / UVDivider - UVOffsetY / UVDivider);
        if (faceplatePropertyBlock == null) {
            faceplatePropertyBlock = new MaterialPropertyBlock();
        }
        faceplatePropertyBlock.SetVector("_MainTex_ST", new Vector4(0.25f, 0.25f, UVOffset.x, UVOffset.y));
        faceplate.SetPropertyBlock(faceplatePropertyBlock);
    }

    /// <summary>
    /// Empty in this class, as are SetMeleeDiscs and SetMiniDiscs below; subclasses supply the
    /// behaviour.
    /// </summary>
    public virtual void UpdateColors() {

    }

    /// <summary>
    /// IsSquished calls this with zero.
    /// </summary>
    public virtual void SetMeleeDiscs(int numDiscs) {

    }

    public virtual void SetMiniDiscs(int numGhostDiscs) {

    }

    /// <summary>
    /// The IsSliced animator bool is set only for an alive actor, while the flag and the hat loss
    /// happen regardless, with the hat flying along the slice vector.
    /// </summary>
    public virtual void Slice(Vector3 sliceVector) {
        if (actor != null && actor.actorState == Actor.ActorState.Alive) {
            anim.SetBool("IsSliced", true);
        }
        IsSliced = true;
        LoseCurrentHat(sliceVector);
    }

    /// <summary>
    /// Without an actor or a debris prefab no debris appears, but the hat is still hidden. The
    /// debris ignores collisions with the actor's physics collider, takes the hat's cosmetic scale
    /// and receives the normalized direction as its force.
    /// </summary>
    public virtual void LoseCurrentHat(Vector3 direction) {
        if (_currentHat != null) {
            if (actor != null && _currentHat.hatDebrisPrefab != null) {
                // Spawn and configure debris hat if needed
                if (currentHatDebrisInstance == null) {
                    currentHatDebrisInstance = _currentHat.hatDebrisPrefab.Spawn(null, actor.transform.position, actor.transform.rotation);
                    Physics2D.IgnoreCollision(currentHatDebrisInstance.GetComponent<Collider2D>(), actor.physicsCollider);
                    currentHatDebrisInstance.InitDebris();
                }
                else {
                    // Or use pooled debris hat
                    currentHatDebrisInstance.transform.position = actor.transform.position;
                    currentHatDebrisInstance.Reset();
                }
                currentHatDebrisInstance.transform.localScale = Vector3.one * currentHatCosmeticScale;
                // Fly away from slice
                currentHatDebrisInstance.ApplyForce(direction.normalized);
            }
            HideCurrentHat();
        }
    }

    public virtual void EvaporateSlice() {

    }

    /// <summary>
    /// Goes through the IsVisible setter, which also hides the hat, the shadow and the registered
    /// pieces.
    /// </summary>
    public virtual void FallInHazard() {
        IsVisible = false;
    }

    /// <summary>
    /// Projects the eight corners of the first colorable renderer's world bounds into GUI space and
    /// returns the height in pixels of the rectangle around them; it needs a non-empty
    /// colorableBits and a Camera3D with a game camera.
    /// </summary>
    public float GetBodyHeight() {
        Vector3 vector = colorableBits[0].bounds.center;
        Vector3 vector2 = colorableBits[0].bounds.extents;
        Vector2[] array = new Vector2[]
        {
            WorldToGUIPoint(new Vector3(vector.x - vector2.x, vector.y - vector2.y, vector.z - vector2.z)),
            WorldToGUIPoint(new Vector3(vector.x + vector2.x, vector.y - vector2.y, vector.z - vector2.z)),
            WorldToGUIPoint(new Vector3(vector.x - vector2.x, vector.y - vector2.y, vector.z + vector2.z)),
            WorldToGUIPoint(new Vector3(vector.x + vector2.x, vector.y - vector2.y, vector.z + vector2.z)),
            WorldToGUIPoint(new Vector3(vector.x - vector2.x, vector.y + vector2.y, vector.z - vector2.z)),
            WorldToGUIPoint(new Vector3(vector.x + vector2.x, vector.y + vector2.y, vector.z - vector2.z)),
            WorldToGUIPoint(new Vector3(vector.x - vector2.x, vector.y + vector2.y, vector.z + vector2.z)),
            WorldToGUIPoint(new Vector3(vector.x + vector2.x, vector.y + vector2.y, vector.z + vector2.z))
        };
        Vector2 vector3 = array[0];
        Vector2 vector4 = array[0];
        foreach (Vector2 vector5 in array) {
            vector3 = Vector2.Min(vector3, vector5);
            vector4 = Vector2.Max(vector4, vector5);
        }
        return vector4.y - vector3.y;
    }

    /// <summary>
    /// Flips y from screen space, whose origin is bottom-left, to GUI space, whose origin is
    /// top-left. Example: at a screen height of 1080 a screen y of 100 becomes 980. The depth is
    /// dropped.
    /// </summary>
    public static Vector2 WorldToGUIPoint(Vector3 world) {
        Vector2 result = (Vector2)Singleton<Camera3D>.Instance.gameCamera.WorldToScreenPoint(world);
        result.y = (float)Screen.height - result.y;
        return result;
    }

    /// <summary>
    /// Removes a different main hat first, spawns the asset when none is held, then activates the
    /// instance; calling again with the same type only re-activates it.
    /// </summary>
    public virtual void AddHat(HatType targetHatType) {
        if (_currentHat != null && _currentHat.hatType != targetHatType) {
            RemoveCurrentHat();
        }
        if (_currentHat == null) {
            _currentHat = Singleton<GameManager>.Instance.GetHat(targetHatType);
            if (_currentHat != null && _currentHat.hatPrefab != null) {
                currentHatInstance = SpawnCosmeticPiece(_currentHat, targetHatType, out currentHatCosmeticScale);
            }
        }
        if (_currentHat != null && _currentHat.hatType == targetHatType) {
            currentHatInstance.SetActive(true);
        }
    }

    /// <summary>
    /// The piece is spawned under faceJoint for a faceplate and hatJoint otherwise. Order matters:
    /// the scale is reset to one, resolved, then applied before seating, so AssoirLaPieceLegacy
    /// reads the scaled transform as its departure. Head pieces take a linked scale from
    /// CosmeticHatCrown when one resolves, while faceplates keep the anchors' original scale. The
    /// instance joins the character's layer and is registered before the wanted placement is
    /// replayed.
    /// </summary>
    private GameObject SpawnCosmeticPiece(Hat piece, HatType targetHatType, out float cosmeticScale) {
        cosmeticScale = 1f;
        if (piece == null || piece.hatPrefab == null) {
            return null;
        }
        Transform parent = hatJoint;
        if (piece.hatAttachment == Hat.HatAttachment.Faceplate) {
            parent = faceJoint;
        }
        GameObject instance = piece.hatPrefab.Spawn(parent, Vector3.zero);
        instance.transform.localScale = Vector3.one;
        CosmeticAnchors anchors = GetComponent<CosmeticAnchors>();
        bool isFaceplate = piece.hatAttachment == Hat.HatAttachment.Faceplate;
        cosmeticScale = CosmeticAnchors.OriginalCosmeticScale(anchors, isFaceplate);
        if (!isFaceplate && CosmeticHatCrown.TryResolveScale(instance, anchors, targetHatType.ToString(), CosmeticGardeDuBord.CleLegacy(targetHatType), out float linkedScale)) {
            cosmeticScale = linkedScale;
        }
        instance.transform.localScale = Vector3.one * cosmeticScale;
        AssoirLaPieceLegacy(instance, piece, targetHatType, anchors, isFaceplate);
        if (!isFaceplate) {
            HatIdleLoopSmoother.Ensure(this);
        }
        LayerExt.MoveFromLayerToLayer(instance.transform, instance.layer, gameObject.layer);
        RegisterCosmeticPiece(instance);
        ApresLaPoseDUnePieceLegacy(instance, piece, targetHatType);
        return instance;
    }
    
    /// <summary>
    /// Adds an additional cosmetic piece to the character. Hat/crown remains the owner of
    /// Player.hat.crown. Other currently supported inventory cosmetics are faceplates and
    /// cosmetic hats. Returns the spawned cosmetic or null when it could not be added.
    /// </summary>
    public virtual GameObject AddCosmetic(HatType targetHatType, out Hat piece) {
        // Returns null without touching anything when the type is None, a joint is missing,
        // GameManager or the asset or its prefab is missing, or the main hat already occupies the
        // same attachment slot.
        piece = null;
        if (targetHatType == HatType.None || hatJoint == null || faceJoint == null) {
            return null;
        }
        GameManager gameManager = Singleton<GameManager>.Instance;
        if (gameManager == null) {
            return null;
        }
        Hat asset = gameManager.GetHat(targetHatType);
        if (asset == null || asset.hatPrefab == null) {
            return null;
        }
        // If the main hat owns this attachment slot, leave it alone.
        if (_currentHat != null && _currentHat.hatAttachment == asset.hatAttachment) {
            return null;
        }
        int slot = (int)asset.hatAttachment;
        // The same type already in the slot is only re-activated and re-registered, which
        // refreshes its cached renderers; any other type in the slot is removed before spawning.
        if (extraCosmeticPieces[slot] != null &&
            extraCosmeticInstances[slot] != null &&
            extraCosmeticPieces[slot].hatType == targetHatType) {
            extraCosmeticInstances[slot].SetActive(true);
            RegisterCosmeticPiece(extraCosmeticInstances[slot]);
            piece = extraCosmeticPieces[slot];
            return extraCosmeticInstances[slot];
        }
        RemoveExtraCosmeticAt(asset.hatAttachment);
        extraCosmeticInstances[slot] = SpawnCosmeticPiece(asset, targetHatType, out extraCosmeticScales[slot]);
        // A failed spawn leaves the slot empty, because RemoveExtraCosmeticAt has already cleared
        // it.
        if (extraCosmeticInstances[slot] == null) {
            return null;
        }
        extraCosmeticPieces[slot] = asset;
        extraCosmeticInstances[slot].SetActive(true);
        piece = asset;
        return extraCosmeticInstances[slot];
    }
    
    /// <summary>
    /// Removes all optional cosmetic pieces (slots beyond Player hat/crown).
    /// </summary>
    public virtual void RemoveExtraCosmetics() {
        // Clears both slots and leaves the main hat alone.
        RemoveExtraCosmeticAt(Hat.HatAttachment.HatJoint);
        RemoveExtraCosmeticAt(Hat.HatAttachment.Faceplate);
    }

    // Pièces enregistrées avec leurs renderers mis en cache, recherchés une
    // fois à la pose.
    private readonly List<GameObject> cosmeticPieceRoots = new List<GameObject>();
    /// <summary>
    /// Parallel to cosmeticPieceRoots: index i of both lists describes the same piece, so every add
    /// and remove updates both lists.
    /// </summary>
    private readonly List<Renderer[]> cosmeticPieceRenderers = new List<Renderer[]>();

    /// <summary>
    /// Returns null for an empty slot; the index is the attachment's enum value.
    /// </summary>
    public Hat ExtraCosmetic(Hat.HatAttachment attachment) {
        return extraCosmeticPieces[(int)attachment];
    }

    public float ExtraCosmeticScale(Hat.HatAttachment attachment) {
        return extraCosmeticScales[(int)attachment];
    }
    
    /// <summary>
    /// Registers a cosmetic spawned from an account profile so equip/unequip
    /// can follow the same visibility rules as inventory cosmetics.
    /// </summary>
    public void RegisterCosmeticPiece(GameObject piece) {
        // Registering the same instance again refreshes its cached renderers instead of adding a
        // second entry.
        if (piece == null) {
            return;
        }
        int index = IndexOfCosmeticPiece(piece);
        if (index < 0) {
            cosmeticPieceRoots.Add(piece);
            cosmeticPieceRenderers.Add(piece.GetComponentsInChildren<Renderer>(true));
            index = cosmeticPieceRoots.Count - 1;
        } else {
            //Même instance : les renderers de la pièce sont relus.
            cosmeticPieceRenderers[index] = piece.GetComponentsInChildren<Renderer>(true);
        }
        //Les renderers de la pièce sont retirés de l'instantané du porteur.
        RetirerDeLInstantane(cosmeticPieceRenderers[index]);
        //Un porteur déjà éteint cache aussi une pièce enregistrée après coup.
        if (PorteurEffectivementEteint() || (piece != currentHatInstance && DansLesPlantes())) {
            // The main hat is exempt from plant hiding, matching AppliquerLaVisibiliteAuxPieces.
            AppliquerLaVisibiliteA(cosmeticPieceRenderers[index], false);
        }
    }

    /// <summary>
    /// Le porteur est véritablement éteint : soit sa commande explicite, soit
    /// — à défaut — l'état réel des renderers.
    /// </summary>
    private bool PorteurEffectivementEteint() {
        // Example: before any IsVisible command, a snapshot holding one disabled and one enabled
        // renderer reports false, all disabled reports true, and an empty or all-null snapshot
        // reports false.
        if (visibiliteExplicite) {
            return !_isVisible;
        }
        if (visibleBits == null) {
            return false;
        }
        bool suiviParVisibleBits = false;
        for (int i = 0; i < visibleBits.Length; i++) {
            if (visibleBits[i] != null) {
                suiviParVisibleBits = true;
                if (visibleBits[i].enabled) {
                    return false;
                }
            }
        }
        return suiviParVisibleBits;
    }

    /// <summary>
    /// True while SquashTallHat has set the plant flag or while the actor is a hidden Player.
    /// </summary>
    private bool DansLesPlantes() {
        return cosmetiquesCachesParPlantes || (actor is Player && ((Player)actor).IsHidden);
    }

    /// <summary>
    /// Rebuilds visibleBits without the given renderers and without null entries, so IsVisible
    /// stops toggling them; a null array or a null snapshot leaves it unchanged.
    /// </summary>
    private void RetirerDeLInstantane(Renderer[] pieces) {
        if (visibleBits == null || pieces == null) {
            return;
        }
        HashSet<Renderer> retires = new HashSet<Renderer>(pieces);
        List<Renderer> restants = new List<Renderer>(visibleBits.Length);
        foreach (Renderer renderer in visibleBits) {
            if (renderer != null && !retires.Contains(renderer)) {
                restants.Add(renderer);
            }
        }
        visibleBits = restants.ToArray();
    }
    
    /// <summary>
    /// Removes a cosmetic piece previously registered with RegisterCosmeticPiece.
    /// </summary>
    public void UnregisterCosmeticPiece(GameObject piece) {
        // Strips the renderers from the snapshot again in case a later snapshot picked them up,
        // then turns them back on so the piece leaves this character with its renderers enabled;
        // pieces never registered are ignored.
        if (piece == null) {
            return;
        }
        int index = IndexOfCosmeticPiece(piece);
        if (index < 0) {
            return;
        }
        RetirerDeLInstantane(cosmeticPieceRenderers[index]);
        AppliquerLaVisibiliteA(cosmeticPieceRenderers[index], true);
        cosmeticPieceRoots.RemoveAt(index);
        cosmeticPieceRenderers.RemoveAt(index);
    }

    /// <summary>
    /// Casting to object compares references and bypasses UnityEngine.Object's overloaded equality,
    /// which treats destroyed objects as equal to null.
    /// </summary>
    private int IndexOfCosmeticPiece(GameObject piece) {
        for (int i = 0; i < cosmeticPieceRoots.Count; i++) {
            if ((object)cosmeticPieceRoots[i] == piece) {
                return i;
            }
        }
        return -1;
    }

    /// Les pièces autres que le chapeau principal restent cachées dans les plantes.
    private void AppliquerLaVisibiliteAuxPieces(bool visible) {
        // Walks backwards so RemoveAt does not skip entries; roots that Unity reports as destroyed
        // are pruned from both lists.
        for (int i = cosmeticPieceRoots.Count - 1; i >= 0; i--) {
            if (cosmeticPieceRoots[i] == null) {
                cosmeticPieceRoots.RemoveAt(i);
                cosmeticPieceRenderers.RemoveAt(i);
                continue;
            }
            AppliquerLaVisibiliteA(
                cosmeticPieceRenderers[i],
                visible && (cosmeticPieceRoots[i] == currentHatInstance || !DansLesPlantes()));
        }
    }

    /// <summary>
    /// Null arrays and null renderers are skipped.
    /// </summary>
    private static void AppliquerLaVisibiliteA(Renderer[] renderers, bool visible) {
        if (renderers == null) {
            return;
        }
        for (int i = 0; i < renderers.Length; i++) {
            if (renderers[i] != null) {
                renderers[i].enabled = visible;
            }
        }
    }

    /// <summary>
    /// Unregisters before recycling so the object leaves with its renderers enabled, then clears
    /// the slot's piece, instance and scale even when the slot held no instance.
    /// </summary>
    private void RemoveExtraCosmeticAt(Hat.HatAttachment attachment) {
        int slot = (int)attachment;
        if (extraCosmeticInstances[slot] != null) {
            UnregisterCosmeticPiece(extraCosmeticInstances[slot]);
            extraCosmeticInstances[slot].Recycle();
        }
        extraCosmeticInstances[slot] = null;
        extraCosmeticPieces[slot] = null;
        extraCosmeticScales[slot] = 1f;
    }

    /// <summary>
    /// Does nothing unless both the asset and the instance exist, and leaves the extra slots alone.
    /// The debris is reset before it is recycled, and clearing the asset makes the next AddHat
    /// spawn afresh.
    /// </summary>
    public virtual void RemoveCurrentHat() {
        if (_currentHat != null && currentHatInstance != null) {
            UnregisterCosmeticPiece(currentHatInstance);
            currentHatInstance.Recycle();
            if (currentHatDebrisInstance != null) {
                currentHatDebrisInstance.Reset();
                currentHatDebrisInstance.Recycle();
                currentHatDebrisInstance = null;
            }
            _currentHat = null;
            currentHatCosmeticScale = 1f;
        }
    }

    /// <summary>
    /// Acts only when both the asset and the instance exist.
    /// </summary>
    public virtual void ShowCurrentHat() {
        if (_currentHat != null && currentHatInstance != null) {
            currentHatInstance.SetActive(true);
        }
    }

    /// <summary>
    /// Toggles the instance's active state rather than its renderers, so ChapeauLegacyPose stops
    /// reporting a hidden main hat.
    /// </summary>
    protected virtual void HideCurrentHat() {
        if (_currentHat != null && currentHatInstance != null) {
            currentHatInstance.SetActive(false);
        }
    }

    /// <summary>
    /// Returns the world origin when there is no instance, so callers cannot tell that case from a
    /// hat standing at the origin.
    /// </summary>
    public Vector3 GetHatInstancePos() {
        if (currentHatInstance == null) {
            return Vector3.zero;
        }
        return currentHatInstance.transform.position;
    }

    /// <summary>
    /// Scales uniformly by parentWidth times relativeScale and lowers the character by the same
    /// amount at z -100. Example: a width of 200 and a scale of 0.5 give scale 100 and position (0,
    /// -100, -100).
    /// </summary>
    public void UpdateUIScaleAndPosition(float parentWidth, float relativeScale) {
        transform.localScale = Vector3.one * relativeScale * parentWidth;
        transform.localPosition = new Vector3(0f, -parentWidth * relativeScale, -100f);
    }
}
