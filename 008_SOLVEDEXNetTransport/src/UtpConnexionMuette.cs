using Unity.Networking.Transport;

namespace SOLVEDEX.Net.Transport
{
    /// <summary>
    /// Détecte qu'une connexion UTP ne produit plus aucun événement pendant une
    /// fenêtre d'inactivité déterministe. Une seule pompe vide ne suffit pas :
    /// deux pompes successives sans événement et sans connexion établie
    /// constituent une observation utile ; un événement réel efface aussitôt
    /// la tolérance.
    /// </summary>
    public struct UtpConnexionMuette
    {
        /// <summary>
        /// One empty pump alone is not enough to call the connection silent; two in a row are.
        /// </summary>
        public const int PompesRequises = 2;

        private int pompesDeSuite;

        /// <summary>
        /// Retourne vrai dès la deuxième pompe vide consécutive, sans qu'un
        /// événement n'ait été vu ni que la connexion soit établie.
        /// </summary>
        public bool Observer(bool evenementVu, NetworkConnection.State etat)
        {
            // Any real event or an established connection resets the count, so only an unbroken
            // run of empty pumps reaches the threshold.
            if (evenementVu || etat == NetworkConnection.State.Connected)
            {
                pompesDeSuite = 0;
                return false;
            }

            pompesDeSuite++;
            // Stays true on every further empty pump until an event, a connection or Oublier
            // resets the count.
            return pompesDeSuite >= PompesRequises;
        }

        public void Oublier()
        {
            pompesDeSuite = 0;
        }
    }
}
