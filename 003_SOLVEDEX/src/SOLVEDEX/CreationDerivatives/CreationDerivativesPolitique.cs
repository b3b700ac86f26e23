using System;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.Assemblage.Fab2;
using UnityEngine;

namespace SOLVEDEX.CreationDerivatives
{
    /// <summary>
    /// La politique des derives de creation sur le lecteur.
    ///
    /// La capacite `/capabilities` a quatre modes (`legacy`, `preparing`, `required`,
    /// `maintenance`). Un bloc est lu en entier (champs fermes, enumerations fermees) ;
    /// un bloc hors contrat est un refus net, et un `compatible` accompagne d'une
    /// raison est illisible.
    ///
    /// Le passage au mode capable n'a lieu qu'une fois, quand le mode publie est
    /// `required` ou `maintenance` : la garde est armee, les suivis legacy sont
    /// oublies et le lecteur passe en mode capable.
    /// </summary>
    public static class CreationDerivativesPolitique
    {
        /// <summary>Marqueur des lignes de trace.</summary>
        public const string Tag = "UI2_CREATION_DERIVES";

        /// <summary>Le schema publie du bloc.</summary>
        public const string SchemaDeLaCapacite = "solvedex.creation-derivative-capability/3";
        /// <summary>La version du protocole annoncee par le lecteur.</summary>
        public const string Protocole = "3";

        /// <summary>Annonce du lecteur sur les routes Creations.</summary>
        public const string EnTeteDuProtocole = "X-SOLVEDEX-Creation-Derivatives";
        public const string EnTeteDeLAbi = "X-SOLVEDEX-Creation-ABI";
        public const string EnTeteDuGpu = "X-SOLVEDEX-Creation-GPU";
        public const string EnTeteDeLaCoquille = "X-SOLVEDEX-Client-Shell";

        /// <summary>Le plus grand entier exact d'un nombre JSON.</summary>
        private const long PlafondEntier = 9007199254740991L;

        /// <summary>
        /// Les modes publies. `Activee` ci-dessous en est la classification, et la SEULE.
        /// </summary>
        public static readonly string[] Modes = { "legacy", "preparing", "required", "maintenance" };

        /// <summary>Les etats du lecteur publies par le serveur.</summary>
        public static readonly string[] EtatsDuLecteur =
            { "compatible", "capability_required", "shell_update_required", "abi_mismatch", "platform_unavailable", "not_active", "maintenance" };

        /// <summary>Classification fermee des raisons : une raison inconnue se refuse.</summary>
        public static readonly string[] CodesDeRaison =
        {
            "creation_derivative_capability_required",
            "creation_derivative_shell_update_required",
            "creation_derivative_abi_mismatch",
            "creation_derivative_platform_unavailable",
            "creation_derivatives_not_active",
            "creation_derivatives_maintenance",
        };

        private static readonly string[] Champs =
            { "max_fab_bytes", "mode", "reader_status", "reason_code", "required_shell_id", "required_targets", "schema", "served_abi_sha256" };

        /// <summary>Un bloc `creation_derivatives` lu et accepte.</summary>
        public sealed class Capacite
        {
            public string Mode;
            public string AbiServie;
            public string EtatDuLecteur;
            public string Raison;
            public string CoquilleRequise;
            public List<KeyValuePair<string, string>> Cibles = new List<KeyValuePair<string, string>>();
            /// <summary>Plafond d'un fab derive publie par le serveur.</summary>
            public long? PlafondDuFab;
            public bool Activee => Mode == "required" || Mode == "maintenance";
        }

        public static Capacite Derniere { get; private set; }

        /// <summary>Le plafond du fab, celui de la derniere capacite s'il est publie.</summary>
        public static long PlafondDuFab
        {
            // With no capacity noted yet, FabValidateur.Plafond receives null rather than a
            // published ceiling.
            get { return FabValidateur.Plafond(Derniere == null ? (long?)null : Derniere.PlafondDuFab); }
        }

        /// <summary>Le mode capable est atteint.</summary>
        public static event Action PasseEnModeCapable;

        private static bool capable;
        public static bool ModeCapable => capable;

        /// <summary>Blocs `/capabilities` refuses (illisibles ou hors contrat).</summary>
        private static int blocsIllisibles;
        public static int BlocsIllisibles => blocsIllisibles;

        /// <summary>Preparer au passage : faux pour un banc, ou la chaine doit rester seule.</summary>
        private static bool preparerAuPassage = true;

