/*
 * Equips boot pieces on the foot anchors, scaling each instance to its anchor's fit radius. When
 * pose computation is permitted, it either replays cached poses or computes and stores new ones.
 * After equipping, it measures how much of the foot the boot sole's lowest points reach on a grid,
 * and turns off rendering of skinned foot meshes that a covering boot should hide, caching that
 * verdict per mesh. Slicing tosses the hat and glasses as loose debris, and respawning re-equips
 * them. Geometry helpers measure glasses temples and the face plate, and a block of static tuning
 * values and caches is shared by every instance.
 */
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

/// <summary>
/// Modular cosmetic equip: instantiates a cosmetic prefab as a child of its
/// anchor, scales it to the anchor's fit radius, and hides (without
/// destroying) the natural foot meshes that a boot sole fully covers.
/// </summary>
public partial class CosmeticAttach : MonoBehaviour
{
    /// <summary>
    /// Per-slot pose records. The boot records are checked with Vaut against the new instance, then
    /// stamped with the piece identity and slot number before being stored.
    /// </summary>
    private readonly CosmeticPlacementPiece poseChapeau = new CosmeticPlacementPiece();
    private readonly CosmeticPlacementPiece poseLunettes = new CosmeticPlacementPiece();
    private readonly CosmeticPlacementPiece poseBotteGauche = new CosmeticPlacementPiece();
    private readonly CosmeticPlacementPiece poseBotteDroite = new CosmeticPlacementPiece();

    /// <summary>
    /// Hat and glasses slugs are reset to empty when OnCreatureSliced tosses those pieces.
    /// </summary>
    private string slugChapeau = string.Empty;
    private string slugLunettes = string.Empty;
    private string slugChaussures = string.Empty;

    /// <summary>
    /// Les rendus de pieds masqués par la chaussure portée : on ne coupe que
    /// leur rendu (forceRenderingOff), pas le GameObject. Rendus visibles à
    /// nouveau avant chaque nouveau masquage et à la destruction.
    /// </summary>
    [System.NonSerialized]
    private readonly List<Renderer> piedsMasques = new List<Renderer>();

    /// <summary>
    /// Null gives false. Otherwise reports whether this component is the one that turned the
    /// renderer off; the list lookup is linear.
    /// </summary>
    public bool MasqueCePied(Renderer rendu)
    {
        return rendu != null && piedsMasques.Contains(rendu);
    }

    /// <summary>
    /// Turns rendering back on for every hidden foot that still exists. Unity's overloaded == makes
    /// destroyed renderers compare equal to null, so they are skipped. The list is emptied in every
    /// case.
    /// </summary>
    private void RendreLesPieds()
    {
        for (int i = 0; i < piedsMasques.Count; i++)
        {
            if (piedsMasques[i] != null)
                piedsMasques[i].forceRenderingOff = false;
        }
        piedsMasques.Clear();
    }

    /// <summary>
    /// Nombre de rendus de pieds actuellement masqués par les chaussures.
    /// </summary>
    public int PiedsMasques
    {
        get { return piedsMasques.Count; }
    }

    /// <summary>
    /// Without this, feet hidden through forceRenderingOff would stay invisible after the component
    /// that hid them is gone.
    /// </summary>
    private void OnDestroy()
    {
        RendreLesPieds();
    }

    /// <summary>
    /// Uses the prefabs stored on the component rather than explicit ones.
    /// </summary>
    public void EquipBoots(CosmeticAnchors anchors)
    {
        EquipBootPieces(anchors, piecePrefabBootL, piecePrefabBootR);
    }

    /// <summary>
    /// The whole equip, including foot hiding, is timed under the boots profiler marker.
    /// </summary>
    public void EquipBootPieces(
        CosmeticAnchors anchors,
        GameObject leftPrefab,
        GameObject rightPrefab)
    {
        using (MarqueurDesChaussures.Auto())
        {
            EquipBootPiecesMesure(anchors, leftPrefab, rightPrefab);
            // Feet are judged only after both boots are attached, because MasquerLePiedSous
            // inspects the boot instances themselves.
            if (CalculDePosePermis)
                MasquerLesPiedsQueLaSemelleNePortePas(anchors);
        }
    }

