using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Disposition pure du clavier virtuel.
    //
    // Cette couche ne sait rien des rendus 3D, des animations ou de la scène : elle
    // décide ce qui s'affiche et ce que cela insère.
    public static class UI2DispositionClavier
    {
        public const int Colonnes = 10;
        public const int Lignes = 4;
        public const int Pages = 2;
        public const int PageLettres = 0;
        public const int PageSymboles = 1;
        /// <summary>
        /// 40 cells for each page; every row holds 10 characters.
        /// </summary>
        public const int Touches = Colonnes * Lignes;

        // Relevé sur le clavier d'un portable français : 1234567890 / AZERTYUIOP /
        // QSDFGHJKLM / WXCVBN#_.−.
        private static readonly string[] Azerty =
        {
            "1234567890",
            "AZERTYUIOP",
            "QSDFGHJKLM",
            "WXCVBN#_.-",
        };

        private static readonly string[] Qwerty =
        {
            "1234567890",
            "QWERTYUIOP",
            "ASDFGHJKL-",
            "ZXCVBNM#_.",
        };

        // Page des symboles, commune à toutes les langues.
        private static readonly string[] Symboles =
        {
            "ÀÂÄÇÉÈÊËÎÏ",
            "ÔÖÙÛÜŸÆŒÑÃ",
            "!?,;:'\"()/",
            "@+=*%&$€~°",
        };

        // page 0 : lettres, en AZERTY pour le français et en QWERTY sinon ;
        // page 1 : symboles.
        public static string[] Rangees(string langue, int page)
        {
            // Any page other than 1 shows the letters, including values outside the range.
            if (page == PageSymboles) return Symboles;
            return UI2Strings.IsFrenchLanguageCode(langue) ? Azerty : Qwerty;
        }

        // '\0' si la case est vide : plus courte qu'une rangée, ou hors page.
        public static char Caractere(string langue, int page, int index)
        {
            if (index < 0 || index >= Touches) return '\0';
            // The index is already limited to 0 to 39, so index / Colonnes stays within the 4
            // rows.
            var rangee = Rangees(langue, page)[index / Colonnes];
            var colonne = index % Colonnes;
            return colonne < rangee.Length ? rangee[colonne] : '\0';
        }

        // Ce que frapper la case insère : une minuscule, ou la majuscule en miroir
        // sous shift.  Seules les lettres changent de casse ; chiffres, signes et
        // symboles sont insérés tels quels.
        public static char Frappe(char brut, bool majuscules)
        {
            // Letters are stored in capitals, so without shift the lowercase letter is inserted.
            // The invariant culture keeps case mapping independent of the device's language, for
            // example with Turkish.
            return majuscules ? char.ToUpperInvariant(brut) : char.ToLowerInvariant(brut);
        }
    }
}
