namespace SOLVEDEX.Echauffement
{
    /// <summary>
    /// Le déroulé de l'Échauffement: cinq gestes guidés, puis une manche libre.
    /// </summary>
    public sealed class EchauffementDeroule
    {
        public const float DelaiSecondes = 30f;
        public const float DistanceDeDeplacement = 6f;

        /// <summary>Les cinq gestes de la séance guidée, dans l'ordre où ils se jouent.</summary>
        private static readonly EchauffementEtape[] Guidees =
        {
            EchauffementEtape.Deplacement,
            EchauffementEtape.Lancer,
            EchauffementEtape.Rattraper,
            EchauffementEtape.Foncer,
            EchauffementEtape.Frapper
        };

        private int rangGuide;
        private float tempsDansLEtape;
        private float distanceCumulee;
        private bool pouvoirFait;
        private bool fini;

        public EchauffementEtape Courante =>
            rangGuide < Guidees.Length ? Guidees[rangGuide] : EchauffementEtape.Manche;

        /// <summary>Vrai tant qu'un geste guidé reste à faire.</summary>
        public bool EnEtapesGuidees => rangGuide < Guidees.Length;

        public int Reussies { get; private set; }
        public int Atteintes { get; private set; }
        public float TempsDansLEtape => tempsDansLEtape;
        public bool PouvoirFait => pouvoirFait;

        /// <summary>Le pouvoir peut tomber à n'importe quel geste: il ne bloque pas la séance.</summary>
        public EchauffementIssue Avancer(
            EchauffementObservation vu,
            float dt,
            out EchauffementEtape etape,
            out int rang,
            out bool pouvoirReussi,
            out int rangDuPouvoir)
        {
            etape = Courante;
            rang = 0;
            pouvoirReussi = false;
            rangDuPouvoir = 0;
            if (fini) return EchauffementIssue.Rien;

            // The power is counted once, at any point, even after the guided steps or alongside
            // another step's success in the same tick, so its rank can come just before that
            // step's rank.
            if (vu.ARamasseUnPouvoir && !pouvoirFait)
            {
                pouvoirFait = true;
                pouvoirReussi = true;
                Atteintes++;
                Reussies++;
                rangDuPouvoir = Atteintes;
            }

            // Once the guided steps are done, the free round only ends through ConclureLaManche.
            if (!EnEtapesGuidees) return EchauffementIssue.Rien;

            // A negative dt or distance is ignored, so the time and the distance can only grow.
            tempsDansLEtape += System.Math.Max(0f, dt);
            if (etape == EchauffementEtape.Deplacement)
                distanceCumulee += System.Math.Max(0f, vu.Deplacement);

            // A success is checked before the timeout, so a gesture made on the last tick still
            // counts as a success.
            if (Reussit(etape, vu))
            {
                Atteintes++;
                Reussies++;
                rang = Atteintes;
                Suivante();
                return EchauffementIssue.Reussie;
            }

            // An expired step counts as reached but not as succeeded, so Reussies can stay below
            // Atteintes.
            if (tempsDansLEtape >= DelaiSecondes)
            {
                Atteintes++;
                rang = Atteintes;
                Suivante();
                return EchauffementIssue.Expiree;
            }

            return EchauffementIssue.Rien;
        }

        /// <summary>
        /// Conclut la séance et compte la manche comme réussie. Renvoie le rang de cet accomplissement,
        /// ou 0 si la séance était déjà conclue.
        /// </summary>
        public int ConclureLaManche()
        {
            if (fini) return 0;
            fini = true;
            // Ending the round also skips any guided steps that are left, and Courante then reads
            // Manche.
            rangGuide = Guidees.Length;
            Atteintes++;
            Reussies++;
            return Atteintes;
        }

        private bool Reussit(EchauffementEtape etape, EchauffementObservation vu)
        {
            switch (etape)
            {
                case EchauffementEtape.Deplacement: return distanceCumulee >= DistanceDeDeplacement;
                case EchauffementEtape.Lancer: return vu.ALance;
                case EchauffementEtape.Rattraper: return vu.ARattrape;
                case EchauffementEtape.Foncer: return vu.AFonce;
                case EchauffementEtape.Frapper: return vu.AFrappe;
                default: return false;
            }
        }

        private void Suivante()
        {
            rangGuide++;
            tempsDansLEtape = 0f;
            // Distance is counted only during Deplacement and is reset on every change of step, so
            // none carries over.
            distanceCumulee = 0f;
        }

        /// <summary>Le nom de l'étape dans les événements.</summary>
        public static string Identifiant(EchauffementEtape etape)
        {
            switch (etape)
            {
                case EchauffementEtape.Deplacement: return "move";
                case EchauffementEtape.Lancer: return "throw";
                case EchauffementEtape.Rattraper: return "catch";
                case EchauffementEtape.Foncer: return "dash";
                case EchauffementEtape.Frapper: return "melee";
                case EchauffementEtape.Pouvoir: return "power";
                default: return "round";
            }
        }

        /// <summary>Le nom de l'origine d'une présentation des Échauffements dans les événements.</summary>
        public static string Identifiant(EchauffementOrigine origine)
        {
            switch (origine)
            {
                case EchauffementOrigine.PremiereOuverture: return "first_open";
                case EchauffementOrigine.CommentJouer: return "how_to_play";
                default: return "match_menu";
            }
        }

        /// <summary>
        /// Le tableau ne compte que s'il est encore ouvert et depuis moins de
        /// <see cref="TenueDuTableauSecondes"/>.
        /// </summary>
        public static bool TableauRetenu(bool tableauOuvert, float ecouleSecondes)
        {
            return tableauOuvert && ecouleSecondes < TenueDuTableauSecondes;
        }

        /// <summary>La durée pendant laquelle le tableau reste retenu.</summary>
        public const float TenueDuTableauSecondes = 3.4f;

        /// <summary>
        /// À l'étape Frapper, un disque est rendu au joueur qui n'en a plus en main ni en retour.
        /// </summary>
        public static bool DoitRendreLeDisque(
            EchauffementEtape etapeConclue,
            EchauffementEtape etapeCourante,
            int disquesEnMain,
            int disquesQuiReviennent)
        {
            // Nothing is given back on the very tick that ends Frapper, only while Frapper is
            // still running.
            if (etapeCourante != EchauffementEtape.Frapper || etapeConclue == EchauffementEtape.Frapper)
                return false;
            return disquesEnMain + disquesQuiReviennent <= 0;
        }

        /// <summary>
        /// Les points nets : les points, moins les suicides et les éliminations d'équipiers.
        /// </summary>
        public static int PointsNets(int points, int suicides, int eliminationsDEquipiers)
        {
            return points - suicides - eliminationsDEquipiers;
        }
    }
}
