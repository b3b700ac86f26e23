using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Sonde HTTPS du backend V27 : depuis le serveur de partie armé, une requête vers
    /// SOLVEDEX_ONLINE_URL au départ puis à cadence fixe, pour journaliser que le chemin HTTPS
    /// répond. Une seule sonde en vol ; Avancer ne bloque jamais la boucle du salon.
    /// </summary>
    public sealed class SondeHttpsDuBackendV27
    {
        public const double CadenceSecondes = 30.0;
        public const double DelaiSecondes = 5.0;

        private readonly Uri cible;
        private readonly ITransportDeSondeHttpsV27 transport;
        private readonly Stopwatch horloge = Stopwatch.StartNew();
        private Task<IssueDeSondeHttpsV27> enVol;
        private double departDeLaSonde;
        private double prochaineSonde;
        private int numero;

        private SondeHttpsDuBackendV27(Uri cible, ITransportDeSondeHttpsV27 transport)
        {
            this.cible = cible;
            this.transport = transport;
        }

        public int Sondes { get { return numero; } }

        /// <summary>Null sans cible absolue : rien n'est sondé.</summary>
        public static SondeHttpsDuBackendV27 Demarrer(Uri cible, ITransportDeSondeHttpsV27 transport)
        {
            if (cible == null || !cible.IsAbsoluteUri)
            {
                Debug.LogWarning("[SOLVEDEXNet] SONDE_HTTPS_BACKEND_INERTE raison=cible-absente");
                return null;
            }
            SondeHttpsDuBackendV27 sonde = new SondeHttpsDuBackendV27(
                cible, transport ?? new TransportHttp());
            sonde.Avancer();
            return sonde;
        }

        public void Avancer()
        {
            double maintenant = horloge.Elapsed.TotalSeconds;
            if (enVol != null)
            {
                if (!enVol.IsCompleted)
                {
                    return;
                }
                Journaliser(enVol, maintenant - departDeLaSonde);
                enVol = null;
            }
            if (maintenant < prochaineSonde)
            {
                return;
            }
            numero++;
            departDeLaSonde = maintenant;
            prochaineSonde = maintenant + CadenceSecondes;
            ITransportDeSondeHttpsV27 t = transport;
            Uri c = cible;
            enVol = Task.Run(() => t.SonderAsync(c, TimeSpan.FromSeconds(DelaiSecondes)));
        }

        private void Journaliser(Task<IssueDeSondeHttpsV27> tache, double duree)
        {
            string ms = (duree * 1000.0).ToString("0", CultureInfo.InvariantCulture);
            if (tache.IsFaulted || tache.IsCanceled)
            {
                Debug.LogWarning("[SOLVEDEXNet] SONDE_HTTPS_BACKEND n=" + numero
                    + " repondu=false raison="
                    + (tache.Exception != null ? tache.Exception.GetBaseException().GetType().Name : "annulee")
                    + " ms=" + ms);
                return;
            }
            IssueDeSondeHttpsV27 issue = tache.Result;
            if (!issue.Repondu)
            {
                Debug.LogWarning("[SOLVEDEXNet] SONDE_HTTPS_BACKEND n=" + numero
                    + " repondu=false raison=" + (issue.Raison ?? "transport")
                    + (issue.Detail != null ? " detail=" + issue.Detail : "")
                    + " ms=" + ms);
                return;
            }
            Debug.Log("[SOLVEDEXNet] SONDE_HTTPS_BACKEND n=" + numero
                + " repondu=true statut=" + issue.Statut.ToString(CultureInfo.InvariantCulture)
                + " ms=" + ms);
        }

        private sealed class TransportHttp : ITransportDeSondeHttpsV27
        {
            private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

            public async Task<IssueDeSondeHttpsV27> SonderAsync(Uri cible, TimeSpan delai)
            {
                using (CancellationTokenSource annulation = new CancellationTokenSource(delai))
                {
                    try
                    {
                        using (HttpResponseMessage reponse = await Client.GetAsync(
                            cible, HttpCompletionOption.ResponseHeadersRead, annulation.Token).ConfigureAwait(false))
                        {
                            return new IssueDeSondeHttpsV27 { Repondu = true, Statut = (int)reponse.StatusCode };
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return new IssueDeSondeHttpsV27 { Repondu = false, Raison = "delai-depasse" };
                    }
                    catch (HttpRequestException exception)
                    {
                        return new IssueDeSondeHttpsV27
                        {
                            Repondu = false,
                            Raison = "transport",
                            Detail = exception.InnerException != null ? exception.InnerException.GetType().Name : null,
                        };
                    }
                }
            }
        }
    }
}
