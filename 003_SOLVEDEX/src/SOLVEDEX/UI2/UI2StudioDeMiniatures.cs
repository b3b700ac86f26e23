/*
 * Renders thumbnails of hats and cosmetic pieces by mounting a frozen copy of the subject under a
 * hidden root far below the world, framing it with a private orthographic camera lit by its own
 * directional light, and shrinking the supersampled result into a render texture. Outside Play a
 * request renders at once, or is deferred while rendering is not permitted. In Play, Obtenir only
 * queues the request, and ServirLaFile drains a few per frame. Studio pieces also wait on the
 * template loader and on live requesters. Textures sit in a 64-entry LRU keyed by subject and
 * size, mounted subjects in a four-entry cache and hover images in a four-owner table, all static
 * and shared; Vider releases everything so the next request rebuilds the studio.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SOLVEDEX.CreationDerivatives;
using Refonte.Hermes;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace SOLVEDEX.UI2
{
/// <summary>
/// Le studio : un sujet réel, posé devant une caméra orthographique privée, à la lumière propre de l'app.
///
/// Il lit les prefabs des pièces du gabarit (UI2GabaritsDeCreations), ceux du catalogue (CosmeticsCatalog)
/// et ceux des chapeaux (GameManager).
/// </summary>
public static class UI2StudioDeMiniatures
{
    /// <summary>La couche du studio. Si l'app ne la déclare pas dans le TagManager, on retombe sur
    /// l'indice historique.</summary>
    public const string NomDeLaCouche = "UI2Studio";
    /// <summary>
    /// Index used when NameToLayer reports the studio layer name as undeclared.
    /// </summary>
    public const int CoucheHistorique = 6;

    private static int ResoudreLaCouche()
    {
        // NameToLayer returns -1 for an unknown name, so any non-negative index takes precedence
        // over the fallback.
        int nommee = LayerMask.NameToLayer(NomDeLaCouche);
        if (nommee >= 0) return nommee;
        Debug.LogWarning("[BBBUI2] UI2_STUDIO_COUCHE_SANS_NOM nom=" + NomDeLaCouche +
            " repli=" + CoucheHistorique + " — nomme la couche du studio dans le TagManager (DECISIONS J1) : sans nom, l'indice historique est une supposition.");
        return CoucheHistorique;
    }

    /// <summary>
    /// Resolved once, when the class is initialised; the root, camera, light, floor, subject copies
    /// and every culling mask below use this same value.
    /// </summary>
    public static readonly int Couche = ResoudreLaCouche();
    public const string NomDeLaRacine = "UI2StudioDeMiniatures";
    public const string ChargementTag = "UI2_MINISCENE_RENDU";

    /// <summary>Résolveur des prefabs de chapeaux hors Play.</summary>
    public static Func<HatType, GameObject> ResolveurHorsJeu;
    /// <summary>Position du studio, loin du monde.</summary>
    public static readonly Vector3 Origine = new Vector3(0f, -30000f, 0f);
    /// <summary>Vraie : les pièces de studio sont montées en 3D.</summary>
    public static bool PiecesDeStudioEn3D = true;
    /// <summary>Rendus servis par image par la file quand un banc le fixe ; deux sinon.</summary>
    internal static int RendusParImagePourLesBancs;

    /// <summary>
    /// Supersampling factor: the camera draws at twice the requested width and height, and Rendre's
    /// Blit scales the result down, so a 128x96 thumbnail is drawn into at least 256x192 pixels of
    /// the workshop texture.
    /// </summary>
    const int SurEchantillonnage = 2;

    static GameObject racine;
    static Camera camera;
    static Light cle;
    static Transform pivot;
    static MeshRenderer sol;
    static MaterialPropertyBlock blocSol;
    static UI2OmbrePortee ombre;
    static float rayonDuSujet;
    static float hauteurDuSujet;
    static RenderTexture atelier;
    static string sujetPose;
    static GameObject sujet;
    static int rendusEnCours;
    /// <summary>
    /// Hidden ScriptableObject created only once there is something to hold; it is the owner passed
    /// to UI2GabaritsDeCreations.Vouloir, and Vider hands it a null list before destroying it.
    /// </summary>
    static ScriptableObject jeton;
    /// <summary>
    /// Set by ProjeterLesBornes when any renderer fell back to box corners, then read by Cadrer in
    /// the same framing to zoom in slightly.
    /// </summary>
    static bool dernierCadrageApproche;

    /// <summary>
    /// Reused list that UI2OmbrePortee.ReleverLesOccultants fills with the renderers of the posed
    /// subject.
    /// </summary>
    static readonly List<Renderer> occultants = new List<Renderer>(16);
    static readonly Stopwatch chrono = new Stopwatch();
    /// <summary>
    /// Mounted subjects keyed like the cache key without its size ("hat_&lt;type&gt;" or the piece
    /// name), so one subject serves every thumbnail size.
    /// </summary>
    static readonly Dictionary<string, Sujet> sujets = new Dictionary<string, Sujet>(StringComparer.Ordinal);
    /// <summary>
    /// Async prefab requests per catalog piece; PieceChargee holds a queued request back until all
    /// of them finish, and the entry is dropped when the request is served.
    /// </summary>
    static readonly Dictionary<string, ResourceRequest[]> prechargements = new Dictionary<string, ResourceRequest[]>(StringComparer.Ordinal);
    /// <summary>
    /// Cache key to studio piece, for every studio view requested and not yet rendered or
    /// withdrawn; several keys (one per size) can point to the same piece.
    /// </summary>
    static readonly Dictionary<string, string> vuesDeStudio = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Requesters per studio view key; when the last one leaves, the view is withdrawn.
    /// </summary>
    static readonly Dictionary<string, List<object>> interets = new Dictionary<string, List<object>>(StringComparer.Ordinal);
    /// <summary>
    /// Scratch list rebuilt by TenirLesPiecesDeStudio and handed to the template loader.
    /// </summary>
    static readonly List<string> tenues = new List<string>(8);
    /// <summary>
    /// Reused by Mesh.GetVertices during framing; the 4096 capacity avoids growing it for common
    /// meshes.
    /// </summary>
    static readonly List<Vector3> sommetsDeCadrage = new List<Vector3>(4096);

    /// <summary>
    /// Floor shader properties, set in CapturerLOmbre through blocSol.
    /// </summary>
    static readonly int IdOmbreSol = Shader.PropertyToID("_OmbreSol");
    static readonly int IdSolO = Shader.PropertyToID("_SolO");
    static readonly int IdSolX = Shader.PropertyToID("_SolX");
    static readonly int IdSolZ = Shader.PropertyToID("_SolZ");
    static readonly int IdVueO = Shader.PropertyToID("_VueO");
    static readonly int IdVueX = Shader.PropertyToID("_VueX");
    static readonly int IdVueY = Shader.PropertyToID("_VueY");

    /// <summary>Vignettes rendues, bornées en LRU.</summary>
    static readonly Dictionary<string, Entree> cache = new Dictionary<string, Entree>(StringComparer.Ordinal);
    /// <summary>
    /// Recency order of cache keys: First is the most recently used and Last is the next evicted;
    /// each Entree keeps its node so it can move without a search.
    /// </summary>
    static readonly LinkedList<string> ordre = new LinkedList<string>();

    public static string DernierRendu { get; private set; }
    public static double MsDernierRendu { get; private set; }

    /// <summary>Nombre de survols vivants.</summary>
    public static int SurvolsVivants => survols.Count;
    /// <summary>Nombre de sujets montés en cache.</summary>
    public static int SujetsVivants => sujets.Count;
    /// <summary>Nombre de sujets montés depuis le démarrage (preuve de la réutilisation).</summary>
    public static int SujetsInstancies { get; private set; }

    /// <summary>Vignettes servies par la file de fond.</summary>
    public static int VuesServiesParLaFile { get; private set; }
    /// <summary>Durée du dernier lot, pour la preuve.</summary>
    public static string DernierLotDeLaFile { get; private set; }

    /// <summary>Une vignette consultée repart en tête de récence.</summary>
    public static void Toucher(string clef)
    {
        if (clef == null) return;
        // The node must still belong to ordre (its List becomes null once removed); a node already
        // at the head needs no move.
        if (cache.TryGetValue(clef, out var entree) && entree.noeud != null && entree.noeud != ordre.First && entree.noeud.List == ordre)
        {
            ordre.Remove(entree.noeud);
            ordre.AddFirst(entree.noeud);
        }
    }

    /// <summary>Monte l'infrastructure du studio en Play, avant toute demande.</summary>
    public static void PreparerLeStudio()
    {
        // Outside Play nothing is built here; Rendre builds the studio on first use.
        if (Application.isPlaying) AssurerLeStudio();
    }

    /// <summary>Aucun rendu pendant un autre rendu ni pendant une reconstruction de canvas.</summary>
    public static bool RenduPermis => rendusEnCours == 0 && !CanvasUpdateRegistry.IsRebuildingLayout() && !CanvasUpdateRegistry.IsRebuildingGraphics();
    /// <summary>Demandes reportées pour être servies quand le rendu est permis.</summary>
    public static int DemandesDifferees => differees.Count;

    static readonly List<Demande> differees = new List<Demande>();

    /// <summary>Report dédupliqué : une vue demandée plusieurs fois n'est qu'une entrée.</summary>
    static void Differer(string clef, string piece, HatType type)
    {
        // Linear search by ordinal key; the first request for a key keeps its piece and type,
        // later duplicates are ignored.
        for (int i = 0; i < differees.Count; i++) if (string.Equals(differees[i].cle, clef, StringComparison.Ordinal)) return;
        differees.Add(new Demande { cle = clef, piece = piece, type = type, image = Time.frameCount });
    }

    /// <summary>Sert les vues reportées, bornées et quand le rendu est permis. Drapeau de réentrance : un
    /// rendu dans la passe ne relance pas la passe.</summary>
    static bool servantLesDifferees;
    static void ServirLesDifferees()
    {
        // Returns at once when a pass is already running, so the nested call made by
        // RendreDansLeCache during the pass does nothing.
        if (servantLesDifferees || differees.Count == 0 || !RenduPermis) return;
        servantLesDifferees = true;
        try
        {
            // Served oldest first from index zero, at most 256 per pass, stopping as soon as
            // rendering is no longer permitted; what remains waits for the next RendreDansLeCache.
            for (int servies = 0; differees.Count > 0 && servies < 256 && RenduPermis; servies++)
            {
                var demande = differees[0];
                differees.RemoveAt(0);
                // A key already rendered by another path since it was deferred is dropped without
                // rendering again.
                if (cache.TryGetValue(demande.cle, out var entree) && entree.texture != null && entree.rendue) continue;
                // Width and height are read back from the key, for example "hat_X@64x48" gives 64
                // and 48; an unreadable key is dropped.
                if (!TailleDeLaClef(demande.cle, out int largeur, out int hauteur)) continue;
                RendreDansLeCache(demande.cle, demande.piece, demande.type, largeur, hauteur);
            }
        }
        finally { servantLesDifferees = false; }
    }

    /// <summary>Octets des textures retenues par le studio : cache, atelier (antiAliasing inclus),
    /// survols et ombre.</summary>
    public static long MemoireDuCacheOctets
    {
        get
        {
            // ARGB32 textures count four bytes per pixel; the workshop counts its colour samples
            // per antialiasing level, four bytes for depth, and a resolve copy when antialiasing
            // is above one. A 256x256 workshop with antialiasing 1 gives 256×256×8 = 524,288
            // bytes.
            long total = 0;
            foreach (var entree in cache.Values)
                if (entree.texture != null) total += (long)entree.texture.width * entree.texture.height * 4L;
            if (atelier != null)
                total += (long)atelier.width * atelier.height * (4L * Mathf.Max(1, atelier.antiAliasing) + 4L + (atelier.antiAliasing > 1 ? 4L * atelier.antiAliasing : 0L));
            foreach (var survol in survols.Values)
                if (survol.texture != null) total += (long)survol.texture.width * survol.texture.height * 4L;
            // The shadow renderer reports its own byte count.
            if (ombre != null) total += ombre.Octets;
            return total;
        }
    }

    /// <summary>Vignettes retenues, toutes tailles confondues.</summary>
    public static int EntreesEnCache => cache.Count;

    public static bool SaitRendre(string piece, HatType type)
    {
        // Any hat type is accepted here; whether a prefab exists is only checked when Sources
        // resolves it at render time.
        if (type != HatType.None) return true;
        if (EstUnePieceDeStudio(piece)) return SaitMonterLaPieceDeStudio(piece);
        // Catalog pieces need a name and a catalog entry.
        return !string.IsNullOrEmpty(piece) && CosmeticsCatalog.Find(piece) != null;
    }
    public static bool EstUnePieceDeStudio(string piece) => !string.IsNullOrEmpty(piece) && UI2PiecesDeStudio.EstUnePieceDeStudio(piece);
    /// <summary>Lecture non immédiate disponible : Play app ou banc en cours.</summary>
    public static bool EnJeu => Application.isPlaying || FileEnJeuPourLesBancs;
    /// <summary>La pièce est montable dans ce processus : 3D activée, mode capable et aucun refus
    /// définitif du gabarit.</summary>
    public static bool SaitMonterLaPieceDeStudio(string piece)
    {
        if (!PiecesDeStudioEn3D || !CreationDerivativesPolitique.ModeCapable) return false;
        // Only a definitive refusal from the template loader blocks a piece; its reason is
        // discarded here.
        return !UI2GabaritsDeCreations.RefusDefinitif(piece, out _);
    }

    /// <summary>Vues de pièces de studio demandées.</summary>
    public static int PiecesDeStudioDemandees { get; private set; }
    /// <summary>Vues rendues depuis le gabarit.</summary>
    public static int PiecesDeStudioRendues { get; private set; }
    /// <summary>Vues retirées sans rendu, avec leur motif dans le journal.</summary>
    public static int PiecesDeStudioRetirees { get; private set; }
    /// <summary>Vues de studio en attente.</summary>
    public static int PiecesDeStudioEnAttente => vuesDeStudio.Count;

    /// <summary>Demandeurs vivants derrière une vue de studio.</summary>
    public static int InteressesPar(string clef) => clef != null && interets.TryGetValue(clef, out var liste) ? liste.Count : 0;

    /// <summary>
    /// Linear scan of the values, because several sizes of the same piece may be awaited under
    /// different keys.
    /// </summary>
    static bool PieceAttendue(string piece)
    {
        foreach (var valeur in vuesDeStudio.Values)
            if (string.Equals(valeur, piece, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>Tient, au nom d'un jeton, les gabarits des pièces attendues et des sujets montés, pour
    /// qu'ils ne soient pas relâchés entre la demande et le rendu.</summary>
    static void TenirLesPiecesDeStudio()
    {
        // Outside Play and without a bench, templates are not held.
        if (!EnJeu) return;
        tenues.Clear();
        // Union of awaited pieces and the pieces of mounted subjects that came from a template;
        // for studio pieces the sujets key is the piece name itself, since their type is None.
        foreach (var voulue in vuesDeStudio.Values) if (!tenues.Contains(voulue)) tenues.Add(voulue);
        foreach (var kv in sujets)
            if (kv.Value.gabarit != null && kv.Value.racine != null && !tenues.Contains(kv.Key)) tenues.Add(kv.Key);
        // The token is created only when the first piece must be held; once it exists, the list is
        // passed to Vouloir even when empty.
        if (jeton == null)
        {
            if (tenues.Count == 0) return;
            jeton = ScriptableObject.CreateInstance<ScriptableObject>();
            jeton.name = "UI2StudioDeMiniatures.Jeton";
            jeton.hideFlags = HideFlags.HideAndDontSave;
        }
        UI2GabaritsDeCreations.Vouloir(jeton, tenues);
    }

    static bool DemanderLaVueDeStudio(string clef, string piece)
    {
        if (!PiecesDeStudioEn3D || !CreationDerivativesPolitique.ModeCapable) return false;
        // Starts or checks the template request; only a ready or in-flight template lets the view
        // be queued.
        var etat = UI2GabaritsDeCreations.DemanderPourLesMiniScenes(piece);
        if (etat != UI2GabaritsDeCreations.Etat.Prete && etat != UI2GabaritsDeCreations.Etat.EnVol) return false;
        // Computed before the view is recorded, since afterwards PieceAttendue would report the
        // piece as awaited; the hold is refreshed only when a piece becomes newly awaited.
        bool nouvelle = !PieceAttendue(piece);
        vuesDeStudio[clef] = piece;
        PiecesDeStudioDemandees++;
        if (nouvelle) TenirLesPiecesDeStudio();
        return true;
    }

    /// <summary>Sort une vue de studio, rendue ou retirée avec son motif, et relâche la pièce si plus
    /// aucune vue ne l'attend.</summary>
    static void SortirLaVue(string clef, bool rendue, string raison)
    {
        // Unknown keys are ignored, so a second call for the same key does nothing.
        if (clef == null || !vuesDeStudio.TryGetValue(clef, out var piece)) return;
        vuesDeStudio.Remove(clef);
        interets.Remove(clef);
        // Removing the key from enFile lets a later Obtenir queue the same view again.
        enFile.Remove(clef);
        if (rendue) PiecesDeStudioRendues++;
        else { PiecesDeStudioRetirees++; Debug.Log("[BBBUI2] UI2_MINISCENE_RENDU_STUDIO vue=" + clef + " issue=retiree raison=" + raison + " consequence=repli-garde"); }
        // The hold is refreshed only when no other size of this piece is still awaited.
        if (!PieceAttendue(piece)) TenirLesPiecesDeStudio();
    }

    /// <summary>Inscrit un demandeur vivant derrière une vue de pièce de studio déjà dédupliquée.</summary>
    static void InscrireLInteret(string clef, object demandeur)
    {
        if (!interets.TryGetValue(clef, out var liste))
        {
            liste = new List<object>(2);
            interets[clef] = liste;
        }
        // A requester is listed once per view, however often it asks.
        if (!liste.Contains(demandeur)) liste.Add(demandeur);
    }

    /// <summary>Retire un demandeur ; le dernier parti, la vue est retirée et sort de la file.</summary>
    public static void RetirerLInteret(object demandeur, string clef)
    {
        if (demandeur == null || clef == null || !interets.TryGetValue(clef, out var liste)) return;
        // Nothing more happens unless this requester was listed and was the last one.
        if (!liste.Remove(demandeur) || liste.Count > 0) return;
        interets.Remove(clef);
        // Withdraws the view and removes its request from the queue so ServirLaFile no longer sees
        // it.
        if (vuesDeStudio.ContainsKey(clef)) { SortirLaVue(clef, false, "plus-voulue"); RetirerDeLaFile(clef); }
    }

    /// <summary>Un objet Unity détruit compte comme absent.</summary>
    static bool AEncoreUnInteret(string clef)
    {
        if (!interets.TryGetValue(clef, out var liste)) return false;
        // Walks backwards so RemoveAt does not skip entries; a destroyed Unity object compares
        // equal to null through Unity's overloaded operator even though the reference is not null.
        for (int i = liste.Count - 1; i >= 0; i--) if (liste[i] == null || (liste[i] is Object unity && unity == null)) liste.RemoveAt(i);
        return liste.Count > 0;
    }

    static void RetirerDeLaFile(string clef)
    {
        int n = file.Count;
        // Rotates the queue exactly once: each request is dequeued and re-enqueued unless it
        // carries the key, so the others keep their order.
        for (int i = 0; i < n; i++) { var d = file.Dequeue(); if (!string.Equals(d.cle, clef, StringComparison.Ordinal)) file.Enqueue(d); }
    }

    enum Chargement { Pret, Attente, Abandon }

    /// <summary>Résout une vue de studio au moment de la servir : prête, à réessayer, ou retirée.</summary>
    static Chargement ChargementDeLaVueDeStudio(string clef, string piece)
    {
        // A Prete state only counts when the template is actually resident; Prete without a
        // resident template falls through to withdrawal.
        var etat = UI2GabaritsDeCreations.EtatDe(piece);
        if (etat == UI2GabaritsDeCreations.Etat.Prete && UI2GabaritsDeCreations.GabaritResident(piece) != null)
            return Chargement.Pret;
        if (etat == UI2GabaritsDeCreations.Etat.EnVol) return Chargement.Attente;
        // A template that went away is requested again, after refreshing the hold, and the view
        // waits; any other state, or a refused re-request, withdraws the view with reason
        // "state:loader reason".
        if (etat == UI2GabaritsDeCreations.Etat.Absente)
        {
            TenirLesPiecesDeStudio();
            etat = UI2GabaritsDeCreations.DemanderPourLesMiniScenes(piece);
            if (etat == UI2GabaritsDeCreations.Etat.Prete || etat == UI2GabaritsDeCreations.Etat.EnVol)
            {
                Debug.Log("[BBBUI2] UI2_MINISCENE_RENDU_STUDIO vue=" + clef + " issue=redemandee raison=gabarit-parti etat=" + etat);
                return Chargement.Attente;
            }
        }
        SortirLaVue(clef, false, etat + ":" + UI2GabaritsDeCreations.RaisonDe(piece));
        return Chargement.Abandon;
    }

    /// <summary>Les sources d'une pièce de studio : la pièce seule, ou la paire gauche/droite.</summary>
    static GameObject[] SourcesDeStudio(string piece, out CosmeticPieceGabarit gabarit)
    {
        gabarit = UI2GabaritsDeCreations.GabaritResident(piece);
        if (gabarit == null) return null;
        // A single piece takes precedence; a pair is used only when both sides exist, otherwise
        // there are no sources and PoserLeSujet fails.
        if (gabarit.Piece != null) return new[] { gabarit.Piece };
        if (gabarit.PieceGauche != null && gabarit.PieceDroite != null) return new[] { gabarit.PieceGauche, gabarit.PieceDroite };
        return null;
    }

    /// <summary>À la pose, chaque côté de la paire s'écarte de la moitié de l'écart autour de l'axe.</summary>
    static void PoserLaPaire(Transform gauche, Transform droite)
    {
        var bornesG = BornesDansLeSujet(gauche);
        var bornesD = BornesDansLeSujet(droite);
        // The gap is 20 % of the wider side: widths 1.0 and 0.8 give 0.2, so the left copy moves
        // until its right edge sits at -0.1 and the right copy until its left edge sits at +0.1.
        float secart = 0.2f * Mathf.Max(bornesG.size.x, bornesD.size.x);
        gauche.localPosition += new Vector3(-secart * 0.5f - bornesG.max.x, 0f, 0f);
        droite.localPosition += new Vector3(secart * 0.5f - bornesD.min.x, 0f, 0f);
    }

    static Bounds BornesDansLeSujet(Transform copie)
    {
        // Maps the copy's space into the posed subject's space; it needs sujet to be set, which
        // PoserLeSujet does before calling PoserLaPaire.
        var versSujet = sujet.transform.worldToLocalMatrix * copie.localToWorldMatrix;
        bool premier = true;
        Bounds total = new Bounds(Vector3.zero, Vector3.zero);
        foreach (var mf in copie.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null) continue;
            // Composes mesh-to-copy with copy-to-subject, so each mesh's local box corners land
            // directly in subject space.
            var feuille = versSujet * (copie.worldToLocalMatrix * mf.transform.localToWorldMatrix);
            var b = mf.sharedMesh.bounds;
            // Bits 0, 1 and 2 of i choose min or max on x, y and z, enumerating the eight corners
            // of the mesh box.
            for (int i = 0; i < 8; i++)
            {
                var p = feuille.MultiplyPoint3x4(new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z));
                if (premier) { total = new Bounds(p, Vector3.zero); premier = false; }
                else total.Encapsulate(p);
            }
        }
        // A copy without any mesh yields a zero-size box at the subject's origin.
        return total;
    }
    /// <summary>Clef de cache : le type de chapeau, sinon la pièce, suivi de la taille.</summary>
    public static string Clef(string piece, HatType type, int largeur, int hauteur) =>
        (type != HatType.None ? "hat_" + type : piece) + "@" + largeur + "x" + hauteur;

    public static RenderTexture Obtenir(string piece, HatType type, int largeur, int hauteur) =>
        Obtenir(piece, type, largeur, hauteur, null);

    /// <summary>La texture d'une vignette, rendue au plus une fois par clef. Hors jeu, elle est rendue
    /// sur-le-champ ; en jeu, la demande entre en file et la texture est servie aux images suivantes
    /// (null entre-temps). Une pièce de studio n'est demandée que pour un demandeur.</summary>
    public static RenderTexture Obtenir(string piece, HatType type, int largeur, int hauteur, object demandeur)
    {
        string clef = Clef(piece, type, largeur, hauteur);
        // An existing texture is promoted even if its last render failed; in that case the request
        // carries on and is rendered or queued again.
        if (cache.TryGetValue(clef, out var entree) && entree.texture != null)
        {
            Promouvoir(clef);
            if (entree.rendue) return entree.texture;
        }
        bool studio = type == HatType.None && EstUnePieceDeStudio(piece);
        // Outside Play a studio piece without a resident template gets null and is not deferred.
        if (studio && !EnJeu && UI2GabaritsDeCreations.GabaritResident(piece) == null) return null;
        if (!EnJeu)
        {
            // Outside Play, a request arriving during a camera render or a canvas rebuild is
            // deferred and served after the next completed render.
            if (!RenduPermis) { Differer(clef, piece, type); return null; }
            return RendreDansLeCache(clef, piece, type, largeur, hauteur) && cache.TryGetValue(clef, out var fraiche) ? fraiche.texture : null;
        }
        if (studio)
        {
            // In Play a studio view is queued only on behalf of a requester; without one the
            // caller just gets null.
            if (demandeur == null) return null;
            // One queue entry per key; later callers only add their interest.
            if (!enFile.Contains(clef))
            {
                if (!DemanderLaVueDeStudio(clef, piece)) return null;
                enFile.Add(clef);
                file.Enqueue(new Demande { cle = clef, piece = piece, type = type, image = Time.frameCount, studio = true });
                UI2StudioPilote.Assurer();
            }
            // Interest is recorded only while the view is still awaited; it stays recorded until
            // RetirerLInteret or the view leaves.
            if (vuesDeStudio.ContainsKey(clef)) InscrireLInteret(clef, demandeur);
            return null;
        }
        // HashSet.Add reports whether the key was new, so a caller asking every frame queues the
        // request only once.
        if (enFile.Add(clef))
        {
            Precharger(piece, type);
            file.Enqueue(new Demande { cle = clef, piece = piece, type = type, image = Time.frameCount });
            UI2StudioPilote.Assurer();
        }
        return null;
    }

    /// <summary>Lance le chargement asynchrone des prefabs d'une pièce du catalogue.</summary>
    static void Precharger(string piece, HatType type)
    {
        // Prefetching only concerns catalog pieces not already loading, not already mounted and
        // not studio pieces.
        if (type != HatType.None || string.IsNullOrEmpty(piece) || prechargements.ContainsKey(piece) || sujets.ContainsKey(piece) || EstUnePieceDeStudio(piece)) return;
        var requetes = CosmeticsCatalog.LoadPrefabsAsync(piece);
        if (requetes != null) prechargements[piece] = requetes;
    }

    static bool PieceChargee(Demande demande)
    {
        // Hats, empty pieces and pieces without a prefetch entry count as loaded; Sources then
        // loads catalog prefabs synchronously.
        if (demande.type != HatType.None || string.IsNullOrEmpty(demande.piece) || !prechargements.TryGetValue(demande.piece, out var requetes) || requetes == null) return true;
        for (int i = 0; i < requetes.Length; i++)
            if (requetes[i] != null && !requetes[i].isDone) return false;
        return true;
    }

    /// <summary>Sert la file : au plus deux rendus par image (ou la valeur d'un banc), au-delà du premier
    /// seulement sous 3 ms.</summary>
    internal static void ServirLaFile()
    {
        if (file.Count == 0 || !RenduPermis) return;
        chronoDeLaFile.Restart();
        // The template loader is advanced only while studio views are awaited.
        if (vuesDeStudio.Count > 0) UI2GabaritsDeCreations.Avancer();
        int servies = 0;
        int examinees = 0;
        // Each queued request is examined at most once per call, so requests re-enqueued to wait
        // cannot make the loop spin.
        int depart = file.Count;
        int borne = RendusParImagePourLesBancs > 0 ? RendusParImagePourLesBancs : 2;
        // The first render per call is always attempted; later ones only while under 3 ms have
        // passed since the call began. With the default bound of 2, a first render taking 5 ms
        // ends the batch.
        while (file.Count > 0 && examinees < depart && servies < borne && (servies == 0 || chronoDeLaFile.Elapsed.TotalMilliseconds < 3d))
        {
            examinees++;
            var demande = file.Dequeue();
            // Requests made during the current frame are pushed back when PasDansLImageDeLaDemande
            // is set.
            if (PasDansLImageDeLaDemande && demande.image == Time.frameCount) { file.Enqueue(demande); continue; }
            if (!PieceChargee(demande)) { file.Enqueue(demande); continue; }
            if (demande.studio)
            {
                // A view already withdrawn, for example through RetirerLInteret, is dropped;
                // SortirLaVue had already cleared its enFile entry.
                if (!vuesDeStudio.ContainsKey(demande.cle)) continue;
                if (!AEncoreUnInteret(demande.cle)) { SortirLaVue(demande.cle, false, "plus-voulue"); continue; }
                var chargement = ChargementDeLaVueDeStudio(demande.cle, demande.piece);
                if (chargement == Chargement.Attente) { file.Enqueue(demande); continue; }
                if (chargement == Chargement.Abandon) continue;
            }
            // The key leaves enFile before rendering, so a later Obtenir for a failed render can
            // queue it again.
            enFile.Remove(demande.cle);
            if (demande.piece != null) prechargements.Remove(demande.piece);
            if (!TailleDeLaClef(demande.cle, out int largeur, out int hauteur))
            {
                if (demande.studio) SortirLaVue(demande.cle, false, "taille-illisible");
                continue;
            }
            bool rendue = RendreDansLeCache(demande.cle, demande.piece, demande.type, largeur, hauteur);
            // A failed render withdraws the view with "rendu-en-echec"; a successful one counts as
            // rendered.
            if (demande.studio) SortirLaVue(demande.cle, rendue, "rendu-en-echec");
            // Failed renders count toward the per-call bound as well.
            servies++;
        }
        chronoDeLaFile.Stop();
        VuesServiesParLaFile += servies;
        DernierLotDeLaFile = servies + " vues en " + chronoDeLaFile.Elapsed.TotalMilliseconds.ToString("F2") + " ms (file " + file.Count + ")";
    }

    public static bool FileVide => file.Count == 0;

    /// <summary>Vraie : un banc tient la lecture non immédiate hors Play.</summary>
    internal static bool FileEnJeuPourLesBancs;
    /// <summary>Quand vraie, seules les demandes des images ANTÉRIEURES sont servies.</summary>
    public static bool PasDansLImageDeLaDemande = true;
    static readonly Queue<Demande> file = new Queue<Demande>();
    /// <summary>
    /// Keys currently queued, kept alongside file to deduplicate Obtenir; requests leave it when
    /// served or withdrawn.
    /// </summary>
    static readonly HashSet<string> enFile = new HashSet<string>(StringComparer.Ordinal);
    static readonly Stopwatch chronoDeLaFile = new Stopwatch();
    /// <summary>Survols persistants, un par propriétaire, hors du cache des vignettes.</summary>
    static readonly Dictionary<object, Survol> survols = new Dictionary<object, Survol>();

    sealed class Survol
    {
        public RenderTexture texture;
        /// <summary>
        /// Frame of the last RendreLeSurvol call for this owner; EvincerLesSurvols frees the
        /// smallest.
        /// </summary>
        public int image;
    }

    sealed class Sujet
    {
        public GameObject racine;
        /// <summary>
        /// Frame this subject was last posed; EvincerLesSujets evicts the smallest.
        /// </summary>
        public int image;
        /// <summary>
        /// Template the subject was mounted from, null for hats and catalog pieces; PoserLeSujet
        /// compares it by reference to the resident template to detect a replaced one.
        /// </summary>
        public CosmeticPieceGabarit gabarit;
    }

    sealed class Entree
    {
        public RenderTexture texture;
        /// <summary>
        /// False when the last render into this texture failed; Obtenir then does not return the
        /// texture and asks again.
        /// </summary>
        public bool rendue;
        public LinkedListNode<string> noeud;
    }

    struct Demande
    {
        public string cle;
        public string piece;
        public HatType type;
        /// <summary>
        /// Frame the request was made, compared with Time.frameCount when PasDansLImageDeLaDemande
        /// is set.
        /// </summary>
        public int image;
        public bool studio;
    }

    /// <summary>Image du survol d'un propriétaire, à la taille voulue, rendue sur-le-champ si le rendu est
    /// permis. Au plus quatre survols (<see cref="EvincerLesSurvols"/>).</summary>
    public static RenderTexture RendreLeSurvol(object proprietaire, string piece, HatType type, int largeur, int hauteur, float lacet)
    {
        if (proprietaire == null) return null;
        if (!survols.TryGetValue(proprietaire, out var survol))
        {
            // Eviction only happens when a new owner arrives, keeping at most four owners.
            EvincerLesSurvols();
            survol = new Survol();
            survols[proprietaire] = survol;
        }
        // The hover texture is replaced whenever the requested size changes.
        if (survol.texture == null || survol.texture.width != largeur || survol.texture.height != hauteur)
        {
            Liberer(ref survol.texture);
            survol.texture = NouvelleTexture("UI2MiniSceneSurvol", largeur, hauteur);
        }
        // The frame is stamped even when rendering is not permitted, so the owner stays recent for
        // eviction.
        survol.image = Time.frameCount;
        if (!RenduPermis) return null;
        // Hover images are re-rendered on every call with the given yaw and are not cached.
        return Rendre(piece, type, largeur, hauteur, lacet, survol.texture) ? survol.texture : null;
    }

    public static void RendreLeSurvolFini(object proprietaire)
    {
        if (proprietaire != null && survols.TryGetValue(proprietaire, out var survol))
        { Liberer(ref survol.texture); survols.Remove(proprietaire); }
    }

    /// <summary>À partir de quatre survols, le plus anciennement servi est libéré.</summary>
    static void EvincerLesSurvols()
    {
        // Loops while four or more remain, so after the caller adds its owner there are at most
        // four.
        while (survols.Count >= 4)
        {
            object victime = null;
            int plusVieille = int.MaxValue;
            // The owner with the oldest frame is chosen; on a tie the first one enumerated wins.
            foreach (var kv in survols) { if (kv.Value.image < plusVieille) { plusVieille = kv.Value.image; victime = kv.Key; } }
            if (victime == null) break;
            Liberer(ref survols[victime].texture);
            survols.Remove(victime);
        }
    }

    /// <summary>Rend une vignette dans son entrée de cache, créée au besoin, puis sert les demandes
    /// reportées.</summary>
    static bool RendreDansLeCache(string clef, string piece, HatType type, int largeur, int hauteur)
    {
        if (!cache.TryGetValue(clef, out var entree))
        {
            // Eviction before inserting keeps the cache at 64 entries at most.
            Evincer();
            entree = new Entree { texture = NouvelleTexture("UI2MiniScene_" + clef, largeur, hauteur) };
            cache[clef] = entree;
            entree.noeud = ordre.AddFirst(clef);
        }
        // An existing entry reuses its texture, so a re-render overwrites the previous image in
        // place.
        entree.rendue = Rendre(piece, type, largeur, hauteur, 0f, entree.texture);
        // Skipped while a camera render is in progress.
        if (rendusEnCours == 0) ServirLesDifferees();
        return entree.rendue;
    }

    static void Evincer()
    {
        // Removes from the least recent end until fewer than 64 remain: with 64 entries one is
        // freed, leaving room for the new one.
        while (cache.Count >= 64 && ordre.Count > 0)
        {
            var clef = ordre.Last.Value;
            ordre.RemoveLast();
            if (cache.TryGetValue(clef, out var entree)) { Liberer(ref entree.texture); cache.Remove(clef); }
        }
    }

    static void Promouvoir(string clef) => Toucher(clef);

    static bool TailleDeLaClef(string clef, out int largeur, out int hauteur)
    {
        largeur = hauteur = 0;
        // Uses the last '@' and the last 'x', which must follow it: "box@64x48" gives '@' at 3 and
        // 'x' at 6, hence "64" and "48".
        int a = clef.LastIndexOf('@'), b = clef.LastIndexOf('x');
        return a >= 0 && b > a && int.TryParse(clef.Substring(a + 1, b - a - 1), out largeur) && int.TryParse(clef.Substring(b + 1), out hauteur);
    }

    static RenderTexture NouvelleTexture(string nom, int largeur, int hauteur)
    {
        // No depth buffer, since these textures only receive a Blit from the workshop.
        var rt = new RenderTexture(largeur, hauteur, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
        { name = nom, antiAliasing = 1, useMipMap = false };
        rt.filterMode = FilterMode.Bilinear;
        rt.wrapMode = TextureWrapMode.Clamp;
        rt.hideFlags = HideFlags.HideAndDontSave;
        rt.Create();
        return rt;
    }

    static void Liberer(ref RenderTexture rt)
    {
        if (rt == null) return;
        rt.Release();
        // Object.Destroy cannot be used outside Play, hence DestroyImmediate there.
        if (Application.isPlaying) Object.Destroy(rt); else Object.DestroyImmediate(rt);
        rt = null;
    }

    static bool Rendre(string piece, HatType type, int largeur, int hauteur, float lacet, RenderTexture destination)
    {
        // Destinations under 8 pixels on either side are refused.
        if (destination == null || largeur < 8 || hauteur < 8) return false;
        chrono.Restart();
        try
        {
            AssurerLeStudio();
            // The root is active only for the duration of the render and is deactivated again in
            // the inner finally.
            racine.SetActive(true);
            if (!PoserLeSujet(piece, type)) { racine.SetActive(false); return false; }

            int ss = Mathf.Max(1, SurEchantillonnage);
            AssurerLAtelier(largeur * ss, hauteur * ss);
            // The workshop may be larger than needed because it only grows, so the camera draws
            // into its lower-left part: a 512x512 workshop and a 128x96 request (256x192
            // supersampled) give a viewport of 0.5 by 0.375.
            var viewport = new Vector2((float)(largeur * ss) / atelier.width, (float)(hauteur * ss) / atelier.height);
            camera.rect = new Rect(0f, 0f, viewport.x, viewport.y);

            // Framing must come first: the shadow capture reads the camera's size, aspect and
            // position and the subject radius and height that Cadrer stores.
            Cadrer(largeur, hauteur, lacet);
            CapturerLOmbre();

            var solCourant = RenderSettings.sun;
            List<Light> couches = null;
            try
            {
                // The studio's key light is made the scene sun for this render and restored in
                // finally.
                RenderSettings.sun = cle;
                // Outside Play, scene lights whose culling mask includes the studio layer are
                // switched off during the render and switched back on afterwards.
                if (!Application.isPlaying)
                {
                    couches = new List<Light>();
                    foreach (var autre in Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                        if (autre != null && autre != cle && autre.enabled && (autre.cullingMask & (1 << Couche)) != 0)
                        { autre.enabled = false; couches.Add(autre); }
                }
                camera.targetTexture = atelier;
                // While the counter is non-zero RenduPermis is false, so requests triggered during
                // the render are deferred or refused.
                rendusEnCours++;
                try { camera.Render(); } finally { rendusEnCours--; }
                camera.targetTexture = null;
            }
            finally
            {
                RenderSettings.sun = solCourant;
                if (couches != null) foreach (var light in couches) if (light != null) light.enabled = true;
                racine.SetActive(false);
            }

            // Copies only the viewport part of the workshop, scaling it down into the destination.
            Graphics.Blit(atelier, destination, viewport, Vector2.zero);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[BBBUI2] UI2_MINISCENE_RENDU piece=" + piece + " type=" + type + " echec=" +
                            e.GetType().Name + " " + e.Message + " consequence=vignette-cuite-conservee");
            return false;
        }
        finally
        {
            chrono.Stop();
            MsDernierRendu = chrono.Elapsed.TotalMilliseconds;
            // The timing label is updated even when the render fails.
            DernierRendu = ((type != HatType.None ? "hat_" + type : piece) + " " + largeur + "x" + hauteur +
                            " " + MsDernierRendu.ToString("F2") + " ms");
        }
    }

    static void AssurerLeStudio()
    {
        // Built once; Vider sets racine back to null so the next render rebuilds it.
        if (racine != null) return;

        racine = new GameObject(NomDeLaRacine);
        racine.hideFlags = HideFlags.HideAndDontSave;
        if (Application.isPlaying) Object.DontDestroyOnLoad(racine);
        racine.transform.position = Origine;
        racine.layer = Couche;

        var cameraObjet = new GameObject("Camera");
        cameraObjet.layer = Couche;
        cameraObjet.transform.SetParent(racine.transform, false);
        camera = cameraObjet.AddComponent<Camera>();
        // A disabled camera only draws through the explicit Render call in Rendre.
        camera.enabled = false;
        camera.orthographic = true;
        // Sees only the studio layer, the same layer given to every studio object and subject
        // copy.
        camera.cullingMask = 1 << Couche;
        camera.clearFlags = CameraClearFlags.SolidColor;
        // Fully transparent background, so only the subject and floor are drawn.
        camera.backgroundColor = new Color(0, 0, 0, 0);
        camera.allowHDR = false;
        camera.allowMSAA = true;
        camera.useOcclusionCulling = false;
        // Rendu brut : ni post-traitement, ni ombre, ni anticrénelage, ni textures de couleur ou de profondeur.
        var additionnelle = camera.GetUniversalAdditionalCameraData();
        if (additionnelle != null)
        {
            additionnelle.renderPostProcessing = false;
            additionnelle.renderShadows = false;
            additionnelle.antialiasing = AntialiasingMode.None;
            additionnelle.requiresColorOption = CameraOverrideOption.Off;
            additionnelle.requiresDepthOption = CameraOverrideOption.Off;
        }

        var cleObjet = new GameObject("Cle") { layer = Couche };
        // The key light is a child of the camera and turns with it when Cadrer pitches the camera.
        cleObjet.transform.SetParent(cameraObjet.transform, false);
        cleObjet.transform.localRotation = Quaternion.Euler(UI2Clair.MiniScene.LumiereEuler);
        cle = cleObjet.AddComponent<Light>();
        cle.type = LightType.Directional;
        cle.color = UI2Clair.Scene3D.LumiereCouleur;
        cle.intensity = 1.15f;
        cle.shadows = LightShadows.None;
        // Lights only the studio layer.
        cle.cullingMask = 1 << Couche;
        cle.renderMode = LightRenderMode.ForcePixel;

        var pivotObjet = new GameObject("Pivot") { layer = Couche };
        pivotObjet.transform.SetParent(racine.transform, false);
        pivot = pivotObjet.transform;

        var solObjet = GameObject.CreatePrimitive(PrimitiveType.Quad);
        solObjet.name = "Sol";
        solObjet.layer = Couche;
        var collider = solObjet.GetComponent<Collider>();
        // The quad's collider is removed at once; the floor needs none.
        if (collider != null) Object.DestroyImmediate(collider);
        solObjet.transform.SetParent(racine.transform, false);
        // A 90° turn about X lays the quad flat with its face pointing up.
        solObjet.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        sol = solObjet.GetComponent<MeshRenderer>();
        sol.shadowCastingMode = ShadowCastingMode.Off;
        sol.receiveShadows = false;
        sol.lightProbeUsage = LightProbeUsage.Off;
        sol.reflectionProbeUsage = ReflectionProbeUsage.Off;
        // Without the shared material the primitive keeps its default material.
        var materiau = UI2Surface.MateriauPartage("UI2MiniSceneSol");
        if (materiau != null) sol.sharedMaterial = materiau;
        blocSol = new MaterialPropertyBlock();

        // Kept inactive until a render.
        racine.SetActive(false);
    }

    static void AssurerLAtelier(int largeur, int hauteur)
    {
        // The workshop only grows: after 256x192, a 128x384 request yields 256x384.
        if (atelier != null && atelier.width >= largeur && atelier.height >= hauteur) return;
        largeur = Mathf.Max(largeur, atelier != null ? atelier.width : 0);
        hauteur = Mathf.Max(hauteur, atelier != null ? atelier.height : 0);
        Liberer(ref atelier);
        // The camera render needs a 24-bit depth buffer, unlike the cache textures.
        atelier = new RenderTexture(largeur, hauteur, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
        { name = "UI2MiniSceneAtelier", antiAliasing = 1 };
        atelier.filterMode = FilterMode.Bilinear;
        atelier.hideFlags = HideFlags.HideAndDontSave;
        atelier.Create();
    }

    static bool PoserLeSujet(string piece, HatType type)
    {
        // Same prefix as Clef without the size, so every size of a subject shares one mount.
        var clef = type != HatType.None ? "hat_" + type : piece;
        // A studio subject whose template is no longer the resident one, compared by reference, is
        // destroyed and mounted again from the current template.
        if (sujets.TryGetValue(clef, out var montee) && montee.gabarit != null &&
            !ReferenceEquals(UI2GabaritsDeCreations.GabaritResident(piece), montee.gabarit))
        {
            if (montee.racine == sujet) { sujet = null; sujetPose = null; }
            if (montee.racine != null) Object.DestroyImmediate(montee.racine);
            sujets.Remove(clef);
            TenirLesPiecesDeStudio();
        }
        // The subject already posed is reused as is and its frame stamp refreshed.
        if (sujet != null && string.Equals(sujetPose, clef, StringComparison.Ordinal))
        {
            if (sujets.TryGetValue(clef, out var d)) d.image = Time.frameCount;
            return true;
        }

        // Un sujet déjà monté redevient actif tel quel.
        if (sujets.TryGetValue(clef, out var montee2) && montee2.racine != null)
        {
            if (sujet != null) sujet.SetActive(false);
            sujet = montee2.racine;
            sujet.SetActive(true);
            sujetPose = clef;
            montee2.image = Time.frameCount;
            return true;
        }

        CosmeticPieceGabarit gabarit = null;
        GameObject[] sources = type == HatType.None && EstUnePieceDeStudio(piece)
            ? SourcesDeStudio(piece, out gabarit)
            : Sources(piece, type);
        if (sources == null || sources.Length == 0) return false;

        EvincerLesSujets();
        // The previous subject is only deactivated; it stays in sujets for later reuse.
        if (sujet != null) { sujet.SetActive(false); sujet = null; sujetPose = null; }
        sujet = new GameObject("Sujet_" + clef);
        sujet.layer = Couche;
        sujet.transform.SetParent(pivot, false);
        foreach (var piece2 in sources)
        {
            if (piece2 == null) continue;
            // Copies are parented under the subject without keeping world position.
            var copie = Object.Instantiate(piece2, sujet.transform, false);
            if (!copie.activeSelf) copie.SetActive(true);
            // Hats compose their presentation frame with the prefab rotation; other pieces keep
            // the prefab rotation; both are then turned to face front.
            copie.transform.localRotation = UI2PoseVitrine.ObjetDeFace * (type != HatType.None
                ? UI2CreatureStage.ComposerLeRepereDePresentation(type, piece2.transform.localRotation)
                : piece2.transform.localRotation);
            // Toute copie reste un sujet figé : scripts, animations et collisions coupés.
            foreach (var script in copie.GetComponentsInChildren<MonoBehaviour>(true)) script.enabled = false;
            foreach (var animator in copie.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            foreach (var animation in copie.GetComponentsInChildren<Animation>(true)) animation.enabled = false;
            // Les copies passent sur la couche du studio.
            foreach (var collider in copie.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (var bijou in copie.GetComponentsInChildren<Transform>(true)) bijou.gameObject.layer = Couche;
        }
        foreach (var rendu in sujet.GetComponentsInChildren<Renderer>(true))
        {
            rendu.shadowCastingMode = ShadowCastingMode.Off;
            rendu.receiveShadows = false;
            // Particle renderers are switched off, and framing and bounds also skip them.
            if (rendu is ParticleSystemRenderer) rendu.enabled = false;
        }
        // The pair layout applies only when both sides were instantiated as the subject's two
        // children.
        if (gabarit != null && sources.Length == 2 && sujet.transform.childCount == 2)
            PoserLaPaire(sujet.transform.GetChild(0), sujet.transform.GetChild(1));
        UI2EclairageDeVitrine.PoserLeRegard(sujet.transform);
        sujetPose = clef;
        sujets[clef] = new Sujet { racine = sujet, image = Time.frameCount, gabarit = gabarit };
        SujetsInstancies++;
        // A subject built from a template adds that piece to the hold.
        if (gabarit != null) TenirLesPiecesDeStudio();
        return true;
    }

    /// <summary>À partir de quatre sujets en cache, une nouvelle pièce évince le plus ancien, jamais le
    /// sujet posé ; un sujet détruit hors du studio part en premier.</summary>
    static void EvincerLesSujets()
    {
        // Loops while four or more subjects remain, skipping the posed one.
        while (sujets.Count >= 4)
        {
            string victime = null;
            int plusVieille = int.MaxValue;
            foreach (var kv in sujets)
            {
                if (kv.Value.racine != null && kv.Value.racine == sujet) continue;
                // A subject whose root was destroyed elsewhere gets int.MinValue, so it is evicted
                // first.
                int image = kv.Value.racine == null ? int.MinValue : kv.Value.image;
                if (image < plusVieille) { plusVieille = image; victime = kv.Key; }
            }
            // Stops when only the posed subject is left to choose from.
            if (victime == null) break;
            var racine = sujets[victime].racine;
            bool avaitUnGabarit = sujets[victime].gabarit != null;
            sujets.Remove(victime);
            if (racine != null) Object.DestroyImmediate(racine);
            if (avaitUnGabarit) TenirLesPiecesDeStudio();
        }
    }

    static GameObject[] Sources(string piece, HatType type)
    {
        if (type != HatType.None)
        {
            GameObject prefab = null;
            // In Play, hats come from GameManager; outside Play, from ResolveurHorsJeu; either may
            // produce null, which fails the pose.
            if (Application.isPlaying)
            { if (GameManager.InstanceExists) { var chapeau = GameManager.Instance.GetHat(type); prefab = chapeau != null ? chapeau.hatPrefab : null; } }
            else if (ResolveurHorsJeu != null) prefab = ResolveurHorsJeu(type);
            return prefab != null ? new[] { prefab } : null;
        }
        // Catalog prefabs load synchronously here; queued requests in Play have already waited on
        // the async prefetch.
        return CosmeticsCatalog.LoadPrefabs(piece);
    }

    /// <summary>Cadre le sujet : ortho, encadrement par la projection des sommets dans le repère de la
    /// caméra (sommets réels quand le maillage est lisible, boîtes sinon, avec une marge de plus).</summary>
    static void Cadrer(int largeur, int hauteur, float lacet)
    {
        // Transforms are reset first so the world bounds measured next are not rotated by a
        // previous framing or yaw.
        pivot.localRotation = Quaternion.identity;
        pivot.localPosition = Vector3.zero;
        sujet.transform.localPosition = Vector3.zero;
        sujet.transform.localRotation = Quaternion.identity;

        var origine = racine.transform.position;
        var vueDuHaut = BornesMonde(sujet);
        // Subject origin at the root's position, so moving it by the offset puts its box centre at
        // the root in X and Z and its bottom on the floor height.
        sujet.transform.localPosition = new Vector3(
            origine.x - vueDuHaut.center.x, origine.y - vueDuHaut.min.y, origine.z - vueDuHaut.center.z);

        float tailleDuSujet = vueDuHaut.size.y;
        // Horizontal radius from the box extents: extents 0.3 on x and 0.4 on z give 0.5.
        float rayon = Mathf.Sqrt(vueDuHaut.extents.x * vueDuHaut.extents.x + vueDuHaut.extents.z * vueDuHaut.extents.z);

        // The camera looks down 20° and the pivot turns the subject -24° about Y before the
        // projection is measured.
        var rotationDeCamera = Quaternion.Euler(20f, 0f, 0f);
        camera.transform.localRotation = rotationDeCamera;
        float rapport = (float)largeur / hauteur;
        camera.aspect = rapport;
        pivot.localRotation = Quaternion.Euler(0f, -24f, 0f);

        var versCamera = Quaternion.Inverse(camera.transform.rotation);
        ProjeterLesBornes(sujet, versCamera, out var mini, out var maxi, out float zMin, out float zMax);
        var etendue = maxi - mini;
        var demi = 0.5f;
        // Box corners overestimate the extent, so the approximate case divides by a larger factor
        // (0.9 × 1.18) and zooms in a little.
        float knapp = 0.9f * (dernierCadrageApproche ? 1.18f : 1f);
        // Half-height needed to fit both axes: an extent of 2 by 1 at aspect 2 gives max(0.5, 0.5)
        // = 0.5, divided by 0.9 gives about 0.556.
        var orthoDemandee = Mathf.Max(etendue.y * demi, etendue.x * demi / rapport) / knapp;
        camera.orthographicSize = Mathf.Max(0.001f, orthoDemandee);
        var centreProjete = (mini + maxi) * 0.5f;
        // Aims at the projected centre, lowered by 4 % of the orthographic size, at mid depth.
        var posCible = camera.transform.rotation *
            new Vector3(centreProjete.x, centreProjete.y - orthoDemandee * 0.04f, (zMin + zMax) * 0.5f);
        // Backs the camera far enough to clear the subject's depth plus four times its radius and
        // height.
        float recul = zMax - zMin + (rayon + tailleDuSujet) * 4f + 1f;
        camera.transform.position = posCible - camera.transform.forward * recul;
        camera.nearClipPlane = 0.01f;
        camera.farClipPlane = recul * 2f + tailleDuSujet * 4f + (zMax - zMin);

        // The hover yaw is applied only after framing, so turning the subject does not change the
        // zoom.
        pivot.localRotation = Quaternion.Euler(0f, -24f + lacet, 0f);
        // The floor side is four times the larger of the subject diameter and the visible width,
        // so it fills the view beyond the subject.
        float demiEmpreinte = Mathf.Max(2f * rayon, orthoDemandee * 2f * rapport);
        float cote = demiEmpreinte * 4f;
        sol.transform.localPosition = Vector3.zero;
        sol.transform.localScale = new Vector3(cote, cote, 1f);
        // Clamped above zero because CapturerLOmbre divides by them.
        rayonDuSujet = Mathf.Max(0.0001f, rayon);
        hauteurDuSujet = Mathf.Max(0.0001f, tailleDuSujet);
    }

    /// <summary>Ombre portée de la lumière du studio sur le sol, capturée hors rendu (UI2OmbrePortee)
    /// et passée au matériau du sol.</summary>
    static void CapturerLOmbre()
    {
        ombre ??= new UI2OmbrePortee();
        var origine = racine.transform.position;
        // Direction toward the light is the opposite of the key light's forward axis.
        var directionVersLaSource = -(cle.transform.rotation * Vector3.forward);
        var composante = new Vector2(directionVersLaSource.x, directionVersLaSource.z);
        float portée = composante.magnitude;
        // Shadow length is height times the horizontal share over the vertical share, the vertical
        // share clamped at 0.2 so grazing light stays bounded: height 1 with shares 0.6 and 0.8
        // gives 0.75.
        float allongementMax = hauteurDuSujet * portée / Mathf.Max(0.2f, directionVersLaSource.y);
        // Half-size of the shadow map: subject radius with a 35 % margin plus the longest shadow.
        float demi = rayonDuSujet * 1.35f + allongementMax;
        var repere = new UI2OmbrePortee.Repere
        {
            origine = origine, axeX = Vector3.right, axeZ = Vector3.forward, normale = Vector3.up,
            demiX = demi, demiZ = demi, cible = origine, recaler = false,
        };
        UI2OmbrePortee.ReleverLesOccultants(sujet.transform, occultants);
        var ok = ombre.Rendre(occultants, repere, directionVersLaSource, UI2Clair.OmbrePortee.Studio);
        // Un échec ou une ombre absente porte la texture noire.

        blocSol.Clear();
        // A failed capture or a missing texture gives the floor the black texture.
        blocSol.SetTexture(IdOmbreSol, ok && ombre.Texture != null ? (Texture)ombre.Texture : Texture2D.blackTexture);
        blocSol.SetVector(IdSolO, new Vector4(origine.x, origine.y, origine.z, 0f));
        // Reciprocal half-sizes let the shader map floor positions to the range -1 to 1 around the
        // root.
        blocSol.SetVector(IdSolX, new Vector4(1f / demi, 0f, 0f, 0f));
        blocSol.SetVector(IdSolZ, new Vector4(0f, 0f, 1f / demi, 0f));
        var t = camera.transform;
        float demiOrtho = Mathf.Max(1e-05f, camera.orthographicSize);
        float demiLarge = Mathf.Max(1e-05f, camera.orthographicSize * camera.aspect);
        // Camera right and up divided by the view's half-width and half-height give the shader
        // screen coordinates from -1 to 1.
        var axeX = t.right / demiLarge;
        var axeY = t.up / demiOrtho;
        blocSol.SetVector(IdVueO, t.position);
        blocSol.SetVector(IdVueX, new Vector4(axeX.x, axeX.y, axeX.z, 0f));
        blocSol.SetVector(IdVueY, new Vector4(axeY.x, axeY.y, axeY.z, 0f));
        sol.SetPropertyBlock(blocSol);
    }

    /// <summary>Min/max de X, Y et Z dans le repère de la caméra : sommets réellement projetés quand le
    /// maillage est lisible, coins des boîtes sinon (le cadrage est alors marqué approché).</summary>
    static void ProjeterLesBornes(GameObject objet, Quaternion versCamera, out Vector2 mini, out Vector2 maxi, out float zMin, out float zMax)
    {
        mini = new Vector2(float.MaxValue, float.MaxValue);
        maxi = new Vector2(float.MinValue, float.MinValue);
        zMin = float.MaxValue;
        zMax = float.MinValue;
        // Reset here, so the flag reflects only this framing.
        dernierCadrageApproche = false;
        foreach (var rendu in objet.GetComponentsInChildren<Renderer>(true))
        {
            if (rendu == null || !rendu.enabled || rendu is ParticleSystemRenderer) continue;
            Bounds boite;
            SkinnedMeshRenderer skinned = rendu as SkinnedMeshRenderer;
            var filtre = skinned == null ? rendu.GetComponent<MeshFilter>() : null;
            // Skinned meshes only contribute their local box; exact vertices are read from
            // readable MeshFilter meshes only.
            if (skinned != null) boite = skinned.localBounds;
            else if (filtre != null && filtre.sharedMesh != null) boite = filtre.sharedMesh.bounds;
            else continue;
            var versSujet = rendu.transform.localToWorldMatrix;

            if (filtre != null && filtre.sharedMesh != null && filtre.sharedMesh.isReadable && filtre.sharedMesh.vertexCount > 0)
            {
                // Fills the reused list, which is cleared after each mesh.
                filtre.sharedMesh.GetVertices(sommetsDeCadrage);
                foreach (var local in sommetsDeCadrage)
                {
                    var vue = versCamera * versSujet.MultiplyPoint3x4(local);
                    mini = Vector2.Min(mini, new Vector2(vue.x, vue.y));
                    maxi = Vector2.Max(maxi, new Vector2(vue.x, vue.y));
                    zMin = Mathf.Min(zMin, vue.z);
                    zMax = Mathf.Max(zMax, vue.z);
                }
                sommetsDeCadrage.Clear();
            }
            else
            {
                dernierCadrageApproche = true;
                for (int i = 0; i < 8; i++)
                {
                    var local = new Vector3(
                        (i & 1) == 0 ? boite.min.x : boite.max.x,
                        (i & 2) == 0 ? boite.min.y : boite.max.y,
                        (i & 4) == 0 ? boite.min.z : boite.max.z);
                    var vue = versCamera * versSujet.MultiplyPoint3x4(local);
                    mini = Vector2.Min(mini, new Vector2(vue.x, vue.y));
                    maxi = Vector2.Max(maxi, new Vector2(vue.x, vue.y));
                    zMin = Mathf.Min(zMin, vue.z);
                    zMax = Mathf.Max(zMax, vue.z);
                }
            }
        }
        // With no usable renderer the minimum stays above the maximum, and everything collapses to
        // zero.
        if (mini.x > maxi.x) { mini = maxi = Vector2.zero; zMin = zMax = 0f; }
    }

    /// <summary>Étendue monde AABB des rendus actifs, hors particules.</summary>
    static Bounds BornesMonde(GameObject objet)
    {
        bool premier = true;
        // Without any active renderer the result is a zero-size box at the object's position.
        Bounds total = new Bounds(objet.transform.position, Vector3.zero);
        foreach (var rendu in objet.GetComponentsInChildren<Renderer>(true))
        {
            if (rendu == null || !rendu.enabled || rendu is ParticleSystemRenderer) continue;
            if (premier) { total = rendu.bounds; premier = false; } else total.Encapsulate(rendu.bounds);
        }
        return total;
    }

    /// <summary>Libère tout le studio ; la prochaine demande reconstruit tout, propre.</summary>
    public static void Vider()
    {
        foreach (var entree in cache.Values) Liberer(ref entree.texture);
        cache.Clear();
        ordre.Clear();
        file.Clear();
        enFile.Clear();
        differees.Clear();
        Liberer(ref atelier);
        foreach (var survol in survols.Values) Liberer(ref survol.texture);
        survols.Clear();
        foreach (var montee in sujets.Values) if (montee.racine != null) Object.DestroyImmediate(montee.racine);
        sujets.Clear();
        prechargements.Clear();
        if (vuesDeStudio.Count > 0)
        {
            // Views still awaited are counted as withdrawn before their table is cleared.
            PiecesDeStudioRetirees += vuesDeStudio.Count;
            Debug.Log("[BBBUI2] UI2_MINISCENE_RENDU_STUDIO vues=" + vuesDeStudio.Count + " issue=retiree raison=studio-vide consequence=repli-garde");
        }
        vuesDeStudio.Clear();
        interets.Clear();
        // The loader gets a null list for the token before the token is destroyed.
        if (jeton != null) { UI2GabaritsDeCreations.Vouloir(jeton, null); if (Application.isPlaying) Object.Destroy(jeton); else Object.DestroyImmediate(jeton); jeton = null; }
        if (ombre != null) { ombre.Liberer(); ombre = null; }
        if (racine != null) { if (Application.isPlaying) Object.Destroy(racine); else Object.DestroyImmediate(racine); }
        // Clearing these references makes the next render rebuild the root, camera, light, pivot
        // and floor through AssurerLeStudio.
        racine = null; camera = null; cle = null; pivot = null; sol = null; sujet = null; sujetPose = null;
    }
}
}
