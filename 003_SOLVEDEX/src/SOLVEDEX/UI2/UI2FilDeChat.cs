/*
 * Turns a message list into chat rows and formats their times: Composer emits an optional marker
 * row, a date header whenever the local day changes, and one row per message, each with a key; the
 * other methods render local times and day labels in French or US English.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.UI2;

namespace SOLVEDEX.UI2
{
    public static class UI2FilDeChat
    {
        public const string TermeAujourdHui = "ui2_chat_aujourdhui";
        public const string TermeHier = "ui2_chat_hier";
        public const string TermeHistoriqueBorne = "ui2_dm_historique_borne";
        public const string ClefDeLaMarque = "h";

        public enum Genre { Marque, Date, Message }
        /// <summary>
        /// index points into the message list only for Message rows and is -1 otherwise.
        /// </summary>
        public struct Rangee
        {
            public Genre genre;
            public string clef;
            public int index;
            public DateTime jour;
        }

        public static List<Rangee> Composer(IList<UI2Social.Message> messages, bool historiqueBorne)
        {
            // Room for a header before every message plus the marker.
            var rangees = new List<Rangee>(
                (messages != null ? messages.Count : 0) * 2 + 1);
            // An empty or null list gives no rows, not even the marker.
            if (messages == null || messages.Count == 0) return rangees;
            if (historiqueBorne)
                rangees.Add(new Rangee { genre = Genre.Marque, clef = ClefDeLaMarque, index = -1 });
            var jourCourant = DateTime.MinValue;
            for (int i = 0; i < messages.Count; i++)
            {
                DateTime jour = JourLocal(messages[i].sentAt);
                if (jour != jourCourant)
                {
                    rangees.Add(new Rangee { genre = Genre.Date,
                        clef = "d:" + jour.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                        index = -1, jour = jour });
                    jourCourant = jour;
                }
                string identite = messages[i].messageId;
                // Falls back to the position, such as "x:3", when the message has no id.
                rangees.Add(new Rangee { genre = Genre.Message,
                    clef = string.IsNullOrEmpty(identite) ? "x:" + i.ToString(CultureInfo.InvariantCulture) : "m:" + identite,
                    index = i });
            }
            return rangees;
        }
        public static DateTime JourLocal(DateTime instant)
        {
            // Only UTC is converted; other kinds count as local already.
            DateTime localise = instant.Kind == DateTimeKind.Utc ? instant.ToLocalTime() : instant;
            return localise.Date;
        }

        public static CultureInfo CultureDe(string langue)
        {
            // Anything but "fr" in any case, null included, gives en-US.
            return string.Equals(langue, "fr", StringComparison.OrdinalIgnoreCase)
                ? CultureInfo.GetCultureInfo("fr-FR")
                : CultureInfo.GetCultureInfo("en-US");
        }

        public static string Heure(DateTime instant, string langue)
        {
            DateTime local = instant.Kind == DateTimeKind.Utc ? instant.ToLocalTime() : instant;
            bool fr = string.Equals(langue, "fr", StringComparison.OrdinalIgnoreCase);
            return local.ToString(fr ? "HH:mm" : "h:mm tt", CultureDe(langue));
        }

        public static string LibelleDuJour(DateTime jourLocal, DateTime aujourdHuiLocal, string langue)
        {
            DateTime jour = jourLocal.Date;
            DateTime aujourdHui = aujourdHuiLocal.Date;
            if (jour == aujourdHui) return UI2Strings.Resolve(TermeAujourdHui, langue, "TODAY");
            if (jour == aujourdHui.AddDays(-1)) return UI2Strings.Resolve(TermeHier, langue, "YESTERDAY");
            CultureInfo culture = CultureDe(langue);
            // The year appears only when it differs from today's, so 5 March in French reads "5
            // MARS".
            string format = jour.Year == aujourdHui.Year ? "d MMMM" : "d MMMM yyyy";
            return jour.ToString(format, culture).ToUpper(culture);
        }
    }
}