    /// <summary>
    /// A side is placed only when it has no boot yet, its anchor exists and its prefab is set, so a
    /// worn boot is never replaced here. There are three paths: plain attach, replay from cache, or
    /// compute and store.
    /// </summary>
    private void EquipBootPiecesMesure(CosmeticAnchors anchors, GameObject leftPrefab, GameObject rightPrefab)
    {
        if (anchors == null)
            return;
        bool poserGauche = bootLInst == null && anchors.feetLeft != null && leftPrefab != null;
        bool poserDroite = bootRInst == null && anchors.feetRight != null && rightPrefab != null;
        // Without permission to compute, boots are attached and scaled but no pose is looked up,
        // replayed or stored.
        if (!CalculDePosePermis)
        {
            if (poserGauche)
                bootLInst = Attach(leftPrefab, anchors.feetLeft, anchors.feetLeftFitRadius, BootScaleMul);
            if (poserDroite)
                bootRInst = Attach(rightPrefab, anchors.feetRight, anchors.feetRightFitRadius, BootScaleMul);
            return;
        }

        string identiteGauche = poserGauche ? IdentiteDeLaPiece(leftPrefab) : null;
        string identiteDroite = poserDroite ? IdentiteDeLaPiece(rightPrefab) : null;
        ClePose cleGauche = default(ClePose);
        ClePose cleDroite = default(ClePose);
        // The code passes slot 2 for the left boot and 3 for the right. The same numbers are later
        // written to emplacement and passed to RejouerSurLaPiece, so they must stay in step.
        bool aCleGauche = poserGauche && this.TrouverLaCle(identiteGauche, 2, vouluChaussures, out cleGauche);
        bool aCleDroite = poserDroite && this.TrouverLaCle(identiteDroite, 3, vouluChaussures, out cleDroite);
        PoseEnCache poseGauche = null;
        PoseEnCache poseDroite = null;
        SolderLeCalculDecoupeEnVol(aCleGauche, cleGauche);
        SolderLeCalculDecoupeEnVol(aCleDroite, cleDroite);

        // Les deux poses sont connues : on les rejoue sans recalculer.
        if ((poserGauche || poserDroite)
            && (!poserGauche || TrouverLaPose(aCleGauche, cleGauche, out poseGauche))
            && (!poserDroite || TrouverLaPose(aCleDroite, cleDroite, out poseDroite)))
        {
            if (poserGauche)
            {
                // The instance must exist before replay, since the recorded pose is applied to it.
                bootLInst = Attach(leftPrefab, anchors.feetLeft, anchors.feetLeftFitRadius, BootScaleMul);
                RejouerSurLaPiece(poseBotteGauche, bootLInst, CosmeticPlacementKind.Chaussures, poseGauche, vouluChaussures, identiteGauche, 2);
            }
            if (poserDroite)
            {
                bootRInst = Attach(rightPrefab, anchors.feetRight, anchors.feetRightFitRadius, BootScaleMul);
                RejouerSurLaPiece(poseBotteDroite, bootRInst, CosmeticPlacementKind.Chaussures, poseDroite, vouluChaussures, identiteDroite, 3);
            }
            // Returning here skips ApresLaPoseDesChaussures and the storing step.
            return;
        }

        // Stays false if OuvrirLeCalcul throws, so the finally block is told nothing was opened.
        bool calculOuvert = false;
        bool calculPermis = false;
        try
        {
            calculPermis = this.OuvrirLeCalcul(out calculOuvert);
            if (poserGauche)
                bootLInst = Attach(leftPrefab, anchors.feetLeft, anchors.feetLeftFitRadius, BootScaleMul);
            if (poserDroite)
                bootRInst = Attach(rightPrefab, anchors.feetRight, anchors.feetRightFitRadius, BootScaleMul);
            ApresLaPoseDesChaussures(anchors);
        }
        finally
        {
            // Closes the computation even when Attach or ApresLaPoseDesChaussures throws.
            FermerLeCalcul(calculOuvert);
        }

        // Only a pose that Vaut confirms for this very instance is stamped. It goes into the cache
        // only when a key was found and OuvrirLeCalcul permitted the computation.
        if (poserGauche && poseBotteGauche.Vaut(bootLInst))
        {
            poseBotteGauche.identite = identiteGauche;
            poseBotteGauche.emplacement = 2;
            if (aCleGauche && calculPermis)
                RangerLaPoseCalculee(cleGauche, poseBotteGauche, placementPoseBotteGauche, false, 0f, 0f);
        }
        if (poserDroite && poseBotteDroite.Vaut(bootRInst))
        {
            poseBotteDroite.identite = identiteDroite;
            poseBotteDroite.emplacement = 3;
            if (aCleDroite && calculPermis)
                RangerLaPoseCalculee(cleDroite, poseBotteDroite, placementPoseBotteDroite, false, 0f, 0f);
        }
    }

    /// <summary>
    /// Spawns the prefab under the anchor with local coordinates, forces it active, zeroes its
    /// local offset and rotation, applies a uniform scale, and registers it with the wearer.
    /// </summary>
    private GameObject Attach(GameObject piecePrefab, Transform anchor, float fitRadius, float scaleMul)
    {
        GameObject inst = Instantiate(piecePrefab, anchor, false);
        if (!inst.activeSelf)
            inst.SetActive(true);
        inst.transform.localPosition = Vector3.zero;
        inst.transform.localRotation = Quaternion.identity;
        CosmeticPieceInfo info = inst.GetComponent<CosmeticPieceInfo>();
        float rayonNaturel = info != null ? info.naturalRadius : 0.5f;
        // The target radius is divided by the natural radius. Example: fitRadius 0.3,
        // naturalRadius 0.5 and scaleMul 1.9 give 0.3 / 0.5 × 1.9 = 1.14. A fitRadius of 0.001 or
        // less falls back to the natural radius, which leaves just scaleMul when that radius is at
        // least 0.01. Without CosmeticPieceInfo, 0.5 is assumed, and the 0.01 floor prevents
        // division by zero.
        float echelle = (fitRadius > 0.001f ? fitRadius : rayonNaturel) / Mathf.Max(0.01f, rayonNaturel) * scaleMul;
        inst.transform.localScale = Vector3.one * echelle;
        DeclarerAuPorteur(inst);
        return inst;
    }

