namespace Refonte.Hermes
{
    /// <summary>Le motif nommé d'un refus de paquet cosmétique.</summary>
    public enum CosmeticPackageCode
    {
        PACKAGE_LAYOUT,
        PACKAGE_FORMAT_UNSUPPORTED,
        PACKAGE_NOT_READY,
        FILE_KIND,
        INVENTORY_MISMATCH,
        DIGEST_MISMATCH,
        SEAL_MISMATCH,
        MANIFEST_UNREADABLE,
        PIECE_ID_MISMATCH,
        SLOT_MISMATCH,
        FIT_UNREADABLE,
        FIT_FIELD_UNKNOWN,
        FIT_VALUE_INVALID,
        FIT_DOMAIN,
        GLB_INVALID,
        GLB_UNSAFE,
    }
}
