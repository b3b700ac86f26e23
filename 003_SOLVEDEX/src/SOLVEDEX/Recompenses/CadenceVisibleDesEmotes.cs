using System;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    /// <summary>Le compteur des emotes visibles : recharge, plafond, attente, progression.</summary>
    public sealed class CadenceVisibleDesEmotes
    {
        /// <summary>
        /// Ring buffer of the last three send times; prochain is the next slot to overwrite, which
        /// is the oldest once full.
        /// </summary>
        readonly double[] envois = new double[3];
        int nombre, prochain;

        /// <summary>Retient l’heure d’un envoi ; les trois derniers sont gardés.</summary>
        public void Enregistrer(double maintenant)
        {
            envois[prochain] = maintenant;
            prochain = (prochain + 1) % envois.Length;
            if (nombre < envois.Length) nombre++;
        }

        /// <summary>Les envois restés dans les 10 dernières secondes : ceux qui ont quitté la fenêtre libèrent leur place.</summary>
        public int ChargesDisponibles(double maintenant)
        {
            int encoreActifs = 0;
            for (int i = 0; i < nombre; i++)
            {
                // Walks newest to oldest; adding twice the length keeps the modulo index
                // non-negative.
                double recent = envois[(prochain - 1 - i + envois.Length * 2) % envois.Length];
                if (maintenant - recent < 10d) encoreActifs++;
            }
            // Example: sends at 0, 4 and 8, asked at 12: the send at 0 has left the 10 s window,
            // so 1 charge.
            return Mathf.Clamp(3 - encoreActifs, 0, 3);
        }

        /// <summary>3 s après le dernier envoi, et 10 s après le plus ancien quand toutes les places sont prises.</summary>
        public double ProchainPermis
        {
            get
            {
                if (nombre == 0) return double.NegativeInfinity;
                double precedent = envois[(prochain - 1 + envois.Length) % envois.Length];
                double entreDeuxEnvois = precedent + 3d;
                return nombre < envois.Length
                    ? entreDeuxEnvois
                    : System.Math.Max(entreDeuxEnvois, envois[prochain] + 10d);
            }
        }

        public double SecondesAvantProchain(double maintenant)
        {
            double ecart = ProchainPermis - maintenant;
            return ecart > 0d ? ecart : 0d;
        }

        /// <summary>0 au départ de l’attente, 1 quand le prochain envoi est permis.</summary>
        public float ProgressionDeLAttente(double maintenant)
        {
            // With no send yet, the wait counts as complete.
            if (nombre == 0) return 1f;
            double dernierEnvoi = envois[(prochain - 1 + envois.Length) % envois.Length];
            double duree = ProchainPermis - dernierEnvoi;
            if (duree <= 0d) return 1f;
            // Sends at 0, 4, 8, asked at 9.5: duration 11-8 = 3, so progress is 0.5.
            return Mathf.Clamp01((float)((maintenant - dernierEnvoi) / duree));
        }

        public void Reinitialiser()
        {
            Array.Clear(envois, 0, envois.Length);
            nombre = 0;
            prochain = 0;
        }
    }
}
