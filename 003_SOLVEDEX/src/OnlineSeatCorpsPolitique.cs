using SOLVEDEX.Net.Skeleton;

/// <summary>
/// Le corps posé pour chaque siège d'un match : un corps généré quand le siège en annonce un et
/// qu'il est posable, sinon le cast autoritaire du siège. Pur : aucune ressource n'est chargée ici.
/// </summary>
public static class OnlineSeatCorpsPolitique
{
    public struct Siege
    {
        public string characterId;
        public string packageSha256;
        public int castAutoritaire;
        public bool corpsAnnonce;
        public bool corpsPosable;
    }

    public struct Corps
    {
        public bool corpsGenere;
        public string characterId;
        public int castVisible;
    }

    public static Siege Depuis(MatchmadeSeatLoadoutV26 loadout, int castAutoritaire, bool corpsPosable)
    {
        bool annonce = loadout.HasGeneratedCharacter;
        return new Siege
        {
            characterId = annonce ? loadout.CharacterId : string.Empty,
            packageSha256 = annonce && loadout.PackageSha256 != null ? loadout.PackageSha256 : string.Empty,
            castAutoritaire = castAutoritaire,
            corpsAnnonce = annonce,
            corpsPosable = annonce && corpsPosable
        };
    }

    /// <summary>Un cast hors du build retombe sur le cast 0.</summary>
    public static void Resoudre(Siege[] entrees, int nombre, int compteDesCasts, Corps[] sorties)
    {
        for (int i = 0; i < sorties.Length; i++)
        {
            if (i >= nombre || i >= entrees.Length)
            {
                sorties[i] = new Corps { corpsGenere = false, characterId = string.Empty, castVisible = -1 };
                continue;
            }
            Siege siege = entrees[i];
            int cast = siege.castAutoritaire >= 0 && siege.castAutoritaire < compteDesCasts ? siege.castAutoritaire : 0;
            sorties[i] = siege.corpsAnnonce && siege.corpsPosable
                ? new Corps { corpsGenere = true, characterId = siege.characterId, castVisible = cast }
                : new Corps { corpsGenere = false, characterId = string.Empty, castVisible = cast };
        }
    }

    /// <summary>
    /// Les casts de repli à précharger : ceux que les sièges montrent ou retrouveraient si leur corps
    /// généré manquait, chacun une fois. Rend leur nombre.
    /// </summary>
    public static int ReplisAPrecharger(Corps[] sorties, int nombre, int[] castsAutoritaires, int compteDesCasts, int[] resultat)
    {
        int compte = 0;
        for (int i = 0; i < nombre && i < sorties.Length; i++)
        {
            int cast = sorties[i].castVisible;
            if (cast < 0 && castsAutoritaires != null && i < castsAutoritaires.Length)
                cast = castsAutoritaires[i];
            if (cast < 0 || cast >= compteDesCasts)
                continue;
            bool deja = false;
            for (int j = 0; j < compte; j++)
                if (resultat[j] == cast) { deja = true; break; }
            if (!deja && compte < resultat.Length)
                resultat[compte++] = cast;
        }
        return compte;
    }

    public static string Ligne(int siege, Siege entree, Corps corps)
    {
        return "corps=" + (corps.corpsGenere ? "genere:" + Abrege(corps.characterId) : "cast:" + corps.castVisible)
            + " annonce=" + (entree.corpsAnnonce ? Abrege(entree.characterId) : "aucun")
            + " sha=" + Abrege(entree.packageSha256)
            + " castAutoritaire=" + entree.castAutoritaire
            + " posable=" + (entree.corpsPosable ? 1 : 0);
    }

    /// <summary>Les huit premiers caractères, pour les journaux.</summary>
    public static string Abrege(string valeur)
    {
        if (string.IsNullOrEmpty(valeur))
            return "(aucun)";
        return valeur.Length <= 8 ? valeur : valeur.Substring(0, 8);
    }
}
