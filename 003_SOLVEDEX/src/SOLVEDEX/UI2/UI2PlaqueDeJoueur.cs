using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une plaque des résultats : médaillon + rang + pseudo, puis les puces qui disent
    /// s'il est vous, ex æquo, ou le titre gagné en fin de partie. Le médaillon est teinté
    /// de la couleur de son rang ; les textes viennent des catalogues de la langue courante.
    /// Une carte de joueur (bannière, cadre, icône, titre) peut s'y ajouter.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2PlaqueDeJoueur : MonoBehaviour
    {
        [Header("Les cotes (unités de toile, posées par l'assembleur)")]
        public float diametre = 44f;
        public float pad = 14f;
        public float corpsNom = 28f;
        public float corpsMeta = 27f;
        public float pseudoMax = 210f;

        public bool   joueur;     // la rangée du joueur d'ici
        public UI2Surface       fond;
        public Image            medaillon;
        public TextMeshProUGUI  rang;
        public TextMeshProUGUI  pseudo;
        public TextMeshProUGUI  tag;        // le tag du compte, sous le pseudo
        public RectTransform    puceToi;    // rangée du dessus : marque le vôtre
        public TextMeshProUGUI  toi;
        public RectTransform    puceExAequo;
        public TextMeshProUGUI  exAequo;
        public RectTransform    puceTitre;  // rangée du dessous : le titre de fin de partie
        public TextMeshProUGUI  titre;

        /// Le titre de carte rendu, en entier, avant toute coupe sur un mot.
        /// Vide tant qu'aucun titre de carte n'est posé.
        public string TitreDeCarteEntier { get; private set; } = string.Empty;
        [NonSerialized] public bool titreSurLaLigneDuTag;
        [NonSerialized] bool cartePortee;
        [NonSerialized] UI2CarteDeJoueur carte;
        [NonSerialized] float dephasageDeLaCarte;
        [NonSerialized] RectTransform hoteBanniere;
        [NonSerialized] RectTransform hoteIcone;
        [NonSerialized] RectTransform hoteTitre;
        [NonSerialized] Image cadreDeCarte;
        const float LargeurDeMesureDuTitre = 4096f;

        public bool CartePortee => cartePortee;
        public UI2CarteDeJoueur Carte => carte;
        /// L'espace donné au titre de carte sur sa rangée, net de son habillage et de la
        /// médaille. 0 quand aucun titre de carte n'est posé.
        public float PlaceDuTitreDeCarte { get; private set; }

        /// <summary>
        /// Retient la carte du joueur (complétée de ses défauts), si elle est portée, et le
        /// déphasage de ses animations. Elle est disposée au prochain <see cref="Poser"/>.
        /// </summary>
        public void PoserLaCarte(bool porte, UI2CarteDeJoueur carteDuJoueur, float dephasage)
        {
            cartePortee = porte;
            carte = carteDuJoueur.AvecDefauts();
            dephasageDeLaCarte = dephasage;
        }

        /// <summary>Un hôte créé par nous, jamais sauvegardé : rangement du prefab préservé.</summary>
        static RectTransform NouvelHote(string nom, Transform parent)
        {
            GameObject go = new GameObject(nom, typeof(RectTransform)) { hideFlags = HideFlags.DontSave };
            var r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            return r;
        }

        void EteindreLaCarte()
        {
            if (hoteBanniere != null) hoteBanniere.gameObject.SetActive(false);
            if (hoteIcone    != null) hoteIcone.gameObject.SetActive(false);
            if (hoteTitre    != null) hoteTitre.gameObject.SetActive(false);
            if (cadreDeCarte != null) cadreDeCarte.gameObject.SetActive(false);
        }

        float HauteurDuTitreDeCarte => Mathf.Ceil(corpsMeta * 1.3f);

        /// <summary>
        /// Le décor de la carte : bannière + cadre + icône + titre, juste au-dessus du fond,
        /// derrière le reste de la plaque. Les éléments déjà placés glissent pour faire place
        /// à l'icône et la plaque grandit ; rend la nouvelle taille. Sans carte portée, le
        /// décor s'éteint et la taille reste celle reçue.
        /// </summary>
        Vector2 DisposerLaCarte(Vector2 taille, bool aUnTitreDeFin)
        {
            if (!cartePortee)
            {
                EteindreLaCarte();
                return taille;
            }
            var racine = (RectTransform)transform;
            float reste = diametre, hauteurDuTitre = HauteurDuTitreDeCarte;
            // The banner goes just above the background when the background is a direct child of
            // the plate; otherwise it goes first. Either way the card decor stays behind the name,
            // rank and chips.
            int pile = fond != null && fond.transform.parent == transform ? fond.transform.GetSiblingIndex() + 1 : 0;

            // All four hosts are created together on the first call, so a non-null banner host
            // means the frame, icon and title hosts exist too.
            if (hoteBanniere == null)
            {
                hoteBanniere = NouvelHote("CarteBanniere", racine);
                cadreDeCarte = UI2CalquesDeCarte.Procedural("CarteCadre", racine,
                    UI2CalqueAnime.Mode.Bord, UI2Clair.Rarete.Commun);
                // DontSave keeps this generated frame out of the saved prefab, the same as the
                // hosts from NouvelHote.
                cadreDeCarte.gameObject.hideFlags = HideFlags.DontSave;   // rangement du prefab préservé
                cadreDeCarte.raycastTarget = false;
                hoteIcone = NouvelHote("CarteIcone", racine);
                hoteTitre = NouvelHote("CarteTitre", racine);
            }
            hoteBanniere.SetSiblingIndex(pile);
            cadreDeCarte.transform.SetSiblingIndex(pile + 1);   // sous le pseudo/badge quand le nom débordera
            hoteBanniere.gameObject.SetActive(true); cadreDeCarte.gameObject.SetActive(true);
            hoteIcone.gameObject.SetActive(true);
            // A card whose title is the key "title_rookie" shows no title row at all.
            bool auTitre = !string.Equals(carte.titre, "title_rookie", StringComparison.Ordinal);
            hoteTitre.gameObject.SetActive(auTitre);
            // Le titre est d'abord posé sur une largeur de mesure pour connaître la
            // place qu'il demande, médaille et habillage compris.
            float ladeDuTitre = auTitre ? hauteurDuTitre + 4f : 0f;
            float place = 0f;

            if (auTitre)
            {
                var titreDuJoueur = UI2TitreDeCarte.Assurer(hoteTitre,
                    pseudo != null ? pseudo.font : null);
                titreDuJoueur.SansTitreDeBase = true;
                // The very wide measuring box keeps the title from wrapping, so the preferred
                // width is its full single-line length.
                hoteTitre.sizeDelta = new Vector2(LargeurDeMesureDuTitre, hauteurDuTitre);
                titreDuJoueur.Regler(joueur ? 0f : 0.5f, hauteurDuTitre,
                    corpsMeta * 0.82f, hauteurDuTitre, true);
                titreDuJoueur.Poser(carte.titre, carte.medaille, carte.palette);
                string titreRendu = titreDuJoueur.TexteRendu;
                TitreDeCarteEntier = titreRendu ?? string.Empty;
                // Needed width is text, plus decoration, plus medal, rounded up, plus 2. An empty
                // rendered title needs 0.
                float besoinDuTitre = titreDuJoueur.Texte != null
                                      && !string.IsNullOrEmpty(titreRendu)
                    ? Mathf.Ceil(titreDuJoueur.Texte.GetPreferredValues(titreRendu).x
                                 + HabillageDe(titreDuJoueur) + LargeurDeLaMedaille) + 2f
                    : 0f;
                // La rangée du joueur prend tout ce qu'il faut au titre ; la pile
                // le borne d'après la largeur permise au pseudo.
                place = joueur
                    ? besoinDuTitre
                    : Mathf.Min(besoinDuTitre, pseudoMax * (titreSurLaLigneDuTag ? 1.15f : 1.7f));
            }

            // Dans la pile, le titre peut prendre la ligne du tag : le tag se cache
            // et le titre ne réclame pas de hauteur en plus.
            bool surLeBadge = auTitre && !joueur && titreSurLaLigneDuTag
                              && tag != null && tag.gameObject.activeSelf;
            // The tag's y is read before the tag is hidden, so the title can sit exactly where the
            // tag was.
            float yDuBadge = surLeBadge ? tag.rectTransform.anchoredPosition.y : 0f;
            if (surLeBadge)
            {
                tag.gameObject.SetActive(false);
                ladeDuTitre = 0f;
            }

            // Width starts from the layout already computed; the card only adds to it.
            float larg = taille.x, haut = taille.y + ladeDuTitre;
            if (joueur)
            {
                // The shift makes room for the icon next to the medallion. With diametre 44 and
                // pad 14 that is 44 + 8.4 = 52.4.
                float glisseT = reste + pad * 0.6f;
                larg += glisseT;
                // La bande ne dépasse pas la plaque : le décor tient dans la case.
                float bande = Mathf.Max(reste, corpsNom * 0.72f + 22f);
                float yPlaque = -(pad * 0.7f + bande * 0.5f);
                Placer(hoteIcone, pad + reste + pad * 0.6f, yPlaque, reste, reste);
                Glisser(pseudo != null ? pseudo.rectTransform : null, glisseT, 0f);
                Glisser(puceToi, glisseT, 0f);
                Glisser(puceExAequo, glisseT, 0f);
                Glisser(puceTitre, glisseT, -ladeDuTitre);
                // The second column starts after the medallion, the icon and their gaps, and the
                // title aligns on it.
                float xCol2 = pad + reste + pad * 0.8f + glisseT;
                // La plaque s'élargit au besoin pour tenir le titre de carte.
                if (auTitre)
                {
                    // The plate only widens for the title, never narrows.
                    larg = Mathf.Max(larg, xCol2 + place + pad);
                    Placer(hoteTitre, xCol2,
                        -(pad * 0.7f + bande + 4f) - hauteurDuTitre * 0.5f,
                        larg - xCol2 - pad, hauteurDuTitre);
                }
            }
            else
            {
                // The stack is at least wide enough for the medallion and icon side by side (110.8
                // with the defaults), and for the capped title plus padding.
                larg = Mathf.Max(Mathf.Max(larg, 2f * reste + 6f + 1.2f * pad), place + 2f * pad);
                // The medallion with its rank moves left by half a diameter plus 3, and the icon
                // sits mirrored to the right. With 44 that is 25 on each side.
                float rang2 = reste * 0.5f + 3f;
                Glisser(medaillon != null ? medaillon.rectTransform : null, -rang2, 0f);
                Glisser(rang != null ? rang.rectTransform : null, -rang2, 0f);
                PlacerAuCentre(hoteIcone, rang2, 0f, reste, reste);
                if (auTitre)
                {
                    PlacerAuCentre(hoteTitre, 0f,
                        surLeBadge ? yDuBadge : -(taille.y - pad * 0.5f) - hauteurDuTitre * 0.5f,
                        larg - 2f * pad, hauteurDuTitre);
                }
            }
            racine.sizeDelta = new Vector2(larg, haut);
            // The corner radius never exceeds 30% of the plate height. The background keeps the
            // smaller value, and the frame and banner use the same one.
            float rayon = fond != null ? Mathf.Min(fond.rayonElement, haut * 0.3f) : 22f;
            if (fond != null) fond.rayonElement = rayon;
            UI2CalquesDeCarte.Etirer(hoteBanniere, 0f);
            // The frame is stretched 16 units beyond the plate, matching bordMarge below.
            UI2CalquesDeCarte.Etirer(cadreDeCarte.rectTransform, -16f);
            var calques = cadreDeCarte.GetComponent<UI2CalqueAnime>();
            if (calques != null)
            {
                calques.bordMarge   = 16f;
                calques.filetBlanc  = true;
                calques.parametres  = new Vector4(rayon, 5f, 0f, 0f);
            }
            var bandeau = UI2BanniereDeCarte.Assurer(hoteBanniere);
            bandeau.Poser(carte.banniere, UI2FormatDeBanniere.Plaque, racine, rayon, 2f, false,
                          dephasageDeLaCarte, _ => PeindreLeCadreDeCarte(rayon));
            if (joueur)
                bandeau.PoserLeFondu(false, 0.38f, 0.6f, 0.28f, 2.2f, UI2Clair.Blanc);
            else
                bandeau.PoserLeFondu(true, 0.02f, 0.2f, 0.82f, 0.42f, UI2Clair.Blanc);

            UI2IconeCadree.Assurer(hoteIcone).Poser(carte.icone, carte.cadre, dephasageDeLaCarte);
            // The title is set again now that its host has its final width. Only then can it be
            // cut to fit; the first pass only measured it.
            if (auTitre)
            {
                var titreDuJoueur = UI2TitreDeCarte.Assurer(hoteTitre,
                                                            pseudo != null ? pseudo.font : null);
                titreDuJoueur.Regler(joueur ? 0f : 0.5f, hauteurDuTitre,
                    corpsMeta * 0.82f, hauteurDuTitre, true);
                titreDuJoueur.Poser(carte.titre, carte.medaille, carte.palette);
                CouperLeTitreSurUnMot(titreDuJoueur);
            }
            // The frame is painted at once too, not only when the banner callback fires.
            PeindreLeCadreDeCarte(rayon);
            return new Vector2(larg, haut);
        }

        /// <summary>
        /// Ce que les décors du titre de carte ajoutent autour de son texte : le décalage
        /// gauche du texte, ou à défaut une fois et demie la hauteur du titre.
        /// </summary>
        float HabillageDe(UI2TitreDeCarte t)
        {
            float habillage = t != null && t.Texte != null ? t.Texte.rectTransform.offsetMin.x : 0f;
            // With no positive left offset on the text, decoration is taken as 1.5 times the title
            // height.
            return habillage > 0f ? habillage : HauteurDuTitreDeCarte * 1.5f;
        }

        /// Médaille comprise quand il y en a une.
        float LargeurDeLaMedaille =>
            string.IsNullOrEmpty(carte.medaille) ? 0f : HauteurDuTitreDeCarte + 6f;

        /// <summary>
        /// Un titre trop long pour sa place se ferme sur un mot, suivi de « … », sans finir
        /// sur un séparateur. Au pire seul le premier mot reste.
        /// </summary>
        void CouperLeTitreSurUnMot(UI2TitreDeCarte t)
        {
            TextMeshProUGUI texte = t != null ? t.Texte : null;
            string entier = t != null ? t.TexteRendu : string.Empty;
            // The width is reset first, so it stays 0 whenever no title text is rendered.
            PlaceDuTitreDeCarte = 0f;
            if (texte == null || string.IsNullOrEmpty(entier)) return;
            TitreDeCarteEntier = entier;
            // La place du titre elle-même : nette de l'habillage et de la médaille.
            float largeurMax = ((RectTransform)t.transform).rect.width - HabillageDe(t)
                               - LargeurDeLaMedaille;
            PlaceDuTitreDeCarte = largeurMax;
            // The 0.5 margin absorbs rounding so a title that just fits is not cut.
            if (texte.GetPreferredValues(entier).x <= largeurMax + 0.5f) return;
            string[] mots = entier.Split(' ');
            // The longest prefix is tried first. At one word the cut is taken even if it still
            // overflows.
            for (int coupe = mots.Length - 1; coupe >= 1; coupe--)
            {
                // A prefix ending on "·", "-" or "—" is skipped so the ellipsis never follows a
                // separator.
                if (mots[coupe - 1] == "\u00b7" || mots[coupe - 1] == "-" || mots[coupe - 1] == "—")
                    continue;                       // pas de séparateur trompeur avant l'ellipse
                string ferme = string.Join(" ", mots, 0, coupe) + "…";
                if (texte.GetPreferredValues(ferme).x <= largeurMax + 0.5f || coupe == 1)
                {
                    texte.text = ferme;
                    return;
                }
            }
        }

        /// <summary>Repeint le cadre de la carte selon sa palette et la bannière posée.</summary>
        void PeindreLeCadreDeCarte(float rayon)
        {
            if (cadreDeCarte == null || hoteBanniere == null) return;
            UI2CalquesDeCarte.PeindreLeVraiCadre(
                cadreDeCarte, hoteBanniere.GetComponent<UI2BanniereDeCarte>(),
                carte.palette, rayon, 5f, 16f, dephasageDeLaCarte, false, true);
        }

        static void Glisser(RectTransform r, float dx, float dy)
        {
            if (r != null) r.anchoredPosition += new Vector2(dx, dy);
        }

        public Vector2 Taille { get; private set; }

        /// <summary>
        /// Remplit la plaque depuis le modèle des résultats et rend la largeur demandée.
        /// Un joueur absent cache la plaque ; un rang inférieur à 1 n'affiche pas de chiffre.
        /// </summary>
        public float Poser(UI2ModeleDesResultats.Joueur j, string langue)
        {
            bool present = j.present;
            // An absent player hides the whole plate, and the caller gets width 0 and Taille zero.
            gameObject.SetActive(present);
            if (!present) { Taille = Vector2.zero; return 0f; }

            if (medaillon != null) medaillon.color = TeinteDuRang(j.rang);
            if (rang != null)
                rang.text = j.rang >= 1 ? UI2ModeleDesResultats.Chiffre(j.rang) : string.Empty;

            // Le pseudo et le tag sont neutralisés avant affichage ; rien d'un nom ne se traduit.
            string pseudoNu = UI2Handle.Neutraliser(j.pseudo ?? string.Empty);
            string tagNu = UI2Handle.Neutraliser(j.tag ?? string.Empty);
            if (joueur)
            {
                // Sur votre rangée, le tag suit le pseudo, en plus petit et teinté.
                if (pseudo != null)
                {
                    pseudo.richText = true;
                    // Rich text is turned on here because the tag is inlined with size and colour
                    // tags. With an empty tag only the name is shown.
                    pseudo.text = tagNu.Length > 0
                        ? pseudoNu + "<size=86%><color=#"
                          + ColorUtility.ToHtmlStringRGB(UI2Clair.Resultats.TagDuPseudo)
                          + ">" + tagNu + "</color></size>"
                        : pseudoNu;
                }
                if (toi != null) toi.text = UI2Strings.Resolve("ui2_resultats_toi", langue, "You");
            }
            else
            {
                if (pseudo != null) pseudo.text = pseudoNu;
                if (tag != null)
                {
                    tag.color = UI2Clair.Resultats.TagDuPseudo;
                    tag.text = tagNu;
                    tag.gameObject.SetActive(tagNu.Length > 0);
                }
            }
            if (exAequo != null)
                exAequo.text = UI2Strings.Resolve("ui2_resultats_ex_aequo", langue, "tied");
            // The tie chip is shown only for ties; its text is still set each time.
            if (puceExAequo != null) puceExAequo.gameObject.SetActive(j.exAequo);

            // Le titre de fin : le serveur envoie une clé du catalogue, traduite dans la
            // langue courante ; sans texte, pas de puce.
            string titreMot = string.IsNullOrEmpty(j.titreDeFin)
                ? string.Empty : UI2Strings.Resolve(j.titreDeFin, langue, string.Empty);
            bool aUnTitre = !string.IsNullOrEmpty(titreMot);
            if (titre != null)
            {
                titre.color = UI2Clair.Resultats.EncreDeBonus;
                titre.text = titreMot;
            }
            if (puceTitre != null) puceTitre.gameObject.SetActive(aUnTitre);

            // The base layout runs first. The card then shifts those elements and enlarges the
            // size, so the order must stay.
            Taille = joueur ? DisposerLaRangee(j.exAequo, aUnTitre)
                            : DisposerLaPile(j.exAequo, aUnTitre, tagNu.Length > 0);
            Taille = DisposerLaCarte(Taille, aUnTitre);
            return Taille.x;
        }

        /// <summary>
        /// Teinte du médaillon selon le rang : l'or, l'argent, le bronze, puis le verre au rang 4+.
        /// </summary>
        public static Color TeinteDuRang(int rang)
        {
            switch (rang)
            {
                case 1: return UI2Clair.Resultats.MedailleOr;
                case 2: return UI2Clair.Resultats.MedailleArgent;
                case 3: return UI2Clair.Resultats.MedailleBronze;
                default: return UI2Clair.Resultats.MedailleVerre;
            }
        }

        /// La hauteur d'une puce, d'après le corps des textes secondaires.
        float HauteurDePuce => Mathf.Ceil(corpsMeta * 1.45f);

        static float Chasse(TextMeshProUGUI t, string texte) =>
            t != null && !string.IsNullOrEmpty(texte)
                ? Mathf.Ceil(t.GetPreferredValues(texte).x) : 0f;

        float LargeurDePuce(TextMeshProUGUI t)
        {
            if (t == null) return 0f;
            return Chasse(t, t.text) + corpsMeta * 1.2f;   // glyphe + marges internes de la puce
        }

        /// <summary>La rangée du joueur d'ici : médaillon à gauche, pseudo et puces à
        /// sa droite, puce du titre de fin sous le pseudo.</summary>
        Vector2 DisposerLaRangee(bool egal, bool aUnTitre)
        {
            float d = diametre;
            // Le nom prend la largeur nécessaire.
            float wNom = Chasse(pseudo, pseudo != null ? pseudo.text : string.Empty);
            float wToi = toi != null ? Chasse(toi, toi.text) + corpsMeta * 1.1f : 0f;
            float wTitre = aUnTitre ? LargeurDePuce(titre) + corpsMeta * 0.2f : 0f;
            float wEgal = egal ? LargeurDePuce(exAequo) : 0f;

            // Row width covers the medallion, gap, name, "You" chip and optional tie chip. For
            // example, with name 100, You 60 and no tie: 44 + 11.2 + 100 + 12 + 60 = 227.2.
            float w = d + pad * 0.8f + wNom + 12f + wToi + (egal ? (10f + wEgal) : 0f);
            // La puce du titre reste alignée sous le nom.
            float w2 = d + pad * 0.8f + wTitre;
            // The wider of the two lines, plus horizontal padding, rounded up.
            float wTotal = Mathf.Ceil(Mathf.Max(w, w2) + 2f * pad);
            // La première ligne prend la hauteur du médaillon, au moins celle du nom.
            float dMedaillon = Mathf.Max(d, corpsNom * 0.72f + 22f);
            float hauteurDu2 = aUnTitre ? HauteurDePuce + 8f : 0f;
            // Height is the first line, the optional title line and 0.7·pad above and below.
            float hTotal = Mathf.Ceil(dMedaillon + hauteurDu2 + 2f * pad * 0.7f);
            ((RectTransform)transform).sizeDelta = new Vector2(wTotal, hTotal);
            // The radius is at most 26 and at most 30% of the height.
            if (fond != null) fond.rayonElement = Mathf.Min(26f, hTotal * 0.3f);

            float yC = -(pad * 0.7f + dMedaillon * 0.5f);
            float x = pad;

            Placer(medaillon != null ? medaillon.rectTransform : null, x, yC, d, d);
            Placer(rang != null ? rang.rectTransform : null, x, yC, d, d);

            float xCol2 = x + d + pad * 0.8f;
            Placer(pseudo != null ? pseudo.rectTransform : null, xCol2, yC, wNom + 4f, dMedaillon);

            if (puceToi != null)
                Placer(puceToi, xCol2 + wNom + 12f, yC, wToi, Mathf.Ceil(corpsMeta * 1.25f));
            if (egal && puceExAequo != null)
                Placer(puceExAequo, xCol2 + wNom + 12f + wToi + 10f, yC, wEgal, HauteurDePuce);

            float yC2 = -(pad * 0.7f + dMedaillon + 4f);
            if (aUnTitre && puceTitre != null)
                Placer(puceTitre, xCol2, yC2 - HauteurDePuce * 0.5f, wTitre,
                       Mathf.Ceil(corpsMeta * 1.5f));

            return new Vector2(wTotal, hTotal);
        }

        /// <summary>Les autres joueurs : une pile centrée — médaillon, nom sous lui, tag,
        /// puis la puce ex æquo et la puce du titre de fin.</summary>
        Vector2 DisposerLaPile(bool egal, bool aUnTitre, bool aUnTag)
        {
            float d = diametre;
            // The name width is capped at pseudoMax. Longer names wrap, and the height allows up
            // to about two lines (2.4 × corpsNom).
            float wNom = Mathf.Min(Chasse(pseudo, pseudo != null ? pseudo.text : string.Empty), pseudoMax);
            float wBadge = aUnTag ? Chasse(tag, tag.text) : 0f;
            float wTexte = Mathf.Max(wNom, wBadge);
            float wTitre = aUnTitre ? LargeurDePuce(titre) : 0f;
            float wEgal = egal ? LargeurDePuce(exAequo) : 0f;

            float w = Mathf.Ceil(Mathf.Max(Mathf.Max(wTexte + 2f * pad, wTitre + 1.6f * pad),
                                           Mathf.Max(wEgal + 1.6f * pad, d * 2.4f)));
            float hNom = corpsNom * 1.2f;
            if (pseudo != null)
                hNom = Mathf.Min(Mathf.Ceil(pseudo.GetPreferredValues(pseudo.text,
                                     wNom + 2f, 0f).y), Mathf.Ceil(corpsNom * 2.4f));
            float hBadge = aUnTag ? Mathf.Ceil(corpsNom * 1.2f) : 0f;   // corps du tag + marge
            // yC runs downward from just under the medallion, and each element placed subtracts
            // its height.
            float yC = -(d * 0.5f + 8f);

            var r = (RectTransform)transform;

            PlacerAuCentre(medaillon != null ? medaillon.rectTransform : null, 0f, 0f, d, d);
            PlacerAuCentre(rang != null ? rang.rectTransform : null, 0f, 0f, d, d);
            PlacerAuCentre(pseudo != null ? pseudo.rectTransform : null, 0f, yC - hNom * 0.5f,
                           wNom + 2f, hNom);
            yC -= hNom;

            // Le tag du compte sous le pseudo.
            if (aUnTag)
            {
                PlacerAuCentre(tag.rectTransform, 0f, yC - hBadge * 0.5f, wBadge + 2f, hBadge);
                yC -= hBadge;
            }

            yC -= 6f;

            if (egal && puceExAequo != null)
            {
                PlacerAuCentre(puceExAequo, 0f, yC - HauteurDePuce * 0.5f, wEgal, HauteurDePuce);
                yC -= HauteurDePuce + 6f;
            }
            if (aUnTitre && puceTitre != null)
            {
                PlacerAuCentre(puceTitre, 0f, yC - HauteurDePuce * 0.5f, wTitre, HauteurDePuce);
                yC -= HauteurDePuce + 6f;
            }

            // The final height is the distance consumed plus half a pad at the bottom.
            float h = Mathf.Ceil(-yC + pad * 0.5f);
            r.sizeDelta = new Vector2(w, h);
            if (fond != null)
            {
                // Le fond occupe toute la case : sans ses ancres elles restent celles du
                // prefab et le fond ne suit plus la plaque.
                var fct = (RectTransform)fond.transform;
                // These anchors and offsets make the background fill the plate rect.
                fct.anchorMin = Vector2.zero; fct.anchorMax = Vector2.one;
                fct.offsetMin = Vector2.zero; fct.offsetMax = Vector2.zero;
                fond.rayonElement = Mathf.Min(22f, h * 0.28f);
            }
            return new Vector2(w, h);
        }

        /// <summary>
        /// Case ancrée au coin haut-gauche : bord gauche à x, centrée en y sur yCentre.
        /// </summary>
        static void Placer(RectTransform r, float x, float yCentre, float largeur, float hauteur)
        {
            if (r == null) return;
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);   // coin haut-gauche
            r.pivot = new Vector2(0f, 0.5f);
            r.sizeDelta = new Vector2(largeur, hauteur);
            r.anchoredPosition = new Vector2(x, yCentre);
        }

        /// Case ancrée au milieu du haut, centrée sur x et sur yCentre : la pile.
        static void PlacerAuCentre(RectTransform r, float x, float yCentre, float largeur, float hauteur)
        {
            if (r == null) return;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(largeur, hauteur);
            r.anchoredPosition = new Vector2(x, yCentre);
        }
    }
}
