/*
 * Shows a confirm dialog that the static Demander* entry points fetch from the UI2Menus catalog by
 * name, load with text keys and callbacks, and then open as a modal. If the dialog is missing they
 * log a warning and return false. If it will not open they clear what they stored, so a stale
 * callback cannot fire on a later open. Init reads that stored state, resolves labels, grows the
 * button plates to fit the text, colours the buttons by whether the title is on the neutral list,
 * and shows or hides the third button while resizing the row and the card. The buttons are wired
 * once to Confirmer, Annuler and Abandonner. Each of these clears its callbacks before closing and
 * only then invokes the captured one.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public class UI2ConfirmModal : UI2MenuBase
    {
        public const string CatalogName = "UI2ConfirmModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2ConfirmModal";

        /// <summary>
        /// Tag for warnings when the catalog has no dialog; DecisionTag marks the line logged on
        /// each decision.
        /// </summary>
        public const string MissingTag = "UI2_MODALE_CONFIRMATION_ABSENTE";
        public const string DecisionTag = "UI2_MODALE_CONFIRMATION";

        public TextMeshProUGUI titre;
        public TextMeshProUGUI message;
        public UI2ButtonStyle boutonConfirmer;
        public UI2ButtonStyle boutonAnnuler;

        /// <summary>
        /// Optional third button, shown only while termeTiersDemande is non-empty.
        /// </summary>
        public UI2ButtonStyle boutonTiers;
        private string termeTiersDemande;
        /// <summary>
        /// The prefab's first selection on the focus region, captured once; the flag lets a
        /// captured null still count as captured.
        /// </summary>
        private Selectable premiereSelectionAuthoree;
        private bool premiereSelectionRelevee;

        /// <summary>
        /// When false, the buttons keep their authored colours: neither PoserLaNatureDesGestes nor
        /// the third-button repaint runs.
        /// </summary>
        public bool gestesParNature;

        public Image glypheDanger;

        /// <summary>
        /// Cleared before it is invoked, so AttendUneDecision turns false and a second click cannot
        /// run it again.
        /// </summary>
        private Action surConfirmation;

        private string termeTitreDemande;
        private string termeMessageDemande;
        private string termeConfirmerDemande;
        private string termeAnnulerDemande;

        private bool wired;

        /// <summary>
        /// Prefab label text, captured on first Init, so each request starts from the authored
        /// label rather than the previous resolved text.
        /// </summary>
        private string texteConfirmerAuthore;
        private string texteAnnulerAuthore;

        /// <summary>
        /// Static, so the value is set before the instance is even looked up; when non-empty, Init
        /// prefers it over the message key.
        /// </summary>
        private static string messageLitteralDemande;
        /// <summary>
        /// Action for the cancel button; PreparerAvecLibelles resets it, so callers that want one
        /// assign it afterwards.
        /// </summary>
        private Action surAnnulation;

        public bool AttendUneDecision => surConfirmation != null;

        public static bool Demander(string termeTitre, string termeMessage, Action surConfirmation)
        {
            return DemanderAvecLibelles(termeTitre, termeMessage, null, null, surConfirmation);
        }

        public static bool DemanderAvecLibelles(string termeTitre, string termeMessage,
            string termeConfirmer, string termeAnnuler, Action surConfirmation)
        {
            // Clears any literal left by an earlier DemanderAvecTexte, which would otherwise
            // override this key.
            messageLitteralDemande = null;
            return ArmerLaDemande(termeTitre, termeMessage, termeConfirmer, termeAnnuler, surConfirmation);
        }

        // Le corps commun aux deux voies d'entrée -- clé ou texte litteral
        // déjà posé par l'appelant.
        private static bool ArmerLaDemande(string termeTitre, string termeMessage,
            string termeConfirmer, string termeAnnuler, Action surConfirmation)
        {
            // Without the dialog nothing opens and the caller's action never runs; the false
            // return says so.
            UI2ConfirmModal modale = UI2Menus.Get(CatalogName) as UI2ConfirmModal;
            if (modale == null)
            {
                Debug.LogWarning($"[BBBUI2] {MissingTag} demandeur=UI2ConfirmModal connus={UI2Menus.Count} consequence=aucune-confirmation-donc-aucune-action");
                return false;
            }

            // State must be stored before OpenModal, since Init reads these fields to fill the
            // dialog.
            modale.PreparerAvecLibelles(termeTitre, termeMessage, termeConfirmer, termeAnnuler, surConfirmation);
            if (!UI2Menus.OpenModal(CatalogName))
            {
                // Failed open: wipe the callback and keys so they cannot surface on a later open.
                modale.PreparerAvecLibelles(null, null, null, null, null);
                return false;
            }

            return true;
        }

        public void Preparer(string termeTitre, string termeMessage, Action action)
        {
            PreparerAvecLibelles(termeTitre, termeMessage, null, null, action);
        }

        /// <summary>
        /// A null key leaves that label as authored. surAnnulation is always reset, so a cancel
        /// action from an earlier request does not carry over.
        /// </summary>
        public void PreparerAvecLibelles(string termeTitre, string termeMessage,
            string termeConfirmer, string termeAnnuler, Action action)
        {
            termeTitreDemande = termeTitre;
            termeMessageDemande = termeMessage;
            termeConfirmerDemande = termeConfirmer;
            termeAnnulerDemande = termeAnnuler;
            surConfirmation = action;
            surAnnulation = null;
        }

        public static bool DemanderAvecTexte(string termeTitre, string texteMessage,
            string termeConfirmer, string termeAnnuler, Action surConfirmation)
        {
            // Set before arming; the message key is passed as null so only the literal is shown.
            messageLitteralDemande = texteMessage;
            bool ok = ArmerLaDemande(termeTitre, null, termeConfirmer, termeAnnuler, surConfirmation);
            if (!ok)
            {
                // Failure clears the static literal so the next key-based request is not
                // overridden.
                messageLitteralDemande = null;
            }

            return ok;
        }

        public static bool DemanderDeuxGestes(string termeTitre, string termeMessage,
            string termeGauche, string termeDroite,
            Action actionGauche, Action actionDroite)
        {
            UI2ConfirmModal modale = UI2Menus.Get(CatalogName) as UI2ConfirmModal;
            if (modale == null)
            {
                Debug.LogWarning($"[BBBUI2] {MissingTag} demandeur=UI2ConfirmModal connus={UI2Menus.Count} consequence=aucun-geste-offert");
                return false;
            }

            messageLitteralDemande = null;
            // Right term and action go into the confirm slot, left term into the cancel slot. The
            // left action is set after the prepare call because that call resets surAnnulation.
            modale.PreparerAvecLibelles(termeTitre, termeMessage, termeDroite, termeGauche, actionDroite);
            modale.surAnnulation = actionGauche;

            // Escape still goes through Abandonner, which drops the left action, so it runs
            // neither gesture.
            if (!UI2Menus.OpenModal(CatalogName))
            {
                modale.PreparerAvecLibelles(null, null, null, null, null);
                return false;
            }

            return true;
        }

        // Trois gestes : confirmer, annuler, abandonner. Le tiers ferme la
        // modale sans rien déclencher. L'action d'annulation est posée après
        // le préparer, qui la remet à zéro.
        public static bool DemanderTroisGestes(string termeTitre, string termeMessage,
            string termeConfirmer, Action actionConfirmer,
            string termeAnnuler, Action actionAnnuler,
            string termeTiers)
        {
            UI2ConfirmModal modale = UI2Menus.Get(CatalogName) as UI2ConfirmModal;
            if (modale == null)
            {
                Debug.LogWarning($"[BBBUI2] {MissingTag} demandeur=UI2ConfirmModal connus={UI2Menus.Count} consequence=aucun-geste-offert");
                return false;
            }

            messageLitteralDemande = null;
            modale.PreparerAvecLibelles(termeTitre, termeMessage, termeConfirmer, termeAnnuler, actionConfirmer);
            modale.surAnnulation = actionAnnuler;
            // The third term is set after the prepare call; that call does not touch this field,
            // which is why the failure path clears it separately.
            modale.termeTiersDemande = termeTiers;

            if (!UI2Menus.OpenModal(CatalogName))
            {
                modale.PreparerAvecLibelles(null, null, null, null, null);
                modale.termeTiersDemande = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reflects the active state that PoserLeGesteTiers last set on the third button.
        /// </summary>
        public bool TroisGestes => boutonTiers != null && boutonTiers.gameObject.activeSelf;

        private void PoserLeGesteTiers()
        {
            // Visible only when the button exists and a non-empty term was requested.
            bool visible = boutonTiers != null && !string.IsNullOrEmpty(termeTiersDemande);
            if (boutonTiers != null && boutonTiers.gameObject.activeSelf != visible)
            {
                boutonTiers.gameObject.SetActive(visible);
            }

            // Le libellé du tiers est posé AVANT la mesure : la largeur de la
            // rangée se calcule d'après celle des boutons.
            if (visible)
            {
                Retitrer(LibelleDe(boutonTiers), termeTiersDemande);

                // Le geste du milieu prend la pilule secondaire.
                if (gestesParNature)
                {
                    Repeindre(boutonTiers, UI2Surface.Preset.PiluleSecondaire, UI2Clair.Encre);
                }
            }

            // The row is the confirm button's parent and the card is the row's parent; without
            // both, sizing is skipped.
            RectTransform rangee = boutonConfirmer != null
                ? boutonConfirmer.transform.parent as RectTransform
                : null;
            RectTransform cadre = rangee != null ? rangee.parent as RectTransform : null;
            if (rangee != null && cadre != null)
            {
                // The -1 sentinel makes this capture the prefab widths on the first pass only;
                // later passes grow from those widths.
                if (largeurDeCarteAuthoree < 0f)
                {
                    largeurDeCarteAuthoree = cadre.rect.width;
                    largeurDeRangeeAuthoree = rangee.rect.width;
                }

                float largeurRangee = largeurDeRangeeAuthoree;
                if (visible)
                {
                    HorizontalLayoutGroup greff = rangee.GetComponent<HorizontalLayoutGroup>();
                    float espace = greff != null ? greff.spacing : 12f;
                    float somme = 0f;
                    int nb = 0;
                    // Sums the widths of the active buttons. Example: 160, 140 and 180 with
                    // spacing 12 give 480 + 2×12 = 504.
                    foreach (UI2ButtonStyle bouton in new[] { boutonAnnuler, boutonConfirmer, boutonTiers })
                    {
                        if (bouton == null || !bouton.gameObject.activeSelf)
                        {
                            continue;
                        }

                        somme += ((RectTransform)bouton.transform).rect.width;
                        nb++;
                    }

                    // The authored row width is the floor: with an authored row of 320, the 504
                    // above wins, and a narrower sum leaves 320.
                    largeurRangee = Mathf.Max(largeurDeRangeeAuthoree, somme + Mathf.Max(0, nb - 1) * espace);
                }

                // The card grows by the same delta as the row, so its side margins stay as
                // authored. In the example, 504 − 320 = 184 extra.
                float largeurCarte = largeurDeCarteAuthoree + (largeurRangee - largeurDeRangeeAuthoree);
                // A tolerance of half a pixel avoids resizing on sub-pixel drift.
                if (Mathf.Abs(rangee.rect.width - largeurRangee) > 0.5f)
                {
                    rangee.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, largeurRangee);
                }

                if (Mathf.Abs(cadre.rect.width - largeurCarte) > 0.5f)
                {
                    cadre.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, largeurCarte);
                }
            }

            // Avec trois gestes, le bouton Confirmer reçoit le premier focus ;
            // sinon la sélection d'origine du prefab est rétablie.
            UI2RegionDeFocus portee = boutonConfirmer != null
                ? boutonConfirmer.GetComponentInParent<UI2RegionDeFocus>()
                : null;
            if (portee != null)
            {
                if (!premiereSelectionRelevee)
                {
                    premiereSelectionRelevee = true;
                    premiereSelectionAuthoree = portee.premiereSelection;
                }

                // With three buttons, focus starts on Confirmer; otherwise the captured prefab
                // selection is restored.
                portee.premiereSelection = visible && boutonConfirmer != null
                    ? boutonConfirmer.GetComponent<Selectable>()
                    : premiereSelectionAuthoree;
            }
        }

        public bool GaucheArmee => surAnnulation != null;

        /// <summary>
        /// Both OnSetup and Init call this; the wired flag keeps the listeners from being added
        /// twice.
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
            // Runs before any label is retitled, so on first Init it measures the prefab's
            // authored text.
            ReleverLAuthoringDesPlaques();

            Retitrer(titre, termeTitreDemande);
            // Le message litteral prime sur la cle quand il est arme. Un
            // nom de fichier, un titre d'image ou un compte ne portent rien a
            // traduire.
            if (!string.IsNullOrEmpty(messageLitteralDemande))
            {
                if (message != null)
                {
                    message.text = messageLitteralDemande;
                }
            }
            else
            {
                Retitrer(message, termeMessageDemande);
            }

            // Restores the authored label, then resolves the key over it; a null key leaves the
            // authored text.
            RetitrerDepuisLAuthoring(LibelleDe(boutonConfirmer), ref texteConfirmerAuthore, termeConfirmerDemande);
            RetitrerDepuisLAuthoring(LibelleDe(boutonAnnuler), ref texteAnnulerAuthore, termeAnnulerDemande);

            // Runs after the labels are final, so the plates are sized for the text actually
            // shown.
            AjusterLesPlaques();

            PoserLaNatureDesGestes();
            // Runs after the plates are sized, because the row width is summed from the current
            // button widths.
            PoserLeGesteTiers();
        }

        // Une modale sans titre porte toujours un geste irréversible : un
        // titre oublié ne doit pas faire d'un geste irréversible un geste
        // neutre. La liste ne recense que des gestes RÉVERSIBLES : en ajouter
        // un devient le choix délibéré d'une atténuation. Un demandeur qui
        // veut dire le contraire pose gestesParNature=false.
        private static readonly string[] TitresDesGestesNeutres =
        {
            "ui2_lobby_echange_titre",
            "ui2_ajuster_garder_titre",
            "ui2_boutique_confirmer_titre",
            "ui2_auth_invite_perdu_titre",
            "ui2_compte_deconnexion_refusee_titre",
            "ui2_compte_requis_titre",
            "ui2_maj_auto_titre_non_installee",
            "ui2_at_confirmer_dessin",
            "ui2_at_nouvelle_serie",
        };

        /// <summary>
        /// An empty or null title counts as destructive. The match is exact and ordinal, so
        /// "ui2_boutique_confirmer_titre" returns false and any other key returns true.
        /// </summary>
        public static bool EstUnGesteDestructif(string termeTitre)
        {
            if (string.IsNullOrEmpty(termeTitre))
            {
                return true;
            }

            for (int i = 0; i < TitresDesGestesNeutres.Length; i++)
            {
                if (string.Equals(TitresDesGestesNeutres[i], termeTitre, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        public void PoserLaNatureDesGestes()
        {
            if (!gestesParNature)
            {
                return;
            }

            bool destructif = EstUnGesteDestructif(termeTitreDemande);

            // Destructive: Confirmer gets the danger pill and danger ink, and Annuler turns
            // yellow. Neutral: Confirmer is yellow and Annuler is secondary.
            Repeindre(boutonConfirmer,
                destructif ? UI2Surface.Preset.PiluleDanger : UI2Surface.Preset.PiluleJaune,
                destructif ? UI2Clair.DangerTexte : UI2Clair.Encre);

            Repeindre(boutonAnnuler,
                destructif ? UI2Surface.Preset.PiluleJaune : UI2Surface.Preset.PiluleSecondaire,
                UI2Clair.Encre);

            if (glypheDanger != null && glypheDanger.gameObject.activeSelf != destructif)
            {
                glypheDanger.gameObject.SetActive(destructif);
            }

            // Une ligne par décision : elle fait foi de la nature posée.
            Debug.Log($"[BBBUI2] UI2_MODALE_CONFIRMATION "
                      + $"nature={(destructif ? "destructive" : "neutre")} "
                      + $"titre={termeTitreDemande ?? "(authoring)"}");
        }

        /// <summary>
        /// Does nothing unless the button carries a UI2BoutonClair. The preset is reapplied only
        /// when it differs, but the ink is set and refreshed every time.
        /// </summary>
        private static void Repeindre(UI2ButtonStyle style, UI2Surface.Preset preset, Color encre)
        {
            UI2BoutonClair clair = style != null ? style.GetComponent<UI2BoutonClair>() : null;
            if (clair == null)
            {
                return;
            }

            if (clair.fond != null && clair.fond.preset != preset)
            {
                clair.fond.PoserLePreset(preset, true);
            }

            clair.encre = encre;
            clair.Rafraichir();
        }

        private static TextMeshProUGUI LibelleDe(UI2ButtonStyle style)
        {
            // Passing true also finds a label on an inactive child.
            return style == null ? null : style.GetComponentInChildren<TextMeshProUGUI>(true);
        }

        // Les plaques sortent du prefab dans l'état où ses auteurs les ont
        // mises ; chaque Init les agrandit au besoin pour que le libellé
        // traduit y tienne entier. La plaque ne devient jamais plus étroite
        // qu'elle ne sort du prefab : la taille d'origine sert de plancher.
        private float largeurDeCarteAuthoree = -1f;
        private float largeurDeRangeeAuthoree = -1f;

        private Vector2[] taillesAuthorees;
        private Vector2[] margesDeCadre;
        private float[] blancsVerticaux;

        /// <summary>
        /// Returns early once a calibration is stored. An implausible measurement returns without
        /// storing anything, so the next Init tries again.
        /// </summary>
        private void ReleverLAuthoringDesPlaques()
        {
            if (taillesAuthorees != null)
            {
                return;
            }

            UI2ButtonStyle[] boutons = { boutonConfirmer, boutonAnnuler };
            Vector2[] tailles = new Vector2[boutons.Length];
            Vector2[] marges = new Vector2[boutons.Length];
            float[] blancs = new float[boutons.Length];

            for (int i = 0; i < boutons.Length; i++)
            {
                // A missing button or label is skipped, leaving zero sizes that Ajuster later
                // treats as "do not adjust".
                RectTransform haut = boutons[i] != null ? boutons[i].transform as RectTransform : null;
                TextMeshProUGUI label = LibelleDe(boutons[i]);
                if (haut == null || label == null)
                {
                    continue;
                }

                // Forces TMP to rebuild the mesh so textBounds matches the current text.
                label.ForceMeshUpdate();
                Vector2 corps = label.textBounds.size;

                // Une mesure aplatie, nulle ou aberrante fait abandonner
                // cette calibration : les plaques gardent leur authoring.
                if (!EstUneMesureSaine(haut.rect.size) || !EstUneMesureSaine(corps)
                    || !EstUneMesureSaine(label.rectTransform.rect.size))
                {
                    return;
                }

                tailles[i] = haut.rect.size;
                // Horizontal and vertical padding between the plate and the label's rect.
                marges[i] = haut.rect.size - label.rectTransform.rect.size;

                // Vertical space around the text itself, clamped at zero.
                blancs[i] = Mathf.Max(0f, haut.rect.height - corps.y);
            }

            taillesAuthorees = tailles;
            margesDeCadre = marges;
            blancsVerticaux = blancs;
        }

        /// <summary>
        /// Both axes must lie strictly between 0.5 and 10000.
        /// </summary>
        private static bool EstUneMesureSaine(Vector2 taille)
        {
            return taille.x > 0.5f && taille.y > 0.5f
                && taille.x < 10000f && taille.y < 10000f;
        }

        private void AjusterLesPlaques()
        {
            ReleverLAuthoringDesPlaques();
            if (taillesAuthorees == null)
            {
                return;
            }

            UI2ButtonStyle[] boutons = { boutonConfirmer, boutonAnnuler };
            for (int i = 0; i < boutons.Length; i++)
            {
                // Indices line up with ReleverLAuthoringDesPlaques: 0 is Confirmer and 1 is
                // Annuler.
                Ajuster(boutons[i], taillesAuthorees[i], margesDeCadre[i], blancsVerticaux[i]);
            }
        }

        private static void Ajuster(UI2ButtonStyle style, Vector2 authoree, Vector2 margeDeCadre,
            float blancVertical)
        {
            RectTransform haut = style != null ? style.transform as RectTransform : null;
            TextMeshProUGUI label = LibelleDe(style);
            // A zero authored size marks a button that was skipped during calibration.
            if (haut == null || label == null || authoree.x <= 0f || authoree.y <= 0f)
            {
                return;
            }

            label.ForceMeshUpdate();
            Vector2 corps = label.textBounds.size;
            if (!EstUneMesureSaine(corps))
            {
                return;
            }

            // Example: authored 160×48, padding x 32, blank 20, text 150×28 gives width max(160,
            // 182) = 182 and height max(48, 48) = 48.
            Vector2 cible = new Vector2(
                Mathf.Max(authoree.x, corps.x + Mathf.Max(0f, margeDeCadre.x)),
                Mathf.Max(authoree.y, corps.y + blancVertical));

            // Au demi-pixel près seulement, pour ne pas relancer le layout à
            // chaque écart de sous-pixel.
            if (Mathf.Abs(cible.x - haut.rect.width) > 0.5f)
            {
                haut.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, cible.x);
            }

            if (Mathf.Abs(cible.y - haut.rect.height) > 0.5f)
            {
                haut.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, cible.y);
            }
        }

        private void CablerUneFois()
        {
            if (wired)
            {
                return;
            }

            wired = true;
            // The third button uses Abandonner, so it closes the dialog without running either
            // action.
            Cabler(boutonConfirmer, Confirmer);
            Cabler(boutonAnnuler, Annuler);
            Cabler(boutonTiers, Abandonner);
        }

        private void Cabler(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            Lier(style != null ? style.GetComponent<Button>() : null, action);
        }

        /// <summary>
        /// The action is taken and cleared before closing, then run afterwards; a repeated call
        /// finds nothing to run.
        /// </summary>
        public void Confirmer()
        {
            Action action = surConfirmation;
            surConfirmation = null;
            Debug.Log($"[BBBUI2] {DecisionTag} decision=confirmee action={(action != null ? "armee" : "aucune")}");

            Fermer();

            if (action != null)
            {
                action();
            }
        }

        public void Annuler()
        {
            // Clears confirm so it can never run after a cancel.
            surConfirmation = null;
            Action gauche = surAnnulation;
            surAnnulation = null;
            // Logs "geste-gauche" when a cancel action was set, otherwise "annulee".
            Debug.Log($"[BBBUI2] {DecisionTag} decision={(gauche != null ? "geste-gauche" : "annulee")}");
            Fermer();
            if (gauche != null)
            {
                gauche();
            }
        }

        private void Fermer()
        {
            // Closes whatever sits on top of the menu stack.
            UI2Menus.CloseTop();
        }

        /// <summary>
        /// Subclasses can return false to ignore the cancel input.
        /// </summary>
        protected virtual bool EchapAbandonne => true;

        private void Update()
        {
            // Cancel is read only while playing and while this dialog is open and on top.
            if (!EchapAbandonne || !Application.isPlaying || !IsOpen || !IsTopMenu())
            {
                return;
            }

            // L'Échap de l'image où la modale s'est ouverte ne la referme pas.
            if (Time.frameCount <= ImageDeLaDerniereEntree)
            {
                return;
            }

            // Escape abandons: neither the confirm nor the cancel action runs.
            if (ReadCancelDown())
            {
                Abandonner();
            }
        }

        /// <summary>
        /// Drops the cancel action first, so Annuler only closes the dialog.
        /// </summary>
        public void Abandonner()
        {
            surAnnulation = null;
            Annuler();
        }

        /// <summary>
        /// Clears callbacks, button and third-button keys, and the static literal, so the next open
        /// does not inherit them.
        /// </summary>
        public override void Cleanup()
        {
            surConfirmation = null;
            surAnnulation = null;
            termeConfirmerDemande = null;
            termeAnnulerDemande = null;
            termeTiersDemande = null;
            messageLitteralDemande = null;
            base.Cleanup();
        }

        /// <summary>
        /// The authored text is captured on the first call and reapplied on every call. Example:
        /// "OK" authored with a null key stays "OK"; with a key, it is resolved over "OK".
        /// </summary>
        private static void RetitrerDepuisLAuthoring(TextMeshProUGUI cible, ref string authore, string terme)
        {
            if (cible == null)
            {
                return;
            }

            if (authore == null)
            {
                authore = cible.text;
            }

            cible.text = authore;
            Retitrer(cible, terme);
        }

        private static void Retitrer(TextMeshProUGUI cible, string terme)
        {
            if (cible == null || string.IsNullOrEmpty(terme))
            {
                return;
            }

            // Resolves the key in the current language, passing the label's present text as the
            // third argument.
            cible.text = UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), cible.text);
        }
    }
}
