using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Demande au joueur de prouver qu'il est bien lui avant de gérer son compte.
    ///
    /// <para>Elle est ouverte en modale, au-dessus de ce qui est ouvert, et ne fait que réunir un mot de passe qu'elle
    /// rend au rappel de la demande.</para>
    /// </summary>
    public class UI2PreuveModal : UI2MenuBase
    {
        /// <summary>
        /// The name used both to look the modal up and to open it, so both calls must agree on it.
        /// </summary>
        public const string CatalogName = "UI2PreuveModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2PreuveModal";

        public const string MissingTag = "UI2_MODALE_PREUVE_ABSENTE";
        public const string DecisionTag = "UI2_MODALE_PREUVE";

        public TextMeshProUGUI titre;
        public TextMeshProUGUI message;
        public RectTransform champMotDePasseRacine;
        public TMP_InputField champMotDePasse;
        public UI2ButtonStyle boutonOeil;
        public UI2ButtonStyle boutonConfirmer;
        public UI2ButtonStyle boutonAnnuler;

        private static string termeTitreDemande;
        private static string termeMessageDemande;
        /// <summary>
        /// The request is static, so one request holds at a time. A second request made before the
        /// first is answered replaces the first one's callback.
        /// </summary>
        private static System.Action<string> surPreuve;
        /// <summary>Le mot inséré dans le message de la modale.</summary>
        private static string argumentMessageDemande;

        private static string termeEtiquetteDemande;
        private static bool politiqueDeMotDePasseDemandee;

        /// <summary>
        /// Les codes de la seconde saisie d'un mot de passe nouveau : le joueur le tape deux fois, pour qu'une faute de
        /// frappe ne bloque pas le compte.
        /// </summary>
        public const string TermeMessageDeConfirmation = "ui2_compte_choisir_mdp_confirmation_message";
        public const string TermeEtiquetteDeConfirmation = "ui2_compte_choisir_mdp_confirmation_label";
        public const string TermeSaisiesDifferentes = "ui2_compte_choisir_mdp_differents";

        private string premiereSaisie;
        private bool enConfirmation;
        private bool cable;

        protected override void DeclarerLesChampsDeMotDePasse(System.Collections.Generic.List<TMP_InputField> champs)
        {
            champs.Add(champMotDePasse);
        }

        /// <summary>Vrai quand la modale redemande le mot pour le confirmer.</summary>
        public bool EnConfirmation => enConfirmation;

        /// <summary>Vrai quand une demande attend la preuve du joueur.</summary>
        public static bool UneDemandeEstArmee => surPreuve != null;

        /// <summary>
        /// Demande un mot de passe au joueur ; <paramref name="quandPrete"/> reçoit le mot s'il confirme.
        /// </summary>
        /// <returns>Faux -- et rien ne se passe -- quand la modale est absente de ce palier.</returns>
        public static bool Demander(string termeTitre, string termeMessage, System.Action<string> quandPrete)
        {
            // The modal is checked before any request state is written, so a missing modal leaves
            // the previous request untouched.
            if (UI2Menus.Get(CatalogName) as UI2PreuveModal == null)
            {
                UnityEngine.Debug.LogWarning(
                    $"[BBBUI2] {MissingTag} demandeur={CatalogName} connus={UI2Menus.Count} consequence=aucune-preuve-donc-aucun-geste");
                return false;
            }

            termeTitreDemande = termeTitre;
            termeMessageDemande = termeMessage;
            surPreuve = quandPrete;
            // A plain proof request clears the word argument. This makes PoserLaDemande resolve
            // the message as is, instead of formatting it.
            argumentMessageDemande = null;
            termeEtiquetteDemande = null;
            // The password policy and the double entry apply only to requests made through
            // DemanderUnNouveauMotDePasse.
            politiqueDeMotDePasseDemandee = false;

            if (UI2Menus.OpenModal(CatalogName))
            {
                return true;
            }

            // If the modal fails to open, the request is cleared so that UneDemandeEstArmee does
            // not report a callback that nothing can ever fire.
            Desarmer();
            return false;
        }

        /// <summary>
        /// Demande au joueur de choisir un mot de passe <b>nouveau</b> -- c'est ce geste qui porte la politique : le mot
        /// est jugé, puis tapé une seconde fois avant d'être rendu.
        /// </summary>
        public static bool DemanderUnNouveauMotDePasse(string termeTitre, string termeMessage, string argumentMessage,
            string termeEtiquette, System.Action<string> quandPret)
        {
            if (UI2Menus.Get(CatalogName) as UI2PreuveModal == null)
            {
                UnityEngine.Debug.LogWarning(
                    $"[BBBUI2] {MissingTag} demandeur={CatalogName} connus={UI2Menus.Count} consequence=aucun-mot-de-passe-choisi");
                return false;
            }

            termeTitreDemande = termeTitre;
            termeMessageDemande = termeMessage;
            surPreuve = quandPret;
            argumentMessageDemande = argumentMessage;
            termeEtiquetteDemande = termeEtiquette;
            // This flag routes Confirmer through the rule check and then the second entry.
            politiqueDeMotDePasseDemandee = true;

            if (UI2Menus.OpenModal(CatalogName))
            {
                return true;
            }

            Desarmer();
            return false;
        }

        private static void Desarmer()
        {
            termeTitreDemande = null;
            termeMessageDemande = null;
            surPreuve = null;
            argumentMessageDemande = null;
            termeEtiquetteDemande = null;
            politiqueDeMotDePasseDemandee = false;
        }

        protected override void OnSetup()
        {
            base.OnSetup();
            // Wiring happens in both OnSetup and Init. The flag in CablerUneFois keeps the
            // listeners from being added twice, which would run each button action twice.
            CablerUneFois();
        }

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            // Init rewrites the whole request every time the modal opens, so text left over from
            // an earlier request or a second entry does not show.
            PoserLaDemande();
        }

        /// <summary>
        /// Écrit le titre, le message et l'état du geste demandés, et vide le champ. Idempotent.
        /// </summary>
        public void PoserLaDemande()
        {
            // A new request always starts at the first entry, even if the modal was last closed
            // midway through confirmation.
            OublierLaPremiereSaisie();
            Retitrer(titre, termeTitreDemande);
            // The message is formatted only when a term and a word argument are both present.
            // Otherwise the term is resolved without an argument.
            if (message != null && !string.IsNullOrEmpty(termeMessageDemande) && argumentMessageDemande != null)
            {
                // Le message porte le mot de la demande.
                message.text = UI2Strings.Format(termeMessageDemande, UI2Strings.CurrentLanguageCode(), message.text, argumentMessageDemande);
            }
            else
            {
                Retitrer(message, termeMessageDemande);
            }
            Retitrer(EtiquetteDuChamp(), termeEtiquetteDemande);

            // Tout ce que le joueur a frappé avant se clôt avec la modale : rien ne doit y survivre pour la suivante.
            if (champMotDePasse != null)
            {
                champMotDePasse.text = string.Empty;
                // The field goes back to hidden characters even if the eye button had revealed
                // them last time.
                champMotDePasse.contentType = TMP_InputField.ContentType.Password;
                champMotDePasse.ForceLabelUpdate();
            }
            PoserLEtatDuGeste();
        }

        /// <summary>Branche les boutons, une seule fois.</summary>
        public void CablerPourLesBancs() => CablerUneFois();

        /// <summary>
        /// « Continuer » n'est utilisable que lorsque le champ n'est pas vide.
        /// </summary>
        public void PoserLEtatDuGeste()
        {
            if (boutonConfirmer == null)
            {
                return;
            }
            // An empty field, or no field at all, leaves the button unusable.
            boutonConfirmer.SetUsable(!string.IsNullOrEmpty(Saisie));
        }

        /// <summary>Le mot tapé dans le champ ; vide quand il n'y a pas de champ.</summary>
        private string Saisie => champMotDePasse != null ? champMotDePasse.text : string.Empty;

        // ------------------------------------------------------------------ gestes

        public void Confirmer()
        {
            // Confirming with nothing typed is refused and changes no state.
            if (string.IsNullOrEmpty(Saisie))
            {
                if (boutonConfirmer != null)
                {
                    boutonConfirmer.Refuse();
                }
                return;
            }

            // Le choix d'un mot nouveau est jugé avant tout : un mot qui ne tient pas la forme se refuse net, et le
            // motif monte dans le texte de la modale, là où le joueur s'attend à le lire.
            UI2Auth.Motif motif = politiqueDeMotDePasseDemandee && !enConfirmation
                ? UI2Auth.JugerUnNouveauMotDePasse(Saisie)
                : UI2Auth.Motif.Ok;
            // The rules are checked only on the first entry. The second entry is only compared
            // with the first one.
            if (motif != UI2Auth.Motif.Ok)
            {
                if (boutonConfirmer != null)
                {
                    boutonConfirmer.Refuse();
                }
                if (message != null)
                {
                    // The reason replaces the request message, so the message stays replaced until
                    // the request is posed again.
                    message.text = UI2Auth.Phrase(motif, 0, UI2Strings.CurrentLanguageCode());
                }
                UnityEngine.Debug.Log($"[BBBUI2] {DecisionTag} decision=refusee cause=politique-du-mot-de-passe");
                return;
            }

            // Premier coup pour un mot nouveau : on retient ce qu'il a tapé, on lui fait taper le même mot deux
            // fois. On ne livre rien avant qu'il ait répété -- un mot livré seul bloquerait le compte pour une faute de frappe.
            if (politiqueDeMotDePasseDemandee && !enConfirmation)
            {
                premiereSaisie = Saisie;
                enConfirmation = true;
                PoserLaSecondeSaisie();
                UnityEngine.Debug.Log($"[BBBUI2] {DecisionTag} decision=premiere-saisie-retenue consequence=seconde-saisie");
                return;
            }

            // The comparison is ordinal, so a difference in case or in accents counts as a
            // mismatch.
            if (politiqueDeMotDePasseDemandee && !string.Equals(Saisie, premiereSaisie, System.StringComparison.Ordinal))
            {
                // Deux mots différents ne font pas un mot : on recommence, sans fermer.
                if (boutonConfirmer != null)
                {
                    boutonConfirmer.Refuse();
                }
                RevenirALaPremiereSaisie();
                UnityEngine.Debug.Log($"[BBBUI2] {DecisionTag} decision=refusee cause=saisies-differentes consequence=retour-a-la-premiere-saisie");
                return;
            }

            // The callback is taken and cleared before closing. Closing can run Cleanup, which
            // disarms the request, and the callback must not stay armed for a later confirmation.
            System.Action<string> rappel = surPreuve;
            string preuve = Saisie;
            surPreuve = null;
            OublierLaPremiereSaisie();
            UnityEngine.Debug.Log($"[BBBUI2] {DecisionTag} decision=confirmee preuve={UI2ParcoursLiaison.TraceDuMotDePasse(preuve)} rappel={(rappel != null ? "arme" : "aucun")}");
            // The callback runs only after the modal has closed. Otherwise, if the callback armed
            // a new request, the Cleanup triggered by closing would wipe it.
            Fermer();
            rappel?.Invoke(preuve);
        }

        public void Annuler()
        {
            // Cancelling never calls the callback, so the requester gets no word at all.
            surPreuve = null;
            OublierLaPremiereSaisie();
            UnityEngine.Debug.Log($"[BBBUI2] {DecisionTag} decision=annulee");
            Fermer();
        }

        /// <summary>La seconde saisie : le message, l'étiquette et le champ repartent à zéro, et le champ est choisi --
        /// on vient de lui vider son contenu, et le joueur n'a plus qu'à taper.</summary>
        private void PoserLaSecondeSaisie()
        {
            ViderLeChamp();
            if (message != null)
            {
                // Only the message and the label switch to the confirmation terms. The title stays
                // as it was requested.
                message.text = UI2Strings.Resolve(TermeMessageDeConfirmation, UI2Strings.CurrentLanguageCode(), message.text);
            }
            Retitrer(EtiquetteDuChamp(), TermeEtiquetteDeConfirmation);
            PoserLEtatDuGeste();
            SelectionnerLeChamp();
        }

        private void RevenirALaPremiereSaisie()
        {
            OublierLaPremiereSaisie();
            ViderLeChamp();
            if (message != null)
            {
                message.text = UI2Strings.Resolve(TermeSaisiesDifferentes, UI2Strings.CurrentLanguageCode(), message.text);
            }
            // The label goes back to the requested term. The message, however, keeps the mismatch
            // notice so the player can read why they are starting over.
            Retitrer(EtiquetteDuChamp(), termeEtiquetteDemande);
            PoserLEtatDuGeste();
            SelectionnerLeChamp();
        }

        private void OublierLaPremiereSaisie()
        {
            premiereSaisie = null;
            enConfirmation = false;
        }

        private void ViderLeChamp()
        {
            if (champMotDePasse == null)
            {
                return;
            }
            champMotDePasse.text = string.Empty;
            champMotDePasse.contentType = TMP_InputField.ContentType.Password;
            champMotDePasse.ForceLabelUpdate();
        }

        private void SelectionnerLeChamp()
        {
            // Select is called only on an active field, which avoids selecting a hidden input.
            if (champMotDePasse != null && champMotDePasse.isActiveAndEnabled)
            {
                champMotDePasse.Select();
            }
        }

        public void BasculerLOeil()
        {
            if (champMotDePasse == null)
            {
                return;
            }
            // This toggles only between Password and Standard. Any other content type is set to
            // Password.
            champMotDePasse.contentType = champMotDePasse.contentType == TMP_InputField.ContentType.Password
                ? TMP_InputField.ContentType.Standard
                : TMP_InputField.ContentType.Password;
            champMotDePasse.ForceLabelUpdate();
        }

        private void Fermer() => UI2Menus.CloseTop();

        public override void Cleanup()
        {
            // The field is emptied before anything else, so the typed password does not stay in
            // the hidden modal.
            ViderLeChamp();
            OublierLaPremiereSaisie();
            Desarmer();
            base.Cleanup();
        }

        // ------------------------------------------------------------------ présentation

        /// <summary>L'étiquette posée au-dessus du champ : l'enfant « Etiquette » de sa racine, ou rien s'il manque.</summary>
        private TextMeshProUGUI EtiquetteDuChamp()
        {
            if (champMotDePasseRacine == null)
            {
                return null;
            }
            // The label is found by the exact child name "Etiquette". If that child is renamed,
            // the label quietly stops being updated.
            Transform etiquette = champMotDePasseRacine.Find("Etiquette");
            return etiquette != null ? etiquette.GetComponent<TextMeshProUGUI>() : null;
        }

        private void CablerUneFois()
        {
            if (cable)
            {
                return;
            }
            cable = true;

            Cabler(boutonConfirmer, Confirmer);
            Cabler(boutonAnnuler, Annuler);
            Cabler(boutonOeil, BasculerLOeil);

            // Le bouton « Continuer » suit la saisie : il s'allume dès qu'il y a quelque chose à envoyer.
            if (champMotDePasse != null)
            {
                // Every keystroke re-evaluates whether the button is usable.
                this.Lier<string>($"{champMotDePasse.name}.onValueChanged", champMotDePasse.onValueChanged,
                    _ => PoserLEtatDuGeste());
            }
        }

        private void Cabler(UI2ButtonStyle style, UnityAction action)
        {
            Lier(style != null ? style.GetComponent<Button>() : null, action);
        }

        private static void Retitrer(TextMeshProUGUI cible, string terme)
        {
            // A null target or an empty term leaves the current text unchanged.
            if (cible == null || string.IsNullOrEmpty(terme))
            {
                return;
            }
            cible.text = UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), cible.text);
        }
    }
}
