/*
 * Loads composite UI prefabs ("bricks") from Resources by name and caches them. There are two
 * caches: one for the standard bricks and one for their compact variants. LoadPour uses the
 * compact path only when the caller asks for it and UI2VarianteCompacte.ConnaitLaBrique accepts
 * the name. If a compact variant fails to load, it warns once and falls back to the standard
 * brick. A failed standard load is logged once per name through reportedMissing, and nothing is
 * cached for it. ResetForTests empties all three collections.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Chargement des briques composites depuis Resources. N'importe pas UI1.
    /// </summary>
    public static class UI2Bricks
    {
        /// <summary>
        /// A standard brick path is this folder, then "/", then the name; for example, Toast loads
        /// "UI2/Prefabs/Briques/Toast".
        /// </summary>
        public const string ResourceFolder = "UI2/Prefabs/Briques";
        public const string MissingTag = "UI2_BRIQUE_ABSENTE";
        /// <summary>
        /// Each name below is appended to ResourceFolder unchanged, and the caches compare keys
        /// ordinally, so a constant must match its prefab name exactly, case included.
        /// </summary>
        public const string CarteMode = "CarteMode";
        public const string LigneClassement = "LigneClassement";
        public const string LigneChat = "LigneChat";
        public const string VignetteCreature = "VignetteCreature";
        public const string VignetteCosmetique = "VignetteCosmetique";
        public const string CarteBoutique = "CarteBoutique";
        public const string LigneAmi = "LigneAmi";
        public const string BulleChat = "BulleChat";
        public const string LigneHistorique = "LigneHistorique";
        public const string LigneDemande = "LigneDemande";
        public const string LigneLivraison = "LigneLivraison";
        public const string CarteActualite = "CarteActualite";
        public const string LigneRecu = "LigneRecu";
        public const string LigneScore = "LigneScore";
        public const string BlocEquipe = "BlocEquipe";
        public const string PlaqueEquipier = "PlaqueEquipier";
        public const string EtiquetteFlottante = "EtiquetteFlottante";
        public const string CartePodium = "CartePodium";
        public const string BulleRecompense = "BulleRecompense";
        public const string LigneReglage = "LigneReglage";
        public const string LigneReplay = "LigneReplay";
        public const string Bandeau = "Bandeau";
        public const string ToastInvitation = "ToastInvitation";
        public const string Toast = "Toast";
        public const string AideDeTouche = "AideDeTouche";
        public const string Chargement = "Chargement";
        public const string AnnonceDePartie = "AnnonceDePartie";
        public const string BandeDeRecherche = "BandeDeRecherche";

        public static GameObject Load(string brickName)
        {
            // Always the standard variant, sharing the cache that LoadPour(name, false) fills.
            return LoadPour(brickName, false);
        }

        public static bool EstChargee(string brickName)
        {
            // Only the standard cache is checked, so a brick cached only as a compact variant
            // gives false. The empty check also keeps a null key out of the dictionary lookup,
            // which would throw.
            return !string.IsNullOrEmpty(brickName) && cache.ContainsKey(brickName);
        }

        public static GameObject LoadPour(string brickName, bool ecranCompact)
        {
            // Null or empty names return null without logging or caching anything.
            if (string.IsNullOrEmpty(brickName))
            {
                return null;
            }

            bool compact = ecranCompact && UI2VarianteCompacte.ConnaitLaBrique(brickName);
            // Separate caches let one name map to a different prefab in each mode.
            var annuaire = compact ? cacheCompact : cache;

            GameObject memorisee;
            // Unity objects that have been destroyed compare equal to null, so a stale entry is
            // reloaded rather than returned.
            if (annuaire.TryGetValue(brickName, out memorisee) && memorisee != null)
            {
                return memorisee;
            }

            string chemin = compact
                ? UI2VarianteCompacte.CheminDeLaBrique(brickName)
                : ResourceFolder + "/" + brickName;
            GameObject loaded = null;
            // This detail is used when Resources.Load returns null without throwing; an exception
            // replaces it with the exception type and message.
            string detail = "Resources.Load a rendu null";
            try
            {
                loaded = Resources.Load<GameObject>(chemin);
            }
            catch (Exception error)
            {
                detail = error.GetType().Name + " " + error.Message;
            }

            if (loaded == null)
            {
                // Nothing is cached on this failure, so every later call tries Resources.Load
                // again, but the error is logged only the first time.
                if (!compact)
                {
                    ReportMissing(brickName, detail);
                    return null;
                }

                // Variante absente: l'ecran compact retombe sur sa version de
                // bord-a-bord, comme avant. Une brique connue mais livree sans sa
                // variante ne doit jamais faire disparaitre une liste.
                ReportVarianteAbsente(brickName, chemin, detail);
                // The recursive call goes through the standard cache and its own logging; if the
                // standard brick is also absent, ReportMissing records that.
                loaded = LoadPour(brickName, false);
                if (loaded == null)
                {
                    return null;
                }
            }

            // After a fallback, the standard prefab is stored in the compact cache. Later compact
            // calls then return it directly, without retrying the variant path.
            annuaire[brickName] = loaded;
            return loaded;
        }

        static void ReportMissing(string brickName, string detail)
        {
            // HashSet.Add returns false for a name it already holds, so each brick logs at most
            // once until ResetForTests.
            if (!reportedMissing.Add(brickName))
            {
                return;
            }

            Debug.LogError("[BBBUI2] " + MissingTag
                + " brique=" + brickName
                + " chemin=" + ResourceFolder + "/" + brickName
                + " detail=" + detail
                + " consequence=la-liste-qui-l-utilise-reste-vide");
        }

        static void ReportVarianteAbsente(string brickName, string chemin, string detail)
        {
            // Une seule fois par brique, et dans une cle distincte: le signalement
            // de la brique composite manquante reste intact.
            if (!reportedMissing.Add("UI2/Compact/Briques/" + brickName))
            {
                return;
            }

            // This is a warning rather than an error because the list is still filled, using the
            // standard brick.
            Debug.LogWarning("[BBBUI2] UI2_COMPACT_ABSENT"
                + " brique=" + brickName
                + " variante=" + chemin
                + " detail=" + detail
                + " cause=variante-connue-introuvable"
                + " consequence=brique-pc");
        }

        public static void ResetForTests()
        {
            // Clearing the report set along with the caches lets tests see the log messages again.
            cache.Clear();
            cacheCompact.Clear();
            reportedMissing.Clear();
        }

        static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        static readonly HashSet<string> reportedMissing = new HashSet<string>(StringComparer.Ordinal);
        static readonly Dictionary<string, GameObject> cacheCompact = new Dictionary<string, GameObject>(StringComparer.Ordinal);
    }
}
