/*
 * Turns horizontal drags on a grid's viewport into page turns. The grid content is shifted by an
 * offset from its rest position while a ghost, painted by the page source with the neighbouring
 * page, follows one page width away. On release a fling or a large enough offset picks a
 * direction, and Aimanter animates to a full page. Commettre then puts the content back at rest
 * and asks the source to commit. Feuilleter drives the same path for commanded changes, and
 * PoserPourUneCapture poses an intermediate state without animating.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2GlisserPourPaginer : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public const string NomDuFantome = "PageFantome";
        /// <summary>
        /// The offset needed to turn without a fling, as a fraction of page width: 180 on a
        /// 1000-wide page.
        /// </summary>
        public const float SeuilDeBascule = 0.18f;
        /// <summary>
        /// Fling speed in viewport units per second; a negative velocity (moving left) means the
        /// next page.
        /// </summary>
        public const float VitesseDeLancer = 650f;
        public const float ArretAvantLacher = 0.08f;
        public const float Elasticite = 0.55f;
        /// <summary>
        /// A fling can shorten a snap to no less than this share of its normal duration.
        /// </summary>
        public const float PlancherDeDureeLancee = 0.35f;

        private RectTransform contenu;
        private RectTransform fenetre;
        private RectTransform fantome;
        private UI2IPagesGlissables pages;
        /// <summary>
        /// Anchored x of the content at rest; offsets are applied on top of it, and it is resampled
        /// only when no offset and no ghost are active.
        /// </summary>
        private float baseX;
        private float decalage;
        /// <summary>
        /// 1 places the ghost one page right of the content (next page), -1 places it left
        /// (previous page), and 0 means hidden.
        /// </summary>
        private int sensDuFantome;
        private int pageDuFantome = -1;
        private bool glisse;
        private bool horizontal;
        private Vector2 localDuDepart;
        private float decalageAuDepart;
        private float vitesse;
        private float dernierX;
        private float dernierInstant;
        private bool anime;
        /// <summary>
        /// The page the running animation commits on completion, or -1 when it only returns to
        /// rest.
        /// </summary>
        private int animPage = -1;
        private float animDepuis;
        private float animVers;
        private float animTemps;
        private float animDuree;

        public int Bascules { get; private set; }
        public bool EnGeste => glisse || anime;
        public float Decalage => decalage;

        /// <summary>
        /// Attaches to, or reuses, a component on the content's parent, which serves as the
        /// viewport. It returns null when there is no parent RectTransform or no source, and
        /// reassigns references on every call.
        /// </summary>
        public static UI2GlisserPourPaginer Assurer(RectTransform contenuDeLaGrille,
            UI2IPagesGlissables source)
        {
            RectTransform fen = contenuDeLaGrille != null ?
                contenuDeLaGrille.parent as RectTransform : null;
            if (fen == null || source == null) return null;
            var tournage = fen.GetComponent<UI2GlisserPourPaginer>();
            if (tournage == null) tournage = fen.gameObject.AddComponent<UI2GlisserPourPaginer>();
            tournage.contenu = contenuDeLaGrille;
            tournage.fenetre = fen;
            tournage.pages = source;
            var attrape = fen.GetComponent<ScrollRect>();
            if (attrape != null) UI2AttrapePointeur.Assurer(attrape);
            return tournage;
        }

        // Un glissement qui commence vertical n'est pas retenu : OnDrag et OnEndDrag
        // l'ignorent alors sans refaire le test du geste horizontal.
        public void OnBeginDrag(PointerEventData eventData)
        {
            horizontal = false;
            if (!PretAGlisser() || eventData == null ||
                eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            Vector2 deplacement = eventData.position - eventData.pressPosition;
            // A mostly vertical drag is not taken; an equal split counts as horizontal.
            if (Mathf.Abs(deplacement.x) < Mathf.Abs(deplacement.y)) return;
            if (anime)
            {
                anime = false;
                // Grabbing mid-snap stops it. Past half a page toward a target, that page is
                // committed now and the offset is re-expressed against it, so width 1000, sens 1
                // and offset -700 become 300. Otherwise the drag resumes from the current offset
                // with the ghost kept.
                if (animPage >= 0 && sensDuFantome != 0 && Mathf.Abs(decalage) >= LargeurDePage() * 0.5f)
                {
                    float positionRebond = decalage + sensDuFantome * LargeurDePage();
                    Commettre(animPage);
                    PoserLeDecalage(positionRebond);
                }
                animPage = -1;
            }
            if (!LocalDe(eventData, out localDuDepart)) return;
            horizontal = true;
            glisse = true;
            // baseX is resampled only at rest, so grabbing shifted content keeps the original
            // origin.
            if (sensDuFantome == 0 && Mathf.Approximately(decalage, 0f))
            {
                baseX = contenu.anchoredPosition.x;
            }
            decalageAuDepart = decalage;
            dernierX = localDuDepart.x;
            dernierInstant = Time.unscaledTime;
            vitesse = 0f;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!glisse || !horizontal) return;
            if (!LocalDe(eventData, out Vector2 local)) return;

            float instant = Time.unscaledTime;
            float duree = instant - dernierInstant;
            // Events with almost no elapsed time skip the velocity update to avoid dividing by
            // near zero.
            if (duree > 0.0001f)
            {
                // Léger lissage : le dernier mouvement de souris décide du sens du lancer.
                vitesse = Mathf.Lerp(vitesse, (local.x - dernierX) / duree, 0.6f);
                dernierInstant = instant;
            }
            dernierX = local.x;

            // The offset is the starting offset plus pointer travel; a negative offset means the
            // content moved left, revealing the next page.
            float position = decalageAuDepart + (local.x - localDuDepart.x);
            int sens = position < 0f ? 1 : position > 0f ? -1 : 0;
            int vers = pages.PageCourante + sens;
            if (sens != 0 && vers >= 0 && vers < pages.NombreDePagesGlissables)
            {
                PreparerLeFantome(sens, vers);
                PoserLeDecalage(position);
            }
            else
            {
                RangerLeFantome();
                // With no neighbour in that direction the content only rubber-bands, through
                // Elastique.
                PoserLeDecalage(Elastique(position, LargeurDePage()));
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!glisse) return;
            glisse = false;
            if (!horizontal) return;
            horizontal = false;
            // Un temps d'arrêt avant de lâcher (delta nul) dit autre chose qu'un lancer.
            if (Time.unscaledTime - dernierInstant > ArretAvantLacher) vitesse = 0f;
            float largeur = LargeurDePage();
            // butee is the side the offset is showing and pousse the fling direction. A fling
            // counts only when the offset is zero or agrees with it, so flinging back against a
            // drag cancels the turn. Without a fling, on a 1000-wide page, an offset of -200
            // passes 180 and goes to the next page.
            int butee = decalage < 0f ? 1 : decalage > 0f ? -1 : 0;
            int pousse = vitesse <= -VitesseDeLancer ? 1 : vitesse >= VitesseDeLancer ? -1 : 0;
            int sens = 0;
            if (pousse != 0) sens = butee == 0 || pousse == butee ? pousse : 0;
            else if (Mathf.Abs(decalage) >= SeuilDeBascule * largeur) sens = butee;

            int vers = pages.PageCourante + sens;
            if (sens != 0 && vers >= 0 && vers < pages.NombreDePagesGlissables)
            {
                PreparerLeFantome(sens, vers);
                Aimanter(-sens * largeur, vers, 0.30f);
            }
            else
            {
                Aimanter(0f, -1, 0.22f);
            }
        }

        // Le changement de page commandé reprend le même chemin de commande que le
        // geste une fois l'aimantation finie.
        public bool Feuilleter(int page)
        {
            // Returns false and changes nothing when not ready, outside play mode or when the
            // motion regime is not Complet.
            if (!PretAGlisser() || !Application.isPlaying ||
                UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                return false;
            }
            // A drag in progress keeps control, yet true is still returned.
            if (glisse) return true;
            // A running snap is completed first, which may commit its page and change
            // PageCourante.
            if (anime) Terminer();

            int courante = pages.PageCourante;
            if (page == courante) return true;
            if (page < 0 || page >= pages.NombreDePagesGlissables) return false;
            // Any in-range page is allowed; a distant one is still painted in the ghost and slid
            // in from one page away.
            int sens = page > courante ? 1 : -1;
            baseX = contenu.anchoredPosition.x;
            decalage = 0f;
            if (!PreparerLeFantome(sens, page)) return false;
            Aimanter(-sens * LargeurDePage(), page, 0.30f);
            return true;
        }

        /// <summary>
        /// Pose le contenu décalé d'une fraction de page, avec la page voisine en
        /// fantôme ou le rebond élastique au bord, pour une capture.
        /// </summary>
        public bool PoserPourUneCapture(float fraction)
        {
            if (pages == null || contenu == null || fenetre == null) return false;
            if (Mathf.Approximately(decalage, 0f) && sensDuFantome == 0)
            {
                baseX = contenu.anchoredPosition.x;
            }
            float largeur = LargeurDePage();
            // fraction is in page widths: -0.25 on a 1000-wide page gives -250, showing a quarter
            // of the next page in the ghost. Past the first or last page the offset rubber-bands
            // instead.
            float position = fraction * largeur;
            int sens = position < 0f ? 1 : position > 0f ? -1 : 0;
            int vers = pages.PageCourante + sens;
            if (sens != 0 && vers >= 0 && vers < pages.NombreDePagesGlissables &&
                PreparerLeFantome(sens, vers))
            {
                PoserLeDecalage(position);
                return true;
            }
            RangerLeFantome();
            PoserLeDecalage(sens == 0 ? 0f : Elastique(position, largeur));
            return true;
        }

        public void Terminer()
        {
            // Completes at once: it commits the target page, or returns to rest and hides the
            // ghost.
            if (!anime) return;
            anime = false;
            if (animPage >= 0) Commettre(animPage);
            else
            {
                PoserLeDecalage(0f);
                RangerLeFantome();
            }
            animPage = -1;
        }

        public void Annuler()
        {
            glisse = false;
            horizontal = false;
            anime = false;
            animPage = -1;
            if (contenu != null && !Mathf.Approximately(decalage, 0f)) PoserLeDecalage(0f);
            RangerLeFantome();
        }

        private void OnDisable()
        {
            // Ensures no shifted content or visible ghost is left behind while disabled.
            Annuler();
        }

        private void Update()
        {
            if (!anime) return;
            animTemps += Time.unscaledDeltaTime;
            float fraction = animDuree <= 0f ? 1f : Mathf.Clamp01(animTemps / animDuree);
            // The unclamped lerp keeps whatever EaseOutCubic returns, driven by unscaled time.
            PoserLeDecalage(Mathf.LerpUnclamped(animDepuis, animVers,
                UI2PiluleLiquide.EaseOutCubic(fraction)));
            if (fraction >= 1f) Terminer();
        }

        private bool PretAGlisser()
        {
            // Requiring a width above 1 keeps gestures off until the viewport has a real width.
            return pages != null && contenu != null && fenetre != null && isActiveAndEnabled &&
                LargeurDePage() > 1f;
        }

        private void Aimanter(float vers, int page, float dureeNominale)
        {
            float largeur = LargeurDePage();
            float parcours = Mathf.Abs(vers - decalage);
            // Duration scales with the share of a page still to travel: if DureeClaire leaves 0.30
            // unchanged, 400 of 1000 left gives 0.12.
            float duree = UI2Motion.DureeClaire(dureeNominale) *
                Mathf.Clamp01(largeur > 0f ? parcours / largeur : 1f);
            if (Mathf.Abs(vitesse) > 1f && parcours > 0f)
            {
                // After a fling the duration may shrink to three times travel over speed, kept
                // between 35% of the scaled duration and that duration. At 0.12 with 400 travel at
                // speed 20000, this gives 0.06, above the 0.042 floor.
                duree = Mathf.Max(duree * PlancherDeDureeLancee,
                    Mathf.Min(duree, parcours / Mathf.Abs(vitesse) * 3f));
            }
            // Velocity is consumed so that it cannot shape a later snap.
            vitesse = 0f;
            // Outside play mode, at zero duration or when the regime is not Complet, the snap
            // finishes immediately through Terminer.
            if (!Application.isPlaying || duree <= 0f ||
                UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                animPage = page;
                anime = true;
                animDuree = 0f;
                animTemps = 0f;
                animDepuis = animVers = vers;
                Terminer();
                return;
            }
            anime = true;
            animPage = page;
            animDepuis = decalage;
            animVers = vers;
            animTemps = 0f;
            animDuree = duree;
        }

        private void Commettre(int page)
        {
            // The ghost is hidden and the content returned to baseX before the source is told to
            // commit; Bascules counts commits.
            RangerLeFantome();
            decalage = 0f;
            if (contenu != null)
            {
                contenu.anchoredPosition = new Vector2(baseX, contenu.anchoredPosition.y);
            }
            Bascules++;
            pages.CommettreLaPage(page);
        }

        public float LargeurDePage()
        {
            if (fenetre == null) return 0f;
            var reglage = contenu != null ? contenu.GetComponent<GridLayoutGroup>() : null;
            // The distance between consecutive pages is the viewport width plus the grid's
            // horizontal spacing, for example 800 + 20 = 820.
            return fenetre.rect.width + (reglage != null ? reglage.spacing.x : 0f);
        }

        private void PoserLeDecalage(float x)
        {
            decalage = x;
            if (contenu != null)
            {
                contenu.anchoredPosition = new Vector2(baseX + x, contenu.anchoredPosition.y);
            }
            // The ghost moves with the content, one page width to the side given by sensDuFantome.
            if (fantome != null && sensDuFantome != 0)
            {
                fantome.anchoredPosition = new Vector2(
                    baseX + x + sensDuFantome * LargeurDePage(), contenu.anchoredPosition.y);
            }
        }

        private bool PreparerLeFantome(int sens, int page)
        {
            // Reuses the ghost unchanged when it already shows that page on that side, so repeated
            // drag events do not repaint it.
            if (sensDuFantome == sens && pageDuFantome == page && fantome != null &&
                fantome.gameObject.activeSelf)
            {
                return true;
            }
            AssurerLeFantome();
            if (fantome == null) return false;
            // The ghost is cleared and activated before painting; a failed paint hides it again
            // and reports false.
            pages.ViderLaPageFantome(fantome);
            fantome.gameObject.SetActive(true);
            if (!pages.PeindreLaPageFantome(page, fantome))
            {
                RangerLeFantome();
                return false;
            }
            sensDuFantome = sens;
            pageDuFantome = page;
            fantome.anchoredPosition = new Vector2(baseX + decalage + sens * LargeurDePage(),
                contenu.anchoredPosition.y);
            return true;
        }

        private void RangerLeFantome()
        {
            // Clears only when something is shown, but always forgets the side and page.
            if (fantome != null && (sensDuFantome != 0 || fantome.gameObject.activeSelf))
            {
                pages.ViderLaPageFantome(fantome);
                fantome.gameObject.SetActive(false);
            }
            sensDuFantome = 0;
            pageDuFantome = -1;
        }

        private void AssurerLeFantome()
        {
            // Built once, lazily, as a sibling placed just after the content with matching
            // anchors, pivot, size and layer.
            if (fantome != null || contenu == null || fenetre == null) return;
            var objet = new GameObject(NomDuFantome, typeof(RectTransform));
            objet.layer = contenu.gameObject.layer;
            var groupe = objet.AddComponent<CanvasGroup>();
            // Its CanvasGroup keeps the ghost from receiving raycasts or interaction.
            groupe.blocksRaycasts = false;
            groupe.interactable = false;
            fantome = (RectTransform)objet.transform;
            fantome.SetParent(fenetre, false);
            fantome.anchorMin = contenu.anchorMin;
            fantome.anchorMax = contenu.anchorMax;
            fantome.pivot = contenu.pivot;
            fantome.sizeDelta = contenu.rect.size;
            fantome.SetSiblingIndex(contenu.GetSiblingIndex() + 1);
            var loi = contenu.GetComponent<GridLayoutGroup>();
            if (loi != null)
            {
                // Le fantôme reprend la grille du contenu pour disposer ses cellules comme lui.
                var copie = objet.AddComponent<GridLayoutGroup>();
                copie.cellSize = loi.cellSize;
                copie.spacing = loi.spacing;
                copie.padding = new RectOffset(loi.padding.left, loi.padding.right,
                    loi.padding.top, loi.padding.bottom);
                copie.startCorner = loi.startCorner;
                copie.startAxis = loi.startAxis;
                copie.childAlignment = loi.childAlignment;
                copie.constraint = loi.constraint;
                copie.constraintCount = loi.constraintCount;
            }
            objet.SetActive(false);
        }

        private bool LocalDe(PointerEventData eventData, out Vector2 local)
        {
            // Converts to viewport-local coordinates using the press camera, returning false when
            // the point cannot be mapped.
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(fenetre,
                eventData.position, eventData.pressEventCamera, out local);
        }

        public static float Elastique(float depassement, float largeur)
        {
            // A rubber-band curve that grows ever slower and never reaches a full page: with width
            // 1000, 200 gives about 99 and 1000 about 355.
            if (largeur <= 0f) return 0f;
            return (1f - 1f / (Mathf.Abs(depassement) * Elasticite / largeur + 1f)) *
                largeur * Mathf.Sign(depassement);
        }
    }
}