    /// <summary>
    /// Calls GetComponent on every access and is null when no Character sits on this object.
    /// </summary>
    private Character Porteur
    {
        get { return GetComponent<Character>(); }
    }

    /// <summary>
    /// Does nothing when there is no Character or no instance.
    /// </summary>
    private void DeclarerAuPorteur(GameObject inst)
    {
        Character porteur = Porteur;
        if (porteur != null && inst != null)
            porteur.RegisterCosmeticPiece(inst);
    }

    private void RetirerDuPorteur(GameObject inst)
    {
        Character porteur = Porteur;
        if (porteur != null && inst != null)
            porteur.UnregisterCosmeticPiece(inst);
    }

    /// <summary>
    /// Only the hat and glasses are thrown off; boots stay attached.
    /// </summary>
    public void OnCreatureSliced(Vector3 worldDir)
    {
        DetachAndToss(ref hatInst, worldDir);
        DetachAndToss(ref glassesInst, worldDir);
        slugChapeau = string.Empty;
        slugLunettes = string.Empty;
    }

    /// <summary>
    /// Empties the hat, glasses and boots slots by name through ViderLeSlot.
    /// </summary>
    public void ClearAllSlots()
    {
        ViderLeSlot("hat");
        ViderLeSlot("glasses");
        ViderLeSlot("boots");
    }

    public bool HasAnyPiece
    {
        get { return hatInst != null || glassesInst != null || bootLInst != null || bootRInst != null; }
    }

    /// <summary>
    /// Re-equips the hat or glasses only when its instance is gone but its prefab is still set,
    /// which is the state DetachAndToss leaves after slicing. Boots are not touched here.
    /// </summary>
    public void ResetAfterRespawn(CosmeticAnchors anchors)
    {
        bool remettreChapeau = hatInst == null && piecePrefabHat != null;
        bool remettreLunettes = glassesInst == null && piecePrefabGlasses != null;
        if (remettreChapeau)
            EquipHat(anchors);
        if (remettreLunettes)
            EquipGlasses(anchors);
    }

    /// <summary>
    /// The piece is unregistered before it is unparented. SetParent(null, true) keeps its world
    /// pose so it flies off from where it was. Nulling through ref makes HasAnyPiece and
    /// ResetAfterRespawn treat the slot as empty.
    /// </summary>
    private void DetachAndToss(ref GameObject inst, Vector3 worldDir)
    {
        if (inst == null)
            return;
        RetirerDuPorteur(inst);
        inst.transform.SetParent(null, true);
        inst.AddComponent<CosmeticTossDebris>().Launch(worldDir);
        inst = null;
    }

    /// <summary>
    /// La fraction des cases du pied (grille de 18 × 18, huit cases par rayon
    /// de la pièce ramené à sa taille naturelle) dont le point le plus bas
    /// touche le sol de la silhouette, à 10 % du rayon près.
    /// 1 quand rien n'est mesurable.
    /// </summary>
    public static float PartDuPiedPorteeParLaSemelle(
        System.Collections.Generic.List<Vector3> silhouette,
        float naturalRadius,
        float bootScaleMul)
    {
        // Returning 1 means fully covered, so callers treat an unmeasurable boot as one that does
        // not hide the foot.
        if (silhouette == null || silhouette.Count == 0
            || naturalRadius <= 1e-5f || bootScaleMul <= 1e-5f)
            return 1f;
        // The radius is converted back to unscaled size. Example: naturalRadius 0.5 and
        // BootScaleMul 1.9 give echelle ≈ 0.263 and a cell size pas ≈ 0.0329.
        float echelle = naturalRadius / bootScaleMul;
        float pas = echelle / 8f;
        const int cotes = 18;
        float[] gabarit = new float[cotes * cotes];
        for (int i = 0; i < gabarit.Length; i++)
            gabarit[i] = float.PositiveInfinity;
        // The floor is taken over every point, including those the disc test below rejects.
        float plancher = float.PositiveInfinity;
        for (int i = 0; i < silhouette.Count; i++)
        {
            Vector3 p = silhouette[i];
            if (p.y < plancher)
                plancher = p.y;
            float d = p.x * p.x + p.z * p.z;
            // Points outside the disc of radius echelle in XZ are ignored for the grid.
            if (d > echelle * echelle)
                continue;
            // The cell index is floor(x / pas) + 9, clamped to 0..17. Example: x = 0 gives 9; x =
            // −echelle gives −8 + 9 = 1; x just under echelle gives 7 + 9 = 16. The clamp only
            // matters at the edges.
            int colonne = Mathf.Clamp(Mathf.FloorToInt(p.x / pas) + 8 + 1, 0, cotes - 1);
            int indice = Mathf.Clamp(Mathf.FloorToInt(p.z / pas) + 8 + 1, 0, cotes - 1) * cotes + colonne;
            if (p.y < gabarit[indice])
                gabarit[indice] = p.y;
        }
        int droits = 0;
        int par = 0;
        // A cell counts as touching if its lowest point is within 10 % of echelle above the
        // overall floor.
        float trace = plancher + 0.1f * echelle;
        for (int i = 0; i < gabarit.Length; i++)
        {
            if (float.IsPositiveInfinity(gabarit[i]))
                continue;
            droits++;
            if (gabarit[i] <= trace)
                par++;
        }
        // Returns touching cells over occupied cells. Example: 40 occupied cells with 3 touching
        // give 0.075. With no occupied cell it returns 1.
        return droits == 0 ? 1f : (float)par / droits;
    }

