using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using Unity.Collections;
using Unity.Networking.Transport;

namespace SOLVEDEX.Net.Skeleton.Dtls
{
    /// <summary>
    /// Banc de test minimal : un serveur UTP et N clients, chacun avec son propre driver.
    /// Les drivers sont pompes explicitement par l'appelant. Le serveur garde un seul driver
    /// pour toute son existence.
    /// </summary>
    public sealed class DtlsBanc : IDisposable
    {
        public UtpDriverOwner Serveur { get; private set; }
        public ushort PortServeur { get; private set; }
        /// <summary>True quand le serveur a ete ouvert avec des parametres de securite.</summary>
        readonly bool serveurSecurise;

        readonly Stopwatch horloge = Stopwatch.StartNew();
        readonly List<Pair> pairs = new List<Pair>();
        readonly List<Siege> sieges = new List<Siege>();

        /// <summary>Appele pour chaque donnee recue par le serveur.</summary>
        public Action<Siege, NetworkPipeline, DataStreamReader> SurDonneeServeur;

        public IReadOnlyList<Pair> Pairs { get { return pairs; } }
        public IReadOnlyList<Siege> Sieges { get { return sieges; } }
        public bool ServeurSecurise { get { return serveurSecurise; } }

        /// <summary>Duree de la derniere pompe serveur, en millisecondes.</summary>
        public double DernierePompeServeurMs { get; private set; }

        /// <summary>Temps en millisecondes depuis l'ouverture du banc, sur la meme horloge que
        /// les timings de pompe.</summary>
        public double MaintenantMs { get { return horloge.Elapsed.TotalMilliseconds; } }

        DtlsBanc(UtpDriverOwner serveur, ushort port, bool securise)
        {
            Serveur = serveur;
            PortServeur = port;
            serveurSecurise = securise;
        }

