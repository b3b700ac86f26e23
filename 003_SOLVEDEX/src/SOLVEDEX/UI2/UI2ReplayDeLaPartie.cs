using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'entrée du replay de la partie sur l'écran des résultats. Une source installée
    /// fournit le relevé du match ; le client l'ouvre lui-même par son lecteur de replays.
    /// </summary>
    public static class UI2ReplayDeLaPartie
    {
        public enum Etat
        {
            /// Pas de lecteur, pas de relevé, ou un relevé non autorisé ou non listé.
            Absent,
            /// Le relevé existe mais n'est pas encore prêt.
            Preparation,
            Pret,
        }

        public interface ISource
        {
            bool TryReleve(string matchId, out Releve releve);
        }

        public struct Releve
        {
            public bool preferenceAutorise;
            public bool liste;
            public bool pret;
            public string historique;
            public int joursDeGarde;
        }

        static ISource source;

        public static void Installer(ISource valeur)
        {
            source = valeur;
        }

        /// <summary>Pur : l'état de l'entrée d'après le lecteur et le relevé.</summary>
        public static Etat EtatDe(bool lecteurLivre, bool aUnReleve, Releve r)
        {
            // Any missing prerequisite gives Absent before readiness is looked at.
            if (!lecteurLivre || !aUnReleve || !r.preferenceAutorise || !r.liste)
                return Etat.Absent;
            // A listed record with no history is still in preparation, not ready.
            if (!r.pret || string.IsNullOrEmpty(r.historique)) return Etat.Preparation;
            return Etat.Pret;
        }

        public static Etat Lire(string matchId, out Releve releve)
        {
            // Without a source or match id, releve stays default and the state is Absent.
            releve = default(Releve);
            bool lu = source != null && !string.IsNullOrEmpty(matchId)
                                     && source.TryReleve(matchId, out releve);
            // The record is read only when a source is installed and the match id is not empty.
            return EtatDe(UI2ReplayHistoryEntry.ClientReady, lu, releve);
        }

        public static bool Regarder(Releve releve)
        {
            // L'ouverture passe par le lecteur des replays, dont le résultat est rendu tel quel.
            return UI2ReplayHistoryEntry.TryOpen(releve.historique);
        }
    }
}
