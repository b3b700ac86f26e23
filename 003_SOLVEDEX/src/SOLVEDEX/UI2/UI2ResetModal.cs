/*
 * Runs a two-step forgotten-password modal. In the request step it checks an email, asks UI2Auth
 * for a code and, on success, closes itself and passes the address, the success callback and the
 * received code challenge to UI2CodeModal. In the new-password step it checks the new password,
 * confirms it with the code and the kept challenge, then returns to the login modal. The static
 * entry points prepare the one catalogued instance through Preparer before UI2Menus opens it, and
 * Init and Poser then render the chosen step. A generation counter, raised on every prepare,
 * close, cleanup and destroy, lets late asynchronous answers see that their opening is gone; a
 * second counter drops superseded code requests.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La modale de <b>mot de passe oublié</b>, en ses deux étapes. La PREMIÈRE demande le code,
    /// puis renvoie sur la modale de code ; la SECONDE choisit le nouveau mot de passe et le
    /// confirme.
    /// </summary>
    public sealed class UI2ResetModal : UI2MenuBase
    {
        /// <summary>Le nom du catalogue — un repère pour la scène et pour les traces.</summary>
        public const string CatalogName = "UI2ResetModal";

        /// <summary>Le préfabriqué, relatif à <c>Resources</c>.</summary>
        public const string PrefabResourcePath = "UI2/Prefabs/UI2ResetModal";

        /// <summary>Le repère quand le préfabriqué ne se résout pas.</summary>
        public const string MissingTag = "UI2_MODALE_RESET_ABSENTE";

        /// <summary>
        /// Tag written at the head of the log lines produced when an opening is refused.
        /// </summary>
        public const string GesteTag = "UI2_MODALE_RESET";

        /// <summary>
        /// The flow this modal serves, the same value the code passes to UI2Auth for capability
        /// checks, code requests and confirmation.
        /// </summary>
        public const UI2Auth.Parcours Parcours = UI2Auth.Parcours.MotDePasseOublie;

        /// <summary>
        /// Demande shows a single email field. NouveauMotDePasse shows two password fields and the
        /// eye button, and puts the step trail on its second segment.
        /// </summary>
        public enum Etape
        {
            Demande,
            NouveauMotDePasse
        }

        [Header("Textes")]
        public TextMeshProUGUI titre;
        public TextMeshProUGUI sousTitre;
        public TextMeshProUGUI explication;

        [Header("Champs")]
        public TextMeshProUGUI etiquettePremier;
        public TMP_InputField champPremier;
        public TextMeshProUGUI etiquetteSecond;
        public TMP_InputField champSecond;
        /// <summary>
        /// Toggles the readability of both password fields; Poser shows it only in the new-password
        /// step.
        /// </summary>
        public UI2ButtonStyle boutonOeil;

        [Header("Boutons")]
        public UI2ButtonStyle boutonValider;
        public TextMeshProUGUI libelleValider;
        public UI2ButtonStyle promptRetour;

        /// <summary>
        /// Both fields are handed to the base class as password fields, whatever the current step.
        /// </summary>
        protected override void DeclarerLesChampsDeMotDePasse(List<TMP_InputField> champs)
        {
            champs.Add(champPremier);
            champs.Add(champSecond);
        }

        [Header("Diagnostic")]
        public TextMeshProUGUI message;
        /// <summary>
        /// When set, this box is shown or hidden in place of the message text itself.
        /// </summary>
        public RectTransform boiteMessage;
        /// <summary>
        /// Box for waiting messages; every call to Dire hides it, and DireUneAttente shows it
        /// again.
        /// </summary>
        public RectTransform boiteArrivee;
        public TextMeshProUGUI messageArrivee;
        /// <summary>
        /// The element shaken by UI2Motion when an error message appears.
        /// </summary>
        public RectTransform cartoucheSecouee;

        /// <summary>Le fil des étapes, segment par segment.</summary>
        public UI2FilDEtapes fil;

        /// <summary>La glyphe dressée en tête de la modale, selon l'étape.</summary>
        public Image glypheEnTete;
        public Sprite glypheEnTeteDemande;
        public Sprite glypheEnTeteNouveau;

        /// <summary>La glyphe du premier champ, selon l'étape.</summary>
        public Image glyphePremier;
        public Sprite glyphePremierDemande;
        public Sprite glyphePremierNouveau;

        /// <summary>
        /// Made non-interactable while a request or confirmation awaits its answer.
        /// </summary>
        public CanvasGroup groupeFormulaire;

        /// <summary>
        /// True only while DireUneAttente calls Dire, so that a waiting message does not shake the
        /// card.
        /// </summary>
        bool attenteEnCours;

        /// <summary>L'étape où l'on est (réglée par <see cref="Preparer"/>).</summary>
        Etape etape = Etape.Demande;

        /// <summary>Le code, entre l'étape un et l'étape deux.</summary>
        string code = string.Empty;

        /// <summary>L'adresse du parcours.</summary>
        string adresse = string.Empty;

        /// <summary>Les mauvaises réponses déjà faites.</summary>
        int echecs;

        /// <summary>Le chemin laissé ouvert une fois la saisie acceptée.</summary>
        Action surReussite;

        /// <summary>Une fois câblé, il l'est pour la vie.</summary>
        bool cable;

        /// <summary>Vrai de l'envoi jusqu'à ce que la réponse soit reçue.</summary>
        bool gesteEnCours;

        /// <summary>Le numéro de l'ouverture : une réponse d'une ouverture déjà fermée est reconnue.</summary>
        int generation;

        /// <summary>Le numéro de la demande la plus récente.</summary>
        int generationDeDemande;

        /// <summary>Le défi de code conservé entre la demande et la confirmation.</summary>
        UI2Auth.DefiDeCodePublic defiPublic;

        // ---- qui appelle --------------------------------------------------

        /// <summary>Vrai si la capacité permet le parcours.</summary>
        public static bool ParcoursOuvert()
        {
            // Checked when the modal opens and again on every submission, so a capability that
            // closes while the modal is up still blocks the next action.
            return UI2Capabilities.IsAvailable(UI2Auth.CapaciteDuParcours(
                UI2Auth.Parcours.MotDePasseOublie));
        }

        /// <summary>
        /// L'ouvre sur l'étape de la demande. Vrai si la modale s'ouvre ; faux si le catalogue ne la
        /// connaît pas ou si le parcours est fermé.
        /// </summary>
        public static bool OuvrirLaDemande(string adresseInitiale, Action surReussite)
        {
            // The request step starts with no code and zero failures; the email field is prefilled
            // with the given address.
            return Ouvrir(Etape.Demande, adresseInitiale, string.Empty, 0, surReussite);
        }

        /// <summary>
        /// L'ouvre sur l'étape du nouveau mot de passe. Refusé sans code.
        /// </summary>
        public static bool OuvrirLeNouveauMotDePasse(string adresse, string code, int echecsRepris,
            Action surReussite)
        {
            // A new-password step without a code is refused before the modal is touched or
            // prepared.
            if (string.IsNullOrEmpty(code))
            {
                Debug.LogWarning("[BBBUI2] " + GesteTag + " ouverture=refusee etape=NouveauMotDePasse"
                    + " cause=aucun-code consequence=aucun-ecran");
                return false;
            }
            return Ouvrir(Etape.NouveauMotDePasse, adresse, code, echecsRepris, surReussite);
        }

        /// <summary>
        /// L'ouvre sur l'étape du nouveau mot de passe avec le défi reçu, s'il est pour ce parcours
        /// et cette adresse.
        /// </summary>
        public static bool OuvrirLeNouveauMotDePasseAvecDefi(string adresse, string code,
            int echecsRepris, Action surReussite, UI2Auth.DefiDeCodePublic defi)
        {
            // A null challenge is accepted; a non-null one must belong to the forgotten-password
            // flow and to this address, or nothing opens.
            if (defi != null && !defi.EstPour(
                UI2Auth.Parcours.MotDePasseOublie, adresse))
            {
                return false;
            }
            if (!OuvrirLeNouveauMotDePasse(adresse, code, echecsRepris, surReussite))
            {
                return false;
            }
            // The open succeeded, so the catalogued instance is the one just prepared; Preparer
            // has already released any older challenge before this one is adopted.
            return ((UI2ResetModal)UI2Menus.Get(CatalogName)).ReprendreLeDefi(defi);
        }

        /// <summary>
        /// Adopts a challenge only if it matches the flow and the current address. A null challenge
        /// is accepted and clears the slot: holding A and passing null empties A, leaves defiPublic
        /// null and returns true. Passing the challenge already held returns true without emptying
        /// it.
        /// </summary>
        public bool ReprendreLeDefi(UI2Auth.DefiDeCodePublic defi)
        {
            if (defi != null && !defi.EstPour(
                UI2Auth.Parcours.MotDePasseOublie, adresse))
            {
                return false;
            }
            if (ReferenceEquals(defiPublic, defi))
            {
                return true;
            }
            // The previous challenge is emptied before being replaced, so no other holder keeps a
            // live reference to it.
            LibererLeDefi();
            defiPublic = defi;
            return true;
        }

        /// <summary>
        /// Hands the challenge to the caller without emptying it; the caller then owns it and must
        /// pass it on or empty it.
        /// </summary>
        UI2Auth.DefiDeCodePublic DetacherLeDefi()
        {
            UI2Auth.DefiDeCodePublic defi = defiPublic;
            defiPublic = null;
            return defi;
        }

        void LibererLeDefi()
        {
            if (defiPublic != null)
                defiPublic.Vider();
            defiPublic = null;
        }

        /// <summary>
        /// Wraps the caller's callback with the opening number and a fresh request number. An
        /// answer to request 1 that arrives after request 2 was sent sees demande 1 against 2: its
        /// challenge is emptied and the callback never runs. The same happens after the modal is
        /// reopened or closed.
        /// </summary>
        Action<UI2Auth.Resultat> ReceptionDeDemande(Action<UI2Auth.Resultat> fini)
        {
            int ouverture = generation;
            int demande = ++generationDeDemande;
            return delegate (UI2Auth.Resultat resultat)
            {
                if (ouverture != generation || demande != generationDeDemande)
                {
                    if (resultat.DefiDuDemandeur != null)
                        resultat.DefiDuDemandeur.Vider();
                    return;
                }
                // A successful result whose challenge belongs to another flow or address is
                // emptied and turned into an Inattendu refusal. A successful result with no
                // challenge passes this check, and the challenge held until then is released.
                if (resultat.Reussi && !ReprendreLeDefi(resultat.DefiDuDemandeur))
                {
                    if (resultat.DefiDuDemandeur != null)
                        resultat.DefiDuDemandeur.Vider();
                    resultat = UI2Auth.Resultat.Refus(
                        UI2Auth.Motif.Inattendu, 0,
                        "defi-de-code-hors-parcours");
                }
                if (fini != null)
                    fini(resultat);
            };
        }

        /// <summary>
        /// Order: capability check, instance lookup, Preparer, then the open request. Preparer runs
        /// first so that Init, called during the open, reads the new step and values.
        /// </summary>
        static bool Ouvrir(Etape etape, string adresse, string code, int echecsRepris,
            Action surReussite)
        {
            if (!ParcoursOuvert())
            {
                Debug.Log("[BBBUI2] " + GesteTag + " ouverture=refusee etape=" + etape
                    + " cause=capacite-fermee consequence=aucun-ecran-de-reset");
                return false;
            }

            UI2ResetModal modale = UI2Menus.Get(CatalogName) as UI2ResetModal;
            if (modale == null)
            {
                Debug.LogWarning("[BBBUI2] " + MissingTag + " etape=" + etape
                    + " connus=" + UI2Menus.Count
                    + " consequence=aucun-ecran-donc-le-compte-reste-perdu");
                return false;
            }

            modale.Preparer(etape, adresse, code, echecsRepris, surReussite);
            bool ouvert = UI2Menus.OpenModal(CatalogName);
            // Counts as a failure only if OpenModal returned false and the modal is not already
            // open. Preparing again with a null callback drops the caller's callback and raises
            // the generation.
            if (!ouvert && !modale.IsOpen)
            {
                modale.Preparer(etape, adresse, code, echecsRepris, null);
                return false;
            }
            // These also run here, so a modal that was already open shows the newly prepared step
            // and address.
            modale.Vider();
            modale.Poser();
            return true;
        }

        /// <summary>
        /// Prépare ce que <see cref="Init"/> lira, <b>avant</b> l'ouverture.
        /// </summary>
        public void Preparer(Etape etape, string adresse, string code, int echecsRepris,
            Action surReussite)
        {
            this.etape = etape;
            // The address is trimmed, and a whitespace-only or null address becomes empty. A
            // negative failure count is clamped: -2 becomes 0.
            this.adresse = string.IsNullOrWhiteSpace(adresse) ? string.Empty : adresse.Trim();
            this.code = code ?? string.Empty;
            echecs = Mathf.Max(0, echecsRepris);
            this.surReussite = surReussite;
            // Raising the generation makes any answer still in flight from an earlier opening
            // recognise itself as stale.
            generation++;
            LibererLeDefi();
        }

        protected override void OnSetup()
        {
            base.OnSetup();
            // Both OnSetup and Init call this; the cable flag keeps the listeners from being added
            // twice.
            CablerUneFois();
        }

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            Vider();
            Poser();
        }

        void CablerUneFois()
        {
            if (cable)
                return;
            cable = true;
            // The buttons run Valider, FermerParLeJoueur and BasculerLaVisibilite; pressing submit
            // in either field also runs Valider.
            Cabler(boutonValider, Valider);
            Cabler(promptRetour, FermerParLeJoueur);
            Cabler(boutonOeil, BasculerLaVisibilite);
            if (champPremier != null)
                champPremier.onSubmit.AddListener(UI2MenuBase.EnSaisieSeulement(champPremier, Valider, false));
            if (champSecond != null)
                champSecond.onSubmit.AddListener(UI2MenuBase.EnSaisieSeulement(champSecond, Valider, false));
        }

        static void Cabler(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            // A missing style or a style without a Button is skipped without error.
            Button bouton = style != null ? style.GetComponent<Button>() : null;
            if (bouton != null)
                bouton.onClick.AddListener(action);
        }

        // ---- champs -------------------------------------------------------

        /// <summary>Un champ repart toujours masqué.</summary>
        public void Vider()
        {
            if (champPremier != null)
                champPremier.text = (etape == Etape.Demande) ? adresse : string.Empty;
            if (champSecond != null)
                champSecond.text = string.Empty;
            Masquer();
            Dire(string.Empty);
        }

        void Masquer()
        {
            // In the request step the first field takes email input; in the second step it is a
            // masked password like the second field.
            PoserLeType(champPremier, etape == Etape.NouveauMotDePasse
                ? TMP_InputField.ContentType.Password : TMP_InputField.ContentType.EmailAddress);
            PoserLeType(champSecond, TMP_InputField.ContentType.Password);
        }

        static void PoserLeType(TMP_InputField champ, TMP_InputField.ContentType type)
        {
            if (champ == null)
                return;
            champ.contentType = type;
            champ.ForceLabelUpdate();
        }

        // ---- rendu --------------------------------------------------------

        public void Poser()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            // Every label, sprite and visibility below is chosen from this one flag.
            bool seconde = etape == Etape.NouveauMotDePasse;

            SetTexte(titre, seconde ? "ui2_reset_titre_nouveau" : "ui2_reset_titre_demande", langue);
            SetTexte(sousTitre, seconde ? "ui2_reset_soustitre_nouveau" : "ui2_reset_soustitre_demande", langue);

            if (fil != null)
                fil.Poser(seconde ? 1 : 0);
            // A header or field sprite changes only when the image and both step sprites are all
            // assigned.
            if (glypheEnTete != null && glypheEnTeteDemande != null && glypheEnTeteNouveau != null)
                glypheEnTete.sprite = seconde ? glypheEnTeteNouveau : glypheEnTeteDemande;
            if (glyphePremier != null && glyphePremierDemande != null && glyphePremierNouveau != null)
                glyphePremier.sprite = seconde ? glyphePremierNouveau : glyphePremierDemande;

            SetTexte(explication, seconde ? "ui2_auth_echec_mot_de_passe" : "ui2_reset_note_demande", langue);
            SetTexte(etiquettePremier, seconde ? "ui2_reset_champ_nouveau" : "ui2_login_champ_email", langue);
            SetTexte(etiquetteSecond, "ui2_reset_champ_confirmation", langue);
            // In the second step the placeholder term is empty, and the effacer flag clears the
            // placeholder instead of leaving the email example in place.
            SetTexte(SubstitutionDe(champPremier), seconde ? string.Empty : "ui2_login_exemple_email", langue, seconde);

            // The second field, its label and the eye button exist only in the new-password step.
            if (champSecond != null)
                champSecond.gameObject.SetActive(seconde);
            if (etiquetteSecond != null)
                etiquetteSecond.gameObject.SetActive(seconde);
            if (boutonOeil != null)
                boutonOeil.gameObject.SetActive(seconde);

            Masquer();
            // Resets the busy state, the form's interactivity and the button label for the current
            // step.
            ArmerLAttente(false);
            // Runs after the step's objects are switched on or off, because navigation only links
            // objects active in the hierarchy.
            RecoudreLaNavigation();
            PoserLeFocusInitial();

            // Only the code's length and whether an address is present are logged, never their
            // values.
            Debug.Log("[BBBUI2] UI2_MODALE_RESET ouverte etape=" + etape
                + " adresse=" + (string.IsNullOrEmpty(adresse) ? "absente" : "reprise")
                + " code=" + code.Length + "-chiffres"
                + " echecs=" + echecs
                + " capacite=" + UI2Capabilities.GetState(UI2Auth.CapaciteDuParcours(UI2Auth.Parcours.MotDePasseOublie)));
        }

        /// <summary>Le focus initial va au premier champ.</summary>
        public void PoserLeFocusInitial()
        {
            initialSelection = champPremier != null ? champPremier.gameObject : null;
        }

        /// <summary>
        /// Bascule la lisibilité des deux champs de mot de passe, seulement à l'étape du nouveau mot de passe.
        /// </summary>
        public void BasculerLaVisibilite()
        {
            // In the request step the first field holds the email, so the toggle does nothing.
            if (etape != Etape.NouveauMotDePasse)
                return;
            // Both fields follow the first: if it is masked, both become Standard, otherwise both
            // become Password. With no first field, both become Password.
            TMP_InputField.ContentType suivant =
                champPremier != null && champPremier.contentType == TMP_InputField.ContentType.Password
                    ? TMP_InputField.ContentType.Standard
                    : TMP_InputField.ContentType.Password;
            PoserLeType(champPremier, suivant);
            PoserLeType(champSecond, suivant);
        }

        // ---- un geste -----------------------------------------------------

        public void Valider()
        {
            // Ignored while a request or confirmation awaits its answer, so a second click or
            // submit sends nothing.
            if (gesteEnCours)
                return;
            if (!ParcoursOuvert())
            {
                // With the capability closed, the button plays its refusal and the reason text for
                // the capability is shown.
                if (boutonValider != null)
                    boutonValider.Refuse();
                Dire(UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode(
                    UI2Auth.CapaciteDuParcours(UI2Auth.Parcours.MotDePasseOublie))));
                return;
            }
            if (etape == Etape.NouveauMotDePasse)
                ValiderLeNouveauMotDePasse();
            else
                ValiderLaDemande();
        }

        void ValiderLaDemande()
        {
            string courriel = champPremier != null ? champPremier.text : string.Empty;
            // An implausible email is refused locally; nothing is sent.
            if (!UI2Auth.EmailPlausible(courriel))
            {
                Refuser(UI2Auth.Motif.EmailInvalide);
                return;
            }
            adresse = courriel.Trim();
            // A challenge kept for another address no longer applies and is released before the
            // new request.
            if (defiPublic != null && !defiPublic.EstPour(
                UI2Auth.Parcours.MotDePasseOublie, adresse))
                LibererLeDefi();

            ArmerLAttente(true);
            Dire(string.Empty);
            int mien = generation;
            UI2Auth.DemanderUnCode(UI2Auth.Parcours.MotDePasseOublie, adresse,
                ReceptionDeDemande(resultat =>
                {
                    if (mien != generation)
                    {
                        Debug.Log("[BBBUI2] UI2_MODALE_RESET resultat=abandonne etape=Demande"
                            + " cause=modale-refermee consequence=aucun-ecran-depile");
                        return;
                    }
                    ArmerLAttente(false);
                    if (!resultat.Reussi)
                    {
                        Dire(UI2Auth.Phrase(resultat.motif, resultat.Secondes,
                            UI2Strings.CurrentLanguageCode()));
                        return;
                    }
                    DemandeAcceptee();
                }));
        }

        /// <summary>
        /// La demande a réussi : on ouvre l'écran de code, ou à défaut la modale de connexion.
        /// </summary>
        void DemandeAcceptee()
        {
            // The callback, address and challenge are taken out before Fermer, because Fermer
            // raises the generation and empties the held challenge; detaching keeps the challenge
            // alive for the code screen.
            Action pont = surReussite;
            string adresseRepise = adresse;
            UI2Auth.DefiDeCodePublic defi = DetacherLeDefi();
            surReussite = null;
            Debug.Log("[BBBUI2] UI2_MODALE_RESET demande=acceptee suite=ecran-de-code"
                + " consequence=aucune-affirmation-d-existence-de-compte");
            // If the modal is not on top, nothing closes; the callback and challenge are put back
            // so a later attempt still has them.
            if (!Fermer())
            {
                Debug.LogWarning("[BBBUI2] UI2_MODALE_RESET suite=differee cause=modale-non-sommet");
                surReussite = pont;
                defiPublic = defi;
                return;
            }
            if (UI2CodeModal.OuvrirAvecDefi(UI2Auth.Parcours.MotDePasseOublie, adresseRepise,
                pont, defi))
            {
                return;
            }
            // The code screen did not take the challenge, so it is emptied here before falling
            // back to the login modal with the same callback and address.
            if (defi != null)
                defi.Vider();
            Debug.LogWarning("[BBBUI2] UI2_MODALE_RESET suite=refusee"
                + " cause=ecran-de-code-indisponible consequence=retour-connexion");
            UI2LoginModal.Ouvrir(UI2LoginModal.Mode.Connexion, pont, adresseRepise, null, false);
        }

        void ValiderLeNouveauMotDePasse()
        {
            string premier = champPremier != null ? champPremier.text : string.Empty;
            string second = champSecond != null ? champSecond.text : string.Empty;
            // Only the first field is judged. The second must then match it ordinally, so "Abc1"
            // and "abc1" are different.
            UI2Auth.Motif motif = UI2Auth.JugerUnNouveauMotDePasse(premier);
            if (motif != UI2Auth.Motif.Ok)
            {
                Refuser(motif);
                return;
            }
            if (!string.Equals(premier, second, StringComparison.Ordinal))
            {
                if (boutonValider != null)
                    boutonValider.Refuse();
                Dire(UI2Strings.Resolve("ui2_reset_differents",
                    UI2Strings.CurrentLanguageCode(), "The two passwords don't match."));
                return;
            }

            ArmerLAttente(true);
            Dire(string.Empty);
            // The generation and address are captured so a late answer can tell whether this
            // opening still exists and which address it concerned.
            int mien = generation;
            string adresseDuGeste = adresse;
            // The held challenge is passed without being detached; the modal keeps owning it and
            // releases it on close.
            UI2Auth.ConfirmerUnCodeAvecDefi(
                UI2Auth.Parcours.MotDePasseOublie, adresse, code, premier, defiPublic,
                resultat => RecevoirLaConfirmation(mien, adresseDuGeste, resultat));
        }

        /// <summary>
        /// Une réponse arrivée après la fermeture de la modale : un succès tardif renvoie tout de
        /// même sur la connexion, un échec tardif est seulement tracé.
        /// </summary>
        void RecevoirLaConfirmation(int mien, string adresseDuGeste, UI2Auth.Resultat resultat)
        {
            // A stale success still leads the player to login; a stale failure is only logged.
            if (mien != generation)
            {
                if (resultat.Reussi)
                    RecupererUnSuccesTardif(adresseDuGeste);
                else
                    Debug.Log("[BBBUI2] UI2_MODALE_RESET resultat=abandonne etape=NouveauMotDePasse"
                        + " cause=modale-refermee consequence=aucun-ecran-depile");
                return;
            }

            ArmerLAttente(false);
            if (!resultat.Reussi)
            {
                EchouerLaConfirmation(resultat);
                return;
            }
            Reussir();
        }

        /// <summary>
        /// Le mot de passe est changé alors que la modale est déjà fermée : on rouvre la connexion
        /// avec l'adresse du parcours.
        /// </summary>
        static void RecupererUnSuccesTardif(string adresseDuParcours)
        {
            // Static and reads no modal state, since the modal has already closed. Login opens
            // without a callback, prefilled with the address and the "ui2_reset_change" message.
            bool repris = UI2LoginModal.Ouvrir(UI2LoginModal.Mode.Connexion, null,
                adresseDuParcours, "ui2_reset_change", false);
            Debug.LogWarning("[BBBUI2] UI2_MODALE_RESET resultat=ok-tardif"
                + " etape=NouveauMotDePasse"
                + " cause=modale-refermee"
                + " sessions=revoquees-par-le-serveur"
                + " suite=" + (repris ? "connexion-prerempli" : "AUCUNE-le-succes-est-muet"));
        }

        void EchouerLaConfirmation(UI2Auth.Resultat resultat)
        {
            // Any refusal other than a wrong code leaves the inputs and the code in place, so the
            // player can try again here.
            if (resultat.motif != UI2Auth.Motif.CodeRefuse)
            {
                Dire(UI2Auth.Phrase(resultat.motif, resultat.Secondes,
                    UI2Strings.CurrentLanguageCode()));
                Debug.Log("[BBBUI2] UI2_MODALE_RESET refus=" + resultat.motif
                    + " etape=NouveauMotDePasse consequence=saisie-intacte-code-vivant");
                return;
            }

            // Une mauvaise réponse : on rend le joueur à l'écran de code, avec un échec de plus.
            int echecs = this.echecs + 1;
            Action pont = surReussite;
            string adresseRepise = adresse;
            UI2Auth.DefiDeCodePublic defi = DetacherLeDefi();
            surReussite = null;
            Debug.Log("[BBBUI2] UI2_MODALE_RESET refus=CodeRefuse echecs=" + echecs
                + " consequence=retour-ecran-de-code");
            // When the modal cannot close, it keeps the callback, the challenge and the new count,
            // and shows the wrong-code message.
            if (!Fermer())
            {
                Debug.LogWarning("[BBBUI2] UI2_MODALE_RESET retour=differe cause=modale-non-sommet");
                surReussite = pont;
                defiPublic = defi;
                this.echecs = echecs;
                Dire(UI2Auth.Phrase(UI2Auth.Motif.CodeRefuse, 0, UI2Strings.CurrentLanguageCode()));
                return;
            }
            // The code screen reopens with the new count, the wrong-code reason and the challenge;
            // if it cannot, the challenge is emptied and login opens instead.
            if (UI2CodeModal.RouvrirAvecDefi(UI2Auth.Parcours.MotDePasseOublie,
                adresseRepise, pont, echecs, UI2Auth.Motif.CodeRefuse, defi))
            {
                return;
            }
            if (defi != null)
                defi.Vider();
            Debug.LogWarning("[BBBUI2] UI2_MODALE_RESET retour=refuse"
                + " cause=ecran-de-code-indisponible consequence=retour-connexion");
            UI2LoginModal.Ouvrir(UI2LoginModal.Mode.Connexion, pont, adresseRepise, null, false);
        }

        void Reussir()
        {
            Action pont = surReussite;
            string adresseRepise = adresse;
            surReussite = null;
            Debug.Log("[BBBUI2] UI2_MODALE_RESET resultat=ok etape=NouveauMotDePasse"
                + " sessions=revoquees-par-le-serveur suite=connexion");
            // If the modal is not on top, it stays open and only a warning is logged.
            if (!Fermer())
            {
                Debug.LogWarning("[BBBUI2] UI2_MODALE_RESET suite=differee cause=modale-non-sommet");
                return;
            }
            // If login cannot open, the caller's callback runs directly, so success is still
            // reported.
            if (!UI2LoginModal.Ouvrir(UI2LoginModal.Mode.Connexion, pont, adresseRepise, "ui2_reset_change", false)
                && pont != null)
            {
                pont();
            }
        }

        /// <summary>
        /// Used for local checks, so no waiting time is given to the message.
        /// </summary>
        void Refuser(UI2Auth.Motif motif)
        {
            if (boutonValider != null)
                boutonValider.Refuse();
            Dire(UI2Auth.Phrase(motif, 0, UI2Strings.CurrentLanguageCode()));
        }

        void ArmerLAttente(bool actif)
        {
            // gesteEnCours is set before the back prompt is updated, because FermetureBloquee
            // reads it.
            gesteEnCours = actif;
            if (groupeFormulaire != null)
                groupeFormulaire.interactable = !actif;
            if (libelleValider != null)
            {
                string langue = UI2Strings.CurrentLanguageCode();
                // While waiting the label reads the sending term; otherwise it reads the current
                // step's button term.
                libelleValider.text = actif
                    ? UI2Strings.Resolve("ui2_reset_en_cours", langue, "Sending…")
                    : UI2Strings.Resolve(TermeDuBouton(etape), langue, "SEND THE CODE");
            }
            if (boutonValider != null)
                boutonValider.SetUsable(!actif);
            // The back prompt is unusable only while a new-password confirmation waits; during an
            // email request the player can still close the modal.
            if (promptRetour != null)
                promptRetour.SetUsable(!FermetureBloquee);
        }

        /// <summary>Le terme du bouton Valider, selon l'étape.</summary>
        public static string TermeDuBouton(Etape etape)
        {
            // Any step other than NouveauMotDePasse uses the request term.
            if (etape != Etape.NouveauMotDePasse)
                return "ui2_reset_cta_demande";
            return "ui2_reset_cta_nouveau";
        }

        public Etape EtapeCourante
        {
            get { return etape; }
        }

        public bool GesteEnCours
        {
            get { return gesteEnCours; }
        }

        /// <summary>Vrai entre l'envoi de la confirmation et sa réponse.</summary>
        public bool FermetureBloquee
        {
            get
            {
                // During the email request the modal may close; its answer is then dropped through
                // the generation check.
                return gesteEnCours && etape == Etape.NouveauMotDePasse;
            }
        }

        public int Echecs
        {
            get { return echecs; }
        }

        public string Adresse
        {
            get { return adresse; }
        }

        // ---- diagnostic ---------------------------------------------------

        public void Dire(string texte)
        {
            if (message == null)
                return;
            // Every message starts in the danger colour; DireUneAttente switches it to normal ink
            // afterwards.
            message.color = UI2Clair.DangerTexte;
            bool atteste = !string.IsNullOrEmpty(texte);
            message.text = texte ?? string.Empty;
            (boiteMessage != null ? boiteMessage.gameObject : message.gameObject).SetActive(atteste);
            if (boiteArrivee != null)
                boiteArrivee.gameObject.SetActive(false);
            // Pas de secousse pour un message d'attente.
            if (atteste && !attenteEnCours)
                UI2Motion.Secouer(cartoucheSecouee, gameObject);
            // The explanation is hidden while a message shows and returns when the message is
            // cleared; the check skips a SetActive call that would change nothing.
            if (explication != null && explication.gameObject.activeSelf == atteste)
                explication.gameObject.SetActive(!atteste);
        }

        /// <summary>
        /// Un message d'attente, montré dans la boîte d'arrivée si elle existe, sinon dans le
        /// message ordinaire à l'encre normale.
        /// </summary>
        void DireUneAttente(string texte)
        {
            // The flag is raised only for the inner Dire call, so the shake is skipped without
            // changing any other call to Dire.
            attenteEnCours = true;
            Dire(texte);
            attenteEnCours = false;

            bool atteste = !string.IsNullOrEmpty(texte);
            // With an arrival box and its text both assigned, the waiting text moves there and the
            // ordinary message is hidden again; otherwise it stays in the ordinary message with
            // normal ink.
            if (boiteArrivee != null && messageArrivee != null)
            {
                messageArrivee.text = texte ?? string.Empty;
                boiteArrivee.gameObject.SetActive(atteste);
                if (boiteMessage != null)
                    boiteMessage.gameObject.SetActive(false);
                else if (message != null)
                    message.gameObject.SetActive(false);
            }
            else if (message != null)
            {
                message.color = UI2Clair.Encre;
            }
        }

        public void RecoudreLaNavigation()
        {
            // Only active selectables enter the cycle, in the order first field, second field,
            // validate, back.
            List<Selectable> ordre = new List<Selectable>();
            Ajouter(ordre, champPremier);
            Ajouter(ordre, champSecond);
            Ajouter(ordre, Sel(boutonValider));
            Ajouter(ordre, Sel(promptRetour));
            for (int i = 0; i < ordre.Count; i++)
            {
                Navigation nav = ordre[i].navigation;
                nav.mode = Navigation.Mode.Explicit;
                // Up and down wrap around: with the second field hidden, up from the first field
                // leads to the back prompt and down from back leads to the first field. A single
                // entry points to itself; an empty list skips the loop.
                nav.selectOnUp = i > 0 ? ordre[i - 1] : ordre[ordre.Count - 1];
                nav.selectOnDown = i < ordre.Count - 1 ? ordre[i + 1] : ordre[0];
                ordre[i].navigation = nav;
            }
            Selectable oeil = Sel(boutonOeil);
            // With no active eye button, any link from the first field to the right is removed so
            // navigation cannot land on a hidden button.
            if (oeil == null || !oeil.gameObject.activeInHierarchy || champPremier == null)
            {
                if (champPremier != null)
                {
                    Navigation nav = champPremier.navigation;
                    nav.selectOnRight = null;
                    champPremier.navigation = nav;
                }
                return;
            }
            Navigation n = oeil.navigation;
            n.mode = Navigation.Mode.Explicit;
            n.selectOnLeft = champPremier;
            n.selectOnRight = champPremier;
            n.selectOnUp = champPremier;
            // Down from the eye goes to the second field when it is active, otherwise to the
            // validate button.
            n.selectOnDown = champSecond != null && champSecond.gameObject.activeInHierarchy
                ? champSecond : Sel(boutonValider);
            oeil.navigation = n;
            Navigation nc = champPremier.navigation;
            nc.selectOnRight = oeil;
            champPremier.navigation = nc;
        }

        static Selectable Sel(Component c)
        {
            return c != null ? c.GetComponent<Selectable>() : null;
        }

        static void Ajouter(List<Selectable> liste, Selectable entree)
        {
            // Inactive and duplicate entries are left out, so hidden fields never enter the cycle.
            if (entree != null && entree.gameObject.activeInHierarchy && !liste.Contains(entree))
                liste.Add(entree);
        }

        // ---- fermeture ----------------------------------------------------

        /// <summary>Ferme la modale si elle est au sommet.</summary>
        /// <remarks>Vrai si la modale a bien été fermée.</remarks>
        public bool Fermer()
        {
            // Outside play mode the open and top checks are skipped, and the close always goes
            // ahead.
            if (Application.isPlaying)
            {
                // Une fermeture hors sommet est ignorée.
                if (!IsOpen || !IsTopMenu())
                    return false;
            }
            // The generation is raised and the challenge released before CloseTop, so answers
            // still in flight for this opening are dropped.
            generation++;
            LibererLeDefi();
            UI2Menus.CloseTop();
            return true;
        }

        void Update()
        {
            if (!Application.isPlaying || !IsOpen || !IsTopMenu())
                return;
            if (!UI2MenuBase.ReadCancelDown())
                return;
            // A cancel press while a field has focus only leaves the field; a second press closes
            // the modal.
            if (Defocaliser())
                return;
            FermerParLeJoueur();
        }

        /// <summary>
        /// La porte du joueur, refusée tant que la confirmation du nouveau mot de passe attend sa réponse.
        /// </summary>
        public void FermerParLeJoueur()
        {
            // During a new-password confirmation the close is refused with a waiting message, so
            // the answer always reaches an open modal.
            if (FermetureBloquee)
            {
                if (promptRetour != null)
                    promptRetour.Refuse();
                DireUneAttente(UI2Strings.Resolve("ui2_reset_attendre_la_reponse",
                    UI2Strings.CurrentLanguageCode(),
                    "Hold on — the answer is on its way."));
                Debug.Log("[BBBUI2] UI2_MODALE_RESET fermeture=refusee etape=" + etape
                    + " cause=confirmation-en-vol consequence=le-204-ne-peut-plus-se-perdre");
                return;
            }
            // Closing during an email request is allowed; the raised generation leaves the pending
            // answer without effect.
            if (gesteEnCours)
            {
                Debug.Log("[BBBUI2] UI2_MODALE_RESET fermeture=pendant-un-geste etape=" + etape
                    + " consequence=rappel-desarme");
            }
            Fermer();
        }

        /// <summary>
        /// Quitter un champ focalisé avant de fermer : la première pression relève le focus, pas la modale.
        /// </summary>
        bool Defocaliser()
        {
            bool focalise = false;
            // Both fields are checked, so whichever one has focus is left.
            if (champPremier != null && champPremier.isFocused)
            {
                champPremier.DeactivateInputField();
                focalise = true;
            }
            if (champSecond != null && champSecond.isFocused)
            {
                champSecond.DeactivateInputField();
                focalise = true;
            }
            return focalise;
        }

        // ---- rappel -------------------------------------------------------

        public override void Cleanup()
        {
            // Resets the generation, challenge, callback, code, address and failures before the
            // busy state and fields, so Vider then sees empty values; the base cleanup runs last.
            generation++;
            LibererLeDefi();
            surReussite = null;
            code = string.Empty;
            adresse = string.Empty;
            echecs = 0;
            ArmerLAttente(false);
            Vider();
            base.Cleanup();
        }

        protected override void OnDestroy()
        {
            // Raising the generation here keeps answers that arrive after destruction from acting
            // on this instance.
            generation++;
            LibererLeDefi();
            base.OnDestroy();
        }

        // ---- aides --------------------------------------------------------

        static void SetTexte(TextMeshProUGUI cible, string terme, string langue)
        {
            SetTexte(cible, terme, langue, false);
        }

        static void SetTexte(TextMeshProUGUI cible, string terme, string langue, bool effacer)
        {
            if (cible == null)
                return;
            // An empty term leaves the text unchanged unless effacer asks for it to be cleared.
            if (string.IsNullOrEmpty(terme))
            {
                if (effacer)
                    cible.text = string.Empty;
                return;
            }
            // The current text is passed to UI2Strings.Resolve as its fallback argument.
            cible.text = UI2Strings.Resolve(terme, langue, cible.text);
        }

        /// <summary>Le texte de substitution du champ.</summary>
        public static TextMeshProUGUI SubstitutionDe(TMP_InputField champ)
        {
            // Returns null when there is no field or its placeholder is not a TextMeshProUGUI;
            // SetTexte then does nothing.
            return champ != null ? champ.placeholder as TextMeshProUGUI : null;
        }
    }
}
