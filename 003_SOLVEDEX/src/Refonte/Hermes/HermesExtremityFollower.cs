using UnityEngine;

namespace Refonte.Hermes
{
    /// <summary>
    /// Makes the rendering proxy (and the mesh bone bound to it, for the body) follow its character
    /// joint, after every animator update.
    /// </summary>
    [DefaultExecutionOrder(80)]
    public class HermesExtremityFollower : MonoBehaviour
    {
        public Transform characterRoot;
        public Transform joint;
        public Transform proxy;
        public Vector3 jointRestLocalPos;
        public Vector3 proxyRestLocalPos;
        public Quaternion jointRestLocalRot = Quaternion.identity;
        public Quaternion proxyRestLocalRot = Quaternion.identity;
        public Transform meshBone;

        /// <summary>Le proxy dans lequel le disque tenu a été cherché.</summary>
        [System.NonSerialized] private Transform proxyDuDisque;
        [System.NonSerialized] private Transform disqueTenu;
        [System.NonSerialized] private Quaternion rotationLocaleDuDisque;
        /// <summary>
        /// -1 never matches a real child count, so the first Drive always searches for the disc.
        /// </summary>
        [System.NonSerialized] private int nombreEnfantsDuProxy = -1;

        /// <summary>Écart toléré, en degrés, avant de ramener le disque à plat.</summary>
        private const float InclinaisonMaximaleDuDisque = 8f;

        public void CaptureRestPose()
        {
            // Rest values are stored relative to characterRoot, so moving or turning the root does
            // not count as joint motion.
            jointRestLocalPos = characterRoot.InverseTransformPoint(joint.position);
            jointRestLocalRot = Quaternion.Inverse(characterRoot.rotation) * joint.rotation;
            proxyRestLocalPos = characterRoot.InverseTransformPoint(proxy.position);
            proxyRestLocalRot = Quaternion.Inverse(characterRoot.rotation) * proxy.rotation;
        }

        private void LateUpdate()
        {
            Drive();
        }

        private void OnDisable()
        {
            // The disc's original local rotation is restored before the cache is dropped, so a
            // disabled follower leaves no tilt behind.
            RendreLaPriseDuDisque();
            proxyDuDisque = null;
            disqueTenu = null;
            nombreEnfantsDuProxy = -1;
        }

        public void Drive()
        {
            if (characterRoot == null || joint == null || proxy == null) return;

            var jointLocalPos = characterRoot.InverseTransformPoint(joint.position);
            var jointLocalRot = Quaternion.Inverse(characterRoot.rotation) * joint.rotation;

            // Rigid delta from the creation pose: position from the offset, rotation from the delta.
            var targetLocalPos = proxyRestLocalPos + (jointLocalPos - jointRestLocalPos);
            // The joint's rotation since rest is applied on top of the proxy's rest rotation.
            // Reversing the product would apply it in the joint's local frame instead.
            var targetLocalRot = (jointLocalRot * Quaternion.Inverse(jointRestLocalRot)) * proxyRestLocalRot;

            proxy.position = characterRoot.TransformPoint(targetLocalPos);
            proxy.rotation = characterRoot.rotation * targetLocalRot;

            if (meshBone != null)
            {
                // The mesh bone follows the proxy's position but keeps its rest orientation relative to the root.
                meshBone.position = proxy.position;
                meshBone.rotation = characterRoot.rotation * proxyRestLocalRot;
            }

            // This runs after the proxy is posed, because the disc's current rotation is derived
            // from proxy.rotation.
            PoserLeDisqueAPlat();
        }

        /// <summary>
        /// Tourne le disque tenu pour que son plat fasse face à l'arrière du corps, incliné selon la levée
        /// du bras ; un écart de quelques degrés est toléré.
        /// </summary>
        private void PoserLeDisqueAPlat()
        {
            // Le proxy ou ses enfants ont pu changer : on cherche à nouveau le disque tenu.
            if (proxyDuDisque != proxy || nombreEnfantsDuProxy != proxy.childCount
                || (disqueTenu != null && disqueTenu.parent != proxy))
            {
                // Restores the old disc first so a disc that was re-parented or swapped keeps no
                // tilt from this follower.
                RendreLaPriseDuDisque();
                proxyDuDisque = proxy;
                nombreEnfantsDuProxy = proxy.childCount;
                disqueTenu = proxy.Find("BoomerangL");
                if (disqueTenu == null) disqueTenu = proxy.Find("BoomerangR");
                // The rotation is captured once per search. Later frames rebuild from it rather
                // than from the already-flattened rotation, so corrections never accumulate.
                if (disqueTenu != null) rotationLocaleDuDisque = disqueTenu.localRotation;
            }

            if (disqueTenu == null) return;
            var rotationCourante = proxy.rotation * rotationLocaleDuDisque;
            var avantDuCorps = characterRoot.TransformDirection(Vector3.back);
            var planDuBoomerang = rotationCourante * Vector3.up;
            var planDeRepos = proxyRestLocalRot * rotationLocaleDuDisque * Vector3.up;
            // Flips the height test for proxies resting below the root's origin, so raising works
            // in either direction.
            float sensDuCoude = Mathf.Sign(proxyRestLocalPos.y);
            // Height times sign maps 0.15 to 0 and -0.75 to 1, then gets smoothed. For example,
            // -0.3 gives 0.5, which yields a 6° turn about up.
            float levee = Mathf.SmoothStep(
                0f, 1f,
                Mathf.InverseLerp(0.15f, -0.75f,
                    characterRoot.InverseTransformPoint(proxy.position).y * sensDuCoude));
            var planHorizontal = Quaternion.AngleAxis(
                12f * levee,
                characterRoot.TransformDirection(Vector3.up)) * avantDuCorps;
            // Keeps the disc's face on the same side it faced at rest instead of flipping it over.
            var planCible = Vector3.Dot(planDeRepos, Vector3.back) >= 0f
                ? planHorizontal
                : -planHorizontal;
            var rotationPosee = Quaternion.FromToRotation(planDuBoomerang, planCible) * rotationCourante;
            float rotationEtreinte = Quaternion.Angle(rotationCourante, rotationPosee);
            // Only the part beyond 8° is corrected. A 20° error turns by 12° and leaves 8°, while
            // anything under 8° is left untouched.
            float rotationAdmise = Mathf.Max(0f, rotationEtreinte - InclinaisonMaximaleDuDisque);
            disqueTenu.rotation = Quaternion.RotateTowards(rotationCourante, rotationPosee, rotationAdmise);
        }

        private void RendreLaPriseDuDisque()
        {
            if (disqueTenu != null && disqueTenu.parent == proxyDuDisque)
                disqueTenu.localRotation = rotationLocaleDuDisque;
        }

        /// <summary>Drive every Hermes follower under a root, after all of its systems have posed themselves for this frame.</summary>
        public static void DriveAll(GameObject root)
        {
            // Inactive followers are included and are driven even while disabled.
            foreach (var follower in root.GetComponentsInChildren<HermesExtremityFollower>(true)) follower.Drive();
        }
    }
}
