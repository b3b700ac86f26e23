/*
 * Runs an on-screen keyboard popup that builds a text value one key at a time, for both gamepad
 * and pointer input, and hands the result to callbacks supplied by the caller. Ouvrir gets the
 * single instance from the UI2Menus catalog, Preparer copies a Demande into its fields and resets
 * case, page and erase repeat, and the modal open is followed by Poser, which lays out labels,
 * keys, input mode, preview and focus. Presses from buttons and from Update go through Presser,
 * Frapper and Reculer, which all write through PoserLaValeur so that the length cap, caret and
 * counter stay in step. Keys sit on a 10 by 5 cell grid: TableDesCellules maps cells to keys and
 * RecoudreLaNavigation rebuilds explicit wrap-around navigation each time the page changes.
 * Valider and Annuler clear the stored callbacks, close through the menu stack and only then call
 * the chosen callback, while Cleanup calls any cancel callback still held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    // Le clavier virtuel de la manette.
    public sealed class UI2ClavierManette : UI2MenuBase
    {
        /// <summary>
        /// Key used to fetch this popup from UI2Menus in Ouvrir and to open it modally.
        /// </summary>
        public const string CatalogName = "UI2ClavierManette";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2ClavierManette";
        public const string GesteTag = "UI2_CLAVIER";
        /// <summary>
        /// Appears in the warning logged when the catalog has no keyboard.
        /// </summary>
        public const string MissingTag = "UI2_CLAVIER_ABSENT";

        // 10 x 4 + 5 = 45 touches.
        public const int Colonnes                 = 10;
        public const int LignesDeCaracteres       = 4;
        public const int Speciales                = 5;
        public const int Lignes                   = 5;
        /// <summary>
        /// Ten columns by five rows gives 50 cells; cell c sits at row c / 10 and column c % 10, so
        /// cell 43 is row 4, column 3.
        /// </summary>
        public const int Cellules                 = Colonnes * Lignes;

        public const int LargeurDUneSpeciale = 2;

        // Delai avant la repetition de l'effacement, puis sa cadence.
        public const float DelaiAvantRepetition = 0.4f;
        /// <summary>
        /// Both values are in unscaled seconds and are checked against Time.unscaledTime, so a held
        /// erase fires once, again after 0.4 s, then every 0.05 s, whatever the time scale.
        /// </summary>
        public const float CadenceDeRepetition  = 0.05f;

        public TextMeshProUGUI titre;
        public TMP_InputField champ;
        public TextMeshProUGUI invite;
        /// <summary>
        /// Image used as a caret in gamepad mode, where the field's own caret is made transparent;
        /// PoserLeCurseur moves it along x.
        /// </summary>
        public Image curseur;
        public TextMeshProUGUI compteur;
        public TextMeshProUGUI message;
        /// <summary>
        /// Shown only while Dire holds a non-empty message.
        /// </summary>
        public RectTransform boiteMessage;
        /// <summary>
        /// Its button cancels, and CoudreLInvite links it into navigation below the last row.
        /// </summary>
        public UI2ButtonStyle promptRetour;

        /// <summary>
        /// Character keys: index i gets the character UI2DispositionClavier.Caractere(langue, page,
        /// i), and the same index is its position in Grille.
        /// </summary>
        public UI2ToucheClavier[] touches = new UI2ToucheClavier[0];
        /// <summary>
        /// Special keys follow the character keys in Grille, so their grid index is touches.Length
        /// plus their array index.
        /// </summary>
        public UI2ToucheClavier[] speciales = new UI2ToucheClavier[0];

        string termeTitre = string.Empty;
        string repliTitre = string.Empty;
        string termeInvite = string.Empty;
        /// <summary>
        /// Default cap, replaced in Preparer by any positive longueurMaxi from the request.
        /// </summary>
        int longueurMaxi = 69;

        /// <summary>
        /// Returns an error code for a value; null or empty means accepted, anything else blocks
        /// Valider and is shown through UI2Capabilities.ReasonText.
        /// </summary>
        Func<string, string> juge;
        /// <summary>
        /// Held only while a request is open; Valider, Annuler, Cleanup and a failed Ouvrir clear
        /// both callbacks.
        /// </summary>
        Action<string> surValidation;
        Action surAnnulation;

        /// <summary>
        /// Starts true, so the first typed letter is a capital, then drops back after one character
        /// unless the case lock is on.
        /// </summary>
        bool majuscules = true;
        bool verrouDeCasse;
        /// <summary>
        /// Negative infinity makes the first press after Preparer always a single press, since any
        /// difference to it is larger than 0.35 s.
        /// </summary>
        float dernierAppuiMaj = float.NegativeInfinity;

        // Le verrou de casse se pose par un double-appui sur la touche
        // majuscules.
        public const float DelaiDuVerrouDeCasse = 0.35f;

        /// <summary>
        /// Either 0 (letters) or 1 (symbols); ChangerDePage keeps it in that range with a modulo of
        /// 2.
        /// </summary>
        int page;

        // Les libelles de la touche de page : elle montre la page SUIVANTE.
        public const string LibelleVersLesSymboles         = "ÀÉ!";
        public const string LibelleVersLesLettres          = "ABC";

        // -----------------------------------------------------------------
        //  Lecture
        // -----------------------------------------------------------------

        // La valeur TELLE QUE POSEE : aucun .Trim(). Ce que le clavier
        // propose est ce que l'appelant recoit.
        public string Valeur
        {
            // Never null: with no field, or a field whose text is null, the value is the empty
            // string.
            get { return champ != null ? (champ.text == null ? string.Empty : champ.text) : string.Empty; }
        }

        // La capacite effective, celle que les touches respectent.
        public int LongueurMaximale
        {
            get { return longueurMaxi; }
        }

        public bool Majuscules
        {
            get { return majuscules; }
        }

        public bool VerrouDeCasse
        {
            get { return verrouDeCasse; }
        }

        public int PageCourante
        {
            get { return page; }
        }

        // -----------------------------------------------------------------
        //  Ouverture
        // -----------------------------------------------------------------

        public static bool Ouvrir(Demande demande)
        {
            // A null request returns false and leaves the current state unchanged.
            if (demande == null)
            {
                return false;
            }
            // The as cast means a catalog entry of another type is handled like a missing one.
            UI2ClavierManette popup = UI2Menus.Get(CatalogName) as UI2ClavierManette;
            if (popup == null)
            {
                Debug.LogWarning("[BBBUI2] " + MissingTag + " connus=" + UI2Menus.Count + " consequence=aucune-saisie-a-la-manette");
                return false;
            }
            // Preparer runs before the open is attempted, so the request is stored even when
            // opening fails; the branches below decide what is kept.
            popup.Preparer(demande);
            if (UI2Menus.OpenModal(CatalogName))
            {
                return true;
            }
            // When OpenModal returns false but the keyboard is already open, the new request has
            // replaced the old one, so Poser redraws it in place.
            if (popup.IsOpen)
            {
                // Le clavier etait DEJA ouvert : on le repose sans le rouvrir.
                popup.Poser();
                return true;
            }
            // Jamais ouvert : les rappels de la demande sont abandonnes.
            popup.surValidation = null;
            popup.surAnnulation = null;
            return false;
        }

        // Le juge le plus courant, en un point pour ne pas le repeter a
        // chaque appelant.
        public static string JugerUnHandle(string saisie)
        {
            // Follows the juge contract: an error code when the handle form is invalid, an empty
            // string when it is accepted.
            if (!UI2Handle.FormeValide(saisie))
            {
                return "handle_invalide";
            }
            return string.Empty;
        }

        public void Preparer(Demande demande)
        {
            // Null strings are turned into empty ones so later IsNullOrEmpty checks and Resolve
            // calls always get a string.
            termeTitre = demande.termeTitre == null ? string.Empty : demande.termeTitre;
            repliTitre = demande.repliTitre == null ? string.Empty : demande.repliTitre;
            termeInvite = demande.termeInvite == null ? string.Empty : demande.termeInvite;
            // Zero or negative limits fall back to the default, so a request with longueurMaxi 0
            // gets 69, not an empty field.
            longueurMaxi = demande.longueurMaxi > 0 ? demande.longueurMaxi : 69;
            juge = demande.juge;
            surValidation = demande.surValidation;
            surAnnulation = demande.surAnnulation;

            // Wiring happens only on the first call, so calling it from Preparer, OnSetup and Init
            // adds each listener once.
            CablerUneFois();
            // Goes through PoserLaValeur, so an initial value longer than the cap is cut: with a
            // limit of 5, "abcdefg" becomes "abcde".
            PoserLaValeur(demande.valeurInitiale == null ? string.Empty : demande.valeurInitiale);
            majuscules = true;
            verrouDeCasse = false;
            dernierAppuiMaj = float.NegativeInfinity;
            page = 0;
            // Clears any armed erase repeat from an earlier session so a still-held button cannot
            // keep erasing the new value.
            repetitionArmee = false;
            Dire(string.Empty);
        }

        protected override void OnSetup()
        {
            CablerUneFois();
        }

        /// <summary>
        /// Wiring comes first, then the base initialisation, then Poser lays out the whole
        /// keyboard.
        /// </summary>
        public override void Init()
        {
            CablerUneFois();
            base.Init();
            Poser();
        }

        void CablerUneFois()
        {
            // The cable flag keeps listeners from being added twice; a second AddListener would
            // run each press twice.
            if (cable)
            {
                return;
            }
            cable = true;

            IList<UI2ToucheClavier> grille = Grille();
            for (int i = 0; i < grille.Count; i++)
            {
                UI2ToucheClavier delatouche = grille[i];
                if (delatouche == null)
                {
                    continue;
                }
                UI2ToucheClavier touche = delatouche;
                // Each iteration's delegate captures its own key, so every button presses the key
                // it belongs to.
                Cliquer(delatouche.style, delegate { Presser(touche); });
            }
            Cliquer(promptRetour, Annuler);

            if (champ != null)
            {
                // Every text change, including the ones made by PoserLaValeur, refreshes the
                // placeholder, counter and caret image.
                champ.onValueChanged.AddListener(QuandLaValeurChange);
                // Submitting from the field validates, through the wrapper from UI2MenuBase.
                champ.onSubmit.AddListener(UI2MenuBase.EnSaisieSeulement(
                    champ, delegate { Valider(); }, false));
            }
            // The subscribe and unsubscribe pair is given to LierEvenement under one key, rather
            // than subscribed directly here.
            LierEvenement(
                "appareil-tenu",
                delegate { UI2Peripherique.AppareilTenuChange += QuandLePeripheriqueChange; },
                delegate { UI2Peripherique.AppareilTenuChange -= QuandLePeripheriqueChange; });
        }

        static void Cliquer(UI2ButtonStyle style, UnityAction action)
        {
            // A style with no Button gets no listener, so that key never reacts to clicks.
            Button bouton = style != null ? style.GetComponent<Button>() : null;
            if (bouton != null)
            {
                bouton.onClick.AddListener(action);
            }
        }

        void QuandLaValeurChange(string ignore)
        {
            // The passed text is ignored; PoserLApercu rereads Valeur.
            PoserLApercu();
        }

        void QuandLePeripheriqueChange()
        {
            // Device changes while closed are ignored; Poser applies the current device when the
            // keyboard is laid out.
            if (!IsOpen)
            {
                return;
            }
            PoserLeRegime();
            RecoudreLaNavigation();
            PoserLeFocusInitial();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // rendu becomes true only after Poser has run, so before the first layout OnEnable
            // does nothing more than the base.
            if (rendu)
            {
                // Reaffichage : le regime et le focus se recomposent sur
                // l'appareil du moment.
                QuandLePeripheriqueChange();
            }
        }

        // -----------------------------------------------------------------
        //  Grille
        // -----------------------------------------------------------------

        public IList<UI2ToucheClavier> Grille()
        {
            // Les touches de caracteres, puis les speciales.
            List<UI2ToucheClavier> grille = new List<UI2ToucheClavier>(
                touches.Length + speciales.Length);
            // Null entries are kept so that grid indices stay equal to array positions, which
            // TableDesCellules stores.
            for (int i = 0; i < touches.Length; i++)
            {
                grille.Add(touches[i]);
            }
            for (int i = 0; i < speciales.Length; i++)
            {
                grille.Add(speciales[i]);
            }
            return grille;
        }

        // -----------------------------------------------------------------
        //  La table des cellules
        // -----------------------------------------------------------------

        public int[] TableDesCellules()
        {
            int[] cellulesVersTouche = new int[Cellules];
            for (int i = 0; i < cellulesVersTouche.Length; i++)
            {
                // Minus one marks an empty cell, which navigation steps over.
                cellulesVersTouche[i] = -1;
            }
            IList<UI2ToucheClavier> grille = Grille();
            for (int i = 0; i < grille.Count; i++)
            {
                UI2ToucheClavier touche = grille[i];
                // Keys that are not live leave their cells empty, so the current page's dead keys
                // drop out of navigation.
                if (touche == null || !touche.EstVivante)
                {
                    continue;
                }
                // Width is at least one cell; a key at cell 44 with width 2 covers 44 and 45,
                // cells outside 0 to 49 are skipped, and a later key overwrites an earlier one on
                // the same cell.
                int largeur = Mathf.Max(1, touche.largeurEnCellules);
                for (int k = 0; k < largeur; k++)
                {
                    int cellule = touche.cellule + k;
                    if (cellule >= 0 && cellule < cellulesVersTouche.Length)
                    {
                        cellulesVersTouche[cellule] = i;
                    }
                }
            }
            return cellulesVersTouche;
        }

        // La cellule voisine d'une cellule, en faisant le tour de la grille.
        public static int CelluleVoisine(int[] cellulesVersTouche, int cellule, int dx, int dy)
        {
            // A null table or a cell outside the grid gives -1, meaning no neighbour.
            if (cellulesVersTouche == null || cellule < 0 || cellule >= cellulesVersTouche.Length)
            {
                return -1;
            }
            int ligne0 = cellule / Colonnes;
            int colonne0 = cellule % Colonnes;
            int touche0 = cellulesVersTouche[cellule];
            // Scans at most one full lap: 10 steps along a row or 5 along a column.
            int cases = dx != 0 ? Colonnes : Lignes;
            for (int i = 1; i <= cases; i++)
            {
                // The double modulo keeps the row non-negative: up from row 0 gives ((0 - 1) % 5 +
                // 5) % 5 = 4, so moving up from the top wraps to the bottom row.
                int ligne = dy == 0 ? ligne0 : (((ligne0 + dy * i) % Lignes) + Lignes) % Lignes;
                int colonne = dx == 0 ? colonne0 : (((colonne0 + dx * i) % Colonnes) + Colonnes) % Colonnes;
                int cible = ligne * Colonnes + colonne;
                int touche = cellulesVersTouche[cible];
                // Cells of the same key are skipped, so right from cell 44 of a key spanning 44
                // and 45 lands on 46, not on the key itself.
                if (touche >= 0 && touche != touche0)
                {
                    return cible;
                }
                // Cellule vide ou meme touche : une cellule plus loin, jusqu'au
                // tour complet.
            }
            // Reached when a whole lap finds no other key, for instance a row holding only this
            // key.
            return -1;
        }

        public void RecoudreLaNavigation()
        {
            // The table is rebuilt on every call, so it always matches the keys that are live now.
            int[] cellulesVersTouche = TableDesCellules();
            IList<UI2ToucheClavier> grille = Grille();
            for (int i = 0; i < grille.Count; i++)
            {
                UI2ToucheClavier touche = grille[i];
                Selectable entree = touche != null ? touche.Entree : null;
                if (entree == null || !touche.EstVivante)
                {
                    continue;
                }
                // Navigation is a struct, so it is copied, edited and assigned back; editing
                // entree.navigation in place would be lost.
                Navigation navigation = entree.navigation;
                navigation.mode = Navigation.Mode.Explicit;
                navigation.selectOnLeft = Voisine(grille, cellulesVersTouche, touche.cellule, -1, 0);
                navigation.selectOnRight = Voisine(grille, cellulesVersTouche, touche.cellule, 1, 0);
                navigation.selectOnUp = Voisine(grille, cellulesVersTouche, touche.cellule, 0, -1);
                navigation.selectOnDown = Voisine(grille, cellulesVersTouche, touche.cellule, 0, 1);
                entree.navigation = navigation;
            }
            // Runs last because it replaces the down links of the last row that the loop above has
            // just set.
            CoudreLInvite(grille, cellulesVersTouche);
        }

        // L'invite de retour se coud sous la derniere rangee : ses touches y
        // descendent, et de l'invite on remonte a la Majuscule.
        private void CoudreLInvite(IList<UI2ToucheClavier> grille, int[] table)
        {
            Selectable invite = promptRetour != null ? promptRetour.GetComponent<Selectable>() : null;
            if (invite == null)
            {
                return;
            }
            // Cell 40 is row 4, column 0, the first cell of the last row; cell 49 is its last cell
            // and cell 0 is the top-left cell.
            const int celluleMajuscule = 40;
            Selectable majuscule = ToucheDeLaCellule(grille, table, celluleMajuscule);
            Selectable eraser = ToucheDeLaCellule(grille, table, 49);
            Selectable alphaGateway = ToucheDeLaCellule(grille, table, 0);
            // If any of the three cells is empty, nothing is linked and the last row keeps its
            // wrap-around down links.
            if (majuscule == null || eraser == null || alphaGateway == null)
            {
                return;
            }
            Navigation nav = invite.navigation;
            nav.mode = Navigation.Mode.Explicit;
            // From the prompt, up and right go to cell 40, left to cell 49 and down to cell 0.
            nav.selectOnUp = majuscule;
            nav.selectOnLeft = eraser;
            nav.selectOnRight = majuscule;
            nav.selectOnDown = alphaGateway;
            invite.navigation = nav;
            // Cells 40 to 49 are the last row; each key there now goes down to the prompt instead
            // of wrapping to row 0, and a wide key is simply set twice.
            for (int cellule = celluleMajuscule; cellule < Cellules; cellule++)
            {
                Selectable touche = ToucheDeLaCellule(grille, table, cellule);
                if (touche == null)
                {
                    continue;
                }
                Navigation n = touche.navigation;
                n.selectOnDown = invite;
                touche.navigation = n;
            }
        }

        // La touche posee a une CELLULE. Null hors de la grille ou dans une
        // cellule vide.
        private static Selectable ToucheDeLaCellule(IList<UI2ToucheClavier> grille, int[] table,
            int cellule)
        {
            if (table == null || cellule < 0 || cellule >= table.Length)
            {
                return null;
            }
            int i = table[cellule];
            UI2ToucheClavier touche = i >= 0 && i < grille.Count ? grille[i] : null;
            return touche != null ? touche.Entree : null;
        }

        private static Selectable Voisine(IList<UI2ToucheClavier> grille, int[] table, int cellule,
            int dx, int dy)
        {
            int voisine = CelluleVoisine(table, cellule, dx, dy);
            if (voisine < 0)
            {
                return null;
            }
            int i = table[voisine];
            UI2ToucheClavier touche = i >= 0 && i < grille.Count ? grille[i] : null;
            return touche != null ? touche.Entree : null;
        }

        // -----------------------------------------------------------------
        //  La pose
        // -----------------------------------------------------------------

        public void Poser()
        {
            // The language is read once so the title and placeholder use the same one.
            string langue = UI2Strings.CurrentLanguageCode();

            // With no title term the title text is left unchanged; otherwise repliTitre is the
            // fallback given to Resolve.
            if (titre != null && !string.IsNullOrEmpty(termeTitre))
            {
                titre.text = UI2Strings.Resolve(termeTitre, langue, repliTitre);
            }
            if (invite != null)
            {
                invite.text = string.IsNullOrEmpty(termeInvite) ? string.Empty : UI2Strings.Resolve(termeInvite, langue, string.Empty);
            }
            // Order matters: the page sets characters, case and navigation first, so the focus set
            // last can pick a key that is live on this page.
            PoserLaPage();
            PoserLeRegime();
            PoserLApercu();
            PoserLeFocusInitial();
            // Marks the keyboard as laid out, which lets OnEnable refresh mode and focus later.
            rendu = true;
            Debug.Log("[BBBUI2] UI2_CLAVIER ouvert langue=" + langue +
                " page=" + page + " maxi=" + longueurMaxi + " touches=" +
                CompterLesTouchesVivantes() + " manette=" + (UI2Peripherique.ManetteEnMain ? 1 : 0));
        }

        public void PoserLaPage()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            for (int i = 0; i < touches.Length; i++)
            {
                UI2ToucheClavier touche = touches[i];
                if (touche == null)
                {
                    continue;
                }
                // Each character key gets its character for the current language and page, drawn
                // in the current case.
                touche.PoserLeCaractere(UI2DispositionClavier.Caractere(langue, page, i), majuscules);
            }
            PoserLaCasse();
            PoserLaToucheDePage();
            // Les touches vivantes changent avec la page : la navigation aussi.
            RecoudreLaNavigation();
        }

        void PoserLaToucheDePage()
        {
            UI2ToucheClavier bascule = Speciale(UI2ToucheClavier.Genre.Page);
            if (bascule == null || bascule.lettre == null)
            {
                return;
            }
            // Le libelle de la page suivante.
            bascule.lettre.text = page == 1 ? LibelleVersLesLettres : LibelleVersLesSymboles;
        }

        void PoserLaCasse()
        {
            for (int i = 0; i < touches.Length; i++)
            {
                if (touches[i] != null)
                {
                    // Character keys redraw their case; the shift key below also shows whether the
                    // lock is on.
                    touches[i].PoserLaCasse(majuscules);
                }
            }
            UI2ToucheClavier speciale = Speciale(UI2ToucheClavier.Genre.Majuscule);
            if (speciale != null)
            {
                speciale.PoserLaBascule(majuscules, verrouDeCasse);
            }
        }

        public void PoserLeRegime()
        {
            // In gamepad mode the field is read-only and not activated on selection, so only the
            // virtual keys change the text.
            bool manette = UI2Peripherique.ManetteEnMain;
            if (champ != null)
            {
                // En manette, le champ est en lecture seule et ne s'active pas
                // a la selection.
                champ.readOnly = manette;
                champ.shouldActivateOnSelect = !manette;
                if (manette)
                {
                    UI2ChampTexte.AnnulerLActivationArmee(champ);
                }
                // The field's own caret keeps its color but gets alpha 0 in gamepad mode and 1
                // otherwise; the curseur image takes its place.
                champ.customCaretColor = true;
                Color couleur = champ.caretColor;
                champ.caretColor = new Color(couleur.r, couleur.g, couleur.b,
                    manette ? 0f : 1f);
                // A field that is already focused when the gamepad takes over is deactivated.
                if (manette && champ.isFocused)
                {
                    champ.DeactivateInputField(false);
                }
            }
            // Assigns only on change, so repeated calls leave the image alone.
            if (curseur != null && curseur.enabled != manette)
            {
                curseur.enabled = manette;
            }
        }

        public void PoserLApercu()
        {
            string valeur = Valeur;
            if (invite != null)
            {
                // The placeholder shows only while the value is empty.
                bool vide = valeur.Length == 0;
                if (invite.gameObject.activeSelf != vide)
                {
                    invite.gameObject.SetActive(vide);
                }
            }
            if (compteur != null)
            {
                // Shows length over cap, for example "3/20", which is also how a refused keystroke
                // at the cap is made visible.
                compteur.text = valeur.Length + "/" + longueurMaxi;
            }
            PoserLeCurseur(valeur);
        }

        // Le trait au bout de la fin reelle du texte pose ; sans texte, au
        // bord gauche du champ.
        void PoserLeCurseur(string valeur)
        {
            if (curseur == null || champ == null || champ.textComponent == null)
            {
                return;
            }
            TMP_Text texte = champ.textComponent;
            RectTransform trait = curseur.rectTransform;
            float x = 0f;
            // Forces the layout now so textInfo matches the text just set, not the layout from the
            // previous frame.
            texte.ForceMeshUpdate();
            TMP_TextInfo infos = texte.textInfo;
            if (infos != null && infos.characterCount > 0)
            {
                // The xAdvance of the last character is where the next one would start, so the
                // caret image sits right after the text.
                x = infos.characterInfo[infos.characterCount - 1].xAdvance;
            }
            else
            {
                // Empty field: half the text width to the left plus the left margin, for example
                // width 400 and margin 10 give -190.
                x = -texte.rectTransform.rect.width * 0.5f + texte.margin.x;
            }
            trait.anchoredPosition = new Vector2(x, trait.anchoredPosition.y);
        }

        // En manette, le focus va a la premiere touche vivante ; sinon au
        // champ.
        public void PoserLeFocusInitial()
        {
            GameObject cible = null;
            if (UI2Peripherique.ManetteEnMain)
            {
                UI2ToucheClavier premiere = PremiereTouche();
                cible = premiere != null && premiere.Entree != null
                    ? premiere.Entree.gameObject : null;
            }
            else if (champ != null)
            {
                cible = champ.gameObject;
            }
            if (cible == null)
            {
                return;
            }
            // The target is always stored as initialSelection; it is pushed to UIManager only
            // while playing, open and with a manager present.
            initialSelection = cible;
            if (Application.isPlaying && IsOpen && Singleton<UIManager>.InstanceExists)
            {
                Singleton<UIManager>.Instance.SetSelectedGameObject(cible);
            }
        }

        public UI2ToucheClavier PremiereTouche()
        {
            // La premiere touche de caractere vivante, sinon la premiere
            // speciale vivante.
            for (int i = 0; i < touches.Length; i++)
            {
                // A character key must also have an Entree; a special key only needs to be live.
                if (touches[i] != null && touches[i].EstVivante && touches[i].Entree != null)
                {
                    return touches[i];
                }
            }
            for (int i = 0; i < speciales.Length; i++)
            {
                if (speciales[i] != null && speciales[i].EstVivante)
                {
                    return speciales[i];
                }
            }
            return null;
        }

        public int CompterLesTouchesVivantes()
        {
            int n = 0;
            IList<UI2ToucheClavier> grille = Grille();
            for (int i = 0; i < grille.Count; i++)
            {
                // Counts live keys of both kinds; it is only used in log lines.
                if (grille[i] != null && grille[i].EstVivante)
                {
                    n++;
                }
            }
            return n;
        }

        public UI2ToucheClavier Speciale(UI2ToucheClavier.Genre genre)
        {
            for (int i = 0; i < speciales.Length; i++)
            {
                // Returns the first special of that genre; later ones with the same genre are
                // never found.
                if (speciales[i] != null && speciales[i].genre == genre)
                {
                    return speciales[i];
                }
            }
            return null;
        }

        // -----------------------------------------------------------------
        //  Les actions
        // -----------------------------------------------------------------

        // Renvoie true quand la pression a fait quelque chose.
        public bool Presser(UI2ToucheClavier touche)
        {
            if (touche == null)
            {
                return false;
            }
            // Special genres are handled first: shift, cancel, validate and page always report
            // true, while space and erase report whether Frapper or Reculer changed anything.
            switch (touche.genre)
            {
                case UI2ToucheClavier.Genre.Majuscule:
                    BasculerLaCasse();
                    return true;
                case UI2ToucheClavier.Genre.Espace:
                    return Frapper(' ');
                case UI2ToucheClavier.Genre.Effacer:
                    return Reculer();
                case UI2ToucheClavier.Genre.Annuler:
                    Annuler();
                    return true;
                case UI2ToucheClavier.Genre.Valider:
                    Valider();
                    return true;
                case UI2ToucheClavier.Genre.Page:
                    // Always steps forward; with two pages this swaps between letters and symbols.
                    ChangerDePage(1);
                    return true;
                default:
                    break;
            }

            // A zero character means the key types nothing, so the press is reported as doing
            // nothing.
            char caractere = touche.Frappe(majuscules);
            if (caractere == 0)
            {
                return false;
            }
            if (!Frapper(caractere))
            {
                // At the cap the key plays its refusal and the case stays as it was.
                touche.Refuser();
                return false;
            }
            // Majuscule non verrouillee : un seul caractere, puis retour en
            // minuscules.
            if (majuscules && !verrouDeCasse)
            {
                // For example after one shift press, typing "a" gives "A" and the next letters
                // come out lowercase.
                majuscules = false;
                PoserLaCasse();
            }
            return true;
        }

        public bool Frapper(char c)
        {
            if (champ == null || c == 0)
            {
                return false;
            }
            string valeur = Valeur;
            // With a cap of 3 and value "abc", any character including a space is refused and the
            // value stays unchanged.
            if (valeur.Length >= longueurMaxi)
            {
                // Capacite atteinte : la frappe est refusee, le compteur dit
                // pourquoi. On ne tronque JAMAIS en silence.
                return false;
            }
            PoserLaValeur(valeur + c);
            return true;
        }

        public bool Reculer()
        {
            string valeur = Valeur;
            // Removes only the last character; an empty value or a missing field reports no
            // change.
            if (champ == null || valeur.Length == 0)
            {
                return false;
            }
            PoserLaValeur(valeur.Substring(0, valeur.Length - 1));
            return true;
        }

        void PoserLaValeur(string valeur)
        {
            if (champ == null)
            {
                return;
            }
            // The only place the value is written, so every path goes through the same null
            // handling and cap.
            string posee = valeur == null ? string.Empty : valeur;
            if (posee.Length > longueurMaxi)
            {
                // Cuts anything longer than the cap, which only happens for initial values, since
                // Frapper refuses before reaching the cap.
                posee = posee.Substring(0, longueurMaxi);
            }
            // Kept equal to the cap so typing straight into the field is limited the same way.
            champ.characterLimit = longueurMaxi;
            if (champ.text != posee)
            {
                champ.text = posee;
            }
            // Caret, anchor and focus all at the end leave no selection, so the text always grows
            // at its end.
            champ.caretPosition = posee.Length;
            champ.selectionAnchorPosition = posee.Length;
            champ.selectionFocusPosition = posee.Length;
            // Called again here because an unchanged text may not trigger onValueChanged.
            PoserLApercu();
            // Une frappe efface le message posé par un refus.
            Dire(string.Empty);
        }

        // SIMPLE, DOUBLE : le double-appui verrouille la casse, l'appui de plus
        // le deverrouille.
        public void BasculerLaCasse()
        {
            // Trace: starting in uppercase, a press at 5.0 s is single and goes to lowercase; a
            // press at 5.2 s is 0.2 s later, within 0.35 s, so it locks uppercase; a press at 9.0
            // s unlocks and goes to lowercase.
            float maintenant = Time.unscaledTime;
            // Comparaison purement temporelle entre deux appuis.
            bool doubleAppui = (maintenant - dernierAppuiMaj) <= DelaiDuVerrouDeCasse;
            // Updated on every press, including the one that unlocks, so another press within 0.35
            // s of unlocking locks again.
            dernierAppuiMaj = maintenant;

            if (verrouDeCasse)
            {
                verrouDeCasse = false;
                majuscules = false;
            }
            else if (doubleAppui)
            {
                verrouDeCasse = true;
                majuscules = true;
            }
            else
            {
                majuscules = !majuscules;
            }
            PoserLaCasse();
        }

        public void ChangerDePage(int sens)
        {
            int pages = 2;
            // The double modulo keeps the page in range for negative steps: from page 0 with sens
            // -1, ((0 - 1) % 2 + 2) % 2 = 1.
            page = (((page + sens) % pages) + pages) % pages;
            PoserLaPage();
            Debug.Log("[BBBUI2] UI2_CLAVIER page=" + page + " touches=" + CompterLesTouchesVivantes());
        }

        // Une validation refusee ne ferme pas le clavier.
        public bool Valider()
        {
            string valeur = Valeur;
            // With no juge every value, including an empty one, is accepted.
            string erreur = juge != null ? juge(valeur) : string.Empty;
            if (!string.IsNullOrEmpty(erreur))
            {
                // The keyboard stays open with the value unchanged, so the user can fix it.
                Dire(UI2Capabilities.ReasonText(erreur));
                UI2ToucheClavier validation = Speciale(UI2ToucheClavier.Genre.Valider);
                if (validation != null)
                {
                    validation.Refuser();
                }
                Debug.Log("[BBBUI2] UI2_CLAVIER validation=refusee raison=" + erreur + " longueur=" + valeur.Length);
                return false;
            }

            // Fermer AVANT le rappel : il peut reouvrir ce clavier pour le champ suivant.
            Action<string> accepte = surValidation;
            surValidation = null;
            surAnnulation = null;
            Fermer();
            if (accepte != null)
            {
                // The value was read before closing, so the callback gets exactly the validated
                // text even if it reopens the keyboard with another request.
                accepte(valeur);
            }
            Debug.Log("[BBBUI2] UI2_CLAVIER validation=acceptee longueur=" + valeur.Length);
            return true;
        }

        public void Annuler()
        {
            // Cleared before closing so Cleanup does not call the cancel callback a second time;
            // the callback still runs when the keyboard was not open.
            Action repli = surAnnulation;
            surValidation = null;
            surAnnulation = null;
            Fermer();
            if (repli != null)
            {
                repli();
            }
            Debug.Log("[BBBUI2] UI2_CLAVIER annule");
        }

        // Point de fermeture UNIQUE : Valider et Annuler passent par la pile
        // des menus.
        public bool Fermer()
        {
            // Returns false when closed, so Valider and Annuler do not pop another menu off the
            // stack.
            if (!IsOpen)
            {
                return false;
            }
            UI2Menus.CloseTop();
            return true;
        }

        public void Dire(string texte)
        {
            // A null or empty text clears the message and hides its box.
            bool visible = !string.IsNullOrEmpty(texte);
            if (message != null)
            {
                message.text = texte == null ? string.Empty : texte;
            }
            if (boiteMessage != null && boiteMessage.gameObject.activeSelf != visible)
            {
                boiteMessage.gameObject.SetActive(visible);
            }
        }

        // -----------------------------------------------------------------
        //  Les entrees de la manette
        // -----------------------------------------------------------------

        void Update()
        {
            // Only the open, top-most keyboard reads input; otherwise the erase repeat is disarmed
            // so a hold does not carry over.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu())
            {
                repetitionArmee = false;
                return;
            }
            if (!UI2Peripherique.ManetteEnMain)
            {
                // Hors manette : le retour annule, sans repetition.
                repetitionArmee = false;
                // Without a gamepad the cancel press closes at once and never erases a character.
                if (UI2MenuBase.ReadCancelDown())
                {
                    Annuler();
                }
                return;
            }
            // Page left takes priority when both page buttons are pressed in the same frame.
            if (UI2MenuBase.ReadActionDown(TabLeftAction))
            {
                ChangerDePage(-1);
            }
            else if (UI2MenuBase.ReadActionDown(TabRightAction))
            {
                ChangerDePage(1);
            }
            if (UI2MenuBase.ReadActionDown(RestoreAction))
            {
                // Le meme espace que la touche du clavier.
                Frapper(' ');
            }
            // Effacement en maintien : apres le delai, l'effacement repete.
            GererLEffacement();
        }

        // Le geste de l'effacement. L'appui neuf efface un caractere et arme
        // le maintien (ou annule si la valeur est vide), le maintien repete,
        // le relachement desarme.
        public enum GesteDEffacement
        {
            Rien,
            Effacer,
            Repeter,
            /// <summary>
            /// Produced only by a fresh press on an empty value, which closes the keyboard.
            /// </summary>
            Annuler,
            Desarmer
        }

        /// <summary>
        /// A pure decision with no state, so it can be checked alone. Trace holding cancel on "ab":
        /// the fresh press gives Effacer ("a"), 0.4 s later Repeter (""), then held on an empty
        /// value gives Desarmer, so holding never cancels; only a new press on an empty value does.
        /// </summary>
        public static GesteDEffacement DeciderLEffacement(
            bool appuiNeuf, bool tenu, bool armee, bool vide, bool horaireEchu)
        {
            if (appuiNeuf)
            {
                // A fresh press wins over every other input, whether armed or not.
                return vide
                    ? GesteDEffacement.Annuler
                    : GesteDEffacement.Effacer;
            }
            // Releasing the button, or holding one that was never armed, stops the repeat.
            if (!tenu || !armee)
            {
                return GesteDEffacement.Desarmer;
            }
            // Held and armed but before the deadline: wait.
            if (!horaireEchu)
            {
                return GesteDEffacement.Rien;
            }
            // At the deadline an empty value disarms rather than cancelling.
            return vide
                ? GesteDEffacement.Desarmer
                : GesteDEffacement.Repeter;
        }

        void GererLEffacement()
        {
            // The fresh-press and held readings both come from the cancel input; the deadline is
            // compared in unscaled time.
            switch (DeciderLEffacement(
                UI2MenuBase.ReadCancelDown(),
                UI2MenuBase.ReadActionHeld(CancelAction),
                repetitionArmee,
                Valeur.Length == 0,
                Time.unscaledTime >= prochaineRepetition))
            {
                case GesteDEffacement.Effacer:
                    Reculer();
                    repetitionArmee = true;
                    // The first repeat waits the longer delay after the initial erase.
                    prochaineRepetition = Time.unscaledTime +
                        DelaiAvantRepetition;
                    break;
                case GesteDEffacement.Repeter:
                    Reculer();
                    // Later repeats follow the shorter cadence.
                    prochaineRepetition = Time.unscaledTime +
                        CadenceDeRepetition;
                    break;
                case GesteDEffacement.Annuler:
                    // Disarmed before Annuler so no repeat survives the close.
                    repetitionArmee = false;
                    Annuler();
                    break;
                case GesteDEffacement.Desarmer:
                    repetitionArmee = false;
                    break;
            }
        }

        /// <summary>
        /// Armed by a fresh erase, disarmed on release, empty value, loss of focus or close.
        /// </summary>
        bool repetitionArmee;
        /// <summary>
        /// Unscaled time at which the next repeat may fire.
        /// </summary>
        float prochaineRepetition;
        /// <summary>
        /// Set only by Poser and never cleared in this class, so it stays true once the keyboard
        /// has been laid out.
        /// </summary>
        bool rendu;
        /// <summary>
        /// Guards CablerUneFois so listeners are added once per instance.
        /// </summary>
        bool cable;

        public bool DejaPose
        {
            get { return rendu; }
        }

        // -----------------------------------------------------------------
        //  La fermeture et ce qui doit la suivre
        // -----------------------------------------------------------------

        public override void Cleanup()
        {
            // Any close that reaches Cleanup with a callback still held reports a cancel:
            // callbacks are cleared first, the base cleanup runs, then the saved cancel callback
            // is called once.
            repetitionArmee = false;
            // Les rappels sont retires ; le repli d'annulation est appele
            // apres le nettoyage.
            Action repli = surAnnulation;
            surValidation = null;
            surAnnulation = null;
            base.Cleanup();
            if (repli != null)
            {
                repli();
            }
        }

        // La demande d'une saisie au clavier virtuel.
        public sealed class Demande
        {
            public Func<string, string> juge;
            public Action<string> surValidation;
            public Action surAnnulation;
            public string termeTitre = string.Empty;
            public string repliTitre = string.Empty;
            public string termeInvite = string.Empty;
            public string valeurInitiale = string.Empty;
            public int longueurMaxi = 69;
        }
    }
}
