using System;

namespace SOLVEDEX.CreationDerivatives
{
    /// <summary>Une requete de derive presentee au lecteur.</summary>
    public sealed class DemandeDeDerive
    {
        /// <summary>perso / cosmetique.</summary>
        public string Sorte;
        /// <summary>L'identifiant du detenteur.</summary>
        public string Id;
        /// <summary>La route du descripteur du produit.</summary>
        public string RouteDuDescripteur;
        /// <summary>L'empreinte de ce que le produit sera en entier.</summary>
        public string EmpreinteProjetee;
        /// <summary>La cession : le lecteur peut-il relacher les jetons restants ?</summary>
        public Func<bool> Ceder;
        /// <summary>Le compteur des octets recus.</summary>
        public Action<long> Progression;
        /// <summary>L'identite de compte active au depart.</summary>
        public string Compte;
        /// <summary>Le dossier de telechargement.</summary>
        public Func<string> PorteDuTelechargement;
    }

    /// <summary>Ce que le lecteur sait du produit.</summary>
    public sealed class IssueDeDerive
    {
        /// <summary>
        /// The reader's outcome: ready, waiting, refused, or interrupted.
        /// </summary>
        public enum Statut { Pret, EnAttente, Refuse, Interrompu }
        public Statut Etat;
        public string Code;
        public long Http;
        /// <summary>
        /// A delay in seconds before retrying, meaningful with the waiting state.
        /// </summary>
        public int ReprendreApresSecondes;
        /// <summary>Le telechargement reseau a eu lieu.</summary>
        public bool Telecharge;
        /// <summary>Le budget a ete debite.</summary>
        public bool Debite;
        /// <summary>Le budget oppose ; il peut rester vide.</summary>
        public string Budget;
        /// <summary>
        /// The acquisition produced by the loader, used when the derivative is ready.
        /// </summary>
        public CreationDerivativesChargeur.Acquis Acquis;
    }
}
