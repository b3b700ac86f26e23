using SOLVEDEX.Net.Attestation;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codec v27 de la table autoritaire des noms du salon personnalisé (message 24) : le masque
    /// d'occupation, puis pour chacun des six sièges son nom affiché et son compte (chaîne UTF-8
    /// préfixée d'un octet, vide pour aucun). Un nom porté est déjà normalisé ; un compte porté a
    /// la forme d'un compte Solvedex.
    /// </summary>
    public static class CustomSeatNamesWireV27
    {
        public const byte MessageType = 24;
        public const int Sieges = 6;

        public static bool EstUnCompte(string compte)
        {
            return CustomSeatAppearanceRequestCanonicalizer.IsAccountIdValid(compte);
        }

        public static bool TryEncode(byte occupation, string[] noms, string[] comptes,
            out byte[] payload, out string refus)
        {
            payload = null;
            refus = null;
            if (noms == null || noms.Length < Sieges || comptes == null || comptes.Length < Sieges)
            {
                refus = "seat-names-table-short";
                return false;
            }
            if ((occupation & ~((1 << Sieges) - 1)) != 0)
            {
                refus = "seat-names-occupation-invalid";
                return false;
            }
            SeatAppearanceWireV27.Tampon tampon = new SeatAppearanceWireV27.Tampon();
            tampon.Octet(occupation);
            for (int siege = 0; siege < Sieges; siege++)
            {
                bool occupe = (occupation & (1 << siege)) != 0;
                // Un siège libre ne porte rien : il est remis à zéro chez le pair.
                string nom = occupe ? noms[siege] : null;
                string compte = occupe ? comptes[siege] : null;
                if (nom != null && !SeatDisplayName.EstNormalise(nom))
                {
                    refus = "seat-name-not-normalized:" + siege;
                    return false;
                }
                if (compte != null && !EstUnCompte(compte))
                {
                    refus = "seat-account-invalid:" + siege;
                    return false;
                }
                if (!tampon.Chaine(nom, "name", ref refus) || !tampon.Chaine(compte, "account", ref refus))
                {
                    return false;
                }
            }
            payload = tampon.Octets();
            return true;
        }

        public static bool TryWrite(ref DataStreamWriter writer, int messageType, byte occupation,
            string[] noms, string[] comptes, out int octets, out string refus)
        {
            octets = 0;
            if (!TryEncode(occupation, noms, comptes, out byte[] payload, out refus))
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
