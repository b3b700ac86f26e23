/*
 * Immutable outcome of one warmup: how it ended, whether it was won, steps reached, duration,
 * origin and whether it was a replay.
 */
namespace SOLVEDEX.Echauffement
{
    public readonly struct EchauffementResultat
    {
        public EchauffementResultat(
            EchauffementFin fin, bool gagne, int etapesAtteintes,
            float dureeSecondes, EchauffementOrigine origine, bool rejeu)
        {
            Fin = fin;
            Gagne = gagne;
            EtapesAtteintes = etapesAtteintes;
            // Measured in real-time seconds from launch to the exit announcement or to the pilot's
            // destruction.
            DureeSecondes = dureeSecondes;
            Origine = origine;
            Rejeu = rejeu;
        }

        public EchauffementFin Fin { get; }
        public bool Gagne { get; }
        public int EtapesAtteintes { get; }
        public float DureeSecondes { get; }
        public EchauffementOrigine Origine { get; }
        public bool Rejeu { get; }
    }
}
