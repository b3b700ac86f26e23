namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// La cadence d'emote d'un siège, telle que le serveur la juge : 3 s au moins entre deux
    /// emotes, et au plus 3 emotes dans 10 s. Le compteur visible de la roue en est le miroir.
    /// </summary>
    public sealed class EmoteCadenceV29
    {
        public const double EcartMinimalSecondes = 3d;
        public const double FenetreSecondes = 10d;
        public const int EmotesParFenetre = 3;

        /// <summary>Les heures des trois dernières emotes ; prochain est la plus ancienne une fois plein.</summary>
        private readonly double[] envois = new double[EmotesParFenetre];
        private int nombre, prochain;

        /// <summary>Null quand une emote est permise maintenant ; sinon la raison du refus.</summary>
        public string Juger(double maintenant)
        {
            if (nombre == 0)
            {
                return null;
            }
            double precedent = envois[(prochain - 1 + envois.Length) % envois.Length];
            if (maintenant - precedent < EcartMinimalSecondes)
            {
                return "cadence-ecart";
            }
            if (nombre == envois.Length && maintenant - envois[prochain] < FenetreSecondes)
            {
                return "cadence-plafond";
            }
            return null;
        }

        /// <summary>Retient une emote acceptée.</summary>
        public void Enregistrer(double maintenant)
        {
            envois[prochain] = maintenant;
            prochain = (prochain + 1) % envois.Length;
            if (nombre < envois.Length) nombre++;
        }

        /// <summary>Les secondes avant que la prochaine emote soit permise ; 0 si elle l'est déjà.</summary>
        public double SecondesAvantProchaine(double maintenant)
        {
            if (nombre == 0)
            {
                return 0d;
            }
            double permis = envois[(prochain - 1 + envois.Length) % envois.Length] + EcartMinimalSecondes;
            if (nombre == envois.Length && envois[prochain] + FenetreSecondes > permis)
            {
                permis = envois[prochain] + FenetreSecondes;
            }
            return permis > maintenant ? permis - maintenant : 0d;
        }
    }
}
