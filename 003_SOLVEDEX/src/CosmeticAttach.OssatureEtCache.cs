using UnityEngine;
using SOLVEDEX.Net.Skeleton;
using System.Collections.Generic;
using Refonte.Hermes;

public partial class CosmeticAttach : MonoBehaviour
{
    /// <summary>
    /// Relève les ancres et les articulations de pièce du porteur : ce qui
    /// pend sous elles n'appartient pas à l'ossature du porteur.
    /// </summary>
    static void PreparerLesExclusions(GameObject porteur)
    {
        // exclusDuGreement is shared and static, so each call rebuilds it for this wearer before
        // SousUnePiece reads it.
        exclusDuGreement.Clear();
        CosmeticAnchors ancres = AncresDe(porteur);
        if (ancres != null)
        {
            exclusDuGreement.Add(ancres.hatTop);
            exclusDuGreement.Add(ancres.faceFront);
            exclusDuGreement.Add(ancres.feetLeft);
            exclusDuGreement.Add(ancres.feetRight);
            exclusDuGreement.Add(ancres.neckBase);
            exclusDuGreement.Add(ancres.backCenter);
            exclusDuGreement.Add(ancres.tailTip);
            exclusDuGreement.Add(ancres.handLeft);
            exclusDuGreement.Add(ancres.handRight);
            exclusDuGreement.Add(ancres.groundBase);
        }
        Character personnage = porteur.GetComponent<Character>();
        if (personnage != null)
        {
            exclusDuGreement.Add(personnage.hatJoint);
            exclusDuGreement.Add(personnage.faceJoint);
        }
    }

