/*
 * Holds the pipeline's mutable static state: the current session id, the sequence counter, the
 * error throttling tables and the last screen seen. It also holds the clock and identifier
 * factory, which tests can replace, and a hand-written JSON serializer. Neuf stamps each event
 * from that state. Erreur and ScreenViewed filter a call before it can use up a sequence number.
 * SerialiserLeLot writes a batch, and SerialiserLesProprietes enforces the 2048-byte property
 * budget. NouvelleSession resets the session state but keeps the clock and factory, while
 * ResetForTests restores those as well.
 */
namespace SOLVEDEX.UI2
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    // La session et l'état mémoire du pipeline. Une classe statique : poser une
    // mesure ne doit exiger ni d'instancier quoi que ce soit dans la scène, ni de
    // dépendre d'un objet Unity. L'horloge et le générateur d'identifiants sont
    // remplaçables pour les tests.
    public static partial class UI2Telemetrie
    {
        // L'identifiant de session voyage sur chaque événement.
        private static string sessionId = NouvelIdentifiant();
        /// <summary>
        /// Neuf pre-increments this counter, so the first event of a session has seq 1.
        /// </summary>
        private static int sequence;
        /// <summary>
        /// Only errors actually emitted are counted here. Throttled or capped calls leave it
        /// unchanged.
        /// </summary>
        private static int erreursDeLaSession;

        /// <summary>
        /// This should return UTC. Instant treats a value of Unspecified kind as UTC without
        /// shifting it.
        /// </summary>
        public static Func<DateTime> Horloge = () => DateTime.UtcNow;
        public static Func<string> FabriqueDIdentifiant = NouvelIdentifiant;

        public static string SessionId { get { return sessionId; } }
        public static int SequenceCourante { get { return sequence; } }

        /// <summary>
        /// Clearing dernierEcran means the first screen of the new session is reported again, even
        /// if it matches the last screen of the previous session.
        /// </summary>
        public static string NouvelleSession()
        {
            sessionId = FabriqueDIdentifiant();
            sequence = 0;
            erreursDeLaSession = 0;
            derniereErreur.Clear();
            erreursEnAttente.Clear();
            dernierEcran = string.Empty;
            return sessionId;
        }

        // Toujours en UTC avec le suffixe Z, jamais avec un décalage ([+-]HH:MM).
        public static string Instant(DateTime quand)
        {
            // A value of Utc kind is kept, one of Unspecified kind is relabelled as UTC with the
            // same clock time, and a Local one is converted. For example, 14:00 local at UTC+2 is
            // written as 12:00:00.000Z.
            DateTime utc = quand.Kind == DateTimeKind.Utc ? quand : (quand.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(quand, DateTimeKind.Utc) : quand.ToUniversalTime());
            return utc.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "Z";
        }

        private static UI2EvenementTelemetrie Neuf(string type)
        {
            // Each event gets a fresh identifier, the current time, the current session and the
            // next sequence number, in that order.
            return new UI2EvenementTelemetrie
            {
                eventId = FabriqueDIdentifiant(),
                type = type,
                occurredAt = Instant(Horloge()),
                seq = ++sequence,
                sessionId = sessionId,
            };
        }

        /// <summary>
        /// Optional text is added only if something remains after trimming and cutting.
        /// </summary>
        private static void Texte(UI2EvenementTelemetrie e, string clef, string valeur, int maximum = LongueurMaximaleDeChaine)
        {
            string v = Borner(valeur, maximum);
            if (v.Length > 0)
            {
                e.proprietes.Add(UI2ProprieteTelemetrie.Texte(clef, v));
            }
        }

        private static void TexteObligatoire(UI2EvenementTelemetrie e, string clef, string valeur, int maximum = LongueurMaximaleDeChaine)
        {
            // Vide, pas omis : un membre obligatoire reste toujours présent.
            e.proprietes.Add(UI2ProprieteTelemetrie.Texte(clef, Borner(valeur, maximum)));
        }

        /// <summary>
        /// JSON cannot represent NaN or infinity, so such values are dropped silently, even for a
        /// property the contract marks as required.
        /// </summary>
        private static void Nombre(UI2EvenementTelemetrie e, string clef, double valeur)
        {
            if (double.IsNaN(valeur) || double.IsInfinity(valeur))
            {
                return;
            }

            e.proprietes.Add(UI2ProprieteTelemetrie.Nombre(clef, valeur));
        }

        public static int ErreursDeLaSession { get { return erreursDeLaSession; } }

        // Les erreurs, LIMITÉES : c'est le seul garde-fou contre une boucle d'exceptions qui noierait le pipeline.
        // Une clé (code + contexte) ne repasse au plus que toutes les 60 s ; les occurrences sautées se lisent au
        // `count` de l'événement suivant.
        public static UI2EvenementTelemetrie Erreur(string code, string contexte, string message)
        {
            string clef = Borner(code, LongueurMaximaleDeChaine);
            if (clef.Length == 0)
            {
                clef = "unknown";
            }

            string ou = Borner(contexte, LongueurMaximaleDeChaine);
            // The NUL separator keeps the pairs ("ab", "c") and ("a", "bc") apart as two keys.
            string cle = clef + "\0" + ou;
            DateTime maintenant = Horloge();

            // At the cap, the call returns before anything is recorded, so suppressed errors are
            // not carried into a later count.
            if (erreursDeLaSession >= ErreursMaximumParSession)
            {
                return null;
            }

            DateTime dernier;
            if (derniereErreur.TryGetValue(cle, out dernier) && (maintenant - dernier).TotalSeconds < SecondesEntreDeuxErreurs)
            {
                int deja;
                erreursEnAttente.TryGetValue(cle, out deja);
                erreursEnAttente[cle] = deja + 1;
                return null;
            }

            int sautees;
            erreursEnAttente.TryGetValue(cle, out sautees);
            // Removing the pending entry restarts the tally for the next 60-second window.
            erreursEnAttente.Remove(cle);
            derniereErreur[cle] = maintenant;
            erreursDeLaSession++;

            var e = Neuf(TypeError);
            TexteObligatoire(e, "code", clef, LongueurMaximaleDeChaine);
            Texte(e, "context", ou, LongueurMaximaleDeChaine);
            // Profile paths are masked before the message is cut to 200 characters, so the cut is
            // applied to the masked text.
            Texte(e, "message", SansCheminDeProfil(message), LongueurMaximaleDeMessage);
            Nombre(e, "count", sautees + 1);
            return e;
        }

        /// <summary>
        /// Both tables are keyed by code plus context and compared ordinally. They keep one entry
        /// per distinct key until the session changes.
        /// </summary>
        private static readonly Dictionary<string, DateTime> derniereErreur = new Dictionary<string, DateTime>(System.StringComparer.Ordinal);
        private static readonly Dictionary<string, int> erreursEnAttente = new Dictionary<string, int>(System.StringComparer.Ordinal);

        // Une vue par écran distinct ; `from` = l'origine donnée, sinon l'écran précédent connu.
        public static UI2EvenementTelemetrie ScreenViewed(string ecran, string depuis)
        {
            string courant = Borner(ecran, LongueurMaximaleDeChaine);
            if (courant.Length == 0 || string.Equals(courant, dernierEcran, System.StringComparison.Ordinal))
            {
                return null;
            }

            string precedent = dernierEcran;
            dernierEcran = courant;

            var e = Neuf(TypeScreenViewed);
            TexteObligatoire(e, "screen", courant, LongueurMaximaleDeChaine);
            Texte(e, "from", string.IsNullOrEmpty(depuis) ? precedent : depuis, LongueurMaximaleDeChaine);
            return e;
        }

        private static string dernierEcran = string.Empty;

        public static string DernierEcran { get { return dernierEcran; } }

        // ----- Sérialisation JSON, sans dépendance -----

        public static string SerialiserLeLot(string session, DateTime envoyeA, IList<UI2EvenementTelemetrie> evenements)
        {
            var sb = new StringBuilder(1024);
            sb.Append("{\"schema_version\":").Append(VersionDeSchema);
            sb.Append(",\"session_id\":").Append(Chaine(session));
            sb.Append(",\"sent_at\":").Append(Chaine(Instant(envoyeA)));
            sb.Append(",\"events\":[");
            for (int i = 0; i < evenements.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }

                Serialiser(sb, evenements[i]);
            }

            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// The event fields are written in a fixed order, with properties last as a nested object.
        /// </summary>
        private static void Serialiser(StringBuilder sb, UI2EvenementTelemetrie e)
        {
            sb.Append("{\"event_id\":").Append(Chaine(e.eventId));
            sb.Append(",\"type\":").Append(Chaine(e.type));
            sb.Append(",\"occurred_at\":").Append(Chaine(e.occurredAt));
            sb.Append(",\"seq\":").Append(e.seq.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"properties\":").Append(SerialiserLesProprietes(e));
            sb.Append('}');
        }

        /// <summary>
        /// Raw properties are returned without checking the budget. Otherwise a copy of the list is
        /// trimmed, which leaves the event itself unchanged. Each pass removes the last property
        /// that is not required. When only required properties remain, it halves the last string or
        /// drops the last property. Every pass shrinks the list or a string, so the loop ends. For
        /// an unregistered type, every property counts as optional.
        /// </summary>
        public static string SerialiserLesProprietes(UI2EvenementTelemetrie e)
        {
            // Des propriétés déjà encodées sont reprises à l'identique.
            if (!string.IsNullOrEmpty(e.proprietesBrutes))
            {
                return e.proprietesBrutes;
            }

            var liste = new List<UI2ProprieteTelemetrie>(e.proprietes);
            UI2TypeDeTelemetrie type = TypeDe(e.type);
            string corps = Objet(liste);

            while (Encoding.UTF8.GetByteCount(corps) > OctetsMaximumDeProprietes && liste.Count > 0)
            {
                // On retire d'abord ce qui n'est pas obligatoire.
                int index = -1;
                for (int i = liste.Count - 1; i >= 0; i--)
                {
                    if (type != null && Obligatoire(type, liste[i].clef))
                    {
                        continue;
                    }

                    index = i;
                    break;
                }

                if (index < 0)
                {
                    int dernier = liste.Count - 1;
                    UI2ProprieteTelemetrie p = liste[dernier];
                    // A required boolean, number or one-character string cannot be halved, so it
                    // is removed outright. A longer string is cut to half its length, for example
                    // 1000 characters to 500.
                    if (p.nature == UI2NatureDeValeur.Chaine && p.chaine.Length > 1)
                    {
                        p.chaine = p.chaine.Substring(0, p.chaine.Length / 2);
                        liste[dernier] = p;
                    }
                    else
                    {
                        liste.RemoveAt(dernier);
                    }
                }
                else
                {
                    liste.RemoveAt(index);
                }

                corps = Objet(liste);
            }

            return corps;
        }

        /// <summary>
        /// This is an ordinal linear scan. The lists hold at most six names.
        /// </summary>
        private static bool Obligatoire(UI2TypeDeTelemetrie type, string clef)
        {
            for (int i = 0; i < type.obligatoires.Length; i++)
            {
                if (string.Equals(type.obligatoires[i], clef, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Properties are written in insertion order. A duplicate key would be written twice, which
        /// is why PorterLesReplisRefuses removes the old key first. The StringBuilder capacity is
        /// only an initial size.
        /// </summary>
        private static string Objet(List<UI2ProprieteTelemetrie> proprietes)
        {
            var sb = new StringBuilder(LongueurMaximaleDeChaine);
            sb.Append('{');
            for (int i = 0; i < proprietes.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }

                UI2ProprieteTelemetrie p = proprietes[i];
                sb.Append(Chaine(p.clef)).Append(':');
                switch (p.nature)
                {
                    case UI2NatureDeValeur.Chaine:
                        sb.Append(Chaine(p.chaine));
                        break;
                    case UI2NatureDeValeur.Booleen:
                        sb.Append(p.booleen ? "true" : "false");
                        break;
                    default:
                        sb.Append(Nombre(p.nombre));
                        break;
                }
            }

            sb.Append('}');
            return sb.ToString();
        }

        // Un entier ne voyage jamais en notation scientifique.
        public static string Nombre(double valeur)
        {
            if (valeur == Math.Floor(valeur) && Math.Abs(valeur) < 1e15)
            {
                return ((long)valeur).ToString(CultureInfo.InvariantCulture);
            }

            return valeur.ToString("R", CultureInfo.InvariantCulture);
        }

        public static string Chaine(string valeur)
        {
            var sb = new StringBuilder((valeur ?? string.Empty).Length + 2);
            sb.Append('"');
            string v = valeur ?? string.Empty;
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }

                        break;
                }
            }

            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Unlike NouvelleSession, this also restores the real clock and GUID factory. The new
        /// session id is taken from a GUID directly, not from a replaced factory.
        /// </summary>
        public static void ResetForTests()
        {
            Horloge = () => DateTime.UtcNow;
            FabriqueDIdentifiant = NouvelIdentifiant;
            sessionId = NouvelIdentifiant();
            sequence = 0;
            erreursDeLaSession = 0;
            derniereErreur.Clear();
            erreursEnAttente.Clear();
            dernierEcran = string.Empty;
        }

        /// <summary>
        /// Only the session and counter change here, and the error tables and last screen are kept.
        /// The next Neuf gives seq + 1.
        /// </summary>
        public static void PoserLaSessionForTests(string session, int seq)
        {
            sessionId = session;
            sequence = seq;
        }
    }
}