        /// <summary>
        /// Ouvre le serveur du banc : nu (securite null) ou securise.
        /// </summary>
        /// <param name="port">Port d'ecoute ; 0 choisit un port UDP libre.</param>
        /// <param name="toutesLesInterfaces">
        /// False (defaut) : le serveur ecoute sur <see cref="NetworkEndpoint.LoopbackIpv4"/>.
        /// True : le serveur ecoute sur <see cref="NetworkEndpoint.AnyIpv4"/>.
        /// </param>
        /// <param name="piloteDuServeurArme">
        /// True : le driver securise est cree par <c>CreateServer</c>.
        /// </param>
        public static DtlsBanc Ouvrir(UtpSecuriteDeTransport securite, ushort port = 0,
                                      bool toutesLesInterfaces = false, bool piloteDuServeurArme = false)
        {
            // A null security object opens an unsecured server; a non-null one must carry server
            // parameters.
            if (securite != null && !securite.EstServeur)
            {
                throw new ArgumentException("Le banc attend des parametres de SERVEUR.", "securite");
            }
            var pilote = securite == null
                ? UtpDriverFactory.Create(TransportKind.Udp)
                : piloteDuServeurArme
                    ? UtpDriverFactory.CreateServer(securite)
                    : UtpDriverFactory.Create(TransportKind.Udp, securite);
            // Any failure in bind or listen disposes the driver before rethrowing, so a failed
            // Ouvrir leaves nothing open.
            try
            {
                // The port chosen here is released before Bind, so another process could take it
                // in between.
                if (port == 0) { port = PortLibre(); }
                var bind = toutesLesInterfaces
                    ? NetworkEndpoint.AnyIpv4
                    : NetworkEndpoint.LoopbackIpv4;
                var adresse = bind.WithPort(port);
                int rc = pilote.Bind(adresse);
                if (rc != 0)
                {
                    throw new InvalidOperationException("dtls-banc-bind-refuse port=" + port);
                }
                rc = pilote.Listen();
                if (rc != 0) { throw new InvalidOperationException("dtls-banc-listen-refuse"); }
                return new DtlsBanc(pilote, port, securite != null);
            }
            catch
            {
                pilote.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Ouvre une connexion cliente avec son propre driver et la connecte a la cible.
        /// </summary>
        public Pair AjouterClient(UtpSecuriteDeTransport securite, NetworkEndpoint cible)
        {
            // Same rule in reverse: security parameters given to a client must not be server
            // parameters.
            if (securite != null && securite.EstServeur)
            {
                throw new ArgumentException("Un client attend des parametres de CLIENT.", "securite");
            }
            var pilote = securite == null
                ? UtpDriverFactory.Create(TransportKind.Udp)
                : UtpDriverFactory.Create(TransportKind.Udp, securite);
            var pair = new Pair { Pilote = pilote, DebutMs = MaintenantMs };
            // If Connect throws, the driver is disposed here, because the pair is not yet in the
            // list that Dispose walks.
            try
            {
                pair.Connexion = pilote.Connect(cible);
            }
            catch
            {
                pilote.Dispose();
                throw;
            }
            // The pair is only recorded once Connect has succeeded.
            pairs.Add(pair);
            return pair;
        }

        /// <summary>Raccourci : cible le loopback au port du serveur du banc.</summary>
        public Pair AjouterClient(UtpSecuriteDeTransport securite)
        {
            return AjouterClient(securite, NetworkEndpoint.LoopbackIpv4.WithPort(PortServeur));
        }

        // --- pompes ------------------------------------------------------------------------

        /// <summary>
        /// Pompe le driver serveur, range chaque nouvelle connexion dans un siege, puis vide
        /// les evenements de chaque siege encore connecte.
        ///
        /// Renvoie la duree de la pompe en ms.
        /// </summary>
        public double PomperServeur()
        {
            if (Serveur == null) { return 0; }
            double debut = MaintenantMs;
            Serveur.Pump();
            NetworkConnection acceptee;
            // Drains every pending accept before reading events, so a connection accepted in this
            // pump is read in the same pump.
            while ((acceptee = Serveur.Accept()) != default(NetworkConnection))
            {
                sieges.Add(new Siege { Connexion = acceptee });
            }
            for (int i = 0; i < sieges.Count; i++)
            {
                var siege = sieges[i];
                if (siege.Deconnecte) { continue; }
                while (true)
                {
                    NetworkPipeline pipe;
                    DataStreamReader data;
                    // Events are popped per accepted connection rather than driver-wide, so each
                    // one is charged to the right seat; a seat stops being drained once it has
                    // seen Disconnect.
                    NetworkEvent.Type type = Serveur.PopEventForConnection(siege.Connexion, out data, out pipe);
                    if (type == NetworkEvent.Type.Empty) { break; }
                    if (type == NetworkEvent.Type.Data)
                    {
                        siege.DonneesRecues++;
                        siege.OctetsRecus += data.Length;
                        if (SurDonneeServeur != null)
                        {
                            SurDonneeServeur(siege, pipe, data);
                        }
                    }
                    else if (type == NetworkEvent.Type.Disconnect)
                    {
                        siege.Deconnecte = true;
                        // A Disconnect event may carry an empty payload; the reason then defaults
                        // to 0, which RaisonLisible reports as "Default".
                        siege.Raison = data.Length > 0 ? data.ReadByte() : (byte)0;
                        break;
                    }
                }
            }
            DernierePompeServeurMs = MaintenantMs - debut;
            return DernierePompeServeurMs;
        }

        /// <summary>Pompe TOUS les drivers clients (un par pair) et renvoie la duree en ms.</summary>
        public double PomperClients()
        {
            double debut = MaintenantMs;
            for (int i = 0; i < pairs.Count; i++)
            {
                PomperClient(pairs[i]);
            }
            return MaintenantMs - debut;
        }

        /// <summary>Pompe le driver d'un pair et vide ses evenements.</summary>
        public void PomperClient(Pair pair)
        {
            // A client closed with FermerClient has no driver and is skipped; its counters and
            // state remain readable.
            if (pair.Pilote == null || pair.Deconnecte) { return; }
            pair.Pilote.Pump();
            while (true)
            {
                NetworkPipeline pipe;
                DataStreamReader data;
                NetworkEvent.Type type = pair.Pilote.PopEventForConnection(pair.Connexion, out data, out pipe);
                if (type == NetworkEvent.Type.Empty) { break; }
                if (type == NetworkEvent.Type.Connect)
                {
                    pair.Connecte = true;
                    // Handshake time runs from the moment AjouterClient recorded DebutMs, so it
                    // includes the time before the first pump.
                    pair.MsPoignee = MaintenantMs - pair.DebutMs;
                }
                else if (type == NetworkEvent.Type.Data)
                {
                    pair.DonneesRecues++;
                    pair.OctetsRecus += data.Length;
                    if (pair.SurDonnee != null) { pair.SurDonnee(pipe, data); }
                }
                else if (type == NetworkEvent.Type.Disconnect)
                {
                    pair.Deconnecte = true;
                    pair.Raison = data.Length > 0 ? data.ReadByte() : (byte)0;
                    break;
                }
            }
        }

        /// <summary>
        /// Pompe les deux cotes jusqu'a ce que le client soit connecte, deconnecte, ou que le
        /// delai expire. Retourne True si la connexion est etablie.
        /// </summary>
        public bool AttendreConnexion(Pair pair, double delaiMs, RelaisUdp relais = null)
        {
            double echeance = MaintenantMs + delaiMs;
            while (!pair.Connecte && !pair.Deconnecte && MaintenantMs < echeance)
            {
                // Server pump time spent while this pair is still handshaking is accumulated here,
                // separate from the client's own handshake time in MsPoignee.
                pair.MsPompeServeurPendantPoignee += PomperServeur();
                // The relay is pumped between the two sides in both directions, so a datagram can
                // cross it within one turn instead of waiting for the next loop.
                if (relais != null) { relais.Pomper(); }
                PomperClient(pair);
                if (relais != null) { relais.Pomper(); }
                // The 1 ms sleep keeps the loop from spinning a core; the deadline is therefore
                // checked at about 1 ms resolution or worse.
                Thread.Sleep(1);
            }
            return pair.Connecte;
        }

        /// <summary>Pompe les deux cotes pendant une duree fixe (utile pour laisser un harnais
        /// ou une session s'executer avant de verifier des invariants).</summary>
        public void PomperPendant(double dureeMs, RelaisUdp relais = null, Action chaqueTour = null)
        {
            double echeance = MaintenantMs + dureeMs;
            while (MaintenantMs < echeance)
            {
                PomperServeur();
                if (relais != null) { relais.Pomper(); }
                PomperClients();
                if (relais != null) { relais.Pomper(); }
                if (chaqueTour != null) { chaqueTour(); }
                Thread.Sleep(1);
            }
        }

        /// <summary>Le dernier siege accepte par le serveur, ou null.</summary>
        public Siege DernierSiege
        {
            get { return sieges.Count == 0 ? null : sieges[sieges.Count - 1]; }
        }

        // --- envoi --------------------------------------------------------------------------

        /// <summary>Envoie un buffer arbitraire sur une connexion donnee.</summary>
        public static int Envoyer(UtpDriverOwner pilote, NetworkConnection connexion,
                                  UtpPipelineId pipeline, NativeArray<byte> octets, int longueur)
        {
            int rc;
            DataStreamWriter writer;
            switch (pipeline)
            {
                case UtpPipelineId.ControlReliable:
                    rc = pilote.BeginSendControlReliable(connexion, out writer);
                    break;
                case UtpPipelineId.CommandStream:
                    rc = pilote.BeginSendCommandStream(connexion, out writer);
                    break;
                case UtpPipelineId.SnapshotStream:
                    rc = pilote.BeginSendSnapshotStream(connexion, out writer);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("pipeline", pipeline, "pipeline non exposee");
            }
            // A non-zero code from the send begin call is passed through unchanged, and no writer
            // is used.
            if (rc != 0) { return rc; }
            // Writes only the first longueur bytes; a write that fails aborts the send so no
            // partial message stays pending, and -1 is returned.
            if (!writer.WriteBytes(octets.GetSubArray(0, longueur)))
            {
                pilote.AbortSend(writer);
                return -1;
            }
            return pilote.EndSend(writer);
        }

        /// <summary>
        /// Client drivers are disposed before the server driver; the seats hold only connection
        /// handles and are just forgotten.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < pairs.Count; i++)
            {
                var pair = pairs[i];
                if (pair.Pilote != null)
                {
                    pair.Pilote.Dispose();
                    pair.Pilote = null;
                }
            }
            pairs.Clear();
            sieges.Clear();
            if (Serveur != null)
            {
                Serveur.Dispose();
                Serveur = null;
            }
        }

        public void FermerClient(Pair pair)
        {
            if (pair.Pilote != null)
            {
                pair.Pilote.Dispose();
                pair.Pilote = null;
            }
        }

        public static string RaisonLisible(byte raison)
        {
            switch (raison)
            {
                case 0: return "Default";
                case 1: return "Timeout";
                case 2: return "MaxConnectionAttempts";
                case 3: return "ClosedByRemote";
                case 6: return "AuthenticationFailure";
                case 7: return "ProtocolError";
                default: return "raison-" + raison;
            }
        }

        /// <summary>Port UDP libre cote hote.</summary>
        public static ushort PortLibre()
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                // checked makes a port outside the ushort range throw instead of being silently
                // truncated.
                return checked((ushort)((IPEndPoint)socket.LocalEndPoint).Port);
            }
        }

