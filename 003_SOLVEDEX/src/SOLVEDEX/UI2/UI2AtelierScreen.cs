/*
 * Builds the atelier landing page: it counts folders and drafts into four tabs, fills the current
 * tab's list, binds pooled row widgets to it, wires keyboard and gamepad navigation, and restores
 * focus after a rebuild. PoserLArrivee is the full rebuild path. It counts, picks a tab, fills the
 * list, binds rows, sets banners, chains navigation and then restores focus. ChoisirLaRubrique is
 * the tab-switch path: it reuses the existing counts, replays the list cascade and scrolls to the
 * top. The shared comptes, dossiersDeLaRubrique, brouillonsDeLaRubrique and lignesPosees are
 * refreshed in that order, because each step reads what the previous one wrote. While the screen
 * is hidden it can prewarm row and milestone pools, and for captures it builds a given page stack
 * and reports which page was actually laid out.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2AtelierScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2AtelierScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2AtelierScreen";
        public const string TransitionTag = "UI2_ATELIER";

        /// <summary>
        /// The tab currently shown. Its integer value indexes comptes, arrivee.rubriques,
        /// arrivee.libelles and arrivee.marques, so all of these follow the enum's order.
        /// </summary>
        private UI2CreationContrat.Rubrique rubriqueCourante;

        public RectTransform dalle;

        public CanvasGroup contenu;

        public UI2ButtonStyle boutonRetour;
        public TextMeshProUGUI retourLibelle;
        public TextMeshProUGUI titre;
        public TextMeshProUGUI sousTitre;

        public UI2ButtonStyle boutonNouvelleDemande;
        public UI2ButtonStyle boutonDossier;

        public Image mascotte;

        public UI2RegionDeFocus regionEnTete;

        /// <summary>
        /// ComposerPourLaCapture resets this to Aucune before displaying and reads it afterwards,
        /// so it reflects only the page laid out by that call.
        /// </summary>
        private PagePosee pagePosee = PagePosee.Aucune;

        public const string TermeDuTitreDuChoix = "ui2_at_confirmer_dessin";

        public const string TermeDuTitreDeLaNouvelleSerie = "ui2_at_nouvelle_serie";

        public const string VariableDuLevier = "SOLVEDEX_UI2_ATELIER_PREPARATION";

        public const string NomDuVoile = "Voile";

        public Sprite[] exemples;

        public CanvasGroup enTeteGroupe;

        private UI2Creation.Brouillon brouillonCourant;

        private bool envoiAttendLAck;

        private UI2Creation.Dossier envoiProvisoire;

        private bool refusCertain;

        private bool posantLeFormulaire;

        private bool pageSousLAide;

        private UI2PresentationPropositions vuesDeDessins;

        private int inspectionIndex = -1;

        private bool inspectionComparer;

        private UI2Creation.Dossier renommageDossier;

        private bool renommageEnVol;

        private bool histoireDemandee;

        private bool ideeDemandee;

        public Sprite[] glyphes;
        private ModeDeVitrine modeDeVitrine;
        private bool dessinDeSceneDisponible;
        private bool attente3DEnErreur;
        private UI2AccordDeVitrine.Vitrine vitrinePosee;
        private bool accordEnvoye;
        private bool equipementEnVol;
        private bool equipeAvecSucces;

        private float verrouJusqua;

        private bool attendreLeRelachement;

        private bool cable;

        /// <summary>
        /// Static, so it is shared by every instance of the screen rather than held per instance.
        /// </summary>
        private static Demande demandeEnAttente;

        private GameObject capteurDuVerrou;

        /// <summary>
        /// Wires each tab button to the tab whose enum value equals its array index, so
        /// arrivee.rubriques must be ordered like UI2CreationContrat.Rubrique. Every handler first
        /// checks EntreeLibre, so clicks are dropped while input is not free.
        /// </summary>
        private void CablerLArrivee()
        {
            for (int i = 0; i < arrivee.rubriques.Length; i++)
            {
                // Copied into a loop-local so each closure captures its own value; capturing i
                // directly would leave every button with the loop's final value.
                UI2CreationContrat.Rubrique rubrique = (UI2CreationContrat.Rubrique)i;
                // Passing true makes a click on the tab already shown do nothing instead of
                // rebuilding the list.
                Lier(Bouton(arrivee.rubriques[i]), () => { if (EntreeLibre()) { ChoisirLaRubrique(rubrique, true); } });
            }
            // Asks for more finished folders with no completion callback; the list is redrawn by
            // whatever later rebuild picks up the new data.
            Lier(Bouton(arrivee.afficherLaSuite), () => { if (EntreeLibre()) { UI2Creation.LireLaSuiteDesTerminees(null); } });
            Lier(Bouton(arrivee.videNouvelleDemande), () => { if (EntreeLibre()) { NouvelleDemande(); } });
        }

        /// <summary>Pose l'arrivée.</summary>
        private void PoserLArrivee(UI2AtelierPile.Entree entree, bool nouvellePage)
        {
            // Counts come first because both RubriqueDArrivee and the drafts fallback below read
            // comptes.
            CompterLesRubriques();
            // A fresh page takes its tab from the stack entry. A refresh keeps the current tab
            // unless it is the drafts tab and has just emptied: PoserLesRubriques hides that
            // button when its count is zero, so staying there would leave a hidden tab selected.
            // Other tabs stay visible when empty, so they are kept.
            if (nouvellePage)
            {
                rubriqueCourante = RubriqueDArrivee(entree);
            }
            else if (comptes[(int)rubriqueCourante] == 0
                     && rubriqueCourante == UI2CreationContrat.Rubrique.Brouillons)
            {
                rubriqueCourante = RubriqueDArrivee(null);
            }
            PoserLesRubriques();
            RemplirLaRubrique();
            // Une ligne peut changer de rang ou disparaître ; son geste se reprend d'abord,
            // seul le geste disparu retombe sur le geste principal de la ligne voisine.
            FocusDeLigne focus = nouvellePage ? default : RelevrLeFocusDeLigne();
            // Rows are rebound and reordered here, which is why the focus snapshot has to be taken
            // just before. On a fresh page no snapshot is taken, and RendreLeFocusDeLigne then
            // leaves focus untouched.
            PoserLesLignes();
            PoserLEtatDeLArrivee();
            ChainerLArrivee();
            // Runs last, once rows have their final keys and sibling order.
            RendreLeFocusDeLigne(focus);
        }

        /// <summary>
        /// Looks for the bound row that owns the currently selected object and records its key,
        /// rank and gesture index. It returns default (tenu false) when there is no EventSystem,
        /// nothing is selected, or the selection lies outside the rows, for example on a tab
        /// button.
        /// </summary>
        private FocusDeLigne RelevrLeFocusDeLigne()
        {
            GameObject courant = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            for (int i = 0; courant != null && i < lignesPosees.Count; i++)
            {
                int geste = lignesPosees[i] != null ? lignesPosees[i].GesteDe(courant) : -1;
                if (geste >= 0)
                {
                    return new FocusDeLigne { tenu = true, cle = lignesPosees[i].Cle, geste = geste, rang = i };
                }
            }
            return default;
        }

        /// <summary>
        /// Finds where the remembered row now sits and selects the matching control, falling back
        /// to the page's initial focus. Does nothing when no row held focus.
        /// </summary>
        private void RendreLeFocusDeLigne(FocusDeLigne focus)
        {
            if (!focus.tenu)
            {
                return;
            }
            // clesDesLignes is rebuilt in step with lignesPosees so that the rank returned below
            // can index lignesPosees directly.
            clesDesLignes.Clear();
            for (int i = 0; i < lignesPosees.Count; i++)
            {
                // A destroyed row still adds an entry, an empty string, so indexes stay aligned
                // with lignesPosees.
                clesDesLignes.Add(lignesPosees[i] != null ? lignesPosees[i].Cle : string.Empty);
            }
            int rang = UI2LigneDAtelier.RangARefocaliser(focus.cle, focus.rang, clesDesLignes);
            Selectable ancre = null;
            if (rang >= 0 && lignesPosees[rang] != null)
            {
                // Only a row that still carries the same key gets the saved gesture back. Any
                // other row at that rank is a neighbour, so it gets gesture 0. For example, focus
                // on gesture 2 of row A returns to gesture 2 if A merely moved, and to gesture 0
                // of the neighbouring row if A is gone.
                bool memeCle = string.Equals(lignesPosees[rang].Cle, focus.cle, StringComparison.Ordinal);
                ancre = lignesPosees[rang].Geste(memeCle ? focus.geste : 0);
            }
            // Sans ligne vivante, on retombe dans l'ordre voulu :
            // première ligne, puis vide, puis rubrique courante.
            Focaliser(ancre != null ? ancre : FocusInitialDeLArrivee());
        }

        /// <summary>
        /// A stack entry with a non-empty focus returns to its own tab, but only while that tab
        /// still holds items.
        /// </summary>
        private UI2CreationContrat.Rubrique RubriqueDArrivee(UI2AtelierPile.Entree entree)
        {
            if (entree != null && !string.IsNullOrEmpty(entree.focus) && comptes[(int)entree.rubrique] > 0)
            {
                return entree.rubrique;
            }
            // L'ordre des rubriques, pas leur force : À TON TOUR d'abord s'il y a quelque chose, sinon le
            // premier onglet non vide.
            UI2CreationContrat.Rubrique[] ordre =
            {
                UI2CreationContrat.Rubrique.ATonTour, UI2CreationContrat.Rubrique.EnCours,
                UI2CreationContrat.Rubrique.Brouillons, UI2CreationContrat.Rubrique.Terminees
            };
            // Walks the fixed order and stops at the first tab with a count. For example, counts
            // of 0 for ATonTour and 3 for EnCours pick EnCours even if Brouillons and Terminees
            // also have items. With everything empty, ATonTour is returned.
            for (int i = 0; i < ordre.Length; i++)
            {
                if (comptes[(int)ordre[i]] > 0)
                {
                    return ordre[i];
                }
            }
            return UI2CreationContrat.Rubrique.ATonTour;
        }

        /// <summary>
        /// With geste true, a request for the current tab is ignored. Passing false forces a
        /// rebuild of the same tab. Counts are not recomputed here and focus is not restored.
        /// </summary>
        private void ChoisirLaRubrique(UI2CreationContrat.Rubrique rubrique, bool geste)
        {
            if (rubriqueCourante == rubrique && geste)
            {
                return;
            }
            rubriqueCourante = rubrique;
            PoserLesRubriques();
            RemplirLaRubrique();
            PoserLesLignes();
            // The cascade only replays when its component is active and enabled; a missing list or
            // cascade is simply skipped.
            UI2Cascade cascade = arrivee.liste != null ? arrivee.liste.GetComponent<UI2Cascade>() : null;
            if (cascade != null && cascade.isActiveAndEnabled)
            {
                cascade.Rejouer();
            }
            PoserLEtatDeLArrivee();
            ChainerLArrivee();
            if (arrivee.defilement != null)
            {
                // A normalized vertical position of 1 is the top of a ScrollRect, so each tab
                // switch starts at the top of the list.
                arrivee.defilement.verticalNormalizedPosition = 1f;
            }
        }

        private void CompterLesRubriques()
        {
            // Counts are rebuilt from scratch each time, never adjusted incrementally.
            Array.Clear(comptes, 0, comptes.Length);
            IList<UI2Creation.Dossier> dossiers = UI2Creation.Dossiers;
            for (int i = 0; i < dossiers.Count; i++)
            {
                UI2Creation.Dossier d = dossiers[i];
                // The three tests are independent ifs, not else-ifs, so one folder can add to more
                // than one tab if several predicates accept it.
                if (UI2AtelierPresentation.EstATonTour(d))
                {
                    comptes[(int)UI2CreationContrat.Rubrique.ATonTour]++;
                }
                if (UI2AtelierPresentation.EstEnCours(d))
                {
                    comptes[(int)UI2CreationContrat.Rubrique.EnCours]++;
                }
                if (UI2AtelierPresentation.EstTerminee(d))
                {
                    comptes[(int)UI2CreationContrat.Rubrique.Terminees]++;
                }
            }
            IList<UI2Creation.Brouillon> brouillons = UI2Creation.Brouillons;
            for (int i = 0; i < brouillons.Count; i++)
            {
                // Only drafts in the Edition state count for the drafts tab. Envoi drafts count
                // as in progress, unless the server already lists them under the same key.
                if (brouillons[i].etat == UI2CreationContrat.EtatDeBrouillon.Edition)
                {
                    comptes[(int)UI2CreationContrat.Rubrique.Brouillons]++;
                }
                else if (brouillons[i].etat == UI2CreationContrat.EtatDeBrouillon.Envoi
                         && !EnvoiDejaListe(brouillons[i]))
                {
                    // Canal d'envoi : le serveur peut déjà porter le signe sous la même clef.
                    comptes[(int)UI2CreationContrat.Rubrique.EnCours]++;
                }
            }
            // When the summary read is ready, the finished tab shows the larger of the folders
            // held here and the summary's total. For example, 20 held and a summary of 57 show 57,
            // while 20 held and a summary of 12 keep 20.
            if (UI2Creation.EtatDeLaSynthese == UI2Creation.EtatDeLecture.Prete)
            {
                UI2CreationContrat.Synthese s = UI2Creation.Synthese;
                comptes[(int)UI2CreationContrat.Rubrique.Terminees] =
                    Math.Max(comptes[(int)UI2CreationContrat.Rubrique.Terminees], s.terminees.compte);
            }
        }

        /// <summary>
        /// Only a draft whose send has been served can match. It then looks for a folder whose
        /// snapshot is not yet served and whose resume key equals the send key, compared ordinally.
        /// The first such folder answers true.
        /// </summary>
        private static bool EnvoiDejaListe(UI2Creation.Brouillon brouillon)
        {
            if (!brouillon.envoi.servi)
            {
                return false;
            }
            IList<UI2Creation.Dossier> dossiers = UI2Creation.Dossiers;
            for (int i = 0; i < dossiers.Count; i++)
            {
                if (!dossiers[i].instantane.servi
                    && string.Equals(dossiers[i].clefDeReprise, brouillon.envoi.cle, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private void PoserLesRubriques()
        {
            // Label keys are indexed by the tab's integer value, so their order must match the
            // enum and the button array.
            string[] langue = { "ui2_at_rubrique_a_toi", "ui2_at_rubrique_en_cours", "ui2_at_rubrique_terminees", "ui2_at_rubrique_brouillons" };
            string code = UI2Strings.CurrentLanguageCode();
            for (int i = 0; i < arrivee.rubriques.Length; i++)
            {
                UI2ButtonStyle style = arrivee.rubriques[i];
                if (style == null)
                {
                    continue;
                }
                // Only the drafts tab is hidden when it has no items; the other three stay visible
                // at zero.
                bool vide = i == (int)UI2CreationContrat.Rubrique.Brouillons && comptes[i] <= 0;
                Activer(style, !vide);
                string libelle = UI2Strings.Resolve(langue[i], code, string.Empty);
                // With a positive count the label becomes the localized format of label and count,
                // falling back to the pattern "{0} · {1}". For example, label L with count 3 gives
                // "L · 3". At zero the bare label is shown.
                string parTexte = comptes[i] > 0
                    ? UI2Strings.Format("ui2_at_point_median", code, "{0} · {1}", libelle, comptes[i].ToString())
                    : libelle;
                // Both bounds checks allow the label and marker arrays to be shorter than the
                // button array.
                if (i < arrivee.libelles.Length)
                {
                    Ecrire(arrivee.libelles[i], parTexte);
                }
                if (i < arrivee.marques.Length && arrivee.marques[i] != null)
                {
                    // Exactly one marker, the current tab's, stays active.
                    arrivee.marques[i].SetActive(i == (int)rubriqueCourante);
                }
            }
        }

        /// <summary>
        /// Both lists are cleared, but only the one matching the current tab is refilled.
        /// PoserLesLignes reads the drafts list for the drafts tab and the folders list otherwise.
        /// </summary>
        private void RemplirLaRubrique()
        {
            dossiersDeLaRubrique.Clear();
            brouillonsDeLaRubrique.Clear();
            IList<UI2Creation.Dossier> dossiers = UI2Creation.Dossiers;
            switch (rubriqueCourante)
            {
                case UI2CreationContrat.Rubrique.Brouillons:
                    IList<UI2Creation.Brouillon> brouillons = UI2Creation.Brouillons;
                    for (int i = 0; i < brouillons.Count; i++)
                    {
                        // Only drafts in the Edition state are listed here, matching the drafts
                        // tab count.
                        if (brouillons[i].etat == UI2CreationContrat.EtatDeBrouillon.Edition)
                        {
                            brouillonsDeLaRubrique.Add(brouillons[i]);
                        }
                    }
                    break;
                case UI2CreationContrat.Rubrique.ATonTour:
                    for (int i = 0; i < dossiers.Count; i++)
                    {
                        if (UI2AtelierPresentation.EstATonTour(dossiers[i]))
                        {
                            dossiersDeLaRubrique.Add(dossiers[i]);
                        }
                    }
                    TrierATonTour(dossiersDeLaRubrique);
                    break;
                case UI2CreationContrat.Rubrique.EnCours:
                    for (int i = 0; i < dossiers.Count; i++)
                    {
                        if (UI2AtelierPresentation.EstEnCours(dossiers[i]))
                        {
                            dossiersDeLaRubrique.Add(dossiers[i]);
                        }
                    }
                    MesCreationsTri(dossiersDeLaRubrique);
                    break;
                // The default branch serves the finished tab.
                default:
                    for (int i = 0; i < dossiers.Count; i++)
                    {
                        if (UI2AtelierPresentation.EstTerminee(dossiers[i]))
                        {
                            dossiersDeLaRubrique.Add(dossiers[i]);
                        }
                    }
                    MesCreationsTri(dossiersDeLaRubrique);
                    break;
            }
        }

        /// <summary>
        /// À ton tour : les déjà découvertes d'abord, puis l'échéance la plus proche, celles sans échéance en dernier.
        /// </summary>
        private static void TrierATonTour(List<UI2Creation.Dossier> liste)
        {
            // List.Sort is not stable, so folders that compare equal, such as two without a
            // deadline, can swap places between rebuilds.
            liste.Sort((a, b) =>
            {
                bool nouveauA = !UI2AtelierPresentation.EstNonDecouverte(a);
                bool nouveauB = !UI2AtelierPresentation.EstNonDecouverte(b);
                if (nouveauA != nouveauB)
                {
                    return nouveauA ? -1 : 1;
                }
                DateTime echeanceA, echeanceB;
                bool auPointA, auPointB;
                bool siA = UI2AtelierPresentation.EcheanceDeDecision(a, out echeanceA, out auPointA);
                bool siB = UI2AtelierPresentation.EcheanceDeDecision(b, out echeanceB, out auPointB);
                if (siA && siB)
                {
                    return echeanceA.CompareTo(echeanceB);
                }
                // A folder with a deadline goes before one without, and two folders without a
                // deadline tie at 0.
                return siA ? -1 : (siB ? 1 : 0);
            });
        }

        /// <summary>
        /// En cours et terminées : la plus récente réservation d'abord.
        /// </summary>
        private static void MesCreationsTri(List<UI2Creation.Dossier> liste)
        {
            // Insertion sort, newest first. The strict < only moves an element past strictly older
            // dates, so folders with equal dates keep their incoming order. For example, dates
            // Mon, Wed and an unserved folder give: unserved, Wed, Mon.
            for (int i = 1; i < liste.Count; i++)
            {
                UI2Creation.Dossier courant = liste[i];
                DateTime date = DateDe(courant);
                int j = i - 1;
                while (j >= 0 && DateDe(liste[j]) < date)
                {
                    liste[j + 1] = liste[j];
                    j--;
                }
                liste[j + 1] = courant;
            }
        }

        /// <summary>
        /// The sort key: a null folder gets MinValue and sinks to the end, and a folder whose
        /// snapshot is not served yet gets MaxValue and rises to the top.
        /// </summary>
        private static DateTime DateDe(UI2Creation.Dossier d)
        {
            if (d == null)
            {
                return DateTime.MinValue;
            }
            if (!d.instantane.servi)
            {
                return DateTime.MaxValue;
            }
            return d.instantane.reservation.reserveeLe;
        }

        /// <summary>
        /// Creuse la réserve pendant une fenêtre où l'écran est caché.
        /// </summary>
        public int PrechaufferLaReserve(int lot)
        {
            // No work is done while the screen is open; the method then returns 0.
            if (UI2Menus.IsScreenOpen(this))
            {
                return 0;
            }
            int restant = 0;
            // The batch is at least 1 even for zero or negative input. Rows are filled first, and
            // milestones get whatever budget rows did not use.
            int max = Mathf.Max(1, lot);
            if (arrivee.ligneModele != null && arrivee.liste != null)
            {
                // The target is 6 rows in total, counting free pooled rows plus bound ones. For
                // example, lot 3, 2 free and 0 bound leave 4 missing; if Prechauffer creates 3,
                // restant is 1 and max drops to 0, so milestones wait for a later call.
                int manquantes = 6 - reserveDesLignes.NombreLibres - lignesPosees.Count;
                if (manquantes > 0)
                {
                    int frais = reserveDesLignes.Prechauffer(arrivee.ligneModele, arrivee.liste, Mathf.Min(max, manquantes), null);
                    restant += Mathf.Max(0, manquantes - frais);
                    max -= frais;
                }
            }
            if (max > 0 && panneauDossier.jalonModele != null && panneauDossier.histoire != null)
            {
                // Milestones aim for 8 in total, counted the same way as rows.
                int manquants = 8 - reserveDesJalons.NombreLibres - jalonsPoses.Count;
                if (manquants > 0)
                {
                    int frais = reserveDesJalons.Prechauffer(panneauDossier.jalonModele, panneauDossier.histoire, Mathf.Min(max, manquants), null);
                    restant += Mathf.Max(0, manquants - frais);
                }
            }
            // The returned value is the number of rows and milestones still missing after this
            // batch, as measured for the pools reached in this call.
            return restant;
        }

        private void PoserLesLignes()
        {
            // Without a row template or list container, every bound row goes back to the pool and
            // nothing is bound.
            if (arrivee.ligneModele == null || arrivee.liste == null)
            {
                RendreLesLignes();
                return;
            }
            // Read once so every row in this pass formats times against the same instant.
            DateTime maintenant = MaintenantLocal();
            int decompte = rubriqueCourante == UI2CreationContrat.Rubrique.Brouillons
                ? brouillonsDeLaRubrique.Count
                : dossiersDeLaRubrique.Count;
            // Les lignes en trop attendent leur tour dans la réserve.
            for (int i = lignesPosees.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so RemoveAt does not shift indexes still to be visited.
                // Destroyed rows are dropped, and rows beyond the new count return to the pool.
                if (lignesPosees[i] == null)
                {
                    lignesPosees.RemoveAt(i);
                    continue;
                }
                if (i >= decompte)
                {
                    reserveDesLignes.Rendre(lignesPosees[i].gameObject);
                    lignesPosees.RemoveAt(i);
                }
            }
            for (int i = 0; i < decompte; i++)
            {
                UI2LigneDAtelier ligne = i < lignesPosees.Count ? lignesPosees[i] : null;
                if (ligne == null)
                {
                    bool neuf;
                    // neuf tells apart a freshly made row from a pooled one that was already wired
                    // when it was created.
                    GameObject recu = reserveDesLignes.Prendre(arrivee.ligneModele, arrivee.liste, out neuf);
                    ligne = recu.GetComponent<UI2LigneDAtelier>();
                    if (ligne == null)
                    {
                        reserveDesLignes.Rendre(recu);
                        continue;
                    }
                    // Listeners and localization are applied only once per row. Doing it on every
                    // reuse would stack duplicate listeners.
                    if (neuf)
                    {
                        CablerUneLigne(ligne);
                        UI2Strings.Apply(recu);
                    }
                    recu.SetActive(true);
                    lignesPosees.Add(ligne);
                }
                if (rubriqueCourante == UI2CreationContrat.Rubrique.Brouillons)
                {
                    // Only the first draft is bound with the true flag; folder rows always get
                    // false.
                    ligne.PoserLeBrouillon(brouillonsDeLaRubrique[i], maintenant, i == 0);
                }
                else
                {
                    ligne.PoserLeDossier(dossiersDeLaRubrique[i], maintenant, false);
                }
                // The sibling index is written only when it differs, so unchanged rows cause no
                // hierarchy change.
                if (ligne.transform.GetSiblingIndex() != i)
                {
                    ligne.transform.SetSiblingIndex(i);
                }
            }
            // La suite de la liste : posée sous la dernière ligne des terminées quand il y en a une, effacée ailleurs.
            if (arrivee.afficherLaSuite != null)
            {
                bool suite = rubriqueCourante == UI2CreationContrat.Rubrique.Terminees
                    && UI2Creation.TermineesOntUneSuite;
                Activer(arrivee.afficherLaSuite, suite);
                if (suite)
                {
                    // Moved after the rows so the show-more button sits below the last finished
                    // folder.
                    arrivee.afficherLaSuite.transform.SetAsLastSibling();
                }
            }
        }

        /// <summary>
        /// Le câblage d'une ligne neuve ; les autres gardent leurs auditeurs depuis leur naissance.
        /// </summary>
        private void CablerUneLigne(UI2LigneDAtelier ligne)
        {
            // portee pins this row for the closures. Resume and delete read portee.Cle at click
            // time, so a pooled row always acts on the key it currently shows.
            UI2LigneDAtelier portee = ligne;
            Lier(Bouton(ligne.boutonOuvrir), () => { if (EntreeLibre()) { OuvrirLaLigne(portee); } });
            Lier(Bouton(ligne.boutonReprendre), () => { if (EntreeLibre()) { ReprendreLeBrouillon(portee.Cle); } });
            Lier(Bouton(ligne.boutonSupprimer), () => { if (EntreeLibre()) { DemanderLaSuppression(portee.Cle); } });
        }

        /// <summary>Rend toutes les lignes à la réserve.</summary>
        private void RendreLesLignes()
        {
            // Destroyed rows are skipped; the list is emptied either way.
            for (int i = 0; i < lignesPosees.Count; i++)
            {
                if (lignesPosees[i] != null)
                {
                    reserveDesLignes.Rendre(lignesPosees[i].gameObject);
                }
            }
            lignesPosees.Clear();
        }

        /// <summary>La ligne portant cette clef, s'il y en a une.</summary>
        private UI2LigneDAtelier LigneDe(string cle)
        {
            // Ordinal key match; returns the first bound row with that key, or null.
            for (int i = 0; i < lignesPosees.Count; i++)
            {
                if (lignesPosees[i] != null && string.Equals(lignesPosees[i].Cle, cle, StringComparison.Ordinal))
                {
                    return lignesPosees[i];
                }
            }
            return null;
        }

        private void PoserLEtatDeLArrivee()
        {
            // Neither closed nor paused shows until the account's rights have been served. Closed
            // wins over paused because pause requires !ferme.
            bool ferme = UI2Creation.DroitsServisPourLeCompte
                && (UI2Creation.Droits.atelier == UI2CreationContrat.EtatDAtelier.Ferme || !UI2Creation.Droits.ouverts);
            bool pause = !ferme && UI2Creation.DroitsServisPourLeCompte
                && UI2Creation.Droits.atelier == UI2CreationContrat.EtatDAtelier.EnPause;
            // A folder counted under several tabs adds to this sum more than once; only whether it
            // is zero matters below.
            int total = comptes[0] + comptes[1] + comptes[2] + comptes[3];
            Activer(arrivee.ferme, ferme);
            if (ferme)
            {
                Ecrire(arrivee.fermeTitre, Texte("ui2_at_atelier_ferme", ""));
            }
            Activer(arrivee.banniere, pause);
            if (pause)
            {
                Ecrire(arrivee.banniereTexte, Texte("ui2_at_fabrication_pause", "") + " · "
                    + Texte("ui2_at_envois_fermes_pause", ""));
            }
            // Le défilement passe sous la bannière quand elle est là, sinon en haut.
            if (arrivee.defilement != null && arrivee.banniere != null)
            {
                // While paused, the scroll frame's top is pulled down by the banner height plus
                // 16. For example, a 48-high banner gives offsetMax.y of -64. Approximately avoids
                // rewriting the same offset and redoing the layout.
                RectTransform cadre = (RectTransform)arrivee.defilement.transform;
                float retrait = pause ? arrivee.banniere.sizeDelta.y + 16f : 0f;
                if (!Mathf.Approximately(cadre.offsetMax.y, -retrait))
                {
                    cadre.offsetMax = new Vector2(cadre.offsetMax.x, -retrait);
                }
            }
            // The empty state never shows over the closed state.
            bool vide = !ferme && total == 0;
            Activer(arrivee.vide, vide);
            if (vide)
            {
                Ecrire(arrivee.videTitre, Texte("ui2_at_arrivee_vide", ""));
                Activer(arrivee.videNouvelleDemande, NouvellesDemandesPossibles());
            }
        }

        /// <summary>
        /// Builds explicit navigation for the whole landing page. Tabs form one chain, and the row
        /// main controls plus the show-more and empty-state buttons form another; then the two
        /// chains, the back button and the new-request button are linked together.
        /// </summary>
        private void ChainerLArrivee()
        {
            List<Selectable> rubriques = new List<Selectable>(4);
            for (int i = 0; i < arrivee.rubriques.Length; i++)
            {
                rubriques.Add(Sel(arrivee.rubriques[i]));
            }
            Chainer(rubriques, false);
            // The capacity covers one main control per row plus the two trailing buttons.
            List<Selectable> actions = new List<Selectable>(lignesPosees.Count + 2);
            for (int i = 0; i < lignesPosees.Count; i++)
            {
                actions.Add(lignesPosees[i].Principal);
            }
            actions.Add(Sel(arrivee.afficherLaSuite));
            actions.Add(Sel(arrivee.videNouvelleDemande));
            Chainer(actions, false);
            // Les rubriques mènent à la première action, les actions reviennent à la rubrique courante.
            Selectable debutDuChoix = Sel(arrivee.rubriques[(int)rubriqueCourante]);
            Selectable premiere = actions.Count > 0 ? actions[0] : null;
            // Right from any tab goes to the first action, and left from any action returns to the
            // current tab rather than to the tab it came from.
            if (debutDuChoix != null && premiere != null)
            {
                for (int i = 0; i < rubriques.Count; i++)
                {
                    Navigation nav = rubriques[i].navigation;
                    nav.selectOnRight = premiere;
                    rubriques[i].navigation = nav;
                }
                for (int i = 0; i < actions.Count; i++)
                {
                    Navigation nav = actions[i].navigation;
                    nav.selectOnLeft = debutDuChoix;
                    actions[i].navigation = nav;
                }
            }
            // Sur un brouillon, la suppression reprend la navigation verticale de la reprise.
            for (int i = 0; i < lignesPosees.Count; i++)
            {
                UI2LigneDAtelier ligne = lignesPosees[i];
                if (ligne.SorteCourante == UI2LigneDAtelier.Sorte.Brouillon)
                {
                    // The delete button copies resume's up and down targets, so a vertical move
                    // from either button of a draft row lands on the same neighbouring rows.
                    Voisins(Sel(ligne.boutonReprendre), Sel(ligne.boutonSupprimer), true);
                    Navigation svBas = Sel(ligne.boutonSupprimer) != null ? Sel(ligne.boutonSupprimer).navigation : default(Navigation);
                    svBas.selectOnUp = Sel(ligne.boutonReprendre) != null ? Sel(ligne.boutonReprendre).navigation.selectOnUp : null;
                    svBas.selectOnDown = Sel(ligne.boutonReprendre) != null ? Sel(ligne.boutonReprendre).navigation.selectOnDown : null;
                    if (Sel(ligne.boutonSupprimer) != null)
                    {
                        Sel(ligne.boutonSupprimer).navigation = svBas;
                    }
                }
            }
            Selectable courant = Sel(boutonNouvelleDemande);
            Selectable premier = Sel(boutonRetour);
            // Back and the current tab are made neighbours, so the header connects into the tab
            // chain.
            if (premier != null && debutDuChoix != null)
            {
                Voisins(premier, debutDuChoix, false);
            }
            if (courant != null && premiere != null)
            {
                // The new-request button switches to explicit navigation: down goes to the first
                // action and left goes to back, while back's right points to it.
                Navigation nav = courant.navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnDown = premiere;
                nav.selectOnLeft = premier;
                courant.navigation = nav;
            }
            if (premier != null)
            {
                Navigation nav = premier.navigation;
                nav.selectOnRight = courant;
                premier.navigation = nav;
            }
        }

        /// <summary>
        /// Used when focus cannot go back to a row, either because none held it or because no row
        /// stands at the saved rank.
        /// </summary>
        private Selectable FocusInitialDeLArrivee()
        {
            if (lignesPosees.Count > 0)
            {
                return lignesPosees[0].Principal;
            }
            Selectable vide = Sel(arrivee.videNouvelleDemande);
            if (vide != null)
            {
                return vide;
            }
            return Sel(arrivee.rubriques[(int)rubriqueCourante]);
        }

        /// <summary>Ouvre une ligne selon ce qu'elle représente ; un envoi ouvre l'envoi en cours.</summary>
        private void OuvrirLaLigne(UI2LigneDAtelier ligne)
        {
            if (ligne == null)
            {
                return;
            }
            // Page focus is saved before the stack changes, so returning to the landing page can
            // restore it.
            MemoriserLeFocusDeLaPage();
            switch (ligne.SorteCourante)
            {
                case UI2LigneDAtelier.Sorte.Envoi:
                    // A send row opens the send in progress for its key and pushes no stack entry.
                    OuvrirLEnvoiEnCours(ligne.Cle);
                    break;
                case UI2LigneDAtelier.Sorte.Cadeau:
                    // Gift and folder rows push an entry carrying the row's key and visible title,
                    // then redraw from the new top of the stack.
                    pile.Empiler(new UI2AtelierPile.Entree
                    {
                        sorte = UI2AtelierPile.Sorte.Cadeau,
                        dossierId = ligne.Cle,
                        nomDuDossier = ligne.titre != null ? ligne.titre.text : string.Empty
                    });
                    Afficher(true);
                    break;
                default:
                    pile.Empiler(new UI2AtelierPile.Entree
                    {
                        sorte = UI2AtelierPile.Sorte.Dossier,
                        dossierId = ligne.Cle,
                        nomDuDossier = ligne.titre != null ? ligne.titre.text : string.Empty
                    });
                    Afficher(true);
                    break;
            }
        }

        public bool ComposerPourLaCapture(UI2AtelierPile.Sorte sorte, string dossierId, string brouillonId,
            UI2CreationContrat.Rubrique rubrique, SurfaceDeCapture surface)
        {
            // Shorthand that composes without the showcase loading state.
            return ComposerPourLaCapture(sorte, dossierId, brouillonId, rubrique, surface, false);
        }

        public bool ComposerPourLaCapture(UI2AtelierPile.Sorte sorte, string dossierId, string brouillonId,
            UI2CreationContrat.Rubrique rubrique, SurfaceDeCapture surface, bool vitrineEnChargement)
        {
            // Created lazily. Coroutines only start in play mode, so composing outside play mode
            // starts none, and button binding is a no-op for capture views.
            if (vuesDeDessins == null)
            {
                vuesDeDessins = new UI2PresentationPropositions(routine =>
                {
                    if (Application.isPlaying)
                    {
                        LancerCoroutine(routine);
                    }
                }, (bouton, action) => { }, null);
            }
            FermerToutesLesSurfaces(false);
            // An empty or null draft id clears the current draft.
            brouillonCourant = string.IsNullOrEmpty(brouillonId) ? null : UI2Creation.BrouillonDe(brouillonId);
            ReinitialiserLEnvoi();
            // The non-empty focus makes RubriqueDArrivee keep the requested tab, as long as that
            // tab has items.
            UI2AtelierPile.Entree racine = new UI2AtelierPile.Entree
            {
                sorte = UI2AtelierPile.Sorte.Arrivee,
                rubrique = rubrique,
                focus = "capture"
            };
            pile.Ouvrir(UI2AtelierPresentation.Origine.Accueil, racine);
            if (sorte != UI2AtelierPile.Sorte.Arrivee)
            {
                UI2AtelierPile.Entree cible = new UI2AtelierPile.Entree
                {
                    sorte = sorte,
                    dossierId = dossierId ?? string.Empty,
                    brouillonId = brouillonId ?? string.Empty
                };
                if (sorte == UI2AtelierPile.Sorte.Dossier || sorte == UI2AtelierPile.Sorte.Cadeau)
                {
                    cible.nomDuDossier = UI2AtelierPresentation.TitreDuDossier(
                        UI2Creation.DossierDe(dossierId), UI2Strings.CurrentLanguageCode());
                }
                // A receipt gets a form entry pushed beneath it, so the stack holds landing page,
                // form, receipt.
                if (sorte == UI2AtelierPile.Sorte.Recu)
                {
                    pile.Empiler(new UI2AtelierPile.Entree
                    {
                        sorte = UI2AtelierPile.Sorte.Formulaire,
                        brouillonId = brouillonId ?? string.Empty
                    });
                }
                pile.Empiler(cible);
            }
            // Reset so the return value reflects only the page laid out by the Afficher call
            // below.
            pagePosee = PagePosee.Aucune;
            Afficher(true);
            // The loading state is applied only if Afficher actually laid out the review page and
            // a folder sits on top. On reveal or gift pages the stage is emptied instead.
            if (vitrineEnChargement && pagePosee == PagePosee.Avis)
            {
                UI2Creation.Dossier dossier = DossierDuSommet();
                if (dossier != null)
                {
                    PoserLEtatDeLaVitrine(dossier, UI2AccordDeVitrine.Vitrine.Chargement);
                    PoserLesGestesDeLAvis(dossier, UI2AccordDeVitrine.Vitrine.Chargement);
                    ActualiserLaSceneEnAttente();
                }
            }
            else if (vitrineEnChargement)
            {
                if ((pagePosee == PagePosee.Revelation || pagePosee == PagePosee.Cadeau)
                    && vitrine.stage != null)
                {
                    vitrine.stage.Vider();
                    ActualiserLaSceneEnAttente();
                }
            }
            // Overlays are opened after the page is laid out. Renommer opens the folder panel
            // first and then the rename on top of it.
            switch (surface)
            {
                case SurfaceDeCapture.Dossier:
                    OuvrirLeDossierCourant();
                    break;
                case SurfaceDeCapture.Aide:
                    OuvrirLAide();
                    break;
                case SurfaceDeCapture.Inspection:
                    OuvrirLInspection(false);
                    break;
                case SurfaceDeCapture.Comparaison:
                    OuvrirLInspection(true);
                    break;
                case SurfaceDeCapture.Renommer:
                    OuvrirLeDossierCourant();
                    OuvrirLeRenommage();
                    break;
            }
            // True when some page was laid out.
            return pagePosee != PagePosee.Aucune;
        }

        /// <summary>Page réellement posée.</summary>
        public string PagePoseePourLaCapture
        {
            // The enum's name as a string, for example "Aucune" when nothing was laid out.
            get { return pagePosee.ToString(); }
        }
    }
}
