using System;
using System.Globalization;
using System.Text;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codec v27 de l'apparence d'un siège (message 23). Charge : siège, révision (uint gros
    /// boutiste), créature, personnage, disque, puis les trois emplacements (sorte, id, et les 32
    /// octets du SHA-256 pour une pièce générée). Une chaîne est sa longueur UTF-8 sur un octet
    /// puis ses octets ; null s'écrit vide. Le message entier tient sous le plafond applicatif.
    /// </summary>
    public static class SeatAppearanceWireV27
    {
        public const byte MessageType = 23;
        public const int MaximumSeats = 6;
        /// <summary>Type byte plus payload, within UtpDriverProfile.ApplicationPayloadCeiling (1200).</summary>
        public const int MaximumMessageBytes = 1200;

        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static bool TryEncode(SeatAppearanceV27 apparence, out byte[] payload, out string refus)
        {
            payload = null;
            refus = null;
            if (apparence == null)
            {
                refus = "appearance-null";
                return false;
            }
            if (apparence.Seat < 0 || apparence.Seat >= MaximumSeats)
            {
                refus = "appearance-seat-invalid";
                return false;
            }
            Tampon tampon = new Tampon();
            tampon.Octet((byte)apparence.Seat);
            tampon.Uint(apparence.Revision);
            if (!tampon.Chaine(apparence.CreatureSlug, "creature", ref refus)
                || !tampon.Chaine(apparence.CharacterId, "character", ref refus)
                || !tampon.Chaine(apparence.Boomerangs, "boomerangs", ref refus))
            {
                return false;
            }
            for (int i = 0; i < SeatAppearanceV27.Emplacements; i++)
            {
                SeatAppearanceSlotV27 emplacement = apparence.Emplacement(i);
                tampon.Octet((byte)emplacement.Kind);
                if (emplacement.Kind == SeatAppearanceSlotKind.None)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(emplacement.Id)
                    || !tampon.Chaine(emplacement.Id, SeatAppearanceV27.NomsDesEmplacements[i], ref refus))
                {
                    refus = refus ?? "appearance-slot-id-missing:" + SeatAppearanceV27.NomsDesEmplacements[i];
                    return false;
                }
                if (emplacement.EstGenere && !tampon.Sha256(emplacement.Sha256Hex))
                {
                    refus = "appearance-slot-sha-invalid:" + SeatAppearanceV27.NomsDesEmplacements[i];
                    return false;
                }
            }
            if (1 + tampon.Longueur > MaximumMessageBytes)
            {
                refus = "appearance-too-large";
                return false;
            }
            payload = tampon.Octets();
            return true;
        }

        /// <summary>Écrit l'octet de type puis la charge ; octets vaut la taille du message.</summary>
        public static bool TryWrite(ref DataStreamWriter writer, int messageType, SeatAppearanceV27 apparence,
            out int octets, out string refus)
        {
            octets = 0;
            if (!TryEncode(apparence, out byte[] payload, out refus))
            {
                return false;
            }
            if (!EcrireLeMessage(ref writer, messageType, payload))
            {
                refus = "writer-overflow";
                return false;
            }
            octets = 1 + payload.Length;
            return true;
        }

        /// <summary>Les douze premiers caractères d'un sceau, pour les journaux.</summary>
        public static string Abrege(string sceau)
        {
            if (string.IsNullOrEmpty(sceau))
            {
                return "(aucun)";
            }
            return sceau.Length <= 12 ? sceau : sceau.Substring(0, 12);
        }

        internal static bool EcrireLeMessage(ref DataStreamWriter writer, int messageType, byte[] payload)
        {
            if (messageType < 0 || messageType > 255)
            {
                return false;
            }
            bool ok = writer.WriteByte((byte)messageType);
            for (int i = 0; ok && i < payload.Length; i++)
            {
                ok = writer.WriteByte(payload[i]);
            }
            return ok && !writer.HasFailedWrites;
        }

        /// <summary>Tampon d'écriture des charges v27/v29.</summary>
        internal sealed class Tampon
        {
            private byte[] octets = new byte[256];

            public int Longueur { get; private set; }

            public void Octet(byte valeur)
            {
                Reserver(1);
                octets[Longueur++] = valeur;
            }

            public void Uint(uint valeur)
            {
                Octet((byte)(valeur >> 24));
                Octet((byte)(valeur >> 16));
                Octet((byte)(valeur >> 8));
                Octet((byte)valeur);
            }

            /// <summary>Faux, avec le refus, pour une chaîne de plus de 255 octets ou non UTF-8.</summary>
            public bool Chaine(string valeur, string champ, ref string refus)
            {
                byte[] utf8;
                try
                {
                    utf8 = string.IsNullOrEmpty(valeur) ? new byte[0] : StrictUtf8.GetBytes(valeur);
                }
                catch (ArgumentException)
                {
                    refus = "string-not-utf8:" + champ;
                    return false;
                }
                if (utf8.Length > 255)
                {
                    refus = "string-too-long:" + champ;
                    return false;
                }
                Octet((byte)utf8.Length);
                Reserver(utf8.Length);
                Buffer.BlockCopy(utf8, 0, octets, Longueur, utf8.Length);
                Longueur += utf8.Length;
                return true;
            }

            /// <summary>Les 32 octets d'un SHA-256 donné en 64 chiffres hexadécimaux minuscules.</summary>
            public bool Sha256(string hex)
            {
                if (hex == null || hex.Length != 64)
                {
                    return false;
                }
                byte[] brut = new byte[32];
                for (int i = 0; i < 32; i++)
                {
                    int haut = Chiffre(hex[2 * i]);
                    int bas = Chiffre(hex[2 * i + 1]);
                    if (haut < 0 || bas < 0)
                    {
                        return false;
                    }
                    brut[i] = (byte)((haut << 4) | bas);
                }
                for (int i = 0; i < 32; i++)
                {
                    Octet(brut[i]);
                }
                return true;
            }

            public byte[] Octets()
            {
                byte[] copie = new byte[Longueur];
                Buffer.BlockCopy(octets, 0, copie, 0, Longueur);
                return copie;
            }

            private static int Chiffre(char c)
            {
                if (c >= '0' && c <= '9') return c - '0';
                if (c >= 'a' && c <= 'f') return c - 'a' + 10;
                return -1;
            }

            private void Reserver(int n)
            {
                if (Longueur + n <= octets.Length)
                {
                    return;
                }
                byte[] plus = new byte[Math.Max(octets.Length * 2, Longueur + n)];
                Buffer.BlockCopy(octets, 0, plus, 0, Longueur);
                octets = plus;
            }
        }
    }
}
