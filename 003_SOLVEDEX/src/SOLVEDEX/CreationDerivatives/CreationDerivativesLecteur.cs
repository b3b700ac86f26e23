using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SOLVEDEX.Assemblage.Fab2;
using SOLVEDEX.Online;
using SOLVEDEX.UI2;
using UnityEngine;
using Unity.Profiling;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

using Refonte.Hermes;

namespace SOLVEDEX.CreationDerivatives
{
    /// <summary>
    /// Static reader state for derived creations. PreparerAsync fills every public property once,
    /// and Etat then ends at Pret or Indisponible. The timing fields are diagnostics only and gate
    /// nothing.
    /// </summary>
    public static class CreationDerivativesLecteur
    {
        public const string Tag = "UI2_CREATION_DERIVES_LECTEUR";
        public const string RefusDuControle = "creation_reader_abi_self_check_failed";
        /// <summary>
        /// Jetons utilisés aussi par l’émetteur.
        /// </summary>
        public const string RaisonPiecesCoupees = "gabarit-de-pieces-absent-du-contenu";
        public const double BudgetParImageMs = 2.0;
        public enum Etat
        {
            NonPrepare,
            EnPreparation,
            Pret,
            Indisponible,
        }

        private static Task<bool> preparation;
        private static string racineForcee;
        private static CreationDerivativesMagasin magasin;

        /// <summary>
        /// État courant du lecteur.
        /// </summary>
        public static Etat EtatCourant { get; private set; }

        /// <summary>
        /// Raison de l’indisponibilité, s’il y en a une.
        /// </summary>
        public static string Raison { get; private set; }

        /// <summary>
        /// Contrats journalisés par l’ABI embarqué dans l’application.
        /// </summary>
        public static FabContrats Contrats { get; private set; }

        /// <summary>
        /// ABI lue depuis les témoins embarqués.
        /// </summary>
        public static FabAbi Abi { get; private set; }

        /// <summary>
        /// Relevé du donneur tenu après le contrôle.
        /// </summary>
        public static FabDonneur Donneur { get; private set; }

        /// <summary>
        /// Gabarit runtime du donneur, vérifié par le contrôle.
        /// </summary>
        public static HermesRuntimeDonorTemplate GabaritDuDonneur { get; private set; }

        /// <summary>
        /// Shaders tenus par le build ouvert et comparés pendant le contrôle.
        /// </summary>
        public static List<Shader> Shaders { get; private set; }

        /// <summary>
        /// Gabarit des pièces dérivées trouvé dans le contenu monté. Il reste nul si le contenu
        /// ne l'apporte pas, auquel cas PiecesCoupees dit pourquoi.
        /// </summary>
        public static CreationGabaritDePieces GabaritDePieces { get; private set; }

        /// <summary>
        /// Raison du manque du gabarit des pièces. Nul = les pièces sont servies.
        /// Distincte du refus de l'ABI : celui-ci coupe, le manque des pièces ne fait que l'acter.
        /// </summary>
        public static string PiecesCoupees { get; private set; }

        /// <summary>
        /// Durée du chargement du gabarit des pièces, sans l'attente du contenu, mesurée à part
        /// dans AttenteDuContenuMs.
        /// </summary>
        public static double GabaritMs { get; private set; }

        /// <summary>
        /// Attente du montage du contenu pendant le chargement du gabarit des pièces, exclue
        /// de GabaritMs.
        /// </summary>
        public static double AttenteDuContenuMs { get; private set; }

        /// <summary>
        /// Durée totale de préparation.
        /// </summary>
        public static double PreparationMs { get; private set; }
        public static double ContratsMs { get; private set; }
        public static double DonneurMs { get; private set; }
        public static double PrechargementMs { get; private set; }
        public static double ControleMs { get; private set; }

        /// <summary>
        /// Plus longue tranche entre deux cessions à la boucle. Seule cette mesure dit si le muret
        /// garde la main : la durée globale du contrôle reste inchangée par le découpage.
        /// </summary>
        public static double TrancheMaxMs { get; private set; }

