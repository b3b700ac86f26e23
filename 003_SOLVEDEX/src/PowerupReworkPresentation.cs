/*
 * Builds client-side visuals for the reworked powerups: localized names, accent colours and icons,
 * where a 96-pixel icon is drawn procedurally and cached whenever no authored art is supplied.
 * EnsureIcons grafts hidden cells for the new powers into an existing PowerupBar by cloning one of
 * its cells, while CreateHudImage and PlaceHudImage put small images on the gameplay canvas over
 * world positions. PowerupReworkStatus, added once per player through EnsureStatus, uses those
 * helpers every LateUpdate to show readiness icons above the local owner and to move the one
 * shared teleport-target marker. Every entry point that creates UI returns early on a server.
 */
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Owns transient presentation for the five reworked powerups.</summary>
public static class PowerupReworkPresentation
{
    /// <summary>
    /// The powers that EnsureIcons adds to the bar and that Icon first looks up in the authored
    /// icon set.
    /// </summary>
    public static readonly PowerupType[] NewPowers = {
        PowerupType.PhaseDisc, PowerupType.OverdriveDisc, PowerupType.MobileRecall,
        PowerupType.RescueSpecialist, PowerupType.WideSlash
    };
    /// <summary>
    /// Cache of the procedurally drawn sprites, one per power, filled lazily by Icon and never
    /// cleared here.
    /// </summary>
    static readonly Dictionary<PowerupType, Sprite> sprites = new();

    public static bool IsNewPower(PowerupType power)
    {
        for (int i = 0; i < NewPowers.Length; i++) if (NewPowers[i] == power) return true;
        return false;
    }

    /// <summary>
    /// Looks the term up in the current UI language, and fallback is the result when the term is
    /// not resolved.
    /// </summary>
    public static string Text(string term, string fallback)
    {
        return UI2Strings.Resolve(term, UI2Strings.CurrentLanguageCode(), fallback);
    }

    public static string Name(PowerupType power)
    {
        switch (power)
        {
            case PowerupType.OverdriveDisc: return Text("ui2_salon_pouvoir_overdrivedisc", "OVERDRIVE DISC");
            case PowerupType.PhaseDisc: return Text("ui2_salon_pouvoir_phasedisc", "PHASE DISC");
            case PowerupType.MobileRecall: return Text("ui2_salon_pouvoir_mobilerecall", "MOBILE RECALL");
            case PowerupType.RescueSpecialist: return Text("ui2_salon_pouvoir_rescuespecialist", "RESCUE SPECIALIST");
            case PowerupType.WideSlash: return Text("ui2_salon_pouvoir_wideslash", "WIDE SLASH");
            // Powers outside the reworked set show their raw enum name, not a localized string.
            default: return power.ToString();
        }
    }

    public static Color ColorFor(PowerupType power)
    {
        switch (power)
        {
            case PowerupType.OverdriveDisc: return new Color(.62f,.48f,.91f);
            case PowerupType.PhaseDisc: return new Color(.55f,.85f,.8f);
            case PowerupType.MobileRecall: return new Color(.29f,.69f,.84f);
            case PowerupType.RescueSpecialist: return new Color(.31f,.74f,.52f);
            case PowerupType.WideSlash: return new Color(1f,.55f,.16f);
            // Any other power gets a pale blue accent, which also colours the generated icon for
            // that power.
            default: return new Color(.75f,.85f,.95f);
        }
    }

    /// <summary>
    /// Distance from p to the segment from (ax, ay) to (bx, by): p is projected onto the segment,
    /// the projection parameter is clamped to 0..1 so points past an end measure to that endpoint,
    /// and the length of the remainder is returned.
    /// </summary>
    static float Segment(Vector2 p, float ax, float ay, float bx, float by)
    {
        Vector2 a = new(ax, ay), b = new Vector2(bx, by) - a;
        return (p - a - b * Mathf.Clamp01(Vector2.Dot(p - a, b) / b.sqrMagnitude)).magnitude;
    }

