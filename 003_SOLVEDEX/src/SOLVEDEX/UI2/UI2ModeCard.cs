using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2ModeCard : MonoBehaviour
    {
        public const string NomDeLEnfantBlocRang = "BlocRang";
        public UI2ButtonStyle bouton;
        public Image cadre;
        public Image cadreSelection;
        public UI2Surface cadreClair;
        public Image embleme;
        public Image palierPion;
        public TextMeshProUGUI palierTexte;
        public TextMeshProUGUI rpTexte;
        public GameObject sceauChoisi;
        public UI2Surface boutonFond;
        public TextMeshProUGUI raison;
        public GameObject blocRang;
        public Sprite[] gemmesDeRang;
        public Color[] teintesDeRang;
        public string cleDeMode = string.Empty;
        /// <summary>
        /// True only when this card hid the rank block for a reason, so hiding the reason never
        /// shows a block that someone else had hidden.
        /// </summary>
        private bool blocRangEteintParLaRaison;

        private Image cadreDontLaCouleurEstMemorisee;
        private Color couleurCadreDAuthoring;
        /// <summary>
        /// The colour is remembered per frame Image, so swapping the frame stores the new authoring
        /// colour.
        /// </summary>
        private bool couleurCadreMemorisee;

        public const string NomDeLEnfantResume = "Resume";
        private TextMeshProUGUI resumeTexte;
        private bool resumeCherche;
        private bool resumeRemplace;
        private string resumeDOrigine = string.Empty;
        private Color couleurResumeDOrigine = Color.white;
        private bool texteRicheDOrigine = true;
        private bool echappementsDOrigine = true;

        /// <summary>Compat : sans capacité, l'ancien comportement demeure.</summary>
        public void MontrerLaRaison(string codeDeRaison)
        {
            MontrerLaRaison(codeDeRaison, null);
        }

        /// <summary>
        /// `capacite` sert le CAS SPÉCIAL du mode fermé (provenance `mode_closed`) : la phrase nomme le mode de
        /// la capacité ; hors ce cas, le message de carte est rendu.
        /// </summary>
        public void MontrerLaRaison(string codeDeRaison, string capacite)
        {
            // Only the mode_closed reason fills the card message; any other code clears it so an
            // earlier message is given back.
            string message = string.Equals(codeDeRaison, "mode_closed", System.StringComparison.Ordinal)
                ? UI2ModesDeJeu.Message(UI2ModesDeJeu.ModeDeLaCapacite(capacite))
                : string.Empty;
            MontrerLeMessage(message);
            if (raison == null)
            {
                return;
            }

            // A null or empty code hides the reason and lets the rank block come back.
            bool visible = !string.IsNullOrEmpty(codeDeRaison);
            raison.gameObject.SetActive(visible);
            TenirLaRaisonDansLaCarte(visible);
            if (visible)
            {
                // Rich text and control escapes are turned off so the reason text is shown
                // literally.
                raison.richText = false;
                raison.parseCtrlCharacters = false;
                raison.text = UI2ModesDeJeu.TexteBrut(UI2Capabilities.ReasonText(codeDeRaison));
                TenirLaPhraseDansSaPilule();
            }
        }

        /// <summary>
        /// Une phrase de tenant peut passer d'une ligne à DEUX : sa pilule l'enveloppe alors. La largeur de la
        /// phrase borne la ligne ; sa hauteur suit l'étendue relue, plafonnée à deux lignes.
        /// </summary>
        private void TenirLaPhraseDansSaPilule()
        {
            RectTransform pilule = raison != null ? raison.transform.parent as RectTransform : null;
            if (pilule == null)
            {
                return;
            }

            raison.enableWordWrapping = true;
            // The layout is rebuilt first so the width read below is the current one, not last
            // frame's.
            LayoutRebuilder.ForceRebuildLayoutImmediate(pilule);
            // Deux informations : la LARGEUR qui borne la ligne et la hauteur d'une LIGNE, mesurée au glyphe
            // tenu du tenant (`UI2LigneRendue`).
            float largeurDisponible = raison.rectTransform.rect.width;
            // A zero width before the first layout would wrap every glyph onto its own line; the
            // pill is left unchanged.
            if (largeurDisponible <= 0f)
            {
                return;
            }
            float hauteurLigne = UI2LigneRendue.Hauteur(raison);
            float hauteurUne = raison.GetPreferredValues(raison.text, largeurDisponible, 0f).y;
            // The text height is capped at two lines; longer text is clipped inside the pill.
            float hauteurTexte = Mathf.Min(hauteurUne, 2f * hauteurLigne);
            // Four units of margin above and below, with a pill at least 32 high.
            float hauteurCible = Mathf.Max(32f, hauteurTexte + 8f);
            if (Mathf.Abs(pilule.rect.height - hauteurCible) > 0.5f)
            {
                pilule.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, hauteurCible);
            }
            // Only a text with vertically collapsed anchors has a height of its own to set;
            // stretched text follows the pill.
            if (raison.rectTransform.parent == pilule && raison.rectTransform.anchorMin.y == raison.rectTransform.anchorMax.y)
            {
                raison.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, hauteurTexte);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(pilule);
        }

        /// <summary>
        /// La phrase de TENANT prend la place du rang (`BlocRang`) ou, à défaut, se pose au-dessus du bouton.
        /// Le bloc rang éteint par la phrase est rallumé quand la phrase disparaît.
        /// </summary>
        private void TenirLaRaisonDansLaCarte(bool visible)
        {
            RectTransform phrase = raison != null ? raison.transform.parent as RectTransform : null;
            Transform blocRang = transform.Find(NomDeLEnfantBlocRang);
            RectTransform boutonRT = bouton != null ? bouton.transform as RectTransform : null;
            if
            (
                phrase == null
                || phrase.parent != transform
                || (blocRang == null && (boutonRT == null || boutonRT.parent != transform))
            )
            {
                return;
            }

            if (visible)
            {
                if (blocRang != null)
                {
                    RectTransform replacement = (RectTransform)blocRang;
                    phrase.anchorMin = phrase.anchorMax = replacement.anchorMin;
                    phrase.anchoredPosition = replacement.anchoredPosition;
                }
                else
                {
                    phrase.anchorMin = phrase.anchorMax = boutonRT.anchorMin;
                    // Placed 16 units above the button's top edge, centred by half of its own
                    // height.
                    phrase.anchoredPosition = new Vector2(boutonRT.anchoredPosition.x, boutonRT.anchoredPosition.y + (boutonRT.rect.height * 0.5f) + 16f + (phrase.rect.height * 0.5f));
                }
                if (blocRang != null && blocRang.gameObject.activeSelf)
                {
                    blocRang.gameObject.SetActive(false);
                    blocRangEteintParLaRaison = true;
                }
            }
            else if (blocRangEteintParLaRaison)
            {
                // Reached only after this card itself hid the block, so the block was found on
                // that earlier call.
                blocRang.gameObject.SetActive(true);
                blocRangEteintParLaRaison = false;
            }
        }

        /// <summary>
        /// Le texte de message de la carte, cherché UNE fois : l'enfant « Resume ». <see cref="MontrerLeMessage"/>
        /// l'emprunte tant qu'il y a un message, et le rend sitôt qu'il n'y en a plus.
        /// </summary>
        public TextMeshProUGUI ResumeTexte
        {
            get
            {
                // The lookup happens once; a Resume child added later is not found.
                if (!resumeCherche)
                {
                    resumeCherche = true;
                    Transform resume = transform.Find(NomDeLEnfantResume);
                    resumeTexte = resume != null ? resume.GetComponent<TextMeshProUGUI>() : null;
                }
                return resumeTexte;
            }
        }

        /// <summary>
        /// Affiche (ou rend) le MESSAGE de carte. Un message non vide remplace le résumé, en texte brut et dans
        /// la couleur du danger, le composant Localize coupé ; un message vide restaure le texte, la couleur et
        /// les réglages d'origine.
        /// </summary>
        public void MontrerLeMessage(string message)
        {
            TextMeshProUGUI cible = ResumeTexte;
            if (cible == null)
            {
                return;
            }
            I2.Loc.Localize traduction = cible.GetComponent<I2.Loc.Localize>();
            if (!string.IsNullOrEmpty(message))
            {
                // The originals are captured only on the first replacement, so successive messages
                // do not overwrite them with message text.
                if (!resumeRemplace)
                {
                    resumeRemplace = true;
                    resumeDOrigine = cible.text;
                    couleurResumeDOrigine = cible.color;
                    texteRicheDOrigine = cible.richText;
                    echappementsDOrigine = cible.parseCtrlCharacters;
                }
                if (traduction != null && traduction.enabled)
                {
                    // Localize is turned off or it would rewrite the text on the next language
                    // refresh.
                    traduction.enabled = false;
                }
                cible.richText = false;
                cible.parseCtrlCharacters = false;
                // Un message qui dépasse est coupé au mot entier sur la carte.
                cible.text = UI2LigneRendue.CouperAuMot(cible, message);
                cible.color = UI2Clair.DangerTexte;
                return;
            }
            // An empty message with nothing borrowed leaves the text as it is, Localize included.
            if (!resumeRemplace)
            {
                return;
            }
            resumeRemplace = false;
            cible.richText = texteRicheDOrigine;
            cible.parseCtrlCharacters = echappementsDOrigine;
            cible.color = couleurResumeDOrigine;
            cible.text = resumeDOrigine;
            // Localize is turned back on last, after the original text is back.
            if (traduction != null && !traduction.enabled)
            {
                traduction.enabled = true;
            }
        }

        public const string NomDeLEnfantFormat = "Format";
        private TextMeshProUGUI formatTexte;
        private bool formatCherche;

        public TextMeshProUGUI FormatTexte
        {
            get
            {
                if (!formatCherche)
                {
                    formatCherche = true;
                    Transform format = transform.Find(NomDeLEnfantFormat);
                    formatTexte = format != null ? format.GetComponent<TextMeshProUGUI>() : null;
                }
                return formatTexte;
            }
        }

        /// <summary>
        /// Le composant Localize du format est COUPÉ, son texte vaut le libellé passé, en clair.
        /// </summary>
        public void MontrerLaGeometrie(string libelle)
        {
            TextMeshProUGUI cible = FormatTexte;
            if (cible == null)
            {
                return;
            }
            // Localize stays off from then on; nothing here turns it back on.
            I2.Loc.Localize localize = cible.GetComponent<I2.Loc.Localize>();
            if (localize != null && localize.enabled)
            {
                localize.enabled = false;
            }
            cible.text = libelle;
        }

        /// <summary>
        /// Le BLOC RANG d'une cellule Matchmaking : le palier en clair, le RP du joueur et la pièce du palier.
        /// `palier` vide cache la pièce et laisse les textes en l'état. `palierDeRang` choisit la teinte et la
        /// pièce cuite du rang.
        /// </summary>
        public void MontrerRang(string palier, int rp, int palierDeRang, bool rpServi, string marqueRp)
        {
            // An empty tier leaves the old tier and RP texts but still shows the block and hides
            // the piece.
            bool sert = !string.IsNullOrEmpty(palier);
            if (blocRang != null)
            {
                blocRang.SetActive(true);
            }
            if (palierTexte != null && sert)
            {
                palierTexte.text = palier;
            }
            // `rpServi` faux : le texte est la marque passée par l'appelant — jamais `0 RP`.
            if (rpTexte != null && sert)
            {
                // RP numbers go through the hub's number formatter; without a served value the
                // caller's mark stands in its place.
                rpTexte.text = (rpServi ? UI2HubScreen.Nombre(rp) : marqueRp) + " RP";
            }
            if (palierPion != null)
            {
                palierPion.gameObject.SetActive(sert);
            }
            // The tint applies only to an index inside the tint array; outside it the piece keeps
            // its colour.
            if (palierPion != null && sert && teintesDeRang != null && palierDeRang >= 0 && palierDeRang < teintesDeRang.Length)
            {
                palierPion.color = teintesDeRang[palierDeRang];
            }
            // La pièce du RANG est CUITE : sa teinte est déjà dans le sprite.
            if (palierPion != null && sert)
            {
                Sprite pion = UI2LeaderboardRow.PieceCuite(gemmesDeRang, palierDeRang);
                if (pion != null)
                {
                    palierPion.sprite = pion;
                    // A baked piece replaces the tint: white leaves the sprite's own colours
                    // untouched.
                    palierPion.color = Color.white;
                }
            }
        }

        /// <summary>
        /// Pose la marque directement, sans source de rang : le bloc rang devient visible, le palier et le RP
        /// reçoivent la marque, la pièce est cachée.
        /// </summary>
        public void MontrerRangSansSource(string marque)
        {
            if (blocRang != null)
            {
                blocRang.SetActive(true);
            }
            if (palierTexte != null)
            {
                palierTexte.text = marque;
            }
            if (rpTexte != null)
            {
                rpTexte.text = marque + " RP";
            }
            if (palierPion != null)
            {
                palierPion.gameObject.SetActive(false);
            }
        }

        /// <summary>Éteindre le bloc rang RP du slot 1v1 sur le boot d'attente.</summary>
        public void MasquerRang()
        {
            if (blocRang != null)
            {
                blocRang.SetActive(false);
            }
        }

        /// <summary>
        /// Fiche ENTRÉE FILE (`scenes-menus.md` § 3.2, « File casual ») : nom du mode, catégorie, résumé. Le
        /// résumé NOMME la forme du mode (« Chacun pour soi. » / « Par équipes. »).
        /// </summary>
        public void MontrerUneFileCasual(UI2GeometrieDesModes.Mode geometrie)
        {
            EcrireUnTexteServi(transform.Find("Nom")?.GetComponent<TextMeshProUGUI>(), UI2PresentationRecherche.Traduire(UI2ModesScreen.TermeDeLaFile(cleDeMode)));
            EcrireUnTexteServi(transform.Find("Categorie")?.GetComponent<TextMeshProUGUI>(), UI2PresentationRecherche.Traduire("ui2_mode_casual"));
            // No seats per team shows a dash; one seat means solo; more than one uses the team
            // phrase with the count in invariant digits.
            EcrireUnTexteServi(ResumeTexte, geometrie.siegesParEquipe <= 0 ? "—" : geometrie.siegesParEquipe == 1 ? UI2PresentationRecherche.Traduire("ui2_mode_solo_resume") : UI2Strings.Format("ui2_mode_equipe_resume", UI2Strings.CurrentLanguageCode(), string.Empty, geometrie.siegesParEquipe.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>Clé fixe, composant Localize coupé : le texte reste servi à chaud, sans grisé par retrait.</summary>
        private static void EcrireUnTexteServi(TextMeshProUGUI cible, string valeur)
        {
            if (cible == null)
            {
                return;
            }
            I2.Loc.Localize localize = cible.GetComponent<I2.Loc.Localize>();
            if (localize != null)
            {
                localize.enabled = false;
            }
            // Assigning only on change avoids a fresh mesh rebuild for every same text.
            if (cible.text != valeur)
            {
                cible.text = valeur;
            }
        }

        /// <summary>
        /// Enveloppe l'état choisi d'une cellule : le sceau, le séparateur doré, puis le cadre — par la surface
        /// claire si elle existe, sinon par le cadre de sélection, sinon par la couleur du cadre (la couleur
        /// d'authoring est mémorisée et restaurée hors choix).
        /// </summary>
        public void SetChoisi(bool choisi)
        {
            if (sceauChoisi != null)
            {
                sceauChoisi.SetActive(choisi);
                // The seal is repainted only for cards with a light surface.
                if (choisi && cadreClair != null)
                {
                    UI2PastilleCoche.Peindre(sceauChoisi);
                }
            }
            if (cadreClair != null)
            {
                UnityEngine.Transform separateur = transform.Find("Separateur/TraitDroit");
                Image separateurImage = separateur != null ? separateur.GetComponent<Image>() : null;
                // A separator with no sprite is left alone.
                if (separateurImage != null && separateurImage.sprite != null)
                {
                    separateurImage.color = choisi ? UI2Clair.Hub.SeparateurOr : UI2Clair.EncreDouce;
                }
            }
            if (cadreClair != null)
            {
                cadreClair.PoserLePreset(choisi ? UI2Surface.Preset.CarteModeElue : UI2Surface.Preset.CarteMode, false);
                if (boutonFond != null)
                    boutonFond.PoserLePreset(choisi ? UI2Surface.Preset.PiluleJaune : UI2Surface.Preset.PiluleSecondaire, true);
                // A light surface is the whole selected state; the selection frame and colour
                // paths below are skipped.
                return;
            }
            if (cadreSelection != null)
            {
                cadreSelection.enabled = choisi;
                if (cadre != null)
                {
                    cadre.enabled = !choisi;
                }
                return;
            }
            if (cadre != null)
            {
                // Captured before the first change, so the gold never becomes the colour to
                // restore.
                if (!couleurCadreMemorisee || cadreDontLaCouleurEstMemorisee != cadre)
                {
                    cadreDontLaCouleurEstMemorisee = cadre;
                    couleurCadreDAuthoring = cadre.color;
                    couleurCadreMemorisee = true;
                }
                cadre.color = choisi ? UI2Palette.Current.goldBright : couleurCadreDAuthoring;
            }
        }
    }
}
