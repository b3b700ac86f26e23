using System;
using System.Collections.Generic;
using SOLVEDEX.Recompenses;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le contenu visuel d'un élément de la carte de joueur : les prefabs et les images d'un cosmétique,
    /// chargés par adresse puis gardés en cache. Un cosmétique sans contenu n'affiche rien de cette
    /// famille — il ne casse pas la carte.
    /// </summary>
    public static class UI2ContenuDeCarte
    {
        // Les tailles d'une image.
        public const string IconeGrande = "512";
        public const string IconePetite = "128";
        public const string MedailleGrande = "256";
        public const string MedaillePetite = "64";

        public static int Absentes { get; private set; }

        public static string AdresseDImage(string kind, string cle, string variante)
        {
            string dossier = RecompenseFamilles.Adresse(kind, cle);
            // An empty folder yields an empty address, which Demander treats as nothing to load
            // and answers with null.
            return dossier.Length != 0 ? dossier + "/" + SolvedexRegistreDeContenu.Normaliser(variante) : string.Empty;
        }

        /// <summary>Le prefab d'un cosmétique. Null tant qu'il n'est pas là — et l'appelant repeint à
        /// l'arrivée.</summary>
        public static GameObject Prefab(string kind, string cle, Action<GameObject> quandPret)
        {
            return Demander(RecompenseFamilles.Adresse(kind, cle), quandPret);
        }

        /// <summary>Une image posée à côté d'un titre. Mêmes deux temps que pour le prefab.</summary>
        public static Sprite Image(string kind, string cle, string variante, Action<Sprite> quandPret)
        {
            return Demander(AdresseDImage(kind, cle, variante), quandPret);
        }

        public static string VarianteDIcone(float diametre)
        {
            // Strictly above 96: a diameter of 100 gives "512", while exactly 96 gives "128".
            return diametre > 96f ? IconeGrande : IconePetite;
        }

        public static string VarianteDeMedaille(float taille)
        {
            // Strictly above 48: a size of 48 gives "64", 49 gives "256".
            return taille > 48f ? MedailleGrande : MedaillePetite;
        }

        /// <summary>
        /// L'image que la carte pose dans une pastille ou une tête, d'après <paramref name="cle"/> :
        ///   - `portrait:cast:<slug>` → le portrait carré de cet animal de la distribution ;
        ///   - `portrait:creation:<id>` → le portrait du personnage généré ;
        ///   - tout le reste → l'image `icon` de cette clé.
        /// Une clé vide, ou dont l'image manque, retombe sur `icon_default`.
        /// </summary>
        public static Sprite Icone(string cle, float diametre, Action<Sprite> quandPret)
        {
            // The key is trimmed; a null or blank key becomes icon_default.
            string normalisee = cle == null ? null : cle.Trim();
            if (string.IsNullOrEmpty(normalisee)) normalisee = "icon_default";
            string variante = VarianteDIcone(diametre);

            if (normalisee.StartsWith("portrait:cast:", StringComparison.Ordinal))
            {
                // The part after the prefix is passed on still percent-encoded; PortraitDuCast
                // decodes it.
                Sprite cast = PortraitDuCast(normalisee.Substring("portrait:cast:".Length));
                if (cast != null) return cast;
                return IconeDeBase(variante, quandPret);
            }

            if (normalisee.StartsWith("portrait:creation:", StringComparison.Ordinal))
            {
                string id = normalisee.Substring("portrait:creation:".Length);
                Sprite mis = UI2PortraitsDIcones.Connu(id);
                if (mis != null) return mis;
                // Après l'essai distant, un portrait absent retombe sur l'icône de base.
                if (UI2PortraitsDIcones.Charger(id, delegate (Sprite sprite)
                {
                    if (quandPret == null) return;
                    if (sprite != null) { quandPret(sprite); return; }
                    Sprite base2 = IconeDeBase(variante, quandPret);
                    if (base2 != null) quandPret(base2);
                })) return null;
                // Charger returned false (already tried, not a generated character, or refused),
                // so the base icon is used straight away.
                return IconeDeBase(variante, quandPret);
            }

            // L'image `icon` de la clé, puis `icon_default`. Le rappel ne sert qu'à une arrivée tardive.
            bool attendre = false;
            Sprite trouve = Image("icon", normalisee, variante, delegate (Sprite maintenant)
            {
                if (!attendre || quandPret == null) return;
                if (maintenant != null) quandPret(maintenant);
                else { Sprite b = IconeDeBase(variante, quandPret); if (b != null) quandPret(b); }
            });
            if (trouve != null) return trouve;
            // Null combine « en attente » et « absent connu » ; sans fiche, on attend encore.
            if (EstConnuAbsent(AdresseDImage("icon", normalisee, variante))) return IconeDeBase(variante, quandPret);
            attendre = true;
            return null;
        }

        /// <summary>L'icône de base, dans la variante demandée.</summary>
        private static Sprite IconeDeBase(string variante, Action<Sprite> quandPret)
        {
            return Image("icon", "icon_default", variante, quandPret);
        }

        /// <summary>Le portrait carré d'un animal de la distribution, d'après son slug encodé. Null si
        /// illisible — l'appelant retombe sur l'icône de base.</summary>
        public static Sprite PortraitDuCast(string slugEncode)
        {
            if (string.IsNullOrEmpty(slugEncode)) return null;
            string slug;
            // Decoding happens before the catalog lookup, so a malformed escape never reaches
            // UI2CreatureCatalog.
            try { slug = Uri.UnescapeDataString(slugEncode); }
            // Une clé au pourcentage mal formé ne doit pas bloquer le repli local.
            catch (Exception) { return null; }
            try { return UI2CreatureCatalog.PortraitCarre(slug); }
            catch (Exception e)
            {
                Debug.LogWarning("[BBBUI2] UI2_CARTE_PORTRAIT_CAST slug=" + slug
                    + " erreur=" + e.GetType().Name + " consequence=icone-de-base");
                return null;
            }
        }

        /// <summary>L'adresse est déjà connue introuvable?</summary>
        public static bool EstConnuAbsent(string adresse)
        {
            return !string.IsNullOrEmpty(adresse) && entrees.TryGetValue(adresse, out Entree e) && e.fini && e.asset == null;
        }

        // ─── Le chargement ------------------------------------------------------------------------
        private static readonly Dictionary<string, Entree> entrees = new Dictionary<string, Entree>(StringComparer.Ordinal);
        private sealed class Entree
        {
            public bool fini;
            public Object asset;
            public List<Action<Object>> attente;
        }

        /// <summary>
        /// One entry per address: the first request creates it and starts the load, and later
        /// requests get the asset once it has finished or join the waiting list. A finished address
        /// with no asset returns null and never calls back.
        /// </summary>
        private static T Demander<T>(string adresse, Action<T> quandPret) where T : Object
        {
            if (string.IsNullOrEmpty(adresse) || VfxCosmetiques.SurLeServeur) return null;
            if (entrees.TryGetValue(adresse, out Entree e))
            {
                if (e.fini) return e.asset as T;
                if (quandPret != null) e.attente.Add(o => quandPret(o as T));
                return null;
            }
            // The entry is stored before the load starts. That way a second request made during
            // loading joins the queue instead of starting another load, and a load that resolves
            // at once finds its entry.
            entrees[adresse] = e = new Entree { attente = new List<Action<Object>>() };
            if (quandPret != null) e.attente.Add(o => quandPret(o as T));
            ChargeurDeRecompenses.Lancer(SolvedexRegistreDeContenu.ResoudreRecompenseAsync<T>(adresse, asset => Arriver(adresse, e, asset)));
            // Un chargement résolu tout de suite rend déjà son asset.
            return e.fini ? e.asset as T : null;
        }

        /// <summary>
        /// The waiting list is swapped out before the callbacks run. A callback that throws is only
        /// logged, so the ones after it still run. Absentes counts the addresses that resolved to
        /// no asset.
        /// </summary>
        private static void Arriver(string adresse, Entree e, Object asset)
        {
            e.fini = true;
            e.asset = asset;
            if (asset == null) Absentes++;
            List<Action<Object>> arrives = e.attente;
            e.attente = new List<Action<Object>>();
            for (int i = 0; i < arrives.Count; i++)
            {
                // Each callback gets the same object, which may be null; the cast to T happens
                // inside the wrapper that Demander added.
                try { arrives[i](asset); }
                catch (Exception err) { Debug.LogWarning("[BBBUI2] UI2_CARTE_RAPPEL_ECHEC adresse=" + adresse + " erreur=" + err.GetType().Name + " " + err.Message); }
            }
        }

        // Un banc pose l'asset directement ; une adresse nulle vide tout.
        public static void PoserPourLesBancs(string adresse, Object asset)
        {
            // A null address clears every entry and resets Absentes to zero.
            if (adresse == null) { entrees.Clear(); Absentes = 0; return; }
            // The posted entry is already finished, so Demander returns it without loading; a null
            // asset makes the address count as known absent.
            entrees[adresse] = new Entree { fini = true, asset = asset, attente = new List<Action<Object>>() };
        }
    }
}
