using SOLVEDEX.NewDA;
using UnityEngine;

/// <summary>
/// Ambiance des salons joueurs joints en ligne. C'est le seul endroit qui
/// transforme le verdict serveur en observable client: aucun tirage local,
/// aucun aleatoire Unity, et jamais le mode runtime hors-ligne.
/// </summary>
public static class OnlineRooftopAmbience
{
    public static void ApplyAfterLevelInit(Level level)
    {
        // Only online clients take the server's verdict. Offline and host runs leave the ambience
        // untouched.
        if (level == null || !NetMode.PlayableOnline || !NetMode.IsClient) return;
        var ambience = level.GetComponent<SOLVEDEXDayNightMode>();
        if (ambience == null) return;
        // Without a round seed, no local draw is made and the scene falls back to Day.
        if (!NetRoster.HasRoundSeed)
        {
            ambience.SetMode(SOLVEDEXDayNightMode.Mode.Day);
            Debug.LogWarning("[SOLVEDEXNet] ROOFTOP_AMBIENCE mode=Day reason=round-seed-missing scene=" + level.gameObject.scene.path);
            return;
        }
        ApplyForRound(ambience, level.gameObject.scene.path, NetRoster.RoundSeed);
    }

    /// <summary>Replie un doute cree hors de la decision pure en <c>Day</c>.</summary>
    public static void TenterLeJour(Level level)
    {
        // Fallback path: any exception from SetMode is logged, and the ambience is left as it was
        // rather than propagating.
        try
        {
            var ambience = level != null ? level.GetComponent<SOLVEDEXDayNightMode>() : null;
            if (ambience != null) ambience.SetMode(SOLVEDEXDayNightMode.Mode.Day);
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] ROOFTOP_AMBIENCE_DAY_FALLBACK_FAILED type=" + exception.GetType().Name
                + " consequence=ambiance-laissee-telle-quelle");
        }
    }

    public static SOLVEDEXDayNightMode.Mode ApplyForRound(
        SOLVEDEXDayNightMode ambience, string scenePath, uint roundSeed)
    {
        return ApplyForRound(ambience, OnlineRandomMapCatalog.FindCarteByScenePath(scenePath), roundSeed);
    }

    /// <summary>
    /// Applique la decision pure de la manche, avec repli sur le jour
    /// si la nuit de la scene est incomplete.
    /// </summary>
    public static SOLVEDEXDayNightMode.Mode ApplyForRound(
        SOLVEDEXDayNightMode ambience, SOLVEDEX.Net.Skeleton.CarteDuCatalogue carte, uint roundSeed)
    {
        int mapId = carte != null ? carte.Id : -1;
        // The decision depends only on the map and the seed, so every client with the same seed
        // gets the same result. An unknown scene passes a null map, and mapId is logged as -1.
        bool nightDrawn = SOLVEDEX.Net.Skeleton.OnlineRoundAmbiencePolicy.IsNightRound(carte, roundSeed);
        string reason = carte == null
            ? "scene-hors-catalogue"
            : nightDrawn ? "night-drawn" : "day-drawn";
        // A night draw is downgraded to Day when the scene reports any gap in its night setup. The
        // log reason records this as "night-incomplete".
        if (nightDrawn && ambience.DescribeNightGaps().Length > 0)
        {
            nightDrawn = false;
            reason = "night-incomplete";
        }
        SOLVEDEXDayNightMode.Mode resolved = nightDrawn
            ? SOLVEDEXDayNightMode.Mode.Night
            : SOLVEDEXDayNightMode.Mode.Day;
        ambience.SetMode(resolved);
        Debug.Log("[SOLVEDEXNet] ROOFTOP_AMBIENCE mapId=" + mapId + " roundSeed=" + roundSeed
            + " mode=" + resolved + " reason=" + reason);
        return resolved;
    }
}
