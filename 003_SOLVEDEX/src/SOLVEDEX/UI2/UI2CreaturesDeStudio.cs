using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les creatures que le compte a faites dans Studio, tenues telles
    /// que LE SERVEUR les donne (GET /studio/creatures).
    /// 
    /// La liste est relue quand la revision annoncee par les capacites
    /// (<c>studio_creatures_revision</c>) differe de la revision tenue,
    /// ou apres un intervalle si la lecture precedente a echoue. Rien
    /// n'est invente cote client : le serveur donne les noms, la route
    /// et l'empreinte du paquet.
    /// </summary>
    public static class UI2CreaturesDeStudio
    {
        public const string Tag = "UI2_CREATURES_DE_STUDIO";
        public const string Route = "/studio/creatures";
        public const int VersionDeSchema = 1;

        /// <summary>
        /// La borne de l'etiquette « neuf » : 14 jours.
        /// </summary>
        public const double JoursDeNouveaute = 14.0;

        /// <summary>
        /// Le nombre maximal de creatures lues dans une reponse ; les
        /// suivantes sont ecartees et comptees.
        /// </summary>
        public const int MaximumDeCreatures = 256;

        /// <summary>
        /// Les creatures connues depuis le lancement, tenues plus
        /// longtemps que la liste servie. Quand la table passe ce
        /// plafond on la vide au prochain service — jamais de table
        /// illimitee.
        /// </summary>
        public const int MaximumDeNomsConnus = 1024;

        /// <summary>
        /// Le temps laisse depuis la derniere tentative avant de
        /// redemander, tant que la liste n'est pas revenue.
        /// </summary>
        public const float DelaiDeRepriseSecondes = 30.0f;

        // Les motifs de relecture de la liste (« studio_creatures_revision »
        // annoncee) et leurs raisons de journal.
        public const string ChampDeRevision = "studio_creatures_revision";
        public const string RaisonRevisionAnnoncee = "revision-annoncee";
        public const string RaisonListeJamaisLue = "liste-jamais-lue";
        public const string RaisonLectureEnEchec = "lecture-en-echec";

        /// <summary>
        /// Retry-After tel que le serveur l'ecrit, lu par
        /// <see cref="Recevoir"/>. Borne a une heure : un Retry-After de
        /// deux jours ne doit pas retenir une reprise aussi longtemps.
        /// </summary>
        public const int RetryAfterMaximumSecondes = 3600;

        private static bool recue;
        private static int echecsDeSuite;
        /// <summary>
        /// pasAvant is the time before which Retry-After forbids a re-read; 0 means no limit.
        /// </summary>
        private static float pasAvant;
        private const string ChampDesCreatures = "creatures";

        /// <summary>
        /// Les attentes avant chaque reprise apres un echec ; au-dela,
        /// la relecture attend les capacites.
        /// </summary>
        public static readonly float[] CadenceDesReprisesSecondes = { 5.0f, 15.0f, 60.0f };

        public static float Temps => Time.realtimeSinceStartup;

        /// <summary>
        /// liste is the latest served list in server order, and servies holds the same ids for
        /// lookup. connues also keeps creatures that are no longer served.
        /// </summary>
        private static readonly List<Creature> liste = new List<Creature>();
        private static readonly HashSet<string> servies = new HashSet<string>(StringComparer.Ordinal);

        // Toutes les creatures que le serveur a donnees depuis le
        // lancement, au-dela de la liste recente.
        private static readonly Dictionary<string, Creature> connues =
            new Dictionary<string, Creature>(StringComparer.Ordinal);

        private static string revisionTenue = string.Empty;
        private static string revisionAnnoncee = string.Empty;
        /// <summary>
        /// This starts far in the past so the 30 s delay in DeciderLaRelecture never holds back the
        /// first check.
        /// </summary>
        private static float derniereTentative = -1000.0f;
        /// <summary>
        /// A negative value means no retry is armed.
        /// </summary>
        private static float repriseA = -1.0f;

        /// <summary>
        /// La forme qui designe une creature de Studio : chr_ puis
        /// trente-deux hex minuscules, un UUID de version 5.
        /// </summary>
        public static bool EstDeLaFormeStudio(string identifiant)
        {
            // The full form is "chr_" plus 32 hex characters, 36 in all; any uppercase hex
            // character is refused.
            if (identifiant == null || identifiant.Length != 36
                || !identifiant.StartsWith("chr_", StringComparison.Ordinal))
            {
                return false;
            }
            for (int i = 4; i < 36; i++)
            {
                char caractere = identifiant[i];
                if ((caractere < '0' || caractere > '9') && (caractere < 'a' || caractere > 'f'))
                {
                    return false;
                }
            }
            // Index 16 is the UUID version digit, the 13th hex character after "chr_", and it must
            // be 5. Index 20 is the variant digit, the 17th hex character, and it must be 8, 9, a
            // or b.
            char voyelle = identifiant[20];
            return identifiant[16] == '5' && (voyelle == '8' || voyelle == '9' || voyelle == 'a' || voyelle == 'b');
        }

        /// <summary>Vrai des que la liste a ete servie au moins une fois.</summary>
        public static bool Recue => recue;

        /// <summary>La revision de contenu telle que le serveur l'a donnee.</summary>
        public static string RevisionTenue => revisionTenue;

        /// <summary>
        /// La revision annoncee par les dernieres capacites relues
        /// ("studio_creatures_revision") — vide tant qu'aucune lecture
        /// n'a reussi depuis le lancement.
        /// </summary>
        public static string RevisionAnnoncee => revisionAnnoncee;

        /// <summary>Les creatures du compte, dans l'ordre que le serveur a donne.</summary>
        public static IList<Creature> Liste => liste.AsReadOnly();

        /// <summary>
        /// Celle-la est-elle dans la derniere liste servie ?
        /// </summary>
        public static bool EstServie(string identifiant)
        {
            return !string.IsNullOrEmpty(identifiant) && servies.Contains(identifiant);
        }

        public static bool EstConnue(string identifiant)
        {
            return !string.IsNullOrEmpty(identifiant) && connues.ContainsKey(identifiant);
        }

        public static bool TryTrouver(string identifiant, out Creature creature)
        {
            creature = default;
            return !string.IsNullOrEmpty(identifiant) && connues.TryGetValue(identifiant, out creature);
        }

        /// <summary>
        /// Le paquet de cette creature telle que le serveur l'a donnee
        /// (pas seulement dans la liste recente) — vide pour une
        /// creature jamais servie.
        /// </summary>
        public static UI2Loadout.PersonnageGenere Personnage(string identifiant)
        {
            return TryTrouver(identifiant, out Creature creature) ? creature.Paquet : default;
        }

        /// <summary>L'empreinte SHA-256 du paquet telle que le serveur l'a donnee ; vide si inconnue.</summary>
        public static string ShaServi(string identifiant)
        {
            return TryTrouver(identifiant, out Creature creature) ? (creature.packageSha256 ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// Le nom d'affichage TEL QUE LE SERVEUR LE DONNE — rien
        /// d'invente cote client. Francais si la langue de l'appareil
        /// l'est, l'autre nom a defaut. Vide pour une creature que le
        /// serveur n'a jamais donnee.
        /// </summary>
        public static string NomServi(string identifiant)
        {
            return TryTrouver(identifiant, out Creature creature)
                ? NomDansLaLangue(creature, UI2Strings.CurrentLanguageIsFrench())
                : string.Empty;
        }

        /// <summary>
        /// Le choix de langue d'un nom servi — une fonction pure.
        /// </summary>
        public static string NomDansLaLangue(Creature creature, bool francais)
        {
            string nom = francais ? creature.nomFr : creature.nomEn;
            // An empty name in the chosen language falls back to the other one, and the result is
            // never null.
            if (string.IsNullOrEmpty(nom))
            {
                nom = francais ? creature.nomEn : creature.nomFr;
            }
            return nom ?? string.Empty;
        }

        /// <summary>
        /// Le nom tel que les ecrans l'affichent : le nom servi, sinon
        /// un tiret.
        /// </summary>
        public static string NomAAfficher(string identifiant)
        {
            string connu = NomServi(identifiant);
            if (connu.Length > 0)
            {
                return connu;
            }
            return "—";
        }

        /// <summary>
        /// Cette creature porte-t-elle l'etiquette « neuf » maintenant :
        /// date presente et dans les <see cref="JoursDeNouveaute"/>.
        /// Une date de plus d'un jour dans le futur n'est pas « neuve ».
        /// </summary>
        public static bool EstNouvelle(Creature creature, DateTime maintenantUtc)
        {
            if (!creature.datee)
            {
                return false;
            }
            TimeSpan age = maintenantUtc - creature.ajouteeLe;
            // Both bounds are exclusive. A creature aged 13.9 days is new, one aged exactly 14
            // days is not, and a date up to one day in the future still counts as new.
            return age.TotalDays < JoursDeNouveaute && age.TotalDays > -1.0;
        }

        public static DateTime MaintenantUtc => DateTime.UtcNow;

        /// <summary>
        /// Les creatures du compte telles que le serveur les a servies,
        /// vide tant que rien n'a ete servi. Hors ligne, vide aussi.
        /// </summary>
        public static List<Creature> Possedees()
        {
            List<Creature> reponse = new List<Creature>(liste.Count);
            // Offline this returns an empty list, although the held list is kept.
            if (!UI2Stubs.BackendEnLigne)
            {
                return reponse;
            }
            reponse.AddRange(liste);
            return reponse;
        }

        /// <summary>
        /// La creature de Studio selectionnee par le compte, tant que la
        /// liste n'a pas ete recue ; vide sinon.
        /// </summary>
        public static string SelectionAuPont()
        {
            if (recue)
            {
                return string.Empty;
            }
            UI2BackendSnapshot tenue = UI2Stubs.BackendSnapshot;
            if (tenue == null || !tenue.IsOnline)
            {
                return string.Empty;
            }
            // Only a Studio-form id that is not in the base roster is returned.
            string brute = (tenue.SelectedCreature ?? string.Empty).Trim();
            // Une creature du roster de base n'est pas une creature de Studio.
            bool baseUnity = SolvedexRosterDeBaseUnity.TrySlug(brute, out _);
            return !baseUnity && EstDeLaFormeStudio(brute) ? brute : string.Empty;
        }

        /// <summary>
        /// Lit une reponse du catalogue. Une forme abimee est refusee et
        /// la liste tenue reste en place.
        /// </summary>
        public static bool TryLire(string corps, out List<Creature> creatures, out string revision, out string raison, out int ecartees)
        {
            creatures = new List<Creature>();
            revision = string.Empty;
            raison = string.Empty;
            ecartees = 0;

            if (string.IsNullOrEmpty(corps) || corps.Trim().Length == 0)
            {
                raison = "corps-absent";
                return false;
            }

            ReponseJson reponse;
            try
            {
                reponse = JsonUtility.FromJson<ReponseJson>(corps);
            }
            catch (Exception)
            {
                raison = "json-illisible";
                return false;
            }
            if (reponse == null)
            {
                raison = "json-illisible";
                return false;
            }

            if (reponse.schema_version != VersionDeSchema)
            {
                raison = "schema=" + reponse.schema_version.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            string revisionLue = (reponse.revision ?? string.Empty).Trim();
            if (!RevisionBienFormee(revisionLue))
            {
                raison = "revision-hors-grammaire";
                return false;
            }
            // Une reponse sans le tableau des creatures au premier niveau
            // est hors contrat.
            if (!PorteUnTableau(corps, ChampDesCreatures))
            {
                raison = "creatures-hors-contrat";
                return false;
            }

            revision = revisionLue;
            // A body whose top-level array is empty still succeeds with a valid revision and no
            // creatures; Poser then clears the held list.
            if (reponse.creatures == null)
            {
                return true;
            }
            // Une entree qui redit un identifiant deja lu est ecartee.
            HashSet<string> vu = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < reponse.creatures.Length; i++)
            {
                // The cap counts kept creatures, not entries read. With 300 entries of which 10
                // are refused, the 256th kept entry is at index 265, and the remaining 34 are
                // added to ecartees.
                if (creatures.Count >= MaximumDeCreatures)
                {
                    // Le reste de la reponse est ignore et compte pour le journal.
                    ecartees += reponse.creatures.Length - i;
                    Debug.LogWarning("[BBBUI2] UI2_CREATURES_DE_STUDIO_BORNE_ATTEINTE servies=" + reponse.creatures.Length
                        + " lues=" + MaximumDeCreatures + " consequence=reste-ignore");
                    break;
                }
                if (!TryLireUne(reponse.creatures[i], out Creature creature, out string refus))
                {
                    ecartees++;
                    Debug.LogWarning("[BBBUI2] UI2_CREATURES_DE_STUDIO_ECARTEE rang=" + i
                        + " id=" + UI2ModesDeJeu.TexteBrut(
                            reponse.creatures[i] == null ? "(nul)" : (reponse.creatures[i].id ?? "(vide)").Trim())
                        + " raison=" + (string.IsNullOrEmpty(refus) ? "doublon" : refus) + " consequence=creature-non-listee");
                    continue;
                }
                if (!vu.Add(creature.id))
                {
                    ecartees++;
                    Debug.LogWarning("[BBBUI2] UI2_CREATURES_DE_STUDIO_ECARTEE rang=" + i
                        + " id=" + UI2ModesDeJeu.TexteBrut(reponse.creatures[i].id.Trim())
                        + " raison=doublon consequence=creature-non-listee");
                    continue;
                }
                // Une creature du roster de base n'est jamais une creature de Studio.
                if (SolvedexRosterDeBaseUnity.TrySlug(creature.id, out _))
                {
                    continue;
                }
                creatures.Add(creature);
            }
            return true;
        }

        /// <summary>
        /// Cherche un champ TABLEAU au premier niveau de l'objet :
        /// JsonUtility accepterait un champ du meme nom plus bas ou
        /// absent. Chaines, objets et tableaux imbriques sont sautes.
        /// </summary>
        public static bool PorteUnTableau(string corps, string nom)
        {
            if (string.IsNullOrEmpty(corps) || string.IsNullOrEmpty(nom))
            {
                return false;
            }
            // This is a minimal scanner. It only follows object and array nesting and string
            // boundaries, and it does not validate the JSON.
            int i = ApresLesBlancs(corps, 0);
            if (i >= corps.Length || corps[i] != '{')
            {
                return false;
            }
            i++;
            bool tableau = false;
            while (true)
            {
                i = ApresLesBlancs(corps, i);
                if (i >= corps.Length)
                {
                    return false;
                }
                // The array must belong to the top-level object. A nested key with the same name
                // never sets this flag, because nested values are skipped whole.
                if (corps[i] == '}')
                {
                    return tableau;
                }
                if (corps[i] == ',')
                {
                    i++;
                    continue;
                }
                if (corps[i] != '"')
                {
                    return false;
                }
                int fin = FinDeChaine(corps, i);
                if (fin < 0)
                {
                    return false;
                }
                // The key is compared raw, so a key that uses escapes to spell the name does not
                // match.
                bool champ = fin - i - 1 == nom.Length
                    && string.CompareOrdinal(corps, i + 1, nom, 0, nom.Length) == 0;
                i = ApresLesBlancs(corps, fin + 1);
                if (i >= corps.Length || corps[i] != ':')
                {
                    return false;
                }
                i = ApresLesBlancs(corps, i + 1);
                if (i >= corps.Length)
                {
                    return false;
                }
                if (champ)
                {
                    // A "creatures" key whose value is null or an object fails the whole check
                    // immediately.
                    if (corps[i] != '[')
                    {
                        return false;
                    }
                    tableau = true;
                }
                i = ApresLaValeur(corps, i);
                if (i < 0)
                {
                    return false;
                }
            }
        }

        private static int ApresLesBlancs(string texte, int i)
        {
            while (i < texte.Length && char.IsWhiteSpace(texte[i]))
            {
                i++;
            }
            return i;
        }

        /// <summary>
        /// L'index du guillemet fermant de la chaîne qui ouvre a
        /// <paramref name="i"/>, ou -1 (les échappements sont sautés).
        /// </summary>
        private static int FinDeChaine(string texte, int i)
        {
            for (int j = i + 1; j < texte.Length; j++)
            {
                // A backslash skips the next character, so an escaped quote does not close the
                // string.
                if (texte[j] == '\\')
                {
                    j++;
                    continue;
                }
                if (texte[j] == '"')
                {
                    return j;
                }
            }
            return -1;
        }

        /// <summary>
        /// L'index juste après la valeur qui commence à
        /// <paramref name="i"/>, ou -1.
        /// </summary>
        private static int ApresLaValeur(string texte, int i)
        {
            char quoi = texte[i];
            if (quoi == '"')
            {
                int fin = FinDeChaine(texte, i);
                return fin >= 0 ? fin + 1 : -1;
            }
            if (quoi == '{' || quoi == '[')
            {
                int profondeur = 0;
                for (int j = i; j < texte.Length; j++)
                {
                    char ici = texte[j];
                    // Strings are jumped over whole, so braces or brackets inside them do not
                    // change the depth.
                    if (ici == '"')
                    {
                        j = FinDeChaine(texte, j);
                        if (j < 0)
                        {
                            return -1;
                        }
                        continue;
                    }
                    if (ici == '{' || ici == '[')
                    {
                        profondeur++;
                    }
                    else if (ici == '}' || ici == ']')
                    {
                        profondeur--;
                        if (profondeur == 0)
                        {
                            return j + 1;
                        }
                    }
                }
                return -1;
            }
            // A scalar (number, true, false, null) runs up to the next comma or closing brace; the
            // main loop then handles that delimiter.
            int virgule = i;
            while (virgule < texte.Length && texte[virgule] != ',' && texte[virgule] != '}')
            {
                virgule++;
            }
            return virgule;
        }

        /// <summary>
        /// Le contrat d'une entree : identifiant de Studio, route de
        /// paquet attendue, empreinte SHA-256 en hex minuscules et au
        /// moins un nom recevable.
        /// </summary>
        private static bool TryLireUne(CreatureJson brute, out Creature creature, out string raison)
        {
            creature = default;
            raison = string.Empty;
            if (brute == null)
            {
                raison = "element-nul";
                return false;
            }
            // Each string is trimmed before it is checked, and the stored values are the trimmed
            // forms.
            string id = (brute.id ?? string.Empty).Trim();
            if (!EstDeLaFormeStudio(id))
            {
                raison = "identifiant-hors-grammaire";
                return false;
            }
            string paquet = (brute.package_url ?? string.Empty).Trim();
            // The package route must exactly match the one derived from the id, so the server
            // cannot point a creature at any other path.
            if (!string.Equals(paquet, UI2Loadout.RouteDePaquetAttendue(id), StringComparison.Ordinal))
            {
                raison = "route-hors-contrat";
                return false;
            }
            string sha = (brute.package_sha256 ?? string.Empty).Trim();
            if (!ShaBienFormee(sha))
            {
                raison = "empreinte-hors-grammaire";
                return false;
            }
            string nomFr = UI2CreationsServies.NomServiRecevable(brute.names != null ? brute.names.fr : null);
            string nomEn = UI2CreationsServies.NomServiRecevable(brute.names != null ? brute.names.en : null);
            if (nomFr.Length == 0 && nomEn.Length == 0)
            {
                // Une creature sans aucun nom servi n'a rien pour nommer sa case.
                raison = "noms-absents";
                return false;
            }
            string slug = (brute.slug ?? string.Empty).Trim();
            // A missing or unreadable date does not reject the entry. It only sets datee to false,
            // which means the creature is never shown as new.
            bool datee = TryLireLaDate(brute.added_at, out DateTime utc);
            // Une taille hors plafond vaut 0 = inconnue.
            long octets = brute.package_bytes > 0L && brute.package_bytes <= 67108864L ? brute.package_bytes : 0L;
            creature = new Creature
            {
                id = id,
                slug = slug.Length <= 64 ? slug : slug.Substring(0, 64),
                nomFr = nomFr,
                nomEn = nomEn,
                packageUrl = paquet,
                packageSha256 = sha,
                ajouteeLe = utc,
                datee = datee,
                octetsDuPaquet = octets,
            };
            return true;
        }

        /// <summary>
        /// Une date du contrat, lue en heure absolue : decalage et
        /// decimales toleres, UTC suppose sans decalage.
        /// </summary>
        public static bool TryLireLaDate(string valeur, out DateTime utc)
        {
            utc = default;
            string brute = (valeur ?? string.Empty).Trim();
            if (brute.Length == 0)
            {
                return false;
            }
            // AssumeUniversal treats a date without an offset as UTC. With an offset,
            // AdjustToUniversal converts it, so "2024-01-01T02:00:00+02:00" becomes midnight UTC.
            if (!DateTimeOffset.TryParse(
                brute,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out DateTimeOffset instant))
            {
                return false;
            }
            utc = instant.UtcDateTime;
            return true;
        }

        /// <summary>
        /// Un identifiant de revision : seize hex minuscules.
        /// </summary>
        public static bool RevisionBienFormee(string revision)
        {
            return HexMinuscules(revision, 16);
        }

        private static bool ShaBienFormee(string sha)
        {
            return HexMinuscules(sha, 64);
        }

        private static bool HexMinuscules(string valeur, int longueur)
        {
            if (valeur == null || valeur.Length != longueur)
            {
                return false;
            }
            for (int i = 0; i < valeur.Length; i++)
            {
                char caractere = valeur[i];
                if ((caractere < '0' || caractere > '9') && (caractere < 'a' || caractere > 'f'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// La reponse de la route. Un 404 vaut une liste vide ; un echec
        /// garde la liste tenue et arme la prochaine reprise.
        /// <paramref name="retryAfterSecondes"/> vient des entetes du
        /// serveur : il n'allonge la prochaine attente que s'il depasse
        /// la cadence.
        /// </summary>
        public static bool Recevoir(bool aboutie, long statut, string corps, string source, int retryAfterSecondes = 0)
        {
            // The attempt time is recorded before anything else, on success and failure alike;
            // DeciderLaRelecture measures DelaiDeRepriseSecondes from it.
            NoterUneTentative();

            // A 404 is treated as a served empty list with an empty revision. It clears the
            // failure count instead of arming a retry.
            if (!aboutie && statut == 404)
            {
                // Un compte sans creation n'est pas une panne.
                Debug.Log("[BBBUI2] UI2_CREATURES_DE_STUDIO source=" + (source ?? "(inconnue)") + " lecture=route-absente statut=404"
                    + " consequence=aucune-creature-de-studio");
                return Poser(new List<Creature>(), string.Empty, source);
            }

            if (!aboutie)
            {
                string reprise = NoterUnEchec(retryAfterSecondes);
                Debug.LogWarning("[BBBUI2] UI2_CREATURES_DE_STUDIO source=" + (source ?? "(inconnue)") + " lecture=refusee statut=" + statut
                    + " tenues=" + liste.Count + " echecs=" + echecsDeSuite + " reprise=" + reprise
                    + " consequence=liste-tenue-gardee");
                return false;
            }
            if (!TryLire(corps, out List<Creature> serveur, out string revision, out string raison, out int ecartees))
            {
                // A readable but invalid body ignores Retry-After and uses only the fixed cadence.
                string reprise = NoterUnEchec(0);
                Debug.LogWarning("[BBBUI2] UI2_CREATURES_DE_STUDIO source=" + (source ?? "(inconnue)") + " lecture=illisible raison=" + raison
                    + " tenues=" + liste.Count + " echecs=" + echecsDeSuite + " reprise=" + reprise
                    + " consequence=liste-tenue-gardee");
                return false;
            }
            return Poser(serveur, revision, source, ecartees);
        }

        private static string NoterUnEchec(int retryAfterSecondes)
        {
            float instant = Temps;
            // Retry-After is clamped to 0..3600. A positive value also sets pasAvant, before which
            // neither a revision change nor a periodic check may re-read.
            int attente = Mathf.Clamp(retryAfterSecondes, 0, RetryAfterMaximumSecondes);
            pasAvant = attente > 0 ? instant + attente : 0.0f;
            // The index is taken before the increment, so the first failure uses 5 s, the second
            // 15 s and the third 60 s. From the fourth on, no retry is armed and only a later
            // capabilities read can trigger one.
            int indice = echecsDeSuite;
            echecsDeSuite++;
            if (indice >= CadenceDesReprisesSecondes.Length)
            {
                repriseA = -1.0f;
                return "aux-capacites";
            }
            // The wait is the longer of the cadence step and Retry-After. For example, a second
            // failure with Retry-After 40 waits 40 s, and a first failure with Retry-After 2 waits
            // 5 s.
            float pas = Mathf.Max(CadenceDesReprisesSecondes[indice], attente);
            repriseA = instant + pas;
            // The returned text is for the log only, such as "15s" or "aux-capacites".
            return pas.ToString("0", CultureInfo.InvariantCulture) + "s";
        }

        private static void OublierLesEchecs()
        {
            echecsDeSuite = 0;
            repriseA = -1.0f;
            pasAvant = 0.0f;
        }

        public static int EchecsDeSuite => echecsDeSuite;
        public static bool RepriseArmee => repriseA >= 0.0f;

        /// <summary>Secondes avant la reprise : negatif sans reprise armee.</summary>
        public static float SecondesAvantLaReprise => repriseA < 0.0f ? -1.0f : Mathf.Max(0.0f, repriseA - Temps);

        public struct ContexteDeReprise
        {
            public bool sessionVivante;
            public bool lectureEnVol;
            public bool partieEnCours;
        }

        /// <summary>
        /// Quand redemander : seulement si une reprise est armee et
        /// echue, la session vivante, aucune lecture en vol et aucune
        /// partie en cours.
        /// </summary>
        public static bool DoitReprendre(ContexteDeReprise contexte)
        {
            // With no retry armed, repriseA is -1 and this method always answers false. Re-reading
            // then depends on DeciderLaRelecture.
            if (repriseA >= 0.0f)
            {
                return Temps >= repriseA
                    && contexte.sessionVivante
                    && !contexte.lectureEnVol
                    && !contexte.partieEnCours;
            }
            return false;
        }

        /// <summary>
        /// Remplace la liste et efface la cadence de reprise. Rien n'est
        /// signale si le contenu n'a pas change ; les paquets sont
        /// prepares dans les deux cas.
        /// </summary>
        public static bool Poser(IList<Creature> creatures, string revision, string source, int ecartees = 0)
        {
            bool premiereLecture = !recue;
            // La selection du compte est lue avant que la liste soit
            // marquee recue.
            bool selectionServie = premiereLecture && SelectionAuPont().Length > 0;
            recue = true;
            OublierLesEchecs();
            // On the first read there is nothing to compare against. A change is signalled if the
            // account has a Studio selection or the list is non-empty, so an empty first list with
            // no selection goes silent.
            bool contenuNetment = premiereLecture
                ? selectionServie || (creatures != null && creatures.Count > 0)
                : !MemeContenu(creatures);
            // The revision is updated even when the content is unchanged, so a new revision
            // carrying the same creatures is still recorded.
            revisionTenue = revision ?? string.Empty;
            if (!contenuNetment)
            {
                Debug.Log("[BBBUI2] UI2_CREATURES_DE_STUDIO source=" + (source ?? "(inconnue)") + " revision=" + revisionTenue
                    + " creatures=" + liste.Count + " ecartees=" + ecartees + " changement=0");
                // Packages are prepared even when nothing changed. NoterLaListe gets null here,
                // meaning nothing needs revalidation.
                PreparerLesPaquets();
                UI2PrechauffageDeStudio.NoterLaListe(null, source);
                return false;
            }

            // Seules les creatures nouvelles ou dont l'empreinte a change
            // sont a revalider.
            List<string> aRevalider = null;
            // This comparison runs against the old list before line 760 clears it. On the first
            // read aRevalider stays null even though every creature is new.
            for (int i = 0; !premiereLecture && creatures != null && i < creatures.Count; i++)
            {
                bool dejaSert = false;
                for (int j = 0; j < liste.Count; j++)
                {
                    if (string.Equals(liste[j].id, creatures[i].id, StringComparison.Ordinal))
                    {
                        dejaSert = string.Equals(
                            liste[j].packageSha256,
                            creatures[i].packageSha256,
                            StringComparison.Ordinal);
                        break;
                    }
                }
                if (!dejaSert)
                {
                    (aRevalider ??= new List<string>()).Add(creatures[i].id);
                }
            }
            liste.Clear();
            servies.Clear();
            // The clear happens before the refill, so the directory always keeps at least the list
            // just served. It can therefore hold up to 1024 entries plus the new list before the
            // next clear.
            if (connues.Count > MaximumDeNomsConnus)
            {
                // Les creatures connues s'empilent au-dela de la liste
                // recente, mais jamais sans fin. Le repertoire se refait
                // du prochain service.
                connues.Clear();
            }
            for (int i = 0; creatures != null && i < creatures.Count; i++)
            {
                liste.Add(creatures[i]);
                servies.Add(creatures[i].id);
                // Indexing by id overwrites the entry, so a creature served again replaces its
                // older copy in connues.
                connues[creatures[i].id] = creatures[i];
            }
            Debug.Log("[BBBUI2] UI2_CREATURES_DE_STUDIO source=" + (source ?? "(inconnue)") + " revision=" + revisionTenue
                + " creatures=" + liste.Count + " ecartees=" + ecartees + " changement=1 consequence=roster-repeint");
            UI2BackendSnapshot tenue = UI2Stubs.BackendSnapshot;
            if (tenue != null && tenue.IsOnline && !string.IsNullOrEmpty(tenue.AccountId))
            {
                // La selection du compte peut designer une creature qui
                // vient d'etre servie.
                UI2Cosmetiques.AppliquerSelectionDuCompte(tenue.AccountId, tenue.SelectedCreature);
            }

            UI2Cosmetiques.SignalerLesCreaturesDeStudio("revision-" + (revisionTenue.Length > 0 ? revisionTenue : "(aucune)"));
            PreparerLesPaquets();
            UI2PrechauffageDeStudio.NoterLaListe(aRevalider, source);
            return true;
        }

        /// <summary>
        /// Epingle les empreintes servies, puis reprend du disque les
        /// paquets de la liste. Un echec est journalise, jamais propage.
        /// </summary>
        private static void PreparerLesPaquets()
        {
            List<UI2Loadout.PersonnageGenere> paquets = new List<UI2Loadout.PersonnageGenere>(liste.Count);
            List<KeyValuePair<string, string>> epingles = new List<KeyValuePair<string, string>>(liste.Count);
            for (int i = 0; i < liste.Count; i++)
            {
                paquets.Add(liste[i].Paquet);
                epingles.Add(new KeyValuePair<string, string>(liste[i].id, liste[i].packageSha256));
            }
            try
            {
                // Pinning is skipped outside play mode unless a root is forced, while reading
                // packages from disk always runs.
                if (Application.isPlaying || UI2PaquetsDePersonnage.RacineForcee)
                {
                    UI2PaquetsDePersonnage.EpinglerLeStudio(epingles);
                }
                UI2PaquetsDePersonnage.ReprendreLesPaquetsDuDisque(paquets);
            }
            catch (Exception echec)
            {
                Debug.LogWarning("[BBBUI2] UI2_CREATURES_DE_STUDIO preparation-des-paquets=echec raison="
                    + echec.GetType().Name);
            }
        }

        /// <summary>
        /// The comparison depends on order, so the same creatures in another order count as a
        /// change. The slug, route and size are not compared.
        /// </summary>
        private static bool MemeContenu(IList<Creature> creatures)
        {
            int total = creatures?.Count ?? 0;
            if (total != liste.Count)
            {
                return false;
            }
            for (int i = 0; i < total; i++)
            {
                Creature deja = liste[i];
                Creature nouveau = creatures[i];
                if (!string.Equals(deja.id, nouveau.id, StringComparison.Ordinal)
                    || !string.Equals(deja.nomFr, nouveau.nomFr, StringComparison.Ordinal)
                    || !string.Equals(deja.nomEn, nouveau.nomEn, StringComparison.Ordinal)
                    || !string.Equals(deja.packageSha256, nouveau.packageSha256, StringComparison.Ordinal)
                    || deja.datee != nouveau.datee || deja.ajouteeLe != nouveau.ajouteeLe)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Lit dans les capacites le champ <c>studio_creatures_revision</c>
        /// et, s'il le faut, demande au client une relecture de la liste.
        /// </summary>
        public static bool NoterLesCapacites(string corpsCapacites, string source)
        {
            string raison = DeciderLaRelecture(corpsCapacites);
            if (raison == null)
            {
                return false;
            }
            UI2BackendClient client = UI2BackendClient.Courant;
            bool cordees = client != null && client.RelireLesCreaturesDeStudio(raison);
            if (cordees)
            {
                Debug.Log("[BBBUI2] UI2_CREATURES_DE_STUDIO relecture=demandee raison=" + raison
                    + " source=" + (source ?? "(inconnue)") + " annoncee=" + revisionAnnoncee
                    + " tenue=" + revisionTenue);
            }
            return cordees;
        }

        /// <summary>
        /// Decide d'une relecture, sans la lancer : une revision annoncee
        /// qui change (hors premiere annonce et hors attente imposee par
        /// Retry-After), ou une liste jamais lue ou en echec apres
        /// <see cref="DelaiDeRepriseSecondes"/> sans reprise armee.
        /// Rend la raison, ou null.
        /// </summary>
        public static string DeciderLaRelecture(string corpsCapacites)
        {
            string annoncee = LireLaRevisionAnnoncee(corpsCapacites);
            bool premiere = revisionAnnoncee.Length == 0;
            // "allonge" here means the announced revision differs from the one already noted. An
            // absent or malformed announcement reads as empty and never counts as a change.
            bool allonge = annoncee.Length > 0
                && !string.Equals(annoncee, revisionAnnoncee, StringComparison.Ordinal);
            // The announced revision is kept before deciding, so an announcement delayed by
            // Retry-After is not reported a second time as a change.
            if (annoncee.Length > 0)
            {
                revisionAnnoncee = annoncee;
            }
            float instant = Temps;
            // The very first announcement since launch does not trigger a re-read for a change,
            // and neither does one before the list has been received. The branch below covers both
            // cases.
            if (allonge && !premiere && recue)
            {
                if (instant < pasAvant)
                {
                    // Le serveur a demande d'attendre : la reprise est
                    // armee a la fin de l'attente.
                    if (repriseA < 0.0f)
                    {
                        repriseA = pasAvant;
                    }
                    return null;
                }
                return RaisonRevisionAnnoncee;
            }
            if (!recue || echecsDeSuite > 0)
            {
                // The periodic check runs only when no retry is armed, once the Retry-After wait
                // has passed and 30 s after the last attempt. Because derniereTentative starts at
                // -1000, the first check passes immediately.
                if (repriseA < 0.0f && instant >= pasAvant && instant - derniereTentative >= DelaiDeRepriseSecondes)
                {
                    if (!recue)
                    {
                        return RaisonListeJamaisLue;
                    }
                    return RaisonLectureEnEchec;
                }
            }
            return null;
        }

        /// <summary>
        /// Note la revision annoncee par une hydratation et l'instant de
        /// la tentative.
        /// </summary>
        public static void NoterUneHydratation(string corpsCapacites)
        {
            string annoncee = LireLaRevisionAnnoncee(corpsCapacites);
            if (annoncee.Length > 0)
            {
                revisionAnnoncee = annoncee;
            }
            derniereTentative = Temps;
        }

        public static string LireLaRevisionAnnoncee(string corpsCapacites)
        {
            // The quick text search avoids a parse when the field is missing. A malformed value is
            // treated as absent.
            if (string.IsNullOrEmpty(corpsCapacites) || corpsCapacites.IndexOf(ChampDeRevision, StringComparison.Ordinal) < 0)
            {
                return string.Empty;
            }
            try
            {
                CapacitesJson lues = JsonUtility.FromJson<CapacitesJson>(corpsCapacites);
                string valeur = (lues?.studio_creatures_revision ?? string.Empty).Trim();
                return RevisionBienFormee(valeur) ? valeur : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Note l'instant d'une tentative de lecture.
        /// </summary>
        public static void NoterUneTentative()
        {
            derniereTentative = Temps;
        }

        // --- Contrat en C# ---

        [Serializable]
        private sealed class ReponseJson
        {
            public int schema_version;
            public string revision;
            public CreatureJson[] creatures;
        }

        [Serializable]
        private sealed class CreatureJson
        {
            public string id;
            public string slug;
            public NomsJson names;
            public string package_url;
            public string package_sha256;
            public string added_at;
            public long package_bytes;
        }

        [Serializable]
        private sealed class NomsJson
        {
            public string fr;
            public string en;
        }

        /// <summary>
        /// Le seul champ lu des capacites : la revision du catalogue.
        /// </summary>
        [Serializable]
        private sealed class CapacitesJson
        {
            public string studio_creatures_revision;
        }

        /// <summary>
        /// Une creature telle que le serveur l'a donnee, validee.
        /// </summary>
        public struct Creature
        {
            public string id;
            public string slug;
            public string nomFr;
            public string nomEn;
            public string packageUrl;
            public string packageSha256;
            public DateTime ajouteeLe;
            public bool datee;
            public long octetsDuPaquet;

            /// <summary>
            /// This builds a new value on each call from the fields held at that moment.
            /// </summary>
            public UI2Loadout.PersonnageGenere Paquet =>
                new UI2Loadout.PersonnageGenere
                {
                    characterId = id,
                    packageUrl = packageUrl,
                    packageSha256 = packageSha256,
                };
        }

        /// <summary>Remet tout l'etat a zero pour les controles.</summary>
        public static void ResetForTests()
        {
            liste.Clear();
            servies.Clear();
            connues.Clear();
            revisionTenue = string.Empty;
            revisionAnnoncee = string.Empty;
            recue = false;
            // This resets the attempt time to its starting value so the first periodic check
            // passes immediately again.
            derniereTentative = -1000.0f;
            OublierLesEchecs();
            UI2VignettesDeStudio.ResetForTests();
            UI2PrechauffageDeStudio.ResetForTests();
        }
    }
}
