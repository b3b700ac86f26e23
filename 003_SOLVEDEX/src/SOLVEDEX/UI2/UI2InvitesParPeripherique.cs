/*
 * Shows either the keyboard-and-mouse objects or the gamepad objects, following the current device
 * kind, or force when force is 0 or more. Poser runs on enable and on every LateUpdate, but does
 * nothing while the kind equals the one last applied. On a switch to gamepad it also sets each
 * glyph image from the atlas entry for the matching key.
 */
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2InvitesParPeripherique : MonoBehaviour
    {
        public GameObject[] clavier = new GameObject[0];
        public GameObject[] manette = new GameObject[0];
        public Image[] glyphes = new Image[0];
        public string[] cles = new string[0];

        /// <summary>
        /// This field is not serialized, so it loads as -1, which means follow the device. A value
        /// of 0 or more pins that Genre value.
        /// </summary>
        [System.NonSerialized]
        public int force = -1;

        private int pose = -1;

        private void OnEnable()
        {
            // Resetting the cached kind makes the enable pass apply everything even if the device
            // has not changed.
            pose = -1;
            Poser();
        }

        private void LateUpdate()
        {
            Poser();
        }

        public void Poser()
        {
            UI2Peripherique.Genre genre = force >= 0 ? (UI2Peripherique.Genre)force : UI2Peripherique.Courant;
            int indice = (int)genre;
            if (indice == pose)
            {
                return;
            }
            pose = indice;
            bool manetteActive = genre == UI2Peripherique.Genre.Manette;
            bool clavierActif = genre == UI2Peripherique.Genre.ClavierSouris;
            for (int index = 0; index < clavier.Length; index++)
            {
                if (clavier[index] != null && clavier[index].activeSelf != clavierActif)
                {
                    clavier[index].SetActive(clavierActif);
                }
            }
            for (int index = 0; index < manette.Length; index++)
            {
                if (manette[index] != null && manette[index].activeSelf != manetteActive)
                {
                    manette[index].SetActive(manetteActive);
                }
            }
            // Glyphs are refreshed only when the kind changes to gamepad, so an atlas change while
            // the kind stays the same is picked up only at the next switch or enable.
            if (!manetteActive)
            {
                return;
            }
            UI2PadGlyphes atlas = UI2PadGlyphes.Current;
            // Glyphs and keys are paired by index up to the shorter array. A null sprite leaves
            // the current one in place.
            for (int index = 0; index < glyphes.Length && index < cles.Length; index++)
            {
                Sprite chiffre = atlas != null && glyphes[index] != null ? atlas.SpritePourAction(cles[index]) : null;
                if (chiffre != null && glyphes[index].sprite != chiffre)
                {
                    glyphes[index].sprite = chiffre;
                }
            }
        }
    }
}
