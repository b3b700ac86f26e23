/*
 * One modal handles four modes: signing in, creating an account, linking the device to an existing
 * account, and declaring an email address on the device's account. The static openers check the
 * pending-deletion guard and capabilities, then fetch the single instance from UI2Menus. They call
 * Preparer, which sets the mode and bumps generation, and then open the modal. Poser repaints
 * labels, links and social plates for the mode. Valider checks the input, arms the waiting state
 * and calls UI2Auth with a callback from RappelDate. Each network or social callback captures
 * generation and is dropped if the modal was reopened or cleaned up since. On success the modal
 * closes, then hands off to UI2CodeModal or runs the surReussite action.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.UI2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Une seule modale pour se connecter, pour créer un compte, pour lier
    // l'appareil courant à un compte existant, et pour déclarer une adresse
    // mail sur le compte de l'appareil.
    public sealed class UI2LoginModal : UI2MenuBase
    {
        /// <summary>
        /// Catalog key passed to UI2Menus.Get and UI2Menus.OpenModal by every opener in this class.
        /// </summary>
        public const string CatalogName = "UI2LoginModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2LoginModal";

        // Tags de diagnostic stables du formulaire.
        // UI2_MODALE_LOGIN_ABSENTE : le prefab du formulaire n'est pas chargé.
        public const string MissingTag = "UI2_MODALE_LOGIN_ABSENTE";
        public const string GesteTag = "UI2_MODALE_LOGIN";

        /// <summary>
        /// Prefix put in front of every log line this class writes.
        /// </summary>
        const string PrefixeDeLog = "[BBBUI2] ";

        public TextMeshProUGUI titre;
        public TextMeshProUGUI etiquetteEmail;
        public TMP_InputField champEmail;
        public TextMeshProUGUI etiquetteMotDePasse;
        public TMP_InputField champMotDePasse;

        // L'oeil qui montre ou masque le mot de passe.
        public UI2ButtonStyle boutonOeil;

        // Le lien qui bascule entre se connecter et s'enregistrer.
        public UI2ButtonStyle lienBascule;
        public TextMeshProUGUI libelleBascule;
        public UI2ButtonStyle lienMotDePasseOublie;

        public UI2ButtonStyle boutonValider;
        public TextMeshProUGUI libelleValider;

        // Le retour côté joueur.
        public UI2ButtonStyle promptRetour;
        public RectTransform blocSocial;

        // Se connecter avec Facebook ou Google.
        public UI2ButtonStyle plaqueFacebook;
        public UI2ButtonStyle plaqueGoogle;

        // La mention posée sous chaque plaque.
        public TextMeshProUGUI mentionFacebook;
        public TextMeshProUGUI mentionGoogle;

        // Le bloc « On finit votre connexion dans le navigateur » lui-même.
        public RectTransform blocAttenteSociale;
        
        public TextMeshProUGUI titreAttenteSociale;
        public TextMeshProUGUI consigneAttenteSociale;
        public UI2ButtonStyle boutonJAiFini;
        public UI2ButtonStyle boutonAnnulerSocial;

        public TextMeshProUGUI message;
        public RectTransform boiteMessage;
        public CanvasGroup groupeFormulaire;

        // La cartouche secouée quand une erreur s'affiche.
        public RectTransform cartoucheSecouee;

        // La cartouche d'accueil, distincte de celle des erreurs.
        public RectTransform boiteArrivee;

        // Sa phrase, à part de message.
        public TextMeshProUGUI messageArrivee;
        /// <summary>
        /// True only while DireUneArrivee is inside its call to Dire, so that Dire skips the error
        /// shake for a welcome phrase.
        /// </summary>
        bool arriveeEnCours;

        /// <summary>
        /// Read by Vider: a null or whitespace-only value empties the email field, and any other
        /// value is trimmed first.
        /// </summary>
        public string emailInitial;

        // Un terme posé avant l'ouverture, puis vidé par la première pose.
        public string termeMessageInitial;

        // Le refus à afficher à la prochaine pose.
        [NonSerialized] public string refusInitial;

        // Le porteur des deux secrets pendant l'envoi du code de liaison.
        UI2PorteurDeLiaison porteurEnVol;
        // L'adresse inscrite, gardée pour l'écran du code et pour y revenir.
        string adresseEnVol;

        /// <summary>
        /// Current mode. Basculer changes it only when no gesture is pending, so a callback's
        /// captured mode matches the mode that was submitted.
        /// </summary>
        Mode mode;
        /// <summary>
        /// Action run after a successful gesture. Each path that closes the modal copies it to a
        /// local first and runs or hands over that copy.
        /// </summary>
        Action surReussite;
        /// <summary>
        /// Set the first time CablerUneFois runs, so later calls add no second set of listeners.
        /// </summary>
        bool cable;
        /// <summary>
        /// True between ArmerLAttente(true) and ArmerLAttente(false). While it is set, Valider,
        /// Basculer, MotDePasseOublie and GesteSocial return at once.
        /// </summary>
        bool gesteEnCours;
        /// <summary>
        /// Incremented by Preparer and Cleanup. Callbacks compare their captured copy with this
        /// value to tell whether they still belong to the current opening.
        /// </summary>
        int generation;
        /// <summary>
        /// Set only by OuvrirLAdresseDuCompteDAppareil and reset by Preparer and Cleanup. When set,
        /// the password row is hidden and Valider sends only the address.
        /// </summary>
        bool preuveParLAppareil;
        /// <summary>
        /// Records whether the last submitted password contained a line break. The result callback
        /// reads it to choose the paste-specific refusal phrase.
        /// </summary>
        bool saisieAvecRetour;

        /// <summary>
        /// Term shown as the welcome phrase whenever the modal opens through
        /// OuvrirLAdresseDuCompteDAppareil.
        /// </summary>
        public const string TermeDeLAnnonceDAdresseDAppareil = "ui2_login_message_adresse_appareil";
        public const string TermeExempleMotDePasse = "ui2_login_exemple_mot_de_passe";
        public const string TermeNouveauMotDePasse = "ui2_login_champ_nouveau_mot_de_passe";
        public const string TermeExempleNouveauMotDePasse = "ui2_login_exemple_nouveau_mot_de_passe";

        /// <summary>
        /// Inscription, Liaison and NouvelleAdresse send a code, and Connexion does not. This
        /// choice sets the button and waiting labels and the routing after a successful result.
        /// </summary>
        public static bool DemandeUnCode(Mode mode)
        {
            return mode == Mode.Inscription
                || mode == Mode.Liaison
                || mode == Mode.NouvelleAdresse;
        }

        /// <summary>
        /// Only registration and linking choose a password here. Those modes get the new-password
        /// label and placeholder, plus the extra JugerUnNouveauMotDePasse check in Valider.
        /// </summary>
        public static bool DemandeUnMotDePasseNeuf(Mode mode)
        {
            return mode == Mode.Inscription || mode == Mode.Liaison;
        }

        public static bool EleveUnCompteExistant(Mode mode)
        {
            return mode == Mode.Liaison || mode == Mode.NouvelleAdresse;
        }

        // L'intention donnée à la route sociale.
        public static string IntentionSociale(Mode mode)
        {
            // Liaison and NouvelleAdresse give "link", and the other modes give "login".
            // LancerLeParcoursSocial calls LancerUneLiaison for "link" and Lancer otherwise.
            return EleveUnCompteExistant(mode) ? "link" : "login";
        }

        // La nouvelle adresse ne prend aucun geste social.
        public static bool OffreLesPlaquesSociales(Mode mode)
        {
            return mode != Mode.NouvelleAdresse;
        }

        protected override void DeclarerLesChampsDeMotDePasse(List<TMP_InputField> champs)
        {
            champs.Add(champMotDePasse);
        }

        public Mode ModeCourant
        {
            get { return mode; }
        }

        public bool GesteEnCours
        {
            get { return gesteEnCours; }
        }

        /// <summary>
        /// Connexion has no capability and is always open. The other modes use the same capability
        /// names that CapaciteDuMode returns.
        /// </summary>
        public static bool ModeOuvert(Mode mode) => mode switch
        {
            Mode.Inscription => UI2Capabilities.IsAvailable("account_register"),
            Mode.Liaison => UI2Capabilities.IsAvailable("account_link"),
            Mode.NouvelleAdresse => UI2Capabilities.IsAvailable("email_verification"),
            _ => true,
        };

        // Le formulaire d'inscription ne s'arme pas sous une suppression en
        // cours : il se pose après l'accord du joueur, d'où la re-entrée par
        // `confirmationDeSuppressionFaite`.
        public static bool Ouvrir(Mode mode, Action surReussite,
         string emailInitial = null, string termeMessageInitial = null,
         bool confirmationDeSuppressionFaite = false)
        {
            // For Inscription the deletion guard gets a callback that reopens with the
            // confirmation flag set. Any answer other than Libre returns false now. The form then
            // appears only if that callback later re-enters, and the set flag skips this guard on
            // that second pass.
            if (mode == Mode.Inscription && !confirmationDeSuppressionFaite)
            {
                var garde = UI2SuppressionEnCours.GarderSEnregistrer(
                    () => Ouvrir(mode, surReussite, emailInitial,
                        termeMessageInitial, true));
                if (garde != UI2SuppressionEnCours.Garde.Libre)
                    return false;
            }
            // Le mode est fermé côté capacités : aucun formulaire.
            if (!ModeOuvert(mode))
            {
                Debug.Log(PrefixeDeLog + GesteTag + " ouverture=refusee mode=" + mode
                    + " cause=capacite-fermee consequence=aucun-formulaire");
                return false;
            }

            // The cast yields null if the catalog has no entry or the entry is another menu type.
            var modale = UI2Menus.Get(CatalogName) as UI2LoginModal;
            if (modale == null)
            {
                Debug.LogWarning(PrefixeDeLog + MissingTag + " mode=" + mode
                    + " connus=" + UI2Menus.Count
                    + " consequence=aucun-formulaire-donc-aucun-geste");
                return false;
            }

            // Preparer runs first, so any result still in flight from an earlier opening fails its
            // generation check. The initial email and term must be set before any repaint, because
            // Vider reads emailInitial and Poser uses up termeMessageInitial.
            modale.Preparer(mode, surReussite);
            modale.emailInitial = emailInitial;
            modale.termeMessageInitial = termeMessageInitial;

            if (UI2Menus.OpenModal(CatalogName)) return true;
            // OpenModal failed, but the modal is already showing, so it is reset and repainted in
            // place with the new mode.
            if (modale.IsOpen)
            {
                // Déjà ouverte : on la remet à zéro et on la repeint.
                modale.Vider();
                modale.Poser();
                return true;
            }
            // Nothing opened: clearing the callback and bumping generation again ensures no late
            // result or success action fires for this attempt.
            modale.Preparer(mode, null);
            return false;
        }

        /// <summary>
        /// Also clears the device-proof flag, so every opener starts without it unless it sets the
        /// flag again afterwards.
        /// </summary>
        public void Preparer(Mode mode, Action surReussite)
        {
            this.mode = mode;
            this.surReussite = surReussite;
            preuveParLAppareil = false;
            generation++;
        }

        public bool PreuveParLAppareil
        {
            get { return preuveParLAppareil; }
        }

        /// <summary>
        /// Unlike Ouvrir, this opener has no deletion guard. If the modal is already open, it only
        /// repaints: Vider is not called, so the fields keep their current text.
        /// </summary>
        public static bool OuvrirLAdresseDuCompteDAppareil(Action surReussite, string emailInitial = null)
        {
            if (!ModeOuvert(Mode.NouvelleAdresse))
            {
                Debug.Log(PrefixeDeLog + GesteTag + " ouverture=refusee mode=adresse-d-appareil"
                    + " cause=capacite-fermee consequence=aucun-formulaire");
                return false;
            }

            var modale = UI2Menus.Get(CatalogName) as UI2LoginModal;
            if (modale == null)
            {
                Debug.LogWarning(PrefixeDeLog + MissingTag + " mode=adresse-d-appareil connus="
                    + UI2Menus.Count + " consequence=aucun-formulaire-donc-aucun-geste");
                return false;
            }

            modale.Preparer(Mode.NouvelleAdresse, surReussite);
            // Must follow Preparer, which resets this flag to false.
            modale.preuveParLAppareil = true;
            modale.emailInitial = emailInitial;
            modale.termeMessageInitial = TermeDeLAnnonceDAdresseDAppareil;

            if (UI2Menus.OpenModal(CatalogName)) return true;
            if (modale.IsOpen)
            {
                modale.Poser();
                return true;
            }
            modale.Preparer(Mode.NouvelleAdresse, null);
            return false;
        }

        // La ligne du mot de passe : le plus haut ancêtre du champ qui ne
        // contient pas le champ de l'email.
        Transform RacineDuChampMotDePasse()
        {
            // Walks up from the password field and returns the first ancestor whose parent also
            // contains the email field while the ancestor does not. Example: Form > RowPwd > Box >
            // Pwd beside Form > RowEmail > Email. Pwd and Box are skipped, and RowPwd is returned
            // because Form holds Email. It gives null if either field is missing or the root is
            // reached first.
            if (champMotDePasse == null || champEmail == null) return null;
            for (var noeud = champMotDePasse.transform; noeud != null; noeud = noeud.parent)
            {
                var parent = noeud.parent;
                if (parent == null) return null;
                if (champEmail.transform.IsChildOf(parent) && !champEmail.transform.IsChildOf(noeud))
                    return noeud;
            }
            return null;
        }

        // Quand l'appareil fait la preuve, le mot de passe n'est pas demandé.
        void PoserLeChampDuMotDePasse()
        {
            var racine = RacineDuChampMotDePasse();
            // The row is toggled only when its state disagrees with the flag: hidden under device
            // proof, shown otherwise. Cleanup relies on this to show the row again after it resets
            // the flag.
            if (racine != null && racine.gameObject.activeSelf == preuveParLAppareil)
            {
                racine.gameObject.SetActive(!preuveParLAppareil);
            }
        }

        /// <summary>
        /// OnSetup and Init both call CablerUneFois, and the cable flag makes the order and
        /// repetition harmless.
        /// </summary>
        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            Vider();
            Poser();
            // Runs after Poser, which has already set the placeholder text. The password
            // placeholder is filled here only if it is still empty.
            PoserLesInvites();
        }

        void PoserLesInvites()
        {
            DecalerLInvite(champEmail);
            DecalerLInvite(champMotDePasse);
            if (champMotDePasse != null
                && champMotDePasse.placeholder is TMP_Text invite
                && string.IsNullOrEmpty(invite.text))
            {
                invite.text = UI2Strings.Resolve(TermeExempleMotDePasse, UI2Strings.CurrentLanguageCode(), "Your password");
            }
        }

        static void DecalerLInvite(TMP_InputField champ)
        {
            // Sets the placeholder's left margin to 4 and leaves the margin alone when it already
            // matches.
            if (champ == null || !(champ.placeholder is TMP_Text invite)) return;
            var marges = invite.margin;
            if (!Mathf.Approximately(marges.x, 4f))
            {
                marges.x = 4f;
                invite.margin = marges;
            }
        }

        void CablerUneFois()
        {
            // Without this guard, a second call would add duplicate onClick listeners, and one
            // click would run Valider or Basculer twice.
            if (cable) return;
            cable = true;
            Cabler(boutonValider, Valider);
            Cabler(lienBascule, Basculer);
            Cabler(lienMotDePasseOublie, MotDePasseOublie);
            // Invoked once per provider, so each button's listener captures its own plate and
            // provider name.
            PourChaquePlaqueSociale((plaque, mention, fournisseur) =>
            {
                Cabler(plaque, () => GesteSocial(plaque, fournisseur));
            });
            Cabler(boutonJAiFini, JAiFiniLeSocial);
            Cabler(boutonAnnulerSocial, AnnulerLeSocial);
            Cabler(promptRetour, FermerParLeJoueur);
            Cabler(boutonOeil, BasculerLaVisibilite);
            if (champMotDePasse != null)
            {
                champMotDePasse.contentType = TMP_InputField.ContentType.Password;
                // Pressing Enter in the password field reaches Valider through the base class
                // wrapper.
                champMotDePasse.onSubmit.AddListener(EnSaisieSeulement(champMotDePasse, Valider, false));
            }
            if (champEmail != null)
            {
                champEmail.contentType = TMP_InputField.ContentType.EmailAddress;
            }
        }

        /// <summary>
        /// A style without a Button component is skipped silently and gets no listener.
        /// </summary>
        static void Cabler(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            var bouton = style != null ? style.GetComponent<Button>() : null;
            if (bouton != null) bouton.onClick.AddListener(action);
        }

        /// <summary>
        /// Resets the form for a fresh gesture. The password is emptied and masked again, and the
        /// error message is cleared through Dire.
        /// </summary>
        public void Vider()
        {
            if (champEmail != null)
            {
                champEmail.text = string.IsNullOrWhiteSpace(emailInitial) ? string.Empty : emailInitial.Trim();
            }
            if (champMotDePasse != null)
            {
                champMotDePasse.text = string.Empty;
                champMotDePasse.contentType = TMP_InputField.ContentType.Password;
                // Redraws the label so the masking applies at once.
                champMotDePasse.ForceLabelUpdate();
            }
            Dire(string.Empty);
        }

        public void Poser()
        {
            var langue = UI2Strings.CurrentLanguageCode();
            SetTexte(titre, TermeDuTitre(mode), langue);
            SetTexte(libelleValider, TermeDuBouton(mode), langue);
            // Sign-in asks for an identifier, and the other modes ask for an email address.
            SetTexte(etiquetteEmail, mode == Mode.Connexion ? "ui2_login_champ_identifiant" : "ui2_login_champ_email", langue);
            var motDePasseNeuf = DemandeUnMotDePasseNeuf(mode);
            SetTexte(etiquetteMotDePasse, motDePasseNeuf ? TermeNouveauMotDePasse : "ui2_login_champ_mot_de_passe", langue);
            if (champMotDePasse != null && champMotDePasse.placeholder is TMP_Text invite)
            {
                invite.text = motDePasseNeuf
                    ? UI2Strings.Resolve(TermeExempleNouveauMotDePasse, langue, "Pick a new password")
                    : UI2Strings.Resolve(TermeExempleMotDePasse, langue, "Your password");
            }
            PoserLeChampDuMotDePasse();

            // The switch link stays hidden in Liaison. In the other modes it gets a label pointing
            // at the opposite mode.
            var basculeVisible = mode != Mode.Liaison;
            if (lienBascule != null) lienBascule.gameObject.SetActive(basculeVisible);
            if (basculeVisible)
            {
                SetTexte(libelleBascule, mode == Mode.Connexion ? "ui2_login_s_enregistrer" : "ui2_login_deja_un_compte", langue);
                // A link that leads to registration takes the account_register capability state.
                // The link back to sign-in needs no capability and is made usable.
                if (ModeDeBascule(mode) == Mode.Inscription)
                    UI2Capabilities.ApplyTo(lienBascule, "account_register");
                else if (lienBascule != null)
                    lienBascule.SetUsable(true);
            }

            var oubliVisible = mode == Mode.Connexion;
            if (lienMotDePasseOublie != null) lienMotDePasseOublie.gameObject.SetActive(oubliVisible);
            if (oubliVisible) UI2Capabilities.ApplyTo(lienMotDePasseOublie, "password_reset");

            // The plates are painted first and the waiting state is disarmed. The browser-waiting
            // block then shows or hides according to the social routine, not according to this
            // modal.
            PoserLesPlaquesSociales();
            ArmerLAttente(false);
            PoserLAttenteSociale();

            // The term is cleared before display so a later repaint does not repeat it. An
            // unresolved term resolves to an empty string, which hides the message.
            if (!string.IsNullOrEmpty(termeMessageInitial))
            {
                var terme = termeMessageInitial;
                termeMessageInitial = null;
                DireUneArrivee(UI2Strings.Resolve(terme, langue, string.Empty));
            }
            // Shown after the welcome phrase. Dire hides the welcome box, so a refusal replaces
            // the welcome when both were queued.
            if (!string.IsNullOrEmpty(refusInitial))
            {
                var refus = refusInitial;
                refusInitial = null;
                Dire(refus);
            }
            Debug.Log(PrefixeDeLog + GesteTag + " ouverte mode=" + mode
                + " oubli=" + UI2Capabilities.GetState("password_reset")
                + " social=" + UI2Capabilities.GetState("social_login"));
        }

        static void PoserLaMentionSociale(TextMeshProUGUI cible, string texte, UI2ButtonStyle plaque, bool partagee, bool masquee)
        {
            UI2ParcoursSocial.PoserLaMention(cible, texte, plaque, partagee, masquee);
        }

        public static string TermeDuTitre(Mode mode) => mode switch
        {
            Mode.Inscription => "ui2_login_titre_inscription",
            Mode.Liaison => "ui2_login_titre_liaison",
            Mode.NouvelleAdresse => "ui2_login_titre_nouvelle_adresse",
            _ => "ui2_login_titre_connexion",
        };

        /// <summary>
        /// Code-sending modes show the send-code label, and sign-in shows the connect label.
        /// </summary>
        public static string TermeDuBouton(Mode mode)
        {
            return DemandeUnCode(mode) ? "ui2_login_cta_envoyer_code" : "ui2_login_cta_connexion";
        }

        public static string TermeDeLAttente(Mode mode)
        {
            return DemandeUnCode(mode) ? "ui2_reset_en_cours" : "ui2_login_en_cours";
        }

        /// <summary>
        /// Sign-in switches to registration, and every other mode switches back to sign-in.
        /// </summary>
        public static Mode ModeDeBascule(Mode mode)
        {
            return mode == Mode.Connexion ? Mode.Inscription : Mode.Connexion;
        }

        public void Basculer()
        {
            // Linking and address modes have no switch. During a gesture, the click is ignored.
            if (gesteEnCours || mode == Mode.Liaison || mode == Mode.NouvelleAdresse) return;

            var cible = ModeDeBascule(mode);
            // When the target mode's capability is closed, the link plays its refusal and the
            // reason text appears, with no mode change.
            if (!ModeOuvert(cible))
            {
                if (lienBascule != null) lienBascule.Refuse();
                Dire(UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode(CapaciteDuMode(cible))));
                return;
            }

            // Registration while a deletion mark is still live must go through the close-and-guard
            // path rather than switching in place.
            if (cible == Mode.Inscription
                && UI2SuppressionEnCours.MarqueVivante(out UI2CompteAppareil.MarqueDeSuppression _))
            {
                BasculerVersLInscriptionSousLaMarque();
                return;
            }

            mode = cible;
            // Clearing emailInitial makes Vider empty the email field for the new mode.
            emailInitial = null;
            Vider();
            Poser();
        }

        void BasculerVersLInscriptionSousLaMarque()
        {
            // The address and callback are captured before Fermer, because closing clears them.
            var email = champEmail != null ? champEmail.text : string.Empty;
            var suite = surReussite;
            if (!Fermer())
            {
                Debug.LogWarning(PrefixeDeLog + GesteTag
                    + " bascule=differee cause=modale-non-sommet consequence=aucune-inscription");
                return;
            }
            // When the guard asks the player, its callback reopens registration after agreement.
            // Any other answer reopens sign-in with the typed address, so a form is still shown.
            if (UI2SuppressionEnCours.GarderSEnregistrer(
                    () => Ouvrir(Mode.Inscription, suite, null, null, true))
                == UI2SuppressionEnCours.Garde.Demandee)
            {
                return;
            }
            Ouvrir(Mode.Connexion, suite, email);
        }

        public static string CapaciteDuMode(Mode mode) => mode switch
        {
            Mode.Inscription => "account_register",
            Mode.Liaison => "account_link",
            Mode.NouvelleAdresse => "email_verification",
            _ => string.Empty,
        };

        public void BasculerLaVisibilite()
        {
            if (champMotDePasse == null) return;
            // Swaps between masked and plain text. ForceLabelUpdate redraws the text already
            // typed.
            champMotDePasse.contentType = champMotDePasse.contentType == TMP_InputField.ContentType.Password
                ? TMP_InputField.ContentType.Standard
                : TMP_InputField.ContentType.Password;
            champMotDePasse.ForceLabelUpdate();
        }

        public void MotDePasseOublie()
        {
            // Only sign-in offers a reset, because in the other modes the password is chosen in
            // this form.
            if (gesteEnCours) return;

            // Hors connexion, le mot de passe se choisit ici.
            if (mode != Mode.Connexion)
            {
                Debug.Log(PrefixeDeLog + GesteTag + " oubli=refuse mode=" + mode
                    + " cause=le-mot-de-passe-se-choisit-ici consequence=aucune-reinitialisation");
                return;
            }

            // La capacité est lue ici, au geste.
            if (!UI2Capabilities.IsAvailable("password_reset"))
            {
                Refuser(lienMotDePasseOublie, "password_reset");
                return;
            }

            // Captured before Fermer, which would clear the callback. The typed address is passed
            // on to the reset modal.
            var email = champEmail != null ? champEmail.text : string.Empty;
            var suite = surReussite;

            // Fermer returns false when another menu sits above this one, and then nothing is
            // handed over.
            if (!Fermer())
            {
                Debug.LogWarning(PrefixeDeLog + GesteTag + " oubli=differe cause=modale-non-sommet");
                return;
            }

            if (UI2ResetModal.OuvrirLaDemande(email, suite))
            {
                Debug.Log(PrefixeDeLog + GesteTag + " oubli=ouvert adresse=" + (string.IsNullOrEmpty(email) ? "absente" : "reprise"));
                return;
            }

            // Refus côté reset : retour au formulaire de connexion.
            Debug.LogWarning(PrefixeDeLog + GesteTag + " oubli=refuse cause=modale-reset-indisponible consequence=retour-connexion");
            // The reset modal refused to open, so the sign-in form comes back with the same
            // address and callback.
            Ouvrir(Mode.Connexion, suite, email);
        }

        public void GesteSocial(UI2ButtonStyle plaque, string fournisseur)
        {
            if (gesteEnCours) return;

            // A closed plate explains itself through RefuserLaPlaqueSociale instead of starting
            // the flow.
            if (!UI2ParcoursSocial.PlaqueOuverte(fournisseur))
            {
                RefuserLaPlaqueSociale(plaque, fournisseur);
                return;
            }

            LancerLeParcoursSocial(plaque, fournisseur);
        }

        void RefuserLaPlaqueSociale(UI2ButtonStyle plaque, string fournisseur)
        {
            Debug.LogWarning(PrefixeDeLog + GesteTag + " social=refuse fournisseur=" + fournisseur
                + " cause=" + UI2ParcoursSocial.CauseDeLaPlaque(fournisseur));
            if (plaque != null) plaque.Refuse();
            Dire(UI2Capabilities.ReasonText(UI2ParcoursSocial.RaisonDeLaPlaque(fournisseur)));
        }

        void LancerLeParcoursSocial(UI2ButtonStyle plaque, string fournisseur)
        {
            // No current social routine means no backend client, which is reported to the player
            // as offline.
            var routine = UI2SocialRoutine.Courante;
            if (routine == null)
            {
                Debug.LogWarning(PrefixeDeLog + GesteTag + " social=refuse fournisseur=" + fournisseur
                    + " cause=aucun-client-backend");
                if (plaque != null) plaque.Refuse();
                Dire(UI2Auth.Phrase(UI2Auth.Motif.HorsLigne, 0, UI2Strings.CurrentLanguageCode()));
                return;
            }

            // Captured so both callbacks below can tell whether this modal opening is still the
            // same one.
            var mienne = generation;
            ArmerLAttente(true);
            Dire(null);

            Action<UI2ParcoursSocial.Verdict> rappel = (verdict) =>
            {
                // La modale a été refermée ou rouverte entre-temps.
                if (mienne != generation)
                {
                    return;
                }
                RecevoirLeVerdictSocial(verdict);
            };

            // Runs when the routine resumes a waiting flow. It only repaints the waiting block,
            // again guarded by generation.
            Action resolutionDeLaRepriseDouce = new System.Action(
                        () => {
                            if (mienne != generation)
                            {
                                return;
                            }
                            PoserLAttenteSociale();
                        }
            );

            // If the routine refuses to start, the waiting state is undone at once so the form is
            // usable again.
            if (!(IntentionSociale(mode) == "link"
                    ? routine.LancerUneLiaison(fournisseur, null, rappel, resolutionDeLaRepriseDouce)
                    : routine.Lancer(fournisseur, rappel, resolutionDeLaRepriseDouce)))
            {
                ArmerLAttente(false);
            }

            // Repaints after the launch, so the browser-waiting block appears if the routine is
            // now waiting.
            PoserLAttenteSociale();
        }

        void RecevoirLeVerdictSocial(UI2ParcoursSocial.Verdict verdict)
        {
            // The social waiting ends before anything else, on success and on failure alike.
            ArmerLAttente(false);
            PoserLAttenteSociale();

            if (verdict.Reussi)
            {
                // La suite est gardée avant que Fermer ne la vide.
                var suite = surReussite;
                // The success is announced, the modal closes, and only then does the saved
                // callback run.
                UI2ParcoursSocial.AnnoncerLaReussite(verdict);
                Fermer();
                if (suite != null) suite();
                return;
            }

            var routine = UI2SocialRoutine.Existante;
            // A pending account-transfer question is handed to the title screen instead of being
            // shown here as an error.
            if (routine != null && routine.QuestionDeCessionPosee)
            {
                RemettreLaQuestionDeCessionAuTitre(verdict);
                return;
            }

            Dire(UI2ParcoursSocial.Phrase(verdict, UI2Strings.CurrentLanguageCode()));
        }

        void RemettreLaQuestionDeCessionAuTitre(UI2ParcoursSocial.Verdict verdict)
        {
            var titre = UI2Menus.Get("UI2TitleScreen") as UI2TitleScreen;
            // Outside play mode the title screen need not be open. In play it must be open and
            // must accept the question before this modal closes.
            if (titre != null
                && (!Application.isPlaying || titre.IsOpen)
                && titre.PrendreLaQuestionDeCession())
            {
                Debug.Log(PrefixeDeLog + GesteTag + " social=cession-remise-au-titre fournisseur=" + verdict.fournisseur);
                Fermer();
                titre.PoserLaQuestionDeCession();
                return;
            }

            // Pas d'écran titre pour reprendre la question : la cession est abandonnée.
            var routine = UI2SocialRoutine.Existante;
            if (routine != null) routine.RenoncerALaCession();
            Dire(UI2ParcoursLiaison.Phrase(
                UI2ParcoursLiaison.Refus.AdresseTenueSansPreuve, verdict.fournisseur, UI2Strings.CurrentLanguageCode()));
        }

        public void JAiFiniLeSocial()
        {
            // Both buttons forward to the existing routine and do nothing when there is none.
            // Cleanup also calls AnnulerLeSocial.
            var routine = UI2SocialRoutine.Existante;
            if (routine != null) routine.JAiFini();
        }

        public void AnnulerLeSocial()
        {
            var routine = UI2SocialRoutine.Existante;
            if (routine != null) routine.Annuler();
        }

        void PoserLAttenteSociale()
        {
            var routine = UI2SocialRoutine.Existante;
            var enAttente = routine != null && routine.AttendLeNavigateur;

            if (blocAttenteSociale != null) blocAttenteSociale.gameObject.SetActive(enAttente);
            // The waiting block and the social plates never show together. The plates also stay
            // hidden in NouvelleAdresse.
            if (blocSocial != null) blocSocial.gameObject.SetActive(!enAttente && OffreLesPlaquesSociales(mode));

            // Navigation is rebuilt because the set of active selectables has just changed.
            RecoudreLaNavigation();

            if (!enAttente) return;

            var langue = UI2Strings.CurrentLanguageCode();
            if (titreAttenteSociale != null)
                titreAttenteSociale.text = UI2Strings.Resolve(
                    "ui2_connexion_sociale_attente_titre", langue, "FINISH SIGNING IN IN YOUR BROWSER");
            if (consigneAttenteSociale != null)
                consigneAttenteSociale.text = UI2Strings.Resolve(
                    "ui2_connexion_sociale_attente_consigne", langue, "We'll pick it up automatically when you come back.");
        }

        /// <summary>
        /// Fixed order: Facebook, then Google. PoserLesPlaquesSociales indexes its text list by
        /// this order.
        /// </summary>
        void PourChaquePlaqueSociale(Action<UI2ButtonStyle, TextMeshProUGUI, string> geste)
        {
            geste(plaqueFacebook, mentionFacebook, "facebook");
            geste(plaqueGoogle, mentionGoogle, "google");
        }

        void PoserLesPlaquesSociales()
        {
            // Both lists are members reused on each repaint and are cleared first so entries do
            // not pile up.
            raisonsSociales.Clear();
            textesSociaux.Clear();

            // The first pass collects every plate's text, because the second pass judges each
            // mention against the full list to decide whether it is hidden or shared.
            PourChaquePlaqueSociale((plaque, mention, fournisseur) =>
            {
                textesSociaux.Add(UI2ParcoursSocial.TexteDeLaPlaque(plaque, fournisseur));
            });

            var index = 0;
            PourChaquePlaqueSociale((plaque, mention, fournisseur) =>
            {
                var texte = textesSociaux[index];
                var masquee = UI2Auth.MentionEffaceeCarDejaDite(textesSociaux, index);
                var enCommun = UI2Auth.MentionPartagee(textesSociaux, index);
                PoserLaMentionSociale(mention, masquee ? string.Empty : texte, plaque, enCommun, masquee);

                raisonsSociales.Add(new UI2Auth.EtatDePlaqueSociale
                {
                    fournisseur = fournisseur,
                    capacite = UI2Auth.CapaciteSocialeDe(fournisseur),
                    aSaPropreMention = mention != null && !masquee && !string.IsNullOrEmpty(texte),
                    fermee = !UI2ParcoursSocial.PlaqueOuverte(fournisseur),
                    raison = texte,
                });
                // The index advances with each lambda call, matching the order of the first pass.
                index += 1;
            });

            UI2Auth.VerifierLesRaisonsSociales(raisonsSociales);
        }

        void Refuser(UI2ButtonStyle style, string capacite)
        {
            // If the capability is available again by the time of the click, nothing happens at
            // all, with no refusal and no message.
            if (UI2Capabilities.IsAvailable(capacite)) return;
            if (style != null) style.Refuse();
            Dire(UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode(capacite)));
        }

        public void Valider()
        {
            if (gesteEnCours) return;

            // The capability is checked again at submission, since it may have closed after the
            // form opened.
            if (!ModeOuvert(mode))
            {
                if (boutonValider != null) boutonValider.Refuse();
                Dire(UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode(CapaciteDuMode(mode))));
                return;
            }

            var email = champEmail != null ? champEmail.text : string.Empty;
            var mdp = champMotDePasse != null ? champMotDePasse.text : string.Empty;

            // L'appareil fait la preuve : seule l'adresse est demandée.
            if (preuveParLAppareil && mode == Mode.NouvelleAdresse)
            {
                if (!UI2Auth.EmailPlausible(email))
                {
                    if (boutonValider != null) boutonValider.Refuse();
                    Dire(UI2Auth.Phrase(UI2Auth.Motif.EmailInvalide, 0, UI2Strings.CurrentLanguageCode()));
                    return;
                }
                ArmerLAttente(true);
                Dire(string.Empty);
                adresseEnVol = email.Trim();
                UI2Auth.PoserUneAdresse(adresseEnVol, "\u0001bbb-preuve-par-l-appareil", RappelDate(generation, mode));
                return;
            }

            // The last argument is true in every mode except sign-in.
            var motif = UI2Auth.ValiderLaSaisie(email, mdp, mode != Mode.Connexion);
            // The new-password judgment runs only when basic validation passed, so the first
            // failing rule is the one shown.
            if (motif == UI2Auth.Motif.Ok && (mode == Mode.Inscription || mode == Mode.Liaison))
            {
                motif = UI2Auth.JugerUnNouveauMotDePasse(mdp);
            }
            // Recorded even when validation fails. The result callback reads it to tell a pasted
            // line break apart from a wrong password.
            saisieAvecRetour = UI2Auth.ContientUnRetourALaLigne(mdp);
            if (motif != UI2Auth.Motif.Ok)
            {
                if (boutonValider != null) boutonValider.Refuse();
                Dire(UI2Auth.Phrase(motif, 0, UI2Strings.CurrentLanguageCode()));
                return;
            }

            ArmerLAttente(true);
            Dire(string.Empty);
            // The callback is bound to the current generation and mode before the request leaves.
            var porte = RappelDate(generation, mode);
            if (mode == Mode.NouvelleAdresse)
            {
                adresseEnVol = email;
                UI2Auth.PoserUneAdresse(email, mdp, porte);
                return;
            }
            if (DemandeUnCode(mode))
            {
                // Any previous carrier is wiped before a new one takes the address and password.
                VideLePorteurEnVol();
                porteurEnVol = UI2PorteurDeLiaison.Pour(email, mdp, mode == Mode.Inscription);
                UI2Auth.DemanderLeCodeDeLiaison(porteurEnVol, porte);
                return;
            }
            UI2Auth.Connexion(email, mdp, porte);
        }

        Action<UI2Auth.Resultat> RappelDate(int mien, Mode modeDuGeste)
        {
            return resultat =>
            {
                // La modale a été refermée ou rouverte depuis : le résultat est ignoré.
                if (mien != generation)
                {
                    Debug.Log(PrefixeDeLog + GesteTag + " resultat=abandonne mode=" + modeDuGeste
                        + " cause=modale-refermee consequence=aucun-ecran-depile");
                    return;
                }

                // Disarmed before routing, so the form is usable again on failure.
                ArmerLAttente(false);
                if (!resultat.Reussi)
                {
                    // On failure the carrier and the remembered address are discarded. The player
                    // retypes, and Valider creates them again.
                    VideLePorteurEnVol();
                    adresseEnVol = null;
                    var langue = UI2Strings.CurrentLanguageCode();
                    // The paste phrase is chosen only for typed passwords in sign-in or address
                    // modes, and only when UI2Auth judges the refusal to match the line break.
                    if (!preuveParLAppareil && saisieAvecRetour
                        && (modeDuGeste == Mode.Connexion || modeDuGeste == Mode.NouvelleAdresse)
                        && UI2Auth.RefusDUnCollage(resultat, saisieAvecRetour))
                    {
                        Dire(UI2Auth.PhraseDuCollage(langue));
                    }
                    else if (modeDuGeste == Mode.NouvelleAdresse && !preuveParLAppareil
                        && string.Equals(resultat.CodeServeur, "reauthentication_required", StringComparison.Ordinal))
                    {
                        Dire(UI2ParcoursLiaison.PhraseDunePreuveExigee(true, langue));
                    }
                    else
                    {
                        Dire(UI2Auth.Phrase(resultat.motif, resultat.Secondes, langue));
                    }
                    return;
                }

                // Success routing: NouvelleAdresse goes to the address code screen, registration
                // and linking go to the proof screen, and sign-in completes directly.
                if (modeDuGeste == Mode.NouvelleAdresse)
                {
                    PasserAuCodeDeLaNouvelleAdresse();
                    return;
                }
                if (DemandeUnCode(modeDuGeste))
                {
                    PasserALaPreuve();
                    return;
                }
                Reussir();
            };
        }

        void PasserALaPreuve()
        {
            // The carrier and callback are taken out of the fields first, so this modal no longer
            // owns them once they are handed on.
            var porteur = porteurEnVol;
            porteurEnVol = null;
            var suite = surReussite;
            surReussite = null;
            var modeDuGeste = mode;

            // An empty or dead carrier restores the callback and shows an unexpected-error phrase
            // with the modal still open.
            if (porteur == null || !porteur.Vivant)
            {
                Debug.LogWarning(PrefixeDeLog + GesteTag + " preuve=impossible cause=porteur-vide mode=" + modeDuGeste);
                surReussite = suite;
                Dire(UI2Auth.Phrase(UI2Auth.Motif.Inattendu, 0, UI2Strings.CurrentLanguageCode()));
                return;
            }

            // The modal cannot close because another menu is above it. The secrets are wiped and
            // the callback kept.
            if (!Fermer())
            {
                porteur.Vider();
                surReussite = suite;
                Debug.LogWarning(PrefixeDeLog + GesteTag + " preuve=differee cause=modale-non-sommet");
                return;
            }

            // On success the code modal now owns the carrier and the callback.
            if (UI2CodeModal.OuvrirLaLiaison(porteur, suite))
            {
                Debug.Log(PrefixeDeLog + GesteTag + " preuve=ecran-de-code mode=" + modeDuGeste + " " + porteur);
                return;
            }

            // Address and flag are read before Vider wipes the carrier. Then the entry form comes
            // back with the reason the code screen is unavailable.
            var adresse = porteur.Adresse;
            var inscription = porteur.Inscription;
            porteur.Vider();
            Debug.LogWarning(PrefixeDeLog + GesteTag
                + " preuve=refusee cause=ecran-de-code-indisponible consequence=retour-a-la-saisie");
            RevenirALaSaisie(inscription, suite, adresse,
                UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode(
                    UI2Auth.CapaciteDuParcours(UI2Auth.Parcours.LiaisonAdresse))));
        }

        void PasserAuCodeDeLaNouvelleAdresse()
        {
            var adresse = adresseEnVol;
            adresseEnVol = null;
            var suite = surReussite;
            surReussite = null;
            // Captured before Fermer, because Cleanup resets the flag.
            var parLAppareil = preuveParLAppareil;

            if (!Fermer())
            {
                surReussite = suite;
                Debug.LogWarning(PrefixeDeLog + GesteTag + " pose-d-adresse=differee cause=modale-non-sommet");
                return;
            }

            if (UI2CodeModal.Ouvrir(UI2Auth.Parcours.VerificationAdresse, adresse, suite, false))
            {
                Debug.Log(PrefixeDeLog + GesteTag + " pose-d-adresse=ecran-de-code");
                return;
            }

            Debug.LogWarning(PrefixeDeLog + GesteTag
                + " pose-d-adresse=refusee cause=ecran-de-code-indisponible consequence=retour-a-la-saisie");
            // The refusal is placed on the shared instance before reopening so Poser shows it. If
            // reopening fails it is cleared, so it cannot appear on some later opening.
            var modale = UI2Menus.Get(CatalogName) as UI2LoginModal;
            if (modale != null)
            {
                modale.refusInitial = UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode(
                    UI2Auth.CapaciteDuParcours(UI2Auth.Parcours.VerificationAdresse)));
            }
            var rouverte = parLAppareil
                ? OuvrirLAdresseDuCompteDAppareil(suite, adresse)
                : Ouvrir(Mode.NouvelleAdresse, suite, adresse);
            if (!rouverte && modale != null)
            {
                modale.refusInitial = null;
            }
        }

        public static bool RevenirALaSaisie(bool inscription, Action surReussite, string adresse, string refus)
        {
            // A true flag returns to registration and a false flag to linking. Registration goes
            // back through Ouvrir's deletion guard.
            var modeDeRetour = inscription ? Mode.Inscription : Mode.Liaison;
            var modale = UI2Menus.Get(CatalogName) as UI2LoginModal;
            if (modale != null)
            {
                // An empty refusal is stored as null, so Poser shows nothing for it.
                modale.refusInitial = string.IsNullOrEmpty(refus) ? null : refus;
            }
            var ouverte = Ouvrir(modeDeRetour, surReussite, adresse);
            if (!ouverte && modale != null)
            {
                modale.refusInitial = null;
            }
            Debug.Log(PrefixeDeLog + GesteTag + " retour-a-la-saisie mode=" + modeDeRetour
                + " ouvert=" + (ouverte ? 1 : 0)
                + " refus=" + (string.IsNullOrEmpty(refus) ? 0 : 1));
            return ouverte;
        }

        void VideLePorteurEnVol()
        {
            // Wipes the carrier's secrets before dropping the reference.
            if (porteurEnVol != null)
            {
                porteurEnVol.Vider();
                porteurEnVol = null;
            }
        }

        public UI2PorteurDeLiaison PorteurEnVol
        {
            get { return porteurEnVol; }
        }

        void Reussir()
        {
            // The callback is cleared before closing. If closing fails, it is dropped, and only
            // the log records that the session stays signed in.
            var suite = surReussite;
            surReussite = null;
            Debug.Log(PrefixeDeLog + GesteTag + " resultat=ok mode=" + mode + " suite=" + (suite != null ? "armee" : "aucune"));
            if (!Fermer())
            {
                Debug.LogWarning(PrefixeDeLog + GesteTag + " suite=differee cause=modale-non-sommet"
                    + " consequence=la-session-vit-l-ecran-se-resynchronise");
                return;
            }
            if (suite != null) suite();
        }

        void ArmerLAttente(bool actif)
        {
            // The whole form stops taking input while waiting, and the button label switches
            // between the waiting and action terms for the mode.
            gesteEnCours = actif;
            if (groupeFormulaire != null) groupeFormulaire.interactable = !actif;
            if (libelleValider != null)
            {
                var langue = UI2Strings.CurrentLanguageCode();
                libelleValider.text = actif
                    ? UI2Strings.Resolve(TermeDeLAttente(mode), langue, "Connecting…")
                    : UI2Strings.Resolve(TermeDuBouton(mode), langue, "SIGN IN");
            }
        }

        public void Dire(string texte)
        {
            // Null and empty text both hide the message box. Every text is drawn in the danger
            // color, and the welcome box is always hidden.
            if (message == null) return;

            message.color = UI2Clair.DangerTexte;
            var avecTexte = !string.IsNullOrEmpty(texte);
            message.text = texte ?? string.Empty;
            (boiteMessage != null ? boiteMessage.gameObject : message.gameObject).SetActive(avecTexte);
            if (boiteArrivee != null) boiteArrivee.gameObject.SetActive(false);

            // Une erreur secoue la cartouche ; une arrivée non.
            if (avecTexte && !arriveeEnCours)
            {
                UI2Motion.Secouer(cartoucheSecouee, gameObject);
            }

            // Le message partage la rangée des liens : il les cache le temps d'être lu.
            var memeRangee = boiteMessage != null && lienBascule != null
                && boiteMessage.parent == lienBascule.transform.parent;
            var liensVisibles = !(avecTexte && memeRangee);
            if (lienBascule != null)
            {
                // Dire hides the switch link in both Liaison and NouvelleAdresse, and shows the
                // reset link only for sign-in.
                lienBascule.gameObject.SetActive(liensVisibles && mode != Mode.Liaison && mode != Mode.NouvelleAdresse);
            }
            if (lienMotDePasseOublie != null)
            {
                lienMotDePasseOublie.gameObject.SetActive(liensVisibles && mode == Mode.Connexion);
            }
            RecoudreLaNavigation();
        }

        public void DireUneArrivee(string texte)
        {
            // The flag is set only around Dire, so only the shake is suppressed.
            arriveeEnCours = true;
            Dire(texte);
            arriveeEnCours = false;

            var avecPhrase = !string.IsNullOrEmpty(texte);
            // With a welcome box, the phrase moves there and the error box that Dire just showed
            // is hidden again. Without it, the phrase stays in message, recolored.
            if (boiteArrivee != null && messageArrivee != null)
            {
                messageArrivee.text = texte ?? string.Empty;
                boiteArrivee.gameObject.SetActive(avecPhrase);
                if (boiteMessage != null) boiteMessage.gameObject.SetActive(false);
                else if (message != null) message.gameObject.SetActive(false);
            }
            else
            {
                // Sans cartouche d'arrivée, la phrase reste dans message, à l'encre normale.
                if (message != null) message.color = UI2Clair.Encre;
            }
        }

        public void RecoudreLaNavigation()
        {
            // Only active selectables are kept, in a fixed order, and duplicates are skipped.
            var entrees = new List<Selectable>();
            Ajouter(entrees, champEmail);
            Ajouter(entrees, champMotDePasse);
            Ajouter(entrees, lienBascule != null ? lienBascule.GetComponent<Selectable>() : null);
            Ajouter(entrees, boutonValider != null ? boutonValider.GetComponent<Selectable>() : null);
            Ajouter(entrees, plaqueFacebook != null ? plaqueFacebook.GetComponent<Selectable>() : null);
            Ajouter(entrees, boutonJAiFini != null ? boutonJAiFini.GetComponent<Selectable>() : null);
            Ajouter(entrees, boutonAnnulerSocial != null ? boutonAnnulerSocial.GetComponent<Selectable>() : null);
            Ajouter(entrees, promptRetour != null ? promptRetour.GetComponent<Selectable>() : null);

            for (int i = 0; i < entrees.Count; i++)
            {
                var nav = entrees[i].navigation;
                nav.mode = Navigation.Mode.Explicit;
                // Haut et bas bouclent aux deux bouts.
                nav.selectOnUp = i > 0 ? entrees[i - 1] : entrees[entrees.Count - 1];
                nav.selectOnDown = i < entrees.Count - 1 ? entrees[i + 1] : entrees[0];
                entrees[i].navigation = nav;
            }
        }

        static void Ajouter(List<Selectable> liste, Selectable entree)
        {
            // Inactive or repeated entries are left out, so navigation never lands on a hidden
            // control.
            if (entree != null && entree.gameObject.activeInHierarchy && !liste.Contains(entree))
            {
                liste.Add(entree);
            }
        }

        public bool Fermer()
        {
            // In play mode the modal closes only when it is open and on top. Outside play mode it
            // always closes the top menu. Callers use the return value to keep their state when
            // closing fails.
            if (Application.isPlaying && (!IsOpen || !IsTopMenu()))
            {
                return false;
            }
            UI2Menus.CloseTop();
            return true;
        }

        void Update()
        {
            // Cancel only acts when this modal is the open top menu.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu()) return;
            if (!ReadCancelDown()) return;
            // Le premier coup ne fait que quitter le champ en cours de saisie.
            if (Defocaliser()) return;

            FermerParLeJoueur();
        }

        public void FermerParLeJoueur()
        {
            // A pending gesture does not block closing. It is only logged.
            if (gesteEnCours)
            {
                Debug.Log(PrefixeDeLog + GesteTag + " fermeture=pendant-un-geste mode=" + mode
                    + " consequence=rappel-desarme-le-geste-reseau-se-termine-seul");
            }
            Fermer();
        }

        bool Defocaliser()
        {
            var defocalise = false;
            // Both fields are checked, so the call reports true if either one lost focus.
            if (champEmail != null && champEmail.isFocused)
            {
                champEmail.DeactivateInputField(false);
                defocalise = true;
            }
            if (champMotDePasse != null && champMotDePasse.isFocused)
            {
                champMotDePasse.DeactivateInputField(false);
                defocalise = true;
            }
            return defocalise;
        }

        public override void Cleanup()
        {
            // Bumped first, so any UI2Auth or social callback still in flight fails its generation
            // check.
            generation++;
            surReussite = null;
            emailInitial = null;
            termeMessageInitial = null;
            refusInitial = null;
            adresseEnVol = null;
            preuveParLAppareil = false;
            // Runs after the flag is reset, so the password row is shown again for the next
            // opening.
            PoserLeChampDuMotDePasse();
            VideLePorteurEnVol();
            ArmerLAttente(false);
            AnnulerLeSocial();
            // Runs after emailInitial is cleared, so the email field ends empty.
            Vider();
            base.Cleanup();
        }

        static void SetTexte(TextMeshProUGUI cible, string terme, string langue)
        {
            // A null or empty term leaves the text alone. An unresolved term falls back to the
            // current text, so the prefab's wording stays.
            if (cible != null && !string.IsNullOrEmpty(terme))
            {
                cible.text = UI2Strings.Resolve(terme, langue, cible.text);
            }
        }

        /// <summary>
        /// Scratch lists rebuilt by PoserLesPlaquesSociales on every repaint.
        /// </summary>
        readonly List<string> textesSociaux = new List<string>();
        readonly List<UI2Auth.EtatDePlaqueSociale> raisonsSociales = new List<UI2Auth.EtatDePlaqueSociale>();

        public enum Mode
        {
            Connexion = 0,
            Inscription = 1,
            Liaison = 2,
            NouvelleAdresse = 3,
        }
    }
}
