using System;
using System.Globalization;

namespace SOLVEDEX
{
    /// <summary>
    /// Etat de la preparation d'une release, du point de vue du premier terminal.
    /// </summary>
    public sealed class EtatDeLaPreparation
    {
        /// <summary>Etat courant de la preparation.</summary>
        public EtatDeMiseAJourDeContenu Etat;

        /// <summary>Release visee par le premier terminal.</summary>
        public string ReleaseVisee;

        /// <summary>Release effectivement presente sur le disque.</summary>
        public string ReleaseInstallee;

        /// <summary>Octets attendus d'apres le manifeste verifie.</summary>
        public long OctetsAttendus;

        /// <summary>Octets deja recus par le premier terminal.</summary>
        public long OctetsRecus;

        /// <summary>Nombre de fichiers attendus.</summary>
        public int FichiersAttendus;

        /// <summary>Nombre de fichiers recus et confirmes.</summary>
        public int FichiersRecus;

        /// <summary>Dernier refus constate, sans jamais valoir « pret ».</summary>
        public string Echec;

        /// <summary>Chemin refuse, le cas echeant.</summary>
        public string FichierRefuse;

        /// <summary>Faux si l'echec interdit toute relance automatique.</summary>
        public bool Retentable;

        /// <summary>Octets que le chemin choisi exige d'avoir libres.</summary>
        public long OctetsALiberer;

        /// <summary>Octets du cache deja presents mais non encore confirmes.</summary>
        public long OctetsAVerifier;

        /// <summary>Octets que le cache a prouves utilisables.</summary>
        public long OctetsVerifies;

        /// <summary>Revision publiee a chaque changement de cette vue.</summary>
        public int Revision;

        /// <summary>Nombre de telechargements en vol.</summary>
        public int TransfertsEnVol;

        /// <summary>Nombre de fichiers en attente de relance immediate.</summary>
        public int ReprisesEnAttente;

        /// <summary>Vrai si une reprise seule est actuellement en cours.</summary>
        public bool RepriseSeuleEnCours;

        /// <summary>Octets encore manquants.</summary>
        public long OctetsManquants
        {
            // Clamped at zero so a transfer that reports more bytes than the manifest expected
            // never yields a negative remainder in progress displays.
            get { return Math.Max(0L, OctetsAttendus - OctetsRecus); }
        }

        /// <summary>Projection structuree de l'etat.</summary>
        public override string ToString()
        {
            // Invariant culture keeps the byte counts free of locale group separators, so log
            // lines parse the same on every machine.
            return string.Format(CultureInfo.InvariantCulture,
                "etat={0} release={1} fichiers={2}/{3} octets={4}/{5} echec={6}",
                Etat,
                ReleaseVisee ?? "(aucune)",
                FichiersRecus,
                FichiersAttendus,
                OctetsRecus,
                OctetsAttendus,
                Echec ?? "-");
        }
        /// <summary>Revision de la politique de contenu (-1 si aucune).</summary>
        public long RevisionDeLaPolitique = -1L;
    }
}
