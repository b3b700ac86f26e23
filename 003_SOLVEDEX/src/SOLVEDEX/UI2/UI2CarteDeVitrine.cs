/*
 * Lays out one showcase card for an accessory, a creature or a reward. Each Poser method stores
 * the key, fills the art and name, and calls PoserLesEtats for the flat states, which then fits
 * the geometry. PoserLaZoneDeLArt sets the art and name anchors, PoserLePied places the rarity
 * chip and price line in one or two rows, and PoserLeNom fits the name above that footer, pushing
 * the art's bottom up but never below ArtMinimal of height. The authored anchors of the name and
 * footer are captured on the first pass in non-serialized fields, and later passes derive from
 * them. Designer toggles the viewed state and swaps the price line for the rank counter, while the
 * static pill helpers size a chip to its word from font metrics, caching the accented-capital
 * height per font.
 */
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La carte d'un objet de la vitrine : l'art, le nom, l'étiquette de rareté, la ligne du prix
    /// (pièce et montant) et les états plats (coche « équipé », verrou, point « nouveau », puce
    /// d'emplacement d'une emote placée). La carte règle aussi la géométrie du nom, de l'art et
    /// du pied (rareté + prix) selon la place disponible.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2CarteDeVitrine : MonoBehaviour
    {
        public UI2ButtonStyle bouton;
        [Tooltip("La surface « carte du centre » (crème, liseré jaune), allumée sur l'objet regardé.")]
        public GameObject elue;
        [Tooltip("Le groupe de l'aperçu (estompé quand une RÉCOMPENSE n'est ni possédée ni en vente ; un accessoire reste plein).")]
        public CanvasGroup apercu;
        public UI2ArtDeVitrine art;
        public TextMeshProUGUI nom;
        [Tooltip("La ligne du prix : la pièce peinte, puis le montant.")]
        public RectTransform ligneDePrix;
        public Image monnaie;
        public TextMeshProUGUI montant;
        [Tooltip("L'éclat de rareté (glyphe plat teinté à la rareté), coin haut-gauche.")]
        public Image rarete;
        [Tooltip("La coche PLATE de l'objet équipé (aucune pastille), coin haut-droit.")]
        public Image coche;
        [Tooltip("Le cadenas d'un objet ni possédé ni en vente, coin haut-droit.")]
        public Image verrou;
        [Tooltip("Le point « nouveau » (objet possédé jamais regardé).")]
        public GameObject nouveau;
        [Tooltip("La puce du numéro d'emplacement de la roue (emote placée).")]
        public GameObject emplacement;
        public TextMeshProUGUI emplacementTexte;
        [Tooltip("Le compteur « 4 / 40 » de la carte du CENTRE (concepts 03 et 04 : sous le nom, à la place de la ligne du prix — le prix est sur le gros bouton de la fiche).")]
        public TextMeshProUGUI rang;
        /// <summary>
        /// A zero artMax is what selects the token zones in PoserLaZoneDeLArt; artMin alone is
        /// never checked.
        /// </summary>
        [Tooltip("La zone de l'art d'un objet (ancres relatives), posée par l'outil ; nulle : celle des jetons `CarteArtMin` / `CarteArtMax`.")]
        public Vector2 artMin;
        [Tooltip("La zone de l'art d'un objet (ancres relatives), posée par l'outil ; nulle : celle des jetons `CarteArtMin` / `CarteArtMax`.")]
        public Vector2 artMax;
        /// <summary>
        /// When set, the Poser methods keep the name, the rarity chip and the price line off.
        /// </summary>
        [Tooltip("Une carte des Récents au PC : l'art seul (ni nom ni étiquettes) ; la passe compacte rend son nom au téléphone (`B-COL-IP`).")]
        public bool artSeul;
        [Tooltip("La puce de rareté de la rangée des étiquettes (glyphe, mot, teinte) ; nulle : l'éclat du coin (`rarete`).")]
        public Image rareteChip;
        public TextMeshProUGUI rareteTexte;
        [Tooltip("L'étiquette de source au coin haut-droit (« Passe »), posée par l'écran ; éteinte à l'authoring.")]
        public GameObject etiquette;
        public TextMeshProUGUI etiquetteTexte;

        /// <summary>
        /// Whether the last PoserLesEtats had a price to show; Designer reads it to bring the price
        /// line back when the rank counter goes off.
        /// </summary>
        [System.NonSerialized] private bool enVentePeinte;
        /// <summary>
        /// Read lazily: 0 not yet read, 1 for a horizontal or missing footer row, 2 when the chip's
        /// parent carries a VerticalLayoutGroup.
        /// </summary>
        [System.NonSerialized] private int etiquettesEnPile;
        /// <summary>
        /// Set once the authored name anchors are captured; until then PoserLeNom only keeps the
        /// art clear of the footer.
        /// </summary>
        [System.NonSerialized] private bool zoneDuNomLue;
        [System.NonSerialized] private Vector2 nomMinDeLOutil;
        [System.NonSerialized] private Vector2 nomMaxDeLOutil;

        /// <summary>
        /// Letters scanned to find the tallest accented capital in a font; that top sets how far a
        /// pill's word rises above the cap line.
        /// </summary>
        private const string CapitalesAccentuees = "ÉÈÊËÀÂÄÎÏÔÖÛÜÙŸÇ";

        /// <summary>La hauteur minimale (relative) laissée à l'art quand le nom ou le pied le repoussent.</summary>
        public const float ArtMinimal = 0.2f;

        /// <summary>
        /// Cache for Compacte: 0 unread, 1 regular, 2 compact.
        /// </summary>
        [System.NonSerialized] private int varianteLue;
        /// <summary>
        /// Set by each PoserLaZoneDeLArt; it switches the name to the creature zone and stops
        /// GarderLArtAuDessusDuPied from moving the art.
        /// </summary>
        [System.NonSerialized] private bool zoneDeCreature;
        /// <summary>
        /// True while the footer is laid out by hand in two stacked rows; HautDesEtiquettes then
        /// takes the footer's top anchor as is.
        /// </summary>
        [System.NonSerialized] private bool piedEnDeuxRangees;
        /// <summary>
        /// The authored footer anchors, captured on the first PoserLePied; both the one-row and
        /// two-row layouts start from them.
        /// </summary>
        [System.NonSerialized] private bool piedLu;
        [System.NonSerialized] private Vector2 piedMin;
        [System.NonSerialized] private Vector2 piedMax;
        /// <summary>
        /// Passed by ref to UI2CollectionScreen.PoserLeCorpsDUnNom and restored as the font size
        /// when the name overflows its zone; starts at -1.
        /// </summary>
        [System.NonSerialized] private float corpsDuNomDAuteur = -1f;

        /// <summary>
        /// Static cache shared by every card, keyed by font instance ID; entries are never removed.
        /// </summary>
        private static readonly Dictionary<int, float> hautsDesAccents = new Dictionary<int, float>();

        /// <summary>La clé de l'objet posé sur la carte.</summary>
        public string ClePosee { get; private set; }

        /// <summary>Marque la carte regardée ; le compteur de rang, quand il est donné, prend la
        /// place de la ligne du prix.</summary>
        public void Designer(bool regardee, string rangTexte = null)
        {
            Allumer(elue, regardee);
            // The counter shows only on the viewed card with a non-empty text and a counter
            // present.
            bool rangDesigne = regardee && rang != null && !string.IsNullOrEmpty(rangTexte);
            if (rangDesigne) SetTexte(rang, rangTexte);
            Allumer(rang != null ? rang.gameObject : null, rangDesigne);
            // Example: a viewed card for sale with rank text "4 / 40" shows the counter and hides
            // the price; once no longer viewed, the counter goes off and the price line returns.
            Allumer(ligneDePrix != null ? ligneDePrix.gameObject : null, enVentePeinte && !rangDesigne);
        }

        /// <summary>Pose un accessoire (ou l'entrée « aucun » avec son glyphe du vide) et ses états.</summary>
        public void PoserAccessoire(string cle, string nomAffiche, Sprite portrait, int rang,
            bool possede, bool equipe, Sprite piece, string prixTexte,
            bool estNouveau, bool aucun, Sprite glypheDuVide)
        {
            ClePosee = cle;
            if (art != null)
            {
                if (aucun) art.PoserUneVignette(glypheDuVide, glypheDuVide: true);
                else
                {
                    art.margeHauteDeLaMiniScene = 8f;
                    art.PoserUnAccessoire(cle, UI2Stubs.ChapeauDuCosmetique(cle), portrait);
                }
            }
            SetTexte(nom, nomAffiche);
            Allumer(nom != null ? nom.gameObject : null, !artSeul);
            // Accessories use the object art zone (authored or token) and the authored name zone.
            PoserLaZoneDeLArt(false, false);
            // The "none" entry counts as owned, so it never shows the lock.
            bool actif = possede || aucun;
            PoserLesEtats(rang, actif, equipe, piece, prixTexte, estNouveau, -1);
            if (apercu != null) apercu.alpha = 1f;
            // Name and amount alpha go to 1, written only when they differ.
            RetenirLeTexte(1f);
        }

        /// <summary>Pose une créature (portrait et nom) ; elle est toujours possédée.</summary>
        public void PoserUneCreature(string id, string nomAffiche, Sprite portrait, bool regardee)
        {
            ClePosee = id;
            if (art != null) art.PoserUneVignette(portrait, glypheDuVide: false);
            SetTexte(nom, nomAffiche);
            Allumer(nom != null ? nom.gameObject : null, !artSeul);
            PoserLaZoneDeLArt(false, false, creature: true);
            // A creature has no rarity (rank 0), no price and no new dot; the viewed flag drives
            // the check mark.
            PoserLesEtats(0, true, regardee, null, null, false, -1);
            if (apercu != null) apercu.alpha = 1f;
            RetenirLeTexte(1f);
        }

        /// <summary>Chauffe l'art des récompenses avant de le montrer.</summary>
        public void PrechaufferLArt()
        {
            if (art != null) art.PrechaufferLArtDesRecompenses();
        }

        private void RetenirLeTexte(float alpha)
        {
            // Writing only on change leaves the text components untouched when the alpha is
            // already right.
            if (nom != null && !Mathf.Approximately(nom.alpha, alpha)) nom.alpha = alpha;
            if (montant != null && !Mathf.Approximately(montant.alpha, alpha)) montant.alpha = alpha;
        }

        /// <summary>Pose une récompense : l'art, le nom (aucun pour un titre), le prix quand elle est
        /// à vendre, et l'emplacement de roue d'une emote placée à la place de la coche.</summary>
        public void PoserRecompense(UI2EditeurDeCarte.Entree e, UI2CarteDeJoueur equipee, float dephasage, string langue,
            Sprite pieceCredits, Sprite pieceBaps, float hauteurTitre, float corpsTitre)
        {
            // A null entry leaves the card as it was, including ClePosee.
            if (e == null) return;
            ClePosee = e.id;
            RetenirLeTexte(1f);
            bool titre = e.kind == "title";
            // For sale only when not owned, purchasable, not flagged unbuyable and priced in at
            // least one currency.
            bool enVente = !e.possede && e.achetable && !e.nonAchetable && (e.prixCredits > 0 || e.prixBaps > 0);
            PoserLaZoneDeLArt(titre, enVente);
            if (art != null) art.PoserUneRecompense(e, equipee.AvecDefauts(), dephasage, langue, hauteurTitre, corpsTitre);
            // The name is turned on or off before its text is set.
            Allumer(nom != null ? nom.gameObject : null, !titre && !artSeul); // le titre et l'artSeul n'ont pas de mot
            SetTexte(nom, UI2EditeurDeCarte.Nom(e, langue));
            bool aVendre = !e.possede && e.achetable && !e.nonAchetable && (e.prixCredits > 0 || e.prixBaps > 0);
            string prixTexte = null;
            Sprite piece = null;
            // Credits win when both prices are set: prixCredits 100 with prixBaps 5 shows 100 with
            // the credits coin.
            if (aVendre)
            {
                bool enCredits = e.prixCredits > 0;
                prixTexte = UI2HubScreen.Nombre(enCredits ? e.prixCredits : e.prixBaps);
                piece = enCredits ? pieceCredits : pieceBaps;
            }
            // A placed emote (slot 0 or more) shows its slot chip instead of both the check mark
            // and the new dot.
            bool emotePlacee = e.kind == "emote" && e.emplacement >= 0;
            // A retired reward counts as not owned, so it can show the lock.
            PoserLesEtats(e.rang, e.possede && !e.retire, e.equipe && !emotePlacee,
                piece, prixTexte, e.nouveau && !emotePlacee, emotePlacee ? e.emplacement : -1);
            // Only titles shrink the rarity word to clear the title host.
            if (titre) CederLaRareteEnHauteur(enVente);
            if (apercu != null & titre && !e.retire) apercu.alpha = 1f;
        }

        /// <summary>Sur un titre, réduit pas à pas le mot de rareté (jusqu'à 14) tant que le bas de
        /// l'hôte du titre ne se tient pas 4 pixels au-dessus du haut de la pastille.</summary>
        private void CederLaRareteEnHauteur(bool enVente)
        {
            RectTransform carte = transform as RectTransform;
            RectTransform zone = apercu != null ? apercu.transform as RectTransform : null;
            RectTransform hote = art != null ? art.hoteTitre : null;
            // Gives up when any piece is missing, the title host is inactive, the chip is off, or
            // PlancherDuPc returns false.
            if (carte == null || zone == null || hote == null || !hote.gameObject.activeInHierarchy
                || rareteChip == null || !rareteChip.gameObject.activeSelf
                || rareteTexte == null || !UI2EtiquetteDeRarete.PlancherDuPc(rareteTexte)) return;
            // At most 32 steps of one point each; the loop ends earlier at 14 points or once the
            // host's bottom clears the chip's top by 4 pixels. Example: a 20-point word goes 19,
            // 18 … and stops at 14 even if the host still overlaps.
            for (int palier = 0; palier < 32; palier++)
            {
                // The footer row is rebuilt so the chip's corners match its current size before
                // they are measured.
                LayoutRebuilder.ForceRebuildLayoutImmediate(rareteChip.rectTransform.parent as RectTransform);
                if (Bord(carte, hote, false) >= Bord(carte, rareteChip.rectTransform, true) + 4f || rareteTexte.fontSize <= 14f) return;
                rareteTexte.fontSize = Mathf.Max(14f, rareteTexte.fontSize - 1f);
                TenirLeMotDansSaPastille(rareteChip, rareteTexte);
                // Each step re-runs art, footer and name layout in the same order as a normal
                // pose, since a smaller chip moves all three.
                PoserLaZoneDeLArt(true, enVente);
                PoserLePied();
                PoserLeNom();
            }
        }

        /// <summary>Le bord d'une pièce de la carte, recalculé : le BAS (<paramref name="haut"/> faux)
        /// ou le HAUT (vrai) de la pièce dans le repère de la carte.</summary>
        private static float Bord(RectTransform carte, RectTransform r, bool haut)
        {
            Vector3[] coins = new Vector3[4];
            r.GetWorldCorners(coins); // bas-gauche, haut-gauche, haut-droit, bas-droit
            // Converting into the card's space lets pieces under different parents be compared.
            return carte.InverseTransformPoint(coins[haut ? 1 : 0]).y;
        }

        private void PoserLesEtats(int rang, bool possede, bool equipe, Sprite piece, string prixTexte,
            bool estNouveau, int emplacementDeRoue)
        {
            // A price shows only for a non-empty text; PoserRecompense passes null when the reward
            // is not for sale.
            bool prixPose = !string.IsNullOrEmpty(prixTexte);
            UI2EtiquetteDeRarete.PeindreLeNom(nom, rang);
            // The corner shard shows only from rank 2, tinted with the rarity color.
            if (rarete != null) { rarete.enabled = rang > 1; rarete.color = UI2Clair.Rarete.De(rang); }
            if (rareteChip != null)
            {
                // The chip shows from rank 1 and never on an art-only card; its word is the rarity
                // term resolved in the current language, with an empty fallback.
                bool chip = rang >= 1 && !artSeul;
                Allumer(rareteChip.gameObject, chip);
                if (chip)
                {
                    SetTexte(rareteTexte, UI2Strings.Resolve(UI2Boutique.TermeDeRarete(rang), UI2Strings.CurrentLanguageCode(), string.Empty));
                    UI2RareteClaire.PeindreLeChip(rareteChip, rareteTexte, rang);
                    TenirLeMotDansSaPastille(rareteChip, rareteTexte);
                }
            }
            Allumer(coche != null ? coche.gameObject : null, equipe);
            // The lock shows only for an object that is neither owned, nor priced, nor equipped.
            Allumer(verrou != null ? verrou.gameObject : null, !possede && !prixPose && !equipe);
            // Remembered for Designer; the price line stays off on an art-only card and while the
            // rank counter is active.
            enVentePeinte = prixPose && !artSeul;
            Allumer(ligneDePrix != null ? ligneDePrix.gameObject : null,
                enVentePeinte && (this.rang == null || !this.rang.gameObject.activeSelf)); // le compteur du centre tient la place du prix
            if (prixPose)
            {
                SetTexte(montant, prixTexte);
                if (monnaie != null)
                {
                    // A missing coin sprite hides the image but keeps the amount.
                    monnaie.sprite = piece;
                    monnaie.enabled = piece != null;
                }
            }
            // The new dot gives way to the check mark.
            Allumer(nouveau, estNouveau && !equipe);
            Allumer(emplacement, emplacementDeRoue >= 0);
            // Slots are stored from 0 and shown from 1, formatted in invariant culture.
            if (emplacementDeRoue >= 0) SetTexte(emplacementTexte,
                (emplacementDeRoue + 1).ToString(CultureInfo.InvariantCulture));
            // Footer first, name second: PoserLeNom reads the footer top that PoserLePied has just
            // set.
            PoserLePied(); PoserLeNom();
            if (apercu != null) apercu.alpha = 1f;
        }

        /// <summary>Le pied (rareté + prix) : une seule rangée tant que les deux étiquettes y
        /// tiennent ; sinon deux rangées empilées, la rareté au-dessus du prix.</summary>
        private void PoserLePied()
        {
            // Reset first, so HautDesEtiquettes never sees a stale two-row flag after an early
            // return.
            piedEnDeuxRangees = false;
            RectTransform pied = rareteChip != null ? rareteChip.transform.parent as RectTransform : null;
            HorizontalLayoutGroup grp = pied != null ? pied.GetComponent<HorizontalLayoutGroup>() : null;
            RectTransform carte = transform as RectTransform;
            if (pied == null || carte == null) return;
            if (!piedLu)
            {
                piedMin = pied.anchorMin;
                piedMax = pied.anchorMax;
                piedLu = true;
            }
            // Without a horizontal group, or with the price line outside the footer, only the
            // footer's height is raised to fit.
            if (grp == null || ligneDePrix == null || ligneDePrix.parent != pied)
            {
                TenirLaHauteurDuPied(pied, carte);
                return;
            }
            RectTransform chip = rareteChip.rectTransform;
            bool deuxRangees = false;
            float largeurChip = 0f;
            float hauteurChip = 0f;
            float largeurPrix = 0f;
            float hauteurPrix = 0f;
            // Only two lit labels can overflow one row; otherwise the widths stay 0 and one row is
            // kept.
            if (rareteChip.gameObject.activeSelf && ligneDePrix.gameObject.activeSelf)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(chip);
                LayoutRebuilder.ForceRebuildLayoutImmediate(ligneDePrix);
                largeurChip = LayoutUtility.GetPreferredWidth(chip);
                hauteurChip = Mathf.Max(1f, LayoutUtility.GetPreferredHeight(chip));
                largeurPrix = LayoutUtility.GetPreferredWidth(ligneDePrix);
                hauteurPrix = Mathf.Max(1f, LayoutUtility.GetPreferredHeight(ligneDePrix));
                // The available width is the footer's anchor span of the card minus horizontal
                // padding. Example: a 200 px card spanning 0.1–0.9 with 16 padding gives 144; chip
                // 80 + spacing 6 + price 60 = 146 > 144.5, so two rows.
                float disponible = carte.rect.width * (piedMax.x - piedMin.x) - grp.padding.horizontal;
                deuxRangees = largeurChip + grp.spacing + largeurPrix > disponible + 0.5f;
            }
            if (!deuxRangees)
            {
                // One row: the group lays out again and the authored anchors come back with zero
                // offsets.
                if (!grp.enabled) grp.enabled = true;
                if (pied.anchorMin != piedMin || pied.anchorMax != piedMax)
                {
                    pied.anchorMin = piedMin;
                    pied.anchorMax = piedMax;
                    pied.offsetMin = pied.offsetMax = Vector2.zero;
                }
                TenirLaHauteurDuPied(pied, carte);
                return;
            }
            float hauteurCarte = Mathf.Max(1f, carte.rect.height);
            // Two rows: chip height, a 4 px gap, then price height, as a card-relative top.
            // Example: chip 20 and price 24 on a 300 px card add 48/300 = 0.16 above piedMin.y;
            // the top never drops below the authored one.
            float hauteurDuPied = hauteurChip + 4f + hauteurPrix;
            float hautDuPied = piedMin.y + hauteurDuPied / hauteurCarte;
            // The group is turned off so it does not lay out the two children placed by hand
            // below.
            if (grp.enabled) grp.enabled = false;
            piedEnDeuxRangees = true;
            Vector2 min = piedMin;
            Vector2 max = new Vector2(piedMax.x, Mathf.Max(piedMax.y, hautDuPied));
            if (pied.anchorMin != min || pied.anchorMax != max)
            {
                pied.anchorMin = min;
                pied.anchorMax = max;
                pied.offsetMin = pied.offsetMax = Vector2.zero;
            }
            // Both labels hang from the footer's top centre, the price 4 px under the chip.
            Poser(chip, largeurChip, hauteurChip, 0f);
            Poser(ligneDePrix, largeurPrix, hauteurPrix, hauteurChip + 4f);
        }

        /// <summary>Le nom de l'objet : tenu sur une ligne tant qu'il y tient, sinon replié au corps
        /// d'origine ; sa zone reste au-dessus du pied et repousse l'art au besoin (jamais sous
        /// <see cref="ArtMinimal"/>).</summary>
        private void PoserLeNom()
        {
            RectTransform tr = nom != null ? nom.rectTransform : null;
            RectTransform carte = transform as RectTransform;
            RectTransform zone = apercu != null ? apercu.transform as RectTransform : null;
            // With no captured name zone or a hidden name, only the art is kept clear of the
            // footer.
            if (tr == null || carte == null || !zoneDuNomLue || !nom.gameObject.activeSelf)
            {
                GarderLArtAuDessusDuPied(carte, zone);
                return;
            }
            float hauteur = carte.rect.height;
            float largeur = carte.rect.width;
            // A card of 1 px or less is left as is, which avoids dividing by a near-zero height.
            if (hauteur <= 1f || largeur <= 1f) return;
            Vector2 min = zoneDeCreature ? UI2Clair.Vitrine.CarteCreatureNomMin : nomMinDeLOutil;
            Vector2 max = zoneDeCreature ? UI2Clair.Vitrine.CarteCreatureNomMax : nomMaxDeLOutil;
            float largeurDuNom = largeur * (max.x - min.x);
            // The name is measured on one line first; PoserLeCorpsDUnNom gets the zone width and
            // the compact flag.
            if (nom.textWrappingMode != TextWrappingModes.NoWrap) nom.textWrappingMode = TextWrappingModes.NoWrap;
            Vector2 taille = UI2CollectionScreen.PoserLeCorpsDUnNom(nom, ref corpsDuNomDAuteur, largeurDuNom, Compacte);
            // If the rounded width still exceeds the zone, the name goes back to its authored
            // size, wraps, and is measured wrapped.
            if (Mathf.Ceil(taille.x) > largeurDuNom + 0.01f)
            {
                if (Mathf.Abs(nom.fontSize - corpsDuNomDAuteur) > 0.01f) nom.fontSize = corpsDuNomDAuteur;
                nom.textWrappingMode = TextWrappingModes.Normal;
                taille = nom.GetPreferredValues(nom.text, largeurDuNom, 0f);
            }
            // Heights become card-relative fractions; the wide one adds one pixel of slack.
            float hauteurDuNom = Mathf.Ceil(taille.y) / hauteur;
            float hauteurDuNomLarge = (Mathf.Ceil(taille.y) + 1f) / hauteur;
            float marge = 4f / hauteur;
            bool centrees;
            float hautDuPied = HautDesEtiquettes(hauteur, out centrees);
            // The name's floor is the labels' top, plus 4 px when they are centred in one row;
            // with no labels, the smaller of the zone bottom and 4 px.
            float plancher = hautDuPied >= 0f ? hautDuPied + (centrees ? marge : 0f) : Mathf.Min(min.y, marge);
            float plancherSerre = hautDuPied >= 0f ? hautDuPied + marge : plancher;
            float bas = Mathf.Max(min.y, plancher);
            float haut = max.y;
            // A zone too short for the name is rebuilt from its top down on the 4 px floor,
            // raising the top when the floor pushes it. Example: a 30 px name on a 200 px card
            // needs 0.155; a zone 0.30–0.40 with floor 0.33 becomes 0.33–0.485.
            if (haut - bas < hauteurDuNom - 0.0001f)
            {
                bas = Mathf.Max(plancherSerre, haut - hauteurDuNomLarge);
                haut = Mathf.Max(haut, bas + hauteurDuNomLarge);
            }
            if (zone != null)
            {
                Vector2 zoneMin = zone.anchorMin;
                Vector2 zoneMax = zone.anchorMax;
                // ecart keeps the authored gap between the name top and the art bottom; when the
                // name reaches into the art, the art's bottom rises, capped so the art keeps
                // ArtMinimal, and the name top is pulled back to keep the gap.
                float ecart = Mathf.Max(0f, zoneMin.y - max.y);
                if (haut + ecart > zoneMin.y + 0.0001f)
                {
                    float basDeLArt = Mathf.Min(haut + ecart, zoneMax.y - ArtMinimal);
                    haut = Mathf.Min(haut, basDeLArt - ecart);
                    zone.anchorMin = new Vector2(zoneMin.x, basDeLArt);
                    zone.offsetMin = new Vector2(zone.offsetMin.x, 0f);
                }
            }
            // Anchors are written only when they move by more than 0.0001.
            if (Mathf.Abs(tr.anchorMin.y - bas) > 0.0001f || Mathf.Abs(tr.anchorMax.y - haut) > 0.0001f)
            {
                tr.anchorMin = new Vector2(min.x, bas);
                tr.anchorMax = new Vector2(max.x, haut);
                tr.offsetMin = tr.offsetMax = Vector2.zero;
            }
        }

        /// <summary>
        /// Keeps the footer at its authored anchors but raises its top to the preferred height when
        /// that is taller. Example: 30 px preferred on a 300 px card with piedMin.y 0.02 and
        /// piedMax.y 0.1 gives max(0.1, 0.12) = 0.12.
        /// </summary>
        private void TenirLaHauteurDuPied(RectTransform pied, RectTransform carte)
        {
            float hauteur = carte.rect.height;
            if (hauteur <= 1f || !pied.gameObject.activeSelf) return;
            LayoutRebuilder.ForceRebuildLayoutImmediate(pied);
            float hauteurDuPied = LayoutUtility.GetPreferredHeight(pied);
            float haut = Mathf.Max(piedMax.y, piedMin.y + hauteurDuPied / hauteur);
            if (Mathf.Abs(pied.anchorMax.y - haut) > 0.0001f || pied.anchorMin != piedMin)
            {
                pied.anchorMin = piedMin;
                pied.anchorMax = new Vector2(piedMax.x, haut);
                pied.offsetMin = pied.offsetMax = Vector2.zero;
            }
        }

        /// <summary>Donne à la pastille la hauteur de son mot (capitales accentuées comprises), le
        /// mot aligné sur sa ligne des capitales, sans marge verticale.</summary>
        public static void TenirLeMotDansSaPastille(Image pastille, TMP_Text mot)
        {
            if (pastille == null || mot == null || mot.font == null) return;
            RectTransform tr = pastille.rectTransform;
            float montee;
            float hauteur = HauteurDeLaPastille(mot, tr, out montee);
            if (hauteur <= 0f) return;
            // CaplineCenter puts the word on its cap line, the basis of the height computed above.
            if (mot.alignment != TextAlignmentOptions.CaplineCenter) mot.alignment = TextAlignmentOptions.CaplineCenter;
            HorizontalLayoutGroup groupe = pastille.GetComponent<HorizontalLayoutGroup>();
            // A pill whose image is disabled loses its side padding too; top and bottom padding
            // are always zeroed.
            bool sansFond = !pastille.enabled;
            int gauche = sansFond ? 0 : groupe != null ? groupe.padding.left : 0;
            int droite = sansFond ? 0 : groupe != null ? groupe.padding.right : 0;
            if (groupe != null)
            {
                if (groupe.padding.top != 0 || groupe.padding.bottom != 0 || groupe.padding.left != gauche || groupe.padding.right != droite)
                    groupe.padding = new RectOffset(gauche, droite, 0, 0);
            }
            LayoutElement element = pastille.GetComponent<LayoutElement>();
            if (element != null)
            {
                if (Mathf.Abs(element.preferredHeight - hauteur) > 0.01f) element.preferredHeight = hauteur;
                if (Mathf.Abs(element.minHeight - hauteur) > 0.01f) element.minHeight = hauteur;
            }
            // sizeDelta is the height only when the vertical anchors coincide, so it is set just
            // in that case.
            if (Mathf.Approximately(tr.anchorMin.y, tr.anchorMax.y) && Mathf.Abs(tr.sizeDelta.y - hauteur) > 0.01f)
                tr.sizeDelta = new Vector2(tr.sizeDelta.x, hauteur);
            UI2EtiquetteDeRarete.TenirLeLosange(tr, hauteur);
        }

        /// <summary>La hauteur de la pastille d'un mot, dans le repère de la pastille ;
        /// <paramref name="montee"/> reçoit ce que les capitales accentuées dépassent la ligne des capitales.</summary>
        public static float HauteurDeLaPastille(TMP_Text mot, RectTransform pastille, out float montee)
        {
            montee = 0f;
            if (mot == null || mot.font == null || mot.font.faceInfo.pointSize <= 0f) return 0f;
            FaceInfo face = mot.font.faceInfo;
            // echelle carries the word's size into the pill's space when the two are scaled
            // differently; a non-positive pill scale falls back to 1.
            float echelle = pastille != null && pastille.lossyScale.y > 0f
                ? mot.rectTransform.lossyScale.y / pastille.lossyScale.y : 1f;
            float corps = mot.fontSize * echelle;
            float rapport = corps / face.pointSize;
            float cap = face.capLine * rapport;
            float sommet = Mathf.Max(face.capLine, HautDesCapitalesAccentuees(mot.font)) * rapport;
            montee = sommet - cap;
            return Mathf.Ceil(sommet + 0.7f * corps);
        }

        private static float HautDesCapitalesAccentuees(TMP_FontAsset police)
        {
            float haut;
            int cle = police.GetInstanceID();
            // The first call for a font scans its lookup table; later calls read the cache.
            if (hautsDesAccents.TryGetValue(cle, out haut)) return haut;
            haut = 0f;
            Dictionary<uint, TMP_Character> table = police.characterLookupTable;
            for (int i = 0; table != null && i < CapitalesAccentuees.Length; i++)
            {
                TMP_Character caractere;
                // Only glyphs present in the font count, and the tallest bearing wins.
                if (table.TryGetValue(CapitalesAccentuees[i], out caractere) && caractere != null && caractere.glyph != null)
                    haut = Mathf.Max(haut, caractere.glyph.metrics.horizontalBearingY);
            }
            // A font with none of these glyphs gets 1.35 times its cap line.
            if (haut <= 0f) haut = police.faceInfo.capLine * 1.35f;
            hautsDesAccents[cle] = haut;
            return haut;
        }

        private void GarderLArtAuDessusDuPied(RectTransform carte, RectTransform zoneDeLArt)
        {
            // Creature cards keep their fixed art zone.
            if (carte == null || zoneDeLArt == null || zoneDeCreature) return;
            float hauteur = carte.rect.height;
            if (hauteur <= 1f) return;
            bool centrees;
            float hautDuPied = HautDesEtiquettes(hauteur, out centrees);
            if (hautDuPied < 0f) return;
            Vector2 min = zoneDeLArt.anchorMin;
            Vector2 max = zoneDeLArt.anchorMax;
            // Raises the art's bottom to 4 px above the labels, capped so the art keeps ArtMinimal
            // of height; it never lowers it.
            float bas = Mathf.Min(hautDuPied + 4f / hauteur, max.y - ArtMinimal);
            if (bas > min.y + 0.0001f)
            {
                zoneDeLArt.anchorMin = new Vector2(min.x, bas);
                zoneDeLArt.offsetMin = new Vector2(zoneDeLArt.offsetMin.x, 0f);
            }
        }

        /// <summary>Le haut (relatif à la carte) des étiquettes du pied, ou -1 sans étiquette
        /// allumée ; <paramref name="centrees"/> dit si elles sont centrées dans une seule rangée.</summary>
        private float HautDesEtiquettes(float hauteur, out bool centrees)
        {
            centrees = false;
            RectTransform pied = rareteChip != null ? rareteChip.transform.parent as RectTransform : null;
            bool eA = rareteChip != null && rareteChip.gameObject.activeSelf; // l'encadré de RARETÉ
            bool eP = ligneDePrix != null && ligneDePrix.gameObject.activeSelf
                && ligneDePrix.parent == pied; // le prix monté dans la rangée
            if (pied == null || !pied.gameObject.activeSelf || (!eA && !eP)) return -1f;
            HorizontalLayoutGroup grp = pied.GetComponent<HorizontalLayoutGroup>();
            // When the footer is stacked or its group is missing or off, its top anchor is the
            // labels' top.
            if (piedEnDeuxRangees || grp == null || !grp.enabled) return pied.anchorMax.y;
            float hA = Mathf.Max(eA ? LayoutUtility.GetPreferredHeight(rareteChip.rectTransform) : 0f,
                                 eP ? LayoutUtility.GetPreferredHeight(ligneDePrix) : 0f);
            centrees = true;
            // In one row the labels are centred: the footer's midpoint plus half the taller label,
            // never above its top. Example: footer 0.02–0.12 on a 300 px card with 24 px labels
            // gives 0.07 + 0.04 = 0.11.
            return Mathf.Min(pied.anchorMax.y, (pied.anchorMin.y + pied.anchorMax.y) * 0.5f + hA * 0.5f / hauteur);
        }

        /// <summary>Vrai sur la variante compacte de la carte (lue une seule fois).</summary>
        private bool Compacte
        {
            get
            {
                if (varianteLue == 0) varianteLue = UI2VarianteCompacte.EstUneVariante(this) ? 2 : 1;
                return varianteLue == 2;
            }
        }

        private void PoserLaZoneDuNom(bool creature)
        {
            RectTransform tr = nom != null ? nom.rectTransform : null;
            if (tr == null) return;
            // Captured once, before any change, so later poses of any kind return to the authored
            // zone.
            if (!zoneDuNomLue)
            {
                nomMinDeLOutil = tr.anchorMin;
                nomMaxDeLOutil = tr.anchorMax;
                zoneDuNomLue = true;
            }
            Vector2 min = creature ? UI2Clair.Vitrine.CarteCreatureNomMin : nomMinDeLOutil;
            Vector2 max = creature ? UI2Clair.Vitrine.CarteCreatureNomMax : nomMaxDeLOutil;
            if (tr.anchorMin != min || tr.anchorMax != max)
            {
                tr.anchorMin = min;
                tr.anchorMax = max;
            }
        }

        /// <summary>La zone de l'art : celle d'une créature, d'un titre (en vente ou non, réduite quand
        /// les étiquettes s'empilent) ou d'un objet (celle de l'outil, sinon celle des jetons).</summary>
        private void PoserLaZoneDeLArt(bool titre, bool enVente, bool creature = false)
        {
            zoneDeCreature = creature;
            PoserLaZoneDuNom(creature);
            RectTransform zone = apercu != null ? apercu.transform as RectTransform : null;
            if (zone == null) return;
            // An authored art zone is recognised only by a non-zero artMax.
            bool outil = artMax != Vector2.zero;
            if (etiquettesEnPile == 0)
            {
                Transform rangeeGardee = rareteChip != null ? rareteChip.transform.parent : null;
                etiquettesEnPile = rangeeGardee != null && rangeeGardee.GetComponent<VerticalLayoutGroup>() != null ? 2 : 1;
            }
            // The reduced title zone applies only with an authored zone, a price and stacked
            // labels.
            bool reserveRetrecie = outil && enVente && etiquettesEnPile == 2;
            Vector2 min = creature
                ? UI2Clair.Vitrine.CarteCreatureArtMin
                : titre
                    ? reserveRetrecie ? UI2Clair.Vitrine.CarteBArtTitreEnVenteMin
                        : outil ? UI2Clair.Vitrine.CarteBArtTitreMin
                        : enVente ? UI2Clair.Vitrine.CarteArtTitreEnVenteMin : UI2Clair.Vitrine.CarteArtTitreMin
                    : outil ? artMin : UI2Clair.Vitrine.CarteArtMin;
            Vector2 max = creature
                ? UI2Clair.Vitrine.CarteCreatureArtMax
                : titre
                    ? reserveRetrecie ? UI2Clair.Vitrine.CarteBArtTitreEnVenteMax
                        : outil ? UI2Clair.Vitrine.CarteBArtTitreMax
                        : enVente ? UI2Clair.Vitrine.CarteArtTitreEnVenteMax : UI2Clair.Vitrine.CarteArtTitreMax
                    : outil ? artMax : UI2Clair.Vitrine.CarteArtMax;
            // Offsets are zeroed so the rect matches the anchors exactly.
            if (zone.anchorMin != min || zone.anchorMax != max)
            {
                zone.anchorMin = min;
                zone.anchorMax = max;
                zone.offsetMin = zone.offsetMax = Vector2.zero;
            }
        }

        private static void Poser(RectTransform piece, float largeur, float hauteur, float depuisLeHaut)
        {
            // Anchor and pivot at top centre make depuisLeHaut a downward distance from the
            // parent's top.
            piece.anchorMin = piece.anchorMax = new Vector2(0.5f, 1f);
            piece.pivot = new Vector2(0.5f, 1f);
            piece.sizeDelta = new Vector2(largeur, hauteur);
            piece.anchoredPosition = new Vector2(0f, -depuisLeHaut);
        }

        private static void Allumer(GameObject piece, bool allume)
        {
            // Activation changes only on a difference; a null piece is ignored.
            if (piece != null && piece.activeSelf != allume) piece.SetActive(allume);
        }

        private static void SetTexte(TMP_Text texte, string valeur)
        {
            // Null counts as empty, and the text is assigned only when it changes.
            if (texte != null && texte.text != (valeur ?? string.Empty)) texte.text = valeur ?? string.Empty;
        }
    }
}
