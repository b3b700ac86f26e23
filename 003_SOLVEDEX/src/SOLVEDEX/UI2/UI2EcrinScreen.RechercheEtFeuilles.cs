using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'écrin de la première personne : la place, l'escouade et les feuilles ouvertes depuis son chrome.
    /// </summary>
    public sealed partial class UI2EcrinScreen : UI2MenuBase, IUI2MarqueDeSelectionLocale
    {
        /// <summary>Mesure la pastille hors ligne : sur une ligne, l'essai suit le titre ; la largeur de la pastille en dérive.</summary>
        private void MesurerLaPastilleHorsLigne()
        {
            if (corpsHorsLigne == null || horsLigneTitre == null || horsLigneEssai == null)
            {
                return;
            }

            float titre = horsLigneTitre.GetPreferredValues(horsLigneTitre.text).x;
            float essai = horsLigneEssai.GetPreferredValues(horsLigneEssai.text).x;
            // On two lines the width is the wider of the two texts; on one line it is their sum,
            // e.g. title 80 and attempt 40 give 120 before the gauge and the two margins.
            bool surDeuxLignes = PastilleHorsLigneSurDeuxLignes();
            if (!surDeuxLignes)
            {
                Vector2 position = horsLigneEssai.rectTransform.anchoredPosition;
                // On one line the attempt text is placed right after the title's preferred width.
                position.x = horsLigneTitre.rectTransform.anchoredPosition.x + titre;
                horsLigneEssai.rectTransform.anchoredPosition = position;
            }

            float largeur = surDeuxLignes ? Mathf.Max(titre, essai) : titre + essai;
            corpsHorsLigne.sizeDelta = new Vector2(largeur + horsLigneMesure + 2f * horsLigneMarge, horsLigneHauteur);
        }

        /// <summary>Le pseudo du leader, affiché tel que l'escouade le connaît ; le repli du locale quand il n'est pas encore là.</summary>
        private static string TexteDuMembre()
        {
            string pseudo = null;
            UI2Escouade.Groupe groupe = UI2Escouade.Party;
            if (groupe != null)
            {
                foreach (UI2Escouade.Membre membre in UI2Escouade.Membres)
                {
                    // The leader is matched by id; display name is preferred, then handle, and an
                    // empty result falls back to the localized generic text.
                    if (membre != null && membre.solvedex_id == groupe.leader)
                    {
                        pseudo = !string.IsNullOrEmpty(membre.display_name) ? membre.display_name : membre.handle;
                        break;
                    }
                }
            }

            return string.IsNullOrEmpty(pseudo)
                ? UI2Strings.Resolve("ui2_ecrin_membre_lance_repli", UI2Strings.CurrentLanguageCode(), "The leader starts the match")
                : string.Format(UI2Strings.Resolve("ui2_ecrin_membre_lance", UI2Strings.CurrentLanguageCode(), "{0} starts the match"), pseudo);
        }

        /// <summary>Le geste d'annuler la recherche, venu du bouton ou de la manette.</summary>
        public void AnnulerLaRecherche()
        {
            // A member of the search who does not own it cannot cancel; the screen only leaves the
            // searching state when the cancel request is accepted.
            if (etatDeLaPlace != EtatDeLaPlace.Recherche || UI2PresentationRecherche.MembreDeLaRecherche)
            {
                return;
            }

            if (UI2Matchmaking.DemanderAnnulation())
            {
                annulationDemandeeIci = true;
                PoserLaPlace(false);
            }
        }

        /// <summary>Accepte la partie trouvée, une seule fois.</summary>
        public void AccepterLaPartie()
        {
            // Accept is sent at most once; it is ignored after this player has already accepted.
            if (etatDeLaPlace == EtatDeLaPlace.PartieTrouvee && !UI2Matchmaking.JAiAccepte)
            {
                UI2Matchmaking.Accepter();
            }
        }

        /// <summary>Le geste de refuser la partie trouvée, venu du bouton ou de la manette.</summary>
        public void RefuserLaPartie()
        {
            if (etatDeLaPlace == EtatDeLaPlace.PartieTrouvee && !UI2PresentationRecherche.MembreDeLaRecherche)
            {
                UI2Matchmaking.Refuser();
            }
        }

        /// <summary>Les gestes de la place, pour les touches et la manette ; vrai quand le geste a été pris en compte.</summary>
        private bool LireLesGestesDeLaPlace(bool echap, bool retourManette, bool entree)
        {
            if (etatDeLaPlace == EtatDeLaPlace.Recherche && (echap || retourManette))
            {
                AnnulerLaRecherche();
                return true;
            }

            if (etatDeLaPlace == EtatDeLaPlace.PartieTrouvee)
            {
                if (echap || retourManette)
                {
                    RefuserLaPartie();
                    return true;
                }

                // Entrée répond présent — sauf quand elle a déjà un chemin de service.
                if (entree && !UneEntreeUtilisableALeFocus())
                {
                    AccepterLaPartie();
                    return true;
                }
            }

            return false;
        }

        /// <summary>Active une pièce du chrome sans la toucher quand elle y est déjà.</summary>
        private static void Activer(GameObject go, bool actif)
        {
            if (go != null && go.activeSelf != actif)
            {
                go.SetActive(actif);
            }
        }

        /// <summary>Pose un texte sans le toucher quand il y est déjà ; null vaut le vide.</summary>
        private static void PoserLeTexte(TextMeshProUGUI texte, string valeur)
        {
            if (texte != null && texte.text != (valeur ?? string.Empty))
            {
                texte.text = valeur ?? string.Empty;
            }
        }

        /// <summary>Grise une pièce et la rend inerte ; le groupe n'est ajouté que pour griser.</summary>
        private static void Griser(GameObject piece, bool grise)
        {
            if (piece == null)
            {
                return;
            }

            CanvasGroup groupe = piece.GetComponent<CanvasGroup>();
            if (groupe == null)
            {
                // A piece without a group is already fully shown, so ungreying it adds nothing; a
                // group is created only to grey.
                if (!grise)
                {
                    return;
                }

                groupe = piece.AddComponent<CanvasGroup>();
            }

            // Greyed pieces are dimmed to 0.45 and stop both interaction and raycasts.
            groupe.alpha = grise ? 0.45f : 1f;
            groupe.interactable = !grise;
            groupe.blocksRaycasts = !grise;
        }

        // --- Les feuilles : les volets ouverts depuis ce chrome -----------------------------------------------
        //
        // Un volet, c'est une bascule de parent : on montre la feuille, on voile les pièces qu'elle couvre et on lui donne le focus.

        /// <summary>Vrai quand une feuille est ouverte.</summary>
        public bool FeuilleOuverte { get { return feuille != null; } }

        /// <summary>La feuille ouverte est celle des modes.</summary>
        public bool FeuilleDesModesOuverte
        {
            get { return feuilleDesModes != null && feuille == feuilleDesModes.gameObject; }
        }

        public bool FeuilleDesSoldesOuverte
        {
            get { return feuilleDesSoldes != null && feuille == feuilleDesSoldes.gameObject; }
        }

        // --- Le câblage des feuilles --------------------------------------------------------------------------

        private void CablerLesFeuilles()
        {
            if (feuilleDesModes != null)
            {
                Lier(BoutonDe(feuilleDesModes.boutonFermer), FermerLaFeuille);
                if (feuilleDesModes.bascule != null)
                {
                    UI2ButtonStyle[] segments = feuilleDesModes.bascule.segments;
                    for (int k = 0; segments != null && k < segments.Length; k++)
                    {
                        // Segment 1 is the ranked family; every other segment shows casual.
                        bool classe = k == 1;
                        Lier(BoutonDe(segments[k]), () => MontrerLaFamille(classe));
                    }
                }

                for (int i = 0; i < feuilleDesModes.lignes.Length; i++)
                {
                    // The index is copied so each closure keeps its own row instead of the loop's
                    // final value.
                    int indice = i;
                    UI2LigneDeFeuille ligne = feuilleDesModes.lignes[i];
                    Lier(BoutonDe(ligne != null ? ligne.bouton : null), () => ChoisirLaLigne(indice));
                }
            }

            // L'annonce se ferme par son propre bouton.
            if (feuilleDAnnonce != null)
            {
                Lier(BoutonDe(feuilleDAnnonce.boutonFermer), FermerLaFeuille);
            }

            if (feuilleDesSoldes != null)
            {
                // Chaque « plus » des soldes mène à la recharge.
                for (int i = 0; i < feuilleDesSoldes.lignes.Length; i++)
                {
                    UI2LigneDeFeuille ligne = feuilleDesSoldes.lignes[i];
                    if (ligne != null && ligne.plus != null)
                    {
                        Lier(BoutonDe(ligne.plus), Recharger);
                    }
                }
            }

            // Wiring ends with every sheet hidden and nothing covered.
            FermerLaFeuilleSansRendreLeFocus();
        }

        /// <summary>Ouvre la feuille des modes sur la famille courante, sauf pendant une recherche.</summary>
        public void OuvrirLaFeuilleDesModes()
        {
            // The modes sheet cannot open while a matchmaking intent is active.
            if (feuilleDesModes == null || UI2Matchmaking.IntentionActive)
            {
                return;
            }

            feuilleDesModes.Poser(UI2FeuilleDesModes.FamilleCouranteClassee);
            OuvrirLaFeuille(feuilleDesModes.gameObject, feuilleDesModes.groupe, feuilleDesModes.panneau, carteDuMode);
            PoserLeChevronDeLaCarte(true);
            PoserLeFocusDeLaFeuilleDesModes();
        }

        /// <summary>Ouvre la feuille des soldes et y pose la sélection.</summary>
        public void OuvrirLaFeuilleDesSoldes()
        {
            if (feuilleDesSoldes == null)
            {
                return;
            }

            feuilleDesSoldes.Poser();
            OuvrirLaFeuille(feuilleDesSoldes.gameObject, feuilleDesSoldes.groupe, feuilleDesSoldes.panneau, boutonPieces);
            if (Application.isPlaying)
            {
                Selectable cible = feuilleDesSoldes.region != null ? feuilleDesSoldes.region.Resoudre() : null;
                PoserLaSelection(cible != null ? cible.gameObject : null);
            }
        }

        /// <summary>Ferme la feuille ; le focus revient d'où le volet est venu.</summary>
        public void FermerLaFeuille()
        {
            // The source is read before closing, because closing clears it.
            GameObject source = sourceDeLaFeuille;
            bool etait = feuille != null;
            FermerLaFeuilleSansRendreLeFocus();
            // Focus returns only when a sheet was really open and its source is still active in
            // the hierarchy.
            if (etait && source != null && source.activeInHierarchy && Application.isPlaying)
            {
                PoserLaSelection(source);
            }
        }

        /// <summary>Pose une feuille au premier plan : elle voile ce qu'elle couvre, puis entre en fondu.</summary>
        private void OuvrirLaFeuille(GameObject cible, CanvasGroup groupe, RectTransform panneau, UI2ButtonStyle source)
        {
            // Any sheet already open is closed first, so the covered pieces and held scenes of the
            // old sheet are given back before the new one records its own.
            FermerLaFeuilleSansRendreLeFocus();
            feuille = cible;
            groupeDeLaFeuille = groupe;
            panneauDeLaFeuille = panneau;
            sourceDeLaFeuille = source != null ? source.gameObject : null;
            if (infobulle != null)
            {
                infobulle.Cacher(null);
            }

            // Activate the sheet and rebuild its layout before measuring what it covers: an
            // inactive or stale panel would give wrong world corners to the overlap test.
            cible.SetActive(true);
            if (panneau != null)
            {
                UI2Layout.Rebatir(panneau);
            }

            EffacerCeQueLaFeuilleCouvre();
            UI2CoutureDesRegions.Coudre(transform);
            // Outside play mode the duration is zero and the sheet appears at full opacity at
            // once.
            float duree = Application.isPlaying ? UI2Motion.Duree(0.12f) : 0f;
            fonduDeLaFeuille = UI2Motion.TuerLeTween(fonduDeLaFeuille);
            if (duree > 0f)
            {
                entreeDeLaFeuille = 0f;
                PoserLEntree(0f);
                // The tween runs on unscaled time, so the fade still completes while the game's
                // time scale is zero.
                fonduDeLaFeuille = Suivre(DOTween.To(() => entreeDeLaFeuille, PoserLEntree, 1f, duree).SetEase(Ease.OutQuart).SetUpdate(true));
            }
            else
            {
                PoserLEntree(1f);
            }

            PoserLAccueil(false);
        }

        /// <summary>L'entrée de la feuille : elle paraît quand les pièces qu'elle couvre s'effacent ; à mi-course, les scènes se retiennent.</summary>
        private void PoserLEntree(float t)
        {
            entreeDeLaFeuille = t;
            if (groupeDeLaFeuille != null)
            {
                groupeDeLaFeuille.alpha = t;
            }

            for (int i = 0; i < piecesEffacees.Count; i++)
            {
                if (piecesEffacees[i] != null)
                {
                    // Covered pieces fade in exact opposition to the sheet: at t = 0.3 the sheet
                    // is at 0.3 and the pieces at 0.7.
                    piecesEffacees[i].alpha = 1f - t;
                }
            }

            // Scenes are held only from halfway through the entrance, e.g. at t = 0.5 with alpha
            // 0.5 on both sides, so the 3D keeps moving while the covered pieces are still mostly
            // visible.
            RetenirLesScenes(t >= 0.5f);
        }

        /// <summary>Retient ou relâche les scènes des sièges recouverts.</summary>
        private void RetenirLesScenes(bool retenir)
        {
            for (int i = 0; i < scenesRetenues.Count; i++)
            {
                UI2CreatureStage scene = scenesRetenues[i];
                if (scene == null)
                {
                    continue;
                }

                // Hors jeu, la scène se relâche avant d'être retenue de nouveau.
                if (retenir && !Application.isPlaying)
                {
                    scene.Retenir(false);
                }

                scene.Retenir(retenir);
            }
        }

        /// <summary>Vrai quand la scène du siège est retenue par la feuille ouverte.</summary>
        public bool SceneRetenueParLaFeuille(UI2SiegeDEscouade siege)
        {
            return siege != null && siege.scene != null && scenesRetenues.Contains(siege.scene) && siege.scene.Retenue;
        }

        /// <summary>Ferme toute feuille et rend ce qu'elle couvrait, sans reposer la sélection.</summary>
        private void FermerLaFeuilleSansRendreLeFocus()
        {
            fonduDeLaFeuille = UI2Motion.TuerLeTween(fonduDeLaFeuille);
            if (feuilleDesSoldes != null)
            {
                feuilleDesSoldes.Arreter();
            }

            if (feuilleDesModes != null && feuilleDesModes.gameObject.activeSelf)
            {
                feuilleDesModes.gameObject.SetActive(false);
            }

            if (feuilleDesSoldes != null && feuilleDesSoldes.gameObject.activeSelf)
            {
                feuilleDesSoldes.gameObject.SetActive(false);
            }

            foreach (UI2FeuilleDeLEcrin autre in new[] { feuilleDEscouade, feuilleDAnnonce, feuilleDAccueil })
            {
                if (autre != null && autre.gameObject.activeSelf)
                {
                    autre.gameObject.SetActive(false);
                }
            }

            RendreCeQueLaFeuilleCouvrait();
            feuille = null;
            groupeDeLaFeuille = null;
            panneauDeLaFeuille = null;
            sourceDeLaFeuille = null;
            PoserLeChevronDeLaCarte(false);
            if (anneauDeFocus != null)
            {
                anneauDeFocus.Eteindre();
            }

            selectionSuivie = null;
            // A stitch of regions is requested for the next pass since navigation targets changed.
            coutureAFaire = true;
            PoserLAccueil(false);
        }

        /// <summary>Voile les pièces que le panneau de la feuille recouvre.</summary>
        private void EffacerCeQueLaFeuilleCouvre()
        {
            piecesEffacees.Clear();
            if (panneauDeLaFeuille == null || piecesCouvrables == null)
            {
                return;
            }

            Rect emprise = RectMonde(panneauDeLaFeuille);
            for (int i = 0; i < piecesCouvrables.Length; i++)
            {
                CanvasGroup piece = piecesCouvrables[i];
                if (piece == null || !piece.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // The test uses axis-aligned world rectangles built from opposite corners, so a
                // rotated piece counts by its bounding box.
                if (!emprise.Overlaps(RectMonde((RectTransform)piece.transform)))
                {
                    continue;
                }

                // Pieces are only made inert here; their alpha is driven by the entrance through
                // PoserLEntree.
                piece.interactable = false;
                piece.blocksRaycasts = false;
                piecesEffacees.Add(piece);
            }

            EffacerLesSiegesEntiers();
        }

        /// <summary>Médaillon, socle, plaque et bulle d'un siège.</summary>
        private Component[] PiecesDuSiege(bool gauche)
        {
            UI2SiegeDEscouade siege = gauche ? siegeGauche : siegeDroit;
            return new Component[] { gauche ? medaillonGauche : medaillonDroit, gauche ? socleGauche : socleDroit, siege != null ? siege.plaque : null, siege != null ? siege.bulle : null };
        }

        /// <summary>Un siège se voile d'un bloc dès qu'une feuille en recouvre un seul élément.</summary>
        private void EffacerLesSiegesEntiers()
        {
            foreach (bool gauche in new[] { true, false })
            {
                // Le siège dont vient la feuille n'est pas voilé.
                UI2SiegeDEscouade propriétaire = gauche ? siegeGauche : siegeDroit;
                // The seat whose target opened the sheet stays visible so focus can return to it
                // on close.
                if (propriétaire != null && propriétaire.cible != null && sourceDeLaFeuille == propriétaire.cible.gameObject)
                {
                    continue;
                }

                Component[] pieces = PiecesDuSiege(gauche);
                bool touche = false;
                foreach (Component go in pieces)
                {
                    CanvasGroup quiGroupe = go != null ? go.GetComponent<CanvasGroup>() : null;
                    // A seat counts as touched when any one of its four pieces was already covered
                    // by the panel.
                    touche |= quiGroupe != null && piecesEffacees.Contains(quiGroupe);
                }

                if (!touche)
                {
                    continue;
                }

                // La 3D d'un siège recouvert par une feuille se fige.
                UI2SiegeDEscouade siege = gauche ? siegeGauche : siegeDroit;
                if (siege != null && siege.scene != null && !scenesRetenues.Contains(siege.scene))
                {
                    scenesRetenues.Add(siege.scene);
                }

                foreach (Component go in pieces)
                {
                    CanvasGroup piece = go != null ? go.GetComponent<CanvasGroup>() : null;
                    if (piece == null || !piece.gameObject.activeInHierarchy || piecesEffacees.Contains(piece))
                    {
                        continue;
                    }

                    piece.interactable = false;
                    piece.blocksRaycasts = false;
                    piecesEffacees.Add(piece);
                }
            }

            // Les pièces vont par paires : couvrir l'une sans l'autre laisserait voir l'autre à cheval sur la feuille.
            for (int i = 0; piecesAppariees != null && i + 1 < piecesAppariees.Length; i += 2)
            {
                CanvasGroup a = piecesAppariees[i];
                CanvasGroup b = piecesAppariees[i + 1];
                if (a == null || b == null || piecesEffacees.Contains(a) == piecesEffacees.Contains(b))
                {
                    continue;
                }

                CanvasGroup retenu = piecesEffacees.Contains(a) ? b : a;
                // The partner is added only when it is active, matching the rule used for the
                // directly covered pieces.
                if (retenu.gameObject.activeInHierarchy)
                {
                    retenu.interactable = false;
                    retenu.blocksRaycasts = false;
                    piecesEffacees.Add(retenu);
                }
            }
        }

        private Rect RectMonde(RectTransform r)
        {
            r.GetWorldCorners(coinsMonde);
            // Corners 0 and 2 are opposite corners of the rectangle; min and max keep the rect
            // valid even when the transform is flipped.
            float x0 = Mathf.Min(coinsMonde[0].x, coinsMonde[2].x), x1 = Mathf.Max(coinsMonde[0].x, coinsMonde[2].x);
            float y0 = Mathf.Min(coinsMonde[0].y, coinsMonde[2].y), y1 = Mathf.Max(coinsMonde[0].y, coinsMonde[2].y);
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }

        /// <summary>Le nombre de pièces que la feuille ouverte a voilées.</summary>
        public int PiecesEffaceesParLaFeuille
        {
            get { return piecesEffacees.Count; }
        }

        /// <summary>La feuille ouverte se repeint de son état, puis on rejuge ce qu'elle couvre.</summary>
        private void RepeindreLaFeuille()
        {
            if (FeuilleDesModesOuverte)
            {
                feuilleDesModes.Poser(feuilleDesModes.FamilleMontree);
            }
            else if (FeuilleDesSoldesOuverte)
            {
                feuilleDesSoldes.Poser();
            }
            else if (FeuilleDEscouadeOuverte)
            {
                PeindreLaFeuilleDEscouade();
            }
            else if (FeuilleDAnnonceOuverte)
            {
                PeindreLaFeuilleDAnnonce(UI2Annonce.Courant);
            }
            else if (FeuilleDAccueilOuverte)
            {
                PoserLAccueil(false);
            }
            else
            {
                return;
            }

            RejugerCeQueLaFeuilleCouvre();
            coutureAFaire = true;
        }

        /// <summary>Rend, remesure et voile : une feuille qui change de forme ne couvre plus ce qu'elle couvrait.</summary>
        private void RejugerCeQueLaFeuilleCouvre()
        {
            // Everything is given back before re-measuring, otherwise pieces no longer under the
            // resized panel would stay inert.
            RendreCeQueLaFeuilleCouvrait();
            if (panneauDeLaFeuille != null)
            {
                UI2Layout.Rebatir(panneauDeLaFeuille);
            }

            EffacerCeQueLaFeuilleCouvre();
            // The current entrance value is re-applied so the newly covered pieces take the
            // sheet's present fade instead of full opacity.
            PoserLEntree(entreeDeLaFeuille);
        }

        /// <summary>Rend les pièces qu'une feuille avait voilées et relâche les scènes retenues.</summary>
        private void RendreCeQueLaFeuilleCouvrait()
        {
            for (int i = 0; i < piecesEffacees.Count; i++)
            {
                CanvasGroup piece = piecesEffacees[i];
                if (piece != null)
                {
                    piece.alpha = 1f;
                    piece.interactable = true;
                    piece.blocksRaycasts = true;
                }
            }

            // The list is emptied before the scenes are released, and the held scenes are cleared
            // after release, so a second call has nothing left to restore.
            piecesEffacees.Clear();
            RetenirLesScenes(false);
            scenesRetenues.Clear();
        }

        /// <summary>Le chevron de la carte du mode tourne quand sa feuille est ouverte.</summary>
        private void PoserLeChevronDeLaCarte(bool ouverte)
        {
            if (carteChevron != null)
            {
                carteChevron.localEulerAngles = new Vector3(0f, 0f, ouverte ? 90f : 0f);
            }
        }

        // --- La famille : classés ou casual -------------------------------------------------------------------

        /// <summary>La famille se change dans la feuille, au clic sur un de ses segments.</summary>
        public void MontrerLaFamille(bool classe)
        {
            if (feuilleDesModes == null || !FeuilleDesModesOuverte)
            {
                return;
            }

            if (feuilleDesModes.FamilleMontree != classe)
            {
                feuilleDesModes.Poser(classe);
                RejugerCeQueLaFeuilleCouvre();
                UI2CoutureDesRegions.Coudre(transform);
            }

            PoserLeFocusDeLaFeuilleDesModes();
        }

        /// <summary>Pose la sélection sur la ligne visée de la feuille des modes, en jeu seulement.</summary>
        private void PoserLeFocusDeLaFeuilleDesModes()
        {
            if (!Application.isPlaying || feuilleDesModes == null)
            {
                return;
            }

            Selectable cible = CibleDeLaFeuilleDesModes();
            PoserLaSelection(cible != null ? cible.gameObject : null);
        }

        private Selectable CibleDeLaFeuilleDesModes()
        {
            Selectable value = null;
            UI2LigneDeFeuille[] lignes = feuilleDesModes.lignes;
            if (feuilleDesModes.LigneCourante >= 0 && feuilleDesModes.LigneCourante < lignes.Length)
            {
                value = SelectableDe(lignes[feuilleDesModes.LigneCourante]);
            }

            for (int i = 0; value == null && i < lignes.Length; i++)
            {
                value = SelectableDe(lignes[i]);
            }

            // The last fallback is the chosen family segment, used only when its index is within
            // the segments array.
            if (value == null && feuilleDesModes.bascule != null && feuilleDesModes.bascule.segments.Length > feuilleDesModes.bascule.Choisi)
            {
                UI2ButtonStyle segment = feuilleDesModes.bascule.segments[feuilleDesModes.bascule.Choisi];
                value = segment != null ? segment.GetComponent<Selectable>() : null;
            }

            return value;
        }

        private static Selectable SelectableDe(UI2LigneDeFeuille ligne)
        {
            // Inactive, switched-off or non-interactable rows are skipped as focus targets.
            if (ligne == null || ligne.bouton == null || !ligne.gameObject.activeInHierarchy || ligne.Eteinte)
            {
                return null;
            }

            Selectable selectable = ligne.bouton.GetComponent<Selectable>();
            return selectable != null && selectable.IsInteractable() ? selectable : null;
        }

        /// <summary>La ligne choisie pose le mode, classé ou non ; la quatrième ligne classée ouvre le classement du profil.</summary>
        public void ChoisirLaLigne(int indice)
        {
            if (feuilleDesModes == null || UI2Matchmaking.IntentionActive)
            {
                return;
            }

            bool classe = feuilleDesModes.FamilleMontree;
            // The unsigned cast rejects negative indices and those past the end in one comparison.
            if ((uint)indice >= (uint)UI2ModesScreen.Modes.Length)
            {
                return;
            }

            string mode = UI2ModesScreen.Modes[indice];
            // In the ranked family, row 3 does not choose a mode; it closes the sheet and opens
            // the profile on its ranking tab.
            if (classe && indice == 3)
            {
                FermerLaFeuille();
                UI2PageDuProfil.Demander(UI2PageDuProfil.Onglet.Classement, null, null);
                Ouvrir(nameof(UI2PageDuProfil), false);
                return;
            }

            if (classe)
            {
                UI2Session.ChoisirModeClasse(mode);
            }
            else
            {
                UI2Session.ChoisirMode(mode);
            }

            FermerLaFeuille();
            PoserLeMode();

            // Un mode non classé qui a sa page l'ouvre.
            string ecran = classe ? null : UI2ModesScreen.EcranDeLaFile(mode);
            if (!string.IsNullOrEmpty(ecran))
            {
                Ouvrir(ecran, false);
            }
        }

        /// <summary>Ferme la feuille et ouvre la recharge.</summary>
        public void Recharger()
        {
            FermerLaFeuille();
            UI2Recharge.Ouvrir();
        }

        /// <summary>Échap ferme la feuille, Tab et Maj+Tab passent aux raccourcis de l'écrin ; vrai tant qu'une feuille est ouverte.</summary>
        private bool LireLesGestesDeLaFeuille()
        {
            if (feuille == null)
            {
                return false;
            }

            if (ReadCancelDown())
            {
                FermerLaFeuille();
                return true;
            }

            Keyboard clavier = Keyboard.current;
            if (clavier != null)
            {
                UI2RaccourcisDeLEcrin.Appuis appuis = default(UI2RaccourcisDeLEcrin.Appuis);
                appuis.tab = clavier.tabKey.wasPressedThisFrame;
                appuis.maj = clavier.leftShiftKey.isPressed || clavier.rightShiftKey.isPressed;
                Executer(UI2RaccourcisDeLEcrin.TabDeLaFeuille(appuis, UI2MenuBase.UneSaisieDeTexteALaMain()));
            }

            // Returning true while a sheet is open keeps the screen's other gestures from also
            // reading this frame's input.
            return true;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            fonduDeLaFeuille = UI2Motion.TuerLeTween(fonduDeLaFeuille);

            // Une feuille ouverte se pose entière quand son fondu est coupé.
            if (feuille != null)
            {
                // When the fade is killed on disable, the sheet is snapped to fully entered so it
                // is not left half transparent.
                PoserLEntree(1f);
            }

            if (compteurDesPieces != null)
            {
                compteurDesPieces.Arreter();
            }

            if (feuilleDesSoldes != null)
            {
                feuilleDesSoldes.Arreter();
            }

            if (IsOpen)
            {
                // Being disabled while open is recorded so OnEnable replays the current state.
                suspenduOuvert = true;
            }
        }

        /// <summary>Vrai tant que le compteur des pièces défile ou tient un tween.</summary>
        public bool PiecesAnimees { get { return compteurDesPieces != null && (compteurDesPieces.Defile || compteurDesPieces.TientUnTween); } }

        public override bool EstLaRacineDeLaNavigation { get { return true; } }

        /// <summary>À l'ouverture : l'attente de l'escouade se raccourcit, la partie en cours est demandée et le compte suivi.</summary>
        private void LireALOuverture()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            UI2BattementSocial.RaccourcirLAttenteEscouade();
            UI2GameBridge.DemanderLaPartieEnCours("accueil");
            SuivreLeCompte();
        }

        /// <summary>Les premières minutes et les conseils de combat suivent le compte, en jeu seulement.</summary>
        private void SuivreLeCompte()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            UI2PremieresMinutes.SuivreLeCompte();
            UI2ConseilsCombat.SuivreLeCompte(false);
        }

        /// <summary>Fait avancer au repos la préparation des assises, puis celle des hubs.</summary>
        private void AvancerLesTachesDeFond()
        {
            AnnoncerLeRefusDeSuiviSiNouveau();

            // La préparation des hubs attend que celle des assises ait fini.
            UI2PreparationDesAssises.AvancerAuRepos(vedette != null ? vedette.ModelePose : null);
            // Hub preparation advances only on frames where seat preparation has finished.
            if (UI2PreparationDesAssises.EnCours)
            {
                return;
            }

            try
            {
                UI2PreparationDesHubs.AvancerAuRepos(this);
            }
            catch (Exception error)
            {
                // Un pas raté ne doit pas tuer l'écrin : la préparation des hubs se coupe.
                Debug.LogWarning("[BBBUI2] UI2_PREPARATION_DES_HUBS hote=ecrin type=" + error.GetType().Name + " message=" + error.Message + " consequence=hubs-ouverts-sans-preparation");
                // After one failed step, hub preparation is switched off instead of throwing on
                // every frame.
                UI2PreparationDesHubs.Actif = false;
            }
        }

        /// <summary>Le refus reçu du groupe s'annonce une fois, quand il n'a pas encore été rapporté.</summary>
        private void AnnoncerLeRefusDeSuiviSiNouveau()
        {
            string refus = UI2FileEscouade.RefusDeSuivi;
            // Compared ordinally with the last announced value, so the same refusal is reported
            // only once; an empty value is recorded but never announced.
            if (string.Equals(refus, dernierRefusDeSuiviAnnonce, StringComparison.Ordinal))
            {
                return;
            }

            dernierRefusDeSuiviAnnonce = refus;
            if (refus.Length > 0)
            {
                UI2Bandeau.AnnoncerLaRaison(refus, Wrapper);
            }
        }

        protected override bool SeCacheHorsDeLAffichage { get { return true; } }

        public override void Init()
        {
            ArmerLeSilenceDesInfobulles();
            base.Init();
            Poser();
            // Listeners are wired once, so repeated Init calls do not add duplicate handlers.
            if (!entreesCablees)
            {
                entreesCablees = true;
                CablerLesEntrees();
                CablerLesFeuilles();
            }

            RemettreLesEntreesEnEtat();
            FermerLaFeuilleSansRendreLeFocus();
            PoserLaPlace(true);
            PoserLAccueil(true);
            LireALOuverture();
            TenirLeChromeDuRelais();
        }

        /// <summary>Pose les vitrines actives du chrome, puis tient le chrome du relais.</summary>
        private void TenirLeChromeDuRelais()
        {
            UI2ChromeDuPc chrome = UI2RelaisDeChrome.ChromeDe(Wrapper);
            if (chrome == null)
            {
                return;
            }

            try
            {
                RectTransform[] surfaces = { chrome.capsule, chrome.soldes, chrome.rail };
                for (int i = 0; i < surfaces.Length; i++)
                {
                    RectTransform surface = surfaces[i];
                    UI2DevantLesVitrines levantine = surface != null ? surface.GetComponent<UI2DevantLesVitrines>() : null;
                    if (levantine != null && surface.gameObject.activeInHierarchy)
                    {
                        levantine.Poser();
                    }
                }

                UI2RelaisDeChrome.TenirALEntree(this);
            }
            catch (Exception error)
            {
                Debug.LogError("[BBBUI2] UI2_ECRIN relais-de-chrome type=" + error.GetType().Name + " message=" + error.Message, this);
            }
        }

        public override void Resume()
        {
            ArmerLeSilenceDesInfobulles();

            // The base resume, trace and chrome hold run even when replaying the state throws.
            try
            {
                RejouerLEtatCourant();
            }
            finally
            {
                base.Resume();
                UI2TraceAffichage.EcranRepris(this);
                TenirLeChromeDuRelais();
            }
        }

        public override void Suspend()
        {
            UI2Tooltip.LeverLeSilenceDOuverture();
            base.Suspend();
        }

        public override void Cleanup()
        {
            UI2Tooltip.LeverLeSilenceDOuverture();
            base.Cleanup();
        }

        /// <summary>Arme le silence des infobulles à l'ouverture, en jeu seulement.</summary>
        private static void ArmerLeSilenceDesInfobulles()
        {
            if (Application.isPlaying)
            {
                UI2Tooltip.ArmerLeSilenceDOuverture();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (suspenduOuvert)
            {
                suspenduOuvert = false;
                RejouerLEtatCourant();
            }
        }

        // Le chemin de reprise : la créature ne se repose que si elle a changé.

        private void RejouerLEtatCourant()
        {
            if (!IsOpen)
            {
                return;
            }

            if (LaCreatureAChange())
            {
                PoserLaCreature();
            }

            PoserLaPlaque();
            PoserLeMode();
            PoserLesPieces();
            RepeindreLesPastilles();
            PoserLEcrinRiche();
            // Resetting the posed device to -1 forces the device keys to be redrawn.
            appareilPose = -1;
            PoserLesTouchesDeLAppareil();
            // The open sheet is repainted before the place and squad, after the data it shows has
            // been set.
            RepeindreLaFeuille();
            PoserLaPlace(true);
            PoserLEscouade();
            PoserLaPorteDeLAtelier();
            PoserLAnnonce();
            PoserLAccueil(true);
            coutureAFaire = true;
        }

        // --- La vedette ---------------------------------------------------------------------------------------

        /// <summary>Le modèle actuellement en scène.</summary>
        public string CreatureDeLaVedette { get { return creaturePosee; } }

        /// <summary>La tenue du modèle en scène : ce que porte la vedette, pas ce que dévoile le catalogue.</summary>
        public UI2Tenue TenueDeLaVedette { get { return tenuePosee; } }

        /// <summary>Le nombre de poses de la vedette.</summary>
        public int PosesDeLaVedette { get; private set; }
    }
}
