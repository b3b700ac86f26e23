using System.Collections.Generic;
using SOLVEDEX.Online;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'écran Réglages : une rangée d'onglets soulignée, une liste de lignes de
    /// réglage qui défile quand elle déborde du panneau, et les boutons Appliquer,
    /// Réinitialiser et Retour.
    /// </summary>
    public sealed class UI2SettingsScreen : UI2MenuBase, IScrollHandler
    {
        public const string CatalogName = "UI2SettingsScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2SettingsScreen";
        public const string PoseTag = "UI2_REGLAGES_POSE";
        public const string OngletTag = "UI2_REGLAGES_ONGLET";

        public TextMeshProUGUI titre;
        public List<UI2ButtonStyle> onglets = new List<UI2ButtonStyle>();

        /// <summary>Le fil sous l'onglet actif.</summary>
        public RectTransform soulignement;

        /// <summary>Le filet sur lequel s'aligne le soulignement ; le soulignement
        /// reprend son image et sa hauteur.</summary>
        public RectTransform filetOnglets;

        /// <summary>Le fil qui suit l'onglet survolé, quand ce n'est pas l'actif.</summary>
        public RectTransform soulignementFantome;

        public const float AlphaDuFantome = 0.35f;

        public RectTransform listeLignes;

        /// <summary>La fenêtre de défilement de la liste.</summary>
        public RectTransform fenetreDeDefilement;

        /// <summary>Reçoit la molette quand la liste déborde.</summary>
        public ScrollRect defilement;

        /// <summary>Le message montré quand l'onglet n'a aucune ligne.</summary>
        public TextMeshProUGUI etatVide;

        public UI2ButtonStyle boutonAppliquer;
        public UI2ButtonStyle boutonReinitialiser;

        public UI2Tooltip infobulleAide;

        /// <summary>Le bouton Retour : il ferme le menu.</summary>
        public UI2ButtonStyle promptRetour;

        /// <summary>Ce que le soulignement ajoute à la largeur du libellé.</summary>
        public const float DebordDeSoulignement = 110f;

        public UI2Reglages.Onglet OngletCourant {
            get { return ongletCourant; }
        }

        /// <summary>Le nombre de lignes déposées pour l'onglet montré.</summary>
        public int LignesAffichees {
            get { return lignes.Count; }
        }

        private readonly List<UnityEngine.GameObject> lignes = new List<UnityEngine.GameObject>();
        private UI2Reglages.Onglet ongletCourant = UI2Reglages.Onglet.Audio;
        private readonly UI2ReserveBriques reserveBriques = new UI2ReserveBriques();
        private bool cable;
        private int objectifDePrechauffage;
        private float hauteurLivreeDuPanneau = -1f;
        private float bordHautDuPanneau;
        private float airSousLePanneau;
        private float hauteurLivreeDAppliquer;

        /// <summary>Dès que le menu est construit, on câble une fois pour toutes les
        /// boutons et on souscrit à la repose des réglages.</summary>
        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        /// <summary>Chaque ouverture repasse par l'onglet Audio.</summary>
        public override void Init()
        {
            // The account is no longer followed before the base opens the menu.
            UI2ConseilsCombat.SuivreLeCompte(false);
            base.Init();
            CablerUneFois();
            Choisir(UI2Reglages.Onglet.Audio);
        }

        /// <summary>À la fermeture, on rend les lignes, ferme la liste de choix ouverte
        /// et sauve les réglages.</summary>
        public override void Cleanup()
        {
            // Rows return to the reserve before saving, so the reserve keeps them for the next
            // opening.
            Vider();
            FermerLaListeDeChoix();
            UI2Reglages.SauverLesReglagesEnDirect();
            // Oublier runs after the save, so nothing still pending is dropped.
            UI2Reglages.Oublier();
            base.Cleanup();
        }

        private void CablerUneFois()
        {
            // OnSetup and Init both call this. The flag keeps buttons from being bound twice,
            // which would fire each action twice.
            if (cable) return;
            cable = true;

            // Removing before adding keeps Reposer subscribed at most once, even if the link is
            // run again.
            LierEvenement("UI2Reglages.Repose",
                () => { UI2Reglages.Repose -= Reposer; UI2Reglages.Repose += Reposer; },
                () => UI2Reglages.Repose -= Reposer);

            for (int i = 0; i < onglets.Count; i++)
            {
                UI2ButtonStyle onglet = onglets[i];
                Button bouton = onglet != null ? onglet.GetComponent<Button>() : null;
                if (bouton == null) continue;
                // The tab's list position is cast to the enum, so the order of onglets must follow
                // the order of UI2Reglages.Onglet.
                UI2Reglages.Onglet cible = (UI2Reglages.Onglet)i;
                Lier(bouton, () => Choisir(cible));
            }

            Lier(boutonAppliquer != null ? boutonAppliquer.GetComponent<Button>() : null, Appliquer);
            Lier(boutonReinitialiser != null ? boutonReinitialiser.GetComponent<Button>() : null, Reinitialiser);
            Lier(promptRetour != null ? promptRetour.GetComponent<Button>() : null, Fermer);

            UI2AttrapePointeur.AssurerSurLaFenetre(transform as RectTransform);
        }

        /// <summary>La molette tournée au-dessus du panneau est transmise au défilement.</summary>
        public void OnScroll(PointerEventData eventData)
        {
            if (LaMoletteVaALaListe()) defilement.OnScroll(eventData);
        }

        /// <summary>La liste ne reçoit la molette que si son défilement vertical est actif
        /// et qu'aucune liste de choix n'est ouverte.</summary>
        public bool LaMoletteVaALaListe()
        {
            return defilement != null && defilement.isActiveAndEnabled && defilement.vertical
                && UI2ListeDeChoix.Ouverte == null;
        }

        /// <summary>Montre l'onglet demandé ; l'onglet Compte ouvre son propre écran.</summary>
        public void Choisir(UI2Reglages.Onglet onglet)
        {
            // Compte never becomes the current tab here; the rows stay those of the previous tab.
            if (onglet == UI2Reglages.Onglet.Compte)
            {
                OuvrirLeCompte();
                return;
            }
            ongletCourant = onglet;
            FermerLaListeDeChoix();
            langueDeLaPose = UI2Strings.CurrentLanguageCode();
            PoserLesOnglets();
            PoserLesLignes(UI2Reglages.LignesDe(onglet));
            PoserLEntreeInitialeSurLOngletActif();
            Debug.Log("[BBBUI2] " + OngletTag
                + " onglet=" + onglet + " lignes=" + lignes.Count);
        }

        /// <summary>Le bouton de l'onglet actif devient la sélection initiale, et prend
        /// la sélection si elle était sur un onglet ou nulle part.</summary>
        private void PoserLEntreeInitialeSurLOngletActif()
        {
            int i = (int)ongletCourant;
            UI2ButtonStyle actif = i >= 0 && i < onglets.Count ? onglets[i] : null;
            if (actif == null) return;
            // This is set even when the EventSystem or UIManager is absent, so a later opening
            // still starts on the active tab.
            initialSelection = actif.gameObject;
            if (!Application.isPlaying || !Singleton<UIManager>.InstanceExists
                || EventSystem.current == null) return;
            GameObject choisie = EventSystem.current.currentSelectedGameObject;
            // A null selection counts as "on a tab", so the active tab takes the focus when
            // nothing is selected. A selection inside a row is left alone.
            bool surUnOnglet = choisie == null;
            for (int g = 0; !surUnOnglet && g < onglets.Count; g++)
                surUnOnglet = onglets[g] != null && onglets[g].gameObject == choisie;
            if (surUnOnglet && choisie != actif.gameObject)
                Singleton<UIManager>.Instance.SetSelectedGameObject(actif.gameObject);
        }

        /// <summary>Ouvre l'écran du compte ; s'il manque, l'onglet revient à Audio.</summary>
        private void OuvrirLeCompte()
        {
            if (UI2Menus.Open("UI2AccountScreen")) return;
            Debug.LogWarning("[BBBUI2] " + OngletTag + " onglet=Compte resultat=refus cause=ecran-absent consequence=retour-audio");
            // When the account screen cannot open, the tab falls back to Audio so the underline
            // and rows match a tab that has content.
            ongletCourant = UI2Reglages.Onglet.Audio;
            PoserLesOnglets();
            PoserLesLignes(UI2Reglages.LignesDe(ongletCourant));
        }

        /// <summary>L'onglet actif s'éclaire et porte le soulignement.</summary>
        private void PoserLesOnglets()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            SetTexte(titre, "ui2_options_titre", "SETTINGS", langue);
            for (int i = 0; i < onglets.Count; i++)
            {
                UI2ButtonStyle onglet = onglets[i];
                if (onglet == null) continue;
                bool actif = i == (int)ongletCourant;
                onglet.actifPermanent = actif;
                onglet.ApplyVisualState();
                if (actif) PoserLeSoulignement(onglet);
            }
        }

        /// <summary>Place le soulignement sous l'onglet actif, puis l'aligne sur le filet
        /// (voir <see cref="AlignerSurLeFilet"/>).</summary>
        private void PoserLeSoulignement(UI2ButtonStyle actif)
        {
            if (soulignement == null || actif == null) return;
            RectTransform cible = actif.transform as RectTransform;
            if (cible == null) return;
            PoserLaPiecePartagee(soulignement, actif);
            AlignerSurLeFilet(soulignement);
        }

        /// <summary>La pièce reprend l'image du filet, prend sa hauteur et se centre
        /// verticalement sur lui.</summary>
        private void AlignerSurLeFilet(RectTransform piece)
        {
            if (piece == null || filetOnglets == null) return;
            Image trait = piece.GetComponent<Image>();
            Image filet = filetOnglets.GetComponent<Image>();
            if (trait != null && filet != null)
            {
                trait.sprite = filet.sprite;
                trait.type = filet.type;
            }
            Vector3 basMonde = filetOnglets.rect.center;
            basMonde.y = filetOnglets.rect.yMin;
            // Both edges of the rule are carried into the piece's local space, so its height
            // matches the rule even under different scales or parents.
            Vector3 bas = piece.InverseTransformPoint(filetOnglets.TransformPoint(basMonde));
            Vector3 hautMonde = filetOnglets.rect.center;
            hautMonde.y = filetOnglets.rect.yMax;
            Vector3 haut = piece.InverseTransformPoint(filetOnglets.TransformPoint(hautMonde));
            piece.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, haut.y - bas.y);
            Vector3 centre = piece.TransformPoint(piece.rect.center);
            // Only y moves. The horizontal placement from PoserLaPiecePartagee is kept.
            piece.position += new Vector3(0f,
                filetOnglets.TransformPoint(filetOnglets.rect.center).y - centre.y, 0f);
        }

        /// <summary>Place le soulignement sous l'onglet donné, à la largeur de son libellé.</summary>
        public static void PoserLaPiecePartagee(RectTransform soulignement, UI2ButtonStyle actif)
        {
            if (soulignement == null || actif == null) return;
            RectTransform cible = actif.transform as RectTransform;
            if (cible == null) return;

            RectTransform rangee = cible.parent as RectTransform;
            // The row is rebuilt first, so the tab's position and its label width reflect the
            // current text, for example after a language change.
            if (rangee != null) LayoutRebuilder.ForceRebuildLayoutImmediate(rangee);
            soulignement.position = new Vector3(
                cible.position.x, soulignement.position.y, soulignement.position.z);
            float largeur = LargeurDeSoulignement(actif);
            soulignement.sizeDelta = new Vector2(largeur, soulignement.sizeDelta.y);

            UI2SoulignementActif.Declarer(rangee, cible);
        }

        /// <summary>La largeur du libellé plus le débord, jamais moins de 60.</summary>
        public static float LargeurDeSoulignement(UI2ButtonStyle onglet)
        {
            TextMeshProUGUI label = onglet != null ? onglet.label : null;
            float textePref = label != null ? label.preferredWidth : 0f;
            // For example, a 40-wide label gives 150, and an empty label gives 110. The 60 floor
            // only applies if the preferred width is negative.
            return Mathf.Max(60f, textePref + DebordDeSoulignement);
        }

        /// <summary>Combien la réserve a créé de briques.</summary>
        public int NaissancesDeLignes
        {
            get { return reserveBriques.NombreDeNaissances; }
        }

        /// <summary>Prépare, par lots, assez de briques pour l'onglet le plus long, tant que
        /// l'écran est fermé. Rend le nombre qui reste à préparer.</summary>
        public int PrechaufferLaReserve(int lot)
        {
            // Warming only runs while the screen is closed. A non-positive lot does nothing and
            // reports nothing left.
            if (IsOpen || listeLignes == null || lot <= 0) return 0;
            // Zero means the goal is not computed yet. If every tab had no rows, it would be
            // computed again on each call and stay at zero.
            if (objectifDePrechauffage == 0)
            {
                foreach (UI2Reglages.Onglet onglet in System.Enum.GetValues(typeof(UI2Reglages.Onglet)))
                    objectifDePrechauffage = Mathf.Max(objectifDePrechauffage,
                        UI2Reglages.LignesDe(onglet).Count);
            }
            // Bricks already on screen and bricks free in the reserve both count toward the goal.
            // For example, with a goal of 12, 0 shown and 5 free, 7 remain and at most one lot of
            // them is built per call.
            int reste = objectifDePrechauffage - lignes.Count - reserveBriques.NombreLibres;
            if (reste <= 0) return 0;
            GameObject modele = UI2Bricks.LoadPour("LigneReglage", UI2VarianteCompacte.EstUneVariante(this));
            if (modele == null) return 0;
            int faites = reserveBriques.Prechauffer(modele, listeLignes, Mathf.Min(lot, reste), PreparerBriqueNee);
            // The value returned is what is still missing after this lot, so a caller can loop
            // until it reaches zero.
            return reste - faites;
        }

        protected override bool SousArbresAuxContratsTenus(List<Transform> sortie, out bool tenusMaintenant)
        {
            tenusMaintenant = true;
            // Without a list there is no subtree to report.
            if (listeLignes == null) return false;
            sortie.Add(listeLignes);
            return true;
        }

        private void PoserLesLignes(IList<UI2Reglages.Ligne> donnees)
        {
            // Le focus meurt avec les rangées vidées : on note sa rangée pour le rendre
            // à la nouvelle.
            int rangFocus = LigneQuiPorteLeFocus();
            Vider();
            string langue = UI2Strings.CurrentLanguageCode();
            bool vide = donnees == null || donnees.Count == 0;
            if (etatVide != null)
            {
                UI2EtatVide.Allumer(etatVide, vide);
                if (vide)
                    etatVide.text = UI2Strings.Resolve("ui2_options_vide", langue, "NOTHING TO SET HERE YET.");
            }
            if (listeLignes != null && !vide)
            {
                var modele = UI2Bricks.LoadPour("LigneReglage", UI2VarianteCompacte.EstUneVariante(this));
                if (modele != null)
                {
                    for (int i = 0; i < donnees.Count; i++)
                    {
                        bool brisePendantLaPrise;
                        var brique = reserveBriques.Prendre(modele, listeLignes, out brisePendantLaPrise);
                        brique.name = modele.name;
                        lignes.Add(brique);
                        // Only a brick freshly built during the take gets its localized labels.
                        // Reused bricks already had them applied when they were born.
                        if (brisePendantLaPrise) PreparerBriqueNee(brique);
                        var ligne = brique.GetComponent<UI2LigneReglage>();
                        if (ligne == null) continue;
                        // The second argument tells the row whether it is the last one shown.
                        ligne.Montrer(donnees[i], i == donnees.Count - 1);
                        ligne.MontrerAideOptions(donnees[i]);
                        // This runs after Montrer, so the floor applies to the texts just set.
                        UI2VarianteCompacte.PlancherDesTextes(ligne);
                        ligne.TenirLAide();
                    }
                }
            }
            RealignerLesEnfantsNes();
            ChainerLesLignes();
            bool defile = AjusterLeDefilement();
            RendreLeFocusALaLigne(rangFocus);
            Debug.Log("[BBBUI2] " + PoseTag
                + " onglet=" + ongletCourant + " lignes=" + lignes.Count
                + " defile=" + defile + " litLeJeu=" + UI2Reglages.LitLeJeu);
        }

        /// <summary>Le rang de la rangée qui porte la sélection, ou -1.</summary>
        private int LigneQuiPorteLeFocus()
        {
            EventSystem systeme = EventSystem.current;
            GameObject choisi = systeme != null ? systeme.currentSelectedGameObject : null;
            if (choisi == null) return -1;
            for (int i = 0; i < lignes.Count; i++)
            {
                if (lignes[i] != null && choisi.transform.IsChildOf(lignes[i].transform)) return i;
            }
            return -1;
        }

        /// <summary>Rend le focus à la rangée notée, ou à la plus proche qui a une entrée,
        /// en cherchant d'abord vers le haut.</summary>
        private void RendreLeFocusALaLigne(int rang)
        {
            if (rang < 0 || lignes.Count == 0) return;
            Selectable entree = null;
            for (int balayage = 0; entree == null && balayage < lignes.Count; balayage++)
            {
                // The search alternates upward and downward around the noted row, clamped to the
                // new count. For example, rang 5 with 3 rows starts at row 2, then tries row 1.
                int haut = Mathf.Min(rang, lignes.Count - 1) - balayage;
                int bas = rang + balayage;
                entree = haut >= 0 ? EntreeDeLaLigne(lignes[haut]) : null;
                if (entree == null && bas < lignes.Count) entree = EntreeDeLaLigne(lignes[bas]);
            }
            // An entry in an inactive row is not selected; the focus is then left where it is.
            if (entree == null || !entree.gameObject.activeInHierarchy) return;
            if (Singleton<UIManager>.InstanceExists)
                Singleton<UIManager>.Instance.SetSelectedGameObject(entree.gameObject);
            else if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(entree.gameObject);
        }

        /// <summary>Relit les écrans ouverts si la langue a changé, puis repose les lignes
        /// de l'onglet courant.</summary>
        private void Reposer()
        {
            RelocaliserSiLaLangueAChange();
            PoserLesLignes(UI2Reglages.LignesDe(ongletCourant));
        }

        /// <summary>Quand la langue a changé depuis la dernière pose, tous les écrans
        /// ouverts sont relus dans la nouvelle langue.</summary>
        private void RelocaliserSiLaLangueAChange()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            // The first pose only records the language, so nothing is relocalized on opening.
            if (string.IsNullOrEmpty(langueDeLaPose)) { langueDeLaPose = langue; return; }
            if (langueDeLaPose == langue) return;
            langueDeLaPose = langue;
            UI2LigneRendue.Invalider();
            int rang = 0;
            while (true)
            {
                UI2MenuBase couche = UI2Menus.EcranOuvertAuRang(rang);
                if (couche == null) break;
                // Each screen is guarded on its own, so one failing screen does not stop the
                // others from being read again.
                try
                {
                    UI2Strings.Apply(couche.gameObject);
                    UI2LigneRendue.TenirLesBoites(couche.transform);
                }
                catch (System.Exception exception)
                {
                    Debug.LogWarning("[BBBUI2] UI2_REGLAGES_LANGUE ecran=" + couche.ScreenName + " " + exception.GetType().Name, this);
                }
                rang++;
            }
            // The tabs are re-laid out after the text change, because label widths and the
            // underline width depend on the language.
            PoserLesOnglets();
            Debug.Log("[BBBUI2] UI2_REGLAGES_LANGUE langue=" + langue + " consequence=ecrans-ouverts-relus");
        }

        /// <summary>La langue de la dernière pose des lignes.</summary>
        private string langueDeLaPose;

        /// <summary>Ajuste le panneau à la liste ; le défilement prend le relais quand elle
        /// n'y tient plus, sinon la liste est centrée dans le panneau.</summary>
        private bool AjusterLeDefilement()
        {
            if (listeLignes == null || fenetreDeDefilement == null) return false;
            LayoutRebuilder.ForceRebuildLayoutImmediate(listeLignes);
            float hauteur = listeLignes.rect.height;
            float visible = AjusterLaHauteurDuPanneau(hauteur);
            // The half-pixel tolerance keeps rounding noise from turning scrolling on when the
            // content just fits.
            bool defile = hauteur > visible + 0.5f;
            if (defilement != null)
            {
                UI2ListeDefilante.ArmerLeDefilement(defilement, defile, fenetreDeDefilement);
                // When scrolling is on, the list starts at its top.
                if (defile) defilement.verticalNormalizedPosition = 1f;
            }
            listeLignes.anchoredPosition = defile
                ? Vector2.zero
                : new Vector2(0f, -(visible - hauteur) * 0.5f);
            return defile;
        }

        private static float EchelleDuPanneau(RectTransform panneau)
        {
            // A scale near zero would make every height computed from it meaningless, so 1 is used
            // instead.
            return Mathf.Abs(panneau.localScale.y) > 0.01f ? Mathf.Abs(panneau.localScale.y) : 1f;
        }

        /// <summary>Le panneau prend la hauteur du contenu, bornée à sa hauteur d'origine,
        /// en gardant son bord haut ; Appliquer et Réinitialiser le suivent.</summary>
        private float AjusterLaHauteurDuPanneau(float hauteurDuContenu)
        {
            RectTransform panneau = fenetreDeDefilement.parent as RectTransform;
            if (panneau == null) return fenetreDeDefilement.rect.height;
            RectTransform appliquer = boutonAppliquer != null ? boutonAppliquer.transform as RectTransform : null;
            // -1 marks the scene geometry as not yet recorded. Once recorded, it is never read
            // again, so later resizing cannot shrink the ceiling.
            if (hauteurLivreeDuPanneau < 0f)
            {
                // La géométrie livrée par la scène est retenue une fois pour toutes.
                if (panneau.rect.height <= 1f) return fenetreDeDefilement.rect.height;
                hauteurLivreeDuPanneau = panneau.rect.height;
                bordHautDuPanneau = panneau.anchoredPosition.y
                    + hauteurLivreeDuPanneau * EchelleDuPanneau(panneau) * (1f - panneau.pivot.y);
                if (appliquer != null)
                {
                    hauteurLivreeDAppliquer = appliquer.rect.height;
                    airSousLePanneau = bordHautDuPanneau - hauteurLivreeDuPanneau
                        - (appliquer.anchoredPosition.y + hauteurLivreeDAppliquer * appliquer.pivot.y);
                }
            }
            Vector2 retraits = UI2Cadre.RetraitsVerticaux(fenetreDeDefilement);
            // Margins are at least 48. For example, insets of 10 and 12 still give 48, so 300 of
            // content asks for 348.
            float marges = Mathf.Max(48f, retraits.x + retraits.y);
            float visible = hauteurDuContenu > 1f
                ? Mathf.Min(hauteurLivreeDuPanneau, hauteurDuContenu + marges)
                : hauteurLivreeDuPanneau;
            if (!Mathf.Approximately(visible, panneau.rect.height))
            {
                // sizeDelta is shifted by the difference rather than set outright, so this also
                // works when the panel's anchors stretch.
                panneau.sizeDelta = new Vector2(panneau.sizeDelta.x,
                    panneau.sizeDelta.y + visible - panneau.rect.height);
            }
            panneau.anchoredPosition = new Vector2(panneau.anchoredPosition.x,
                bordHautDuPanneau - visible * EchelleDuPanneau(panneau) * (1f - panneau.pivot.y));
            // L'écart entre le panneau et Appliquer reste celui de la maquette.
            if (appliquer != null && Mathf.Approximately(appliquer.anchorMin.y, panneau.anchorMin.y)
                && Mathf.Approximately(appliquer.anchorMax.y, panneau.anchorMax.y))
            {
                appliquer.anchoredPosition = new Vector2(appliquer.anchoredPosition.x,
                    bordHautDuPanneau - visible - airSousLePanneau
                    - hauteurLivreeDAppliquer * appliquer.pivot.y);
            }
            // Réinitialiser se met à la hauteur d'Appliquer.
            if (boutonReinitialiser != null && appliquer != null)
            {
                RectTransform reinit = (RectTransform)boutonReinitialiser.transform;
                reinit.anchoredPosition = new Vector2(reinit.anchoredPosition.x,
                    appliquer.anchoredPosition.y);
            }
            // The result is the scroll window's own visible height, that is, the panel height
            // corrected by the window's vertical offsets.
            return visible + fenetreDeDefilement.offsetMax.y - fenetreDeDefilement.offsetMin.y;
        }

        /// <summary>Enchaîne la navigation : onglet actif, rangées de haut en bas, puis
        /// Appliquer ou Réinitialiser.</summary>
        private void ChainerLesLignes()
        {
            // Reset is hidden on the Langue and Compte tabs.
            if (boutonReinitialiser != null)
                boutonReinitialiser.gameObject.SetActive(
                    ongletCourant != UI2Reglages.Onglet.Langue && ongletCourant != UI2Reglages.Onglet.Compte);
            if (boutonAppliquer != null)
            {
                bool brouillon = UI2Reglages.OngletAUnBrouillon(ongletCourant);
                // SetActive is called only on a real change, which avoids needless enable and
                // disable events.
                if (boutonAppliquer.gameObject.activeSelf != brouillon)
                    boutonAppliquer.gameObject.SetActive(brouillon);
            }

            List<Selectable> seq = new List<Selectable>();
            for (int i = 0; i < lignes.Count; i++)
            {
                Selectable entree = EntreeDeLaLigne(lignes[i]);
                if (entree != null) seq.Add(entree);
            }
            Selectable hautDuChaine = onglets.Count > 0 && onglets[(int)ongletCourant] != null
                ? onglets[(int)ongletCourant].GetComponent<Selectable>() : null;
            Selectable forme = boutonAppliquer != null && boutonAppliquer.gameObject.activeSelf
                ? boutonAppliquer.GetComponent<Selectable>() : null;
            // The chain ends on Appliquer when it is shown, otherwise on Réinitialiser, otherwise
            // nowhere.
            Selectable basDuChaine = forme != null ? forme
                : boutonReinitialiser != null && boutonReinitialiser.gameObject.activeSelf
                    ? boutonReinitialiser.GetComponent<Selectable>() : null;
            for (int i = 0; i < seq.Count; i++)
            {
                Selectable haut = i == 0 ? hautDuChaine : seq[i - 1];
                Selectable bas = (i == seq.Count - 1) ? basDuChaine : seq[i + 1];
                Chainer(seq[i], haut, bas);
            }
            if (hautDuChaine != null)
            {
                Navigation nav = hautDuChaine.navigation;
                nav.mode = Navigation.Mode.Explicit;
                // With no rows, Down from the tab goes straight to the bottom button.
                nav.selectOnDown = seq.Count > 0 ? seq[0] : basDuChaine;
                hautDuChaine.navigation = nav;
            }
            // Depuis Appliquer, Up rejoint la dernière rangée.
            if (forme != null && seq.Count > 0)
            {
                Navigation nav = forme.navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnUp = seq[seq.Count - 1];
                forme.navigation = nav;
            }
            if (boutonReinitialiser != null && boutonReinitialiser.gameObject.activeSelf)
            {
                Selectable reinit = boutonReinitialiser.GetComponent<Selectable>();
                if (forme != null)
                {
                    Navigation nav = forme.navigation;
                    nav.selectOnRight = reinit;
                    forme.navigation = nav;
                }
                Navigation nav2 = reinit.navigation;
                nav2.mode = Navigation.Mode.Explicit;
                nav2.selectOnLeft = forme;
                // With no rows, Up from Réinitialiser goes back to the active tab.
                nav2.selectOnUp = seq.Count > 0 ? seq[seq.Count - 1] : hautDuChaine;
                nav2.selectOnDown = promptRetour != null ? promptRetour.GetComponent<Selectable>() : forme;
                reinit.navigation = nav2;
            }
        }

        /// <summary>Remet l'onglet courant à ses valeurs par défaut et repose ses lignes.</summary>
        public void Reinitialiser()
        {
            UI2Reglages.Reinitialiser(ongletCourant);
            Reposer();
        }

        private static void Chainer(Selectable cible, Selectable haut, Selectable bas)
        {
            Navigation nav = cible.navigation;
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnUp = haut;
            nav.selectOnDown = bas;
            // Left and right are cleared so a row's entry cannot wander sideways into a
            // neighbouring widget.
            nav.selectOnLeft = null;
            nav.selectOnRight = null;
            cible.navigation = nav;
        }

        /// <summary>L'entrée d'une ligne : sa commande, sinon son curseur, sinon son
        /// interrupteur, s'ils sont actifs.</summary>
        private static Selectable EntreeDeLaLigne(GameObject brique)
        {
            UI2LigneReglage ligne = brique != null ? brique.GetComponent<UI2LigneReglage>() : null;
            if (ligne == null) return null;
            // activeSelf is used instead of activeInHierarchy, so a row that is hidden as a whole
            // still yields its entry.
            if (ligne.commande != null && ligne.commande.gameObject.activeSelf)
                return ligne.commande.GetComponent<Selectable>();
            if (ligne.curseur != null && ligne.curseur.gameObject.activeSelf)
                return ligne.curseur;
            if (ligne.interrupteur != null && ligne.interrupteur.gameObject.activeSelf)
                return ligne.interrupteur.toggle;
            return null;
        }

        /// <summary>Applique le brouillon : un toast en cas de succès, sinon le bouton
        /// marque le refus.</summary>
        public void Appliquer()
        {
            string motif;
            if (UI2Reglages.Appliquer(out motif))
            {
                UI2Toasts.Succes(UI2Strings.Resolve("ui2_options_appliques", UI2Strings.CurrentLanguageCode(), "Settings applied"));
                return;
            }
            // A failed apply only marks the button; the reason in motif is not shown.
            if (boutonAppliquer != null) boutonAppliquer.Refuse();
        }

        public void Fermer()
        {
            UI2Menus.CloseTop();
        }

        /// <summary>Tant que le menu est au sommet : le fantôme suit le survol, les réglages
        /// se sauvent au calme, et Échap ferme la liste de choix ouverte, sinon le menu.</summary>
        private void Update()
        {
            // Nothing runs unless this menu is open and on top, so a screen opened over it keeps
            // Escape and hover for itself.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu()) return;
            PoserLeFantome();
            UI2Reglages.SauverLesReglagesEnDirectSiCalme();
            // Pendant qu'une ligne écoute une entrée, Échap ne ferme rien.
            if (UI2LigneReglage.EcoutesEnCours > 0) return;
            // Une liste déployée se ferme avant le menu qui la porte.
            if (UI2MenuBase.ReadCancelDown())
            {
                // A true result means a list was closed, and that Escape press is used up.
                if (UI2ListeDeChoix.FermerLOuverte()) return;
                Fermer();
            }
        }

        /// <summary>Le soulignement fantôme sous l'onglet survolé ; caché si aucun onglet
        /// autre que l'actif n'est survolé.</summary>
        private void PoserLeFantome()
        {
            if (soulignementFantome == null) return;
            UI2ButtonStyle survole = null;
            for (int i = 0; i < onglets.Count; i++)
            {
                UI2ButtonStyle onglet = onglets[i];
                if (onglet == null || i == (int)ongletCourant) continue;
                if (onglet.IsHighlighted) { survole = onglet; break; }
            }
            if (survole == null)
            {
                // The active flag is checked first, so SetActive is not called every frame.
                if (soulignementFantome.gameObject.activeSelf) soulignementFantome.gameObject.SetActive(false);
                return;
            }
            if (!soulignementFantome.gameObject.activeSelf) soulignementFantome.gameObject.SetActive(true);
            RectTransform cible = survole.transform as RectTransform;
            if (cible == null) return;
            soulignementFantome.position = new Vector3(cible.position.x, soulignementFantome.position.y, soulignementFantome.position.z);
            soulignementFantome.sizeDelta = new Vector2(LargeurDeSoulignement(survole), soulignementFantome.sizeDelta.y);
            AlignerSurLeFilet(soulignementFantome);
            // The hovered tab is registered with its row along with the ghost, next to the active
            // one declared in PoserLaPiecePartagee.
            UI2SoulignementActif.DeclarerSurvol(cible.parent, cible, soulignementFantome);
        }

        private static void SetTexte(TextMeshProUGUI cible, string terme, string repli, string langue)
        {
            if (cible != null) cible.text = UI2Strings.Resolve(terme, langue, repli);
        }

        /// <summary>Une liste laissée ouverte flotterait sur une rangée prise ou disparue.</summary>
        private static void FermerLaListeDeChoix()
        {
            UI2ListeDeChoix.FermerLOuverte();
        }

        /// <summary>Rend toutes les lignes à la réserve.</summary>
        private void Vider()
        {
            for (int i = 0; i < lignes.Count; i++) reserveBriques.Rendre(lignes[i]);
            lignes.Clear();
        }

        private static void DetruireBrique(GameObject brique)
        {
            if (brique == null) return;
            // Destroy is deferred and only works in play mode; outside it, DestroyImmediate is
            // required.
            if (Application.isPlaying) Destroy(brique);
            else DestroyImmediate(brique);
        }

        /// <summary>Applique les libellés localisés à une brique nouvellement créée.</summary>
        private void PreparerBriqueNee(GameObject brique)
        {
            if (brique == null) return;
            // A failure while localizing one brick is logged and does not stop the pose.
            try { UI2Strings.Apply(brique); }
            catch (System.Exception erreur)
            {
                Debug.LogWarning("[BBBUI2] UI2_REGLAGES_LIBELLES " + erreur.GetType().Name, this);
            }
        }

        /// <summary>Réaligne la layer de l'écran, briques nouvelles comprises, à chaque pose.</summary>
        private void RealignerLesEnfantsNes()
        {
            // Bricks built during this pose may sit on another layer, so the whole screen is
            // realigned after every pose.
            try { UI2Bootstrap.AlignScreenLayerAtOpen(this); }
            catch (System.Exception erreur)
            {
                Debug.LogWarning("[BBBUI2] UI2_REGLAGES_LAYER " + erreur.GetType().Name, this);
            }
        }
    }
}
