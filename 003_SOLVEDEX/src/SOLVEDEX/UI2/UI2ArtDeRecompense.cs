/*
 * Shows one reward inside a UI slot, choosing how to draw it from the reward kind. Poser and
 * PoserUnePieceDeStudio first build a signature string from every input. They return at once when
 * it matches the last one drawn; otherwise they hide all pieces and hand off to a renderer:
 * portrait, banner, title (plate, single line or two-line pill), image, emote bubble, aura
 * material, or the fallback disc and glyph. Child objects are created lazily on first use and then
 * only switched on and off. Asynchronous loads receive callbacks that compare the captured
 * signature with `demande`, so a result that arrives after a newer request is dropped. Static
 * dictionaries cache each reward's dominant colour and particle palette, keyed by its address.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Recompenses;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Assurer looks up the component with GetComponent and adds one only if none is found, so a
    /// single instance per host is what it expects to find.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2ArtDeRecompense : MonoBehaviour
    {
        public const string Tag = "UI2_ART_RECOMPENSE";
        /// <summary>
        /// Localisation term for the sample name shown on the title plate when no player name is
        /// set, with "Player" as the last resort.
        /// </summary>
        public const string TermePseudoDExemple = "ui2_boutique_pseudo_exemple";

        /// <summary>
        /// Number of background images at the front of piecesDeMatiere, indices 0 to 3; star pairs
        /// start after them. With three stars the array holds 4 + 3 × 2 = 10 images.
        /// </summary>
        private const int PiecesDeFond = 4;
        /// <summary>
        /// Soft glow sprite used for every background piece of the aura material and for each
        /// star's halo.
        /// </summary>
        public const string SpriteDeLueur = "UI2_Art_LueurDouce";
        /// <summary>
        /// Star sprite for the aura material's stars, also used as the fallback glyph for the
        /// spawn_effect family.
        /// </summary>
        public const string SpriteDEtoile = "UI2_IcoClair_EtoileQuatre";
        /// <summary>
        /// Glyph shown on an explicitly empty slot whose family does not treat emptiness as an
        /// object.
        /// </summary>
        public const string GlypheDuVide = "UI2_IcoClair_Prohibit";
        public const string GlypheDuBoomerangDOrigine = "UI2_IcoClair_Boomerang";
        public const string PieceDeCredits = "UI2_Art_MonnaieCristalViolet";
        public const string PieceDeBaps = "UI2_Art_MonnaieOr";

        /// <summary>
        /// Runtime references only; nothing here survives serialization, so each is rebuilt by
        /// Assurer, Racine or the lazy creators after a reload.
        /// </summary>
        [NonSerialized] private RectTransform racine;
        [NonSerialized] private TMP_FontAsset police;
        /// <summary>
        /// Fallback pieces: the disc sits first among root's children, the halo just above it, and
        /// the glyph is moved last so it draws over both. Created by PrecreerLesPieces or on first
        /// use.
        /// </summary>
        [NonSerialized] private Image disque;
        [NonSerialized] private Image halo;
        [NonSerialized] private Image glyphe;
        [NonSerialized] private Image image;
        /// <summary>
        /// Per-kind host transforms, made by Hote on first use and hidden by Eteindre between
        /// requests.
        /// </summary>
        [NonSerialized] private RectTransform hotePortrait;
        [NonSerialized] private RectTransform hoteBanniere;
        [NonSerialized] private RectTransform hoteTitre;
        [NonSerialized] private RectTransform hoteTitreDeuxLignes;
        /// <summary>
        /// The two-line title pieces are always created together, so checking fondTitreDeuxLignes
        /// for null is enough to know all four exist.
        /// </summary>
        [NonSerialized] private Image fondTitreDeuxLignes;
        [NonSerialized] private UI2CalqueAnime bordTitreDeuxLignes;
        [NonSerialized] private Image couronneTitreDeuxLignes;
        [NonSerialized] private TextMeshProUGUI texteTitreDeuxLignes;
        [NonSerialized] private Image bulle;
        [NonSerialized] private TextMeshProUGUI texteBulle;

        /// <summary>
        /// Title plate for large cards, built once when a title first fits on a plate.
        /// </summary>
        [NonSerialized] private UI2CartePlaque plaqueDeTitre;
        [NonSerialized] private RectTransform matiere;
        /// <summary>
        /// Images of the aura scene, laid out as four background pieces followed by a glow and a
        /// star for each entry of MatiereEtoiles.
        /// </summary>
        [NonSerialized] private Image[] piecesDeMatiere;

        /// <summary>
        /// Inputs of what is currently drawn; an equal signature makes Poser return without
        /// redrawing.
        /// </summary>
        [NonSerialized] private string signature;
        /// <summary>
        /// The request that async callbacks must still match. It is set to the same string as
        /// signature, and Vider nulls it, so callbacks still pending from earlier requests do
        /// nothing.
        /// </summary>
        [NonSerialized] private string demande;

        // ===================== API =================================

        // Vrai sur les grandes cartes qui ont de la place : le titre se pose
        // alors sur une plaque de pseudo. Sur une case, on garde le titre seul.
        public bool SurGrandeCarte { get; set; }

        // Plancher de taille pour le corps du titre, en pixels de mise en page.
        // 0 laisse le reglage normal.
        public float CorpsMinDuTitre { get; set; }

        // La recompense affichee ici et sa cle.
        public string Kind { get; private set; }
        /// <summary>
        /// The reward key last passed to Poser or the studio id, cleared by Vider.
        /// </summary>
        public string Cle { get; private set; }

        // L'echelle a donner a un titre monte dans une carte de « rect » pour
        // qu'il ait la taille de la vignette. Vaut 1 quand une des tailles
        // n'est pas encore connue.
        public static float EchelleDuTitre(Rect r)
        {
            // Reference size is the tile width minus 32, capped at 156. Example: a 200-wide tile
            // gives 156; a 120×80 rect gives side 80 and a scale of 80 / 156 ≈ 0.51.
            var reference = Mathf.Min(UI2Clair.CarteDeJoueur.EditeurTuile.x - 32f, 156f);
            var cote = Mathf.Min(r.width, r.height);
            // Written as !(x > 1) so an unknown size, 0, or NaN all fall back to a scale of 1.
            if (!(reference > 1f) || !(cote > 1f)) return 1f;
            // The scale is kept between 0.38 and 1.8 so a title never shrinks or grows beyond
            // those limits.
            return Mathf.Clamp(cote / reference, 0.38f, 1.8f);
        }

        /// <summary>
        /// Returns null for a null host. It reuses an existing component or adds one, and sets
        /// racine to the host. The font is replaced only when a non-null one is passed, so a later
        /// call without a font keeps the earlier one.
        /// </summary>
        public static UI2ArtDeRecompense Assurer(RectTransform hote, TMP_FontAsset policeDuKit)
        {
            if (hote == null) return null;
            var art = hote.GetComponent<UI2ArtDeRecompense>();
            if (art == null) art = hote.gameObject.AddComponent<UI2ArtDeRecompense>();
            art.racine = hote;
            if (policeDuKit != null) art.police = policeDuKit;
            return art;
        }

        // Affiche une piece de la forme choisie, si elle est prete, sinon le
        // repli visuel (disque teinte de la rarete + glyphe propre au kind).
        //
        // `aucune` vrai = le slot est vide explicitement : disque neutre et
        // glyphe du vide.
        //
        // `carte` sert, pour icone et cadre, a montrer le portrait complet.
        public void Poser(string kind, string cle, string forme, int rang, bool aucune, UI2CarteDeJoueur carte, float dephasage, string langue)
        {
            // Every input that changes the output goes into the key, including the card's own
            // signature. CorpsMinDuTitre is appended only when positive and formatted with the
            // invariant culture, so the decimal separator does not depend on the locale.
            var sig = kind + "|" + cle + "|" + forme + "|" + rang + "|" + aucune + "|"
                    + carte.Signature + "|" + langue + "|" + SurGrandeCarte
                    + (CorpsMinDuTitre > 0f ? "|" + CorpsMinDuTitre.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
            // A repeat call with identical inputs leaves the current pieces and any pending load
            // untouched.
            if (string.Equals(sig, signature, StringComparison.Ordinal)) return;   // deja a jour
            signature = sig;
            Kind = kind;
            Cle = cle;
            // demande is updated before anything is drawn, so callbacks from the previous request
            // stop matching. Eteindre then hides every piece so each branch starts from an empty
            // slot.
            demande = sig;
            Eteindre();

            // Rien sur le slot : disque neutre + glyphe du vide.
            if (aucune) { PoserLeDisque(UI2Clair.Teinte, 0, false); PoserLeGlyphe(GlypheDuVideDe(kind), UI2Clair.EncreDouce); return; }

            // Each kind returns from its own branch. Kinds not listed, including aura and
            // boomerang, go to PoserUnEffet.
            switch (kind)
            {
                // An icon is shown with the card's default frame around it, so the preview matches
                // how it would look on the player's card.
                case "icon": PoserLePortrait(cle, carte.AvecDefauts().cadre, dephasage); return;
                // A frame is shown around the card's default icon, the mirror of the icon case.
                case "frame": PoserLePortrait(carte.AvecDefauts().icone, cle, dephasage); return;
                case "banner": PoserLaBanniere(cle, dephasage); return;
                case "title":
                    // Sur une grande carte, le titre se pose sur une plaque de
                    // pseudo ; a defaut de place, il reste seul.
                    if (SurGrandeCarte && PoserLeTitreSurUnePlaque(cle, carte, langue)) return;
                    // Reached when the slot is not a large card, or when the plate refused a slot
                    // narrower than 300.
                    PoserLeTitre(cle, carte.palette); return;
                // Medals and palettes load the "256" image variant and fall back to their own
                // family glyph.
                case "medal": PoserUneImage(kind, cle, "256", kind, rang); return;
                case "palette": PoserUneImage(kind, cle, "256", kind, rang); return;   // pastille
                case "emote": PoserUneEmote(cle, forme, rang, langue); return;
                // Aura, boomerang and other effects are drawn as a disc tinted by the prefab's
                // colour, or by a special route for auras on large cards and boomerangs with a
                // disc.
                default: PoserUnEffet(kind, cle, rang); return;
            }
        }

        // Une pièce du studio (visage, accessoire d'ambiance) : son portrait si
        // le pack est posé, sa mini-scène rendue sinon, le disque et son glyphe
        // pour la pièce que rien ne porte.
        public void PoserUnePieceDeStudio(string id, string emplacement, int rang)
        {
            // The 3D mini-scene is used only when the id is a studio piece and the studio reports
            // it can render it.
            var avec3D = UI2StudioDeMiniatures.EstUnePieceDeStudio(id)
                         && UI2StudioDeMiniatures.SaitRendre(id, HatType.None);
            // The studio version is part of the key, so a new portrait pack forces a redraw even
            // for the same id and rank.
            var sig = "studio|" + id + "|" + rang + "|" + UI2PiecesDeStudio.Version
                      + (avec3D ? "|3d" : string.Empty);
            if (string.Equals(sig, signature, StringComparison.Ordinal)) return;
            signature = sig;
            Kind = "studio";
            Cle = id;
            demande = sig;
            Eteindre();

            // A portrait arriving later replaces whatever fallback is shown: it hides the disc and
            // glyph and lets the mini-scene adjust its fallback on the image. The `this != null`
            // test uses Unity's destroyed-object check.
            var portrait = UI2PiecesDeStudio.Portrait(
                id, sprite => { if (this != null && sprite != null && string.Equals(demande, sig, StringComparison.Ordinal)) { MontrerLImage(sprite, 0.92f); UI2MiniScene.AccorderLeRepli(image); Allumer(disque, false); Allumer(glyphe, false); } });
            // With a ready portrait, the 3D mini-scene, when available, is attached to the same
            // image.
            if (portrait != null) { MontrerLImage(portrait, 0.92f); if (avec3D) PoserLaMiniSceneDeStudio(id); return; }

            // Without a portrait, the disc takes the rarity colour, treating rank 0 as 1, and gets
            // a halo from rank 4 up.
            PoserLeDisque(UI2Clair.Rarete.De(Mathf.Max(1, rang)), rang, rang >= 4);
            // For a 3D piece the image is activated but made fully transparent, so only the
            // mini-scene renders over the disc and no glyph is shown.
            if (avec3D) { MontrerLImage(null, 0.92f); image.color = Color.clear; PoserLaMiniSceneDeStudio(id); }
            else PoserLeGlyphe(GlypheDEmplacement(emplacement), Color.white);
        }

        private void PoserLaMiniSceneDeStudio(string id)
        {
            // The mini-scene lives on the image component; if Assurer yields null, nothing more is
            // drawn.
            var scene = UI2MiniScene.Assurer(image);
            if (scene != null) scene.Poser(id, HatType.None);
        }

        public void Vider()
        {
            // Clearing the signature makes the next Poser redraw even with the same inputs as
            // before.
            signature = null;
            demande = null;
            Kind = null;
            Cle = null;
            Eteindre();
        }

        // ===================== PAR FORME ===========================
        private void PoserLePortrait(string icone, string cadre, float dephasage)
        {
            var hote = Hote(ref hotePortrait, "Portrait");
            // The portrait takes a centred square of 54% of the slot's smaller side.
            CarreCentre(hote, 0.54f);
            Allumer(hote.gameObject, true);
            UI2IconeCadree.Assurer(hote).Poser(icone, cadre, dephasage);
        }

        private void PoserLaBanniere(string cle, float dephasage)
        {
            var hote = Hote(ref hoteBanniere, "Banniere");
            // The banner is sized from the slot instead of squared. Example: a 200×100 slot gives
            // width 188 and height min(90, 188 × 124 / 460 ≈ 50.7) = 50.7.
            var r = Racine().rect;
            // Banniere d'emplacement : une vraie banderole, pas un carre aplati.
            var largeur = Mathf.Max(8f, r.width * 0.94f);
            var hauteur = Mathf.Min(r.height * 0.9f, largeur * 124f / 460f);
            hote.anchorMin = hote.anchorMax = hote.pivot = new Vector2(0.5f, 0.5f);
            hote.sizeDelta = new Vector2(largeur, hauteur);
            hote.anchoredPosition = Vector2.zero;
            Allumer(hote.gameObject, true);
            // The banner component draws inside the host sized above.
            UI2BanniereDeCarte.Assurer(hote).Poser(cle, UI2FormatDeBanniere.Plaque, hote, 14f, 0f, false, dephasage, null);
        }

        // Le titre seul : texte de UI2TitreDeCarte, centre et mis a l'echelle
        // de la case.
        private void PoserLeTitre(string cle, string palette)
        {
            // Un emplacement est petit : on y prend des mots en GROS quitte a
            // passer sur deux lignes. Sur les grandes cartes d'affichage on
            // garde la forme pleine.
            var r = Racine().rect;
            // Slots narrower than 150 switch to the two-line pill. A width of 1 or less, meaning
            // the layout is not known yet, keeps the single-line path.
            if (r.width > 1f && r.width < 150f) { PoserLeTitreSurDeuxLignes(cle, palette, r); return; }

            var hote = Hote(ref hoteTitre, "Titre");
            var echelle = EchelleDuTitre(r);
            // Le corps annonce par l'hote sert de plancher, borne par la
            // hauteur disponible.
            if (CorpsMinDuTitre > 0f && r.height > 1f)
            {
                // vise compares the requested minimum body to 17, and tenable is the scale at
                // which the 44-high host fills the slot height. Example: minimum 34 in a 66-high
                // slot gives vise 2 and tenable 1.5, so the scale is raised to at least 1.5.
                var vise = CorpsMinDuTitre / 17f;
                var tenable = r.height / 44f;
                echelle = Mathf.Max(echelle, Mathf.Min(vise, tenable));
            }
            hote.pivot = hote.anchorMin = hote.anchorMax = new Vector2(0.5f, 0.5f);
            hote.localScale = new Vector3(echelle, echelle, 1f);
            // Width is divided by the scale so that, once scaled, the host spans 96% of the slot
            // width.
            hote.sizeDelta = new Vector2(r.width * 0.96f / echelle, 44f);
            hote.anchoredPosition = Vector2.zero;
            Allumer(hote.gameObject, true);
            var titre = UI2TitreDeCarte.Assurer(hote, police);
            titre.Regler(0.5f, 36f, 17f, 34f, true, true);
            titre.Poser(cle, null, palette);
        }

        // Titre en deux lignes : bandeau arrondi dans la couleur de la rarete,
        // lettres foncees, accent de la palette quand il y en a une, couronne
        // devant le texte pour les plus hauts rangs.
        private void PoserLeTitreSurDeuxLignes(string cle, string palette, Rect r)
        {
            var cat = CatalogueDeRecompenses.Actuel;
            var lang = UI2Strings.CurrentLanguageCode();
            // Text is looked up in the current UI language rather than the `langue` passed to
            // Poser. The catalogue text comes first, then the name.
            var texte = cat != null ? cat.Texte("title", cle, lang) : string.Empty;
            if (string.IsNullOrEmpty(texte) && cat != null)
            {
                texte = cat.Nom("title", cle, lang);
                // A name that only echoes the key counts as missing, so the slot falls back to the
                // scroll glyph instead of showing a raw key.
                if (string.Equals(texte, cle, StringComparison.Ordinal)) texte = string.Empty;
            }
            int rang = UI2RaretesDeRecompenses.Rang("title", cle);
            // No displayable text: a rarity-coloured disc, or a neutral one at rank 0, with the
            // title family glyph.
            if (string.IsNullOrEmpty(texte))
            {
                PoserLeDisque(rang > 0 ? UI2Clair.Rarete.De(rang) : UI2Clair.Teinte, rang, false);
                PoserLeGlyphe(GlypheDeFamille("title"), rang > 0 ? Color.white : UI2Clair.EncreDouce);
                return;
            }
            var hote = Hote(ref hoteTitreDeuxLignes, "TitreDeuxLignes");
            // The pill, its animated border, the crown image and the text are created once and
            // reused. Text is limited to two lines and ends with an ellipsis past that.
            if (fondTitreDeuxLignes == null)
            {
                fondTitreDeuxLignes = UI2CalquesDeCarte.Procedural("Pilule", hote, UI2CalqueAnime.Mode.Bord, UI2Clair.TeinteBord);
                bordTitreDeuxLignes = fondTitreDeuxLignes.GetComponent<UI2CalqueAnime>();
                bordTitreDeuxLignes.parametres = new Vector4(-1f, 2f, 0f, 0f);
                bordTitreDeuxLignes.remplir = true;
                couronneTitreDeuxLignes = Nouvelle("Couronne", fondTitreDeuxLignes.rectTransform);
                couronneTitreDeuxLignes.preserveAspect = true;
                var go = new GameObject("Texte", typeof(RectTransform));
                go.transform.SetParent(fondTitreDeuxLignes.rectTransform, false);
                texteTitreDeuxLignes = go.AddComponent<TextMeshProUGUI>();
                texteTitreDeuxLignes.raycastTarget = false;
                texteTitreDeuxLignes.alignment = TextAlignmentOptions.Center;
                texteTitreDeuxLignes.fontStyle = FontStyles.Bold;
                texteTitreDeuxLignes.enableWordWrapping = true;
                texteTitreDeuxLignes.overflowMode = TextOverflowModes.Ellipsis;
                texteTitreDeuxLignes.maxVisibleLines = 2;
            }
            // The font is reassigned only when it differs, which avoids needless text rebuilds.
            if (police != null && texteTitreDeuxLignes.font != police) texteTitreDeuxLignes.font = police;
            var fond = rang > 0 ? UI2Clair.Rarete.PaleDe(rang) : UI2Clair.Blanc;
            var bord = rang > 0 ? UI2Clair.Rarete.De(rang) : UI2Clair.TeinteBord;
            // A palette known to the catalogue overrides the rarity border with its accent colour.
            if (!string.IsNullOrEmpty(palette) && cat != null && cat.TryPalette(palette, out var accent))
                bord = accent.accent;
            // Rank 5 and above get the metal border and a crown before the text.
            bool metal = rang >= 5;
            float taille = 15f, marge = 10f, couronne = 15f;
            Sprite glyphe = metal ? UI2CalquesDeCarte.Glyphe("UI2_IcoClair_Crown") : null;
            var tt = texteTitreDeuxLignes;
            tt.lineSpacing = -10f;
            tt.color = UI2Clair.Encre;
            tt.text = texte;
            var largeMax = Mathf.Max(taille * 3f, r.width * 0.96f);
            float sz = 0f, espace = 0f, w = 0f; Vector2 pref = Vector2.zero;
            // Fitting loop. Step 0 tries size 15 with the crown, step 1 size 15 without it, then
            // 14 and 13. It stops as soon as the text fits two lines, or once size 13 is reached.
            // Example: a crowned title too long at 15 drops the crown, then shrinks to 14, then
            // stops at 13 whatever its height.
            for (int i = 0; i < 8; i++)
            {
                bool aveCouronne = glyphe != null && i == 0;
                float f = i <= 1 ? taille : Mathf.Max(13f, taille - (i - 1));
                sz = aveCouronne ? couronne : 0f; espace = aveCouronne ? 4f : 0f;
                w = Mathf.Max(f, largeMax - marge * 2f - sz - espace);
                tt.fontSize = f;
                pref = tt.GetPreferredValues(texte, w, 0f);
                // Measuring a fixed two-line sample at the same size and width gives the height
                // limit; the 0.5 margin absorbs rounding.
                var deuxLignes = tt.GetPreferredValues("Ag\nAg", w, 0f);
                if (pref.y <= deuxLignes.y + 0.5f || (i > 1 && f <= 13f)) break;
                // Without a crown, step 1 would repeat step 0 exactly, so it is skipped.
                if (i == 0 && glyphe == null) i = 1;
            }
            // If the loop ended on a crownless step, the crown is dropped from the layout.
            if (sz <= 0f) glyphe = null;
            var largeurTexte = Mathf.Min(pref.x, w);
            // The pill hugs the text, adding margins and crown, but never exceeds 96% of the slot
            // width or three times the font size, whichever is larger.
            var largeur = Mathf.Min(largeMax, Mathf.Ceil(largeurTexte) + marge * 2f + sz + espace);
            // Height is at least 36 and the text height plus 14, capped by the slot height unless
            // that is below 36.
            var hauteur = Mathf.Max(36f, Mathf.Ceil(pref.y) + 14f);
            hauteur = Mathf.Min(hauteur, Mathf.Max(36f, r.height));
            hote.anchorMin = hote.anchorMax = hote.pivot = new Vector2(0.5f, 0.5f);
            hote.localScale = Vector3.one;
            hote.sizeDelta = new Vector2(largeur, hauteur);
            hote.anchoredPosition = Vector2.zero;
            Allumer(hote.gameObject, true);
            var fd = fondTitreDeuxLignes.rectTransform;
            fd.anchorMin = Vector2.zero; fd.anchorMax = Vector2.one; fd.offsetMax = fd.offsetMin = Vector2.zero;
            fondTitreDeuxLignes.color = bord;
            bordTitreDeuxLignes.couleurSecondaire = fond; bordTitreDeuxLignes.axeOuMetal = metal;
            bordTitreDeuxLignes.periode = 5.5f; bordTitreDeuxLignes.Figer(false); bordTitreDeuxLignes.Rafraichir();
            couronneTitreDeuxLignes.sprite = glyphe;
            couronneTitreDeuxLignes.color = UI2Clair.Encre;
            Allumer(couronneTitreDeuxLignes, glyphe != null);
            var c = couronneTitreDeuxLignes.rectTransform;
            c.pivot = new Vector2(0f, 0.5f); c.anchorMin = c.anchorMax = new Vector2(0f, 0.5f);
            // The crown is anchored to the left edge, inset by the margin and vertically centred.
            c.sizeDelta = new Vector2(sz, sz); c.anchoredPosition = new Vector2(marge, 0f);
            var trt = tt.rectTransform;
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one; trt.pivot = new Vector2(0.5f, 0.5f);
            // The text area starts after the margin, crown and gap, so text never overlaps the
            // crown.
            trt.offsetMin = new Vector2(marge + sz + espace, 0f);
            trt.offsetMax = new Vector2(-marge, 0f);
        }

        private void PoserUneImage(string kind, string cle, string variante, string kindDuRepli, int rang)
        {
            // The request is captured so a sprite loaded later is shown only if this slot has not
            // moved on.
            var sig = demande;
            // A sprite arriving later hides the fallback disc and glyph before showing itself.
            var sprite = UI2ContenuDeCarte.Image(kind, cle, variante, sprite =>
            {
                if (this == null || sprite == null || !string.Equals(demande, sig, StringComparison.Ordinal)) return;
                Allumer(disque, false); Allumer(glyphe, false);
                MontrerLImage(sprite, 0.92f);
            });
            if (sprite != null) { MontrerLImage(sprite, 0.92f); return; }
            // Fallback while nothing is loaded: rarity disc, rank 0 treated as 1, and the glyph of
            // kindDuRepli.
            PoserLeDisque(UI2Clair.Rarete.De(Mathf.Max(1, rang)), rang, false);
            PoserLeGlyphe(GlypheDeFamille(kindDuRepli), Color.white);
        }

        private void PoserUneEmote(string cle, string forme, int rang, string langue)
        {
            // L'emote passe par son prefab, qui porte sa forme ; on la remontre
            // quand il arrive.
            var sig = demande;
            // When the prefab arrives, the slot is cleared and redrawn from the prefab's content.
            // A null prefab redraws using the form served or implied by the key.
            var prefab = UI2ContenuDeCarte.Prefab("emote", cle, go =>
            {
                if (this == null || !string.Equals(demande, sig, StringComparison.Ordinal)) return;
                Eteindre();
                MontrerLEmote(cle, forme, rang, langue, go != null ? go.GetComponent<UI2EmoteDeContenu>() : null);
            });
            // The first draw uses the prefab if it is already available, otherwise the served form
            // or key.
            MontrerLEmote(cle, forme, rang, langue, prefab != null ? prefab.GetComponent<UI2EmoteDeContenu>() : null);
        }

        private void MontrerLEmote(string cle, string formeServie, int rang, string langue, UI2EmoteDeContenu contenu)
        {
            // Le prefab PORTE sa forme : c'est la source de verite. Sans lui,
            // on se fie a la forme servie, puis a la cle.
            var forme = contenu != null ? contenu.forme : FormeDeLaCle(cle, formeServie);
            // An image emote with no sticker sprite is shown as a text bubble instead.
            if (forme == FormeDEmote.Image)
            {
                var autocollant = contenu != null ? contenu.Autocollant(88f) : null;
                if (autocollant != null) { MontrerLImage(autocollant, 0.92f); return; }
                forme = FormeDEmote.Texte;
            }
            // Animated emotes show a rarity disc, with a halo from rank 4, and the prefab's glyph
            // or the emote family glyph.
            if (forme == FormeDEmote.Animation)
            {
                PoserLeDisque(UI2Clair.Rarete.De(Mathf.Max(1, rang)), rang, rang >= 4);
                var glyphe = contenu != null ? contenu.glyphe : null;
                if (glyphe != null) PoserLeGlyphe(glyphe, Color.white);
                else PoserLeGlyphe(GlypheDeFamille("emote"), Color.white);
                return;
            }
            // Every remaining case renders the emote's text form inside a bubble.
            var txt = UI2MoteurDesEmotes.TexteDe(CatalogueDeRecompenses.Actuel, cle, langue, FormeDEmote.Texte);
            PoserLaBulle(txt, rang);
        }

        // La meme grammaire de forme que la bulle en jeu, reduite : une bulle
        // a queue arrondie, coins ronds, surface claire, lisere de la rarete.
        // Toutes les grandeurs viennent de la taille de la case, donc la bulle
        // tient aussi bien sur une vignette que sur une grande case.
        private void PoserLaBulle(string phrase, int rang)
        {
            var r = Racine().rect;
            AssurerLaBulle();
            if (police != null && texteBulle.font != police) texteBulle.font = police;
            PoserLeTexteDeLaBulle(phrase, rang, r);
        }

        private void AssurerLaBulle()
        {
            // The bubble and its text are built once and start hidden. Sizing happens in
            // PoserLeTexteDeLaBulle.
            if (bulle != null) return;
            bulle = Nouvelle("Bulle", Racine());
            var fb = bulle.gameObject.AddComponent<UI2FormeDEmote>();
            fb.mode = UI2FormeDEmote.Mode.Bulle;
            fb.avecSecondaire = true; fb.couleurSecondaire = UI2Clair.Blanc;
            fb.marge = 14f; fb.lisere = 3f;
            fb.ombre = new Vector3(3f, 9f, 0.2f);
            fb.parametres = new Vector4(-1f, 6.4f, 8f, 0f);

            // Word wrapping starts off; PoserLeTexteDeLaBulle turns it on only when the text still
            // overflows.
            var go = new GameObject("Texte", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            go.transform.SetParent(bulle.rectTransform, false);
            texteBulle = go.GetComponent<TextMeshProUGUI>();
            texteBulle.raycastTarget = false;
            texteBulle.alignment = TextAlignmentOptions.Center;
            texteBulle.enableWordWrapping = false;
            texteBulle.overflowMode = TextOverflowModes.Ellipsis;
            texteBulle.color = UI2Clair.Encre;
            texteBulle.fontStyle = FontStyles.Bold;
            bulle.gameObject.SetActive(false);
        }

        // Cree d'avance, eteintes, les pieces de repli et la bulle.
        public void PrecreerLesPieces()
        {
            // Pre-made pieces get the rank-1 colour; PoserLeDisque recolours them on use. Each is
            // created only if still missing, so calling this again is harmless.
            var rarete = UI2Clair.Rarete.De(1);
            if (disque == null)
            {
                disque = UI2CalquesDeCarte.Procedural("Disque", Racine(), UI2CalqueAnime.Mode.Disque, rarete);
                // The disc becomes the first child so every other piece draws over it.
                disque.transform.SetAsFirstSibling();
                disque.gameObject.SetActive(false);
            }
            if (halo == null)
            {
                halo = UI2CalquesDeCarte.Procedural("Halo", Racine(), UI2CalqueAnime.Mode.Halo, rarete);
                // The halo goes at index 1, just above the disc. Min keeps the index valid when
                // the halo is root's only child.
                halo.transform.SetSiblingIndex(Mathf.Min(1, Racine().childCount - 1));
                halo.gameObject.SetActive(false);
            }
            if (glyphe == null)
            {
                glyphe = Nouvelle("Glyphe", Racine());
                glyphe.gameObject.SetActive(false);
            }
            if (image == null)
            {
                image = Nouvelle("Image", Racine());
                image.gameObject.SetActive(false);
            }
            AssurerLaBulle();
            if (police != null && texteBulle.font != police) texteBulle.font = police;
        }

        private void PoserLeTexteDeLaBulle(string phrase, int rang, Rect r)
        {
            // On mesure le texte SUR UNE LIGNE ; s'il deborde, on reduit le
            // corps, puis on le laisse se replier sur plusieurs lignes plutot
            // que de le tronquer.
            var petit = Mathf.Min(r.width, r.height);
            // All sizes derive from the slot's smaller side. Example: a 100×100 slot gives arrondi
            // 42, pad 12, a line limit of max(8, 120 − 24 − 16.8) = 79.2, and a body of min(26,
            // 19.32) = 19.32.
            var arrondi = Mathf.Max(22f, petit * 0.42f);
            var pad = Mathf.Min(14f, petit * 0.12f);
            texteBulle.text = phrase ?? string.Empty;

            var lignesMax = Mathf.Max(8f, r.width * 1.2f - pad * 2f - arrondi * 0.4f);
            var corps = Mathf.Min(26f, arrondi * 0.46f);
            texteBulle.enableWordWrapping = false;
            texteBulle.fontSize = corps;
            float largeurTexte = texteBulle.GetPreferredValues(texteBulle.text).x;
            // Text wider than the limit is shrunk in proportion, never below 11. Example: 120 wide
            // at 19.32 becomes max(11, 19.32 × 79.2 / 120) ≈ 12.75.
            if (largeurTexte > lignesMax && largeurTexte > 0.01f)
            {
                corps = Mathf.Max(11f, corps * lignesMax / largeurTexte);
                texteBulle.fontSize = corps;
                largeurTexte = texteBulle.GetPreferredValues(texteBulle.text).x;
            }
            float hauteur = arrondi;
            // Only text that still overflows and has a space after its first character wraps. A
            // single long word stays on one line and is cut by the ellipsis.
            if (largeurTexte > lignesMax + 0.5f && texteBulle.text.IndexOf(' ') > 0)
            {
                texteBulle.enableWordWrapping = true;
                var h = texteBulle.GetPreferredValues(texteBulle.text, lignesMax, 0f);
                largeurTexte = Mathf.Min(lignesMax, h.x);
                hauteur = Mathf.Max(arrondi, h.y + corps * 0.3f);
            }
            // Bubble width is the text width, capped by the limit, plus 40% of arrondi.
            float largeur = Mathf.Min(lignesMax, Mathf.Ceil(largeurTexte)) + arrondi * 0.4f;

            var hote = bulle.rectTransform;
            hote.pivot = hote.anchorMin = hote.anchorMax = new Vector2(0.5f, 0.5f);
            // The body is at least 1.6 × arrondi wide, with padding added on every side.
            hote.sizeDelta = new Vector2(Mathf.Max(arrondi * 1.6f, largeur) + pad * 2f, hauteur + pad * 2f);
            // The bubble is raised by 12% of arrondi rather than being centred exactly.
            hote.anchoredPosition = new Vector2(0f, arrondi * 0.12f);
            // The border colour is the rarity colour, rank 0 treated as 1, passed through
            // LisereLisible.
            bulle.color = UI2BulleDEmote.LisereLisible(UI2Clair.Rarete.De(Mathf.Max(1, rang)));
            var trt = texteBulle.rectTransform;
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(pad + arrondi * 0.2f, pad);
            trt.offsetMax = new Vector2(-(pad + arrondi * 0.2f), -pad);
            var forme = bulle.GetComponent<UI2FormeDEmote>();
            // The shape's margin is set to the same padding used for the text inset.
            if (forme != null) forme.marge = pad;
            var rafraichir = bulle.GetComponent<UI2FormeDEmote>();
            if (rafraichir != null) rafraichir.Rafraichir();
            Allumer(bulle, true);
        }

        private void PoserUnEffet(string kind, string cle, int rang)
        {
            // Sur une grande carte un aura se montre en sa matiere, teintee de
            // sa palette.
            if (SurGrandeCarte && kind == "aura") { PoserLaMatiere(kind, cle, rang); return; }

            var sig = demande;
            // Un boomerang dont le prefab porte un « Disque » se montre par son
            // image plutot que par le disque + glyphe de repli.
            if (kind == "boomerang")
            {
                // A boomerang whose prefab has a child named "Disque" is shown through its image.
                // The callback redraws if the prefab arrives later and still matches the request.
                var propre = UI2ContenuDeCarte.Prefab(kind, cle, go =>
                {
                    if (this != null && go != null && string.Equals(demande, sig, StringComparison.Ordinal) && go.transform.Find("Disque") != null)
                    { Eteindre(); PoserUneImage(kind, cle, "256", kind, rang); }
                });
                if (propre != null && propre.transform.Find("Disque") != null) { PoserUneImage(kind, cle, "256", kind, rang); return; }
            }
            // The dominant colour may come from the cache, from a prefab loaded now, or later. A
            // late colour repaints the disc only if no image has been shown since.
            var dominante = CouleurDominante(kind, cle, couleur =>
            {
                if (this == null || !string.Equals(demande, sig, StringComparison.Ordinal) || couleur == null) return;
                if (image != null && image.gameObject.activeSelf) return;
                PoserLeDisque(couleur.Value, rang, rang >= 4);
            });
            // With no dominant colour, the disc uses the rarity colour; a halo appears from rank
            // 4.
            PoserLeDisque(dominante ?? UI2Clair.Rarete.De(Mathf.Max(1, rang)), rang, rang >= 4);
            PoserLeGlyphe(GlypheDeFamille(kind), Color.white);
        }

        // ===================== PAR FORME : CARTE DE JOUEUR =========
        // La plaque de titre, posee sur ce slot, ou null.
        public UI2CartePlaque PlaqueDeTitre => plaqueDeTitre != null && plaqueDeTitre.gameObject.activeSelf ? plaqueDeTitre : null;

        // La matiere d'un aura posee sur le slot, ou null.
        public RectTransform MatiereDeLAura => matiere != null && matiere.gameObject.activeSelf ? matiere : null;

        // Le titre pose SUR une plaque de pseudo, tel qu'il se montre sur une
        // carte de joueur : cadre, teintes, nom et titre. Le nom est celui du
        // joueur, ou un pseudo d'exemple. Faux si la case est trop petite.
        private bool PoserLeTitreSurUnePlaque(string cle, UI2CarteDeJoueur carte, string langue)
        {
            var r = Racine().rect;
            var taille = UI2Clair.Boutique161.PlaqueDeTitre;
            // Slots under 300 wide, or with no known height, refuse the plate and fall back to the
            // plain title.
            if (r.width < 300f || r.height < 1f) return false;
            if (plaqueDeTitre == null)
            {
                // Built once; the name text is enlarged and raised, and the title host is made 52
                // tall and lowered by 24.
                plaqueDeTitre = UI2CartePlaque.Construire("PlaqueDeTitre", Racine(), taille, police);
                plaqueDeTitre.pseudo.fontSize = 30f;
                var trt = plaqueDeTitre.pseudo.rectTransform;
                trt.anchoredPosition = new Vector2(trt.anchoredPosition.x, 22f);
                var th = plaqueDeTitre.hoteTitre;
                th.sizeDelta = new Vector2(th.sizeDelta.x, 52f);
                th.anchoredPosition = new Vector2(th.anchoredPosition.x, -24f);
            }
            var hote = (RectTransform)plaqueDeTitre.transform;
            // La plaque garde sa taille de reference et se met a l'echelle de la case.
            var echelle = Mathf.Min(r.width * 0.94f / taille.x, r.height * 0.86f / taille.y);
            hote.pivot = hote.anchorMin = hote.anchorMax = new Vector2(0.5f, 0.5f);
            hote.sizeDelta = taille;
            hote.localScale = new Vector3(echelle, echelle, 1f);
            hote.anchoredPosition = Vector2.zero;
            Allumer(hote.gameObject, true);
            // The player's name if set, else the localised sample name, else "Player".
            var pseudo = UI2Stubs.Pseudo;
            if (string.IsNullOrEmpty(pseudo))
                pseudo = UI2Strings.Resolve(TermePseudoDExemple, langue, "Player");
            // A copy of the card with this title applied and missing fields defaulted, so the
            // plate shows the title as the card would.
            var miroir = carte.Avec("title", cle).AvecDefauts();
            plaqueDeTitre.Poser(miroir, pseudo, 0f, false);
            var titre = UI2TitreDeCarte.Assurer(plaqueDeTitre.hoteTitre, police);
            titre.Regler(0f, 44f, 24f, 40f, true, true);
            titre.Poser(miroir.titre, miroir.medaille, miroir.palette);
            return true;
        }

        private void PoserLaMatiere(string kind, string cle, int rang)
        {
            var sig = demande;
            // The palette may come from cache or load later; a later palette repaints only if it
            // is non-empty and the request still matches.
            var palette = Palette(kind, cle, palette =>
            {
                if (this == null || !string.Equals(demande, sig, StringComparison.Ordinal) || palette == null || palette.Length == 0) return;
                PeindreLaMatiere(palette, rang);
            });
            // The first paint may receive null, in which case PeindreLaMatiere falls back to
            // rarity colours.
            PeindreLaMatiere(palette, rang);
        }

        private void PeindreLaMatiere(Color[] palette, int rang)
        {
            // The first palette colour is the base, otherwise the rarity colour. The second is the
            // accent, otherwise the base mixed 60% toward white.
            var fond = palette != null && palette.Length > 0 ? palette[0] : UI2Clair.Rarete.De(Mathf.Max(1, rang));
            var accent = palette != null && palette.Length > 1 ? palette[1] : Color.Lerp(fond, Color.white, 0.6f);
            AssurerLaMatiere();
            Allumer(matiere.gameObject, true);
            var r = Racine().rect;
            // Tout en fractions de la grille : le plus petit cote de la case.
            var grille = Mathf.Max(4f, Mathf.Min(r.width, r.height));
            // Four background layers: a wide glow, a pool and its light copy lowered by 34%, and a
            // pale core.
            PoserUnePiece(piecesDeMatiere[0], new Vector2(0f, 0.03f * grille), Vector2.one * (1.1f * grille), Avec(fond, 0.75f));
            PoserUnePiece(piecesDeMatiere[1], new Vector2(0f, -0.34f * grille), UI2Clair.Boutique161.MatiereFlaque * grille, Avec(fond, 0.9f));
            PoserUnePiece(piecesDeMatiere[2], new Vector2(0f, -0.34f * grille), UI2Clair.Boutique161.MatiereFlaqueClaire * grille, Avec(Color.white, 0.85f));
            PoserUnePiece(piecesDeMatiere[3], new Vector2(0f, 0.03f * grille), Vector2.one * (0.56f * grille), Avec(Color.Lerp(fond, Color.white, 0.8f), 1f));
            var positions = UI2Clair.Boutique161.MatiereEtoiles;
            var teintes = UI2Clair.Boutique161.MatiereEtoilesTeintes;
            // Stars are read from index 4 in pairs, glow then star, matching the layout built in
            // AssurerLaMatiere.
            for (int i = 0; i < positions.Length; i++)
            {
                // 0 = pale, 1 = accent, 2 = blanc, 3 = fond.
                var teinte = i < teintes.Length ? teintes[i] : 0;
                Color eclat = teinte == 1 ? accent : teinte == 2 ? Color.white : teinte == 3 ? fond : Color.Lerp(fond, Color.white, 0.35f);
                var centre = new Vector2(positions[i].x * grille, positions[i].y * grille);
                var demi = positions[i].z * grille;
                // White stars get a base-coloured glow so they stay visible against a light glow.
                var couleurLueur = eclat == Color.white ? fond : eclat;
                PoserUnePiece(piecesDeMatiere[4 + i * 2], centre, Vector2.one * (demi * 2.4f), Avec(couleurLueur, 0.7f));
                PoserUnePiece(piecesDeMatiere[5 + i * 2], centre, Vector2.one * demi, eclat);
            }
        }

        private void AssurerLaMatiere()
        {
            // Built once, so the star count is read only here; the array length is fixed at 4 + 2
            // × the number of stars.
            if (matiere != null) return;
            matiere = Hote(ref matiere, "Matiere");
            UI2CalquesDeCarte.Etirer(matiere, 0f);
            // Placed first so plate, portrait and fallback pieces draw over it.
            matiere.SetAsFirstSibling();   // la plaque et le portrait passeront par dessus
            var lueur = UI2CalquesDeCarte.Glyphe(SpriteDeLueur);
            var etoile = UI2CalquesDeCarte.Glyphe(SpriteDEtoile);
            var nombreDEtoiles = UI2Clair.Boutique161.MatiereEtoiles.Length;
            piecesDeMatiere = new Image[PiecesDeFond + nombreDEtoiles * 2];
            piecesDeMatiere[0] = Nouvelle("Lumiere", matiere, lueur);
            piecesDeMatiere[1] = Nouvelle("Flaque", matiere, lueur);
            piecesDeMatiere[2] = Nouvelle("FlaqueClaire", matiere, lueur);
            piecesDeMatiere[3] = Nouvelle("Coeur", matiere, lueur);
            for (int i = 0; i < nombreDEtoiles; i++)
            {
                piecesDeMatiere[PiecesDeFond + i * 2] = Nouvelle("LueurDEtoile" + i, matiere, lueur);
                piecesDeMatiere[PiecesDeFond + i * 2 + 1] = Nouvelle("Etoile" + i, matiere, etoile);
                piecesDeMatiere[PiecesDeFond + i * 2 + 1].preserveAspect = true;
            }
        }

        // Une piece de la scene : centree dans la carte, a l'echelle de l'article.
        private static void PoserUnePiece(Image piece, Vector2 centre, Vector2 taille, Color couleur)
        {
            var rt = piece.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = taille;
            rt.anchoredPosition = centre;
            rt.localScale = Vector3.one;
            piece.color = couleur;
            // A piece without a sprite is disabled rather than drawn as a plain rectangle.
            piece.enabled = piece.sprite != null;
        }

        /// <summary>
        /// Color is a struct, so the parameter is a copy and the caller's colour is unchanged.
        /// </summary>
        private static Color Avec(Color c, float alpha) { c.a = alpha; return c; }

        // ======= REPLI : disque + glyphe, comme avant toute piece =======
        private void PoserLeDisque(Color couleur, int rang, bool avecHalo)
        {
            // Created on first use as root's first child, so the disc always sits behind the other
            // pieces.
            if (disque == null)
            {
                disque = UI2CalquesDeCarte.Procedural("Disque", Racine(), UI2CalqueAnime.Mode.Disque, couleur);
                disque.transform.SetAsFirstSibling();
            }
            CarreCentre(disque.rectTransform, 0.86f);
            disque.color = couleur;
            var anime = disque.GetComponent<UI2CalqueAnime>();
            // The secondary colour is the main colour mixed 62% toward white.
            if (anime != null) { anime.couleurSecondaire = Color.Lerp(couleur, Color.white, 0.62f); anime.parametres = new Vector4(0.18f, 0f, 0f, 0f); anime.Rafraichir(); }
            Allumer(disque, true);

            // Without a halo, any halo left from an earlier draw is hidden.
            if (!avecHalo) { Allumer(halo, false); return; }
            if (halo == null)
            {
                halo = UI2CalquesDeCarte.Procedural("Halo", Racine(), UI2CalqueAnime.Mode.Halo, couleur);
                // Placed at index 1 just above the disc; Min keeps the index valid with few
                // children.
                halo.transform.SetSiblingIndex(Mathf.Min(1, Racine().childCount - 1));
            }
            CarreCentre(halo.rectTransform, 1f);
            // The halo covers the full square in a colour 25% lighter than the disc.
            halo.color = Color.Lerp(couleur, Color.white, 0.25f);
            var anh = halo.GetComponent<UI2CalqueAnime>();
            if (anh != null) { anh.periode = 2.2f; anh.parametres = new Vector4(0.43f, 0.10f, 1f, 0.55f); anh.Rafraichir(); }
            Allumer(halo, true);
        }

        /// <summary>
        /// Resolves a sprite id and delegates; an id that yields no sprite hides the glyph.
        /// </summary>
        private void PoserLeGlyphe(string identifiant, Color couleur) => PoserLeGlyphe(UI2CalquesDeCarte.Glyphe(identifiant), couleur);

        private void PoserLeGlyphe(Sprite sprite, Color couleur)
        {
            // A null sprite hides the glyph without creating it.
            if (sprite == null) { Allumer(glyphe, false); return; }
            if (glyphe == null) glyphe = Nouvelle("Glyphe", Racine());
            // Moved last so the glyph draws over the disc, halo and image.
            glyphe.transform.SetAsLastSibling();
            CarreCentre(glyphe.rectTransform, 0.44f);
            glyphe.sprite = sprite;
            glyphe.preserveAspect = true;
            glyphe.color = couleur;
            Allumer(glyphe, true);
        }

        private void MontrerLImage(Sprite sprite, float fraction)
        {
            if (image == null) image = Nouvelle("Image", Racine());
            CarreCentre(image.rectTransform, fraction);
            image.sprite = sprite;
            image.preserveAspect = true;
            // White leaves the sprite's own colours unchanged.
            image.color = Color.white;       // un objet garde ses couleurs, il ne prend pas la teinte du slot
            image.enabled = true;
            Allumer(image, true);
        }

        private void Eteindre()
        {
            // The mini-scene is cleared from the image before the image is hidden, so no 3D render
            // remains.
            UI2MiniScene.ViderSur(image);
            Allumer(disque, false);
            Allumer(halo, false);
            Allumer(glyphe, false);
            Allumer(image, false);
            Allumer(bulle, false);
            // Hosts are null until their kind is first drawn, hence the checks.
            if (hotePortrait != null) Allumer(hotePortrait.gameObject, false);
            if (hoteBanniere != null) Allumer(hoteBanniere.gameObject, false);
            if (hoteTitre != null) Allumer(hoteTitre.gameObject, false);
            if (hoteTitreDeuxLignes != null) Allumer(hoteTitreDeuxLignes.gameObject, false);
            if (plaqueDeTitre != null) Allumer(plaqueDeTitre.gameObject, false);
            if (matiere != null) Allumer(matiere.gameObject, false);
        }

        // ===================== OUTILLAGE ===========================
        private RectTransform Racine()
        {
            // Falls back to this object's own transform when Assurer was never called.
            if (racine == null) racine = transform as RectTransform;
            return racine;
        }

        /// <summary>
        /// Creates the named child under root on first call and stores it through `ref`, so later
        /// calls return the same host.
        /// </summary>
        private RectTransform Hote(ref RectTransform hote, string nom)
        {
            if (hote == null)
            {
                var go = new GameObject(nom, typeof(RectTransform));
                hote = (RectTransform)go.transform;
                hote.SetParent(Racine(), false);
            }
            return hote;
        }

        /// <summary>
        /// Images are created with raycasting off so they never catch pointer input.
        /// </summary>
        private static Image Nouvelle(string nom, RectTransform parent, Sprite sprite = null)
        {
            var go = new GameObject(nom, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            img.sprite = sprite;
            return img;
        }

        private void CarreCentre(RectTransform rt, float fraction)
        {
            var r = Racine().rect;
            // Side = max(4, smaller slot side × fraction). Example: a 200×120 slot at 0.86 gives
            // 103.2. Scale and rotation are reset as well.
            float cote = Mathf.Max(4f, Mathf.Min(r.width, r.height) * fraction);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(cote, cote);
            rt.anchoredPosition = Vector2.zero;
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
        }

        private static void Allumer(Graphic g, bool allume)
        {
            // Null-safe, and SetActive is called only when the state really changes.
            if (g != null && g.gameObject.activeSelf != allume) g.gameObject.SetActive(allume);
        }

        private static void Allumer(GameObject go, bool allume)
        {
            if (go != null && go.activeSelf != allume) go.SetActive(allume);
        }

        /// <summary>
        /// An empty boomerang slot keeps the boomerang glyph. Families whose empty state is an
        /// object keep their family glyph; every other family gets the prohibition glyph.
        /// </summary>
        public static string GlypheDuVideDe(string kind)
        {
            // Le vide d'un boomerang garde le glyphe du boomerang ; les familles
            // dont le vide est un objet gardent leur glyphe, les autres le
            // glyphe du vide.
            if (kind == "boomerang") return GlypheDuBoomerangDOrigine;
            return UI2EditeurDeCarte.LeVideEstUnObjet(kind) ? GlypheDeFamille(kind) : GlypheDuVide;
        }

        // L'icone propre a chaque FAMILLE de récompense, pour le repli sans
        // portrait. Un cadeau pour une famille inconnue.
        public static string GlypheDeFamille(string kind)
        {
            // Any family not listed here gets the gift glyph.
            switch (kind)
            {
                case "icon": return "UI2_IcoClair_UserCircle";
                case "frame": return "UI2_IcoClair_Laurier";
                case "banner": return "UI2_IcoClair_Flag";
                case "title": return "UI2_IcoClair_Scroll";
                case "medal": return "UI2_IcoClair_Medal";
                case "emote": return "UI2_IcoClair_ChatCircleText";
                case "boomerang": return GlypheDuBoomerangDOrigine;
                case "aura": return "UI2_IcoClair_Sparkle";
                case "dash_trail": return "UI2_IcoClair_Lightning";
                case "spawn_effect": return SpriteDEtoile;
                case "victory_effect": return "UI2_IcoClair_Trophy";
                case "palette": return "UI2_IcoClair_Palette";
                case "faceplate": return "UI2_IcoClair_Smiley";
                default: return "UI2_IcoClair_Gift";
            }
        }

        // Couleurs dominantes et palettes deja lues, par adresse de recompense.
        private static readonly Dictionary<string, Color?> dominantes = new Dictionary<string, Color?>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Color[]> palettes = new Dictionary<string, Color[]>(StringComparer.Ordinal);

        // Le glyphe d'un EMPLACEMENT ; le chapeau haut de forme pour tout
        // emplacement qui n'est pas reconnu.
        public static string GlypheDEmplacement(string emplacement)
        {
            // The slot name is normalised first, with null treated as empty; unrecognised slots
            // get the top-hat glyph.
            switch (UI2Cosmetiques.EmplacementConnu(emplacement ?? string.Empty))
            {
                case "glasses": return "UI2_IcoClair_LunettesRondes";
                case "shoes": return "UI2_IcoClair_Sneaker";
                case "boomerangs": return GlypheDuBoomerangDOrigine;
                default: return "UI2_IcoClair_ChapeauHautDeForme";
            }
        }

        // La forme d'une emote : celle que sert le serveur, sinon celle que
        // la cle designe en partie.
        public static FormeDEmote FormeDeLaCle(string cle, string formeServie)
        {
            // The form served wins; any other value, including null, is derived from the key.
            switch (formeServie)
            {
                case "text": return FormeDEmote.Texte;
                case "image": return FormeDEmote.Image;
                case "animation": return FormeDEmote.Animation;
                default: return EmotesEnPartie.FormeParLaCle(cle);
            }
        }

        public static Color? CouleurDominante(string kind, string cle, System.Action<Color?> quandPrete)
        {
            // An empty address returns null without caching. A cached entry is returned as is,
            // even if null.
            var adresse = RecompenseFamilles.Adresse(kind, cle);
            if (adresse.Length == 0) return null;
            if (dominantes.TryGetValue(adresse, out var connue)) return connue;
            // If the prefab is already loaded, its colour is read and cached now. Otherwise the
            // callback caches the colour when the prefab arrives and passes it to quandPrete.
            var prefab = UI2ContenuDeCarte.Prefab(kind, cle, go =>
            {
                var couleur = Lire(go);
                dominantes[adresse] = couleur;
                quandPrete?.Invoke(couleur);
            });
            if (prefab == null) return null;   // pas de cosmetique : le repli parlera
            var tout = Lire(prefab);
            dominantes[adresse] = tout;
            return tout;
        }

        /// <summary>
        /// Same flow as CouleurDominante, caching the particle palette instead of a single colour.
        /// </summary>
        public static Color[] Palette(string kind, string cle, System.Action<Color[]> quandPrete)
        {
            var adresse = RecompenseFamilles.Adresse(kind, cle);
            if (adresse.Length == 0) return null;
            if (palettes.TryGetValue(adresse, out var connue)) return connue;
            var prefab = UI2ContenuDeCarte.Prefab(kind, cle, go =>
            {
                var toutes = LireLaPalette(go);
                palettes[adresse] = toutes;
                quandPrete?.Invoke(toutes);
            });
            if (prefab == null) return null;
            var direct = LireLaPalette(prefab);
            palettes[adresse] = direct;
            return direct;
        }

        // Les teintes d'un aura, au plus trois : celles du materiau « Aurore »
        // quand il est actif, sinon celles des couleurs de depart des systemes
        // de particules.
        public static Color[] LireLaPalette(GameObject prefab)
        {
            // A null prefab yields an empty array, which callers treat like no palette.
            if (prefab == null) return new Color[0];
            // Inactive children are included, so disabled particle systems still count.
            var systemes = prefab.GetComponentsInChildren<ParticleSystem>(true);
            // Un materiau « Aurore » actif donne directement ses trois teintes.
            for (int i = 0; i < systemes.Length; i++)
            {
                var rendu = systemes[i].GetComponent<ParticleSystemRenderer>();
                var materiau = rendu != null ? rendu.sharedMaterial : null;
                // Only the first renderer whose "_Aurore" x component is above 0 and that has all
                // three colour properties is used, in the order middle, low, high.
                if (materiau == null || !materiau.HasProperty("_Aurore") || materiau.GetVector("_Aurore").x <= 0f) continue;
                if (!materiau.HasProperty("_AuroreBas") || !materiau.HasProperty("_AuroreMilieu") || !materiau.HasProperty("_AuroreHaut")) continue;
                return new[]
                {
                    Ldr(materiau.GetColor("_AuroreMilieu")),
                    Ldr(materiau.GetColor("_AuroreBas")),
                    Ldr(materiau.GetColor("_AuroreHaut")),
                };
            }
            // Regroupement par TEINTE : chaque groupe garde sa couleur la plus
            // saturee et compte ses membres.
            var moyennes = new System.Collections.Generic.List<Color>(3);
            var teintes = new System.Collections.Generic.List<float>(3);
            var saturations = new System.Collections.Generic.List<float>(3);
            var nombres = new System.Collections.Generic.List<int>(3);
            // Only the first eight systems are sampled.
            for (int i = 0; i < systemes.Length && i < 8; i++)
            {
                var c = Echantillon(systemes[i].main.startColor);
                Color.RGBToHSV(c, out var teinte, out var saturation, out var valeur);
                // Les couleurs ternes, sombres ou transparentes ne comptent pas.
                if (saturation < 0.3f || valeur < 0.3f || c.a < 0.3f) continue;
                var index = -1;
                // Hue distance wraps around the circle. Example: 0.98 and 0.02 differ by 0.96, but
                // min(0.96, 0.04) = 0.04 ≤ 0.07, so they join one group.
                for (int m = 0; m < teintes.Count && index < 0; m++)
                {
                    var ecart = Mathf.Abs(teinte - teintes[m]);
                    if (Mathf.Min(ecart, 1f - ecart) <= PaletteEcartDeTeinte) index = m;
                }
                // A new hue opens a group; a matching hue increments its count and replaces its
                // colour if more saturated.
                if (index < 0)
                {
                    moyennes.Add(new Color(c.r, c.g, c.b, 1f));
                    teintes.Add(teinte);
                    saturations.Add(saturation);
                    nombres.Add(1);
                }
                else
                {
                    nombres[index]++;
                    if (saturation > saturations[index])
                    {
                        saturations[index] = saturation;
                        moyennes[index] = new Color(c.r, c.g, c.b, 1f);
                    }
                }
            }
            // Le groupe le plus peuple d'abord, la saturation a l'egalite.
            var index_ordonne = new System.Collections.Generic.List<int>(moyennes.Count);
            for (int m = 0; m < moyennes.Count; m++) index_ordonne.Add(m);
            // Sorted by member count, highest first, with higher saturation breaking ties.
            index_ordonne.Sort((a, b) => nombres[a] == nombres[b] ? saturations[b].CompareTo(saturations[a]) : nombres[b].CompareTo(nombres[a]));
            // Ramene une couleur HDR dans [0, 1] sans changer sa teinte.
            Color Ldr(Color c)
            {
                // Channels above 1 are divided by the largest one, keeping the hue. Example: (2,
                // 1, 0.5) becomes (1, 0.5, 0.25).
                var m = Mathf.Max(1f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
                return new Color(c.r / m, c.g / m, c.b / m, 1f);
            }

            // At most three colours are returned, fewer if fewer groups formed.
            var toutes = new Color[Mathf.Min(3, index_ordonne.Count)];
            for (int i = 0; i < toutes.Length; i++) toutes[i] = moyennes[index_ordonne[i]];
            return toutes;
        }

        // La couleur la plus voyante parmi les couleurs de depart des systemes
        // de particules, ou null si aucune ne l'est assez.
        private static Color? Lire(GameObject prefab)
        {
            if (prefab == null) return null;
            var systemes = prefab.GetComponentsInChildren<ParticleSystem>(true);
            Color? meilleure = null;
            // Seuil sous lequel une couleur est trop terne pour compter.
            float meilleurPoids = 0.2f;
            for (int i = 0; i < systemes.Length && i < 8; i++)
            {
                var c = Echantillon(systemes[i].main.startColor);
                Color.RGBToHSV(c, out _, out var saturation, out var valeur);
                // Weight is saturation × clamped brightness × 1.4 × clamped alpha × 1.5. Example:
                // s = 0.5, v = 0.5, a = 1 gives 0.5 × 0.7 × 1 = 0.35, which passes.
                float poids = saturation * Mathf.Clamp01(valeur * 1.4f) * Mathf.Clamp01(c.a * 1.5f);
                if (poids > meilleurPoids)
                {
                    meilleurPoids = poids;
                    meilleure = new Color(c.r, c.g, c.b, 1f);
                }
            }
            return meilleure;
        }

        // Une couleur representative d'un gradient de depart : les gradients
        // sont lus a 0.35.
        private static Color Echantillon(ParticleSystem.MinMaxGradient g)
        {
            // Single colours are returned as is, two-colour modes use the max colour, and
            // gradients are evaluated at 0.35. A missing gradient or unknown mode yields white.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return g.color;
                case ParticleSystemGradientMode.TwoColors: return g.colorMax;
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor: return g.gradient != null ? g.gradient.Evaluate(0.35f) : Color.white;
                case ParticleSystemGradientMode.TwoGradients: return g.gradientMax != null ? g.gradientMax.Evaluate(0.35f) : Color.white;
                default: return Color.white;
            }
        }
        public const float PaletteSaturationMin = 0.3f;
        public const float PaletteValeurMin = 0.3f;
        public const float PaletteAlphaMin = 0.3f;
        /// <summary>
        /// Hue tolerance in the 0–1 hue range used to group particle colours in LireLaPalette.
        /// </summary>
        public const float PaletteEcartDeTeinte = 0.07f;
    }
}
