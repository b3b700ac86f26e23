using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Constructeur §12.13.3 — le renvoi PUR d'une modale courte (`UI2ModaleCompacte`, UI2_MODALE_COMPACTE).
    ///
    /// Une confirmation ou un avertissement n'agit pas : elle dit, elle renvoie. Ce composant donne ce renvoi à
    /// sa statue, pur : si la modale a un bouton d'action, le renvoi ne fait que le « cliquer » (le bouton garde
    /// son propre code) ; sinon, si elle est au sommet, le renvoi ferme le sommet (`UI2Menus.CloseTop()`).
    /// Le texte qu'elle emploie (fermeture, irréversibilité) n'est pas reproduit ici.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2ModaleCompacte : MonoBehaviour
    {
        public const string Tag = "UI2_MODALE_COMPACTE";
    [Tooltip("L'écran (la modale) que ce composant renvoie.")]
        public UI2MenuBase ecran;
    [Tooltip("Le bouton dont le clic est le renvoi PUR de la modale ; nul = fermer le sommet.")]
        public Button cible;
    [Tooltip("La croix ✕ de la carte (nulle si la modale n'en a pas) : elle suit l'état utilisable de la cible.")]
        public Button croix;
    [Tooltip("Vrai : toucher le voile renvoie la modale (REGLES § 3.9 ; jamais pour un achat, un geste destructif, une erreur bloquante, une saisie, une partie).")]
        public bool fermeAuVoile;
    [Tooltip("Vrai : le geste Retour (ÉCHAP) est lu ICI — seulement pour une modale dont la classe ne le lit pas déjà (sinon deux fermetures).")]
        public bool retourIci;

        /// <summary>
        /// La règle de fermeture au voile d'une modale courte : seulement si la statue l'a demandé. Pure — la
        /// preuve teste la règle elle-même, pas le raccord des onglets.
        /// </summary>
        public static bool FermeAuVoile(UI2MenuBase ecran)
        {
            // Null screen or a screen without this component never closes on a backdrop tap; only
            // the flag set on the component allows it.
            return ecran != null && ecran.TryGetComponent<UI2ModaleCompacte>(out UI2ModaleCompacte modale) && modale.fermeAuVoile;
        }
    /// <summary>
    /// The dismiss gesture of the dialog: click the target button if one is set, otherwise close
    /// the top of the stack only when this screen is the top.
    /// </summary>
    public void Renvoyer()
        {
            // With a target set, a non-interactable target swallows the gesture: the return below
            // means it never falls back to closing the top.
            if (cible != null)
            {
                if (cible.IsInteractable())
                {
                    Debug.Log("[BBBUI2] UI2_MODALE_COMPACTE ecran=" + (ecran != null ? ecran.ScreenName : "-") + " geste=renvoi cible=" + cible.name);
                    cible.onClick.Invoke();
                }
                return;
            }

            // The rank must equal OpenCount - 1, so a screen buried under another one is never
            // closed by mistake; with three screens open, only rank 2 closes.
            if (ecran != null && UI2Menus.RangDansLaPile(ecran) == UI2Menus.OpenCount - 1)
            {
                Debug.Log("[BBBUI2] UI2_MODALE_COMPACTE ecran=" + ecran.ScreenName + " geste=renvoi cible=sommet");
                UI2Menus.CloseTop();
            }
        }
    private void Update()
        {
            // La croix ✕ de la carte ne se touche que là où son action a un effet ; elle suit l'état de
            // l'action qu'elle ferme.
            if (croix != null && cible != null)
            {
                // The close cross mirrors the target every frame, so it is only touchable where
                // its action would have an effect.
                bool dispo = cible.IsInteractable();
                // Assigning only on change avoids re-triggering the Selectable state transition
                // each frame.
                if (croix.interactable != dispo)
                {
                    croix.interactable = dispo;
                }
            }

            // Only reads Cancel when this screen is open and on top, so a Back press closes one
            // dialog, not every one beneath it.
            if (retourIci && Application.isPlaying && ecran != null && ecran.IsOpen && ecran.IsTopMenu() && UI2MenuBase.ReadCancelDown())
            {
                Renvoyer();
            }
        }
    }
}
