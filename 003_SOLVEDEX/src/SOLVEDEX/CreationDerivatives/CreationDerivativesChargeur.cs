/*
 * Loads a derived body or cosmetic piece from its signed `.fab` and turns it into a Gabarit
 * (template) that owns the Unity objects it built, or into a refused Gabarit that carries a
 * reason. Each public load first takes an admission slot keyed by the descriptor id and holds it
 * until the load ends. Reading, hashing and validation run on the thread pool through LireAsync,
 * unless the Acquis already carries a validated file. The replay then runs inside the main-thread
 * frame budget, with TranchesDuRejeu counting work spans that cross a frame. Failures become
 * refusals that dispose whatever was built, and the opened verdict is always released in a finally
 * block.
 */
#nullable disable
// Métier : chargement d'un corps ou d'une pièce dérivés depuis leur `.fab` signé.
// Ni l'API ni les décors ne connaissent `.fab` : ils reçoivent un Gabarit.
//
// Lecture, SHA-256 et validation : hors fil (ou reprise du fichier déjà lu).
// Rejeu : dans le budget du fil Hermès. Si le `.fab` n'est plus sain, le
// Gabarit le dit et AUCUNE fabrique ne se charge.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using SOLVEDEX.Assemblage.Fab2;
using Unity.Profiling;
using UnityEngine;
using GLTFast;
using Refonte.Hermes;

namespace SOLVEDEX.CreationDerivatives
{
    public static class CreationDerivativesChargeur
    {
        public const string Tag = "CHR_FAB2";

        /// <summary>
        /// Timings of the last successful body load only; each success replaces the whole object,
        /// and piece loads and refusals leave it untouched.
        /// </summary>
        public static Mesures DernieresMesures { get; private set; }

        /// <summary>
        /// Process-wide count of replay work spans that closed on a later frame than they opened,
        /// for both bodies and pieces; this class only ever increments it.
        /// </summary>
        public static int TranchesEnjambantUneImage { get; private set; }

        /// <summary>
        /// Reads the store, contracts and size cap on the calling thread, then runs the read, hash
        /// and validation on the thread pool, so none of that blocking work runs on the main
        /// thread.
        /// </summary>
        public static Task<CreationDerivativesMagasin.Verdict> LireAsync(CreationDerivativesChargeur.Acquis a)
        {
            var m = CreationDerivativesLecteur.Magasin;
            var d = CreationDerivativesLecteur.Contrats;
            long plafond = CreationDerivativesPolitique.PlafondDuFab;
            return Task.Run(() => m.Charger(a.Descripteur, a.Variante, d, plafond));
        }

        public static async Task<HermesRuntimeCharacterFactory.Gabarit> ChargerUnCorpsAsync(
            CreationDerivativesChargeur.Acquis a, Transform porteur, IDeferAgent agent,
            Action<float> progression = null, Action<string> etape = null,
            CreationDerivativesAdmission.Priorite priorite = CreationDerivativesAdmission.Priorite.Affichee)
        {
            // Reported before the admission wait, so a caller can show that the load is queued
            // rather than replaying.
            etape?.Invoke("admission");
            // The admission scope stays held across the whole prioritised replay and is released
            // only when the core task has finished, whether it succeeded or was refused.
            using (await CreationDerivativesAdmission.Entrer(Cle(a), priorite))
                return await HermesPrioriteDeRejeu.Executer<HermesRuntimeCharacterFactory.Gabarit>(
                    () => CreationDerivativesChargeur.ChargerUnCorpsCoreAsync(a, porteur, agent, progression, etape));
        }