        /// <summary>
        /// Plus longue unité de travail définie par le contrôle.
        /// </summary>
        public static double UniteMaxMs { get; private set; }
        /// <summary>
        /// Quoi de l'unité la plus longue, pour l'attribuer sans rejouer l'essai.
        /// </summary>
        public static string UniteLaPlusLongue { get; private set; }
        public static int Tranches { get; private set; }
        public static int Unites { get; private set; }
        /// <summary>
        /// Temps écoulé hors du fil (Task.Run) à l’intérieur du contrôle.
        /// </summary>
        public static double HorsFilMs { get; private set; }
        /// <summary>
        /// Quoi:ms des unités les plus longues, pour le journal du chemin lent.
        /// </summary>
        public static string UnitesLesPlusLongues { get; private set; }

        /// <summary>
        /// Phase en cours.
        /// </summary>
        public static string PhaseCourante { get; private set; }

        public static bool Pret => EtatCourant == Etat.Pret;

        public static CreationDerivativesMagasin Magasin
        {
            get
            {
                var racine = !string.IsNullOrEmpty(racineForcee)
                             ? racineForcee
                             : CreationDerivativesMagasin.RacineSous(SolvedexRacineDeDonnees.Racine);
                // The store is rebuilt whenever the effective root changes, compared ordinally.
                // Forcing or clearing the root therefore takes effect on the next read.
                if(magasin == null || !string.Equals(magasin.Racine, racine, StringComparison.Ordinal))
                magasin = new CreationDerivativesMagasin(racine);
                return magasin;
            }
        }