    /// <summary>La semelle posée couvre-t-elle assez peu le pied pour qu'on
    /// doive le masquer ? Jamais pour une sandale.</summary>
    public static bool LaChaussureMasqueLePied(GameObject botte)
    {
        // Returns false for null, for a "sandale" shape, and when no low silhouette can be
        // sampled. Otherwise it hides the foot when under 10 % of the grid cells touch the floor.
        if (botte == null)
            return false;
        CosmeticPieceInfo info = botte.GetComponent<CosmeticPieceInfo>();
        if (info != null && info.forme == "sandale")
            return false;
        UnityEngine.Vector3 bout;
        CosmeticPieceSamples.Source source;
        string verdict;
        // A static list is shared across all calls to receive the sampled silhouette.
        System.Collections.Generic.List<UnityEngine.Vector3> tampon = TamponDeLaSilhouette;
        if (!CosmeticPieceSamples.TrySilhouetteBasse(botte, tampon, out bout, out source, out verdict))
            return false;
        float rayonNaturel = info != null ? info.naturalRadius : 0.5f;
        return PartDuPiedPorteeParLaSemelle(tampon, rayonNaturel, BootScaleMul) < 0.1f;
    }

    /// <summary>
    /// Every previously hidden foot is restored first, so a boot change never leaves feet hidden by
    /// the old boot.
    /// </summary>
    private void MasquerLesPiedsQueLaSemelleNePortePas(CosmeticAnchors anchors)
    {
        RendreLesPieds();
        if (anchors == null)
            return;
        MasquerLePiedSous(bootLInst, anchors.feetLeft);
        MasquerLePiedSous(bootRInst, anchors.feetRight);
    }

    /// <summary>
    /// Candidates are skinned renderers under this object, inactive ones included, whose root bone
    /// is the anchor's parent. The body renderer is excluded. The boot verdict is computed lazily
    /// on the first candidate; if it says not to hide, the loop stops. Each renderer hidden here is
    /// recorded so RendreLesPieds can restore it.
    /// </summary>
    private void MasquerLePiedSous(GameObject botte, Transform ancre)
    {
        if (botte == null || ancre == null || ancre.parent == null)
            return;
        SkinnedMeshRenderer corps = this.ResolveBodyRenderer();
        GetComponentsInChildren(true, TamponDesPeaux);
        bool juge = false;
        bool masquer = false;
        for (int i = 0; i < TamponDesPeaux.Count; i++)
        {
            SkinnedMeshRenderer peau = TamponDesPeaux[i];
            // Renderers already off are skipped, so this component never records, and later turns
            // back on, a renderer it did not hide.
            if (peau == null || peau == corps || peau.rootBone != ancre.parent || peau.forceRenderingOff)
                continue;
            if (!juge)
            {
                masquer = VerdictDeLaSemelle(botte);
                juge = true;
            }
            if (!masquer)
                break;
            peau.forceRenderingOff = true;
            piedsMasques.Add(peau);
        }
        // Empties the shared static buffer so no renderer references are held between calls.
        TamponDesPeaux.Clear();
    }

    /// <summary>
    /// Setting the scale to −1 makes the next VerdictDeLaSemelle see a mismatch unless BootScaleMul
    /// is itself −1.
    /// </summary>
    public static void OublierLesSemelles()
    {
        verdictsDesSemelles.Clear();
        mulDesVerdicts = -1f;
    }

