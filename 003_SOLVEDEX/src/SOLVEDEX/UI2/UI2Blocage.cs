using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Blocking — a player blocks another BY THEIR SOLVEDEX-ID ONLY. A pure static model + helper,
    /// NON-MonoBehaviour, no Scene ref. It owns the blocked-players rules: the routes
    /// (`/me/blocks`, `/me/blocks/{solvedex_id}`), the client-side id checks before any request,
    /// the documented refusal codes (+ <see cref="RaisonRefusInconnu"/> for any other
    /// server code), the local copy of the server's blocked list and the success wording.
    /// </summary>
    public static class UI2Blocage
    {
        /// <summary>Stable log token.</summary>
        public const string Tag = "UI2_BLOCAGE";

        /// <summary>The capability every blocking surface gates on.</summary>
        public const string Capabilite = "player_blocks";

        /// <summary>Server route.</summary>
        public const string Route = "/me/blocks";

        /// <summary>
        /// A null id yields the bare route with a trailing slash.
        /// </summary>
        public static string RouteDe(string solvedexId) { return Route + "/" + (solvedexId ?? string.Empty); }

        /// <summary>The documented refusal codes of the block routes.</summary>
        public const string RaisonCompteIntrouvable = "account_not_found";    // unknown identity

        public const string RaisonBlocageDeSoi = "cannot_block_self";   // block(own solvedex_id)

        public const string RaisonListePleine = "block_list_full";

        public const string RaisonQuotaAtteint = "block_rate_limited";

        /// <summary>Any server code outside the documented ones — never a user message.</summary>
        public const string RaisonRefusInconnu = "block_refus_inconnu";

        /// <summary>Transport failure reason.</summary>
        public const string RaisonTransport = "backend_unreachable";

        /// <summary>SOLVEDEX-id required form: `solvedex_` + 32 lowercase hex = 36.</summary>
        public const string PrefixeSolvedexId = "solvedex_";

        public const int LongueurSolvedexId = 36;
        /// <summary>Displayed when a blocked player has no display name.</summary>
        public const string NomDeRepli = "—";


        /// <summary>Localization key of the success line when the players were friends.</summary>
        public const string TermePhraseDeLEffet = "ui2_blocage_effet";

        public const string TermePhraseDeLEffetSansAmitie = "ui2_blocage_effet_sans_amitie";

        public const string PhraseDeLEffet = "Joueur bloqué : vous n'êtes plus amis et ne serez plus appariés ensemble.";        // the players were friends

        public const string PhraseDeLEffetSansAmitie = "Joueur bloqué : vous ne serez plus appariés ensemble.";

        /// <summary>The documented refusal codes, known wording — never the transport one.</summary>
        static readonly string[] RaisonsComprises = new[] {
            RaisonCompteIntrouvable, RaisonBlocageDeSoi,
            RaisonListePleine, RaisonQuotaAtteint,
        };
        // The blocked list — set from the server's response, noted after each successful block/unblock.
        static readonly List<Bloque> liste = new List<Bloque>();
        static bool listeChargee;

        /// <summary>A copy of the documented refusal codes.</summary>
        public static IEnumerable<string> RaisonsDeLaGardeListe
        {
            // The clone keeps callers from writing into the array that RaisonDuRefus checks
            // against.
            get { return (string[])RaisonsComprises.Clone(); }
        }

        /// <summary>Returns the served code if documented, otherwise <see cref="RaisonRefusInconnu"/> (logged).</summary>
        public static string RaisonDuRefus(string codeServi)
        {
            if (!string.IsNullOrEmpty(codeServi))
            {
                for (int i = 0; i < RaisonsComprises.Length; i++)
                {
                    if (string.Equals(RaisonsComprises[i], codeServi, StringComparison.Ordinal))
                        return codeServi;
                }
            }
            // An empty or null code is logged as "-" and also mapped to the unknown reason.
            Debug.LogWarning("[BBBUI2] UI2_BLOCAGE_REFUS_INCONNU code=" + (string.IsNullOrEmpty(codeServi) ? "-" : codeServi) + " consequence=refus-nomme-generique");
            return RaisonRefusInconnu;
        }

        /// <summary>True when the id has the `solvedex_` + 32 lowercase hex form.</summary>
        public static bool FormeValide(string solvedexId)
        {
            // Length 36 is the 9-char prefix plus 32 hex digits; the ordinal prefix check keeps
            // culture rules out of the comparison.
            if (string.IsNullOrEmpty(solvedexId) || solvedexId.Length != LongueurSolvedexId || !solvedexId.StartsWith(PrefixeSolvedexId, StringComparison.Ordinal))
                return false;
            for (int i = PrefixeSolvedexId.Length; i < solvedexId.Length; i++)
            {
                char c = solvedexId[i];
                // Only lowercase a-f passes, so an id written with uppercase hex is rejected even
                // when it is otherwise well formed.
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                    return false;
            }
            return true;
        }

        /// <summary>Checks a block before any request: empty string = allowed, otherwise the refusal reason.</summary>
        public static string JugerLeBlocage(string solvedexId)
        {
            // The capability gate runs first, so an unavailable service reports its own reason
            // even for a malformed id or the player's own id.
            if (!UI2Capabilities.IsAvailable(Capabilite))
                return UI2Capabilities.ResolveReasonCode(Capabilite);
            // A malformed id is reported as an unknown account, the same code the server uses, so
            // no request is sent for it.
            if (!FormeValide(solvedexId))
                return RaisonCompteIntrouvable;
            // Runs only after the format check, so the self comparison only ever sees well-formed
            // ids.
            if (EstMoi(solvedexId))
                return RaisonBlocageDeSoi;
            return string.Empty;
        }

        /// <summary>True when the id is the signed-in player's own.</summary>
        public static bool EstMoi(string solvedexId)
        {
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            // With no snapshot or no account id, nothing counts as self, and the server is left to
            // refuse a self-block.
            if (snapshot == null || string.IsNullOrEmpty(snapshot.AccountId) || string.IsNullOrEmpty(solvedexId))
                return false;
            return string.Equals(snapshot.AccountId, solvedexId, StringComparison.Ordinal);
        }

        public static string NomAffichable(Bloque relation)
        {
            // Whitespace-only names also fall back to the dash.
            if (!string.IsNullOrWhiteSpace(relation.displayName))
                return relation.displayName;
            return NomDeRepli;
        }

        public static bool ListeChargee { get { return listeChargee; } }

        /// <summary>
        /// A read-only wrapper over the live list: callers cannot modify it, but they see later
        /// changes.
        /// </summary>
        public static IList<Bloque> Liste { get { return liste.AsReadOnly(); } }

        public static int Compte { get { return liste.Count; } }

        public static bool EstBloque(string solvedexId)
        {
            if (string.IsNullOrEmpty(solvedexId))
                return false;
            for (int i = 0; i < liste.Count; i++)
            {
                if (string.Equals(liste[i].solvedexId, solvedexId, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>Replaces the local list with the server's response.</summary>
        public static void PoserLaListe(IEnumerable<Bloque> servie)
        {
            // When the shared gate reports this social write as obsolete, the list, including its
            // loaded flag, is left exactly as it was; the same guard protects both notes below.
            if (UI2Stubs.EcritureSocialeObsolete(Tag))
                return;
            // Clearing before adding makes this a full replace; a null response leaves an empty
            // list that still counts as loaded.
            liste.Clear();
            if (servie != null)
                liste.AddRange(servie);
            listeChargee = true;
        }

        /// <summary>Records a successful block locally (no duplicate).</summary>
        public static void NoterLeBlocage(string solvedexId, string displayName, DateTime quand)
        {
            if (UI2Stubs.EcritureSocialeObsolete(Tag))
                return;
            // A null or empty id, or one already listed, is ignored, so a repeated success note
            // never adds a second entry.
            if (string.IsNullOrEmpty(solvedexId) || EstBloque(solvedexId))
                return;
            // A null display name is stored as empty, so NomAffichable falls back to the dash.
            liste.Add(new Bloque { solvedexId = solvedexId, displayName = displayName ?? string.Empty, bloqueLe = quand });
        }

        /// <summary>Removes a successfully unblocked player from the local list.</summary>
        public static void NoterLeDeblocage(string solvedexId)
        {
            if (UI2Stubs.EcritureSocialeObsolete(Tag))
                return;
            if (string.IsNullOrEmpty(solvedexId))
                return;
            // The loop walks backwards so RemoveAt does not skip the next entry; every copy of the
            // id is removed, including copies that arrived through the server list.
            for (int i = liste.Count - 1; i >= 0; i--)
            {
                if (string.Equals(liste[i].solvedexId, solvedexId, StringComparison.Ordinal))
                    liste.RemoveAt(i);
            }
        }

        public static string PhraseDuSucces(bool etaientAmis, string langue)
        {
            // The fallback text is the built-in wording, used when the key cannot be resolved for
            // the language.
            if (!etaientAmis)
                return UI2Strings.Resolve(TermePhraseDeLEffetSansAmitie, langue, PhraseDeLEffetSansAmitie);
            return UI2Strings.Resolve(TermePhraseDeLEffet, langue, PhraseDeLEffet);
        }

        /// <summary>
        /// Empties the list and marks it unloaded, so the next account starts from the server read
        /// and not from this account's list.
        /// </summary>
        public static void OublierLeCompte()
        {
            liste.Clear();
            listeChargee = false;
        }

        public static void ResetForTests()
        {
            liste.Clear();
            listeChargee = false;
        }

        /// <summary>Outcome of a block/unblock request.</summary>
        public struct VerdictDuGeste
        {
            public bool reussi;
            public string raison;                  // refusal only: the documented code (or the unknown one)
            /// <summary>
            /// Only a refusal sets this; Succes always leaves it false.
            /// </summary>
            public bool retentable;                // a transport failure — the one non-definitive case

            public static VerdictDuGeste Succes() { return new VerdictDuGeste { reussi = true, raison = string.Empty }; }
            public static VerdictDuGeste Refus(string raison, bool retentable)
            {
                return new VerdictDuGeste { reussi = false, raison = raison ?? string.Empty, retentable = retentable };
            }
        }

        /// <summary>Outcome of the list read.</summary>
        public struct VerdictDeLaListe
        {
            public bool reussi;
            public string raison;
            public int compte;

            public static VerdictDeLaListe Succes(int compte) { return new VerdictDeLaListe { reussi = true, raison = string.Empty, compte = compte }; }
            public static VerdictDeLaListe Refus(string raison)
            {
                // A failed read always reports a count of zero.
                return new VerdictDeLaListe { reussi = false, raison = raison ?? string.Empty, compte = 0 };
            }
        }
        /// <summary>A blocked player as the server describes it.</summary>
        public struct Bloque
        {
            /// <summary>The target's SOLVEDEX-ID — the key of the unblock route.</summary>
            public string solvedexId;
            public string displayName;
            public DateTime bloqueLe;
            public bool anonymise;
        }

    }
}
