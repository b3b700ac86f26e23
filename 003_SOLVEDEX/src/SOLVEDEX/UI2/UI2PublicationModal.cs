using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Modale des deux actions directes de l'atelier : PUBLIER dans la galerie ou RETIRER de la
    /// galerie. Il y a UN geste ferme et l'annulation, rien de plus. Un clic hors du panneau ne la
    /// ferme pas.
    /// 
    /// A l'ouverture elle relit le dossier et pose le titre, le visuel, le sceau du palier et, pour
    /// une publication, la puce de verification. Le geste envoie la demande. Quand la demande est
    /// rendue, la modale se ferme sur un toast de succes, ou elle reste ouverte et montre la raison
    /// du refus. Avant l'envoi, une publication bloquee (capacite, moderation) montre sa raison et
    /// eteint le bouton.
    /// </summary>
    public sealed class UI2PublicationModal : UI2MenuBase
    {
        public const string CatalogName = "UI2PublicationModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2PublicationModal";
        public const string DecisionTag = "UI2_MODALE_PUBLICATION";

        public TextMeshProUGUI titre;
        public UI2CreatureStage vignette;
        public UI2CosmeticThumbnailView vignettePiece;
        public TextMeshProUGUI nomSujet;
        public Image medaille;
        public Sprite[] sceauxParPalier;
        public TextMeshProUGUI palier;
        public RectTransform[] lignesPublier;
        public RectTransform[] lignesRetirer;
        public GameObject chipVerification;
        public GameObject ligneResiduelle;
        public UI2BlocDeRefus bloc;
        public TextMeshProUGUI refus;
        public UI2ButtonStyle boutonConfirmer;
        public UI2ButtonStyle boutonAnnuler;
        public UI2RegionDeFocus region;

        public override bool SeFermeAuClicHorsDuPanneau { get { return false; } }

        public string RefusPose { get; private set; }
        public bool Publier { get { return publier; } }

        /// <summary>
        /// Set by Montrer and consumed by the next Init, which clears it so a later open without a
        /// request falls back to the highlighted dossier.
        /// </summary>
        private static UI2Creation.Dossier demande;
        private UI2Creation.Dossier dossier;
        private bool cable;
        private bool sortie;
        // Vrai quand ce Poser suit l'envoi de la demande : l'issue se resout alors (panneau ferme ou
        // raison posee).
        private bool envoye;
        private bool publier = true;

        /// <summary>Demande d'ouvrir la modale pour ce dossier, en publiant (true) ou en retirant.</summary>
        public static bool Montrer(UI2Creation.Dossier cible, bool pourPublier)
        {
            demande = cible;
            // Stored even when cible is null; Init still reads it if the modal opens by another
            // path.
            demandePublier = pourPublier;
            // Returns false without opening when there is no target, but the static request is
            // already overwritten.
            return cible != null && UI2Menus.OpenModal(CatalogName);
        }
        private static bool demandePublier = true;

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            sortie = false;
            envoye = false;
            RefusPose = string.Empty;
            // Falls back to UI2Creation.DossierEnAvant when the modal was opened without Montrer.
            dossier = demande ?? UI2Creation.DossierEnAvant;
            publier = demandePublier;
            // Cleared after reading so a stale request cannot leak into the next opening.
            demande = null;
            base.Init();
            CablerUneFois();
            Poser();
        }

        /// <summary>Prepare la modale pour ce dossier, en publiant (true) ou en retirant.</summary>
        public void Preparer(UI2Creation.Dossier cible, bool pourPublier)
        {
            dossier = cible;
            publier = pourPublier;
            envoye = false;
            RefusPose = string.Empty;
            CablerUneFois();
            Poser();
        }

        /// <summary>
        /// Runs from both OnSetup and Init; the cable flag keeps the buttons and the Change handler
        /// from being bound twice.
        /// </summary>
        private void CablerUneFois()
        {
            if (cable)
            {
                return;
            }
            cable = true;
            if (boutonConfirmer != null)
            {
                Lier(boutonConfirmer.GetComponent<Button>(), Confirmer);
            }
            if (boutonAnnuler != null)
            {
                Lier(boutonAnnuler.GetComponent<Button>(), Annuler);
            }
            // Poser is re-run on every UI2Creation.Change, which is how the reply to a sent
            // request reaches ResoudreLIssue.
            LierEvenement(
                "publication",
                () => UI2Creation.Change += Poser,
                () => UI2Creation.Change -= Poser);
        }

        public void Poser()
        {
            bool piece = dossier != null && dossier.Sujet == UI2Creation.Sujet.Accessoire;
            bool enVol = dossier != null && dossier.ActionEnVol;
            // Must run before any drawing: if the request succeeded the modal closes and nothing
            // else is posed.
            ResoudreLIssue(enVol);
            if (sortie)
            {
                // La demande a abouti : la modale se ferme.
                return;
            }

            if (titre != null)
            {
                titre.text = UI2CreationPresentation.Texte(publier ? "ui2_u5_publier_titre" : "ui2_u5_retirer_titre");
            }

            if (nomSujet != null)
            {
                nomSujet.text = UI2Resultat.NomPrive(dossier);
            }
            if (palier != null && dossier != null)
            {
                palier.text = UI2CreationPresentation.Texte(
                    "ui2_u5_palier",
                    UI2Creation.NomDuPalier(dossier.Palier, UI2Strings.CurrentLanguageCode()));
            }
            // A tier beyond the sprite array leaves the previous seal in place rather than
            // throwing.
            if (medaille != null && sceauxParPalier != null && dossier != null &&
                (int)dossier.Palier < sceauxParPalier.Length)
            {
                medaille.sprite = sceauxParPalier[(int)dossier.Palier];
            }
            PoserLeSujet(piece);

            // Un jeu de lignes par verbe : seul celui du geste en cours est allume.
            Allumer(lignesPublier, publier);
            Allumer(lignesRetirer, !publier);

            if (chipVerification != null)
            {
                chipVerification.SetActive(publier && VerificationAnnoncee());
            }
            if (ligneResiduelle != null)
            {
                ligneResiduelle.SetActive(!publier && ExpositionResiduelle());
            }

            PoserLeRefus(enVol);
            PoserLePied(enVol);
        }

        /// <summary>
        /// La demande est rendue des que l'action n'est plus en vol. Si le dossier est dans l'etat
        /// voulu et sans refus, la modale se ferme sur un toast ; sinon la raison du refus est posee.
        /// </summary>
        private void ResoudreLIssue(bool enVol)
        {
            // Resolves only once per send: waits while the action is in flight and resets envoye
            // so later Change events do not close or refuse again.
            if (!envoye || enVol || dossier == null)
            {
                return;
            }
            envoye = false;

            // Success needs both the wanted published state and no refusal; a matching state with
            // a refusal still counts as a failure.
            if (dossier.publiee == publier && string.IsNullOrEmpty(dossier.dernierRefus))
            {
                UI2Toasts.Montrer(
                    UI2Toast.Type.Succes, UI2CreationPresentation.Texte(publier ? "ui2_u5_publier_toast" : "ui2_u5_retirer_toast"), null, null);
                Debug.Log("[BBBUI2] " + DecisionTag + (publier ? " publiee" : " retiree") +
                          " creation=" + dossier.Identifiant);
                Fermer();
                return;
            }

            string raison = dossier.dernierRefus ?? string.Empty;
            // A server reason is turned into a palette term; with no reason, a generic failure
            // term for the current gesture is used.
            RefusPose = raison.Length > 0
                ? UI2CreationPresentation.TermeDeRaison(raison)
                : (publier ? "ui2_u5_publier_echec" : "ui2_u5_retirer_echec");
        }

        private static void Allumer(RectTransform[] lignes, bool actif)
        {
            if (lignes == null)
            {
                return;
            }
            for (int i = 0; i < lignes.Length; i++)
            {
                if (lignes[i] != null)
                {
                    lignes[i].gameObject.SetActive(actif);
                }
            }
        }

        private bool VerificationAnnoncee()
        {
            return dossier != null &&
                   (dossier.Etat == UI2Creation.EtatDeDossier.Examen ||
                    dossier.Etat == UI2Creation.EtatDeDossier.Prete);
        }

        private bool ExpositionResiduelle()
        {
            // With no dossier the empty identifier returns false before dossier is dereferenced
            // below.
            string identifiant = dossier != null ? dossier.Resultat.identifiant : string.Empty;
            if (identifiant.Length == 0)
            {
                return false;
            }
            if (dossier.Sujet == UI2Creation.Sujet.Creature)
            {
                return UI2Cosmetiques.EstLaCreatureDuJoueur(identifiant);
            }
            // For an accessory, the residual line shows only when the player's current creature
            // wears this exact object in the slot's category.
            string esClaire = UI2Cosmetiques.CreatureDuJoueur;
            string categorieScene = UI2Cosmetiques.EmplacementConnu(
                UI2CreationContrat.CategorieDeLEmplacement(dossier.instantane.emplacement));
            // An unknown slot category yields an empty string and means no residual exposure.
            return categorieScene.Length > 0 &&
                   string.Equals(UI2Cosmetiques.ObjetDe(esClaire, categorieScene), identifiant, StringComparison.Ordinal);
        }

        private void PoserLeSujet(bool piece)
        {
            // Both views are always toggled as a pair so exactly one thumbnail is visible for a
            // non-null dossier.
            string identifiant = dossier != null ? dossier.Resultat.identifiant : string.Empty;
            if (vignette != null)
            {
                vignette.gameObject.SetActive(!piece);
                if (!piece)
                {
                    vignette.Poser(identifiant, UI2TailleCreature.Vignette);
                }
                else
                {
                    vignette.Vider();
                }
            }
            if (vignettePiece != null)
            {
                vignettePiece.gameObject.SetActive(piece);
                if (piece)
                {
                    vignettePiece.Poser(identifiant, HatType.None);
                }
                else
                {
                    vignettePiece.Vider();
                }
            }
        }

        private void PoserLeRefus(bool enVol)
        {
            string terme = RefusPose ?? string.Empty;
            // Sans refus rendu, une publication peut encore etre bloquee avant l'envoi : par la
            // capacite, puis par la moderation.
            string blocage = terme.Length == 0 && publier ? UI2Creation.RaisonDePublier() : string.Empty;
            if (terme.Length == 0 && blocage.Length == 0 && dossier != null &&
                dossier.retireeParLaModeration && publier)
            {
                terme = UI2Resultat.PhraseDeVisibilite(UI2Resultat.Visibilite.RetireeParLaModeration);
            }
            // Hidden while the action is in flight so an old reason does not sit under the pending
            // label.
            bool montre = (terme.Length > 0 || blocage.Length > 0) && !enVol;

            if (refus != null)
            {
                refus.text = !montre
                    ? string.Empty
                    : (blocage.Length > 0
                        ? UI2Capabilities.ReasonText(blocage)
                        : UI2CreationPresentation.Texte(terme));
                refus.gameObject.SetActive(montre);
            }
            if (bloc != null)
            {
                bloc.gameObject.SetActive(montre);
                if (montre)
                {
                    if (bloc.libelle != null)
                    {
                        bloc.libelle.text = UI2CreationPresentation.Texte(
                            publier ? "ui2_u5_publier_etiquette" : "ui2_u5_retirer_etiquette");
                    }
                    // A server refusal uses the danger tone; a pre-send block or the moderation
                    // notice uses the information tone.
                    bloc.PoserLeTon(RefusPose != null && RefusPose.Length > 0
                        ? UI2BlocDeRefus.Ton.Danger : UI2BlocDeRefus.Ton.Information);
                    bloc.Appliquer();
                }
            }
        }

        /// <summary>Vrai si rien ne bloque la publication.</summary>
        private bool CapaciteOuverte()
        {
            return UI2Creation.RaisonDePublier().Length == 0;
        }

        private void PoserLePied(bool enVol)
        {
            if (boutonConfirmer == null)
            {
                return;
            }
            // Withdrawing only needs a dossier and no action in flight; publishing also needs open
            // capacity and no moderation removal.
            bool peutConfirmer = !enVol && dossier != null &&
                (!publier || (CapaciteOuverte() && !dossier.retireeParLaModeration));
            Selectable membre = boutonConfirmer.GetComponent<Selectable>();
            if (membre != null)
            {
                membre.interactable = peutConfirmer;
            }
            if (boutonConfirmer.label != null)
            {
                boutonConfirmer.label.text = UI2CreationPresentation.Texte(
                    enVol
                        ? (publier ? "ui2_u5_publier_en_vol" : "ui2_u5_retirer_en_vol")
                        : (publier ? "ui2_u5_publier_action" : "ui2_u5_retirer_action"));
            }

            PoserLaPeauDuGeste();
        }

        /// <summary>La surface et la couleur du bouton suivent le geste : publier ou retirer.</summary>
        private void PoserLaPeauDuGeste()
        {
            UI2BoutonClair clair = boutonConfirmer.GetComponent<UI2BoutonClair>();
            if (clair == null || clair.fond == null)
            {
                return;
            }
            // Publish and withdraw get distinct surfaces and ink, the withdraw ink being the
            // danger colour.
            clair.fond.PoserLePreset(publier ? UI2Surface.Preset.MarcheRivet : UI2Surface.Preset.MarcheCuir, true);
            Color encre = publier ? UI2Clair.Encre : UI2Clair.DangerTexte;
            if (boutonConfirmer.label != null)
            {
                boutonConfirmer.label.color = encre;
            }
            if (clair.pictogramme != null)
            {
                clair.pictogramme.color = encre;
            }
            clair.Rafraichir();
        }

        public void Confirmer()
        {
            // Ignored after closing or without a dossier, so repeated clicks after success send
            // nothing.
            if (sortie || dossier == null)
            {
                return;
            }
            // Clears the old refusal so the next Poser does not show it while the new request is
            // in flight.
            RefusPose = string.Empty;
            bool envoyee = publier ? UI2Creation.Publier(dossier) : UI2Creation.Retirer(dossier);
            // A request refused locally is shown at once; envoye stays false because no reply will
            // follow.
            if (!envoyee)
            {
                RefusPose = publier ? "ui2_u5_publier_echec" : "ui2_u5_retirer_echec";
                Poser();
                return;
            }
            envoye = true;
            Poser();
        }

        public void Annuler()
        {
            Debug.Log("[BBBUI2] " + DecisionTag + " annulee");
            Fermer();
        }

        private void Fermer()
        {
            // Guards against closing twice, for example a cancel key during a success close, which
            // would pop a second menu.
            if (sortie)
            {
                return;
            }
            sortie = true;
            UI2Menus.CloseTop();
        }

        private void Update()
        {
            // Cancel only acts when this modal is the top menu, so a modal stacked above it keeps
            // the key.
            if (Application.isPlaying && IsOpen && IsTopMenu() && ReadCancelDown())
            {
                Annuler();
            }
        }
    }
}
