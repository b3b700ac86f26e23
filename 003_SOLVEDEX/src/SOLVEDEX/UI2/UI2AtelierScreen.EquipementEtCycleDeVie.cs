using SOLVEDEX.Net.Skeleton;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'atelier des créations, en vues posées sur une seule pile.
    ///
    /// Le retour est le même partout : il défait l'empilement le plus récent et,
    /// au fond de la pile, rend la main au menu.
    ///
    /// On ne sort pas en perdant le travail : la vitrine relâche la créature sans
    /// la jeter (Vider).
    /// </summary>
    public sealed partial class UI2AtelierScreen : UI2MenuBase
    {
        private void LibererLaVitrine(string raison)
        {
            // The stage is cleared when it holds a creature, or when an id is still pending and
            // its load may not have landed yet.
            if (vitrine.stage != null && (vitrine.stage.AUneCreature || identifiantDemande.Length > 0))
            {
                vitrine.stage.Vider();
            }

            if (vitrine.piece != null)
            {
                vitrine.piece.Vider();
            }

            // Both pending ids are reset so a later page never sees the previous file's request.
            identifiantDemande = string.Empty;
            tenueDemandee = String.Empty;
        }

        /// <summary>Le bouton donne une impulsion de rotation à la créature de la vitrine.</summary>
        private void FaireTourner()
        {
            UI2CreatureStage stage = vitrine.stage;
            if (stage != null && stage.Rotation != null)
            {
                stage.Rotation.Impulser(180f);
            }
        }

        /// <summary>
        /// Une carte d'état ne vaut que pour la créature qu'elle a décrite : on
        /// oublie qu'un envoi était en vol ou qu'un refus venait d'être reçu, sinon
        /// la fiche revenue afficherait le dernier diagnostic de la fiche précédente.
        /// Cette remise à zéro ne touche rien d'autre.
        /// </summary>
        private void ReinitialiserLEquipement()
        {
            equipementEnVol = false;
            equipeAvecSucces = false;
            refusDEquipement = string.Empty;
        }

        /// <summary>
        /// Une seule ligne porte tout ce qu'on peut faire d'une fiche : l'équiper,
        /// régler son emplacement s'il est porté, ou la voir dans le menu.
        /// </summary>
        private void PoserLEquipement(UI2Creation.Dossier d, string identifiant, bool piece, bool cadeau)
        {
            Activer(vitrine.equiper, identifiant.Length > 0);
            Activer(vitrine.voirCollection, piece);
            Activer(vitrine.voirCreatures, !piece);
            // With no delivered content, the status line is hidden and nothing further is set up.
            if (identifiant.Length == 0)
            {
                Activer(vitrine.equipeEtat, false);
                return;
            }

            // The slot category counts only once the file has been served. Before that it stays
            // empty.
            string categorie = d != null && d.instantane.servi
                ? UI2CreationContrat.CategorieDeLEmplacement(d.instantane.emplacement)
                : string.Empty;
            bool porte = UI2Resultat.EstPorte(identifiant, piece, categorie);
            // L'état du contenu décide si l'équipement est empêché, avec sa propre phrase.
            UI2Resultat.EtatDuContenu etat = UI2Resultat.EtatDuContenuDe(identifiant);
            bool empeche = UI2Resultat.EquipementEmpeche(etat);
            bool enPartie = UI2Matchmaking.Courant != UI2Matchmaking.Etat.Inactif;
            bool retiree = d != null && d.retireeParLaModeration;

            // Le bouton de ligne change de rôle : il équipe, ou donne accès aux
            // réglages si c'est une pièce déjà portée avec un emplacement réglable.
            if (vitrine.equiper != null)
            {
                bool ajustable = piece && porte && !retiree && EmplacementAAjuster().Length > 0;
                if (vitrine.equiper.label != null)
                {
                    Ecrire(vitrine.equiper.label, ajustable
                        ? Texte("ui2_vitrine_bouton_ajuster", "")
                        : (piece ? Format("ui2_at_equiper_sur", NomDeLaCreatureDuJoueur()) : Texte("ui2_at_choisir_creature", "")));
                }

                // Il se grise tant que la demande joue, pour qu'un second envoi ne
                // parte pas pendant que le premier est encore en vol. Une retirée ne
                // s'équipe pas.
                vitrine.equiper.SetUsable(ajustable || (!porte && !empeche && !enPartie && !retiree && !equipementEnVol));
            }

            // Status priority, highest first: worn or just equipped, in a match, content blocked,
            // server refusal, sending.
            string etatMot = string.Empty;
            if (porte || equipeAvecSucces)
            {
                etatMot = piece
                    ? Format("ui2_at_equipe_sur", NomDeLaCreatureDuJoueur())
                    : Texte("ui2_at_creature_choisie", "");
            }
            else if (enPartie)
            {
                etatMot = Texte("ui2_at_refus_equipement_partie", "");
            }
            else if (empeche)
            {
                etatMot = Texte(UI2Resultat.PhraseDuContenu(etat), "");
            }
            else if (refusDEquipement.Length > 0)
            {
                etatMot = UI2Capabilities.ReasonText(refusDEquipement);
            }
            else if (equipementEnVol)
            {
                etatMot = Texte("ui2_at_envoi_en_cours", "");
            }
            Activer(vitrine.equipeEtat, etatMot.Length > 0);
            Ecrire(vitrine.equipeEtat, etatMot);
        }

        /// <summary>Ouvre les réglages de l'emplacement de la pièce portée, ou équipe.</summary>
        private void EquiperOuAjuster()
        {
            string categorie = EmplacementAAjuster();
            // A non-empty category means adjustment takes priority over equipping.
            if (categorie.Length > 0)
            {
                UI2AjustementScreen.DemanderLEmplacement(UI2Cosmetiques.CreatureDuJoueur, categorie, true);
                UI2Menus.Open("UI2AjustementScreen");
                return;
            }

            Equiper();
        }

        /// <summary>
        /// L'emplacement qu'on peut régler ici, ou rien : seulement pour une pièce
        /// servie, non retirée, portée, et dont l'emplacement est réglable.
        /// </summary>
        private string EmplacementAAjuster()
        {
            UI2Creation.Dossier d = DossierDuSommet();
            string contenu = ContenuLivre(d);
            // Adjustment needs a served piece that was delivered, not removed, worn, and sitting
            // in an adjustable slot. Any gap gives an empty result, and the button then equips
            // instead.
            if (d == null || contenu.Length == 0 || !EstUnePiece(d) || !d.instantane.servi || d.retireeParLaModeration)
            {
                return string.Empty;
            }

            string categorie = UI2CreationContrat.CategorieDeLEmplacement(d.instantane.emplacement);
            if (!CosmeticPlacementSlots.EstReglable(categorie) || !UI2Resultat.EstPorte(contenu, true, categorie))
            {
                return string.Empty;
            }

            return categorie;
        }

        /// <summary>
        /// Équipement direct : l'écran se repeint pendant l'envoi, et la ligne
        /// affiche le verdict qui tombe, avec la cause d'un refus.
        /// </summary>
        private void Equiper()
        {
            // A second call while a send is in flight is ignored. This backs up the greyed-out
            // button.
            UI2Creation.Dossier d = DossierDuSommet();
            string contenu = ContenuLivre(d);
            if (d == null || contenu.Length == 0 || equipementEnVol)
            {
                return;
            }

            bool piece = EstUnePiece(d);
            // Un cadeau s'équipe directement ; une création est d'abord gardée.
            bool cadeau = d.instantane.origine == UI2CreationContrat.Origine.CadeauDuStudio;
            // The flag is set and the line repainted before sending, so the in-progress state
            // appears at once.
            equipementEnVol = true;
            refusDEquipement = string.Empty;
            Afficher(false);
            Debug.Log("[BBBUI2] UI2_ATELIER equiper objet=" + contenu + " cadeau=" + cadeau.ToString());
            Action<bool, string> verdict = (ok, raison) =>
            {
                equipementEnVol = false;
                equipeAvecSucces = ok;
                // A refusal with no reason is recorded as "capability_unknown", so the status line
                // always has a reason to show.
                refusDEquipement = ok ? string.Empty : (string.IsNullOrEmpty(raison) ? "capability_unknown" : raison);
                // The verdict can arrive after the screen has closed or been destroyed. The state
                // is still updated, but the screen repaints only while it is open.
                if (this != null && IsOpen)
                {
                    Afficher(false);
                }
            };
            if (cadeau)
            {
                UI2Resultat.DemanderLEquipement(contenu, piece, verdict);
            }
            else
            {
                UI2Creation.GarderEtEquiper(d, verdict);
            }
        }

        private void VoirDansLeMenu(bool collection)
        {
            UI2Creation.Dossier d = DossierDuSommet();
            string categorie = d != null && d.instantane.servi ? UI2CreationContrat.CategorieDeLEmplacement(d.instantane.emplacement) : string.Empty;
            string contenu = d != null ? ContenuLivre(d) : string.Empty;
            Debug.Log("[BBBUI2] UI2_ATELIER voir-dans=" + (collection ? "collection" : "creatures") + " contenu=" + contenu);

            // The order matters here. Surfaces and the showcase are released, then this screen
            // closes and its exit transition finishes, before the target menu is asked to open.
            FermerToutesLesSurfaces(false);
            LibererLaVitrine("voir-dans-le-menu");
            UI2Menus.CloseTop();
            UI2Transitions.TerminerLaSortieEnCours();
            if (collection)
            {
                // La collection s'ouvre sur l'article s'il est connu, sinon sur sa catégorie.
                if (contenu.Length > 0 && UI2Stubs.TryGetCosmetique(contenu, out UI2Stubs.Cosmetique deposee))
                {
                    UI2CollectionScreen.DemanderLObjet(deposee.categorie, deposee.cle);
                }
                else if (!string.IsNullOrEmpty(categorie))
                {
                    UI2Cosmetiques.DemanderLaCategorie(categorie);
                }
            }
            else if (contenu.Length > 0)
            {
                UI2Cosmetiques.Regarder(contenu);
            }
            // The creatures view is opened by file content here. The collection path goes on to
            // switch menus and then replays its pending request.
            if (!collection)
            {
                UI2PageDesCreatures.VoirLaCreation(contenu);
                return;
            }

            UI2Menus.Basculer("UI2CollectionScreen");
            // L'écran qui s'ouvre reprend la demande posée ci-dessus.
            UI2CollectionScreen rangement = UI2Menus.Get("UI2CollectionScreen") as UI2CollectionScreen;
            if (rangement == null)
            {
                return;
            }
            rangement.ReprendreLaDemandeEnAttente();
        }


        /// <summary>Le bouton de publication dans la galerie et sa raison, pour une
        /// création qui n'est pas un cadeau.</summary>
        private void PoserLaPublication(UI2Creation.Dossier d, string identifiant)
        {
            bool cadeau = d != null && d.instantane.origine == UI2CreationContrat.Origine.CadeauDuStudio;
            bool retiree = d != null && d.retireeParLaModeration;
            Activer(vitrine.publier, !cadeau && identifiant.Length > 0);
            // A gift, an empty id or a missing button hides the reason, and the checks below are
            // skipped.
            if (cadeau || identifiant.Length == 0 || vitrine.publier == null)
            {
                Activer(vitrine.publierRaison, false);
                return;
            }

            // Le bouton porte la capability, et l'explication est dite avec l'action.
            string empechement = UI2Capabilities.ApplyTo(vitrine.publier, "gallery_publish");
            // The account-level refusal is checked only when the capability allows publishing, so
            // a capability refusal wins.
            if (string.IsNullOrEmpty(empechement))
            {
                empechement = UI2Creation.RefusDePublierDuCompte();
                if (empechement.Length > 0)
                {
                    vitrine.publier.SetUsable(false);
                }
            }
            // Engagée dans la galerie, le même bouton sert à la retirer.
            bool engagee = UI2Resultat.DejaEngageeDansLaGalerie(UI2Resultat.VisibiliteDe(d));
            if (vitrine.publier.label != null)
            {
                Ecrire(vitrine.publier.label, Texte(engagee ? "ui2_at_retirer_galerie" : "ui2_at_publier", ""));
            }

            string raison = string.Empty;
            // Retirée par la modération : la phrase nomme la mesure, le bouton reste grisé.
            if (retiree)
            {
                raison = Texte(UI2Resultat.PhraseDeVisibilite(UI2Resultat.Visibilite.RetireeParLaModeration), "");
                vitrine.publier.SetUsable(false);
            }
            else if (!string.IsNullOrEmpty(empechement))
            {
                // Only capability reasons in the gallery_publish family get their own text. Any
                // other refusal shows the generic message.
                raison = empechement.StartsWith("gallery_publish", StringComparison.Ordinal)
                    ? UI2Capabilities.ReasonText(empechement)
                    : Texte("ui2_u4_publication_indisponible", "");
            }
            Activer(vitrine.publierRaison, raison.Length > 0);
            Ecrire(vitrine.publierRaison, raison);
        }

        /// <summary>Publier ou retirer de la galerie, par la fenêtre de publication.</summary>
        private void Publier()
        {
            UI2Creation.Dossier d = DossierDuSommet();
            if (d == null)
            {
                return;
            }

            // The modal is told to publish when the creation is not in the gallery yet, and to
            // withdraw it otherwise.
            UI2PublicationModal.Montrer(d, !UI2Resultat.DejaEngageeDansLaGalerie(UI2Resultat.VisibiliteDe(d)));
        }

        /// <summary>
        /// Chaîne la navigation entre les contrôles de la possession : mode,
        /// rotation, équipement, menus et publication.
        /// </summary>
        private void ChainerLaPossession()
        {
            List<Selectable> controles = new List<Selectable>(7)
            {
                Sel(vitrine.modePiece),
                Sel(vitrine.faireTourner),
                Sel(vitrine.equiper),
                Sel(vitrine.voirCollection),
                Sel(vitrine.voirCreatures),
                Sel(vitrine.publier),
            };
            // Selection loops through the listed controls, and the mode toggle links to its
            // partner on the same row. Missing controls are passed as null.
            Chainer(controles, false);
            CoudreAuCadre(controles);
            Voisins(Sel(vitrine.modePiece), Sel(vitrine.modeSur), true);
        }

        private void PoserLeCadeau(UI2AtelierPile.Entree entree, bool nouvellePage)
        {
            UI2Creation.Dossier d = UI2Creation.DossierDe(entree.dossierId);
            if (d == null)
            {
                return;
            }
            // State is reset only on a rebuild. A repaint of the same gift keeps the equip verdict
            // already received.
            if (nouvellePage)
            {
                ReinitialiserLEquipement();
                modeDeVitrine = ModeDeVitrine.Sur;
            }

            // Le nom du contenu livré sert de titre, sinon l'état « cadeau ».
            bool piece = EstUnePiece(d);
            string contenu = ContenuLivre(d);
            PoserLeBasDeLaCarte(false);
            string nomDansMesVues = contenu.Length > 0 ? UI2Resultat.NomDansMesVues(contenu) : string.Empty;
            Ecrire(vitrine.nom, nomDansMesVues.Length > 0 ? nomDansMesVues : Texte("ui2_at_etat_cadeau", ""));
            Ecrire(vitrine.etat, Texte("ui2_at_etat_cadeau", ""));
            Activer(vitrine.etat, true);
            ActiverLaLigneDEtat(true);
            PoserLeGlypheDEtat("Gift", UI2Clair.Encre);
            PoserLesModes(piece, true);
            PoserLeContenuLivre(d, contenu, piece);
            Activer(vitrine.capsule, false);
            Activer(vitrine.erreur, false);
            Activer(vitrine.reessayer, false);
            Activer(vitrine.comparaison, false);
            Activer(vitrine.dessin, false);
            Activer(vitrine.ecartCarte, false);
            Activer(vitrine.echeanceCarte, false);
            Activer(vitrine.garder, false);
            Activer(vitrine.refuser, false);
            Activer(vitrine.garderLegende, false);
            Activer(vitrine.refuserLegende, false);
            Activer(vitrine.jeton, false);
            Activer(vitrine.jetonGlyphe, false);
            Activer(vitrine.publier, false);
            Activer(vitrine.publierRaison, false);
            PoserLeDessinDeScene(d);
            ActualiserLaSceneEnAttente();
            // Le serveur pourra encore refuser l'équipement.
            PoserLEquipement(d, contenu, piece, true);
            ChainerLaPossession();

            // Le cadeau est marqué découvert dès qu'il s'affiche, une fois par dossier.
            if (Application.isPlaying
                && !string.Equals(decouverteMarquee, entree.dossierId, StringComparison.Ordinal))
            {
                decouverteMarquee = entree.dossierId;
                UI2Creation.Marquer(d, UI2CreationContrat.SorteDeMarque.Decouverte);
            }
        }

        /// <summary>
        /// Le premier contrôle à sélectionner dans la vitrine : la rotation, sinon
        /// réessayer, sinon le retour sur un avis ou l'équipement ailleurs.
        /// </summary>
        private Selectable FocusInitialDeLaVitrine()
        {
            Selectable focus = Sel(vitrine.faireTourner);
            if (focus == null)
            {
                focus = Sel(vitrine.reessayer);
            }
            if (focus == null)
            {
                if (pagePosee == PagePosee.Avis)
                {
                    focus = Sel(boutonRetour);
                }
                else
                {
                    focus = Sel(vitrine.equiper);
                }
            }

            return focus;
        }

        /// <summary>
        /// Ouvre l'atelier sur sa page d'arrivée. Sans écran posé, aucune ouverture.
        /// </summary>
        public static bool OuvrirLArrivee(UI2AtelierPresentation.Origine origine)
        {
            return Demander(new Demande { origine = origine, sorte = UI2AtelierPile.Sorte.Arrivee });
        }

        /// <summary>La fiche d'un travail ; sans identifiant, l'arrivée.</summary>
        public static bool OuvrirLeDossier(UI2AtelierPresentation.Origine origine, string creationId)
        {
            // An empty id falls back to the arrival page, not an empty file.
            if (string.IsNullOrEmpty(creationId))
            {
                return OuvrirLArrivee(origine);
            }

            UI2Creation.Dossier d = UI2Creation.DossierDe(creationId);
            // The page kind is chosen from the file's origin. An unknown file is opened as an
            // ordinary file, and PageDe then shows it as absent.
            bool cadeau = d != null && d.instantane.origine == UI2CreationContrat.Origine.CadeauDuStudio;
            return Demander(new Demande
            {
                origine = origine,
                sorte = cadeau ? UI2AtelierPile.Sorte.Cadeau : UI2AtelierPile.Sorte.Dossier,
                dossierId = creationId,
            });
        }

        /// <summary>Partir d'une fiche vierge, dont le genre est déjà réglé par l'appelant.</summary>
        public static bool OuvrirUneNouvelleDemande(UI2AtelierPresentation.Origine origine, bool creature, string categorie, string palierOffert)
        {
            return Demander(new Demande
            {
                origine = origine,
                sorte = UI2AtelierPile.Sorte.Formulaire,
                creature = creature,
                categorie = categorie ?? string.Empty,
                palierOffert = palierOffert ?? string.Empty,
                genrePreregle = true,
            });
        }

        /// <summary>Reprendre la demande d'un dossier connu dans le formulaire.</summary>
        public static bool OuvrirLaReprise(UI2AtelierPresentation.Origine origine, string dossierId)
        {
            // A resume needs a known file. Otherwise nothing opens and false is returned.
            if (string.IsNullOrEmpty(dossierId) || UI2Creation.DossierDe(dossierId) == null)
            {
                return false;
            }

            return Demander(new Demande { origine = origine, sorte = UI2AtelierPile.Sorte.Formulaire, repriseDe = dossierId });
        }

        private static bool Demander(Demande demande)
        {
            UI2AtelierScreen ecran = UI2Menus.Get(CatalogName) as UI2AtelierScreen;
            if (ecran == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_ATELIER hote=absent consequence=aucune-ouverture");
                return false;
            }

            // An open screen does not restart its stack. The request is stacked onto it, or it
            // returns to a file already in the stack.
            if (ecran.IsOpen)
            {
                ecran.AppliquerLaDemande(demande, false);
                return true;
            }

            // La demande attend l'Init de l'écran qui s'ouvre.
            demandeEnAttente = demande;
            // Un écran encore inactif reçoit sa page avant l'ouverture.
            if (!ecran.gameObject.activeInHierarchy)
            {
                // An inactive screen gets its page switched on before Open, so the first frame
                // shows the requested page and not the one left from last time.
                ecran.PreparerLaPage(demande);
            }

            if (UI2Menus.Open(CatalogName))
            {
                return true;
            }

            demandeEnAttente = null;
            return false;
        }

        /// <summary>La page de la demande, posée avant l'ouverture de l'écran.</summary>
        private void PreparerLaPage(Demande demande)
        {
            switch (demande.sorte)
            {
                case UI2AtelierPile.Sorte.Arrivee:
                    ActiverLaPage(PagePosee.Arrivee);
                    break;
                case UI2AtelierPile.Sorte.Formulaire:
                    ActiverLaPage(PagePosee.Formulaire);
                    break;
                default:
                    ActiverLaPage(PageDe(new UI2AtelierPile.Entree { sorte = demande.sorte, dossierId = demande.dossierId }));
                    break;
            }
        }

        /// <summary>Pose la demande dans la pile : à l'ouverture, la pile repart de
        /// l'origine ; sinon la demande s'empile, ou revient à un dossier déjà ouvert.</summary>
        private void AppliquerLaDemande(Demande demande, bool ouverture)
        {
            UI2AtelierPile.Entree entree = new UI2AtelierPile.Entree { sorte = demande.sorte, dossierId = demande.dossierId };
            UI2Creation.Dossier repris = string.IsNullOrEmpty(demande.repriseDe) ? null : UI2Creation.DossierDe(demande.repriseDe);
            if (demande.sorte == UI2AtelierPile.Sorte.Formulaire && repris != null)
            {
                entree.brouillonId = PreparerLaReprise(repris);
            }
            else if (demande.sorte == UI2AtelierPile.Sorte.Formulaire)
            {
                entree.brouillonId = PreparerUneNouvelleDemande(demande.creature, demande.categorie, demande.palierOffert, demande.genrePreregle, string.Empty);
            }

            // Le titre de la fiche, résolu dans la langue courante.
            if (demande.sorte == UI2AtelierPile.Sorte.Dossier || demande.sorte == UI2AtelierPile.Sorte.Cadeau)
            {
                // The title is resolved once, in the language active when the file is stacked.
                entree.nomDuDossier = UI2AtelierPresentation.TitreDuDossier(UI2Creation.DossierDe(demande.dossierId), UI2Strings.CurrentLanguageCode());
            }

            if (ouverture)
            {
                pile.Ouvrir(demande.origine, entree);
            }
            else
            {
                // Rejoindre un dossier déjà dans la pile ; sinon empiler.
                int rang = demande.sorte == UI2AtelierPile.Sorte.Dossier ? pile.RangDuDossier(demande.dossierId) : -1;
                if (rang >= 0)
                {
                    pile.RevenirAuRang(rang);
                }
                else
                {
                    // Focus is saved before the push, so going back can restore the selection of
                    // the page being left.
                    MemoriserLeFocusDeLaPage();
                    FermerToutesLesSurfaces(false);
                    pile.Empiler(entree);
                }
            }

            Afficher(true);
        }

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            using ProfilerMarker.AutoScope marqueur = MarqueurInit.Auto();
            InitSansMarqueur();
        }

        private void InitSansMarqueur()
        {
            CablerUneFois();
            compte = UI2Creation.Compte;
            // With no pending request, opening falls back to the arrival page from the home
            // origin.
            Demande demande = demandeEnAttente ?? new Demande
            {
                origine = UI2AtelierPresentation.Origine.Accueil,
                sorte = UI2AtelierPile.Sorte.Arrivee,
            };
            demandeEnAttente = null;
            // Les feuilles se ferment avant que la pile ne soit rebâtie.
            FermerToutesLesSurfaces(false);
            // Chaque Open repart d'une ardoise vierge.
            pagePosee = PagePosee.Aucune;
            UI2Creation.RelireLaSynthese();
            AppliquerLaDemande(demande, true);
            // Base Init runs between a snapshot and a restore of the posed texts, so texts set by
            // AppliquerLaDemande are not overwritten.
            textesPoses.Relever(gameObject);
            base.Init();
            textesPoses.Rendre();
            PoserLeFocusInitial();
            Verrouiller();
        }

        public override void Resume()
        {
            base.Resume();
            // After returning from a menu above, the current page is repainted without a rebuild,
            // and input is locked again so the closing press does not go through.
            Afficher(false);
            Verrouiller();
        }

        /// <summary>
        /// Closing releases the showcase and empties the stack. The next Init rebuilds everything
        /// from nothing.
        /// </summary>
        public override void Cleanup()
        {
            FermerToutesLesSurfaces(false);
            LibererLaVitrine("fermeture-ecran");
            RendreLesLignes();
            RendreLesJalons();
            pile.Vider();
            pagePosee = PagePosee.Aucune;
            dossierPose = string.Empty;
            base.Cleanup();
        }

        // ------------------------------------------------------------------
        // Câblage permanent
        // ------------------------------------------------------------------

        private void CablerUneFois()
        {
            // Wiring is done once, whether OnSetup or Init comes first. Without this guard, a
            // reopen would add a second set of button handlers.
            if (cable)
            {
                return;
            }
            cable = true;

            PoserLeCapteurDuVerrou();
            PoserLesSousToiles();

            Lier(Bouton(boutonRetour), () => { if (EntreeLibre()) { Retour(); } });
            Lier(Bouton(boutonNouvelleDemande), () => { if (EntreeLibre()) { NouvelleDemande(); } });
            Lier(Bouton(boutonDossier), () => { if (EntreeLibre()) { OuvrirLeDossierCourant(); } });

            CablerLArrivee();
            CablerLaDemande();
            CablerLeDossier();
            CablerLaVitrine();
            CablerLesSurfaces();
            // The handler is registered under a key, along with its removal, so the subscription
            // to changes can be undone.
            LierEvenement(
                "atelier-creations",
                () => UI2Creation.Change += SurChangement,
                () => UI2Creation.Change -= SurChangement);
        }

        private static Button Bouton(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<Button>() : null;
        }

        /// <summary>
        /// Un changement de la synthèse, écran ouvert : si le compte a changé, la
        /// pile repart de l'arrivée ; la page affichée est ensuite repeinte sur place.
        /// </summary>
        private void SurChangement()
        {
            // Changes received while closed are ignored. Init rereads the summary when the screen
            // opens.
            if (!isActiveAndEnabled || !IsOpen)
            {
                return;
            }

            // A different account makes the whole stack invalid. The stack starts over from the
            // arrival page and keeps the same origin.
            if (!string.Equals(compte, UI2Creation.Compte, StringComparison.Ordinal))
            {
                compte = UI2Creation.Compte;
                pile.Ouvrir(pile.Origine, new UI2AtelierPile.Entree { sorte = UI2AtelierPile.Sorte.Arrivee });
            }
            Afficher(false);
            SuivreLeRenommage();
            OuvrirLeConflitSiBesoin();
        }

        /// <summary>
        /// Le relâchement du verrou d'entrée se regarde à chaque image, puis le
        /// retour et la saisie de l'écran au premier plan.
        /// </summary>
        private void Update()
        {
            if (!Application.isPlaying || !IsOpen)
            {
                return;
            }

            // The lock is released only after both the time floor has passed and every button has
            // been let go. The press that opened the page therefore cannot trigger the page that
            // replaced it.
            if (attendreLeRelachement && Time.unscaledTime >= verrouJusqua && !UnBoutonEstTenu())
            {
                attendreLeRelachement = false;
                AllumerLeCapteurDuVerrou(false);
            }

            // Back and input are read only when this screen is on top, so a menu opened over it
            // keeps its own input.
            if (!IsTopMenu())
            {
                return;
            }

            // A cancel press is consumed even while input is locked, so the same frame never also
            // feeds input handling.
            if (ReadCancelDown())
            {
                if (EntreeLibre())
                {
                    Retour();
                }
                return;
            }

            MettreAJourLaSaisie();
            MettreAJourLaVitrine();
        }

        private bool EntreeLibre()
        {
            return !attendreLeRelachement && Time.unscaledTime >= verrouJusqua;
        }

        private void Verrouiller()
        {
            // Input stays blocked for 0.2 s after each lock. For example, locking at t = 3.0 frees
            // input at 3.2 at the earliest, and later if a button is still held.
            verrouJusqua = Time.unscaledTime + 0.2f;
            // Le plancher de temps ne suffit pas : un bouton tenu au-delà
            // doit aussi être relâché avant que l'entrée ne soit libre.
            attendreLeRelachement = Application.isPlaying;
            if (Application.isPlaying)
            {
                AllumerLeCapteurDuVerrou(true);
            }
        }

        /// <summary>
        /// Chaque vue reçoit sa propre sous-toile et son GraphicRaycaster, réglés
        /// sur ceux de la toile parente.
        /// </summary>
        private void PoserLesSousToiles()
        {
            // Sub-canvases are added only in play mode, so edit mode never leaves extra components
            // in the scene.
            if (!Application.isPlaying)
            {
                return;
            }

            Canvas comme = GetComponentInParent<Canvas>(true);
            GraphicRaycaster comptoir = comme != null ? comme.GetComponent<GraphicRaycaster>() : null;
            SousToile(arrivee.racine, comme, comptoir);
            SousToile(formulaire.racine, comme, comptoir);
            SousToile(recu.racine, comme, comptoir);
            SousToile(conflit.racine, comme, comptoir);
            SousToile(dessins.racine, comme, comptoir);
            SousToile(suivi.racine, comme, comptoir);
            SousToile(vitrine.racine, comme, comptoir);
            SousToile(issue.racine, comme, comptoir);
            SousToile(panneauDossier.racine != null ? panneauDossier.racine.transform : null, comme, comptoir);
            SousToile(inspection.racine != null ? inspection.racine.transform : null, comme, comptoir);
            SousToile(renommer.racine != null ? renommer.racine.transform : null, comme, comptoir);
            SousToile(aide.racine != null ? aide.racine.transform : null, comme, comptoir);
        }

        private static void SousToile(Transform piece, Canvas racine, GraphicRaycaster modele)
        {
            // A piece that already has a Canvas is left alone, so calling this twice never adds a
            // second Canvas or raycaster.
            if (piece == null || piece.GetComponent<Canvas>() != null)
            {
                return;
            }

            Canvas sous = piece.gameObject.AddComponent<Canvas>();
            // No sorting override, so the sub-canvas draws in the parent's order. It only groups
            // its view for rebuilds and raycasts.
            sous.overrideSorting = false;
            if (racine != null)
            {
                sous.additionalShaderChannels = racine.additionalShaderChannels;
            }

            GraphicRaycaster comptoir = piece.gameObject.AddComponent<GraphicRaycaster>();
            if (modele != null)
            {
                comptoir.ignoreReversedGraphics = modele.ignoreReversedGraphics;
                comptoir.blockingObjects = modele.blockingObjects;
                comptoir.blockingMask = modele.blockingMask;
            }
        }

        private void PoserLeCapteurDuVerrou()
        {
            if (capteurDuVerrou != null)
            {
                return;
            }

            // A full-screen catcher with a CanvasRenderer. When active, it intercepts pointer
            // input over the whole screen while input is locked.
            GameObject capteur = new GameObject("CapteurDuVerrou", typeof(RectTransform), typeof(CanvasRenderer));
            capteur.layer = gameObject.layer;
            RectTransform rt = (RectTransform)capteur.transform;
            rt.SetParent(transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.SetAsLastSibling();
            UI2AttrapePointeur.AssurerSurLaFenetre(rt);
            capteur.SetActive(false);

            capteurDuVerrou = capteur;
        }

        private void AllumerLeCapteurDuVerrou(bool allume)
        {
            if (capteurDuVerrou == null)
            {
                return;
            }
            if (allume)
            {
                // The blocker is moved to the end of the hierarchy each time it is turned on.
                // Anything added after setup stays under it and cannot receive clicks during the
                // lock.
                capteurDuVerrou.transform.SetAsLastSibling();
            }
            Activer(capteurDuVerrou, allume);
        }

        /// <summary>
        /// Vrai tant qu'une action de validation ou d'annulation, le bouton gauche
        /// de la souris ou un toucher est encore tenu.
        /// </summary>
        private static bool UnBoutonEstTenu()
        {
            if (ReadActionHeld(SubmitAction) || ReadActionHeld(CancelAction))
            {
                return true;
            }
            UnityEngine.InputSystem.Mouse souris = UnityEngine.InputSystem.Mouse.current;
            if (souris != null && souris.leftButton.isPressed)
            {
                return true;
            }
            UnityEngine.InputSystem.Touchscreen tactile = UnityEngine.InputSystem.Touchscreen.current;
            return tactile != null && tactile.primaryTouch.press.isPressed;
        }

        public void Retour()
        {
            // Back undoes the most recent layer first: an open sheet, then the top surface, then
            // the stack.
            if (FicheOuverte())
            {
                FermerLaFiche(true);
                return;
            }

            if (surfaces.Count > 0)
            {
                FermerLaSurfaceDuSommet(true);
                return;
            }

            // Pendant l'envoi, on défait le reçu sans vider : le brouillon reste.
            bool defaire = pile.Sommet != null && pile.Sommet.sorte == UI2AtelierPile.Sorte.Recu && EnvoiEnCours();
            if (!pile.Depiler(defaire))
            {
                Fermer();
                return;
            }

            Afficher(true);
        }

        private void Fermer()
        {
            LibererLaVitrine("retour-au-menu");
            UI2Menus.CloseTop();
        }

        // ------------------------------------------------------------------
        // Pose d'une pile
        // ------------------------------------------------------------------

        private void Afficher(bool changement)
        {
            using ProfilerMarker.AutoScope marqueur = MarqueurAfficher.Auto();
            AfficherSansMarqueur(changement);
        }

        private void AfficherSansMarqueur(bool changement)
        {
            UI2AtelierPile.Entree entree = pile.Sommet;
            if (entree == null)
            {
                return;
            }

            PagePosee page = PageDe(entree);
            // Any one of three triggers forces a rebuild: an explicit change, a different page
            // kind, or another file id under the same kind. A null id counts as empty, so an
            // arrival with no file matches an empty dossierPose.
            bool reconstruire = changement || page != pagePosee || !string.Equals(dossierPose, entree.dossierId ?? string.Empty, StringComparison.Ordinal);
            // Avis, révélation et cadeau gardent la créature de la vitrine tant
            // que le dossier ne change pas.
            bool retourSurLaMemePose = page == PagePosee.Avis || page == PagePosee.Revelation || page == PagePosee.Cadeau;
            bool changeDeDossier = !string.Equals(dossierPose, entree.dossierId ?? string.Empty, StringComparison.Ordinal);
            // On review, reveal and gift pages, a rebuild with the same file keeps the creature in
            // the showcase. Otherwise a repaint after a refused equip would clear it and reload
            // it.
            if (reconstruire && (!retourSurLaMemePose || changeDeDossier))
            {
                LibererLaVitrine(changeDeDossier ? "changement-de-dossier" : "changement-de-page");
            }
            // Une page reconstruite ne doit pas recevoir le résultat d'un envoi
            // différé lancé depuis la page quittée.
            if (reconstruire)
            {
                // This runs on every rebuild, even when the showcase is kept, so a reply that
                // arrives late never reaches the page that replaced it.
                UI2Creation.AnnulerLesEnvoisDifferes();
            }
            ActiverLaPage(page);
            pagePosee = page;
            dossierPose = entree.dossierId ?? string.Empty;

            using (MarqueurEnTete.Auto())
            {
                PoserLEnTete(entree, page);
            }
            int indexPage = (int)page;
            // The index is clamped. A page value with no profiler marker is counted under the
            // first marker and does not throw.
            using (ProfilerMarker.AutoScope marqueurPage = MarqueursDesPages[indexPage >= 0 && indexPage < MarqueursDesPages.Length ? indexPage : 0].Auto())
            {
                switch (page)
                {
                    case PagePosee.Arrivee: PoserLArrivee(entree, reconstruire); break;
                    case PagePosee.Formulaire: PoserLeFormulaire(entree, reconstruire); break;
                    case PagePosee.Recu: PoserLeRecu(entree, reconstruire); break;
                    case PagePosee.Conflit: PoserLeConflit(entree, reconstruire); break;
                    case PagePosee.Dessins: PoserLesDessins(entree, reconstruire); break;
                    case PagePosee.Suivi: PoserLeSuivi(entree, reconstruire); break;
                    case PagePosee.Avis: PoserLAvis(entree, reconstruire); break;
                    case PagePosee.Revelation: PoserLaRevelation(entree, reconstruire); break;
                    case PagePosee.Issue: PoserLIssue(entree, reconstruire); break;
                    case PagePosee.Cadeau: PoserLeCadeau(entree, reconstruire); break;
                    case PagePosee.Absent: PoserLAbsent(entree); break;
                }
            }
            using (MarqueurSurfaces.Auto())
            {
                ReposerLesSurfaces();
            }

            using (MarqueurFocus.Auto())
            {
                if (reconstruire)
                {
                    if (IsOpen)
                    {
                        PoserLeFocusInitial();
                    }
                    JouerLaTransition();
                    Verrouiller();
                    MarquerLaLecture(entree, page);
                    return;
                }

                // Même page : la sélection est préservée si elle est encore dans
                // l'écran, sinon le focus est reposé sans jouer la transition.
                if (!FocusDansLEcran())
                {
                    PoserLeFocusInitial();
                }
            }
        }


        /// <summary>La page à repeindre pour une entrée de pile donnée.</summary>
        private PagePosee PageDe(UI2AtelierPile.Entree entree)
        {
            switch (entree.sorte)
            {
                case UI2AtelierPile.Sorte.Arrivee: return PagePosee.Arrivee;
                case UI2AtelierPile.Sorte.Formulaire: return PagePosee.Formulaire;
                case UI2AtelierPile.Sorte.Recu: return PagePosee.Recu;
                case UI2AtelierPile.Sorte.Conflit: return PagePosee.Conflit;
                case UI2AtelierPile.Sorte.Cadeau:
                    // A gift or a file that cannot be found shows the absent page instead of
                    // failing.
                    return UI2Creation.DossierDe(entree.dossierId) == null ? PagePosee.Absent : PagePosee.Cadeau;
                default:
                    UI2Creation.Dossier dossier = UI2Creation.DossierDe(entree.dossierId);
                    if (dossier == null)
                    {
                        return PagePosee.Absent;
                    }
                    switch (UI2AtelierPresentation.PresentationDe(dossier))
                    {
                        case UI2AtelierPresentation.Presentation.Dessins: return PagePosee.Dessins;
                        case UI2AtelierPresentation.Presentation.Avis: return PagePosee.Avis;
                        case UI2AtelierPresentation.Presentation.Revelation: return PagePosee.Revelation;
                        case UI2AtelierPresentation.Presentation.Issue: return PagePosee.Issue;
                        case UI2AtelierPresentation.Presentation.Cadeau: return PagePosee.Cadeau;
                        // Any presentation not listed falls through to tracking.
                        default: return PagePosee.Suivi;
                    }
            }
        }
    }
}
