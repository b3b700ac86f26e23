using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Le transport HTTP des dépôts serveur : un POST JSON borné par le délai, dont la réponse est
    /// lue jusqu'au plafond d'octets. Transport vaut vrai quand la requête n'a pas abouti (réseau,
    /// délai, corps hors plafond) ; Statut et Corps ne portent alors rien.
    /// </summary>
    public sealed class SeatAppearanceHttpTransportV27 : ISeatAppearanceTransportV27
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public async Task<SeatAppearanceHttpReponseV27> PosterAsync(Uri cible, byte[] corps,
            TimeSpan delai, int plafondOctets)
        {
            using (CancellationTokenSource annulation = new CancellationTokenSource(delai))
            {
                try
                {
                    using (HttpRequestMessage requete = new HttpRequestMessage(HttpMethod.Post, cible))
                    {
                        requete.Content = new ByteArrayContent(corps ?? new byte[0]);
                        requete.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        using (HttpResponseMessage reponse = await Client.SendAsync(
                            requete, HttpCompletionOption.ResponseHeadersRead, annulation.Token).ConfigureAwait(false))
                        {
                            byte[] lu = await LireBorne(reponse, plafondOctets, annulation.Token).ConfigureAwait(false);
                            if (lu == null)
                            {
                                return Echec("corps-hors-plafond");
                            }
                            return new SeatAppearanceHttpReponseV27
                            {
                                Transport = false,
                                Statut = (int)reponse.StatusCode,
                                Corps = lu,
                            };
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    return Echec("delai-depasse");
                }
                catch (HttpRequestException)
                {
                    return Echec("transport");
                }
                catch (IOException)
                {
                    return Echec("transport");
                }
            }
        }

        private static async Task<byte[]> LireBorne(HttpResponseMessage reponse, int plafondOctets,
            CancellationToken jeton)
        {
            using (Stream flux = await reponse.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (MemoryStream tampon = new MemoryStream())
            {
                byte[] morceau = new byte[4096];
                while (true)
                {
                    int n = await flux.ReadAsync(morceau, 0, morceau.Length, jeton).ConfigureAwait(false);
                    if (n <= 0)
                    {
                        return tampon.ToArray();
                    }
                    if (tampon.Length + n > plafondOctets)
                    {
                        return null;
                    }
                    tampon.Write(morceau, 0, n);
                }
            }
        }

        private static SeatAppearanceHttpReponseV27 Echec(string raison)
        {
            return new SeatAppearanceHttpReponseV27 { Transport = true, Raison = raison };
        }
    }
}
