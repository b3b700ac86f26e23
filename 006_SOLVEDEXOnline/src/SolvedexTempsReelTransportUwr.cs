using System.Collections.Generic;
using System.Text;
using UnityEngine.Networking;

namespace SOLVEDEX.Online
{
    /// <summary>Le transport du canal temps réel sur UnityWebRequest : un GET en flux d'événements.</summary>
    public sealed class SolvedexTempsReelTransportUwr : ISolvedexTempsReelTransport
    {
        private UnityWebRequest requete;
        private Lignes lignes;

        public void Ouvrir(string url, string bearer, string appareil)
        {
            Fermer();
            lignes = new Lignes();
            requete = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET) { downloadHandler = lignes };
            requete.SetRequestHeader("Accept", "text/event-stream");
            if (!string.IsNullOrEmpty(bearer)) requete.SetRequestHeader("Authorization", "Bearer " + bearer);
            if (!string.IsNullOrEmpty(appareil)) requete.SetRequestHeader("X-SOLVEDEX-Device-ID", appareil);
            requete.SendWebRequest();
        }

        public bool Termine => requete == null || requete.isDone;

        public long Statut => requete != null ? requete.responseCode : 0L;

        public string Erreur => requete != null && requete.isDone && requete.result != UnityWebRequest.Result.Success
            ? requete.error ?? string.Empty : string.Empty;

        public bool TryLireUneLigne(out string ligne)
        {
            ligne = null;
            return lignes != null && lignes.TryPrendre(out ligne);
        }

        public void Fermer()
        {
            if (requete == null) return;
            if (!requete.isDone) requete.Abort();
            requete.Dispose();
            requete = null;
        }

        // Les octets reçus, découpés en lignes UTF-8 complètes (le \r de fin est ôté).
        private sealed class Lignes : DownloadHandlerScript
        {
            private readonly object verrou = new object();
            private readonly Queue<string> pretes = new Queue<string>();
            private readonly List<byte> enCours = new List<byte>();

            protected override bool ReceiveData(byte[] data, int dataLength)
            {
                lock (verrou)
                {
                    for (int i = 0; i < dataLength; i++)
                    {
                        byte b = data[i];
                        if (b != (byte)'\n') { enCours.Add(b); continue; }
                        int n = enCours.Count;
                        if (n > 0 && enCours[n - 1] == (byte)'\r') n--;
                        pretes.Enqueue(Encoding.UTF8.GetString(enCours.GetRange(0, n).ToArray()));
                        enCours.Clear();
                    }
                }
                return true;
            }

            public bool TryPrendre(out string ligne)
            {
                lock (verrou)
                {
                    if (pretes.Count == 0) { ligne = null; return false; }
                    ligne = pretes.Dequeue();
                    return true;
                }
            }
        }
    }
}
