/*
 * Parses a JSON text by hand to pull out the fields of its outermost object, either to build a
 * shell policy or to test whether a named field holds an object. Lire first runs the strict check
 * TrySauterUneStructure over the whole document and only then collects fields. PorteUnObjet and
 * the expected-protocol reader rely on the lenient scan ChampsDePremierNiveau alone. That scan
 * walks the text once with a shared index: it reads names and strings through TryLireTexte, copies
 * nested objects and arrays whole, and keeps other values as raw text. Its ref flag objetValide
 * turns true only when the closing brace is reached, so callers can tell a complete object from a
 * cut-off one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SOLVEDEX.Online
{
    // Lecture des champs de premier niveau d'un document JSON.
    // Elle sert a la politique de coquille et a la lecture du protocole attendu.
    public static class SolvedexLecteurDePolitiqueDeCoquille
    {
        public const string ChampProtocoleActif = "active_protocol_version";
        public const string ChampLienDeTelechargement = "download_url";
        public const string ChampCoquilleLaPlusRecente = "latest_shell_id";
        public const string ChampCoquilleMinimale = "minimum_shell_id";
        public const string ChampLienDeConfidentialite = "privacy_url";

        /// <summary>
        /// Returns true only when the outer object closes and the first field named nom whose value
        /// is a structure holds an object rather than an array. Fields with that name but a scalar
        /// value are skipped, so {"a":1,"a":{}} gives true while {"a":[],"a":{}} gives false.
        /// </summary>
        public static bool PorteUnObjet(string corps, string nom)
        {
            if (string.IsNullOrEmpty(corps) || string.IsNullOrEmpty(nom))
            {
                return false;
            }
            var objetValide = false;
            var champs = ChampsDePremierNiveau(corps, ref objetValide);
            // The fields are gathered before validity is checked, but a document whose closing
            // brace is never reached is rejected even if the field appeared before the break.
            if (!objetValide)
            {
                return false;
            }
            for (var i = 0; i < champs.Count; i++)
            {
                if (champs[i].Nom == nom && champs[i].EstUneStructure)
                {
                    var valeur = champs[i].Valeur;
                    // The value is the raw source slice starting at its opening bracket, so its
                    // first non-blank character tells an object from an array.
                    return !string.IsNullOrEmpty(valeur) &&
                        SauterLesBlancs(valeur, 0) < valeur.Length &&
                        valeur[SauterLesBlancs(valeur, 0)] == '{';
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a policy only from a body that is one complete, well-formed JSON object followed
        /// by nothing but whitespace; empty, malformed or trailing-content input yields NonRecue.
        /// The whole body is checked first because the field scan below accepts raw values
        /// unchecked and stops silently on bad syntax.
        /// </summary>
        public static SolvedexPolitiqueDeCoquille Lire(string corps)
        {
            if (string.IsNullOrEmpty(corps))
            {
                return SolvedexPolitiqueDeCoquille.NonRecue();
            }
            var index = SauterLesBlancs(corps, 0);
            if (index >= corps.Length || corps[index] != '{' ||
                !TrySauterUneStructure(corps, ref index) ||
                SauterLesBlancs(corps, index) != corps.Length)
            {
                return SolvedexPolitiqueDeCoquille.NonRecue();
            }
            var protocole = -1;
            string findeVie = null;
            string plusRecente = null;
            string minimale = null;
            string confidentialite = null;
            var objetValide = false;
            // Fields are applied in document order. With duplicate names, the last one counts for
            // the text fields, and a later field that is not text resets that value to null; the
            // protocol changes only on a field that parses.
            foreach (var champ in ChampsDePremierNiveau(corps, ref objetValide))
            {
                if (champ.Nom == ChampProtocoleActif)
                {
                    int valeur;
                    // EstUnNombre admits only digits and signs, so a quoted "3" or a raw 3.0
                    // leaves the protocol at -1 while a raw 3 gives 3. TryParse also rejects
                    // values outside the int range, such as 99999999999.
                    if (champ.EstUnNombre &&
                        int.TryParse(
                            champ.Valeur,
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out valeur))
                    {
                        protocole = valeur;
                    }
                }
                else if (champ.Nom == ChampLienDeTelechargement)
                {
                    findeVie = champ.EstUnTexte ? champ.Valeur : null;
                }
                else if (champ.Nom == ChampCoquilleLaPlusRecente)
                {
                    plusRecente = champ.EstUnTexte ? champ.Valeur : null;
                }
                else if (champ.Nom == ChampCoquilleMinimale)
                {
                    minimale = champ.EstUnTexte ? champ.Valeur : null;
                }
                else if (champ.Nom == ChampLienDeConfidentialite)
                {
                    confidentialite = champ.EstUnTexte ? champ.Valeur : null;
                }
            }
            if (!objetValide)
            {
                return SolvedexPolitiqueDeCoquille.NonRecue();
            }
            return SolvedexPolitiqueDeCoquille.Servie(
                protocole,
                findeVie,
                plusRecente,
                minimale,
                confidentialite);
        }

        // Champ de premier niveau d'un document JSON : valeur texte, structure complete
        // ou valeur brute.
        // L'ordre des champs du document est respecte, les doublons sont conserves.
        internal readonly struct ChampDePremierNiveau
        {
            public ChampDePremierNiveau(
                string nom,
                string valeur,
                bool estUnTexte,
                bool estUnNombre)
                : this(nom, valeur, estUnTexte, estUnNombre, false)
            {
            }

            public ChampDePremierNiveau(
                string nom,
                string valeur,
                bool estUnTexte,
                bool estUnNombre,
                bool estUneStructure)
            {
                Nom = nom;
                Valeur = valeur;
                EstUnTexte = estUnTexte;
                EstUnNombre = estUnNombre;
                EstUneStructure = estUneStructure;
            }

            public string Nom { get; }
            public string Valeur { get; }
            public bool EstUnTexte { get; }
            public bool EstUnNombre { get; }
            public bool EstUneStructure { get; }
        }

        /// <summary>
        /// Scans the outermost object of corps from its first non-blank character, adding one entry
        /// per name/value pair and moving a single index past each. Any syntax it does not expect
        /// ends the scan and returns the entries read so far, leaving objetValide unchanged.
        /// objetValide is only ever set to true, so callers pass it in as false.
        /// </summary>
        internal static List<ChampDePremierNiveau> ChampsDePremierNiveau(
            string corps,
            ref bool objetValide)
        {
            var champs = new List<ChampDePremierNiveau>();
            var index = SauterLesBlancs(corps, 0);
            if (index >= corps.Length || corps[index] != '{')
            {
                return champs;
            }
            index = index + 1;
            while (true)
            {
                index = SauterLesBlancs(corps, index);
                if (index >= corps.Length)
                {
                    return champs;
                }
                if (corps[index] == '}')
                {
                    objetValide = true;
                    return champs;
                }
                // A comma is skipped on its own and the loop goes on to read the next name.
                if (corps[index] == ',')
                {
                    index = index + 1;
                    continue;
                }
                if (corps[index] != '"')
                {
                    return champs;
                }
                string nom;
                if (!TryLireTexte(corps, ref index, out nom))
                {
                    return champs;
                }
                index = SauterLesBlancs(corps, index);
                if (index >= corps.Length || corps[index] != ':')
                {
                    return champs;
                }
                index = index + 1;
                index = SauterLesBlancs(corps, index);
                if (index >= corps.Length)
                {
                    return champs;
                }
                var premier = corps[index];
                if (premier == '"')
                {
                    string valeur;
                    if (!TryLireTexte(corps, ref index, out valeur))
                    {
                        return champs;
                    }
                    champs.Add(new ChampDePremierNiveau(nom, valeur, true, false));
                }
                else if (premier == '{' || premier == '[')
                {
                    var debut = index;
                    if (!TrySauterUneStructure(corps, ref index))
                    {
                        return champs;
                    }
                    champs.Add(new ChampDePremierNiveau(
                        nom,
                        corps.Substring(debut, index - debut),
                        false,
                        false,
                        true));
                }
                else
                {
                    // Numbers, true, false and null are taken raw up to the next comma, closing
                    // brace or whitespace, without further checks; EstUnNombre then marks whether
                    // the slice looks numeric.
                    var debut = index;
                    while (index < corps.Length &&
                           corps[index] != ',' &&
                           corps[index] != '}' &&
                           !char.IsWhiteSpace(corps[index]))
                    {
                        index = index + 1;
                    }
                    var brut = corps.Substring(debut, index - debut);
                    champs.Add(new ChampDePremierNiveau(nom, brut, false, EstUnNombre(brut)));
                }
            }
        }

        /// <summary>
        /// Loose test: any non-empty run of digits and signs counts, so -12 and 7 pass while 1.5,
        /// 1e3 and true do not. char.IsDigit also accepts non-ASCII decimal digits.
        /// </summary>
        private static bool EstUnNombre(string brut)
        {
            if (string.IsNullOrEmpty(brut))
            {
                return false;
            }
            for (var i = 0; i < brut.Length; i++)
            {
                var caractere = brut[i];
                if (!char.IsDigit(caractere) && caractere != '-' && caractere != '+')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Moves index from an opening '{' or '[' to just past its matching close, checking JSON
        /// syntax on the way; on false, index is left wherever scanning stopped. Callers place
        /// index on a bracket, and any other character would be handled like '['. profondeur counts
        /// nesting and reaching 64 fails, so starting at 0 allows at most 63 nested levels below
        /// the outer structure.
        /// </summary>
        private static bool TrySauterUneStructure(
            string corps,
            ref int index,
            int profondeur = 0)
        {
            if (profondeur >= 64 || index >= corps.Length)
            {
                return false;
            }
            var objet = corps[index] == '{';
            var fermeture = objet ? '}' : ']';
            index = SauterLesBlancs(corps, index + 1);
            // An empty structure such as {} or [ ] is accepted here, before the loop that expects
            // a member.
            if (index < corps.Length && corps[index] == fermeture)
            {
                index = index + 1;
                return true;
            }
            while (true)
            {
                if (objet)
                {
                    string nom;
                    // Object members need a quoted name, so a trailing comma before '}' fails
                    // here. In an array, a trailing comma reaches TrySauterValeur with an empty
                    // raw slice, which also fails.
                    if (!TryLireTexte(corps, ref index, out nom))
                    {
                        return false;
                    }
                    index = SauterLesBlancs(corps, index);
                    if (index >= corps.Length || corps[index++] != ':')
                    {
                        return false;
                    }
                }
                if (!TrySauterValeur(corps, ref index, profondeur + 1))
                {
                    return false;
                }
                index = SauterLesBlancs(corps, index);
                if (index >= corps.Length)
                {
                    return false;
                }
                if (corps[index] == fermeture)
                {
                    index = index + 1;
                    return true;
                }
                if (corps[index++] != ',')
                {
                    return false;
                }
                index = SauterLesBlancs(corps, index);
            }
        }

        /// <summary>
        /// Skips one value of any kind. Raw values must be exactly true, false, null or a JSON
        /// number, so 01, +1, .5 and NaN are refused while -0.5e3 passes. Unlike the top-level
        /// scan, ']' also ends a raw value here because the value may sit inside an array.
        /// </summary>
        private static bool TrySauterValeur(string corps, ref int index, int profondeur)
        {
            index = SauterLesBlancs(corps, index);
            if (index >= corps.Length)
            {
                return false;
            }
            if (corps[index] == '{' || corps[index] == '[')
            {
                return TrySauterUneStructure(corps, ref index, profondeur);
            }
            if (corps[index] == '"')
            {
                string ignore;
                return TryLireTexte(corps, ref index, out ignore);
            }
            var debut = index;
            while (index < corps.Length &&
                   corps[index] != ',' &&
                   corps[index] != '}' &&
                   corps[index] != ']' &&
                   !char.IsWhiteSpace(corps[index]))
            {
                index = index + 1;
            }
            var brut = corps.Substring(debut, index - debut);
            return brut == "true" || brut == "false" || brut == "null" ||
                System.Text.RegularExpressions.Regex.IsMatch(
                    brut,
                    @"\A-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?\z");
        }

        private static bool TryLireTexte(string corps, ref int index, out string valeur)
        {
            valeur = null;
            if (index >= corps.Length || corps[index] != '"')
            {
                return false;
            }
            index = index + 1;
            var texte = new StringBuilder();
            while (index < corps.Length)
            {
                var caractere = corps[index];
                if (caractere == '"')
                {
                    index = index + 1;
                    valeur = texte.ToString();
                    return true;
                }
                if (caractere == '\\')
                {
                    index = index + 1;
                    if (index >= corps.Length)
                    {
                        return false;
                    }
                    var echappement = corps[index];
                    switch (echappement)
                    {
                        case 'n':
                            texte.Append('\n');
                            break;
                        case 't':
                            texte.Append('\t');
                            break;
                        case 'r':
                            texte.Append('\r');
                            break;
                        case 'b':
                            texte.Append('\b');
                            break;
                        case 'f':
                            texte.Append('\f');
                            break;
                        case 'u':
                            if (index + 4 >= corps.Length)
                            {
                                return false;
                            }
                            int code;
                            if (!int.TryParse(
                                    corps.Substring(index + 1, 4),
                                    NumberStyles.HexNumber,
                                    CultureInfo.InvariantCulture,
                                    out code))
                            {
                                return false;
                            }
                            texte.Append((char)code);
                            // Moves onto the last hex digit; the shared increment after the switch
                            // then steps past it.
                            index = index + 4;
                            break;
                        case '"':
                        case '/':
                        case '\\':
                            texte.Append(echappement);
                            break;
                        default:
                            return false;
                    }
                    index = index + 1;
                    continue;
                }
                if (caractere < 0x20)
                {
                    return false;
                }
                texte.Append(caractere);
                index = index + 1;
            }
            return false;
        }

        /// <summary>
        /// Skips only the four JSON whitespace characters, unlike the char.IsWhiteSpace test that
        /// ends raw values. It returns corps.Length when only blanks remain.
        /// </summary>
        private static int SauterLesBlancs(string corps, int index)
        {
            while (index < corps.Length &&
                   (corps[index] == ' ' || corps[index] == '\t' ||
                    corps[index] == '\r' || corps[index] == '\n'))
            {
                index = index + 1;
            }
            return index;
        }
    }
}
