/*
 * A content-addressed store under Racine keeps .fab objects named by their SHA-256 hex, along with
 * descriptors, per-ABI install markers and projection files. Installer takes a received temporary
 * file and checks its size and hash. It then validates the bytes with FabValidateur, moves the
 * file into objects/, and writes the descriptor, marker and projection in that order. Charger
 * reads an installed object into a buffer leased from CreationDerivativesTampons and validates it;
 * the Verdict holds that buffer until Liberer returns it. The lookups Installe,
 * ObjetDeLaProjection and AcquisDeLaProjection treat any read failure as "not installed". A
 * corrupt or missing object is erased through Invalider, which records its reason in static fields
 * that every instance shares.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using SOLVEDEX.Assemblage.Fab2;
namespace SOLVEDEX.CreationDerivatives { public sealed class CreationDerivativesMagasin {
    public readonly string Racine;
    /// <summary>
    /// Dossier and Version form the subpath that RacineSous returns. The two schema strings are
    /// written into markers and projections, and the projection schema is checked again when a
    /// projection is read back. RefusDeStockage is the refusal code used whenever EstUnDisquePlein
    /// matches an IOException.
    /// </summary>
    public const string Dossier = "creation-derivatives", Version = "v3", SchemaDuMarqueur = "solvedex.creation-derivative-install/1", SchemaDeLaProjection = "solvedex.creation-derivative-projection/1", RefusDeStockage = "creation_derivative_storage_unavailable";
    /// <summary>
    /// Age limit in hours. PurgerLesTemporaires keeps any temporary file last written within this
    /// window.
    /// </summary>
    public const double HeuresAvantPurgeDUnTemporaire = 1.0;
    // Les raisons d'effacement d'un objet sont nommées : un objet effacé doit toujours dire pourquoi.
    public const string RaisonObjetTropGros = "objet-trop-gros", RaisonObjetAbsent = "objet-absent", RaisonObjetRefuse = "objet-refuse:", RaisonObjetPreexistantInvalide = "objet-preexistant-invalide";
    /// <summary>
    /// Static, so it is shared by every store instance. It is set by Invalider and by Installer
    /// when Installer replaces a corrupt object that already existed.
    /// </summary>
    public static string DerniereRaisonDEffacement;
    /// <summary>
    /// Incremented with Interlocked because it is shared across instances.
    /// </summary>
    public static int ObjetsPreexistantsPurges;
    public CreationDerivativesMagasin(string racine) { if (string.IsNullOrEmpty(racine)) throw new ArgumentException("racine du magasin vide"); Racine = racine; }
    public static string RacineSous(string racineDesDonnees) { return System.IO.Path.Combine(racineDesDonnees, Dossier, Version); }
    /// <summary>
    /// Objects are fanned out by the first two hex characters. For example, hash "ab12…" maps to
    /// objects/sha256/ab/ab12….fab. Exiger throws ArgumentException before Path.Combine when the
    /// hash is malformed.
    /// </summary>
    public string CheminDeLObjet(string fabSha) { Exiger(CreationDerivativesPolitique.EstUnSha256(fabSha), "sha"); return System.IO.Path.Combine(Racine, "objects", "sha256", fabSha.Substring(0, 2), fabSha + ".fab"); }
    public string CheminDuDescripteur(string descripteurSha) { Exiger(CreationDerivativesPolitique.EstUnSha256(descripteurSha), "sha"); return System.IO.Path.Combine(Racine, "descriptors", descripteurSha + ".json"); }
    /// <summary>
    /// The ABI must also pass the SHA-256 check. Markers are grouped in one directory per ABI.
    /// </summary>
    public string CheminDuMarqueur(string abi, string fabSha) { Exiger(CreationDerivativesPolitique.EstUnSha256(abi) && CreationDerivativesPolitique.EstUnSha256(fabSha), "sha"); return System.IO.Path.Combine(Racine, "installed", abi, fabSha + ".json"); }
    public string CheminDeLaProjection(string abi, string empreinteProjetee) { Exiger(CreationDerivativesPolitique.EstUnSha256(abi) && CreationDerivativesPolitique.EstUnSha256(empreinteProjetee), "sha"); return System.IO.Path.Combine(Racine, "projections", abi, empreinteProjetee + ".json"); }
    public string DossierTemporaire => System.IO.Path.Combine(Racine, "tmp");
    /// <summary>
    /// Creates the tmp directory and returns a fresh unique .part path without creating the file.
    /// Installer later moves or deletes whatever the caller wrote there.
    /// </summary>
    public string NouvelleReception() { System.IO.Directory.CreateDirectory(DossierTemporaire); return System.IO.Path.Combine(DossierTemporaire, Guid.NewGuid().ToString("N") + ".part"); }
    /// <summary>
    /// Both the marker and the object must exist. Any exception, including the ArgumentException
    /// for a malformed hash, yields false.
    /// </summary>
    public bool Installe(string abi, string fabSha) { try { return System.IO.File.Exists(CheminDuMarqueur(abi, fabSha)) && System.IO.File.Exists(CheminDeLObjet(fabSha)); } catch (Exception) { return false; } }
    /// <summary>Chemin d'objet validé lors d'une installation précédente pour cette projection, ou vide.</summary>
    public string ObjetDeLaProjection(string abi, string empreinteProjetee) {
        try {
            var chemin = CheminDeLaProjection(abi, empreinteProjetee);
            // A projection file larger than 4096 bytes is treated as absent without being read.
            if (!System.IO.File.Exists(chemin) || new System.IO.FileInfo(chemin).Length > 4096L) return string.Empty;
            var doc = SOLVEDEX.Assemblage.Fab2.FabJson.AnalyserDocument(System.IO.File.ReadAllBytes(chemin));
            if (!doc.EstObjet || !doc.Contient("schema") || doc["schema"].Chaine != SchemaDeLaProjection) return string.Empty;
            var fabSha = doc["fab_sha256"].Chaine;
            // The object path is returned only while marker and object both exist. The object's
            // hash is not rechecked here.
            return Installe(abi, fabSha) ? CheminDeLObjet(fabSha) : string.Empty;
        } catch (Exception) { return string.Empty; }
    }
    /// <summary>
    /// Acquis complet d'une projection <b>déjà installée</b>, relu depuis le disque : le fichier de
    /// projection porte le bon schéma, l'objet et son marqueur sont là, et le descripteur relu désigne
    /// pour cette plateforme l'empreinte voulue.
    /// </summary>
    public CreationDerivativesChargeur.Acquis AcquisDeLaProjection(string abi, string empreinteProjetee, string plateforme) {
        try {
            var chemin = CheminDeLaProjection(abi, empreinteProjetee);
            // The size limit and schema check are the same as in ObjetDeLaProjection.
            if (!System.IO.File.Exists(chemin) || new System.IO.FileInfo(chemin).Length > 4096L) return null;
            var doc = SOLVEDEX.Assemblage.Fab2.FabJson.AnalyserDocument(System.IO.File.ReadAllBytes(chemin));
            if (!doc.EstObjet || !doc.Contient("schema") || doc["schema"].Chaine != SchemaDeLaProjection) return null;
            var fabSha = doc["fab_sha256"].Chaine;
            var descrSha = doc["descriptor_sha256"].Chaine;
            // A JSON null becomes a null prefix, which mirrors how Projection writes a missing
            // PrefixeDesFichiers.
            string prefixe = doc["route_prefix"].EstNul ? null : doc["route_prefix"].Chaine;
            if (!Installe(abi, fabSha)) return null;
            // Le descripteur est relu sous son chemin.
            var cheminDescr = CheminDuDescripteur(descrSha);
            // A descriptor file above 64 KiB is treated as absent.
            if (!System.IO.File.Exists(cheminDescr) || new System.IO.FileInfo(cheminDescr).Length > 65536L) return null;
            // The kind, id, prefix and ABI come from the projection file, not from the descriptor
            // itself.
            var descripteur = CreationDerivativeDescripteur.Lire(System.IO.File.ReadAllBytes(cheminDescr),
                doc["kind"].Chaine, doc["id"].Chaine, prefixe, abi);
            var variante = descripteur.Pour(plateforme);
            // The descriptor's variant for this platform must name the same fab hash as the
            // projection. Otherwise the projection does not count as acquired.
            if (variante == null || variante.FabSha256 != fabSha) return null;
            return new CreationDerivativesChargeur.Acquis { Descripteur = descripteur, Variante = variante, Objet = CheminDeLObjet(fabSha), EmpreinteProjetee = empreinteProjetee };
        } catch (Exception) { return null; }
    }
    /// <summary>Rend le tampon d'un verdict. Un tampon ne se rend qu'explicitement ici, après la dernière
    /// vue sur ce verdict.</summary>
    public static void Liberer(Verdict v) {
        // A second call returns here because Tampon was cleared by the first call.
        if (v == null || v.Tampon == null) return;
        var tampon = v.Tampon;
        // Views are detached before the buffer goes back, because Rendre throws while the bound
        // file still reports reads in progress or a view on the buffer.
        if (v.Fichier != null) v.Fichier.DetacherLesVues();
        v.Tampon = null;
        CreationDerivativesTampons.Rendre(tampon);
    }
    /// <summary>
    /// Installe un fichier reçu : valide l'égalité d'octets et d'empreinte, s'assure que l'objet est bien un
    /// .fab valide (sinon aucun marqueur — l'appelant recapture), puis pose objet, descripteur et marqueur
    /// dans l'ordre contractuel avec écriture atomique. Le fichier reçu est TOUJOURS supprimé à la fin.
    /// </summary>
    public Verdict Installer(string reception, CreationDerivativeDescripteur descripteur, CreationDerivativeDescripteur.Variante variante, FabContrats contrats, long plafond, string empreinteProjetee) {
        var v = new Verdict();
        try {
            long octets;
            // The size is checked from file metadata first, so an oversized reception is refused
            // without being loaded into memory.
            try { octets = new System.IO.FileInfo(reception).Length; } catch (IOException e) { return Refuser(v, EstUnDisquePlein(e) ? RefusDeStockage : "fab_size_invalid", "lecture-de-la-reception"); }
            v.Octets = octets;
            // The length must equal the variant's exact byte count and also stay within the
            // validator's cap.
            if (octets != variante.FabOctets || octets > FabValidateur.Plafond(plafond)) return Refuser(v, "fab_size_invalid", "taille_du_descripteur");
            byte[] donnees;
            try { donnees = System.IO.File.ReadAllBytes(reception); } catch (IOException e) { return Refuser(v, EstUnDisquePlein(e) ? RefusDeStockage : "fab_size_invalid", "lecture-de-la-reception"); }
            // The length is taken again from the bytes actually read, since the file may have
            // changed after the metadata check. The next check compares it with the variant again.
            v.Octets = donnees.Length;
            var minuteur = Stopwatch.StartNew();
            if (donnees.Length != variante.FabOctets) return Refuser(v, "fab_size_invalid", "taille_du_descripteur");
            // ShaMs covers only the hashing step, because the stopwatch starts after the read.
            var sha = Sha256Hex(donnees);
            v.ShaMs = minuteur.Elapsed.TotalMilliseconds;
            if (sha != variante.FabSha256) return Refuser(v, "fab_digest_mismatch", "empreinte_du_descripteur");
            minuteur.Restart();
            // A FabRefus becomes the verdict's code and guard. Because every check before this
            // point returns early, no marker is ever written for bytes that fail here.
            try { v.Fichier = FabValidateur.Valider(donnees, descripteur.Attendu(variante.Plateforme), plafond, contrats, null); }
            catch (FabRefus e) { return Refuser(v, e.Code, e.Garde); }
            v.ValidationMs = minuteur.Elapsed.TotalMilliseconds;
            var objet = CheminDeLObjet(variante.FabSha256);
            try {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(objet));
                // An existing object with the right length and hash is reused. In that case the
                // reception is not moved, and the finally block deletes it.
                if (System.IO.File.Exists(objet)) {
                    if (new System.IO.FileInfo(objet).Length == variante.FabOctets && Sha256DuFichier(objet) == variante.FabSha256) {
                        v.DejaInstalle = true;
                    } else {
                        // Pré-existant corrompu : on le remplace, et l'effacement est journalisé nommé.
                        System.IO.File.Delete(objet);
                        // The replacement is counted and named before the reception takes the
                        // object's place.
                        System.Threading.Interlocked.Increment(ref ObjetsPreexistantsPurges); DerniereRaisonDEffacement = RaisonObjetPreexistantInvalide;
                        UnityEngine.Debug.Log("[BBBUI2] UI2_CREATION_DERIVE_OBJET_EFFACE fab=" + variante.FabSha256.Substring(0, Math.Min(12, variante.FabSha256.Length)) + " raison=" + RaisonObjetPreexistantInvalide + " consequence=remplace-par-la-reception-verifiee");
                    }
                }
                if (!v.DejaInstalle) {
                    PanneSimulee(objet);
                    // The reception is flushed to disk before the rename, so the object's content
                    // is durable once it appears under its final name.
                    using (var flux = new FileStream(reception, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) flux.Flush(true);
                    // File.Move throws IOException if the destination exists. That exception is
                    // reported below as fab_installation_impossible, or as a storage refusal when
                    // the disk is full.
                    System.IO.File.Move(reception, objet);
                }
                // The order is object, then descriptor (written only if absent, since its path is
                // its hash), then marker, then projection. The projection is skipped when
                // empreinteProjetee is not a SHA-256.
                EcrireSiAbsent(CheminDuDescripteur(descripteur.Empreinte), descripteur.OctetsCj1);
                EcrireAtomique(CheminDuMarqueur(descripteur.Abi, variante.FabSha256), Marqueur(descripteur, variante));
                if (CreationDerivativesPolitique.EstUnSha256(empreinteProjetee)) EcrireAtomique(CheminDeLaProjection(descripteur.Abi, empreinteProjetee), Projection(descripteur, variante));
            } catch (IOException e) {
                return Refuser(v, EstUnDisquePlein(e) ? RefusDeStockage : "fab_installation_impossible", e.GetType().Name);
            } catch (UnauthorizedAccessException) { return Refuser(v, RefusDeStockage, "acces-refuse"); }
            // This verdict has a Fichier but no Tampon, because validation ran on a plain array.
            // Liberer therefore does nothing for it.
            v.Ok = true; v.Objet = objet;
            // The finally block's Effacer runs after every return. After a successful Move the
            // reception path no longer exists, so nothing is deleted.
            return v;
        } finally { Effacer(reception); }
    }
    /// <summary>Garantit les fichiers secondaires (descripteur et projection) d'un objet déjà prouvé. En
    /// aucun cas un .fab non validé ne reçoit de marqueur : l'appelant valide ou recapture d'abord.</summary>
    public void NoterLaProjection(CreationDerivativeDescripteur descripteur, CreationDerivativeDescripteur.Variante variante, string empreinteProjetee) {
        try {
            // The descriptor is written only when missing, while the projection is rewritten
            // atomically. Every exception is swallowed, so the caller gets no signal of failure.
            EcrireSiAbsent(CheminDuDescripteur(descripteur.Empreinte), descripteur.OctetsCj1);
            if (CreationDerivativesPolitique.EstUnSha256(empreinteProjetee)) EcrireAtomique(CheminDeLaProjection(descripteur.Abi, empreinteProjetee), Projection(descripteur, variante));
        } catch (Exception) { /* best effort contractuel */ }
    }
    /// <summary>Charge un .fab installé. Toute anomalie d'objet efface l'objet : l'immuabilité n'interdit pas
    /// l'effacement d'une carte corrompue. Le `Verdict.Fichier` garde l'objet lu tant qu'il reste utilisé.</summary>
    public Verdict RestaurerLeMarqueur(CreationDerivativeDescripteur descripteur, CreationDerivativeDescripteur.Variante variante, FabContrats contrats, long plafond, string empreinteProjetee) {
        // When Charger refuses, it has already erased the object and its markers, except after an
        // ABI mismatch.
        var v = Charger(descripteur, variante, contrats, plafond);
        if (!v.Ok) return v;
        // L'objet est prouvé valide : ses fichiers de provenance (descripteur, marqueur, projection) passent
        // par les écritures atomiques sûres — jamais d'écriture directe d'un marqueur.
        try {
            // These files are written only once the object has been proven valid by Charger.
            EcrireSiAbsent(CheminDuDescripteur(descripteur.Empreinte), descripteur.OctetsCj1);
            EcrireAtomique(CheminDuMarqueur(descripteur.Abi, variante.FabSha256), Marqueur(descripteur, variante));
            if (CreationDerivativesPolitique.EstUnSha256(empreinteProjetee)) EcrireAtomique(CheminDeLaProjection(descripteur.Abi, empreinteProjetee), Projection(descripteur, variante));
        } catch (IOException e) {
            // On a disk error a new refusal verdict is returned instead of v.
            return Refuser(new Verdict(), EstUnDisquePlein(e) ? RefusDeStockage : "fab_installation_impossible", e.GetType().Name);
        }
        return v;
    }
    public Verdict Charger(CreationDerivativeDescripteur descripteur, CreationDerivativeDescripteur.Variante variante, FabContrats contrats, long plafond) {
        var v = new Verdict();
        var objet = CheminDeLObjet(variante.FabSha256);
        // Ici les octets ENTIERS de l'objet doivent exister dans ce tampon loué.
        byte[] tampon = null;
        int taille = 0;
        bool depassement = false;
        try {
            // A buffer size of 1 keeps FileStream from buffering, so reads go straight into the
            // leased array.
            using (var flux = new System.IO.FileStream(objet, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 1, System.IO.FileOptions.SequentialScan)) {
                long longueur = flux.Length;
                // A file above the validator's cap is not read. It is invalidated only after the
                // using block has closed the stream.
                if (longueur > FabValidateur.Plafond(plafond)) { depassement = true; }
                else {
                    taille = (int)longueur;                         // borné au plafond du FabValidateur
                    tampon = CreationDerivativesTampons.Louer(taille);
                    int lu = 0;
                    // Read may return fewer bytes than asked, so the loop continues. A zero return
                    // stops it early.
                    while (lu < taille) {
                        int relu = flux.Read(tampon, lu, taille - lu);
                        if (relu <= 0) break;
                        lu += relu;
                    }
                    // This short-read IOException lands in the generic handler below as
                    // fab_lecture_impossible, and the object is not invalidated. A missing file or
                    // directory instead invalidates the object with RaisonObjetAbsent and returns
                    // fab_absent. Every handler returns the buffer; if the failure came before
                    // Louer, the buffer is null and Rendre ignores it.
                    if (lu != taille) throw new IOException("lecture courte : " + lu + " octets sur " + taille);
                }
            }
        } catch (System.IO.FileNotFoundException) { CreationDerivativesTampons.Rendre(tampon); Invalider(variante.FabSha256, RaisonObjetAbsent); return Refuser(v, "fab_absent", "objet"); }
        catch (System.IO.DirectoryNotFoundException) { CreationDerivativesTampons.Rendre(tampon); Invalider(variante.FabSha256, RaisonObjetAbsent); return Refuser(v, "fab_absent", "objet"); }
        catch (IOException e) { CreationDerivativesTampons.Rendre(tampon); return Refuser(v, EstUnDisquePlein(e) ? RefusDeStockage : "fab_lecture_impossible", e.GetType().Name); }
        if (depassement) { Invalider(variante.FabSha256, RaisonObjetTropGros); return Refuser(v, "fab_size_invalid", "plafond"); }
        v.Octets = taille;
        var minuteur = Stopwatch.StartNew();
        // The leased array may be larger than the file because of rounding up, so only the first
        // taille bytes are validated.
        try { v.Fichier = FabValidateur.Valider(tampon, taille, descripteur.Attendu(variante.Plateforme), plafond, contrats, null); }
        catch (FabRefus e) {
            CreationDerivativesTampons.Rendre(tampon);
            // A fab_abi_mismatch refusal leaves the object and its markers in place. Any other
            // refusal erases them with the code appended to the reason, for example
            // "objet-refuse:" followed by the code.
            if (e.Code != "fab_abi_mismatch") Invalider(variante.FabSha256, RaisonObjetRefuse + e.Code);
            return Refuser(v, e.Code, e.Garde);
        }
        catch (Exception) { CreationDerivativesTampons.Rendre(tampon); throw; }
        v.ValidationMs = minuteur.Elapsed.TotalMilliseconds;
        v.Ok = true; v.Objet = objet;
        // Contrat v3 : le verdict garde le tampon lié au fichier validé ; sa libération passe par
        // CreationDerivativesMagasin.Liberer.
        v.Tampon = tampon; v.EmpreinteAttendue = variante.FabSha256; CreationDerivativesTampons.Lier(tampon, v.Fichier);
        // Lier binds the buffer to Fichier, so Rendre refuses it while that file still reads it.
        // The caller must call Liberer after the last use.
        return v;
    }
    /// <summary>Disparition nette : on efface l'objet et tous ses marqueurs (sous
    /// <c>installed/&lt;abi&gt;/&lt;fab&gt;.json</c>, tous ABI). Chaque effacement est journalisé nommé,
    /// raison comprise.</summary>
    public void Invalider(string fabSha, string raison) {
        // A reason is mandatory and becomes DerniereRaisonDEffacement even when the deletions
        // below fail.
        if (string.IsNullOrEmpty(raison)) throw new ArgumentException("magasin : un objet ne s'efface que pour une raison nommée", nameof(raison));
        DerniereRaisonDEffacement = raison;
        UnityEngine.Debug.Log("[BBBUI2] UI2_CREATION_DERIVE_OBJET_EFFACE fab=" + (string.IsNullOrEmpty(fabSha) ? "-" : fabSha.Substring(0, Math.Min(12, fabSha.Length))) + " raison=" + raison);
        try {
            // The object is deleted first, then the marker with this hash in every ABI directory.
            // Any exception, such as the one a malformed fabSha raises in CheminDeLObjet, stops
            // the deletions silently.
            Effacer(CheminDeLObjet(fabSha));
            var installations = System.IO.Path.Combine(Racine, "installed");
            if (System.IO.Directory.Exists(installations)) foreach (var abi in System.IO.Directory.GetDirectories(installations)) Effacer(System.IO.Path.Combine(abi, fabSha + ".json"));
        } catch (Exception) { /* best effort */ }
    }
    public int PurgerLesTemporaires(System.DateTime maintenantUtc) {
        int purges = 0;
        try {
            if (!System.IO.Directory.Exists(DossierTemporaire)) return 0;
            foreach (var chemin in System.IO.Directory.GetFiles(DossierTemporaire)) {
                var info = new System.IO.FileInfo(chemin);
                // The cutoff is one hour before maintenantUtc. For example, at 12:00 UTC a file
                // last written at 10:59 is deleted and one written at 11:00 is kept. Only
                // top-level files are deleted, and a file that fails to delete is not counted.
                if (info.LastWriteTimeUtc >= maintenantUtc.AddHours(-HeuresAvantPurgeDUnTemporaire)) continue;
                try { info.Delete(); purges++; } catch (Exception) { }
            }
        } catch (Exception) { }
        return purges;
    }
    // Caches v1 abandonnés : seuls les fichiers .fab, .marque et temporaires du dossier lui-même sont
    // supprimés ; le dossier n'est jamais recréé.
    public static int AbandonnerLesCachesV1(string dossierDesFabricationsV1) {
        int purges = 0;
        try {
            // A null, empty or missing directory purges nothing and returns 0.
            if (string.IsNullOrEmpty(dossierDesFabricationsV1) || !System.IO.Directory.Exists(dossierDesFabricationsV1)) return 0;
            foreach (var chemin in System.IO.Directory.GetFiles(dossierDesFabricationsV1)) {
                var nom = System.IO.Path.GetFileName(chemin);
                // Names ending in .fab or .marque are matched case-insensitively. Names containing
                // ".tmp-", the pattern EcrireAtomique uses for temporaries, are also deleted.
                // Every other file is kept.
                if (!nom.EndsWith(".fab", StringComparison.OrdinalIgnoreCase) && !nom.EndsWith(".marque", StringComparison.OrdinalIgnoreCase) && !nom.Contains(".tmp-")) continue;
                try { System.IO.File.Delete(chemin); purges++; } catch (Exception) { }
            }
        } catch (Exception) { }
        return purges;
    }
    private static byte[] Marqueur(CreationDerivativeDescripteur d, CreationDerivativeDescripteur.Variante v) {
        // The marker is encoded with FabCj1, and its keys are added in alphabetical order.
        return FabCj1.Octets(FabJson.Objet()
            .Poser("abi", FabJson.Chaine(d.Abi)).Poser("content_version", FabJson.Entier(d.VersionDeContenu))
            .Poser("descriptor_sha256", FabJson.Chaine(d.Empreinte)).Poser("fab_bytes", FabJson.Entier(v.FabOctets))
            .Poser("fab_sha256", FabJson.Chaine(v.FabSha256)).Poser("gpu_format", FabJson.Chaine(v.FormatGpu))
            .Poser("id", FabJson.Chaine(d.Id)).Poser("kind", FabJson.Chaine(d.Sorte)).Poser("platform", FabJson.Chaine(v.Plateforme))
            .Poser("schema", FabJson.Chaine(SchemaDuMarqueur)).Poser("source_distribution_sha256", FabJson.Chaine(d.SourceDistribution)));
    }
    private static byte[] Projection(CreationDerivativeDescripteur d, CreationDerivativeDescripteur.Variante v) {
        return FabCj1.Octets(FabJson.Objet()
            .Poser("descriptor_sha256", FabJson.Chaine(d.Empreinte)).Poser("fab_sha256", FabJson.Chaine(v.FabSha256))
            .Poser("id", FabJson.Chaine(d.Id)).Poser("kind", FabJson.Chaine(d.Sorte)).Poser("route_prefix", d.PrefixeDesFichiers == null ? FabJson.Nul() : FabJson.Chaine(d.PrefixeDesFichiers))
            .Poser("schema", FabJson.Chaine(SchemaDeLaProjection)));
    }
    /// <summary>
    /// Fichier is cleared so a refused verdict never exposes a validated file. Tampon is left
    /// untouched.
    /// </summary>
    private static Verdict Refuser(Verdict v, string code, string garde) { v.Ok = false; v.Code = code; v.Garde = garde; v.Fichier = null; return v; }
    /// <summary>
    /// Only the file's existence is checked, not its content.
    /// </summary>
    private static void EcrireSiAbsent(string chemin, byte[] octets) { if (System.IO.File.Exists(chemin)) return; EcrireAtomique(chemin, octets); }
    public static void EcrireAtomique(string chemin, byte[] octets) {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(chemin));
        // The temporary file sits beside the target with 8 hex characters from a GUID. CreateNew
        // makes the write fail rather than reuse an existing file.
        var temporaire = chemin + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        try {
            PanneSimulee(chemin);
            using (var flux = new FileStream(temporaire, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { flux.Write(octets, 0, octets.Length); flux.Flush(true); }
            // Replace is used when the target exists and Move otherwise. The finally block removes
            // a leftover temporary after a failure; after success the temporary has already been
            // renamed away.
            if (System.IO.File.Exists(chemin)) System.IO.File.Replace(temporaire, chemin, null); else System.IO.File.Move(temporaire, chemin);
        } finally { Effacer(temporaire); }
    }
    private static void Effacer(string chemin) { try { if (!string.IsNullOrEmpty(chemin) && System.IO.File.Exists(chemin)) System.IO.File.Delete(chemin); } catch (Exception) { } }
    /// <summary>
    /// HResult is masked to its low 16 bits and compared with three codes. A match turns the
    /// failure into RefusDeStockage.
    /// </summary>
    public static bool EstUnDisquePlein(IOException e) { int code = e.HResult & 0xFFFF; return code == 112 || code == 39 || code == 28; }
    /// <summary>
    /// Streams the file with a 64 KiB buffer and produces 64 lowercase hex characters, the same
    /// form as Sha256Hex, so both can be compared with descriptor hashes.
    /// </summary>
    public static string Sha256DuFichier(string chemin) { using (var flux = new System.IO.FileStream(chemin, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 65536, System.IO.FileOptions.SequentialScan)) using (var sha = SHA256.Create()) { var hex = new StringBuilder(64); foreach (var b in sha.ComputeHash(flux)) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture)); return hex.ToString(); } }
    public static string Sha256Hex(byte[] octets) { using (var sha = SHA256.Create()) { var hex = new StringBuilder(64); foreach (var b in sha.ComputeHash(octets)) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture)); return hex.ToString(); } }
    // Aucun point d'injection d'un faux disque plein ne vit dans ce code.
    private static void PanneSimulee(string chemin) { }
    private static void Exiger(bool c, string quoi) { if (!c) throw new ArgumentException("magasin : " + quoi); }
    /// <summary>
    /// On success Ok is set and Objet holds the path. On refusal Code and Garde name the check that
    /// refused.
    /// </summary>
    public sealed class Verdict {
        public bool Ok;
        public string Code;
        public string Garde;
        public FabFichierLu Fichier; // L'objet validé.
        public string Objet;
        public long Octets;
        public double ShaMs, ValidationMs;
        public bool DejaInstalle;
        public byte[] Tampon;          // Bail v3 de `Fichier` : rendu par `CreationDerivativesMagasin.Liberer` seulement.
        /// <summary>
        /// Set only by Charger, together with Tampon.
        /// </summary>
        public string EmpreinteAttendue;
    }
} }
