using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

public partial class CosmeticAttach : MonoBehaviour
{
    /// <summary>
    /// Une surface du perchoir absente du mémo : jamais de calcul skinned ici, le corps peut
    /// n'être pas à son image. On la prépare (file budgetée), ou on l'annonce refusée.
    /// </summary>
    private static string DemanderLePerchoir(CosmeticAnchors ancres, GameObject piece, SkinnedMeshRenderer corps)
    {
        // Every piece that reaches this point is recorded as provisional, even when the request is
        // refused below. Later code uses that mark to tell which pieces still need re-placing.
        piecesProvisoires.Add(piece);
        PosesProvisoires++;
        // This check comes before the reference checks. A refusal inside a slice must be recorded
        // for the queue even when a reference pose is also open.
        if (trancheDecoupeeEnCours)
        {
            // Une tranche du calcul DÉCOUPÉ : on ne tranche pas DEUX FOIS en parallèle, et lire le
            // corps au repos ici serait faux. Le refus est noté pour la file.
            perchoirRefuseDansLaTranche = true;
            PerchoirsRefusesDansLaTranche++;
            return "surface du perchoir absente du mémo dans une tranche du calcul découpé : la file échoue (perchoir-non-prepare)";
        }
        if (profondeurDeReference <= 0 || !referenceEtablie || porteurDeReference == null)
        {
            // Hors d'un calcul de référence : aucune préparation possible. Conséquence annoncée,
            // pas un calcul deviné — l'absence d'une surface se traite, elle ne se tait pas.
            PerchoirsRefusesSansReference++;
            return "surface du perchoir absente du mémo, hors d'une pose de référence : assise d'aujourd'hui (aucune préparation possible)";
        }
        // Deux reposes épuisées : les clés ont divergé, on ne redemande pas.
        int reposes;
        // ReposerLaPiece counts attempts before it places the piece. After two re-placements that
        // still miss the cache, no further request is made, so a key mismatch cannot loop for
        // ever.
        if (reposesTentees.TryGetValue(piece, out reposes) && reposes >= 2)
        {
            return "surface du perchoir absente du mémo après deux reposes : assise d'aujourd'hui (clés divergentes, rien ne boucle)";
        }
        DemandeDuPerchoir deja = null;
        for (int i = 0; i < demandesDuPerchoir.Count; i++)
        {
            DemandeDuPerchoir candidate = demandesDuPerchoir[i];
            // A request is keyed by wearer and reference. Pieces that need the same surface join
            // one request instead of queuing duplicate work.
            if (candidate.porteur == porteurDeReference && candidate.reference == referenceCourante)
            {
                deja = candidate;
                break;
            }
        }
        if (deja == null)
        {
            deja = new DemandeDuPerchoir { porteur = porteurDeReference, reference = referenceCourante };
            demandesDuPerchoir.Add(deja);
            PerchoirsDemandes++;
            AssurerLaPompe();
        }
        // Anchors and body may be replaced by a later caller only until the request starts. After
        // that, the running iterator already holds the ones it was given.
        if (!deja.commencee)
        {
            deja.ancres = ancres;
            deja.corps = corps;
        }
        // A piece is listed once per request, so it gets at most one deferred re-placement when
        // the request finishes.
        if (!deja.pieces.Contains(piece)) deja.pieces.Add(piece);
        return "surface du perchoir pas encore préparée : assise d'aujourd'hui, préparation demandée (porteur "
            + porteurDeReference.name + ", " + referenceCourante + ")";
    }

    /// <summary>
    /// Demande de préparer le perchoir d'un porteur pour une référence donnée, à l'avance, au lieu
    /// que le premier calcul aille lire les sommets d'un corps au repos.
    /// </summary>
    internal static void DemanderLaPreparationDuPerchoir(GameObject porteur, ReferenceDePose reference)
    {
        // Preparing ahead only happens inside an allowed, active reference pose. A wearer whose
        // anchors do not read a body surface is skipped, because there would be nothing to cache.
        if (porteur == null || !CalculDePosePermis || !PoseDeReferenceActive) return;
        if (!LitUneSurfaceDuCorps(AncresDe(porteur))) return;
        for (int i = 0; i < demandesDuPerchoir.Count; i++)
        {
            // A request already queued for this pair is reused. It is not replaced, so its stored
            // anchors and body are kept.
            if (demandesDuPerchoir[i].porteur == porteur && demandesDuPerchoir[i].reference == reference) return;
        }
        demandesDuPerchoir.Add(new DemandeDuPerchoir { porteur = porteur, reference = reference });
        PerchoirsDemandes++;
        AssurerLaPompe();
    }

