/*
 * Replays a staggered entrance on the active children of a grid or scroll list whenever that set
 * of children changes, and also offers one-shot entrance and exit tweens for single panels. Each
 * LateUpdate hashes the active children into a fingerprint and compares it with the stored one. On
 * a change, RejouerParOnglet stops the previous tweens, lists the active children, rebuilds the
 * layout, ranks the visible cards and starts one DOTween sequence per ranked card. The cartes list
 * keeps each animated card's rest position, target alpha and tween, so Arreter can kill the tweens
 * and put every card back in its final state.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Cascade d’entrée des cartes d’une grille ou d’une liste : quand l’ensemble
    // des enfants actifs change, les cartes visibles dans la fenêtre défilante
    // (huit au plus) rejouent un fondu décalé selon leur rang, les autres sont
    // posées d’un coup.
    [DisallowMultipleComponent]
    public sealed class UI2Cascade : MonoBehaviour
    {
        public const string Tag = "UI2_CASCADE";

        /// <summary>
        /// Base durations in seconds, passed through UI2Motion.DureeClaire before use.
        /// </summary>
        private const float Entree = 0.22f;
        private const float Sortie = 0.13f;
        /// <summary>
        /// Cards whose stagger rank falls outside 0 to MaxAnimees - 1 are not animated.
        /// </summary>
        private const int MaxAnimees = 8;
        /// <summary>
        /// Base entrance offset in anchored units, passed through UI2Motion.DeplacementClair.
        /// </summary>
        private const float Deplacement = 12f;

        /// <summary>
        /// Static scratch buffer reused by RectMonde, so no array is allocated per call. Its
        /// contents are only meaningful right after GetWorldCorners.
        /// </summary>
        private static readonly Vector3[] Coins = new Vector3[4];
        /// <summary>
        /// Cards started by the last replay. Arreter empties it.
        /// </summary>
        private readonly List<Carte> cartes = new List<Carte>(32);
        private readonly List<RectTransform> actifs = new List<RectTransform>(32);
        /// <summary>
        /// After ChoisirLesCartesVues, rangs runs parallel to choisies. Before compaction, rangees
        /// and colonnes are indexed like the uncompacted choisies.
        /// </summary>
        private readonly List<RectTransform> choisies = new List<RectTransform>(32);
        private readonly List<int> rangs = new List<int>(32);
        private readonly List<int> rangees = new List<int>(32);
        private readonly List<int> colonnes = new List<int>(32);
        private UI2HoteDEcran hoteDEcran;
        /// <summary>
        /// -1 means no child set has been accepted. OnEnable and OnDisable reset it to -1 so the
        /// next LateUpdate replays.
        /// </summary>
        private int empreinte = -1;

        // Vrai : seules les cartes visibles dans la fenêtre défilante sont
        // animées. Faux : les premières cartes actives, dans leur ordre.
        public static bool SurLesCartesVues = true;

        /// <summary>
        /// Diagnostic counters reported by DecrireEtat.
        /// </summary>
        public int AnimeesAuDernierRejeu { get; private set; }
        public int PoseesDUnCoupAuDernierRejeu { get; private set; }
        public int Rejeux { get; private set; }
        /// <summary>
        /// When true, the next LateUpdate finds no change and does not replay.
        /// </summary>
        public bool EstAcceptee { get { return empreinte == Empreinte(); } }

        /// <summary>
        /// A tween that is alive but paused does not count as in flight.
        /// </summary>
        public bool EnVol
        {
            get
            {
                for (int i = 0; i < cartes.Count; i++)
                {
                    Tween tween = cartes[i].tween;
                    if (tween != null && tween.IsActive() && tween.IsPlaying()) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Idempotent: it returns the existing component if there is one, so calling it twice never
        /// adds a second cascade.
        /// </summary>
        public static UI2Cascade Poser(RectTransform parent)
        {
            if (parent == null) return null;
            UI2Cascade cascade = parent.GetComponent<UI2Cascade>();
            if (cascade != null) return cascade;
            return parent.gameObject.AddComponent<UI2Cascade>();
        }

        // Pose une cascade sur chaque grille ou liste de l’écran, hors surface
        // marchande. Renvoie le nombre de surfaces posées.
        public static int PoserSur(UI2MenuBase ecran)
        {
            if (ecran == null || UI2Motion.EstUneSurfaceMarchande(ecran)) return 0;
            int poses = 0;
            // The true argument also collects layouts on inactive objects, so hidden tabs get
            // their cascade ahead of time.
            LayoutGroup[] layouts = ecran.GetComponentsInChildren<LayoutGroup>(true);
            for (int i = 0; i < layouts.Length; i++)
            {
                RectTransform rect = layouts[i].transform as RectTransform;
                if (!EstUneGrilleOuUneListe(rect)) continue;
                Poser(rect);
                poses++;
            }
            return poses;
        }

        /// <summary>
        /// A GridLayoutGroup always qualifies. A VerticalLayoutGroup qualifies only when no child
        /// holds a grid or a cascade and it is exactly the content of an enclosing ScrollRect.
        /// Horizontal groups never qualify.
        /// </summary>
        public static bool EstUneGrilleOuUneListe(RectTransform parent)
        {
            if (parent == null) return false;
            if (parent.GetComponent<GridLayoutGroup>() != null) return true;
            if (parent.GetComponent<VerticalLayoutGroup>() == null) return false;

            for (int child = 0; child < parent.childCount; child++)
            {
                Transform c = parent.GetChild(child);
                // Une colonne qui contient déjà une grille ou une cascade n’est
                // pas elle-même animée.
                if (c.GetComponentInChildren<GridLayoutGroup>(true) != null) return false;
                if (c.GetComponentInChildren<UI2Cascade>(true) != null) return false;
            }

            // GetComponentInParent starts at parent itself. A vertical group nested below the
            // content does not equal scroll.content and is rejected.
            ScrollRect scroll = parent.GetComponentInParent<ScrollRect>(true);
            return scroll != null && scroll.content == parent;
        }

        // Accepte ou rejoue chaque surface active de l’écran, chacune pour elle-même.
        public static int AccepterDans(Component ecran)
        {
            if (ecran == null) return 0;
            // The false argument skips inactive cascades. Accepting one stops its tweens at their
            // final state and stores the current fingerprint, so no replay follows.
            UI2Cascade[] surfaces = ecran.GetComponentsInChildren<UI2Cascade>(false);
            for (int i = 0; i < surfaces.Length; i++) surfaces[i].AccepterLesEnfantsActuels();
            return surfaces.Length;
        }
        /// <summary>
        /// A direction of 0 means the cards rise vertically.
        /// </summary>
        public static int RejouerDans(Component ecran) { return RejouerDans(ecran, 0f); }

        public static int RejouerDans(Component ecran, float sens)
        {
            if (ecran == null) return 0;
            UI2Cascade[] surfaces = ecran.GetComponentsInChildren<UI2Cascade>(false);
            for (int i = 0; i < surfaces.Length; i++) surfaces[i].RejouerParOnglet(sens);
            return surfaces.Length;
        }

        // Entrée d’un seul panneau : fondu court et retour à l’échelle normale ;
        // une interruption rétablit l’état final.
        public static Tween Ajouter(RectTransform element)
        {
            float duree = UI2Motion.DureeClaire(Entree);
            // Returns null without touching the element when there is nothing to animate or the
            // motion settings ask for instant placement.
            if (element == null || UI2Motion.PoserSansAnimer(duree)) return null;
            if (!element.gameObject.activeInHierarchy) return null;
            CanvasGroup groupe = element.GetComponent<CanvasGroup>();
            if (groupe == null) groupe = element.gameObject.AddComponent<CanvasGroup>();
            // Completing any running tweens first means the alpha read just below is an end value,
            // not a mid-fade value.
            element.DOKill(true);
            groupe.DOKill(true);
            // An alpha of 0 is treated as 1, so a panel left invisible comes back fully visible.
            // An alpha of 0.5 fades back to 0.5.
            float alpha = groupe.alpha > 0f ? groupe.alpha : 1f;
            float echelle = UI2Motion.EchelleClaire(0.9f);
            // SetUpdate(true) ignores Time.timeScale, so the entrance still plays while the game
            // is paused. SetLink kills the sequence with the object.
            DG.Tweening.Sequence sequence = DOTween.Sequence().SetUpdate(true).SetLink(element.gameObject);
            groupe.alpha = 0f;
            // The fade is capped at 0.12 s. With a 0.22 s duration, the fade ends well before the
            // scale overshoot settles.
            sequence.Join(DOTweenModuleUI.DOFade(groupe, alpha, Mathf.Min(duree, 0.12f)).SetEase(Ease.OutQuart));
            if (echelle != 1f)
            {
                element.localScale = new Vector3(echelle, echelle, 1f);
                sequence.Join(element.DOScale(1f, duree).SetEase(Ease.OutBack, 1.15f));
            }
            // OnKill runs whether the sequence is interrupted or auto-killed after finishing, so
            // scale and alpha always end at their targets.
            sequence.OnKill(() =>
            {
                if (element != null) element.localScale = Vector3.one;
                if (groupe != null) groupe.alpha = alpha;
            });
            return sequence;
        }

        public static Tween Retirer(RectTransform element, Action fin)
        {
            float duree = UI2Motion.DureeClaire(Sortie);
            // With no animation, fin runs synchronously before returning, so callers see the same
            // completion path either way.
            if (element == null || UI2Motion.PoserSansAnimer(duree))
            {
                if (fin != null) fin();
                return null;
            }
            if (!element.gameObject.activeInHierarchy)
            {
                if (fin != null) fin();
                return null;
            }
            CanvasGroup groupe = element.GetComponent<CanvasGroup>();
            if (groupe == null) groupe = element.gameObject.AddComponent<CanvasGroup>();
            // The leaving element stops taking clicks and raycasts for the whole fade.
            groupe.interactable = false;
            groupe.blocksRaycasts = false;
            DG.Tweening.Sequence sequence = DOTween.Sequence().SetUpdate(true).SetLink(element.gameObject);
            sequence.Join(DOTweenModuleUI.DOFade(groupe, 0f, duree).SetEase(Ease.InQuad));
            // La hauteur réservée se replie pour que les voisins remontent.
            if (UI2Motion.RegimeClair == UI2Motion.Regime.Complet)
            {
                LayoutElement mesure = element.GetComponent<LayoutElement>();
                if (mesure == null) mesure = element.gameObject.AddComponent<LayoutElement>();
                // Preferred height is pinned to the current height before it tweens to 0. The
                // layout then shrinks from the real size, and minHeight 0 lets it collapse fully.
                mesure.preferredHeight = element.rect.height;
                mesure.minHeight = 0f;
                sequence.Join(DOTween.To(() => mesure.preferredHeight, (float h) => { mesure.preferredHeight = h; }, 0f, duree).SetEase(Ease.InQuad));
            }
            sequence.OnComplete(() =>
            {
                if (fin != null) fin();
            });
            return sequence;
        }

        private void OnEnable()
        {
            // Any fingerprint differs from -1, so the first LateUpdate after enabling replays.
            empreinte = -1;
        }

        private void OnDisable()
        {
            // Stopping with the final state applied keeps a disabled surface from staying
            // half-faded.
            Arreter(true);
            empreinte = -1;
        }

        /// <summary>
        /// Adopts the new child set silently and leaves running tweens alone. It does nothing while
        /// no set has been accepted, so a pending first replay still happens.
        /// </summary>
        public void AdopterSansRejouer()
        {
            if (empreinte == -1) return;
            empreinte = Empreinte();
        }

        public void AccepterLesEnfantsActuels()
        {
            Arreter(true);
            empreinte = Empreinte();
        }

        /// <summary>
        /// Running after Update lets children activated earlier in the same frame be picked up in
        /// that frame.
        /// </summary>
        private void LateUpdate()
        {
            // Une cascade d’un écran caché ne rejoue pas.
            if (hoteDEcran.EstCache(this)) return;
            int actuel = Empreinte();
            if (actuel == empreinte) return;
            // The fingerprint is stored before replaying, so the replay itself cannot trigger a
            // second one.
            empreinte = actuel;
            Rejouer();
        }

        /// <summary>
        /// Order-sensitive hash of the activeSelf children. It starts at 17, and each active child
        /// does value = value * 31 + instanceID, wrapping on overflow. Two children a, b give
        /// (17*31 + a)*31 + b. Swapping them, or toggling either one, changes the value.
        /// </summary>
        private int Empreinte()
        {
            int valeur = 17;
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform enfant = transform.GetChild(i);
                if (enfant.gameObject.activeSelf) valeur = valeur * 31 + enfant.GetInstanceID();
            }
            return valeur;
        }

        private void RelevierLesActifs()
        {
            actifs.Clear();
            for (int i = 0; i < transform.childCount; i++)
            {
                // Children without a RectTransform are skipped. Activity is activeSelf, not
                // activeInHierarchy.
                if (!(transform.GetChild(i) is RectTransform rect)) continue;
                if (rect.gameObject.activeSelf) actifs.Add(rect);
            }
        }

        private void ChoisirLesCartesVues()
        {
            choisies.Clear();
            rangs.Clear();
            rangees.Clear();
            colonnes.Clear();
            if (actifs.Count == 0) return;

            // Without visibility filtering, the first MaxAnimees active cards are taken in sibling
            // order, and each card's rank is its index.
            if (!SurLesCartesVues)
            {
                for (int index = 0; index < actifs.Count && index < MaxAnimees; index++)
                {
                    choisies.Add(actifs[index]);
                    rangs.Add(index);
                }
                return;
            }

            // The ScrollRect's own rect stands in for a missing viewport. With no ScrollRect at
            // all, point stays null and every card is a candidate.
            ScrollRect scroll = GetComponentInParent<ScrollRect>();
            RectTransform point = scroll != null
                ? scroll.viewport != null ? scroll.viewport : scroll.transform as RectTransform
                : null;
            Rect fenetre = point != null ? RectMonde(point) : default;
            GridLayoutGroup grille = GetComponent<GridLayoutGroup>();
            float pasX = grille != null ? grille.cellSize.x + grille.spacing.x : 0f;
            float pasY = grille != null ? grille.cellSize.y + grille.spacing.y : 0f;
            // Steps of 0.5 or less are treated as no grid geometry, which avoids dividing by a
            // near-zero step.
            bool geometrieGrille = grille != null && pasX > 0.5f && pasY > 0.5f;
            float minX = float.MaxValue;
            float maxY = float.MinValue;
            // minX and maxY are taken over all active cards, not only visible ones, so column 0
            // and row 0 are the grid's leftmost column and top row.
            if (geometrieGrille)
            {
                for (int index = 0; index < actifs.Count; index++)
                {
                    Vector2 repos = actifs[index].anchoredPosition;
                    minX = Mathf.Min(minX, repos.x);
                    maxY = Mathf.Max(maxY, repos.y);
                }
            }
            int premiereRangee = int.MaxValue;
            for (int index = 0; index < actifs.Count; index++)
            {
                RectTransform element = actifs[index];
                // Une carte hors de la fenêtre défilante n’est pas animée ; sans
                // fenêtre, toutes les cartes sont candidates.
                if (point != null && !fenetre.Overlaps(RectMonde(element))) continue;
                // Rows count downward from the top because anchored y decreases. With cell height
                // 120 and spacing 10, pasY is 130, and a card 260 below maxY is row 2. Without
                // grid geometry, the row is simply the count of cards chosen so far.
                int rangee = geometrieGrille ? Mathf.RoundToInt((maxY - element.anchoredPosition.y) / pasY) : choisies.Count;
                int colonne = geometrieGrille ? Mathf.RoundToInt((element.anchoredPosition.x - minX) / pasX) : 0;
                choisies.Add(element);
                rangees.Add(rangee);
                colonnes.Add(colonne);
                premiereRangee = Mathf.Min(premiereRangee, rangee);
            }

            // In-place compaction. Because write never passes read, overwriting choisies[write]
            // never touches an entry still to be read, and rangees and colonnes stay indexed by
            // read.
            int write = 0;
            // Le rang compte depuis la première rangée visible ; au-delà de
            // MaxAnimees, la carte est posée d’un coup.
            for (int read = 0; read < choisies.Count; read++)
            {
                // Rank is the number of rows below the first visible row plus the column, which
                // gives a diagonal stagger. With the first visible row at 3, a card at row 4,
                // column 2 gets rank 3.
                int position = geometrieGrille ? rangees[read] - premiereRangee + colonnes[read] : read;
                if (position < 0 || position >= MaxAnimees) continue;
                choisies[write] = choisies[read];
                rangs.Add(position);
                write++;
            }
            // Drops the tail left over after compaction, so choisies and rangs have equal length.
            choisies.RemoveRange(write, choisies.Count - write);
        }

        private static Rect RectMonde(RectTransform rect)
        {
            rect.GetWorldCorners(Coins);
            // Corner 0 is bottom-left and corner 2 is top-right in world space, so the result is
            // an axis-aligned box.
            return Rect.MinMaxRect(Coins[0].x, Coins[0].y, Coins[2].x, Coins[2].y);
        }

        public void Rejouer()
        {
            RejouerParOnglet(0f);
        }

        // Sens non nul : les cartes entrent à l’horizontale, décalées du côté
        // de son signe. Sens nul : elles montent depuis le bas.
        public void RejouerParOnglet(float sens)
        {
            // Earlier tweens are stopped at their final state first, so the positions and alphas
            // captured below are rest values and not mid-animation offsets.
            Arreter(true);
            RelevierLesActifs();
            Rejeux++;
            // Rebuilding the layout first makes anchoredPosition and world rects reflect the
            // current children before cards are ranked.
            UI2Layout.Rebatir(transform as RectTransform);
            ChoisirLesCartesVues();
            int nombre = choisies.Count;
            AnimeesAuDernierRejeu = nombre;
            // The counters are updated even when the animation is skipped below.
            PoseesDUnCoupAuDernierRejeu = actifs.Count - nombre;
            bool horizontal = sens != 0f;
            float duree = UI2Motion.DureeClaire(Entree);
            // When skipping, the cards keep their current state and nothing is tracked.
            if (UI2Motion.PoserSansAnimer(duree)) return;
            float deplacement = UI2Motion.DeplacementClair(Deplacement);
            // With a direction of -1 and a 12-unit offset, a card starts at its rest position plus
            // (-12, 0). With a direction of 0, it starts 12 below its rest position.
            Vector2 entree = horizontal
                ? new Vector2(Mathf.Sign(sens) * deplacement, 0f)
                : new Vector2(0f, -deplacement);
            float echelle = UI2Motion.EchelleClaire(0.96f);
            for (int i = 0; i < nombre; i++)
            {
                RectTransform carte = choisies[i];
                CanvasGroup groupe = carte.GetComponent<CanvasGroup>();
                if (groupe == null) groupe = carte.gameObject.AddComponent<CanvasGroup>();

                // alphaCible is captured before alpha is zeroed, so the fade returns to the card's
                // own alpha.
                Carte donnee = new Carte { rect = carte, groupe = groupe, repos = carte.anchoredPosition, alphaCible = groupe.alpha };
                groupe.alpha = 0f;
                // The delay grows with rank, so every part of one card's sequence is inserted at
                // the same delay.
                float retard = UI2Motion.RetardDeCascade(rangs[i]);
                DG.Tweening.Sequence sequence = UI2Motion.Sequence(carte.gameObject);
                sequence.Insert(retard, DOTweenModuleUI.DOFade(groupe, donnee.alphaCible, duree).SetEase(Ease.OutQuart));
                if (deplacement != 0f)
                {
                    carte.anchoredPosition = donnee.repos + entree;
                    sequence.Insert(retard, carte.DOAnchorPos(donnee.repos, duree, false).SetEase(Ease.OutQuart));
                }
                if (echelle != 1f)
                {
                    carte.localScale = new Vector3(echelle, echelle, 1f);
                    sequence.Insert(retard, carte.DOScale(1f, duree).SetEase(Ease.OutBack, 1.15f));
                }
                Carte capture = donnee;
                sequence.OnComplete(() => PoserLaCarte(capture));
                donnee.tween = sequence;
                cartes.Add(donnee);
            }
        }

        private void Arreter(bool poserLetatFinal)
        {
            for (int index = 0; index < cartes.Count; index++)
            {
                Carte carte = cartes[index];
                // Kill(false) does not jump the tween to its end. The final state comes from
                // PoserLaCarte when requested.
                if (carte.tween != null && carte.tween.IsActive()) carte.tween.Kill(false);
                carte.tween = null;
                if (poserLetatFinal) PoserLaCarte(carte);
            }
            cartes.Clear();
        }

        private static void PoserLaCarte(Carte carte)
        {
            // The null checks cover cards whose objects were destroyed while tracked.
            if (carte.rect != null)
            {
                carte.rect.localScale = Vector3.one;
                carte.rect.anchoredPosition = carte.repos;
            }
            if (carte.groupe != null) carte.groupe.alpha = carte.alphaCible;
        }

        public string DecrireEtat()
        {
            // The active child count is the one from the last replay, not a fresh count.
            return "cascade=" + name + " enfantsActifs=" + actifs.Count
                + " animees=" + AnimeesAuDernierRejeu + " dUnCoup=" + PoseesDUnCoupAuDernierRejeu
                + " rejeux=" + Rejeux + " enVol=" + (EnVol ? 1 : 0);
        }

        /// <summary>
        /// Carte is a reference type, so the completion closure and the cartes list share the same
        /// instance, including the tween set after OnComplete.
        /// </summary>
        private sealed class Carte
        {
            public RectTransform rect;
            public CanvasGroup groupe;
            public Vector2 repos;
            public float alphaCible;
            public Tween tween;
        }
    }
}
