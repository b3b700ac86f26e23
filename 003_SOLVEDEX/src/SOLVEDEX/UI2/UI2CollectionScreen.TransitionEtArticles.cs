/*
 * Builds, orders and paints the articles (accessories or rewards) in the collection screen's
 * strip. It also finishes the opening transition early on a press, handles cancel navigation and
 * moves focus after a flip. ConstruireLesArticles fills the shared articles list through
 * BatirLesArticles and can reapply a remembered order keyed by CleDOrdre. The strip then calls
 * back through NombreDeCartes, PeindreLaCarte, CarteCentree and CarteValidee, and every index it
 * passes is a position in articles. Centring a card runs RegarderLArticle, which updates the
 * try-on state and calls PeindreLaFiche. PeindreLaFiche derives the button action, provenance
 * lines and rarity chip from CarteDuModele and publishes them in the public Courante properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2CollectionScreen : UI2HubScreen, UI2ISourceDeBande
    {
        // Le premier appui intervient pendant que la vitrine et la largeur de la scene attendent - il les finit au lieu de se poser dessus.
        private void PasserLaTransitionAuPremierAppui()
        {
            // A tween counts as running only from the frame after its start frame, so the same
            // press that launched it cannot complete it at once.
            bool transitionEnCours = transition != null && transition.IsActive() && Time.frameCount > imageDuDepartDeLaTransition;
            bool largeurEnCours = largeurDeLaScene != null && largeurDeLaScene.IsActive() && Time.frameCount > imageDuDepartDeLaLargeur;
            if (!transitionEnCours && !largeurEnCours)
            {
                return;
            }
            UnityEngine.InputSystem.Pointer souris = UnityEngine.InputSystem.Pointer.current;
            // Only a pointer press this frame or the submit action completes the tweens; any other
            // frame returns and leaves them playing.
            if (!((souris != null && souris.press.wasPressedThisFrame) || ReadActionDown(SubmitAction)))
            {
                return;
            }
            if (transitionEnCours)
            {
                // Complete(true) jumps the tween to its end value and still fires its completion
                // callbacks, so whatever was chained on the end of the flip runs as normal.
                transition.Complete(true);
            }
            if (largeurEnCours)
            {
                largeurDeLaScene.Complete(true);
            }
        }

        // L'avant-plan repart transparent puis revient en fondu ; sans duree (mouvement reduit), il reste opaque.
        private void FondreLAvantPlan()
        {
            // The previous fade is killed first so two tweens never drive the same alpha.
            fonduDeLAvantPlan = UI2Motion.TuerLeTween(fonduDeLAvantPlan);
            if (groupeDeLAvantPlan == null)
            {
                return;
            }
            // With a positive duration, alpha starts at 0 and tweens up. With zero or less, alpha
            // is set straight to 1 and no tween is created.
            float dureeDuFondu = UI2Motion.DureeClaire(0.16f);
            groupeDeLAvantPlan.alpha = dureeDuFondu > 0f ? 0f : 1f;
            if (dureeDuFondu <= 0f)
            {
                return;
            }
            CanvasGroup groupe = groupeDeLAvantPlan;
            // SetUpdate(true) runs the fade on unscaled time, so it still plays while
            // Time.timeScale is 0. OnComplete clears the field so the next kill call finds nothing
            // to stop.
            fonduDeLAvantPlan = DOTween.To(() => groupe.alpha, a => groupe.alpha = a, 1f, dureeDuFondu)
                .SetEase(Ease.OutQuart)
                .SetUpdate(true)
                .OnComplete(() => fonduDeLAvantPlan = null);
            Suivre(fonduDeLAvantPlan);
        }

        /// <summary>
        /// Hands the current state and the active index to the layout; without a layout, nothing
        /// happens.
        /// </summary>
        private void PoserLaTransition(int active)
        {
            if (miseEnPage != null)
            {
                miseEnPage.Poser(etat, active);
            }
        }

        // Apres le flip, le focus va a la vitrine ou, au casier, a l'emplacement de la famille qui vient d'etre rendue.
        private void ApresLaTransition(int familleRendue)
        {
            if (enVitrine)
            {
                SelectionnerDansLaVitrine();
                return;
            }
            // An index outside the locker slots, including a negative one, gives no slot, so focus
            // is left where it was.
            UI2EmplacementDeVitrine principal = familleRendue >= 0 && familleRendue < emplacementsDuCasier.Length ? emplacementsDuCasier[familleRendue] : null;
            Selectable premiereTuile = principal != null ? Sel(principal.bouton) : null;
            // The Application.isPlaying check keeps selection changes out of edit mode.
            if (premiereTuile != null && EventSystem.current != null && Application.isPlaying)
            {
                EventSystem.current.SetSelectedGameObject(premiereTuile.gameObject);
            }
        }

        // Le focus repasse dans la bande apres le flip ; sans entree au centre, il tombe sur le bouton unique.
        private void SelectionnerDansLaVitrine()
        {
            // Focus is moved only while this screen is on top of the stack, so a screen opened
            // above it keeps its selection.
            if (EventSystem.current == null || !EstAuSommetDeLaPile)
            {
                return;
            }
            // The single button is the fallback when there is no strip or the strip has no centre
            // entry.
            Selectable cible = bande != null ? bande.EntreeDuCentre() : null;
            if (cible == null)
            {
                cible = Sel(boutonUnique);
            }
            if (cible != null)
            {
                EventSystem.current.SetSelectedGameObject(cible.gameObject);
            }
        }

        protected override void OnCancel()
        {
            // La feuille des creatures se replie d'abord, avant le Tout voir et la vitrine.
            if (feuilleOuverte)
            {
                FermerLaFeuilleDesCreatures();
                return;
            }
            if (toutVoirOuvert)
            {
                FermerToutVoir();
                return;
            }
            // Cancels are peeled innermost first: creature sheet, then See all, then the showcase,
            // and only then the base screen.
            if (enVitrine)
            {
                if (arriveeDirecte)
                {
                    // Arrivee directe : pas de casier sous la vitrine, le retour quitte l'ecran tout de suite.
                    arriveeDirecte = false;
                    base.OnCancel();
                    return;
                }
                // Otherwise the showcase closes onto the locker below it, and the screen stays
                // open.
                FermerLaVitrine(true);
                return;
            }
            base.OnCancel();
        }

        /// <summary>
        /// Gives each article a key used to remember and restore its position. A null article gives
        /// an empty string. Create and None get fixed keys that can never collide with the
        /// "a:"-prefixed cosmetic keys. Rewards take the card editor's key.
        /// </summary>
        private static string CleDOrdre(Article a)
        {
            if (a == null) return string.Empty;
            if (a.accessoire) return a.creer ? "\u0001creer" : (a.aucun ? "\u0001aucun" : "a:" + a.cosmetique.cle);
            return UI2EditeurDeCarte.CleDOrdre(a.entree);
        }

        // Remplit la bande pour la famille ouverte ; si l'on reconstruit le meme casier avec les memes filtres, l'ordre precedent est garde.
        private void ConstruireLesArticles(bool garderLOrdre = false)
        {
            BatirLesArticles();
            // The old order is reapplied only when all of these hold: the family, panel filter and
            // rewards filter all match the last build, an order was remembered, and there are at
            // least two articles. In every other case the fresh order from BatirLesArticles
            // stands.
            if (garderLOrdre && familleDeLOrdre == familleOuverte && filtreDeLOrdre == (int)filtreDuPanneau && filtreRecompensesDeLOrdre == filtreRecompenses && ordreDesArticles.Count > 0 && articles.Count > 1)
            {
                List<string> cles = new List<string>(articles.Count);
                foreach (Article it in articles) cles.Add(CleDOrdre(it));
                // OrdreGarde turns the current keys and the remembered keys into a permutation,
                // and Permuter reorders articles by it.
                UI2EditeurDeCarte.Permuter(articles, UI2EditeurDeCarte.OrdreGarde(cles, ordreDesArticles, null));
                // In rewards mode, entreesRecompenses mirrors articles index for index, so it is
                // rewritten in the new order. The count check skips the copy if the two lists no
                // longer match.
                if (EnModeRecompenses && entreesRecompenses.Count == articles.Count)
                    for (int i = 0; i < articles.Count; i++) entreesRecompenses[i] = articles[i].entree;
            }
            // The remembered order and filters are refreshed after every build, reordered or not,
            // so the next rebuild compares against this one.
            ordreDesArticles.Clear();
            foreach (Article it in articles) ordreDesArticles.Add(CleDOrdre(it));
            familleDeLOrdre = familleOuverte;
            filtreDeLOrdre = (int)filtreDuPanneau;
            filtreRecompensesDeLOrdre = filtreRecompenses;
        }

        private void BatirLesArticles()
        {
            // Sources are bound before the list changes so the strip and grid read the same
            // articles.
            AssurerLesSources();
            articles.Clear();
            // The touched index is cleared because it pointed into the previous list.
            indexTouche = -1;
            // A negative family means none is open, and the list stays empty.
            if (familleOuverte < 0)
            {
                return;
            }
            if (!EnModeRecompenses)
            {
                mesCreationsSeules = filtreDuPanneau == FiltreDuPanneau.CreesParToi;
                // L'article « aucun » en tete, sauf pour le filtre boutique.
                if (filtreDuPanneau != FiltreDuPanneau.EnBoutique) articles.Add(new Article { accessoire = true, aucun = true });
                // Les familles d'atelier ajoutent l'article Creer.
                if (UI2FamillesDeVitrine.Collection[familleOuverte].atelier
                    && (filtreDuPanneau == FiltreDuPanneau.Tous || filtreDuPanneau == FiltreDuPanneau.CreesParToi))
                    articles.Add(new Article { accessoire = true, aucun = true, creer = true });
                foreach (UI2Stubs.Cosmetique c in InventaireOrdonne())
                {
                    // Cosmetics keep the inventory's order, and each one passes through the panel
                    // filter. The Create and None articles stay ahead of them.
                    if (GardeParLeFiltre(c)) articles.Add(new Article { accessoire = true, cosmetique = c });
                }
                return;
            }
            // Rewards are listed only when the reads are in the Grille state. Otherwise the mirror
            // list is replaced with an empty one and articles stays empty.
            if (EtatDesLectures() != EtatDesRecompenses.Grille) { entreesRecompenses = new List<UI2EditeurDeCarte.Entree>(); return; }
            List<UI2EditeurDeCarte.Entree> entrees = ConstruireLaFamille(FamilleDeRecompense, filtreRecompenses);
            foreach (UI2EditeurDeCarte.Entree e in entrees) articles.Add(new Article { entree = e });
            // entreesRecompenses is rebuilt as a list parallel to articles, with the same indices.
            entreesRecompenses = new List<UI2EditeurDeCarte.Entree>(articles.Count);
            foreach (Article a in articles) entreesRecompenses.Add(a.entree);
        }

        // La bande et la grille Tout voir sont liees a leurs sources.
        private void AssurerLesSources()
        {
            if (bande != null) bande.Lier(this);
            // ??= creates the grid source on the first call and reuses it on every later one.
            if (grilleToutVoir != null) grilleToutVoir.Lier(sourceDeLaGrille ??= new SourceDeLaGrille(this), CarteDeLaGrille());
        }

        // Index a montrer a l'ouverture : l'identite visee si elle est dans la liste, sinon le premier article porte, sinon le premier.
        private int IndexAOuvrir(string identiteVisee)
        {
            // Cosmetic keys match case-insensitively, while reward ids match case-sensitively.
            // None articles are skipped in this pass, and an empty target skips the loop entirely.
            for (int i = 0; !string.IsNullOrEmpty(identiteVisee) && i < articles.Count; i++)
            {
                Article a = articles[i];
                if (a.accessoire ? (!a.aucun && string.Equals(a.cosmetique.cle, identiteVisee, StringComparison.OrdinalIgnoreCase))
                    : (a.entree != null && string.Equals(a.entree.id, identiteVisee, StringComparison.Ordinal)))
                {
                    return i;
                }
            }
            // Second pass: the first worn article wins. None counts as worn when the tab has
            // nothing on. For example, with None at index 0 and nothing worn, 0 is returned before
            // any cosmetic is tried.
            for (int i = 0; i < articles.Count; i++)
            {
                if (EstPorte(articles[i]))
                {
                    return i;
                }
            }
            // 0 is also returned for an empty list, so callers must still check the bounds.
            return 0;
        }

        // Porte sur cet ecran : lu dans l'onglet courant pour un accessoire, dans l'entree pour une recompense.
        private bool EstPorte(Article a)
        {
            // Create is never worn.
            if (a == null || a.creer) return false;
            if (!a.accessoire) return a.entree != null && a.entree.equipe;
            // Looked up with an empty key for None. None counts as worn exactly when the tab
            // reports nothing worn, meaning null or empty.
            string porte = PorteDansLOnglet(a.aucun ? string.Empty : a.cosmetique.cle);
            if (a.aucun) return string.IsNullOrEmpty(porte);
            return string.Equals(a.cosmetique.cle, porte, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The strip shows one card per article.
        /// </summary>
        public int NombreDeCartes { get { return articles.Count; } }

        public Vector2 TailleDesCartes
        {
            get
            {
                // The layout's real size is used only when both sides exceed one unit. Otherwise
                // one of two fixed sizes is chosen, depending on whether the screen is the compact
                // variant.
                Vector2 reelle = miseEnPage != null ? miseEnPage.TailleDesCartesDeLaGrille : Vector2.zero;
                if (reelle.x > 1f && reelle.y > 1f) return reelle;
                return UI2VarianteCompacte.EstUneVariante(this) ? UI2Clair.Vitrine.CarteGrilleBTel : UI2Clair.Vitrine.CarteGrilleBPc;
            }
        }

        public void PeindreLaCarte(GameObject objet, int index)
        {
            // An index past the list paints nothing, because PeindreUneCarte returns on a null
            // article. The centre flag comes from the strip.
            PeindreUneCarte(objet, index < articles.Count ? articles[index] : null, index,
                bande != null && index == bande.IndexCentre);
        }

        // Une carte de la rangee porte un objet de la collection : accessoire (Creer, aucun ou cosmetique) ou recompense.
        private void PeindreUneCarte(GameObject objet, Article a, int index, bool auCentre)
        {
            UI2CarteDeVitrine carte = objet != null ? objet.GetComponent<UI2CarteDeVitrine>() : null;
            if (carte == null || a == null) return;
            string lg = UI2Strings.CurrentLanguageCode();
            if (a.accessoire)
            {
                // Create and None carry no key and are marked owned with their own glyph. Only
                // None can show as worn, through EstPorte.
                if (a.creer) carte.PoserAccessoire(string.Empty, MotCollection("ui2_vitrine_creer", "Create"), null, 0, true, false, null, null, false, true, glyphePlus);
                else if (a.aucun) carte.PoserAccessoire(string.Empty, MotCollection(TermeSans(categorie), "None"), null, 0, true, EstPorte(a), null, null, false, true, glypheAucun);
                else
                {
                    UI2Stubs.Cosmetique c = a.cosmetique;
                    bool offre = TrouverOffre(c.cle, out UI2Boutique.Article article);
                    // A price and currency icon appear only for an offer the player does not yet
                    // own. Crystal-violet offers use the credits icon, and any other currency uses
                    // the baps icon.
                    bool enVente = offre && !c.possede;
                    // The new-badge flag comes from delivery notifications for creations and from
                    // the accessory news list for everything else.
                    bool noteDeCreation = EstUneCreation(c.cle);
                    carte.PoserAccessoire(c.cle, UI2CasseDePhrase.EnPhrase(c.nom), IllustrationDe(c),
                        RangDeLAccessoire(c, offre, article), c.possede, EstPorte(a),
                        enVente ? (article.monnaie == UI2Boutique.Monnaie.CristalViolet ? monnaieCredits : monnaieBaps) : null,
                        enVente ? UI2ShopOffer.Nombre(article.prix) : null,
                        (noteDeCreation ? UI2NotificationsDeCreation.LivraisonNonVue(UI2Resultat.DossierDuContenu(c.cle)) : UI2NouveautesDesAccessoires.EstNouveau(c)),
                        false, null);
                }
            }
            else carte.PoserRecompense(a.entree, UI2CartesDeJoueurs.Locale, index * 0.137f, lg, monnaieCredits,
                monnaieBaps, 46.8f, 21.25f);
            // The accent follows the centre flag passed by the caller.
            carte.Designer(auCentre, null);
        }

        // La rangee ne porte pas de sections.
        public int SectionDe(int index) { return -1; }
        /// <summary>
        /// SectionDe just above returns -1 for every index, so the strip draws no section headers
        /// and this label is always empty.
        /// </summary>
        public string LibelleDeSection(int section, out Sprite glyphe) { glyphe = null; return string.Empty; }

        public void CarteCentree(int index, bool parGeste)
        {
            // Re-centring the index already announced is ignored unless it came from a gesture, so
            // passive re-layouts do not repaint the sheet.
            if (index == dernierIndexAnnonce && !parGeste) return;
            RegarderLArticle(index, parGeste);
        }

        /// <summary>
        /// Validating a side card does nothing; only the centred card is touched.
        /// </summary>
        public void CarteValidee(int index) { if (bande != null && index == bande.IndexCentre) ToucherLArticle(index); }

        private void RegarderLArticle(int index, bool parGeste)
        {
            // Recorded first so that CarteCentree can filter repeats of this index.
            dernierIndexAnnonce = index;
            Article a = index >= 0 && index < articles.Count ? articles[index] : null;
            if (a != null && a.accessoire)
            {
                // Le centre de la bande fait vivre l'essayage ; l'aucun l'enleve.
                if (a.aucun) { selection = string.Empty; essayageEnCours = false; }
                else if (!string.Equals(selection, a.cosmetique.cle, StringComparison.OrdinalIgnoreCase))
                {
                    // Try-on restarts only when the key changes, so re-centring the same cosmetic
                    // keeps its gesture-refusal state.
                    selection = a.cosmetique.cle; essayageEnCours = true; refusDuGeste = string.Empty;
                }
                // Centring a cosmetic marks it seen, which clears its new badge.
                if (!a.aucun) UI2NouveautesDesAccessoires.Vu(a.cosmetique.cle);
                ApplyVitrine();
            }
            else if (a != null && a.entree != null)
            {
                RegarderLaRecompense(a.entree, parGeste);
                PeindreLaVitrineDesRecompenses(parGeste);
            }
            else ApplyVitrine();
            PeindreLaFiche();
            // The diorama tint follows the article's rank. A null article or None gives rank 0.
            if (diorama != null) diorama.Teinter(RangDe(a), Application.isPlaying);
            // Seule la carte du centre est designee.
            if (bande != null) for (int i = 0; i < articles.Count; i++)
            {
                // Every card of the strip is visited so the previous centre loses its accent.
                GameObject carte = bande.CarteDe(i);
                UI2CarteDeVitrine accent = carte != null ? carte.GetComponent<UI2CarteDeVitrine>() : null;
                if (accent != null) accent.Designer(i == index, null);
            }
        }

        private int RangDe(Article a)
        {
            // None and null give rank 0. A reward's rank is 0 when it is an aucune entry.
            if (a == null || a.aucun) return 0;
            if (!a.accessoire) return a.entree == null || a.entree.aucune ? 0 : a.entree.rang;
            bool offre = TrouverOffre(a.cosmetique.cle, out UI2Boutique.Article article);
            return RangDeLAccessoire(a.cosmetique, offre, article);
        }

        // La rarete d'un accessoire : l'offre en vente d'abord, puis le catalogue du serveur, puis celle de l'objet.
        private static int RangDeLAccessoire(UI2Stubs.Cosmetique objet, bool vendue, UI2Boutique.Article offre)
        {
            // A sale offer's rarity wins only when it is positive.
            if (vendue && offre.rarete > 0) return offre.rarete;
            UI2BackendSnapshot instantane = UI2Stubs.BackendSnapshot;
            // The server catalogue is used only once it is loaded. The first entry with a positive
            // rarity whose id matches the local key or the server id, case-insensitively, supplies
            // the rank.
            if (instantane != null && instantane.CosmeticsLoaded)
            {
                foreach (UI2BackendCosmetic c in instantane.Cosmetics)
                {
                    if (c != null && c.Rarete > 0 && (string.Equals(c.Id, objet.cle, StringComparison.OrdinalIgnoreCase) || string.Equals(c.Id, UI2Stubs.IdentifiantServeurDuCosmetique(objet), StringComparison.OrdinalIgnoreCase)))
                    {
                        return c.Rarete;
                    }
                }
            }
            // The object's own rarity is the last fallback.
            return objet.rarete;
        }

        /// <summary>
        /// Clears the selection, the try-on flag and the gesture refusal, then resets the look and
        /// stops the preview, so the next centring starts from nothing.
        /// </summary>
        private void ReinitialiserLEssayage()
        {
            selection = string.Empty;
            essayageEnCours = false;
            refusDuGeste = string.Empty;
            ReinitialiserLeRegard();
            ArreterLApercu();
        }

        // La creature regardee est posee sur la scene de la vitrine avec sa tenue et sa teinte.
        private void PoserLaCreatureDuCasier()
        {
            if (vedetteStage == null)
            {
                return;
            }
            string creature = UI2Cosmetiques.CreatureRegardee;
            // Framing happens before the creature check, so the stage is framed even when it is
            // emptied.
            CadrerLaVitrine(true);
            if (string.IsNullOrEmpty(creature))
            {
                vedetteStage.Vider();
                return;
            }
            vedetteStage.PoserPourUnSiege(creature, UI2Cosmetiques.CreatureDeBasePour(creature), UI2TailleCreature.Vedette, UI2Tenue.De(creature));
            vedetteStage.AppliquerTeinte(UI2Cosmetiques.CouleurDeTeinte(creature));
            // The diorama goes back to the rank-0 tint while a creature rather than an article is
            // shown.
            if (diorama != null) diorama.Teinter(0, Application.isPlaying);
        }

        /// <summary>
        /// These properties are written only by PeindreLaFiche and describe the centre article for
        /// other UI to read.
        /// </summary>
        public UI2ModeleDEquipement.ActionPrincipale ActionPrincipaleCourante { get; private set; }

        public UI2ModeleDEquipement.ActionSecondaire ActionSecondaireCourante { get; private set; }

        public UI2SourcesDesObjets.SourceDObjet SourceCourante { get; private set; }

        public string LigneDeSourceCourante { get; private set; }

        public string LigneDeSourceCourteCourante { get; private set; }

        public string LigneDeSourceTresCourteCourante { get; private set; }

        public string LigneDePortCourante { get; private set; }

        private Article ArticleDuCentre()
        {
            // Without a strip the index is -1 and there is no centre article.
            int index = bande != null ? bande.IndexCentre : -1;
            if (index < 0 || index >= articles.Count)
            {
                return null;
            }
            return articles[index];
        }

        /// <summary>
        /// Precedence: unavailable beats everything. An owned item is Equipe when worn, else Placer
        /// for emotes or Equiper otherwise. An unowned item is Acheter if on sale, else AObtenir.
        /// For example, possede false and enVente true gives Acheter whatever porte says.
        /// </summary>
        public static EtatDuBouton EtatPour(bool possede, bool porte, bool enVente, bool emote, bool indisponible)
        {
            if (indisponible)
            {
                return EtatDuBouton.Indisponible;
            }
            if (possede)
            {
                if (emote)
                {
                    return porte ? EtatDuBouton.Equipe : EtatDuBouton.Placer;
                }
                return porte ? EtatDuBouton.Equipe : EtatDuBouton.Equiper;
            }
            return enVente ? EtatDuBouton.Acheter : EtatDuBouton.AObtenir;
        }

        // Le modele d'equipement de l'article au centre, avec son nom, son rang, son prix et sa provenance.
        private UI2ModeleDEquipement.Carte CarteDuModele(Article a, int index, string langue, out string nom, out int rang, out string prix, out Sprite piece, out UI2SourcesDesObjets.SourceDObjet source)
        {
            // Every out value is set first, so the early returns leave defined results.
            source = default(UI2SourcesDesObjets.SourceDObjet);
            nom = string.Empty;
            rang = 0;
            prix = null;
            piece = null;
            // designeeSansToucher is true when the centre card is not the touched one, for example
            // with index 3 and indexTouche -1 after a rebuild.
            UI2ModeleDEquipement.Carte carte = new UI2ModeleDEquipement.Carte { designeeSansToucher = index != indexTouche };
            // The past index is read lazily here. PeindreLaFiche rereads it before each call.
            if (indexDuPasse == null)
            {
                indexDuPasse = UI2SourcesDesObjets.IndexDuPasse.Lire();
            }
            UI2FamillesDeVitrine.Famille famille = familleOuverte >= 0 && familleOuverte < UI2FamillesDeVitrine.Collection.Length ? UI2FamillesDeVitrine.Collection[familleOuverte] : null;
            // The family lookup is bounds-checked. The faceplate kind marks the card as a face,
            // and workshop or face families are adjustable.
            carte.visage = famille != null && famille.kind == "faceplate";
            carte.familleReglable = famille != null && (famille.atelier || carte.visage);
            if (a == null)
            {
                // With no article, only the family flags are set.
                return carte;
            }
            if (a.accessoire)
            {
                if (a.creer)
                {
                    // Create is shown as an owned empty card with no rank or price.
                    carte.aucun = true;
                    carte.possede = true;
                    nom = MotCollection("ui2_vitrine_creer", "Create");
                    return carte;
                }
                if (a.aucun)
                {
                    carte.aucun = true;
                    carte.possede = true;
                    carte.porte = EstPorte(a);
                    // Worn None uses the "none worn" term for the category. Otherwise it uses the
                    // "without" term.
                    nom = carte.porte ? MotCollection(TermeAucunPorte(categorie), "None") : MotCollection(TermeSans(categorie), "None");
                    return carte;
                }
                UI2Stubs.Cosmetique c = a.cosmetique;
                bool offre = TrouverOffre(c.cle, out UI2Boutique.Article article);
                nom = UI2CasseDePhrase.EnPhrase(c.nom);
                rang = RangDeLAccessoire(c, offre, article);
                carte.possede = c.possede;
                carte.porte = EstPorte(a);
                // Only owned items can be unavailable, and only when their content state blocks
                // equipping.
                carte.indisponible = c.possede && UI2Resultat.EquipementEmpeche(UI2Resultat.EtatDuContenuDe(c.cle));
                carte.enVente = offre && !c.possede;
                source = UI2SourcesDesObjets.Deduire(UI2Stubs.IdentifiantServeurDuCosmetique(c), c.cle, c.possede, null, carte.enVente, EstVenduEnBoutique(c), indexDuPasse);
                // An unowned studio piece that is not a served creation has its source passed
                // through SansProvenanceInventee.
                if (!c.possede && UI2PiecesDeStudio.TryTrouver(c.cle, out UI2PiecesDeStudio.Piece _) && !UI2CreationsServies.EstUnePieceServie(c.cle))
                {
                    source = UI2SourcesDesObjets.SansProvenanceInventee(source);
                }
                if (carte.enVente)
                {
                    prix = UI2ShopOffer.Nombre(article.prix);
                    piece = article.monnaie == UI2Boutique.Monnaie.CristalViolet ? monnaieCredits : monnaieBaps;
                }
            }
            else if (a.entree != null)
            {
                UI2EditeurDeCarte.Entree e = a.entree;
                nom = UI2EditeurDeCarte.Nom(e, langue);
                rang = e.aucune ? 0 : e.rang;
                // A reward is on sale only when it is not owned and the shop has an offer for its
                // id.
                bool enVente = !e.possede && UI2Boutique.TryOffreDeRecompense(e.id, out UI2Boutique.Article _);
                carte.emote = e.kind == "emote" && !e.aucune;
                carte.aucun = e.aucune;
                carte.possede = e.possede || e.aucune;
                // An emote is worn when its slot equals the selected wheel slot and is not
                // negative. With slot 2 and wheel slot 2 it is worn, and with slot -1 it never is.
                // Other kinds use equipe.
                carte.porte = carte.emote ? e.emplacement == emplacementDeRoue && e.emplacement >= 0 : e.equipe;
                carte.indisponible = e.retire;
                carte.enVente = enVente;
                // None entries get an empty source. Counting as purchasable needs achetable set,
                // nonAchetable clear, and a positive price in either currency.
                source = e.aucune
                    ? default(UI2SourcesDesObjets.SourceDObjet)
                    : UI2SourcesDesObjets.Deduire(e.id, e.cle, e.possede, e.source, enVente, e.achetable && !e.nonAchetable && (e.prixCredits > 0 || e.prixBaps > 0), indexDuPasse);
                if (enVente)
                {
                    // A positive credits price wins; otherwise the baps price and icon are used.
                    bool enCredits = e.prixCredits > 0;
                    prix = UI2HubScreen.Nombre(enCredits ? e.prixCredits : e.prixBaps);
                    piece = enCredits ? monnaieCredits : monnaieBaps;
                }
            }
            // The destination is copied last, so every branch, including the empty source, sets
            // it.
            carte.destination = source.destination;
            return carte;
        }

        // Vendu en boutique : reference dans les articles ou la rotation, par identifiant serveur ou par cle.
        private static bool EstVenduEnBoutique(UI2Stubs.Cosmetique objet)
        {
            // Both the shop articles and the rotation are searched, and a null list is skipped.
            // Empty references are ignored, and a reference matches either the server id or the
            // local key, case-insensitively.
            string identifiant = UI2Stubs.IdentifiantServeurDuCosmetique(objet);
            foreach (IList<UI2Boutique.Article> liste in new IList<UI2Boutique.Article>[] { UI2Boutique.Articles, UI2Boutique.Rotation })
            {
                for (int i = 0; liste != null && i < liste.Count; i++)
                {
                    string reference = liste[i].reference;
                    if (string.IsNullOrEmpty(reference)) continue;
                    if (string.Equals(reference, identifiant, StringComparison.OrdinalIgnoreCase) || string.Equals(reference, objet.cle, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only glasses and shoes have their own term. Every other category falls back to the hat
        /// term.
        /// </summary>
        private static string TermeAucunPorte(string cat)
        {
            if (cat == "glasses") return "ui2_vitrine_aucunes_lunettes";
            if (cat == "shoes") return "ui2_vitrine_aucunes_chaussures";
            return "ui2_vitrine_aucun_chapeau";
        }

        private void PeindreLaFiche()
        {
            string lg = UI2Strings.CurrentLanguageCode();
            Article centre = ArticleDuCentre();
            int indexCentre = bande != null ? bande.IndexCentre : -1;
            // The past index is reread on each paint, so the provenance follows the current pass
            // data.
            indexDuPasse = UI2SourcesDesObjets.IndexDuPasse.Lire();
            UI2ModeleDEquipement.Carte carte = CarteDuModele(centre, indexCentre, lg, out string nom, out int rang, out string prix, out Sprite piece, out UI2SourcesDesObjets.SourceDObjet source);
            SourceCourante = source;
            // With no centre article, both actions are Aucune and every line is empty.
            ActionPrincipaleCourante = centre != null ? UI2ModeleDEquipement.Principale(carte) : UI2ModeleDEquipement.ActionPrincipale.Aucune;
            ActionSecondaireCourante = centre != null ? UI2ModeleDEquipement.Secondaire(carte) : UI2ModeleDEquipement.ActionSecondaire.Aucune;
            LigneDeSourceCourante = centre != null ? UI2SourcesDesObjets.Ligne(SourceCourante, carte.possede, lg) : string.Empty;
            LigneDeSourceCourteCourante = centre != null ? UI2SourcesDesObjets.LigneCourte(SourceCourante, carte.possede, lg) : string.Empty;
            LigneDeSourceTresCourteCourante = centre != null ? UI2SourcesDesObjets.LigneTresCourte(SourceCourante, carte.possede, lg) : string.Empty;
            // Create gets a default detail because it has no collection object.
            DetailCourant = centre != null && !centre.creer ? UI2SourcesDesObjets.Detail(SourceCourante, carte.possede, lg) : default;
            LigneDePortCourante = centre != null ? UI2ModeleDEquipement.LigneDePort(carte, centre.accessoire,
                NomDeLaCreatureRegardee(), lg, centre.aucun && !centre.creer ? TermeDuVide() : null) : string.Empty;
            if (centre != null && centre.creer)
            {
                // Article Creer : pas d'objet de collection, la ligne renvoie a l'atelier et aucun bouton n'est propose.
                ActionPrincipaleCourante = UI2ModeleDEquipement.ActionPrincipale.Aucune;
                ActionSecondaireCourante = UI2ModeleDEquipement.ActionSecondaire.Aucune;
                LigneDeSourceCourante = UI2Strings.Resolve("ui2_vitrine_creer_atelier", lg, "in the Workshop");
                LigneDeSourceCourteCourante = LigneDeSourceCourante;
                LigneDeSourceTresCourteCourante = string.Empty;
                LigneDePortCourante = string.Empty;
            }

            UI2ModeleDEquipement.ActionPrincipale action = ActionPrincipaleCourante;
            SetText(ficheNom, nom);
            UI2EtiquetteDeRarete.PeindreLeNom(ficheNom, rang);
            // The rarity chip shows only for a centre article with a positive rank.
            bool rarete = centre != null && rang > 0;
            if (ficheRarete != null)
            {
                Allumer(ficheRarete.gameObject, rarete);
                if (rarete)
                {
                    SetText(ficheRareteTexte, UI2Strings.Resolve(UI2Boutique.TermeDeRarete(rang), lg, string.Empty));
                    UI2RareteClaire.PeindreLeChip(ficheRarete, ficheRareteTexte, rang);
                    UI2CarteDeVitrine.TenirLeMotDansSaPastille(ficheRarete, ficheRareteTexte);
                }
            }
            PeindreLaLigneDeLaFiche(centre);
            if (boutonUnique != null)
            {
                // The button is hidden when there is no action. Indisponible keeps it visible but
                // unusable further down.
                Allumer(boutonUnique.gameObject, centre != null && action != UI2ModeleDEquipement.ActionPrincipale.Aucune);
                string label;
                switch (action)
                {
                    case UI2ModeleDEquipement.ActionPrincipale.Equiper: label = MotCollection("ui2_vitrine_bouton_equiper", "EQUIP"); break;
                    case UI2ModeleDEquipement.ActionPrincipale.Placer:
                        // The wheel slot is shown 1-based: slot 0 reads as 1.
                        label = UI2Strings.Format("ui2_vitrine_bouton_placer", lg, "PLACE IN {0}",
                            (emplacementDeRoue + 1).ToString(CultureInfo.InvariantCulture));
                        break;
                    case UI2ModeleDEquipement.ActionPrincipale.Acheter:
                        label = UI2Strings.Format("ui2_vitrine_bouton_acheter", lg, "BUY  {0}", prix ?? string.Empty);
                        break;
                    case UI2ModeleDEquipement.ActionPrincipale.VoirAuPasse: label = MotCollection("ui2_vitrine_bouton_voir_au_passe", "SEE IN THE PASS"); break;
                    case UI2ModeleDEquipement.ActionPrincipale.VoirLeClassement: label = MotCollection("ui2_vitrine_bouton_voir_le_classement", "SEE RANKING"); break;
                    case UI2ModeleDEquipement.ActionPrincipale.Indisponible: label = MotCollection("ui2_vitrine_bouton_indisponible", "UNAVAILABLE"); break;
                    default: label = string.Empty; break;
                }
                SetText(boutonUnique.label, label);
                // Le glyphe du bouton accompagne Equiper et Placer quand aucune piece de monnaie n'est affichee.
                bool actionParMain = piece == null && (action == UI2ModeleDEquipement.ActionPrincipale.Equiper || action == UI2ModeleDEquipement.ActionPrincipale.Placer);
                Allumer(boutonUniqueGlyphe != null ? boutonUniqueGlyphe.gameObject : null, actionParMain);
                boutonUnique.SetUsable(action != UI2ModeleDEquipement.ActionPrincipale.Indisponible);
                if (boutonUniqueMonnaie != null)
                {
                    boutonUniqueMonnaie.sprite = action == UI2ModeleDEquipement.ActionPrincipale.Acheter ? piece : null;
                    // The currency icon appears only for Acheter, and only when a coin sprite
                    // exists.
                    Allumer(boutonUniqueMonnaie.gameObject, action == UI2ModeleDEquipement.ActionPrincipale.Acheter && piece != null);
                }
            }

            AllumerAjuster();

            // La roue de la fiche n'est allumee que dans la vitrine de la famille des emotes.
            bool roueEnVue = familleOuverte == 8;
            Allumer(ficheRoue != null ? ficheRoue.gameObject : null, enVitrine && roueEnVue);
            // The wheel cases are repainted whenever the emote family is open, even though the
            // wheel is visible only inside the showcase.
            if (roueEnVue) PeindreLaRoueDeLaFiche();
            // Les onglets du disque ne sont allumes que dans la vitrine de la famille du disque.
            bool disqueEnVue = familleOuverte == 3;
            Allumer(ficheDisque != null ? ficheDisque.gameObject : null, enVitrine && disqueEnVue);
            // The first tab is lit when disqueSkin is true and the others when it is false. With
            // disqueSkin true, tab 0 is on and tab 1 is off.
            for (int i = 0; i < ficheDisqueOnglets.Length; i++)
            {
                PoserLOnglet(ficheDisqueOnglets[i], (i == 0) == disqueSkin);
            }
        }

        // Les cases de la roue de la fiche portent le numero de leur emplacement, en gras quand une emote y est posee.
        private void PeindreLaRoueDeLaFiche()
        {
            // Null cases are skipped. The selected wheel slot is highlighted, and a case is bold
            // when the account has an emote equipped in that slot; labels read 1 to N.
            for (int i = 0; i < ficheRoueCases.Length; i++)
            {
                UI2ButtonStyle bouton = ficheRoueCases[i];
                if (bouton == null) continue;
                PoserLOnglet(bouton, i == emplacementDeRoue);
                bool surLaCase = !string.IsNullOrEmpty(UI2RecompensesDuCompte.Equipe.Emote(i));
                if (bouton.label != null)
                {
                    bouton.label.text = (i + 1).ToString(CultureInfo.InvariantCulture);
                    bouton.label.fontStyle = surLaCase ? FontStyles.Bold : FontStyles.Normal;
                }
            }
        }
    }
}
