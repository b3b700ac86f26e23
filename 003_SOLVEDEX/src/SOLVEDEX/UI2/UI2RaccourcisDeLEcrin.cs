/*
 * Turns a set of key and pad presses into a single gesture, in a fixed priority order, and
 * provides the index and section arithmetic that follows from it. Keyboard keys count only when
 * `saisie` is false, while pad buttons always count, and a sheet (`feuille`) blocks everything in
 * `Resoudre`. A sheet uses `TabDeLaFeuille` for Tab alone, and `CibleVisee` then cycles the focus
 * index. Digit gestures and Collection map to sections through the section table.
 */
namespace SOLVEDEX.UI2
{
    public static class UI2RaccourcisDeLEcrin
    {
        /// <summary>
        /// Holds the presses the caller has read; several may be true at once, and the resolver
        /// order decides which one wins.
        /// </summary>
        public struct Appuis
        {
            public bool chiffre1;
            public bool chiffre2;
            public bool chiffre3;
            public bool chiffre4;
            public bool chiffre5;
            public bool toucheC;
            public bool toucheF;
            public bool entree;
            public bool echap;
            public bool lb;
            public bool rb;
            public bool y;
            public bool x;
            public bool vue;
            public bool menu;
            public bool tab;
            public bool maj;
        }

        public enum Geste
        {
            Aucun,
            Section1,
            Section2,
            Section3,
            Section4,
            Section5,
            Collection,
            Amis,
            Jouer,
            Reglages,
            SectionVoisineGauche,
            SectionVoisineDroite,
            QuitterLeJeu,
            CibleSuivante,
            CiblePrecedente,
        }

        public static Geste Resoudre(
            Appuis a,
            bool saisie,
            bool feuille,
            bool entreeValideeParLeFocus,
            bool sortiePermise)
        {
            // La feuille redonne ces touches à son propre câblage.
            if (feuille)
            {
                return Geste.Aucun;
            }
            // When `saisie` is true, all keyboard keys are skipped and only the pad buttons below
            // can produce a gesture.
            if (!saisie)
            {
                // The first true key wins; for example, digit 2 pressed together with C resolves
                // to `Section2`.
                if (a.chiffre1) return Geste.Section1;
                if (a.chiffre2) return Geste.Section2;
                if (a.chiffre3) return Geste.Section3;
                if (a.chiffre4) return Geste.Section4;
                if (a.chiffre5) return Geste.Section5;
                if (a.toucheC) return Geste.Collection;
                if (a.toucheF) return Geste.Amis;
                // Un widget qui a le focus porte déjà la validation :
                // passer par ici validerait deux fois.
                if (a.entree && !entreeValideeParLeFocus) return Geste.Jouer;
                // Escape quits only when the caller allows leaving; otherwise it falls through to
                // the pad checks.
                if (a.echap && sortiePermise) return Geste.QuitterLeJeu;
                if (a.tab)
                {
                    return a.maj ? Geste.CiblePrecedente : Geste.CibleSuivante;
                }
            }
            // Les manettes restent des commandes de section et non de champ.
            if (a.x) return Geste.Jouer;
            // Pad priority is X, Y, View, Menu, LB, RB, so X together with Y yields `Jouer`.
            if (a.y) return Geste.Collection;
            if (a.vue) return Geste.Amis;
            if (a.menu) return Geste.Reglages;
            if (a.lb) return Geste.SectionVoisineGauche;
            if (a.rb) return Geste.SectionVoisineDroite;
            return Geste.Aucun;
        }

        // La feuille qui se retrouve sans cible dehors prend Tab pour relancer
        // le parcours : sans cela plus aucun widget ne porte l'écoute et tous
        // les raccourcis se taisent.
        public static Geste TabDeLaFeuille(Appuis a, bool saisie)
        {
            // Nothing but Tab is resolved here, and it too is ignored when `saisie` is true.
            if (saisie || !a.tab)
            {
                return Geste.Aucun;
            }
            return a.maj ? Geste.CiblePrecedente : Geste.CibleSuivante;
        }

        public static int CibleVisee(int courant, int nombre, bool inverse)
        {
            // An empty set of targets has no index, so the result is -1.
            if (nombre <= 0)
            {
                return -1;
            }
            // An index out of range restarts at an edge: 0 going forward, the last index going
            // backward.
            if (courant < 0 || courant >= nombre)
            {
                return inverse ? nombre - 1 : 0;
            }
            // The extra `+ nombre` keeps the step positive: from 0 of 3 backward gives (-1 % 3 +
            // 3) % 3 = 2, and from 2 forward gives 0.
            return ((courant + (inverse ? -1 : 1)) % nombre + nombre) % nombre;
        }

        public static UI2TableDesSections.Entree SectionOuverteParLeGeste(Geste g)
        {
            // Digit gestures open the section of that digit, Collection opens its own section, and
            // every other gesture opens nothing.
            var chiffre = ChiffreDe(g);
            if (chiffre > 0)
            {
                return UI2TableDesSections.DuChiffre(chiffre);
            }
            if (g != Geste.Collection)
            {
                return null;
            }
            return UI2TableDesSections.De(UI2TableDesSections.Section.Collection);
        }

        /// <summary>
        /// -1 marks a gesture that is not a digit, which `SectionOuverteParLeGeste` tests with
        /// `&gt; 0`.
        /// </summary>
        public static int ChiffreDe(Geste g)
        {
            switch (g)
            {
                case Geste.Section1:
                    return 1;
                case Geste.Section2:
                    return 2;
                case Geste.Section3:
                    return 3;
                case Geste.Section4:
                    return 4;
                case Geste.Section5:
                    return 5;
                default:
                    return -1;
            }
        }
    }
}
