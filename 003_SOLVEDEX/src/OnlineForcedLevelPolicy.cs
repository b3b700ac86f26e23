using System;

/// <summary>
/// La carte forcée d'un serveur de développement (SOLVEDEX_NET_FORCE_LEVEL) : un nom de niveau
/// (LevelBigRaft) ou un chemin de scène (Assets/Scenes/LevelBigRaft.unity).
/// </summary>
public static class OnlineForcedLevelPolicy
{
    /// <summary>La demande nettoyée, ou null si elle est vide ou porte un blanc intérieur.</summary>
    public static string NormalizeRequest(string raw)
    {
        if (raw == null)
            return null;
        string request = raw.Trim();
        if (request.Length == 0)
            return null;
        for (int i = 0; i < request.Length; i++)
            if (char.IsWhiteSpace(request[i]) || char.IsControl(request[i])) return null;
        return request;
    }

    public static bool Matches(string request, string label, string path)
    {
        if (string.IsNullOrEmpty(request))
            return false;
        return string.Equals(request, label, StringComparison.OrdinalIgnoreCase)
            || string.Equals(request, path, StringComparison.OrdinalIgnoreCase);
    }
}