    /// <summary>
    /// La file sait qu'un match a des joueurs : elle peut aller préparer leur GÉOMÉTRIE avant que
    /// les vraies poses demandent leurs sommets. Pose sauvée pour chaque joueur, et pose idle pour
    /// le porteur d'un chapeau de studio.
    /// </summary>
    public static void PreparerLesPorteursDuMatch(IEnumerable<Character> joueurs)
    {
        if (joueurs == null || !CalculDePosePermis) return;
        foreach (Character joueur in joueurs)
        {
            if (joueur == null) continue;
            // Every player gets the saved pose prepared. Only wearers of a studio hat also get the
            // idle pose, so the idle surface is not computed for the others.
            DemanderLaPreparationDuPerchoir(joueur.gameObject, ReferenceDePose.PoseSauvee);
            CosmeticAttach port = joueur.GetComponent<CosmeticAttach>();
            // The component may sit on a child object, so an inactive child is searched as well.
            if (port == null) port = joueur.GetComponentInChildren<CosmeticAttach>(true);
            if (port != null && port.PorteUnChapeauDeStudio)
            {
                DemanderLaPreparationDuPerchoir(port.gameObject, ReferenceDePose.Idle);
            }
        }
    }

    /// <summary>
    /// Avance une demande d'un pas. 0 = il y a encore à faire, 1 = surface prête ou voulue périmée,
    /// 2 = pas commencée ce cadre (une autre pose a le budget : la demande attendra le suivant).
    /// </summary>
    private static int AvancerLaDemande(DemandeDuPerchoir d)
    {
        // Result codes: 0 means more steps remain, 1 means done (or the wearer was destroyed), and
        // 2 means it cannot start this frame. A destroyed wearer counts as done, so the request is
        // dropped.
        if (d.porteur == null) return 1;
        if (!d.commencee)
        {
            // Only one reference pose may be open at a time, and a wearer already being sliced is
            // not sliced again. Both cases wait for a later frame without setting the started
            // flag.
            if (profondeurDeReference > 0 || PorteurTranche(d.porteur)) return 2;
            // The flag is set before the work is tried, so a throw below still leaves the request
            // marked as started. It is then never reset to take new anchors or body.
            d.commencee = true;
            try
            {
                // The reference pose is always left in the finally block, even on the early
                // returns. The first step happens inside that pose, and later steps rely on the
                // iterator alone.
                if (!EntrerEnPoseDeReference(d.porteur, d.reference)) return 1;
                CosmeticAnchors ancres = d.ancres != null ? d.ancres : AncresDe(d.porteur);
                SkinnedMeshRenderer corps = d.corps != null
                    ? d.corps
                    : ResolveBodyRenderer(d.porteur, d.porteur.GetComponentInChildren<CreatureAvatar>(true));
                d.pas = PreparerCeQueLitLAssisePasAPas(ancres, corps);
                // An iterator that ends on its first step means nothing was left to prepare, so
                // the request finishes at once.
                if (d.pas == null || !d.pas.MoveNext()) { d.pas = null; return 1; }
            }
            finally { SortirDeLaPoseDeReference(); }
            return 0;
        }
        if (d.pas == null || !d.pas.MoveNext()) { d.pas = null; return 1; }
        return 0;
    }

    /// <summary>
    /// Avance autant de demandes que le budget de l'image le permet.
    /// </summary>
    public static void AvancerLesPreparationsDuPerchoir()
    {
        for (int i = 0; i < demandesDuPerchoir.Count;)
        {
            ResteDuBudget();
            // The first step of a frame always runs, even if its estimate alone is over budget.
            // This keeps the queue moving. Later steps stop when the estimate would push the frame
            // past the budget.
            if (consommeCetteImageMs > 0 && consommeCetteImageMs + EstimationDuPasDuPerchoirMs > BudgetDuCalculDecoupeMs) return;
            DemandeDuPerchoir d = demandesDuPerchoir[i];
            double debut = Maintenant();
            int resultat;
            try { resultat = AvancerLaDemande(d); }
            catch (Exception e)
            {
                // A failed preparation counts as finished. Clearing its pieces means no deferred
                // re-placement is queued for a surface that never got ready, and those pieces keep
                // their current seat.
                resultat = 1; d.pieces.Clear();
                Debug.LogWarning("[CosmeticAttach] PERCHOIR_PREPARATION_ECHOUEE porteur="
                    + (d.porteur != null ? d.porteur.name : "detruit") + " raison=" + e.GetType().Name
                    + " consequence=assise-d-aujourd-hui");
            }
            // A request that did not start used no time, so it is not charged to the frame budget
            // and the loop moves to the next request.
            if (resultat == 2) { i++; continue; }
            double duree = Maintenant() - debut;
            consommeCetteImageMs += duree;
            NoterLeTravailDeLImage();
            if (duree > PirePasDuPerchoirMs) PirePasDuPerchoirMs = duree;
            if (resultat == 1)
            {
                // Les surfaces sont prêtes : on repose les pièces arrêtées, chacune DANS SON TOUR.
                demandesDuPerchoir.Remove(d);
                PerchoirsPrepares++;
                DiffererLesReposes(d);
            }
        }
    }

