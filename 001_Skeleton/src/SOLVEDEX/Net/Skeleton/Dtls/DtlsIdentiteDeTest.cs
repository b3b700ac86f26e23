/*
 * Builds throwaway X.509 test identities, each holding its own fresh RSA key. A certificate is
 * either self-signed or signed by another identity that has not been disposed. The whole
 * certificate is encoded by hand in DER: small helpers wrap content bytes in a tag and a length,
 * and the larger builders nest those pieces into sequences. Only the to-be-signed block is signed,
 * and the result is kept as DER and as PEM. Disposing an identity drops its key, so it can no
 * longer act as an issuer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton.Dtls
{
    /// <summary>
    /// Generateur C# de certificats X.509 de TEST pour les identites DTLS d'un banc : une cle
    /// RSA 2048 ephemere et un certificat v3 signe en SHA-256/RSA, auto-signe ou signe par
    /// une autorite de test, exposes en DER et en PEM.
    /// </summary>
    public sealed class DtlsIdentiteDeTest : IDisposable
    {
        private static readonly byte[] OidSha256AvecRsa = { 42, 134, 72, 134, 247, 13, 1, 1, 11 };
        private static readonly byte[] OidNomCommun = { 85, 4, 3 };          // 2.5.4.3
        private static readonly byte[] OidContraintesDeBase = { 85, 29, 19 };  // 2.5.29.19
        private static readonly byte[] OidUsageDeCle = { 85, 29, 15 };  // 2.5.29.15
        private static readonly byte[] OidUsageEtenduDeCle = { 85, 29, 37 };     // 2.5.29.37
        private static readonly byte[] OidAuthentificationServeur = { 43, 6, 1, 5, 5, 7, 3, 1 };  // 1.3.6.1.5.5.7.3.1
        private static readonly byte[] OidNomAlternatif = { 85, 29, 17 };  // 2.5.29.17

        /// <summary>
        /// Private key of this identity; it is the issuer key passed to Certificat by SigneePar,
        /// and it is set to null once disposed.
        /// </summary>
        RSACryptoServiceProvider cle;

        public string Nom { get; }
        public bool EstAutorite { get; }
        public string CertificatPem { get; }
        public string ClePriveePem { get; private set; }
        public byte[] CertificatDer { get; }

        DtlsIdentiteDeTest(RSACryptoServiceProvider cle, string nom, bool estAutorite,
                           byte[] certificatDer, string clePriveePem)
        {
            this.cle = cle;
            Nom = nom;
            EstAutorite = estAutorite;
            CertificatDer = certificatDer;
            // The PEM text is derived once here from the DER bytes, so both forms stay identical
            // for the lifetime of the object.
            CertificatPem = Pem("CERTIFICATE", certificatDer);
            ClePriveePem = clePriveePem;
        }

        /// <summary>Identite auto-signee (sujet = emetteur).</summary>
        public static DtlsIdentiteDeTest AutoSignee(string nom, DateTime debutUtc, DateTime finUtc, bool autorite)
        {
            var rsa = NouvelleCle();
            try
            {
                byte[] der = Certificat(nom, nom, rsa, rsa, debutUtc, finUtc, autorite);
                return new DtlsIdentiteDeTest(rsa, nom, autorite, der, ClePriveePkcs1Pem(rsa));
            }
            catch
            {
                // The key is owned by the new identity only once construction succeeds, so a
                // failure while encoding or exporting must release it here.
                rsa.Dispose();
                throw;
            }
        }

        /// <summary>Identite feuille signee par une identite emettrice encore vivante.</summary>
        public static DtlsIdentiteDeTest SigneePar(DtlsIdentiteDeTest emettrice, string nom,
                                                   DateTime debutUtc, DateTime finUtc)
        {
            // A disposed issuer has a null key, which is how this check turns away an identity
            // that can no longer sign.
            if (emettrice == null || emettrice.cle == null)
            {
                throw new ArgumentException("L'emettrice doit etre une identite vivante.", "emettrice");
            }
            var rsa = NouvelleCle();
            try
            {
                byte[] der = Certificat(nom, emettrice.Nom, rsa, emettrice.cle, debutUtc, finUtc, false);
                return new DtlsIdentiteDeTest(rsa, nom, false, der, ClePriveePkcs1Pem(rsa));
            }
            catch
            {
                rsa.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Safe to call more than once: the second call finds a null key and returns early. The PEM
        /// private key is also dropped, but the public certificate remains readable.
        /// </summary>
        public void Dispose()
        {
            var rsa = cle;
            cle = null;
            ClePriveePem = null;
            if (rsa == null) { return; }
            rsa.Dispose();
        }

        public override string ToString()
        {
            return (EstAutorite ? "autorite-de-test " : "identite-de-test ") + Nom;
        }

        static RSACryptoServiceProvider NouvelleCle()
        {
            // PersistKeyInCsp = false keeps the generated key out of any persistent CSP key
            // container, so every identity starts from a new key.
            var rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            if (rsa.KeySize != 2048)
            {
                rsa.Dispose();
                throw new CryptographicException("dtls-test-key-size-invalid");
            }
            return rsa;
        }

        static byte[] Certificat(string sujet, string emetteur, RSACryptoServiceProvider cleDuSujet,
                                 RSACryptoServiceProvider cleDeLEmetteur, DateTime debutUtc, DateTime finUtc,
                                 bool autorite)
        {
            // Subject and issuer both become common names, and the subject also becomes the
            // alternative name of a leaf, so neither may be empty.
            if (string.IsNullOrEmpty(sujet) || string.IsNullOrEmpty(emetteur))
            {
                throw new ArgumentException("Un certificat de test exige un sujet et un emetteur.");
            }
            byte[] algorithme = Sequence(Oid(OidSha256AvecRsa), new byte[] { 5, 0 });

            // Numero de serie aleatoire, positif et non nul.
            var numeroDeSerie = new byte[16];
            using (var alea = RandomNumberGenerator.Create())
            {
                alea.GetBytes(numeroDeSerie);
            }
            // Clearing the top bit of the first byte keeps the INTEGER positive. Setting its low
            // bit makes it non-zero, so Entier neither strips it nor pads it, and the serial
            // always encodes as 16 content bytes.
            numeroDeSerie[0] &= 0x7F;
            numeroDeSerie[0] |= 0x01;

            var extensions = new List<byte[]>();
            // Both basic constraints and key usage are marked critical. For an authority, the
            // basic constraints sequence holds the same boolean-true bytes that Extension writes
            // as its critical flag.
            extensions.Add(Extension(OidContraintesDeBase, true,
                autorite ? Sequence(new byte[] { 1, 1, 255 }) : Sequence()));
            extensions.Add(Extension(OidUsageDeCle, true,
                autorite ? Tag(3, new byte[] { 1, 6 }) : Tag(3, new byte[] { 5, 160 })));
            // Only leaves receive the extended key usage and the subject alternative name, and
            // that name is the subject string encoded as ASCII.
            if (!autorite)
            {
                extensions.Add(Extension(OidUsageEtenduDeCle, false,
                    Sequence(Oid(OidAuthentificationServeur))));
                extensions.Add(Extension(OidNomAlternatif, false,
                    Sequence(Tag(130, Encoding.ASCII.GetBytes(sujet)))));
            }

            byte[] aSigner = Sequence(
                Tag(160, Entier(new byte[] { 2 })),
                Entier(numeroDeSerie),
                algorithme,
                NomDistinctif(emetteur),
                Sequence(Instant(debutUtc), Instant(finUtc)),
                NomDistinctif(sujet),
                RsaSubjectPublicKeyInfo.Encode(cleDuSujet.ExportParameters(false)),
                Tag(163, Sequence(extensions.ToArray())));
            // The issuer key signs only the to-be-signed block. For a self-signed identity, the
            // subject key and the issuer key are the same object.
            byte[] signature = cleDeLEmetteur.SignData(aSigner, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Sequence(aSigner, algorithme, ChaineDeBits(signature));
        }

        static string ClePriveePkcs1Pem(RSACryptoServiceProvider rsa)
        {
            // Exporting with true includes the private fields, and the finally block below clears
            // them.
            RSAParameters parametres = rsa.ExportParameters(true);
            byte[] der = null;
            try
            {
                // The leading single zero byte encodes to an INTEGER zero in front of the eight
                // key fields.
                der = Sequence(
                    Entier(new byte[1]),
                    Entier(parametres.Modulus),
                    Entier(parametres.Exponent),
                    Entier(parametres.D),
                    Entier(parametres.P),
                    Entier(parametres.Q),
                    Entier(parametres.DP),
                    Entier(parametres.DQ),
                    Entier(parametres.InverseQ));
                return Pem("RSA PRIVATE KEY", der);
            }
            finally
            {
                // The clearing runs whether or not the encoding succeeds. Modulus and Exponent are
                // public and are left as they are.
                Effacer(parametres.D);
                Effacer(parametres.P);
                Effacer(parametres.Q);
                Effacer(parametres.DP);
                Effacer(parametres.DQ);
                Effacer(parametres.InverseQ);
                Effacer(der);
            }
        }

        static void Effacer(byte[] octets)
        {
            if (octets != null) { Array.Clear(octets, 0, octets.Length); }
        }

        /// <summary>
        /// The base64 text is cut into 64-character lines, each ending in LF. For example, 100
        /// characters give one line of 64 and one of 36.
        /// </summary>
        internal static string Pem(string etiquette, byte[] der)
        {
            string base64 = Convert.ToBase64String(der);
            var texte = new StringBuilder(base64.Length + base64.Length / 64 + 64);
            texte.Append("-----BEGIN ").Append(etiquette).Append("-----\n");
            for (int i = 0; i < base64.Length; i += 64)
            {
                texte.Append(base64, i, Math.Min(64, base64.Length - i)).Append('\n');
            }
            texte.Append("-----END ").Append(etiquette).Append("-----\n");
            return texte.ToString();
        }

        static byte[] NomDistinctif(string nomCommun)
        {
            // A single common-name attribute, as a UTF-8 string, is wrapped first in a set and
            // then in a sequence to form the name.
            byte[] attribut = Sequence(Oid(OidNomCommun), Tag(12, Encoding.UTF8.GetBytes(nomCommun)));
            return Sequence(Tag(49, attribut));
        }

        /// <summary>UTCTime entre 1950 et 2049, GeneralizedTime sinon.</summary>
        static byte[] Instant(DateTime utc)
        {
            // A DateTime whose Kind is Unspecified is treated as local time by ToUniversalTime.
            // For example, 2030-01-01 00:00 UTC becomes "300101000000Z", while any date in 2050
            // takes the four-digit-year form.
            utc = utc.ToUniversalTime();
            if (utc.Year >= 1950 && utc.Year < 2050)
            {
                return Tag(23, Encoding.ASCII.GetBytes(
                    utc.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"));
            }
            return Tag(24, Encoding.ASCII.GetBytes(
                utc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"));
        }

        static byte[] Extension(byte[] oid, bool critique, byte[] valeur)
        {
            // When the extension is not critical, the boolean is omitted entirely, so the
            // extension then has only two elements.
            return critique
                ? Sequence(Oid(oid), new byte[] { 1, 1, 255 }, Tag(4, valeur))
                : Sequence(Oid(oid), Tag(4, valeur));
        }

        static byte[] Oid(byte[] contenu)
        {
            return Tag(6, contenu);
        }

        static byte[] ChaineDeBits(byte[] contenu)
        {
            // The extra leading byte stays 0: it counts unused bits, and a signature is whole
            // bytes.
            var bits = new byte[contenu.Length + 1];
            Buffer.BlockCopy(contenu, 0, bits, 1, contenu.Length);
            return Tag(3, bits);
        }

        /// <summary>INTEGER DER a partir d'un entier non signe big-endian.</summary>
        static byte[] Entier(byte[] nonSigne)
        {
            // Leading zero bytes are skipped, but the last byte is always kept, so an all-zero
            // input yields a single zero byte. The input must hold at least one byte.
            int debut = 0;
            while (debut < nonSigne.Length - 1 && nonSigne[debut] == 0) { debut++; }
            int longueur = nonSigne.Length - debut;
            // A set high bit would read as negative, so a 0x00 byte is prepended. For example,
            // {0x00, 0x80} gives debut = 1 and then a content of {0x00, 0x80}, encoded as 02 02 00
            // 80.
            bool bourrage = (nonSigne[debut] & 0x80) != 0;
            var contenu = new byte[longueur + (bourrage ? 1 : 0)];
            Buffer.BlockCopy(nonSigne, debut, contenu, bourrage ? 1 : 0, longueur);
            byte[] resultat = Tag(2, contenu);
            // The temporary copy is zeroed because it may hold private key material. The returned
            // array is not zeroed here.
            Array.Clear(contenu, 0, contenu.Length);
            return resultat;
        }

        static byte[] Sequence(params byte[][] elements)
        {
            int total = 0;
            // The lengths are summed first so the elements can be copied into one array, in order,
            // before the single outer tag is added.
            foreach (var element in elements) { total += element.Length; }
            var contenu = new byte[total];
            int position = 0;
            foreach (var element in elements)
            {
                Buffer.BlockCopy(element, 0, contenu, position, element.Length);
                position += element.Length;
            }
            return Tag(48, contenu);
        }

        static byte[] Tag(byte tag, byte[] contenu)
        {
            var resultat = new List<byte>(contenu.Length + 6) { tag };
            int longueur = contenu.Length;
            // Lengths below 128 fit in one byte. Longer ones take 0x81, 0x82 or 0x83 followed by
            // one to three big-endian bytes. For example, 300 bytes are written as 82 01 2C.
            if (longueur < 0x80)
            {
                resultat.Add((byte)longueur);
            }
            else if (longueur <= 0xFF)
            {
                resultat.Add(0x81);
                resultat.Add((byte)longueur);
            }
            else if (longueur <= 0xFFFF)
            {
                resultat.Add(0x82);
                resultat.Add((byte)(longueur >> 8));
                resultat.Add((byte)longueur);
            }
            else
            {
                resultat.Add(0x83);
                resultat.Add((byte)(longueur >> 16));
                resultat.Add((byte)(longueur >> 8));
                resultat.Add((byte)longueur);
            }
            resultat.AddRange(contenu);
            return resultat.ToArray();
        }
    }
}