        private static async Task<HermesRuntimeCharacterFactory.Gabarit> ChargerUnCorpsCoreAsync(
            CreationDerivativesChargeur.Acquis a, Transform porteur, IDeferAgent agent,
            Action<float> progression, Action<string> etape)
        {
            // The Gabarit is created up front so every refusal path has an object to mark, log
            // under its slug and dispose.
            var g = new HermesRuntimeCharacterFactory.Gabarit { Recharge = true };
            var mesure = new CreationDerivativesChargeur.Mesures();
            // Started inside the core, after admission, so BuildSeconds and TotalMs leave out the
            // time spent queued.
            var totalChrono = Stopwatch.StartNew();
            string cle = a != null && a.Descripteur != null ? a.Descripteur.Id : "(inconnu)";
            g.Slug = cle;
            // Captured at entry so that later checks can tell "no porteur was given" apart from
            // "the porteur was given and has since been destroyed", which Unity's overloaded null
            // comparison reports as null.
            bool porteurFourni = porteur != null;
            SOLVEDEX.Assemblage.Fab2.FabRejeu.Resultat sain = null;
            CreationDerivativesMagasin.Verdict verdictOuvert = null;
            try
            {
                // Only body descriptors are accepted here; the piece path applies the opposite
                // EstUnCorps test.
                if (a == null || a.Descripteur == null || a.Variante == null
                    || !a.Descripteur.EstUnCorps)
                    return Refuser(g, "acquis-invalide", null);
                if (porteurFourni && porteur == null)
                    return Refuser(g, "interrompu:porteur-detruit", null,
                        false);

                if (!await CreationDerivativesLecteur.PreparerAsync())
                    return Refuser(g, "lecteur-indisponible:"
                        + CreationDerivativesLecteur.Raison, null);

                FabFichierLu fichier = a.FichierValide;
                // Clearing it means a retry with the same Acquis falls back to a fresh LireAsync
                // instead of reusing a file that an earlier attempt may have consumed.
                a.FichierValide = null;  // repris une seule fois
                etape?.Invoke("lecture");
                var tLecture = Stopwatch.StartNew();
                if (fichier == null)
                {
                    // When the file is read here, its SHA and validation timings are recorded;
                    // with a reused file they stay at zero and FichierRepris is set instead.
                    var verdict = await CreationDerivativesChargeur.LireAsync(a);
                    mesure.ShaMs = verdict.ShaMs;
                    mesure.ValidationMs = verdict.ValidationMs;
                    if (!verdict.Ok)
                        return Refuser(g, "lecture:" + verdict.Code + ":" + verdict.Garde, null);
                    fichier = verdict.Fichier;
                    // Kept so the finally block can release it; it stays null when the file came
                    // from the Acquis.
                    verdictOuvert = verdict;   // libéré en sortie
                }
                else
                    mesure.FichierRepris = true;
                mesure.LectureMs = tLecture.Elapsed.TotalMilliseconds;
                // Profile 1 marks a body and profile 2 a piece; any other value is refused before
                // any Unity object exists.
                if (fichier.Entete.Profil != 1)
                    return Refuser(g, "profil-non-corps", null);
                progression?.Invoke(0.10f);

                // Le rejeu attend la porte d'entrée du budget du fil.
                await HermesFrameBudgetDeferAgent.PorteDEntree();
                var tRejeu = Stopwatch.StartNew();
                // One tracker spans the whole replay: it is opened before RejouerAsync and closed
                // in finally, so a throwing replay still closes its last span.
                var tranches = new CreationDerivativesChargeur.TranchesDuRejeu();
                var options = CreationDerivativesChargeur.Options(
                    agent, porteur, "~ChrRuntime_" + cle, porteurFourni, etape, tranches);
                tranches.Ouvrir();
                try
                {
                    sain = await FabRejeu.RejouerAsync(fichier, CreationDerivativesLecteur.Donneur,
                        CreationDerivativesLecteur.GabaritDuDonneur,
                        CreationDerivativesLecteur.Contrats,
                        CreationDerivativesLecteur.Shaders, options);
                }
                finally { tranches.Fermer(); }
                mesure.RejeuMs = tRejeu.Elapsed.TotalMilliseconds;

                // The profiler sample covers the post-replay assembly, and the using scope ends it
                // on the early refusal as well.
                using (CreationDerivativesChargeur.Marqueurs.Suite.Auto())
                {
                progression?.Invoke(0.9f);
                // A replay whose root is missing or has no Character is refused, and Refuser
                // disposes the result because sain is still set.
                var character = sain.Racine != null ? sain.Racine.GetComponent<Character>() : null;
                if (character == null)
                    return Refuser(g, "character-absent", sain);

                FabBlocCorps corps = fichier.Structure.Corps;
                g.Racine = sain.Porteur;
                g.Character = character;
                // Resolves the body's anchors reference against the replayed result and the donor;
                // if the resolved resource is not a CosmeticAnchors, Anchors ends up null without
                // a refusal.
                g.Anchors = FabRejeu.Ressource(sain, CreationDerivativesLecteur.Donneur,
                    corps.Anchors) as CosmeticAnchors;
                g.HatFitRadius = corps.HatFitRadius;
                // Identité du Character ; pas de nom d'affichage.
                g.CharacterId = fichier.Entete.Id;
                g.DisplayName = null;
                g.PackageHash = fichier.Entete.SourceFactorySha256;
                g.PackageFormatVersion = fichier.Entete.PackageFormatVersion;
                g.SommetsBruts = corps.SommetsBruts;
                g.SommetsSoudes = corps.SommetsSoudes;
                g.Triangles = corps.Triangles;
                g.TextureLargeur = corps.TextureLargeur;
                g.TextureHauteur = corps.TextureHauteur;
                g.OctetsTextures = corps.OctetsTextures;
                g.OctetsMeshes = corps.OctetsMeshes;
                g.OctetsTotal = corps.OctetsTotal;
                // Each texture, material and mesh is handed to the Gabarit, so disposing the
                // Gabarit later destroys them.
                foreach (var t in sain.Textures) g.Posseder(t);
                foreach (var m in sain.Materiaux) g.Posseder(m);
                foreach (var mesh in sain.Maillages) g.Posseder(mesh);
                // Le résultat cède ses objets : le Gabarit les possède désormais.
                sain.Ceder();
                // Nulling sain after cession keeps the catch blocks from disposing a result whose
                // objects now belong to the Gabarit; a later failure still frees them through
                // g.Dispose in Refuser.
                sain = null;

                g.BuildSeconds = totalChrono.Elapsed.TotalSeconds;
                g.Ok = true;
                // Mesure ce que le Gabarit possède désormais.
                g.MesurerCeQueJePossede();
                // Monte la garde du bord sur le porteur achevé dès que sa table arrive.
                CreationGardeDuBordDuClient.MonterQuandElleArrive(g, a);
                // Compte un rejeu réussi.
                CreationDerivativesGarde.NoterUnRejeuFabV2();
                mesure.TotalMs = totalChrono.Elapsed.TotalMilliseconds;
                DernieresMesures = mesure;
                progression?.Invoke(1f);
                // The log shows only a 12-character prefix of the file hash and one-decimal
                // timings.
                UnityEngine.Debug.Log("[BBBUI2] " + Tag
                    + " etat=rejoue sorte=corps id=" + cle
                    + " fab=" + Prefixe(a.Variante.FabSha256)
                    + " ms=" + F(mesure.TotalMs)
                    + " lectureHorsFilMs=" + F(mesure.LectureMs)
                    + " shaMs=" + F(mesure.ShaMs)
                    + " validationMs=" + F(mesure.ValidationMs)
                    + " rejeuMs=" + F(mesure.RejeuMs)
                    + " fichierRepris=" + (mesure.FichierRepris ? 1 : 0)
                    + " octetsPossedes=" + g.OctetsPossedes
                    + " fabrique=aucune");
                return g;
                }
            }
            catch (OperationCanceledException c)
            {
                // Cancellation warns when no porteur was given or the porteur is still alive; if
                // the given porteur was destroyed, the refusal is logged without a warning.
                return Refuser(g, "interrompu:" + c.Message, sain,
                    !porteurFourni || porteur != null);
            }
            catch (FabRefusDeRejeu r)
            {
                return Refuser(g, "rejeu-refuse:" + r.Garde, sain);
            }
            catch (Exception ex)
            {
                // Any other exception after the porteur has been destroyed is treated as an
                // interruption rather than a replay fault, and it is logged without a warning.
                if (porteurFourni && porteur == null)
                    return Refuser(g, "interrompu:porteur-detruit", sain, false);
                return Refuser(g, "rejeu:" + ex.GetType().Name + ":" + ex.Message, sain);
            }
            finally
            {
                // Runs after every return, including refusals, so the verdict is released after
                // the Gabarit has been finalised.
                using (CreationDerivativesChargeur.Marqueurs.Liberation.Auto())
                    CreationDerivativesMagasin.Liberer(verdictOuvert);
            }
        }

