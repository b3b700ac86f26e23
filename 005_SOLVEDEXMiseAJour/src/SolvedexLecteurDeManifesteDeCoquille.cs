using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Lecture du manifeste de la coquille : ce que ses chemins ont le droit de désigner.
    /// </summary>
    public static class SolvedexLecteurDeManifesteDeCoquille
    {
        public const string DossierDesExecutablesMac = "Contents/MacOS/";

        /// <summary>
        /// Vrai pour l'exécutable d'un bundle macOS : <c>Contents/MacOS/&lt;nom&gt;</c>, un seul
        /// nom, sans séparateur, ni « . » ni « .. », ni caractère de contrôle, 255 octets au
        /// plus.
        /// </summary>
        public static bool EstUnExecutableDeBundleMac(string relatif)
        {
            if (string.IsNullOrEmpty(relatif) || !relatif.StartsWith(DossierDesExecutablesMac, StringComparison.Ordinal))
            {
                return false;
            }
            string nom = relatif.Substring(DossierDesExecutablesMac.Length);
            if (nom.Length == 0 || nom == "." || nom == ".." ||
                System.Text.Encoding.UTF8.GetByteCount(nom) > 255)
            {
                return false;
            }
            foreach (char c in nom)
            {
                if (c == '/' || c == '\\' || c == ':' || char.IsControl(c))
                {
                    return false;
                }
            }
            return true;
        }

        public const string MotifManifesteAbsent = "manifeste-absent";
        public const string MotifSignatureAbsente = "signature-absente";
        public const string MotifCleInutilisable = "cle-inutilisable";
        public const string MotifSignatureInvalide = "signature-invalide";
        public const string MotifManifesteIllisible = "manifeste-illisible";
        public const string MotifAutreCoquille = "autre-coquille";
        public const string MotifPasPlusRecente = "pas-plus-recente";
        public const string MotifAutrePlateforme = "autre-plateforme";
        public const string MotifAutreBase = "autre-base";
        public const string MotifExecutableAbsent = "executable-absent";
        public const string MotifCheminRefuse = "chemin-refuse";

        /// <summary>Ce qu'a donné une lecture : le manifeste retenu, ou le motif du refus.</summary>
        public sealed class Lecture
        {
            public bool Reussie;
            public string Motif;
            public SolvedexManifesteDeCoquille Manifeste;
        }

        /// <summary>
        /// Vérifie la signature des octets du manifeste avec la clé (clé publique
        /// SubjectPublicKeyInfo, RSA PKCS#1 ou ECDSA, SHA-256), puis seulement lit le manifeste
        /// et le confronte aux attentes. Des octets non vérifiés ne sont jamais interprétés.
        /// </summary>
        public static Lecture VerifierPuisLire(byte[] octets, byte[] signature, SolvedexClePubliqueDeCoquille cle,
            SolvedexAttentesDuManifeste attentes)
        {
            if (octets == null || octets.Length == 0) return Refus(MotifManifesteAbsent);
            if (signature == null || signature.Length == 0) return Refus(MotifSignatureAbsente);
            if (cle == null || !cle.EstUtilisable) return Refus(MotifCleInutilisable);
            if (!SignatureValide(octets, signature, cle.Octets)) return Refus(MotifSignatureInvalide);

            JObject racine;
            try
            {
                racine = JObject.Parse(new UTF8Encoding(false, true).GetString(octets));
            }
            catch (Exception ex) when (ex is JsonException || ex is DecoderFallbackException)
            {
                return Refus(MotifManifesteIllisible);
            }
            string shellId = Texte(racine, "shell_id");
            JArray fichiers = racine["files"] as JArray;
            if (!SolvedexVersionDeCoquille.EstCanonique(shellId) || fichiers == null) return Refus(MotifManifesteIllisible);
            attentes = attentes ?? new SolvedexAttentesDuManifeste();
            if (attentes.CoquilleAttendue != null && !string.Equals(shellId, attentes.CoquilleAttendue, StringComparison.Ordinal))
            {
                return Refus(MotifAutreCoquille);
            }
            if (attentes.CoquilleLocale != null && !string.Equals(shellId, attentes.CoquilleLocale, StringComparison.Ordinal)
                && !SolvedexVersionDeCoquille.EstStrictementPlusRecente(shellId, attentes.CoquilleLocale))
            {
                return Refus(MotifPasPlusRecente);
            }
            if (attentes.Plateforme != null && !string.Equals(Texte(racine, "platform"), attentes.Plateforme, StringComparison.Ordinal))
            {
                return Refus(MotifAutrePlateforme);
            }
            string baseServie = Texte(racine, "base_url");
            if (baseServie != null && attentes.BaseEmbarquee != null
                && !string.Equals(baseServie, attentes.BaseEmbarquee, StringComparison.Ordinal))
            {
                return Refus(MotifAutreBase);
            }

            var lus = new List<SolvedexFichierDeCoquille>(fichiers.Count);
            var vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < fichiers.Count; i++)
            {
                JObject objet = fichiers[i] as JObject;
                string chemin = objet != null ? Texte(objet, "path") : null;
                JValue taille = objet != null ? objet["size"] as JValue : null;
                string sha256 = objet != null ? Texte(objet, "sha256") : null;
                if (chemin == null || taille == null || taille.Type != JTokenType.Integer || sha256 == null || sha256.Length != 64)
                {
                    return Refus(MotifManifesteIllisible);
                }
                // A path must stay under any root: the same rule as joining it to the game folder.
                if (SolvedexCheminDeCoquille.Joindre("r", chemin) == null || !vus.Add(chemin)) return Refus(MotifCheminRefuse);
                long octetsDuFichier = (long)taille;
                if (octetsDuFichier < 0) return Refus(MotifManifesteIllisible);
                lus.Add(new SolvedexFichierDeCoquille(chemin, octetsDuFichier, sha256.ToLowerInvariant()));
            }
            var manifeste = new SolvedexManifesteDeCoquille(shellId, lus, octets);
            if (attentes.ExecutableAttendu != null && manifeste.Trouver(attentes.ExecutableAttendu) == null)
            {
                return Refus(MotifExecutableAbsent);
            }
            return new Lecture { Reussie = true, Manifeste = manifeste };
        }

        private static Lecture Refus(string motif)
        {
            return new Lecture { Reussie = false, Motif = motif };
        }

        private static bool SignatureValide(byte[] octets, byte[] signature, byte[] clePublique)
        {
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportSubjectPublicKeyInfo(clePublique, out _);
                    return rsa.VerifyData(octets, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException)
            {
            }
            try
            {
                using (ECDsa ecdsa = ECDsa.Create())
                {
                    ecdsa.ImportSubjectPublicKeyInfo(clePublique, out _);
                    return ecdsa.VerifyData(octets, signature, HashAlgorithmName.SHA256);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        private static string Texte(JObject objet, string nom)
        {
            JToken jeton = objet[nom];
            return jeton != null && jeton.Type == JTokenType.String ? (string)jeton : null;
        }
    }
}
