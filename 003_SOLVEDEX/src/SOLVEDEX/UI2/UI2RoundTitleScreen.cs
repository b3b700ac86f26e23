using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

using DG.Tweening;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le titre d'une manche. <b>Une seule instance</b>, jamais supprimée : elle change de mot sur place, avec ses
    /// chips, une planche peinte éventuelle et la créature courante.
    /// </summary>
    public sealed class UI2RoundTitleScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2RoundTitleScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2RoundTitleScreen";

        /// <summary>Repère de pose, tenu distinct du fin de manche.</summary>
        public const string PoseTag = "UI2_TITRE_MANCHE";

        public const int ChipsMaximum = 6;

        public RectTransform carte;
        public CanvasGroup groupeCarte;
        public TextMeshProUGUI titre;
        /// <summary>Le titre peint, affiché à la place du titre texte quand une planche est posée.</summary>
        public Image titrePeint;
        /// <summary>Le halo derrière le titre peint, visible avec lui.</summary>
        public Image haloDuTitre;
        /// <summary>
        /// Clefs des planches, dans l'ordre de <see cref="planchesDeTitre"/>. Une clef sans planche garde le titre
        /// texte.
        /// </summary>
        public string[] clefsDePlanches;
        public Sprite[] planchesDeTitre;

        public const string PlanchePret = "Pret";
        public const string PlancheCestParti = "CestParti";
        public const string PlancheManche = "Manche";
        public RectTransform[] rangeesDeChips;
        public RectTransform[] chips;
        public TextMeshProUGUI[] textesDeChips;
        public Image[] glyphesDeChips;
        public string[] nomsDeGlyphes;
        public Sprite[] spritesDeGlyphes;
        public UI2CreatureStage scene;

        Sequence bascule;
        Tween entree;
        float echelleDeLaCarte = -1f;
        bool poseUneFois;

        /// <summary>La clef de planche posée, vide si le titre est en texte.</summary>
        public string PlancheAffichee { get; private set; }
        public string MotAffiche { get; private set; }
        public int ChipsAffiches { get; private set; }
        public int RangeesAffichees { get; private set; }

        public override bool EstUnEcranDAttente { get { return true; } }
        public override bool EstUnOverlayDeJeu { get { return true; } }

        public static bool Presenter(string texte, IList<UI2TransitionDeManche.Morceau> faits, bool bascule)
        {
            return Presenter(texte, faits, bascule, null);
        }

        /// <summary>
        /// Pose le mot et ses chips. Le pont nomme les faits et les clés ; cet écran n'en fabrique pas.
        /// </summary>
        public static bool Presenter(string texte, IList<UI2TransitionDeManche.Morceau> faits, bool bascule,
            string planche)
        {
            // Outside play mode nothing is shown and the caller gets false.
            if (!Application.isPlaying) return false;
            if (string.IsNullOrEmpty(texte)) return false;

            UI2RoundTitleScreen ecran = UI2Menus.Get(CatalogName) as UI2RoundTitleScreen;
            if (ecran == null) return false;

            // Le titre remplace la surface Tab ouverte ; déjà ouvert, il change de mot sur place. À l'ouverture,
            // le mot se pose sans bascule.
            if (UI2TabOverlay.EcranOuvert != ecran)
            {
                if (UI2TabOverlay.EcranOuvert != null)
                {
                    // Closes the intermanche score and the open surface immediately before
                    // opening, so two overlays never share the Tab surface.
                    UI2ScoreIntermanche.Fermer();
                    UI2TabOverlay.FermerImmediatement();
                }

                if (!UI2TabOverlay.Ouvrir(CatalogName)) return false;
                // A freshly opened screen has no previous word on show, so the word is placed
                // directly instead of flipping.
                bascule = false;
            }

            ecran.Poser(texte, faits, bascule, planche);
            return true;
        }

        /// <summary>Ferme le titre s'il est l'écran ouvert.</summary>
        public static void Masquer()
        {
            if (UI2TabOverlay.EcranOuvert is UI2RoundTitleScreen)
                UI2TabOverlay.Fermer();
        }

        public static bool EstAffiche { get { return UI2TabOverlay.EcranOuvert is UI2RoundTitleScreen; } }
        #region Cycle et mot
        public override void Init()
        {
            base.Init();
            // Resetting this flag makes the next Poser play the entrance again.
            poseUneFois = false;
            MotAffiche = string.Empty;
            if (titre != null)
                titre.text = UI2Strings.Resolve("ui2_manche_pret", UI2Strings.CurrentLanguageCode(), "READY?");
            EteindreLesChips();
        }

        public override void Cleanup()
        {
            bascule = UI2Motion.Tuer(bascule);
            if (entree != null)
            {
                entree.Kill();
                entree = null;
            }
            base.Cleanup();
        }

        public void Poser(string texte, IList<UI2TransitionDeManche.Morceau> faits, bool bascule)
        {
            Poser(texte, faits, bascule, null);
        }

        /// <summary>
        /// <paramref name="planche"/> est une clé de planche (<see cref="PlanchePret"/>/<see cref="PlancheCestParti"/>/
        /// <see cref="PlancheManche"/>) ; une planche introuvable garde le titre TEXTE.
        /// </summary>
        public void Poser(string texte, IList<UI2TransitionDeManche.Morceau> faits, bool bascule, string planche)
        {
            string mot = texte ?? string.Empty;
            PoserLesChips(faits);
            bool planchePosee = PoserLaPlanche(planche);

            // Une planche ne bascule pas : le fondu ne se joue que sur un titre texte.
            bascule = bascule && !planchePosee;

            // Une seule instance change de facette SUR PLACE : un titre déjà affiché glisse vers son successeur,
            // jamais un second panneau.
            if (bascule && titre != null && !string.IsNullOrEmpty(MotAffiche)
                && !UI2Motion.PoserSansAnimer(0.12f) && UI2Motion.RegimeClair == UI2Motion.Regime.Complet)
            {
                JouerLaBascule(mot);
            }
            else
            {
                // Killing a running flip here stops its callbacks from later overwriting the word
                // just set.
                this.bascule = UI2Motion.Tuer(this.bascule);
                if (titre != null)
                {
                    titre.text = mot;
                    titre.alpha = 1f;
                    titre.rectTransform.localScale = Vector3.one;
                }
            }

            // MotAffiche is updated only after the flip test, so that test sees the previous word.
            MotAffiche = mot;
            AjusterLaCarte();
            PoserLaCreature();

            // The entrance plays once per Init. Later words change in place without replaying it.
            if (!poseUneFois)
            {
                poseUneFois = true;
                JouerLEntree();
            }

            Debug.Log("[BBBUI2] UI2_TITRE_MANCHE mot=" + mot.Replace("\n", "/") + " chips=" + ChipsAffiches
                      + " rangees=" + RangeesAffichees + " carte="
                      + (carte != null ? carte.sizeDelta.x.ToString("F0") + "x" + carte.sizeDelta.y.ToString("F0") : "-")
                      + " bascule=" + (bascule ? 1 : 0));
        }
        #endregion

        #region Chips

        void EteindreLesChips()
        {
            if (chips == null) return;
            for (int i = 0; i < chips.Length; i++)
                if (chips[i] != null) chips[i].gameObject.SetActive(false);
            if (rangeesDeChips != null)
            {
                for (int r = 0; r < rangeesDeChips.Length; r++)
                    if (rangeesDeChips[r] != null) rangeesDeChips[r].gameObject.SetActive(false);
            }
            ChipsAffiches = 0;
            RangeesAffichees = 0;
        }

        void PoserLesChips(IList<UI2TransitionDeManche.Morceau> faits)
        {
            EteindreLesChips();
            if (faits == null || faits.Count == 0 || chips == null || rangeesDeChips == null || rangeesDeChips.Length == 0) return;

            // Facts beyond the number of chip objects are dropped, not wrapped.
            int n = Mathf.Min(faits.Count, chips.Length);
            float[] largeurs = new float[n];
            for (int i = 0; i < n; i++)
            {
                if (textesDeChips != null && i < textesDeChips.Length && textesDeChips[i] != null)
                    textesDeChips[i].text = faits[i].texte ?? string.Empty;

                if (glyphesDeChips != null && i < glyphesDeChips.Length && glyphesDeChips[i] != null)
                {
                    Sprite glyphe = GlypheDe(faits[i].glyphe);
                    glyphesDeChips[i].sprite = glyphe;
                    glyphesDeChips[i].gameObject.SetActive(glyphe != null);
                }
                if (chips[i] != null)
                {
                    // Every chip is first parented to row 0 and shown, so the layout can measure
                    // it before the real row is chosen.
                    chips[i].SetParent(rangeesDeChips[0], false);
                    chips[i].gameObject.SetActive(true);
                }
            }
            rangeesDeChips[0].gameObject.SetActive(true);
            // Forces the layout pass now. Without it, GetPreferredWidth would return the sizes
            // from before the new texts and glyphs were set.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rangeesDeChips[0]);
            for (int i = 0; i < n; i++)
            {
                largeurs[i] = chips[i] != null ? Mathf.Ceil(LayoutUtility.GetPreferredWidth(chips[i])) : 0f;
                // A zero width, such as from a chip with no layout, falls back to an estimate:
                // text width, plus 40 px of padding, plus 32 px when a glyph is shown.
                if (largeurs[i] <= 0f) largeurs[i] = LargeurDUnChip(i);
            }

            int[] rangees = new int[n];
            // Greedy wrap within 1568 px with a 16 px gap. For widths 800, 700 and 300, the first
            // two fill row 0 (1516 px). Adding the third would reach 1832 px, so it starts row 1
            // and the call returns 2.
            int rangeesUtilisees = RepartirLesChips(largeurs, 1568f, 16f, rangees);
            rangeesUtilisees = Mathf.Min(rangeesUtilisees, rangeesDeChips.Length);
            for (int i = 0; i < n; i++)
            {
                RectTransform chip = chips[i];
                if (chip == null) continue;
                // When the wrap needs more rows than rangeesDeChips holds, the overflow chips all
                // pile into the last available row.
                int r = Mathf.Min(rangees[i], rangeesUtilisees - 1);
                chip.SetParent(rangeesDeChips[r], false);
                chip.SetAsLastSibling();
                chip.gameObject.SetActive(true);
            }
            for (int r = 0; r < rangeesUtilisees; r++)
                rangeesDeChips[r].gameObject.SetActive(true);

            ChipsAffiches = n;
            RangeesAffichees = rangeesUtilisees;
        }

        float LargeurDUnChip(int i)
        {
            float largeurDuTexte = textesDeChips != null && i < textesDeChips.Length && textesDeChips[i] != null
                ? textesDeChips[i].GetPreferredValues(textesDeChips[i].text).x
                : 0f;
            bool aDuGlyphe = glyphesDeChips != null && i < glyphesDeChips.Length && glyphesDeChips[i] != null
                             && glyphesDeChips[i].gameObject.activeSelf;
            return Mathf.Ceil(largeurDuTexte + 40f + (aDuGlyphe ? 32f : 0f));
        }

        /// <summary>
        /// Répartit les chips en rangées sans dépasser <paramref name="largeurMax"/> ; une rangée reçoit toujours au
        /// moins un chip. Rend le nombre de rangées.
        /// </summary>
        public static int RepartirLesChips(float[] largeurs, float largeurMax, float ecart, int[] rangeeDeChaque)
        {
            if (largeurs == null || largeurs.Length == 0) return 0;
            int rangees = 0;
            float cumul = 0f;
            for (int i = 0; i < largeurs.Length; i++)
            {
                float largeur = cumul <= 0f ? largeurs[i] : cumul + ecart + largeurs[i];
                // The cumul > 0 test means a chip wider than largeurMax still sits alone on a row
                // rather than leaving a row empty, so every row holds at least one chip.
                if (cumul > 0f && largeur > largeurMax)
                {
                    rangees++;
                    cumul = largeurs[i];
                }
                else cumul = largeur;
                if (rangeeDeChaque != null && i < rangeeDeChaque.Length) rangeeDeChaque[i] = rangees;
            }
            // Rows are counted from 0, so the count is the last index plus one. An empty or null
            // list returns 0.
            return rangees + 1;
        }

        /// <summary>Le panneau provisoire épouse la rangée la plus large, bornée pour ne pas mordre le HUD.</summary>
        public static float LargeurDeLaCarte(float largeurDesRangees, float largeurDuMot)
        {
        // The widest of rows and word, plus 96 px of margin, is clamped to 640–1664 and rounded up
        // to a multiple of 8. For example, 1200 gives 1296, and 300 gives 640.
        return UnityEngine.Mathf.Ceil(UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Max(largeurDesRangees, largeurDuMot) + 96f, 640f, 1664f) / 8f) * 8f;
        }

        public static float HauteurDeLaCarte(int rangees)
        {
            float hauteur = 336f;
            // Rows are 62 px high with 12 px between them, plus an 8 px gap above the first. Two
            // rows give 336 + 8 + 124 + 12 + 24 = 504. No rows gives 360.
            if (rangees > 0) hauteur += 8f + rangees * 62f + (rangees - 1) * 12f;
            return hauteur + 24f;
        }

        #endregion

        #region Planche peinte

        /// <summary>
        /// Pose une planche peinte et son halo à la place du titre texte. Rend faux si la clef n'a pas de planche.
        /// </summary>
        bool PoserLaPlanche(string clef)
        {
            // Cleared before the lookup, so a missing key leaves PlancheAffichee empty.
            PlancheAffichee = string.Empty;
            Sprite planche = PlancheDe(clef);

            if (titrePeint != null)
            {
                titrePeint.sprite = planche;
                titrePeint.gameObject.SetActive(planche != null);
                if (planche != null)
                {
                    // La hauteur est fixe ; la largeur suit la proportion de la planche.
                    const float largeurDuTitre = 320f;
                    // A height of 1 px or less falls back to a square ratio, which avoids dividing
                    // by zero. A 640×320 sprite gives a 640×320 title.
                    float proportion = planche.rect.height > 1f ? planche.rect.width / planche.rect.height : 1f;
                    titrePeint.rectTransform.sizeDelta = new Vector2(largeurDuTitre * proportion, largeurDuTitre);
                }
            }

            if (haloDuTitre != null) haloDuTitre.gameObject.SetActive(planche != null);
            // The text title and the painted title are mutually exclusive: exactly one of them is
            // active.
            if (titre != null) titre.gameObject.SetActive(planche == null);

            if (planche == null) return false;
            PlancheAffichee = clef;
            return true;
        }

        /// <summary>Une planche se cherche PAR SON NOM — l'ordre du tableau n'est pas un contrat.</summary>
        Sprite PlancheDe(string clef)
        {
            if (string.IsNullOrEmpty(clef) || clefsDePlanches == null || planchesDeTitre == null) return null;
            // Only indices present in both arrays are searched, so extra keys or sprites are
            // ignored. A duplicated key returns its first sprite.
            for (int i = 0; i < clefsDePlanches.Length && i < planchesDeTitre.Length; i++)
                if (string.Equals(clefsDePlanches[i], clef, System.StringComparison.Ordinal))
                    return planchesDeTitre[i];
            return null;
        }

        #endregion

        #region Carte, créature et animations

        /// <summary>
        /// Redimensionne la carte : la largeur suit la rangée la plus large ou le mot, la hauteur le nombre de
        /// rangées.
        /// </summary>
        void AjusterLaCarte()
        {
            if (carte == null) return;
            float rangeeMax = 0f;
            if (rangeesDeChips != null)
            {
                for (int r = 0; r < rangeesDeChips.Length; r++)
                {
                    // Inactive rows are skipped, so rows left over from a previous word do not
                    // widen the card.
                    if (rangeesDeChips[r] == null || !rangeesDeChips[r].gameObject.activeSelf) continue;
                    // Reconstruit après le déplacement des chips — GetPreferredWidth serait vide d'avant.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(rangeesDeChips[r]);
                    rangeeMax = Mathf.Max(rangeeMax, LayoutUtility.GetPreferredWidth(rangeesDeChips[r]));
                }
            }
            // With painted art shown, the card is sized to the art's width instead of the text's
            // width.
            float largeurDuMot = titrePeint != null && titrePeint.gameObject.activeSelf
                ? titrePeint.rectTransform.sizeDelta.x
                : titre != null ? titre.GetPreferredValues(MotAffiche ?? string.Empty).x : 0f;
            carte.sizeDelta = new Vector2(LargeurDeLaCarte(rangeeMax, largeurDuMot),
                HauteurDeLaCarte(RangeesAffichees));
        }

        /// <summary>Pose la créature courante sur la scène, ou la vide s'il n'y en a pas.</summary>
        void PoserLaCreature()
        {
            if (scene == null) return;
            string creature = UI2Stubs.CreatureNom;
            // With no current creature, the stage is emptied rather than keeping the previous one.
            if (string.IsNullOrEmpty(creature))
            {
                scene.Vider();
                return;
            }
            scene.Poser(creature, UI2TailleCreature.Carte, UI2Tenue.De(creature));
        }

        #endregion

        #region Mouvements

        void JouerLEntree()
        {
            if (groupeCarte == null || carte == null) return;
            if (entree != null)
            {
                entree.Kill();
                entree = null;
            }
            // The card's resting scale is captured once, on the first entrance, so a later
            // entrance never reads a scale left halfway by a tween. A zero scale falls back to 1.
            if (echelleDeLaCarte <= 0f) echelleDeLaCarte = Mathf.Abs(carte.localScale.x) > 0f ? Mathf.Abs(carte.localScale.x) : 1f;

            if (UI2Motion.PoserSansAnimer(0.22f))
            {
                groupeCarte.alpha = 1f;
                carte.localScale = Vector3.one * echelleDeLaCarte;
                return;
            }

            groupeCarte.alpha = 0f;
            carte.localScale = Vector3.one * (echelleDeLaCarte * UI2Motion.EchelleClaire(0.98f));
            // Unscaled time keeps the tween running while the game is paused. The link kills it if
            // the object is destroyed.
            Sequence s = DOTween.Sequence().SetUpdate(true).SetLink(gameObject, LinkBehaviour.KillOnDestroy);
            s.Append(groupeCarte.DOFade(1f, UI2Motion.DureeClaire(0.22f)).SetEase(Ease.OutQuart));
            s.Join(carte.DOScale(echelleDeLaCarte, UI2Motion.DureeClaire(0.22f)).SetEase(Ease.OutBack));
            entree = s;
        }

        /// <summary>
        /// Le mot bascule sur place : un titre déjà affiché grossit et s'efface, puis le mot suivant revient et
        /// s'installe. La carte se réajuste sur le nouveau mot.
        /// </summary>
        void JouerLaBascule(string mot)
        {
            // Any earlier flip is killed first, so two sequences never drive the same title.
            bascule = UI2Motion.Tuer(bascule);
            RectTransform rect = titre.rectTransform;
            float d = UI2Motion.DureeClaire(0.12f);
            Sequence s = DOTween.Sequence().SetUpdate(true).SetLink(gameObject, LinkBehaviour.KillOnDestroy);
            s.Append(rect.DOScale(UI2Motion.EchelleClaire(1.12f), d).SetEase(Ease.InQuad));
            s.Join(DOTween.To(() => titre.alpha, (float a) => titre.alpha = a, 0f, d).SetEase(Ease.InQuad));
            // At the midpoint, with the title invisible, the text is swapped and the card is
            // refitted to the new word.
            s.AppendCallback(() =>
            {
                titre.text = mot;
                rect.localScale = Vector3.one * UI2Motion.EchelleClaire(0.88f);
                AjusterLaCarte();
            });
            s.Append(rect.DOScale(1f, d).SetEase(Ease.OutQuart));
            s.Join(DOTween.To(() => titre.alpha, (float a) => titre.alpha = a, 1f, d).SetEase(Ease.OutQuart));
            // The final state is reapplied explicitly, so the title ends at full alpha and unit
            // scale whatever the eased values reached.
            s.OnComplete(() =>
            {
                titre.text = mot;
                titre.alpha = 1f;
                rect.localScale = Vector3.one;
            });
            bascule = s;
        }

        #endregion

        #region Glyphes

        Sprite GlypheDe(string nom)
        {
            if (string.IsNullOrEmpty(nom) || nomsDeGlyphes == null || spritesDeGlyphes == null) return null;
            // Same pairing rule as the title art: the first matching name wins, and an unknown
            // name gives a null sprite, which hides the glyph.
            for (int i = 0; i < nomsDeGlyphes.Length && i < spritesDeGlyphes.Length; i++)
                if (string.Equals(nomsDeGlyphes[i], nom, System.StringComparison.Ordinal))
                    return spritesDeGlyphes[i];
            return null;
        }

        #endregion
    }
}
