using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une carte d'offre de la boutique: le cosmétique, son nom, son prix ou « Possédé ». Elle montre l'objet en
    /// miniature: une petite scène quand le studio sait le rendre, sinon l'art de récompense de l'article.
    /// La carte se teinte de sa rareté, porte son étiquette de rareté et se lève quand elle est désignée ou survolée.
    /// </summary>
    public class UI2CarteDOffre : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public RectTransform visuel;
        public UI2Surface fond;
        public Image zone;
        public Image vignette;
        /// <summary>La coche qui remplace la pièce quand l'article est possédé.</summary>
        public Sprite iconeCoche;
        public RectTransform hoteDeLArt;

        /// <summary>
        /// L'étiquette de rareté du haut de la carte, montrée quand l'article a une rareté.
        /// </summary>
        public Image etiquette;
        public TextMeshProUGUI etiquetteMot;
        /// <summary>Le nom de ce que la carte montre (nom / nom affilié).</summary>
        public TextMeshProUGUI nom;
        /// <summary>La pièce du prix; l'icône de coche la remplace quand l'article est possédé.</summary>
        public Image piece;
        /// <summary>Le prix, ou « Possédé ».</summary>
        public TextMeshProUGUI prix;
        /// <summary>Lueur sous le cosmétique, allumée en désignation.</summary>
        public Image lueur;
        /// <summary>Le bouton: la zone cliquable de la carte.</summary>
        public Button bouton;
        /// <summary>L'icône de la pièce d'or.</summary>
        public Sprite pieceOr;
        public Sprite pieceCristal;

        public event Action<UI2CarteDOffre> Touchee;
        public event Action<UI2CarteDOffre> Survolee;
        public event Action<UI2CarteDOffre> Quittee;

        [NonSerialized]
        private UI2Boutique.Article article;
        [NonSerialized]
        private bool aUnArticle;
        [NonSerialized]
        private bool designee;
        [NonSerialized]
        private bool survolee;
        [NonSerialized]
        private Color teinte = UI2Clair.Teinte;
        [NonSerialized]
        private bool miniSceneDemandee;
        [NonSerialized]
        private UI2MiniScene miniScene;
        [NonSerialized]
        private UI2ArtDeRecompense art;
        /// <summary>La clé de l'article que la vue montre aujourd'hui.</summary>
        [NonSerialized]
        private string cleDeLaVue;
        /// <summary>Le corps, l'espacement, le retrait et la marge natifs de l'étiquette, mesurés au premier montage.</summary>
        [NonSerialized]
        private float corpsDEtiquette = -1f, espacementDEtiquette;
        [NonSerialized]
        private float retraitDEtiquette;
        [NonSerialized]
        private int margeDEtiquette;
        [NonSerialized]
        private Tween leve;
        private const float MargeDEtiquette = 12f;

        /// <summary>Le lever en désignation: la carte prend le fond désigné.</summary>
        protected virtual bool MontreSaDesignation
        {
            get { return true; }
        }

        /// <summary>
        /// Peint le fond de la teinte de la carte, seulement quand elle a bougé.
        /// </summary>
        private void PeindreLeFond()
        {
            Image fi = fond != null ? fond.GetComponent<Image>() : null;
            if (fi != null && fi.color != teinte) fi.color = teinte;
        }

        /// <summary>L'article montré par la carte.</summary>
        public UI2Boutique.Article Article
        {
            get { return article; }
        }

        public bool AUnArticle
        {
            get { return aUnArticle; }
        }

        public bool Designee
        {
            get { return designee; }
        }

        /// <summary>La petite scène est demandée.</summary>
        public bool MiniSceneVivante
        {
            get { return miniSceneDemandee; }
        }

        protected virtual void Awake()
        {
            Cabler();
        }

        private void Cabler()
        {
            // Guarded so the click listener is added only once, even though both Awake and Poser
            // call this.
            if (cable || bouton == null) return;
            // A click on an empty card raises nothing.
            bouton.onClick.AddListener(delegate { if (aUnArticle && Touchee != null) Touchee(this); });
            cable = true;
        }

        [NonSerialized]
        private bool cable;

        /// <summary>Montre cet article de la boutique. <paramref name="langue"/> bâtit la ligne.</summary>
        public void Poser(UI2Boutique.Article a, string langue)
        {
            Cabler();
            article = a;
            aUnArticle = true;
            // La petite scène n'est rappelée que si l'article change.
            if (miniSceneDemandee && !string.Equals(a.clef, cleDeLaVue, StringComparison.Ordinal))
                MontrerLaMiniScene(true);
            // Une petite scène qui montre un autre objet que l'article est vidée.
            if (miniScene != null && !string.IsNullOrEmpty(miniScene.Piece) && !string.Equals(miniScene.Piece, a.reference, StringComparison.Ordinal))
            {
                miniScene.Vider();
                miniSceneDemandee = false;
                cleDeLaVue = null;
            }
            Ecrire(nom, NomAttendu(a, langue));
            int r = a.rarete;
            if (nom != null) nom.color = UI2EtiquetteDeRarete.CouleurDuNom(r);
            teinte = r > 0 ? UI2Clair.Rarete.PaleDe(r) : UI2Clair.Teinte;
            if (zone != null) zone.color = teinte;
            PeindreLeFond();
            Allumer(etiquette != null ? etiquette.gameObject : null, r > 0);
            if (r > 0)
            {
                Ecrire(etiquetteMot, UI2Strings.Resolve(UI2Boutique.TermeDeRarete(r), langue, string.Empty));
                UI2EtiquetteDeRarete.Peindre(etiquette, etiquetteMot, r, UI2EtiquetteDeRarete.Variante.Pleine);
            }
            bool possede = UI2Boutique.EstPossede(a);
            // An owned article is never shown as unaffordable; a zero price is always Ok, whatever
            // the balance.
            UI2Prix.Etat etat = possede ? UI2Prix.Etat.Possede : (a.prix > 0 && UI2Boutique.Solde(a.monnaie) < a.prix ? UI2Prix.Etat.PasAssez : UI2Prix.Etat.EnVente);
            // The coin is picked before UI2Prix.Peindre so the painter works on the right currency
            // icon; for an owned article the check icon then overrides it.
            if (piece != null) piece.sprite = a.monnaie == UI2Boutique.Monnaie.CristalViolet ? pieceCristal : pieceOr;
            Ecrire(prix, TexteDuPrix(a, possede, langue));
            UI2Prix.Peindre(prix, piece, etat);
            if (possede)
            {
                if (prix != null) prix.color = UI2Clair.SuccesTexte;
                if (piece != null && iconeCoche != null)
                {
                    // L'icône remplace la pièce, colorée en succès.
                    piece.sprite = iconeCoche;
                    piece.color = UI2Clair.SuccesTexte;
                    if (!piece.gameObject.activeSelf) piece.gameObject.SetActive(true);
                }
            }
            Allumer(gameObject, true);
            // The selection state survives the new article: the background, glow and lift are
            // applied again without animation.
            PoserLaDesignation(designee, false);
            // This runs last, after the rarity tag has been shown or hidden and its word written,
            // since it measures the final width.
            TenirLEtiquetteDansLaCarte();
        }

        /// <summary>
        /// Le nom voulu pour cet article: une offre de récompense a son propre nom, le reste prend son titre.
        /// </summary>
        private static string NomAttendu(UI2Boutique.Article a, string langue)
        {
            return UI2OffresDeRecompenses.EstUneOffre(a) ? UI2OffresDeRecompenses.Nom(a, langue) : a.Titre(langue);
        }

        /// <summary>Le mot attendu dans le prix: « Possédé » ou le prix de carte.</summary>
        private static string TexteDuPrix(UI2Boutique.Article a, bool possede, string langue)
        {
            return possede ? UI2Strings.Resolve("ui2_bq_possede_mot", langue, "Owned") : UI2ModeleDeLaBoutique.PrixDeCarte(a.prix, langue);
        }

        /// <summary>
        /// Les textes de l'article posé diffèrent-ils de ce que la carte montre (nom, prix, vue)?
        /// Rend « quoi vs quoi », ou null si tout concorde.
        /// </summary>
        public string EcartDeCoherence(string langue)
        {
            if (!aUnArticle) return null;
            string attendu = NomAttendu(article, langue);
            if (nom != null && !string.Equals(nom.text, attendu, StringComparison.Ordinal))
                return "nom « " + nom.text + " » au lieu de « " + attendu + " » (" + article.clef + ")";
            string attenduPrix = TexteDuPrix(article, UI2Boutique.EstPossede(article), langue);
            if (prix != null && !string.Equals(prix.text, attenduPrix, StringComparison.Ordinal))
                return "prix « " + prix.text + " » au lieu de « " + attenduPrix + " » (" + article.clef + ")";
            // La vue montrée en petite scène doit suivre l'article.
            if (miniSceneDemandee)
            {
                if (!string.Equals(cleDeLaVue, article.clef, StringComparison.Ordinal))
                    return "vue posée pour « " + cleDeLaVue + " », article « " + article.clef + " »";
                if (miniScene != null && !string.IsNullOrEmpty(miniScene.Piece) && !string.Equals(miniScene.Piece, article.reference, StringComparison.Ordinal))
                    return "objet « " + miniScene.Piece + " » montré pour « " + article.reference + " » (" + article.clef + ")";
            }
            return null;
        }

        /// <summary>
        /// Tient l'étiquette dans la largeur de la carte: d'abord au retrait natif; sinon collée à la marge, sans
        /// espacement et avec moins d'air, le corps réduit pas à pas jusqu'à son minimum, et en dernier recours le
        /// mot retiré quand le glyphe reste.
        /// </summary>
        private void TenirLEtiquetteDansLaCarte()
        {
            // Only a visible tag is measured; a hidden one keeps whatever size it had.
            if (etiquette == null || etiquetteMot == null || !etiquette.gameObject.activeSelf) return;
            RectTransform chip = (RectTransform)etiquette.transform;
            RectTransform s = visuel != null ? visuel : (RectTransform)transform;
            HorizontalLayoutGroup group = chip.GetComponent<HorizontalLayoutGroup>();
            // The native values are captured once, on the first fit, while the tag still has its
            // prefab size; every later call starts from them so shrinking never builds up across
            // articles.
            if (corpsDEtiquette < 0f)
            {
                corpsDEtiquette = etiquetteMot.fontSize;
                espacementDEtiquette = etiquetteMot.characterSpacing;
                retraitDEtiquette = chip.anchoredPosition.x;
                margeDEtiquette = group != null ? group.padding.left : 0;
            }
            Transform glyph = chip.Find("Glyphe");
            // Every call first restores the native size, spacing, position, padding and word, so a
            // long word shrunk for one article does not stay small for a shorter one.
            etiquetteMot.fontSize = corpsDEtiquette;
            etiquetteMot.characterSpacing = espacementDEtiquette;
            if (!etiquetteMot.gameObject.activeSelf) etiquetteMot.gameObject.SetActive(true);
            chip.anchoredPosition = new Vector2(retraitDEtiquette, chip.anchoredPosition.y);
            bool enTexte = UI2EtiquetteDeRarete.EstEnTexte(chip);
            int inset = enTexte ? 0 : margeDEtiquette;
            if (group != null) group.padding.left = group.padding.right = inset; // l'air symétrique
            if (glyph != null && !glyph.gameObject.activeSelf) glyph.gameObject.SetActive(true);
            // The room is the card width less twice the larger of the native inset and the 12
            // margin; for example 200 wide with an inset of 16 gives 168.
            float place = s.rect.width - 2f * Mathf.Max(Mathf.Abs(retraitDEtiquette), MargeDEtiquette);
            // A card with no width yet (layout not built) is left at native size instead of
            // shrinking to the minimum.
            if (place <= 0f || Largeur(chip) <= place) return;
            chip.anchoredPosition = new Vector2(MargeDEtiquette, chip.anchoredPosition.y);
            // Pinned to the 12 margin on both sides, so the room is the width less 24.
            place = s.rect.width - 24f;
            etiquetteMot.characterSpacing = 0f; // l'espacement ÉTIRE le mot
            if (group != null)
            {
                group.padding.left = group.padding.right = enTexte ? 0 : Mathf.Max(2, margeDEtiquette / 2); // l'air réduit de moitié
            }
            UI2MenuBase maSceneEtiquette = GetComponentInParent<UI2MenuBase>();
            // The floor is the larger of three quarters of the native size and the tag's own
            // minimum; with 24 native the floor is at least 18.
            float min = Mathf.Max(corpsDEtiquette * 0.75f, UI2EtiquetteDeRarete.CorpsMin(etiquetteMot,
                maSceneEtiquette != null ? maSceneEtiquette.transform : null,
                maSceneEtiquette != null && UI2VarianteCompacte.EstUneVariante(maSceneEtiquette)));
            float size = corpsDEtiquette;
            // Each step takes 2% of the native size, so going from 24 to 18 takes up to 13
            // rebuilds; the last step is clamped to the floor.
            while (Largeur(chip) > place && size > min)
            {
                size = Mathf.Max(min, size - corpsDEtiquette * 0.02f);
                etiquetteMot.fontSize = size;
            }
            // As a last step the word is hidden and only the glyph remains; a tag with no glyph
            // keeps the word even if it overflows.
            if (Largeur(chip) > place && glyph != null)
            {
                etiquetteMot.gameObject.SetActive(false);
                // Rebuilds the layout once more so the chip shrinks to the glyph alone; the width
                // itself is not needed.
                Largeur(chip);
            }
        }

        private static float Largeur(RectTransform chip)
        {
            // A forced rebuild is needed because the layout group only updates at the end of the
            // frame, and each step has to read the new width.
            LayoutRebuilder.ForceRebuildLayoutImmediate(chip);
            return chip.rect.width;
        }

        public void Vider()
        {
            // The article field is kept; only the flag marks the card empty, and the preview is
            // cleared before the card is hidden.
            aUnArticle = false;
            MontrerLaMiniScene(false);
            designee = false;
            survolee = false;
            Allumer(gameObject, false);
        }

        /// <summary>
        /// Montre l'objet en miniature dans la carte: une petite scène quand le studio sait rendre l'objet, sinon
        /// l'art de récompense de l'article, posé dans son hôte — ou rien.
        /// </summary>
        public void MontrerLaMiniScene(bool oui)
        {
            // Without an article there is nothing to preview, so any request is forced to off and
            // the preview is cleared.
            if (!aUnArticle) oui = false;
            // A thumbnail with no sprite is hidden when the preview is turned off, so an empty
            // image does not show as a blank box.
            if (!oui && vignette != null && vignette.sprite == null && vignette.enabled) vignette.enabled = false;
            string cle = aUnArticle ? article.clef : null;
            if (oui == miniSceneDemandee && (!oui || string.Equals(cle, cleDeLaVue, StringComparison.Ordinal))) return;
            miniSceneDemandee = oui;
            if (!oui)
            {
                cleDeLaVue = null;
                if (miniScene != null) miniScene.Vider();
                if (art != null) art.Vider();
                return;
            }
            cleDeLaVue = cle;
            string reference = article.reference;
            HatType forme = UI2Stubs.ChapeauDuCosmetique(reference);
            // The mini scene is used only when the thumbnail exists, the reference is non-empty
            // and the studio can render it; every other case falls back to the reward art, or to
            // nothing when no identity entry is found.
            if (vignette != null && !string.IsNullOrEmpty(reference) && UI2StudioDeMiniatures.SaitRendre(reference, forme))
            {
                // Only one preview lives at a time: the reward art is cleared before the mini
                // scene takes over, and the mini scene is cleared in the other branch.
                if (art != null) art.Vider();
                if (miniScene == null) miniScene = UI2MiniScene.Assurer(vignette);
                if (miniScene != null)
                {
                    miniScene.Poser(reference, forme);
                    // The new scene takes the lifted look if the card is already selected or
                    // hovered, so it matches the card at once.
                    miniScene.Designer(designee || survolee);
                }
            }
            else
            {
                if (miniScene != null) miniScene.Vider();
                if (hoteDeLArt != null && UI2OffresDeRecompenses.TryEntreeDIdentite(article.reference, out UI2EditeurDeCarte.Entree mi) && mi != null)
                {
                    if (art == null) art = UI2ArtDeRecompense.Assurer(hoteDeLArt, nom != null ? nom.font : null);
                    if (art != null)
                    {
                        // The art is cleared before each placement because the same instance is
                        // reused across articles.
                        art.Vider();
                        art.CorpsMinDuTitre = UI2VarianteCompacte.EstUneVariante(this) ? 21f : 18f;
                        art.Poser(mi.kind, mi.cle, mi.forme, mi.rang, false, UI2CartesDeJoueurs.Locale, 0f, UI2Strings.CurrentLanguageCode());
                    }
                }
            }
        }

        /// <summary>
        /// Le lever: la carte désignée prend le fond désigné, sa lueur, et le cosmétique montré se désigne.
        /// Mêmes géométrie, matière et typo que la version au repos.
        /// </summary>
        public void Designer(bool oui, bool anime)
        {
            designee = oui;
            PoserLaDesignation(oui, anime);
        }

        private void PoserLaDesignation(bool oui, bool anime)
        {
            if (fond != null)
            {
                // Une carte qui ne montre pas sa désignation garde le fond au repos.
                UI2Surface.Preset p = oui && MontreSaDesignation ? UI2Surface.Preset.CarteDesignee : UI2Surface.Preset.CarteABord;
                // The preset is set again only on a change, and the background tint is painted
                // afterwards because the preset may reset the image color.
                if (fond.preset != p) fond.PoserLePreset(p, false);
                PeindreLeFond();
            }
            if (lueur != null) lueur.enabled = oui;
            if (miniScene != null && miniSceneDemandee) miniScene.Designer(oui || survolee);
            // A card that is still hovered stays lifted when selection ends.
            Lever(oui || survolee, anime);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            survolee = true;
            // The lift follows hover at once, whatever the selection state; leaving falls back to
            // the selection state.
            Lever(true, true);
            if (miniScene != null && miniSceneDemandee) miniScene.Designer(true);
            // Hover is reported only for a card showing an article, while leaving is always
            // reported so listeners can clear their state.
            if (Survolee != null && aUnArticle) Survolee(this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            survolee = false;
            Lever(designee, true);
            if (miniScene != null && miniSceneDemandee) miniScene.Designer(designee);
            if (Quittee != null) Quittee(this);
        }

        /// <summary>Un hub masqué en cache abandonne sa sélection; il ne garde pas le lever d'une carte invisible.</summary>
        public void OnSelect(BaseEventData eventData)
        {
            if (UI2MenuBase.EstSousUnHubCache(this)) return;
            // Selection from keyboard or gamepad reuses the pointer path, so it looks the same as
            // a hover.
            OnPointerEnter(null);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            if (UI2MenuBase.EstSousUnHubCache(this)) return;
            OnPointerExit(null);
        }

        private void Lever(bool oui, bool anime)
        {
            Transform s = visuel != null ? visuel : transform;
            float echelle = oui ? UI2Motion.EchelleClaire(1.03f) : 1f;
            // Any running lift is stopped first so two scale tweens never fight over the same
            // transform.
            if (leve != null) { leve.Kill(); leve = null; }
            // With animation off, in a still motion regime, or on an inactive object, the scale
            // jumps to its end value, since no tween can run there.
            if (!anime || !UI2Mouvement.Anime || UI2Motion.RegimeClair != UI2Motion.Regime.Complet || !isActiveAndEnabled)
            {
                s.localScale = Vector3.one * echelle;
                return;
            }
            leve = UI2Mouvement.Preparer(s.DOScale(echelle, oui ? 0.10f : 0.08f), gameObject).SetEase(oui ? Ease.OutQuart : Ease.InQuad);
        }

        protected virtual void OnDisable()
        {
            // The tween is stopped and the scale snapped, since a tween cut short on disable would
            // leave the card part-way scaled; hover is forgotten because no exit event arrives
            // once disabled.
            if (leve != null) { leve.Kill(); leve = null; }
            survolee = false;
            (visuel != null ? visuel : transform).localScale = Vector3.one * (designee ? UI2Motion.EchelleClaire(1.03f) : 1f);
        }

        protected static void Ecrire(TMP_Text texte, string valeur)
        {
            // Text is assigned only when it changes, which avoids needless mesh rebuilds; null is
            // written as empty.
            if (texte != null && texte.text != valeur) texte.text = valeur ?? string.Empty;
        }

        protected static void Allumer(GameObject go, bool actif)
        {
            if (go != null && go.activeSelf != actif) go.SetActive(actif);
        }
    }

    /// <summary>
    /// Une carte de pack de crédits: l'illustration, le nombre de crédits en grand, une puce (« +10 offerts » ou
    /// « Pour le Pass »), le prix en euros sur le bouton de prix, et « Après: N », le solde qui suivra l'achat.
    ///
    /// Le lever en désignation est celui des cartes d'offre. Les packs estompés sont éteints, désactivés et ne se
    /// lèvent pas.
    /// </summary>
    public sealed class UI2CarteDePack : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public RectTransform visuel;
        public Image illustration;
        public TextMeshProUGUI credits;
        /// <summary>Le mot « credits », à côté du nombre.</summary>
        public TextMeshProUGUI motCredits;
        public RectTransform puce;
        public TextMeshProUGUI puceTexte;
        public UI2ButtonStyle boutonPrix;
        public TextMeshProUGUI prix;
        public TextMeshProUGUI apres;
        /// <summary>Le groupe éteint sur les packs estompés (alpha 0.5).</summary>
        public CanvasGroup groupe;

        [NonSerialized]
        private UI2PaiementContrat.Offre offre;
        [NonSerialized]
        private bool levee;
        [NonSerialized]
        private bool estompee;
        [NonSerialized]
        private DG.Tweening.Tween leve;

        public UI2PaiementContrat.Offre Offre
        {
            get { return offre; }
        }

        public UnityEngine.UI.Button Bouton
        {
            get { return boutonPrix != null ? boutonPrix.GetComponent<UnityEngine.UI.Button>() : null; }
        }

        /// <summary>
        /// Montre l'offre: crédits totaux, puce de bonus ou de Pass, prix et solde après l'achat.
        /// </summary>
        /// <param name="solde">Le solde actuel; négatif = en cours de chargement, « Après: N » reste vide.</param>
        public void Poser(UI2PaiementContrat.Offre o, int solde, int dette, bool misEnAvant, bool estompe,
            bool pourLePasse, Sprite tas, string langue)
        {
            offre = o;
            estompee = estompe;
            // A null offer is stored and the dimmed flag is kept, but nothing is drawn, so the
            // earlier text stays on screen.
            if (o == null) return;
            if (illustration != null)
            {
                illustration.sprite = tas;
                illustration.enabled = tas != null;
            }
            Ecrire(credits, UI2TauxDAffichage.Nombre(o.creditsTotal, langue));
            Ecrire(motCredits, UI2Strings.Resolve("ui2_achat_unite_credits", langue, "credits"));
            string puceLigne = pourLePasse ? UI2Strings.Resolve("ui2_recharge6_pour_le_passe", langue, "For the pass")
                : o.creditsBonus > 0 ? UI2Strings.Format("ui2_recharge6_bonus", langue, "+{0} free",
                    UI2TauxDAffichage.Nombre(o.creditsBonus, langue)) : string.Empty;
            Ecrire(puceTexte, puceLigne);
            // The chip is shown only when it has a line: Pass wording comes first, then the bonus,
            // otherwise the chip is hidden.
            if (puce != null && puce.gameObject.activeSelf != puceLigne.Length > 0) puce.gameObject.SetActive(puceLigne.Length > 0);
            Ecrire(prix, UI2TauxDAffichage.Euros(o.centimes, langue));
            // A negative balance means it is still loading, so "After" stays empty instead of
            // showing a wrong total.
            Ecrire(apres, solde < 0 ? string.Empty : UI2Strings.Format("ui2_recharge6_apres", langue, "After: {0}",
                UI2TauxDAffichage.Nombre(UI2ContenuDesCredits.ApresLAchat(solde, o.creditsTotal, dette), langue)));
            if (boutonPrix != null)
            {
                UI2FicheDOffre.PoserLeJaune(boutonPrix, misEnAvant);
                boutonPrix.SetUsable(!estompe);
            }
            if (groupe != null)
            {
                groupe.alpha = estompe ? 0.5f : 1f;
                groupe.interactable = !estompe;
            }
            // Placing an offer always resets the lift without animation, so a reused card does not
            // keep the previous hover.
            Lever(false, false);
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            Lever(true, true);
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            Lever(false, true);
        }

        /// <summary>Un hub masqué en cache abandonne sa sélection; il ne garde pas le lever d'une carte invisible.</summary>
        public void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
        {
            if (UI2MenuBase.EstSousUnHubCache(this)) return;
            Lever(true, true);
        }

        public void OnDeselect(UnityEngine.EventSystems.BaseEventData eventData)
        {
            if (UI2MenuBase.EstSousUnHubCache(this)) return;
            Lever(false, true);
        }

        private void Lever(bool oui, bool anime)
        {
            // A dimmed pack never lifts, even when hovered or selected.
            bool levee = oui && !estompee;
            // Animated calls that change nothing return early; non-animated calls always snap the
            // scale, which Poser relies on.
            if (levee == this.levee && anime) return;
            this.levee = levee;
            UnityEngine.Transform s = visuel != null ? visuel : transform;
            float cible = levee ? UI2Motion.EchelleClaire(1.03f) : 1f;
            if (leve != null) { leve.Kill(); leve = null; }
            if (!anime || !UI2Mouvement.Anime || UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                s.localScale = UnityEngine.Vector3.one * cible;
                return;
            }
            leve = UI2Mouvement.Preparer(s.DOScale(cible, levee ? 0.10f : 0.08f), gameObject).SetEase(levee ? DG.Tweening.Ease.OutQuart : DG.Tweening.Ease.InQuad);
        }

        private void OnDisable()
        {
            if (leve != null) { leve.Kill(); leve = null; }
            // The lift flag is cleared along with the snapped scale, so the next hover is not
            // skipped as already lifted.
            levee = false;
            (visuel != null ? visuel : transform).localScale = UnityEngine.Vector3.one;
        }

        private static void Ecrire(TMP_Text texte, string valeur)
        {
            if (texte != null && texte.text != valeur) texte.text = valeur ?? string.Empty;
        }
    }
}
