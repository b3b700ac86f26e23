namespace SOLVEDEX.Online
{
    /// <summary>
    /// Le transport du canal temps réel : un flux d'événements ouvert sur une adresse, lu ligne
    /// par ligne au rythme des images, jusqu'à sa fin ou sa fermeture.
    /// </summary>
    public interface ISolvedexTempsReelTransport
    {
        void Ouvrir(string url, string bearer, string appareil);

        /// <summary>Vrai quand le flux s'est terminé (fin, panne ou fermeture).</summary>
        bool Termine { get; }

        /// <summary>Le statut HTTP du flux ; 0 tant qu'il n'est pas connu.</summary>
        long Statut { get; }

        /// <summary>La panne du flux, vide sans panne.</summary>
        string Erreur { get; }

        /// <summary>La prochaine ligne complète reçue ; faux s'il n'y en a pas encore.</summary>
        bool TryLireUneLigne(out string ligne);

        void Fermer();
    }
}