        public static void ReinitialiserPourLesBancs(bool preparer = true)
        {
            Derniere = null;
            capable = false;
            blocsIllisibles = 0;
            PasseEnModeCapable = null;
            preparerAuPassage = preparer;
        }

        /// <summary>
        /// Ramasse le bloc d'un corps `/capabilities` telecharge. Un corps sans bloc
        /// ne dit rien ; un bloc present mais illisible ou hors contrat se refuse
        /// (on ne le prend pas pour sa valeur par defaut).
        /// </summary>
        public static void NoterLeCorpsDesCapacites(string corps)
        {
            // Cheap textual pre-check: a body that never names the block is left alone and counts
            // nothing, so only a present block can raise BlocsIllisibles.
            if (string.IsNullOrEmpty(corps) || corps.IndexOf("\"creation_derivatives\"", StringComparison.Ordinal) < 0)
            {
                return;
            }
            Capacite capacite;
            string refus;
            // A refused block is counted and logged but never replaces Derniere, so the previous
            // accepted capacity and the capable mode stay in force.
            if (!LireLeCorps(corps, out capacite, out refus))
            {
                blocsIllisibles++;
                Debug.LogWarning("[BBBUI2] UI2_CREATION_DERIVES_CAPACITE_ILLISIBLE raison=" + refus + " consequence=bloc-ignore");
                return;
            }
            // Parsing succeeded but the block was absent at the JSON level (for example, the key
            // appeared only inside a string), which is treated as silence, not refusal.
            if (capacite == null)
            {
                return; // absence honnete
            }
            Noter(capacite);
        }

