/*
 * Wires party buttons and vets an invite on the client before any server call. JugerLInvitation
 * returns the first refusal that applies, or empty. RefusAffiche hides a mode refusal when a
 * fitting mode can be proposed. ProposerLeMode then asks for confirmation, switches mode through
 * ChoisirLeModePropose, re-judges the invite and only then calls inviter. Executer and Verdict
 * wrap the backend call and announce a missing client or a refusal.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les gestes de l'escouade : envoyer une invitation quand tout ce que le
    /// serveur rendrait refusable est déjà refusé ici.
    /// </summary>
    public static class UI2EscouadeActions
    {
        public const string Tag = "UI2_ESCOUADE_GESTE";

        public static void Brancher(UI2ButtonStyle style, UnityAction action)
        {
            Button bouton = style != null ? style.GetComponent<Button>() : null;
            if (bouton == null)
            {
                return;
            }
            // Clears every existing listener first, so wiring the same button again replaces the
            // handler instead of stacking it.
            bouton.onClick.RemoveAllListeners();
            bouton.onClick.AddListener(action);
        }

        /// <summary>Le geste est immédiat, mais un geste perdu se dit au joueur.</summary>
        public static void Executer(System.Action<UI2BackendClient> geste, RectTransform hote)
        {
            // Without a current client, the gesture is never run and the player sees
            // backend_unreachable.
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                UI2Bandeau.AnnoncerLaRaison("backend_unreachable", hote);
                return;
            }
            geste(client);
        }

        public static void Verdict(UI2VerdictSocial verdict, RectTransform hote)
        {
            if (verdict.Reussi)
            {
                return;
            }
            Debug.Log($"[BBBUI2] {Tag} statut=refus raison={verdict.Raison}");
            UI2Bandeau.AnnoncerLaRaison(verdict.Raison, hote);
        }

        /// <summary>
        /// La raison qui rendrait l'invitation refusée avant même d'être lancée.
        /// </summary>
        public static string JugerLInvitation(UI2Social.Ami ami)
        {
            // The checks run in a fixed order and the first hit wins. Example: inviting oneself
            // while not leader reports party_invite_self. Seats are judged last, so RefusAffiche
            // can tell a mode refusal apart from the others.
            if (string.IsNullOrEmpty(ami.accountId))
            {
                return "recipient_unavailable";
            }
            if (string.Equals(ami.accountId, UI2Escouade.MonCompte, System.StringComparison.Ordinal))
            {
                return "party_invite_self";
            }
            if (UI2Blocage.EstBloque(ami.accountId))
            {
                return "account_blocked";
            }
            // Outside any party anyone may invite. Inside one, only the leader may.
            if (UI2Escouade.Party != null && !UI2Escouade.EstMeneur)
            {
                return "party_not_leader";
            }
            if (!UI2Capabilities.IsAvailable(UI2Escouade.Capabilite))
            {
                return UI2Capabilities.ResolveReasonCode(UI2Escouade.Capabilite);
            }
            string blocage = UI2Escouade.RaisonEnvoiImpossible(ami.accountId);
            if (!string.IsNullOrEmpty(blocage))
            {
                return blocage;
            }
            return UI2Escouade.RaisonSansSiegeLibre();
        }

        /// <summary>
        /// Le refus qu'un autre mode de jeu pourrait lever.
        /// </summary>
        public static bool EstUnRefusDeMode(string refus)
        {
            return string.Equals(refus, UI2Escouade.RaisonModeSolo, System.StringComparison.Ordinal)
                || string.Equals(refus, UI2Escouade.RaisonModeComplet, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Le geste propose le mode qui ferait tenir l'escouade ; il ne change rien
        /// d'autre que l'intention déjà choisie, sans se rabattre sur une file.
        /// </summary>
        public static string RefusAffiche(UI2Social.Ami ami)
        {
            string refus = JugerLInvitation(ami);
            // A mode refusal is shown as empty when a geometry fits the party size, leaving the
            // gesture to ProposerLeMode.
            return EstUnRefusDeMode(refus) && UI2ModeDeLEscouade.GeometrieAProposer(
                UI2ModeDeLEscouade.TailleDeLEscouade(), out _) != null ? string.Empty : refus;
        }

        public static bool ProposerLeMode(UI2Social.Ami ami, string refus,
            RectTransform hote, System.Action inviter)
        {
            // Returns false without opening anything when the refusal is not about the mode, when
            // there is no inviter or when no mode fits. Otherwise it returns what the modal call
            // reports.
            if (!EstUnRefusDeMode(refus) || inviter == null)
            {
                return false;
            }
            bool classee;
            string mode = UI2ModeDeLEscouade.GeometrieAProposer(UI2ModeDeLEscouade.TailleDeLEscouade(), out classee);
            if (mode == null)
            {
                return false;
            }
            string langue = UI2Strings.CurrentLanguageCode();
            string nom = UI2CasseDePhrase.EnPhrase(UI2Strings.Resolve(
                UI2ModesScreen.TermeDeLaFile(mode), langue, mode));
            string texte = UI2Strings.Format(TermeProposerQuestion, langue,
                "Switch to {0} to play with {1}?", nom, UI2Handle.Neutraliser(ami.displayName ?? string.Empty));
            // Any proposed mode other than "trios" uses the duos button label.
            string terme = string.Equals(mode, "trios", System.StringComparison.Ordinal)
                ? TermePasserEnTrios : TermePasserEnDuos;
            return UI2ConfirmModal.DemanderAvecTexte(TermeProposerTitre, texte,
                terme, null, () =>
            {
                string avant = UI2Session.ModeSelectionne;
                string toast = ChoisirLeModePropose(mode, classee);
                if (!string.IsNullOrEmpty(toast))
                {
                    UI2Toasts.Montrer(UI2Toast.Type.Info, toast);
                }
                Debug.Log($"[BBBUI2] {Tag} geste=proposer-le-mode file={mode} avant={(string.IsNullOrEmpty(avant) ? "(aucune)" : avant)} cible={ami.accountId}");
                // The switch may fail or still leave no seat, so the invite is judged again. Only
                // a mode refusal stops here; any other refusal is left to inviter.
                string encore = JugerLInvitation(ami);
                if (EstUnRefusDeMode(encore))
                {
                    UI2Bandeau.AnnoncerLaRaison(encore, hote);
                    return;
                }
                inviter();
            });
        }

        public static string ChoisirLeModePropose(string mode, bool classee)
        {
            // Read before the switch runs. An empty result means the switch was refused and no
            // toast is shown. A ranked choice uses the ranked term; otherwise the term depends on
            // whether the family was chosen explicitly.
            bool famille = UI2Session.FamilleDuChoixExplicite;
            if (!(classee ? UI2Session.ChoisirModeClasse(mode) : UI2Session.ChoisirMode(mode)))
            {
                return string.Empty;
            }
            return UI2ModeDeLEscouade.TexteDuToast(classee ? "ui2_ecrin_mode_suit_classe"
                : famille ? "ui2_ecrin_mode_suit_non_classe" : "ui2_ecrin_mode_suit", mode);
        }

        public const string TermeProposerTitre = "ui2_escouade_proposer_titre";
        public const string TermeProposerQuestion = "ui2_escouade_proposer_mode";
        public const string TermePasserEnDuos = "ui2_escouade_passer_duos";
        public const string TermePasserEnTrios = "ui2_escouade_passer_trios";
    }
}
