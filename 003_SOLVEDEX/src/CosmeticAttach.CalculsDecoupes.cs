/*
 * Runs pose computations for cosmetic pieces in slices spread over frames, plus the hat-seat
 * lookups those computations need. Each queue (FileDecoupee) gets a hidden clone of its wearer,
 * called the ghost, or adopts a shared one. The template is mounted on the ghost, then a step
 * iterator computes and stores the pose of every piece missing from posesEnCache.
 * AvancerLesCalculsDecoupes visits the queues in rotating order and gives each one a slice through
 * Trancher, within a per-frame millisecond budget held in static state: consommeCetteImageMs,
 * imageDuBudgetDecoupe and imageDeLaDerniereNaissance. A step that leaves a pure computation hands
 * it to a Task, and the next slice waits for it. A failure, or the end of the work, releases the
 * queue through LibererLaFile, which destroys the ghost root once no queue is left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

public partial class CosmeticAttach : MonoBehaviour
{
    // ---------------------------------------------------------------
    #region Pose copiée du visible et calcul par tranches

    /// <summary>Copie le porteur visible dans un fantôme caché, avec sa pose
    /// sauvée, son visage, son avatar et les pièces du type à calculer. Échoue
    /// si la signature du fantôme diffère de celle du visible.</summary>
    static bool CreerLeFantome(FileDecoupee file, out string echec) {
        // Stays null on success; each failure path sets a short reason, which the caller later
        // passes to LibererLaFile.
        echec = null;
        GameObject porteur = file.porteur;
        CosmeticAnchors ancresDuPorteur = AncresDe(porteur);
        if (ancresDuPorteur == null) {
            echec = "porteur-sans-ancres";
            return false;
        }
        ReleverLaPoseSauvee(ancresDuPorteur);
        // The ghost is stored on the queue and counted before any later check can fail, so a
        // failed creation still leaves file.fantome set for DetruireLeFantome to remove when the
        // queue is released.
        GameObject fantome = Instantiate(porteur, RacineDesFantomes(), false);
        file.fantome = fantome;
        FantomesCrees++;
        fantome.name = "Fantome_" + porteur.name;
        var correspondance = new Dictionary<Transform, Transform>();
        // Maps each wearer transform to the ghost transform at the same place in the hierarchy;
        // the pose bones, face, avatar and pieces below are all translated through this map.
        Apparier(porteur.transform, fantome.transform, correspondance);
        // Outside play mode every ghost object, inactive ones included, is flagged DontSave so it
        // is not written out with the scene.
        if (!Application.isPlaying) {
            foreach (Transform t in fantome.GetComponentsInChildren<Transform>(true)) {
                t.gameObject.hideFlags |= HideFlags.DontSave;
            }
        }
        CosmeticAnchors ancresDuFantome = AncresDe(fantome);
        if (ancresDuFantome == null) {
            echec = "fantome-sans-ancres";
            return false;
        }
        RecopierLaPoseSauvee(ancresDuPorteur, ancresDuFantome, correspondance);
        CreatureFaceController visage = porteur.GetComponentInChildren<CreatureFaceController>(true);
        Transform visageCopie;
        // The face state is copied only when the wearer has a face controller, its copy exists in
        // the ghost, and that copy carries the component.
        if (visage != null && correspondance.TryGetValue(visage.transform, out visageCopie)) {
            CreatureFaceController copie = visageCopie.GetComponent<CreatureFaceController>();
            if (copie != null) copie.RecopierLeVisageDe(visage);
        }
        CosmeticAttach attache = fantome.GetComponent<CosmeticAttach>();
        // The clone usually already carries the CosmeticAttach copied by Instantiate; one is added
        // only when it is missing.
        if (attache == null) attache = fantome.AddComponent<CosmeticAttach>();
        file.attacheDuFantome = attache;
        // The avatar comes from the visible attach when there is one, otherwise from the wearer
        // itself, and is then mapped onto the ghost; it ends as null when the avatar is not inside
        // the wearer hierarchy.
        CreatureAvatar avatar = file.visible != null
            ? file.visible.avatarRef
            : porteur.GetComponent<CreatureAvatar>();
        Transform avatarCopie;
        attache.avatarRef = avatar != null && correspondance.TryGetValue(avatar.transform, out avatarCopie)
            ? avatarCopie.GetComponent<CreatureAvatar>()
            : null;
        file.pieces.Clear();
        // Without a template, the pieces are the visible attach's current pieces of this type,
        // each rebuilt for its ghost counterpart; one unmapped piece fails the whole creation. The
        // shared buffer is cleared on both exits so it holds no references.
        if (file.gabarit == null) {
            tamponDesPieces.Clear();
            file.visible.AjouterLesPiecesDuType(file.type, tamponDesPieces);
            for (int p = 0; p < tamponDesPieces.Count; p++) {
                Transform copie;
                if (!correspondance.TryGetValue(tamponDesPieces[p].instance.transform, out copie)) {
                    tamponDesPieces.Clear();
                    echec = "piece-absente-du-fantome";
                    return false;
                }
                file.pieces.Add(tamponDesPieces[p].CopiePour(copie.gameObject));
            }
            tamponDesPieces.Clear();
        }
        // Both Idle signatures must exist and be equal; each side caches its signature in its own
        // ref field, and a wearer without a visible attach uses the queue's field.
        SignatureDePorteur signatureDuFantome = SignatureDe(fantome, ReferenceDePose.Idle,
            ref attache.signatureDuPorteur);
        SignatureDePorteur signatureDuVisible = file.visible != null
            ? SignatureDe(porteur, ReferenceDePose.Idle, ref file.visible.signatureDuPorteur)
            : SignatureDe(porteur, ReferenceDePose.Idle, ref file.signatureSansAttache);
        if (signatureDuFantome == null || signatureDuVisible == null
                || !signatureDuFantome.Equals(signatureDuVisible)) {
            echec = "signature-differente";
            return false;
        }
        return true;
    }

    /// <summary>Associe chaque transform du visible à celui du fantôme au
    /// même rang dans la hiérarchie.</summary>
    static void Apparier(Transform visible, Transform fantome,
            Dictionary<Transform, Transform> correspondance) {
        // Children are paired by index, and only up to the smaller child count. For example, with
        // 3 children on the wearer and 2 on the ghost, the third child and its whole subtree stay
        // unmapped.
        correspondance[visible] = fantome;
        int enfants = Mathf.Min(visible.childCount, fantome.childCount);
        for (int i = 0; i < enfants; i++) {
            Apparier(visible.GetChild(i), fantome.GetChild(i), correspondance);
        }
    }

    /// <summary>Reporte la pose sauvée du visible sur les os correspondants
    /// du fantôme.</summary>
    static void RecopierLaPoseSauvee(CosmeticAnchors visible, CosmeticAnchors fantome,
            Dictionary<Transform, Transform> correspondance) {
        // A wearer without saved bones gives a ghost without saved bones.
        Transform[] os = visible.poseSauveeOs;
        if (os == null) {
            fantome.poseSauveeOs = null;
            return;
        }
        var osDuFantome = new Transform[os.Length];
        for (int i = 0; i < os.Length; i++) {
            Transform copie;
            // Bones missing from the map become null entries, which keeps the indices aligned with
            // the position, rotation and scale arrays cloned below.
            osDuFantome[i] = os[i] != null && correspondance.TryGetValue(os[i], out copie) ? copie : null;
        }
        fantome.poseSauveeOs = osDuFantome;
        // The arrays are cloned so that later changes on the ghost do not reach the wearer's saved
        // pose.
        fantome.poseSauveePositions = (Vector3[])visible.poseSauveePositions.Clone();
        fantome.poseSauveeRotations = (Quaternion[])visible.poseSauveeRotations.Clone();
        fantome.poseSauveeEchelles = (Vector3[])visible.poseSauveeEchelles.Clone();
    }

    /// <summary>Quitte un fantôme partagé, ou détruit le fantôme propre à la
    /// file avec les maillages qu'il possède.</summary>
    static void DetruireLeFantome(FileDecoupee file) {
        // When the queue was only one user of a shared ghost, the ghost stays for the others and
        // only this queue's references are reset.
        if (QuitterLeFantomePartage(file)) {
            file.fantome = null;
            file.attacheDuFantome = null;
            file.pieces.Clear();
            file.sommets.Clear();
            file.monte = false;
            return;
        }
        if (file.fantome != null) {
            // Objects held by mesh owners are destroyed explicitly, because destroying the ghost
            // GameObject only removes its own hierarchy.
            foreach (CosmeticRuntimeMeshOwner proprietaire
                    in file.fantome.GetComponentsInChildren<CosmeticRuntimeMeshOwner>(true)) {
                if (proprietaire.owned != null) {
                    DetruireObjet(proprietaire.owned);
                    proprietaire.owned = null;
                }
            }
            DetruireObjet(file.fantome);
            FantomesLiberes++;
        }
        file.fantome = null;
        file.attacheDuFantome = null;
        file.pieces.Clear();
        file.sommets.Clear();
        file.monte = false;
    }

    /// <summary>
    /// Destroy is deferred and meant for play mode; in the editor outside play, DestroyImmediate is
    /// needed.
    /// </summary>
    static void DetruireObjet(UnityEngine.Object objet) {
        if (Application.isPlaying) {
            Destroy(objet);
            return;
        }
        DestroyImmediate(objet);
    }

    /// <summary>Abandonne une file : détruit son fantôme, note un refus pour
    /// une raison anormale et retire la racine des fantômes quand plus aucune
    /// file n'existe.</summary>
    static void LibererLaFile(FileDecoupee file, string raison) {
        // Marking the queue released first makes any second call, including a nested one during
        // the teardown below, do nothing.
        if (file.liberee) return;
        file.liberee = true;
        DesinscrireLesCles(file);
        // Counts a computation dropped while it was in flight; a Task that is still running is
        // dropped without being awaited.
        if (file.enVol) CalculsDecoupesAbandonnes++;
        file.enVol = false;
        file.enAttente = false;
        file.pas = null;
        file.issue = null;
        file.travail = null;
        file.tache = null;
        DetruireLeFantome(file);
        filesDecoupees.Remove(file);
        DerniereLiberationDeFantome = raison ?? string.Empty;
        // A signature mismatch while the wearer itself is being sliced is not recorded as a
        // refusal.
        bool porteurEnTranche = raison == "signature-differente" && PorteurTranche(file.porteur);
        if (EstUneRaisonAnormale(raison) && file.porteur != null && !porteurEnTranche) {
            // The refusal keeps the wearer, the type and the source: the template's Piece or its
            // PieceDroite, or sourcePosee when there is no template.
            refusDecoupes.Add(new RefusDecoupe {
                porteur = file.porteur,
                type = file.type,
                source = file.gabarit != null
                    ? (file.gabarit.Piece != null ? file.gabarit.Piece : file.gabarit.PieceDroite)
                    : file.sourcePosee,
            });
        }
        if (EstUneRaisonAnormale(raison)) {
            // HashSet.Add returns false for a reason already logged, so the warning appears once
            // per distinct reason.
            if (abandonsDecoupesDits.Add(raison ?? string.Empty)) {
                Debug.LogWarning("[CosmeticAttach] CALCUL_DECOUPE_ABANDONNE raison=" + raison
                    + " consequence=pose-calculee-d-un-trait-a-la-prochaine-demande");
            }
        }
        // With the last queue gone, the shared-ghost table is cleared and the ghost root is
        // destroyed.
        if (filesDecoupees.Count == 0) {
            fantomesPartages.Clear();
            if (racineDesFantomes != null) {
                DetruireObjet(racineDesFantomes);
                racineDesFantomes = null;
            }
        }
    }

    static bool EstUneRaisonAnormale(string raison) {
        // Only these reasons, plus any starting with "exception", count as abnormal. Reasons such
        // as "fin-des-calculs", "solde-sans-perchoir", "perchoir-non-prepare", "fantome-refuse"
        // and "calcul-sans-issue" produce neither a refusal nor a warning.
        return raison != null
            && (raison.StartsWith("exception", StringComparison.Ordinal)
                || raison == "signature-differente"
                || raison == "montage-refuse"
                || raison == "reference-impossible"
                || raison == "defaut-absent-du-cache"
                || raison == "non-rangee"
                || raison == "cle-introuvable"
                || raison == "porteur-sans-ancres"
                || raison == "fantome-sans-ancres"
                || raison == "piece-absente-du-fantome");
    }

    public static void AbandonnerLesCalculsDecoupes(GameObject porteur, string raison) {
        // Walks backward because each release removes entries; the bound check covers a release
        // that shrinks the list by more than one.
        for (int i = filesDecoupees.Count - 1; i >= 0; i--) {
            if (i < filesDecoupees.Count && filesDecoupees[i].porteur == porteur) {
                LibererLaFile(filesDecoupees[i], raison);
            }
        }
    }

    public static void AbandonnerTousLesCalculsDecoupes(string raison) {
        // Releases the last queue until the list is empty; each release removes that queue from
        // filesDecoupees.
        while (filesDecoupees.Count > 0) {
            LibererLaFile(filesDecoupees[filesDecoupees.Count - 1], raison);
        }
    }

    /// <summary>Calcul pas à pas d'une file : prépare la coiffe, monte le
    /// gabarit sur le fantôme puis calcule et range la pose de chaque pièce
    /// absente du cache. Un pas rendu à faux signale un calcul pur à lancer.</summary>
    static IEnumerator<bool> CalculerPasAPas(FileDecoupee file, CosmeticPlacement valeur,
            IssueDuCalculDecoupe issue) {
        // Each yielded true marks a step done. A false yield means the step left a pure
        // computation in travail.Calcul for Trancher to run, either on a Task or in place.
        CosmeticAttach fantome = file.attacheDuFantome;
        IEnumerator<bool> coiffe = PrechaufferLaCoiffe(file);
        // Each step of the hat-seat preparation ends a step, with one extra yield after the
        // preparation finishes.
        if (coiffe != null) {
            while (coiffe.MoveNext()) yield return true;
            yield return true;
        }
        // Set even when there was nothing to prepare; SolderLeCalculDecoupeEnVol reads this flag.
        file.coiffePrete = true;
        // The template is mounted once per ghost; DetruireLeFantome resets monte.
        if (file.gabarit != null && !file.monte) {
            CosmeticAnchors ancres = AncresDe(file.fantome);
            fantome.avatarRef = fantome.avatarRef != null
                ? fantome.avatarRef
                : file.fantome.GetComponent<CreatureAvatar>();
            file.travail = new TravailDePose();
            using (IEnumerator<bool> montage = fantome.ReconcilierUnTypePasAPas(ancres, file.type,
                    file.gabarit, file.travail)) {
                while (montage.MoveNext()) yield return file.travail.Calcul == null;
            }
            // The mount counts only if the slot is occupied and its pose slug equals the generated
            // key of the template.
            file.monte = fantome.SlotOccupe(file.type)
                && string.Equals(fantome.SlugPose(file.type), ClefDePieceGeneree(file.gabarit),
                    StringComparison.Ordinal);
            if (!file.monte) {
                issue.echec = "montage-refuse";
                yield break;
            }
            file.pieces.Clear();
            // From here on, the pieces are the ones actually mounted on the ghost.
            fantome.AjouterLesPiecesDuType(file.type, file.pieces);
            yield return true;
        }
        // For each piece, the key must be found, must equal the key recorded at launch at the same
        // index, and a default pose must be cached; a piece already in the cache is skipped.
        for (int i = 0; i < file.pieces.Count; i++) {
            CosmeticPlacementPiece piece = file.pieces[i];
            ClePose cle;
            if (piece.identite == null || !TrouverLaCle(file.fantome, ReferenceDePose.Idle,
                    ref fantome.signatureDuPorteur, piece.identite, piece.emplacement, valeur, out cle)) {
                issue.echec = "cle-introuvable";
                yield break;
            }
            if (file.clesEnVol == null || i >= file.clesEnVol.Length || !cle.Equals(file.clesEnVol[i])) {
                issue.echec = "signature-differente";
                yield break;
            }
            if (posesEnCache.ContainsKey(cle)) continue;
            PoseEnCache defaut;
            if (!LirePose(cle.AuDefaut(), out defaut)) {
                issue.echec = "defaut-absent-du-cache";
                yield break;
            }
            var resultat = new ResultatDePlacement();
            IEnumerator<bool> placement = AppliquerLePlacementPasAPas(piece, fantome.ContexteDePose(),
                valeur, resultat);
            while (placement.MoveNext()) yield return true;
            // Reading the cache right after storing confirms that RangerLePlacementCalcule really
            // stored the key.
            RangerLePlacementCalcule(cle, piece, resultat.pose);
            if (!posesEnCache.ContainsKey(cle)) {
                issue.echec = "non-rangee";
                yield break;
            }
            // No yield after the last piece, so success is reported in the same step.
            if (i + 1 < file.pieces.Count) yield return true;
        }
        // Trancher reads this flag when the iterator ends.
        issue.reussi = true;
    }

    /// <summary>Préparation pas à pas de l'assise d'un chapeau sur le
    /// fantôme ; <c>null</c> hors chapeau ou sans sommet ni corps.</summary>
    static IEnumerator<bool> PrechaufferLaCoiffe(FileDecoupee file) {
        // Only the "hat" type has a seat to prepare.
        if (file.type != "hat") return null;
        CosmeticAnchors ancres = AncresDe(file.fantome);
        SkinnedMeshRenderer corps = file.attacheDuFantome.ResolveBodyRenderer();
        if (ancres == null || ancres.hatTop == null || corps == null) return null;
        return PreparerCeQueLitLAssisePasAPas(ancres, corps);
    }

    /// <summary>Exécute toujours le premier pas de la tranche, puis enchaîne
    /// tant que le temps écoulé plus l'estimation d'un pas tient dans le
    /// reste.</summary>
    static double EstimationDuPas(FileDecoupee file) {
        // Uses the longer of the last two step durations, with 2 ms when both are zero. For
        // example, last 1.5 and previous 3 give 3.
        double estimation = Math.Max(file.dernierPasMs, file.avantDernierPasMs);
        return estimation > 0d ? estimation : 2d;
    }

    /// <summary>Aucune tranche sur l'image d'une naissance ; une naissance
    /// n'entre que dans une image encore intacte.</summary>
    static bool PeutTrancher(FileDecoupee file, double reste) {
        // No slice runs on a frame in which a ghost was created.
        if (imageDeLaDerniereNaissance == imageDuBudgetDecoupe) {
            return false;
        }
        // A queue that would have to create its ghost runs only in a frame where nothing has been
        // spent yet.
        if (file.fantome == null && FantomeAdoptable(file) == null) {
            return consommeCetteImageMs <= 0d;
        }
        // The first slice of a frame always runs; after that, the rest must cover one estimated
        // step. For example, with 1 ms left and an estimate of 2, the slice is refused.
        return consommeCetteImageMs <= 0d
            || reste >= EstimationDuPas(file);
    }

    static void NoterLeTravailDeLImage() {
        if (consommeCetteImageMs > PireImageDePoseMs) {
            PireImageDePoseMs = consommeCetteImageMs;
        }
    }

    static void TrancherDansLImage(FileDecoupee file) {
        // Reading the budget first resets the consumption when a new frame has begun.
        double reste = ResteDuBudget();
        if (PeutTrancher(file, reste)) {
            consommeCetteImageMs += Trancher(file, reste);
            NoterLeTravailDeLImage();
        }
    }

    /// <summary>Vrai tant qu'une file active attend son fantôme sans qu'un
    /// fantôme partagé puisse l'adopter.</summary>
    static bool NaissanceAttendue(FileDecoupee file) {
        // Released queues, queues with a ghost and queues neither in flight nor waiting never
        // count as awaiting a birth.
        return !file.liberee && file.fantome == null
            && (file.enVol || file.enAttente) && FantomeAdoptable(file) == null;
    }

    /// <summary>Hors jeu, pas d'<c>Update</c> : le compteur des images avance
    /// à chaque appel des outils.</summary>
    public static void ImageSuivantePourLesOutils() {
        // ResteDuBudget uses this counter as the frame number outside play mode.
        if (!Application.isPlaying) imagesHorsPlay++;
    }

    /// <summary>Avance les files à tour de rôle dans le budget de l'image ;
    /// une naissance attendue passe en tête quand l'image est intacte.</summary>
    public static void AvancerLesCalculsDecoupes() {
        int n = filesDecoupees.Count;
        if (n == 0) return;
        // Rotates the starting queue on each call. For example, with n=3 and
        // prochaineFileDecoupee=4, the order is 1, 2, 0 and the next start is 2.
        int premiere = prochaineFileDecoupee % n;
        prochaineFileDecoupee = premiere + 1;
        tamponDesFiles.Clear();
        for (int i = 0; i < n; i++) tamponDesFiles.Add(filesDecoupees[(premiere + i) % n]);
        // Resets the consumption on a new frame before the zero test below.
        ResteDuBudget();
        // In an untouched frame, the first queue awaiting a birth moves to the front, since
        // PeutTrancher allows a birth only while nothing has been spent.
        if (consommeCetteImageMs <= 0d) {
            for (int i = 0; i < tamponDesFiles.Count; i++) {
                if (!NaissanceAttendue(tamponDesFiles[i])) continue;
                FileDecoupee naissance = tamponDesFiles[i];
                tamponDesFiles.RemoveAt(i);
                tamponDesFiles.Insert(0, naissance);
                break;
            }
        }
        for (int i = 0; i < tamponDesFiles.Count; i++) {
            FileDecoupee file = tamponDesFiles[i];
            // The rest is read again for each queue because each slice adds to the consumption.
            double reste = ResteDuBudget();
            if (file.liberee || !PeutTrancher(file, reste)) continue;
            if (imageDeLaDerniereNaissance == imageDuBudgetDecoupe) ImagesMelantNaissanceEtCalcul++;
            consommeCetteImageMs += Trancher(file, reste);
            NoterLeTravailDeLImage();
        }
        tamponDesFiles.Clear();
    }

    /// <summary>Solde d'un trait la file d'une clé que l'on vient de
    /// chercher.</summary>
    static void SolderLeCalculDecoupeEnVol(bool cleTrouvee, ClePose cle) {
        FileDecoupee file;
        // Acts only when the key was found and a queue is registered under it.
        if (!cleTrouvee || calculsDecoupesParCle.Count == 0
                || !calculsDecoupesParCle.TryGetValue(cle, out file)) return;
        // Does nothing during a running slice or inside a reference pose, to avoid re-entering the
        // computation.
        if (file.enCours || profondeurDeReference > 0) return;
        // Sans perchoir préparé, un chapeau posé sur le corps ne se solde pas.
        if (!CuissonDuPerchoirPermise && !file.coiffePrete
                && file.type == "hat"
                && file.porteur != null
                && LitUneSurfaceDuCorps(AncresDe(file.porteur))) {
            LibererLaFile(file, "solde-sans-perchoir");
            return;
        }
        // An infinite rest runs the computation to its end and plays any pure computation in
        // place.
        Trancher(file, double.PositiveInfinity);
        CalculsDecoupesSoldes++;
    }

    /// <summary>Épuise tous les calculs à découpe, au plus soixante-quatre
    /// tours.</summary>
    public static void SolderTousLesCalculsDecoupes() {
        // Each pass slices a snapshot of the list, because Trancher can remove queues while it
        // runs.
        for (int i = 0; i < 64 && filesDecoupees.Count > 0; i++) {
            var copie = new List<FileDecoupee>(filesDecoupees);
            for (int f = 0; f < copie.Count; f++) Trancher(copie[f], double.PositiveInfinity);
        }
    }
    #endregion

    // ---------------------------------------------------------------
    #region Chapeau

    // ---------------------------------------------------------------
    #region Pose des tubes et des coiffes

    /// <summary>Cuisson directe du perchoir, permise seulement hors jeu et
    /// hors garantie des bancs.</summary>
    public static bool CuissonDuPerchoirPermise
        => !Application.isPlaying && !GarantieDuPerchoirPourLesBancs;

    public static int PreparationsDuPerchoirEnAttente => demandesDuPerchoir.Count;

    public bool PorteUnChapeauDeStudio => hatInst != null;

    public static bool EstProvisoire(GameObject piece) {
        return piece != null && piecesProvisoires.Contains(piece);
    }

    internal static void OublierLaPoseProvisoire(GameObject piece) {
        if (piece != null) piecesProvisoires.Remove(piece);
    }

    /// <summary>Lance une coroutine sur la pompe des calculs ; faux hors
    /// jeu.</summary>
    internal static bool LancerUneCoroutine(IEnumerator travail) {
        // Returns false when pose computation is not permitted or the pump could not be created.
        if (travail == null || !CalculDePosePermis) return false;
        AssurerLaPompe();
        if (pompeDesCalculsDecoupes == null) return false;
        pompeDesCalculsDecoupes.GetComponent<CosmeticPoseDecoupeePompe>().StartCoroutine(travail);
        return true;
    }

    /// <summary>Préparation pas à pas de ce que lit l'assise ; <c>null</c>
    /// quand rien n'est à préparer.</summary>
    internal static IEnumerator<bool> PreparerCeQueLitLAssisePasAPas(CosmeticAnchors ancres,
            SkinnedMeshRenderer corps) {
        CosmeticPerchoirPrecuit.Nature nature;
        Vector3 apex;
        // Returns null when pose computation is not permitted or the seat cannot be recognised.
        if (!CalculDePosePermis || !CeQueLitLAssise(ancres, corps, out nature, out apex)) {
            return null;
        }
        // With direct cooking not permitted, an available precooked result makes the preparation
        // unnecessary.
        if (!CuissonDuPerchoirPermise && PrecuiteAuMemo(ancres, corps, nature, apex)) return null;
        // A raw map prepares the map; every other nature prepares the carrier surface.
        return nature == CosmeticPerchoirPrecuit.Nature.CarteBrute
            ? CosmeticCoiffe.PreparerLaCarteBrutePasAPas(corps, apex, ancres.hatFitRadius)
            : CosmeticCoiffe.PreparerLaSurfacePorteusePasAPas(corps, apex,
                ancres.hatFitRadius, ancres.hatCarrierDepthFraction, ancres.hatCarrierDepthAxis);
    }

    /// <summary>Nature et sommet de ce sur quoi le chapeau s'assied ; faux
    /// sans sommet, sans corps ou sans assise reconnue.</summary>
    internal static bool CeQueLitLAssise(CosmeticAnchors ancres, SkinnedMeshRenderer corps,
            out CosmeticPerchoirPrecuit.Nature nature, out Vector3 apex) {
        nature = CosmeticPerchoirPrecuit.Nature.Perchoir;
        apex = Vector3.zero;
        if (ancres == null || ancres.hatTop == null || corps == null) return false;

        // The hat top expressed relative to the body's position and rotation, without the body's
        // scale.
        Vector3 sommet = Quaternion.Inverse(corps.transform.rotation)
            * (ancres.hatTop.position - corps.transform.position);
        // The checks run in priority order: a headwear lift wins over a seat on the body mesh,
        // which wins over a perch.
        if (ancres.hatHeadwearLift > 0f) {
            nature = CosmeticPerchoirPrecuit.Nature.Coiffe;
            apex = sommet;
            return true;
        }

        // Inside the saved-pose reference, with thin parts ignored, the apex is lowered by the fit
        // radius. For example, a radius of 0.1 moves it 0.1 down in y.
        if (ancres.hatSeatOnBodyMesh) {
            if (profondeurDeReference > 0 && referenceCourante ==
                        ReferenceDePose.PoseSauvee
                    && ancres.hatSeatIgnoresThinParts) {
                nature = CosmeticPerchoirPrecuit.Nature.SommetFin;
                apex = sommet - new Vector3(0f, ancres.hatFitRadius, 0f);
                return true;
            }
            nature = CosmeticPerchoirPrecuit.Nature.CarteBrute;
            apex = sommet;
            return true;
        }
        if (PorteurPerchable(ancres)) {
            nature = CosmeticPerchoirPrecuit.Nature.Perchoir;
            apex = ApexDuPerchoir(ancres, corps);
            return true;
        }
        return false;
    }

    /// <summary>Surface cuite directement, mémorisée ou précuite pour le
    /// même apex.</summary>
    internal static CosmeticCoiffe.SurfacePorteuse LireLaSurfaceDuCorps(
            CosmeticAnchors ancres, SkinnedMeshRenderer corps, Vector3 apex,
            CosmeticPerchoirPrecuit.Nature nature) {
        // The ?? binds tighter than ?:, so the precooked fallback applies only to the memo branch,
        // when direct cooking is not permitted.
        return CuissonDuPerchoirPermise
            ? CosmeticCoiffe.SurfacePorteuseDe(corps, apex, ancres.hatFitRadius,
                ancres.hatCarrierDepthFraction, ancres.hatCarrierDepthAxis)
            : CosmeticCoiffe.SurfacePorteuseAuMemo(corps, apex, ancres.hatFitRadius,
                ancres.hatCarrierDepthFraction, ancres.hatCarrierDepthAxis)
            ?? SurfacePrecuite(ancres, corps, apex, nature);
    }

    /// <summary>Carte cuite directement, mémorisée ou précuite pour le même
    /// apex.</summary>
    internal static CosmeticCoiffe.CarteBrute LireLaCarteDuCorps(
            CosmeticAnchors ancres, SkinnedMeshRenderer corps, Vector3 apex) {
        // Same precedence as the surface read: the precooked map is used only when the memo has
        // none.
        return CuissonDuPerchoirPermise
            ? CosmeticCoiffe.CarteBruteDe(corps, apex, ancres.hatFitRadius)
            : CosmeticCoiffe.CarteBruteAuMemo(corps, apex, ancres.hatFitRadius)
            ?? CartePrecuite(ancres, corps, apex);
    }

    /// <summary>Vrai quand une surface ou une carte précuite est
    /// disponible.</summary>
    static bool PrecuiteAuMemo(CosmeticAnchors ancres, SkinnedMeshRenderer corps,
            CosmeticPerchoirPrecuit.Nature nature, Vector3 apex) {
        return nature == CosmeticPerchoirPrecuit.Nature.CarteBrute
            ? CartePrecuite(ancres, corps, apex) != null
            : SurfacePrecuite(ancres, corps, apex, nature) != null;
    }

    /// <summary>
    /// Surface précuite trouvée pour la pose de référence en cours, mémorisée
    /// au passage ; <c>null</c> hors pose de référence établie.
    /// </summary>
    internal static CosmeticCoiffe.SurfacePorteuse SurfacePrecuite(CosmeticAnchors ancres,
            SkinnedMeshRenderer corps, Vector3 apex,
            CosmeticPerchoirPrecuit.Nature nature) {
        // Works only inside an established reference pose with pose computation permitted.
        if (profondeurDeReference <= 0 || !referenceEtablie || !CalculDePosePermis
                || ancres == null || corps == null) return null;
        var surface = CosmeticPerchoirPrecuit.Trouver(
            corps, nature, referenceCourante == ReferenceDePose.PoseSauvee, apex,
            ancres.hatFitRadius, ancres.hatCarrierDepthFraction,
            ancres.hatCarrierDepthAxis);
        if (surface == null) return null;
        // Stored so that the next memo lookup for the same apex and fit finds it directly.
        CosmeticCoiffe.MemoriserUneSurfacePrecuite(corps, apex, ancres.hatFitRadius,
            ancres.hatCarrierDepthFraction, ancres.hatCarrierDepthAxis, surface);
        return surface;
    }

    /// <summary>Carte précuite trouvée pour la pose de référence en cours,
    /// mémorisée au passage.</summary>
    internal static CosmeticCoiffe.CarteBrute CartePrecuite(CosmeticAnchors ancres,
            SkinnedMeshRenderer corps, Vector3 apex) {
        if (profondeurDeReference <= 0 || !referenceEtablie || !CalculDePosePermis
                || ancres == null || corps == null) return null;
        var carte = CosmeticPerchoirPrecuit.TrouverLaCarte(
            corps, referenceCourante == ReferenceDePose.PoseSauvee, apex,
            ancres.hatFitRadius, ancres.hatCarrierDepthFraction,
            ancres.hatCarrierDepthAxis);
        if (carte == null) return null;
        CosmeticCoiffe.MemoriserUneCartePrecuite(corps, apex, ancres.hatFitRadius, carte);
        return carte;
    }

    /// <summary>Horloge en millisecondes depuis le démarrage.</summary>
    static double Maintenant() => Time.realtimeSinceStartupAsDouble * 1000d;

    /// <summary>Une tranche de calcul sur une file : les pas s'enchaînent
    /// jusqu'à la fin du calcul, le lancement d'un calcul pur ou l'épuisement
    /// du reste à l'estimée d'un pas de plus. Le premier pas tourne toujours.
    /// Renvoie le travail joué, en millisecondes ; un reste infini joue le
    /// calcul jusqu'au bout.</summary>
    static double Trancher(FileDecoupee file, double resteMs) {
        // A released queue, or one whose slice is already running, spends nothing.
        if (file.liberee || file.enCours) return 0;
        string invalide = RaisonDInvalidite(file);
        if (invalide != null) { LibererLaFile(file, invalide); return 0; }
        // While the wearer is itself being sliced, a queue without a ghost or not in flight waits.
        if ((file.fantome == null || !file.enVol) && PorteurTranche(file.porteur)) return 0;

        // When nothing is left to start, the queue is released unless it is kept, in flight or
        // waiting.
        if (!DemarrerLeSuivant(file)) {
            if (!file.liberee && !file.garder && !file.enVol && !file.enAttente) LibererLaFile(file, "fin-des-calculs");
            return 0;
        }
        // A budgeted slice never blocks on a running Task; an infinite rest goes on and waits for
        // it below.
        if (file.tache != null && !file.tache.IsCompleted
                && !double.IsPositiveInfinity(resteMs)) return 0;

        double debut = Maintenant();
        // enCours guards against re-entry, and the perch refusal flag is checked after the slice.
        file.enCours = true;
        trancheDecoupeeEnCours = true;
        perchoirRefuseDansLaTranche = false;
        string echec = null;
        bool termine = false;
        bool resolutionDirecte = false;
        bool reference = false;
        try {
            bool naissance = false;
            // Adopts a shared ghost first. A newly created ghost ends the slice, because the
            // computation below runs only when no birth happened.
            if (file.fantome == null && !AdopterUnFantomePartage(file)) {
                naissance = CreerLeFantome(file, out echec);
                if (!naissance) echec = echec ?? "fantome-refuse";
                else {
                    PartagerLeFantome(file);
                    // Marks the frame so that no further slice runs in it; an infinite rest leaves
                    // the frame unmarked.
                    if (!double.IsPositiveInfinity(resteMs)) {
                        if (consommeCetteImageMs > 0) ImagesMelantNaissanceEtCalcul++;
                        imageDeLaDerniereNaissance = imageDuBudgetDecoupe;
                    }
                }
            }
            if (echec == null && !naissance) {
                // The sample table is replaced for the slice and reset to null in finally.
                CosmeticPieceSamples.AdopterLaTableDuCalculDecoupe(file.sommets);
                resolutionDirecte = true;
                reference = true;
                // The ghost is put into its Idle reference pose; finally leaves that pose, even
                // after an exception.
                if (!EntrerEnPoseDeReference(file.fantome, ReferenceDePose.Idle)) {
                    echec = "reference-impossible";
                } else {
                    // The iterator is created once and kept across slices.
                    if (file.pas == null) {
                        file.pas = CalculerPasAPas(file, file.valeurEnVol, file.issue);
                    }
                    // Under a budget the Task is already complete because of the earlier check;
                    // with an infinite rest this waits for it.
                    if (file.tache != null) {
                        Task attendue = file.tache;
                        file.tache = null;
                        attendue.Wait();
                    }
                    double debutDuPas, finDuPas;
                    // A do-while, so the first step always runs, whatever the rest.
                    do {
                        debutDuPas = Maintenant();
                        bool suite = file.pas.MoveNext();
                        finDuPas = Maintenant();
                        // The two latest step durations feed EstimationDuPas.
                        file.avantDernierPasMs = file.dernierPasMs;
                        file.dernierPasMs = finDuPas - debutDuPas;
                        if (!double.IsPositiveInfinity(resteMs)) {
                            if (file.dernierPasMs > PirePasDecoupeMs)
                                PirePasDecoupeMs = file.dernierPasMs;
                            if (JournalDesPasDecoupes != null)
                                JournalDesPasDecoupes.Add(file.dernierPasMs);
                        }
                        if (!suite) { termine = true; break; }
                        // A false step with a pending computation: an infinite rest plays it in
                        // place, while a budget moves it to a Task and ends the slice.
                        if (!file.pas.Current && file.travail != null
                                && file.travail.Calcul != null) {
                            if (double.IsPositiveInfinity(resteMs)) {
                                // Hors budget, le calcul pur se joue sur place.
                                file.travail.JouerEnLigne();
                            } else {
                                Action calcul = file.travail.Calcul;
                                file.travail.Calcul = null;
                                file.tache = Task.Run(calcul);
                                CalculsPursLances++;
                                break;
                            }
                        }
                    } while (finDuPas - debut + EstimationDuPas(file) <= resteMs);
                }
            }
        } catch (Exception exc) {
            // The "exception" prefix makes EstUneRaisonAnormale log and record the failure.
            echec = "exception-" + exc.GetType().Name;
            Debug.LogException(exc);
        } finally {
            if (reference) SortirDeLaPoseDeReference();
            if (resolutionDirecte) CosmeticPieceSamples.AdopterLaTableDuCalculDecoupe(null);
            file.enCours = false;
            trancheDecoupeeEnCours = false;
        }

        // A perch refused during the slice becomes the failure unless another failure is already
        // set.
        if (perchoirRefuseDansLaTranche) {
            perchoirRefuseDansLaTranche = false;
            echec = echec ?? "perchoir-non-prepare";
        }
        // A finished iterator either completes the queue or fails with its own reason, or with
        // "calcul-sans-issue" when it gave none.
        if (echec == null && termine) {
            if (file.issue != null && file.issue.reussi) Finir(file);
            else echec = file.issue != null && file.issue.echec != null
                ? file.issue.echec : "calcul-sans-issue";
        }
        if (echec != null) LibererLaFile(file, echec);

        // The returned time includes any release work done above.
        double joue = Maintenant() - debut;
        if (!double.IsPositiveInfinity(resteMs)) {
            TranchesDecoupees++;
            if (joue > PireTrancheDecoupeeMs) PireTrancheDecoupeeMs = joue;
        }
        return joue;
    }

    /// <summary>Reste du budget de l'image courante ; une image nouvelle
    /// remet la consommation à zéro.</summary>
    static double ResteDuBudget() {
        // Hors jeu, chaque passage des outils compte comme une image nouvelle.
        int candidat = Application.isPlaying
            ? Time.frameCount
            : imagesHorsPlay;
        // A new frame number resets the consumption.
        if (candidat != imageDuBudgetDecoupe) {
            imageDuBudgetDecoupe = candidat;
            consommeCetteImageMs = 0d;
        }
        // Goes negative when the frame already exceeded the budget.
        return BudgetDuCalculDecoupeMs - consommeCetteImageMs;
    }
    #endregion
    #endregion
}
