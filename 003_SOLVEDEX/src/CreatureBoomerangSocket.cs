using UnityEngine;
using SOLVEDEX.Simulation.Motor;

// CreatureBoomerangSocket — point d'ancrage du boomerang sur le dos de la créature.
// Create(...) l'attache au GameObject de la créature et crée deux ancres (mountA/mountB)
// qui tournent en sens opposés.
//
// En LateUpdate, la position du socket suit les phases du motor :
//   - repos : derrière le torse, avec un léger flottement vertical ;
//   - armement (WindupPose01) : monte et se décale sur le côté ;
//   - lancer (ReleaseWhip01) : part vers l'avant ;
//   - dash (DashAmt01) : se rapproche du corps.
// La vitesse de rotation des ancres augmente à l'armement et au lancer.
// =============================================================================
// Exécuté après le motor pour lire ses phases de lancer de la frame.
// =============================================================================
[DefaultExecutionOrder(120)]
public class CreatureBoomerangSocket : MonoBehaviour
{
    public CreatureMotor motor;
    public CreatureAvatar avatar;

    // Ancres publiques du boomerang.
    public Transform mountA;  // spinA
    public Transform mountB;  // spinB (+0.11 m en local Y)
    Transform spinA;
    Transform spinB;

    float spinAngleA, spinAngleB;
    float clock;

    public static CreatureBoomerangSocket Create(GameObject creatureGo, CreatureAvatar avatar, CreatureMotor motor)
    {
        var go = new GameObject("BoomerangSocket");
        go.transform.SetParent(creatureGo.transform, false);
        var s = go.AddComponent<CreatureBoomerangSocket>();
        s.avatar = avatar;
        s.motor = motor;

        // Deux ancres enfants du socket.
        s.spinA = new GameObject("SpinA").transform;
        s.spinA.SetParent(go.transform, false);
        s.spinB = new GameObject("SpinB").transform;
        s.spinB.SetParent(go.transform, false);
        // SpinB sits 0.11 m above SpinA so the two anchors don't overlap.
        s.spinB.localPosition = new Vector3(0f, 0.11f, 0f);

        s.mountA = s.spinA;
        s.mountB = s.spinB;
        s.PlaceAtRest();
        return s;
    }

    float RootHeight()
    {
        // Uses the mesh's local top so the socket follows the body height; falls back to
        // EnvelopeHeight when no mesh is available.
        if (avatar != null && avatar.bodyRenderer != null && avatar.bodyRenderer.sharedMesh != null)
            return Mathf.Max(0.1f, avatar.bodyRenderer.sharedMesh.bounds.max.y);
        return CreatureAvatar.EnvelopeHeight;
    }

    float RootRadius()
    {
        // Body radius is divided by envelopeScale to bring it into the socket's unscaled local
        // space; both values have small floors so neither the divisor nor the result reaches 0.
        return Mathf.Max(0.05f, (avatar != null ? avatar.bodyRadius : 0.35f) / Mathf.Max(0.0001f, avatar != null ? avatar.envelopeScale : 1f));
    }

    void PlaceAtRest()
    {
        float h = RootHeight();
        float chestR = RootRadius();
        // This must stay equal to the rest term in LateUpdate, minus the float, or the socket
        // jumps on its first frame.
        transform.localPosition = new Vector3(0f, 0.47f * h, chestR * 1.05f);
    }

    void LateUpdate()
    {
        if (motor == null || avatar == null) return;
        clock += Time.deltaTime;

        float h = RootHeight();
        float chestR = RootRadius();
        float wind = motor.WindupPose01;
        float release = motor.ReleaseWhip01;
        float dash = motor.DashAmt01;

        // Position de repos avec léger flottement, puis armement, lancer et dash.
        Vector3 opost = new Vector3(0f, 0.47f * h + 0.025f * h * Mathf.Sin(clock * 2.2f), chestR * 1.05f);
        Vector3 hupW = new Vector3(0.4f * chestR, 0.6f * h, chestR * 0.5f);
        // Unclamped lerp with the weight floored at -0.3 lets a negative windup push the socket
        // beyond rest, on the far side from the wind-up pose.
        opost = Vector3.LerpUnclamped(opost, hupW, Mathf.Max(-0.3f, wind));

        Vector3 releaseW = new Vector3(0f, 0.5f * h, chestR * 2.2f);
        opost = Vector3.Lerp(opost, releaseW, release);

        Vector3 dashW2 = new Vector3(0f, 0.38f * h, chestR * 0.7f);
        // Dash at most pulls 75% of the way toward the tucked position.
        opost = Vector3.Lerp(opost, dashW2, dash * 0.75f);

        transform.localPosition = opost;

        // spinning speed - faster on release and windup (visual emphasis).
        float baseW = 90f + 320f * Mathf.Clamp01(wind) + 700f * release;
        spinAngleA += baseW * Time.deltaTime;
        // The two anchors turn at the same rate in opposite directions.
        spinAngleB -= baseW * Time.deltaTime;
        spinA.localRotation = Quaternion.Euler(0f, spinAngleA, 0f);
        spinB.localRotation = Quaternion.Euler(0f, spinAngleB, 0f);

        // slow sine squash-pulse during windup.
        float s = 1f + 0.06f * Mathf.Clamp01(wind) * Mathf.Sin(clock * 9f);
        // Scale pulses by ±6% only while windup is above 0.
        transform.localScale = Vector3.one * s;
    }
}
