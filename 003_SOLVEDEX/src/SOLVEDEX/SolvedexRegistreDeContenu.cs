using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace SOLVEDEX
{
    /// <summary>
    /// Registre de contenu mis a jour : l'unique point qui transforme un nom du jeu en contenu, et qui
    /// choisit la source d'ou il vient.
    ///
    /// Le registre construit les ADRESSES a partir de l'identifiant, sans les lister :
    /// "cast/{slug}/prefab", "portrait/{slug}/{variante}", "cosmetique/{identifiant}", "catalogue/{nom}",
    /// "carte/{cle}/scene", "son/{nom}", "recompense/{kind}/{cle}", "perchoir/{slug}", "vignette/{relatif}".
    ///
    /// Source :
    ///   - drapeau allume et contenu monte : charge l'Addressable du contenu mis a jour. Un article
    ///     hors coquille absent signale une FAUTE DE CONTENU, sans repli vers Resources.
    ///   - sinon : chargement Resources historique, sauf pour les familles hors coquille.
    /// </summary>
    public static class SolvedexRegistreDeContenu
    {
        /// <summary>Prefixe des journaux de registre de contenu.</summary>
        public const string Tag = "SOLVEDEX_REGISTRE_DE_CONTENU";

        // -----------------------------------------------------------------
        // Adresses et familles.
        // -----------------------------------------------------------------

        public const string FamilleCast = "cast";
        public const string FamillePortrait = "portrait";
        public const string FamilleCosmetique = "cosmetique";
        public const string FamilleCatalogue = "catalogue";
        public const string RacineDeProjetHorsCoquille = "Assets/SolvedexContenu/";
        public const string RaisonCarteAbsenteDeLaRelease = "carte-absente-de-la-release";
        public const string RaisonContenuRequis = "contenu-requis";
        public const string RaisonReplisEditeur = "repli-editeur";
        /// <summary>
        /// Portrait variants are passed through Normaliser, so "lobby-idle" gives addresses such as
        /// "portrait/fox/lobby-idle".
        /// </summary>
        public const string PortraitLobbyIdle = "lobby-idle";
        public const string PortraitLobbyHappy = "lobby-happy";
        public const string PortraitScoresIdle = "scores-idle";

        /// <summary>Familles adressees par le contenu mis a jour.</summary>
        public static readonly string[] Familles = new[] { "cast", "portrait", "cosmetique", "catalogue" };

        /// <summary>
        /// Familles qui ont quitte la coquille : sous drapeau, elles ne retombent jamais sur Resources.
        /// </summary>
        public static readonly string[] FamillesHorsCoquille = new[]
        {
            Familles[0], Familles[2], Familles[3], FamillePortrait, FamilleCarte
        };

        /// <summary>Familles de la voie d'amorce : les sons, resolus de facon asynchrone.</summary>
        public static readonly string[] FamillesDAmorce = new[] { FamilleSon };

        /// <summary>Suffixes des cosmetiques de paire, retires de la cle d'article.</summary>
        public static readonly string[] SuffixesDePaire = new[] { "_bootl", "_bootr" };

        /// <summary>
        /// Counts every Resources fallback, including too-early ones, but never out-of-shell
        /// refusals.
        /// </summary>
        private static int s_replisVersResources;
        private static int s_contenuRequis;
        private static int s_replisEditeur;
        private static bool s_editeurJournalise;
        private static string s_premierContenuRequis;
        private static int s_replisTropTot;
        private static bool s_tropTotJournalise;
        private static int s_resolutionsParLeContenu;
        private static int s_resolutionsParResources;
        private static int s_replisDeRetrait;
        private static int s_chargementsSynchrones;
        private static double s_msChargementsSynchrones;
        private static int s_finsAsynchrones;
        private static int s_echecsAsynchrones;
        private static int s_chargementsAbandonnes;
        private static int s_recompensesAbsentes;

        public const string FamillePerchoir = "perchoir";
        private static int s_perchoirsAbsents;

        public const string FamilleVignette = "vignette";
        private static int s_vignettesAbsentes;
        private static int s_optionnellesAbsentes;

        /// <summary>Adresses des articles retires deja journalises : une ligne par article.</summary>
        private static readonly HashSet<string> s_retraitsJournalises = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Adresses connues du catalogue monte. Le premier appel de chaque adresse SONDE le catalogue ;
        /// les suivants lisent la table.
        /// </summary>
        private static readonly Dictionary<string, bool> s_adressesConnues =
            new Dictionary<string, bool>(StringComparer.Ordinal);

        public static bool ReplisEditeurAutorises = true;

        /// <summary>Poignees Addressables tenues par adresse, rendues par RendreLesPoignees.</summary>
        private static readonly Dictionary<string, List<Action>> s_poigneesRendables =
            new Dictionary<string, List<Action>>(StringComparer.Ordinal);

        private static readonly HashSet<string> s_recompensesAbsentesJournalisees = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> s_perchoirsAbsentsJournalises = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> s_vignettesAbsentesJournalisees = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Adresses OPTIONNELLES : absentes du build monte quand leur fonctionnalite est eteinte. Leur
        /// absence est un silence, jamais une faute de contenu.
        /// </summary>
        public static readonly string[] NomsDeCatalogueOptionnels = new[]
        {
            "gabarit-de-pieces", "gardes-du-bord"
        };

        private static readonly HashSet<string> s_optionnellesAbsentesJournalisees = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Adresse Addressable de la scene nommee d'une carte : "carte/{cle}/scene".</summary>
        public const string FamilleCarte = "carte";
        public const string SuffixeDeSceneDeCarte = "scene";
        public const string SuffixeDeNiveauDeCarte = "niveau";

        public static string AdresseDeSceneDeCarte(string cle)
        {
            // For example, "Plage Nord" gives "carte/plage nord/scene". Spaces are kept, while
            // case and slashes are normalised.
            return FamilleCarte + "/" + Normaliser(cle) + "/" + SuffixeDeSceneDeCarte;
        }

        /// <summary>Adresse du niveau d'une carte : "carte/{cle}/niveau".</summary>
        public static string AdresseDeNiveauDeCarte(string cle)
        {
            return FamilleCarte + "/" + Normaliser(cle) + "/" + SuffixeDeNiveauDeCarte;
        }

        /// <summary>Vrai si la scene nommee par cette adresse de carte peut se charger : sous contenu
        /// monte, l'adresse doit etre connue du catalogue ; sinon, le chemin d'editeur en decide.</summary>
        public static bool SceneDeCarteDisponible(string adresse)
        {
            if (string.IsNullOrEmpty(adresse))
            {
                return false;
            }
            if (ParLeContenu)
            {
                // Under mounted content, availability is catalogue membership alone and follows
                // the memo in AdresseConnue.
                return AdresseConnue(adresse);
            }
            return CheminDEditeurDe(adresse) != null;
        }

        public static string CheminDEditeurDe(string adresse)
        {
            return null;
        }

        /// <summary>Adresse Addressable d'un son de cue : "son/{NomSanitise}".</summary>
        public const string FamilleSon = "son";
        public static string AdresseDeSon(string nomSanitise)
        {
            return FamilleSon + "/" + Normaliser(nomSanitise);
        }

        /// <summary>
        /// Gives "son/table-des-evenements", which DAmorce treats as a boot-family address.
        /// </summary>
        public static string AdresseDeLaTableDesSons { get { return FamilleSon + "/" + NomDeLaTableDesSons; } }
        public const string NomDeLaTableDesSons = "table-des-evenements";

        /// <summary>Vrai si l'adresse pointe une famille d'amorce (sons).</summary>
        public static bool DAmorce(string adresse)
        {
            if (string.IsNullOrEmpty(adresse)) { return false; }
            for (int i = 0; i < FamillesDAmorce.Length; i++)
            {
                // The trailing "/" keeps prefixes apart: "sonic/x" does not match the "son"
                // family.
                if (adresse.StartsWith(FamillesDAmorce[i] + "/", StringComparison.Ordinal)) { return true; }
            }
            return false;
        }

        /// <summary>Vrai si l'adresse appartient a une famille hors coquille.</summary>
        public static bool HorsCoquille(string adresse)
        {
            if (string.IsNullOrEmpty(adresse)) { return false; }
            for (int i = 0; i < FamillesHorsCoquille.Length; i++)
            {
                // The trailing "/" keeps "cartes/..." out of the "carte" family. Every
                // "catalogue/..." address, including optional ones, counts as out of shell.
                if (adresse.StartsWith(FamillesHorsCoquille[i] + "/", StringComparison.Ordinal)) { return true; }
            }
            return false;
        }

        /// <summary>Catalogue Addressable du cast.</summary>
        public static string AdresseDuCatalogueDeCast { get { return AdresseDeCatalogue(NomDuCatalogueDeCast); } }

        public static string AdresseDuCatalogueDeCosmetiques { get { return AdresseDeCatalogue(NomDuCatalogueDeCosmetiques); } }
        public static string AdresseDuCatalogueDesCartes { get { return AdresseDeCatalogue(NomDuCatalogueDesCartes); } }
        public const string NomDuCatalogueDeCast = "cast";

        public const string NomDuCatalogueDeCosmetiques = "cosmetiques";
        public const string NomDuCatalogueDesCartes = "cartes";

        // -----------------------------------------------------------------
        // Adresses des familles migrees.
        // -----------------------------------------------------------------

        public const string SuffixeDeCoquille = "_Cast";

        /// <summary>Adresse Addressable du prefab de la coquille d'un slug de cast ("cast/{slug}/prefab").</summary>
        public static string AdresseDeCoquille(string slug)
        {
            return FamilleCast + "/" + Normaliser(slug) + "/prefab";
        }

        /// <summary>Adresse Addressable d'une coquille depuis son chemin Resources : le slug est derive
        /// du dernier segment du chemin.</summary>
        public static string AdresseDeCoquilleDepuisLeChemin(string cheminResources)
        {
            return AdresseDeCoquille(SlugDepuisLeCheminDeCoquille(cheminResources));
        }

        /// <summary>Slug porte par le chemin Resources d'une coquille : le dernier segment du chemin,
        /// sans le suffixe "_Cast".</summary>
        public static string SlugDepuisLeCheminDeCoquille(string cheminResources)
        {
            // An empty path gives an empty slug, so AdresseDeCoquilleDepuisLeChemin returns
            // "cast//prefab".
            if (string.IsNullOrEmpty(cheminResources)) { return string.Empty; }
            int barre = cheminResources.LastIndexOf('/');
            // For example, "Cast/Fox_Cast" gives "Fox", which AdresseDeCoquille turns into
            // "cast/fox/prefab".
            string basename = barre < 0 ? cheminResources : cheminResources.Substring(barre + 1);
            if (basename.EndsWith(SuffixeDeCoquille, StringComparison.Ordinal))
            {
                basename = basename.Substring(0, basename.Length - SuffixeDeCoquille.Length);
            }
            return basename;
        }
        public const string FamilleRecompense = "recompense";
        public const string KindDuCatalogueDeRecompenses = "catalogue";
        public const string NomDuCatalogueDeRecompenses = "recompenses";
        public const string PrefixeDePiece = "piece_";

        /// <summary>Adresse Addressable du portrait d'une variante de coquille :
        /// "portrait/{slug}/{variante}".</summary>
        public static string AdresseDePortrait(string slug, string variante)
        {
            return FamillePortrait + "/" + Normaliser(slug) + "/" + Normaliser(variante);
        }

        /// <summary>Adresse Addressable d'un cosmetique : "cosmetique/{identifiant}".</summary>
        public static string AdresseDeCosmetique(string identifiant)
        {
            return FamilleCosmetique + "/" + Normaliser(identifiant);
        }

        /// <summary>Adresse Addressable d'un catalogue : "catalogue/{nom}".</summary>
        public static string AdresseDeCatalogue(string nom)
        {
            return FamilleCatalogue + "/" + Normaliser(nom);
        }

        // -----------------------------------------------------------------
        // Recompenses.
        // -----------------------------------------------------------------

        public static string AdresseDeRecompense(string kind, string contentKey)
        {
            return FamilleRecompense + "/" + Normaliser(kind) + "/" + Normaliser(contentKey);
        }

        /// <summary>
        /// Gives "recompense/catalogue/recompenses". Rewards are not an out-of-shell family.
        /// </summary>
        public static string AdresseDuCatalogueDeRecompenses { get { return AdresseDeRecompense(KindDuCatalogueDeRecompenses, NomDuCatalogueDeRecompenses); } }

        public static bool EstUneRecompense(string adresse)
        {
            return !string.IsNullOrEmpty(adresse) && adresse.StartsWith(FamilleRecompense + "/", StringComparison.Ordinal);
        }

        // -----------------------------------------------------------------
        // Articles retires.
        // -----------------------------------------------------------------

        /// <summary>
        /// Genre ("creature" ou "cosmetic") et cle de l'article designe par une adresse. Les cosmetiques
        /// de piece perdent leur prefixe "piece_" et leur suffixe de paire.
        /// </summary>
        public static bool ArticleDeLAdresse(string adresse, out string genre, out string cle)
        {
            genre = string.Empty;
            cle = string.Empty;
            if (string.IsNullOrEmpty(adresse)) { return false; }
            string[] segments = adresse.Split('/');
            // A missing or empty key segment is rejected, so "cast//prefab" (built from an empty
            // slug) yields no article.
            if (segments.Length < 2 || segments[1].Length == 0) { return false; }
            // Only the exact shapes count: "cast/fox/prefab", "portrait/fox/lobby-idle" and
            // "perchoir/fox" all give creature "fox". Catalogue, card, sound, reward and thumbnail
            // addresses return false.
            if ((segments[0] == FamilleCast && segments.Length == 3 && segments[2] == "prefab") ||
                (segments[0] == FamillePortrait && segments.Length == 3 && segments[2].Length > 0) ||
                (segments[0] == FamillePerchoir && segments.Length == 2))
            {
                genre = "creature";
                cle = segments[1];
                return true;
            }
            if (segments[0] == FamilleCosmetique && segments.Length == 2)
            {
                string identifiant = segments[1];
                // For example, "piece_hat_bootl" becomes "hat". The length checks keep a bare
                // "piece_" whole, and "piece__bootl" becomes "_bootl" untouched.
                if (identifiant.StartsWith(PrefixeDePiece, StringComparison.Ordinal) && identifiant.Length > PrefixeDePiece.Length)
                {
                    identifiant = identifiant.Substring(PrefixeDePiece.Length);
                    for (int i = 0; i < SuffixesDePaire.Length; i++)
                    {
                        if (identifiant.EndsWith(SuffixesDePaire[i], StringComparison.Ordinal) && identifiant.Length > SuffixesDePaire[i].Length)
                        {
                            identifiant = identifiant.Substring(0, identifiant.Length - SuffixesDePaire[i].Length);
                            // Only the first matching pair suffix is removed.
                            break;
                        }
                    }
                }
                genre = "cosmetic";
                cle = identifiant;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Vrai si l'article designe par l'adresse est retire : son absence n'est alors jamais une faute
        /// de contenu.
        /// </summary>
        public static bool AdresseRetiree(string adresse)
        {
            string genre;
            string cle;
            if (!ArticleDeLAdresse(adresse, out genre, out cle)) { return false; }
            // ArticleDeLAdresse only yields "creature" or "cosmetic", so every non-creature key is
            // checked against the cosmetic list.
            if (string.Equals(genre, "creature", StringComparison.Ordinal)) { return SOLVEDEX.Online.SolvedexContenuRetire.CreatureRetiree(cle); }
            return SOLVEDEX.Online.SolvedexContenuRetire.CosmetiqueRetire(cle);
        }

        public static string Normaliser(string identifiant)
        {
            if (string.IsNullOrEmpty(identifiant)) { return string.Empty; }
            // For example, " Cast\Fox/A " becomes "cast_fox_a". Because separators are replaced,
            // an identifier can never add address segments.
            return identifiant.Trim().ToLowerInvariant().Replace('\\', '_').Replace('/', '_');
        }
        public static int ReplisDeRetrait { get { return s_replisDeRetrait; } }

        // -----------------------------------------------------------------
        // La source de la donnee.
        // -----------------------------------------------------------------

        /// <summary>Vrai quand le drapeau est allume et le contenu mis a jour monte.</summary>
        public static bool ParLeContenu { get { return ContentUpdateFlag.Enabled && ContentUpdateService.ContenuMonte; } }
        public static int ReplisVersResources { get { return s_replisVersResources; } }
        public static int ReplisTropTot { get { return s_replisTropTot; } }
        public static int ResolutionsParLeContenu { get { return s_resolutionsParLeContenu; } }
        public static int ResolutionsParResources { get { return s_resolutionsParResources; } }

        /// <summary>Nombre de fautes de contenu signalees : articles hors coquille sans atterrissage.</summary>
        public static int ContenuRequis { get { return s_contenuRequis; } }

        /// <summary>Premiere adresse signalee comme faute de contenu pendant cette session.</summary>
        public static string PremierContenuRequis { get { return s_premierContenuRequis; } }

        public static int ReplisEditeur { get { return s_replisEditeur; } }

        /// <summary>Remet les compteurs et connaissances d'un processus a zero (tests uniquement).</summary>
        public static void ResetForTests()
        {
            // The load-measure counters (synchronous loads and their time, async ends, failures
            // and abandonments) are not part of this reset.
            s_replisVersResources = 0;
            s_contenuRequis = 0;
            s_replisEditeur = 0;
            s_editeurJournalise = false;
            // The editor fallback switch is put back to its starting value of true.
            ReplisEditeurAutorises = true;
            s_premierContenuRequis = null;
            s_replisTropTot = 0;
            s_tropTotJournalise = false;
            s_resolutionsParLeContenu = 0;
            s_resolutionsParResources = 0;
            s_replisDeRetrait = 0;
            s_retraitsJournalises.Clear();
            // Clearing the memo makes the next AdresseConnue call probe the catalogue again.
            s_adressesConnues.Clear();
            s_recompensesAbsentes = 0;
            s_vignettesAbsentes = 0;
            s_vignettesAbsentesJournalisees.Clear();
            s_recompensesAbsentesJournalisees.Clear();
            s_optionnellesAbsentes = 0;
            s_optionnellesAbsentesJournalisees.Clear();
            // Held handles are dropped without being released.
            s_poigneesRendables.Clear();
            s_perchoirsAbsents = 0;
            s_perchoirsAbsentsJournalises.Clear();
        }

        /// <summary>
        /// Resout une adresse vers son contenu :
        ///   - contenu monte et adresse connue : l'Addressable, charge de facon synchrone ;
        ///   - famille hors coquille sans atterrissage : la base d'assets de l'editeur, sinon une FAUTE
        ///     DE CONTENU (null), jamais Resources ;
        ///   - autres familles : le chargement Resources historique.
        /// </summary>
        public static T Resoudre<T>(string adresse, string cheminResources) where T : UnityEngine.Object
        {
            // With both the address and the Resources path empty, nothing is loaded and no counter
            // moves.
            if (string.IsNullOrEmpty(cheminResources) && string.IsNullOrEmpty(adresse)) { return null; }
            // ParLeContenu reads the flag and the mount state live on every call, so one caller
            // can see both branches over a session.
            if (!ParLeContenu)
            {
                // Out-of-shell families are checked before the too-early test, so they never count
                // as too-early fallbacks and never reach Resources.
                if (HorsCoquille(adresse))
                {
                    T confiance = ParLaBaseDAssetsDeLEditeur<T>(adresse);
                    if (confiance != null) { return confiance; }
                    return RefuserFauteDeContenu<T>(adresse, cheminResources);
                }
                // Boot-family addresses (sounds) are left out of the too-early count here.
                if (TropTot && !DAmorce(adresse))
                {
                    SignalerUnRepliTropTot(adresse, cheminResources);
                }
                return ParResources<T>(cheminResources);
            }
            // The first call for an address probes the catalogue synchronously; later calls read
            // the memo.
            if (!AdresseConnue(adresse))
            {
                if (HorsCoquille(adresse))
                {
                    T repli = ParLaBaseDAssetsDeLEditeur<T>(adresse);
                    if (repli != null) { return repli; }
                    return RefuserFauteDeContenu<T>(adresse, cheminResources);
                }
                // This counts only fallbacks for families still in the shell. Out-of-shell
                // families return above without touching this counter.
                s_replisVersResources++;
                Debug.LogWarning("[SolvedexContentUpdates] " + Tag + " adresse=" + adresse +
                                 " absente_du_catalogue=1 repli=resources chemin=" + cheminResources +
                                 " consequence=le-jeu-joue-le-contenu-de-sa-coquille");
                return ParResources<T>(cheminResources);
            }
            // The load is waited on at once, so this blocks the calling frame and is added to
            // ChargementsSynchrones.
            AsyncOperationHandle<T> handle = Addressables.LoadAssetAsync<T>(adresse);
            T asset = AttendreEnComptant(handle);
            // A load that reports success with a null result is handled like a failed one.
            if (handle.Status != AsyncOperationStatus.Succeeded || asset == null)
            {
                Debug.LogWarning("[SolvedexContentUpdates] " + Tag + " adresse=" + adresse + " chargement=" + handle.Status +
                                 " repli=resources chemin=" + cheminResources);
                // The failed handle is released before any fallback, so it is not kept.
                Addressables.Release(handle);
                if (HorsCoquille(adresse))
                {
                    T repliEchec = ParLaBaseDAssetsDeLEditeur<T>(adresse);
                    return repliEchec != null ? repliEchec : RefuserFauteDeContenu<T>(adresse, cheminResources);
                }
                s_replisVersResources++;
                return ParResources<T>(cheminResources);
            }
            // A successful synchronous load is not recorded as a held handle, so RendreLesPoignees
            // does not release it.
            s_resolutionsParLeContenu++;
            return asset;
        }

        // -----------------------------------------------------------------
        // La mesure des chargements.
        // -----------------------------------------------------------------

        /// <summary>Chargements Addressables resolus de facon synchrone.</summary>
        public static int ChargementsSynchrones { get { return s_chargementsSynchrones; } }

        /// <summary>Duree cumulee de ces appels, a l'horloge Stopwatch.</summary>
        public static double MsChargementsSynchrones { get { return s_msChargementsSynchrones; } }

        /// <summary>Chargements asynchrones termines et echoues.</summary>
        public static int FinsAsynchrones { get { return s_finsAsynchrones; } }
        public static int EchecsAsynchrones { get { return s_echecsAsynchrones; } }

        /// <summary>Chargements asynchrones abandonnes parce que le proprietaire ne les voulait plus :
        /// l'Addressable est alors relache.</summary>
        public static int ChargementsAbandonnes { get { return s_chargementsAbandonnes; } }

        /// <summary>Vrai si le proprietaire est parti pendant le telechargement.</summary>
        private static bool Abandonne(System.Func<bool> encoreVoulue)
        {
            // A null delegate means the result is always wanted. Only an explicit false counts as
            // an abandonment.
            if (encoreVoulue == null || encoreVoulue()) { return false; }
            s_chargementsAbandonnes++;
            return true;
        }

        /// <summary>Attend un chargement Addressable en comptant sa duree.</summary>
        private static T AttendreEnComptant<T>(AsyncOperationHandle<T> handle)
        {
            long debut = System.Diagnostics.Stopwatch.GetTimestamp();
            // The finally block counts the call and its time even when WaitForCompletion throws.
            try { return handle.WaitForCompletion(); }
            finally
            {
                s_chargementsSynchrones++;
                // Ticks are converted to milliseconds. For example, 25,000 ticks at a Frequency of
                // 10,000,000 add 2.5 ms.
                s_msChargementsSynchrones += (System.Diagnostics.Stopwatch.GetTimestamp() - debut) * (1000.0 / System.Diagnostics.Stopwatch.Frequency);
            }
        }

        /// <summary>
        /// Un article hors coquille sans atterrissage : article retire (repli silencieux, journalise une
        /// fois par adresse) ou FAUTE DE CONTENU (signalee, journalisee pour la premiere adresse). Ne
        /// charge rien, rend toujours null.
        /// </summary>
        private static T RefuserFauteDeContenu<T>(string adresse, string cheminResources) where T : UnityEngine.Object
        {
            // A retired article is never a content fault. It does not increment ContenuRequis and
            // it is not reported to ContentUpdateService.
            if (AdresseRetiree(adresse))
            {
                s_replisDeRetrait++;
                // HashSet.Add returns false for an address already logged, so each retired address
                // is logged once but counted on every call.
                if (s_retraitsJournalises.Add(adresse))
                {
                    Debug.Log("[SolvedexContentUpdates] " + Tag + " repli=article-retire adresse=" + adresse +
                              " famille=" + FamilleDe(adresse) +
                              " consequence=repli-sans-contenu-requis-ni-reparation");
                }
                return null;
            }
            // Every fault is counted and reported to the service, but only the first address is
            // kept and logged, with the flag and mount state for diagnosis.
            s_contenuRequis++;
            ContentUpdateService.SignalerContenuRequis(adresse);
            if (s_premierContenuRequis == null)
            {
                s_premierContenuRequis = adresse;
                Debug.LogWarning("[SolvedexContentUpdates] " + Tag + " contenu-requis=1 adresse=" + adresse +
                                 " famille=" + FamilleDe(adresse) +
                                 " identifiant=" + (string.IsNullOrEmpty(cheminResources) ? "(aucun)" : cheminResources) +
                                 " drapeau=" + (ContentUpdateFlag.Enabled ? "allume" : "eteint") +
                                 " source_drapeau=" + ContentUpdateFlag.Source +
                                 " ressource_embarquee=" + ContentUpdateFlag.EtatDeLaRessource +
                                 " etat_contenu=" + ContentUpdateService.Etat.Etat.ToString() +
                                 " consequence=cette-famille-a-quitte-la-coquille-elle-vient-d-une-release-de-contenu");
            }
            return null;
        }

        private static T ParLaBaseDAssetsDeLEditeur<T>(string adresse) where T : UnityEngine.Object
        {
            return null;
        }

        /// <summary>Famille d'une adresse : son premier segment.</summary>
        public static string FamilleDe(string adresse)
        {
            // For example, "carte/x/scene" gives "carte". Both "/x" (slash at index 0) and "cast"
            // (no slash) give "(inconnue)".
            if (string.IsNullOrEmpty(adresse)) { return "(inconnue)"; }
            int slash = adresse.IndexOf('/');
            return slash > 0 ? adresse.Substring(0, slash) : "(inconnue)";
        }

        /// <summary>Repli vers Resources sous drapeau allume, avant que le contenu soit monte. Compte
        /// chaque appel, ne journalise qu'une fois.</summary>
        private static void SignalerUnRepliTropTot(string adresse, string cheminResources)
        {
            // Every too-early fallback also counts as a Resources fallback, so ReplisVersResources
            // includes ReplisTropTot.
            s_replisTropTot++;
            s_replisVersResources++;
            // This logs only once per process; ResetForTests clears it.
            if (s_tropTotJournalise) { return; }
            s_tropTotJournalise = true;
            Debug.LogWarning("[SolvedexContentUpdates] " + Tag + " repli=trop-tot etat=" + ContentUpdateService.Etat.Etat.ToString() + " adresse=" + (adresse ?? "(aucune)") +
                             " chemin=" + (cheminResources ?? "(aucun)") +
                             " consequence=le-jeu-lit-le-contenu-de-sa-coquille-alors-qu-une-release-doit-servir");
        }

        /// <summary>Le drapeau leve mais le contenu pas encore monte.</summary>
        private static bool TropTot
        {
            // This is the same as the flag being on while ContenuMonte is false.
            get { return ContentUpdateFlag.Enabled && !ParLeContenu; }
        }

        private static T ParResources<T>(string cheminResources) where T : UnityEngine.Object
        {
            // An empty path returns null and is not counted as a Resources resolution.
            if (string.IsNullOrEmpty(cheminResources)) { return null; }
            s_resolutionsParResources++;
            return UnityEngine.Resources.Load<T>(cheminResources);
        }

        /// <summary>
        /// Forme asynchrone du chargement Resources, hors contenu monte seulement. Rend null quand aucun
        /// chargement Resources ne doit avoir lieu.
        /// </summary>
        public static UnityEngine.ResourceRequest RequeteDeResources<T>(string adresse, string cheminResources)
            where T : UnityEngine.Object
        {
            // Under mounted content, the async Resources request is never made, even when a path
            // is given.
            if (ParLeContenu || string.IsNullOrEmpty(cheminResources)) { return null; }
            if (HorsCoquille(adresse))
            {
                // An out-of-shell family always gets a null request. A fault is reported unless
                // the article is retired.
                if (ParLaBaseDAssetsDeLEditeur<T>(adresse) == null)
                {
                    RefuserFauteDeContenu<T>(adresse, cheminResources);
                }
                return null;
            }
            // Unlike Resoudre, sound addresses are not excluded from the too-early signal here.
            if (TropTot) { SignalerUnRepliTropTot(adresse, cheminResources); }
            s_resolutionsParResources++;
            return UnityEngine.Resources.LoadAsync<T>(cheminResources);
        }

        // -----------------------------------------------------------------
        // Le registre des adresses connues du catalogue monte.
        // -----------------------------------------------------------------

        /// <summary>
        /// Vrai si le catalogue monte porte au moins une localisation pour l'adresse. Le resultat est
        /// garde : un processus ne sonde qu'une fois chaque adresse.
        /// </summary>
        public static bool AdresseConnue(string adresse)
        {
            if (string.IsNullOrEmpty(adresse)) { return false; }
            bool memorise;
            // Negative results are memoised as well. An address found missing stays missing for
            // the process until ResetForTests or PoserUneAdresseConnuePourTests.
            if (s_adressesConnues.TryGetValue(adresse, out memorise)) { return memorise; }
            AsyncOperationHandle<IList<IResourceLocation>> sondage =
                Addressables.LoadResourceLocationsAsync(adresse);
            IList<IResourceLocation> localisations = sondage.WaitForCompletion();
            // The count is read before the probe handle is released below.
            memorise = sondage.Status == AsyncOperationStatus.Succeeded &&
                       localisations != null && localisations.Count > 0;
            Addressables.Release(sondage);
            // The dictionary uses ordinal comparison, so addresses that differ only in case are
            // probed separately. The builders lower-case them through Normaliser.
            s_adressesConnues[adresse] = memorise;
            return memorise;
        }

        /// <summary>Pose la connaissance d'une adresse sans sonder le catalogue (tests).</summary>
        public static void PoserUneAdresseConnuePourTests(string adresse, bool connue)
        {
            // This overwrites any probed result for the address. An empty address is ignored.
            if (!string.IsNullOrEmpty(adresse)) { s_adressesConnues[adresse] = connue; }
        }

        /// <summary>
        /// Forme asynchrone de Resoudre : le resultat est rendu a fini.
        /// </summary>
        public static IEnumerator ResoudreAsync<T>(string adresse, string cheminResources, System.Action<T> fini)
            where T : UnityEngine.Object
        {
            // This overload holds no handle and never abandons.
            return ResoudreAsync(adresse, cheminResources, fini, false, null);
        }

        /// <summary>
        /// Forme asynchrone de Resoudre. Rendable : la poignee Addressable est tenue jusqu'a
        /// RendreLesPoignees. encoreVoulue : si le proprietaire est parti a la fin du chargement, le
        /// resultat est relache et fini recoit null.
        /// </summary>
        public static IEnumerator ResoudreAsync<T>(string adresse, string cheminResources, System.Action<T> fini,
            bool rendable, Func<bool> encoreVoulue = null) where T : UnityEngine.Object
        {
            // The original callback is kept so that the success path can check abandonment itself
            // and release the handle. The wrapper is used only on fallback paths, where there is
            // no handle to release.
            System.Action<T> finiDOrigine = fini;
            if (encoreVoulue != null)
            {
                fini = objet =>
                {
                    // A null result is passed through without asking encoreVoulue, so it never
                    // counts as an abandonment.
                    if (objet != null && Abandonne(encoreVoulue))
                    {
                        objet = null;
                    }
                    if (finiDOrigine != null) { finiDOrigine(objet); }
                };
            }
            // AdresseConnue is only probed when content is mounted, because the OR short-circuits.
            if (!ParLeContenu || !AdresseConnue(adresse))
            {
                if (HorsCoquille(adresse))
                {
                    T confiance = ParLaBaseDAssetsDeLEditeur<T>(adresse);
                    if (confiance == null) { confiance = RefuserFauteDeContenu<T>(adresse, cheminResources); }
                    // The out-of-shell result is delivered in the same frame, with no yield.
                    if (fini != null) { fini(confiance); }
                    yield break;
                }
                // Reaching this line with content mounted means the address is unknown to the
                // catalogue.
                if (!ParLeContenu)
                {
                    if (TropTot) { SignalerUnRepliTropTot(adresse, cheminResources); }
                    if (string.IsNullOrEmpty(cheminResources))
                    {
                        if (fini != null) { fini(null); }
                        yield break;
                    }
                    s_resolutionsParResources++;
                    UnityEngine.ResourceRequest requete = Resources.LoadAsync<T>(cheminResources);
                    // The coroutine yields one frame at a time until the Resources request is
                    // done.
                    while (!requete.isDone) { yield return null; }
                    // The "as" cast gives null when the loaded asset is not a T.
                    if (fini != null) { fini(requete.asset as T); }
                    yield break;
                }
                s_replisVersResources++;
                Debug.LogWarning("[SolvedexContentUpdates] " + Tag + " adresse=" + adresse +
                                 " absente_du_catalogue=1 repli=resources-async chemin=" + cheminResources);
                // In this branch the fallback is a synchronous Resources.Load, even though the
                // method is asynchronous.
                if (fini != null) { fini(ParResources<T>(cheminResources)); }
                yield break;
            }
            AsyncOperationHandle<T> handle = Addressables.LoadAssetAsync<T>(adresse);
            while (!handle.IsDone) { yield return null; }
            // A succeeded load with a null Result is counted as an async failure.
            if (handle.Status != AsyncOperationStatus.Succeeded || handle.Result == null)
            {
                s_echecsAsynchrones++;
                Debug.LogWarning("[SolvedexContentUpdates] " + Tag + " adresse=" + adresse + " chargement=" + handle.Status + " repli=resources-async");
                Addressables.Release(handle);
                T repli;
                if (HorsCoquille(adresse))
                {
                    repli = ParLaBaseDAssetsDeLEditeur<T>(adresse);
                    if (repli == null) { repli = RefuserFauteDeContenu<T>(adresse, cheminResources); }
                }
                else
                {
                    s_replisVersResources++;
                    repli = ParResources<T>(cheminResources);
                }
                if (fini != null) { fini(repli); }
                yield break;
            }
            // Both counters are incremented before the abandonment check, so an abandoned load
            // still counts as a finished async load and as a content resolution.
            s_finsAsynchrones++;
            s_resolutionsParLeContenu++;
            // If the owner has left, the handle is released here and the callback receives null.
            // The loaded object is never handed out.
            if (Abandonne(encoreVoulue))
            {
                Addressables.Release(handle);
                if (finiDOrigine != null) { finiDOrigine(null); }
                yield break;
            }
            if (rendable)
            {
                // The lambda captures this handle. Only RendreLesPoignees for this address
                // releases it; a non-rendable load is not recorded anywhere.
                TenirUnePoignee(adresse, () => Addressables.Release(handle));
            }
            if (finiDOrigine != null) { finiDOrigine(handle.Result); }
        }

        private static void TenirUnePoignee(string adresse, Action rendre)
        {
            List<Action> poignees;
            if (!s_poigneesRendables.TryGetValue(adresse, out poignees))
            {
                // Most addresses are held once, so the list starts with room for a single entry.
                poignees = new List<Action>(1);
                s_poigneesRendables[adresse] = poignees;
            }
            // Each load adds its own entry, so loading one address twice holds two handles and
            // releases both.
            poignees.Add(rendre);
        }

        /// <summary>Poignees tenues sur une adresse.</summary>
        public static int PoigneesTenues(string adresse)
        {
            List<Action> poignees;
            return string.IsNullOrEmpty(adresse) || !s_poigneesRendables.TryGetValue(adresse, out poignees)
                   ? 0
                   : poignees.Count;
        }

        /// <summary>Poignees tenues sur toutes les adresses.</summary>
        public static int PoigneesTenuesEnTout
        {
            get
            {
                int total = 0;
                foreach (List<Action> poignees in s_poigneesRendables.Values) { total += poignees.Count; }
                return total;
            }
        }

        /// <summary>Rend les poignees tenues sur une adresse ; rend leur nombre.</summary>
        public static int RendreLesPoignees(string adresse)
        {
            List<Action> poignees;
            if (string.IsNullOrEmpty(adresse) || !s_poigneesRendables.TryGetValue(adresse, out poignees)) { return 0; }
            // The entry is removed before the callbacks run. A callback that holds the same
            // address again starts a new list that this call neither runs nor counts.
            s_poigneesRendables.Remove(adresse);
            for (int i = 0; i < poignees.Count; i++)
            {
                // One throwing callback is logged and the rest still run.
                try { poignees[i](); }
                catch (Exception exception)
                {
                    Debug.LogWarning("[SolvedexContentUpdates] " + Tag + " poignee-non-rendue adresse=" + adresse + " cause=" + exception.GetType().Name);
                }
            }
            // The count includes callbacks that threw.
            return poignees.Count;
        }

        /// <summary>Pose une poignee de test.</summary>
        public static void TenirUnePoigneePourTests(string adresse, Action rendre)
        {
            // A null action is ignored, so RendreLesPoignees never invokes a null delegate.
            if (!string.IsNullOrEmpty(adresse) && rendre != null) { TenirUnePoignee(adresse, rendre); }
        }

        // -----------------------------------------------------------------
        // Recompenses, perchoirs et vignettes : leur absence est journalisee, jamais une faute de
        // contenu.
        // -----------------------------------------------------------------

        public static int RecompensesAbsentes { get { return s_recompensesAbsentes; } }

        /// <summary>Forme asynchrone du chargement d'une recompense : null si absente.</summary>
        public static IEnumerator ResoudreRecompenseAsync<T>(string adresse, System.Action<T> fini) where T : UnityEngine.Object
        {
            T rendu = null;
            // An address outside "recompense/" skips every load and is reported as absent.
            if (EstUneRecompense(adresse))
            {
                if (ParLeContenu && AdresseConnue(adresse))
                {
                    AsyncOperationHandle<T> handle = Addressables.LoadAssetAsync<T>(adresse);
                    while (!handle.IsDone) { yield return null; }
                    // A failed reward load is released. A successful one is returned without its
                    // handle being released or held.
                    if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                    {
                        s_resolutionsParLeContenu++;
                        rendu = handle.Result;
                    }
                    else { Addressables.Release(handle); }
                }
                if (rendu == null) { rendu = ParLaBaseDAssetsDeLEditeur<T>(adresse); }
            }
            // Absence is counted and logged, never reported as a content fault.
            if (rendu == null) { SignalerUneRecompenseAbsente(adresse); }
            if (fini != null) { fini(rendu); }
        }

        public static string AdresseDuPerchoir(string slug) { return FamillePerchoir + "/" + Normaliser(slug); }
        public static bool EstUnPerchoir(string adresse)
        {
            return !string.IsNullOrEmpty(adresse) && adresse.StartsWith(FamillePerchoir + "/", StringComparison.Ordinal);
        }
        public static bool PerchoirNonPrevu(string adresse)
        {
            if (!EstUnPerchoir(adresse)) { return false; }
            // This probes the bare "perchoir" key. It is true only when content is mounted, the
            // catalogue knows that key, and it does not know this address.
            return ParLeContenu && AdresseConnue(FamillePerchoir) && !AdresseConnue(adresse);
        }
        public static int PerchoirsAbsents { get { return s_perchoirsAbsents; } }

        /// <summary>
        /// Forme asynchrone du chargement des octets d'un perchoir : null si absent.
        /// </summary>
        public static IEnumerator ResoudrePerchoirAsync(string adresse, System.Action<byte[]> fini)
        {
            byte[] octets = null;
            if (EstUnPerchoir(adresse))
            {
                if (ParLeContenu && AdresseConnue(adresse))
                {
                    AsyncOperationHandle<TextAsset> handle = Addressables.LoadAssetAsync<TextAsset>(adresse);
                    while (!handle.IsDone) { yield return null; }
                    if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                    {
                        s_resolutionsParLeContenu++;
                        // The bytes are read before the handle is released below.
                        octets = handle.Result.bytes;
                    }
                    // The handle is released on both success and failure. The caller receives only
                    // the byte array.
                    Addressables.Release(handle);
                }
                if (octets == null)
                {
                    TextAsset repli = ParLaBaseDAssetsDeLEditeur<TextAsset>(adresse);
                    octets = repli != null ? repli.bytes : null;
                }
            }
            if (octets == null)
            {
                s_perchoirsAbsents++;
                // All null addresses share the "(aucune)" log key, so they produce one log line
                // between them.
                string cleLog = adresse ?? "(aucune)";
                if (s_perchoirsAbsentsJournalises.Add(cleLog))
                {
                    Debug.Log("[SolvedexContentUpdates] " + Tag + " perchoir-absent adresse=" + cleLog +
                              " contenu=" + (ParLeContenu ? "monte" : "non-monte") +
                              " consequence=preparation-pas-a-pas-sans-contenu-requis");
                }
            }
            if (fini != null) { fini(octets); }
        }

        /// <summary>Adresse Addressable d'une vignette : "vignette/{relatif}".</summary>
        public static string AdresseDeVignette(string relatif) { return FamilleVignette + "/" + Normaliser(relatif); }
        public static bool EstUneVignette(string adresse)
        {
            return !string.IsNullOrEmpty(adresse) && adresse.StartsWith(FamilleVignette + "/", StringComparison.Ordinal);
        }
        public static int VignettesAbsentes { get { return s_vignettesAbsentes; } }

        /// <summary>
        /// Chargement synchrone d'une vignette : null si absente.
        /// </summary>
        public static T ResoudreVignette<T>(string adresse) where T : UnityEngine.Object
        {
            T objet = null;
            if (EstUneVignette(adresse))
            {
                if (ParLeContenu && AdresseConnue(adresse))
                {
                    AsyncOperationHandle<T> handle = Addressables.LoadAssetAsync<T>(adresse);
                    // This blocks like Resoudre and is added to ChargementsSynchrones.
                    T charge = AttendreEnComptant(handle);
                    if (handle.Status == AsyncOperationStatus.Succeeded && charge != null)
                    {
                        s_resolutionsParLeContenu++;
                        objet = charge;
                    }
                    else
                    {
                        Addressables.Release(handle);
                    }
                }
                if (objet == null) { objet = ParLaBaseDAssetsDeLEditeur<T>(adresse); }
            }
            if (objet == null)
            {
                s_vignettesAbsentes++;
                // All null addresses share one log key, as with perchoirs.
                string cleLog = adresse ?? "(aucune)";
                if (s_vignettesAbsentesJournalisees.Add(cleLog))
                {
                    Debug.Log("[SolvedexContentUpdates] " + Tag + " vignette-absente adresse=" + cleLog +
                              " contenu=" + (ParLeContenu ? "monte" : "non-monte") +
                              " consequence=vignette-absente-peinte-sans-contenu-requis");
                }
            }
            return objet;
        }

        private static void SignalerUneRecompenseAbsente(string adresse)
        {
            s_recompensesAbsentes++;
            string cleLog = adresse ?? "(aucune)";
            if (s_recompensesAbsentesJournalisees.Add(cleLog))
            {
                Debug.Log("[SolvedexContentUpdates] " + Tag + " recompense-absente adresse=" + cleLog +
                          " contenu=" + (ParLeContenu ? "monte" : "non-monte") +
                          " consequence=objet-invisible-sans-contenu-requis");
            }
        }

        // -----------------------------------------------------------------
        // Adresses optionnelles : leur absence est un silence, jamais une faute de contenu.
        // -----------------------------------------------------------------

        /// <summary>Nombre d'adresses optionnelles demandees et absentes.</summary>
        public static int AdressesOptionnellesAbsentes { get { return s_optionnellesAbsentes; } }

        /// <summary>Vrai si l'adresse est celle d'un catalogue optionnel.</summary>
        public static bool EstOptionnelle(string adresse)
        {
            if (string.IsNullOrEmpty(adresse)) { return false; }
            for (int i = 0; i < NomsDeCatalogueOptionnels.Length; i++)
            {
                // Comparison is exact against the normalised catalogue address, and the argument
                // itself is not normalised. "catalogue/gardes-du-bord" matches;
                // "Catalogue/Gardes-du-bord" does not.
                if (string.Equals(adresse, AdresseDeCatalogue(NomsDeCatalogueOptionnels[i]), StringComparison.Ordinal)) { return true; }
            }
            return false;
        }

        private static void ExigerOptionnelle(string adresse)
        {
            if (!EstOptionnelle(adresse))
            {
                // The optional path is a closed list. Any other address throws before any probe or
                // load.
                throw new ArgumentException("adresse non optionnelle : " + (adresse ?? "(aucune)") +
                                            " (la voie optionnelle est une liste fermée, NomsDeCatalogueOptionnels)", nameof(adresse));
            }
        }

        public static T ResoudreOptionnelle<T>(string adresse) where T : UnityEngine.Object
        {
            // The check runs before the catalogue is probed, so a wrong address fails even when
            // content is not mounted.
            ExigerOptionnelle(adresse);
            T rendu = null;
            if (ParLeContenu && AdresseConnue(adresse))
            {
                AsyncOperationHandle<T> handle = Addressables.LoadAssetAsync<T>(adresse);
                // This blocks until the load ends and is added to ChargementsSynchrones.
                T charge = AttendreEnComptant(handle);
                if (handle.Status == AsyncOperationStatus.Succeeded && charge != null)
                {
                    s_resolutionsParLeContenu++;
                    rendu = charge;
                }
                else
                {
                    // Only a failed load is released. A successful one is returned without its
                    // handle being held.
                    Addressables.Release(handle);
                }
            }
            if (rendu == null) { rendu = ParLaBaseDAssetsDeLEditeur<T>(adresse); }
            if (rendu == null) { SignalerUneAdresseOptionnelleAbsente(adresse); }
            return rendu;
        }

        /// <summary>
        /// Forme asynchrone de la voie optionnelle : l'Addressable si le contenu est monte et l'adresse
        /// connue, sinon la base d'assets de l'editeur, sinon null.
        /// </summary>
        public static IEnumerator ResoudreOptionnelleAsync<T>(string adresse, System.Action<T> fini) where T : UnityEngine.Object
        {
            // In an iterator, this check runs on the first MoveNext, not when
            // ResoudreOptionnelleAsync is called.
            ExigerOptionnelle(adresse);
            T rendu = null;
            if (ParLeContenu && AdresseConnue(adresse))
            {
                AsyncOperationHandle<T> handle = Addressables.LoadAssetAsync<T>(adresse);
                while (!handle.IsDone) { yield return null; }
                if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                {
                    s_resolutionsParLeContenu++;
                    rendu = handle.Result;
                }
                else { Addressables.Release(handle); }
            }
            if (rendu == null) { rendu = ParLaBaseDAssetsDeLEditeur<T>(adresse); }
            if (rendu == null) { SignalerUneAdresseOptionnelleAbsente(adresse); }
            if (fini != null) { fini(rendu); }
        }

        private static void SignalerUneAdresseOptionnelleAbsente(string adresse)
        {
            s_optionnellesAbsentes++;
            string cleLog = adresse ?? "(aucune)";
            if (s_optionnellesAbsentesJournalisees.Add(cleLog))
            {
                // Unlike missing rewards, perches and thumbnails, an absent optional address is
                // logged as a warning, once per address.
                Debug.LogWarning("[SolvedexContentUpdates] " + Tag + " adresse-optionnelle-absente adresse=" + cleLog +
                                 " famille=" + FamilleDe(cleLog) +
                                 " contenu=" + (ParLeContenu ? "monte" : "non-monte") +
                                 " drapeau=" + (ContentUpdateFlag.Enabled ? "allume" : "eteint") +
                                 " consequence=fonction-coupee-sans-contenu-requis-ni-reparation");
            }
        }
    }
}
