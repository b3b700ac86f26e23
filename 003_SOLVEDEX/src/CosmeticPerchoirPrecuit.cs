/*
 * Turns precomputed carrier surfaces into files and serves them back at run time in place of
 * rebuilding them. Ecrire packs the records into a deflated payload behind a header holding the
 * format, the rule fingerprint, the slug and the carrier fingerprint; Lire reverses it. Demander
 * and Retenir drive the loading: a coroutine fetches and decodes the file off the main thread, and
 * Lier binds it to the shell's shared mesh once format, rule, slug and carrier all match. Trouver
 * and TrouverLaCarte then answer lookups from that binding. All state sits in static collections
 * keyed by slug or mesh, and OublierTout resets it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using SOLVEDEX;
using UnityEngine;

/// <summary>
/// LE PERCHOIR PRÉCUIT (lot H) : les SURFACES qu'on fabriquait à l'allumage, on les sort une fois, on les stocke dans le
/// livrable, on les sert au jour dit.
///
/// FORMAT. Un fichier par hommage (<c>{slug}_Perchoir.bytes</c>) : un en-tête qui DIT QUEL FORMAT, QUELLE RÈGLE, QUEL
/// HOMMAGE, QUEL PORTEUR, puis la charge utile BINAIRE COMPRESSÉE (DEFLATE) : entiers et flottants écrits en octets.
///
/// ACCEPTATION. Un fichier n'est servi que si son format, sa règle, son slug ET l'empreinte de son porteur sont les MÊMES
/// que ceux de la coquille courante ; sinon il est REFUSÉ et la préparation se fait pas à pas.
/// </summary>
public static class CosmeticPerchoirPrecuit
{
    /// <summary>
    /// File marker; LireLEnTete compares it byte by byte before parsing anything, and Lire throws
    /// when it is absent.
    /// </summary>
    static readonly byte[] Magique = Encoding.ASCII.GetBytes("BBBPRCH\0");

    /// <summary>Format du fichier. On CHANGE le format ICI quand on change la charge utile, puisque c'est ici qu'elle se lit.</summary>
    public const int VersionDuFormat = 2;

    /// <summary>
    /// La RÈGLE — l'ensemble des gestes qui FABRIQUENT les surfaces. Celui qui touche ces gestes l'incrémente : L'EMPREINTE
    /// CHANGE, et comme elle entre DANS le fichier, un fichier périmé est REFUSÉ.
    /// </summary>
    public const int VersionDeLaRegle = 1;

    /// <summary>
    /// Suffix for the per-slug file name, as in the class summary.
    /// </summary>
    public const string SuffixeDeFichier = "_Perchoir.bytes";

    /// <summary>Combien de temps un fichier décodé attend sa coquille avant d'être oublié.</summary>
    public const float AttenteMaximaleDeLaCoquilleSecondes = 30f;

    /// <summary>Écart d'apex toléré, en fraction du rayon.</summary>
    public const float ToleranceDApex = 0.0001f;

    /// <summary>
    /// Public counters, only ever incremented: bindings made by Lier, refusals by Refuser, hits,
    /// apex and anchor rejections by Chercher, and slugs SansPerchoir reports as having no file.
    /// </summary>
    public static int PerchoirsLies;
    public static int PerchoirsRefuses;
    public static int PerchoirsServis;
    public static int ApexRefuses;
    public static int AncresRefusees;
    public static int PerchoirsNonPrevus;

    /// <summary>Le motif du dernier refus.</summary>
    public static string DernierRefus = string.Empty;

    /// <summary>
    /// Bindings keyed by the body's shared mesh instance ID, so two slugs sharing one mesh
    /// overwrite each other.
    /// </summary>
    static readonly Dictionary<int, Liees> parMaillage = new Dictionary<int, Liees>();
    /// <summary>
    /// Decoded files waiting for their shell or already bound; cleared for a slug on refusal,
    /// forgetting or when the wait ends.
    /// </summary>
    static readonly Dictionary<string, FichierLu> decodes = new Dictionary<string, FichierLu>(StringComparer.Ordinal);
    /// <summary>
    /// Retained shells by slug; a destroyed shell still present here counts as not retained in
    /// EstRetenue.
    /// </summary>
    static readonly Dictionary<string, GameObject> coquilles = new Dictionary<string, GameObject>(StringComparer.Ordinal);
    /// <summary>
    /// Slugs whose load coroutine is running, so Demander doesn't start a second one.
    /// </summary>
    static readonly HashSet<string> enVol = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Slugs whose shell is still expected; Charger waits only while the slug stays in here.
    /// </summary>
    static readonly HashSet<string> attendues = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Slugs settled for the session (no file, missing bytes or refused), which Demander will not
    /// request again until OublierTout.
    /// </summary>
    static readonly HashSet<string> regles = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>L'empreinte de la règle : version, constantes de la surface et arrondi <c>R</c> des deux réglages.</summary>
    public static string EmpreinteDeLaRegle()
    {
        // The "R" format with the invariant culture keeps the text identical from one machine to
        // another, so the ordinal comparison in Lier matches only when every value is bit-for-bit
        // the same.
        CultureInfo invariante = CultureInfo.InvariantCulture;
        return "regle=" + VersionDeLaRegle.ToString() + ";" + CosmeticCoiffe.ConstantesDeLaSurface()
            + ";CrownFit=" + CosmeticHatCrown.CrownFit.ToString("R", invariante)
            + ";ProfondeurDuPerchoir=" + CosmeticAttach.ProfondeurDuPerchoir.ToString("R", invariante);
    }

    // ──────────────────────────── ÉCRITURE ────────────────────────────

    public static byte[] Ecrire(string slug, EmpreinteDuPorteur porteur, IList<Enregistrement> enregistrements)
    {
        // The payload is built first in its own stream; the writer leaves it open (last argument
        // true) so its Length and bytes remain usable after the writer is disposed.
        var charge = new MemoryStream();
        using (var w = new BinaryWriter(charge, Encoding.UTF8, true))
        {
            w.Write(enregistrements.Count);
            for (int i = 0; i < enregistrements.Count; i++)
            {
                Enregistrement e = enregistrements[i];
                w.Write((byte)e.nature);
                w.Write(e.poseSauvee);
                w.Write(e.apex.x);
                w.Write(e.apex.y);
                w.Write(e.apex.z);
                // Map records and surface records lay out different fields; Lire must read them in
                // exactly this order.
                if (e.EstUneCarte)
                {
                    w.Write(e.x0);
                    w.Write(e.z0);
                    w.Write(e.cellule);
                    w.Write(e.cote);
                    EcrireLesFlottants(w, e.hauteurs);
                }
                else
                {
                    w.Write(e.cellule);
                    w.Write(e.demi);
                    w.Write(e.demiFin);
                    EcrireLesFlottants(w, e.hauteurs);
                    EcrireLesFlottants(w, e.fin);
                }
            }
        }

        byte[] comprimee;
        using (var sortie = new MemoryStream())
        {
            // The deflate stream must be disposed before ToArray, because only disposal flushes
            // the last compressed block into the output.
            using (var deflate = new DeflateStream(sortie, CompressionLevel.Optimal, true))
            {
                charge.Position = 0L;
                charge.CopyTo(deflate);
            }
            comprimee = sortie.ToArray();
        }

        // Header order: marker, format, rule string, slug, the carrier's four ints and five
        // floats, then uncompressed size, compressed size and the compressed bytes.
        var fichier = new MemoryStream();
        using (var w = new BinaryWriter(fichier, Encoding.UTF8, true))
        {
            w.Write(Magique);
            w.Write(VersionDuFormat);
            w.Write(EmpreinteDeLaRegle());
            // A null slug is written as an empty string, which will then never equal a real slug
            // in Lier.
            w.Write(slug ?? string.Empty);
            w.Write(porteur.sommets);
            w.Write(porteur.indices);
            w.Write(porteur.os);
            w.Write(porteur.formes);
            w.Write(porteur.rayon);
            w.Write(porteur.fractionDeProfondeur);
            w.Write(porteur.cap.x);
            w.Write(porteur.cap.y);
            w.Write(porteur.cap.z);
            // The uncompressed size lets Lire allocate its buffer exactly and detect a truncated
            // payload.
            w.Write((int)charge.Length);
            w.Write(comprimee.Length);
            w.Write(comprimee);
        }
        return fichier.ToArray();
    }

    static void EcrireLesFlottants(BinaryWriter w, float[] valeurs)
    {
        // Arrays are length-prefixed so LireLesFlottants knows how many floats follow.
        w.Write(valeurs.Length);
        for (int i = 0; i < valeurs.Length; i++)
            w.Write(valeurs[i]);
    }

    // ──────────────────────────── LECTURE ────────────────────────────

    public static bool LireLEnTete(byte[] octets, out FichierLu lu)
    {
        // Returns false only for input that isn't this kind of file; a different format still
        // returns true with only versionDuFormat filled, so callers can report the version without
        // reading a layout they don't know.
        lu = null;
        if (octets == null || octets.Length < Magique.Length + 8)
            return false;
        for (int i = 0; i < Magique.Length; i++)
        {
            if (octets[i] != Magique[i])
                return false;
        }
        using (var r = new BinaryReader(new MemoryStream(octets), Encoding.UTF8))
        {
            r.ReadBytes(Magique.Length);
            lu = new FichierLu { versionDuFormat = r.ReadInt32() };
            if (lu.versionDuFormat != VersionDuFormat)
                return true;
            lu.regle = r.ReadString();
            lu.slug = r.ReadString();
            lu.porteur.sommets = r.ReadInt32();
            lu.porteur.indices = r.ReadInt32();
            lu.porteur.os = r.ReadInt32();
            lu.porteur.formes = r.ReadInt32();
            lu.porteur.rayon = r.ReadSingle();
            lu.porteur.fractionDeProfondeur = r.ReadSingle();
            lu.porteur.cap = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }
        return true;
    }

    /// <summary>
    /// Throws InvalidDataException on a missing marker, truncated payload, unknown nature or wrong
    /// grid size; a different format returns the header-only result with no records, which Lier
    /// then refuses.
    /// </summary>
    public static FichierLu Lire(byte[] octets)
    {
        FichierLu lu;
        if (!LireLEnTete(octets, out lu))
            throw new InvalidDataException("pas un fichier de surfaces précuites");
        if (lu.versionDuFormat != VersionDuFormat)
            return lu;

        // Reads the header again from the start with a fresh reader, skipping the fields
        // LireLEnTete already parsed.
        using (var r = new BinaryReader(new MemoryStream(octets), Encoding.UTF8))
        {
            r.ReadBytes(Magique.Length);
            r.ReadInt32();
            r.ReadString();
            r.ReadString();
            // Le porteur : quatre entiers et cinq flottants.
            r.ReadBytes(36);
            int tailleDepliee = r.ReadInt32();
            int tailleComprimee = r.ReadInt32();
            byte[] comprimee = r.ReadBytes(tailleComprimee);
            byte[] depliee = new byte[tailleDepliee];
            using (var deflate = new DeflateStream(new MemoryStream(comprimee), CompressionMode.Decompress))
            {
                int lus = 0;
                // Deflate may return fewer bytes than requested per call, so reading loops until
                // the declared size is filled; a zero return before that means the stream ended
                // early.
                while (lus < tailleDepliee)
                {
                    int n = deflate.Read(depliee, lus, tailleDepliee - lus);
                    if (n <= 0)
                        throw new InvalidDataException("charge tronquée");
                    lus += n;
                }
            }
            using (var c = new BinaryReader(new MemoryStream(depliee)))
            {
                int nombre = c.ReadInt32();
                for (int k = 0; k < nombre; k++)
                {
                    byte nature = c.ReadByte();
                    // Nature is a byte enum from 0 to 3, so any larger value is rejected.
                    if (nature > (byte)Nature.CarteBrute)
                        throw new InvalidDataException("nature inconnue " + nature.ToString());
                    var e = new Enregistrement
                    {
                        nature = (Nature)nature,
                        poseSauvee = c.ReadBoolean(),
                        apex = new Vector3(c.ReadSingle(), c.ReadSingle(), c.ReadSingle())
                    };
                    if (e.EstUneCarte)
                    {
                        e.x0 = c.ReadSingle();
                        e.z0 = c.ReadSingle();
                        e.cellule = c.ReadSingle();
                        e.cote = c.ReadInt32();
                        e.hauteurs = LireLesFlottants(c);
                        // A raw map is a square grid: cote 4 needs exactly 16 heights.
                        if (e.cote <= 0 || e.hauteurs.Length != e.cote * e.cote)
                            throw new InvalidDataException("carte brute de taille fausse");
                    }
                    else
                    {
                        e.cellule = c.ReadSingle();
                        e.demi = c.ReadInt32();
                        e.demiFin = c.ReadInt32();
                        e.hauteurs = LireLesFlottants(c);
                        e.fin = LireLesFlottants(c);
                        // Surface grids are centred, with side 2·demi+1: demi 2 gives side 5 and
                        // requires 25 heights; the fine grid follows the same rule with demiFin.
                        int cote = 2 * e.demi + 1;
                        int coteFin = 2 * e.demiFin + 1;
                        if (e.hauteurs.Length != cote * cote || e.fin.Length != coteFin * coteFin)
                            throw new InvalidDataException("cartes de taille fausse");
                    }
                    lu.enregistrements.Add(e);
                }
            }
        }
        return lu;
    }

    static float[] LireLesFlottants(BinaryReader r)
    {
        int n = r.ReadInt32();
        float[] valeurs = new float[n];
        for (int i = 0; i < n; i++)
            valeurs[i] = r.ReadSingle();
        return valeurs;
    }

    // ──────────────────────────── SERVICE ────────────────────────────

    public static int Lies
    {
        // Number of meshes currently bound.
        get { return parMaillage.Count; }
    }

    public static bool EstDecode(string slug)
    {
        return !string.IsNullOrEmpty(slug) && decodes.ContainsKey(slug);
    }

    /// <summary>
    /// Unity's overloaded null check makes a destroyed shell count as not retained even while its
    /// entry remains.
    /// </summary>
    static bool EstRetenue(string slug)
    {
        GameObject coquille;
        return coquilles.TryGetValue(slug, out coquille) && coquille != null;
    }

    public static bool EnVol(string slug)
    {
        return !string.IsNullOrEmpty(slug) && enVol.Contains(slug);
    }

    /// <summary>
    /// Returns null on any miss or rejection, which tells the caller to build the surface step by
    /// step.
    /// </summary>
    public static CosmeticCoiffe.SurfacePorteuse Trouver(SkinnedMeshRenderer corps, Nature nature, bool poseSauvee, Vector3 apexCourant, float rayon, float fractionDeProfondeur, Vector3 cap)
    {
        Enregistrement e = Chercher(corps, nature, poseSauvee, apexCourant, rayon, fractionDeProfondeur, cap);
        if (e == null)
            return null;
        return e.surface;
    }

    /// <summary>
    /// Same as Trouver but for the raw map record, whose built object is carte instead of surface.
    /// </summary>
    public static CosmeticCoiffe.CarteBrute TrouverLaCarte(SkinnedMeshRenderer corps, bool poseSauvee, Vector3 apexCourant, float rayon, float fractionDeProfondeur, Vector3 cap)
    {
        Enregistrement e = Chercher(corps, Nature.CarteBrute, poseSauvee, apexCourant, rayon, fractionDeProfondeur, cap);
        if (e == null)
            return null;
        return e.carte;
    }

    /// <summary>
    /// Finds the binding by the body's shared mesh, takes the first record with the requested
    /// nature and pose flag, then checks the anchors and apex; a record that passes increments
    /// PerchoirsServis.
    /// </summary>
    static Enregistrement Chercher(SkinnedMeshRenderer corps, Nature nature, bool poseSauvee, Vector3 apexCourant, float rayon, float fractionDeProfondeur, Vector3 cap)
    {
        if (corps == null || corps.sharedMesh == null || parMaillage.Count == 0)
            return null;
        Liees liees;
        if (!parMaillage.TryGetValue(corps.sharedMesh.GetInstanceID(), out liees))
            return null;

        Enregistrement trouve = null;
        for (int i = 0; i < liees.servis.Count; i++)
        {
            if (liees.servis[i].nature == nature && liees.servis[i].poseSauvee == poseSauvee)
            {
                trouve = liees.servis[i];
                break;
            }
        }
        if (trouve == null)
            return null;

        // Anchors are compared against the fingerprint taken at binding time, not against the
        // file, so anchors edited after binding are caught here.
        if (!MemesAncres(liees.empreinte, rayon, fractionDeProfondeur, cap))
        {
            AncresRefusees++;
            // The fingerprint's ToString omits fraction and cap, so they are appended here to show
            // both sides.
            DernierRefus = "ancres " + liees.slug
                + " : servi rayon=" + rayon.ToString("R")
                + " fraction=" + fractionDeProfondeur.ToString("R")
                + " cap=" + cap.ToString("R")
                + ", lié " + liees.empreinte.ToString()
                + " fraction=" + liees.empreinte.fractionDeProfondeur.ToString("R")
                + " cap=" + liees.empreinte.cap.ToString("R");
            return null;
        }

        // Squared distances avoid a square root: with rayon 0.5 the tolerated distance is 0.0001 ×
        // 0.5 = 0.00005, compared as 2.5e-9 against sqrMagnitude.
        if ((trouve.apex - apexCourant).sqrMagnitude > ToleranceDApex * ToleranceDApex * rayon * rayon)
        {
            ApexRefuses++;
            DernierRefus = "apex " + liees.slug + " " + nature.ToString() + " " + (poseSauvee ? "pose-sauvee" : "idle")
                + " écart " + ((trouve.apex - apexCourant).magnitude / Mathf.Max(1e-06f, rayon)).ToString("G3") + " fr";
            return null;
        }

        PerchoirsServis++;
        return trouve;
    }

    /// <summary>
    /// Bit-pattern comparison demands exact equality, so 0 and -0 differ and no rounding slack
    /// exists.
    /// </summary>
    static bool MemesAncres(EmpreinteDuPorteur liee, float rayon, float fractionDeProfondeur, Vector3 cap)
    {
        return BitConverter.SingleToInt32Bits(liee.rayon) == BitConverter.SingleToInt32Bits(rayon)
            && BitConverter.SingleToInt32Bits(liee.fractionDeProfondeur) == BitConverter.SingleToInt32Bits(fractionDeProfondeur)
            && BitConverter.SingleToInt32Bits(liee.cap.x) == BitConverter.SingleToInt32Bits(cap.x)
            && BitConverter.SingleToInt32Bits(liee.cap.y) == BitConverter.SingleToInt32Bits(cap.y)
            && BitConverter.SingleToInt32Bits(liee.cap.z) == BitConverter.SingleToInt32Bits(cap.z);
    }

    /// <summary>
    /// Does nothing outside play mode or when pose computation isn't permitted, or for addresses
    /// that aren't shell addresses.
    /// </summary>
    public static void Demander(string adresseDeCoquille)
    {
        if (!Application.isPlaying || !CosmeticAttach.CalculDePosePermis)
            return;
        string slug = SlugDeLaCoquille(adresseDeCoquille);
        if (slug == null || SansPerchoir(slug))
            return;
        // The slug is marked expected before the early return, so a repeat request while loading
        // still keeps Charger waiting.
        Attendre(slug);
        if (enVol.Contains(slug) || decodes.ContainsKey(slug) || regles.Contains(slug))
            return;
        // enVol is set only when the coroutine actually started, so a failed start leaves the slug
        // requestable again.
        if (CosmeticAttach.LancerUneCoroutine(Charger(slug)))
            enVol.Add(slug);
    }

    /// <summary>
    /// Only shells whose anchors read a body surface are retained; the others never take a
    /// precomputed file.
    /// </summary>
    public static void Retenir(string adresseDeCoquille, GameObject coquille)
    {
        string slug = SlugDeLaCoquille(adresseDeCoquille);
        if (slug == null || coquille == null || !CosmeticAttach.CalculDePosePermis)
            return;
        CosmeticAnchors ancres = coquille.GetComponent<CosmeticAnchors>();
        if (ancres == null)
            ancres = coquille.GetComponentInChildren<CosmeticAnchors>(true);
        if (!CosmeticAttach.LitUneSurfaceDuCorps(ancres))
            return;
        coquilles[slug] = coquille;
        // Demander marks the slug expected; that mark is removed right after because the shell is
        // now held and Charger's wait is no longer needed.
        Demander(adresseDeCoquille);
        attendues.Remove(slug);
        FichierLu lu;
        // If decoding already finished, bind now; otherwise ApresLeDecodage binds when the
        // coroutine completes.
        if (decodes.TryGetValue(slug, out lu))
            Lier(slug, coquille, lu);
    }

    /// <summary>
    /// Also drops any binding whose mesh has been destroyed, whichever slug it belongs to.
    /// </summary>
    public static void Oublier(string adresseDeCoquille)
    {
        string slug = SlugDeLaCoquille(adresseDeCoquille);
        if (slug == null)
            return;
        coquilles.Remove(slug);
        attendues.Remove(slug);
        decodes.Remove(slug);
        // Keys are collected first because a Dictionary cannot be modified while it is enumerated.
        var aRetirer = new List<int>();
        foreach (KeyValuePair<int, Liees> paire in parMaillage)
        {
            if (paire.Value.slug == slug || paire.Value.maillage == null)
                aRetirer.Add(paire.Key);
        }
        for (int i = 0; i < aRetirer.Count; i++)
            parMaillage.Remove(aRetirer[i]);
    }

    static IEnumerator Charger(string slug)
    {
        byte[] octets = null;
        // The callback stores the bytes; null means nothing could be resolved, and the slug is
        // settled so it isn't asked for again.
        yield return SolvedexRegistreDeContenu.ResoudrePerchoirAsync(SolvedexRegistreDeContenu.AdresseDuPerchoir(slug), lus => { octets = lus; });
        if (octets == null)
        {
            enVol.Remove(slug);
            regles.Add(slug);
            yield break;
        }

        // Decoding runs on a worker thread and the coroutine polls each frame; Lire touches no
        // Unity objects beyond Vector3 values.
        Task<FichierLu> tache = Task.Run(() => Lire(octets));
        while (!tache.IsCompleted)
            yield return null;
        enVol.Remove(slug);

        // An exception from Lire faults the task; the base exception's type name goes into the
        // refusal reason.
        if (tache.IsFaulted || tache.Result == null)
        {
            Refuser(slug, "illisible (" + (tache.Exception != null ? tache.Exception.GetBaseException().GetType().Name : "nul") + ")");
            yield break;
        }

        // False means the file was bound right away or discarded, so there is nothing to wait for.
        if (!ApresLeDecodage(slug, tache.Result))
            yield break;

        float debut = Time.realtimeSinceStartup;
        // Waits at most AttenteMaximaleDeLaCoquilleSecondes of real time, and stops early once the
        // shell is retained or the slug is no longer expected.
        while (attendues.Contains(slug) && !EstRetenue(slug) && Time.realtimeSinceStartup - debut < AttenteMaximaleDeLaCoquilleSecondes)
            yield return null;

        // A shell that never arrived releases the decoded file; a shell retained in the meantime
        // was already bound by Retenir.
        if (!EstRetenue(slug))
        {
            attendues.Remove(slug);
            decodes.Remove(slug);
        }
    }

    /// <summary>
    /// Returns true only when the file was stored while the shell is still expected, asking Charger
    /// to wait; a retained shell is bound at once, and a slug that is neither keeps nothing.
    /// </summary>
    internal static bool ApresLeDecodage(string slug, FichierLu lu)
    {
        if (EstRetenue(slug))
        {
            decodes[slug] = lu;
            Lier(slug, coquilles[slug], lu);
            return false;
        }
        if (attendues.Contains(slug))
        {
            decodes[slug] = lu;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true when the content registry lists no file for this slug; the slug is settled and
    /// counted once, since HashSet.Add is false for a repeat.
    /// </summary>
    internal static bool SansPerchoir(string slug)
    {
        if (!SolvedexRegistreDeContenu.PerchoirNonPrevu(SolvedexRegistreDeContenu.AdresseDuPerchoir(slug)))
            return false;
        if (regles.Add(slug))
            PerchoirsNonPrevus++;
        return true;
    }

    internal static void Attendre(string slug)
    {
        if (!string.IsNullOrEmpty(slug))
            attendues.Add(slug);
    }

    /// <summary>
    /// When a shell load ends, the slug stops being expected, and its decoded file is dropped
    /// unless a shell holds it.
    /// </summary>
    public static void FinDuChargement(string adresseDeCoquille)
    {
        string slug = SlugDeLaCoquille(adresseDeCoquille);
        if (slug == null)
            return;
        attendues.Remove(slug);
        if (!EstRetenue(slug))
            decodes.Remove(slug);
    }

    /// <summary>
    /// Checks run in this order and the first failure is reported; on success every record gets its
    /// surface or map built once, here, and the binding replaces any earlier one for the same mesh.
    /// </summary>
    public static bool Lier(string slug, GameObject coquille, FichierLu lu)
    {
        EmpreinteDuPorteur empreinte;
        SkinnedMeshRenderer corps;
        CosmeticAnchors ancres;
        if (!EmpreinteDuPorteur.De(coquille, out empreinte, out corps, out ancres))
            return Refuser(slug, "coquille sans corps ni ancres");
        if (lu.versionDuFormat != VersionDuFormat)
            return Refuser(slug, "format " + lu.versionDuFormat.ToString() + " (attendu " + VersionDuFormat.ToString() + ")");
        // The rule string embeds the current constants, so changing any of them makes existing
        // files stale.
        if (!string.Equals(lu.regle, EmpreinteDeLaRegle(), StringComparison.Ordinal))
            return Refuser(slug, "règle périmée (" + lu.regle + ")");
        if (!string.Equals(lu.slug, slug, StringComparison.Ordinal))
            return Refuser(slug, "slug " + lu.slug);
        if (!lu.porteur.MemeQue(empreinte))
            return Refuser(slug, "porteur changé (fichier " + lu.porteur.ToString() + ", coquille " + empreinte.ToString() + ")");

        var liees = new Liees { slug = slug, maillage = corps.sharedMesh, empreinte = empreinte };
        for (int i = 0; i < lu.enregistrements.Count; i++)
        {
            Enregistrement e = lu.enregistrements[i];
            if (e.EstUneCarte)
                e.carte = e.ConstruireLaCarte();
            else
                e.surface = e.Construire();
            liees.servis.Add(e);
        }
        parMaillage[corps.sharedMesh.GetInstanceID()] = liees;
        PerchoirsLies++;
        return true;
    }

    /// <summary>
    /// Always returns false so callers can return it directly, and settles the slug so no further
    /// request is made for it this session.
    /// </summary>
    static bool Refuser(string slug, string raison)
    {
        PerchoirsRefuses++;
        regles.Add(slug);
        decodes.Remove(slug);
        DernierRefus = slug + " : " + raison;
        Debug.LogWarning("[CosmeticAttach] PERCHOIR_PRECUIT_REFUSE slug=" + slug + " raison=" + raison + " consequence=garantie-du-lot-h (preparation pas a pas)");
        return false;
    }

    /// <summary>
    /// Accepts only addresses ending in "_Cast" that contain the roster folder segment checked
    /// here; any other address, or an empty slug from the registry, gives null.
    /// </summary>
    public static string SlugDeLaCoquille(string adresseDeCoquille)
    {
        if (string.IsNullOrEmpty(adresseDeCoquille)
            || !adresseDeCoquille.EndsWith("_Cast", StringComparison.Ordinal)
            || adresseDeCoquille.IndexOf("HermesCastRoster/", StringComparison.Ordinal) < 0)
            return null;
        string slug = SolvedexRegistreDeContenu.SlugDepuisLeCheminDeCoquille(adresseDeCoquille);
        if (!string.IsNullOrEmpty(slug))
            return slug;
        return null;
    }

    /// <summary>
    /// Clears every cache and set but not the public counters or DernierRefus.
    /// </summary>
    public static void OublierTout()
    {
        parMaillage.Clear();
        decodes.Clear();
        coquilles.Clear();
        enVol.Clear();
        attendues.Clear();
        regles.Clear();
    }

    // ──────────────────────────── DONNÉES ────────────────────────────

    /// <summary>L'EMPREINTE DISCRIMINANTE du porteur : si elle change, le fichier est invalidé.</summary>
    public struct EmpreinteDuPorteur
    {
        public int sommets;
        public int indices;
        public int os;
        public int formes;
        public float rayon;
        public float fractionDeProfondeur;
        public Vector3 cap;

        /// <summary>
        /// Finds anchors on the object or its children (inactive included) and resolves the body
        /// renderer; fails without anchors, renderer or shared mesh.
        /// </summary>
        public static bool De(GameObject porteur, out EmpreinteDuPorteur empreinte, out SkinnedMeshRenderer corps, out CosmeticAnchors ancres)
        {
            empreinte = default(EmpreinteDuPorteur);
            corps = null;
            ancres = null;
            if (porteur == null)
                return false;
            ancres = porteur.GetComponent<CosmeticAnchors>();
            if (ancres == null)
                ancres = porteur.GetComponentInChildren<CosmeticAnchors>(true);
            corps = CosmeticAttach.ResolveBodyRenderer(porteur, porteur.GetComponentInChildren<CreatureAvatar>(true));
            if (ancres == null || corps == null || corps.sharedMesh == null)
                return false;

            Mesh maillage = corps.sharedMesh;
            // Index counts are summed over all submeshes in a long, then stored as int.
            long totalIndices = 0L;
            for (int i = 0; i < maillage.subMeshCount; i++)
                totalIndices += maillage.GetIndexCount(i);

            empreinte.sommets = maillage.vertexCount;
            empreinte.indices = (int)totalIndices;
            empreinte.os = corps.bones != null ? corps.bones.Length : 0;
            empreinte.formes = maillage.blendShapeCount;
            empreinte.rayon = ancres.hatFitRadius;
            empreinte.fractionDeProfondeur = ancres.hatCarrierDepthFraction;
            empreinte.cap = ancres.hatCarrierDepthAxis;
            return true;
        }

        /// <summary>
        /// Counts compare directly; floats by bit pattern, as in MemesAncres.
        /// </summary>
        public bool MemeQue(EmpreinteDuPorteur autre)
        {
            return sommets == autre.sommets && indices == autre.indices && os == autre.os && formes == autre.formes
                && BitConverter.SingleToInt32Bits(rayon) == BitConverter.SingleToInt32Bits(autre.rayon)
                && BitConverter.SingleToInt32Bits(fractionDeProfondeur) == BitConverter.SingleToInt32Bits(autre.fractionDeProfondeur)
                && BitConverter.SingleToInt32Bits(cap.x) == BitConverter.SingleToInt32Bits(autre.cap.x)
                && BitConverter.SingleToInt32Bits(cap.y) == BitConverter.SingleToInt32Bits(autre.cap.y)
                && BitConverter.SingleToInt32Bits(cap.z) == BitConverter.SingleToInt32Bits(autre.cap.z);
        }

        /// <summary>
        /// Omits the depth fraction and axis, which is why Chercher adds them to its refusal text.
        /// </summary>
        public override string ToString()
        {
            return "sommets=" + sommets.ToString() + " indices=" + indices.ToString() + " os=" + os.ToString()
                + " formes=" + formes.ToString() + " rayon=" + rayon.ToString("R");
        }
    }

    /// <summary>
    /// Map records use x0, z0, cellule, cote and hauteurs; the other natures use cellule, demi,
    /// hauteurs, demiFin and fin; surface and carte are set only by Lier.
    /// </summary>
    public sealed class Enregistrement
    {
        public Nature nature;
        public bool poseSauvee;
        public Vector3 apex;
        public float cellule;
        public int demi;
        public float[] hauteurs;
        public int demiFin;
        public float[] fin;
        public float x0;
        public float z0;
        public int cote;
        internal CosmeticCoiffe.SurfacePorteuse surface;
        internal CosmeticCoiffe.CarteBrute carte;

        public bool EstUneCarte
        {
            get { return nature == Nature.CarteBrute; }
        }

        public static Enregistrement DeLaSurface(Nature nature, bool poseSauvee, CosmeticCoiffe.SurfacePorteuse surface)
        {
            var e = new Enregistrement { nature = nature, poseSauvee = poseSauvee };
            // The surface exports its apex and grids directly into the record's fields.
            surface.Exporter(out e.apex, out e.cellule, out e.demi, out e.hauteurs, out e.demiFin, out e.fin);
            return e;
        }

        public static Enregistrement DeLaCarte(bool poseSauvee, Vector3 apex, CosmeticCoiffe.CarteBrute carte)
        {
            var e = new Enregistrement { nature = Nature.CarteBrute, poseSauvee = poseSauvee, apex = apex };
            carte.Exporter(out e.x0, out e.z0, out e.cellule, out e.cote, out e.hauteurs);
            return e;
        }

        public CosmeticCoiffe.SurfacePorteuse Construire()
        {
            return new CosmeticCoiffe.SurfacePorteuse(apex, cellule, demi, hauteurs, demiFin, fin);
        }

        public CosmeticCoiffe.CarteBrute ConstruireLaCarte()
        {
            return new CosmeticCoiffe.CarteBrute(x0, z0, cellule, cote, hauteurs);
        }
    }

    /// <summary>
    /// When the format differs, only versionDuFormat is set and the record list stays empty.
    /// </summary>
    public sealed class FichierLu
    {
        public int versionDuFormat;
        public string regle;
        public string slug;
        public EmpreinteDuPorteur porteur;
        public readonly List<Enregistrement> enregistrements = new List<Enregistrement>(2);
    }

    /// <summary>
    /// One binding per shared mesh: the slug it came from, the mesh (so Oublier can spot a
    /// destroyed one), the fingerprint at binding time, and the built records.
    /// </summary>
    sealed class Liees
    {
        public string slug;
        public Mesh maillage;
        public EmpreinteDuPorteur empreinte;
        public readonly List<Enregistrement> servis = new List<Enregistrement>(2);
    }

    /// <summary>
    /// Stored as one byte per record in the payload.
    /// </summary>
    public enum Nature : byte
    {
        Perchoir = 0,
        Coiffe = 1,
        SommetFin = 2,
        CarteBrute = 3,
    }
}
