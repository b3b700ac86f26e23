namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Le manifeste signé de la coquille installée, livré avec son archive à la racine du jeu
    /// (<c>manifest.json</c> et <c>manifest.json.sig</c>).
    /// </summary>
    public static class SolvedexCoquilleInstallee
    {
        public const string NomDuManifeste = "manifest.json";
        public const string NomDeLaSignature = "manifest.json.sig";
        public const long PlafondDuManifeste = 1048576L;
        public const long PlafondDeLaSignature = 4096L;

        /// <summary>
        /// Lit et vérifie le manifeste installé. <paramref name="etat"/> : « absente » (pas de
        /// manifeste), « refusee » (signature ou forme refusée), « perimee » (il décrit une autre
        /// coquille que celle qui tourne ; mis de côté si <paramref name="mettreDeCote"/>, et
        /// <paramref name="misDeCote"/> dit où), ou « lue ». Rend le manifeste lu, sinon null.
        /// </summary>
        public static SolvedexManifesteDeCoquille Lire(string racine, SolvedexClePubliqueDeCoquille cle,
            string baseEmbarquee, string coquilleEnCours, bool mettreDeCote, out string etat, out string misDeCote)
        {
            misDeCote = null;
            string manifeste = SolvedexCheminDeCoquille.Joindre(racine, NomDuManifeste);
            string signature = SolvedexCheminDeCoquille.Joindre(racine, NomDeLaSignature);
            if (manifeste == null || signature == null || !System.IO.File.Exists(manifeste))
            {
                etat = "absente";
                return null;
            }
            var lecture = SolvedexLecteurDeManifesteDeCoquille.VerifierPuisLire(
                SolvedexFichierBorne.Lire(manifeste, PlafondDuManifeste),
                SolvedexFichierBorne.Lire(signature, PlafondDeLaSignature),
                cle,
                new SolvedexAttentesDuManifeste { BaseEmbarquee = baseEmbarquee });
            if (!lecture.Reussie)
            {
                etat = "refusee";
                return null;
            }
            if (!string.Equals(lecture.Manifeste.ShellId, coquilleEnCours, System.StringComparison.Ordinal))
            {
                etat = "perimee";
                if (mettreDeCote)
                {
                    misDeCote = SolvedexMiseDeCote.Renommer(racine, NomDuManifeste, "manifeste-perime", ".json");
                    if (misDeCote != null)
                    {
                        SolvedexMiseDeCote.Renommer(racine, NomDeLaSignature, "manifeste-perime", ".json.sig");
                    }
                }
                return null;
            }
            etat = "lue";
            return lecture.Manifeste;
        }
    }
}
