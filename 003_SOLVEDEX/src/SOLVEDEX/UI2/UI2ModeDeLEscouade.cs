using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le mode de la file suit la taille de l'escouade.
    ///
    /// Quand l'escouade tient dans le choix explicite du joueur, on y revient; sinon on passe à
    /// la plus petite géométrie assez grande, classée seulement si le choix l'était et que
    /// le classé y est permis.
    /// </summary>
    public static class UI2ModeDeLEscouade
    {
        public const string Tag = "UI2_MODE_ESCOUADE";

        public const string TermeModeOccasionnel = "ui2_ecrin_mode_suit";
        public const string TermeModeClasse = "ui2_ecrin_mode_suit_classe";
        public const string TermeModeNonClasse = "ui2_ecrin_mode_suit_non_classe";

        public static readonly string[] Geometries =
        {
            "ffa",
            "duos",
            "trios",
        };

        public struct Decision
        {
            public bool changer;
            /// <summary>Retour au dernier choix joueur.</summary>
            public bool versLeChoix;
            public string mode;
            public bool classee;
            public string terme;
        }

        /// <summary>
        /// Returns 0 when the key is not a known casual geometry, and clamps a negative seat count
        /// to 0, so callers can treat any value of 0 or less as "no capacity".
        /// </summary>
        public static int TailleDEquipe(string cleDeMode)
        {
            UI2GeometrieDesModes.Mode geometrie;
            if (!UI2GeometrieDesModes.TryLireLeModeCasual(cleDeMode, out geometrie))
            {
                return 0;
            }
            return Mathf.Max(0, geometrie.siegesParEquipe);
        }

        public static bool EstUneGeometrie(string cleDeMode)
        {
            // The order of Geometries matters to Decider and GeometrieAProposer: they pick the
            // first entry whose capacity is large enough, so the list must stay sorted by growing
            // team size.
            return !string.IsNullOrEmpty(cleDeMode) && Array.IndexOf(Geometries, cleDeMode) >= 0;
        }

        public static Decision Decider(
            string explicite,
            bool expliciteClasse,
            string courant,
            bool courantClasse,
            bool suit,
            int taille,
            Func<string, int> tailleDEquipe,
            Func<string, string> raisonDuClasse)
        {
            Decision rien = new Decision();
            // With no valid explicit choice, or no way to measure capacity, the decision is
            // "change nothing" (changer is false).
            if (!EstUneGeometrie(explicite) || tailleDEquipe == null)
            {
                return rien;
            }
            int capacite = tailleDEquipe(explicite);
            if (capacite <= 0)
            {
                return rien;
            }

            // A squad size of zero or less still counts as one player, the local one; a size of 0
            // is treated like a solo player.
            int vivants = Mathf.Max(1, taille);
            if (vivants <= capacite)
            {
                // The squad still fits the explicit choice, but the mode is only restored when the
                // session follows the squad; otherwise the current mode is left alone.
                if (!suit)
                {
                    return rien;
                }
                // Un mode déjà en place est rétabli sans redéclencher le toast.
                if (string.Equals(courant, explicite, StringComparison.Ordinal)
                    && courantClasse == expliciteClasse)
                {
                    return new Decision
                    {
                        changer = true,
                        versLeChoix = true,
                        mode = explicite,
                        classee = expliciteClasse,
                        terme = null,
                    };
                }
                return new Decision
                {
                    changer = true,
                    versLeChoix = true,
                    mode = explicite,
                    classee = expliciteClasse,
                    terme = expliciteClasse ? TermeModeClasse : TermeModeOccasionnel,
                };
            }

            // This is the first geometry large enough for the squad. For example, with capacities
            // 1, 2, 3 and a squad of 3, it is "trios"; with a squad of 4, nothing fits and no
            // change is made.
            string geometrie = null;
            for (int i = 0; i < Geometries.Length; i++)
            {
                int capaciteCandidate = tailleDEquipe(Geometries[i]);
                if (capaciteCandidate > 0 && capaciteCandidate >= vivants)
                {
                    geometrie = Geometries[i];
                    break;
                }
            }
            if (geometrie == null)
            {
                return rien;
            }

            // On reste autant que possible dans la famille choisie. Le classé peut être
            // refusé pour cette taille: le toast doit alors l'expliquer, jamais prétendre
            // qu'une famille occasionnelle est classée.
            bool classee = expliciteClasse
                && raisonDuClasse != null
                && string.IsNullOrEmpty(raisonDuClasse(geometrie));
            // Already on the target geometry and family, so nothing is done and no toast is shown.
            if (string.Equals(courant, geometrie, StringComparison.Ordinal)
                && courantClasse == classee)
            {
                return rien;
            }

            // If ranked was chosen but is refused for this geometry, the unranked wording tells
            // the player why; a casual choice keeps the plain mode wording.
            string terme = classee
                ? TermeModeClasse
                : (expliciteClasse ? TermeModeNonClasse : TermeModeOccasionnel);
            return new Decision
            {
                changer = true,
                versLeChoix = false,
                mode = geometrie,
                classee = classee,
                terme = terme,
            };
        }

        /// <summary>Taille réelle des membres valides +1, comptée comme l'écran d'attente.</summary>
        public static int TailleDeLEscouade()
        {
            return TailleDeLEscouade(
                UI2Escouade.Party != null ? UI2Escouade.Membres : null,
                UI2Escouade.MonCompte);
        }

        /// <summary>
        /// Taille d'escouade à partir de ses membres et du compte local.
        /// Seuls les coéquipiers sont comptés; un duplicata ne peut pas gonfler la liste
        /// jusqu'à basculer le mode localement.
        /// </summary>
        public static int TailleDeLEscouade(
            IReadOnlyList<UI2Escouade.Membre> membres,
            string moi)
        {
            HashSet<string> dejaComptes = new HashSet<string>(StringComparer.Ordinal);
            int taille = 1;
            if (membres != null)
            {
                for (int i = 0; i < membres.Count; i++)
                {
                    UI2Escouade.Membre membre = membres[i];
                    if (!UI2Escouade.EstUnCoequipier(membre, moi))
                    {
                        continue;
                    }
                    // Members are deduplicated by id, so two entries with the same id count once.
                    // A null id is treated as the empty string, so several members without an id
                    // also count as one.
                    if (dejaComptes.Add(membre.solvedex_id ?? string.Empty))
                    {
                        taille++;
                    }
                }
            }
            return taille;
        }

        /// <summary>Invitation sortante encore en attente, adressée à un autre compte que le mien.</summary>
        public static bool EstEnAttente(
            UI2Escouade.InvitationSortante invitation,
            string moi)
        {
            // An empty local id skips the self check, so any pending invitation with a recipient
            // id counts.
            return invitation != null
                && string.Equals(invitation.status, "pending", StringComparison.Ordinal)
                && invitation.to != null
                && !string.IsNullOrEmpty(invitation.to.solvedex_id)
                && (string.IsNullOrEmpty(moi) || invitation.to.solvedex_id != moi);
        }

        /// <summary>Décision pour la session avec la taille actuelle de l'escouade.</summary>
        public static Decision DeciderPourLaSession()
        {
            return DeciderPourLaSession(TailleDeLEscouade());
        }

        public static Decision DeciderPourLaSession(int taille)
        {
            return Decider(
                UI2Session.ModeDuChoixExplicite,
                UI2Session.FamilleDuChoixExplicite,
                UI2Session.ModeSelectionne,
                UI2Session.FamilleClassee,
                UI2Session.SuitLEscouade,
                taille,
                TailleDEquipe,
                UI2Matchmaking.RaisonLocaleDuClasse);
        }

        /// <summary>
        /// Applique la décision et rend le texte déjà résolu du toast.
        /// </summary>
        public static string Appliquer(Decision decision)
        {
            if (!decision.changer)
            {
                return string.Empty;
            }
            // The toast is only returned when the session actually accepted the change; a refused
            // change returns an empty string.
            bool applique = decision.versLeChoix
                ? UI2Session.RevenirAuChoixExplicite()
                : UI2Session.SuivreLEscouade(decision.mode, decision.classee);
            if (!applique || string.IsNullOrEmpty(decision.terme))
            {
                return string.Empty;
            }

            Debug.Log("[BBBUI2] " + Tag + " file=" + decision.mode
                + " famille=" + (decision.classee ? "classee" : "occasionnelle")
                + " retour=" + decision.versLeChoix);

            return TexteDuToast(decision.terme, decision.mode);
        }

        public static string TexteDuToast(string terme, string cleDeMode)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            string nomDuMode = UI2CasseDePhrase.EnPhrase(UI2Strings.Resolve(
                UI2ModesScreen.TermeDeLaFile(cleDeMode), langue, cleDeMode));
            // These are English fallback templates used when the term has no translation; {0}
            // receives the sentence-cased queue name.
            string repli = terme == TermeModeClasse
                ? "Ranked {0}"
                : (terme == TermeModeNonClasse ? "{0} (unranked)" : "{0} mode");
            return UI2Strings.Format(terme, langue, repli, nomDuMode);
        }

        /// <summary>
        /// Plus petite géométrie strictement au-dessus de la taille donnée; classée seulement si
        /// le choix explicite l'était et que le classé y est permis localement.
        /// </summary>
        public static string GeometrieAProposer(int taille, out bool classee)
        {
            classee = false;
            // "Strictly above" is implemented as the minimum squad size plus one. For example,
            // taille 2 gives a target of 3, so the result is "trios"; taille 3 finds nothing and
            // returns null.
            int plusPetiteCapacite = Mathf.Max(1, taille) + 1;
            bool famille = UI2Session.FamilleDuChoixExplicite;
            for (int i = 0; i < Geometries.Length; i++)
            {
                int capacite = TailleDEquipe(Geometries[i]);
                if (capacite > 0 && capacite >= plusPetiteCapacite)
                {
                    classee = famille && string.IsNullOrEmpty(
                        UI2Matchmaking.RaisonLocaleDuClasse(Geometries[i]));
                    return Geometries[i];
                }
            }
            return null;
        }
    }
}
