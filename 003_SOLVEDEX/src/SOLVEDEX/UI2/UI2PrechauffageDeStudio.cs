/*
 * Prepares studio creatures in the background while the player is in the menus. It works on one
 * creature at a time: it gets the package, builds the template, then waits for two portraits.
 * Reveiller starts an async pump that calls Avancer every 0.1 s while work is in progress, or
 * every second otherwise. The pump stops when a pass finds nothing left to start and nothing
 * deferred. All state is static and tied to a session generation that Suivre watches; a generation
 * change clears it, unless an account-less session has just gained an account. A per-session
 * download cap, arrival jitter and refusal backoff decide when downloads may start, and a budgeted
 * title step lets the title screen wait for the player's creature and show its progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using SOLVEDEX.CreationDerivatives;
using Refonte.Hermes;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Every member is static, so there is one prewarm per process; ResetForTests resets it between
    /// tests.
    /// </summary>
    public static class UI2PrechauffageDeStudio
    {
        public const string Tag = "UI2_PRECHAUFFAGE_DE_STUDIO";

        /// <summary>
        /// Cap on downloads counted in one session. Once telechargements reaches it,
        /// ChoisirLaSuivante marks further capped creatures as processed, and PorteDuTelechargement
        /// refuses gets. Example: with 48 counted, a 49th uncached creature outside the roster is
        /// skipped until the next session.
        /// </summary>
        public const int MaximumParSession = 48;
        /// <summary>
        /// Pump pause between passes while a creature is in progress or the title step is open;
        /// DelaiAuReposSecondes applies otherwise.
        /// </summary>
        public const float DelaiEntreDeuxPassagesSecondes = 0.1f;
        public const float DelaiAuReposSecondes = 1f;
        /// <summary>
        /// Upper bound on creatures examined in one ChoisirLaSuivante pass. Processed, deferred and
        /// title-excluded creatures don't count toward it, but those found ready and marked
        /// processed do. Examining a ninth returns true, so the next pass continues from the top.
        /// </summary>
        public const int ExamensParPassage = 8;
        /// <summary>
        /// Time allowed from a fabrication launch to its end, and the full deadline restored for
        /// that stage after a wait suspends it.
        /// </summary>
        public const float DelaiDeFabricationSecondes = 90f;
        /// <summary>
        /// Portrait deadline used only when the deadline is restored after a suspension; on first
        /// entry into the portraits stage the deadline is ReposDeTransportSecondes.
        /// </summary>
        public const float DelaiDesPortraitsSecondes = 30f;
        /// <summary>
        /// Jitter bounds. Each batch of arrivals draws one value in this range, so its downloads
        /// wait between 1 and 20 s before they may start.
        /// </summary>
        public const float GigueMinimaleSecondes = 1f;
        public const float GigueMaximaleSecondes = 20f;
        /// <summary>
        /// Base delay after a temporary refusal, doubled for each consecutive one and capped at
        /// ReposMaximalSecondes. Failures 1, 2 and 3 give 30, 60 and 120 s; a sixth would give 960
        /// s and is cut to 600 s. Also the portrait deadline on entering that stage.
        /// </summary>
        public const double ReposDeTransportSecondes = 30d;
        public const double ReposMaximalSecondes = 600d;
        /// <summary>
        /// Retry delay for a creature whose template is still held under an older hash.
        /// </summary>
        public const double DelaiDUneAncienneRevisionSecondes = 10d;
        /// <summary>
        /// Returned by PorteDuTelechargement when the cap is reached; null from it means the get
        /// may go ahead.
        /// </summary>
        public const string CodeBorneDeSession = "prechauffage-borne-de-session";
        /// <summary>
        /// int.MinValue marks that no generation has been followed yet, so the first Suivre clears
        /// state and is never taken as an adoption.
        /// </summary>
        private static int generation = int.MinValue;
        /// <summary>
        /// Account seen at the last generation change; an empty value here followed by a non-empty
        /// one is what Suivre treats as an adoption.
        /// </summary>
        private static string compteSuivi = string.Empty;
        /// <summary>
        /// Incremented by each Vider. A fabrication coroutine captures it at launch and reports its
        /// end only if it still matches, so work from an earlier session can't mark the current
        /// creature finished.
        /// </summary>
        private static int session;
        /// <summary>
        /// Downloads counted against MaximumParSession. Commencer, the derivative debit and the
        /// counted-route fallback raise it; it drops only when a counted download is interrupted.
        /// </summary>
        private static int telechargements;
        /// <summary>
        /// Ids the title step still waits for; its size against totalDeLEtapeDuTitre drives the
        /// fraction and the text.
        /// </summary>
        private static readonly HashSet<string> restantsAuTitre = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an id to the realtime before which ChoisirLaSuivante won't retry it; NoterLaListe
        /// clears the entry for ids that arrive again.
        /// </summary>
        private static readonly Dictionary<string, double> reprises = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Last chosen id that AttendreLaCreaturePortee looked at, so it reacts only when the
        /// player's choice changes.
        /// </summary>
        private static string porteeExaminee = string.Empty;
        /// <summary>
        /// Ids whose get was refused at the cap. When such a package leaves the in-progress state,
        /// the current creature is closed as processed.
        /// </summary>
        private static readonly HashSet<string> retenuesParLaBorne = new HashSet<string>(StringComparer.Ordinal);

        public static int CompteesCetteSession
        {
            get { return telechargements; }
        }

        /// <summary>
        /// Gate for a package get. Below the cap it returns null; at or above it, it records the id
        /// in retenuesParLaBorne and returns CodeBorneDeSession. The log is written at most once
        /// per session, because borneJournalisee is shared with the cap log in ChoisirLaSuivante
        /// and only Vider resets it.
        /// </summary>
        public static string PorteDuTelechargement(string identifiant)
        {
            if (telechargements < MaximumParSession)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(identifiant))
            {
                retenuesParLaBorne.Add(identifiant);
            }
            if (!borneJournalisee)
            {
                borneJournalisee = true;
                Debug.Log("[BBBUI2] " + Tag + " etat=borne-de-la-session telechargements=" + telechargements
                    + " lieu=avant-le-get consequence=la-session-suivante-prend-la-suite");
            }
            return CodeBorneDeSession;
        }

        /// <summary>
        /// Stage of the current creature: Repos when none is in progress, then Telechargement,
        /// Fabrication and Portraits in that order; Clore always returns to Repos.
        /// </summary>
        public enum Etape
        {
            Repos,
            Telechargement,
            Fabrication,
            Portraits
        }

        /// <summary>
        /// Id of the creature in progress; empty means none, and the checks test its Length.
        /// </summary>
        private static string enCours = string.Empty;
        /// <summary>
        /// Package hash the current creature started with; compared case-insensitively with the
        /// ready package and the built template.
        /// </summary>
        private static string shaEnCours = string.Empty;
        private static Etape etape = Etape.Repos;
        /// <summary>
        /// Address that this prewarm's launch made resident, or empty if it was already resident.
        /// RendreAuDelaDeLaBorne consumes it once, and Clore clears it.
        /// </summary>
        private static string gabaritLance = string.Empty;
        /// <summary>
        /// Ids finished for this session, whether ready, refused for good, capped or timed out.
        /// They are skipped until NoterLaListe sees them again or the session changes.
        /// </summary>
        private static readonly HashSet<string> traitees = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an id to the realtime before which a newly arrived uncached creature may not start
        /// downloading; the entry is removed when the creature starts.
        /// </summary>
        private static readonly Dictionary<string, double> gigues = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Declared package size for the progress display; 0 when unknown, which makes the fraction
        /// use a fixed 0.15 share.
        /// </summary>
        private static long octetsDuPaquetEnCours;
        /// <summary>
        /// Whether the current download was counted, so an interruption can refund it and the
        /// counted-route fallback doesn't count it twice.
        /// </summary>
        private static bool telechargementCompte;
        private static bool fabricationLancee;
        private static bool fabricationFinie;
        /// <summary>
        /// Realtime deadline of the fabrication or portraits stage.
        /// </summary>
        private static double echeance;
        /// <summary>
        /// Set while a waiting reason holds a creature past download; on resume the deadline
        /// restarts in full, so time spent waiting isn't charged.
        /// </summary>
        private static bool echeanceSuspendue;
        /// <summary>
        /// Realtime before which no uncached download starts; only NoterLeRefus raises it, and it
        /// never moves earlier within a session.
        /// </summary>
        private static double telechargementsPasAvant;
        private static string raisonDuRepos = string.Empty;
        /// <summary>
        /// Consecutive temporary refusals, used as the backoff exponent; reset when a package comes
        /// back ready.
        /// </summary>
        private static int pannesDeSuite;
        private static bool borneJournalisee;
        /// <summary>
        /// Starts as "(jamais)", which RaisonDAttendre never returns, so the first
        /// JournaliserLAttente always logs.
        /// </summary>
        private static string derniereAttente = "(jamais)";

        public static string EnCours { get { return enCours; } }

        public static Etape EtapeEnCours { get { return etape; } }

        public static string DerniereAttente { get { return derniereAttente; } }

        public static bool PompeEnRoute { get { return pompeEnRoute; } }

        public static int TourDePompe { get { return tourDePompe; } }

        /// <summary>
        /// Number of Avancer calls; neither Vider nor ResetForTests resets it.
        /// </summary>
        public static int Passages { get; private set; }

        /// <summary>
        /// True while realtime is still before telechargementsPasAvant, which temporary refusals
        /// push forward.
        /// </summary>
        public static bool TelechargementsAuRepos
        {
            get { return Maintenant() < telechargementsPasAvant; }
        }

        public static string RaisonDuRepos { get { return raisonDuRepos; } }

        public static int Traitees { get { return traitees.Count; } }

        /// <summary>
        /// OuvrirLEtapeDuTitre moves it from Aucune to EnCours and FinirLEtapeDuTitre from EnCours
        /// to Finie. Only Vider sets it back to Aucune, so the title step opens at most once per
        /// session.
        /// </summary>
        private static EtapeDuTitre etapeDuTitre = EtapeDuTitre.Aucune;
        /// <summary>
        /// Public, writable budget of the title step in seconds, measured in realtime from its
        /// opening; ResetForTests restores 15.
        /// </summary>
        public static float BudgetDeLEtapeDuTitreSecondes = 15f;
        private static double debutDeLEtapeDuTitre;
        /// <summary>
        /// Creatures awaited by the title step: those set at opening plus any chosen creature added
        /// later. It is never decremented, so progress grows only as restantsAuTitre shrinks.
        /// </summary>
        private static int totalDeLEtapeDuTitre;
        private static string finDeLEtapeDuTitre = string.Empty;

        public static EtapeDuTitre EtatDeLEtapeDuTitre { get { return etapeDuTitre; } }

        /// <summary>
        /// Reading this property can close the title step: once more than the budget has passed
        /// since opening, it calls FinirLEtapeDuTitre and answers false.
        /// </summary>
        public static bool EtapeDuTitreEnCours
        {
            get
            {
                if (etapeDuTitre != EtapeDuTitre.EnCours)
                {
                    return false;
                }
                if (Maintenant() - debutDeLEtapeDuTitre > BudgetDeLEtapeDuTitreSecondes)
                {
                    FinirLEtapeDuTitre("budget-depasse");
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// True while the creature preparation step expects work or the title step runs. Before the
        /// title step opens, it is also true while a live backend is still reading the studio list
        /// and the list hasn't arrived. Once the step is Finie, only the first condition can make
        /// it true.
        /// </summary>
        public static bool EtapeDuTitreAttendue
        {
            get
            {
                if (UI2PreparationDeCreaturePortee.Attendue)
                {
                    return true;
                }
                if (EtapeDuTitreEnCours)
                {
                    return true;
                }
                if (!Application.isPlaying || etapeDuTitre != EtapeDuTitre.Aucune)
                {
                    return false;
                }
                var backend = UI2BackendClient.Courant;
                return backend != null
                    && backend.SessionVivante
                    && backend.LectureDesCreaturesDeStudioEnVol
                    && !UI2CreaturesDeStudio.Recue;
            }
        }
        public static string FinDeLEtapeDuTitre { get { return finDeLEtapeDuTitre; } }

        /// <summary>
        /// Title-screen progress in [0,1]: completed creatures plus a partial share for the current
        /// one if it is awaited, divided by the total, which is at least 1.
        /// </summary>
        public static float FractionDeLEtapeDuTitre
        {
            get
            {
                if (UI2PreparationDeCreaturePortee.EnCours)
                {
                    return UI2PreparationDeCreaturePortee.Fraction;
                }
                int total = Mathf.Max(1, totalDeLEtapeDuTitre);
                float entreCrochets = 0f;
                if (enCours.Length > 0 && restantsAuTitre.Contains(enCours))
                {
                    var portee = string.Equals(enCours, Choisie(), StringComparison.Ordinal);
                    switch (etape)
                    {
                        // La fraction suit les octets reçus.
                        case Etape.Telechargement:
                            long recus = UI2PaquetsDePersonnage.OctetsRecus(enCours);
                            // An unknown size shows a fixed 15% of the download share.
                            float part = octetsDuPaquetEnCours > 0
                                ? Mathf.Clamp01((float)recus / octetsDuPaquetEnCours)
                                : 0.15f;
                            // The player's creature still needs fabrication and portraits, so its
                            // download fills only 0.7 of its share; other creatures stop after
                            // download during the title step and fill 0.95. Example: total 1,
                            // chosen creature with 50 of 100 MiB received gives 0.7 × 0.5 = 0.35.
                            entreCrochets = (portee ? 0.7f : 0.95f) * part;
                            break;
                        case Etape.Fabrication:
                            entreCrochets = 0.75f;
                            break;
                        case Etape.Portraits:
                            entreCrochets = 0.9f;
                            break;
                    }
                }
                // With nothing awaited, total becomes 1 and both terms are 0, so the fraction
                // reads 0.
                return Mathf.Clamp01((FaitesAuTitre() + entreCrochets) / total);
            }
        }

        /// <summary>
        /// Done count as total minus remaining, clamped to [0, total]: a total of 3 with one left
        /// gives 2.
        /// </summary>
        private static int FaitesAuTitre()
        {
            return Mathf.Clamp(totalDeLEtapeDuTitre - restantsAuTitre.Count, 0, Mathf.Max(0, totalDeLEtapeDuTitre));
        }

        public const string TermeDeLEtape = "ui2_chargement_creatures";
        public const string TermeDesMegaoctets = "ui2_chargement_mo";
        /// <summary>
        /// Grace period in SuivreLEtapeDuTitre: with no social account loaded, an empty title step
        /// stays open until 3 s after it opened.
        /// </summary>
        public const double AttenteDeLaCreaturePorteeSecondes = 3d;

        /// <summary>
        /// Text such as "CREATURES 1/2 · 12/40 MB". The counter includes the current creature when
        /// it is awaited and is capped at the total; the localized terms fall back to CREATURES and
        /// MB.
        /// </summary>
        public static string TexteDeLEtapeDuTitre
        {
            get
            {
                if (UI2PreparationDeCreaturePortee.EnCours)
                {
                    return UI2PreparationDeCreaturePortee.Texte;
                }
                int total = Mathf.Max(1, totalDeLEtapeDuTitre);
                int faites = Mathf.Min(FaitesAuTitre(), total);
                string langue = UI2Strings.CurrentLanguageCode();
                string texte = UI2Strings.Resolve(TermeDeLEtape, langue, "CREATURES") + " "
                    + Mathf.Min(total, faites + (enCours.Length > 0 && restantsAuTitre.Contains(enCours) ? 1 : 0))
                        .ToString(CultureInfo.InvariantCulture)
                    + "/" + total.ToString(CultureInfo.InvariantCulture);
                // The megabyte part shows whenever a download is in progress, even for a creature
                // the title step doesn't await.
                if (enCours.Length > 0 && etape == Etape.Telechargement)
                {
                    long octets = UI2PaquetsDePersonnage.OctetsRecus(enCours);
                    // Les mégaoctets reçus, pas la fraction : un pourcentage posé et
                    // qui ne bouge pas ressemble à un écran figé.
                    texte += " · " + Mo(octets)
                        + (octetsDuPaquetEnCours > 0 ? "/" + Mo(octetsDuPaquetEnCours) : string.Empty)
                        + " " + UI2Strings.Resolve(TermeDesMegaoctets, langue, "MB");
                }
                return texte;
            }
        }

        /// <summary>
        /// Whole mebibytes through Math.Round, which rounds halves to even: 2,621,440 bytes (2.5)
        /// shows "2" and 3,670,016 bytes (3.5) shows "4".
        /// </summary>
        private static string Mo(long octets)
        {
            return Math.Round(octets / 1048576d).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counts listed creatures already processed; used only in the closing log of the title
        /// step.
        /// </summary>
        private static int FaitesDansLaListe()
        {
            int faites = 0;
            var liste = UI2CreaturesDeStudio.Liste;
            for (int i = 0; i < liste.Count; i++)
            {
                if (traitees.Contains(liste[i].id))
                {
                    faites++;
                }
            }
            return faites;
        }

        /// <summary>
        /// Returns a new sorted copy; a null list gives an empty one. Sorting indices and breaking
        /// ties on the original index makes the order stable, which List.Sort alone isn't. Example:
        /// [X undated, Y dated earlier, Z dated later] with X chosen gives X, Z, Y; with no choice
        /// it gives Z, Y, X.
        /// </summary>
        public static List<UI2CreaturesDeStudio.Creature> Ordonner(IList<UI2CreaturesDeStudio.Creature> liste, string choisie = null)
        {
            var resultat = new List<UI2CreaturesDeStudio.Creature>(liste != null ? liste.Count : 0);
            if (liste == null)
            {
                return resultat;
            }
            var indices = new List<int>(liste.Count);
            for (int i = 0; i < liste.Count; i++)
            {
                indices.Add(i);
            }
            indices.Sort(delegate(int a, int b)
            {
                var creatureA = liste[a];
                var creatureB = liste[b];
                // La creature du personnage choisi passe d'abord.
                bool avantCarrieres = !string.IsNullOrEmpty(choisie)
                    && string.Equals(creatureA.id, choisie, StringComparison.Ordinal);
                bool avantPuis = !string.IsNullOrEmpty(choisie)
                    && string.Equals(creatureB.id, choisie, StringComparison.Ordinal);
                if (avantCarrieres != avantPuis)
                {
                    return avantCarrieres ? -1 : 1;
                }
                // Une creature datee passe avant une qui ne l'est pas,
                // puis les plus recentes d'abord.
                if (creatureA.datee != creatureB.datee)
                {
                    return creatureA.datee ? -1 : 1;
                }
                if (creatureA.datee)
                {
                    int recente = creatureB.ajouteeLe.CompareTo(creatureA.ajouteeLe);
                    if (recente != 0)
                    {
                        return recente;
                    }
                }
                // Equal keys keep their original order.
                return a.CompareTo(b);
            });
            for (int i = 0; i < indices.Count; i++)
            {
                resultat.Add(liste[indices[i]]);
            }
            return resultat;
        }

        /// <summary>
        /// Snapshot of the conditions that hold prewarm back; LireLeContexte reads it and
        /// RaisonDAttendre ranks it.
        /// </summary>
        public struct Contexte
        {
            public bool sessionVivante;
            public NetworkMenuSessionRuntime.SessionPhase phase;
            public bool rechercheDePartie;
            public bool contenuEnCours;
            public bool miseAJourBloquante;
            public bool chargementEnVol;
            public bool vignettesEnVol;
        }

        public const string AttenteHorsSession = "hors-session";
        public const string AttentePartieOuSalon = "partie-ou-salon";
        public const string AttenteRechercheDePartie = "recherche-de-partie";
        public const string AttenteContenu = "telechargement-de-contenu";
        public const string AttenteMiseAJour = "mise-a-jour-bloquante";
        public const string AttenteChargement = "chargement-en-vol";
        public const string AttenteVignettes = "vignettes-en-vol";

        /// <summary>
        /// Returns the first blocking reason in a fixed priority, from no live session down to
        /// thumbnails in flight, or null when work may proceed. Example: a live session in the
        /// inactive phase with thumbnails queued yields AttenteVignettes.
        /// </summary>
        public static string RaisonDAttendre(Contexte contexte)
        {
            if (!contexte.sessionVivante) return AttenteHorsSession;
            if (contexte.phase != NetworkMenuSessionRuntime.SessionPhase.Inactive) return AttentePartieOuSalon;
            if (contexte.rechercheDePartie) return AttenteRechercheDePartie;
            if (contexte.contenuEnCours) return AttenteContenu;
            if (contexte.miseAJourBloquante) return AttenteMiseAJour;
            if (contexte.chargementEnVol) return AttenteChargement;
            if (contexte.vignettesEnVol) return AttenteVignettes;
            return null;
        }

        /// <summary>
        /// Reads the global state on each call; outside play mode sessionVivante is false, so
        /// RaisonDAttendre answers AttenteHorsSession.
        /// </summary>
        private static Contexte LireLeContexte()
        {
            var backend = UI2BackendClient.Courant;
            return new Contexte
            {
                sessionVivante = Application.isPlaying && backend != null && backend.SessionVivante && UI2Stubs.BackendEnLigne,
                phase = NetworkMenuSessionRuntime.Phase,
                // Une recherche en cours veut le réseau, les connexions et les téléchargements
                // autant qu'une partie : elle passe donc par le même frein au lieu de s'y ajouter.
                rechercheDePartie = UI2Matchmaking.Courant != UI2Matchmaking.Etat.Inactif,
                contenuEnCours = ContentUpdateService.ExecutionEnCours || ContentUpdateBarriere.RetientLeDemarrage,
                miseAJourBloquante = UI2MiseAJour.BlocageEnCours,
                chargementEnVol = UI2CreatureCatalog.ChargementEnVol,
                vignettesEnVol = UI2VignettesDeStudio.EnVol + UI2VignettesDeStudio.EnFile > 0
            };
        }

        /// <summary>
        /// Entry point for a received list. It does nothing outside play mode. Suivre runs first,
        /// so the jitter set below isn't wiped by a session reset on the next pass.
        /// </summary>
        public static void NoterLaListe(IList<string> nouvelles, string source)
        {
            if (!Application.isPlaying)
            {
                return;
            }
            Suivre();
            // Les creatures qui arrivent attendent une gigue avant d'etre
            // telechargees, et sont de nouveau a traiter.
            if (nouvelles != null && nouvelles.Count > 0)
            {
                // One jitter is drawn for the whole batch, so all these ids become eligible at the
                // same moment. Removing them from traitees and reprises makes them candidates
                // again even if they finished earlier.
                float gigue = TirerUneGigue();
                double fin = Maintenant() + gigue;
                for (int i = 0; i < nouvelles.Count; i++)
                {
                    gigues[nouvelles[i]] = fin;
                    traitees.Remove(nouvelles[i]);
                    reprises.Remove(nouvelles[i]);
                }
                Debug.Log("[BBBUI2] " + Tag
                    + " arrivee-pendant-le-menu creatures="
                    + nouvelles.Count.ToString(CultureInfo.InvariantCulture)
                    + " source=" + (source ?? "(inconnue)")
                    + " gigue=" + gigue.ToString("0.0", CultureInfo.InvariantCulture) + "s");
                // A current creature whose hash was replaced is dropped without being marked
                // processed, so it becomes a candidate again.
                LacherUneRevisionRemplacee(nouvelles);
            }
            // Opens the title step the first time a non-empty list is seen in a session; Reveiller
            // then starts the pump if it isn't running.
            if (etapeDuTitre == EtapeDuTitre.Aucune && UI2CreaturesDeStudio.Liste.Count > 0)
            {
                OuvrirLEtapeDuTitre();
            }
            Reveiller();
        }

        /// <summary>
        /// Clôt la créature en cours, hors téléchargement, quand la liste
        /// reçue lui sert une autre empreinte.
        /// </summary>
        private static void LacherUneRevisionRemplacee(IList<string> nouvelles)
        {
            // During download, the Pret branch of SuivreLaCreatureEnCours compares the hashes
            // itself, so only later stages are checked here.
            if (enCours.Length == 0 || etape == Etape.Telechargement)
            {
                return;
            }
            for (int i = 0; i < nouvelles.Count; i++)
            {
                if (!string.Equals(nouvelles[i], enCours, StringComparison.Ordinal))
                {
                    continue;
                }
                if (!string.Equals(UI2CreaturesDeStudio.ShaServi(enCours), shaEnCours, StringComparison.OrdinalIgnoreCase))
                {
                    Clore("empreinte-changee-par-un-reimport", traitee: false);
                    return;
                }
            }
        }

        /// <summary>
        /// Cède la file à la partie ou à la recherche de partie.
        /// </summary>
        public static bool DoitCederLaFileDesPaquets
        {
            get
            {
                // Only matchmaking and a non-inactive phase count here; the other waiting reasons
                // don't make the package queue yield.
                var contexte = LireLeContexte();
                return contexte.rechercheDePartie || contexte.phase != NetworkMenuSessionRuntime.SessionPhase.Inactive;
            }
        }

        /// <summary>
        /// Starts the pump if it isn't running and the list is non-empty. Incrementing tourDePompe
        /// before the call retires any older loop, since a loop runs only while its tour is
        /// current. The task isn't awaited; Pomper sets pompeEnRoute before its first await, so a
        /// second call in the same frame returns early.
        /// </summary>
        public static void Reveiller()
        {
            if (!Application.isPlaying || pompeEnRoute)
            {
                return;
            }
            if (UI2CreaturesDeStudio.Liste.Count == 0)
            {
                return;
            }
            Pomper(++tourDePompe);
        }

        private static float TirerUneGigue()
        {
            // The float overload of Range includes both bounds.
            return UnityEngine.Random.Range(GigueMinimaleSecondes, GigueMaximaleSecondes);
        }

        /// <summary>
        /// The loop ends when play mode stops, a newer tour starts or Avancer returns false.
        /// Exceptions other than cancellation are logged, and they also end the loop.
        /// </summary>
        private static async Task Pomper(int tour)
        {
            pompeEnRoute = true;
            try
            {
                while (Application.isPlaying && tour == tourDePompe)
                {
                    if (!Avancer())
                    {
                        break;
                    }
                    // Short pauses while something is in progress or the title step is open, so
                    // stages advance quickly; one second otherwise.
                    await AttendreEnTempsReel(enCours.Length > 0 || etapeDuTitre == EtapeDuTitre.EnCours ? DelaiEntreDeuxPassagesSecondes : DelaiAuReposSecondes);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception arret)
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " raison=pompe-" + arret.GetType().Name + " detail=" + arret.Message);
            }
            finally
            {
                // A superseded loop leaves the flag alone, so it can't mark a newer running loop
                // as stopped.
                if (tour == tourDePompe)
                {
                    pompeEnRoute = false;
                }
            }
        }

        /// <summary>
        /// Waits in realtime, frame by frame, so Time.timeScale and a paused game clock don't
        /// stretch it. At least one frame passes even for 0 or negative seconds, and the wait ends
        /// early when play mode stops.
        /// </summary>
        public static async Task AttendreEnTempsReel(float secondes)
        {
            double fin = Time.realtimeSinceStartupAsDouble + Mathf.Max(0f, secondes);
            do
            {
                await Awaitable.NextFrameAsync();
            }
            while (Application.isPlaying && Time.realtimeSinceStartupAsDouble < fin);
        }

        private static bool pompeEnRoute;
        private static int tourDePompe;

        /// <summary>
        /// One pump pass. It returns false only when ChoisirLaSuivante finds nothing to start and
        /// nothing deferred, because the other branches return true. Suivre runs first, so a
        /// session change resets state before the context is read.
        /// </summary>
        public static bool Avancer()
        {
            Passages++;
            Suivre();
            string attente = RaisonDAttendre(LireLeContexte());
            JournaliserLAttente(attente);
            bool enAttente;
            // A creature in progress is followed even while a waiting reason holds, because its
            // download may still finish or fail. New work starts only when no reason holds.
            if (enCours.Length > 0)
            {
                enAttente = SuivreLaCreatureEnCours(attente);
            }
            else if (attente != null)
            {
                enAttente = true;
            }
            else
            {
                enAttente = ChoisirLaSuivante();
            }
            // The title step is checked on every pass, whatever branch ran.
            SuivreLEtapeDuTitre();
            return enAttente;
        }

        /// <summary>
        /// Logs only when the reason changes; null is stored as empty.
        /// </summary>
        private static void JournaliserLAttente(string attente)
        {
            string raison = attente ?? string.Empty;
            if (string.Equals(raison, derniereAttente, StringComparison.Ordinal))
            {
                return;
            }
            derniereAttente = raison;
            Debug.Log("[BBBUI2] " + Tag
                + " attente=" + (raison.Length > 0 ? raison : "aucune")
                + " en-cours=" + (enCours.Length > 0 ? enCours : "(aucune)")
                + " traitees=" + traitees.Count
                + "/" + UI2CreaturesDeStudio.Liste.Count
                + " timeScale=" + Time.timeScale.ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Advances the current creature by one step and always returns true. In the download
        /// stage, the package state decides. Past download, a waiting reason suspends the deadline,
        /// fabrication runs under DelaiDeFabricationSecondes, and the portraits must appear before
        /// the deadline. Each exit through Clore either marks the creature processed or leaves it
        /// for a later pass.
        /// </summary>
        private static bool SuivreLaCreatureEnCours(string attente)
        {
            if (etape == Etape.Telechargement)
            {
                var state = UI2PaquetsDePersonnage.EtatDe(enCours);
                // Un paquet sorti du téléchargement règle d'abord le débit du
                // dérivé, puis la borne de la session s'il y a été retenu.
                if (state != UI2PaquetsDePersonnage.Etat.EnCours)
                {
                    // The derivative debit is counted before the cap check, so a debited package
                    // still counts even when the creature is closed at the cap.
                    CompterLeDebitDuDerive();
                    if (retenuesParLaBorne.Remove(enCours))
                    {
                        Clore("borne-de-la-session", traitee: true);
                        return true;
                    }
                }
                switch (state)
                {
                    case UI2PaquetsDePersonnage.Etat.EnCours:
                        return true;
                    case UI2PaquetsDePersonnage.Etat.Refuse:
                        // NoterLeRefus closes the creature and may put all downloads at rest.
                        NoterLeRefus(enCours);
                        return true;
                    case UI2PaquetsDePersonnage.Etat.Pret:
                    {
                        // L'empreinte servie fait foi ; le paquet prêt doit la porter.
                        string sha = UI2CreaturesDeStudio.ShaServi(enCours);
                        // When the served hash is empty, the hash taken at start is used instead.
                        if (sha.Length == 0)
                        {
                            sha = shaEnCours;
                        }
                        // A mismatch closes the creature without marking it processed, so a later
                        // pass starts it again against its new hash.
                        if (!string.Equals(UI2PaquetsDePersonnage.ShaPret(enCours), sha, StringComparison.OrdinalIgnoreCase))
                        {
                            Clore("empreinte-changee", traitee: false);
                            return true;
                        }
                        shaEnCours = sha;
                        // A ready package ends the run of temporary failures, so the next refusal
                        // starts the backoff at 30 s again.
                        pannesDeSuite = 0;
                        // Pendant l'étape du titre, une créature autre que celle du
                        // joueur s'arrête au téléchargement.
                        if (etapeDuTitre == EtapeDuTitre.EnCours
                            && !string.Equals(enCours, Choisie(), StringComparison.Ordinal))
                        {
                            // Not marked processed: after the title step closes, ChoisirLaSuivante
                            // finds it cached and starts it again without counting it.
                            restantsAuTitre.Remove(enCours);
                            Clore("telechargee-fabrication-en-arriere-plan", traitee: false);
                            return true;
                        }
                        etape = Etape.Fabrication;
                        fabricationLancee = false;
                        fabricationFinie = false;
                        break;
                    }
                    default:
                        // An interruption refunds a counted download and leaves the creature
                        // unprocessed; any other state also leaves it unprocessed, so its package
                        // is acquired again.
                        if (UI2PaquetsDePersonnage.PrendreLInterruption(enCours))
                        {
                            // Un téléchargement interrompu ne compte pas sur le budget.
                            if (telechargementCompte)
                            {
                                telechargements = Math.Max(0, telechargements - 1);
                            }
                            Clore("interrompu-hors-des-menus", traitee: false);
                            return true;
                        }
                        Clore("paquet-a-reacquerir", traitee: false);
                        return true;
                }
            }

            // Past download, a waiting reason holds the creature in place and flags the deadline
            // as suspended.
            if (attente != null)
            {
                echeanceSuspendue = true;
                return true;
            }
            if (echeanceSuspendue)
            {
                echeanceSuspendue = false;
                // A resume restarts the whole deadline: 30 s in portraits, 90 s otherwise. If
                // fabrication hasn't launched yet, its launch sets the deadline again anyway.
                echeance = Maintenant() + (etape == Etape.Portraits ? DelaiDesPortraitsSecondes : DelaiDeFabricationSecondes);
            }

            // Rank in the current order, read before fabrication; RendreAuDelaDeLaBorne uses it to
            // spare creatures in the cached places.
            int rang = RangDansLOrdre(enCours);
            if (etape == Etape.Fabrication)
            {
                // First pass in this stage: start the deadline, then either find the template
                // already built under this hash or launch a build. A failed launch closes the
                // creature as processed.
                if (!fabricationLancee)
                {
                    fabricationLancee = true;
                    echeance = Maintenant() + DelaiDeFabricationSecondes;
                    // Rank -1 fails the rank test for any non-negative cache count, so only a
                    // resident template built under this hash counts here.
                    if (GabaritPret(enCours, shaEnCours, -1))
                    {
                        fabricationFinie = true;
                    }
                    else if (!LancerLaFabrication(enCours))
                    {
                        Clore("fabrication-impossible", traitee: true);
                        return true;
                    }
                }
                // Still building with time left: wait for NoterLaFinDeFabrication.
                if (!fabricationFinie && Maintenant() < echeance)
                {
                    return true;
                }
                if (!fabricationFinie)
                {
                    Clore("fabrication-echue", traitee: true);
                    return true;
                }
                // Finished, but there is no template for this hash. If an older revision is still
                // resident, the creature is retried in 10 s without being marked processed;
                // otherwise it is given up for this session.
                if (!GabaritPret(enCours, shaEnCours, -1))
                {
                    // Un gabarit d'une ancienne empreinte est encore tenu : on
                    // reprendra cette créature un peu plus tard.
                    if (AncienneRevisionRetenue(enCours, shaEnCours))
                    {
                        reprises[enCours] = Maintenant() + DelaiDUneAncienneRevisionSecondes;
                        Clore("ancienne-revision-encore-affichee", traitee: false);
                        return true;
                    }
                    Clore("fabrication-refusee", traitee: true);
                    return true;
                }
                // Entering portraits gives them ReposDeTransportSecondes; renders are scheduled
                // only if one is missing.
                etape = Etape.Portraits;
                echeance = Maintenant() + ReposDeTransportSecondes;
                PlanifierLesPlanches(enCours, shaEnCours);
            }

            // Les deux portraits doivent exister, en mémoire ou sur le disque.
            if (PlanchesPretes(enCours, shaEnCours))
            {
                // May evict the template this prewarm loaded before closing.
                RendreAuDelaDeLaBorne(rang);
                Clore("prete", traitee: true);
                return true;
            }
            // Past the deadline the creature is closed as processed; otherwise the next pass
            // checks again.
            if (Maintenant() >= echeance)
            {
                Clore("planches-non-rendues-a-l-echeance", traitee: true);
            }
            return true;
        }

        /// <summary>
        /// A temporary refusal backs off all downloads and leaves the creature unprocessed; any
        /// other refusal marks it processed for this session.
        /// </summary>
        private static void NoterLeRefus(string identifiant)
        {
            string raison = UI2PaquetsDePersonnage.RaisonDuRefus(identifiant);
            if (UI2PaquetsDePersonnage.EstUnRefusTemporaire(identifiant))
            {
                pannesDeSuite++;
                // Example: a third consecutive temporary refusal gives min(600, 30 × 2²) = 120 s.
                // With a server retry 10 s ahead, the later of the two, 120 s, wins, and
                // telechargementsPasAvant keeps whichever is further.
                double delai = Math.Min(ReposMaximalSecondes,
                    ReposDeTransportSecondes * Math.Pow(2, Math.Max(0, pannesDeSuite - 1)));
                // Le repos du serveur passe avant le rythme que le client s'est donné
                // soi-même, et ne s'allonge jamais tout seul.
                double reprise = Math.Max(UI2PaquetsDePersonnage.RepriseApres(identifiant), Maintenant() + delai);
                telechargementsPasAvant = Math.Max(telechargementsPasAvant, reprise);
                raisonDuRepos = raison;
                Debug.Log("[BBBUI2] " + Tag
                    + " telechargements=au-repos raison=" + raison
                    + " reprise_dans=" + (telechargementsPasAvant - Maintenant()).ToString("0", CultureInfo.InvariantCulture)
                    + "s pannes=" + pannesDeSuite
                    + " consequence=la-creature-de-base-reste");
                Clore("refus-temporaire:" + raison, traitee: false);
                return;
            }
            Clore("refus:" + raison, traitee: true);
        }

        /// <summary>
        /// Starts at most one creature per pass. It walks the ordered list and skips processed
        /// creatures, those with a pending retry, and, during the title step, those it doesn't
        /// await; ready ones are marked processed along the way. It returns true to keep pumping
        /// when something started, when the examination limit was hit, or when a skipped creature
        /// may become eligible later. It returns false when the list is exhausted.
        /// </summary>
        private static bool ChoisirLaSuivante()
        {
            // La créature du personnage d'abord, le reste dans l'ordre du catalogue.
            var choisie = Choisie();
            var liste = Ordonner(UI2CreaturesDeStudio.Liste, choisie);
            int examinees = 0;
            bool attendueMaisTardive = false;
            for (int rang = 0; rang < liste.Count; rang++)
            {
                var creature = liste[rang];
                if (traitees.Contains(creature.id))
                {
                    continue;
                }
                double reprise;
                if (reprises.TryGetValue(creature.id, out reprise) && Maintenant() < reprise)
                {
                    attendueMaisTardive = true;
                    continue;
                }
                if (etapeDuTitre == EtapeDuTitre.EnCours && !restantsAuTitre.Contains(creature.id))
                {
                    attendueMaisTardive = true;
                    continue;
                }
                // Counting comes after the skips above, so deferred creatures don't use up the
                // eight examinations.
                if (++examinees > ExamensParPassage)
                {
                    return true;
                }
                string sha = creature.packageSha256 ?? string.Empty;
                bool enCache = PaquetEnCache(creature);
                // Passing rang lets creatures beyond the cached places count as ready when they
                // can be reloaded without a build.
                if (enCache && GabaritPret(creature.id, sha, rang) && PlanchesPretes(creature.id, sha))
                {
                    // Prête: pas de fabrication à refaire, pas de budget à prendre.
                    traitees.Add(creature.id);
                    restantsAuTitre.Remove(creature.id);
                    continue;
                }
                // Pendant l'étape du titre, une créature en cache autre que celle
                // du joueur attend l'arrière-plan.
                if (enCache && etapeDuTitre == EtapeDuTitre.EnCours
                    && !string.Equals(creature.id, Choisie(), StringComparison.Ordinal))
                {
                    restantsAuTitre.Remove(creature.id);
                    attendueMaisTardive = true;
                    continue;
                }
                if (!enCache)
                {
                    double gigue;
                    // Uncached creatures wait out the download rest and their own arrival jitter.
                    if (Maintenant() < telechargementsPasAvant
                        || (gigues.TryGetValue(creature.id, out gigue) && Maintenant() < gigue))
                    {
                        attendueMaisTardive = true;
                        continue;
                    }
                    // Roster-delivered creatures outside derivative mode ignore the cap; others at
                    // the cap are marked processed so the pump can finish.
                    if (!HorsDeLaBorneDeCompte(creature) && telechargements >= MaximumParSession)
                    {
                        // Borne atteinte: la session suivante prendra la suite.
                        if (!borneJournalisee)
                        {
                            borneJournalisee = true;
                            Debug.Log("[BBBUI2] " + Tag
                                + " etat=borne-de-la-session telechargements=" + telechargements
                                + " consequence=la-session-suivante-prend-la-suite");
                        }
                        traitees.Add(creature.id);
                        restantsAuTitre.Remove(creature.id);
                        continue;
                    }
                }
                // Cached creatures start without any cap or jitter check.
                Commencer(creature, enCache);
                return true;
            }
            // Something may become eligible later, so the pump keeps going at the idle pace.
            if (attendueMaisTardive)
            {
                return true;
            }
            if (traitees.Count > 0)
            {
                Debug.Log("[BBBUI2] " + Tag + " etat=termine traitees=" + traitees.Count
                    + " creatures=" + liste.Count + " telechargements=" + telechargements);
            }
            return false;
        }

        /// <summary>
        /// Sets up the per-creature state, counts the download if it applies, asks for the package,
        /// and sets the stage from the state read right after. The count comes before acquisition,
        /// so a refusal returned at once still keeps the count.
        /// </summary>
        private static void Commencer(UI2CreaturesDeStudio.Creature creature, bool paquetEnCache)
        {
            enCours = creature.id;
            shaEnCours = creature.packageSha256 ?? string.Empty;
            octetsDuPaquetEnCours = Math.Max(0L, creature.octetsDuPaquet);
            fabricationLancee = false;
            fabricationFinie = false;
            echeanceSuspendue = false;
            gigues.Remove(creature.id);
            // Seul un téléchargement hors cache, hors mode dérivé et hors roster
            // est imputé sur le quota de la session.
            telechargementCompte = !SOLVEDEX.CreationDerivatives.CreationDerivativesPolitique.ModeCapable
                && !paquetEnCache && !HorsDeLaBorneDeCompte(creature);
            if (!paquetEnCache)
            {
                if (telechargementCompte)
                {
                    telechargements++;
                }
                if (Application.isPlaying)
                {
                    // Uncached creatures get their folder readied before the package is requested.
                    UI2VignettesDeStudio.DossierPret(creature.id);
                }
            }
            var paquet = creature.Paquet;
            Acquerir(paquet);
            // Relire après l'acquisition: prêt tout de suite si le paquet est en
            // cache, mis en file sinon.
            var etatApresAcquisition = UI2PaquetsDePersonnage.EtatDe(enCours);
            // A package that isn't downloading after acquisition settles the derivative debit and
            // the cap hold at once, as SuivreLaCreatureEnCours does after a download.
            if (etatApresAcquisition != UI2PaquetsDePersonnage.Etat.EnCours)
            {
                CompterLeDebitDuDerive();
                if (retenuesParLaBorne.Remove(enCours))
                {
                    Clore("borne-de-la-session", traitee: true);
                    return;
                }
            }
            Debug.Log("[BBBUI2] " + Tag + " creature=" + enCours
                + " paquet=" + (paquetEnCache ? "en-cache"
                    : telechargementCompte ? "a-telecharger"
                    : SOLVEDEX.CreationDerivatives.CreationDerivativesPolitique.ModeCapable ? "derive" : "stockage-public")
                + (creature.octetsDuPaquet > 0 ? " octets=" + creature.octetsDuPaquet : string.Empty)
                + " etat=" + etatApresAcquisition
                + " telechargements=" + telechargements + "/" + MaximumParSession);
            switch (etatApresAcquisition)
            {
                case UI2PaquetsDePersonnage.Etat.Pret:
                    etape = Etape.Fabrication;
                    break;
                case UI2PaquetsDePersonnage.Etat.EnCours:
                    etape = Etape.Telechargement;
                    break;
                // A refusal starts in the download stage, so NoterLeRefus closes it like a refusal
                // seen later.
                case UI2PaquetsDePersonnage.Etat.Refuse:
                    etape = Etape.Telechargement;
                    NoterLeRefus(enCours);
                    break;
                // Any other state means the package can't be requested, and the creature is
                // skipped for this session.
                default:
                    Clore("paquet-non-demandable", traitee: true);
                    break;
            }
        }

        private static void Acquerir(UI2Loadout.PersonnageGenere paquet)
        {
            UI2PaquetsDePersonnage.AcquerirPourLePrechargement(paquet);
        }

        /// <summary>
        /// Vrai quand le rendu tient un gabarit valable fabriqué sous une autre
        /// empreinte que celle attendue.
        /// </summary>
        private static bool AncienneRevisionRetenue(string identifiant, string sha)
        {
            var adresse = UI2PersonnagesRuntime.AdressePour(identifiant);
            var gabarit = UI2PersonnagesRuntime.GabaritResident(adresse);
            // Unlike GabaritPret, catalog residency isn't checked here.
            return gabarit != null && gabarit.Ok
                && !string.Equals(UI2PersonnagesRuntime.EmpreinteDeFabrication(adresse), sha, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Impute sur le quota le téléchargement en cours quand il passe par
        /// la route avec compte sans avoir été compté au départ. Idempotent.
        /// </summary>
        public static void NoterUnRepliSurLaRouteAvecCompte(string identifiant)
        {
            // Ignored unless the id is the current creature, it is still downloading and it wasn't
            // counted. After one call telechargementCompte is set, so repeats return early.
            if (string.IsNullOrEmpty(identifiant)
                || !string.Equals(identifiant, enCours, StringComparison.Ordinal)
                || etape != Etape.Telechargement || telechargementCompte)
            {
                return;
            }
            telechargementCompte = true;
            telechargements++;
            Debug.Log("[BBBUI2] " + Tag + " creature=" + identifiant
                + " repli=route-avec-compte telechargements=" + telechargements
                + "/" + MaximumParSession);
        }

        private static bool HorsDeLaBorneDeCompte(UI2CreaturesDeStudio.Creature creature)
        {
            // Exempt from the cap only outside derivative mode, and only when the roster delivers
            // this id with this hash.
            return !SOLVEDEX.CreationDerivatives.CreationDerivativesPolitique.ModeCapable
                && LivreParLeRoster(creature);
        }

        /// <summary>
        /// Impute sur le quota le débit du dérivé relevé pour la créature en cours.
        /// </summary>
        private static void CompterLeDebitDuDerive()
        {
            // Nothing is counted without a current creature, or when no debit is reported for it.
            if (enCours.Length == 0 || !UI2PaquetsDePersonnage.PrendreLeDebitDuDerive(enCours))
            {
                return;
            }
            telechargements++;
            Debug.Log("[BBBUI2] " + Tag + " creature=" + enCours + " fab=servi-debite"
                + " telechargements=" + telechargements + "/" + MaximumParSession);
        }

        private static bool LivreParLeRoster(UI2CreaturesDeStudio.Creature creature)
        {
            return SolvedexRosterDeStudio.Livre(creature.id, creature.packageSha256);
        }

        private static bool PaquetEnCache(UI2CreaturesDeStudio.Creature creature)
        {
            // Cached when the ready package has a non-empty hash equal to the served one, ignoring
            // case, or when a linked folder exists for that hash.
            string sha = creature.packageSha256 ?? string.Empty;
            if (string.Equals(UI2PaquetsDePersonnage.ShaPret(creature.id), sha, StringComparison.OrdinalIgnoreCase) && sha.Length > 0)
            {
                return true;
            }
            return UI2PaquetsDePersonnage.DossierDuLienSansHacher(sha).Length > 0;
        }

        private static bool GabaritPret(string identifiant, string sha, int rang)
        {
            // Rank is the position in the ordered list; -1 is passed where only residency should
            // count.
            var adresse = UI2PersonnagesRuntime.AdressePour(identifiant);
            var gabarit = UI2PersonnagesRuntime.GabaritResident(adresse);
            // Un gabarit résident fabriqué sous cette empreinte est prêt.
            if (gabarit != null && gabarit.Ok && UI2CreatureCatalog.EstResidente(adresse)
                && string.Equals(UI2PersonnagesRuntime.EmpreinteDeFabrication(adresse), sha, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Au-delà des places gardées en cache, ce qui se recharge sans
            // fabrique est tenu pour prêt.
            if (rang >= UI2CreatureCatalog.GabaritsDuStudioEnCache && RechargeableSansFabrique(sha))
            {
                return true;
            }
            return false;
        }

        private static bool RechargeableSansFabrique(string sha)
        {
            // In derivative mode a linked folder for the hash is enough; otherwise a kept
            // fabrication for the hash is required.
            if (SOLVEDEX.CreationDerivatives.CreationDerivativesPolitique.ModeCapable)
            {
                return UI2PaquetsDePersonnage.DossierDuLienSansHacher(sha).Length > 0;
            }
            return UI2FabricationsGardees.Existe(sha);
        }

        public static bool EstUnePremierePlace(string identifiant)
        {
            // True for a served creature ranked within the cached places. An id not in the list
            // gets rank Count, so it qualifies only if the cached count exceeds the list size.
            return !string.IsNullOrEmpty(identifiant)
                && UI2CreaturesDeStudio.EstServie(identifiant)
                && RangDansLOrdre(identifiant) < UI2CreatureCatalog.GabaritsDuStudioEnCache;
        }

        private static int RangDansLOrdre(string identifiant)
        {
            // Sorts the whole list on each call; an absent id gets the list length.
            var liste = Ordonner(UI2CreaturesDeStudio.Liste, Choisie());
            for (int i = 0; i < liste.Count; i++)
            {
                if (string.Equals(liste[i].id, identifiant, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return liste.Count;
        }

        private static string Choisie()
        {
            // The player's creature only while it is still served; otherwise empty, which puts no
            // creature first in Ordonner.
            string choisie = UI2Cosmetiques.CreatureDuJoueur;
            if (!UI2CreaturesDeStudio.EstServie(choisie))
            {
                return string.Empty;
            }
            return choisie;
        }

        private static bool PlanchesPretes(string identifiant, string sha)
        {
            // Views 0 and 1 cast to VueDePortrait; each must exist in memory or on disk for this
            // hash.
            for (int vue = 0; vue < 2; vue++)
            {
                var portrait = (VueDePortrait)vue;
                if (!UI2PersonnagesRuntime.PlancheEnMemoire(identifiant, portrait, sha)
                    && !UI2PortraitsRendus.ExisteSurLeDisque(identifiant, portrait, sha))
                {
                    return false;
                }
            }
            return true;
        }

        private static void PlanifierLesPlanches(string identifiant, string sha)
        {
            // Schedules only when one view is missing, using the fabrication hash recorded for the
            // address.
            if (!PlanchesPretes(identifiant, sha))
            {
                var adresse = UI2PersonnagesRuntime.AdressePour(identifiant);
                UI2PortraitsRendus.Planifier(identifiant, adresse, UI2PersonnagesRuntime.EmpreinteDeFabrication(adresse));
            }
        }

        private static bool LancerLaFabrication(string identifiant)
        {
            // Returns false for an unknown address or a missing backend, which makes the caller
            // close the creature as processed. The build runs as a coroutine on the backend object
            // and carries the current session number.
            string adresse = UI2CreatureCatalog.Adresse(identifiant);
            if (string.IsNullOrEmpty(adresse))
            {
                return false;
            }
            // Seule une adresse que ce lancement rend résidente peut être rendue ensuite.
            gabaritLance = UI2CreatureCatalog.EstResidente(adresse) ? string.Empty : adresse;
            var fabrication = Fabriquer(identifiant, adresse, session);
            var backend = UI2BackendClient.Courant;
            if (backend == null)
            {
                return false;
            }
            backend.StartCoroutine(fabrication);
            return true;
        }

        private static IEnumerator Fabriquer(string identifiant, string adresse, int sessionDuLancement)
        {
            // Waits for the catalog load to end, then reports the end only if no session change
            // happened in the meantime.
            yield return UI2CreatureCatalog.Charger(adresse, null, false);
            if (sessionDuLancement == session)
            {
                NoterLaFinDeFabrication(identifiant);
            }
        }

        /// <summary>
        /// Retire de la résidence le gabarit lancé par cette pré-chauffe quand il
        /// est au-delà des places gardées, rechargeable sans fabrique et ni porté
        /// par le joueur ni utilisé ailleurs.
        /// </summary>
        private static void RendreAuDelaDeLaBorne(int rang)
        {
            // Consumed first, so eviction is attempted at most once per launch.
            string lance = gabaritLance;
            gabaritLance = string.Empty;
            // Each condition spares the template: nothing launched here, a cached rank, nothing to
            // reload from, the player's creature, live clones, or a load in flight.
            if (lance.Length == 0 || rang < UI2CreatureCatalog.GabaritsDuStudioEnCache
                || !RechargeableSansFabrique(shaEnCours)
                || string.Equals(enCours, Choisie(), StringComparison.Ordinal)
                || UI2PersonnagesRuntime.ClonesVivants(lance) > 0
                // Un chargement de cette creature est en vol: l'expulser
                // couperait son chargement.
                || UI2PersonnagesRuntime.EnRoute(lance))
            {
                return;
            }
            // Removal from residence is followed by an eviction notice for the same address.
            UI2CreatureCatalog.RetirerDeLaResidence(lance);
            UI2PersonnagesRuntime.NotifierEviction(lance);
        }

        public static void NoterLaFinDeFabrication(string identifiant)
        {
            // Ignored unless the id is the current creature in the fabrication stage, so a late
            // call for a creature already closed has no effect.
            if (string.Equals(identifiant, enCours, StringComparison.Ordinal) && etape == Etape.Fabrication)
            {
                fabricationFinie = true;
            }
        }

        private static void Clore(string issue, bool traitee)
        {
            // Ends the current creature: logs the issue, marks it processed only when asked, and
            // resets the per-creature fields. Jitter, retries and telechargementCompte are left as
            // they are.
            Debug.Log("[BBBUI2] " + Tag + " creature=" + enCours + " issue=" + issue);
            if (traitee && enCours.Length > 0)
            {
                traitees.Add(enCours);
                restantsAuTitre.Remove(enCours);
            }
            enCours = string.Empty;
            shaEnCours = string.Empty;
            octetsDuPaquetEnCours = 0;
            etape = Etape.Repos;
            fabricationLancee = false;
            fabricationFinie = false;
            echeanceSuspendue = false;
            gabaritLance = string.Empty;
        }

        private static void OuvrirLEtapeDuTitre()
        {
            // Opens the title step and decides what it awaits. At most the player's creature is
            // awaited, and only when it is unprocessed, its package is already cached, and its
            // template or portraits are missing.
            etapeDuTitre = EtapeDuTitre.EnCours;
            debutDeLEtapeDuTitre = Maintenant();
            finDeLEtapeDuTitre = string.Empty;
            restantsAuTitre.Clear();
            string choisie = Choisie();
            porteeExaminee = choisie;
            var liste = UI2CreaturesDeStudio.Liste;
            for (int i = 0; i < liste.Count; i++)
            {
                var creature = liste[i];
                if (traitees.Contains(creature.id))
                {
                    continue;
                }
                // Seulement la créature du joueur : le reste viendra en arrière-plan.
                if (!string.Equals(creature.id, choisie, StringComparison.Ordinal))
                {
                    continue;
                }
                string sha = creature.packageSha256 ?? string.Empty;
                bool enCache = PaquetEnCache(creature);
                if (!enCache)
                {
                    continue;
                }
                if (GabaritPret(creature.id, sha, 0) && PlanchesPretes(creature.id, sha))
                {
                    continue;
                }
                restantsAuTitre.Add(creature.id);
            }
            // The total is fixed here; only AttendreLaCreaturePortee raises it later.
            totalDeLEtapeDuTitre = restantsAuTitre.Count;
            Debug.Log("[BBBUI2] " + Tag + " etape-du-titre=ouverte attendues=" + totalDeLEtapeDuTitre
                + " creatures=" + liste.Count
                + " choisie=" + (choisie.Length > 0 ? choisie : "(cast)")
                + " budget=" + BudgetDeLEtapeDuTitreSecondes.ToString("0.#", CultureInfo.InvariantCulture) + "s");
        }

        private static void SuivreLEtapeDuTitre()
        {
            // Closes the title step on budget overrun, on completion, or while downloads are at
            // rest. Otherwise it keeps the step open while the current creature or any other
            // awaited one remains.
            if (etapeDuTitre != EtapeDuTitre.EnCours)
            {
                return;
            }
            if (Maintenant() - debutDeLEtapeDuTitre > BudgetDeLEtapeDuTitreSecondes)
            {
                FinirLEtapeDuTitre("budget-depasse");
                return;
            }
            if (restantsAuTitre.Count > 0)
            {
                // Une créature qui n'est plus servie n'est plus attendue.
                restantsAuTitre.RemoveWhere(delegate(string id) { return !UI2CreaturesDeStudio.EstServie(id); });
            }
            AttendreLaCreaturePortee();
            // The current creature is awaited, so the step keeps waiting while it progresses.
            if (enCours.Length > 0 && restantsAuTitre.Contains(enCours))
            {
                return;
            }
            if (restantsAuTitre.Count == 0)
            {
                // Sans compte social chargé, l'étape laisse un court délai avant
                // de se fermer.
                if (string.IsNullOrEmpty(UI2Stubs.CompteDuSocialCharge)
                    && Maintenant() - debutDeLEtapeDuTitre < AttenteDeLaCreaturePorteeSecondes)
                {
                    return;
                }
                FinirLEtapeDuTitre("complete");
                return;
            }
            // Something is still awaited but downloads are resting, so the screen is released
            // rather than held for the rest period.
            if (Maintenant() < telechargementsPasAvant)
            {
                // Téléchargements au repos : le titre ne l'attend pas, on rend l'écran.
                FinirLEtapeDuTitre("telechargements-au-repos:" + raisonDuRepos);
            }
            // Sinon on attend: le prochain passage reprend ce que le client
            // n'avait pas le droit de télécharger.
        }

        /// <summary>
        /// Ajoute à l'étape du titre la créature du joueur quand elle change
        /// après l'ouverture et n'est pas encore prête.
        /// </summary>
        private static void AttendreLaCreaturePortee()
        {
            string choisie = Choisie();
            // Reacts only to a change of choice since the last check.
            if (string.Equals(choisie, porteeExaminee, StringComparison.Ordinal))
            {
                return;
            }
            porteeExaminee = choisie;
            if (choisie.Length == 0 || traitees.Contains(choisie) || restantsAuTitre.Contains(choisie))
            {
                return;
            }
            UI2CreaturesDeStudio.Creature creaturePortee;
            if (!UI2CreaturesDeStudio.TryTrouver(choisie, out creaturePortee))
            {
                return;
            }
            string sha = creaturePortee.packageSha256 ?? string.Empty;
            // Uncached creatures and creatures already ready are not awaited.
            if (!PaquetEnCache(creaturePortee)
                || GabaritPret(choisie, sha, 0) && PlanchesPretes(choisie, sha))
            {
                return;
            }
            restantsAuTitre.Add(choisie);
            // Raising the total along with the remaining set keeps the done count unchanged, since
            // done is the total minus the remaining count.
            totalDeLEtapeDuTitre++;
            Debug.Log("[BBBUI2] " + Tag + " etape-du-titre=attend-la-creature-portee creature="
                + choisie + " attendues=" + totalDeLEtapeDuTitre);
        }

        private static void FinirLEtapeDuTitre(string raison)
        {
            // Only an open step can close, so later calls keep the first reason.
            if (etapeDuTitre != EtapeDuTitre.EnCours)
            {
                return;
            }
            etapeDuTitre = EtapeDuTitre.Finie;
            finDeLEtapeDuTitre = raison ?? string.Empty;
            Debug.Log("[BBBUI2] " + Tag + " etape-du-titre=close raison=" + finDeLEtapeDuTitre
                + " ms=" + ((Maintenant() - debutDeLEtapeDuTitre) * 1000d).ToString("0", CultureInfo.InvariantCulture)
                + " pretes=" + FaitesDansLaListe() + "/" + UI2CreaturesDeStudio.Liste.Count
                + (enCours.Length > 0 ? " suite=arriere-plan en-cours=" + enCours : string.Empty));
        }

        private static void Suivre()
        {
            // Detects a session change through UI2Stubs.GenerationDeSession and resets state
            // unless the change is an adoption. Example: generation 5 without an account, then
            // generation 6 with one loaded, is adopted and keeps its state; a generation 7 after
            // that is cleared.
            int actuelle = UI2Stubs.GenerationDeSession;
            if (actuelle == generation)
            {
                return;
            }
            string compteActuel = UI2Stubs.CompteDuSocialCharge ?? string.Empty;
            // Une session ouverte sans compte qui en reçoit un ensuite est
            // adoptée au lieu d'être remise à zéro.
            bool adoption = generation != int.MinValue && compteSuivi.Length == 0 && compteActuel.Length > 0;
            generation = actuelle;
            compteSuivi = compteActuel;
            if (adoption)
            {
                Debug.Log("[BBBUI2] " + Tag + " session=adoptee raison=identite-etablie-apres-l-hydratation"
                    + " etape-du-titre=" + etapeDuTitre + " en-cours=" + (enCours.Length > 0 ? enCours : "(aucune)"));
                return;
            }
            Vider();
        }

        private static void Vider()
        {
            // Clears every per-session field and bumps session, so pending fabrications are
            // ignored. The pump, its tour, Passages, derniereAttente and the followed generation
            // are left alone.
            session++;
            restantsAuTitre.Clear();
            porteeExaminee = string.Empty;
            reprises.Clear();
            telechargements = 0;
            retenuesParLaBorne.Clear();
            enCours = string.Empty;
            shaEnCours = string.Empty;
            octetsDuPaquetEnCours = 0;
            telechargementCompte = false;
            etape = Etape.Repos;
            fabricationLancee = false;
            fabricationFinie = false;
            echeance = 0;
            echeanceSuspendue = false;
            traitees.Clear();
            gigues.Clear();
            telechargementsPasAvant = 0;
            raisonDuRepos = string.Empty;
            pannesDeSuite = 0;
            borneJournalisee = false;
            gabaritLance = string.Empty;
            etapeDuTitre = EtapeDuTitre.Aucune;
            debutDeLEtapeDuTitre = 0;
            totalDeLEtapeDuTitre = 0;
            finDeLEtapeDuTitre = string.Empty;
        }

        private static double Maintenant()
        {
            // Realtime since startup, unaffected by timeScale, so deadlines and backoff keep
            // running while the game clock is slowed or paused.
            return Time.realtimeSinceStartupAsDouble;
        }

        public static void ResetForTests()
        {
            // Also retires any running pump by moving tourDePompe forward, and forgets the
            // followed generation, so the next Suivre clears state again.
            Vider();
            generation = int.MinValue;
            compteSuivi = string.Empty;
            tourDePompe++;
            pompeEnRoute = false;
            derniereAttente = "(jamais)";
            BudgetDeLEtapeDuTitreSecondes = 15f;
        }

        public static void OuvrirLEtapeDuTitrePourTests()
        {
            // Runs Suivre first, so a pending session change doesn't clear the step just opened.
            Suivre();
            OuvrirLEtapeDuTitre();
        }

        public static void NoterDesArriveesPourTests(IList<string> nouvelles)
        {
            // Unlike NoterLaListe, it works outside play mode, leaves reprises untouched, opens no
            // title step and doesn't wake the pump.
            Suivre();
            float gigue = TirerUneGigue();
            for (int i = 0; nouvelles != null && i < nouvelles.Count; i++)
            {
                gigues[nouvelles[i]] = Maintenant() + gigue;
                traitees.Remove(nouvelles[i]);
            }
        }

        /// <summary>
        /// Title step state: Aucune until the step opens, EnCours while it waits, and Finie once it
        /// has closed for any reason.
        /// </summary>
        public enum EtapeDuTitre
        {
            Aucune,
            EnCours,
            Finie
        }
    }
}