    /// <summary>
    /// Le verdict de LaChaussureMasqueLePied, gardé par maillage tant que
    /// l'échelle des bottes ne change pas.
    /// </summary>
    private static bool VerdictDeLaSemelle(GameObject botte)
    {
        // Verdicts are keyed by the instance ID of the first child MeshFilter's shared mesh. A
        // boot without a mesh is measured every time and never cached.
        MeshFilter filtre = botte.GetComponentInChildren<MeshFilter>(true);
        Mesh maillage = filtre != null ? filtre.sharedMesh : null;
        if (maillage == null)
        {
            // SemellesMesurees counts real measurements, cached or not, and not cache hits.
            SemellesMesurees++;
            return LaChaussureMasqueLePied(botte);
        }
        // The cache is wiped whenever BootScaleMul differs exactly from the scale it was built
        // with, or when it reaches VerdictsDesSemellesMax entries.
        if (mulDesVerdicts != BootScaleMul || verdictsDesSemelles.Count >= VerdictsDesSemellesMax)
        {
            verdictsDesSemelles.Clear();
            mulDesVerdicts = BootScaleMul;
        }
        int cle = maillage.GetInstanceID();
        bool verdict;
        if (!verdictsDesSemelles.TryGetValue(cle, out verdict))
        {
            SemellesMesurees++;
            verdict = LaChaussureMasqueLePied(botte);
            verdictsDesSemelles[cle] = verdict;
        }
        return verdict;
    }

    /// <summary>
    /// Skips an entry TrouverLePli already matches, inserts new entries at the front, and trims the
    /// list to 8 by dropping from the end. The angles are stored as raw int bits, so matching is on
    /// exact float bit patterns.
    /// </summary>
    private static void RangerLePli(int source, Mesh clone, Vector3[] sommets, Vector3[] normales, float thetaR, float thetaL)
    {
        if (TrouverLePli(source, sommets.Length, thetaR, thetaL) != null)
            return;
        plisEnCache.Insert(0, new PliEnCache
        {
            source = source,
            nombre = sommets.Length,
            thetaR = System.BitConverter.SingleToInt32Bits(thetaR),
            thetaL = System.BitConverter.SingleToInt32Bits(thetaL),
            sommets = sommets,
            normales = normales,
            bornes = clone.bounds
        });
        while (plisEnCache.Count > 8)
            plisEnCache.RemoveAt(plisEnCache.Count - 1);
    }

    internal static void OublierLesPlisEnCache()
    {
        plisEnCache.Clear();
    }

    /// <summary>
    /// Pushes the piece out by the penetration plus a 2 % margin of the radius, capped at half the
    /// radius. Example: penetration 0.01 and fitRadius 0.2 give 0.014, under the 0.1 cap. A
    /// negative radius becomes 0 and yields 0.
    /// </summary>
    public static float FaceClearanceShift(float penetration, float fitRadius)
    {
        float rayon = Mathf.Max(0f, fitRadius);
        return Mathf.Clamp(penetration + 0.02f * rayon, 0f, 0.5f * rayon);
    }

    /// <summary>
    /// Both outputs are nulled first. They may be filled even when cuisson.ok is false, so callers
    /// must check the return value.
    /// </summary>
    private static bool TryBakeHeadSkin(CosmeticAnchors anchors, SkinnedMeshRenderer body, float fitRadius, out Vector3[] points, out Vector3[] skullPoints)
    {
        points = null;
        skullPoints = null;
        CuissonDeLaPeau cuisson = new CuissonDeLaPeau();
        if (!CuireLaPeauDeTete(anchors, body, fitRadius, cuisson))
            return false;
        FiltrerLaPeauDeTete(cuisson);
        points = cuisson.points;
        skullPoints = cuisson.skullPoints;
        return cuisson.ok;
    }

    /// <summary>
    /// The 0.02 and 0.5 in the message mirror the constants in FaceClearanceShift and must be
    /// changed with them.
    /// </summary>
    private void LogFaceClearance(GameObject inst, CosmeticPieceInfo info, float penetration, float shift, float residual, int sampled, int skinPoints, string verdict)
    {
        if (GlassesFitLog == null)
            return;
        GlassesFitLog.Add("- Dégagement " + name + " / " + (inst != null ? inst.name : "?")
            + " : pénétration AVANT " + penetration.ToString("F4") + " u sur " + sampled.ToString()
            + " sommets de monture (peau : " + skinPoints.ToString() + " cases), avance " + shift.ToString("F4")
            + " u (marge " + 0.02f.ToString("F3") + " × fitRadius, plafond " + 0.5f.ToString("F2")
            + "), pénétration APRÈS " + residual.ToString("F4") + " u — " + verdict + ".");
    }

    /// <summary>
    /// Only vertices in front of the hinge (z below hingeZ) count. If there are none, low and high
    /// both stay 0.
    /// </summary>
    private static void MeasureBranchHeightBand(Vector3[] verts, float hingeZ, out float low, out float high)
    {
        low = 0f;
        high = 0f;
        bool trouve = false;
        for (int i = 0; i < verts.Length; i++)
        {
            if (verts[i].z >= hingeZ)
                continue;
            if (!trouve)
            {
                low = high = verts[i].y;
                trouve = true;
            }
            else
            {
                if (verts[i].y < low)
                    low = verts[i].y;
                if (verts[i].y > high)
                    high = verts[i].y;
            }
        }
    }

