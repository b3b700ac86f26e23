namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Un emplacement d'une apparence de siège : vide, une pièce du catalogue (son id), ou une
    /// pièce générée (son id et le SHA-256 hexadécimal de son paquet).
    /// </summary>
    public readonly struct SeatAppearanceSlotV27
    {
        public static readonly SeatAppearanceSlotV27 Vide = default(SeatAppearanceSlotV27);

        public SeatAppearanceSlotV27(SeatAppearanceSlotKind kind, string id, string sha256Hex)
        {
            Kind = kind;
            Id = kind == SeatAppearanceSlotKind.None ? null : id;
            Sha256Hex = kind == SeatAppearanceSlotKind.Generated ? sha256Hex : null;
        }

        public SeatAppearanceSlotKind Kind { get; }

        public string Id { get; }

        public string Sha256Hex { get; }

        public bool EstGenere
        {
            get { return Kind == SeatAppearanceSlotKind.Generated; }
        }

        public override string ToString()
        {
            switch (Kind)
            {
                case SeatAppearanceSlotKind.Catalog:
                    return "catalog:" + Id;
                case SeatAppearanceSlotKind.Generated:
                    return "generated:" + Id + "@" + SeatAppearanceWireV27.Abrege(Sha256Hex);
                default:
                    return "none";
            }
        }
    }
}
