using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Refonte.Hermes;
using UnityEngine;

/// <summary>
/// Le chapeau n'attend plus le sol: sur certains corps de métier, le bord lui-même remonte contre
/// le front.
/// Sans couverture prouvée (corps absent, empreinte ou calotte différente), le facteur est 1 et la
/// trace le dit.
/// </summary>
public static class CosmeticGardeDuBord
{
    /// <summary>La seule montée qu'on accepte, en mètres.</summary>
    public const float MonteeMaximaleDuBord = 0.08f;
    /// <summary>Le pas de descente du chapeau, en centimètres, qui donne les plafonds du contrôle.</summary>
    public const int PasDeLaDescenteEnCentiemes = 5;
    /// <summary>30 cm devant le plan.</summary>
    public const float DistanceDuBordAvant = 0.3f;
    public const int VersionDeLaRegle = 1;
    /// <summary>
    /// This is a relative tolerance: it is multiplied by the larger of the two crown radii, not
    /// compared as an absolute distance.
    /// </summary>
    public const float ToleranceDeCalotte = 0.0001f;
    public const int VersionDuFormat = 1;
    private static readonly byte[] Magique = Encoding.ASCII.GetBytes("BBBGARDE");
    private static readonly Dictionary<string, Table> s_tables = new Dictionary<string, Table>(StringComparer.Ordinal);
    private static readonly Dictionary<string, Porteur> s_porteurs = new Dictionary<string, Porteur>(StringComparer.Ordinal);
    /// <summary>La voie par laquelle la table a été lue ou refusée cette session.</summary>
    public static string VoieDeLaTable = string.Empty;
    private static readonly Dictionary<int, bool> s_empreintesJugees = new Dictionary<int, bool>();
    private static readonly HashSet<string> s_ditesUneFois = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>Trace du dernier refus, lisible dans un relevé de pose.</summary>
    public static string DerniereRaison = string.Empty;

    public const string NomDansLeCatalogue = "gardes-du-bord";
    public const string CheminDeLActif = "Assets/SolvedexContenu/Refonte/GardesDuBord.bytes";
    public const string SourceDuCatalogue = "catalogue";

    private static bool s_catalogueLu;
    /// <summary>Le chargement en cours; une attente de démarrage peut s'y attacher.</summary>
    private static Task s_chargement;
    /// <summary>Avance à chaque montage: une lecture plus ancienne qui revient se range derrière.</summary>
    private static int s_generation;
    private static bool s_chargementAbandonne;

    /// <summary>Remplace la lecture du catalogue pour les bancs.</summary>
    internal static Func<Task<Lecture>> LecturePourLesBancs;
    /// <summary>Dit que le play des bancs fait joueur.</summary>
    public static bool PlaySimulePourLesBancs;

    /// <summary>Combien de fois le catalogue a dû s'ouvrir sans attendre.</summary>
    public static int ChargementsSynchrones;

    /// <summary>Chapeaux posés avant que leur corps n'ait pu voir la garde du catalogue.</summary>
    public static int PosesAvantLaTable;

    /// <summary>Combien a pris la résolution de l'actif, en ms: ce que paie le joueur au démarrage.</summary>
    public static double ResolutionDeLaTableMs;
    /// <summary>Et le relevé binaire hors thread, en ms.</summary>
    public static double DecodageDeLaTableMs;

    /// <summary>Compteurs cumulés depuis le démarrage.</summary>
    public static int GardesServies;
    public static int GardesAbsentes;
    public static int GardesRefusees;
    public static int PorteursNonCouverts;
    /// <summary>Vrai si la table du projet n'a pas pu s'ouvrir.</summary>
    public static bool TableIndisponible;

