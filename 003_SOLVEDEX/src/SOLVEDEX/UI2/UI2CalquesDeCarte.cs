/*
 * Creates and styles the stacked image layers of a card. Each layer is a child Image stretched
 * over its parent that ignores pointer hits, can be masked, and carries a UI2CalqueAnime set to a
 * given mode. PeindreLeVraiCadre then colours and configures a frame layer from the banner's rank
 * and an optional palette. The layout helpers reset anchors, offsets, pivot, scale and rotation so
 * that a layer either fills its parent or sits in a fraction of it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2 {
    public static class UI2CalquesDeCarte {
        public static Image Image(string nom, RectTransform parent, Sprite sprite, UI2CalqueAnime.Mode mode) {
            var img = Nouvelle(nom, parent);
            img.sprite = sprite;
            // Aspect is not preserved, so the sprite stretches to the full rect that Etirer gives
            // it.
            img.preserveAspect = false;
            img.gameObject.AddComponent<UI2CalqueAnime>().mode = mode;
            return img;
        }

        public static Image Procedural(string nom, RectTransform parent, UI2CalqueAnime.Mode mode, Color couleur) {
            var img = Nouvelle(nom, parent);
            // With no sprite, a Unity Image draws a solid rect tinted by couleur.
            img.sprite = null;
            img.color = couleur;
            img.gameObject.AddComponent<UI2CalqueAnime>().mode = mode;
            return img;
        }

        public static void PeindreLeVraiCadre(Image bord, UI2BanniereDeCarte banniere, string palette, float rayon, float lisere, float lueur, float dephasage, bool fige, bool bordFonduSiDeBase = false) {
            if (bord == null) return;
            // Rank falls back to 1 when the banner or its content is missing, which gives the
            // lowest-tier look: rank-1 colour, no metal, no glow, period 7.
            var rang = banniere != null && banniere.Contenu != null ? banniere.Contenu.Rang : 1;
            // The plain white frame replaces rank styling only when the caller opts in, the key is
            // exactly "banner_default" (ordinal), and no palette is given.
            if (bordFonduSiDeBase && banniere != null && string.Equals(banniere.Cle, "banner_default", System.StringComparison.Ordinal) && string.IsNullOrEmpty(palette)) {
                PeindreLeBordDeBase(bord, rayon, dephasage, fige);
                return;
            }
            var couleur = UI2Clair.Rarete.De(rang);
            var c = SOLVEDEX.Recompenses.CatalogueDeRecompenses.Actuel;
            // A palette overrides the rarity colour only if a current catalogue exists and
            // resolves that name. Otherwise the rarity colour stays.
            if (!string.IsNullOrEmpty(palette) && c != null) {
                SOLVEDEX.Recompenses.JeuDeCouleurs jc;
                if (c.TryPalette(palette, out jc)) couleur = jc.principale;
            }
            bord.color = couleur;

            // Without a UI2CalqueAnime component, only the colour is applied.
            var anime = bord.GetComponent<UI2CalqueAnime>();
            if (anime == null) return;
            anime.axeOuMetal = rang >= 3;
            anime.filetBlanc = true;
            // Example: rank 3 turns metal on but keeps the glow at 0. Rank 4 also passes lueur
            // through.
            anime.parametres = new Vector4(rayon, lisere, rang >= 4 ? lueur : 0f, 0f);
            // Les rares accélèrent leur halo.
            anime.periode = rang >= 5 ? 5.5f : 7f;
            anime.Dephaser(dephasage);
            anime.Figer(fige);
            anime.Rafraichir();
        }

        // La bannière de base n’a pas de palette authentique à personnaliser.
        private static void PeindreLeBordDeBase(Image bord, float rayon, float dephasage, bool fige) {
            var blanc = UI2Clair.Blanc;
            // White at 0.85 alpha, with no edge width, no glow and no metal, whatever the rank.
            blanc.a = 0.85f;
            bord.color = blanc;

            var anime = bord.GetComponent<UI2CalqueAnime>();
            if (anime == null) return;
            anime.axeOuMetal = false;
            anime.filetBlanc = true;
            anime.parametres = new Vector4(rayon, 0f, 0f, 0f);
            anime.Dephaser(dephasage);
            anime.Figer(fige);
            anime.Rafraichir();
        }

        public static void AncrerAuCentre(RectTransform rt, float fraction) {
            AncrerEnFraction(rt, new Vector2(0.5f, 0.5f), new Vector2(fraction, fraction));
        }

        public static void AncrerEnFraction(RectTransform rt, Vector2 centre, Vector2 taille) {
            // Example: centre (0.5, 0.5) and size (0.6, 0.6) give anchors from 0.2 to 0.8. Zero
            // offsets then make the rect exactly that fraction of the parent.
            rt.anchorMin = centre - taille * 0.5f;
            rt.anchorMax = centre + taille * 0.5f;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
        }

        public static void Etirer(RectTransform rt, float retrait = 0f) {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // A retrait of 10 insets every edge by 10 units. A negative value would extend the
            // rect past the parent.
            rt.offsetMin = new Vector2(retrait, retrait);
            rt.offsetMax = new Vector2(-retrait, -retrait);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
        }

        public static Sprite Glyphe(string identifiant) {
            return UI2Sprites.DansUnAtlas(identifiant);
        }

        private static Image Nouvelle(string nom, RectTransform parent) {
            var go = new GameObject(nom, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var rt = (RectTransform)go.transform;
            // Passing false keeps local values rather than world position, so Etirer can then fit
            // the child to the parent.
            rt.SetParent(parent, false);
            Etirer(rt);
            var img = go.GetComponent<Image>();
            // Decorative layers are not hit-test targets, so they never intercept clicks meant for
            // controls beneath them.
            img.raycastTarget = false;
            img.maskable = true;
            return img;
        }
    }
}
