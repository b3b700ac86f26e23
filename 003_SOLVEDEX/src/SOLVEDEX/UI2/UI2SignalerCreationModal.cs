/*
 * Reports a gallery item from a modal. Montrer stores the target Fiche in a shared static field
 * and asks UI2Menus to open the modal. Init then hands that pending value to Preparer, which
 * resets the reason, the detail text and the hide switch. Each change (a reason click, a
 * keystroke, a change in send state) goes through Poser. Poser recomputes the validation refusal
 * and the already-reported state, then redraws the subject, the reason cards, the detail labels,
 * the refusal block and the send button. Envoyer validates again and sets enVol while the server
 * call is pending. The callback either posts a failure key and stays open, or hides the item if
 * asked, shows a toast and closes.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Modale de signalement d'une creation : motif, precision, option de masquer la creation,
    /// puis envoi au serveur. Un echec d'envoi laisse la modale ouverte.
    /// </summary>
    public sealed class UI2SignalerCreationModal : UI2MenuBase
    {
        /// <summary>
        /// Key passed to UI2Menus.OpenModal by Montrer.
        /// </summary>
        public const string CatalogName = "UI2SignalerCreationModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2SignalerCreationModal";
        /// <summary>
        /// Prefix of the Debug.Log lines written when a report is sent and when the modal is
        /// cancelled.
        /// </summary>
        public const string DecisionTag = "UI2_MODALE_SIGNALEMENT";

        [Header("Sujet (#709-12)")]
        public TextMeshProUGUI? titre;
        /// <summary>
        /// PoserLeSujet shows this stage for Corps items and vignettePiece for every other kind, so
        /// only one of the two is active.
        /// </summary>
        public UI2CreatureStage? vignette;
        public UI2CosmeticThumbnailView? vignettePiece;
        public TextMeshProUGUI? typeSujet;
        public TextMeshProUGUI? auteurSujet;

        [Header("Motifs (#709-3)")]
        public UI2ButtonStyle[]? motifs;
        public UI2Surface[]? motifsSurfaces;
        public Image[]? motifsRonds;
        /// <summary>
        /// If the sprite for a state is null, the Image is disabled rather than drawn empty.
        /// </summary>
        public Sprite? rondChoisi;
        public Sprite? rondLibre;

        [Header("Precision (#709-4, -5)")]
        public TMP_InputField? champPrecision;
        public TextMeshProUGUI? libellePrecision;
        public TextMeshProUGUI? compteurPrecision;
        public TextMeshProUGUI? invitePrecision;

        [Header("Masquer (#709-7, -8)")]
        public UI2Switch? caseMasquer;

        [Header("Envoi")]
        public TextMeshProUGUI? ligneTransmis;
        public TextMeshProUGUI? ligneHumain;
        public GameObject? ligneDeja;
        public UI2BlocDeRefus? bloc;
        public TextMeshProUGUI? refus;
        public UI2ButtonStyle? boutonEnvoyer;
        public UI2ButtonStyle? boutonAnnuler;
        public UI2RegionDeFocus? region;
        public UI2RegionDeFocus? regionActions;

        /// <summary>
        /// An empty string means no reason has been chosen yet.
        /// </summary>
        private string motif = string.Empty;
        private UI2Galerie.Fiche fiche;
        /// <summary>
        /// Static hand-off from Montrer to the next Init, shared by every instance. Init clears it
        /// after use so a value never carries over to a later opening.
        /// </summary>
        private static UI2Galerie.Fiche demande;
        /// <summary>
        /// OnSetup, Init and Preparer all call CablerUneFois; this flag makes its body run only
        /// once per instance, so Lier is never applied twice to the same buttons.
        /// </summary>
        private bool cable;
        /// <summary>
        /// Set by Fermer and reset by Init. While set, Envoyer does nothing and Fermer does not
        /// call CloseTop a second time.
        /// </summary>
        private bool sortie;
        /// <summary>
        /// True from the start of a send until the response or an immediate failure. Meanwhile the
        /// refusal is hidden, the send button is disabled and its label shows the in-flight text.
        /// </summary>
        private bool enVol;

        /// <summary>La modale ne se ferme pas sur un clic hors du panneau.</summary>
        public override bool SeFermeAuClicHorsDuPanneau => false;

        /// <summary>Refus pose apres un echec d'envoi.</summary>
        public string RefusPose { get; private set; }

        /// <summary>Motif actuellement choisi.</summary>
        public string MotifChoisi => motif;

        /// <summary>Pose les donnees puis ouvre la modale. False si la creation n'est pas servie ou si
        /// l'ouverture est refusee.</summary>
        public static bool Montrer(UI2Galerie.Fiche cible)
        {
            demande = cible;
            // demande is stored even when the item is not served. The && means OpenModal is only
            // attempted for a served item.
            return cible.Servie && UI2Menus.OpenModal(CatalogName);
        }

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            // Per-opening flags are cleared before Preparer runs, so the Poser it triggers sees no
            // stale failure or pending send.
            sortie = false;
            enVol = false;
            RefusPose = string.Empty;
            base.Init();
            CablerUneFois();
            Preparer(demande);
            demande = default;
        }

        /// <summary>Pose la creation visee. Appele par Init.</summary>
        public void Preparer(UI2Galerie.Fiche cible)
        {
            fiche = cible;
            CablerUneFois();
            // Each preparation starts with no reason chosen and empty detail text.
            motif = string.Empty;
            if (champPrecision != null)
            {
                // Setting the text without notification avoids an onValueChanged call to Poser
                // before the switch is reset.
                champPrecision.SetTextWithoutNotify(string.Empty);
                // The counter in PoserLaPrecision also shows 200 as its maximum, so both values
                // move together.
                champPrecision.characterLimit = 200;
            }
            if (caseMasquer != null)
            {
                caseMasquer.PoserSansEvenement(true);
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
            if (motifs != null)
            {
                // The loop stops at the shorter array; with 5 buttons and 4 reasons, the fifth
                // button gets no listener.
                for (int i = 0; i < motifs.Length && i < UI2Signalement.Motifs.Length; i++)
                {
                    // The key is copied into a per-iteration local because the for variable i is
                    // shared across iterations; capturing i would make every lambda read its final
                    // value.
                    string clef = UI2Signalement.Motifs[i];
                    Lier(motifs[i] != null ? motifs[i].GetComponent<Button>() : null, () => Choisir(clef));
                }
            }
            if (boutonEnvoyer != null)
            {
                Lier(boutonEnvoyer.GetComponent<Button>(), Envoyer);
            }
            if (boutonAnnuler != null)
            {
                Lier(boutonAnnuler.GetComponent<Button>(), Annuler);
            }
            if (champPrecision != null)
            {
                // The new value is ignored because Poser reads champPrecision.text itself; each
                // keystroke refreshes the counter and the send state.
                Lier("signaler-precision", champPrecision.onValueChanged, _ => Poser());
            }
        }

        /// <summary>Choisit un motif (#709-3). Appele par le clic.</summary>
        public void Choisir(string clef)
        {
            // A null key is stored as empty, which means no reason chosen.
            motif = clef ?? string.Empty;
            Poser();
        }

        /// <summary>Reaffiche la creation, le motif choisi, la precision, le refus et l'etat du bouton.</summary>
        public void Poser()
        {
            // Despite its name, this flag selects the cosmetic-piece thumbnail; Corps
            // items use the creature stage instead.
            bool servie = fiche.Servie && fiche.sorte != UI2Galerie.Sorte.Corps;
            // Poser checks the raw field text, while Envoyer checks again after
            // UI2Signalement.Normaliser.
            bool deja = UI2Galerie.DejaSignalee(fiche.Identifiant);
            string precision = champPrecision != null ? champPrecision.text : string.Empty;
            string refusDEnvoi = UI2Signalement.RefusDEnvoi(motif, precision);

            if (titre != null)
            {
                titre.text = UI2CreationPresentation.Texte("ui2_u5_signaler_titre");
            }
            if (typeSujet != null)
            {
                typeSujet.text = UI2CreationPresentation.Texte(UI2Galerie.TermeDuType(fiche));
            }
            if (auteurSujet != null)
            {
                auteurSujet.text = UI2Strings.Format("ui2_u5_par", UI2Strings.CurrentLanguageCode(), auteurSujet.text, fiche.auteur ?? string.Empty);
            }
            PoserLeSujet(servie);
            PoserLesMotifs();
            PoserLaPrecision(precision);
            if (ligneTransmis != null)
            {
                ligneTransmis.text = UI2CreationPresentation.Texte("ui2_u5_signaler_transmis");
            }
            if (ligneHumain != null)
            {
                ligneHumain.text = UI2CreationPresentation.Texte("ui2_u5_signaler_humain");
            }
            if (ligneDeja != null)
            {
                ligneDeja.SetActive(deja);
            }
            PoserLeRefus(refusDEnvoi, deja);
            PoserLePied(refusDEnvoi, deja);
        }

        private void PoserLeSujet(bool piece)
        {
            if (vignette != null)
            {
                // A non-served Corps item keeps the stage visible but does not refill it; a piece
                // clears the stage.
                vignette.gameObject.SetActive(!piece);
                if (!piece && fiche.Servie)
                {
                    vignette.Poser(fiche.Identifiant, UI2TailleCreature.Vignette, HatType.None);
                }
                else if (piece)
                {
                    vignette.Vider();
                }
            }
            if (vignettePiece != null)
            {
                vignettePiece.gameObject.SetActive(piece);
                if (piece)
                {
                    vignettePiece.Poser(fiche.Identifiant, HatType.None);
                }
                else
                {
                    vignettePiece.Vider();
                }
            }
        }

        private void PoserLesMotifs()
        {
            if (motifs == null)
            {
                return;
            }
            for (int i = 0; i < motifs.Length && i < UI2Signalement.Motifs.Length; i++)
            {
                // Ordinal comparison, so a key must match exactly, case included.
                bool choisi = string.Equals(UI2Signalement.Motifs[i], motif, StringComparison.Ordinal);
                if (motifsRonds != null && i < motifsRonds.Length && motifsRonds[i] != null)
                {
                    Sprite ronde = choisi ? rondChoisi : rondLibre;
                    motifsRonds[i].sprite = ronde;
                    motifsRonds[i].enabled = ronde != null;
                }
                if (motifsSurfaces != null && i < motifsSurfaces.Length && motifsSurfaces[i] != null)
                {
                    motifsSurfaces[i].PoserLePreset(choisi ? UI2Surface.Preset.CarteDuMotifChoisi : UI2Surface.Preset.CarteDuMotif, false);
                }
            }
        }

        private void PoserLaPrecision(string precision)
        {
            // The label and the placeholder share one key, switching to the required variant when
            // UI2Signalement.PrecisionRequise accepts the chosen reason.
            string libelle = UI2Signalement.PrecisionRequise(motif) ? "ui2_u5_signaler_precision_obligatoire" : "ui2_u5_signaler_precision";
            if (libellePrecision != null)
            {
                libellePrecision.text = UI2CreationPresentation.Texte(libelle);
            }
            if (invitePrecision != null)
            {
                invitePrecision.text = UI2CreationPresentation.Texte(libelle);
            }
            if (compteurPrecision != null)
            {
                // Counts the raw length, spaces included; 37 typed characters give the arguments
                // "37" and "200".
                compteurPrecision.text = UI2CreationPresentation.Texte("ui2_u5_compteur_precision", (precision ?? string.Empty).Length.ToString(), 200.ToString());
            }
        }

        private void PoserLeRefus(string refusDEnvoi, bool deja)
        {
            // Priority order: a posted send failure first, then already-reported, then the
            // validation refusal. After a failed send, the failure key wins even when a validation
            // refusal also exists.
            string cle = RefusPose ?? string.Empty;
            if (cle.Length == 0 && deja)
            {
                cle = "ui2_u5_signaler_deja";
            }
            if (cle.Length == 0)
            {
                cle = refusDEnvoi;
            }
            // An in-flight send hides any refusal.
            bool montre = cle.Length > 0 && !enVol;
            if (refus != null)
            {
                refus.text = montre ? UI2CreationPresentation.Texte(cle) : string.Empty;
                refus.gameObject.SetActive(montre);
            }
            if (bloc == null)
            {
                return;
            }
            bloc.gameObject.SetActive(montre);
            if (!montre)
            {
                return;
            }
            // Only a posted send failure uses the information tone; already-reported and validation
            // reasons use the danger tone.
            bool honnete = !string.IsNullOrEmpty(RefusPose);
            if (bloc.libelle != null)
            {
                // The label and the tone (set next) both follow whether the key came from a posted
                // send failure.
                bloc.libelle.text = UI2CreationPresentation.Texte(honnete ? "ui2_u5_signaler_etiquette" : "ui2_u3_rassure_etiquette");
            }
            bloc.PoserLeTon(honnete ? UI2BlocDeRefus.Ton.Information : UI2BlocDeRefus.Ton.Danger);
            // Appliquer runs after the tone is set, so the block is drawn with the tone just
            // chosen.
            bloc.Appliquer();
        }

        private void PoserLePied(string refusDEnvoi, bool deja)
        {
            if (boutonEnvoyer == null)
            {
                return;
            }
            Selectable selectable = boutonEnvoyer.GetComponent<Selectable>();
            if (selectable != null)
            {
                // Sending is possible only with no validation refusal, no earlier report and no
                // pending request.
                selectable.interactable = refusDEnvoi.Length == 0 && !deja && !enVol;
            }
            if (boutonEnvoyer.label != null)
            {
                boutonEnvoyer.label.text = UI2CreationPresentation.Texte(enVol ? "ui2_u5_signaler_en_vol" : "ui2_u5_signaler_envoyer");
            }
        }

        /// <summary>Transmet le signalement au serveur puis ferme. Un echec reste ouvert et rejouable.</summary>
        public void Envoyer()
        {
            // Ignored once closing has begun, while a request is pending, or for an item that is
            // not served.
            if (sortie || enVol || !fiche.Servie)
            {
                return;
            }
            string precision = UI2Signalement.Normaliser(champPrecision != null ? champPrecision.text : string.Empty);
            // On any refusal, this only redraws so the reason becomes visible, and nothing is
            // sent.
            if (UI2Signalement.RefusDEnvoi(motif, precision).Length > 0 || UI2Galerie.DejaSignalee(fiche.Identifiant))
            {
                Poser();
                return;
            }
            // The old failure is cleared and enVol is set before Poser, so the button is disabled
            // and shows the in-flight label during the request.
            RefusPose = string.Empty;
            enVol = true;
            Poser();
            // The hide choice and the identifier are read now, so the callback uses the values
            // from send time even if fiche is replaced later.
            bool masquer = caseMasquer == null || caseMasquer.Valeur;
            string identifiant = fiche.Identifiant;
            UI2Galerie.Rapport rapport = new UI2Galerie.Rapport
            {
                identifiant = identifiant,
                version = fiche.version,
                recuDExposition = fiche.recuDExposition,
                motif = motif,
                precision = precision,
            };
            // The callback carries the server response; the returned bool says whether the request
            // was started.
            bool envoye = UI2Galerie.Signaler(rapport, reponse =>
            {
                // enVol is cleared first so the next Poser can re-enable the send button.
                enVol = false;
                if (!reponse.succes)
                {
                    // The modal stays open and the send can be retried.
                    RefusPose = "ui2_u5_signaler_echec";
                    Poser();
                    return;
                }
                if (masquer)
                {
                    UI2Galerie.Masquer(identifiant);
                }
                UI2Toasts.Montrer(UI2Toast.Type.Succes, UI2CreationPresentation.Texte("ui2_u5_signaler_toast"));
                Debug.Log("[BBBUI2] " + DecisionTag + " transmis motif=" + motif);
                Fermer();
            });
            // A request that could not start is shown like a failed response.
            if (!envoye)
            {
                enVol = false;
                RefusPose = "ui2_u5_signaler_echec";
                Poser();
            }
        }

        /// <summary>Ferme la modale sans signaler la creation.</summary>
        public void Annuler()
        {
            Debug.Log("[BBBUI2] " + DecisionTag + " annulee");
            Fermer();
        }

        private void Fermer()
        {
            // If the callback and a cancel both reach here, only the first one calls CloseTop for
            // this opening.
            if (sortie)
            {
                return;
            }
            sortie = true;
            UI2Menus.CloseTop();
        }

        private void Update()
        {
            // The cancel input acts only in play mode, while this modal is open and on top of the
            // menu stack.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu() || !ReadCancelDown())
            {
                return;
            }
            Annuler();
        }
    }
}
