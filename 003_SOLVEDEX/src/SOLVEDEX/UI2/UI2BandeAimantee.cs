using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>La bande aimantée — le style des cartes.
    /// <para>Une ligne qui défile <b>en glissant</b> et <b>s'arrête toujours sur une carte</b> : on la
    /// feuillette, on ne la déroule pas.</para>
    ///
    /// <para>Le contenu : UN <b>modèle de carte</b> (inactif dans la scène) dont on réserve quelques instances,
    /// recyclées aux indices qui entrent ou sortent de la fenêtre. Rien n'est alloué au défilement. Quand la source
    /// a des sections, un en-tête (un glyphe et un libellé) se pose au-dessus de chaque section.</para>
    ///
    /// <para>Trois façons de se déplacer : le <b>glisser</b> (confié au <see cref="UI2Defilement1D"/>), les
    /// <b>flèches</b>, et la <b>molette</b> (un pas par cran).</para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2BandeAimantee : UI2ListeDeVitrine,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        [Tooltip("Le parent des cartes (étiré sur la bande).")]
        public RectTransform contenu;
        [Tooltip("L'écart entre deux cartes, et le jour de plus entre deux sections.")]
        public float ecart = 16f;
        public float jourDeSection = 28f;
        [Tooltip("Le modèle d'une carte (inactif) : la réserve en est faite.")]
        public GameObject modeleDeCarte;
        [Tooltip("Le modèle d'un en-tête de section (inactif), un glyphe et un libellé.")]
        public RectTransform modeleDEntete;
        [Tooltip("Le compteur « 4 / 40 » sous la carte du centre.")]
        public TextMeshProUGUI compteur;
        [Tooltip("Les voisins de la région : haut (fiche, rangée de la bande), bas (nav basse).")]
        public Selectable voisinHaut;
        public Selectable voisinBas;

        readonly UI2Defilement1D defilement = new UI2Defilement1D();
        readonly List<float> centres = new List<float>();
        readonly List<int> sections = new List<int>();
        readonly List<Carte> reserve = new List<Carte>();
        readonly List<Entete> entetes = new List<Entete>();
        Vector2 tailleDesCartes = UI2Clair.Vitrine.CarteBandePc;
        Vector2 tailleNominale = UI2Clair.Vitrine.CarteBandePc;
        UI2ISourceDeBande source;
        public float PositionDe(int index) => PositionPour(index);
        AjustementDeListe ajustement = new AjustementDeListe { parFenetre = 1, echelle = 1f };
        int indexCentre = -1, indexAnnonce = -1;
        float positionMin, positionMax, largeurPosee = -1f;
        bool selectionImposee, annonceParGeste, aRepeindre, avecSections;
        float yDesCartes;

        public override int IndexCentre => indexCentre;
        public override int Nombre => centres.Count;
        public override int CartesNees => reserve.Count;
        public UI2Defilement1D Defilement => defilement;
        /// <summary>Le décalage qui range une carte au bord gauche de la fenêtre, un jour en retrait.</summary>
        float DecalageDePage => Fenetre.rect.width * 0.5f - ajustement.jour - tailleDesCartes.x * 0.5f;
        RectTransform Fenetre => (RectTransform)transform;
        private readonly List<Carte> tamponLibres = new List<Carte>();

        public override void Lier(UI2ISourceDeBande s)
        {
            source = s;
            defilement.PointDArret = PointDArretLePlusProche;
        }

        public override void Reconstruire(int index, bool anime)
        {
            // Without a source, the last nominal size is kept, so the layout does not collapse to
            // zero.
            tailleNominale = source != null ? source.TailleDesCartes : tailleNominale;
            Ajuster();
            int n = centres.Count;
            // Clearing every pooled card's index means none can be matched as already showing an
            // index. Each visible index is then assigned and painted again by the forced pass
            // below.
            foreach (Carte c in reserve) c.index = -1; // la reconstruction pose chaque indice une fois
            // An empty list gives -1, which every later step reads as having no centre.
            indexCentre = n == 0 ? -1 : Mathf.Clamp(index, 0, n - 1);
            selectionImposee = indexCentre >= 0;
            if (indexCentre >= 0)
            {
                defilement.Aimanter(PositionPour(indexCentre), anime);
                // Aimanter only sets a target. Without animation, Poser also jumps the position
                // there, so the layout below does not start from the old place.
                if (!anime) defilement.Poser(PositionPour(indexCentre));
            }
            else defilement.Poser(0f);
            // Marked as already announced, so LateUpdate does not fire CarteCentree for a rebuild.
            indexAnnonce = indexCentre;
            Disposer(forcerLaPeinture: true);
        }

        public override void Rafraichir()
        {
            foreach (Carte c in reserve)
                if (c.index >= 0 && source != null && c.index < centres.Count)
                    source.PeindreLaCarte(c.objet, c.index);
        }

        public override void Centrer(int index, bool anime, bool parGeste)
        {
            if (centres.Count == 0) return;
            index = Mathf.Clamp(index, 0, centres.Count - 1);
            // The position goes to the page that holds this card in its middle, not to the card's
            // own centre. The two differ near the ends of the range.
            defilement.Aimanter(PositionPour(index), anime);
            indexCentre = index;
            // Keeps Disposer from picking the centre again from the moving position while the snap
            // animates.
            selectionImposee = true;
            Annoncer(index, parGeste);
            Disposer(forcerLaPeinture: false);
        }

        public void Deplacer(int pas)
        {
            if (centres.Count == 0) return;
            // With no centre yet, the card nearest where the scroll is heading is used. This card
            // is a centre, so it is compared without the page offset.
            int c = indexCentre >= 0 ? indexCentre : IndexDuPoint(defilement.Destination);
            Centrer(Mathf.Clamp(c + pas, 0, centres.Count - 1), anime: true, parGeste: true);
            SelectionnerLaCarteDuCentre();
        }

        public override GameObject CarteDe(int index)
        {
            foreach (Carte c in reserve)
                if (c.index == index && c.objet.activeSelf) return c.objet;
            return null;
        }
        public override Selectable EntreeDuCentre()
        {
            foreach (Carte c in reserve)
                if (c.index == indexCentre && c.objet.activeSelf) return c.entree;
            return null;
        }

        public override int Prechauffer(int voulues, int lot)
        {
            // At most lot cards are made per call, so warming the pool can be spread over frames.
            for (int i = 0; reserve.Count < voulues && i < lot; i++)
                if (NouvelleCarte() == null) break;
            // Returns how many cards are still missing, or 0 once the pool is big enough.
            return Mathf.Max(0, voulues - reserve.Count);
        }

        // ---- l'ajustement et la grille ------------------------------------

        /// <summary>Les paramètres de l'ajustement : les cartes en <b>nombre entier</b> par fenêtre, puis un seul
        /// facteur d'échelle sur l'ensemble ; le jour est la marge d'un bord, le fondu la largeur du pâlissement.</summary>
        public struct AjustementDeListe
        {
            public int parFenetre;
            public float echelle, carte, ecart, jour, fondu;
        }

        /// <summary>Le choix pur des paramètres : le nombre de cartes (au moins une) qui tient au mieux dans la
        /// fenêtre avec un jour à chaque bord, puis l'échelle qui les y fait tenir, bornée entre
        /// <paramref name="echelleMin"/> et <paramref name="echelleMax"/>. Le jour et le fondu sont des parts de la
        /// largeur d'une carte.</summary>
        public static AjustementDeListe AjusterLaListe(float fenetre, float carte, float ecart,
            float partDuJour, float partDuFondu, float echelleMin, float echelleMax)
        {
            // The card width is floored at 1 so the divisions below never go by zero.
            carte = Mathf.Max(1f, carte);
            float jour = partDuJour * carte;
            // The whole number of cards that best fits. Example: window 1000, card 200, gap 16,
            // margin 40 gives (1000-80+16)/216 = 4.33, so 4 cards. The gap is added once because n
            // cards have only n-1 gaps between them.
            int n = Mathf.Max(1, Mathf.RoundToInt((fenetre - 2f * jour + ecart) / (carte + ecart)));
            // Example: 80 + 800 + 48 = 928 wide, so the scale is 1000/928 ≈ 1.08. A clamp at 0.85
            // to 1.18 keeps this value.
            float pourLe = 2f * jour + n * carte + (n - 1) * ecart;
            float echelle = Mathf.Clamp(fenetre / Mathf.Max(1f, pourLe), echelleMin, echelleMax);
            return new AjustementDeListe
            {
                parFenetre = n, echelle = echelle,
                carte = carte * echelle, ecart = ecart * echelle,
                jour = jour * echelle, fondu = Mathf.Max(0.01f, partDuFondu * carte * echelle),
            };
        }

        /// <summary>La carte est entièrement dans la fenêtre, à un centième près.</summary>
        public static bool EntiereDansLaFenetre(float debut, float fin, float fenetre)
            => debut >= -0.01f && fin <= fenetre + 0.01f;

        /// <summary>L'opacité réelle — nulle dès que la carte quitte la fenêtre, ne serait-ce qu'en partie ;
        /// sinon chaque bord de la fenêtre pâlit sur <c>fondu</c>, à proportion de son poids.</summary>
        public static float OpaciteDansLaFenetre(float debut, float fin, float fenetre, float fondu,
            float poidsDebut, float poidsFin)
        {
            // Any part outside the window drops the card to fully transparent, with no partial
            // fade.
            if (!EntiereDansLaFenetre(debut, fin, fenetre)) return 0f;
            // Smoothstep over the fade width: 0 on the edge, 1 once the card is a fade width
            // inside.
            float versDebut = Lisse(debut / Mathf.Max(0.01f, fondu));
            float versFin = Lisse((fenetre - fin) / Mathf.Max(0.01f, fondu));
            // A weight of 0 turns that edge's fade off. The stricter of the two edges wins.
            float alpha = Mathf.Min(
                Mathf.Lerp(1f, versDebut, Mathf.Clamp01(poidsDebut)),
                Mathf.Lerp(1f, versFin, Mathf.Clamp01(poidsFin)));
            return alpha;
        }

        /// <summary>Le poids d'un bord, lu sur l'avancement depuis l'extrémité de l'amplitude : <b>0 sous 0,
        /// 1 au jour, linéaire entre les deux</b> ; un jour nul bascule d'un coup.</summary>
        public static float PoidsDuBord(float avance, float jour)
            => jour <= 0.0001f ? (avance > 0.0001f ? 1f : 0f) : Mathf.Clamp01(avance / jour);

        /// <summary>Sous ce plancher d'opacité, la carte ne se touche plus.</summary>
        public static bool Touchable(float opacite) => opacite >= 0.35f;

        static float Lisse(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>La position qui met la carte voulue au milieu des cartes d'une fenêtre, bornée à l'amplitude.</summary>
        float PositionPour(int index)
        {
            if (index < 0 || index >= centres.Count) return positionMin;
            // Integer division picks the first card of a page that puts the wanted card in its
            // middle. Example: with 4 per window, index 10 starts the page at 9. With an even
            // count, the card sits just left of the middle.
            int premier = Mathf.Clamp(index - (Mathf.Max(1, ajustement.parFenetre) - 1) / 2, 0, centres.Count - 1);
            return Mathf.Clamp(centres[premier] + DecalageDePage, positionMin, positionMax);
        }

        /// <summary>Le point d'arrêt le plus proche : une carte rangée au bord gauche, borné à l'amplitude.</summary>
        float PointDArretLePlusProche(float position)
        {
            if (centres.Count == 0) return position;
            float biaisDePage = DecalageDePage;
            // The page offset is removed before the search and added back after. The snap point is
            // therefore always a card at the left edge, clamped into the range.
            return Mathf.Clamp(centres[IndexDuPoint(position - biaisDePage)] + biaisDePage, positionMin, positionMax);
        }

        void Ajuster()
        {
            float largeurDeFenetre = Mathf.Max(1f, Fenetre.rect.width);
            ajustement = AjusterLaListe(largeurDeFenetre, tailleNominale.x, ecart,
                partDuJour: 0.2f, partDuFondu: 0.36f,
                echelleMin: 0.85f, echelleMax: 1.18f);
            // Only the width is scaled. The height keeps the nominal size.
            tailleDesCartes = new Vector2(ajustement.carte, tailleNominale.y);
            centres.Clear();
            sections.Clear();
            int n = source != null ? Mathf.Max(0, source.NombreDeCartes) : 0;
            // secPrec starts at int.MinValue, so no real section matches it. No section gap is
            // added before the first card, because that step only runs for i > 0.
            float c = 0f; int secPrec = int.MinValue; avecSections = false;
            for (int i = 0; i < n; i++)
            {
                int sec = source.SectionDe(i);
                avecSections |= sec >= 0;
                if (i > 0)
                {
                    c += ajustement.carte + ajustement.ecart;
                    // A change of section adds a scaled extra gap. Card centres therefore are not
                    // evenly spaced.
                    if (sec != secPrec) c += jourDeSection * ajustement.echelle; // le jour des sections
                }
                centres.Add(c); sections.Add(sec);
                secPrec = sec;
            }
            // The size is only written when it actually changes, which avoids extra layout
            // rebuilds.
            foreach (Carte carte in reserve)
                if ((carte.rect.sizeDelta - tailleDesCartes).sqrMagnitude > 0.0001f)
                    carte.rect.sizeDelta = tailleDesCartes;
            BornerLeDefilement();
        }

        /// <summary>L'indice dont le centre est le plus proche du point ; à égalité, le plus petit.</summary>
        public int IndexDuPoint(float position)
        {
            int n = centres.Count;
            if (n == 0) return -1;
            int lo = 0, hi = n - 1;
            while (lo < hi)
            {
                int mi = (lo + hi) >> 1;
                // Binary search for the first centre that is not below the point. The centres
                // rise, so this is valid.
                if (centres[mi] < position) lo = mi + 1; else hi = mi;
            }
            // Compares with the previous centre. On a tie, the smaller index wins.
            return lo > 0 && Mathf.Abs(centres[lo - 1] - position) <= Mathf.Abs(centres[lo] - position)
                ? lo - 1 : lo;
        }

        void BornerLeDefilement()
        {
            // An empty list pins the range at 0, so the scroll cannot move.
            if (centres.Count == 0) { positionMin = positionMax = 0f; defilement.Borner(0f, 0f); return; }
            // De la première carte rangée à gauche à la dernière rangée à droite.
            float biaisDePage = DecalageDePage;
            positionMin = centres[0] + biaisDePage;
            // Max keeps the range from inverting when all cards fit in one window. The strip then
            // has a single stop.
            positionMax = Mathf.Max(positionMin, centres[centres.Count - 1] - biaisDePage);
            defilement.Borner(positionMin, positionMax);
        }

        // ---- le cycle ------------------------------------------------------

        void OnEnable() => aRepeindre = true; // revenir d'un menu, les cartes sont repeintes

        /// <summary>
        /// Makes a pending repaint happen when the strip comes back.
        /// </summary>
        void OnDisable()
        {
            // Un glisser interrompu : on pose où l'on est.
            if (defilement.EnGlisse) defilement.Poser(defilement.Position);
        }

        void LateUpdate()
        {
            // Unscaled time keeps the strip moving while game time is paused.
            bool aBouge = defilement.Avancer(Time.unscaledDeltaTime) || defilement.EnGlisse;
            float largeur = Fenetre.rect.width;
            // largeurPosee starts at -1, so the first frame always builds the layout.
            if (!Mathf.Approximately(largeur, largeurPosee))
            {
                // Une largeur nouvelle refait le pas et garde la carte du centre sous le centre.
                largeurPosee = largeur;
                Ajuster();
                // During a drag the finger owns the position, so it is not moved to the centre
                // card.
                if (indexCentre >= 0 && selectionImposee && !defilement.EnGlisse)
                {
                    if (defilement.EnMouvement) defilement.Aimanter(PositionPour(indexCentre), true);
                    else defilement.Poser(PositionPour(indexCentre));
                }
                aBouge = true;
            }
            if (aBouge || aRepeindre) Disposer(forcerLaPeinture: aRepeindre);
            // An index reached by a drag is announced only once motion stops. This avoids a
            // CarteCentree call for every card passed.
            if (!defilement.EnMouvement && indexAnnonce != indexCentre && indexCentre >= 0)
                Annoncer(indexCentre, parGeste: true); // le glissement du doigt, annoncé à l'arrivée
        }

        void Disposer(bool forcerLaPeinture)
        {
            aRepeindre = false;
            PoserLaHauteurDesCartes();
            RectTransform f = Fenetre;
            float largeur = Mathf.Max(1f, f.rect.width);
            float position = defilement.Position;
            int n = centres.Count;
            // Only after a drag or wheel gesture is the centre worked out from the position. An
            // imposed centre is kept while it animates.
            if (n > 0 && !selectionImposee) indexCentre = IndexDuPoint(position);

            // L'ensemble visible = fenêtre élargie d'une carte de chaque côté : les cartes qui entrent sont
            // peintes avant d'être vues.
            float moitie = largeur * 0.5f + tailleDesCartes.x;
            // Les poids des bords : le fondu ne mord qu'en s'éloignant des extrémités de l'amplitude.
            float poidsGauche = PoidsDuBord(position - positionMin, ajustement.jour);
            float poidsDroit = PoidsDuBord(positionMax - position, ajustement.jour);
            int premier = n == 0 ? 0 : IndexDuPoint(position - moitie);
            int dernier = n == 0 ? -1 : IndexDuPoint(position + moitie);
            int voulues = Mathf.Max(0, dernier - premier + 1);

            // The pool only grows, and not at all without a model or parent. Later steps must
            // allow for fewer cards than wanted.
            while (reserve.Count < voulues)
                if (NouvelleCarte() == null) break;

            // Une carte qui quitte l'ensemble visible rend sa place aussitôt.
            List<Carte> libres = tamponLibres;
            libres.Clear();
            foreach (Carte c in reserve)
            {
                // Cards outside the range are released first, so they can be reused for indices
                // that just came into view.
                if (c.index < premier || c.index > dernier || c.index >= n)
                { c.index = -1; libres.Add(c); }
            }
            for (int i = premier; i <= dernier && i < n; i++)
            {
                Carte carte = CarteQuiMontre(i);
                if (carte == null)
                {
                    // With the pool used up, the indices that are left stay without a card this
                    // frame.
                    if (libres.Count == 0) break;
                    carte = libres[libres.Count - 1];
                    libres.RemoveAt(libres.Count - 1);
                    carte.index = i;
                    if (!carte.objet.activeSelf) carte.objet.SetActive(true);
                    // A reused card is painted only when its index changes. Otherwise only a
                    // forced pass repaints it.
                    source?.PeindreLaCarte(carte.objet, i);
                }
                else if (forcerLaPeinture) source?.PeindreLaCarte(carte.objet, i);
                // L'ancre est le centre (pivot 0,5 ; le centre de la fenêtre est son origine locale).
                float u = centres[i] - position;
                carte.rect.anchoredPosition = new Vector2(u, yDesCartes);
                // The card's left edge, measured from the left edge of the window, as the opacity
                // test needs.
                float debut = u + largeur * 0.5f - tailleDesCartes.x * 0.5f;
                float alpha = OpaciteDansLaFenetre(debut, debut + tailleDesCartes.x, largeur, ajustement.fondu,
                    poidsDebut: poidsGauche, poidsFin: poidsDroit);
                carte.groupe.alpha = alpha;
                bool touchable = Touchable(alpha);
                carte.groupe.blocksRaycasts = touchable;
                carte.groupe.interactable = touchable;
            }
            foreach (Carte c in libres) if (c.objet.activeSelf) c.objet.SetActive(false);

            PoserLesEntetes(position, largeur, premier, dernier, poidsGauche, poidsDroit);

            if (compteur != null)
            {
                // The counter shows only for sectioned sources with at least one card.
                bool montrer = avecSections && n > 0;
                if (compteur.gameObject.activeSelf != montrer) compteur.gameObject.SetActive(montrer);
                if (montrer)
                {
                    // Invariant culture keeps the digits the same in every locale.
                    string texte = (indexCentre + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " / " + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (compteur.text != texte) compteur.text = texte;
                }
            }
        }

        // ---- la hauteur des cartes -----------------------------------------

        /// <summary>Avec des sections, les cartes descendent au bas du conteneur et laissent la place des
        /// en-têtes au-dessus ; sans section, elles restent au centre.</summary>
        void PoserLaHauteurDesCartes()
        {
            float h = contenu != null ? contenu.rect.height : 0f;
            // Centred cards have a y of 0. With sections, they are pushed down to the bottom edge
            // of the content.
            yDesCartes = avecSections ? -Mathf.Max(0f, h - tailleDesCartes.y) * 0.5f : 0f;
        }

        // ---- la réserve ----------------------------------------------------

        Carte CarteQuiMontre(int index)
        {
            foreach (Carte c in reserve) if (c.index == index) return c;
            return null;
        }

        Carte NouvelleCarte()
        {
            if (modeleDeCarte == null || contenu == null) return null;
            GameObject objet = Instantiate(modeleDeCarte, contenu, false);
            objet.name = "Carte" + reserve.Count;
            var carte = new Carte
            {
                objet = objet,
                rect = (RectTransform)objet.transform
            };
            // L'ancrage et le pivot au centre.
            carte.rect.anchorMin = carte.rect.anchorMax = new Vector2(0.5f, 0.5f);
            carte.rect.pivot = new Vector2(0.5f, 0.5f);
            carte.rect.sizeDelta = tailleDesCartes;
            carte.groupe = objet.GetComponent<CanvasGroup>();
            if (carte.groupe == null) carte.groupe = objet.AddComponent<CanvasGroup>();
            // Can be null. The navigation wiring below and EntreeDuCentre both allow for that.
            carte.entree = objet.GetComponent<Selectable>();
            var port = objet.GetComponent<UI2CarteDeBande>();
            if (port == null) port = objet.AddComponent<UI2CarteDeBande>();
            port.bande = this;
            port.carte = carte.rect;
            if (carte.entree != null)
            {
                // Horizontal nul (UI2CarteDeBande s'en charge) ; vertical aux voisins posés.
                Navigation n = carte.entree.navigation;
                n.mode = Navigation.Mode.Explicit;
                n.selectOnLeft = null; n.selectOnRight = null;
                n.selectOnUp = voisinHaut; n.selectOnDown = voisinBas;
                carte.entree.navigation = n;
            }
            // A new card stays hidden until Disposer gives it an index.
            objet.SetActive(false);
            reserve.Add(carte);
            return carte;
        }

        /// <summary>L'index qu'une carte réservée montre.</summary>
        internal int IndexDeLaCarte(RectTransform carte)
        {
            foreach (Carte c in reserve) if (c.rect == carte) return c.index;
            return -1;
        }

        // ---- les actions de style ------------------------------------------

        public void Toucher(int index) // l'autre carte : on la centre
        {
            if (index < 0 || index >= centres.Count) return;
            Centrer(index, anime: true, parGeste: true);
        }

        public void Valider(int index) // une carte à côté est d'abord centrée, celle du centre est validée
        {
            if (index < 0 || index >= centres.Count || source == null) return;
            // The first submit on a side card only centres it. Only a card already in the centre
            // is validated.
            if (index != indexCentre) { Centrer(index, anime: true, parGeste: true); return; }
            source.CarteValidee(index);
        }

        void Annoncer(int index, bool parGeste)
        {
            indexAnnonce = index;
            annonceParGeste = parGeste;
            source?.CarteCentree(index, parGeste);
        }

        void SelectionnerLaCarteDuCentre()
        {
            // Laid out first, so the new centre card already exists and is active before it is
            // searched for.
            Disposer(forcerLaPeinture: false);
            Selectable entree = EntreeDuCentre();
            EventSystem es = EventSystem.current;
            // On ne prend le focus que s'il est déjà dans la bande.
            if (entree != null && es != null && es.currentSelectedGameObject != entree.gameObject
                && UI2CarteDeBande.FocusDansLaBande(this))
                es.SetSelectedGameObject(entree.gameObject);
        }

        /// <summary>Pose les voisins de la région : sur chaque carte réservée, le haut (la fiche ou la rangée
        /// de la bande) et le bas (la nav basse) qu'on lui désigne.</summary>
        public override void PoserLesVoisins(Selectable haut, Selectable bas)
        {
            voisinHaut = haut;
            voisinBas = bas;
            foreach (Carte c in reserve)
            {
                if (c.entree == null) continue;
                Navigation n = c.entree.navigation;
                n.mode = Navigation.Mode.Explicit;
                n.selectOnLeft = null;
                n.selectOnRight = null;
                n.selectOnUp = haut;
                n.selectOnDown = bas;
                c.entree.navigation = n;
            }
        }

        // ---- les sections ---------------------------------------------------

        void PoserLesEntetes(float position, float largeur, int premier, int dernier, float poidsGauche, float poidsDroit)
        {
            int utilises = 0;
            // Headers need a model, a source and at least one visible card.
            if (modeleDEntete != null && source != null && centres.Count > 0 && premier <= dernier)
            {
                float biaisDeCarte = tailleDesCartes.x * 0.5f;
                for (int i = premier; i <= dernier && i < centres.Count;)
                {
                    int sec = sections[i];
                    // The section's full extent is found from any visible card. A section that
                    // started before premier still gets its header.
                    int du = i; while (du > 0 && sections[du - 1] == sec) du--;
                    int au = i; while (au + 1 < centres.Count && sections[au + 1] == sec) au++;
                    // A negative section has no header, but its cards are skipped all the same.
                    if (sec >= 0)
                    {
                        Entete e = EnteteNumero(utilises++);
                        // The text is only set again when the header now shows another section.
                        // This avoids re-sizing the text every frame.
                        if (e.section != sec)
                        {
                            e.section = sec;
                            e.libelle.text = source.LibelleDeSection(sec, out Sprite glyphe) ?? string.Empty;
                            if (e.glyphe != null) { e.glyphe.sprite = glyphe; e.glyphe.enabled = glyphe != null; }
                            UI2GrilleToutVoir.EpouserLeTexte(e.rect, e.libelle);
                        }
                        // Les bords de la section dans la fenêtre ; l'en-tête reste dedans tant qu'elle s'y voit.
                        float bordGauche = centres[du] - biaisDeCarte - position + largeur * 0.5f;
                        float bordDroit = centres[au] + biaisDeCarte - position + largeur * 0.5f;
                        float epaisseur = e.rect.rect.width;
                        // The header follows the section's left edge but stops a quarter card
                        // inside the window, so it stays readable.
                        float feuilleDansLaFenetre = Mathf.Max(bordGauche, tailleDesCartes.x * 0.25f);
                        // It also never passes the section's right edge minus its own width. It
                        // therefore leaves the window with the last card of its section.
                        feuilleDansLaFenetre = Mathf.Min(feuilleDansLaFenetre,
                            bordDroit - epaisseur);
                        e.rect.anchoredPosition = new Vector2(feuilleDansLaFenetre - largeur * 0.5f, e.rect.anchoredPosition.y);
                        if (e.groupe != null)
                            e.groupe.alpha = OpaciteDansLaFenetre(feuilleDansLaFenetre, feuilleDansLaFenetre + epaisseur,
                                largeur, ajustement.fondu,
                                poidsDebut: poidsGauche,
                                poidsFin: poidsDroit);
                        if (!e.rect.gameObject.activeSelf) e.rect.gameObject.SetActive(true);
                    }
                    i = au + 1;
                }
            }
            for (int k = utilises; k < entetes.Count; k++)
            {
                if (entetes[k].rect.gameObject.activeSelf) entetes[k].rect.gameObject.SetActive(false);
                // The unused header's section is reset, so a later reuse always sets its text
                // again.
                entetes[k].section = int.MinValue;
            }
        }

        private sealed class Carte
        {
            public GameObject objet;
            public RectTransform rect;
            public CanvasGroup groupe;
            public Selectable entree;
            public int index = -1;
        }

        private sealed class Entete
        {
            public RectTransform rect;
            public TextMeshProUGUI libelle;
            public Image glyphe;
            public CanvasGroup groupe;
            public int section = int.MinValue;
        }
        static CanvasGroup GroupeDe(RectTransform r)
        {
            CanvasGroup g = r.GetComponent<CanvasGroup>();
            return g != null ? g : r.gameObject.AddComponent<CanvasGroup>();
        }
        Entete EnteteNumero(int k)
        {
            while (entetes.Count <= k)
            {
                // Copies are made next to the model, in the same parent.
                RectTransform r = Instantiate(modeleDEntete, modeleDEntete.parent, false);
                r.name = "Entete" + entetes.Count;
                // A left pivot makes anchoredPosition the header's left edge, which matches the
                // positions worked out above.
                r.pivot = new Vector2(0f, 0.5f);
                entetes.Add(new Entete { groupe = GroupeDe(r), rect = r, libelle = UI2GrilleToutVoir.LibelleDEntete(r),
                    glyphe = r.Find("Glyphe") != null ? r.Find("Glyphe").GetComponent<Image>() : null });
            }
            return entetes[k];
        }

        // ---- le glisser ----------------------------------------------------

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || centres.Count == 0) return;
            defilement.CommencerAGlisser();
            // From now on the centre follows the position, through Disposer.
            selectionImposee = false; // la carte la plus proche devient le centre
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!defilement.EnGlisse) return;
            RectTransform f = Fenetre;
            Camera cam = eventData.pressEventCamera;
            // Both the current and the previous pointer points go into window space. The pointer
            // move is thereby measured in local units, whatever the canvas scale.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(f, eventData.position, cam, out Vector2 local)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(f, eventData.position - eventData.delta, cam, out Vector2 precedent))
                return;
            // The sign is flipped: dragging right brings earlier cards into view.
            defilement.Glisser(-(local.x - precedent.x), Time.unscaledDeltaTime);
            Disposer(forcerLaPeinture: false);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!defilement.EnGlisse) return;
            defilement.Lacher(); // aimantation vers le point d'arrêt le plus proche
        }

        public void OnScroll(PointerEventData eventData) // un pas par cran de molette
        {
            // The larger axis wins. An upward vertical wheel moves back, so its sign is flipped.
            float delta = Mathf.Abs(eventData.scrollDelta.x) > Mathf.Abs(eventData.scrollDelta.y)
                ? eventData.scrollDelta.x : -eventData.scrollDelta.y;
            if (Mathf.Abs(delta) < 0.01f) return;
            // Each wheel event moves one card, whatever its size.
            Deplacer(delta > 0f ? 1 : -1);
        }
    }

    /// <summary>La carte d'une bande aimantée : les flèches gauche et droite, le clic et la validation sont
    /// renvoyés à la bande.</summary>
    [DisallowMultipleComponent]
    public sealed class UI2CarteDeBande : MonoBehaviour, IMoveHandler, IPointerClickHandler, ISubmitHandler
    {
        [HideInInspector] public UI2BandeAimantee bande;
        [HideInInspector] public RectTransform carte;

        public void OnMove(AxisEventData eventData)
        {
            if (bande == null) return;
            if (eventData.moveDir == MoveDirection.Left)
            {
                bande.Deplacer(-1);
                eventData.Use();
            }
            else if (eventData.moveDir == MoveDirection.Right)
            {
                bande.Deplacer(1);
                eventData.Use();
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A click that ends a drag does not centre or pick the card.
            if (bande == null || eventData.dragging) return; // un déplacement n'élit pas la carte
            bande.Toucher(bande.IndexDeLaCarte(carte));
        }

        public void OnSubmit(BaseEventData eventData)
        {
            if (bande == null) return;
            bande.Valider(bande.IndexDeLaCarte(carte));
        }

        /// <summary>Vrai quand le focus est déjà sur un objet de la bande.</summary>
        public static bool FocusDansLaBande(UI2BandeAimantee bande)
        {
            EventSystem es = EventSystem.current;
            GameObject sel = es != null ? es.currentSelectedGameObject : null;
            return sel != null && bande != null && sel.transform.IsChildOf(bande.transform);
        }
    }
}
