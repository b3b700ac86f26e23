namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Les chemins de la mise à jour sous la racine du jeu, relatifs et en barres obliques : une
    /// préparation par version dans <c>Depannage/maj/&lt;version&gt;/</c>, à côté des marqueurs
    /// d'échange.
    /// </summary>
    public static class SolvedexDossierDeMiseAJour
    {
        public const string Racine = "Depannage/maj";

        /// <summary>Le dossier de préparation d'une version.</summary>
        public static string Preparation(string version)
        {
            return Racine + "/" + version;
        }

        /// <summary>Où un fichier du manifeste est déposé avant l'échange.</summary>
        public static string FichierPrepare(string version, string chemin)
        {
            return Preparation(version) + "/fichiers/" + chemin;
        }

        public static string ManifestePrepare(string version)
        {
            return Preparation(version) + "/manifest.json";
        }

        public static string SignaturePreparee(string version)
        {
            return Preparation(version) + "/manifest.json.sig";
        }

        /// <summary>Le plan que le programme d'échange exécute.</summary>
        public static string Plan(string version)
        {
            return Preparation(version) + "/plan.json";
        }

        /// <summary>Présent tant que le jeu attend l'acquittement du programme d'échange.</summary>
        public static string Attenteur(string version)
        {
            return Preparation(version) + "/attente";
        }
    }
}
