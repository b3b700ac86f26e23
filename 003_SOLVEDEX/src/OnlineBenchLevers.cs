/*
 * Resolves bench-only timing overrides in seconds from environment variables, and otherwise
 * returns the production value each caller passes in. The set of accepted lever names is derived
 * by reflection from this class's public string constants ending in "Environment". ResolveSeconds
 * rejects any other name, records the calling site, reads the variable, and returns either a
 * parsed value within 1..900 or the production value, logging whether the lever was armed or
 * rejected. Consulted sites are kept in a dictionary guarded by a lock, and SitesQuiConsultent
 * returns them sorted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using SOLVEDEX.UI2;
using UnityEngine;

public static class OnlineBenchLevers
{
    public const string ReadyTimeoutEnvironment = "SOLVEDEX_BENCH_READY_TIMEOUT_S";
    public const string ClientSilenceEnvironment = "SOLVEDEX_BENCH_CLIENT_SILENCE_S";
    public const string ChargementDesCorpsEnvironment = "SOLVEDEX_BENCH_CHARGEMENT_CORPS_S";
    public const string ClientQuitEnvironment = "SOLVEDEX_BENCH_CLIENT_QUIT_S";
    public const string ClientClaimVictoryEnvironment = "SOLVEDEX_BENCH_CLIENT_CLAIM_S";
    public const string ClientBlackHoleEnvironment = "SOLVEDEX_BENCH_CLIENT_BLACKHOLE_S";
    public const float MinimumLeverSeconds = 1f;
    public const float MaximumLeverSeconds = 900f;
    public const float NoFloorSeconds = 0f;

    /// <summary>
    /// Filled once at type initialization, so adding a new public `…Environment` string constant is
    /// enough for ResolveSeconds to accept that name.
    /// </summary>
    private static readonly string[] declares = DeriverLesLeviersDeclares();
    /// <summary>
    /// Maps a lever name to the set of site names that resolved it; Noter and SitesQuiConsultent
    /// both touch it only while holding a lock on this dictionary.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> consultes = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

    public static IList<string> LeviersDeclares { get { return Array.AsReadOnly(declares); } }

    public static bool EstUnLevierDeclare(string nom)
    {
        // Null or empty never matches, so ResolveSeconds reports such a name as undeclared.
        if (string.IsNullOrEmpty(nom)) return false;
        for (int i = 0; i < declares.Length; i++)
        {
            if (string.Equals(declares[i], nom, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    //Tous les sites qui ont consulté ce nom, en ordre stable : la lecture du log ne dépend pas de l'ordre des levers
    public static IList<string> SitesQuiConsultent(string nom)
    {
        lock (consultes)
        {
            HashSet<string> sites;
            // A name that is unknown or never consulted yields an empty list rather than null.
            if (string.IsNullOrEmpty(nom) || !consultes.TryGetValue(nom, out sites)) return Array.AsReadOnly(new string[0]);
            string[] ordonnes = new string[sites.Count];
            sites.CopyTo(ordonnes);
            // Ordinal order puts uppercase before lowercase, so sites "b" and "A" come back as
            // "A", "b".
            Array.Sort(ordonnes, StringComparer.Ordinal);
            return Array.AsReadOnly(ordonnes);
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void ArmerLePlafondDeTransportAuBoot()
    {
        // With production 0, an absent or rejected variable resolves to 0; the result is
        // discarded, so this call only records the site and emits the armed or rejected log line.
        ResolveSeconds(ClientSilenceEnvironment, 0f, "OnlineBenchTransportCeiling");
    }

    /// <summary>
    /// Bornes = levier légitime (1..900 s). Nul, vide ou invalide se comporte exactement comme une consigne absente.
    /// </summary>
    public static bool TryLireLesSecondes(string brut, out float secondes)
    {
        // secondes is 0 on every false return.
        secondes = 0f;
        if (string.IsNullOrEmpty(brut)) return false;
        float lu;
        // Invariant culture means "1.5" parses the same on every locale; NumberStyles.Float allows
        // no thousands separator, so "1,5" fails here.
        if (!float.TryParse(brut, NumberStyles.Float, CultureInfo.InvariantCulture, out lu)) return false;
        // The bounds are inclusive: 1 and 900 pass, while 0.5 or 901 are rejected like an absent
        // value.
        if (float.IsNaN(lu) || float.IsInfinity(lu) || lu < MinimumLeverSeconds || lu > MaximumLeverSeconds) return false;
        secondes = lu;
        return true;
    }

    /// <summary>
    /// Fournit UN SEUL secondes public au chemin nominal : si le levier est absent ou rejeté, exactement la
    /// valeur de production passée.
    /// </summary>
    public static float ResolveSeconds(string nom, float production, string site)
    {
        // An undeclared name throws instead of returning production, so a misspelled lever cannot
        // fall back to the production value unnoticed.
        if (!EstUnLevierDeclare(nom))
        {
            throw new ArgumentException(
                "Levier de banc non declare : " + (nom ?? "(null)")
                + ". Declare sa constante `…Environment` dans OnlineBenchLevers.",
                "nom");
        }
        if (string.IsNullOrEmpty(site)) throw new ArgumentException("Un levier se resout depuis un SITE nomme (nameof du type appelant).", "site");
        // Recorded before the variable is read, so the site is listed even when the lever is
        // absent or rejected.
        Noter(nom, site);
        string brut = UI2Dev.ReadGuardedEnvironmentVariable(nom);
        if (brut.Length == 0) return production; //absent : chemin intouché, rien à prouver
        float lu;
        if (!TryLireLesSecondes(brut, out lu))
        {
            // Example: raw "0.2" with production 30 logs bounds=[1.000,900.000] and returns 30.
            Debug.LogError("[SOLVEDEXNet] BENCH_LEVER_REJECTED name=" + nom + " site=" + site + " raw=" + Borner(brut) + " bounds=[" + F(MinimumLeverSeconds) + "," + F(MaximumLeverSeconds) + "] production=" + F(production));
            return production;
        }
        Debug.Log("[SOLVEDEXNet] BENCH_LEVER_ARMED name=" + nom + " site=" + site + " value=" + F(lu) + " production=" + F(production));
        return lu;
    }

    private static void Noter(string nom, string site)
    {
        lock (consultes)
        {
            HashSet<string> sites;
            if (!consultes.TryGetValue(nom, out sites)) { sites = new HashSet<string>(StringComparer.Ordinal); consultes[nom] = sites; }
            sites.Add(site);
        }
    }

    /// <summary>
    /// A 40-character value is logged as its first 32 characters plus "...".
    /// </summary>
    private static string Borner(string brut) { return brut.Length <= 32 ? brut : brut.Substring(0, 32) + "..."; }

    /// <summary>
    /// Example: 30 formats as "30.000" on any locale.
    /// </summary>
    private static string F(float valeur) { return valeur.ToString("F3", CultureInfo.InvariantCulture); }

    /// <summary>Derived once from the public string constants whose name ends in `…Environment`.</summary>
    private static string[] DeriverLesLeviersDeclares()
    {
        var deriver = new List<string>();
        foreach (FieldInfo candidat in typeof(OnlineBenchLevers).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            // Only compile-time string constants qualify, so the float bounds and non-const fields
            // are skipped.
            if (!candidat.IsLiteral || candidat.FieldType != typeof(string) || !candidat.Name.EndsWith("Environment", StringComparison.Ordinal)) continue;
            string nom = candidat.GetRawConstantValue() as string;
            if (!string.IsNullOrEmpty(nom)) deriver.Add(nom);
        }
        return deriver.ToArray();
    }
}
