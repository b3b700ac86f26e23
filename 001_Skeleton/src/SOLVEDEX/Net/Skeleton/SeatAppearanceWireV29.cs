using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codec v29 des récompenses d'un siège, en deux parties liées à la révision de son
    /// apparence. Visibles (27) : siège, révision, les douze clés visibles, le drapeau du disque
    /// connu et le nom signé. Roue (28) : siège, révision et les huit clés d'emote. Chaînes et
    /// bornes comme le codec v27.
    /// </summary>
    public static class SeatAppearanceWireV29
    {
        public const byte VisiblesMessageType = 27;
        public const byte RoueMessageType = 28;

        public static bool TryEncodePartPayload(
            PartieDesRecompensesV29 partie,
            int seat,
            uint revision,
            SeatRewardsV29 recompenses,
            string nomSigne,
            out byte[] payload,
            out string refus)
        {
            payload = null;
            refus = null;
            if (recompenses == null)
            {
                refus = "rewards-null";
                return false;
            }
            if (seat < 0 || seat >= SeatAppearanceWireV27.MaximumSeats)
            {
                refus = "rewards-seat-invalid";
                return false;
            }
            SeatAppearanceWireV27.Tampon tampon = new SeatAppearanceWireV27.Tampon();
            tampon.Octet((byte)seat);
            tampon.Uint(revision);
            if (partie == PartieDesRecompensesV29.Visibles)
            {
                if (!tampon.Chaine(recompenses.Icone, "icon", ref refus)
                    || !tampon.Chaine(recompenses.Cadre, "frame", ref refus)
                    || !tampon.Chaine(recompenses.Banniere, "banner", ref refus)
                    || !tampon.Chaine(recompenses.Titre, "title", ref refus)
                    || !tampon.Chaine(recompenses.Medaille, "medal", ref refus)
                    || !tampon.Chaine(recompenses.Palette, "palette", ref refus)
                    || !tampon.Chaine(recompenses.Faceplate, "faceplate", ref refus)
                    || !tampon.Chaine(recompenses.Aura, "aura", ref refus)
                    || !tampon.Chaine(recompenses.TraineeDeDash, "dash_trail", ref refus)
                    || !tampon.Chaine(recompenses.EffetDApparition, "spawn_effect", ref refus)
                    || !tampon.Chaine(recompenses.EffetDeVictoire, "victory_effect", ref refus)
                    || !tampon.Chaine(recompenses.SkinDeDisque, "disc_skin", ref refus))
                {
                    return false;
                }
                tampon.Octet(recompenses.DisqueConnu ? (byte)1 : (byte)0);
                if (!tampon.Chaine(nomSigne, "signed_name", ref refus))
                {
                    return false;
                }
            }
            else if (partie == PartieDesRecompensesV29.Roue)
            {
                for (int i = 0; i < SeatRewardsV29.EmplacementsDeRoue; i++)
                {
                    if (!tampon.Chaine(recompenses.Emote(i), "emote", ref refus))
                    {
                        return false;
                    }
                }
            }
            else
            {
                refus = "rewards-part-unknown";
                return false;
            }
            if (1 + tampon.Longueur > SeatAppearanceWireV27.MaximumMessageBytes)
            {
                refus = "rewards-too-large";
                return false;
            }
            payload = tampon.Octets();
            return true;
        }

        public static bool TryWritePart(
            ref DataStreamWriter writer,
            byte messageType,
            PartieDesRecompensesV29 partie,
            int seat,
            uint revision,
            SeatRewardsV29 recompenses,
            string nomSigne,
            out int octets,
            out string refus)
        {
            octets = 0;
            if (!TryEncodePartPayload(partie, seat, revision, recompenses, nomSigne, out byte[] payload, out refus))
            {
                return false;
            }
            if (!SeatAppearanceWireV27.EcrireLeMessage(ref writer, messageType, payload))
            {
                refus = "writer-overflow";
                return false;
            }
            octets = 1 + payload.Length;
            return true;
        }
    }
}