        // Granularité d'une pièce : la MÊME chaîne que le corps (lecture + SHA
        // hors fil, rejeu dans le budget du fil), SANS les décors.
        public static async Task<CosmeticPieceGabarit> ChargerUnePieceAsync(
            CreationDerivativesChargeur.Acquis a, Transform porteur, IDeferAgent agent,
            Action<string> etape = null,
            CreationDerivativesAdmission.Priorite priorite = CreationDerivativesAdmission.Priorite.Affichee)
        {
            etape?.Invoke("admission");
            using (await CreationDerivativesAdmission.Entrer(Cle(a), priorite))
                return await HermesPrioriteDeRejeu.Executer<CosmeticPieceGabarit>(
                    () => CreationDerivativesChargeur.ChargerUnePieceCoreAsync(a, porteur, agent, etape));
        }

        /// <summary>
        /// Same sequence as the body core, but without timing records, edge guard or porteur name,
        /// and with an extra check that pieces are not switched off in the reader.
        /// </summary>
        private static async Task<CosmeticPieceGabarit> ChargerUnePieceCoreAsync(
            CreationDerivativesChargeur.Acquis a, Transform porteur, IDeferAgent agent,
            Action<string> etape)
        {
            var g = new CosmeticPieceGabarit();
            var totalChrono = Stopwatch.StartNew();
            bool porteurFourni = porteur != null;
            SOLVEDEX.Assemblage.Fab2.FabRejeu.Resultat sain = null;
            CreationDerivativesMagasin.Verdict verdictOuvert = null;
            string cle = a != null && a.Descripteur != null ? a.Descripteur.Id : "(inconnu)";
            g.PieceId = cle;
            try
            {
                if (a == null || a.Descripteur == null || a.Variante == null
                    || a.Descripteur.EstUnCorps)
                    return RefuserLaPiece(g, "acquis-invalide", null);
                if (porteurFourni && porteur == null)
                    return RefuserLaPiece(g, "interrompu:porteur-detruit", null);

                if (!await CreationDerivativesLecteur.PreparerAsync())
                    return RefuserLaPiece(g, "lecteur-indisponible:"
                        + CreationDerivativesLecteur.Raison, null);
                // A non-null PiecesCoupees refuses every piece and is copied into the reason
                // string.
                if (CreationDerivativesLecteur.PiecesCoupees != null)
                    return RefuserLaPiece(g, "pieces-coupees:"
                        + CreationDerivativesLecteur.PiecesCoupees, null);

                FabFichierLu fichier = a.FichierValide;
                a.FichierValide = null;  // repris une seule fois
                if (fichier == null)
                {
                    var verdict = await CreationDerivativesChargeur.LireAsync(a);
                    if (!verdict.Ok)
                        return RefuserLaPiece(g, "lecture:" + verdict.Code + ":" + verdict.Garde, null);
                    fichier = verdict.Fichier;
                    verdictOuvert = verdict;   // libéré en sortie
                }
                // Besides profile 2, the file must carry a piece block, because the mapping below
                // reads it without further checks.
                if (fichier.Entete.Profil != 2
                    || fichier.Structure.Piece == null)
                    return RefuserLaPiece(g, "profil-non-piece", null);

                await HermesFrameBudgetDeferAgent.PorteDEntree();
                var tranches = new CreationDerivativesChargeur.TranchesDuRejeu();
                var options = CreationDerivativesChargeur.Options(
                    agent, porteur, null, porteurFourni, etape, tranches);
                tranches.Ouvrir();
                try
                {
                    sain = await FabRejeu.RejouerAsync(fichier, CreationDerivativesLecteur.Donneur,
                        CreationDerivativesLecteur.GabaritDuDonneur,
                        CreationDerivativesLecteur.Contrats,
                        CreationDerivativesLecteur.Shaders, options);
                }
                finally { tranches.Fermer(); }

                using (CreationDerivativesChargeur.Marqueurs.Suite.Auto())
                {
                FabBlocPiece piece = fichier.Structure.Piece;
                // Codes map as 1 to "hats", 2 to "glasses", and any other value, such as 0 or 3,
                // to "shoes"; PieceType and Forme follow the same 1/2/other pattern.
                g.Slot = piece.Slot == 1 ? "hats"
                    : piece.Slot == 2 ? "glasses"
                    : "shoes";
                g.PieceType = piece.PieceType == 1
                    ? "hat"
                    : piece.PieceType == 2
                        ? "glasses" : "boots";
                // La forme est un champ du gabarit.
                g.Forme = piece.Forme == 1
                        ? "standard"
                        : piece.Forme == 2
                            ? "monocle"
                            : "sandale";
                g.SceauDuPaquet = fichier.Entete.SourceDistributionSha256;
                // Role 1 fills Piece, role 2 fills PieceGauche, and any other role fills
                // PieceDroite; a repeated role overwrites the earlier node. An exception from the
                // node lookup lands in the generic catch as a "rejeu:" refusal.
                foreach (FabPartie p in piece.Parties)
                {
                    GameObject racine = sain.Noeuds[p.Noeud].gameObject;
                    if (p.Role == 1)
                        g.Piece = racine;
                    else if (p.Role == 2)
                        g.PieceGauche = racine;
                    else
                        g.PieceDroite = racine;
                }

                g.OctetsDesTextures = piece.OctetsTextures;
                g.OctetsDesMeshes = piece.OctetsMeshes;
                g.Triangles = piece.Triangles;
                g.TrianglesDeLaPlusGrossePiece = piece.TrianglesPlusGrossePiece;
                // Built objects go into the piece's destruction list, which its Dispose relies on
                // when the piece is refused or released.
                foreach (var t in sain.Textures) g.aDetruire.Add(t);
                foreach (var m in sain.Materiaux) g.aDetruire.Add(m);
                foreach (var mesh in sain.Maillages) g.aDetruire.Add(mesh);
                // Cession (cf. corps).
                sain.Ceder();
                sain = null;

                g.Ok = true;
                CreationDerivativesGarde.NoterUnRejeuFabV2();
                UnityEngine.Debug.Log("[BBBUI2] " + Tag
                    + " etat=rejoue sorte=piece id=" + cle
                    + " fab=" + Prefixe(a.Variante.FabSha256)
                    + " ms=" + F(totalChrono.Elapsed.TotalMilliseconds)
                    + " fabrique=aucune");
                return g;
                }
            }
            catch (OperationCanceledException c)
            {
                // Unlike the body path, every piece refusal, including a destroyed porteur, is
                // logged as a warning.
                return RefuserLaPiece(g, "interrompu:" + c.Message, sain);
            }
            catch (FabRefusDeRejeu r)
            {
                return RefuserLaPiece(g, "rejeu-refuse:" + r.Garde, sain);
            }
            catch (Exception ex)
            {
                if (porteurFourni && porteur == null)
                    return RefuserLaPiece(g, "interrompu:porteur-detruit", sain);
                return RefuserLaPiece(g, "rejeu:" + ex.GetType().Name + ":" + ex.Message, sain);
            }
            finally
            {
                using (CreationDerivativesChargeur.Marqueurs.Liberation.Auto())
                    CreationDerivativesMagasin.Liberer(verdictOuvert);
            }
        }

