/*
 * Equips hat, glasses and boot pieces on a creature and keeps one live instance per slot, each
 * with the slug or identity it was posed from, so repeated requests for the same outfit can be
 * skipped. The public entry points find or add this component on the creature root, store the
 * avatar, then bring each slot to the requested state. A slot is filled from catalogue prefabs,
 * from the shared fallback pieces, or from a generated template. Static state holds a queue of
 * deferred replays, run under a per-frame budget, and the fallback prefabs, which are loaded once.
 * Hat seating chooses a downward sink from several measurements, limits it by guards, and then
 * lowers the piece along the body's up axis.
 */
using System;
using System.Diagnostics;
using SOLVEDEX;
using Refonte.Hermes;
using Unity.Profiling;
using UnityEngine;
using Debug=UnityEngine.Debug;

public partial class CosmeticAttach : MonoBehaviour
{
    /// <summary>
    /// Removes every queued replay whose key matches exactly (ordinal), including duplicates. The
    /// loop walks backwards so that RemoveAt never shifts an index it has yet to visit.
    /// </summary>
    internal static void AnnulerLeRejeuDiffere(string cle)
    {
        for (int i = rejeuxDifferes.Count - 1; i >= 0; i--)
        {
            if (string.Equals(rejeuxDifferes[i].cle, cle, StringComparison.Ordinal))
            {
                rejeuxDifferes.RemoveAt(i);
            }
        }
    }

    public static void AbandonnerTousLesRejeuxDifferes(string raison)
    {
        // An empty queue returns here, so the abandon counter and the last recorded reason keep
        // their values; a null reason is stored as an empty string.
        if (rejeuxDifferes.Count == 0)
        {
            return;
        }
        RejeuxDifferesAbandonnes += rejeuxDifferes.Count;
        rejeuxDifferes.Clear();
        DerniereLiberationDeFantome = raison ?? string.Empty;
    }

    public static void AvancerLesRejeuxDifferes()
    {
        // The loop runs at most as many times as the queue held on entry, so a replay queued by a
        // running replay waits for the next call.
        int ecartsPermis = rejeuxDifferes.Count;
        while (ecartsPermis-- > 0 && rejeuxDifferes.Count > 0)
        {
            ResteDuBudget();
            // The loop stops only when some time has already been used this frame
            // (consommeCetteImageMs above zero), so the first replay of a frame always runs even
            // if its estimate exceeds the budget. With budget 4 ms, 3 ms used and an estimate of
            // 1.5 ms, 4.5 > 4 and the loop stops.
            if (consommeCetteImageMs > 0.0 && consommeCetteImageMs + EstimationDuRejeuMs > BudgetDuCalculDecoupeMs)
            {
                break;
            }
            // A linear scan picks the lowest priorite and breaks ties by the lowest rang. With
            // priorities [2,1,1] and ranks [0,5,3], index 2 is chosen.
            int choisi = 0;
            for (int i = 1; i < rejeuxDifferes.Count; i++)
            {
                RejeuDiffere candidat = rejeuxDifferes[i];
                RejeuDiffere elu = rejeuxDifferes[choisi];
                if (candidat.priorite < elu.priorite || candidat.priorite == elu.priorite && candidat.rang < elu.rang)
                {
                    choisi = i;
                }
            }
            RejeuDiffere porteur = rejeuxDifferes[choisi];
            // The entry leaves the queue and is counted as played before it runs, so a replay that
            // throws is never retried.
            rejeuxDifferes.RemoveAt(choisi);
            RejeuxDifferesJoues++;
            try
            {
                porteur.jouer();
            }
            catch (Exception exception)
            {
                // A failure counts as played and also as abandoned, and only the exception type
                // name is logged. The loop then moves on to the next replay.
                RejeuxDifferesAbandonnes++;
                Debug.LogWarning("[CosmeticAttach] REJEU_DIFFERE_ECHOUE cle=" + porteur.cle + " raison=" + exception.GetType().Name + " consequence=tenue-reposee-au-point-sur-suivant");
            }
        }
    }

    /// <summary>
    /// Returns null and changes nothing when the root or the anchors are missing. An existing
    /// component is reused. A false flag leaves that slot as it is rather than clearing it.
    /// </summary>
    public static CosmeticAttach Equip(GameObject creatureRoot, CosmeticAnchors anchors, CreatureAvatar avatar, bool hat, bool glasses, bool boots)
    {
        if (creatureRoot == null || anchors == null)
        {
            return null;
        }
        EnsureLoaded();
        CosmeticAttach ca = creatureRoot.GetComponent<CosmeticAttach>();
        if (ca == null)
        {
            ca = creatureRoot.AddComponent<CosmeticAttach>();
        }
        ca.avatarRef = avatar;
        if (hat)
        {
            ca.EquipHat(anchors);
        }
        if (glasses)
        {
            ca.EquipGlasses(anchors);
        }
        if (boots)
        {
            ca.EquipBoots(anchors);
        }
        return ca;
    }

