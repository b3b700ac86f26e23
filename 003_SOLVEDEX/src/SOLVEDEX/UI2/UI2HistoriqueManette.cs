/*
 * Adds gamepad focus visuals to logbook rows and wires explicit navigation between them. Preparer
 * stacks a faint full-size veil, 2-unit top and bottom lines, a small left marker and a
 * transparent hit area under a row, then adds a Button and gives the four focus graphics to
 * UI2FocusHistorique. Chainer takes a list of Selectables, such as those Preparer returns, and
 * links them into a vertical chain with down, left and right exits. Relier then points those exits
 * back at the ends of the chain. The focus tints are read from the current palette on each access,
 * so a palette change is picked up the next time a row is prepared.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Couches focus du logbook pour la navigation manette.</summary>
    public static class UI2HistoriqueManette
    {
        public const float AlphaDuVoileDeFocus = .09f;
        public const float AlphaDesFiletsDeFocus = .92f;
        public const float AlphaDeLaLueurDeFocus = .38f;
        public const float AlphaDeLaSousLigneDeFocus = .92f;
        /// <summary>
        /// Only the alpha of the palette colour is replaced, so these tints follow whatever
        /// goldBright the current palette holds.
        /// </summary>
        public static Color TeinteDeLaLueurDeFocus => AvecAlpha(UI2Palette.Current.goldBright, AlphaDeLaLueurDeFocus);
        public static Color TeinteDuVoileDeFocus => AvecAlpha(UI2Palette.Current.goldBright, AlphaDuVoileDeFocus);
        public static Color TeinteDesFiletsDeFocus => AvecAlpha(UI2Palette.Current.goldBright, AlphaDesFiletsDeFocus);

        /// <summary>Ligne passive: couches focus et cible d'interaction transparente.</summary>
        public static UnityEngine.UI.Selectable Preparer(GameObject ligne)
        {
            if (ligne == null) return null;
            Button existant = ligne.GetComponent<Button>();
            // A row that already has a Button is returned as it is, so calling Preparer twice on
            // the same row does not stack a second set of layers.
            if (existant != null) return existant;
            UI2Palette palette = UI2Palette.Current;
            Image voile = ImagePleine(ligne.transform as RectTransform, "VoileFocus", TeinteDuVoileDeFocus, false);
            // Moving the veil to the first sibling draws it behind the row's existing content,
            // while the lines, marker and hit area added next are drawn on top.
            voile.transform.SetAsFirstSibling();
            Image filetHaut = Filet(ligne.transform as RectTransform, "FiletFocusHaut", true, TeinteDesFiletsDeFocus);
            Image filetBas = Filet(ligne.transform as RectTransform, "FiletFocusBas", false, TeinteDesFiletsDeFocus);
            Image repere = Repere(ligne.transform as RectTransform, palette.goldBright);
            // The alpha is zero but raycastTarget is on, so the whole row catches pointer input
            // without showing anything.
            Image cibleInteraction = ImagePleine(ligne.transform as RectTransform, "CibleInteraction", new Color(1, 1, 1, 0), true);
            Button bouton = ligne.AddComponent<Button>();
            // With Transition.None the Button never tints itself, and focus is shown only through
            // the layers handed to UI2FocusHistorique.
            bouton.transition = Selectable.Transition.None; bouton.targetGraphic = cibleInteraction;
            // Explicit mode stops Unity from picking neighbours automatically until Chainer sets
            // the links.
            Navigation navigation = bouton.navigation; navigation.mode = Navigation.Mode.Explicit; bouton.navigation = navigation;
            ligne.AddComponent<UI2FocusHistorique>().Configurer(new Graphic[] { voile, filetHaut, filetBas, repere });
            return bouton;
        }

        public static void Chainer(System.Collections.Generic.IList<Selectable> entrees, Selectable sortieBas, Selectable sortieGauche, Scrollbar ascenseur)
        {
            // A null or empty list changes nothing, including the exit selectables.
            if (entrees == null || entrees.Count == 0) return;
            for (int index = 0; index < entrees.Count; index++)
            {
                Selectable entree = entrees[index]; if (entree == null) continue;
                Navigation navigation = entree.navigation; navigation.mode = Navigation.Mode.Explicit;
                // The first row's up link points to itself and the last row's down link goes to
                // sortieBas, or to itself when that is null. For rows A, B, C with exit X: A goes
                // up to A and down to B, and C goes down to X.
                navigation.selectOnUp = index > 0 ? entrees[index - 1] : entree;
                navigation.selectOnDown = index + 1 < entrees.Count ? entrees[index + 1] : (sortieBas != null ? sortieBas : entree);
                // A null sortieGauche or ascenseur leaves that direction with no target, so left
                // or right does nothing.
                navigation.selectOnLeft = sortieGauche;
                navigation.selectOnRight = ascenseur;
                entree.navigation = navigation;
            }
            Selectable premiere = entrees[0], derniere = entrees[entrees.Count - 1];
            // The reverse links let focus come back: up from sortieBas lands on the last row and
            // right from sortieGauche on the first. Relier skips the link when either end is null.
            RelierVersLeHaut(sortieBas, derniere);
            RelierVersLaDroite(sortieGauche, premiere);
            // Only the scrollbar's left link is set, pointing at the first row, and its other
            // directions keep their values.
            if (ascenseur != null) { Navigation navigation = ascenseur.navigation; navigation.mode = Navigation.Mode.Explicit; navigation.selectOnLeft = premiere; ascenseur.navigation = navigation; }
        }
        public static void RelierVersLeHaut(Selectable source, Selectable cible) { Relier(source, cible, true); }
        public static void RelierVersLaDroite(Selectable source, Selectable cible) { Relier(source, cible, false); }
        /// <summary>
        /// Sets a single direction and keeps the source's other links, switching it to explicit
        /// mode.
        /// </summary>
        private static void Relier(Selectable source, Selectable cible, bool versLeHaut)
        {
            if (source == null || cible == null) return;
            Navigation navigation = source.navigation; navigation.mode = Navigation.Mode.Explicit;
            if (versLeHaut) navigation.selectOnUp = cible; else navigation.selectOnRight = cible;
            source.navigation = navigation;
        }

        private static Image ImagePleine(RectTransform parent, string nom, Color couleur, bool raycast)
        {
            GameObject objet = new GameObject(nom, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform rect = objet.GetComponent<RectTransform>(); rect.SetParent(parent, false);
            // Anchors at 0 and 1 with a zero sizeDelta stretch the image over the whole parent.
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.pivot = new Vector2(.5f, .5f); rect.anchoredPosition = Vector2.zero; rect.sizeDelta = Vector2.zero;
            Image image = objet.GetComponent<Image>(); image.color = couleur; image.raycastTarget = raycast; return image;
        }
        private static Image Filet(RectTransform parent, string nom, bool enHaut, Color couleur)
        {
            Image image = ImagePleine(parent, nom, couleur, false); RectTransform rect = image.rectTransform;
            // Both anchors sit on the same edge and the pivot y matches it, so the 2-unit line
            // spans the row's width just inside the top or bottom edge.
            float y = enHaut ? 1f : 0f; rect.anchorMin = new Vector2(0, y); rect.anchorMax = new Vector2(1, y); rect.pivot = new Vector2(.5f, y); rect.sizeDelta = new Vector2(0, 2);
            return image;
        }
        private static Image Repere(RectTransform parent, Color couleur)
        {
            Image image = ImagePleine(parent, "RepereFocus", couleur, false); RectTransform rect = image.rectTransform;
            // A 5 by 28 bar anchored at the middle of the left edge, shifted 4 units to the right.
            rect.anchorMin = new Vector2(0, .5f); rect.anchorMax = new Vector2(0, .5f); rect.pivot = new Vector2(0, .5f); rect.anchoredPosition = new Vector2(4, 0); rect.sizeDelta = new Vector2(5, 28);
            return image;
        }
        private static Color AvecAlpha(Color couleur, float alpha) { return new Color(couleur.r, couleur.g, couleur.b, alpha); }
    }
}
