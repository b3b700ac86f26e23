using Unity.Collections;
using Unity.Networking.Transport;

/// <summary>
/// Queue d'une commande : les fronts causaux (dash, attaque, lancer) que la commande porte en plus
/// de ses trames. Un octet de compte, puis par front son tick (uint), ses quatre axes et ses
/// boutons, puis le tick de la commande (uint) qui lie la queue à sa commande. Les fronts vont en
/// ordre strict de tick et aucun n'est après le tick de la commande.
/// </summary>
public static class PlayableOnlineCausalEdgeProtocol
{
    /// <summary>Octets de queue toujours présents : le compte des fronts.</summary>
    public const int OptionalTailBytes = sizeof(byte);
    public const int EdgeBytes = sizeof(uint) + 4 * sizeof(sbyte) + sizeof(byte);
    /// <summary>Au plus un front par tick de l'anneau d'input.</summary>
    public const int MaximumEdgesPerCommand = 64;
    public const byte CausalButtonsMask = 7;

    public static void Write(ref DataStreamWriter writer, PlayableOnlineCausalEdgeRecord[] edges, int count, uint clientTick)
    {
        if (count < 0 || count > MaximumEdgesPerCommand || (count > 0 && (edges == null || edges.Length < count)))
            throw new System.ArgumentOutOfRangeException(nameof(count));
        writer.WriteByte((byte)count);
        uint previous = 0u;
        for (int i = 0; i < count; i++)
        {
            if (!IsValidAtCommand(in edges[i], clientTick, previous))
                throw new System.ArgumentException("causal-edge-invalid index=" + i, nameof(edges));
            previous = edges[i].Tick;
            writer.WriteUInt(edges[i].Tick);
            writer.WriteByte(unchecked((byte)edges[i].MoveX));
            writer.WriteByte(unchecked((byte)edges[i].MoveY));
            writer.WriteByte(unchecked((byte)edges[i].AimX));
            writer.WriteByte(unchecked((byte)edges[i].AimY));
            writer.WriteByte(edges[i].Buttons);
        }
        writer.WriteUInt(clientTick);
    }

    /// <summary>
    /// Lit la queue dans scratch. Faux si le compte dépasse la borne ou l'espace, si un octet
    /// manque, si un front n'est pas valide pour la commande ou si le tick final n'est pas le sien.
    /// </summary>
    public static bool TryRead(ref DataStreamReader reader, uint clientTick, PlayableOnlineCausalEdgeRecord[] scratch, out int count)
    {
        count = 0;
        if (reader.Length - reader.GetBytesRead() < OptionalTailBytes) return false;
        int declared = reader.ReadByte();
        if (declared > MaximumEdgesPerCommand || (declared > 0 && (scratch == null || scratch.Length < declared)))
            return false;
        if (reader.Length - reader.GetBytesRead() < declared * EdgeBytes + sizeof(uint)) return false;
        uint previous = 0u;
        for (int i = 0; i < declared; i++)
        {
            PlayableOnlineCausalEdgeRecord edge = new PlayableOnlineCausalEdgeRecord
            {
                Tick = reader.ReadUInt(),
                MoveX = unchecked((sbyte)reader.ReadByte()),
                MoveY = unchecked((sbyte)reader.ReadByte()),
                AimX = unchecked((sbyte)reader.ReadByte()),
                AimY = unchecked((sbyte)reader.ReadByte()),
                Buttons = reader.ReadByte()
            };
            if (reader.HasFailedReads || !IsValidAtCommand(in edge, clientTick, previous))
                return false;
            scratch[i] = edge;
            previous = edge.Tick;
        }
        if (reader.ReadUInt() != clientTick || reader.HasFailedReads) return false;
        count = declared;
        return true;
    }

    /// <summary>
    /// Un front porte au moins un bouton causal, un tick non nul au plus au tick de la commande et
    /// dans sa fenêtre, et strictement après le front précédent (0 : aucun).
    /// </summary>
    public static bool IsValidAtCommand(in PlayableOnlineCausalEdgeRecord edge, uint commandTick, uint previousEdgeTick)
    {
        if (edge.Tick == 0u || (edge.Buttons & CausalButtonsMask) == 0)
            return false;
        if (IsStrictlyAfter(edge.Tick, commandTick))
            return false;
        if (unchecked(commandTick - edge.Tick) >= (uint)MaximumEdgesPerCommand)
            return false;
        return previousEdgeTick == 0u || IsStrictlyAfter(edge.Tick, previousEdgeTick);
    }

    /// <summary>Comparaison sûre au repli des ticks (écart inférieur à 2^31).</summary>
    public static bool IsStrictlyAfter(uint tick, uint reference)
    {
        return unchecked((int)(tick - reference)) > 0;
    }
}
