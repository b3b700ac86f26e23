using SOLVEDEX.MiseAJour;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// La porte de mise à jour : juge la coquille embarquée et son protocole contre la politique de
    /// coquille servie, ou contre le motif d'un refus du serveur.
    /// </summary>
    public static class SolvedexPorteDeMiseAJour
    {
        /// <summary>
        /// Le verdict au vu de la politique. Un protocole actif différent de l'embarqué, ou une
        /// coquille sous le minimum, bloque ; une coquille plus récente servie est disponible.
        /// Sans politique reçue, rien n'est décidé.
        /// </summary>
        public static SolvedexDecisionDeMiseAJour Evaluer(SolvedexPolitiqueDeCoquille politique, int protocoleEmbarque, string coquilleEmbarquee)
        {
            if (politique == null || !politique.Recue)
            {
                return Decision(SolvedexVerdictDeMiseAJour.AJour, SolvedexCauseDeMiseAJour.Aucune, politique);
            }
            if (politique.ProtocoleActif >= 0 && politique.ProtocoleActif != protocoleEmbarque)
            {
                return Decision(SolvedexVerdictDeMiseAJour.Obsolete, SolvedexCauseDeMiseAJour.Protocole, politique);
            }
            if (SolvedexVersionDeCoquille.EstStrictementPlusRecente(politique.CoquilleMinimale, coquilleEmbarquee))
            {
                return Decision(SolvedexVerdictDeMiseAJour.Obsolete, SolvedexCauseDeMiseAJour.Coquille, politique);
            }
            if (SolvedexVersionDeCoquille.EstStrictementPlusRecente(politique.CoquilleLaPlusRecente, coquilleEmbarquee))
            {
                return Decision(SolvedexVerdictDeMiseAJour.Disponible, SolvedexCauseDeMiseAJour.Disponible, politique);
            }
            return Decision(SolvedexVerdictDeMiseAJour.AJour, SolvedexCauseDeMiseAJour.Aucune, politique);
        }

        /// <summary>
        /// Le verdict d'un refus du serveur, classé par son motif. Un motif de coquille, de protocole
        /// ou de contenu périmé bloque, avec les liens de la politique reçue ; un motif de partie
        /// injouable ne bloque pas. Quand le serveur dit le protocole qu'il attend et que ce n'est
        /// pas un plus récent que le nôtre, notre coquille n'est pas en cause : la partie seule est
        /// injouable. Un motif inconnu ne décide rien.
        /// </summary>
        public static SolvedexDecisionDeMiseAJour EvaluerUnRefus(string motifBrut, SolvedexPolitiqueDeCoquille politique,
            int protocoleAttendu, int protocoleEmbarque)
        {
            SolvedexCauseDeMiseAJour cause = SolvedexMotifsDeCoquillePerimee.Classer(motifBrut);
            if (cause == SolvedexCauseDeMiseAJour.Aucune)
            {
                return Decision(SolvedexVerdictDeMiseAJour.AJour, SolvedexCauseDeMiseAJour.Aucune, politique);
            }
            if (cause == SolvedexCauseDeMiseAJour.PartieInjouable || cause == SolvedexCauseDeMiseAJour.PartieInjouableContenu)
            {
                SolvedexDecisionDeMiseAJour injouable = Decision(SolvedexVerdictDeMiseAJour.AJour, cause, politique);
                injouable.PartieInjouable = true;
                return injouable;
            }
            if (cause == SolvedexCauseDeMiseAJour.Protocole && protocoleAttendu >= 0 && protocoleAttendu <= protocoleEmbarque)
            {
                SolvedexDecisionDeMiseAJour injouable = Decision(SolvedexVerdictDeMiseAJour.AJour, SolvedexCauseDeMiseAJour.PartieInjouable, politique);
                injouable.PartieInjouable = true;
                return injouable;
            }
            return Decision(SolvedexVerdictDeMiseAJour.Obsolete, cause, politique);
        }

        private static SolvedexDecisionDeMiseAJour Decision(SolvedexVerdictDeMiseAJour verdict, SolvedexCauseDeMiseAJour cause,
            SolvedexPolitiqueDeCoquille politique)
        {
            bool recue = politique != null && politique.Recue;
            return new SolvedexDecisionDeMiseAJour
            {
                Verdict = verdict,
                Cause = cause,
                Bloque = verdict == SolvedexVerdictDeMiseAJour.Obsolete,
                VersionProposee = recue && verdict != SolvedexVerdictDeMiseAJour.AJour ? politique.CoquilleLaPlusRecente ?? string.Empty : string.Empty,
                Lien = recue ? politique.LienDeTelechargement : null,
                LienDeConfidentialite = recue ? politique.LienDeConfidentialite : null,
            };
        }
    }
}
