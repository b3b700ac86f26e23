/*
 * Renames one creation or accessory record. Montrer stores the target in a static slot and opens
 * the modal; Init takes that target, or the featured record when none was given, and Preparer
 * loads its private name into the field with all the text selected. Poser recomputes the screen
 * from the field on each edit and on each UI2Creation.Change: the counter, the subject thumbnail,
 * one refusal message and whether Confirm may be pressed. Confirmer checks the name again, calls
 * UI2Creation.Renommer, and either closes or stays open with a network failure message; each exit
 * goes through Fermer, which closes only once.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Modal « Renommer » d'une création ou d'un accessoire.
    ///
    /// La garde vit avant le réseau : pas de confirmation tant que le nom n'a
    /// pas changé, pas de confirmation pendant qu'une action est déjà en
    /// vol.
    /// </summary>
    public sealed class UI2RenommerCreationModal : UI2MenuBase
    {
        public const string CatalogName = "UI2RenommerCreationModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2RenommerCreationModal";
        public const string DecisionTag = "UI2_MODALE_RENOMMER_CREATION";

        public TextMeshProUGUI titre;
        public UI2CreatureStage vignette;
        public UI2CosmeticThumbnailView vignettePiece;
        public TextMeshProUGUI nomActuel;
        public Image medaille;
        public Sprite[] sceauxParPalier;
        public TMP_InputField champ;
        public TextMeshProUGUI compteur;
        public TextMeshProUGUI ligneNomPrive;
        public TextMeshProUGUI ligneSansEffet;
        public UI2BlocDeRefus bloc;
        public TextMeshProUGUI refus;
        public UI2ButtonStyle boutonConfirmer;
        public UI2ButtonStyle boutonAnnuler;

        private bool cable;
        /// <summary>
        /// Set by the first Fermer and reset in Init; while it is set, Confirmer and Fermer do
        /// nothing, so a second close or confirm within one opening is ignored.
        /// </summary>
        private bool sortie;

        /// <summary>
        /// Holds "reseau" after UI2Creation.Renommer returned false; it is cleared only by a later
        /// successful confirm, and Poser reads it as the lowest-priority message.
        /// </summary>
        public string RefusPose { get; private set; }

        /// <summary>
        /// Handed from Montrer to the next Init and emptied there, so a later opening without
        /// Montrer falls back to the featured record instead of reusing an old target.
        /// </summary>
        private static UI2Creation.Dossier demande;

        public override bool SeFermeAuClicHorsDuPanneau
            => true;

        public static bool Montrer(UI2Creation.Dossier cible)
        {
            demande = cible;
            // The target is stored before opening; a null target returns false without opening the
            // modal.
            return cible != null && UI2Menus.OpenModal(CatalogName);
        }

        private UI2Creation.Dossier dossier;

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            sortie = false;
            dossier = demande ?? UI2Creation.DossierEnAvant;
            demande = null;
            base.Init();
            CablerUneFois();
            Preparer(dossier);
        }

        public void Preparer(UI2Creation.Dossier cible)
        {
            dossier = cible;
            CablerUneFois();
            nomDOuverture = UI2Resultat.NomPrive(dossier);
            if (champ != null)
            {
                // Written without notification so onValueChanged does not run Poser early; Poser
                // runs once at the end instead.
                champ.SetTextWithoutNotify(nomDOuverture);
                // 24 matches the maximum shown by the counter.
                champ.characterLimit = 24;
                champ.caretPosition = nomDOuverture.Length;
                // Anchor at 0 and focus at the end select the whole name, so the first keystroke
                // replaces it.
                champ.selectionAnchorPosition = 0;
                champ.selectionFocusPosition = nomDOuverture.Length;
            }
            Poser();
        }

        private void CablerUneFois()
        {
            if (cable)
            {
                return;
            }
            cable = true;

            if (boutonConfirmer != null)
            {
                Button bouton = boutonConfirmer.GetComponent<Button>();
                Lier(bouton, Confirmer);
            }
            if (boutonAnnuler != null)
            {
                Button bouton = boutonAnnuler.GetComponent<Button>();
                Lier(bouton, Annuler);
            }
            if (champ != null)
            {
                // Each edit reruns Poser, which is how the counter, the message and the button
                // state follow the typed text.
                Lier<string>("renommer-champ", champ.onValueChanged, _ => Poser());
            }
            // Subscribes Poser to UI2Creation.Change through a paired add and remove action, so
            // changes to records refresh the open modal.
            LierEvenement(
                "renommer-creation",
                () => UI2Creation.Change += Poser,
                () => UI2Creation.Change -= Poser);
        }

        public void Poser()
        {
            // Le sujet, dit d'abord : renommer un accessoire n'est pas
            // renommer la créature.
            bool piece = dossier != null && dossier.Sujet == UI2Creation.Sujet.Accessoire;
            string text = champ != null ? champ.text : nomDOuverture;
            string reason = UI2Resultat.RefusDeForme(text);
            // Counts as unchanged only when the shape is valid and the normalized text equals the
            // opening name by ordinal comparison, so a name that differs only by what Normaliser
            // removes is treated as unchanged.
            bool identique = reason.Length == 0
                && string.Equals(UI2Resultat.Normaliser(text), nomDOuverture, StringComparison.Ordinal);
            bool en_vol = dossier != null && dossier.ActionEnVol;

            if (titre != null)
            {
                titre.text = UI2CreationPresentation.Texte(
                    piece ? "ui2_u4_renommer_titre_piece" : "ui2_u4_renommer_titre");
            }
            if (nomActuel != null)
            {
                nomActuel.text = nomDOuverture;
            }
            if (medaille != null && sceauxParPalier != null
                && dossier != null && (int)dossier.Palier < sceauxParPalier.Length)
            {
                medaille.sprite = sceauxParPalier[(int)dossier.Palier];
            }
            PoserLeSujet(piece);
            if (compteur != null)
            {
                compteur.text = UI2CreationPresentation.Texte(
                    "ui2_u4_compteur_nom", text.Length.ToString(), 24.ToString());
            }
            if (ligneNomPrive != null)
            {
                ligneNomPrive.text = UI2CreationPresentation.Texte("ui2_creation_nom_prive");
            }
            if (ligneSansEffet != null)
            {
                ligneSansEffet.text = UI2CreationPresentation.Texte("ui2_u4_renommer_sans_effet");
            }
            // Le bloc sait dire servant et danger.
            string terme = reason;
            if (terme.Length == 0 && identique)
            {
                terme = "ui2_u4_renommer_inchange";
            }
            if (terme.Length == 0 && RefusPose == "reseau")
            {
                terme = "ui2_u4_renommer_echec";
            }
            if (refus != null)
            {
                refus.text = terme.Length > 0 ? UI2CreationPresentation.Texte(terme) : string.Empty;
                refus.gameObject.SetActive(terme.Length > 0);
            }
            if (bloc != null)
            {
                if (bloc.libelle != null)
                {
                    bloc.libelle.text = UI2CreationPresentation.Texte(
                        terme == "ui2_u4_renommer_echec"
                            ? "ui2_u4_renommer_etiquette"
                            : "ui2_u3_rassure_etiquette");
                }
                // Only the network failure gets the danger tone and its own label; every other
                // message uses the information tone.
                bloc.PoserLeTon(terme == "ui2_u4_renommer_echec"
                    ? UI2BlocDeRefus.Ton.Danger
                    : UI2BlocDeRefus.Ton.Information);
                bloc.Appliquer();
            }
            if (boutonConfirmer != null)
            {
                Selectable interaction = boutonConfirmer.GetComponent<Selectable>();
                if (interaction != null)
                {
                    // Confirm can be pressed only for a valid, changed name while no action is in
                    // flight; during a flight the label also switches to the in-flight term.
                    interaction.interactable = reason.Length == 0 && !identique && !en_vol;
                }
                if (boutonConfirmer.label != null)
                {
                    boutonConfirmer.label.text = UI2CreationPresentation.Texte(
                        en_vol ? "ui2_u4_renommer_en_vol" : "ui2_u4_renommer_confirmer");
                }
            }
        }

        /// <summary>
        /// La vignette montre la créature, ou la pièce quand le sujet est
        /// un accessoire.
        /// </summary>
        private void PoserLeSujet(bool piece)
        {
            // Both thumbnails get the same record identifier; the one that does not match the
            // subject is hidden and emptied.
            string reference = dossier != null ? dossier.Resultat.identifiant : string.Empty;
            if (vignette != null)
            {
                vignette.gameObject.SetActive(!piece);
                if (!piece)
                {
                    vignette.Poser(reference, UI2TailleCreature.Vignette, HatType.None);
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
                    vignettePiece.Poser(reference, HatType.None);
                }
                else
                {
                    vignettePiece.Vider();
                }
            }
        }

        public void Confirmer()
        {
            if (sortie || dossier == null)
            {
                return;
            }

            // Normalized here because Poser validated the raw text; the shape check runs again,
            // and on refusal Poser only shows why.
            string text = UI2Resultat.Normaliser(champ != null ? champ.text : nomDOuverture);
            if (UI2Resultat.RefusDeForme(text).Length > 0)
            {
                Poser();
                return;
            }
            if (!UI2Creation.Renommer(dossier, text))
            {
                // The modal stays open on failure so the player can retry, and Poser then shows
                // the failure in the danger tone.
                RefusPose = "reseau";
                Poser();
                return;
            }
            RefusPose = string.Empty;
            Debug.Log("[BBBUI2] " + DecisionTag + " renommee creation=" + dossier.Identifiant);
            Fermer();
        }

        public void Annuler()
        {
            Debug.Log("[BBBUI2] " + DecisionTag + " annulee");
            Fermer();
        }

        /// <summary>
        /// Une seule sortie : le clavier et les boutons passent par ici.
        /// </summary>
        private void Fermer()
        {
            if (sortie)
            {
                return;
            }
            // Set before CloseTop so a cancel key and a button press in the same frame close only
            // one menu.
            sortie = true;
            UI2Menus.CloseTop();
        }

        private void Update()
        {
            if (!Application.isPlaying || !IsOpen || !IsTopMenu())
            {
                return;
            }
            if (UI2MenuBase.ReadCancelDown())
            {
                // Cancel input counts as Annuler and is logged as cancelled, but only while this
                // modal is open and on top.
                Annuler();
            }
        }

        /// <summary>
        /// The name at opening as given by NomPrive; both the unchanged check and the current-name
        /// line compare against it.
        /// </summary>
        private string nomDOuverture = string.Empty;
    }
}