    /// <summary>
    /// Reposes de la demande prête : chaque pièce encore provisoire est reposée dans un rejeu
    /// différé, et son coût compte dans le budget de l'image.
    /// </summary>
    private static void DiffererLesReposes(DemandeDuPerchoir d)
    {
        for (int i = 0; i < d.pieces.Count; i++)
        {
            GameObject piece = d.pieces[i];
            // A piece already re-placed by another route, or destroyed, has nothing left to
            // replay.
            if (piece == null || !EstProvisoire(piece)) continue;
            // The replay key holds the instance id, so each piece has one key for its deferred
            // replay. The drain method cancels by that same key.
            DiffererUnRejeu("perchoir:" + piece.GetInstanceID(), 0, delegate
            {
                double debut = Maintenant();
                ReposerLaPiece(piece);
                ResteDuBudget();
                // Re-placing a piece is charged to the same frame budget as preparation, so the
                // queue and its replays share one time limit.
                consommeCetteImageMs += Maintenant() - debut;
                NoterLeTravailDeLImage();
                return true;
            });
        }
        // Destroyed pieces are only purged once the set grows past 64. This keeps the cost of the
        // sweep off the common path.
        if (piecesProvisoires.Count > 64)
        {
            piecesProvisoires.RemoveWhere(p => p == null);
        }
    }

    /// <summary>
    /// Pose UNE pièce de son porteur : le chapeau provisoire par son attache, ou le trajet legacy
    /// du personnage pour les autres pièces. Si la pose refuse, la pièce est oubliée.
    /// </summary>
    private static void ReposerLaPiece(GameObject piece)
    {
        if (piece == null || !EstProvisoire(piece)) return;
        int reposes;
        // TryGetValue leaves the count at 0 for a piece seen for the first time, so the first
        // attempt is stored as 1.
        reposesTentees.TryGetValue(piece, out reposes);
        reposesTentees[piece] = reposes + 1;
        bool pose;
        CosmeticAttach portChapeau = piece.GetComponentInParent<CosmeticAttach>(true);
        // Only the hat currently worn by this attach goes through the hat route. Every other
        // piece, including an older hat, takes the character's legacy route.
        if (portChapeau != null && portChapeau.hatInst == piece)
        {
            pose = portChapeau.ReposerLeChapeauProvisoire();
        }
        else
        {
            Character personnage = piece.GetComponentInParent<Character>(true);
            pose = personnage != null && personnage.ReposerLaPieceLegacyProvisoire(piece);
        }
        if (!pose)
        {
            // La préparation a bien résolu la surface mais la pose refuse QUAND MÊME : la pièce
            // ne revient pas.
            OublierLaPoseProvisoire(piece);
            reposesTentees.Remove(piece);
            return;
        }
        PiecesReposees++;
        // A piece still marked provisional after a successful placement keeps its count. That
        // count limits how many more requests can be made for it.
        if (!EstProvisoire(piece)) reposesTentees.Remove(piece);
        // On élague les pièces détruites (garde-fou, pas une file).
        if (reposesTentees.Count > 64)
        {
            // Keys are collected first and removed afterwards, because a dictionary cannot be
            // changed while it is being enumerated.
            List<GameObject> mortes = new List<GameObject>();
            foreach (GameObject cle in reposesTentees.Keys)
            {
                if (cle == null) mortes.Add(cle);
            }
            for (int e = 0; e < mortes.Count; e++) reposesTentees.Remove(mortes[e]);
        }
    }

    /// <summary>
    /// Vidage BORNÉ pour les bancs : hors jeu, personne n'attend une image, on vide la file
    /// jusqu'au plafond.
    /// </summary>
    public static int DrainerLesPreparationsDuPerchoirPourLesBancs()
    {
        int avant = PiecesReposees;
        // The drain is bounded: at most 256 requests, each with at most 100000 steps. It always
        // takes the head of the list, because every request is removed whatever the result.
        for (int f = 0; f < 256 && demandesDuPerchoir.Count > 0; f++)
        {
            DemandeDuPerchoir d = demandesDuPerchoir[0];
            int resultat;
            for (int s = 0; (resultat = AvancerLaDemande(d)) == 0 && s < 100000; s++) { }
            demandesDuPerchoir.Remove(d);
            // A request that could not start is dropped without re-placing its pieces. Those
            // pieces stay provisional.
            if (resultat == 2) continue; // non commencée : il n'y a rien à reposer
            PerchoirsPrepares++;
            for (int i = 0; i < d.pieces.Count; i++)
            {
                GameObject piece = d.pieces[i];
                // The deferred replay for the same piece is cancelled before the direct
                // re-placement, so the piece is not placed twice.
                if (piece != null) AnnulerLeRejeuDiffere("perchoir:" + piece.GetInstanceID());
                ReposerLaPiece(piece);
            }
        }
        return PiecesReposees - avant;
    }

