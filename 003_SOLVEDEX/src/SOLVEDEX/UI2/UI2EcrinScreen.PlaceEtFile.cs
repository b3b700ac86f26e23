/*
 * Drives the screen's play area from a single state value, EtatDeLaPlace, resolved by
 * ResoudreLaPlaceCourante. PoserLaPlace switches the widgets on and off for that state, moves
 * keyboard and gamepad focus, raises toasts when a state ends and then rewrites the texts.
 * SuivreLaPlace and the matchmaking, party and auth events run a full pass only when the state or
 * the rejoin offer changes. Otherwise they call PoserLesTextesDeLaPlace(false), which rewrites a
 * counter only when its cached displayed value differs. The match-found part sizes the accept
 * button's label, lights the seats and runs the countdown ring.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2EcrinScreen
    {
        /// <summary>
        /// The null check short-circuits, so a missing Party gives false. Otherwise this is true
        /// only in a party of two or more whose local player is not the leader.
        /// </summary>
        static bool MembreSansMener()
            => UI2Escouade.Party != null && UI2Escouade.Membres.Count > 1 && !UI2Escouade.EstMeneur;

        /// <summary>
        /// Returns without moving anything if the block, the Play button, its parent or the chrome
        /// is missing. Only the horizontal position changes.
        /// </summary>
        void PoserLeBlocTrouveeSurLaPlace()
        {
            if (blocTrouvee == null || boutonJouer == null || ChromeDeLEcrin() == null) return;
            var bloc = (RectTransform)blocTrouvee.transform;
            var placeDeJouer = boutonJouer.transform.parent as RectTransform;
            var parent = bloc.parent as RectTransform;
            if (placeDeJouer == null || parent == null) return;

            // Le bloc s’aligne sur le bord droit de la place du bouton JOUER.
            var coins = new Vector3[4];
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 2 is
            // the top-right corner. Both right edges are taken into the block's parent space, so
            // their difference can be added straight to anchoredPosition. For example, a target
            // right edge of 300 and a current one of 260 shift the block by +40.
            placeDeJouer.GetWorldCorners(coins);
            float droiteVoulue = parent.InverseTransformPoint(coins[2]).x;
            bloc.GetWorldCorners(coins);
            float droiteActuelle = parent.InverseTransformPoint(coins[2]).x;
            bloc.anchoredPosition += new Vector2(droiteVoulue - droiteActuelle, 0f);
        }

        public void ForcerLaPlacePourLesBancs(EtatDeLaPlace? etat)
        {
            // Null turns the forcing off. A value stores the forced state and also stops
            // SuivreLEssaiInjoignable from sending real refresh requests.
            forcageDesBancs = etat.HasValue;
            etatForceParLesBancs = etat.GetValueOrDefault();
            // forcer is true so the layout is applied again even when the resolved state has not
            // changed.
            PoserLaPlace(true);
        }

        void CablerLesEtats()
        {
            Lier(BoutonDe(rechercheFermer), AnnulerLaRecherche);
            Lier(BoutonDe(boutonAccepter), AccepterLaPartie);
            Lier(BoutonDe(boutonRefuser), RefuserLaPartie);
            // Each subscribe action removes the handler before adding it, so running it twice
            // leaves only one subscription. The second action unsubscribes.
            LierEvenement("UI2Matchmaking.Change",
                () => { UI2Matchmaking.Change -= SurLaFile; UI2Matchmaking.Change += SurLaFile; },
                () => { UI2Matchmaking.Change -= SurLaFile; });
            LierEvenement("UI2Escouade.Change",
                () => { UI2Escouade.Change -= SurLaFile; UI2Escouade.Change += SurLaFile; },
                () => { UI2Escouade.Change -= SurLaFile; });
            LierEvenement("UI2Auth.EtatChange",
                () => { UI2Auth.EtatChange -= SurLaFile; UI2Auth.EtatChange += SurLaFile; },
                () => { UI2Auth.EtatChange -= SurLaFile; });
        }

        void SurLaFile()
        {
            // Unity's overloaded equality reports a destroyed component as null. A handler still
            // attached to these static events after destruction therefore returns here, as does
            // one on an inactive screen.
            if (this == null || !isActiveAndEnabled) return;
            PoserLaPlace(false);
        }

        public void PoserLaPlace(bool forcer)
        {
            // The rejoin flag takes part in the change test, so moving between Jouer with and
            // without a pending reconnection still forces a full pass.
            var courante = ResoudreLaPlaceCourante();
            bool reprise = RepriseProposee(courante);
            if (!forcer && placePosee && courante == etatDeLaPlace && reprise == repriseMontree)
            {
                // Nothing changed, so only the live counters are refreshed, through their caches.
                PoserLesTextesDeLaPlace(false);
                return;
            }

            // The previous state is kept for the transition logic below. premiere is true only on
            // the first pass, and it suppresses the end-of-state toasts.
            var avant = etatDeLaPlace;
            bool premiere = !placePosee;
            etatDeLaPlace = courante;
            placePosee = true;
            repriseMontree = reprise;

            // In Injoignable and HorsLigne the Play button stays visible but is greyed and made
            // non-interactable further down.
            bool jouerVisible = courante == EtatDeLaPlace.Jouer
                             || courante == EtatDeLaPlace.Injoignable
                             || courante == EtatDeLaPlace.HorsLigne;
            bool jouerGrise = courante == EtatDeLaPlace.Injoignable || courante == EtatDeLaPlace.HorsLigne;
            Activer(boutonJouer != null ? boutonJouer.gameObject : null, jouerVisible);
            Activer(piluleRecherche, courante == EtatDeLaPlace.Recherche);
            Activer(piluleMembre, courante == EtatDeLaPlace.Membre);
            // The reason pill serves both the unreachable state and the rejoin offer;
            // PoserLaFormeDeLaRaison reshapes it for the rejoin case.
            Activer(pastilleRaison, courante == EtatDeLaPlace.Injoignable || reprise);
            PoserLaFormeDeLaRaison(reprise);
            Activer(blocTrouvee, courante == EtatDeLaPlace.PartieTrouvee);
            // The block is aligned after activation, so it is measured in its active layout.
            if (courante == EtatDeLaPlace.PartieTrouvee) PoserLeBlocTrouveeSurLaPlace();
            Activer(pastilleHorsLigne, courante == EtatDeLaPlace.HorsLigne);

            // Une partie trouvée passe devant tout : la feuille se ferme et le chrome se replie.
            bool arrivee = courante == EtatDeLaPlace.PartieTrouvee && avant != EtatDeLaPlace.PartieTrouvee;
            if (arrivee && FeuilleOuverte) FermerLaFeuilleSansRendreLeFocus();
            var chrome = ChromeDeLEcrin();
            if (arrivee && chrome != null && chrome.Deplie) chrome.Replier(false, true);

            // While searching or waiting as a member, the mode card is dimmed to 0.55 alpha, made
            // non-clickable and loses its chevron, so the mode cannot be changed mid-queue.
            bool enFile = courante == EtatDeLaPlace.Recherche || courante == EtatDeLaPlace.Membre;
            Activer(carteDuMode != null ? carteDuMode.gameObject : null, courante != EtatDeLaPlace.PartieTrouvee);
            if (groupeDeLaCarte != null) groupeDeLaCarte.alpha = enFile ? .55f : 1f;
            var boutonDeLaCarte = BoutonDe(carteDuMode);
            if (boutonDeLaCarte != null) boutonDeLaCarte.interactable = !enFile;
            Activer(carteChevron != null ? carteChevron.gameObject : null, !enFile);

            var boutonDeJouer = BoutonDe(boutonJouer);
            if (boutonDeJouer != null) boutonDeJouer.interactable = !jouerGrise;
            if (mascotteDeJouer != null)
                mascotteDeJouer.color = jouerGrise ? UI2Clair.EcrinEtats.MascotteGrisee : Color.white;
            var encreDeJouer = flecheDeJouer != null ? flecheDeJouer.GetComponent<Image>() : null;
            if (encreDeJouer != null)
                encreDeJouer.color = jouerGrise ? UI2Clair.EcrinEtats.EncreDeJouerGrise : UI2Clair.Ecrin.FlecheDeJouer;
            // The Play button is put back at positionDeJouer on every full pass before its visuals
            // are refreshed.
            if (boutonJouer != null) ((RectTransform)boutonJouer.transform).anchoredPosition = positionDeJouer;
            var clair = boutonJouer != null ? boutonJouer.GetComponent<UI2BoutonClair>() : null;
            if (clair != null) clair.Rafraichir();

            bool horsLigne = courante == EtatDeLaPlace.HorsLigne;
            var chromeDuRail = ChromeDeLEcrin();
            // The friends rail is greyed when the chrome has one; otherwise boutonAmis is greyed
            // instead.
            Griser(chromeDuRail != null && chromeDuRail.rail != null ? chromeDuRail.rail.gameObject
                : boutonAmis != null ? boutonAmis.gameObject : null, horsLigne);
            Griser(boutonCourrier != null ? boutonCourrier.gameObject : null, horsLigne);

            if (vedetteDeJouer != null)
                vedetteDeJouer.autorisee = courante == EtatDeLaPlace.Jouer && !FeuilleOuverte;

            // Focus moves only in play mode and when this screen is on top of the stack. Arriving
            // at a found match focuses Accept. Leaving it returns focus to Play, but only when
            // focusSuiviVisible is set.
            bool enJeu = Application.isPlaying && EstAuSommetDeLaPile;
            if (arrivee && enJeu)
                PoserLaSelection(boutonAccepter != null && boutonAccepter.gameObject.activeInHierarchy
                    ? boutonAccepter.gameObject : null);
            else if (avant == EtatDeLaPlace.PartieTrouvee && courante != EtatDeLaPlace.PartieTrouvee && enJeu && focusSuiviVisible)
                PoserLaSelection(boutonJouer != null && boutonJouer.gameObject.activeInHierarchy
                    ? boutonJouer.gameObject : null);

            coutureAFaire = true;
            // End-of-state toasts appear only for real transitions in play mode. Otherwise the
            // cancel flag is cleared, so a stale request cannot raise a toast later.
            if (!premiere && enJeu) DireLaFinDUnEtat(avant, courante);
            else annulationDemandeeIci = false;

            // true resets every text cache, so all labels for the new state are written again.
            PoserLesTextesDeLaPlace(true);
            PoserLAccueil(false);
        }

        void DireLaFinDUnEtat(EtatDeLaPlace avant, EtatDeLaPlace apres)
        {
            // Only returning to Jouer or Membre can end a search or a found match with a toast. A
            // null reason is treated as empty.
            if (apres != EtatDeLaPlace.Jouer && apres != EtatDeLaPlace.Membre) return;
            string raison = UI2Matchmaking.DerniereRaison ?? string.Empty;
            // A search cancelled from this screen shows the cancel toast once and clears the flag.
            // The found-match check below is skipped.
            if (avant == EtatDeLaPlace.Recherche && annulationDemandeeIci)
            {
                annulationDemandeeIci = false;
                UI2Toasts.Montrer(UI2Toast.Type.Info,
                    UI2Strings.Resolve("ui2_ecrin_recherche_annulee", UI2Strings.CurrentLanguageCode(), "Search cancelled"),
                    null, HoteDesToasts);
                return;
            }
            // Leaving a found match with a reason other than "mm_cancelled" shows the text
            // TexteDeLaRaison gives, if that text is not empty.
            if (avant == EtatDeLaPlace.PartieTrouvee && raison.Length > 0 && raison != "mm_cancelled")
            {
                string texte = UI2Matchmaking.TexteDeLaRaison(raison);
                if (!string.IsNullOrEmpty(texte)) UI2Toasts.Montrer(UI2Toast.Type.Info, texte, null, HoteDesToasts);
            }
        }

        void PoserLesTextesDeLaPlace(bool tout)
        {
            // These sentinels force the next write of each counter. essaiAffiche uses int.MinValue
            // because SuivreLEssaiInjoignable can legitimately produce -1, which a -1 sentinel
            // would hide.
            if (tout)
            {
                tempsAffiche = -1;
                decompteAffiche = -1;
                acceptationsAffichees = -1;
                accepteAffiche = -1;
                essaiAffiche = int.MinValue;
            }
            // Runs in every state, because the Play label and the rejoin texts depend on
            // repriseMontree rather than on the switch.
            PoserLeMotDeJouer(tout);

            switch (etatDeLaPlace)
            {
                case EtatDeLaPlace.Recherche:
                    if (tout)
                    {
                        PoserLeTexte(rechercheTitre, UI2Strings.Resolve("ui2_ecrin_recherche", UI2Strings.CurrentLanguageCode(), "Searching…"));
                        // The close button of the search is hidden when MembreDeLaRecherche is
                        // true.
                        Activer(rechercheFermer != null ? rechercheFermer.gameObject : null, !UI2PresentationRecherche.MembreDeLaRecherche);
                    }
                    SuivreLeTempsDeRecherche();
                    break;
                case EtatDeLaPlace.Membre:
                    // The member text has no cache and is written on every call.
                    PoserLeTexte(membreTexte, TexteDuMembre());
                    break;
                case EtatDeLaPlace.Injoignable:
                    if (tout)
                        PoserLeTexte(raisonTitre, UI2Strings.Resolve("ui2_ecrin_indisponible", UI2Strings.CurrentLanguageCode(), "Unavailable"));
                    SuivreLEssaiInjoignable();
                    break;
                case EtatDeLaPlace.HorsLigne:
                    if (tout)
                        PoserLeTexte(horsLigneTitre, UI2Strings.Resolve("ui2_ecrin_hors_ligne", UI2Strings.CurrentLanguageCode(), "Offline"));
                    SuivreLEssaiHorsLigne();
                    break;
                case EtatDeLaPlace.PartieTrouvee:
                    if (tout)
                    {
                        PoserLeTexte(trouveeTitre, UI2Strings.Resolve("ui2_ecrin_partie_trouvee", UI2Strings.CurrentLanguageCode(), "Match found"));
                        // The queue line is built from the mode card's visible name.
                        PoserLeTexte(trouveeFile, LigneDeLaFile(UI2Matchmaking.LibelleDeLaFileCourante(carteNom != null ? carteNom.text : string.Empty)));
                        PoserLePortraitDuSiege();
                        // Clearing the recorded text makes SuivreLaPartieTrouvee lay out the
                        // accept button again on this same pass.
                        accepterTexteMisEnPage = null;

                        // Un membre de l’escouade ne refuse pas pour tous : seul le chef annule.
                        bool membre = UI2PresentationRecherche.MembreDeLaRecherche;
                        var refuser = BoutonDe(boutonRefuser);
                        if (refuser != null) refuser.interactable = !membre;
                        var infobulle = boutonRefuser != null ? boutonRefuser.GetComponent<UI2TooltipSource>() : null;
                        if (infobulle != null)
                            infobulle.termeTitre = membre ? "ui2_ready_chef_annulation" : "ui2_ecrin_refuser_partie";
                    }
                    SuivreLaPartieTrouvee();
                    break;
            }
        }

        /// <summary>
        /// A rejoin is offered only in the Jouer state while matchmaking reports Reconnexion.
        /// </summary>
        bool RepriseProposee(EtatDeLaPlace place)
            => place == EtatDeLaPlace.Jouer && UI2Matchmaking.Courant == UI2Matchmaking.Etat.Reconnexion;

        public bool RepriseMontree => repriseMontree;

        void PoserLeMotDeJouer(bool tout)
        {
            var mot = boutonJouer != null ? boutonJouer.label : null;
            // Outside a full pass, work is needed only while the rejoin word is shown. That word's
            // size depends on the language, which can change.
            if (mot == null || (!repriseMontree && !tout)) return;
            string code = UI2Strings.CurrentLanguageCode();

            // The label's original font size is captured once; a value of zero or less means it
            // has not been recorded yet.
            if (corpsDuMotDeJouer <= 0f) corpsDuMotDeJouer = mot.fontSize;
            if (mascotteDeJouer != null && tout)
                Activer(mascotteDeJouer.gameObject, !repriseMontree);
            if (repriseMontree)
            {
                string reprendre = UI2Strings.Resolve(TermeReprendre, code, "REJOIN");
                if (tout || mot.text != reprendre)
                {
                    // Le mot de reprise ne dépasse pas la largeur de JOUER et de la mascotte :
                    // on réduit le corps plutôt que de couper.
                    mot.fontSize = corpsDuMotDeJouer;
                    // Example: PLAY measures 80 and the mascot 40, so 120 is available. If REJOIN
                    // measures 150, the size becomes 120/150 = 0.8 times the base. The laLe > 0
                    // test avoids dividing by zero.
                    float avantLa = mot.GetPreferredValues(UI2Strings.Resolve(TermeJouer, code, "PLAY")).x
                                  + (mascotteDeJouer != null ? mascotteDeJouer.rectTransform.rect.width : 0f);
                    float laLe = mot.GetPreferredValues(reprendre).x;
                    mot.fontSize = corpsDuMotDeJouer * (laLe > avantLa && laLe > 0f ? avantLa / laLe : 1f);
                }
                PoserLeTexte(mot, reprendre);
                PoserLeTexte(raisonTitre, UI2Strings.Resolve(TermePartieEnCours, code, "Match in progress"));
                PoserLeTexte(raisonLigne, UI2Strings.Resolve(TermePartieEnCoursLigne, code, "Your creature is holding on"));
            }
            else if (Application.isPlaying || motDeJouerChange)
            {
                // Restores the base size and the PLAY word. The fallback is the label's current
                // text. Outside play mode this happens only right after a rejoin display, through
                // motDeJouerChange.
                mot.fontSize = corpsDuMotDeJouer;
                PoserLeTexte(mot, UI2Strings.Resolve(TermeJouer, code, mot.text));
            }
            // Remembers whether the rejoin word is on screen, so the next non-rejoin call restores
            // PLAY even in the editor.
            motDeJouerChange = repriseMontree;
        }

        void PoserLaFormeDeLaRaison(bool reprise)
        {
            if (pastilleRaison == null || raisonTitre == null) return;
            var icone = pastilleRaison.transform.Find("Icone");
            var textes = raisonTitre.rectTransform;
            if (icone == null) return;
            // The title's original left and bottom offsets are captured once and used as the
            // reference from then on.
            if (!titreDeLaRaisonReleve)
            {
                titreDeLaRaisonReleve = true;
                titreDeLaRaisonMin = textes.offsetMin;
            }
            Activer(icone.gameObject, !reprise);

            var carre = (RectTransform)icone;
            // The icon's left edge is its anchored x minus the share of its width before the
            // pivot. For example, x = 30, width 20 and pivot 0.5 give 20.
            float bordDeLIcone = carre.anchoredPosition.x - carre.rect.width * carre.pivot.x;
            float gaucheIndependante = titreDeLaRaisonMin.x;
            // With the icon hidden for a rejoin, the title may extend left to wherever the icon
            // started. Otherwise the recorded offsets are restored.
            Vector2 offsetMin = reprise
                ? new Vector2(Mathf.Min(gaucheIndependante, bordDeLIcone), titreDeLaRaisonMin.y)
                : titreDeLaRaisonMin;

            // The offset is written only when it moves by more than 0.01 units, so unchanged
            // frames do not reassign it.
            if ((textes.offsetMin - offsetMin).sqrMagnitude > .0001f) textes.offsetMin = offsetMin;
        }

        void SuivreLaPlace()
        {
            var courante = ResoudreLaPlaceCourante();
            // Uses the same change test as PoserLaPlace, so a full pass runs only on a state or
            // rejoin change.
            if (!placePosee || courante != etatDeLaPlace || RepriseProposee(courante) != repriseMontree) PoserLaPlace(false);
            else PoserLesTextesDeLaPlace(false);

            if (vedetteDeJouer != null)
                vedetteDeJouer.autorisee = etatDeLaPlace == EtatDeLaPlace.Jouer && !FeuilleOuverte && EstAuSommetDeLaPile;
        }

        void SuivreLeTempsDeRecherche()
        {
            // A negative elapsed time is clamped to zero. The label changes only when the whole
            // second changes, and its text comes from ChronoDeRecherche.
            int secondes = Mathf.FloorToInt(Mathf.Max(0f, UI2Matchmaking.SecondesDeRecherche));
            if (secondes == tempsAffiche) return;
            tempsAffiche = secondes;
            PoserLeTexte(rechercheTemps, UI2Matchmaking.ChronoDeRecherche);
        }

        void SuivreLaPartieTrouvee()
        {
            var mot = boutonAccepter != null ? boutonAccepter.label : null;
            // The accept button is laid out again when its text or the glyph's visibility differs
            // from what MettreEnPageAccepter last recorded, for example after a language change.
            if (mot != null && (!string.Equals(mot.text, accepterTexteMisEnPage, System.StringComparison.Ordinal)
                || (glypheDAcceptation != null && glypheDAcceptation.activeSelf != accepterGlypheMisEnPage)))
                MettreEnPageAccepter();

            bool demarrage = UI2Matchmaking.Courant == UI2Matchmaking.Etat.Demarrage
                          || UI2Matchmaking.Courant == UI2Matchmaking.Etat.MatchPret;
            bool dejaAccepte = UI2Matchmaking.JAiAccepte || demarrage;
            // The states are encoded as 0 (not accepted), 1 (accepted by me) and 2 (match
            // starting, which counts as accepted). Only a change of this code swaps the accept
            // button for the accepted pill and its text.
            int etatLieAAccepte = demarrage ? 2 : dejaAccepte ? 1 : 0;
            bool etatLectureChange = etatLieAAccepte != accepteAffiche;
            if (etatLectureChange)
            {
                accepteAffiche = etatLieAAccepte;
                Activer(boutonAccepter != null ? boutonAccepter.gameObject : null, !dejaAccepte);
                Activer(piluleAccepte, dejaAccepte);
                PoserLeTexte(accepteTexte, demarrage
                    ? UI2Strings.Resolve("ui2_ecrin_demarrage", UI2Strings.CurrentLanguageCode(), "Starting the match…")
                    : UI2Strings.Resolve("ui2_ready_membre_accepte", UI2Strings.CurrentLanguageCode(), "Accepted · Waiting for the others"));

                // Ce bouton disparaît : le clavier et la manette ne doivent plus s’y perdre.
                if (dejaAccepte && Application.isPlaying && EstAuSommetDeLaPile
                    && boutonRefuser != null && boutonRefuser.gameObject.activeInHierarchy
                    && focusSuiviVisible)
                    PoserLaSelection(boutonRefuser.gameObject);
            }

            const int maxSieges = 6;
            // A starting match fills all six seats. Otherwise the count is clamped, so 9
            // acceptations show as 6 and a negative count shows as 0.
            int sieges = demarrage ? maxSieges : Mathf.Clamp(UI2Matchmaking.Acceptations, 0, maxSieges);
            if (sieges != acceptationsAffichees || etatLectureChange)
            {
                acceptationsAffichees = sieges;
                PoserLesSieges(sieges, dejaAccepte);
                PoserLeTexte(trouveeCompte, string.Format(UI2Strings.Resolve(
                    compteCourt ? "ui2_ecrin_ont_accepte_court" : "ui2_ecrin_ont_accepte",
                    UI2Strings.CurrentLanguageCode(),
                    compteCourt ? "{0} / {1}" : "{0} / {1} accepted"), sieges, maxSieges));
            }

            // duree is 12 seconds. With 4.2 s remaining, the ring fills to 0.35 and the digit
            // shows 5, since CeilToInt rounds up.
            float duree = Mathf.Max(12f, .01f);
            float restant = Mathf.Clamp(UI2Matchmaking.SecondesRestantes, 0f, duree);
            if (decompteAnneau != null) decompteAnneau.fillAmount = restant / duree;
            int chiffre = Mathf.CeilToInt(restant);
            if (chiffre != decompteAffiche)
            {
                decompteAffiche = chiffre;
                PoserLeTexte(decompteChiffre, chiffre.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Met les sceaux en état : le premier est le mien, les suivants ceux des autres qui ont accepté.
        /// </summary>
        /// <param name="acceptations">Membres ayant déjà répondu « oui ».</param>
        /// <param name="jAiAccepte">Si je suis l’un des « oui » ci-dessus.</param>
        void PoserLesSieges(int acceptations, bool jAiAccepte)
        {
            int n = siegesAnneaux != null ? siegesAnneaux.Length : 0;
            int talonsVivants = Mathf.Max(0, acceptations - (jAiAccepte ? 1 : 0));
            for (int i = 0; i < n; i++)
            {
                bool vivant = i == 0 ? jAiAccepte : i <= talonsVivants;
                Activer(siegesAnneaux[i] != null ? siegesAnneaux[i].gameObject : null, vivant);
                if (siegesLueurs != null && i < siegesLueurs.Length)
                    Activer(siegesLueurs[i] != null ? siegesLueurs[i].gameObject : null, vivant);
                if (siegesCoches != null && i < siegesCoches.Length)
                    Activer(siegesCoches[i] != null ? siegesCoches[i].gameObject : null, vivant);
                if (siegesCreux != null && i < siegesCreux.Length)
                    Activer(siegesCreux[i] != null ? siegesCreux[i].gameObject : null, i > 0 && !vivant);
            }
        }

        /// <summary>
        /// Pose le portrait du joueur sur son sceau, pris de la plaque ou, à défaut, du rail du chrome.
        /// </summary>
        void PoserLePortraitDuSiege()
        {
            // Falls back to the chrome's rail portrait. The chrome is found through Wrapper, or
            // else through the child named WrapperName. Sprite and color are copied; nothing
            // changes if either end is missing.
            var source = plaquePortrait;
            if (source == null)
            {
                var chrome = UI2RelaisDeChrome.ChromeDe(Wrapper != null ? Wrapper
                    : transform.Find(WrapperName) as RectTransform);
                source = chrome != null ? chrome.railPortrait : null;
            }
            if (siegePortrait == null || source == null) return;
            siegePortrait.sprite = source.sprite;
            siegePortrait.color = source.color;
            siegePortrait.preserveAspect = true;
        }

        /// <summary>
        /// Fait tenir le mot entre le glyphe et le décompte, quelle que soit la langue : c’est la
        /// largeur qui décide du corps.
        /// </summary>
        public void MettreEnPageAccepter()
        {
            var mot = boutonAccepter != null ? boutonAccepter.label : null;
            // Returns when the label is inactive in the hierarchy; the recorded text then stays
            // stale, so the check is repeated on later passes.
            if (mot == null || !mot.gameObject.activeInHierarchy) return;

            var bouton = (RectTransform)boutonAccepter.transform;
            var piece = mot.rectTransform.parent as RectTransform;
            if (piece == null) piece = bouton;

            // Every position here is measured in the label's parent space, from that rect's left
            // edge. The parent falls back to the button itself.
            float bordGauche = BordGaucheDans(piece, bouton);
            // Le mot s’adosse au décompte, à droite ; sans décompte, au bord du bouton.
            float droite = decompteBoite != null
                ? BordGaucheDans(piece, decompteBoite)
                : bordGauche + bouton.rect.width;

            var glyphe = glypheDAcceptation != null ? glypheDAcceptation.transform as RectTransform : null;
            bool avecGlyphe = glyphe != null && glypheDAcceptation.activeSelf;

            // Without a glyph the text starts one margin in. With one, the glyph is placed one
            // margin from its own parent's edge, centred by its pivot, and the text starts after
            // the glyph plus the accepterJour gap.
            float apresLeGlyphe = bordGauche + accepterMarge;
            if (avecGlyphe)
            {
                float largeurDuGlyphe = glyphe.rect.width;
                var piecesDuGlyphe = glyphe.parent as RectTransform;
                float bordDesPieces = piecesDuGlyphe != null ? BordGaucheDans(piecesDuGlyphe, bouton) : 0f;

                var position = glyphe.anchoredPosition;
                position.x = bordDesPieces + accepterMarge + largeurDuGlyphe * glyphe.pivot.x;
                glyphe.anchoredPosition = position;

                apresLeGlyphe = bordGauche + accepterMarge + largeurDuGlyphe + accepterJour;
            }

            float versLeSceau = droite - accepterGouttiere;
            // The space left is clamped to at least 1 unit so the scaling below never divides by
            // zero or sets a negative width.
            float place = Mathf.Max(1f, versLeSceau - apresLeGlyphe);
            float corps = accepterCorps > 0f ? accepterCorps : mot.fontSize;

            // Auto-sizing is turned off so TextMeshPro cannot override the size chosen here.
            mot.enableAutoSizing = false;
            mot.fontSize = corps;
            float utile = mot.GetPreferredValues(mot.text).x;
            if (utile > place && utile > 0f)
                mot.fontSize = Mathf.Max(accepterCorpsMin, Mathf.Floor(corps * place / utile * 10f) / 10f);

            var texte = mot.rectTransform;
            var dimensions = texte.sizeDelta;
            dimensions.x = place;
            texte.sizeDelta = dimensions;

            var sonCentre = texte.anchoredPosition;
            // Width and pivot are combined so the rect's left edge lands at apresLeGlyphe whatever
            // its pivot.
            sonCentre.x = apresLeGlyphe + place * texte.pivot.x;
            texte.anchoredPosition = sonCentre;

            // Recording the text and glyph state lets SuivreLaPartieTrouvee skip this layout until
            // one of them changes.
            accepterTexteMisEnPage = mot.text;
            accepterGlypheMisEnPage = avecGlyphe;
        }

        /// <summary>
        /// Returns the left edge of the second argument, in the first argument's local space,
        /// measured from that rect's xMin. Corners 0 and 1 are the left-hand corners, and the
        /// minimum covers a tilted rect.
        /// </summary>
        static float BordGaucheDans(RectTransform bouton, RectTransform piece)
        {
            var monde = new Vector3[4];
            piece.GetWorldCorners(monde);
            return Mathf.Min(
                bouton.InverseTransformPoint(monde[0]).x,
                bouton.InverseTransformPoint(monde[1]).x) - bouton.rect.xMin;
        }

        /// <summary>
        /// Met chaque morceau du libellé de la file en casse de phrase et les relie par un point médian.
        /// </summary>
        public static string LigneDeLaFile(string libelle)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(libelle)) return libelle;
            // Splits on the em dash and drops empty pieces. Each piece is trimmed and passed
            // through EnPhrase, and the pieces are joined with " · ". So "A — B" gives the two
            // processed pieces separated by a middle dot.
            string[] morceaux = libelle.Split(new[] { "—" }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < morceaux.Length; i++)
                morceaux[i] = UI2CasseDePhrase.EnPhrase(morceaux[i].Trim());
            return string.Join(" · ", morceaux);
        }
        void SuivreLEssaiHorsLigne()
        {
            int secondes = UI2BandeauHorsLigne.SecondesAvantLaProchaineSonde;
            // The text and the pill's measurement are refreshed only when the countdown second
            // changes.
            if (secondes == essaiAffiche) return;
            essaiAffiche = secondes;
            // Sur une seule ligne, le point médian fait l’affaire ; sur deux, l’essai est un sous-titre
            // à part entière et le point deviendrait un débris laissé sur la première ligne.
            PoserLeTexte(horsLigneEssai, (PastilleHorsLigneSurDeuxLignes() ? string.Empty : " · ") + TexteDEssai(secondes));
            // Measured after the text is set, so the pill takes the new width.
            MesurerLaPastilleHorsLigne();
        }

        bool PastilleHorsLigneSurDeuxLignes()
            => horsLigneEssai != null && horsLigneTitre != null
               && horsLigneEssai.rectTransform.anchoredPosition.y < horsLigneTitre.rectTransform.anchoredPosition.y - 1f;

        void SuivreLEssaiInjoignable()
        {
            float maintenant = Time.unscaledTime;
            // Unscaled time keeps the 10-second refresh cycle running when timeScale is changed.
            // Forced bench states never send requests.
            if (Application.isPlaying && !forcageDesBancs && maintenant >= prochaineRelectureInjoignable)
            {
                prochaineRelectureInjoignable = maintenant + 10f;
                UI2ModesDeJeu.DemanderUneRelecture("ecrin-injoignable", false);
            }

            // Rounds the time to the next refresh up to whole seconds, never below 0. It gives -1
            // while no refresh deadline has been set yet.
            int secondes = prochaineRelectureInjoignable > 0f
                ? Mathf.Max(0, Mathf.CeilToInt(prochaineRelectureInjoignable - maintenant)) : -1;
            // A forced bench state with no deadline shows a steady 10.
            if (forcageDesBancs && secondes < 0) secondes = Mathf.CeilToInt(10f);

            if (secondes == essaiAffiche) return;
            essaiAffiche = secondes;
            PoserLeTexte(raisonLigne, TexteDEssai(secondes));
        }

        static string TexteDEssai(int secondes)
            => secondes <= 0
                ? UI2Strings.Resolve("ui2_ecrin_nouvel_essai_en_cours", UI2Strings.CurrentLanguageCode(), "Retrying…")
                : string.Format(UI2Strings.Resolve("ui2_ecrin_nouvel_essai",
                    UI2Strings.CurrentLanguageCode(), "Retrying in {0} s"), secondes);
    }
}
