/*
 * Runs a per-porteur, per-type queue that computes cosmetic poses a slice at a time, and serves
 * finished poses from the shared pose cache. Worn pieces come in through
 * DemanderLePlacementDecoupe and creation templates through PoseDeCreationPreteOuDecoupee; both
 * find or open a FileDecoupee in the static filesDecoupees list and record the wanted placement as
 * pending through DemanderALaFile. DemarrerLeSuivant moves a pending value to in flight once its
 * pose keys resolve, are not all cached and are not claimed by another queue, and it claims them
 * in calculsDecoupesParCle. Finir releases those keys and records the finished value, and sequence
 * numbers stop an older result from replacing a newer one that is already shown. Creation queues
 * on the same porteur can share one ghost clone through fantomesPartages, and static counters
 * record launches, ghosts and slice times for the benches.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using Refonte.Hermes;
using SOLVEDEX.Net.Skeleton;

/// <summary>
/// Wears cosmetics on a creature. One cosmetic = one component + some config.
/// Simple parenting only (hat on head, glasses on face, boots on feet).
/// </summary>
public partial class CosmeticAttach : MonoBehaviour
{
    /// <summary>
    /// Lets the frame-sliced calculation run outside Play Mode, for the benches.
    /// </summary>
    public static bool DecoupeForceePourLesBancs;

    /// <summary>Ghosts created.</summary>
    public static int FantomesCrees;
    /// <summary>Ghosts released.
    /// FantomesCrees minus FantomesLiberes is the number still alive.</summary>
    public static int FantomesLiberes;
    /// <summary>Frame calculations launched.</summary>
    public static int CalculsDecoupesLances;
    /// <summary>Frame calculations that completed.</summary>
    public static int CalculsDecoupesFinis;
    public static int CalculsDecoupesSoldes;
    public static int CalculsDecoupesAbandonnes;
    /// <summary>Slices executed.</summary>
    public static int TranchesDecoupees;
    /// <summary>The longest slice, in milliseconds.</summary>
    public static double PireTrancheDecoupeeMs;
    /// <summary>The longest sub-slice of the calculation itself, in milliseconds.</summary>
    public static double PirePasDecoupeMs;
    public static List<double> JournalDesPasDecoupes;
    public static int CalculsPursLances;
    /// <summary>Ghosts that were shared with another cosmetic type on the same
    /// porteur instead of being created again.</summary>
    public static int FantomesAdoptes;
    public static int ImagesMelantNaissanceEtCalcul;

    /// <summary>The longest image-application cost, in milliseconds.</summary>
    public static double PireImageDePoseMs;

    /// <summary>
    /// Created on first use by RacineDesFantomes and then reused by every later call.
    /// </summary>
    private static GameObject racineDesFantomes;
    /// <summary>
    /// Created at most once, by AssurerLaPompe, and only in Play Mode.
    /// </summary>
    private static GameObject pompeDesCalculsDecoupes;

    private static double consommeCetteImageMs;
    private static int imagesHorsPlay;

    /// <summary>Round-robin cursor over open queues.</summary>
    private static int prochaineFileDecoupee;

    public static bool GarantieDuPerchoirPourLesBancs;
    private static bool trancheDecoupeeEnCours;
    private static bool perchoirRefuseDansLaTranche;
    private const double EstimationDuPasDuPerchoirMs = 2.5;
    public static int PosesProvisoires;
    public static int PerchoirsDemandes;
    public static int PerchoirsPrepares;
    public static int PiecesReposees;
    public static int PerchoirsRefusesSansReference;
    public static int PerchoirsRefusesDansLaTranche;
    public static double PirePasDuPerchoirMs;
    public static List<string> PlacementLog;

    private CosmeticPlacement vouluChapeau;
    private CosmeticPlacement vouluLunettes;
    private CosmeticPlacement vouluChaussures;

    private SkinDepthField champEnAttente;
    private GameObject champEnAttenteDe;
    private Vector3 champEnAttenteOrigine;
    private Vector3 champEnAttenteDroite;
    private Vector3 champEnAttenteHaut;
    private Vector3 champEnAttenteNormale;

    private bool placementPoseBotteDroite;
    private bool placementPoseBotteGauche;

    private const int CransDeLOrientation = 12;
    private const int PasDeLOrientation = 4;
    internal const double TrancheDesTempesMs = 1.5;

    private MontageDuChapeau montageDuChapeau;

    public static bool ServeurSimulePourLesBancs;
    public static int EntreesEnReference;
    public const int CapaciteDesPosesEnCache = 512;

    /// <summary>
    /// Slot numbers passed as the emplacement part of a pose key. The shown code uses the hat,
    /// glasses and two boot slots.
    /// </summary>
    internal const int EmplacementChapeau = 0;
    internal const int EmplacementLunettes = 1;
    internal const int EmplacementBotteGauche = 2;
    internal const int EmplacementBotteDroite = 3;
    internal const int EmplacementLegacyChapeau = 10;
    internal const int EmplacementLegacyVisage = 11;

    private static int profondeurDeReference;
    private static GameObject porteurDeReference;
    private static bool referenceEtablie;
    private static ReferenceDePose referenceCourante;
    private static Vector3 racinePosition;
    private static Transform racineParent;
    private static int racineRang;
    private static bool racineDetachee;
    private static bool racineEteinte;
    private static bool racinePlaceeTouchee;
    private static bool racineTourneeTouchee;
    private static bool racineEchelleTouchee;
    private static bool greementReleve;

    /// <summary>Lab only: called once the cosmetic's pieces are in their final
    /// state, so the bench can check the pose. Null outside the lab.</summary>
    public static Action<GameObject> CrochetApresLeRepereCanonique;

    /// <summary>Full poses served from the cache without the full evaluation.</summary>
    public static int PosesRejouees;

    public static int PosesCalculees;

    private SignatureDePorteur signatureDuPorteur;
    private string identitePourLaPose;
    private string slugDuCataloguePourLaPose;
    private bool placementPoseAuMontage;

    private static long rangDesRejeux;
    private const double EstimationInitialeDuRejeuMs = 1.5;
    public static int RejeuxDifferes;
    public static int RejeuxDifferesJoues;
    public static int RejeuxDifferesAbandonnes;

    private const string CosmeticsFolder = "Refonte/Cosmetics";

    private GameObject hatInst;
    private GameObject glassesInst;
    private GameObject bootLInst;
    private GameObject bootRInst;

    private static GameObject piecePrefabHat;
    private static GameObject piecePrefabGlasses;
    private static GameObject piecePrefabBootL;
    private static GameObject piecePrefabBootR;
    private static bool loadTried;

    private CreatureAvatar avatarRef;

    /// <summary>
    /// Powers of two, so the three values can be combined in one int without overlapping.
    /// </summary>
    public const int PoseeChapeau = 1;
    public const int PoseeLunettes = 2;
    public const int PoseeChaussures = 4;
    public const string PrefixeDePieceGeneree = "generee:";

    public const float LegacySinkFraction = 0.35f;
    public static List<string> HatFitLog;
    public static string LastContactProbe;
    public const float RimBandFraction = 0.1f;
    public static RimSeatMeasure LastRimSeatMeasure;
    public static float VideDeGardePerche;
    public static float AssiseDAujourdhuiPerche;
    private const float ToleranceDuPivot = 0.02f; // 2 cm; float equality on a mm-rounded seating is brittle by construction
    public const float SeuilDuSommetFin = 0.05f;
    public const float PlafondDuPerchoir = 0.05f;
    public const float BruitDeLaBorneEpaisse = 1e-06f;
    public const float PartTraverseeDeLaCalotte = 0.05f;
    public const float ToleranceDeLaTraversee = 0.02f;

    private const float PasDeLHistogramme = 0.005f;
    private const float BorneDeLHistogramme = 3f;

    private bool pliDuMontage;
    private float pliThetaR;
    private float pliThetaL;
    private const int CapaciteDesPlis = 8;

    /// <summary>Face margin as a fraction of the ball radius.</summary>
    public const float FaceClearanceMarginFrac = 0.02f;

    /// <summary>Fraction of the ball radius above which we cap the opening, so the lens never overhangs the eyebrow line.</summary>
    public const float FaceClearanceCapFrac = 0.5f;

    public const float TempleClearanceFrac = 0.06f;
    public const float HeadSkinInflate = 1.25f;

    public const float FaceBallFrac = 1.4f;

    private const int TempleProfileSlices = 24;
    private const int TempleSamplesAlongArm = 16;
    private const int TempleAngleSteps = 150;
    private const float TempleMaxOpen = 75f;

    public static List<string> GlassesFitLog;

    public const float PartPorteeMinimale = 0.1f;

    public const float ToleranceDuSol = 0.1f;

    public const int CellulesParRayonDePied = 8;

    private const int VerdictsDesSemellesMax = 256;
    public static int SemellesMesurees;

    /// <summary>True when the frame-sliced calculation may run at all.</summary>
    public static bool CalculDecoupeActif =>
        CalculDePosePermis && PoseDeReferenceActive && (Application.isPlaying || DecoupeForceePourLesBancs);

    /// <summary>Queues whose worker task is still running.</summary>
    public static int CalculsPursEnVol
    {
        // A queue whose tache is null counts as idle here. Finir sets tache to null, so a finished
        // queue is never counted.
        get
        {
            int compte = 0;
            for (int i = 0; i < filesDecoupees.Count; i++)
            {
                if (filesDecoupees[i].tache != null && !filesDecoupees[i].tache.IsCompleted) compte++;
            }
            return compte;
        }
    }

    /// <summary>Distinct ghosts still alive, a shared ghost counted once.</summary>
    public static int FantomesVivants
    {
        get
        {
            // Removes duplicates by comparing against earlier entries, so a ghost shared by
            // several queues counts once. Unity's overloaded == treats a destroyed ghost as null,
            // so it is skipped. Example: ghosts A, A, B and null give 2.
            int compte = 0;
            for (int i = 0; i < filesDecoupees.Count; i++)
            {
                GameObject fantome = filesDecoupees[i].fantome;
                if (fantome == null) continue;
                bool dejaVu = false;
                for (int j = 0; j < i && !dejaVu; j++)
                {
                    dejaVu = filesDecoupees[j].fantome == fantome;
                }
                if (!dejaVu) compte++;
            }
            return compte;
        }
    }

    public static int CalculsDecoupesEnVol
    {
        get
        {
            // Reads only the enVol flag, so a queue counts here even when it has no worker task.
            int compte = 0;
            for (int i = 0; i < filesDecoupees.Count; i++)
            {
                if (filesDecoupees[i].enVol) compte++;
            }
            return compte;
        }
    }

    /// <summary>
    /// Counts list entries as they are, with no filtering by state.
    /// </summary>
    public static int FilesDecoupeesOuvertes => filesDecoupees.Count;

    public static void RemettreLesCompteursDuCalculDecoupe()
    {
        // Resets only the bench counters. Open queues, ghosts and the pose cache are left as they
        // are, and so are PosesCalculees and PosesRejouees.
        FantomesCrees = 0;
        FantomesLiberes = 0;
        CalculsDecoupesLances = 0;
        CalculsDecoupesFinis = 0;
        CalculsDecoupesSoldes = 0;
        CalculsDecoupesAbandonnes = 0;
        TranchesDecoupees = 0;
        PireTrancheDecoupeeMs = 0d;
        PirePasDecoupeMs = 0d;
        CalculsPursLances = 0;
        FantomesAdoptes = 0;
        ImagesMelantNaissanceEtCalcul = 0;
        PireImageDePoseMs = 0d;
        RemettreLesCompteursDesRejeux();
        DerniereLiberationDeFantome = string.Empty;
    }

    private static FantomePartage FantomeAdoptable(FileDecoupee file)
    {
        // Only creation queues (gabarit set) can adopt. A worn-piece queue always gets null here.
        if (file.gabarit == null || file.porteur == null) return null;
        FantomePartage candidat;
        if (!fantomesPartages.TryGetValue(file.porteur, out candidat)) return null;
        // Unity's == also rejects a clone or attach component that has been destroyed.
        if (candidat.clone == null || candidat.attache == null) return null;
        // A shared ghost serves each cosmetic type at most once, so a second queue of the same
        // type never adopts it.
        if (candidat.types.Contains(file.type)) return null;
        return candidat;
    }

    private static bool AdopterUnFantomePartage(FileDecoupee file)
    {
        FantomePartage candidat = FantomeAdoptable(file);
        if (candidat == null) return false;

        // Same porteur, same gabarit (one image), same foreground seating.
        SignatureDePorteur signatureDuFantome =
            SignatureDe(candidat.clone, ReferenceDePose.Idle, ref candidat.attache.signatureDuPorteur);
        SignatureDePorteur signatureDuVisible = file.visible != null
            ? SignatureDe(file.porteur, ReferenceDePose.Idle, ref file.visible.signatureDuPorteur)
            : SignatureDe(file.porteur, ReferenceDePose.Idle, ref file.signatureSansAttache);
        if (signatureDuFantome == null || signatureDuVisible == null) return false;
        if (!signatureDuFantome.Equals(signatureDuVisible)) return false;

        // After adoption the queue points at the shared clone and its attach component, and its
        // type is added to the set that holds the ghost.
        file.fantome = candidat.clone;
        file.attacheDuFantome = candidat.attache;
        file.partage = candidat;
        file.pieces.Clear();
        candidat.types.Add(file.type);
        FantomesAdoptes++;
        return true;
    }

    private static void PartagerLeFantome(FileDecoupee file)
    {
        // Records this queue's ghost as the shared one for its porteur. The first living share
        // that has at least one type wins; an empty or dead share is overwritten.
        if (file.gabarit == null || file.porteur == null || file.fantome == null) return;
        FantomePartage existant;
        if (fantomesPartages.TryGetValue(file.porteur, out existant) &&
            existant.clone != null && existant.types.Count > 0) return;
        var partage = new FantomePartage { clone = file.fantome, attache = file.attacheDuFantome };
        partage.types.Add(file.type);
        fantomesPartages[file.porteur] = partage;
        file.partage = partage;
    }

    /// <summary>True while another type still shares the ghost and its clone is
    /// alive; false once the file was the last one and the sharing is gone.</summary>
    private static bool QuitterLeFantomePartage(FileDecoupee file)
    {
        // partage is cleared before anything else, so a second call on the same queue returns
        // false and leaves the dictionary alone.
        FantomePartage partage = file.partage;
        file.partage = null;
        if (partage == null) return false;
        partage.types.Remove(file.type);
        // Returns true while another type still holds the ghost and its clone is alive.
        if (partage.types.Count > 0 && partage.clone != null) return true;
        GameObject cle = null;
        // The dictionary is keyed by porteur, so the entry is found by scanning for the matching
        // value.
        foreach (var paire in fantomesPartages)
        {
            if (paire.Value == partage) { cle = paire.Key; break; }
        }
        // Uses ReferenceEquals so that an entry keyed by a destroyed porteur is still removed.
        // Unity's overloaded comparison would report such a key as null.
        if (!ReferenceEquals(cle, null)) fantomesPartages.Remove(cle);
        return false;
    }

    private static bool EstRefuse(GameObject porteur, string type, UnityEngine.Object source)
    {
        // Scans backwards so RemoveAt does not skip the next entry. Refusals whose porteur was
        // destroyed are pruned along the way.
        for (int i = refusDecoupes.Count - 1; i >= 0; i--)
        {
            RefusDecoupe refus = refusDecoupes[i];
            if (refus.porteur == null) { refusDecoupes.RemoveAt(i); continue; }
            if (refus.porteur != porteur || !string.Equals(refus.type, type, StringComparison.Ordinal)) continue;
            // A refusal stands only while the source object is the same. If the piece has changed,
            // the old refusal is dropped and a new attempt is allowed.
            if (refus.source == source) return true;
            refusDecoupes.RemoveAt(i);
        }
        return false;
    }

    private static FileDecoupee TrouverLaFile(GameObject porteur, string type)
    {
        for (int i = 0; i < filesDecoupees.Count; i++)
        {
            FileDecoupee file = filesDecoupees[i];
            // Released queues may still sit in the list; they are ignored, and the first live
            // match is returned.
            if (file.liberee) continue;
            if (file.porteur != porteur || !string.Equals(file.type, type, StringComparison.Ordinal)) continue;
            return file;
        }
        return null;
    }

    // ------------------------------------------------------------------
    // The queue.
    // ------------------------------------------------------------------

    public EtatDuPlacementDecoupe DemanderLePlacementDecoupe(string type, CosmeticPlacement placement)
    {
        // Impossible means the caller gets no sliced placement: slicing is off, JournauxActifs is
        // set, the type has no piece or identity, or this piece was refused.
        if (!CalculDecoupeActif || JournauxActifs) return EtatDuPlacementDecoupe.Impossible;
        CosmeticPlacementPiece piece = PieceDuType(type);
        if (piece == null || piece.identite == null) return EtatDuPlacementDecoupe.Impossible;
        if (EstRefuse(gameObject, type, piece.instance)) return EtatDuPlacementDecoupe.Impossible;

        FileDecoupee file = TrouverLaFile(gameObject, type);
        // A creation queue, or a queue built for another piece instance, cannot serve this worn
        // piece, so it is released and a new one is opened below.
        if (file != null && (file.gabarit != null || file.sourcePosee != piece.instance))
        {
            LibererLaFile(file, "piece-changee");
            file = null;
        }

        if (PieceDuTypePorte(type, placement))
        {
            // The placement is already worn, so a pending request for the same value is dropped
            // rather than computed again.
            if (file != null && file.enAttente && file.valeurEnAttente == placement) file.enAttente = false;
            return EtatDuPlacementDecoupe.Pose;
        }
        // Every key of the type is cached, so the placement is applied now and no queue is needed.
        if (PoseDuTypeEnCache(type, placement))
        {
            DefinirLePlacement(type, placement);
            return EtatDuPlacementDecoupe.Pose;
        }

        if (file == null)
        {
            file = new FileDecoupee
            {
                porteur = gameObject,
                visible = this,
                type = type,
                sourcePosee = piece.instance,
                garder = true,
            };
            filesDecoupees.Add(file);
            AssurerLaPompe();
        }
        // The request is recorded first, so the slice run in the same call can already start it.
        DemanderALaFile(file, placement);
        TrancherDansLImage(file);

        // The slice may have released the queue; a placement whose poses are not cached then
        // cannot be shown.
        if (file.liberee && !PoseDuTypeEnCache(type, placement)) return EtatDuPlacementDecoupe.Impossible;
        // Checked again because the slice may have finished the calculation in this same call.
        if (PoseDuTypeEnCache(type, placement))
        {
            DefinirLePlacement(type, placement);
            return EtatDuPlacementDecoupe.Pose;
        }
        // While the requested value is still computing, a newer finished placement is shown if it
        // is cached.
        MontrerLeDernierFini(file);
        return EtatDuPlacementDecoupe.EnCalcul;
    }

    private void MontrerLeDernierFini(FileDecoupee file)
    {
        // Shows the result only if it finished after the last pose shown. Example: a request at
        // seq 3 finishes with seqFinie 3, and a later display sets seqMontree to 4; since 3 <= 4,
        // it is not applied again.
        if (!file.fini || file.seqFinie <= file.seqMontree) return;
        if (PieceDuTypePorte(file.type, file.valeurFinie)) return;
        if (!PoseDuTypeEnCache(file.type, file.valeurFinie)) return;
        DefinirLePlacement(file.type, file.valeurFinie);
    }

    private bool PieceDuTypePorte(string type, CosmeticPlacement placement)
    {
        // Boots count as worn when either boot instance exists and ChaussuresPortent accepts the
        // placement. Other types compare against PlacementDemande.
        if (type == "boots")
        {
            return (bootLInst != null || bootRInst != null) && ChaussuresPortent(placement);
        }
        return PieceDuType(type) != null && PlacementDemande(type) == placement;
    }

    private void AjouterLesPiecesDuType(string type, List<CosmeticPlacementPiece> sortie)
    {
        // Adds only pose records that Vaut accepts for the live instances. For boots the right
        // boot goes first, then the left. An unknown type adds nothing.
        if (type == "hat")
        {
            if (poseChapeau.Vaut(hatInst)) sortie.Add(poseChapeau);
        }
        else if (type == "glasses")
        {
            if (poseLunettes.Vaut(glassesInst)) sortie.Add(poseLunettes);
        }
        else if (type == "boots")
        {
            if (poseBotteDroite.Vaut(bootRInst)) sortie.Add(poseBotteDroite);
            if (poseBotteGauche.Vaut(bootLInst)) sortie.Add(poseBotteGauche);
        }
    }

    private bool PoseDuTypeEnCache(string type, CosmeticPlacement placement)
    {
        // tamponDesPieces is a shared static buffer, so it is cleared both before it is filled and
        // after it is used.
        tamponDesPieces.Clear();
        AjouterLesPiecesDuType(type, tamponDesPieces);
        // With no pieces the result is false. Otherwise every piece needs an identity, a resolved
        // key and a cached entry.
        bool toutes = tamponDesPieces.Count > 0;
        for (int i = 0; toutes && i < tamponDesPieces.Count; i++)
        {
            CosmeticPlacementPiece piece = tamponDesPieces[i];
            ClePose cle;
            toutes = piece.identite != null
                && TrouverLaCle(piece.identite, piece.emplacement, placement, out cle)
                && posesEnCache.ContainsKey(cle);
        }
        tamponDesPieces.Clear();
        return toutes;
    }

    private void NoterUnePoseMontree(string type, CosmeticPlacement montree)
    {
        // Bumping seq marks this display as the newest event, so MontrerLeDernierFini will not
        // later replace it with an older finished result.
        if (filesDecoupees.Count == 0) return;
        FileDecoupee file = TrouverLaFile(gameObject, type);
        if (file == null) return;
        file.seqMontree = ++file.seq;
        if (file.enAttente && file.valeurEnAttente == montree) file.enAttente = false;
    }

    public static bool PoseDeCreationPreteOuDecoupee(GameObject porteur, CosmeticPieceGabarit gabarit, CosmeticPlacement placement)
    {
        // Returns true when creation may go ahead now: slicing is inactive, the template is
        // unusable or of another type, the source is refused, or every key is already cached.
        // Returns false while the pose is still pending.
        if (!CalculDecoupeActif || JournauxActifs || porteur == null || gabarit == null || !gabarit.Ok) return true;
        string type = gabarit.PieceType;
        if (type != "hat" && type != "glasses" && type != "boots") return true;
        // Boot templates are checked through PieceDroite when Piece is null.
        if (EstRefuse(porteur, type, gabarit.Piece != null ? gabarit.Piece : gabarit.PieceDroite)) return true;

        FileDecoupee file = TrouverLaFile(porteur, type);
        // A queue opened for another template cannot serve this one, so it is released.
        if (file != null && file.gabarit != gabarit)
        {
            LibererLaFile(file, "piece-changee");
            file = null;
        }

        bool tranche = PorteurTranche(porteur);
        ClePose[] cles;
        // When the keys cannot be resolved, the result depends only on PorteurTranche.
        if (!ClesDeLaCreation(porteur, file, gabarit, placement, out cles)) return !tranche;
        if (ToutesEnCache(cles)) return true;
        // A porteur for which PorteurTranche returns true gets false without a new queue being
        // opened here.
        if (tranche) return false;

        if (file == null)
        {
            file = new FileDecoupee
            {
                porteur = porteur,
                visible = porteur.GetComponent<CosmeticAttach>(),
                type = type,
                gabarit = gabarit,
            };
            filesDecoupees.Add(file);
            AssurerLaPompe();
        }
        DemanderALaFile(file, placement);
        return false;
    }

    private static bool ClesDeLaCreation(GameObject porteur, FileDecoupee file, CosmeticPieceGabarit gabarit,
        CosmeticPlacement placement, out ClePose[] cles)
    {
        cles = null;
        // Each identity is the generated-piece key, a slash, then the piece name. Example: key k
        // and a right boot named R give k/R in slot 3.
        string clef = ClefDePieceGeneree(gabarit);
        string type = gabarit.PieceType;
        CosmeticAttach visible = porteur.GetComponent<CosmeticAttach>();
        var trouvees = new List<ClePose>(2);
        if (type == "boots")
        {
            // Boots need both pieces; the right key is resolved first, then the left. Any key that
            // cannot be found makes the whole call return false with cles null.
            if (gabarit.PieceGauche == null || gabarit.PieceDroite == null) return false;
            if (!CleDuVisible(porteur, visible, file, clef + "/" + gabarit.PieceDroite.name, EmplacementBotteDroite, placement, trouvees)) return false;
            if (!CleDuVisible(porteur, visible, file, clef + "/" + gabarit.PieceGauche.name, EmplacementBotteGauche, placement, trouvees)) return false;
        }
        else
        {
            if (gabarit.Piece == null) return false;
            // Any type other than glasses uses the hat slot.
            int emplacement = type == "glasses" ? EmplacementLunettes : EmplacementChapeau;
            if (!CleDuVisible(porteur, visible, file, clef + "/" + gabarit.Piece.name, emplacement, placement, trouvees)) return false;
        }
        cles = trouvees.ToArray();
        return true;
    }

    private static bool CleDuVisible(GameObject porteur, CosmeticAttach visible, FileDecoupee file, string identite,
        int emplacement, CosmeticPlacement placement, List<ClePose> sortie)
    {
        ClePose cle;
        bool trouvee;
        // Picks where the porteur signature is kept: the visible component, else the queue, else a
        // local variable that is thrown away after the call.
        if (visible != null)
        {
            trouvee = TrouverLaCle(porteur, ReferenceDePose.Idle, ref visible.signatureDuPorteur, identite, emplacement, placement, out cle);
        }
        else if (file != null)
        {
            trouvee = TrouverLaCle(porteur, ReferenceDePose.Idle, ref file.signatureSansAttache, identite, emplacement, placement, out cle);
        }
        else
        {
            SignatureDePorteur signature = null;
            trouvee = TrouverLaCle(porteur, ReferenceDePose.Idle, ref signature, identite, emplacement, placement, out cle);
        }
        if (trouvee) sortie.Add(cle);
        return trouvee;
    }

    private static bool ToutesEnCache(ClePose[] cles)
    {
        for (int i = 0; i < cles.Length; i++)
        {
            if (!posesEnCache.ContainsKey(cles[i])) return false;
        }
        // An empty key array reports false, so an unresolved piece set never counts as cached.
        return cles.Length != 0;
    }

    private static void DemanderALaFile(FileDecoupee file, CosmeticPlacement valeur)
    {
        // The same value is already computing, so any newer pending value is dropped and the
        // in-flight result stands. Example: A in flight and B pending, then A asked again, leaves
        // only A.
        if (file.enVol && file.valeurEnVol == valeur)
        {
            file.enAttente = false;
            return;
        }
        // Asking again for the same pending value does not consume a new sequence number.
        if (file.enAttente && file.valeurEnAttente == valeur) return;
        file.enAttente = true;
        file.valeurEnAttente = valeur;
        // Otherwise the latest request replaces any earlier pending one.
        file.seqEnAttente = ++file.seq;
    }

    private static bool DemarrerLeSuivant(FileDecoupee file)
    {
        // Returns true while a calculation is running or has just been started, false otherwise.
        if (file.enVol) return true;
        if (!file.enAttente) return false;

        CosmeticPlacement valeur = file.valeurEnAttente;
        ClePose[] cles;
        // A pending value whose keys cannot be resolved releases the whole queue.
        if (!ClesDeLaFile(file, valeur, out cles))
        {
            LibererLaFile(file, "cle-introuvable");
            return false;
        }
        // Everything is already cached, so the request is marked finished without being launched.
        if (ToutesEnCache(cles))
        {
            file.enAttente = false;
            file.fini = true;
            file.valeurFinie = valeur;
            file.seqFinie = file.seqEnAttente;
            return false;
        }
        for (int i = 0; i < cles.Length; i++)
        {
            FileDecoupee autre;
            // A key that another queue is computing makes this queue wait, with its request still
            // pending, until that queue releases the key.
            if (calculsDecoupesParCle.TryGetValue(cles[i], out autre) && autre != file) return false;
        }

        file.enAttente = false;
        file.enVol = true;
        file.valeurEnVol = valeur;
        file.seqEnVol = file.seqEnAttente;
        file.clesEnVol = cles;
        // A fresh IssueDuCalculDecoupe is created, and the step state (pas and the last two step
        // times) is reset for the new calculation.
        file.issue = new IssueDuCalculDecoupe();
        file.pas = null;
        file.dernierPasMs = 0d;
        file.avantDernierPasMs = 0d;
        // Claiming every key stops other queues from starting the same poses.
        for (int i = 0; i < cles.Length; i++)
        {
            calculsDecoupesParCle[cles[i]] = file;
        }
        CalculsDecoupesLances++;
        PosesCalculees++;
        return true;
    }

    private static bool ClesDeLaFile(FileDecoupee file, CosmeticPlacement valeur, out ClePose[] cles)
    {
        cles = null;
        // Creation queues resolve their keys from the template; worn-piece queues go through their
        // visible component.
        if (file.gabarit != null) return ClesDeLaCreation(file.porteur, file, file.gabarit, valeur, out cles);

        CosmeticAttach visible = file.visible;
        if (visible == null) return false;

        tamponDesPieces.Clear();
        visible.AjouterLesPiecesDuType(file.type, tamponDesPieces);
        var trouvees = new List<ClePose>(2);
        bool toutes = tamponDesPieces.Count > 0;
        for (int i = 0; toutes && i < tamponDesPieces.Count; i++)
        {
            CosmeticPlacementPiece piece = tamponDesPieces[i];
            ClePose cle = default(ClePose);
            toutes = piece.identite != null && visible.TrouverLaCle(piece.identite, piece.emplacement, valeur, out cle);
            if (toutes) trouvees.Add(cle);
        }
        tamponDesPieces.Clear();
        cles = toutes ? trouvees.ToArray() : null;
        return toutes;
    }

    private static void DesinscrireLesCles(FileDecoupee file)
    {
        if (file.clesEnVol == null) return;
        for (int i = 0; i < file.clesEnVol.Length; i++)
        {
            FileDecoupee inscrite;
            // Removes only keys this queue still owns, so a claim another queue has made is not
            // taken away.
            if (calculsDecoupesParCle.TryGetValue(file.clesEnVol[i], out inscrite) && inscrite == file)
            {
                calculsDecoupesParCle.Remove(file.clesEnVol[i]);
            }
        }
        file.clesEnVol = null;
    }

    private static void Finir(FileDecoupee file)
    {
        // Runs before clesEnVol is cleared, since DesinscrireLesCles needs that array.
        DesinscrireLesCles(file);
        file.fini = true;
        // The in-flight value and sequence become the finished ones that MontrerLeDernierFini
        // compares against seqMontree.
        file.valeurFinie = file.valeurEnVol;
        file.seqFinie = file.seqEnVol;
        file.enVol = false;
        file.pas = null;
        file.issue = null;
        file.travail = null;
        file.tache = null;
        CalculsDecoupesFinis++;
    }

    private static string RaisonDInvalidite(FileDecoupee file)
    {
        // Returns null while the queue is still valid; otherwise the first matching reason is
        // returned.
        if (file.porteur == null) return "porteur-parti";
        if (!CalculDecoupeActif) return "decoupe-coupee";
        // The queue had an attach component on its ghost, but the ghost object is gone.
        if (file.attacheDuFantome != null && file.fantome == null) return "fantome-detruit";
        // Only a kept queue with nothing in flight or pending is released when its porteur is
        // inactive.
        if (file.garder && !file.enVol && !file.enAttente && !file.porteur.activeInHierarchy) return "porteur-cache";

        if (file.gabarit == null)
        {
            CosmeticAttach visible = file.visible;
            CosmeticPlacementPiece piece = visible != null ? visible.PieceDuType(file.type) : null;
            // A worn-piece queue stays valid only while the same piece instance is worn.
            if (piece == null || piece.instance != file.sourcePosee) return "piece-changee";
            return null;
        }

        CosmeticPieceGabarit gabarit = file.gabarit;
        // A template stays usable while Ok is set and its pieces exist: both boots for boots,
        // Piece otherwise.
        bool complet = gabarit.Ok && (file.type == "boots"
            ? gabarit.PieceGauche != null && gabarit.PieceDroite != null
            : gabarit.Piece != null);
        if (!complet) return "gabarit-libere";
        return null;
    }

    private static Transform RacineDesFantomes()
    {
        if (racineDesFantomes == null)
        {
            racineDesFantomes = new GameObject("SOLVEDEX_PorteursFantomes");
            // The root is inactive, so every ghost parented under it is inactive in the hierarchy.
            racineDesFantomes.SetActive(false);
            // DontDestroyOnLoad is a Play Mode call; outside Play Mode the root is marked DontSave
            // instead.
            if (Application.isPlaying)
            {
                DontDestroyOnLoad(racineDesFantomes);
            }
            else
            {
                racineDesFantomes.hideFlags = HideFlags.DontSave;
            }
        }
        return racineDesFantomes.transform;
    }

    private static void AssurerLaPompe()
    {
        // Outside Play Mode no pump object is created.
        if (!Application.isPlaying || pompeDesCalculsDecoupes != null) return;
        pompeDesCalculsDecoupes = new GameObject("SOLVEDEX_PompeDesPosesDecoupees");
        pompeDesCalculsDecoupes.hideFlags = HideFlags.HideInHierarchy;
        DontDestroyOnLoad(pompeDesCalculsDecoupes);
        pompeDesCalculsDecoupes.AddComponent<CosmeticPoseDecoupeePompe>();
    }

    internal static void RecopierLeVisageSurLesFantomes(CreatureFaceController visage)
    {
        for (int i = 0; i < filesDecoupees.Count; i++)
        {
            FileDecoupee file = filesDecoupees[i];
            if (file == null || file.fantome == null || file.porteur == null) continue;
            // Only ghosts of the porteur that owns this face controller are updated.
            if (!visage.transform.IsChildOf(file.porteur.transform)) continue;
            // Passes true so inactive children are searched too, because ghosts sit under the
            // inactive root. A shared ghost is copied once for each queue that holds it.
            CreatureFaceController visageDuFantome = file.fantome.GetComponentInChildren<CreatureFaceController>(true);
            if (visageDuFantome != null) visageDuFantome.RecopierLeVisageDe(visage);
        }
    }
}
