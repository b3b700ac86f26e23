/*
 * Runs the collection screen's showcase and the panels around it. When the showcase has no items,
 * it paints a state view: a glyph, a localized title and line, and an optional retry button. It
 * runs a creature sheet inside the see-all panel: the shared grid is rebound to the sheet source
 * while the sheet is open and back to the regular grid source when it closes. It waits for
 * generated-piece portraits through a list of pending waits keyed by item and watched creature. It
 * starts purchases on the spot. Static request fields are set by DemanderLObjet and
 * DemanderLaFamille, then consumed once the screen opens or resumes. Each request is stamped with
 * the session generation and dropped when the session has changed.
 */
using System;
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2CollectionScreen : UI2HubScreen, UI2ISourceDeBande
    {
        /// <summary>Ce que la vitrine affiche quand elle n'a pas d'objets à montrer.</summary>
        private EtatDeVitrine DireLEtat(EtatDesRecompenses etat)
        {
            // Each known reward state gets a localization term plus an English fallback; any other
            // state falls through to the empty case, whose detail line depends on the panel
            // filter.
            switch (etat)
            {
                case EtatDesRecompenses.Chargement:
                    return new EtatDeVitrine { glyphe = GlypheDEtat.Chargement, titre = "ui2_vitrine_etat_chargement", repliTitre = "Loading…" };
                case EtatDesRecompenses.Bientot:
                    return new EtatDeVitrine { glyphe = GlypheDEtat.Bientot, titre = "ui2_carte_bientot", repliTitre = "Coming soon", ligne = "ui2_carte_bientot_detail", repliLigne = string.Empty };
                case EtatDesRecompenses.Erreur:
                    return new EtatDeVitrine { glyphe = GlypheDEtat.Panne, titre = "ui2_vitrine_etat_panne", repliTitre = "Collection unavailable", ligne = "ui2_vitrine_etat_panne_ligne", repliLigne = "Check your connection.", reessayer = true };
                case EtatDesRecompenses.SansSession:
                    return new EtatDeVitrine { glyphe = GlypheDEtat.SansSession, titre = "ui2_vitrine_etat_session", repliTitre = "Not logged in", ligne = "ui2_collection_recompenses_session", repliLigne = "Log in to see your rewards." };
                default:
                    // Only the shop and owned filters have an explanatory line; with any other
                    // filter the line stays null, and PeindreLEtatDeVitrine then hides the text
                    // object.
                    string ligne = filtreDuPanneau == FiltreDuPanneau.EnBoutique ? "ui2_vitrine_etat_vide_boutique"
                        : filtreDuPanneau == FiltreDuPanneau.Possedes ? "ui2_vitrine_etat_vide_possedes"
                        : null;
                    return new EtatDeVitrine { glyphe = GlypheDEtat.Vide, titre = "ui2_vitrine_etat_vide", repliTitre = "Nothing here", ligne = ligne, repliLigne = string.Empty };
            }
        }

        private void PeindreLEtatDeVitrine(EtatDeVitrine e)
        {
            // The language is read once so every string in this paint resolves in the same
            // language.
            string langue = UI2Strings.CurrentLanguageCode();
            if (etatRecompensesGlyphe != null)
            {
                int index = (int)e.glyphe;
                // The glyph enum value is used directly as an index into the sprite array; an
                // index past the end, or a missing array, leaves the sprite null.
                Sprite glyphe = glyphesDEtat != null && index < glyphesDEtat.Length ? glyphesDEtat[index] : null;
                // Une famille vide reprend le glyphe de son entrée du rail.
                if (e.glyphe == GlypheDEtat.Vide && familleOuverte >= 0 && entreesDuRail != null && familleOuverte < entreesDuRail.Length
                    && entreesDuRail[familleOuverte] != null && entreesDuRail[familleOuverte].glyphe != null
                    && entreesDuRail[familleOuverte].glyphe.sprite != null)
                    glyphe = entreesDuRail[familleOuverte].glyphe.sprite;
                etatRecompensesGlyphe.sprite = glyphe;
                // With no sprite the image component is turned off instead of being drawn without
                // one.
                etatRecompensesGlyphe.enabled = glyphe != null;
            }
            UI2HubScreen.SetText(etatRecompensesTitre, UI2Strings.Resolve(e.titre, langue, e.repliTitre));
            // The detail text is only written when a line exists; otherwise its object is switched
            // off and its previous text just stays hidden.
            bool avecLigne = !string.IsNullOrEmpty(e.ligne);
            if (avecLigne) UI2HubScreen.SetText(etatRecompensesTexte, UI2Strings.Resolve(e.ligne, langue, e.repliLigne));
            Allumer(etatRecompensesTexte != null ? etatRecompensesTexte.gameObject : null, avecLigne);
            // Only the error state sets reessayer, so the retry button appears for that state
            // alone.
            Allumer(boutonReessayer != null ? boutonReessayer.gameObject : null, e.reessayer);
        }

        public static bool EstUnSkinDeDisque(string cle) => SOLVEDEX.Recompenses.DisqueDeSkin.EstUnSkinDeDisque(cle);

        /// <summary>La grille de la rubrique Accessoires ne montre QUE ses objets : les
        /// boomerangs sont les autres accessoires, chacun dans son emplacement.</summary>
        public static bool EmplacementDuSkin(UI2EditeurDeCarte.Entree e, Groupe rubrique)
        {
            // A null or "none" entry belongs only to the Accessoires section. Otherwise the
            // disc-skin test must match the section: a disc-skin key in Accessoires gives true ==
            // true, so it shows; the same key in another section gives true == false, so it is
            // hidden; a non-skin key in Accessoires gives false == true, so it is hidden.
            if (e == null || e.aucune) return rubrique == Groupe.Accessoires;
            return EstUnSkinDeDisque(e.cle) == (rubrique == Groupe.Accessoires);
        }

        /// <summary>
        /// Same rule as EmplacementDuSkin, applied to the group currently open.
        /// </summary>
        private bool DisqueDansCeGroupe(string cle) => EstUnSkinDeDisque(cle) == (groupe == Groupe.Accessoires);

        /// <summary>
        /// Scans the owned items for a boomerang whose disc-skin flag equals skins and which is
        /// marked new. It stops at the first hit and returns false for an empty list.
        /// </summary>
        private static bool DisquesANouveau(bool skins)
        {
            System.Collections.Generic.IList<UI2RecompensesDuCompte.Objet> possedes = UI2RecompensesDuCompte.Possedes;
            for (int i = 0; i < possedes.Count; i++)
            {
                UI2RecompensesDuCompte.Objet objet = possedes[i];
                if (objet != null
                    && objet.kind == "boomerang"
                    && EstUnSkinDeDisque(objet.cle) == skins
                    && UI2NouveautesDeRecompenses.EstNouveau(objet))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Family index 3 is the one the disc helpers open, both here and in
        /// OuvrirLaRubriqueDuDisque.
        /// </summary>
        public bool DisqueOuvert => enVitrine && familleOuverte == 3;

        /// <summary>L'entrée vide n'est portée que si le service a répondu et que
        /// rien n'est équipé dans ce groupe.</summary>
        private void RejugerLOrigineDuDisque(System.Collections.Generic.List<UI2EditeurDeCarte.Entree> liste)
        {
            // The none entry can count as equipped only after the account rewards have been
            // served; before that it is never marked.
            bool characterHub = UI2RecompensesDuCompte.EtatCourant == UI2RecompensesDuCompte.Etat.Servi;
            bool skins = groupe == Groupe.Accessoires;
            string equipe = UI2RecompensesDuCompte.Equipe.IdentiteDuDisque(skins);
            for (int i = 0; i < liste.Count; i++)
            {
                if (liste[i].aucune)
                {
                    // For example, once the service has answered and no disc identity is equipped
                    // for this side, the none entry shows as equipped. In the Accessoires group it
                    // gets no empty-state term, and in other groups it gets the origin-trail term.
                    liste[i].equipe = characterHub && string.IsNullOrEmpty(equipe);
                    liste[i].termeDuVide = skins ? null : TermeDeLaTraineeDOrigine;
                }
            }
            // Sorting runs last, after the none entries carry their new flags.
            UI2EditeurDeCarte.Trier(liste);
        }

        /// <summary>Une sous-rubrique s'ouvre depuis les autres rubriques en un seul
        /// geste : on arrive DEDANS, pas dans la liste des boomerangs.</summary>
        public void OuvrirLaRubriqueDuDisque(bool skin)
        {
            // If the disc family is already open, only the sub-family switches. Otherwise the side
            // is stored before family 3 is opened.
            if (DisqueOuvert) { ChoisirLaSousFamilleDuDisque(skin); return; }
            disqueSkin = skin;
            OuvrirLaFamille(3, true);
        }

        public bool FeuilleOuverte => feuilleOuverte;
        public int CreaturesDeLaFeuille => creaturesDeLaFeuille.Count;

        public void OuvrirLaFeuilleDesCreatures()
        {
            // Reopening is a no-op, and so is a missing panel or grid, since the sheet borrows
            // both from the see-all view.
            if (feuilleOuverte || panneauToutVoir == null || grilleToutVoir == null) return;
            // See-all and the sheet share one panel, so see-all is closed without its animation
            // before the sheet takes over.
            if (toutVoirOuvert) FermerToutVoirSansAnimer();
            // The creature list is built before the grid is bound, so the sheet source already
            // holds its data.
            ConstruireLaFeuille();
            feuilleOuverte = true;
            // The sheet source is created once and reused on later openings.
            if (sourceDeLaFeuille == null) sourceDeLaFeuille = new SourceDeLaFeuille(this);
            grilleToutVoir.Lier(sourceDeLaFeuille, CarteDeLaGrille());
            PeindreLaTeteDeLaFeuille(true);
            Allumer(panneauToutVoir.gameObject, true);
            if (miseEnPage != null)
            {
                // The layout is told to hide the showcase behind the sheet; Poser gets -1 as the
                // family when the screen is not in showcase mode.
                miseEnPage.masquerLaVitrine = true;
                miseEnPage.Poser(etat, enVitrine ? familleOuverte : -1);
            }
            Allumer(boutonAjuster != null ? boutonAjuster.gameObject : null, false);
            Allumer(boutonRejouer != null ? boutonRejouer.gameObject : null, false);
            RetenirLApercuSousToutVoir();
            // The grid rebuilds scrolled to the watched creature. A missing creature yields -1,
            // which Mathf.Max clamps to the first card.
            grilleToutVoir.Reconstruire(CarteDeLaGrille(), Mathf.Max(0, IndexDeLaRegardeeDansLaFeuille()));
            fonduToutVoir = UI2Motion.TuerLeTween(fonduToutVoir);
            if (groupeToutVoir != null)
            {
                // Outside play mode the duration is 0 and the panel is set fully opaque at once.
                // Otherwise it starts transparent and fades in; SetUpdate(true) lets the tween run
                // independently of Time.timeScale.
                float duree = Application.isPlaying ? UI2Motion.Duree(0.22f) : 0f;
                groupeToutVoir.alpha = duree > 0f ? 0f : 1f;
                if (duree > 0f) fonduToutVoir = Suivre(groupeToutVoir.DOFade(1f, duree).SetEase(Ease.OutQuart).SetUpdate(true));
            }
            // Focus is only moved when playing and an EventSystem exists.
            if (Application.isPlaying && EventSystem.current != null) grilleToutVoir.SelectionnerLeFocus();
        }

        public void FermerLaFeuilleDesCreatures()
        {
            // Closing twice does nothing; the flag is cleared first, and any running fade is
            // killed before the panel is hidden.
            if (!feuilleOuverte) return;
            feuilleOuverte = false;
            fonduToutVoir = UI2Motion.TuerLeTween(fonduToutVoir);
            PeindreLaTeteDeLaFeuille(false);
            // The grid is handed back to the regular see-all source, if one exists.
            if (grilleToutVoir != null && sourceDeLaGrille != null) grilleToutVoir.Lier(sourceDeLaGrille, CarteDeLaGrille());
            Allumer(panneauToutVoir != null ? panneauToutVoir.gameObject : null, false);
            if (miseEnPage != null)
            {
                miseEnPage.masquerLaVitrine = false;
                miseEnPage.Poser(etat, enVitrine ? familleOuverte : -1);
            }
            AllumerAjuster();
            RetenirLApercuSousToutVoir();
            if (!enVitrine) signatureVitrine = null;
            PeindreLaPlaque();
            // Keyboard or gamepad focus returns to the plate button after closing.
            Selectable sortie = boutonPlaque != null ? boutonPlaque.GetComponent<Selectable>() : null;
            if (sortie != null && Application.isPlaying && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(sortie.gameObject);
        }

        /// <summary>Une seule creature a l'essayage : on pose ce choix, et les donnees
        /// ne sont reappliquees que si la creature regardee a change.</summary>
        public void ChoisirLaCreatureDeLaFeuille(string identifiant)
        {
            if (string.IsNullOrEmpty(identifiant)) return;
            // Regarder reports whether the watched creature changed. The sheet closes either way,
            // and data is reapplied only on a change, so picking the creature already watched just
            // closes the sheet.
            bool change = UI2Cosmetiques.Regarder(identifiant);
            FermerLaFeuilleDesCreatures();
            if (change) ApplyData();
        }

        private void ConstruireLaFeuille()
        {
            // The list is rebuilt from scratch with owned roster creatures that have an
            // identifier, skipping exact duplicates. The watched creature is then put first if the
            // case-insensitive lookup does not find it. For example, roster [A owned, B locked, A
            // owned] with C watched gives [C, A].
            creaturesDeLaFeuille.Clear();
            System.Collections.Generic.IList<UI2Stubs.CreatureDuRoster> roster = UI2Stubs.Roster;
            for (int i = 0; roster != null && i < roster.Count; i++)
            {
                if (roster[i].etat != UI2Stubs.EtatDeVignette.Possedee || string.IsNullOrEmpty(roster[i].identifiant)) continue;
                if (!creaturesDeLaFeuille.Contains(roster[i].identifiant)) creaturesDeLaFeuille.Add(roster[i].identifiant);
            }
            string regardee = UI2Cosmetiques.CreatureRegardee;
            if (!string.IsNullOrEmpty(regardee) && IndexDeLaRegardeeDansLaFeuille() < 0) creaturesDeLaFeuille.Insert(0, regardee);
        }

        private int IndexDeLaRegardeeDansLaFeuille()
        {
            string regardee = UI2Cosmetiques.CreatureRegardee;
            for (int i = 0; i < creaturesDeLaFeuille.Count; i++)
                if (string.Equals(creaturesDeLaFeuille[i], regardee, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        private void PeindreLaTeteDeLaFeuille(bool feuille)
        {
            // Filter buttons show only outside sheet mode.
            for (int i = 0; filtresToutVoir != null && i < filtresToutVoir.Length; i++) Allumer(filtresToutVoir[i] != null ? filtresToutVoir[i].gameObject : null, !feuille);
            TextMeshProUGUI titre = TitreDeLaFeuille();
            // In sheet mode the counter is hidden unless there is no dedicated title, in which
            // case the counter object carries the sheet title text instead.
            Allumer(compteurToutVoir != null ? compteurToutVoir.gameObject : null, !feuille || titre == null);
            if (titre != null) Allumer(titre.gameObject, feuille);
            if (feuille) UI2HubScreen.SetText(titre != null ? titre : compteurToutVoir, MotCollection("ui2_vitrine_feuille_titre", "Who are you dressing?"));
        }

        private TextMeshProUGUI TitreDeLaFeuille() => titreDeLaFeuille;

        /// <summary>
        /// Resolves a term in the current language, falling back to repli (empty by default).
        /// </summary>
        private static string MotCollection(string terme, string repli = "")
            => UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli);

        /// <summary>La boutique rend désormais un identifiant serveur. Une carte peut
        /// encore être ouverte avec l'ancien identifiant local ; la vitrine le rattache
        /// alors à l'offre serveur du même cosmétique.</summary>
        public static bool TrouverOffre(string id, out UI2Boutique.Article article)
        {
            // A known local cosmetic id is translated to its server identifier; any other id is
            // used as is. An article matches on either form, ignoring case. Only cosmetic articles
            // count, and the first match wins.
            string identifiantServeur = UI2Stubs.TryGetCosmetique(id, out UI2Stubs.Cosmetique objet)
                ? UI2Stubs.IdentifiantServeurDuCosmetique(objet)
                : id;
            foreach (UI2Boutique.Article a in UI2Boutique.Vitrine)
            {
                if (a.nature == UI2Boutique.NatureDArticle.Cosmetique &&
                    (string.Equals(a.reference, id, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(a.reference, identifiantServeur, StringComparison.OrdinalIgnoreCase)))
                {
                    article = a;
                    return true;
                }
            }
            // On a miss the out value is the default article and false is returned.
            article = default;
            return false;
        }

        /// <summary>
        /// Reports 0 whenever the badge does not exist or is hidden, whatever count was last set.
        /// </summary>
        public int CompteurDesCreationsEnCours => pastilleDesCreations != null && pastilleDesCreations.activeSelf ? compteurDesCreationsPose : 0;

        private void PoserLeCompteurDesCreations()
        {
            // The badge sits on the my-creations button in showcase mode or when no locker is
            // active; otherwise it sits on the current locker.
            UI2ButtonStyle panneau = enVitrine || casierEnCours == null ? boutonMesCreations : casierEnCours;
            if (panneau == null) return;
            // The count is the sum of the creature and accessory creation badges.
            int en = UI2NotificationsDeCreation.Pastille(UI2Creation.Sujet.Creature)
                     + UI2NotificationsDeCreation.Pastille(UI2Creation.Sujet.Accessoire);
            if (pastilleDesCreations == null)
            {
                // The badge is only created when there is something to show and a template exists.
                // Once created, it is reparented when the host changes and keeps being updated,
                // even down to 0.
                if (en <= 0 || bandeauBadgeCourrier == null) return;
                pastilleDesCreations = Instantiate(bandeauBadgeCourrier, panneau.transform, false);
                pastilleDesCreations.name = "PastilleCreationsEnCours";
                pastilleDesCreationsTexte = pastilleDesCreations.GetComponentInChildren<TextMeshProUGUI>(true);
            }
            else if (pastilleDesCreations.transform.parent != panneau.transform)
                pastilleDesCreations.transform.SetParent(panneau.transform, false);
            compteurDesCreationsPose = en;
            UI2Pastille.Poser(pastilleDesCreations, en, "creations-en-cours", false);
            // At 0 the label is emptied rather than showing "0".
            UI2HubScreen.SetText(pastilleDesCreationsTexte, en > 0 ? en.ToString() : string.Empty);
        }

        /// <summary>L'illustration d'une pièce générée. Sans elle, rien n'est montré
        /// tant que son portrait n'est pas arrivé.</summary>
        private Sprite IllustrationDe(UI2Stubs.Cosmetique objet)
        {
            // Only generated pieces have an illustration; anything else gets null.
            if (!UI2Cosmetiques.EstUnePieceGeneree(objet.cle)) return null;
            Sprite recopie = UI2PortraitsDeCreations.Connu(objet.cle);
            // Une pièce qui n'est pas servie par le service des créations prend son
            // portrait public.
            if (recopie == null && !UI2CreationsServies.EstUnePieceServie(objet.cle))
                return PortraitPublicDe(objet.cle);
            // A cached portrait is returned immediately. Outside play mode, or while the screen is
            // inactive, nothing is loaded and the cached value (possibly null) is returned.
            if (recopie != null || !Application.isPlaying || !isActiveAndEnabled) return recopie;
            // A load is started if one is needed. While it is in flight, one wait per item and
            // creature is registered and polled by a coroutine, and null is returned until
            // QuandLePortraitArrive repaints.
            if (UI2PortraitsDeCreations.AChargerPour(objet.cle))
                UI2PortraitsDeCreations.Charger(objet.cle, null);
            if (UI2PortraitsDeCreations.EnVol(objet.cle))
            {
                AttenteDePortrait attente = LierUneAttente(objet.cle, UI2Cosmetiques.CreatureRegardee);
                if (attente != null) LancerCoroutine(AttendreLArrivee(attente));
            }
            return null;
        }

        /// <summary>Le portrait public d'une pièce : connu tout de suite, ou attendu
        /// pour la creature regardee.</summary>
        private Sprite PortraitPublicDe(string id)
        {
            // A known portrait is returned at once; nothing is requested outside play mode or
            // while the screen is inactive.
            Sprite trouve = UI2PiecesDeStudio.PortraitConnu(id);
            if (trouve != null || !Application.isPlaying || !isActiveAndEnabled) return trouve;
            AttenteDePortrait attente = LierUneAttente(id, UI2Cosmetiques.CreatureRegardee);
            // A null wait means a live request already exists for this item and creature, so no
            // second one is made.
            if (attente == null) return null;
            Sprite recu = UI2PiecesDeStudio.Portrait(id, sprite => QuandLePortraitArrive(attente), out bool enVol);
            // When the portrait came back synchronously, the wait is marked dead so the next
            // LierUneAttente prunes it.
            if (!enVol) attente.vivante = false;
            return recu;
        }

        /// <summary>Une demande par portrait et par creature : un seul objet peut figurer
        /// sur la bande et sur le casier sans relancer la demande.</summary>
        private AttenteDePortrait LierUneAttente(string id, string creature)
        {
            // Walks backwards so RemoveAt does not skip entries. Dead waits are pruned on the way.
            // A live wait for the same id (exact match) and creature (ignoring case) returns null,
            // telling the caller not to request again.
            for (int i = portraitsAttendus.Count - 1; i >= 0; i--)
            {
                AttenteDePortrait attente = portraitsAttendus[i];
                if (!attente.vivante) portraitsAttendus.RemoveAt(i);
                else if (attente.id == id && string.Equals(attente.creature, creature, StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            AttenteDePortrait nouvelle = new AttenteDePortrait { id = id ?? string.Empty, creature = creature ?? string.Empty };
            portraitsAttendus.Add(nouvelle);
            // The handle reports the wait as running while it is alive, and cancelling it marks
            // the wait dead, which also ends the polling coroutine.
            SuivreHandle("portrait-" + nouvelle.id, () => nouvelle.vivante, () => nouvelle.vivante = false);
            return nouvelle;
        }

        private IEnumerator AttendreLArrivee(AttenteDePortrait attente)
        {
            while (attente.vivante && UI2PortraitsDeCreations.EnVol(attente.id)) yield return null;
            QuandLePortraitArrive(attente);
        }

        private void QuandLePortraitArrive(AttenteDePortrait attente)
        {
            // The flag is read and then cleared, so each wait acts at most once, even when a
            // callback and the coroutine both reach it.
            bool vivante = attente.vivante;
            attente.vivante = false;
            // Nothing repaints if the wait was already used, the screen is destroyed or inactive,
            // no portrait is known from either source, or the watched creature changed since the
            // wait began.
            if (!vivante || this == null || !isActiveAndEnabled ||
                (UI2PortraitsDeCreations.Connu(attente.id) == null && UI2PiecesDeStudio.PortraitConnu(attente.id) == null) ||
                !string.Equals(UI2Cosmetiques.CreatureRegardee ?? string.Empty, attente.creature, StringComparison.OrdinalIgnoreCase)) return;
            // Only views that actually show the item repaint: the strip in showcase mode, and the
            // locker when the watched creature wears it.
            if (enVitrine && LaBandeMontre(attente.id) && bande != null) bande.Rafraichir();
            if (LeCasierMontre(attente.id)) PeindreLeCasier();
        }

        private bool LaBandeMontre(string id)
        {
            foreach (Article article in articles)
                if (article.accessoire && !article.aucun && article.cosmetique.cle == id) return true;
            return false;
        }

        private bool LeCasierMontre(string id)
        {
            string creature = UI2Cosmetiques.CreatureRegardee;
            foreach (UI2FamillesDeVitrine.Famille f in UI2FamillesDeVitrine.Collection)
                if (f.monde == UI2FamillesDeVitrine.Monde.Accessoire)
                {
                    // For each accessory family, the explicit cosmetic choice is checked first,
                    // then the served creation equipped in that category.
                    string porte = UI2Cosmetiques.ObjetDe(creature, f.categorie);
                    if (string.IsNullOrEmpty(porte)) porte = UI2CreationsServies.EquipeeDans(creature, f.categorie);
                    if (porte == id) return true;
                }
            return false;
        }

        private bool OuvrirOffreDe(string cle)
        {
            // Returns true only when the confirmation dialog accepted the request. In every other
            // case the try-on flag is cleared and false is returned.
            if (!TrouverOffre(cle, out UI2Boutique.Article article)) return false;
            // L'achat se confirme sur place, pour la creature regardee.
            if (UI2ConfirmationDAchat.Disponible && AcheterSurPlace(article)) return true;
            essayageEnCours = false;
            return false;
        }

        private bool AcheterSurPlace(UI2Boutique.Article article)
        {
            // The creature is captured now, so the receipt is applied to the creature watched when
            // the purchase began, even if the watch changes meanwhile.
            string creature = UI2Cosmetiques.CreatureRegardee;
            UI2ShopOffer offre = UI2ShopOffer.DArticle(article, null, null, null);
            offre.creatureCible = creature;
            return UI2ConfirmationDAchat.Demander(offre, creature, recu =>
            {
                // The callback can arrive after the screen is destroyed, so it does nothing then.
                if (this == null) return;
                RevenirApresLAchat(recu, creature);
            });
        }

        private void RevenirApresLAchat(UI2RecuDAchat recu, string creature)
        {
            // Data is refreshed before the receipt is examined, so even a cancelled or non-article
            // purchase repaints.
            ApplyData();
            if (recu == null || recu.offre == null || recu.offre.genre != UI2ShopOffer.Genre.Article) return;
            UI2Boutique.Article article = recu.offre.article;
            string nom = recu.offre.Nom;
            // An article already equipped gets the worn toast at once. Otherwise only 3D cosmetics
            // ask for a deduced equipment, and the toast appears only when that verdict succeeds.
            if (UI2Boutique.EstEquipe(article))
            {
                DireQueCestPorte(nom, creature);
                return;
            }
            if (article.support != UI2Boutique.SupportDArticle.Cosmetique3D) return;
            UI2Cosmetiques.DemanderLEquipementDeduit(creature, article.reference, verdict =>
            {
                if (this == null) return;
                ApplyData();
                if (verdict.reussi) DireQueCestPorte(nom, creature);
            });
        }

        private static void DireQueCestPorte(string nom, string creature)
            => UI2Toasts.Montrer(UI2Toast.Type.Succes,
                UI2Strings.Format("ui2_bq_toast_porte", UI2Strings.CurrentLanguageCode(),
                    "{0} · worn by {1}", nom, UI2Cosmetiques.NomDeLaCreature(creature)));

        public bool CoudreLEntreeAjuster()
        {
            // Links the adjust button downward to the first locker slot for navigation; returns
            // false when either end is missing.
            Selectable bas = Sel(boutonAjuster);
            UI2EmplacementDeVitrine premier = emplacementsDuCasier != null && emplacementsDuCasier.Length > 0 ? emplacementsDuCasier[0] : null;
            Selectable haut = premier != null ? Sel(premier.bouton) : null;
            if (bas == null || haut == null) return false;
            UI2GrapheDeListe.RelierVersLeBas(bas, haut);
            return true;
        }

        protected override void OnDisable()
        {
            // Try-on, selection, preview and reward-try state are reset before the base class
            // disables.
            essayageEnCours = false;
            selection = string.Empty;
            ArreterLApercu();
            essaiRecompense = false;
            base.OnDisable();
        }

        // Une demande d'objet s'ouvre droit dessus.
        public bool ArriveeDirecte => arriveeDirecte;

        /// <summary>
        /// The order matters: DemanderLaFamille clears objetDemande, so the id is stored
        /// afterwards.
        /// </summary>
        public static void DemanderLObjet(string kind, string id)
        {
            DemanderLaFamille(kind);
            objetDemande = id;
        }

        /// <summary>Reprend un objet ou une categorie demandes pendant que l'ecran
        /// est ouvert, puis reapplique les donnees.</summary>
        public bool ReprendreLaDemandeEnAttente()
        {
            if (!IsOpen) return false;
            // A generation of 0 or more marks a pending object or family request. The category
            // request is consumed when it is read, so it applies once.
            bool objetDemande = generationObjetDemandee >= 0;
            string categorieDemandee = UI2Cosmetiques.ConsommerLaCategorieDemandee();
            if (!objetDemande && string.IsNullOrEmpty(categorieDemandee)) return false;
            if (objetDemande)
            {
                InitialiserLObjetDemande();
                // A request resumed while the screen is open is not treated as a direct arrival,
                // even though InitialiserLObjetDemande sets that flag.
                arriveeDirecte = false;
            }
            if (!string.IsNullOrEmpty(categorieDemandee))
            {
                categorie = categorieDemandee;
                selection = string.Empty;
                // A category request forces the Accessoires group. Its family index may be -1,
                // which OuvrirLaFamilleDemandee then rejects.
                groupe = Groupe.Accessoires;
                familleAOuvrir = UI2FamillesDeVitrine.IndexDe(UI2FamillesDeVitrine.Collection, categorieDemandee);
            }
            // A pending family request, if valid, overrides the family chosen above.
            ConsommerLaFamilleDemandee();
            ApplyData();
            return true;
        }

        /// <summary>Une demande faite dans une autre session est oubliee.</summary>
        private void InitialiserLObjetDemande()
        {
            // For example, a request stamped with generation 4 while the session is now 5 is
            // dropped, along with its family.
            generationObjet = UI2Stubs.GenerationDeSession;
            bool memeSession = generationObjetDemandee == generationObjet;
            objetARegarder = memeSession ? objetDemande : null;
            familleObjetARegarder = memeSession ? familleDemandee : null;
            if (!memeSession) familleDemandee = null;
            objetDemande = null;
            // -1 marks that no request is pending.
            generationObjetDemandee = -1;
            arriveeDirecte = !string.IsNullOrEmpty(objetARegarder);
        }

        private void AnnulerLArriveeDemandee()
        {
            objetARegarder = familleObjetARegarder = null;
            familleAOuvrir = -1;
            arriveeDirecte = false;
        }

        private bool OuvrirLaFamilleDemandee()
        {
            // The index is cleared before it is checked, so an out-of-range value is also
            // consumed.
            int famille = familleAOuvrir;
            familleAOuvrir = -1;
            if (famille < 0 || famille >= UI2FamillesDeVitrine.Collection.Length) return false;
            OuvrirLaFamilleSansAnnuler(famille, false, null);
            return true;
        }

        /// <summary>Mene la vitrine jusqu'a l'objet demande : un cosmetique connu
        /// directement, une recompense une fois le compte et le catalogue servis.</summary>
        private bool SuivreLArriveeSurUnObjet()
        {
            // A session change since the request was initialised drops the target.
            if (generationObjet != UI2Stubs.GenerationDeSession)
            {
                objetARegarder = familleObjetARegarder = null;
                return false;
            }
            // Only acts when this screen is open and on top of the menu stack and a target is set.
            if (!IsOpen || UI2Menus.SommetOuvert() != this || string.IsNullOrEmpty(objetARegarder)) return false;
            string identite = objetARegarder;
            // A known cosmetic resets filters so that the item can appear, then opens its
            // category's family. An unknown family shows the absent toast.
            if (UI2Stubs.TryGetCosmetique(identite, out UI2Stubs.Cosmetique objet))
            {
                objetARegarder = familleObjetARegarder = null;
                mesCreationsSeules = false;
                filtreDuPanneau = FiltreDuPanneau.Tous;
                int familleDuCosmetique = UI2FamillesDeVitrine.IndexDe(UI2FamillesDeVitrine.Collection, objet.categorie);
                if (familleDuCosmetique < 0)
                {
                    DireObjetAbsent();
                    return false;
                }
                ArriverSur(familleDuCosmetique, objet.cle);
                // Every path here returns false; progress is reported through the opened family or
                // a toast.
                return false;
            }
            // A reward target waits, uncleared, until both the catalogue and the account have been
            // served, so a later call can retry.
            if (UI2CatalogueDesRecompenses.EtatCourant != UI2RecompensesDuCompte.Etat.Servi
                || UI2RecompensesDuCompte.EtatCourant != UI2RecompensesDuCompte.Etat.Servi) return false;
            string kind = familleObjetARegarder;
            string cle = null;
            // An owned item gives its kind and key first; otherwise the catalogue is searched by
            // exact id.
            if (UI2RecompensesDuCompte.TryObjet(identite, out UI2RecompensesDuCompte.Objet possede))
            {
                kind = possede.kind;
                cle = possede.cle;
            }
            else
            {
                foreach (UI2CatalogueDesRecompenses.Article article in UI2CatalogueDesRecompenses.Articles)
                {
                    if (string.Equals(article.id, identite, StringComparison.Ordinal))
                    {
                        kind = article.kind;
                        cle = article.cle;
                        break;
                    }
                }
            }
            objetARegarder = familleObjetARegarder = null;
            // Unresolved keys and families that belong to the card are reported as absent.
            if (string.IsNullOrEmpty(cle) || EstUneFamilleDeLaCarte(kind))
            {
                DireObjetAbsent();
                return false;
            }
            int famille = UI2FamillesDeVitrine.IndexDe(UI2FamillesDeVitrine.Collection, kind);
            if (famille < 0)
            {
                DireObjetAbsent();
                return false;
            }
            // In the disc family the side follows the item's key.
            if (famille == 3) disqueSkin = EstUnSkinDeDisque(cle);
            ArriverSur(famille, identite);
            return false;
        }

        private void ArriverSur(int famille, string identite)
        {
            OuvrirLaFamilleSansAnnuler(famille, false, identite);
            // If the centred article is not the requested one after opening, the item is reported
            // as absent.
            if (!string.Equals(ArticleAuCentre, identite, StringComparison.OrdinalIgnoreCase)) DireObjetAbsent();
        }

        private static void DireObjetAbsent()
            => UI2Toasts.Montrer(UI2Toast.Type.Info,
                UI2Strings.Resolve("ui2_collection_objet_absent", UI2Strings.CurrentLanguageCode(), "This item is not available."));

        public Groupe GroupeOuvert => groupe;

        /// <summary>
        /// True for every group except Accessoires, and for the boomerangs category inside
        /// Accessoires.
        /// </summary>
        public bool EnModeRecompenses => groupe != Groupe.Accessoires || categorie == "boomerangs";

        public string FamilleDeRecompense
        {
            get
            {
                if (groupe == Groupe.EnPartie) return familleEnPartie;
                return categorie == "boomerangs" ? "boomerang" : null;
            }
        }

        public System.Collections.Generic.IList<UI2EditeurDeCarte.Entree> EntreesRecompenses => entreesRecompenses;
        public UI2EditeurDeCarte.Entree RegardeeRecompense => regardeeRecompense;
        public int EmplacementDeRoue => emplacementDeRoue;
        public UI2ApercuDeRecompense Apercu => apercu;

        public static void DemanderLaFamille(string kind)
        {
            familleDemandee = kind;
            objetDemande = null;
            // The request is stamped with the current session generation so that
            // InitialiserLObjetDemande can drop it later.
            generationObjetDemandee = UI2Stubs.GenerationDeSession;
        }

        public static bool EstUneFamilleDeLaCarte(string kind) => UI2FamillesDeVitrine.IndexDe(UI2FamillesDeVitrine.Carte, kind) >= 0;

        /// <summary>Consomme la famille demandée : une famille de la carte est ignorée,
        /// une famille de la collection sera ouverte.</summary>
        private void ConsommerLaFamilleDemandee()
        {
            string categorie = familleDemandee;
            familleDemandee = null;
            // One-shot: empty values, card families and unknown families are discarded. Family 3
            // opens on its skins side.
            if (string.IsNullOrEmpty(categorie) || EstUneFamilleDeLaCarte(categorie)) return;
            int f = UI2FamillesDeVitrine.IndexDe(UI2FamillesDeVitrine.Collection, categorie);
            if (f < 0) return;
            if (f == 3) disqueSkin = true;
            familleAOuvrir = f;
            ReinitialiserLeRegard();
        }

        private void InitRecompenses()
        {
            ConsommerLaFamilleDemandee();
            // Opening clears the cached fingerprint and showcase signature, then asks both reward
            // services for data.
            empreinteRecompensesConnue = false;
            signatureVitrine = null;
            UI2RecompensesDuCompte.Demander();
            UI2CatalogueDesRecompenses.Demander();
        }

        private void CleanupRecompenses()
        {
            ArreterLApercu();
            essaiRecompense = false;
        }

        private void ArreterLApercu()
        {
            // Stops the preview, hides the effect card and clears the showcase signature.
            if (apercu != null) apercu.Arreter();
            CacherLaCarteDEffet();
            signatureVitrine = null;
        }
    }
}
