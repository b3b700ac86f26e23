using System;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Descripteur de contenu annoncé par l'API de personnages ou de cosmétiques.
    /// Il porte l'empreinte, la taille et la route du paquet déclaré par le serveur, sans identité inventée.</summary>
    public struct UI2ContenuDescripteur
    {
        /// <summary>Étiquette du journal de refus d'un descripteur.</summary>
        public const string Tag = "UI2_DESCRIPTEUR_CONTENU";

        /// <summary>Préfixe réservé aux différents personnages.</summary>
        public const string PrefixePersonnage = "chr_";
        /// <summary>Préfixe réservé aux cosmétiques.</summary>
        public const string PrefixeCosmetique = "cos_";
        /// <summary>Première partie de la route des contenus personnages.</summary>
        public const string PrefixeDeContenuPersonnage = "/content/characters/";
        /// <summary>Première partie de la route des contenus cosmétiques.</summary>
        public const string PrefixeDeContenuCosmetique = "/content/cosmetics/";
        /// <summary>Version de format du paquet lue par ce client.</summary>
        public const int VersionDeFormatLue = 1;

        /// <summary>Sorte de contenu : personnages (chr_) ou cosmétiques (cos_).
        /// Aucune = descripteur non identifié, de sorte qu'une carte vide ou
        /// corrompue n'atteint jamais l'installateur par accident.</summary>
        public enum Sorte
        {
            Aucune = 0,
            Personnage = 1,
            Cosmetique = 2,
        }

        public Sorte sorte;
        /// <summary>Identifiant stable du contenu. Non vide pour un descripteur valide.</summary>
        public string id;
        /// <summary>Version de format du paquet attendu. Zéro (non annoncée) ou 1 sont acceptés.</summary>
        public int packageFormatVersion;
        /// <summary>SHA-256 du paquet en hexadécimal.</summary>
        public string packageSha256;
        /// <summary>Taille annoncée du paquet.</summary>
        public long packageBytes;
        /// <summary>Plafond dur imposé par l'application à toute annonce d'octets (64 MiB).
        /// Un descripteur déclarant davantage est rejeté.</summary>
        public static long PlafondDOctetsAnnonces { get { return 67108864L; } }
        /// <summary>Route relative du paquet.</summary>
        public string packageUrl;
        /// <summary>URL du portrait associée au personnage, vide si non disponible.</summary>
        public string portraitUrl;

        /// <summary>Préfixe documenté de l'identifiant pour une sorte donnée : pas de mélange
        /// « cos_ » avec personnage, ni « chr_ » avec cosmétique.</summary>
        public static string PrefixeDIdentifiant(Sorte sorte)
        {
            if (sorte == Sorte.Personnage) { return PrefixePersonnage; }
            if (sorte == Sorte.Cosmetique) { return PrefixeCosmetique; }
            return string.Empty;
        }

        /// <summary>Préfixe de l'URL de contenu : un paquet étranger à cette route est refusé.</summary>
        public static string PrefixeDeContenu(Sorte sorte)
        {
            if (sorte == Sorte.Personnage) { return PrefixeDeContenuPersonnage; }
            if (sorte == Sorte.Cosmetique) { return PrefixeDeContenuCosmetique; }
            return string.Empty;
        }

        /// <summary>Sorte indiquée par le préfixe de l'identifiant.
        /// Retourne <see cref="Sorte.Aucune"/> si le préfixe est inconnu ou vide.</summary>
        public static Sorte SorteDeLIdentifiant(string identifiant)
        {
            if (string.IsNullOrEmpty(identifiant))
            {
                return Sorte.Aucune;
            }
            if (identifiant.StartsWith(PrefixePersonnage, StringComparison.Ordinal))
            {
                return Sorte.Personnage;
            }
            if (identifiant.StartsWith(PrefixeCosmetique, StringComparison.Ordinal))
            {
                return Sorte.Cosmetique;
            }
            return Sorte.Aucune;
        }

        /// <summary>Route attendue de paquet pour un identifiant et une sorte donnés. Ne dépend
        /// pas de ce que l'API déclare. Vide si sorte non résoluble.</summary>
        public static string RouteDePaquetAttendue(Sorte sorte, string identifiant)
        {
            string prefixe = PrefixeDeContenu(sorte);
            if (prefixe.Length == 0) { return string.Empty; }
            // A null id yields the prefix followed by "/package", which fails Valide because the
            // id check comes first.
            return prefixe + (identifiant ?? string.Empty) + "/package";
        }

        /// <summary>Route attendue du portrait, miroir de <see cref="RouteDePaquetAttendue"/>.</summary>
        public static string RouteDePortraitAttendue(Sorte sorte, string identifiant)
        {
            string prefixe = PrefixeDeContenu(sorte);
            if (prefixe.Length == 0) { return string.Empty; }
            return prefixe + (identifiant ?? string.Empty) + "/portrait";
        }

        /// <summary>Vérifie qu'une route d'URL respecte la grammaire relative et est exactement
        /// la route documentée pour l'identifiant et la sorte.</summary>
        public static bool RouteConforme(Sorte sorte, string identifiant, string route,
            string routeAttendue)
        {
            // Any empty input fails here, so a rebuilt route with an unresolved kind never
            // matches.
            if (sorte == Sorte.Aucune || string.IsNullOrEmpty(identifiant)
                || string.IsNullOrEmpty(route) || string.IsNullOrEmpty(routeAttendue))
            {
                return false;
            }
            // Grammaire d'URL relative vérifiée avant la comparaison à la route attendue.
            if (!UI2Loadout.GrammaireDeRouteRelativeConforme(route)) { return false; }
            // Comparaison exacte (route entière, pas de variante de casse, pas de suffixe ajouté) entre
            // l'URL annoncée et la route reconstituée depuis l'id confirmé.
            return string.Equals(route, routeAttendue, StringComparison.Ordinal);
        }

        /// <summary>Vrai si la version de format vaut 0 (non annoncée) ou 1.
        /// Un format inconnu n'est jamais réinterprété.</summary>
        public bool VersionAcceptable
        {
            // Zero means not announced; 2 or more is refused rather than read as format 1.
            get { return packageFormatVersion == 0 || packageFormatVersion == 1; }
        }

        /// <summary>Descripteur structurellement complet, bien formé, prêt à être consommé par l'installateur.</summary>
        public bool Valide
        {
            get
            {
                if (sorte == Sorte.Aucune || string.IsNullOrEmpty(id)) { return false; }
                // The id prefix must match the declared kind; a "cos_" id with kind Personnage is
                // refused.
                if (SorteDeLIdentifiant(id) != sorte) { return false; }
                if (!VersionAcceptable) { return false; }
                if (!UI2Loadout.ShaValide(packageSha256)) { return false; }
                // Zero bytes is allowed; negative values, or more than 67108864 (64 MiB), are
                // refused.
                if (packageBytes < 0 || packageBytes > PlafondDOctetsAnnonces) { return false; }
                // Route du paquet RECONSTITUÉE depuis l'identifiant confirmé et comparée à
                // l'URL annoncée (même forme que pour le portrait). Un préfixe de chemin seul
                // n'aurait pas refoulé un id bien préfixé pointant vers une autre ressource.
                if (!RouteConforme(sorte, id, packageUrl, RouteDePaquetAttendue(sorte, id)))
                {
                    return false;
                }
                // An empty portrait is allowed; when present, it must be exactly ".../portrait"
                // for the same id.
                if (!string.IsNullOrEmpty(portraitUrl))
                {
                    if (!RouteConforme(sorte, id, portraitUrl, RouteDePortraitAttendue(sorte, id)))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>Lit un descripteur JSON minimal sans dépendance externe ; les champs absents
        /// restent vides ou nuls et un descripteur invalide est signalé dans le journal.</summary>
        public static UI2ContenuDescripteur Lire(string objetJson, Sorte sorteAttendue)
        {
            UI2ContenuDescripteur descripteur = new UI2ContenuDescripteur
            {
                id = string.Empty,
                packageSha256 = string.Empty,
                packageUrl = string.Empty,
                portraitUrl = string.Empty,
            };
            string valeur = (objetJson ?? string.Empty).Trim();
            // Anything not starting with "{" gives the empty descriptor, whose kind Aucune is
            // never Valide.
            if (valeur.Length == 0 || valeur[0] != '{') { return descripteur; }

            string sorteTexte = UI2Loadout.ChaineOuVide(UI2Loadout.ValeurAuPremierNiveau(valeur, "kind"));
            // An explicit but unknown kind gives Aucune instead of falling back to the expected
            // kind.
            descripteur.sorte = SorteDuTexte(sorteTexte, sorteAttendue);
            descripteur.id = UI2Loadout.ChaineOuVide(UI2Loadout.ValeurAuPremierNiveau(valeur, "id"));
            // The "id" key wins; "character_id" is read only when "id" is absent or empty.
            if (descripteur.id.Length == 0)
            {
                // Variante qui n'a pas encore migré son générateur : l'identité est encore « character_id ».
                descripteur.id = UI2Loadout.ChaineOuVide(UI2Loadout.ValeurAuPremierNiveau(valeur, "character_id"));
            }
            descripteur.packageSha256 = UI2Loadout.ChaineOuVide(UI2Loadout.ValeurAuPremierNiveau(valeur, "package_sha256"));
            descripteur.packageUrl = UI2Loadout.ChaineOuVide(UI2Loadout.ValeurAuPremierNiveau(valeur, "package_url"));
            descripteur.portraitUrl = UI2Loadout.ChaineOuVide(UI2Loadout.ValeurAuPremierNiveau(valeur, "portrait_url"));
            descripteur.packageFormatVersion = (int)EntierOuZero(
                UI2Loadout.ValeurAuPremierNiveau(valeur, "package_format_version"));
            descripteur.packageBytes = EntierOuZero(
                UI2Loadout.ValeurAuPremierNiveau(valeur, "package_bytes"));

            // An invalid descriptor is still returned; callers must check Valide. The log masks
            // the URL and prints only a prefix of the hash.
            if (!descripteur.Valide)
            {
                UnityEngine.Debug.LogWarning(
                    "[BBBUI2] " + Tag + "_REFUSE sorte=" + descripteur.sorte + " attendue=" + sorteAttendue
                    + " id=" + (descripteur.id.Length == 0 ? "(vide)" : descripteur.id)
                    + " version=" + descripteur.packageFormatVersion.ToString()
                    + " octets=" + descripteur.packageBytes.ToString()
                    + " url=" + UI2Loadout.MasquerUneUrl(descripteur.packageUrl)
                    + " sha=" + UI2Loadout.Prefixe(descripteur.packageSha256)
                    + " raison=descripteur-hors-grammaire");
            }
            return descripteur;
        }

        /// <summary>Convertit une entrée du premier niveau « characters » en descripteur explicite.</summary>
        public static UI2ContenuDescripteur DuPersonnage(UI2Loadout.PersonnageGenere personnage)
        {
            // The byte count and the format version stay at zero here, which Valide accepts as not
            // announced.
            return new UI2ContenuDescripteur
            {
                sorte = Sorte.Personnage,
                id = personnage.characterId ?? string.Empty,
                packageSha256 = personnage.packageSha256 ?? string.Empty,
                packageUrl = personnage.packageUrl ?? string.Empty,
                portraitUrl = string.Empty,
            };
        }

        /// <summary>Convertit le descripteur en identité de personnage utilisée par la machine à états.</summary>
        public UI2Loadout.PersonnageGenere VersPersonnage()
        {
            return new UI2Loadout.PersonnageGenere
            {
                characterId = sorte == Sorte.Personnage ? (id ?? string.Empty) : string.Empty,
                packageSha256 = packageSha256 ?? string.Empty,
                packageUrl = packageUrl ?? string.Empty,
            };
        }

        /// <summary>Construit le descripteur d'une pièce cosmétique annoncée par l'API.
        /// La route du portrait reste vide sans 'avecPortrait'.</summary>
        public static UI2ContenuDescripteur DeLaPiece(string pieceId, string packageSha256,
            long packageBytes, int packageFormatVersion, bool avecPortrait)
        {
            UI2ContenuDescripteur descripteur = new UI2ContenuDescripteur();
            descripteur.sorte = Sorte.Cosmetique;
            descripteur.id = pieceId ?? string.Empty;
            descripteur.packageSha256 = packageSha256 ?? string.Empty;
            descripteur.packageBytes = packageBytes;
            descripteur.packageFormatVersion = packageFormatVersion;
            // Routes are rebuilt from the id, so these always match the expected route; validity
            // then depends on the id, the hash and the size.
            descripteur.packageUrl = RouteDePaquetAttendue(Sorte.Cosmetique, descripteur.id);
            descripteur.portraitUrl = avecPortrait
                ? RouteDePortraitAttendue(Sorte.Cosmetique, descripteur.id)
                : string.Empty;
            return descripteur;
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(id)
                ? "(aucun)"
                : sorte + ":" + id + "@" + UI2Loadout.Prefixe(packageSha256);
        }

        private static Sorte SorteDuTexte(string kind, Sorte sorteAttendue)
        {
            // « kind » absent : on retient la sorte attendue.
            if (string.IsNullOrEmpty(kind)) { return sorteAttendue; }
            // The comparison ignores case, and "creature" maps to Personnage like "character".
            if (string.Equals(kind, "character", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "creature", StringComparison.OrdinalIgnoreCase))
            {
                return Sorte.Personnage;
            }
            if (string.Equals(kind, "cosmetic", StringComparison.OrdinalIgnoreCase))
            {
                return Sorte.Cosmetique;
            }
            return Sorte.Aucune;
        }

        private static long EntierOuZero(string brut)
        {
            string valeur = (brut ?? string.Empty).Trim();
            if (valeur.Length == 0) { return 0; }
            long entier;
            // Unparsable or out-of-range text becomes 0, which is the "not announced" version and
            // a zero size.
            return long.TryParse(valeur, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out entier) ? entier : 0L;
        }
    }
}