    /// <summary>
    /// Le match qui commence n'attend pas la garantie du perchoir : tout ce qui était en attente
    /// est oublié.
    /// </summary>
    public static void OublierLaGarantieDuPerchoir()
    {
        demandesDuPerchoir.Clear();
        piecesProvisoires.Clear();
        reposesTentees.Clear();
        // The slice flags are reset along with the queues. Otherwise a new match could start
        // believing a slice is still running and refuse its first requests.
        trancheDecoupeeEnCours = false;
        perchoirRefuseDansLaTranche = false;
    }

    private CosmeticPlacementContexte ContexteDePose()
    {
        CosmeticPlacementContexte contexte = default;
        contexte.anchors = GetComponent<CosmeticAnchors>();
        if (contexte.anchors == null) contexte.anchors = GetComponentInChildren<CosmeticAnchors>(true);
        contexte.corps = ResolveBodyRenderer();
        contexte.repereDeSecours = avatarRef != null ? avatarRef.root : null;
        contexte.visage = GetComponentInChildren<CreatureFaceController>(true);
        return contexte;
    }

    public CosmeticPlacement PlacementVoulu(string type)
    {
        // An unknown type falls back to the default placement, in the same way as a type with
        // nothing remembered.
        return type == "hat" ? vouluChapeau : type == "glasses" ? vouluLunettes : type == "boots" ? vouluChaussures : CosmeticPlacement.Defaut;
    }

    /// <summary>
    /// CE QU'IL Y A SUR LE JOUEUR : le placement porté par la PIÈCE sur ce personnage. Le demandé
    /// se lit à part.
    /// </summary>
    public CosmeticPlacement PlacementApplique(string type)
    {
        CosmeticPlacementPiece piece = PieceDuType(type);
        return piece != null ? piece.applique : CosmeticPlacement.Defaut;
    }

    /// <summary>
    /// Le facteur par lequel la couronne du chapeau est descendue pour tenir dans la tête.
    /// 1 quand il n'y a pas de chapeau.
    /// </summary>
    public float FacteurDeCoiffe(string type)
    {
        if (type != "hat" || hatInst == null) return 1f;
        CosmeticPlacementPiece piece = PieceDuType(type);
        // The stored piece belongs to an older hat, or there is none. In that case the factor is
        // recomputed from the base scale if one is known, or else from the hat's current local
        // scale.
        if (piece == null || piece.instance != hatInst)
        {
            // Pièce absente ou périmée : on recalcule à la volée depuis l'échelle d'origine.
            return CosmeticHatCrown.FacteurDuChapeauPose(hatInst, piece != null ? piece.echelleDeBase.x : hatInst.transform.localScale.x, AncresDuPorteur());
        }
        return CosmeticHatCrown.FacteurDuChapeauPose(piece, AncresDuPorteur());
    }

    /// <summary>Le chapeau tel qu'il est posé, ou null s'il n'y en a pas.</summary>
    internal GameObject ChapeauPose { get { return hatInst; } }

    /// <summary>
    /// Le placement qui a été DEMANDÉ pour la pièce posée de ce type. Défaut si rien de posé sur
    /// ce personnage.
    /// </summary>
    public CosmeticPlacement PlacementDemande(string type)
    {
        CosmeticPlacementPiece piece = PieceDuType(type);
        return piece != null ? piece.demande : CosmeticPlacement.Defaut;
    }

    /// <summary>
    /// La pièce possédée pour ce type, SI son instance est encore la pièce posée.
    /// </summary>
    private CosmeticPlacementPiece PieceDuType(string type)
    {
        if (type == "hat")
        {
            // A stored piece counts only while its instance is still the worn hat. A replaced hat
            // makes every reader below return the default.
            return poseChapeau.Vaut(hatInst) ? poseChapeau : null;
        }

        if (type == "glasses")
        {
            return poseLunettes.Vaut(glassesInst) ? poseLunettes : null;
        }

        if (type == "boots")
        {
            // Piece is per-foot : either boot instance counts as "boots".
            if (poseBotteDroite.Vaut(bootRInst)) return poseBotteDroite;
            if (poseBotteGauche.Vaut(bootLInst)) return poseBotteGauche;
        }

        return null;
    }

    /// <summary>
    /// Retient les placements VOULUS, AVANT l'application elle-même : une réapplication de la tenue
    /// hors d'un choix garde ainsi l'intention retenue ici.
    /// </summary>
    public void RetenirLesPlacements(CosmeticPlacement chapeau, CosmeticPlacement lunettes, CosmeticPlacement chaussures)
    {
        vouluChapeau = chapeau;
        vouluLunettes = lunettes;
        vouluChaussures = chaussures;
    }

    /// <summary>
    /// Définit le placement voulu d'un slot et l'applique à la pièce posée. Faux pour un type
    /// inconnu.
    /// </summary>
    public bool DefinirLePlacement(string type, CosmeticPlacement placement)
    {
        if (type == "hat") vouluChapeau = placement;
        else if (type == "glasses") vouluLunettes = placement;
        else if (type == "boots") vouluChaussures = placement;
        else return false; // type inconnu : rien à poser
        return AppliquerLePlacement(type);
    }

