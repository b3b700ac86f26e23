/*
 * Gives UI2-shaded graphics a cached copy of their material with the _UI2DecoupeDouce float set to
 * 1. UI2DecoupeDouce is the per-graphic material modifier that asks UI2CopiesDeDecoupeDouce for
 * that copy, and its AssurerSur attaches it across a hierarchy. The copies live in one static
 * dictionary keyed by source material. They are built ahead of time from a fixed list of names or
 * on demand, and destroyed together in Liberer, which Rendre calls when the user count drops to
 * zero.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2DecoupeDouce : UnityEngine.MonoBehaviour, IMaterialModifier
    {
        /// <summary>
        /// Returns the base material while the component is disabled. Copie also returns non-UI2
        /// materials unchanged.
        /// </summary>
        public Material GetModifiedMaterial(Material baseMaterial)
        {
            if (!enabled)
            {
                return baseMaterial;
            }

            return UI2CopiesDeDecoupeDouce.Copie(baseMaterial);
        }

        /// <summary>
        /// Marking the material dirty on both transitions makes the Graphic run its modifiers
        /// again, so the copy is picked up or dropped.
        /// </summary>
        private void OnEnable() { Salir(); }
        private void OnDisable() { Salir(); }

        private void Salir()
        {
            Graphic graphic = GetComponent<Graphic>();
            if (graphic != null)
            {
                graphic.SetMaterialDirty();
            }
        }

        /// <summary>
        /// Adds the component to every MaskableGraphic under racine, inactive ones included, that
        /// uses a UI2 shader and doesn't have it yet. TextMeshPro text and sub-meshes are skipped.
        /// tampon is a caller-owned scratch list that is emptied before returning. The result is
        /// the number of components added, or 0 for a null root.
        /// </summary>
        public static int AssurerSur(GameObject racine, List<MaskableGraphic> tampon)
        {
            if (racine == null)
            {
                return 0;
            }

            int ajoutes = 0;
            racine.GetComponentsInChildren(true, tampon);
            for (int i = 0; i < tampon.Count; i++)
            {
                MaskableGraphic graphique = tampon[i];
                if (graphique == null || graphique is TMPro.TMP_Text || graphique is TMPro.TMP_SubMeshUI)
                {
                    continue;
                }

                if (!UI2CopiesDeDecoupeDouce.EstUnShaderUI2(graphique.material) || graphique.GetComponent<UI2DecoupeDouce>() != null)
                {
                    continue;
                }

                graphique.gameObject.AddComponent<UI2DecoupeDouce>();
                graphique.SetMaterialDirty();
                ajoutes++;
            }

            tampon.Clear();
            return ajoutes;
        }
    }

    public static class UI2CopiesDeDecoupeDouce
    {
        public static readonly int Propriete = Shader.PropertyToID("_UI2DecoupeDouce");

        public static readonly string[] MateriauxDesCartes =
        {
            "UI2Surface_CartePleine", "UI2Surface_CartePleineDesignee", "UI2Surface_TuileJaune", "UI2Surface_AnneauFocusTuile",
            "UI2Surface_ChipRarete", "UI2Surface_PiluleBlanche", "UI2Surface_Chip", "UI2MiniScene", "UI2CalqueAnime", "UI2ImageMasquee",
            "UI2FormeDEmote", "UI2Surface_ChipPeint", "UI2Surface_AnneauFocus", "UI2Glyphe_Losange", "UI2Glyphe_Cercle", "UI2Glyphe_Triangle",
            "UI2Glyphe_Etoile4", "UI2Glyphe_Etoile5", "UI2Glyphe_Coche", "UI2Surface_PiluleJaune",
        };

        private static readonly Dictionary<Material, Material> copies = new Dictionary<Material, Material>();

        public static int Nombre { get { return copies.Count; } }

        public static int CreeesALaDemande { get; private set; }

        public static bool EstUnShaderUI2(Material m)
        {
            return m != null && m.shader != null && m.shader.name.StartsWith("SOLVEDEX/UI2/", System.StringComparison.Ordinal);
        }

        private static int preneurs;

        public static void Prendre()
        {
            preneurs++;
            if (preneurs == 1)
            {
                Prechauffer();
            }
        }

        /// <summary>
        /// The count never goes below zero, and Liberer runs whenever the count ends at zero, even
        /// after an unmatched call.
        /// </summary>
        public static void Rendre()
        {
            preneurs = Mathf.Max(0, preneurs - 1);
            if (preneurs == 0)
            {
                Liberer();
            }
        }

        public static void Prechauffer()
        {
            for (int i = 0; i < MateriauxDesCartes.Length; i++)
            {
                Material materiau = UI2Surface.MateriauPartage(MateriauxDesCartes[i]);
                if (materiau != null && !copies.ContainsKey(materiau))
                {
                    copies.Add(materiau, Creer(materiau));
                }
            }
        }

        public static Material Copie(Material m)
        {
            if (!EstUnShaderUI2(m))
            {
                return m;
            }

            // A cached copy that has been destroyed compares equal to null in Unity, so it is
            // rebuilt below and the dictionary entry is overwritten.
            if (copies.TryGetValue(m, out Material copie) && copie != null)
            {
                return copie;
            }

            // During play, each copy that Prechauffer did not prepare is counted and logged.
            if (Application.isPlaying)
            {
                CreeesALaDemande++;
                Debug.LogWarning($"[BBBUI2] UI2_DECOUPE_DOUCE_A_LA_DEMANDE materiau={m.name} (à préchauffer : `MateriauxDesCartes`)");
            }

            copie = Creer(m);
            copies[m] = copie;
            return copie;
        }

        private static Material Creer(Material m)
        {
            // HideAndDontSave keeps the copy out of the hierarchy and out of saved scenes, leaving
            // Liberer to dispose of it.
            Material copie = new Material(m)
            {
                name = m.name + " (découpe douce)",
                hideFlags = HideFlags.HideAndDontSave
            };
            copie.SetFloat(Propriete, 1f);
            return copie;
        }

        public static void Liberer()
        {
            foreach (Material copie in copies.Values)
            {
                if (copie == null)
                {
                    continue;
                }

                // Destroy is only allowed in play mode; in the editor, DestroyImmediate is needed.
                if (Application.isPlaying)
                {
                    Object.Destroy(copie);
                }
                else
                {
                    Object.DestroyImmediate(copie);
                }
            }
            copies.Clear();
        }
    }
}