        /// <summary>Centile classique (plus proche rang, ascendant).</summary>
        public static double Centile(List<double> serie, double p)
        {
            // An empty series gives NaN rather than an exception.
            if (serie.Count == 0) { return double.NaN; }
            // Sorts the caller's list in place. Example: 10 values with p=0.95 give rank
            // ceil(9.5)-1=9, the largest; p=0 gives rank -1, clamped to 0.
            serie.Sort();
            int rang = (int)Math.Ceiling(p * serie.Count) - 1;
            return serie[Math.Max(0, Math.Min(serie.Count - 1, rang))];
        }

        /// <summary>Une connexion cliente : son driver UTP propre, son etat et ses
        /// compteurs.</summary>
        public sealed class Pair
        {
            public UtpDriverOwner Pilote;
            public NetworkConnection Connexion;
            public bool Connecte;
            public bool Deconnecte;
            public byte Raison;
            public double DebutMs;
            /// <summary>Temps du handshake en ms (NaN tant que non atteint).</summary>
            public double MsPoignee = double.NaN;
            public double MsPompeServeurPendantPoignee;
            public long DonneesRecues;
            public long OctetsRecus;
            public Action<NetworkPipeline, DataStreamReader> SurDonnee;

            /// <summary>"en-cours", "connecte", "deconnecte(raison)".</summary>
            public string Etat
            {
                get
                {
                    if (Deconnecte) { return "deconnecte(" + RaisonLisible(Raison) + ")"; }
                    return Connecte ? "connecte" : "en-cours";
                }
            }
        }

        /// <summary>Une connexion telle que le serveur la voit, avec ses compteurs.</summary>
        public sealed class Siege
        {
            public NetworkConnection Connexion;
            public bool Deconnecte;
            public byte Raison;
            public long DonneesRecues;
            public long OctetsRecus;
        }
    }
}
