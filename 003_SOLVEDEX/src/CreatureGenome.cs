using System;
using UnityEngine;

#region Quoi
// CreatureGenome — graine déterministe, contrat du genome IA_N3 §2.3.
//
//   Layout canonique : 16 octets fixes, little-endian — VERSIONNÉ.
//     [0..7]   seed              (ulong LE)
//     [8]      chassisId
//     [9]      archetypeId
//     [10]     paletteId
//     [11]     faceKitId
//     [12]     bulk              (0..255)
//     [13]     earKind
//     [14]     tailKind
//     [15]     deathVariant
//   Un champ de plus = nouvelle version.
//
//   Struct pur : [Serializable] Equals/GetHashCode explicites.
#endregion

/// <summary>
/// Graine déterministe d'une créature IA_N3 §2.3. 16 octets fixes, little-endian, VERSIONNÉS.
/// Struct pur [Serializable] avec Equals/GetHashCode explicites.
/// </summary>
[Serializable]
public struct CreatureGenome : IEquatable<CreatureGenome>
{
    /// <summary>Version du layout canonique. Toute extension des champs = nouvelle version ici.</summary>
    public const ushort Version = 1;

    /// <summary>Taille canonique du packed wire-format (octets, little-endian).</summary>
    public const int PackedSize = 16;

    /// <summary>Graine maîtresse — d'elle dérivent tous les autres champs via SplitMix64.</summary>
    public ulong seed;
    /// <summary>
    /// The byte ids are not bounded here; consumers such as LoadChassisSpec wrap them themselves.
    /// </summary>
    public byte chassisId;
    public byte archetypeId;
    public byte paletteId;
    public byte faceKitId;
    /// <summary>
    /// Roll only produces 64..191, but a packed record may carry any byte.
    /// </summary>
    public byte bulk;            // 0..255
    public byte earKind;
    public byte tailKind;
    public byte deathVariant;

    /// <summary>
    /// Roll déterministe — champs tirés de seed via SplitMix64 (IA_N3 §2.3).
    /// Deux appels avec le même seed retournent le même genome, byte-à-byte.
    /// </summary>
    public static CreatureGenome Roll(ulong seed, int chassisCount, int archetypeCount)
    {
        SplitMix64 rng = new SplitMix64(seed);
        // Field order is part of the determinism: each Range call advances the generator, so
        // reordering or inserting a draw changes every later field for the same seed.
        return new CreatureGenome
        {
            seed        = seed,
            chassisId   = (byte)rng.Range(0, chassisCount),
            archetypeId = (byte)rng.Range(0, archetypeCount),
            paletteId   = (byte)rng.Range(0, 256),
            faceKitId   = (byte)rng.Range(0, 256),
            bulk        = (byte)rng.Range(64, 192),
            earKind     = (byte)rng.Range(0, 256),
            tailKind    = (byte)rng.Range(0, 256),
            deathVariant = 0
        };
    }

    /// <summary>Sérialisation du wire-format canonique dans <paramref name="buffer"/> à partir de <paramref name="offset"/> — 16 octets little-endian.</summary>
    public void WriteTo(byte[] buffer, int offset)
    {
        // Offset is not checked for negative values; a negative offset fails later on the index,
        // not here.
        if (buffer == null || buffer.Length < offset + PackedSize)
            throw new ArgumentException("CreatureGenome.WriteTo : buffer trop petit");

        // seed — ulong little-endian (octets 0..7)
        for (int i = 0; i < 8; i++)
            buffer[offset + i] = (byte)(seed >> (i * 8));

        buffer[offset + 8]  = chassisId;
        buffer[offset + 9]  = archetypeId;
        buffer[offset + 10] = paletteId;
        buffer[offset + 11] = faceKitId;
        buffer[offset + 12] = bulk;
        buffer[offset + 13] = earKind;
        buffer[offset + 14] = tailKind;
        buffer[offset + 15] = deathVariant;
    }

    /// <summary>Désérialisation du wire-format canonique depuis <paramref name="buffer"/> à partir de <paramref name="offset"/>.</summary>
    public static CreatureGenome ReadFrom(byte[] buffer, int offset)
    {
        if (buffer == null || buffer.Length < offset + PackedSize)
            throw new ArgumentException("CreatureGenome.ReadFrom : buffer trop petit");

        // Starting from default matters: seed is built by OR-ing bytes in, so it must begin at
        // zero.
        CreatureGenome g = default;
        for (int i = 0; i < 8; i++)
            g.seed |= ((ulong)buffer[offset + i]) << (i * 8);

        g.chassisId   = buffer[offset + 8];
        g.archetypeId = buffer[offset + 9];
        g.paletteId   = buffer[offset + 10];
        g.faceKitId   = buffer[offset + 11];
        g.bulk        = buffer[offset + 12];
        g.earKind     = buffer[offset + 13];
        g.tailKind    = buffer[offset + 14];
        g.deathVariant = buffer[offset + 15];

        return g;
    }

    public bool Equals(CreatureGenome other)
        => seed == other.seed
        && chassisId == other.chassisId
        && archetypeId == other.archetypeId
        && paletteId == other.paletteId
        && faceKitId == other.faceKitId
        && bulk == other.bulk
        && earKind == other.earKind
        && tailKind == other.tailKind
        && deathVariant == other.deathVariant;

    public override bool Equals(object obj) => obj is CreatureGenome other && Equals(other);

    /// <summary>
    /// Only seed and the first three ids feed the hash; records differing in other fields still
    /// compare unequal, they just collide. The shifted bytes land in bits 8..31 and mix with the
    /// low half of the seed's hash.
    /// </summary>
    public override int GetHashCode()
        => seed.GetHashCode() ^ (chassisId << 8) ^ (archetypeId << 16) ^ (paletteId << 24);

    public override string ToString()
        => $"genome(v{Version} seed={seed:X16} chassis={chassisId} arch={archetypeId} pal={paletteId} face={faceKitId} bulk={bulk})";
}
