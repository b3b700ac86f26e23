/*
 * Routes each request to a most-recent queue keyed by slot name, so slots do not overwrite one
 * another's waiting request. Every queue shares the same equality test, and each queue stays in
 * the dictionary once created.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    // Une file « la plus récente » par emplacement : le chapeau et le torse se lissent sans se
    // gêner. La file est créée à la première demande pour un emplacement.
    public sealed class UI2DemandesParEmplacement<TDemande>
    {
        private readonly Func<TDemande, TDemande, bool> memes;
        private readonly Dictionary<string, UI2DemandeLaPlusRecente<TDemande>> files =
            new Dictionary<string, UI2DemandeLaPlusRecente<TDemande>>(StringComparer.Ordinal);

        public UI2DemandesParEmplacement(Func<TDemande, TDemande, bool> memes)
        {
            this.memes = memes;
        }

        public void Demander(string emplacement, TDemande demande, Action<TDemande, Action> envoyer)
        {
            // A null slot name shares the queue of the empty name.
            string e = emplacement ?? string.Empty;
            UI2DemandeLaPlusRecente<TDemande> file;
            if (!files.TryGetValue(e, out file))
            {
                file = new UI2DemandeLaPlusRecente<TDemande>(memes);
                files[e] = file;
            }
            file.Demander(demande, envoyer);
        }

        public bool EnVol
        {
            get
            {
                // True as soon as any slot has a request out.
                foreach (UI2DemandeLaPlusRecente<TDemande> f in files.Values)
                {
                    if (f.EnVol) return true;
                }
                return false;
            }
        }

        public int Envois
        {
            get
            {
                // Sums the sends of every slot, for example hat 2 and torso 1 give 3.
                int n = 0;
                foreach (UI2DemandeLaPlusRecente<TDemande> f in files.Values)
                {
                    n += f.Envois;
                }
                return n;
            }
        }
    }
}