    public static Sprite Icon(PowerupType power)
    {
        // Authored art is checked on every call and is not stored in the cache, so art that
        // appears later still takes priority over a sprite drawn earlier.
        if (IsNewPower(power))
        {
            var icons = GameManager.InstanceExists ? GameManager.Instance.powerupReworkIcons : null;
            Sprite art = icons != null ? icons.Icon(power) : null;
            if (art != null) return art;
        }
        // A cached sprite that has been destroyed compares equal to null under Unity's equality,
        // so it is drawn again.
        if (sprites.TryGetValue(power, out Sprite cached) && cached != null) return cached;
        Texture2D image = new(96, 96, TextureFormat.RGBA32, false) {
            name = "PowerupRework_" + power, hideFlags = HideFlags.DontSave
        };
        Color[] pixels = new Color[96 * 96];
        Color accent = ColorFor(power);
        for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++)
        {
            // Maps each pixel centre into -1..1 on both axes; pixel 0 becomes -0.99 and pixel 48
            // becomes 0.01, so the disc is centred on the texture.
            Vector2 p = new((x + .5f) / 96f * 2f - 1f, (y + .5f) / 96f * 2f - 1f);
            float r = p.magnitude;
            // Pixels past radius .94 keep the default clear colour, which gives a round icon with
            // transparent corners.
            if (r > .94f) continue;
            // The band from radius .84 to .94 is the accent ring that every icon shares.
            bool mark = r > .84f;
            // The value zero draws the ring alone, leaving the inside transparent instead of
            // filling it with the dark background.
            if (power == 0)
            {
                if (mark) pixels[y * 96 + x] = accent;
                continue;
            }
            // Each case adds its glyph to the ring as thick lines (Segment within a half-width),
            // ring arcs (distance from a radius) or bars; a power with no case of its own gets a
            // diagonal cross.
            switch (power)
            {
                case PowerupType.OverdriveDisc:
                    mark |= Segment(p, .16f, .57f, -.30f, -.03f) < .075f ||
                        Segment(p, -.30f, -.03f, .30f, .03f) < .075f ||
                        Segment(p, .30f, .03f, -.16f, -.57f) < .075f; break;
                case PowerupType.MobileRecall:
                    mark |= Mathf.Abs(r - .45f) < .06f && p.x > -.28f ||
                        Segment(p, -.50f, .31f, -.25f, .42f) < .06f ||
                        Segment(p, -.50f, .31f, -.39f, .06f) < .06f ||
                        Segment(p, -.55f, -.27f, -.20f, -.27f) < .045f ||
                        Segment(p, -.65f, -.44f, -.30f, -.44f) < .045f; break;
                case PowerupType.PhaseDisc:
                    mark |= Segment(p, -.05f, -.57f, -.05f, -.18f) < .075f ||
                        Segment(p, -.05f, .18f, -.05f, .57f) < .075f ||
                        Segment(p, -.58f, 0f, .48f, 0f) < .045f ||
                        (p - new Vector2(.43f, 0f)).magnitude < .15f; break;
                case PowerupType.RescueSpecialist:
                    mark |= (Mathf.Abs(p.x) < .105f && Mathf.Abs(p.y) < .48f) ||
                        (Mathf.Abs(p.y) < .105f && Mathf.Abs(p.x) < .48f); break;
                case PowerupType.WideSlash:
                    mark |= Mathf.Abs((p - new Vector2(-.23f, .02f)).magnitude - .58f) < .085f && p.x > -.12f; break;
                case PowerupType.Decoy:
                    mark |= Mathf.Abs((p - new Vector2(-.22f, .12f)).magnitude - .22f) < .055f ||
                        Mathf.Abs((p - new Vector2(.22f, -.12f)).magnitude - .22f) < .055f; break;
                default:
                    mark |= Mathf.Abs(p.x - p.y) < .07f || Mathf.Abs(p.x + p.y) < .07f; break;
            }
            // Inside the ring, glyph pixels take the accent and every other pixel is a dark,
            // slightly transparent background.
            pixels[y * 96 + x] = mark ? accent : new Color(.055f, .09f, .16f, .94f);
        }
        image.SetPixels(pixels);
        // No mipmaps, and the CPU-side pixel copy is released, so this texture cannot be read or
        // edited afterwards.
        image.Apply(false, true);
        // A centred pivot at 100 pixels per unit, covering the full 96 by 96 texture.
        var sprite = Sprite.Create(image, new Rect(0, 0, 96, 96), new Vector2(.5f, .5f), 100f);
        sprite.name = image.name;
        sprite.hideFlags = HideFlags.DontSave;
        sprites[power] = sprite;
        return sprite;
    }

    /// <summary>
    /// Calling this again adds nothing, because any power that already has a cell is skipped.
    /// </summary>
    public static void EnsureIcons(PowerupBar bar)
    {
        if (NetMode.IsServer || bar == null || bar.powerupIcons == null || bar.powerupIcons.Length == 0) return;
        List<PowerupIcon> cells = new(bar.powerupIcons);
        foreach (PowerupType power in NewPowers)
        {
            // The first non-null cell serves as the template for every added cell, and the loop
            // stops if the bar holds only null entries.
            if (cells.Exists(cell => cell != null && cell.powerupType == power)) continue;
            PowerupIcon prototype = cells.Find(cell => cell != null);
            if (prototype == null) break;
            PowerupIcon cell = Object.Instantiate(prototype, prototype.transform.parent, false);
            cell.name = "Powerup_" + power;
            cell.powerupType = power;
            Image[] images = cell.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                // Only the first child Image that already has a sprite is swapped to the power's
                // icon, so images used as plain backgrounds keep their look.
                if (images[i].sprite == null) continue;
                images[i].sprite = Icon(power); images[i].color = Color.white; break;
            }
            // New cells start hidden, and the bar array is rebuilt so later code sees the added
            // cells.
            cell.gameObject.SetActive(false);
            cells.Add(cell);
        }
        bar.powerupIcons = cells.ToArray();
        PiluleDePouvoirs counter = bar.GetComponent<PiluleDePouvoirs>();
        // The counter's group list is refreshed from every CanvasGroup under the bar, including
        // inactive ones, so the cloned cells are counted.
        if (counter != null) counter.icones = bar.GetComponentsInChildren<CanvasGroup>(true);
    }

    public static Image CreateHudImage(string name, Sprite sprite, float size)
    {
        // Returns null when there is no gameplay canvas, and callers must handle that.
        if (NetMode.IsServer || !GameManager.InstanceExists || GameManager.Instance.UIGameplay == null) return null;
        GameObject go = new(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(GameManager.Instance.UIGameplay.transform, false);
        Image image = go.GetComponent<Image>();
        // Raycasts are off so these overlay images never block clicks or touches on the UI beneath
        // them.
        image.raycastTarget = false; image.sprite = sprite; image.preserveAspect = true;
        image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(.5f, .5f);
        image.rectTransform.sizeDelta = new Vector2(size, size);
        return image;
    }

    public static bool PlaceHudImage(Image image, Vector3 world, Vector2 offset)
    {
        // Returns false when the image cannot be placed this frame, and callers use that result to
        // hide it.
        if (image == null || !Camera3D.InstanceExists || Camera3D.Instance.gameCamera == null) return false;
        Camera eye = Camera3D.Instance.gameCamera;
        Vector3 screen = eye.WorldToScreenPoint(world);
        // A non-positive screen z means the point is behind the camera, so it is rejected rather
        // than shown mirrored.
        if (screen.z <= 0f ||
            !RectTransformUtility.ScreenPointToLocalPointInRectangle(image.transform.parent as RectTransform,
            screen, eye, out Vector2 local)) return false;
        image.rectTransform.anchoredPosition = local + offset; return true;
    }

    /// <summary>
    /// At most one status component is added per player, so repeated calls are harmless.
    /// </summary>
    public static void EnsureStatus(Player owner)
    {
        if (NetMode.IsServer || owner == null || owner.GetComponent<PowerupReworkStatus>() != null) return;
        owner.gameObject.AddComponent<PowerupReworkStatus>();
    }

    /// <summary>
    /// A null target removes the marker; otherwise the marker is created once and then only gets a
    /// new target.
    /// </summary>
    public static void SetTeleportTarget(Disc target)
    {
        if (NetMode.IsServer) return;
        if (target == null)
        {
            if (targetMarker != null) Object.Destroy(targetMarker.gameObject);
            targetMarker = null; return;
        }
        if (targetMarker == null)
        {
            // The marker is drawn with the icon generated for PowerupType.None at 48 pixels
            // square.
            Image image = CreateHudImage("PowerupTeleportTarget", Icon(PowerupType.None), 48f);
            if (image == null) return;
            targetMarker = image.gameObject.AddComponent<PowerupReworkMarker>();
        }
        targetMarker.Follow = target.transform; targetMarker.Lifetime = -1f;
    }

    /// <summary>
    /// One marker is shared by every caller, so all status components in a process drive the same
    /// image.
    /// </summary>
    static PowerupReworkMarker targetMarker;
}