        // ---- options de rejeu -----------------------------------------------
        private static FabRejeu.Options Options(IDeferAgent agent, Transform porteur,
            string nom, bool porteurFourni, Action<string> etape,
            CreationDerivativesChargeur.TranchesDuRejeu mesure)
        {
            // Without an agent there are no work slices, so both Point and HorsDuFil are null, and
            // the replay gets no yield point and no off-thread hook from these options.
            var tranches = agent != null ? new HermesWorkSlices(agent, null) : null;
            return new FabRejeu.Options
            {
                Point = agent != null ? new Func<Task>(async () =>
                {
                    // Le rejeu rend la boucle au point d'arrêt de l'agent ; la
                    // tranche en cours est fermée le temps de l'attente.
                    mesure.Fermer();
                    try { await agent.BreakPoint(); }
                    finally { mesure.Ouvrir(); }
                }) : null,
                // Le travail hors du fil passe par les tranches de l'agent ;
                // même fermeture de tranche le temps qu'il dure.
                HorsDuFil = tranches != null ? new Func<string, Action, Task>(async (n, travail) =>
                {
                    mesure.Fermer();
                    // Off-thread work is run through the agent's slices under the name the replay
                    // supplies, with the span closed for the same reason as above.
                    try { await tranches.Calculer(n, travail); }
                    finally { mesure.Ouvrir(); }
                }) : null,
                Parent = porteur,
                NomDuPorteur = nom,
                TexturesNonTeleversablesEnMetadonnees = false,
                // Le rejeu s'abandonne si le porteur fourni a été détruit.
            Abandon = () => porteurFourni && porteur == null ? "porteur-detruit" : null,
                Etape = etape,
            };
        }

