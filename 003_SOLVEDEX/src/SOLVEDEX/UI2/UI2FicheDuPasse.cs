/*
 * Paints one pass cell as a detail card: the reward visual on its pedestal, the rarity tag, the
 * family term, the reward amounts, a status line and a call-to-action button. Peindre is the entry
 * point. It either shows loading placeholders or runs PoserLObjet, then the texts and the top-line
 * layout, then PoserLAction and PoserLeStatut. The visual is cached by a signature string. For
 * identity cells whose entry is a filmed effect, a live card in placeDuClip replaces the art. The
 * card's Changement event falls back to the art using the case, language and font stored in the
 * *DuClip fields. ViderLObjet clears the signature so the next paint redraws the visual in full.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Fiche d'une case du Passe : ce qui est GAGNÉ à l'étape. L'objet est montré sur son piédestal
    // (monnaie : paire de pièces ; skin ou monture : carte d'effet filmé), avec son statut et son
    // CTA incrusté (réclamer / équiper / obtenir).
    [DisallowMultipleComponent]
    public sealed class UI2FicheDuPasse : MonoBehaviour
    {
        // Place de la carte d'effet filmé, montrée au lieu du visuel quand l'objet en a une.
        public UnityEngine.RectTransform placeDuClip;

        /// <summary>
        /// Created lazily on the first filmed cell and reused after that. It is subscribed to once
        /// at creation, and OnDestroy removes that subscription.
        /// </summary>
        [System.NonSerialized]
        private UI2CarteDEffetEnJeu carteDEffet;
        /// <summary>
        /// Non-null only while a filmed card is requested for the current cell.
        /// LaCarteOccupeLeVisuel and QuandLaCarteDEffetChange both test it, so clearing it disarms
        /// both.
        /// </summary>
        [System.NonSerialized]
        private string kindDuClip;
        [System.NonSerialized]
        private string cleDuClip;
        /// <summary>
        /// casDuClip, langueDuClip and policeDuClip hold the last inputs of PoserLIdentite, so the
        /// change handler can redraw the art without the caller.
        /// </summary>
        [System.NonSerialized]
        private UI2ModeleDuPasse.Case casDuClip;
        [System.NonSerialized]
        private string langueDuClip;
        [System.NonSerialized]
        private TMPro.TMP_FontAsset policeDuClip;

        // La carte affichée SUR la fiche quand l'objet de la case est un effet filmé.
        public UI2CarteDEffetEnJeu CarteDEffet => carteDEffet;

        // L'art de la case, posé sur le piédestal ; null s'il n'y en a pas.
        public UI2ArtDeRecompense ArtDeLaCase
            => art != null ? art.GetComponent<UI2ArtDeRecompense>() : null;

        // Vrai quand une carte d'effet filmé occupe réellement le visuel de la case.
        public bool LaCarteOccupeLeVisuel
            => kindDuClip != null && carteDEffet != null
               && carteDEffet.gameObject.activeSelf && carteDEffet.OccupeSaPlace;

        // L'objet que la case GAGNE, si c'est un effet filmé : une entrée d'identité dont le kind est filmé.
        // Les pièces de studio n'en sont jamais.
        public static bool EstUnEffetFilme(string cleDeCase, out string kind, out string cle)
        {
            // Both outputs are cleared first, so every false return leaves them null.
            kind = null;
            cle = null;
            if (string.IsNullOrEmpty(cleDeCase)) return false;
            // The studio-piece test runs before the identity lookup, so a key that resolves as a
            // studio piece is never treated as filmed.
            if (UI2OffresDeRecompenses.TryPieceDeStudio(cleDeCase, out _, out _)) return false;
            if (!UI2OffresDeRecompenses.TryEntreeDIdentite(cleDeCase, out var c)
                || c == null || string.IsNullOrEmpty(c.cle)) return false;
            // An identity entry with a key still counts as filmed only when ApercusEnJeu accepts
            // its kind.
            if (!SOLVEDEX.Recompenses.ApercusEnJeu.EstFilme(c.kind)) return false;
            kind = c.kind;
            cle = c.cle;
            return true;
        }

        // L'objet de la case au piédestal : la carte d'effet si elle tient sa place, sinon l'art.
        private void PoserLIdentite(UI2ModeleDuPasse.Case c, bool identite, string langue,
                                    TMPro.TMP_FontAsset police)
        {
            // These are stored before any card attempt so that a later card change can repaint
            // with the same case, language and font.
            casDuClip = c;
            langueDuClip = langue;
            policeDuClip = police;
            // The card is tried only for identity cells, and carte is true only when the card
            // actually occupies its place.
            var carte = identite && PoserLaCarteDEffet(c, police);
            // Non-identity cells stop any card left over from a previous cell.
            if (!identite) EteindreLaCarteDEffet();
            // Art is drawn for identity cells without a placed card. For other genres dessiner is
            // false, so the art is hidden and emptied.
            PoserLArt(c, identite && !carte, langue, police);
        }

        // Quand une carte occupe le visuel, le décor du piédestal s'efface.
        private void PoserLeDecorDuVisuel(bool carte, UI2ModeleDuPasse.Case c)
        {
            // The cyclorama, the puddle and the shadow are hidden while a card fills the visual
            // and shown otherwise.
            Allumer(cyclorama != null ? cyclorama.gameObject : null, !carte);
            Allumer(flaque != null ? flaque.gameObject : null, !carte);
            Allumer(ombre != null ? ombre.gameObject : null, !carte);
            if (carte && touche != null) Allumer(touche.gameObject, false);
            else if (touche != null) Allumer(touche.gameObject, c.rarete > 0 && c.PorteUnObjet);
        }

        /// <summary>
        /// Draws or hides the pedestal art, and resyncs the decor to the card's real state.
        /// </summary>
        private void PoserLArt(UI2ModeleDuPasse.Case c, bool dessiner, string langue,
                               TMPro.TMP_FontAsset police)
        {
            // This uses the card's live state rather than dessiner, so a fallback from the change
            // handler also brings the decor back.
            PoserLeDecorDuVisuel(LaCarteOccupeLeVisuel, c);
            if (art == null) return;
            Allumer(art.gameObject, dessiner);
            // The component is only created when drawing; when hiding, an existing one is fetched
            // just to be emptied.
            var a = dessiner ? UI2ArtDeRecompense.Assurer(art, police)
                             : art.GetComponent<UI2ArtDeRecompense>();
            // The art is emptied on every call so a previous cell's art never survives, even when
            // hidden.
            if (a != null) a.Vider();
            if (!dessiner || a == null) return;
            // Pièce de studio : son art vient de sa propre porte.
            if (UI2OffresDeRecompenses.TryPieceDeStudio(c.cle, out var pieceEspece, out var pieceForme))
            { a.PoserUnePieceDeStudio(c.cle, pieceEspece, pieceForme); return; }
            if (!UI2OffresDeRecompenses.TryEntreeDIdentite(c.cle, out var e))
                e = new UI2EditeurDeCarte.Entree { id = c.cle, kind = string.Empty, cle = c.cle, rang = 0 };
            a.Poser(e.kind, e.cle, e.forme, e.rang, false, UI2CartesDeJoueurs.Locale, 0f, langue);
        }

        // La carte vivante remplace l'illustration, dans la même place. Faux si elle ne l'occupe pas.
        private bool PoserLaCarteDEffet(UI2ModeleDuPasse.Case c, TMPro.TMP_FontAsset police)
        {
            // Any non-identity cell, a missing place, or a non-filmed key stops the card and
            // reports false.
            string kind = null, cle = null;
            if (c.genre != UI2ModeleDuPasse.Genre.Identite || placeDuClip == null
                || !EstUnEffetFilme(c.cle, out kind, out cle))
            { EteindreLaCarteDEffet(); return false; }
            // The card is created and subscribed only once. Later cells reuse it, so the handler
            // is never added twice.
            if (carteDEffet == null)
            {
                carteDEffet = UI2CarteDEffetEnJeu.Assurer(placeDuClip, police, true);
                // If creation fails, the clip fields are cleared so nothing reports a card as
                // occupying the visual.
                if (carteDEffet == null) { kindDuClip = cleDuClip = null; return false; }
                carteDEffet.Changement += QuandLaCarteDEffetChange;
            }
            kindDuClip = kind; cleDuClip = cle;
            carteDEffet.Montrer(kind, cle);
            // If Montrer leaves the card out of its place, kindDuClip stays set. The handler stays
            // armed while the caller draws the art.
            if (!carteDEffet.OccupeSaPlace) return false;
            PoserLaCarteDansSaPlace();
            return true;
        }

        // La carte est calée sur la largeur de la place, ou sur sa hauteur si elle déborde.
        private void PoserLaCarteDansSaPlace()
        {
            // Fits the card by width first. For a 300×200 place where HauteurPour(300) gave 250,
            // the height becomes 200 and the width becomes LargeurPour(200). The rect is centred
            // on the place.
            var place = placeDuClip.rect;
            var l = Mathf.Max(0f, place.width);
            var h = UI2CarteDEffetEnJeu.HauteurPour(l);
            if (h > place.height) { h = Mathf.Max(0f, place.height); l = UI2CarteDEffetEnJeu.LargeurPour(h); }
            carteDEffet.Poser(new Rect(place.center.x - l * 0.5f, place.center.y - h * 0.5f, l, h), true);
        }

        /// <summary>
        /// The card object is kept for reuse and only stopped. Clearing the clip fields makes
        /// LaCarteOccupeLeVisuel false.
        /// </summary>
        private void EteindreLaCarteDEffet()
        {
            kindDuClip = cleDuClip = null;
            if (carteDEffet != null) carteDEffet.Arreter();
        }

        // Une carte qui cesse d'occuper sa place ne doit pas laisser la case vide : on repart sur l'art.
        private void QuandLaCarteDEffetChange(UI2CarteDEffetEnJeu carte)
        {
            // Events from another card are ignored, as are events with no clip requested and
            // events while the card still fills its place.
            if (carte == null || carte != carteDEffet || kindDuClip == null || carte.OccupeSaPlace)
                return;
            // Redraws the art with the inputs stored by PoserLIdentite, which also restores the
            // pedestal decor.
            PoserLArt(casDuClip, true, langueDuClip, policeDuClip);
        }

        /// <summary>
        /// Removes the handler added at creation, so the card no longer calls back into this
        /// destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (carteDEffet != null) carteDEffet.Changement -= QuandLaCarteDEffetChange;
        }

        // Vrai quand la vignette de l'accessoire porte une mini-scène.
        public bool PorteUneMiniScene { get; private set; }

        // iconesDeMontant / textesDeMontant : une paire par montant prévu, dans l'ordre.
        public Image[] iconesDeMontant = System.Array.Empty<Image>();

        /// <summary>
        /// Paired with iconesDeMontant by index. The number of slots used is the shorter length of
        /// the two arrays.
        /// </summary>
        public TextMeshProUGUI[] textesDeMontant = System.Array.Empty<TextMeshProUGUI>();

        /// <summary>
        /// Multiplier for every pixel gap and padding used in the layout code.
        /// </summary>
        public float echelle = 1f;

        /// <summary>
        /// Minimum gap between the end of ligneUn and the full status text.
        /// </summary>
        public float jourDuStatut = 32f;

        // Hauteur de la bande étiquette (rareté) ; seule sa largeur varie.
        public float hauteurDEtiquette = 34f;

        /// <summary>
        /// Left padding of the button, and also its right padding for every action except an open
        /// Obtenir.
        /// </summary>
        public float retraitDuBouton = 38f;

        /// <summary>
        /// The button's anchored x is set to this minus its width, so its right edge stays fixed as
        /// the width changes.
        /// </summary>
        public float bordDroitDuBouton;

        /// <summary>
        /// A value of 0 or less means the button width is not capped.
        /// </summary>
        public float largeurMaxDuBouton;

        /// <summary>
        /// Gap between the controller glyph and the next element in the button.
        /// </summary>
        public float jourDuGlyphe = 12f;

        /// <summary>
        /// The first anchored Y seen for each amount icon or text, used by Placer as a fixed
        /// baseline.
        /// </summary>
        [System.NonSerialized]
        private readonly System.Collections.Generic.Dictionary<RectTransform, float> yDesMontants = new();

        public UI2BandeDuPasse verre;

        public UI2CycloramaDuPasse cyclorama;

        public RectTransform objet;

        public Image vignette;

        public RectTransform art;

        public Image monnaieA;

        public Image monnaieB;

        public Image flaque;

        public Image touche;

        public Image ombre;

        public TextMeshProUGUI ligneUn;

        public TextMeshProUGUI statut;

        public TextMeshProUGUI nom;

        // Le corps des montants avant réduction, relevé une fois.
        [System.NonSerialized]
        private float corpsDesMontants = -1f;

        /// <summary>
        /// Base icon side, captured together with corpsDesMontants from the first icon.
        /// </summary>
        [System.NonSerialized]
        private float iconeDesMontants;

        public TextMeshProUGUI famille;

        public TextMeshProUGUI ligneDeSolde;

        public Image cadenasDuStatut;

        public RectTransform cocheDuStatut;

        public RectTransform etiquette;

        public Image fondDEtiquette;

        public TextMeshProUGUI motDEtiquette;

        public Button bouton;

        /// <summary>
        /// fondCreme is the pill used for every state except an open Obtenir online, and it is
        /// greyed when the button is inert.
        /// </summary>
        public UI2Surface fondCreme;

        /// <summary>
        /// fondOr is shown only for an open Obtenir action while online.
        /// </summary>
        public UI2MedaillonDuPasse fondOr;

        public TextMeshProUGUI motDuBouton;

        public TextMeshProUGUI prixDuBouton;

        public Image cristalDuBouton;

        // Le X de la manette, affiché dans le bouton.
        public Image glypheX;

        /// <summary>
        /// Shown only while Peinture.chargement is true; contenu is hidden in that state.
        /// </summary>
        public GameObject fantomes;

        public GameObject contenu;

        /// <summary>
        /// Phone layout: short status, centred button word, no family term, and no price or crystal
        /// in the button.
        /// </summary>
        public bool telephone;

        /// <summary>
        /// Right limit of the text area. At 0 or less, the amounts treat the width as unlimited.
        /// </summary>
        public float droiteDuTexte;

        // Signature du dernier objet posé : il n'est repeint que quand elle change.
        private string signatureDeLObjet;

        // État d'une peinture.
        public struct Peinture
        {
            public UI2ModeleDuPasse.Case cas;

            public string ligneUn;

            /// <summary>
            /// statutPlein is used on desktop unless it does not fit, in which case statutCourt
            /// replaces it.
            /// </summary>
            public string statutPlein;

            public string statutCourt;

            public string nom;

            /// <summary>
            /// Shown as the family label after the rarity tag, on desktop only.
            /// </summary>
            public string terme;

            public string ligneDeSolde;

            public bool cadenas;

            public bool coche;

            public UI2ModeleDuPasse.Action action;

            public int prix;

            /// <summary>
            /// Offline greys and disables the button, and hides the lock and the check.
            /// </summary>
            public bool horsLigne;

            /// <summary>
            /// Shows the X glyph at the start of the button.
            /// </summary>
            public bool manette;

            /// <summary>
            /// Loading state: only the placeholders are shown, and the rest of the paint is
            /// skipped.
            /// </summary>
            public bool chargement;

            // Langue annoncée pour la case.
            public string langue;

            /// <summary>
            /// Chooses the muted colour for the check instead of the full one.
            /// </summary>
            public bool cocheDiscrete;

            /// <summary>
            /// obtenirFerme marks Obtenir as closed. Closed plus obtenirInerte greys the button and
            /// makes it non-interactive.
            /// </summary>
            public bool obtenirFerme;

            public bool obtenirInerte;

            // Le mot du bouton « Obtenir » quand il est fermé.
            public string motObtenir;
        }

        // L'étiquette se pose d'abord : la famille puis les montants prennent place après elle.
        public void Peindre(Peinture p, Sprite[] pieces, Sprite jeton, TMP_FontAsset policeDeLArt)
        { Allumer(fantomes, p.chargement); Allumer(contenu, !p.chargement);
            // In loading mode the visual is emptied, which resets the signature, and the button is
            // hidden. The texts keep their old values.
            if (p.chargement)
            { ViderLObjet(); Allumer(bouton != null ? bouton.gameObject : null, false);
                return; }

            // The visual goes first; the texts and the top-line layout follow.
            PoserLObjet(p.cas, pieces, jeton, p.langue, policeDeLArt);
            Ecrire(ligneUn, p.ligneUn); Ecrire(nom, p.nom);
            // Cells that carry no object pass rarity 0 to the name painter.
            UI2EtiquetteDeRarete.PeindreLeNom(nom, p.cas.PorteUnObjet ? p.cas.rarete : 0);
            var eR = p.cas.PorteUnObjet;
            Allumer(etiquette != null ? etiquette.gameObject : null, eR && p.cas.rarete > 0);
            // x cursor along the top line. For example, a 90 px tag at scale 1 gives 104, and a 60
            // px family term then gives 182, where the amounts start.
            var droite = 0f;
            if (eR && p.cas.rarete > 0 && etiquette != null)
            {
                motDEtiquette.text = UI2Strings.Resolve(UI2Boutique.TermeDeRarete(p.cas.rarete),
                                                        p.langue, "");
                UI2EtiquetteDeRarete.Peindre(fondDEtiquette, motDEtiquette, p.cas.rarete,
                                             UI2EtiquetteDeRarete.Variante.Pleine);
                // Composer returns the tag's size, and its x value plus a 14 px scaled gap moves
                // the cursor past the tag.
                droite = UI2EtiquetteDeRarete.Composer(etiquette, motDEtiquette,
                                                       hauteurDEtiquette, 0f, 0f, false, false).x
                         + 14f * echelle;
            }
            // The family is shown only for object cells with a non-empty term, and never on phone.
            Allumer(famille != null ? famille.gameObject : null, eR && !string.IsNullOrEmpty(p.terme) && !telephone);
            if (famille != null && famille.gameObject.activeSelf)
            { famille.text = p.terme; Decaler(famille.rectTransform, droite);
                droite += famille.GetPreferredValues(famille.text).x + 18f * echelle; }
            // A null list hides every amount slot.
            PoserLesMontants(eR ? p.cas.montants : null, droite, pieces, jeton);
            // Cells without an object show the balance line in place of the amounts.
            Allumer(ligneDeSolde != null ? ligneDeSolde.gameObject : null, !eR);
            Ecrire(ligneDeSolde, eR ? string.Empty : p.ligneDeSolde);
            PoserLAction(p); PoserLeStatut(p);
        }

        // L'illustration et les monnaies de la case. La voile suit la rareté à chaque peinture ;
        // le reste n'est repeint que quand la signature change.
        private void PoserLObjet(UI2ModeleDuPasse.Case c, Sprite[] pieces, Sprite jeton, string langue,
            TMP_FontAsset policeDeLArt)
        {
            // The signature covers genre, key, the first two currencies and language. Amount
            // values are not in it, so a changed number alone does not redraw the visual.
            var signature = c.genre + "|" + c.cle + "|"
                + (c.montants != null && c.montants.Length > 0 ? c.montants[0].monnaie.ToString() : "") + "|"
                + (c.montants != null && c.montants.Length > 1 ? c.montants[1].monnaie.ToString() : "") + "|" + langue;
            // The tinted backing is updated on every paint, at 30% alpha of the rarity colour, and
            // hidden while a card fills the visual.
            var t = c.rarete > 0 && c.PorteUnObjet;
            if (touche != null)
            {
                Allumer(touche.gameObject, t && !LaCarteOccupeLeVisuel);
                if (t)
                { var tt = UI2CarteBoutique.CouleurDeRarete(c.rarete); tt.a = 0.3f; touche.color = tt; }
            }
            if (signature == signatureDeLObjet) return;
            signatureDeLObjet = signature;
            // Only accessories use the thumbnail; identity and studio pieces go through
            // PoserLIdentite.
            var piste = c.genre == UI2ModeleDuPasse.Genre.Accessoire;
            var identite = c.genre == UI2ModeleDuPasse.Genre.Identite
                        || c.genre == UI2ModeleDuPasse.Genre.PieceDeStudio;
            // Accessoire : la miniature, recouverte par la mini-scène quand elle est disponible.
            if (vignette != null)
            { Allumer(vignette.gameObject, piste);
              PorteUneMiniScene = false;
              if (piste)
              { vignette.sprite = UI2CosmeticThumbnails.Charger(c.cle, c.chapeau);
                vignette.color = vignette.sprite != null ? Color.white : Color.clear;
                vignette.enabled = vignette.sprite != null;
                // The mini-scene flag is reset above and set only for accessories, from
                // PoserSurLeRepli's result.
                PorteUneMiniScene = UI2MiniScene.PoserSurLeRepli(vignette, c.cle, c.chapeau); }
              else UI2MiniScene.ViderSur(vignette); }
            PoserLIdentite(c, identite, langue, policeDeLArt);
            var monnaies = c.genre == UI2ModeleDuPasse.Genre.Monnaies;
            // At most two coins are drawn, whatever the number of amounts.
            var nombreDePieces = monnaies && c.montants != null
                ? Mathf.Min(2, c.montants.Length) : 0;
            // The puddle shrinks to 73% under coins and stays at full size otherwise.
            if (flaque != null) flaque.transform.localScale =
                Vector3.one * (monnaies ? 0.73f : 1f);
            // The first coin is offset only when a second one exists. The second coin is always
            // drawn in its offset pose.
            PoserUneMonnaie(monnaieA, nombreDePieces >= 1, monnaies && nombreDePieces >= 1 ? c.montants[0].monnaie : 0, nombreDePieces >= 2, false, pieces, jeton);
            PoserUneMonnaie(monnaieB, nombreDePieces >= 2, monnaies && nombreDePieces >= 2 ? c.montants[1].monnaie : 0, true, true, pieces, jeton);
        }

        private void PoserUneMonnaie(Image image, bool allumee, UI2Monnaie m, bool double_,
                                     bool seconde, Sprite[] pieces, Sprite jeton)
        {
            if (image == null) return;
            Allumer(image.gameObject, allumee);
            if (!allumee) return;

            // Chooses the sprite for the currency; the jeton is passed in as well.
            image.sprite = UI2StationDuPasse.SpriteDeMonnaie(m, pieces, jeton);
            // Le jeton de repli du cristal bleu est teinté en bleu.
            image.color = m == UI2Monnaie.CristalBleu && jeton != null && image.sprite == jeton
                ? UI2Clair.Bleu : Color.white;
            var rt = image.rectTransform;
            // Offsets scale with the object's height. At height 100, the first coin sits at (-40,
            // 0) at 92% scale and the second at (46, -10) at 80%.
            var m_ = objet != null ? objet.rect.height : rt.rect.height;
            if (!double_) { rt.anchoredPosition = Vector2.zero; rt.localScale = Vector3.one; return; }
            if (!seconde) { rt.anchoredPosition = new Vector2(-m_ * 0.4f, 0); rt.localScale = Vector3.one * 0.92f; }
            else { rt.anchoredPosition = new Vector2(m_ * 0.46f, -m_ * 0.1f); rt.localScale = Vector3.one * 0.8f; }
        }

        // Les montants de la ligne : une icône + « +XXX » par montant prévu, placés après x.
        // Réduits, puis repliés à la ligne, quand ils ne tiennent pas dans la largeur du texte.
        private void PoserLesMontants(UI2ModeleDuPasse.Montant[] liste, float x, Sprite[] pieces, Sprite jeton)
        {
            // Only slots that have both an icon and a text, and a matching amount, are used.
            var n = Mathf.Min(liste != null ? liste.Length : 0, Mathf.Min(iconesDeMontant.Length, textesDeMontant.Length));
            // The base font size and icon side are read once, from the first slot, and only when
            // both of its parts exist.
            if (corpsDesMontants < 0 && textesDeMontant.Length > 0 && textesDeMontant[0] != null
                && iconesDeMontant.Length > 0 && iconesDeMontant[0] != null)
            { corpsDesMontants = textesDeMontant[0].fontSize;
                iconeDesMontants = iconesDeMontant[0].rectTransform.sizeDelta.x; }
            // Every slot is visited so extra slots are hidden. Base sizes are restored so an
            // earlier reduction is not compounded.
            for (var i = 0; i < iconesDeMontant.Length && i < textesDeMontant.Length; i++)
            {
                var aUn = i < n;
                Allumer(iconesDeMontant[i] != null ? iconesDeMontant[i].gameObject : null, aUn);
                Allumer(textesDeMontant[i] != null ? textesDeMontant[i].gameObject : null, aUn);
                if (!aUn) continue;
                iconesDeMontant[i].sprite = UI2StationDuPasse.SpriteDeMonnaie(liste[i].monnaie, pieces, jeton);
                iconesDeMontant[i].color = liste[i].monnaie == UI2Monnaie.CristalBleu && jeton != null ? UI2Clair.Bleu : Color.white;
                textesDeMontant[i].text = "+" + UI2HubScreen.Nombre(liste[i].nombre);
                textesDeMontant[i].fontSize = corpsDesMontants;
                iconesDeMontant[i].rectTransform.sizeDelta = new Vector2(iconeDesMontants, iconeDesMontants);
            }

            if (n == 0) return;
            // Available width runs from the cursor to droiteDuTexte, measured from ligneUn's x. It
            // is unlimited when no limit is set.
            var aX = ligneUn != null ? ligneUn.rectTransform.anchoredPosition.x : 0f; var disponible_ = droiteDuTexte > 0 ? (droiteDuTexte - aX - x) : float.MaxValue;
            var colle_ = 4f * echelle;
            var jour_ = 14f * echelle;
            // The first fallback tightens the gaps: 4 to 2 between icon and text, 14 to 8 between
            // amounts.
            if (Largeur(n, 1f, colle_, jour_) > disponible_) { jour_ = 8f * echelle;
                 colle_ = 2f * echelle; }
            // Toujours trop large : on réduit le corps, jusqu'à un plancher lisible.
            var e = 1f;
            if (Largeur(n, 1f, colle_, jour_) > disponible_)
            {
                // The floor is the larger of 80% of the base size and CorpsMin, as a ratio of the
                // base. For example, base 30, available 200 and width 250 give 0.8, and a floor of
                // 24/30 keeps e at 0.8.
                var cran = GetComponentInParent<UI2MenuBase>();
                var planchage = Mathf.Max(corpsDesMontants * 0.8f,
                    UI2EtiquetteDeRarete.CorpsMin(textesDeMontant[0],
                    cran != null ? cran.transform : null,
                    cran != null && UI2VarianteCompacte.EstUneVariante(cran))) / corpsDesMontants;
                e = Mathf.Clamp(disponible_ / Mathf.Max(1f, Largeur(n, 1f, colle_, jour_)),
                             Mathf.Min(1f, planchage), 1f);
                for (var i = 0; i < n; i++)
                {
                    textesDeMontant[i].fontSize = corpsDesMontants * e;
                    iconesDeMontant[i].rectTransform.sizeDelta = new Vector2(iconeDesMontants * e, iconeDesMontants * e); }
            }
            var dy = 0f;
            // Line step: the larger of the icon side and 1.25× the font size, times the scale
            // factor.
            var pas = Mathf.Max(iconeDesMontants, corpsDesMontants * 1.25f) * e;
            var largeur_ = disponible_ + x;
            // With half a pixel of tolerance, a block that is still too wide moves as a whole to a
            // new line starting at x 0.
            if (Largeur(n, e, colle_, jour_) > disponible_ + 0.5f) { x = 0; dy = -pas; disponible_ = largeur_; }
            for (var i = 0; i < n; i++)
            {
                var r = iconeDesMontants * e;
                var aLargeur = r + colle_ + textesDeMontant[i].GetPreferredValues(textesDeMontant[i].text).x;
                // Within the rows, an amount that would pass the full row width wraps; the first
                // amount never wraps.
                if (i > 0 && x + aLargeur > largeur_) { x = 0; dy -= pas; } Placer(iconesDeMontant[i].rectTransform, x + r * 0.5f, dy);
                x += r + colle_; Placer(textesDeMontant[i].rectTransform, x, dy);
                x += textesDeMontant[i].GetPreferredValues(textesDeMontant[i].text).x + jour_;
            }
        }

        // La largeur des k premiers montants au facteur r, mêmes colles que la pose.
        private float Largeur(int k, float r, float colle, float jour)
        {
            // Sums icon, glue and text width for each of the first k amounts, with a gap between
            // them but none after the last.
            var l = 0f;
            for (var i = 0; i < k; i++) l += iconeDesMontants * r + colle
                + textesDeMontant[i].GetPreferredValues(textesDeMontant[i].text).x
                + (i < k - 1 ? jour : 0f);
            return l;
        }

        // Place à x, décalé de dy depuis la hauteur relevée la première fois — jamais depuis la position courante.
        private void Placer(RectTransform t, float x, float dy)
        {
            // The baseline is recorded on the first call only, so repeated layouts add dy to a
            // fixed Y and never drift.
            if (!yDesMontants.ContainsKey(t)) yDesMontants[t] = t.anchoredPosition.y; t.anchoredPosition = new Vector2(x, yDesMontants[t] + dy);
        }

        // Le CTA de la case : mot, prix, cristal et glyphe manette, puis largeur et position du bouton.
        private void PoserLAction(Peinture p)
        {
            var aD = p.action != UI2ModeleDuPasse.Action.Aucune;
            Allumer(bouton != null ? bouton.gameObject : null, aD);
            if (!aD || bouton == null) return;
            // A closed Obtenir is aNe. An open Obtenir is dIntouchable and gets the gold style.
            // Offline, or closed and inert, greys the button.
            var aNe = p.action == UI2ModeleDuPasse.Action.Obtenir && p.obtenirFerme;
            var dIntouchable = p.action == UI2ModeleDuPasse.Action.Obtenir && !aNe; var pAfficheur = p.horsLigne || aNe && p.obtenirInerte;
            // A closed Obtenir with its own word uses that word. Every other unmatched case,
            // including a closed Obtenir without a word, gets the premium-pass wording, with the
            // price on phone.
            string texte; switch (p.action) { case UI2ModeleDuPasse.Action.Reclamer: texte = UI2Strings.Resolve("ui2_passe_k_reclamer", p.langue, "CLAIM"); break; case UI2ModeleDuPasse.Action.Equiper: texte = UI2Strings.Resolve("ui2_passe_r_equiper", p.langue, "EQUIP"); break; case UI2ModeleDuPasse.Action.Obtenir when aNe && !string.IsNullOrEmpty(p.motObtenir): texte = p.motObtenir; break; default: texte = telephone ? UI2Strings.Format("ui2_passe_r_obtenir_court", p.langue, "PREMIUM PASS · {0}", UI2HubScreen.Nombre(p.prix)) : UI2Strings.Resolve("ui2_passe_k_obtenir", p.langue, "GET PREMIUM PASS"); break; }
            motDuBouton.text = texte; motDuBouton.color = pAfficheur ? UI2Clair.Passe.EncreEteinte : UI2Clair.Encre;
            // Gold only for an open Obtenir online; cream in every other case, including offline
            // Obtenir.
            Allumer(fondOr != null ? fondOr.gameObject : null, dIntouchable && !p.horsLigne);
            Allumer(fondCreme != null ? fondCreme.gameObject : null, !dIntouchable || p.horsLigne);
            if (fondCreme != null) { var i = fondCreme.GetComponent<Image>(); if (i != null) i.color = pAfficheur ? UI2Clair.Passe.PiluleEteinte : UI2Clair.Passe.PiluleCreme; }
            bouton.interactable = !pAfficheur;
            // Price and crystal are shown only for an open Obtenir off phone with a positive
            // price.
            var nAfficheur = dIntouchable && !telephone && p.prix > 0; Allumer(prixDuBouton != null ? prixDuBouton.gameObject : null, nAfficheur);
            Allumer(cristalDuBouton != null ? cristalDuBouton.gameObject : null, nAfficheur);
            var aManette = p.manette; Allumer(glypheX != null ? glypheX.gameObject : null, aManette);
            var t = (RectTransform)bouton.transform;
            // Open Obtenir starts at a fixed 28 px padding; the other actions use retraitDuBouton.
            var x = (dIntouchable ? 28f : retraitDuBouton) * echelle;
            var largeurX = glypheX != null ? glypheX.rectTransform.rect.width : 0f;
            if (aManette && glypheX != null)
                { glypheX.rectTransform.anchoredPosition = new Vector2(x + largeurX * 0.5f, 0f); x += largeurX + jourDuGlyphe * echelle; }
            if (nAfficheur)
            {
                // The crystal comes first, then the price text, each advancing the cursor.
                var ailArgent = cristalDuBouton.rectTransform.rect.width;
                cristalDuBouton.rectTransform.anchoredPosition = new Vector2(x + ailArgent * 0.5f, 0f);
                x += ailArgent + 8f * echelle;
                prixDuBouton.text = UI2HubScreen.Nombre(p.prix);
                prixDuBouton.rectTransform.anchoredPosition = new Vector2(x, 0f);
                x += prixDuBouton.GetPreferredValues(prixDuBouton.text).x + 18f * echelle;
            }
            var aLargeurMot = motDuBouton.GetPreferredValues(texte).x;
            if (telephone)
            {
                // On phone the word is centred at half the current button width, and the button's
                // size and position are left unchanged.
                motDuBouton.alignment = TextAlignmentOptions.Midline;
                motDuBouton.rectTransform.anchoredPosition = new Vector2(t.sizeDelta.x * 0.5f, 0f);
                motDuBouton.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            }
            else
            {
                motDuBouton.rectTransform.pivot = new Vector2(0f, 0.5f);
                motDuBouton.rectTransform.anchoredPosition = new Vector2(x, 0f);
                // For example, with Reclamer, retrait 38 and an 80 px word, x reaches 156. A cap
                // of 140 gives a width of 140 at bordDroit - 140.
                x += aLargeurMot + (dIntouchable ? 30f : retraitDuBouton) * echelle;
                // La largeur suit le contenu, bornée par largeurMaxDuBouton ; le bord droit est fixe.
                var largeur = Mathf.Min(Mathf.Ceil(x), largeurMaxDuBouton > 0f ? largeurMaxDuBouton : x);
                t.sizeDelta = new Vector2(largeur, t.sizeDelta.y);
                t.anchoredPosition = new Vector2(bordDroitDuBouton - largeur, t.anchoredPosition.y);
                // Le médaillon suit la hauteur du bouton.
                if (fondOr != null) { fondOr.rayonDuMedaillon = t.sizeDelta.y * 0.5f / Mathf.Max(0.0001f, echelle); fondOr.SetVerticesDirty(); } }
        }

        private void PoserLeStatut(Peinture p)
        {
            if (statut == null) return;
            var t = telephone ? p.statutCourt : p.statutPlein;
            // Le statut plein qui ne tient pas à droite de la ligne haute se replie sur le court.
            if (!telephone && ligneUn != null && !string.IsNullOrEmpty(t))
            {
                // fin is where ligneUn's text ends; the status must fit between there plus the gap
                // and droiteDuTexte.
                var fin = ligneUn.rectTransform.anchoredPosition.x + ligneUn.GetPreferredValues(ligneUn.text).x;
                // When a lock or check is shown, one font size of room is reserved for it.
                var bis = p.cadenas || p.coche ? statut.fontSize * 1.0f : 0f;
                var disponible = droiteDuTexte - (fin + jourDuStatut * echelle);
                if (statut.GetPreferredValues(t).x + bis > disponible)
                    t = p.statutCourt;
            }

            // On phone, a status that starts with the premium prefix, formatted with an empty
            // argument, loses the space and pass name.
            if (telephone && !string.IsNullOrEmpty(t)
                && t.StartsWith(UI2Strings.Format("ui2_passe_r_jumeau", p.langue, "Premium: {0}", string.Empty)))
                t = t.Replace(" " + UI2Boutique.NomDesBaps(p.langue), string.Empty);

            var aD = string.IsNullOrEmpty(t);
            Allumer(statut.gameObject, !aD);
            // Lock and check are hidden when there is no text or when offline.
            Allumer(cadenasDuStatut != null ? cadenasDuStatut.gameObject : null, !aD && p.cadenas && !p.horsLigne);
            Allumer(cocheDuStatut != null ? cocheDuStatut.gameObject : null, !aD && p.coche && !p.horsLigne);
            // La coche porte sa couleur : discrète ou pleine.
            if (cocheDuStatut != null && p.coche)
            { var ip = cocheDuStatut.GetComponent<Image>();
                if (ip != null) ip.color = p.cocheDiscrete ? UI2Clair.Passe.CocheDiscrete : UI2Clair.Passe.CocheDuMot; }
            if (aD) return;
            statut.text = t;
            var aL = statut.GetPreferredValues(t).x;
            var cR = statut.rectTransform;
            // Une largeur fractionnaire tronquerait la queue du mot.
            cR.sizeDelta = new Vector2(Mathf.Ceil(aL) + 2f, cR.sizeDelta.y);
            // Off phone, the text's left edge is taken as its anchored x minus its width.
            var dTexte = telephone ? cR.anchoredPosition.x : cR.anchoredPosition.x - aL;
            // Téléphone : le cadenas ou la coche au départ du texte ; sinon, juste avant lui.
            var ce = p.cadenas && cadenasDuStatut != null ? cadenasDuStatut.rectTransform
                   : p.coche ? cocheDuStatut : null;
            if (ce != null && !p.horsLigne)
            {
                if (telephone)
                {
                    // On phone the icon sits at the status start, and a left margin of the icon
                    // width plus 8 pushes the text past it.
                    ce.anchoredPosition = new Vector2(cR.anchoredPosition.x + ce.sizeDelta.x * 0.5f, cR.anchoredPosition.y);
                    cR.anchoredPosition = new Vector2(cR.anchoredPosition.x, cR.anchoredPosition.y);
                    statut.margin = new Vector4(ce.sizeDelta.x + 8f * echelle, 0f, 0f, 0f);
                }
                else ce.anchoredPosition = new Vector2(dTexte - 8f * echelle - ce.sizeDelta.x * 0.5f, cR.anchoredPosition.y);
            }
            else statut.margin = Vector4.zero;
        }

        // Case retirée : oublier l'objet posé, vider la mini-scène et l'art.
        public void ViderLObjet()
        {
            // Clearing the signature makes the next PoserLObjet redraw fully, even for the same
            // cell.
            signatureDeLObjet = null;
            PorteUneMiniScene = false;
            EteindreLaCarteDEffet();
            if (vignette != null) UI2MiniScene.ViderSur(vignette);
            var a = art != null ? art.GetComponent<UI2ArtDeRecompense>() : null;
            if (a != null) a.Vider();
        }

        private static void Decaler(RectTransform r, float x)
        { if (r != null) r.anchoredPosition = new Vector2(x, r.anchoredPosition.y); }

        private static void Ecrire(TextMeshProUGUI t, string texte)
        { if (t != null) t.text = texte ?? string.Empty; }

        /// <summary>
        /// SetActive is called only when the state actually changes.
        /// </summary>
        private static void Allumer(GameObject cible, bool actif)
        { if (cible != null && cible.activeSelf != actif) cible.SetActive(actif); }
    }
}
