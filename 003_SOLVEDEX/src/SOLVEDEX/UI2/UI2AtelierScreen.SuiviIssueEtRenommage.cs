/*
 * Fills the atelier's follow-up, outcome and folder pages from a dossier looked up by id, and runs
 * renaming, cancellation and the prewarming of the screen's pieces. Each page-filling method reads
 * the dossier's snapshot (instantane), sets widget visibility and text, and reuses PoserLeJeton
 * and PoserLeDessinChoisi for the token and chosen drawing before rebuilding the focus chain.
 * Reads of the idea and the history are requested at most once per page through the ideeDemandee
 * and histoireDemandee flags. Their callbacks redraw only while the screen or panel is still open.
 * Renaming takes two steps: EnregistrerLeNom sends the name and sets renommageEnVol, and
 * SuivreLeRenommage settles it once the dossier's action is no longer in flight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2AtelierScreen : UI2MenuBase
    {
        /// <summary>
        /// Fills the follow-up page for an entry whose dossier is still in progress. If the id
        /// resolves to no dossier it returns before touching any widget, so the page keeps whatever
        /// it showed before.
        /// </summary>
        void PoserLeSuivi(UI2AtelierPile.Entree entree, bool nouvellePage)
        {
            var d = UI2Creation.DossierDe(entree.dossierId);
            if (d == null) return;
            var langue = UI2Strings.CurrentLanguageCode();

            // En pause par ordre du service, ou atelier éteint lu de l'état
            // publié : la bannière parle, et la ligne de motif se tait.
            var pause = (UI2Creation.DroitsServisPourLeCompte
                         && UI2Creation.Droits.atelier == UI2CreationContrat.EtatDAtelier.EnPause)
                        || (d.instantane.servi && d.instantane.attente
                            == UI2CreationContrat.RaisonDAttente.AtelierEteint);
            // Pause comes either from the account's served rights, when the atelier is in pause,
            // or from the published snapshot's wait reason. Either source shows the banner, and
            // the !pause test below keeps the wait-reason motive from also appearing.
            Activer(suivi.banniere, pause);
            if (pause)
            {
                Ecrire(suivi.banniereTitre,
                       Texte("ui2_at_fabrication_pause").ToUpper(CultureInfo.CurrentCulture));
                Ecrire(suivi.banniereTexte,
                       Texte("ui2_at_envois_fermes_pause"));
            }

            // The state term comes from the presentation layer and is upper-cased with the current
            // culture, like the banner title.
            Ecrire(suivi.etat, Texte(UI2AtelierPresentation.TermeDEtat(d))
                                 .ToUpper(CultureInfo.CurrentCulture));

            // The motive stays empty unless one of the two branches fills it, and an empty motive
            // hides the line further down.
            var motif = string.Empty;
            // This branch is checked first and does not look at pause. An accepted owner decision
            // in the verification phase shows the agreement-received term even while the banner is
            // up.
            if (d.instantane.servi
                && d.instantane.decision == UI2CreationContrat.DecisionDuProprietaire.Acceptee
                && d.instantane.phase == UI2CreationContrat.Phase.Verification)
            {
                // Son OK vient d'être compté : un sceau a le droit de le dire.
                motif = Texte("ui2_at_accord_recu");
            }
            else if (d.instantane.servi && !pause)
            {
                // TermeDAttente may return an empty term. In that case Texte is not called and the
                // motive stays empty, unless the fallback just below applies.
                var terme = UI2AtelierPresentation.TermeDAttente(d.instantane.attente);
                motif = terme.Length > 0 ? Texte(terme) : string.Empty;
                // Demandée, sans raison d'attente encore servie : plutôt
                // qu'une ligne vide, un mot de route.
                if (motif.Length == 0
                    && d.instantane.phase == UI2CreationContrat.Phase.Admise
                    && UI2AtelierPresentation.TermeDEtat(d) == "ui2_at_etat_en_attente")
                    motif = Texte("ui2_at_demande_recue");
            }
            // The text is written even when the line is hidden, so the widget never keeps a motive
            // left over from an earlier dossier.
            Activer(suivi.motif, motif.Length > 0);
            Ecrire(suivi.motif, motif);

            // The queue sentence uses the dossier's position from UI2Creation and the current
            // language. An empty sentence hides the queue line.
            var file = UI2AtelierPresentation.PhraseDeFile(
                d, UI2Creation.PositionDuDossierDansLaFile(d), false, langue);
            Activer(suivi.file, file.Length > 0);
            Ecrire(suivi.file, file);

            // The deadline line is hidden on this page in every case.
            Activer(suivi.echeance, false);

            PoserLeJeton(suivi.jeton, suivi.jetonGlyphe, d);
            PoserLeDessinChoisi(suivi.dessin, suivi.glyphe, suivi.dessinLegende,
                                suivi.dessinNumero, suivi.idee, d);

            // The refresh button is offered here only in the recoverable-error state. The focus
            // list is rebuilt with that button as its only entry.
            var enErreur = UI2Creation.Etat == UI2Creation.EtatDuModele.ErreurRecuperable;
            Activer(suivi.actualiser, enErreur);
            var focus = new List<Selectable> { Sel(suivi.actualiser) };
            Chainer(focus, false);
            CoudreAuCadre(focus);
        }

        /// <summary>
        /// Shown when an entry's dossier cannot be resolved. Gift entries keep the gift-absent
        /// term. For other entries the request state is read and, if unknown, a load is started and
        /// the state is read again. Erreur then gives the error term, Absent gives the absent term,
        /// and any other state, including a load just started, gives the loading term. For example,
        /// a first visit to an unknown id starts ChargerLeDossier and, unless the state changes at
        /// once, shows the loading term.
        /// </summary>
        void PoserLAbsent(UI2AtelierPile.Entree entree)
        {
            Activer(suivi.banniere, false);
            var message = "ui2_at_refus_cadeau_absent";
            if (entree.sorte != UI2AtelierPile.Sorte.Cadeau)
            {
                if (UI2Creation.EtatDuDossierDemande(entree.dossierId)
                        == UI2Creation.EtatDUnDossierDemande.Inconnu)
                    UI2Creation.ChargerLeDossier(entree.dossierId);
                var terme = UI2Creation.EtatDuDossierDemande(entree.dossierId);
                message = terme == UI2Creation.EtatDUnDossierDemande.Erreur
                    ? "ui2_at_dossier_erreur"
                    : terme == UI2Creation.EtatDUnDossierDemande.Absent
                        ? "ui2_at_refus_dossier_absent"
                        : "ui2_at_dossier_chargement";
            }
            Ecrire(suivi.etat, Texte(message));
            Activer(suivi.motif, false);
            Activer(suivi.file, false);
            Activer(suivi.echeance, false);
            Activer(suivi.jeton, false);
            Activer(suivi.jetonGlyphe, false);
            // A null dossier makes PoserLeDessinChoisi hide the view, legend and number, show the
            // FolderSimple glyph and leave the idea empty.
            PoserLeDessinChoisi(suivi.dessin, suivi.glyphe, suivi.dessinLegende,
                                suivi.dessinNumero, suivi.idee, null);
            // Unlike the follow-up page, refresh is always offered here, so the user can retry a
            // load or an error.
            Activer(suivi.actualiser, true);
            var focus = new List<Selectable> { Sel(suivi.actualiser) };
            Chainer(focus, false);
            CoudreAuCadre(focus);
        }

        /// <summary>
        /// Refresh is preferred, with the folder button as the fallback when Sel gives null.
        /// </summary>
        Selectable FocusInitialDuSuivi()
        {
            return Sel(suivi.actualiser) ?? Sel(boutonDossier);
        }

        /// <summary>Le jeton de la création : le terme posé par la présentation, avec
        /// le palier ; un retour en attente se dit sans palier. Le glyphe prend la
        /// couleur du rendu.</summary>
        void PoserLeJeton(TextMeshProUGUI texte, Image glyphe, UI2Creation.Dossier d)
        {
            // A token of Aucun hides both the text and the glyph and stops here.
            var jeton = UI2AtelierPresentation.JetonDe(d);
            var visible = jeton != UI2AtelierPresentation.Jeton.Aucun;
            Activer(texte, visible);
            Activer(glyphe, visible);
            if (!visible) return;

            var terme = UI2AtelierPresentation.TermeDuJeton(jeton);
            var palier = UI2AtelierPresentation.NomDuPalier(d).ToUpperInvariant();
            // A pending restitution shows its term alone. Every other token formats its term with
            // the tier name in upper case.
            Ecrire(texte, jeton == UI2AtelierPresentation.Jeton.RestitutionEnAttente
                ? Texte(terme) : Format(terme, palier));
            // The glyph takes the success colour only for Rendu, and ink otherwise.
            if (glyphe != null)
                glyphe.color = jeton == UI2AtelierPresentation.Jeton.Rendu
                    ? UI2Clair.SuccesTexte : UI2Clair.Encre;
        }

        /// <summary>Le dessin choisi : sa première vue quand il en a, sinon un
        /// glyphe. Une fenêtre réutilisée rend sa propre vue, jamais une image voisine.</summary>
        void PoserLeDessinChoisi(UI2VueProposition vue, Image glyphe, TextMeshProUGUI legende,
            TextMeshProUGUI numero, TextMeshProUGUI idee, UI2Creation.Dossier d)
        {
            // The candidate and series index keep these defaults when no elected drawing is found.
            // They are read only when trouve is true.
            UI2CreationContrat.Candidat candidat = default;
            var serie = -1;
            // A drawing counts as found only if the snapshot is served, names an elected
            // candidate, and UI2Propositions.Trouver locates it, which also yields its series
            // index.
            var trouve = d != null && d.instantane.servi
                && !string.IsNullOrEmpty(d.instantane.candidatElu)
                && UI2Propositions.Trouver(d, d.instantane.candidatElu, out candidat, out serie);
            var vues = trouve ? UI2Propositions.Vues(candidat) : null;
            // deuxVues is true as soon as the found candidate has one view or more.
            var deuxVues = vues != null && vues.Length > 0;

            if (vue != null)
            {
                // The view and the glyph are mutually exclusive. With views the first one is
                // loaded, and otherwise the glyph is shown instead.
                vue.gameObject.SetActive(deuxVues);
                if (deuxVues)
                {
                    vuesDeDessins.Vue(vue, vues[0], "ui2_u2_vue_chargement");
                    vue.Marquer(false);
                }
            }
            if (glyphe != null)
            {
                glyphe.gameObject.SetActive(!deuxVues);
                if (!deuxVues)
                {
                    // The glyph name comes from the presentation for a real dossier, or is
                    // FolderSimple for null. If Glyphe resolves no sprite, the image keeps its
                    // previous sprite.
                    var sprite = Glyphe(d != null
                        ? UI2AtelierPresentation.GlypheDeVignette(d) : "FolderSimple");
                    if (sprite != null) glyphe.sprite = sprite;
                }
            }
            // The legend text is written even when hidden, so it is ready the next time a drawing
            // is found.
            Activer(legende, trouve);
            Ecrire(legende, Texte("ui2_at_dessin_choisi"));
            Activer(numero, trouve);
            // Series and candidate indexes are shown 1-based. Series 0 with candidate number 2
            // displays as 1 and 3.
            if (trouve)
                Ecrire(numero, Format("ui2_at_serie_et_dessin",
                    (serie + 1).ToString(), (candidat.numero + 1).ToString()));

            // On this shared path the idea is shown only when no drawing is elected.
            var texteIdee = trouve ? string.Empty : IdeeAffichee(d);
            Activer(idee, texteIdee.Length > 0);
            Ecrire(idee, texteIdee.Length > 0 ? Format("ui2_at_citation", texteIdee) : string.Empty);
        }

        /// <summary>
        /// L'idée du dossier tant qu'aucun dessin n'est élu : d'abord celle que
        /// le studio a servie, sinon le vœu gardé sur le dossier. Demandée une
        /// seule fois, quand le contrat de l'atelier est servi et que le dossier
        /// n'est pas un cadeau du studio.
        /// </summary>
        string IdeeAffichee(UI2Creation.Dossier d)
        {
            // A null dossier gives an empty idea, which hides the idea line in both callers.
            if (d == null) return string.Empty;
            UI2CreationContrat.Idee connue;
            // An idea the studio has served, with non-empty content, takes precedence over the
            // wish stored on the dossier.
            if (d.Identifiant.Length > 0
                && UI2Creation.IdeeConnue(d.Identifiant, out connue)
                && connue.servie && !string.IsNullOrEmpty(connue.contenu.idee))
                return connue.contenu.idee;

            // Only one request is made until ideeDemandee is cleared, which happens only when
            // PoserLIssue opens a new page. Gift dossiers from the studio and dossiers without an
            // identifier are never asked for.
            if (!ideeDemandee && d.Identifiant.Length > 0
                && UI2Creation.ContratDeLAtelierServi
                && d.instantane.origine != UI2CreationContrat.Origine.CadeauDuStudio)
            {
                ideeDemandee = true;
                UI2Creation.LireLIdee(d, ok =>
                {
                    // On success, and only if the screen is still open, the screen redraws without
                    // a new page. The next call can then find the idea in the cache.
                    if (ok && IsOpen) Afficher(false);
                });
            }
            // Until a served idea is known, the stored wish stands in, or an empty string if there
            // is none.
            return d.voeu ?? string.Empty;
        }

        // ---- Page d'issue : la création est arrivée à son terme ------------------

        void PoserLIssue(UI2AtelierPile.Entree entree, bool nouvellePage)
        {
            var d = UI2Creation.DossierDe(entree.dossierId);
            if (d == null) return;
            // A new page clears ideeDemandee, so each outcome page can request the idea once
            // again.
            if (nouvellePage) ideeDemandee = false;
            var langue = UI2Strings.CurrentLanguageCode();

            Ecrire(issue.nom, UI2AtelierPresentation.TitreDuDossier(d, langue)
                .ToUpper(CultureInfo.CurrentCulture));

            string terme, phrase;
            // TermesDeLIssue gives a title term and an optional phrase term. An empty phrase hides
            // the phrase line.
            UI2AtelierPresentation.TermesDeLIssue(d, out terme, out phrase);
            Ecrire(issue.titre, Texte(terme).ToUpper(CultureInfo.CurrentCulture));
            Activer(issue.phrase, phrase.Length > 0);
            Ecrire(issue.phrase, phrase.Length > 0 ? Texte(phrase) : string.Empty);

            if (issue.glyphe != null)
            {
                var sprite = Glyphe(GlypheDeLIssue(UI2AtelierPresentation.IssueDe(d)));
                if (sprite != null) issue.glyphe.sprite = sprite;
            }
            PoserLeJeton(issue.jeton, issue.jetonGlyphe, d);
            // The token card follows the same rule as the token itself: it is hidden for Aucun.
            Activer(issue.jetonCarte, UI2AtelierPresentation.JetonDe(d) != UI2AtelierPresentation.Jeton.Aucun);
            // The token text is coloured with the same success-or-ink rule that PoserLeJeton
            // applies to the glyph.
            if (issue.jeton != null)
                issue.jeton.color = UI2AtelierPresentation.JetonDe(d) == UI2AtelierPresentation.Jeton.Rendu
                    ? UI2Clair.SuccesTexte : UI2Clair.Encre;

            // No legend, number or idea widgets are passed here. The idea is filled just below
            // instead, from IdeeAffichee directly, so on this page it shows even when a drawing is
            // elected.
            PoserLeDessinChoisi(issue.dessin, issue.vignetteGlyphe, null, null, null, d);

            var texteIdee = IdeeAffichee(d);
            Activer(issue.idee, texteIdee.Length > 0);
            Ecrire(issue.idee, texteIdee.Length > 0 ? Format("ui2_at_citation", texteIdee) : string.Empty);

            // La reprise n'est offerte que si rien ne dit non (une idée
            // bloquée, une reprise déjà faite) et qu'un nouvel ouvrage peut
            // partir.
            var reprise = UI2AtelierPresentation.IssueDe(d) != UI2AtelierPresentation.Issue.Retiree
                && RepriseDeLIdeePermise(d) && NouvellesDemandesPossibles();
            // Restarting requires all three conditions. A withdrawn dossier never offers it, even
            // if its idea could be resumed and new requests are open.
            Activer(issue.reprendre, reprise);
            // La relance reste offerte tant qu'un jeton attend son message : sans elle,
            // rien n'anime plus l'attente d'un jeton qui ne s'est pas vu rendre.
            Activer(issue.actualiser, UI2AtelierPresentation.JetonDe(d) == UI2AtelierPresentation.Jeton.RestitutionEnAttente
                || UI2Creation.Etat == UI2Creation.EtatDuModele.ErreurRecuperable);
            // L'entrée de la panne n'est là que pour une issue qui en porte la raison.
            Activer(issue.enSavoirPlus, PanneJoignable(d));
            // Focus runs in the order resume, learn more, refresh.
            var focus = new List<Selectable> { Sel(issue.reprendre),
                Sel(issue.enSavoirPlus), Sel(issue.actualiser) };
            Chainer(focus, false);
            CoudreAuCadre(focus);
        }

        /// <summary>
        /// La raison d'un dossier arrêté n'est jointe que pour un échec ou un
        /// retrait, sur un dossier servi présenté en issue.
        /// </summary>
        public static bool PanneJoignable(UI2Creation.Dossier d)
        {
            // Only a served dossier presented as an outcome qualifies. Among those, only the
            // failure and withdrawn outcomes carry a reason that can be opened.
            if (d == null || !d.instantane.servi
                || UI2AtelierPresentation.PresentationDe(d)
                    != UI2AtelierPresentation.Presentation.Issue) return false;
            var issue = UI2AtelierPresentation.IssueDe(d);
            return issue == UI2AtelierPresentation.Issue.Echec
                || issue == UI2AtelierPresentation.Issue.Retiree;
        }

        /// <summary>
        /// Opens the failure-reason modal for the dossier at the top of the stack.
        /// </summary>
        void OuvrirLaPanne()
        {
            var d = DossierDuSommet();
            if (d == null) return;
            // The page focus is stored before the modal opens.
            MemoriserLeFocusDeLaPage();
            Debug.Log("[BBBUI2] UI2_ATELIER panne creation=" + d.Identifiant);
            UI2PanneDeCreationModal.Montrer(d);
        }

        static string GlypheDeLIssue(UI2AtelierPresentation.Issue issue)
        {
            // Failure, withdrawal and the two expirations each map to a named icon, and the two
            // expirations share the calendar one. Any other outcome falls back to X.
            switch (issue)
            {
                case UI2AtelierPresentation.Issue.Echec: return "Wrench";
                case UI2AtelierPresentation.Issue.Retiree: return "FileX";
                case UI2AtelierPresentation.Issue.ChoixExpire:
                case UI2AtelierPresentation.Issue.AvisExpire: return "CalendarBlank";
                default: return "X";
            }
        }

        /// <summary>
        /// Une idée refusée ou expirée ne se reprend pas comme si elle
        /// n'avait jamais été dite : le studio sait ce qu'elle vaut. Avant
        /// le contrat, le vœu gardé sur le dossier fait foi.
        /// </summary>
        public static bool RepriseDeLIdeePermise(UI2Creation.Dossier d)
        {
            // A null dossier never allows a resume.
            if (d == null) return false;
            UI2CreationContrat.Idee idee;
            // Once the studio has served the idea, its verdict decides alone: the resume flag must
            // be set and the content non-empty. A served idea with the flag set but empty content
            // gives false. Only when no idea is served does the stored wish decide, by simply
            // being non-empty.
            if (d.Identifiant.Length > 0 && UI2Creation.IdeeConnue(d.Identifiant, out idee)
                && idee.servie)
                return idee.reprisePermise && !string.IsNullOrEmpty(idee.contenu.idee);
            return !string.IsNullOrEmpty(d.voeu);
        }

        Selectable FocusInitialDeLIssue()
        {
            // Resume comes first, then the folder button, then refresh, each used only if the
            // earlier Sel gives null.
            return Sel(issue.reprendre) ?? Sel(boutonDossier) ?? Sel(issue.actualiser);
        }

        void ReprendreLIdee()
        {
            var d = DossierDuSommet();
            if (d == null) return;
            MemoriserLeFocusDeLaPage();
            // A new draft is prepared from the dossier and pushed as a form entry carrying its id.
            // The screen is then redrawn as a new page.
            var id = PreparerLaReprise(d);
            pile.Empiler(new UI2AtelierPile.Entree
                { sorte = UI2AtelierPile.Sorte.Formulaire, brouillonId = id });
            Afficher(true);
        }

        /// <summary>
        /// Prépare l'envoi neuf depuis l'idée servie pour le dossier ; sans elle,
        /// le genre, l'emplacement, le palier, le vœu et le nom privé sont repris
        /// du dossier.
        /// </summary>
        string PreparerLaReprise(UI2Creation.Dossier d)
        {
            // A served idea's draft content is taken whole. Without one, each field is rebuilt
            // from the dossier snapshot and its stored values.
            var contenu = new UI2CreationContrat.ContenuDeBrouillon();
            UI2CreationContrat.Idee idee;
            if (d.Identifiant.Length > 0 && UI2Creation.IdeeConnue(d.Identifiant, out idee)
                && idee.servie)
            {
                contenu = idee.contenu;
            }
            else
            {
                contenu.genreServi = d.instantane.servi;
                contenu.genre = d.instantane.genre;
                contenu.emplacement = d.instantane.emplacement;
                // The tier is stored as a letter from UI2Creation.Lettre, alongside its display
                // name.
                contenu.tier = UI2Creation.Lettre(d.Palier);
                contenu.nomDuTier = UI2AtelierPresentation.NomDuPalier(d);
                contenu.idee = d.voeu ?? string.Empty;
                contenu.nomPrive = d.nomPrive ?? string.Empty;
            }
            // The new draft becomes the current one before ReinitialiserLEnvoi runs, and its id is
            // what the caller pushes on the stack.
            brouillonCourant = UI2Creation.NouveauBrouillon(contenu, d.Identifiant);
            ReinitialiserLEnvoi();
            return brouillonCourant.id;
        }

        // ---- Panneau de dossier : identité, palier, histoire, renommage -------------

        void OuvrirLeDossierCourant()
        {
            // Does nothing without a top dossier or a panel root, or if the panel is already open.
            if (DossierDuSommet() == null || panneauDossier.racine == null
                || SurfaceOuverte(panneauDossier.racine)) return;
            // Clearing histoireDemandee lets each opening of the panel request the history once.
            histoireDemandee = false;
            OuvrirUneSurface(panneauDossier.racine);
            PoserLeDossier();
            // Focus is set after PoserLeDossier, so the buttons it shows or hides are settled
            // before the first target is picked.
            Focaliser(FocusInitialDuDossier());
        }

        Selectable FocusInitialDuDossier()
        {
            return Sel(panneauDossier.afficherLaSuite) ?? Sel(panneauDossier.renommer)
                ?? Sel(panneauDossier.annulerDemande) ?? Sel(panneauDossier.fermer);
        }

        /// <summary>
        /// Redraws the whole folder panel for the top dossier. It is also the callback target of
        /// the history reads, so it must stay safe to call repeatedly.
        /// </summary>
        void PoserLeDossier()
        {
            var d = DossierDuSommet();
            if (d == null) return;
            var langue = UI2Strings.CurrentLanguageCode();
            Ecrire(panneauDossier.nom, UI2AtelierPresentation.TitreDuDossier(d, langue));

            // Le résumé reprend ce qu'une carte sait déjà de l'ouvrage, pour ne pas l'ouvrir juste
            // en apprendre le genre.
            var genreSujet = d.Sujet == UI2Creation.Sujet.Creature;
            var resume = Texte(UI2AtelierPresentation.TermeDuGenre(genreSujet));
            var emplacement = d.instantane.servi
                ? UI2AtelierPresentation.TermeDeLEmplacement(d.instantane.emplacement) : string.Empty;
            if (!genreSujet && emplacement.Length > 0)
                resume = Format("ui2_at_point_median", resume, Texte(emplacement));
            resume = Format("ui2_at_point_median", resume,
                UI2AtelierPresentation.NomDuPalier(d).ToUpperInvariant());
            Ecrire(panneauDossier.resume, resume);

            PoserLeDessinChoisi(panneauDossier.dessin, panneauDossier.vignetteGlyphe, null, null, null, d);

            Ecrire(panneauDossier.histoireTitre, Texte("ui2_at_histoire"));
            PoserLHistoire(d);

            // && binds tighter than ||. Renaming is offered when the snapshot has an open name
            // action, or, before the atelier contract is served, whenever the snapshot is served.
            var renommage = d.instantane.ActionOuverte("name")
                || !UI2Creation.ContratDeLAtelierServi && d.instantane.servi;
            Activer(panneauDossier.renommer, renommage);

            var annulation = d.instantane.ActionOuverte("cancel");
            Activer(panneauDossier.annulerDemande, annulation);
            // Cancellation stays visible while an action is in flight, but it cannot be used until
            // that action ends.
            if (panneauDossier.annulerDemande != null)
                panneauDossier.annulerDemande.SetUsable(annulation && !d.ActionEnVol);

            var focus = new List<Selectable>
            {
                Sel(panneauDossier.afficherLaSuite),
                Sel(panneauDossier.renommer),
                Sel(panneauDossier.annulerDemande),
                Sel(panneauDossier.fermer),
            };
            Chainer(focus, false);
            // The text close button and the close cross are linked as focus neighbours.
            Voisins(Sel(panneauDossier.fermer), Sel(panneauDossier.fermerCroix), false);
        }

        /// <summary>
        /// L'histoire du dossier, demandée une seule fois à l'ouverture : chaque
        /// jalon est pris dans la réserve et posé à la suite, et l'entrée vers la
        /// suite n'est offerte que s'il reste un curseur.
        /// </summary>
        void PoserLHistoire(UI2Creation.Dossier d)
        {
            // Milestones placed by an earlier draw go back to the pool first, so redraws do not
            // stack duplicates.
            RendreLesJalons();

            UI2CreationContrat.Histoire historique;
            // History counts as known only when the cache has it and it is marked served.
            var histoire = d.Identifiant.Length > 0
                && UI2Creation.HistoireConnue(d.Identifiant, out historique)
                && historique.servie;
            // At most one request per panel opening. The callback redraws the panel only if it is
            // still open, and that redraw reads the cache again.
            if (!histoire && !histoireDemandee && UI2Creation.ContratDeLAtelierServi
                && d.Identifiant.Length > 0)
            {
                histoireDemandee = true;
                UI2Creation.LireLHistoire(d, false, ok =>
                {
                    if (IsOpen && SurfaceOuverte(panneauDossier.racine)) PoserLeDossier();
                });
            }
            // The && chain can skip HistoireConnue, so historique is given a value on both paths
            // before its fields are read.
            if (!histoire) historique = default;
            else UI2Creation.HistoireConnue(d.Identifiant, out historique);
            var avecJalons = histoire && historique.jalons != null && historique.jalons.Length > 0;

            Activer(panneauDossier.histoireIndisponible, !avecJalons);
            Ecrire(panneauDossier.histoireIndisponible, Texte("ui2_at_histoire_indisponible"));
            // Show more appears only when there are milestones and the history gives a non-empty
            // next cursor.
            Activer(panneauDossier.afficherLaSuite, avecJalons
                && !string.IsNullOrEmpty(historique.curseurSuivant));

            // Without milestones, a template or a container, nothing is placed. The unavailable
            // line shown above stays in place.
            if (!avecJalons || panneauDossier.jalonModele == null || panneauDossier.histoire == null)
                return;

            var langue = UI2Strings.CurrentLanguageCode();
            var maintenant = MaintenantLocal();
            var horloge = Glyphe("Clock");
            for (int i = 0; i < historique.jalons.Length; i++)
            {
                // Each milestone takes an object from the pool, built from the template under the
                // history container. An object without a UI2JalonDAtelier is returned at once and
                // its milestone skipped.
                var reserve = reserveDesJalons.Prendre(panneauDossier.jalonModele,
                    panneauDossier.histoire, out _);
                var jalon = reserve.GetComponent<UI2JalonDAtelier>();
                if (jalon == null)
                {
                    reserveDesJalons.Rendre(reserve);
                    continue;
                }
                reserve.SetActive(true);
                // Au bout de la liste, dans l'ordre des jalons.
                reserve.transform.SetAsLastSibling();
                if (jalon.glyphe != null && horloge != null) jalon.glyphe.sprite = horloge;
                var jm = historique.jalons[i];
                jalon.Poser(TexteDuJalon(jm),
                    jm.dateServie ? UI2AtelierPresentation.Date(jm.date, langue, maintenant) : string.Empty);
                jalonsPoses.Add(jalon);
            }
            // The template is kept inactive after the loop.
            panneauDossier.jalonModele.SetActive(false);

            // The show-more entry is moved after the milestones, so it stays at the bottom of the
            // list.
            if (panneauDossier.afficherLaSuite != null)
                panneauDossier.afficherLaSuite.transform.SetAsLastSibling();
        }

        /// <summary>L'étape dans les mots de l'atelier ; chaque nombre vient du jalon,
        /// jamais d'un compte tenu ici.</summary>
        static string TexteDuJalon(UI2CreationContrat.Jalon j)
        {
            // Known codes map to fixed terms. Any unknown code falls to the generic step term.
            switch (j.code)
            {
                case "request_received": return Texte("ui2_at_h_demande_recue");
                // Indexes are clamped at zero and then shown 1-based. An index of -1 or 0 shows 1,
                // and 2 shows 3.
                case "set_received": return Format("ui2_at_h_serie_recue",
                    (Mathf.Max(0, j.indexDeSerie) + 1).ToString());
                case "new_set_requested": return Texte("ui2_at_h_nouvelle_serie");
                case "drawing_chosen": return Format("ui2_at_h_dessin_choisi",
                    (Mathf.Max(0, j.indexDeSerie) + 1).ToString(),
                    (Mathf.Max(0, j.numeroDeCandidat) + 1).ToString());
                case "under_review": return Texte("ui2_at_etat_examen");
                case "approval_requested": return Texte("ui2_at_etat_avis");
                case "approval_accepted": return Texte("ui2_at_h_accord");
                case "delivered": return Texte("ui2_at_etat_livree");
                case "cancelled": return Texte("ui2_at_etat_annulee");
                case "expired": return Texte("ui2_at_etat_choix_expire");
                // A failure is told apart by its reason: owner declined, owner approval expired,
                // or any other failure.
                case "failed": return Texte(
                    j.motif == "creation_owner_declined"
                        ? "ui2_at_etat_refusee"
                        : j.motif == "creation_owner_approval_expired"
                            ? "ui2_at_etat_avis_expire" : "ui2_at_etat_echec");
                case "removed": return Texte("ui2_at_etat_retiree");
                default: return Texte("ui2_at_h_etape");
            }
        }

        void LireLaSuiteDeLHistoire()
        {
            var d = DossierDuSommet();
            if (d == null) return;
            // Asks for the following part of the history by passing true, unlike the first read at
            // opening. The panel is redrawn only if it is still open.
            UI2Creation.LireLHistoire(d, true, ok =>
            {
                if (IsOpen && SurfaceOuverte(panneauDossier.racine)) PoserLeDossier();
            });
        }

        void RendreLesJalons()
        {
            // Null entries are skipped, so only live objects go back to the pool. The list is then
            // emptied for the next draw.
            for (int i = 0; i < jalonsPoses.Count; i++)
                if (jalonsPoses[i] != null) reserveDesJalons.Rendre(jalonsPoses[i].gameObject);
            jalonsPoses.Clear();
        }

        /// <summary>
        /// Opens the rename surface prefilled with the dossier's current title.
        /// </summary>
        void OuvrirLeRenommage()
        {
            var d = DossierDuSommet();
            if (d == null || renommer.racine == null) return;
            OuvrirUneSurface(renommer.racine);

            if (renommer.champ != null)
            {
                // 24 is also the limit checked by the counter and by the save, so the three must
                // change together.
                renommer.champ.characterLimit = 24;
                // The field is filled without firing its change listeners.
                renommer.champ.SetTextWithoutNotify(
                    UI2AtelierPresentation.TitreDuDossier(d, UI2Strings.CurrentLanguageCode()));
            }
            Ecrire(renommer.titre, Texte("ui2_at_renommer"));
            // Any refusal reason from an earlier attempt is hidden on opening.
            Activer(renommer.raison, false);
            PoserLeCompteurDuNom();

            var focus = new List<Selectable> { renommer.champ, Sel(renommer.annuler), Sel(renommer.enregistrer) };
            Chainer(focus, false);
            Voisins(Sel(renommer.annuler), Sel(renommer.enregistrer), true);
            Focaliser(renommer.champ);
        }

        void PoserLeCompteurDuNom()
        {
            if (renommer.champ == null) return;
            // Length is counted after trimming, so "  ab  " counts 2. Save is usable only for 1 to
            // 24 trimmed characters while no rename is in flight.
            var texte = (renommer.champ.text ?? string.Empty).Trim();
            Ecrire(renommer.compteur, UI2Strings.Format("ui2_at_idee_compteur",
                UI2Strings.CurrentLanguageCode(), "{0} / {1}",
                texte.Length.ToString(), 24.ToString()));
            if (renommer.enregistrer != null)
                renommer.enregistrer.SetUsable(!renommageEnVol && texte.Length > 0
                    && texte.Length <= 24);
        }

        void EnregistrerLeNom()
        {
            var d = DossierDuSommet();
            // Does nothing while a rename is still in flight, which prevents overlapping requests.
            if (d == null || renommer.champ == null || renommageEnVol) return;
            var nom = (renommer.champ.text ?? string.Empty).Trim();
            if (nom.Length == 0 || nom.Length > 24) return;

            // The dossier and its previous private name are kept so that SuivreLeRenommage can
            // restore the name on refusal.
            renommageDossier = d;
            renommageAncienNom = d.nomPrive ?? string.Empty;
            // When Renommer returns false, the generic name refusal is shown and nothing stays
            // pending.
            if (!UI2Creation.Renommer(d, nom))
            {
                MontrerLeRefusDuNom("ui2_at_refus_nom");
                return;
            }
            if (!d.ActionEnVol)
            {
                // Aucune commande n'est partie : on n'attend pas un message
                // qui ne viendra pas.
                d.nomPrive = renommageAncienNom;
                MontrerLeRefusDuNom("ui2_at_refus_technique");
                return;
            }
            // Marking the rename in flight before refreshing the counter disables the save button
            // until the answer arrives.
            renommageEnVol = true;
            PoserLeCompteurDuNom();
        }

        /// <summary>Tant qu'un renommage attend sa réponse, rien ne bouge. Un
        /// accepté ferme la surface ; un refus remet le nom d'avant.</summary>
        void SuivreLeRenommage()
        {
            // Stays idle until the dossier's action is no longer in flight. It then clears the
            // flag exactly once.
            if (!renommageEnVol || renommageDossier == null || renommageDossier.ActionEnVol) return;
            renommageEnVol = false;
            // A stored refusal, a conflict or a recoverable error state all count as failure. Each
            // of them restores the earlier name.
            if (renommageDossier.dernierRefus.Length > 0 || renommageDossier.conflit
                || UI2Creation.Etat == UI2Creation.EtatDuModele.ErreurRecuperable)
            {
                renommageDossier.nomPrive = renommageAncienNom;
                // A known refusal code gives its own term. Otherwise the technical refusal term is
                // shown.
                MontrerLeRefusDuNom(renommageDossier.dernierRefus.Length > 0
                    ? UI2AtelierPresentation.TermeDuRefusDeCommande(renommageDossier.dernierRefus)
                    : "ui2_at_refus_technique");
                return;
            }
            // On success the dossier reference is dropped, and the surface is closed only if it is
            // still open.
            renommageDossier = null;
            // La surface s'efface, l'écran reste : le focus retombe dans l'atelier.
            if (SurfaceOuverte(renommer.racine)) FermerLaSurfaceDuSommet(true);
        }

        void MontrerLeRefusDuNom(string terme)
        {
            // The reason line is shown with the given term. The counter is refreshed so the save
            // button reflects the cleared in-flight flag.
            Activer(renommer.raison, true);
            Ecrire(renommer.raison, Texte(terme));
            PoserLeCompteurDuNom();
        }

        void DemanderLAnnulation()
        {
            var d = DossierDuSommet();
            // Requests are accepted only when the snapshot offers an open cancel action.
            if (d == null || !d.instantane.ActionOuverte("cancel")) return;
            // En attente du choix, le message dit d'abord qu'aucun dessin ne suivra.
            var message = d.instantane.phase == UI2CreationContrat.Phase.AttenteDuChoix
                ? Texte("ui2_at_aucun_dessin_ensuite") + "\n" + Texte("ui2_at_demande_close_jeton")
                : Texte("ui2_at_demande_close_jeton");
            // The dossier is captured in a local so the confirmation callback acts on this one,
            // whatever is on top when it runs.
            var cible = d;
            // Confirming abandons the dossier and, if the screen is still open, closes every
            // surface and redraws. A false return means no modal was shown, so nothing is
            // cancelled and a warning is logged.
            if (!UI2ConfirmModal.DemanderAvecTexte("ui2_at_annuler_titre", message,
                    "ui2_at_confirmer_annulation", "ui2_at_annuler", () =>
                    {
                        Debug.Log("[BBBUI2] UI2_ATELIER annuler creation=" + cible.Identifiant);
                        UI2Creation.AbandonnerLeDossier(cible);
                        if (IsOpen) { FermerToutesLesSurfaces(false); Afficher(false); }
                    }))
            {
                Debug.LogWarning("[BBBUI2] UI2_ATELIER annuler consequence=renonce-modale-de-confirmation-absente");
            }
        }

        // ---- Prépeinte : l'atelier est construit sous la table ------------------

        protected override bool SeCacheHorsDeLAffichage { get { return PreparationSousLaCache; } }

        /// <summary>Les pièces de l'atelier font une étape de pose de plus.</summary>
        protected override int EtapesDePoseDeLEcran { get { return 1; } }

        /// <summary>
        /// The single extra placement step carries this one name.
        /// </summary>
        protected override string NomDeLEtapeDePose(int etape) { return "pieces"; }

        /// <summary>Avance la préparation des pièces, unité par unité.</summary>
        protected override bool JouerUneEtapeDePose(int etape)
        {
            // Drives the piece enumerator below through AvancerLesUnites.
            return AvancerLesUnites(PiecesSousLaCache, 4d);
        }

        public int PiecesPrealumees { get; private set; }

        /// <summary>
        /// The initial capacity matches the twelve candidates. Null pieces are skipped, so the list
        /// can be shorter.
        /// </summary>
        List<GameObject> PiecesEteintes()
        {
            var pieces = new List<GameObject>(12);
            Ajouter(pieces, formulaire.racine);
            Ajouter(pieces, aide.racine);
            Ajouter(pieces, recu.racine);
            Ajouter(pieces, suivi.racine);
            Ajouter(pieces, dessins.racine);
            Ajouter(pieces, vitrine.racine);
            Ajouter(pieces, issue.racine);
            Ajouter(pieces, inspection.racine);
            Ajouter(pieces, panneauDossier.racine);
            Ajouter(pieces, renommer.racine);
            Ajouter(pieces, conflit.racine);
            Ajouter(pieces, boutonDossier);
            return pieces;
        }

        /// <summary>
        /// Overload for components: the owning game object is added.
        /// </summary>
        static void Ajouter(List<GameObject> pieces, Component piece)
        {
            if (piece != null) pieces.Add(piece.gameObject);
        }

        static void Ajouter(List<GameObject> pieces, GameObject piece)
        {
            if (piece != null) pieces.Add(piece);
        }

        /// <summary>
        /// Chaque pièce éteinte est préalumée à son tour.
        /// </summary>
        System.Collections.Generic.IEnumerable<bool> PiecesSousLaCache()
        {
            // Chains each piece's PrealumerUnePiece sequence into one, passing every yielded value
            // through in piece order.
            var pieces = PiecesEteintes();
            for (int i = 0; i < pieces.Count; i++)
                foreach (var fait in PrealumerUnePiece(pieces[i])) yield return fait;
        }
    }
}
