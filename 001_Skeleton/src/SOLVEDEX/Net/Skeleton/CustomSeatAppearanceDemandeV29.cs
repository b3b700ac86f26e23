using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// La demande d'apparences d'un lancement de salon personnalisé : pour chaque siège occupé du
    /// gel, son compte (du roster des participants) et le slug de sa créature (du catalogue
    /// publié). Un siège sans compte Solvedex ou sans créature du catalogue est laissé hors de la
    /// demande ; une demande sans siège n'existe pas.
    /// </summary>
    public sealed class CustomSeatAppearanceDemandeV29
    {
        private CustomSeatAppearanceDemandeV29(string matchId, int lancement, CustomSeatAppearanceSeat[] sieges)
        {
            MatchId = matchId;
            Lancement = lancement;
            Sieges = sieges;
        }

        public string MatchId { get; }

        public int Lancement { get; }

        public CustomSeatAppearanceSeat[] Sieges { get; }

        public int Count
        {
            get { return Sieges.Length; }
        }

        /// <summary>
        /// Null, avec la raison dans inertie, quand rien n'est à demander ; sieges liste les
        /// sièges occupés laissés hors de la demande ("1,3"), ou null.
        /// </summary>
        public static CustomSeatAppearanceDemandeV29 Depuis(
            string matchId,
            int lancement,
            PlayableOnlineCustomGameSnapshot gel,
            PlayableOnlineParticipantRoster participants,
            IReadOnlyList<string> slugs,
            out string inertie,
            out string sieges)
        {
            inertie = null;
            sieges = null;
            if (gel == null || participants == null)
            {
                inertie = "gel-ou-participants-absents";
                return null;
            }
            List<CustomSeatAppearanceSeat> demandes = new List<CustomSeatAppearanceSeat>();
            for (int siege = 0; siege < CustomSeatAppearanceRequestCanonicalizer.MaximumSeats; siege++)
            {
                if (!gel.IsOccupied(siege))
                {
                    continue;
                }
                PlayableOnlineParticipant participant = siege < participants.Count ? participants.Get(siege) : null;
                string compte = participant != null && participant.ParticipantType == PlayableOnlineParticipantType.Human
                    ? participant.ParticipantId : null;
                int cast = gel.GetCastIndex(siege);
                string creature = slugs != null && cast >= 0 && cast < slugs.Count ? slugs[cast] : null;
                if (!CustomSeatAppearanceRequestCanonicalizer.IsAccountIdValid(compte)
                    || !CustomSeatAppearanceRequestCanonicalizer.IsCreatureIdValid(creature))
                {
                    sieges = (sieges == null ? "" : sieges + ",") + siege.ToString(CultureInfo.InvariantCulture);
                    continue;
                }
                demandes.Add(new CustomSeatAppearanceSeat(siege, compte, creature));
            }
            if (demandes.Count == 0)
            {
                inertie = "aucun-siege-demandable";
                return null;
            }
            string refus = CustomSeatAppearanceRequestCanonicalizer.Valider(matchId, lancement, demandes);
            if (refus != null)
            {
                inertie = refus;
                return null;
            }
            return new CustomSeatAppearanceDemandeV29(matchId, lancement, demandes.ToArray());
        }
    }
}
