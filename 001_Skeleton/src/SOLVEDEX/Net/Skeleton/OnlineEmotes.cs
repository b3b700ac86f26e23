namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Le côté client des emotes en partie, entre le runtime et l'interface : ouvert pour le siège
    /// local, il prend la demande posée par la roue (<see cref="OnlineRecompensesEnPartie"/>) pour
    /// l'envoyer, publie les emotes que le serveur diffuse et, pour celles du siège local, rend la
    /// cadence du serveur. Fermé, il ne prend ni ne publie rien.
    /// </summary>
    public static class OnlineEmotes
    {
        private static readonly object verrou = new object();
        private static bool actif;
        private static int siegeLocal = -1;
        private static EmoteCadenceV29 cadenceDuServeur = new EmoteCadenceV29();

        public static void Activer(int siege)
        {
            lock (verrou)
            {
                actif = true;
                if (siege != siegeLocal)
                {
                    cadenceDuServeur = new EmoteCadenceV29();
                }
                siegeLocal = siege;
            }
        }

        /// <summary>Ferme les emotes : la demande en attente est jetée et la cadence oubliée.</summary>
        public static void Desactiver()
        {
            lock (verrou)
            {
                actif = false;
                siegeLocal = -1;
                cadenceDuServeur = new EmoteCadenceV29();
            }
            OnlineRecompensesEnPartie.TryPrendreLaDemande(out _);
            OnlineRecompensesEnPartie.NoterLaCadence(0d);
        }

        /// <summary>La demande à envoyer au serveur ; faux sans demande ou fermé.</summary>
        public static bool TryPrendreDemande(out int indexDeRoue)
        {
            bool pris = OnlineRecompensesEnPartie.TryPrendreLaDemande(out indexDeRoue);
            bool ouvert;
            lock (verrou) ouvert = actif;
            if (!ouvert)
            {
                indexDeRoue = -1;
                return false;
            }
            return pris;
        }

        /// <summary>Une emote jouée par le serveur : publiée à l'interface.</summary>
        public static void RecevoirDiffusion(int siege, string clePublique, uint tickServeur, double recueA)
        {
            bool locale;
            double attente = 0d;
            lock (verrou)
            {
                if (!actif)
                {
                    return;
                }
                locale = siege == siegeLocal;
                if (locale)
                {
                    cadenceDuServeur.Enregistrer(recueA);
                    attente = cadenceDuServeur.SecondesAvantProchaine(recueA);
                }
            }
            if (locale)
            {
                OnlineRecompensesEnPartie.NoterLaCadence(attente);
            }
            OnlineRecompensesEnPartie.PublierLEmote(new EmoteJoueeV29
            {
                Siege = siege,
                Cle = clePublique,
                InstantServeur = tickServeur,
                RecueA = recueA,
                EstLocale = locale
            });
        }
    }
}