        // ---- refus (jamais d'exception) -------------------------------------
        // warning = false quand le porteur est déjà détruit : le refus est
        // journalisé sans avertissement.
        private static HermesRuntimeCharacterFactory.Gabarit Refuser(
            HermesRuntimeCharacterFactory.Gabarit g, string raison,
            SOLVEDEX.Assemblage.Fab2.FabRejeu.Resultat r, bool warning = true)
        {
            // The result is disposed first, then the Gabarit is marked failed with the reason
            // prefixed by the tag, for example "CHR_FAB2:acquis-invalide", and is disposed before
            // being returned, so callers receive an object holding a reason and no live resources.
            using (CreationDerivativesChargeur.Marqueurs.Refus.Auto())
            {
                if (r != null) r.Dispose();
                g.Ok = false;
                g.Raison = CreationDerivativesChargeur.Tag + ":" + raison;
                string detail = "[BBBUI2] " + CreationDerivativesChargeur.Tag
                    + " etat=refuse sorte=corps id=" + (g.Slug ?? "(inconnu)")
                    + " raison=" + raison
                    + " consequence=indisponible-aucune-fabrique";
                // warning selects LogWarning; false sends the same line through Debug.Log.
                if (warning) UnityEngine.Debug.LogWarning(detail);
                else UnityEngine.Debug.Log(detail);
                g.Dispose();
                return g;
            }
        }

