using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // La carte du joueur en grand, partagée par l'attente et le fond des résultats : le
    // portrait, le pseudo, le gain du moment. La même plaque UI2CartePlaque que ses copies
    // en petit.
    [DisallowMultipleComponent]
    public sealed class UI2CarteDeJoueurEnGrand : MonoBehaviour
    {
        public UI2CartePlaque plaque;
        public RectTransform puceDeGain;
        public TextMeshProUGUI gain;

        // kind/cle : le portrait du résultat ; vides pour l'attente, qui n'a pas encore de
        // résultat — l'icône de la créature.
        public void Poser(string kind, string cle, int baps)
        {
            // Sans portrait, l'icône de l'espèce du joueur.
            UI2CarteDeJoueur carte = UI2CartesDeJoueurs.Locale.AvecLePortraitSiIconeDeBase(UI2Stubs.CreatureNom);
            // Either argument empty keeps the creature icon portrait.
            if (!string.IsNullOrEmpty(kind) && !string.IsNullOrEmpty(cle))
            {
                carte = carte.Avec(kind, cle);
            }
            if (plaque != null)
            {
                // La carte en grand se lit posée, en fondu léger.
                plaque.fonduLeger = true;
                plaque.Poser(carte, UI2Handle.Neutraliser(UI2Stubs.Pseudo ?? string.Empty), 0f, false);
            }
            // Zero or negative gains hide the chip and empty the text.
            bool surpasse = baps > 0;
            if (puceDeGain != null)
            {
                puceDeGain.gameObject.SetActive(surpasse);
            }
            if (gain != null)
            {
                gain.text = surpasse ? "+" + UI2HubScreen.Nombre(baps) : string.Empty;
            }
        }
    }
}
