/*
 * Shows or hides a key hint beside a control and, for kit keycaps, sizes the keycap to its text
 * and keeps the surrounding row laid out. DoitEtreVisible decides visibility from the hint
 * setting, the current input device and the linked control's state. OnEnable applies that decision
 * at once, and LateUpdate re-checks it every frame and fades the canvas group through UI2Motion. A
 * hidden kit keycap is taken out of its horizontal row through ignoreLayout. Size or placement
 * changes are then passed to the grandparent, which relays out through UI2ActionLayout or
 * UI2InviteSuitSonMot, or else is widened to fit the row.
 */
using SOLVEDEX.UI2;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2BadgeTouche : MonoBehaviour
    {
        public string cleAction;
        public TMP_Text texte;
        public CanvasGroup groupe;
        public Selectable controle;
        public bool seulementSelection;
        public bool cabochonDuKit;
        public bool seulementManette;
        public UI2Invite invite;

        /// <summary>
        /// Text and font size from the last measure; starting at -1 means the first call always
        /// measures.
        /// </summary>
        private string dernierMotMesure;
        private float dernierCorpsMesure = -1f;
        /// <summary>
        /// The smallest keycap size, taken once from the LayoutElement's preferred size or else
        /// from the current rect, so the keycap never shrinks below it.
        /// </summary>
        private float largeurMinimale;
        private float hauteurMinimale;
        /// <summary>
        /// True while this component has excluded the keycap from its row, so PoserLaPlace acts
        /// only when that state changes.
        /// </summary>
        private bool horsDeLaRangee;
        /// <summary>
        /// Set when an exclusion change still needs the row and its carrier rebuilt.
        /// </summary>
        private bool aRemesurer;
        private UI2HoteDEcran hoteDEcran;

        /// <summary>
        /// Hints count as enabled when there is no settings manager or no game options.
        /// </summary>
        public static bool RappelsActifs =>
            !SettingsManager.InstanceExists || SettingsManager.Instance.GameOptions == null ||
            SettingsManager.Instance.GameOptions.showButtonHints;

        public bool DoitEtreVisible
        {
            get
            {
                // Kit keycaps are hidden when hints are off. On keyboard and mouse they show
                // unless they are gamepad-only. Otherwise they need an active gamepad, a gamepad
                // glyph on the invite and a sprite for the action.
                if (cabochonDuKit)
                {
                    if (!RappelsActifs) return false;
                    if (UI2Peripherique.Courant == UI2Peripherique.Genre.ClavierSouris) return !seulementManette;
                    if (!UI2Peripherique.ManetteActive) return false;
                    return invite != null && invite.glypheManette != null
                        && UI2PadGlyphes.Current.SpritePourAction(cleAction) != null;
                }
                // Other badges never show for "valider" and show only on keyboard and mouse with
                // hints on. Any linked control must be active and interactable, and with
                // seulementSelection it must also be the current selection.
                if (cleAction == "valider") return false;
                if (UI2Peripherique.Courant != UI2Peripherique.Genre.ClavierSouris || !RappelsActifs) return false;
                if (controle != null)
                {
                    if (!controle.IsActive() || !controle.IsInteractable()) return false;
                }
                return !seulementSelection || (controle != null && EventSystem.current != null
                    && EventSystem.current.currentSelectedGameObject == controle.gameObject);
            }
        }

        public void Peindre()
        {
            if (!cabochonDuKit) return;
            if (texte != null) texte.color = UI2Clair.KeycapTexte;
            var cadre = transform.parent;
            // The sibling named Label under the same parent has upper case added to its font
            // style.
            var label = cadre != null ? cadre.Find("Label") : null;
            var libelle = label != null ? label.GetComponent<TMP_Text>() : null;
            if (libelle != null) libelle.fontStyle |= FontStyles.UpperCase;
        }

        private void OnEnable()
        {
            if (texte != null && !cabochonDuKit) texte.text = UI2PadGlyphes.Current.LibelleClavier(cleAction);
            Peindre();
            if (groupe == null) return;
            // The group never takes clicks or focus, so the badge does not catch input meant for
            // the control.
            groupe.blocksRaycasts = false;
            groupe.interactable = false;
            groupe.alpha = DoitEtreVisible ? 1f : 0f;
            // Placement is only flagged here; the remeasure runs in the next LateUpdate.
            PoserLaPlace(!DoitEtreVisible, maintenant: false);
        }

        public void AjusterCabochon()
        {
            if (!cabochonDuKit || texte == null) return;
            var surface = (RectTransform)transform;
            // Work is skipped when the text and font size match the last measure.
            if (dernierMotMesure == texte.text && dernierCorpsMesure == texte.fontSize) return;

            if (hauteurMinimale <= 0f)
            {
                var element = GetComponent<LayoutElement>();
                largeurMinimale = element != null && element.preferredWidth > 0f ? element.preferredWidth : surface.rect.width;
                hauteurMinimale = element != null && element.preferredHeight > 0f ? element.preferredHeight : surface.rect.height;
            }

            dernierMotMesure = texte.text;
            dernierCorpsMesure = texte.fontSize;
            var mesure = texte.GetPreferredValues();
            if (seulementManette) mesure.x = 0f;
            // Width is the text width plus 24, rounded up to a multiple of 4: a text 37 wide gives
            // 61, which rounds to 64. Gamepad-only keycaps measure as 0, so they keep the minimum
            // width.
            var largeur = Mathf.Max(largeurMinimale,
                Mathf.Ceil((mesure.x + 24f) / 4f) * 4f);
            var hauteur = Mathf.Max(hauteurMinimale, Mathf.Ceil(mesure.y));
            // The size is compared before resizing, so the carrier is resized only when the keycap
            // really changed size.
            var retailler = !Mathf.Approximately(surface.rect.width, largeur)
                || !Mathf.Approximately(surface.rect.height, hauteur);

            surface.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, largeur);
            surface.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, hauteur);
            if (TryGetComponent<LayoutElement>(out var reservation))
            {
                reservation.minWidth = reservation.preferredWidth = largeur;
                reservation.minHeight = reservation.preferredHeight = hauteur;
            }

            // A fixed preferred width on the text that is smaller than its measure is reset to -1,
            // so it stops holding the text narrow.
            if (texte.TryGetComponent<LayoutElement>(out var retrait) && retrait.preferredWidth >= 0f
                && retrait.preferredWidth < mesure.x)
            {
                retrait.minWidth = -1f;
                retrait.preferredWidth = -1f;
            }
            LayoutRebuilder.MarkLayoutForRebuild(surface);
            if (retailler) RetaillerLePorteur();
        }

        public void RetaillerLePorteur()
        {
            // The parent is the row and the grandparent is the carrier. UI2ActionLayout comes
            // first, then UI2InviteSuitSonMot, and the carrier is widened directly only when
            // neither is present.
            var agregat = transform.parent as RectTransform;
            var porteur = agregat != null ? agregat.parent as RectTransform : null;
            if (porteur == null) return;
            if (porteur.TryGetComponent<UI2ActionLayout>(out var rangee))
            {
                rangee.Ajuster();
                return;
            }
            if (porteur.TryGetComponent<UI2InviteSuitSonMot>(out var panonceau))
            {
                panonceau.Appliquer();
                return;
            }
            if (agregat.TryGetComponent<HorizontalLayoutGroup>(out var rail)
                && Mathf.Approximately(agregat.anchorMin.x, 0f) && Mathf.Approximately(agregat.anchorMax.x, 1f))
            {
                // The margins are the stretched row's left and right insets, at least 32 in total.
                var marges = Mathf.Max(agregat.offsetMin.x - agregat.offsetMax.x, 32f);
                if (agregat.gameObject.activeInHierarchy) rail.CalculateLayoutInputHorizontal();
                var besoin = Mathf.Ceil(LayoutUtility.GetPreferredWidth(agregat) + marges);
                // The carrier only grows; a needed width within 0.5 of the current width is left
                // alone.
                if (besoin <= porteur.rect.width + 0.5f) return;
                var largeurAvant = porteur.rect.width;
                var balise = Mathf.Approximately(porteur.anchorMin.x, porteur.anchorMax.x) ? porteur.anchorMin.x : 0.5f;
                porteur.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, besoin);
                // Resizing keeps the pivot fixed, and this shift keeps the anchor-fraction point
                // fixed instead. With pivot 0.5, anchor 0 and 40 more width, the carrier moves 20
                // to the right, so its left edge stays put.
                porteur.anchoredPosition += new Vector2((besoin - largeurAvant) * (porteur.pivot.x - balise), 0f);
                LayoutRebuilder.MarkLayoutForRebuild(porteur);
            }
        }

        private void PoserLaPlace(bool eteint, bool maintenant)
        {
            // Acts only for kit keycaps in a horizontal row that have their own LayoutElement.
            if (!cabochonDuKit || eteint == horsDeLaRangee) return;
            var rangee = transform.parent as RectTransform;
            if (rangee == null || rangee.GetComponent<HorizontalLayoutGroup>() == null
                || !TryGetComponent<LayoutElement>(out var place)) return;
            // An element that layout already ignores is left as it is and not recorded as
            // excluded.
            if (eteint && place.ignoreLayout) return;
            horsDeLaRangee = eteint;
            place.ignoreLayout = eteint;
            // Hiding zeroes the alpha at once instead of waiting for the fade.
            if (eteint && groupe != null) groupe.alpha = 0f;
            if (maintenant)
            {
                Remesurer();
                return;
            }
            aRemesurer = true;
        }

        private void Remesurer()
        {
            aRemesurer = false;
            var rangee = transform.parent as RectTransform;
            if (rangee == null) return;
            LayoutRebuilder.MarkLayoutForRebuild(rangee);
            var porteur = rangee.parent as RectTransform;
            if (porteur == null) return;
            // Uses the same carrier order as RetaillerLePorteur, without the widening fallback.
            if (porteur.TryGetComponent<UI2ActionLayout>(out var disposition))
            {
                disposition.Ajuster();
                return;
            }
            if (porteur.TryGetComponent<UI2InviteSuitSonMot>(out var panonceau)) panonceau.Appliquer();
        }

        public void PoserSonEtat()
        {
            // Snaps the alpha with no fade and clears the pending flag, so an exclusion change
            // made here requests no rebuild.
            var visible = DoitEtreVisible;
            if (groupe != null) groupe.alpha = visible ? 1f : 0f;
            PoserLaPlace(!visible, maintenant: false);
            aRemesurer = false;
        }

        private void LateUpdate()
        {
            // Nothing runs while EstCache returns true. Otherwise the keycap is sized first, a
            // visibility change then relays out at once, any remeasure flagged by OnEnable
            // follows, and the alpha is stepped last.
            if (hoteDEcran.EstCache(this)) return;
            AjusterCabochon();
            var visible = DoitEtreVisible;
            PoserLaPlace(!visible, maintenant: true);
            if (aRemesurer) Remesurer();
            if (groupe != null) UI2Motion.AvancerRappel(groupe, visible);
        }
    }
}