        /// <summary>
        /// Same as Refuser, but always logs a warning and tags the line as a piece.
        /// </summary>
        private static CosmeticPieceGabarit RefuserLaPiece(
            CosmeticPieceGabarit g, string raison,
            SOLVEDEX.Assemblage.Fab2.FabRejeu.Resultat r)
        {
            using (CreationDerivativesChargeur.Marqueurs.Refus.Auto())
            {
                if (r != null) r.Dispose();
                g.Ok = false;
                g.Raison = CreationDerivativesChargeur.Tag + ":" + raison;
                UnityEngine.Debug.LogWarning("[BBBUI2] " + CreationDerivativesChargeur.Tag
                    + " etat=refuse sorte=piece id=" + (g.PieceId ?? "(inconnu)")
                    + " raison=" + raison
                    + " consequence=indisponible-aucune-fabrique");
                g.Dispose();
                return g;
            }
        }

        /// <summary>
        /// Admission key: the descriptor id, or null when the Acquis or its descriptor is missing.
        /// </summary>
        private static string Cle(CreationDerivativesChargeur.Acquis a)
        {
            if (a == null || a.Descripteur == null)
                return null;
            return a.Descripteur.Id;
        }

        /// <summary>
        /// Shortens a hash for logs: a 64-character hex string gives its first 12 characters, a
        /// 5-character string is kept whole, and null or empty gives "-".
        /// </summary>
        private static string Prefixe(string sha)
        {
            return sha != null && sha.Length > 0
                ? sha.Substring(0, Math.Min(12, sha.Length)) : "-";
        }

