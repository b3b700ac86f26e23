using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    /// <summary>Le catalogue des récompenses.</summary>
    public sealed class CatalogueDeRecompenses
    {
        /// <summary>
        /// Entries are still read when the file declares a higher version; the mismatch is only
        /// recorded in the anomalies list.
        /// </summary>
        public const int VersionConnue = 1;

        /// <summary>Lit le JSON. Renvoie null et explique l'erreur si le fichier est illisible.</summary>
        public static CatalogueDeRecompenses Lire(string json, List<string> anomalies, out string erreur)
        {
            erreur = null;
            if (string.IsNullOrEmpty(json)) { erreur = "catalogue-vide"; return null; }
            DonneesDuCatalogueDeRecompenses donnees;
            try { donnees = JsonUtility.FromJson<DonneesDuCatalogueDeRecompenses>(json); }
            catch (Exception exception) { erreur = "catalogue-illisible " + exception.GetType().Name; return null; }
            if (donnees == null || donnees.objets == null)
            {
                erreur = "catalogue-sans-objets";
                return null;
            }
            // A newer version is not rejected: the file is read as usual and only an anomaly is
            // noted, so unknown fields are ignored.
            if (donnees.version > VersionConnue && anomalies != null)
            {
                anomalies.Add("version=" + donnees.version + " connue=" + VersionConnue);
            }
            CatalogueDeRecompenses catalogue = new CatalogueDeRecompenses();
            for (int i = 0; i < donnees.objets.Length; i++)
            {
                EntreeDeRecompense entree = donnees.objets[i];
                // An entry is dropped when it is null, has an unknown family, or has a content key
                // that normalises to empty; the rest of the file still loads.
                if (entree == null || !RecompenseFamilles.EstConnue(entree.kind) || string.IsNullOrEmpty(SolvedexRegistreDeContenu.Normaliser(entree.content_key)))
                {
                    if (anomalies != null) anomalies.Add("entree-ecartee index=" + i + " kind=" + (entree != null ? entree.kind : "(nulle)"));
                    continue;
                }
                string cle = Cle(entree.kind, entree.content_key);
                // The first entry for a key wins; later duplicates are only reported. Keys are
                // normalised, so two spellings that normalise alike count as duplicates.
                if (catalogue.parCle.ContainsKey(cle))
                {
                    if (anomalies != null) anomalies.Add("doublon " + cle);
                    continue;
                }
                // Filling in a missing vfx block here lets readers of parCle assume entree.vfx is
                // never null.
                if (entree.vfx == null) entree.vfx = new ParametresVfx();
                catalogue.parCle.Add(cle, entree);
            }
            return catalogue;
        }

        /// <summary>
        /// The key is the family plus the normalised content key, so a lookup with any spelling
        /// that normalises the same way finds the entry.
        /// </summary>
        private static string Cle(string kind, string contentKey)
        {
            return kind + "/" + SolvedexRegistreDeContenu.Normaliser(contentKey);
        }

        /// <summary>Le nombre d'entrées retenues (0 = aucun paramètre venant du catalogue).</summary>
        public int Nombre { get { return parCle.Count; } }

        /// <summary>L'entrée d'un contenu, nulle si le catalogue ne la connaît pas.</summary>
        public bool TryTrouver(string kind, string contentKey, out EntreeDeRecompense entree)
        {
            entree = null;
            // An empty kind or key fails the lookup straight away, without building a key.
            return !string.IsNullOrEmpty(kind) && !string.IsNullOrEmpty(contentKey)
                && parCle.TryGetValue(Cle(kind, contentKey), out entree);
        }

        /// <summary>
        /// La plus longue clé du catalogue, dans une famille, dont le nom est le préfixe suivi de `_` —
        /// `skin`+`azugaar_eclair` → `azugaar`. Nulle si aucune clé ne convient.
        /// </summary>
        public string PlusLongueClePrefixe(string kind, string nom)
        {
            if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(nom)) return null;
            string prefixe = kind + "/";
            string meilleure = null;
            foreach (KeyValuePair<string, EntreeDeRecompense> paire in parCle)
            {
                if (!paire.Key.StartsWith(prefixe, StringComparison.Ordinal)) continue;
                string cle = paire.Key.Substring(prefixe.Length);
                // The name must be strictly longer than key plus "_": with key "azugaar",
                // "azugaar_" is refused and "azugaar_eclair" is accepted.
                if (nom.Length <= cle.Length + 1 || !nom.StartsWith(cle + "_", StringComparison.Ordinal)) continue;
                // Ties on length keep the first key met, which depends on dictionary order.
                if (meilleure == null || cle.Length > meilleure.Length) meilleure = cle;
            }
            return meilleure;
        }

        /// <summary>Les paramètres d'effet — les valeurs par défaut si le contenu est inconnu.</summary>
        public ParametresVfx Vfx(string kind, string contentKey)
        {
            EntreeDeRecompense entree;
            // The shared Defauts instance is returned, so a caller that changes it changes the
            // defaults for every unknown content.
            return TryTrouver(kind, contentKey, out entree) && entree.vfx != null ? entree.vfx : Defauts;
        }

        /// <summary>Les couleurs d'une palette ; faux si ce n'est pas une palette connue ou si elle ne se lit pas.</summary>
        public bool TryPalette(string contentKey, out JeuDeCouleurs jeu)
        {
            jeu = default(JeuDeCouleurs);
            EntreeDeRecompense entree;
            return TryTrouver("palette", contentKey, out entree) && PaletteDesEffets.TryLire(entree.palette, out jeu);
        }

        /// <summary>Le nom d'un contenu pour une langue ; secours : l'anglais, le français, la première ligne, puis la clé elle-même.</summary>
        public string Nom(string kind, string contentKey, string langue)
        {
            TexteDeRecompense choix = TexteDans(kind, contentKey, langue);
            // An empty or missing name falls back to the content key, or to an empty string when
            // that key is null.
            return choix != null && !string.IsNullOrEmpty(choix.nom) ? choix.nom : (contentKey ?? string.Empty);
        }

        /// <summary>Le texte dans une langue, avec les mêmes langues de secours que <see cref="Nom"/> ; vide s'il manque.</summary>
        public string Texte(string kind, string contentKey, string langue)
        {
            TexteDeRecompense choix = TexteDans(kind, contentKey, langue);
            return choix != null && choix.texte != null ? choix.texte : string.Empty;
        }

        private TexteDeRecompense TexteDans(string kind, string contentKey, string langue)
        {
            EntreeDeRecompense entree;
            if (!TryTrouver(kind, contentKey, out entree) || entree.textes == null || entree.textes.Length == 0) return null;
            return ChoisirLaLangue(entree.textes, langue);
        }

        /// <summary>Choisit la bonne ligne : la langue demandée, puis l'anglais, le français et enfin la première ligne.</summary>
        public static TexteDeRecompense ChoisirLaLangue(TexteDeRecompense[] textes, string langue)
        {
            if (textes == null || textes.Length == 0) return null;
            // Only the primary subtag is compared: "FR-ca" and "fr_CA" both become "fr". An empty
            // request skips straight to the English fallback.
            string cherchee = string.IsNullOrEmpty(langue) ? string.Empty : langue.Trim().ToLowerInvariant().Split('-', '_')[0];
            // The last fallback is textes[0] even when it is null, so callers must handle a null
            // line.
            return Chercher(textes, cherchee) ?? Chercher(textes, "en") ?? Chercher(textes, "fr") ?? textes[0];
        }

        private static TexteDeRecompense Chercher(TexteDeRecompense[] textes, string langue)
        {
            // An empty language never matches, even a line whose langue is empty.
            if (string.IsNullOrEmpty(langue)) return null;
            for (int i = 0; i < textes.Length; i++)
            {
                if (textes[i] != null && string.Equals(textes[i].langue, langue, StringComparison.OrdinalIgnoreCase)) return textes[i];
            }
            return null;
        }

        private readonly Dictionary<string, EntreeDeRecompense> parCle = new Dictionary<string, EntreeDeRecompense>(StringComparer.Ordinal);

        public static readonly ParametresVfx Defauts = new ParametresVfx();

        /// <summary>Le catalogue en mémoire ; nul tant qu'il n'a pas été chargé.</summary>
        private static CatalogueDeRecompenses s_actuel;
        /// <summary>
        /// The load is requested only once. If it fails, or the text is unreadable, s_actuel stays
        /// null for the whole session and Actuel never asks again.
        /// </summary>
        private static bool s_chargementDemande;

        public static CatalogueDeRecompenses Actuel
        {
            get
            {
                // Actuel returns null until the asynchronous load calls PoserLeCatalogue, so the
                // first reads get null.
                if (s_actuel == null && !s_chargementDemande)
                {
                    s_chargementDemande = true;
                    ChargeurDeRecompenses.ChargerLeCatalogue(PoserLeCatalogue);
                }
                return s_actuel;
            }
        }

        private static void PoserLeCatalogue(TextAsset texte)
        {
            // A missing asset is dropped silently, while an unreadable one is logged.
            if (texte == null) return;
            List<string> anomalies = new List<string>();
            string erreur;
            CatalogueDeRecompenses catalogue = Lire(texte.text, anomalies, out erreur);
            if (catalogue == null)
            {
                Debug.LogWarning("[Recompenses] CATALOGUE_ILLISIBLE erreur=" + erreur + " consequence=parametres-par-defaut");
                return;
            }
            s_actuel = catalogue;
            Debug.Log("[Recompenses] CATALOGUE_CHARGE objets=" + catalogue.Nombre
                + (anomalies.Count > 0 ? " anomalies=" + string.Join(";", anomalies) : string.Empty));
        }

        /// <summary>Tests : pose ou retire un catalogue sans passer par Addressables.</summary>
        public static void PoserPourTests(CatalogueDeRecompenses catalogue)
        {
            s_actuel = catalogue;
            // Setting a catalogue marks the load as requested so Actuel never starts an
            // Addressables load; setting null lets the next read load again.
            s_chargementDemande = catalogue != null;
        }
    }
}
