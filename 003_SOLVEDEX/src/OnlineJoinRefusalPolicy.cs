using System;

/// <summary>
/// Un joueur qui rejoint une partie qu'il n'a pas créée et n'y reçoit jamais de siège a été
/// refusé : ce n'est ni une panne ni un salon clos. Les refus qui ont leur propre message
/// (version, contenu) gardent le leur.
/// </summary>
public static class OnlineJoinRefusalPolicy
{
    public static bool ShouldExplainMissingSeat(bool createdSession, bool seatEverAssigned, string reason)
    {
        if (createdSession || seatEverAssigned || string.IsNullOrEmpty(reason))
            return false;
        return !string.Equals(reason, "version-rejected", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(reason, "catalog-fingerprint-mismatch", StringComparison.OrdinalIgnoreCase)
            && !reason.StartsWith("host-server-", StringComparison.OrdinalIgnoreCase);
    }

    public static string NeverSeatedMessageFor(string langue)
    {
        return !string.IsNullOrEmpty(langue) && langue.StartsWith("en", StringComparison.OrdinalIgnoreCase)
            ? "The match did not give you a seat. It may be full or already started."
            : "La partie ne vous a pas attribué de siège. Elle est peut-être pleine ou déjà lancée.";
    }
}