        public static void Noter(Capacite c)
        {
            if (c == null)
            {
                return;
            }
            // Logging fires only when mode or reader status changes; a changed ceiling, ABI or
            // reason alone is stored silently.
            var changement = Derniere == null || Derniere.Mode != c.Mode || Derniere.EtatDuLecteur != c.EtatDuLecteur;
            Derniere = c;
            if (changement)
            {
                Debug.Log("[BBBUI2] UI2_CREATION_DERIVES_CAPACITE mode=" + c.Mode + " lecteur=" + c.EtatDuLecteur
                    + " raison=" + (c.Raison ?? "-") + " abi=" + Prefixe(c.AbiServie)
                    + " plafond=" + (c.PlafondDuFab.HasValue ? c.PlafondDuFab.Value.ToString(CultureInfo.InvariantCulture) : "-")
                    + " capable=" + ((capable || c.Activee) ? 1 : 0));
            }
            // The switch is one-way: once capable is true nothing in this class clears it except
            // ReinitialiserPourLesBancs, so later legacy or preparing blocks cannot revert it.
            if (c.Activee && !capable)
            {
                // The flag is set before any side effect, so a re-entrant Noter from a handler or
                // a throwing step below cannot run the switch twice.
                capable = true;
                // La garde est armee avant tout autre effet du passage.
                Refonte.Hermes.CreationDerivativesGarde.Armer();
                Debug.Log("[BBBUI2] UI2_CREATION_DERIVES_MODE_CAPABLE abi_lecteur=" + Prefixe("b668b12f597220d3c4c2978949faf72d3a149a4446e0d6f2120c0b3e73e65587") + " consequence=fab-v2-seulement garde=armee");
                // Les suivis legacy des personnages et cosmetiques sont oublies au passage.
                try
                {
                    // Both legacy forgets share one try, so if the character call throws, the
                    // cosmetic one is skipped; the switch still continues.
                    SOLVEDEX.UI2.UI2PaquetsDePersonnage.OublierLesSuivisLegacy();
                    SOLVEDEX.UI2.UI2PaquetsDeCosmetique.OublierLesSuivisLegacy();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
                // Le lecteur passe en mode capable au moment de la bascule.
                if (preparerAuPassage)
                {
                    // Skipped when a test bench asked to keep the chain isolated; guard arming and
                    // the event still happen.
                    CreationDerivativesLecteur.PasserEnModeCapable();
                }
                // The delegate is copied before the null test so a handler unsubscribing meanwhile
                // cannot cause a null call; a handler exception is logged and does not undo the
                // switch.
                var passe = PasseEnModeCapable;
                if (passe != null)
                {
                    try
                    {
                        passe();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Lit le bloc d'un corps `/capabilities` telecharge. Reussite avec une
        /// capacite nulle = absente (le lecteur ne tranche pas) ; echec = refus net
        /// (<paramref name="refus"/>).
        /// </summary>
        public static bool LireLeCorps(string corps, out Capacite capacite, out string refus)
        {
            capacite = null;
            refus = null;
            FabJsonValeur document;
            try
            {
                // Any parser exception becomes the refusal "json-invalide", never an absent block.
                document = FabJson.AnalyserDocument(corps);
            }
            catch (Exception)
            {
                refus = "json-invalide";
                return false;
            }
            FabJsonValeur bloc;
            // A non-object document or one without the key is an honest absence: success with a
            // null capacity.
            if (document == null || !document.EstObjet || !document.Essayer("creation_derivatives", out bloc))
            {
                return true; // absence honnete
            }
            return LireLeBloc(bloc, out capacite, out refus);
        }

        /// <summary>Lit le bloc d'un objet deja analyse, avec l'ABI du lecteur par defaut.</summary>
        public static bool LireLeBloc(FabJsonValeur bloc, out Capacite capacite, out string refus)
        {
            return LireLeBloc(bloc, "b668b12f597220d3c4c2978949faf72d3a149a4446e0d6f2120c0b3e73e65587", out capacite, out refus);
        }

        /// <summary>
        /// Lit le bloc d'un objet deja analyse. Reussite ou refus net.
        /// </summary>
        public static bool LireLeBloc(FabJsonValeur bloc, string abiDuLecteur, out Capacite capacite, out string refus)
        {
            capacite = null;
            refus = null;
            try
            {
                refus = Controler(bloc, abiDuLecteur, out capacite);
            }
            catch (Exception ex)
            {
                refus = "exception:" + ex.GetType().Name;
            }
            if (refus != null)
            {
                // Guarantees callers never see a partly filled capacity alongside a refusal.
                capacite = null;
            }
            return refus == null;
        }

        /// <summary>Controle integral d'un bloc, sans Unity. Renvoie la raison de refus, ou null si accepte.</summary>
        private static string Controler(FabJsonValeur bloc, string abiDuLecteur, out Capacite c)
        {
            c = null;
            if (bloc == null || !bloc.EstObjet)
            {
                return "bloc-non-objet";
            }
            // Champs fermes, exactement ceux du schema :
            // ni champ en trop ni champ manquant ne passe.
            if (bloc.Count != Champs.Length)
            {
                return "champs:" + bloc.Count;
            }
            foreach (var champ in Champs)
            {
                if (!bloc.Contient(champ))
                {
                    return "champ-absent:" + champ;
                }
            }
            // The schema string must match exactly, so a block of another schema version is
            // refused rather than partly read.
            if (!EstChaine(bloc["schema"]) || bloc["schema"].Chaine != SchemaDeLaCapacite)
            {
                return "schema";
            }
            var r = new Capacite();
            if (!EstChaine(bloc["mode"]) || Array.IndexOf(Modes, bloc["mode"].Chaine) < 0)
            {
                return "mode";
            }
            r.Mode = bloc["mode"].Chaine;
            if (!EstChaine(bloc["reader_status"]) || Array.IndexOf(EtatsDuLecteur, bloc["reader_status"].Chaine) < 0)
            {
                return "reader_status";
            }
            r.EtatDuLecteur = bloc["reader_status"].Chaine;

            var raison = bloc["reason_code"];
            // Optional fields accept JSON null; any other non-string or value outside the closed
            // list refuses the whole block.
            if (!raison.EstNul)
            {
                if (!EstChaine(raison) || Array.IndexOf(CodesDeRaison, raison.Chaine) < 0)
                {
                    return "reason_code";
                }
                r.Raison = raison.Chaine;
            }

            var abi = bloc["served_abi_sha256"];
            if (!abi.EstNul)
            {
                if (!EstChaine(abi) || !EstUnSha256(abi.Chaine))
                {
                    return "served_abi_sha256";
                }
                r.AbiServie = abi.Chaine;
            }

            var coquille = bloc["required_shell_id"];
            if (!coquille.EstNul)
            {
                if (!EstChaine(coquille) || !EstUneCoquille(coquille.Chaine))
                {
                    return "required_shell_id";
                }
                r.CoquilleRequise = coquille.Chaine;
            }

            // Plafond du fab derive publie par le serveur (`max_fab_bytes`).
            var fab = bloc["max_fab_bytes"];
            if (!fab.EstNul)
            {
                long octets;
                // Must be a JSON integer in 1 to 2^53-1; zero, negatives, floats and values beyond
                // the exact-integer range are refused.
                if (fab.Sorte != FabJsonSorte.Entier || !TryLong(fab, out octets) || octets < 1 || octets > PlafondEntier)
                {
                    return "max_fab_bytes";
                }
                r.PlafondDuFab = octets;
            }

            // required_targets : tableau ferme trie par plateforme.
            var cibles = bloc["required_targets"];
            // At most two targets: with the closed pairs below and strict ordering, only
            // android/astc then windows/bc7 can appear.
            if (!cibles.EstTableau || cibles.Count > 2)
            {
                return "required_targets";
            }
            string dernierePlateforme = null;
            foreach (var cible in cibles.Elements)
            {
                if (!cible.EstObjet || cible.Count != 2 || !cible.Contient("platform") || !cible.Contient("gpu_format"))
                {
                    return "cible";
                }
                if (!EstChaine(cible["platform"]) || !EstChaine(cible["gpu_format"]))
                {
                    return "cible";
                }
                var plateforme = cible["platform"].Chaine;
                var format = cible["gpu_format"].Chaine;
                if (!((plateforme == "android" && format == "astc") || (plateforme == "windows" && format == "bc7")))
                {
                    return "cible-hors-contrat";
                }
                // Strictly increasing ordinal order forbids both disorder and duplicates;
                // "android" sorts before "windows".
                if (dernierePlateforme != null && string.CompareOrdinal(dernierePlateforme, plateforme) >= 0)
                {
                    return "cibles-non-triees";
                }
                dernierePlateforme = plateforme;
                r.Cibles.Add(new KeyValuePair<string, string>(plateforme, format));
            }

            // Must stay identical to Capacite.Activee, which Modes declares the sole
            // classification.
            var activee = r.Mode == "required" || r.Mode == "maintenance";
            // Before activation the server may publish neither an ABI nor targets; once activated
            // an ABI is mandatory.
            if (!activee && (r.AbiServie != null || r.Cibles.Count > 0))
            {
                return "abi-servie-avant-activation"; // ni ABI ni cible avant l'activation
            }
            if (activee && r.AbiServie == null)
            {
                return "activee-sans-abi";
            }
            // "compatible" is accepted only for this reader's own ABI, so a null served ABI never
            // counts as compatible.
            if (r.EtatDuLecteur == "compatible" && r.AbiServie != abiDuLecteur)
            {
                return "compatible-d-une-autre-abi";
            }
            if (r.EtatDuLecteur == "compatible" && r.Raison != null)
            {
                return "compatible-avec-raison"; // « un compatible accompagne d'une raison est illisible »
            }
            c = r;
            return null;
        }

        private static bool EstChaine(FabJsonValeur v)
        {
            return v != null && v.Sorte == FabJsonSorte.Chaine;
        }

        private static bool TryLong(FabJsonValeur v, out long l)
        {
            l = 0;
            try
            {
                l = v.EntierLong;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>64 chiffres hexadecimaux minuscules.</summary>
        public static bool EstUnSha256(string s)
        {
            if (s == null || s.Length != 64)
            {
                return false;
            }
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // Only lowercase hex is accepted; an uppercase digest is refused.
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>`majeur.mineur.build`, chaque partie en chiffres ASCII, 32 caracteres au plus.</summary>
        private static bool EstUneCoquille(string s)
        {
            // Length is checked first; three parts of up to nine digits each stay within 32
            // characters, and nine digits cannot overflow a 32-bit integer.
            if (string.IsNullOrEmpty(s) || s.Length > 32)
            {
                return false;
            }
            // Split keeps empty parts, so "1..2" or "1.2." fail on the empty-part check below.
            var parties = s.Split('.');
            if (parties.Length != 3)
            {
                return false;
            }
            foreach (var partie in parties)
            {
                if (partie.Length == 0 || partie.Length > 9)
                {
                    return false;
                }
                foreach (var caractere in partie)
                {
                    if (caractere < '0' || caractere > '9')
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static string Prefixe(string sha)
        {
            // Only the first 12 characters are logged; a null or empty value prints "-".
            return string.IsNullOrEmpty(sha) ? "-" : sha.Substring(0, Math.Min(12, sha.Length));
        }

        /// <summary>Le format annonce, celui que le lecteur fabriquerait :
        /// sur mobile `astc` si l'ASTC est supporte, sinon `bc7` s'il l'est, sinon `astc` ;
        /// ailleurs `bc7` s'il est supporte, sinon `astc` si l'ASTC l'est, sinon `bc7`.</summary>
        public static string FormatGpuAnnonce
        {
            get
            {
                // iOS is grouped with Android as a mobile family, matching FamilleDe.
                var android = UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android
                    || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer;
                // ASTC counts as supported only if both the 4x4 and 5x5 block sizes are available.
                var astc = UnityEngine.SystemInfo.SupportsTextureFormat(UnityEngine.TextureFormat.ASTC_4x4)
                    && UnityEngine.SystemInfo.SupportsTextureFormat(UnityEngine.TextureFormat.ASTC_5x5);
                var bc7 = UnityEngine.SystemInfo.SupportsTextureFormat(UnityEngine.TextureFormat.BC7);
                if (android)
                {
                    return astc ? "astc" : (bc7 ? "bc7" : "astc");
                }
                return bc7 ? "bc7" : (astc ? "astc" : "bc7");
            }
        }

        /// <summary>Famille de plateforme (`android`/`windows`).</summary>
        public static string Plateforme
        {
            get { return FamilleDe(UnityEngine.Application.platform); }
        }

        /// <summary>
        /// Famille de plateforme pour une plateforme Unity donnee.
        /// </summary>
        public static string FamilleDe(UnityEngine.RuntimePlatform plateforme)
        {
            // Every non-mobile platform, including macOS and Linux, is reported as "windows".
            return plateforme == UnityEngine.RuntimePlatform.Android
                || plateforme == UnityEngine.RuntimePlatform.IPhonePlayer
                ? "android" : "windows";
        }

        /// <summary>
        /// Les routes ou le lecteur annonce : la capacite elle-meme, et les routes
        /// de derives sous `/content/` ou `/creations/v1/`.
        /// </summary>
        public static bool EstUneRouteDuLecteur(string chemin)
        {
            if (string.IsNullOrEmpty(chemin))
            {
                return false;
            }
            // The query form is accepted but a longer path such as "/capabilities/x" is not.
            if (string.Equals(chemin, "/capabilities", StringComparison.Ordinal)
                || chemin.StartsWith("/capabilities?", StringComparison.Ordinal))
            {
                return true;
            }
            // Example: "/content/a/derivatives/b" qualifies, while "/derivatives/b" alone does
            // not, because it lacks an allowed prefix.
            return chemin.IndexOf("/derivatives/", StringComparison.Ordinal) >= 0
                && (chemin.StartsWith("/content/", StringComparison.Ordinal)
                    || chemin.StartsWith("/creations/v1/", StringComparison.Ordinal));
        }

        /// <summary>
        /// L'annonce part sur toute route des que le mode capable est atteint,
        /// et avant cela sur les routes du lecteur.
        /// </summary>
        public static bool AnnoncerSur(string chemin)
        {
            // After the switch every route carries the headers, whatever the path.
            return capable || EstUneRouteDuLecteur(chemin);
        }

        /// <summary>Les annonces du lecteur ; aucune si la coquille n'est pas valide.</summary>
        public static List<KeyValuePair<string, string>> EnTetes(string coquille)
        {
            var liste = new List<KeyValuePair<string, string>>(4);
            // An invalid shell id suppresses all four headers together, never a partial set.
            if (!EstUneCoquille(coquille))
            {
                return liste;
            }
            liste.Add(new KeyValuePair<string, string>(EnTeteDuProtocole, Protocole));
            liste.Add(new KeyValuePair<string, string>(EnTeteDeLAbi, "b668b12f597220d3c4c2978949faf72d3a149a4446e0d6f2120c0b3e73e65587"));
            liste.Add(new KeyValuePair<string, string>(EnTeteDuGpu, FormatGpuAnnonce));
            liste.Add(new KeyValuePair<string, string>(EnTeteDeLaCoquille, coquille));
            return liste;
        }

        /// <summary>
        /// Pose les annonces sur une requete, selon la route et le mode.
        /// </summary>
        public static void PoserSiBesoin(UnityEngine.Networking.UnityWebRequest requete, string chemin, string coquille)
        {
            if (requete == null || !AnnoncerSur(chemin))
            {
                return;
            }
            var liste = EnTetes(coquille);
            for (var i = 0; i < liste.Count; i++)
            {
                // SetRequestHeader replaces an existing value of the same name.
                requete.SetRequestHeader(liste[i].Key, liste[i].Value);
            }
        }
    }
}
