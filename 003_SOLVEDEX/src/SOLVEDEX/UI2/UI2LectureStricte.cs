/*
 * Checks the shape of raw JSON fragments by scanning the text by hand rather than building a tree.
 * The scalar readers (string, integer, boolean, instant, enum word) each trim the input, accept
 * only one exact form and otherwise return false with a default out value. The object and array
 * checks are built on three private scanners. FinDeChaine finds a closing quote, ApresLeDeuxPoints
 * finds where a key's value starts, and FinDeValeur finds the exclusive end of any value.
 * ClefsDuPremierNiveau and TryElements use these scanners to walk one level of nesting. TryObjets
 * combines both walks. The class keeps no state between calls, and its refusals and unknown enum
 * words are reported as Unity warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Lecture stricte de la FORME d'une réponse serveur : un document hors
    /// contrat est refusé plutôt que lu à moitié.
    ///
    /// Aucune dépendance Unity hors journalisation : la grammaire se lit sans
    /// scène. Le contrôle des clés se limite au premier niveau d'un objet.
    /// </summary>
    public static class UI2LectureStricte
    {
        public const string Tag = "UI2_LECTURE_STRICTE";

        /// <summary>
        /// Lets LireUnEnum's caller tell a well-formed word outside the contract (Inconnue, which
        /// is logged) from a value that is not a usable string at all (HorsType).
        /// </summary>
        public enum LectureDEnum
        {
            Connue = 0,
            Inconnue = 1,
            HorsType = 2,
        }

        /// <summary>
        /// Going over 256 top-level keys or 512 array elements is a refusal; the 48 characters
        /// bound how much of an unknown value reaches the log.
        /// </summary>
        public const int ClefsMaximumParObjet = 256;
        public const int ElementsMaximumParTableau = 512;
        public const int LongueurJournaliseeMaximum = 48;

        /// <summary>La forme JSON d'un null servi.</summary>
        public static bool EstNulServi(string brut)
        {
            // Surrounding whitespace is ignored, but the comparison is ordinal, so "Null" or
            // "NULL" is not a served null; a C# null returns false.
            return brut != null
                && string.Equals(brut.Trim(), "null", StringComparison.Ordinal);
        }

        /// <summary>
        /// Chaîne STRICTE : un guillemet double doit ouvrir ET fermer la valeur.
        /// Un guillemet ouvrant non fermé est un refus, jamais une valeur.
        /// </summary>
        public static bool TryChaine(string brut, out string valeur)
        {
            valeur = string.Empty;
            var ligne = (brut ?? string.Empty).Trim();
            // Both the first and last characters must be double quotes and the length at least 2,
            // so a lone quote, "abc without its end, or abc" are all refused.
            if (ligne.Length < 2 || ligne[0] != '"' || ligne[ligne.Length - 1] != '"')
            {
                return false;
            }
            // Extracting the value is left to UI2Loadout.ChaineOuVide, which receives the trimmed
            // text with its quotes.
            valeur = UI2Loadout.ChaineOuVide(ligne);
            return true;
        }

        public static bool TryChaineNonVide(string brut, out string valeur)
        {
            // A quoted empty string passes TryChaine but is refused here.
            return TryChaine(brut, out valeur) && valeur.Length > 0;
        }

        /// <summary>
        /// Entier STRICT : chiffres seuls, un `-` de tête admis, ni `+` ni `.`.
        /// La longueur est bornée avant `Int32.TryParse`.
        /// </summary>
        public static bool TryEntier(string brut, out int valeur)
        {
            valeur = 0;
            var ligne = (brut ?? string.Empty).Trim();
            // Eleven characters is enough for any Int32 with its sign (-2147483648 is 11). A text
            // that fits the length but overflows, such as 99999999999, still fails in
            // int.TryParse.
            if (ligne.Length == 0 || ligne.Length > 11)
            {
                return false;
            }
            for (var i = 0; i < ligne.Length; i++)
            {
                var lettre = ligne[i];
                // A minus is accepted only in first place and never alone: "-5" passes, while "-"
                // and "5-" do not; "+5", "5.0" and "1e3" fail the digit test below.
                if (lettre == '-' && i == 0 && ligne.Length > 1)
                {
                    continue;
                }
                if (lettre < '0' || lettre > '9')
                {
                    return false;
                }
            }
            return int.TryParse(
                ligne,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out valeur);
        }

        /// <summary>Entier dans une plage fermée.</summary>
        public static bool TryEntierBorne(string brut, int mini, int maxi, out int valeur)
        {
            // Both bounds are inclusive: with 0 and 5, "5" passes and "6" fails. After a range
            // failure valeur still holds the parsed number, so only the return value counts.
            return TryEntier(brut, out valeur) && valeur >= mini && valeur <= maxi;
        }

        public static bool TryBooleen(string brut, out bool valeur)
        {
            valeur = false;
            var ligne = (brut ?? string.Empty).Trim();
            // Only the lowercase JSON literals are accepted; "True" or "1" are refused. A refusal
            // leaves valeur false, the same as a real "false", so callers must check the return.
            if (string.Equals(ligne, "true", StringComparison.Ordinal))
            {
                valeur = true;
                return true;
            }
            return string.Equals(ligne, "false", StringComparison.Ordinal);
        }

        /// <summary>
        /// Instant en chaîne, lu en UTC (supposé UTC sans fuseau).
        /// </summary>
        public static bool TryInstant(string brut, out DateTime utc)
        {
            utc = default(DateTime);
            string chaine;
            // The instant must be a non-empty JSON string; a bare number is refused.
            if (!TryChaineNonVide(brut, out chaine))
            {
                return false;
            }
            // AssumeUniversal reads a text without an offset as UTC. AdjustToUniversal converts a
            // text that has one, so a time written at +02:00 comes back two hours earlier.
            return DateTime.TryParse(
                chaine,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out utc);
        }

        public static bool EstObjet(string brut)
        {
            var ligne = (brut ?? string.Empty).Trim();
            // Only the outer characters are checked; the balance of what lies between them is left
            // to ClefsDuPremierNiveau.
            return ligne.Length >= 2 && ligne[0] == '{' && ligne[ligne.Length - 1] == '}';
        }

        /// <summary>
        /// Le premier niveau d'un objet n'a pas de clé en double, ni plus de
        /// <see cref="ClefsMaximumParObjet"/> clés.
        /// </summary>
        public static bool ClefsUniquesAuPremierNiveau(string objet, out string clefFautive)
        {
            clefFautive = string.Empty;
            // Null from the scanner means the text is not an object, or a string or value inside
            // it could not be delimited.
            var clefs = ClefsDuPremierNiveau(objet);
            if (clefs == null)
            {
                clefFautive = "objet-hors-forme";
                return false;
            }
            // The scanner stops collecting at 257 keys, so this check sees at most one key over
            // the limit.
            if (clefs.Count > ClefsMaximumParObjet)
            {
                clefFautive = "trop-de-clefs";
                return false;
            }
            // Pairwise ordinal comparison, quadratic but bounded by the 256-key cap. Keys
            // differing only in case are distinct, and the first key found twice is reported.
            for (var i = 0; i < clefs.Count; i++)
            {
                for (var j = i + 1; j < clefs.Count; j++)
                {
                    if (string.Equals(clefs[i], clefs[j], StringComparison.Ordinal))
                    {
                        clefFautive = clefs[i];
                        return false;
                    }
                }
            }
            return true;
        }

        public static IList<string> ClefsDuPremierNiveau(string objet)
        {
            var ligne = (objet ?? string.Empty).Trim();
            if (!EstObjet(ligne))
            {
                return null;
            }
            var clefs = new List<string>();
            // The outer brace brings the depth to 1, so only strings at depth 1 that are followed
            // by a colon are taken as keys of this object.
            var profondeur = 0;
            var index = 0;
            while (index < ligne.Length)
            {
                var lettre = ligne[index];
                if (lettre == '"')
                {
                    // Every quoted string, key or value, is skipped whole, so braces or brackets
                    // written inside text never change the depth.
                    var finDeChaine = FinDeChaine(ligne, index);
                    if (finDeChaine < 0)
                    {
                        return null;
                    }
                    var suivant = ApresLeDeuxPoints(ligne, finDeChaine);
                    // Each key's value is jumped over whole with FinDeValeur, so nested keys are
                    // never collected. For {"a":1,"b":{"a":2}} the result is [a, b], and the inner
                    // "a" is not a duplicate.
                    if (profondeur == 1 && suivant > 0)
                    {
                        clefs.Add(ligne.Substring(index + 1, finDeChaine - index - 1));
                        // Returning at 257 keys lets the caller report too many keys without
                        // scanning the rest.
                        if (clefs.Count > ClefsMaximumParObjet)
                        {
                            return clefs;
                        }
                        var finDeValeur = FinDeValeur(ligne, suivant);
                        // A value that cannot be delimited, such as an unclosed string or bracket,
                        // makes the whole object unreadable.
                        if (finDeValeur <= suivant)
                        {
                            return null;
                        }
                        index = finDeValeur;
                        continue;
                    }
                    index = finDeChaine + 1;
                    continue;
                }
                if (lettre == '{' || lettre == '[')
                {
                    profondeur++;
                }
                else if (lettre == '}' || lettre == ']')
                {
                    profondeur--;
                    // Scanning ends at the character that brings the depth back to zero, normally
                    // the brace closing the outer object.
                    if (profondeur <= 0)
                    {
                        return clefs;
                    }
                }
                index++;
            }
            return clefs;
        }

        public static bool EstTableau(string brut)
        {
            var ligne = (brut ?? string.Empty).Trim();
            return ligne.Length >= 2 && ligne[0] == '[' && ligne[ligne.Length - 1] == ']';
        }

        /// <summary>
        /// Éléments d'un tableau, chaînes entre guillemets comme autres valeurs
        /// intactes. Au plus <see cref="ElementsMaximumParTableau"/> éléments.
        /// </summary>
        public static bool TryElements(string brut, out List<string> elements)
        {
            // A text that is not an array returns false with this empty list; every later refusal
            // sets elements to null.
            elements = new List<string>();
            var ligne = (brut ?? string.Empty).Trim();
            if (!EstTableau(ligne))
            {
                return false;
            }
            // Scanning stays between the brackets; commas and whitespace between values are both
            // skipped as separators.
            var index = 1;
            var finTableau = ligne.Length - 1;
            while (index < finTableau)
            {
                if (char.IsWhiteSpace(ligne[index]) || ligne[index] == ',')
                {
                    index++;
                    continue;
                }
                var fin = FinDeValeur(ligne, index);
                // A value that cannot be delimited, or that runs past the closing bracket, refuses
                // the whole array; for ["a] the string never closes, so FinDeValeur returns -1.
                if (fin <= index || fin > finTableau)
                {
                    elements = null;
                    return false;
                }
                // Elements keep their raw text, strings with their quotes, so each element can be
                // handed back to TryChaine, EstObjet or the other readers.
                elements.Add(ligne.Substring(index, fin - index).Trim());
                // The 513th element is a refusal, not a truncation.
                if (elements.Count > ElementsMaximumParTableau)
                {
                    elements = null;
                    return false;
                }
                index = fin;
            }
            return true;
        }

        /// <summary>
        /// Tableau d'objets strict : chaque élément est un objet et n'a pas de clé
        /// en double. Le refus nomme l'élément.
        /// </summary>
        public static bool TryObjets(
            string brut, out List<string> objets, out string raison)
        {
            raison = string.Empty;
            if (!TryElements(brut, out objets))
            {
                objets = null;
                raison = "tableau-hors-forme";
                return false;
            }
            // The refusal names the zero-based element, so a duplicated id in the third element
            // gives "element:2:clef-double:id".
            for (var i = 0; i < objets.Count; i++)
            {
                if (!EstObjet(objets[i]))
                {
                    raison = "element:" + i + ":pas-un-objet";
                    objets = null;
                    return false;
                }
                string clefFautive;
                if (!ClefsUniquesAuPremierNiveau(objets[i], out clefFautive))
                {
                    raison = "element:" + i + ":clef-double:" + clefFautive;
                    objets = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Valeur d'enum par MOT : seule une chaîne égale à un mot du contrat est
        /// acceptée, jamais un ordinal.
        /// </summary>
        public static bool TryEnum(string brut, string[] motsDuContrat, out int index)
        {
            index = -1;
            string chaine;
            // A number such as 1 is not a quoted string, so an ordinal is refused before any word
            // is compared.
            if (!TryChaineNonVide(brut, out chaine) || motsDuContrat == null)
            {
                return false;
            }
            for (var i = 0; i < motsDuContrat.Length; i++)
            {
                // The match is ordinal and case-sensitive; index stays -1 unless a word matches
                // exactly.
                if (string.Equals(motsDuContrat[i], chaine, StringComparison.Ordinal))
                {
                    index = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Valeur d'enum en trois cas distincts : connue, inconnue (journalisée)
        /// ou hors type.
        /// </summary>
        public static LectureDEnum LireUnEnum(
            string brut, string[] motsDuContrat, string quoi, out int index)
        {
            // With the words {"a","b"}: "\"b\"" is Connue with index 1, "\"c\"" is Inconnue and
            // logged, and 2 or "\"\"" is HorsType.
            if (TryEnum(brut, motsDuContrat, out index))
            {
                return LectureDEnum.Connue;
            }
            index = -1;
            string chaine;
            // A null word list also counts as HorsType, even when the value is a well-formed
            // string.
            if (motsDuContrat == null || !TryChaineNonVide(brut, out chaine))
            {
                return LectureDEnum.HorsType;
            }
            JournaliserUneValeurInconnue(quoi, chaine);
            return LectureDEnum.Inconnue;
        }

        public static void JournaliserUneValeurInconnue(string quoi, string mot)
        {
            var lu = mot ?? string.Empty;
            // A 60-character word is logged as its first 48 characters followed by an ellipsis.
            if (lu.Length > LongueurJournaliseeMaximum)
            {
                lu = lu.Substring(0, LongueurJournaliseeMaximum) + "…";
            }
            Debug.LogWarning(
                "[BBBUI2] UI2_LECTURE_STRICTE valeur inconnue"
                + " champ=" + quoi
                + " valeur=" + lu
                + " consequence=etat-generique");
        }

        /// <summary>Le refus, marqué et nommé.</summary>
        public static void Journaliser(string quoi, string raison)
        {
            Debug.LogWarning(
                "[BBBUI2] UI2_LECTURE_STRICTE refus"
                + " dto=" + quoi
                + " raison=" + raison);
        }

        private static int FinDeChaine(string json, int debut)
        {
            // The search starts after the opening quote. A backslash skips the next character, so
            // an escaped quote does not end the string. The result is the closing quote's index or
            // -1.
            for (var i = debut + 1; i < json.Length; i++)
            {
                var lettre = json[i];
                if (lettre == '\\')
                {
                    i++;
                    continue;
                }
                if (lettre == '"')
                {
                    return i;
                }
            }
            return -1;
        }

        private static int ApresLeDeuxPoints(string json, int finQuote)
        {
            // Returns the first non-space index after the colon. It returns -1 when no colon
            // follows the closing quote or when the text ends after it.
            var index = finQuote + 1;
            while (index < json.Length && char.IsWhiteSpace(json[index]))
            {
                index++;
            }
            if (index >= json.Length || json[index] != ':')
            {
                return -1;
            }
            index++;
            while (index < json.Length && char.IsWhiteSpace(json[index]))
            {
                index++;
            }
            return index >= json.Length ? -1 : index;
        }

        /// <summary>Fin EXCLUSIVE de la valeur commençant en <c>debut</c>.</summary>
        private static int FinDeValeur(string json, int debut)
        {
            if (debut < 0 || debut >= json.Length)
            {
                return -1;
            }
            var lettre = json[debut];
            if (lettre == '"')
            {
                var fin = FinDeChaine(json, debut);
                // Le guillemet de FERMETURE inclus.
                return fin < 0 ? -1 : fin + 1;
            }
            // Only brackets of the opener's kind are counted. For {"x":"}"} the brace inside
            // quotes is skipped, and the end is just after the final brace.
            if (lettre == '{' || lettre == '[')
            {
                // Les chaînes sont sautées : un crochet dans un texte ne
                // déséquilibre pas l'ensemble.
                var ouvrant = lettre;
                var fermant = lettre == '{' ? '}' : ']';
                var profondeur = 0;
                for (var i = debut; i < json.Length; i++)
                {
                    var courant = json[i];
                    if (courant == '"')
                    {
                        var finDeChaine = FinDeChaine(json, i);
                        if (finDeChaine < 0)
                        {
                            return -1;
                        }
                        i = finDeChaine;
                        continue;
                    }
                    if (courant == ouvrant)
                    {
                        profondeur++;
                    }
                    else if (courant == fermant)
                    {
                        profondeur--;
                        if (profondeur == 0)
                        {
                            return i + 1;
                        }
                    }
                }
                // The opener is never balanced before the text ends.
                return -1;
            }
            // Sinon, un mot nu (booléen, chiffre) sans blanc ni ponctuation.
            var fin2 = debut;
            // A bare word stops at a comma, a closing brace or bracket, or whitespace; in 12,3 it
            // ends before the comma. An empty word gives -1, so {"a":} is refused.
            while (fin2 < json.Length
                && json[fin2] != ','
                && json[fin2] != '}'
                && json[fin2] != ']'
                && !char.IsWhiteSpace(json[fin2]))
            {
                fin2++;
            }
            return fin2 <= debut ? -1 : fin2;
        }
    }
}
