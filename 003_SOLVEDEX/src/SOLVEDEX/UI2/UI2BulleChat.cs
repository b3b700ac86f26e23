/*
 * A reusable chat bubble. Montrer fills the body and the time text, shows or hides the report
 * button and rewires its click, and colours the background through a UI2Surface preset or the
 * palette. It then anchors the bubble right for the player's own messages and left for others.
 * Finally it sizes the bubble, either fitted to the text (compacte) or at a fixed width with a
 * growing height. The shorter overloads pass false, null and null down to the four-argument form.
 * Both sizing methods write the height to rect, to the LayoutElement and to the root transform.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Bulle de chat UI2 réutilisée sur la caméra MPP.
    /// </summary>
    public sealed class UI2BulleChat : MonoBehaviour
    {
        public Image cadre;
        public Image fond;
        public TextMeshProUGUI corps;
        public TextMeshProUGUI heure;
        public RectTransform rect;
        public UI2ButtonStyle boutonSignaler;
        /// <summary>
        /// Updated by every Montrer call from message.DeMoi.
        /// </summary>
        public bool DerniereEstDeMoi { get; private set; }
        public bool clair;
        public bool compacte;
        /// <summary>
        /// These margins and largeurMaxi are used only by AjusterLaBoiteCompacte.
        /// </summary>
        public float margeCote = 16f;
        public float margeHaut = 12f;
        public float bandeHeure = 24f;
        public float jourHeure = 4f;
        public float largeurMaxi = 400f;

        /// <summary>
        /// Fixed-width sizing: a bubble is 122 tall while its body fits in 44, and the interior
        /// width is the rect width minus 34 on each side.
        /// </summary>
        public const float HauteurNominale = 122f;
        public const float BandeDuCorps = 44f;
        public const float MargeLaterale = 34f;

        public void Montrer(UI2Social.Message message)
        {
            Montrer(message, false, null);
        }

        public void Montrer(UI2Social.Message message, bool signalable, Action<string> surSignalement)
        {
            Montrer(message, signalable, surSignalement, null);
        }

        public void Montrer(UI2Social.Message message, bool signalable, Action<string> surSignalement, string langue)
        {
            string cible;
            bool montrerGlyphe = false;
            if (boutonSignaler != null)
            {
                // The report button is shown only when reporting is allowed, the message is not
                // the player's own, and it has an id.
                bool accessible = signalable && !message.DeMoi && !string.IsNullOrEmpty(message.messageId);
                montrerGlyphe = accessible;
                if (boutonSignaler.gameObject.activeSelf != accessible)
                {
                    boutonSignaler.gameObject.SetActive(accessible);
                }

                UnityEngine.UI.Button bouton = boutonSignaler.GetComponent<UnityEngine.UI.Button>();
                if (bouton != null)
                {
                    // The bubble is reused, so old listeners are cleared first; otherwise one
                    // click would also report earlier messages.
                    bouton.onClick.RemoveAllListeners();
                    if (accessible && surSignalement != null)
                    {
                        cible = message.messageId;
                        bouton.onClick.AddListener(() => { surSignalement.Invoke(cible); });
                    }
                }
            }

            DerniereEstDeMoi = message.DeMoi;
            if (corps != null)
            {
                UI2Handle.PoserLeTexteDAutrui(corps, message.body);
            }

            if (heure != null)
            {
                // A null language falls back to the current language code.
                heure.text = UI2FilDeChat.Heure(message.sentAt, langue ?? UI2Strings.CurrentLanguageCode());
            }

            if (fond != null)
            {
                // Dans un fil Clair, les bulles passent par le preset du fond: un pour
                // les messages d'un autre, un pour ceux du joueur. Ailleurs la teinte
                // est peinte a la main depuis la palette.
                UI2Surface clairFond = clair ? fond.GetComponent<UI2Surface>() : null;
                // The preset path applies only when clair is set and fond carries a UI2Surface; in
                // every other case the palette colour is used.
                if (clairFond != null)
                {
                    clairFond.PoserLePreset(message.DeMoi
                        ? UI2Surface.Preset.BulleMoi
                        : UI2Surface.Preset.BulleAutrui, message.DeMoi);
                }
                else
                {
                    UI2Palette palette = UI2Palette.Current;
                    fond.color = message.DeMoi ? palette.chatMoiBg : palette.chatRecueBg;
                }
            }

            Aligner(message.DeMoi);
            if (compacte)
            {
                // montrerGlyphe stays false when there is no report button, so no space is
                // reserved for it.
                AjusterLaBoiteCompacte(montrerGlyphe);
            }
            else
            {
                AjusterLaHauteur();
            }
        }

        /// <summary>Taille de la bulle calculee par le dernier ajustement compact.</summary>
        public Vector2 BoiteCompacte { get; private set; }

        /// <summary>
        /// Boîte ajustée au texte, celui de la référence fait place au glyphe. La largeur suit
        /// le plus long bloc: corps ou ligne de temps, selon qui a la plus grande marge.
        /// </summary>
        public void AjusterLaBoiteCompacte(bool glypheVisible)
        {
            if (rect == null || corps == null)
            {
                return;
            }

            // With the defaults and the glyph visible, the reserve is 32+8=40, so interieur =
            // 400−32−40 = 328.
            float reserveDroite = glypheVisible ? signalerCote + signalerRetrait : 0f;
            float interieur = Mathf.Max(1f, largeurMaxi - 2f * margeCote - reserveDroite);

            Vector2 preferenceCorps = corps.GetPreferredValues(corps.text ?? string.Empty, interieur, 0f);
            // Rounded up, then capped at the interior width; the wrapped height comes from that
            // same width.
            float largeurCorps = Mathf.Min(interieur, Mathf.Ceil(preferenceCorps.x));
            float largeurTemps = heure != null
                ? Mathf.Ceil(heure.GetPreferredValues(heure.text ?? string.Empty).x)
                : 0f;
            // The time line can widen the bubble, but never beyond the interior; the wider of the
            // two texts sets the width.
            float largeurTexte = Mathf.Max(largeurCorps, Mathf.Min(interieur, largeurTemps));

            float hauteurCorps = Mathf.Ceil(preferenceCorps.y);
            float largeur = largeurTexte + 2f * margeCote + reserveDroite;
            // Example: a 40-tall body gives 12+40+4+24+12 = 92.
            float hauteur = margeHaut + hauteurCorps + jourHeure + bandeHeure + margeHaut;

            rect.sizeDelta = new Vector2(largeur, hauteur);
            BoiteCompacte = new Vector2(largeur, hauteur);

            RectTransform corpsRect = corps.rectTransform;
            corpsRect.anchorMin = new Vector2(0f, 1f);
            corpsRect.anchorMax = new Vector2(1f, 1f);
            corpsRect.pivot = new Vector2(0.5f, 1f);
            // The body hangs from the top margin and stops short of the glyph reserve on the
            // right.
            corpsRect.offsetMin = new Vector2(margeCote, -(margeHaut + hauteurCorps));
            corpsRect.offsetMax = new Vector2(-(margeCote + reserveDroite), -margeHaut);

            if (heure != null)
            {
                RectTransform heureRect = heure.rectTransform;
                heureRect.anchorMin = new Vector2(0f, 0f);
                heureRect.anchorMax = new Vector2(1f, 0f);
                heureRect.pivot = new Vector2(0.5f, 0f);
                heureRect.offsetMin = new Vector2(margeCote, margeHaut);
                // The time band starts margeHaut above the bottom edge and is bandeHeure tall.
                heureRect.offsetMax = new Vector2(-margeCote, margeHaut + bandeHeure);
            }

            // A parent layout group reads this LayoutElement, so the new height also has to be
            // written here.
            LayoutElement occupation = GetComponent<LayoutElement>();
            if (occupation != null)
            {
                occupation.minHeight = hauteur;
                occupation.preferredHeight = hauteur;
            }

            RectTransform racine = transform as RectTransform;
            if (racine != null)
            {
                // Only the height changes; the root keeps its width.
                racine.sizeDelta = new Vector2(racine.sizeDelta.x, hauteur);
            }
        }

        public void AjusterLaHauteur()
        {
            if (rect == null || corps == null)
            {
                return;
            }

            float interieur = rect.sizeDelta.x - MargeLaterale * 2f;
            // Too narrow to measure, so the bubble is left as it is.
            if (interieur <= 1f)
            {
                return;
            }

            float hauteurCorps = corps.GetPreferredValues(corps.text, interieur, 0f).y;
            // Example: a 70-tall body gives extension 26, so the height becomes 148 and the body's
            // bottom offset becomes −104.
            float extension = Mathf.Max(0f, hauteurCorps - BandeDuCorps);
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, HauteurNominale + extension);
            corps.rectTransform.offsetMin = new Vector2(corps.rectTransform.offsetMin.x, -78f - extension);

            LayoutElement occupation = GetComponent<LayoutElement>();
            if (occupation != null)
            {
                occupation.minHeight = HauteurNominale + extension;
                occupation.preferredHeight = HauteurNominale + extension;
            }

            RectTransform racine = transform as RectTransform;
            if (racine != null)
            {
                racine.sizeDelta = new Vector2(racine.sizeDelta.x, HauteurNominale + extension);
            }
        }

        void Aligner(bool deMoi)
        {
            RectTransform ancre = rect != null ? rect : transform as RectTransform;
            if (ancre == null)
            {
                return;
            }

            // Own messages get anchor and pivot at x=1, so the bubble grows leftwards from the
            // right edge.
            float positionHorizontale = deMoi ? 1f : 0f;
            ancre.anchorMin = new Vector2(positionHorizontale, ancre.anchorMin.y);
            ancre.anchorMax = new Vector2(positionHorizontale, ancre.anchorMax.y);
            ancre.pivot = new Vector2(positionHorizontale, ancre.pivot.y);
            if (corps != null)
            {
                corps.alignment = deMoi
                    ? TextAlignmentOptions.TopRight
                    : TextAlignmentOptions.TopLeft;
            }

            if (heure != null)
            {
                heure.alignment = deMoi
                    ? TextAlignmentOptions.BottomRight
                    : TextAlignmentOptions.BottomLeft;
            }
        }

        /// <summary>
        /// Glyph width and its gap; together they form the right reserve in compact sizing.
        /// </summary>
        public float signalerCote = 32f;
        public float signalerRetrait = 8f;
    }
}
