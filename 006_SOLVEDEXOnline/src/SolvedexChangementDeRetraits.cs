using System.Collections.Generic;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Ce qu'une liste de retraits reçue a changé : la liste d'avant et celle d'après, les
    /// retraits nouveaux et ceux levés ; <see cref="Rien"/> quand rien n'a changé.
    /// </summary>
    public sealed class SolvedexChangementDeRetraits
    {
        public static readonly SolvedexChangementDeRetraits Rien = new SolvedexChangementDeRetraits(false, false,
            SolvedexListeDeRetraits.Vide, SolvedexListeDeRetraits.Vide, new List<SolvedexArticleRetire>(), new List<SolvedexArticleRetire>());

        public SolvedexChangementDeRetraits(bool change, bool premiereReception, SolvedexListeDeRetraits avant,
            SolvedexListeDeRetraits apres, List<SolvedexArticleRetire> nouveauxRetraits, List<SolvedexArticleRetire> leves)
        {
            Change = change;
            PremiereReception = premiereReception;
            Avant = avant ?? SolvedexListeDeRetraits.Vide;
            Apres = apres ?? SolvedexListeDeRetraits.Vide;
            NouveauxRetraits = nouveauxRetraits ?? new List<SolvedexArticleRetire>();
            Leves = leves ?? new List<SolvedexArticleRetire>();
        }

        public bool Change { get; }
        public bool PremiereReception { get; }
        public SolvedexListeDeRetraits Avant { get; }
        public SolvedexListeDeRetraits Apres { get; }
        public List<SolvedexArticleRetire> NouveauxRetraits { get; }
        public List<SolvedexArticleRetire> Leves { get; }
    }
}
