using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Refonte.Hermes;
using SOLVEDEX;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using Solvedex.Tests.OnlineMatch;
using Xunit;

namespace Solvedex.Tests.Backend
{
    [Collection("Environment")]
    public class QueuedMatchTests
    {
        // Two guests queue for ffa and accept the ready check; the stand-in starts the game's
        // dedicated server for the match (bots fill the other seats), and the game's lobby client
        // of each guest is admitted there with its join ticket, at its roster seat. A ticket for
        // another match is refused by that server.
        [Fact]
        public void TwoGuestsQueueAcceptAndAreAdmittedByTheServerTheStandInStarted()
        {
            string temp = Path.Combine(Path.GetTempPath(), "solvedex-t19-queue-" + Guid.NewGuid().ToString("N"));
            string store = Path.Combine(AppContext.BaseDirectory, "003_SOLVEDEX", "ContentStore");
            string player = HostServerTests.PlayerExecutable();
            string savedStore = Environment.GetEnvironmentVariable(ContentStore.EnvironmentVariable);
            string savedData = Environment.GetEnvironmentVariable("SOLVEDEX_PLAYER_DATA");
            var hosts = new List<GameObject>();
            var backend = new SolvedexBackend.Backend(0, new Dictionary<string, string>
            {
                ["player"] = player, ["content-store"] = store, ["server-logs"] = temp, ["bot-fill-seconds"] = "1",
            });
            using var http = new HttpClient();
            try
            {
                backend.Start();
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, store);
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", Path.Combine(temp, "client"));
                HostServerTests.ResetContent(true);
                Assert.True(ContentUpdateServeur.MonterAvantLeTransport(true));
                Assert.True(HermesCastOnlineContract.TryLoad(out HermesCastCatalog _, out int maximumCastIndex, out byte[] fingerprint));

                var guests = new List<(string Token, string Ticket, JoinEphemeralKey Key)>();
                for (int index = 0; index < 2; index++)
                {
                    JObject session = Call(http, backend, "POST", "/auth/guest", null, new JObject());
                    var key = JoinEphemeralKey.Create();
                    JObject ticket = Call(http, backend, "POST", "/queue/casual", (string)session["access_token"],
                        new JObject { ["join_pubkey"] = key.PublicKeyBase64, ["protocol_version"] = 35, ["mode"] = "ffa" });
                    guests.Add(((string)session["access_token"], (string)ticket["ticket_id"], key));
                }
                var sessions = new SolvedexOnlineServiceClient.ResolvedSession[2];
                var clock = Stopwatch.StartNew();
                while (sessions.Any(s => s == null) && clock.Elapsed.TotalSeconds < 60)
                {
                    for (int index = 0; index < 2; index++)
                    {
                        JObject ticket = Call(http, backend, "GET", "/queue/casual/" + guests[index].Ticket, guests[index].Token, null);
                        if ((string)ticket["status"] == "ready_check" && ticket["ready_check"]["my_response"].Type == JTokenType.Null)
                            Call(http, backend, "POST", "/queue/casual/" + guests[index].Ticket + "/ready", guests[index].Token,
                                new JObject { ["response"] = "accept", ["candidate_id"] = ticket["ready_check"]["candidate_id"] });
                        if ((string)ticket["status"] == "matched")
                            Assert.True(SolvedexOnlineServiceClient.TryParseSessionServie(ticket["match"].ToString(), out sessions[index]));
                    }
                    Thread.Sleep(200);
                }
                Assert.All(sessions, Assert.NotNull);
                Assert.Equal(sessions[0].Port, sessions[1].Port);

                var lobbies = new InteractiveLobbyClient[3];
                for (int index = 0; index < 2; index++)
                {
                    hosts.Add(new GameObject("Lobby" + index));
                    lobbies[index] = hosts[index].AddComponent<InteractiveLobbyClient>();
                    Assert.True(lobbies[index].Begin(sessions[index].Host, sessions[index].Port, TransportKind.Udp,
                        sessions[index].JoinTicket, guests[index].Key, sessions[index].ServerIdentity, maximumCastIndex, fingerprint));
                }
                // A ticket the stand-in signed for another match, bound to this client's own key.
                var stranger = JoinEphemeralKey.Create();
                string otherMatch = backend.MintJoinTicket("mth_" + new string('0', 32), "solvedex_" + new string('1', 32),
                    stranger.ExportPublicKeySpki(), "Eve", DateTime.UtcNow);
                hosts.Add(new GameObject("Lobby2"));
                lobbies[2] = hosts[2].AddComponent<InteractiveLobbyClient>();
                Assert.True(lobbies[2].Begin(sessions[0].Host, sessions[0].Port, TransportKind.Udp, otherMatch, stranger,
                    sessions[0].ServerIdentity, maximumCastIndex, fingerprint));
                while ((lobbies[0].LocalSlot < 0 || lobbies[1].LocalSlot < 0 || lobbies[2].FailureReason == null)
                       && lobbies.All(l => l.AdmissionRefusal == JoinAdmissionReason.None || l == lobbies[2])
                       && clock.Elapsed.TotalSeconds < 90)
                {
                    PlayerLoopDriver.RunFrame();
                    Thread.Sleep(5);
                }
                Assert.Equal(JoinAdmissionReason.None, lobbies[0].AdmissionRefusal);
                Assert.Equal(JoinAdmissionReason.None, lobbies[1].AdmissionRefusal);
                Assert.Equal(new[] { 0, 1 }, lobbies.Take(2).Select(l => l.LocalSlot).OrderBy(s => s).ToArray());
                Assert.Equal(JoinAdmissionReason.TicketMatchMismatch, lobbies[2].AdmissionRefusal);
            }
            finally
            {
                foreach (GameObject host in hosts) UnityEngine.Object.DestroyImmediate(host);
                backend.StopAllServers();
                backend.Dispose();
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, savedStore);
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", savedData);
                HostServerTests.ResetContent(false);
                UnityEngine.AddressableAssets.Addressables.ClearResourceLocators();
                try { Directory.Delete(temp, true); } catch (IOException) { }
            }
        }

        static JObject Call(HttpClient http, SolvedexBackend.Backend backend, string method, string route, string token, JObject body)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), backend.Address + route);
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            if (body != null) request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            HttpResponseMessage response = http.Send(request);
            string text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, method + " " + route + " " + (int)response.StatusCode + " " + text);
            return JObject.Parse(text);
        }
    }
}
