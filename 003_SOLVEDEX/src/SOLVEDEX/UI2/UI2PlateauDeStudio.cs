/*
 * Keeps a UI group anchored under the feet of the character shown in a creature stage, scaled by
 * echelle. Each LateUpdate, at execution order 201, Poser finds the live Character under the stage
 * if the cached one is gone, inactive or no longer under the stage, and records its foot
 * renderers. It hides the group's children when there is no model and passes the model's own
 * shadow renderers to UI2OmbreUI.Tenir. It then moves the group to the lowest foot point,
 * converted into the group's parent space.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    [DefaultExecutionOrder(201)]
    [DisallowMultipleComponent]
    public sealed class UI2PlateauDeStudio : MonoBehaviour
    {
        public UI2CreatureStage scene;
        public RectTransform groupe;
        public float echelle = 1f;

        private readonly List<Renderer> pieds = new List<Renderer>();
        private readonly List<Renderer> ombresDuModele = new List<Renderer>();
        private Character modele;

        private void OnEnable()
        {
            // Clearing the cache forces the next Poser to search again and record the feet afresh.
            modele = null;
        }

        private void LateUpdate()
        {
            Poser();
        }

        public void Poser()
        {
            if (scene == null || groupe == null) return;

            // On reprend la trace de l'instance vivante, là où qu'elle soit dans la scène.
            if (modele == null || !modele.gameObject.activeInHierarchy
                || !modele.transform.IsChildOf(scene.transform))
            {
                modele = scene.GetComponentInChildren<Character>();
                UI2PoseVitrine.ReleverLesPieds(modele, pieds);
                // The shadow renderers belonged to the previous model and are collected again on
                // demand.
                ombresDuModele.Clear();
            }

            bool montrer = modele != null && modele.gameObject.activeInHierarchy;
            Montrer(montrer);
            if (!montrer) return;

            TaireLOmbreDuModele();

            var boite = scene.Boite();
            // The contact point in the stage box's space is carried through world space into the
            // group's parent space, and the group keeps its own z.
            var contact = ContactALEcran(boite, modele.transform.localPosition);
            var parent = groupe.parent as RectTransform;
            if (parent == null) return;

            var posee = parent.InverseTransformPoint(
                boite.TransformPoint(new Vector3(contact.x, contact.y, 0f)));
            groupe.localPosition = new Vector3(posee.x, posee.y, groupe.localPosition.z);

            // Scale is floored at 0.01 and only written when it has changed.
            float s = Mathf.Max(0.01f, echelle);
            if (!Mathf.Approximately(groupe.localScale.x, s))
                groupe.localScale = new Vector3(s, s, 1f);
        }

        private void TaireLOmbreDuModele()
        {
            // Shadows are collected once per model, then held every frame.
            if (ombresDuModele.Count == 0)
                UI2OmbreUI.Relever(modele, ombresDuModele);
            for (int i = 0; i < ombresDuModele.Count; i++)
                UI2OmbreUI.Tenir(ombresDuModele[i], this);
        }

        private void Montrer(bool visible)
        {
            // The group itself stays active while visibility is carried by its children, each
            // toggled only when its state differs.
            if (!groupe.gameObject.activeSelf) groupe.gameObject.SetActive(true);
            for (int i = 0; i < groupe.childCount; i++)
            {
                var enfant = groupe.GetChild(i).gameObject;
                if (enfant.activeSelf != visible) enfant.SetActive(visible);
            }
        }

        /// <summary>
        /// Takes the lowest y, in the box's space, over the eight corners of each active foot
        /// renderer's bounds, starting from the model position's y; with no usable feet it returns
        /// that position unchanged.
        /// </summary>
        private Vector3 ContactALEcran(RectTransform boite, Vector3 origine)
        {
            float basEnEcran = origine.y;
            for (int i = 0; i < pieds.Count; i++)
            {
                var pied = pieds[i];
                if (pied == null || !pied.enabled || !pied.gameObject.activeInHierarchy) continue;
                var cadre = pied.bounds;
                for (int coin = 0; coin < 8; coin++)
                {
                    var monde = new Vector3(
                        (coin & 1) == 0 ? cadre.min.x : cadre.max.x,
                        (coin & 2) == 0 ? cadre.min.y : cadre.max.y,
                        (coin & 4) == 0 ? cadre.min.z : cadre.max.z);
                    basEnEcran = Mathf.Min(basEnEcran, boite.InverseTransformPoint(monde).y);
                }
            }
            return new Vector3(origine.x, basEnEcran, origine.z);
        }
    }
}
