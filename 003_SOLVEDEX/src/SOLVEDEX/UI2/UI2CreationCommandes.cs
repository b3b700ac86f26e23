using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // ==========================================================
    // LE REGISTRE DES ORDRES DE CRÉATION — le compte qui demande, le
    // serveur qui fait.
    //
    // Une requête part sur le fil seule : un réseau qui meurt entre
    // l'envoi et le retour laisse le joueur sans réponse. Le registre
    // est ce qui reste du geste, UNE LIGNE PAR OPÉRATION EN VOL,
    // retirée quand le serveur a répondu. Une clef confirmée est
    // retirée, une clef introuvable n'est PAS retirée d'emblée mais
    // abandonnée à un âge que l'INTERFACE fixe
    // (`AbandonnableMaintenant`), et seulement après une absence
    // constatée.
    //
    // Le fichier est rangé sous la racine de données (`Chemin`).

    /// <summary>
    /// Le registre des ordres de création du compte LOCAL : des clefs
    /// idempotentes persistées AVANT la requête, la confrontation prudente
    /// avec le serveur, l'âge inscrit avant toute promesse d'abandon.
    /// </summary>
    public static class UI2CreationCommandes
    {
        public const string Tag = "UI2_CREATION_COMMANDES";
        public const string NomDuFichier = "ui2-creations-commandes.json";
        public const int VersionDeSchema = 1;
        public const int ComptesMaximum = 4;
        public const int OrdresMaximum = 8;

        // L'âge minimum d'un ordre, en secondes, avant qu'il puisse être
        // abandonné.
        public const double AgeMinimumAvantAbandonSecondes = 60.0;

        /// <summary>
        /// Le mot INSCRIT de chaque opération, dans l'ordre de
        /// <see cref="Operation"/>.
        /// </summary>
        public static readonly string[] MotsDOperation = new[]
        {
            "create", "reroll", "selection", "cancel", "rename",
            "publish", "unpublish", "approve", "decline",
        };

        /// <summary>L'unique source du code : que TOUT enregistrement
        /// passe par ici, aucun poseur ne l'invente sur place.</summary>
        public enum Operation
        {
            Creation, Reroll, Election, Annulation, Renommage, Publication,
            Retrait, Accord, RefusDAccord,
        }

        public sealed class Ordre
        {
            public Operation operation;
            public string clef = string.Empty;

            /// <summary>La création visée ; chaîne VIDE pour une première
            /// création.</summary>
            public string creationId = string.Empty;

            /// <summary>Quand l'ordre a été POSÉ, en secondes unix.</summary>
            public long poseeLe;

            /// <summary>L'absence A ÉTÉ CONSTATÉE au moins une fois.
            /// Prérequis de l'abandon : l'âge SEUL ne le permet PAS.</summary>
            public bool absenceConstatee;
        }

        private sealed class Casier
        {
            public string compte = string.Empty;
            public readonly List<Ordre> ordres = new List<Ordre>();
        }

        private static readonly List<Casier> casiers = new List<Casier>();
        private static bool charge;
        private static string racineDeclaree;

        /// <summary>VRAI quand la dernière écriture du registre a ÉCHOUÉ au
        /// disque (chemin absent, refus du support).</summary>
        public static bool DerniereEcritureEchouee { get; private set; }

        /// <summary>Les essais l'appellent pour détourner le registre vers
        /// leur racine jetable — remise à zéro avec la racine.</summary>
        public static void DeclarerLaRacinePourLesBancs(string racine)
        {
            // An empty root counts as no root, so Chemin falls back to the data root. Clearing
            // charge and casiers makes the next call reload from the new place.
            racineDeclaree = string.IsNullOrEmpty(racine) ? null : racine;
            charge = false;
            casiers.Clear();
        }

        /// <summary>Le chemin du registre sous la racine déclarée, sinon
        /// sous la racine de données ; chaîne vide si aucune.</summary>
        public static string Chemin
        {
            get
            {
                try
                {
                    // Any exception while resolving the root ends up as an empty path. Ecrire then
                    // reports chemin-absent, and Charger starts empty.
                    string racine = racineDeclaree ?? SOLVEDEX.Online.SolvedexRacineDeDonnees.Racine;
                    return string.IsNullOrEmpty(racine) ? string.Empty : Path.Combine(racine, NomDuFichier);
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// POSE l'ordre AVANT la requête — la clef d'idempotence EST la
        /// demande écrite, un réseau qui meurt laisse de quoi repartir
        /// avec la MÊME clef. REFUS de poser quand le fichier n'est pas
        /// ÉCRIT : le poseur ARRÊTE l'opération sur le message de
        /// <paramref name="echec"/>.
        /// </summary>
        public static bool Poser(string compte, Operation operation, string creationId,
                                 double maintenantUnix, out Ordre ordre, out string echec)
        {
            ordre = null;
            echec = string.Empty;
            string cle = (compte ?? string.Empty).Trim();
            // Blank or whitespace-only accounts are refused, so no account stored in memory is
            // ever empty.
            if (cle.Length == 0) { echec = "compte-absent"; return false; }
            Charger();
            Casier casier = CasierDe(cle, true);
            ordre = new Ordre
            {
                operation = operation,
                clef = Guid.NewGuid().ToString("D"),
                creationId = (creationId ?? string.Empty).Trim(),
                poseeLe = (long)Math.Floor(maintenantUnix),
                absenceConstatee = false,
            };
            casier.ordres.Add(ordre);
            // Oldest orders sit at index 0, so eviction drops them first. With OrdresMaximum = 8,
            // posing a ninth order removes the first one. The log line shows the creation list
            // takes over for it.
            while (casier.ordres.Count > OrdresMaximum)
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " ordre evince op=" + MotsDOperation[(int)casier.ordres[0].operation]
                                 + " consequence=reprise-par-la-liste-des-creations");
                casier.ordres.RemoveAt(0);
            }
            // Moves this account to the end of the list, so CasierDe's eviction (which removes
            // index 0) drops the account used least recently.
            Remonter(casier);
            // The order is written to disk before the caller sends anything. If the write fails,
            // it is taken back out of memory, so no key exists that the file cannot resend. Any
            // older orders evicted just above stay evicted.
            if (!Ecrire(out echec))
            {
                // Removes the new order by reference. Orders evicted by the loop above are not
                // restored, even though the write failed.
                casier.ordres.Remove(ordre);
                ordre = null;
                return false;
            }
            Debug.Log("[BBBUI2] " + Tag + " posee op=" + MotsDOperation[(int)operation]
                      + " creation=" + (ordre.creationId.Length > 0 ? ordre.creationId : "(neuve)"));
            return true;
        }

        /// <summary>Les ordres en vol du compte (lecture seule).</summary>
        public static IList<Ordre> Ordres(string compte)
        {
            string cle = (compte ?? string.Empty).Trim();
            // A copy is returned, so callers cannot add or remove orders. The Ordre objects
            // themselves are shared, though.
            if (cle.Length == 0) { return new Ordre[0]; }
            Charger();
            Casier casier = CasierDe(cle, false);
            return casier != null ? casier.ordres.ToArray() : (IList<Ordre>)new Ordre[0];
        }

        /// <summary>
        /// L'ordre en vol d'une opération sur une création — reprendre
        /// (même clef) plutôt que de refaire un geste qui a pu réussir sur
        /// le serveur avant que la réponse se perde.
        /// <paramref name="creationId"/> vide pour la première création.
        /// </summary>
        public static Ordre EnAttente(string compte, Operation operation, string creationId)
        {
            string cible = (creationId ?? string.Empty).Trim();
            foreach (Ordre ordre in Ordres(compte))
            {
                // Returns the first match in list order, which is the oldest. creationId is
                // compared exactly after trimming, and an empty string matches a first creation.
                if (ordre.operation == operation
                    && string.Equals(ordre.creationId, cible, StringComparison.Ordinal))
                { return ordre; }
            }
            return null;
        }

        /// <summary>L'ordre a été CONFIRMÉ côté serveur ; retiré — le
        /// registre sert la reprise, pas l'historique.</summary>
        public static void Resoudre(string compte, string clef)
        {
            string cle = (compte ?? string.Empty).Trim();
            string cible = (clef ?? string.Empty).Trim();
            if (cle.Length == 0 || cible.Length == 0) { return; }
            Charger();
            Casier casier = CasierDe(cle, false);
            if (casier == null) { return; }
            for (int i = 0; i < casier.ordres.Count; i++)
            {
                if (string.Equals(casier.ordres[i].clef, cible, StringComparison.Ordinal))
                {
                    // Keys are GUIDs, so at most one entry can match. The loop returns right after
                    // removing it, so shifting indexes is never a problem. A write failure here is
                    // ignored, and the entry comes back on the next load from the file.
                    casier.ordres.RemoveAt(i);
                    string echec;
                    Ecrire(out echec);
                    Debug.Log("[BBBUI2] " + Tag + " resolue");
                    return;
                }
            }
        }

        /// <summary>
        /// La confrontation a constaté l'absence de la clef : l'ordre est
        /// marqué, l'abandon reste soumis à l'âge.
        /// </summary>
        public static void NoterUneAbsence(string compte, string clef)
        {
            Charger();
            Casier casier = CasierDe((compte ?? string.Empty).Trim(), false);
            if (casier == null) { return; }
            string cle = (clef ?? string.Empty).Trim();
            for (int i = 0; i < casier.ordres.Count; i++)
            {
                if (string.Equals(casier.ordres[i].clef, cle, StringComparison.Ordinal)
                    && !casier.ordres[i].absenceConstatee)
                {
                    // Written only the first time. Marking an order that is already marked leaves
                    // the file untouched.
                    casier.ordres[i].absenceConstatee = true;
                    string echec;
                    Ecrire(out echec);
                    return;
                }
            }
        }

        /// <summary>
        /// L'abandon SUR L'ÂGE — UNIQUEMENT avec une absence constatée
        /// (<see cref="NoterUneAbsence"/>) et un âge d'au moins
        /// <see cref="AgeMinimumAvantAbandonSecondes"/>.
        /// </summary>
        public static bool AbandonnableMaintenant(Ordre ordre, double maintenantUnix)
        { return ordre != null && ordre.absenceConstatee && maintenantUnix - ordre.poseeLe >= AgeMinimumAvantAbandonSecondes; }

        /// <summary>COMPTE EFFACÉ — ses ordres sont retirés du registre,
        /// pour qu'aucun ne serve au compte suivant.</summary>
        public static void OublierLeCompte(string compte)
        {
            string cle = (compte ?? string.Empty).Trim();
            if (cle.Length == 0) { return; }
            Charger();
            // Walks backwards so removal does not skip entries. CasierDe keeps at most one account
            // per id, and the reverse loop also covers duplicates loaded from a file.
            for (int i = casiers.Count - 1; i >= 0; i--)
            {
                if (string.Equals(casiers[i].compte, cle, StringComparison.Ordinal))
                { casiers.RemoveAt(i); }
            }
            string echec;
            Ecrire(out echec);
        }

        /// <summary>
        /// Lookup is exact and ordinal. Callers trim the account id first, so " a" and "a" name the
        /// same account.
        /// </summary>
        private static Casier CasierDe(string compte, bool creer)
        {
            for (int i = 0; i < casiers.Count; i++)
            {
                if (string.Equals(casiers[i].compte, compte, StringComparison.Ordinal))
                { return casiers[i]; }
            }
            if (!creer) { return null; }
            Casier casier = new Casier { compte = compte };
            casiers.Add(casier);
            // Evicting the first account can never drop the one just added, because it was
            // appended last and ComptesMaximum is at least 1.
            while (casiers.Count > ComptesMaximum)
            { casiers.RemoveAt(0); }
            return casier;
        }

        private static void Remonter(Casier casier)
        {
            // Remove returns false if the account was already evicted. In that case it is not
            // added back.
            if (casiers.Remove(casier)) { casiers.Add(casier); }
        }

        private static void Charger()
        {
            if (charge) { return; }
            // Set before reading, so a missing, unreadable or invalid file counts as loaded and is
            // never retried. The registry then starts empty and is overwritten on the next write.
            charge = true;
            casiers.Clear();
            string chemin = Chemin;
            if (string.IsNullOrEmpty(chemin)) { return; }
            string corps;
            try
            {
                if (!File.Exists(chemin)) { return; }
                corps = File.ReadAllText(chemin, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " registre illisible cause=" + e.GetType().Name
                                 + " consequence=reprise-par-la-liste-des-creations");
                return;
            }
            string raison;
            if (!Lire(corps, out raison))
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " registre hors contrat raison=" + raison + " consequence=reprise-par-la-liste-des-creations");
                // Lire may have filled some accounts before it failed. Clearing them here avoids
                // keeping half a file.
                casiers.Clear();
            }
        }

        /// <summary>
        /// Lecture STRICTE : les clefs doublonnées au premier niveau
        /// s'arrêtent AVANT l'extraction, les comptes et ordres au-delà des
        /// maximums sont ignorés, une clef d'ordre vide ou un champ hors
        /// type rend la raison NOMMÉE.
        /// </summary>
        public static bool Lire(string texte, out string raison)
        {
            raison = string.Empty;
            // Lire replaces the in-memory state even when called directly, and sets charge on
            // success so Charger will not reload over it.
            casiers.Clear();
            string t = (texte ?? string.Empty).Trim();
            if (!UI2LectureStricte.EstObjet(t)) { raison = "corps-hors-forme"; return false; }
            string doublon;
            if (!UI2LectureStricte.ClefsUniquesAuPremierNiveau(t, out doublon))
            { raison = "clef-double:" + doublon; return false; }
            int schema;
            if (!UI2LectureStricte.TryEntier(UI2Loadout.ValeurAuPremierNiveau(t, "schema_version"), out schema))
            { raison = "type:schema_version"; return false; }
            if (schema != VersionDeSchema) { raison = "schema:" + schema; return false; }
            List<string> comptes;
            string raisonDeType;
            if (!UI2LectureStricte.TryObjets(UI2Loadout.ValeurAuPremierNiveau(t, "accounts"), out comptes, out raisonDeType))
            { raison = "type:accounts:" + raisonDeType; return false; }
            // Accounts and orders beyond the maximums are skipped, not rejected, so a larger file
            // loads truncated. Any skipped entries are lost on the next write.
            for (int c = 0; c < comptes.Count && c < ComptesMaximum; c++)
            {
                string cle;
                if (!UI2LectureStricte.TryChaineNonVide(
                        UI2Loadout.ValeurAuPremierNiveau(comptes[c], "account_id"), out cle))
                { raison = "type:accounts[" + c + "].account_id"; return false; }
                List<string> ordres;
                if (!UI2LectureStricte.TryObjets(
                        UI2Loadout.ValeurAuPremierNiveau(comptes[c], "orders"), out ordres, out raisonDeType))
                { raison = "type:accounts[" + c + "].orders:" + raisonDeType; return false; }
                Casier casier = new Casier { compte = cle };
                for (int o = 0; o < ordres.Count && o < OrdresMaximum; o++)
                {
                    Ordre ordre = new Ordre();
                    int code;
                    if (!UI2LectureStricte.TryEnum(
                            UI2Loadout.ValeurAuPremierNiveau(ordres[o], "operation"), MotsDOperation, out code))
                    { raison = "enum:accounts[" + c + "].orders[" + o + "].operation"; return false; }
                    ordre.operation = (Operation)code;
                    if (!UI2LectureStricte.TryChaineNonVide(
                            UI2Loadout.ValeurAuPremierNiveau(ordres[o], "key"), out ordre.clef))
                    { raison = "type:accounts[" + c + "].orders[" + o + "].key"; return false; }
                    string cible = UI2Loadout.ValeurAuPremierNiveau(ordres[o], "creation_id");
                    // A missing or null creation_id means a first creation, and it is stored as
                    // the empty string, the same as Poser.
                    if (cible == null || UI2LectureStricte.EstNulServi(cible))
                    { ordre.creationId = string.Empty; }
                    else if (!UI2LectureStricte.TryChaine(cible, out ordre.creationId))
                    { raison = "type:accounts[" + c + "].orders[" + o + "].creation_id"; return false; }
                    int poseeLe;
                    if (!UI2LectureStricte.TryEntier(
                            UI2Loadout.ValeurAuPremierNiveau(ordres[o], "posted_at"), out poseeLe) || poseeLe < 0)
                    { raison = "type:accounts[" + c + "].orders[" + o + "].posted_at"; return false; }
                    ordre.poseeLe = poseeLe;
                    bool absenceConstatee;
                    if (!UI2LectureStricte.TryBooleen(
                            UI2Loadout.ValeurAuPremierNiveau(ordres[o], "seen_absent"), out absenceConstatee))
                    { raison = "enum:accounts[" + c + "].orders[" + o + "].seen_absent"; return false; }
                    ordre.absenceConstatee = absenceConstatee;
                    casier.ordres.Add(ordre);
                }
                casiers.Add(casier);
            }
            charge = true;
            return true;
        }

        /// <summary>
        /// Le document canonique du registre, tel qu'il est écrit sur le
        /// disque.
        /// </summary>
        public static string Ecrire()
        {
            StringBuilder b = new StringBuilder(256);
            b.Append("{\"schema_version\":").Append(VersionDeSchema).Append(",\"accounts\":[");
            for (int c = 0; c < casiers.Count; c++)
            {
                if (c > 0) { b.Append(','); }
                b.Append("{\"account_id\":").Append(Citer(casiers[c].compte)).Append(",\"orders\":[");
                for (int o = 0; o < casiers[c].ordres.Count; o++)
                {
                    Ordre ordre = casiers[c].ordres[o];
                    if (o > 0) { b.Append(','); }
                    // The operation is written as its word, not its number. Reordering
                    // MotsDOperation or Operation would change what old files mean, so both must
                    // stay aligned index for index.
                    b.Append("{\"operation\":").Append(Citer(MotsDOperation[(int)ordre.operation]))
                     .Append(",\"key\":").Append(Citer(ordre.clef))
                     .Append(",\"creation_id\":").Append(Citer(ordre.creationId))
                     .Append(",\"posted_at\":").Append(ordre.poseeLe)
                     .Append(",\"seen_absent\":").Append(ordre.absenceConstatee ? "true" : "false").Append('}');
                }
                b.Append("]}");
            }
            b.Append("]}");
            return b.ToString();
        }

        /// <summary>
        /// Persists the whole in-memory registry at once, so the file always mirrors every account,
        /// not just the one that changed. Sets DerniereEcritureEchouee on every call, so the flag
        /// reflects only the most recent attempt.
        /// </summary>
        private static bool Ecrire(out string echec)
        {
            echec = string.Empty;
            string chemin = Chemin;
            if (string.IsNullOrEmpty(chemin)) { echec = "chemin-absent"; DerniereEcritureEchouee = true; return false; }
            bool ecrit = UI2CompteAppareil.TryEcrireUnFichierAtomiquement(chemin, Ecrire(), out echec);
            DerniereEcritureEchouee = !ecrit;
            if (!ecrit)
            { Debug.LogWarning("[BBBUI2] " + Tag + " ecriture refusee cause=" + echec + " consequence=aucune-clef-persistee"); }
            return ecrit;
        }

        /// <summary>La valeur en chaîne JSON, citée et échappée.</summary>
        private static string Citer(string valeur)
        {
            string v = valeur ?? string.Empty;
            StringBuilder b = new StringBuilder(v.Length + 2);
            b.Append('"');
            for (int i = 0; i < v.Length; i++)
            {
                char k = v[i];
                switch (k)
                {
                    case '"': b.Append("\\\""); continue;
                    case '\\': b.Append("\\\\"); continue;
                    case '\n': b.Append("\\n"); continue;
                    case '\r': b.Append("\\r"); continue;
                    case '\t': b.Append("\\t"); continue;
                }
                if (k < 0x20) { b.Append("\\u").Append(((int)k).ToString("x4")); }
                else { b.Append(k); }
            }
            b.Append('"');
            return b.ToString();
        }

        /// <summary>
        /// Also resets the failure flag and the declared root, unlike DeclarerLaRacinePourLesBancs.
        /// </summary>
        public static void ResetForTests()
        {
            casiers.Clear();
            charge = false;
            racineDeclaree = null;
            DerniereEcritureEchouee = false;
        }
    }
}
