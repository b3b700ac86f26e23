using System;
using System.Collections;
using SOLVEDEX.MiseAJour;

namespace SOLVEDEX
{
    /// <summary>
    /// Byte-backed so that the channel fits one byte when stored.
    /// </summary>
    public enum SolvedexCanal : byte
    {
        Inconnu = 0,
        Site = 1,
        Steam = 2,
        AppStore = 3,
        GooglePlay = 4,
    }

    public enum SolvedexEtapeDeMiseAJourAuto : byte
    {
        Inactive = 0,
        Verification = 1,
        Comparaison = 2,
        Telechargement = 3,
        Preparation = 4,
        Redemarrage = 5,
        /// <summary>
        /// Echec and Annulee are terminal outcomes rather than progress steps.
        /// </summary>
        Echec = 6,
        Annulee = 7,
    }

    public enum EtatDeMiseAJourDeContenu : byte
    {
        Inactif = 0,
        Preparation = 1,
        Reception = 2,
        Verification = 3,
        Chargement = 4,
        Pret = 5,
        RedemarrageRequis = 6,
        Suspendu = 7,
        Echec = 8,
        ServiceIndisponible = 9,
        Abandonne = 10,
        CoquillePerimee = 11,
        /// <summary>Le drapeau des mises à jour de contenu est éteint : rien n'est consulté.</summary>
        Desactivee = 12,
    }

    public interface ISolvedexTransportDeCoquille
    {
        /// <summary>
        /// A coroutine; progres reports a running count, abandon is polled for cancellation, and
        /// fini receives the result.
        /// </summary>
        IEnumerator Recevoir(SolvedexDemandeDeCoquille demande, Action<long> progres, Func<bool> abandon, Action<SolvedexReceptionDeCoquille> fini);

        /// <summary>Le manifeste signé de la version, reçu dans un fichier (<see cref="SolvedexReceptionDeCoquille.Chemin"/>).</summary>
        IEnumerator RecevoirLeManifeste(string shellId, Action<SolvedexReceptionDeCoquille> fini);

        /// <summary>La signature du manifeste de la version, reçue dans un fichier.</summary>
        IEnumerator RecevoirLaSignature(string shellId, Action<SolvedexReceptionDeCoquille> fini);

        /// <summary>Un objet du manifeste, reçu à sa place <paramref name="prepare"/> dans la préparation.</summary>
        IEnumerator RecevoirLObjet(string shellId, SolvedexFichierDeCoquille fichier, string prepare, int delaiSecondes, Action<long> progres, Action<SolvedexReceptionDeCoquille> fini);
    }
}