    /// <summary>
    /// The forward pass copies the last known value into gaps that follow it. The backward pass
    /// fills leading gaps and raises any gap to the next known value on its right when that is
    /// larger. Example: has F,T,F,T with w[1] = 2 and w[3] = 5 gives w[2] = 5, and w[0] becomes 2
    /// if it held less. With no known entry, w is left unchanged.
    /// </summary>
    private static void FillHoles(float[] w, bool[] has)
    {
        float dernier = 0f;
        bool vu = false;
        for (int i = 0; i < w.Length; i++)
        {
            if (has[i])
            {
                dernier = w[i];
                vu = true;
            }
            else if (vu)
            {
                w[i] = dernier;
            }
        }
        dernier = 0f;
        vu = false;
        for (int i = w.Length - 1; i >= 0; i--)
        {
            if (has[i])
            {
                dernier = w[i];
                vu = true;
            }
            else if (vu && w[i] < dernier)
            {
                w[i] = dernier;
            }
        }
    }

    /// <summary>
    /// Le plus petit angle d'ouverture (au plus 75°) où le bout de la branche
    /// dégage le profil de la tête ; contacts compte les échantillons de la
    /// branche qui le touchent encore à cet angle.
    /// </summary>
    public static float TempleOpenAngle(TempleProfile profile, float rootX, float armLen, float hingeZ, float clearance, out int contacts)
    {
        // Tries evenly spaced angles from 0 to 75° (1.3089969 rad) and keeps the first where the
        // arm tip clears. If none clears, the angle stays at the maximum. Contacts then counts the
        // samples along the arm, t from 1/N to 1, that still fail at that angle.
        contacts = 0;
        if (armLen <= 1e-5f || profile.halfWidth == null || profile.halfWidth.Length == 0)
            return 0f;
        const float ouvertureMax = 1.3089969f;
        float angle = 0f;
        for (int pas = 0; pas <= TempleAngleSteps; pas++)
        {
            float essai = ouvertureMax * pas / (float)TempleAngleSteps;
            if (TempleSampleClears(profile, rootX, armLen, hingeZ, clearance, essai, 1f))
            {
                angle = essai;
                break;
            }
            // This holds the maximum as the fallback between trials; any later clearing trial
            // overwrites it and breaks.
            angle = ouvertureMax;
        }
        for (int i = 1; i <= TempleSamplesAlongArm; i++)
        {
            float t = i / (float)TempleSamplesAlongArm;
            if (!TempleSampleClears(profile, rootX, armLen, hingeZ, clearance, angle, t))
                contacts++;
        }
        return angle;
    }

    /// <summary>
    /// The sample at fraction t uses angle theta × t, so t = 1 is the tip at the full angle. Its x
    /// grows with the sine, and its z recedes from the hinge with the cosine. It clears when x is
    /// at least the head half-width at that z plus clearance.
    /// </summary>
    private static bool TempleSampleClears(TempleProfile profile, float rootX, float armLen, float hingeZ, float clearance, float theta, float t)
    {
        float angle = theta * t;
        float x = rootX + t * armLen * Mathf.Sin(angle);
        float z = hingeZ - t * armLen * Mathf.Cos(angle);
        return x >= profile.HalfWidthAt(z) + clearance;
    }

    /// <summary>
    /// Opens just enough for the arm to reach around the skull: asin of the gap over the larger of
    /// arm length and skull radius, capped at 75°. Example: skull 0.5, root 0.4 and arm 0.8 give
    /// asin(0.125) ≈ 7.2°.
    /// </summary>
    private static float SkullOpenAngle(float skullRadiusLocal, float rootX, float armLen)
    {
        if (armLen <= 1e-5f)
            return 0f;
        float ecart = skullRadiusLocal - rootX;
        if (ecart <= 0f)
            return 0f;
        return Mathf.Asin(Mathf.Min(ecart / Mathf.Max(armLen, skullRadiusLocal), Mathf.Sin(1.3089969f)));
    }

    private static void LogGlassesFit(GameObject inst, CosmeticPieceInfo info, float skullLocal, float rootL, float thetaL, float thetaR, string verdict, float worldPerLocal)
    {
        if (GlassesFitLog == null)
            return;
        GlassesFitLog.Add("- Lunettes " + inst.name + " : charnière z=" + info.hingeDepth.ToString("F4")
            + " u, branches " + info.armLength.ToString("F4") + " u, crâne " + skullLocal.ToString("F4")
            + " u (repère pièce ; monde " + (skullLocal * worldPerLocal).ToString("F4") + " u, échelle "
            + worldPerLocal.ToString("F4") + "), racine de branche " + rootL.ToString("F4")
            + " u, ouverture G/D " + (thetaL * Mathf.Rad2Deg).ToString("F1") + "° / "
            + (thetaR * Mathf.Rad2Deg).ToString("F1") + "° — " + verdict + ".");
    }