    /// <summary>
    /// Repose chaque pièce que la tenue porte DÉJÀ, SI son placement voulu a changé depuis. Sans
    /// état changé, rien n'est rejoué.
    /// </summary>
    public void AppliquerLesPlacementsVoulus()
    {
        // The check compares the placement requested on the piece, not the one applied. A
        // placement that failed is therefore not retried until the wanted placement changes.
        if (hatInst != null && PlacementDemande("hat") != vouluChapeau) AppliquerLePlacement("hat");
        if (glassesInst != null && PlacementDemande("glasses") != vouluLunettes) AppliquerLePlacement("glasses");
        if (bootLInst != null || bootRInst != null)
        {
            // Chaque botte est vérifiée : une botte dont le placement n'a pas pris doit y
            // retourner même si l'autre est posée.
            if (!ChaussuresPortent(vouluChaussures)) AppliquerLePlacement("boots");
        }
    }

    private bool ChaussuresPortent(CosmeticPlacement placement)
    {
        // A missing boot counts as already carrying the placement, so a single boot is enough to
        // decide.
        bool gauche = bootLInst == null || (poseBotteGauche.Vaut(bootLInst) && poseBotteGauche.demande == placement);
        bool droite = bootRInst == null || (poseBotteDroite.Vaut(bootRInst) && poseBotteDroite.demande == placement);
        return gauche && droite;
    }

    private void OublierLePlacement(string type)
    {
        if (type == "hat") vouluChapeau = CosmeticPlacement.Defaut;
        else if (type == "glasses") vouluLunettes = CosmeticPlacement.Defaut;
        else if (type == "boots") vouluChaussures = CosmeticPlacement.Defaut;
    }

    /// <summary>
    /// Le chemin de la tenue AVEC les placements retenus.
    /// </summary>
    /// <param name="creatureRoot">Racine de la créature (porte le CosmeticAttach), pour retenir le placement.</param>
    /// <param name="anchors">Ancres du corps actuellement affiché (peut être null : aucun os n'est requis).</param>
    /// <param name="avatar">Avatar source.</param>
    /// <param name="slugChapeauDemande">Slug choisi par le joueur. Null/vide = pas de chapeau.</param>
    /// <param name="slugLunettesDemande">Slug choisi par le joueur.</param>
    /// <param name="slugChaussuresDemande">Slug choisi par le joueur.</param>
    public static CosmeticAttach AppliquerLaTenuePipeline(
        GameObject creatureRoot,
        CosmeticAnchors anchors,
        CreatureAvatar avatar,
        string slugChapeauDemande,
        string slugLunettesDemande,
        string slugChaussuresDemande,
        CosmeticPlacement placementChapeau,
        CosmeticPlacement placementLunettes,
        CosmeticPlacement placementChaussures)
    {
        // The wanted placements are stored on the existing attach before the outfit runs. A
        // reapply during the outfit then uses them.
        CosmeticAttach attachRetenu = creatureRoot != null ? creatureRoot.GetComponent<CosmeticAttach>() : null;
        if (attachRetenu != null)
        {
            attachRetenu.RetenirLesPlacements(placementChapeau, placementLunettes, placementChaussures);
        }

        CosmeticAttach attach = AppliquerLaTenuePipeline(creatureRoot, anchors, avatar, slugChapeauDemande, slugLunettesDemande, slugChaussuresDemande);
        // The outfit may have created or replaced the attach, so the placements are given again to
        // whichever attach it returned.
        RedonnerLesPlacements(attach, placementChapeau, placementLunettes, placementChaussures);
        return attach;
    }

    /// <summary>
    /// Applique la tenue avec les pièces générées et les placements retenus, et dit combien de
    /// pièces générées ont été posées.
    /// </summary>
    public static CosmeticAttach AppliquerLaTenueEtDireLesPiecesGenereesPosees(
        GameObject creatureRoot,
        CosmeticAnchors anchors,
        CreatureAvatar avatar,
        string slugChapeauDemande,
        string slugLunettesDemande,
        string slugChaussuresDemande,
        Refonte.Hermes.CosmeticPieceGabarit chapeauGenere,
        Refonte.Hermes.CosmeticPieceGabarit lunettesGenerees,
        Refonte.Hermes.CosmeticPieceGabarit chaussuresGenerees,
        CosmeticPlacement placementChapeau,
        CosmeticPlacement placementLunettes,
        CosmeticPlacement placementChaussures,
        out int posees)
    {
        CosmeticAttach attachRetenu = creatureRoot != null ? creatureRoot.GetComponent<CosmeticAttach>() : null;
        if (attachRetenu != null)
        {
            attachRetenu.RetenirLesPlacements(placementChapeau, placementLunettes, placementChaussures);
        }

        CosmeticAttach attach = AppliquerLaTenueEtDireLesPiecesGenereesPosees(creatureRoot, anchors, avatar, slugChapeauDemande, slugLunettesDemande, slugChaussuresDemande, chapeauGenere, lunettesGenerees, chaussuresGenerees, out posees);
        RedonnerLesPlacements(attach, placementChapeau, placementLunettes, placementChaussures);
        return attach;
    }

