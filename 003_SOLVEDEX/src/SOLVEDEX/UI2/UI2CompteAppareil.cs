/*
 * Keeps the device's account state on disk and in static fields: the sealed device account file, a
 * sealed guest-session companion, a sealed signed-session companion, and a plain JSON list of
 * pending account-deletion markers, each companion placed beside the account file. Sealed files
 * are opened through SolvedexCoffreLocal.TryOuvrir and written through TrySceller followed by
 * TryEcrireAtomiquement, which stages a temporary file before putting it in place. When TryOuvrir
 * reports an older form, the record is rewritten sealed at most once per run. Deletion markers are
 * always reread, edited as a whole list and rewritten, and PurgerLesMarquesEchues can forget the
 * guest identity once a confirmed marker for it falls due. Static fields carry the session
 * identifier, online state, a declared data root and one-shot migration flags, all cleared by
 * ResetForTests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2CompteAppareil
    {
        public const string FichierTag = "UI2_COMPTE_APPAREIL";
        /// <summary>
        /// File name of the deletion-marker list; CheminMarqueDeSuppression resolves it through
        /// CheminCompagnon, beside the account file.
        /// </summary>
        public const string NomDuFichierMarqueDeSuppression = "ui2-suppression.json";
        public const string MarqueTag = "UI2_SUPPRESSION_MARQUE";
        /// <summary>
        /// Enforced only by Ranger when a marker for a new account is appended: a 17th distinct
        /// account makes one existing marker be dropped.
        /// </summary>
        public const int MarquesDeSuppressionMaximum = 16;
        /// <summary>
        /// Also passed to the vault as the label when sealing or opening the account file, so the
        /// name and the label must stay paired.
        /// </summary>
        public const string NomDuFichier = "online-account.json";
        /// <summary>
        /// Required at the start of both the 14-character local identifiers
        /// (CompteHistoriqueValide) and the 36-character server identifiers
        /// (IdentifiantServeurValide).
        /// </summary>
        public const string PrefixeIdentifiant = "solvedex_";
        public const string CapaciteLiaison = "account_link";
        public const string CapaciteCopie = "account_copy_id";
        public const string LectureTag = "UI2_COMPTE_LECTURE";

        /// <summary>
        /// Set by DeclarerPourLesBancs; Identifiant returns it whenever it is non-null, even if
        /// empty, but only after a non-empty session identifier.
        /// </summary>
        private static string identifiantDeclare;
        /// <summary>
        /// Trimmed server identifier from DeclareBackendSession, null when blank; it takes
        /// precedence in Identifiant and is cleared by OublierLaSession.
        /// </summary>
        private static string identifiantDeSession;
        private static bool backendEnLigne;
        private static string raisonHorsLigne;
        /// <summary>
        /// When non-null, the account and guest-companion paths are built from this root instead of
        /// the runtime resolvers, and marker files may be used outside play mode.
        /// </summary>
        private static string racineDeclaree;
        /// <summary>
        /// Each migration flag is set before its rewrite is attempted, so a failed rewrite is not
        /// retried until ResetForTests clears the flag.
        /// </summary>
        private static bool migrationDuCompteTentee;
        private static bool migrationDuCompagnonTentee;
        private static bool migrationDeLaSessionTentee;
        /// <summary>
        /// Only ever set to true during a run, by DeclarerLeCompteConnuCetteExecution;
        /// ResetForTests is the only code shown that sets it back to false.
        /// </summary>
        private static bool compteConnuCetteExecution;
        /// <summary>
        /// File labels whose vault refusal has already been logged, so JournaliserLeRefusDuCoffre
        /// warns once per label and per run.
        /// </summary>
        private static readonly HashSet<string> refusDuCoffreDeja = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// On-disk shape of one marker; dates are stored as round-trip ISO strings, and due_at
        /// stays empty while the marker is unconfirmed.
        /// </summary>
        [Serializable]
        private sealed class MarqueDeSuppressionSerialisee
        {
            public string account_id;
            public string due_at;
            public bool confirmee;
            /// <summary>
            /// An entry whose pose_le cannot be parsed is treated as unreadable, and its account
            /// identifier is then discarded when the list is read.
            /// </summary>
            public string pose_le;
        }

        [Serializable]
        private sealed class MarquesDeSuppressionSerialisees
        {
            /// <summary>
            /// A null array after parsing means the whole file is treated as unreadable and
            /// replaced by a repaired marker.
            /// </summary>
            public MarqueDeSuppressionSerialisee[] marques;
        }

        /// <summary>Marque de suppression d'un compte, en doute ou confirmée avec son échéance.</summary>
        public struct MarqueDeSuppression
        {
            /// <summary>
            /// False only in default(MarqueDeSuppression), which LireLaMarqueDeSuppression returns
            /// to mean that no live marker exists.
            /// </summary>
            public bool Existe;
            public string CompteId;
            /// <summary>
            /// Left at default for unconfirmed markers; a default due date never counts as due.
            /// </summary>
            public DateTime EcheanceUtc;
            public bool Confirmee;
            public DateTime PoseeLeUtc;

            /// <summary>Vrai si la marque est confirmée et que son échéance est passée.</summary>
            public bool EchueA(DateTime maintenantUtc)
            {
                // Due exactly at the instant: a confirmed marker due at 10:00 is due when
                // maintenantUtc is 10:00, and no longer alive.
                return Existe && Confirmee && EcheanceUtc != default && EcheanceUtc <= maintenantUtc;
            }

            /// <summary>
            /// An unconfirmed marker is alive at every instant, because EchueA requires Confirmee;
            /// only explicit removal or a confirmation can end it.
            /// </summary>
            public bool Vivante(DateTime maintenantUtc)
            {
                return Existe && !EchueA(maintenantUtc);
            }
        }

        /// <summary>Vrai si une racine de données a été déclarée par un banc de test.</summary>
        public static bool RacineDeclareePourLesBancs => racineDeclaree != null;

        /// <summary>
        /// Gate for every marker operation: when false, writers report success without touching
        /// disk and readers return no markers.
        /// </summary>
        private static bool DisqueDeLaMarquePermis => Application.isPlaying || RacineDeclareePourLesBancs;

        /// <summary>
        /// Pose l'intention de suppression du compte, encore non confirmée, avant tout appel réseau.
        /// Une marque confirmée et encore vivante n'est pas écrasée.
        /// </summary>
        public static bool TryPoserLaMarqueDeSuppressionEnDoute(string accountId, out string failure)
        {
            failure = string.Empty;
            if (!DisqueDeLaMarquePermis)
            {
                return true;
            }

            // One clock reading serves both the liveness check and the new pose date.
            var maintenantUtc = DateTime.UtcNow;
            var marques = ListeDesMarques();
            var index = IndexDuCompte(marques, accountId);

            // Une marque DÉJÀ confirmée et encore vivante protège un compte PROMIS au départ :
            // la reposer serait le désarmer en silence. L'écrasement reste réservé aux cas où
            // l'obligation a disparu : expirée, non confirmée, ou illisible (marque reposée).
            if (index >= 0 && marques[index].Confirmee && marques[index].Vivante(maintenantUtc))
            {
                Debug.Log($"[BBBUI2] {MarqueTag} pose=ignoree cause=marque-confirmee-vivante compte={PourLeJournal(accountId)} echeance={EnIso(marques[index].EcheanceUtc)}");
                return true;
            }

            // Replaces the existing entry for this account in place, including a confirmed one
            // already past due, or appends a new one; the due date is cleared.
            var ecrite = new MarqueDeSuppression
            {
                Existe = true,
                CompteId = Normaliser(accountId),
                EcheanceUtc = default,
                Confirmee = false,
                PoseeLeUtc = maintenantUtc
            };
            Ranger(marques, index, ecrite);
            // The whole list is rewritten, so a repair done while reading (an empty-account
            // marker) is persisted alongside this entry.
            return TryEcrireLesMarques(marques, "en-doute", accountId, out failure);
        }

        /// <summary>
        /// Confirme la marque de suppression du compte avec son échéance ; la date de pose
        /// d'une marque existante est conservée.
        /// </summary>
        public static bool TryConfirmerLaMarqueDeSuppression(string accountId, DateTime echeanceUtc, out string failure)
        {
            if (echeanceUtc == default)
            {
                // Jamais de garde sans date DE LA PREUVE : une échéance au défaut de
                // DateTime semble déjà échue et ferait oublier un compte peut-être vivant.
                failure = "echeance-absente";
                Debug.LogWarning($"[BBBUI2] {MarqueTag} confirmation=refusee cause=echeance-absente consequence=la-marque-en-doute-reste");
                return false;
            }
            // Outside play mode and without a declared root nothing is recorded, yet success is
            // reported with an empty failure.
            if (!DisqueDeLaMarquePermis)
            {
                failure = string.Empty;
                return true;
            }

            // Local and Unspecified values are converted with ToUniversalTime, which treats
            // Unspecified as local time.
            var echeanceUniverselle = echeanceUtc.Kind == DateTimeKind.Utc
                ? echeanceUtc
                : echeanceUtc.ToUniversalTime();
            var marques = ListeDesMarques();
            var index = IndexDuCompte(marques, accountId);
            // Confirmation overrides any existing entry for the account, so the due date of an
            // already confirmed marker is replaced and may move earlier or later.
            var ecrite = new MarqueDeSuppression
            {
                Existe = true,
                CompteId = Normaliser(accountId),
                EcheanceUtc = echeanceUniverselle,
                Confirmee = true,
                // La date de pose d'une marque existante est conservée.
                PoseeLeUtc = index >= 0 && marques[index].PoseeLeUtc != default ? marques[index].PoseeLeUtc : DateTime.UtcNow
            };
            Ranger(marques, index, ecrite);
            return TryEcrireLesMarques(marques, "confirmee", accountId, out failure);
        }

        /// <summary>Retire la marque de suppression du compte.</summary>
        public static bool OublierLaMarqueDeSuppression(string accountId, out string failure)
        {
            failure = string.Empty;
            if (!DisqueDeLaMarquePermis)
            {
                return true;
            }

            var marques = ListeDesMarques();
            var index = IndexDuCompte(marques, accountId);
            // No marker for this account counts as success and writes nothing.
            if (index < 0)
            {
                return true;
            }
            // Removing the last entry makes TryEcrireLesMarques delete the file instead of writing
            // an empty list.
            marques.RemoveAt(index);
            var ecrit = TryEcrireLesMarques(marques, "retiree", accountId, out failure);
            Debug.Log($"[BBBUI2] {MarqueTag} marque=retiree compte={PourLeJournal(accountId)} restantes={marques.Count} resultat={(ecrit ? "ok" : failure)}");
            return ecrit;
        }

        /// <summary>Retire toutes les marques de suppression de l'appareil.</summary>
        public static bool OublierToutesLesMarquesDeSuppression(out string failure)
        {
            // Deletes the file whatever it contains, including an unreadable one, without reading
            // it first.
            failure = string.Empty;
            var chemin = CheminMarqueDeSuppression;
            if (!DisqueDeLaMarquePermis || string.IsNullOrEmpty(chemin))
            {
                return true;
            }
            // Existence is checked first only so that the log line appears when something was
            // actually removed.
            var etaitLa = ExisteSansLever(chemin);
            var supprimee = TrySupprimer(chemin, ref failure);
            if (etaitLa)
            {
                Debug.Log($"[BBBUI2] {MarqueTag} marques=toutes-retirees resultat={(supprimee ? "ok" : failure)}");
            }
            return supprimee;
        }

        /// <summary>
        /// Returns every stored marker, alive or due, in file order; a missing file or a closed
        /// disk gate gives an empty array, while an unreadable or unparsable file gives one
        /// repaired in-doubt marker.
        /// </summary>
        public static MarqueDeSuppression[] LireLesMarquesDeSuppression()
        {
            var chemin = CheminMarqueDeSuppression;
            if (!DisqueDeLaMarquePermis || string.IsNullOrEmpty(chemin) || !ExisteSansLever(chemin))
            {
                return Array.Empty<MarqueDeSuppression>();
            }

            // A read failure leaves texte null, which falls into the unreadable branch below, so
            // an existing but unreadable file is overwritten by the repair.
            string texte = null;
            try
            {
                texte = File.ReadAllText(chemin);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[BBBUI2] {MarqueTag} lecture=echec type={ex.GetType().Name} consequence=marque-tenue-en-doute");
            }

            MarquesDeSuppressionSerialisees enveloppe = null;
            // A blank or whitespace-only file is not parsed and is also treated as unreadable.
            if (!string.IsNullOrWhiteSpace(texte))
            {
                try
                {
                    enveloppe = JsonUtility.FromJson<MarquesDeSuppressionSerialisees>(texte);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[BBBUI2] {MarqueTag} analyse=echec type={ex.GetType().Name} consequence=marque-tenue-en-doute");
                }
            }

            // Fichier illisible : il est remplacé par une seule marque en doute.
            if (enveloppe == null || enveloppe.marques == null)
            {
                // The repair writes itself to disk and ignores that write's result, so the caller
                // gets the marker even when the rewrite fails.
                return new[] { ReparerUneMarqueIllisible() };
            }

            var saisies = new List<MarqueDeSuppression>();
            for (var saisie = 0; saisie < enveloppe.marques.Length; saisie++)
            {
                var entree = enveloppe.marques[saisie];
                // A null entry or an unparsable pose date keeps the entry as an in-doubt marker
                // with an empty account and a pose date of now; the original account identifier is
                // lost.
                if (entree == null || !TryLireIso(entree.pose_le, out var posee))
                {
                    Debug.LogWarning($"[BBBUI2] {MarqueTag} entree=illisible rang={saisie} consequence=marque-tenue-en-doute");
                    posee = DateTime.UtcNow;
                    entree = new MarqueDeSuppressionSerialisee { account_id = string.Empty };
                }

                var echeanceLue = TryLireIso(entree.due_at, out var echeance);
                // A confirmed flag without a parsable due date is downgraded: an entry with
                // confirmee true and an empty due_at comes back unconfirmed, and therefore alive
                // indefinitely.
                var confirmee = entree.confirmee && echeanceLue;
                if (entree.confirmee && !echeanceLue)
                {
                    Debug.LogWarning($"[BBBUI2] {MarqueTag} confirmee=sans-date compte={PourLeJournal(entree.account_id)} consequence=retrogradee-en-doute");
                }

                saisies.Add(new MarqueDeSuppression
                {
                    Existe = true,
                    CompteId = Normaliser(entree.account_id),
                    EcheanceUtc = confirmee ? echeance : default,
                    Confirmee = confirmee,
                    PoseeLeUtc = posee
                });
            }
            return saisies.ToArray();
        }

        /// <summary>
        /// La marque vivante la plus forte : une confirmée l'emporte sur une en doute, et
        /// entre deux confirmées l'échéance la plus proche. Vide s'il n'y en a aucune.
        /// </summary>
        public static MarqueDeSuppression LireLaMarqueDeSuppression()
        {
            // Keeps the first live marker, then lets a later one win only when it is confirmed and
            // the current pick is not, or when both are confirmed and it falls due sooner. For
            // example, an in-doubt A, B due tomorrow and C due next week give B. Between two
            // in-doubt markers the earlier one in file order stays.
            var marques = LireLesMarquesDeSuppression();
            var maintenantUtc = DateTime.UtcNow;
            var retenue = default(MarqueDeSuppression);
            for (var index = 0; index < marques.Length; index++)
            {
                if (!marques[index].Vivante(maintenantUtc))
                {
                    continue;
                }
                if (!retenue.Existe
                    || (marques[index].Confirmee && !retenue.Confirmee)
                    || (marques[index].Confirmee && retenue.Confirmee && marques[index].EcheanceUtc < retenue.EcheanceUtc))
                {
                    retenue = marques[index];
                }
            }
            return retenue;
        }

        /// <summary>Une marque vivante vise-t-elle ce compte (comparaison Ordinal) ?</summary>
        public static bool LaMarqueViseLeCompte(string accountId)
        {
            // A blank identifier returns false, even though a repaired marker with an empty
            // account may be alive.
            var compte = Normaliser(accountId);
            if (compte.Length == 0)
            {
                return false;
            }
            var marques = LireLesMarquesDeSuppression();
            var maintenantUtc = DateTime.UtcNow;
            for (var index = 0; index < marques.Length; index++)
            {
                if (marques[index].Vivante(maintenantUtc)
                    && string.Equals(marques[index].CompteId, compte, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Retire les marques échues et oublie l'identité invitée si l'une d'elles la visait.
        /// Vrai si l'identité invitée a été oubliée.
        /// </summary>
        public static bool PurgerLesMarquesEchues()
        {
            if (!DisqueDeLaMarquePermis)
            {
                return false;
            }
            // The list is read fresh from disk, so any repair of an unreadable file happens here
            // before purging.
            var marques = ListeDesMarques();
            var maintenantUtc = DateTime.UtcNow;
            // The guest identifier is read once before the loop; an empty value means no purged
            // marker can consume it.
            var invite = CompteDeLIdentiteInvitee;
            var inviteConsomme = false;
            var retirees = 0;
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (var index = marques.Count - 1; index >= 0; index--)
            {
                if (!marques[index].EchueA(maintenantUtc))
                {
                    continue;
                }
                // Only confirmed markers past due are removed; in-doubt markers are never purged
                // here.
                inviteConsomme |= invite.Length > 0 && string.Equals(marques[index].CompteId, invite, StringComparison.Ordinal);
                marques.RemoveAt(index);
                retirees++;
            }
            // Nothing due means no write and no guest forgetting.
            if (retirees == 0)
            {
                return false;
            }
            // The write result is ignored; if it fails, the due markers stay on disk and are found
            // due again on the next call.
            TryEcrireLesMarques(marques, "echues-purgees", string.Empty, out _);

            var oubliee = false;
            var causeOublie = string.Empty;
            // The guest identity is forgotten only when a purged marker named the guest account;
            // the return value reports that forgetting, not the purge.
            if (inviteConsomme)
            {
                oubliee = OublierLIdentiteInvitee(out causeOublie);
            }
            Debug.Log($"[BBBUI2] {MarqueTag} marques=echues purgees={retirees} consequence={(inviteConsomme ? "depart-neuf" : "les-autres-comptes-sont-intacts")} invite-oubliee={(oubliee ? 1 : 0)}{(string.IsNullOrEmpty(causeOublie) ? string.Empty : $" cause={causeOublie}")}");
            return oubliee;
        }

        /// <summary>
        /// L'identifiant serveur porté par le compagnon invité ; vide s'il est absent ou illisible.
        /// </summary>
        public static string CompteDeLIdentiteInvitee
        {
            // Opens the guest companion without logging a vault refusal and without migrating an
            // older form, unlike LireJetonInviteDuCompagnon; any exception is logged and gives an
            // empty result.
            get
            {
                try
                {
                    var chemin = CheminSessionInvitee;
                    if (string.IsNullOrEmpty(chemin) || !ExisteSansLever(chemin))
                    {
                        return string.Empty;
                    }
                    if (!SolvedexCoffreLocal.TryOuvrir(NomDuFichierSessionInvitee, File.ReadAllText(chemin, Encoding.UTF8),
                            out var jsonEnClair, out _, out _))
                    {
                        return string.Empty;
                    }
                    var lue = JsonUtility.FromJson<SessionInvitee>(jsonEnClair);
                    // The identifier must pass IdentifiantServeurValide, that is the prefix and
                    // exactly 36 characters, before it is returned.
                    return lue != null && IdentifiantServeurValide(lue.account_id) ? lue.account_id.Trim() : string.Empty;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[BBBUI2] {MarqueTag} compte-invite=illisible type={ex.GetType().Name} consequence=aucune-identite-a-rapprocher");
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Each call rereads the file, so callers edit a fresh copy and rewrite it as a whole.
        /// </summary>
        private static List<MarqueDeSuppression> ListeDesMarques()
        {
            return new List<MarqueDeSuppression>(LireLesMarquesDeSuppression());
        }

        /// <summary>
        /// Null becomes empty and surrounding spaces are removed, so " solvedex_x " and
        /// "solvedex_x" refer to the same marker.
        /// </summary>
        private static string Normaliser(string accountId)
        {
            return (accountId ?? string.Empty).Trim();
        }

        /// <summary>
        /// Case-sensitive ordinal match on the normalized identifier; with duplicate entries only
        /// the first is found, and -1 means none.
        /// </summary>
        private static int IndexDuCompte(List<MarqueDeSuppression> marques, string accountId)
        {
            var compte = Normaliser(accountId);
            for (var index = 0; index < marques.Count; index++)
            {
                if (string.Equals(marques[index].CompteId, compte, StringComparison.Ordinal))
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Replacing in place keeps the entry's position and skips the cap; only an append can
        /// trigger eviction.
        /// </summary>
        private static void Ranger(List<MarqueDeSuppression> marques, int index, MarqueDeSuppression marque)
        {
            if (index >= 0)
            {
                marques[index] = marque;
                return;
            }
            marques.Add(marque);
            // A loop rather than a single removal, because a list read from disk is not capped and
            // may already hold more than the maximum.
            while (marques.Count > MarquesDeSuppressionMaximum)
            {
                var sacrifiee = LaMoinsInformative(marques, marque);
                Debug.LogWarning($"[BBBUI2] {MarqueTag} marques=plafond compte-retire={PourLeJournal(marques[sacrifiee].CompteId)} consequence=sa-garde-de-boot-tombe");
                marques.RemoveAt(sacrifiee);
            }
        }

        /// <summary>
        /// Choisit la marque sacrifiée au plafond, jamais celle du compte protégé : d'abord une
        /// marque en doute, la plus ancienne ; sinon la confirmée à l'échéance la plus proche.
        /// </summary>
        private static int LaMoinsInformative(List<MarqueDeSuppression> marques, MarqueDeSuppression protegee)
        {
            // The ternary prefers an unconfirmed entry over a confirmed one, then, among confirmed
            // entries, the earlier due date, and among unconfirmed ones the earlier pose date.
            // Ties keep the earlier index.
            var index = -1;
            for (var scan = 0; scan < marques.Count; scan++)
            {
                if (string.Equals(marques[scan].CompteId, protegee.CompteId, StringComparison.Ordinal))
                {
                    continue;
                }
                if (index < 0)
                {
                    index = scan;
                }
                else if (marques[scan].Confirmee != marques[index].Confirmee
                         ? !marques[scan].Confirmee
                         : marques[scan].Confirmee
                             ? marques[scan].EcheanceUtc < marques[index].EcheanceUtc
                             : marques[scan].PoseeLeUtc < marques[index].PoseeLeUtc)
                {
                    index = scan;
                }
            }
            // When every entry carries the protected identifier, index 0 is returned.
            return index >= 0 ? index : 0;
        }

        private static bool TryEcrireLesMarques(List<MarqueDeSuppression> marques, string etat, string accountId, out string failure)
        {
            failure = string.Empty;
            var chemin = CheminMarqueDeSuppression;
            // An unresolvable path is reported as a failure, unlike the disk gate, which reports
            // success.
            if (string.IsNullOrEmpty(chemin))
            {
                failure = "account-path-unavailable";
                Debug.LogWarning($"[BBBUI2] {MarqueTag} ecriture=impossible cause={failure} consequence=aucune-garde-au-prochain-lancement");
                return false;
            }
            // An empty list removes the file, so no marker file with an empty array is left on
            // disk.
            if (marques.Count == 0)
            {
                return TrySupprimer(chemin, ref failure);
            }

            // A missing pose date is written as the current time, so a later read never rejects
            // the entry for lack of pose_le.
            var serialisees = new MarqueDeSuppressionSerialisee[marques.Count];
            for (var index = 0; index < marques.Count; index++)
            {
                serialisees[index] = new MarqueDeSuppressionSerialisee
                {
                    account_id = marques[index].CompteId,
                    due_at = marques[index].Confirmee ? EnIso(marques[index].EcheanceUtc) : string.Empty,
                    confirmee = marques[index].Confirmee,
                    pose_le = EnIso(marques[index].PoseeLeUtc == default ? DateTime.UtcNow : marques[index].PoseeLeUtc)
                };
            }
            // Markers are written as plain JSON through the atomic writer, without sealing.
            var texte = JsonUtility.ToJson(new MarquesDeSuppressionSerialisees { marques = serialisees });
            if (!TryEcrireAtomiquement(chemin, texte, out failure))
            {
                Debug.LogWarning($"[BBBUI2] {MarqueTag} ecriture=echec etat={etat} cause={failure} consequence=aucune-garde-au-prochain-lancement");
                return false;
            }
            Debug.Log($"[BBBUI2] {MarqueTag} marque={etat} compte={PourLeJournal(accountId)} marques={marques.Count}");
            return true;
        }

        /// <summary>
        /// The repaired marker has an empty account and no due date, so it stays alive until
        /// removed. LaMarqueViseLeCompte never matches it, while LireLaMarqueDeSuppression can
        /// return it when no confirmed marker is alive.
        /// </summary>
        private static MarqueDeSuppression ReparerUneMarqueIllisible()
        {
            var maintenantUtc = DateTime.UtcNow;
            var repare = new MarqueDeSuppression
            {
                Existe = true,
                CompteId = string.Empty,
                EcheanceUtc = default,
                Confirmee = false,
                PoseeLeUtc = maintenantUtc
            };
            var marques = new List<MarqueDeSuppression> { repare };
            TryEcrireLesMarques(marques, "reparee-en-doute", string.Empty, out _);
            return repare;
        }

        /// <summary>
        /// Any exception from File.Exists is swallowed and counted as absence.
        /// </summary>
        private static bool ExisteSansLever(string chemin)
        {
            try
            {
                return File.Exists(chemin);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A Local or Unspecified value is relabelled as Utc without conversion, then written in
        /// the round-trip "o" format ending in Z.
        /// </summary>
        private static string EnIso(DateTime valeur)
        {
            var emettrice = valeur.Kind == DateTimeKind.Utc ? valeur : DateTime.SpecifyKind(valeur, DateTimeKind.Utc);
            return emettrice.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A value without an offset is taken as UTC, and a value with an offset is converted, so a
        /// "+02:00" timestamp is shifted back two hours. A blank or unparsable value gives false
        /// and default.
        /// </summary>
        private static bool TryLireIso(string valeur, out DateTime utc)
        {
            utc = default;
            if (string.IsNullOrWhiteSpace(valeur))
            {
                return false;
            }
            if (!DateTime.TryParse(
                    valeur,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var analyse))
            {
                return false;
            }
            utc = DateTime.SpecifyKind(analyse, DateTimeKind.Utc);
            return true;
        }

        /// <summary>
        /// Null until Installer is called; TryLireCompte then reports no account.
        /// </summary>
        public static IUI2CompteProvider Fournisseur { get; private set; }

        public static void Installer(IUI2CompteProvider fournisseur)
        {
            // Replaces any previous provider; passing null disables TryLireCompte again.
            Fournisseur = fournisseur;
        }

        /// <summary>Vrai si un fournisseur est posé et qu'il a rendu les données du compte.</summary>
        public static bool TryLireCompte(out DonneesCompte compte)
        {
            compte = default;
            return Fournisseur != null && Fournisseur.TryLireCompte(out compte);
        }

        /// <summary>Racine de données fixée par un banc de test ; vide ou nulle la retire.</summary>
        public static void DeclarerLaRacinePourLesBancs(string racine)
        {
            racineDeclaree = string.IsNullOrEmpty(racine) ? null : racine;
        }

        /// <summary>Chemin du fichier compte du processus ; vide si la racine est absente.</summary>
        public static string Chemin
        {
            // Any exception from the resolver yields an empty string, which every caller treats as
            // an unavailable path.
            get
            {
                try
                {
                    if (racineDeclaree != null)
                    {
                        return System.IO.Path.Combine(racineDeclaree, NomDuFichier);
                    }
                    return SolvedexOnlineAccountPathRuntime.ResolveAccountPath(SolvedexRacineDeDonnees.Racine);
                }
                catch (System.Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Identifiant joueur issu de la session signée en cours s'il existe,
        /// sinon celui de l'appareil, sinon vide. Si le fichier est illisible, journalise la raison et retourne vide.
        /// </summary>
        public static string Identifiant
        {
            get
            {
                if (!string.IsNullOrEmpty(identifiantDeSession))
                {
                    return identifiantDeSession;
                }
                if (identifiantDeclare != null)
                {
                    return identifiantDeclare;
                }
                // Only reached when no session identifier and no declared identifier exist; the
                // file is opened through LireLeMiroir, which can rewrite an older form.
                var chemin = Chemin;
                try
                {
                    if (string.IsNullOrEmpty(chemin) || !File.Exists(chemin))
                    {
                        return string.Empty;
                    }
                    var miroir = LireLeMiroir(chemin);
                    // The identifier is returned without the CompteHistoriqueValide check used
                    // elsewhere.
                    if (miroir == null || string.IsNullOrEmpty(miroir.identifier))
                    {
                        return string.Empty;
                    }
                    return miroir.identifier;
                }
                catch (System.Exception ex)
                {
                    Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE type={ex.GetType().Name} consequence=identifiant-vide");
                    return string.Empty;
                }
            }
        }

        /// <summary>Vrai si un identifiant joueur est disponible.</summary>
        public static bool ADesIdentifiants => !string.IsNullOrEmpty(Identifiant);

        /// <summary>Compagnon du compte portant la session invitée.</summary>
        public const string NomDuFichierSessionInvitee = "ui2-guest-session.json";

        public static string CheminSessionInvitee
        {
            get
            {
                try
                {
                    if (racineDeclaree != null)
                    {
                        return System.IO.Path.Combine(racineDeclaree, NomDuFichierSessionInvitee);
                    }
                    // Unlike CheminCompagnon, the guest companion uses its own resolver when no
                    // root is declared.
                    return SolvedexOnlineAccountPathRuntime.ResolveCompanionPath(SolvedexRacineDeDonnees.Racine, NomDuFichierSessionInvitee);
                }
                catch (System.Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>Libellé du statut de session affiché à l'écran.</summary>
        public static string StatutSessionAffiche
        {
            get
            {
                // The provider is consulted only while online; for example, an online account of
                // type "full" with a non-blank, unverified email shows the "E-MAIL À VÉRIFIER"
                // label, and any other type shows the guest label.
                if (backendEnLigne && TryLireCompte(out var simple))
                {
                    if (simple.accountType != TypeDeCompteComplet)
                    {
                        return "SESSION INVITÉE EN LIGNE";
                    }
                    return simple.emailVerified ? "COMPTE VÉRIFIÉ EN LIGNE" : string.IsNullOrWhiteSpace(simple.email) ? "COMPTE EN LIGNE" : "COMPTE EN LIGNE • E-MAIL À VÉRIFIER";
                }
                // Offline, the provider is not read at all.
                return backendEnLigne ? "SESSION EN LIGNE" : "HORS LIGNE • DONNÉES DÉMO";
            }
        }

        public static bool BackendEnLigne => backendEnLigne;
        public static string RaisonHorsLigne => raisonHorsLigne ?? string.Empty;

        /// <summary>
        /// Crée l'identité de l'appareil au premier démarrage ou la lit ensuite.
        /// </summary>
        /// <param name="deviceId">Reçoit l'identifiant local de l'appareil.</param>
        /// <param name="guestDeviceToken">
        /// Reçoit le jeton invité éventuel. Son absence est une réponse valable.
        /// </param>
        public static bool TryLoadOrCreateGuestIdentity(out string deviceId, out string guestDeviceToken, out string failure)
        {
            // Outputs are reset first, so every failure path returns empty values along with a
            // failure code or exception type name.
            deviceId = string.Empty;
            guestDeviceToken = string.Empty;
            failure = string.Empty;
            var chemin = Chemin;
            try
            {
                if (string.IsNullOrEmpty(chemin))
                {
                    failure = "account-path-unavailable";
                    return false;
                }
                // Checked before any read or write; when it refuses, its failure is returned and
                // the account file is left untouched.
                if (!SolvedexStockageDuCompte.EcarterUnRepliAvantDEcrire(chemin, SolvedexCoffreLocal.DpapiMarche, out failure))
                {
                    return false;
                }
                MiroirDeCompte miroir;
                if (File.Exists(chemin))
                {
                    miroir = LireLeMiroir(chemin);
                    // An existing file that fails validation is never overwritten with a fresh
                    // identity; the call fails with account-file-invalid.
                    if (!CompteHistoriqueValide(miroir))
                    {
                        failure = "account-file-invalid";
                        return false;
                    }
                }
                else
                {
                    // First start: a new unregistered identity is generated and persisted sealed
                    // before its identifier is handed out.
                    miroir = new MiroirDeCompte
                    {
                        identifier = SolvedexOnlineServicePrimitives.GenerateAccountIdentifier(),
                        password = SolvedexOnlineServicePrimitives.GenerateAccountPassword(),
                        registered = false
                    };
                    if (!TryPersist(miroir, out failure))
                    {
                        return false;
                    }
                }
                deviceId = miroir.identifier;
                // The token comes from the first support that yields a valid one and may be empty.
                guestDeviceToken = LireLeJetonInviteDesSupports();
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.GetType().Name;
                return false;
            }
        }

        /// <summary>Écarte un repli éventuel du compagnon invité avant toute écriture.</summary>
        public static bool PreparerLeGesteInvite(out string failure)
        {
            return SolvedexStockageDuCompte.EcarterUnRepliAvantDEcrire(CheminSessionInvitee, SolvedexCoffreLocal.DpapiMarche, out failure);
        }

        /// <summary>
        /// Charge l'identité locale puis le jeton invité, qui peut être absent, et les
        /// identifiants de connexion du fichier d'appareil s'il est actif.
        /// </summary>
        /// <param name="useNativeLogin">
        /// Vrai seulement si le fichier d'appareil est enregistré et que son mot de passe reste utilisable.
        /// </param>
        public static bool TryLoadAuthentication(
            out string deviceId,
            out string guestDeviceToken,
            out string loginIdentifier,
            out string loginPassword,
            out bool useNativeLogin,
            out string failure)
        {
            // The guest identity is loaded first, then the account file is read a second time to
            // decide whether native login credentials can be returned.
            loginIdentifier = string.Empty;
            loginPassword = string.Empty;
            useNativeLogin = false;
            if (!TryLoadOrCreateGuestIdentity(out deviceId, out guestDeviceToken, out failure))
            {
                return false;
            }
            try
            {
                var miroir = LireLeMiroir(Chemin);
                if (!CompteHistoriqueValide(miroir))
                {
                    failure = "account-file-invalid";
                    return false;
                }

                // Reaching this point marks the account as known for the rest of the run, whether
                // or not native login is used.
                DeclarerLeCompteConnuCetteExecution();
                // Native login requires a registered file whose login is not disabled and whose
                // password is neither stale nor discarded.
                useNativeLogin = FichierActif(miroir);
                if (useNativeLogin)
                {
                    loginIdentifier = miroir.identifier;
                    loginPassword = miroir.password;
                }
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Persiste la session invitée transmise par le backend. Sans jeton valable reçu,
        /// le jeton déjà porté par les supports locaux est réutilisé.
        /// </summary>
        public static bool TryRecordGuestSession(string accountId, string issuedDeviceToken, out string failure)
        {
            failure = string.Empty;
            var chemin = Chemin;
            try
            {
                // A missing account file is refused rather than creating a companion without a
                // local identity.
                if (string.IsNullOrEmpty(chemin) || !File.Exists(chemin))
                {
                    // Sans identité locale, ecrire un jeton sans identifiant serait un compte
                    // fantôme impossible à retrouver : on refuse plutôt que d'improviser.
                    failure = "account-file-missing";
                    return false;
                }
                var miroir = LireLeMiroir(chemin);
                if (!CompteHistoriqueValide(miroir))
                {
                    failure = "account-file-invalid";
                    return false;
                }
                // A valid issued token is trimmed and used; otherwise the first valid token from
                // the local supports is reused.
                var jeton = JetonInviteValide(issuedDeviceToken) ? issuedDeviceToken.Trim() : LireLeJetonInviteDesSupports();
                if (!IdentifiantServeurValide(accountId) || !JetonInviteValide(jeton))
                {
                    failure = "guest-session-invalid";
                    return false;
                }
                var session = new SessionInvitee
                {
                    account_id = accountId.Trim(),
                    device_token = jeton
                };
                // Written sealed to the guest companion after the fallback check that
                // TryPersistSession performs.
                return TryPersistSession(session, out failure);
            }
            catch (Exception ex)
            {
                failure = ex.GetType().Name;
                return false;
            }
        }

        // --- Identité de la session, pour les comptes qui en ont plus d'une ---

        /// <summary>
        /// Identifiant serveur de la session signée en cours, distinct de l'identifiant
        /// local de l'appareil. Vide hors session.
        /// </summary>
        public static string IdentifiantDeSession => identifiantDeSession ?? string.Empty;

        /// <summary>
        /// Déclare la session signée en cours et l'état de connexion au backend.
        /// </summary>
        public static void DeclareBackendSession(string accountId, bool online, string failure)
        {
            // A blank identifier is stored as null, so Identifiant falls back to the declared or
            // device identifier.
            identifiantDeSession = string.IsNullOrWhiteSpace(accountId) ? null : accountId.Trim();
            backendEnLigne = online;
            // The failure reason is kept only while offline; going online clears it.
            raisonHorsLigne = online ? string.Empty : failure ?? string.Empty;
        }

        private static bool CompteHistoriqueValide(MiroirDeCompte compte)
        {
            // The local identifier must be exactly 14 characters including the 9-character
            // "solvedex_" prefix, which leaves 5 characters after it. The password must be at
            // least 10 characters. A file that fails this is treated as invalid everywhere it is
            // read.
            return compte != null
                && !string.IsNullOrEmpty(compte.identifier)
                && compte.identifier.StartsWith(PrefixeIdentifiant, StringComparison.Ordinal)
                && compte.identifier.Length == 14
                && !string.IsNullOrEmpty(compte.password)
                && compte.password.Length >= 10;
        }

        /// <summary>
        /// The 9-character prefix plus 27 more characters make 36; the value is not trimmed, so
        /// surrounding spaces make it fail.
        /// </summary>
        private static bool IdentifiantServeurValide(string valeur)
        {
            return !string.IsNullOrWhiteSpace(valeur)
                && valeur.StartsWith(PrefixeIdentifiant, StringComparison.Ordinal)
                && valeur.Length == 36;
        }

        /// <summary>
        /// Accepts 32 to 256 characters made of letters, digits, '.', '_', '~' or '-'; any space
        /// fails the check, so a 31-character token or one with an inner space is rejected.
        /// </summary>
        private static bool JetonInviteValide(string valeur)
        {
            if (string.IsNullOrWhiteSpace(valeur) || valeur.Length < 32 || valeur.Length > 256)
            {
                return false;
            }
            for (var index = 0; index < valeur.Length; index++)
            {
                var caractere = valeur[index];
                if (!char.IsLetterOrDigit(caractere) && caractere != '.' && caractere != '_' && caractere != '~' && caractere != '-')
                {
                    return false;
                }
            }
            return true;
        }

        private static string LireJetonInviteDuCompagnon()
        {
            try
            {
                var chemin = CheminSessionInvitee;
                if (string.IsNullOrEmpty(chemin) || !File.Exists(chemin))
                {
                    return string.Empty;
                }
                // A vault refusal is logged once per label and yields no token, so callers go on
                // as if no guest companion existed.
                if (!SolvedexCoffreLocal.TryOuvrir(
                    NomDuFichierSessionInvitee,
                    File.ReadAllText(chemin, Encoding.UTF8),
                    out var jsonEnClair,
                    out var ancienClair,
                    out var echecCoffre))
                {
                    JournaliserLeRefusDuCoffre(NomDuFichierSessionInvitee, echecCoffre, "nouveau-login");
                    return string.Empty;
                }
                var lue = JsonUtility.FromJson<SessionInvitee>(jsonEnClair);
                var jetonLu = lue != null && IdentifiantServeurValide(lue.account_id) && JetonInviteValide(lue.device_token);
                // A valid companion opened in its older form triggers the one-time sealed rewrite.
                if (jetonLu && ancienClair)
                {
                    MigrerLeCompagnonInvite(lue);
                }
                return jetonLu ? lue.device_token.Trim() : string.Empty;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE session-invitee={(ex.GetType().Name)} consequence=nouveau-login");
                return string.Empty;
            }
        }

        public static SupportDIdentiteInvitee[] SupportsDIdentiteInvitee()
        {
            // Values come back in declaration order, which is the order used to search for a token
            // and to forget supports.
            return (SupportDIdentiteInvitee[])Enum.GetValues(typeof(SupportDIdentiteInvitee));
        }

        public static bool SupportPorteUneIdentiteInvitee(SupportDIdentiteInvitee support)
        {
            LireLeSupport(support, out var porteUneIdentite, out _);
            return porteUneIdentite;
        }

        public static string LireLeJetonInviteDuSupport(SupportDIdentiteInvitee support)
        {
            LireLeSupport(support, out _, out var jetonAppareil);
            return jetonAppareil;
        }

        /// <summary>
        /// Returns the first valid token in support order; SessionDeCompteNonComplete never yields
        /// a token.
        /// </summary>
        private static string LireLeJetonInviteDesSupports()
        {
            foreach (var support in SupportsDIdentiteInvitee())
            {
                var jeton = LireLeJetonInviteDuSupport(support);
                if (JetonInviteValide(jeton))
                {
                    return jeton.Trim();
                }
            }
            return string.Empty;
        }

        private static void LireLeSupport(SupportDIdentiteInvitee support, out bool porteUneIdentite, out string jetonAppareil)
        {
            porteUneIdentite = false;
            jetonAppareil = string.Empty;
            switch (support)
            {
                case SupportDIdentiteInvitee.CompagnonInvite:
                    jetonAppareil = LireJetonInviteDuCompagnon();
                    porteUneIdentite = !string.IsNullOrEmpty(jetonAppareil);
                    return;
                case SupportDIdentiteInvitee.ChampDeMigrationLegacy:
                    // The legacy support reads the validated account file; an invalid or missing
                    // file means no identity there.
                    var compte = LireLeCompteHistorique();
                    if (compte == null)
                    {
                        return;
                    }
                    if (JetonInviteValide(compte.guest_device_token))
                    {
                        jetonAppareil = compte.guest_device_token.Trim();
                    }
                    // A guest account identifier alone counts as an identity even when the stored
                    // token is invalid.
                    porteUneIdentite = !string.IsNullOrEmpty(jetonAppareil) || !string.IsNullOrEmpty(compte.guest_account_id);
                    return;
                case SupportDIdentiteInvitee.SessionDeCompteNonComplete:
                    // The session support carries an identity only when the session opens and its
                    // type is not "full".
                    porteUneIdentite = LaSessionPorteUnTypeRefuse();
                    return;
                default:
                    // An enum value added without a case here throws, and OublierLIdentiteInvitee
                    // turns that into a failure.
                    throw new NotSupportedException($"Support d'identite invitee sans lecture : {support}");
            }
        }

        public static bool OublierLeSupport(SupportDIdentiteInvitee support, ref string failure)
        {
            switch (support)
            {
                case SupportDIdentiteInvitee.CompagnonInvite:
                    // A refused fallback check stops the deletion; failures accumulate joined by
                    // ';'.
                    if (!SolvedexStockageDuCompte.EcarterUnRepliAvantDEcrire(CheminSessionInvitee, SolvedexCoffreLocal.DpapiMarche, out var echec))
                    {
                        failure = string.IsNullOrEmpty(failure) ? echec : $"{failure};{echec}";
                        return false;
                    }
                    return TrySupprimer(CheminSessionInvitee, ref failure);
                case SupportDIdentiteInvitee.ChampDeMigrationLegacy:
                    return OublierLesChampsDeMigration(ref failure);
                case SupportDIdentiteInvitee.SessionDeCompteNonComplete:
                    // The session file is deleted only when its type is refused; a "full" session
                    // is left in place.
                    return !LaSessionPorteUnTypeRefuse() || TrySupprimer(CheminSession, ref failure);
                default:
                    throw new NotSupportedException($"Support d'identite invitee sans oubli : {support}");
            }
        }

        /// <summary>
        /// Les endroits où l'appareil peut porter une identité invitée ; chacun est lu et
        /// oublié par les deux switch ci-dessus.
        /// </summary>
        public enum SupportDIdentiteInvitee
        {
            /// <summary>Le compagnon de session invitée à côté du compte.</summary>
            CompagnonInvite,

            /// <summary>Formes antérieures encore lues : le champ même du fichier compte.</summary>
            ChampDeMigrationLegacy,

            /// <summary>Une session enregistrée d'un type autre que le compte complet.</summary>
            SessionDeCompteNonComplete
        }

        /// <summary>État du mot de passe porté par le fichier d'appareil.</summary>
        public enum MotDePasseDuFichier
        {
            /// <summary>
            /// Aucun: the file is missing, invalid or not registered.
            /// </summary>
            Aucun,
            Actif,
            /// <summary>
            /// Caduc: the password was discarded, or the login was disabled while the password was
            /// still current.
            /// </summary>
            Caduc,
            /// <summary>
            /// Remplace: stale, not discarded, and the change was confirmed.
            /// </summary>
            Remplace,
            /// <summary>
            /// DejaChange: stale, not discarded and not yet confirmed;
            /// TryConfirmerLeMotDePasseDuFichier moves it to Remplace.
            /// </summary>
            DejaChange
        }

        public struct EtatDuFichierDAppareil
        {
            /// <summary>
            /// False when the account file is missing, refused by the vault or fails
            /// CompteHistoriqueValide; the other fields then keep their defaults.
            /// </summary>
            public bool Lisible;
            public bool Enregistre;
            public MotDePasseDuFichier MotDePasse;
            /// <summary>
            /// ConnexionAutomatique and MotDePasseValable are both taken from FichierActif and
            /// always carry the same value.
            /// </summary>
            public bool ConnexionAutomatique;
            public bool MotDePasseValable;
            /// <summary>
            /// Empty unless the stored device_account_id is a valid server identifier.
            /// </summary>
            public string CompteServeur;
            public string Identifiant;
        }

        [Serializable]
        private sealed class MiroirDeCompte
        {
            public string identifier;
            public string password;
            public bool registered;
            /// <summary>
            /// The two guest_ fields are read by the legacy support and cleared by
            /// OublierLesChampsDeMigration.
            /// </summary>
            public string guest_device_token;
            public string guest_account_id;
            /// <summary>
            /// Server account learned by TryRetenirLeCompteDuFichierDAppareil; a later account
            /// replaces it.
            /// </summary>
            public string device_account_id;
            public bool device_login_disabled;
            public bool device_password_stale;
            public bool device_password_discarded;
            public bool device_password_confirmed;
        }

        [Serializable]
        private sealed class SessionInvitee
        {
            public string account_id;
            public string device_token;
        }

        /// <summary>Session jouable entre deux démarrages ; le jeton ne quitte jamais ce fichier.</summary>
        [Serializable]
        private sealed class SessionDeCompte
        {
            /// <summary>
            /// May be empty; a non-empty value must be a valid server identifier, or the file is
            /// quarantined when read.
            /// </summary>
            public string account_id;
            public string account_type;
            public string refresh_token;
        }

        /// <summary>
        /// Filled by the installed provider; StatutSessionAffiche reads accountType, email and
        /// emailVerified.
        /// </summary>
        public struct DonneesCompte
        {
            public string accountId;
            public string displayName;

            /// <summary>Type de profil renvoyé par la session vérifiée.</summary>
            public string accountType;

            /// <summary>Fournisseur d'authentification utilisé pour ce profil.</summary>
            public string authProvider;

            /// <summary>Adresse e-mail du compte, si elle est connue.</summary>
            public string email;

            /// <summary>Date de création du compte.</summary>
            public string createdAt;
            public bool emailVerified;
            public bool hasCreationToken;
            public bool creationOnboardingPending;
        }

        public enum EtatDeSession
        {
            /// <summary>Aucun fichier de session : premier passage sans session ou session oubliée.</summary>
            Absente,

            /// <summary>Le fichier porte un jeton réutilisable.</summary>
            Lue,

            /// <summary>
            /// Le fichier existe et n'est PAS relisible : il est mis en quarantaine, et la session
            /// n'est pas utilisée cette fois.
            /// </summary>
            Corrompue
        }
        /// <summary>Compagnon de session à côté du compte, écrit comme lui sans BOM UTF-8.</summary>
        public const string NomDuFichierSession = "ui2-session.json";

        /// <summary>Cible de la mise de côté d'une session jugée corrompue.</summary>
        public const string NomDuFichierSessionEnQuarantaine = "ui2-session.corrompu.json";

        public static string CheminSession => CheminCompagnon(NomDuFichierSession);

        public static string CheminSessionEnQuarantaine => CheminCompagnon(NomDuFichierSessionEnQuarantaine);

        /// <summary>Compagnon à côté du fichier compte ; vide si l'un des deux manque.</summary>
        public static string CheminCompagnon(string nom)
        {
            var chemin = Chemin;
            if (string.IsNullOrEmpty(chemin))
            {
                return string.Empty;
            }
            var dossier = Path.GetDirectoryName(chemin);
            return string.IsNullOrEmpty(dossier) ? string.Empty : Path.Combine(dossier, nom);
        }

        /// <summary>Seul type de compte accepté pour une session enregistrée.</summary>
        public const string TypeDeCompteComplet = "full";

        /// <summary>Type des sessions invitées.</summary>
        public const string TypeDeCompteInvite = "guest";

        /// <summary>
        /// Enregistre la session, scellée, par une écriture atomique.
        /// </summary>
        /// <remarks>
        /// L'identifiant SERVEUR de la session est distinct de l'identifiant local du
        /// compte. Le refresh token n'est stocké que dans ce fichier : il ne
        /// doit pas fuiter dans les traces ni le rapport de statut.
        /// </remarks>
        public static bool TryEnregistrerLaSession(string accountId, string accountType, string refreshToken, out string failure)
        {
            failure = string.Empty;
            var compteSimple = (accountId ?? string.Empty).Trim();
            // An empty identifier is accepted; only a non-empty one must be a valid server
            // identifier.
            if (compteSimple.Length > 0 && !IdentifiantServeurValide(compteSimple))
            {
                failure = "identifiant-invalide";
                return false;
            }
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                failure = "refresh-absent";
                return false;
            }
            // A blank type normalizes to "full" and is accepted, while "guest" or any other value
            // is refused.
            var typeNormalise = NormaliserLeTypeDeSession(accountType);
            if (!TypeDeSessionAccepte(typeNormalise))
            {
                failure = $"type-de-compte-refuse:{PourLeJournal(typeNormalise)}";
                return false;
            }
            var chemin = CheminSession;
            if (string.IsNullOrEmpty(chemin))
            {
                failure = "account-path-unavailable";
                return false;
            }
            var json = JsonUtility.ToJson(new SessionDeCompte
            {
                account_id = compteSimple,
                account_type = typeNormalise,
                refresh_token = refreshToken.Trim()
            });
            if (!SolvedexCoffreLocal.TrySceller(NomDuFichierSession, json, out var enVeille, out failure))
            {
                return false;
            }
            // Noter always returns true, so the result reflects only the atomic write.
            return TryEcrireAtomiquement(chemin, enVeille, out failure) && Noter(chemin, NomDuFichierSession, enVeille);
        }

        /// <summary>Expose l'écriture atomique aux autres documents séparés du même service web.</summary>
        public static bool TryEcrireUnFichierAtomiquement(string chemin, string contenu, out string failure)
        {
            return TryEcrireAtomiquement(chemin, contenu, out failure);
        }

        private static bool TryEcrireAtomiquement(string chemin, string contenu, out string failure)
        {
            failure = string.Empty;
            // The temporary file sits beside the target, so the final move stays in the same
            // directory.
            var temporaire = chemin + ".tmp";
            try
            {
                var dossier = Path.GetDirectoryName(chemin);
                if (!string.IsNullOrEmpty(dossier))
                {
                    Directory.CreateDirectory(dossier);
                }
                var octets = new UTF8Encoding(false).GetBytes(contenu ?? string.Empty);
                // A leftover temporary file from an earlier attempt is removed, because
                // FileMode.CreateNew fails when the file exists.
                if (File.Exists(temporaire))
                {
                    File.Delete(temporaire);
                }
                // Écrit d'abord un fichier temporaire vidé sur disque, pour ne jamais
                // laisser un fichier tronqué à la place du bon.
                using (FileStream flux = new FileStream(temporaire, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    flux.Write(octets, 0, octets.Length);
                    // Flush(true) pushes the bytes through to the disk before the temporary file
                    // replaces the target.
                    flux.Flush(true);
                }
                if (File.Exists(chemin))
                {
                    try
                    {
                        // Remplacement en place quand la plateforme le permet.
                        File.Replace(temporaire, chemin, null);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // Sans remplacement en place : effacer puis déplacer.
                        File.Delete(chemin);
                        File.Move(temporaire, chemin);
                    }
                }
                else
                {
                    File.Move(temporaire, chemin);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception type name is reported, never the content or path.
                failure = ex.GetType().Name;
                try
                {
                    if (File.Exists(temporaire))
                    {
                        File.Delete(temporaire);
                    }
                }
                catch (Exception)
                {
                    // nettoyage au mieux
                }
                return false;
            }
        }

        /// <summary>
        /// Relit la session. Distingue l'absence du fichier de son illisibilité pour
        /// que l'appelant puisse conserver un jeton potentiellement encore valide.
        /// Le journal ne nomme qu'une catégorie d'erreur, jamais son contenu.
        /// </summary>
        public static EtatDeSession LireLaSession(out string accountId, out string accountType, out string refreshToken, out string cause)
        {
            accountId = string.Empty;
            accountType = string.Empty;
            refreshToken = string.Empty;
            cause = string.Empty;
            var chemin = CheminSession;
            if (string.IsNullOrEmpty(chemin))
            {
                // An unresolvable path is reported as Absente with a cause, not as Corrompue, so
                // nothing is quarantined.
                cause = "account-path-unavailable";
                return EtatDeSession.Absente;
            }
            try
            {
                if (!File.Exists(chemin))
                {
                    return EtatDeSession.Absente;
                }
                // A vault refusal counts as corruption: the file is quarantined and the caller
                // must ask for a login again.
                if (!SolvedexCoffreLocal.TryOuvrir(
                    NomDuFichierSession,
                    File.ReadAllText(chemin, Encoding.UTF8),
                    out var jsonEnClair,
                    out var ancienClair,
                    out var echecCoffre))
                {
                    cause = echecCoffre;
                    Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE session-scellee={cause} consequence=session-mise-en-quarantaine-connexion-a-redemander");
                    MettreLaSessionEnQuarantaine(cause);
                    return EtatDeSession.Corrompue;
                }
                var json = jsonEnClair;
                var lue = JsonUtility.FromJson<SessionDeCompte>(json);
                // L'identifiant peut être vide ; une valeur non vide doit être un identifiant serveur valide.
                var identifiantValide = lue != null
                    && (string.IsNullOrEmpty(lue.account_id) || IdentifiantServeurValide(lue.account_id));
                // A null parse, an invalid non-empty identifier or a blank refresh token all
                // quarantine the file.
                if (lue == null || !identifiantValide || string.IsNullOrWhiteSpace(lue.refresh_token))
                {
                    cause = lue == null ? "json-illisible" : "champs-invalides";
                    MettreLaSessionEnQuarantaine(cause);
                    return EtatDeSession.Corrompue;
                }
                if (!TypeDeSessionAccepte(lue.account_type))
                {
                    cause = $"type-de-compte-refuse:{PourLeJournal(lue.account_type)}";
                    Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE session-compte={cause} attendu=full consequence=session-mise-en-quarantaine-connexion-a-redemander");
                    MettreLaSessionEnQuarantaine(cause);
                    return EtatDeSession.Corrompue;
                }

                accountId = (lue.account_id ?? string.Empty).Trim();
                accountType = NormaliserLeTypeDeSession(lue.account_type);
                refreshToken = lue.refresh_token.Trim();
                // An older form is rewritten through TryEnregistrerLaSession once per run; the
                // values already read are returned whether or not that rewrite succeeds.
                if (ancienClair && !migrationDeLaSessionTentee)
                {
                    migrationDeLaSessionTentee = true;
                    if (TryEnregistrerLaSession(accountId, accountType, refreshToken, out var echec))
                    {
                        // Une seule tentative de migration par exécution.
                        Debug.Log($"[BBBUI2] UI2_COMPTE_LECTURE session-migree=v1-vers-v2");
                    }
                    else
                    {
                        Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE session-migration=echec type={echec} consequence=le-clair-reste-sur-le-disque");
                    }
                }
                return EtatDeSession.Lue;
            }
            catch (Exception ex)
            {
                cause = ex.GetType().Name;
                Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE session-compte={cause} consequence=connexion-a-redemander");
                MettreLaSessionEnQuarantaine(cause);
                return EtatDeSession.Corrompue;
            }
        }

        public static bool TryLireLaSession(out string accountId, out string accountType, out string refreshToken)
        {
            // Only Lue counts as success; Absente and Corrompue both return false.
            return LireLaSession(out accountId, out accountType, out refreshToken, out _) == EtatDeSession.Lue;
        }

        /// <summary>
        /// Scelle un fichier mis en quarantaine ; s'il ne peut être scellé, il est effacé
        /// plutôt que laissé lisible en clair.
        /// </summary>
        private static void ScellerLaQuarantaine(string quarantaine)
        {
            try
            {
                var texte = File.ReadAllText(quarantaine, Encoding.UTF8);
                // A file that is already an envelope is left as it is.
                if (SolvedexCoffreLocal.EstUneEnveloppe(texte))
                {
                    return;
                }

                // The failure reported in the log comes from whichever step failed, sealing or
                // writing.
                if (SolvedexCoffreLocal.TrySceller(
                        NomDuFichierSessionEnQuarantaine,
                        texte,
                        out var enveloppe,
                        out var echec)
                    && TryEcrireAtomiquement(quarantaine, enveloppe, out echec))
                {
                    return;
                }

                // Non scellé : le document contient un jeton, on l'efface plutôt que de l'exposer.
                File.Delete(quarantaine);
                Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE quarantaine-non-scellee type={echec} consequence=fichier-efface-plutot-que-laisse-en-clair");
            }
            catch (Exception ex)
            {
                try
                {
                    File.Delete(quarantaine);
                }
                catch (Exception)
                {
                    // déjà absent ou verrouillé.
                }
                Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE quarantaine-non-scellee type={ex.GetType().Name} consequence=fichier-efface");
            }
        }

        /// <summary>
        /// Écarte un compagnon de session illisible vers la quarantaine au lieu de l'effacer ;
        /// sans quarantaine possible, il est effacé.
        /// </summary>
        public static void MettreLaSessionEnQuarantaine(string cause)
        {
            var chemin = CheminSession;
            var quarantaine = CheminSessionEnQuarantaine;
            // Without a resolvable session path there is nothing to move.
            if (string.IsNullOrEmpty(chemin))
            {
                return;
            }
            try
            {
                if (!File.Exists(chemin))
                {
                    return;
                }
                if (!string.IsNullOrEmpty(quarantaine))
                {
                    // Une quarantaine antérieure occupe peut-être déjà la cible : elle est remplacée.
                    if (File.Exists(quarantaine))
                    {
                        // Deleting first is needed because File.Move fails when the destination
                        // exists.
                        File.Delete(quarantaine);
                    }
                    File.Move(chemin, quarantaine);
                    // The moved file is sealed, or deleted when it cannot be.
                    ScellerLaQuarantaine(quarantaine);
                }
                else
                {
                    File.Delete(chemin);
                }
                Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE session-quarantaine cause={cause ?? string.Empty} consequence=l-ecran-de-connexion-reprend-la-main");
            }
            catch (Exception ex)
            {
                // Dernier repli : ne jamais laisser le jeton relisible, quitte à perdre la preuve.
                TryEcrireAtomiquement(chemin, string.Empty, out _);
                // The fallback write empties the file and its own result is ignored.
                Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE session-quarantaine=echec type={ex.GetType().Name} repli=fichier-vide");
            }
        }

        /// <summary>
        /// Retire la session ET l'identité invitée portée par chacun des supports.
        /// </summary>
        public static bool OublierLaSession(out string failure)
        {
            failure = string.Empty;
            // Session removal and guest forgetting both run even if the first fails, and their
            // failures are joined by ';'.
            var videe = TrySupprimer(CheminSession, ref failure);
            if (!OublierLIdentiteInvitee(out var causeInvitee))
            {
                failure = string.IsNullOrEmpty(failure) ? causeInvitee : $"{failure};{causeInvitee}";
                videe = false;
            }
            // The in-memory session identifier is cleared even when a removal failed.
            identifiantDeSession = null;
            return videe;
        }

        /// <summary>
        /// Retire l'identité invitée portée par chacun des supports déclarés.
        /// </summary>
        public static bool OublierLIdentiteInvitee(out string failure)
        {
            failure = string.Empty;
            var videe = true;
            try
            {
                foreach (var support in SupportsDIdentiteInvitee())
                {
                    // Every support is visited even after one fails; only an exception, such as an
                    // unhandled enum value, stops the loop early.
                    videe &= OublierLeSupport(support, ref failure);
                }
            }
            catch (Exception ex)
            {
                failure = string.IsNullOrEmpty(failure) ? ex.GetType().Name : $"{failure};{ex.GetType().Name}";
                return false;
            }
            return videe;
        }

        /// <summary>Chemin des marques (<see cref="NomDuFichierMarqueDeSuppression"/>) ; vide si la racine manque.</summary>
        public static string CheminMarqueDeSuppression => CheminCompagnon(NomDuFichierMarqueDeSuppression);

        /// <summary>
        /// Retire la session signée sans toucher à l'identité de l'appareil ni à l'identité invitée.
        /// </summary>
        public static bool OublierLaSessionDeCompte(out string failure)
        {
            failure = string.Empty;
            // Leaves the device file, the guest companion and the in-memory session identifier in
            // place.
            return TrySupprimer(CheminSession, ref failure);
        }

        private static bool TrySupprimer(string chemin, ref string failure)
        {
            // An empty path and a missing file both count as success.
            if (string.IsNullOrEmpty(chemin))
            {
                return true;
            }
            try
            {
                if (File.Exists(chemin))
                {
                    File.Delete(chemin);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Verrou Windows ou antivirus : on écrase plutôt que de laisser un jeton lisible.
                if (TryEcrireAtomiquement(chemin, string.Empty, out _))
                {
                    Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE suppression=echec type={ex.GetType().Name} repli=fichier-vide");
                    return true;
                }
                failure = ex.GetType().Name;
                return false;
            }
        }

        private static bool TryPersistSession(SessionInvitee session, out string failure)
        {
            failure = string.Empty;
            var chemin = CheminSessionInvitee;
            if (string.IsNullOrEmpty(chemin))
            {
                failure = "account-path-unavailable";
                return false;
            }
            // The fallback check runs before sealing, so a refused check writes nothing.
            if (!SolvedexStockageDuCompte.EcarterUnRepliAvantDEcrire(chemin, SolvedexCoffreLocal.DpapiMarche, out failure))
            {
                return false;
            }
            if (!SolvedexCoffreLocal.TrySceller(
                NomDuFichierSessionInvitee,
                JsonUtility.ToJson(session),
                out var enVeille,
                out failure))
            {
                return false;
            }
            return TryEcrireAtomiquement(chemin, enVeille, out failure) && Noter(chemin, NomDuFichierSessionInvitee, enVeille);
        }

        /// <summary>
        /// Note l'écriture auprès du stockage du compte ; rend toujours vrai.
        /// </summary>
        private static bool Noter(string chemin, string etiquette, string enveloppe)
        {
            // The return value lets callers chain this after the atomic write with &&.
            SolvedexStockageDuCompte.NoterLEcriture(chemin, etiquette, enveloppe);
            return true;
        }

        /// <summary>
        /// Déclare un identifiant pour les bancs de test. Revient à l'identité
        /// normale de l'appareil dès qu'une session est établie.
        /// </summary>
        public static void DeclarerPourLesBancs(string identifiant)
        {
            identifiantDeclare = identifiant;
        }

        /// <summary>
        /// Vrai dès que cette exécution a lu un compte exploitable.
        /// </summary>
        public static bool CompteConnuCetteExecution => compteConnuCetteExecution;

        public static void DeclarerLeCompteConnuCetteExecution()
        {
            compteConnuCetteExecution = true;
        }

        /// <summary>Titre du modal montré quand un repli de session a été écarté.</summary>
        public const string TermeDuRepliTitre = "ui2_coffre_repli_titre";

        /// <summary>Titre du modal quand ce sont les identifiants du profil qui ont été écartés.</summary>
        public const string TermeDuRepliTitreCompte = "ui2_coffre_repli_titre_compte";

        /// <summary>
        /// Message d'un repli de session écarté, selon que le compte est complet ou non.
        /// </summary>
        public const string TermeDuRepliSession = "ui2_coffre_repli_session";

        public const string TermeDuRepliSessionConnecte = "ui2_coffre_repli_session_connecte";
        public const string TermeDuRepliCompte = "ui2_coffre_repli_compte";
        public const string TermeDuRepliCompteConnecte = "ui2_coffre_repli_compte_connecte";

        /// <summary>Terme du message à montrer pour un repli écarté ; nul si le genre est inconnu.</summary>
        public static string TermeDuMessageDuRepli(string genre, bool sessionVivante, bool compteComplet)
        {
            // For example, genre "session" with compteComplet false gives TermeDuRepliSession; any
            // genre other than "identite" or "session" gives null, so nothing is shown.
            if (genre == "identite")
            {
                return sessionVivante ? TermeDuRepliCompteConnecte : TermeDuRepliCompte;
            }
            if (genre == "session")
            {
                return compteComplet ? TermeDuRepliSessionConnecte : TermeDuRepliSession;
            }
            return null;
        }

        public static string TermeDuTitreDuRepli(string genre)
        {
            // Every genre other than "identite", null included, gets the session title.
            return genre == "identite" ? TermeDuRepliTitreCompte : TermeDuRepliTitre;
        }

        /// <summary>
        /// Montre l'annonce d'un repli écarté en attente, puis l'oublie si le modal l'a acceptée.
        /// </summary>
        public static bool MontrerLeRepliEcarteSiBesoin(bool sessionVivante, bool compteComplet)
        {
            // Never shown outside play mode.
            if (!Application.isPlaying)
            {
                return false;
            }
            var genre = SolvedexStockageDuCompte.AnnonceDuRepliEnAttente();
            var message = TermeDuMessageDuRepli(genre, sessionVivante, compteComplet);
            // The pending announcement is forgotten only when Annoncer accepted it, so a refused
            // announcement is offered again on a later call.
            if (message == null || !UI2AlertModal.Annoncer(TermeDuTitreDuRepli(genre), message, string.Empty))
            {
                return false;
            }
            SolvedexStockageDuCompte.OublierLAnnonceDuRepli();
            Debug.Log($"[BBBUI2] SOLVEDEX_COMPTE_STOCKAGE_REPLI_ECARTE annonce=montree message={message}");
            return true;
        }

        private static bool FichierActif(MiroirDeCompte compte)
        {
            return compte != null
                && compte.registered
                && !compte.device_login_disabled
                && !compte.device_password_stale
                && !compte.device_password_discarded;
        }

        /// <summary>
        /// Discarded is checked before stale, so a discarded password reads as Caduc whatever the
        /// other flags say; a disabled login with a current password is also Caduc.
        /// </summary>
        private static MotDePasseDuFichier LireLeMotDePasseDuFichier(MiroirDeCompte compte)
        {
            if (compte == null || !compte.registered)
            {
                return MotDePasseDuFichier.Aucun;
            }
            if (compte.device_password_discarded)
            {
                return MotDePasseDuFichier.Caduc;
            }
            if (compte.device_password_stale)
            {
                // Périmé : remplacé si le choix est confirmé, sinon déjà changé.
                return compte.device_password_confirmed ? MotDePasseDuFichier.Remplace : MotDePasseDuFichier.DejaChange;
            }
            return compte.device_login_disabled ? MotDePasseDuFichier.Caduc : MotDePasseDuFichier.Actif;
        }

        public static EtatDuFichierDAppareil LireLEtatDuFichierDAppareil()
        {
            var etat = new EtatDuFichierDAppareil
            {
                CompteServeur = string.Empty,
                Identifiant = string.Empty
            };
            // Reads through LireLeCompteHistorique, so a missing, refused or invalid file leaves
            // Lisible false and both strings empty.
            var compte = LireLeCompteHistorique();
            if (compte == null)
            {
                return etat;
            }
            etat.Lisible = true;
            etat.Identifiant = compte.identifier ?? string.Empty;
            etat.Enregistre = compte.registered;
            etat.MotDePasse = LireLeMotDePasseDuFichier(compte);
            etat.ConnexionAutomatique = FichierActif(compte);
            etat.MotDePasseValable = FichierActif(compte);
            etat.CompteServeur = IdentifiantServeurValide(compte.device_account_id) ? compte.device_account_id.Trim() : string.Empty;
            return etat;
        }

        /// <summary>Vrai si le fichier local désigne déjà ce compte serveur sans exiger son mot de passe.</summary>
        public static bool EstLeCompteDuFichierDAppareil(string compteCourant)
        {
            // Checks only registration and the remembered server account, not the password flags;
            // a disabled file can still match here.
            var etat = LireLEtatDuFichierDAppareil();
            return etat.Enregistre
                && etat.CompteServeur.Length > 0
                && string.Equals(etat.CompteServeur, (compteCourant ?? string.Empty).Trim(), StringComparison.Ordinal);
        }

        /// <summary>Vrai si les preuves de connexion locales désignent exactement ce compte serveur.</summary>
        public static bool PreuveDuFichierDisponible(string compteCourant)
        {
            // Stricter than EstLeCompteDuFichierDAppareil: the password must still be usable and
            // the compared account must be non-blank.
            var etat = LireLEtatDuFichierDAppareil();
            var courant = (compteCourant ?? string.Empty).Trim();
            return etat.MotDePasseValable
                && etat.CompteServeur.Length > 0
                && courant.Length > 0
                && string.Equals(etat.CompteServeur, courant, StringComparison.Ordinal);
        }

        /// <summary>
        /// Donne le mot de passe du fichier seulement si son compte enregistré est prouvé.
        /// Les causes sont du texte fermé, sans identifiant, mot de passe ni jeton.
        /// </summary>
        public static bool TryPreuveDuFichierDAppareil(string compteCourant, out string motDePasse, out string cause)
        {
            // Checks run in a fixed order and the first failing one sets the cause; only when all
            // pass is the stored password returned.
            motDePasse = null;
            var compte = LireLeCompteHistorique();
            if (compte == null)
            {
                cause = "fichier-illisible";
                return false;
            }
            if (!compte.registered)
            {
                cause = "fichier-non-enregistre";
                return false;
            }
            if (compte.device_password_discarded)
            {
                cause = "mot-de-passe-jete";
                return false;
            }
            if (compte.device_password_stale)
            {
                cause = "mot-de-passe-perime";
                return false;
            }
            if (compte.device_login_disabled)
            {
                cause = "fichier-desactive";
                return false;
            }
            var courant = (compteCourant ?? string.Empty).Trim();
            if (!IdentifiantServeurValide(compte.device_account_id)
                || courant.Length == 0
                || !string.Equals(compte.device_account_id.Trim(), courant, StringComparison.Ordinal))
            {
                cause = "autre-compte-ou-compte-inconnu";
                return false;
            }
            cause = string.Empty;
            motDePasse = compte.password;
            return !string.IsNullOrEmpty(motDePasse);
        }

        public static bool TryRetenirLeCompteDuFichierDAppareil(string accountId, out string failure)
        {
            var compte = (accountId ?? string.Empty).Trim();
            if (!IdentifiantServeurValide(compte))
            {
                failure = "identifiant-invalide";
                return false;
            }
            return ModifierLeFichierDAppareil(
                "compte-appris",
                miroir =>
                {
                    // The same account already remembered writes nothing, and
                    // ModifierLeFichierDAppareil still reports success.
                    if (string.Equals(miroir.device_account_id, compte, StringComparison.Ordinal))
                    {
                        return false;
                    }
                    // Un autre compte déjà retenu est remplacé par le dernier appris.
                    if (IdentifiantServeurValide(miroir.device_account_id))
                    {
                        Debug.LogWarning($"[BBBUI2] UI2_COMPTE_APPAREIL compte-du-fichier=remplace avant={PourLeJournal(miroir.device_account_id)} apres={PourLeJournal(compte)}");
                    }
                    miroir.device_account_id = compte;
                    return true;
                },
                out failure);
        }

        public static bool TryRendreLeFichierCaduc(string cause, out string failure)
        {
            // An unregistered file is left alone. A stale but not discarded password only gets its
            // login disabled. A file already discarded, stale and disabled is unchanged. Any other
            // registered state gets a new password and all three flags set.
            return ModifierLeFichierDAppareil(
                $"fichier-caduc cause={PourLeJournal(cause)}",
                miroir =>
                {
                    if (!miroir.registered)
                    {
                        return false;
                    }
                    if (miroir.device_password_stale && !miroir.device_password_discarded)
                    {
                        // Mot de passe déjà périmé mais non jeté : seule la connexion est coupée.
                        if (miroir.device_login_disabled)
                        {
                            return false;
                        }
                        miroir.device_login_disabled = true;
                        return true;
                    }
                    if (miroir.device_password_discarded && miroir.device_password_stale && miroir.device_login_disabled)
                    {
                        return false;
                    }
                    // Le compte local garde son identifiant ; seul le mot de passe est renouvelé.
                    miroir.password = SolvedexOnlineServicePrimitives.GenerateAccountPassword();
                    miroir.device_password_discarded = true;
                    miroir.device_password_stale = true;
                    miroir.device_login_disabled = true;
                    return true;
                },
                out failure);
        }

        public static bool TryNoterLeMotDePasseChoisi(string cause, out string failure)
        {
            return ModifierLeFichierDAppareil(
                $"mot-de-passe-choisi cause={PourLeJournal(cause)}",
                miroir =>
                {
                    // Choix déjà noté et confirmé : rien à écrire.
                    if (miroir.device_password_stale && miroir.device_login_disabled && !miroir.device_password_discarded && miroir.device_password_confirmed)
                    {
                        return false;
                    }
                    miroir.password = SolvedexOnlineServicePrimitives.GenerateAccountPassword();
                    miroir.device_password_stale = true;
                    miroir.device_login_disabled = true;
                    miroir.device_password_discarded = false;
                    miroir.device_password_confirmed = true;
                    return true;
                },
                out failure);
        }

        public static bool TryNoterUnMotDePasseDejaChange(string cause, out string failure)
        {
            return ModifierLeFichierDAppareil(
                $"mot-de-passe-deja-change cause={PourLeJournal(cause)}",
                miroir =>
                {
                    // A password that is already stale and not discarded only has its login
                    // disabled, keeping its confirmation as it was.
                    if (miroir.device_password_stale && !miroir.device_password_discarded)
                    {
                        if (miroir.device_login_disabled)
                        {
                            return false;
                        }
                        miroir.device_login_disabled = true;
                        return true;
                    }
                    // Le mot de passe local est renouvelé et noté périmé, sans confirmation.
                    miroir.password = SolvedexOnlineServicePrimitives.GenerateAccountPassword();
                    miroir.device_password_stale = true;
                    miroir.device_login_disabled = true;
                    miroir.device_password_discarded = false;
                    miroir.device_password_confirmed = false;
                    return true;
                },
                out failure);
        }

        public static bool TryConfirmerLeMotDePasseDuFichier(string cause, out string failure)
        {
            // Checked on one read before modifying; the lambda checks again on its own fresh read
            // and writes nothing if the state changed in between.
            var compte = LireLeCompteHistorique();
            if (compte == null || LireLeMotDePasseDuFichier(compte) != MotDePasseDuFichier.DejaChange)
            {
                failure = "rien-a-confirmer";
                return false;
            }
            return ModifierLeFichierDAppareil(
                $"mot-de-passe-confirme cause={PourLeJournal(cause)}",
                miroir =>
                {
                    if (!miroir.device_password_stale || miroir.device_password_discarded || miroir.device_password_confirmed)
                    {
                        return false;
                    }
                    miroir.device_password_confirmed = true;
                    return true;
                },
                out failure);
        }

        /// <summary>
        /// A lambda that returns false means nothing to change: success is reported without writing
        /// or logging.
        /// </summary>
        private static bool ModifierLeFichierDAppareil(string etat, Func<MiroirDeCompte, bool> modification, out string failure)
        {
            failure = string.Empty;
            var miroir = LireLeCompteHistorique();
            if (miroir == null)
            {
                failure = "account-file-invalid";
                Debug.LogWarning($"[BBBUI2] UI2_COMPTE_APPAREIL {etat} resultat=refus cause={failure}");
                return false;
            }
            if (!modification(miroir))
            {
                return true;
            }
            if (!TryPersist(miroir, out failure))
            {
                Debug.LogWarning($"[BBBUI2] UI2_COMPTE_APPAREIL {etat} resultat=echec cause={failure}");
                return false;
            }
            Debug.Log($"[BBBUI2] UI2_COMPTE_APPAREIL {etat} resultat=ecrit");
            return true;
        }

        private static MiroirDeCompte LireLeCompteHistorique()
        {
            try
            {
                // Any failure, including an exception, a vault refusal or failed validation, gives
                // null, so callers treat the file as absent.
                var chemin = Chemin;
                if (string.IsNullOrEmpty(chemin) || !File.Exists(chemin))
                {
                    return null;
                }
                var compte = LireLeMiroir(chemin);
                return CompteHistoriqueValide(compte) ? compte : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Any read problem returns false, so an unreadable session is not counted as a refused
        /// type.
        /// </summary>
        private static bool LaSessionPorteUnTypeRefuse()
        {
            try
            {
                var chemin = CheminSession;
                if (string.IsNullOrEmpty(chemin) || !File.Exists(chemin))
                {
                    return false;
                }
                if (!SolvedexCoffreLocal.TryOuvrir(
                    NomDuFichierSession,
                    File.ReadAllText(chemin, Encoding.UTF8),
                    out var jsonEnClair,
                    out _,
                    out _))
                {
                    return false;
                }
                var lue = JsonUtility.FromJson<SessionDeCompte>(jsonEnClair);
                return lue != null && !TypeDeSessionAccepte(lue.account_type);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A missing or invalid account file, or one without guest fields, counts as success with
        /// no write.
        /// </summary>
        private static bool OublierLesChampsDeMigration(ref string failure)
        {
            var miroir = LireLeCompteHistorique();
            if (miroir == null)
            {
                return true;
            }
            if (string.IsNullOrEmpty(miroir.guest_device_token) && string.IsNullOrEmpty(miroir.guest_account_id))
            {
                return true;
            }
            miroir.guest_device_token = string.Empty;
            miroir.guest_account_id = string.Empty;
            if (TryPersist(miroir, out var echec))
            {
                return true;
            }
            failure = string.IsNullOrEmpty(failure) ? echec : $"{failure};{echec}";
            return false;
        }

        /// <summary>
        /// Every account-file write goes through the fallback check, sealing under the NomDuFichier
        /// label and the atomic writer.
        /// </summary>
        private static bool TryPersist(MiroirDeCompte compte, out string failure)
        {
            failure = string.Empty;
            var chemin = Chemin;
            if (string.IsNullOrEmpty(chemin))
            {
                failure = "account-path-unavailable";
                return false;
            }
            if (!SolvedexStockageDuCompte.EcarterUnRepliAvantDEcrire(chemin, SolvedexCoffreLocal.DpapiMarche, out failure))
            {
                return false;
            }
            if (!SolvedexCoffreLocal.TrySceller(
                NomDuFichier,
                JsonUtility.ToJson(compte),
                out var enVeille,
                out failure))
            {
                return false;
            }
            return TryEcrireAtomiquement(chemin, enVeille, out failure) && Noter(chemin, NomDuFichier, enVeille);
        }

        /// <summary>
        /// Exceptions from reading the file propagate to the caller, while a vault refusal returns
        /// null after one log per run.
        /// </summary>
        private static MiroirDeCompte LireLeMiroir(string chemin)
        {
            if (!SolvedexCoffreLocal.TryOuvrir(
                NomDuFichier,
                File.ReadAllText(chemin, Encoding.UTF8),
                out var jsonEnClair,
                out var ancienClair,
                out var echecCoffre))
            {
                // Un fichier scellé qu'on ne relit pas vaut compte absent.
                JournaliserLeRefusDuCoffre(NomDuFichier, echecCoffre, "compte-considere-absent");
                return null;
            }
            var miroir = JsonUtility.FromJson<MiroirDeCompte>(jsonEnClair);
            // Une seule tentative de migration par exécution : si l'écriture échoue,
            // le document en clair reste exactement ce qu'il était.
            if (ancienClair && !migrationDuCompteTentee && CompteHistoriqueValide(miroir))
            {
                migrationDuCompteTentee = true;
                if (TryPersist(miroir, out var echec))
                {
                    Debug.Log($"[BBBUI2] UI2_COMPTE_LECTURE compte-migre=v1-vers-v2");
                }
                else
                {
                    Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE compte-migration=echec type={echec} consequence=le-clair-reste-sur-le-disque");
                }
            }
            return miroir;
        }

        private static void MigrerLeCompagnonInvite(SessionInvitee session)
        {
            // Runs at most once per run, whether the rewrite succeeds or fails.
            if (migrationDuCompagnonTentee)
            {
                return;
            }
            migrationDuCompagnonTentee = true;
            if (TryPersistSession(session, out var echec))
            {
                Debug.Log($"[BBBUI2] UI2_COMPTE_LECTURE session-invitee-migree=v1-vers-v2");
            }
            else
            {
                Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE session-invitee-migration=echec type={echec} consequence=le-clair-reste-sur-le-disque");
            }
        }

        private static void JournaliserLeRefusDuCoffre(string fichier, string echec, string consequence)
        {
            // Keyed by file label, not by cause, so a second refusal for the same file is not
            // logged even if its cause differs.
            if (refusDuCoffreDeja.Contains(fichier))
            {
                return;
            }
            refusDuCoffreDeja.Add(fichier);
            Debug.LogWarning($"[BBBUI2] UI2_COMPTE_LECTURE coffre-refuse fichier={fichier} cause={echec} consequence={consequence}");
        }

        public static bool TypeDeSessionAccepte(string accountType)
        {
            // Comparison is ordinal after trimming: " full " is accepted, "Full" is refused, and
            // null or blank is accepted because it normalizes to "full".
            return string.Equals(NormaliserLeTypeDeSession(accountType), TypeDeCompteComplet, StringComparison.Ordinal);
        }

        private static string NormaliserLeTypeDeSession(string accountType)
        {
            return string.IsNullOrWhiteSpace(accountType)
                ? TypeDeCompteComplet
                : accountType.Trim();
        }

        private static string PourLeJournal(string valeur)
        {
            if (string.IsNullOrEmpty(valeur))
            {
                return "(vide)";
            }
            var sure = new StringBuilder(24);
            // Keeps at most 24 characters and replaces anything outside letters, digits, '-' and
            // '_' with '?'. Example: "solvedex_ab.c" becomes "solvedex_ab?c".
            for (var index = 0; index < valeur.Length && sure.Length < 24; index++)
            {
                var caractere = valeur[index];
                sure.Append(char.IsLetterOrDigit(caractere) || caractere is '-' or '_' ? caractere : '?');
            }
            return sure.ToString();
        }

        /// <summary>
        /// Clears the provider, every static field, the one-shot flags and the refusal log, and
        /// resets the vault; no file on disk is touched.
        /// </summary>
        public static void ResetForTests()
        {
            Fournisseur = null;
            identifiantDeclare = null;
            identifiantDeSession = null;
            backendEnLigne = false;
            raisonHorsLigne = null;
            racineDeclaree = null;
            compteConnuCetteExecution = false;
            migrationDuCompteTentee = false;
            migrationDuCompagnonTentee = false;
            migrationDeLaSessionTentee = false;
            refusDuCoffreDeja.Clear();
            SolvedexCoffreLocal.ResetForTests();
        }
    }
}