    /// <summary>Ce qui décide d'un facteur dans un plan binaire: la version, le plafond, le rayon du bord, le pas.</summary>
    public static string EmpreinteDeLaRegle()
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        return "garde=" + VersionDeLaRegle
            + ";delta=" + MonteeMaximaleDuBord.ToString("R", c)
            + ";pas=" + PasDeLaDescenteEnCentiemes
            + ";bord=" + DistanceDuBordAvant.ToString("R", c)
            + ";part=" + 1f.ToString("R", c)
            + ";tau=" + 0.25f.ToString("R", c)
            + ";CrownFit=" + CosmeticHatCrown.CrownFit.ToString("R", c)
            + ";" + CosmeticCoiffe.ConstantesDeLaSurface();
    }

    /// <summary>La clé d'une pièce de bibliothèque: son type.</summary>
    public static string CleLegacy(HatType type)
    {
        return "L:" + type;
    }

    /// <summary>La clé d'un chapeau du Studio: son slug.</summary>
    public static string CleDuStudio(string slug)
    {
        // Each key kind has its own prefix (L, P, S, C), so a slug and a character id with the
        // same text never collide in one table.
        return string.IsNullOrEmpty(slug) ? null : "P:" + slug;
    }

    /// <summary>La clé d'un porteur du catalogue: son slug.</summary>
    public static string CleDuPorteurDuCatalogue(string slug)
    {
        return string.IsNullOrEmpty(slug) ? null : "S:" + slug;
    }

    /// <summary>La clé d'un corps de métier créé à la main: son identifiant d'essayage.</summary>
    public static string CleDUneCreation(string characterId)
    {
        return string.IsNullOrEmpty(characterId) ? null : "C:" + characterId;
    }

    /// <summary>
    /// La clé du corps sur lequel ce point d'ancrage est posé, et sa racine dans la hiérarchie du
    /// joueur. Nulle pour un panier ou un collier, qui n'ont pas de garde faite par ce calepin.
    /// </summary>
    public static string CleDuPorteur(CosmeticAnchors ancres, out GameObject racine)
    {
        racine = null;
        if (ancres == null) return null;
        // The catalogue marker is looked up first. A body that carries both markers is keyed by
        // its slug, not by its character id.
        HermesBMarker porteur = ancres.GetComponentInParent<HermesBMarker>(true);
        if (porteur != null)
        {
            racine = porteur.gameObject;
            return CleDuPorteurDuCatalogue(porteur.slug);
        }
        HermesCorpsDeSiegeMarqueur creation = ancres.GetComponentInParent<HermesCorpsDeSiegeMarqueur>(true);
        if (creation != null)
        {
            racine = creation.gameObject;
            return CleDUneCreation(creation.characterId);
        }
        return null;
    }

    /// <summary>Adresse du catalogue dans le registre global des actifs.</summary>
    public static string Adresse => global::SOLVEDEX.SolvedexRegistreDeContenu.AdresseDeCatalogue(NomDansLeCatalogue);

    public sealed class Piece
    {
        public string cle;
        public float calotte; // le rayon A de la calotte
        public float facteur; // le facteur de la garde
    }

    public sealed class Porteur
    {
        public string cle;
        public CosmeticPerchoirPrecuit.EmpreinteDuPorteur empreinte;
        public float depart;
        public readonly Dictionary<string, Piece> pieces = new Dictionary<string, Piece>(StringComparer.Ordinal);
    }

    /// <summary>Une table de gardes, avec sa règle.</summary>
    public sealed class Table
    {
        public string regle = string.Empty;
        public readonly Dictionary<string, Porteur> porteurs = new Dictionary<string, Porteur>(StringComparer.Ordinal);

        public static Table Vide()
        {
            return new Table { regle = EmpreinteDeLaRegle() };
        }
    }

    /* ---------------------------------------------------------------- le fichier */

    /// <summary>
    /// Le format est binaire: magique, version, règle, puis les porteurs et leurs pièces, triés.
    /// </summary>
    public static byte[] Ecrire(Table table)
    {
        using (MemoryStream sortie = new MemoryStream())
        using (BinaryWriter ecriture = new BinaryWriter(sortie, Encoding.UTF8, true))
        {
            ecriture.Write(Magique);
            ecriture.Write(VersionDuFormat);
            // A null rule is written as an empty string, which never matches the fingerprint when
            // read back.
            ecriture.Write(table.regle ?? string.Empty);
            var cles = new List<string>(table.porteurs.Keys);
            // Ordinal sorting makes the output bytes the same for the same content, whatever the
            // dictionary order.
            cles.Sort(StringComparer.Ordinal);
            ecriture.Write(cles.Count);
            foreach (string cle in cles)
            {
                Porteur porteur = table.porteurs[cle];
                ecriture.Write(cle);
                ecriture.Write(porteur.empreinte.sommets);
                ecriture.Write(porteur.empreinte.indices);
                ecriture.Write(porteur.empreinte.os);
                ecriture.Write(porteur.empreinte.formes);
                ecriture.Write(porteur.empreinte.rayon);
                ecriture.Write(porteur.empreinte.fractionDeProfondeur);
                ecriture.Write(porteur.empreinte.cap.x);
                ecriture.Write(porteur.empreinte.cap.y);
                ecriture.Write(porteur.empreinte.cap.z);
                ecriture.Write(porteur.depart);
                var clesDePiece = new List<string>(porteur.pieces.Keys);
                clesDePiece.Sort(StringComparer.Ordinal);
                ecriture.Write(clesDePiece.Count);
                foreach (string cleDePiece in clesDePiece)
                {
                    Piece piece = porteur.pieces[cleDePiece];
                    ecriture.Write(cleDePiece);
                    ecriture.Write(piece.calotte);
                    ecriture.Write(piece.facteur);
                }
            }
            return sortie.ToArray();
        }
    }

    public static Table Lire(byte[] octets)
    {
        // Besides the magic bytes, at least four more bytes are needed for the format version.
        if (octets == null || octets.Length < Magique.Length + 4)
        {
            throw new InvalidDataException("pas un fichier de gardes du bord");
        }
        for (int i = 0; i < Magique.Length; i++)
        {
            if (octets[i] != Magique[i])
            {
                throw new InvalidDataException("pas un fichier de gardes du bord");
            }
        }
        var table = new Table();
        using (BinaryReader lecture = new BinaryReader(new MemoryStream(octets), Encoding.UTF8))
        {
            lecture.ReadBytes(Magique.Length);
            int version = lecture.ReadInt32();
            // A wrong version stops reading before the rule string. The rule "format N" can never
            // equal the fingerprint, so Monter refuses the table.
            if (version != VersionDuFormat)
            {
                // Un format inconnu donne une règle qui ne correspond pas: la table sera refusée.
                table.regle = "format " + version;
                return table;
            }
            table.regle = lecture.ReadString();
            int porteurs = lecture.ReadInt32();
            for (int p = 0; p < porteurs; p++)
            {
                var porteur = new Porteur();
                porteur.cle = lecture.ReadString();
                porteur.empreinte.sommets = lecture.ReadInt32();
                porteur.empreinte.indices = lecture.ReadInt32();
                porteur.empreinte.os = lecture.ReadInt32();
                porteur.empreinte.formes = lecture.ReadInt32();
                porteur.empreinte.rayon = lecture.ReadSingle();
                porteur.empreinte.fractionDeProfondeur = lecture.ReadSingle();
                porteur.empreinte.cap = new Vector3(lecture.ReadSingle(), lecture.ReadSingle(), lecture.ReadSingle());
                porteur.depart = lecture.ReadSingle();
                int pieces = lecture.ReadInt32();
                for (int q = 0; q < pieces; q++)
                {
                    var piece = new Piece();
                    piece.cle = lecture.ReadString();
                    piece.calotte = lecture.ReadSingle();
                    piece.facteur = lecture.ReadSingle();
                    // A repeated piece or carrier key in the file silently keeps the last entry.
                    porteur.pieces[piece.cle] = piece;
                }
                table.porteurs[porteur.cle] = porteur;
            }
        }
        return table;
    }

    /* ------------------------------------------------------------ la table en session */

    private static bool EnJeu => Application.isPlaying || PlaySimulePourLesBancs;

    /// <summary>
    /// Pose la table d'une source à la place de la précédente et oublie les poses des porteurs
    /// concernés.
    /// </summary>
    public static bool MonterUneTable(string source, Table table)
    {
        return Monter(source, table, oublierLesPoses: true);
    }

    private static bool Monter(string source, Table table, bool oublierLesPoses)
    {
        if (string.IsNullOrEmpty(source)) return false;
        Table ancienne;
        var couvertes = new HashSet<string>(StringComparer.Ordinal);
        if (s_tables.TryGetValue(source, out ancienne)) couvertes.UnionWith(ancienne.porteurs.Keys);
        // The old table of this source is removed before any check. A refused or null table
        // therefore leaves the source empty rather than keeping the previous one.
        s_tables.Remove(source);
        bool juste = false;
        if (table != null)
        {
            // The rule fingerprint has to match this build's constants exactly. A table built
            // under a different version, ceiling, step or surface constants is refused as a whole,
            // not partly used.
            if (!string.Equals(table.regle, EmpreinteDeLaRegle(), StringComparison.Ordinal))
            {
                Dire("table-regle|" + source,
                    "GARDE_DU_BORD_TABLE_REFUSEE source=" + source + " raison=regle(" + table.regle + ") consequence=chapeau-d-aujourd-hui");
            }
            else
            {
                string doublon = null;
                // Every carrier key is checked against every other mounted source. One overlap
                // refuses the whole incoming table, so a carrier never depends on which source was
                // mounted last.
                foreach (KeyValuePair<string, Table> autre in s_tables)
                {
                    foreach (string cle in table.porteurs.Keys)
                    {
                        if (autre.Value.porteurs.ContainsKey(cle)) { doublon = cle + " deja-dans=" + autre.Key; break; }
                    }
                    if (doublon != null) break;
                }
                if (doublon != null)
                {
                    // Deux tables qui se couvrent ne sont pas l'une à la suite de l'autre: le choix
                    // redeviendrait l'ordre des fils. Aucune n'est consommée; le régime des gardes
                    // absentes reprend pour ces corps.
                    Dire("table-doublon|" + source,
                        "GARDE_DU_BORD_TABLE_REFUSEE source=" + source + " raison=porteur-deja-couvert(" + doublon
                            + ") consequence=chapeau-d-aujourd-hui");
                }
                else
                {
                    s_tables[source] = table;
                    juste = true;
                }
            }
        }
        // The flat carrier index is rebuilt from all mounted sources. Keys are unique across
        // sources, so the order of insertion has no effect.
        s_porteurs.Clear();
        foreach (Table internee in s_tables.Values)
        {
            foreach (KeyValuePair<string, Porteur> porteur in internee.porteurs) s_porteurs[porteur.Key] = porteur.Value;
        }
        s_empreintesJugees.Clear();
        // Poses are forgotten for the carriers of the old table and of the accepted new one. A
        // carrier that was only in the old table also goes back to factor 1.
        if (juste) couvertes.UnionWith(table.porteurs.Keys);
        if (oublierLesPoses) CosmeticAttach.OublierLesPosesDesPorteurs(couvertes);
        return juste;
    }

    /// <summary>
    /// Ouvre le catalogue au plus tard. En jeu on n'attend jamais le fil; hors jeu, la table est lue
    /// tout de suite, une fois.
    /// </summary>
    public static Table TableDeLaSession()
    {
        Table mise;
        // In play this never reads synchronously. It returns only what is already mounted, or an
        // empty table with the current rule.
        if (s_catalogueLu || EnJeu) return s_tables.TryGetValue(SourceDuCatalogue, out mise) ? mise : Table.Vide();
        s_catalogueLu = true;
        ChargementsSynchrones++;
        // This is set before the read, so a fitting that arrives during the read, or after a
        // failed read, is treated as uncovered. Installer clears it only if the table is accepted.
        TableIndisponible = true; // jusqu'à ce que la table soit là: un essayage devant nous n'est pas couvert
        // Une table d'une session antérieure qui n'aurait pas reçu son oubli ne couvre rien de ce
        // qui commence; on remet l'état à vide.
        Monter(SourceDuCatalogue, null, oublierLesPoses: false);
        TextAsset actif = global::SOLVEDEX.SolvedexRegistreDeContenu.ResoudreOptionnelle<TextAsset>(Adresse);
        if (actif == null)
        {
            Dire("table-absente", "GARDE_DU_BORD_TABLE_ABSENTE adresse=" + Adresse + " consequence=chapeau-d-aujourd-hui");
            return Table.Vide();
        }
        Table lue;
        try { lue = Lire(actif.bytes); }
        catch (Exception e)
        {
            Dire("table-illisible", "GARDE_DU_BORD_TABLE_REFUSEE raison=illisible(" + e.GetType().Name
                + ") consequence=chapeau-d-aujourd-hui");
            return Table.Vide();
        }
        Installer(lue, oublierLesPoses: false);
        // Even a table that decoded fine is hidden behind an empty one when Monter refused it.
        return TableIndisponible ? Table.Vide() : lue;
    }

    /// <summary>Lance la lecture du catalogue, ou rend celle qui est en cours.</summary>
    public static Task ChargerLaTableDuCatalogueAsync()
    {
        // A finished task is replaced, so after completion a new call starts a fresh read instead
        // of handing back the old result.
        if (s_chargement == null || s_chargement.IsCompleted) s_chargement = ChargerParGenerationsAsync();
        return s_chargement;
    }

    /// <summary>
    /// Redonne une lecture du catalogue après qu'un actif vient de paraître ou de changer.
    /// Une lecture déjà en vol finit derrière celle-ci par sa génération.
    /// </summary>
    public static Task RechargerApresMontage()
    {
        // Bumping the generation first makes any read already in flight loop again when it
        // returns. Clearing the abandon flag keeps that read from being dropped.
        s_generation++;
        s_chargementAbandonne = false;
        // This reopens the synchronous path in TableDeLaSession until the new read installs its
        // table.
        s_catalogueLu = false;
        return ChargerLaTableDuCatalogueAsync();
    }

    private static async Task ChargerParGenerationsAsync()
    {
        Lecture lue;
        while (true)
        {
            int generation = s_generation;
            try { lue = await (LecturePourLesBancs != null ? LecturePourLesBancs() : LireLaTableDuContenuAsync()); }
            catch (Exception e) { lue = new Lecture { voie = "echec", erreur = e, raison = e.GetType().Name }; }
            // A generation bump while this read was awaiting means a newer mount or an abandon
            // happened. With no abandon, the loop reads again for the newer generation. After an
            // abandon, the late result is dropped so it cannot overwrite the empty table already
            // chosen.
            if (generation != s_generation)
            {
                // Stop without installing anything. AbandonnerLeChargement has already installed
                // the empty table and marked the catalogue as read.
                if (s_chargementAbandonne) return;
                continue;
            }
            break;
        }
        try { InstallerLaLecture(lue); }
        catch (Exception e) { InstallerAbsente("echec", e); }
    }

    /// <summary>Ce qu'a rapporté une attente au démarrage: la voie de lecture et la table si elle est là.</summary>
    internal sealed class Lecture
    {
        public string voie;
        public Table table;
        public int octets;
        public double resolutionMs;
        public double decodageMs;
        public string raison;
        public Exception erreur;
    }

    /// <summary>
    /// La lecture elle-même: la résolution de l'actif avance image par image, puis le décodage se
    /// fait hors du fil principal.
    /// </summary>
    private static async Task<Lecture> LireLaTableDuContenuAsync()
    {
        // Sans calcul de pose permis, il n'y a rien à lire.
        if (!CosmeticAttach.CalculDePosePermis) return null;
        var montre = Stopwatch.StartNew();
        TextAsset actif = null;
        IEnumerator resolution = global::SOLVEDEX.SolvedexRegistreDeContenu.ResoudreOptionnelleAsync<TextAsset>(Adresse, x => actif = x);
        while (resolution.MoveNext()) await Awaitable.NextFrameAsync();
        var lue = new Lecture { resolutionMs = montre.Elapsed.TotalMilliseconds };
        if (actif == null) { lue.voie = "absente"; return lue; }
        lue.voie = global::SOLVEDEX.SolvedexRegistreDeContenu.ParLeContenu ? "contenu" : "base-d-actifs";
        byte[] octets = actif.bytes;
        lue.octets = octets.Length;
        var decodage = Stopwatch.StartNew();
        // Lire runs on the thread pool, while actif.bytes was already read on the main thread. A
        // decode exception becomes the "illisible" path instead of faulting the task.
        try { lue.table = await Task.Run(() => Lire(octets)); }
        catch (Exception e) { lue.voie = "illisible"; lue.raison = e.GetType().Name; return lue; }
        lue.decodageMs = decodage.Elapsed.TotalMilliseconds;
        return lue;
    }

    /// <summary>Pose la lecture dans la table: les mêmes décisions que la lecture synchrone.</summary>
    private static void InstallerLaLecture(Lecture lue)
    {
        if (lue == null) return;
        ResolutionDeLaTableMs = lue.resolutionMs;
        DecodageDeLaTableMs = lue.decodageMs;
        if (lue.voie == "absente")
        {
            InstallerAbsente("absente", null);
            Dire("table-absente", "GARDE_DU_BORD_TABLE_ABSENTE adresse=" + Adresse + " consequence=chapeau-d-aujourd-hui");
            return;
        }
        if (lue.voie == "illisible")
        {
            InstallerAbsente("illisible", null);
            Dire("table-illisible", "GARDE_DU_BORD_TABLE_REFUSEE raison=illisible(" + lue.raison
                + ") consequence=chapeau-d-aujourd-hui");
            return;
        }
        if (lue.table == null)
        {
            InstallerAbsente("echec", lue.erreur);
            return;
        }
        InstallerLaTableDuCatalogue(lue.table);
        // The path says "refusee" when decoding worked but the rule or a duplicate carrier
        // rejected the table.
        VoieDeLaTable = TableIndisponible ? "refusee" : lue.voie;
        UnityEngine.Debug.Log("[CosmeticAttach] GARDES_DU_BORD_CHARGEES voie=" + VoieDeLaTable
            + " porteurs=" + lue.table.porteurs.Count
            + " octets=" + lue.octets
            + " resolution_ms=" + ResolutionDeLaTableMs.ToString("F1", CultureInfo.InvariantCulture)
            + " decodage_ms=" + DecodageDeLaTableMs.ToString("F1", CultureInfo.InvariantCulture)
            + " poses_avant_la_table=" + PosesAvantLaTable);
    }

    /// <summary>Hors budget ou table illisible: la table reste vide pour la session.</summary>
    private static void InstallerAbsente(string voie, Exception erreur)
    {
        VoieDeLaTable = voie;
        s_catalogueLu = true;
        TableIndisponible = true;
        // Poses are forgotten here, so hats already posed with an earlier table fall back to
        // factor 1.
        Monter(SourceDuCatalogue, null, oublierLesPoses: true);
        if (erreur != null) DerniereRaison = "GARDES_DU_BORD_ECHEC erreur=" + erreur.GetType().Name + " consequence=chapeau-d-aujourd-hui";
        if (erreur != null) UnityEngine.Debug.LogWarning("[CosmeticAttach] " + DerniereRaison + "\n" + erreur);
    }

    /// <summary>
    /// Attente du démarrage bornée: la table entre dans le premier catalogue du banc/du joueur. Au-delà
    /// de la borne, le chapeau suit un repli honnête (montées perdues cette session), la trace le dit.
    /// </summary>
    public static IEnumerator AttendreAuDemarrage(double borne, Func<double> horloge)
    {
        double debut = horloge();
        // The wait is measured with the caller's clock. The task is never awaited here, so the
        // startup coroutine does not block.
        while (s_chargement != null && !s_chargement.IsCompleted)
        {
            double attente = horloge() - debut;
            if (attente >= borne)
            {
                AbandonnerLeChargement("depassement", null);
                UnityEngine.Debug.LogWarning("[CosmeticAttach] GARDES_DU_BORD_DEPASSEMENT attente_s="
                    + attente.ToString("0.0", CultureInfo.InvariantCulture)
                    + " borne_s=" + borne.ToString("0.0", CultureInfo.InvariantCulture)
                    + " consequence=chapeau-d-aujourd-hui-pour-la-session");
                yield break;
            }
            yield return null;
        }
        // A faulted or cancelled load is turned into the empty table for the session, the same as
        // running over the bound.
        if (s_chargement != null && (s_chargement.IsFaulted || s_chargement.IsCanceled))
        {
            Exception e = s_chargement.IsFaulted ? s_chargement.Exception.GetBaseException() : new OperationCanceledException();
            AbandonnerLeChargement("echec", e);
        }
    }

    /// <summary>
    /// Le relevé n'aura plus d'heure: la table à vide prend le joueur, et la lecture qui rentre plus
    /// tard finit derrière ce choix par sa génération.
    /// </summary>
    private static void AbandonnerLeChargement(string voie, Exception erreur)
    {
        // The bump plus the abandon flag make a read that lands later quit without installing
        // anything.
        s_generation++;
        s_chargementAbandonne = true;
        InstallerAbsente(voie, erreur);
    }

    /// <summary>Pose une table qui vient d'être décodée hors thread.</summary>
    public static void InstallerLaTableDuCatalogue(Table lue)
    {
        Installer(lue, oublierLesPoses: true);
    }

    /// <summary>
    /// Dit que le catalogue est ouvert, que la table en est ce qu'elle est, et au besoin oublie les
    /// chapeaux déjà posés de cette session pour qu'ils reçoivent leur montée.
    /// </summary>
    private static void Installer(Table lue, bool oublierLesPoses)
    {
        s_catalogueLu = true;
        TableIndisponible = !Monter(SourceDuCatalogue, lue, oublierLesPoses);
    }

    /// <summary>Pose la table lue et remet les chapeaux déjà posés à un calcul neuf.</summary>
    public static void Installer(Table table)
    {
        s_generation++;
        s_chargementAbandonne = true;
        // The source is emptied first so that the duplicate check in the second Monter cannot
        // collide with the old catalogue table of this same source.
        Monter(SourceDuCatalogue, null, oublierLesPoses: false);
        // A null table leaves the catalogue unread, so the next TableDeLaSession outside play
        // reads the asset again.
        s_catalogueLu = table != null;
        // Poses are not forgotten per carrier here, because every cached pose is dropped on the
        // next line.
        TableIndisponible = table == null || !Monter(SourceDuCatalogue, table, oublierLesPoses: false);
        CosmeticAttach.OublierLesPosesEnCache();
    }

    /* ------------------------------------------------------------ la garde */

    /// <summary>
    /// Le facteur de la garde pour cette pièce sur ce corps, ou 1. Une pièce que le corps de cette
    /// session n'a pas, un corps dont l'empreinte ne correspond pas ou une calotte qui ne lui
    /// correspond pas: le facteur est 1 et le chapeau reste où il a été posé.
    /// </summary>
    public static float Facteur(CosmeticAnchors porteur, string cleDePiece, float calotteDeLaPiece)
    {
        if (porteur == null || string.IsNullOrEmpty(cleDePiece) || !CosmeticAttach.CalculDePosePermis) return 1f;
        // A positive fitting override wins over the table and bypasses every check below.
        if (porteur.facteurDeCoiffeDEssai > 0f) return porteur.facteurDeCoiffeDEssai;
        GameObject racine;
        string cleDuPorteur = CleDuPorteur(porteur, out racine);
        if (cleDuPorteur == null) { PorteursNonCouverts++; return 1f; }
        // Outside play this may mount the catalogue right now. That is why s_porteurs is looked up
        // only after this call.
        TableDeLaSession(); // le port est lu, la table arrive avec: la pose se refera si le facteur change
        Porteur couvert;
        if (!s_porteurs.TryGetValue(cleDuPorteur, out couvert))
        {
            // In play before the catalogue arrives, the hat keeps factor 1 and is counted. Its
            // pose is redone once the table is installed, because installing forgets poses.
            if (!s_catalogueLu && EnJeu)
            {
                PosesAvantLaTable++;
                Dire("avant-la-table", "GARDE_DU_BORD_AVANT_LA_TABLE porteur=" + cleDuPorteur
                    + " consequence=chapeau-d-aujourd-hui");
                // This starts a load only in real play, not in simulated bench play, and only when
                // none was ever started.
                if (UnityEngine.Application.isPlaying && s_chargement == null) ChargerLaTableDuCatalogueAsync();
            }
            PorteursNonCouverts++;
            return 1f;
        }
        // The fingerprint is checked before the piece, so a changed body refuses all its pieces
        // even when the piece keys match.
        if (!MemePorteur(racine, couvert)) { GardesRefusees++; Dire("porteur|" + couvert.cle, "GARDE_DU_BORD_REFUSEE porteur=" + couvert.cle + " raison=empreinte-du-porteur consequence=chapeau-d-aujourd-hui"); return 1f; }
        Piece piece;
        if (!couvert.pieces.TryGetValue(cleDePiece, out piece))
        {
            GardesAbsentes++;
            Dire("absente|" + couvert.cle + "|" + cleDePiece, "GARDE_DU_BORD_ABSENTE porteur=" + couvert.cle + " piece=" + cleDePiece + " consequence=chapeau-d-aujourd-hui");
            return 1f;
        }
        // Written as a negated "within tolerance" test so that a NaN radius on either side also
        // counts as a mismatch and is refused. The tolerance is relative to the larger radius:
        // with radii 0.12 and 0.12001, the gap 0.00001 is under 0.0001 × 0.12001 ≈ 0.000012, so
        // the piece is accepted.
        if (!(Mathf.Abs(piece.calotte - calotteDeLaPiece) <= ToleranceDeCalotte * Mathf.Max(piece.calotte, calotteDeLaPiece)))
        {
            GardesRefusees++;
            Dire("calotte|" + couvert.cle + "|" + cleDePiece, "GARDE_DU_BORD_REFUSEE porteur=" + couvert.cle + " piece=" + cleDePiece
                + " raison=calotte(" + piece.calotte.ToString("R") + "≠" + calotteDeLaPiece.ToString("R") + ") consequence=chapeau-d-aujourd-hui");
            return 1f;
        }
        GardesServies++;
        return piece.facteur;
    }

    /// <summary>Les empreintes jugées: le jugement d'un corps est gardé pour les chapeaux suivants.</summary>
    private static bool MemePorteur(GameObject racine, Porteur couvert)
    {
        CosmeticPerchoirPrecuit.EmpreinteDuPorteur mesure;
        SkinnedMeshRenderer rendu;
        CosmeticAnchors tete;
        if (!CosmeticPerchoirPrecuit.EmpreinteDuPorteur.De(racine, out mesure, out rendu, out tete)) return false;
        // Le mesh partagé et le point d'ancrage forment le couple sous lequel le jugement est gardé.
        int cleDuJugement = rendu.sharedMesh.GetInstanceID() ^ tete.GetInstanceID();
        bool juge;
        if (!s_empreintesJugees.TryGetValue(cleDuJugement, out juge))
        {
            juge = mesure.MemeQue(couvert.empreinte);
            s_empreintesJugees[cleDuJugement] = juge;
        }
        return juge;
    }

    /// <summary>
    /// Le refus dit une fois par clé dans le journal, pas à chaque image; la dernière raison est
    /// toujours gardée.
    /// </summary>
    private static void Dire(string cle, string message)
    {
        DerniereRaison = message;
        // Only the first message per key reaches the log, while DerniereRaison always holds the
        // latest message. Keys include the carrier and the piece, so each pair is logged once per
        // session.
        if (s_ditesUneFois.Add(cle)) UnityEngine.Debug.Log("[CosmeticAttach] " + message);
    }
}
