using System;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La bannière d'une raison de refus : elle se montre quand une raison neuve arrive et
    /// s'efface après un délai.
    ///
    /// Les règles :
    /// - Une raison déjà vue ne se ranime pas : seule une raison neuve rouvre le délai.
    /// - Une raison vide éteint la bannière sans attendre le délai.
    /// - L'horloge gelée (jeu en pause) garde la bannière active.
    /// Le réseau (<see cref="UI2BandeauHorsLigne"/>) n'y passe pas : il a son propre bandeau.
    /// </summary>
    public sealed class UI2BanniereRaison
    {
        /// <summary>La durée d'affichage d'une raison neuve, en secondes.</summary>
        public const float DureeSecondes = 6f;

        private string raison = string.Empty;
        private string derniereObservee = string.Empty;
        private float expiration = float.NegativeInfinity;

        /// <summary>La raison à montrer, vide quand aucune n'est en cours.</summary>
        public string Raison => raison;

        /// <summary>
        /// Note la raison lue par un passage du contrôleur : une raison neuve affiche la
        /// bannière et ouvre son délai, la raison déjà vue n'y fait rien. Vide oublie la
        /// dernière raison vue. Renvoie vrai si une raison neuve est à montrer.
        /// </summary>
        public bool Observer(string raisonCourante, float maintenant)
        {
            // A null reason is treated as empty.
            string raison = raisonCourante ?? string.Empty;
            if (raison.Length == 0)
            {
                // Forgetting the last reason lets that same reason show again when it comes back
                // after an empty pass.
                derniereObservee = string.Empty;
                this.raison = string.Empty;
                return false;
            }
            // A repeated reason neither restarts the delay nor shows the banner again.
            if (string.Equals(raison, derniereObservee, StringComparison.Ordinal)) return false;
            derniereObservee = raison;
            this.raison = raison;
            expiration = maintenant + DureeSecondes;
            return true;
        }

        /// <summary>
        /// La bannière est-elle encore active ? Horloge gelée : le délai ne court pas.
        /// </summary>
        public bool EstActive(float maintenant, bool horlogeGelee)
        {
            if (raison.Length == 0) return false;
            // A frozen clock keeps the banner up even after the delay has run out.
            return horlogeGelee || maintenant < expiration;
        }

        /// <summary>La raison est périmée : tout est remis à zéro.</summary>
        public void Eteindre()
        {
            raison = string.Empty;
            derniereObservee = string.Empty;
            expiration = float.NegativeInfinity;
        }
    }
}
