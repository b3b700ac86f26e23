using UnityEngine;
using UnityEngine.InputSystem;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La manette et le clavier qui vont d'onglet en onglet : les épaules
    /// ouvrent la section voisine, les touches de chiffre sautent à la section
    /// de ce chiffre. Le geste n'est lu que par l'écran au sommet de la pile.
    /// </summary>
    public static class UI2BoucleDesSections
    {
        /// <summary>
        /// Une passe : l'épaule gauche ou droite ouvre la section voisine, un
        /// chiffre saute à sa section — ou revient à la racine de l'onglet
        /// quand on est dans une de ses sous-pages. Rend <c>true</c> si la
        /// passe a joué.
        /// </summary>
        public static bool Lire(UI2MenuBase hote)
        {
            // A null host reads no gesture; the method is static and keeps no state between
            // frames.
            if (hote == null) return false;

            // Le geste est le même à l'accueil, dans une page d'écran et dans
            // la sous-page d'un onglet : il va d'onglet en onglet.
            var manette = Gamepad.current;
            var boutons = Keyboard.current;
            var sensB = manette != null ? UI2TableDesSections.SensDesEpaules(manette.leftShoulder.wasPressedThisFrame,
                                                                             manette.rightShoulder.wasPressedThisFrame) : 0;
            var chiffreB = boutons != null ? ChiffreDeLImage(boutons) : 0;
            // Nothing was pressed this frame, so the chrome and the stack are not looked up at
            // all.
            if (sensB == 0 && chiffreB == 0) return false;
            var chromeB = UI2RelaisDeChrome.ChromeDe(hote.Wrapper);
            // Suspension comes either from the host itself or from its chrome while that chrome
            // holds the gestures.
            var suspenduB = hote.GestesDeSectionSuspendus
                || (chromeB != null && chromeB.OccupeLesGestes);
            var racineB = RacineDeLaSousPage(hote);
            // With no tab root in the stack and the gesture starting from home, there is no
            // current tab to step from.
            if (racineB == null && RevientALAccueil(hote))
            {
                // Une sous-page sans racine d'onglet dans la pile : les
                // épaules partent de l'accueil, les chiffres vont droit à
                // leur section.
                if (UI2MenuBase.UneSaisieDeTexteALaMain() || !hote.IsTopMenu()
                    || suspenduB) return false;
                // A shoulder takes precedence over a digit pressed in the same frame; Voisine with
                // a null section starts from home.
                var section = sensB != 0
                    ? UI2TableDesSections.Voisine(null, sensB)
                    : UI2TableDesSections.DuChiffre(chiffreB);
                return section != null && Ouvrir(hote, section);
            }
            // L'entrée de l'onglet : celle de la racine, sinon celle de l'écran.
            var ici = racineB != null
                ? UI2TableDesSections.DeLEcran(racineB.ScreenName)
                : UI2TableDesSections.DeLEcran(hote.ScreenName);
            // Le chiffre de l'onglet où l'on se trouve, depuis une de ses
            // sous-pages, revient à sa racine.
            if (racineB != null && sensB == 0 && ici != null && chiffreB == ici.chiffre
                && !suspenduB && hote.IsTopMenu() && !UI2MenuBase.UneSaisieDeTexteALaMain())
            {
                return RevenirALaRacine(hote);
            }
            // A gesture that does not play leaves the stack as it is and reports false.
            if (!Resoudre(ici, sensB, chiffreB, UI2MenuBase.UneSaisieDeTexteALaMain(),
                          hote.IsTopMenu(), suspenduB, out var cible)) return false;
            // A null target means going back; from a sub-page with a root that means returning
            // home, otherwise the host's own back path.
            if (cible == null)
            {
                if (racineB != null) return RevenirALAccueil(hote);
                hote.RevenirParLeRetour();
                return true;
            }
            return Ouvrir(hote, cible);
        }

        /// <summary>
        /// La racine de la sous-page : l'ancêtre le plus proche dont l'écran
        /// porte une section. Nulle pour l'écrin, pour un écran de section
        /// lui-même et pour une sous-page posée sur l'écrin.
        /// </summary>
        public static UI2MenuBase RacineDeLaSousPage(UI2MenuBase hote)
        {
            // The home screen and any screen that carries a section are roots themselves, so they
            // have no root above them.
            if (hote == null || hote is UI2EcrinScreen || UI2TableDesSections.DeLEcran(hote.ScreenName) != null)
                return null;
            // The walk goes from the rank just below the host down to rank 0, so the nearest
            // ancestor wins.
            for (int rang = UI2Menus.RangDansLaPile(hote) - 1; rang >= 0; rang--)
            {
                var ancetre = UI2Menus.EcranOuvertAuRang(rang);
                // Reaching the home screen, or a gap in the stack, ends the search with no root.
                if (ancetre == null || ancetre is UI2EcrinScreen) return null;
                if (UI2TableDesSections.DeLEcran(ancetre.ScreenName) != null) return ancetre;
            }
            return null;
        }

        /// <summary>
        /// La section parente d'une sous-page : celle de l'ancêtre le plus
        /// proche dont l'écran porte une section. Rend <c>true</c> avec une
        /// section nulle quand cet ancêtre est l'écrin, <c>false</c> quand la
        /// pile n'en porte aucune.
        /// </summary>
        public static bool SectionParente(UI2MenuBase hote, out UI2TableDesSections.Section? section)
        {
            section = null;
            // Only screens flagged as section sub-pages have a parent section; anything else
            // reports false.
            if (hote == null || !hote.EstUneSousPageDeSection) return false;
            for (int rang = UI2Menus.RangDansLaPile(hote) - 1; rang >= 0; rang--)
            {
                var ancetre = UI2Menus.EcranOuvertAuRang(rang);
                if (ancetre == null) return false;
                // Home found first: true with a null section, which EstUneSousPageDeLEcrin relies
                // on.
                if (ancetre is UI2EcrinScreen)
                {
                    return true;
                }
                var entree = UI2TableDesSections.DeLEcran(ancetre.ScreenName);
                if (entree != null)
                {
                    section = entree.section;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Une sous-page d'onglet dont l'ancêtre est l'écrin.</summary>
        public static bool EstUneSousPageDeLEcrin(UI2MenuBase hote)
        {
            return SectionParente(hote, out var section) && section == null;
        }

        /// <summary>Une sous-page d'onglet dont la pile ne porte pas de
        /// section.</summary>
        public static bool EstUneSousPageSansParent(UI2MenuBase hote)
            => hote != null && hote.EstUneSousPageDeSection
               && UI2Menus.RangDansLaPile(hote) > 0
               && !SectionParente(hote, out _);

        /// <summary>L'une ou l'autre : le geste part alors de l'accueil.</summary>
        public static bool RevientALAccueil(UI2MenuBase hote)
            => EstUneSousPageDeLEcrin(hote) || EstUneSousPageSansParent(hote);

        /// <summary>Revenir à la racine d'onglet de la sous-page ; rend
        /// <c>false</c> s'il n'y en a pas.</summary>
        public static bool RevenirALaRacine(UI2MenuBase hote)
        {
            var racine = RacineDeLaSousPage(hote);
            return racine != null && UI2Menus.RevenirA(racine);
        }

        /// <summary>
        /// Returns to the screen at rank 0; false when there is none or when the host is that
        /// screen.
        /// </summary>
        public static bool RevenirALAccueil(UI2MenuBase hote)
        {
            var ecrin = UI2Menus.EcranOuvertAuRang(0);
            // A host at rank 0 is already home, so there is nothing to go back to.
            if (ecrin == null || ecrin == hote) return false;
            return UI2Menus.RevenirA(ecrin);
        }

        /// <summary>Résout un geste sans le jouer : rend <c>true</c> si le
        /// geste se joue (et pose alors <paramref name="cible"/>, nulle =
        /// revenir en arrière).</summary>
        public static bool Resoudre(UI2TableDesSections.Entree ici, int sens, int chiffre,
                                    bool saisieEnCours, bool auSommet, bool suspendu,
                                    out UI2TableDesSections.Entree cible)
        {
            cible = null;
            // Any of these conditions blocks the gesture before either input is looked at.
            if (ici == null || saisieEnCours || !auSommet || suspendu) return false;
            if (sens != 0)
            {
                cible = UI2TableDesSections.Voisine(ici.section, sens);
                return true;
            }
            // Le chiffre de l'onglet courant ne fait rien : on reste sur
            // place, la pile inchangée.
            cible = UI2TableDesSections.DuChiffre(chiffre);
            // A digit with no section, or the digit of the current tab, does not play.
            return cible != null && !ReferenceEquals(cible, ici);
        }

        /// <summary>Ouvre l'écran d'une section à la place de la page (et de
        /// sa racine d'onglet s'il y en a une), en franchissant d'abord la
        /// frontière de recherche que cet écran porte éventuellement.</summary>
        public static bool Ouvrir(UI2MenuBase page, UI2TableDesSections.Entree entree)
        {
            var cible = entree.ecran;
            // The target screen must be registered with UI2Menus, otherwise nothing opens.
            if (!UI2Menus.Has(cible)) return false;
            var racine = RacineDeLaSousPage(page);
            // Depuis une sous-page qui revient à l'accueil, l'écran au rang 1
            // tient lieu de racine s'il n'est pas la page elle-même.
            if (racine == null && RevientALAccueil(page))
            {
                var bordure = UI2Menus.EcranOuvertAuRang(1);
                // The page itself is never its own root, otherwise it would be replaced twice.
                racine = bordure != null && bordure != page ? bordure : null;
            }
            // The replacement is wrapped in a delegate so that it can run either now or after the
            // search boundary.
            System.Func<bool> remplacer = racine != null
                ? () => UI2Menus.RemplacerLaSousPageEtSaRacine(cible, page, racine)
                : () => UI2Menus.Remplacer(cible, page);
            if (UI2SearchBoundary.EstUneFrontiere(cible, out var frontiere))
            {
                // Once the replacement is deferred behind the boundary, its result is not known
                // here, so true is returned.
                UI2SearchBoundary.Franchir(frontiere, () => { remplacer(); });
                return true;
            }
            return remplacer();
        }

        /// <summary>
        /// Keys 1 to 5, top row or numpad; the lowest digit pressed this frame wins, and 0 means
        /// none.
        /// </summary>
        private static int ChiffreDeLImage(Keyboard k)
        {
            if (k.digit1Key.wasPressedThisFrame || k.numpad1Key.wasPressedThisFrame) return 1;
            if (k.digit2Key.wasPressedThisFrame || k.numpad2Key.wasPressedThisFrame) return 2;
            if (k.digit3Key.wasPressedThisFrame || k.numpad3Key.wasPressedThisFrame) return 3;
            if (k.digit4Key.wasPressedThisFrame || k.numpad4Key.wasPressedThisFrame) return 4;
            if (k.digit5Key.wasPressedThisFrame || k.numpad5Key.wasPressedThisFrame) return 5;
            return 0;
        }
    }
}
