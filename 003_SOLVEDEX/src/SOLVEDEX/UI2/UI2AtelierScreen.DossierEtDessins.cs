/*
 * Drives the drawings page of the workshop screen, its enlarged inspection overlay, and the
 * confirmation of a choice or of a new series. CablerLeDossier binds each button once, to a
 * handler gated by EntreeLibre. The handlers defined here act on the dossier of the pile's top
 * entry, which DossierDuSommet fetches fresh on each call. Local browsing only rewrites the
 * per-dossier Consultation from UI2Propositions (the current series and the remembered pick for
 * each series) and then redraws through PoserLesDessins, which ends by recomputing button states
 * and gamepad navigation. UI2Creation.Choisir and UI2Creation.Reroller are called only from the
 * callbacks of the two confirmation modals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2AtelierScreen : UI2MenuBase
    {
        private void CablerLeDossier()
        {
            // The third callback recomputes the gestures after an image view loads, but only while
            // the menu is open.
            vuesDeDessins = new UI2PresentationPropositions(routine => LancerCoroutine(routine), Lier,
                () => { if (IsOpen) RafraichirApresUneVue(); });
            // Le chargement est un contrat de cycle de vie : si le menu ferme, le
            // panneau ne doit pas recevoir une tardive pour un emplacement libéré.
            LierEvenement("atelier-vues-de-dessins", delegate { }, () => vuesDeDessins.Delier());
            for (int i = 0; i < dessins.series.Length; i++)
            {
                // The loop index is copied because the lambda captures the variable, and a
                // for-loop variable is shared across iterations. Without the copy, every button
                // would act on the final value of i.
                int rang = i;
                Lier(Bouton(dessins.series[i]), delegate { if (EntreeLibre()) ChoisirLaSerie(rang); });
            }
            for (int i = 0; i < dessins.cartes.Length; i++)
            {
                int rang = i;
                // A null card slot gets no handler, but the enlarge button at the same index is
                // still bound if it exists.
                if (dessins.cartes[i] != null)
                    Lier(Bouton(dessins.cartes[i].bouton), delegate { if (EntreeLibre()) ElireLocalement(rang); });
                if (i < dessins.agrandir.Length)
                    Lier(Bouton(dessins.agrandir[i]), delegate
                    {
                        // An enlarge button first makes its card the local pick, because
                        // OuvrirLInspection starts from the pick's rank. It then opens the overlay
                        // in single-view mode.
                        if (!EntreeLibre()) return;
                        ElireLocalement(rang);
                        OuvrirLInspection(false);
                    });
            }
            // The large view's enlarge button and the compare button both open the overlay on the
            // current pick: one in single view, the other side by side.
            Lier(Bouton(dessins.agrandirGrande), delegate { if (EntreeLibre()) OuvrirLInspection(false); });
            Lier(Bouton(dessins.precedent), delegate { if (EntreeLibre()) ElireLeVoisin(-1); });
            Lier(Bouton(dessins.suivant), delegate { if (EntreeLibre()) ElireLeVoisin(1); });
            Lier(Bouton(dessins.comparer), delegate { if (EntreeLibre()) OuvrirLInspection(true); });
            Lier(Bouton(dessins.nouvelleSerie), delegate { if (EntreeLibre()) DemanderUneNouvelleSerie(); });
            Lier(Bouton(dessins.confirmer), delegate { if (EntreeLibre()) DemanderLeChoix(); });

            Lier(Bouton(inspection.modeVueSeule), delegate { if (EntreeLibre()) ChangerDeModeDInspection(false); });
            Lier(Bouton(inspection.modeComparer), delegate { if (EntreeLibre()) ChangerDeModeDInspection(true); });
            Lier(Bouton(inspection.precedent), delegate { if (EntreeLibre()) Inspecter(-1); });
            Lier(Bouton(inspection.suivant), delegate { if (EntreeLibre()) Inspecter(1); });
            // The overlay's close buttons, the dossier panel's close buttons and the rename cancel
            // all close whatever surface is on top, rather than a named one.
            Lier(Bouton(inspection.fermer), delegate { if (EntreeLibre()) FermerLaSurfaceDuSommet(true); });
            Lier(Bouton(inspection.fermerCroix), delegate { if (EntreeLibre()) FermerLaSurfaceDuSommet(true); });
            Lier(Bouton(suivi.actualiser), delegate { if (EntreeLibre()) Actualiser(); });
            Lier(Bouton(issue.reprendre), delegate { if (EntreeLibre()) ReprendreLIdee(); });
            Lier(Bouton(issue.actualiser), delegate { if (EntreeLibre()) Actualiser(); });
            Lier(Bouton(issue.enSavoirPlus), delegate { if (EntreeLibre()) OuvrirLaPanne(); });
            Lier(Bouton(panneauDossier.fermerCroix), delegate { if (EntreeLibre()) FermerLaSurfaceDuSommet(true); });
            Lier(Bouton(panneauDossier.fermer), delegate { if (EntreeLibre()) FermerLaSurfaceDuSommet(true); });
            Lier(Bouton(panneauDossier.afficherLaSuite), delegate { if (EntreeLibre()) LireLaSuiteDeLHistoire(); });
            Lier(Bouton(panneauDossier.renommer), delegate { if (EntreeLibre()) OuvrirLeRenommage(); });
            Lier(Bouton(panneauDossier.annulerDemande), delegate { if (EntreeLibre()) DemanderLAnnulation(); });
            Lier(Bouton(renommer.annuler), delegate { if (EntreeLibre()) FermerLaSurfaceDuSommet(true); });
            Lier(Bouton(renommer.enregistrer), delegate { if (EntreeLibre()) EnregistrerLeNom(); });
            // The rename counter is wired only when the text field exists, and it refreshes on
            // every edit.
            if (renommer.champ != null)
                Lier<string>("atelier-renommer", renommer.champ.onValueChanged, delegate { PoserLeCompteurDuNom(); });
        }

        /// <summary>
        /// Returns null when the pile is empty or when the top entry's id has no known dossier.
        /// Each caller in this file tolerates null.
        /// </summary>
        private UI2Creation.Dossier DossierDuSommet()
        {
            UI2AtelierPile.Entree entree = pile.Sommet;
            return entree == null ? null : UI2Creation.DossierDe(entree.dossierId);
        }

        /// <summary>
        /// Le chargement d'une image ne reprend que les gestes de la page des
        /// dessins, et seulement quand cette page est posée.
        /// </summary>
        private void RafraichirApresUneVue()
        {
            if (pagePosee == PagePosee.Dessins) PoserLesGestesDesDessins(DossierDuSommet());
        }

        private void Actualiser()
        {
            UI2Creation.Dossier dossier = DossierDuSommet();
            // A known dossier is reread. Otherwise, if the top entry is a dossier entry that has
            // no dossier yet, the dossier is loaded by id and the screen is redrawn. The summary
            // is reread in every case.
            if (dossier != null) UI2Creation.Relire(dossier);
            else if (pile.Sommet != null && pile.Sommet.sorte == UI2AtelierPile.Sorte.Dossier)
            {
                UI2Creation.ChargerLeDossier(pile.Sommet.dossierId);
                Afficher(false);
            }
            UI2Creation.RelireLaSynthese();
        }

        private void PoserLesDessins(UI2AtelierPile.Entree entree, bool nouvellePage)
        {
            // Nothing is drawn when the entry's id has no dossier.
            UI2Creation.Dossier d = UI2Creation.DossierDe(entree.dossierId);
            if (d == null) return;
            string langue = UI2Strings.CurrentLanguageCode();
            Ecrire(dessins.titre, UI2AtelierPresentation.TitreDuDossier(d, langue).ToUpper(CultureInfo.CurrentCulture));
            Ecrire(dessins.etat, Texte(UI2AtelierPresentation.TermeDEtat(d), ""));
            UI2Propositions.Consultation cons = UI2Propositions.Pour(d);
            CompterLesSeriesExposees(d);
            // Sets the current series: none when nothing is exposed; otherwise the stored one if
            // it is still exposed, or else the highest exposed index, since the list is sorted.
            // Example: exposed [0, 2] with a stored series of 1 gives 2. Consultation is a
            // reference object, so this write persists for later handlers.
            if (seriesExposees.Count == 0) cons.serie = -1;
            else if (cons.serie < 0 || !seriesExposees.Contains(cons.serie))
                cons.serie = seriesExposees[seriesExposees.Count - 1];
            // Deux fois deux : tant qu'une seule série remplit les dessins, on la
            // montre pleine plutôt que d'amputer l'espace par un sélecteur vide.
            for (int i = 0; i < dessins.series.Length; i++)
            {
                // Selector i shows the exposed series seriesExposees[i], labelled with that index
                // plus one: with exposed [0, 2], the two buttons carry the numbers 1 and 3.
                bool visible = seriesExposees.Count >= 2 && i < seriesExposees.Count;
                Activer(dessins.series[i], visible);
                if (visible && dessins.series[i].label != null)
                    Ecrire(dessins.series[i].label, Format("ui2_at_serie", (seriesExposees[i] + 1).ToString()));
            }
            // The mark follows the position in the exposed list, not the raw series index. The
            // value -1 clears it when no selectors are shown.
            Marquer(dessins.serieMarques, seriesExposees.Count >= 2 ? seriesExposees.IndexOf(cons.serie) : -1);
            // With no current series, the default Serie has null candidats, so every card below is
            // hidden.
            UI2CreationContrat.Serie serie = cons.serie >= 0
                ? UI2Propositions.Serie(d, cons.serie) : default(UI2CreationContrat.Serie);
            // Resolving the pick may write the first candidate back into the consultation when the
            // remembered one is no longer in the series.
            string elu = EluDeLaSerie(d, cons, serie);
            for (int i = 0; i < dessins.cartes.Length; i++)
            {
                UI2VueProposition carte = dessins.cartes[i];
                // A card shows only the first view of its candidate. A candidate without views
                // passes null along with its translated state.
                bool present = serie.candidats != null && i < serie.candidats.Length;
                if (carte != null)
                {
                    carte.gameObject.SetActive(present);
                    if (present)
                    {
                        UI2CreationContrat.Candidat candidat = serie.candidats[i];
                        UI2Propositions.Vue[] vues = UI2Propositions.Vues(candidat);
                        vuesDeDessins.Vue(carte, vues.Length > 0 ? vues[0] : (UI2Propositions.Vue?)null,
                            TermeDeCarte(UI2Propositions.EtatDeCarte(d, candidat)));
                        // A card is highlighted when its candidate id matches the pick, compared
                        // ordinally.
                        carte.Marquer(string.Equals(candidat.id, elu, StringComparison.Ordinal));
                    }
                }
                // Numbers are written for every slot in range, even for hidden cards.
                if (i < dessins.numeros.Length)
                    Ecrire(dessins.numeros[i], Format("ui2_at_dessin", (i + 1).ToString()));
            }
            if (dessins.grande != null)
            {
                UI2CreationContrat.Candidat candidat; int rang;
                // The large view looks up the pick across the dossier. When the pick is not found,
                // the view gets no image and the preparation state.
                bool trouve = UI2Propositions.Trouver(d, elu, out candidat, out rang);
                UI2Propositions.Vue[] vues = trouve ? UI2Propositions.Vues(candidat) : new UI2Propositions.Vue[0];
                vuesDeDessins.Vue(dessins.grande, vues.Length > 0 ? vues[0] : (UI2Propositions.Vue?)null,
                    TermeDeCarte(trouve ? UI2Propositions.EtatDeCarte(d, candidat) : "ui2_u2_preparation"));
                // Previous and next are shown only when the current series holds more than one
                // candidate, which matches ElireLeVoisin doing nothing below two. They are updated
                // only when a large view exists.
                bool plusieursSeries = serie.candidats != null && serie.candidats.Length > 1;
                Activer(dessins.precedent, plusieursSeries);
                Activer(dessins.suivant, plusieursSeries);
            }
            DateTime echeance; bool depassee;
            // The deadline appears only when a decision deadline exists and has not passed yet. A
            // passed deadline hides both text elements.
            bool afficherEcheance = UI2AtelierPresentation.EcheanceDeDecision(d, out echeance, out depassee)
                && !depassee;
            Activer(dessins.echeance, afficherEcheance);
            Activer(dessins.echeanceSuite, afficherEcheance);
            if (afficherEcheance)
            {
                string date = UI2AtelierPresentation.Date(echeance, langue, MaintenantLocal());
                // When a second text element exists, the date and the consequence of making no
                // choice are split across the two. Otherwise a single combined string is used.
                if (dessins.echeanceSuite != null)
                {
                    Ecrire(dessins.echeance, Format("ui2_at_choisis_avant_date", date));
                    Ecrire(dessins.echeanceSuite, Texte("ui2_at_sans_choix", ""));
                }
                else Ecrire(dessins.echeance, Format("ui2_at_choisis_avant", date));
            }
            Ecrire(dessins.definitif, Texte("ui2_at_choix_definitif", ""));
            PoserLesGestesDesDessins(d);
        }

        /// <summary>
        /// Traduit l'état d'une proposition en terme de l'atelier : une image
        /// modérée ou remplacée devient indisponible.
        /// </summary>
        internal static string TermeDeCarte(string termeDesPropositions)
        {
            // Moderation and replacement both become the same "unavailable" term. Any other term,
            // including unknown keys, is returned unchanged.
            switch (termeDesPropositions)
            {
                case "ui2_u2_moderation":
                case "ui2_u2_remplacement":
                    return "ui2_at_refus_dessin_indisponible";
                case "ui2_u2_preparation": return "ui2_at_etat_dessins_preparation";
                default: return termeDesPropositions;
            }
        }

        /// <summary>
        /// Ne retient que les séries exposées, sans doublon, dans l'ordre de
        /// leur index.
        /// </summary>
        private void CompterLesSeriesExposees(UI2Creation.Dossier d)
        {
            // Example: series with indexes 2, 0 and 2, all exposed, give [0, 2]. A null dossier or
            // a null series array leaves the list empty.
            seriesExposees.Clear();
            UI2CreationContrat.Serie[] liste = d != null ? d.instantane.series : null;
            if (liste == null) return;
            for (int i = 0; i < liste.Length; i++)
                if (liste[i].Exposee && !seriesExposees.Contains(liste[i].index)) seriesExposees.Add(liste[i].index);
            seriesExposees.Sort();
        }

        /// <summary>
        /// Le dernier choix mémorisé dans la série l'emporte s'il y figure
        /// encore ; autrement, le premier candidat devient l'élu.
        /// </summary>
        private static string EluDeLaSerie(UI2Creation.Dossier d,
            UI2Propositions.Consultation consultation,
            UI2CreationContrat.Serie serie)
        {
            // Returns an empty id when the series has no candidates, or when the consultation's
            // series falls outside its memory array. Callers treat an empty id as no pick.
            if (serie.candidats == null || serie.candidats.Length == 0
                || consultation.serie < 0 || consultation.serie >= consultation.elus.Length)
                return string.Empty;
            string choisi = consultation.elus[consultation.serie];
            for (int i = 0; i < serie.candidats.Length; i++)
                if (string.Equals(serie.candidats[i].id, choisi, StringComparison.Ordinal))
                    return choisi;
            // The fallback is written back into the consultation, so the first candidate stays the
            // pick on later redraws until another one is picked.
            consultation.elus[consultation.serie] = serie.candidats[0].id;
            return serie.candidats[0].id;
        }

        /// <summary>
        /// Resolves the current pick and reports its candidate's numero, which the rest of this
        /// file uses as the card rank. numero stays -1 when there is no dossier or the pick is not
        /// found; serieIndex receives whatever Trouver writes.
        /// </summary>
        private string EluCourant(UI2Creation.Dossier d, out int serieIndex, out int numero)
        {
            serieIndex = -1; numero = -1;
            if (d == null) return string.Empty;
            UI2Propositions.Consultation c = UI2Propositions.Pour(d);
            UI2CreationContrat.Serie serie = c.serie >= 0
                ? UI2Propositions.Serie(d, c.serie) : default(UI2CreationContrat.Serie);
            string elu = EluDeLaSerie(d, c, serie);
            UI2CreationContrat.Candidat candidat;
            if (UI2Propositions.Trouver(d, elu, out candidat, out serieIndex)) numero = candidat.numero;
            return elu;
        }

        /// <summary>
        /// Les gestes disponibles sont des données du dossier, pas des libellés
        /// de bouton : un brouillon envoyé, ouvert dans un autre moteur ou touché
        /// par une mise à jour doit rester lisiblement occupé.
        /// </summary>
        private void PoserLesGestesDesDessins(UI2Creation.Dossier d)
        {
            if (d == null) return;
            int serie, numero;
            string elu = EluCourant(d, out serie, out numero);
            UI2CreationContrat.Candidat candidat;
            int rang;
            // The large view's enlarge button and the compare button need only a pick that is
            // found and consultable. Confirm additionally needs the select action to be open and
            // no blocking reason.
            bool choisissable = UI2Propositions.Trouver(d, elu, out candidat, out rang)
                && UI2Propositions.Consultable(candidat);
            string raison = RaisonDesGestesDuDossier(d);
            bool autorise = d.instantane.ActionOuverte("select");
            if (dessins.confirmer != null) dessins.confirmer.SetUsable(autorise && choisissable && raison.Length == 0);
            // The new-series button is shown only while the dossier allows a new series, and the
            // no-new-series text takes its place otherwise. The button is also greyed while any
            // reason blocks gestures.
            bool rerollOuvert = d.RerollOuvert;
            Activer(dessins.nouvelleSerie, rerollOuvert);
            if (dessins.nouvelleSerie != null)
                dessins.nouvelleSerie.SetUsable(rerollOuvert && raison.Length == 0);
            Activer(dessins.aucuneSerie, !rerollOuvert);
            Ecrire(dessins.aucuneSerie, Texte("ui2_at_aucune_nouvelle_serie", ""));
            // Each enlarge button follows its own candidate in the current series, independently
            // of the pick and of any blocking reason, since opening the overlay sends nothing.
            for (int i = 0; i < dessins.agrandir.Length; i++)
            {
                if (dessins.agrandir[i] == null) continue;
                UI2CreationContrat.Serie couranteGeste = UI2Propositions.Serie(d, UI2Propositions.Pour(d).serie);
                bool consultable = couranteGeste.candidats != null && i < couranteGeste.candidats.Length
                    && UI2Propositions.Consultable(couranteGeste.candidats[i]);
                dessins.agrandir[i].SetUsable(consultable);
            }
            if (dessins.agrandirGrande != null) dessins.agrandirGrande.SetUsable(choisissable);
            if (dessins.comparer != null) dessins.comparer.SetUsable(choisissable);
            // The reason term is shown translated, or the text is cleared when no reason applies.
            Activer(dessins.raison, raison.Length > 0);
            Ecrire(dessins.raison, raison.Length > 0 ? Texte(raison, "") : string.Empty);
            // Navigation is rebuilt after every gesture update, so it follows the current pick.
            ChainerLesDessins();
        }

        /// <summary>
        /// The checks run in priority order and the first match wins: a dossier that is both in
        /// conflict and carrying a refusal reports the conflict. An empty string means nothing
        /// blocks the gestures.
        /// </summary>
        private static string RaisonDesGestesDuDossier(UI2Creation.Dossier d)
        {
            if (d == null || !d.instantane.servi) return "ui2_at_refus_dossier_absent";
            if (d.ActionEnVol || d.repriseEnCours) return "ui2_at_envoi_en_cours";
            if (d.conflit) return "ui2_at_refus_dossier_change";
            // A recoverable error in the shared model blocks the gestures of every dossier, not
            // only this one.
            if (UI2Creation.Etat == UI2Creation.EtatDuModele.ErreurRecuperable) return "ui2_at_refus_technique";
            // The last refusal is translated into the workshop's own term.
            if (d.dernierRefus.Length > 0) return UI2AtelierPresentation.TermeDuRefusDeCommande(d.dernierRefus);
            return string.Empty;
        }

        /// <summary>
        /// Ordre de choix : série, dessin élu, son agrandissement, agrandir,
        /// comparer, nouvelle série, confirmer.
        /// </summary>
        private void ChainerLesDessins()
        {
            // The chain holds at most seven slots, in order, and some may be null: series, one
            // card, that card's enlarge button, the large view's enlarge button, compare, new
            // series, and confirm.
            List<Selectable> chaine = new List<Selectable>(12);
            UI2Creation.Dossier d = DossierDuSommet();
            // The current series is located by its position among the exposed series, which
            // matches the order of the selector buttons.
            int serieCourante = d != null ? seriesExposees.IndexOf(UI2Propositions.Pour(d).serie) : -1;
            chaine.Add(serieCourante >= 0 && serieCourante < dessins.series.Length
                ? Sel(dessins.series[serieCourante]) : null);
            int rang = RangDeLElu(d);
            for (int i = 0; i < dessins.cartes.Length; i++)
            {
                Selectable carte = dessins.cartes[i] != null ? Sel(dessins.cartes[i].bouton) : null;
                // Only one card enters the chain: the pick's card, or the first card when there is
                // no pick (rank -1).
                if (i == Mathf.Max(0, rang)) chaine.Add(carte);
            }
            // The pick's own enlarge button is added only when a pick exists.
            chaine.Add(rang >= 0 && rang < dessins.agrandir.Length ? Sel(dessins.agrandir[rang]) : null);
            chaine.Add(Sel(dessins.agrandirGrande)); chaine.Add(Sel(dessins.comparer));
            chaine.Add(Sel(dessins.nouvelleSerie)); chaine.Add(Sel(dessins.confirmer));
            Chainer(chaine, false);
            CoudreAuCadre(chaine);
            // This reads dessins.series at indexes 0 and 1, so the layout must provide at least
            // two series selectors.
            Voisins(Sel(dessins.series[0]), Sel(dessins.series[1]), true);
            for (int i = 0; i + 1 < dessins.cartes.Length; i++)
            {
                Voisins(dessins.cartes[i] != null ? Sel(dessins.cartes[i].bouton) : null,
                    dessins.cartes[i + 1] != null ? Sel(dessins.cartes[i + 1].bouton) : null, true);
                if (i + 1 < dessins.agrandir.Length)
                    Voisins(Sel(dessins.agrandir[i]), Sel(dessins.agrandir[i + 1]), true);
            }
            // Each card is then paired with its own enlarge button, using the other flag value.
            for (int i = 0; i < dessins.cartes.Length && i < dessins.agrandir.Length; i++)
                Voisins(dessins.cartes[i] != null ? Sel(dessins.cartes[i].bouton) : null,
                    Sel(dessins.agrandir[i]), false);
        }

        /// <summary>
        /// Returns the pick's numero as a card rank, or -1 when there is no dossier or no pick.
        /// </summary>
        private int RangDeLElu(UI2Creation.Dossier d)
        {
            if (d == null) return -1;
            int serie, numero;
            EluCourant(d, out serie, out numero);
            return numero;
        }

        /// <summary>
        /// La manette arrive d'abord sur le dessin élu, à défaut sur la grande
        /// vue ou sur la confirmation.
        /// </summary>
        private Selectable FocusInitialDesDessins()
        {
            // A missing pick falls back to rank 0, so the first card takes focus. A rank beyond
            // the cards, or a card without a selectable button, passes focus to the large view's
            // button, then to confirm.
            int rang = Mathf.Max(0, RangDeLElu(DossierDuSommet()));
            UI2VueProposition carte = rang < dessins.cartes.Length ? dessins.cartes[rang] : null;
            if (carte != null)
            {
                Selectable s = Sel(carte.bouton);
                if (s != null) return s;
            }
            return Sel(dessins.grande != null ? dessins.grande.bouton : null) ?? Sel(dessins.confirmer);
        }

        /// <summary>
        /// Changer de série ne fait que déplacer la consultation locale ; rien
        /// n'est envoyé.
        /// </summary>
        private void ChoisirLaSerie(int rang)
        {
            UI2Creation.Dossier d = DossierDuSommet();
            // rang is a position in seriesExposees, not a series index: with exposed [0, 2], rang
            // 1 selects series 2. Positions out of range are ignored.
            if (d == null || rang < 0 || rang >= seriesExposees.Count) return;
            UI2Propositions.Pour(d).serie = seriesExposees[rang];
            PoserLesDessins(pile.Sommet, false);
        }

        private void ElireLeVoisin(int pas)
        {
            UI2Creation.Dossier d = DossierDuSommet();
            if (d == null) return;
            UI2Propositions.Consultation c = UI2Propositions.Pour(d);
            if (c.serie < 0) return;
            UI2CreationContrat.Serie serie = UI2Propositions.Serie(d, c.serie);
            int n = serie.candidats != null ? serie.candidats.Length : 0;
            // There is nothing to cycle through with zero or one candidate.
            if (n <= 1) return;
            int courant = Math.Max(0, RangDeLElu(d));
            // Wraps in both directions: with 4 candidates and the pick at 0, a step of -1 gives
            // ((0 - 1) % 4 + 4) % 4 = 3. A missing pick counts as rank 0.
            ElireLocalement(((courant + pas) % n + n) % n);
        }

        private void ElireLocalement(int rang)
        {
            UI2Creation.Dossier d = DossierDuSommet();
            if (d == null) return;
            UI2Propositions.Consultation c = UI2Propositions.Pour(d);
            UI2CreationContrat.Serie serie = UI2Propositions.Serie(d, c.serie);
            // Ignored when the rank is outside the series, or when the consultation has no memory
            // slot for the current series.
            if (serie.candidats == null || rang < 0 || rang >= serie.candidats.Length
                || c.serie < 0 || c.serie >= c.elus.Length) return;
            // Only the local memory changes here; nothing is sent until the choice is confirmed.
            c.elus[c.serie] = serie.candidats[rang].id;
            PoserLesDessins(pile.Sommet, false);
        }

        private void OuvrirLInspection(bool comparer)
        {
            UI2Creation.Dossier d = DossierDuSommet();
            if (d == null || inspection.racine == null) return;
            // The mode and the starting index must be set before the draw, because the draw reads
            // both. The start is the pick's rank, or 0 when there is no pick. Focus then goes to
            // the close button.
            inspectionComparer = comparer;
            inspectionIndex = Math.Max(0, RangDeLElu(d));
            OuvrirUneSurface(inspection.racine);
            PoserLInspection();
            Focaliser(Sel(inspection.fermer));
        }

        private void ChangerDeModeDInspection(bool comparer)
        {
            // Switching mode keeps the inspected index.
            inspectionComparer = comparer;
            PoserLInspection();
        }

        private void Inspecter(int pas)
        {
            UI2Creation.Dossier d = DossierDuSommet();
            UI2CreationContrat.Serie serie = d != null
                ? UI2Propositions.Serie(d, UI2Propositions.Pour(d).serie) : default(UI2CreationContrat.Serie);
            int n = serie.candidats != null ? serie.candidats.Length : 0;
            if (n == 0) return;
            // Adding n before the modulo keeps a step of -1 non-negative: with n = 4 and index 0,
            // (0 - 1 + 4) % 4 = 3. This works for the ±1 steps bound to the buttons.
            inspectionIndex = (inspectionIndex + pas + n) % n;
            PoserLInspection();
        }

        private void PoserLInspection()
        {
            UI2Creation.Dossier d = DossierDuSommet();
            if (d == null) return;
            UI2Propositions.Consultation c = UI2Propositions.Pour(d);
            UI2CreationContrat.Serie serie = UI2Propositions.Serie(d, c.serie);
            int n = serie.candidats != null ? serie.candidats.Length : 0;
            // Clamps the index in case the series shrank since it was set: index 3 with two
            // candidates becomes 1. An empty series resets it to 0.
            inspectionIndex = n > 0 ? Mathf.Clamp(inspectionIndex, 0, n - 1) : 0;
            Activer(inspection.vueSeule, !inspectionComparer); Activer(inspection.comparaison, inspectionComparer);
            // Aucun onglet n'est marqué : seul le bouton de l'autre mode est
            // affiché.
            Marquer(inspection.modeMarques, -1);
            Activer(inspection.modeVueSeule, inspectionComparer);
            Activer(inspection.modeComparer, !inspectionComparer);
            Activer(inspection.precedent, n > 1); Activer(inspection.suivant, n > 1);
            Ecrire(inspection.titre, inspectionComparer ? Texte("ui2_at_comparer", "")
                : Format("ui2_at_dessin", (inspectionIndex + 1).ToString()));
            // Single view shows the inspected candidate's first view, with a legend giving the
            // series and drawing numbers plus one.
            if (!inspectionComparer && n > 0)
            {
                UI2CreationContrat.Candidat candidat = serie.candidats[inspectionIndex];
                UI2Propositions.Vue[] vues = UI2Propositions.Vues(candidat);
                vuesDeDessins.Vue(inspection.vue, vues.Length > 0 ? vues[0] : (UI2Propositions.Vue?)null,
                        TermeDeCarte(UI2Propositions.EtatDeCarte(d, candidat)));
                Ecrire(inspection.legende, Format("ui2_at_serie_et_dessin", (c.serie + 1).ToString(),
                    (candidat.numero + 1).ToString()));
            }
            for (int i = 0; i < inspection.vues.Length; i++)
            {
                // Comparison shows one view per candidate, up to the number of view slots, and
                // highlights the inspected one. In single view, every slot is hidden.
                bool visible = inspectionComparer && i < n;
                if (inspection.vues[i] != null)
                {
                    inspection.vues[i].gameObject.SetActive(visible);
                    if (visible)
                    {
                        UI2CreationContrat.Candidat candidat = serie.candidats[i];
                        UI2Propositions.Vue[] vues = UI2Propositions.Vues(candidat);
                        vuesDeDessins.Vue(inspection.vues[i], vues.Length > 0 ? vues[0] : (UI2Propositions.Vue?)null,
                            TermeDeCarte(UI2Propositions.EtatDeCarte(d, candidat)));
                        inspection.vues[i].Marquer(i == inspectionIndex);
                    }
                }
                if (i < inspection.numeros.Length)
                    Ecrire(inspection.numeros[i], Format("ui2_at_dessin", (i + 1).ToString()));
            }
            // In comparison, or when there is no candidate, the legend names only the series and
            // replaces anything written above.
            if (inspectionComparer || n == 0)
                Ecrire(inspection.legende, Format("ui2_at_serie", (c.serie + 1).ToString()));
            // Navigation runs previous, the other mode's button, next, then close. The close cross
            // is paired with close.
            List<Selectable> chaine = new List<Selectable>(5);
            chaine.Add(Sel(inspection.precedent));
            chaine.Add(Sel(inspectionComparer ? inspection.modeVueSeule : inspection.modeComparer));
            chaine.Add(Sel(inspection.suivant)); chaine.Add(Sel(inspection.fermer));
            Chainer(chaine, true);
            Voisins(Sel(inspection.fermerCroix), Sel(inspection.fermer), false);
        }

        private void DemanderLeChoix()
        {
            UI2Creation.Dossier d = DossierDuSommet();
            // EluCourant tolerates a null dossier, so the null check can come after it. The
            // request stops when there is no dossier, no pick, or no known numero.
            int serie, numero; string elu = EluCourant(d, out serie, out numero);
            if (d == null || elu.Length == 0 || numero < 0) return;
            // The revision is captured when the modal opens, so the choice carries the state that
            // was on screen, even if the dossier is reread before confirmation.
            int revisionVue = d.instantane.revision;
            // Le résumé nomme la série et le dessin avant l'envoi ; l'utilisateur
            // peut encore renoncer sans rien envoyer.
            string resume = Format("ui2_at_serie_et_dessin", (serie + 1).ToString(), (numero + 1).ToString())
                + "\n" + Texte("ui2_at_choix_definitif", "");
            // Capturing the dossier makes the callback act on this dossier even if the pile's top
            // changes before confirmation.
            UI2Creation.Dossier cible = d;
            // When the modal returns false, a warning is logged and nothing else is done here.
            if (!UI2ConfirmModal.DemanderAvecTexte(TermeDuTitreDuChoix, resume, TermeDuTitreDuChoix,
                "ui2_at_annuler",
                delegate
                {
                    Debug.Log("[BBBUI2] UI2_ATELIER choisir creation=" + cible.Identifiant
                        + " serie=" + serie + " dessin=" + numero);
                    UI2Creation.Choisir(cible, elu, revisionVue);
                    // After the request, the screen is redrawn only if it is still open when the
                    // callback runs.
                    if (IsOpen) Afficher(false);
                }))
                Debug.LogWarning("[BBBUI2] UI2_ATELIER choisir consequence=renonce-modale-de-confirmation-absente");
        }

        private void DemanderUneNouvelleSerie()
        {
            UI2Creation.Dossier d = DossierDuSommet();
            // Does nothing unless the dossier still allows a new series at the time of the
            // request.
            if (d == null || !d.RerollOuvert) return;
            UI2Creation.Dossier cible = d;
            string resume = Texte("ui2_at_premiers_dessins_gardes", "") + "\n"
                + Texte("ui2_at_utilise_nouvelle_serie", "");
            if (!UI2ConfirmModal.DemanderAvecTexte(TermeDuTitreDeLaNouvelleSerie, resume,
                "ui2_at_demander_serie", "ui2_at_annuler", delegate
            {
                Debug.Log("[BBBUI2] UI2_ATELIER nouvelle-serie creation=" + cible.Identifiant);
                // Follows the same pattern as the choice: the dossier captured at request time is
                // rerolled, then the screen is redrawn if it is still open.
                UI2Creation.Reroller(cible);
                if (IsOpen) Afficher(false);
            })) Debug.LogWarning("[BBBUI2] UI2_ATELIER nouvelle-serie consequence=renonce-modale-de-confirmation-absente");
        }
    }
}
