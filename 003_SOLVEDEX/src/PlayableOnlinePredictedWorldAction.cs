using System.Collections.Generic;

/// <summary>Ce que le client a deviné sur un objet du monde avant la confirmation du serveur.</summary>
public enum PlayableOnlinePredictedWorldActionKind : byte
{
    Destroyed = 1,
    Interaction = 2
}

/// <summary>Une devinette en attente : son objet, l'input qui l'a causée et son échéance.</summary>
public struct PlayableOnlinePredictedWorldActionEntry
{
    public PlayableOnlinePredictedWorldActionKind Kind;
    public int TargetId;
    public uint CausalInputTick;
    public double RegisteredAtSeconds;
    public double DeadlineSeconds;
}

/// <summary>
/// Le registre borné des devinettes du client. Une devinette est confirmée par l'événement du
/// serveur; elle est rejetée quand le serveur a acquitté son input sans la confirmer (et qu'aucun
/// préfixe fiable n'est encore en route), ou quand son budget de confirmation est épuisé.
/// </summary>
public sealed class PlayableOnlinePredictedWorldActionLedger
{
    public const int Capacity = 32;

    private readonly List<PlayableOnlinePredictedWorldActionEntry> entries = new List<PlayableOnlinePredictedWorldActionEntry>(Capacity);

    public int Count => entries.Count;

    public bool TryRegister(PlayableOnlinePredictedWorldActionKind kind, int targetId, uint causalInputTick, double nowSeconds, double confirmationBudgetSeconds)
    {
        if (causalInputTick == 0u || entries.Count >= Capacity
            || double.IsNaN(nowSeconds) || double.IsNaN(confirmationBudgetSeconds) || confirmationBudgetSeconds <= 0d)
            return false;
        entries.Add(new PlayableOnlinePredictedWorldActionEntry
        {
            Kind = kind,
            TargetId = targetId,
            CausalInputTick = causalInputTick,
            RegisteredAtSeconds = nowSeconds,
            DeadlineSeconds = nowSeconds + confirmationBudgetSeconds
        });
        return true;
    }

    /// <summary>Confirme la plus ancienne devinette de ce genre sur cet objet.</summary>
    public bool TryConfirm(PlayableOnlinePredictedWorldActionKind kind, int targetId, out PlayableOnlinePredictedWorldActionEntry consumed)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].Kind == kind && entries[i].TargetId == targetId)
            {
                consumed = entries[i];
                entries.RemoveAt(i);
                return true;
            }
        }
        consumed = default(PlayableOnlinePredictedWorldActionEntry);
        return false;
    }

    public bool Contains(PlayableOnlinePredictedWorldActionKind kind, int targetId)
    {
        for (int i = 0; i < entries.Count; i++)
            if (entries[i].Kind == kind && entries[i].TargetId == targetId) return true;
        return false;
    }

    public void RemoveKind(PlayableOnlinePredictedWorldActionKind kind)
    {
        entries.RemoveAll(entry => entry.Kind == kind);
    }

    public void Reset()
    {
        entries.Clear();
    }

    public int CollectRejected(uint acknowledgedInputTick, double nowSeconds, bool reliablePrefixPending, List<PlayableOnlinePredictedWorldActionEntry> rejected)
    {
        int count = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            PlayableOnlinePredictedWorldActionEntry entry = entries[i];
            bool acknowledged = acknowledgedInputTick != 0u
                && unchecked((int)(acknowledgedInputTick - entry.CausalInputTick)) >= 0;
            bool expired = nowSeconds >= entry.DeadlineSeconds;
            if (!expired && (!acknowledged || reliablePrefixPending))
                continue;
            entries.RemoveAt(i--);
            rejected?.Add(entry);
            count++;
        }
        return count;
    }
}
