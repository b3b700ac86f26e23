/*
 * Keeps a player's bot-training choice in step between a server and a sealed local vault that
 * holds one small copy per account. Responses enter through Recevoir, are parsed by a flat JSON
 * reader into a Preference, and Poser records them as the known state for one account, then
 * reconciles the local copy for writes through CopieApres and the vault helpers. A toggle goes out
 * through Basculer and Ecrire, whose in-flight flag and requested value drive ValeurAffichee until
 * the toggle's response; a failed toggle leaves a pending re-read for RecevoirLaRelecture. All
 * state is static and shared.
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
    /// <summary>
    /// Le reglage du joueur et l'etat autoritaire qui porte sa trace.
    /// </summary>
    /// <remarks>
    /// Le client porte un booleen et un drapeau d'ecriture en cours. Le
    /// fondement et la version du texte restent au serveur. Le rendu lit
    /// l'etat serveur effectif.
    /// </remarks>
    public static class UI2EntrainementDesBots
    {
        // L'etat renvoye par le serveur. Quand l'etat propre est absent, le
        // client garde la reponse par defaut du serveur pour que le rendu
        // reflete l'autorisation effective.
        public struct Preference
        {
            // Le consentement propre du compte. Absent ne veut pas dire
            // "oppose" : c'est le cas d'un compte qui n'a encore jamais choisi.
            public bool? autorisee;
            // Le fondement de l'etat propre. Trace d'audit, pas une activation.
            public string fondement;
            // La version du texte au vu de laquelle l'etat propre a ete pose.
            public int versionDuTexte;
            // La version du texte que le serveur tient pour courante.
            public int versionCourante;
            // La reponse par defaut du serveur quand l'etat propre est absent.
            // null veut dire que le serveur n'en a renvoye aucune.
            public bool? defautAutorise;

            /// <summary>
            /// True only when the account's own state is missing; the server default and both
            /// versions can still carry values in that case.
            /// </summary>
            public bool Absente
            {
                get { return !autorisee.HasValue; }
            }

            // L'autorisation effective est l'etat propre quand il existe, le
            // serveur par defaut dans le cas contraire, vrai a defaut des deux.
            public bool Effective
            {
                get
                {
                    // Precedence example: autorisee null with defautAutorise false gives false,
                    // both null give true, and autorisee false beats defautAutorise true.
                    if (autorisee.HasValue)
                    {
                        return autorisee.Value;
                    }
                    if (defautAutorise.HasValue)
                    {
                        return defautAutorise.Value;
                    }
                    return true;
                }
            }
        }

        // La forme minimale gardee localement pour un compte.
        public struct CopieLocale
        {
            /// <summary>
            /// Neither the basis nor the server's current version is kept here;
            /// CorpsDeReaffirmation rebuilds a request body from these two fields alone.
            /// </summary>
            public bool autorisee;
            public int versionDuTexte;
        }

        public const string Tag = "UI2_ENTRAINEMENT_BOTS";
        public const string Route = "/me/bot-training";
        // La version du texte que cette version du client sait presenter.
        public const int VersionDuTexte = 1;

        // Les trois origines d'un envoi.
        public const string SourceBascule = "toggle";
        /// <summary>
        /// Sources are compared ordinally everywhere: a SourceLecture response never changes the
        /// local copy, a SourceReaffirmation response marks the account as reaffirmed in Poser, and
        /// only SourceBascule clears the in-flight flag in Recevoir.
        /// </summary>
        public const string SourceReaffirmation = "reaffirm";
        public const string SourceLecture = "lecture";

        // Le prefixe des anciennes copies en clair, un fichier par compte.
        public const string PrefixeDuFichier = "bot-training-";
        public const string TermeLibelle = "ui2_reglage_entrainement_bots";
        public const string TermeInconnu = "ui2_reglage_entrainement_bots_inconnu";
        /// <summary>
        /// Resolved in DireLEchec, which passes an English text alongside the key.
        /// </summary>
        public const string TermeEchec = "ui2_entrainement_bots_echec";
        // Le coffre scelle des copies. Contenu : "<compte>;<0|1>;<texte>" par
        // ligne.
        public const string NomDuCoffre = "bot-training.coffre";
        /// <summary>
        /// Every SolvedexCoffreLocal call in this class passes this label, so readiness, sealing
        /// and opening all name the same vault key.
        /// </summary>
        public const string EtiquetteDuCoffre = "bot-training-preferences";

        // La derniere preference lue pour le compte courant.
        private static Preference preferenceLue;
        /// <summary>
        /// At most one toggle is in flight: Ecrire refuses while this is set, and it is cleared by
        /// a toggle response, RenoncerALEcriture, a send that does not start, or ResetForTests.
        /// </summary>
        private static bool ecritureEnVol;
        // La valeur portee par l'ecriture en cours. Le bouton la reflete
        // pendant le vol.
        private static bool valeurDemandee;

        // Le compte sert de cle de coffre : solvedex_ suivi de trente-deux
        // hexadecimaux minuscules.
        public static bool CompteValide(string compte)
        {
            // A total length of 36 with the nine-character prefix leaves exactly twenty-seven
            // characters for the loop below; null, empty and uppercase hex all fail.
            if (string.IsNullOrEmpty(compte) || compte.Length != 36 || !compte.StartsWith("solvedex_", StringComparison.Ordinal))
            {
                return false;
            }

            // Starts past the prefix, already checked with an ordinal comparison, so only the
            // suffix characters are tested.
            for (int i = "solvedex_".Length; i < compte.Length; i++)
            {
                char c = compte[i];
                bool chiffre = c >= '0' && c <= '9';
                bool hex = c >= 'a' && c <= 'f';
                if (!chiffre && !hex)
                {
                    return false;
                }
            }
            return true;
        }

        public static string Corps(bool autorisee, int versionDuTexte, string source)
        {
            // Built by concatenation with source inserted unescaped, so callers pass the Source
            // constants; Corps(true, 1, "toggle") yields
            // {"allowed":true,"text_version":1,"source":"toggle"}.
            return "{\"allowed\":" + (autorisee ? "true" : "false") +
                ",\"text_version\":" + versionDuTexte.ToString(CultureInfo.InvariantCulture) +
                ",\"source\":\"" + source + "\"}";
        }

        // Lit la reponse du serveur. Un etat propre absent porte allowed,
        // basis et text_version a null ; default_allowed est facultatif.
        public static bool TryLireLaReponse(string corps, out Preference preference, out string raison)
        {
            // All four keys must be present even when their value is null; a missing one fails
            // with champ-absent. Each rejection leaves a short reason code that Recevoir and
            // RecevoirLaRelecture log.
            preference = default(Preference);
            Dictionary<string, Jeton> champs;
            if (!TryLireUnObjetPlat(corps, out champs, out raison))
            {
                return false;
            }

            Jeton autoriseeJeton, fondementJeton, versionDuTexteJeton, versionCouranteJeton;
            if (!champs.TryGetValue("allowed", out autoriseeJeton)
                || !champs.TryGetValue("basis", out fondementJeton)
                || !champs.TryGetValue("text_version", out versionDuTexteJeton)
                || !champs.TryGetValue("current_text_version", out versionCouranteJeton))
            {
                raison = "champ-absent";
                return false;
            }

            int versionCourante;
            // Checked before either branch, so absent and own states both need an integer of at
            // least 1; "2" fails as a text token and 1.5 fails because int.TryParse rejects it.
            if (!TryEntier(versionCouranteJeton, out versionCourante) || versionCourante < 1)
            {
                raison = "current-text-version-invalide";
                return false;
            }

            bool? defautAutorise = null;
            Jeton defautJeton;
            // The key may be left out, but when present it must be true or false; an explicit null
            // is rejected instead of being treated as missing.
            if (champs.TryGetValue("default_allowed", out defautJeton))
            {
                if (defautJeton.nature != NatureDeJeton.Vrai && defautJeton.nature != NatureDeJeton.Faux)
                {
                    raison = "default-allowed-invalide";
                    return false;
                }
                defautAutorise = defautJeton.nature == NatureDeJeton.Vrai;
            }

            // A null allowed means the state is absent, and then basis and text_version must also
            // be null; for example, allowed null with basis "x" fails as absente-incoherente.
            if (autoriseeJeton.nature == NatureDeJeton.Nul)
            {
                if (fondementJeton.nature != NatureDeJeton.Nul || versionDuTexteJeton.nature != NatureDeJeton.Nul)
                {
                    raison = "absente-incoherente";
                    return false;
                }
                preference = new Preference
                {
                    autorisee = null,
                    fondement = string.Empty,
                    versionDuTexte = 0,
                    versionCourante = versionCourante,
                    defautAutorise = defautAutorise
                };
                raison = string.Empty;
                return true;
            }

            if (autoriseeJeton.nature != NatureDeJeton.Vrai && autoriseeJeton.nature != NatureDeJeton.Faux)
            {
                raison = "allowed-invalide";
                return false;
            }
            // Own state needs a non-empty text basis; a number, null or "" is rejected.
            if (fondementJeton.nature != NatureDeJeton.Texte || fondementJeton.valeur.Length == 0)
            {
                raison = "basis-invalide";
                return false;
            }
            int versionDuTexte;
            if (!TryEntier(versionDuTexteJeton, out versionDuTexte) || versionDuTexte < 1)
            {
                raison = "text-version-invalide";
                return false;
            }

            // From here autorisee is non-null, which Absente, Etat and CopieApres rely on when
            // they read .Value.
            preference = new Preference
            {
                autorisee = autoriseeJeton.nature == NatureDeJeton.Vrai,
                fondement = fondementJeton.valeur,
                versionDuTexte = versionDuTexte,
                versionCourante = versionCourante,
                defautAutorise = defautAutorise
            };
            raison = string.Empty;
            return true;
        }

        // La copie locale apres une reponse du serveur :
        //  - une lecture laisse la copie telle quelle ;
        //  - une reaffirmation d'une copie opposee dont la reponse n'est pas
        //    une opposition garde l'opposition ;
        //  - une reponse absente retire la copie, toute autre la remplace.
        public static Nullable<CopieLocale> CopieApres(
            Nullable<CopieLocale> avant, string source, Preference reponse, out bool oppositionGardee)
        {
            // Trace: a read returns avant unchanged; a toggle answered with {true, 1} replaces any
            // copy with {true, 1}; an absent answer returns null, which removes the account from
            // the vault.
            oppositionGardee = false;
            if (string.Equals(source, SourceLecture, StringComparison.Ordinal))
            {
                return avant;
            }
            // reponse.autorisee != false holds for both null and true, so a reaffirmed copy
            // {false, 1} answered with absent or allowed state is kept, and the caller logs that
            // the opposition won.
            if (string.Equals(source, SourceReaffirmation, StringComparison.Ordinal)
                && avant.HasValue && !avant.Value.autorisee
                && reponse.autorisee != false)
            {
                oppositionGardee = true;
                return avant;
            }

            if (reponse.Absente)
            {
                return null;
            }
            // Safe to read .Value because the absent case returned above.
            return new CopieLocale { autorisee = reponse.autorisee.Value, versionDuTexte = reponse.versionDuTexte };
        }

        public static string TexteDeLaCopie(CopieLocale copie)
        {
            // Produces the same shape that TryLireLaCopie accepts, e.g.
            // {"allowed":false,"text_version":1}; the plain per-account files read during
            // migration use this shape.
            return "{\"allowed\":" + (copie.autorisee ? "true" : "false") +
                ",\"text_version\":" + copie.versionDuTexte.ToString(CultureInfo.InvariantCulture) + "}";
        }

        // Lit une ancienne copie en clair, de la forme ecrite par TexteDeLaCopie.
        public static bool TryLireLaCopie(string texte, out CopieLocale copie, out string raison)
        {
            // Extra keys are tolerated; only allowed and text_version are checked. Parser failures
            // pass their own reasons through, and field failures all report copie-mal-formee.
            copie = default(CopieLocale);
            Dictionary<string, Jeton> champs;
            if (!TryLireUnObjetPlat(texte, out champs, out raison))
            {
                return false;
            }

            Jeton autoriseeJeton, versionJeton;
            int version;
            if (!champs.TryGetValue("allowed", out autoriseeJeton)
                || !champs.TryGetValue("text_version", out versionJeton)
                || (autoriseeJeton.nature != NatureDeJeton.Vrai && autoriseeJeton.nature != NatureDeJeton.Faux)
                || !TryEntier(versionJeton, out version) || version < 1)
            {
                raison = "copie-mal-formee";
                return false;
            }
            copie = new CopieLocale { autorisee = autoriseeJeton.nature == NatureDeJeton.Vrai, versionDuTexte = version };
            raison = string.Empty;
            return true;
        }

        // L'adresse locale du coffre.
        public static string CheminDuCoffre
        {
            // Callers treat an empty path as having no location and stop with chemin-introuvable.
            get { return UI2CompteAppareil.CheminCompagnon(NomDuCoffre); }
        }

        // Vrai quand la cle du coffre est disponible, ou quand le contenu
        // actuel du coffre peut se lire sans derivation.
        public static bool CoffrePret
        {
            get
            {
                // Key availability is checked first; otherwise the current vault file is read and
                // SansDerivation decides. A missing file or a read error passes null.
                if (SolvedexCoffreLocal.CleDisponible(EtiquetteDuCoffre))
                {
                    return true;
                }
                string lu = null;
                try
                {
                    string chemin = CheminDuCoffre;
                    if (chemin.Length > 0 && File.Exists(chemin))
                    {
                        lu = File.ReadAllText(chemin, Encoding.UTF8);
                    }
                }
                catch (Exception)
                {
                    lu = null;
                }
                return SolvedexCoffreLocal.SansDerivation(lu);
            }
        }

        // Vrai quand le coffre est pret ou que la preparation de sa cle aboutit.
        public static bool PreparerLeCoffre()
        {
            // Short-circuits, so PreparerLaCle runs only when CoffrePret is false.
            return CoffrePret || SolvedexCoffreLocal.PreparerLaCle(EtiquetteDuCoffre);
        }

        // La copie du compte. Vrai quand le coffre s'est lu jusqu'au bout,
        // avec ou sans copie pour ce compte ; faux quand il n'a pas pu se
        // lire.
        public static bool TryChargerLaCopie(string compte, out Nullable<CopieLocale> copie, out string raison)
        {
            // Three outcomes: false means the copy is unknown, true with null means the vault has
            // no entry for this account, and true with a value is the stored copy.
            copie = null;
            if (!CompteValide(compte))
            {
                raison = "compte-invalide";
                return false;
            }
            // A vault that is not yet ready fails here before any file read, so callers cannot
            // tell it from a read failure except by the reason.
            if (!PreparerLeCoffre())
            {
                raison = "coffre-en-preparation";
                return false;
            }

            Dictionary<string, CopieLocale> toutes;
            if (!TryLireLeCoffre(out toutes, out raison))
            {
                return false;
            }
            CopieLocale valeur;
            if (toutes.TryGetValue(compte, out valeur))
            {
                copie = valeur;
            }
            return true;
        }

        // Ecriture d'un compte, les autres lignes sont relues et reecrites.
        // copie == null retire le compte du coffre.
        public static bool TryEnregistrerLaCopie(string compte, Nullable<CopieLocale> copie, out string raison)
        {
            // Read-modify-write of the whole vault: every other account's line is read back and
            // written again with this one changed.
            if (!CompteValide(compte))
            {
                raison = "compte-invalide";
                return false;
            }
            if (!PreparerLeCoffre())
            {
                raison = "coffre-en-preparation";
                return false;
            }

            Dictionary<string, CopieLocale> toutes;
            // When the old vault cannot be read, a successful write keeps only this account,
            // dropping every other entry.
            if (!TryLireLeCoffre(out toutes, out raison))
            {
                // Un coffre illisible est remplace par un coffre neuf.
                toutes = new Dictionary<string, CopieLocale>(StringComparer.Ordinal);
            }
            if (copie.HasValue)
            {
                toutes[compte] = copie.Value;
            }
            else
            {
                toutes.Remove(compte);
            }
            // An empty dictionary, e.g. after removing the last account, deletes the vault file
            // instead of sealing an empty one.
            return TryEcrireLeCoffre(toutes, out raison);
        }

        // Le texte en clair du coffre, lignes triees pour une sortie stable.
        public static string TexteDuCoffre(IDictionary<string, CopieLocale> toutes)
        {
            // Each account becomes one line such as "solvedex_<suffix>;1;1\n". Ordinal sorting
            // gives the same text for the same content regardless of dictionary order.
            StringBuilder d = new StringBuilder();
            List<string> comptes = new List<string>(toutes.Keys);
            comptes.Sort(StringComparer.Ordinal);
            foreach (string compte in comptes)
            {
                CopieLocale copie = toutes[compte];
                d.Append(compte).Append(';')
                    .Append(copie.autorisee ? '1' : '0').Append(';')
                    .Append(copie.versionDuTexte.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return d.ToString();
        }

        public static bool TryLireLeTexteDuCoffre(string texte, out Dictionary<string, CopieLocale> toutes, out string raison)
        {
            // Null is read like an empty text and yields an empty, successful result; the trailing
            // newline written by TexteDuCoffre leaves an empty last element, which the loop skips.
            toutes = new Dictionary<string, CopieLocale>(StringComparer.Ordinal);
            raison = string.Empty;
            string[] lignes = (texte ?? string.Empty).Split('\n');
            foreach (string ligne in lignes)
            {
                if (ligne.Length == 0)
                {
                    continue;
                }
                string[] morceaux = ligne.Split(';');
                int version;
                // One bad line fails the whole vault and clears the partial result.
                // NumberStyles.None rejects signs, spaces and a trailing "\r", and a repeated
                // account also fails.
                if (morceaux.Length != 3 || !CompteValide(morceaux[0])
                    || (morceaux[1] != "0" && morceaux[1] != "1")
                    || !int.TryParse(morceaux[2], NumberStyles.None, CultureInfo.InvariantCulture, out version)
                    || version < 1 || toutes.ContainsKey(morceaux[0]))
                {
                    raison = "coffre-mal-forme";
                    toutes.Clear();
                    return false;
                }
                toutes.Add(morceaux[0], new CopieLocale { autorisee = morceaux[1] == "1", versionDuTexte = version });
            }
            return true;
        }

        // Relit le coffre. Absent : aucune copie. Un coffre non scelle ou mal
        // forme est illisible. Les anciennes copies en clair sont recueillies
        // a chaque lecture reussie.
        private static bool TryLireLeCoffre(out Dictionary<string, CopieLocale> toutes, out string raison)
        {
            // A missing file counts as success with no copies, and migration still runs below.
            toutes = new Dictionary<string, CopieLocale>(StringComparer.Ordinal);
            string chemin = CheminDuCoffre;
            if (chemin.Length == 0)
            {
                raison = "chemin-introuvable";
                return false;
            }

            try
            {
                if (File.Exists(chemin))
                {
                    string texte;
                    bool consomme;

                    // A failure from TryOuvrir passes its reason through unchanged.
                    if (!SolvedexCoffreLocal.TryOuvrir(EtiquetteDuCoffre, File.ReadAllText(chemin, Encoding.UTF8), out texte, out consomme, out raison))
                    {
                        return false;
                    }
                    // When TryOuvrir reports consomme, the content is refused as unsealed even
                    // though opening succeeded.
                    if (consomme)
                    {
                        raison = "coffre-non-scelle";
                        return false;
                    }
                    if (!TryLireLeTexteDuCoffre(texte, out toutes, out raison))
                    {
                        return false;
                    }
                }
                raison = string.Empty;
                // Migration runs inside the try, so an I/O exception while reading or deleting
                // plain files turns this read into a failure named after the exception type.
                MigrerLesCopiesEnClair(chemin, toutes);
                return true;
            }
            catch (Exception e)
            {
                raison = e.GetType().Name;
                return false;
            }
        }

        private static bool TryEcrireLeCoffre(Dictionary<string, CopieLocale> toutes, out string raison)
        {
            string chemin = CheminDuCoffre;
            if (chemin.Length == 0)
            {
                raison = "chemin-introuvable";
                return false;
            }
            // No accounts left means no file at all; deleting a file that is already missing still
            // succeeds.
            if (toutes.Count == 0)
            {
                try
                {
                    if (File.Exists(chemin))
                    {
                        File.Delete(chemin);
                    }
                    raison = string.Empty;
                    return true;
                }
                catch (Exception e)
                {
                    raison = e.GetType().Name;
                    return false;
                }
            }

            string texte;
            // Sealing happens before the atomic write, so a sealing failure leaves the existing
            // file as it was.
            if (!SolvedexCoffreLocal.TrySceller(EtiquetteDuCoffre, TexteDuCoffre(toutes), out texte, out raison))
            {
                return false;
            }
            return UI2CompteAppareil.TryEcrireUnFichierAtomiquement(chemin, texte, out raison);
        }

        private static void MigrerLesCopiesEnClair(
            string cheminDuCoffre, Dictionary<string, CopieLocale> toutes)
        {
            // Looks for plain files in the vault's own directory; without one there is nothing to
            // migrate.
            string dossier = Path.GetDirectoryName(cheminDuCoffre);
            if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier))
            {
                return;
            }

            // Only names starting with the prefix followed by "solvedex_" and ending in .json
            // match.
            string[] pris = Directory.GetFiles(dossier, "bot-training-solvedex_*.json");
            if (pris.Length == 0)
            {
                return;
            }

            bool ajoute = false;
            foreach (string chemin in pris)
            {
                string nom = Path.GetFileNameWithoutExtension(chemin);
                // The name without extension, minus the prefix, is the account:
                // "bot-training-solvedex_<suffix>.json" gives "solvedex_<suffix>".
                string compte = nom.Substring(PrefixeDuFichier.Length);
                // An entry already in the vault wins over the plain file for the same account.
                if (!CompteValide(compte) || toutes.ContainsKey(compte))
                {
                    continue;
                }
                CopieLocale copie;
                string detail;
                // A file whose content does not parse adds nothing, and its reason is discarded.
                if (TryLireLaCopie(File.ReadAllText(chemin, Encoding.UTF8), out copie, out detail))
                {
                    toutes[compte] = copie;
                    ajoute = true;
                }
            }
            string detailEcriture;
            // When nothing was added, no write happens and the code goes straight to deletion.
            if (ajoute && !TryEcrireLeCoffre(toutes, out detailEcriture))
            {
                // Le recueillement est tente a chaque lecture : l'ecriture
                // peut reussir plus tard.
                Debug.LogWarning("[BBBUI2] UI2_ENTRAINEMENT_BOTS migration=reportee cause=" + detailEcriture);
                return;
            }
            // Les fichiers en clair ne sont effaces qu'une fois le coffre a jour.
            foreach (string chemin in pris)
            {
                // Every matched file is deleted, including those skipped because their account was
                // already in the vault or their content did not parse.
                File.Delete(chemin);
            }
            // The count is of all matched files, not only those added.
            Debug.Log("[BBBUI2] UI2_ENTRAINEMENT_BOTS migration=faite copies=" + pris.Length);
        }

        public static string CompteCourant
        {
            get
            {
                // Empty unless the snapshot exists, is online and carries an account that passes
                // CompteValide.
                UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
                return snapshot != null && snapshot.IsOnline && CompteValide(snapshot.AccountId)
                    ? snapshot.AccountId : string.Empty;
            }
        }

        public static bool EtatConnuPour(string compte)
        {
            // compteLu is set only by Poser and cleared when a response for that same account
            // fails, so this is true only after a successful response for this account.
            return CompteValide(compte) && string.Equals(compte, compteLu, StringComparison.Ordinal);
        }

        public static bool Affichable
        {
            // Hidden while offline, for another account, or after that account's last response
            // failed.
            get { return EtatConnuPour(CompteCourant); }
        }

        public static bool ValeurAffichee
        {
            // During a toggle this shows the requested value; otherwise it shows the effective
            // server state, which can come from the server default or the fallback true.
            get { return ecritureEnVol ? valeurDemandee : preferenceLue.Effective; }
        }

        public static Preference PreferenceLue
        {
            get { return preferenceLue; }
        }

        public static bool EcritureEnVol
        {
            get { return ecritureEnVol; }
        }

        // Le corps de la reaffirmation du compte, ou null si elle n'a pas
        // lieu : compte invalide, deja faite pour ce compte, aucune copie, ou
        // la copie du coffre ne se lit pas.
        public static string CorpsDeReaffirmation(string compte)
        {
            // Returns a body at most once per account between resets, and only when the vault
            // holds a copy for it.
            if (!CompteValide(compte))
            {
                return null;
            }
            // Switching accounts clears the done marker, so the new account can be reaffirmed.
            if (!string.Equals(compte, dernierCompteHydrate, StringComparison.Ordinal))
            {
                dernierCompteHydrate = compte;
                reaffirmeePour = string.Empty;
            }
            // reaffirmeePour is set only by Poser after a successful reaffirm response, so
            // repeated calls before that response still return a body.
            if (string.Equals(reaffirmeePour, compte, StringComparison.Ordinal))
            {
                return null;
            }

            Nullable<CopieLocale> copie;
            string detail;
            // An unreadable vault is logged, and this session skips the reaffirmation instead of
            // guessing a value.
            if (!TryChargerLaCopie(compte, out copie, out detail))
            {
                Debug.LogWarning("[BBBUI2] UI2_ENTRAINEMENT_BOTS copie=illisible cause=" + detail +
                    " consequence=aucune-reaffirmation");
                return null;
            }
            if (!copie.HasValue)
            {
                return null;
            }
            // Resends the stored text version, not the client's VersionDuTexte.
            return Corps(copie.Value.autorisee, copie.Value.versionDuTexte, SourceReaffirmation);
        }

        // Rouvre la reaffirmation pour le prochain compte hydrate.
        public static void OublierLaReaffirmation(string motif)
        {
            // Logs only when there was a marker to clear, then clears both so the next hydrated
            // account starts fresh.
            if (reaffirmeePour.Length > 0 || dernierCompteHydrate.Length > 0)
            {
                Debug.Log("[BBBUI2] UI2_ENTRAINEMENT_BOTS reaffirmation=rouverte motif=" + (motif ?? "(aucun)"));
            }
            reaffirmeePour = string.Empty;
            dernierCompteHydrate = string.Empty;
        }

        public static bool Recevoir(string compte, string source, bool reussi, long statut, string corps)
        {
            bool bascule = string.Equals(source, SourceBascule, StringComparison.Ordinal);
            // Captured before anything changes so a failed toggle can keep the value it tried to
            // set for the re-read.
            bool valeurEnVol = valeurDemandee;
            if (bascule)
            {
                // A toggle response ends the flight whatever its outcome; read and reaffirm
                // responses leave the flag alone.
                ecritureEnVol = false;
            }

            Preference reponse = default(Preference);
            // Reason precedence: transport failure, then invalid account, and otherwise
            // TryLireLaReponse overwrites this with its own reason.
            string raison = !reussi ? "statut-" + statut.ToString(CultureInfo.InvariantCulture)
                : !CompteValide(compte) ? "compte-invalide" : string.Empty;
            if (!(reussi && CompteValide(compte) && TryLireLaReponse(corps, out reponse, out raison)))
            {
                Debug.LogWarning("[BBBUI2] UI2_ENTRAINEMENT_BOTS source=" + source +
                    " resultat=ECHEC raison=" + raison +
                    (bascule ? " consequence=etat-inconnu-relecture" : " consequence=etat-inconnu"));
                // Un compte ne vaut jamais pour un autre : l'etat inconnu
                // est celui du compte qui vient d'echouer, pas plus.
                if (string.Equals(compte, compteLu, StringComparison.Ordinal))
                {
                    // With compteLu cleared, Affichable is false and Ecrire refuses until a later
                    // successful response for this account.
                    compteLu = string.Empty;
                    preferenceLue = default(Preference);
                }
                // Une relecture peut encore constater la valeur demandee.
                // Elle ne transforme pas l'ecriture en succes.
                if (bascule && CompteValide(compte))
                {
                    // Only one re-read is pending at a time; a later failed toggle overwrites this
                    // one.
                    relectureCompte = compte;
                    relectureSource = source;
                    relectureValeur = valeurEnVol;
                }
                Repeindre();
                // True tells the caller to issue a re-read, which happens only for a failed toggle
                // on a valid account.
                return bascule && CompteValide(compte);
            }
            // Successful responses never ask for a re-read.
            Poser(compte, source, reponse);
            return false;
        }

        public static void RecevoirLaRelecture(string compte, bool reussi, long statut, string corps)
        {
            // A reply for an account other than the pending one is handled as a plain read.
            if (!CompteValide(compte) || !string.Equals(compte, relectureCompte, StringComparison.Ordinal))
            {
                Recevoir(compte, SourceLecture, reussi, statut, corps);
                return;
            }

            string source = relectureSource;
            bool valeurEnVol = relectureValeur;
            // Cleared before parsing, so a second reply for the same account is treated as a plain
            // read.
            relectureCompte = string.Empty;
            Preference reponse = default(Preference);
            // Reported when reussi is false; otherwise TryLireLaResponse replaces it.
            string raison = "statut-" + statut.ToString(CultureInfo.InvariantCulture);
            if (!reussi || !TryLireLaReponse(corps, out reponse, out raison))
            {
                Debug.LogWarning("[BBBUI2] UI2_ENTRAINEMENT_BOTS relecture=ECHEC raison=" + raison +
                    " consequence=etat-inconnu");
                DireLEchec();
                Repeindre();
                return;
            }

            // Comparing the nullable with the stored bool: an absent state never counts as
            // applied; example: stored true, server allowed true gives applied.
            bool appliquee = reponse.autorisee == valeurEnVol;
            Debug.Log("[BBBUI2] UI2_ENTRAINEMENT_BOTS relecture=OK source=" + source +
                " appliquee=" + (appliquee ? 1 : 0).ToString(CultureInfo.InvariantCulture) +
                " etat=" + Etat(reponse));
            // When applied, the original source is used so the local copy is updated as for a
            // successful write; otherwise read is used, which leaves the copy alone, and the
            // failure toast is shown.
            Poser(compte, appliquee ? source : SourceLecture, reponse);
            if (!appliquee)
            {
                DireLEchec();
            }
        }

        public static void RenoncerALEcriture(string source)
        {
            // Clears the flight so ValeurAffichee shows the value last read again.
            ecritureEnVol = false;
            Debug.LogWarning("[BBBUI2] UI2_ENTRAINEMENT_BOTS geste=" + source +
                " statut=non-parti consequence=valeur-relue-rendue");
            DireLEchec();
            Repeindre();
        }

        static void DireLEchec()
        {
            // Raises an error toast with the localized failure text.
            UI2Toasts.Erreur(
                UI2Strings.Resolve(TermeEchec, UI2Strings.CurrentLanguageCode(),
                    "Your choice could not be saved."), null);
        }

        private static void Poser(string compte, string source, Preference reponse)
        {
            // Stores the account and preference together; the account is what EtatConnuPour
            // matches.
            compteLu = compte;
            preferenceLue = reponse;
            if (string.Equals(source, SourceReaffirmation, StringComparison.Ordinal))
            {
                reaffirmeePour = compte;
                dernierCompteHydrate = compte;
            }

            // Une lecture ne touche jamais la copie locale : seules les
            // ecritures reussies en ecrivent une.
            if (!string.Equals(source, SourceLecture, StringComparison.Ordinal))
            {
                // Toggle and reaffirm responses reach the vault; reads stop before it.
                MettreLaCopieAJour(compte, source, reponse);
            }

            Debug.Log("[BBBUI2] UI2_ENTRAINEMENT_BOTS source=" + source + " resultat=OK etat=" +
                Etat(reponse) + " texte=" + reponse.versionDuTexte.ToString() + "/" +
                reponse.versionCourante.ToString());
            Repeindre();
        }

        private static void MettreLaCopieAJour(string compte, string source, Preference reponse)
        {
            Nullable<CopieLocale> avant;
            string detail;
            // An unreadable copy is treated as none, so CopieApres cannot keep an opposition it
            // did not load.
            if (!TryChargerLaCopie(compte, out avant, out detail))
            {
                avant = null;
            }
            bool oppositionGardee;
            Nullable<CopieLocale> apres = CopieApres(avant, source, reponse, out oppositionGardee);
            if (oppositionGardee)
            {
                Debug.LogWarning("[BBBUI2] UI2_ENTRAINEMENT_BOTS source=" + source +
                    " copie=opposee-gardee reponse=" + Etat(reponse) + " consequence=l-opposition-gagne");
            }
            // Skips the vault write when nothing changed: both null, or both present with the same
            // value and text version.
            if (apres.HasValue == avant.HasValue
                && (!apres.HasValue || (apres.Value.autorisee == avant.Value.autorisee
                    && apres.Value.versionDuTexte == avant.Value.versionDuTexte)))
            {
                return;
            }
            // A failed write is logged only; the in-memory state set by Poser stays.
            if (!TryEnregistrerLaCopie(compte, apres, out detail))
            {
                Debug.LogWarning("[BBBUI2] UI2_ENTRAINEMENT_BOTS copie=non-ecrite cause=" + detail +
                    " consequence=la-prochaine-session-ne-reaffirme-pas-ce-choix");
            }
        }

        private static string Etat(Preference preference)
        {
            // The three names used in logs; .Value is read only after Absente is false.
            return preference.Absente ? "absente" : preference.autorisee.Value ? "autorisee" : "opposee";
        }

        public static bool Basculer(bool autorisee)
        {
            // A refused toggle repaints so the control falls back to ValeurAffichee.
            bool demarree = Ecrire(SourceBascule, autorisee);
            if (!demarree)
            {
                Repeindre();
            }
            return demarree;
        }

        /// <summary>
        /// Checks run in order: a known state for the current account, no write in flight, a ready
        /// vault, a server text version the client can present, and a client. Each refusal happens
        /// before the flag is set.
        /// </summary>
        private static bool Ecrire(string source, bool autorisee)
        {
            string compte = CompteCourant;
            if (!EtatConnuPour(compte))
            {
                Debug.LogWarning("[BBBUI2] UI2_ENTRAINEMENT_BOTS geste=" + source + " statut=refus cause=etat-inconnu");
                return false;
            }
            if (ecritureEnVol)
            {
                Debug.LogWarning("[BBBUI2] UI2_ENTRAINEMENT_BOTS geste=" + source + " statut=refus cause=ecriture-en-vol");
                return false;
            }
            if (!PreparerLeCoffre())
            {
                Debug.LogWarning("[BBBUI2] UI2_ENTRAINEMENT_BOTS geste=" + source + " statut=refus cause=coffre-en-preparation");
                return false;
            }
            // With the client at 1, a server reporting 1 or more passes; a lower value refuses the
            // gesture.
            if (preferenceLue.versionCourante < VersionDuTexte)
            {
                Debug.LogWarning("[BBBUI2] UI2_ENTRAINEMENT_BOTS geste=" + source +
                    " statut=refus cause=texte-inconnu-du-serveur serveur=" + preferenceLue.versionCourante +
                    " client=" + VersionDuTexte);
                return false;
            }
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_ENTRAINEMENT_BOTS geste=" + source + " statut=refus cause=aucun-client");
                return false;
            }

            // Set before sending so ValeurAffichee shows the requested value at once; a send that
            // does not start clears the flag, and Basculer repaints.
            ecritureEnVol = true;
            valeurDemandee = autorisee;
            if (!client.EcrireLEntrainementDesBots(compte, Corps(autorisee, VersionDuTexte, source), source))
            {
                ecritureEnVol = false;
                return false;
            }
            return true;
        }

        private static void Repeindre()
        {
            // Both refresh calls run on every change, so settings and domain-state listeners
            // reread ValeurAffichee and Affichable.
            UI2Reglages.DemanderUneRepose();
            UI2EtatsDeDomaine.SignalerUnChangement();
        }

        /// <summary>
        /// Account whose state preferenceLue holds; empty means no state is known.
        /// </summary>
        private static string compteLu = string.Empty;
        /// <summary>
        /// Account whose reaffirmation succeeded since the last reset.
        /// </summary>
        private static string reaffirmeePour = string.Empty;
        /// <summary>
        /// Last account seen by CorpsDeReaffirmation; a change clears reaffirmeePour.
        /// </summary>
        private static string dernierCompteHydrate = string.Empty;
        /// <summary>
        /// Pending re-read after a failed toggle: account, original source and the value that was
        /// requested.
        /// </summary>
        private static string relectureCompte = string.Empty;
        private static string relectureSource = string.Empty;
        private static bool relectureValeur;

        /// <summary>
        /// Token kinds from the flat reader; nested objects and arrays are all Structure.
        /// </summary>
        private enum NatureDeJeton { Texte, Nombre, Vrai, Faux, Nul, Structure }

        /// <summary>
        /// valeur holds decoded text for strings and the raw source text for every other kind.
        /// </summary>
        private struct Jeton
        {
            public NatureDeJeton nature;
            public string valeur;
        }

        private static bool TryEntier(Jeton jeton, out int valeur)
        {
            valeur = 0;
            // Accepts only Nombre tokens that int.TryParse can read: "12" and "-3" pass, "1.0",
            // "1e2" and overflowing values fail.
            return jeton.nature == NatureDeJeton.Nombre
                && int.TryParse(jeton.valeur, NumberStyles.Integer, CultureInfo.InvariantCulture, out valeur);
        }

        // Un objet JSON lu au premier niveau ; les valeurs imbriquees sont
        // gardees telles quelles. Une clef en double ou un reste apres
        // l'objet le rendent illisible.
        private static bool TryLireUnObjetPlat(string json, out Dictionary<string, Jeton> champs, out string raison)
        {
            // Defaults to corps-illisible, so every structural failure below returns that unless a
            // more specific reason is set.
            champs = new Dictionary<string, Jeton>(StringComparer.Ordinal);
            raison = "corps-illisible";
            if (string.IsNullOrEmpty(json))
            {
                raison = "corps-absent";
                return false;
            }

            int i = 0;
            // Leading whitespace is allowed, but the first other character must be an opening
            // brace.
            SauterLesBlancs(json, ref i);
            if (i >= json.Length || json[i] != '{')
            {
                return false;
            }
            i++;

            SauterLesBlancs(json, ref i);
            // "{}" is accepted and yields an empty dictionary.
            if (i < json.Length && json[i] == '}')
            {
                i++;
                return FinVide(json, i, ref raison);
            }

            while (true)
            {
                string clef;
                if (!TryLireUnTexte(json, ref i, out clef))
                {
                    return false;
                }
                SauterLesBlancs(json, ref i);
                if (i >= json.Length || json[i] != ':')
                {
                    return false;
                }
                i++;
                SauterLesBlancs(json, ref i);
                Jeton valeur;
                if (!TryLireUneValeur(json, ref i, out valeur))
                {
                    return false;
                }
                // Checked after the value is read, so a repeated key fails even when both values
                // are equal.
                if (champs.ContainsKey(clef))
                {
                    raison = "clef-en-double";
                    return false;
                }
                champs.Add(clef, valeur);

                SauterLesBlancs(json, ref i);
                if (i >= json.Length)
                {
                    return false;
                }
                if (json[i] == ',')
                {
                    // After a comma another key must follow, so a trailing comma such as {"a":1,}
                    // fails when the key is read.
                    i++;
                    SauterLesBlancs(json, ref i);
                    continue;
                }
                if (json[i] == '}')
                {
                    i++;
                    return FinVide(json, i, ref raison);
                }
                return false;
            }
        }

        private static bool FinVide(string json, int i, ref string raison)
        {
            // Only whitespace may follow the closing brace; "{} x" fails with reste-apres-l-objet.
            SauterLesBlancs(json, ref i);
            if (i != json.Length)
            {
                raison = "reste-apres-l-objet";
                return false;
            }
            raison = string.Empty;
            return true;
        }

        private static void SauterLesBlancs(string json, ref int i)
        {
            // Only space, tab, newline and carriage return count as whitespace, as in JSON.
            while (i < json.Length &&
                (json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r'))
            {
                i++;
            }
        }

        private static bool TryLireUneValeur(string json, ref int i, out Jeton jeton)
        {
            jeton = default(Jeton);
            if (i >= json.Length)
            {
                return false;
            }
            // Dispatches on the first character: strings, structures, the three literals, and
            // otherwise a number.
            char c = json[i];
            if (c == '"')
            {
                string texte;
                if (!TryLireUnTexte(json, ref i, out texte))
                {
                    return false;
                }
                jeton = new Jeton { nature = NatureDeJeton.Texte, valeur = texte };
                return true;
            }
            if (c == '{' || c == '[')
            {
                // Nested values are kept as raw text and never parsed further.
                int debut = i;
                if (!SauterUneStructure(json, ref i))
                {
                    return false;
                }
                jeton = new Jeton { nature = NatureDeJeton.Structure, valeur = json.Substring(debut, i - debut) };
                return true;
            }
            if (Litteral(json, ref i, "true"))
            {
                jeton = new Jeton { nature = NatureDeJeton.Vrai, valeur = "true" };
                return true;
            }
            if (Litteral(json, ref i, "false"))
            {
                jeton = new Jeton { nature = NatureDeJeton.Faux, valeur = "false" };
                return true;
            }
            if (Litteral(json, ref i, "null"))
            {
                jeton = new Jeton { nature = NatureDeJeton.Nul, valeur = "null" };
                return true;
            }

            // The scan is permissive: any run of digits, dots, signs and exponent letters with at
            // least one digit becomes a Nombre, and TryEntier does the real validation.
            int debutNombre = i;
            if (i < json.Length && json[i] == '-')
            {
                i++;
            }
            int chiffres = 0;
            while (i < json.Length &&
                ((json[i] >= '0' && json[i] <= '9') || json[i] == '.' ||
                    json[i] == 'e' || json[i] == 'E' || json[i] == '+' || json[i] == '-'))
            {
                if (json[i] >= '0' && json[i] <= '9')
                {
                    chiffres++;
                }
                i++;
            }
            if (chiffres == 0)
            {
                return false;
            }
            jeton = new Jeton { nature = NatureDeJeton.Nombre, valeur = json.Substring(debutNombre, i - debutNombre) };
            return true;
        }

        private static bool Litteral(string json, ref int i, string mot)
        {
            // CompareOrdinal over mot.Length is nonzero when fewer characters remain, so a cut-off
            // "tru" fails.
            if (string.CompareOrdinal(json, i, mot, 0, mot.Length) != 0)
            {
                return false;
            }
            int fin = i + mot.Length;
            // A following letter or digit rejects the match, so "trueX" is not read as true.
            if (fin < json.Length && char.IsLetterOrDigit(json[fin]))
            {
                return false;
            }
            i = fin;
            return true;
        }

        // Lit un texte JSON : les echappements sont decodes, les caracteres
        // bruts de controle sont refuses.
        private static bool TryLireUnTexte(string json, ref int i, out string texte)
        {
            // Starts on the opening quote and ends just past the closing one; an unterminated
            // string fails.
            texte = null;
            if (i >= json.Length || json[i] != '"')
            {
                return false;
            }
            i++;
            StringBuilder retrouve = new StringBuilder();
            while (i < json.Length)
            {
                char c = json[i];
                if (c == '"')
                {
                    i++;
                    texte = retrouve.ToString();
                    return true;
                }
                // A raw control character below 0x20 inside the string fails it.
                if (c < 0x20)
                {
                    return false;
                }
                if (c != '\\')
                {
                    retrouve.Append(c);
                    i++;
                    continue;
                }
                i++;
                if (i >= json.Length)
                {
                    return false;
                }
                char e = json[i];
                switch (e)
                {
                    case '"':  retrouve.Append('"');  break;
                    case '\\': retrouve.Append('\\'); break;
                    case '/':  retrouve.Append('/');  break;
                    case 'b':  retrouve.Append('\b'); break;
                    case 'f':  retrouve.Append('\f'); break;
                    case 'n':  retrouve.Append('\n'); break;
                    case 'r':  retrouve.Append('\r'); break;
                    case 't':  retrouve.Append('\t'); break;
                    case 'u':
                        int point;
                        // Needs four hex digits plus at least one character after them;
                        // int.TryParse with AllowHexSpecifier rejects non-hex digits.
                        if (i + 4 >= json.Length
                            || !int.TryParse(json.Substring(i + 1, 4), NumberStyles.AllowHexSpecifier,
                                CultureInfo.InvariantCulture, out point))
                        {
                            return false;
                        }
                        // Each escape becomes one UTF-16 unit, so a surrogate pair arrives as two
                        // escapes appended one after another.
                        retrouve.Append((char)point);
                        i += 4;
                        break;
                    default:
                        return false;
                }
                i++;
            }
            return false;
        }

        private static bool SauterUneStructure(string json, ref int i)
        {
            // Counts depth across any opener or closer; strings are consumed whole, so braces
            // inside them do not count.
            int profondeur = 0;
            while (i < json.Length)
            {
                char c = json[i];
                if (c == '"')
                {
                    string texte;
                    if (!TryLireUnTexte(json, ref i, out texte))
                    {
                        return false;
                    }
                    continue;
                }
                if (c == '{' || c == '[')
                {
                    profondeur++;
                }
                else if (c == '}' || c == ']')
                {
                    // Reaching depth 0 ends the structure just past the closer; the check below
                    // catches a stray closer.
                    profondeur--;
                    if (profondeur == 0)
                    {
                        i++;
                        return true;
                    }
                    if (profondeur < 0)
                    {
                        return false;
                    }
                }
                i++;
            }
            return false;
        }

        // Banc de tests : remet l'etat en memoire du processus a zero.
        public static void ResetForTests()
        {
            // Resets every static field to its starting value, the same values the field
            // declarations give.
            compteLu = string.Empty;
            preferenceLue = default(Preference);
            ecritureEnVol = false;
            valeurDemandee = false;
            reaffirmeePour = string.Empty;
            dernierCompteHydrate = string.Empty;
            relectureCompte = string.Empty;
            relectureSource = string.Empty;
            relectureValeur = false;
        }
    }
}
