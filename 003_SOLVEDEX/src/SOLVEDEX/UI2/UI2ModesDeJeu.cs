/*
 * Tracks whether each of the three game families is closed, with a cleaned server message, in a
 * shared dictionary fed by two paths. Poser takes a served modes snapshot and overwrites every
 * family's state. NoterLeRefus reacts to a mode_closed refusal either by closing the family inside
 * the live backend snapshot and reapplying capabilities, or, when that fails, by closing it
 * locally and turning off every capability of that family. Refusals then ask for a capability
 * reread, limited to one every five seconds when the refusal carried a message. Readers map a
 * capability key back to its family and read that state.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'état ouvert ou fermé des trois familles de jeu (casual, ranked, custom).
    ///
    /// Poser consomme l'instantané des modes servi par le backend; NoterLeRefus enregistre un
    /// refus `mode_closed` et grise les capacités de la famille, puis demande une relecture
    /// bornée des capacités.
    /// </summary>
    public static class UI2ModesDeJeu
    {
        public const string Tag = "UI2_MODES_DE_JEU";

        /// <summary>Code de refus d'un mode fermé.</summary>
        public const string RaisonModeFerme = "mode_closed";

        /// <summary>Terme du texte de refus d'un mode fermé.</summary>
        public const string TermeModeFerme = "ui2_reason_mode_closed";

        public const string ModeCasual = "casual";
        public const string ModeClasse = "ranked";
        public const string ModeCustom = "custom";

        /// <summary>
        /// Counted in UTF-16 units after cleaning; TexteBrut can stop one unit short so a surrogate
        /// pair is not split.
        /// </summary>
        public const int LongueurMaximaleDuMessage = 200;

        /// <summary>
        /// Au plus une relecture bornée toutes les cinq secondes.
        /// </summary>
        public const float IntervalleDesRelecturesBornees = 5f;

        /// <summary>
        /// Poser empties the message of an open family, but the direct refusal path keeps the
        /// previous message when the refusal carries none.
        /// </summary>
        private sealed class Etat
        {
            public bool ferme;
            public string message = string.Empty;
        }

        /// <summary>
        /// JsonUtility maps public fields by name, so these field names must match the JSON keys of
        /// the refusal body exactly.
        /// </summary>
        [Serializable]
        private sealed class EnveloppeDeRefus
        {
            public DetailDeRefus detail;
        }

        /// <summary>Détail d'un refus de mode fermé.</summary>
        [Serializable]
        private sealed class DetailDeRefus
        {
            public string reason_code;
            public string mode;
            public string message;

            /// <summary>0 si l'enveloppe n'a pas de detail.revision exploitable.</summary>
            public long revision;
        }

        /// <summary>
        /// Besides listing the families, this array sets the order of the Poser trace and the keys
        /// of etats; any key used to index etats must be one of these.
        /// </summary>
        public static readonly string[] Modes = { "casual", "ranked", "custom" };

        /// <summary>
        /// Built once at type initialization with one entry per key of Modes; entries are changed
        /// in place and never replaced, so lookups of a valid family cannot fail.
        /// </summary>
        private static readonly Dictionary<string, Etat> etats = NouveauxEtats();
        /// <summary>
        /// Starts at -1 so the first snapshot counts as a new revision even when it carries
        /// revision 0.
        /// </summary>
        private static long revision = -1L;
        private static int changements;
        /// <summary>
        /// Negative infinity makes the first bounded reread pass: now minus negative infinity is
        /// infinite, never below five seconds.
        /// </summary>
        private static float derniereRelectureBornee = float.NegativeInfinity;

        public static long Revision
        {
            get { return revision; }
        }

        public static int Changements
        {
            get { return changements; }
        }

        /// <summary>
        /// Reads the given snapshot, not the local state; a missing snapshot or entry counts as
        /// open.
        /// </summary>
        public static bool EstFermeDans(UI2BackendGameModes servis, string mode)
        {
            UI2BackendGameMode entree = Du(servis, mode);
            return entree != null && entree.closed;
        }

        /// <summary>
        /// Consomme un instantané des modes. Un mode absent est considéré ouvert. Le message
        /// d'un mode fermé est nettoyé et borné. Renvoie vrai et journalise quand un état ou
        /// un message change; la révision est retenue dans tous les cas.
        /// </summary>
        public static bool Poser(UI2BackendGameModes servis, string source)
        {
            bool modifie = false;
            StringBuilder trace = new StringBuilder();
            for (int i = 0; i < Modes.Length; i++)
            {
                string mode = Modes[i];
                UI2BackendGameMode entree = Du(servis, mode);
                // A null snapshot or missing entry means open, and only a closed family keeps a
                // message.
                bool ferme = entree != null && entree.closed;
                string message = ferme ? TexteBrut(entree.message) : string.Empty;
                Etat etat = etats[mode];
                // The ordinal comparison also catches a change of message alone while the family
                // stays closed.
                if (etat.ferme != ferme || !string.Equals(etat.message, message, StringComparison.Ordinal))
                {
                    modifie = true;
                    etat.ferme = ferme;
                    etat.message = message;
                }
                // The trace records the message length, never its text.
                trace.Append(' ').Append(mode).Append('=')
                    .Append(ferme ? "ferme" : "ouvert");
                if (message.Length > 0)
                {
                    trace.Append("(message=").Append(message.Length).Append("car)");
                }
            }

            // The revision is stored even when nothing else changed; a null snapshot stores 0.
            long nouvelleRevision = servis == null ? 0L : servis.revision;
            bool revisionNeuve = nouvelleRevision != revision;
            revision = nouvelleRevision;
            // A new revision alone is not a change: going from revision 4 to 5 with identical
            // states returns false, without logging or incrementing Changements.
            if (!modifie)
            {
                return false;
            }

            changements++;
            Debug.Log("[BBBUI2] " + Tag + " source=" + (source ?? "(inconnue)")
                + " revision=" + nouvelleRevision + trace
                + " revisionNeuve=" + (revisionNeuve ? "1" : "0")
                + " consequence=capacites-et-ecrans-repeints");
            return true;
        }

        /// <summary>
        /// An empty or unknown family, such as the empty string ModeDeLaCapacite returns, is
        /// reported open.
        /// </summary>
        public static bool EstFerme(string mode)
        {
            Etat etat;
            return !string.IsNullOrEmpty(mode) && etats.TryGetValue(mode, out etat) && etat.ferme;
        }

        public static string Message(string mode)
        {
            Etat etat;
            return (string.IsNullOrEmpty(mode) || !etats.TryGetValue(mode, out etat))
                ? string.Empty
                : etat.message;
        }

        /// <summary>
        /// Maps a capability key to its family; these lists must match CapacitesDu, so that the
        /// keys a refusal turns off resolve back to that same family. Unknown keys give the empty
        /// string, which EstFerme and Message treat as open and silent.
        /// </summary>
        public static string ModeDeLaCapacite(string capacite)
        {
            if (string.Equals(capacite, UI2ModesScreen.CapaciteDuos, StringComparison.Ordinal)
                || string.Equals(capacite, UI2ModesScreen.CapaciteTrios, StringComparison.Ordinal)
                || string.Equals(capacite, "casual_queue", StringComparison.Ordinal)
                || string.Equals(capacite, "party_queue", StringComparison.Ordinal))
            {
                return ModeCasual;
            }
            if (string.Equals(capacite, ModeClasse, StringComparison.Ordinal)
                || string.Equals(capacite, UI2ModesScreen.CapaciteClasseeFfa, StringComparison.Ordinal)
                || string.Equals(capacite, UI2ModesScreen.CapaciteClasseeDuos, StringComparison.Ordinal)
                || string.Equals(capacite, UI2ModesScreen.CapaciteClasseeTrios, StringComparison.Ordinal)
                || string.Equals(capacite, "ranked_party_queue", StringComparison.Ordinal))
            {
                return ModeClasse;
            }
            if (string.Equals(capacite, "custom_lobby", StringComparison.Ordinal))
            {
                return ModeCustom;
            }
            return string.Empty;
        }

        /// <summary>
        /// Texte universel du code, suivi pour un mode fermé du message serveur borné de la famille.
        /// </summary>
        public static string TexteDeLaRaison(string code, string capacite)
        {
            // Example: code mode_closed on ranked_queue_duos maps to ranked; with a stored message
            // "Back soon" the result is the universal text, a space, then "Back soon", while with
            // no message it is the universal text alone.
            if (string.IsNullOrEmpty(code))
            {
                return string.Empty;
            }
            string universel = UI2Capabilities.ReasonText(code);
            if (!string.Equals(code, RaisonModeFerme, StringComparison.Ordinal))
            {
                return universel;
            }
            string message = Message(ModeDeLaCapacite(capacite));
            return message.Length == 0 ? universel : universel + " " + message;
        }

        /// <summary>
        /// Nettoie une phrase venue du serveur, puis borne le résultat.
        ///
        /// Les chevrons, les barres obliques inverses et les caractères de format sont jetés;
        /// les espaces, contrôles et séparateurs Unicode deviennent des espaces simples. Les
        /// paires de suppléants sont conservées entières, puis la coupe à 200 ne laisse pas un
        /// suppléant orphelin.
        /// </summary>
        public static string TexteBrut(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return string.Empty;
            }

            // Le tooltip affiche du texte brut: aucun caractère de balise ou d'échappement
            // venu du serveur n'est gardé.
            StringBuilder net = new StringBuilder(message.Length);
            // Pending space, armed only once text exists: leading whitespace is dropped, runs
            // collapse, and a trailing run is never written because the space is emitted only
            // before the next kept character. "  a \n\t b " becomes "a b".
            bool espace = false;
            for (int i = 0; i < message.Length; i++)
            {
                char c = message[i];
                switch (c)
                {
                    case '<':
                    case '>':
                    case '\\':
                        continue;
                }
                // Format characters are tested first; for a format character written as a
                // surrogate pair, the low half is skipped too.
                if (EstUnFormat(message, i))
                {
                    if (char.IsHighSurrogate(c))
                    {
                        i++;
                    }
                    continue;
                }
                // Control characters, whitespace and line or paragraph separators only arm the
                // pending space, so a newline between words still leaves one space.
                if (char.IsControl(c) || char.IsWhiteSpace(c) || c == '\u2028' || c == '\u2029')
                {
                    espace = net.Length > 0;
                    continue;
                }
                // A surrogate survives only as half of a complete pair; a lone high or low
                // surrogate is dropped.
                if (char.IsSurrogate(c)
                    && !(char.IsHighSurrogate(c) && i + 1 < message.Length
                        && char.IsLowSurrogate(message[i + 1]))
                    && !(char.IsLowSurrogate(c) && i > 0 && char.IsHighSurrogate(message[i - 1])))
                {
                    // Suppléant orphelin: jeté.
                    continue;
                }
                if (espace)
                {
                    net.Append(' ');
                    espace = false;
                }
                net.Append(c);
            }
            string net200 = net.ToString();
            // The cut runs after cleaning. If unit 199 is a high surrogate, keeping 200 units
            // would split its pair, so the cut drops to 199.
            if (net200.Length > LongueurMaximaleDuMessage)
            {
                int coupure = LongueurMaximaleDuMessage;
                if (char.IsHighSurrogate(net200[coupure - 1]))
                {
                    coupure--;
                }
                net200 = net200.Substring(0, coupure);
            }
            return net200;
        }

        /// <summary>
        /// A high surrogate counts as format only as a complete pair, categorized by code point
        /// through the string overload; a lone one falls through to the orphan check.
        /// </summary>
        private static bool EstUnFormat(string message, int i)
        {
            char c = message[i];
            return char.IsHighSurrogate(c)
                ? i + 1 < message.Length && char.IsLowSurrogate(message[i + 1])
                    && CharUnicodeInfo.GetUnicodeCategory(message, i) == UnicodeCategory.Format
                : CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format;
        }

        public static bool EstUnRefusDeModeFerme(string code)
        {
            return string.Equals(code, RaisonModeFerme, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when a mode_closed refusal names a family now open locally; an unknown capability
        /// maps to no family and so is also stale.
        /// </summary>
        public static bool RefusPerime(string code, string capacite)
        {
            return EstUnRefusDeModeFerme(code) && !EstFerme(ModeDeLaCapacite(capacite));
        }

        /// <summary>
        /// Interprète un refus de capacité. Le corps peut porter reason_code/mode/message/revision;
        /// sinon le mode par défaut de l'appelant sert, et une famille inconnue retombe sur casual.
        /// La fermeture passe par l'instantané quand il est en ligne, sinon directement par les
        /// capacités de la famille; une relecture des capacités est ensuite demandée.
        /// </summary>
        public static bool NoterLeRefus(string code, string corps, string modeParDefaut, string site)
        {
            // Any other code returns false without touching state or asking for a reread.
            if (!EstUnRefusDeModeFerme(code))
            {
                return false;
            }

            DetailDeRefus detail = LireLeDetail(corps);
            // The family comes from the body when valid, else from the caller's default, else
            // casual: with no usable detail and a null default, casual is closed.
            string mode = detail != null && EstUnMode(detail.mode) ? detail.mode : modeParDefaut;
            if (!EstUnMode(mode))
            {
                mode = ModeCasual;
            }
            string message = detail == null ? null : detail.message;
            // The && stops early, so capabilities are reapplied only once the snapshot was edited;
            // if reapplying then fails, the direct path below also runs over the already edited
            // snapshot.
            bool appliqueParL = FermerDansLInstantane(mode, message, detail == null ? 0L : detail.revision)
                && UI2Stubs.ReappliquerLesCapacites("refus:" + (site ?? "(inconnu)"));

            // Direct path: closes the family locally, replaces the message only when one was sent,
            // marks each capability of the family false with reason mode_closed, then signals a
            // domain change.
            if (!appliqueParL)
            {
                Etat etat = etats[mode];
                etat.ferme = true;
                if (message != null)
                {
                    etat.message = TexteBrut(message);
                }
                changements++;
                Dictionary<string, bool> capacites = new Dictionary<string, bool>(StringComparer.Ordinal);
                Dictionary<string, string> raisons = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string capacite in CapacitesDu(mode))
                {
                    capacites[capacite] = false;
                    raisons[capacite] = RaisonModeFerme;
                }
                UI2Capabilities.MettreAJour(capacites, raisons);
                UI2EtatsDeDomaine.SignalerUnChangement();
            }

            // Only the cleaned message length is logged, as in Poser.
            Debug.Log("[BBBUI2] " + Tag + " refus site=" + (site ?? "(inconnu)") + " mode=" + mode
                + " message=" + (string.IsNullOrEmpty(message) ? "(aucun)" : TexteBrut(message).Length + "car")
                + " voie=" + (appliqueParL ? "instantane" : "capacites")
                + " consequence=mode-grise-sans-nouvel-essai");
            // The reread is bounded only when the refusal carried a message field; otherwise it
            // bypasses the five-second window.
            DemanderUneRelecture("refus:" + (site ?? "(inconnu)"), message != null);
            return true;
        }

        /// <summary>
        /// Ferme la famille dans l'instantané servi, en avançant sa révision si le refus est plus
        /// récent. Faux si le backend n'est pas en ligne ou n'a pas d'instantané de capacités.
        /// </summary>
        private static bool FermerDansLInstantane(string mode, string message, long revisionServie)
        {
            // Returns false before any change when offline or without capabilities; otherwise it
            // creates missing game_modes and entry objects so the closure is kept in the snapshot.
            // The caller has checked the family, so anything other than casual or ranked lands in
            // custom.
            UI2BackendSnapshot servi = UI2Stubs.BackendSnapshot;
            if (!UI2Stubs.BackendEnLigne || servi == null || servi.Capabilities == null)
            {
                return false;
            }
            UI2BackendGameModes modes = servi.Capabilities.game_modes;
            if (modes == null)
            {
                modes = new UI2BackendGameModes();
                servi.Capabilities.game_modes = modes;
            }
            UI2BackendGameMode entree = Du(modes, mode);
            if (entree == null)
            {
                entree = new UI2BackendGameMode();
                if (mode == ModeCasual) { modes.casual = entree; }
                else if (mode == ModeClasse) { modes.ranked = entree; }
                else { modes.custom = entree; }
            }
            entree.closed = true;
            entree.reason_code = RaisonModeFerme;
            if (message != null)
            {
                entree.message = message;
            }
            // The revision only moves forward; a refusal without revision (0) never lowers it.
            if (revisionServie > modes.revision)
            {
                modes.revision = revisionServie;
            }
            return true;
        }

        private static DetailDeRefus LireLeDetail(string corps)
        {
            // The substring check skips parsing bodies that cannot carry the code; a parse error,
            // a missing detail or another reason code all give null, so the caller uses its
            // default family and has no message.
            if (string.IsNullOrEmpty(corps) || corps.IndexOf(RaisonModeFerme, StringComparison.Ordinal) < 0)
            {
                return null;
            }
            try
            {
                EnveloppeDeRefus enveloppe = JsonUtility.FromJson<EnveloppeDeRefus>(corps);
                DetailDeRefus detail = enveloppe == null ? null : enveloppe.detail;
                return detail == null || !EstUnRefusDeModeFerme(detail.reason_code) ? null : detail;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Demande au client backend de relire les capacités. Les demandes bornées partagent
        /// un intervalle minimal de 5 s.
        /// </summary>
        public static bool DemanderUneRelecture(string raison, bool bornee)
        {
            // Uses real time since startup, so time scaling does not change the window. Example: a
            // bounded request at 10 s is refused at 13 s and allowed at 15 s.
            float maintenant = Time.realtimeSinceStartup;
            if (bornee && maintenant - derniereRelectureBornee < IntervalleDesRelecturesBornees)
            {
                return false;
            }
            // The stamp is set before asking the client, so a bounded request the client ignores
            // still uses the window; unbounded requests neither check nor move it.
            if (bornee)
            {
                derniereRelectureBornee = maintenant;
            }
            UI2BackendClient client = UI2BackendClient.Courant;
            bool ok = client != null && client.RelireLesCapacites(raison);
            Debug.Log("[BBBUI2] " + Tag + " relecture=" + (ok ? "demandee" : "ignoree")
                + " raison=" + (raison ?? "(aucune)") + " bornee=" + (bornee ? "1" : "0"));
            return ok;
        }

        /// <summary>
        /// An unknown family yields no capability, so the direct refusal path would update nothing
        /// in UI2Capabilities.
        /// </summary>
        private static IEnumerable<string> CapacitesDu(string mode)
        {
            switch (mode)
            {
                case ModeCasual:
                    yield return "casual_queue";
                    yield return UI2ModesScreen.CapaciteDuos;
                    yield return UI2ModesScreen.CapaciteTrios;
                    yield return "party_queue";
                    break;
                case ModeClasse:
                    yield return ModeClasse;
                    yield return UI2ModesScreen.CapaciteClasseeFfa;
                    yield return UI2ModesScreen.CapaciteClasseeDuos;
                    yield return UI2ModesScreen.CapaciteClasseeTrios;
                    yield return "ranked_party_queue";
                    break;
                case ModeCustom:
                    yield return "custom_lobby";
                    break;
            }
        }

        private static bool EstUnMode(string mode)
        {
            return string.Equals(mode, ModeCasual, StringComparison.Ordinal)
                || string.Equals(mode, ModeClasse, StringComparison.Ordinal)
                || string.Equals(mode, ModeCustom, StringComparison.Ordinal);
        }

        /// <summary>
        /// A null snapshot or unknown family yields null, which the callers read as open.
        /// </summary>
        private static UI2BackendGameMode Du(UI2BackendGameModes servis, string mode)
        {
            if (servis == null)
            {
                return null;
            }
            switch (mode)
            {
                case ModeCasual: return servis.casual;
                case ModeClasse: return servis.ranked;
                case ModeCustom: return servis.custom;
                default: return null;
            }
        }

        /// <summary>
        /// Static initializers run in text order: Modes is declared above etats, so it is filled
        /// before this runs; reversing them would leave Modes null here.
        /// </summary>
        private static Dictionary<string, Etat> NouveauxEtats()
        {
            Dictionary<string, Etat> etats = new Dictionary<string, Etat>(StringComparer.Ordinal);
            for (int i = 0; i < Modes.Length; i++)
            {
                etats[Modes[i]] = new Etat();
            }
            return etats;
        }

        /// <summary>
        /// Puts every field back to its initial value while keeping the same Etat objects, so all
        /// families read open with no message.
        /// </summary>
        public static void ResetForTests()
        {
            foreach (Etat etat in etats.Values)
            {
                etat.ferme = false;
                etat.message = string.Empty;
            }
            revision = -1L;
            changements = 0;
            derniereRelectureBornee = float.NegativeInfinity;
        }
    }
}
