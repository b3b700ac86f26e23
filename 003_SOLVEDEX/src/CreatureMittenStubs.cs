using UnityEngine;

/// <summary>
/// Procedural arms for creatures whose rest mesh has no arms embedded. Stubs are emitted
/// <b>mesh-aligned</b>: each arm goes out from the shoulder along the line to where the mitten is on
/// the rest body, and the hand lands on the body surface. Every vert in the arm's direction within a
/// corridor around the ray constrains the extent.
/// </summary>
public static class CreatureMittenStubs
{
    public static void AddTo(CreatureAvatar avatar)
    {
        // Stubs are only added once; an avatar that already has arms, or lacks a chest or root to
        // hang bones from, is left untouched.
        if (avatar == null || avatar.arms.Count > 0 || avatar.chest == null || avatar.root == null)
        {
            return;
        }

        // Height scale taken from the rest mesh's top (at least 0.1), or 1.2 when there is no
        // mesh; every offset below scales with it.
        float s = avatar.bodyRenderer != null && avatar.bodyRenderer.sharedMesh != null
            ? Mathf.Max(0.1f, avatar.bodyRenderer.sharedMesh.bounds.max.y) : 1.2f;
        // Radius is brought back to rest space by dividing out the envelope scale; the divisor
        // floor avoids division by zero.
        float r = Mathf.Max(0.05f, avatar.bodyRadius / Mathf.Max(0.0001f, avatar.envelopeScale));
        // Raw rest-body verts of the body mesh.
        Vector3[] bodyVerts = avatar.bodyRenderer != null && avatar.bodyRenderer.sharedMesh != null
            ? avatar.bodyRenderer.sharedMesh.vertices : null;

        // Runs twice: side -1 builds the left arm, side +1 the right.
        for (int side = -1; side <= 1; side += 2)
        {
            Vector3 shoulderRs = new Vector3(side * r * 0.8f, 0.42f * s, r * 0.28f);
            // With s = 1.2 the estimate sits 0.024 sideways, 0.108 down and 0.066 forward from the
            // shoulder.
            Vector3 handEstimateRs = shoulderRs + new Vector3(side * 0.02f * s, -0.09f * s, 0.055f * s);

            // Find the mitten on the rest mesh along the shoulder→hand direction and snap the hand
            // to that point so the target sits on the body surface.
            float estimatedReach = Vector3.Distance(shoulderRs, handEstimateRs);
            Vector3 realTip = FindStubTip(bodyVerts, shoulderRs, handEstimateRs, estimatedReach, s);
            // Positive infinity means no vert was hit, so the fixed estimate is used instead.
            Vector3 handRs = !float.IsPositiveInfinity(realTip.x) ? realTip : handEstimateRs;
            Vector3 elbowRs = (shoulderRs + handRs) * 0.5f + new Vector3(side * 0.03f * s, 0f, -0.015f * s);

            string tag = side < 0 ? "L" : "R";
            Transform shoulder = NewBone("MittenShoulder_" + tag, avatar.chest, avatar.root, shoulderRs);
            Transform elbow = NewBone("MittenElbow_" + tag, shoulder, avatar.root, elbowRs);
            Transform hand = NewBone("MittenHand_" + tag, elbow, avatar.root, handRs);
            CreatureHands.Attach(hand, side);

            CreatureAvatar.AvatarArm arm = new CreatureAvatar.AvatarArm();
            arm.shoulder = shoulder;
            arm.elbow = elbow;
            arm.hand = hand;
            // Two segments (shoulder→elbow, elbow→hand) — the rest length is the sum of those.
            arm.restLength = (elbowRs - shoulderRs).magnitude + (handRs - elbowRs).magnitude;
            arm.side = side;
            arm.holdsWeapon = side > 0;
            avatar.arms.Add(arm);
        }
    }

    private static Transform NewBone(string name, Transform parent, Transform root, Vector3 posRs)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        // All positions are in root space, so the world position is set after parenting.
        t.position = root.TransformPoint(posRs);
        t.rotation = root.rotation;
        return t;
    }

    // Returns the position (in root space) where the stub tip should land — the farthest point
    // along the shoulder→hand ray reached by a rest-body vert within `corridor` of the ray, scanning
    // the whole body, pulled back slightly inside the surface. Caps the extent at 1.6× the
    // shoulder→hand length. Returns positive infinity if the ray misses the body.
    private static Vector3 FindStubTip(Vector3[] bodyVerts, Vector3 shoulderRs, Vector3 handEstimateRs, float estimatedReach, float h)
    {
        if (bodyVerts == null || bodyVerts.Length == 0 || estimatedReach < 0.001f)
        {
            return Vector3.positiveInfinity;
        }
        Vector3 dir = (handEstimateRs - shoulderRs) / estimatedReach;
        // With h = 1.2 the corridor is 0.144 wide, never under 0.03.
        float corridor = Mathf.Max(0.03f, 0.12f * h);
        float extent = 0f;
        bool found = false;
        for (int i = 0; i < bodyVerts.Length; i++)
        {
            float along = Vector3.Dot(bodyVerts[i] - shoulderRs, dir);
            if (along <= 0f)
            {
                continue; // behind the shoulder
            }
            Vector3 closestOnRay = shoulderRs + dir * along;
            if (Vector3.Distance(bodyVerts[i], closestOnRay) > corridor)
            {
                continue; // too far off-axis
            }
            // A vert only counts here when along is above zero, so found is set whenever any vert
            // passes both filters.
            if (along > extent)
            {
                extent = along;
                found = true;
            }
        }
        if (!found)
        {
            return Vector3.positiveInfinity;
        }
        // With a reach of 0.1, the extent is capped at 0.16. The tip is then pulled to 94% of it,
        // 0.1504, so the hand sits just inside the surface.
        extent = Mathf.Min(extent, estimatedReach * 1.6f);
        return shoulderRs + dir * (extent * 0.94f);
    }
}
