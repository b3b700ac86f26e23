using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Couche 3 - infobulles flottantes dans leur propre Canvas, superieur a
    /// la couche menu. La plaque y est RE-PARENTEE temporairement : la couche
    /// ralentit + assombrit dessous, une infobulle affichee PAR-DESSUS la
    /// modale ne doit pas etre "punie" par la coupe-respiration.
    /// </summary>
    public static class UI2CoucheInfobulle
    {
        public const string NomDeLaCouche = "UI2CoucheInfobulle";
        public const string Tag = "UI2_COUCHE_INFOBULLE";
        // Au-dessus du menu et de la modale.
        public const int OrdreDeTri = 30000;

        private static GameObject objetCouche;
        private static RectTransform racine;
        // plaque virtuelle -> parent d'origine pendant la surelevation.
        private static readonly System.Collections.Generic.Dictionary<RectTransform, RectTransform> retours =
            new System.Collections.Generic.Dictionary<RectTransform, RectTransform>();

        public static RectTransform Racine { get { return racine; } }
        /// <summary>
        /// True as long as at least one plaque is currently raised.
        /// </summary>
        public static bool Heberge => racine != null && racine.childCount > 0;

        /// <summary>
        /// Monte la plaque sur la couche infobulle tout en memorisant son
        /// parent d'origine. SANS garantie du PrefabEpingler : ne servir que
        /// pour un recalcage de juste-affichage (appeler Rendre ensuite).
        /// Retourne le parent d'origine, ou null si le montage a echoue.
        /// </summary>
        public static RectTransform Heberger(RectTransform plaque)
        {
            // Un second affichage AVANT le retour en attente unique du
            // systeme Unity ne doit pas changer l'occupant du slot : on
            // conserve l'origine deja memorisee.
            RectTransform existante = null;
            // Taking the entry out cancels its pending return, so the willRenderCanvases pass
            // cannot pull the plaque back down while it is being displayed again.
            if (plaque != null && retours.TryGetValue(plaque, out existante))
            {
                retours.Remove(plaque);
            }
            // Outside play mode the plaque is never moved, but a pending origin is still given
            // back and its return is cancelled.
            if (plaque == null || !Application.isPlaying)
            {
                return existante;
            }
            // When the plaque already sits on the layer and no pending entry was found, this
            // returns null, which the caller reads as "no origin".
            if (plaque.parent == racine)
            {
                return existante; // deja hebergee : deuxieme affichage
            }
            // Reuse the origin remembered by a pending return, if there is one, so that a second
            // display before the return goes back to the first parent rather than to the tooltip
            // layer.
            RectTransform parent = existante != null ? existante : plaque.parent as RectTransform;
            if (parent == null)
            {
                return null;
            }
            Canvas hote = plaque.GetComponentInParent<Canvas>();
            if (!Assurer(hote != null ? hote.rootCanvas : null))
            {
                return null;
            }
            // worldPositionStays false keeps the local layout values; the scale is then forced to
            // 1 so the host's scale is not carried over.
            plaque.SetParent(racine, false);
            plaque.localScale = Vector3.one;
            return parent;
        }

        /// <summary>
        /// Rend la plaque a son parent d'origine une fois son layout resolu.
        /// Exige le PrefabEpingler de l'appelant.
        /// </summary>
        public static void Rendre(RectTransform plaque, RectTransform parentDOrigine)
        {
            if (plaque == null || parentDOrigine == null)
            {
                return;
            }
            if (plaque.parent == parentDOrigine)
            {
                return;
            }
            // A second Rendre on the same plaque overwrites the destination, so only the last
            // origin counts.
            retours[plaque] = parentDOrigine;
            // Retour en attente UNIQUE : sans ce Remove prealable, plusieurs
            // LayoutRebuild effaces sur la couche infobulle abonneraient le
            // handler plusieurs fois, et un second activation repasserait
            // sur une plaque deja rendue (no-op silencieux, slot liberable).
            Canvas.willRenderCanvases -= RendreLesPlaques;
            Canvas.willRenderCanvases += RendreLesPlaques;
        }

        private static void RendreLesPlaques()
        {
            // Unsubscribing first makes the handler run once for each Rendre batch; a later Rendre
            // subscribes it again.
            Canvas.willRenderCanvases -= RendreLesPlaques;
            if (retours.Count == 0)
            {
                return;
            }
            // Copy the pending returns before clearing them: Destroy or SetParent may trigger a
            // new Rendre, which must not change the dictionary while it is being enumerated.
            var taches = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<RectTransform, RectTransform>>(retours);
            retours.Clear();
            foreach (var tache in taches)
            {
                RectTransform plaque = tache.Key;
                if (plaque == null)
                {
                    continue;
                }
                // Parent d'origine disparu (hote detruit pendant le cycle de
                // vie de l'infobulle) : on detruit la plaque plutot que de
                // la laisser orpheline sur la couche.
                if (tache.Value == null)
                {
                    // Destroy is deferred and only valid in play mode; in the editor,
                    // DestroyImmediate is required.
                    if (Application.isPlaying)
                    {
                        UnityEngine.Object.Destroy(plaque.gameObject);
                    }
                    else
                    {
                        UnityEngine.Object.DestroyImmediate(plaque.gameObject);
                    }
                    continue;
                }
                plaque.SetParent(tache.Value, false);
                plaque.localScale = Vector3.one;
            }
        }

        private static bool Assurer(Canvas hote)
        {
            if (objetCouche == null)
            {
                objetCouche = new GameObject(
                    NomDeLaCouche,
                    typeof(RectTransform),
                    typeof(Canvas),
                    typeof(CanvasScaler));
                // DontSave and DontDestroyOnLoad keep a single layer across scene loads without
                // writing it into the scene.
                objetCouche.hideFlags = HideFlags.DontSave;
                UnityEngine.Object.DontDestroyOnLoad(objetCouche);
                racine = objetCouche.GetComponent<RectTransform>();
                int layerMenu = UI2Build.ResolveMenuLayer();
                if (layerMenu >= 0)
                {
                    objetCouche.layer = layerMenu;
                }
                Debug.Log("[BBBUI2] " + Tag + " creee ordre=" + OrdreDeTri);
            }
            // These settings are applied again on every call, so the layer follows the current
            // host's channels and scale each time.
            Canvas canvas = objetCouche.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = OrdreDeTri;
            // Rail shader : une infobulle (effet de survol, contour d'erreur)
            // ne doit pas perdre ses channels a cause de cette couche.
            if (hote != null)
            {
                canvas.additionalShaderChannels = hote.additionalShaderChannels;
                canvas.pixelPerfect = hote.pixelPerfect;
            }
            UI2CoucheModale.RecopierLeScaler(
                objetCouche.GetComponent<CanvasScaler>(),
                hote != null ? hote.GetComponent<CanvasScaler>() : null);
            // Echelle du canvas hote recopiee telle quelle.
            if (hote != null)
            {
                canvas.scaleFactor = hote.scaleFactor;
            }
            objetCouche.SetActive(true);
            return racine != null;
        }

        /// <summary>Reset statique pour les tests.</summary>
        public static void ReinitialiserPourTests()
        {
            // Flush pending returns before destroying the layer, otherwise the plaques would be
            // destroyed with it.
            RendreLesPlaques();
            if (objetCouche != null)
            {
                UnityEngine.Object.DestroyImmediate(objetCouche);
            }
            objetCouche = null;
            racine = null;
        }
    }
}
