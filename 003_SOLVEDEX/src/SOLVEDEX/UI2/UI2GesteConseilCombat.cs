/*
 * Answers whether screen points, mouse buttons or touches are held on the registered cross. Mouse
 * buttons each go through one UI2RetenueGesteConseil, and touch ids stay in a list until they
 * lift. All state is static and is reset when play mode starts.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'affichage enregistre sa seule croix visible ; les coordonnées souris ou
    /// tactiles sont comparées au cadre de la croix projeté par la caméra du Canvas.
    /// </summary>
    public static class UI2GesteConseilCombat
    {
        private static int imageDuRetrait = -1;
        private static readonly Vector3[] coins = new Vector3[4];
        private static RectTransform croix;
        private static Camera camera;
        private static Rect derniereBoite;
        private static UI2RetenueGesteConseil gauche = new UI2RetenueGesteConseil();
        private static UI2RetenueGesteConseil droite = new UI2RetenueGesteConseil();
        private static readonly List<int> doigts = new List<int>(10);

        /// <summary>
        /// Unity's overloaded null check makes a destroyed cross count as absent.
        /// </summary>
        public static bool CurseurVisible =>
            croix != null && croix.gameObject.activeInHierarchy;

        public static void Tenir(RectTransform cible, Camera cameraUI)
        {
            croix = cible;
            camera = cameraUI;
        }

        public static void Relacher(RectTransform cible)
        {
            // Only the registered cross can release itself; a release for any other target is
            // ignored.
            if (!ReferenceEquals(croix, cible) || ReferenceEquals(croix, null)) return;

            // Both buttons are read while the cross is still registered, so a release happening
            // this frame is recorded against the live box.
            LireSouris(true);
            LireSouris(false);
            if (croix != null) derniereBoite = BoiteCourante();
            // The last box and this frame number let Contient keep answering for the rest of the
            // frame after release.
            imageDuRetrait = Time.frameCount;
            croix = null;
            camera = null;
        }

        private static Rect BoiteCourante()
        {
            croix.GetWorldCorners(coins);
            // Corners 0 and 2 are bottom-left and top-right; projecting them gives the cross's box
            // in screen pixels.
            Vector2 bas = RectTransformUtility.WorldToScreenPoint(camera, coins[0]);
            Vector2 haut = RectTransformUtility.WorldToScreenPoint(camera, coins[2]);
            return Rect.MinMaxRect(bas.x, bas.y, haut.x, haut.y);
        }

        public static bool Contient(Vector2 pixels)
        {
            if (CurseurVisible) return BoiteCourante().Contains(pixels);
            return imageDuRetrait == Time.frameCount && derniereBoite.Contains(pixels);
        }

        private static bool LireSouris(bool boutonGauche)
        {
            var souris = Mouse.current;
            if (souris == null) return false;
            var bouton = boutonGauche ? souris.leftButton : souris.rightButton;
            // Repeated reads in one frame agree, because the retention object also reports true
            // for the whole frame of its release.
            return (boutonGauche ? gauche : droite).Avancer(Time.frameCount,
                bouton.wasPressedThisFrame, bouton.isPressed,
                Contient(souris.position.ReadValue()));
        }

        public static bool GaucheRetenue => LireSouris(true);
        public static bool DroiteRetenue => LireSouris(false);

        /// <summary>
        /// Un tactile n'a pas de slot fixe. Son identifiant est donc retenu dès qu'il
        /// commence sur la croix, jusqu'à ce que le doigt se lève.
        /// </summary>
        public static bool RetenirToucher(int id, Vector2 pixels, bool debut, bool fin)
        {
            var index = doigts.IndexOf(id);
            // A touch is captured only if it begins over the cross, so one that slides onto it
            // later is never held. While captured it reports true, including on its ending event,
            // after which its id is dropped.
            if (index < 0 && debut && Contient(pixels))
            {
                doigts.Add(id);
                index = doigts.Count - 1;
            }
            if (index < 0) return false;
            if (fin) doigts.RemoveAt(index);
            return true;
        }

        public static void LibererTouchersAbsents(HashSet<int> presents)
        {
            // Walks backwards so that removals do not skip entries.
            for (var i = doigts.Count - 1; i >= 0; i--)
            {
                if (!presents.Contains(doigts[i])) doigts.RemoveAt(i);
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ReinitialiserPourLePlay()
        {
            croix = null;
            camera = null;
            derniereBoite = default;
            imageDuRetrait = -1;
            gauche = new UI2RetenueGesteConseil();
            droite = new UI2RetenueGesteConseil();
            doigts.Clear();
        }
    }
}