    /// <summary>
    /// L'attache a pu être créée ou remplacée PENDANT la tenue : le placement retenu lui est
    /// redonné et appliqué.
    /// </summary>
    private static void RedonnerLesPlacements(CosmeticAttach attach, CosmeticPlacement chapeau, CosmeticPlacement lunettes, CosmeticPlacement chaussures)
    {
        if (attach == null) return;
        attach.RetenirLesPlacements(chapeau, lunettes, chaussures);
        attach.AppliquerLesPlacementsVoulus();
    }

    /// <summary>
    /// Réapplique le placement voulu à la pièce posée de ce type, par le cache.
    /// </summary>
    private bool AppliquerLePlacement(string type)
    {
        bool pose = false;
        if (type == "hat")
        {
            pose = poseChapeau.Vaut(hatInst) && AppliquerAvecLeCache(poseChapeau, vouluChapeau);
            // The eye offsets are stored even when the hat placement fails, as long as the hat is
            // still the stored piece.
            if (poseChapeau.Vaut(hatInst))
            {
                // Re-snapshot des décalages des yeux avec la pose du chapeau.
                Vector4 yeux;
                DecalagesDesYeux(GetComponentInChildren<CreatureFaceController>(true), out yeux);
                poseChapeau.yeuxAppliques = yeux;
            }
        }
        else if (type == "glasses")
        {
            pose = poseLunettes.Vaut(glassesInst) && AppliquerAvecLeCache(poseLunettes, vouluLunettes);
        }
        else if (type == "boots")
        {
            bool droite = poseBotteDroite.Vaut(bootRInst) && AppliquerAvecLeCache(poseBotteDroite, vouluChaussures);
            // Les deux pieds se posent même si le premier n'a rien changé.
            bool gauche = poseBotteGauche.Vaut(bootLInst) && AppliquerAvecLeCache(poseBotteGauche, vouluChaussures);
            pose = droite || gauche;
        }

        // The shown placement is recorded with the wanted value whether the application worked or
        // not.
        NoterUnePoseMontree(type, PlacementVoulu(type));
        return pose;
    }

    private void ApresLaPoseDuChapeau(CosmeticAnchors anchors, Vector3 echelleDeBase)
    {
        if (hatInst == null) return;
        poseChapeau.Capturer(hatInst, CosmeticPlacementKind.Chapeau);
        poseChapeau.rotationDeBase = Quaternion.identity;
        poseChapeau.echelleDeBase = echelleDeBase;
        poseChapeau.redresser = true;
        placementPoseAuMontage = true;
        if (!vouluChapeau.EstDefaut)
        {
            // With the default wanted placement, nothing is applied and mounting counts as
            // successful.
            placementPoseAuMontage = AppliquerLePlacement(poseChapeau, ContexteDePose(), vouluChapeau);
        }
    }

    private void ApresLaPoseDesLunettes(CosmeticAnchors anchors, float unite, Vector3 normaleDuVisage)
    {
        if (glassesInst == null || anchors == null || anchors.faceFront == null) return;
        poseLunettes.Capturer(glassesInst, CosmeticPlacementKind.Lunettes);
        CapturerLeRepereDuVisage(poseLunettes, anchors.faceFront, unite, normaleDuVisage);
        // Le champ mémorisé pour CETTE instance est repris dans le repère du visage ; sinon le
        // champ natif reste.
        if (champEnAttente != null && champEnAttenteDe == glassesInst)
        {
            Transform repere = anchors.faceFront;
            poseLunettes.champ = champEnAttente;
            poseLunettes.champEssaye = true;
            poseLunettes.champOrigineL = repere.InverseTransformPoint(champEnAttenteOrigine);
            poseLunettes.champDroiteL = repere.InverseTransformDirection(champEnAttenteDroite);
            poseLunettes.champHautL = repere.InverseTransformDirection(champEnAttenteHaut);
            poseLunettes.champNormaleL = repere.InverseTransformDirection(champEnAttenteNormale);
        }
        // The stored field is cleared in every case, so it can never be applied to a later pair of
        // glasses.
        champEnAttente = null;
        champEnAttenteDe = null;
        placementPoseAuMontage = true;
        CosmeticPlacementContexte contexte = ContexteDePose();
        // Glasses are also re-placed when the eyes have been moved, even if the wanted placement
        // is the default.
        if (!vouluLunettes.EstDefaut || YeuxDeplaces(contexte.visage))
        {
            placementPoseAuMontage = AppliquerLePlacement(poseLunettes, contexte, vouluLunettes);
        }
    }

