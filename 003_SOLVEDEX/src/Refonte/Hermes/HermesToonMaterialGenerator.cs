/*
 * Implements glTFast's IMaterialGenerator so that imported glTF meshes get materials on one toon
 * shader, which the constructor checks by name. Every material starts from CreateMaterial's
 * outline width and white tint. GenerateMaterial then takes only the base-color texture from the
 * PBR block and discards its color factor. It converts any KHR_texture_transform scale and offset
 * into Unity texture scale and offset. A rotation, a non-zero UV set or a missing texture throws
 * instead of being approximated. The default material is created lazily and cached, and a counter
 * tracks how many materials GenerateMaterial has produced.
 */
using System;
using GLTFast;
using GLTFast.Logging;
using GLTFast.Materials;
using GLTFast.Schema;
using UnityEngine;
using Material = UnityEngine.Material;

namespace Refonte.Hermes
{
    /// <summary>
    /// Matériau glTF runtime partagé avec le shader toon présent dans les prefabs.
    /// </summary>
    public sealed class HermesToonMaterialGenerator : IMaterialGenerator
    {
        private const string ShaderName = "UU/Refonte/CreatureToonTextured";
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int ColorProperty = Shader.PropertyToID("_Color");
        private static readonly int OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        private readonly Shader shader;
        private Material defaultMaterial;

        public int GeneratedMaterialCount { get; private set; }

        /// <summary>
        /// A null shader or one with any other name throws ArgumentException.
        /// </summary>
        public HermesToonMaterialGenerator(Shader shader)
        {
            if (shader == null || shader.name != ShaderName)
            {
                throw new ArgumentException(
                    $"Shader Hermes toon invalide : {(shader != null ? shader.name : "(null)")}",
                    nameof(shader));
            }
            this.shader = shader;
        }

        /// <summary>
        /// pointsSupport is ignored. The cached material is rebuilt only when it is null or has
        /// been destroyed, because of Unity's null check.
        /// </summary>
        public Material GetDefaultMaterial(bool pointsSupport = false)
        {
            if (defaultMaterial == null)
            {
                defaultMaterial = CreateMaterial("glTF-Default-Material");
            }
            return defaultMaterial;
        }

        public Material GenerateMaterial(
            MaterialBase gltfMaterial,
            IGltfReadable gltf,
            bool pointsSupport = false)
        {
            if (gltfMaterial == null) throw new ArgumentNullException(nameof(gltfMaterial));
            if (gltf == null) throw new ArgumentNullException(nameof(gltf));

            var material = CreateMaterial(string.IsNullOrEmpty(gltfMaterial.name)
                ? "HermesRuntimeToon"
                : gltfMaterial.name);

            var pbr = gltfMaterial.PbrMetallicRoughness;
            // Without a PBR block, the material keeps the shader's white tint and no texture, but
            // it is still counted.
            if (pbr != null)
            {
                material.SetColor(
                    ColorProperty,
                    ResolveBodyTint(pbr.BaseColor, material.name));

                ApplyBaseColorTexture(
                    pbr.BaseColorTexture,
                    gltf,
                    material);
            }

            // Counts only GenerateMaterial results; the default material is not included.
            GeneratedMaterialCount++;
            return material;
        }

        public void SetLogger(ICodeLogger logger)
        {
            // Aucun diagnostic interne : l'import conserve le contrat GLTFast.
        }

        /// <summary>
        /// Always returns white. A non-white factor, compared channel by channel exactly, only
        /// produces a warning.
        /// </summary>
        internal static Color ResolveBodyTint(Color gltfBaseColor, string materialName)
        {
            var white = Color.white;
            if (gltfBaseColor.r != white.r || gltfBaseColor.g != white.g ||
                gltfBaseColor.b != white.b || gltfBaseColor.a != white.a)
            {
                Debug.LogWarning(
                    "[HermesToonMaterialGenerator] " + materialName +
                    " : baseColorFactor glTF non blanc (" + gltfBaseColor +
                    ") IGNORÉ — la voie Éditeur ne l'applique pas " +
                    "(Compile:347-353) et c'est elle la référence. Le corps " +
                    "reste au blanc du shader.");
            }
            return Color.white;
        }

        /// <summary>
        /// Every material, default or generated, gets the same outline width and white tint before
        /// any glTF data is applied.
        /// </summary>
        private Material CreateMaterial(string name)
        {
            var material = new Material(shader) { name = name };
            material.SetFloat(OutlineWidth, 0.008f);
            material.SetColor(ColorProperty, Color.white);
            return material;
        }

        private void ApplyBaseColorTexture(
            TextureInfoBase textureInfo,
            IGltfReadable gltf,
            Material material)
        {
            // An absent texture or a negative index leaves the material untextured without an
            // error.
            if (textureInfo == null || textureInfo.index < 0) return;

            int textureIndex = textureInfo.index;
            var texture = gltf.GetTexture(textureIndex);
            if (texture == null)
            {
                throw new InvalidOperationException(
                    $"Hermes toon : texture albédo glTF {textureIndex} introuvable.");
            }

            int texCoord = textureInfo.texCoord;
            Vector2 scale = Vector2.one;
            Vector2 offset = Vector2.zero;

            TextureTransform transform = textureInfo.Extensions != null
                ? textureInfo.Extensions.KHR_texture_transform
                : null;
            if (transform != null)
            {
                // A texCoord in the extension takes precedence over the one on the texture info
                // when it is zero or more.
                if (transform.texCoord >= 0) texCoord = transform.texCoord;
                if (Mathf.Abs(transform.rotation) > float.Epsilon)
                {
                    throw new NotSupportedException(
                        "Hermes toon : rotation KHR_texture_transform non supportée.");
                }
                // Scale must be read before offset, because the offset conversion uses scale.y.
                if (transform.scale != null && transform.scale.Length >= 2)
                {
                    scale = new Vector2(transform.scale[0], transform.scale[1]);
                }
                // glTF puts the UV origin at the top and Unity puts it at the bottom. Example:
                // scale y 0.5 and offset y 0.25 give 1 - 0.25 - 0.5 = 0.25.
                if (transform.offset != null && transform.offset.Length >= 2)
                {
                    offset = new Vector2(
                        transform.offset[0],
                        1f - transform.offset[1] - scale.y);
                }
            }

            // This check runs after the extension override, so a transform that asks for another
            // UV set is also rejected.
            if (texCoord != 0)
            {
                throw new NotSupportedException(
                    $"Hermes toon : seul TEXCOORD_0 est supporté (reçu {texCoord}).");
            }

            // Example: the default offset 0 and scale 1 become offset 1 and scale -1, which maps v
            // to 1 - v.
            if (gltf.IsTextureYFlipped(textureIndex))
            {
                offset.y = 1f - offset.y;
                scale.y = -scale.y;
            }

            material.SetTexture(MainTex, texture);
            material.SetTextureScale(MainTex, scale);
            material.SetTextureOffset(MainTex, offset);
        }
    }
}
