using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Récupération des apparences de siège auprès du backend, sans jamais bloquer la boucle du
    /// salon : la requête signée part en tâche de fond, Avancer relève son issue à chaque tour et
    /// la tranche au plus tard à DelaiSecondes. Inerte quand rien n'est demandé (environnement
    /// non armé ou aucun siège à apparence) ; Servie avec une vérification ; Repli pour tout échec,
    /// le match continuant sans cosmétique.
    /// </summary>
    public sealed class SeatAppearanceRecuperationV27
    {
        public const double DelaiSecondes = 4.0;
        public const int PlafondOctets = 65536;
        /// <summary>Un salon matchmade n'a qu'un lancement.</summary>
        public const int LancementMatchmade = 1;

        private readonly List<CustomSeatAppearanceSeat> attendus;
        private Task<SeatAppearanceHttpReponseV27> enVol;
        private double depart;
        private double dernierTour;

        private SeatAppearanceRecuperationV27(List<CustomSeatAppearanceSeat> attendus)
        {
            this.attendus = attendus;
        }

        public EtatDeRecuperationV27 Etat { get; private set; }

        public bool Tranchee
        {
            get { return Etat != EtatDeRecuperationV27.EnVol; }
        }

        public SeatAppearanceVerificationV27 Verification { get; private set; }

        /// <summary>Le statut HTTP de la réponse, 0 sans réponse.</summary>
        public int Statut { get; private set; }

        public string Motif { get; private set; }

        public double DureeSecondes { get; private set; }

        /// <summary>Les sièges d'un roster matchmade qui portent une référence d'apparence.</summary>
        public static SeatAppearanceRecuperationV27 Demarrer(
            MatchmadeRoster roster,
            HostedAttestationEnvironment environnement,
            double maintenant,
            ISeatAppearanceTransportV27 transport)
        {
            List<CustomSeatAppearanceSeat> sieges = new List<CustomSeatAppearanceSeat>();
            for (int seat = 0; roster != null && seat < roster.SeatCount; seat++)
            {
                MatchmadeSeat siege = roster.Seat(seat);
                if (siege.HasAppearanceRef)
                {
                    sieges.Add(new CustomSeatAppearanceSeat(seat, siege.AccountId, siege.CreatureSlug));
                }
            }
            return DemarrerLaRequete(environnement, LancementMatchmade, sieges, maintenant, transport);
        }

        internal static SeatAppearanceRecuperationV27 DemarrerLaRequete(
            HostedAttestationEnvironment environnement,
            int lancement,
            IList<CustomSeatAppearanceSeat> sieges,
            double maintenant,
            ISeatAppearanceTransportV27 transport)
        {
            SeatAppearanceRecuperationV27 recuperation = new SeatAppearanceRecuperationV27(
                new List<CustomSeatAppearanceSeat>(sieges ?? new CustomSeatAppearanceSeat[0]));
            recuperation.depart = maintenant;
            if (environnement == null || !environnement.IsArmed || environnement.OnlineEndpoint == null)
            {
                recuperation.Conclure(EtatDeRecuperationV27.Inerte, 0, "attestation-non-armee", maintenant);
                return recuperation;
            }
            if (recuperation.attendus.Count == 0)
            {
                recuperation.Conclure(EtatDeRecuperationV27.Inerte, 0, "aucun-siege-a-apparence", maintenant);
                return recuperation;
            }
            byte[] corps;
            string refus;
            byte[] secret = null;
            try
            {
                secret = environnement.CopyAttestationSecretUtf8();
                if (!CustomSeatAppearanceRequestCanonicalizer.TryCreateBody(secret, environnement.HostedMatchId,
                    lancement, recuperation.attendus, DateTimeOffset.UtcNow, out corps, out refus))
                {
                    recuperation.Conclure(EtatDeRecuperationV27.Repli, 0, refus, maintenant);
                    return recuperation;
                }
            }
            finally
            {
                if (secret != null) Array.Clear(secret, 0, secret.Length);
            }
            Uri cible;
            if (!Uri.TryCreate(environnement.OnlineEndpoint.AbsoluteUri.TrimEnd('/')
                + CustomSeatAppearanceRequestCanonicalizer.RoutePath, UriKind.Absolute, out cible))
            {
                recuperation.Conclure(EtatDeRecuperationV27.Repli, 0, "cible-invalide", maintenant);
                return recuperation;
            }
            ISeatAppearanceTransportV27 poste = transport ?? new SeatAppearanceHttpTransportV27();
            recuperation.Etat = EtatDeRecuperationV27.EnVol;
            recuperation.enVol = Task.Run(() => poste.PosterAsync(
                cible, corps, TimeSpan.FromSeconds(DelaiSecondes), PlafondOctets));
            return recuperation;
        }

        public void Avancer(double maintenant)
        {
            if (Etat != EtatDeRecuperationV27.EnVol)
            {
                return;
            }
            dernierTour = maintenant;
            if (!enVol.IsCompleted)
            {
                // La tâche qui tarde est laissée à elle-même : le salon n'attend pas.
                if (maintenant - depart >= DelaiSecondes)
                {
                    Conclure(EtatDeRecuperationV27.Repli, 0, "delai-depasse", maintenant);
                }
                return;
            }
            if (enVol.IsFaulted || enVol.IsCanceled)
            {
                Conclure(EtatDeRecuperationV27.Repli, 0,
                    enVol.Exception != null ? enVol.Exception.GetBaseException().GetType().Name : "annulee",
                    maintenant);
                return;
            }
            SeatAppearanceHttpReponseV27 reponse = enVol.Result;
            if (reponse.Transport)
            {
                Conclure(EtatDeRecuperationV27.Repli, 0, reponse.Raison ?? "transport", maintenant);
                return;
            }
            if (reponse.Statut != 200)
            {
                Conclure(EtatDeRecuperationV27.Repli, reponse.Statut, "statut-http", maintenant);
                return;
            }
            string motif;
            SeatAppearanceVerificationV27 verification =
                SeatAppearanceVerificationV27.Verifier(reponse.Corps, attendus, out motif);
            if (verification == null)
            {
                Conclure(EtatDeRecuperationV27.Repli, reponse.Statut, motif, maintenant);
                return;
            }
            Verification = verification;
            Conclure(EtatDeRecuperationV27.Servie, reponse.Statut, null, maintenant);
        }

        /// <summary>
        /// Tranche une récupération encore en vol (le lancement n'attend plus) : repli avec ce
        /// motif ; une récupération déjà tranchée garde son issue.
        /// </summary>
        public void Trancher(string motif, int statut)
        {
            if (Etat != EtatDeRecuperationV27.EnVol)
            {
                return;
            }
            Conclure(EtatDeRecuperationV27.Repli, statut, motif, Math.Max(dernierTour, depart));
        }

        /// <summary>Des secondes pour les journaux : 1.0 donne "1", 0.25 donne "0.25".</summary>
        public static string Secondes(double secondes)
        {
            return secondes.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// L'avertissement d'une fenêtre de présentation plus courte que le délai de la
        /// récupération (la présentation attend les apparences), ou null.
        /// </summary>
        public static string AvertissementDeFenetre(int presentationSeconds)
        {
            if (presentationSeconds >= DelaiSecondes)
            {
                return null;
            }
            return "MATCHMADE_APPARENCES_FENETRE_COURTE presentationSeconds="
                + presentationSeconds.ToString(CultureInfo.InvariantCulture)
                + " delaiSecondes=" + Secondes(DelaiSecondes)
                + " consequence=presentation-retenue-jusqu-au-verdict";
        }

        private void Conclure(EtatDeRecuperationV27 etat, int statut, string motif, double maintenant)
        {
            Etat = etat;
            Statut = statut;
            Motif = motif;
            DureeSecondes = Math.Max(0.0, maintenant - depart);
            enVol = null;
        }
    }
}