    /// <summary>
    /// L'ossature du porteur, parents avant enfants : les rendus et leurs os,
    /// les ancres, les suiveurs d'extrémité et l'animateur.
    /// </summary>
    static void CollecterLOssature(GameObject porteur, List<Transform> ossature)
    {
        ossature.Clear();
        HashSet<Transform> vus = new HashSet<Transform>();
        PreparerLesExclusions(porteur);
        Transform racine = porteur.transform;
        SkinnedMeshRenderer[] rendus = porteur.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < rendus.Length; i++)
        {
            // A renderer that belongs to a worn piece would bring the piece's own bones into the
            // wearer's signature.
            if (rendus[i] == null || SousUnePiece(rendus[i].transform, racine)) continue;
            AjouterALOssature(rendus[i].transform, racine, ossature, vus);
            foreach (Transform os in rendus[i].bones)
                AjouterALOssature(os, racine, ossature, vus);
        }
        // The anchors and joints are added after the renderer bones. They are part of the skeleton
        // even though what hangs below them is not.
        for (int i = 0; i < exclusDuGreement.Count; i++)
            AjouterALOssature(exclusDuGreement[i], racine, ossature, vus);
        HermesExtremityFollower[] suiveurs = porteur.GetComponentsInChildren<HermesExtremityFollower>(true);
        for (int i = 0; i < suiveurs.Length; i++)
        {
            AjouterALOssature(suiveurs[i].joint, racine, ossature, vus);
            AjouterALOssature(suiveurs[i].proxy, racine, ossature, vus);
            AjouterALOssature(suiveurs[i].meshBone, racine, ossature, vus);
        }
        Animator animateur = porteur.GetComponentInChildren<Animator>(true);
        if (animateur != null)
            AjouterALOssature(animateur.transform, racine, ossature, vus);
    }

    /// <summary>Ajoute t et ses parents encore inconnus, jusqu'à la racine exclue.</summary>
    static void AjouterALOssature(Transform t, Transform racine, List<Transform> ossature, HashSet<Transform> vus)
    {
        // The root itself never enters the list, and neither does anything hanging below an
        // excluded anchor or joint.
        if (t == null || t == racine || SousUnePiece(t, racine)) return;
        int debut = ossature.Count;
        for (Transform courant = t; courant != null && courant != racine; courant = courant.parent)
        {
            // Stops at the first ancestor already recorded, because that ancestor and everything
            // above it are already in the list in parent-first order.
            if (!vus.Add(courant)) break;
            ossature.Add(courant);
        }
        // The walk added the transform first and its ancestors after it, so this run is reversed
        // to put parents before children. For example, with A/B/C and none of them seen yet, C, B,
        // A are added and become A, B, C.
        ossature.Reverse(debut, ossature.Count - debut);
    }

    /// <summary>Vrai si un parent de t, sous la racine, est une ancre exclue.</summary>
    static bool SousUnePiece(Transform t, Transform racine)
    {
        // The search starts at the parent, so an excluded transform is not "under a piece" itself;
        // only what hangs beneath it is.
        for (Transform parent = t != null ? t.parent : null; parent != null && parent != racine; parent = parent.parent)
        {
            for (int i = 0; i < exclusDuGreement.Count; i++)
            {
                if (exclusDuGreement[i] != null && parent == exclusDuGreement[i])
                    return true;
            }
        }
        return false;
    }

    static CosmeticAnchors AncresDe(GameObject porteur)
    {
        CosmeticAnchors ancres = porteur.GetComponent<CosmeticAnchors>();
        return ancres != null ? ancres : porteur.GetComponentInChildren<CosmeticAnchors>(true);
    }

    /// <summary>
    /// Relève une fois la pose locale de toute la hiérarchie du porteur,
    /// pièces exclues.
    /// </summary>
    internal static void ReleverLaPoseSauvee(CosmeticAnchors ancres)
    {
        // The capture happens only once. Later calls keep the first recorded pose until
        // poseSauveeOs is reset.
        if (ancres == null || ancres.poseSauveeOs != null) return;
        GameObject porteur = ancres.gameObject;
        PreparerLesExclusions(porteur);
        Transform racine = porteur.transform;
        Transform[] tous = porteur.GetComponentsInChildren<Transform>(true);
        List<Transform> retenus = new List<Transform>(tous.Length);
        for (int i = 0; i < tous.Length; i++)
        {
            if (tous[i] != racine && !SousUnePiece(tous[i], racine))
                retenus.Add(tous[i]);
        }
        // The exclusions are only needed for the filtering above, so they are cleared before the
        // capture.
        exclusDuGreement.Clear();
        int nombre = retenus.Count;
        Vector3[] positions = new Vector3[nombre];
        Quaternion[] rotations = new Quaternion[nombre];
        Vector3[] echelles = new Vector3[nombre];
        for (int i = 0; i < nombre; i++)
        {
            positions[i] = retenus[i].localPosition;
            rotations[i] = retenus[i].localRotation;
            echelles[i] = retenus[i].localScale;
        }
        // The four arrays are parallel: index i of each belongs to poseSauveeOs[i].
        ancres.poseSauveeOs = retenus.ToArray();
        ancres.poseSauveePositions = positions;
        ancres.poseSauveeRotations = rotations;
        ancres.poseSauveeEchelles = echelles;
    }

    /// <summary>
    /// Remet la pose sauvée sur les os membres, sans écrire ce qui tient déjà
    /// au bit près ; false s'il n'y a pas de pose sauvée.
    /// </summary>
    static bool EcrireLaPoseSauvee(CosmeticAnchors ancres)
    {
        Transform[] os = ancres.poseSauveeOs;
        if (os == null) return false;
        for (int i = 0; i < os.Length; i++)
        {
            Transform t = os[i];
            // Only bones that are members are restored. Bones that were destroyed since the
            // capture are skipped.
            if (t == null || !membresDuGreement.Contains(t)) continue;
            // A value is written only when its bits differ, so a transform already in the saved
            // pose is left untouched.
            if (!MemesBits(t.localPosition, ancres.poseSauveePositions[i]))
                t.localPosition = ancres.poseSauveePositions[i];
            if (!MemesBits(t.localRotation, ancres.poseSauveeRotations[i]))
                t.localRotation = ancres.poseSauveeRotations[i];
            if (!MemesBits(t.localScale, ancres.poseSauveeEchelles[i]))
                t.localScale = ancres.poseSauveeEchelles[i];
        }
        return true;
    }

    public static void OublierLesPosesEnCache()
    {
        AbandonnerTousLesCalculsDecoupes("cache-oublie");
        posesEnCache.Clear();
        ordreDesPoses.Clear();
        OublierLesPlisEnCache();
        CosmeticCoiffe.OublierLesSurfaces();
    }

    /// <summary>
    /// Oublie les calculs découpés et les poses retenues des porteurs nommés ;
    /// rend le nombre de poses oubliées.
    /// </summary>
    internal static int OublierLesPosesDesPorteurs(ICollection<string> porteurs)
    {
        if (porteurs == null || porteurs.Count == 0) return 0;
        // The loop runs backwards because releasing a queue removes entries from filesDecoupees.
        for (int i = filesDecoupees.Count - 1; i >= 0; i--)
        {
            // Libérer une file peut en retirer d'autres de la liste.
            if (i >= filesDecoupees.Count) continue;
            FileDecoupee fileDecoupee = filesDecoupees[i];
            string cleDeGarde = CleDeGardeDe(fileDecoupee.porteur != null ? AncresDe(fileDecoupee.porteur) : null);
            if (cleDeGarde != null && porteurs.Contains(cleDeGarde))
                LibererLaFile(fileDecoupee, "table-des-gardes-changee");
        }
        // The keys are collected first and removed afterwards, because the dictionary cannot be
        // changed while it is being enumerated.
        List<ClePose> oubliees = new List<ClePose>();
        foreach (KeyValuePair<ClePose, LinkedListNode<PoseEnCache>> entree in posesEnCache)
        {
            SignatureDePorteur signature = entree.Key.porteur;
            if (signature != null && signature.porteurDeLaGarde != null && porteurs.Contains(signature.porteurDeLaGarde))
                oubliees.Add(entree.Key);
        }
        for (int i = 0; i < oubliees.Count; i++)
        {
            // Each key is removed from both the dictionary and the recency list, so the two stay
            // the same size.
            LinkedListNode<PoseEnCache> noeud = posesEnCache[oubliees[i]];
            posesEnCache.Remove(oubliees[i]);
            ordreDesPoses.Remove(noeud);
        }
        return oubliees.Count;
    }

    /// <summary>
    /// Clé de garde d'un porteur — sa lignée ou son identité, portées par
    /// ses ancres —, ou null.
    /// </summary>
    private static string CleDeGardeDe(CosmeticAnchors ancres)
    {
        GameObject porteur;
        return CosmeticGardeDuBord.CleDuPorteur(ancres, out porteur);
    }

    // ─── Signature du porteur ───────────────────────────────────
    // Tout ce qui, par le passé, relâchait le cache — toute la hiérarchie du
    // porteur enjambé comprise — est désormais inscrit dans la clé. Une
    // métrique qui bouge, un morceau amputé, une feuille qui se plie, c'est
    // une autre clé, donc un calcul libre.

    public static int NombreDePosesEnCache => posesEnCache.Count;

    /// <summary>Lit une pose et la remet en tête des plus récemment servies.</summary>
    static bool LirePose(CosmeticAttach.ClePose cle, out CosmeticAttach.PoseEnCache pose)
    {
        LinkedListNode<PoseEnCache> noeud;
        if (!posesEnCache.TryGetValue(cle, out noeud))
        {
            pose = null;
            return false;
        }
        // The pose is moved to the front because it was just served. The tail always holds the
        // least recently used pose.
        if (noeud != ordreDesPoses.First)
        {
            ordreDesPoses.Remove(noeud);
            ordreDesPoses.AddFirst(noeud);
        }
        pose = noeud.Value;
        return true;
    }

    /// <summary>
    /// Range une pose si sa clé est libre ; au-delà de la capacité, celles
    /// servies le moins récemment sont relâchées.
    /// </summary>
    static void RangerPose(CosmeticAttach.PoseEnCache pose)
    {
        // When the key already exists, the first stored pose is kept and the new one is dropped.
        if (posesEnCache.ContainsKey(pose.cle)) return;
        posesEnCache[pose.cle] = ordreDesPoses.AddFirst(pose);
        // Poses are evicted from the tail, the least recently served, until the count is back
        // within capacity.
        while (posesEnCache.Count > CapaciteDesPosesEnCache && ordreDesPoses.Last != null)
        {
            posesEnCache.Remove(ordreDesPoses.Last.Value.cle);
            ordreDesPoses.RemoveLast();
        }
    }

    static bool JournauxActifs
    {
        get
        {
            return PlacementLog != null || HatFitLog != null || GlassesFitLog != null
                || CosmeticHatCrown.HatCrownLog != null;
        }
    }

    string IdentiteDeLaPiece(GameObject prefab)
    {
        // Without an identity, the fallback is the prefab's instance id, which only holds within
        // the current session.
        string porteur = identitePourLaPose ?? ("prefab#" + prefab.GetInstanceID());
        return porteur + "/" + prefab.name;
    }

    CosmeticAnchors AncresDuPorteur()
    {
        CosmeticAnchors ancres = GetComponent<CosmeticAnchors>();
        return ancres != null ? ancres : GetComponentInChildren<CosmeticAnchors>(true);
    }
    static int Id(UnityEngine.Object o)
    {
        // A null object maps to 0, so "absent" takes a fixed value in signatures.
        return o != null ? o.GetInstanceID() : 0;
    }

    /// <summary>La signature du porteur, relevée s'il y a eu l'ordre de la
    /// poser ; le cache lie le relevé à l'appel qui l'a fait.</summary>
    SignatureDePorteur SignatureCourante()
    {
        return SignatureDe(gameObject, ReferenceDePose.Idle, ref signatureDuPorteur);
    }

    /// <summary>
    /// La signature du porteur, relevée s'il y a eu l'ordre de la poser, ou null.
    /// </summary>
    internal static CosmeticAttach.SignatureDePorteur SignatureDe(
        GameObject porteur, CosmeticAttach.ReferenceDePose reference, ref CosmeticAttach.SignatureDePorteur cache)
    {
        CosmeticAnchors ancres = porteur != null ? AncresDe(porteur) : null;
        if (ancres == null) return null;

        SignatureDePorteur vue = cache;
        // The cached signature is reused only while the four anchor instance ids are unchanged. A
        // change elsewhere is not seen here; it has to go through a reset of the cache.
        if (vue != null && vue.ancreChapeau == Id(ancres.hatTop) && vue.ancreVisage == Id(ancres.faceFront)
            && vue.ancrePiedGauche == Id(ancres.feetLeft) && vue.ancrePiedDroit == Id(ancres.feetRight))
            return vue;
        // Ce qui s'abattra tombera s'il se voit : le décalage intérieur ne
        // tient pas sur les segments. Un relevé n'y vaut que la poignée
        // d'images qu'un recadrage laisse survivre, donc on ne releve rien
        // tant que le trancher est en place.
        if (PorteurTranche(porteur))
            return null;
        // The new signature is written back through ref so the caller's field holds it, even when
        // it is null.
        cache = ReleverLaSignature(porteur, ancres, reference);
        return cache;
    }

    /// Vrai si ce morceau de chair ne montre plus son centre — il est en
    /// train de tomber. Alors son décalage n'en porte plus le poids.
    internal static bool PorteurTranche(GameObject porteur)
    {
        CreatureSliceParts tranche = porteur != null
            ? porteur.GetComponentInChildren<CreatureSliceParts>(true) : null;
        return tranche != null && tranche.SlicedActive;
    }

    static CosmeticAttach.SignatureDePorteur ReleverLaSignature(
        GameObject porteur, CosmeticAnchors ancres, CosmeticAttach.ReferenceDePose reference)
    {
        // The finally block runs SortirDeLaPoseDeReference on every exit, including the early null
        // return when entering the reference pose fails.
        try
        {
            if (!EntrerEnPoseDeReference(porteur, reference, false))
                return null;
            List<int> valeurs = new List<int>(1024);
            // Values are compared by their raw float bits, so 0 and -0, or two different NaN
            // patterns, produce different keys.
            valeurs.Add((int)reference);
            SkinnedMeshRenderer body = ResolveBodyRenderer(porteur, porteur.GetComponentInChildren<CreatureAvatar>(true));
            valeurs.Add(body != null ? Id(body.sharedMesh) : 0);
            CreatureFaceController face = porteur.GetComponentInChildren<CreatureFaceController>(true);
            SkinnedMeshRenderer faceRenderer = face != null ? face.Renderer as SkinnedMeshRenderer : null;
            valeurs.Add(faceRenderer != null ? Id(faceRenderer.sharedMesh) : 0);
            // La feuille de repos ne sert qu'au repos ; elle doit être ici,
            // faute de quoi un porteur au repos deux fois vu sur des clips
            // différents se partagerait la même signature.
            valeurs.Add(reference == CosmeticAttach.ReferenceDePose.Idle ? Id(ClipDeRepos(porteur.GetComponentInChildren<Animator>(true))) : 0);
            valeurs.Add(Bits(ancres.hatFitRadius));
            valeurs.Add(Bits(ancres.hatSkullRadii.x));
            valeurs.Add(Bits(ancres.hatSkullRadii.y));
            valeurs.Add(Bits(ancres.hatSkullRadii.z));
            valeurs.Add(ancres.headMeasuredFromContract ? 1 : 0);
            valeurs.Add(Bits(ancres.headTopFraction));
            valeurs.Add(Bits(ancres.headHalfWidthFraction));
            valeurs.Add(ancres.headDepthMeasuredFromContract ? 1 : 0);
            valeurs.Add(Bits(ancres.headZCenterFraction));
            valeurs.Add(ancres.hatSeatVersion);
            valeurs.Add(Bits(ancres.faceBandTopFraction));
            valeurs.Add(Bits(ancres.faceTopBelowHatApex));
            valeurs.Add(Bits(ancres.hatHeadwearLift));
            valeurs.Add(Bits(ancres.hatCarrierDepthFraction));
            valeurs.Add(Bits(ancres.hatCarrierDepthAxis.x));
            valeurs.Add(Bits(ancres.hatCarrierDepthAxis.z));
            // The two flags are packed into one value: 1 for seating on the body mesh, and 2 for
            // ignoring thin parts.
            valeurs.Add((ancres.hatSeatOnBodyMesh ? 1 : 0) | (ancres.hatSeatIgnoresThinParts ? 2 : 0));
            valeurs.Add(Bits(ancres.hatThinSummitDrop));
            valeurs.Add(Bits(ancres.faceFitRadius));
            valeurs.Add(ancres.faceRadiusFromMeasuredWidth ? 1 : 0);
            valeurs.Add(Bits(ancres.feetLeftFitRadius));
            valeurs.Add(Bits(ancres.feetRightFitRadius));
            // This is a presence mask. For example, a hat anchor and a left foot anchor with
            // nothing else give 1 | 4 = 5.
            valeurs.Add((ancres.hatTop != null ? 1 : 0) | (ancres.faceFront != null ? 2 : 0)
                | (ancres.feetLeft != null ? 4 : 0) | (ancres.feetRight != null ? 8 : 0));

            HashSet<Transform> protegees = new HashSet<Transform>();
            HermesExtremityFollower[] suiveurs = porteur.GetComponentsInChildren<HermesExtremityFollower>(true);
            for (int i = 0; i < suiveurs.Length; i++)
            {
                // Ces os-là sont le repos évalué, pas un état : les construire
                // depuis la feuille les aurait remis à zéro.
                if (reference == CosmeticAttach.ReferenceDePose.Idle && suiveurs[i].proxy != null) protegees.Add(suiveurs[i].proxy);
                if (reference == CosmeticAttach.ReferenceDePose.Idle && suiveurs[i].meshBone != null) protegees.Add(suiveurs[i].meshBone);
                AjouterBits(valeurs, suiveurs[i].jointRestLocalPos);
                AjouterBits(valeurs, suiveurs[i].jointRestLocalRot);
                AjouterBits(valeurs, suiveurs[i].proxyRestLocalPos);
                AjouterBits(valeurs, suiveurs[i].proxyRestLocalRot);
            }
            if (reference == CosmeticAttach.ReferenceDePose.PoseSauvee)
            {
                Transform[] os = ancres.poseSauveeOs;
                valeurs.Add(os.Length);
                for (int i = 0; i < os.Length; i++)
                {
                    AjouterBits(valeurs, ancres.poseSauveePositions[i]);
                    AjouterBits(valeurs, ancres.poseSauveeRotations[i]);
                    AjouterBits(valeurs, ancres.poseSauveeEchelles[i]);
                }
            }
            List<Transform> ossature = new List<Transform>();
            // Only the Idle reference collects the skeleton. For the saved pose, the count added
            // below is 0 and the saved arrays stand in for it.
            if (reference == CosmeticAttach.ReferenceDePose.Idle)
                CollecterLOssature(porteur, ossature);
            // The count comes before the bone values, so two skeletons of different lengths cannot
            // produce the same sequence.
            valeurs.Add(ossature.Count);
            for (int i = 0; i < ossature.Count; i++)
            {
                Transform os = ossature[i];
                // -1 keeps the following bones at the same positions in the sequence when a bone
                // is missing or protected.
                if (os == null || protegees.Contains(os)) { valeurs.Add(-1); continue; }
                AjouterBits(valeurs, os.localPosition);
                AjouterBits(valeurs, os.localRotation);
                AjouterBits(valeurs, os.localScale);
            }

            CosmeticAttach.SignatureDePorteur signature = new CosmeticAttach.SignatureDePorteur();
            // L'identité sert de clé au même titre que le relevé : un
            // porteur qui devient une autre créature a le même squelette, mais
            // des décisions de placement déjà prises sur la première, et elles
            // ne se rejouent pas sur la seconde.
            signature.identite = (reference == CosmeticAttach.ReferenceDePose.Idle ? "idle|" : "sauvee|") + IdentiteDuPorteur(porteur, body);
            // This key is what OublierLesPosesDesPorteurs matches when it forgets a wearer's
            // poses.
            signature.porteurDeLaGarde = CleDeGardeDe(ancres);
            signature.valeurs = valeurs.ToArray();
            signature.ancreChapeau = Id(ancres.hatTop);
            signature.ancreVisage = Id(ancres.faceFront);
            signature.ancrePiedGauche = Id(ancres.feetLeft);
            signature.ancrePiedDroit = Id(ancres.feetRight);
            // The hash folds the identity and every value with a factor of 31, wrapping on
            // overflow. For example, h = 7 followed by the values 2 and 5 gives 7*31+2 = 219, then
            // 219*31+5 = 6794.
            int h = signature.identite != null ? signature.identite.GetHashCode() : 0;
            for (int i = 0; i < signature.valeurs.Length; i++) h = h * 31 + signature.valeurs[i];
            signature.hash = h;
            return signature;
        }
        finally
        {
            SortirDeLaPoseDeReference();
        }
    }

    /// <summary>
    /// Qui porte la coiffe. Il peut rester silencieux : le nom des mailles
    /// ne dit rien d'un corps créé depuis le marqueur d'un cast, dont la
    /// coiffe est un prefab étranger muni de son jeton — deux casts
    /// différents sur deux personnages différents auraient eu la même clé.
    /// </summary>
    static string IdentiteDuPorteur(GameObject porteur, SkinnedMeshRenderer corps)
    {
        HermesCorpsDeSiegeMarqueur siege = porteur.GetComponent<HermesCorpsDeSiegeMarqueur>();
        if (siege != null && !string.IsNullOrEmpty(siege.characterId))
            return "chr:" + siege.characterId + "#" + Id(siege.gabarit);
        HermesBMarker cast = porteur.GetComponent<HermesBMarker>();
        if (cast != null && !string.IsNullOrEmpty(cast.slug)) return "cast:" + cast.slug;
        return corps != null && corps.sharedMesh != null ? "corps:" + corps.sharedMesh.name : "corps:?";
    }

    static int Bits(float f) => System.BitConverter.SingleToInt32Bits(f);
    static void AjouterBits(List<int> v, Vector3 x) { v.Add(Bits(x.x)); v.Add(Bits(x.y)); v.Add(Bits(x.z)); }
    static void AjouterBits(List<int> v, Quaternion q) { v.Add(Bits(q.x)); v.Add(Bits(q.y)); v.Add(Bits(q.z)); v.Add(Bits(q.w)); }

    /// <summary>
    /// La clé du fit sous le squelette courant, ou false (calcul non permis,
    /// pièce ou porteur inconnu, coiffe d'essai).
    /// </summary>
    bool TrouverLaCle(string piece, int emplacement, SOLVEDEX.Net.Skeleton.CosmeticPlacement placement,
        out CosmeticAttach.ClePose cle)
    {
        return TrouverLaCle(gameObject, CosmeticAttach.ReferenceDePose.Idle, ref signatureDuPorteur,
            piece, emplacement, placement, out cle);
    }

    /// <summary>
    /// La clé du fit sous le squelette courant, ou false (calcul non permis,
    /// pièce ou porteur inconnu, coiffe d'essai).
    /// </summary>
    internal static bool TrouverLaCle(GameObject porteur, CosmeticAttach.ReferenceDePose reference,
        ref CosmeticAttach.SignatureDePorteur signatureEnCache, string piece, int emplacement,
        SOLVEDEX.Net.Skeleton.CosmeticPlacement placement, out CosmeticAttach.ClePose cle)
    {
        cle = default;
        // No key is produced outside the reference pose, when calculation is not allowed, or when
        // the piece has no name.
        if (!PoseDeReferenceActive || !CalculDePosePermis || string.IsNullOrEmpty(piece)) return false;
        CosmeticAnchors garde = porteur != null ? AncresDe(porteur) : null;
        // A trial coiffe never gets a key, so its fits are never stored or replayed.
        if (garde != null && garde.facteurDeCoiffeDEssai > 0f) return false;
        CosmeticAttach.SignatureDePorteur signature = SignatureDe(porteur, reference, ref signatureEnCache);
        if (signature == null) return false;
        cle = new CosmeticAttach.ClePose(signature, piece, emplacement, placement, CosmeticAttach.ReglagesDePose.Courants());
        // Eye offsets join the key only for face and mouth, and for the head when the placement is
        // not the default.
        if (emplacement == (int)CosmeticPlacementKind.Face || emplacement == (int)CosmeticPlacementKind.Mouth
            || ((emplacement == (int)CosmeticPlacementKind.Head || emplacement == CosmeticAttach.EmplacementLegacyChapeau)
                && !placement.EstDefaut))
        {
            // Lus sur le visage réel, non à l'estimé d'après le renderer du
            // corps : ils entrent dans la décision.
            Vector4 decale;
            if (DecalagesDesYeux(porteur.GetComponentInChildren<CreatureFaceController>(true), out decale))
                cle.PoserLesYeux(decale);
        }
        return true;
    }

    /// <summary>
    /// La pose sous la clé, ou false si la clé manque ou qu'un journal est
    /// actif : les journaux reçoivent toujours le calcul.
    /// </summary>
    internal static bool TrouverLaPose(bool cleTrouvee, CosmeticAttach.ClePose cle,
        out CosmeticAttach.PoseEnCache pose)
    {
        pose = null;
        // When a log is active, LirePose is not called, so the cache is bypassed and no recency is
        // changed.
        return cleTrouvee && !JournauxActifs && LirePose(cle, out pose);
    }

    bool OuvrirLeCalcul(out bool f1)
    {
        return OuvrirLeCalcul(gameObject, CosmeticAttach.ReferenceDePose.Idle, out f1);
    }

    /// <summary>
    /// Ouvre le calcul d'une pose sous la référence demandée et le compte.
    /// Hors pose de référence ou sans permission de calcul, n'ouvre qu'une
    /// session de sommets.
    /// </summary>
    internal static bool OuvrirLeCalcul(
    GameObject porteur, CosmeticAttach.ReferenceDePose reference, out bool f1)
    {
        // f1 records which branch was opened, so FermerLeCalcul closes the matching one.
        f1 = PoseDeReferenceActive && CalculDePosePermis;
        if (!f1)
        {
            CosmeticPieceSamples.OuvrirUneSessionDeSommets();
            return false;
        }
        PosesCalculees++;
        return EntrerEnPoseDeReference(porteur, reference);
    }

    /// <summary>Referme ce qu'OuvrirLeCalcul a ouvert.</summary>
    internal static void FermerLeCalcul(bool f1)
    {
        if (!f1) { CosmeticPieceSamples.FermerUneSessionDeSommets(); return; }
        SortirDeLaPoseDeReference();
    }

    /// <summary>
    /// Range la pose calculée, puis sa paire au repos sous
    /// CosmeticPlacement.Defaut.
    /// </summary>
    internal static void RangerLaPoseCalculee(CosmeticAttach.ClePose cle,
        CosmeticAttach.CosmeticPlacementPiece piece, bool pose, bool plie, float thetaR, float thetaL)
    {
        // Provisional instances and missing pieces are never cached.
        if (piece == null || piece.instance == null || EstProvisoire(piece.instance)) return;
        CosmeticAttach.DefautEnCache defaut = new CosmeticAttach.DefautEnCache();
        defaut.position = piece.position;
        defaut.rotation = piece.rotation;
        defaut.echelle = piece.echelle;
        defaut.rotationDeBase = piece.rotationDeBase;
        defaut.echelleDeBase = piece.echelleDeBase;
        defaut.redresser = piece.redresser;
        defaut.gauche = piece.gauche;
        defaut.unite = piece.unite;
        defaut.repereDeVisage = piece.repereDeVisage;
        defaut.visageDroiteL = piece.visageDroiteL;
        defaut.visageHautL = piece.visageHautL;
        defaut.visageNormaleL = piece.visageNormaleL;
        defaut.champ = piece.champ;
        defaut.champEssaye = piece.champEssaye;
        defaut.champOrigineL = piece.champOrigineL;
        defaut.champDroiteL = piece.champDroiteL;
        defaut.champHautL = piece.champHautL;
        defaut.champNormaleL = piece.champNormaleL;
        defaut.plie = plie;
        defaut.thetaR = thetaR;
        defaut.thetaL = thetaL;
        CosmeticAttach.PoseEnCache entree = new CosmeticAttach.PoseEnCache();
        entree.cle = cle;
        entree.applique = piece.applique;
        entree.pose = pose;
        entree.defaut = defaut;
        Canoniser(piece.instance.transform, entree);
        RangerPose(entree);

        // The default pair is stored only when this key is not already the default key, which
        // avoids storing the same key twice.
        if (!cle.Equals(cle.AuDefaut()))
        {
            RangerPose(new CosmeticAttach.PoseEnCache
            {
                cle = cle.AuDefaut(),
                position = defaut.position, rotation = defaut.rotation, echelle = defaut.echelle,
                applique = CosmeticPlacement.Defaut, pose = true, defaut = defaut,
            });
        }
    }

    /// <summary>
    /// Range le placement calculé sous sa clé, adossé à la paire au repos
    /// déjà rangée sous Defaut ; sans elle, rien n'est rangé.
    /// </summary>
    internal static void RangerLePlacementCalcule(CosmeticAttach.ClePose cle,
        CosmeticAttach.CosmeticPlacementPiece piece, bool pose)
    {
        if (piece == null || piece.instance == null || EstProvisoire(piece.instance)) return;
        // Reading the default also moves it to the front of the recency list, which makes it less
        // likely to be evicted.
        DefautEnCache defaut = LirePose(cle.AuDefaut(), out PoseEnCache etatDefaut) ? etatDefaut.defaut : null;
        if (defaut == null) return;
        CosmeticAttach.PoseEnCache entree = new CosmeticAttach.PoseEnCache();
        entree.cle = cle;
        entree.applique = piece.applique;
        entree.pose = pose;
        entree.defaut = defaut;
        Canoniser(piece.instance.transform, entree);
        RangerPose(entree);
    }

    /// <summary>
    /// Range une assise que ni chapeau(x) ni lunettes n'ont voulu trancher —
    /// un cosmétique au slot général, dont le fit rend avant le vote.
    /// </summary>
    internal static void RangerLAssiseLegacy(CosmeticAttach.ClePose cle, GameObject instance)
    {
        if (instance == null || EstProvisoire(instance)) return;
        Transform xf = instance.transform;
        CosmeticAttach.DefautEnCache defaut = new CosmeticAttach.DefautEnCache();
        defaut.position = xf.localPosition;
        defaut.rotation = xf.localRotation;
        defaut.echelle = xf.localScale;
        defaut.rotationDeBase = xf.localRotation;
        defaut.echelleDeBase = xf.localScale;
        defaut.redresser = false;
        CosmeticAttach.PoseEnCache entree = new CosmeticAttach.PoseEnCache();
        entree.cle = cle;
        entree.applique = CosmeticPlacement.Defaut;
        entree.pose = true;
        entree.defaut = defaut;
        Canoniser(xf, entree);
        RangerPose(entree);
    }

    /// <summary>
    /// Prend la pose locale de l'instance et la lui réécrit : le cache garde
    /// exactement la valeur que le prochain rejeu posera.
    /// </summary>
    static void Canoniser(Transform xf, CosmeticAttach.PoseEnCache pose)
    {
        pose.position = xf.localPosition;
        pose.rotation = xf.localRotation;
        pose.echelle = xf.localScale;
        // The values are written back so the transform holds exactly what was read, and the cached
        // pose is the one a replay will set.
        xf.localPosition = pose.position;
        xf.localRotation = pose.rotation;
        xf.localScale = pose.echelle;
    }

    /// <summary>
    /// Applique le placement en rejouant une pose connue du cache, la
    /// première fois en la calculant. Rend la pose sous ce squelette — les
    /// journaux, eux, reçoivent toujours le calcul, sans quoi la trace
    /// affirme le contraire de ce qui tient.
    /// </summary>
    private bool AppliquerAvecLeCache(CosmeticPlacementPiece piece, SOLVEDEX.Net.Skeleton.CosmeticPlacement placement)
    {
        if (!CalculDePosePermis) return false;
        CosmeticAttach.ClePose cle = default(CosmeticAttach.ClePose);
        bool cleTrouvee = piece.identite != null
            && TrouverLaCle(piece.identite, piece.emplacement, placement, out cle);
        // This runs before the lookup, with or without a key.
        SolderLeCalculDecoupeEnVol(cleTrouvee, cle);
        CosmeticAttach.PoseEnCache pose;
        if (TrouverLaPose(cleTrouvee, cle, out pose))
        {
            Transform xf = piece.instance.transform;
            xf.localPosition = pose.position;
            xf.localRotation = pose.rotation;
            xf.localScale = pose.echelle;
            // Pas seulement l'emplacement de la pose : la cible, et la
            // métrique par laquelle elle s'est posée.
            piece.applique = pose.applique;
            piece.demande = placement;
            PosesRejouees++;
            // The cached result is returned instead of recomputing.
            return pose.pose;
        }
        bool f1 = false;
        bool calcul = false;
        bool posee;
        try
        {
            calcul = OuvrirLeCalcul(out f1);
            posee = AppliquerLePlacement(piece, ContexteDePose(), placement);
        }
        finally
        {
            FermerLeCalcul(f1);
        }
        // The result is stored only when a key exists and the calculation actually ran in the
        // reference pose.
        if (cleTrouvee && calcul) RangerLePlacementCalcule(cle, piece, posee);
        return posee;
    }

    /// <summary>
    /// Met une instance sur une pose du cache, avec les axes de sa paire au
    /// repos : rien n'y est recalculé.
    /// </summary>
    internal static void RejouerSurLaPiece(CosmeticAttach.CosmeticPlacementPiece piece,
        GameObject inst, CosmeticPlacementKind kind, CosmeticAttach.PoseEnCache pose,
        SOLVEDEX.Net.Skeleton.CosmeticPlacement demande, string identite, int emplacement)
    {
        CosmeticAttach.DefautEnCache defaut = pose.defaut;
        piece.Capturer(inst, kind);
        piece.position = defaut.position;
        piece.rotation = defaut.rotation;
        piece.echelle = defaut.echelle;
        piece.rotationDeBase = defaut.rotationDeBase;
        piece.echelleDeBase = defaut.echelleDeBase;
        piece.redresser = defaut.redresser;
        piece.gauche = defaut.gauche;
        piece.unite = defaut.unite;
        piece.repereDeVisage = defaut.repereDeVisage;
        piece.visageDroiteL = defaut.visageDroiteL;
        piece.visageHautL = defaut.visageHautL;
        piece.visageNormaleL = defaut.visageNormaleL;
        piece.champ = defaut.champ;
        piece.champEssaye = defaut.champEssaye;
        piece.champOrigineL = defaut.champOrigineL;
        piece.champDroiteL = defaut.champDroiteL;
        piece.champHautL = defaut.champHautL;
        piece.champNormaleL = defaut.champNormaleL;
        piece.applique = pose.applique;
        piece.demande = demande;
        piece.identite = identite;
        piece.emplacement = emplacement;
        Transform xf = inst.transform;
        xf.localPosition = pose.position;
        xf.localRotation = pose.rotation;
        xf.localScale = pose.echelle;
        PosesRejouees++;
    }

    /// <summary>Rejeux attendant l'image suivante : assistée seule.</summary>
    public static int RejeuxEnAttente => rejeuxDifferes.Count;

    static void RemettreLesCompteursDesRejeux()
    {
        RejeuxDifferes = 0;
        RejeuxDifferesJoues = 0;
        RejeuxDifferesAbandonnes = 0;
    }

    /// <summary>
    /// Combien des demandes passent sans dépasser le budget de l'image : à
    /// l'estimation d'un rejeu chacune, la première passe toujours sur une
    /// image encore vierge. Les prioritaires passent tous.
    /// </summary>
    internal static int RejeuxAdmissibles(int demandes, bool prioritaire)
    {
        if (demandes <= 0) return 0;
        if (prioritaire) return demandes;
        ResteDuBudget();
        double essaye = consommeCetteImageMs;
        int admis = 0;
        for (; admis < demandes; admis++)
        {
            // The first request is always admitted on a frame with nothing consumed yet. For
            // example, with a 2 ms budget, a 0.5 ms estimate and 0.8 ms already used, two requests
            // are admitted (1.3 and 1.8 ms) and the third, which would reach 2.3 ms, is refused.
            if (essaye > 0.0 && essaye + EstimationDuRejeuMs > BudgetDuCalculDecoupeMs) break;
            essaye += EstimationDuRejeuMs;
        }
        return admis;
    }

    /// <summary>Ce qu'un rejeu a réellement coûté prime sur l'estimation.</summary>
    internal static void NoterUnRejeu(double ms, int pieces)
    {
        ResteDuBudget();
        consommeCetteImageMs += ms;
        NoterLeTravailDeLImage();
        // The estimate moves halfway toward the measured cost per piece. For example, an estimate
        // of 0.4 ms with 1.2 ms spent over 2 pieces becomes 0.5 ms. With zero pieces, the estimate
        // is left unchanged.
        if (pieces > 0) EstimationDuRejeuMs = 0.5 * EstimationDuRejeuMs + 0.5 * (ms / pieces);
    }

    /// <summary>
    /// Met un rejeu en attente de l'image suivante. Le dernier appel sous une
    /// clé l'emporte ; la priorité, rendue par le producteur, les ordonne.
    /// </summary>
    internal static void DiffererUnRejeu(string cle, int priorite, System.Func<bool> jouer)
    {
        if (string.IsNullOrEmpty(cle) || jouer == null) return;
        // An earlier replay under the same key is cancelled, so only the latest one stays pending.
        AnnulerLeRejeuDiffere(cle);
        // rang increases with each call and orders replays that have the same priority.
        rejeuxDifferes.Add(new CosmeticAttach.RejeuDiffere
        {
            cle = cle, priorite = priorite, rang = rangDesRejeux++, jouer = jouer,
        });
        RejeuxDifferes++;
        AssurerLaPompe();
    }
}
