using SOLVEDEX.Net.Attestation;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Récupération des apparences au départ d'un salon personnalisé : la demande du lancement,
    /// signée et postée comme la récupération v27, tranchée par Avancer sans bloquer le salon.
    /// </summary>
    public sealed class SeatAppearanceSalonRecuperationV29
    {
        private readonly SeatAppearanceRecuperationV27 recuperation;

        private SeatAppearanceSalonRecuperationV29(
            CustomSeatAppearanceDemandeV29 demande,
            SeatAppearanceRecuperationV27 recuperation)
        {
            Demande = demande;
            this.recuperation = recuperation;
        }

        public CustomSeatAppearanceDemandeV29 Demande { get; }

        public EtatDeRecuperationV27 Etat
        {
            get { return recuperation.Etat; }
        }

        public bool Tranchee
        {
            get { return recuperation.Tranchee; }
        }

        public SeatAppearanceVerificationV27 Verification
        {
            get { return recuperation.Verification; }
        }

        public int Statut
        {
            get { return recuperation.Statut; }
        }

        public string Motif
        {
            get { return recuperation.Motif; }
        }

        public double DureeSecondes
        {
            get { return recuperation.DureeSecondes; }
        }

        public static SeatAppearanceSalonRecuperationV29 Demarrer(
            CustomSeatAppearanceDemandeV29 demande,
            HostedAttestationEnvironment environnement,
            double maintenant,
            ISeatAppearanceTransportV27 transport)
        {
            return new SeatAppearanceSalonRecuperationV29(
                demande,
                SeatAppearanceRecuperationV27.DemarrerLaRequete(
                    environnement,
                    demande.Lancement,
                    demande.Sieges,
                    maintenant,
                    transport));
        }

        public void Avancer(double maintenant)
        {
            recuperation.Avancer(maintenant);
        }

        /// <summary>Le niveau du journal de repli : erreur à partir de 500, information pour 404, avertissement sinon.</summary>
        public static LogType NiveauDuRepli(int statut, string motif)
        {
            if (statut >= 500)
            {
                return LogType.Error;
            }
            return statut == 404 ? LogType.Log : LogType.Warning;
        }
    }
}
