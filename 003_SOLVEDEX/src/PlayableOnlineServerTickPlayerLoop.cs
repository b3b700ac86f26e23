using System;
using System.Collections.Generic;
using UnityEngine.LowLevel;

/// <summary>
/// Puts the server's fixed-tick hooks into the current player loop: the begin hook just before
/// the behaviours' FixedUpdate and the end-capture hook just after it, so every physics step is
/// bracketed by one tick reservation and one capture. Installing again replaces the earlier hooks.
/// </summary>
public static class PlayableOnlineServerTickPlayerLoop
{
    private struct ServerFixedTickBegin { }
    private struct ServerFixedTickEndCapture { }

    public static void InstallCurrent(Action beginFixedTick, Action endFixedTickCapture)
    {
        if (beginFixedTick == null) throw new ArgumentNullException(nameof(beginFixedTick));
        if (endFixedTickCapture == null) throw new ArgumentNullException(nameof(endFixedTickCapture));
        PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
        PlayerLoopSystem[] phases = root.subSystemList;
        if (phases == null)
            throw new InvalidOperationException("server-tick-player-loop-missing");
        for (int p = 0; p < phases.Length; p++)
        {
            if (phases[p].type != typeof(UnityEngine.PlayerLoop.FixedUpdate))
                continue;
            var systems = new List<PlayerLoopSystem>();
            PlayerLoopSystem[] existing = phases[p].subSystemList ?? new PlayerLoopSystem[0];
            systems.Add(new PlayerLoopSystem
            {
                type = typeof(ServerFixedTickBegin),
                updateDelegate = () => beginFixedTick()
            });
            for (int i = 0; i < existing.Length; i++)
            {
                if (existing[i].type == typeof(ServerFixedTickBegin) || existing[i].type == typeof(ServerFixedTickEndCapture))
                    continue;
                systems.Add(existing[i]);
            }
            systems.Add(new PlayerLoopSystem
            {
                type = typeof(ServerFixedTickEndCapture),
                updateDelegate = () => endFixedTickCapture()
            });
            phases[p].subSystemList = systems.ToArray();
            root.subSystemList = phases;
            PlayerLoop.SetPlayerLoop(root);
            return;
        }
        throw new InvalidOperationException("server-tick-player-loop-fixed-update-missing");
    }
}
