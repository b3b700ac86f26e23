/*
 * Shows up to six of the workshop drafts in a modal window and opens the workshop screen from
 * them. `Ouvrir` stores the requested origin in a static field and opens the modal, and `Init`
 * copies that origin, fills the list and sets focus. `Remplir` puts the drafts in order and
 * `Poser` matches row objects to them, taking rows from a pool and giving them back to it.
 * `Cabler` binds the buttons and the `UI2Creation.Change` event one time only, and `SurChangement`
 * rebuilds the list while trying to keep the selection. For 0.2 s after `Init`, `Libre` blocks
 * clicks and cancel.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Un aperçu en fenêtre des brouillons de l'atelier: la liste des dossiers en cours,
    /// un bouton pour ouvrir l'atelier et un pour fermer.
    /// </summary>
    public sealed class UI2ApercuAtelierScreen : UI2MenuBase
    {
        /// <summary>
        /// `Ouvrir` passes this name to `UI2Menus.OpenModal`, and the prefab path is built from it.
        /// </summary>
        public const string CatalogName = "UI2ApercuAtelierScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/" + CatalogName;

        /// <summary>
        /// Le nombre maximum de lignes affichées dans l'aperçu.
        /// </summary>
        public const int LignesMaximum = 6;

        [SerializeField] public RectTransform panneau;
        [SerializeField] public TextMeshProUGUI titre;
        [SerializeField] public TextMeshProUGUI sousTitre;
        [SerializeField] public UI2ButtonStyle fermer;
        [SerializeField] public RectTransform liste;
        [SerializeField] public ScrollRect defilement;
        /// <summary>
        /// The template row is cloned through the pool under `liste`, and `Poser` hides the
        /// template itself after each layout.
        /// </summary>
        [SerializeField] public GameObject ligneModele;
        [SerializeField] public TextMeshProUGUI vide;
        [SerializeField] public UI2ButtonStyle ouvrirLAtelier;
        [SerializeField] public UI2RegionDeFocus region;

        /// <summary>
        /// Holds row objects between layouts and openings: `Poser` and `Rendre` give rows back
        /// here, and `Prendre` hands out an object along with a flag that decides whether its
        /// button gets bound.
        /// </summary>
        private readonly UI2ReserveBriques reserve = new UI2ReserveBriques(16);

        /// <summary>
        /// The rows on screen, index for index with the first entries of `dossiers`. It may hold
        /// destroyed entries, which `Poser` removes.
        /// </summary>
        private readonly List<UI2LigneDAtelier> lignes = new List<UI2LigneDAtelier>(LignesMaximum);
        /// <summary>
        /// Cleared and refilled by `Remplir` on every `Poser`, so it always follows
        /// `UI2Creation.Dossiers`.
        /// </summary>
        private readonly List<UI2Creation.Dossier> dossiers = new List<UI2Creation.Dossier>(16);

        /// <summary>
        /// `Init` calls `Relever` on this screen's object just before `base.Init` and `Rendre` just
        /// after it, so the pair brackets that call.
        /// </summary>
        private readonly UI2AtelierScreen.TextesPosesAvantLOuverture textesPoses =
            new UI2AtelierScreen.TextesPosesAvantLOuverture();

        /// <summary>
        /// L'origine demandée à l'ouverture, reprise par <c>Init</c>.
        /// </summary>
        private static UI2AtelierPresentation.Origine origineDemandee =
            UI2AtelierPresentation.Origine.Accueil;

        /// <summary>
        /// Copied from `origineDemandee` in `Init`, then passed as the departure point when a row
        /// or the workshop button opens the workshop.
        /// </summary>
        private UI2AtelierPresentation.Origine origine;
        /// <summary>
        /// Both `OnSetup` and `Init` call `Cabler`, and this flag makes the button and event
        /// binding happen only once.
        /// </summary>
        private bool cable;

        /// <summary>
        /// Le verrou du fondu: un geste arrivé pendant l'ouverture est ignoré.
        /// </summary>
        private float verrouJusqua;

        /// <summary>
        /// Ouvre l'aperçu sur les brouillons en retenant l'origine.
        /// </summary>
        public static bool Ouvrir(UI2AtelierPresentation.Origine origine)
        {
            // The origin is set before the modal opens so that `Init` reads it; each later call to
            // `Ouvrir` overwrites it.
            origineDemandee = origine;
            return UI2Menus.OpenModal(CatalogName);
        }

        protected override void OnSetup()
        {
            base.OnSetup();
            Cabler();
        }

        public override void Init()
        {
            Cabler();
            origine = origineDemandee;
            // Called before `Poser`, which reads `UI2Creation.Dossiers` through `Remplir`.
            UI2Creation.RelireLaSynthese();

            Poser();

            textesPoses.Relever(gameObject);
            base.Init();
            textesPoses.Rendre();

            // Le premier brouillon s'il y en a un, le premier bouton sinon.
            Focaliser(PremiereLigne() ?? Sel(ouvrirLAtelier) ?? Sel(fermer));
            // Measured in unscaled time, so a timescale of zero does not stretch the lock. Until
            // it runs out, `Libre` is false, and both buttons, row clicks and cancel in `Update`
            // do nothing.
            verrouJusqua = Time.unscaledTime + 0.2f;
        }

        public override void Cleanup()
        {
            // Les lignes retournent à la réserve pour la prochaine ouverture.
            Rendre();
            base.Cleanup();
        }

        private void Cabler()
        {
            if (cable)
            {
                return;
            }
            cable = true;

            // Every handler checks `Libre` first, so a gesture that lands during the opening fade
            // is dropped rather than queued.
            Lier(Bouton(fermer), () =>
            {
                if (Libre())
                {
                    Fermer();
                }
            });
            Lier(Bouton(ouvrirLAtelier), () =>
            {
                if (Libre())
                {
                    OuvrirLArrivee();
                }
            });

            LierEvenement("apercu-atelier-creations", () => UI2Creation.Change += SurChangement,
                () => UI2Creation.Change -= SurChangement);
        }

        private bool Libre()
        {
            return Time.unscaledTime >= verrouJusqua;
        }

        private static Button Bouton(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<Button>() : null;
        }

        /// <summary>
        /// Le bouton s'il est là — la manette ne peut tenir que ce qui est actif.
        /// </summary>
        private static Selectable Sel(UI2ButtonStyle style)
        {
            // Returning null for an inactive button lets the `??` chains in the focus calls fall
            // through to the next candidate.
            return style != null && style.gameObject.activeInHierarchy
                ? style.GetComponent<Selectable>()
                : null;
        }

        /// <summary>
        /// Les brouillons ont changé: on repose la liste et on garde la sélection sur la même
        /// ligne si c'est possible.
        /// </summary>
        private void SurChangement()
        {
            // A change that arrives while the screen is closed or disabled is ignored; the next
            // `Init` rebuilds the list anyway.
            if (!IsOpen || !isActiveAndEnabled)
            {
                return;
            }

            // La ligne sélectionnée est relevée avant de reposer la liste.
            var gardee = UnityEngine.EventSystems.EventSystem.current != null
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject
                : null;
            string cle = null;
            var rang = -1;
            // Finds the row that contains the current selection (`GesteDe` not negative) and
            // records its key and index before `Poser` reuses the rows.
            for (var i = 0; gardee != null && i < lignes.Count; i++)
            {
                if (lignes[i] != null && lignes[i].GesteDe(gardee) >= 0)
                {
                    cle = lignes[i].Cle;
                    rang = i;
                    break;
                }
            }

            Poser();

            if (rang >= 0)
            {
                var cles = new List<string>(lignes.Count);
                for (var i = 0; i < lignes.Count; i++)
                {
                    cles.Add(lignes[i] != null ? lignes[i].Cle : string.Empty);
                }
                // Picks a new index from the old key, the old index and the new keys. A negative
                // result, or a destroyed row, sends focus to the workshop button, or to close if
                // that button is inactive.
                var rangCible = UI2LigneDAtelier.RangARefocaliser(cle, rang, cles);
                Focaliser(rangCible >= 0 && lignes[rangCible] != null ? lignes[rangCible].Principal : Sel(ouvrirLAtelier) ?? Sel(fermer));
                return;
            }

            var selectionnee = UnityEngine.EventSystems.EventSystem.current != null
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject
                : null;
            // With no row selected before the rebuild, focus moves only if the current selection
            // is gone, inactive or outside this screen.
            if (selectionnee == null || !selectionnee.activeInHierarchy || !selectionnee.transform.IsChildOf(transform))
            {
                Focaliser(PremiereLigne() ?? Sel(ouvrirLAtelier) ?? Sel(fermer));
            }
        }

        private void Update()
        {
            // Cancel closes the window only in play mode, while this screen is open and on top,
            // and after the lock.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu() || !Libre())
            {
                return;
            }
            if (ReadCancelDown())
            {
                Fermer();
            }
        }

        /// <summary>
        /// Pose les textes, puis les lignes des brouillons, réutilisées ou prises dans la réserve.
        /// </summary>
        private void Poser()
        {
            var langue = UI2Strings.CurrentLanguageCode();
            Ecrire(titre, UI2Strings.Resolve("ui2_at_apercu_titre", langue, "WORKSHOP"));
            Ecrire(sousTitre, UI2Strings.Resolve("ui2_at_apercu_sous_titre", langue, "Quick view"));

            Remplir();
            if (ligneModele != null && liste != null)
            {
                // D'abord les lignes en trop retournent à la réserve, puis les lignes restantes sont posées.
                var aposer = Mathf.Min(dossiers.Count, LignesMaximum);
                for (var i = lignes.Count - 1; i >= 0; i--)
                {
                    if (lignes[i] == null)
                    {
                        lignes.RemoveAt(i);
                    }
                    else if (i >= aposer)
                    {
                        reserve.Rendre(lignes[i].gameObject);
                        lignes.RemoveAt(i);
                    }
                }

                // Every row is laid out against the same instant.
                var maintenant = DateTime.Now;
                for (var i = 0; i < aposer; i++)
                {
                    var ligne = i < lignes.Count ? lignes[i] : null;
                    if (ligne == null)
                    {
                        bool rechauffee;
                        var objet = reserve.Prendre(ligneModele, liste, out rechauffee);
                        ligne = objet.GetComponent<UI2LigneDAtelier>();
                        // A pooled object without the row component goes back to the pool, and
                        // this draft gets no row.
                        if (ligne == null)
                        {
                            reserve.Rendre(objet);
                            continue;
                        }
                        if (rechauffee)
                        {
                            // The local copy makes each closure capture its own row rather than
                            // the loop variable.
                            var portee = ligne;
                            Lier(Bouton(ligne.boutonOuvrir), () =>
                            {
                                    if (Libre())
                                    {
                                        OuvrirLaLigne(portee);
                                    }
                            });
                            UI2Strings.Apply(objet);
                        }
                        objet.SetActive(true);
                        lignes.Add(ligne);
                    }

                    ligne.PoserLeDossier(dossiers[i], maintenant, true);
                    // Keeps the order of the children under `liste` the same as the order of
                    // `dossiers`.
                    if (ligne.transform.GetSiblingIndex() != i)
                    {
                        ligne.transform.SetSiblingIndex(i);
                    }
                }

                ligneModele.SetActive(false);
            }
            else
            {
                // Sans la liste, rien à remplir: les lignes retournent à la réserve.
                Rendre();
            }

            // The empty-list text is visible only when no row was laid out.
            var sansBrouillon = lignes.Count == 0;
            if (vide != null)
            {
                vide.gameObject.SetActive(sansBrouillon);
                Ecrire(vide, UI2Strings.Resolve("ui2_at_apercu_vide", langue,
                    "No drafts at the moment."));
            }

            // Navigation is rebuilt after every layout because the set of rows may have changed.
            Chainer();
        }

        /// <summary>
        /// Les brouillons dans l'ordre d'affichage: d'abord ceux à ton tour, triés par découverte
        /// puis par échéance, ensuite ceux en cours, les plus récents d'abord.
        /// </summary>
        private void Remplir()
        {
            // Drafts where it is the player's turn go first, sorted by `ComparerLesDecisions`.
            // In-progress drafts not already in the list are then appended, and only that tail is
            // sorted, newest first.
            dossiers.Clear();
            var trouves = UI2Creation.Dossiers;
            int i;
            for (i = 0; i < trouves.Count; i++)
            {
                if (UI2AtelierPresentation.EstATonTour(trouves[i]))
                {
                    dossiers.Add(trouves[i]);
                }
            }
            dossiers.Sort(ComparerLesDecisions);

            var dansLaTranche = dossiers.Count;
            for (i = 0; i < trouves.Count; i++)
            {
                // `Contains` stops a draft that is both the player's turn and in progress from
                // appearing twice.
                if (UI2AtelierPresentation.EstEnCours(trouves[i]) && !dossiers.Contains(trouves[i]))
                {
                    dossiers.Add(trouves[i]);
                }
            }

            // The tail is sorted only when it has at least two entries; its start is the size of
            // the first group.
            if (dossiers.Count - dansLaTranche > 1)
            {
                dossiers.Sort(dansLaTranche, dossiers.Count - dansLaTranche, ComparateurDesEnCours);
            }
        }

        /// <summary>
        /// Toutes les lignes retournent à la réserve.
        /// </summary>
        private void Rendre()
        {
            for (var i = 0; i < lignes.Count; i++)
            {
                if (lignes[i] != null)
                {
                    reserve.Rendre(lignes[i].gameObject);
                }
            }
            lignes.Clear();
        }

        private Selectable PremiereLigne()
        {
            return lignes.Count > 0 && lignes[0] != null ? lignes[0].Principal : null;
        }

        /// <summary>
        /// Repose le contenu pour une capture d'écran.
        /// </summary>
        public void ComposerPourLaCapture()
        {
            Poser();
        }

        /// <summary>
        /// Chaîne la navigation verticale: les lignes, puis le bouton de l'atelier, puis fermer.
        /// </summary>
        private void Chainer()
        {
            var chaine = new List<Selectable>(8);
            for (var i = 0; i < lignes.Count; i++)
            {
                chaine.Add(lignes[i] != null ? lignes[i].Principal : null);
            }
            chaine.Add(Sel(ouvrirLAtelier));
            chaine.Add(Sel(fermer));
            // Null or inactive entries are removed first, so the up and down links connect only
            // controls that can be selected.
            for (var i = chaine.Count - 1; i >= 0; i--)
            {
                if (chaine[i] == null || !chaine[i].gameObject.activeInHierarchy)
                {
                    chaine.RemoveAt(i);
                }
            }
            for (var i = 0; i < chaine.Count; i++)
            {
                var navigation = chaine[i].navigation;
                navigation.mode = Navigation.Mode.Explicit;
                navigation.selectOnUp = i > 0 ? chaine[i - 1] : null;
                navigation.selectOnDown = i < chaine.Count - 1 ? chaine[i + 1] : null;
                navigation.selectOnLeft = null;
                navigation.selectOnRight = null;
                chaine[i].navigation = navigation;
            }
        }

        /// <summary>
        /// Prépare des lignes dans la réserve par lots tant que l'écran est fermé.
        /// Rend le nombre de lignes qui restent à préparer.
        /// </summary>
        public int PrechaufferLaReserve(int lot)
        {
            if (ligneModele == null || liste == null || UI2Menus.IsScreenOpen(this))
            {
                return 0;
            }
            // For example, with 2 free rows in the pool and none shown, 4 are missing; with `lot`
            // 3, `min(max(1,3),4)` = 3 are prepared and 1 is returned. A `lot` of 0 or less is
            // raised to 1.
            var manquantes = LignesMaximum - reserve.NombreLibres - lignes.Count;
            if (manquantes <= 0)
            {
                return 0;
            }
            var preparees = reserve.Prechauffer(ligneModele, liste,
                Mathf.Min(Mathf.Max(1, lot), manquantes), null);
            return Mathf.Max(0, manquantes - preparees);
        }

        private void Fermer()
        {
            UI2Menus.CloseTop();
        }

        /// <summary>
        /// Ferme l'aperçu et ouvre l'atelier sur le dossier de la ligne, ou sur l'arrivée pour un envoi.
        /// </summary>
        private void OuvrirLaLigne(UI2LigneDAtelier ligne)
        {
            if (ligne == null)
            {
                return;
            }
            // Key, kind and origin are read before `CloseTop`, so the rest of the method does not
            // depend on the row after the screen closes.
            var cle = ligne.Cle;
            var sorte = ligne.SorteCourante;
            var depart = origine;
            UI2Menus.CloseTop();
            // The current exit transition is finished after closing and before the workshop opens.
            UI2Transitions.TerminerLaSortieEnCours();
            // A row of kind `Envoi`, or a row with no key, opens the workshop on its arrival view
            // instead of a specific draft.
            if (sorte == UI2LigneDAtelier.Sorte.Envoi || string.IsNullOrEmpty(cle))
            {
                UI2AtelierScreen.OuvrirLArrivee(depart);
                return;
            }
            UI2AtelierScreen.OuvrirLeDossier(depart, cle);
        }

        private void OuvrirLArrivee()
        {
            var depart = origine;
            UI2Menus.CloseTop();
            UI2Transitions.TerminerLaSortieEnCours();
            UI2AtelierScreen.OuvrirLArrivee(depart);
        }

        private static void Focaliser(Selectable cible)
        {
            if (cible == null || !cible.gameObject.activeInHierarchy)
            {
                return;
            }
            // `UIManager` selection is preferred when it exists; the `EventSystem` is used only
            // without it.
            if (Singleton<UIManager>.InstanceExists)
            {
                Singleton<UIManager>.Instance.SetSelectedGameObject(cible.gameObject);
                return;
            }
            if (UnityEngine.EventSystems.EventSystem.current != null)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(cible.gameObject);
            }
        }

        private static void Ecrire(TextMeshProUGUI texte, string valeur)
        {
            // Text is assigned only when it differs by ordinal comparison, and a null value is
            // written as an empty string.
            if (texte != null && !string.Equals(texte.text, valeur, StringComparison.Ordinal))
            {
                texte.text = valeur ?? string.Empty;
            }
        }

        /// <summary>
        /// Les dossiers découverts d'abord, puis ceux qui ont une échéance, la plus proche en tête.
        /// </summary>
        private static readonly Comparison<UI2Creation.Dossier> ComparerLesDecisions = (x, y) =>
        {
            // Drafts that are already discovered sort before undiscovered ones.
            var decouvertX = !UI2AtelierPresentation.EstNonDecouverte(x);
            var decouvertY = !UI2AtelierPresentation.EstNonDecouverte(y);
            if (decouvertX != decouvertY)
            {
                return decouvertX ? -1 : 1;
            }

            DateTime echeanceX, echeanceY;
            bool indiceX, indiceY;
            var aEcheanceX = UI2AtelierPresentation.EcheanceDeDecision(x, out echeanceX, out indiceX);
            var aEcheanceY = UI2AtelierPresentation.EcheanceDeDecision(y, out echeanceY, out indiceY);
            // With both deadlines, the earlier one comes first. If only `x` has one it comes first
            // (-1), if only `y` has one `x` goes after it (1), and with neither the two are equal
            // (0).
            if (aEcheanceX && aEcheanceY)
            {
                return echeanceX.CompareTo(echeanceY);
            }
            if (!aEcheanceX)
            {
                return aEcheanceY ? 1 : 0;
            }
            return -1;
        };

        private static readonly IComparer<UI2Creation.Dossier> ComparateurDesEnCours = new PlusRecentDAbord();

        /// <summary>
        /// Les dossiers servis les plus récents d'abord; un dossier non servi passe devant.
        /// </summary>
        private sealed class PlusRecentDAbord : IComparer<UI2Creation.Dossier>
        {
            public int Compare(UI2Creation.Dossier x, UI2Creation.Dossier y)
            {
                // Arguments are swapped to get descending order: a draft served on day 5 comes
                // before one served on day 3.
                return DateDe(y).CompareTo(DateDe(x));
            }

            private static DateTime DateDe(UI2Creation.Dossier d)
            {
                if (d == null)
                {
                    return DateTime.MinValue;
                }
                // An unserved draft gets `MaxValue`, so the descending sort puts it first; a null
                // entry gets `MinValue` and goes last.
                return d.instantane.servi ? d.instantane.reservation.reserveeLe : DateTime.MaxValue;
            }
        }
    }
}
