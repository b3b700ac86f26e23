/*
 * Moves a UI element forward along its parent's z axis so that it sits at least Marge units in
 * front of the front plane of a creature display's box. Under a perspective canvas camera it also
 * shrinks the element and pulls it toward the camera axis, so its size and place on screen stay as
 * authored. In play mode, each LateUpdate passes the topmost open menu to Tenir, which either
 * applies the forward pose through Poser or restores the authored pose through Rendre. The
 * authored position and scale are captured once by Relever before the first change, and every
 * later computation starts from them.
 */
using SOLVEDEX.Online;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DefaultExecutionOrder(202)]
    [DisallowMultipleComponent]
    public sealed class UI2AvantPlanDeVitrine : MonoBehaviour
    {
        public const float Marge = 32f;
        public UI2CreatureStage vitrine;
        /// <summary>
        /// When true, the element goes back to its authored pose while a menu other than its own
        /// parent menu is on top.
        /// </summary>
        [System.NonSerialized] public bool reculeSousUnEcran;
        private UI2MenuBase ecranHote;
        private bool ecranHoteCherche;
        /// <summary>
        /// Avance is how far the last Poser moved the element toward negative z, in parent units;
        /// Compensation is the xy scale factor it applied, or 1 when none.
        /// </summary>
        public float Avance { get; private set; }
        public float Compensation { get; private set; } = 1f;
        private Vector3 poseDAuthoring;
        private Vector3 echelleDAuthoring;
        private bool releve;
        private UI2HoteDEcran hoteDEcran;
        private Canvas canevasRacine;
        private void OnDisable() { Rendre(); }
        private void LateUpdate()
        {
            if (hoteDEcran.EstCache(this)) return;
            if (!Application.isPlaying) return;
            Tenir(UI2Menus.SommetOuvert());
        }
        public bool Tenir(UI2MenuBase sommet)
        {
            // The parent menu lookup, which includes inactive parents, runs once and is cached
            // even when it finds nothing.
            if (!ecranHoteCherche) { ecranHote = GetComponentInParent<UI2MenuBase>(true); ecranHoteCherche = true; }
            // Returns true when the element was sent back; a null top menu or a missing host menu
            // keeps it in front.
            if (reculeSousUnEcran && ecranHote != null && sommet != null && sommet != ecranHote) { Rendre(); return true; }
            Poser(); return false;
        }
        public void Poser()
        {
            var soi = transform as RectTransform; var porteur = soi != null ? soi.parent : null;
            if (soi == null || porteur == null) return;
            // Runs before any read of poseDAuthoring, so the authored pose is captured from the
            // untouched transform.
            Relever();
            var camera = CameraDuCanevas();
            float avance = 0f;
            if (vitrine != null && vitrine.AUneCreature)
            {
                var boite = vitrine.Boite();
                if (boite != null)
                {
                    Vector3 planAvant = boite.TransformPoint(new Vector3(0f, 0f, vitrine.PlanAvantDansLaBoite()));
                    // Gives the z of the front plane in the parent's space, the same space as
                    // poseDAuthoring.
                    float zMonde = porteur.InverseTransformPoint(planAvant).z;
                    // The element is moved to zMonde - Marge only when it sits behind that depth;
                    // with authored z 0, a plane at -50 gives avance 82, and a plane at 100 gives
                    // 0.
                    avance = Mathf.Max(0f, poseDAuthoring.z - (zMonde - Marge));
                }
            }
            float compensation = 1f; Vector2 axe = Vector2.zero;
            if (avance > 0f && camera != null && !camera.orthographic)
            {
                // On zoome depuis l'axe de la caméra d'un facteur (d-delta)/d,
                // pour que la taille apparente ne change pas.
                Transform oeil = camera.transform;
                float distance = Vector3.Dot(porteur.TransformPoint(new Vector3(0f, 0f, poseDAuthoring.z)) - oeil.position, oeil.forward);
                float recul = porteur.TransformVector(new Vector3(0f, 0f, avance)).magnitude;
                // When the camera is at or inside the shifted position, no compensation is
                // applied.
                if (distance > recul + 0.0001f)
                {
                    // For example, a distance of 1000 and a recul of 100 give 0.9.
                    compensation = (distance - recul) / distance;
                    var oeilLocal = porteur.InverseTransformPoint(oeil.position);
                    // The camera's x,y in parent space is the point the element is pulled toward
                    // as it shrinks.
                    axe = new Vector2(oeilLocal.x, oeilLocal.y);
                }
            }
            Avance = avance; Compensation = compensation;
            // x,y are interpolated between the authored point and the camera axis; with
            // compensation 0.9 they move 10% of the way. The z scale stays unchanged.
            Vector3 pose = new Vector3(
                compensation * poseDAuthoring.x + (1f - compensation) * axe.x,
                compensation * poseDAuthoring.y + (1f - compensation) * axe.y,
                poseDAuthoring.z - avance);
            Vector3 echelle = new Vector3(echelleDAuthoring.x * compensation, echelleDAuthoring.y * compensation, echelleDAuthoring.z);
            // Differences below the threshold are not written, so a steady pose does not rewrite
            // the transform every frame.
            if ((soi.localPosition - pose).sqrMagnitude > 1e-6f) soi.localPosition = pose;
            if ((soi.localScale - echelle).sqrMagnitude > 1e-10f) soi.localScale = echelle;
        }
        public void Rendre()
        {
            // Does nothing before a first Relever; releve then stays true, so the first captured
            // pose is the one always restored.
            if (!releve) return;
            var soi = transform as RectTransform;
            if (soi == null) return;
            soi.localPosition = poseDAuthoring; soi.localScale = echelleDAuthoring;
            Avance = 0f; Compensation = 1f;
        }
        private void Relever()
        {
            if (releve) return;
            releve = true;
            poseDAuthoring = transform.localPosition;
            echelleDAuthoring = transform.localScale;
        }
        private Camera CameraDuCanevas()
        {
            // The cached root canvas is refreshed only when it is missing or the element is no
            // longer under it.
            if (canevasRacine == null || !transform.IsChildOf(canevasRacine.transform))
            {
                var canevas = GetComponentInParent<Canvas>();
                canevasRacine = canevas != null ? canevas.rootCanvas : null;
            }
            // An overlay canvas, or no canvas at all, yields null, so Poser shifts z without scale
            // compensation.
            if (canevasRacine == null || canevasRacine.renderMode == RenderMode.ScreenSpaceOverlay) return null;
            return canevasRacine.worldCamera;
        }
    }
}
