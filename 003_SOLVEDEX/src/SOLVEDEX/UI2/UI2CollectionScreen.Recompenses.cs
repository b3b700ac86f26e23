/*
 * Drives the rewards side of the collection screen. Picking a group, family, filter or wheel slot
 * leads to OuvrirLaFamille or a showcase repaint. Equip requests reach EcrireLesRecompenses in
 * batches and go out as one write: the wheel, the disc, one slot or several slots. Every answer is
 * settled in VerdictDEcriture, which repaints and may celebrate. Repaints are gated by a
 * fingerprint of data versions, and the preview replays only when a signature string changes.
 * CadrerLaVitrine fits the posed model under the scene ceiling, measuring again for a few calls
 * after each change, and write callbacks from an older session generation are dropped.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Recompenses;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La collection des récompenses : choix du groupe et de la famille, filtre du panneau, roue des
    /// emotes, écritures d'équipement et cadrage de la vitrine. Quand rien ne peut être montré
    /// (pas de session, route absente, chargement, erreur ou grille vide), l'écran affiche l'état nommé.
    /// </summary>
    public sealed partial class UI2CollectionScreen : UI2HubScreen, UI2ISourceDeBande
    {
        /// <summary>
        /// Hooks the replay and retry buttons; Bouton hands over null for an unset style field
        /// rather than throwing.
        /// </summary>
        private void CablerLesRecompenses()
        {
            Lier(Bouton(boutonRejouer), RejouerLApercu);
            Lier(Bouton(boutonReessayer), ReessayerLesRecompenses);
        }

        private static Button Bouton(UI2ButtonStyle style)
        {
            return style == null ? null : style.GetComponent<Button>();
        }

        public void ChoisirLeGroupe(Groupe nouveau)
        {
            AnnulerLArriveeDemandee();
            // The in-match group reads its own remembered family, and every other group reads the
            // current category.
            string famille = nouveau == Groupe.EnPartie ? familleEnPartie : categorie;
            // Entering the in-match group on the boomerang family leaves the disc skin mode, so
            // the strip shows discs rather than disc skins.
            if (nouveau == Groupe.EnPartie && famille == "boomerang")
                disqueSkin = false;
            // IndexDe gives -1 for a family missing from the Collection list; the Mathf.Max below
            // turns that into 0, so the first family opens instead.
            int focale = UI2FamillesDeVitrine.IndexDe(UI2FamillesDeVitrine.Collection, famille);
            Debug.Log("[BBBUI2] UI2_COLLECTION_RECOMPENSES groupe=" + nouveau);
            OuvrirLaFamille(Mathf.Max(0, focale), true);
        }

        /// <summary>On ouvre la famille choisie (mêmes index que
        /// <see cref="UI2FamillesDeVitrine.Collection"/>) ; une famille de la carte n'ouvre rien ici.</summary>
        public void ChoisirLaFamille(string kind)
        {
            AnnulerLArriveeDemandee();
            if (EstUneFamilleDeLaCarte(kind))
                return;
            int index = UI2FamillesDeVitrine.IndexDe(UI2FamillesDeVitrine.Collection, kind);
            if (index < 0)
                return;
            // For family index 3 the disc-skin mode is always cleared. If the showcase was already
            // on that family in disc mode, familleOuverte is set to -1 so it no longer matches
            // index 3 when OuvrirLaFamille runs.
            if (index == 3)
            {
                bool etaitSurLeDisque = disqueSkin;
                disqueSkin = false;
                if (enVitrine && familleOuverte == index && etaitSurLeDisque)
                    familleOuverte = -1;
            }
            OuvrirLaFamille(index, true);
        }

        /// <summary>
        /// Change le filtre du panneau des récompenses et, en vitrine, repeint la vitrine et les filtres.
        /// </summary>
        public void ChoisirLeFiltreDeRecompenses(int index)
        {
            // Picking the filter already in use does nothing, which avoids a needless repaint of
            // the showcase.
            if (index == filtreRecompenses) return;
            filtreRecompenses = index;
            // The raw index is kept as is, but the panel filter is clamped to 0..2; for example
            // index 5 is stored as 5 while the panel uses filter 2.
            filtreDuPanneau = (FiltreDuPanneau)Mathf.Clamp(index, 0, 2);
            if (enVitrine)
            {
                RafraichirLaVitrine();
                PeindreLesFiltresDuPanneau();
            }
        }

        /// <summary>Un des huit emplacements de la roue : la vitrine s'ouvre sur les emotes et la bande
        /// se centre sur l'emote posée à cet emplacement.</summary>
        public void ChoisirLEmplacementDeRoue(int emplacement)
        {
            // The slot is clamped into the eight slots, so 9 becomes 7 and -1 becomes 0; family 8
            // is opened only if the showcase is not already on it.
            emplacementDeRoue = Mathf.Clamp(emplacement, 0, 7);
            if (!enVitrine || familleOuverte != 8)
                OuvrirLaFamille(8, true);
            // Ramène la bande à l’emote de l’un des huit emplacements.
            string posee = UI2RecompensesDuCompte.Equipe.Emote(emplacementDeRoue);
            // Gives -1 when the slot is empty or its emote is not in the strip; the strip then
            // stays where it is, but the sheet is still repainted for the chosen slot.
            int position = IndexDeLaRecompense(posee);
            if (position >= 0 && bande != null)
                bande.Centrer(position, Application.isPlaying, true);
            PeindreLaFiche();
            if (bande != null)
                bande.Rafraichir();
        }

        // ---------- planches : entrées par programme ----------
        /// <summary>Amène la vitrine sur la récompense <paramref name="id"/> : la bande se centre sur sa
        /// carte et le panneau passe sur cet article. Faux si la récompense n'est pas dans la bande.</summary>
        public bool RegarderPourLesPlanches(string id)
        {
            // The showcase is refreshed first so that articles matches current data before the
            // lookup; the strip is then centred without animation.
            if (enVitrine) RafraichirLaVitrine();
            int index = IndexDeLaRecompense(id);
            if (index < 0) return false;
            if (bande != null)
                bande.Centrer(index, false, false);
            RegarderLArticle(index, false);
            return true;
        }

        private int IndexDeLaRecompense(string id)
        {
            // A null or empty id stops the loop before the first step, so it yields -1.
            // Accessories and "none" entries are skipped, and the first ordinal match wins.
            for (int i = 0; !string.IsNullOrEmpty(id) && i < articles.Count; i++)
            {
                Article article = articles[i];
                if (!article.accessoire && article.entree != null && !article.entree.aucune
                    && string.Equals(article.entree.id, id, StringComparison.Ordinal))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Clearing signatureVitrine as well makes the next showcase paint see a change and replay
        /// the preview.
        /// </summary>
        private void ReinitialiserLeRegard()
        {
            regardeeRecompense = null;
            idRegardeRecompense = null;
            regardeeAucune = false;
            essaiRecompense = false;
            signatureVitrine = null;
        }

        /// <summary>Un appui sur une récompense pas encore gagnée : l'offre exacte si elle existe, sinon un
        /// toast qui dit comment l'obtenir (hors de la vitrine du jour avec son prix, ou à obtenir).</summary>
        private void RefuserLaRecompenseVerrouillee(UI2EditeurDeCarte.Entree e)
        {
            // When an exact offer opens, the purchase confirmation replaces the toast; a null
            // entry shows nothing at all.
            if (e == null || OuvrirLOffreDeLaRecompense(e))
                return;

            string lang = UI2Strings.CurrentLanguageCode();
            // Purchasable, priced above zero credits and not flagged as unbuyable: the toast then
            // gives the price. Any other entry gets the "to obtain" text, which falls back to
            // English when the term is missing.
            bool pourraitEtre = e.achetable && e.prixCredits > 0 && !e.nonAchetable;
            Debug.Log("[BBBUI2] UI2_COLLECTION_RECOMPENSES geste=refus raison="
                + (pourraitEtre ? "hors-vitrine-du-jour" : "a-obtenir") + " id=" + e.id);
            UI2Toasts.Montrer(UI2Toast.Type.Info, pourraitEtre
                ? UI2Strings.Format("ui2_collection_hors_vitrine", lang,
                    "{0}", UI2Boutique.PrixLisible(e.prixCredits, e.prixBaps, lang))
                : UI2Strings.Resolve("ui2_carte_a_obtenir_detail", lang,
                    "Earned through the pass, ranked or events."));
        }

        /// <summary>Le refus d'une écriture : un doublon a son propre terme, les autres raisons passent
        /// par le terme de la carte.</summary>
        private static void DireLeRefus(string raison)
        {
            string lang = UI2Strings.CurrentLanguageCode();
            // Only "emote_duplicated" has its own term. The raw reason (or an empty string when
            // null) is passed as the fallback text when the term does not resolve.
            string terme = raison == "emote_duplicated"
                ? "ui2_collection_refus_doublon"
                : UI2EditeurDeCarte.TermeDeRaison(raison);
            UI2Toasts.Montrer(UI2Toast.Type.Erreur, UI2Strings.Resolve(terme, lang, raison ?? string.Empty));
        }

        /// <summary>Ouvre sur place la confirmation d'achat de l'offre liée à cette récompense. Faux s'il
        /// n'y a pas d'offre ou si la confirmation n'a pas pu s'ouvrir.</summary>
        private bool OuvrirLOffreDeLaRecompense(UI2EditeurDeCarte.Entree e)
        {
            UI2Boutique.Article offre;
            // A false result here lets RefuserLaRecompenseVerrouillee fall back to its toast.
            if (e == null || !UI2Boutique.TryOffreDeRecompense(e.id, out offre))
                return false;
            // When the confirmation is not available, the method also returns false, so the caller
            // still shows the toast.
            if (UI2ConfirmationDAchat.Disponible)
            {
                UI2ShopOffer offreAConfirmer = UI2ShopOffer.DArticle(offre, null, null, null);
                offreAConfirmer.creatureCible = UI2Cosmetiques.CreatureRegardee;
                if (UI2ConfirmationDAchat.Demander(offreAConfirmer, UI2Cosmetiques.CreatureRegardee,
                    // Après l'achat, l'état des récompenses est relu.
                    recu =>
                    {
                        // The callback can arrive after the Unity object is destroyed, so the
                        // destroyed-object check comes first. Marking the fingerprint unknown
                        // makes the repaint triggered by ApplyData run in full.
                        if (this == null) return;
                        empreinteRecompensesConnue = false;
                        ApplyData();
                    }, null, null))
                {
                    // The preview is stopped only when the confirmation actually opened.
                    ArreterLApercu();
                    return true;
                }
            }
            return false;
        }

        // ---------- l’actif ----------
        /// <summary>L’emote va à l’emplacement de la roue choisi.</summary>
        private void PlacerLEmote(UI2EditeurDeCarte.Entree e)
        {
            if (e == null)
                return;
            // The request carries the currently chosen wheel slot; roue = true routes the batch to
            // EcrireLaRoueDuLot.
            Demander(new DemandeDEquipement { kind = "emote", identite = e.id, entree = e, roue = true, emplacementDeRoue = emplacementDeRoue });
            PeindreLaFiche();
        }

        /// <summary>Écrit la roue entière avec toutes les emotes du lot posées à leurs emplacements.</summary>
        private void EcrireLaRoueDuLot(System.Collections.Generic.IList<DemandeDEquipement> lot, int session, Action liberer)
        {
            // Starts from the equipped wheel and applies each request in order, so later
            // placements see earlier ones. For example, the same emote placed twice on one slot in
            // a batch lands there and then frees it.
            var roue = UI2RecompensesDuCompte.Equipe.RoueDeHuit();
            for (int i = 0; i < lot.Count; i++)
                roue = PlacerDansLaRoue(roue, lot[i].emplacementDeRoue, lot[i].identite);
            // EcrireLesRecompenses only calls this with a non-empty batch, so the last request
            // always exists; it decides the toast and the celebration.
            var derniere = lot[lot.Count - 1];
            UI2RecompensesDuCompte.EcrireLaRoue(roue, (ok, raison) =>
            {
                // liberer runs before any other check, even when the screen is gone or the session
                // has changed.
                liberer();
                // An answer from an older session generation releases the hold but touches no UI.
                if (this == null || session != UI2Stubs.GenerationDeSession) return;
                VerdictDEcriture(ok, raison, "emote", derniere.entree);
                // Chaque case servie du lot saute.
                for (int i = 0; ok && i < lot.Count; i++)
                {
                    int e = lot[i].emplacementDeRoue;
                    if (e >= 0 && e < ficheRoueCases.Length && ficheRoueCases[e] != null)
                        Popper(ficheRoueCases[e].transform);
                }
            });
        }

        /// <summary>Place <paramref name="id"/> à la case <paramref name="i"/> d'une roue de huit cases.
        /// Reposer la même emote sur sa case la libère ; une emote déjà posée ailleurs échange sa case.</summary>
        public static string[] PlacerDansLaRoue(string[] roueActuelle, int i, string id)
        {
            // Always returns a fresh eight-slot copy. Empty strings become null, entries past the
            // eighth are ignored, and a null wheel gives eight empty slots.
            var roue = new string[8];
            for (int k = 0; roueActuelle != null && k < roue.Length && k < roueActuelle.Length; k++)
                roue[k] = string.IsNullOrEmpty(roueActuelle[k]) ? null : roueActuelle[k];
            // An out-of-range slot or an empty id returns the copy unchanged.
            if (i < 0 || i >= roue.Length || string.IsNullOrEmpty(id))
                return roue;
            if (string.Equals(roue[i], id, StringComparison.Ordinal))
            {
                roue[i] = null; // reposer le même article sur sa case la libère
                return roue;
            }
            // Example: with [a, b, …], placing a at slot 1 finds it at 0; b leaves slot 1 and
            // takes slot 0, giving [b, a, …]. If slot 1 were empty, a would simply move and slot 0
            // would become null.
            int autre = Array.IndexOf(roue, id);
            string sortante = roue[i];
            roue[i] = id;
            if (autre >= 0)
                roue[autre] = sortante; // l’ancienne emote prend l’autre case
            return roue;
        }

        private void EcrireLaRecompense(DemandeDEquipement d, int session, Action liberer)
        {
            // Kind and entry are read before the write starts, so the callback uses the request as
            // it was sent.
            string kind = d.kind;
            var e = d.entree;
            Action<bool, string> quandFait = (ok, raison) =>
            {
                liberer();
                if (this == null || session != UI2Stubs.GenerationDeSession) return;
                // Only a successful write with a non-empty identity is remembered as recent, since
                // a "none" choice has nothing to recall.
                if (ok && !string.IsNullOrEmpty(d.identite))
                {
                    UI2RecentsDeLaCollection.Retenir(kind, d.identite);
                    PeindreLesRecents();
                }
                // A request flagged ajusterEnsuite opens the adjustment on "face" once the write
                // has succeeded.
                if (ok && d.ajusterEnsuite)
                    OuvrirLAjustementSur("face", true);
                VerdictDEcriture(ok, raison, kind, e);
            };
            // The boomerang kind writes the disc together with its skin flag; every other kind
            // writes its slot by name.
            if (kind == "boomerang")
                UI2RecompensesDuCompte.EcrireLeDisque(d.disqueSkin, d.identite, quandFait);
            else
                UI2RecompensesDuCompte.EcrireLEmplacement(kind, d.identite, quandFait);
        }

        /// <summary>Le lot entier : une seule requête (la roue, un emplacement ou un lot d’emplacements),
        /// puis le bilan commun sur la dernière demande du lot.</summary>
        private void EcrireLesRecompenses(IList<DemandeDEquipement> lot, int session, Action liberer)
        {
            // An empty or null batch still calls liberer, like every other path, and sends no
            // request.
            if (lot == null || lot.Count == 0)
            {
                liberer();
                return;
            }
            // Only the first request is checked: a batch starting with a wheel placement is
            // written whole as the wheel.
            if (lot[0].roue)
            {
                EcrireLaRoueDuLot(lot, session, liberer);
                return;
            }
            if (lot.Count == 1)
            {
                EcrireLaRecompense(lot[0], session, liberer);
                return;
            }
            // Kinds and identities go out as two lists aligned by index, one pair per request.
            var kinds = new System.Collections.Generic.List<string>(lot.Count);
            var identites = new System.Collections.Generic.List<string>(lot.Count);
            for (int i = 0; i < lot.Count; i++)
            {
                kinds.Add(lot[i].kind);
                identites.Add(lot[i].identite);
            }
            var derniere = lot[lot.Count - 1];
            UI2RecompensesDuCompte.EcrireLesEmplacements(kinds, identites, (ok, raison) =>
            {
                liberer();
                if (this == null || session != UI2Stubs.GenerationDeSession) return;
                for (int i = 0; ok && i < lot.Count; i++)
                    if (!string.IsNullOrEmpty(lot[i].identite))
                        UI2RecentsDeLaCollection.Retenir(lot[i].kind, lot[i].identite);
                if (ok)
                    PeindreLesRecents();
                // Recents are stored for every served request that has an identity, but the
                // verdict and toast use the last request's kind and entry.
                VerdictDEcriture(ok, raison, derniere.kind, derniere.entree);
            });
        }

        /// <summary>Le bilan commun de chaque écriture :<list type="bullet">
        /// <item><b>servie</b> → l’essai se ferme et le bouton unique saute,</item>
        /// <item><b>refusée</b> → le toast porte la raison.</item></list>
        /// Dans les deux cas l’état est repeint ; une récompense de rang 4 ou plus servie est fêtée.</summary>
        private void VerdictDEcriture(bool ok, string raison, string kind, UI2EditeurDeCarte.Entree e)
        {
            Debug.Log("[BBBUI2] UI2_COLLECTION_RECOMPENSES ecriture="
                + (ok ? "servie" : "refusee") + " famille=" + kind + (ok ? string.Empty : " raison=" + raison));
            // Resetting indexTouche and, on success, closing the try-on happen before the forced
            // repaint below, so the repaint shows the equipped state.
            indexTouche = -1;
            if (ok)
            {
                essaiRecompense = false;
                PopperLeBoutonUnique();
            }
            else
                DireLeRefus(raison);
            // Both the fingerprint and the signature are invalidated, so the forced repaint
            // rebuilds the grid and the preview replays.
            empreinteRecompensesConnue = false;
            signatureVitrine = null;
            RepeindreLesRecompenses(true);
            // Only a successful write of an entry of rank 4 or more is celebrated. No anchor means
            // no particles.
            if (ok && e != null && e.rang >= 4)
            {
                RectTransform ancre = AncreDeLaFete(bande, IndexDeLIdentite(e.id), ficheRarete, boutonUnique);
                if (ancre != null)
                    UI2Particules.Celebrer(ancre, 0f, 28);
            }
        }

        /// <summary>Le point d’où partent les confettis de la fête : la carte servie dans la bande quand
        /// elle est à l’écran, sinon la barre de rareté de la fiche, sinon le bouton.</summary>
        public static RectTransform AncreDeLaFete(UI2ListeDeVitrine liste, int index, Image rareteDeLaFiche, UI2ButtonStyle bouton)
        {
            // A negative index or a missing list skips the card; a card that exists but is
            // inactive also falls through to the next anchor.
            GameObject carte = liste != null && index >= 0 ? liste.CarteDe(index) : null;
            if (carte != null && carte.activeInHierarchy)
                return (RectTransform)carte.transform;
            if (rareteDeLaFiche != null && rareteDeLaFiche.gameObject.activeInHierarchy)
                return rareteDeLaFiche.rectTransform;
            if (bouton == null || !bouton.gameObject.activeInHierarchy)
                return null;
            return (RectTransform)bouton.transform;
        }

        private void ReessayerLesRecompenses()
        {
            // Both reads are asked for again. The forced repaint then shows the named state right
            // away, without waiting for a version change.
            UI2RecompensesDuCompte.Demander(true);
            UI2CatalogueDesRecompenses.Demander();
            empreinteRecompensesConnue = false;
            RepeindreLesRecompenses(true);
        }

        private void RejouerLApercu()
        {
            // An effect card in place takes precedence over the preview, so only one of them
            // replays.
            if (CarteDEffetEnPlace)
            {
                carteDEffet.Rejouer();
                return;
            }
            if (apercu != null)
                apercu.Rejouer();
        }

        private void RegarderLaRecompense(UI2EditeurDeCarte.Entree e, bool parGeste)
        {
            if (e == null)
                return;
            // Looking at an entry starts its try-on. A new entry is marked seen in the store and
            // on the entry itself, so its badge clears without rebuilding the family.
            regardeeRecompense = e;
            idRegardeRecompense = e.id;
            regardeeAucune = e.aucune;
            essaiRecompense = true;
            if (e.nouveau && !string.IsNullOrEmpty(e.id))
            {
                UI2NouveautesDeRecompenses.Vu(e.id);
                e.nouveau = false;
            }
        }

        /// <summary>
        /// Two nulls never count as the same entry; the "none" flag, kind and ordinal id must all
        /// match.
        /// </summary>
        private static bool MemeEntree(UI2EditeurDeCarte.Entree a, UI2EditeurDeCarte.Entree b)
        {
            return a != null && b != null && a.aucune == b.aucune && a.kind == b.kind
                && string.Equals(a.id, b.id, StringComparison.Ordinal);
        }

        private void MettreAJourLesRecompenses()
        {
            // Following an arrival takes precedence over the per-update repaint, and a closed
            // screen does neither.
            if (SuivreLArriveeSurUnObjet())
                return;
            if (!IsOpen)
                return;
            // A non-forced repaint runs only when the fingerprint changed. Framing is still called
            // on every update so its pending measurements continue.
            RepeindreLesRecompenses(false);
            CadrerLaVitrine(true);
        }

        private void ApplyRecompenses()
        {
            // Records the current fingerprint so the next non-forced RepeindreLesRecompenses skips
            // unless something changed; only the named state is painted, without reshuffling or
            // clearing the signature.
            empreinteRecompenses = EmpreinteCourante();
            empreinteRecompensesConnue = true;
            PeindreLEtatDesRecompenses();
        }

        /// <summary>Repeint seulement si l’empreinte des données a changé, ou si on le force.</summary>
        private void RepeindreLesRecompenses(bool forcer)
        {
            // Any change in language, a store version or the catalogue size makes the fingerprint
            // differ.
            EmpreinteDesRecompenses empreinte = EmpreinteCourante();
            if (!forcer && empreinteRecompensesConnue && empreinte.Egale(empreinteRecompenses))
                return;
            empreinteRecompenses = empreinte;
            empreinteRecompensesConnue = true;
            signatureVitrine = null;
            AppliquerLeMelange();
            PeindreLEtatDesRecompenses();
        }

        private static EmpreinteDesRecompenses EmpreinteCourante()
        {
            // Content is -1 while no catalogue exists, so the catalogue appearing changes the
            // fingerprint even at size 0.
            return new EmpreinteDesRecompenses
            {
                langue = UI2Strings.CurrentLanguageCode(),
                compte = UI2RecompensesDuCompte.Version,
                catalogue = UI2CatalogueDesRecompenses.Version,
                raretes = UI2RaretesDeRecompenses.Version,
                cartes = UI2CartesDeJoueurs.Version,
                nouveautes = UI2NouveautesDeRecompenses.Version,
                contenu = CatalogueDeRecompenses.Actuel != null ? CatalogueDeRecompenses.Actuel.Nombre : -1
            };
        }

        /// <summary>
        /// A tab without a Selectable counts as interactive. The underline lights only for an
        /// active, interactive tab, and a non-interactive tab keeps its current label colour.
        /// </summary>
        internal static void PoserLOnglet(UI2ButtonStyle style, bool actif)
        {
            if (style == null)
                return;
            style.ongletActif = actif;
            style.ApplyVisualState();
            Selectable selectable = style.GetComponent<Selectable>();
            bool interactif = selectable == null || selectable.interactable;
            style.AllumerLeSoulignement(actif && interactif);
            if (interactif && style.label != null)
                style.label.color = style.CouleurDuLibelle(actif, true);
            UI2BoutonClair clair = style.GetComponent<UI2BoutonClair>();
            if (clair != null)
                clair.Rafraichir();
        }

        private bool RejouableDansLaVitrine(string kind)
        {
            // In filmed-fallback mode, kinds that are filmed cannot be replayed; otherwise only
            // the five listed kinds can.
            if (effetsFilmesEnRepli && ApercusEnJeu.EstFilme(kind))
                return false;
            return kind == "emote" || kind == "dash_trail" || kind == "spawn_effect"
                || kind == "victory_effect" || kind == "boomerang";
        }

        private static EtatDesRecompenses EtatDesLectures()
        {
            // Served data maps to the grid, and each unavailable reason maps to its own state,
            // with unknown reasons shown as an error.
            UI2RecompensesDuCompte.Etat etat = UI2RecompensesDuCompte.EtatCourant;
            if (etat == UI2RecompensesDuCompte.Etat.Servi)
                return EtatDesRecompenses.Grille;
            if (etat == UI2RecompensesDuCompte.Etat.Indisponible)
            {
                switch (UI2RecompensesDuCompte.Raison)
                {
                    case "route-absente":
                        return EtatDesRecompenses.Bientot;
                    case "session":
                        return EtatDesRecompenses.SansSession;
                    default:
                        return EtatDesRecompenses.Erreur;
                }
            }
            if (etat == UI2RecompensesDuCompte.Etat.EnChargement)
                return EtatDesRecompenses.Chargement;
            // With no read in progress and no answer, a live session means the read is still to
            // come (loading); otherwise no session is shown.
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client != null && client.SessionVivante)
                return EtatDesRecompenses.Chargement;
            return EtatDesRecompenses.SansSession;
        }

        /// <summary>Les entrées d’une famille selon le filtre. Les emotes filtrent par forme
        /// (1 = texte, 2 = image, sinon animation) ; les frisbees gardent ceux du groupe.</summary>
        public List<UI2EditeurDeCarte.Entree> ConstruireLaFamille(string kind, int filtre)
        {
            bool emote = kind == "emote";
            // Emotes always ask the card editor for filter 0 and are filtered by form below; the
            // other kinds clamp the filter to 0..2.
            var filtreDeCarte = (UI2EditeurDeCarte.Filtre)(emote ? 0 : Mathf.Clamp(filtre, 0, 2));
            List<UI2EditeurDeCarte.Entree> entrees = UI2EditeurDeCarte.Construire(kind, filtreDeCarte);
            if (kind == "boomerang")
            {
                // For boomerangs, the "none" entry is always kept and the other discs must belong
                // to the current group before their origin is judged again.
                entrees.RemoveAll(e => !e.aucune && !DisqueDansCeGroupe(e.cle));
                RejugerLOrigineDuDisque(entrees);
            }
            if (emote && filtre > 0)
            {
                // Filter 1 keeps text emotes, 2 keeps images, and 3 or more keeps animations; 0
                // keeps every emote.
                string voulue = filtre == 2 ? "image" : filtre == 1 ? "text" : "animation";
                entrees = entrees.FindAll(e => string.Equals(FormeServie(e), voulue, StringComparison.Ordinal));
            }
            for (int i = 0; i < entrees.Count; i++)
            {
                UI2EditeurDeCarte.Entree entree = entrees[i];
                UI2RecompensesDuCompte.Objet objet;
                // The "new" flag is recomputed for every entry: owned, not "none", known to the
                // account store and still unseen.
                entree.nouveau = entree.possede && !entree.aucune
                    && UI2RecompensesDuCompte.TryObjet(entree.id, out objet)
                    && UI2NouveautesDeRecompenses.EstNouveau(objet);
            }
            return entrees;
        }

        private static string FormeServie(UI2EditeurDeCarte.Entree e)
        {
            // A form given by the entry wins; otherwise it comes from the key, and anything other
            // than image or animation counts as text.
            if (!string.IsNullOrEmpty(e.forme))
                return e.forme;
            switch (UI2ArtDeRecompense.FormeDeLaCle(e.cle, null))
            {
                case FormeDEmote.Image:
                    return "image";
                case FormeDEmote.Animation:
                    return "animation";
                default:
                    return "text";
            }
        }

        /// <summary>L’état nommé de la vitrine : affiché quand les lectures ne sont pas servies ou que
        /// la grille est vide.</summary>
        private void PeindreLEtatDesRecompenses()
        {
            // Outside the showcase or rewards mode, the state counts as the grid, so the named
            // panel is hidden.
            bool actif = enVitrine && EnModeRecompenses;
            EtatDesRecompenses etat = actif ? EtatDesLectures() : EtatDesRecompenses.Grille;
            // Served data with no articles still shows the named panel, painted with the grid
            // state's wording.
            bool grilleVide = actif && etat == EtatDesRecompenses.Grille && articles.Count == 0;
            bool montrer = actif && (etat != EtatDesRecompenses.Grille || grilleVide);
            Allumer(etatRecompenses, montrer);
            if (!montrer)
                return;
            PeindreLEtatDeVitrine(DireLEtat(etat));
        }

        public static string TermeDuCompteur(string kind)
        {
            // Any kind not listed, including null, falls back to the face counter.
            switch (kind)
            {
                case "icon":
                    return "ui2_carte_compteur_icon";
                case "frame":
                    return "ui2_carte_compteur_frame";
                case "banner":
                    return "ui2_carte_compteur_banner";
                case "title":
                    return "ui2_carte_compteur_title";
                case "medal":
                    return "ui2_carte_compteur_medal";
                case "emote":
                    return "ui2_collection_compteur_emote";
                case "boomerang":
                    return "ui2_collection_compteur_frisbee";
                case "aura":
                    return "ui2_collection_compteur_aura";
                case "dash_trail":
                    return "ui2_collection_compteur_trainee";
                case "spawn_effect":
                    return "ui2_collection_compteur_apparition";
                case "victory_effect":
                    return "ui2_collection_compteur_victoire";
                case "palette":
                    return "ui2_collection_compteur_palette";
                default:
                    return "ui2_collection_compteur_visage";
            }
        }

        private UI2EditeurDeCarte.Entree Retrouver(string id, bool aucune)
        {
            for (int i = 0; i < entreesRecompenses.Count; i++)
            {
                UI2EditeurDeCarte.Entree entree = entreesRecompenses[i];
                // The "none" flag must match and ids compare ordinally; a null id matches only an
                // entry that is "none".
                if (entree != null && entree.aucune == aucune
                    && string.Equals(entree.id, id, StringComparison.Ordinal)
                    && (id != null || aucune))
                    return entree;
            }
            return null;
        }

        /// <summary>Rejoue l’aperçu de la vitrine seulement quand sa signature change ; le bouton
        /// Rejouer n’est allumé que pour un article rejouable.</summary>
        private void PeindreLaVitrineDesRecompenses(bool rebondir)
        {
            bool actif = enVitrine && EnModeRecompenses;
            string famille = FamilleDeRecompense;
            // The entry shown is the one being looked at, or else the equipped one.
            UI2EditeurDeCarte.Entree montree = actif ? (regardeeRecompense ?? EntreeEquipee()) : null;
            // The signature joins activity, family, the shown entry's id, "none" flag and key, two
            // store versions and the creature looked at; any difference replays the preview.
            string signature = actif.ToString() + "|" + famille + "|"
                + (montree != null ? montree.id + "|" + montree.aucune.ToString() + "|" + montree.cle : "-")
                + "|" + UI2CartesDeJoueurs.Version.ToString()
                + "|" + UI2RecompensesDuCompte.Version.ToString()
                + "|" + UI2Cosmetiques.CreatureRegardee;
            bool changee = !string.Equals(signature, signatureVitrine, StringComparison.Ordinal);
            signatureVitrine = signature;
            // Replay is lit only for an active showcase showing a real entry of a replayable
            // family.
            Allumer(boutonRejouer != null ? boutonRejouer.gameObject : null,
                actif && montree != null && !montree.aucune && RejouableDansLaVitrine(famille));
            // When inactive, the preview is stopped only on the first paint after the change, and
            // framing still runs so it resets or finishes.
            if (!actif)
            {
                if (changee)
                    ArreterLApercu();
                CadrerLaVitrine(true);
                return;
            }
            if (changee)
            {
                // The creature is posed without try-on before playing, so the preview starts from
                // a clean pose.
                PoserLaCreatureSansEssai();
                JouerDansLaVitrine(famille, montree);
            }
            CadrerLaVitrine(true);
        }

        /// <summary>Cadre le modèle posé dans la vitrine pour qu’il tienne sous le plafond de la scène.
        /// Le cadrage est remesuré quelques fois après chaque changement (modèle, famille, aperçu,
        /// tenue, chargement, plafond).</summary>
        private void CadrerLaVitrine(bool recompenses)
        {
            // Without a stage there is nothing to frame.
            if (vedetteStage == null)
                return;
            // Outside rewards the stage goes back to scale 1 with no offset, and the cached
            // framing is cleared so the next rewards frame measures afresh.
            if (!recompenses)
            {
                vedetteStage.PoserLeCadrage(1f, Vector2.zero);
                modeleCadre = null;
                familleCadree = null;
                mesuresDuCadrage = 0;
                reculPose = 1f;
                return;
            }
            vedetteStage.PlafonnerSous(null);
            Character modele = vedetteStage.ModelePose;
            if (modele == null)
                return;
            string famille = FamilleDeRecompense;
            UI2Tenue tenue = vedetteStage.TenuePosee;
            bool enChargement = vedetteStage.CreationsEnChargement;
            // The ceiling is read in the stage box's local space, or 0 when there is no ceiling
            // anchor.
            float plafond = plafondDeLaScene != null
                ? vedetteStage.Boite().InverseTransformPoint(plafondDeLaScene.position).y
                : 0f;
            string cle = apercu != null ? apercu.CleMontree : null;
            // The framing counts as unchanged only if model, family, preview key, outfit and
            // loading flag match and the ceiling moved by less than half a unit.
            bool inchange = modele == modeleCadre
                && string.Equals(famille, familleCadree, StringComparison.Ordinal)
                && string.Equals(cle, cleCadree, StringComparison.Ordinal)
                && tenue.Equals(tenueCadree)
                && enChargement == creationsCadrees
                && Mathf.Abs(plafond - plafondCadre) < 0.5f;
            if (inchange && mesuresDuCadrage <= 0)
                return;
            // A change gives four measurements: this call leaves the counter at 3, and the next
            // three unchanged calls bring it to 0, after which calls return early.
            if (!inchange)
                mesuresDuCadrage = 4;
            mesuresDuCadrage--;
            plafondCadre = plafond;
            familleCadree = famille;
            cleCadree = cle;
            tenueCadree = tenue;
            creationsCadrees = enChargement;
            // Framing is reset to neutral before reading bounds, so the measured tops are not
            // already scaled.
            vedetteStage.PoserLeCadrage(1f, Vector2.zero);

            Vector2 racine;
            float echelle;
            bool compacte = UI2VarianteCompacte.EstUneVariante(this);
            float recul = UI2Clair.Vitrine.ReculDeLObjet(famille, cleCadree, compacte);
            // Without a nominal root or a ceiling anchor, the object recoil is applied around the
            // root: recul 0.8 with root (0, -100) gives offset (0, -20). modeleCadre stays null,
            // so the next call counts as changed and measures again.
            if (!vedetteStage.TryRacineNominale(out racine, out echelle) || plafondDeLaScene == null)
            {
                vedetteStage.PoserLeCadrage(recul, racine * (1f - recul));
                reculPose = recul;
                modeleCadre = null;
                return;
            }

            RectTransform boite = vedetteStage.Boite();
            float sommet = float.MinValue;
            float sommetDuCorps = float.MinValue;
            etenduesDuCadrage.Clear();
            peauxDuCadrage.Clear();
            // Only active, enabled renderers count; particles and trails are skipped so effects do
            // not shrink the model.
            modele.GetComponentsInChildren<Renderer>(false, rendusDuCadrage);
            for (int i = 0; i < rendusDuCadrage.Count; i++)
            {
                Renderer rendu = rendusDuCadrage[i];
                if (rendu == null || !rendu.enabled || rendu is ParticleSystemRenderer || rendu is TrailRenderer)
                    continue;
                Bounds bornes = rendu.bounds;
                float haut = boite.InverseTransformPoint(new Vector3(bornes.center.x, bornes.max.y, bornes.center.z)).y;
                sommet = Mathf.Max(sommet, haut);
                // Each extent keeps the top, the left x and the right x in box space, parallel to
                // the skinned renderer at the same index (null when not skinned).
                etenduesDuCadrage.Add(new Vector3(haut,
                    boite.InverseTransformPoint(new Vector3(bornes.min.x, bornes.center.y, bornes.center.z)).x,
                    boite.InverseTransformPoint(new Vector3(bornes.max.x, bornes.center.y, bornes.center.z)).x));
                peauxDuCadrage.Add(rendu as SkinnedMeshRenderer);
                // Outfit pieces raise only the overall top; the body top leaves them out.
                if (!EstUnePieceDeLaTenue(modele, rendu.transform))
                    sommetDuCorps = Mathf.Max(sommetDuCorps, haut);
            }
            // The renderer list is a reused buffer and is emptied after each pass.
            rendusDuCadrage.Clear();

            // The usable ceiling sits 10 units below the anchor.
            float plafondUtile = boite.InverseTransformPoint(plafondDeLaScene.position).y - 10f;
            Vector3 position = modele.transform.localPosition;
            float echelleLocale = Mathf.Abs(modele.transform.localScale.x);
            // The ratio is the nominal scale over the model's local scale, or 1 when either is
            // near zero.
            float rapport = echelle > 0.0001f && echelleLocale > 0.0001f ? echelle / echelleLocale : 1f;
            float facteurCorps = FacteurQuiTient(sommetDuCorps, position.y, rapport, plafondUtile, racine.y);
            float facteurTout = FacteurQuiTient(sommet, position.y, rapport, plafondUtile, racine.y);
            // The top pieces may need a lower ceiling at the provisional scale; if so, both fit
            // factors are recomputed against it.
            float sousLesPieces = SousLesPiecesDuHaut(boite, plafondUtile, racine,
                Mathf.Min(facteurCorps * UI2Clair.Vitrine.ReculDeLObjet(famille, cleCadree, compacte), facteurTout));
            if (sousLesPieces < plafondUtile - 0.01f)
            {
                plafondUtile = sousLesPieces;
                facteurCorps = FacteurQuiTient(sommetDuCorps, position.y, rapport, plafondUtile, racine.y);
                facteurTout = FacteurQuiTient(sommet, position.y, rapport, plafondUtile, racine.y);
            }

            Vector2 centre = racine;
            Vector2 decalage = Vector2.zero;
            // An effect card in place cancels the recoil, while the preview may change it and add
            // a horizontal offset based on the skull top at the body scale.
            if (CarteDEffetEnPlace)
            {
                recul = 1f;
            }
            else if (apercu != null)
            {
                float decalageX;
                recul = apercu.CadrageDeLaScene(famille, recul, centre,
                    UI2CreatureSommet.SommetDuCrane * echelle * facteurCorps, out decalageX);
                decalage = new Vector2(decalageX, 0f);
            }
            // Body fit times recoil is used when it stays within the whole-model fit; otherwise
            // the whole-model fit wins. Example: body 0.9, recoil 0.8 gives 0.72, which is at most
            // 0.85; with centre equal to the root, the offset is root × 0.28, so the root stays
            // put.
            if (facteurCorps * recul <= facteurTout)
                vedetteStage.PoserLeCadrage(facteurCorps * recul,
                    racine * (1f - facteurCorps) * recul + centre * (1f - recul) + decalage);
            else
                vedetteStage.PoserLeCadrage(facteurTout, racine * (1f - facteurTout) + decalage);
            reculPose = recul;
            modeleCadre = modele;
        }
    }
}