        private static string F(double ms)
        {
            // Invariant culture keeps a dot as the decimal separator whatever the device locale,
            // so 3.14159 gives "3.1" in the logs.
            return ms.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // Ce que le shell tient pour un chargement.
        public sealed class Acquis
        {
            /// <summary>
            /// Must be a body descriptor for ChargerUnCorpsAsync and a non-body descriptor for
            /// ChargerUnePieceAsync.
            /// </summary>
            public CreationDerivativeDescripteur Descripteur;
            public CreationDerivativeDescripteur.Variante Variante;
            public string Objet;
            public string EmpreinteProjetee;
            /// <summary>
            /// An already-validated file; whichever load reads it first takes it and sets the field
            /// back to null.
            /// </summary>
            public FabFichierLu FichierValide;
            public CosmeticGardeDuBord.Table GardeDuBord;
            public Task GardeDuBordEnVol;
        }

        // Mesures d'un chargement corps. SHA et validation ont eu lieu hors fil
        // (CreationDerivativesMagasin) ; LectureMs couvre la lecture ou la reprise.
        public sealed class Mesures
        {
            /// <summary>
            /// All in milliseconds; ShaMs and ValidationMs stay at 0 when the file was reused.
            /// </summary>
            public double LectureMs, ShaMs, ValidationMs, RejeuMs, TotalMs;
            public bool FichierRepris;
        }

        /// <summary>
        /// Profiler markers; Suite wraps post-replay assembly, Liberation the verdict release, and
        /// Refus the refusal handling, each opened through Auto() in a using scope.
        /// </summary>
        public static class Marqueurs
        {
            public static readonly ProfilerMarker Rejeu = new ProfilerMarker("SOLVEDEX.Derives.Rejeu");
            public static readonly ProfilerMarker Suite = new ProfilerMarker("SOLVEDEX.Derives.Suite");
            public static readonly ProfilerMarker Liberation = new ProfilerMarker("SOLVEDEX.Derives.Liberation");
            public static readonly ProfilerMarker Refus = new ProfilerMarker("SOLVEDEX.Derives.Refus");
        }

        // Compte les tranches de rejeu qui enjambent une image, corps et pièces.
        private sealed class TranchesDuRejeu
        {
            /// <summary>
            /// True between Ouvrir and Fermer, so repeated calls to either are ignored.
            /// </summary>
            private bool ouverte;
            /// <summary>
            /// Frame number at which the current span opened.
            /// </summary>
            private int image;

            public void Ouvrir()
            {
                if (ouverte) return;
                // Unity's Time.frameCount, read when the span opens.
                image = Time.frameCount;
                ouverte = true;
            }

            public void Fermer()
            {
                if (!ouverte) return;
                ouverte = false;
                // A span opened on frame 100 and closed on frame 101 adds one to the count;
                // opening and closing on frame 100 adds nothing.
                if (Time.frameCount != image)
                    TranchesEnjambantUneImage++;
            }
        }
    }
}
