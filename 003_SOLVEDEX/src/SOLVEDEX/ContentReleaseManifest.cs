using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLVEDEX
{
    /// <summary>
    /// Le manifeste d'une release de contenu (<c>manifest.json</c>) : son identifiant, sa cible,
    /// chaque fichier avec sa longueur et son SHA-256, le catalogue Addressables de chaque cible,
    /// le contenu qu'elle retire, et les coquilles avec lesquelles elle s'entend.
    /// </summary>
    public sealed class ContentReleaseManifest
    {
        /// <summary>Un manifeste plus gros est refusé sans être lu.</summary>
        public const long TailleMaxDuJson = 16L * 1024L * 1024L;

        public sealed class Entry
        {
            /// <summary>Chemin relatif à la release, barres obliques.</summary>
            public string path;
            public long length;
            /// <summary>SHA-256 en hexadécimal minuscule.</summary>
            public string sha256;
        }

        /// <summary>Les coquilles pour lesquelles la release est faite.</summary>
        public sealed class CoquilleDeLaRelease
        {
            public int protocolVersion;
            public string compatibleShellMin;
            /// <summary>Null : pas de borne haute.</summary>
            public string compatibleShellMax;
        }

        /// <summary>Ce que la release retire du jeu : des créatures et des cosmétiques, par clé.</summary>
        public sealed class RetraitsDeLaRelease
        {
            public readonly List<string> creatures = new List<string>();
            public readonly List<string> cosmetics = new List<string>();
        }

        public string release;
        public string platform;
        public readonly List<Entry> files = new List<Entry>();
        /// <summary>Cible → chemin relatif de son catalogue.</summary>
        public readonly Dictionary<string, string> catalogs = new Dictionary<string, string>(StringComparer.Ordinal);
        public RetraitsDeLaRelease retired = new RetraitsDeLaRelease();
        /// <summary>Null quand le manifeste ne dit rien des coquilles.</summary>
        public CoquilleDeLaRelease coquille;

        public long TotalLength
        {
            get
            {
                long total = 0;
                for (int i = 0; i < files.Count; i++) total += files[i].length;
                return total;
            }
        }

        /// <summary>Le catalogue d'une cible ; il doit être déclaré parmi les fichiers.</summary>
        public string CatalogFor(string platformName)
        {
            string chemin;
            if (string.IsNullOrEmpty(platformName) || !catalogs.TryGetValue(platformName, out chemin))
            {
                throw new InvalidDataException("Aucun catalogue pour la cible « " + platformName + " » dans la release " + release + ".");
            }
            for (int i = 0; i < files.Count; i++)
            {
                if (string.Equals(files[i].path, chemin, StringComparison.Ordinal)) return chemin;
            }
            throw new InvalidDataException("Le catalogue « " + chemin + " » n'est pas un fichier déclaré de la release " + release + ".");
        }

        public static ContentReleaseManifest Load(string path)
        {
            return Parse(ReadJsonText(path));
        }

        /// <summary>Le texte JSON d'un fichier, lu sous un plafond de taille.</summary>
        public static string ReadJsonText(string path)
        {
            FileInfo infos = new FileInfo(path);
            if (!infos.Exists) throw new FileNotFoundException("Manifeste absent : " + path, path);
            if (infos.Length > TailleMaxDuJson) throw new InvalidDataException("Manifeste trop gros : " + infos.Length.ToString(CultureInfo.InvariantCulture) + " octets.");
            return DecoderLeJson(File.ReadAllBytes(path));
        }

        /// <summary>Des octets UTF-8 stricts (sans marque d'ordre) en texte ; une séquence invalide est refusée.</summary>
        public static string DecoderLeJson(byte[] octets)
        {
            if (octets == null) throw new ArgumentNullException("octets");
            if (octets.LongLength > TailleMaxDuJson) throw new InvalidDataException("Manifeste trop gros : " + octets.LongLength.ToString(CultureInfo.InvariantCulture) + " octets.");
            if (octets.Length >= 3 && octets[0] == 0xEF && octets[1] == 0xBB && octets[2] == 0xBF)
            {
                throw new InvalidDataException("Manifeste précédé d'une marque d'ordre UTF-8.");
            }
            try
            {
                return new UTF8Encoding(false, true).GetString(octets);
            }
            catch (DecoderFallbackException ex)
            {
                throw new InvalidDataException("Manifeste hors UTF-8 : " + ex.Message, ex);
            }
        }

        public static ContentReleaseManifest Parse(string json)
        {
            JObject racine;
            try
            {
                using (var lecteur = new JsonTextReader(new StringReader(json ?? string.Empty)))
                {
                    lecteur.DateParseHandling = DateParseHandling.None;
                    lecteur.FloatParseHandling = FloatParseHandling.Decimal;
                    racine = JToken.ReadFrom(lecteur) as JObject;
                    if (lecteur.Read()) throw new InvalidDataException("Manifeste suivi d'autre chose que du blanc.");
                }
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("Manifeste illisible : " + ex.Message, ex);
            }
            if (racine == null) throw new InvalidDataException("Le manifeste n'est pas un objet JSON.");

            var manifeste = new ContentReleaseManifest();
            manifeste.release = Texte(racine, "release", true);
            if (!ContentStore.IsSafeReleaseId(manifeste.release))
            {
                throw new InvalidDataException("Identifiant de release refusé : " + manifeste.release);
            }
            manifeste.platform = Texte(racine, "platform", false);

            JArray fichiers = racine["files"] as JArray;
            if (fichiers == null) throw new InvalidDataException("Champ « files » absent ou hors forme.");
            var vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < fichiers.Count; i++)
            {
                JObject objet = fichiers[i] as JObject;
                if (objet == null) throw new InvalidDataException("files[" + i + "] n'est pas un objet.");
                var entree = new Entry();
                entree.path = RequireRelativePath(Texte(objet, "path", true), "files[" + i + "].path");
                JValue longueur = objet["length"] as JValue;
                if (longueur == null || longueur.Type != JTokenType.Integer) throw new InvalidDataException("files[" + i + "].length absent ou non entier.");
                entree.length = Convert.ToInt64(longueur.Value, CultureInfo.InvariantCulture);
                if (entree.length < 0) throw new InvalidDataException("files[" + i + "].length négatif.");
                entree.sha256 = Texte(objet, "sha256", true);
                if (!EstUnSha256(entree.sha256)) throw new InvalidDataException("files[" + i + "].sha256 hors forme.");
                // Two paths that differ only by case would be the same file on some systems.
                if (!vus.Add(entree.path)) throw new InvalidDataException("Fichier déclaré deux fois : " + entree.path);
                manifeste.files.Add(entree);
            }

            JToken catalogues = racine["catalogs"];
            if (catalogues != null && catalogues.Type != JTokenType.Null)
            {
                JObject objet = catalogues as JObject;
                if (objet == null) throw new InvalidDataException("Champ « catalogs » hors forme.");
                foreach (JProperty propriete in objet.Properties())
                {
                    if (propriete.Value.Type != JTokenType.String) throw new InvalidDataException("catalogs." + propriete.Name + " n'est pas un texte.");
                    manifeste.catalogs[propriete.Name] = RequireRelativePath((string)propriete.Value, "catalogs." + propriete.Name);
                }
            }

            JToken retraits = racine["retired"];
            if (retraits != null && retraits.Type != JTokenType.Null)
            {
                JObject objet = retraits as JObject;
                if (objet == null) throw new InvalidDataException("Champ « retired » hors forme.");
                LireLesCles(objet, "creatures", manifeste.retired.creatures);
                LireLesCles(objet, "cosmetics", manifeste.retired.cosmetics);
            }

            JToken coquille = racine["shell"];
            if (coquille != null && coquille.Type != JTokenType.Null)
            {
                JObject objet = coquille as JObject;
                if (objet == null) throw new InvalidDataException("Champ « shell » hors forme.");
                JValue protocole = objet["protocol_version"] as JValue;
                if (protocole == null || protocole.Type != JTokenType.Integer) throw new InvalidDataException("shell.protocol_version absent ou non entier.");
                manifeste.coquille = new CoquilleDeLaRelease
                {
                    protocolVersion = Convert.ToInt32(protocole.Value, CultureInfo.InvariantCulture),
                    compatibleShellMin = Texte(objet, "compatible_shell_min", true),
                    compatibleShellMax = Texte(objet, "compatible_shell_max", false),
                };
            }
            return manifeste;
        }

        /// <summary>
        /// Un chemin relatif sûr : barres obliques, sans segment vide, « . » ou « .. », sans
        /// lecteur ni barre inverse. Rendu tel quel ; sinon une exception nomme le champ.
        /// </summary>
        public static string RequireRelativePath(string relativePath, string champ)
        {
            if (string.IsNullOrEmpty(relativePath)) throw new InvalidDataException(champ + " : chemin vide.");
            if (relativePath.IndexOf('\\') >= 0 || relativePath.IndexOf(':') >= 0 || relativePath.IndexOf('\0') >= 0)
            {
                throw new InvalidDataException(champ + " : chemin refusé « " + relativePath + " ».");
            }
            string[] segments = relativePath.Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                if (segment.Length == 0 || segment == "." || segment == "..")
                {
                    throw new InvalidDataException(champ + " : chemin refusé « " + relativePath + " ».");
                }
            }
            return relativePath;
        }

        /// <summary>La forme canonique du manifeste : deux manifestes égaux donnent le même texte.</summary>
        public string ToJson()
        {
            var racine = new JObject();
            racine["release"] = release;
            if (platform != null) racine["platform"] = platform;
            var fichiers = new JArray();
            for (int i = 0; i < files.Count; i++)
            {
                fichiers.Add(new JObject
                {
                    ["path"] = files[i].path,
                    ["length"] = files[i].length,
                    ["sha256"] = files[i].sha256,
                });
            }
            racine["files"] = fichiers;
            var catalogues = new JObject();
            var cibles = new List<string>(catalogs.Keys);
            cibles.Sort(StringComparer.Ordinal);
            foreach (string cible in cibles) catalogues[cible] = catalogs[cible];
            racine["catalogs"] = catalogues;
            racine["retired"] = new JObject
            {
                ["creatures"] = new JArray(retired.creatures),
                ["cosmetics"] = new JArray(retired.cosmetics),
            };
            if (coquille != null)
            {
                var objet = new JObject
                {
                    ["protocol_version"] = coquille.protocolVersion,
                    ["compatible_shell_min"] = coquille.compatibleShellMin,
                };
                if (coquille.compatibleShellMax != null) objet["compatible_shell_max"] = coquille.compatibleShellMax;
                racine["shell"] = objet;
            }
            return racine.ToString(Formatting.Indented);
        }

        private static string Texte(JObject objet, string nom, bool requis)
        {
            JToken jeton = objet[nom];
            if (jeton == null || jeton.Type == JTokenType.Null)
            {
                if (requis) throw new InvalidDataException("Champ « " + nom + " » absent.");
                return null;
            }
            if (jeton.Type != JTokenType.String) throw new InvalidDataException("Champ « " + nom + " » n'est pas un texte.");
            return (string)jeton;
        }

        private static void LireLesCles(JObject objet, string nom, List<string> cles)
        {
            JToken jeton = objet[nom];
            if (jeton == null || jeton.Type == JTokenType.Null) return;
            JArray tableau = jeton as JArray;
            if (tableau == null) throw new InvalidDataException("retired." + nom + " n'est pas un tableau.");
            for (int i = 0; i < tableau.Count; i++)
            {
                if (tableau[i].Type != JTokenType.String || string.IsNullOrEmpty((string)tableau[i]))
                {
                    throw new InvalidDataException("retired." + nom + "[" + i + "] hors forme.");
                }
                cles.Add((string)tableau[i]);
            }
        }

        private static bool EstUnSha256(string valeur)
        {
            if (valeur == null || valeur.Length != 64) return false;
            for (int i = 0; i < valeur.Length; i++)
            {
                char c = valeur[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            }
            return true;
        }
    }
}
