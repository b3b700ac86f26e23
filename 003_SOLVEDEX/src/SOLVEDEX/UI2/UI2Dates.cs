using System;
using System.Globalization;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Every date the player reads, written the same way everywhere: day first in French,
    /// month first in English, with month names from fixed tables. No culture is involved,
    /// so the result never depends on the machine's locale.
    /// </summary>
    public static class UI2Dates
    {
        /// <summary>"12 NOV 2026" in French, "NOV 12, 2026" in English.</summary>
        public static string Jour(DateTime instant)
        {
            return Jour(instant, UI2Strings.CurrentLanguageCode());
        }

        public static string Jour(DateTime instant, string langue)
        {
            DateTime local = DansLeCalendrierDuJoueur(instant);
            // Invariant culture keeps digits Western on every machine.
            string quantieme = local.Day.ToString(CultureInfo.InvariantCulture);
            string annee = local.Year.ToString(CultureInfo.InvariantCulture);
            return UI2Strings.IsFrenchLanguageCode(langue)
                ? quantieme + " " + MoisFrancais[local.Month - 1] + " " + annee
                : MoisAnglais[local.Month - 1] + " " + quantieme + ", " + annee;
        }

        /// <summary>"12 NOV" in French, "NOV 12" in English.</summary>
        public static string JourCourt(DateTime instant, string langue)
        {
            DateTime local = DansLeCalendrierDuJoueur(instant);
            string quantieme = local.Day.ToString(CultureInfo.InvariantCulture);
            return UI2Strings.IsFrenchLanguageCode(langue)
                ? quantieme + " " + MoisFrancais[local.Month - 1]
                : MoisAnglais[local.Month - 1] + " " + quantieme;
        }

        public static string JourLong(DateTime instant, string langue)
        {
            // The unset DateTime shows a dash here, while the other helpers give an empty string.
            if (instant == default(DateTime)) return "—";

            DateTime local = DansLeCalendrierDuJoueur(instant);
            string quantieme = local.Day.ToString(CultureInfo.InvariantCulture);
            string annee = local.Year.ToString(CultureInfo.InvariantCulture);
            return UI2Strings.IsFrenchLanguageCode(langue)
                ? quantieme + " " + MoisEntiersFrancais[local.Month - 1] + " " + annee
                : MoisEntiersAnglais[local.Month - 1] + " " + quantieme + ", " + annee;
        }

        /// <summary>"12 novembre" in French, "November 12" in English.</summary>
        public static string JourEnLettres(DateTime instant, string langue)
        {
            if (instant == default(DateTime)) return string.Empty;

            DateTime local = DansLeCalendrierDuJoueur(instant);
            string quantieme = local.Day.ToString(CultureInfo.InvariantCulture);
            return UI2Strings.IsFrenchLanguageCode(langue)
                ? quantieme + " " + MoisEntiersFrancais[local.Month - 1]
                : MoisEntiersAnglais[local.Month - 1] + " " + quantieme;
        }

        /// <summary>Short, no year: "12 nov" in French, "Nov 12" in English.</summary>
        public static string JourAbrege(DateTime instant, string langue)
        {
            if (instant == default(DateTime)) return string.Empty;

            DateTime local = DansLeCalendrierDuJoueur(instant);
            string quantieme = local.Day.ToString(CultureInfo.InvariantCulture);
            if (UI2Strings.IsFrenchLanguageCode(langue)) return quantieme + " " + MoisFrancais[local.Month - 1].ToLowerInvariant();

            string mois = MoisAnglais[local.Month - 1];
            // The English capital table is turned to title case, e.g. "NOV" gives "Nov", while
            // French is fully lowered to "nov".
            return mois.Substring(0, 1) + mois.Substring(1).ToLowerInvariant() + " " + quantieme;
        }

        /// <summary>Clock time (HH:mm) in the player's calendar.</summary>
        public static string Heure(DateTime instant)
        {
            // "HH" is a 24-hour clock in every language, e.g. 21:05.
            return DansLeCalendrierDuJoueur(instant).ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        public static string JourLong(DateTime instant)
        {
            return JourLong(instant, UI2Strings.CurrentLanguageCode());
        }

        /// <summary>
        /// A UTC instant is shown in local time; any other kind is taken as already local
        /// and left alone.
        /// </summary>
        private static DateTime DansLeCalendrierDuJoueur(DateTime instant)
        {
            // Unspecified times are treated as local, so a UTC value stored without its kind is
            // shown unconverted.
            return instant.Kind == DateTimeKind.Utc ? instant.ToLocalTime() : instant;
        }

        /// <summary>
        /// Each table holds twelve entries indexed by Month - 1, January at 0; reordering shifts
        /// every date.
        /// </summary>
        static readonly string[] MoisFrancais = { "JANV", "FÉVR", "MARS", "AVR", "MAI", "JUIN", "JUIL", "AOÛT", "SEPT", "OCT", "NOV", "DÉC" };
        static readonly string[] MoisAnglais = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };

        static readonly string[] MoisEntiersFrancais = { "janvier", "février", "mars", "avril", "mai", "juin", "juillet", "août", "septembre", "octobre", "novembre", "décembre" };
        static readonly string[] MoisEntiersAnglais = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };
    }
}
