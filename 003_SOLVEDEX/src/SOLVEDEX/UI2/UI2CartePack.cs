using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une case d'un paquet, dans la vitrine de la boutique.
    ///
    /// - la boîte est fixe, 384 par 532. Un tas qui déborde passe devant la vitrine, il ne la pousse pas.
    /// - la case de repos et la case de sélection passent de l'une à l'autre par un fondu court.
    /// - la taille du tas varie avec la place du paquet, de 60 à 100 %.
    /// </summary>
    public sealed class UI2CartePack : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IUI2MarqueDeSelectionLocale
    {
        /// <summary>le fondu entre la case de repos et la case de sélection.</summary>
        public const float DureeDuFondu = 0.18f;
        public const Ease EaseDuFondu = Ease.OutCubic;

        /// <summary>la boîte de la case.</summary>
        public const float Largeur = 384f;
        public const float Hauteur = 532f;
        /// <summary>le tas ne dépasse pas cette largeur.</summary>
        public const float LargeurDuTas = 352f;
        /// <summary>la base du tas.</summary>
        public const float TasBasY = -160f;
        /// <summary>repli du ratio d'aspect quand la pièce n'est pas lue.</summary>
        public const float AspectDeRepli = 1.1f;
        /// <summary>la progression varie de 0.6 à 1.0 selon la place du paquet.</summary>
        public const float ProgressionMinimale = 0.6f;

        public const float QuantiteY = 176f;
        public const float BonusY = 64f;
        public const float BonusHauteur = 36f;
        public const float MargeSousLeBonus = 12f;
        /// <summary>la hauteur que le tas ne dépasse pas.</summary>
        public const float HauteurMaximaleDuTas = 194f;
        public const float PlaqueY = -218f;
        public const float PlaqueLargeur = 340f;
        public const float PlaqueHauteur = 64f;

        public GameObject racine;
        public Image cadre;

        /// <summary>l'ombre posée sous le tas.</summary>
        public Image ombreSol;
        /// <summary>la largeur de l'ombre, en part de celle du tas.</summary>
        public const float OmbreSolPart = 1.3f;

        public GameObject glypheFocus;
        /// <summary>la case de repos.</summary>
        public CanvasGroup groupeCaseRepos;
        /// <summary>la case de sélection.</summary>
        public CanvasGroup groupeCaseSelection;
        public Image lueur;
        public Image tas;
        public Image poussiere;
        public Image devise;
        public TextMeshProUGUI quantite;
        public TextMeshProUGUI unite;
        /// <summary>l'étiquette du bonus.</summary>
        public GameObject bonus;
        public Image bonusIcone;
        public TextMeshProUGUI bonusValeur;
        public TextMeshProUGUI bonusLibelle;
        /// <summary>le badge de la meilleure valeur.</summary>
        public GameObject meilleureValeur;
        public TextMeshProUGUI meilleureValeurTexte;
        /// <summary>le badge de l'offre de départ.</summary>
        public GameObject badgeDepart;
        public TextMeshProUGUI badgeDepartTexte;
        public UI2ButtonStyle bouton;
        public TextMeshProUGUI prix;
        public TextMeshProUGUI prixIndisponible;
        public CanvasGroup groupeContenu;
        /// <summary>la place du paquet dans la vitrine.</summary>
        public int index;

        // la marque de sélection n'existe que si la case a sa case de sélection.
        public bool MarqueDeSelectionActive
        {
            get { return groupeCaseSelection != null; }
        }

        // la clef du paquet que la case montre.
        public string Clef
        {
            get { return clef; }
        }

        /// <summary>l'échelle du tas à chaque marche.</summary>
        public static readonly float[] EchellesDeTas = { 0.95f, 0.97f, 1.00f, 1.00f };

        /// <summary>l'aspect de la pièce, largeur sur hauteur.</summary>
        public static float AspectDe(Sprite piece)
        {
            // An empty-height or missing sprite falls back to 1.1 rather than dividing by zero.
            return piece != null && piece.rect.height > 0f ? piece.rect.width / piece.rect.height : AspectDeRepli;
        }

        /// <summary>la progression d'un paquet selon sa place, de 0.6 pour le premier à 1.0 pour le dernier.</summary>
        public static float Progression(int rang, int total)
        {
            if (total <= 1) return 1f;
            // Negative ranks count as the first pack and ranks past the end as the last. Example:
            // rank 1 of 3 gives 0.5, so 0.6 + 0.4 * 0.5 = 0.8.
            float proportion = Mathf.Clamp01(Mathf.Max(0, rang) / (float)(total - 1));
            return ProgressionMinimale + (1f - ProgressionMinimale) * proportion;
        }

        /// <summary>l'échelle du tas, prise à la marche la plus proche de la place du paquet.</summary>
        public static float EchelleDuTas(int rang, int total)
        {
            int marche = EchellesDeTas.Length - 1;
            // With one pack or a single-step table, the last step is used.
            if (total <= 1 || marche <= 0) return EchellesDeTas[marche];
            float proportion = Mathf.Clamp01(Mathf.Max(0, rang) / (float)(total - 1));
            // The rank is rounded to the nearest step. Example: rank 1 of 3 gives 0.5 * 3 = 1.5,
            // which rounds to step 2, so 1.00.
            return EchellesDeTas[Mathf.Clamp(Mathf.RoundToInt(proportion * marche), 0, marche)];
        }
        /// <summary>la taille de la boîte du tas : la hauteur suit la plus grande pièce, bornée à <see cref="HauteurMaximaleDuTas"/>, puis la largeur suit l'aspect de la pièce sans dépasser <see cref="LargeurDuTas"/>.</summary>
        public static Vector2 BoiteDuTas(int rang, int total, Sprite piece, Sprite plusGrandeePiece)
        {
            float aspect = AspectDe(piece);
            // Height is the largest piece's height at full width, capped at 194, then scaled by
            // place. Example: the largest aspect is 1.1, so 352/1.1 = 320, capped to 194. For the
            // first of 4 packs, 194 * 0.6 * 0.95 = 110.58.
            float hauteurCible = Mathf.Min(LargeurDuTas / Mathf.Max(0.01f, AspectDe(plusGrandeePiece)), HauteurMaximaleDuTas) * Progression(rang, total) * EchelleDuTas(rang, total);
            float largeur = hauteurCible * aspect;
            // A piece wider than the largest one can overflow; width is then clamped to 352 and
            // height recomputed from the aspect so the piece is not stretched.
            if (largeur > LargeurDuTas)
            {
                largeur = LargeurDuTas;
                hauteurCible = largeur / Mathf.Max(0.01f, aspect);
            }
            return new Vector2(largeur, hauteurCible);
        }

        /// <summary>vide la case et la cache.</summary>
        public void Vider()
        {
            // An empty key marks an empty case, and Montrer also turns a null key into empty.
            clef = string.Empty;
            Allumer(bonus, false);
            Allumer(meilleureValeur, false);
            Allumer(badgeDepart, false);
            if (tas != null) { tas.sprite = null; tas.enabled = false; }
            if (lueur != null) lueur.enabled = false;
            SetTexte(quantite, string.Empty);
            SetTexte(prix, string.Empty);
            SetTexte(prixIndisponible, string.Empty);
            if (groupeContenu != null) groupeContenu.alpha = 1f;
            choisie = false;
            focalisee = false;
            // Runs before the case is deactivated; OnDisable then resets the same visuals again.
            PoserLaSelection(false, false);
            if (bouton != null) bouton.SetUsable(false);
            gameObject.SetActive(false);
        }

        /// <summary>la case reçoit son produit et se montre.</summary>
        public void Montrer(UI2Boutique.Offre offre, int rang, bool achatOuvert, UnityEngine.Sprite pieceDeTas, Vector2 boiteDuTas,
            UnityEngine.Sprite pieceDeDevise, string quantiteAffichee, string uniteAffichee, string prixAffiche,
            string valeurDuBonus, string libelleDuBonus, string libelleMeilleureValeur, string libelleDepart)
        {
            gameObject.SetActive(true);
            clef = offre.clef ?? string.Empty;
            index = rang;

            SetTexte(quantite, quantiteAffichee);
            SetTexte(unite, uniteAffichee);
            SetTexte(prix, prixAffiche);
            SetTexte(prixIndisponible, prixAffiche);
            // le prix seul remplace le bouton quand l'achat est fermé.
            if (prixIndisponible != null)
            {
                prixIndisponible.gameObject.SetActive(!achatOuvert);
                if (bouton != null) bouton.gameObject.SetActive(achatOuvert);
            }
            if (devise != null)
            {
                devise.sprite = pieceDeDevise;
                devise.enabled = pieceDeDevise != null;
            }

            // sans bonus, le tas remonte de la moitié de la hauteur qu'il laisse libre.
            float translationPourLeBonus = offre.creditsBonus > 0 && !string.IsNullOrEmpty(valeurDuBonus) ? 0f : Mathf.Max(0f, (HauteurMaximaleDuTas - boiteDuTas.y) * 0.5f);
            if (tas != null)
            {
                tas.sprite = pieceDeTas;
                tas.enabled = pieceDeTas != null;
                RectTransform rectTas = tas.rectTransform;
                // The bottom pivot keeps the pile's base on TasBasY whatever its height, so only
                // its top moves.
                rectTas.pivot = new Vector2(0.5f, 0f);
                rectTas.sizeDelta = boiteDuTas;
                rectTas.anchoredPosition = new Vector2(0f, TasBasY + translationPourLeBonus);
            }
            // l'ombre suit la largeur du tas et garde l'aspect de son sprite.
            if (ombreSol != null)
            {
                ombreSol.enabled = pieceDeTas != null;
                float largeurOmbre = boiteDuTas.x * OmbreSolPart;
                // Height over width, unlike AspectDe; without a readable sprite it falls back to
                // the ratio of UI2Clair.OmbreSolTas.
                float aspect = ombreSol.sprite != null && ombreSol.sprite.rect.width > 0f ? ombreSol.sprite.rect.height / ombreSol.sprite.rect.width : UI2Clair.OmbreSolTas.y / UI2Clair.OmbreSolTas.x;
                ombreSol.rectTransform.sizeDelta = new Vector2(largeurOmbre, Mathf.Round(largeurOmbre * aspect));
                // The shadow sits 4 units above the pile's base, and it moves with the pile when
                // there is no bonus.
                ombreSol.rectTransform.anchoredPosition = new Vector2(0f, TasBasY + translationPourLeBonus + 4f);
            }
            // la lueur et la poussière débordent du tas.
            if (lueur != null)
            {
                lueur.enabled = pieceDeTas != null;
                lueur.rectTransform.sizeDelta = new Vector2(boiteDuTas.x + 90f, boiteDuTas.y + 90f);
                // The glow and dust are not lifted with the pile when there is no bonus.
                lueur.rectTransform.anchoredPosition = new Vector2(0f, TasBasY + boiteDuTas.y * 0.45f);
            }
            if (poussiere != null)
            {
                poussiere.enabled = pieceDeTas != null;
                poussiere.rectTransform.sizeDelta = new Vector2(boiteDuTas.x + 40f, boiteDuTas.y + 40f);
                poussiere.rectTransform.anchoredPosition = new Vector2(0f, TasBasY + boiteDuTas.y * 0.5f);
            }

            bool avecLeBonus = offre.creditsBonus > 0 && !string.IsNullOrEmpty(valeurDuBonus);
            SetTexte(bonusValeur, avecLeBonus ? valeurDuBonus : string.Empty);
            SetTexte(bonusLibelle, avecLeBonus ? libelleDuBonus : string.Empty);
            Allumer(bonus, avecLeBonus);

            // l'étiquette de meilleure valeur n'est montrée que si l'achat est ouvert.
            bool laMieuxPlacee = achatOuvert && offre.meilleureValeur;
            SetTexte(meilleureValeurTexte, laMieuxPlacee ? libelleMeilleureValeur : string.Empty);
            // hors d'une mise en page horizontale, l'étiquette s'ajuste elle-même à son texte.
            if (meilleureValeurTexte != null && (meilleureValeurTexte.transform.parent == null || meilleureValeurTexte.transform.parent.GetComponent<HorizontalLayoutGroup>() == null))
                UI2Etiquette.Ajuster(meilleureValeurTexte, float.PositiveInfinity);
            Allumer(meilleureValeur, laMieuxPlacee);
            PoserLaPeauDeLaCarteElue(laMieuxPlacee);

            // The starter badge never shows together with the best-value badge; best value wins.
            bool leDepart = achatOuvert && offre.offreDeDepart && !laMieuxPlacee;
            SetTexte(badgeDepartTexte, leDepart ? libelleDepart : string.Empty);
            Allumer(badgeDepart, leDepart);

            if (bouton != null) bouton.SetUsable(achatOuvert);
            // Reapplies the selected or rest state for the current hover and focus after the
            // contents change.
            RafraichirLaCase(true);
        }

        bool selectionAppliquee;
        bool selectionRelevee;
        Tweener fondu;

        public void PoserLaSelection(bool selectionne, bool anime)
        {
            // The first call after enabling, or after OnDisable, always applies the state at once,
            // even if it matches the remembered one, because OnDisable reset the visuals directly.
            bool premiereFois = !selectionRelevee;
            if (!premiereFois && selectionAppliquee == selectionne) return;
            selectionRelevee = true;
            selectionAppliquee = selectionne;

            // Kills any fade already running so two tweens never write the progress at the same
            // time.
            if (fondu != null) fondu.Kill();
            fondu = null;
            float cible = selectionne ? 1f : 0f;
            // Jumps straight to the target outside play mode, when motion is disallowed, or when
            // no animation is asked for.
            if (premiereFois || !anime || !Application.isPlaying || !UI2Motion.DeplacementAutorise)
            {
                AppliquerLaProgression(cible);
                return;
            }

            // le fondu repart de l'état visible de la case de sélection.
            float progression = groupeCaseSelection != null ? groupeCaseSelection.alpha : 1f - cible;
            fondu = DOTween.To(() => progression, v =>
            {
                progression = v;
                AppliquerLaProgression(v);
            }, cible, DureeDuFondu).SetEase(EaseDuFondu).SetUpdate(true);
        }

        bool choisie;
        bool focalisee;

        public void PoserLeFocus(bool focus)
        {
            // This sets choisie, not focalisee. Focus from the selection marker and pointer hover
            // are tracked apart, and either one shows the selection.
            if (choisie == focus) return;
            choisie = focus;
            RafraichirLaCase(true);
        }

        private void AppliquerLaProgression(float t)
        {
            // The selected case grows by 2.5%. The pack box stays 384 by 532 in layout, and the
            // growth is only visual.
            transform.localScale = Vector3.one * Mathf.Lerp(1f, 1.025f, t);
            // The focus glyph switches at the midpoint of the fade rather than fading.
            if (glypheFocus != null) glypheFocus.SetActive(t > 0.5f);
            if (groupeCaseRepos != null) groupeCaseRepos.alpha = 1f - t;
            if (groupeCaseSelection != null) groupeCaseSelection.alpha = t;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            focalisee = true;
            RafraichirLaCase(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            focalisee = false;
            RafraichirLaCase(true);
        }

        // la case montre la sélection si elle est choisie ou si le pointeur la survole.
        private void RafraichirLaCase(bool anime)
        {
            PoserLaSelection(choisie || focalisee, anime);
        }

        // une case désactivée revient au repos.
        void OnDisable()
        {
            focalisee = false;
            choisie = false;
            // Resets the visuals directly and clears selectionRelevee, so the next
            // PoserLaSelection applies without animation.
            if (groupeCaseSelection != null) groupeCaseSelection.alpha = 0f;
            if (groupeCaseRepos != null) groupeCaseRepos.alpha = 1f;
            transform.localScale = Vector3.one;
            if (glypheFocus != null) glypheFocus.SetActive(false);
            if (fondu != null) fondu.Kill();
            fondu = null;
            selectionRelevee = false;
        }

        private static void SetTexte(TextMeshProUGUI cible, string valeur)
        {
            if (cible != null) cible.text = valeur ?? string.Empty;
        }

        /// <summary>le cadre de la case de repos change de teinte sur la meilleure valeur.</summary>
        private void PoserLaPeauDeLaCarteElue(bool elue)
        {
            if (groupeCaseRepos == null) return;
            UI2Surface surface = groupeCaseRepos.GetComponent<UI2Surface>();
            if (surface == null) return;
            UI2Surface.Preset voulu = elue ? UI2Surface.Preset.Ivoire : UI2Surface.Preset.Pierre;
            // Changes the preset only when it differs, so repeated Montrer calls do not reapply
            // the surface.
            if (surface.preset != voulu) surface.PoserLePreset(voulu, false);
        }

        private static void Allumer(GameObject cible, bool actif)
        {
            // Checking activeSelf first avoids calling SetActive when the state would not change.
            if (cible != null && cible.activeSelf != actif) cible.SetActive(actif);
        }

        private string clef = string.Empty;
    }
}
