using System;
using System.Collections.Generic;
using System.Text;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le loadout servi d'un joueur et les lectures JSON qui le portent : valeurs brutes du
    /// premier niveau, chaînes, empreintes et routes relatives des paquets.
    ///
    /// Aucune dépendance Unity : la grammaire se lit sans scène.
    /// </summary>
    public static class UI2Loadout
    {
        public const int LongueurDuPrefixe = 12;
        public const int LongueurDUneEmpreinte = 64;
        public const int LongueurMasqueeMaximum = 96;

        /// <summary>Le personnage généré porté par un loadout : son id, son paquet et son empreinte.</summary>
        public struct PersonnageGenere
        {
            public string characterId;
            public string packageSha256;
            public string packageUrl;

            /// <summary>Un id, une empreinte bien formée et une route relative conforme.</summary>
            public bool Valide
            {
                get
                {
                    return !string.IsNullOrEmpty(characterId)
                        && ShaValide(packageSha256)
                        && GrammaireDeRouteRelativeConforme(packageUrl);
                }
            }
        }

        /// <summary>L'apparence servie d'un joueur : sa créature, ses clés par emplacement, son personnage.</summary>
        public sealed class Apparence
        {
            public bool servi;
            public string creatureId = string.Empty;
            public string chapeaux = string.Empty;
            public string lunettes = string.Empty;
            public string chaussures = string.Empty;
            public string boomerangs = string.Empty;
            public PersonnageGenere personnage;
        }

        /// <summary>La tenue d'une apparence ; une apparence non servie est nue.</summary>
        public static UI2Tenue TenueDe(Apparence apparence)
        {
            if (apparence == null || !apparence.servi) return UI2Tenue.Nue;
            return UI2Tenue.DesClefs(apparence.chapeaux, apparence.lunettes,
                apparence.chaussures, apparence.boomerangs);
        }

        /// <summary>La route du paquet d'un personnage, reconstruite depuis son id.</summary>
        public static string RouteDePaquetAttendue(string characterId)
        {
            return UI2ContenuDescripteur.RouteDePaquetAttendue(UI2ContenuDescripteur.Sorte.Personnage, characterId);
        }

        /// <summary>Les premiers caractères d'une empreinte, pour le journal.</summary>
        public static string Prefixe(string sha)
        {
            if (string.IsNullOrEmpty(sha)) return "(aucun)";
            return sha.Length > LongueurDuPrefixe ? sha.Substring(0, LongueurDuPrefixe) : sha;
        }

        /// <summary>Une empreinte sha256 : 64 chiffres hexadécimaux minuscules.</summary>
        public static bool ShaValide(string sha)
        {
            if (sha == null || sha.Length != LongueurDUneEmpreinte) return false;
            for (int i = 0; i < sha.Length; i++)
            {
                char c = sha[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        /// <summary>
        /// Une route relative à la base : un seul « / » de tête, des segments non vides faits de
        /// lettres, chiffres et « - . _ ~ », ni « .. », ni requête, ni fragment, ni échappement.
        /// </summary>
        public static bool GrammaireDeRouteRelativeConforme(string route)
        {
            if (string.IsNullOrEmpty(route) || route[0] != '/' || route.Length < 2) return false;
            string[] segments = route.Substring(1).Split('/');
            for (int s = 0; s < segments.Length; s++)
            {
                string segment = segments[s];
                if (segment.Length == 0 || segment == "." || segment == "..") return false;
                for (int i = 0; i < segment.Length; i++)
                {
                    char c = segment[i];
                    bool permis = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                        || c == '-' || c == '.' || c == '_' || c == '~';
                    if (!permis) return false;
                }
            }
            return true;
        }

        /// <summary>Une URL pour le journal : sans requête, sans fragment, sans identité, bornée.</summary>
        public static string MasquerUneUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "(vide)";
            string masquee = url;
            int coupe = masquee.IndexOfAny(new[] { '?', '#' });
            if (coupe >= 0) masquee = masquee.Substring(0, coupe) + "?…";
            int schema = masquee.IndexOf("://", StringComparison.Ordinal);
            int arobase = schema >= 0 ? masquee.IndexOf('@', schema + 3) : -1;
            int finDeLHote = schema >= 0 ? masquee.IndexOf('/', schema + 3) : -1;
            if (arobase >= 0 && (finDeLHote < 0 || arobase < finDeLHote))
                masquee = masquee.Substring(0, schema + 3) + "…@" + masquee.Substring(arobase + 1);
            if (masquee.Length > LongueurMasqueeMaximum) masquee = masquee.Substring(0, LongueurMasqueeMaximum) + "…";
            return masquee;
        }

        /// <summary>
        /// Le texte d'une chaîne JSON brute, échappements résolus ; vide pour toute autre valeur.
        /// </summary>
        public static string ChaineOuVide(string brut)
        {
            string ligne = (brut ?? string.Empty).Trim();
            if (ligne.Length < 2 || ligne[0] != '"' || ligne[ligne.Length - 1] != '"') return string.Empty;
            var sortie = new StringBuilder(ligne.Length);
            for (int i = 1; i < ligne.Length - 1; i++)
            {
                char c = ligne[i];
                if (c != '\\' || i + 1 >= ligne.Length - 1)
                {
                    sortie.Append(c);
                    continue;
                }
                char e = ligne[++i];
                switch (e)
                {
                    case 'n': sortie.Append('\n'); break;
                    case 'r': sortie.Append('\r'); break;
                    case 't': sortie.Append('\t'); break;
                    case 'b': sortie.Append('\b'); break;
                    case 'f': sortie.Append('\f'); break;
                    case 'u':
                        int code;
                        if (i + 4 <= ligne.Length - 2
                            && int.TryParse(ligne.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.InvariantCulture, out code))
                        {
                            sortie.Append((char)code);
                            i += 4;
                        }
                        else return string.Empty;
                        break;
                    default: sortie.Append(e); break;
                }
            }
            return sortie.ToString();
        }

        /// <summary>
        /// La valeur brute (texte JSON intact) d'une clé du premier niveau d'un objet ; null si
        /// l'objet n'a pas la clé ou n'est pas un objet.
        /// </summary>
        public static string ValeurAuPremierNiveau(string objet, string cle)
        {
            if (string.IsNullOrEmpty(objet) || cle == null) return null;
            int index = SauterLesBlancs(objet, 0);
            if (index >= objet.Length || objet[index] != '{') return null;
            index++;
            while (true)
            {
                index = SauterLesBlancs(objet, index);
                if (index >= objet.Length || objet[index] == '}') return null;
                if (objet[index] == ',') { index++; continue; }
                if (objet[index] != '"') return null;
                int finDeClef = FinDeChaine(objet, index);
                if (finDeClef < 0) return null;
                string clef = ChaineOuVide(objet.Substring(index, finDeClef - index + 1));
                index = SauterLesBlancs(objet, finDeClef + 1);
                if (index >= objet.Length || objet[index] != ':') return null;
                index = SauterLesBlancs(objet, index + 1);
                int finDeValeur = FinDeValeur(objet, index);
                if (finDeValeur <= index) return null;
                if (string.Equals(clef, cle, StringComparison.Ordinal))
                    return objet.Substring(index, finDeValeur - index).Trim();
                index = finDeValeur;
            }
        }

        /// <summary>
        /// Les valeurs brutes de toutes les clés de ce nom, à toute profondeur, dans l'ordre du texte.
        /// </summary>
        public static List<string> ValeursBrutes(string json, string cle)
        {
            var valeurs = new List<string>();
            if (string.IsNullOrEmpty(json) || cle == null) return valeurs;
            int index = 0;
            while (index < json.Length)
            {
                if (json[index] != '"') { index++; continue; }
                int fin = FinDeChaine(json, index);
                if (fin < 0) break;
                int apres = SauterLesBlancs(json, fin + 1);
                if (apres < json.Length && json[apres] == ':'
                    && string.Equals(ChaineOuVide(json.Substring(index, fin - index + 1)), cle, StringComparison.Ordinal))
                {
                    int debut = SauterLesBlancs(json, apres + 1);
                    int finDeValeur = FinDeValeur(json, debut);
                    if (finDeValeur <= debut) break;
                    valeurs.Add(json.Substring(debut, finDeValeur - debut).Trim());
                    // Une valeur objet se relit aussi : ses clés imbriquées comptent.
                    index = debut;
                    if (json[debut] != '{' && json[debut] != '[') index = finDeValeur;
                    else index = debut + 1;
                    continue;
                }
                index = fin + 1;
            }
            return valeurs;
        }

        private static int SauterLesBlancs(string json, int index)
        {
            while (index < json.Length && char.IsWhiteSpace(json[index])) index++;
            return index;
        }

        private static int FinDeChaine(string json, int debut)
        {
            for (int i = debut + 1; i < json.Length; i++)
            {
                if (json[i] == '\\') { i++; continue; }
                if (json[i] == '"') return i;
            }
            return -1;
        }

        /// <summary>Fin EXCLUSIVE de la valeur commençant en <c>debut</c>.</summary>
        private static int FinDeValeur(string json, int debut)
        {
            if (debut < 0 || debut >= json.Length) return -1;
            char lettre = json[debut];
            if (lettre == '"')
            {
                int fin = FinDeChaine(json, debut);
                return fin < 0 ? -1 : fin + 1;
            }
            if (lettre == '{' || lettre == '[')
            {
                int profondeur = 0;
                for (int i = debut; i < json.Length; i++)
                {
                    char c = json[i];
                    if (c == '"')
                    {
                        int finDeChaine = FinDeChaine(json, i);
                        if (finDeChaine < 0) return -1;
                        i = finDeChaine;
                        continue;
                    }
                    if (c == '{' || c == '[') profondeur++;
                    else if (c == '}' || c == ']')
                    {
                        profondeur--;
                        if (profondeur == 0) return i + 1;
                    }
                }
                return -1;
            }
            int mot = debut;
            while (mot < json.Length && json[mot] != ',' && json[mot] != '}' && json[mot] != ']'
                && !char.IsWhiteSpace(json[mot]))
                mot++;
            return mot <= debut ? -1 : mot;
        }
    }
}
