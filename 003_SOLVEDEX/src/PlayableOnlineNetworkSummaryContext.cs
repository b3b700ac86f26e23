using System;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

/// <summary>
/// Ce que les résumés réseau disent du contexte : la base du match hébergé (tirée du billet
/// d'admission publié par le menu), la coquille, la release de contenu, la variante de réglage,
/// la plateforme, le type de réseau, le lieu du serveur, et la fin client d'un échec.
/// </summary>
public static class PlayableOnlineNetworkSummaryContext
{
    public const byte NetworkTypeOffline = 0;
    public const byte NetworkTypeMobileData = 1;
    public const byte NetworkTypeWifiOrWired = 2;

    public const string ServerContinentEnvironment = "SOLVEDEX_SERVER_CONTINENT";
    public const string ServerCountryEnvironment = "SOLVEDEX_SERVER_COUNTRY";
    public const string ServerCityEnvironment = "SOLVEDEX_SERVER_CITY";
    private const int MaximumLocationLength = 64;

    /// <summary>
    /// La base "mth_…" du match hébergé de la session, ou null (hors ligne, LAN, billet illisible).
    /// </summary>
    public static string HostedMatchBase { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        HostedMatchBase = null;
    }

    /// <summary>
    /// Le billet d'une nouvelle admission remplace la base précédente ; un billet sans base lisible
    /// la vide, pour qu'une session LAN n'hérite pas du match hébergé d'avant.
    /// </summary>
    public static void PublishJoinTicket(string joinTicket)
    {
        string baseMatchId;
        HostedMatchBase = JoinTicketMatchIdReader.TryRead(joinTicket, out baseMatchId) ? baseMatchId : null;
    }

    public static string ShellVersion()
    {
        return Application.version;
    }

    public static string ContentRelease()
    {
        return global::SOLVEDEX.ContentStore.ActiveRelease;
    }

    public static int VariantIdOf(MatchTuningV28 tuning)
    {
        return tuning == null ? 0 : tuning.VariantId;
    }

    public static byte NetworkTypeCode()
    {
        switch (Application.internetReachability)
        {
            case NetworkReachability.ReachableViaCarrierDataNetwork: return NetworkTypeMobileData;
            case NetworkReachability.ReachableViaLocalAreaNetwork: return NetworkTypeWifiOrWired;
            default: return NetworkTypeOffline;
        }
    }

    public static string NetworkTypeLabel(byte code)
    {
        switch (code)
        {
            case NetworkTypeOffline: return "offline";
            case NetworkTypeMobileData: return "mobile_data";
            case NetworkTypeWifiOrWired: return "wifi_or_wired";
            default: return "other";
        }
    }

    public static string PlatformLabel(RuntimePlatform platform)
    {
        switch (platform)
        {
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
            case RuntimePlatform.WindowsServer: return "windows";
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXEditor:
            case RuntimePlatform.OSXServer: return "macos";
            case RuntimePlatform.LinuxPlayer:
            case RuntimePlatform.LinuxEditor:
            case RuntimePlatform.LinuxServer: return "linux";
            case RuntimePlatform.Android: return "android";
            case RuntimePlatform.IPhonePlayer: return "ios";
            case RuntimePlatform.WebGLPlayer: return "webgl";
            case RuntimePlatform.PS4:
            case RuntimePlatform.PS5:
            case RuntimePlatform.XboxOne:
            case RuntimePlatform.Switch: return "console";
            default: return "other";
        }
    }

    /// <summary>
    /// Le lieu déclaré du serveur par son déploiement ; null pour ce qui n'est pas déclaré.
    /// </summary>
    public static void ServerLocation(out string continent, out string country, out string city)
    {
        continent = LocationPart(ServerContinentEnvironment);
        country = LocationPart(ServerCountryEnvironment);
        city = LocationPart(ServerCityEnvironment);
    }

    private static string LocationPart(string name)
    {
        string value = Environment.GetEnvironmentVariable(name);
        if (value == null) return null;
        value = value.Trim();
        if (value.Length == 0) return null;
        return value.Length > MaximumLocationLength ? value.Substring(0, MaximumLocationLength) : value;
    }

    /// <summary>
    /// La fin client d'un échec : une perte du lien (délai, déconnexion, fermeture, départ du
    /// serveur) est "disconnected", tout autre échec est "error".
    /// </summary>
    public static string ClientEndReasonForFailure(string reason)
    {
        string r = reason ?? string.Empty;
        if (r.StartsWith("failure-", StringComparison.Ordinal)) r = r.Substring("failure-".Length);
        if (r.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
            || r.IndexOf("disconnect", StringComparison.OrdinalIgnoreCase) >= 0
            || r.IndexOf("closed", StringComparison.OrdinalIgnoreCase) >= 0
            || r.IndexOf("server-left", StringComparison.OrdinalIgnoreCase) >= 0
            || r.IndexOf("peer-left", StringComparison.OrdinalIgnoreCase) >= 0)
            return "disconnected";
        return "error";
    }
}