    /// <summary>
    /// Slugs are equipped in order. A later slug of the same type replaces an earlier one because
    /// EquipSlug clears the slot before posing. Null or empty entries are skipped inside EquipSlug.
    /// </summary>
    public static CosmeticAttach EquipBySlugs(GameObject creatureRoot, CosmeticAnchors anchors, CreatureAvatar avatar, params string[] slugs)
    {
        if (creatureRoot == null || anchors == null || slugs == null)
        {
            return null;
        }
        EnsureLoaded();
        CosmeticAttach ca = creatureRoot.GetComponent<CosmeticAttach>();
        if (ca == null)
        {
            ca = creatureRoot.AddComponent<CosmeticAttach>();
        }
        ca.avatarRef = avatar;
        for (int i = 0; i < slugs.Length; i++)
        {
            ca.EquipSlug(anchors, slugs[i]);
        }
        return ca;
    }

    /// <summary>
    /// Does nothing when the anchors or the slug are missing. A slug missing from the catalogue
    /// only logs a warning and leaves the current piece in place.
    /// </summary>
    public void EquipSlug(CosmeticAnchors anchors, string slug)
    {
        if (anchors == null || string.IsNullOrEmpty(slug))
        {
            return;
        }
        EnsureLoaded();
        CosmeticsCatalogEntry entry = CosmeticsCatalog.Find(slug);
        if (entry == null)
        {
            Debug.LogWarning("[CosmeticAttach] Slug '" + slug + "' absent du catalogue — aucune pièce posée.");
            return;
        }
        GameObject[] prefabs = CosmeticsCatalog.LoadPrefabs(slug);
        // When the catalogue has the entry but no prefabs, the slot gets the shared fallback
        // piece, yet the requested slug is still recorded. SlugPose then reports that slug, and a
        // later request for it is treated as already in place.
        if (prefabs == null)
        {
            ViderLeSlot(entry.type);
            EquipHistoricalFallback(anchors, entry.type);
            RetenirLeSlug(entry.type, slug);
            return;
        }
        // The pose identity combines the slug with the first prefab's instance id, or 0 when that
        // prefab is null. Slug "cap" with id 1234 gives "catalogue:cap#1234".
        identitePourLaPose = "catalogue:" + slug + "#" + ((prefabs.Length != 0 && prefabs[0] != null) ? prefabs[0].GetInstanceID() : 0);
        slugDuCataloguePourLaPose = slug;
        try
        {
            if (entry.type == "hat")
            {
                ViderLeSlot(entry.type);
                EquipHatPiece(anchors, prefabs[0]);
                RetenirLeSlug(entry.type, slug);
            }
            else if (entry.type == "glasses")
            {
                ViderLeSlot(entry.type);
                EquipGlassesPiece(anchors, prefabs[0]);
                RetenirLeSlug(entry.type, slug);
            }
            else if (entry.type == "boots")
            {
                // Boot sides are resolved before the slot is emptied.
                ResolveBootSides(prefabs, out GameObject left, out GameObject right);
                ViderLeSlot(entry.type);
                EquipBootPieces(anchors, left, right);
                RetenirLeSlug(entry.type, slug);
            }
            else
            {
                Debug.LogWarning("[CosmeticAttach] Slug '" + slug + "' : type '" + entry.type + "' sans ancre connue — pièce ignorée.");
            }
        }
        finally
        {
            // Both pose fields are reset in finally, so a throwing equip cannot leak its identity
            // into a later pose.
            identitePourLaPose = null;
            slugDuCataloguePourLaPose = null;
        }
    }

