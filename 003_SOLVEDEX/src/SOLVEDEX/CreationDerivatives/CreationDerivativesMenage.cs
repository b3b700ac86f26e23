/*
 * Finds the creation derivatives held in the local store, asks the backend which of them are
 * deleted or retired, and erases the confirmed ones from disk while no match is in progress.
 * Verifier drives the whole path: CreationsDetenues reads the store on a worker task, Lots and
 * Requete build bounded request bodies, Envoyer posts each one, LireLaReponse accepts only entries
 * matching the identities that were presented, and Appliquer runs Effacer on another task. The
 * static pending map keeps confirmed tombstones until their erase completes. An authorization
 * epoch lets RendreCaduque cancel deletions for a check already in flight. Declencheur decides
 * when a check is due and retries it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Assemblage.Fab2;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.CreationDerivatives
{
    /// <summary>Ménage des dérivés de créations retirées : une création présentée et confirmée par une
    /// pierre tombale est effacée localement.</summary>
    /// <remarks>La requête ne nomme que des identifiants ; les octets du dérivé ne quittent jamais l'appareil.</remarks>
    public static class CreationDerivativesMenage
    {
        /// <summary>
        /// Log tag for the per-creation result lines written by Appliquer.
        /// </summary>
        public const string Tag = "UI2_CREATION_DERIVE_MENAGE";
        /// <summary>
        /// Route passed to the backend client to resolve the URL, and again to the context's header
        /// and token-refresh hooks.
        /// </summary>
        public const string Route = "/content/derivatives/tombstones";
        /// <summary>
        /// The only schema string LireLaReponse accepts in the response envelope.
        /// </summary>
        public const string Schema = "solvedex.creation-derivative-tombstones/1";
        /// <summary>
        /// Upper bound on item rows in one request body; Lots fills each group up to it.
        /// </summary>
        public const int EntreesParRequete = 256;
        /// <summary>
        /// Size cap on a response body, 256 KiB. It is enforced while receiving in Envoyer and
        /// checked again in LireLaReponse.
        /// </summary>
        public const int OctetsMaximauxDeLaReponse = 262144;
        /// <summary>
        /// Per-request timeout handed to UnityWebRequest.timeout.
        /// </summary>
        public const int DelaiSecondes = 20;
        /// <summary>
        /// Prefix of the reason recorded for an erase; Appliquer appends the tombstone state,
        /// giving for example "pierre-tombale:retired".
        /// </summary>
        public const string RaisonDuMenage = "pierre-tombale:";

        /// <summary>
        /// Tombstones confirmed by the server whose local erase has not yet completed, keyed by
        /// "kind:id". It is read and written from coroutines and from the worker task in Appliquer,
        /// so every access locks on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, PierreTombale> enAttente =
            new Dictionary<string, PierreTombale>(StringComparer.Ordinal);

        /// <summary>
        /// One server-confirmed tombstone. Every field is validated by LireLaReponse before an
        /// instance is returned.
        /// </summary>
        public sealed class PierreTombale
        {
            public string Sorte;
            public string Id;
            public string Etat;
            public string Raison;
            /// <summary>
            /// Either null or a string of the form YYYY-MM-DDThh:mm:ssZ, as checked by the Instant
            /// pattern.
            /// </summary>
            public string Depuis;

            /// <summary>
            /// Identity key "kind:id". It is shared with Detention.Cle, so the two can be matched
            /// in sets and in the pending map.
            /// </summary>
            public string Cle { get { return Sorte + ":" + Id; } }
        }

        /// <summary>
        /// One local reference from a creation to a fab object, found in an install marker, a
        /// projection or a descriptor variant.
        /// </summary>
        public sealed class Detention
        {
            public string Sorte;
            public string Id;
            /// <summary>
            /// The fab object's SHA-256 hex string. Only values passing
            /// CreationDerivativesPolitique.EstUnSha256 are kept.
            /// </summary>
            public string Fab;

            public string Cle { get { return Sorte + ":" + Id; } }
        }

        /// <summary>
        /// Result of one Verifier run, handed to its callback through Rendre.
        /// </summary>
        public sealed class Issue
        {
            /// <summary>
            /// True only when every batch got HTTP 200 and a response that parsed. It says nothing
            /// about whether the erases succeeded.
            /// </summary>
            public bool Complet;
            /// <summary>
            /// Count of distinct creation identities, not of rows.
            /// </summary>
            public int Presentees;
            public int PierresTombales;
            public int Effacees;
            public int EnAttente;
            public string Motif;
        }

        /// <summary>
        /// Counts of what one Effacer call deleted, by category.
        /// </summary>
        public sealed class Bilan
        {
            public int Objets;
            public int Marqueurs;
            public int Projections;
            public int Descripteurs;
            /// <summary>
            /// True only when no step set Motif. A partial run leaves it false.
            /// </summary>
            public bool Complet;
            public string Motif;
        }

        /// <summary>
        /// Rend caduque l'autorisation d'effacer de la vérification en cours ; les pierres tombales restées
        /// en attente seront reprises au cycle suivant.
        /// </summary>
        public static void RendreCaduque(string raison)
        {
            // Bumping the epoch makes Caduque true for every Verifier that captured an earlier
            // value. Its pending AutoriseAEffacer checks then fail before the next deletion.
            long epoque = Interlocked.Increment(ref epoqueDAutorisation);
            Debug.Log("[BBBUI2] UI2_CREATION_DERIVE_MENAGE_AUTORISATION_CADUQUE"
                + " raison=" + (raison ?? "-") + " epoque=" + epoque
                + " en_attente=" + EnAttente);
        }

        /// <summary>
        /// Thread-safe count of tombstones still awaiting a complete erase. Declencheur uses it to
        /// schedule retries.
        /// </summary>
        public static int EnAttente
        {
            get
            {
                lock (enAttente)
                {
                    return enAttente.Count;
                }
            }
        }

        /// <summary>
        /// True while the session phase counts as an in-game phase. Erasing is refused during that
        /// time.
        /// </summary>
        public static bool PartieEnCours
        {
            get { return UI2MiseAJour.EstUnePhaseDePartie(NetworkMenuSessionRuntime.Phase); }
        }

        /// <summary>
        /// Outcome of one HTTP exchange. Statut stays 0 when Motif explains a local or transport
        /// failure.
        /// </summary>
        private sealed class Reponse
        {
            public long Statut;
            public byte[] Corps;
            public string Motif;
        }

        /// <summary>Les dérivés encore détenus, triés par sorte, identifiant et empreinte.</summary>
        public static List<Detention> CreationsDetenues(CreationDerivativesMagasin magasin)
        {
            // Deduplicates on the kind:id:fab triple, so the same fab referenced by both a marker
            // and a descriptor of one creation counts once.
            var vues = new HashSet<string>(StringComparer.Ordinal);
            var detenues = new List<Detention>();
            Action<string, string, string> ajouter = delegate (string sorte, string id, string fab)
            {
                // Rows whose fab is not a valid SHA-256 are dropped here. As a result, a creation
                // with no valid fab is never presented to the server.
                if (CreationDerivativesPolitique.EstUnSha256(fab) && vues.Add(sorte + ":" + id + ":" + fab))
                {
                    detenues.Add(new Detention { Sorte = sorte, Id = id, Fab = fab });
                }
            };
            // Markers and projections live one folder below their root, hence depth 2. They are
            // small, so reads are capped at 4096 bytes.
            foreach (string racine in new[] { Path.Combine(magasin.Racine, "installed"), Path.Combine(magasin.Racine, "projections") })
            {
                foreach (string fichier in FichiersJson(racine, 2))
                {
                    FabJsonValeur doc = LirePetit(fichier, 4096);
                    string sorte, id;
                    if (doc != null && Identite(doc, out sorte, out id))
                    {
                        ajouter(sorte, id, ChaineOuNul(doc, "fab_sha256"));
                    }
                }
            }
            // Descriptors sit directly in their folder. A descriptor can list several variants, so
            // the read cap is larger.
            foreach (string fichier in FichiersJson(Path.Combine(magasin.Racine, "descriptors"), 1))
            {
                FabJsonValeur doc = LirePetit(fichier, 65536);
                string sorte, id;
                if (doc != null && Identite(doc, out sorte, out id))
                {
                    foreach (string fab in FabsDuDescripteur(doc))
                    {
                        ajouter(sorte, id, fab);
                    }
                }
            }
            // Ordinal sort by kind, then id, then fab. This makes all rows of one creation
            // contiguous, which Lots relies on to keep a creation within one group.
            detenues.Sort(delegate (Detention a, Detention b)
            {
                int compare = String.CompareOrdinal(a.Sorte, b.Sorte);
                if (compare == 0) { compare = String.CompareOrdinal(a.Id, b.Id); }
                if (compare == 0) { compare = String.CompareOrdinal(a.Fab, b.Fab); }
                return compare;
            });
            return detenues;
        }

        /// <remarks>Les détentions d'une même création restent dans un seul lot, bornées à
        /// <see cref="EntreesParRequete"/> lignes.</remarks>
        public static List<List<Detention>> Lots(List<Detention> detenues)
        {
            // Walks runs of equal Cle in the sorted list. Requires the input sorted as
            // CreationsDetenues returns it.
            var lots = new List<List<Detention>>();
            var lot = new List<Detention>();
            int i = 0;
            while (i < detenues.Count)
            {
                int j = i;
                // j ends just past the run of rows sharing the key of row i.
                while (j < detenues.Count && detenues[j].Cle == detenues[i].Cle)
                {
                    j++;
                }
                // A single run is capped at EntreesParRequete rows. When a run is longer, only its
                // first EntreesParRequete rows go into a group, because i then jumps to j.
                int taille = Math.Min(j - i, EntreesParRequete);
                // Starts a new group rather than splitting a run. Example with the limit 256: A
                // has 3 rows, B 254, C 2. A goes alone because 3+254 exceeds 256, then B and C
                // share the next group because 254+2 equals 256. A group is only closed when it
                // already holds rows, so no empty group is emitted.
                if (lot.Count + taille > EntreesParRequete)
                {
                    lots.Add(lot);
                    lot = new List<Detention>();
                }
                lot.AddRange(detenues.GetRange(i, taille));
                i = j;
            }
            if (lot.Count > 0)
            {
                lots.Add(lot);
            }
            return lots;
        }

        /// <summary>La requête canonique, en octets déterministes.</summary>
        public static byte[] Requete(IList<Detention> lot)
        {
            // Each item carries fab_sha256, id and kind. Only identifiers and hashes are sent.
            FabJsonValeur items = FabJson.Tableau();
            foreach (Detention detention in lot)
            {
                items.Ajouter(FabJson.Objet()
                    .Poser("fab_sha256", FabJson.Chaine(detention.Fab))
                    .Poser("id", FabJson.Chaine(detention.Id))
                    .Poser("kind", FabJson.Chaine(detention.Sorte)));
            }
            // The body is a single object whose only key is "items".
            return FabCj1.Octets(FabJson.Objet().Poser("items", items));
        }

        /// <summary>Le contrat strict : enveloppe exacte, schéma exact, entrées exactes et l'identité
        /// présentée — jamais une entrée forgée par le corps. Refus explicite sinon.</summary>
        /// <remarks>Les valeurs des raisons sont une fermeture supplémentaire sur le contrat du service
        /// (<c>content_policy</c> / <c>content_retired</c>) : un serveur qui émettrait autre chose ne
        /// peut pas nous amener à effacer pour une raison inconnue.</remarks>
        public static List<PierreTombale> LireLaReponse(byte[] corps, ICollection<string> presentees)
        {
            // Checks the size first, before parsing: an empty body or one over the cap is rejected
            // with message "taille".
            if (corps == null || corps.Length == 0 || corps.Length > OctetsMaximauxDeLaReponse)
            {
                throw new FormatException("taille");
            }
            FabJsonValeur doc;
            // Any parser exception becomes a FormatException whose message names the exception
            // type. Verifier only catches FormatException.
            try { doc = FabJson.AnalyserDocument(corps); }
            catch (Exception exception) { throw new FormatException("json:" + exception.GetType().Name); }
            // The envelope must have exactly the two keys schema and tombstones; any extra key
            // rejects the whole response.
            if (!doc.EstObjet || doc.Count != 2 || !doc.Contient("schema") || !doc.Contient("tombstones"))
            {
                throw new FormatException("enveloppe");
            }
            if (doc["schema"].Sorte != FabJsonSorte.Chaine || doc["schema"].Chaine != Schema)
            {
                throw new FormatException("schema");
            }
            FabJsonValeur entrees = doc["tombstones"];
            if (!entrees.EstTableau)
            {
                throw new FormatException("tombstones");
            }
            var resultat = new List<PierreTombale>(entrees.Count);
            var vues = new HashSet<string>(StringComparer.Ordinal);
            // Each failure below throws, so one bad entry rejects the whole batch. No tombstone
            // from it is acted on, and an empty tombstones array yields an empty list.
            foreach (FabJsonValeur entree in entrees.Elements)
            {
                // Exactly five members: kind, id, state and reason as strings, plus since. Since
                // all five are required, there is no room for an extra key.
                if (!entree.EstObjet || entree.Count != 5)
                {
                    throw new FormatException("entree");
                }
                var pierre = new PierreTombale
                {
                    Sorte = ChaineExacte(entree, "kind"),
                    Id = ChaineExacte(entree, "id"),
                    Etat = ChaineExacte(entree, "state"),
                    Raison = ChaineExacte(entree, "reason"),
                };
                if (!entree.Contient("since"))
                {
                    throw new FormatException("since");
                }
                FabJsonValeur since = entree["since"];
                // since may be JSON null, or a UTC instant string to the second. Any other type or
                // format is refused.
                if (since.EstNul)
                {
                    pierre.Depuis = null;
                }
                else if (since.Sorte == FabJsonSorte.Chaine && Instant.IsMatch(since.Chaine))
                {
                    pierre.Depuis = since.Chaine;
                }
                else
                {
                    throw new FormatException("since");
                }
                // The identity must follow the same kind/id pattern that Identite applies to local
                // files.
                bool identiteOk = (pierre.Sorte == "creature" && IdCreature.IsMatch(pierre.Id))
                    || (pierre.Sorte == "cosmetic" && IdPiece.IsMatch(pierre.Id));
                // Only two state/reason pairs are accepted: deleted with content_policy, and
                // retired with content_retired.
                bool raisonOk = (pierre.Etat == "deleted" && pierre.Raison == "content_policy")
                    || (pierre.Etat == "retired" && pierre.Raison == "content_retired");
                if (!identiteOk || !raisonOk)
                {
                    throw new FormatException("hors-contrat");
                }
                // A tombstone for an identity not sent in this batch is refused, so the server can
                // only act on creations the device presented.
                if (presentees == null || !presentees.Contains(pierre.Cle))
                {
                    throw new FormatException("non-presentee");
                }
                // A repeated kind:id within one response rejects the batch.
                if (!vues.Add(pierre.Cle))
                {
                    throw new FormatException("doublon");
                }
                resultat.Add(pierre);
            }
            return resultat;
        }

        /// <summary>
        /// Reads a required string member. If the member is missing or is not a string, it throws a
        /// FormatException whose message is the key name.
        /// </summary>
        private static string ChaineExacte(FabJsonValeur objet, string cle)
        {
            if (!objet.Contient(cle) || objet[cle].Sorte != FabJsonSorte.Chaine)
            {
                throw new FormatException(cle);
            }
            return objet[cle].Chaine;
        }

        /// <summary>Efface les objets que seul ce dérivé retient encore, puis ses index.</summary>
        public static Bilan Effacer(CreationDerivativesMagasin magasin, string sorte, string id, string raison)
        {
            // No authorization callback, so deletions proceed unconditionally.
            return Effacer(magasin, sorte, id, raison, null);
        }

        /// <summary>Efface avec une autorisation rejouée avant chaque suppression effective.</summary>
        public static Bilan Effacer(
            CreationDerivativesMagasin magasin,
            string sorte,
            string id,
            string raison,
            Func<bool> autorise)
        {
            // First pass gathers the target's index files and fabs, and every fab referenced by
            // any other creation. Only fabs held by the target alone are erased. Example: target X
            // references F1 and F2, while Y's descriptor also lists F2; only F1's object is
            // deleted.
            var bilan = new Bilan();
            var retires = new List<string>();
            var fabsRetires = new HashSet<string>(StringComparer.Ordinal);
            var fabsGardes = new HashSet<string>(StringComparer.Ordinal);
            foreach (string racine in new[] { Path.Combine(magasin.Racine, "installed"), Path.Combine(magasin.Racine, "projections") })
            {
                foreach (string fichier in FichiersJson(racine, 2))
                {
                    FabJsonValeur doc = LirePetit(fichier, 4096);
                    string docSorte, docId;
                    // Unreadable, oversized or off-pattern files are ignored entirely, so their
                    // fabs are not counted as kept.
                    if (doc == null || !Identite(doc, out docSorte, out docId))
                    {
                        continue;
                    }
                    string fab = ChaineOuNul(doc, "fab_sha256");
                    if (docSorte == sorte && docId == id)
                    {
                        retires.Add(fichier);
                        if (fab != null) { fabsRetires.Add(fab); }
                    }
                    else if (fab != null)
                    {
                        fabsGardes.Add(fab);
                    }
                }
            }
            foreach (string fichier in FichiersJson(Path.Combine(magasin.Racine, "descriptors"), 1))
            {
                FabJsonValeur doc = LirePetit(fichier, 65536);
                string docSorte, docId;
                if (doc == null || !Identite(doc, out docSorte, out docId))
                {
                    continue;
                }
                var fabs = FabsDuDescripteur(doc);
                if (docSorte == sorte && docId == id)
                {
                    retires.Add(fichier);
                    fabsRetires.UnionWith(fabs);
                }
                else
                {
                    fabsGardes.UnionWith(fabs);
                }
            }
            foreach (string fab in fabsRetires)
            {
                // Skips malformed hashes before building an object path, and skips fabs still
                // shared with another creation.
                if (!CreationDerivativesPolitique.EstUnSha256(fab) || fabsGardes.Contains(fab))
                {
                    continue;
                }
                string objet = magasin.CheminDeLObjet(fab);
                if (!File.Exists(objet))
                {
                    continue;
                }
                // Authorization is re-evaluated right before each real deletion. A match starting
                // or an epoch bump mid-run stops it with MotifCaduque, and the counts keep what
                // was already deleted.
                if (autorise != null && !autorise())
                {
                    bilan.Motif = MotifCaduque;
                    return bilan;
                }
                // A file that cannot be deleted marks the result but does not stop the loop, so
                // other objects are still attempted.
                if (!Supprimer(objet))
                {
                    bilan.Motif = "objet-ouvert";
                }
                else
                {
                    bilan.Objets++;
                    // Static field on the store holding the reason of the most recent object
                    // deletion.
                    CreationDerivativesMagasin.DerniereRaisonDEffacement = raison;
                    // Logs the first 12 characters of the hash.
                    Debug.Log("[BBBUI2] UI2_CREATION_DERIVE_OBJET_EFFACE fab=" + fab.Substring(0, 12)
                        + " raison=" + raison + " creation=" + sorte + ":" + id);
                }
            }
            // Objects come before indexes. If an object could not be removed, the index files
            // stay, so the creation is still found and presented on a later cycle.
            if (bilan.Motif != null)
            {
                return bilan;
            }
            foreach (string fichier in retires)
            {
                if (!File.Exists(fichier))
                {
                    continue;
                }
                if (autorise != null && !autorise())
                {
                    bilan.Motif = MotifCaduque;
                    return bilan;
                }
                // An index that cannot be deleted sets the motif but the loop goes on, leaving
                // Complet false.
                if (!Supprimer(fichier))
                {
                    bilan.Motif = "index-ouvert";
                    continue;
                }
                // Classifies by path. A file whose parent folder is "descriptors" is a descriptor.
                // Otherwise, a file whose grandparent is "installed" is a marker, and anything
                // else is a projection.
                string racineDInstallation = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(fichier)) ?? String.Empty);
                if (Path.GetFileName(Path.GetDirectoryName(fichier) ?? String.Empty) == "descriptors")
                {
                    bilan.Descripteurs++;
                }
                else if (racineDInstallation == "installed")
                {
                    bilan.Marqueurs++;
                }
                else
                {
                    bilan.Projections++;
                }
            }
            bilan.Complet = bilan.Motif == null;
            return bilan;
        }

        /// <summary>
        /// Motif shared by Effacer and Appliquer to recognize a withdrawn authorization.
        /// </summary>
        public const string MotifCaduque = "autorisation-caduque";
        /// <summary>
        /// Authorization epoch. It is only read or incremented through Interlocked, and it is
        /// captured once per Verifier run.
        /// </summary>
        private static long epoqueDAutorisation;

        /// <summary>
        /// Called on the worker thread before each deletion. It refuses during a match and after
        /// any RendreCaduque since the epoch was captured.
        /// </summary>
        private static bool AutoriseAEffacer(long epoque)
        {
            return !PartieEnCours && !Caduque(epoque);
        }

        private static bool Caduque(long epoque)
        {
            return Interlocked.Read(ref epoqueDAutorisation) != epoque;
        }

        /// <summary>La vérification complète : lecture du magasin hors du thread principal, requêtes par lot,
        /// confirmations, puis effacements hors partie ; l'issue est rendue une seule fois.</summary>
        public static IEnumerator Verifier(IContexteDesDerives ctx, CreationDerivativesMagasin magasin, Action<Issue> fini)
        {
            var issue = new Issue();
            // The epoch is captured before reading the store, so a RendreCaduque at any later
            // point voids this run's deletions.
            long epoque = Interlocked.Read(ref epoqueDAutorisation);
            Task<List<Detention>> lecture = Task.Run(delegate { return CreationsDetenues(magasin); });
            // Polls the task once per frame so the store scan does not block the caller's thread.
            while (!lecture.IsCompleted)
            {
                yield return null;
            }
            // A faulted or cancelled scan ends the run with nothing sent and nothing erased.
            if (lecture.Status != TaskStatus.RanToCompletion)
            {
                issue.Motif = "magasin-illisible";
                Rendre(fini, issue);
                yield break;
            }
            List<Detention> detenues = lecture.Result;
            var identites = new HashSet<string>(StringComparer.Ordinal);
            foreach (Detention detention in detenues)
            {
                identites.Add(detention.Cle);
            }
            issue.Presentees = identites.Count;
            var confirmees = new List<PierreTombale>();
            bool complet = true;
            foreach (List<Detention> lot in Lots(detenues))
            {
                // The keys presented in this batch. LireLaReponse refuses tombstones outside this
                // set.
                var presentees = new HashSet<string>(StringComparer.Ordinal);
                foreach (Detention detention in lot)
                {
                    presentees.Add(detention.Cle);
                }
                Reponse reponse = null;
                // Envoyer always invokes its callback before finishing, so reponse is set after
                // this yield.
                yield return Envoyer(ctx, Requete(lot), delegate (Reponse r) { reponse = r; });
                // A non-200 status or a transport failure stops further batches. Tombstones
                // confirmed by earlier batches are still applied below.
                if (reponse.Statut != 200)
                {
                    issue.Motif = reponse.Motif ?? ("http-" + reponse.Statut.ToString(CultureInfo.InvariantCulture));
                    complet = false;
                    break;
                }
                List<PierreTombale> tombales;
                try { tombales = LireLaReponse(reponse.Corps, presentees); }
                catch (FormatException exception)
                {
                    issue.Motif = "reponse-illisible:" + exception.Message;
                    complet = false;
                    break;
                }
                var confirmeesDuLot = new HashSet<string>(StringComparer.Ordinal);
                foreach (PierreTombale pierre in tombales)
                {
                    confirmeesDuLot.Add(pierre.Cle);
                    confirmees.Add(pierre);
                }
                // Une création présentée sans pierre tombale dans la réponse n'est plus en attente.
                lock (enAttente)
                {
                    foreach (PierreTombale pierre in tombales)
                    {
                        enAttente[pierre.Cle] = pierre;
                    }
                    foreach (string presentee in presentees)
                    {
                        if (!confirmeesDuLot.Contains(presentee))
                        {
                            enAttente.Remove(presentee);
                        }
                    }
                }
            }
            // Only a full run knows every held identity, so stale pending entries are pruned only
            // then.
            if (complet)
            {
                // Une détention disparue du magasin rend sa déclaration locale sans objet.
                lock (enAttente)
                {
                    var disparues = new List<string>();
                    foreach (string cle in enAttente.Keys)
                    {
                        if (!identites.Contains(cle))
                        {
                            disparues.Add(cle);
                        }
                    }
                    foreach (string cle in disparues)
                    {
                        enAttente.Remove(cle);
                    }
                }
            }
            issue.Complet = complet;
            issue.PierresTombales = confirmees.Count;
            int effacees = 0;
            // Runs even after a partial run, acting only on confirmations already gathered.
            yield return Appliquer(magasin, confirmees, epoque, delegate (int n) { effacees = n; });
            issue.Effacees = effacees;
            issue.EnAttente = EnAttente;
            Rendre(fini, issue);
        }

        /// <summary>
        /// Erases confirmed creations on a worker task and reports how many finished completely.
        /// Returns 0 without work when there is nothing confirmed, a match is in progress, or the
        /// epoch has moved.
        /// </summary>
        private static IEnumerator Appliquer(
            CreationDerivativesMagasin magasin,
            List<PierreTombale> confirmees,
            long epoque,
            Action<int> fini)
        {
            if (confirmees.Count == 0 || PartieEnCours || Caduque(epoque))
            {
                fini(0);
                yield break;
            }
            Task<List<KeyValuePair<PierreTombale, Bilan>>> travail = Task.Run(delegate
            {
                var resultats = new List<KeyValuePair<PierreTombale, Bilan>>(confirmees.Count);
                foreach (PierreTombale pierre in confirmees)
                {
                    Bilan bilan;
                    try
                    {
                        // The reason passed down becomes, for example, "pierre-tombale:deleted",
                        // and is stored as the last erase reason.
                        bilan = Effacer(
                            magasin,
                            pierre.Sorte,
                            pierre.Id,
                            RaisonDuMenage + pierre.Etat,
                            delegate { return AutoriseAEffacer(epoque); });
                    }
                    catch (Exception exception)
                    {
                        // An exception for one creation is recorded as its result and the loop
                        // moves on to the next tombstone.
                        bilan = new Bilan { Motif = "exception:" + exception.GetType().Name };
                    }
                    resultats.Add(new KeyValuePair<PierreTombale, Bilan>(pierre, bilan));
                    // Once authorization is withdrawn, the remaining tombstones are not attempted;
                    // they stay pending for a later cycle.
                    if (bilan.Motif == MotifCaduque)
                    {
                        break;
                    }
                }
                return resultats;
            });
            while (!travail.IsCompleted)
            {
                yield return null;
            }
            int effacees = 0;
            // If the task did not complete normally, nothing is counted and the pending map is
            // untouched.
            if (travail.Status == TaskStatus.RanToCompletion)
            {
                foreach (KeyValuePair<PierreTombale, Bilan> resultat in travail.Result)
                {
                    Bilan bilan = resultat.Value;
                    // Only a complete erase clears the pending entry. A partial one stays pending,
                    // which makes Declencheur schedule another attempt.
                    if (bilan.Complet)
                    {
                        lock (enAttente)
                        {
                            enAttente.Remove(resultat.Key.Cle);
                        }
                        effacees++;
                    }
                    Debug.Log("[BBBUI2] " + Tag
                        + " creation=" + resultat.Key.Sorte + ":" + resultat.Key.Id
                        + " etat=" + resultat.Key.Etat
                        + " depuis=" + (resultat.Key.Depuis ?? "-")
                        + " objets=" + bilan.Objets + " marqueurs=" + bilan.Marqueurs
                        + " projections=" + bilan.Projections + " descripteurs=" + bilan.Descripteurs
                        + " consequence=" + (bilan.Complet ? "paquet-parti" : "en-attente:" + bilan.Motif));
                }
            }
            fini(effacees);
        }

        /// <summary>
        /// Logs the summary, adding motif details only when a motif is set, then invokes the
        /// callback if one was given.
        /// </summary>
        private static void Rendre(Action<Issue> fini, Issue issue)
        {
            Debug.Log("[BBBUI2] UI2_CREATION_DERIVE_MENAGE_VERIFICATION presentees=" + issue.Presentees
                + " pierres_tombales=" + issue.PierresTombales + " effacees=" + issue.Effacees
                + " en_attente=" + issue.EnAttente + " complet=" + (issue.Complet ? 1 : 0)
                + (issue.Motif != null ? " motif=" + issue.Motif + " consequence=rien-d-efface-pour-ce-lot" : String.Empty));
            if (fini != null)
            {
                fini(issue);
            }
        }

        /// <remarks>Un refus 401 provoque au plus une rotation du jeton
        /// (<see cref="IContexteDesDerives.Rafraichir"/>), suivie d'un seul nouvel envoi.</remarks>
        private static IEnumerator Envoyer(IContexteDesDerives ctx, byte[] corps, Action<Reponse> fini)
        {
            // An unresolvable route yields a result with Statut 0 and only the resolver's motif.
            var resultat = new Reponse();
            string url, motif;
            if (!UI2BackendClient.TryResoudreLaRouteDuPaquet(ctx.BaseUrl, Route, out url, out motif))
            {
                resultat.Motif = motif;
                fini(resultat);
                yield break;
            }
            bool rotationFaite = false;
            while (true)
            {
                // The token is read fresh on each attempt, so a rotated token is used after a
                // refresh.
                string jeton = ctx.Jeton;
                resultat = new Reponse();
                using (var requete = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
                {
                    // Redirects are not followed.
                    requete.redirectLimit = 0;
                    requete.timeout = DelaiSecondes;
                    requete.uploadHandler = new UploadHandlerRaw(corps)
                    {
                        contentType = "application/json",
                    };
                    // The bounded receiver enforces the response size cap while data arrives.
                    var reception = new SolvedexReceptionMemoireBornee(OctetsMaximauxDeLaReponse);
                    requete.downloadHandler = reception;
                    requete.SetRequestHeader("Content-Type", "application/json");
                    if (!String.IsNullOrEmpty(jeton))
                    {
                        requete.SetRequestHeader("Authorization", "Bearer " + jeton);
                    }
                    ctx.PoserLesEnTetes(requete, Route);
                    yield return requete.SendWebRequest();
                    // An oversized body, a connection or data-processing error, or a missing
                    // status code leaves Statut at 0. Verifier then reports this motif instead of
                    // an HTTP code.
                    if (reception.Depassee)
                    {
                        resultat.Motif = "reponse-trop-grosse";
                    }
                    else if (requete.result == UnityWebRequest.Result.ConnectionError
                        || requete.result == UnityWebRequest.Result.DataProcessingError
                        || requete.responseCode <= 0)
                    {
                        resultat.Motif = "transport:" + (requete.error ?? "-");
                    }
                    else
                    {
                        // Any HTTP status, including 4xx and 5xx, is returned with its body.
                        // Verifier only accepts 200.
                        resultat.Statut = requete.responseCode;
                        resultat.Corps = reception.Corps() ?? new byte[0];
                    }
                }
                // A 401 triggers at most one refresh. If the refresh fails, or the retried request
                // is also refused, the 401 result is returned and Verifier reports "http-401".
                if (resultat.Statut == 401 && !rotationFaite)
                {
                    rotationFaite = true;
                    bool tourne = false;
                    yield return ctx.Rafraichir(jeton, Route, delegate (bool ok) { tourne = ok; });
                    if (tourne)
                    {
                        continue;
                    }
                }
                break;
            }
            fini(resultat);
        }

        /// <summary>
        /// With depth 1 or less, lists JSON files directly in racine. Otherwise it lists them only
        /// in racine's immediate subfolders, not in racine itself nor deeper. A missing root yields
        /// an empty list.
        /// </summary>
        private static IEnumerable<string> FichiersJson(string racine, int profondeur)
        {
            var resultat = new List<string>();
            try
            {
                if (!Directory.Exists(racine))
                {
                    return resultat;
                }
                if (profondeur <= 1)
                {
                    resultat.AddRange(Directory.GetFiles(racine, "*.json"));
                }
                else
                {
                    foreach (string dossier in Directory.GetDirectories(racine))
                    {
                        resultat.AddRange(Directory.GetFiles(dossier, "*.json"));
                    }
                }
            }
            catch (Exception)
            {
                // Un dossier illisible ne doit pas geler le ménage.
            }
            // Ordinal sort gives a deterministic scan order whatever the file system returns.
            resultat.Sort(StringComparer.Ordinal);
            return resultat;
        }

        /// <summary>
        /// Returns null for missing, empty, oversized, unparsable or non-object files, so callers
        /// only need a null check.
        /// </summary>
        private static FabJsonValeur LirePetit(string fichier, long plafond)
        {
            try
            {
                var info = new FileInfo(fichier);
                if (!info.Exists || info.Length == 0 || info.Length > plafond)
                {
                    return null;
                }
                FabJsonValeur doc = FabJson.AnalyserDocument(File.ReadAllBytes(fichier));
                return doc.EstObjet ? doc : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the key is absent or not a string.
        /// </summary>
        private static string ChaineOuNul(FabJsonValeur doc, string cle)
        {
            if (!doc.Contient(cle) || doc[cle].Sorte != FabJsonSorte.Chaine)
            {
                return null;
            }
            return doc[cle].Chaine;
        }

        /// <summary>
        /// Collects variants[].fab.sha256 strings, skipping any variant whose shape differs.
        /// Validity of the hash is checked by the callers.
        /// </summary>
        private static List<string> FabsDuDescripteur(FabJsonValeur doc)
        {
            var fabs = new List<string>();
            if (doc.Contient("variants") && doc["variants"].EstTableau)
            {
                foreach (FabJsonValeur variante in doc["variants"].Elements)
                {
                    if (variante.EstObjet && variante.Contient("fab") && variante["fab"].EstObjet
                        && variante["fab"].Contient("sha256") && variante["fab"]["sha256"].Sorte == FabJsonSorte.Chaine)
                    {
                        fabs.Add(variante["fab"]["sha256"].Chaine);
                    }
                }
            }
            return fabs;
        }

        /// <summary>
        /// Requires string kind and id matching the creature or cosmetic id pattern. Files failing
        /// this are ignored by the scan and by Effacer.
        /// </summary>
        private static bool Identite(FabJsonValeur doc, out string sorte, out string id)
        {
            sorte = id = null;
            if (!doc.Contient("kind") || !doc.Contient("id")
                || doc["kind"].Sorte != FabJsonSorte.Chaine || doc["id"].Sorte != FabJsonSorte.Chaine)
            {
                return false;
            }
            sorte = doc["kind"].Chaine;
            id = doc["id"].Chaine;
            return (sorte == "creature" && IdCreature.IsMatch(id))
                || (sorte == "cosmetic" && IdPiece.IsMatch(id));
        }

        /// <summary>
        /// Returns true when the file is absent afterwards, including when it was already gone, and
        /// false when deletion failed.
        /// </summary>
        private static bool Supprimer(string fichier)
        {
            try
            {
                if (File.Exists(fichier))
                {
                    File.Delete(fichier);
                }
            }
            catch (Exception)
            {
                // Un fichier tenu ouvert reste en place.
            }
            return !File.Exists(fichier);
        }

        /// <summary>Déclencheur des vérifications, coalescées par génération de retraits et reprises au plus
        /// <see cref="Essais"/> fois.</summary>
        public sealed class Declencheur
        {
            /// <summary>
            /// A successful check is considered stale after 600 seconds, prompting a new one.
            /// </summary>
            public const double FraicheurSecondes = 600.0;
            public const int Essais = 6;

            /// <summary>
            /// Delay between retry attempts within one Routine.
            /// </summary>
            public double SecondesEntreLesEssais = 10.0;
            /// <summary>
            /// Polling interval while waiting for a match to end before verifying.
            /// </summary>
            public double SecondesDeGuetDeLaPartie = 2.0;
            /// <summary>
            /// Replaceable clock. It is read for freshness and waits, and defaults to real time
            /// since startup.
            /// </summary>
            public Func<double> Horloge = delegate { return Time.realtimeSinceStartupAsDouble; };

            private bool enCours;
            private bool verifie;
            private long generationVerifiee;
            private long generationEnCours;
            private double verifieA;

            public bool EnCours { get { return enCours; } }
            public bool SignalVerifie { get { return verifie; } }

            /// <summary>
            /// Returns why a check is due, or null. The checks run in priority order: a running
            /// check, never verified, a changed removal generation, pending erases, then staleness.
            /// </summary>
            public string Raison(long generationDesRetraits)
            {
                if (enCours)
                {
                    return null;
                }
                if (!verifie)
                {
                    return "premiere";
                }
                if (generationDesRetraits != generationVerifiee)
                {
                    return "retraits";
                }
                if (EnAttente > 0)
                {
                    return "menage-inacheve";
                }
                if (Horloge() - verifieA >= FraicheurSecondes)
                {
                    return "fraicheur";
                }
                return null;
            }

            /// <remarks>Un signal survenu pendant une vérification la rend caduque ; sa génération sera
            /// vérifiée à une occasion suivante.</remarks>
            public IEnumerator Occasion(string source, long generationDesRetraits, IContexteDesDerives ctx, CreationDerivativesMagasin magasin)
            {
                // A new generation during a running check voids that run's deletions and records
                // the generation for the next attempt. Nothing new is returned to run.
                if (enCours && generationDesRetraits != generationEnCours)
                {
                    generationEnCours = generationDesRetraits;
                    RendreCaduque("retraits:" + generationDesRetraits + " source=" + source);
                    return null;
                }
                string raison = Raison(generationDesRetraits);
                if (raison == null)
                {
                    // Null means nothing is to be run. Otherwise the caller runs the returned
                    // enumerator.
                    return null;
                }
                enCours = true;
                generationEnCours = generationDesRetraits;
                Debug.Log("[BBBUI2] UI2_CREATION_DERIVE_MENAGE_DEMANDE source=" + source
                    + " raison=" + raison + " generation_des_retraits=" + generationDesRetraits
                    + " en_attente=" + EnAttente);
                return Routine(ctx, magasin);
            }

            private IEnumerator Routine(IContexteDesDerives ctx, CreationDerivativesMagasin magasin)
            {
                try
                {
                    // Up to Essais attempts. It stops early on an incomplete check, or once
                    // nothing is pending.
                    for (int essai = 0; essai < Essais; essai++)
                    {
                        if (essai > 0)
                        {
                            yield return Attendre(SecondesEntreLesEssais);
                        }
                        while (PartieEnCours)
                        {
                            yield return Attendre(SecondesDeGuetDeLaPartie);
                        }
                        // Captured before verifying. If the generation changes mid-run, the older
                        // value is stored, so Raison still reports "retraits" afterwards.
                        long generation = generationEnCours;
                        Issue issue = null;
                        yield return Verifier(ctx, magasin, delegate (Issue x) { issue = x; });
                        if (issue == null || !issue.Complet)
                        {
                            break;
                        }
                        // Marks verified after a complete check even if some erases failed; the
                        // pending count drives the next attempt.
                        verifie = true;
                        generationVerifiee = generation;
                        verifieA = Horloge();
                        if (EnAttente == 0)
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    // Clears the running flag even when the enumerator is stopped early or throws.
                    enCours = false;
                }
            }

            /// <summary>
            /// A do-while, so even a zero delay yields at least one frame.
            /// </summary>
            private IEnumerator Attendre(double secondes)
            {
                double fin = Horloge() + secondes;
                do
                {
                    yield return null;
                }
                while (Horloge() < fin);
            }
        }

        /// <summary>
        /// Creature ids are "chr_" followed by exactly 32 lowercase hex digits.
        /// </summary>
        private static readonly Regex IdCreature = new Regex("^chr_[0-9a-f]{32}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Cosmetic ids use the same shape with the "cos_" prefix.
        /// </summary>
        private static readonly Regex IdPiece = new Regex("^cos_[0-9a-f]{32}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// UTC timestamp to the second with a literal Z suffix. No fractional seconds or offsets
        /// are accepted.
        /// </summary>
        private static readonly Regex Instant = new Regex(
            "^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}Z$", RegexOptions.CultureInvariant);
    }
}
