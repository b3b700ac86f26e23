/*
 * Batches requests per group: at most one batch per group is in flight, and each batch holds the
 * latest request of each slot in first-arrival order. A request arriving during a flight waits in
 * the group's queue, and the batch's completion callback sends the next batch. Before that next
 * batch leaves, any slot whose waiting request equals what the finished batch sent for that slot
 * is dropped.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    // Les demandes d'un même groupe partent ensemble, en un seul lot : ce qui arrive pendant
    // qu'un lot est en vol attend le suivant, et un emplacement dont la demande vient d'aboutir
    // à l'identique ne part pas deux fois.
    public sealed class UI2DemandesParGroupe<TDemande>
    {
        private readonly Func<TDemande, TDemande, bool> memes;
        /// <summary>
        /// Counts batches sent, not individual requests.
        /// </summary>
        private int envois;
        private readonly Dictionary<string, FileDuGroupe> files =
            new Dictionary<string, FileDuGroupe>(StringComparer.Ordinal);

        public UI2DemandesParGroupe(Func<TDemande, TDemande, bool> memes)
        {
            this.memes = memes;
        }

        public bool EnVol
        {
            get
            {
                foreach (FileDuGroupe f in files.Values)
                {
                    if (f.enVol) return true;
                }
                return false;
            }
        }
        public int Envois { get { return envois; } }

        public void Demander(string groupe, string emplacement, TDemande demande,
            Action<IList<TDemande>, Action> envoyer)
        {
            if (envoyer == null) return;
            string g = groupe ?? string.Empty;
            string e = emplacement ?? string.Empty;
            FileDuGroupe file;
            if (!files.TryGetValue(g, out file))
            {
                file = new FileDuGroupe();
                files[g] = file;
            }
            // The first request for a slot fixes its position, and later requests only replace its
            // value: hat, torso, hat gives order [hat, torso] with the last hat.
            if (!file.attente.ContainsKey(e))
            {
                file.ordre.Add(e);
            }
            file.attente[e] = demande;
            // The most recent sender is the one used for the next batch of this group.
            file.envoyer = envoyer;
            if (!file.enVol)
            {
                // With no finished batch to compare against, the first batch keeps every slot.
                Envoyer(file, null);
            }
        }

        private void Envoyer(FileDuGroupe f, Dictionary<string, TDemande> justeAbouties)
        {
            List<TDemande> lot = new List<TDemande>();
            Dictionary<string, TDemande> parties = new Dictionary<string, TDemande>(StringComparer.Ordinal);
            for (int i = 0; i < f.ordre.Count; i++)
            {
                string e = f.ordre[i];
                TDemande d = f.attente[e];
                TDemande fini;
                if (justeAbouties != null && memes != null
                    && justeAbouties.TryGetValue(e, out fini) && memes(d, fini)) continue;
                lot.Add(d);
                parties[e] = d;
            }
            // The queue is emptied even of skipped slots, so a skipped request is gone for good.
            f.ordre.Clear();
            f.attente.Clear();
            Action<IList<TDemande>, Action> envoyer = f.envoyer;
            // If every slot was skipped, enVol stays false and the next Demander sends at once.
            if (lot.Count == 0 || envoyer == null) return;
            f.enVol = true;
            envois++;
            bool rappele = false;
            envoyer(lot, () =>
            {
                if (rappele) return;
                rappele = true;
                f.enVol = false;
                // Compares against this batch's contents when relaunching; an empty queue leaves
                // the group idle.
                if (f.ordre.Count > 0) Envoyer(f, parties);
            });
        }

        private sealed class FileDuGroupe
        {
            public bool enVol;
            public Action<IList<TDemande>, Action> envoyer;
            public readonly List<string> ordre = new List<string>();
            public readonly Dictionary<string, TDemande> attente =
                new Dictionary<string, TDemande>(StringComparer.Ordinal);
        }
    }
}
