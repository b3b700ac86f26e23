using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace SOLVEDEX.UI2
{
    // La cuisson du champ de distance signee d'une silhouette (sprite).
    //
    // UN champ par SILHOUETTE, PAS un par bouton : les boutons qui partagent
    // la meme forme partagent la meme cuisson. On cuit au premier usage de la
    // silhouette, on met en cache (MRU, borne a CacheMax), on compte les
    // cuissons.
    //
    // Le champ est dessine dans une texture agrandie du rayon sur chaque bord ;
    // le cadre donne la fenetre occupee par la silhouette dans cette texture.
    public static class UI2ChampDeSilhouette
    {
        public const string NomDuMateriauDeCuisson = "UI2PieceDetoureeSdf";
        /// <summary>
        /// At 64 entries, the least recently used entry is freed before a new sprite is baked.
        /// </summary>
        public const int CacheMax = 64;
        public const int RayonMin = 8;
        public const int RayonMax = 64;
        // Densite du champ en texels par pixel d'affichage.
        public const float TexelsDeChampParPx = 2f;
        public const string ChargementTag = "UI2_CHAMP_DE_SILHOUETTE";

        public sealed class Entree
        {
            public Sprite sprite;
            public RenderTexture champ;
            public int rayon;
            /// <summary>
            /// Field texels per source pixel, kept within (0, 1].
            /// </summary>
            public float echelle = 1f;
            public Vector4 donnees;
            public Vector4 cadre;

            // Un materiau par style pour cette entree : le champ est partage,
            // mais chaque style a son propre materiau de dessin. Ils sont
            // detruits avec l'entree.
            public readonly Dictionary<UI2PieceDetouree.Style, Material> materiaux =
                new Dictionary<UI2PieceDetouree.Style, Material>();
        }

        private static readonly int IdRect = Shader.PropertyToID("_Rect");
        private static readonly int IdCadre = Shader.PropertyToID("_Cadre");
        private static readonly int IdTaille = Shader.PropertyToID("_Taille");
        // Les proprietes que le materiau de dessin lit.
        private static readonly int IdSdfTex = Shader.PropertyToID("_SdfTex");
        private static readonly int IdSdfDonnees = Shader.PropertyToID("_SdfDonnees");
        private static readonly int IdSdfCadre = Shader.PropertyToID("_SdfCadre");
        private static readonly int IdSdfRayon = Shader.PropertyToID("_SdfRayon");
        private static readonly int IdSdfActif = Shader.PropertyToID("_SdfActif");

        private static readonly Dictionary<int, Entree> cache = new Dictionary<int, Entree>();

        // MRU, la tete = la plus recemment consommee : l'eviction prend la queue.
        private static readonly LinkedList<int> ordre = new LinkedList<int>();

        private static Material cuisson;
        private static bool formatResolu;
        private static GraphicsFormat formatDuChamp;

        public static int Cuissons { get; private set; }
        public static int EntreesEnCache => cache.Count;
        public static long MemoireOctets
        {
            get
            {
                long total = 0;
                foreach (var e in cache.Values)
                    if (e.champ != null)
                        total += (long)e.champ.width * e.champ.height
                                 * (e.champ.graphicsFormat == GraphicsFormat.R8G8_UNorm ? 2 : 4);
                return total;
            }
        }

        // Une silhouette se cuit si elle a une texture et n'est pas empaquetee
        // en mode serre.
        public static bool SaitCuire(Sprite sprite)
            => sprite != null && sprite.texture != null
               && (!sprite.packed || sprite.packingMode != SpritePackingMode.Tight);

        // Le materiau detoure d'un sprite pour ce style ; null si le sprite ne
        // se cuit pas ou si le materiau du style manque.
        public static Material Materiau(UI2PieceDetouree.Style style, Sprite sprite, float margePx, float texelsParPx)
        {
            Entree entree = Obtenir(sprite, margePx, texelsParPx);
            if (entree == null) return null;
            if (entree.materiaux.TryGetValue(style, out Material actif) && actif != null)
                return actif;
            var gabarit = UI2Surface.MateriauPartage(UI2PieceDetouree.NomDuMateriau(style));
            if (gabarit == null) return null;
            actif = new Material(gabarit)
            {
                name = gabarit.name + " (" + sprite.name + ")",
                hideFlags = HideFlags.HideAndDontSave,
            };
            actif.SetTexture(IdSdfTex, entree.champ);
            actif.SetVector(IdSdfDonnees, entree.donnees);
            actif.SetVector(IdSdfCadre, entree.cadre);
            // Le rayon en pixels de la silhouette source.
            actif.SetFloat(IdSdfRayon, entree.rayon / Mathf.Max(entree.echelle, 0.0001f));
            actif.SetFloat(IdSdfActif, 1f);
            entree.materiaux[style] = actif;
            return actif;
        }

        // L'echelle du champ (jamais au-dela du natif) et son rayon en texels,
        // d'apres la marge voulue et la densite d'affichage.
        private static void Dimensionner(float margePx, float texelsParPx, out float echelle, out int rayon)
        {
            texelsParPx = Mathf.Max(texelsParPx, 0.01f);
            // For example, at 4 texels/px the scale is 2/4 = 0.5, and at 1 texel/px it is capped
            // to 1, so the field never goes above native resolution.
            echelle = Mathf.Min(1f, TexelsDeChampParPx / texelsParPx);
            // For example, a 6 px margin at 4 texels/px and scale 0.5 gives ceil(12)+1 = 13
            // texels. The result is clamped to 8..64.
            rayon = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(0f, margePx) * texelsParPx * echelle) + 1,
                RayonMin, RayonMax);
        }

        public static Entree Obtenir(Sprite sprite, float margePx, float texelsParPx)
        {
            if (!SaitCuire(sprite))
                return null;

            // The key is the instance id, so a cached entry is reused only if it still holds the
            // same sprite object.
            int clef = sprite.GetInstanceID();
            Dimensionner(margePx, texelsParPx, out float echelle, out int rayon);

            // Une entree en cache n'est reprise que si son champ existe encore
            // et qu'elle porte bien ce sprite.
            if (cache.TryGetValue(clef, out Entree vue)
                && vue.champ != null && vue.sprite == sprite)
            {
                Promouvoir(clef);
                // Radii are compared in source pixels, so an entry that was baked wider is reused
                // for smaller requests.
                if (vue.rayon / vue.echelle >= rayon / echelle - 0.001f)
                    return vue;

                // Le rayon demande depasse celui de la cuisson : on recuit plus
                // large et on met a jour les materiaux deja fabriques.
                float echelleRecuite = Mathf.Max(echelle, vue.echelle);
                if (Cuire(vue, sprite,
                    Mathf.CeilToInt(Mathf.Max(rayon / echelle, vue.rayon / vue.echelle) * echelleRecuite),
                    echelleRecuite))
                {
                    RelierLesMateriaux(vue);
                    return vue;
                }

                // A failed rebake drops the entry and its materials, and the caller falls back to
                // drawing without a field.
                Oublier(clef);
                return null;
            }

            // The entry exists but its field was lost or it belongs to another sprite, so it is
            // freed before the rebake.
            if (vue != null)
                Oublier(clef);

            // Eviction happens before insertion, so the cache never goes over CacheMax.
            Evincer();

            vue = new Entree { sprite = sprite };
            if (!Cuire(vue, sprite, rayon, echelle))
            {
                Liberer(vue);
                return null;
            }

            cache[clef] = vue;
            ordre.AddFirst(clef);
            return vue;
        }

        public static void Vider()
        {
            foreach (var e in cache.Values)
                Liberer(e);
            cache.Clear();
            ordre.Clear();
        }

        private static bool Cuire(Entree vue, Sprite sprite, int rayon, float echelle)
        {
            echelle = Mathf.Clamp(echelle, 0.01f, 1f);
            rayon = Mathf.Clamp(rayon, RayonMin, RayonMax);

            Texture2D source = sprite.texture;
            if (source == null) return false;

            if (cuisson == null)
            {
                cuisson = UI2Surface.MateriauPartage(NomDuMateriauDeCuisson);
                if (cuisson == null)
                {
                    Debug.LogWarning("[BBBUI2] UI2_CHAMP_DE_SILHOUETTE"
                        + " materiau-de-cuisson-absent nom=" + NomDuMateriauDeCuisson
                        + " consequence=repli-sans-champ");
                    return false;
                }
            }
            ResoudreLeFormat();

            var r = sprite.textureRect;
            int cw = Mathf.Max(1, Mathf.CeilToInt(r.width));
            int ch = Mathf.Max(1, Mathf.CeilToInt(r.height));
            // The silhouette is scaled down, then padded by the radius on each edge. For example,
            // 100×40 at 0.5 with radius 8 gives 50×20 inside a 66×36 texture.
            int sw = Mathf.Max(1, Mathf.CeilToInt(cw * echelle));
            int sh = Mathf.Max(1, Mathf.CeilToInt(ch * echelle));
            int tw = sw + 2 * rayon;
            int th = sh + 2 * rayon;

            RenderTexture intermediaire = null;
            try
            {
                // The existing texture is kept when its size still fits, so materials that already
                // point at it stay valid.
                if (vue.champ == null || vue.champ.width != tw || vue.champ.height != th)
                {
                    LibererLeChamp(vue);
                    vue.champ = new RenderTexture(tw, th, 0, formatDuChamp)
                    {
                        name = "UI2ChampDeSilhouette_" + sprite.name,
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        useMipMap = false,
                        autoGenerateMips = false,
                        antiAliasing = 1,
                        hideFlags = HideFlags.HideAndDontSave,
                    };
                    vue.champ.Create();
                }

                intermediaire = RenderTexture.GetTemporary(tw, th, 0, formatDuChamp);
                intermediaire.filterMode = FilterMode.Point;
                intermediaire.wrapMode = TextureWrapMode.Clamp;

                cuisson.SetVector(IdRect, new Vector4(
                    Mathf.Floor(r.xMin), Mathf.Floor(r.yMin),
                    Mathf.Floor(r.xMin) + cw, Mathf.Floor(r.yMin) + ch));
                cuisson.SetVector(IdCadre, new Vector4(rayon, rayon, echelle, 0f));
                cuisson.SetVector(IdTaille, new Vector4(tw, th, 0f, 0f));

                // The first pass reads the sprite rect of the atlas into a temporary texture with
                // point filtering, and the second pass writes the final field.
                Graphics.Blit(source, intermediaire, cuisson, 0);
                Graphics.Blit(intermediaire, vue.champ, cuisson, 1);

                vue.rayon = rayon;
                vue.echelle = echelle;
                // The sprite rect in UV units of the source texture, which the drawing material
                // uses to sample the atlas.
                vue.donnees = new Vector4(
                    Mathf.Floor(r.xMin) / source.width,
                    Mathf.Floor(r.yMin) / source.height,
                    (float)cw / source.width,
                    (float)ch / source.height);
                // Le cadre : la fenetre occupee par la silhouette dans la
                // texture du champ.
                vue.cadre = new Vector4(
                    (float)rayon / tw, (float)rayon / th,
                    (float)sw / tw, (float)sh / th);

                Cuissons++;
                return true;
            }
            catch (System.Exception exc)
            {
                Debug.LogWarning("[BBBUI2] UI2_CHAMP_DE_SILHOUETTE"
                    + " sprite=" + sprite.name
                    + " echec=" + exc.GetType().Name + " " + exc.Message
                    + " consequence=repli-sans-champ");
                return false;
            }
            finally
            {
                // The temporary texture is returned even when the bake throws.
                if (intermediaire != null)
                    RenderTexture.ReleaseTemporary(intermediaire);
            }
        }

        // Deux canaux 8 bits si le rendu y est supporte, sinon RGBA 8 bits.
        private static void ResoudreLeFormat()
        {
            if (formatResolu) return;
            formatDuChamp = SystemInfo.IsFormatSupported(GraphicsFormat.R8G8_UNorm, GraphicsFormatUsage.Render)
                ? GraphicsFormat.R8G8_UNorm
                : GraphicsFormat.R8G8B8A8_UNorm;
            formatResolu = true;
        }

        // Apres une recuisson, les materiaux deja fabriques relisent le champ.
        private static void RelierLesMateriaux(Entree vue)
        {
            foreach (var paire in vue.materiaux)
            {
                if (paire.Value == null) continue;
                paire.Value.SetTexture(IdSdfTex, vue.champ);
                paire.Value.SetVector(IdSdfDonnees, vue.donnees);
                paire.Value.SetVector(IdSdfCadre, vue.cadre);
                paire.Value.SetFloat(IdSdfRayon, vue.rayon / Mathf.Max(vue.echelle, 0.0001f));
            }
        }

        // L'eviction MRU : on retire la queue tant que le cache est plein.
        private static void Evincer()
        {
            // The ordre.Count test stops the loop if the list and the dictionary ever get out of
            // step.
            while (cache.Count >= CacheMax && ordre.Count > 0)
            {
                int clef = ordre.Last.Value;
                ordre.RemoveLast();
                if (cache.TryGetValue(clef, out Entree aEvincee))
                {
                    Liberer(aEvincee);
                    cache.Remove(clef);
                }
            }
        }

        // La promotion en tete : une reprise depuis le cache compte comme une
        // consommation.
        private static void Promouvoir(int clef)
        {
            var noeud = ordre.Find(clef);
            if (noeud != null && noeud != ordre.First)
            {
                ordre.Remove(noeud);
                ordre.AddFirst(noeud);
            }
        }

        // L'eviction d'une seule clef.
        private static void Oublier(int clef)
        {
            if (cache.TryGetValue(clef, out Entree morte))
            {
                Liberer(morte);
                cache.Remove(clef);
            }
            ordre.Remove(clef);
        }

        // Libere le champ et detruit les materiaux de l'entree.
        private static void Liberer(Entree e)
        {
            if (e == null) return;
            LibererLeChamp(e);
            foreach (var m in e.materiaux.Values)
                Detruire(m);
            e.materiaux.Clear();
        }

        private static void LibererLeChamp(Entree e)
        {
            if (e.champ == null) return;
            e.champ.Release();
            Detruire(e.champ);
            e.champ = null;
        }

        private static void Detruire(Object objet)
        {
            if (objet == null) return;
            // Outside play mode Destroy is not allowed, so the edit-mode path destroys
            // immediately.
            if (Application.isPlaying)
            {
                Object.Destroy(objet);
                return;
            }
            Object.DestroyImmediate(objet);
        }
    }
}
