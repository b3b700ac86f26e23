using System;
using System.Text;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codec v29 des emotes. Demande (100, client vers serveur) : l'emplacement de roue, un octet.
    /// Diffusion (101, serveur vers tous) : siège, tick serveur (uint big-endian), puis la clé de
    /// l'emote en UTF-8 précédée de sa longueur, 64 octets au plus. Les encodeurs rendent le
    /// message entier, type compris ; les décodeurs lisent ce qui suit le type.
    /// </summary>
    public static class EmoteWireV29
    {
        public const byte DemandeMessageType = 100;
        public const byte DiffusionMessageType = 101;
        public const int LongueurMaximaleDeCle = 64;
        public const int SiegesMaximum = 6;

        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>Lit tout le reste du message ; faux s'il est vide ou dépasse le maximum.</summary>
        public static bool TryLireLeReste(ref DataStreamReader reader, int maximum, ref byte[] octets)
        {
            int reste = reader.Length - reader.GetBytesRead();
            if (reste <= 0 || reste > maximum)
            {
                return false;
            }
            octets = new byte[reste];
            for (int i = 0; i < reste; i++)
            {
                octets[i] = reader.ReadByte();
            }
            return true;
        }

        /// <summary>La demande de l'emplacement donné, ou null hors de la roue.</summary>
        public static byte[] EncoderLaDemande(int indexDeRoue)
        {
            if (indexDeRoue < 0 || indexDeRoue >= SeatRewardsV29.EmplacementsDeRoue)
            {
                return null;
            }
            return new byte[] { DemandeMessageType, (byte)indexDeRoue };
        }

        public static bool TryDecodeRequestPayload(
            byte[] octets, int debut, int longueur, out int indexDeRoue, out string refus)
        {
            indexDeRoue = -1;
            refus = null;
            if (octets == null || longueur != 1 || debut < 0 || debut + longueur > octets.Length)
            {
                refus = "emote-request-length";
                return false;
            }
            int index = octets[debut];
            if (index >= SeatRewardsV29.EmplacementsDeRoue)
            {
                refus = "emote-request-index";
                return false;
            }
            indexDeRoue = index;
            return true;
        }

        /// <summary>La diffusion d'une emote jouée, ou null avec la raison.</summary>
        public static byte[] EncoderLaDiffusion(int siege, uint tick, string clePublique, ref string refus)
        {
            if (siege < 0 || siege >= SiegesMaximum)
            {
                refus = "emote-played-seat";
                return null;
            }
            byte[] cle;
            try
            {
                cle = string.IsNullOrEmpty(clePublique) ? new byte[0] : StrictUtf8.GetBytes(clePublique);
            }
            catch (ArgumentException)
            {
                refus = "emote-played-key-not-utf8";
                return null;
            }
            if (cle.Length == 0 || cle.Length > LongueurMaximaleDeCle)
            {
                refus = "emote-played-key-length";
                return null;
            }
            byte[] message = new byte[7 + cle.Length];
            message[0] = DiffusionMessageType;
            message[1] = (byte)siege;
            message[2] = (byte)(tick >> 24);
            message[3] = (byte)(tick >> 16);
            message[4] = (byte)(tick >> 8);
            message[5] = (byte)tick;
            message[6] = (byte)cle.Length;
            Buffer.BlockCopy(cle, 0, message, 7, cle.Length);
            return message;
        }

        public static bool TryDecodePlayedPayload(
            byte[] octets,
            int debut,
            int longueur,
            int nombreDeSieges,
            out int siege,
            out uint tick,
            out string clePublique,
            out string refus)
        {
            siege = -1;
            tick = 0;
            clePublique = null;
            refus = null;
            if (octets == null || debut < 0 || longueur < 7 || debut + longueur > octets.Length)
            {
                refus = "emote-played-length";
                return false;
            }
            int lu = octets[debut];
            if (lu >= nombreDeSieges || lu >= SiegesMaximum)
            {
                refus = "emote-played-seat";
                return false;
            }
            int taille = octets[debut + 5];
            if (taille == 0 || taille > LongueurMaximaleDeCle || taille != longueur - 6)
            {
                refus = "emote-played-key-length";
                return false;
            }
            try
            {
                clePublique = StrictUtf8.GetString(octets, debut + 6, taille);
            }
            catch (ArgumentException)
            {
                clePublique = null;
                refus = "emote-played-key-not-utf8";
                return false;
            }
            siege = lu;
            tick = (uint)octets[debut + 1] << 24 | (uint)octets[debut + 2] << 16
                | (uint)octets[debut + 3] << 8 | octets[debut + 4];
            return true;
        }
    }
}