/// <summary>
/// Per-player component that keeps the phase, overdrive and rescue HUD icons in place and, in local
/// play, shows the teleport target.
/// </summary>
public sealed class PowerupReworkStatus : MonoBehaviour
{
    /// <summary>
    /// The three images are created lazily by Present and parented to the gameplay canvas, not to
    /// the player.
    /// </summary>
    Player owner; Image overdrive, phase, rescue; bool showingTarget;

    void Awake() { owner = GetComponent<Player>(); }

    void LateUpdate()
    {
        if (NetMode.IsServer || owner == null) return;
        // Online, the owner is local when its player id is the runtime's local slot; offline, any
        // player with a controller counts as local.
        bool localOwner = NetMode.PlayableOnline
            ? PlayableOnlineRuntime.Instance != null && owner.playerID == PlayableOnlineRuntime.Instance.LocalSlot
            : owner.playerInput != null && owner.playerInput.rewiredController != null;
        bool ready = PowerupReworkRules.ShowReadiness(
            localOwner,
            owner.IsHidden, owner.IsDisguised, owner.actorState == Actor.ActorState.Alive,
            owner.character != null && owner.character.IsVisible);
        // True goes in as ready and the readiness result goes in as visible, so a power that is
        // not ready is hidden rather than dimmed; the offsets put the icons in a row 23 pixels
        // apart, 35 pixels above the player.
        Present(ref phase, PowerupType.PhaseDisc, true, ready, new Vector2(-46f, 35f));
        Present(ref overdrive, PowerupType.OverdriveDisc, true, ready, new Vector2(-23f, 35f));
        // The rescue icon also disappears once the owner's rescue has been spent.
        Present(ref rescue, PowerupType.RescueSpecialist, true, ready && !owner.PresentedRescueSpent,
            new Vector2(0f, 35f));
        // The teleport preview runs only for offline players who have a controller.
        if (!NetMode.PlayableOnline && owner.playerInput != null && owner.playerInput.rewiredController != null)
        {
            Disc target = null;
            bool aiming = ready && owner.TrySelectTeleportDisc(out target);
            // SetTeleportTarget gets one last call with null on the frame after aiming stops,
            // which removes the marker, and is not called again while not aiming.
            if (aiming || showingTarget) PowerupReworkPresentation.SetTeleportTarget(aiming ? target : null);
            showingTarget = aiming;
        }
    }

