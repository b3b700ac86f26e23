/*
 * Orients a display rig, applies yaw around the rig's local up, and finds how far a model's feet
 * reach below an origin on its plinth. ReleverLesPieds picks foot renderers, and ContactDesPieds
 * projects their bounds onto the rotated up axis in the box's local space. Two helpers return hint
 * labels from UI2Strings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SOLVEDEX.UI2;

namespace SOLVEDEX.UI2
{
    public static class UI2PoseVitrine
    {
        public static readonly Vector3 HautLocalDuRig = Vector3.back;
        public static Quaternion PourRig(bool poseLegacy = false)
        {
            return poseLegacy ? Legacy : Droite;
        }
        public static Quaternion ObjetDroit { get { return Quaternion.identity; } }
        public static Quaternion ObjetDeFace { get { return Quaternion.Euler(0f, 180f, 0f); } }

        public static Quaternion AvecLacet(Quaternion pose, float angle)
        {
            // The yaw turns about Vector3.back, the rig's local up, and is applied in the pose's
            // own frame because it multiplies on the right.
            return pose * Quaternion.AngleAxis(angle, HautLocalDuRig);
        }

        public static Vector3 ContactDuSocle(Character modele, Transform boite,
            Vector3 origine, Quaternion rotation)
        {
            if (modele == null || boite == null) return origine;
            var pieds = new List<Renderer>();
            ReleverLesPieds(modele, pieds);
            return ContactDesPieds(pieds, boite, origine, rotation);
        }

        public static void ReleverLesPieds(Character modele, List<Renderer> pieds)
        {
            pieds.Clear();
            if (modele == null) return;
            // Passing true also collects renderers on inactive children.
            modele.GetComponentsInChildren(true, pieds);
            // Walking backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = pieds.Count - 1; i >= 0; i--)
            {
                Transform t = pieds[i].transform;
                bool pied = false;
                // Any ancestor up to the model root whose name contains "Foot" marks the renderer
                // as a foot, but a proxy name anywhere on that path excludes it at once.
                while (t != null && t != modele.transform)
                {
                    string nom = t.name;
                    if (EstUnProxyDExtremite(nom)) { pied = false; break; }
                    if (nom.IndexOf("Foot", StringComparison.OrdinalIgnoreCase) >= 0)
                        pied = true;
                    t = t.parent;
                }
                if (!pied) pieds.RemoveAt(i);
            }
        }

        public static Vector3 ContactDesPieds(List<Renderer> pieds, Transform boite,
            Vector3 origine, Quaternion rotation)
        {
            if (boite == null) return origine;
            Vector3 normale = rotation * Vector3.up;
            float plusBas = float.PositiveInfinity;
            for (int i = 0; i < pieds.Count; i++)
            {
                Renderer r = pieds[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                Bounds b = r.bounds;
                // The three low bits of k choose min or max per axis; k = 5 gives max.x, min.y,
                // max.z.
                for (int k = 0; k < 8; k++)
                {
                    Vector3 coin = new Vector3(
                        (k & 1) == 0 ? b.min.x : b.max.x,
                        (k & 2) == 0 ? b.min.y : b.max.y,
                        (k & 4) == 0 ? b.min.z : b.max.z);
                    // World-space corners go into the box's local space and are measured from
                    // origine along normale.
                    plusBas = Mathf.Min(plusBas,
                        Vector3.Dot(normale, boite.InverseTransformPoint(coin) - origine));
                }
            }
            // Without an enabled, active foot renderer the origin is returned unchanged.
            if (float.IsPositiveInfinity(plusBas)) return origine;
            // Clamping at zero only lowers the contact: plusBas = -0.3 gives origine -
            // 0.3·normale, while 0.2 leaves origine.
            return origine + normale * Mathf.Min(plusBas, 0f);
        }

        public static bool EstUnProxyDExtremite(string nom)
        {
            // Names must match exactly, including case.
            return nom == "Avo_LFoot" || nom == "Avo_RFoot" ||
                   nom == "Avo_LHand" || nom == "Avo_RHand";
        }

        /// <summary>
        /// Droite and Legacy differ only in the X tilt, 90 versus 80 degrees.
        /// </summary>
        public static readonly Quaternion Droite = Quaternion.Euler(90f, 0f, 90f);
        private static readonly Quaternion Legacy = Quaternion.Euler(80f, 0f, 90f);
    }

    public static class UI2PowerupReworkLabels
    {
        public static string ControlledHint()
        {
            return UI2Strings.Resolve("ui2_power_hint_controlled",
                UI2Strings.CurrentLanguageCode(),
                "Hold THROW and AIM to steer; movement does not steer the disc");
        }

        public static string DecoyHint()
        {
            return UI2Strings.Resolve("ui2_power_hint_decoy",
                UI2Strings.CurrentLanguageCode(),
                "Collect DECOY to deploy a lure immediately in your aim or movement direction");
        }
    }
}
