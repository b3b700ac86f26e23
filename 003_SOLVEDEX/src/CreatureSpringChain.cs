using UnityEngine;

/// <summary>
/// Critters vivants : damping appliqué directement sur des transforms, sans
/// physique. Chaque os du <see cref="chain"/> est enregistré au rest
/// pose ; l'extrémité cible de l'os est sa vraie bone-enfant, et à défaut sa propre direction (axe up)
/// prolongée. Un ressort amorti tire l'extrémité vers sa pose de repos ; le déplacement du root
/// entre frames injecte une inertie proportionnelle. Rotation bornée à <see cref="maxAngleDeg"/>
/// (garde-fou géométrie procédurale). Pas de Rigidbody, pas de physique de collision.
/// </summary>
public class CreatureSpringChain : MonoBehaviour
{
    public Transform[] chain;

    [Tooltip("Rappel vers la pose de repos (rad/s²) — haut = appendice rigide")]
    public float stiffness = 140f;
    [Tooltip("Amortissement — bas = ça balote longtemps")]
    public float damping = 14f;
    [Tooltip("Combien le mouvement du corps excite la chaîne")]
    public float inertia = 1f;
    [Tooltip("Affaissement sous gravité (0 = aucun, plumes ; 1 = queue lourde)")]
    public float gravity = 0.2f;
    [Tooltip("Déviation max par os (degrés) — garde-fou contre les poses cassées")]
    public float maxAngleDeg = 55f;

    private Vector3[] restLocalPos;
    private Quaternion[] restLocalRot;
    private Vector3[] tipPos;
    private Vector3[] tipVel;
    private Vector3 lastRootPos;
    private bool initialized;

    private void OnEnable() { Init(); }

    public void Init()
    {
        // Without at least one bone there is no root to track, so the component turns itself off
        // instead of running on empty arrays.
        if (chain == null || chain.Length == 0) { enabled = false; return; }
        restLocalPos = new Vector3[chain.Length];
        restLocalRot = new Quaternion[chain.Length];
        tipPos = new Vector3[chain.Length];
        tipVel = new Vector3[chain.Length];
        for (int i = 0; i < chain.Length; i++)
        {
            // A null entry anywhere disables the whole chain; the arrays stay allocated, but
            // initialized stays false so LateUpdate does nothing.
            if (chain[i] == null) { enabled = false; return; }
            restLocalPos[i] = chain[i].localPosition;
            restLocalRot[i] = chain[i].localRotation;
        }
        for (int i = 0; i < chain.Length; i++)
        {
            tipPos[i] = TipTarget(i);
            tipVel[i] = Vector3.zero;
        }
        lastRootPos = chain[0].position;
        initialized = true;
    }

    // Hypothèse de rest pose (locale, donc indépendante de la rotation en cours) : l'extrémité
    // d'un maillon animé est sa vraie bone-enfant ; l'extrémité du dernier maillon est sa
    // longueur (depuis la rest pose) prolongée dans la direction qu'il a au rest pose.
    private Vector3 TipTarget(int i)
    {
        if (i + 1 < chain.Length)
        {
            // Putting the child back at its rest local position before reading its world position
            // makes the target depend only on the parent's current pose, not on last frame's
            // spring offset.
            chain[i + 1].localPosition = restLocalPos[i + 1];
            return chain[i + 1].position;
        }
        float len = restLocalPos[i].magnitude;
        // A bone sitting on its parent's pivot would give a zero-length tip, leaving no direction
        // to rotate toward, so a 0.05 unit length stands in.
        if (len < 1e-4f) len = 0.05f;
        return chain[i].position + chain[i].up * len;
    }

    private void LateUpdate()
    {
        if (!initialized) return;
        // Clamping dt to 1/30 s keeps a long frame from injecting a huge velocity step; at 10 fps
        // each step still integrates only 33 ms.
        float dt = Mathf.Min(Time.deltaTime, (1f / 30f));
        if (dt <= 0f) return;

        // Repose locale : les bones d'animation peuvent avoir bougé, la physique ré-applique
        // chaque frame son propre mouvement par-dessus le rest, jamais par accumulation.
        for (int i = 0; i < chain.Length; i++) chain[i].localRotation = restLocalRot[i];

        Vector3 rootDelta = chain[0].position - lastRootPos;
        lastRootPos = chain[0].position;
        // With damping 14 and dt 1/60, decay is about 0.79, so roughly 21% of the velocity is
        // removed each frame, independent of frame rate.
        float decay = Mathf.Exp(-damping * dt); // intégration exponentielle exacte (amortissement)

        for (int i = 0; i < chain.Length; i++)
        {
            Vector3 target = TipTarget(i);
            // L'inertie tire globalement les extrémités dans le sens opposé au mouvement du corps.
            tipPos[i] -= rootDelta * (inertia * 0.6f);

            Vector3 accel = (target - tipPos[i]) * stiffness + Vector3.down * (gravity * 9.81f);
            tipVel[i] = (tipVel[i] + accel * dt) * decay;
            tipPos[i] += tipVel[i] * dt;

            Vector3 from = target - chain[i].position;
            Vector3 to = tipPos[i] - chain[i].position;
            // A degenerate vector has no defined angle or rotation, so that bone keeps its rest
            // rotation for this frame.
            if (from.sqrMagnitude > 1e-8f && to.sqrMagnitude > 1e-8f)
            {
                float angle = Vector3.Angle(from, to);
                if (angle > maxAngleDeg)
                {
                    // Slerping by maxAngleDeg / angle lands exactly on the limit; at 55 over 110
                    // degrees it goes halfway. Writing tipPos back stops the spring state from
                    // drifting beyond the clamp.
                    to = Vector3.Slerp(from.normalized, to.normalized, maxAngleDeg / angle) * to.magnitude;
                    tipPos[i] = chain[i].position + to;
                }
                // The rotation is applied in world space on top of the rest rotation, so the next
                // bone's TipTarget already sees this bone's swing.
                chain[i].rotation = Quaternion.FromToRotation(from, to) * chain[i].rotation;
            }
        }
    }
}
