using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Présentation d'un prix affiché sur un geste : la couleur du montant, la pièce et le mot de refus, selon l'état
    /// de l'achat.
    /// </summary>
    public static class UI2Prix
    {
        /// <summary>Le mot posé sous un montant quand la bourse ne suffit pas.</summary>
        public const string TermePasAssez = "ui2_reason_insufficient_funds";

        /// <summary>
        /// La couleur du montant selon l'état de l'achat.
        /// </summary>
        public static Color EncreDe(Etat etat)
        {
            switch (etat)
            {
                // Red marks the only state that blocks the purchase.
                case Etat.PasAssez: return UI2Clair.DangerTexte;
                case Etat.Possede:
                // Owned and pass-free share the soft ink, because neither has anything left to
                // pay.
                case Etat.GratuitAuPasse: return UI2Clair.EncreDouce;
                default: return UI2Clair.Encre;
            }
        }

        /// <summary>Vrai quand la pièce se montre : seulement quand il reste un montant à régler.</summary>
        public static bool MontreLaPiece(Etat etat) => etat == Etat.EnVente || etat == Etat.PasAssez;

        /// <summary>
        /// Peint le prix sur ce qu'il lui faut de pinceau.
        ///
        /// <para>Les champs sont facultatifs. La pièce est remise en blanc pour garder les couleurs propres de son
        /// sprite, et ne se montre que si elle en a un.</para>
        /// </summary>
        public static void Peindre(TMP_Text montant, Image piece, Etat etat, TMP_Text mot = null)
        {
            if (montant != null)
            {
                montant.color = EncreDe(etat);
            }

            if (piece != null)
            {
                // The tint is reset to white on every paint, so the sprite shows its own colours
                // whatever colour it was given before.
                piece.color = Color.white;
                // A coin with no sprite stays hidden even when there is an amount to pay.
                bool montrer = MontreLaPiece(etat) && piece.sprite != null;
                // SetActive is called only when the state actually changes.
                if (piece.gameObject.activeSelf != montrer)
                {
                    piece.gameObject.SetActive(montrer);
                }
            }

            if (mot != null)
            {
                bool montrer = etat == Etat.PasAssez;
                // The text is written only when it is shown. When it is hidden, it keeps its last
                // value.
                if (montrer)
                {
                    mot.text = UI2Strings.Resolve(TermePasAssez, UI2Strings.CurrentLanguageCode(),
                        "Not enough currency.");
                    mot.color = UI2Clair.DangerTexte;
                }
                if (mot.gameObject.activeSelf != montrer)
                {
                    mot.gameObject.SetActive(montrer);
                }
            }
        }

        public enum Etat
        {
            /// <summary>En vente : le prix se paie, à la couleur du geste.</summary>
            EnVente,
            /// <summary>Trop cher pour la bourse : le montant est rougi.</summary>
            PasAssez,
            /// <summary>Possédé : rien à régler.</summary>
            Possede,
            /// <summary>Gratuit grâce au Passage : rien à régler.</summary>
            GratuitAuPasse,
        }
    }
}
