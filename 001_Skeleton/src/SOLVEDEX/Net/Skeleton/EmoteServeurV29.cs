namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Le juge des emotes, côté serveur : une demande n'est jouée que pour un siège connu, un
    /// emplacement de sa roue qui porte une emote, un joueur montrable et une cadence qui le
    /// permet. La clé rendue est celle de la roue publiée du siège.
    /// </summary>
    public sealed class EmoteServeurV29
    {
        public const int Sieges = 6;

        private readonly EmoteCadenceV29[] cadences = new EmoteCadenceV29[Sieges];

        public bool Juger(
            int siege,
            int indexDeRoue,
            SeatRewardsV29 recompenses,
            EtatDuJoueurPourEmoteV29 etat,
            double maintenant,
            out string clePublique,
            out string refus)
        {
            clePublique = null;
            refus = null;
            if (siege < 0 || siege >= Sieges)
            {
                refus = "siege-hors-table";
                return false;
            }
            if (indexDeRoue < 0 || indexDeRoue >= SeatRewardsV29.EmplacementsDeRoue)
            {
                refus = "index-hors-roue";
                return false;
            }
            if (recompenses == null)
            {
                refus = "recompenses-inconnues";
                return false;
            }
            string cle = recompenses.Emote(indexDeRoue);
            if (cle.Length == 0)
            {
                refus = "emote-vide";
                return false;
            }
            if (etat != EtatDuJoueurPourEmoteV29.Normal)
            {
                refus = "joueur-" + NomDeLEtat(etat);
                return false;
            }
            EmoteCadenceV29 cadence = cadences[siege] ?? (cadences[siege] = new EmoteCadenceV29());
            refus = cadence.Juger(maintenant);
            if (refus != null)
            {
                return false;
            }
            cadence.Enregistrer(maintenant);
            clePublique = cle;
            return true;
        }

        private static string NomDeLEtat(EtatDuJoueurPourEmoteV29 etat)
        {
            switch (etat)
            {
                case EtatDuJoueurPourEmoteV29.Inconnu: return "inconnu";
                case EtatDuJoueurPourEmoteV29.Mort: return "mort";
                case EtatDuJoueurPourEmoteV29.Transparent: return "transparent";
                case EtatDuJoueurPourEmoteV29.DansLeNoir: return "dans-le-noir";
                case EtatDuJoueurPourEmoteV29.Deguise: return "deguise";
                case EtatDuJoueurPourEmoteV29.ContreUnLeurre: return "contre-un-leurre";
                default: return "normal";
            }
        }
    }
}