    private void ApresLaPoseDesChaussures(CosmeticAnchors anchors)
    {
        bool pose = false;
        // A boot is captured only when it is a new instance. Capturing it again would turn its
        // current, already placed pose into the neutral one.
        if (bootRInst != null && !poseBotteDroite.Vaut(bootRInst))
        {
            poseBotteDroite.Capturer(bootRInst, CosmeticPlacementKind.Chaussures);
            poseBotteDroite.gauche = false;
            pose = true;
        }

        if (bootLInst != null && !poseBotteGauche.Vaut(bootLInst))
        {
            poseBotteGauche.Capturer(bootLInst, CosmeticPlacementKind.Chaussures);
            poseBotteGauche.gauche = true;
            pose = true;
        }

        placementPoseBotteDroite = true;
        placementPoseBotteGauche = true;
        if (pose && !vouluChaussures.EstDefaut)
        {
            CosmeticPlacementContexte contexte = ContexteDePose();
            if (poseBotteDroite.Vaut(bootRInst))
            {
                placementPoseBotteDroite = AppliquerLePlacement(poseBotteDroite, contexte, vouluChaussures);
            }
            if (poseBotteGauche.Vaut(bootLInst))
            {
                placementPoseBotteGauche = AppliquerLePlacement(poseBotteGauche, contexte, vouluChaussures);
            }
        }
    }
    
    /// <summary>
    /// Retient le champ du calcul provisoire pour CETTE instance, avec son origine et ses axes :
    /// il sera repris à la pose des lunettes.
    /// </summary>
    private void MemoriserLeChampDesLunettes(CosmeticAnchors anchors, GameObject inst, SkinDepthField field, Vector3 origin, Vector3 right, Vector3 up, Vector3 normal)
    {
        champEnAttente = field;
        champEnAttenteDe = inst;
        champEnAttenteOrigine = origin;
        champEnAttenteDroite = right;
        champEnAttenteHaut = up;
        champEnAttenteNormale = normal;
    }
    /// <summary>
    /// Le repère du visage, pour poser un objet « à plat contre le visage » sans que l'objet n'en
    /// connaisse la pente.
    /// </summary>
    public static void CapturerLeRepereDuVisage(CosmeticAttach.CosmeticPlacementPiece piece, Transform visage, float unite, Vector3 normaleDuVisage)
    {
        if (piece == null || visage == null) return;
        piece.unite = unite;
        // A normal shorter than 0.001 counts as absent, and the face's forward axis is used
        // instead.
        Vector3 normale = normaleDuVisage.sqrMagnitude > 1e-06f ? normaleDuVisage.normalized : visage.forward;
        // Right is flattened into the plane of the normal. If it ends up almost parallel (squared
        // length under 1e-8), the raw right axis is kept.
        Vector3 droite = Vector3.ProjectOnPlane(visage.right, normale);
        if (droite.sqrMagnitude < 1e-08f) droite = visage.right;
        droite.Normalize();
        // Up is the cross product of normal and right, so the three axes form a right-angled
        // frame. They are stored in face space so they stay valid when the face turns.
        Vector3 haut = Vector3.Cross(normale, droite).normalized;
        piece.visageDroiteL = visage.InverseTransformDirection(droite);
        piece.visageHautL = visage.InverseTransformDirection(haut);
        piece.visageNormaleL = visage.InverseTransformDirection(normale);
        piece.repereDeVisage = true;
    }

    /// <summary>
    /// Capture le frame neutre d'une pièce legacy (plaque de visage ou couvre-chef).
    /// </summary>
    public static bool CapturerUnePieceLegacy(CosmeticAttach.CosmeticPlacementPiece piece, GameObject inst, bool faceplate, CosmeticAttach.CosmeticPlacementContexte contexte, GameObject porteur)
    {
        if (piece == null || inst == null || contexte.anchors == null) return false;
        CosmeticAnchors anchors = contexte.anchors;
        // Sans l'ancre requise, la mesure partirait d'un repère faux : la pièce n'est pas capturée.
        if (faceplate ? anchors.faceFront == null : anchors.hatTop == null) return false;
        piece.Capturer(inst, faceplate ? CosmeticPlacementKind.Lunettes : CosmeticPlacementKind.Chapeau);
        piece.redresser = false;
        if (faceplate)
        {
            float unite;
            Vector3 centre, droite;
            Vector3[] rotations;
            bool mesure = MeasureFaceplate(porteur, anchors, out unite, out centre, out droite, out rotations);
            // When the measurement fails, the radius comes from the anchors. If that radius was
            // derived from a measured width, dividing by 0.45 scales it back up: a fit radius of
            // 0.09 gives 0.2.
            float rayon = mesure && unite > 0.001f ? unite : anchors.faceRadiusFromMeasuredWidth ? anchors.faceFitRadius / 0.45f : anchors.faceFitRadius;
            CosmeticAttach.CapturerLeRepereDuVisage(piece, anchors.faceFront, rayon, mesure ? droite : Vector3.zero);
        }
        return true;
    }

