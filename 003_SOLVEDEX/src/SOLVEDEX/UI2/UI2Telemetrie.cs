/*
 * Models telemetry data. Each property is a key with one typed value, built through three
 * factories. An event keeps its properties in an ordered list, finds them by exact key, and its
 * typed readers fall back to empty or zero. A catalog type lists the required keys and the closed
 * enumeration values per key. Every lookup is a linear scan where the first match wins. Remplacer
 * keeps keys unique for properties added through it.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    // Une propriete d'evenement de telemetrie : une clef et une valeur typee.
    public struct UI2ProprieteTelemetrie
    {
        /// <summary>
        /// Compared ordinally, so case and accents must match exactly.
        /// </summary>
        public string clef;

        // La nature decide : le texte ne se lit que pour une nature chaine.
        public UI2NatureDeValeur nature;
        /// <summary>
        /// Each factory sets only the field that matches nature; the other two keep their defaults
        /// (null, 0, false).
        /// </summary>
        public string chaine;
        public double nombre;
        public bool booleen;

        public static UI2ProprieteTelemetrie Texte(string clef, string valeur)
        {
            UI2ProprieteTelemetrie propriete = new UI2ProprieteTelemetrie();
            propriete.clef = clef;
            propriete.nature = UI2NatureDeValeur.Chaine;
            // A null value becomes an empty string, so a property built through Texte never holds
            // a null chaine.
            propriete.chaine = valeur ?? string.Empty;

            return propriete;
        }

        public static UI2ProprieteTelemetrie Nombre(string clef, double valeur)
        {
            UI2ProprieteTelemetrie propriete = new UI2ProprieteTelemetrie();
            propriete.clef = clef;
            propriete.nature = UI2NatureDeValeur.Nombre;
            propriete.nombre = valeur;

            return propriete;
        }

        public static UI2ProprieteTelemetrie Booleen(string clef, bool valeur)
        {
            UI2ProprieteTelemetrie propriete = new UI2ProprieteTelemetrie();
            propriete.clef = clef;
            propriete.nature = UI2NatureDeValeur.Booleen;
            propriete.booleen = valeur;

            return propriete;
        }
    }

    // Un evenement reconstruit : eventId, seq et sessionId sont poses par
    // l'emetteur et se relisent ici.
    public sealed class UI2EvenementTelemetrie
    {
        public string eventId;
        public string type;
        public string occurredAt;
        public int seq;
        public string sessionId;
        public string proprietesBrutes;
        /// <summary>
        /// The list reference cannot change, but its contents can; entries added straight to it
        /// bypass Remplacer.
        /// </summary>
        public readonly List<UI2ProprieteTelemetrie> proprietes = new List<UI2ProprieteTelemetrie>();

        /// <summary>
        /// Returns a copy of the first matching struct, or null when no key matches; changing the
        /// copy leaves the list untouched.
        /// </summary>
        public Nullable<UI2ProprieteTelemetrie> Propriete(string clef)
        {
            for (int i = 0; i < proprietes.Count; i++)
            {
                if (string.Equals(proprietes[i].clef, clef, StringComparison.Ordinal))
                {
                    return proprietes[i];
                }
            }

            return null;
        }

        public string TexteDe(string clef)
        {
            Nullable<UI2ProprieteTelemetrie> propriete = Propriete(clef);

            // Empty when the key is missing or holds another nature: a Nombre stored under "score"
            // reads as "", not "12".
            return propriete.HasValue && propriete.Value.nature == UI2NatureDeValeur.Chaine
                ? propriete.Value.chaine
                : string.Empty;
        }

        public double NombreDe(string clef)
        {
            Nullable<UI2ProprieteTelemetrie> propriete = Propriete(clef);

            // Zero for a missing key or a non-number, so a result of 0 cannot tell absence from a
            // stored zero.
            return propriete.HasValue && propriete.Value.nature == UI2NatureDeValeur.Nombre
                ? propriete.Value.nombre
                : 0d;
        }

        // Remplace la propriete de meme clef : une propriete dupliquee dirait deux
        // choses.
        internal void Remplacer(string clef, UI2ProprieteTelemetrie valeur)
        {
            // Replaces the first entry with this key in place, keeping its position; otherwise the
            // property is appended at the end.
            for (int i = 0; i < proprietes.Count; i++)
            {
                if (string.Equals(proprietes[i].clef, clef, StringComparison.Ordinal))
                {
                    proprietes[i] = valeur;
                    return;
                }
            }

            proprietes.Add(valeur);
        }
    }

    // Les champs proprietes d'un type du catalogue : obligatoires, et les
    // enumerations fermees.
    public sealed class UI2TypeDeTelemetrie
    {
        public readonly string nom;
        public readonly string[] obligatoires;
        private readonly Dictionary<string, string[]> enumerations;

        internal UI2TypeDeTelemetrie(string nom, string[] obligatoires,
                                     Dictionary<string, string[]> enumerations)
        {
            this.nom = nom;
            // A null array becomes an empty one, so callers can loop over obligatoires without a
            // null check.
            this.obligatoires = obligatoires ?? new string[0];
            // Only the fallback dictionary is made ordinal; a passed dictionary keeps its own
            // comparer.
            this.enumerations = enumerations
                ?? new Dictionary<string, string[]>(StringComparer.Ordinal);
        }

        public bool EstEnumeration(string clef)
        {
            // Null or empty keys return false before the lookup, since Dictionary rejects a null
            // key.
            return !string.IsNullOrEmpty(clef) && enumerations.ContainsKey(clef);
        }

        public string[] ValeursDe(string clef)
        {
            string[] valeurs;

            // A null key is mapped to the empty string to avoid the Dictionary exception; a known
            // key returns the stored array itself, and an unknown one a new empty array.
            return enumerations.TryGetValue(clef ?? string.Empty, out valeurs)
                ? valeurs
                : new string[0];
        }
    }
}
