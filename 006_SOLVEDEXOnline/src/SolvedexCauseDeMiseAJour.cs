namespace SOLVEDEX.Online
{
    /// <summary>Ce qui fonde le verdict de la porte de mise à jour.</summary>
    public enum SolvedexCauseDeMiseAJour
    {
        Aucune,
        /// <summary>Le protocole embarqué n'est pas celui que le serveur attend.</summary>
        Protocole,
        /// <summary>La coquille est sous le minimum servi.</summary>
        Coquille,
        /// <summary>Le contenu embarqué n'est plus accepté.</summary>
        Content,
        /// <summary>Une coquille plus récente est servie.</summary>
        Disponible,
        /// <summary>La partie visée ne peut pas se jouer avec ce protocole ; rien n'est bloqué.</summary>
        PartieInjouable,
        /// <summary>La partie visée ne peut pas se jouer avec ce contenu ; rien n'est bloqué.</summary>
        PartieInjouableContenu,
    }
}
