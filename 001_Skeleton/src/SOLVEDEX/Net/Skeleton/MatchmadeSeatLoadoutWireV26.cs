using System;
using System.Text;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Layout: type, seat, served flag, then for a served loadout seven texts (creature, hats,
    /// glasses, shoes, boomerangs, character, package digest), each a length byte and its UTF-8
    /// bytes.
    /// </summary>
    public static class MatchmadeSeatLoadoutWireV26
    {
        public const int MaximumTextBytes = 255;

        public static int MeasureBytes(MatchmadeSeatLoadoutV26 loadout)
        {
            int bytes = 3;
            if (!loadout.Servi)
            {
                return bytes;
            }
            string[] texts = TextsOf(loadout);
            for (int i = 0; i < texts.Length; i++)
            {
                bytes += 1 + Encoding.UTF8.GetByteCount(texts[i]);
            }
            return bytes;
        }

        public static bool TryWrite(
            ref DataStreamWriter writer,
            byte messageType,
            int seat,
            MatchmadeSeatLoadoutV26 loadout,
            out string refusal)
        {
            refusal = null;
            if (seat < 0 || seat >= 6)
            {
                refusal = "loadout_seat_out_of_range";
                return false;
            }
            byte[][] encoded = null;
            if (loadout.Servi)
            {
                string[] texts = TextsOf(loadout);
                encoded = new byte[texts.Length][];
                for (int i = 0; i < texts.Length; i++)
                {
                    encoded[i] = Encoding.UTF8.GetBytes(texts[i]);
                    if (encoded[i].Length > MaximumTextBytes)
                    {
                        refusal = "loadout_text_too_long:" + i;
                        return false;
                    }
                }
            }
            writer.WriteByte(messageType);
            writer.WriteByte((byte)seat);
            writer.WriteByte(loadout.Servi ? (byte)1 : (byte)0);
            if (encoded != null)
            {
                for (int i = 0; i < encoded.Length; i++)
                {
                    writer.WriteByte((byte)encoded[i].Length);
                    for (int b = 0; b < encoded[i].Length; b++)
                    {
                        writer.WriteByte(encoded[i][b]);
                    }
                }
            }
            return true;
        }

        private static string[] TextsOf(MatchmadeSeatLoadoutV26 loadout)
        {
            MatchmadeSeatLoadoutV26 n = loadout.Normalise();
            return new[] { n.CreatureSlug, n.Hats, n.Glasses, n.Shoes, n.Boomerangs, n.CharacterId, n.PackageSha256 };
        }
    }
}
