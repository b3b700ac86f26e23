/*
 * Prepares a newer shell version for installation without applying it. Executer is a coroutine
 * that drives Deroule, which runs guard checks, takes an exclusive lock file, receives and
 * verifies a signed manifest, finds out which listed files are missing, downloads and checks each
 * one, and then hands over. On Mac the handover is an assembly step and a relaunch handshake;
 * otherwise it is the swap program plus a written plan. Heavy steps run through Task.Run while the
 * coroutine polls every frame and checks Abandon. Each visible change to Etape, Echec or the
 * counters also increments revision, so a UI can poll Revision to see when to refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

using SOLVEDEX.MiseAJour;

namespace SOLVEDEX
{
    /// <summary>
    /// Préparation de la version neuve, sans jamais l'appliquer elle-même : garde-fous,
    /// verrou, manifeste signé, objets absents reçus puis vérifiés, enfin passation à
    /// l'échange. Un échec — motif attribué — ou une annulation arrêtent la préparation.
    /// </summary>
    public sealed class SolvedexPreparationDeCoquille
    {
        /// <summary>
        /// Reason codes that Echouer stores in Echec and writes to the ECHEC log line. Some paths
        /// pass through codes from other classes unchanged, such as the Mac probe result, the
        /// transport's Echec or the memorised Mac refusal.
        /// </summary>
        public const string MotifCoquilleIllisible = "coquille-illisible";
        public const string MotifPasPlusRecente = "pas-plus-recente";
        public const string MotifRacineIntrouvable = "racine-introuvable";
        public const string MotifVerrouOccupe = "verrou-occupe";
        public const string MotifEchangeEnAttente = "echange-en-attente";
        public const string MotifObjetCorrompu = "objet-corrompu";
        public const string MotifCheminTropLong = "chemin-trop-long";
        public const string MotifPointDAnalyse = "point-d-analyse-refuse";
        public const string MotifComparaisonImpossible = "comparaison-impossible";
        public const string MotifEcritureImpossible = "ecriture-impossible";
        public const string MotifDisqueInsuffisant = "disque-insuffisant";
        public const string MotifProgrammeAbsent = "programme-d-echange-absent";
        public const string MotifProgrammeAltere = "programme-d-echange-altere";
        public const string MotifLancementImpossible = "lancement-impossible";
        public const string MotifEnPartie = "en-partie";
        public const string MotifErreurInterne = "erreur-interne";

        /// <summary>Débit plancher pour le délai d'un objet : 2 Mbit/s.</summary>
        public const double DebitPlancherBitsParSeconde = 2_000_000;

        /// <summary>
        /// Prefix on every log line from this class, so a log filter can pick out one preparation
        /// attempt.
        /// </summary>
        private const string Tag = "[SolvedexMiseAJourCoquille]";

        /// <summary>
        /// mac is taken from env.Mac in the constructor. Each branch in this class tests mac for
        /// null to choose between the Mac layout (bundle, work folder) and the root-relative
        /// layout.
        /// </summary>
        private readonly SolvedexEnvironnementDeMiseAJourAuto env;
        private readonly SolvedexAgencementMac mac;
        private readonly string shellId;
        /// <summary>
        /// Annuler cancels this source. Its token goes to the comparison tasks and to the Mac
        /// assembly, and Abandon also polls it between frames.
        /// </summary>
        private readonly CancellationTokenSource annulation = new CancellationTokenSource();
        /// <summary>
        /// Change counter exposed through Revision. Poser, Echouer, Annulee, the counter updates
        /// and the progress callback all increment it, so a reader only has to compare it with the
        /// last value it saw.
        /// </summary>
        private volatile int revision;
        /// <summary>
        /// Null until the manifest has been verified. After that the comparison tasks and the Mac
        /// assembly read the file list from it.
        /// </summary>
        private SolvedexManifesteDeCoquille manifeste;
        /// <summary>
        /// Handle on the swap program. PreparerLEchange opens it, and it is kept until Deroule's
        /// finally block releases it, on success as well as on failure.
        /// </summary>
        private SolvedexFichierTenu programmeTenu;

        public SolvedexPreparationDeCoquille(SolvedexEnvironnementDeMiseAJourAuto env, string shellId)
        {
            // The constructor only stores references. Nothing is checked or written until a caller
            // iterates Executer.
            this.env = env;
            this.shellId = shellId;
            mac = env == null ? null : env.Mac;
        }

        public SolvedexEtapeDeMiseAJourAuto Etape { get; private set; }
        public string ShellId => shellId;
        public string Echec { get; private set; }
        /// <summary>
        /// The totals include objects already found complete in the preparation folder by the
        /// comparison. A resumed attempt therefore starts its progress above zero instead of
        /// starting again.
        /// </summary>
        public long OctetsATelecharger { get; private set; }
        public long OctetsRecus { get; private set; }
        public int FichiersATelecharger { get; private set; }
        public int FichiersRecus { get; private set; }
        public int Revision => revision;

        /// <summary>
        /// Only these four stages count as running. In any other stage, Annuler does nothing and
        /// the cancellation source stays untouched.
        /// </summary>
        public bool EnCours => Etape == SolvedexEtapeDeMiseAJourAuto.Verification ||
                               Etape == SolvedexEtapeDeMiseAJourAuto.Comparaison ||
                               Etape == SolvedexEtapeDeMiseAJourAuto.Telechargement ||
                               Etape == SolvedexEtapeDeMiseAJourAuto.Preparation;

        /// <summary>Clic « Annuler » : engagé à l'instant, appliqué dans les millisecondes.</summary>
        public void Annuler()
        {
            // Cancel only flags the token. Deroule notices it through Abandon on its next poll,
            // and the worker tasks notice it at their next ThrowIfCancellationRequested.
            if (EnCours) annulation.Cancel();
        }

        private bool Abandon()
        {
            // The user's cancel and the environment's EnPartie callback both count as abandoning.
            // An absent EnPartie callback counts as false.
            return annulation.IsCancellationRequested ||
                   (env.EnPartie != null && env.EnPartie());
        }

        /// <summary>
        /// Runs Deroule and any nested coroutine it yields on one explicit stack. For example, when
        /// Deroule yields BasculerMac(), that enumerator is pushed and its yields are forwarded.
        /// Once it ends, it is popped and Deroule resumes in the same frame.
        /// </summary>
        public IEnumerator Executer()
        {
            // Pile d'énumérateurs : les sous-coroutines sont déroulées ici ; une panne
            // imprévue termine la tentative sur un échec attribué — jamais de panne muette.
            var pile = new Stack<IEnumerator>();
            pile.Push(Deroule());
            while (pile.Count > 0)
            {
                var enumerateur = pile.Peek();
                bool bouge;
                object element = null;
                Exception panne = null;
                try
                {
                    // C# forbids a yield inside a try that has a catch. The step and its Current
                    // are therefore captured into locals here and acted on outside the try.
                    bouge = enumerateur.MoveNext();
                    if (bouge) element = enumerateur.Current;
                }
                catch (Exception ex)
                {
                    panne = ex;
                    bouge = false;
                }
                if (panne != null)
                {
                    while (pile.Count > 0) Fermer(pile.Pop());
                    Debug.LogWarning(Tag + " PANNE_IMPREVUE shell_id=" + shellId +
                                     " type=" + panne.GetType().Name +
                                     " consequence=ancienne-version-intacte_bouton-du-site");
                    // A stage that is already terminal is kept, so an exception thrown after a
                    // failure, a cancel or the handover does not replace the earlier outcome.
                    if (Etape != SolvedexEtapeDeMiseAJourAuto.Echec &&
                        Etape != SolvedexEtapeDeMiseAJourAuto.Annulee &&
                        Etape != SolvedexEtapeDeMiseAJourAuto.Redemarrage)
                        Echouer(MotifErreurInterne);
                    yield break;
                }
                if (!bouge)
                {
                    // A finished enumerator is removed and its parent resumes on the next loop
                    // pass, without spending a frame.
                    pile.Pop();
                    continue;
                }
                // Nested enumerators run in place. Any other value, such as null or whatever the
                // transport yields, goes up to Unity's scheduler.
                if (element is IEnumerator sous)
                    pile.Push(sous);
                else
                    yield return element;
            }
        }

        private static void Fermer(IEnumerator enumerateur)
        {
            // Disposing an unfinished iterator runs its pending finally blocks. An exception from
            // them is logged and swallowed, so the other enumerators on the stack are still
            // closed.
            try
            {
                (enumerateur as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                Debug.LogWarning(Tag + " FERMETURE_IMPOSSIBLE type=" + ex.GetType().Name);
            }
        }

        private IEnumerator Deroule()
        {
            // The locals are declared outside the try so the finally block can reach the lock. The
            // same reception variable is reused for each transport call.
            SolvedexReceptionDeCoquille reception = null;
            string manifesteRecu = null;
            string signatureRecue = null;
            FileStream verrou = null;
            try
            {
                // -------- Garde-fous en tête --------
                string refus = mac != null ? PreconditionsMac() : Preconditions();
                if (refus != null)
                {
                    Echouer(refus);
                    yield break;
                }

                // -------- Verrou : refus net avant toute écriture --------
                string refusVerrou = PrendreLeVerrou(out verrou);
                if (refusVerrou != null)
                {
                    Echouer(refusVerrou);
                    yield break;
                }

                // -------- Réception puis vérification du manifeste --------
                Poser(SolvedexEtapeDeMiseAJourAuto.Verification);
                // The variable is reset before each call. If the transport never calls back, it
                // stays null and Interrompue reports transport-ou-delai.
                reception = null;
                yield return env.Transport.RecevoirLeManifeste(shellId, r => reception = r);
                if (Interrompue(reception)) yield break;
                // Only the paths of the received files are kept. VerifierLeManifeste reads and
                // deletes both files whatever the outcome.
                manifesteRecu = reception.Chemin;
                reception = null;
                yield return env.Transport.RecevoirLaSignature(shellId, r => reception = r);
                if (Interrompue(reception)) yield break;
                signatureRecue = reception.Chemin;

                // When Abandon breaks this polling loop, the task is not awaited. It finishes on
                // its own and its result is never read.
                var calcul = Task.Run(() => VerifierLeManifeste(manifesteRecu, signatureRecue));
                while (!calcul.IsCompleted)
                {
                    if (Abandon()) break;
                    yield return null;
                }
                // Abandon is checked again after the loop, so a cancel that arrives together with
                // task completion still wins over the result.
                if (Abandon())
                {
                    Annulee();
                    yield break;
                }
                if (calcul.IsFaulted)
                {
                    Debug.LogWarning(Tag + " CONTROLE_MANIFESTE_IMPOSSIBLE type=" +
                                     calcul.Exception?.InnerException?.GetType().Name);
                    Echouer(MotifErreurInterne);
                    yield break;
                }
                var verification = calcul.Result;
                // Refusee is set only when the signed read was rejected. A local write failure
                // leaves it false, so the version is not marked as ignored through
                // IgnorerCetteVersion.
                if (verification.Motif != null)
                {
                    // Un manifeste absent, rejeté ou incohérent n'est pas une version disponible.
                    if (verification.Refusee)
                        env.IgnorerCetteVersion?.Invoke(shellId);
                    Echouer(verification.Motif);
                    yield break;
                }
                manifeste = verification.Manifeste;

                // -------- Comparaison : reprise = sauter les présents --------
                Poser(SolvedexEtapeDeMiseAJourAuto.Comparaison);
                // A failure here carries either a Refus, whose reason code is used as is, or any
                // other exception, which becomes comparaison-impossible. A cancel is already
                // caught by the Abandon check above.
                Task<Comparaison> comparaison = Task.Run(() => ComparerSelonLePoste());
                while (!comparaison.IsCompleted)
                {
                    if (Abandon()) break;
                    yield return null;
                }
                if (Abandon())
                {
                    Annulee();
                    yield break;
                }
                if (comparaison.IsFaulted)
                {
                    var refusComparaison = comparaison.Exception?.InnerException as Refus;
                    if (refusComparaison == null)
                        Debug.LogWarning(Tag + " COMPARAISON_IMPOSSIBLE type=" +
                                         comparaison.Exception?.InnerException?.GetType().Name);
                    Echouer(refusComparaison != null ? refusComparaison.Motif : MotifComparaisonImpossible);
                    yield break;
                }
                var passe = comparaison.Result;
                var aRecevoir = passe.ARecevoir;

                // For example, suppose three objects totalling 30 MB are already in the
                // preparation folder and four totalling 40 MB remain. FichiersATelecharger is 7,
                // FichiersRecus is 3, OctetsRecus is 30 MB and OctetsATelecharger is 70 MB. Files
                // already at their final place are not counted.
                FichiersATelecharger = passe.FichiersDejaRecus + aRecevoir.Count;
                FichiersRecus = passe.FichiersDejaRecus;
                OctetsRecus = passe.OctetsDejaRecus;
                OctetsATelecharger = passe.OctetsDejaRecus;
                foreach (var f in aRecevoir) OctetsATelecharger += f.Taille;
                revision++;

                // -------- Réception des objets absents --------
                if (aRecevoir.Count > 0)
                {
                    // Place libre : un octet de plus que l'objet le plus grand.
                    var plusGrand = 0L;
                    // Only the largest single object plus one byte is required, not the sum of all
                    // objects. For example, if the largest is 50 MB, 50 MB + 1 byte must be free
                    // in mac.Travail or env.Racine.
                    foreach (var f in aRecevoir)
                        if (f.Taille > plusGrand) plusGrand = f.Taille;
                    if (!PlaceParDefaut(mac != null ? mac.Travail : env.Racine, plusGrand + 1))
                    {
                        Echouer(MotifDisqueInsuffisant);
                        yield break;
                    }
                    Poser(SolvedexEtapeDeMiseAJourAuto.Telechargement);

                    // Objects are received one at a time. An Abandon seen at the top of an
                    // iteration breaks out of the loop, and the check after the loop turns it into
                    // Annulee.
                    foreach (var fichier in aRecevoir)
                    {
                        if (Abandon()) break;
                        // deja is the byte total before this object. The callback adds its report,
                        // clamped between 0 and the object's size: with deja at 30 MB, a 10 MB
                        // object and a report of 12 MB, OctetsRecus becomes 40 MB.
                        long deja = OctetsRecus;
                        string prepare;
                        string refusDestination;
                        if (mac != null)
                        {
                            // On Mac the object lands under mac.Preparation(shellId). Otherwise it
                            // lands at a root-relative path from FichierPrepare. In both cases the
                            // destination's parent is created and checked before anything is
                            // received.
                            prepare = SolvedexCoquilleMac.Joindre(mac.Preparation(shellId), fichier.Chemin);
                            refusDestination = PreparerLaDestinationMac(fichier.Chemin);
                        }
                        else
                        {
                            string relatif = SolvedexDossierDeMiseAJour.FichierPrepare(shellId, fichier.Chemin);
                            prepare = Complet(relatif);
                            refusDestination = PreparerLaDestination(relatif);
                        }
                        if (refusDestination != null)
                        {
                            Echouer(refusDestination);
                            yield break;
                        }

                        reception = null;
                        // The timeout passed to the transport grows with the object's size (see
                        // DelaiDUnObjet).
                        yield return env.Transport.RecevoirLObjet(
                            shellId, fichier, prepare, DelaiDUnObjet(fichier.Taille),
                            octets =>
                            {
                                OctetsRecus = deja + Math.Min(Math.Max(0L, octets), fichier.Taille);
                                revision++;
                            },
                            r => reception = r);
                        if (Interrompue(reception)) yield break;

                        // Objet entier + correspondance taille + SHA-256 avant toute validation.
                        var controleObjet = Task.Run(() => VerifierLObjet(prepare, fichier));
                        while (!controleObjet.IsCompleted)
                        {
                            if (Abandon()) break;
                            yield return null;
                        }
                        if (Abandon())
                        {
                            Annulee();
                            yield break;
                        }
                        if (controleObjet.IsFaulted || !controleObjet.Result)
                        {
                            Echouer(MotifObjetCorrompu);
                            yield break;
                        }
                        // After the check, the counter is set to the exact size, so the total does
                        // not depend on the last progress report the transport sent.
                        FichiersRecus++;
                        OctetsRecus = deja + fichier.Taille;
                        revision++;
                    }
                    // Catches the Abandon that broke out of the loop, which no per-object check
                    // inside the loop has handled.
                    if (Abandon())
                    {
                        Annulee();
                        yield break;
                    }
                }

                Poser(SolvedexEtapeDeMiseAJourAuto.Preparation);

                // The Mac branch always ends in this block. The swap program, the plan and the
                // waiting marker are used only when mac is null.
                if (mac != null)
                {
                    // -------- Assemblage hors du fil du jeu, puis échange Mac --------
                    SolvedexBilanDAssemblageMac bilan = null;
                    // Assembly receives the cancellation token. A non-null result is a reason code
                    // and goes straight into Echouer.
                    var assemblage = Task.Run(() =>
                    {
                        env.TemoinDuTravailLourd?.Invoke("assemblage");
                        return SolvedexEchangeMac.Assembler(manifeste, mac, shellId, annulation.Token, out bilan);
                    });
                    while (!assemblage.IsCompleted)
                    {
                        if (Abandon()) break;
                        yield return null;
                    }
                    if (Abandon())
                    {
                        Annulee();
                        yield break;
                    }
                    if (assemblage.IsFaulted)
                    {
                        Debug.LogWarning(Tag + " ASSEMBLAGE_IMPOSSIBLE type=" +
                                         assemblage.Exception?.InnerException?.GetType().Name);
                        Echouer(MotifErreurInterne);
                        yield break;
                    }
                    if (assemblage.Result != null)
                    {
                        Echouer(assemblage.Result);
                        yield break;
                    }
                    // Redemarrage is set before the handshake. If BasculerMac fails, its Echouer
                    // replaces this stage with Echec.
                    Poser(SolvedexEtapeDeMiseAJourAuto.Redemarrage);
                    // Executer pushes this enumerator and runs it in place, so the handshake's
                    // per-frame waits do not freeze the game.
                    yield return BasculerMac();
                    yield break;
                }

                // -------- Programme d'échange vérifié et plan écrit --------
                string programme;
                // programmeTenu is assigned through the out parameter, so the finally block
                // releases the handle even if a later step fails.
                string raisonProgramme = PreparerLEchange(out programme, out programmeTenu);
                if (raisonProgramme != null)
                {
                    Echouer(raisonProgramme);
                    yield break;
                }

                // An empty marker at the Attenteur path is created before launch. If the launch
                // fails right away, the marker is deleted again.
                if (!EcrireUnFichierVide(Complet(SolvedexDossierDeMiseAJour.Attenteur(shellId))))
                {
                    Echouer(MotifEcritureImpossible);
                    yield break;
                }

                var lancement = SolvedexEchangeFichierParFichier.LancerLaVersionNeuve(
                    env.Racine, shellId, out string erreurLancement, env.Cle, env.BaseEmbarquee,
                    env.CoquilleLocale);
                if (!lancement.Reussie)
                {
                    // Échec net avant lancement : la version ancienne reprend la main.
                    Supprimer(Complet(SolvedexDossierDeMiseAJour.Attenteur(shellId)));
                    Echouer(erreurLancement);
                    yield break;
                }
                Poser(SolvedexEtapeDeMiseAJourAuto.Redemarrage);
            }
            finally
            {
                verrou?.Dispose();
                programmeTenu?.Dispose();
                programmeTenu = null;
            }
        }

        /// <summary>
        /// Garde-fous de tête : version canonique et plus récente, racine et exécutable,
        /// aucun échange déjà en attente.
        /// </summary>
        private string Preconditions()
        {
            // The checks run in this order: both versions readable, shellId strictly newer, root,
            // current executable, transport and plan path usable, no pending swap marker. Last of
            // all, PreparerLaDestination creates the plan's parent folder.
            if (!SolvedexVersionDeCoquille.EstCanonique(shellId) ||
                !SolvedexVersionDeCoquille.EstCanonique(env.CoquilleLocale))
                return MotifCoquilleIllisible;
            if (!SolvedexVersionDeCoquille.EstStrictementPlusRecente(shellId, env.CoquilleLocale))
                return MotifPasPlusRecente;
            if (string.IsNullOrEmpty(env.Racine) ||
                !Directory.Exists(env.Racine) ||
                !SolvedexPlanDEchange.EstUnExecutableALaRacine(env.ExecutableActuel) ||
                env.Transport == null ||
                Complet(SolvedexDossierDeMiseAJour.Plan(shellId)) == null)
                return MotifRacineIntrouvable;
            // The presence of this marker under the root means a swap is already pending, so a new
            // preparation is refused instead of competing with it.
            if (File.Exists(Complet("Depannage/maj/echange-en-cours.txt")))
                return MotifEchangeEnAttente;
            return PreparerLaDestination(SolvedexDossierDeMiseAJour.Plan(shellId));
        }

        private string PreconditionsMac()
        {
            // The order matters. The memorised refusal is checked before any folder is created in
            // the work area; then Travail/shellId is created, the pending swap is checked, the
            // bundle is probed, and finally VerifierLaPreparation runs with its flag set to true.
            if (!SolvedexVersionDeCoquille.EstCanonique(shellId) ||
                !SolvedexVersionDeCoquille.EstCanonique(env.CoquilleLocale))
                return MotifCoquilleIllisible;
            if (!SolvedexVersionDeCoquille.EstStrictementPlusRecente(shellId, env.CoquilleLocale))
                return MotifPasPlusRecente;
            if (string.IsNullOrEmpty(mac.Bundle) ||
                !Directory.Exists(mac.Bundle))
                return "bundle-introuvable";
            if (SolvedexCoquilleMac.EstTransloque(mac.Bundle))
                return "translocation";
            if (env.Transport == null ||
                string.IsNullOrEmpty(mac.Travail) ||
                mac.Systeme == null ||
                env.Relanceur == null ||
                !SolvedexLecteurDeManifesteDeCoquille.EstUnExecutableDeBundleMac(env.ExecutableActuel))
                return MotifRacineIntrouvable;
            // Refus durable : arrêt avant toute création de dossier dans le travail.
            string motifMemorise;
            if (SolvedexRefusDurableMac.Ferme(
                    SolvedexRefusDurableMac.VersionRefusee(mac.Travail, mac.Installation, out motifMemorise),
                    shellId))
            {
                // A memorised reason is returned as is only when EstUnCode accepts it. Any other
                // stored text becomes the generic droits-insuffisants.
                return SolvedexResultatDEchange.EstUnCode(motifMemorise, false)
                    ? motifMemorise
                    : "droits-insuffisants";
            }
            string sonde;
            try
            {
                Directory.CreateDirectory(Path.Combine(mac.Travail, shellId));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return MotifEcritureImpossible;
            }
            // Échange déjà engagé localement : on s'arrête net.
            if (File.Exists(mac.DansLeTravail("echange-en-cours.txt")))
                return MotifEchangeEnAttente;
            sonde = SolvedexCoquilleMac.Sonder(mac.Bundle, mac.Systeme);
            if (sonde != null)
            {
                // Only durable probe reasons are memorised. Later attempts for the same shellId
                // then stop at the Ferme check above, without probing again.
                if (SolvedexRefusDurableMac.EstUnMotifDurable(sonde))
                    SolvedexRefusDurableMac.Memoriser(mac.Travail, mac.Installation, shellId, sonde);
                return sonde;
            }
            return SolvedexCoquilleMac.VerifierLaPreparation(mac, shellId, true);
        }

        /// <summary>Confinement et dossier parent dans la préparation Mac : refus net, sinon <c>null</c>.</summary>
        private string PreparerLaDestinationMac(string chemin)
        {
            // Returns null when the object's destination is usable. The too-long check, the
            // preparation check and the SansPointDAnalyse check all run before the parent
            // directory is created.
            string preparation = mac.Preparation(shellId);
            string complet = SolvedexCoquilleMac.Joindre(preparation, chemin);
            if (complet == null)
                return MotifCheminTropLong;
            string refus = SolvedexCoquilleMac.VerifierLaPreparation(mac, shellId, false);
            if (refus != null)
                return refus;
            if (!SolvedexCheminDeCoquille.SansPointDAnalyse(preparation, chemin))
                return MotifPointDAnalyse;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(complet));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return MotifEcritureImpossible;
            }
            // The SansPointDAnalyse check is repeated once the parent directory exists, so the
            // path is examined again in its on-disk state.
            if (!SolvedexCheminDeCoquille.SansPointDAnalyse(preparation, chemin))
                return MotifPointDAnalyse;
            return null;
        }

        /// <summary>Échange Mac : relance demandée puis acquittée, puis copie. Coroutine :
        /// l'attente de l'acquittement ne fige pas le jeu.</summary>
        private IEnumerator BasculerMac()
        {
            // The steps run in order: request the relaunch with a new handle, poll each frame for
            // acknowledgement, conclude, close the listeners, then swap. Every failure before
            // Echanger leaves the current bundle as it was and goes through Echouer.
            Debug.Log(Tag + " ECHANGE_MAC_DEBUT shell_id=" + shellId +
                      " ancien=" + env.CoquilleLocale);
            var relanceur = env.Relanceur;
            var poignee = SolvedexPoigneeDeRelance.Nouvelle(mac.Travail);
            bool demande;
            try
            {
                demande = relanceur.Lancer(mac.Bundle, poignee);
            }
            catch (Exception ex)
            {
                Debug.LogWarning(Tag + " RELANCE_MAC_IMPOSSIBLE type=" + ex.GetType().Name);
                demande = false;
            }
            if (!demande)
            {
                // Relance non lancée : rien n'est touché, le jeu reste ouvert.
                SolvedexCoquilleMac.Journaliser(mac.Travail, "relance=non-lancee shell_id=" + shellId);
                Echouer("relance-non-lancee");
                yield break;
            }
            var attente = System.Diagnostics.Stopwatch.StartNew();
            string signal;
            string donnee = null;
            while (true)
            {
                // Juger is polled once per frame. Any signal other than attente ends the loop, and
                // a timeout ends it with the signal still attente, leaving the verdict to
                // Conclure.
                signal = SolvedexPassationMac.Juger(poignee, relanceur, out donnee);
                if (signal != "attente") break;
                // Attente bornée, vie du jeu pas bloquée.
                if (attente.Elapsed.TotalSeconds >= env.DelaiDAcquittementSecondes) break;
                yield return null;
            }
            // Conclure returns null only when the relaunch is acknowledged. Any other result is a
            // reason code, and the swap is not attempted.
            string acquittement = SolvedexPassationMac.Conclure(
                poignee, relanceur, mac.Travail, signal, donnee);
            if (acquittement != null)
            {
                Debug.LogWarning(Tag + " RELANCE_MAC_NON_ACQUITTEE shell_id=" + shellId +
                                 " motif=" + acquittement +
                                 " acquittement=" + (donnee ?? "absent") +
                                 " consequence=rien-n-est-touche_le-jeu-reste-ouvert");
                Echouer(acquittement);
                yield break;
            }
            Debug.Log(Tag + " RELANCE_MAC_ACQUITTEE shell_id=" + shellId +
                      " ms=" + ((long)attente.Elapsed.TotalMilliseconds)
                                                .ToString(
                                                    System.Globalization.CultureInfo.InvariantCulture) +
                      " consequence=le-script-veille");
            // Fermeture des écouteurs avant la copie ; une panne ne retarde jamais l'échange.
            try
            {
                // An exception from the close callback is logged and ignored, so the swap still
                // goes ahead.
                env.FermerAvantLEchange?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogWarning(Tag + " FERMETURE_AVANT_ECHANGE_IMPOSSIBLE type=" + ex.GetType().Name);
            }

            Debug.Log(Tag + " ECHANGE_MAC_IMMINENT shell_id=" + shellId +
                      " consequence=apres-l-echange-le-resultat-puis-_exit");
            string refus2 = SolvedexEchangeMac.Echanger(mac, shellId, env.CoquilleLocale, relanceur);
            // A null from Echanger means the swap was accepted. The coroutine ends with Etape
            // still at Redemarrage.
            if (refus2 == null) yield break;
            Debug.LogWarning(Tag + " ECHANGE_MAC_REFUSE shell_id=" + shellId +
                             " motif=" + refus2 +
                             (SolvedexRefusDurableMac.EstUnMotifDurable(refus2)
                                 ? " refus=durable"
                                 : string.Empty) +
                             " consequence=le-jeu-se-ferme_l-ancienne-version-est-relancee");
            bool termine;
            try
            {
                // After a refused swap, the relauncher is asked to end the process. The refusal is
                // shown as a failure only when that request reports false or throws.
                termine = relanceur.Terminer(0, false);
            }
            catch (Exception ex)
            {
                Debug.LogWarning(Tag + " FIN_IMPOSSIBLE type=" + ex.GetType().Name);
                termine = false;
            }
            if (!termine) Echouer(refus2);
        }

        /// <summary>
        /// Prend le verrou exclusif de la préparation ; occupé = refus net.
        /// </summary>
        private string PrendreLeVerrou(out FileStream verrou)
        {
            // FileShare.None makes any other open of the same file fail with IOException, which is
            // reported as verrou-occupe. The lock is the open handle, not the file's existence,
            // because OpenOrCreate accepts a leftover file.
            verrou = null;
            try
            {
                verrou = new FileStream(mac != null
                        ? mac.DansLeTravail("verrou")
                        : Complet("Depannage/maj/verrou"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return MotifVerrouOccupe;
            }
        }

        private VerificationDuManifeste VerifierLeManifeste(string manifesteRecu, string signatureRecue)
        {
            // The manifest is capped at 1 MiB and the signature at 4096 bytes. A missing,
            // oversized or unreadable file becomes null and is then judged by VerifierPuisLire.
            // Both received files are deleted right after reading, before the result is known.
            env.TemoinDuTravailLourd?.Invoke("manifeste");
            var octets = LireBorne(manifesteRecu, 1048576L);
            var signature = LireBorne(signatureRecue, 4096L);
            Supprimer(manifesteRecu);
            Supprimer(signatureRecue);
            var lecture = SolvedexLecteurDeManifesteDeCoquille.VerifierPuisLire(
                octets, signature, env.Cle,
                new SolvedexAttentesDuManifeste
                {
                    BaseEmbarquee = env.BaseEmbarquee,
                    CoquilleAttendue = shellId,
                    CoquilleLocale = env.CoquilleLocale,
                    ExecutableAttendu = env.ExecutableActuel,
                    Plateforme = mac != null ? "macos" : null,
                });
            // A rejected signature or a failed expectation is marked Refusee, which lets Deroule
            // mark the version as ignored.
            if (!lecture.Reussie)
                return new VerificationDuManifeste
                {
                    Motif = lecture.Motif,
                    Refusee = true
                };
            string ecriture;
            if (mac != null)
            {
                // The signed bytes and then the signature are written into the Mac preparation.
                // The && skips the signature write when the manifest write fails.
                bool okM = SolvedexCoquilleMac.EcrireAtomiquement(
                    mac.ManifestePrepare(shellId), lecture.Manifeste.OctetsSignes()) &&
                    SolvedexCoquilleMac.EcrireAtomiquement(
                        mac.SignaturePreparee(shellId), signature);
                return new VerificationDuManifeste { Motif = okM ? null : MotifEcritureImpossible, Manifeste = lecture.Manifeste };
            }
            else
            {
                ecriture = EcrireAtomiquement(SolvedexDossierDeMiseAJour.ManifestePrepare(shellId),
                    lecture.Manifeste.OctetsSignes());
            }
            // Through ??, the signature is written only when the manifest write returned null.
            // Otherwise the manifest write's reason is reported.
            return new VerificationDuManifeste
            {
                Motif = ecriture ?? EcrireAtomiquement(
                    SolvedexDossierDeMiseAJour.SignaturePreparee(shellId), signature),
                Manifeste = lecture.Manifeste
            };
        }

        private sealed class VerificationDuManifeste
        {
            /// <summary>
            /// Motif is null on success. Refusee separates a manifest rejected on its content from
            /// a local write failure.
            /// </summary>
            public string Motif;
            public bool Refusee;
            public SolvedexManifesteDeCoquille Manifeste;
        }

        /// <summary>
        /// Runs on a pool thread. Both comparers throw OperationCanceledException once the token is
        /// cancelled.
        /// </summary>
        private Comparaison ComparerSelonLePoste() => mac != null
                ? ComparerMac(annulation.Token)
                : Comparer(annulation.Token);

        /// <summary>Qui est déjà à la bonne place, qui reste à recevoir — par preuve de contenu.</summary>
        private Comparaison Comparer(CancellationToken jeton)
        {
            // Each file ends up in one of three cases. Already correct at its final path: skipped
            // and not counted. Already complete in the preparation folder: counted as received.
            // Otherwise: added to the list to receive. An unusable path throws Refus and stops the
            // whole comparison.
            env.TemoinDuTravailLourd?.Invoke("comparaison");
            var aRecevoir = new List<SolvedexFichierDeCoquille>();
            var octets = 0L;
            var compte = 0;
            foreach (var fichier in manifeste.Fichiers)
            {
                jeton.ThrowIfCancellationRequested();
                var prepare = SolvedexDossierDeMiseAJour.FichierPrepare(shellId, fichier.Chemin);
                var final = Complet(fichier.Chemin);
                var depose = Complet(prepare);
                if (final == null || depose == null)
                    throw new Refus(MotifCheminTropLong);
                if (!SolvedexCheminDeCoquille.SansPointDAnalyse(env.Racine, fichier.Chemin) ||
                    !SolvedexCheminDeCoquille.SansPointDAnalyse(env.Racine, prepare))
                    throw new Refus(MotifPointDAnalyse);
                // The final place is checked first, so a file that is both installed and prepared
                // is skipped rather than counted as received.
                if (SolvedexComparaisonDeFichier.Correspond(final, fichier))
                    continue; // déjà en place
                if (SolvedexComparaisonDeFichier.Correspond(depose, fichier))
                {
                    octets += fichier.Taille;
                    compte++;
                    continue;
                }
                aRecevoir.Add(fichier);
            }
            return new Comparaison
            {
                ARecevoir = aRecevoir,
                OctetsDejaRecus = octets,
                FichiersDejaRecus = compte
            };
        }

        private Comparaison ComparerMac(CancellationToken jeton)
        {
            // Unlike Comparer, the preparation is checked first. A file matching only in the
            // current bundle is counted as to recopy, not as to download, and appears in no
            // progress total.
            env.TemoinDuTravailLourd?.Invoke("comparaison");
            var prepare = mac.Preparation(shellId);
            var aRecevoir = new List<SolvedexFichierDeCoquille>();
            var c = new Comparaison { ARecevoir = aRecevoir };
            foreach (var fichier in manifeste.Fichiers)
            {
                jeton.ThrowIfCancellationRequested();
                var final = SolvedexCoquilleMac.Joindre(mac.Bundle, fichier.Chemin);
                var depose = SolvedexCoquilleMac.Joindre(prepare, fichier.Chemin);
                if (final == null || depose == null)
                    throw new Refus(MotifCheminTropLong);
                if (!SolvedexCheminDeCoquille.SansPointDAnalyse(mac.Bundle, fichier.Chemin) ||
                    !SolvedexCheminDeCoquille.SansPointDAnalyse(prepare, fichier.Chemin))
                    throw new Refus(MotifPointDAnalyse);
                if (SolvedexComparaisonDeFichier.Correspond(depose, fichier))
                {
                    // Objets déjà reçus dans la préparation
                    c.OctetsDejaRecus += fichier.Taille;
                    c.FichiersDejaRecus++;
                }
                else if (SolvedexComparaisonDeFichier.Correspond(final, fichier))
                {
                    // Fichiers à recopier depuis le bundle
                    c.OctetsARecopier += fichier.Taille;
                    c.FichiersARecopier++;
                }
                else
                {
                    aRecevoir.Add(fichier);
                }
            }
            return c;
        }

        private sealed class Comparaison
        {
            /// <summary>
            /// Only ARecevoir and the already-received totals feed Deroule's counters.
            /// </summary>
            public List<SolvedexFichierDeCoquille> ARecevoir;
            public long OctetsDejaRecus;
            public int FichiersDejaRecus;
            public long OctetsARecopier;
            public int FichiersARecopier;
        }

        private sealed class Refus : Exception
        {
            /// <summary>
            /// Carries a reason code out of a task. Deroule finds it as the InnerException of the
            /// task's aggregated exception.
            /// </summary>
            public Refus(string motif) : base(motif)
            {
                Motif = motif;
            }

            public string Motif { get; }
        }

        /// <summary>
        /// Contrôle de l'objet reçu : taille exacte puis SHA-256 — contraire, <c>false</c>.
        /// </summary>
        private bool VerifierLObjet(string prepare, SolvedexFichierDeCoquille fichier)
        {
            // Reuses the same Correspond test as the comparison, so an object accepted here also
            // counts as present in a later resumed comparison.
            env.TemoinDuTravailLourd?.Invoke("objet");
            return SolvedexComparaisonDeFichier.Correspond(prepare, fichier);
        }

        /// <summary>
        /// Programme d'échange : <c>SolvedexMiseAJour.exe</c> est vérifié contre le manifeste
        /// installé et tenu ouvert, puis le plan d'échange est écrit.
        /// </summary>
        private string PreparerLEchange(out string programme, out SolvedexFichierTenu tenu)
        {
            // The program must exist under the root and pass SansPointDAnalyse.
            // PoserLeProgrammeNeuf runs before the installed manifest is read. When that manifest
            // or its entry for the program is absent, the content check is skipped.
            tenu = null;
            programme = Complet("SolvedexMiseAJour.exe");
            if (programme == null || !File.Exists(programme) ||
                !SolvedexCheminDeCoquille.SansPointDAnalyse(env.Racine, "SolvedexMiseAJour.exe"))
                return MotifProgrammeAbsent;
            SolvedexMiseAJourAuDemarrage.PoserLeProgrammeNeuf(
                env.Racine, env.Cle, env.BaseEmbarquee, env.CoquilleLocale);
            var manifesteActuel = SolvedexMiseAJourAuDemarrage.LireLeManifesteInstalle(
                env.Racine, env.Cle, env.BaseEmbarquee, env.CoquilleLocale);
            var programmeManifeste = manifesteActuel?.Trouver("SolvedexMiseAJour.exe");
            SolvedexFichierTenu.Issue issue = default;
            if (SolvedexEcritureSure.EstWindows)
            {
                // On Windows the program is opened and held, and Porte checks its size and SHA-256
                // through that same handle. Elsewhere, Correspond checks it by path with no handle
                // kept.
                tenu = SolvedexFichierTenu.Ouvrir(programme, false, ref issue);
                // Indisponible maps to lancement-impossible, and any other failure to open maps to
                // programme-d-echange-absent.
                if (tenu == null) return issue == SolvedexFichierTenu.Issue.Indisponible
                    ? MotifLancementImpossible : MotifProgrammeAbsent;
                if (programmeManifeste != null && !tenu.Porte(programmeManifeste.Taille, programmeManifeste.Sha256))
                {
                    tenu.Dispose();
                    tenu = null;
                    return MotifProgrammeAltere;
                }
            }
            else if (programmeManifeste != null &&
                     !SolvedexComparaisonDeFichier.Correspond(programme, programmeManifeste))
                return MotifProgrammeAltere;
            string refusePlus;
            try
            {
                // An InvalidOperationException from building or writing the plan becomes
                // erreur-interne. On any plan failure the held handle is released and the out
                // parameter is set to null.
                refusePlus = EcrireAtomiquement(SolvedexDossierDeMiseAJour.Plan(shellId),
                    new SolvedexPlanDEchange(shellId, env.CoquilleLocale, env.ExecutableActuel).EnOctets());
            }
            catch (InvalidOperationException)
            {
                refusePlus = MotifErreurInterne;
            }
            if (refusePlus != null && tenu != null)
            {
                tenu.Dispose();
                tenu = null;
            }
            return refusePlus;
        }

        private void Poser(SolvedexEtapeDeMiseAJourAuto etape)
        {
            // Every stage change goes through here, so Revision always moves with Etape.
            Etape = etape;
            revision++;
        }

        private void Echouer(string motif)
        {
            // A null or empty reason becomes erreur-interne. For example, a failed launch that
            // leaves erreurLancement null still records a reason.
            Echec = string.IsNullOrEmpty(motif) ? MotifErreurInterne : motif;
            Etape = SolvedexEtapeDeMiseAJourAuto.Echec;
            revision++;
            Debug.LogWarning(Tag + " ECHEC shell_id=" + shellId + " motif=" + Echec +
                             " consequence=ancienne-version-intacte_bouton-du-site");
        }

        private void Annulee()
        {
            // The cause is logged as en-partie when EnPartie reports true at this moment, and as
            // joueur otherwise. Received objects are left in place for the next comparison.
            bool enPartie = env.EnPartie != null && env.EnPartie();
            Etape = SolvedexEtapeDeMiseAJourAuto.Annulee;
            revision++;
            Debug.Log(Tag + " ANNULEE shell_id=" + shellId + " cause=" +
                      (enPartie ? MotifEnPartie : "joueur") +
                      " consequence=fichiers-recus-gardes-pour-la-reprise");
        }

        private bool Interrompue(SolvedexReceptionDeCoquille reception)
        {
            // Returns true when the step must stop, after recording Annulee or Echec. It returns
            // false only for a reception that exists and succeeded.
            if (Abandon())
            {
                Annulee(); // l'abandon prime sur l'erreur de la réception interrompue
                return true;
            }
            if (reception == null || !reception.Reussie)
            {
                Echouer(reception == null ? "transport-ou-delai" : reception.Echec);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The result can be null, which callers treat as chemin-trop-long.
        /// </summary>
        private string Complet(string relatif) => SolvedexCheminDeCoquille.Joindre(env.Racine, relatif);

        /// <summary>Confinement + point d'analyse + création du dossier parent : refus net, sinon <c>null</c>.</summary>
        private string PreparerLaDestination(string relatif)
        {
            // The folder is the text before the last '/'. For a/b/c.bin it is a/b. For plan.txt,
            // or a path whose only '/' is at index 0, it is null, and no directory is created or
            // checked.
            if (Complet(relatif) == null)
                return MotifCheminTropLong;
            int point = relatif.LastIndexOf('/');
            string dossier = point > 0 ? relatif.Substring(0, point) : null;
            if (!SolvedexCheminDeCoquille.SansPointDAnalyse(env.Racine, relatif) ||
                (dossier != null && !SolvedexCheminDeCoquille.SansPointDAnalyse(env.Racine, dossier)))
                return MotifPointDAnalyse;
            try
            {
                if (dossier != null)
                    Directory.CreateDirectory(Complet(dossier));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return MotifEcritureImpossible;
            }
            // The folder is checked again after creation, as in PreparerLaDestinationMac.
            if (dossier != null && !SolvedexCheminDeCoquille.SansPointDAnalyse(env.Racine, dossier))
                return MotifPointDAnalyse;
            return null;
        }

        /// <summary>Écriture atomique : fichier entier ou rien ; <c>null</c> en cas de réussite, motif sinon.</summary>
        private string EcrireAtomiquement(string relatif, byte[] octets)
        {
            // The destination is prepared first, and its reason is returned unchanged. A non-null
            // result from SolvedexEcritureSure.Ecrire becomes ecriture-impossible.
            string preparation = PreparerLaDestination(relatif);
            if (preparation != null) return preparation;
            var cible = Complet(relatif);
            return SolvedexEcritureSure.Ecrire(cible, octets, null) == null
                ? null
                : MotifEcritureImpossible;
        }

        /// <summary>
        /// Returns true only when SolvedexEcritureSure.Ecrire reports no error for the zero-length
        /// file.
        /// </summary>
        private static bool EcrireUnFichierVide(string chemin) =>
            SolvedexEcritureSure.Ecrire(chemin, new byte[0], null) == null;

        /// <summary>Lecture bornée : octets, ou <c>null</c> si absent ou au-delà du plafond.</summary>
        private static byte[] LireBorne(string chemin, long plafond)
        {
            // The length is compared with the cap before reading. For example, a 2 MB manifest
            // returns null without being loaded.
            try
            {
                var info = new FileInfo(chemin);
                if (!info.Exists || info.Length > plafond) return null;
                return File.ReadAllBytes(chemin);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static void Supprimer(string chemin)
        {
            try
            {
                // Best effort: a missing path is ignored, and IO or access errors are swallowed.
                if (chemin != null && File.Exists(chemin)) File.Delete(chemin);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        private static bool PlaceParDefaut(string chemin, long octets)
        {
            // The detail from PlaceSuffisante is discarded; only the yes-or-no answer is used.
            return SolvedexTelechargementBorne.PlaceSuffisante(chemin, octets, out _);
        }

        /// <summary>
        /// Délai d'un objet = 30 s + sa taille au débit plancher ; il ne rattrape que le
        /// blocage sans un mot.
        /// </summary>
        public static int DelaiDUnObjet(long taille)
        {
            // For example, 100,000,000 bytes is 800,000,000 bits, which take 400 seconds at 2
            // Mbit/s, so the timeout is 430 seconds. A negative or zero size gives 30, and the
            // result is clamped to int.MaxValue.
            double secondes = 30.0 + Math.Max(0L, taille) * 8.0 / DebitPlancherBitsParSeconde;
            return (int)Math.Min(int.MaxValue, Math.Ceiling(secondes));
        }
    }
}
