/*
 * Draws a Toggle as a sliding switch and keeps it in step with the value. Awake hooks redrawing
 * and the toggle sound to value changes, then draws the starting state. The drawing takes one of
 * three paths. With a UI2ToggleClair on the object, only the knob and the check and cross marks
 * move. With a switch image and both sprites set, a sprite swap stands for the state. Otherwise
 * track, fill and knob are tinted from UI2Palette.Current. Knob moves are DOTween tweens keyed on
 * this component, and each new pose kills the one before.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2Switch : MonoBehaviour
    {
        public Toggle toggle;
        public Image piste;
        public Image remplissage;
        /// <summary>
        /// The knob; only its anchored x changes, set to plus or minus course.
        /// </summary>
        public RectTransform jeton;
        public Image coche;
        public Image croix;

        // La bascule sur planche : une image par etat, allume ou eteint.
        public Image bascule;
        public Sprite basculeActive;
        public Sprite basculeInactive;
        /// <summary>
        /// Seconds, passed through UI2Motion.DureeClaire before use; UI2Motion.PoserSansAnimer can
        /// turn the slide into a snap.
        /// </summary>
        public const float DureeDuGlissement = 0.12f;
        public const Ease EaseDuGlissement = Ease.OutCubic;
        /// <summary>
        /// Half the knob's travel: with 28, on puts x at 28 and off puts it at -28, for 56 units in
        /// all.
        /// </summary>
        public float course = 28f;

        // Une identite par objet : le glissement du jeton se tue et se reprend
        // sans que deux circuits se battent, et un demontage le tue aussi.
        private object glissementId { get { return this; } }

        private void Awake()
        {
            if (toggle != null)
            {
                // Rafraichir is added before the sound, so the visual updates before
                // UI2Sons.Bascule runs on each change.
                toggle.onValueChanged.AddListener(Rafraichir);
                toggle.onValueChanged.AddListener(UI2Sons.Bascule);
            }

            // With no toggle the switch is drawn off; this first draw takes the sliding path.
            Rafraichir(toggle != null && toggle.isOn);
        }

        // La peau a la pose, sans glisser ni jouer : un reglage charge a froid
        // ne se rejoue a personne.
        public void PoserSansEvenement(bool valeur)
        {
            if (toggle != null)
            {
                // SetIsOnWithoutNotify does not invoke onValueChanged, so neither the redraw
                // listener nor the sound fires; the explicit non-sliding draw below stands in for
                // them.
                toggle.SetIsOnWithoutNotify(valeur);
            }

            Rafraichir(valeur, false);
        }

        public bool Valeur
        {
            // Reads false when no toggle is assigned.
            get { return toggle != null && toggle.isOn; }
        }

        /// <summary>
        /// This one-argument form matches the UnityEvent&lt;bool&gt; listener signature, and it
        /// always asks for a slide.
        /// </summary>
        public void Rafraichir(bool allume)
        {
            Rafraichir(allume, true);
        }

        public bool PeauExterne
        {
            // Looked up with GetComponent on every refresh, so adding or removing UI2ToggleClair
            // changes the path at the next draw.
            get { return GetComponent<UI2ToggleClair>() != null; }
        }

        public void Rafraichir(bool allume, bool glisser)
        {
            // The external skin keeps its own colours; only the knob position and the check and
            // cross are set.
            if (PeauExterne)
            {
                if (jeton != null)
                {
                    PoserLeJeton(allume, glisser);
                }

                if (coche != null)
                {
                    coche.enabled = allume;
                }

                if (croix != null)
                {
                    croix.enabled = !allume;
                }

                return;
            }

            UI2Palette palette = UI2Palette.Current;

            // La bascule sur planche remplace le dessin bati de l'interrupteur.
            // L'etat allume ou eteint se lit a une seule image.
            if (bascule != null && basculeActive != null && basculeInactive != null)
            {
                bascule.sprite = allume ? basculeActive : basculeInactive;
                // Image colour multiplies the sprite, so white shows each sprite untinted.
                bascule.color = UnityEngine.Color.white;

                // Returns before the knob, check and cross are touched: in this mode the sprite
                // alone shows the state.
                return;
            }

            if (piste != null)
            {
                piste.color = Color.white;
            }

            if (remplissage != null)
            {
                remplissage.color = allume ? palette.goldHairlineHover : palette.night;
            }

            if (jeton != null)
            {
                PoserLeJeton(allume, glisser);
                // The knob must carry an Image on this path: cream when on,
                // UI2ButtonStyle.TeintePlancheEteinte when off.
                jeton.GetComponent<Image>().color = allume ? palette.cream : UI2ButtonStyle.TeintePlancheEteinte;
            }

            if (coche != null)
            {
                coche.enabled = allume;
            }

            if (croix != null)
            {
                croix.enabled = !allume;
            }
        }

        private void PoserLeJeton(bool allume, bool glisser)
        {
            float position = allume ? course : -course;

            // Killing by id stops any running slide before a snap or a new tween, so two tweens
            // never drive the knob at once.
            DOTween.Kill(glissementId);

            // Snaps instead of sliding when no slide is asked for, outside play mode, when
            // UI2Motion disallows switch slides, or when it says to pose without animating; y is
            // kept as is.
            if (!glisser || !Application.isPlaying || !UI2Motion.BasculeQuiGlisseAutorisee || UI2Motion.PoserSansAnimer(DureeDuGlissement))
            {
                jeton.anchoredPosition = new Vector2(position, jeton.anchoredPosition.y);

                return;
            }

            // SetUpdate(true) runs the tween on unscaled time, so it still moves while timeScale
            // is 0; the link kills it when the object is destroyed.
            jeton
                .DOAnchorPosX(position, UI2Motion.DureeClaire(DureeDuGlissement))
                .SetEase(EaseDuGlissement)
                .SetUpdate(true)
                .SetLink(gameObject, LinkBehaviour.KillOnDestroy)
                .SetId(glissementId);
        }
    }
}
