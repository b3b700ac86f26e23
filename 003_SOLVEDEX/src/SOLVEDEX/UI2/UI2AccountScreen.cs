/*
 * Drives the account screen. It reads the stored account record and the auth, social-link and
 * capability state. From these it sets the status message, the email, social and platform rows,
 * the password, sign-out and delete entries, the player ID footer, and the panel and column
 * heights. Poser is the single redraw path: every button handler, modal callback and link-flow
 * verdict ends by calling it, often after writing phraseDuDernierGeste, which Poser appends under
 * the message. EtatDeCompte ranks the account into one state that Poser, Lier and the email-row
 * gesture all switch on. Asynchronous callbacks capture the generation counter, which Cleanup
 * raises so that late results no longer touch the screen.
 */
using System.Collections.Generic;
using SOLVEDEX.Online;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le compte. L'écran n'efface pas une erreur qu'il n'a pas produite.
    /// </summary>
    public sealed class UI2AccountScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2AccountScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2AccountScreen";
        /// <summary>
        /// Written at the start of the log line that ends every Poser, together with whether the ID
        /// is known, the account state and the account_link capability state.
        /// </summary>
        public const string PoseTag = "UI2_COMPTE_POSE";
        public const string LiaisonRefuseeTag = "UI2_COMPTE_LIAISON_REFUSEE";
        public const string RetourTitreTag = "UI2_COMPTE_RETOUR_TITRE";

        public TextMeshProUGUI titre;
        public TextMeshProUGUI message;
        // L'explication d'un compte invité, sœur du message.
        public TextMeshProUGUI explication;
        public TextMeshProUGUI etiquetteChamp;
        public TMP_InputField champEmail;
        /// <summary>
        /// Shown only for a guest or for an account whose address was taken back. Poser switches
        /// its label between linking and setting a new address.
        /// </summary>
        public UI2ButtonStyle boutonLier;
        /// <summary>
        /// Active only while AdresseAVerifier finds a non-blank, unverified email on a full
        /// account.
        /// </summary>
        public UI2ButtonStyle boutonVerifier;
        /// <summary>
        /// Wired to Fermer, like promptRetour.
        /// </summary>
        public UI2ButtonStyle lienPlusTard;
        public TextMeshProUGUI identifiant;
        public UI2ButtonStyle boutonCopier;
        /// <summary>
        /// Closes the screen. PoserLaSaisieDAdresse sets its label to LATER for a guest and BACK
        /// otherwise.
        /// </summary>
        public UI2ButtonStyle promptRetour;
        /// <summary>
        /// Usable only for a guest while the account_link capability is available.
        /// </summary>
        public UI2ButtonStyle promptLier;
        // Le troisième geste, sur le même rang que Retour et Lier.
        public UI2ButtonStyle boutonSupprimer;
        // Le cadre de la saisie s'efface quand il n'y a rien à y taper.
        public RectTransform champEmailRacine;
        // Le trait sous le mail s'efface quand le mail ne se montre pas.
        public RectTransform traitEmail;

        // --- La carte du compte : deux colonnes, une page. -------------------
        // Le panneau se replie sur ce qu'il montre ; voir RederiverLaHauteurDuPanneau.
        public RectTransform panneau;
        /// <summary>
        /// Vertical stack inside panneau. The heights of its active children drive
        /// RederiverLaHauteurDuPanneau.
        /// </summary>
        public RectTransform pilePanneau;
        // Le pseudo.
        public TextMeshProUGUI pseudo;
        // « Compte inscrit » ou « Invité », une étiquette.
        public TextMeshProUGUI chipEtat;
        // Lier d'abord, vérifier l'adresse déjà donnée ou en ajouter une.
        public UI2ButtonStyle liaisonEmail;
        public TextMeshProUGUI etatEmail;
        public TextMeshProUGUI raisonEmail;
        public UI2ButtonStyle liaisonGoogle;
        public TextMeshProUGUI etatGoogle;
        public TextMeshProUGUI raisonGoogle;
        public UI2ButtonStyle liaisonFacebook;
        public TextMeshProUGUI etatFacebook;
        public TextMeshProUGUI raisonFacebook;
        /// <summary>
        /// Holds the email and social rows. It is hidden while the browser wait block is shown. Its
        /// parent chain (stack, column, panel) is resized by RederiverLesColonnes.
        /// </summary>
        public RectTransform listeDesLiaisons;

        // Le moment intermédiaire : le navigateur est ouvert, le jeu attend.
        public RectTransform blocAttenteSociale;
        public TextMeshProUGUI titreAttenteSociale;
        public TextMeshProUGUI consigneAttenteSociale;
        /// <summary>
        /// First focus target while the wait block is showing, see PremiereEntreeVivante.
        /// </summary>
        public UI2ButtonStyle boutonJAiFini;
        public UI2ButtonStyle boutonAnnulerSocial;
        // Attendre est une action du compte, pas du menu : rien d'autre ne répond.
        public CanvasGroup groupePanneau;

        // --- Les plateformes : des plaques sans geste. -----------------------
        [System.Serializable]
        public sealed class LignePlateforme
        {
            public UI2ButtonStyle bouton;   // lecture seule, toujours.
            public TextMeshProUGUI etat;
            public TextMeshProUGUI raison;
        }
        /// <summary>
        /// PoserLesPlateformes shows every entry as SOON and keeps it disabled; null entries are
        /// skipped.
        /// </summary>
        public LignePlateforme[] liaisonsPlateformes;

        // --- Le compte lié : ce qu'on sait de soi. ---------------------------
        public UI2ButtonStyle boutonPseudo;
        // Changer de mot de passe.
        public UI2ButtonStyle boutonMotDePasse;
        // Se déconnecter.
        public UI2ButtonStyle boutonDeconnexion;

        /// <summary>
        /// Set by the first CablerUneFois. OnSetup and Init both call that method, so without this
        /// flag every button would get its listener twice and run its action twice per click.
        /// </summary>
        bool cable;

        /// <summary>
        /// These three flags describe the proof sent with the last link or unlink request.
        /// DemarrerUneLiaisonSociale and Delier set them just before the request goes out, and
        /// PhraseDunRefusDeLiaison reads them to choose the sentence for a PreuveExigee refusal.
        /// </summary>
        bool preuveEnvoyeeAuDernierGeste;
        bool preuveAvecRetourAuDernierGeste;
        bool preuveParLAppareilAuDernierGeste;
        /// <summary>
        /// Extra sentence that Poser shows under the message; null or empty means none. Handlers
        /// write it and then call Poser. While it is set, the explanation text is hidden.
        /// </summary>
        string phraseDuDernierGeste;
        /// <summary>
        /// Trimmed, lower-cased provider key of the last failed social flow, or null.
        /// DireLEchecSurLaLigne compares it ordinally with "google" and "facebook" to put a failure
        /// line under that row.
        /// </summary>
        string fournisseurEnEchec;

        // L'anneau n'est monté qu'à un montant qu'il a tenu. NaN sert de marque
        // « pas encore lu » ; la position de repos est relue au premier montage.
        float bouclierAuthorise = float.NaN;

        /// <summary>
        /// Moves, and if needed shrinks, the sibling named "Glyphe" of the message box. Its lower
        /// edge stays at least 8 units above the highest top edge of the box's active children,
        /// inside the text group's height. Poser calls this after the message text changes, so the
        /// box layout is rebuilt first to measure the new text.
        /// </summary>
        void TenirLeBouclierAuDessusDuMessage()
        {
            // Le message, sa case, le groupe du texte. Sans eux, rien à tenir.
            RectTransform caseDeMessage = message != null ? message.transform.parent as RectTransform : null;
            RectTransform groupeDuTexte = caseDeMessage != null ? caseDeMessage.parent as RectTransform : null;
            RectTransform glyphe = groupeDuTexte != null
                ? groupeDuTexte.Find("Glyphe") as RectTransform
                : null;
            bool sansPlanche = glyphe == null || groupeDuTexte.rect.height <= 0f;
            if (sansPlanche)
            {
                return;
            }
            if (float.IsNaN(bouclierAuthorise))
            {
                // Premier montage : la position de repos de l'anneau.
                bouclierAuthorise = glyphe.anchoredPosition.y;
            }
            // Le bas le plus haut des enfants actifs de la case du message.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(caseDeMessage);
            // World corners come back in the order bottom-left, top-left, top-right, bottom-right,
            // so coins[1] is a top corner. bas ends as the highest top edge of any active child,
            // in the text group's local space. It stays negative infinity, and the method stops,
            // when the box has no active RectTransform child.
            float bas = float.NegativeInfinity;
            Vector3[] coins = new Vector3[4];
            for (int i = 0; i < caseDeMessage.childCount; i++)
            {
                RectTransform enfant = caseDeMessage.GetChild(i) as RectTransform;
                if (enfant == null || !enfant.gameObject.activeSelf)
                {
                    continue;
                }
                enfant.GetWorldCorners(coins);
                bas = Mathf.Max(bas, groupeDuTexte.InverseTransformPoint(coins[1]).y);
            }
            if (float.IsNegativeInfinity(bas))
            {
                return;
            }

            // hauteur is the glyph's unscaled rect height and haut is the group's top edge. The
            // placement below works on the glyph's centre, so half the height is added or
            // subtracted to reach its edges.
            float hauteur = glyphe.rect.height;
            float haut = groupeDuTexte.rect.yMax;
            // rayon is how far active children of the glyph rise above the glyph's own top edge,
            // divided by the glyph's current y scale to give unscaled units. It is 0 when no child
            // sticks out. The scale is floored at 0.01 so a collapsed glyph cannot divide by zero.
            float rayon = 0f;
            {
                // Ce que les enfants de l'anneau dépassent au-dessus de lui.
                float echelle = Mathf.Max(0.01f, glyphe.localScale.y);
                float requis = groupeDuTexte.InverseTransformPoint(
                    glyphe.TransformPoint(new Vector3(0f, glyphe.rect.yMax, 0f))).y;
                for (int i = 0; i < glyphe.childCount; i++)
            {
                    RectTransform enfant = glyphe.GetChild(i) as RectTransform;
                    if (enfant == null || !enfant.gameObject.activeSelf)
                    {
                        continue;
                    }
                    enfant.GetWorldCorners(coins);
                    rayon = Mathf.Max(rayon, (groupeDuTexte.InverseTransformPoint(coins[1]).y - requis) / echelle);
                }
            }

            const float Respiration = 8f;
            // The centre starts at the top edge plus the stored rest offset. If the lower edge
            // would come within Respiration of bas, the centre moves up, and if the top plus rayon
            // then passes haut, the glyph shrinks, with scale clamped to 0.5–1. Example: haut 200,
            // rest -60, hauteur 80, bas 120, rayon 0. The centre is 140 and the bottom 100 < 128,
            // so the centre becomes 168. The top is 208 > 200, so scale = 72/80 = 0.9, the centre
            // is 128 + 36 = 164, and anchoredPosition.y becomes -36.
            float bouclierMinimum = haut + bouclierAuthorise;
            float echelleAppliquee = 1f;
            if (bouclierMinimum - hauteur * 0.5f < bas + Respiration)
            {
                bouclierMinimum = bas + Respiration + hauteur * 0.5f;
                if (bouclierMinimum + hauteur * 0.5f + rayon > haut)
                {
                    // Plus de place : on rétrécit plutôt que de sortir du panneau.
                    echelleAppliquee = Mathf.Clamp((haut - bas - Respiration) / (hauteur + rayon),
                        0.5f, 1f);
                    bouclierMinimum = bas + Respiration + hauteur * echelleAppliquee * 0.5f;
                }
            }
            // Position and scale are written on every call, so when the message shrinks again the
            // glyph returns to its rest offset and to scale 1.
            glyphe.anchoredPosition = new Vector2(glyphe.anchoredPosition.x, bouclierMinimum - haut);
            glyphe.localScale = new Vector3(echelleAppliquee, echelleAppliquee, 1f);
        }

        /// <summary>
        /// L'identifiant du joueur, sa forme complète.
        /// </summary>
        void PoserLIdentifiantAPartager(string langue)
        {
            // Runs after PoserLIdentiteEtLesLiaisons in Poser. When the ID is known, the pseudo
            // text set there is replaced by UI2MonIdentifiant.Tenir's formatting of the "{0}"
            // template at the pseudo's current width.
            bool connu = UI2MonIdentifiant.Connu;
            if (pseudo != null && connu)
            {
                pseudo.richText = true;
                pseudo.text = UI2MonIdentifiant.Tenir(pseudo, "{0}",
                    pseudo.rectTransform.rect.width, UI2Clair.EncreDouce, true);
            }
            if (identifiant == null)
            {
                return;
            }
            identifiant.richText = true;
            if (connu)
            {
                // Le gabarit résolu de la clé ui2_mon_id, et non la forme écrite.
                string gabarit = UI2Strings.Resolve("ui2_mon_id", langue, "YOUR ID {0}");
                // La place du pied se calcule ; voir LargeurUtileDuPied.
                identifiant.text = UI2MonIdentifiant.Tenir(identifiant, gabarit,
                    LargeurUtileDuPied(), UI2Clair.EncreDouce, false);
            }
            else
            {
                // With no known ID the footer shows the no-ID sentence in place of the formatted
                // ID.
                identifiant.text = UI2Strings.Resolve("ui2_compte_sans_identifiant", langue,
                    "NO ID YET — SIGN IN ONLINE");
            }
            if (boutonCopier != null)
            {
                // The copy button is usable exactly when an ID is known, so Copier is normally
                // reached only when there is something to copy.
                boutonCopier.SetUsable(connu);
            }
        }

        /// <summary>
        /// La largeur où formater le pied sans le déborder : jusqu'au bouton
        /// Supprimer s'il est visible, moins le bouton Copier, l'espacement et
        /// les marges de la colonne.
        /// </summary>
        public float LargeurUtileDuPied()
        {
            // Works in the footer parent's local space around its centre. It takes half the
            // parent's width as the room on each side. When the delete button is active, that room
            // stops 12 units short of the button's left edge. The result is then doubled, and the
            // copy button's preferred width, one spacing and the horizontal padding of a
            // HorizontalLayoutGroup on the parent are subtracted. Example: width 600 gives 300,
            // and a delete edge at +200 gives 188, doubled 376. Copy 48 plus spacing 8 leaves 320,
            // and padding 24 leaves 296.
            RectTransform scene = identifiant != null ? identifiant.rectTransform.parent as RectTransform : null;
            if (scene == null || scene.rect.width <= 0f)
            {
                return 0f;
            }
            float localGauche = scene.rect.width * 0.5f;
            if (boutonSupprimer != null && boutonSupprimer.gameObject.activeInHierarchy)
            {
                RectTransform anneau = (RectTransform)boutonSupprimer.transform;
                Vector3 bord = anneau.TransformPoint(new Vector3(anneau.rect.xMin, 0f, 0f));
                float repliLocal = scene.InverseTransformPoint(bord).x - scene.rect.center.x;
                localGauche = Mathf.Min(localGauche, repliLocal - 12f);
            }
            float doubleLargeur = 2f * localGauche;
            var colonne = scene.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>();
            if (boutonCopier != null && boutonCopier.gameObject.activeInHierarchy)
            {
                float reserveCopier = UnityEngine.UI.LayoutUtility.GetPreferredWidth(
                    (RectTransform)boutonCopier.transform);
                doubleLargeur -= reserveCopier
                    + (colonne != null ? colonne.spacing : 0f);
            }
            if (colonne != null)
            {
                doubleLargeur -= colonne.padding.horizontal;
            }
            return Mathf.Max(0f, doubleLargeur);
        }

        /// <summary>
        /// Le texte du dernier geste accompli.
        /// </summary>
        public string PhraseDuDernierGeste => phraseDuDernierGeste ?? string.Empty;

        /// <summary>
        /// L'état du compte, dans l'ordre du parcours et sans ambiguïté.
        /// Ce que l'écran affiche et active doit tirer de là.
        /// </summary>
        public static EtatDuCompte EtatDeCompte()
        {
            // The first match wins. No readable account, or a type other than "full", is Invite.
            // Next, the social-handle meaning can give CompletNeSocial or CompletSansIdentifiant.
            // Otherwise the email decides: blank gives CompletSansAdresse, unverified gives
            // CompletNonVerifie, verified gives CompletVerifie. Any other value of the
            // social-handle switch falls through to the email checks.
            if (!UI2CompteAppareil.TryLireCompte(out UI2CompteAppareil.DonneesCompte compte)
                || compte.accountType != "full")
            {
                return EtatDuCompte.Invite;
            }
            switch (UI2LiaisonsSociales.SensDeLAbsenceDePoignee())
            {
                case UI2LiaisonsSociales.SensDeLaPoigneeNulle.NeSocial:
                    return EtatDuCompte.CompletNeSocial;
                // L'adresse reprise par un autre joueur, et rien à la place.
                case UI2LiaisonsSociales.SensDeLaPoigneeNulle.Depossede:
                    return EtatDuCompte.CompletSansIdentifiant;
            }
            if (string.IsNullOrWhiteSpace(compte.email))
            {
                return EtatDuCompte.CompletSansAdresse;
            }
            // Un mail doit prouver qu'il joint.
            if (!compte.emailVerified)
            {
                return EtatDuCompte.CompletNonVerifie;
            }
            return EtatDuCompte.CompletVerifie;
        }

        /// <summary>
        /// Le panneau du compte se replie sur ce qu'il montre : la somme des
        /// enfants actifs de la pile, ses marges et son espacement, au pas de 8.
        /// </summary>
        void RederiverLaHauteurDuPanneau()
        {
            // Nothing changes when either transform is missing, the stack has no
            // VerticalLayoutGroup, or no child counts. Children count only when active and not
            // marked ignoreLayout, and their sizeDelta.y is taken as their height.
            if (panneau == null || pilePanneau == null)
            {
                return;
            }
            var tassement = pilePanneau.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
            if (tassement == null)
            {
                return;
            }
            float hauteur = 0f;
            int comptes = 0;
            for (int i = 0; i < pilePanneau.childCount; i++)
            {
                RectTransform enfant = pilePanneau.GetChild(i) as RectTransform;
                if (enfant == null || !enfant.gameObject.activeSelf)
                {
                    continue;
                }
                if (enfant.TryGetComponent(out UnityEngine.UI.LayoutElement element) && element.ignoreLayout)
                {
                    continue;
                }
                hauteur += enfant.sizeDelta.y;
                comptes++;
            }
            if (comptes == 0)
            {
                return;
            }
            // Example: children of 40, 120 and 56 with padding 16 + 16 and spacing 12 give 216 +
            // 32 + 24 = 272. A stack stretched vertically with offsetMin.y 8 and offsetMax.y -8
            // adds 16, for 288. That is already a multiple of 8, while 290 would round up to 296.
            hauteur += tassement.padding.top + tassement.padding.bottom
                + (comptes - 1) * tassement.spacing;
            // Une pile étirée sur la hauteur du panneau ajoute ses décalages.
            if (Mathf.Approximately(pilePanneau.anchorMin.y, 0f) && Mathf.Approximately(pilePanneau.anchorMax.y, 1f))
            {
                hauteur += pilePanneau.offsetMin.y - pilePanneau.offsetMax.y;
            }
            hauteur = Mathf.Ceil(hauteur / 8f) * 8f;
            // Differences of half a unit or less are ignored, so repeated redraws do not keep
            // writing the same size.
            if (Mathf.Abs(panneau.sizeDelta.y - hauteur) <= 0.5f)
            {
                return;
            }
            panneau.sizeDelta = new Vector2(panneau.sizeDelta.x, hauteur);
        }

        protected override void OnSetup()
        {
            base.OnSetup();
            // OnSetup and Init both wire the buttons; whichever runs first does the work, and the
            // other finds cable already set.
            CablerUneFois();
        }

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            // Init redraws everything and then places the initial focus without requiring this
            // screen to be the top menu. Later calls of RattraperLeFocus() do require that.
            Poser();
            RattraperLeFocus(exigerLeSommet: false);
        }

        void CablerUneFois()
        {
            if (cable)
            {
                return;
            }
            cable = true;
            // Each UI2ButtonStyle is wired through its Button component. Cabler silently skips a
            // null style or one without a Button.
            Cabler(boutonLier, Lier);
            Cabler(boutonVerifier, Verifier);
            Cabler(lienPlusTard, Fermer);
            Cabler(boutonCopier, Copier);
            Cabler(promptRetour, Fermer);
            Cabler(promptLier, Lier);
            // Chaque ligne se suffit : un appui, l'action qu'elle nomme.
            Cabler(liaisonEmail, GesteDeLaLigneEmail);
            Cabler(liaisonGoogle, GesteDeLaLigneGoogle);
            Cabler(liaisonFacebook, GesteDeLaLigneFacebook);
            Cabler(boutonPseudo, ChangerDePseudo);
            Cabler(boutonMotDePasse, ChangerDeMotDePasse);
            Cabler(boutonDeconnexion, DemanderLaDeconnexion);
            Cabler(boutonSupprimer, Supprimer);
            // The two wait-block buttons are passed as Button components from BoutonDe to the
            // two-argument Lier, not through Cabler.
            Lier(BoutonDe(boutonJAiFini), JAiFiniLeSocial);
            Lier(BoutonDe(boutonAnnulerSocial), AnnulerLeSocial);
        }

        /// <summary>
        /// Returns the Button on the style's object, or null for a null style.
        /// </summary>
        static UnityEngine.UI.Button BoutonDe(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<UnityEngine.UI.Button>() : null;
        }

        /// <summary>
        /// AddListener appends, so wiring the same button twice would run the action twice per
        /// click.
        /// </summary>
        static void Cabler(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            UnityEngine.UI.Button bouton = style != null ? style.GetComponent<UnityEngine.UI.Button>() : null;
            if (bouton != null)
            {
                bouton.onClick.AddListener(action);
            }
        }

        /// <summary>
        /// Full redraw from the current account, auth, capability and social state. It is passed as
        /// the completion callback to the login, reset and code modals and called at the end of
        /// most handlers, so it must stay correct when called repeatedly. Visibility of the link,
        /// verify, email field and delete entries is settled before the footer is formatted.
        /// Navigation is rebuilt after all visibility changes, and the panel height comes last.
        /// </summary>
        public void Poser()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            SetTexte(titre, "ui2_compte_titre", "ACCOUNT", langue);

            if (message != null)
            {
                UI2CompteAppareil.DonneesCompte compte;
                // lie means a readable account of type "full". Its status comes from
                // UI2CompteAppareil.StatutSessionAffiche, with a second line naming the trimmed
                // email when there is one.
                bool lie = UI2CompteAppareil.TryLireCompte(out compte) && compte.accountType == "full";
                string statut = lie ? UI2CompteAppareil.StatutSessionAffiche
                    : UI2Strings.Resolve("ui2_compte_invite", langue, "YOU ARE PLAYING AS A GUEST");
                if (lie && !string.IsNullOrWhiteSpace(compte.email))
                {
                    statut += "\n" + UI2Strings.Format("ui2_compte_lie_a", langue,
                        "SIGNED IN AS {0}", compte.email.Trim());
                }
                bool capaciteOuverte = UI2Capabilities.IsAvailable("account_link");
                // Le serveur a repris l'adresse : l'écran le dit à la place du statut.
                bool adresseRetiree = EtatDeCompte() == EtatDuCompte.CompletSansIdentifiant;
                bool changementEnDoute = lie && !adresseRetiree && UI2Auth.ChangementDeMotDePasseEnDoute;
                bool motDePasseAConfirmer = lie && !adresseRetiree && !changementEnDoute
                    && UI2Auth.MotDePasseAConfirmer;
                // Le compte n'existe que sur cet appareil : se déconnecter coûterait
                // le compte, et l'écran le dit avant.
                bool compteDAppareilSeul = lie && !adresseRetiree && !changementEnDoute
                    && !motDePasseAConfirmer && UI2Auth.CompteDAppareilSansAutreMoyen;
                if (adresseRetiree)
                {
                    message.text = UI2Strings.Resolve("ui2_compte_adresse_retiree", langue,
                        "YOUR EMAIL ADDRESS WAS TAKEN BACK");
                }
                else if (changementEnDoute)
                {
                    message.text = UI2Strings.Resolve("ui2_compte_mdp_en_doute", langue,
                        "NEW PASSWORD\nNOT CHECKED YET");
                }
                else if (motDePasseAConfirmer)
                {
                    message.text = UI2Strings.Resolve("ui2_compte_mdp_deja_change", langue,
                        "THE PASSWORD WAS\nALREADY CHANGED");
                }
                else if (compteDAppareilSeul)
                {
                    message.text = UI2Strings.Resolve("ui2_compte_appareil_seul", langue,
                        "THIS ACCOUNT ONLY EXISTS\nON THIS DEVICE");
                }
                else
                {
                    // In the plain case, a guest whose account_link capability is closed also sees
                    // that capability's reason line. A linked account, or an open capability,
                    // shows the status alone.
                    message.text = capaciteOuverte || lie
                        ? statut
                        : statut + "\n" + UI2Capabilities.ReasonText(
                            UI2Capabilities.ResolveReasonCode("account_link"));
                }
                // La phrase du dernier geste s'ajoute sous le message.
                bool pheonixDuDernierGeste = !string.IsNullOrEmpty(phraseDuDernierGeste);
                // The sentence is appended after every branch, special cases included, so a
                // handler's result always shows under whatever the message says.
                if (pheonixDuDernierGeste)
                {
                    message.text += "\n" + phraseDuDernierGeste;
                }

                if (explication != null)
                {
                    // L'explication se tait quand le dernier geste a sa phrase.
                    explication.gameObject.SetActive((!lie || adresseRetiree || changementEnDoute
                        || motDePasseAConfirmer || compteDAppareilSeul) && !pheonixDuDernierGeste);
                    // The text follows the same priority as the message, falling back to the guest
                    // explanation. The object is active only for a guest or one of the four
                    // special cases.
                    explication.text = adresseRetiree
                        ? UI2Strings.Resolve("ui2_compte_adresse_retiree_explication", langue,
                            "Another player proved that address and took it. You can still come back: set a new address now. If you do nothing, this session will expire and the account will be lost for good.")
                        : (changementEnDoute ? UI2Strings.Resolve("ui2_compte_mdp_en_doute_explication", langue,
                            "The server didn't answer. Try again: until it's checked, you stay signed in.")
                        : (motDePasseAConfirmer ? UI2Strings.Resolve("ui2_compte_mdp_deja_change_explication", langue,
                            "Confirm it to be able to sign out: until then, this session is your only way back.")
                        : (compteDAppareilSeul ? UI2Strings.Resolve("ui2_compte_appareil_seul_explication", langue,
                            "Choose a password or link Google to find it on another device and to be able to sign out.")
                        : UI2Strings.Resolve("ui2_compte_invite_explication", langue,
                            "Link your account to secure your progress, find your creatures on all your devices and unlock more features!"))));
                }
            }

            SetTexte(etiquetteChamp, "ui2_compte_email", "EMAIL", langue);
            // Runs after the message text is final, including the appended sentence, because the
            // glyph placement measures the message box.
            TenirLeBouclierAuDessusDuMessage();

            // --- L'échelle. --------------------------------------------------
            // Sur un compte à qui le serveur a repris le mail, Lier devient
            // « poser une nouvelle adresse ».
            EtatDuCompte estat = EtatDeCompte();
            bool invite = estat == EtatDuCompte.Invite;
            // Equal to adresseRetiree above, but computed even when message is null, because the
            // buttons below need it regardless.
            bool adresseRetiree2 = estat == EtatDuCompte.CompletSansIdentifiant;
            if (boutonLier != null)
            {
                bool affiche = invite || adresseRetiree2;
                if (boutonLier.gameObject.activeSelf != affiche)
                {
                    boutonLier.gameObject.SetActive(affiche);
                }
                if (boutonLier.label != null)
                {
                    boutonLier.label.text = adresseRetiree2
                        ? UI2Strings.Resolve("ui2_compte_poser_adresse", langue, "SET A NEW EMAIL ADDRESS")
                        : UI2Strings.Resolve("ui2_compte_lier", langue, "LINK ACCOUNT");
                }
                // The capability applied to the button follows its gesture: account_link for a
                // guest, email_verification for the taken-back address.
                if (invite)
                {
                    UI2Capabilities.ApplyTo(boutonLier, "account_link");
                }
                else if (adresseRetiree2)
                {
                    UI2Capabilities.ApplyTo(boutonLier, "email_verification");
                }
            }
            if (boutonVerifier != null)
            {
                // The out address is discarded here; Verifier reads it again when the button is
                // pressed.
                bool aVerifier = AdresseAVerifier(out _);
                boutonVerifier.gameObject.SetActive(aVerifier);
                if (aVerifier)
                {
                    UI2Capabilities.ApplyTo(boutonVerifier, "email_verification");
                }
            }
            if (promptLier != null)
            {
                // Lier reste la seule façon d'inscrire un compte invité.
                promptLier.SetUsable(invite && UI2Capabilities.IsAvailable("account_link"));
            }
            // The email field, its underline and the back label follow the guest state passed in.
            PoserLaSaisieDAdresse(invite, langue);
            PoserLEntreeDeSuppression();
            PoserLIdentiteEtLesLiaisons(langue);
            // The footer is formatted after the identity rows, so when an ID is known the pseudo
            // text written there is replaced here.
            PoserLIdentifiantAPartager(langue);
            // The wait block is set before navigation and focus, because both branch on whether it
            // is showing.
            PoserLAttenteSociale();
            RecoudreLaNavigation();
            RattraperLeFocus();
            // Derived last, once every row, the list and the wait block have their final
            // visibility and heights.
            RederiverLaHauteurDuPanneau();
            Debug.Log("[BBBUI2] " + PoseTag + " id="
                + (UI2MonIdentifiant.Connu ? "connu" : "aucun")
                + " compte=" + estat
                + " liaison=" + UI2Capabilities.GetState("account_link"));
        }

        void PoserLaSaisieDAdresse(bool invite, string langue)
        {
            // The email field and its underline are shown only for a guest. SetActive is called
            // only when the state actually differs.
            if (champEmailRacine != null && champEmailRacine.gameObject.activeSelf != invite)
            {
                champEmailRacine.gameObject.SetActive(invite);
            }
            if (traitEmail != null && traitEmail.gameObject.activeSelf != invite)
            {
                // La saisie s'efface, son trait avec.
                traitEmail.gameObject.SetActive(invite);
            }
            if (promptRetour != null && promptRetour.label != null)
            {
                promptRetour.label.text = invite
                    ? UI2Strings.Resolve("ui2_compte_plus_tard", langue, "LATER")
                    : UI2Strings.Resolve("ui2_prompt_action_retour", langue, "BACK");
            }
        }

        void PoserLEntreeDeSuppression()
        {
            if (boutonSupprimer != null)
            {
                // Usable whenever UI2Auth reports a live session, whatever the account state.
                boutonSupprimer.SetUsable(UI2Auth.SessionVivante);
            }
        }

        /// <summary>
        /// Supprimer le compte.
        /// </summary>
        public void Supprimer()
        {
            // Sans session vivante, le chemin mènerait à un refus.
            if (!UI2Auth.SessionVivante)
            {
                // With no live session, the button gives its refusal feedback and the message
                // shows the not_logged_in reason until the next Poser.
                if (boutonSupprimer != null)
                {
                    boutonSupprimer.Refuse();
                }
                if (message != null)
                {
                    message.text = UI2Capabilities.ReasonText("not_logged_in");
                }
                return;
            }
            // Un modal qu'on ne peut pas ouvrir se dit par un refus.
            if (!UI2SuppressionCompteModal.Ouvrir() && boutonSupprimer != null)
            {
                boutonSupprimer.Refuse();
            }
        }

        void PoserLIdentiteEtLesLiaisons(string langue)
        {
            // connu means an account record was read at all, and lie that it is of type "full". A
            // guest record still supplies its displayName as the fallback pseudo.
            bool connu = UI2CompteAppareil.TryLireCompte(out UI2CompteAppareil.DonneesCompte compte);
            bool lie = connu && compte.accountType == "full";

            if (pseudo != null)
            {
                // Le pseudo affiché est celui du profil, en secours celui du compte.
                string nom = UI2Profil.Pseudo;
                if (string.IsNullOrWhiteSpace(nom) && connu)
                {
                    nom = compte.displayName;
                }
                // A blank name from both sources shows the ui2_compte_id_valeur placeholder.
                pseudo.text = string.IsNullOrWhiteSpace(nom)
                    ? UI2Strings.Resolve("ui2_compte_id_valeur", langue, "—")
                    : nom.Trim();
            }
            if (chipEtat != null)
            {
                chipEtat.text = lie
                    ? UI2Strings.Resolve("ui2_compte_etat_inscrit", langue, "Registered")
                    : UI2Strings.Resolve("ui2_compte_etat_invite", langue, "GUEST");
            }

            // True for a full account with a non-blank email. Once no pending password state
            // applies, this alone keeps the password button usable.
            bool mailJointDansOuiDire = lie && !string.IsNullOrWhiteSpace(compte.email);
            // L'état du compte, pas trois ifs pris l'un après l'autre.
            PoserLaLigneEmail(EtatDeCompte(), langue);
            PoserLesLiaisonsSociales(langue);
            PoserLesPlateformes(langue);
            if (boutonMotDePasse != null)
            {
                // En doute d'abord, puis à confirmer, puis à choisir, sinon changer.
                bool enDoute = UI2Auth.ChangementDeMotDePasseEnDoute;
                // The label follows the same priority as ChangerDeMotDePasse: in doubt, then to
                // confirm, then choose, otherwise change. Example: a device account with device
                // proof and no pending change reads CHOOSE A PASSWORD and stays usable even
                // without an email.
                bool aConfirmer = !enDoute && UI2Auth.MotDePasseAConfirmer;
                bool aChoisir = !enDoute && !aConfirmer && UI2Auth.PreuveDeLAppareilDisponible;
                if (boutonMotDePasse.label != null)
                {
                    boutonMotDePasse.label.text = enDoute
                        ? UI2Strings.Resolve("ui2_compte_reessayer", langue, "TRY AGAIN")
                        : aConfirmer
                            ? UI2Strings.Resolve("ui2_compte_confirmer_mot_de_passe", langue, "CONFIRM PASSWORD")
                            : aChoisir
                                ? UI2Strings.Resolve("ui2_compte_choisir_mot_de_passe", langue, "CHOOSE A PASSWORD")
                                : UI2Strings.Resolve("ui2_compte_changer_mot_de_passe", langue, "CHANGE PASSWORD");
                }
                boutonMotDePasse.SetUsable(enDoute || aConfirmer || aChoisir || mailJointDansOuiDire);
            }
            if (boutonDeconnexion != null)
            {
                // Sign-out is offered only for a full account; DemanderLaDeconnexion adds further
                // local checks.
                boutonDeconnexion.SetUsable(lie);
            }
        }

        // Google et Facebook ont le format d'une ligne : le libellé, l'état et
        // la raison ont chacun leur place.
        void PoserLesLiaisonsSociales(string langue)
        {
            // The social state is read once and passed to both rows, so google and facebook are
            // judged from the same snapshot. Failure lines are applied after both rows, so they
            // replace any reason those rows set.
            UI2LiaisonsSociales.LireLeCompte(out bool lues, out string[] lies, out bool motDePasse);
            UI2BackendClient.MoyensDeRevenir revenir = UI2Auth.MoyensDeRevenir;
            bool preuveAppareil = UI2Auth.PreuveDeLAppareilDisponible;
            PoserUneLiaisonSociale(liaisonGoogle, etatGoogle, raisonGoogle,
                "google", lues, lies, motDePasse, revenir, preuveAppareil, langue);
            PoserUneLiaisonSociale(liaisonFacebook, etatFacebook, raisonFacebook,
                "facebook", lues, lies, motDePasse, revenir, preuveAppareil, langue);

            // L'échec d'un parcours social apparaît sous la ligne de la plateforme en cause.
            DireLEchecSurLaLigne(liaisonGoogle, raisonGoogle, "google", lies, langue);
            DireLEchecSurLaLigne(liaisonFacebook, raisonFacebook, "facebook", lies, langue);

            // Row heights change with their reason lines, so the list and the columns are resized
            // afterwards.
            RederiverLaHauteurDeLaListe();
        }

        // L'échec d'un parcours social apparaît sous la ligne de la plateforme qu'il
        // concerne, tant qu'elle n'est pas liée.
        void DireLEchecSurLaLigne(UI2ButtonStyle ligne, TextMeshProUGUI raison,
            string fournisseur, string[] lies, string langue)
        {
            // Applies only to a visible row whose provider matches fournisseurEnEchec exactly and
            // is not linked now. A later successful link therefore hides the failure line even if
            // the marker is still set.
            if (ligne == null || raison == null || !ligne.gameObject.activeSelf
                || !string.Equals(fournisseurEnEchec, fournisseur, System.StringComparison.Ordinal)
                || UI2LiaisonsSociales.EstLie(lies, fournisseur))
            {
                return;
            }
            // Replaces any reason PoserUneLiaisonSociale wrote and resizes the row to fit.
            raison.text = UI2Strings.Resolve("ui2_liaison_echec_ligne", langue, "Linking failed.");
            raison.gameObject.SetActive(true);
            AjusterLaHauteurDeLaLigne(ligne, raison);
        }

        /// <summary>
        /// The row's state comes from UI2LiaisonsSociales and UI2ParcoursSocial: visibility from
        /// linked-or-open, state text from TermeDeLEtat, usability from the gesture. Example: a
        /// linked row whose unlink is refused as the last known way back has gesture Aucun. It
        /// stays visible but unusable, and shows "Choose a password." with device proof or "Your
        /// only way back." without it.
        /// </summary>
        static void PoserUneLiaisonSociale(UI2ButtonStyle ligne, TextMeshProUGUI etat,
            TextMeshProUGUI raison, string fournisseur, bool lues, string[] lies,
            bool motDePasse, UI2BackendClient.MoyensDeRevenir moyens, bool preuveAppareil,
            string langue)
        {
            if (ligne == null)
            {
                return;
            }
            bool liee = UI2LiaisonsSociales.EstLie(lies, fournisseur);
            bool ouverte = UI2ParcoursSocial.PlaqueOuverte(fournisseur);
            // Une ligne liée reste affichée : la couper couperait le geste de la délier.
            ligne.gameObject.SetActive(ouverte || liee);
            if (!ligne.gameObject.activeSelf)
            {
                return;
            }

            if (etat != null)
            {
                // The state term is a string key resolved in the current language, with "—" as
                // fallback.
                etat.text = UI2Strings.Resolve(UI2LiaisonsSociales.TermeDeLEtat(lues, lies, fournisseur),
                    langue, "—");
            }
            UI2LiaisonsSociales.GesteDeLigne geste = UI2LiaisonsSociales.GesteDuFournisseur(
                lues, lies, fournisseur, motDePasse, moyens.MotDePasseConnu, moyens.AdresseVerifiee);
            UI2LiaisonsSociales.RefusDeDeliaison refus = UI2LiaisonsSociales.RefusDeLaDeliaison(
                lies, fournisseur, motDePasse, moyens.MotDePasseConnu, moyens.AdresseVerifiee);
            // Lier counts only on an open plaque, while Delier stays usable even when the plaque
            // is closed.
            ligne.SetUsable(geste == UI2LiaisonsSociales.GesteDeLigne.Delier
                || (geste == UI2LiaisonsSociales.GesteDeLigne.Lier && ouverte));
            if (raison == null)
            {
                return;
            }
            // Ce qui manque, dit sous la ligne et pas dans un refus.
            string motif = string.Empty;
            // A reason appears in two cases only: an inert linked row, or a closed plaque that
            // would link. In every other case motif stays empty and the reason is hidden.
            if (geste == UI2LiaisonsSociales.GesteDeLigne.Aucun && liee && lues)
            {
                motif = refus == UI2LiaisonsSociales.RefusDeDeliaison.DernierMoyenConnu
                    ? (preuveAppareil
                        ? UI2Strings.Resolve("ui2_compte_deliaison_raison_choisir", langue,
                            "Choose a password.")
                        : UI2Strings.Resolve("ui2_compte_deliaison_raison_seul_moyen", langue,
                            "Your only way back."))
                    : UI2Capabilities.ReasonText("last_credential");
            }
            else if (geste == UI2LiaisonsSociales.GesteDeLigne.Lier && !ouverte)
            {
                // Une plaque fermée dit la raison du catalogue.
                motif = UI2Capabilities.ReasonText(UI2ParcoursSocial.RaisonDeLaPlaque(fournisseur));
            }
            // The reason is rewritten on every call, so text from an earlier redraw never lingers.
            raison.text = motif;
            raison.gameObject.SetActive(!string.IsNullOrEmpty(motif));
            AjusterLaHauteurDeLaLigne(ligne, raison);
        }

        /// <summary>
        /// La ligne prend sa hauteur propre, plus celle de sa raison si elle en a
        /// une.
        /// </summary>
        static void AjusterLaHauteurDeLaLigne(UI2ButtonStyle ligne, TextMeshProUGUI raison)
        {
            // Base height 44 plus, when the reason is active and non-empty, its preferred
            // TextMeshPro height at the current width and a 4-unit gap. Example: a one-line reason
            // measuring 18 gives 44 + 18 + 4 = 66. Before layout (width 1 or less), the font size
            // stands in for the text height.
            RectTransform racine = ligne != null ? ligne.transform as RectTransform : null;
            if (racine == null)
            {
                return;
            }
            float hauteur = 44f;
            if (raison != null && raison.gameObject.activeSelf && !string.IsNullOrEmpty(raison.text))
            {
                float largeur = raison.rectTransform.rect.width;
                float haut = largeur > 1f
                    ? raison.GetPreferredValues(raison.text, largeur, 0).y
                    : raison.fontSize;
                hauteur += Mathf.Max(0f, haut) + 4f;
            }
            if (Mathf.Abs(racine.sizeDelta.y - hauteur) > 0.5f)
            {
                racine.sizeDelta = new Vector2(racine.sizeDelta.x, hauteur);
            }
            // Sa cellule s'adapte aux textes : une hauteur préférée pour eux.
            UnityEngine.UI.LayoutElement element = racine.GetComponent<UnityEngine.UI.LayoutElement>();
            if (element != null)
            {
                element.preferredHeight = hauteur;
            }
        }

        /// <summary>
        /// La liste des liaisons prend la hauteur de ses lignes actives.
        /// </summary>
        void RederiverLaHauteurDeLaListe()
        {
            // Sums the sizeDelta heights of the active rows, just set by
            // AjusterLaHauteurDeLaLigne, plus the group's padding and spacing; unlike the panel,
            // this height is not rounded to 8. With no active row, the list keeps its size and the
            // columns are not rederived.
            if (listeDesLiaisons == null)
            {
                return;
            }
            float hauteur = 0f;
            int lignes = 0;
            for (int i = 0; i < listeDesLiaisons.childCount; i++)
            {
                RectTransform enfant = listeDesLiaisons.GetChild(i) as RectTransform;
                if (enfant == null || !enfant.gameObject.activeSelf)
                {
                    continue;
                }
                hauteur += enfant.sizeDelta.y;
                lignes++;
            }
            if (lignes == 0)
            {
                return;
            }
            UnityEngine.UI.VerticalLayoutGroup dactylo = listeDesLiaisons.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
            if (dactylo != null)
            {
                hauteur += dactylo.padding.top + dactylo.padding.bottom + (lignes - 1) * dactylo.spacing;
            }
            if (Mathf.Abs(listeDesLiaisons.sizeDelta.y - hauteur) > 0.5f)
            {
                listeDesLiaisons.sizeDelta = new Vector2(listeDesLiaisons.sizeDelta.x, hauteur);
            }
            UnityEngine.UI.LayoutElement element = listeDesLiaisons.GetComponent<UnityEngine.UI.LayoutElement>();
            if (element != null)
            {
                element.preferredHeight = hauteur;
            }

            // The columns around the list are then resized to match.
            RederiverLesColonnes();
        }

        /// <summary>
        /// Les deux colonnes ont la hauteur de la plus haute d'entre elles, au
        /// moins celle de la pile qu'elles bordent ; le panneau les embrasse.
        /// </summary>
        void RederiverLesColonnes()
        {
            // Climbs three levels from the list: its stack, that stack's column, then the panel
            // holding the columns. A missing level ends the method.
            if (listeDesLiaisons == null)
            {
                return;
            }
            RectTransform pile = listeDesLiaisons.parent as RectTransform;
            RectTransform colonne = pile != null ? pile.parent as RectTransform : null;
            RectTransform panneauDuAuteur = colonne != null ? colonne.parent as RectTransform : null;
            if (panneauDuAuteur == null)
            {
                return;
            }
            // Measured from the stack's children directly, not from the stack's current rect.
            float hauteurDeLaPile = HauteurDeLaPile(pile);
            if (hauteurDeLaPile <= 0f)
            {
                // Première mesure : la pile n'a pas encore de hauteur.
                return;
            }
            // mov adds the stack's vertical offsets as absolute values. requis is the stack height
            // plus mov, then raised to the tallest active child of the panel. Example: a stack of
            // 300 with offsets 12 and -12 gives 324; if the other column is 340, requis is 340.
            float mov = Mathf.Abs(pile.offsetMin.y) + Mathf.Abs(pile.offsetMax.y);
            float requis = hauteurDeLaPile + mov;

            // requis is never below the current height of any active column, so this pass keeps or
            // raises those heights.
            for (int i = 0; i < panneauDuAuteur.childCount; i++)
            {
                RectTransform enfant = panneauDuAuteur.GetChild(i) as RectTransform;
                if (enfant != null && enfant.gameObject.activeSelf)
                {
                    requis = Mathf.Max(requis, enfant.sizeDelta.y);
                }
            }

            // Each active column that differs from requis by more than half a unit is set to it,
            // along with its LayoutElement preferred height.
            for (int i = 0; i < panneauDuAuteur.childCount; i++)
            {
                RectTransform enfant = panneauDuAuteur.GetChild(i) as RectTransform;
                if (enfant == null || !enfant.gameObject.activeSelf
                    || Mathf.Abs(enfant.sizeDelta.y - requis) <= 0.5f)
                {
                    continue;
                }
                enfant.sizeDelta = new Vector2(enfant.sizeDelta.x, requis);
                UnityEngine.UI.LayoutElement element = enfant.GetComponent<UnityEngine.UI.LayoutElement>();
                if (element != null)
                {
                    element.preferredHeight = requis;
                }
            }

            // The panel gets the same height, and so does its LayoutElement.
            if (Mathf.Abs(panneauDuAuteur.sizeDelta.y - requis) > 0.5f)
            {
                panneauDuAuteur.sizeDelta = new Vector2(panneauDuAuteur.sizeDelta.x, requis);
                UnityEngine.UI.LayoutElement elementDuPanneau = panneauDuAuteur.GetComponent<UnityEngine.UI.LayoutElement>();
                if (elementDuPanneau != null)
                {
                    elementDuPanneau.preferredHeight = requis;
                }
            }
        }

        /// <summary>
        /// Same sum as the list: the active children's sizeDelta heights, plus vertical padding and
        /// spacing from a VerticalLayoutGroup if present. It returns 0 for a null stack or one
        /// without active children, which RederiverLesColonnes treats as not measured yet.
        /// </summary>
        static float HauteurDeLaPile(RectTransform pile)
        {
            if (pile == null)
            {
                return 0f;
            }
            float somme = 0f;
            int comptes = 0;
            for (int i = 0; i < pile.childCount; i++)
            {
                RectTransform enfant = pile.GetChild(i) as RectTransform;
                if (enfant == null || !enfant.gameObject.activeSelf)
                {
                    continue;
                }
                somme += enfant.sizeDelta.y;
                comptes++;
            }
            if (comptes == 0)
            {
                return 0f;
            }
            UnityEngine.UI.VerticalLayoutGroup dactylo = pile.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
            if (dactylo != null)
            {
                somme += dactylo.padding.top + dactylo.padding.bottom + (comptes - 1) * dactylo.spacing;
            }
            return somme;
        }

        /// <summary>
        /// One branch per account state. Rows with nothing to do are closed through
        /// PoserUneLigneSansGeste; rows with a gesture go through PoserUneLiaison with the
        /// capability that gesture needs. GesteDeLaLigneEmail switches on the same state, so the
        /// two must stay in step.
        /// </summary>
        void PoserLaLigneEmail(EtatDuCompte etat, string langue)
        {
            switch (etat)
            {
                case EtatDuCompte.CompletVerifie:
                    PoserUneLigneSansGeste(liaisonEmail, etatEmail, raisonEmail,
                        UI2Strings.Resolve("ui2_compte_lie", langue, "LINKED"), string.Empty);
                    break;

                // Une adresse à confirmer : la ligne ouvre la vérification.
                case EtatDuCompte.CompletNonVerifie:
                    PoserUneLiaison(liaisonEmail, etatEmail, raisonEmail,
                        UI2Strings.Resolve("ui2_compte_a_verifier", langue, "TO VERIFY"),
                        "email_verification", langue);
                    break;

                // L'adresse reprise : la ligne ouvre la pose d'une nouvelle adresse.
                case EtatDuCompte.CompletSansIdentifiant:
                    PoserUneLiaison(liaisonEmail, etatEmail, raisonEmail,
                        UI2Strings.Resolve("ui2_compte_adresse_retiree_etat", langue, "TAKEN BACK"),
                        "email_verification", langue);
                    break;

                // A socially created account gets a sentence naming its first linked provider
                // instead of a gesture.
                case EtatDuCompte.CompletNeSocial:
                    PoserUneLigneSansGeste(liaisonEmail, etatEmail, raisonEmail,
                        UI2Strings.Resolve("ui2_compte_non_lie", langue, "NOT LINKED"),
                        PhraseDuCompteNeSocial(langue));
                    break;

                case EtatDuCompte.CompletSansAdresse:
                    // Ajouter une adresse demande la preuve de l'appareil ou un mot de passe.
                    if (UI2Auth.PreuveDeLAppareilDisponible || AUnMotDePasseLu())
                    {
                        // Opened under email_verification. When that capability is open,
                        // PoserUneLiaison leaves the reason empty, and it is replaced just below
                        // by the add-address hint.
                        PoserUneLiaison(liaisonEmail, etatEmail, raisonEmail,
                            UI2Strings.Resolve("ui2_compte_non_lie", langue, "NOT LINKED"),
                            "email_verification", langue);
                        if (raisonEmail != null && UI2Capabilities.IsAvailable("email_verification"))
                        {
                            raisonEmail.text = UI2Strings.Resolve("ui2_compte_ajouter_adresse", langue,
                                "Add an address.");
                            raisonEmail.gameObject.SetActive(true);
                        }
                        break;
                    }
                    // Without device proof or a known password, the row reads NOT LINKED but stays
                    // closed.
                    PoserUneLigneSansGeste(liaisonEmail, etatEmail, raisonEmail,
                        UI2Strings.Resolve("ui2_compte_non_lie", langue, "NOT LINKED"), string.Empty);
                    break;

                // Only Invite reaches the default, since every full-account state has its own
                // case; a guest's row follows account_link.
                default:
                    PoserUneLiaison(liaisonEmail, etatEmail, raisonEmail,
                        UI2Strings.Resolve("ui2_compte_non_lie", langue, "NOT LINKED"),
                        "account_link", langue);
                    break;
            }
        }

        /// <summary>
        /// La phrase d'un compte social sans adresse, qui nomme le fournisseur.
        /// </summary>
        static string PhraseDuCompteNeSocial(string langue)
        {
            // Falls back to the generic sentence when the social state was not read or lists no
            // provider; otherwise it names the first entry of the linked list.
            UI2LiaisonsSociales.LireLeCompte(out bool lu, out string[] lies, out bool _);
            if (!lu || lies == null || lies.Length == 0)
            {
                return UI2Strings.Resolve("ui2_compte_sans_adresse", langue, "Adding an address: soon.");
            }
            return UI2Strings.Format("ui2_compte_ne_social_sans_adresse", langue,
                "You sign in with {0}. Adding an address: soon.",
                UI2ParcoursSocial.NomDuFournisseur(lies[0]));
        }

        /// <summary>
        /// Un état que rien à faire ne change ferme le geste.
        /// </summary>
        static void PoserUneLigneSansGeste(UI2ButtonStyle ligne, TextMeshProUGUI etat,
            TextMeshProUGUI raison, string texteEtat, string texteRaison)
        {
            // Writes the state text and makes the row unusable. A null reason text becomes empty,
            // which hides the reason object.
            if (etat != null)
            {
                etat.text = texteEtat;
            }
            if (ligne != null)
            {
                ligne.SetUsable(false);
            }
            if (raison != null)
            {
                raison.text = texteRaison ?? string.Empty;
                raison.gameObject.SetActive(!string.IsNullOrEmpty(raison.text));
            }
        }

        /// <summary>
        /// Le geste de la ligne email, celui de son état et rien d'autre.
        /// </summary>
        public void GesteDeLaLigneEmail()
        {
            // Re-reads the state at press time, so a row drawn before a change still does what the
            // current state needs. CompletVerifie and CompletNeSocial have no gesture: the row
            // gives refusal feedback and the screen is redrawn.
            switch (EtatDeCompte())
            {
                case EtatDuCompte.Invite:
                    Lier();
                    break;
                case EtatDuCompte.CompletNonVerifie:
                    Verifier();
                    break;
                case EtatDuCompte.CompletSansIdentifiant:
                    PoserUneNouvelleAdresse();
                    break;
                case EtatDuCompte.CompletSansAdresse:
                    AjouterUneAdresse();
                    break;
                default:
                    if (liaisonEmail != null)
                    {
                        liaisonEmail.Refuse();
                    }
                    Poser();
                    break;
            }
        }

        /// <summary>
        /// Wraps UI2Auth.MotDePasseConnu.
        /// </summary>
        static bool AUnMotDePasseLu()
        {
            return UI2Auth.MotDePasseConnu;
        }

        /// <summary>
        /// True only when the social state was read and the provider appears in the linked list.
        /// </summary>
        static bool FournisseurLie(string fournisseur)
        {
            UI2LiaisonsSociales.LireLeCompte(out bool lu, out string[] lies, out bool _);
            return lu && UI2LiaisonsSociales.EstLie(lies, fournisseur);
        }

        /// <summary>
        /// La phrase d'un retrait refusé parce que c'est le dernier moyen de revenir.
        /// </summary>
        static string PhraseDuDernierMoyenConnu(string langue)
        {
            // Without device proof, the linked provider is the only way back at all. With it, the
            // device still works, so the sentence asks for a password or an address first.
            if (!UI2Auth.PreuveDeLAppareilDisponible)
            {
                return UI2Strings.Resolve("ui2_compte_deliaison_refusee_seul_moyen", langue,
                    "That's your only way back into this account, so it stays linked.");
            }
            return UI2Strings.Resolve("ui2_compte_deliaison_refusee_choisir", langue,
                "It's your only way back outside this device. Choose a password or add an address first.");
        }

        /// <summary>
        /// Ouvre l'ajout d'une adresse au compte qui n'en a pas.
        /// </summary>
        public void AjouterUneAdresse()
        {
            // A stale press, with the state no longer CompletSansAdresse, only redraws. A closed
            // email_verification capability refuses and writes its reason into the message.
            if (EtatDeCompte() != EtatDuCompte.CompletSansAdresse)
            {
                Poser();
                return;
            }
            if (!UI2Capabilities.IsAvailable("email_verification"))
            {
                Refuser(liaisonEmail);
                DireLaRaison(UI2Capabilities.ResolveReasonCode("email_verification"));
                return;
            }
            // Clears the previous sentence before a modal opens, so the Poser callback does not
            // show an old result.
            phraseDuDernierGeste = null;
            bool ouvert;
            // Device proof is preferred over a known password. With neither, the press is refused
            // and the screen redrawn. If the chosen modal fails to open, the message shows the
            // screen_not_built reason.
            if (UI2Auth.PreuveDeLAppareilDisponible)
            {
                ouvert = UI2LoginModal.OuvrirLAdresseDuCompteDAppareil(Poser, null);
            }
            else if (AUnMotDePasseLu())
            {
                // On a un mot de passe : l'ajout passe par lui.
                ouvert = UI2LoginModal.Ouvrir(UI2LoginModal.Mode.NouvelleAdresse, Poser, null,
                    "ui2_login_message_adresse_identifiant", false);
            }
            else
            {
                Refuser(liaisonEmail);
                Poser();
                return;
            }
            if (!ouvert)
            {
                Refuser(liaisonEmail);
                DireLaRaison("screen_not_built");
            }
        }

        /// <summary>
        /// Both social rows share GesteDeLaLigneSociale, each passing its own provider key and row.
        /// </summary>
        public void GesteDeLaLigneGoogle()
        {
            GesteDeLaLigneSociale("google", liaisonGoogle);
        }

        public void GesteDeLaLigneFacebook()
        {
            GesteDeLaLigneSociale("facebook", liaisonFacebook);
        }

        void GesteDeLaLigneSociale(string fournisseur, UI2ButtonStyle ligne)
        {
            // Reads the social state and the ways back fresh at press time, and asks for the same
            // gesture that was used to draw the row.
            UI2LiaisonsSociales.LireLeCompte(out bool lu, out string[] lies, out bool motDePasse);
            UI2BackendClient.MoyensDeRevenir moyens = UI2Auth.MoyensDeRevenir;
            UI2LiaisonsSociales.GesteDeLigne geste = UI2LiaisonsSociales.GesteDuFournisseur(
                lu, lies, fournisseur, motDePasse, moyens.MotDePasseConnu, moyens.AdresseVerifiee);
            // For a linked row whose unlink is refused as the last known way back, the press sets
            // the explaining sentence and clears any failure marker. Every inert press then
            // refuses and redraws.
            if (geste == UI2LiaisonsSociales.GesteDeLigne.Aucun)
            {
                // Une ligne inerte dit sa raison quand c'est le dernier moyen de revenir.
                if (lu && UI2LiaisonsSociales.EstLie(lies, fournisseur)
                    && UI2LiaisonsSociales.RefusDeLaDeliaison(lies, fournisseur, motDePasse,
                        moyens.MotDePasseConnu, moyens.AdresseVerifiee)
                        == UI2LiaisonsSociales.RefusDeDeliaison.DernierMoyenConnu)
                {
                    phraseDuDernierGeste = PhraseDuDernierMoyenConnu(UI2Strings.CurrentLanguageCode());
                    fournisseurEnEchec = null;
                }
                Refuser(ligne);
                Poser();
                return;
            }
            // Whether a password must come before the browser depends on whether this is a full
            // account and on the password flag read above.
            bool exigeMotDePasse = UI2ParcoursLiaison.MotDePasseExigeAvantLeNavigateur(
                EtatDeCompte() != EtatDuCompte.Invite, motDePasse);
            // To link: with no proof needed the flow starts at once. With device proof, the marker
            // string is sent instead of a password. Otherwise the proof modal collects a password
            // and starts the flow with it.
            if (geste == UI2LiaisonsSociales.GesteDeLigne.Lier)
            {
                if (!exigeMotDePasse)
                {
                    DemarrerUneLiaisonSociale(fournisseur, null, ligne);
                    return;
                }
                if (UI2Auth.PreuveDeLAppareilDisponible)
                {
                    DemarrerUneLiaisonSociale(fournisseur,
                        "\u0001bbb-preuve-par-l-appareil", ligne);
                    return;
                }
                DemanderLaPreuve(ligne, mot => DemarrerUneLiaisonSociale(fournisseur, mot, ligne));
                return;
            }
            // Any other gesture is an unlink, which goes through a confirmation first.
            DemanderLaDeliaison(fournisseur, ligne, exigeMotDePasse);
        }

        /// <summary>
        /// La demande d'un mot de passe déjà choisi, pour lier comme pour délier.
        /// </summary>
        void DemanderLaPreuve(UI2ButtonStyle ligne, System.Action<string> quandPrete)
        {
            // quandPrete runs with what the player entered. If the modal cannot open, the row is
            // refused and screen_not_built is shown.
            if (UI2PreuveModal.Demander(
                "ui2_preuve_titre", "ui2_preuve_message", quandPrete))
            {
                return;
            }
            Refuser(ligne);
            DireLaRaison("screen_not_built");
        }

        /// <summary>
        /// Lance le parcours de liaison d'une plateforme.
        /// </summary>
        void DemarrerUneLiaisonSociale(string fournisseur, string motDePasse, UI2ButtonStyle ligne)
        {
            // Without a current social routine the link cannot start, and the message shows
            // backend_unreachable.
            UI2SocialRoutine moteur = UI2SocialRoutine.Courante;
            if (moteur == null)
            {
                DireLaRaison("backend_unreachable");
                return;
            }
            // Les rappels d'un écran nettoyé entre-temps ne reçoivent rien.
            int mienne = generation;
            // Remembered so focus can return to this row once the flow ends, see EntreeDeReprise.
            ligneDuParcours = ligne;
            // The flags describe this request. Any non-empty proof counts as sent, and the
            // line-break flag comes from UI2Auth.ContientUnRetourALaLigne. The device flag is set
            // only for the exact marker string. A later PreuveExigee refusal is phrased from these
            // flags.
            preuveEnvoyeeAuDernierGeste = !string.IsNullOrEmpty(motDePasse);
            preuveAvecRetourAuDernierGeste = UI2Auth.ContientUnRetourALaLigne(motDePasse);
            preuveParLAppareilAuDernierGeste = string.Equals(
                motDePasse, "\u0001bbb-preuve-par-l-appareil", System.StringComparison.Ordinal);
            phraseDuDernierGeste = null;
            fournisseurEnEchec = null;
            // Both callbacks compare the captured generation with the current one, so once Cleanup
            // raises it, neither a verdict nor a step update reaches this screen.
            moteur.LancerUneLiaison(fournisseur, motDePasse,
                verdict => { if (mienne == generation) SurLeVerdictDeLiaison(verdict); },
                () => { if (mienne == generation) SurLEtapeDuParcours(); });
        }

        /// <summary>
        /// Raised only by Cleanup. Guarded callbacks capture its value when their request goes out
        /// and do nothing if it has changed since.
        /// </summary>
        int generation;

        /// <summary>
        /// La ligne du geste ouvert, où le focus revient après le parcours.
        /// </summary>
        UI2ButtonStyle ligneDuParcours;

        /// <summary>J'ai fini : l'échange part, le jeu continue à attendre.</summary>
        public void JAiFiniLeSocial()
        {
            // Uses the existing routine only; with none, pressing does nothing.
            UI2SocialRoutine routine = UI2SocialRoutine.Existante;
            if (routine != null)
                routine.JAiFini();
        }

        /// <summary>Annuler : le parcours se clôt, le compte revient.</summary>
        public void AnnulerLeSocial()
        {
            // Also called by Cleanup; with no routine it does nothing.
            UI2SocialRoutine routine = UI2SocialRoutine.Existante;
            if (routine != null)
                routine.Annuler();
        }

        /// <summary>
        /// Le bloc d'attente est affiché.
        /// </summary>
        public bool EnAttenteSociale => blocAttenteSociale != null && blocAttenteSociale.gameObject.activeSelf;

        /// <summary>
        /// Called on each step of the social flow. It updates the wait block and navigation, and
        /// refocuses only while the routine runs with the wait block hidden, so focus is not pulled
        /// away from the wait buttons while they show.
        /// </summary>
        void SurLEtapeDuParcours()
        {
            PoserLAttenteSociale();
            RecoudreLaNavigation();
            UI2SocialRoutine routine = UI2SocialRoutine.Existante;
            if (routine != null && routine.EnCours
                && !EnAttenteSociale)
            {
                RattraperLeFocus();
            }
            // Height comes last, once the wait block and the list have swapped visibility.
            RederiverLaHauteurDuPanneau();
        }

        /// <summary>
        /// vivant (waiting for the browser) decides what is shown, so the wait block and the list
        /// of rows are never both active. encore (routine running) covers a longer span, and for
        /// all of it the panel's CanvasGroup refuses interaction.
        /// </summary>
        void PoserLAttenteSociale()
        {
            UI2SocialRoutine routine = UI2SocialRoutine.Existante;
            bool vivant = routine != null && routine.AttendLeNavigateur;
            bool encore = routine != null && routine.EnCours;
            if (blocAttenteSociale != null && blocAttenteSociale.gameObject.activeSelf != vivant)
                blocAttenteSociale.gameObject.SetActive(vivant);
            // A list whose active state equals vivant is in the wrong state, so it is set to the
            // opposite of vivant.
            if (listeDesLiaisons != null && listeDesLiaisons.gameObject.activeSelf == vivant)
                listeDesLiaisons.gameObject.SetActive(!vivant);
            if (groupePanneau != null)
                groupePanneau.interactable = !encore;
            if (vivant)
            {
                string langue = UI2Strings.CurrentLanguageCode();
                if (titreAttenteSociale != null)
                    titreAttenteSociale.text = UI2Strings.Resolve(
                        "ui2_connexion_sociale_attente_titre", langue, "FINISH SIGNING IN IN YOUR BROWSER");
                if (consigneAttenteSociale != null)
                    consigneAttenteSociale.text = UI2Strings.Resolve(
                        "ui2_connexion_sociale_attente_consigne", langue,
                        "We'll pick it up automatically when you come back.");
            }
            // The columns are rederived because the list's visibility may just have changed.
            RederiverLesColonnes();
        }

        /// <summary>
        /// Le panneau de confirmation de la déliaison.
        /// </summary>
        void DemanderLaDeliaison(string fournisseur, UI2ButtonStyle ligne, bool preuveExigee)
        {
            // Copies the arguments into locals captured by the confirm callback. The message key
            // depends on whether a password is known. If the confirm modal fails to open, the
            // message shows screen_not_built.
            string nom = fournisseur;
            UI2ButtonStyle laLigne = ligne;
            bool laPreuve = preuveExigee;
            string message = UI2Auth.MotDePasseConnu
                ? "ui2_liaison_delier_message"
                : "ui2_liaison_delier_message_sans_mot_de_passe";
            if (!UI2ConfirmModal.DemanderAvecLibelles(
                "ui2_liaison_delier_titre", message, "ui2_liaison_delier_oui",
                "ui2_liaison_delier_non", () => Delier(nom, laLigne, laPreuve)))
            {
                DireLaRaison("screen_not_built");
            }
        }

        /// <summary>
        /// Runs after the confirmation. It clears the last sentence, the failure marker and the
        /// device flag. It then refuses, with a sentence, when UI2Auth reports that no way back
        /// would remain once this provider is removed.
        /// </summary>
        void Delier(string fournisseur, UI2ButtonStyle ligne, bool preuveExigee)
        {
            phraseDuDernierGeste = null;
            fournisseurEnEchec = null;
            preuveParLAppareilAuDernierGeste = false;
            // Le dernier moyen de revenir ne se délie pas.
            if (!UI2Auth.MoyensDeRevenir.ConnuApresLaDeliaison(FournisseurLie(fournisseur)))
            {
                preuveEnvoyeeAuDernierGeste = false;
                preuveAvecRetourAuDernierGeste = false;
                Refuser(ligne);
                phraseDuDernierGeste = PhraseDuDernierMoyenConnu(UI2Strings.CurrentLanguageCode());
                Poser();
                return;
            }
            // Three routes follow. With no proof required, null is sent. With device proof, the
            // marker string is sent and the device flag set. Otherwise the proof modal supplies
            // the password. Each route first sets the proof flags to match what it sends, and all
            // report to SurLeVerdictDeLiaison.
            if (!preuveExigee)
            {
                preuveEnvoyeeAuDernierGeste = false;
                preuveAvecRetourAuDernierGeste = false;
                UI2Auth.DelierUnFournisseur(fournisseur, null, SurLeVerdictDeLiaison);
                return;
            }
            if (UI2Auth.PreuveDeLAppareilDisponible)
            {
                preuveEnvoyeeAuDernierGeste = true;
                preuveAvecRetourAuDernierGeste = false;
                preuveParLAppareilAuDernierGeste = true;
                UI2Auth.DelierUnFournisseur(fournisseur,
                    "\u0001bbb-preuve-par-l-appareil", SurLeVerdictDeLiaison);
                return;
            }
            DemanderLaPreuve(ligne, preuve =>
            {
                preuveEnvoyeeAuDernierGeste = !string.IsNullOrEmpty(preuve);
                preuveAvecRetourAuDernierGeste = UI2Auth.ContientUnRetourALaLigne(preuve);
                UI2Auth.DelierUnFournisseur(fournisseur, preuve, SurLeVerdictDeLiaison);
            });
        }

        /// <summary>
        /// Handles every link and unlink result. An AdresseTenueSansPreuve refusal first tries the
        /// hand-over question. When that question is taken, handling stops here, and the routine's
        /// later verdict comes back through this same method.
        /// </summary>
        void SurLeVerdictDeLiaison(UI2ParcoursSocial.Verdict verdict)
        {
            // Une adresse tenue ailleurs pose d'abord la question de la cession.
            if (UI2ParcoursLiaison.RefusDunResultat(verdict.resultat)
                    == UI2ParcoursLiaison.Refus.AdresseTenueSansPreuve
                && PoserLaQuestionDeCession(verdict))
            {
                return;
            }
            // Success uses the flow's own sentence and failure goes through
            // PhraseDunRefusDeLiaison. An empty sentence is stored as null, so Poser adds nothing.
            string phrase = verdict.Reussi
                ? UI2ParcoursSocial.Phrase(verdict, UI2Strings.CurrentLanguageCode())
                : PhraseDunRefusDeLiaison(verdict);
            phraseDuDernierGeste = string.IsNullOrEmpty(phrase) ? null : phrase;
            // Un échec de liaison s'attache à la ligne de la plateforme.
            bool echec = !verdict.Reussi
                && verdict.issue != UI2ParcoursSocial.Issue.AnnuleDansLeJeu
                && verdict.issue != UI2ParcoursSocial.Issue.Deliee;
            // The provider is trimmed and lower-cased, so "Google " matches the "google" key.
            // In-game cancellations and Deliee outcomes are not failures and leave no marker.
            fournisseurEnEchec = echec && !string.IsNullOrEmpty(verdict.fournisseur)
                ? verdict.fournisseur.Trim().ToLowerInvariant()
                : null;
            // The redraw shows the sentence and, through PoserLesLiaisonsSociales, the failure
            // line under the provider's row.
            Poser();
        }

        /// <summary>
        /// La question de la cession : le parcours la prend, le modal la pose.
        /// </summary>
        bool PoserLaQuestionDeCession(UI2ParcoursSocial.Verdict verdict)
        {
            // Returns true only when three things hold: the routine has posed the question, it
            // accepted new guarded callbacks, and the hand-over modal opened. The modal's first
            // and third actions renounce, and the second hands over. If the modal fails to open
            // after the routine took the question, the routine renounces and false lets the caller
            // phrase the refusal normally.
            UI2SocialRoutine routine = UI2SocialRoutine.Existante;
            if (routine == null || !routine.QuestionDeCessionPosee)
            {
                return false;
            }
            int mienne = generation;
            if (!routine.PrendreLaQuestionDeCession(
                    v => { if (mienne == generation) SurLeVerdictDeLiaison(v); },
                    () => { if (mienne == generation) SurLEtapeDuParcours(); }))
            {
                return false;
            }
            if (UI2CessionModal.Demander(AdresseDuCompte(), verdict.fournisseur,
                    () => routine.RenoncerALaCession(),
                    () => routine.Ceder(),
                    () => routine.RenoncerALaCession()))
            {
                return true;
            }
            routine.RenoncerALaCession();
            return false;
        }

        /// <summary>
        /// The stored account's trimmed email, or empty when there is none; it is passed to the
        /// hand-over modal.
        /// </summary>
        string AdresseDuCompte()
        {
            if (UI2CompteAppareil.TryLireCompte(out UI2CompteAppareil.DonneesCompte compte)
                && !string.IsNullOrWhiteSpace(compte.email))
            {
                return compte.email.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// La phrase d'un refus prononcé par le serveur, branche par branche.
        /// </summary>
        string PhraseDunRefusDeLiaison(UI2ParcoursSocial.Verdict verdict)
        {
            // Non-refusal failures use the flow's own sentence. For PreuveExigee, the flags pick
            // the text. A device proof gives the device-proof-unavailable sentence. No proof sent,
            // or a proof without the line-break flag, goes to PhraseDunePreuveExigee. A proof sent
            // with the line-break flag gets the paste sentence.
            string langue = UI2Strings.CurrentLanguageCode();
            if (verdict.issue != UI2ParcoursSocial.Issue.Refus)
            {
                return UI2ParcoursSocial.Phrase(verdict, langue);
            }
            UI2ParcoursLiaison.Refus motif = UI2ParcoursLiaison.RefusDunResultat(verdict.resultat);
            if (motif == UI2ParcoursLiaison.Refus.PreuveExigee)
            {
                if (preuveParLAppareilAuDernierGeste)
                {
                    return UI2Auth.Phrase(UI2Auth.Motif.PreuveDAppareilIndisponible, 0, langue);
                }
                if (!preuveEnvoyeeAuDernierGeste || !preuveAvecRetourAuDernierGeste)
                {
                    return UI2ParcoursLiaison.PhraseDunePreuveExigee(
                        preuveEnvoyeeAuDernierGeste, langue);
                }
                return UI2Auth.PhraseDuCollage(langue);
            }
            // Refus.Aucun has no specific mapping, so the flow's sentence is kept.
            // LiaisonSuspendue passes the server's seconds into its sentence. Every other motif
            // has its own link phrase naming the provider.
            if (motif == UI2ParcoursLiaison.Refus.Aucun)
            {
                return UI2ParcoursSocial.Phrase(verdict, langue);
            }
            if (motif == UI2ParcoursLiaison.Refus.LiaisonSuspendue)
            {
                return UI2Auth.Phrase(UI2Auth.Motif.LiaisonSuspendueApresReprise, verdict.resultat.Secondes, langue);
            }
            return UI2ParcoursLiaison.Phrase(motif, verdict.fournisseur, langue);
        }

        /// <summary>
        /// Refusal feedback is given only for a non-null row that is active in the hierarchy.
        /// </summary>
        static void Refuser(UI2ButtonStyle ligne)
        {
            if (ligne != null && ligne.gameObject.activeInHierarchy)
            {
                ligne.Refuse();
            }
        }

        /// <summary>
        /// Replaces the whole message text with the capability reason for code; the next Poser
        /// rewrites it.
        /// </summary>
        void DireLaRaison(string code)
        {
            if (message != null)
            {
                message.text = UI2Capabilities.ReasonText(code);
            }
        }

        /// <summary>
        /// Les chaînes de navigation verticale de l'écran, recousues à chaque pose.
        /// </summary>
        public void RecoudreLaNavigation()
        {
            // Pendant l'attente, seuls J'ai fini et Annuler se suivent.
            if (EnAttenteSociale)
            {
                // While waiting, only the two wait buttons loop on each other.
                CoudreVerticalement(Sel(boutonJAiFini), Sel(boutonAnnulerSocial));
                return;
            }
            // Builds two separate vertical loops: the main entries in this order, and the column
            // of rows. Entries inactive in the hierarchy are left out, so each loop closes over
            // what is visible.
            CoudreVerticalement(
                champEmail,
                Sel(boutonVerifier),
                Sel(boutonPseudo),
                Sel(boutonLier),
                Sel(promptRetour),
                Sel(boutonCopier),
                Sel(boutonSupprimer));
            // Les lignes de liaison forment leur propre chaîne.
            CoudreVerticalement(
                Sel(liaisonEmail),
                Sel(liaisonGoogle),
                Sel(liaisonFacebook),
                Sel(boutonDeconnexion));
        }

        /// <summary>
        /// Keeps non-null, active, first-seen entries in order, then gives each explicit navigation
        /// with up and down wrapping around. Example with A, B, C: A up is C, A down is B, C down
        /// is A. A single entry points to itself, and an empty list changes nothing. Left and right
        /// keep their previous values.
        /// </summary>
        static void CoudreVerticalement(params UnityEngine.UI.Selectable[] candidats)
        {
            var vivants = new List<UnityEngine.UI.Selectable>(candidats.Length);
            for (int i = 0; i < candidats.Length; i++)
            {
                if (candidats[i] != null && candidats[i].gameObject.activeInHierarchy && !vivants.Contains(candidats[i]))
                {
                    vivants.Add(candidats[i]);
                }
            }
            int n = vivants.Count;
            for (int i = 0; i < n; i++)
            {
                UnityEngine.UI.Navigation navigation = vivants[i].navigation;
                navigation.mode = UnityEngine.UI.Navigation.Mode.Explicit;
                navigation.selectOnUp = vivants[(i - 1 + n) % n];
                navigation.selectOnDown = vivants[(i + 1) % n];
                vivants[i].navigation = navigation;
            }
        }

        /// <summary>
        /// Le focus revient à la première entrée de cet écran que l'on peut
        /// rejoindre, quand il s'est perdu.
        /// </summary>
        void RattraperLeFocus()
        {
            RattraperLeFocus(true);
        }

        /// <summary>
        /// initialSelection always takes the first reachable entry, even when focus is not moved.
        /// Focus is moved only in play mode, with the screen open and, when exigerLeSommet is true,
        /// on top.
        /// </summary>
        void RattraperLeFocus(bool exigerLeSommet)
        {
            UnityEngine.UI.Selectable premiere = PremiereEntreeVivante();
            if (premiere != null)
            {
                initialSelection = premiere.gameObject;
            }
            if (!Application.isPlaying || premiere == null || !IsOpen
                || (exigerLeSommet && !IsTopMenu()))
            {
                return;
            }
            UnityEngine.EventSystems.EventSystem systeme
                = UnityEngine.EventSystems.EventSystem.current;
            if (systeme == null)
            {
                return;
            }
            UnityEngine.GameObject courant = systeme.currentSelectedGameObject;
            // Focus counts as lost when nothing is selected, or when the selection is one of this
            // screen's objects that became inactive. An active selection elsewhere is left alone.
            bool focusPerdu = courant == null
                || (!courant.activeInHierarchy && courant.transform.IsChildOf(transform));
            // While waiting, focus that sits on this screen but outside the wait block is also
            // moved.
            bool focusChezSoiMalPosteAttendu = courant != null && EnAttenteSociale
                && courant.transform.IsChildOf(transform)
                && !courant.transform.IsChildOf(blocAttenteSociale);
            if (focusPerdu || focusChezSoiMalPosteAttendu)
            {
                // The row remembered from the last flow wins over the first entry. UIManager makes
                // the selection when it exists; otherwise the EventSystem does it directly.
                UnityEngine.UI.Selectable cible = EntreeDeReprise() ?? premiere;
                if (Singleton<UIManager>.InstanceExists)
                {
                    Singleton<UIManager>.Instance.SetSelectedGameObject(cible.gameObject);
                }
                else
                {
                    systeme.SetSelectedGameObject(cible.gameObject);
                }
            }
        }

        /// <summary>
        /// L'entrée où le joueur se trouvait quand le parcours l'a pris, une fois.
        /// </summary>
        UnityEngine.UI.Selectable EntreeDeReprise()
        {
            // Returns nothing while waiting, and keeps ligneDuParcours for later. Otherwise it
            // clears the field before checking the row, so the row is offered at most once even if
            // it is now hidden.
            if (EnAttenteSociale || ligneDuParcours == null)
            {
                return null;
            }
            UnityEngine.UI.Selectable ligne = Sel(ligneDuParcours);
            ligneDuParcours = null;
            if (ligne == null || !ligne.gameObject.activeInHierarchy)
            {
                return null;
            }
            return ligne;
        }

        /// <summary>
        /// Focus is repaired when the screen becomes current again, with the top-menu requirement.
        /// </summary>
        public override void Resume()
        {
            base.Resume();
            RattraperLeFocus();
        }

        /// <summary>
        /// Raising generation first makes every guarded callback inert, including any triggered by
        /// the cancel below. The per-gesture state is then cleared, so the next opening starts
        /// without an old sentence, failure line or return row.
        /// </summary>
        public override void Cleanup()
        {
            // Les rappels en cours ne reviennent plus sur cet écran.
            generation++;
            AnnulerLeSocial();
            ligneDuParcours = null;
            phraseDuDernierGeste = null;
            fournisseurEnEchec = null;
            preuveParLAppareilAuDernierGeste = false;
            base.Cleanup();
        }

        /// <summary>
        /// L'entrée posée en premier.
        /// </summary>
        public UnityEngine.UI.Selectable PremiereEntreeVivante()
        {
            // While waiting, J'ai fini comes first if active. Otherwise two passes run over link,
            // verify, email row, pseudo and back. The first pass wants an entry that is active and
            // interactable; the second accepts any active one, so focus still lands somewhere when
            // all are disabled. Returns null only when none is active.
            if (EnAttenteSociale)
            {
                UnityEngine.UI.Selectable attente = Sel(boutonJAiFini);
                if (attente != null && attente.gameObject.activeInHierarchy)
                {
                    return attente;
                }
            }
            UnityEngine.UI.Selectable[] candidats =
            {
                Sel(boutonLier),
                Sel(boutonVerifier),
                Sel(liaisonEmail),
                Sel(boutonPseudo),
                Sel(promptRetour)
            };
            for (int passe = 0; passe < 2; passe++)
            {
                for (int i = 0; i < candidats.Length; i++)
                {
                    if (candidats[i] != null && candidats[i].gameObject.activeInHierarchy
                        && (passe == 1 || candidats[i].IsInteractable()))
                    {
                        return candidats[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The Selectable on the style's object, used for navigation and focus; Button and
        /// TMP_InputField both qualify as Selectable.
        /// </summary>
        static UnityEngine.UI.Selectable Sel(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<UnityEngine.UI.Selectable>() : null;
        }

        /// <summary>
        /// Every configured platform row shows SOON, hides its reason and stays unusable. These
        /// rows are not part of the navigation loops.
        /// </summary>
        void PoserLesPlateformes(string langue)
        {
            if (liaisonsPlateformes == null)
            {
                return;
            }
            string bientot = UI2Strings.Resolve("ui2_compte_bientot", langue, "SOON");
            for (int i = 0; i < liaisonsPlateformes.Length; i++)
            {
                LignePlateforme ligne = liaisonsPlateformes[i];
                if (ligne == null)
                {
                    continue;
                }
                if (ligne.etat != null)
                {
                    ligne.etat.text = bientot;
                }
                if (ligne.raison != null)
                {
                    ligne.raison.text = string.Empty;
                    ligne.raison.gameObject.SetActive(false);
                }
                if (ligne.bouton != null)
                {
                    // Lecture seule.
                    ligne.bouton.SetUsable(false);
                }
            }
        }

        // La ligne suit la capacité qu'on lui donne ; fermée, elle dit la raison.
        static void PoserUneLiaison(UI2ButtonStyle ligne, TextMeshProUGUI etat, TextMeshProUGUI raison,
            string texteEtat, string capacite, string langue)
        {
            // The state text is written even when the row is null. An open capability clears the
            // reason. A closed one shows the reason text for the resolved code, or nothing when no
            // code resolves.
            if (etat != null)
            {
                etat.text = texteEtat;
            }
            if (ligne == null)
            {
                return;
            }
            bool ouverte = UI2Capabilities.IsAvailable(capacite);
            ligne.SetUsable(ouverte);
            if (raison != null)
            {
                string code = ouverte ? null : UI2Capabilities.ResolveReasonCode(capacite);
                string motif = string.IsNullOrEmpty(code) ? string.Empty : UI2Capabilities.ReasonText(code);
                raison.text = motif ?? string.Empty;
                raison.gameObject.SetActive(!string.IsNullOrEmpty(raison.text));
            }
        }

        /// <summary>Le modal de changement de pseudo.</summary>
        public string renommerScreenName = "UI2RenameScreen";

        public void ChangerDePseudo()
        {
            // Opens the modal named by the public renommerScreenName field; if it fails to open,
            // the button gives refusal feedback.
            if (!UI2Menus.OpenModal(renommerScreenName) && boutonPseudo != null)
            {
                boutonPseudo.Refuse();
            }
        }

        /// <summary>Change le mot de passe de ce compte, selon son état.</summary>
        public void ChangerDeMotDePasse()
        {
            // Un changement en cours se termine d'abord.
            if (UI2Auth.ChangementDeMotDePasseEnDoute)
            {
                // Same priority as the button label: a doubtful change is checked first, then a
                // pending confirmation, then choosing with device proof. Only after these is a
                // reset requested for the account's email.
                VerifierLeMotDePasse();
                return;
            }
            if (UI2Auth.MotDePasseAConfirmer)
            {
                ConfirmerLeMotDePasse();
                return;
            }
            if (UI2Auth.PreuveDeLAppareilDisponible)
            {
                ChoisirUnMotDePasse();
                return;
            }
            UI2CompteAppareil.DonneesCompte compte;
            // The reset needs a full account with an email and a modal that opens; any miss
            // refuses the button.
            if (!(UI2CompteAppareil.TryLireCompte(out compte) && compte.accountType == "full"
                && !string.IsNullOrWhiteSpace(compte.email)
                && UI2ResetModal.OuvrirLaDemande(compte.email.Trim(), Poser)))
            {
                if (boutonMotDePasse != null)
                {
                    boutonMotDePasse.Refuse();
                }
            }
        }

        /// <summary>
        /// Se déconnecter, après avoir dit ce que cela coûte.
        /// </summary>
        public void DemanderLaDeconnexion()
        {
            // Local blocks come first. A pending doubtful change, or a password to confirm with no
            // way back other than the device, refuses with a sentence and redraws.
            string refusDeLaDeconnexion = PhraseDeDeconnexionBloquee(UI2Strings.CurrentLanguageCode());
            if (refusDeLaDeconnexion != null)
            {
                if (boutonDeconnexion != null)
                {
                    boutonDeconnexion.Refuse();
                }
                phraseDuDernierGeste = refusDeLaDeconnexion;
                Poser();
                return;
            }
            if (UI2Auth.CompteDAppareilSansAutreMoyen)
            {
                // Le compte n'existe que sur cet appareil : on propose d'abord une autre porte.
                OffrirLesPortesDeSortie();
                return;
            }
            // Three confirmation texts are chosen in order: a saved username to recall, a
            // social-only warning, or the standard message. The warning is computed only when
            // there is no username. If the chosen confirm modal fails to open, the button gives
            // refusal feedback.
            string identifiantARappeler = IdentifiantDeConnexionARappeler();
            string avertissement = string.IsNullOrEmpty(identifiantARappeler)
                ? AvertissementDeDeconnexion(UI2Strings.CurrentLanguageCode()) : null;
            if (!(string.IsNullOrEmpty(identifiantARappeler)
                    ? (!string.IsNullOrEmpty(avertissement)
                        ? UI2ConfirmModal.DemanderAvecTexte("ui2_compte_deconnexion_titre",
                            avertissement, "ui2_compte_deconnexion", null, Deconnecter)
                        : UI2ConfirmModal.DemanderAvecLibelles("ui2_compte_deconnexion_titre",
                            "ui2_compte_deconnexion_message", "ui2_compte_deconnexion", null,
                            Deconnecter))
                    : UI2ConfirmModal.DemanderAvecTexte("ui2_compte_deconnexion_titre",
                        UI2Strings.Format("ui2_compte_deconnexion_message_identifiant",
                            UI2Strings.CurrentLanguageCode(),
                            "Your progress stays on your account. To come back, sign in with the ID {0} and your password.",
                            identifiantARappeler),
                        "ui2_compte_deconnexion", null, Deconnecter))
                && boutonDeconnexion != null)
            {
                boutonDeconnexion.Refuse();
            }
        }

        /// <summary>
        /// La phrase d'un refus de se déconnecter connu en local ; null quand
        /// le geste peut aboutir.
        /// </summary>
        static string PhraseDeDeconnexionBloquee(string langue)
        {
            // Null means no local block; the server may still refuse, which Deconnecter handles.
            if (UI2Auth.ChangementDeMotDePasseEnDoute)
            {
                return UI2Strings.Resolve("ui2_compte_deconnexion_refusee_en_doute", langue,
                    "Check your new password first (TRY AGAIN): until then, you stay signed in.");
            }
            if (UI2Auth.MotDePasseAConfirmer && !UI2Auth.MoyensDeRevenir.AutreQueLAppareil)
            {
                return UI2Strings.Resolve("ui2_compte_deconnexion_refusee_a_confirmer", langue,
                    "Confirm your password first: until then, this session is your only way back.");
            }
            return null;
        }

        /// <summary>
        /// Ce que la déconnexion enlève de plus que ce que le panneau annonce.
        /// </summary>
        static string AvertissementDeDeconnexion(string langue)
        {
            // Applies only to the auto-signed-in device account that is currently loaded. The ways
            // back must have been read, a provider must be linked, and neither a verified address
            // nor a password may exist. The sentence then names the first linked provider.
            UI2CompteAppareil.EtatDuFichierDAppareil fichier = UI2CompteAppareil.LireLEtatDuFichierDAppareil();
            UI2BackendSnapshot courant = UI2Stubs.BackendSnapshot;
            if (!fichier.ConnexionAutomatique || courant == null || !courant.AccountLoaded
                || !UI2CompteAppareil.EstLeCompteDuFichierDAppareil(courant.AccountId))
            {
                return null;
            }
            UI2BackendClient.MoyensDeRevenir moyens = UI2Auth.MoyensDeRevenir;
            string[] lies = courant.LiaisonsSociales;
            if (!moyens.Lus || moyens.Fournisseurs == 0 || lies.Length == 0
                || moyens.AdresseVerifiee || moyens.MotDePasseConnu)
            {
                return null;
            }
            return UI2Strings.Format("ui2_compte_deconnexion_message_appareil_social", langue,
                "You'll come back with {0}, but this game won't be able to set a password or an address on this account.",
                UI2ParcoursSocial.NomDuFournisseur(lies[0]));
        }

        /// <summary>
        /// L'identifiant à rappeler au moment de se déconnecter, si le panneau
        /// peut le dire sans mentir.
        /// </summary>
        static string IdentifiantDeConnexionARappeler()
        {
            // Returns the device file's username only when every check agrees. The file must be
            // saved with a replaced password and a non-empty ID. The loaded account must be that
            // file's account, with credentials read and a password, and must sign in by
            // "username". Any doubt returns null, and the caller uses another text.
            UI2CompteAppareil.EtatDuFichierDAppareil fichier = UI2CompteAppareil.LireLEtatDuFichierDAppareil();
            if (!fichier.Enregistre || fichier.MotDePasse != UI2CompteAppareil.MotDePasseDuFichier.Remplace
                || fichier.Identifiant.Length == 0)
            {
                return null;
            }
            UI2BackendSnapshot courant = UI2Stubs.BackendSnapshot;
            if (courant == null || !courant.AccountLoaded || !courant.CredentialsLues || !courant.AUnMotDePasse
                || !courant.PoigneeDeConnexionLue
                || !string.Equals(courant.PoigneeDeConnexion, "username", System.StringComparison.Ordinal)
                || !UI2CompteAppareil.EstLeCompteDuFichierDAppareil(courant.AccountId))
            {
                return null;
            }
            return fichier.Identifiant;
        }

        /// <summary>
        /// Les portes de sortie d'un compte qui n'existe que sur cet appareil :
        /// choisir un mot de passe, ou lier Google quand la plaque est ouverte.
        /// </summary>
        public void OffrirLesPortesDeSortie()
        {
            // Offers two choices: choose a password, or link google when its plaque is open,
            // otherwise a LATER label with no action. If the modal cannot open, the button refuses
            // and the device-only sentence is shown.
            bool google = UI2ParcoursSocial.PlaqueOuverte("google");
            if (UI2ConfirmModal.DemanderDeuxGestes(
                "ui2_compte_deconnexion_refusee_titre",
                "ui2_compte_deconnexion_refusee_message",
                "ui2_compte_refus_mot_de_passe",
                google ? "ui2_compte_lier_google" : "ui2_compte_plus_tard",
                ChoisirUnMotDePasse,
                google ? new System.Action(LierGoogle) : null))
            {
                return;
            }
            if (boutonDeconnexion != null)
            {
                boutonDeconnexion.Refuse();
            }
            phraseDuDernierGeste = UI2Auth.Phrase(
                UI2Auth.Motif.DeconnexionSansAutreMoyen, 0, UI2Strings.CurrentLanguageCode());
            Poser();
        }

        /// <summary>
        /// Takes the same path as pressing the google row, so the same gesture checks apply.
        /// </summary>
        public void LierGoogle()
        {
            GesteDeLaLigneGoogle();
        }

        /// <summary>
        /// Choisir un mot de passe pour le compte de l'appareil.
        /// </summary>
        public void ChoisirUnMotDePasse()
        {
            // Requires device proof; without it, the sentence explains why and the screen redraws.
            if (!UI2Auth.PreuveDeLAppareilDisponible)
            {
                Refuser(boutonMotDePasse);
                phraseDuDernierGeste = UI2Auth.Phrase(
                    UI2Auth.Motif.PreuveDAppareilIndisponible, 0, UI2Strings.CurrentLanguageCode());
                Poser();
                return;
            }
            // The username is read from the device file before the modal opens, so the success
            // sentence can name it.
            string identifiantDeConnexion = UI2CompteAppareil.LireLEtatDuFichierDAppareil().Identifiant;
            int mienne = generation;
            if (UI2PreuveModal.DemanderUnNouveauMotDePasse(
                "ui2_compte_choisir_mdp_titre", "ui2_compte_choisir_mdp_message",
                identifiantDeConnexion, "ui2_compte_choisir_mdp_label",
                nouveau => UI2Auth.ChoisirUnMotDePasse(nouveau, resultat =>
                {
                    // Skips results that arrive after Cleanup, or after the screen object was
                    // destroyed (Unity's overloaded null check).
                    if (mienne != generation || this == null)
                    {
                        return;
                    }
                    string langue = UI2Strings.CurrentLanguageCode();
                    phraseDuDernierGeste = resultat.Reussi
                        ? UI2Strings.Format("ui2_compte_mot_de_passe_choisi", langue,
                            "Password saved. Elsewhere, sign in with the ID {0} and this password.",
                            identifiantDeConnexion)
                        : UI2Auth.Phrase(resultat.motif, resultat.Secondes, langue);
                    Poser();
                })))
            {
                // Opening the modal clears the previous sentence; the result callback sets a new
                // one.
                phraseDuDernierGeste = null;
                return;
            }
            Refuser(boutonMotDePasse);
            DireLaRaison("screen_not_built");
        }

        /// <summary>
        /// Vérifier un changement de mot de passe resté en doute.
        /// </summary>
        public void VerifierLeMotDePasse()
        {
            // On success the saved-password sentence is shown. A "no-doubt" server code means
            // there was nothing to check, and clears the sentence. Other failures get UI2Auth's
            // phrase. A false return means the check could not start.
            string identifiantDeConnexion = UI2CompteAppareil.LireLEtatDuFichierDAppareil().Identifiant;
            int mienne = generation;
            if (!UI2Auth.VerifierLeMotDePasseEnDoute(resultat =>
            {
                if (mienne != generation || this == null)
                {
                    return;
                }
                string langue = UI2Strings.CurrentLanguageCode();
                phraseDuDernierGeste = resultat.Reussi
                    ? UI2Strings.Format("ui2_compte_mot_de_passe_choisi", langue,
                        "Password saved. Elsewhere, sign in with the ID {0} and this password.",
                        identifiantDeConnexion)
                    : string.Equals(resultat.CodeServeur, "no-doubt", System.StringComparison.Ordinal)
                        ? null : UI2Auth.Phrase(resultat.motif, resultat.Secondes, langue);
                Poser();
            }))
            {
                Refuser(boutonMotDePasse);
            }
        }

        /// <summary>
        /// Confirmer un mot de passe accepté mais pas encore confirmé.
        /// </summary>
        public void ConfirmerLeMotDePasse()
        {
            // A press with nothing pending is stale: it refuses and redraws.
            if (!UI2Auth.MotDePasseAConfirmer)
            {
                Refuser(boutonMotDePasse);
                Poser();
                return;
            }
            int mienne = generation;
            if (UI2PreuveModal.Demander("ui2_compte_confirmer_mdp_titre",
                "ui2_compte_confirmer_mdp_message",
                saisie => UI2Auth.ConfirmerLeMotDePasse(saisie, resultat =>
                {
                    if (mienne != generation || this == null)
                    {
                        return;
                    }
                    string langue = UI2Strings.CurrentLanguageCode();
                    // On failure, a refusal that UI2Auth.RefusDUnCollage attributes to the input
                    // gets the paste sentence. Rejected credentials give Incorrect password.
                    // Everything else gets UI2Auth's phrase with the wait seconds.
                    phraseDuDernierGeste = resultat.Reussi
                        ? UI2Strings.Resolve("ui2_compte_mot_de_passe_confirme", langue,
                            "Password confirmed.")
                        : UI2Auth.RefusDUnCollage(resultat, saisie)
                            ? UI2Auth.PhraseDuCollage(langue)
                        : resultat.motif == UI2Auth.Motif.IdentifiantsRefuses
                            ? UI2Strings.Resolve("ui2_liaison_mot_de_passe_faux", langue,
                                "Incorrect password.")
                            : UI2Auth.Phrase(resultat.motif, resultat.Secondes, langue);
                    Poser();
                })))
            {
                phraseDuDernierGeste = null;
                return;
            }
            Refuser(boutonMotDePasse);
            DireLaRaison("screen_not_built");
        }

        /// <summary>
        /// Called from the confirm modal; if the sign-out request cannot start, the button refuses.
        /// </summary>
        void Deconnecter()
        {
            if (!UI2Auth.Deconnexion(resultat =>
            {
                if (this == null)
                {
                    return;
                }
                // Success ends here when the title screen opens; otherwise the screen stays and is
                // redrawn below.
                if (resultat.Reussi && RevenirAuTitre())
                {
                    return;
                }
                // Le serveur refuse la déconnexion : la phrase dit pourquoi.
                if (!resultat.Reussi
                    && resultat.motif == UI2Auth.Motif.DeconnexionSansAutreMoyen)
                {
                    // A server refusal for lack of a way back maps to a sentence by code.
                    // "no-known-way-back" gets its sentence only without device proof. Any other
                    // code under this motif redraws and offers the exit choices.
                    if (string.Equals(resultat.CodeServeur, "no-known-way-back",
                            System.StringComparison.Ordinal)
                        && !UI2Auth.PreuveDeLAppareilDisponible)
                    {
                        phraseDuDernierGeste = UI2Strings.Resolve(
                            "ui2_compte_deconnexion_refusee_sans_moyen",
                            UI2Strings.CurrentLanguageCode(),
                            "You can't sign out: this account would have no way back.");
                        Poser();
                        return;
                    }
                    if (string.Equals(resultat.CodeServeur, "password-change-in-doubt",
                        System.StringComparison.Ordinal))
                    {
                        phraseDuDernierGeste = UI2Strings.Resolve(
                            "ui2_compte_deconnexion_refusee_en_doute",
                            UI2Strings.CurrentLanguageCode(),
                            "Check your new password first (TRY AGAIN): until then, you stay signed in.");
                        Poser();
                        return;
                    }
                    if (string.Equals(resultat.CodeServeur, "password-unconfirmed",
                        System.StringComparison.Ordinal))
                    {
                        phraseDuDernierGeste = UI2Strings.Resolve(
                            "ui2_compte_deconnexion_refusee_a_confirmer",
                            UI2Strings.CurrentLanguageCode(),
                            "Confirm your password first: until then, this session is your only way back.");
                        Poser();
                        return;
                    }
                    Poser();
                    OffrirLesPortesDeSortie();
                    return;
                }
                // Reached on success when the title could not open, and on other failures. Success
                // is announced in a banner. A failure is written into the message after the
                // redraw, so Poser does not overwrite it.
                Poser();
                if (resultat.Reussi)
                {
                    UI2Bandeau.Annoncer("ui2_compte_deconnecte", "Signed out.", false, null);
                }
                else if (message != null)
                {
                    message.text = UI2Auth.Phrase(resultat.motif, resultat.Secondes, UI2Strings.CurrentLanguageCode());
                }
            }))
            {
                if (boutonDeconnexion != null)
                {
                    boutonDeconnexion.Refuse();
                }
            }
        }

        /// <summary>
        /// Revient à l'écran titre après la déconnexion, quand il existe.
        /// </summary>
        static bool RevenirAuTitre()
        {
            // Needs play mode, a UIManager and a registered UI2TitleScreen; otherwise it logs and
            // returns false. It pops every menu, this one included, before opening the title.
            if (!Application.isPlaying || !Singleton<UIManager>.InstanceExists
                || !UI2Menus.Has("UI2TitleScreen"))
            {
                Debug.LogWarning("[BBBUI2] UI2_COMPTE_RETOUR_TITRE etat=impossible"
                    + " consequence=hall-invite-et-bandeau");
                return false;
            }
            Singleton<UIManager>.Instance.PopAllMenus();
            bool ouvert = UI2Menus.Open("UI2TitleScreen");
            Debug.Log("[BBBUI2] UI2_COMPTE_RETOUR_TITRE titre=" + (ouvert ? "ouvert" : "refuse"));
            return ouvert;
        }

        /// <summary>
        /// Lie ce compte invité à une adresse.
        /// </summary>
        public void Lier()
        {
            // Routes by state. A taken-back address sets a new one, an unverified address goes to
            // verification, and other full accounts are refused and redrawn after a log line. Only
            // a guest reaches the link modal.
            EtatDuCompte etat = EtatDeCompte();
            if (etat == EtatDuCompte.CompletSansIdentifiant)
            {
                // L'adresse reprise : Lier pose une nouvelle adresse.
                PoserUneNouvelleAdresse();
                return;
            }
            if (etat != EtatDuCompte.Invite)
            {
                Debug.Log("[BBBUI2] UI2_COMPTE_LIAISON_REFUSEE compte=" + etat
                    + " consequence=aucune-modale-de-liaison"
                    + (etat == EtatDuCompte.CompletNonVerifie ? " geste=verifier" : string.Empty));
                // Une adresse à vérifier : on ouvre la vérification.
                if (etat == EtatDuCompte.CompletNonVerifie)
                {
                    Verifier();
                    return;
                }
                if (boutonLier != null && boutonLier.gameObject.activeInHierarchy)
                {
                    boutonLier.Refuse();
                }
                Poser();
                return;
            }
            // A closed account_link capability refuses and shows its reason in the message.
            if (!UI2Capabilities.IsAvailable("account_link"))
            {
                if (boutonLier != null)
                {
                    boutonLier.Refuse();
                }
                if (message != null) { message.text = UI2Capabilities.ReasonText(
                    UI2Capabilities.ResolveReasonCode("account_link")); }
                return;
            }

            // The email field's text is passed as prefill, and the login modal redraws this screen
            // when it is done.
            string prerempliEmail = champEmail != null ? champEmail.text : string.Empty;
            if (!UI2LoginModal.Ouvrir(UI2LoginModal.Mode.Liaison, Poser, prerempliEmail, null, false)
                && boutonLier != null)
            {
                boutonLier.Refuse();
            }
        }

        /// <summary>
        /// Le serveur a repris l'adresse au compte : l'entrée ouvre la pose
        /// d'une nouvelle adresse.
        /// </summary>
        public void PoserUneNouvelleAdresse()
        {
            // A stale press redraws. A closed email_verification capability refuses the link
            // button if it is shown and writes the reason.
            if (EtatDeCompte() != EtatDuCompte.CompletSansIdentifiant)
            {
                Poser();
                return;
            }
            if (!UI2Capabilities.IsAvailable("email_verification"))
            {
                if (boutonLier != null && boutonLier.gameObject.activeInHierarchy)
                {
                    boutonLier.Refuse();
                }
                DireLaRaison(UI2Capabilities.ResolveReasonCode("email_verification"));
                return;
            }
            if (!UI2LoginModal.Ouvrir(UI2LoginModal.Mode.NouvelleAdresse, Poser, null,
                    "ui2_login_message_nouvelle_adresse", false)
                && boutonLier != null)
            {
                boutonLier.Refuse();
            }
        }

        /// <summary>
        /// L'adresse d'un compte inscrit qui reste à vérifier.
        /// </summary>
        public static bool AdresseAVerifier(out string adresse)
        {
            // adresse is set to empty first, so callers get a defined value on false. True only
            // for a full account with a non-blank, unverified email, which is returned trimmed.
            adresse = string.Empty;
            UI2CompteAppareil.DonneesCompte compte;
            if (!UI2CompteAppareil.TryLireCompte(out compte) || compte.accountType != "full"
                || string.IsNullOrWhiteSpace(compte.email) || compte.emailVerified)
            {
                return false;
            }
            adresse = compte.email.Trim();
            return true;
        }

        /// <summary>Ouvre la saisie du code de vérification de l'adresse.</summary>
        public void Verifier()
        {
            // With no pending address the press is stale and only redraws.
            if (!AdresseAVerifier(out string adresse))
            {
                Poser();
                return;
            }
            if (!UI2Capabilities.IsAvailable("email_verification"))
            {
                if (boutonVerifier != null)
                {
                    boutonVerifier.Refuse();
                }
                if (message != null)
                {
                    message.text = UI2Capabilities.ReasonText(
                        UI2Capabilities.ResolveReasonCode("email_verification"));
                }
                return;
            }
            // The code modal gets the verification flow and the address, and redraws this screen
            // when it is done.
            if (!UI2CodeModal.Ouvrir(UI2Auth.Parcours.VerificationAdresse, adresse, Poser, true)
                && boutonVerifier != null)
            {
                boutonVerifier.Refuse();
            }
        }

        /// <summary>Copie l'identifiant du joueur.</summary>
        public void Copier()
        {
            // Copie.Rien means nothing was copied: the button refuses and the footer shows the
            // account_copy_id reason until the next Poser. Other results are acknowledged through
            // UI2MonIdentifiant.
            UI2MonIdentifiant.Copie copie = UI2MonIdentifiant.Copier();
            if (copie == UI2MonIdentifiant.Copie.Rien)
            {
                if (boutonCopier != null)
                {
                    boutonCopier.Refuse();
                }
                if (identifiant != null)
                {
                    identifiant.text = UI2Capabilities.ReasonText("account_copy_id");
                }
                return;
            }
            UI2MonIdentifiant.AccuserLaCopie(copie);
        }

        /// <summary>
        /// Closes whatever menu is on top of UI2Menus.
        /// </summary>
        public void Fermer()
        {
            UI2Menus.CloseTop();
        }

        void Update()
        {
            // The cancel input closes the screen only in play mode while it is open and on top, so
            // it does not close while another menu is above it.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu())
            {
                return;
            }
            if (ReadCancelDown())
            {
                Fermer();
            }
        }

        /// <summary>
        /// Resolves the key in langue with repli as fallback; a null target is skipped.
        /// </summary>
        static void SetTexte(TextMeshProUGUI cible, string terme, string repli, string langue)
        {
            if (cible != null)
            {
                cible.text = UI2Strings.Resolve(terme, langue, repli);
            }
        }

        /// <summary>
        /// Invite covers both a missing record and a record whose type is not "full"; EtatDeCompte
        /// tells the five full states apart.
        /// </summary>
        public enum EtatDuCompte
        {
            Invite = 0,
            CompletVerifie = 1,
            CompletNonVerifie = 2,
            CompletSansAdresse = 3,
            CompletSansIdentifiant = 4,
            CompletNeSocial = 5,
        }
    }
}
