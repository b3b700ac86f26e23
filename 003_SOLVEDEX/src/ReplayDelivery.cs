using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Replays;
using UnityEngine;

/// <summary>
/// The server's single replay of the process: it hands out the capture sink, and once the match
/// result is acknowledged it asks the backend for a grant and uploads the package.
/// </summary>
public sealed class ReplayDelivery : IDisposable
{
    const int UploadTimeoutSeconds = 15;

    readonly Uri endpoint;
    readonly string matchId;
    readonly byte[] secret;
    readonly int protocol;
    readonly string release;
    readonly int seats;
    readonly HttpClient http;
    readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    PlayableOnlineRuntime.ReplayCaptureSink capture;
    Task upload;
    int disposed;

    public bool Acknowledged { get; private set; }
    public bool Pending => upload != null && !upload.IsCompleted && Volatile.Read(ref disposed) == 0;

    public ReplayDelivery(Uri endpoint, string matchId, byte[] secret, int protocol, string release, int seats, HttpClient http)
    {
        if (endpoint == null || string.IsNullOrEmpty(matchId) || secret == null || secret.Length == 0)
            throw new ArgumentException("replay_delivery_invalid");
        this.endpoint = endpoint;
        this.matchId = matchId;
        this.secret = secret;
        this.protocol = protocol;
        this.release = release;
        this.seats = seats;
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(UploadTimeoutSeconds) };
    }

    public bool TryGetCapture(out PlayableOnlineRuntime.ReplayCaptureSink sink)
    {
        if (Volatile.Read(ref disposed) != 0) { sink = null; return false; }
        if (capture == null) capture = new PlayableOnlineRuntime.ReplayCaptureSink(protocol, release, seats);
        sink = capture;
        return capture.Recording;
    }

    /// <summary>A match whose result was not enqueued has no replay.</summary>
    public void CaptureDecided(bool enqueued)
    {
        if (!enqueued) Dispose();
    }

    public void Acknowledge(string acknowledgedMatchId)
    {
        if (acknowledgedMatchId != matchId || Acknowledged || Volatile.Read(ref disposed) != 0) return;
        if (capture == null || !capture.Finished) { Dispose(); return; }
        Acknowledged = true;
        upload = UploadAsync(capture.Completion, cancellation.Token);
    }

    public void ResultFailed(string failedMatchId)
    {
        if (failedMatchId == matchId) Dispose();
    }

    async Task UploadAsync(Task<byte[]> package, CancellationToken token)
    {
        try
        {
            byte[] bytes = await package.ConfigureAwait(false);
            long seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string signature = ReplayServerContract.SignBegin(secret, matchId, seconds);
            var begin = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint.AbsoluteUri.TrimEnd('/') + "/server/replays/begin"))
            {
                Content = new StringContent("{\"match_id\":\"" + matchId + "\",\"seconds\":" + seconds + ",\"signature\":\""
                    + signature + "\",\"protocol\":" + protocol + ",\"content_release\":\"" + release + "\",\"seat_count\":"
                    + seats + ",\"bytes\":" + bytes.Length + "}", Encoding.UTF8, "application/json")
            };
            ReplayBeginGrant grant;
            using (HttpResponseMessage response = await http.SendAsync(begin, token).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    Debug.LogWarning("[SOLVEDEXReplay] REPLAY_BEGIN_REFUSED status=" + (int)response.StatusCode);
                    return;
                }
                grant = ReplayServerContract.ParseBegin(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false),
                    protocol, release, seats, DateTimeOffset.UtcNow);
            }
            // A grant that declines recording ends the delivery quietly.
            if (grant == null) { Debug.Log("[SOLVEDEXReplay] REPLAY_DECLINED"); return; }
            var put = new HttpRequestMessage(HttpMethod.Put, new Uri(endpoint.AbsoluteUri.TrimEnd('/') + "/server/replays/" + grant.ReplayId))
            {
                Content = new ByteArrayContent(bytes)
            };
            put.Headers.Add("X-SOLVEDEX-Match-Id", matchId);
            put.Headers.Add("X-SOLVEDEX-Replay-Grant", grant.Grant);
            using (HttpResponseMessage response = await http.SendAsync(put, token).ConfigureAwait(false))
                Debug.Log("[SOLVEDEXReplay] REPLAY_UPLOADED id=" + grant.ReplayId + " bytes=" + bytes.Length
                          + " status=" + (int)response.StatusCode);
        }
        catch (Exception error)
        {
            Debug.LogWarning("[SOLVEDEXReplay] REPLAY_UPLOAD_FAILED " + error.GetType().Name);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        try { cancellation.Cancel(); } catch (Exception) { }
        if (capture != null && !capture.Finished) capture.Abort();
        Array.Clear(secret, 0, secret.Length);
    }
}
