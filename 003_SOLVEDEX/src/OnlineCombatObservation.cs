using System;
using UnityEngine;

/// <summary>
/// Branche optionnelle d'observation de combat sur le bootstrap en ligne
/// (<see cref="PlayableOnlineMatchBootstrap"/>). Un observateur voit chaque message
/// de combat adopté, chaque événement critique accepté, le réarmement et l'oubli du
/// match. Toute exception de l'observateur est coupée et journalisée. Sans observateur
/// installé, le bootstrap se comporte à l'identique.
/// </summary>
public static class OnlineCombatObservation
{
    public const string ObserverThrewTag = "ONLINE_COMBAT_OBSERVER_THREW";

    private static IOnlineCombatObserver observer;
    /// <summary>
    /// The first eight throws per kind are logged in full, after that only every hundredth.
    /// </summary>
    private const int LeveesJournaliseesEnEntier = 8;

    /// <summary>Observateur en place, null hors combat observé.</summary>
    public static IOnlineCombatObserver Observer { get { return observer; } }

    /// <summary>
    /// Installe l'observateur de combat. Le dernier enregistré gagne.
    /// </summary>
    public static void Register(IOnlineCombatObserver candidate)
    {
        // Null is accepted and simply removes observation.
        observer = candidate;
    }

    /// <summary>
    /// Retire l'observateur seulement s'il est encore celui qui est installé.
    /// Un OnDestroy tardif ne doit pas jeter la branche qu'une nouvelle jouabilité a prise.
    /// </summary>
    public static void Unregister(IOnlineCombatObserver candidate)
    {
        // Only the installed observer can remove itself, so a late teardown leaves a newer one in
        // place.
        if (observer == candidate) observer = null;
    }

    /// <summary>
    /// Un message de combat adopté. Le hook coupe toute exception de l'observateur :
    /// une verification peut echouer, jamais le bootstrap.
    /// </summary>
    public static void ObserveSnapshot(
        PlayableOnlineMatchBootstrap source, PlayableOnlineRuntime runtime,
        GameManager game, uint rematchEpoch, in PlayableOnlineSnapshotFrame snapshot)
    {
        // Copied locally so a concurrent unregister cannot null it between the check and the call.
        IOnlineCombatObserver c = observer;
        if (c == null) return;
        try { c.ObserveCombatSnapshot(source, runtime, game, rematchEpoch, in snapshot); }
        catch (Exception exception) { JournaliserLaLevee(0, "snapshot", exception); }
    }

    /// <summary>
    /// Un événement critique de combat accepté.
    /// </summary>
    public static void ObserveCriticalEvent(
        PlayableOnlineMatchBootstrap source, in PlayableOnlineEventFrame evt)
    {
        IOnlineCombatObserver c = observer;
        if (c == null) return;
        try { c.ObserveCombatEvent(source, in evt); }
        catch (Exception exception) { JournaliserLaLevee(1, "event", exception); }
    }

    /// <summary>
    /// Réarme l'observation du match. <paramref name="anchor"/> est la séquence la
    /// plus haute acceptée.
    /// </summary>
    public static void Rearm(PlayableOnlineMatchBootstrap source, uint anchor)
    {
        IOnlineCombatObserver c = observer;
        if (c == null) return;
        try { c.RearmCombatObservation(source, anchor); }
        catch (Exception exception) { JournaliserLaLevee(2, "rearm", exception); }
    }

    /// <summary>Nombre de levées par genre : snapshot, event, rearm, forget.</summary>
    private static readonly int[] leveesParGenre = new int[4];

    private static void JournaliserLaLevee(int genre, string nom, Exception exception)
    {
        // Counters are never reset, so totals accumulate across matches; for example throw 9 is
        // silent and throw 100 is logged.
        int total = ++leveesParGenre[genre];
        if (total <= LeveesJournaliseesEnEntier || (total % 100) == 0)
            Debug.LogError("[SOLVEDEXNet] " + ObserverThrewTag
                + " kind=" + nom + " type=" + exception.GetType().Name
                + " message=" + exception.Message + " levees=" + total);
    }

    /// <summary>
    /// Le bootstrap quitte l'observation en cours : l'observateur oublie
    /// l'état pendant sans le publier.
    /// </summary>
    public static void Forget(PlayableOnlineMatchBootstrap source)
    {
        IOnlineCombatObserver c = observer;
        if (c == null) return;
        try { c.ForgetCombatObservation(source); }
        catch (Exception exception) { JournaliserLaLevee(3, "forget", exception); }
    }
}
