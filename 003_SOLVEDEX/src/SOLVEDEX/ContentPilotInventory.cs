/*
 * Builds a deterministic text inventory of a GameObject and all its descendants, including
 * inactive ones, and a SHA-256 digest of that text. Each transform becomes one line holding its
 * slash path, local scale, local position, active flag and a sorted list of component
 * descriptions. Along the way it counts objects, components, colliders and renderers, and collects
 * material names and texture keys into sets to get distinct counts. Sorting both the descriptions
 * within a line and the lines themselves means sibling and component order do not change the text
 * or the digest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SOLVEDEX
{
    /// <summary>
    /// Canonical, byte-identical description of a scene graph. Node lines and component
    /// descriptions are sorted in ordinal order, and the text is summarised by a SHA-256 digest.
    /// </summary>
    public static class ContentPilotInventory
    {
        /// <summary>
        /// Throws on a null root and otherwise always returns a filled Result whose text has one
        /// line per transform, joined with "\n" and no trailing newline.
        /// </summary>
        public static Result Describe(GameObject root)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            var lines = new List<string>();
            var result = new Result();
            var materialUris = new HashSet<string>(StringComparer.Ordinal);
            var textureUris = new HashSet<string>(StringComparer.Ordinal);

            // Passing true includes inactive descendants, and the array also contains the root's
            // own transform, so gameObjectCount is at least 1.
            Transform[] nodes = root.GetComponentsInChildren<Transform>(true);
            result.gameObjectCount = nodes.Length;
            var sorted = new List<string>();
            for (int nodeIndex = 0; nodeIndex < nodes.Length; nodeIndex++)
            {
                Transform node = nodes[nodeIndex];
                var line = new StringBuilder();
                line.Append("node ").Append(Path(node, root.transform));
                line.Append(" scale=").Append(V(node.localScale));
                line.Append(" pos=").Append(V(node.localPosition));
                line.Append(" active=").Append(node.gameObject.activeSelf ? "1" : "0");
                Component[] components = node.GetComponents<Component>();
                var descriptions = new List<string>();
                for (int componentIndex = 0; componentIndex < components.Length; componentIndex++)
                {
                    Component component = components[componentIndex];
                    // A null entry still gets a placeholder description so the line records it,
                    // but it is not added to componentCount.
                    if (component == null) { descriptions.Add("<MANQUANT>"); continue; }
                    result.componentCount++;
                    string description = component.GetType().FullName;
                    // These checks are not exclusive: a SkinnedMeshRenderer is also a Renderer, so
                    // its description gets both a [mat:...] part and a [skinned:...] part.
                    if (component is Collider collider)
                    {
                        result.colliderCount++;
                        description += DescribeCollider(collider);
                    }
                    if (component is Renderer renderer)
                    {
                        result.rendererCount++;
                        // A null slot in the array is written as "<null>" in the text but adds
                        // nothing to the material or texture sets.
                        Material[] materials = renderer.sharedMaterials;
                        var materialText = new StringBuilder("[mat:");
                        for (int mi = 0; mi < materials.Length; mi++)
                        {
                            Material material = materials[mi];
                            string materialName = material == null ? "<null>" : material.name;
                            materialText.Append(materialName).Append(';');
                            if (material != null)
                            {
                                // Materials are deduplicated by name alone, so two different
                                // materials sharing a name count once in materialCount.
                                materialUris.Add(materialName);
                                // Only the _BaseMap texture is inspected. Textures are keyed by
                                // name and size, so the same name at 256x256 and 512x512 counts
                                // twice.
                                if (material.HasProperty("_BaseMap"))
                                {
                                    Texture texture = material.GetTexture("_BaseMap");
                                    if (texture != null)
                                    {
                                        textureUris.Add(texture.name + ":" + texture.width + "x" + texture.height);
                                        materialText.Append("tex=").Append(texture.name).Append('@').Append(texture.width).Append('x').Append(texture.height).Append(';');
                                    }
                                }
                            }
                        }
                        materialText.Append(']');
                        description += materialText.ToString();
                    }
                    if (component is MeshFilter mesh && mesh.sharedMesh != null)
                        description += "[mesh:" + mesh.sharedMesh.name + ",v=" + mesh.sharedMesh.vertexCount.ToString(CultureInfo.InvariantCulture) + "]";
                    if (component is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
                        description += "[skinned:" + skinned.sharedMesh.name + ",v=" + skinned.sharedMesh.vertexCount.ToString(CultureInfo.InvariantCulture) + "]";
                    descriptions.Add(description);
                }
                // Ordinal sorting makes the line independent of the order of components on the
                // GameObject and of culture-specific string comparison.
                descriptions.Sort(StringComparer.Ordinal);
                line.Append(" components=").Append(string.Join(",", descriptions.ToArray()));
                sorted.Add(line.ToString());
            }
            // Each line starts with the node path, so lines end up ordered by path. Nodes with
            // identical paths, from siblings sharing a name, are then ordered by the rest of their
            // line.
            sorted.Sort(StringComparer.Ordinal);
            lines.AddRange(sorted);
            result.materialCount = materialUris.Count;
            result.textureCount = textureUris.Count;
            result.text = string.Join("\n", lines.ToArray());
            result.digest = Sha256(result.text);
            return result;
        }

        /// <summary>
        /// Picks the first matching case. Collider types not listed fall to the default, which
        /// records only the trigger flag.
        /// </summary>
        private static string DescribeCollider(Collider collider)
        {
            switch (collider)
            {
                case BoxCollider box: return "[box c=" + V(box.center) + " s=" + V(box.size) + " t=" + (box.isTrigger ? "1" : "0") + "]";
                case SphereCollider sphere: return "[sphere c=" + V(sphere.center) + " r=" + F(sphere.radius) + " t=" + (sphere.isTrigger ? "1" : "0") + "]";
                case CapsuleCollider capsule: return "[capsule c=" + V(capsule.center) + " r=" + F(capsule.radius) + " h=" + F(capsule.height) + " a=" + capsule.direction + " t=" + (capsule.isTrigger ? "1" : "0") + "]";
                case MeshCollider mesh: return "[meshcollider m=" + (mesh.sharedMesh == null ? "<null>" : mesh.sharedMesh.name) + " convex=" + (mesh.convex ? "1" : "0") + " t=" + (mesh.isTrigger ? "1" : "0") + "]";
                default: return "[collider t=" + (collider.isTrigger ? "1" : "0") + "]";
            }
        }

        /// <summary>
        /// Prepends ancestor names until the root is reached, so a grandchild C under B under root
        /// A yields "A/B/C". The path always starts with the root's name.
        /// </summary>
        private static string Path(Transform node, Transform root)
        {
            if (node == root) return node.name;
            var sb = new StringBuilder(node.name);
            Transform parent = node.parent;
            while (parent != null)
            {
                sb.Insert(0, parent.name + "/");
                if (parent == root) break;
                parent = parent.parent;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Formats each component with F. For example, (1, 0.5, 0) becomes
        /// "(1.00000,0.50000,0.00000)".
        /// </summary>
        private static string V(Vector3 value) { return "(" + F(value.x) + "," + F(value.y) + "," + F(value.z) + ")"; }
        /// <summary>
        /// Uses fixed five-decimal invariant formatting so the text does not vary with culture.
        /// Values that differ only beyond the fifth decimal produce identical text.
        /// </summary>
        private static string F(float value) { return value.ToString("F5", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Holds the output of Describe. The counts are gathered while the text is built, and
        /// digest is the Sha256 of text.
        /// </summary>
        public sealed class Result
        {
            public string text;
            public string digest;
            public int gameObjectCount;
            public int componentCount;
            public int colliderCount;
            public int rendererCount;
            public int materialCount;
            public int textureCount;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text and returns 64 lowercase hex characters, two per
        /// digest byte.
        /// </summary>
        public static string Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var hex = new StringBuilder(bytes.Length * 2);
                for (int index = 0; index < bytes.Length; index++) hex.Append(bytes[index].ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }
    }
}
