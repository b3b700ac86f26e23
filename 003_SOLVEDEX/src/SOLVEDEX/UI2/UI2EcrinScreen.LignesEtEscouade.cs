/*
 * Builds the Ecrin screen's localized action and section hint lines, fills the two squad seats,
 * and runs the squad sheet that opens from them. PoserLEscouade is the hub: it resolves seats from
 * party members and pending outgoing invitations, fills membresDesSieges and invitesDesSieges,
 * poses each seat and the player's own crown, then applies the squad mode and re-judges any open
 * sheet. The sheet reads those two arrays to pick its member and runs the chosen action through
 * backend calls or a bench hook. CablerLEscouade wires the buttons and subscribes SurLEscouade, so
 * squad or loadout changes pose the seats again. ResoudreLaPlace maps network, matchmaking and
 * capability inputs to the play-slot state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2EcrinScreen : UI2MenuBase, IUI2MarqueDeSelectionLocale
    {
        // La ligne d'action : un terme, son repli, et la touche qui la porte sur clavier.
        private string LigneDAction(string termeTouche, string repliTouche, string terme, string repli)
        {
            // The action text is resolved first; the device is the forced one when appareilForce
            // is non-negative, else the current one. Touch gets an empty line, and only keyboard
            // and mouse with a non-empty key get the key badge in front, so a gamepad gets the
            // bare action text.
            string code = UI2Strings.CurrentLanguageCode();
            string action = UI2Strings.Resolve(terme, code, repli);
            UI2Peripherique.Genre appareil = appareilForce >= 0 ? (UI2Peripherique.Genre)appareilForce : UI2Peripherique.Courant;
            if (appareil == UI2Peripherique.Genre.Tactile) return string.Empty;
            // With no key term, the fallback key is used as given, without localization.
            string touche = termeTouche != null ? UI2Strings.Resolve(termeTouche, code, repliTouche) : repliTouche;
            if (appareil != UI2Peripherique.Genre.ClavierSouris || string.IsNullOrEmpty(touche))
                return action;
            return ToucheClaireEnTexte(touche) + EspaceApresLaTouche + action;
        }

        /// <summary>
        /// Only a gamepad gets a result: one pastille holding the "valider" glyph (null when no
        /// glyph set is current) and the resolved term. Every other device gets null.
        /// </summary>
        private IList<UI2Tooltip.Pastille> PastillesDAction(string terme, string repli)
        {
            UI2Peripherique.Genre appareil = appareilForce >= 0 ? (UI2Peripherique.Genre)appareilForce : UI2Peripherique.Courant;
            if (appareil != UI2Peripherique.Genre.Manette) return null;
            UnityEngine.Sprite touche = UI2PadGlyphes.Current != null ? UI2PadGlyphes.Current.SpritePourAction("valider") : null;
            return new[] { new UI2Tooltip.Pastille { image = touche, texte = UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli) } };
        }

        // La touche posee en texte, sur un fond clair.
        public static string ToucheClaireEnTexte(string touche)
        {
            UnityEngine.Color fond = UI2Clair.Encre;
            // Alpha 0.13 turns the ink colour into a faint tint, and the RGBA hex keeps that alpha
            // in the mark tag.
            fond.a = 0.13f;
            return "<mark=#" + ColorUtility.ToHtmlStringRGBA(fond) + " padding=\"10,10,4,4\">" + touche + "</mark>";
        }

        private static string LigneDeSection(UI2TableDesSections.Entree entree)
        {
            // Passe and Defis build a counted line from the pastille count. The other sections get
            // a fixed term with an English fallback, and any unlisted section falls to the shop
            // text.
            int compte = CompteDe(entree.pastille);
            switch (entree.section)
            {
                case UI2TableDesSections.Section.Passe:
                    return LigneDeCompte(compte, TermeBullePasseUn, TermeBullePassePlusieurs, TermeBullePasseAucun);
                case UI2TableDesSections.Section.Defis:
                    return LigneDeCompte(compte, TermeBulleDefisUn, TermeBulleDefisPlusieurs, TermeBulleDefisAucun);
                case UI2TableDesSections.Section.Creatures:
                    return UI2Strings.Resolve(TermeBulleCreatures, UI2Strings.CurrentLanguageCode(), "Choose your creature");
                case UI2TableDesSections.Section.Collection:
                    return UI2Strings.Resolve(TermeBulleCollectionOnglet, UI2Strings.CurrentLanguageCode(), "Dress your creature");
                default:
                    return UI2Strings.Resolve(TermeBulleBoutique, UI2Strings.CurrentLanguageCode(), "Daily offers");
            }
        }

        private static string LigneDeCompte(int compte, string un, string plusieurs, string aucun)
        {
            string code = UI2Strings.CurrentLanguageCode();
            // A zero or negative count gives the "none" term with an empty fallback, so a missing
            // translation yields an empty line. Otherwise "{0}" is replaced by the count: 1 picks
            // the singular term, 3 picks the plural with "3".
            if (compte <= 0) return UI2Strings.Resolve(aucun, code, "");
            return UI2Strings.Format(compte == 1 ? un : plusieurs, code, "{0}", compte.ToString());
        }

        // -------------------------------------------------------------------------------------- l'equipe -

        // Les coequipiers d'abord, puis les invitations que j'ai envoyees et qui attendent encore.
        public static Siege[] ResoudreLesSieges(IReadOnlyList<UI2Escouade.Membre> membres, string moi,
            IReadOnlyList<UI2Escouade.InvitationSortante> envoyees, int places)
        {
            // A negative seat count gives an empty array, and slots left unfilled keep their
            // default Siege value.
            Siege[] sieges = new Siege[Mathf.Max(0, places)];
            // One ordinal set spans both loops, so an account already seated as a teammate is not
            // seated again as pending. A null member id counts as the empty string, so only one
            // id-less teammate can be placed.
            HashSet<string> dejaPlaces = new HashSet<string>(StringComparer.Ordinal);
            int rempli = 0;
            // Teammates fill first and each loop stops once the seats are full. With 2 places, one
            // teammate and two pending invitations, seat 0 is Ami and seat 1 is the first
            // invitation still pending.
            for (int i = 0; membres != null && i < membres.Count && rempli < sieges.Length; i++)
            {
                UI2Escouade.Membre membre = membres[i];
                if (!UI2Escouade.EstUnCoequipier(membre, moi)) continue;
                if (!dejaPlaces.Add(membre.solvedex_id ?? string.Empty)) continue;
                sieges[rempli++] = new Siege { occupant = UI2SiegeDEscouade.Occupant.Ami, membre = membre };
            }
            for (int i = 0; envoyees != null && i < envoyees.Count && rempli < sieges.Length; i++)
            {
                UI2Escouade.InvitationSortante invit = envoyees[i];
                if (!UI2ModeDeLEscouade.EstEnAttente(invit, moi)) continue;
                if (!dejaPlaces.Add(invit.to.solvedex_id)) continue;
                sieges[rempli++] = new Siege { occupant = UI2SiegeDEscouade.Occupant.EnAttente, invitation = invit };
            }
            return sieges;
        }

        // La couronne d'un coequipier : meneur d'une equipe d'au moins deux.
        public static bool PorteLaCouronne(string compte, string meneur, int membres)
        {
            // A solo leader gets no crown, because at least two members are required. An empty
            // account never matches, and the comparison with the leader is ordinal.
            return membres >= 2 && !string.IsNullOrEmpty(compte) && string.Equals(compte, meneur, StringComparison.Ordinal);
        }

        // La plaque du banc : le handle et son tag colore ; anonymise, la regle commune ; sans handle, le nom affiche.
        public static string TexteDePlaque(string handle, string nomDAffichage, bool anonymise)
        {
            // An anonymised plate goes entirely through UI2Handle.Riche, with the handle, the
            // display name and the tag colour.
            if (anonymise) return UI2Handle.Riche(handle, nomDAffichage, UI2Clair.Ecrin.TagDuPseudo, anonymise);
            string nom;
            string tag;
            // A handle that splits becomes the neutralised name followed by "#tag" in the tag
            // colour (RGB, no alpha). Otherwise the trimmed display name is neutralised, and a
            // null display name gives an empty plate.
            if (!string.IsNullOrEmpty(handle) && UI2Handle.TryDecouper(handle, out nom, out tag))
                return UI2Handle.Neutraliser(nom) + "<color=#" + ColorUtility.ToHtmlStringRGB(UI2Clair.Ecrin.TagDuPseudo) + ">#" + tag + "</color>";
            return UI2Handle.Neutraliser((nomDAffichage ?? string.Empty).Trim());
        }

        // La creature d'un siege "En attente" : celle du compte connue d'abord, sinon celle qu'il a choisie,
        // jamais un personnage genere.
        public static string CreatureDuSiegeEnAttente(UI2Escouade.Membre invite)
        {
            if (invite == null) return string.Empty;
            // The account's known base creature wins. Only when it is empty is the invitee's
            // chosen creature used, trimmed, and a generated character or blank choice gives an
            // empty string.
            string propre = UI2LoadoutsDAutrui.CreatureDeBaseDuCompte(invite.solvedex_id);
            if (!string.IsNullOrEmpty(propre)) return propre;
            string dite = (invite.selected_creature ?? string.Empty).Trim();
            if (dite.Length <= 0 || UI2PersonnagesRuntime.EstUnPersonnageGenere(dite)) return string.Empty;
            return dite;
        }

        public static bool ChatDeLEscouadeServi()
        {
            UI2Escouade.Groupe groupe = UI2Escouade.Party;
            // Every condition must hold: a party with a chat room, more than one member, and both
            // the "party" and "chat" capabilities available.
            return groupe != null && !string.IsNullOrEmpty(groupe.chat_room) && UI2Escouade.Membres.Count > 1
                && UI2Capabilities.IsAvailable("party") && UI2Capabilities.IsAvailable("chat");
        }

        // -------------------------------------------------------------------------- ce qui fait un lien -

        private void CablerLEscouade()
        {
            // Both seat bubbles open the squad chat, and each target opens the sheet for its own
            // index (0 left, 1 right). A missing seat passes null to BoutonDe.
            Lier(BoutonDe(siegeGauche != null ? siegeGauche.bulle : null), OuvrirLeChatDeLEscouade);
            Lier(BoutonDe(siegeDroit != null ? siegeDroit.bulle : null), OuvrirLeChatDeLEscouade);
            Lier(BoutonDe(siegeGauche != null ? siegeGauche.cible : null), () => OuvrirLaFeuilleDEscouade(0));
            Lier(BoutonDe(siegeDroit != null ? siegeDroit.cible : null), () => OuvrirLaFeuilleDEscouade(1));
            if (feuilleDEscouade != null)
            {
                Lier(BoutonDe(feuilleDEscouade.boutonFermer), FermerLaFeuille);
                // Rows and actions are paired by index, capped at the shorter array. The local
                // copy of the action gives each closure its own row's action.
                int lignes = Mathf.Min(feuilleDEscouade.lignes.Length, ActionsDesLignes.Length);
                for (int i = 0; i < lignes; i++)
                {
                    ActionDEscouade action = ActionsDesLignes[i];
                    UI2LigneDeFeuille ligne = feuilleDEscouade.lignes[i];
                    Lier(BoutonDe(ligne != null ? ligne.bouton : null), () => ExecuterLActionDEscouade(action));
                }
            }
            // Reecrire l'evenement au lieu d'empiler
            LierEvenement("UI2Escouade.Change.sieges", () => { UI2Escouade.Change -= SurLEscouade; UI2Escouade.Change += SurLEscouade; }, () => UI2Escouade.Change -= SurLEscouade);
            LierEvenement("UI2LoadoutsDAutrui.Change", () => { UI2LoadoutsDAutrui.Change -= SurLEscouade; UI2LoadoutsDAutrui.Change += SurLEscouade; }, () => UI2LoadoutsDAutrui.Change -= SurLEscouade);
        }

        private void SurLEscouade()
        {
            // The this == null test uses Unity's overloaded equality, which is true once the
            // component has been destroyed.
            if (this == null || !isActiveAndEnabled) return; // evenement attarde d'une scene defaite
            PoserLEscouade();
        }

        public void OuvrirLeChatDeLEscouade()
        {
            // The static flags are set before opening so the social screen reads them: no squad
            // invitation, and the friends tab.
            UI2SocialScreen.ProchaineInvitationDEscouade = false;
            UI2SocialScreen.ProchainOnglet = "friends";
            Ouvrir("UI2SocialScreen", true);
        }

        // -------------------------------------------------------------------------- la pose de l'equipe -

        private void PoserLEscouadeALOuverture()
        {
            // Clearing the flag makes this pose forward false wherever dejaPosee is passed,
            // including the crown's pop argument.
            escouadePosee = false;
            PoserLEscouade();
        }

        public void PoserLEscouade()
        {
            // The previous flag is read before it is set. Only poses after the first, without a
            // reset in between, forward true.
            bool dejaPosee = escouadePosee;
            escouadePosee = true;
            string moi = UI2Escouade.MonCompte;
            UI2Escouade.Groupe groupe = UI2Escouade.Party;
            // Members are read only when a party exists. Without one, pending invitations can
            // still be resolved into seats.
            IReadOnlyList<UI2Escouade.Membre> membres = groupe != null ? UI2Escouade.Membres : null;
            int compteDesMembres = membres != null ? membres.Count : 0;
            string meneur = groupe != null ? (groupe.leader ?? string.Empty) : string.Empty;
            Siege[] sieges = ResoudreLesSieges(membres, moi, UI2Escouade.InvitationsEnvoyees, 2);
            bool chatServi = ChatDeLEscouadeServi();
            bool chatUtilise = false;                // le premier coequipier qui le demande le prend
            string langue = UI2Strings.CurrentLanguageCode();
            // A hash of what each seat shows. A teammate on the left with chat and an empty right
            // seat give 17*31+5=532, then 532*31+2=16494, then 16494*31+6=511320, then
            // 511320*31+4=15850924. Only a change against the stored value sets coutureAFaire.
            int signature = 17;
            bool traceAUnSieur = false;
            // If any seat holds a teammate, pending seats are posed but never become clickable
            // targets.
            for (int s = 0; s < sieges.Length; s++)
                traceAUnSieur |= sieges[s].occupant == UI2SiegeDEscouade.Occupant.Ami;
            for (int i = 0; i < sieges.Length; i++)
            {
                // Seat index 0 is the left seat and 1 the right; ResoudreLesSieges was asked for
                // exactly 2.
                UI2SiegeDEscouade siege = i == 0 ? siegeGauche : siegeDroit;
                if (siege == null) continue; // un prefab sans ses deux sieges ne bloque pas le reste
                Siege place = sieges[i];
                bool occupe = place.occupant == UI2SiegeDEscouade.Occupant.Ami;
                // A pending seat is a target only with no teammate seated and a party present. Its
                // invitee then goes into invitesDesSieges for the sheet.
                bool invitationSeule = place.occupant == UI2SiegeDEscouade.Occupant.EnAttente && !traceAUnSieur && groupe != null;
                membresDesSieges[i] = occupe ? place.membre : null;
                invitesDesSieges[i] = invitationSeule ? place.invitation.to : null;
                bool seVoit = occupe || invitationSeule;
                // SetActive is called only when the state actually changes.
                if (siege.cible != null && siege.cible.gameObject.activeSelf != seVoit)
                    siege.cible.gameObject.SetActive(seVoit);
                signature = signature * 31 + (occupe ? 5 : invitationSeule ? 7 : 6);
                switch (place.occupant)
                {
                    case UI2SiegeDEscouade.Occupant.Ami:
                    {
                        UI2Escouade.Membre ami = place.membre;
                        DemanderLeProfilDuCoequipier(ami);
                        // Only the first teammate seat gets the chat flag, and then only if the
                        // chat is served.
                        bool chat = chatServi && !chatUtilise;
                        chatUtilise |= chat;
                        string personnificationPersistee = UI2LoadoutsDAutrui.CreatureDeBaseDuCompte(ami.solvedex_id);
                        // The plate creature is the teammate's selected one, falling back to the
                        // persisted base creature of the account.
                        string plaque = !string.IsNullOrEmpty(ami.selected_creature) ? ami.selected_creature : personnificationPersistee;
                        siege.PoserAmi(ami.solvedex_id, plaque, personnificationPersistee,
                            UI2LoadoutsDAutrui.Tenue(ami.solvedex_id),
                            TexteDePlaque(ami.handle, ami.display_name, ami.anonymized),
                            PorteLaCouronne(ami.solvedex_id, meneur, compteDesMembres),
                            dejaPosee, chat, dejaPosee);
                        signature = signature * 31 + (chat ? 2 : 1);
                        break;
                    }
                    case UI2SiegeDEscouade.Occupant.EnAttente:
                    {
                        UI2Escouade.Membre invite = place.invitation.to;
                        siege.PoserEnAttente(invite.solvedex_id, CreatureDuSiegeEnAttente(invite), UI2LoadoutsDAutrui.Tenue(invite.solvedex_id),
                            TexteDePlaque(invite.handle, invite.display_name, invite.anonymized),
                            UI2Escouade.LibelleDuStatut("pending", langue));
                        signature = signature * 31 + 3;
                        break;
                    }
                    default:
                        siege.PoserLibre();
                        signature = signature * 31 + 4;
                        break;
                }
            }
            // The own crown is posed after the seats, from the same leader and member count.
            PoserMaCouronne(PorteLaCouronne(moi, meneur, compteDesMembres), dejaPosee);
            // The mode, then the sheet re-judge, then the coverage check run after the seats,
            // because the sheet re-judge reads the member arrays filled above.
            AppliquerLeModeDeLEscouade();
            RejugerLaFeuilleDEscouade();
            if (feuille != null) RejugerCeQueLaFeuilleCouvre();
            if (signature != signatureDesCiblesDeLEscouade)
            {
                signatureDesCiblesDeLEscouade = signature;
                coutureAFaire = true;
            }
        }

        private void AppliquerLeModeDeLEscouade()
        {
            // In a party of more than one, only the leader decides the mode; solo players and
            // leaders go on.
            if (UI2Escouade.Party != null && UI2Escouade.Membres.Count > 1 && !UI2Escouade.EstMeneur) return;
            UI2ModeDeLEscouade.Decision decision = UI2ModeDeLEscouade.DeciderPourLaSession();
            if (!decision.changer) return;
            // Only a decision that asks for a change is applied. A non-empty returned text is kept
            // in DernierToastDuMode and shown as an info toast on the toast host.
            string dit = UI2ModeDeLEscouade.Appliquer(decision);
            PoserLeMode();
            RepeindreLaFeuille();
            if (!string.IsNullOrEmpty(dit))
            {
                DernierToastDuMode = dit;
                UI2Toasts.Montrer(UI2Toast.Type.Info, dit, null, HoteDesToasts);
            }
        }

        // Un coequipier qui a choisi un personnage genere : son profil public est demande pour le montrer.
        private static void DemanderLeProfilDuCoequipier(UI2Escouade.Membre membre)
        {
            // A profile is requested only when the teammate has an id, picked a generated
            // character, and that character is not already valid locally.
            if (membre == null || string.IsNullOrEmpty(membre.solvedex_id) || !UI2PersonnagesRuntime.EstUnPersonnageGenere(membre.selected_creature)) return;
            if (UI2LoadoutsDAutrui.PersonnageParIdentifiant(membre.selected_creature).Valide) return;
            UI2BackendClient client = UI2BackendClient.Courant;
            // When there is no client, or DemanderLeProfilPourLePersonnage returns false, no
            // request is sent.
            if (client == null || !UI2LoadoutsDAutrui.DemanderLeProfilPourLePersonnage(membre.solvedex_id, membre.selected_creature)) return;
            // The account, the character and the session generation are captured at request time,
            // so the callback completes with those values even if the member changes later.
            int generation = UI2Stubs.GenerationDeSession;
            string compte = membre.solvedex_id;
            string personnageSollicite = membre.selected_creature;
            client.LireLeProfilPublic(compte, (UI2VerdictSocial verdict) =>
                UI2LoadoutsDAutrui.TerminerLeProfilDePersonnage(compte, personnageSollicite, verdict.Reussi, generation));
        }

        private void PoserMaCouronne(bool voulue, bool pop)
        {
            if (maCouronne == null) return;
            // The crown is laid out again after each pose, because its visibility changes the
            // pseudo's width.
            maCouronne.Poser(voulue, pop);
            MettreEnPageMaCouronne();
        }

        // Le pseudo cede la largeur de la couronne, posee juste apres le texte.
        private void MettreEnPageMaCouronne()
        {
            if (maCouronne == null || plaquePseudo == null) return;
            RectTransform plaque = plaquePseudo.rectTransform;
            // A negative width is the sentinel: the authored width is captured once, the first
            // time, before any shrink.
            if (largeurDuPseudoDAuthoring < 0f) largeurDuPseudoDAuthoring = plaque.sizeDelta.x;
            RectTransform pieceDeLEtoile = (RectTransform)maCouronne.transform;
            float largeurDeLEtoile = pieceDeLEtoile.sizeDelta.x;
            // A visible crown takes its width plus the gap from the pseudo. An authored 300 with a
            // gap of 8 and a 24-wide star gives 268, clamped at 0.
            float largeurDuPseudo = maCouronne.Visible ? Mathf.Max(0f, largeurDuPseudoDAuthoring - maCouronneJour - largeurDeLEtoile)
                : largeurDuPseudoDAuthoring;
            // The half-pixel threshold avoids rewriting the size for float noise.
            if (Mathf.Abs(plaque.sizeDelta.x - largeurDuPseudo) > 0.5f)
                plaque.sizeDelta = new Vector2(largeurDuPseudo, plaque.sizeDelta.y);
            if (!maCouronne.Visible) return;
            // The text width is the rounded-up preferred width, capped at the plate's width.
            float largeurDuTexte = Mathf.Min(largeurDuPseudo, Mathf.Ceil(plaquePseudo.GetPreferredValues(plaquePseudo.text).x));
            // Left edge of the plate: its anchored x minus width times pivot.x. With an edge of
            // -134, text 120, gap 8 and star 24, the star's x becomes -134+120+8+12=6.
            float bordSuiveur = plaque.anchoredPosition.x - plaque.sizeDelta.x * plaque.pivot.x;
            Vector2 seulLaLigne = new Vector2(bordSuiveur + largeurDuTexte + maCouronneJour + largeurDeLEtoile * 0.5f,
                pieceDeLEtoile.anchoredPosition.y);
            if ((pieceDeLEtoile.anchoredPosition - seulLaLigne).sqrMagnitude > 0.01f)
                pieceDeLEtoile.anchoredPosition = seulLaLigne;
        }

        private void RepeindreLEscouadeALaLangue()
        {
            if (!escouadePosee) return; // pas encore en scene : la premiere pose sera dans la bonne langue
            PoserLEscouade();
            // After posing again, both plates are laid out once more for the new language's text.
            if (siegeGauche != null) siegeGauche.MettreEnPageLaPlaque();
            if (siegeDroit != null) siegeDroit.MettreEnPageLaPlaque();
        }

        // -------------------------------------------------------------------------- la feuille d'escouade -

        public bool FeuilleDEscouadeOuverte
        {
            // The sheet counts as open only while the current sheet object is the squad sheet's
            // own object.
            get { return feuilleDEscouade != null && feuille == feuilleDEscouade.gameObject; }
        }

        public static bool LigneVisible(ActionDEscouade action, bool jeMene)
        {
            return LigneVisible(action, jeMene, false);
        }

        // Reduite : seule la ligne Quitter reste.
        public static bool LigneVisible(ActionDEscouade action, bool jeMene, bool reduite)
        {
            if (reduite) return action == ActionDEscouade.Quitter;
            // Not reduced: a leader sees every row, anyone else only Profil and Quitter.
            return jeMene || action == ActionDEscouade.Profil || action == ActionDEscouade.Quitter;
        }

        public bool FeuilleDEscouadeReduite
        {
            get { return FeuilleDEscouadeOuverte && feuilleReduite; }
        }

        public void OuvrirLaFeuilleDEscouade(int indice, bool? jeMenePourLesBancs = null)
        {
            // An index outside the member array gives no member and nothing opens. A seat with
            // only an invitee opens the reduced sheet, and jeMenePourLesBancs, when set, overrides
            // the leader flag.
            bool lance = indice >= 0 && indice < membresDesSieges.Length;
            UI2Escouade.Membre ami = lance ? membresDesSieges[indice] : null;
            UI2Escouade.Membre invite = lance ? invitesDesSieges[indice] : null;
            UI2SiegeDEscouade siege = indice == 0 ? siegeGauche : siegeDroit;
            if (ami == null && invite == null) return;
            OuvrirLaFeuilleDEscouadePour(ami ?? invite, jeMenePourLesBancs ?? UI2Escouade.EstMeneur,
                siege != null ? siege.cible : null, ami == null);
        }

        public void OuvrirLaFeuilleDEscouadePour(UI2Escouade.Membre ami, bool jeMene, UI2ButtonStyle source, bool reduite = false)
        {
            if (feuilleDEscouade == null || ami == null) return;
            // The member and the flags are set before painting and placing, because both read
            // them.
            amiDeLaFeuille = ami;
            feuilleDuMeneur = jeMene;
            feuilleReduite = reduite;
            PeindreLaFeuilleDEscouade();
            PlacerLaFeuilleDEscouade(source != null ? (RectTransform)source.transform : null);
            OuvrirLaFeuille(feuilleDEscouade.gameObject, feuilleDEscouade.groupe, feuilleDEscouade.panneau, source);
            // La selection va a la premiere ligne visible
            if (Application.isPlaying)
                foreach (UI2LigneDeFeuille ligne in feuilleDEscouade.lignes)
                {
                    // Selection goes to the first row that is active and has a button.
                    if (ligne == null || !ligne.gameObject.activeSelf || ligne.bouton == null) continue;
                    PoserLaSelection(ligne.bouton.gameObject);
                    break;
                }
        }

        private void PeindreLaFeuilleDEscouade()
        {
            if (feuilleDEscouade == null || amiDeLaFeuille == null) return;
            string langue = UI2Strings.CurrentLanguageCode();
            if (feuilleDEscouade.titre != null)
            {
                feuilleDEscouade.titre.richText = true;
                feuilleDEscouade.titre.text = TexteDePlaque(amiDeLaFeuille.handle, amiDeLaFeuille.display_name,
                    amiDeLaFeuille.anonymized);
            }
            int lignes = Mathf.Min(feuilleDEscouade.lignes.Length, ActionsDesLignes.Length);
            for (int i = 0; i < lignes; i++)
            {
                UI2LigneDeFeuille ligne = feuilleDEscouade.lignes[i];
                if (ligne == null) continue;
                // Rows hidden for the current mode are hidden here, so opening and focus skip
                // them.
                if (!LigneVisible(ActionsDesLignes[i], feuilleDuMeneur, feuilleReduite))
                {
                    ligne.Cacher();
                    continue;
                }
                // The term comes from arrays parallel to the rows, is resolved, then put in
                // sentence case.
                string terme = UI2CasseDePhrase.EnPhrase(UI2Strings.Resolve(TermesDesLignesDEscouade[i], langue, ReplisDesLignesDEscouade[i]));
                ligne.Poser(null, Color.clear, terme, null, false, false);
            }
            // The sheet is laid out after every row is set.
            feuilleDEscouade.MettreEnPage(true);
        }

        // La feuille se pose a cote de la plaque cliquee, vers l'exterieur, sans la recouvrir.
        private void PlacerLaFeuilleDEscouade(RectTransform source)
        {
            RectTransform panneau = feuilleDEscouade != null ? feuilleDEscouade.panneau : null;
            RectTransform parent = panneau != null ? panneau.parent as RectTransform : null;
            // A fixed sheet, or any missing piece, keeps its current position.
            if (panneau == null || parent == null || source == null || feuilleDEscouade.fixe) return;
            UI2SiegeDEscouade siege = SiegeDeLaCible(source);
            // The sheet anchors on the seat's plaque when the source matches a seat, and on the
            // source itself otherwise.
            RectTransform piece = siege != null && siege.plaque != null ? siege.plaque : source;
            RectTransform socle = siege == siegeGauche ? socleGauche : siege == siegeDroit ? socleDroit : null;
            Rect parentLocal = parent.rect;
            Rect pieceLocale = RectDans(parent, piece);
            Rect socleLocal = socle != null ? RectDans(parent, socle) : pieceLocale;
            float largeurDePanneau = panneau.sizeDelta.x;
            float hauteurDePanneau = panneau.sizeDelta.y;
            float jour = feuilleDEscouadeJour;
            // A seat left of the parent centre sends the sheet left of the leftmost edge, else
            // right of the rightmost. With xMin -400 for the piece, -420 for the socle, a gap of
            // 16 and width 280, the left edge is -716, then clamped to parent xMin+16.
            float gaucheBande = VersLExterieur(pieceLocale.center.x, parentLocal.center.x)
                ? Mathf.Min(socleLocal.xMin, pieceLocale.xMin) - jour - largeurDePanneau
                : Mathf.Max(socleLocal.xMax, pieceLocale.xMax) + jour;
            gaucheBande = Mathf.Clamp(gaucheBande, parentLocal.xMin + jour, parentLocal.xMax - jour - largeurDePanneau);
            float hautBande = pieceLocale.yMax;
            // The top aligns with the piece's top. If the bottom would pass the parent's bottom
            // margin, the top becomes the piece's bottom plus the panel height.
            if (hautBande - hauteurDePanneau < parentLocal.yMin + jour)
                hautBande = pieceLocale.yMin + hauteurDePanneau; // pas la place dessous : par-dessus la plaque
            hautBande = Mathf.Clamp(hautBande, parentLocal.yMin + jour + hauteurDePanneau, parentLocal.yMax - jour);
            // Centre anchors with a top-left pivot make anchoredPosition the sheet's top-left
            // corner relative to the parent centre.
            panneau.anchorMin = panneau.anchorMax = new Vector2(0.5f, 0.5f);
            panneau.pivot = new Vector2(0f, 1f);
            panneau.anchoredPosition = new Vector2(gaucheBande - parentLocal.center.x, hautBande - parentLocal.center.y);
        }

        public static bool VersLExterieur(float centreDuSiege, float centreDeLEcran)
        {
            // Strictly less: a seat exactly at the centre opens its sheet to the right.
            return centreDuSiege < centreDeLEcran;
        }

        private UI2SiegeDEscouade SiegeDeLaCible(RectTransform source)
        {
            foreach (UI2SiegeDEscouade siege in new[] { siegeGauche, siegeDroit })
                if (siege != null && siege.cible != null && (RectTransform)siege.cible.transform == source)
                    return siege;
            return null;
        }

        // Le rectangle d'une piece dans le repere local du parent, lu sur ses coins monde.
        private Rect RectDans(RectTransform parent, RectTransform piece)
        {
            // coinsMonde is a reused buffer. Corner 0 is bottom-left and corner 2 is top-right,
            // and min/max keeps the rect valid under flips or rotation.
            piece.GetWorldCorners(coinsMonde);
            Vector3 bas = parent.InverseTransformPoint(coinsMonde[0]);
            Vector3 haut = parent.InverseTransformPoint(coinsMonde[2]);
            return Rect.MinMaxRect(Mathf.Min(bas.x, haut.x), Mathf.Min(bas.y, haut.y), Mathf.Max(bas.x, haut.x), Mathf.Max(bas.y, haut.y));
        }

        public void ExecuterLActionDEscouade(ActionDEscouade action)
        {
            UI2Escouade.Membre ami = amiDeLaFeuille;
            // An action the sheet's current mode hides is ignored. The sheet closes before
            // anything runs.
            if (ami == null || !LigneVisible(action, feuilleDuMeneur, feuilleReduite)) return;
            FermerLaFeuille();
            if (gesteDEscouadePourLesBancs != null)
            {
                // When the bench hook is set, it receives the action and the account and nothing
                // else runs.
                gesteDEscouadePourLesBancs(action, ami.solvedex_id);
                return;
            }
            // The wrapper is the host for the backend verdicts, and the account id is captured
            // before the closures.
            RectTransform hote = Wrapper;
            string cible = ami.solvedex_id;
            switch (action)
            {
                case ActionDEscouade.Profil:
                    UI2Inspect.Regarder(new UI2Social.Ami
                    {
                        accountId = ami.solvedex_id, displayName = ami.display_name, handle = ami.handle,
                        characterId = ami.selected_creature ?? string.Empty, anonymise = ami.anonymized
                    });
                    Ouvrir("UI2InspectScreen", false);
                    break;
                case ActionDEscouade.NommerMeneur:
                    UI2EscouadeActions.Executer(client => client.NommerMeneurEscouade(cible, (verdict) => UI2EscouadeActions.Verdict(verdict, hote)), hote);
                    break;
                case ActionDEscouade.Expulser:
                    UI2EscouadeActions.Executer(client => client.ExpulserDeEscouade(cible, (verdict) => UI2EscouadeActions.Verdict(verdict, hote)), hote);
                    break;
                // Quitter, and any action not listed, first asks for confirmation before leaving
                // the squad.
                default:
                    UI2ConfirmModal.Demander(TermeQuitterLEscouade, TermeQuitterLEscouadeMessage,
                        () => UI2EscouadeActions.Executer(client => client.QuitterEscouade((verdict) => UI2EscouadeActions.Verdict(verdict, hote)), hote));
                    break;
            }
        }

        // Le membre parti, la feuille se ferme ; l'etat du meneur change, elle se repeint.
        private void RejugerLaFeuilleDEscouade()
        {
            if (!FeuilleDEscouadeOuverte || amiDeLaFeuille == null) return;
            // A reduced sheet is checked against invitees, a full one against members. If the
            // person is no longer seated, the sheet closes.
            UI2Escouade.Membre[] listeEnFeuille = feuilleReduite ? invitesDesSieges : membresDesSieges;
            bool toujoursLa = false;
            for (int i = 0; i < listeEnFeuille.Length; i++)
                toujoursLa |= listeEnFeuille[i] != null && listeEnFeuille[i].solvedex_id == amiDeLaFeuille.solvedex_id;
            if (!toujoursLa)
            {
                FermerLaFeuille();
                return;
            }
            bool meneurDesormais = UI2Escouade.EstMeneur;
            // A change of leader repaints the rows, re-judges what the sheet covers and requests a
            // layout pass.
            if (feuilleDuMeneur != meneurDesormais)
            {
                feuilleDuMeneur = meneurDesormais;
                PeindreLaFeuilleDEscouade();
                RejugerCeQueLaFeuilleCouvre();
                coutureAFaire = true;
            }
        }

        public void OublierLaPoseDeLEscouadePourLesBancs()
        {
            escouadePosee = false;
            // The stored signature is reset to -1, so the next pose compares against -1.
            signatureDesCiblesDeLEscouade = -1;
        }

        public void ArmerLesMomentsPourLesBancs()
        {
            // Marking the squad as posed makes later poses forward dejaPosee as true.
            escouadePosee = true;
        }

        // -------------------------------------------------------------------------- la place -

        public EtatDeLaPlace EtatCourantDeLaPlace
        {
            get { return etatDeLaPlace; }
        }

        public override RectTransform HoteDesToasts
        {
            // Without a dedicated host, toasts go to the wrapper.
            get { return hoteDesToasts != null ? hoteDesToasts : Wrapper; }
        }

        public override bool AfficheSonEtatHorsLigne
        {
            get { return pastilleHorsLigne != null; }
        }

        public static EtatDeLaPlace ResoudreLaPlace(bool horsLigne, UI2Matchmaking.Etat file, bool intention,
            bool annulationEnCours, bool membreSansMener, bool fileFermee, bool invite)
        {
            // Checks run in priority order: offline, then reconnection (Jouer), then a found,
            // starting or ready match. An idle queue with an active intention counts as searching.
            if (horsLigne) return EtatDeLaPlace.HorsLigne;
            if (file == UI2Matchmaking.Etat.Reconnexion) return EtatDeLaPlace.Jouer;
            if (file == UI2Matchmaking.Etat.MatchTrouve || file == UI2Matchmaking.Etat.Demarrage
                || file == UI2Matchmaking.Etat.MatchPret) return EtatDeLaPlace.PartieTrouvee;
            bool cherche = file == UI2Matchmaking.Etat.Recherche || (file == UI2Matchmaking.Etat.Inactif && intention);
            // Searching while a cancel is pending does not show Recherche. It also blocks the
            // Membre state, so such a case ends as Injoignable or Jouer.
            if (cherche && !annulationEnCours) return EtatDeLaPlace.Recherche;
            if (membreSansMener && !cherche) return EtatDeLaPlace.Membre;
            // A closed queue shows as unreachable only for non-guests; guests fall through to
            // Jouer.
            if (fileFermee && !invite) return EtatDeLaPlace.Injoignable;
            return EtatDeLaPlace.Jouer;
        }

        public EtatDeLaPlace ResoudreLaPlaceCourante()
        {
            // A state forced by the benches overrides every live input.
            if (forcageDesBancs) return etatForceParLesBancs;
            // The queue counts as closed only when the casual_queue capability is exactly
            // Unavailable.
            bool fileFermee = UI2Capabilities.GetState("casual_queue") == UI2Capabilities.State.Unavailable;
            return ResoudreLaPlace(UI2EtatDuReseau.HorsLigne, UI2Matchmaking.Courant, UI2Matchmaking.IntentionActive,
                UI2Matchmaking.AnnulationEnCours, MembreSansMener(), fileFermee, UI2Auth.EstInvite);
        }
    }
}
