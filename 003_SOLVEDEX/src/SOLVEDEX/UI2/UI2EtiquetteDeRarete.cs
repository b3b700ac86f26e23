/*
 * Colors and lays out a rarity tag made of a background Image, an optional direct child Image
 * named "Glyphe" and a TMP label. Peindre picks colors from the rank. A positive rank disables the
 * background, shows the glyph with a shape material for that rank and turns the label into
 * lowercase small caps. Rank zero or below keeps a filled chip. The disabled background is the
 * state that EstEnTexte reads later, so Composer and TenirLaHauteur drop side padding for those
 * tags. PoserLeRang resolves the localized term, calls Peindre, then calls Composer, which
 * measures the label and places the glyph and text left to right.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SOLVEDEX.UI2;

namespace SOLVEDEX.UI2
{
    public static class UI2EtiquetteDeRarete
    {
        public enum Variante
        {
            Pleine = 0,
            Claire = 1,
        }

        public const string MateriauDuLosange = "UI2Glyphe_Losange";
        public const string MateriauDuCercle = "UI2Glyphe_Cercle";
        public const string MateriauDuTriangle = "UI2Glyphe_Triangle";
        public const string MateriauDeLEtoile4 = "UI2Glyphe_Etoile4";
        public const string MateriauDeLEtoile5 = "UI2Glyphe_Etoile5";
        /// <summary>
        /// Target cap height in font-size units. CorpsPourLEncreMinimale divides it by the font's
        /// cap-line ratio to get the smallest font size whose capitals reach it.
        /// </summary>
        public const float EncreMinimale = 18f;

        /// <summary>
        /// Only ranks 1, 3, 4 and 5 get their own shape. Rank 2, zero, negatives and anything above
        /// 5 fall back to the diamond.
        /// </summary>
        public static string MateriauDeLaForme(int rang)
        {
            switch (rang)
            {
                case 1: return MateriauDuCercle;
                case 3: return MateriauDuTriangle;
                case 4: return MateriauDeLEtoile4;
                case 5: return MateriauDeLEtoile5;
                default: return MateriauDuLosange;
            }
        }

        /// <summary>
        /// Maps a shape material name to a float code: circle 5, triangle 6, four-point star 7,
        /// five-point star 8. The diamond, unknown names and null all give 0.
        /// </summary>
        public static float FormeDuMateriau(string materiau)
        {
            switch (materiau)
            {
                case MateriauDuCercle: return 5f;
                case MateriauDuTriangle: return 6f;
                case MateriauDeLEtoile4: return 7f;
                case MateriauDeLEtoile5: return 8f;
                default: return 0f;
            }
        }

        /// <summary>
        /// The shared material is looked up again on every access and is not cached here.
        /// </summary>
        public static Material Losange { get { return UI2Surface.MateriauPartage(MateriauDuLosange); } }

        /// <summary>
        /// Later steps depend on how this first step sets the background's enabled flag, because
        /// EstEnTexte treats a disabled background as a text-only tag.
        /// </summary>
        public static void Peindre(Image fond, TMP_Text mot, int rang, Variante variante = Variante.Pleine)
        {
            Color fondRarete;
            Color encre;
            // Positive ranks are drawn as colored text with no chip, so the background is made
            // fully transparent as well as disabled.
            if (rang > 0)
            {
                encre = UI2Clair.RareteTexte.De(rang);
                fondRarete = Color.clear;
            }
            else if (variante == Variante.Claire)
            {
                fondRarete = UI2Clair.Boutique161.OffreEtiquetteFond;
                encre = UI2Clair.Boutique161.EncreDeLEtiquette(rang);
            }
            else
            {
                var swatch = UI2CarteBoutique.CouleurDeRarete(rang);
                fondRarete = UI2Clair.Rarete.FondDuChip(swatch);
                encre = UI2Clair.Rarete.EncreDuChip(swatch);
            }

            if (fond != null)
            {
                fond.color = fondRarete;
                // The background is enabled only for rank <= 0. The comparison avoids writing the
                // property when it already matches.
                if (fond.enabled != (rang <= 0)) fond.enabled = rang <= 0;
                // Text-only tags lose all layout padding so the word sits flush with the tag's
                // edges.
                if (rang > 0) LaisserLeJour(fond.transform);
            }
            if (mot != null)
            {
                mot.color = encre;
                if (rang > 0) EnPetitesCapitales(mot);
            }

            var glyphe = fond != null ? GlypheDe(fond.transform) : null;
            if (glyphe != null)
            {
                glyphe.color = encre;

                if (glyphe.gameObject.activeSelf != (rang > 0)) glyphe.gameObject.SetActive(rang > 0);
                // A shape material is applied only to sprite-less glyphs, so a glyph with a sprite
                // keeps its own look. It is also skipped when the shared material lookup returns
                // null.
                if (rang > 0 && glyphe.sprite == null)
                {
                    var half = UI2Surface.MateriauPartage(MateriauDeLaForme(rang));
                    if (half != null && glyphe.material != half) glyphe.material = half;
                }
            }
        }

        /// <summary>
        /// Always gives the filled chip look whatever the rank, and forces the background on.
        /// Unlike Peindre, it leaves the glyph's active state and material untouched.
        /// </summary>
        public static void PeindreLaPilule(Image fond, TMP_Text mot, int rang)
        {
            var swatch = UI2CarteBoutique.CouleurDeRarete(rang);
            var encre = UI2Clair.Rarete.EncreDuChip(swatch);

            if (fond != null) { fond.color = UI2Clair.Rarete.FondDuChip(swatch); if (!fond.enabled) fond.enabled = true; }
            if (mot != null) mot.color = encre;

            var glyphe = fond != null ? GlypheDe(fond.transform) : null;
            if (glyphe != null) glyphe.color = encre;
        }

        public static Color CouleurDuNom(int rang)
        {
            return UI2Clair.RareteTexte.De(rang);
        }

        /// <summary>
        /// Ranks below 1 only hide the tag and return, so the label keeps its old text and colors.
        /// </summary>
        public static void PoserLeRang(Image etiquette, TMP_Text mot, int rang, string langue, float hauteur)
        {
            if (etiquette == null) return;

            bool visible = rang >= 1;
            if (etiquette.gameObject.activeSelf != visible) etiquette.gameObject.SetActive(visible);
            if (!visible || mot == null) return;

            var nom = UI2Strings.Resolve(UI2Boutique.TermeDeRarete(rang), langue, string.Empty)
                .ToUpper(CultureInfo.InvariantCulture);
            // The term is uppercased here, then Peindre (rank >= 1 at this point) lowercases it
            // and sets small caps, so it ends up shown as small capitals.
            if (!string.Equals(mot.text, nom, StringComparison.Ordinal)) mot.text = nom;

            Peindre(etiquette, mot, rang, Variante.Pleine);
            // A zero max width and zero minimum font size mean Composer only sizes and places the
            // parts and never shrinks the text.
            Composer(etiquette.rectTransform, mot, hauteur, 0f, 0f);
        }

        public static void PeindreLeNom(TMP_Text nom, int rang)
        {
            if (nom != null) nom.color = CouleurDuNom(rang);
        }

        /// <summary>
        /// Only an existing, disabled Image counts as text-only. A tag with no Image, or a null
        /// tag, returns false.
        /// </summary>
        public static bool EstEnTexte(Transform etiquette)
        {
            var fond = etiquette != null ? etiquette.GetComponent<Image>() : null;
            return fond != null && !fond.enabled;
        }

        public static void EnPetitesCapitales(TMP_Text mot)
        {
            // Clears both forced-case flags and adds SmallCaps, keeping all other style bits.
            const FontStyles capitales = FontStyles.LowerCase | FontStyles.UpperCase;
            var sansCapitales = (mot.fontStyle & ~capitales) | FontStyles.SmallCaps;
            if (mot.fontStyle != sansCapitales) mot.fontStyle = sansCapitales;

            // Les petites capitales d'une police sont plus petites que les
            // majuscules, si bien qu'un corps de l'ecran tombe sous le seuil de
            // lisibilite : on le releve juste ce qu'il faut a la police qu'on vient
            // de mettre, et seulement la ou un corps se paie de place.
            float plancher = PlancherDuPc(mot) ? CorpsPourLEncreMinimale(mot) : 0f;
            // The floor only raises the size and never lowers it. A plancher of 0 leaves any size
            // unchanged.
            if (mot.fontSize < plancher) mot.fontSize = plancher;

            // Small caps turn only lowercase letters into small capitals, hence the lowercasing.
            // Null or empty text is left as is.
            var casse = string.IsNullOrEmpty(mot.text) ? mot.text : mot.text.ToLowerInvariant();
            if (!string.Equals(casse, mot.text, StringComparison.Ordinal)) mot.text = casse;
        }

        /// <summary>
        /// The floor applies only on a non-compact device and only when the component is not a
        /// compact variant.
        /// </summary>
        public static bool PlancherDuPc(Component mot)
        {
            return mot != null && !UI2Appareil.EstCompact && !UI2VarianteCompacte.EstUneVariante(mot);
        }

        /// <summary>
        /// Example: capLine 70 at pointSize 100 gives a ratio of 0.7, and small caps scale it by
        /// 0.8. That makes 18 / 0.56 = 32.14, which is rounded up to 33.
        /// </summary>
        public static float CorpsPourLEncreMinimale(TMP_Text mot)
        {
            if (mot == null) return 0f;

            var police = mot.font;
            // Falls back to 0.7 when the font or its metrics are missing or not positive.
            float capline = police != null && police.faceInfo.pointSize > 0f && police.faceInfo.capLine > 0f
                ? police.faceInfo.capLine / police.faceInfo.pointSize
                : 0.7f;
            float cap = (mot.fontStyle & FontStyles.SmallCaps) != 0 ? 0.8f : 1f;
            return Mathf.Ceil(EncreMinimale / (capline * cap));
        }

        /// <summary>
        /// Writes the padding only when some side is non-zero.
        /// </summary>
        static void LaisserLeJour(Transform etiquette)
        {
            var layout = etiquette.GetComponent<HorizontalLayoutGroup>();
            if (layout != null && (layout.padding.left != 0 || layout.padding.right != 0 || layout.padding.top != 0 || layout.padding.bottom != 0))
                layout.padding = new RectOffset(0, 0, 0, 0);
        }

        /// <summary>
        /// Transform.Find with a plain name searches direct children only.
        /// </summary>
        public static Image GlypheDe(Transform etiquette)
        {
            var glyphe = etiquette != null ? etiquette.Find("Glyphe") : null;
            return glyphe != null ? glyphe.GetComponent<Image>() : null;
        }

        /// <summary>
        /// Returns false when an argument is null or the glyph is already sprite-less with this
        /// material. Otherwise it strips the sprite and returns true.
        /// </summary>
        public static bool FaireUnLosange(Image glyphe, Material losange)
        {
            if (glyphe == null || losange == null || (glyphe.sprite == null && glyphe.material == losange)) return false;

            glyphe.sprite = null;
            glyphe.material = losange;
            glyphe.preserveAspect = false;
            glyphe.raycastTarget = false;
            return true;
        }

        /// <summary>
        /// Both this and Montee call HauteurDeLaPastille with null as the second argument. This one
        /// keeps the returned height, Montee keeps the out value.
        /// </summary>
        public static float HauteurMin(TMP_Text mot)
        {
            if (mot == null) return 0f;
            float montee;
            return UI2CarteDeVitrine.HauteurDeLaPastille(mot, null, out montee);
        }

        public static float Montee(TMP_Text mot)
        {
            float montee = 0f;
            if (mot != null) UI2CarteDeVitrine.HauteurDeLaPastille(mot, null, out montee);
            return montee;
        }

        /// <summary>
        /// Example: wanted 20 with a text minimum of 24 gives 24, so the padding is Jour(24) = 12
        /// and the glyph side is 13.
        /// </summary>
        public static float TenirLaHauteur(RectTransform etiquette, TMP_Text mot, float hauteurVoulue)
        {
            if (etiquette == null || mot == null) return hauteurVoulue;
            float hauteur = Mathf.Max(hauteurVoulue, HauteurMin(mot));

            // Text is aligned on the cap line, matching Composer.
            if (mot.alignment != TextAlignmentOptions.Capline) mot.alignment = TextAlignmentOptions.Capline;

            var layout = etiquette.GetComponent<HorizontalLayoutGroup>();
            if (layout != null)
            {
                // Side padding only. Vertical padding is always zero, and text-only tags get none
                // at all.
                int padding = EstEnTexte(etiquette) ? 0 : (int)Jour(hauteur);
                if (layout.padding.left != padding || layout.padding.right != padding || layout.padding.top != 0 || layout.padding.bottom != 0)
                    layout.padding = new RectOffset(padding, padding, 0, 0);
            }

            var contrainte = etiquette.GetComponent<LayoutElement>();
            if (contrainte != null)
            {
                // Constraints that are already positive are only raised, never lowered. Unset (0)
                // ones stay unset.
                if (contrainte.preferredHeight > 0f && contrainte.preferredHeight < hauteur) contrainte.preferredHeight = hauteur;
                if (contrainte.minHeight > 0f && contrainte.minHeight < hauteur) contrainte.minHeight = hauteur;
            }

            // sizeDelta.y is the real height only when the vertical anchors coincide. Stretched
            // tags are left alone.
            if (Mathf.Approximately(etiquette.anchorMin.y, etiquette.anchorMax.y) && etiquette.sizeDelta.y < hauteur)
                etiquette.sizeDelta = new Vector2(etiquette.sizeDelta.x, hauteur);

            TenirLeLosange(etiquette, hauteur);
            return hauteur;
        }

        /// <summary>
        /// Unlike the tag height, the glyph is set exactly to the computed square, shrinking it if
        /// needed. A 0.01 tolerance avoids rewriting equal values.
        /// </summary>
        public static void TenirLeLosange(RectTransform etiquette, float hauteur)
        {
            var glyphe = GlypheDe(etiquette);
            if (glyphe == null || hauteur <= 0f) return;

            float cote = CoteDuLosange(hauteur);
            var rt = glyphe.rectTransform;
            if (Mathf.Abs(rt.sizeDelta.x - cote) > 0.01f || Mathf.Abs(rt.sizeDelta.y - cote) > 0.01f)
                rt.sizeDelta = new Vector2(cote, cote);

            var contrainte = glyphe.GetComponent<LayoutElement>();
            if (contrainte != null && (Mathf.Abs(contrainte.preferredWidth - cote) > 0.01f || Mathf.Abs(contrainte.preferredHeight - cote) > 0.01f || Mathf.Abs(contrainte.minWidth - cote) > 0.01f || Mathf.Abs(contrainte.minHeight - cote) > 0.01f))
            {
                contrainte.minWidth = contrainte.preferredWidth = cote;
                contrainte.minHeight = contrainte.preferredHeight = cote;
            }
        }

        /// <summary>
        /// Half the height, capped at 16. Height 20 gives 10, and height 40 gives 20, which is
        /// capped to 16. Mathf.Round sends .5 to the even number, so 25 gives 12.
        /// </summary>
        public static float Jour(float hauteur)
        {
            float jour = Mathf.Round(0.5f * hauteur);
            return Mathf.Min(jour, 16f);
        }

        /// <summary>
        /// 55% of the height, rounded. For example, 24 gives 13.2, which becomes 13.
        /// </summary>
        public static float CoteDuLosange(float hauteur)
        {
            return Mathf.Round(0.55f * hauteur);
        }

        /// <summary>
        /// Non-compact or null text gives 14. Otherwise the result is 17 divided by the product of
        /// vertical scales, never below 14. A product of 0.5 gives 34, and a product of 2 gives 14.
        /// </summary>
        public static float CorpsMin(TMP_Text mot, Transform racine, bool compact)
        {
            if (!compact || mot == null) return 14f;
            float scaleVisuel = 1f;
            // Multiplies the vertical scales from the text up to racine inclusive, or up to the
            // scene root if racine is not an ancestor. Near-zero scales count as 1.
            for (var t = mot.transform; t != null; t = t.parent)
            {
                scaleVisuel *= Mathf.Abs(t.localScale.y) > 0.0001f ? Mathf.Abs(t.localScale.y) : 1f;
                if (t == racine) break;
            }
            return Mathf.Max(14f, 17f / scaleVisuel);
        }

        /// <summary>
        /// Returns the final tag size, also written to sizeDelta and to any LayoutElement. Fitting
        /// only happens when largeurMax &gt; 0, in this order: narrower letter spacing, smaller
        /// side padding, smaller font, then (with adapter) two lines, and without adapter dropping
        /// the word beside a visible glyph.
        /// </summary>
        public static Vector2 Composer(RectTransform etiquette, TMP_Text mot, float hauteur, float largeurMax = 0f, float corpsMin = 0f, bool adapter = false, bool glypheSeul = false)
        {
            if (etiquette == null) return Vector2.zero;

            var glyphe = GlypheDe(etiquette);
            bool afficheGlyphe = glyphe != null && glyphe.gameObject.activeSelf;
            bool enTexte = EstEnTexte(etiquette);
            float largeurMot = 0f;
            float retrait = -1f;
            bool surDeuxLignes = false;
            float hauteurDeuxLignes = 0f;
            bool afficheMot = mot != null;
            if (mot != null)
            {
                // Auto-size and wrapping are turned off so single-line measurements match what is
                // drawn.
                mot.enableAutoSizing = false;
                mot.enableWordWrapping = false;
                mot.alignment = TextAlignmentOptions.Capline;
                mot.margin = Vector4.zero;

                float largeur = MesurerLeMot(mot);
                float hauteurVoulue = Mathf.Max(hauteur, HauteurMin(mot));
                float jourLong = enTexte ? 0f : Jour(hauteurVoulue);
                // A visible glyph takes its side plus an 8-unit gap before the word.
                float encombrementGlyphe = afficheGlyphe ? CoteDuLosange(hauteurVoulue) + 8f : 0f;

                // glypheSeul hides the word whenever the glyph is showing.
                if (glypheSeul && afficheGlyphe)
                {
                    afficheMot = false;
                }
                else if (largeurMax > 0f)
                {
                    float largeurDuMot = largeurMax - 2f * jourLong - encombrementGlyphe;
                    // Letter spacing drops by 1 per step, re-measuring each time, until the word
                    // fits or the spacing reaches 0.
                    while (largeur > largeurDuMot && largeurDuMot > 0f && mot.characterSpacing > 0f)
                    {
                        mot.characterSpacing = Mathf.Max(0f, mot.characterSpacing - 1f);
                        largeur = MesurerLeMot(mot);
                    }
                    // Example: padding 16 with 10 units of overflow gives jourMin = max(8, 16 - 5)
                    // = 11, which frees 10 units. Padding never goes below 8.
                    if (largeur > largeurDuMot && largeurDuMot > 0f && jourLong > 8f)
                    {
                        float jourMin = Mathf.Max(8f, jourLong - Mathf.Ceil((largeur - largeurDuMot) * 0.5f));
                        largeurDuMot += 2f * (jourLong - jourMin);
                        retrait = jourMin;
                    }
                    if (largeur > largeurDuMot && largeurDuMot > 0f)
                    {
                        // Example: size 20 with width 120 and 90 available gives floor(15) = 15,
                        // but never less than corpsMin, or 14 when corpsMin is 0.
                        mot.fontSize = Mathf.Max(corpsMin > 0f ? corpsMin : 14f, Mathf.Floor(mot.fontSize * largeurDuMot / largeur));
                        largeur = MesurerLeMot(mot);
                    }
                    // adapter accepts a narrower padding of 8 and a break at one space, and then
                    // lets the tag exceed largeurMax.
                    if (adapter && largeur > largeurDuMot && largeurDuMot > 0f)
                    {
                        hauteurVoulue = Mathf.Max(hauteur, HauteurMin(mot));
                        float jourMixte = enTexte ? 0f : 8f;
                        float largeurRepliable = largeurMax - 2f * jourMixte - encombrementGlyphe;
                        float coupureNaturelle = MeilleureCoupure(mot);
                        // The word fits on one line with 8-unit padding. Padding is then split
                        // evenly from the space left, capped at the normal padding.
                        if (largeur <= largeurRepliable)
                        {
                            retrait = Mathf.Min(jourLong, Mathf.Floor((largeurMax - encombrementGlyphe - largeur) * 0.5f));
                        }
                        else if (coupureNaturelle <= largeurRepliable)
                        {
                            // The wider half at the best space fits, so the label wraps and its
                            // width becomes that half's width.
                            surDeuxLignes = true;
                            largeur = coupureNaturelle;
                            retrait = Mathf.Min(jourLong, Mathf.Floor((largeurMax - encombrementGlyphe - coupureNaturelle) * 0.5f));
                        }
                        else
                        {
                            // Nothing fits. The label still wraps if breaking makes it narrower,
                            // and it keeps the minimum padding.
                            surDeuxLignes = coupureNaturelle < largeur;
                            largeur = Mathf.Min(largeur, coupureNaturelle);
                            retrait = jourMixte;
                        }

                        if (surDeuxLignes)
                        {
                            // The extra height is the wrapped height minus the single-line height.
                            // It is added to the tag height below.
                            var annonce = mot.GetPreferredValues(mot.text, 0f, 0f).y;
                            mot.enableWordWrapping = true;
                            mot.alignment = TextAlignmentOptions.Center;
                            hauteurDeuxLignes = Mathf.Max(0f, mot.GetPreferredValues(mot.text, largeur + 1f, 0f).y - annonce);
                        }
                    }
                    else if (!adapter && largeur > largeurDuMot && largeurDuMot > 0f && afficheGlyphe)
                    {
                        // Without adapter, a word that still overflows is hidden whenever the
                        // glyph can show the rank alone.
                        afficheMot = false;
                    }
                }

                largeurMot = afficheMot ? largeur : 0f;
                if (mot.gameObject.activeSelf != afficheMot) mot.gameObject.SetActive(afficheMot);
            }

            // HauteurMin returns 0 for null text, so a tag without a label keeps the given height.
            hauteur = Mathf.Max(hauteur, HauteurMin(mot) + hauteurDeuxLignes);
            // A retrait of -1 means no fitting step picked a padding, so the normal padding
            // applies.
            float jourGauche = retrait >= 0f ? retrait : enTexte ? 0f : Jour(hauteur);
            float cote = afficheGlyphe ? CoteDuLosange(hauteur) : 0f;

            float y = 0f;
            float x = jourGauche;
            if (afficheGlyphe)
            {
                var rt = glyphe.rectTransform;
                rt.anchorMax = rt.anchorMin = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.sizeDelta = new Vector2(cote, cote);
                rt.anchoredPosition = new Vector2(x, y);
                x += cote;
                if (afficheMot) x += 8f;
            }

            if (mot != null && afficheMot)
            {
                var rt = mot.rectTransform;
                rt.anchorMin = new Vector2(0f, 0f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.sizeDelta = new Vector2(largeurMot + 1f, 0f);
                rt.anchoredPosition = new Vector2(x, y);
                x += largeurMot;
            }

            // The right padding mirrors the left. Text-only tags with a word get one extra unit.
            float largeurEtiquette = x + jourGauche + (enTexte && afficheMot ? 1f : 0f);
            var taille = new Vector2(Mathf.Ceil(largeurEtiquette), hauteur);
            // Only the non-adapting path is clamped to largeurMax.
            if (largeurMax > 0f && !adapter)
                taille.x = Mathf.Min(taille.x, largeurMax);
            etiquette.sizeDelta = taille;

            // Unlike TenirLaHauteur, this overwrites the preferred size outright.
            var contrainte = etiquette.GetComponent<LayoutElement>();
            if (contrainte != null)
            {
                contrainte.preferredWidth = taille.x;
                contrainte.preferredHeight = taille.y;
            }
            return taille;
        }

        /// <summary>
        /// Unwrapped single-line width, rounded up. Empty or null text gives 0.
        /// </summary>
        static float MesurerLeMot(TMP_Text mot)
        {
            return string.IsNullOrEmpty(mot.text) ? 0f : Mathf.Ceil(mot.GetPreferredValues(mot.text, 0f, 0f).x);
        }

        /// <summary>
        /// For each inner space, the text is split there and the wider half is kept. The result is
        /// the smallest such width. It is float.MaxValue when there is no usable space, so every
        /// fit test fails.
        /// </summary>
        static float MeilleureCoupure(TMP_Text mot)
        {
            var texte = mot.text;
            float meilleure = float.MaxValue;
            if (string.IsNullOrEmpty(texte)) return meilleure;
            // A space at the very first or last character ends the scan.
            for (int espace = texte.IndexOf(' '); espace > 0 && espace < texte.Length - 1; espace = texte.IndexOf(' ', espace + 1))
            {
                float premiere = Mathf.Ceil(mot.GetPreferredValues(texte.Substring(0, espace).TrimEnd(), 0f, 0f).x);
                float seconde = Mathf.Ceil(mot.GetPreferredValues(texte.Substring(espace + 1).TrimStart(), 0f, 0f).x);
                meilleure = Mathf.Min(meilleure, Mathf.Max(premiere, seconde));
            }
            return meilleure;
        }
    }
}