        /// <summary>
        /// Prépare le lecteur et fait, hors du fil principal, le ménage des temporaires du
        /// magasin et des caches v1 abandonnés.
        /// </summary>
        public static void PasserEnModeCapable()
        {
            // The preparation is started without being awaited. The cleanup below runs whether or
            // not it succeeds.
            PreparerAsync();
            try
            {
                var m = Magasin;
                var dossierV1 = UI2FabricationsGardees.Racine;
                // The store, the v1 folder and the time are captured on the calling thread, so the
                // background work reads none of this static state.
                var maintenant = DateTime.UtcNow;
                Task.Run(() =>
                {
                    var temporaires = m.PurgerLesTemporaires(maintenant);
                    var abandonnes = CreationDerivativesMagasin.AbandonnerLesCachesV1(dossierV1);
                    return new[] { temporaires, abandonnes };
                }).ContinueWith(t =>
                {
                    // Only a completed purge is logged. A faulted or cancelled purge passes
                    // silently. The continuation runs on the caller's synchronization context.
                    if(t.Status == TaskStatus.RanToCompletion)
                    Debug.Log("[BBBUI2] UI2_CREATION_DERIVES_LECTEUR_MENAGE temporaires=" + t.Result[0]
                              + " fab_v1_abandonnes=" + t.Result[1] + " fil=hors-principal");
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch(Exception e)
            {
                Debug.LogWarning("[BBBUI2] UI2_CREATION_DERIVES_LECTEUR_MENAGE_IMPOSSIBLE raison="
                                 + e.GetType().Name);
            }
        }

        public static Task<bool> PreparerAsync()
        {
            // Every caller shares one preparation task, whichever caller arrives first. A failed
            // run stays cached as false, so nothing retries until ReinitialiserPourLesBancs clears
            // the field.
            if(preparation == null) preparation = PreparerCoreAsync();
            return preparation;
        }

        private static async Task<bool> PreparerCoreAsync()
        {
            EtatCourant = Etat.EnPreparation;
            var mur = Stopwatch.StartNew();
            FabDonneur releve = null;
            try
            {
                PhaseCourante = "abi";
                var sw = Stopwatch.StartNew();
                var actif = await ChargerLActifAsync();
                if(actif == null || actif.abiDonneur == null || actif.abiRegistre == null
                || actif.abiRendu == null || actif.abiManifeste == null)
                return Indisponible("temoins-d-abi-absents");

                var donneur = actif.abiDonneur.bytes;
                var registre = actif.abiRegistre.bytes;
                var rendu = actif.abiRendu.bytes;
                var manifeste = actif.abiManifeste.bytes;
                var shaders = (actif.contratDeRendu ?? new Shader[0])
                              .Where(s => s != null).ToList();
                FabAbi abi = null;
                FabContrats contrats = null;
                PhaseCourante = "contrats";
                // abi and contrats are assigned inside the background lambda and read after the
                // await. A null refusal means both were built and both checks passed.
                var refus = await Task.Run(() =>
                {
                    try
                    {
                        abi = FabAbi.Lire(donneur, registre, rendu, manifeste);
                        contrats = FabContrats.DepuisDocuments(donneur, registre, rendu, manifeste);
                    }
                    catch(Exception e)
                    {
                        return "temoins-illisibles:" + e.GetType().Name;
                    }
                    if(!contrats.AbiCoherente) return "temoins-incoherents";
                    // The seal must equal this embedded constant exactly. On a mismatch only the
                    // first 12 characters of the seal read go into the reason, which keeps the log
                    // line short.
                    if(abi.Sceau != "b668b12f597220d3c4c2978949faf72d3a149a4446e0d6f2120c0b3e73e65587")
                    return "sceau-different-de-la-constante:"
                           + abi.Sceau.Substring(0, 12);
                    // The contracts must name the same seal as the ABI read from the same four
                    // documents. A contract document paired with another ABI is refused here.
                    if(contrats.AbiAttendue != abi.Sceau) return "contrats-d-une-autre-abi";
                    return null;
                });
                ContratsMs = sw.Elapsed.TotalMilliseconds;
                if(refus != null) return Indisponible(refus);

                sw.Restart();
                PhaseCourante = "donneur";
                var echeancesAvant = HermesRuntimeCharacterFactory.GenerationsEnEcheance;
                var gabarit = await AttendreAvecEcheance(
                    HermesRuntimeCharacterFactory.ChargerDonneurAsync(),
                    EcheanceDUneOperationSecondes, "donneur");
                DonneurMs = sw.Elapsed.TotalMilliseconds;
                // A null template is ambiguous. If the factory's count of timed-out generations
                // went up during this wait, the null is reported as a timeout rather than an
                // absent donor.
                if(gabarit == null
                   && HermesRuntimeCharacterFactory.GenerationsEnEcheance > echeancesAvant)
                    return Indisponible("echeance:donneur");
                if(gabarit == null) return Indisponible("donneur-absent");
                try { gabarit.Validate(); }
                catch(Exception e) { return Indisponible("donneur-invalide:" + e.GetType().Name); }

                sw.Restart();
                PhaseCourante = "prechargement";
                var precharges = await PrechargerAsync();
                PrechargementMs = sw.Elapsed.TotalMilliseconds;
                sw.Restart();
                PhaseCourante = "gabarit";
                var gabaritDePieces = await ChargerLeGabaritDePiecesAsync();
                // GabaritMs ne garde pas l'attente du montage : elle est comptée à sa propre place.
                GabaritMs = sw.Elapsed.TotalMilliseconds - AttenteDuContenuMs;
                string piecesCoupees = null;
                // One null shader drops the whole parts template, never just part of it. Only a
                // complete shader set is appended to the shaders compared by the check.
                if(gabaritDePieces == null || gabaritDePieces.shaders == null
                   || gabaritDePieces.shaders.Length == 0
                   || gabaritDePieces.shaders.Any(s => s == null))
                {
                    piecesCoupees = RaisonPiecesCoupees + ":"
                                    + CreationGabaritDePieces.Adresse;
                    gabaritDePieces = null;
                    Debug.LogWarning("[BBBUI2] " + Tag + "_PIECES_COUPEES raison=" + piecesCoupees
                                     + " consequence=corps-servis-pieces-derivees"
                                     + "-refusees-sans-contenu-requis");
                }
                else shaders.AddRange(gabaritDePieces.shaders);

                sw.Restart();
                PhaseCourante = "controle";
                // The last argument tells the check that parts are cut, so it runs without the
                // parts shaders.
                var controle = new FabAbi.ControleDeDemarrage(abi, gabarit, shaders,
                                                              piecesCoupees != null);
                // Releve is captured even when the check throws, so the outer finally can dispose
                // it.
                try { await MenerParTranches(controle, Application.isPlaying); }
                finally { releve = controle.Releve; }
                ControleMs = sw.Elapsed.TotalMilliseconds;
                // Les ressources préchargées tiennent jusqu'ici : leur durée de vie couvre le contrôle.
                GC.KeepAlive(precharges);
                var ecarts = controle.Ecarts;
                // At most four gaps are joined into the reason, which bounds its length.
                if(ecarts.Count > 0)
                return Indisponible("ecarts:" + string.Join(" ; ", ecarts.Take(4)));

                Abi = abi;
                Contrats = contrats;
                Donneur = releve;
                // Clearing the local hands ownership to Donneur, so the outer finally does not
                // dispose it.
                releve = null;
                GabaritDuDonneur = gabarit;
                GabaritDePieces = gabaritDePieces;
                PiecesCoupees = piecesCoupees;
                Shaders = shaders;
                EtatCourant = Etat.Pret;
                Raison = null;
                PhaseCourante = "fin";
                PreparationMs = mur.Elapsed.TotalMilliseconds;
                Debug.Log("[BBBUI2] " + Tag + "_PRET abi=" + Abi.Sceau.Substring(0, 12)
                          + " pieces=" + (piecesCoupees == null ? "servies" : "coupees")
                          + " ms=" + F(PreparationMs)
                          + " contratsHorsFilMs=" + F(ContratsMs)
                          + " donneurMs=" + F(DonneurMs)
                          + " prechargementMs=" + F(PrechargementMs)
                          + " attenteDuContenuMs=" + F(AttenteDuContenuMs)
                          + " gabaritDePiecesMs=" + F(GabaritMs) + " controleMuralMs="
                          + F(ControleMs) + " trancheMaxMs=" + F(TrancheMaxMs)
                          + " uniteMaxMs=" + F(UniteMaxMs)
                          + " unite=" + UniteLaPlusLongue
                          + " tranches=" + Tranches + " unites=" + Unites + " horsFilMs="
                          + F(HorsFilMs)
                          + " plusLongues=" + UnitesLesPlusLongues
                          + " externes=" + Donneur.Externes.Count
                          + " shaders=" + Shaders.Count);
                return true;
            }
            catch(EcheanceDuLecteur e)
            {
                // A deadline hit in any phase ends up here with the phase name it carried.
                return Indisponible("echeance:" + e.Phase);
            }
            catch(Exception e)
            {
                return Indisponible("exception:" + e.GetType().Name + ":" + e.Message);
            }
            finally
            {
                // This disposes the reading only when it was not handed over, which means on every
                // failure path.
                if(releve != null) releve.Dispose();
                // On success PreparationMs is already set. Only the failure paths record it here.
                if(EtatCourant == Etat.Indisponible)
                PreparationMs = mur.Elapsed.TotalMilliseconds;
            }
        }

        public const double EcheanceDUneOperationSecondes = 30.0;

        private sealed class EcheanceDuLecteur : Exception
        {
            public readonly string Phase;
            public EcheanceDuLecteur(string phase) : base("echeance:" + phase)
            => Phase = phase;
        }

        /// <summary>
        /// Attend la tâche image par image sur l'horloge du donneur et lève une échéance
        /// dès que le délai est dépassé.
        /// </summary>
        private static async Task<T> AttendreAvecEcheance<T>(Task<T> t, double secondes,
                                                             string phase) where T : class
        {
            var debut = HermesRuntimeCharacterFactory.HorlogeDuDonneur();
            // The deadline is checked before each frame wait, on the donor's clock. A task that
            // faults rethrows through the final await.
            while(!t.IsCompleted)
            {
                if(HermesRuntimeCharacterFactory.HorlogeDuDonneur() - debut >= secondes)
                throw new EcheanceDuLecteur(phase);
                await HermesRuntimeCharacterFactory.UneImageDuDonneur();
            }
            return await t;
        }

        /// <summary>
        /// The deadline counts from debut, so each waiting loop gets its own 30 s.
        /// </summary>
        private static void ExigerLEcheance(double debut, string phase)
        {
            if(HermesRuntimeCharacterFactory.HorlogeDuDonneur() - debut
               >= EcheanceDUneOperationSecondes)
            throw new EcheanceDuLecteur(phase);
        }

        /// <summary>
        /// Marqueur Profiler de l'unité de travail du contrôle.
        /// </summary>
        public static readonly ProfilerMarker MarqueurDUnite = new ProfilerMarker("SOLVEDEX.Lecteur.Controle");

        /// <summary>
        /// Mène le contrôle unité par unité, cédant sa tranche à la boucle du moteur entre deux
        /// unités.
        /// </summary>
        public static async Task MenerParTranches(FabAbi.ControleDeDemarrage controle, bool parTranches)
        {
            TrancheMaxMs = 0;
            UniteMaxMs = 0;
            UniteLaPlusLongue = null;
            // A slice is already open when the check starts, hence 1. Each Ouvrir adds one more.
            Tranches = 1;
            Unites = 0;
            HorsFilMs = 0;
            UnitesLesPlusLongues = null;
            var plusLongues = new List<KeyValuePair<double, string>>(6);
            var tranche = Stopwatch.StartNew();
            var unite = new Stopwatch();
            var horsFil = new Stopwatch();
            var etapes = controle.Etapes(parTranches).GetEnumerator();
            try
            {
                while(true)
                {
                    unite.Restart();
                    bool suivante;
                    // While the check is comparing, exceptions propagate to the caller. Otherwise
                    // they are recorded as a reading failure and the check stops without
                    // rethrowing.
                    try { suivante = etapes.MoveNext(); }
                    catch(Exception e) when(!controle.EnComparaison)
                    {
                        controle.EchecDuReleve(e);
                        return;
                    }
                    var ms = unite.Elapsed.TotalMilliseconds;
                    // The step that just finished or failed to advance is timed, including the
                    // final "fin" step.
                    PhaseCourante = "controle:" + (suivante ? etapes.Current.Quoi : "fin");
                    if(ms > UniteMaxMs)
                    {
                        UniteMaxMs = ms;
                        UniteLaPlusLongue = suivante ? etapes.Current.Quoi : "fin";
                    }
                    // This keeps the five slowest units in descending order. For example, with
                    // [9,7,5,3,2] a new 4 is inserted and 2 is dropped.
                    if(plusLongues.Count < 5 || ms > plusLongues[plusLongues.Count - 1].Key)
                    {
                        plusLongues.Add(new KeyValuePair<double, string>(
                            ms, suivante ? etapes.Current.Quoi : "fin"));
                        plusLongues.Sort((x, y) => y.Key.CompareTo(x.Key));
                        if(plusLongues.Count > 5) plusLongues.RemoveAt(5);
                    }
                    if(!suivante) break;
                    Unites++;
                    var pas = etapes.Current;
                    if(pas.HorsDuFil != null)
                    {
                        // Hors du fil et compté à part dans HorsFilMs.
                        horsFil.Start();
                        try
                        {
                            // The slice is closed before the off-thread work, so that time counts
                            // in HorsFilMs and never in TrancheMaxMs.
                            if(parTranches)
                            {
                                Clore(tranche);
                                await Task.Run(pas.HorsDuFil);
                                Ouvrir(tranche);
                            }
                            else pas.HorsDuFil();
                        }
                        catch(Exception e) when(!controle.EnComparaison)
                        {
                            controle.EchecDuReleve(e);
                            return;
                        }
                        finally { horsFil.Stop(); }
                    }
                    else if(pas.Fini != null)
                    {
                        // Sans tranches, une seule vérification puis Forcer ; en tranches, l'attente
                        // se fait image par image sous échéance.
                        if(!parTranches)
                        {
                            // Without slices there is no frame to wait for, so an unfinished step
                            // is forced at once.
                            if(!pas.Fini()) pas.Forcer();
                        }
                        else if(!pas.Fini())
                        {
                            Clore(tranche);
                            var debut = HermesRuntimeCharacterFactory.HorlogeDuDonneur();
                            // Each frame of waiting is bounded by the deadline, reported as
                            // "controle:" plus the step name.
                            while(!pas.Fini())
                            {
                                ExigerLEcheance(debut, "controle:" + pas.Quoi);
                                await Awaitable.NextFrameAsync();
                            }
                            Ouvrir(tranche);
                        }
                    }
                    else if(parTranches)
                    {
                        // Une tranche qui a déjà tenu deux millisecondes laisse respirer la boucle du moteur.
                        if(tranche.Elapsed.TotalMilliseconds >= BudgetParImageMs)
                        {
                            Clore(tranche);
                            await Awaitable.NextFrameAsync();
                            Ouvrir(tranche);
                        }
                    }
                }
            }
            finally
            {
                // The slice is closed here and the step enumerator is released on every exit,
                // including early returns and exceptions.
                Clore(tranche);
                etapes.Dispose();
                HorsFilMs = horsFil.Elapsed.TotalMilliseconds;
                UnitesLesPlusLongues = string.Join(",",
                    plusLongues.Select(x => x.Value + "=" + F(x.Key)));
            }
        }

        /// <summary>
        /// Clôt la tranche et retient la plus longue.
        /// </summary>
        private static void Clore(Stopwatch tranche)
        {
            // The IsRunning check makes a second Clore on a stopped slice leave the maximum
            // unchanged.
            if(tranche.IsRunning && tranche.Elapsed.TotalMilliseconds > TrancheMaxMs)
            TrancheMaxMs = tranche.Elapsed.TotalMilliseconds;
            tranche.Stop();
        }

        private static void Ouvrir(Stopwatch tranche)
        {
            Tranches++;
            tranche.Restart();
        }

        /// <summary>
        /// Précharge le matériau d'overlay du visage, ses deux atlas et le lexique de l'atlas,
        /// sous échéance. Hors lecture, rien n'est chargé.
        /// </summary>
        private static async Task<Object[]> PrechargerAsync()
        {
            // In edit mode nothing is preloaded and the check runs without these assets.
            if(!Application.isPlaying) return new Object[0];
            var demandes = new[]
            {
                Resources.LoadAsync<Material>("Refonte/Face/CreatureFaceOverlay"),
                Resources.LoadAsync<Texture2D>("Refonte/Face/face_atlas_v3"),
                Resources.LoadAsync<Texture2D>("Refonte/Face/face_atlas_v3_masque"),
                Resources.LoadAsync<TextAsset>("Refonte/Face/face_atlas_v3")
            };
            var debut = HermesRuntimeCharacterFactory.HorlogeDuDonneur();
            while(demandes.Any(d => !d.isDone))
            {
                ExigerLEcheance(debut, "prechargement");
                await Awaitable.NextFrameAsync();
            }
            return demandes.Select(d => d.asset).ToArray();
        }

        /// <summary>
        /// Charge l'actif du lecteur en asynchrone sous échéance ; hors lecture, l'actif se
        /// charge en mode synchrone.
        /// </summary>
        private static async Task<CreationLecteurAbi> ChargerLActifAsync()
        {
            // Outside Play mode the load is synchronous, so there is no deadline. A missing asset
            // returns null.
            if(!Application.isPlaying)
            return Resources.Load<CreationLecteurAbi>("Refonte/CreationLecteurAbi");
            var demande = Resources.LoadAsync<CreationLecteurAbi>("Refonte/CreationLecteurAbi");
            var debut = HermesRuntimeCharacterFactory.HorlogeDuDonneur();
            while(!demande.isDone)
            {
                ExigerLEcheance(debut, "abi");
                await Awaitable.NextFrameAsync();
            }
            // A wrong asset type also yields null, which is refused as missing witnesses.
            return demande.asset as CreationLecteurAbi;
        }

        /// <summary>
        /// Le gabarit des pièces dérivées vient du contenu monté et de lui seul. Il attend ici ce
        /// montage et rend nul sans jeter s'il n'a rien apporté : la préparation tombe alors
        /// servie du corps seul et PiecesCoupees dit pourquoi.
        /// </summary>
        private static async Task<CreationGabaritDePieces> ChargerLeGabaritDePiecesAsync()
        {
            AttenteDuContenuMs = 0;
            // The callback relays each sub-phase into PhaseCourante and logs the start of the wait
            // for mounted content.
            var d = await CreationGabaritDePieces.ChargerDepuisLeContenuAsync(phase =>
            {
                PhaseCourante = phase;
                if(phase == "gabarit:attente-du-contenu")
                Debug.Log("[BBBUI2] UI2_CREATION_DERIVES_LECTEUR_ATTENTE_DU_CONTENU adresse="
                          + CreationGabaritDePieces.Adresse
                          + " raison=le-gabarit-de-pieces-vient-de-la-release-montee"
                          + " consequence=preparation-reprise-au-montage");
            });
            // This is the mount wait the loader reported. It is subtracted from GabaritMs by the
            // caller.
            AttenteDuContenuMs = d.AttenteDuContenuMs;
            // L'attente est une phase à part : la phase revient au gabarit une fois le contenu là.
            PhaseCourante = "gabarit";
            return d.Gabarit;
        }

        /// <summary>
        /// Always returns false so callers can return it directly. The state stays Indisponible
        /// until the test reset.
        /// </summary>
        private static bool Indisponible(string raison)
        {
            EtatCourant = Etat.Indisponible;
            Raison = raison;
            Debug.LogError("[BBBUI2] " + Tag + "_INDISPONIBLE " + RefusDuControle + " raison=" + raison
                           + " consequence=rejeu-ferme-rien-ne-se-telecharge-aucune-fabrique");
            return false;
        }

        private static string F(double ms)
        {
            return ms.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Force la racine du magasin pour les bancs d'essai ; vide ou nulle, la racine par
        /// défaut revient.
        /// </summary>
        public static void ForcerLaRacinePourLesBancs(string racine)
        {
            // An empty string counts as no override, so the default root applies again.
            racineForcee = string.IsNullOrEmpty(racine) ? null : racine;
            magasin = null;
        }

        public static void InjecterPourLesBancs(FabContrats contrats, FabDonneur donneur,
                                                HermesRuntimeDonorTemplate gabarit,
                                                List<Shader> shaders)
        {
            Contrats = contrats;
            Donneur = donneur; GabaritDuDonneur = gabarit;
            Shaders = shaders ?? new List<Shader>();
            PiecesCoupees = null;
            Abi = null;
            EtatCourant = Etat.Pret;
            Raison = null;
            // A completed task stops PreparerAsync from running the real preparation over the
            // injected state.
            preparation = Task.FromResult(true);
        }

        /// <summary>
        /// Remise à zéro du banc : une seconde scène Play ne doit rien garder du magasin, de
        /// l'état préparé ni d'une injection du premier run.
        /// </summary>
        public static void ReinitialiserPourLesBancs()
        {
            EtatCourant = Etat.NonPrepare;
            Raison = null;
            Contrats = null;
            Abi = null;
            Donneur = null;
            GabaritDuDonneur = null;
            GabaritDePieces = null;
            PiecesCoupees = null;
            Shaders = null;
            // Clearing the cached task lets a later PreparerAsync run a fresh preparation.
            preparation = null;
            racineForcee = null;
            magasin = null;
            PreparationMs = 0;
            ContratsMs = 0;
            DonneurMs = 0;
            PrechargementMs = 0;
            GabaritMs = 0;
            AttenteDuContenuMs = 0;
            ControleMs = 0;
            TrancheMaxMs = 0;
            UniteMaxMs = 0;
            UniteLaPlusLongue = null;
            Tranches = 0;
            Unites = 0;
            HorsFilMs = 0;
            UnitesLesPlusLongues = null;
            PhaseCourante = null;
        }
    }
}
