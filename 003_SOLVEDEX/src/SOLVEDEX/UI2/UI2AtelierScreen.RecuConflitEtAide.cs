/*
 * Runs the receipt page, the two-versions conflict page and the tier help overlay of the workshop
 * screen. A send starts in ReserverEtEnvoyer, goes out through EnvoyerMaintenant and comes back
 * through SurResultatDEnvoi. Both write the shared fields envoiProvisoire, refusDEnvoi,
 * attenteDuRefus and refusCertain, which PoserLEtatDuRecu reads to redraw the receipt. The
 * conflict page shows the device and account versions, and ReprendreLaVersion resolves them before
 * returning to the form on the page stack. The help overlay fills one column per tier and can swap
 * the columns for a single detail card, tracked by ficheDe; closing folds that card before the
 * overlay. Keyboard chains are rebuilt after every change in which controls are visible.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2AtelierScreen : UI2MenuBase
    {
        /// <summary>
        /// Builds a one-line summary: "genre · palier", or "genre · slot · palier" for an accessory
        /// with a slot term. For example, an accessory with a non-empty slot becomes "G · S · P",
        /// with the tier name upper-cased.
        /// </summary>
        static string ResumeDuContenu(UI2CreationContrat.ContenuDeBrouillon c)
        {
            // Langue prise au moment du rendu du bandeau, comme tous les autres rendus de la page.
            var langue = UI2Strings.CurrentLanguageCode();
            // True for creatures and also when the genre has not been set yet, so an unset genre
            // is summarised with the creature term.
            var genreAffiche = !c.genreServi || c.genre == UI2CreationContrat.Genre.Creature;
            var genre = UI2Strings.Resolve(UI2AtelierPresentation.TermeDuGenre(genreAffiche), langue, string.Empty);
            var emplacement = UI2AtelierPresentation.TermeDeLEmplacement(c.emplacement);
            // The slot is inserted only on the accessory path, and only when its term key is
            // non-empty.
            if (!genreAffiche && emplacement.Length > 0)
                genre = UI2Strings.Format("ui2_at_point_median", langue, "{0} · {1}", genre, UI2Strings.Resolve(emplacement, langue, string.Empty));
            var palier = NomServiDuPalier(PalierDuContenu(c)).ToUpperInvariant();
            // Le résumé garde sa place calme : genre / emplacement · palier.
            return UI2Strings.Format("ui2_at_point_median", langue, "{0} · {1}", genre, palier);
        }

        /// <summary>
        /// A send counts as in progress in three cases: the provisional record has an action in
        /// flight or is resuming; a save must be acknowledged before sending; or the draft's send
        /// was deferred. The receipt, the focus choice and ReserverEtEnvoyer all gate on this.
        /// </summary>
        bool EnvoiEnCours()
        {
            return (envoiProvisoire != null && (envoiProvisoire.ActionEnVol || envoiProvisoire.repriseEnCours))
                || envoiAttendLAck
                || (brouillonCourant != null && brouillonCourant.EnvoiDiffere);
        }

        void PoserLEtatDuRecu()
        {
            var b = brouillonCourant;
            if (b == null) return;

            // Exactly one of the three blocks (in progress, refused, ready to send) is activated.
            var enCours = EnvoiEnCours();
            // An in-progress send hides any earlier refusal code without clearing it.
            var refus = !enCours && refusDEnvoi.Length > 0;
            Activer(recu.blocEnCours, enCours);
            Activer(recu.blocRefus, refus);
            Activer(recu.blocEnvoi, !enCours && !refus);

            var palier = PalierDuContenu(b.contenu);
            var nom = NomServiDuPalier(palier).ToUpperInvariant();
            Ecrire(recu.seraReserve, Format("ui2_at_sera_reserve", nom));
            Ecrire(recu.ideeFigee, Texte("ui2_at_idee_figee"));
            // Projects the counts after this send: one token fewer, floored at zero, and one
            // reservation more. For example, 3 available and 1 reserved shows 2 and 2, while 0
            // available still shows 0.
            var disponibles = Math.Max(0, UI2Creation.JetonsDisponibles(palier) - 1);
            var reserves = UI2Creation.ReservationsActives(palier) + 1;
            Ecrire(recu.apresDisponibles, Format("ui2_at_disponibles", disponibles.ToString()));
            Ecrire(recu.apresReserves, Format("ui2_at_reserves", reserves.ToString()));

            // Sending is usable only when neither the global reason nor the tier reason returns a
            // non-empty string.
            if (recu.envoyer != null)
                recu.envoyer.SetUsable(RaisonGlobaleDEnvoi().Length == 0 && RaisonDuPalier(palier).Length == 0);

            if (enCours)
            {
                Ecrire(recu.enCoursTexte,
                    (b.EnvoiDiffere
                        ? Texte("ui2_at_envoi_differe")
                        : Texte("ui2_at_meme_envoi")) + "\n" + Texte("ui2_at_texte_conserve"));
                // A deferred send has nothing to verify, so the verify control is shown only for a
                // live send.
                Activer(recu.verifier, !b.EnvoiDiffere);
            }
            if (refus)
            {
                var terme = TermeDuRefusAffiche(out var suite, out var certain);
                Ecrire(recu.refusTitre, Texte(terme));
                Ecrire(recu.refusTexte,
                    Texte(refusCertain && certain
                        ? "ui2_at_texte_conserve_sans_jeton"
                        : "ui2_at_texte_conserve"));
                Activer(recu.compte, suite == UI2AtelierPresentation.SuiteDuRefus.Compte);
                // Help is offered for balance and reservation-limit refusals, matching both the
                // server codes and the local ui2_at_ keys.
                Activer(recu.aideRecu, refusDEnvoi == "creation_insufficient_balance"
                    || refusDEnvoi == "ui2_at_solde_insuffisant"
                    || refusDEnvoi == "creation_active_reservation_limit_reached"
                    || refusDEnvoi == "ui2_at_deux_reservations");
            }
            // Runs last, so the chain is built after the blocks above have been shown or hidden.
            ChainerLeRecu();
        }

        string TermeDuRefusAffiche(out UI2AtelierPresentation.SuiteDuRefus suite, out bool certain)
        {
            // Codes set locally already carry a ui2_at_ string key. They are returned as is and
            // counted as certain, and only the two account codes lead to the account follow-up.
            if (refusDEnvoi.StartsWith("ui2_at_", StringComparison.Ordinal))
            {
                suite = refusDEnvoi == "ui2_at_refus_compte" || refusDEnvoi == "ui2_at_refus_compte_bloque"
                    ? UI2AtelierPresentation.SuiteDuRefus.Compte
                    : UI2AtelierPresentation.SuiteDuRefus.Modifier;
                certain = true;
                return refusDEnvoi;
            }
            var terme = UI2AtelierPresentation.TermeDuRefusDEnvoi(refusDEnvoi, out suite, out certain);
            // For workshop-unavailable, the displayed term is replaced by one built from the wait
            // value that came with the refusal.
            if (refusDEnvoi == "creation_workshop_unavailable")
                terme = UI2AtelierPresentation.TermeDeLAtelierIndisponible(attenteDuRefus);
            return terme;
        }

        // Le clavier suit l'ordre visuel : revoir d'abord, ses deux issues ensuite, la carte seule.
        void ChainerLeRecu()
        {
            // Order follows the layout. The name field is listed only while it is active in the
            // hierarchy; otherwise its slot holds null.
            var ordre = new List<Selectable>
            {
                Sel(recu.modifier),
                recu.nom != null && recu.nom.gameObject.activeInHierarchy ? recu.nom : null,
                Sel(recu.aideRecu),
                Sel(recu.compte),
                Sel(recu.envoyer),
                Sel(recu.verifier),
            };
            Chainer(ordre, false);
            CoudreAuCadre(ordre);
        }

        Selectable FocusInitialDuRecu()
        {
            // During a send, focus goes to verify, falling back to modify when Sel returns null.
            if (EnvoiEnCours()) return Sel(recu.verifier) ?? Sel(recu.modifier);
            return Sel(recu.modifier);
        }

        void ReserverEtEnvoyer()
        {
            var b = brouillonCourant;
            // Ignored without a draft or while a send is in progress, so repeated presses do not
            // start a second request.
            if (b == null || EnvoiEnCours()) return;
            // Clearing first means the conflict refusal below replaces any earlier refusal rather
            // than sitting beside it.
            refusDEnvoi = string.Empty;

            // The conflict and unsaved-change checks apply only when the workshop contract is
            // served; otherwise the send goes out directly.
            if (UI2Creation.ContratDeLAtelierServi)
            {
                // Deux versions : pas d'envoi, pas de jeton, avant et après l'ouverture d'une branche.
                if (b.EnConflit)
                {
                    // A local key, so TermeDuRefusAffiche returns it as is with the "modify"
                    // follow-up.
                    refusDEnvoi = "ui2_at_deux_versions";
                    PoserLEtatDuRecu();
                    PoserLEnTete(pile.Sommet, pagePosee);
                    OuvrirLeConflitSiBesoin();
                    return;
                }
                // Une phrase changée depuis le dernier enregistrement part d'abord ;
                // l'envoi attend son acquittement.
                if (b.Modifie)
                {
                    // The pending-save value is set to -1 before the immediate save below.
                    sauvegardeDue = -1f;
                    UI2Creation.SauverLeBrouillon(b);
                    // Makes EnvoiEnCours report true, so the receipt shows the in-progress block
                    // and further presses are ignored; the request itself is not sent here.
                    envoiAttendLAck = true;
                    PoserLEtatDuRecu();
                    PoserLEnTete(pile.Sommet, pagePosee);
                    return;
                }
            }
            EnvoyerMaintenant();
        }

        /// <summary>
        /// Builds the request from the draft content. Only the accessory genre maps to the
        /// accessory subject; creatures and an unset genre map to creature. The idea is trimmed,
        /// and null text becomes empty.
        /// </summary>
        void EnvoyerMaintenant()
        {
            var b = brouillonCourant;
            if (b == null) return;
            var c = b.contenu;
            var envoi = new UI2Creation.Demande
            {
                sujet = c.genre == UI2CreationContrat.Genre.Accessoire
                    ? UI2Creation.Sujet.Accessoire : UI2Creation.Sujet.Creature,
                categorie = UI2CreationContrat.CategorieDeLEmplacement(c.emplacement),
                palier = PalierDuContenu(c),
                idee = c.idee?.Trim() ?? string.Empty,
                nomPrive = c.nomPrive ?? string.Empty,
            };
            // The callback is bound to this draft, not to whatever brouillonCourant holds when the
            // result arrives.
            var portée = b;
            UI2Creation.EnvoyerLaDemande(b, envoi, resultat => SurResultatDEnvoi(portée, resultat));
            var dossiers = UI2Creation.Dossiers;
            // Le dossier provisoire n'est que le dernier provisoire en vol dans la liste locale.
            envoiProvisoire = null;
            // Scans from the end and keeps the last non-served record with an action in flight,
            // leaving null when none matches.
            for (var i = dossiers.Count - 1; i >= 0; i--)
            {
                var candidat = dossiers[i];
                if (candidat.instantane.servi || !candidat.ActionEnVol) continue;
                envoiProvisoire = candidat;
                break;
            }
            // The receipt is redrawn only if it is the page on screen; the result handler redraws
            // it again later.
            if (pagePosee == PagePosee.Recu)
            {
                PoserLEtatDuRecu();
                PoserLEnTete(pile.Sommet, pagePosee);
                Focaliser(FocusInitialDuRecu());
            }
        }

        /// <summary>
        /// Each outcome rewrites the shared send fields. Only an admitted send returns early; every
        /// other outcome falls through to the receipt redraw.
        /// </summary>
        void SurResultatDEnvoi(UI2Creation.Brouillon brouillon, UI2Creation.ResultatDEnvoi resultat)
        {
            switch (resultat.issue)
            {
                case UI2Creation.IssueDEnvoi.Admise:
                    envoiProvisoire = null;
                    refusDEnvoi = string.Empty;
                    // The draft is dropped only if it is still the current one, so a result for an
                    // older draft leaves a newer one in place.
                    if (brouillonCourant == brouillon) brouillonCourant = null;
                    // The receipt entry is swapped for the dossier only when the screen is open
                    // and the top of the stack is the receipt for this same draft id.
                    if (resultat.dossier != null && IsOpen && pile.Sommet != null
                        && pile.Sommet.sorte == UI2AtelierPile.Sorte.Recu
                        && string.Equals(pile.Sommet.brouillonId, brouillon.id, StringComparison.Ordinal))
                    {
                        pile.RemplacerLaDemandeParLeDossier(resultat.dossier.Identifiant,
                            UI2AtelierPresentation.TitreDuDossier(resultat.dossier, UI2Strings.CurrentLanguageCode()));
                        Afficher(true);
                    }
                    return;
                case UI2Creation.IssueDEnvoi.Inconnue:
                    // Réponse perdue : le dossier résiste sous sa clef ; la vérification le rend consultable.
                    envoiProvisoire = resultat.dossier;
                    break;
                case UI2Creation.IssueDEnvoi.Differee:
                    // Reporté : ni dossier ni jeton, le texte est rendu à l'auteur.
                    envoiProvisoire = null;
                    refusDEnvoi = string.Empty;
                    attenteDuRefus = string.Empty;
                    refusCertain = false;
                    break;
                default:
                    envoiProvisoire = null;
                    // Any other outcome is a refusal: the server code becomes refusDEnvoi, with
                    // null stored as empty, and it is marked certain for the no-token wording.
                    refusDEnvoi = resultat.code ?? string.Empty;
                    attenteDuRefus = resultat.attenteServie ?? string.Empty;
                    refusCertain = true;
                    break;
            }
            // The redraw is skipped when the screen is closed or another page is shown; the fields
            // stay set for the next redraw.
            if (IsOpen && pagePosee == PagePosee.Recu)
            {
                PoserLEtatDuRecu();
                PoserLEnTete(pile.Sommet, pagePosee);
                Focaliser(FocusInitialDuRecu());
            }
        }

        void VerifierLEnvoi()
        {
            var b = brouillonCourant;
            // The draft is captured at call time, and the result goes through the same handler as
            // a first send.
            UI2Creation.VerifierLEnvoi(envoiProvisoire, b,
                resultat => SurResultatDEnvoi(b, resultat));
        }

        // La page s'ouvre sur le dossier déjà engagé sous cette clef.
        void OuvrirLEnvoiEnCours(string clef)
        {
            // Takes the first draft whose served send key equals the key, compared ordinally.
            UI2Creation.Brouillon brouillon = null;
            var brouillons = UI2Creation.Brouillons;
            for (var i = 0; i < brouillons.Count && brouillon == null; i++)
                if (brouillons[i].envoi.servi && string.Equals(brouillons[i].envoi.cle, clef, StringComparison.Ordinal))
                    brouillon = brouillons[i];
            UI2Creation.Dossier provisoire = null;
            var dossiers = UI2Creation.Dossiers;
            // Takes the first non-served record whose resume key equals the key.
            for (var i = 0; i < dossiers.Count && provisoire == null; i++)
                if (!dossiers[i].instantane.servi && string.Equals(dossiers[i].clefDeReprise, clef, StringComparison.Ordinal))
                    provisoire = dossiers[i];
            // Without a matching draft, a new one is created in the send state under the same key.
            // It is seeded from the record's subject, tier letter, wish and private name when one
            // exists, and is empty otherwise.
            if (brouillon == null)
            {
                // La clef admise survit à la page fermée : la vérification rouvre le même dossier.
                var contenu = new UI2CreationContrat.ContenuDeBrouillon();
                if (provisoire != null)
                {
                    contenu.genreServi = true;
                    contenu.genre = provisoire.sujetDemande == UI2Creation.Sujet.Accessoire
                        ? UI2CreationContrat.Genre.Accessoire : UI2CreationContrat.Genre.Creature;
                    contenu.tier = UI2Creation.Lettre(provisoire.palierDemande);
                    contenu.idee = provisoire.voeu;
                    contenu.nomPrive = provisoire.nomPrive;
                }
                brouillon = UI2Creation.NouveauBrouillon(contenu, string.Empty);
                brouillon.etat = UI2CreationContrat.EtatDeBrouillon.Envoi;
                brouillon.envoi = new UI2CreationContrat.EnvoiDeBrouillon { servi = true, cle = clef };
            }
            brouillonCourant = brouillon;
            ReinitialiserLEnvoi();
            // With no matching record, a placeholder carrying only the key and repriseEnCours =
            // true is used, which alone makes EnvoiEnCours true.
            envoiProvisoire = provisoire ?? new UI2Creation.Dossier { clefDeReprise = clef, repriseEnCours = true };
            // The receipt is pushed onto the stack rather than replacing the top.
            pile.Empiler(new UI2AtelierPile.Entree { sorte = UI2AtelierPile.Sorte.Recu, brouillonId = brouillon.id });
            Afficher(true);
        }

        void OuvrirLeCompte()
        {
            // Opens the account screen only when a menu under that name is registered; otherwise
            // nothing happens.
            if (UI2Menus.Has("UI2AccountScreen")) UI2Menus.Open("UI2AccountScreen");
        }

        void PoserLeConflit(UI2AtelierPile.Entree entree, bool nouvellePage)
        {
            var brouillon = BrouillonDeLEntree(entree);
            if (brouillon == null) return;
            // La version de l'appareil est d'office celle du brouillon local : l'ouvrir ne choisit rien.
            if (nouvellePage) versionDeLAppareilChoisie = true;
            var langue = UI2Strings.CurrentLanguageCode();
            var maintenant = MaintenantLocal();
            // An open served branch supplies the device side. The account side is then the
            // acknowledged content, because the stored account version is used only without a
            // branch.
            var branche = brouillon.branche.servie && brouillon.branche.ouverte;
            var contenuAppareil = branche ? brouillon.branche.contenu : brouillon.contenu;
            // Records which branch revision was shown, or 0 when there is no branch.
            brouillon.revisionDeBrancheVue = branche ? brouillon.branche.revision : 0;
            var contenuCompte = brouillon.versionDuCompte.rangee && !branche
                ? brouillon.versionDuCompte.contenu : brouillon.contenuAcquitte;
            PoserUneVersion(0, contenuAppareil,
                branche ? brouillon.branche.sauveeLe : DateTime.UtcNow, langue, maintenant);
            PoserUneVersion(1, contenuCompte,
                brouillon.versionDuCompte.rangee && !branche ? brouillon.versionDuCompte.sauveeLe : brouillon.sauveLe,
                langue, maintenant);
            Ecrire(conflit.etat, Texte(TermeDeLaResolution(brouillon.refusDeResolution)));
            // Marker 0 is the device version and marker 1 is the account version.
            Marquer(conflit.marques, versionDeLAppareilChoisie ? 0 : 1);
            var liste = new List<Selectable>
            {
                Sel(conflit.versionAppareil),
                Sel(conflit.versionCompte),
                Sel(conflit.reprendre),
                Sel(conflit.fermer),
            };
            Chainer(liste, false);
            CoudreAuCadre(liste);
            // Pairs the two version cards, and then close with resume, as neighbours on top of the
            // chain above.
            Voisins(Sel(conflit.versionAppareil), Sel(conflit.versionCompte), true);
            Voisins(Sel(conflit.fermer), Sel(conflit.reprendre), true);
        }

        // Le refus posé à un conflit ouvert s'exprime à sa place ; sans refus, les deux versions
        // sont conservées.
        public static string TermeDeLaResolution(string refus)
        {
            // Null is treated like empty. No refusal means both versions are kept, two codes have
            // their own wording, and any other code reads as "nothing changed".
            switch (refus ?? string.Empty)
            {
                case "":
                    return "ui2_at_versions_conservees";
                case "creation_draft_rate_limited":
                    return "ui2_at_resolution_un_instant";
                case "creation_draft_revision_conflict":
                    return "ui2_at_resolution_a_jour";
                default:
                    return "ui2_at_resolution_rien_change";
            }
        }

        /// <summary>
        /// Writes one version column at index i. An array too short for i passes null to Ecrire
        /// instead of indexing past the end.
        /// </summary>
        void PoserUneVersion(int i, UI2CreationContrat.ContenuDeBrouillon c, DateTime sauvee, string langue, DateTime maintenant)
        {
            // Le localtime est fait dans le rendu, langue au moment du rendu.
            var locale = sauvee.Kind == DateTimeKind.Utc ? sauvee.ToLocalTime() : sauvee;
            // The date text takes a reference point one year before now, followed by the local
            // time as HH:mm.
            Ecrire(i < conflit.dates.Length ? conflit.dates[i] : null, UI2AtelierPresentation.Date(sauvee, langue, maintenant.AddYears(-1)) + " · " + locale.ToString("HH:mm"));
            // A private name wins; otherwise a name is proposed from the idea text.
            var nom = !string.IsNullOrEmpty(c.nomPrive) ? c.nomPrive
                : UI2AtelierPresentation.NomPropose(c.idee);
            Ecrire(i < conflit.noms.Length ? conflit.noms[i] : null, nom);
            Ecrire(i < conflit.resumes.Length ? conflit.resumes[i] : null, ResumeDuContenu(c));
            Ecrire(i < conflit.idees.Length ? conflit.idees[i] : null, c.idee);
        }

        Selectable FocusInitialDuConflit()
        {
            return Sel(conflit.versionAppareil);
        }

        void ChoisirLaVersion(bool appareil)
        {
            versionDeLAppareilChoisie = appareil;
            Marquer(conflit.marques, appareil ? 0 : 1);
        }

        void ReprendreLaVersion()
        {
            var brouillon = brouillonCourant;
            if (brouillon == null) return;
            // The choice is read before the call, so a change made while resolution is pending
            // does not affect this request.
            var appareil = versionDeLAppareilChoisie;
            UI2Creation.ResoudreLeConflit(brouillon, appareil, ok =>
            {
                // The result is ignored if the screen closed or the conflict page is no longer on
                // top of the stack.
                if (!IsOpen || pile.Sommet == null || pile.Sommet.sorte != UI2AtelierPile.Sorte.Conflit) return;
                if (!ok)
                {
                    // Atelier servi : la résolution a échoué, le conflit reste ouvert.
                    if (UI2Creation.ContratDeLAtelierServi)
                    {
                        // Redraws the conflict page in place, with no new-page flag, so the user's
                        // choice stays marked.
                        Afficher(false);
                        return;
                    }
                    // Hors atelier servi la résolution est locale : la version choisie devient le contenu.
                    brouillon.contenu = appareil && brouillon.branche.servie && brouillon.branche.ouverte
                        ? brouillon.branche.contenu : brouillon.contenuAcquitte;
                }
                // Only used in the else branch: if the form sits directly below, popping returns
                // to it; otherwise the conflict entry is replaced by a form entry for this draft.
                var entree = new UI2AtelierPile.Entree { sorte = UI2AtelierPile.Sorte.Formulaire, brouillonId = brouillon.id };
                if (pile.Dessous != null && pile.Dessous.sorte == UI2AtelierPile.Sorte.Formulaire)
                    pile.Depiler(false);
                else
                    pile.RemplacerLeSommet(entree);
                Afficher(true);
            });
        }

        void OuvrirLeConflitSiBesoin()
        {
            var brouillon = brouillonCourant;
            // Deux versions ne s'ouvrent que depuis le formulaire ou le reçu.
            if (brouillon == null || !brouillon.EnConflit
                || (pagePosee != PagePosee.Formulaire && pagePosee != PagePosee.Recu)) return;
            // Stores the page focus before the conflict entry is pushed.
            MemoriserLeFocusDeLaPage();
            pile.Empiler(new UI2AtelierPile.Entree { sorte = UI2AtelierPile.Sorte.Conflit, brouillonId = brouillon.id });
            Afficher(true);
        }

        void OuvrirLAide()
        {
            // Does nothing when the overlay root is missing.
            if (aide.racine == null) return;
            OuvrirUneSurface(aide.racine);
            var langue = UI2Strings.CurrentLanguageCode();
            // With no draft, the creature examples are used.
            aideEnCreature = brouillonCourant == null || ExempleDeCreature(brouillonCourant.contenu);
            var creature = aideEnCreature;

            Ecrire(aide.principe, Texte("ui2_at_aide_principe"));
            // The soft ink colour is turned into a "#RRGGBB" string for the grid text.
            var encreDouce = "#" + ColorUtility.ToHtmlStringRGB(UI2Clair.EncreDouce);
            // One column per tier. Every target array is bounds-checked by index, so shorter
            // arrays simply leave later tiers without that element.
            for (var i = 0; i < UI2Creation.Paliers.Length; i++)
            {
                var palier = UI2Creation.Paliers[i];
                Ecrire(i < aide.noms.Length ? aide.noms[i] : null, NomServiDuPalier(palier).ToUpperInvariant());
                if (i < aide.jetonGlyphes.Length && aide.jetonGlyphes[i] != null)
                    aide.jetonGlyphes[i].color = CouleurDuPalier(palier);
                Ecrire(i < aide.accroches.Length ? aide.accroches[i] : null, UI2Strings.Resolve(UI2AtelierExemples.TermeDeLAccroche(palier, creature), langue, string.Empty));
                PoserLaGrille(i, palier, creature, langue, encreDouce);
                // The sprite is reassigned only when it differs from the example image.
                if (i < aide.exemples.Length && aide.exemples[i] != null
                    && aide.exemples[i].sprite != ImageDExemple(palier, creature))
                    aide.exemples[i].sprite = ImageDExemple(palier, creature);

                var nom = UI2Strings.Resolve(UI2AtelierExemples.TermeDuNom(palier, creature), langue, string.Empty);
                var demande = DemandeDeLExemple(palier, creature, langue);
                // "Par exemple :" vit dans son propre texte, gris comme toutes ses voisines.
                var nomEtiquette = i < aide.parExemple.Length ? aide.parExemple[i] : null;
                // The English pattern is the fallback when no localised format is found.
                Ecrire(nomEtiquette, UI2Strings.Format("ui2_at_par_exemple", langue, "For example: {0}", nom));
                // Sans étiquette, le nom précède la demande.
                Ecrire(i < aide.demandes.Length ? aide.demandes[i] : null,
                    nomEtiquette != null
                        ? demande
                        : "<b><i>" + nom + "</i></b>  " + demande);
            }
            Ecrire(aide.livraison, Texte("ui2_at_aide_livraison"));
            Ecrire(aide.qualite, Texte("ui2_at_aide_qualite"));

            // L'issue « obtenir » n'apparaît que si une destination existe ; sinon la source fermée
            // prend sa place.
            var destination = DestinationDObtention();
            // The obtain button and the closed-source text are mutually exclusive.
            var obtenir = destination != UI2TokenInfoModal.DestinationDObtention.Aucune;
            Activer(aide.obtenir, obtenir);
            // L'étiquette suit la destination : le compte dit « vérifier le compte », les autres
            // « obtenir ».
            if (obtenir && aide.obtenir != null && aide.obtenir.label != null)
                aide.obtenir.label.text = Texte(destination == UI2TokenInfoModal.DestinationDObtention.Compte
                    ? "ui2_at_verifier_compte" : "ui2_at_obtenir");
            Activer(aide.sourceFermee, !obtenir);
            Ecrire(aide.sourceFermee, Texte(UI2AtelierExemples.TermeDesSources(PasseJoignable())));

            // Any detail card left open from before is folded back, so the overlay reopens on the
            // columns.
            RefermerLaFiche();
            ChainerLAide();
            // Les détails ne prennent pas le focus : un lecteur d'écran n'a rien à lire avant que
            // l'humain ne les ait demandés.
            Focaliser(Sel(aide.obtenir) ?? Sel(aide.fermer));
            // Hides the page behind the overlay; it does nothing when the page is already hidden.
            MasquerLaPageSousLAide(true);
        }

        // Les quatre cases de la grille d'un palier.
        void PoserLaGrille(int palierIndex, UI2Creation.Palier palier, bool creature, string langue, string encreDouce)
        {
            // Each tier owns four consecutive cells. For example, tier index 2 and cell 3 use
            // index 2 × 4 + 3 = 11.
            var dessins = UI2AtelierExemples.Grille(palier, creature, langue, encreDouce);
            for (var case_ = 0; case_ < 4; case_++)
            {
                var index = palierIndex * 4 + case_;
                var texte = index < aide.cases.Length ? aide.cases[index] : null;
                if (texte == null) continue;
                string dessin = null;
                // When several rows map to the same cell, the last row wins.
                for (var i = 0; i < dessins.Length; i++)
                    if (UI2AtelierExemples.CaseDeLaLigne(i, creature) == case_) dessin = dessins[i];
                // Une case sans rangée disparaît avec son cadre, pas en cadre vide.
                Activer(texte.transform.parent, dessin != null);
                if (dessin != null) Ecrire(texte, dessin);
            }
        }

        static string DemandeDeLExemple(UI2Creation.Palier palier, bool creature, string langue)
        {
            // Des guillemets français autour de la demande.
            var demande = "« " + UI2Strings.Resolve(UI2AtelierExemples.TermeDeLaDemande(palier, creature), langue, string.Empty) + " »";
            return demande;
        }

        void ChainerLAide()
        {
            // Cards are chained in one row, as are the bottom actions close and obtain.
            var cartes = new List<Selectable>();
            for (var i = 0; i < aide.exemplesBoutons.Length; i++)
                cartes.Add(Sel(aide.exemplesBoutons[i]));
            Chainer(cartes, true);

            var bas = new List<Selectable> { Sel(aide.fermer), Sel(aide.obtenir) };
            Chainer(bas, true);

            // Descendre d'une carte mène à la première issue ; remonter d'une issue, à la carte du milieu.
            var destinationBas = bas.Count > 0 ? bas[0] : null;
            var destinationHaut = cartes.Count > 0 ? cartes[cartes.Count / 2] : null;
            for (var i = 0; i < cartes.Count; i++)
            {
                // Navigation is a struct, so it is copied, changed and assigned back; editing the
                // copy alone would change nothing.
                var nav = cartes[i].navigation;
                nav.selectOnDown = destinationBas;
                cartes[i].navigation = nav;
            }
            for (var i = 0; i < bas.Count; i++)
            {
                var nav = bas[i].navigation;
                nav.selectOnUp = destinationHaut;
                bas[i].navigation = nav;
            }
        }

        // On ferme d'abord le détail d'un exemple avant l'aide entière.
        void FermerLAide()
        {
            // While a detail card is open, closing only folds it and returns focus to its card
            // button.
            if (FicheOuverte())
            {
                FermerLaFiche(true);
                return;
            }
            FermerLaSurfaceDuSommet(true);
        }

        // Le détail s'ouvre à la place des colonnes.
        void OuvrirLaFiche(int palierIndex)
        {
            // Ignored without a card root or with an out-of-range tier index.
            if (aide.fiche == null || palierIndex < 0 || palierIndex >= UI2Creation.Paliers.Length) return;
            var langue = UI2Strings.CurrentLanguageCode();
            var palier = UI2Creation.Paliers[palierIndex];
            // Stores the open tier so FermerLaFiche can return focus to its card button.
            ficheDe = palierIndex;

            if (aide.ficheImage != null) aide.ficheImage.sprite = ImageDExemple(palier, aideEnCreature);
            if (aide.ficheTicket != null) aide.ficheTicket.color = CouleurDuPalier(palier);
            Ecrire(aide.ficheNom, NomServiDuPalier(palier).ToUpperInvariant());
            // Le nom vit dans son propre texte, gris comme les voisines.
            Ecrire(aide.ficheExemple, UI2Strings.Format("ui2_at_par_exemple", langue, "For example: {0}", UI2Strings.Resolve(UI2AtelierExemples.TermeDuNom(palier, aideEnCreature), langue, string.Empty)));
            Ecrire(aide.ficheDemande, DemandeDeLExemple(palier, aideEnCreature, langue));

            // Swaps the columns for the card and hides the card's own close button; the chain is
            // cut down to close and obtain.
            Activer(aide.colonnes, false);
            Activer(aide.fiche, true);
            Activer(aide.ficheFermer, false);
            // Fermer replie le détail avant l'aide : tant qu'il est ouvert, « fermer » n'a plus rien à
            // dire aux cartes.
            var ordre = new List<Selectable>();
            ordre.Add(Sel(aide.fermer));
            ordre.Add(Sel(aide.obtenir));
            Chainer(ordre, true);
            Focaliser(Sel(aide.fermer));
        }

        void FermerLaFiche(bool rendreLeFocus)
        {
            if (!FicheOuverte()) return;
            // Read before RefermerLaFiche resets ficheDe to -1.
            var depuis = ficheDe;
            RefermerLaFiche();
            ChainerLAide();
            // Focus returns only for a valid card index.
            if (rendreLeFocus && depuis >= 0 && depuis < aide.exemplesBoutons.Length)
                Focaliser(Sel(aide.exemplesBoutons[depuis]));
        }

        void RefermerLaFiche()
        {
            ficheDe = -1;
            Activer(aide.fiche, false);
            Activer(aide.colonnes, true);
        }

        bool FicheOuverte()
        {
            return aide.fiche != null && aide.fiche.activeSelf;
        }

        // Sous l'aide, la page, l'en-tête et la mascotte s'effacent.
        void MasquerLaPageSousLAide(bool masquer)
        {
            // Does nothing when the state is unchanged.
            if (masquer == pageSousLAide) return;
            pageSousLAide = masquer;
            if (contenu != null)
            {
                // Kills running DOTween tweens on the content first, so a fade in progress cannot
                // overwrite the alpha set here.
                contenu.DOKill();
                contenu.alpha = masquer ? 0f : 1f;
            }
            if (enTeteGroupe != null) enTeteGroupe.alpha = masquer ? 0f : 1f;
            if (mascotte != null) mascotte.enabled = !masquer;
        }

        bool AideOuverte()
        {
            return aide.racine != null && aide.racine.activeSelf;
        }

        // L'atelier ne porte pas de jetons : leur achat vit dans l'info modal « obtenir », et
        // son étiquette dit « compte » à qui n'a pas encore vérifié le sien.
        static UI2TokenInfoModal.DestinationDObtention DestinationDObtention()
        {
            // The shop counts only when its screen is registered and the "shop" capability is
            // available.
            var boutique = UI2Menus.Has("UI2BoutiqueScreen") && UI2Capabilities.IsAvailable("shop");
            return UI2TokenInfoModal.Destination(UI2CreationPresentation.CompteAVerifier,
                UI2Menus.Has("UI2AccountScreen"), UI2Boutique.VendDesJetons, boutique, PasseJoignable());
        }

        // « Passer par le passe » ne renvoie qu'à un passe routé et ouvert.
        static bool PasseJoignable()
        {
            return UI2Menus.Has("UI2PassScreen") && UI2Capabilities.IsAvailable("season_pass");
        }

        // Le bouton « obtenir » suit la destination annoncée.
        void Obtenir()
        {
            var destination = DestinationDObtention();
            // Each destination maps to a screen name; Aucune maps to null and nothing opens.
            var ecran = destination == UI2TokenInfoModal.DestinationDObtention.Passe ? "UI2PassScreen"
                : destination == UI2TokenInfoModal.DestinationDObtention.Boutique ? "UI2BoutiqueScreen"
                : destination == UI2TokenInfoModal.DestinationDObtention.Compte ? "UI2AccountScreen" : null;
            if (ecran == null) return;
            // Sortir de l'aide, pas empiler derrière elle.
            FermerLaSurfaceDuSommet(false);
            var rayon = destination == UI2TokenInfoModal.DestinationDObtention.Boutique;
            // The credits shelf is requested before opening the shop, and cleared again if Open
            // returns false so a later visit is not affected.
            if (rayon) UI2BoutiqueScreen.RayonDemande = UI2ModeleDeLaBoutique.Rayon.Credits;
            if (!UI2Menus.Open(ecran) && rayon) UI2BoutiqueScreen.RayonDemande = null;
        }
    }
}