    /// <summary>
    /// L'entrée du pipeline : POSE l'état décidé pour CETTE pièce, d'un seul tenant, dans une
    /// session de sommets.
    /// </summary>
    public static bool AppliquerLePlacement(CosmeticPlacementPiece piece, CosmeticPlacementContexte contexte, CosmeticPlacement placement)
    {
        ResultatDePlacement verdict = new ResultatDePlacement();
        // The iterator body runs only on MoveNext. All of the placement work therefore happens
        // inside the vertex session opened next, and the session is always closed.
        IEnumerator<bool> pas = AppliquerLePlacementPasAPas(piece, contexte, placement, verdict);
        CosmeticPieceSamples.OuvrirUneSessionDeSommets();
        try { while (pas.MoveNext()) { } }
        finally { CosmeticPieceSamples.FermerUneSessionDeSommets(); }
        return verdict.pose;
    }

    /// <summary>
    /// La forme pas à pas du pipeline : le chapeau peut rendre la main entre ses étapes, les
    /// lunettes et les bottes se posent d'un seul pas. Le verdict est écrit dans le résultat.
    /// </summary>
    internal static IEnumerator<bool> AppliquerLePlacementPasAPas(CosmeticPlacementPiece piece, CosmeticPlacementContexte contexte, CosmeticPlacement placement, ResultatDePlacement resultat)
    {
        resultat.pose = false;
        if (piece == null || piece.instance == null) yield break;
        // The piece goes back to its neutral pose and the applied value is reset first, so each
        // placement starts from neutral and never adds to the previous one.
        piece.Restaurer();
        piece.applique = CosmeticPlacement.Defaut;
        piece.demande = placement;
        Vector4 eyesOffset = Vector4.zero;
        bool deplaceYeux = false;
        if (piece.kind == CosmeticPlacementKind.Lunettes && DecalagesDesYeux(contexte.visage, out eyesOffset))
        {
            Vector3 eyesOrigineMonde;
            deplaceYeux = TryDeplacementDesYeux(piece, contexte, DroiteDuVisage(piece, contexte), out eyesOrigineMonde);
        }
        if (piece.kind == CosmeticPlacementKind.Chapeau)
        {
            DecalagesDesYeux(contexte.visage, out eyesOffset);
        }
        piece.yeuxAppliques = eyesOffset;
        // The default placement with unmoved eyes needs no work and counts as placed.
        if (placement.EstDefaut && !deplaceYeux)
        {
            resultat.pose = true;
            yield break;
        }

        switch (piece.kind)
        {
            case CosmeticPlacementKind.Lunettes:
                resultat.pose = AppliquerAuxLunettes(piece, contexte, placement);
                yield break;
            case CosmeticPlacementKind.Chaussures:
                resultat.pose = AppliquerAUneBotte(piece, contexte, placement);
                yield break;
            default:
                IEnumerator<bool> chapeau = AppliquerAuChapeauPasAPas(piece, contexte, placement, resultat);
                while (chapeau.MoveNext()) yield return true;
                yield break;
        }
    }

    /// <summary>
    /// Le repère du porteur : la verticale du repère donné, orientée par le visage, à défaut par
    /// le haut du chapeau, à défaut par le repère lui-même.
    /// </summary>
    private static CosmeticPlacementFrame RepereDuPorteur(Transform repereVertical, CosmeticAnchors anchors)
    {
        if (repereVertical == null) return default(CosmeticPlacementFrame);
        Vector3 axeDuVisage = anchors != null && anchors.faceFront != null ? anchors.faceFront.forward
            : anchors != null && anchors.hatTop != null ? anchors.hatTop.forward
            : repereVertical.forward;
        CosmeticPlacementFrame frame = CosmeticPlacementFrame.De(repereVertical.up, axeDuVisage);
        // If the face axis is parallel to the vertical, the frame falls back to the reference's
        // own forward axis.
        if (!frame.Valide) frame = CosmeticPlacementFrame.De(repereVertical.up, repereVertical.forward);
        return frame;
    }

    /// <summary>
    /// L'obstacle corporel du chapeau : les rayons du crâne, posés le long de la verticale du
    /// porteur sous l'apex de la tête, relevé de la hauteur de coiffe.
    /// </summary>
    private static Crane CraneDe(CosmeticAnchors anchors, Transform repereVertical)
    {
        Crane crane = default;
        if (anchors == null || anchors.hatTop == null || repereVertical == null) return crane;
        Vector3 rayons = anchors.hatSkullRadii;
        // Tête dégénérée ou pas encore mesurée : pas d'obstacle du tout.
        if (rayons.x <= 1e-4f || rayons.y <= 1e-4f || rayons.z <= 1e-4f) return crane;
        crane.rotation = repereVertical.rotation;
        crane.rayons = rayons;
        crane.apex = anchors.hatTop.position;
        if (anchors.hatHeadwearLift > 0f) crane.apex += crane.rotation * Vector3.up * anchors.hatHeadwearLift;
        // Worked example: with identity rotation, a top at height 1.80, a lift of 0.02 and a
        // vertical radius of 0.12, the apex is at 1.82 and the centre at 1.70.
        crane.centre = crane.apex - crane.rotation * Vector3.up * rayons.y;
        crane.valide = true;
        return crane;
    }

}
