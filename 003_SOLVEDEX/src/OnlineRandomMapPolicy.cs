using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;

/// <summary>
/// Règles pures du catalogue des cartes en ligne : clés, validité du catalogue, rotation
/// aléatoire et éligibilité d'une carte pour un nombre de joueurs.
/// </summary>
public static class OnlineRandomMapPolicy
{
    /// <summary>
    /// Scènes dont des éléments mobiles ne sont pas répliqués en ligne. Aucune scène du catalogue
    /// n'est connue pour en porter.
    /// </summary>
    private static readonly HashSet<string> ScenesAvecMobilesNonRepliques = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Une clé est non vide, sans espace au bord, sans séparateur de chemin.</summary>
    public static bool IsValidKey(string cle)
    {
        if (string.IsNullOrEmpty(cle) || cle.Trim().Length != cle.Length)
            return false;
        return cle.IndexOf('/') < 0 && cle.IndexOf('\\') < 0;
    }

    public static bool HasUnreplicatedMovingElements(string cheminDeScene)
    {
        return !string.IsNullOrEmpty(cheminDeScene) && ScenesAvecMobilesNonRepliques.Contains(cheminDeScene);
    }

    public static bool IsEligible(int minPlayers, int maxPlayers, bool supportsDeathMatch, bool dlcUnlocked, bool disabledBySettings, int playerCount)
    {
        return supportsDeathMatch && dlcUnlocked && !disabledBySettings
            && playerCount >= minPlayers
            && (maxPlayers <= 0 || playerCount <= maxPlayers);
    }

    /// <summary>
    /// Le catalogue tient s'il a au moins une carte de rotation, des ids et des clés uniques et
    /// valides, et des scènes disponibles. La première faute est nommée.
    /// </summary>
    public static bool TryValidateCatalogue(IReadOnlyList<CarteDuCatalogue> cartes, Func<CarteDuCatalogue, bool> sceneDisponible, ref string failureReason)
    {
        if (cartes == null || cartes.Count == 0)
        {
            failureReason = "catalogue-des-cartes-vide";
            return false;
        }
        var ids = new HashSet<int>();
        var cles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < cartes.Count; i++)
        {
            CarteDuCatalogue carte = cartes[i];
            if (carte == null)
            {
                failureReason = "carte-nulle-rang-" + i;
                return false;
            }
            if (!IsValidKey(carte.Cle) || !cles.Add(carte.Cle))
            {
                failureReason = "cle-de-carte-invalide-ou-en-double-rang-" + i;
                return false;
            }
            if (carte.Id < 0 || carte.Id >= byte.MaxValue || !ids.Add(carte.Id))
            {
                failureReason = "id-de-carte-invalide-ou-en-double-" + carte.Cle;
                return false;
            }
            if (string.IsNullOrEmpty(carte.CheminDeScene))
            {
                failureReason = "scene-de-carte-absente-" + carte.Cle;
                return false;
            }
            if (sceneDisponible != null && !sceneDisponible(carte))
            {
                failureReason = "scene-de-carte-indisponible-" + carte.Cle;
                return false;
            }
        }
        if (CountRotation(cartes) == 0)
        {
            failureReason = "rotation-des-cartes-vide";
            return false;
        }
        return true;
    }

    public static int CountRotation(IReadOnlyList<CarteDuCatalogue> cartes)
    {
        int count = 0;
        if (cartes == null)
            return 0;
        for (int i = 0; i < cartes.Count; i++)
            if (cartes[i] != null && cartes[i].Rotation) count++;
        return count;
    }

    public static List<CarteDuCatalogue> RotationSortedById(IReadOnlyList<CarteDuCatalogue> cartes)
    {
        var rotation = new List<CarteDuCatalogue>();
        if (cartes == null)
            return rotation;
        for (int i = 0; i < cartes.Count; i++)
            if (cartes[i] != null && cartes[i].Rotation) rotation.Add(cartes[i]);
        rotation.Sort((a, b) => a.Id.CompareTo(b.Id));
        return rotation;
    }

    /// <summary>Les clés se comparent sans la casse.</summary>
    public static CarteDuCatalogue FindByKey(IReadOnlyList<CarteDuCatalogue> cartes, string cle)
    {
        if (cartes == null || string.IsNullOrEmpty(cle))
            return null;
        for (int i = 0; i < cartes.Count; i++)
            if (cartes[i] != null && string.Equals(cartes[i].Cle, cle, StringComparison.OrdinalIgnoreCase)) return cartes[i];
        return null;
    }

    public static CarteDuCatalogue FindById(IReadOnlyList<CarteDuCatalogue> cartes, int id)
    {
        if (cartes == null)
            return null;
        for (int i = 0; i < cartes.Count; i++)
            if (cartes[i] != null && cartes[i].Id == id) return cartes[i];
        return null;
    }

    public static CarteDuCatalogue FindByScenePath(IReadOnlyList<CarteDuCatalogue> cartes, string cheminDeScene)
    {
        if (cartes == null || string.IsNullOrEmpty(cheminDeScene))
            return null;
        for (int i = 0; i < cartes.Count; i++)
            if (cartes[i] != null && string.Equals(cartes[i].CheminDeScene, cheminDeScene, StringComparison.Ordinal)) return cartes[i];
        return null;
    }
}
