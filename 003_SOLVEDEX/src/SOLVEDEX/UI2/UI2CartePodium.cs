/*
 * Lays out and fills one column of the end-of-match podium. There are two layouts. When vitrine is
 * set, DisposerLaVitrine builds the column upward from its position: the plaque is sized from the
 * pseudo and title, the icon sits above the plaque, and the floor (SolY) sits above the icon. The
 * creature and banner stand on that floor, and the column height follows from them. Otherwise
 * PoserLaPosition places the socle, medal, score, name plaque and creature at fixed heights, all
 * raised by ExcedentDePile. Montrer takes one match line, hides the column for an absent seat,
 * then tints the case, sets its frame, creature and reward bubbles, and positions it. Position and
 * positionPosee record the last layout, so later setters and LateUpdate can run it again.
 * AlignerLesColonnes gives a set of columns a shared pseudo baseline and a shared bubble-stack
 * excess.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une colonne du podium de fin de partie, de la colonne centrale aux colonnes latérales.
    ///
    /// Une fin de match ne connaît que des &lt;see cref="UI2Stubs.LigneDeMatch"/&gt; réelles : on
    /// pose ses sièges et son score sur le socle. Une case sans composant garde ses valeurs
    /// d'inspecteur.
    /// </summary>
    public sealed class UI2CartePodium : MonoBehaviour
    {
        /// <summary>
        /// Chooses the showcase layout: PoserLaCarte and DisposerLaVitrine return at once when it
        /// is false, and PoserLaPosition, Montrer, RemonterLesBulles and AppliquerLExcedentDePile
        /// branch on it.
        /// </summary>
        public bool vitrine;
        public RectTransform etendard;
        public RectTransform hoteBanniere;
        public Image cadreEtendard;
        public RectTransform tringle;
        public Sprite lumiere;
        public RectTransform hoteIcone;
        public RectTransform plaque;
        public RectTransform hoteTitre;
        public GameObject chipToi;
        public GameObject chipBot;
        /// <summary>
        /// Set by DisposerLaVitrine to 12 units above the column bottom and exposed read-only
        /// through ReposDeLaPlaque, so other code can return the plaque to where the layout put it.
        /// </summary>
        Vector2 reposDeLaPlaque;

        public const float LargeurEnMelee = 287f;
        public const float LargeurEnEquipe = 218f;
        public const float Hauteur = 590f;
        public const float EcartEnMelee = 46f;
        public const float EcartEnEquipe = 53f;
        public const float RangY = 32f;
        public const float RangCote = 46f;
        public const float CreatureHauteur = 262f;
        public const float CreatureY = 184f;
        /// <summary>
        /// Lowest y the pseudo may take in PlacerLePseudoA, and the starting value of
        /// LigneDeBaseDesPseudos, so a shared baseline never falls below it.
        /// </summary>
        public const float PseudoY = 232f;
        public const float PseudoCorps = 26f;
        public const float BullesY = 172f;
        public const float BullesBas = 24f;
        public const float EcartPseudoBulles = 22f;
        /// <summary>
        /// Highest y PlacerLePseudoA accepts; a higher request is clamped to this and logged with
        /// the PileTropHauteTag text.
        /// </summary>
        public const float PseudoYPlafond = 257f;
        /// <summary>
        /// Same text that PlacerLePseudoA writes at the start of its warning, so the log line can
        /// be found by this tag.
        /// </summary>
        public const string PileTropHauteTag = "UI2_FIN_PILE_DE_BULLES_TROP_HAUTE";
        public const float CouronneCote = 85f;

        public Image voileTeinte;
        public Image cadre;
        public CadreDisponible[] cadresDisponibles;
        /// <summary>
        /// The shown code never reads this identifier: IndexDeCadre falls back to index 0 for an
        /// unknown id, not to this name.
        /// </summary>
        public const string CadreDefautIdentifiant = "cadre_simple";
        public Image lisereVainqueur;
        public Image halo;
        public Image losangeRang;
        public TextMeshProUGUI rang;
        public UI2CreatureStage creature;
        public Image silhouette;
        public TextMeshProUGUI pseudo;
        public Image couronne;
        public RectTransform listeBulles;
        public GameObject sceauPret;
        /// <summary>
        /// Many paths test this flag. Montrer with a position stops after filling when it is false.
        /// PlacerLePseudoA leaves the pseudo alone when it is true, and OrdonneeDePseudoVoulue then
        /// answers PseudoY. ExcedentDePileVoulu and AppliquerLExcedentDePile only act when it is
        /// true. OnDisable resets the column's y only when it is true.
        /// </summary>
        public bool clair;
        public Image socle;
        public Mesh socleEquipeMesh;
        public Material socleEquipeMateriau;
        /// <summary>
        /// Indexed by podium position in PoserLaPosition; a position past the end of the array, or
        /// a null entry, hides the socle image.
        /// </summary>
        public Sprite[] socles;
        public Image medaille;
        /// <summary>
        /// Indexed by clamped place in both layouts; a missing or null sprite deactivates the medal
        /// instead of showing an empty image.
        /// </summary>
        public Sprite[] medailles;
        public Image lisereJoueur;
        public Image pointJoueur;
        public RectTransform plaqueNom;
        public RectTransform plaqueScore;
        public TextMeshProUGUI valeurScore;
        /// <summary>
        /// Same text that Montrer writes at the start of its warning when it hides a column for an
        /// absent player.
        /// </summary>
        public const string SiegeAbsentTag = "UI2_FIN_SIEGE_ABSENT_REFUSE";

        /// <summary>Hauteur du centre de l'étendard telle qu'elle fut posée.</summary>
        public float CentreDeLEtendardY { get; private set; }
        /// <summary>
        /// Floor of the showcase: the top of the icon's ring plus a per-place gap. The creature box
        /// and the banner are both measured up from it.
        /// </summary>
        public float SolY { get; private set; }
        public float LargeurDuSocle { get; private set; }
        /// <summary>
        /// Column height last computed by DisposerLaVitrine; it is written to both the
        /// RectTransform height and the LayoutElement's preferred height.
        /// </summary>
        public float HauteurDeVitrine { get; private set; }

        /// <summary>Échelle relative de la créature, rapportée au sommet du crâne, pour la hauteur de l'étendard.</summary>
        public static float EchelleRelativeDuPodium(float hauteurDeLEtendard, float hauteurDeLaScene, bool vainqueur)
        {
            // A non-positive banner or scene height gives 0 rather than a division by zero or a
            // negative scale. For team cases DisposerLaVitrine passes 0 directly instead of
            // calling this.
            if (hauteurDeLEtendard <= 0f || hauteurDeLaScene <= 0f)
                return 0f;
            // The banner height is divided by the scene height scaled by the skull-top ratio, so
            // doubling the banner height doubles the relative scale handed to the creature.
            return hauteurDeLEtendard / (hauteurDeLaScene * UI2CreatureSommet.SommetDuCrane);
        }
        /// <summary>Descente de toute la colonne — le vainqueur reste seul au sommet de la tribune.</summary>
        public float DecalageDuSocle { get; set; }

        /// <summary>Échelle de la plaque. 0 ou moins : la plaque garde l'échelle 1.</summary>
        public float EchelleDeLaPlaque { get; set; } = 1f;
        /// <summary>Case d'une ligne d'équipe — pas une place classée du podium.</summary>
        public bool EnEquipe { get { return Position < 0; } }
        public Vector2 ReposDeLaPlaque { get { return reposDeLaPlaque; } }
        public UI2CarteDeJoueur CarteVitrine { get { return carteVitrine; } }
        /// <summary>
        /// Card stored by PoserLaCarte. Readers check carteVitrinePosee first, so a showcase that
        /// never received a card skips the palette and rank logic.
        /// </summary>
        UI2CarteDeJoueur carteVitrine;
        bool carteVitrinePosee;
        /// <summary>Le titre de la plaque — posé ou non, c'est ce qui dit si la plaque le porte.</summary>
        bool titreMontreALaPose = true;
        /// <summary>
        /// Looked up lazily by TitreMontre from hoteTitre, and kept out of serialization so each
        /// instance searches again after loading.
        /// </summary>
        [NonSerialized] UI2TitreDeCarte titreDeLaPlaque;
        [NonSerialized] Image medailleDuTitre;

        /// <summary>Pose la carte du joueur sur la vitrine : étendard, icône cadrée et titre.</summary>
        public void PoserLaCarte(UI2CarteDeJoueur carte, float dephasage)
        {
            // Only showcase columns carry a player card; on other columns the call does nothing
            // and the card stays unset.
            if (!vitrine)
                return;
            // The card is kept in the form AvecDefauts returns and marked as set, so
            // HabillerLeRang, PeindreLeCadreDeLEtendard and AnneauDeRangVoulu may read it from now
            // on.
            carteVitrine = carte.AvecDefauts();
            carteVitrinePosee = true;
            if (hoteBanniere != null && etendard != null)
            {
                // The banner is anchored by its top centre and handed a callback that repaints the
                // banner frame, so the frame colours follow whatever the banner ends up showing.
                UI2BanniereDeCarte banniere = UI2BanniereDeCarte.Assurer(hoteBanniere);
                banniere.AncrerLaCouverture(new Vector2(0.5f, 1f));
                banniere.Poser(carteVitrine.banniere, UI2FormatDeBanniere.Carte, etendard, 10f, 0f, false, dephasage,
                    _ => PeindreLeCadreDeLEtendard(dephasage));
                banniere.PoserLeFondu(true, 0f, 0f, 0f, 1f, Color.clear);
            }
            if (hoteIcone != null)
            {
                UI2IconeCadree.Assurer(hoteIcone).Poser(carteVitrine.icone, carteVitrine.cadre, dephasage);
                // Moving the medal to the last sibling draws it over the framed icon just set
                // under the same host.
                if (medaille != null && medaille.transform.parent == hoteIcone)
                    medaille.transform.SetAsLastSibling();
            }
            if (hoteTitre != null)
            {
                UI2TitreDeCarte titre = UI2TitreDeCarte.Assurer(hoteTitre, pseudo != null ? pseudo.font : null);
                // The title line height and font size come from the compact-aware properties, so
                // the compact variant gets its taller, larger title line.
                titre.Regler(0.5f, TitreHauteurDePlaque, TitreCorpsDePlaque, 30f, true, true);
                titre.SansTitreDeBase = true;
                titre.Poser(carteVitrine.titre, carteVitrine.medaille, carteVitrine.palette);
            }
            // Painted once now as well as through the banner callback, so the frame and rank
            // colours are right even before that callback runs.
            PeindreLeCadreDeLEtendard(dephasage);
            // If the column was already laid out, the new title and icon can change the plaque
            // width, so the layout runs again at the same position.
            if (positionPosee)
                DisposerLaVitrine(Position);
        }

        /// <summary>Un titre se montre s'il a un texte rendu ou une médaille visible.</summary>
        bool TitreMontre()
        {
            // The lookup repeats while either cache is still null, so a title component or medal
            // added later is found on a later call.
            if (titreDeLaPlaque == null || medailleDuTitre == null)
            {
                if (hoteTitre != null)
                {
                    titreDeLaPlaque = hoteTitre.GetComponent<UI2TitreDeCarte>();
                    Transform medaille = titreDeLaPlaque != null ? hoteTitre.Find("Medaille") : null;
                    medailleDuTitre = medaille != null ? medaille.GetComponent<Image>() : null;
                }
            }
            // With no title component the line is treated as shown, so the layout keeps the title
            // row's space.
            if (titreDeLaPlaque == null)
                return true;
            if (!string.IsNullOrEmpty(titreDeLaPlaque.TexteRendu))
                return true;
            return medailleDuTitre != null && medailleDuTitre.enabled;
        }

        /// <summary>
        /// Unity calls this every frame while the column is enabled; it only acts on a showcase
        /// whose position has been laid out.
        /// </summary>
        void LateUpdate()
        {
            if (!vitrine || !positionPosee)
                return;
            // Le titre peut apparaître ou disparaître après la pose : la vitrine se redispose.
            if (hoteTitre != null && TitreMontre() != titreMontreALaPose)
            {
                DisposerLaVitrine(Position);
                return;
            }
            // The ring is reassessed every frame because the icon's frame content can arrive after
            // the layout; it is re-posed with the radius stored by the last PoserLAnneauDeRang.
            if (AnneauDeRangVoulu() != anneauVoulu)
                PoserLAnneauDeRang(anneauPose);
        }

        void PeindreLeCadreDeLEtendard(float dephasage)
        {
            // The card palette is passed only once a card is set. HabillerLeRang runs right after,
            // so the rank metal can override the frame colour that was just painted.
            UI2CalquesDeCarte.PeindreLeVraiCadre(cadreEtendard,
                hoteBanniere != null ? hoteBanniere.GetComponent<UI2BanniereDeCarte>() : null,
                carteVitrinePosee ? carteVitrine.palette : null, 10f, 6f, 12f, dephasage, false, false);
            HabillerLeRang();
        }

        /// <summary>La bordure d'étendard prend le métal du rang, et le vainqueur garde sa radiance.</summary>
        void HabillerLeRang()
        {
            bool fondMisAuRang = false;
            // Team positions are negative and clamp to entry 0; the upper clamp keeps any large
            // position inside the MetalDeRang table.
            int rang = Mathf.Clamp(Position, 0, UI2Clair.Victoire.MetalDeRang.Length - 1);
            UI2BanniereDeCarte banniereDeLaVitrine = hoteBanniere != null ? hoteBanniere.GetComponent<UI2BanniereDeCarte>() : null;
            // The rank metal applies only to a ranked showcase whose card has no palette and whose
            // banner rarity rank is 1 or less, so rarer banners keep their own frame colour.
            if (cadreEtendard != null && carteVitrinePosee && !EnEquipe && string.IsNullOrEmpty(carteVitrine.palette) && UI2RaretesDeRecompenses.Rang("banner", carteVitrine.banniere) <= 1)
            {
                cadreEtendard.color = UI2Clair.Victoire.MetalDeRang[rang];
                // The banner fill also takes the rank colour, but only when the banner component
                // exists and either shows no content or is the literal "banner_default" id.
                fondMisAuRang = banniereDeLaVitrine != null
                    && (banniereDeLaVitrine.Contenu == null
                        || string.Equals(carteVitrine.banniere, "banner_default", StringComparison.Ordinal));
            }
            // The fade is set on every call, with a clear colour when the rank fill does not
            // apply, so an earlier rank fill does not linger.
            if (banniereDeLaVitrine != null)
                banniereDeLaVitrine.PoserLeFondu(true, 0.18f, 0.86f, 0.5f, 1.14f,
                    fondMisAuRang ? UI2Clair.Victoire.MetalDeRangFond[rang] : Color.clear);
        }
        /// <summary>Les insignes « toi » et « bot » ; « bot » ne s'affiche pas sur la case du joueur.</summary>
        public void PoserLesChips(bool toi, bool bot)
        {
            if (chipToi != null)
                chipToi.SetActive(toi);
            // The bot chip is hidden on the player's own case even if bot is true.
            if (chipBot != null)
                chipBot.SetActive(bot && !toi);
            // Visible chips decide where the ready seal goes, so the corners are placed again
            // after any chip change.
            PoserLesCoins();
        }

        /// <summary>Les insignes dans les coins du médaillon, le sceau à leur suite.</summary>
        void PoserLesCoins()
        {
            const float marge = 10f;
            const float gros = 6f;
            // gaucheCommune starts one margin to the left. largeurCommune grows to the widest
            // active chip plus 6, and the seal is later placed after them.
            float largeurCommune = 0f, gaucheCommune = -marge;
            foreach (GameObject chip in new[] { chipToi, chipBot })
            {
                RectTransform racine = chip != null ? chip.transform as RectTransform : null;
                if (racine == null)
                    continue;
                // Chips are enlarged 1.25 times. On the compact variant the scale grows so the
                // text reads at least 17 units: a 13-unit font gives 17 / (13 × 0.78) ≈ 1.68.
                float echelle = 1.25f;
                if (PlaqueCompacte)
                {
                    TMP_Text texte = chip.GetComponentInChildren<TMP_Text>(true);
                    float corps = texte != null && texte.fontSize > 0.01f ? texte.fontSize : 13f;
                    echelle = Mathf.Max(echelle, 17f / (corps * 0.78f));
                }
                // A top-left anchor and pivot let the y value below push the chip up past the
                // column's top edge, leaving it 6 units inside.
                racine.anchorMin = racine.anchorMax = new Vector2(0f, 1f);
                racine.pivot = new Vector2(0f, 1f);
                racine.localScale = Vector3.one * echelle;
                // L'insigne s'ancre sur sa hauteur de boîte, pas sur son image mise à l'échelle.
                float hauteurEcranDeLInsigne = racine.sizeDelta.y * echelle;
                // The layout is rebuilt only for a chip active in the hierarchy, so its preferred
                // width is current before it is measured.
                if (chip.activeInHierarchy)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(racine);
                float largeurEcranDeLInsigne = LayoutUtility.GetPreferredWidth(racine) * echelle;
                float gauche = GaucheDUnCoinLoinDuMedaillon(largeurEcranDeLInsigne, hauteurEcranDeLInsigne, gros, -marge);
                racine.anchoredPosition = new Vector2(gauche, hauteurEcranDeLInsigne - gros);
                // Only chips switched on themselves count toward the seal's offset; gaucheCommune
                // ends as the left edge of the last such chip.
                if (chip.activeSelf)
                {
                    largeurCommune = Mathf.Max(largeurCommune, largeurEcranDeLInsigne + 4f + 2f);
                    gaucheCommune = gauche;
                }
            }
            RectTransform sceau = sceauPret != null ? sceauPret.transform as RectTransform : null;
            if (sceau != null)
            {
                sceau.anchorMin = sceau.anchorMax = new Vector2(0f, 1f);
                sceau.pivot = new Vector2(0.5f, 0.5f);
                float hauteur = sceau.sizeDelta.y;
                // The seal's centre x is half its height plus the larger of the chips' right edge
                // and the margin. With no active chip that is max(-10 + 0, 10) = 10.
                sceau.anchoredPosition = new Vector2(hauteur * 0.5f + Mathf.Max(gaucheCommune + largeurCommune, marge), hauteur * 0.5f - gros);
            }
        }

        /// <summary>
        /// Le bord gauche d'un insigne de coin, écarté assez pour ne pas mordre sur le médaillon de l'icône,
        /// sans sortir de la colonne.
        /// </summary>
        float GaucheDUnCoinLoinDuMedaillon(float largeur, float hauteur, float dedans, float voulu)
        {
            // Without a plaque, or with an empty chip size, the requested left edge is used
            // unchanged.
            if (plaque == null || largeur <= 0f || hauteur <= 0f)
                return voulu;
            bool enEquipe = Position < 0;
            int rang = Mathf.Clamp(Position, 0, 2);
            // Geometry comes from the same icon diameter and gap tables as DisposerLaVitrine, so
            // the chip avoids the icon where it is actually drawn.
            float diametre = enEquipe ? 72f : UI2Clair.Victoire.Icone[rang];
            float air = enEquipe ? 12f : UI2Clair.Victoire.IconeAir[rang];
            float iconeRayon = diametre * 0.62f;
            float largeurPlaque = plaque.sizeDelta.x;
            float milieu = largeurPlaque * 0.5f;
            // ligneDuCoin is the height from the plaque top to the icon centre, and decalageEnY is
            // the chip centre above the anchor, so placard is their vertical gap.
            float ligneDuCoin = air + iconeRayon;
            float demiMedaillon = hauteur * 0.5f;
            float decalageEnY = hauteur - dedans - demiMedaillon;
            // The clearance radius is the icon's visible radius (0.56 × diameter) plus 8 plus half
            // the chip height. For a team case with a 20-high chip: 40.32 + 8 + 10 = 58.32 against
            // a gap of 56.64 − 4 = 52.64.
            float medaillon = diametre * 0.56f + 8f + demiMedaillon;
            float avecLeBord = voulu;
            float placard = ligneDuCoin - decalageEnY;
            // When the clearance exceeds the vertical gap, Pythagoras gives the horizontal
            // distance the chip must keep from the centre: √(58.32² − 52.64²) ≈ 25.1. The min only
            // ever moves the chip further left.
            if (medaillon > placard)
                avecLeBord = Mathf.Min(avecLeBord, milieu - Mathf.Sqrt(medaillon * medaillon - placard * placard) - (largeur - demiMedaillon));
            // The floor keeps the chip from leaving the column: the plaque is centred, so the
            // column edge lies half the width difference to the left of the plaque.
            float plancher = -(LargeurDeLaColonne() - largeurPlaque) * 0.5f;
            return Mathf.Max(avecLeBord, plancher);
        }

        /// <summary>
        /// Dispose la vitrine à sa place : plaque, pseudo, titre, bulles, icône, médaille, créature,
        /// étendard et tringle, puis la hauteur de la colonne.
        /// </summary>
        public void DisposerLaVitrine(int position)
        {
            if (!vitrine)
                return;
            // Position is recorded before any measuring, since LargeurDeLaColonne's callees, the
            // rank dressing and the ring all read Position.
            Position = position;
            positionPosee = true;
            bool enEquipe = position < 0;
            if (lisereJoueur != null)
                lisereJoueur.gameObject.SetActive(false);
            // Negative team positions clamp to 0 for table indexes; team cases use their own fixed
            // sizes in every branch.
            int place = Mathf.Clamp(position, 0, 2);
            float largeurColonne = LargeurDeLaColonne();
            float echelle = EchelleDeLaPlaque > 0f ? EchelleDeLaPlaque : 1f;
            // The plaque width is capped by the table width and by the column width divided by the
            // plaque scale, so the scaled plaque fits: a 218-wide column at scale 1.2 allows about
            // 181.7.
            float largeurMaxi = Mathf.Min(enEquipe ? 216f : UI2Clair.Victoire.Plaque[place], largeurColonne / echelle);
            float pile = HauteurDeLaPile();
            // Bubble band or shared excess, whichever is larger, so aligned showcases get plaques
            // of the same height.
            float bande = Mathf.Max(BandeDeBulles(pile), ExcedentDePile);
            // With no bubbles and the 28-unit title row the plaque is 60 + 28 + 0 + 8 = 96 high,
            // the same nominal value HauteurDeVitrineNominale uses.
            float hauteurPlaque = 60f + TitreHauteurDePlaque + bande + 8f;
            float corps = Mathf.Min(enEquipe ? 22f : 26f, corpsPlafond);
            float corpsPlancher = enEquipe ? 14f : 15f;
            float corpsSouple = enEquipe ? 16f : 18f;
            float largeurPlaque = largeurMaxi;
            if (pseudo != null)
            {
                float largeurTexte = largeurMaxi - 24f;
                // The first fit uses the maximum width, only so the text can be measured before
                // the plaque width is chosen.
                UI2PseudoQuiTient.Ajuster(pseudo, pseudo.text, largeurTexte, 50f, corps, corpsPlancher, corpsSouple);
                if (!enEquipe)
                {
                    // Wrapped text is measured as the full available width less its margins;
                    // single-line text by its preferred width.
                    float mesure = pseudo.enableWordWrapping
                        ? largeurTexte - pseudo.margin.x - pseudo.margin.z
                        : pseudo.GetPreferredValues(pseudo.text).x;
                    // The width is the larger of text and title plus 36 padding, clamped between
                    // the place's minimum (never above the maximum) and the maximum.
                    // EgaliserLaPlaque's floor then raises it, also capped at the maximum.
                    largeurPlaque = Mathf.Clamp(Mathf.Max(mesure, LargeurDuTitre()) + 36f,
                        Mathf.Min(UI2Clair.Victoire.PlaqueMin[place], largeurMaxi), largeurMaxi);
                    largeurPlaque = Mathf.Max(largeurPlaque, Mathf.Min(largeurPlancher, largeurMaxi));
                }
            }
            if (plaque != null)
            {
                plaque.anchorMin = plaque.anchorMax = new Vector2(0.5f, 0f);
                plaque.pivot = new Vector2(0.5f, 0f);
                plaque.sizeDelta = new Vector2(largeurPlaque, hauteurPlaque);
                // Rest position is stored before it is applied, so ReposDeLaPlaque reports the
                // value the layout used.
                reposDeLaPlaque = new Vector2(0f, 12f);
                plaque.anchoredPosition = reposDeLaPlaque;
                if (!Mathf.Approximately(echelle, 1f))
                    plaque.localScale = new Vector3(echelle, echelle, 1f);
            }
            float largeurInterieure = largeurPlaque - 24f;
            float hautDuPseudo = hauteurPlaque - 6f;
            titreMontreALaPose = TitreMontre();
            // Sans titre, le pseudo descend de la moitié de la ligne libérée.
            float descente = titreMontreALaPose ? 0f : (4f + TitreHauteurDePlaque) * 0.5f;
            if (pseudo != null)
            {
                RectTransform pseudoRect = pseudo.rectTransform;
                pseudoRect.anchorMin = pseudoRect.anchorMax = new Vector2(0.5f, 0f);
                pseudoRect.pivot = new Vector2(0.5f, 1f);
                pseudoRect.sizeDelta = new Vector2(largeurInterieure, 50f);
                pseudoRect.anchoredPosition = new Vector2(0f, hautDuPseudo - descente);
                // The pseudo is fitted again at the final inner width, which may be narrower than
                // the width used for the first measurement.
                UI2PseudoQuiTient.Ajuster(pseudo, pseudo.text, largeurInterieure, 50f, corps, corpsPlancher, corpsSouple);
            }
            // Corners are placed after the plaque size is set, because
            // GaucheDUnCoinLoinDuMedaillon reads plaque.sizeDelta.
            PoserLesCoins();
            // The title row's centre sits under the pseudo's 50-high box with a 4-unit gap. With a
            // 96-high plaque: 90 − 50 − 4 − 14 = 22.
            float centreDuTitre = hautDuPseudo - 50f - 4f - TitreHauteurDePlaque * 0.5f;
            if (hoteTitre != null)
            {
                hoteTitre.anchorMin = hoteTitre.anchorMax = new Vector2(0.5f, 0f);
                hoteTitre.pivot = new Vector2(0.5f, 0.5f);
                hoteTitre.sizeDelta = new Vector2(largeurInterieure, TitreHauteurDePlaque);
                hoteTitre.anchoredPosition = new Vector2(0f, centreDuTitre);
            }
            if (listeBulles != null)
            {
                listeBulles.anchorMin = new Vector2(0f, 0f);
                listeBulles.anchorMax = new Vector2(1f, 0f);
                listeBulles.pivot = new Vector2(0.5f, 1f);
                listeBulles.sizeDelta = new Vector2(-24f, pile);
                // The bubble list hangs 4 below the title row. With a stack of height p the plaque
                // is 100 + p high, the title centre is at 26 + p, and the list spans 8 + p down to
                // 8, inside the plaque.
                listeBulles.anchoredPosition = new Vector2(0f, centreDuTitre - TitreHauteurDePlaque * 0.5f - 4f);
            }
            float diametre = enEquipe ? 72f : UI2Clair.Victoire.Icone[place];
            float rayon = diametre * 0.62f;
            // The icon centre is the 12-unit plaque offset plus the scaled plaque height, the gap,
            // and a radius of 0.62 × diameter.
            float centreDeLIcone = 12f + hauteurPlaque * echelle + (enEquipe ? 12f : UI2Clair.Victoire.IconeAir[place]) + rayon;
            if (hoteIcone != null)
            {
                hoteIcone.anchorMin = hoteIcone.anchorMax = new Vector2(0.5f, 0f);
                hoteIcone.pivot = new Vector2(0.5f, 0.5f);
                hoteIcone.sizeDelta = new Vector2(diametre, diametre);
                hoteIcone.anchoredPosition = new Vector2(0f, centreDeLIcone);
            }
            if (medaille != null)
            {
                // The medal is shown only on a ranked case that has a sprite for its place.
                bool montree = !enEquipe && medailles != null && place < medailles.Length && medailles[place] != null;
                medaille.gameObject.SetActive(montree);
                if (montree)
                {
                    medaille.sprite = medailles[place];
                    RectTransform medailleRect = medaille.rectTransform;
                    medailleRect.anchorMin = medailleRect.anchorMax = new Vector2(0.5f, 0.5f);
                    medailleRect.pivot = new Vector2(0.5f, 0.5f);
                    medailleRect.sizeDelta = new Vector2(52f, 52f);
                    float echelleMedaille = 1f;
                    if (PlaqueCompacte)
                    {
                        TMP_Text texte = medaille.GetComponentInChildren<TMP_Text>(true);
                        // On the compact variant the text size is multiplied by the parent's
                        // visual scale; when the result falls below 17, the medal grows until it
                        // reaches 17.
                        float corpsVu = texte != null ? texte.fontSize * UI2VarianteCompacte.EchelleVisuelle(medailleRect.parent) : 0f;
                        if (corpsVu > 0.01f && corpsVu < 17f)
                            echelleMedaille = 17f / corpsVu;
                    }
                    medailleRect.localScale = new Vector3(echelleMedaille, echelleMedaille, 1f);
                    // The offsets move the medal to the icon's lower right, in proportion to the
                    // icon diameter.
                    medailleRect.anchoredPosition = new Vector2(diametre * 0.62f, diametre * -0.36f);
                }
            }
            // The floor is the top of the icon's ring plus a per-place gap, or 14 for a team case.
            SolY = centreDeLIcone + rayon + (enEquipe ? 14f : UI2Clair.Victoire.SolSurAnneau[place]);
            LargeurDuSocle = Mathf.Min(enEquipe ? 208f : UI2Clair.Victoire.Socle[place], largeurColonne);
            float scene = enEquipe ? 204f : UI2Clair.Victoire.Scene[place];
            if (creature != null)
            {
                RectTransform taille = creature.transform as RectTransform;
                if (taille != null)
                {
                    taille.anchorMin = taille.anchorMax = new Vector2(0.5f, 0f);
                    taille.pivot = new Vector2(0.5f, 0.5f);
                    // The creature box is centred half a scene above the floor, so its bottom
                    // rests on SolY; its width never exceeds the column.
                    taille.sizeDelta = new Vector2(Mathf.Min(scene, largeurColonne), scene);
                    taille.anchoredPosition = new Vector2(0f, SolY + scene * 0.5f);
                }
            }
            Vector2 tailleEtendard = enEquipe ? UI2Clair.Victoire.EtendardEquipe : UI2Clair.Victoire.Etendard[place];
            float largeurEtendard = Mathf.Min(tailleEtendard.x, largeurColonne - 32f);
            // The banner hangs from its top pivot at floor plus banner height, and its box is 24
            // taller, so it reaches 24 below the floor.
            float hautDeLEtendard = SolY + tailleEtendard.y;
            CentreDeLEtendardY = SolY + tailleEtendard.y * 0.5f;
            // Team cases get a relative scale of 0 rather than a banner-based one.
            if (creature != null)
                creature.ImposerLEchelleRelative(enEquipe ? 0f : EchelleRelativeDuPodium(tailleEtendard.y, scene, place == 0));
            if (etendard != null)
            {
                etendard.anchorMin = etendard.anchorMax = new Vector2(0.5f, 0f);
                etendard.pivot = new Vector2(0.5f, 1f);
                etendard.sizeDelta = new Vector2(largeurEtendard, tailleEtendard.y + 24f);
                etendard.anchoredPosition = new Vector2(0f, hautDeLEtendard);
            }
            if (tringle != null)
            {
                tringle.anchorMin = tringle.anchorMax = new Vector2(0.5f, 1f);
                tringle.pivot = new Vector2(0.5f, 0.5f);
                tringle.sizeDelta = new Vector2(largeurEtendard + 32f, 16f);
                // The rail sits at the banner's top centre, 32 wider than the banner.
                tringle.anchoredPosition = Vector2.zero;
            }
            // The column is as tall as the banner top plus 13, or the floor plus 1.06 scenes if
            // that is higher.
            HauteurDeVitrine = Mathf.Max(hautDeLEtendard + 13f, SolY + scene * 1.06f);
            RectTransform racine = transform as RectTransform;
            if (racine != null)
                racine.sizeDelta = new Vector2(racine.sizeDelta.x, HauteurDeVitrine);
            LayoutElement element = GetComponent<LayoutElement>();
            if (element != null)
                element.preferredHeight = HauteurDeVitrine;
            // The rail, rank dressing and ring are painted after the sizes are final; the ring
            // takes the icon radius just computed.
            PeindreLaTringle();
            HabillerLeRang();
            PoserLAnneauDeRang(rayon);
        }

        float LargeurDeLaColonne()
        {
            // Falls back to 380 when the column has no RectTransform or measures 1 or less, as
            // before a first layout.
            RectTransform colonne = transform as RectTransform;
            if (colonne == null)
                return 380f;
            // The largest of the rect width, sizeDelta and any positive LayoutElement preferred
            // width is taken, so a column not yet laid out still reports its intended width.
            float largeur = Mathf.Max(colonne.rect.width, colonne.sizeDelta.x);
            LayoutElement cadre = GetComponent<LayoutElement>();
            if (cadre != null && cadre.preferredWidth > 0f)
                largeur = Mathf.Max(largeur, cadre.preferredWidth);
            return largeur > 1f ? largeur : 380f;
        }

        /// <summary>La bande réservée aux bulles : rien sans pile, sinon la pile et sa marge.</summary>
        public static float BandeDeBulles(float hauteurDeLaPile)
        {
            // The negated test also returns 0 for NaN; any stack above 0.5 gets 4 units of margin,
            // so 40 gives 44.
            if (!(hauteurDeLaPile > 0.5f))
                return 0f;
            return 4f + hauteurDeLaPile;
        }

        /// <summary>La hauteur d'une vitrine à cette place, plaque nominale et sans bulles.</summary>
        public static float HauteurDeVitrineNominale(int position)
        {
            // Repeats DisposerLaVitrine's banner-top chain with a 96 plaque at scale 1 and no
            // bubbles: 12 + plaque + gap + two radii + floor gap + banner height + 13. The
            // scene-based height is left out.
            bool enEquipe = position < 0;
            int place = Mathf.Clamp(position, 0, 2);
            const float plaqueNominale = 96f;
            float rayon = (enEquipe ? 72f : UI2Clair.Victoire.Icone[place]) * 0.62f;
            return 12f + plaqueNominale + (enEquipe ? 12f : UI2Clair.Victoire.IconeAir[place]) + 2f * rayon
                + (enEquipe ? 14f : UI2Clair.Victoire.SolSurAnneau[place])
                + (enEquipe ? UI2Clair.Victoire.EtendardEquipe : UI2Clair.Victoire.Etendard[place]).y + 13f;
        }

        /// <summary>L'indice du cadre demandé, le premier si l'identifiant est inconnu, -1 sans table.</summary>
        public static int IndexDeCadre(CadreDisponible[] table, string identifiant)
        {
            // -1 means no table; a null or empty id, or one not found, gives the first entry.
            if (table == null || table.Length == 0)
                return -1;
            if (!string.IsNullOrEmpty(identifiant))
            {
                // Matching is ordinal and case-insensitive, and the first match wins when ids
                // repeat.
                for (int i = 0; i < table.Length; i++)
                    if (string.Equals(table[i].identifiant, identifiant, StringComparison.OrdinalIgnoreCase))
                        return i;
            }
            return 0;
        }

        /// <summary>
        /// Team column height: the bottom of the team creature's scene plus 216.
        /// </summary>
        public static float HauteurDeColonneDEquipe { get { return BasDeLaSceneDEquipe + 216f; } }

        /// <summary>
        /// Built from the 112 name-plaque height PoserLaPosition uses for unranked cases, plus half
        /// the name plaque's height and 8.
        /// </summary>
        static float BasDeLaSceneDEquipe { get { return 112f + UI2Clair.PlaqueNomPodium.y * 0.5f + 8f; } }

        /// <summary>
        /// Tri-state cache: -1 not measured yet, 1 compact, 0 not compact.
        /// </summary>
        int plaqueCompacteConnue = -1;
        /// <summary>Vrai si cette case est la variante compacte ; mesuré une fois.</summary>
        bool PlaqueCompacte
        {
            get
            {
                if (plaqueCompacteConnue < 0)
                    plaqueCompacteConnue = UI2VarianteCompacte.EstUneVariante(this) ? 1 : 0;
                return plaqueCompacteConnue == 1;
            }
        }
        /// <summary>
        /// La ligne du titre sous le pseudo, plus haute et plus grosse sur la variante compacte.
        /// </summary>
        float TitreHauteurDePlaque { get { return PlaqueCompacte ? 40f : 28f; } }
        /// <summary>
        /// Title font size on the plaque, paired with the row height above: 22 on the compact
        /// variant, 15 otherwise.
        /// </summary>
        float TitreCorpsDePlaque { get { return PlaqueCompacte ? 22f : 15f; } }
        /// <summary>Largeur prise par le titre : sa pilule et sa médaille.</summary>
        float LargeurDuTitre()
        {
            // TitreMontre also fills medailleDuTitre, which is read a few lines below.
            if (hoteTitre == null || !TitreMontre())
                return 0f;
            // The width is the pill's box width if active plus 36 for a visible medal; a hidden
            // title contributes 0 to the plaque width.
            float largeur = 0f;
            RectTransform pilule = hoteTitre.Find("PiluleDeTitre") as RectTransform;
            if (pilule != null && pilule.gameObject.activeSelf)
                largeur += pilule.sizeDelta.x;
            if (medailleDuTitre != null && medailleDuTitre.enabled)
                largeur += 36f;
            return largeur;
        }

        /// <summary>La tringle et ses enfants prennent le métal du rang.</summary>
        void PeindreLaTringle()
        {
            // Team cases use gold edges on the primary colour; ranked ones use the metal pair for
            // their clamped rank, like the banner border.
            if (tringle == null)
                return;
            int rang = Mathf.Clamp(Position, 0, UI2Clair.Victoire.MetalDeRang.Length - 1);
            Color bord = EnEquipe ? UI2Clair.OrBlason : UI2Clair.Victoire.MetalDeRang[rang];
            Color fond = EnEquipe ? UI2Clair.Primaire : UI2Clair.Victoire.MetalDeRangFond[rang];
            PeindreUnMetal(tringle, bord, fond);
            for (int enfant = 0; enfant < tringle.childCount; enfant++)
                PeindreUnMetal(tringle.GetChild(enfant), bord, fond);
        }

        /// <summary>
        /// A piece needs both an Image and an animated layer to be painted; any other child is
        /// skipped.
        /// </summary>
        static void PeindreUnMetal(Transform piece, Color bord, Color fond)
        {
            Image motif = piece.GetComponent<Image>();
            UI2CalqueAnime anime = piece.GetComponent<UI2CalqueAnime>();
            if (motif == null || anime == null)
                return;
            // Déjà peint : pas de rafraîchissement inutile.
            if (motif.color == bord && anime.couleurSecondaire == fond)
                return;
            motif.color = bord;
            anime.couleurSecondaire = fond;
            anime.Rafraichir();
        }

        /// <summary>
        /// Un anneau de rang derrière l'icône du vainqueur.
        ///
        /// <c>anneau</c> est le rayon que la disposition a mesuré.
        /// </summary>
        void PoserLAnneauDeRang(float anneau)
        {
            // The radius is stored before anything else, so LateUpdate can re-pose the ring at the
            // same size when the need changes.
            anneauPose = anneau;
            bool voulu = AnneauDeRangVoulu();
            anneauVoulu = voulu;
            if (!voulu)
            {
                if (anneauDeRang != null)
                    anneauDeRang.gameObject.SetActive(false);
                return;
            }
            if (anneauDeRang == null)
            {
                // Created once under the icon host, with hits disabled; later calls only reshow
                // and resize it.
                anneauDeRang = UI2CalquesDeCarte.Procedural("AnneauDeRang", hoteIcone, UI2CalqueAnime.Mode.Bord, UI2Clair.OrBlason);
                anneauDeRang.raycastTarget = false;
                UI2CalqueAnime corps = anneauDeRang.GetComponent<UI2CalqueAnime>();
                corps.parametres = new Vector4(-1f, 4f, 0f, 0f);
                corps.axeOuMetal = true;
                corps.periode = 5.5f;
                corps.Rafraichir();
            }
            anneauDeRang.gameObject.SetActive(true);
            RectTransform anneauRect = anneauDeRang.rectTransform;
            anneauRect.anchorMin = anneauRect.anchorMax = new Vector2(0.5f, 0.5f);
            anneauRect.pivot = new Vector2(0.5f, 0.5f);
            // The ring is 3 units wider than the radius on each side: a radius of 44.64 gives a
            // diameter of 95.28.
            float diametre = 2f * (anneau + 3f);
            anneauRect.sizeDelta = new Vector2(diametre, diametre);
            anneauRect.anchoredPosition = Vector2.zero;
            // The ring goes to the last sibling, in front of the icon, and the medal is then moved
            // after it.
            anneauRect.SetAsLastSibling();
            // L'emblème passe devant son propre anneau.
            if (medaille != null && medaille.transform.parent == hoteIcone)
                medaille.transform.SetAsLastSibling();
        }
        [NonSerialized] Image anneauDeRang;
        [NonSerialized] bool anneauVoulu;
        [NonSerialized] float anneauPose;
        [NonSerialized] UI2IconeCadree iconeCadree;

        /// <summary>
        /// L'anneau n'est voulu que pour le vainqueur, quand son icône n'a pas de cadre décoré.
        /// </summary>
        bool AnneauDeRangVoulu()
        {
            // Only the ranked winner with a card set and an icon host may get the ring.
            if (EnEquipe || Position != 0 || !carteVitrinePosee || hoteIcone == null)
                return false;
            // The literal "frame_default" id always gets the ring; any other frame gets it only
            // while the framed icon has no content.
            if (string.Equals(carteVitrine.cadre, "frame_default", StringComparison.Ordinal))
                return true;
            if (iconeCadree == null)
                iconeCadree = hoteIcone.GetComponent<UI2IconeCadree>();
            return iconeCadree != null && iconeCadree.Contenu == null;
        }

        [NonSerialized] RectTransform eclair;
        /// <summary>
        /// L'éclair sur le bord de l'étendard, créé à la demande, invisible au départ.
        /// </summary>
        public RectTransform Eclair
        {
            get
            {
                // Built on first access and kept; with no banner the getter returns null.
                if (eclair == null && etendard != null)
                {
                    Image image = UI2CalquesDeCarte.Procedural("Eclair", etendard, UI2CalqueAnime.Mode.Bord, UI2Clair.Blanc);
                    image.raycastTarget = false;
                    UI2CalqueAnime corps = image.GetComponent<UI2CalqueAnime>();
                    corps.remplir = true;
                    corps.couleurSecondaire = UI2Clair.Blanc;
                    corps.parametres = new Vector4(10f, 0f, 0f, 0f);
                    corps.Rafraichir();
                    eclair = image.rectTransform;
                    // Stretched over the whole banner with zero offsets, so the flash covers it
                    // exactly.
                    eclair.anchorMin = Vector2.zero;
                    eclair.anchorMax = Vector2.one;
                    eclair.offsetMin = eclair.offsetMax = Vector2.zero;
                    // Sous la tringle : la tringle reste devant.
                    if (tringle != null && tringle.parent == etendard)
                        eclair.SetSiblingIndex(tringle.GetSiblingIndex());
                    // The CanvasGroup starts the flash fully transparent and non-blocking, so
                    // callers fade it in through the group's alpha.
                    CanvasGroup attenue = image.gameObject.AddComponent<CanvasGroup>();
                    attenue.alpha = 0f;
                    attenue.interactable = false;
                    attenue.blocksRaycasts = false;
                }
                return eclair;
            }
        }

        /// <summary>
        /// float.MaxValue means no cap; the Mathf.Min in the layout then keeps the default size.
        /// </summary>
        [NonSerialized] float corpsPlafond = float.MaxValue;
        /// <summary>
        /// Le corps le plus grand du pseudo — <c>float.MaxValue</c> sans plafond.
        /// </summary>
        public void PlafonnerLePseudo(float corps) { corpsPlafond = corps > 0f ? corps : float.MaxValue; if (positionPosee) DisposerLaVitrine(Position); }
        [NonSerialized] float largeurPlancher;
        /// <summary>
        /// La largeur minimale de la plaque, pour égaliser les plaques de plusieurs colonnes.
        /// </summary>
        public void EgaliserLaPlaque(float largeur) { largeurPlancher = Mathf.Max(0f, largeur); if (positionPosee) DisposerLaVitrine(Position); }

        public int Position { get; private set; }
        /// <summary>
        /// Sentinel for no imposed seat; int.MinValue cannot be a real seat index here.
        /// </summary>
        public const int SiegeNonImpose = int.MinValue;
        int siegeImpose = SiegeNonImpose;

        public void PoserLaPosition(int position)
        {
            // Showcase columns take the computed layout instead of the fixed podium heights.
            if (vitrine)
            {
                DisposerLaVitrine(position);
                return;
            }
            Position = position;
            positionPosee = true;
            // Ranked only when the position indexes SoclePodiumHauteur; team and out-of-range
            // positions get no socle height, no score plaque and the lower name plaque.
            bool haut = position >= 0 && position < UI2Clair.SoclePodiumHauteur.Length;
            float soclez = haut ? UI2Clair.SoclePodiumHauteur[position] : 0f;
            // Every y below is raised by the shared stack excess, so the whole column rises
            // together.
            float de = ExcedentDePile;
            if (socle != null)
            {
                Sprite pied = haut && socles != null && position < socles.Length ? socles[position] : null;
                socle.sprite = pied;
                socle.gameObject.SetActive(pied != null);
                // The socle is 288 wide, as tall as its place's table height, and its base sits 88
                // plus the excess up.
                socle.rectTransform.sizeDelta = new Vector2(288f, soclez);
                socle.rectTransform.anchoredPosition = new Vector2(socle.rectTransform.anchoredPosition.x, 88f + de);
            }
            if (medaille != null)
            {
                Sprite choisie = haut && medailles != null && position < medailles.Length ? medailles[position] : null;
                medaille.sprite = choisie;
                medaille.gameObject.SetActive(choisie != null);
                // The medal sits 40 below the top of the socle.
                medaille.rectTransform.anchoredPosition = new Vector2(0f, 88f + soclez - 40f + de);
            }
            if (plaqueScore != null)
            {
                plaqueScore.gameObject.SetActive(haut);
                plaqueScore.anchoredPosition = new Vector2(plaqueScore.anchoredPosition.x, 112f + de);
            }
            if (plaqueNom != null)
                plaqueNom.anchoredPosition = new Vector2(plaqueNom.anchoredPosition.x, (haut ? 160f : 112f) + de);
            if (listeBulles != null)
                listeBulles.anchoredPosition = new Vector2(listeBulles.anchoredPosition.x, basDesBulles + de);
            if (creature != null)
            {
                RectTransform taille = creature.transform as RectTransform;
                if (taille != null)
                {
                    float hauteur = haut ? 312f : 264f;
                    float largeurMaxi = haut ? 352f : 240f;
                    // La créature se pose sur le haut du socle.
                    float basVise = haut ? 88f + soclez : BasDeLaSceneDEquipe;
                    // Au-dessus des bulles remontées, sans dépasser le plafond de la colonne.
                    if (basDesBulles > 0f)
                    {
                        // Raised bubbles push the creature 8 above them, but only up to the
                        // ceiling; a base that is already higher stays. Example: base 188, bubbles
                        // 200 + 60 → 268, ceiling 250 → min(268, max(188, 250)) = 250.
                        float plafond = UI2Clair.Podium.y - hauteur - 16f;
                        basVise = Mathf.Min(Mathf.Max(basVise, basDesBulles + HauteurDeLaPile() + 8f), Mathf.Max(basVise, plafond));
                    }
                    // The box is 312 square on ranked cases, or 240 by 264 unranked, where the
                    // width is capped.
                    taille.sizeDelta = new Vector2(Mathf.Min(hauteur, largeurMaxi), hauteur);
                    taille.anchoredPosition = new Vector2(0f, basVise + hauteur * 0.5f + de);
                }
            }
        }
        public int BullesAffichees { get { return bulles.Count; } }
        Tween compteur;
        Sequence montee;
        /// <summary>La colonne monte depuis le bas jusqu'à son repos.</summary>
        public void Monter(float delai)
        {
            // Any earlier rise is killed first, so two calls never run two tweens on the same
            // column.
            montee = UI2Motion.Tuer(montee);
            RectTransform racine = transform as RectTransform;
            if (racine == null)
                return;
            // On repart du repos : un second passage ne soulève pas la colonne deux fois.
            Vector2 repos = racine.anchoredPosition;
            repos.y = 0f;
            racine.anchoredPosition = repos;
            float duree = UI2Motion.DureeClaire(0.42f);
            // Without full motion, or when PoserSansAnimer declines the duration, the column
            // simply stays at rest.
            if (UI2Motion.RegimeClair != UI2Motion.Regime.Complet || UI2Motion.PoserSansAnimer(duree))
                return;
            // The column starts 48 below rest and rises with an OutBack overshoot after the given
            // delay; a negative delay counts as 0.
            racine.anchoredPosition = new Vector2(repos.x, -48f);
            montee = UI2Motion.Sequence(gameObject)
                .Insert(Mathf.Max(0f, delai), racine.DOAnchorPosY(0f, duree).SetEase(Ease.OutBack, 1.15f));
        }
        /// <summary>
        /// Le score compte de zéro à sa valeur ; à la fin, la valeur exacte est posée.
        /// </summary>
        void CompterJusquA(TextMeshProUGUI cible, int valeur)
        {
            // A count still running is killed, so a new score does not race an old one.
            if (compteur != null && compteur.IsActive())
                compteur.Kill();
            compteur = null;
            // Zero or negative scores and reduced motion skip the count; the exact text written by
            // the caller stays.
            if (cible == null || valeur <= 0 || UI2Motion.RegimeClair != UI2Motion.Regime.Complet || UI2Motion.PoserSansAnimer(0.5f))
                return;
            float courant = 0f;
            // SetUpdate(true) runs the tween on DOTween's independent update, so it ignores
            // Unity's time scale. Each step writes the rounded value.
            compteur = DOTween.To(() => courant, v =>
                {
                    courant = v;
                    cible.text = Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
                }, valeur, 0.5f)
                .SetEase(Ease.OutQuart).SetUpdate(true).SetLink(gameObject, LinkBehaviour.KillOnDestroy)
                .OnComplete(() => cible.text = valeur.ToString(CultureInfo.InvariantCulture));
        }
        void OnDisable()
        {
            // Un compte coupé se termine : le score ne reste pas à mi-chemin.
            if (compteur != null && compteur.IsActive())
                compteur.Complete(true);
            compteur = null;
            montee = UI2Motion.Tuer(montee);
            RectTransform racine = transform as RectTransform;
            // Only clair columns are put back to y = 0; the rise is killed either way.
            if (clair && racine != null)
                racine.anchoredPosition = new Vector2(racine.anchoredPosition.x, 0f);
        }

        /// <summary>
        /// Le sceau « prêt à rejouer » : visible si le salon est ouvert, le joueur prêt et pas un bot.
        /// </summary>
        public void PoserLEtatDeRevanche(bool salonOuvert, bool pret, bool bot)
        {
            if (sceauPret == null)
                return;
            // The seal shows only for an open lobby, a ready player, and a human player.
            sceauPret.SetActive(salonOuvert && pret && !bot);
        }

        /// <summary>Une ligne dont le joueur est absent n'a pas de siège à montrer.</summary>
        public static bool SiegeRendable(UI2Stubs.LigneDeMatch ligne)
        {
            // The absent flag alone decides; Montrer hides the column for such a line.
            return !ligne.absent;
        }

        /// <summary>
        /// Affiche une ligne de fin de match à sa position, avec son score.
        /// </summary>
        public void Montrer(UI2Stubs.LigneDeMatch ligne, bool estLeVainqueur, int position)
        {
            // The first overload fills the case and may deactivate it; the checks below read that
            // result.
            Montrer(ligne, estLeVainqueur);
            // Une ligne refusée ne porte pas de colonne.
            if (!clair || !gameObject.activeSelf)
                return;
            if (vitrine)
            {
                DisposerLaVitrine(position);
                return;
            }
            PoserLaPosition(position);
            if (valeurScore != null)
            {
                // The exact total is written before counting, so it stays if CompterJusquA
                // declines to animate.
                valeurScore.text = ligne.total.ToString(CultureInfo.InvariantCulture);
                CompterJusquA(valeurScore, ligne.total);
            }
        }

        public void Montrer(UI2Stubs.LigneDeMatch ligne, bool estLeVainqueur)
        {
            UI2Strings.CurrentLanguageCode();
            // The imposed seat is read and reset, so it applies to this one line only.
            int siege = siegeImpose;
            siegeImpose = SiegeNonImpose;
            if (!SiegeRendable(ligne))
            {
                Debug.LogWarning("[BBBUI2] UI2_FIN_SIEGE_ABSENT_REFUSE pseudo="
                    + (ligne.pseudo ?? "(vide)") + " raison=une-fin-de-match-n-a-que-des-sieges-reels", this);
                // The whole column is deactivated rather than shown empty; the warning carries the
                // pseudo, or "(vide)" when it is null.
                gameObject.SetActive(false);
                return;
            }
            // La case se teinte à la couleur du joueur.
            Color source = UI2CouleurDeJoueur.Source(ligne.creature, ligne.equipe);
            // One source colour feeds the veil, player edge, dot, halo and rank diamond, some in
            // its lighter form.
            Color claire = UI2CouleurDeJoueur.Claire(source);
            if (voileTeinte != null)
                voileTeinte.color = claire;
            if (lisereVainqueur != null)
                lisereVainqueur.gameObject.SetActive(estLeVainqueur);
            if (lisereJoueur != null)
                lisereJoueur.color = source;
            if (pointJoueur != null)
                pointJoueur.color = source;
            if (halo != null)
            {
                halo.color = UI2CouleurDeJoueur.Cercle(source);
                halo.gameObject.SetActive(true);
            }
            if (couronne != null)
                couronne.gameObject.SetActive(estLeVainqueur);
            if (rang != null)
                rang.text = ligne.rang > 0 ? ligne.rang.ToString(CultureInfo.InvariantCulture) : string.Empty;
            if (losangeRang != null)
            {
                losangeRang.gameObject.SetActive(ligne.rang > 0);
                losangeRang.color = claire;
            }
            if (pseudo != null)
                UI2Handle.PoserLeTexteDAutrui(pseudo, ligne.pseudo);
            // The local-line flag picks the profile version of the frame sprite.
            PoserLeCadre(ligne.cadre, UI2Stubs.EstLaLigneLocale(ligne));
            // The seat read above is passed on, so the creature and outfit use the imposed seat
            // when one was set.
            PoserLaCreature(ligne, siege);
            PoserLesBulles(ligne, claire);
            // The pseudo starts at its lowest line; AlignerLesColonnes may raise it later to a
            // shared baseline.
            PlacerLePseudoA(PseudoY);
        }

        /// <summary>
        /// Le cadre du joueur ; le joueur local reçoit la version de son profil.
        /// </summary>
        void PoserLeCadre(string identifiant, bool estLeJoueurLocal)
        {
            if (cadre == null)
                return;
            // Only an empty or missing table returns -1; an unknown id falls back to the first
            // frame.
            int indice = IndexDeCadre(cadresDisponibles, identifiant);
            if (indice < 0)
                return;
            Sprite piece = cadresDisponibles[indice].piece;
            if (estLeJoueurLocal)
                piece = UI2CadreEquipe.PourLeProfil(piece);
            cadre.sprite = piece;
            cadre.color = cadresDisponibles[indice].teinte;
        }

        /// <summary>Où le pseudo voudrait être : au-dessus de la pile de bulles.</summary>
        public float OrdonneeDePseudoVoulue()
        {
            // On clair cases the pseudo is not moved, so it asks only for PseudoY.
            if (clair)
                return PseudoY;
            // Example: a 60-high stack gives 24 + 60 + 22 = 106, below PseudoY, so PlacerLePseudoA
            // would still use 232.
            return BullesBas + HauteurDeLaPile() + EcartPseudoBulles;
        }
        /// <summary>
        /// Place le pseudo à l'ordonnée demandée, plafonnée, jamais plus bas que sa ligne de base.
        /// </summary>
        public void PlacerLePseudoA(float ordonnee)
        {
            if (pseudo == null || clair)
                return;
            // A request of 300 is logged and clamped to 257, and the stack may then overlap the
            // pseudo.
            if (ordonnee > PseudoYPlafond)
            {
                Debug.LogWarning("[BBBUI2] UI2_FIN_PILE_DE_BULLES_TROP_HAUTE ligneDeBase="
                    + ordonnee.ToString("F0") + " plafond=" + PseudoYPlafond.ToString("F0")
                    + " consequence=le-pseudo-reste-au-plafond-et-la-pile-le-touche", this);
                ordonnee = PseudoYPlafond;
            }
            pseudo.rectTransform.anchoredPosition = new Vector2(
                0f, Mathf.Max(ordonnee, PseudoY));
        }

        /// <summary>
        /// La ligne commune des pseudos : la plus haute que veulent les cartes.
        /// </summary>
        public static float LigneDeBaseDesPseudos(IList<UI2CartePodium> cartes)
        {
            // Null entries are skipped; a null or empty list gives PseudoY.
            float ligne = PseudoY;
            if (cartes == null)
                return ligne;
            for (int i = 0; i < cartes.Count; i++)
                if (cartes[i] != null)
                    ligne = Mathf.Max(ligne, cartes[i].OrdonneeDePseudoVoulue());
            return ligne;
        }

        /// <summary>
        /// Ce que la pile de bulles ajoute à la hauteur de la colonne.
        /// </summary>
        public float ExcedentDePile { get; private set; }
        public float ExcedentDePileVoulu()
        {
            // Non-clair columns never grow for bubbles; a showcase uses its bubble band.
            if (!clair)
                return 0f;
            if (vitrine)
                return BandeDeBulles(HauteurDeLaPile());
            // 80 pixels de pile tiennent sans agrandir la colonne.
            return Mathf.Max(0f, HauteurDeLaPile() - 80f);
        }

        public static float ExcedentDePileCommun(IList<UI2CartePodium> cartes)
        {
            // Takes the largest request, so every column grows by the same amount and the bottoms
            // stay aligned.
            float excedent = 0f;
            if (cartes == null)
                return excedent;
            for (int i = 0; i < cartes.Count; i++)
                if (cartes[i] != null)
                    excedent = Mathf.Max(excedent, cartes[i].ExcedentDePileVoulu());
            return excedent;
        }

        /// <summary>
        /// Agrandit la colonne de l'excédent de pile et repose la case.
        /// </summary>
        public void AppliquerLExcedentDePile(float excedent)
        {
            if (!clair)
                return;
            if (vitrine)
            {
                // A showcase stores the excess and re-runs its own layout, which reads it through
                // Mathf.Max with the band.
                ExcedentDePile = Mathf.Max(0f, excedent);
                if (positionPosee)
                    DisposerLaVitrine(Position);
                return;
            }
            ExcedentDePile = Mathf.Max(0f, excedent);
            RectTransform racine = transform as RectTransform;
            if (racine != null)
                racine.sizeDelta = new Vector2(racine.sizeDelta.x, UI2Clair.Podium.y + ExcedentDePile);
            LayoutElement cadre = GetComponent<LayoutElement>();
            if (cadre != null)
                cadre.preferredHeight = UI2Clair.Podium.y + ExcedentDePile;
            if (positionPosee)
                PoserLaPosition(Position);
        }

        /// <summary>Le palier commun d'une grille de fin : ligne des pseudos, pile commune, et les plaques bornées.</summary>
        public static void AlignerLesColonnes(IList<UI2CartePodium> cartes)
        {
            if (cartes == null)
                return;
            // Both shared values are measured before any column is changed, so one column's growth
            // does not skew another's measure.
            float ligne = LigneDeBaseDesPseudos(cartes);
            float excedent = ExcedentDePileCommun(cartes);
            for (int i = 0; i < cartes.Count; i++)
            {
                if (cartes[i] == null)
                    continue;
                // Each column takes the shared pseudo line, then the shared excess, then bounds
                // its plaques to its own width.
                cartes[i].PlacerLePseudoA(ligne);
                cartes[i].AppliquerLExcedentDePile(excedent);
                cartes[i].BornerLesPlaques();
            }
        }

        /// <summary>
        /// Les bulles remontent juste au-dessus de la plaque du nom, ou retournent en bas.
        /// </summary>
        public void RemonterLesBulles(bool auDessusDeLaPlaque)
        {
            if (vitrine)
                return;
            // 0 puts the bubbles back at the bottom; the raised height may also come back as 0
            // when the stack would not fit.
            basDesBulles = auDessusDeLaPlaque ? BasDeBandeAuDessusDeLaPlaque : 0f;
            if (positionPosee)
                PoserLaPosition(Position);
        }

        /// <summary>Le bas de la bande au-dessus de la plaque ; 0 si la pile dépasserait le haut du socle.</summary>
        float BasDeBandeAuDessusDeLaPlaque
        {
            get
            {
                bool haut = Position >= 0 && Position < UI2Clair.SoclePodiumHauteur.Length;
                // The target is the name plaque's height plus half the plaque and 8.
                float rangVise = (haut ? 160f : 112f) + UI2Clair.PlaqueNomPodium.y * 0.5f + 8f;
                if (haut)
                {
                    float fondDeLImage = 88f + UI2Clair.SoclePodiumHauteur[Position];
                    // On a ranked case the stack must end below the top of the socle image; if it
                    // would pass it, 0 is returned and the bubbles stay down.
                    if (rangVise + HauteurDeLaPile() > fondDeLImage)
                        return 0f;
                }
                return rangVise;
            }
        }

        /// <summary>
        /// Le nom et le score sont cadrés sur la largeur de la colonne,
        /// pour qu'une plaque ne déborde pas dans la voisine.
        /// </summary>
        public void BornerLesPlaques()
        {
            RectTransform colonne = transform as RectTransform;
            if (colonne == null)
                return;
            // The preferred width is also considered, so a column not yet laid out still bounds
            // its plaques.
            float largeur = Mathf.Max(colonne.rect.width, LayoutUtility.GetPreferredWidth(colonne));
            Borner(plaqueNom, largeur, UI2Clair.PlaqueNomPodium.x, 12f);
            Borner(plaqueScore, largeur, UI2Clair.PlaqueScorePodium.x, 28f);
        }

        static void Borner(RectTransform plaque, float largeurColonne, float jeton, float retraitMini)
        {
            // A missing plaque, an unmeasured column or a non-positive nominal width leaves the
            // offsets alone.
            if (plaque == null || largeurColonne <= 1f || jeton <= 0f)
                return;
            // The inset centres the nominal width but never drops below the minimum: column 300
            // with token 200 gives 50; column 210 gives 5, raised to 12.
            float retrait = Mathf.Max(retraitMini, (largeurColonne - jeton) * 0.5f);
            plaque.offsetMin = new Vector2(retrait, plaque.offsetMin.y);
            plaque.offsetMax = new Vector2(-retrait, plaque.offsetMax.y);
        }
        /// <summary>Hauteur des bulles posées.</summary>
        public float HauteurDeLaPile()
        {
            if (listeBulles == null || listeBulles.childCount == 0)
                return 0f;
            // The layout is rebuilt first, so bubbles added this frame count in the height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(listeBulles);
            return listeBulles.rect.height;
        }

        /// <summary>
        /// Bubble instances created by PoserLesBulles; Vider destroys them and empties the list.
        /// </summary>
        readonly List<GameObject> bulles = new List<GameObject>();

        /// <summary>
        /// Pose la créature du siège avec sa tenue ; sans créature, la scène est vidée.
        /// </summary>
        void PoserLaCreature(UI2Stubs.LigneDeMatch ligne, int siegeDeCetteLigne)
        {
            if (creature == null)
                return;
            if (string.IsNullOrEmpty(ligne.creature))
            {
                // A line with no creature clears the stage rather than keeping a previous
                // creature.
                creature.Vider();
                return;
            }
            if (clair)
            {
                // Le socle d'équipe ne se pose que pour le rang 0.
                creature.socleMesh = ligne.rang == 0 ? socleEquipeMesh : null;
                creature.socleMateriau = ligne.rang == 0 ? socleEquipeMateriau : null;
            }
            // An imposed seat wins; otherwise the seat comes from the line itself.
            int siegeDEffet = siegeDeCetteLigne != SiegeNonImpose ? siegeDeCetteLigne : UI2TenueDesJoueurs.SiegeDeLaLigne(ligne);
            string creatureMontree = UI2TenueDesJoueurs.CreatureDuSiege(
                siegeDEffet, ligne.creature);
            // If the creature cannot be posed for this seat, the stage is cleared.
            if (!creature.PoserPourUnSiege(creatureMontree, ligne.creature, UI2TailleCreature.Carte,
                TenueDeLaLigne(ligne, siegeDeCetteLigne, creatureMontree)))
                creature.Vider();
        }

        /// <summary>
        /// Impose le siège de la prochaine ligne montrée.
        /// </summary>
        public void PoserLeSiegeDeLaLigne(int siege) { siegeImpose = siege; }

        /// <summary>Tenue du visage montré, au même siège que la robe : celui reçu ou celui de la ligne.</summary>
        public static UI2Tenue TenueDeLaLigne(UI2Stubs.LigneDeMatch ligne, int siegeImposeDeLaLigne)
        { return TenueDeLaLigne(ligne, siegeImposeDeLaLigne, ligne.creature); }
        /// <summary>
        /// Tenue du visage montré, au même siège que la robe ; à défaut, la tenue connue du joueur.
        /// </summary>
        public static UI2Tenue TenueDeLaLigne(UI2Stubs.LigneDeMatch ligne, int siegeImposeDeLaLigne, string creatureMontree)
        {
            int siege = siegeImposeDeLaLigne != SiegeNonImpose ? siegeImposeDeLaLigne : UI2TenueDesJoueurs.SiegeDeLaLigne(ligne);
            // Local only for a non-negative seat equal to the game's local seat.
            bool local = siege >= 0 && siege == UI2Stubs.SiegeLocalDeLaPartie;
            // When no outfit is known for the seat, a fallback outfit is built from an empty id
            // and the line's pseudo.
            if (!UI2TenueDesJoueurs.TryDuSiege(siege, local, creatureMontree, out UI2Tenue tenue))
                tenue = UI2LoadoutsDAutrui.Tenue(string.Empty, ligne.pseudo);
            return tenue;
        }

        /// <summary>
        /// Les bulles de récompenses de la ligne : trois au plus, une seule en variante compacte.
        /// </summary>
        void PoserLesBulles(UI2Stubs.LigneDeMatch ligne, Color claire)
        {
            // Old bubbles are destroyed first, so showing a new line does not stack bubbles.
            Vider();
            if (listeBulles == null || ligne.recompenses == null || ligne.recompenses.Count == 0)
                return;
            GameObject brique = UI2Bricks.LoadPour("BulleRecompense", PlaqueCompacte);
            if (brique == null)
                return;
            // At most three rewards are shown, one on the compact variant, in list order; i % 2 ==
            // 1 flags the second bubble for its alternate form.
            int montrees = Mathf.Min(3, ligne.recompenses.Count);
            if (PlaqueCompacte)
                montrees = Mathf.Min(montrees, 1);
            for (int i = 0; i < montrees; i++)
            {
                GameObject bulle = Instantiate(brique, listeBulles, false);
                bulle.name = brique.name;
                bulles.Add(bulle);
                UI2BulleRecompense piece = bulle.GetComponent<UI2BulleRecompense>();
                if (piece != null)
                    piece.Montrer(ligne.recompenses[i], claire, i % 2 == 1);
            }
        }

        /// <summary>Détruit les bulles posées.</summary>
        public void Vider()
        {
            for (int i = 0; i < bulles.Count; i++)
                Detruire(bulles[i]);
            bulles.Clear();
        }

        static void Detruire(GameObject brique)
        {
            if (brique == null)
                return;
            // In play mode the destroy is deferred, so the object is first hidden and unparented;
            // outside play mode it is destroyed immediately.
            if (Application.isPlaying)
            {
                // Taken out of the list now, so the pile is measured without it this frame.
                brique.SetActive(false);
                brique.transform.SetParent(null, false);
                Destroy(brique);
            }
            else
                DestroyImmediate(brique);
        }

        /// <summary>
        /// Set by DisposerLaVitrine and PoserLaPosition; setters and LateUpdate lay the column out
        /// again only once it is true.
        /// </summary>
        bool positionPosee;
        /// <summary>Le bas de la bande des bulles, commun aux cases d'une ligne.</summary>
        float basDesBulles;

        /// <summary>
        /// One entry of the frame table: IndexDeCadre matches identifiant, and PoserLeCadre applies
        /// piece and teinte.
        /// </summary>
        [Serializable]
        public struct CadreDisponible
        {
            public string identifiant;
            public Sprite piece;
            public Color teinte;
        }
    }
}
