/*
 * A ScriptableObject asset that keeps a donor prefab plus the node names needed to clone parts of
 * it at runtime: the model group, the whole chassis, the squished group and the death-slice group.
 * Each synchronous clone method calls Validate first, which throws InvalidOperationException when
 * the prefab, the toon shader, the body bounds height or the model group's Animator and body
 * SkinnedMeshRenderer are missing. Nodes are located by name with a recursive depth-first search.
 * Asynchronous chassis creation takes two calls: InstancierLeChassisAsync starts the operation,
 * then its result array goes to FinirLeChassis, which applies the naming and local transform reset
 * that InstantiateChassis does immediately.
 */
using System;
using UnityEngine;

namespace Refonte.Hermes
{
    [CreateAssetMenu(fileName = "HermesRuntimeDonorTemplate", menuName = "Refonte/Hermes Runtime Donor Template")]
    public sealed class HermesRuntimeDonorTemplate : ScriptableObject
    {
        public const string ResourcePath = "Refonte/HermesRuntimeDonorTemplate";

        [SerializeField] private GameObject donorPrefab;
        [SerializeField] private Shader toonShader;
        [SerializeField] private GameObject sliceReferencePrefab;
        [SerializeField] private string modelGroupName = "Avocado";
        [SerializeField] private string bodyRendererName = "Avo_Body";
        [SerializeField] private string deathSliceGroupName = "DeathSlice";
        [SerializeField] private string deadFaceNodeName = "Avo_Faceplate_Death";
        [SerializeField] private string squishedGroupName = "Squished";
        [SerializeField] private AnimatorOverrideController gameplayController;
        [SerializeField] private AnimatorOverrideController uiController;
        /// <summary>
        /// Validate only rejects a height (size.y) of 0.0001 or less; the centre and the other two
        /// axes are not checked.
        /// </summary>
        [SerializeField] private Bounds canonicalBodyBounds = new Bounds(new Vector3(0.18f, 1.069f, 0f), new Vector3(0.921f, 1.903f, 1.484f));

        public Shader ToonShader { get { return toonShader; } }
        public AnimatorOverrideController GameplayController { get { return gameplayController; } }
        public AnimatorOverrideController UiController { get { return uiController; } }
        public string BodyRendererName { get { return bodyRendererName; } }
        public string DeadFaceNodeName { get { return deadFaceNodeName; } }
        public DeathSlice SliceReference
        {
            get
            {
                // Yields null when no reference prefab is assigned, when its root lacks a
                // CharacterPlayer component, or when that component's deathSlice is null.
                var character = sliceReferencePrefab != null ? sliceReferencePrefab.GetComponent<CharacterPlayer>() : null;
                return character != null ? character.deathSlice : null;
            }
        }
        public Bounds CanonicalBodyBounds { get { return canonicalBodyBounds; } }

        public void Validate()
        {
            if (donorPrefab == null) throw new InvalidOperationException("HermesRuntimeDonorTemplate : donorPrefab absent.");
            // The shader is accepted only by exact name, so a renamed copy of the same shader
            // fails validation.
            if (toonShader == null || toonShader.name != "UU/Refonte/CreatureToonTextured")
                throw new InvalidOperationException("HermesRuntimeDonorTemplate : shader toon absent ou inattendu.");
            if (canonicalBodyBounds.size.y <= 0.0001f)
                throw new InvalidOperationException("HermesRuntimeDonorTemplate : enveloppe canonique invalide.");

            // The body is searched for only beneath the model group, so a node named like the body
            // elsewhere in the prefab does not satisfy the check.
            var modelGroup = FindDeep(donorPrefab.transform, modelGroupName);
            var body = modelGroup != null ? FindDeep(modelGroup, bodyRendererName) : null;
            if (modelGroup == null || modelGroup.GetComponent<Animator>() == null || body == null || body.GetComponent<SkinnedMeshRenderer>() == null)
                throw new InvalidOperationException("HermesRuntimeDonorTemplate : groupe modèle/Animator/Avo_Body incomplet.");
        }

        public GameObject InstantiateModel(Transform parent)
        {
            Validate();
            // Validate has just confirmed the model group exists, so this second lookup cannot
            // return null here.
            var instance = UnityEngine.Object.Instantiate(FindDeep(donorPrefab.transform, modelGroupName).gameObject, parent, false);
            instance.name = modelGroupName + "_RuntimeDonor";
            // Resetting the local transform puts the clone at the parent's origin, whatever offset
            // the group had inside the donor.
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one;
            return instance;
        }

        public GameObject InstantiateChassis(Transform parent)
        {
            Validate();
            var instance = UnityEngine.Object.Instantiate(donorPrefab, parent, false);
            instance.name = donorPrefab.name + "_RuntimeChassis";
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one;
            return instance;
        }

        public AsyncInstantiateOperation<GameObject> InstancierLeChassisAsync(Transform parent)
        {
            Validate();
            // The returned operation is not renamed or reset; its result must be passed to
            // FinirLeChassis once it completes.
            return UnityEngine.Object.InstantiateAsync(donorPrefab, parent);
        }

        public GameObject FinirLeChassis(GameObject[] resultat)
        {
            // Exactly one non-null instance is required; an empty array, several results or a
            // destroyed object all throw.
            if (resultat == null || resultat.Length != 1 || resultat[0] == null)
                throw new InvalidOperationException("HermesRuntimeDonorTemplate : instanciation asynchrone du châssis sans résultat.");
            var instance = resultat[0];
            instance.name = donorPrefab.name + "_RuntimeChassis";
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one;
            return instance;
        }

        public GameObject InstantiateSquished(Transform parent)
        {
            Validate();
            var group = FindDeep(donorPrefab.transform, squishedGroupName);
            if (group == null) throw new InvalidOperationException("HermesRuntimeDonorTemplate : groupe '" + squishedGroupName + "' absent du donneur.");
            // Unlike the model and chassis clones, this one keeps the local position, rotation and
            // scale the group had in the donor, now relative to the new parent.
            var instance = UnityEngine.Object.Instantiate(group.gameObject, parent, false);
            instance.name = squishedGroupName + "_RuntimeDonor";
            return instance;
        }

        public GameObject InstantiateDeathSlice(Transform parent)
        {
            Validate();
            var group = FindDeep(donorPrefab.transform, deathSliceGroupName);
            // The death-slice group must contain the dead face node; a group without it is
            // rejected before anything is cloned.
            if (group == null || FindDeep(group, deadFaceNodeName) == null)
                throw new InvalidOperationException("HermesRuntimeDonorTemplate : groupe '" + deathSliceGroupName + "' ou nœud '" + deadFaceNodeName + "' absent du donneur.");
            var instance = UnityEngine.Object.Instantiate(group.gameObject, parent, false);
            instance.name = deathSliceGroupName + "_RuntimeDonor";
            return instance;
        }

        /// <summary>
        /// Pre-order search: the root is tested before its children, and children are searched in
        /// index order, so with two nodes of the same name the one under the earlier child wins.
        /// Returns null for a null root or when no node matches.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindDeep(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
