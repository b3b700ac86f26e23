using System;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Vitrine 3D d'une cosmetique : le prefab du Hat est instancie dans la
    /// boite de l'interface, mis a l'echelle et recentre sur elle, puis
    /// masque quand il sort de sa fenetre ou qu'une surcouche le recouvre.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2CosmeticStage : MonoBehaviour
    {
        public const string PoseEchoueeTag = "UI2_COSMETIQUE_POSE_ECHOUEE";
        public const string PrefabAbsentTag = "UI2_COSMETIQUE_PREFAB_ABSENT";
        public const string SansGeometrieTag = "UI2_COSMETIQUE_SANS_GEOMETRIE";
        public const string PoseMuetteTag = "UI2_COSMETIQUE_POSE_MUETTE";
        public const string CadreTag = "UI2_COSMETIQUE_CADRE";
        public const string CadreSousBorneTag = "UI2_COSMETIQUE_CADRE_SOUS_BORNE";

        /// <summary>
        /// Euler a poser sur la piece a la place de la presentation de face
        /// (RotationVitrine), jamais serialise.
        /// </summary>
        public static Vector3? RotationVitrineSonde;

        public static readonly Vector3 RotationVitrine =
            UI2PoseVitrine.ObjetDeFace.eulerAngles;

        public const float PartDeLaBoite = 0.62f;

        // Part du plus petit cote de la boite occupee par la piece.
        public float partDeLaBoite = 0.62f;
        public RectTransform ancrage;
        public GameObject repli;

        /// <summary>Nombre de frames pendant lesquelles la piece est recadree apres la pose.</summary>
        public const int FramesDeRecadrage = 4;
        private GameObject modele;
        private HatType typePose = HatType.None;
        private int framesRestantes;
        private float rayonLocal;
        private Vector3 centreLocal;
        private static bool absenceSignalee;

        /// <summary>Hote du verrou d'affichage : le menu ou vit la boite.</summary>
        private UI2MenuBase ecranHote;
        private bool hoteResolu;
        /// <summary>Verrou d'affichage actif pour cette vitrine.</summary>
        private bool routee;
        /// <summary>Cache du masque du parent.</summary>
        private RectMask2D fenetre;
        private bool fenetreResolue;
        /// <summary>Memo de la visibilite dans la fenetre : evite de recalculer
        /// les coins tant que ni la fenetre ni la boite n'ont bouge.</summary>
        private RectTransform boiteFenetreMemo; private Rect rectFenetreMemo; private Rect rectPieceMemo;
        private Matrix4x4 matriceFenetreMemo; private Matrix4x4 matricePieceMemo; private bool visibleDansFenetre;
        private readonly Vector3[] coinsFenetre = new Vector3[4];
        private readonly Vector3[] coinsPiece = new Vector3[4];
        private readonly UI2RecouvrementCache recouvrement = new UI2RecouvrementCache();
        private GameObject modeleCadreJournalise;
        private Rect rectCadreJournalise;
        private float rayonCadreJournalise;
        private float echelleCadreJournalisee;

        public bool AUnObjet => modele != null;

        /// <summary>HatType actuellement pose (HatType.None sinon).</summary>
        public HatType TypePose => modele != null ? typePose : HatType.None;

        /// <summary>Boite de rendu (RectTransform) : l'ancrage, sinon ce transform.</summary>
        public RectTransform Boite() =>
            ancrage != null ? ancrage : transform as RectTransform;

        public bool ObjetVisible => modele != null && modele.activeInHierarchy;

        /// <summary>
        /// Plan avant de la piece, en coordonnees locales de la boite.
        /// 0 = boite vide. Meme arithmetique que Recadrer.
        /// </summary>
        public float PlanAvantDansLaBoite()
        {
            if (modele == null) return 0f;
            var tr = modele.transform;
            float e = Mathf.Abs(tr.localScale.x);
            // Same offset as Recadrer: the scaled, rotated centre shift, minus the scaled radius,
            // gives the nearest plane in z.
            Vector3 decale = tr.localRotation * (centreLocal * e);
            return tr.localPosition.z + decale.z - rayonLocal * e;
        }

        /// <summary>
        /// Pose le Hat de type <paramref name="type"/> dans la boite.
        /// Retourne true si le rendu a abouti (le repli reste sinon).
        /// <c>HatType.None</c> => vide et retourne false.
        /// </summary>
        public bool Poser(HatType type)
        {
            if (type == HatType.None)
            {
                Vider();
                return false;
            }
            // Posing the type already shown keeps the existing instance and its framing.
            if (modele != null && typePose == type) return true;
            // The previous piece is cleared before any failure path, so every false return below
            // leaves the box empty with the fallback shown.
            Vider();

            var boite = Boite();
            if (boite == null) return false;

            var prefab = ResoudreLePrefab(type);
            if (prefab == null) return false;

            GameObject courant = null;
            int rendus, muets;
            float rayonSurLocal;
            try
            {
                courant = Instantiate(prefab, boite, false);
                courant.name = "Cosmetique_" + type;
                courant.transform.localPosition = Vector3.zero;
                var bonneFace = Quaternion.Euler(
                    RotationVitrineSonde ?? RotationVitrine);
                // The display rotation is applied on top of the presentation frame composed from
                // the prefab's own rotation; the probe value, when set, replaces only the display
                // rotation.
                courant.transform.localRotation = bonneFace *
                    UI2CreatureStage.ComposerLeRepereDePresentation(
                        type, prefab.transform.localRotation);
                courant.transform.localScale = Vector3.one;
                UI2CreatureStage.ForcerToutLeSousArbreEnUI(
                    courant.transform);
                UI2EclairageDeVitrine.Assurer();
                UI2EclairageDeVitrine.PoserLeRegard(courant.transform);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] " + PoseEchoueeTag +
                    " objet=" + type + " type=" + e.GetType().Name +
                    " message=" + e.Message +
                    " consequence=vignette-au-repli");
                // A partly built instance is removed so a failed pose leaves nothing in the box.
                if (courant != null) DetruireImmediatSiPossible(courant);
                return false;
            }

            // Une piece sans maillage resolu donnerait une vitrine vide.
            rendus = UI2CreatureRendus.CompterLesRendusMuets(
                courant.transform, null, out muets);
            // A piece whose renderers have no resolved mesh would give an empty showcase, so it is
            // treated as a failure and the fallback remains.
            if (UI2CreatureRendus.PoseMuette(rendus))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] " + PoseMuetteTag +
                    " objet=" + type + " rendus=" + rendus + "/" + muets +
                    " muets cause=maillage-non-resolu (asset absent ou fileID perime)" +
                    " consequence=vignette-au-repli");
                DetruireImmediatSiPossible(courant);
                return false;
            }

            if (!MesurerLaGeometrie(courant.transform, out centreLocal,
                out rayonLocal, out rayonSurLocal))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] " + SansGeometrieTag +
                    " objet=" + type + " consequence=vignette-au-repli");
                DetruireImmediatSiPossible(courant);
                return false;
            }

            // The model is recorded only after every check passes, so AUnObjet never reports a
            // half-built piece.
            modele = courant;
            typePose = type;
            // Recadrage repris pendant quelques frames (LateUpdate).
            framesRestantes = FramesDeRecadrage;
            Allumer(repli, false);
            Recadrer();

            // Signale une piece dont le rendu deborde de sa case.
            var rect = boite.rect;
            Vector2 encombre = EncombrementRendu(boite, courant.transform);
            // The half-unit margin absorbs rounding so an exact fit is not reported as
            // overflowing.
            if (encombre.x > rect.width + 0.5f || encombre.y > rect.height + 0.5f)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] " + CadreSousBorneTag +
                    " objet=" + type +
                    " rendu=" + encombre.x.ToString("F0") + "x" +
                    encombre.y.ToString("F0") + " case=" +
                    rect.width.ToString("F0") + "x" +
                    rect.height.ToString("F0") + " demiDiagonale=" +
                    rayonSurLocal.ToString("F3") + " rayon=" +
                    rayonLocal.ToString("F3") +
                    " consequence=la-piece-sort-de-sa-case-a-l-angle-d-affichage");
            }
            return true;
        }

        /// <summary>
        /// Enveloppe (largeur, hauteur) des maillages du modele exprimee
        /// dans le repere de la boite. Zero si la geometrie est absente.
        /// </summary>
        public static Vector2 EncombrementRendu(RectTransform boite,
            Transform modele)
        {
            if (boite == null || modele == null)
                return Vector2.zero;
            // Repere de la BOITE (espace de son rect).
            Matrix4x4 worldToLocal = boite.worldToLocalMatrix;
            bool premier = true;
            Vector3 min = Vector3.zero;
            Vector3 max = Vector3.zero;
            var filtres = modele.GetComponentsInChildren<MeshFilter>(
                true);
            for (int i = 0; i < filtres.Length; i++)
            {
                if (filtres[i] == null || filtres[i].sharedMesh == null)
                    continue;
                Bounds local = filtres[i].sharedMesh.bounds;
                Matrix4x4 objetVersBoite = worldToLocal
                    * filtres[i].transform.localToWorldMatrix;
                // The three low bits of x choose min or max on each axis, enumerating the eight
                // corners of the mesh bounds.
                for (int x = 0; x < 8; x++)
                {
                    Vector3 p = new Vector3(
                        (x & 1) == 0 ? local.min.x : local.max.x,
                        (x & 2) == 0 ? local.min.y : local.max.y,
                        (x & 4) == 0 ? local.min.z : local.max.z);
                    // Le coin dans l'espace de la boite.
                    Vector3 cw = objetVersBoite.MultiplyPoint3x4(p);
                    if (premier)
                    {
                        premier = false;
                        min = cw;
                        max = cw;
                    }
                    else
                    {
                        min = Vector3.Min(min, cw);
                        max = Vector3.Max(max, cw);
                    }
                }
            }
            // No mesh with geometry gives zero size rather than a degenerate box.
            if (premier) return Vector2.zero;
            return new Vector2(max.x - min.x, max.y - min.y);
        }

        public void Vider()
        {
            if (modele != null) DetruireImmediatSiPossible(modele);
            modele = null;
            typePose = HatType.None;
            framesRestantes = 0;
            // Le repli se remontre avec l objet retire.
            Allumer(repli, true);
        }

        /// <summary>
        /// Prefab a poser : Hat.hatPrefab via le catalogue GameManager.
        /// null si la source n est pas joignable ou l entree est sans
        /// prefab (PrefabAbsentTag, une fois par session).
        /// </summary>
        private GameObject ResoudreLePrefab(HatType type)
        {
            try
            {
                if (!Singleton<GameManager>.InstanceExists)
                {
                    RapporterLAbsence(type, "aucun GameManager (hors GameScene)");
                    return null;
                }
                var hat = Singleton<GameManager>.Instance.GetHat(type);
                if (hat == null || hat.hatPrefab == null)
                {
                    RapporterLAbsence(type, "absent de hatLibrary");
                    return null;
                }
                return hat.hatPrefab;
            }
            catch (Exception e)
            {
                RapporterLAbsence(type, e.GetType().Name + " " + e.Message);
                return null;
            }
        }

        private static void RapporterLAbsence(HatType type, string detail)
        {
            // Only the first missing prefab of the session is logged; ResetForTests clears this
            // flag.
            if (absenceSignalee) return;
            absenceSignalee = true;
            UnityEngine.Debug.LogWarning("[BBBUI2] " + PrefabAbsentTag +
                " objet=" + type + " detail=" + detail +
                " consequence=les-vignettes-de-cosmetiques-restent-au-repli");
        }

        /// <summary>
        /// Enveloppe des maillages du modele exprimee dans son propre
        /// repere. Le rayon est la moitie du plus grand cote de la boite
        /// englobante.
        /// </summary>
        public static bool MesurerLaGeometrie(Transform racine,
            out Vector3 centre, out float rayon)
        {
            return MesurerLaGeometrie(
                racine, out centre, out rayon, out _);
        }

        /// <summary>
        /// Variante qui rend aussi la demi-diagonale de l enveloppe
        /// (rayonSur).
        /// </summary>
        public static bool MesurerLaGeometrie(Transform racine,
            out Vector3 centre, out float rayon, out float rayonSur)
        {
            centre = Vector3.zero;
            rayon = 0f;
            rayonSur = 0f;
            if (racine == null) return false;
            Matrix4x4 worldToLocal = racine.worldToLocalMatrix;
            bool premier = true;
            Vector3 min = Vector3.zero;
            Vector3 max = Vector3.zero;
            var filtres = racine.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filtres.Length; i++)
            {
                var mf = filtres[i];
                if (mf == null || mf.sharedMesh == null) continue;
                Bounds b = mf.sharedMesh.bounds;
                Matrix4x4 m = worldToLocal * mf.transform.localToWorldMatrix;
                for (int c = 0; c < 8; c++)
                {
                    var p = new Vector3(
                        (c & 1) == 0 ? b.min.x : b.max.x,
                        (c & 2) == 0 ? b.min.y : b.max.y,
                        (c & 4) == 0 ? b.min.z : b.max.z);
                    var lp = m.MultiplyPoint3x4(p);
                    if (premier)
                    {
                        premier = false;
                        min = lp;
                        max = lp;
                    }
                    else
                    {
                        min = Vector3.Min(min, lp);
                        max = Vector3.Max(max, lp);
                    }
                }
            }
            if (premier) return false;
            centre = (min + max) * 0.5f;
            Vector3 taille = max - min;
            // The radius is half the largest side, while rayonSur is half the diagonal. Example:
            // sides 2, 1, 1 give rayon 1 and rayonSur about 1.22.
            rayon = 0.5f * Mathf.Max(taille.x,
                Mathf.Max(taille.y, taille.z));
            rayonSur = 0.5f * taille.magnitude;
            // A near-zero envelope counts as having no geometry, which also keeps Recadrer from
            // dividing by zero.
            return rayon > 0.0001f;
        }

        private void LateUpdate()
        {
            // Visibility is checked every frame, before the early returns, so hiding and lock
            // release still happen while reframing is over or the piece is inactive.
            EffacerSousUneSurcouche();
            // An inactive piece is not reframed; its remaining frames are kept for when it shows
            // again.
            if (modele == null || !modele.activeInHierarchy) return;
            if (framesRestantes <= 0) return;
            framesRestantes--;
            Recadrer();
        }

        /// <summary>Structure du canvas modifiee sous la vitrine : le recouvrement
        /// en cache est perdu.</summary>
        private void OnCanvasHierarchyChanged() => OnTransformParentChanged();

        /// <summary>
        /// Parent-derived caches are cleared so the window mask, host and overlay coverage are
        /// looked up again on next use.
        /// </summary>
        private void OnTransformParentChanged()
        {
            // Le masque parent et l'hote mis en cache peuvent avoir change.
            fenetreResolue = false;
            fenetre = null;
            boiteFenetreMemo = null;
            hoteResolu = false;
            ecranHote = null;
            recouvrement.Invalider();
            UI2DevantLesVitrines.VitrinesChangees();
        }

        private void OnRectTransformDimensionsChange()
        {
            // La boite bouge ou change de taille : le recouvrement en cache
            // est perime.
            recouvrement.Invalider();
        }

        /// <summary>
        /// Montre ou masque la piece selon sa fenetre, la surcouche de l'ecran
        /// hote et le contenu du Hub, et accorde le verrou d'affichage.
        /// </summary>
        private void EffacerSousUneSurcouche()
        {
            if (!Application.isPlaying || modele == null)
            {
                AccorderLeRoutage(false);
                return;
            }
            if (!hoteResolu)
            {
                // The host is resolved once; a reparent resets hoteResolu so it is looked up
                // again.
                ecranHote = GetComponentInParent<UI2MenuBase>()
                    ?? UI2CoucheModale.EcranDOrigineDe(transform);
                hoteResolu = true;
            }
            // An overlay only counts while the host is not the top menu; with no host resolved,
            // the piece is never treated as covered.
            bool recouvre = ecranHote != null && !ecranHote.IsTopMenu()
                && UneSurcoucheMeRecouvre();
            // When covered, the piece stays shown only if the background showcase does not require
            // erasing for this host; otherwise it is hidden like a piece outside its window.
            bool dansSaFenetre = (!recouvre || !UI2VitrineDeFond.EffacementRequis(ecranHote))
                && DansSaFenetre();
            bool horsDuContenuDuHub = dansSaFenetre && !UI2Transitions.ContenuDuHubAffiche(ecranHote);
            bool doitEtreVisible = dansSaFenetre && !horsDuContenuDuHub;
            // The display lock is held only while the piece is both shown and covered, so it is
            // released as soon as either stops being true.
            AccorderLeRoutage(doitEtreVisible & recouvre);
            // Outside the Hub content the fallback is kept hidden as well, so neither the piece
            // nor its fallback shows.
            if (horsDuContenuDuHub)
            {
                Allumer(repli, false);
            }
            // Early return keeps SetActive and the fallback toggle from running every frame; the
            // fallback is only touched when the piece's own state flips.
            if (modele.activeSelf == doitEtreVisible) return;
            modele.SetActive(doitEtreVisible);
            Allumer(repli, !dansSaFenetre);
        }

        /// <summary>Aligne le verrou d'affichage sur l'etat voulu (idempotent).</summary>
        private void AccorderLeRoutage(bool router)
        {
            // Releasing when nothing is held is a no-op, so OnDisable and the per-frame call can
            // release freely without repeated calls to Accorder.
            if (!router && !routee) return;
            routee = router;
            UI2VitrineDeFond.Accorder(this, Boite(), router);
        }

        private void OnDisable()
        {
            AccorderLeRoutage(false);
            UI2DevantLesVitrines.VitrinesChangees();
        }

        private void OnEnable()
        {
            UI2DevantLesVitrines.VitrinesChangees();
        }

        private bool DansSaFenetre()
        {
            // Hors toute fenetre (canvas racine) : pas de masquage.
            if (!fenetreResolue)
            {
                fenetre = GetComponentInParent<RectMask2D>();
                fenetreResolue = true;
            }
            // With no RectMask2D above, the piece is never hidden for leaving a window.
            if (fenetre == null) return true;
            var boite = Boite();
            if (boite == null) return true;
            var rect = fenetre.rectTransform.rect;
            var rectPiece = boite.rect;
            var matriceFenetre = fenetre.rectTransform.localToWorldMatrix;
            var matricePiece = boite.localToWorldMatrix;
            // The corner computation is skipped when the box, both rects and both world matrices
            // match the last call; any move, resize or reparent changes one of them and forces a
            // fresh test.
            if (boiteFenetreMemo == boite && rect == rectFenetreMemo
                && rectPiece == rectPieceMemo
                && matriceFenetre == matriceFenetreMemo
                && matricePiece == matricePieceMemo) return visibleDansFenetre;
            boiteFenetreMemo = boite;
            rectFenetreMemo = rect;
            rectPieceMemo = rectPiece;
            matriceFenetreMemo = matriceFenetre;
            matricePieceMemo = matricePiece;
            fenetre.rectTransform.GetWorldCorners(coinsFenetre);
            boite.GetWorldCorners(coinsPiece);
            // Centre de la piece dans le cadre de la fenetre.
            Vector3 cp = (coinsPiece[0] + coinsPiece[2]) * 0.5f;
            visibleDansFenetre = cp.x >= coinsFenetre[0].x
                && cp.x <= coinsFenetre[2].x
                && cp.y >= coinsFenetre[0].y && cp.y <= coinsFenetre[2].y;
            return visibleDansFenetre;
        }

        private bool UneSurcoucheMeRecouvre()
        {
            return recouvrement.Lire(ecranHote, Boite());
        }

        private void Recadrer()
        {
            var boite = Boite();
            if (boite == null || modele == null || rayonLocal <= 0.0001f) return;
            var rect = boite.rect;
            float cote = Mathf.Min(rect.width, rect.height);
            if (cote <= 0.0001f) return;
            // La piece remplit une part fixe du plus petit cote de la boite.
            float echelle = cote * Mathf.Clamp01(partDeLaBoite) * 0.5f / rayonLocal;
            var tr = modele.transform;
            tr.localScale = Vector3.one * echelle;
            // Recentrage : le centre de l'enveloppe tombe au centre de la boite.
            Vector3 decale = tr.localRotation
                             * (centreLocal * echelle);
            // The depth push uses the same filled length as the scale, so a larger piece is moved
            // further back and its front face stays in front of the canvas plane.
            float epaisseur = cote * Mathf.Clamp01(partDeLaBoite);
            tr.localPosition = new Vector3(
                rect.center.x - decale.x,
                rect.center.y - decale.y,
                DegagementZ(epaisseur));

            // The frame log is written only when the model, rect, radius or scale changes, so the
            // repeated reframing over the following frames stays silent.
            if (modeleCadreJournalise == modele && rectCadreJournalise == rect
                && rayonCadreJournalise == rayonLocal
                && echelleCadreJournalisee == echelle) return;
            modeleCadreJournalise = modele;
            rectCadreJournalise = rect;
            rayonCadreJournalise = rayonLocal;
            echelleCadreJournalisee = echelle;
            UnityEngine.Debug.Log("[BBBUI2] " + CadreTag +
                " objet=" + typePose +
                " boite=" + rect.height.ToString("F0") + "x" +
                rect.width.ToString("F0") +
                " rayon=" + rayonLocal.ToString("F3") +
                " echelle=" + echelle.ToString("F2"));
        }

        /// <summary>
        /// Z du rendu : recule la piece d'au moins une unite, ou de sa
        /// hauteur rendue dans le Canvas.
        /// </summary>
        private static float DegagementZ(float hauteurRendueEnCanvas)
        {
            // The depth is negative by at least one unit even for tiny pieces.
            return -Mathf.Max(1f, hauteurRendueEnCanvas);
        }

        private void OnDestroy()
        {
            Vider();
        }

        /// <summary>
        /// In play mode destruction is deferred to the end of the frame; in the editor the object
        /// is destroyed at once.
        /// </summary>
        private static void DetruireImmediatSiPossible(UnityEngine.Object cible)
        {
            if (cible == null) return;
            if (UnityEngine.Application.isPlaying)
            {
                UnityEngine.Object.Destroy(cible);
                return;
            }
            UnityEngine.Object.DestroyImmediate(cible);
        }

        private static void Allumer(GameObject cible, bool actif)
        {
            if (cible != null && cible.activeSelf != actif)
                cible.SetActive(actif);
        }

        /// <summary>Remise a zero de l'etat statique entre deux tests EditMode.</summary>
        public static void ResetForTests()
        {
            absenceSignalee = false;
        }
    }

    /// <summary>
    /// Vignette statique d'item de la boutique.
    /// </summary>
    public sealed class UI2CosmeticThumbnailView : MonoBehaviour
    {
        public float partDeLaBoite = 0.8f;
        public RectTransform ancrage;
        public GameObject repli;
        public Image miniature;
        public TMPro.TextMeshProUGUI etat;

        [NonSerialized] private bool enScene;

        /// <summary>Couleur d'origine de la miniature, memorisee a la premiere
        /// lecture et reappliquee a chaque pose.</summary>
        [NonSerialized] private System.Nullable<Color> couleurDAuteur;

        private Color CouleurDAuteur()
        {
            // The colour is captured on first use, before any pose has set it, so clearing to
            // transparent on a miss is never taken as the original colour.
            if (!couleurDAuteur.HasValue && miniature != null)
                couleurDAuteur = miniature.color;
            return couleurDAuteur ?? Color.white;
        }

        public bool AUnObjet => miniature != null && miniature.enabled &&
                                (miniature.sprite != null || enScene);

        public RectTransform Boite() =>
            ancrage != null ? ancrage : transform as RectTransform;

        public bool Poser(HatType type) => Poser(null, type);

        /// <summary>
        /// Pose la vignette de l'item : sprite charge par adresse, puis
        /// mini-scene posee sur le repli (UI2MiniScene.PoserSurLeRepli).
        /// </summary>
        public bool Poser(string id, HatType type)
        {
            if (type == HatType.None && string.IsNullOrEmpty(id))
            {
                Vider();
                return false;
            }
            var sprite = UI2CosmeticThumbnails.Charger(id, type);
            enScene = false;
            if (miniature != null)
            {
                var couleur = CouleurDAuteur();
                miniature.sprite = sprite;
                // A missing sprite is made transparent and disabled, so the image shows nothing
                // until the mini scene or fallback covers it.
                miniature.color = sprite != null ? couleur : Color.clear;
                miniature.enabled = sprite != null;
                enScene = UI2MiniScene.PoserSurLeRepli(miniature, id, type);
            }
            // The thumbnail counts as drawn if either the sprite or the mini scene succeeded; the
            // fallback and the missing-preview text show only when both failed.
            bool dessinée = sprite != null || enScene;
            if (repli != null) repli.SetActive(!dessinée);
            if (etat != null)
            {
                etat.gameObject.SetActive(!dessinée);
                etat.text = UI2Strings.Resolve("ui2_cosmetique_vignette_absente",
                    UI2Strings.CurrentLanguageCode(), "Preview unavailable");
            }
            return dessinée;
        }

        /// <summary>
        /// Pose un portrait deja cadre a la place de la vignette ; le repli
        /// reste visible si le portrait est absent.
        /// </summary>
        public bool PoserUnPortrait(Sprite portrait)
        {
            enScene = false;
            if (miniature != null)
            {
                // Any mini scene from an earlier pose is removed first so it does not draw over
                // the portrait.
                UI2MiniScene.ViderSur(miniature);
                miniature.sprite = portrait;
                miniature.color = CouleurDAuteur();
                miniature.enabled = portrait != null;
            }
            if (repli != null) repli.SetActive(portrait == null);
            if (etat != null) etat.gameObject.SetActive(false);
            return portrait != null;
        }

        public void Vider()
        {
            enScene = false;
            if (miniature != null)
            {
                UI2MiniScene.ViderSur(miniature);
                miniature.sprite = null;
                miniature.color = CouleurDAuteur();
                miniature.enabled = false;
            }
            // Emptying hides the fallback too, unlike the 3D stage where emptying shows it.
            if (repli != null) repli.SetActive(false);
            if (etat != null) etat.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Adresses et chargement des vignettes de cosmetiques, resolues par le
    /// registre de contenu.
    /// </summary>
    public static class UI2CosmeticThumbnails
    {
        public const string AssetFolder = "Assets/SolvedexContenu/Vignettes/Cosmetiques";

        public const string SousDossierVedettes = "Vedettes";

        public const string TermeAbsent = "ui2_cosmetique_vignette_absente";

        /// <summary>
        /// Adresse de la vignette : "hat_" + le type, ou l identifiant si le
        /// type est None ; null si les deux manquent.
        /// </summary>
        public static string Adresse(string id, HatType type)
        {
            // A set type takes precedence over the identifier; the identifier is used only when
            // the type is None.
            return type == HatType.None
                ? (string.IsNullOrEmpty(id) ? null : SolvedexRegistreDeContenu.AdresseDeVignette(id))
                : SolvedexRegistreDeContenu.AdresseDeVignette("hat_" + type);
        }

        /// <summary>Vrai si l adresse designe une vignette du registre.</summary>
        public static bool EstUneAdresse(string adresse)
        {
            return SolvedexRegistreDeContenu.EstUneVignette(adresse);
        }

        /// <summary>Resolution du sprite par le registre de contenu.</summary>
        public static Sprite ParLeContenu(string adresse)
        {
            return SolvedexRegistreDeContenu.ResoudreVignette<Sprite>(adresse);
        }

        /// <summary>Adresse d une vedette, dans le sous-dossier des vedettes.</summary>
        public static string AdresseVedette(string nomDuSprite)
        {
            return string.IsNullOrEmpty(nomDuSprite)
                ? null
                : SolvedexRegistreDeContenu.AdresseDeVignette(SousDossierVedettes + "/" + nomDuSprite);
        }

        /// <summary>Chargement immediat de la vignette.</summary>
        public static Sprite Charger(string id, HatType type)
        {
            return UI2Sprites.Immediat(Adresse(id, type));
        }

        /// <summary>
        /// Chargement differe : <paramref name="quand"/> recoit le sprite.
        /// </summary>
        public static void ChargerAsync(string id, HatType type, UnityEngine.Object porteur,
            System.Action<Sprite> quand)
        {
            UI2Sprites.Demander(Adresse(id, type), porteur, quand);
        }
    }
}
