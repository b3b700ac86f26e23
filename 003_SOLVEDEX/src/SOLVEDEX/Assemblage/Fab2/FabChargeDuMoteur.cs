/*
 * Rewrites a raw JSON payload, given as bytes, into text that can later be refilled with new
 * reference identifiers without parsing it again. The private Lexeur walks the bytes against a
 * field contract, which is a list of FabChamp. It copies each token into its Sortie buffer, and
 * whenever an object_ref value holds a string instanceID it closes the current segment and records
 * that reference. Preparer then collects the references of the validated payload in the same
 * traversal order, parsing the raw bytes itself when none is given, and refuses unless both lists
 * match rank by rank. The returned Preparee holds segments and references, and Remplir interleaves
 * them with mapped identifiers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>
    /// Réécrit la charge JSON brute d’une instance en texte exact : les segments sont recopiés verbatim
    /// autour de chaque référence {"instanceID":…}, et les références lues sont recoupées avec celles
    /// de la charge validée.
    /// </summary>
    public static class FabChargeDuMoteur
    {
        /// <summary>Charge absente, sans champs ou illisible.</summary>
        public const string GardeIllisible = "charge_illisible";
        /// <summary>Les références lues et celles de la charge validée divergent : on n’écrit RIEN.</summary>
        public const string GardeReferences = "references_de_charge";

        /// <summary>Profondeur d’imbrication maximale acceptée.</summary>
        private const int ProfondeurMaximale = 64;

        /// <summary>Analyse UNE FOIS la charge brute en segments verbatim séparés par chaque
        /// valeur-référence {"instanceID":N}, puis recoupe les références avec la charge validée.</summary>
        public static Preparee Preparer(byte[] texte, IList<FabChamp> champs, FabJsonValeur validee)
        {
            // Null bytes or a null contract are refused under the unreadable guard before any
            // lexing starts.
            if (texte == null)
            { throw new FabRefusDeRejeu(GardeIllisible, "charge nulle"); }
            if (champs == null)
            { throw new FabRefusDeRejeu(GardeIllisible, "type sans champs"); }
            Lexeur lex = new Lexeur(texte);
            // The top level must be an object typed by champs; Objet consumes it and fills Sortie
            // and the reference list as it goes.
            lex.Objet(champs);
            lex.Blancs();
            // Trailing whitespace is skipped just above, so only a non-blank byte after the
            // closing brace is refused, and the refusal reports its position.
            if (lex.P != texte.Length)
            { throw lex.Refus("contenu après la charge"); }
            // Closing the last segment leaves exactly one more segment than references:
            // Segments[0] precedes reference 0 and Segments[i + 1] follows reference i, which is
            // the layout Remplir indexes.
            lex.Preparee.Clore(lex.Sortie);
            if (validee == null)
            {
                // A parse failure of the raw bytes is turned into the unreadable guard, carrying
                // the parse error's own guard as detail.
                try { validee = FabJson.AnalyserCharge(texte, 0, texte.Length); }
                catch (FabJsonErreur e) { throw new FabRefusDeRejeu(GardeIllisible, e.Garde); }
            }
            List<string> attendues = new List<string>();
            // RefsValidees walks the validated value with the same contract and in its pair order,
            // so its list can be compared rank by rank with the lexer's list.
            RefsValidees(validee, champs, attendues);
            List<string> lues = lex.Preparee.References;
            // Counts are compared first so the loop below can index both lists safely; for
            // example, 2 validated and 3 read gives "2 validée(s), 3 résolue(s)".
            if (attendues.Count != lues.Count)
            {
                throw new FabRefusDeRejeu(GardeReferences, attendues.Count.ToString()
                    + " validée(s), " + lues.Count.ToString() + " résolue(s)");
            }
            for (int i = 0; i < attendues.Count; i++)
            {
                // The first rank whose identifiers differ ordinally is reported, and nothing is
                // returned.
                if (!string.Equals(attendues[i], lues[i], StringComparison.Ordinal))
                {
                    throw new FabRefusDeRejeu(GardeReferences, "rang " + i.ToString()
                        + " : validée " + attendues[i] + ", résolue " + lues[i]);
                }
            }
            // This is reached only after both lists agree, so the returned References equal the
            // validated references in order.
            return lex.Preparee;
        }

        /// <summary>Prépare la charge puis remplit ses références.</summary>
        public static string Construire(byte[] texte, IList<FabChamp> champs, FabJsonValeur validee,
            Func<string, string> identifiant)
        {
            // The mapper is checked before Preparer runs, so a missing mapper fails without any
            // lexing.
            if (identifiant == null) { throw new ArgumentNullException("identifiant"); }
            return Preparer(texte, champs, validee).Remplir(identifiant);
        }

        /// <summary>Les références d’une charge validée, dans l’ordre du parcours.</summary>
        public static List<string> ReferencesValidees(FabJsonValeur validee, IList<FabChamp> champs)
        {
            // Public wrapper that raises the same refusals as RefsValidees.
            List<string> refs = new List<string>();
            RefsValidees(validee, champs, refs);
            return refs;
        }

        /// <summary>Un champ de la charge validée qui n’est pas un champ du type est refusé
        /// (garde nommée).</summary>
        private static void RefsValidees(FabJsonValeur v, IList<FabChamp> champs, List<string> refs)
        {
            // A null or non-object validated payload is a references refusal, not an unreadable
            // one.
            if (v == null || !v.EstObjet)
            { throw new FabRefusDeRejeu(GardeReferences, "charge validée non objet"); }
            foreach (KeyValuePair<string, FabJsonValeur> p in v.Paires)
            {
                // Each top-level key must name a contract field, otherwise the payload is refused.
                FabChamp c = Champ(champs, p.Key);
                if (c == null)
                { throw new FabRefusDeRejeu(GardeReferences, "champ validé hors contrat " + p.Key); }
                RefsDeValeur(p.Value, c, refs, 0);
            }
        }

        /// <summary>
        /// Collects references from one validated value according to its field's Json kind, with
        /// depth counted per nested array or record and refused past ProfondeurMaximale.
        /// </summary>
        private static void RefsDeValeur(FabJsonValeur v, FabChamp champ, List<string> refs, int profondeur)
        {
            if (profondeur > ProfondeurMaximale)
            { throw new FabRefusDeRejeu(GardeReferences, "profondeur"); }
            switch (champ.Json)
            {
                case "object_ref":
                    {
                        FabJsonValeur id;
                        // Only an object whose instanceID is a string adds a reference; a numeric
                        // instanceID adds nothing, just as the lexer copies a numeric instanceID
                        // without opening a new segment.
                        if (v.EstObjet && v.Essayer("instanceID", out id) && id.Sorte == FabJsonSorte.Chaine)
                        { refs.Add(id.Chaine); }
                        return;
                    }
                case "array":
                    // A non-array value, or a field with no element type, contributes no
                    // references here and is not refused.
                    if (!v.EstTableau || champ.Element == null) { return; }
                    foreach (FabJsonValeur e in v.Elements)
                    { RefsDeValeur(e, champ.Element, refs, profondeur + 1); }
                    return;
                case "record":
                    if (!v.EstObjet) { return; }
                    // Keys of a nested record are looked up in that record's own field list, not
                    // in the top-level contract.
                    foreach (KeyValuePair<string, FabJsonValeur> p in v.Paires)
                    {
                        FabChamp c = Champ(champ.Champs, p.Key);
                        if (c == null)
                        { throw new FabRefusDeRejeu(GardeReferences, "champ validé hors contrat " + p.Key); }
                        RefsDeValeur(p.Value, c, refs, profondeur + 1);
                    }
                    return;
                // Every other kind carries no references.
                default:
                    return;
            }
        }

        /// <summary>
        /// Linear ordinal lookup by name; with duplicate names the first one wins, and a null list
        /// yields null, which callers treat as outside the contract.
        /// </summary>
        private static FabChamp Champ(IList<FabChamp> champs, string nom)
        {
            if (champs == null) { return null; }
            for (int i = 0; i < champs.Count; i++)
            {
                if (string.Equals(champs[i].Nom, nom, StringComparison.Ordinal)) { return champs[i]; }
            }
            return null;
        }

        /// <summary>Le texte découpé en segments autour des références, dans leur ordre.</summary>
        public sealed class Preparee
        {
            /// <summary>
            /// Verbatim text between references; after Preparer it always holds References.Count +
            /// 1 entries.
            /// </summary>
            internal readonly List<string> Segments = new List<string>();
            public readonly List<string> References = new List<string>();
            /// <summary>
            /// Running total of the characters in all segments, used only to size the builder in
            /// Remplir.
            /// </summary>
            private int longueur;

            /// <summary>
            /// Moves the builder's text into a new segment and empties the builder, so the lexer
            /// keeps appending into the next segment; called once per string reference and once at
            /// the end.
            /// </summary>
            internal void Clore(StringBuilder s)
            {
                Segments.Add(s.ToString());
                longueur += s.Length;
                s.Length = 0;
            }

            /// <summary>Recompose le texte sans le réanalyser : chaque référence est remplacée par son
            /// nouvel identifiant entre les segments d’origine.</summary>
            public string Remplir(Func<string, string> identifiant)
            {
                if (identifiant == null) { throw new ArgumentNullException("identifiant"); }
                // Capacity is an initial size only: 500 characters of segments with 3 references
                // reserve 536, and the builder grows if identifiers are longer.
                StringBuilder tete = new StringBuilder(longueur + 12 * References.Count);
                tete.Append(Segments[0]);
                for (int i = 0; i < References.Count; i++)
                {
                    // The mapped identifier is inserted raw, with no quotes and no escaping,
                    // because the preceding segment ends right after `{"instanceID":`; reference
                    // "17" mapped to "42" therefore yields {"instanceID":42}.
                    tete.Append(identifiant(References[i]));
                    tete.Append(Segments[i + 1]);
                }
                return tete.ToString();
            }
        }

        /// <summary>Le lexeur : un index sur l’octet brut, qui recopie la charge dans Sortie et clôt un
        /// segment à chaque référence.</summary>
        private sealed class Lexeur
        {
            private readonly byte[] t;
            /// <summary>
            /// Each byte is widened to one char without UTF-8 decoding, so ranges can be appended
            /// straight to Sortie; strings are limited to printable ASCII, so the copy matches the
            /// text.
            /// </summary>
            private readonly char[] c;
            /// <summary>
            /// Current nesting of objects and arrays, raised by Entrer and lowered at each closing
            /// bracket.
            /// </summary>
            private int profondeur;

            /// <summary>
            /// Current byte index, read by Preparer to check the end of input and by Refus to
            /// report the position.
            /// </summary>
            public int P;
            public readonly StringBuilder Sortie;
            public readonly Preparee Preparee = new Preparee();

            public Lexeur(byte[] texte)
            {
                t = texte;
                c = new char[texte.Length];
                for (int i = 0; i < texte.Length; i++) { c[i] = (char)texte[i]; }
                Sortie = new StringBuilder(texte.Length + 16);
            }

            public FabRefusDeRejeu Refus(string quoi)
            {
                return new FabRefusDeRejeu(GardeIllisible, quoi + " @" + P.ToString(CultureInfo.InvariantCulture));
            }

            /// <summary>Saute les blancs JSON.</summary>
            public void Blancs()
            {
                while (P < t.Length)
                {
                    byte o = t[P];
                    // Only space, tab, LF and CR count as blanks.
                    if (o == 0x20 || o == 0x09 || o == 0x0A || o == 0x0D) { P++; continue; }
                    break;
                }
            }

            /// <summary>
            /// Skips blanks and peeks at the next byte without consuming it; reaching the end of
            /// input is a refusal.
            /// </summary>
            private byte Voir()
            {
                Blancs();
                if (P >= t.Length) { throw Refus("fin inattendue"); }
                return t[P];
            }

            private void Attendre(char attendu)
            {
                if (Voir() != (byte)attendu) { throw Refus("« " + attendu + " » attendu"); }
                P++;
            }

            private void Entrer()
            {
                // Incrementing before the test means level 65 is the first one refused.
                if (++profondeur > ProfondeurMaximale) { throw Refus("profondeur"); }
            }

            /// <summary>Une chaîne en ASCII imprimable : posé sur «"» initial, sort posé APRÈS le «"»
            /// final, plage des octets internes (bornes exclues) ; rend vrai si elle contient un
            /// « \ ».</summary>
            private bool LireChaine(out int debut, out int fin)
            {
                Attendre('"');
                debut = P;
                bool echappe = false;
                for (; ; )
                {
                    if (P >= t.Length) { throw Refus("chaîne non terminée"); }
                    byte o = t[P];
                    if (o == (byte)'"')
                    {
                        fin = P;
                        P++;
                        return echappe;
                    }
                    if (o == (byte)'\\')
                    {
                        echappe = true;
                        // A backslash as the last byte is refused; skipping two bytes keeps an
                        // escaped quote from ending the string, and escape validity is checked
                        // later in Decoder.
                        if (P + 1 >= t.Length) { throw Refus("échappement"); }
                        P += 2;
                        continue;
                    }
                    // Control bytes and every byte above 0x7E, including all UTF-8 multibyte
                    // sequences, are refused, which keeps the byte-to-char copy exact.
                    if (o < 0x20 || o > 0x7E) { throw Refus("octet hors de l'ASCII imprimable"); }
                    P++;
                }
            }

            /// <summary>Décode les échappements JSON de la plage.</summary>
            private string Decoder(int debut, int fin)
            {
                StringBuilder s = new StringBuilder(fin - debut);
                int i = debut;
                while (i < fin)
                {
                    byte o = t[i++];
                    if (o != (byte)'\\') { s.Append((char)o); continue; }
                    if (i >= fin) { throw Refus("échappement"); }
                    byte e = t[i++];
                    switch (e)
                    {
                        case (byte)'"': s.Append('"'); break;
                        case (byte)'\\': s.Append('\\'); break;
                        case (byte)'/': s.Append('/'); break;
                        case (byte)'b': s.Append('\b'); break;
                        case (byte)'f': s.Append('\f'); break;
                        case (byte)'n': s.Append('\n'); break;
                        case (byte)'r': s.Append('\r'); break;
                        case (byte)'t': s.Append('\t'); break;
                        case (byte)'u':
                            {
                                if (i + 4 > fin) { throw Refus("échappement \\u"); }
                                int k = 0;
                                for (int j = 0; j < 4; j++)
                                {
                                    int x = Hexa(t[i + j]);
                                    if (x < 0) { throw Refus("échappement \\u"); }
                                    k = k * 16 + x;
                                }
                                i += 4;
                                s.Append((char)k);
                                break;
                            }
                        default: throw Refus("échappement");
                    }
                }
                return s.ToString();
            }

            private void RecopierLaChaine(int debut, int fin, bool echappe)
            {
                if (echappe) { EcrireChaine(Decoder(debut, fin)); return; }
                Sortie.Append('"').Append(c, debut, fin - debut).Append('"');
            }

            /// <summary>
            /// Matches an unescaped key in place against the byte range, char by char and without
            /// allocating; fields with a null name are skipped.
            /// </summary>
            private FabChamp ChampDeLaPlage(IList<FabChamp> champs, int debut, int fin)
            {
                if (champs == null) { return null; }
                int longueur = fin - debut;
                for (int i = 0; i < champs.Count; i++)
                {
                    string nom = champs[i].Nom;
                    if (nom == null || nom.Length != longueur) { continue; }
                    bool egal = true;
                    for (int j = 0; j < longueur && egal; j++) { egal = nom[j] == c[debut + j]; }
                    if (egal) { return champs[i]; }
                }
                return null;
            }

            public void Objet(IList<FabChamp> champs)
            {
                // Depth is entered before the brace and released at each exit path, including the
                // early return for an empty object.
                Entrer();
                Attendre('{');
                Sortie.Append('{');
                if (Voir() == 0x7D) { P++; Sortie.Append('}'); profondeur--; return; }
                for (; ; )
                {
                    int d, f;
                    FabChamp champ;
                    // An escaped key is decoded, looked up, then rewritten through EcrireChaine;
                    // an unescaped key is matched in place and copied as is. Any key outside the
                    // contract is refused by name, and repeated keys are not checked here.
                    if (LireChaine(out d, out f)) { string nom = Decoder(d, f); champ = FabChargeDuMoteur.Champ(champs, nom); if (champ == null) { throw Refus("champ hors contrat « " + nom + " »"); } EcrireChaine(nom); }
                    else { champ = ChampDeLaPlage(champs, d, f); if (champ == null) { throw Refus("champ hors contrat « " + new string(c, d, f - d) + " »"); } Sortie.Append('"').Append(c, d, f - d).Append('"'); }
                    Attendre(':');
                    Sortie.Append(':');
                    Valeur(champ);
                    byte o = Voir();
                    if (o == 0x2C) { P++; Sortie.Append(','); continue; }
                    if (o == 0x7D) { P++; Sortie.Append('}'); profondeur--; return; }
                    throw Refus("« , » ou « } » attendu");
                }
            }

            private void Valeur(FabChamp champ)
            {
                // Any kind other than object_ref, array or record accepts any JSON value through
                // Generique.
                switch (champ.Json)
                {
                    case "object_ref": Reference(); return;
                    case "array": Tableau(champ.Element); return;
                    case "record": Objet(champ.Champs); return;
                    default: Generique(); return;
                }
            }

            private void Tableau(FabChamp element)
            {
                Entrer();
                Attendre('[');
                Sortie.Append('[');
                // An empty array is accepted even when no element type is given; only a non-empty
                // one needs it.
                if (Voir() == 0x5D) { P++; Sortie.Append(']'); profondeur--; return; }
                if (element == null) { throw Refus("tableau sans type d'élément"); }
                for (; ; )
                {
                    Valeur(element);
                    byte o = Voir();
                    if (o == 0x2C) { P++; Sortie.Append(','); continue; }
                    if (o == 0x5D) { P++; Sortie.Append(']'); profondeur--; return; }
                    throw Refus("« , » ou « ] » attendu");
                }
            }

            /// <summary>{"instanceID":N|"N"} – une valeur chaîne clôt le segment courant et devient une
            /// référence ; une valeur nombre est recopiée verbatim.</summary>
            private void Reference()
            {
                Attendre('{');
                int d, f;
                // The key is compared after decoding, so an escaped spelling of instanceID is
                // accepted, and the output is always written in the plain form below.
                string cle = LireChaine(out d, out f) ? Decoder(d, f) : new string(c, d, f - d);
                if (!string.Equals(cle, "instanceID", StringComparison.Ordinal))
                { throw Refus("référence sans « instanceID »"); }
                Attendre(':');
                Sortie.Append("{\"instanceID\":");
                // A string value closes the segment right after the colon and records the decoded
                // value; the original quotes are not copied, so Remplir puts the identifier in
                // their place.
                if (Voir() == 0x22)
                {
                    if (LireChaine(out d, out f))
                    { Preparee.Clore(Sortie); Preparee.References.Add(Decoder(d, f)); }
                    else
                    { Preparee.Clore(Sortie); Preparee.References.Add(new string(c, d, f - d)); }
                }
                else
                {
                    // A numeric value stays verbatim in the current segment and does not become a
                    // reference.
                    int z = P;
                    Nombre();
                    Sortie.Append(c, z, P - z);
                }
                // The reference object may hold only instanceID: a comma for a second key fails
                // here because '}' is expected.
                Attendre('}');
                Sortie.Append('}');
            }

            /// <summary>Une valeur hors forme-référence, recopiée ; la profondeur reste bornée.</summary>
            private void Generique()
            {
                // An untyped value: keys of nested objects are not checked against any contract,
                // but nesting still goes through Entrer, so depth stays bounded.
                byte o = Voir();
                switch (o)
                {
                    case 0x7B:
                        Entrer();
                        P++;
                        Sortie.Append('{');
                        if (Voir() == 0x7D) { P++; Sortie.Append('}'); profondeur--; return; }
                        for (; ; )
                        {
                            int d, f;
                            bool echappe = LireChaine(out d, out f);
                            RecopierLaChaine(d, f, echappe);
                            Attendre(':');
                            Sortie.Append(':');
                            Generique();
                            byte x = Voir();
                            if (x == 0x2C) { P++; Sortie.Append(','); continue; }
                            if (x == 0x7D) { P++; Sortie.Append('}'); profondeur--; return; }
                            throw Refus("« , » ou « } » attendu");
                        }
                    case 0x5B:
                        Entrer();
                        P++;
                        Sortie.Append('[');
                        if (Voir() == 0x5D) { P++; Sortie.Append(']'); profondeur--; return; }
                        for (; ; )
                        {
                            Generique();
                            byte x = Voir();
                            if (x == 0x2C) { P++; Sortie.Append(','); continue; }
                            if (x == 0x5D) { P++; Sortie.Append(']'); profondeur--; return; }
                            throw Refus("« , » ou « ] » attendu");
                        }
                    case 0x22:
                        {
                            int d, f;
                            bool echappe = LireChaine(out d, out f);
                            RecopierLaChaine(d, f, echappe);
                            return;
                        }
                    case 0x74: Litteral("true"); return;
                    case 0x66: Litteral("false"); return;
                    case 0x6E: Litteral("null"); return;
                    // Any other first byte is treated as a number, and Nombre refuses a byte that
                    // cannot start one.
                    default:
                        {
                            int z = P;
                            Nombre();
                            Sortie.Append(c, z, P - z);
                            return;
                        }
                }
            }

            private void Litteral(string mot)
            {
                // Exact byte match: for example, "tru" at the end of input fails the length check
                // before any comparison.
                if (P + mot.Length > t.Length) { throw Refus("littéral"); }
                for (int i = 0; i < mot.Length; i++)
                {
                    if (t[P + i] != (byte)mot[i]) { throw Refus("littéral"); }
                }
                P += mot.Length;
                Sortie.Append(mot);
            }

            /// <summary>
            /// Follows the JSON number grammar: optional minus, then 0 or a digit run starting 1 to
            /// 9, then an optional fraction and an optional signed exponent, each needing at least
            /// one digit. "-12.5e+3" is consumed whole, and for "01" only the 0 is consumed, so the
            /// caller then refuses the 1.
            /// </summary>
            private void Nombre()
            {
                if (P < t.Length && t[P] == (byte)'-') { P++; }
                if (P >= t.Length) { throw Refus("nombre"); }
                if (t[P] == (byte)'0') { P++; }
                else if (t[P] >= (byte)'1' && t[P] <= (byte)'9') { while (P < t.Length && Chiffre(t[P])) { P++; } }
                else { throw Refus("nombre"); }
                if (P < t.Length && t[P] == (byte)'.')
                {
                    P++;
                    if (P >= t.Length || !Chiffre(t[P])) { throw Refus("nombre"); }
                    while (P < t.Length && Chiffre(t[P])) { P++; }
                }
                if (P < t.Length && (t[P] == (byte)'e' || t[P] == (byte)'E'))
                {
                    P++;
                    if (P < t.Length && (t[P] == (byte)'+' || t[P] == (byte)'-')) { P++; }
                    if (P >= t.Length || !Chiffre(t[P])) { throw Refus("nombre"); }
                    while (P < t.Length && Chiffre(t[P])) { P++; }
                }
            }

            private static bool Chiffre(byte x) { return x >= 0x30 && x <= 0x39; }

            /// <summary>
            /// Returns the value of one hex digit in either case, or -1 for any other byte.
            /// </summary>
            private static int Hexa(byte x)
            {
                if (x >= 0x30 && x <= 0x39) { return x - 0x30; }
                if (x >= 0x61 && x <= 0x66) { return x - 0x61 + 10; }
                if (x >= 0x41 && x <= 0x46) { return x - 0x41 + 10; }
                return -1;
            }

            /// <summary>Écrit une chaîne JSON : « " » et « \ » échappés, tout caractère hors ASCII
            /// imprimable en « \uXXXX » hexadécimal minuscule.</summary>
            private void EcrireChaine(string s)
            {
                Sortie.Append('"');
                foreach (char ch in s)
                {
                    if (ch == '"') { Sortie.Append("\\\""); continue; }
                    if (ch == '\\') { Sortie.Append("\\\\"); continue; }
                    if (ch < ' ' || ch > '~') { Sortie.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture)); continue; }
                    Sortie.Append(ch);
                }
                Sortie.Append('"');
            }
        }
    }
}
