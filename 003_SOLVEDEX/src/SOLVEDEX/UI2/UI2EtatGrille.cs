/*
 * Writes a JSON snapshot of a UI screen's live state to the file named by an environment variable,
 * and folds the parts that can drift from frame to frame into a 64-bit FNV-1a signature. Callers
 * record events through the Noter methods into five bounded string rings. Ecrire then finds the
 * screen's root object and its root canvas, and Construire appends one JSON section per concern in
 * a fixed order, reading Unity objects directly and private fields by reflection. Every number is
 * written as its exact bit pattern plus round-trip text, so two snapshots can be compared bit for
 * bit. Two coroutines, AppliquerLeBanc and AppliquerLeForcage, can perturb the scene before a
 * capture, each driven by its own variable; all state is static and the arming decision is cached
 * until ResetForTests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace SOLVEDEX.UI2 {
    // Capture de l'état de l'interface, écrite en JSON quand le levier d'environnement est armé.
    // Elle couvre le canvas, la caméra, la grille de tuiles, les alphas, le défilement, les masques,
    // la pile des écrans, les transitions, les lots de rendu, les polices, les textes et les anneaux
    // d'événements. Une signature 64 bits porte en plus ce qui peut bouger d'une frame à l'autre.
    public static class UI2EtatGrille {
        // Frame capturée DANS le manifeste : l'évaluateur doit savoir s'il compare ce qui est
        // comparable.
        private static int frameDuDump = -1;
        /// <summary>
        /// Stays -1 until the first Ecrire, which sets it before building the JSON so the meta
        /// section reports that frame; ResetForTests puts it back to -1.
        /// </summary>
        public static int FrameDuDump => frameDuDump;

        /// <summary>
        /// Each name is read through UI2Dev.ReadGuardedEnvironmentVariable. Only the output path is
        /// cached, by Arme; the other variables are read again on every access, so changing them
        /// mid-run affects later reads.
        /// </summary>
        public const string SortieEnvironmentVariable = "SOLVEDEX_UI2_CAPTURE_ETAT_OUT";
        public const string BancEnvironmentVariable = "SOLVEDEX_UI2_ETAT_BANC";
        public const string ForceEnvironmentVariable = "SOLVEDEX_UI2_ETAT_FORCE";
        public const string QuandEnvironmentVariable = "SOLVEDEX_UI2_ETAT_QUAND";
        public const string QuandForceEnvironmentVariable = "SOLVEDEX_UI2_ETAT_FORCE_QUAND";
        public const string FramesApresForceEnvironmentVariable = "SOLVEDEX_UI2_ETAT_FORCE_FRAMES";

        /// <summary>
        /// These tags go after the "[BBBUI2]" prefix in log lines: EchecTag marks a failed capture,
        /// bench or forcing, while BancTag and ForceTag mark a bench shift or a forcing that was
        /// applied.
        /// </summary>
        public const string Tag = "UI2_ETAT";
        public const string EchecTag = "UI2_ETAT_ECHEC";
        public const string BancTag = "UI2_ETAT_BANC";
        public const string ForceTag = "UI2_ETAT_FORCE";

        // Taille des anneaux : au-delà, la ligne la plus ancienne tombe et est comptée comme perdue.
        public const int TailleDAnneau = 2048;

        /// <summary>
        /// Every integer and float is formatted with the invariant culture, so the JSON does not
        /// depend on the locale of the machine.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Prive reaches non-public instance fields such as RectMask2D internals; PriveStatique
        /// reaches non-public static fields of UI2Menus and UI2Transitions.
        /// </summary>
        private static readonly BindingFlags Prive = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly BindingFlags PriveStatique = BindingFlags.Static | BindingFlags.NonPublic;

        // Un seul levier armé : la capture est un instrument de l'auto-contrôle, pas un coût permanent.
        private static int arme = -1;
        /// <summary>
        /// Filled only by the first read of Arme. Ecrire checks Arme before anything else, so the
        /// path is always loaded before a write uses it.
        /// </summary>
        private static string cheminDeSortie;

        public static bool Arme {
            get {
                // arme is a tri-state cache: -1 means not yet read, 0 means disarmed and 1 means
                // armed. Only the -1 state triggers a read of the environment.
                if (arme < 0) {
                    // Lu UNE fois, puis figé : muter l'environnement en cours de run ne change pas le
                    // comportement des observateurs.
                    cheminDeSortie = UI2Dev.ReadGuardedEnvironmentVariable(SortieEnvironmentVariable);
                    // A null or empty value counts as disarmed, so an empty variable disables
                    // capture just as an unset one does.
                    arme = string.IsNullOrEmpty(cheminDeSortie) ? 0 : 1;
                }
                return arme == 1;
            }
        }

        // « avant » (défaut) : la capture part AVANT le déclic. « apres » : elle part après.
        public static bool EcritAvantLeDeclic =>
            !string.Equals(UI2Dev.ReadGuardedEnvironmentVariable(QuandEnvironmentVariable), "apres", StringComparison.OrdinalIgnoreCase);

        // « tard » : le forçage d'état est appliqué tardivement.
        public static bool ForcageTardif =>
            string.Equals(UI2Dev.ReadGuardedEnvironmentVariable(QuandForceEnvironmentVariable), "tard", StringComparison.OrdinalIgnoreCase);

        // Nombre de FRAMES laissées au forçage, entre 0 et 600 ; 60 par défaut.
        public static int FramesApresForcage {
            get {
                // Unlike Arme, this value is read again at every access.
                var valeur = UI2Dev.ReadGuardedEnvironmentVariable(FramesApresForceEnvironmentVariable);
                // Only a parsable integer in 0..600 is accepted: "120" gives 120 and "0" gives 0,
                // while "700", "-5" or "abc" all fall back to 60.
                if (!string.IsNullOrEmpty(valeur) && int.TryParse(valeur, out var n) && n >= 0 && n <= 600) {
                    return n;
                }
                return 60;
            }
        }

        /// <summary>
        /// Returns every cached flag, ring, counter and the stored signature to its initial state,
        /// so a test can change the environment and have Arme read it again. The static
        /// VertexHelper used by HashGeometrie is left in place; it is cleared before each use
        /// anyway.
        /// </summary>
        public static void ResetForTests() {
            arme = -1;
            cheminDeSortie = null;
            frameDuDump = -1;
            signatureAuDump = 0UL;
            anneauSelection = null;
            anneauDefilement = null;
            anneauFreres = null;
            anneauTransition = null;
            anneauReconstruction = null;
            perdusReconstruction = 0;
            perdusSelection = 0;
            perdusDefilement = 0;
            perdusFreres = 0;
            perdusTransition = 0;
        }

        // ----- Anneaux d'événements -----------------------------------------------
        //
        // Taille TailleDAnneau et les perdus comptés PAR anneau, séparément.

        private static List<string> anneauSelection;
        /// <summary>
        /// Each ring stays null until its first push, so a disarmed run allocates nothing. Anneau
        /// writes a null ring as an empty list.
        /// </summary>
        private static List<string> anneauDefilement;
        private static List<string> anneauFreres;
        private static List<string> anneauTransition;
        private static List<string> anneauReconstruction;
        /// <summary>
        /// One lost-line counter per ring, incremented each time the oldest line is dropped. Only
        /// ResetForTests brings a counter back to 0.
        /// </summary>
        private static int perdusReconstruction;
        private static int perdusSelection;
        private static int perdusDefilement;
        private static int perdusFreres;
        private static int perdusTransition;

        /// <summary>
        /// Appends at the end and, once the count passes TailleDAnneau, removes index 0, so the
        /// list keeps the 2048 most recent lines in arrival order. Example: the 2049th push makes
        /// the count 2049, the first line is removed, perdus becomes 1 and the count is back to
        /// 2048.
        /// </summary>
        private static void Pousser(ref List<string> anneau, ref int perdus, string ligne) {
            if (anneau == null) {
                // The list is created lazily here; the ref parameter stores it back into the
                // caller's static field.
                anneau = new List<string>(64);
            }
            anneau.Add(ligne);
            if (anneau.Count > TailleDAnneau) {
                anneau.RemoveAt(0);
                perdus++;
            }
        }

        public static void NoterSelection(string chemin) {
            if (!Arme) return;
            // When armed, the line is prefixed with the current frame number in invariant digits,
            // e.g. "1532 Canvas/Carte/Tuile", so ring entries can be matched against
            // meta.frameCount.
            Pousser(ref anneauSelection, ref perdusSelection, Time.frameCount.ToString(Inv) + " " + chemin);
        }

        /// <summary>
        /// Same pattern as NoterSelection, but with its own ring and counter; the text is stored
        /// exactly as given, so its format is the caller's choice.
        /// </summary>
        public static void NoterDefilement(string ligne) {
            if (!Arme) return;
            Pousser(ref anneauDefilement, ref perdusDefilement, Time.frameCount.ToString(Inv) + " " + ligne);
        }

        public static void NoterFreres(string ligne) {
            if (!Arme) return;
            Pousser(ref anneauFreres, ref perdusFreres, Time.frameCount.ToString(Inv) + " " + ligne);
        }

        public static void NoterTransition(string ligne) {
            if (!Arme) return;
            Pousser(ref anneauTransition, ref perdusTransition, Time.frameCount.ToString(Inv) + " " + ligne);
        }

        public static void NoterReconstruction(string ligne) {
            if (!Arme) return;
            Pousser(ref anneauReconstruction, ref perdusReconstruction, Time.frameCount.ToString(Inv) + " " + ligne);
        }

        // ----- Sérialisation -------------------------------------------------------
        //
        // Les bits exacts en hexadécimal, puis la forme « R » en culture invariante : l'aller-retour
        // complet du nombre, indépendant du séparateur décimal de la machine.
        public static string F(float v) {
            // Reinterprets the float's four bytes as an int to print its exact IEEE bits. GetBytes
            // and ToInt32 use the same byte order, and X8 prints a negative int as its
            // two's-complement pattern, so the sign bit shows. Example: 1f gives "0x3F800000|1".
            int bits = BitConverter.ToInt32(BitConverter.GetBytes(v), 0);
            return "0x" + bits.ToString("X8", Inv) + "|" + v.ToString("R", Inv);
        }

        public static string F(double v) {
            long bits = BitConverter.ToInt64(BitConverter.GetBytes(v), 0);
            // Same layout for a double, with sixteen hex digits: 1.0 gives "0x3FF0000000000000|1".
            return "0x" + bits.ToString("X16", Inv) + "|" + v.ToString("R", Inv);
        }

        /// <summary>
        /// Each component is quoted because F's output contains '|' and hex, which are not JSON
        /// numbers. A Vector2 (1, 0) therefore becomes ["0x3F800000|1","0x00000000|0"].
        /// </summary>
        private static string F2(Vector2 v) => "[\"" + F(v.x) + "\",\"" + F(v.y) + "\"]";
        private static string F3(Vector3 v) => "[\"" + F(v.x) + "\",\"" + F(v.y) + "\",\"" + F(v.z) + "\"]";
        private static string F4(Vector4 v) => "[\"" + F(v.x) + "\",\"" + F(v.y) + "\",\"" + F(v.z) + "\",\"" + F(v.w) + "\"]";
        /// <summary>
        /// Quaternion, Color and Rect use the same four-element form, in x,y,z,w / r,g,b,a /
        /// x,y,width,height order.
        /// </summary>
        private static string F4(Quaternion q) => "[\"" + F(q.x) + "\",\"" + F(q.y) + "\",\"" + F(q.z) + "\",\"" + F(q.w) + "\"]";
        private static string F4(Color c) => "[\"" + F(c.r) + "\",\"" + F(c.g) + "\",\"" + F(c.b) + "\",\"" + F(c.a) + "\"]";
        private static string F4(Rect r) => "[\"" + F(r.x) + "\",\"" + F(r.y) + "\",\"" + F(r.width) + "\",\"" + F(r.height) + "\"]";

        /// <summary>
        /// Writes all sixteen entries through the matrix's single-index accessor in index order
        /// 0..15, each as a quoted F string. 320 is only the initial capacity.
        /// </summary>
        private static string F16(Matrix4x4 m) {
            var sb = new StringBuilder(320);
            sb.Append('[');
            for (int i = 0; i < 16; i++) {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(F(m[i])).Append('"');
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Walks up the parent chain and prepends each name, so Tuile under Ecran under Canvas
        /// yields "Canvas/Ecran/Tuile". Names containing '/' are inserted as they are. An object
        /// Unity considers null, including a destroyed one, yields "(null)".
        /// </summary>
        public static string Chemin(Transform t) {
            if (t == null) return "(null)";
            var sb = new StringBuilder(128);
            for (Transform c = t; c != null; c = c.parent) {
                if (sb.Length > 0) sb.Insert(0, '/');
                sb.Insert(0, c.name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The GameObject and Component overloads (used for Canvas, Graphic, CanvasRenderer,
        /// EventSystem and others) check for null first, then use the Transform walk.
        /// </summary>
        public static string Chemin(GameObject go) => go == null ? "(null)" : Chemin(go.transform);
        public static string Chemin(Component c) => c == null ? "(null)" : Chemin(c.transform);

        private static string Echapper(string s) {
            // Null and empty both give an empty result.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) {
                            sb.Append("\\u").Append(((int)c).ToString("X4", Inv));
                        } else {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Because Echapper maps null to empty, S(null) and S("") both produce "" in the JSON, e.g.
        /// when no modale is given.
        /// </summary>
        private static string S(string valeur) => "\"" + Echapper(valeur) + "\"";

        // ----- État d'une texture ---------------------------------------------------
        private static string EtatDeTexture(Texture t) {
            // A missing texture yields the quoted string "(aucune)" instead of an object, so a
            // reader of the JSON must accept either shape.
            if (t == null) return "\"(aucune)\"";
            var sb = new StringBuilder(160);
            sb.Append("{\"nom\": ").Append(S(NomEtId(t)));
            // Property reads are guarded: if one throws, an "erreur" entry with the exception type
            // name is appended and the object is still closed.
            try {
                sb.Append(", \"taille\": [").Append(t.width.ToString(Inv)).Append(',').Append(t.height.ToString(Inv)).Append(']');
                sb.Append(", \"mipmapCount\": ").Append(t.mipmapCount.ToString(Inv));
                sb.Append(", \"mipMapBias\": \"").Append(F(t.mipMapBias)).Append("\"");
                sb.Append(", \"anisoLevel\": ").Append(t.anisoLevel.ToString(Inv));
                sb.Append(", \"filterMode\": ").Append(S(t.filterMode.ToString()));
                sb.Append(", \"wrapMode\": ").Append(S(t.wrapMode.ToString()));
                // The streaming mip fields exist only on Texture2D, so other texture kinds stop
                // after wrapMode.
                if (t is Texture2D t2 && t2 != null) {
                    sb.Append(", \"streamingMipmaps\": ").Append(t2.streamingMipmaps ? "true" : "false");
                    sb.Append(", \"loadedMipmapLevel\": ").Append(t2.loadedMipmapLevel.ToString(Inv));
                    sb.Append(", \"desiredMipmapLevel\": ").Append(t2.desiredMipmapLevel.ToString(Inv));
                    sb.Append(", \"requestedMipmapLevel\": ").Append(t2.requestedMipmapLevel.ToString(Inv));
                }
            } catch (Exception e) {
                sb.Append(", \"erreur\": ").Append(S(e.GetType().Name));
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Gives the name plus the instance ID, e.g. "Fond#12345", so two objects with the same
        /// name can be told apart. Null gives "(null)".
        /// </summary>
        private static string NomEtId(UnityEngine.Object o) =>
            o == null ? "(null)" : o.name + "#" + o.GetInstanceID().ToString(Inv);

        // ----- Empreinte de géométrie ------------------------------------------------
        //
        // FNV-1a 64 bits à la main : pas de HashCode de framework, dont le calcul peut varier
        // d'une version à l'autre.
        private const ulong FnvOffset = 14695981039346656037UL;
        /// <summary>
        /// These are the standard 64-bit FNV offset basis and prime. Every hash here starts from
        /// FnvDebut and folds bytes through FnvOctet, so all of them share a single definition.
        /// </summary>
        private const ulong FnvPrime = 1099511628211UL;

        public static ulong FnvDebut() => FnvOffset;

        /// <summary>
        /// This is the FNV-1a step: the byte is xored in first, then the hash is multiplied. In
        /// C#'s default unchecked context the ulong product wraps modulo 2^64, which FNV relies on.
        /// </summary>
        public static ulong FnvOctet(ulong h, byte b) {
            h ^= b;
            h *= FnvPrime;
            return h;
        }

        /// <summary>
        /// Feeds the four bytes low byte first, so the result does not depend on machine
        /// endianness: 0x01020304 feeds 04, 03, 02, 01, and -1 feeds FF four times.
        /// </summary>
        public static ulong FnvInt(ulong h, int v) {
            h = FnvOctet(h, (byte)(v & 0xFF));
            h = FnvOctet(h, (byte)((v >> 8) & 0xFF));
            h = FnvOctet(h, (byte)((v >> 16) & 0xFF));
            h = FnvOctet(h, (byte)((v >> 24) & 0xFF));
            return h;
        }

        /// <summary>
        /// Hashes the float's exact bits, so 0f and -0f differ and a change in the last bit changes
        /// the hash.
        /// </summary>
        public static ulong FnvFloat(ulong h, float v) {
            return FnvInt(h, BitConverter.ToInt32(BitConverter.GetBytes(v), 0));
        }

        /// <summary>
        /// Folds another 64-bit value in, low byte first; Signature uses it to chain the
        /// per-graphic and per-mesh hashes into its own.
        /// </summary>
        public static ulong FnvUlong(ulong h, ulong v) {
            for (int i = 0; i < 8; i++) {
                h = FnvOctet(h, (byte)((v >> (i * 8)) & 0xFF));
            }
            return h;
        }

        /// <summary>
        /// Null feeds the int -1, so it hashes differently from the empty string, which feeds
        /// nothing. Each UTF-16 code unit is fed as a four-byte int, so 'A' feeds 41 00 00 00.
        /// </summary>
        public static ulong FnvTexte(ulong h, string s) {
            if (s == null) return FnvInt(h, -1);
            for (int i = 0; i < s.Length; i++) h = FnvInt(h, s[i]);
            return h;
        }

        /// <summary>
        /// Always sixteen upper-case hex digits with leading zeros, e.g. 0x00000000000000FF, so
        /// every hash in the JSON has the same width.
        /// </summary>
        private static string Hex(ulong h) => "0x" + h.ToString("X16", Inv);

        // ----- Écriture de la capture -------------------------------------------------

        public static bool Ecrire(string ecran, string modale, string etiquette) {
            // A disarmed run returns false without touching frameDuDump or the disk.
            if (!Arme) return false;
            try {
                // The frame is recorded before Construire so meta.frameCount and the signature
                // below refer to the same frame.
                frameDuDump = Time.frameCount;
                var json = Construire(ecran, modale, etiquette);
                // Computed after the JSON is built, from a scan of every UI2MapTile that
                // FindObjectsByType returns, not only the tiles of the captured screen.
                signatureAuDump = Signature();
                // Path.GetDirectoryName returns an empty string for a bare file name; in that case
                // no folder is created and the file is written relative to the working directory.
                var dossier = Path.GetDirectoryName(cheminDeSortie);
                if (!string.IsNullOrEmpty(dossier)) {
                    Directory.CreateDirectory(dossier);
                }
                // Overwrites any earlier capture at the same path; UTF8Encoding(false) writes no
                // byte-order mark.
                File.WriteAllText(cheminDeSortie, json, new UTF8Encoding(false));
                return true;
            } catch (Exception e) {
                // Any throw from building, hashing, folder creation or writing ends up here.
                // frameDuDump already holds the new frame, while signatureAuDump may still hold
                // the previous value if the throw came before it was set.
                UnityEngine.Debug.LogError("[BBBUI2] " + EchecTag + " ecran=" + ecran + " chemin=" + cheminDeSortie + " type=" + e.GetType().Name + " message=" + e.Message + " consequence=tirage-sans-etat-donc-INVALIDE");
                return false;
            }
        }

        /// <summary>
        /// GetComponentInParent finds the nearest Canvas on the object or its ancestors, and
        /// rootCanvas then climbs to the outermost one, so a tile inside a nested canvas still
        /// reports the top canvas. A null object gives null, which later sections write as null or
        /// as an empty array.
        /// </summary>
        private static Canvas RacineDuCanvas(GameObject depuis) {
            if (depuis == null) return null;
            var canvas = depuis.GetComponentInParent<Canvas>();
            return canvas == null ? null : canvas.rootCanvas;
        }

        /// <summary>
        /// Prefers the modal when one is named, and falls back to the screen if that lookup returns
        /// null. With an empty modale, the same lookup on the screen name runs twice.
        /// </summary>
        private static GameObject RacineEcran(string ecran, string modale) {
            var menu = UI2Menus.Get(string.IsNullOrEmpty(modale) ? ecran : modale);
            if (menu == null) menu = UI2Menus.Get(ecran);
            return menu == null ? null : menu.gameObject;
        }

        /// <summary>
        /// Each section writer appends exactly one "key": value pair with no trailing separator,
        /// and the ",\n" between sections is written here, so adding a section takes both a call
        /// and a separator. The screen root scopes the grid, alpha, scroll and font sections; the
        /// root canvas scopes masks, stack, batches and texts. 1 MiB is only the starting capacity.
        /// </summary>
        private static string Construire(string ecran, string modale, string etiquette) {
            var racineEcran = RacineEcran(ecran, modale);
            var racine = RacineDuCanvas(racineEcran);
            var b = new StringBuilder(1048576);
            b.Append("{\n");
            Meta(b, ecran, modale, etiquette, racineEcran, racine);
            b.Append(",\n");
            CanvasEtCamera(b, racine);
            b.Append(",\n");
            Grille(b, racineEcran, racine);
            b.Append(",\n");
            ChaineAlpha(b, racineEcran);
            b.Append(",\n");
            Defilement(b, racineEcran);
            b.Append(",\n");
            Masques(b, racine);
            b.Append(",\n");
            Pile(b, racine);
            b.Append(",\n");
            Transitions(b);
            b.Append(",\n");
            Lots(b, racine);
            b.Append(",\n");
            Polices(b, racineEcran);
            b.Append(",\n");
            Textes(b, racine);
            b.Append(",\n");
            Anneaux(b);
            b.Append("\n}\n");
            return b.ToString();
        }

        private static void Meta(StringBuilder b, string ecran, string modale, string etiquette, GameObject racineEcran, Canvas racine) {
            b.Append("\"meta\": {\n");
            // This is frameDuDump rather than Time.frameCount, so it is exactly the frame Ecrire
            // recorded.
            b.Append("  \"frameCount\": ").Append(frameDuDump.ToString(Inv)).Append(",\n");
            b.Append("  \"unscaledTime\": \"").Append(F(Time.unscaledTime)).Append("\",\n");
            b.Append("  \"realtimeSinceStartup\": \"").Append(F(Time.realtimeSinceStartup)).Append("\",\n");
            b.Append("  \"ecran\": ").Append(S(ecran)).Append(",\n");
            b.Append("  \"modale\": ").Append(S(modale)).Append(",\n");
            b.Append("  \"etiquette\": ").Append(S(etiquette)).Append(",\n");
            b.Append("  \"racineEcran\": ").Append(S(Chemin(racineEcran))).Append(",\n");
            b.Append("  \"racineCanvas\": ").Append(S(Chemin(racine))).Append(",\n");
            b.Append("  \"dataPath\": ").Append(S(Application.dataPath)).Append(",\n");
            b.Append("  \"unityVersion\": ").Append(S(Application.unityVersion)).Append(",\n");
            b.Append("  \"isDebugBuild\": ").Append(UnityEngine.Debug.isDebugBuild ? "true" : "false").Append(",\n");
            // If reading the process id throws, pid stays -1 and the capture goes on.
            int pid = -1;
            try {
                pid = Process.GetCurrentProcess().Id;
            } catch (Exception) { }
            b.Append("  \"pid\": ").Append(pid.ToString(Inv)).Append(",\n");
            b.Append("  \"screen\": [").Append(Screen.width.ToString(Inv)).Append(',').Append(Screen.height.ToString(Inv)).Append("],\n");
            b.Append("  \"screenDpi\": \"").Append(F(Screen.dpi)).Append("\",\n");
            b.Append("  \"fullScreenMode\": ").Append(S(Screen.fullScreenMode.ToString())).Append(",\n");
            b.Append("  \"vSyncCount\": ").Append(QualitySettings.vSyncCount.ToString(Inv)).Append(",\n");
            b.Append("  \"targetFrameRate\": ").Append(Application.targetFrameRate.ToString(Inv)).Append(",\n");
            b.Append("  \"antiAliasing\": ").Append(QualitySettings.antiAliasing.ToString(Inv)).Append(",\n");
            b.Append("  \"colorSpace\": ").Append(S(QualitySettings.activeColorSpace.ToString())).Append(",\n");
            b.Append("  \"qualityLevel\": ").Append(QualitySettings.GetQualityLevel().ToString(Inv)).Append(",\n");
            b.Append("  \"graphicsDevice\": ").Append(S(SystemInfo.graphicsDeviceName)).Append(",\n");
            b.Append("  \"graphicsApi\": ").Append(S(SystemInfo.graphicsDeviceType.ToString())).Append(",\n");
            b.Append("  \"graphicsVersion\": ").Append(S(SystemInfo.graphicsDeviceVersion)).Append(",\n");
            b.Append("  \"shaderLevel\": ").Append(SystemInfo.graphicsShaderLevel.ToString(Inv)).Append(",\n");
            b.Append("  \"streamingMipmapsActive\": ").Append(QualitySettings.streamingMipmapsActive ? "true" : "false").Append(",\n");
            b.Append("  \"streamingMipmapsMemoryBudget\": \"").Append(F(QualitySettings.streamingMipmapsMemoryBudget)).Append("\",\n");
            b.Append("  \"streamingMipmapsMaxLevelReduction\": ").Append(QualitySettings.streamingMipmapsMaxLevelReduction.ToString(Inv)).Append(",\n");
            b.Append("  \"anisotropicFiltering\": ").Append(S(QualitySettings.anisotropicFiltering.ToString())).Append(",\n");
            b.Append("  \"verre\": ").Append(UI2Verre.EstActif ? "1" : "0").Append(",\n");
            // The raw bench and force values are echoed here, so a reader can tell which
            // perturbation, if any, came before the capture.
            b.Append("  \"banc\": ").Append(S(UI2Dev.ReadGuardedEnvironmentVariable(BancEnvironmentVariable))).Append(",\n");
            b.Append("  \"force\": ").Append(S(UI2Dev.ReadGuardedEnvironmentVariable(ForceEnvironmentVariable))).Append("\n");
            b.Append("}");
        }

        /// <summary>
        /// A null root canvas writes "canvas": null and nothing else. Every field line ends with
        /// ",\n" and camera is always the last entry, so the optional rect and scaler blocks can be
        /// left out without leaving a dangling comma.
        /// </summary>
        private static void CanvasEtCamera(StringBuilder b, Canvas racine) {
            b.Append("\"canvas\": ");
            if (racine == null) {
                b.Append("null");
                return;
            }
            b.Append("{\n");
            b.Append("  \"chemin\": ").Append(S(Chemin(racine))).Append(",\n");
            b.Append("  \"renderMode\": ").Append(S(racine.renderMode.ToString())).Append(",\n");
            b.Append("  \"scaleFactor\": \"").Append(F(racine.scaleFactor)).Append("\",\n");
            b.Append("  \"referencePixelsPerUnit\": \"").Append(F(racine.referencePixelsPerUnit)).Append("\",\n");
            b.Append("  \"pixelPerfect\": ").Append(racine.pixelPerfect ? "true" : "false").Append(",\n");
            b.Append("  \"sortingOrder\": ").Append(racine.sortingOrder.ToString(Inv)).Append(",\n");
            b.Append("  \"sortingLayerID\": ").Append(racine.sortingLayerID.ToString(Inv)).Append(",\n");
            b.Append("  \"renderOrder\": ").Append(racine.renderOrder.ToString(Inv)).Append(",\n");
            b.Append("  \"additionalShaderChannels\": ").Append(((int)racine.additionalShaderChannels).ToString(Inv)).Append(",\n");
            b.Append("  \"planeDistance\": \"").Append(F(racine.planeDistance)).Append("\",\n");
            // The transform block appears only when the canvas transform is a RectTransform.
            var rt = racine.transform as RectTransform;
            if (rt != null) {
                b.Append("  \"rect\": ").Append(F4(rt.rect)).Append(",\n");
                b.Append("  \"position\": ").Append(F3(rt.position)).Append(",\n");
                b.Append("  \"localScale\": ").Append(F3(rt.localScale)).Append(",\n");
                b.Append("  \"lossyScale\": ").Append(F3(rt.lossyScale)).Append(",\n");
                b.Append("  \"rotation\": ").Append(F4(rt.rotation)).Append(",\n");
            }
            var scaler = racine.GetComponent<CanvasScaler>();
            if (scaler != null) {
                b.Append("  \"scaler\": {\n");
                b.Append("    \"uiScaleMode\": ").Append(S(scaler.uiScaleMode.ToString())).Append(",\n");
                b.Append("    \"referenceResolution\": ").Append(F2(scaler.referenceResolution)).Append(",\n");
                b.Append("    \"screenMatchMode\": ").Append(S(scaler.screenMatchMode.ToString())).Append(",\n");
                b.Append("    \"matchWidthOrHeight\": \"").Append(F(scaler.matchWidthOrHeight)).Append("\",\n");
                b.Append("    \"scaleFactor\": \"").Append(F(scaler.scaleFactor)).Append("\",\n");
                b.Append("    \"referencePixelsPerUnit\": \"").Append(F(scaler.referencePixelsPerUnit)).Append("\"\n");
                b.Append("  },\n");
            }
            // When worldCamera is null the key is still written, with the value null, so the
            // object always has a camera key.
            var camera = racine.worldCamera;
            b.Append("  \"camera\": ");
            if (camera == null) {
                b.Append("null\n");
            } else {
                b.Append("{\n");
                b.Append("    \"chemin\": ").Append(S(Chemin(camera))).Append(",\n");
                b.Append("    \"position\": ").Append(F3(camera.transform.position)).Append(",\n");
                b.Append("    \"rotation\": ").Append(F4(camera.transform.rotation)).Append(",\n");
                b.Append("    \"orthographic\": ").Append(camera.orthographic ? "true" : "false").Append(",\n");
                b.Append("    \"orthographicSize\": \"").Append(F(camera.orthographicSize)).Append("\",\n");
                b.Append("    \"fieldOfView\": \"").Append(F(camera.fieldOfView)).Append("\",\n");
                b.Append("    \"nearClipPlane\": \"").Append(F(camera.nearClipPlane)).Append("\",\n");
                b.Append("    \"farClipPlane\": \"").Append(F(camera.farClipPlane)).Append("\",\n");
                b.Append("    \"pixelRect\": ").Append(F4(camera.pixelRect)).Append(",\n");
                b.Append("    \"rect\": ").Append(F4(camera.rect)).Append(",\n");
                b.Append("    \"allowMSAA\": ").Append(camera.allowMSAA ? "true" : "false").Append(",\n");
                b.Append("    \"allowHDR\": ").Append(camera.allowHDR ? "true" : "false").Append(",\n");
                b.Append("    \"targetTexture\": ").Append(S(NomEtId(camera.targetTexture))).Append(",\n");
                b.Append("    \"cullingMask\": ").Append(camera.cullingMask.ToString(Inv)).Append(",\n");
                b.Append("    \"depth\": \"").Append(F(camera.depth)).Append("\",\n");
                // Both matrices go through F16 entry by entry, so any change in projection or view
                // shows up as a bit difference.
                b.Append("    \"projectionMatrix\": ").Append(F16(camera.projectionMatrix)).Append(",\n");
                b.Append("    \"worldToCameraMatrix\": ").Append(F16(camera.worldToCameraMatrix)).Append("\n");
                b.Append("  }\n");
            }
            b.Append("}");
        }

        /// <summary>
        /// An absent screen root gives an empty array. Otherwise inactive tiles are included (the
        /// true argument) and listed in GetComponentsInChildren order.
        /// </summary>
        private static void Grille(StringBuilder b, GameObject racineEcran, Canvas racine) {
            b.Append("\"grille\": [");
            if (racineEcran == null) {
                b.Append("]");
                return;
            }
            var tuiles = new List<UI2MapTile>();
            racineEcran.GetComponentsInChildren(true, tuiles);
            for (int i = 0; i < tuiles.Count; i++) {
                if (i > 0) b.Append(',');
                b.Append("\n  ");
                // The index passed here is the position in that list; the sibling index is written
                // separately inside the tile.
                Tuile(b, tuiles[i], i, racine);
            }
            b.Append("\n]");
        }

        private static void Tuile(StringBuilder b, UI2MapTile tuile, int index, Canvas racine) {
            b.Append("{\n");
            // index is written before the null check, so even a null entry keeps its position in
            // the array.
            b.Append("    \"index\": ").Append(index.ToString(Inv)).Append(",\n");
            if (tuile == null) {
                b.Append("    \"chemin\": \"(null)\"\n  }");
                return;
            }
            b.Append("    \"chemin\": ").Append(S(Chemin(tuile))).Append(",\n");
            b.Append("    \"cle\": ").Append(S(tuile.cle)).Append(",\n");
            b.Append("    \"aleatoire\": ").Append(tuile.estAleatoire ? "true" : "false").Append(",\n");
            b.Append("    \"siblingIndex\": ").Append(tuile.transform.GetSiblingIndex().ToString(Inv)).Append(",\n");
            b.Append("    \"activeSelf\": ").Append(tuile.gameObject.activeSelf ? "true" : "false").Append(",\n");
            b.Append("    \"activeInHierarchy\": ").Append(tuile.gameObject.activeInHierarchy ? "true" : "false").Append(",\n");
            b.Append("    \"rect\": ");
            EcrireRect(b, tuile.transform as RectTransform, racine);
            b.Append(",\n");
            b.Append("    \"graphiques\": [");
            var graphiques = new List<Graphic>();
            // Inactive graphics are included, and so is a Graphic on the tile's own object.
            tuile.GetComponentsInChildren(true, graphiques);
            for (int i = 0; i < graphiques.Count; i++) {
                if (i > 0) b.Append(',');
                b.Append("\n      ");
                Graphique(b, graphiques[i], racine);
            }
            b.Append("\n    ]\n  }");
        }

        private static void EcrireRect(StringBuilder b, RectTransform rt, Canvas racine) {
            // A null RectTransform is written as null.
            if (rt == null) {
                b.Append("null");
                return;
            }
            b.Append("{\n");
            b.Append("      \"anchoredPosition\": ").Append(F2(rt.anchoredPosition)).Append(",\n");
            b.Append("      \"anchoredPosition3D\": ").Append(F3(rt.anchoredPosition3D)).Append(",\n");
            b.Append("      \"sizeDelta\": ").Append(F2(rt.sizeDelta)).Append(",\n");
            b.Append("      \"anchorMin\": ").Append(F2(rt.anchorMin)).Append(",\n");
            b.Append("      \"anchorMax\": ").Append(F2(rt.anchorMax)).Append(",\n");
            b.Append("      \"pivot\": ").Append(F2(rt.pivot)).Append(",\n");
            b.Append("      \"localPosition\": ").Append(F3(rt.localPosition)).Append(",\n");
            b.Append("      \"localScale\": ").Append(F3(rt.localScale)).Append(",\n");
            b.Append("      \"lossyScale\": ").Append(F3(rt.lossyScale)).Append(",\n");
            b.Append("      \"rect\": ").Append(F4(rt.rect)).Append(",\n");
            var coins = new Vector3[4];
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right in that order.
            rt.GetWorldCorners(coins);
            b.Append("      \"worldCorners\": [").Append(F3(coins[0])).Append(',').Append(F3(coins[1])).Append(',').Append(F3(coins[2])).Append(',').Append(F3(coins[3])).Append("]");
            // The same four points are then given in the root canvas's local space through
            // InverseTransformPoint, which removes the canvas position, rotation and scale. This
            // part is written only when a root canvas is known.
            if (racine != null) {
                var t = racine.transform;
                b.Append(",\n      \"canvasCorners\": [")
                    .Append(F3(t.InverseTransformPoint(coins[0]))).Append(',')
                    .Append(F3(t.InverseTransformPoint(coins[1]))).Append(',')
                    .Append(F3(t.InverseTransformPoint(coins[2]))).Append(',')
                    .Append(F3(t.InverseTransformPoint(coins[3]))).Append("]");
            }
            b.Append("\n    }");
        }

        /// <summary>
        /// Writes one Graphic as a single-line object. The parts specific to Image and TMP_Text are
        /// appended into the same object, and rect always comes last.
        /// </summary>
        private static void Graphique(StringBuilder b, Graphic g, Canvas racine) {
            b.Append("{");
            if (g == null) {
                b.Append("\"chemin\": \"(null)\"}");
                return;
            }
            b.Append("\"chemin\": ").Append(S(Chemin(g)));
            b.Append(", \"type\": ").Append(S(g.GetType().Name));
            b.Append(", \"activeSelf\": ").Append(g.gameObject.activeSelf ? "true" : "false");
            b.Append(", \"enabled\": ").Append(g.enabled ? "true" : "false");
            b.Append(", \"siblingIndex\": ").Append(g.transform.GetSiblingIndex().ToString(Inv));
            b.Append(", \"couleur\": ").Append(F4(g.color));
            b.Append(", \"raycastTarget\": ").Append(g.raycastTarget ? "true" : "false");
            // mainTexture appears twice: as name#id here, and as the full texture state from
            // EtatDeTexture on the next line.
            b.Append(", \"mainTexture\": ").Append(S(NomEtId(g.mainTexture)));
            b.Append(", \"texture\": ").Append(EtatDeTexture(g.mainTexture));
            // HashGeometrie regenerates the vertices by calling the graphic's own OnPopulateMesh,
            // rather than reading what the CanvasRenderer holds.
            b.Append(", \"hashGeometrie\": ").Append(S(Hex(HashGeometrie(g))));
            b.Append(", \"material\": ").Append(S(NomEtId(g.material)));
            // Only materialForRendering is wrapped, so a throw from it gives "(erreur)" for that
            // key alone; g.material above is not wrapped.
            try {
                b.Append(", \"materialForRendering\": ").Append(S(NomEtId(g.materialForRendering)));
            } catch (Exception) {
                b.Append(", \"materialForRendering\": \"(erreur)\"");
            }
            var renderer = g.canvasRenderer;
            if (renderer != null) {
                b.Append(", \"absoluteDepth\": ").Append(renderer.absoluteDepth.ToString(Inv));
                b.Append(", \"cull\": ").Append(renderer.cull ? "true" : "false");
                b.Append(", \"materialCount\": ").Append(renderer.materialCount.ToString(Inv));
                // The first material is read only when the renderer reports at least one;
                // otherwise "(aucun)" is written.
                b.Append(", \"crMaterial0\": ").Append(S(renderer.materialCount > 0 ? NomEtId(renderer.GetMaterial(0)) : "(aucun)"));
                b.Append(", \"crColor\": ").Append(F4(renderer.GetColor()));
                b.Append(", \"crAlpha\": \"").Append(F(renderer.GetAlpha())).Append("\"");
                b.Append(", \"crInheritedAlpha\": \"").Append(F(renderer.GetInheritedAlpha())).Append("\"");
            }
            var image = g as Image;
            if (image != null) {
                b.Append(", \"sprite\": ").Append(S(NomEtId(image.sprite)));
                b.Append(", \"imageType\": ").Append(S(image.type.ToString()));
                b.Append(", \"preserveAspect\": ").Append(image.preserveAspect ? "true" : "false");
                b.Append(", \"pixelsPerUnitMultiplier\": \"").Append(F(image.pixelsPerUnitMultiplier)).Append("\"");
                b.Append(", \"pixelsPerUnit\": \"").Append(F(image.pixelsPerUnit)).Append("\"");
                // Sprite geometry is written only when a sprite is assigned; imageType and the PPU
                // fields are written for every Image.
                if (image.sprite != null) {
                    b.Append(", \"spriteRect\": ").Append(F4(image.sprite.rect));
                    b.Append(", \"spriteTextureRect\": ").Append(F4(image.sprite.textureRect));
                    b.Append(", \"spriteBorder\": ").Append(F4(image.sprite.border));
                    b.Append(", \"spritePPU\": \"").Append(F(image.sprite.pixelsPerUnit)).Append("\"");
                }
            }
            var tmp = g as TMP_Text;
            if (tmp != null) {
                Texte(b, tmp);
            }
            b.Append(", \"rect\": ");
            EcrireRect(b, g.rectTransform, racine);
            b.Append("}");
        }

        /// <summary>
        /// A single VertexHelper and its one-element argument array are created on first use and
        /// shared by every HashGeometrie call, which clears the helper before each call.
        /// </summary>
        private static object[] argumentsDePopulate;
        private static VertexHelper aideDeSommets;

        // La géométrie est produite PAR l'objet lui-même : OnPopulateMesh est appelé par réflexion
        // et chaque sommet (position, uv0, couleur) entre dans l'empreinte.
        private static ulong HashGeometrie(Graphic graphique) {
            // Every hash starts from the FNV offset, so graphics with identical vertices hash the
            // same whatever their type.
            ulong h = FnvDebut();
            try {
                MethodInfo populate = null;
                // Looks for OnPopulateMesh(VertexHelper) on the runtime type, then on each base
                // type in turn, and stops at the first match, so a subclass override wins.
                for (var type = graphique.GetType(); type != null && populate == null; type = type.BaseType) {
                    populate = type.GetMethod("OnPopulateMesh",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                        null, new[] { typeof(VertexHelper) }, null);
                }
                // A type with no such method contributes the fixed marker "populate-absent"
                // instead of throwing.
                if (populate == null) return FnvTexte(h, "populate-absent");
                if (aideDeSommets == null) {
                    aideDeSommets = new VertexHelper();
                    argumentsDePopulate = new object[] { aideDeSommets };
                }
                // Clear removes the vertices left by the previous graphic, and the argument slot
                // is set again so Invoke always receives the shared helper.
                aideDeSommets.Clear();
                argumentsDePopulate[0] = aideDeSommets;
                populate.Invoke(graphique, argumentsDePopulate);
                // The vertex count goes in first; then position x, y, z, uv0 x, y and the packed
                // color of each vertex follow in vertex order.
                int n = aideDeSommets.currentVertCount;
                h = FnvInt(h, n);
                var v = default(UIVertex);
                for (int i = 0; i < n; i++) {
                    aideDeSommets.PopulateUIVertex(ref v, i);
                    h = FnvFloat(h, v.position.x);
                    h = FnvFloat(h, v.position.y);
                    h = FnvFloat(h, v.position.z);
                    h = FnvFloat(h, v.uv0.x);
                    h = FnvFloat(h, v.uv0.y);
                    // The Color32 is packed as r<<24|g<<16|b<<8|a, so opaque red (255,0,0,255)
                    // gives 0xFF0000FF. That value is negative as an int, but FnvInt still hashes
                    // its four bytes.
                    h = FnvInt(h, (v.color.r << 24) | (v.color.g << 16) | (v.color.b << 8) | v.color.a);
                }
            } catch (Exception) {
                // Any throw, including one from OnPopulateMesh wrapped by Invoke, mixes the marker
                // into whatever had already been hashed.
                h = FnvTexte(h, "erreur-geometrie");
            }
            return h;
        }

        // ----- Typographie : sommets, maillage ------------------------------------
        //
        // hashSommets lit les sommets de textInfo, hashMaillage le maillage réellement assemblé.

        private static void Texte(StringBuilder b, TMP_Text tmp) {
            // Appended inside the Graphique object of a TMP_Text. The text itself goes through S,
            // so line breaks and quotes are escaped.
            b.Append(", \"texte\": ").Append(S(tmp.text));
            b.Append(", \"fontSize\": \"").Append(F(tmp.fontSize)).Append("\"");
            b.Append(", \"fontSizeMin\": \"").Append(F(tmp.fontSizeMin)).Append("\"");
            b.Append(", \"fontSizeMax\": \"").Append(F(tmp.fontSizeMax)).Append("\"");
            b.Append(", \"autoSizing\": ").Append(tmp.enableAutoSizing ? "true" : "false");
            b.Append(", \"characterSpacing\": \"").Append(F(tmp.characterSpacing)).Append("\"");
            b.Append(", \"margin\": ").Append(F4(tmp.margin));
            b.Append(", \"fontAsset\": ").Append(S(NomEtId(tmp.font)));
            b.Append(", \"fontSharedMaterial\": ").Append(S(NomEtId(tmp.fontSharedMaterial)));
            b.Append(", \"havePropertiesChanged\": ").Append(tmp.havePropertiesChanged ? "true" : "false");
            // A throw from either preferred-size getter is swallowed and the remaining fields are
            // still written.
            try {
                b.Append(", \"preferredWidth\": \"").Append(F(tmp.preferredWidth)).Append("\"");
                b.Append(", \"preferredHeight\": \"").Append(F(tmp.preferredHeight)).Append("\"");
            } catch (Exception) { }
            var info = tmp.textInfo;
            // Without textInfo the method stops here, so the counts, the sample and both hashes
            // are absent for that text.
            if (info == null) { b.Append(", \"textInfo\": null"); return; }
            b.Append(", \"characterCount\": ").Append(info.characterCount.ToString(Inv));
            // vertexCount is the sum of vertexCount over all meshInfo entries; -1 marks a missing
            // meshInfo array.
            b.Append(", \"vertexCount\": ").Append(info.meshInfo != null ? SommeSommets(info).ToString(Inv) : "-1");
            b.Append(", \"meshInfoCount\": ").Append(info.meshInfo != null ? info.meshInfo.Length.ToString(Inv) : "-1");
            // Samples at most four vertex positions in total, walking meshInfo entries in order
            // and skipping null arrays. For example, entries with 2 and 6 vertices give both from
            // the first and two from the second.
            int echantillon = 0;
            b.Append(", \"sommets4\": [");
            if (info.meshInfo != null) {
                for (int i = 0; i < info.meshInfo.Length && echantillon < 4; i++) {
                    var verts = info.meshInfo[i].vertices;
                    if (verts == null) continue;
                    int n = info.meshInfo[i].vertexCount;
                    for (int v = 0; v < n && v < verts.Length && echantillon < 4; v++, echantillon++) {
                        if (echantillon > 0) b.Append(',');
                        b.Append(F3(verts[v]));
                    }
                }
            }
            b.Append(']');
            // hashSommets comes from textInfo's vertex arrays and hashMaillage from the mesh TMP
            // assembled, so captures can show which of the two changed.
            b.Append(", \"hashSommets\": ").Append(S(Hex(HashSommets(info))));
            b.Append(", \"hashMaillage\": ").Append(S(Hex(HashMaillage(tmp))));
        }

        /// <summary>
        /// The caller checks that meshInfo is not null before calling; each entry's vertexCount is
        /// taken as given.
        /// </summary>
        private static int SommeSommets(TMP_TextInfo info) {
            int total = 0;
            for (int i = 0; i < info.meshInfo.Length; i++) total += info.meshInfo[i].vertexCount;
            return total;
        }

        /// <summary>
        /// For each meshInfo entry the count is hashed even when its vertex array is null.
        /// Positions are read up to the smaller of vertexCount and the array length.
        /// </summary>
        private static ulong HashSommets(TMP_TextInfo info) {
            ulong h = FnvDebut();
            if (info == null || info.meshInfo == null) return h;
            for (int i = 0; i < info.meshInfo.Length; i++) {
                int n = info.meshInfo[i].vertexCount;
                var v = info.meshInfo[i].vertices;
                h = FnvInt(h, n);
                if (v == null) continue;
                for (int j = 0; j < n && j < v.Length; j++) {
                    h = FnvFloat(h, v[j].x);
                    h = FnvFloat(h, v[j].y);
                    h = FnvFloat(h, v[j].z);
                }
            }
            return h;
        }

        /// <summary>
        /// Reads vertices, uv and colors32 from tmp.mesh, and writes each array's length (or -1
        /// when null) before its contents, so a missing array and an empty one hash differently. A
        /// null mesh returns the bare offset.
        /// </summary>
        private static ulong HashMaillage(TMP_Text tmp) {
            ulong h = FnvDebut();
            try {
                var mesh = tmp.mesh;
                if (mesh == null) return h;
                var sommets = mesh.vertices;
                var uv = mesh.uv;
                var couleurs = mesh.colors32;
                h = FnvInt(h, sommets == null ? -1 : sommets.Length);
                if (sommets != null)
                    for (int i = 0; i < sommets.Length; i++) { h = FnvFloat(h, sommets[i].x); h = FnvFloat(h, sommets[i].y); h = FnvFloat(h, sommets[i].z); }
                h = FnvInt(h, uv == null ? -1 : uv.Length);
                if (uv != null)
                    for (int i = 0; i < uv.Length; i++) { h = FnvFloat(h, uv[i].x); h = FnvFloat(h, uv[i].y); }
                h = FnvInt(h, couleurs == null ? -1 : couleurs.Length);
                if (couleurs != null)
                    for (int i = 0; i < couleurs.Length; i++) h = FnvInt(h, (couleurs[i].r << 24) | (couleurs[i].g << 16) | (couleurs[i].b << 8) | couleurs[i].a);
            } catch (Exception) {
                // A throw mixes "erreur-maillage" into whatever had already been hashed.
                h = FnvTexte(h, "erreur-maillage");
            }
            return h;
        }

        // ----- Alpha, défilement, masques -------------------------------------------

        private static void ChaineAlpha(StringBuilder b, GameObject racineEcran) {
            // Lists every CanvasGroup under the screen root, inactive included, in hierarchy
            // order. ignoreParentGroups shows whether a group stops inheriting from the groups
            // above it.
            b.Append("\"alpha\": [");
            if (racineEcran == null) {
                b.Append("]");
                return;
            }
            var groupes = racineEcran.GetComponentsInChildren<CanvasGroup>(true);
            for (int i = 0; i < groupes.Length; i++) {
                var groupe = groupes[i];
                if (i > 0) b.Append(',');
                b.Append("\n  {\"chemin\": ").Append(S(Chemin(groupe)))
                    .Append(", \"alpha\": \"").Append(F(groupe.alpha)).Append("\"")
                    .Append(", \"interactable\": ").Append(groupe.interactable ? "true" : "false")
                    .Append(", \"blocksRaycasts\": ").Append(groupe.blocksRaycasts ? "true" : "false")
                    .Append(", \"ignoreParentGroups\": ").Append(groupe.ignoreParentGroups ? "true" : "false")
                    .Append(", \"localScale\": ").Append(F3(groupe.transform.localScale))
                    .Append("}");
            }
            b.Append("\n]");
        }

        private static void Defilement(StringBuilder b, GameObject racineEcran) {
            b.Append("\"defilement\": {\n");
            // The selection and the EventSystem are global, not limited to the screen; a missing
            // EventSystem writes "(null)" for both.
            var selection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            b.Append("  \"selection\": ").Append(S(Chemin(selection))).Append(",\n");
            b.Append("  \"eventSystem\": ").Append(S(Chemin(EventSystem.current))).Append(",\n");
            b.Append("  \"scrollRects\": [");
            if (racineEcran != null) {
                // Inactive ScrollRects are included. The content fields are null when no content
                // is assigned, and viewportRect is null when no viewport is set.
                var defilements = racineEcran.GetComponentsInChildren<ScrollRect>(true);
                for (int i = 0; i < defilements.Length; i++) {
                    var s = defilements[i];
                    if (i > 0) b.Append(',');
                    b.Append("\n    {\"chemin\": ").Append(S(Chemin(s)))
                        .Append(", \"verticalNormalizedPosition\": \"").Append(F(s.verticalNormalizedPosition)).Append("\"")
                        .Append(", \"horizontalNormalizedPosition\": \"").Append(F(s.horizontalNormalizedPosition)).Append("\"")
                        .Append(", \"velocity\": ").Append(F2(s.velocity))
                        .Append(", \"inertia\": ").Append(s.inertia ? "true" : "false")
                        .Append(", \"movementType\": ").Append(S(s.movementType.ToString()))
                        .Append(", \"contenu\": ").Append(S(Chemin(s.content)))
                        .Append(", \"contenuAnchoredPosition\": ").Append(s.content != null ? F2(s.content.anchoredPosition) : "null")
                        .Append(", \"contenuSizeDelta\": ").Append(s.content != null ? F2(s.content.sizeDelta) : "null")
                        .Append(", \"contenuLocalPosition\": ").Append(s.content != null ? F3(s.content.localPosition) : "null")
                        .Append(", \"viewportRect\": ").Append(s.viewport != null ? F4(s.viewport.rect) : "null")
                        .Append("}");
                }
            }
            b.Append("\n  ]\n}");
        }

        /// <summary>
        /// Covers every RectMask2D under the whole root canvas, inactive included. Public
        /// properties are mixed with private fields read by reflection, and a field name that is
        /// not found gives "(champ absent)" instead of failing.
        /// </summary>
        private static void Masques(StringBuilder b, Canvas racine) {
            b.Append("\"masques\": [");
            if (racine == null) {
                b.Append("]");
                return;
            }
            var masques = racine.GetComponentsInChildren<RectMask2D>(true);
            for (int i = 0; i < masques.Length; i++) {
                var m = masques[i];
                if (i > 0) b.Append(',');
                b.Append("\n  {\"chemin\": ").Append(S(Chemin(m)));
                b.Append(", \"enabled\": ").Append(m.enabled ? "true" : "false");
                // softness holds integers, so its parts are written as plain numbers rather than
                // through F.
                b.Append(", \"softness\": [").Append(m.softness.x.ToString(Inv)).Append(',').Append(m.softness.y.ToString(Inv)).Append(']');
                b.Append(", \"padding\": ").Append(F4(m.padding));
                try {
                    // canvasRect is read inside its own guard, so a throw there does not abort the
                    // mask list.
                    b.Append(", \"canvasRect\": ").Append(F4(m.canvasRect));
                } catch (Exception) {
                    b.Append(", \"canvasRect\": null");
                }
                b.Append(", \"lastClipRect\": ").Append(ChampRect(m, "m_LastClipRectCanvasSpace"));
                b.Append(", \"forceClip\": ").Append(ChampBool(m, "m_ForceClip"));
                b.Append(", \"maskableTargets\": ").Append(ListeDeChemins(m, "m_MaskableTargets"));
                b.Append(", \"clipTargets\": ").Append(ListeDeChemins(m, "m_ClipTargets"));
                b.Append(", \"clippers\": ").Append(ListeDeChemins(m, "m_Clippers"));
                // Writes 1 or 0 per maskable target, in the same enumeration order as
                // maskableTargets as long as the set is not changed between the two reads.
                b.Append(", \"cullDesCibles\": ").Append(CullDesCibles(m));
                b.Append('}');
            }
            b.Append("\n]");
        }

        /// <summary>
        /// Looks the field up on the object's runtime type. GetField with NonPublic does not return
        /// private fields declared on a base class, so on a subclass of RectMask2D this gives
        /// "(champ absent)". A value that is not a Rect fails the cast and gives "(erreur)".
        /// </summary>
        private static string ChampRect(object cible, string nom) {
            try {
                var champ = cible.GetType().GetField(nom, Prive);
                if (champ == null) return "\"(champ absent)\"";
                return F4((Rect)champ.GetValue(cible));
            } catch (Exception) {
                return "\"(erreur)\"";
            }
        }

        /// <summary>
        /// Uses the same lookup as ChampRect, for a bool field; a non-bool value gives "(erreur)".
        /// </summary>
        private static string ChampBool(object cible, string nom) {
            try {
                var champ = cible.GetType().GetField(nom, Prive);
                if (champ == null) return "\"(champ absent)\"";
                return (bool)champ.GetValue(cible) ? "true" : "false";
            } catch (Exception) {
                return "\"(erreur)\"";
            }
        }

        /// <summary>
        /// Walks any enumerable field, list or set. Components become hierarchy paths, other
        /// non-null elements use ToString and nulls give "(null)". A field holding null gives the
        /// JSON null.
        /// </summary>
        private static string ListeDeChemins(object cible, string nom) {
            try {
                var champ = cible.GetType().GetField(nom, Prive);
                if (champ == null) return "\"(champ absent)\"";
                var elements = champ.GetValue(cible) as IEnumerable;
                if (elements == null) return "null";
                var sb = new StringBuilder(256);
                sb.Append('[');
                bool premier = true;
                foreach (var element in elements) {
                    if (!premier) sb.Append(',');
                    premier = false;
                    var composant = element as Component;
                    sb.Append(S(composant != null ? Chemin(composant) : element == null ? "(null)" : element.ToString()));
                }
                sb.Append(']');
                return sb.ToString();
            } catch (Exception) {
                return "\"(erreur)\"";
            }
        }

        /// <summary>
        /// Unlike ListeDeChemins, this looks up m_MaskableTargets on RectMask2D itself. An element
        /// that is not a MaskableGraphic, or has no CanvasRenderer, counts as 0.
        /// </summary>
        private static string CullDesCibles(RectMask2D m) {
            try {
                var champ = typeof(RectMask2D).GetField("m_MaskableTargets", Prive);
                if (champ == null) return "\"(champ absent)\"";
                var cibles = champ.GetValue(m) as IEnumerable;
                if (cibles == null) return "null";
                var sb = new StringBuilder(256);
                sb.Append('[');
                bool premier = true;
                foreach (var element in cibles) {
                    var g = element as MaskableGraphic;
                    if (!premier) sb.Append(',');
                    premier = false;
                    sb.Append(g != null && g.canvasRenderer != null && g.canvasRenderer.cull ? "1" : "0");
                }
                sb.Append(']');
                return sb.ToString();
            } catch (Exception) {
                return "\"(erreur)\"";
            }
        }

        // ----- Pile des écrans, transitions ------------------------------------------

        private static void Pile(StringBuilder b, Canvas racine) {
            // openCount and the open-screen order come from UI2Menus, the order through its
            // private static openScreens field. menusEnPile and sommet come from the UIManager
            // singleton, with -1 and "(aucun)" marking an absent instance.
            b.Append("\"pile\": {\n");
            b.Append("  \"openCount\": ").Append(UI2Menus.OpenCount.ToString(Inv)).Append(",\n");
            b.Append("  \"openScreensOrdre\": ").Append(OrdreDesEcransOuverts()).Append(",\n");
            b.Append("  \"menusEnPile\": ").Append(Singleton<UIManager>.InstanceExists ? Singleton<UIManager>.Instance.GetNumMenusInStack().ToString(Inv) : "-1").Append(",\n");
            var sommet = "(aucun)";
            try {
                if (Singleton<UIManager>.InstanceExists) {
                    var menu = Singleton<UIManager>.Instance.GetCurrentMenu();
                    sommet = menu == null ? "(aucun)" : Chemin(menu);
                }
            } catch (Exception) {
                sommet = "(erreur)";
            }
            b.Append("  \"sommet\": ").Append(S(sommet)).Append(",\n");
            // Lists every direct child of the root canvas with its index, name and activeSelf, so
            // the sibling order of screens can be compared between captures.
            b.Append("  \"freresSousLaRacine\": [");
            if (racine != null) {
                var t = racine.transform;
                for (int i = 0; i < t.childCount; i++) {
                    var enfant = t.GetChild(i);
                    if (i > 0) b.Append(',');
                    b.Append("\n    {\"i\": ").Append(i.ToString(Inv))
                        .Append(", \"nom\": ").Append(S(enfant.name))
                        .Append(", \"actif\": ").Append(enfant.gameObject.activeSelf ? "true" : "false")
                        .Append('}');
                }
            }
            b.Append("\n  ]\n}");
        }

        /// <summary>
        /// Each entry is written as path@siblingIndex, e.g. "Canvas/Carte@3"; an element that is
        /// not a UI2MenuBase gives "(null)".
        /// </summary>
        private static string OrdreDesEcransOuverts() {
            try {
                var champ = typeof(UI2Menus).GetField("openScreens", PriveStatique);
                if (champ == null) return "\"(champ absent)\"";
                var ecrans = champ.GetValue(null) as IEnumerable;
                if (ecrans == null) return "null";
                var sb = new StringBuilder(128);
                sb.Append('[');
                bool premier = true;
                foreach (var element in ecrans) {
                    var menu = element as UI2MenuBase;
                    if (!premier) sb.Append(',');
                    premier = false;
                    sb.Append(S(menu == null ? "(null)" : Chemin(menu) + "@" + menu.transform.GetSiblingIndex().ToString(Inv)));
                }
                sb.Append(']');
                return sb.ToString();
            } catch (Exception) {
                return "\"(erreur)\"";
            }
        }

        private static void Transitions(StringBuilder b) {
            b.Append("\"transitions\": {\n");
            // Both DOTween counters start at -1 and stay there if the query throws.
            int actifs = -1;
            int joues = -1;
            try {
                actifs = DOTween.TotalActiveTweens();
                joues = DOTween.TotalPlayingTweens();
            } catch (Exception) { }
            b.Append("  \"tweensActifs\": ").Append(actifs.ToString(Inv)).Append(",\n");
            b.Append("  \"tweensJoues\": ").Append(joues.ToString(Inv)).Append(",\n");
            b.Append("  \"etats\": ").Append(EtatsDeTransition()).Append("\n}");
        }

        /// <summary>
        /// Reads UI2Transitions' private static etats field and walks it as a sequence of entries
        /// with Key and Value properties, like dictionary pairs. An entry without either property
        /// throws, and the whole list becomes "(erreur)".
        /// </summary>
        private static string EtatsDeTransition() {
            try {
                var champ = typeof(UI2Transitions).GetField("etats", PriveStatique);
                if (champ == null) return "\"(champ absent)\"";
                var etats = champ.GetValue(null) as IEnumerable;
                if (etats == null) return "null";
                var sb = new StringBuilder(256);
                sb.Append('[');
                bool premier = true;
                foreach (var entree in etats) {
                    var typeEntree = entree.GetType();
                    var cle = typeEntree.GetProperty("Key").GetValue(entree, null);
                    var etat = typeEntree.GetProperty("Value").GetValue(entree, null);
                    var menu = cle as UI2MenuBase;
                    if (!premier) sb.Append(',');
                    premier = false;
                    sb.Append("{\"ecran\": ").Append(S(menu == null ? "(null)" : Chemin(menu)));
                    if (etat != null) {
                        var typeEtat = etat.GetType();
                        sb.Append(", \"enSortie\": ").Append(Bool(typeEtat, "enSortie", etat));
                        sb.Append(", \"estUneModale\": ").Append(Bool(typeEtat, "estUneModale", etat));
                        sb.Append(", \"alphaDuVoileCapture\": ").Append(Bool(typeEtat, "alphaDuVoileCapture", etat));
                        // The sequence is looked up as a public or non-public field, and only null
                        // versus non-null is reported.
                        var champSequence = typeEtat.GetField("sequence", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        var sequence = champSequence == null ? null : champSequence.GetValue(etat);
                        sb.Append(", \"sequence\": ").Append(sequence == null ? "\"(nulle)\"" : "\"(vivante)\"");
                    }
                    sb.Append('}');
                }
                sb.Append(']');
                return sb.ToString();
            } catch (Exception) {
                return "\"(erreur)\"";
            }
        }

        /// <summary>
        /// Reads a public or non-public instance field by name. A missing field gives "(champ
        /// absent)"; a non-bool value throws on the cast, and the exception reaches the caller's
        /// catch.
        /// </summary>
        private static string Bool(Type t, string nom, object cible) {
            var champ = t.GetField(nom, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (champ == null) return "\"(champ absent)\"";
            return (bool)champ.GetValue(cible) ? "true" : "false";
        }

        // ----- Lots de rendu, textes, polices -------------------------------------------

        private static void Lots(StringBuilder b, Canvas racine) {
            // Unlike the grid, this walks only active CanvasRenderers of the whole root canvas
            // (the false argument), and i is the position in that list. Graphic fields come from
            // the first Graphic on the same object, and "(aucun)" replaces each one when there is
            // none.
            b.Append("\"lots\": [");
            if (racine == null) {
                b.Append("]");
                return;
            }
            var renderers = racine.GetComponentsInChildren<CanvasRenderer>(false);
            for (int i = 0; i < renderers.Length; i++) {
                var cr = renderers[i];
                if (i > 0) b.Append(',');
                b.Append("\n  {\"i\": ").Append(i.ToString(Inv));
                b.Append(", \"chemin\": ").Append(S(Chemin(cr)));
                b.Append(", \"absoluteDepth\": ").Append(cr.absoluteDepth.ToString(Inv));
                b.Append(", \"cull\": ").Append(cr.cull ? "true" : "false");
                b.Append(", \"materialCount\": ").Append(cr.materialCount.ToString(Inv));
                b.Append(", \"material0\": ").Append(S(cr.materialCount > 0 ? NomEtId(cr.GetMaterial(0)) : "(aucun)"));
                b.Append(", \"couleur\": ").Append(F4(cr.GetColor()));
                b.Append(", \"alpha\": \"").Append(F(cr.GetAlpha())).Append("\"");
                b.Append(", \"alphaHerite\": \"").Append(F(cr.GetInheritedAlpha())).Append("\"");
                var g = cr.GetComponent<Graphic>();
                b.Append(", \"graphic\": ").Append(S(g == null ? "(aucun)" : g.GetType().Name));
                b.Append(", \"graphicColor\": ").Append(g == null ? "\"(aucun)\"" : F4(g.color));
                b.Append(", \"graphicEnabled\": ").Append(g == null ? "\"(aucun)\"" : (g.enabled ? "true" : "false"));
                b.Append(", \"mainTexture\": ").Append(S(g == null ? "(aucun)" : NomEtId(g.mainTexture)));
                b.Append(", \"texture\": ").Append(g == null ? "\"(aucune)\"" : EtatDeTexture(g.mainTexture));
                // Wrapped as in Graphique, so one throw does not abort the batch list.
                try {
                    b.Append(", \"materialForRendering\": ").Append(S(g == null ? "(aucun)" : NomEtId(g.materialForRendering)));
                } catch (Exception) {
                    b.Append(", \"materialForRendering\": \"(erreur)\"");
                }
                b.Append('}');
            }
            b.Append("\n]");
        }

        /// <summary>
        /// Walks TMP texts across the whole root canvas, not only the screen, with inactive objects
        /// left out.
        /// </summary>
        private static void Textes(StringBuilder b, Canvas racine) {
            b.Append("\"textes\": [");
            if (racine == null) {
                b.Append("]");
                return;
            }
            var textes = new List<TMP_Text>();
            racine.GetComponentsInChildren(false, textes);
            int ecrits = 0;
            for (int i = 0; i < textes.Count; i++) {
                var t = textes[i];
                // Null, inactive and empty texts are skipped, so the comma depends on ecrits, the
                // count already written, rather than on i; with i, skipping the first entry would
                // leave a leading comma.
                if (t == null || !t.gameObject.activeInHierarchy || string.IsNullOrEmpty(t.text)) continue;
                if (ecrits > 0) b.Append(',');
                ecrits++;
                b.Append("\n  {\"chemin\": ").Append(S(Chemin(t)));
                b.Append(", \"texte\": ").Append(S(t.text));
                b.Append(", \"type\": ").Append(S(t.GetType().Name));
                b.Append(", \"fontAsset\": ").Append(S(NomEtId(t.font)));
                b.Append(", \"fontSize\": \"").Append(F(t.fontSize)).Append("\"");
                b.Append(", \"couleur\": ").Append(F4(t.color));
                // Without a CanvasRenderer the inherited alpha is written as 1.
                b.Append(", \"alphaHerite\": \"").Append(F(t.canvasRenderer != null ? t.canvasRenderer.GetInheritedAlpha() : 1f)).Append("\"");
                b.Append(", \"rect\": ");
                EcrireRect(b, t.rectTransform, racine);
                b.Append('}');
            }
            b.Append("\n]");
        }

        /// <summary>
        /// Collects the distinct font assets used by every TMP text under the screen root, inactive
        /// included, in order of first appearance; Contains keeps each asset once.
        /// </summary>
        private static void Polices(StringBuilder b, GameObject racineEcran) {
            b.Append("\"polices\": [");
            if (racineEcran == null) {
                b.Append("]");
                return;
            }
            var textes = new List<TMP_Text>();
            racineEcran.GetComponentsInChildren(true, textes);
            var polices = new List<TMP_FontAsset>();
            for (int i = 0; i < textes.Count; i++) {
                var police = textes[i] == null ? null : textes[i].font;
                if (police != null && !polices.Contains(police)) polices.Add(police);
            }
            for (int i = 0; i < polices.Count; i++) {
                if (i > 0) b.Append(',');
                b.Append("\n  ");
                Police(b, polices[i]);
            }
            b.Append("\n]");
        }

        // Empreinte de l'atlas : index, rectangle et page de chaque glyphe.
        private static void Police(StringBuilder b, TMP_FontAsset fa) {
            // Writes the atlas settings, then a hash of the glyph table. A throw appends an
            // "erreur" entry with the exception type and message, after whatever was already
            // written.
            b.Append("{\"nom\": ").Append(S(NomEtId(fa)));
            try {
                b.Append(", \"atlasPopulationMode\": ").Append(S(fa.atlasPopulationMode.ToString()));
                b.Append(", \"atlasRenderMode\": ").Append(S(fa.atlasRenderMode.ToString()));
                b.Append(", \"atlasWidth\": ").Append(fa.atlasWidth.ToString(Inv));
                b.Append(", \"atlasHeight\": ").Append(fa.atlasHeight.ToString(Inv));
                b.Append(", \"atlasPadding\": ").Append(fa.atlasPadding.ToString(Inv));
                b.Append(", \"atlasTextureCount\": ").Append(fa.atlasTextureCount.ToString(Inv));
                b.Append(", \"atlasTexture\": ").Append(S(NomEtId(fa.atlasTexture)));
                b.Append(", \"material\": ").Append(S(NomEtId(fa.material)));
                b.Append(", \"glyphCount\": ").Append(fa.glyphTable != null ? fa.glyphTable.Count.ToString(Inv) : "-1");
                b.Append(", \"characterCount\": ").Append(fa.characterTable != null ? fa.characterTable.Count.ToString(Inv) : "-1");
                // For each non-null glyph the hash takes the index, rect x, y, width, height and
                // atlas page. The readable list keeps only index:x:y, e.g. "36:0:0,37:24:0", so
                // glyphs that differ only in size or page differ only in hashAtlas.
                ulong h = FnvDebut();
                var glyphes = new StringBuilder(256);
                if (fa.glyphTable != null) {
                    for (int i = 0; i < fa.glyphTable.Count; i++) {
                        Glyph glyphe = fa.glyphTable[i];
                        if (glyphe == null) continue;
                        h = FnvInt(h, (int)glyphe.index);
                        h = FnvInt(h, glyphe.glyphRect.x);
                        h = FnvInt(h, glyphe.glyphRect.y);
                        h = FnvInt(h, glyphe.glyphRect.width);
                        h = FnvInt(h, glyphe.glyphRect.height);
                        h = FnvInt(h, glyphe.atlasIndex);
                        if (glyphes.Length > 0) glyphes.Append(',');
                        glyphes.Append(((int)glyphe.index).ToString(Inv)).Append(':')
                            .Append(glyphe.glyphRect.x.ToString(Inv)).Append(':')
                            .Append(glyphe.glyphRect.y.ToString(Inv));
                    }
                }
                b.Append(", \"hashAtlas\": ").Append(S(Hex(h)));
                b.Append(", \"glyphes\": ").Append(S(glyphes.ToString()));
            } catch (Exception e) {
                b.Append(", \"erreur\": ").Append(S(e.GetType().Name + ": " + e.Message));
            }
            b.Append('}');
        }

        /// <summary>
        /// Writes the five rings in a fixed order, each with its lost count and its lines, oldest
        /// first.
        /// </summary>
        private static void Anneaux(StringBuilder b) {
            b.Append("\"anneaux\": {\n");
            Anneau(b, "selection", anneauSelection, perdusSelection);
            b.Append(",\n");
            Anneau(b, "defilement", anneauDefilement, perdusDefilement);
            b.Append(",\n");
            Anneau(b, "freres", anneauFreres, perdusFreres);
            b.Append(",\n");
            Anneau(b, "transition", anneauTransition, perdusTransition);
            b.Append(",\n");
            Anneau(b, "reconstruction", anneauReconstruction, perdusReconstruction);
            b.Append("\n}");
        }

        /// <summary>
        /// A ring that was never pushed to is null and is written as an empty array with a lost
        /// count of 0. Lines go through S because they are free text.
        /// </summary>
        private static void Anneau(StringBuilder b, string nom, List<string> anneau, int perdus) {
            b.Append("  \"").Append(nom).Append("\": {\"perdus\": ").Append(perdus.ToString(Inv)).Append(", \"lignes\": [");
            if (anneau != null) {
                for (int i = 0; i < anneau.Count; i++) {
                    if (i > 0) b.Append(',');
                    b.Append(S(anneau[i]));
                }
            }
            b.Append("]}");
        }

        // ----- Signature rapide ------------------------------------------------------

        // Empreinte de ce qui peut CHANGER au fil du temps : coins de chaque tuile, texte du nom,
        // couleur, profondeur, alpha hérité, matériau, texture et géométrie de chaque graphique,
        // puis profondeur et cull de chaque CanvasRenderer actif du canvas.
        private static ulong signatureAuDump;
        /// <summary>
        /// Set by Ecrire right after building the JSON; it is 0 before the first capture and after
        /// ResetForTests.
        /// </summary>
        public static ulong SignatureAuDump => signatureAuDump;

        /// <summary>
        /// Scans every UI2MapTile that FindObjectsByType returns, inactive included and unsorted
        /// (FindObjectsSortMode.None), and the hash depends on that order. The root canvas is taken
        /// from the first tile, and after all tiles its active CanvasRenderers add path, depth and
        /// cull. Any throw mixes "erreur-signature" into the partial hash.
        /// </summary>
        public static ulong Signature() {
            ulong h = FnvDebut();
            try {
                Canvas racine = null;
                CanvasRenderer[] cr = null;
                foreach (var tuile in UnityEngine.Object.FindObjectsByType<UI2MapTile>(
                             FindObjectsInactive.Include, FindObjectsSortMode.None)) {
                    if (tuile == null) continue;
                    if (racine == null) racine = RacineDuCanvas(tuile.gameObject);
                    // The tile path goes in first, so moving a tile in the hierarchy changes the
                    // signature even if nothing else changes.
                    h = FnvTexte(h, Chemin(tuile));
                    var rt = tuile.transform as RectTransform;
                    if (rt != null) {
                        var coins = new Vector3[4];
                        rt.GetWorldCorners(coins);
                        for (int i = 0; i < 4; i++) {
                            h = FnvFloat(h, coins[i].x);
                            h = FnvFloat(h, coins[i].y);
                            h = FnvFloat(h, coins[i].z);
                        }
                    }
                    // Le capteur LIT (lecture seule) — aucune écriture sur le texte.
                    if (tuile.nom != null) {
                        // Only the name text's font size and its assembled mesh enter the hash;
                        // the string itself is not hashed directly.
                        h = FnvFloat(h, tuile.nom.fontSize);
                        h = FnvUlong(h, HashMaillage(tuile.nom));
                    }
                    foreach (var graphique in tuile.GetComponentsInChildren<Graphic>(true)) {
                        if (graphique == null) continue;
                        // For each graphic the hash takes the active state, color, renderer depth,
                        // cull, inherited alpha, first material ID, texture ID and mip levels,
                        // then the regenerated geometry hash. A missing ID is hashed as 0.
                        h = FnvInt(h, graphique.gameObject.activeInHierarchy ? 1 : 0);
                        h = FnvFloat(h, graphique.color.r);
                        h = FnvFloat(h, graphique.color.g);
                        h = FnvFloat(h, graphique.color.b);
                        h = FnvFloat(h, graphique.color.a);
                        var renderer = graphique.canvasRenderer;
                        if (renderer != null) {
                            h = FnvInt(h, renderer.absoluteDepth);
                            h = FnvInt(h, renderer.cull ? 1 : 0);
                            h = FnvFloat(h, renderer.GetInheritedAlpha());
                            h = FnvInt(h, renderer.materialCount > 0 && renderer.GetMaterial(0) != null
                                ? renderer.GetMaterial(0).GetInstanceID() : 0);
                        }
                        h = FnvInt(h, graphique.mainTexture != null ? graphique.mainTexture.GetInstanceID() : 0);
                        // The loaded and desired mip levels of every Texture2D are hashed, so
                        // texture streaming progress alone can change the signature between
                        // frames.
                        if (graphique.mainTexture is Texture2D t2d && t2d != null) {
                            h = FnvInt(h, t2d.loadedMipmapLevel);
                            h = FnvInt(h, t2d.desiredMipmapLevel);
                        }
                        h = FnvUlong(h, HashGeometrie(graphique));
                    }
                }
                if (racine != null) {
                    // Only active renderers are included in this part.
                    cr = racine.GetComponentsInChildren<CanvasRenderer>(false);
                    for (int i = 0; i < cr.Length; i++) {
                        h = FnvTexte(h, Chemin(cr[i]));
                        h = FnvInt(h, cr[i].absoluteDepth);
                        h = FnvInt(h, cr[i].cull ? 1 : 0);
                    }
                }
            } catch (Exception) {
                h = FnvTexte(h, "erreur-signature");
            }
            return h;
        }

        /// <summary>
        /// Public formatter, so callers can log SignatureAuDump in the same
        /// 0x-plus-sixteen-hex-digit form used in the JSON.
        /// </summary>
        public static string SignatureHex(ulong h) => Hex(h);

        // ----- Préparations de scénario (la capture prend l'état TEL QUEL) ---------

        // Décalage d'UN centième de pixel sur la première tuile : de quoi vérifier que l'outil de
        // comparaison détecte bien un écart.
        public static IEnumerator AppliquerLeBanc(string ecran, string modale) {
            // Runs as a coroutine before the capture; an unset or empty variable ends it at once.
            var valeur = UI2Dev.ReadGuardedEnvironmentVariable(BancEnvironmentVariable);
            if (string.IsNullOrEmpty(valeur)) yield break;
            var racine = RacineEcran(ecran, modale);
            var tuiles = new List<UI2MapTile>();
            if (racine != null) racine.GetComponentsInChildren(true, tuiles);
            // With no tile to shift, the error is logged and the coroutine ends without waiting a
            // frame.
            if (tuiles.Count == 0) {
                UnityEngine.Debug.LogError("[BBBUI2] " + EchecTag + " banc=" + valeur + " detail=aucune-tuile-a-decaler consequence=auto-controle-impossible");
                yield break;
            }
            // Only "decale" is accepted, in any case. It moves the first tile found (inactive
            // tiles included) right by 0.01 in anchoredPosition.x, so 120 becomes 120.01 as near
            // as a float allows, and logs the exact before and after values through F.
            if (string.Equals(valeur, "decale", StringComparison.OrdinalIgnoreCase)) {
                var rt = tuiles[0].transform as RectTransform;
                var avant = rt.anchoredPosition;
                rt.anchoredPosition = new Vector2(avant.x + 0.01f, avant.y);
                UnityEngine.Debug.Log("[BBBUI2] " + BancTag + " mode=decale cible=" + Chemin(rt) + " avant=" + F(avant.x) + " apres=" + F(rt.anchoredPosition.x));
            } else {
                // Any other value is logged as ignored and nothing is moved.
                UnityEngine.Debug.LogError("[BBBUI2] " + EchecTag + " banc=" + valeur + " attendu=decale consequence=levier-ignore");
                yield break;
            }
            // After a shift, the coroutine waits two frames before returning to its caller.
            yield return null;
            yield return null;
        }

        // Forçage d'état avant la capture : masque-* (réordonne les cibles des masques),
        // scroll[-haut][=y] (défilement), mip-off / mip-0 / mip-1 (niveaux de MIP), selection-vide.
        public static IEnumerator AppliquerLeForcage(string ecran, string modale) {
            // Maps the force variable to one mode and applies it. ok is set only when something
            // was actually changed; any other outcome, including an unknown mode or a caught
            // exception, logs an EchecTag line and ends without waiting.
            var valeur = UI2Dev.ReadGuardedEnvironmentVariable(ForceEnvironmentVariable);
            if (string.IsNullOrEmpty(valeur)) yield break;
            var racine = RacineEcran(ecran, modale);
            var canvas = RacineDuCanvas(racine);
            bool ok = false;
            string detail = string.Empty;
            try {
                // The masque- check comes first. A value ending in "inverse" orders targets by
                // descending path; any other masque- value orders them ascending.
                if (valeur.StartsWith("masque-", StringComparison.OrdinalIgnoreCase)) {
                    bool inverse = valeur.EndsWith("inverse", StringComparison.OrdinalIgnoreCase);
                    ok = ReordonnerLesMasques(canvas, inverse, out detail);
                } else if (valeur.StartsWith("scroll", StringComparison.OrdinalIgnoreCase)) {
                    // Without '=', y stays 0, so a plain "scroll" moves each content to y 0;
                    // "scroll=250" parses 250 with the invariant culture. An unreadable number
                    // empties the list, so nothing moves and ok stays false.
                    var defilement = racine == null ? new ScrollRect[0] : racine.GetComponentsInChildren<ScrollRect>(true);
                    float y = 0f;
                    var v = valeur.IndexOf('=');
                    if (v >= 0 && !float.TryParse(valeur.Substring(v + 1),
                            System.Globalization.NumberStyles.Float, Inv, out y)) {
                        detail = "valeur-illisible:" + valeur.Substring(v + 1);
                        ok = false;
                        defilement = new ScrollRect[0];
                    }
                    int nb = 0;
                    for (int a = 0; a < defilement.Length; a++) {
                        // scroll-haut sets the normalized vertical position to 1 on every
                        // ScrollRect and ignores y. The other scroll modes skip ScrollRects
                        // without content and change only the content's y, keeping its x.
                        if (valeur.StartsWith("scroll-haut", StringComparison.OrdinalIgnoreCase)) {
                            defilement[a].verticalNormalizedPosition = 1f;
                        } else {
                            if (defilement[a].content == null) continue;
                            var p = defilement[a].content.anchoredPosition;
                            defilement[a].content.anchoredPosition = new Vector2(p.x, y);
                        }
                        nb++;
                    }
                    // ok needs at least one ScrollRect changed; with none, detail stays empty
                    // unless the number was unreadable.
                    if (nb > 0) {
                        ok = true;
                        detail = "scrollRects=" + nb.ToString(Inv) + " y=" + F(y) + " mode=" + valeur;
                    }
                } else if (valeur.StartsWith("mip-", StringComparison.OrdinalIgnoreCase)) {
                    // mip-off turns texture streaming off globally. Any other mip- value requests
                    // level 1 when it ends in "1" and level 0 otherwise, so "mip-0" and "mip-x"
                    // both request level 0.
                    if (valeur.EndsWith("off", StringComparison.OrdinalIgnoreCase)) {
                        QualitySettings.streamingMipmapsActive = false;
                        ok = true;
                        detail = "streamingMipmapsActive=false";
                    } else {
                        // Force le MIP demandé sur les textures en streaming du canvas.
                        var niveau = valeur.EndsWith("1", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                        int nb = 0;
                        // Inactive renderers are included here, unlike in Lots. Only main textures
                        // that are Texture2D with streaming enabled are changed, and ok needs at
                        // least one.
                        var targets = canvas == null ? new CanvasRenderer[0] : canvas.GetComponentsInChildren<CanvasRenderer>(true);
                        for (int a = 0; a < targets.Length; a++) {
                            var g = targets[a].GetComponent<Graphic>();
                            var mainTexture = g == null ? null : g.mainTexture as Texture2D;
                            if (mainTexture == null || !mainTexture.streamingMipmaps) continue;
                            mainTexture.requestedMipmapLevel = niveau;
                            nb++;
                        }
                        ok = nb > 0;
                        detail = "requestedMipmapLevel=" + niveau.ToString(Inv) + " textures=" + nb.ToString(Inv);
                    }
                } else if (string.Equals(valeur, "selection-vide", StringComparison.OrdinalIgnoreCase)) {
                    // selection-vide succeeds only when an EventSystem exists.
                    if (EventSystem.current != null) {
                        EventSystem.current.SetSelectedGameObject(null);
                        ok = true;
                        detail = "selection=effacee";
                    }
                } else {
                    detail = "mode-inconnu";
                }
            } catch (Exception e) {
                // The exception's type and message replace detail, so the failure log says what
                // threw.
                detail = e.GetType().Name + ": " + e.Message;
            }
            if (!ok) {
                UnityEngine.Debug.LogError("[BBBUI2] " + EchecTag + " force=" + valeur + " detail=" + detail + " consequence=forcage-non-applique-tirage-INVALIDE");
                yield break;
            }
            UnityEngine.Debug.Log("[BBBUI2] " + ForceTag + " mode=" + valeur + " detail=" + detail + " frame=" + Time.frameCount);
            // Laisse le relayout/les masques se reconstruire avant la capture : l'état rendu, pas l'intention.
            yield return null;
            yield return null;
            yield return null;
        }

        // Réordonnancement des cibles de chaque RectMask2D par chemin (trié ou inversé), par
        // réflexion sur m_MaskableTargets, puis re-clip forcé.
        private static bool ReordonnerLesMasques(Canvas racine, bool inverse, out string detail) {
            // Rewrites m_MaskableTargets on every RectMask2D under the root canvas, inactive
            // included. Masks whose set is null, empty or not a HashSet<MaskableGraphic> are
            // skipped, and a missing field aborts the whole call with "champ-absent".
            detail = string.Empty;
            if (racine == null) { detail = "canvas-absent"; return false; }
            var masques = racine.GetComponentsInChildren<RectMask2D>(true);
            int nb = 0;
            for (int a = 0; a < masques.Length; a++) {
                var m = masques[a];
                var champ = typeof(RectMask2D).GetField("m_MaskableTargets", BindingFlags.Instance | BindingFlags.NonPublic);
                if (champ == null) { detail = "champ-absent"; return false; }
                var ensemble = champ.GetValue(m) as HashSet<MaskableGraphic>;
                if (ensemble == null || ensemble.Count == 0) continue;
                var liste = new List<MaskableGraphic>(ensemble);
                // Compares hierarchy paths ordinally and negates the result for the inverse order;
                // a null graphic sorts as "(null)".
                liste.Sort(delegate(MaskableGraphic x, MaskableGraphic y) {
                    int ord = string.CompareOrdinal(Chemin(x), Chemin(y));
                    return inverse ? -ord : ord;
                });
                // A new set, filled in sorted order, replaces the old one instead of the old set
                // being cleared in place.
                var neuf = new HashSet<MaskableGraphic>();
                for (int i = 0; i < liste.Count; i++) neuf.Add(liste[i]);
                champ.SetValue(m, neuf);
                // Sets m_ForceClip and zeroes the remembered clip rect, skipping either write when
                // its field is absent, then SetVerticesDirty marks each target for a mesh rebuild.
                var force = typeof(RectMask2D).GetField("m_ForceClip", BindingFlags.Instance | BindingFlags.NonPublic);
                if (force != null) force.SetValue(m, true);
                var dernierRect = typeof(RectMask2D).GetField("m_LastClipRectCanvasSpace", BindingFlags.Instance | BindingFlags.NonPublic);
                if (dernierRect != null) dernierRect.SetValue(m, new Rect(0, 0, 0, 0));
                for (int i = 0; i < liste.Count; i++) if (liste[i] != null) liste[i].SetVerticesDirty();
                nb++;
            }
            // detail reads, for example, "masques=2 sens=trie"; success needs at least one mask
            // rewritten.
            detail = "masques=" + nb.ToString(Inv) + " sens=" + (inverse ? "inverse" : "trie");
            return nb > 0;
        }
    }
}