    /// <summary>
    /// The ready flag chooses the full icon or the dimmed ring, while visible hides the image
    /// outright.
    /// </summary>
    void Present(ref Image image, PowerupType power, bool ready, bool visible, Vector2 offset)
    {
        if (!owner.activePowerup.HasPowerup(power) || !visible)
        {
            if (image != null) image.enabled = false;
            return;
        }
        // Created on first use with the power's own icon at 20 pixels square; it stays null when
        // CreateHudImage declines.
        if (image == null) image = PowerupReworkPresentation.CreateHudImage("PowerupStatus_" + power,
            PowerupReworkPresentation.Icon(power), 20f);
        if (image == null) return;
        image.sprite = PowerupReworkPresentation.Icon(ready ? power : PowerupType.None);
        image.color = ready ? Color.white : new Color(.65f,.65f,.65f,.7f);
        // The image is shown only when it could be placed over the owner's position this frame.
        image.enabled = PowerupReworkPresentation.PlaceHudImage(image, owner.transform.position, offset);
    }

    /// <summary>
    /// Hides the images while the component is disabled, because they live on the canvas and would
    /// otherwise stay on screen.
    /// </summary>
    void OnDisable()
    {
        if (overdrive != null) overdrive.enabled = false;
        if (phase != null) phase.enabled = false;
        if (rescue != null) rescue.enabled = false;
    }

    /// <summary>
    /// The images are not children of this object, so they must be destroyed here or they would
    /// outlive the player.
    /// </summary>
    void OnDestroy()
    {
        if (overdrive != null) Destroy(overdrive.gameObject);
        if (phase != null) Destroy(phase.gameObject);
        if (rescue != null) Destroy(rescue.gameObject);
    }
}
