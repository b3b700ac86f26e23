using System;
using System.Security.Cryptography;

namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// The one accepted DER form of an RSA-2048 SubjectPublicKeyInfo: rsaEncryption with NULL
    /// parameters, a 256-byte modulus with its top bit set and the exponent 65537, 294 bytes in all.
    /// </summary>
    public static class RsaSubjectPublicKeyInfo
    {
        public const int CanonicalLength = 294;
        private const int ModulusLength = 256;

        /// <summary>
        /// Everything before the modulus: SPKI SEQUENCE, AlgorithmIdentifier, BIT STRING, RSAPublicKey
        /// SEQUENCE and the modulus INTEGER header with its leading zero byte.
        /// </summary>
        private static readonly byte[] Prefix =
        {
            0x30, 0x82, 0x01, 0x22,
            0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01, 0x05, 0x00,
            0x03, 0x82, 0x01, 0x0f, 0x00,
            0x30, 0x82, 0x01, 0x0a,
            0x02, 0x82, 0x01, 0x01, 0x00
        };
        private static readonly byte[] Suffix = { 0x02, 0x03, 0x01, 0x00, 0x01 };

        public static byte[] Encode(RSAParameters parameters)
        {
            byte[] modulus = StripLeadingZeros(parameters.Modulus);
            byte[] exponent = StripLeadingZeros(parameters.Exponent);
            if (modulus == null || modulus.Length != ModulusLength || modulus[0] < 0x80 ||
                exponent == null || !FixedTimeEquals(exponent, new byte[] { 0x01, 0x00, 0x01 }))
            {
                throw new CryptographicException("rsa-spki-key-unsupported");
            }

            byte[] spki = new byte[CanonicalLength];
            Buffer.BlockCopy(Prefix, 0, spki, 0, Prefix.Length);
            Buffer.BlockCopy(modulus, 0, spki, Prefix.Length, ModulusLength);
            Buffer.BlockCopy(Suffix, 0, spki, Prefix.Length + ModulusLength, Suffix.Length);
            return spki;
        }

        /// <summary>
        /// Accepts only the exact bytes Encode would produce; any other length, header, modulus
        /// size or exponent is refused.
        /// </summary>
        public static bool TryDecodeCanonical(byte[] spki, out RSAParameters parameters)
        {
            parameters = default(RSAParameters);
            if (spki == null || spki.Length != CanonicalLength)
            {
                return false;
            }

            for (int index = 0; index < Prefix.Length; index++)
            {
                if (spki[index] != Prefix[index])
                {
                    return false;
                }
            }

            for (int index = 0; index < Suffix.Length; index++)
            {
                if (spki[Prefix.Length + ModulusLength + index] != Suffix[index])
                {
                    return false;
                }
            }

            // The leading zero in the prefix is only canonical when the next byte has its top bit
            // set.
            if (spki[Prefix.Length] < 0x80)
            {
                return false;
            }

            byte[] modulus = new byte[ModulusLength];
            Buffer.BlockCopy(spki, Prefix.Length, modulus, 0, ModulusLength);
            parameters.Modulus = modulus;
            parameters.Exponent = new byte[] { 0x01, 0x00, 0x01 };
            return true;
        }

        /// <summary>Null or different lengths compare unequal; equal lengths compare in fixed time.</summary>
        public static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }

            return CryptographicOperations.FixedTimeEquals(left, right);
        }

        private static byte[] StripLeadingZeros(byte[] value)
        {
            if (value == null)
            {
                return null;
            }

            int start = 0;
            while (start < value.Length - 1 && value[start] == 0)
            {
                start++;
            }

            byte[] result = new byte[value.Length - start];
            Buffer.BlockCopy(value, start, result, 0, result.Length);
            return result;
        }
    }
}
