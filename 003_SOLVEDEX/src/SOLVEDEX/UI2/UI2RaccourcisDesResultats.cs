namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Traduit les appuis du clavier et de la manette en un geste de l'écran des résultats
    /// ou du journal des moments ; au plus un geste par appui.
    /// </summary>
    public static class UI2RaccourcisDesResultats
    {
        public enum Geste
        {
            Aucun,
            Rejouer,
            Continuer,
            OuvrirLesDetails,
            FermerLesDetails,
            Regarder,
            PasserLAnimation,
            Primaire,
            Ajuster,
            Lien,
            MomentSuivant,
        }

        public struct Appuis
        {
            public bool entree, echap, toucheD, espace;
            public bool a, b, x, y;
        }

        /// <summary>L'écran des résultats.</summary>
        public static Geste DesResultats(Appuis a, bool tiroirOuvert, bool replayPret,
                                         bool arriveeEnCours, bool entreeAuFocus)
        {
            // While the details drawer is open, it takes every press. Only closing, and watching
            // once the replay is ready, pass through.
            if (tiroirOuvert)
            {
                if (a.b || a.echap || a.y || a.toucheD) return Geste.FermerLesDetails;
                if (a.x && replayPret) return Geste.Regarder;
                return Geste.Aucun;                       // A sur Continuer n'en sort pas
            }
            // The order sets priority when several keys arrive in the same press: continue, then
            // details, then replay, then skip.
            if (a.b || a.echap) return Geste.Continuer;
            if (a.y || a.toucheD) return Geste.OuvrirLesDetails;
            // Enter replays only when focus is not on a button, so the button's own submit is not
            // doubled.
            if (a.entree && !entreeAuFocus) return Geste.Rejouer;
            if (a.espace && arriveeEnCours) return Geste.PasserLAnimation;
            return Geste.Aucun;
        }

        /// <summary>
        /// Un moment de la partie terminée. Pendant la révélation, A, Entrée ou Espace la
        /// passent ; ensuite chaque bouton présent a sa touche, et Entrée ne déclenche
        /// l'action primaire que si le focus n'est pas déjà sur un bouton.
        /// </summary>
        public static Geste DuMoment(Appuis a, bool revelation, bool ajusterPresent,
                                     bool lienPresent, bool entreeAuFocus)
        {
            // During the reveal, only skipping is possible; all other keys are ignored.
            if (revelation)
                return (a.a || a.entree || a.espace) ? Geste.PasserLAnimation : Geste.Aucun;
            if (a.b || a.echap) return Geste.MomentSuivant;
            // X and Y act only when their button is present.
            if (a.x && ajusterPresent) return Geste.Ajuster;
            if (a.y && lienPresent) return Geste.Lien;
            if (a.entree && !entreeAuFocus) return Geste.Primaire;
            return Geste.Aucun;
        }
    }
}