    /// <summary>
    /// Never returns null: a slot that is unset or of an unknown type reports an empty string.
    /// </summary>
    public string SlugPose(string type)
    {
        if (type == "hat")
        {
            return slugChapeau ?? string.Empty;
        }
        if (type == "glasses")
        {
            return slugLunettes ?? string.Empty;
        }
        if (type == "boots")
        {
            return slugChaussures ?? string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// Types other than hat, glasses and boots are ignored.
    /// </summary>
    void RetenirLeSlug(string type, string slug)
    {
        if (type == "hat")
        {
            slugChapeau = slug;
            return;
        }
        if (type == "glasses")
        {
            slugLunettes = slug;
            return;
        }
        if (type == "boots")
        {
            slugChaussures = slug;
        }
    }

    /// <summary>
    /// OublierLePlacement runs for every type, including unknown ones. For boots both sides are
    /// destroyed before RendreLesPieds is called.
    /// </summary>
    void ViderLeSlot(string type)
    {
        OublierLePlacement(type);
        if (type == "hat")
        {
            ClearSlot(ref hatInst);
            slugChapeau = string.Empty;
            return;
        }
        if (type == "glasses")
        {
            ClearSlot(ref glassesInst);
            slugLunettes = string.Empty;
            return;
        }
        if (type == "boots")
        {
            ClearSlot(ref bootLInst);
            ClearSlot(ref bootRInst);
            slugChaussures = string.Empty;
            RendreLesPieds();
        }
    }

    bool SlotOccupe(string type)
    {
        if (type == "hat")
        {
            return hatInst != null;
        }
        if (type == "glasses")
        {
            return glassesInst != null;
        }
        // Boots count as occupied when either side exists, so one surviving boot still blocks a
        // re-equip of the same slug.
        return type == "boots" && (bootLInst != null || bootRInst != null);
    }

    public static CosmeticAttach AppliquerLaTenuePipeline(GameObject creatureRoot, CosmeticAnchors anchors, CreatureAvatar avatar, string slugChapeauDemande, string slugLunettesDemande, string slugChaussuresDemande)
    {
        if (creatureRoot == null)
        {
            return null;
        }
        CosmeticAttach ca = creatureRoot.GetComponent<CosmeticAttach>();
        // The request counts as empty only when all three slugs are null or empty.
        bool videDemande = string.IsNullOrEmpty(slugChapeauDemande) && string.IsNullOrEmpty(slugLunettesDemande) && string.IsNullOrEmpty(slugChaussuresDemande);
        if (ca == null)
        {
            // A creature without the component is given one only when there is something to equip
            // and anchors to equip it on. Otherwise the call returns null and adds nothing.
            if (videDemande || anchors == null)
            {
                return null;
            }
            EnsureLoaded();
            ca = creatureRoot.AddComponent<CosmeticAttach>();
        }
        ca.avatarRef = avatar;
        // With an existing component and null anchors, slots can still be cleared, but nothing new
        // is equipped.
        ca.Reconcilier(anchors, "hat", slugChapeauDemande);
        ca.Reconcilier(anchors, "glasses", slugLunettesDemande);
        ca.Reconcilier(anchors, "boots", slugChaussuresDemande);
        return ca;
    }

    public static CosmeticAttach AppliquerLaTenueAvecPiecesGenerees(GameObject creatureRoot, CosmeticAnchors anchors, CreatureAvatar avatar, string slugChapeauDemande, string slugLunettesDemande, string slugChaussuresDemande, CosmeticPieceGabarit chapeauGenere, CosmeticPieceGabarit lunettesGenerees, CosmeticPieceGabarit chaussuresGenerees)
    {
        int aJour;
        return AppliquerLaTenueEtDireLesPiecesGenereesPosees(creatureRoot, anchors, avatar, slugChapeauDemande, slugLunettesDemande, slugChaussuresDemande, chapeauGenere, lunettesGenerees, chaussuresGenerees, out aJour);
    }

    /// <summary>
    /// The posees bitmask has bit 1 for hat, bit 2 for glasses and bit 4 for boots. A bit is set
    /// only when a generated piece was newly mounted by this call. A newly mounted hat with boots
    /// already in place gives 1.
    /// </summary>
    public static CosmeticAttach AppliquerLaTenueEtDireLesPiecesGenereesPosees(GameObject creatureRoot, CosmeticAnchors anchors, CreatureAvatar avatar, string slugChapeauDemande, string slugLunettesDemande, string slugChaussuresDemande, CosmeticPieceGabarit chapeauGenere, CosmeticPieceGabarit lunettesGenerees, CosmeticPieceGabarit chaussuresGenerees, out int posees)
    {
        posees = 0;
        // Without any generated template this delegates to the catalogue path, and posees stays 0.
        if (chapeauGenere == null && lunettesGenerees == null && chaussuresGenerees == null)
        {
            return AppliquerLaTenuePipeline(creatureRoot, anchors, avatar, slugChapeauDemande, slugLunettesDemande, slugChaussuresDemande);
        }
        if (creatureRoot == null)
        {
            return null;
        }
        CosmeticAttach cosmetic = creatureRoot.GetComponent<CosmeticAttach>();
        // Unlike the catalogue path, a missing component is added here even when every slug is
        // empty, as long as anchors exist.
        if (cosmetic == null)
        {
            if (anchors == null)
            {
                return null;
            }
            EnsureLoaded();
            cosmetic = creatureRoot.AddComponent<CosmeticAttach>();
        }
        cosmetic.avatarRef = avatar;
        if (cosmetic.ReconcilierUnType(anchors, "hat", slugChapeauDemande, chapeauGenere))
        {
            posees |= 1;
        }
        if (cosmetic.ReconcilierUnType(anchors, "glasses", slugLunettesDemande, lunettesGenerees))
        {
            posees |= 2;
        }
        if (cosmetic.ReconcilierUnType(anchors, "boots", slugChaussuresDemande, chaussuresGenerees))
        {
            posees |= 4;
        }
        return cosmetic;
    }

    public static string ClefDePieceGeneree(CosmeticPieceGabarit gabarit)
    {
        if (gabarit != null)
        {
            // The key is the prefix, then PieceId, then "@", then SceauDuPaquet. It is stored as
            // the slot's slug and later compared ordinally to spot a piece already in place.
            return PrefixeDePieceGeneree + gabarit.PieceId + "@" + gabarit.SceauDuPaquet;
        }
        return string.Empty;
    }

    bool ReconcilierUnType(CosmeticAnchors anchors, string type, string slugDemande, CosmeticPieceGabarit genere)
    {
        // A missing or not-Ok template falls back to catalogue reconciliation for this slot and
        // reports false.
        if (genere == null || !genere.Ok)
        {
            Reconcilier(anchors, type, slugDemande);
            return false;
        }
        // A template whose PieceType differs from the slot's type is not mounted. The slot follows
        // the catalogue slug instead.
        if (!string.Equals(genere.PieceType, type, StringComparison.Ordinal))
        {
            Debug.LogWarning("[CosmeticAttach] PIECE_GENEREE_TYPE_INATTENDU type=" + type + " gabarit=" + genere.PieceType + " action=emplacement-du-catalogue");
            Reconcilier(anchors, type, slugDemande);
            return false;
        }
        string identite = ClefDePieceGeneree(genere);
        // The same generated key on an occupied slot is a no-op and returns false, so posees
        // counts only new mounts.
        if (SlotOccupe(type) && string.Equals(SlugPose(type), identite, StringComparison.Ordinal))
        {
            return false;
        }
        // The slot is cleared before anchors are checked. With null anchors it is left empty, not
        // kept.
        if (SlotOccupe(type) || SlugPose(type).Length > 0)
        {
            ViderLeSlot(type);
        }
        if (anchors == null)
        {
            return false;
        }
        identitePourLaPose = identite;
        bool monte;
        try
        {
            // identitePourLaPose is visible during Monter and reset in finally even if it throws.
            monte = CosmeticPieceRuntimeFactory.Monter(genere, this, anchors);
        }
        finally
        {
            identitePourLaPose = null;
        }
        // The key is recorded only if Monter succeeded and the slot really holds an instance.
        // Otherwise the slot stays empty with an empty slug.
        if (monte && SlotOccupe(type))
        {
            RetenirLeSlug(type, identite);
            return true;
        }
        return false;
    }

    void Reconcilier(CosmeticAnchors anchors, string type, string slugDemande)
    {
        // An empty request clears the slot when it holds an instance or still has a recorded slug,
        // which drops a stale slug whose instance is gone.
        if (string.IsNullOrEmpty(slugDemande))
        {
            if (SlotOccupe(type) || SlugPose(type).Length > 0)
            {
                ViderLeSlot(type);
            }
            return;
        }
        // The slug is compared ignoring case, unlike the ordinal generated-key check. A recorded
        // slug whose instance has been destroyed fails SlotOccupe and is equipped again.
        if (SlotOccupe(type) && string.Equals(SlugPose(type), slugDemande, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (anchors == null)
        {
            return;
        }
        EquipSlug(anchors, slugDemande);
    }

    /// <summary>
    /// Matches the "_BootL" and "_BootR" name suffixes, with the last match winning. A missing side
    /// falls back to the first element (left) or the last element (right). A lone "X_BootR" prefab
    /// is therefore used for both feet.
    /// </summary>
    static void ResolveBootSides(GameObject[] prefabs, out GameObject left, out GameObject right)
    {
        left = null;
        right = null;
        for (int i = 0; i < prefabs.Length; i++)
        {
            if (!(prefabs[i] == null))
            {
                if (prefabs[i].name.EndsWith("_BootL", StringComparison.Ordinal))
                {
                    left = prefabs[i];
                }
                else if (prefabs[i].name.EndsWith("_BootR", StringComparison.Ordinal))
                {
                    right = prefabs[i];
                }
            }
        }
        if (left == null)
        {
            left = prefabs[0];
        }
        if (right == null)
        {
            right = prefabs[prefabs.Length - 1];
        }
    }

    /// <summary>
    /// Puts back the shared pieces loaded by EnsureLoaded.
    /// </summary>
    void EquipHistoricalFallback(CosmeticAnchors anchors, string type)
    {
        if (type == "hat")
        {
            EquipHat(anchors);
            return;
        }
        if (type == "glasses")
        {
            EquipGlasses(anchors);
            return;
        }
        if (type == "boots")
        {
            EquipBoots(anchors);
        }
    }

    void ClearSlot(ref GameObject inst)
    {
        if (inst == null)
        {
            return;
        }
        // The piece is deactivated first because Destroy only takes effect at the end of the frame
        // in play mode. Edit mode needs DestroyImmediate, since Destroy is not allowed outside
        // play mode.
        RetirerDuPorteur(inst);
        inst.SetActive(false);
        if (Application.isPlaying)
        {
            UnityEngine.Object.Destroy(inst);
        }
        else
        {
            UnityEngine.Object.DestroyImmediate(inst);
        }
        // Nulling the field makes SlotOccupe false at once, even before a deferred Destroy
        // completes.
        inst = null;
    }

    static GameObject PieceCosmetique(string nom)
    {
        // Passes both the registry address for the name and a Resources-style path under
        // "Refonte/Cosmetics/".
        return SolvedexRegistreDeContenu.Resoudre<GameObject>(SolvedexRegistreDeContenu.AdresseDeCosmetique(nom), "Refonte/Cosmetics/" + nom);
    }

    static void EnsureLoaded()
    {
        if (loadTried)
        {
            return;
        }
        // The flag is set before loading, so a failed load is never retried. Missing pieces stay
        // null, and the warning is logged only once.
        loadTried = true;
        piecePrefabHat = PieceCosmetique("Piece_Hat");
        piecePrefabGlasses = PieceCosmetique("Piece_Glasses");
        piecePrefabBootL = PieceCosmetique("Piece_BootL");
        piecePrefabBootR = PieceCosmetique("Piece_BootR");
        if (piecePrefabHat == null || piecePrefabGlasses == null || piecePrefabBootL == null || piecePrefabBootR == null)
        {
            Debug.LogWarning("[CosmeticAttach] Une ou plusieurs pièces cosmétiques introuvables (Resources/Refonte/Cosmetics) — lancer Tools ▸ Refonte ▸ Pipeline ▸ Rebuild Cosmetic Pieces, puis les déplacer/copier sous Assets/Resources/Refonte/Cosmetics.");
        }
    }

    public void EquipHat(CosmeticAnchors anchors)
    {
        EquipHatPiece(anchors, piecePrefabHat);
    }

    public void EquipHatPiece(CosmeticAnchors anchors, GameObject piecePrefab)
    {
        // The profiler scope is disposed in finally, so the sample closes even if the pose throws.
        ProfilerMarker.AutoScope trace = MarqueurDuChapeau.Auto();
        try
        {
            EquipHatPieceMesure(anchors, piecePrefab);
        }
        finally
        {
            trace.Dispose();
        }
    }

    void EquipHatPieceMesure(CosmeticAnchors anchors, GameObject piecePrefab)
    {
        TravailDePose travail = new TravailDePose();
        // The stepwise hat routine is drained inline with a fresh TravailDePose, so the hat is
        // posed before this call returns.
        DrainerEnLigne(EquiperLeChapeauPasAPas(anchors, piecePrefab, false), travail);
    }

    static void UprightHatPiece(GameObject inst, Transform anchor, Transform frame)
    {
        if (inst == null || anchor == null || frame == null)
        {
            return;
        }
        // The piece's up becomes the frame's up. Its forward becomes the anchor's forward
        // projected onto the plane perpendicular to that up.
        Vector3 axeCranien = frame.up;
        Vector3 axeCouronne = Vector3.ProjectOnPlane(anchor.forward, axeCranien);
        // When the anchor's forward is nearly parallel to the frame's up, the projection falls
        // below the noise threshold and the anchor's up is used instead. If that is degenerate
        // too, the rotation is left unchanged.
        if (axeCouronne.sqrMagnitude < BruitDeLaBorneEpaisse)
        {
            axeCouronne = Vector3.ProjectOnPlane(anchor.up, axeCranien);
            if (axeCouronne.sqrMagnitude < BruitDeLaBorneEpaisse)
            {
                return;
            }
        }
        inst.transform.rotation = Quaternion.LookRotation(axeCouronne.normalized, axeCranien);
    }

    void SeatHatOnSkull(CosmeticAnchors anchors, GameObject inst)
    {
        // Uses the avatar root as the fallback vertical frame, rights the piece, and discards the
        // sink, source and verdict. The piece is never treated as legacy here.
        SeatHatPiece(anchors, inst, ResolveBodyRenderer(), avatarRef != null ? avatarRef.root : null, true, out float _, out HatSeatSource _, out string _, false);
    }

    public static string NomDeSource(HatSeatSource source)
    {
        switch (source)
        {
            case HatSeatSource.ContratV7:
                return "contrat-v7";
            case HatSeatSource.Ellipsoide:
                return "ellipsoide";
            case HatSeatSource.Forfait:
                return "forfait";
            case HatSeatSource.SurfacePorteuse:
                return "surface-porteuse";
            case HatSeatSource.Perchee:
                return "perchee";
            default:
                // Any value not listed, including Aucune, maps to "aucune".
                return "aucune";
        }
    }

    public static bool SeatHatPiece(CosmeticAnchors anchors, GameObject inst, SkinnedMeshRenderer body, Transform repereDeSecours, bool redresserLaPiece, out float sink, out HatSeatSource source, out string verdict, bool pieceLegacy = false)
    {
        sink = 0f;
        source = HatSeatSource.Aucune;
        verdict = "aucune assiette (pièce ou ancres absentes)";
        // These static outputs are reset on every call, so they only describe the latest seating.
        // They stay 0 unless a perched seat survives the face cap.
        VideDeGardePerche = 0f;
        AssiseDAujourdhuiPerche = 0f;
        float espaceLiberePerche = float.NaN;
        float assiseDAujourdhuiPerchee = 0f;
        HatSeatSource sourceDAujourdhuiPerchee = HatSeatSource.Aucune;
        // Returns false, and leaves the piece where it was, only when the piece, the anchors or
        // the top anchor is missing, or when no vertical frame exists. Every other path lowers the
        // piece and returns true.
        if (inst == null || anchors == null || anchors.hatTop == null)
        {
            return false;
        }
        // The body's transform sets the vertical frame; the fallback transform is used only when
        // there is no body.
        Transform repere = (body != null) ? body.transform : repereDeSecours;
        if (repere == null)
        {
            verdict = "aucun repère vertical (ni corps skinné ni racine d'avatar)";
            LogHatFit(inst, anchors, 0f, 0, source, verdict);
            return false;
        }
        if (redresserLaPiece)
        {
            UprightHatPiece(inst, anchors.hatTop, repere);
        }
        // With a headwear lift and a body, a successful headwear seat is final and skips every
        // later guard. If it fails, the piece is raised by the lift before the skull is measured.
        if (body != null && anchors.hatHeadwearLift > 0f)
        {
            if (TrySeatOnHeadwear(anchors, inst, body, out sink, out int armureVoisinages, out string armureVerdict, 0f))
            {
                source = HatSeatSource.SurfacePorteuse;
                verdict = armureVerdict;
                inst.transform.position -= repere.up * sink;
                LogHatFit(inst, anchors, sink, armureVoisinages, source, verdict);
                return true;
            }
            inst.transform.position += repere.up * anchors.hatHeadwearLift;
        }
        if (!TryMeasureSkullContact(anchors, inst, body, out sink, out int croisements, out verdict))
        {
            // A failed skull measurement gives a flat sink of 0.35 × hatFitRadius, for example
            // 0.07 for a radius of 0.2. This path skips the rim solve and the face cap.
            sink = 0.35f * anchors.hatFitRadius;
            croisements = 0;
            source = HatSeatSource.Forfait;
            verdict = "REPLI forfaitaire (" + verdict + ")";
        }
        else
        {
            source = ((!anchors.headMeasuredFromContract) ? HatSeatSource.Ellipsoide : HatSeatSource.ContratV7);
            // The rim solve runs only for seat version 1 or above, and only without a headwear
            // lift. A perched seat is tried only when the crown is wider than the head and the hat
            // is not seated on the body mesh.
            if (anchors.hatSeatVersion >= 1 && !(anchors.hatHeadwearLift > 0f))
            {
                sink = SolveRimSeat(LastRimSeatMeasure, sink, out string verdictDuBord);
                verdict = verdictDuBord;
                if (!anchors.hatSeatOnBodyMesh && CouronnePlusLargeQueLaTete(LastRimSeatMeasure))
                {
                    if (TryAssisePerchee(anchors, inst, body, out float espaceLibre, out float assisePerchee, out int croisementsPerches, out string verdictPerche))
                    {
                        float assiseEglizee = BornerLAssisePerchee(sink, espaceLibre, assisePerchee, anchors.hatFitRadius, pieceLegacy, LastRimSeatMeasure, out bool refusePieceLegacy, out espaceLibre, out string verdictDuRabotage);
                        verdictPerche += verdictDuRabotage;
                        if (refusePieceLegacy)
                        {
                            verdict = verdict + " (perchée : montée refusée à une pièce legacy — " + verdictPerche + ")";
                        }
                        else if (assiseEglizee == sink)
                        {
                            verdict = verdict + " (perchée : assise inchangée — " + verdictPerche + ")";
                        }
                        else
                        {
                            // The sink and source from before perching are kept so that the
                            // face-cap check further down can restore them.
                            float assiseDaujourdhui = sink;
                            assiseDAujourdhuiPerchee = sink;
                            sourceDAujourdhuiPerchee = source;
                            sink = assiseEglizee;
                            source = HatSeatSource.Perchee;
                            espaceLiberePerche = espaceLibre;
                            croisements = croisementsPerches;
                            verdict = verdict + " ⭐ PERCHÉE : " + verdictPerche + " — assise " + assiseDaujourdhui.ToString("F4") + " → " + sink.ToString("F4") + " u";
                        }
                    }
                    else
                    {
                        verdict = verdict + " (perchée refusée : " + verdictPerche + ")";
                    }
                }
            }
            if (anchors.hatSeatOnBodyMesh && !(anchors.hatHeadwearLift > 0f))
            {
                float piedEnAir;
                string verdictDuPied;
                // A seat counts as attested only when a reference depth exists and the current
                // reference is the saved pose.
                bool assiseAttestee = profondeurDeReference > 0 && referenceCourante == ReferenceDePose.PoseSauvee;
                bool maillageMesure = false;
                if (assiseAttestee && anchors.hatSeatIgnoresThinParts)
                {
                    // With an attested seat and thin parts ignored, the thick-surface measurement
                    // can only deepen the sink, and never beyond hatFitRadius.
                    if (TrySeatOnHeadwear(anchors, inst, body, out float assiseEpaisseMesurable, out int _, out verdictDuPied, anchors.hatFitRadius) && assiseEpaisseMesurable > sink)
                    {
                        float assiseAuPond = sink;
                        sink = Mathf.Min(assiseEpaisseMesurable, anchors.hatFitRadius);
                        verdict = verdict + " ⭐ SOMMET FIN IGNORÉ : assise sur le corps, descendue de " + (sink - assiseAuPond).ToString("F4") + " u de plus (" + verdictDuPied + ")";
                    }
                }
                else if (TryEcartAuMaillage(anchors, inst, body, out piedEnAir, out verdictDuPied))
                {
                    maillageMesure = true;
                    // Otherwise a measured gap under the piece lowers it only when the gap exceeds
                    // the sink by more than 5% of the radius. Never raised. With sink 0.02, gap
                    // 0.05 and radius 0.2, the margin 0.03 exceeds 0.01, so the sink becomes 0.05.
                    if (piedEnAir - sink > 0.05f * anchors.hatFitRadius)
                    {
                        float assiseAuContact = sink;
                        sink = Mathf.Max(sink, Mathf.Min(piedEnAir, anchors.hatFitRadius));
                        verdict = verdict + " ⭐ SOMMET FIN : la pièce flottait de " + (piedEnAir - assiseAuContact).ToString("F4") + " u au-dessus du maillage, descendue de " + (sink - assiseAuContact).ToString("F4") + " u de plus (" + verdictDuPied + ")";
                    }
                }
                // maillageMesure is set only in the gap branch, so this extra drop applies to an
                // attested seat that does not ignore thin parts. It is capped at hatFitRadius.
                if (assiseAttestee && anchors.hatThinSummitDrop > 0f && maillageMesure)
                {
                    float assiseAvant = sink;
                    sink = Mathf.Min(sink + anchors.hatThinSummitDrop, anchors.hatFitRadius);
                    verdict = verdict + " ⭐ SOMMET FIN MOBILE : descendue de " + (sink - assiseAvant).ToString("F4") + " u de plus";
                }
            }
            // The face cap applies to every measured path, including perched and thin-summit
            // results. A non-null verdict means the sink was reduced.
            sink = CapSinkAtFaceTop(LastRimSeatMeasure, sink, out string plafondDeBande);
            if (plafondDeBande != null)
            {
                verdict = verdict + plafondDeBande + " [porteur " + repere.root.name + "]";
            }
            if (source == HatSeatSource.Perchee)
            {
                // If capping the perched sink gives the same value as capping the earlier sink,
                // perching had no effect and the earlier source is restored. Otherwise the
                // leftover gap and the capped earlier sink are published.
                if (sink == CapSinkAtFaceTop(LastRimSeatMeasure, assiseDAujourdhuiPerchee, out string _))
                {
                    source = sourceDAujourdhuiPerchee;
                    verdict = verdict + " (perchée sans effet : la garde de visage rend l'assise d'aujourd'hui)";
                }
                else
                {
                    VideDeGardePerche = Mathf.Max(0f, espaceLiberePerche - sink);
                    AssiseDAujourdhuiPerche = CapSinkAtFaceTop(LastRimSeatMeasure, assiseDAujourdhuiPerchee, out string _);
                }
            }
        }
        // The sink is applied along the vertical frame's up axis, not along world up.
        inst.transform.position -= repere.up * sink;
        LogHatFit(inst, anchors, sink, croisements, source, verdict);
        return true;
    }

    /// <summary>
    /// Returns the first-contact sink unchanged when the skull radii are degenerate, when the face
    /// guard was not measured, or when the crown is at least as wide as the skull's widest section.
    /// In each of these cases no rim seat can be computed.
    /// </summary>
    public static float SolveRimSeat(RimSeatMeasure m, float firstContactSink, out string verdict)
    {
        float ry = m.skullRadii.y;
        float rcote = Mathf.Max(m.skullRadii.x, m.skullRadii.z);
        if (ry <= 0.0001f || rcote <= 0.0001f)
        {
            verdict = "assise par PREMIER CONTACT (régime 1 REFUSÉ : ellipsoïde de crâne dégénéré rx/ry/rz=" + m.skullRadii.x.ToString("F4") + "/" + ry.ToString("F4") + "/" + m.skullRadii.z.ToString("F4") + ")";
            return firstContactSink;
        }
        if (!m.faceGuardMeasured)
        {
            verdict = "assise par PREMIER CONTACT (régime 1 REFUSÉ : garde de zone faciale NON mesurée — un enfoncement non gardé descendrait sur les yeux)";
            return firstContactSink;
        }
        // q is the rim radius divided by the widest horizontal skull radius.
        float q = m.rimRadius / rcote;
        if (CouronnePlusLargeQueLaTete(m))
        {
            verdict = "assise par PREMIER CONTACT (régime 1 SANS OBJET : couronne R=" + m.rimRadius.ToString("F4") + " u ≥ section la plus large du crâne " + rcote.ToString("F4") + " u — le bord ne rencontre le flanc à AUCUNE hauteur, aucune assise de bord n'existe à viser)";
            return firstContactSink;
        }
        // The flèche is how far below the dome top the ellipsoid narrows to the rim's width. With
        // ry 0.1, a widest radius of 0.1 and a rim of 0.06, q is 0.6, the square root is 0.8, and
        // the flèche is 0.02.
        float fleche = ry * (1f - Mathf.Sqrt(Mathf.Max(0f, 1f - q * q)));
        float sommetDome = m.skullCenter.y + ry - fleche;
        // This is the sink that brings the rim's bottom down to that level. With a skull centre at
        // 1.0, the dome level is 1.08; a rim bottom at 1.12 gives 0.04. A first contact of 0.03
        // then leaves a gap (bâillement) of 0.01.
        float assiseDuBord = m.rimBottomY - sommetDome;
        float baillement = Mathf.Max(0f, assiseDuBord - firstContactSink);
        float vise = assiseDuBord + CurvatureSinkMul * baillement;
        float plafondEquateur = m.rimBottomY - m.skullCenter.y;
        float plafondPiece = MaxSinkPieceHeightFraction * m.pieceHeight;
        float plafondVisage = m.frontBottomY - m.faceTopY;
        // The target is capped by the equator (the rim never goes below the skull centre), by a
        // fraction of the piece height, and by the face band.
        float plafond = Mathf.Min(vise, Mathf.Min(plafondEquateur, Mathf.Min(plafondPiece, plafondVisage)));
        // The retained sink is never below first contact, even when every cap asks for less.
        float retenu = Mathf.Max(firstContactSink, plafond);
        string cause;
        // Causes are tried in order: floor, no guard applied, face, piece height, then equator.
        // Approximately finds which cap won, so a tie between the face and piece caps is credited
        // to the face.
        if (retenu <= firstContactSink + BruitDeLaBorneEpaisse && vise > firstContactSink + BruitDeLaBorneEpaisse)
        {
            cause = "PLANCHER premier contact (toutes les gardes demandaient moins)";
        }
        else if (retenu >= vise - BruitDeLaBorneEpaisse)
        {
            cause = "aucune garde n'a mordu";
        }
        else if (Mathf.Approximately(plafond, plafondVisage))
        {
            cause = "GARDE ZONE DE VISAGE (le bord s'arrête au haut du visage, " + m.faceTopY.ToString("F4") + ")";
        }
        else if (Mathf.Approximately(plafond, plafondPiece))
        {
            cause = "GARDE HAUTEUR DE PIÈCE (" + MaxSinkPieceHeightFraction.ToString("F2") + " × " + m.pieceHeight.ToString("F4") + " u)";
        }
        else
        {
            cause = "ÉQUATEUR du crâne (le bord ne descend pas sous la section la plus large)";
        }
        verdict = "assise du BORD (régime " + 1 + ") : couronne R=" + m.rimRadius.ToString("F4") + " u sur une section la plus large de " + rcote.ToString("F4") + " u (q=" + q.ToString("F3") + ", flèche du dôme " + fleche.ToString("F4") + " u) ⇒ assise du bord " + assiseDuBord.ToString("F4") + " u, bâillement " + baillement.ToString("F4") + " u, marge de courbure " + (CurvatureSinkMul * baillement).ToString("F4") + " u ⇒ visé " + vise.ToString("F4") + " u, RETENU " + retenu.ToString("F4") + " u — " + cause + " [premier contact " + firstContactSink.ToString("F4") + " u ; plafonds : équateur " + plafondEquateur.ToString("F4") + ", pièce " + plafondPiece.ToString("F4") + ", visage " + plafondVisage.ToString("F4") + "]";
        return retenu;
    }

    public static float CapSinkAtFaceTop(RimSeatMeasure m, float sink, out string capVerdict)
    {
        capVerdict = null;
        if (!m.faceGuardMeasured)
        {
            return sink;
        }
        // The cap is the distance from the front bottom down to the top of the face. With 1.12 and
        // 1.09 the cap is 0.03, so a sink of 0.05 is reduced to 0.03. A negative cap gives 0.
        float plafond = m.frontBottomY - m.faceTopY;
        float enfoncementTenu = Mathf.Max(0f, Mathf.Min(sink, plafond));
        // A reduction within the noise threshold returns the input sink unchanged with a null
        // verdict. A negative sink is also returned unchanged.
        if (enfoncementTenu >= sink - BruitDeLaBorneEpaisse)
        {
            return sink;
        }
        capVerdict = " ⛔ GARDE DE VISAGE (chemin COMMUN) : enfoncement ramené de " + sink.ToString("F4") + " u à " + enfoncementTenu.ToString("F4") + " u (−" + (sink - enfoncementTenu).ToString("F4") + " u) — le bord serait descendu à " + (m.frontBottomY - sink).ToString("F4") + " pour un haut de bande faciale à " + m.faceTopY.ToString("F4") + " [bas avant " + m.frontBottomY.ToString("F4") + ", plafond de visage " + plafond.ToString("F4") + " u]";
        return enfoncementTenu;
    }

    SkinnedMeshRenderer ResolveBodyRenderer()
    {
        return ResolveBodyRenderer(base.gameObject, avatarRef);
    }

    public static SkinnedMeshRenderer ResolveBodyRenderer(GameObject porteur, CreatureAvatar avatar)
    {
        // The avatar's body renderer wins whenever it is set.
        if (avatar != null && avatar.bodyRenderer != null)
        {
            return avatar.bodyRenderer;
        }
        if (porteur == null)
        {
            return null;
        }
        // Otherwise the chosen renderer is the skinned mesh with the most vertices under the
        // carrier, counting inactive children. The face controller's renderer and meshless
        // renderers are excluded. On a tie the first one found is kept, and null is returned when
        // there is no candidate.
        CreatureFaceController face = porteur.GetComponentInChildren<CreatureFaceController>(true);
        Renderer faceRenderer = (face != null) ? face.Renderer : null;
        SkinnedMeshRenderer[] candidats = porteur.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        SkinnedMeshRenderer corps = null;
        int sommetsMax = 0;
        for (int i = 0; i < candidats.Length; i++)
        {
            if (!(candidats[i] == null) && !(candidats[i].sharedMesh == null) && !(candidats[i] == faceRenderer))
            {
                int sommets = candidats[i].sharedMesh.vertexCount;
                if (sommets > sommetsMax)
                {
                    sommetsMax = sommets;
                    corps = candidats[i];
                }
            }
        }
        return corps;
    }
}
