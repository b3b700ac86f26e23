using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The visible outfit of one seat as the backend served it: creature, hats, glasses, shoes,
    /// boomerangs and an optional generated character with its package digest.
    /// </summary>
    public struct MatchmadeSeatLoadoutV26 : IEquatable<MatchmadeSeatLoadoutV26>
    {
        public static readonly MatchmadeSeatLoadoutV26 Absent = default(MatchmadeSeatLoadoutV26);

        public bool Servi;
        public string CreatureSlug;
        public string Hats;
        public string Glasses;
        public string Shoes;
        public string Boomerangs;
        public string CharacterId;
        public string PackageSha256;

        public bool HasGeneratedCharacter
        {
            get { return Servi && !string.IsNullOrEmpty(CharacterId); }
        }

        /// <summary>The same loadout with every missing text as an empty string.</summary>
        public MatchmadeSeatLoadoutV26 Normalise()
        {
            return new MatchmadeSeatLoadoutV26
            {
                Servi = Servi,
                CreatureSlug = CreatureSlug ?? string.Empty,
                Hats = Hats ?? string.Empty,
                Glasses = Glasses ?? string.Empty,
                Shoes = Shoes ?? string.Empty,
                Boomerangs = Boomerangs ?? string.Empty,
                CharacterId = CharacterId ?? string.Empty,
                PackageSha256 = PackageSha256 ?? string.Empty,
            };
        }

        public bool Equals(MatchmadeSeatLoadoutV26 other)
        {
            MatchmadeSeatLoadoutV26 a = Normalise();
            MatchmadeSeatLoadoutV26 b = other.Normalise();
            return a.Servi == b.Servi
                && string.Equals(a.CreatureSlug, b.CreatureSlug, StringComparison.Ordinal)
                && string.Equals(a.Hats, b.Hats, StringComparison.Ordinal)
                && string.Equals(a.Glasses, b.Glasses, StringComparison.Ordinal)
                && string.Equals(a.Shoes, b.Shoes, StringComparison.Ordinal)
                && string.Equals(a.Boomerangs, b.Boomerangs, StringComparison.Ordinal)
                && string.Equals(a.CharacterId, b.CharacterId, StringComparison.Ordinal)
                && string.Equals(a.PackageSha256, b.PackageSha256, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is MatchmadeSeatLoadoutV26 other && Equals(other);
        }

        public override int GetHashCode()
        {
            MatchmadeSeatLoadoutV26 n = Normalise();
            return (n.Servi ? 1 : 0) ^ n.CreatureSlug.GetHashCode() ^ n.Hats.GetHashCode() * 3
                ^ n.CharacterId.GetHashCode() * 7;
        }

        public override string ToString()
        {
            MatchmadeSeatLoadoutV26 n = Normalise();
            return Servi
                ? "creature=" + n.CreatureSlug + " hats=" + n.Hats + " glasses=" + n.Glasses + " shoes=" + n.Shoes
                  + " boomerangs=" + n.Boomerangs + " character=" + n.CharacterId
                : "absent";
        }
    }
}
