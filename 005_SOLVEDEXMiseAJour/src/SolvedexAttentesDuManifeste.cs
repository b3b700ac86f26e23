namespace SOLVEDEX.MiseAJour
{
    /// <summary>Ce qu'un manifeste de coquille doit dire pour être retenu.</summary>
    public sealed class SolvedexAttentesDuManifeste
    {
        /// <summary>La base d'où la coquille sert ses objets ; un manifeste qui en nomme une autre est refusé.</summary>
        public string BaseEmbarquee;

        /// <summary>La version annoncée, que le manifeste doit décrire ; null : pas d'attente.</summary>
        public string CoquilleAttendue;

        /// <summary>La version qui tourne : le manifeste d'une autre version doit être strictement plus récent ; null : pas d'attente.</summary>
        public string CoquilleLocale;

        /// <summary>L'exécutable du jeu, qui doit figurer parmi les fichiers ; null : pas d'attente.</summary>
        public string ExecutableAttendu;

        /// <summary>« macos », ou null pour ne pas juger la plateforme.</summary>
        public string Plateforme;
    }
}
