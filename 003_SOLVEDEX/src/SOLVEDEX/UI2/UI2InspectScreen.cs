/*
 * Shows another player's inspection card (the account in UI2Inspect.Regarde) and offers
 * add-friend, invite, block and report actions for that player. ApplyData requests the player's
 * public profile, paints the card, hides the stats, XP, history and badge areas, and shows an
 * empty-history message. OnUpdate repeats the profile request at most once a second, and each
 * reply repaints the card. ApplyCapabilities decides which buttons are usable and sets their
 * labels. Every button press, or refused press, goes through Tenter, which either runs a backend
 * call or shows a refusal reason in the `raison` text. Blocking first asks for confirmation, then
 * rechecks its conditions before calling the backend.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2InspectScreen : UI2HubScreen
    {
        public const string CatalogName = "UI2InspectScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2InspectScreen";
        /// <summary>
        /// Prefix for every log line this screen writes about refused or completed actions.
        /// </summary>
        public const string RefusTag = "UI2_INSPECT_REFUS";

        public UI2CreatureStage carteStage;
        public Image carteAvatar;
        public Image carteCamee;
        public Image carteCadre;
        /// <summary>
        /// Fallback frame sprite passed to UI2CadreEquipe.PourLeJoueurInspecte when painting the
        /// card frame.
        /// </summary>
        public Sprite carteCadreParDefautCuit;
        public TMPro.TextMeshProUGUI cartePseudo;
        public UI2CartePlaque cartePublique;
        public TMPro.TextMeshProUGUI carteRang;
        public TMPro.TextMeshProUGUI carteXp;
        public Image carteXpRemplissage;
        public UI2ButtonStyle boutonAjouter;
        public UI2ButtonStyle boutonInviter;
        public UI2ButtonStyle boutonBloquer;
        public UI2ButtonStyle boutonSignaler;
        public TMPro.TextMeshProUGUI raison;
        public UI2StatsPanneau panneauFfa;
        public UI2StatsPanneau panneauSquads;
        public RectTransform listeHistorique;
        public TMPro.TextMeshProUGUI etatVideHistorique;
        public Sprite emblemeFfaCuit;
        public Sprite emblemeSquadsCuit;
        /// <summary>
        /// ApplyBadges deactivates every element of this array, along with cadreBadges.
        /// </summary>
        public UI2MedaillonBadge[] badges;
        public RectTransform cadreBadges;

        public const string TermeDebloquer = "ui2_inspect_debloquer";
        public const string TermeBloquer = "ui2_inspect_bloquer";
        /// <summary>
        /// Realtime clock value (seconds) before which OnUpdate will not re-request the profile. It
        /// starts at 0, so the first update after opening sends a request straight away.
        /// </summary>
        private double prochaineLectureDuProfil;

        /// <summary>
        /// Reason code whose localized text fills the empty-history message in ApplyHistorique.
        /// </summary>
        public const string RaisonProfilDAutrui = "profile_other_player";
        public const string TermeBloquerTitre = "ui2_inspect_bloquer_titre";
        public const string TermeBloquerConfirmation = "ui2_inspect_bloquer_confirmation";

        /// <summary>
        /// History row objects, destroyed through DetruireBrique in ViderLHistorique.
        /// entreesHistorique holds their focusable entries, and both lists are cleared together.
        /// </summary>
        private readonly List<GameObject> lignes = new List<GameObject>();
        private readonly List<Selectable> entreesHistorique = new List<Selectable>();

        public int LignesDHistorique { get { return lignes.Count; } }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription even if OnEnable
        /// runs twice without an OnDisable between.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            UI2LoadoutsDAutrui.Change -= SurApparenceChangee;
            UI2LoadoutsDAutrui.Change += SurApparenceChangee;
        }

        protected override void OnDisable()
        {
            UI2LoadoutsDAutrui.Change -= SurApparenceChangee;
            base.OnDisable();
        }

        /// <summary>
        /// UI2LoadoutsDAutrui.Change is static, so it can fire after this object is destroyed.
        /// Unity's overloaded == makes `this == null` true in that case, and a closed screen is not
        /// repainted.
        /// </summary>
        private void SurApparenceChangee()
        {
            if (this == null || !IsOpen)
            {
                return;
            }

            ApplyCarte(UI2Strings.CurrentLanguageCode());
        }

        /// <summary>
        /// History rows are destroyed before the base cleanup runs.
        /// </summary>
        public override void Cleanup()
        {
            ViderLHistorique();
            base.Cleanup();
        }


        /// <summary>
        /// The friend-list change handler is handed to LierEvenement as a subscribe action and an
        /// unsubscribe action under the key "inspect.amis", rather than being attached here
        /// directly.
        /// </summary>
        protected override void WireButtons()
        {
            base.WireButtons();
            LierEvenement("inspect.amis",
                () => UI2Amis.Change += SurAmitieChangee,
                () => UI2Amis.Change -= SurAmitieChangee);
            // Each button is tied to a gesture string that Tenter switches on: "ajouter",
            // "inviter", "bloquer" or "signaler".
            BrancherGeste(boutonAjouter, "ajouter");
            BrancherGeste(boutonInviter, "inviter");
            BrancherGeste(boutonBloquer, "bloquer");
            BrancherGeste(boutonSignaler, "signaler");
        }

        /// <summary>
        /// Refreshes the button states only when the screen is open and active, so friend-list
        /// updates arriving in the background do nothing.
        /// </summary>
        private void SurAmitieChangee()
        {
            if (IsOpen && isActiveAndEnabled)
            {
                ApplyCapabilities();
            }
        }

        /// <summary>
        /// Both the Button click and the style's onRefuse event call Tenter with the same gesture.
        /// A press on a button that SetUsable closed therefore still runs Tenter's checks and can
        /// display the refusal reason. A null style wires nothing.
        /// </summary>
        private void BrancherGeste(UI2ButtonStyle style, string geste)
        {
            if (style == null)
            {
                return;
            }

            string capture = geste;
            Button b = style.GetComponent<Button>();
            if (b != null)
            {
                b.onClick.AddListener(() => Tenter(capture));
            }

            style.onRefuse += (UI2ButtonStyle a) => Tenter(capture);
        }


        /// <summary>
        /// Gamepad focus order is add, invite, the first history entry, then back. Any of these can
        /// be null, for example the history entry when the list is empty.
        /// </summary>
        protected override Selectable[] OrdreDeFocus()
        {
            return new Selectable[]
            {
                Sel(boutonAjouter), Sel(boutonInviter), PremiereEntreeHistorique(), Sel(promptRetour)
            };
        }

        private static Selectable Sel(UI2ButtonStyle style)
        {
            return style == null ? null : style.GetComponent<Selectable>();
        }


        protected override void ApplyCapabilities()
        {
            base.ApplyCapabilities();

            // When no player is inspected, a default Ami is used, so its accountId is whatever the
            // struct default holds.
            UI2Social.Ami regarde = UI2Inspect.Regarde ?? default(UI2Social.Ami);
            bool dejaAmi = UI2Amis.EstDansLaListe(regarde.accountId);
            // JugerLesAmis returns a refusal code, and an empty code means allowed. Adding is
            // possible only when the player is not already a friend and no refusal exists.
            bool peutAjouter = !dejaAmi && string.IsNullOrEmpty(UI2Social.JugerLesAmis());

            if (boutonAjouter != null)
            {
                if (boutonAjouter.label != null)
                {
                    boutonAjouter.label.text = UI2Strings.Resolve(
                        dejaAmi ? "ui2_inspect_deja_ami" : "ui2_inspect_ajouter",
                        UI2Strings.CurrentLanguageCode(),
                        string.Empty);
                }

                UI2BoutonClair pastille = boutonAjouter.GetComponent<UI2BoutonClair>();
                if (pastille != null && pastille.pictogramme != null)
                {
                    // The button's pictogram is hidden once the player is a friend, leaving only
                    // the "already friend" label.
                    pastille.pictogramme.gameObject.SetActive(!dejaAmi);
                }
            }

            // In squad-invite mode the check is UI2EscouadeActions.RefusAffiche. Otherwise it is
            // JugerLInvitationDeLaFiche, which rechecks the mode and so falls through to
            // UI2Social.JugerLInvitation. Either way, an empty string means usable.
            bool peutInviter = string.IsNullOrEmpty(UI2SocialScreen.InviterVersLEscouade(false)
                ? UI2EscouadeActions.RefusAffiche(regarde)
                : JugerLInvitationDeLaFiche(regarde));
            UI2Capabilities.IsAvailable("social_friends");

            string refusD_Bloquer = UI2Blocage.JugerLeBlocage(IdentiteRegardee(regarde));

            SetUsable(boutonAjouter, peutAjouter);
            SetUsable(boutonInviter, peutInviter);
            SetUsable(boutonBloquer, string.IsNullOrEmpty(refusD_Bloquer));
            // The report button is always hidden whenever capabilities are applied.
            MontrerOuCacherLeSignalement(false);
            AccorderLeLibelleDeBlocage(regarde);

            // Any previous refusal or success message is cleared each time capabilities are
            // reapplied, for example after a block result or a friend-list change.
            if (raison != null)
            {
                raison.text = string.Empty;
                raison.gameObject.SetActive(false);
            }
        }

        private static void SetUsable(UI2ButtonStyle style, bool ouvert)
        {
            if (style != null)
            {
                style.SetUsable(ouvert);
            }
        }

        /// <summary>
        /// SetActive is called only when the state actually differs.
        /// </summary>
        private void MontrerOuCacherLeSignalement(bool visible)
        {
            if (boutonSignaler != null && boutonSignaler.gameObject.activeSelf != visible)
            {
                boutonSignaler.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// A null accountId becomes an empty string, so the blocking helpers never receive null.
        /// </summary>
        private static string IdentiteRegardee(UI2Social.Ami ami)
        {
            return ami.accountId ?? string.Empty;
        }

        private void AccorderLeLibelleDeBlocage(UI2Social.Ami ami)
        {
            if (boutonBloquer == null || boutonBloquer.label == null)
            {
                return;
            }

            // The player counts as blocked only once the block list is loaded. Before that the
            // button reads BLOCK, even for a player who is blocked.
            bool deja = UI2Blocage.ListeChargee && UI2Blocage.EstBloque(IdentiteRegardee(ami));
            string langue = UI2Strings.CurrentLanguageCode();
            boutonBloquer.label.text = deja
                ? UI2Strings.Resolve(TermeDebloquer, langue, "UNBLOCK")
                : UI2Strings.Resolve(TermeBloquer, langue, "BLOCK");
            // In the compact variant the pill background is restyled too. A blocked player gets
            // the DangerSolide preset with UI2Clair.Encre ink at full alpha. Otherwise it gets
            // CarrePateBrique with UI2Clair.Surface ink. The preset, ink and refresh are skipped
            // when the preset already matches.
            if (UI2VarianteCompacte.EstUneVariante(this))
            {

                UI2BoutonClair pastille = boutonBloquer.GetComponent<UI2BoutonClair>();
                if (pastille != null && pastille.fond != null)
                {
                    UI2Surface.Preset attendu = deja
                        ? UI2Surface.Preset.DangerSolide
                        : UI2Surface.Preset.CarrePateBrique;
                    if (pastille.fond.preset != attendu)
                    {
                        pastille.fond.PoserLePreset(attendu, true);
                        Color encre = deja ? UI2Clair.Encre : UI2Clair.Surface;
                        encre.a = 1f;
                        pastille.encre = encre;
                        pastille.Rafraichir();
                    }
                }
            }
        }

        /// <summary>
        /// The profile request is sent before painting, so the card first draws from whatever
        /// UI2LoadoutsDAutrui already holds and is redrawn when the reply arrives. The borrowed
        /// stats, XP, history and badge areas are then hidden or emptied.
        /// </summary>
        protected override void ApplyData()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            DemanderLApparenceDuSujet();
            ApplyCarte(langue);
            FermerLesChiffresEmpruntes();
            ApplyHistorique();
            ApplyBadges();
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();

            // Throttle. If a request goes out at t = 10.2 s, the next one cannot leave before 11.2
            // s, and checks stop while the screen is closed.
            if (!IsOpen || Time.realtimeSinceStartupAsDouble < prochaineLectureDuProfil)
            {
                return;
            }

            prochaineLectureDuProfil = Time.realtimeSinceStartupAsDouble + 1.0;
            DemanderLApparenceDuSujet();
        }

        /// <summary>
        /// No request is sent without a backend client or an inspected player, or when
        /// UI2LoadoutsDAutrui.DemanderLeProfil returns false for that account.
        /// </summary>
        private void DemanderLApparenceDuSujet()
        {
            UI2Social.Ami? regarde = UI2Inspect.Regarde;
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null || !regarde.HasValue
                || !UI2LoadoutsDAutrui.DemanderLeProfil(regarde.Value.accountId))
            {
                return;
            }

            // The session generation and account id are captured at send time, and the callback
            // reports these to TerminerLeProfil rather than reading the current values.
            int generation = UI2Stubs.GenerationDeSession;
            string compte = regarde.Value.accountId;
            client.LireLeProfilPublic(compte, (UI2VerdictSocial verdict) =>
            {
                // TerminerLeProfil runs before the closed-screen guard, so the loadout store is
                // told the outcome even if this screen is gone.
                UI2LoadoutsDAutrui.TerminerLeProfil(compte, verdict.Reussi, generation);
                if (this == null || !IsOpen)
                {
                    return;
                }
                ApplyCarte(UI2Strings.CurrentLanguageCode());
            });
        }

        /// <summary>
        /// Hides the stats panels and the XP label. For the XP fill it hides the fill's parent, so
        /// the whole bar including its track disappears. If the fill has no parent, it hides the
        /// fill alone.
        /// </summary>
        private void FermerLesChiffresEmpruntes()
        {
            if (panneauFfa != null)
            {
                panneauFfa.gameObject.SetActive(false);
            }
            if (panneauSquads != null)
            {
                panneauSquads.gameObject.SetActive(false);
            }

            if (carteXp != null)
            {
                carteXp.gameObject.SetActive(false);
            }
            if (carteXpRemplissage != null)
            {
                Transform barre = carteXpRemplissage.transform.parent;
                (barre != null ? barre.gameObject : carteXpRemplissage.gameObject).SetActive(false);
            }
        }

        /// <summary>
        /// UI2CarteDInspection.Poser runs before anything else is painted on the card.
        /// </summary>
        private void ApplyCarte(string langue)
        {
            UI2CarteDInspection.Poser(this);

            UI2Social.Ami? regarde = UI2Inspect.Regarde;
            // With no inspected player the name shows "—", the creature id is empty, and the stage
            // is cleared further down.
            string pseudo = regarde.HasValue ? regarde.Value.displayName : "—";
            string creatureId = regarde.HasValue
                ? UI2LoadoutsDAutrui.Creature(regarde.Value.accountId,
                    regarde.Value.displayName, regarde.Value.characterId)
                : string.Empty;

            if (carteCadre != null)
            {
                carteCadre.sprite = UI2CadreEquipe.PourLeJoueurInspecte(
                    regarde.HasValue ? regarde.Value.accountId : string.Empty,
                    carteCadreParDefautCuit);
            }

            // The anonymise flag is passed through so UI2Handle decides how an anonymised name is
            // displayed.
            UI2Handle.PoserLeTexteDAutrui(
                cartePseudo, pseudo, regarde.HasValue && regarde.Value.anonymise);
            if (carteRang != null)
            {
                string ligne = regarde.HasValue
                    ? UI2AmiLigne.TexteDActivite(regarde.Value, langue) : string.Empty;
                // The activity line is shown only when there is a player and
                // UI2AmiLigne.TexteDActivite produced non-empty text.
                carteRang.gameObject.SetActive(regarde.HasValue && !string.IsNullOrEmpty(ligne));
                if (regarde.HasValue)
                {
                    // Its width is bounded to the name's width before the text is set, so a long
                    // activity string is cut with an ellipsis instead of widening the card.
                    BornerLaLigneDePresence();
                    carteRang.text = ligne;
                    PeindreLaPresence(regarde.Value.enLigne);
                }
            }

            UI2AmiLigne.PoserLAvatar(carteAvatar, carteCamee, creatureId);

            if (carteStage == null)
            {
                return;
            }

            // An empty creature id clears the stage. Otherwise the stage is seated with the
            // creature, the account's base creature and outfit, at thumbnail size.
            if (string.IsNullOrEmpty(creatureId))
            {
                carteStage.Vider();
            }
            else
            {
                carteStage.PoserPourUnSiege(creatureId,
                    regarde.HasValue ? UI2LoadoutsDAutrui.CreatureDeBaseDuCompte(
                        regarde.Value.accountId) : null,
                    UI2TailleCreature.Vignette,
                    regarde.HasValue ? UI2LoadoutsDAutrui.Tenue(
                        regarde.Value.accountId, regarde.Value.displayName) : UI2Tenue.Nue);
            }
        }

        /// <summary>
        /// The presence decorations live on the activity line's parent. A child named "Point" is
        /// shown only when the player is online, and the parent's Image is tinted SuccesPale when
        /// online and Teinte otherwise.
        /// </summary>
        private void PeindreLaPresence(bool enLigne)
        {
            Transform ligne = carteRang != null ? carteRang.transform.parent : null;
            if (ligne == null)
            {
                return;
            }

            Transform point = ligne.Find("Point");
            if (point != null && point.gameObject.activeSelf != enLigne)
            {
                point.gameObject.SetActive(enLigne);
            }

            Image texte = ligne.GetComponent<Image>();
            if (texte != null)
            {
                texte.color = enLigne ? UI2Clair.SuccesPale : UI2Clair.Teinte;
            }
        }

        /// <summary>
        /// Caps the activity line at the name label's current width. For example, a name 240 wide
        /// gives the line a preferred width of 240, flexible width 0, and a parent row 240 wide.
        /// Longer text then ends in an ellipsis.
        /// </summary>
        private void BornerLaLigneDePresence()
        {
            if (carteRang == null || cartePseudo == null)
            {
                return;
            }

            float source = cartePseudo.rectTransform.rect.width;
            // A width of 1 or less means layout has not sized the name yet, so nothing is changed
            // and the next repaint tries again.
            if (source <= 1f)
            {
                return;
            }

            carteRang.enableWordWrapping = false;
            carteRang.overflowMode = TMPro.TextOverflowModes.Ellipsis;

            // The size fitters are set to Unconstrained so they cannot regrow the line past the
            // fixed width.
            ContentSizeFitter mesure = carteRang.GetComponent<ContentSizeFitter>();
            if (mesure != null)
            {
                mesure.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            }

            LayoutElement cote = carteRang.GetComponent<LayoutElement>();
            if (cote == null)
            {
                cote = carteRang.gameObject.AddComponent<LayoutElement>();
            }
            cote.preferredWidth = source;
            cote.flexibleWidth = 0f;

            RectTransform ligne = carteRang.transform.parent as RectTransform;
            if (ligne != null)
            {
                ContentSizeFitter ajuste = ligne.GetComponent<ContentSizeFitter>();
                if (ajuste != null)
                {
                    ajuste.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                }

                ligne.sizeDelta = new Vector2(source, ligne.sizeDelta.y);
            }
        }

        /// <summary>
        /// Reports the width applied by BornerLaLigneDePresence. It returns 0 if the line has no
        /// LayoutElement, which is the case when bounding never ran.
        /// </summary>
        public float LargeurDeLaLigneDePresence
        {
            get
            {
                LayoutElement cote = carteRang != null
                    ? carteRang.GetComponent<LayoutElement>() : null;
                return cote != null ? cote.preferredWidth : 0f;
            }
        }

        /// <summary>
        /// Clears all rows, then always shows the empty state with the text for RaisonProfilDAutrui
        /// before rewiring navigation.
        /// </summary>
        private void ApplyHistorique()
        {
            ViderLHistorique();

            if (etatVideHistorique != null)
            {
                etatVideHistorique.gameObject.SetActive(true);
                etatVideHistorique.text = UI2Capabilities.ReasonText(RaisonProfilDAutrui);
            }

            ScrollRect scroll = listeHistorique != null
                ? listeHistorique.GetComponentInParent<ScrollRect>() : null;
            BrancherNavigationHistorique(scroll);
        }

        private void BrancherNavigationHistorique(ScrollRect scroll)
        {
            Selectable ajouter = Sel(boutonAjouter);
            Selectable inviter = Sel(boutonInviter);
            // Moving up out of the history returns to invite when it exists, otherwise to add.
            Selectable retourVersHaut = inviter != null ? inviter : ajouter;
            Scrollbar barre = scroll != null ? scroll.verticalScrollbar : null;

            // The scrollbar is interactable only when there are entries to scroll to.
            bool sansEntree = entreesHistorique.Count == 0;
            if (barre != null)
            {
                barre.interactable = !sansEntree;
            }

            if (sansEntree)
            {
                // With no entries, each button is passed as its own right-hand target, so focus
                // has no history entry to move to.
                UI2HistoriqueManette.RelierVersLaDroite(ajouter, ajouter);
                UI2HistoriqueManette.RelierVersLaDroite(inviter, inviter);
                return;
            }

            // With entries, they are chained together along with the return target and scrollbar,
            // and both buttons point right to the first entry.
            UI2HistoriqueManette.Chainer(entreesHistorique, null, retourVersHaut, barre);
            Selectable premiere = PremiereEntreeHistorique();
            UI2HistoriqueManette.RelierVersLaDroite(ajouter, premiere);
            UI2HistoriqueManette.RelierVersLaDroite(inviter, premiere);
        }

        private Selectable PremiereEntreeHistorique()
        {
            return entreesHistorique.Count > 0 ? entreesHistorique[0] : null;
        }

        /// <summary>
        /// Hides the badge frame and deactivates every badge. A null array leaves only the frame
        /// hidden.
        /// </summary>
        private void ApplyBadges()
        {

            if (cadreBadges != null)
            {
                cadreBadges.gameObject.SetActive(false);
            }

            if (badges == null)
            {
                return;
            }

            for (int i = 0; i < badges.Length; i++)
            {

                if (badges[i] != null)
                {
                    badges[i].gameObject.SetActive(false);
                }
            }
        }

        public void Tenter(string geste)
        {
            // The inspected player is read at press time, with the default Ami when none is set.
            UI2Social.Ami ami = UI2Inspect.Regarde ?? default(UI2Social.Ami);
            // Adding a player who is already a friend does nothing, with no message.
            if (geste == "ajouter" && UI2Amis.EstDansLaListe(ami.accountId))
            {
                return;
            }
            // Blocking and unblocking follow their own path, which includes the confirmation
            // modal.
            if (string.Equals(geste, "bloquer", StringComparison.Ordinal))
            {
                TenterLeBlocage(ami);
                return;
            }
            // Invite uses the mode-dependent invite check. Every other gesture, including
            // "signaler", uses the general friends check. An empty code means allowed.
            string code = string.Equals(geste, "inviter")
                ? JugerLInvitationDeLaFiche(ami)
                : UI2Social.JugerLesAmis();

            // In squad-invite mode, UI2EscouadeActions.ProposerLeMode can take over the press and
            // returns true when it does. It receives the refusal code and a continuation that
            // sends the squad invite.
            if (string.Equals(geste, "inviter", StringComparison.Ordinal)
                && UI2SocialScreen.InviterVersLEscouade(false)
                && UI2EscouadeActions.ProposerLeMode(ami, code, Wrapper,
                    () => InviterDansLEscouadeDepuisLaFiche(ami)))
            {
                return;
            }

            // Allowed: add and invite call the backend. Any other gesture that passes the check
            // only logs a warning.
            if (string.IsNullOrEmpty(code))
            {
                if (string.Equals(geste, "ajouter", StringComparison.Ordinal))
                {
                    AjouterDepuisLaFiche(ami);
                }
                else if (string.Equals(geste, "inviter", StringComparison.Ordinal))
                {
                    if (UI2SocialScreen.InviterVersLEscouade(false))
                    {
                        InviterDansLEscouadeDepuisLaFiche(ami);
                    }
                    else
                    {
                        InviterDepuisLaFiche(ami);
                    }
                }
                else
                {
                    Debug.LogWarning("[BBBUI2] " + RefusTag + " geste=" + geste + " raison=capacite-ouverte-sans-transport-branche", this);
                }
                return;
            }

            // Refused: the localized reason is shown under the buttons and the code is logged
            // together with its text.
            if (raison != null)
            {
                raison.gameObject.SetActive(true);
                raison.text = UI2Capabilities.ReasonText(code);
            }
            Debug.Log("[BBBUI2] " + RefusTag + " geste=" + geste + " raison=" + code + " texte=" + UI2Capabilities.ReasonText(code), this);
        }

        /// <summary>
        /// Without a backend client, a "backend_unreachable" banner is shown on the wrapper and
        /// nothing is sent.
        /// </summary>
        private void AjouterDepuisLaFiche(UI2Social.Ami ami)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                UI2Bandeau.AnnoncerLaRaison("backend_unreachable", Wrapper);
                return;
            }

            // The display name and the host are taken before the request, so the callback uses the
            // values from the moment of the press.
            string nom = UI2Handle.Riche(ami.handle, ami.displayName,
                UI2Clair.EncreDouce, ami.anonymise);
            RectTransform hote = Wrapper;
            client.DemanderUnAmiParId(ami.accountId, (UI2VerdictSocial verdict) =>
            {
                // On failure, the banner shows the server's reason and the log records whether the
                // failure can be retried, as 1 or 0.
                if (!verdict.Reussi)
                {
                    UI2Bandeau.AnnoncerLaRaison(verdict.Raison, hote);
                    Debug.Log("[BBBUI2] " + RefusTag + " geste=ajouter raison=" + verdict.Raison
                        + " retentable=" + (verdict.Retentable ? 1 : 0));
                    return;
                }

                // On success, a banner confirms the request with the player's name. If the
                // localized string is missing, it uses the English fallback.
                UI2Bandeau bandeau = UI2Bandeau.Instancier(hote);
                if (bandeau != null)
                {
                    bandeau.PoserLeTexte(UI2Strings.Format(
                        "ui2_social_demande_envoyee",
                        UI2Strings.CurrentLanguageCode(),
                        "Friend request sent to {0}", nom), false);
                }

                Debug.Log("[BBBUI2] " + RefusTag + " geste=ajouter statut=envoyee cible=" + ami.accountId);
            });
        }

        /// <summary>
        /// Chooses the squad invite check or the plain social invite check according to the current
        /// invite mode.
        /// </summary>
        private static string JugerLInvitationDeLaFiche(UI2Social.Ami ami)
        {
            return UI2SocialScreen.InviterVersLEscouade(false)
                ? UI2EscouadeActions.JugerLInvitation(ami)
                : UI2Social.JugerLInvitation(ami);
        }

        private void InviterDansLEscouadeDepuisLaFiche(UI2Social.Ami ami)
        {
            string nom = UI2Handle.Riche(ami.handle, ami.displayName,
                UI2Clair.EncreDouce, ami.anonymise);
            RectTransform hote = Wrapper;
            UI2EscouadeActions.Executer((UI2BackendClient client) =>
            {
                client.InviterDansEscouade(ami.accountId, (UI2VerdictSocial verdict) =>
                {
                    // The host captured at press time is replaced by
                    // UI2ToastInvitation.HoteAutorise when the reply arrives. If that returns
                    // null, neither failure nor success is shown.
                    hote = UI2ToastInvitation.HoteAutorise();
                    if (hote == null)
                    {
                        return;
                    }

                    if (!verdict.Reussi)
                    {
                        UI2Bandeau.AnnoncerLaRaison(verdict.Raison, hote);
                        return;
                    }

                    UI2Bandeau bandeau = UI2Bandeau.Instancier(hote);
                    if (bandeau != null)
                    {
                        bandeau.PoserLeTexte(UI2Strings.Format(
                            "ui2_party_invitation_envoyee",
                            UI2Strings.CurrentLanguageCode(),
                            "Squad invitation sent to {0}", nom), false);
                    }
                });
            }, hote);
        }

        /// <summary>
        /// Sends a plain friend invite carrying the lobby code read from UI2Stubs at press time.
        /// Without a client, the "backend_unreachable" banner is shown.
        /// </summary>
        private void InviterDepuisLaFiche(UI2Social.Ami ami)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                UI2Bandeau.AnnoncerLaRaison("backend_unreachable", Wrapper);
                return;
            }

            string nom = UI2Handle.Riche(ami.handle, ami.displayName,
                UI2Clair.EncreDouce, ami.anonymise);
            string codeDuLobby = UI2Stubs.CodeDeLobbyRuntime;
            RectTransform hote = Wrapper;
            client.InviterUnAmi(ami.accountId, codeDuLobby,
                (UI2VerdictSocial verdict) =>
                {
                    if (!verdict.Reussi)
                    {
                        UI2Bandeau.AnnoncerLaRaison(verdict.Raison, hote);
                        return;
                    }

                    UI2Bandeau bandeau = UI2Bandeau.Instancier(hote);
                    if (bandeau != null)
                    {
                        bandeau.PoserLeTexte(UI2Strings.Format(
                            "ui2_social_invitation_envoyee",
                            UI2Strings.CurrentLanguageCode(),
                            "Invitation sent to {0}", nom), false);
                    }
                });
        }

        private void TenterLeBlocage(UI2Social.Ami ami)
        {
            string identite = IdentiteRegardee(ami);
            // For an already blocked player, only the "player_blocks" capability is checked, and
            // its reason code is used when it is unavailable. For anyone else,
            // UI2Blocage.JugerLeBlocage decides.
            bool deja = UI2Blocage.ListeChargee && UI2Blocage.EstBloque(identite);
            string refusLocal = deja
                ? (UI2Capabilities.IsAvailable("player_blocks")
                    ? string.Empty
                    : UI2Capabilities.ResolveReasonCode("player_blocks"))
                : UI2Blocage.JugerLeBlocage(identite);

            if (!string.IsNullOrEmpty(refusLocal))
            {
                AfficherLaRaison(refusLocal);
                Debug.Log("[BBBUI2] " + RefusTag + " geste=" + (deja ? "debloquer" : "bloquer")
                    + " raison=" + refusLocal + " texte="
                    + UI2Capabilities.ReasonText(refusLocal), this);
                return;
            }

            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                AfficherLaRaison("backend_unreachable");
                Debug.LogWarning("[BBBUI2] " + RefusTag + " geste=bloquer raison=aucun-client consequence=aucun-blocage", this);
                return;
            }

            // Unblocking is sent at once, with no confirmation. Its callback gets etaientAmis =
            // false.
            if (deja)
            {
                client.DebloquerLeJoueur(identite, ApresLeGesteDeBlocage(ami, false));
                return;
            }

            // Blocking waits for the confirmation modal. The copied player struct is what
            // BloquerApresConfirmation receives if the player confirms.
            UI2Social.Ami capture = ami;
            string nom = UI2Handle.Riche(ami.handle, ami.displayName,
                UI2Clair.EncreDouce, ami.anonymise);
            string message = UI2Strings.Format(TermeBloquerConfirmation,
                UI2Strings.CurrentLanguageCode(),
                "Block {0}? If you are friends, your friendship will be deleted, and pending friend requests and invitations between you are cancelled. You won't be matched together anymore. Unblocking won't restore the friendship.", nom);
            bool demande = UI2ConfirmModal.DemanderAvecTexte(
                TermeBloquerTitre, message, TermeBloquer, "ui2_social_annuler",
                () => BloquerApresConfirmation(capture));
            // If the modal could not be shown, the block does not happen and only a warning is
            // logged.
            if (!demande)
            {
                Debug.LogWarning("[BBBUI2] " + RefusTag + " geste=bloquer raison=modale-absente consequence=aucun-blocage", this);
            }
        }

        /// <summary>
        /// Runs after confirmation, possibly much later. It returns if this screen was destroyed in
        /// the meantime.
        /// </summary>
        private void BloquerApresConfirmation(UI2Social.Ami ami)
        {
            if (this == null)
            {
                return;
            }

            string identite = IdentiteRegardee(ami);
            // The player may have been blocked while the modal was open. In that case the buttons
            // are simply refreshed instead of blocking again.
            if (UI2Blocage.ListeChargee && UI2Blocage.EstBloque(identite))
            {
                ApplyCapabilities();
                return;
            }

            // The refusal rules and the client are rechecked because conditions can change while
            // the modal is open.
            string refus = UI2Blocage.JugerLeBlocage(identite);
            if (!string.IsNullOrEmpty(refus))
            {
                AfficherLaRaison(refus);
                return;
            }

            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                AfficherLaRaison("backend_unreachable");
                Debug.LogWarning("[BBBUI2] " + RefusTag + " geste=bloquer raison=aucun-client consequence=aucun-blocage", this);
                return;
            }

            // Friendship is read before the block is sent, because the success message depends on
            // whether the two players were friends.
            client.BloquerLeJoueur(identite, ami.displayName,
                ApresLeGesteDeBlocage(ami, UI2Amis.EstDansLaListe(identite)));
        }

        /// <summary>
        /// Builds the shared result handler for block and unblock. It does nothing if the screen or
        /// block button is gone, and shows the reason on failure.
        /// </summary>
        private Action<UI2Blocage.VerdictDuGeste> ApresLeGesteDeBlocage(UI2Social.Ami ami,
            bool etaientAmis)
        {
            return (UI2Blocage.VerdictDuGeste verdict) =>
            {
                if (this == null || boutonBloquer == null)
                {
                    return;
                }

                if (!verdict.reussi)
                {
                    AfficherLaRaison(verdict.raison);
                    return;
                }

                // On success the buttons are refreshed first, which flips the label and clears the
                // reason text.
                ApplyCapabilities();
                bool undeBloque = UI2Blocage.EstBloque(IdentiteRegardee(ami));
                // If the player is now blocked, the friend list records the removal, and the
                // success sentence reflects whether a friendship existed. After an unblock, the
                // reason text stays cleared.
                if (undeBloque)
                {
                    UI2Amis.NoterLeRetrait(IdentiteRegardee(ami));
                }
                if (raison != null && undeBloque)
                {
                    raison.gameObject.SetActive(true);
                    raison.text = UI2Blocage.PhraseDuSucces(etaientAmis,
                        UI2Strings.CurrentLanguageCode());
                }
            };
        }

        /// <summary>
        /// Shows the localized text for a reason code under the buttons. It does nothing when there
        /// is no reason label.
        /// </summary>
        private void AfficherLaRaison(string code)
        {
            if (raison == null)
            {
                return;
            }

            raison.gameObject.SetActive(true);
            raison.text = UI2Capabilities.ReasonText(code);
        }

        /// <summary>
        /// Destroys every history row and empties both lists, so the row count and the first focus
        /// entry reset together.
        /// </summary>
        private void ViderLHistorique()
        {
            for (int i = 0; i < lignes.Count; i++)
            {
                UI2HubScreen.DetruireBrique(lignes[i]);
            }
            lignes.Clear();
            entreesHistorique.Clear();
        }
    }
}
