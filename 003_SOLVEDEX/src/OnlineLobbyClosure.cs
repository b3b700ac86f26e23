using System;

/// <summary>
/// Les fermetures de salon annoncées par le serveur. Le client lobby les rapporte sous la forme
/// « lobby-closed-&lt;code&gt; », le code étant celui de ServerCloseReasonCodes.
/// </summary>
public static class OnlineLobbyClosure
{
    public const string Prefixe = "lobby-closed-";

    public enum Fait
    {
        Aucun,
        Inactif,
        Vidé,
        ServeurIndisponible,
        Fermé
    }

    public static bool EstUneFermetureDuSalon(string motif)
    {
        return !string.IsNullOrEmpty(motif) && motif.StartsWith(Prefixe, StringComparison.OrdinalIgnoreCase);
    }

    public static Fait FaitDe(string motif)
    {
        if (!EstUneFermetureDuSalon(motif))
            return Fait.Aucun;
        string code = motif.Substring(Prefixe.Length);
        if (string.Equals(code, "lobby-inactive", StringComparison.OrdinalIgnoreCase))
            return Fait.Inactif;
        if (string.Equals(code, "lobby-empty", StringComparison.OrdinalIgnoreCase)
            || string.Equals(code, "lobby-never-joined", StringComparison.OrdinalIgnoreCase))
            return Fait.Vidé;
        if (string.Equals(code, "server-error", StringComparison.OrdinalIgnoreCase))
            return Fait.ServeurIndisponible;
        return Fait.Fermé;
    }

    /// <summary>La clé du message d'une fermeture de salon; repli hors fermeture.</summary>
    public static string CleDuMessage(string motif, string repli)
    {
        switch (FaitDe(motif))
        {
            case Fait.Inactif: return "net_lobby_inactif";
            case Fait.Vidé: return "net_lobby_vide";
            case Fait.ServeurIndisponible: return "net_lobby_serveur_indisponible";
            case Fait.Fermé: return "net_lobby_ferme";
            default: return repli;
        }
    }
}
