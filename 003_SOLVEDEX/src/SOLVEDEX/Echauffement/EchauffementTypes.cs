/*
 * Declares the steps, outcomes, origins and refusal reasons of a warm-up flow, plus two plain
 * records: one of station conditions and one of what the player has done. Several enums put a
 * neutral value at zero (Aucune, Rien, Aucun, Inactif), but EchauffementEtape, EchauffementFin and
 * EchauffementOrigine do not. A default field of those types therefore reads as Deplacement, Fini
 * or PremiereOuverture rather than as nothing.
 */
namespace SOLVEDEX.Echauffement
{
    public enum CommandeTactileVisee
    {
        Aucune = 0,
        Deplacement = 1,
        Foncer = 2,
        Lancer = 3,
        Frapper = 4,
    }

    public enum EchauffementEtape
    {
        Deplacement = 0,
        Lancer = 1,
        Rattraper = 2,
        Foncer = 3,
        Frapper = 4,
        Pouvoir = 5,
        Manche = 6,
    }

    /// <summary>
    /// Every field is a bool that defaults to false, so a default value of this struct sets none of
    /// these conditions.
    /// </summary>
    public struct EchauffementEtatDuPoste
    {
        public bool ModeLocal;
        public bool PartieEnLigneJouable;
        public bool ClientActif;
        public bool FileOuverte;
        public bool ReconnexionEnAttente;
        public bool ContenuPret;
        public bool EchauffementEnCours;
    }

    public enum EchauffementFin
    {
        Fini = 0,
        Abandonne = 1,
    }

    public enum EchauffementIssue
    {
        Rien = 0,
        Reussie = 1,
        Expiree = 2,
    }

    public struct EchauffementObservation
    {
        public float Deplacement;
        public bool ALance;
        public bool ARattrape;
        public bool AFonce;
        public bool AFrappe;
        public bool ARamasseUnPouvoir;
    }

    public enum EchauffementOrigine
    {
        PremiereOuverture = 0,
        CommentJouer = 1,
        MenuDePartie = 2,
    }

    /// <summary>
    /// internal, so only code inside this assembly can name this phase.
    /// </summary>
    internal enum EchauffementPhase
    {
        Inactif = 0,
        EnPartie = 1,
        Sortie = 2,
        NettoyageIncomplet = 3,
    }

    public enum EchauffementRefus
    {
        Aucun = 0,
        DejaEnCours = 1,
        PartieEnLigne = 2,
        FileOuverte = 3,
        ReconnexionEnAttente = 4,
        ContenuPasPret = 5,
    }
}
