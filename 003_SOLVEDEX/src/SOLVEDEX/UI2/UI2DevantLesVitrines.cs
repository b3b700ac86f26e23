using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Une fiche passe devant les vitrines qu'elle recouvre : les vitrines de
    // ses propres descendants ne comptent pas, elle ne passe pas devant elles.
    //
    // La compensation perspective d'une fiche dans le canevas.
    //
    // Le canevas est vu par une caméra en perspective : une fiche qui avance
    // vers la caméra grossit à l'écran et glisse hors de sa place.  Sa
    // translation et son échelle sont donc ramenées autour de l'axe de la
    // caméra, pour garder à l'écran la pose de base.  Un canevas présenté
    // autrement — superposition, caméra orthographique — avance sans
    // compensation.
    [DefaultExecutionOrder(203)]
    [DisallowMultipleComponent]
    public sealed class UI2DevantLesVitrines : MonoBehaviour
    {
        // Marge gardée de part et d'autre d'une vitrine.
        public const float Marge = 32f;
        // Part supplémentaire du bord supérieur d'une vitrine de créature,
        // rapportée à sa hauteur : ce qui dépasse de la boîte est couvert aussi.
        public const float ReserveDeCoiffe = 0.5f;

        /// <summary>
        /// How far the card was moved toward the camera along local z, in parent units; 0 when no
        /// display it overlaps lies in front of its base plane plus the margin.
        /// </summary>
        public float Avance { get; private set; }

        // Facteur d'échelle qui compense l'avance vers la caméra ; 1 sans
        // compensation.
        public float Compensation { get; private set; } = 1f;

        /// <summary>
        /// Count and parent-space depth of the overlapped displays at the last placement; infinity
        /// when none overlapped or the card is not a RectTransform.
        /// </summary>
        public int VitrinesDeLaPasse { get; private set; }
        public float PlanLePlusAvance { get; private set; } = float.PositiveInfinity;

        // Relectures de la passe partagée par tout l'arbre.
        public int RelecturesDeLaPasse => passe == null ? 0 : passe.relectures;
        /// <summary>
        /// Shadows this card currently holds hidden; each is released through UI2OmbreUI.Lacher
        /// before it leaves this list.
        /// </summary>
        public int OmbresTenues => ombresTenues.Count;

        private readonly List<Renderer> ombresTenues = new List<Renderer>();

        private bool ecrit;
        private Vector3 baseLocale;
        private Vector3 echelleDeBase;

        // Ce que la passe a réellement écrit dans le Transform.  Les ecritures
        // d'un animateur dans la frame entre deux passes ne l'ont pas été : c'est
        // elles qui font la pose de base.
        private Vector3 poseEcrite;
        private Vector3 echelleEcrite;
        private Vector2 axeEcrit;

        /// <summary>
        /// Cached root canvas, looked up again once this object is no longer under it, for instance
        /// after a reparent.
        /// </summary>
        private Canvas canevasRacine;
        private Passe passe;

        // --- passe partagée ---------------------------------------------------
        // La passe est commune à toutes les fiches d'un même canevas racine :
        // l'arbre n'est visité qu'une fois pour elles toutes.
        private sealed class Passe
        {
            public Transform racine;
            /// <summary>
            /// Starts at -1 so the first request always fills the lists; in play mode the count is
            /// kept at -1 and only the version triggers a re-read.
            /// </summary>
            public int comptage = -1;
            public int version = -1;
            /// <summary>
            /// Frame of the last evaluation; -1 forces the next card to evaluate again, and is
            /// always -1 outside play mode.
            /// </summary>
            public int image = -1;
            public int relectures;
            public readonly List<UI2CreatureStage> creatures = new List<UI2CreatureStage>();
            public readonly List<UI2CosmeticStage> objets = new List<UI2CosmeticStage>();
            public readonly List<VitrineEvaluee> vitrines = new List<VitrineEvaluee>();
            public readonly List<OmbreEvaluee> ombres = new List<OmbreEvaluee>();
        }

        private struct VitrineEvaluee
        {
            public Transform scene;
            public Rect etendue;
            public Vector3 planAvant;
        }

        private struct OmbreEvaluee
        {
            public Transform scene;
            public Renderer rendu;
            public Rect empreinte;
        }

        /// <summary>
        /// Shared scratch lists for the static PlanDesVitrines, cleared after each use; they assume
        /// calls come from the main thread only.
        /// </summary>
        private static readonly List<UI2CreatureStage> Creatures = new List<UI2CreatureStage>();
        private static readonly List<UI2CosmeticStage> Objets = new List<UI2CosmeticStage>();
        private static readonly Vector3[] Coins = new Vector3[4];
        private static readonly List<Renderer> Couvertes = new List<Renderer>();

        private static readonly List<Passe> Passes = new List<Passe>();
        /// <summary>
        /// Compared with Passe.version; any increment makes every pass gather its stages again on
        /// its next use.
        /// </summary>
        private static int versionDesVitrines;

        private UI2HoteDEcran hoteDEcran;

        // Une vitrine est apparue ou a disparu : les passes relisent leur arbre.
        public static void VitrinesChangees()
        {
            versionDesVitrines++;
        }

        public static UI2DevantLesVitrines Assurer(Component piece)
        {
            // Objects outside a valid scene, such as prefab assets, get no component and the
            // caller receives null.
            if (piece == null || !piece.gameObject.scene.IsValid()) return null;
            var presente = piece.GetComponent<UI2DevantLesVitrines>();
            return presente != null ? presente : piece.gameObject.AddComponent<UI2DevantLesVitrines>();
        }

        private void LateUpdate()
        {
            // Une fiche cachée par l'hôte d'écran ne se pose pas.
            if (hoteDEcran.EstCache(this)) return;
            // Hors lecture, la pose n'est refaite que sur demande (Poser).
            if (!Application.isPlaying) return;
            // Placement is not forced to re-evaluate here, so with several cards under one canvas
            // only the first in the frame walks the displays.
            Poser(false);
        }

        // Retrait, désactivation ou destruction d'une fiche : la pose de base
        // revient et ce qui n'est plus tenu s'éteint.
        private void OnDisable()
        {
            Rendre();
        }

        // --- création, en édition ---------------------------------------------

        // Pose immédiate : la passe est réévaluée même si elle l'a déjà été
        // dans l'image.
        public void Poser()
        {
            Poser(true);
        }

        /// <summary>
        /// Order matters: the base is read before anything is measured, the card is measured at its
        /// base pose, and the Transform is written last.
        /// </summary>
        private void Poser(bool reevaluer)
        {
            var soi = transform;
            var parent = soi.parent;
            if (parent == null) return;
            // Absorbs animator writes made since the last pass, so measurement starts from the
            // current intended pose.
            RelireLaBase(soi);

            var vitrines = 0;
            var zPlan = float.PositiveInfinity;
            if (soi is RectTransform r)
            {
                var racine = RacineDuCanevas();
                var passe = PasseDe(racine);
                Evaluer(passe, reevaluer);
                // The card is measured at its base pose, not its presented pose; otherwise the
                // plane would move away as soon as the card advanced.
                var versLeMonde = parent.localToWorldMatrix * Matrix4x4.TRS(baseLocale, soi.localRotation, echelleDeBase);
                var zone = BoiteDansLeRepere(r, versLeMonde, racine);
                zPlan = PlanDevant(passe, soi, parent, zone, out vitrines);
                TenirLesOmbresCouvertes(passe, soi, zone);
            }
            else
            {
                // A plain Transform cannot be measured against the displays, so it holds no
                // shadows and is left with no plane and no advance.
                LacherLesOmbres();
            }
            VitrinesDeLaPasse = vitrines;
            PlanLePlusAvance = zPlan;

            PoseDevantAutourDeLAxe(
                parent, baseLocale, echelleDeBase, zPlan, CameraDuCanevas(),
                out var pose, out var echelle, out var avance, out var compensation,
                out var axe);
            Avance = avance;
            Compensation = compensation;

            // A card that was never moved and needs no advance is left untouched, so its Transform
            // stays entirely under the animator's control.
            if (!ecrit && avance <= 0f) return;

            // Writes only past a small tolerance, so an unchanged pose does not dirty the
            // Transform and rebuild the canvas every frame.
            if ((soi.localPosition - pose).sqrMagnitude > 0.00000001f)
                soi.localPosition = pose;
            if ((soi.localScale - echelle).sqrMagnitude > 0.000000000001f)
                soi.localScale = echelle;
            // The values actually stored are recorded, so RelireLaBase and LireLaPoseDeBase can
            // tell later animator writes apart from the pass's own.
            poseEcrite = soi.localPosition;
            echelleEcrite = soi.localScale;
            axeEcrit = axe;
            ecrit = true;
        }

        public void Rendre()
        {
            // Shadows are released even when nothing was written, because holding them does not
            // depend on the card having advanced.
            LacherLesOmbres();
            if (!ecrit) return;
            // Picks up animator writes first, so restoring the base does not undo them.
            RelireLaBase(transform);
            transform.localPosition = baseLocale;
            transform.localScale = echelleDeBase;
            ecrit = false;
            Avance = 0f;
            Compensation = 1f;
        }

        // La pose de base telle qu'un animateur l'attend.  Le Transform garde la
        // pose présentée à l'image courante : chaque composante que la passe a
        // écrite et que personne n'a touchée depuis redonne sa valeur de base.
        public void LireLaPoseDeBase(out Vector3 position, out Vector3 echelle)
        {
            var soi = transform;
            position = soi.localPosition;
            echelle = soi.localScale;
            if (!ecrit) return;

            // Composante intacte depuis la passe : la pose de base la remplace.
            if (Egal(position.x, poseEcrite.x)) position.x = baseLocale.x;
            // The comparison uses the 0.0001 tolerance of Egal; an animator that writes a value
            // within that distance of the written pose is taken for untouched.
            if (Egal(position.y, poseEcrite.y)) position.y = baseLocale.y;
            if (Egal(position.z, poseEcrite.z)) position.z = baseLocale.z;
            if (Egal(echelle.x, echelleEcrite.x)) echelle.x = echelleDeBase.x;
            if (Egal(echelle.y, echelleEcrite.y)) echelle.y = echelleDeBase.y;
            if (Egal(echelle.z, echelleEcrite.z)) echelle.z = echelleDeBase.z;
        }

        // --- lecture partagée des poses d'une fiche ---------------------------
        // Toute pose lue passe par ici : la pose écrite redonne la pose de base,
        // une pièce sans fiche rend sa pose telle quelle.
        public static void PoseDeBase(Transform piece,
            out Vector3 position, out Vector3 echelle)
        {
            var devant = piece != null ? piece.GetComponent<UI2DevantLesVitrines>() : null;
            if (devant != null)
            {
                devant.LireLaPoseDeBase(out position, out echelle);
                return;
            }
            position = piece != null ? piece.localPosition : Vector3.zero;
            echelle = piece != null ? piece.localScale : Vector3.one;
        }

        public static Vector2 AncrageDeBase(RectTransform piece)
        {
            var devant = piece != null ? piece.GetComponent<UI2DevantLesVitrines>() : null;
            return AncrageDeBase(piece, devant);
        }

        // Même mesure, avec le composant déjà résolu par l'appelant.
        public static Vector2 AncrageDeBase(RectTransform piece, UI2DevantLesVitrines devant)
        {
            if (piece == null) return Vector2.zero;
            // A component found on another object, or one that has not written, means the anchored
            // position is already the base one.
            if (devant == null || devant.transform != piece || !devant.ecrit)
                return piece.anchoredPosition;
            devant.LireLaPoseDeBase(out var position, out _);
            // Applies the local-position difference to the anchored position; the two differ by a
            // constant per axis, so the delta carries across.
            return piece.anchoredPosition + new Vector2(
                position.x - piece.localPosition.x, position.y - piece.localPosition.y);
        }

        // Coins d'un rectangle en monde, rapportés à la pose de base de la
        // fiche qui le porte : une fiche interrogée hors du LateUpdate ne
        // figerait sinon qu'un cadre avancé.
        // Publics : tout code qui lit la boîte d'une fiche voit la même.
        public static void CoinsDeBase(RectTransform piece, Vector3[] coins)
        {
            piece.GetWorldCorners(coins);
            // When the card has not advanced, the rendered corners already are the base corners.
            if (!CorrectionVersLaBase(piece, out var correction)) return;
            for (int i = 0; i < 4; i++) coins[i] = correction.MultiplyPoint3x4(coins[i]);
        }

        // Correction allant des coins rendus aux coins de la pose de base.
        public static bool CorrectionVersLaBase(Transform piece, out Matrix4x4 correction)
        {
            correction = Matrix4x4.identity;
            // Searches parents as well, so any descendant of an advanced card is measured at the
            // card's base pose.
            var devant = piece != null ? piece.GetComponentInParent<UI2DevantLesVitrines>() : null;
            if (devant == null || !devant.ecrit || devant.Avance <= 0f) return false;
            var soi = devant.transform;
            var parent = soi.parent;
            if (parent == null) return false;
            devant.LireLaPoseDeBase(out var position, out var echelle);
            // Goes from the rendered world back to the card's local space, then forward through
            // the base TRS. For example, a card drawn at scale 0.9 gets its corners spread back
            // out by 1/0.9 about its pivot.
            correction = parent.localToWorldMatrix
                         * Matrix4x4.TRS(position, soi.localRotation, echelle)
                         * soi.worldToLocalMatrix;
            return true;
        }

        // Le lieu de vie glisse sa fiche : la pose de base suit, et la pose
        // présentée est recalculée avec la compensation déjà en place.
        public bool DeplacerLaBase(Vector2 delta)
        {
            // Without an earlier write there is no compensation in place, and the caller has to
            // move the Transform itself.
            if (!ecrit) return false;
            var soi = transform;
            RelireLaBase(soi);
            baseLocale.x += delta.x;
            baseLocale.y += delta.y;
            var part = Compensation;
            var pose = soi.localPosition;
            // Same blend as PoseDevantAutourDeLAxe: with compensation 0.8, base x 100 and axis x
            // 0, the card is drawn at x 80.
            pose.x = part * baseLocale.x + (1f - part) * axeEcrit.x;
            pose.y = part * baseLocale.y + (1f - part) * axeEcrit.y;
            soi.localPosition = pose;
            poseEcrite = soi.localPosition;
            return true;
        }

        private Transform RacineDuCanevas()
        {
            if (canevasRacine == null || !transform.IsChildOf(canevasRacine.transform))
            {
                var canevas = GetComponentInParent<Canvas>();
                canevasRacine = canevas != null ? canevas.rootCanvas : null;
            }
            return canevasRacine != null ? canevasRacine.transform : transform.root;
        }

        // La passe est groupée par canevas racine : toutes les fiches d'un même
        // arbre la partagent.
        private Passe PasseDe(Transform racine)
        {
            if (passe == null || passe.racine != racine)
            {
                passe = null;
                // Walks backward so that passes whose root was destroyed can be removed during the
                // same loop.
                for (var i = Passes.Count - 1; i >= 0; i--)
                {
                    if (Passes[i].racine == null) { Passes.RemoveAt(i); continue; }
                    if (Passes[i].racine == racine) passe = Passes[i];
                }
                if (passe == null)
                {
                    passe = new Passe { racine = racine };
                    Passes.Add(passe);
                }
            }
            // En lecture, l'arbre n'est relu qu'au changement des vitrines ; en
            // édition, aussi au changement de la hiérarchie, inactifs compris.
            var jouant = UnityEngine.Application.isPlaying;
            // hierarchyCount changes whenever a child is added or removed under the root, which
            // covers edits made in the editor.
            var comptage = jouant ? -1 : racine.hierarchyCount;
            if (comptage != passe.comptage || versionDesVitrines != passe.version)
            {
                // In edit mode the gathering includes inactive objects, so a stage that is
                // switched on is found without a re-read; in play mode only active ones are
                // gathered, and a newly active stage needs VitrinesChangees.
                racine.GetComponentsInChildren(!jouant, passe.creatures);
                racine.GetComponentsInChildren(!jouant, passe.objets);
                passe.comptage = comptage;
                passe.version = versionDesVitrines;
                passe.relectures++;
                // New lists invalidate the frame's evaluation even if it already ran.
                passe.image = -1;
            }
            return passe;
        }

        private static void Evaluer(Passe p, bool reevaluer)
        {
            // En lecture, une passe par image suffit : chaque fiche du canevas
            // évaluerait le même ensemble.
            var jouant = UnityEngine.Application.isPlaying;
            // Non-short-circuit & joined with &&: evaluation is skipped only when re-evaluation
            // was not requested, the game is playing, and this frame has already been evaluated.
            if (!reevaluer & jouant && p.image == Time.frameCount) return;
            p.image = jouant ? Time.frameCount : -1;
            p.vitrines.Clear();
            p.ombres.Clear();
            var racine = p.racine;

            for (int i = 0; i < p.creatures.Count; i++)
            {
                var creature = p.creatures[i];
                if (creature == null || !creature.gameObject.activeInHierarchy
                    || !creature.transform.IsChildOf(racine)) continue;
                var modele = creature.ModelePose;
                var boite = creature.Boite();
                if (modele == null || boite == null) continue;

                // Shadows are recorded before the model's own active check, so a shadow can still
                // be held hidden while its model is inactive.
                foreach (var ombre in UI2OmbreUI.DuModele(modele))
                    if (ombre != null)
                        p.ombres.Add(new OmbreEvaluee
                        {
                            scene = creature.transform,
                            rendu = ombre,
                            empreinte = EmpreinteDeLOmbre(ombre, racine),
                        });
                if (!modele.gameObject.activeInHierarchy) continue;
                p.vitrines.Add(new VitrineEvaluee
                {
                    scene = creature.transform,
                    etendue = EtendueDeLaVitrine(boite, racine, 0.5f),
                    planAvant = boite.TransformPoint(new Vector3(0f, 0f, creature.PlanAvantDansLaBoite())),
                });
            }

            for (int i = 0; i < p.objets.Count; i++)
            {
                var objet = p.objets[i];
                if (objet == null || !objet.gameObject.activeInHierarchy
                    || !objet.transform.IsChildOf(racine) || !objet.ObjetVisible) continue;
                var boite = objet.Boite();
                if (boite == null) continue;
                p.vitrines.Add(new VitrineEvaluee
                {
                    scene = objet.transform,
                    etendue = EtendueDeLaVitrine(boite, racine, 0f),
                    planAvant = boite.TransformPoint(new Vector3(0f, 0f, objet.PlanAvantDansLaBoite())),
                });
            }
        }

        private static float PlanDevant(Passe p, Transform soi, Transform parent,
            Rect zone, out int vitrines)
        {
            vitrines = 0;
            var plan = float.PositiveInfinity;

            for (int i = 0; i < p.vitrines.Count; i++)
            {
                var vitrine = p.vitrines[i];
                // Skips displays that belong to the card itself; passing in front of its own
                // content would push it forward with no end.
                if (vitrine.scene == null || vitrine.scene.IsChildOf(soi)) continue;
                if (!vitrine.etendue.Overlaps(zone)) continue;
                // A smaller local z means closer to the camera, so the minimum gives the frontmost
                // display plane.
                plan = Mathf.Min(plan, parent.InverseTransformPoint(vitrine.planAvant).z);
                vitrines++;
            }
            return plan;
        }

        private void TenirLesOmbresCouvertes(Passe p, Transform soi, Rect zone)
        {
            Couvertes.Clear();
            for (int i = 0; i < p.ombres.Count; i++)
            {
                var ombre = p.ombres[i];
                // Shadows of the card's own descendants are never held, for the same reason as in
                // PlanDevant.
                if (ombre.rendu == null || ombre.scene == null || ombre.scene.IsChildOf(soi)) continue;
                if (ombre.empreinte.Overlaps(zone)) Couvertes.Add(ombre.rendu);
            }

            // Releases first and holds afterward, so a shadow that stays covered is held again
            // without a gap.
            for (int i = ombresTenues.Count - 1; i >= 0; i--)
            {
                var ombre = ombresTenues[i];
                if (ombre != null && Couvertes.Contains(ombre)) continue;
                UI2OmbreUI.Lacher(ombre, this);
                ombresTenues.RemoveAt(i);
            }
            for (int i = 0; i < Couvertes.Count; i++)
            {
                var ombre = Couvertes[i];
                if (!ombresTenues.Contains(ombre)) ombresTenues.Add(ombre);
                // Tenir is called every frame, even for shadows already in the list, while the
                // list itself holds no duplicates.
                UI2OmbreUI.Tenir(ombre, this);
            }
            Couvertes.Clear();
        }

        private void LacherLesOmbres()
        {
            for (int i = 0; i < ombresTenues.Count; i++)
                UI2OmbreUI.Lacher(ombresTenues[i], this);
            ombresTenues.Clear();
        }

        // Empreinte du rendu dans le repère racine, boîte de rendu incluse : les
        // sprites ombres sont mesurés avec leur pivot, sa taille propre et son
        // retournement — un Mesh est déjà couvert par sa boîte de rendu.
        private static Rect EmpreinteDeLOmbre(Renderer ombre, Transform racine)
        {
            Bounds bornes;
            Matrix4x4 versLeMonde;
            var flipX = 1f;
            var flipY = 1f;
            // Only Simple sprites use the sprite's local bounds; sliced and tiled sprites, like
            // meshes, use the world renderer bounds with an identity matrix.
            if (ombre is SpriteRenderer sprite && sprite.sprite != null
                && sprite.drawMode == SpriteDrawMode.Simple)
            {
                bornes = sprite.sprite.bounds;
                versLeMonde = sprite.transform.localToWorldMatrix;
                // Flipping mirrors the local bounds about the pivot, so a flipped sprite whose
                // pivot is off center covers the mirrored area.
                flipX = sprite.flipX ? -1f : 1f;
                flipY = sprite.flipY ? -1f : 1f;
            }
            else
            {
                bornes = ombre.bounds;
                versLeMonde = Matrix4x4.identity;
            }
            var xmin = float.MaxValue;
            var ymin = float.MaxValue;
            var xmax = float.MinValue;
            var ymax = float.MinValue;
            // Bit k picks min or max on each axis, giving the 8 corners of the box.
            for (int k = 0; k < 8; k++)
            {
                var coin = new Vector3(
                    ((k & 1) == 0 ? bornes.min.x : bornes.max.x) * flipX,
                    ((k & 2) == 0 ? bornes.min.y : bornes.max.y) * flipY,
                    (k & 4) == 0 ? bornes.min.z : bornes.max.z);
                var dansRacine = racine.InverseTransformPoint(versLeMonde.MultiplyPoint3x4(coin));
                xmin = Mathf.Min(xmin, dansRacine.x);
                ymin = Mathf.Min(ymin, dansRacine.y);
                xmax = Mathf.Max(xmax, dansRacine.x);
                ymax = Mathf.Max(ymax, dansRacine.y);
            }
            return Rect.MinMaxRect(xmin - Marge, ymin - Marge, xmax + Marge, ymax + Marge);
        }

        // --- calcul pur ---------------------------------------------------------
        // Où la fiche doit présenter sa base pour que sa boîte sorte des vitrines.

        // Compensation perspective : la fiche avancée vers la caméra grossit à
        // l'écran ; sa translation et son échelle sont ramenées du facteur
        // (d − avance) / d autour de l'axe de la caméra.
        public static void PoseDevant(Transform parent, Vector3 baseLocale, Vector3 echelleDeBase,
            float zPlan, Camera camera,
            out Vector3 pose, out Vector3 echelle, out float avance, out float compensation)
            => PoseDevantAutourDeLAxe(parent, baseLocale, echelleDeBase, zPlan, camera,
                out pose, out echelle, out avance, out compensation, out _);

        private static void PoseDevantAutourDeLAxe(Transform parent,
            Vector3 baseLocale, Vector3 echelleDeBase, float zPlan, Camera camera,
            out Vector3 pose, out Vector3 echelle, out float avance, out float compensation,
            out Vector2 axe)
        {
            // Infinity or NaN means no display, so there is no advance. Otherwise, with base z 0,
            // a plane at -10 and a margin of 32, the advance is 0 - (-10 - 32) = 42.
            avance = float.IsInfinity(zPlan) || float.IsNaN(zPlan) ? 0f
                : Mathf.Max(0f, baseLocale.z - (zPlan - Marge));
            compensation = 1f;
            axe = Vector2.zero;
            // Overlay and orthographic canvases have no perspective, so the card advances with
            // compensation 1.
            if (avance > 0f && parent != null && camera != null && !camera.orthographic)
            {
                var t = camera.transform;
                var profondeurCible = Vector3.Dot(
                    parent.TransformPoint(new Vector3(0f, 0f, baseLocale.z)) - t.position,
                    t.forward);
                var echelleReelle = parent.TransformVector(new Vector3(0f, 0f, avance)).magnitude;
                // The card must stay in front of the camera after advancing; if it does not, there
                // is no compensation.
                if (profondeurCible > echelleReelle + 0.0001f)
                {
                    // Example: a depth of 1000 and an advance of 100 world units give 0.9, which
                    // cancels the 1000/900 enlargement of the perspective.
                    compensation = (profondeurCible - echelleReelle) / profondeurCible;
                    var sous = parent.InverseTransformPoint(t.position);
                    // The camera's position projected into the parent's space; scaling happens
                    // around this point, so the point in line with the camera does not move on
                    // screen.
                    axe = new Vector2(sous.x, sous.y);
                }
            }
            var part = compensation;
            // Translation autour de l'axe de visée plutôt qu'en dehors de lui.
            // Au milieu de l'écran l'effet est inchangé, mais une vitrine en
            // bord d'écran obtenait une correction latérale égale à celle du
            // centre et sortait du cadre.
            var latitude = (1f - part) * axe.x;
            var hauteur = (1f - part) * axe.y;
            pose = new Vector3(
                part * baseLocale.x + latitude,
                part * baseLocale.y + hauteur,
                baseLocale.z - avance);
            // The z scale is kept as is: depth scale has no effect on a flat card's size on
            // screen.
            echelle = new Vector3(echelleDeBase.x * part, echelleDeBase.y * part, echelleDeBase.z);
        }

        // Profondeur dans le repère du parent du plan avant le plus avancé parmi
        // les vitrines que la pièce recouvre : créatures et objets posés, hors
        // ceux de ses propres descendants.
        public static float PlanDesVitrines(Transform piece, Transform parent, out int vitrines)
        {
            return PlanDesVitrines(piece, parent,
                piece != null ? piece.localPosition : Vector3.zero,
                piece != null ? piece.localScale : Vector3.one, out vitrines);
        }

        private static float PlanDesVitrines(Transform piece, Transform parent,
            Vector3 baseLocale, Vector3 echelleDeBase, out int vitrines)
        {
            vitrines = 0;
            var plan = float.PositiveInfinity;
            // Returns infinity, meaning no plane, when the pose cannot be measured.
            if (!(piece is RectTransform r) || parent == null) return plan;

            var canevas = piece.GetComponentInParent<Canvas>();
            // Same root as RacineDuCanevas, so both measurements agree on the frame of reference.
            var racine = canevas != null ? canevas.rootCanvas.transform : piece.root;
            // La fiche est mesurée à sa pose de base : mesurée à sa pose
            // présentée, le plan se dérobe dès qu'elle avance.
            var versLeMonde = parent.localToWorldMatrix
                              * Matrix4x4.TRS(baseLocale, piece.localRotation, echelleDeBase);
            var zone = BoiteDansLeRepere(r, versLeMonde, racine);

            racine.GetComponentsInChildren(false, Creatures);
            for (int i = 0; i < Creatures.Count; i++)
            {
                var creature = Creatures[i];
                if (creature == null || creature.ModelePose == null
                    || !creature.ModelePose.gameObject.activeInHierarchy
                    || creature.transform.IsChildOf(piece)) continue;

                var boite = creature.Boite();
                if (boite == null) continue;
                var etendue = EtendueDeLaVitrine(boite, racine, 0.5f);
                if (!etendue.Overlaps(zone)) continue;

                plan = Mathf.Min(plan, parent.InverseTransformPoint(
                    boite.TransformPoint(new Vector3(0f, 0f, creature.PlanAvantDansLaBoite()))).z);
                vitrines++;
            }
            Creatures.Clear();

            racine.GetComponentsInChildren(false, Objets);
            for (int i = 0; i < Objets.Count; i++)
            {
                var objet = Objets[i];
                if (objet == null || !objet.ObjetVisible || objet.transform.IsChildOf(piece)) continue;
                var boite = objet.Boite();
                if (boite == null) continue;
                // Réserve nulle : la réserve du haut est faite pour ce qui
                // dépasse d'une vitrine de créature ; un objet posé tient dans
                // sa boîte.
                var etendue = EtendueDeLaVitrine(boite, racine, 0f);
                if (!etendue.Overlaps(zone)) continue;

                plan = Mathf.Min(plan, parent.InverseTransformPoint(
                    boite.TransformPoint(new Vector3(0f, 0f, objet.PlanAvantDansLaBoite()))).z);
                vitrines++;
            }
            Objets.Clear();
            return plan;
        }

        // Empreinte d'un panneau dans le repère racine, marges comprises.
        // La réserve est une part de la hauteur même de la boîte : une marge
        // fixe est absorbée par les panneaux étroits et marge l'air des grands.
        public static Rect EtendueDeLaVitrine(RectTransform boite, Transform racine, float reserveDeCoiffe)
        {
            var rect = BoiteDansLeRepere(boite, boite.localToWorldMatrix, racine);
            return Rect.MinMaxRect(
                rect.xMin - Marge, rect.yMin - Marge,
                rect.xMax + Marge,
                rect.yMax + Marge + Mathf.Max(0f, reserveDeCoiffe) * rect.height);
        }

        private static Rect BoiteDansLeRepere(RectTransform piece, Matrix4x4 versLeMonde, Transform repere)
        {
            var rect = piece.rect;
            // Axis-aligned bounding box of the four rotated corners; a rotated card gets a larger
            // rectangle than its own rect.
            Coins[0] = versLeMonde.MultiplyPoint3x4(new Vector3(rect.xMin, rect.yMin, 0f));
            Coins[1] = versLeMonde.MultiplyPoint3x4(new Vector3(rect.xMin, rect.yMax, 0f));
            Coins[2] = versLeMonde.MultiplyPoint3x4(new Vector3(rect.xMax, rect.yMax, 0f));
            Coins[3] = versLeMonde.MultiplyPoint3x4(new Vector3(rect.xMax, rect.yMin, 0f));
            var xmin = float.MaxValue;
            var ymin = float.MaxValue;
            var xmax = float.MinValue;
            var ymax = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                var dansRepere = repere.InverseTransformPoint(Coins[i]);
                xmin = Mathf.Min(xmin, dansRepere.x);
                xmax = Mathf.Max(xmax, dansRepere.x);
                ymin = Mathf.Min(ymin, dansRepere.y);
                ymax = Mathf.Max(ymax, dansRepere.y);
            }
            return Rect.MinMaxRect(xmin, ymin, xmax, ymax);
        }

        // --- helpers ------------------------------------------------------------

        // Les animateurs écrivent dans le même Transform que la passe : toute
        // composante qui n'est plus celle que la passe a écrite devient la
        // nouvelle pose de base, faute de quoi la passe la défaisait.
        private void RelireLaBase(Transform soi)
        {
            var pose = soi.localPosition;
            var echelle = soi.localScale;
            if (!ecrit)
            {
                baseLocale = pose;
                echelleDeBase = echelle;
                return;
            }
            // Si l'animateur a déplacé la pose à l'intérieur de la frame (entre
            // deux passes), c'est lui qui fait foi pour cette frame.
            if (!Egal(pose.x, poseEcrite.x)) baseLocale.x = pose.x;
            if (!Egal(pose.y, poseEcrite.y)) baseLocale.y = pose.y;
            if (!Egal(pose.z, poseEcrite.z)) baseLocale.z = pose.z;

            if (!Egal(echelle.x, echelleEcrite.x)) echelleDeBase.x = echelle.x;
            if (!Egal(echelle.y, echelleEcrite.y)) echelleDeBase.y = echelle.y;
            if (!Egal(echelle.z, echelleEcrite.z)) echelleDeBase.z = echelle.z;
        }

        private static bool Egal(float a, float b) => Mathf.Abs(a - b) <= 0.0001f;

        private Camera CameraDuCanevas()
        {
            if (canevasRacine == null || !transform.IsChildOf(canevasRacine.transform))
            {
                var canevas = GetComponentInParent<Canvas>();
                canevasRacine = canevas != null ? canevas.rootCanvas : null;
            }
            // An overlay canvas has no camera; worldCamera can also be null, and then there is no
            // compensation.
            return canevasRacine != null && canevasRacine.renderMode != RenderMode.ScreenSpaceOverlay
                ? canevasRacine.worldCamera : null;
        }
    }
}