    /// <summary>
    /// Measures on this component's own GameObject.
    /// </summary>
    private bool MeasureFaceplate(CosmeticAnchors anchors, out float halfWidth, out Vector3 center, out Vector3 planeNormal, out Vector3[] worldVertices)
    {
        return MeasureFaceplate(gameObject, anchors, out halfWidth, out center, out planeNormal, out worldVertices);
    }

    /// <summary>
    /// Mesure la plaque du visage en monde (sans les sommets de l'extension) :
    /// demi-largeur le long de la droite du visage, centre, normale et sommets.
    /// </summary>
    private static bool MeasureFaceplate(GameObject porteur, CosmeticAnchors anchors, out float halfWidth, out Vector3 center, out Vector3 planeNormal, out Vector3[] worldVertices)
    {
        halfWidth = 0f;
        center = Vector3.zero;
        planeNormal = Vector3.zero;
        worldVertices = null;
        // Fails with all outputs zeroed or null when the wearer, the anchors, the faceFront anchor
        // or a skinned face renderer with a mesh is missing.
        if (porteur == null || anchors == null || anchors.faceFront == null)
            return false;
        CreatureFaceController visage = porteur.GetComponentInChildren<CreatureFaceController>(true);
        SkinnedMeshRenderer peau = visage != null ? visage.Renderer as SkinnedMeshRenderer : null;
        if (peau == null || peau.sharedMesh == null)
            return false;
        Mesh cuit = new Mesh();
        try
        {
            // BakeMesh with useScale true bakes the renderer's scale into the vertices. That is
            // why the world matrix below uses a unit scale: scaling again would double it.
            peau.BakeMesh(cuit, true);
            Vector3[] sommets = cuit.vertices;
            if (sommets.Length == 0)
                return false;
            Matrix4x4 versMonde = Matrix4x4.TRS(peau.transform.position, peau.transform.rotation, Vector3.one);
            Vector3 lateral = anchors.faceFront.right.normalized;
            float min = float.MaxValue;
            float max = float.MinValue;
            Vector3 somme = Vector3.zero;
            bool[] extension = CreatureFaceController.SommetsDeLExtension(peau.sharedMesh);
            // An extension mask whose length differs from the baked vertices is dropped, and then
            // every vertex is kept.
            if (extension != null && extension.Length != sommets.Length)
                extension = null;
            int retenus = 0;
            for (int i = 0; i < sommets.Length; i++)
            {
                if (extension != null && extension[i])
                    continue;
                Vector3 monde = versMonde.MultiplyPoint3x4(sommets[i]);
                somme += monde;
                float le = Vector3.Dot(monde, lateral);
                if (le < min)
                    min = le;
                if (le > max)
                    max = le;
                retenus++;
            }
            if (retenus == 0)
                return false;
            // The half-width is half the spread of projections onto the face's right axis.
            // Example: min −0.2 and max 0.3 give 0.25. The origin of the projection cancels out in
            // the difference.
            halfWidth = 0.5f * (max - min);
            center = somme / retenus;
            Vector3[] normales = cuit.normals;
            // Only the first vertex's normal, rotated to world space, is used. It is zero when
            // normals are missing or mismatched.
            planeNormal = normales != null && normales.Length == sommets.Length
                ? (peau.transform.rotation * normales[0]).normalized
                : Vector3.zero;
            // This second pass keeps the same vertices in the same order as the first, so exactly
            // retenus slots are filled.
            worldVertices = new Vector3[retenus];
            int k = 0;
            for (int i = 0; i < sommets.Length; i++)
            {
                if (extension == null || !extension[i])
                    worldVertices[k++] = versMonde.MultiplyPoint3x4(sommets[i]);
            }
            return true;
        }
        finally
        {
            // The temporary baked mesh is always freed. Destroy is used in play mode and
            // DestroyImmediate otherwise, because Destroy cannot be used in edit mode.
            if (Application.isPlaying)
                Destroy(cuit);
            else
                DestroyImmediate(cuit);
        }
    }

