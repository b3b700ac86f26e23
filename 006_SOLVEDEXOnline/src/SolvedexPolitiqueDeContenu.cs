namespace SOLVEDEX.Online
{
    /// <summary>Politique de contenu servie par le serveur : la release active et son manifeste pour une cible.</summary>
    /// <remarks>
    /// Une politique non reçue ou hors forme n'est pas exploitable : elle ne décide de rien.
    /// </remarks>
    public sealed class SolvedexPolitiqueDeContenu
    {
        /// <summary>Révision de la politique ; -1 quand aucune n'est lue.</summary>
        public long Revision = -1L;

        /// <summary>La release que le service sert à présent, ou null.</summary>
        public string ReleaseActive;

        /// <summary>L'URL du manifeste de la release pour la cible ; ses fichiers sont à côté.</summary>
        public string UrlDuManifeste;

        /// <summary>SHA-256 des octets du manifeste, en minuscules.</summary>
        public string EmpreinteDuManifeste;

        /// <summary>Taille annoncée du manifeste ; -1 si inconnue.</summary>
        public long OctetsDuManifeste = -1L;

        /// <summary>Octets annoncés de toute la release ; -1 si inconnus.</summary>
        public long OctetsAnnonces = -1L;

        /// <summary>Le premier champ refusé, ou null.</summary>
        public string Refus;

        /// <summary>Vrai quand la politique a été lue entière et nomme une release téléchargeable.</summary>
        public bool Exploitable;
    }
}
