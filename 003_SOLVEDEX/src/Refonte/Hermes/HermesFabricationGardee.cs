using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GLTFast;
using UnityEngine;

namespace Refonte.Hermes
{
    /// <summary>
    /// La fabrication gardée d'un corps runtime : sa description (identité du paquet, version de
    /// fabrique, format), écrite en fichier « .fab » et relue pour reconstruire le corps.
    /// </summary>
    public static class HermesFabricationGardee
    {
        /// <summary>Signature du fichier gardé.</summary>
        static readonly byte[] Magie = Encoding.ASCII.GetBytes("BBBFAB01");
        const int VersionDuFichier = 1;
        /// <summary>Préfixe des refus de capture : ce corps ne sera jamais gardé sous cette identité.</summary>
        public const string RefusDeCapture = "capture-refusee:";

        /// <summary>Ce qu'une fabrication gardée décrit.</summary>
        public sealed class Modele
        {
            public string slug;
            public string characterId;
            public string displayName;
            public string packageHash;
            public int packageFormatVersion;
            public string versionDeFabrique;
            public double descriptionMs;
            public double segmentMaxMs;
        }

        /// <summary>La clé d'un nœud : les noms de la racine jusqu'à lui, séparés par « / ».</summary>
        public static string Chemin(Transform noeud, Transform racine)
        {
            if (noeud == null) throw new ArgumentNullException(nameof(noeud));
            var sb = new StringBuilder(noeud.name);
            for (Transform t = noeud; t != racine; )
            {
                t = t.parent;
                if (t == null) throw new InvalidOperationException("chemin : " + noeud.name + " n'est pas sous la racine");
                sb.Insert(0, t.name + "/");
            }
            return sb.ToString();
        }

        public static string Sha256Hex(byte[] octets)
        {
            using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(octets);
                var sb = new StringBuilder(64);
                foreach (var b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>Un refus de capture lié au corps lui-même (et non au moment) : définitif.</summary>
        public static bool EstUnRefusDeCaptureDurable(Exception ex)
        {
            var racine = ex != null ? ex.GetBaseException() : null;
            return racine is InvalidOperationException && racine.Message != null
                && racine.Message.StartsWith(RefusDeCapture, StringComparison.Ordinal);
        }

        /// <summary>Décrit un gabarit prêt ; cède au moins une fois par <paramref name="ceder"/>.</summary>
        public static async Task<Modele> DecrireAsync(HermesRuntimeCharacterFactory.Gabarit gabarit, Func<Task> ceder, IDeferAgent agent)
        {
            if (gabarit == null || !gabarit.Ok)
                throw new InvalidOperationException(RefusDeCapture + "gabarit-non-pret");
            if (!HermesRuntimeCompilerCore.IsSha256(gabarit.PackageHash))
                throw new InvalidOperationException(RefusDeCapture + "package-hash-absent");
            var chrono = Stopwatch.StartNew();
            var segment = Stopwatch.StartNew();
            var modele = new Modele
            {
                slug = gabarit.Slug,
                characterId = gabarit.CharacterId,
                displayName = gabarit.DisplayName,
                packageHash = gabarit.PackageHash.ToLowerInvariant(),
                packageFormatVersion = gabarit.PackageFormatVersion,
                versionDeFabrique = HermesVersionDeFabrique.Courante,
            };
            modele.segmentMaxMs = segment.Elapsed.TotalMilliseconds;
            if (ceder != null) await ceder();
            modele.descriptionMs = chrono.Elapsed.TotalMilliseconds;
            return modele;
        }

        public static byte[] Ecrire(Modele modele)
        {
            using (var flux = new MemoryStream())
            using (var w = new BinaryWriter(flux, new UTF8Encoding(false, true)))
            {
                w.Write(Magie);
                w.Write(VersionDuFichier);
                w.Write(modele.slug ?? string.Empty);
                w.Write(modele.characterId ?? string.Empty);
                w.Write(modele.displayName ?? string.Empty);
                w.Write(modele.packageHash ?? string.Empty);
                w.Write(modele.packageFormatVersion);
                w.Write(modele.versionDeFabrique ?? string.Empty);
                w.Flush();
                byte[] corps = flux.ToArray();
                // The trailing SHA-256 of the body lets Lire refuse a truncated or altered file.
                byte[] sceau = Encoding.ASCII.GetBytes(Sha256Hex(corps));
                w.Write(sceau);
                w.Flush();
                return flux.ToArray();
            }
        }

        /// <summary>Relit un fichier gardé ; null avec la raison nommée s'il est refusé.</summary>
        public static Modele Lire(byte[] octets, out string raison)
        {
            raison = null;
            if (octets == null || octets.Length < Magie.Length + 64) { raison = "fichier-tronque"; return null; }
            for (int i = 0; i < Magie.Length; i++)
                if (octets[i] != Magie[i]) { raison = "magie"; return null; }
            int longueur = octets.Length - 64;
            byte[] corps = new byte[longueur];
            Buffer.BlockCopy(octets, 0, corps, 0, longueur);
            if (Encoding.ASCII.GetString(octets, longueur, 64) != Sha256Hex(corps)) { raison = "sceau"; return null; }
            try
            {
                using (var r = new BinaryReader(new MemoryStream(corps), new UTF8Encoding(false, true)))
                {
                    r.ReadBytes(Magie.Length);
                    if (r.ReadInt32() != VersionDuFichier) { raison = "version-du-fichier"; return null; }
                    var modele = new Modele
                    {
                        slug = r.ReadString(),
                        characterId = r.ReadString(),
                        displayName = r.ReadString(),
                        packageHash = r.ReadString(),
                        packageFormatVersion = r.ReadInt32(),
                        versionDeFabrique = r.ReadString(),
                    };
                    if (r.BaseStream.Position != corps.Length) { raison = "contenu-apres-le-modele"; return null; }
                    if (modele.versionDeFabrique != HermesVersionDeFabrique.Courante) { raison = "version-de-fabrique"; return null; }
                    if (!HermesRuntimeCompilerCore.IsSha256(modele.packageHash)) { raison = "package-hash"; return null; }
                    return modele;
                }
            }
            catch (Exception ex)
            {
                raison = "lecture:" + ex.GetType().Name;
                return null;
            }
        }

        /// <summary>Reconstruit le corps décrit depuis son paquet, contre le hash gardé.</summary>
        public static async Task<HermesRuntimeCharacterFactory.Gabarit> Reconstruire(Modele modele, string dossierDuPaquet,
            Transform porteur, IDeferAgent agent, Action<float> progression)
        {
            if (modele == null || string.IsNullOrEmpty(dossierDuPaquet)) return null;
            var gabarit = await HermesRuntimeCharacterFactory.CreerAsync(dossierDuPaquet, modele.packageHash, porteur, agent, false, progression);
            if (gabarit != null && gabarit.Ok && !string.Equals(gabarit.Slug, modele.slug, StringComparison.Ordinal))
            {
                gabarit.Dispose();
                return null;
            }
            return gabarit;
        }
    }
}
