using UnityEngine;

/// <summary>
/// Verlet + distance-constraint chains for Avo's antennae.
/// Pure transform manipulation — no Animator state changes required.
/// </summary>
public class SpringBoneChain : MonoBehaviour
{
    public float stiffness = 0.12f;
    public float damping    = 0.18f;
    public float gravity    = 0.4f;
    /// <summary>
    /// It is normalized each frame, so only its direction matters. A zero vector gives no gravity.
    /// </summary>
    public Vector3 gravityDir = new Vector3(0, 0, 1f);

    private Link[] links;
    private bool initialized;

    private class Link
    {
        public Transform bone;
        public Transform parent;
        public float     length;
        public Vector3   restLocalPos;
        public Vector3   restDirWorldAtSetup;
        public Quaternion restRotationAtSetup;
        public Vector3   currentPos;
        public Vector3   prevPos;
    }

    /// <summary>
    /// Call once with the attach bone (e.g. the head) and the chain
    /// transforms in order from root to tip.
    /// </summary>
    public void Setup(Transform attachBone, Transform[] chain)
    {
        // Lengths, rest offsets and rest rotations come from the current pose, so call this while
        // the chain is at rest.
        links = new Link[chain.Length];
        Transform prev = attachBone;

        for (int i = 0; i < chain.Length; i++)
        {
            Link l = new Link();
            l.bone = chain[i];
            l.parent = prev;
            // Each bone is held at exactly this distance from its parent from then on.
            l.length = Vector3.Distance(prev.position, l.bone.position);
            l.restLocalPos = prev.InverseTransformPoint(l.bone.position);
            l.restDirWorldAtSetup = l.length > 1e-5f
                ? (l.bone.position - prev.position).normalized
                : Vector3.forward;
            l.restRotationAtSetup = l.bone.rotation;
            l.currentPos = l.bone.position;
            l.prevPos = l.bone.position;
            links[i] = l;
            prev = l.bone;
        }
        initialized = true;
    }

    void LateUpdate()
    {
        if (!initialized) return;
        // Only gravity scales with dt. Velocity and spring act per frame, so sway depends on frame
        // rate. The clamp caps the gravity step after a long frame.
        float dtClamp = Mathf.Min(Time.deltaTime, 1f / 30f);

        for (int i = 0; i < links.Length; i++)
        {
            Link l = links[i];
            // Links run root to tip, so each parent has already moved this frame.
            Vector3 parentPos = l.parent.position;
            Vector3 restTarget = l.parent.TransformPoint(l.restLocalPos);

            // Verlet velocity = (current - prev) * (1 - damping)
            Vector3 velocity = (l.currentPos - l.prevPos) * (1.0f - damping);
            // Spring toward rest target
            Vector3 spring = (restTarget - l.currentPos) * stiffness;
            // Gravity
            Vector3 gravForce = gravityDir.normalized * gravity * dtClamp;

            Vector3 next = l.currentPos + velocity + spring + gravForce;

            // Distance constraint from actual parent
            Vector3 dir = next - parentPos;
            float mag = dir.magnitude;
            // If next lands on the parent, the setup direction is used instead of dividing by
            // zero.
            next = mag > 1e-5f
                ? parentPos + dir / mag * l.length
                : parentPos + l.restDirWorldAtSetup * l.length;

            l.prevPos = l.currentPos;
            l.currentPos = next;
            l.bone.position = next;

            // Orient the bone along the chain direction so tips look natural
            Vector3 targetDir = (next - parentPos).normalized;
            // The rotation is taken relative to setup: the setup direction turns onto the current
            // one, and that turn is applied to the setup rotation.
            l.bone.rotation = Quaternion.FromToRotation(l.restDirWorldAtSetup, targetDir)
                              * l.restRotationAtSetup;
        }
    }
}
