using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le pied manette : le bandeau des actions de l'écran, rangée d'entrées (glyphe + verbe),
    /// visible quand la manette est active et que l'écran porteur est au sommet. L'entrée `valider`
    /// reprend l'étiquette du bouton sélectionné sur les surfaces marchandes et les confirmations.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2PiedManette : MonoBehaviour
    {
        public const int Maximum = 3;

        [System.Serializable]
        public struct Entree
        {
            public string cleAction;
            public TMP_Text verbeSource;
            public TMP_Text verbe;
            /// <summary>L'image qui reçoit le glyphe de l'action ; sans elle, l'entrée est ignorée.</summary>
            public Image glyphe;
            /// <summary>Le contrôle gouverné par l'entrée : inactif ou non interactif, l'entrée est cachée.</summary>
            public Selectable controle;
        }

        public Entree[] entrees = new Entree[0];
        public CanvasGroup groupe;

        private UI2MenuBase ecran;

        private void OnEnable()
        {
            ecran = GetComponentInParent<UI2MenuBase>(true);
            if (groupe != null)
            {
                // The footer only displays prompts, so it never takes clicks or focus.
                groupe.blocksRaycasts = false;
                groupe.interactable = false;
                // posé à froid, sans fondu
                groupe.alpha = UI2Peripherique.ManetteActive ? 1f : 0f;
            }
            Actualiser();
        }

        private void LateUpdate()
        {
            if (groupe == null)
            {
                return;
            }
            bool voulu = UI2Peripherique.ManetteActive;
            // un autre écran ouvert au sommet cache le pied de l'écran de dessous
            var sommet = UI2Menus.SommetOuvert();
            // The footer hides only when another screen is on top; with no screen found or nothing
            // open, the gamepad state alone decides.
            if (sommet != null && ecran != null && sommet != ecran)
            {
                voulu = false;
            }
            UI2Motion.AvancerRappel(groupe, voulu);
            if (voulu)
            {
                // Entries are refreshed every frame only while the footer is wanted, to follow
                // selection and control state.
                Actualiser();
            }
        }

        private void Actualiser()
        {
            for (int i = 0; i < entrees.Length; i++)
            {
                var e = entrees[i];
                if (e.glyphe == null)
                {
                    continue;
                }
                var verbeVoulu = e.verbeSource;
                // sur une surface marchande ou une confirmation, l'étiquette du bouton sélectionné de
                // l'écran prime sur la source
                if (e.cleAction == "valider")
                {
                    if (UI2Motion.EstUneSurfaceMarchande(ecran) || ecran is UI2ConfirmModal)
                    {
                        var courant = UnityEngine.EventSystems.EventSystem.current != null ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
                        var styleCourant = courant != null ? courant.GetComponent<UI2ButtonStyle>() : null;
                        if (styleCourant != null && styleCourant.label != null
                            && courant.transform.IsChildOf(ecran.transform))
                        {
                            verbeVoulu = styleCourant.label;
                        }
                    }
                }
                // le glyphe de l'action pour le périphérique courant
                var glyphe = UI2PadGlyphes.Current.SpritePourAction(e.cleAction);
                if (e.glyphe.sprite != glyphe)
                {
                    e.glyphe.sprite = glyphe;
                }
                // au plus Maximum entrées, glyphe connu, contrôle gouverné actif et interactif
                bool visible = i < Maximum && glyphe != null && (e.controle == null || (e.controle.IsActive() && e.controle.IsInteractable()));
                // Visibility toggles the glyph's parent frame, so the glyph must sit under the
                // object holding the whole entry.
                GameObject cadre = e.glyphe.transform.parent.gameObject;
                if (cadre.activeSelf != visible)
                {
                    cadre.SetActive(visible);
                }
                // Text is copied only when it differs, to avoid regenerating the TMP mesh every
                // frame.
                if (e.verbe != null && verbeVoulu != null && e.verbe.text != verbeVoulu.text)
                {
                    e.verbe.text = verbeVoulu.text;
                }
            }
        }
    }
}
