using System;

namespace SOLVEDEX.Online
{
    /// <summary>Ce dont le canal temps réel dépend : horloge, hasard, transport, session et routage.</summary>
    public sealed class SolvedexTempsReelDependances
    {
        public Func<double> Horloge;
        public Func<double> Hasard;
        public ISolvedexTempsReelTransport Transport;
        public Func<string> Bearer;
        public Action<Action<bool>> Rotation;
        public Func<bool> CapaciteOuverte;
        public Func<bool> SessionVivante;
        public Func<int> GenerationDeSession;
        public Func<string> BaseUrl;
        public Func<string> DeviceId;
        /// <summary>Le hello d'une connexion : les sujets couverts, à l'instant reçu.</summary>
        public Action<string[], double> Hello;
        /// <summary>Un événement : sujet, raison, salon.</summary>
        public Action<string, string, string> Evenement;
        /// <summary>Le canal est perdu après avoir parlé.</summary>
        public Action<double> Perte;
        public Action<string> Journal;
        public Action<string> JournalDeDetail;
    }
}
