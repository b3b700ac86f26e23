/*
 * Keeps a single request in flight and, while it is out, keeps only the most recent new request in
 * a waiting slot together with its sender. The completion callback handed to the sender clears the
 * in-flight flag and starts the waiting request. The sender must call that callback when the
 * request ends; until it does, EnVol stays true and nothing waiting is sent.
 */
using System;

namespace SOLVEDEX.UI2
{
    // Une seule demande de changement de tenue peut être en vol, et celle qui compte est la
    // dernière cliquée.
    public sealed class UI2DemandeLaPlusRecente<TDemande>
    {
        /// <summary>
        /// Compares the waiting request with the last one sent, and drops it if they match; when
        /// null, the waiting request is always sent.
        /// </summary>
        private readonly Func<TDemande, TDemande, bool> memes;
        private bool enVol;
        private bool attente;
        private TDemande enAttente;
        private TDemande derniereEnvoyee;
        private int envois;
        private Action<TDemande, Action> suivant;

        public UI2DemandeLaPlusRecente(Func<TDemande, TDemande, bool> memes)
        {
            this.memes = memes;
        }

        public bool EnVol { get { return enVol; } }
        public bool UneDemandeAttend { get { return attente; } }
        public int Envois { get { return envois; } }

        public void Demander(TDemande demande, Action<TDemande, Action> envoyer)
        {
            // A null sender is ignored and changes no state.
            if (envoyer == null) return;
            if (enVol)
            {
                // Overwrites any earlier waiting request and its sender: after clicks A, B and C
                // while A is in flight, only C follows A.
                enAttente = demande;
                attente = true;
                suivant = envoyer;
                return;
            }
            Envoyer(demande, envoyer);
        }

        private void Envoyer(TDemande demande, Action<TDemande, Action> envoyer)
        {
            enVol = true;
            derniereEnvoyee = demande;
            envois++;
            // Per-send guard, so a callback invoked a second time neither clears the flag again
            // nor relaunches.
            bool rappele = false;
            envoyer(demande, () =>
            {
                if (rappele) return;
                rappele = true;
                enVol = false;
                if (!attente) return;
                attente = false;
                TDemande a = enAttente;
                enAttente = default(TDemande);
                Action<TDemande, Action> b = suivant;
                suivant = null;
                // Skips a waiting request equal to the one that just completed, so repeating the
                // current choice sends nothing.
                if (memes != null && memes(a, derniereEnvoyee)) return;
                Envoyer(a, b);
            });
        }

        // La vitrine se ferme : ce qui attendait ne part pas. La demande en vol finit, mais ne
        // relance rien.
        public void OublierLAttente()
        {
            attente = false;
            enAttente = default(TDemande);
            suivant = null;
        }
    }
}
