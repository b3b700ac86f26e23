/*
 * Relays UDP datagrams on the loopback interface between clients and one server port, so a test
 * can watch, drop, rewrite or inject traffic. Pomper must be called repeatedly, and nothing in it
 * blocks. Each call first drains the client-facing socket upstream, then each mapping's outbound
 * sockets downstream, then the extra sender sockets. Each client source endpoint gets its own
 * outbound socket. ChangerDePortDeSortie can swap that socket for a fresh port and keep the
 * previous one for RevenirSurLAncienne or InjecterDepuisLAncienne. One shared receive buffer
 * serves every socket, so each datagram is copied out before the next receive overwrites it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SOLVEDEX.Net.Skeleton.Dtls
{
    public sealed class RelaisUdp : IDisposable
    {
        /// <summary>
        /// This control code is passed to IOControl in NouvellePrise, and a platform that rejects
        /// it is tolerated there.
        /// </summary>
        private const int SioUdpConnReset = unchecked((int)0x9800000C);
        /// <summary>
        /// Size of the shared receive buffer, and so the most one receive can return.
        /// </summary>
        private const int TailleMaximale = 2048;

        /// <summary>
        /// Clients send only to this socket, and every relayed or injected reply leaves from it, so
        /// clients see all replies coming from Port.
        /// </summary>
        private readonly Socket coteClient;
        private readonly IPEndPoint serveur;

        /// <summary>
        /// Holds one entry per distinct client source endpoint. An entry is created on first sight
        /// in Trouver and removed only by Dispose. Index 0 is the first client seen, which
        /// PortDeSortie and the injection methods default to.
        /// </summary>
        private readonly List<Correspondance> correspondances = new List<Correspondance>();

        // Un par attaquant hostile, pour faire arriver plusieurs tramages à la fois sans que leurs
        // réponses cassent les correspondances réservées aux joueurs légitimes.
        private readonly List<Socket> attaquants = new List<Socket>();
        /// <summary>
        /// Replies received by each extra sender socket, keyed by that socket's local port. They
        /// are counted and captured but never forwarded.
        /// </summary>
        private readonly Dictionary<int, int> recusParAttaquant = new Dictionary<int, int>();

        /// <summary>
        /// Started at construction, so every InstantMs is the number of milliseconds since the
        /// relay was built.
        /// </summary>
        private readonly Stopwatch horloge = Stopwatch.StartNew();

        private readonly byte[] tampon = new byte[TailleMaximale];

        /// <summary>
        /// Records every outbound port ever handed out, including closed ones, so an OS-chosen port
        /// is never reused.
        /// </summary>
        private readonly HashSet<int> portsDeSortieDejaServis = new HashSet<int>();

        /// <summary>
        /// Filled only while Capturer is true, and never cleared by the relay, not even by Dispose.
        /// </summary>
        public readonly List<Datagramme> Captures = new List<Datagramme>();
        public bool Capturer;
        /// <summary>
        /// These flags drop all forwarded traffic in one direction. Dropped datagrams are still
        /// received, captured and counted in the Jetes counters.
        /// </summary>
        public bool CouperMontant;
        public bool CouperDescendant;

        /// <summary>
        /// Decides whether datagrams arriving on a mapping's kept old socket still reach the
        /// client. When it is false, they are read and counted as dropped.
        /// </summary>
        public bool AncienneLivreEncore;

        // Reçoit chaque datagramme avant qu'il parte : ce qu'il renvoie remplace les octets envoyés ; null le jette.
        // Non posé, le relais se comporte exactement comme avant.
        public Func<Datagramme, byte[]> Reecriture;

        /// <summary>
        /// Only relayed datagrams change these four counters: injected sends and replies to extra
        /// senders do not.
        /// </summary>
        public long MontantsTransmis { get; private set; }
        public long DescendantsTransmis { get; private set; }
        public long MontantsJetes { get; private set; }
        public long DescendantsJetes { get; private set; }

        public RelaisUdp(ushort portDuServeur)
        {
            serveur = new IPEndPoint(IPAddress.Loopback, portDuServeur);
            // Port 0 lets the OS choose the port, which is then read back through Port.
            coteClient = NouvellePrise(0);
        }

        public ushort Port => checked((ushort)((IPEndPoint)coteClient.LocalEndPoint).Port);

        /// <summary>
        /// The current outbound port of the first mapping, or 0 until some client has sent.
        /// </summary>
        public int PortDeSortie =>
            correspondances.Count == 0 ? 0 : ((IPEndPoint)correspondances[0].VersServeur.LocalEndPoint).Port;

        public int NombreDeCorrespondances => correspondances.Count;

        public double MaintenantMs => horloge.Elapsed.TotalMilliseconds;

        // Renvoie le nombre de datagrammes reçus.
        public int Pomper()
        {
            int transmis = 0;
            EndPoint origine = new IPEndPoint(IPAddress.Any, 0);

            // Upstream: each client datagram leaves through the outbound socket of the mapping for
            // its source, so the server sees a distinct source port per client.
            while (Disponible(coteClient))
            {
                // A receive error stops draining this socket for this call only, and the rest of
                // the pump still runs.
                if (!Recevoir(coteClient, ref origine, out int lus)) break;

                // The return value counts datagrams received, whether they were forwarded, dropped
                // or rewritten to null.
                transmis++;
                Correspondance correspondance = Trouver((IPEndPoint)origine);
                Transmettre(correspondance.VersServeur, serveur, Sens.VersServeur, lus,
                            ((IPEndPoint)correspondance.VersServeur.LocalEndPoint).Port, CouperMontant);
            }

            // Downstream: replies on the current socket are delivered, while replies on a kept old
            // socket follow AncienneLivreEncore. CouperDescendant overrides both.
            for (int i = 0; i < correspondances.Count; i++)
            {
                Correspondance correspondance = correspondances[i];
                transmis += DrainerDescendant(correspondance, correspondance.VersServeur, livrer: true);

                if (correspondance.Ancienne != null)
                    transmis += DrainerDescendant(correspondance, correspondance.Ancienne, AncienneLivreEncore);
            }

            // Replies to extra sender sockets are tallied per port and captured as injected
            // client-bound traffic, but sent nowhere.
            for (int i = 0; i < attaquants.Count; i++)
            {
                Socket attaquant = attaquants[i];
                while (Disponible(attaquant))
                {
                    if (!Recevoir(attaquant, ref origine, out int lus)) break;

                    transmis++;
                    int port = ((IPEndPoint)attaquant.LocalEndPoint).Port;
                    recusParAttaquant.TryGetValue(port, out int precedent);
                    recusParAttaquant[port] = precedent + 1;
                    Enregistrer(Sens.VersClient, lus, port, injecte: true);
                }
            }

            return transmis;
        }

        /// <summary>
        /// Each mapping keeps at most one old socket, so an older kept socket is closed first. With
        /// garderLAncienne the current socket becomes the kept one; otherwise it is closed. A
        /// nonzero portVoulu binds that exact port. With no mappings nothing happens.
        /// </summary>
        public void ChangerDePortDeSortie(int portVoulu = 0, bool garderLAncienne = false)
        {
            for (int i = 0; i < correspondances.Count; i++)
            {
                Correspondance correspondance = correspondances[i];

                if (correspondance.Ancienne != null)
                {
                    Fermer(correspondance.Ancienne);
                    correspondance.Ancienne = null;
                }

                Socket ancienne = correspondance.VersServeur;
                if (garderLAncienne) correspondance.Ancienne = ancienne;
                else Fermer(ancienne);

                correspondance.VersServeur = NouvellePriseDeSortie(portVoulu);
            }
        }

        /// <summary>
        /// Swaps the current and kept sockets of every mapping, so calling it twice restores the
        /// original pairing. A mapping without a kept socket throws, and mappings earlier in the
        /// list stay swapped.
        /// </summary>
        public void RevenirSurLAncienne()
        {
            for (int i = 0; i < correspondances.Count; i++)
            {
                Correspondance correspondance = correspondances[i];
                if (correspondance.Ancienne == null)
                    throw new InvalidOperationException("relais-udp : aucune ancienne prise gardee");

                Socket actuelle = correspondance.VersServeur;
                correspondance.VersServeur = correspondance.Ancienne;
                correspondance.Ancienne = actuelle;
            }
        }

        // Parle au nom de la victime par sa prise de sortie.
        public void InjecterDepuisLaVictime(byte[] octets, int correspondance = 0)
        {
            // Sent from the mapping's current outbound socket, so the server sees it coming from
            // that client's port. It bypasses CouperMontant, Reecriture and the counters, and send
            // errors are not caught.
            Socket prise = correspondances[correspondance].VersServeur;
            prise.SendTo(octets, serveur);
            Enregistrer(Sens.VersServeur, octets, ((IPEndPoint)prise.LocalEndPoint).Port, injecte: true);
        }

        public int InjecterDepuisLAncienne(byte[] octets, int correspondance = 0)
        {
            // Works like InjecterDepuisLaVictime but through the kept old socket. The returned
            // port lets the caller match server replies in Captures.
            Socket prise = correspondances[correspondance].Ancienne;
            if (prise == null) throw new InvalidOperationException("relais-udp : aucune ancienne prise gardee");

            prise.SendTo(octets, serveur);
            int port = ((IPEndPoint)prise.LocalEndPoint).Port;
            Enregistrer(Sens.VersServeur, octets, port, injecte: true);
            return port;
        }

        public void InjecterVersLeClient(byte[] octets, int correspondance = 0)
        {
            // Leaves from the client-facing socket, so the client sees it coming from the relay
            // like any relayed reply.
            coteClient.SendTo(octets, correspondances[correspondance].Client);
            Enregistrer(Sens.VersClient, octets, Port, injecte: true);
        }

        // Chaque attaque part de sa propre prise, isolée.
        // Ses réponses lui reviennent, comptées à part.
        public Socket NouvelAttaquant()
        {
            // Each call binds a new socket on a port the OS chooses. Pomper drains all such
            // sockets, and Dispose closes them.
            Socket prise = NouvellePrise(0);
            attaquants.Add(prise);
            return prise;
        }

        public void EnvoyerDepuis(Socket attaquant, byte[] octets)
        {
            attaquant.SendTo(octets, serveur);
            Enregistrer(Sens.VersServeur, octets, ((IPEndPoint)attaquant.LocalEndPoint).Port, injecte: true);
        }

        public int RecusParLAttaquant(Socket attaquant)
        {
            // Returns zero for a socket that has received nothing or was not created by
            // NouvelAttaquant.
            recusParAttaquant.TryGetValue(((IPEndPoint)attaquant.LocalEndPoint).Port, out int recus);
            return recus;
        }

        /// <summary>
        /// Captures and the counters stay readable after disposal.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < correspondances.Count; i++)
            {
                Fermer(correspondances[i].VersServeur);
                Fermer(correspondances[i].Ancienne);
            }
            correspondances.Clear();

            for (int i = 0; i < attaquants.Count; i++) Fermer(attaquants[i]);
            attaquants.Clear();

            Fermer(coteClient);
        }

        /// <summary>
        /// Drains one of a mapping's sockets toward that mapping's client. With livrer false, every
        /// datagram is still received, captured and counted, but dropped.
        /// </summary>
        private int DrainerDescendant(Correspondance correspondance, Socket prise, bool livrer)
        {
            int transmis = 0;
            EndPoint origine = new IPEndPoint(IPAddress.Any, 0);

            while (Disponible(prise))
            {
                if (!Recevoir(prise, ref origine, out int lus)) break;

                transmis++;
                Transmettre(coteClient, correspondance.Client, Sens.VersClient, lus,
                            ((IPEndPoint)prise.LocalEndPoint).Port, CouperDescendant || !livrer);
            }

            return transmis;
        }

        private void Transmettre(Socket prise, IPEndPoint destination, Sens sens, int longueur,
                                 int port, bool couper)
        {
            // Copies exactly the received length out of the shared buffer, which the next receive
            // reuses.
            byte[] octets = new byte[longueur];
            Buffer.BlockCopy(tampon, 0, octets, 0, longueur);

            Datagramme datagramme = new Datagramme
            {
                Sens = sens, Octets = octets, InstantMs = MaintenantMs,
                PortDeSortie = port, Injecte = false
            };
            // Captured before rewriting, so the capture records the datagram as received, even if
            // it is then dropped.
            if (Capturer) Captures.Add(datagramme);

            // A cut datagram never reaches Reecriture, and a rewrite that returns null drops the
            // datagram and counts it as dropped.
            if (!couper && Reecriture != null) octets = Reecriture(datagramme);

            if (couper || octets == null)
            {
                if (sens == Sens.VersServeur) MontantsJetes++;
                else DescendantsJetes++;
                return;
            }

            // Send failures are swallowed, and the datagram still counts as transmitted.
            try
            {
                prise.SendTo(octets, destination);
            }
            catch (SocketException)
            {
                // L'autre côté a peut-être refermé.
            }
            catch (ObjectDisposedException)
            {
            }

            if (sens == Sens.VersServeur) MontantsTransmis++;
            else DescendantsTransmis++;
        }

        /// <summary>
        /// Reads the shared buffer, so it must run before the next receive.
        /// </summary>
        private void Enregistrer(Sens sens, int longueur, int port, bool injecte)
        {
            byte[] octets = new byte[longueur];
            Buffer.BlockCopy(tampon, 0, octets, 0, longueur);
            Enregistrer(sens, octets, port, injecte);
        }

        private void Enregistrer(Sens sens, byte[] octets, int port, bool injecte)
        {
            // Clones the bytes, so a caller that later reuses its array cannot change what was
            // captured.
            if (!Capturer) return;

            Captures.Add(new Datagramme
            {
                Sens = sens, Octets = (byte[])octets.Clone(), InstantMs = MaintenantMs,
                PortDeSortie = port, Injecte = injecte
            });
        }

        // Un client rejouant avec le même port source garde la même correspondance.
        private Correspondance Trouver(IPEndPoint client)
        {
            // Linear search by address and port. A client sending from a new source port gets a
            // new mapping and a new outbound socket.
            for (int i = 0; i < correspondances.Count; i++)
            {
                if (correspondances[i].Client.Equals(client)) return correspondances[i];
            }

            // Copies the endpoint, so the stored key does not share the object the receive loop
            // passes by reference.
            Correspondance nouvelle = new Correspondance
            {
                Client = new IPEndPoint(client.Address, client.Port),
                VersServeur = NouvellePriseDeSortie(0),
            };
            correspondances.Add(nouvelle);
            return nouvelle;
        }

        private bool Recevoir(Socket prise, ref EndPoint origine, out int lus)
        {
            // lus stays 0 on failure, and callers stop draining when this returns false.
            lus = 0;

            try
            {
                lus = prise.ReceiveFrom(tampon, 0, tampon.Length, SocketFlags.None, ref origine);
                return true;
            }
            catch (SocketException)
            {
                // ConnReset ou WouldBlock.
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        private static bool Disponible(Socket prise)
        {
            try
            {
                // A null, closed or failing socket reports nothing to read instead of throwing.
                return prise != null && prise.Available > 0;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private Socket NouvellePriseDeSortie(int portVoulu)
        {
            // An explicit port is bound as given, even one already served, and then recorded. A
            // port in use makes Bind throw.
            if (portVoulu != 0)
            {
                Socket voulue = NouvellePrise(portVoulu);
            portsDeSortieDejaServis.Add(portVoulu);
                return voulue;
            }

            // L'OS choisit ; on réessaie jusqu'à un port source jamais encore servi.
            List<Socket> mises = new List<Socket>();
            try
            {
                // Rejected candidates stay bound until the finally, so the OS cannot hand the same
                // port back on the next try. The returned socket is never added to mises, so it
                // stays open. After 64 rejections the method throws.
                for (int essai = 0; essai < 64; essai++)
                {
                    Socket candidate = NouvellePrise(0);
                    int port = ((IPEndPoint)candidate.LocalEndPoint).Port;
                    if (portsDeSortieDejaServis.Add(port)) return candidate;

                    mises.Add(candidate);
                }

                throw new InvalidOperationException("relais-udp : aucun port de sortie neuf en 64 essais");
            }
            finally
            {
                for (int i = 0; i < mises.Count; i++) Fermer(mises[i]);
            }
        }

        private static Socket NouvellePrise(int port)
        {
            Socket prise = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // Non-blocking, so a pump never waits, and the 4 MiB buffers let datagrams queue
                // between pumps.
                prise.Blocking = false;
                prise.ReceiveBufferSize = 4 * 1024 * 1024;
                prise.SendBufferSize = 4 * 1024 * 1024;
                try
                {
                    // A failure of this control call is ignored, while a failure in any other
                    // setup step is rethrown.
                    prise.IOControl(SioUdpConnReset, new byte[4], null);
                }
                catch (Exception)
                {
                    // Le relais tient aussi sur les plateformes qui ne l'exposent pas.
                }
                // Bound to loopback only, so only this machine can reach the relay.
                prise.Bind(new IPEndPoint(IPAddress.Loopback, port));
                return prise;
            }
            catch
            {
                // Disposes the half-built socket before rethrowing, so a failed setup leaves no
                // socket open.
                prise.Dispose();
                throw;
            }
        }

        private static void Fermer(Socket prise)
        {
            if (prise == null) return;
            try
            {
                prise.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A class rather than a struct, so loops that copy an entry into a local and set
        /// VersServeur or Ancienne change the stored mapping.
        /// </summary>
        private sealed class Correspondance
        {
            public IPEndPoint Client;
            public Socket VersServeur;
            /// <summary>
            /// The previous outbound socket kept by ChangerDePortDeSortie or RevenirSurLAncienne,
            /// or null.
            /// </summary>
            public Socket Ancienne;
        }

        public enum Sens : byte { VersServeur = 0, VersClient = 1 }

        public struct Datagramme
        {
            public Sens Sens;
            public byte[] Octets;
            public double InstantMs;
            /// <summary>
            /// The relay-side local port the datagram went through. This is the outbound socket for
            /// relayed traffic, Port for injections toward the client, and the sender socket for
            /// extra senders.
            /// </summary>
            public int PortDeSortie;
            public bool Injecte;
        }
    }
}
