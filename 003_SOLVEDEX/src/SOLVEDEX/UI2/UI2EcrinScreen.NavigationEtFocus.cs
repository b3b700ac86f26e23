using System;
using System.Collections.Generic;
using SOLVEDEX;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'écrin : écran d'accueil sur table. Une scène, pas d'onglets ni de vertical :
    /// l'atelier devient une porte dans l'écrin, les amis une rubrique réglable.
    /// </summary>
    public sealed partial class UI2EcrinScreen : UI2MenuBase, IUI2MarqueDeSelectionLocale
    {
        /// <summary>Met en œuvre le geste demandé par le clavier ; renvoie si l'écrin l'a pris.</summary>
        public bool Executer(UI2RaccourcisDeLEcrin.Geste geste)
        {
            // Un geste qui ouvre une rubrique appuie sur l'entrée de cette rubrique.
            UI2TableDesSections.Entree section = UI2RaccourcisDeLEcrin.SectionOuverteParLeGeste(geste);
            if (section != null) return Appuyer(EntreeDeLaSection(section.section));
            switch (geste)
            {
                case UI2RaccourcisDeLEcrin.Geste.Amis:
                    // The chrome's card gets the first chance at the friends gesture; only when it
                    // declines does the gesture press a button.
                    if (ChromeDeLEcrin() != null && ChromeDeLEcrin().RepondreALaCarteParLaManette()) return true;
                    // The screen's own friends button wins over the chrome rail's unfold button.
                    return Appuyer(boutonAmis != null ? boutonAmis : ChromeDeLEcrin() != null ? ChromeDeLEcrin().railDeplier : null);
                case UI2RaccourcisDeLEcrin.Geste.Jouer:
                    // Sur la carte de la partie trouvée, jouer rejoint au lieu de relancer.
                    if (etatDeLaPlace == EtatDeLaPlace.PartieTrouvee) return Appuyer(boutonAccepter);
                    // En recherche ou membre d'une file, l'écrin ne relance rien.
                    return etatDeLaPlace != EtatDeLaPlace.Recherche && etatDeLaPlace != EtatDeLaPlace.Membre && Appuyer(boutonJouer);
                case UI2RaccourcisDeLEcrin.Geste.Reglages:
                    // Same order as friends: the screen's settings button first, the chrome rail
                    // second.
                    return Appuyer(boutonReglages != null ? boutonReglages : ChromeDeLEcrin() != null ? ChromeDeLEcrin().railReglages : null);
                case UI2RaccourcisDeLEcrin.Geste.SectionVoisineGauche:
                case UI2RaccourcisDeLEcrin.Geste.SectionVoisineDroite:
                    // La rubrique voisine, à gauche ou à droite.
                    UI2TableDesSections.Entree voisine = UI2TableDesSections.Voisine(null, geste == UI2RaccourcisDeLEcrin.Geste.SectionVoisineDroite ? 1 : -1);
                    // No neighbour, or a neighbour entry that is inactive or not interactable,
                    // leaves the gesture unhandled.
                    return voisine != null && Appuyer(EntreeDeLaSection(voisine.section));
                case UI2RaccourcisDeLEcrin.Geste.QuitterLeJeu:
                    // Le retour est pris avant de proposer de quitter.
                    PrendreLeRetour();
                    ProposerDeQuitterLeJeu();
                    return true;
                case UI2RaccourcisDeLEcrin.Geste.CibleSuivante:
                case UI2RaccourcisDeLEcrin.Geste.CiblePrecedente:
                    // Reverse order only for the previous-target gesture; both gestures report
                    // whether the focus moved.
                    return ParcourirAuTab(geste == UI2RaccourcisDeLEcrin.Geste.CiblePrecedente);
                default:
                    return false;
            }
        }

        /// <summary>Le chrome 2.0 de l'écran, s'il y en a un.</summary>
        public UI2ChromeDuPc ChromeDeLEcrin()
        {
            // With the phone frame present there is never a chrome, so every chrome lookup on the
            // phone yields null.
            if (cadreDuTelephone != null) return null;
            return UI2RelaisDeChrome.ChromeDe(Wrapper != null ? Wrapper : transform.Find(WrapperName) as RectTransform);
        }

        /// <summary>
        /// L'entrée de navigation d'une rubrique : ses onglets du chrome 2.0 sur table, ses
        /// entrées historiques sur le cadre du téléphone.
        /// </summary>
        public UI2ButtonStyle EntreeDeLaSection(UI2TableDesSections.Section section)
        {
            int index = (int)section;
            UI2ChromeDuPc chrome = cadreDuTelephone == null ? UI2RelaisDeChrome.ChromeDe(Wrapper != null ? Wrapper : transform.Find(WrapperName) as RectTransform) : null;
            // Chrome tabs are shifted by one against the section index, so section 0 reads
            // onglets[1]; a tab array that is too short or holds a null slot falls through to the
            // screen's own entries.
            if (chrome != null && chrome.onglets != null && index + 1 < chrome.onglets.Length && chrome.onglets[index + 1] != null) return chrome.onglets[index + 1];
            if (onglets != null && index < onglets.Length && onglets[index] != null) return onglets[index];
            // Collection has no ring in the arc: it falls back to its door, then to the creature
            // itself.
            if (section == UI2TableDesSections.Section.Collection) return porteCollection != null ? porteCollection : creatureCible;
            // rond counts only the sections flagged dansLArc, so the nth such section maps to
            // rondsDeLArc[n]; a section outside the arc returns null.
            int rond = 0;
            for (int i = 0; i < UI2TableDesSections.Sections.Length; i++)
            {
                if (!UI2TableDesSections.Sections[i].dansLArc) continue;
                if (i == index) return rondsDeLArc != null && rond < rondsDeLArc.Length ? rondsDeLArc[rond] : null;
                rond++;
            }
            return null;
        }

        private static bool Appuyer(UI2ButtonStyle piece)
        {
            // An inactive or non-interactable piece is refused, so a hidden button never fires and
            // the gesture reports false.
            if (piece == null || !piece.gameObject.activeInHierarchy) return false;
            Button bouton = piece.GetComponent<Button>();
            if (bouton == null || !bouton.IsInteractable()) return false;
            // Invoking onClick runs the same listeners as a real click, so gestures and pointer
            // share one path.
            bouton.onClick.Invoke();
            return true;
        }


        #region Parcours du focus

        /// <summary>Les cibles que le Tab parcourt, dans l'ordre de lecture de l'écran.</summary>
        public List<Selectable> CiblesDuParcours()
        {
            List<Selectable> cibles = new List<Selectable>();
            // An open sheet replaces the whole screen's route: only its own pieces are returned.
            if (feuille != null)
            {
                Selectable fermer = null;
                Selectable[] pieces = feuille.GetComponentsInChildren<Selectable>(false);
                for (int i = 0; i < pieces.Length; i++)
                {
                    Selectable piece = pieces[i];
                    if (piece == null || !piece.IsInteractable() || !piece.gameObject.activeInHierarchy) continue;
                    // La croix se ramasse en dernier : un saut du dernier au premier la croise seul.
                    if (feuilleDesModes != null && feuilleDesModes.boutonFermer != null && piece.gameObject == feuilleDesModes.boutonFermer.gameObject)
                    {
                        fermer = piece;
                        continue;
                    }
                    cibles.Add(piece);
                }
                // The close cross is added after the loop, whatever its place in the hierarchy, so
                // it is always the last target of the sheet.
                if (fermer != null) cibles.Add(fermer);
                return cibles;
            }
            UI2RegionDeFocus[] regions = GetComponentsInChildren<UI2RegionDeFocus>(false);
            // Regions are visited in the order of OrdreDesRegions, not hierarchy order; a region
            // whose name is not listed is never walked.
            for (int i = 0; i < OrdreDesRegions.Length; i++)
            {
                for (int j = 0; j < regions.Length; j++)
                {
                    if (regions[j] == null || !string.Equals(regions[j].nomRegion, OrdreDesRegions[i], StringComparison.Ordinal)) continue;
                    foreach (Selectable piece in UI2CoutureDesRegions.EntreesVivantes(regions[j]))
                        if (piece.IsInteractable()) cibles.Add(piece);
                }
            }
            return cibles;
        }

        /// <summary>Avance d'une entrée le focus en suivant l'ordre de lecture ; le premier reçoit le focus si rien n'y est.</summary>
        public bool ParcourirAuTab(bool inverse)
        {
            List<Selectable> cibles = CiblesDuParcours();
            GameObject encours = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            int depart = -1;
            // No break: if the current object appears twice, the last index wins; -1 means nothing
            // on the list holds focus.
            for (int i = 0; i < cibles.Count; i++)
                if (cibles[i].gameObject == encours) depart = i;
            int cible = UI2RaccourcisDeLEcrin.CibleVisee(depart, cibles.Count, inverse);
            // A negative answer from CibleVisee, such as for an empty list, leaves the focus where
            // it was.
            if (cible < 0) return false;
            PoserLaSelection(cibles[cible].gameObject);
            return true;
        }

        private static void PoserLaSelection(GameObject cible)
        {
            if (cible == null) return;
            // The UI manager is preferred when it exists, so its own selection bookkeeping stays
            // in step.
            if (Singleton<UIManager>.InstanceExists) Singleton<UIManager>.Instance.SetSelectedGameObject(cible);
            else if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(cible);
        }

        /// <summary>La pièce déjà choisie à la manette ou au clavier, pour ne pas lui voler son geste.</summary>
        private bool UneEntreeUtilisableALeFocus()
        {
            GameObject encours = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // A selection outside this screen or inactive does not count, so the screen may take
            // the gesture.
            if (encours == null || !encours.activeInHierarchy || !encours.transform.IsChildOf(transform)) return false;
            Selectable piece = encours.GetComponent<Selectable>();
            return piece != null && piece.IsInteractable();
        }

        #endregion

        #region Ouvertures

        /// <summary>Ouvre la rubrique choisie : ses onglets du chrome, ou son ruban sur le téléphone.</summary>
        public void OuvrirLaSection(UI2TableDesSections.Section section)
        {
            // The section is recorded before the chrome is raised and the screen opened, so it
            // stays stored even if opening fails.
            derniereSection = (int)section;
            // Le chrome se relève avant l'ouverture ; un échec est journalisé sans bloquer.
            try { UI2RelaisDeChrome.Relever(this); }
            catch (Exception exception)
            {
                // A failure raising the chrome is logged and the section still opens.
                Debug.LogError("[BBBUI2] UI2_ECRIN releve-de-chrome type=" + exception.GetType().Name + " message=" + exception.Message, this);
            }
            // The section's screen always opens as non-modal.
            Ouvrir(UI2TableDesSections.De(section).ecran, false);
        }

        public void OuvrirLaCollection() => OuvrirLaSection(UI2TableDesSections.Section.Collection);
        public void OuvrirLesAmis() => Ouvrir("UI2SocialScreen", true);
        public void OuvrirLeCourrier() => Ouvrir("UI2MailboxScreen", true);
        public void VoirLesSoldes() => OuvrirLaFeuilleDesSoldes();

        public void OuvrirLesReglages() => Ouvrir("UI2SettingsScreen", false);

        /// <summary>Le Profil s'ouvre de la plaque.</summary>
        public void OuvrirLeProfil() => Ouvrir("UI2PageDuProfil", false);

        /// <summary>Le social s'ouvre sur ses amis, prêt à inviter dans l'escouade.</summary>
        public void Inviter()
        {
            UI2SocialScreen.ProchaineInvitationDEscouade = true;
            UI2SocialScreen.ProchainOnglet = "friends";
            Ouvrir("UI2SocialScreen", true);
        }
        public void ChangerDeMode() => OuvrirLaFeuilleDesModes();

        /// <summary>
        /// Jouer depuis le bouton, la manette ou le clavier : la file classée, l'écran de la
        /// file choisie, ou le lancement de la recherche.
        /// </summary>
        public void Jouer()
        {
            // Nothing starts while a search intent is live or a sheet is open, so a second press
            // never queues a second search.
            if (UI2Matchmaking.IntentionActive || FeuilleOuverte) return;

            // Reconnexion : on rejoint la partie en cours.
            if (UI2Matchmaking.Courant == UI2Matchmaking.Etat.Reconnexion) { UI2Matchmaking.Rejoindre(); return; }

            // Compte requis : l'invité se voit proposer un compte en ligne.
            if (UI2Auth.EstInvite) { UI2CompteRequisEnLigne.Proposer("ecrin-jouer", false); return; }

            // Famille classée et file casual : on lance le classé du mode choisi.
            string choisi = UI2Session.ModeSelectionne;
            if (UI2Session.FamilleClassee && UI2ModesScreen.EstFileCasual(choisi))
            {
                // An empty selected mode is ranked as "ffa".
                string aClasser = string.IsNullOrEmpty(choisi) ? "ffa" : choisi;
                // Une raison locale bloque le classé : le bandeau l'annonce, rien n'est lancé.
                string raison = UI2Matchmaking.RaisonLocaleDuClasse(aClasser);
                if (!string.IsNullOrEmpty(raison))
                {
                    UI2Bandeau.AnnoncerLaRaison(UI2PresentationRecherche.RaisonDuLancement(raison), Wrapper);
                    return;
                }
                UI2Matchmaking.LancerLeClasse(aClasser);
                return;
            }
            string racine = UI2ModesScreen.EcranDeLaFile(choisi);
            // A queue with its own screen opens that screen instead of searching.
            if (!string.IsNullOrEmpty(racine)) { Ouvrir(racine, false); return; }
            string raisonLocale = UI2Matchmaking.RaisonLocaleDeLancement();
            if (!string.IsNullOrEmpty(raisonLocale))
            {
                UI2Bandeau.AnnoncerLaRaison(UI2PresentationRecherche.RaisonDuLancement(raisonLocale), Wrapper);
                return;
            }
            UI2Matchmaking.Lancer();
        }

        /// <summary>
        /// Le bouton léger du cadre du jeu propose simplement de fermer l'application.
        /// </summary>
        public void ProposerDeQuitterLeJeu() => UI2TitleScreen.ProposerDeQuitterLeJeu("ecrin");

        private void Ouvrir(string ecran, bool modale)
        {
            // L'entrée choisie ferme le chrome avant d'ouvrir l'écran, comme le ruban.
            UI2ChromeDuPc chrome = ChromeDeLEcrin();
            // The chrome folds up even when the target screen turns out to be absent.
            if (chrome != null) chrome.Replier(false, true);

            // An unknown or empty screen name leaves the home screen in place and only logs a
            // warning.
            if (string.IsNullOrEmpty(ecran) || !UI2Menus.Has(ecran))
            {
                Debug.LogWarning(
                    "[BBBUI2] UI2_ECRIN_CIBLE_ABSENTE vers=" + (ecran ?? "(vide)") + " consequence=l-ecrin-reste",
                    this);
                return;
            }

            // The name is copied into a local captured by the lambdas below.
            string cible = ecran;
            Action traverser = modale
                ? (Action)(() => UI2Menus.OpenModal(cible))
                : () => UI2Menus.Open(cible);
            // Les frontières du parcours d'essai cèdent la place au rideau ; tout le
            // reste ouvre comme avant.
            if (UI2SearchBoundary.EstUneFrontiere(cible, out UI2SearchBoundary.Frontiere frontiere))
                UI2SearchBoundary.Franchir(frontiere, () => traverser());
            else traverser();
        }
        #endregion

        #region Focus et anneau

        /// <summary>
        /// Déplace la pose vers la cible courante du focus ; l'anneau ne se montre qu'à la
        /// manette ou au clavier, l'écran au sommet.
        /// </summary>
        private void SuivreLeFocus(bool auSommet)
        {
            GameObject courant = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // The ring shows only with the gamepad or keyboard navigation active, the screen on
            // top, and the selection a live child of this screen.
            bool anneauVisible = auSommet && (UI2Peripherique.ManetteActive || UI2Peripherique.NavigationClavier)
                && courant != null && courant.activeInHierarchy && courant.transform.IsChildOf(transform);
            // Nothing is redrawn unless either the selection or the ring's visibility changed
            // since the last frame.
            if (courant == selectionSuivie && anneauVisible == focusSuiviVisible) return;
            selectionSuivie = courant;
            focusSuiviVisible = anneauVisible;
            PoserLeFocus(anneauVisible ? courant : null);
        }

        /// <summary>Monte l'anneau sur la cible, ou le cache ; suit les cartes vivantes.</summary>
        public void PoserLeFocus(GameObject cible)
        {
            // La pastille cachée pour l'ancien focus revient.
            RetablirLaPastilleCachee();
            focusPose = cible;
            if (cible == null)
            {
                if (anneauDeFocus != null) anneauDeFocus.Eteindre();
                if (anneauAuSol != null) anneauAuSol.Eteindre();
                SuivreLesCartesVivantes();
                return;
            }
            // La créature : l'anneau s'éteint et l'auréole se pose au sol sous elle.
            if (creatureCible != null && cible == creatureCible.gameObject)
            {
                if (anneauDeFocus != null) anneauDeFocus.Eteindre();
                PoserLAnneauAuSol();
                return;
            }
            if (anneauAuSol != null) anneauAuSol.Eteindre();
            if (anneauDeFocus != null)
            {
                HisserLAnneau(cible);
                anneauDeFocus.Entourer(BoiteDuFocus(cible), RayonDuFocus(cible));
            }
            CacherLaPastilleDuFocus();
            SuivreLesCartesVivantes();
        }

        /// <summary>
        /// Range l'anneau dans le parent qui convient à la cible : le contenu déplié du chrome,
        /// l'invitation, ou l'avant-plan d'origine.
        /// </summary>
        private void HisserLAnneau(GameObject cible)
        {
            // The ring's first parent is remembered once as the foreground to return to.
            if (anneauDeLAvantPlan == null) anneauDeLAvantPlan = anneauDeFocus.transform.parent;
            UI2ChromeDuPc chrome = ChromeDeLEcrin();
            // Une cible du contenu déplié du chrome y fait monter l'anneau.
            Transform echelon = chrome != null && chrome.contenuDuDeplie != null && cible.transform.IsChildOf(chrome.contenuDuDeplie.transform)
                ? chrome.contenuDuDeplie.transform : anneauDeLAvantPlan;
            // Une cible de l'invitation y fait monter l'anneau.
            if (chrome != null && chrome.invitation != null && cible.transform.IsChildOf(chrome.invitation)) echelon = chrome.invitation;
            Transform anneau = anneauDeFocus.transform;
            if (echelon != null && anneau.parent != echelon)
            {
                anneau.SetParent(echelon, false);
                // Last sibling so the ring draws above the other children of its new parent.
                anneau.SetAsLastSibling();
            }
        }

        /// <summary>Le bouton déjà taillé vaut son cadre : pas de double halo par-dessus un jeton.</summary>
        private void CacherLaPastilleDuFocus()
        {
            if (focusPose == null) return;
            GameObject pastille = PastilleDe(focusPose);
            // Only an active badge is hidden and recorded; an already hidden one is left alone, so
            // restoring never shows a badge that was off.
            if (pastille != null && pastille.activeSelf)
            {
                pastille.SetActive(false);
                pastilleCachee = pastille;
            }
        }

        /// <summary>Rend l'état naturel des pastilles, puis recache celle du focus.</summary>
        public void RepeindreLesPastilles()
        {
            PoserLesPastilles();
            // PoserLesPastilles has already restored every badge, so the stored one is dropped
            // before the focus badge is hidden again.
            pastilleCachee = null;
            CacherLaPastilleDuFocus();
        }

        /// <summary>Le rayon d'arrondi propre à la cible ; -1 signifie lire le SpriteBorder.</summary>
        private float RayonDuFocus(GameObject cible)
        {
            if (carteDuMode != null && cible == carteDuMode.gameObject) return rayonDeLaCarte;
            UI2LigneDeFeuille rangee = cible.GetComponent<UI2LigneDeFeuille>();
            if (rangee != null) return rangee.rayon;
            // La vitrine et les défis de l'écrin riche ont leur propre arrondi.
            UI2EcrinRiche ricin = Riche;
            // Both showcase and challenges use a fixed radius of 20.
            if (ricin != null && ((ricin.vitrine != null && cible == ricin.vitrine.gameObject) || (ricin.defis != null && cible == ricin.defis.gameObject))) return 20f;
            // -1 tells the ring to read the sprite border instead of a fixed radius.
            return -1f;
        }

        /// <summary>L'enfant Survol du bouton, s'il en a un, ou la cible elle-même.</summary>
        private static RectTransform BoiteDuFocus(GameObject cible)
        {
            Transform survol = cible.transform.Find("Survol");
            // A Survol child under Levee is used when there is none directly under the button.
            if (survol == null) survol = cible.transform.Find("Levee/Survol");
            return survol != null ? (RectTransform)survol : (RectTransform)cible.transform;
        }

        /// <summary>La pastille voisine d'un bouton de navigation, ou null pour les autres cibles.</summary>
        private GameObject PastilleDe(GameObject cible)
        {
            if (boutonAmis != null && cible == boutonAmis.gameObject) return pastilleAmis;
            if (boutonCourrier != null && cible == boutonCourrier.gameObject) return pastilleCourrier;
            for (int i = 0; i < UI2TableDesSections.Sections.Length; i++)
            {
                UI2ButtonStyle entree = EntreeDeLaSection(UI2TableDesSections.Sections[i].section);
                if (entree != null && entree.gameObject == cible && pastillesDesSections != null && i < pastillesDesSections.Length) return pastillesDesSections[i];
            }
            return null;
        }

        /// <summary>Rend la pastille cachée pour le focus en reposant toutes les pastilles.</summary>
        private void RetablirLaPastilleCachee()
        {
            if (pastilleCachee == null) return;
            // The field is cleared first; PoserLesPastilles then resets every badge, the hidden
            // one included.
            pastilleCachee = null;
            PoserLesPastilles();
        }

        /// <summary>
        /// L'auréole au sol : le centre nominal de la vedette, ramené dans le parent de l'auréole.
        /// </summary>
        private void PoserLAnneauAuSol()
        {
            if (anneauAuSol == null || vedette == null) return;
            RectTransform parent = anneauAuSol.rectTransform.parent as RectTransform;
            RectTransform boite = vedette.Boite();
            Vector2 centreNominal;
            float largeurNominale;
            // Any missing piece, or no nominal root on the featured item, leaves the halo where it
            // was.
            if (parent == null || boite == null || !vedette.TryRacineNominale(out centreNominal, out largeurNominale)) return;
            Vector3 monde = boite.TransformPoint(new Vector3(centreNominal.x, centreNominal.y, 0f));
            Vector3 dansLeHorsSol = parent.InverseTransformPoint(monde);
            // The point is made relative to the parent's rect centre, not its pivot.
            Vector2 centreDansLeHorsSol = new Vector2(dansLeHorsSol.x, dansLeHorsSol.y) - parent.rect.center;
            // L'auréole tient une part fixe de la largeur de la boîte.
            float largeurDuHorsSol = boite.rect.width * 0.437f;
            anneauAuSol.PoserAuSol(centreDansLeHorsSol, new Vector2(largeurDuHorsSol, 28f));
        }
        #endregion

        #region Étiquettes de survol

        private void SuivreLeSurvol()
        {
            if (Riche != null)
            {
                SuivreLesCartesVivantes();
            }
            else
            {
                SuivreLeSurvolDe(onglets);
                // The friends button tracks its hover label only when the screen has tabs of its
                // own.
                if (onglets != null && onglets.Length > 0) SuivreLeSurvolDe(boutonAmis);
            }
            bool survol = creatureCible != null && creatureCible.IsHovered;
            // The studio is told only when the creature's hover state changes.
            if (survol == creatureSurvolee) return;
            creatureSurvolee = survol;
            if (studio != null) studio.Aviver(survol);
        }

        private static void SuivreLeSurvolDe(UI2ButtonStyle[] pieces)
        {
            if (pieces == null) return;
            for (int i = 0; i < pieces.Length; i++) SuivreLeSurvolDe(pieces[i]);
        }

        private static void SuivreLeSurvolDe(UI2ButtonStyle piece)
        {
            if (piece == null) return;
            Transform etiquette = piece.transform.Find("Survol");
            if (etiquette == null) return;
            bool survol = piece.IsHovered;
            if (etiquette.gameObject.activeSelf != survol) etiquette.gameObject.SetActive(survol);
        }

        /// <summary>
        /// Montre les touches du clavier ou les glyphes de la manette selon l'appareil courant.
        /// </summary>
        public void PoserLesTouchesDeLAppareil()
        {
            // A non-negative forced device overrides the detected one.
            int appareil = (int)(appareilForce >= 0 ? (UI2Peripherique.Genre)appareilForce : UI2Peripherique.Courant);
            // La légende au coin de l'écran suit l'appareil sur l'écrin comme dehors.
            if (legendeDeManette != null)
            {
                // The legend is pushed before the early return, so it updates even when the device
                // has not changed.
                legendeDeManette.appareilForce = appareilForce;
                legendeDeManette.Poser();
            }
            // The rest runs only on a real device change.
            if (appareil == appareilPose) return;
            appareilPose = appareil;
            bool clavier = appareil == (int)UI2Peripherique.Genre.ClavierSouris;
            bool manette = appareil == (int)UI2Peripherique.Genre.Manette;
            PoserActif(touchesDuClavier, clavier);
            PoserActif(glyphesDeLaManette, manette);
            // La flèche de Jouer s'efface quand le glyphe de la manette nomme le geste.
            if (flecheDeJouer != null && flecheDeJouer.activeSelf == manette) flecheDeJouer.SetActive(!manette);
            // Les barres qui portent ces boutons se remettent en page.
            UI2ButtonStyle[] brins = new UI2ButtonStyle[] {
                onglets != null && onglets.Length > 0 ? onglets[0] : null, boutonAmis, boutonJouer, boutonReglages };
            for (int i = 0; i < brins.Length; i++)
            {
                RectTransform barre = brins[i] != null ? brins[i].transform.parent as RectTransform : null;
                // The glyph swap changes button widths, so the bars holding them are marked for
                // layout rebuild.
                if (barre != null) LayoutRebuilder.MarkLayoutForRebuild(barre);
            }
            // Le visuel d'accepter suit lui aussi l'appareil.
            MettreEnPageAccepter();
            coutureAFaire = true;
        }

        private static void PoserActif(GameObject[] objets, bool actif)
        {
            if (objets == null) return;
            for (int i = 0; i < objets.Length; i++)
                if (objets[i] != null && objets[i].activeSelf != actif) objets[i].SetActive(actif);
        }

        /// <summary>
        /// L'écrin parle comme ailleurs : une seule phrase par bouton.
        /// </summary>
        private void PoserLesInfobulles()
        {
            Source(boutonJouer, null, () => LigneDAction("ui2_ecrin_touche_entree", "Enter", TermeBulleJouer, "Start searching"), () => PastillesDAction(TermeBulleJouer, "Start searching"));
            Source(creatureCible, () => UI2Strings.Format(TermeBulleCreature, UI2Strings.CurrentLanguageCode(), "Dress up: {0}", UI2Cosmetiques.NomDeLaCreature(UI2Stubs.CreatureNom)), () => LigneDAction(null, "C", TermeBulleCollection, "Open the Collection"), () => PastillesDAction(TermeBulleCollection, "Open the Collection"));
            Source(carteDuMode, null, () => LigneDAction(null, null, TermeBulleMode, "Change mode"), () => PastillesDAction(TermeBulleMode, "Change mode"));
            Source(boutonPieces, null, () => LigneDAction(null, null, TermeBulleSoldes, "See your three balances"), () => PastillesDAction(TermeBulleSoldes, "See your three balances"));
            Source(plaque, null, () => LigneDAction(null, null, TermeBulleProfil, "Open your profile"), () => PastillesDAction(TermeBulleProfil, "Open your profile"));
            // Sur le téléphone, la phrase de chaque entrée nomme sa rubrique.
            for (int secIndex = 0; secIndex < UI2TableDesSections.Sections.Length; secIndex++)
            {
                // A local per iteration, so each lambda keeps its own section.
                UI2TableDesSections.Entree section = UI2TableDesSections.Sections[secIndex];
                // Section entries get a sentence only on the phone; on desktop their tooltip is
                // left as is.
                if (cadreDuTelephone != null) Source(EntreeDeLaSection(section.section), null, () => LigneDeSection(section), null);
            }
            Source(boutonAmis, null, () => LigneDeCompte(UI2FileDesDemandes.CompteurSocial(Time.realtimeSinceStartupAsDouble), TermeBulleAmisUn, TermeBulleAmisPlusieurs, TermeBulleAmisAucun), null);
            Source(boutonCourrier, null, () => LigneDeCompte(UI2Social.CourrierAConsulter, TermeBulleCourrierUn, TermeBulleCourrierPlusieurs, TermeBulleCourrierAucun), null);
            PoserLesInfobullesRiches();

            if (infobulle != null)
                infobulle.LireLesObstacles = ObstaclesDesInfobulles;
        }

        /// <summary>
        /// Ce que l'infobulle ne doit pas couvrir : les cibles du parcours, les mots de l'arc,
        /// les pastilles visibles et les mots des portes.
        /// </summary>
        public IList<RectTransform> ObstaclesDesInfobulles()
        {
            // The same list is reused and cleared on every call; callers must not keep it across
            // calls.
            obstaclesDesInfobulles.Clear();
            foreach (Selectable cible in CiblesDuParcours())
                obstaclesDesInfobulles.Add((RectTransform)cible.transform);
            // The arc's words are taken from the parent of the first ring; with no first ring none
            // are added.
            Transform cadre = rondsDeLArc != null && rondsDeLArc.Length > 0 && rondsDeLArc[0] != null ? rondsDeLArc[0].transform.parent : null;
            for (int i = 0; cadre != null && i < cadre.childCount; i++)
                if (cadre.GetChild(i).name == "Mot" && cadre.GetChild(i).gameObject.activeInHierarchy)
                    obstaclesDesInfobulles.Add((RectTransform)cadre.GetChild(i));
            GameObject[] pastilles = new GameObject[] { pastilleAmis, pastilleCourrier };
            for (int i = 0; i < pastilles.Length; i++)
                if (pastilles[i] != null && pastilles[i].activeInHierarchy) obstaclesDesInfobulles.Add((RectTransform)pastilles[i].transform);
            for (int i = 0; pastillesDesSections != null && i < pastillesDesSections.Length; i++)
                if (pastillesDesSections[i] != null && pastillesDesSections[i].activeInHierarchy) obstaclesDesInfobulles.Add((RectTransform)pastillesDesSections[i].transform);
            // The workshop door counts only on the phone.
            UI2ButtonStyle[] portes = new UI2ButtonStyle[] { porteCollection, porteAtelier != null && cadreDuTelephone != null ? porteAtelier.bouton : null };
            for (int i = 0; i < portes.Length; i++)
            {
                Transform brin = portes[i] != null ? portes[i].transform.Find("Mot") : null;
                if (brin != null && brin.gameObject.activeInHierarchy) obstaclesDesInfobulles.Add((RectTransform)brin);
            }
            return obstaclesDesInfobulles;
        }

        private static void Source(UI2ButtonStyle piece, Func<string> titre, Func<string> description, Func<IList<UI2Tooltip.Pastille>> pastilles)
        {
            UI2TooltipSource source = piece != null ? piece.GetComponent<UI2TooltipSource>() : null;
            // A piece without a tooltip source is skipped.
            if (source == null) return;
            // A null title keeps whatever title the source already had; description and badges are
            // always overwritten, null included.
            if (titre != null) source.LireLeTitre = titre;
            source.LireLaDescription = description;
            source.LireLesPastilles = pastilles;
        }

        /// <summary>Les liseurs de l'infobulle, avec la touche du bouton lue à la manette comme au clavier.</summary>
        private static void Source(UI2ButtonStyle piece, Func<string> titre, Func<string> description, Func<IList<UI2Tooltip.Pastille>> pastilles, Func<string> touche)
        {
            Source(piece, titre, description, pastilles);
            UI2TooltipSource source = piece != null ? piece.GetComponent<UI2TooltipSource>() : null;
            // The key reader is set even when null, clearing any earlier one.
            if (source != null) source.LireLaTouche = touche;
        }

        #endregion
    }
}
