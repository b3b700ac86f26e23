/*
 * Shows a single alert modal with a title, a message, a header icon and an optional collapsible
 * details line. The static Annoncer* methods find the modal through UI2Menus, store the request
 * with one of the Preparer* methods, then open it; Poser turns that stored state into labels,
 * visibility and sprites. Because the request lives in private fields on the one modal instance,
 * the Preparer* call must come before Poser, and any extra field such as the requested icon must
 * be set after Preparer*, since Preparer* clears it. Closing goes through UI2Menus.CloseTop, and
 * Cleanup drops the reason, diagnostic, literal text and icon.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    // La modale d'alerte : un titre, un message et un motif.
    //
    // Le motif est DEROULABLE : la • ouvre une boite qui DIT lequel.
    //
    // Le message peut etre un TERME (UI2Strings) ou un TEXTE LITTERAL.
    // On ferme la modale en la deposant (CloseTop).
    public sealed class UI2AlertModal : UI2MenuBase
    {
        /// <summary>
        /// Key used with UI2Menus.Get and UI2Menus.OpenModal to find and open this modal.
        /// </summary>
        public const string CatalogName = "UI2AlertModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2AlertModal";

        /// <summary>
        /// Markers that prefix the log lines written when the modal is missing, when it is shown
        /// and when the details are toggled.
        /// </summary>
        public const string MissingTag = "UI2_MODALE_ALERTE_ABSENTE";
        public const string OuvertureTag = "UI2_MODALE_ALERTE";
        public const string DetailsTag = "UI2_MODALE_ALERTE_DETAILS";

        /// <summary>
        /// Every scene reference below may be null, and each use checks for null first, so a prefab
        /// without one of these parts still shows the rest.
        /// </summary>
        public TextMeshProUGUI titre;
        public TextMeshProUGUI message;
        public UI2ButtonStyle boutonOk;
        public UI2ButtonStyle lienDetails;
        public TextMeshProUGUI details;
        public GameObject boiteDetails;
        public GameObject tuileDetails;
        public Image chevron;
        public Sprite chevronFerme;
        public Sprite chevronOuvert;

        // Le picto d'en-tete et l'indicateur de repli sont des SPRITES.
        // Un ecran attache une entree par nom de picto ; un nom sans entree ou
        // un sprite absent garde le sprite de repli.
        public Image glypheDEnTete;
        public Sprite glypheDeRepli;
        public string[] nomsDesGlyphes;
        public Sprite[] glyphesParRaison;

        /// <summary>
        /// Fallback icon name, returned for an empty or unrecognised reason code.
        /// </summary>
        public const string GlypheDeRepli = "Warning";
        public const string GlypheDeReussite = "CheckCircle";
        public const string GlypheDInformation = "Info";

        /// <summary>
        /// Request state set by Preparer*: a literal message takes precedence over the message term
        /// in Poser, and codeDeRaison drives the details line, the icon and the PreciserLAnnonce
        /// guard.
        /// </summary>
        private string termeTitreDemande;
        private string termeMessageDemande;
        private string messageLitteral;
        private string codeDeRaison;
        private string glypheDemande;
        private string codeDiagnostic;
        private bool detailsOuverts;
        /// <summary>
        /// Guards CablerUneFois, because both OnSetup and Init call it and listeners would
        /// otherwise be added twice.
        /// </summary>
        private bool cable;

        // Sans motif, ou quand le message litteral est deja le texte du motif,
        // la ligne est MASQUEE — jamais affichee en double.
        public bool ADesDetails
        {
            get
            {
                // With no reason code there is nothing to explain, so the link, box and tile are
                // hidden.
                if (string.IsNullOrEmpty(codeDeRaison)) return false;
                // For example, with reason "online_timeout" and a literal message equal to
                // ReasonText("online_timeout"), this returns false. Adding a diagnostic code
                // appends "\n" plus the code, so the texts differ and the details line comes back.
                return string.IsNullOrEmpty(messageLitteral)
                    || !string.Equals(messageLitteral, TexteDesDetails(), System.StringComparison.Ordinal);
            }
        }
        public bool DetailsOuverts { get { return detailsOuverts; } }

        // Annonce une alerte « normale » : titre et message sont des termes.
        public static bool Annoncer(string termeTitre, string termeMessage, string codeRaison)
        {
            // The cast returns null both when no entry is registered under this name and when the
            // entry is not an alert modal, and both cases lead to the warning.
            UI2AlertModal modale = UI2Menus.Get(CatalogName) as UI2AlertModal;
            if (modale == null)
            {
                Debug.LogWarning("[BBBUI2] " + MissingTag + " titre=" + termeTitre + " raison=" + codeRaison
                    + " consequence=alerte-invisible-donc-journalisee-ici");
                return false;
            }
            // Preparer also clears any literal text, diagnostic and icon left over from an earlier
            // alert.
            modale.Preparer(termeTitre, termeMessage, codeRaison);
            if (UI2Menus.OpenModal(CatalogName))
            {
                return true;
            }
            // When opening fails, the request is wiped so a later Poser does not show this alert's
            // text.
            modale.Preparer(null, null, null);
            return false;
        }

        // Variante TEXTE LITTERAL : pour un texte que seule l'appli connait.
        public static bool AnnoncerTexte(string termeTitre, string texteMessage, string codeRaison)
        {
            return AnnoncerTexte(termeTitre, texteMessage, codeRaison, null);
        }

        // La meme, avec le picto du cas. null → picto du code de raison.
        public static bool AnnoncerTexte(string termeTitre, string texteMessage, string codeRaison, string glyphe)
        {
            UI2AlertModal modale = UI2Menus.Get(CatalogName) as UI2AlertModal;
            if (modale == null)
            {
                Debug.LogWarning("[BBBUI2] " + MissingTag + " titre=" + termeTitre + " raison=" + codeRaison
                    + " message=" + texteMessage + " consequence=alerte-invisible-donc-journalisee-ici");
                return false;
            }
            // PreparerTexte resets glypheDemande to null, which is why the assignment on the next
            // line has to follow it.
            modale.PreparerTexte(termeTitre, texteMessage, codeRaison);
            modale.glypheDemande = glyphe; // Preparer*() efface l'etat : apres, jamais avant
            if (UI2Menus.OpenModal(CatalogName))
            {
                return true;
            }
            modale.Preparer(null, null, null);
            return false;
        }

        // Variante DIAGNOSTIC : le code technique s'ajoute au detail du motif.
        public static bool AnnoncerTexteAvecDiagnostic(string termeTitre, string texteMessage, string codeRaison, string codeTechnique)
        {
            UI2AlertModal modale = UI2Menus.Get(CatalogName) as UI2AlertModal;
            if (modale == null)
            {
                Debug.LogWarning("[BBBUI2] " + MissingTag + " titre=" + termeTitre + " raison=" + codeRaison
                    + " diagnostic=" + codeTechnique + " message=" + texteMessage
                    + " consequence=alerte-invisible-donc-journalisee-ici");
                return false;
            }
            // The reason code still decides the icon, because this variant leaves glypheDemande
            // null.
            modale.PreparerTexteAvecDiagnostic(termeTitre, texteMessage, codeRaison, codeTechnique);
            if (UI2Menus.OpenModal(CatalogName))
            {
                return true;
            }
            modale.Preparer(null, null, null);
            return false;
        }

        // Corrige le message de la modale OUVERTE. NE rouvre RIEN : une alerte
        // fermee reste fermee.
        //
        // GARDE : le CODE DE RAISON de la modale ouverte doit etre codeAttendu.
        public static bool PreciserLAnnonce(string codeAttendu, string termeTitre, string texteMessage, string codeRaison)
        {
            UI2AlertModal modale = UI2Menus.Get(CatalogName) as UI2AlertModal;
            // Null and empty count as the same code on both sides, so a null codeAttendu matches
            // an open modal whose reason is null or empty. The update is refused if the modal is
            // missing, closed, or showing a different reason.
            if (modale == null || !modale.IsOpen
                || !string.Equals(modale.codeDeRaison ?? string.Empty, codeAttendu ?? string.Empty,
                    System.StringComparison.Ordinal))
            {
                return false;
            }
            // This rewrites the whole request, so the icon and the diagnostic are reset and the
            // details fold back up.
            modale.PreparerTexte(termeTitre, texteMessage, codeRaison);
            // The modal is already open, so the new content is pushed to the labels directly and
            // not through an open call.
            modale.Poser();
            return true;
        }

        /// <summary>
        /// Term variant: the message is resolved through UI2Strings at display time, so it follows
        /// the current language. Passing three nulls empties the request.
        /// </summary>
        public void Preparer(string termeTitre, string termeMessage, string codeRaison)
        {
            termeTitreDemande = termeTitre;
            termeMessageDemande = termeMessage;
            messageLitteral = null;
            codeDeRaison = codeRaison;
            codeDiagnostic = null;
            glypheDemande = null;
            detailsOuverts = false;
        }

        public void PreparerTexte(string termeTitre, string texteMessage, string codeRaison)
        {
            termeTitreDemande = termeTitre;
            termeMessageDemande = null;
            messageLitteral = texteMessage;
            codeDeRaison = codeRaison;
            codeDiagnostic = null;
            glypheDemande = null;
            detailsOuverts = false;
        }

        public void PreparerTexteAvecDiagnostic(string termeTitre, string texteMessage, string codeRaison, string codeTechnique)
        {
            // The diagnostic is set after PreparerTexte because PreparerTexte clears it.
            PreparerTexte(termeTitre, texteMessage, codeRaison);
            codeDiagnostic = codeTechnique;
        }

        // Idempotent : le cablage ne se fait qu'une fois.
        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            // Wiring is checked again here as well as in OnSetup, then the stored request is
            // displayed.
            base.Init();
            CablerUneFois();
            Poser();
        }

        public override void Cleanup()
        {
            // The title and message terms are kept here; the next Preparer* call replaces them.
            codeDeRaison = null;
            codeDiagnostic = null;
            messageLitteral = null;
            glypheDemande = null;
            detailsOuverts = false;
            base.Cleanup();
        }

        private void CablerUneFois()
        {
            if (cable) return;
            cable = true;
            // The OK button closes the top modal and the details link toggles the details.
            Cabler(boutonOk, Fermer);
            Cabler(lienDetails, BasculerLesDetails);
        }

        private void Cabler(UI2ButtonStyle style, UnityAction action)
        {
            // A missing style passes a null button on to Lier.
            Lier(style != null ? style.GetComponent<Button>() : null, action);
        }

        public void Poser()
        {
            // The language is read once, so the title and message resolve in the same language.
            string langue = UI2Strings.CurrentLanguageCode();
            Retitrer(titre, termeTitreDemande, langue);
            // A non-empty literal text wins over the message term; otherwise the label keeps its
            // current text when no term is set.
            if (!string.IsNullOrEmpty(messageLitteral))
            {
                if (message != null) message.text = messageLitteral;
            }
            else
            {
                Retitrer(message, termeMessageDemande, langue);
            }

            // ADesDetails is read once, so the box, link, text and tile all agree for this pass.
            bool details = ADesDetails;
            if (boiteDetails != null) boiteDetails.SetActive(details);
            if (lienDetails != null) lienDetails.gameObject.SetActive(details);
            if (this.details != null)
            {
                // The details text and tile show only if details exist and were left open; every
                // Preparer* call closes them again.
                this.details.gameObject.SetActive(details && detailsOuverts);
                if (details) this.details.text = TexteDesDetails();
            }
            if (tuileDetails != null) tuileDetails.SetActive(details && detailsOuverts);
            PoserLeChevron();
            PoserLeGlyphe();
            Debug.Log("[BBBUI2] " + OuvertureTag + " titre=" + termeTitreDemande
                + " details=" + (details ? codeDeRaison : "aucun"));
        }

        public void BasculerLesDetails()
        {
            // Without details the toggle does nothing, so detailsOuverts stays false.
            if (!ADesDetails) return;
            detailsOuverts = !detailsOuverts;
            if (details != null)
            {
                // The box and link are not touched here, since their visibility depends only on
                // ADesDetails, which a toggle cannot change.
                details.gameObject.SetActive(detailsOuverts);
                details.text = TexteDesDetails();
            }
            if (tuileDetails != null) tuileDetails.SetActive(detailsOuverts);
            PoserLeChevron();
            Debug.Log("[BBBUI2] " + DetailsTag + " ouverts=" + detailsOuverts + " raison=" + codeDeRaison);
        }

        private void PoserLeChevron()
        {
            if (chevron == null) return;
            Sprite sprite = detailsOuverts ? chevronOuvert : chevronFerme;
            // A missing sprite keeps whatever the chevron already shows, and the sprite is only
            // reassigned when it actually changes.
            if (sprite != null && chevron.sprite != sprite) chevron.sprite = sprite;
        }

        // Le picto qui DIT la nature du blocage. Pure table (code -> picto).
        // « banned », « suspended », « sanctioned » et « blocked » partagent un
        // seul picto.
        public static string GlypheDeLaRaison(string codeRaison)
        {
            // Matching uses == on strings, so it is exact and case-sensitive. "online_timeout"
            // gives "Timer", while "ONLINE_TIMEOUT" falls through to "Warning".
            if (string.IsNullOrEmpty(codeRaison)) return GlypheDeRepli;
            if (codeRaison == "online_peer_left") return "UserMinus";
            if (codeRaison == "online_host_stopped") return "SignOut";
            if (codeRaison == "online_timeout") return "Timer";
            if (codeRaison == "online_deploiement_lent") return "Timer";
            if (codeRaison == "online_serveur_injoignable") return "Timer";
            if (codeRaison == "online_disconnected") return "SmileyXEyes";
            if (codeRaison == "online_pont_casse") return "SmileyXEyes";
            if (codeRaison == "online_service_unavailable") return "Monitor";
            if (codeRaison == "backend_unreachable") return "Monitor";
            if (codeRaison == "online_join_refused") return "Prohibit";
            if (codeRaison == "online_account_duplicate") return "UsersThree";
            if (codeRaison == "online_mise_a_jour_requise") return "ArrowCounterClockwise";
            if (codeRaison == "online_retour_termine") return "Flag";
            if (codeRaison == "online_fin_de_partie_vue") return "Flag";
            if (codeRaison == "online_retour_quitte") return "SignOut";
            if (codeRaison == "online_retour_pas_participant") return "UserMinus";
            if (codeRaison == "online_retour_non_supporte") return "Prohibit";
            if (codeRaison == "online_retour_compte") return "Prohibit";
            if (codeRaison == "online_retour_session_expiree") return "Lock";
            if (codeRaison == "online_compte_requis") return "Lock";
            if (codeRaison == "online_retour_impossible") return "SmileyXEyes";
            // Creation de serveur : attente.
            if (codeRaison == "online_creation_serveur_lent") return "Timer";
            if (codeRaison == "online_creation_deja_en_cours") return "Timer";
            if (codeRaison == "online_trop_de_tentatives") return "Timer";
            if (codeRaison == "online_creation_serveurs_occupes") return "Monitor";
            if (codeRaison == "online_compte_refuse") return "Prohibit";
            if (codeRaison == "online_code_inconnu") return "Prohibit";
            if (codeRaison == "account_banned" || codeRaison == "account_suspended"
                || codeRaison == "account_sanctioned" || codeRaison == "account_blocked")
                return "Prohibit";
            if (codeRaison == "account_deletion_pending") return "Timer";
            if (codeRaison == "feature_disabled" || codeRaison == "password_reset") return "Lock";
            // Every code not listed above gets the fallback name.
            return GlypheDeRepli;
        }

        private void PoserLeGlyphe()
        {
            if (glypheDEnTete == null) return;
            // An icon passed to the four-argument AnnoncerTexte overrides the table. For example,
            // "CheckCircle" is looked up directly, while null uses GlypheDeLaRaison(codeDeRaison).
            string nom = string.IsNullOrEmpty(glypheDemande) ? GlypheDeLaRaison(codeDeRaison) : glypheDemande;
            Sprite sprite = SpriteDuGlyphe(nom);
            if (sprite != null && glypheDEnTete.sprite != sprite) glypheDEnTete.sprite = sprite;
        }

        // Couplage par tableau : (nomsDesGlyphes[i], glyphesParRaison[i]).
        // Repli : le picto de repli.
        public Sprite SpriteDuGlyphe(string nom)
        {
            // Both arrays must be present, or the fallback sprite is returned.
            if (nomsDesGlyphes != null && glyphesParRaison != null)
            {
                // Only pairs up to the shorter array's length are read. With three names and two
                // sprites, the third name never matches.
                for (int i = 0; i < nomsDesGlyphes.Length && i < glyphesParRaison.Length; i++)
                {
                    // The first name that matches and has a non-null sprite wins. A matching name
                    // whose sprite is null is skipped, and the search goes on to later entries.
                    if (string.Equals(nomsDesGlyphes[i], nom, System.StringComparison.Ordinal)
                        && glyphesParRaison[i] != null)
                    {
                        return glyphesParRaison[i];
                    }
                }
            }
            // The fallback sprite is returned for unmatched names, including "Warning" unless a
            // pair names it.
            return glypheDeRepli;
        }

        // Les mots viennent du motif ; le code technique s'y ajoute en diagnostic.
        private string TexteDesDetails()
        {
            // The words come from UI2Capabilities for the current reason code.
            string mots = UI2Capabilities.ReasonText(codeDeRaison);
            // The diagnostic goes on its own line under the reason text.
            if (!string.IsNullOrEmpty(codeDiagnostic)) return mots + "\n" + codeDiagnostic;
            return mots;
        }

        // Ferme la modale du dessus.
        public void Fermer()
        {
            UI2Menus.CloseTop();
        }

        private static void Retitrer(TextMeshProUGUI cible, string terme, string langue)
        {
            // A null label or an empty term leaves the label unchanged, so the text already on the
            // label stays in place.
            if (cible == null || string.IsNullOrEmpty(terme)) return;
            cible.text = UI2Strings.Resolve(terme, langue, cible.text);
        }

        /// <summary>
        /// Lists the twelve icon names: each non-fallback name GlypheDeLaRaison can return, plus
        /// the success and information names. "Warning" is not among them.
        /// </summary>
        public static readonly string[] NomsDesGlyphes = new string[]
        {
            "UserMinus", "SignOut", "Timer", "SmileyXEyes",
            "Monitor", "Prohibit", "UsersThree", "ArrowCounterClockwise", "Lock", "Flag",
            "CheckCircle", "Info",
        };
    }
}
