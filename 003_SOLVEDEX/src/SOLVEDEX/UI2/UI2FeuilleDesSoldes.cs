using UnityEngine;

namespace SOLVEDEX.UI2
{
    // La feuille des trois soldes de l’Écrin : une ligne par monnaie, le chiffre posé par
    // son compteur.
    [DisallowMultipleComponent]
    public sealed class UI2FeuilleDesSoldes : MonoBehaviour
    {
        public RectTransform panneau;
        public CanvasGroup groupe;
        public UI2LigneDeFeuille[] lignes = new UI2LigneDeFeuille[0];
        public UI2RegionDeFocus region;

        private UI2CompteurDeSolde[] compteurs;

        // La ligne « Plus de jetons » est en marché seulement : UI2Paiement.RechargeProposee
        // l’allume quand une commande de rechargement est en main.
        public bool PlusPropose { get; private set; }

        /// <summary>
        /// Indexed together with the name and usage tables and with the values in Poser; all must
        /// keep the same order.
        /// </summary>
        private static readonly UI2Monnaie[] Monnaies =
        {
            UI2Monnaie.Or, UI2Monnaie.CristalViolet, UI2Monnaie.CristalBleu
        };
        private static readonly string[] TermesDesNoms =
        {
            "ui2_hud_or_nom", "ui2_hud_cristal_violet_nom", "ui2_ecrin_solde_jetons_nom"
        };
        private static readonly string[] ReplisDesNoms = { "Coins", "Credits", "Tokens" };
        // L’usage de chaque monnaie : un mot, pas un décompte.
        private static readonly string[] TermesDesUsages =
        {
            "ui2_ecrin_solde_pieces_usage", "ui2_ecrin_solde_credits_usage", "ui2_ecrin_solde_jetons_usage"
        };
        private static readonly string[] ReplisDesUsages = { "Earned by playing", "Shop and Pass", "To create in the Workshop" };

        /// <summary>
        /// True while any counter scrolls or holds a tween.
        /// </summary>
        public bool UnSoldeAnime
        {
            get
            {
                for (int i = 0; compteurs != null && i < compteurs.Length; i++)
                    if (compteurs[i] != null && (compteurs[i].Defile || compteurs[i].TientUnTween)) return true;
                return false;
            }
        }

        public void Arreter()
        {
            if (compteurs == null) return;
            for (int i = 0; i < compteurs.Length; i++)
                if (compteurs[i] != null) compteurs[i].Arreter();
        }

        public void Poser()
        {
            // Les compteurs vivent avec la feuille : un par monnaie, créés une fois.
            if (compteurs == null || compteurs.Length != Monnaies.Length)
            {
                compteurs = new UI2CompteurDeSolde[Monnaies.Length];
                for (int i = 0; i < Monnaies.Length; i++) compteurs[i] = new UI2CompteurDeSolde(Monnaies[i]);
            }

            string langue = UI2Strings.CurrentLanguageCode();
            string produit = "wallet";
            bool donneeAffichable = UI2EtatVisible.DonneeAffichable(produit);
            // Values in the same order as Monnaies.
            int[] valeurs = { UI2Stubs.Or, UI2Stubs.CristalViolet, UI2Stubs.CristalBleu };
            PlusPropose = UI2Paiement.RechargeProposee;
            for (int i = 0; i < lignes.Length && i < Monnaies.Length; i++)
            {
                UI2LigneDeFeuille ligne = lignes[i];
                if (ligne == null) continue;
                // Le disque garde SA teinte (les trois ne sont pas le même jaune) et la coche ne fait
                // plus l’annonce : c’est le chiffre qui dit le nombre.
                ligne.Poser(null,
                            ligne.disque != null ? ligne.disque.color : Color.white,
                            UI2Strings.Resolve(TermesDesNoms[i], langue, ReplisDesNoms[i]),
                            UI2Strings.Resolve(TermesDesUsages[i], langue, ReplisDesUsages[i]),
                            false, false);
                if (ligne.chiffre != null)
                {
                    // Le montant quand le wallet est affichable ; sinon la marque de
                    // l’indisponibilité.
                    string affichage = donneeAffichable
                        ? UI2HubScreen.Nombre(valeurs[i])
                        : UI2EtatVisible.MarqueDe(produit);
                    // The value is passed along with the text so the counter has a number to count
                    // toward even when the mark is shown.
                    compteurs[i].Poser(ligne.chiffre, valeurs[i], affichage);
                }
                // The refill offer is read once per call, so every row shows the same state.
                if (ligne.plus != null) ligne.plus.gameObject.SetActive(PlusPropose);
            }
        }
    }
}
