using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Réclamation — les primitives communes à toute conclusion : poser l'attente d'un bouton, faire
    /// rebondir un compteur, démonter une ligne servie et fêter une récompense reçue.
    /// </summary>
    public static class UI2Reclamation
    {
        /// <summary>
        /// Le son de la conclusion elle-même, distinct du son d'ouverture du menu et du tic des boutons.
        /// </summary>
        public const string SonDeReclamation = "event:/ui/unlock_item";

        /// <summary>
        /// Pose l'attente d'un bouton : son libellé passe à « … » si la réponse tarde plus de 0,4 s.
        /// </summary>
        public static UI2Reclamation.Attente Attendre(UI2ButtonStyle bouton)
        {
            // The timer starts at once, so the caller must keep the returned object and call
            // Rendre when the request ends, or the label may switch to "…" after the answer has
            // already arrived.
            return new UI2Reclamation.Attente(bouton);
        }

        /// <summary>
        /// Le compteur qui rebondit — seulement en régime complet.
        /// </summary>
        public static DG.Tweening.Tween Pop(RectTransform ligne)
        {
            // Outside play mode, or in any motion mode other than Complet, no tween is made and
            // callers get null, so they must accept a null Tween.
            if (ligne == null || !Application.isPlaying || UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                return null;
            }
            return UI2CompteurDeSolde.Battre(ligne, 1.04f, 0.16f);
        }

        /// <summary>
        /// Une ligne servie se démonte : elle s'éteint et, en régime complet, le compteur rebondit puis
        /// sa hauteur se ferme. Sans durée, la ligne est retirée d'un seul coup.
        /// </summary>
        public static void Retirer(RectTransform ligne, Action fin)
        {
            // DureeClaire can return zero or less when the motion mode removes animation, and that
            // takes the immediate-removal path below.
            float duree = UI2Motion.DureeClaire(0.13f);
            // Pas de durée : la ligne est simplement retirée
            if (ligne == null || !Application.isPlaying || duree <= 0f)
            {
                if (fin != null)
                {
                    fin();
                }
                return;
            }

            // The LayoutElement lets the layout group read a height that the tween can shrink, and
            // one is added when the row has none.
            LayoutElement mesure = ligne.GetComponent<LayoutElement>();
            if (mesure == null)
            {
                mesure = ligne.gameObject.AddComponent<LayoutElement>();
            }
            // A CanvasGroup is needed to fade the row and its children together, and one is added
            // when missing.
            CanvasGroup canvasGroup = ligne.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = ligne.gameObject.AddComponent<CanvasGroup>();
            }

            // Plus de clic dans le vide : une ligne qui se vide ne répond plus
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            // The current height is fixed as the preferred height before anything animates, so the
            // row keeps its size until the height tween starts. minHeight at zero lets that tween
            // reach zero.
            float hauteurInitiale = ligne.rect.height;
            mesure.preferredHeight = hauteurInitiale;
            mesure.minHeight = 0f;

            bool aRebondi = (UI2Motion.RegimeClair == UI2Motion.Regime.Complet);
            // In Complet mode the fade and height tweens start at 0.16 s, when the bounce appended
            // first has ended. In other modes they start at 0.
            float debut = aRebondi ? 0.16f : 0f;

            // SetUpdate(true) runs the sequence on unscaled time, so a paused time scale does not
            // hold it. SetLink kills it with the row's GameObject.
            Sequence fermeture = DOTween.Sequence()
                .SetUpdate(true)
                .SetLink(ligne.gameObject);

            if (aRebondi)
            {
                fermeture.Append(UI2CompteurDeSolde.Battre(ligne, 1.04f, debut));
            }

            // Le CanvasGroup s'éteint
            fermeture.Insert(debut, canvasGroup.DOFade(0f, duree)
                .SetEase(Ease.InQuad));

            if (aRebondi)
            {
                fermeture.Insert(debut, DOTween.To(
                    () => mesure.preferredHeight,
                    h => mesure.preferredHeight = h,
                    0f,
                    duree).SetEase(Ease.InQuad));
            }

            // The callback runs only when the sequence completes. If the linked GameObject is
            // destroyed first, the sequence is killed and fin is not called.
            fermeture.OnComplete(() =>
            {
                if (fin != null)
                {
                    fin();
                }
            });
        }

        /// <summary>
        /// L'arrivée d'une réclamation reçue : les particules à la source, le vol de la monnaie vers son
        /// compteur (différé si la cible n'est pas visible) ou un montant flottant seul, le son de la
        /// conclusion (<see cref="SonDeReclamation"/>) et le toast de confirmation. Hors lecture, rien.
        /// </summary>
        public static void Feter(RectTransform bouton, RectTransform piece, Sprite icone,
            UI2Monnaie? monnaie, int montant, string texteDuGain, string suffixe = null)
        {
            if (!Application.isPlaying)
            {
                return;
            }
            UI2Rarete.Reglage reglage = UI2Rarete.Juice(0);
            if (bouton != null)
            {
                UI2Particules.Celebrer(bouton, reglage, 0f);
            }

            // The flight and the floating amount start from the piece when one is given, and
            // otherwise from the button.
            RectTransform source = piece != null ? piece : bouton;
            if (monnaie.HasValue && montant > 0)
            {
                // Si la cible n'est pas visible, le vol est aussi différé jusqu'à ce qu'elle existe
                bool mediseAttendue = UI2VolDeMonnaie.CibleVisible(monnaie.Value) != null;
                UI2VolDeMonnaie.Lancer(source, monnaie.Value, montant, icone, true);
                if (!mediseAttendue)
                {
                    UI2VolDeMonnaie.Differer(monnaie.Value, montant, icone);
                }
            }
            else if (montant > 0 && source != null)
            {
                UI2VolDeMonnaie.FlotterSeul(source, montant, suffixe);
            }

            // The sound plays only when an AudioManager instance exists, so this works in scenes
            // without audio.
            if (Singleton<AudioManager>.InstanceExists)
            {
                UI2Sons.Jouer(SonDeReclamation);
            }

            // La confirmation se dit : le toast est la voix de la conclusion
            if (!string.IsNullOrEmpty(texteDuGain))
            {
                UI2Toasts.Notifier(UI2CategorieDeToast.Recompenses, UI2Toast.Type.Succes, null, texteDuGain);
            }
        }

        /// <summary>
        /// L'attente d'un bouton dont la demande est en cours.
        /// </summary>
        public sealed class Attente
        {
            // La minuterie d'avant-goût — tuée sans callback à l'issue
            private Tween minuterie;

            // Le libellé d'avant, pour rendre le bouton intact
            private UI2ButtonStyle bouton;
            private string libelle;
            private bool posee = false;

            /// <summary>L'attente est-elle posée ?</summary>
            public bool Posee
            {
                get { return posee; }
            }

            internal Attente(UI2ButtonStyle bouton)
            {
                this.bouton = bouton;
                if (bouton == null || bouton.label == null)
                {
                    return;
                }
                if (Application.isPlaying == false)
                {
                    return;
                }
                // The 0.4 s delay keeps fast replies from flashing "…". SetLink ties the timer to
                // the button's GameObject.
                minuterie = DOVirtual.DelayedCall(0.4f, Poser).SetLink(bouton.gameObject);
            }

            private void Poser()
            {
                minuterie = null;
                if (bouton == null || bouton.label == null)
                {
                    return;
                }
                posee = true;
                // The label text is saved before "…" replaces it, so Rendre can restore it.
                libelle = bouton.label.text;
                bouton.label.text = "…";
                UI2PulsationDAttente.Appliquer(bouton.label, true);
            }

            /// <summary>
            /// L'issue de la demande : la minuterie est tuée sans callback et, si l'attente était posée,
            /// la pulsation s'arrête et le libellé d'avant est rendu.
            /// </summary>
            public void Rendre()
            {
                if (minuterie != null)
                {
                    // Kill(false) stops the timer without running Poser, so a reply that arrives
                    // before 0.4 s never changes the label.
                    minuterie.Kill(false);
                    minuterie = null;
                }
                if (posee && bouton != null && bouton.label != null)
                {
                    UI2PulsationDAttente.Appliquer(bouton.label, false);
                    bouton.label.text = libelle;
                }
                posee = false;
                // Clearing the button makes a second Rendre do nothing, apart from resetting the
                // flag.
                bouton = null;
            }
        }
    }
}
