/*
 * Shows an action prompt either as a text glyph or as a gamepad sprite. The sprite is used when a
 * gamepad is active and a sprite exists for cleAction. Instances register with UI2Invites while
 * enabled. A menu arms a transition before closing; refresh requests during it are held and
 * replayed when QuandLEtatFinalEstPose ends it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2Invite : MonoBehaviour
    {
        public const string EchecTag = "UI2_INVITE_ECHEC";

        public TMP_Text glyphe;

        public Image glypheManette;

        public string cleAction = string.Empty;

        /// <summary>
        /// Both flags are reset on every enable, so a transition cut short by disabling does not
        /// carry over.
        /// </summary>
        private bool enTransition;
        private bool enAttente;
        private UI2MenuBase monEcran;

        public UI2MenuBase Ecran
        {
            get { return monEcran; }
        }

        public bool EnAttente
        {
            get { return enAttente; }
        }

        public bool EnTransition
        {
            get { return enTransition; }
        }

        private void OnEnable()
        {
            // Une fiche de réglage reste souvent présente, seulement masquée, au moment de son ouverture.
            monEcran = GetComponentInParent<UI2MenuBase>(true);
            enTransition = false;
            enAttente = false;
            UI2Invites.Inscrire(this);
            Appliquer();
        }

        private void OnDisable()
        {
            UI2Invites.Retirer(this);
        }

        public void Demander()
        {
            if (enTransition)
            {
                // Le menu coupe encore ses enfants pendant sa fermeture.
                enAttente = true;
                return;
            }
            Appliquer();
        }

        public void ArmerLaTransition()
        {
            enTransition = true;
        }

        public void QuandLEtatFinalEstPose()
        {
            enTransition = false;
            if (enAttente)
            {
                Appliquer();
            }
        }

        /// <summary>
        /// Clears any held request first. Each object is activated or deactivated only when its
        /// state differs. The text glyph is switched whenever its active state equals manette,
        /// which means it is showing when it should be hidden or the reverse.
        /// </summary>
        public void Appliquer()
        {
            enAttente = false;
            Sprite piece = PieceDeManette();
            bool manette = UI2Peripherique.ManetteActive && piece != null;
            if (glypheManette != null)
            {
                if (manette && glypheManette.sprite != piece)
                {
                    glypheManette.sprite = piece;
                }
                if (glypheManette.gameObject.activeSelf != manette)
                {
                    glypheManette.gameObject.SetActive(manette);
                }
            }
            if (glyphe != null && glyphe.gameObject.activeSelf == manette)
            {
                glyphe.gameObject.SetActive(!manette);
            }
        }

        /// <summary>
        /// Returns null when no key is set, when no glyph set is current, or when the lookup
        /// throws. An exception is logged, and the prompt falls back to text.
        /// </summary>
        private Sprite PieceDeManette()
        {
            if (string.IsNullOrEmpty(cleAction))
            {
                return null;
            }
            try
            {
                UI2PadGlyphes glyphes = UI2PadGlyphes.Current;
                return glyphes != null ? glyphes.SpritePourAction(cleAction) : null;
            }
            catch (Exception erreur)
            {
                Debug.LogError("[BBBUI2] " + EchecTag + " cle=" + cleAction + " type=" + erreur.GetType().Name
                    + " message=" + erreur.Message + " consequence=l-invite-reste-sur-son-texte-clavier", this);
                return null;
            }
        }
    }
}
