using System;
using System.Linq;
using System.Text;

/// <summary>
/// Logique pure de la presentation de l'identite de contenu du client :
/// la release <c>content_release_id</c> declaree sur les requetes REST de
/// resolution.
/// </summary>
public static class SolvedexIdentiteDeclaree
{
    /// <summary>Champ JSON de l'identite de release declaree au backend.</summary>
    public const string ChampRelease = "content_release_id";

    /// <summary>
    /// Les routes des requetes REST de resolution qui declarent la release de
    /// contenu : files casual/ranked (solo et groupe), creation de match et
    /// resolution d'une session par code.
    /// </summary>
    public static readonly string[] RoutesDecorees =
    {
        "/queue/casual",
        "/queue/casual/party",
        "/queue/ranked",
        "/queue/ranked/party",
        "/matches/create",
        "/sessions/resolve/{code}",
    };

    /// <summary>
    /// Route decoree d'un chemin concret, ou <c>null</c> (hors perimetre).
    /// Un chemin de resolution de session par code est ramene a sa route
    /// parametree.
    /// </summary>
    public static string RouteDecoreeDe(string cheminConcret)
    {
        if (string.IsNullOrEmpty(cheminConcret))
        {
            return null;
        }
        // Only a single non-empty segment after the prefix matches: "/sessions/resolve/AB12" maps
        // to the parameterised route, "/sessions/resolve/" and "/sessions/resolve/a/b" do not.
        if (cheminConcret.StartsWith("/sessions/resolve/", StringComparison.Ordinal)
            && cheminConcret.Length > "/sessions/resolve/".Length
            && cheminConcret.IndexOf('/', "/sessions/resolve/".Length) < 0)
        {
            return "/sessions/resolve/{code}";
        }
        // Exact ordinal match against the list; a trailing slash or query string puts the path out
        // of scope.
        return RoutesDecorees.Contains(cheminConcret) ? cheminConcret : null;
    }

    /// <summary>
    /// L'identite de PRESENTATION declaree : la release du local reel
    /// (<c>ContentUpdateSession.ReleaseADeclarer</c>), ou vide quand aucune
    /// release n'est retenue. Le client n'invente jamais une release.
    /// </summary>
    public static string ReleaseADeclarer
    {
        get
        {
            string r = SOLVEDEX.ContentUpdateSession.ReleaseADeclarer;
            // Null from the session is normalised to empty so callers only test for emptiness.
            return string.IsNullOrEmpty(r) ? string.Empty : r;
        }
    }

    /// <summary>
    /// Ajoute <c>content_release_id</c> au corps JSON d'une requete decoree
    /// juste avant son delimiteur de fin : le corps est visite tel quel, le
    /// champ ajoute en fin d'objet. Un corps qui n'est pas un objet JSON, ou
    /// une release vide, est retourne tel quel.
    /// </summary>
    public static string AjouterLaRelease(string corpsJson, string releaseDeclaree)
    {
        if (string.IsNullOrEmpty(releaseDeclaree) || string.IsNullOrEmpty(corpsJson))
        {
            return corpsJson;
        }
        int fin = corpsJson.LastIndexOf('}');
        // The body must open with '{' after leading whitespace and contain a closing brace; arrays
        // and scalars pass through unchanged.
        if (fin < 0 || corpsJson.TrimStart().Length == 0 || corpsJson.TrimStart()[0] != '{')
        {
            return corpsJson;
        }
        // Decides whether a comma is needed: "{}" becomes {"content_release_id":"r"}, while
        // {"a":1} becomes {"a":1,"content_release_id":"r"}.
        bool vide = corpsJson.Substring(0, fin).TrimEnd().EndsWith("{");
        StringBuilder corps = new StringBuilder(corpsJson.Length + 48);
        corps.Append(corpsJson, 0, fin);
        if (!vide)
        {
            corps.Append(',');
        }
        corps.Append('"').Append(ChampRelease).Append("\":\"");
        Echapper(corps, releaseDeclaree);
        // Everything from the last '}' onward, including trailing whitespace, is copied back
        // unchanged.
        corps.Append('"').Append(corpsJson, fin, corpsJson.Length - fin);
        return corps.ToString();
    }

    /// <summary>
    /// Escapes only quote and backslash; other characters, control characters included, are
    /// appended as they are.
    /// </summary>
    private static void Echapper(StringBuilder corps, string valeur)
    {
        for (int i = 0; i < valeur.Length; i++)
        {
            char c = valeur[i];
            if (c == '"' || c == '\\')
            {
                corps.Append('\\');
            }
            corps.Append(c);
        }
    }
}
