namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Séquence des conseils de combat : chaque action possible n'est proposée
    /// qu'une fois par partie. Pur, testable en EditMode.
    /// </summary>
    public sealed class UI2SequenceConseilsCombat
    {
        public const double PremierDelai = 6d;
        public const double Silence = 16d;

        private string partie;
        private double prochain;
        private double fin;

        public string EnCours { get; private set; }
        public int Proposes { get; private set; }

        /// <summary>
        /// Each action has its own bit so that the set of possible or proposed actions fits in one
        /// int mask; an unknown action maps to 0 and is never possible.
        /// </summary>
        public static int Bit(string action)
        {
            switch (action)
            {
                case "throw": return 1;
                case "recall": return 2;
                case "dash": return 4;
                case "melee": return 8;
                default: return 0;
            }
        }

        /// <summary>
        /// Coupe le conseil courant et retarde le suivant.
        /// </summary>
        public void Masquer(double maintenant)
        {
            if (EnCours == null) return;
            EnCours = null;
            // Example: hidden at t=20, the next tip can appear from t=36.
            prochain = maintenant + Silence;
        }

        /// <summary>
        /// Renvoie le conseil qui doit rester à l'écran. Il disparaît seul :
        /// blocage, action devenue impossible, ou fin de sa durée d'affichage.
        /// </summary>
        public string Avancer(double maintenant, string identitePartie, bool bloque, int possibles)
        {
            // A new match identity resets everything; the first tip comes 6 s later.
            if (partie != identitePartie)
            {
                partie = identitePartie;
                Proposes = 0;
                EnCours = null;
                prochain = maintenant + PremierDelai;
            }

            if (EnCours != null)
            {
                // With an unknown action, Bit is 0, so the current tip is hidden at once.
                if (bloque || maintenant >= fin || (possibles & Bit(EnCours)) == 0)
                    Masquer(maintenant);
            }

            // A null or empty match id never proposes a tip.
            if (bloque || string.IsNullOrEmpty(partie) || EnCours != null || maintenant < prochain)
                return EnCours;

            // Priority order throw, recall, dash, melee. Example: possibles=12, Proposes=4 gives
            // 8, so the tip is melee.
            var restantes = possibles & ~Proposes;
            EnCours = (restantes & Bit("throw")) != 0 ? "throw"
                : (restantes & Bit("recall")) != 0 ? "recall"
                : (restantes & Bit("dash")) != 0 ? "dash"
                : (restantes & Bit("melee")) != 0 ? "melee"
                : null;
            if (EnCours != null)
            {
                Proposes |= Bit(EnCours);
                // Each tip stays on screen for 3.5 s at most.
                fin = maintenant + 3.5;
            }
            return EnCours;
        }
    }
}