    public static float BudgetDuCalculDecoupeMs = 4f;
    public static readonly ProfilerMarker MarqueurDeLaPompe = new ProfilerMarker("SOLVEDEX.Pose.Decoupee");
    public static string DerniereLiberationDeFantome = string.Empty;
    private static readonly Dictionary<GameObject, FantomePartage> fantomesPartages = new Dictionary<GameObject, FantomePartage>();
    private static int imageDeLaDerniereNaissance = int.MinValue;
    private static readonly List<FileDecoupee> filesDecoupees = new List<FileDecoupee>();
    private static readonly List<FileDecoupee> tamponDesFiles = new List<FileDecoupee>();
    private static readonly Dictionary<ClePose, FileDecoupee> calculsDecoupesParCle = new Dictionary<ClePose, FileDecoupee>();
    private static readonly HashSet<string> abandonsDecoupesDits = new HashSet<string>(System.StringComparer.Ordinal);
    private static readonly List<RefusDecoupe> refusDecoupes = new List<RefusDecoupe>();
    private static int imageDuBudgetDecoupe = int.MinValue;
    private static readonly List<CosmeticPlacementPiece> tamponDesPieces = new List<CosmeticPlacementPiece>(2);
    private static readonly List<DemandeDuPerchoir> demandesDuPerchoir = new List<DemandeDuPerchoir>();
    private static readonly HashSet<GameObject> piecesProvisoires = new HashSet<GameObject>();
    private static readonly Dictionary<GameObject, int> reposesTentees = new Dictionary<GameObject, int>();
    public static float HatEyeFloorFrac = 0.5f;
    public static float HatPlayerSinkMaxFrac = 0.35f;
    public static float HatMaxTiltDeg = 40f;
    public static float HatFloatSlackFrac = 0.01f;
    public static float HatCalotteSlackFrac = 0.05f;
    private static readonly TempsDeLaGarde[] TempsDeLaGardeDansLOrdre = new TempsDeLaGarde[]
    {
        TempsDeLaGarde.AxesQuiDescendentLAvant,
        TempsDeLaGarde.ToutSaufLOrientation,
        TempsDeLaGarde.Orientation
    };
    private static readonly List<Renderer> RenderersTampon = new List<Renderer>();
    public static bool PoseDeReferenceActive = true;
    private static readonly List<Transform> greement = new List<Transform>();
    private static readonly List<Transform> exclusDuGreement = new List<Transform>();
    private static Vector3[] greementPositions = new Vector3[0];
    private static Quaternion[] greementRotations = new Quaternion[0];
    private static Vector3[] greementEchelles = new Vector3[0];
    private static readonly HashSet<Transform> membresDuGreement = new HashSet<Transform>();
    private static Quaternion racineRotation = Quaternion.identity;
    private static Vector3 racineEchelle = Vector3.one;
    private static bool[] greementTouche = new bool[0];
    /// <summary>
    /// Values are nodes of ordreDesPoses, so this dictionary and that list must be changed
    /// together.
    /// </summary>
    private static readonly Dictionary<ClePose, LinkedListNode<PoseEnCache>> posesEnCache = new Dictionary<ClePose, LinkedListNode<PoseEnCache>>();
    private static readonly LinkedList<PoseEnCache> ordreDesPoses = new LinkedList<PoseEnCache>();
    private static readonly List<RejeuDiffere> rejeuxDifferes = new List<RejeuDiffere>();
    public static double EstimationDuRejeuMs = 1.5;
    public static readonly ProfilerMarker MarqueurDuChapeau = new ProfilerMarker("SOLVEDEX.Montage.Chapeau");
    public static readonly ProfilerMarker MarqueurDesLunettes = new ProfilerMarker("SOLVEDEX.Montage.Lunettes");
    public static readonly ProfilerMarker MarqueurDesChaussures = new ProfilerMarker("SOLVEDEX.Montage.Chaussures");
    public static float HatScaleMul = 0.62f;
    public static float GlassesScaleMul = 1.2f;
    /// <summary>
    /// Scales every boot in Attach, converts sizes back in PartDuPiedPorteeParLaSemelle, and keys
    /// the sole-verdict cache, so changing it clears that cache on the next verdict.
    /// </summary>
    public static float BootScaleMul = 1.9f;
    public static float MonocleEyeFrac = 0.6f;
    public static float MonocleLensFrac = 0.55f;
    public static float CurvatureSinkMul = 1f;
    public static float MaxSinkPieceHeightFraction = 0.25f;
    /// <summary>
    /// Shared by every LaChaussureMasqueLePied call to receive the sampled silhouette.
    /// </summary>
    private static readonly List<Vector3> TamponDeLaSilhouette = new List<Vector3>();
    private static Vector3[] TamponDuCorps = new Vector3[0];
    private static readonly int[] HistogrammeDesTraversees = new int[Mathf.CeilToInt(1200f)];
    /// <summary>
    /// Newest entries come first, capped at 8 by RangerLePli.
    /// </summary>
    private static readonly List<PliEnCache> plisEnCache = new List<PliEnCache>();
    /// <summary>
    /// Reused by MasquerLePiedSous and cleared after each call.
    /// </summary>
    private static readonly List<SkinnedMeshRenderer> TamponDesPeaux = new List<SkinnedMeshRenderer>();
    /// <summary>
    /// Keyed by shared-mesh instance ID and valid only for the scale in mulDesVerdicts.
    /// </summary>
    private static readonly Dictionary<int, bool> verdictsDesSemelles = new Dictionary<int, bool>();
    /// <summary>
    /// −1 means no scale recorded yet, which forces a reset on the next verdict.
    /// </summary>
    private static float mulDesVerdicts = -1f;
}
