/*
 * Obstacle that players can interact with. Every Interact is reported to online replication first.
 * In Hide and Seek matches, an obstacle with a disguise type then flashes its renderers red,
 * fading to black over 0.4 s. Start caches those renderers only in that mode.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class InteractiveObstacle : MonoBehaviour
{
    public enum ObstacleMaterial
    {
        Stone,
        Wood,
        Bamboo,
        Tree,
        Shrub
    }
    public Player.DisguiseType disguiseType;
    public ObstacleMaterial obstacleMaterial;

    private Renderer[] renderers;
    private IEnumerator flashRedRoutine;

    private const float flashRedDur = 0.4f;

    protected virtual void Start()
    {
        if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            // Includes inactive children. Outside Hide and Seek this stays unassigned, and
            // Interact only reads it under the same mode check.
            renderers = GetComponentsInChildren<Renderer>(true);
        }
    }

    public virtual void Interact(Vector2 force)
    {
        // Reported for every interaction, whatever the match type.
        PlayableOnlineWorldReplication.NotifyInteractiveObstacle(this, force);
        if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            if (disguiseType != Player.DisguiseType.None)
            {
                if (renderers.Length > 0)
                {
                    foreach (var rend in renderers)
                    {
                        rend.material.SetColor("_AddColor", Color.red);
                        // Accessing material gives each renderer its own material instance.
                        // _AddColor jumps to red, then eases back to black.
                        rend.material.DOColor(Color.black, "_AddColor", flashRedDur).SetEase(Ease.InOutQuad);
                    }
                }
            }
        }
    }
}
