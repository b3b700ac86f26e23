/*
 * Keeps one shared clock for UI motion on top of DOTween, and holds the timing tables that go with
 * it. In normal play, tweens update on Unity's unscaled clock and PasDeTemps reads
 * Time.unscaledDeltaTime, capped by Budget.PasDeTempsMax. Setting ModeBanc switches to a bench
 * mode: DOTween's default update type becomes Manual, and each AvancerLeBanc call moves all of
 * these forward by one chosen step, in a fixed order: tweens, hand-pumped coroutines, registered
 * ISource objects, the Reflets scheduler, then published globals. Preparer and Minuterie read the
 * mode when they are called, so ModeBanc must be set before tweens are built. Preparer tags tweens
 * with a private id, and Suspendre, Reprendre and TweensDeLaFacadeQuiJouent act only on tagged
 * tweens. The nested static classes and arrays are constant data: durations, scales, distances,
 * eases, budgets, reward tiers, exemptions and choreography sheets.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DG.Tweening;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Every member is static, so all callers share one mode, one clock, one source list and one
    /// pause state for the whole process.
    /// </summary>
    public static class UI2Mouvement
    {
        /// <summary>
        /// Backing field for ModeBanc. While it is true, the step, the frame counter and the bench
        /// time change only through AvancerLeBanc.
        /// </summary>
        private static bool modeBanc;
        /// <summary>
        /// Last step given to AvancerLeBanc, after clamping to zero or more. PasDeTemps returns it
        /// in bench mode, and each ModeBanc change resets it to 0.
        /// </summary>
        private static float pasDuBanc;
        /// <summary>
        /// Running sum of clamped bench steps. For example, three calls with 0.016 leave it at
        /// 0.048. It only grows inside AvancerLeBanc, which returns early outside bench mode, and
        /// each mode change resets it, so outside bench mode it stays 0.
        /// </summary>
        private static float tempsDuBanc;
        /// <summary>
        /// Bench frame counter. AvancerLeBanc adds one per call, even for a step of 0, and Image
        /// reports it instead of Time.frameCount while bench mode is on.
        /// </summary>
        private static int imageDuBanc;
        /// <summary>
        /// Global pause flag. In normal mode it makes PasDeTemps return 0, and Inscrire uses it to
        /// suspend a source at once if the source registers during a pause. Bench mode ignores it
        /// when reporting the step.
        /// </summary>
        private static bool suspendue;
        /// <summary>
        /// DOTween.defaultUpdateType as it was when bench mode was entered, put back on exit. The
        /// early return in the ModeBanc setter stops a second "true" from overwriting it with
        /// Manual.
        /// </summary>
        private static UpdateType typeAvantLeBanc = UpdateType.Normal;
        /// <summary>
        /// Private object used as the id of every tween that Preparer prepares. Tween.id is typed
        /// object, so the == tests against it compare references, and only this facade's tweens
        /// match.
        /// </summary>
        private static readonly object etiquette = new object();
        /// <summary>
        /// Reflection handle on DOTween's non-public instance field "updateType" of Tween. If the
        /// lookup returns null, TuerLesTweensManuels finds no tween to kill, because the null check
        /// comes before GetValue.
        /// </summary>
        private static readonly FieldInfo ChampTypeDeMiseAJour = typeof(Tween).GetField("updateType", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Coroutines stepped by hand in bench mode, each paired with its host behaviour. Filled by
        /// Lancer, advanced and pruned by PomperLesRoutines, and cleared on every mode change, so
        /// routines pending at that moment are dropped, not handed to Unity.
        /// </summary>
        private static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> routinesDuBanc = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
        /// <summary>
        /// Registered sources, kept free of duplicates and nulls by Inscrire. AvancerLeBanc
        /// advances them, and Suspendre and Reprendre toggle them.
        /// </summary>
        private static readonly List<ISource> sources = new List<ISource>();
        /// <summary>
        /// Tweens paused by the last Suspendre call. Reprendre replays the ones still active and
        /// then empties the list.
        /// </summary>
        private static readonly List<Tween> suspendus = new List<Tween>();

        /// <summary>
        /// Shared reflection scheduler. AvancerLeBanc advances it with the same step as everything
        /// else in a bench frame.
        /// </summary>
        public static readonly OrdonnanceurDeReflets Reflets = new OrdonnanceurDeReflets();

        /// <summary>
        /// Switches between the normal clock and the hand-driven bench clock. Each real change
        /// resets the step, the time, the frame counter and the pending coroutines.
        /// </summary>
        public static bool ModeBanc
        {
            get => modeBanc;
            set
            {
                // Setting the value it already has does nothing. Without this, a second "true"
                // would save Manual as the type to restore, and leaving bench mode would keep
                // DOTween in Manual.
                if (value == modeBanc)
                {
                    return;
                }

                if (value)
                {
                    // The old default is saved before it is overwritten. Tweens created after this
                    // line with DOTween's default update type need ManualUpdate to move, and
                    // AvancerLeBanc supplies it.
                    typeAvantLeBanc = DOTween.defaultUpdateType;
                    DOTween.defaultUpdateType = UpdateType.Manual;
                }
                else
                {
                    // The saved default is restored first, then every tween still set to Manual is
                    // killed. After leaving bench mode nothing calls ManualUpdate, so those tweens
                    // would stay frozen forever.
                    DOTween.defaultUpdateType = typeAvantLeBanc;
                    TuerLesTweensManuels();
                }

                // The flag is written after the DOTween change in both branches, then the counters
                // and routine list start from zero. Each bench session therefore begins at frame 0
                // and time 0.
                modeBanc = value;
                routinesDuBanc.Clear();
                pasDuBanc = 0f;
                tempsDuBanc = 0f;
                imageDuBanc = 0;
            }
        }

        /// <summary>
        /// Kills every active tween whose private update type is Manual, whether playing or paused.
        /// Kill(false) ends them where they are without jumping to their end state. The ModeBanc
        /// setter calls this on leaving bench mode.
        /// </summary>
        private static void TuerLesTweensManuels()
        {
            // Playing and paused tweens are gathered into one local list, so both groups go
            // through a single pass.
            var tweens = new List<Tween>();
            List<Tween> enCours = DOTween.PlayingTweens();
            List<Tween> enPause = DOTween.PausedTweens();
            // Each query result is checked for null before it is copied, so an empty query adds
            // nothing and does not throw.
            if (enCours != null)
            {
                tweens.AddRange(enCours);
            }
            if (enPause != null)
            {
                tweens.AddRange(enPause);
            }

            foreach (Tween tween in tweens)
            {
                // A tween is killed only if it is non-null, still active, the reflected field
                // exists, and the unboxed UpdateType read through reflection is Manual. The
                // conditions are evaluated left to right, so GetValue never runs on a null field.
                if (tween != null && tween.active && ChampTypeDeMiseAJour != null
                    && (UpdateType)ChampTypeDeMiseAJour.GetValue(tween) == UpdateType.Manual)
                {
                    tween.Kill(false);
                }
            }
        }

        /// <summary>
        /// Update type that Preparer and Minuterie give to new tweens. Outside bench mode it is
        /// always Normal, not the default saved in typeAvantLeBanc.
        /// </summary>
        public static UpdateType TypeDeMiseAJour => modeBanc ? UpdateType.Manual : UpdateType.Normal;

        /// <summary>
        /// True when motion should run. That is always the case in bench mode, even if Unity is not
        /// in play mode, and otherwise whenever the application is playing.
        /// </summary>
        public static bool Anime => modeBanc || Application.isPlaying;

        /// <summary>
        /// Read-only view of the bench flag, with the same value as the ModeBanc getter.
        /// </summary>
        public static bool PiloteParLeBanc => modeBanc;

        /// <summary>
        /// Time step for hand-animated code. In bench mode it is the last clamped AvancerLeBanc
        /// step. Otherwise it is 0 while suspended, or Unity's unscaled delta capped at
        /// Budget.PasDeTempsMax (0.1). A 0.35 hitch gives 0.1, and a 0.016 frame stays 0.016.
        /// </summary>
        public static float PasDeTemps
        {
            get
            {
                if (modeBanc)
                {
                    return pasDuBanc;
                }
                return suspendue ? 0f : Mathf.Min(Time.unscaledDeltaTime, Budget.PasDeTempsMax);
            }
        }

        /// <summary>
        /// Frame number that matches PasDeTemps: the bench counter in bench mode, Unity's frame
        /// count otherwise.
        /// </summary>
        public static int Image => modeBanc ? imageDuBanc : Time.frameCount;

        /// <summary>
        /// Accumulated bench time. It is also what AvancerLeBanc publishes to UI2HorlogeAttente
        /// and, when the regime is Complet, to the juice globals.
        /// </summary>
        public static float TempsDuBanc => tempsDuBanc;

        /// <summary>
        /// Prepares a tween for the facade. It sets the update type for the current mode, tags it
        /// with the private id so pause, resume and counting can find it, and links it to its owner
        /// when one is given. It returns the same tween, typed as T, so calls can be chained. A
        /// null tween returns null with no side effects.
        /// </summary>
        public static T Preparer<T>(T tween, GameObject proprietaire) where T : Tween
        {
            if (tween == null)
            {
                return default(T);
            }

            // The second argument makes the tween ignore Time.timeScale, matching PasDeTemps,
            // which also reads unscaled time.
            tween.SetUpdate(TypeDeMiseAJour, true);
            tween.SetId(etiquette);
            // With KillOnDestroy, destroying the owner kills the tween. A tween with no owner runs
            // until it completes or something kills it.
            if (proprietaire != null)
            {
                tween.SetLink(proprietaire, LinkBehaviour.KillOnDestroy);
            }
            return tween;
        }

        /// <summary>
        /// Moves the whole bench forward by one step. Outside bench mode it only logs a warning.
        /// The order matters: DOTween, then coroutines, then sources, then reflections, then the
        /// published globals, so each later stage sees the state the earlier ones produced in this
        /// same frame.
        /// </summary>
        public static void AvancerLeBanc(float pas, GameObject racine)
        {
            if (!modeBanc)
            {
                Debug.LogWarning("[UI2Mouvement] AvancerLeBanc sans ModeBanc : ignoré.");
                return;
            }

            // Negative steps become 0. For example, -0.02 leaves the time unchanged but still
            // counts a frame and still runs every stage with a zero step.
            pas = Mathf.Max(0f, pas);
            pasDuBanc = pas;
            imageDuBanc++;
            tempsDuBanc += pas;
            // Both deltas are the same step, so tweens that ignore time scale and tweens that use
            // it advance by the same amount.
            DOTween.ManualUpdate(pas, pas);
            // Coroutines are resumed only after the tweens have moved in this step, so a routine
            // resuming now sees their updated values.
            PomperLesRoutines();

            // The loop runs backwards and checks the bounds again on each pass. If a source's
            // Avancer removes itself or others, the list shrinks without sending the index out of
            // range. Sources added during the loop go to the end and are first reached on the next
            // step.
            for (int i = sources.Count - 1; i >= 0; i--)
            {
                if (i < sources.Count && sources[i] != null)
                {
                    sources[i].Avancer(pas);
                }
            }

            // The scheduler keeps its own clock, which grows by the same clamped step.
            Reflets.Avancer(pas);

            // When UI2Motion.RegimeClair is Complet, the globals get 1 and the bench time. In any
            // other regime both are set to 0.
            bool complet = UI2Motion.RegimeClair == UI2Motion.Regime.Complet;
            UI2Motion.PoserLesGlobalesDuJuice(complet ? 1f : 0f, complet ? tempsDuBanc : 0f);
            // Publishes the bench time last, after every stage has advanced for this step.
            UI2HorlogeAttente.Publier(tempsDuBanc);
        }

        /// <summary>
        /// Starts a coroutine on the right clock. Outside bench mode it is a normal Unity coroutine
        /// and its handle is returned. In bench mode the routine runs at once up to its first yield
        /// and is kept only if it yields, and the result is always null, so StopCoroutine cannot be
        /// used on it. Null host or routine returns null and starts nothing.
        /// </summary>
        public static Coroutine Lancer(MonoBehaviour hote, IEnumerator routine)
        {
            if (hote == null || routine == null)
            {
                return null;
            }

            if (!modeBanc)
            {
                return hote.StartCoroutine(routine);
            }

            // In bench mode each later step resumes the routine once, and its Current value is
            // never read. A yielded WaitForSeconds or nested enumerator therefore counts as a
            // single step, not as a wait.
            if (routine.MoveNext())
            {
                routinesDuBanc.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(hote, routine));
            }
            return null;
        }

        /// <summary>
        /// Resumes each pending bench routine once. The list is copied and cleared first, so
        /// routines started through Lancer during a MoveNext join the live list without being
        /// stepped twice in this pass.
        /// </summary>
        private static void PomperLesRoutines()
        {
            if (routinesDuBanc.Count == 0)
            {
                return;
            }

            var copie = new List<KeyValuePair<MonoBehaviour, IEnumerator>>(routinesDuBanc);
            routinesDuBanc.Clear();
            foreach (KeyValuePair<MonoBehaviour, IEnumerator> routine in copie)
            {
                // A routine survives only if its host still exists (Unity's == treats a destroyed
                // object as null), is active and enabled, and has more to run. A routine whose
                // host was off during a pump is dropped for good, not paused.
                if (routine.Key != null && routine.Key.isActiveAndEnabled && routine.Value.MoveNext())
                {
                    routinesDuBanc.Add(routine);
                }
            }
        }

        /// <summary>
        /// Registers a source once, ignoring null and duplicates. A source added while the facade
        /// is suspended is suspended immediately, so it is not left running during a pause.
        /// </summary>
        public static void Inscrire(ISource source)
        {
            if (source != null && !sources.Contains(source))
            {
                sources.Add(source);
                if (suspendue)
                {
                    source.Suspendre(true);
                }
            }
        }

        /// <summary>
        /// Unregisters a source. Removing one that is not registered does nothing. It is safe to
        /// call from inside a source's Avancer, because AvancerLeBanc iterates backwards.
        /// </summary>
        public static void Retirer(ISource source)
        {
            sources.Remove(source);
        }

        /// <summary>
        /// Counts every registered source, including those whose Vivante is false.
        /// </summary>
        public static int SourcesInscrites => sources.Count;

        /// <summary>
        /// Builds a new list each call, holding the names of registered sources that are non-null
        /// and report Vivante, in registration order.
        /// </summary>
        public static List<string> SourcesVivantes()
        {
            var noms = new List<string>();
            foreach (ISource source in sources)
            {
                if (source != null && source.Vivante)
                {
                    noms.Add(source.Nom);
                }
            }
            return noms;
        }

        /// <summary>
        /// Counts currently playing tweens whose id is the facade's tag. Paused tweens are not
        /// counted, and neither are Minuterie sequences, because Minuterie sets no id.
        /// </summary>
        public static int TweensDeLaFacadeQuiJouent()
        {
            List<Tween> enCours = DOTween.PlayingTweens();
            int nombre = 0;
            if (enCours != null)
            {
                foreach (Tween tween in enCours)
                {
                    if (tween != null && tween.id == etiquette)
                    {
                        nombre++;
                    }
                }
            }
            return nombre;
        }

        public static bool Suspendue => suspendue;

        /// <summary>
        /// Pauses facade motion once. Repeated calls do nothing until Reprendre. Only tagged tweens
        /// that are playing at this moment are collected, so tweens already paused stay paused
        /// after Reprendre. Tweens created during the pause are not paused by this call.
        /// </summary>
        public static void Suspendre()
        {
            if (suspendue)
            {
                return;
            }

            suspendue = true;
            // The list is emptied before it is refilled, and tweens are collected in one pass and
            // paused in a second pass over the private list. The pausing pass therefore never
            // iterates the list that DOTween returned.
            suspendus.Clear();
            List<Tween> enCours = DOTween.PlayingTweens();
            if (enCours != null)
            {
                foreach (Tween tween in enCours)
                {
                    if (tween != null && tween.active && tween.id == etiquette)
                    {
                        suspendus.Add(tween);
                    }
                }
            }

            foreach (Tween tween in suspendus)
            {
                tween.Pause();
            }

            // Every non-null registered source is told to suspend. Sources that register later are
            // caught by the check in Inscrire.
            foreach (ISource source in sources)
            {
                if (source != null)
                {
                    source.Suspendre(true);
                }
            }
        }

        /// <summary>
        /// Undoes Suspendre. The flag goes back to false, then every collected tween that is still
        /// active plays again. Tweens that were killed meanwhile, for example through an owner's
        /// destroy link, are skipped. The sources resume last.
        /// </summary>
        public static void Reprendre()
        {
            if (!suspendue)
            {
                return;
            }

            suspendue = false;
            foreach (Tween tween in suspendus)
            {
                if (tween != null && tween.active)
                {
                    tween.Play();
                }
            }
            // The list is cleared so a later Suspendre starts fresh and does not replay tweens
            // that are already running.
            suspendus.Clear();

            foreach (ISource source in sources)
            {
                if (source != null)
                {
                    source.Suspendre(false);
                }
            }
        }

        /// <summary>
        /// Calls rappel after delai seconds on the current clock. A delay of 0 or less adds no
        /// interval. The sequence gets no id and no owner link, so Suspendre does not pause it and
        /// destroying an object does not kill it. A timer created in bench mode is Manual, so
        /// leaving bench mode kills it without calling rappel.
        /// </summary>
        public static Tween Minuterie(float delai, TweenCallback rappel)
        {
            Sequence sequence = DOTween.Sequence();
            if (delai > 0f)
            {
                sequence.AppendInterval(delai);
            }
            sequence.SetUpdate(TypeDeMiseAJour, true);
            if (rappel != null)
            {
                sequence.OnComplete(rappel);
            }
            return sequence;
        }

        /// <summary>
        /// Sets DOTween's tween and sequence capacity from the budget: 200 tweens and 50 sequences.
        /// </summary>
        public static void Demarrer()
        {
            DOTween.SetTweensCapacity(Budget.CapaciteTweens, Budget.CapaciteSequences);
        }

        /// <summary>
        /// Table of exemptions. Each entry names a UI2Motion source file, a token name declared
        /// there, and a free-text reason that token is kept outside the shared token families. The
        /// field is readonly, but the array's elements could still be replaced. Each Exemption's
        /// own fields are readonly.
        /// </summary>
        public static readonly Exemption[] Exemptions = new Exemption[]
        {
            new Exemption("UI2Motion.Ajustement.cs", "CadrageDeScene", "AJUSTER (ajustement-cosmétiques, jugé le 23/09) : cadences d'entrée et gestes de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Ajustement.cs", "RetourAuZero", "AJUSTER (ajustement-cosmétiques, jugé le 23/09) : cadences d'entrée et gestes de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Ajustement.cs", "SurbrillanceDePiece", "AJUSTER (ajustement-cosmétiques, jugé le 23/09) : cadences d'entrée et gestes de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Ajustement.cs", "CranRepetitionDelai", "AJUSTER (ajustement-cosmétiques, jugé le 23/09) : cadences d'entrée et gestes de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Ajustement.cs", "CranRepetitionPas", "AJUSTER (ajustement-cosmétiques, jugé le 23/09) : cadences d'entrée et gestes de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Ajustement.cs", "CransAvantAcceleration", "AJUSTER (ajustement-cosmétiques, jugé le 23/09) : cadences d'entrée et gestes de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Ajustement.cs", "ChargementRetarde", "AJUSTER (ajustement-cosmétiques, jugé le 23/09) : cadences d'entrée et gestes de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Ajustement.cs", "CoalescenceDuGeste", "AJUSTER (ajustement-cosmétiques, jugé le 23/09) : cadences d'entrée et gestes de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Ajustement.cs", "BulleDeValeur", "AJUSTER (ajustement-cosmétiques, jugé le 23/09) : cadences d'entrée et gestes de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Ajustement.cs", "RepereDePiece", "AJUSTER (ajustement-cosmétiques, jugé le 23/09) : cadences d'entrée et gestes de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Ajustement.cs", "ScintillementDecor", "AJUSTER (ajustement-cosmétiques, jugé le 23/09) : cadences d'entrée et gestes de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Ajustement.cs", "AmplitudeScintillement", "AJUSTER (ajustement-cosmétiques, jugé le 23/09) : cadences d'entrée et gestes de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.ApercuEnJeu.cs", "ApercuEnJeuFondu", "aperçu FILMÉ en jeu (contenu, `UI2CarteDEffetEnJeu`) : durée du clip ou de sa préparation"),
            new Exemption("UI2Motion.ApercuEnJeu.cs", "ApercuEnJeuPreparationMax", "aperçu FILMÉ en jeu (contenu, `UI2CarteDEffetEnJeu`) : durée du clip ou de sa préparation"),
            new Exemption("UI2Motion.Atelier.cs", "AtelierPage", "atelier de création (studio) : gestes et cadences de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Atelier.cs", "AtelierSurface", "atelier de création (studio) : gestes et cadences de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Atelier.cs", "AtelierVerrouDEntree", "atelier de création (studio) : gestes et cadences de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Atelier.cs", "AtelierSauvegardeApresFrappe", "atelier de création (studio) : gestes et cadences de l'atelier, alignés à sa vague"),
            new Exemption("UI2Motion.Boutique.cs", "BoutiqueHalo", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 6, Boutique)"),
            new Exemption("UI2Motion.Boutique161.cs", "BrillancePeriodeLegendaire", "période de CONTENU d'un cadre animé (V2 : période et phase viennent du contenu, `VariationPeriode`)"),
            new Exemption("UI2Motion.Boutique161.cs", "BrillanceDureeLegendaire", "durée de CONTENU d'un reflet de cadre animé (V2)"),
            new Exemption("UI2Motion.Boutique161.cs", "BrillancePeriodeVedette", "période de CONTENU du reflet de la vedette de Boutique (V2)"),
            new Exemption("UI2Motion.Boutique161.cs", "BrillanceDureeVedette", "durée de CONTENU du reflet de la vedette de Boutique (V2)"),
            new Exemption("UI2Motion.Boutique161.cs", "BoutiqueGerbe", "géométrie de la gerbe de la vedette de Boutique (px), vague 6"),
            new Exemption("UI2Motion.CarteDeJoueur.cs", "CarteEntreeDuree", "chorégraphie de la carte de joueur (vague 9) : jugée à sa vague"),
            new Exemption("UI2Motion.CarteDeJoueur.cs", "CarteEntreeDecalage", "chorégraphie de la carte de joueur (vague 9) : jugée à sa vague"),
            new Exemption("UI2Motion.CarteDeJoueur.cs", "CarteEntreeMontee", "chorégraphie de la carte de joueur (vague 9) : jugée à sa vague"),
            new Exemption("UI2Motion.CarteDeJoueur.cs", "CartePopDuree", "chorégraphie de la carte de joueur (vague 9) : jugée à sa vague"),
            new Exemption("UI2Motion.CarteDeJoueur.cs", "CartePopEchelle", "chorégraphie de la carte de joueur (vague 9) : jugée à sa vague"),
            new Exemption("UI2Motion.CarteDeJoueur.cs", "CartePopRetard", "chorégraphie de la carte de joueur (vague 9) : jugée à sa vague"),
            new Exemption("UI2Motion.CarteDeJoueur.cs", "CarteApercuRebond", "chorégraphie de la carte de joueur (vague 9) : jugée à sa vague"),
            new Exemption("UI2Motion.CarteDeJoueur.cs", "CarteApercuEchelle", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 9, carte de joueur)"),
            new Exemption("UI2Motion.CarteDeJoueur.cs", "CarteCadreRetardDuReflet", "chorégraphie de la carte de joueur (vague 9) : jugée à sa vague"),
            new Exemption("UI2Motion.Connexion.cs", "BasculeEtatTitre", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 11, écran titre)"),
            new Exemption("UI2Motion.Creation.cs", "RefletDeJauge", "jauge de création (reflet, respiration) : périodes de CONTENU"),
            new Exemption("UI2Motion.Creation.cs", "RefletDeJaugePause", "jauge de création (reflet, respiration) : périodes de CONTENU"),
            new Exemption("UI2Motion.Creation.cs", "RefletDeJaugeFondu", "jauge de création (reflet, respiration) : périodes de CONTENU"),
            new Exemption("UI2Motion.Creation.cs", "RefletDeJaugeAlpha", "jauge de création (reflet, respiration) : périodes de CONTENU"),
            new Exemption("UI2Motion.Creation.cs", "RespirationDeJauge", "respiration de la jauge de création : période de CONTENU (atelier)"),
            new Exemption("UI2Motion.Creation.cs", "RespirationDeJaugeCreux", "jauge de création (reflet, respiration) : périodes de CONTENU"),
            new Exemption("UI2Motion.Emotes.cs", "RoueOuverture", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RoueCascade", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RoueEchelleDepart", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RoueSecteurRecul", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RoueFermeture", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RoueEchelleFermee", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RoueSurvol", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RoueSurvolSortie", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RoueSurvolEchelle", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RouePointeurRaideur", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RoueEnvoi", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RoueEnvoiEchelle", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RoueRefus", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RoueGraceDeSelection", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "RoueAnneauPret", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleApparition", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleEchelleDepart", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleMontee", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleRessortFrequence", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleRessortAmortissement", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleTenue", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleDisparition", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleSortieEchelle", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleSortieMontee", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleRemplacee", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleMuette", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleFlottePeriode", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleFlotteAmplitude", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "AutocollantBalancePeriode", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "AutocollantBalanceAmplitude", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "AutocollantEchelleDepart", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "AutocollantRotationDepart", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "AutocollantEclair", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleRefletRetard", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleRefletDuree", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "EclatsVie", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "EclatsDistance", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "OndeVie", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "OndeEchelle", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleOcclusion", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Emotes.cs", "BulleOcclusionAlpha", "geste de PARTIE des emotes, réglé sur la vraie arène le 26/09 et avancé image par image : tenu par les plafonds de la famille H, jugé EN ARÈNE à la vague 12 (H2, H3)"),
            new Exemption("UI2Motion.Juice.cs", "BrillanceSurvol", "brillance au survol du kit : vague 3 (écrin, états E4)"),
            new Exemption("UI2Motion.Juice.cs", "BrillancePeriodeCta", "brillance périodique de l'ancien JOUER, retirée à la bascule (§ 3.13)"),
            new Exemption("UI2Motion.Juice.cs", "BrillanceDureeCta", "brillance périodique de l'ancien JOUER, retirée à la bascule (§ 3.13)"),
            new Exemption("UI2Motion.Liste.cs", "MenuDeLigne", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 10, Amis)"),
            new Exemption("UI2Motion.Maintien.cs", "MaintienPourConfirmer", "borne de SÛRETÉ du bouton à maintien (dossier suppression de compte, 3 s), pas un geste"),
            new Exemption("UI2Motion.Navigation.cs", "OngletNaissance", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 3, E6 : la goutte de la pilule)"),
            new Exemption("UI2Motion.Navigation.cs", "OngletDisparition", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 3, E6 : la goutte de la pilule)"),
            new Exemption("UI2Motion.Rappels.cs", "FonduRappel", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (rappels, R58)"),
            new Exemption("UI2Motion.Rarete.cs", "EtendueCouronne", "géométrie de la couronne d'une révélation : vague 4"),
            new Exemption("UI2Motion.Rarete.cs", "EclairAlphaLegendaire", "opacité de l'éclair : la table `Recompense.Eclair` la reprend à la vague 4"),
            new Exemption("UI2Motion.Rarete.cs", "EclairAlphaVoile", "opacité de l'éclair : la table `Recompense.Eclair` la reprend à la vague 4"),
            new Exemption("UI2Motion.Rarete.cs", "PartieTrouveeAlpha", "opacité du flash de partie trouvée : vague 3 (A13)"),
            new Exemption("UI2Motion.Rarete.cs", "TeinteHaloRarete", "teinte (couleur) du halo, pas un mouvement ; le halo reste blanc (§ 3.10), vague 4"),
            new Exemption("UI2Motion.Rarete.cs", "TeinteHaloCommun", "teinte (couleur) du halo, pas un mouvement ; vague 4"),
            new Exemption("UI2Motion.Rarete.cs", "PasCouronne", "pas de la couronne d'étincelles : vague 4"),
            new Exemption("UI2Motion.Rarete.cs", "VieCouronne", "vie de la couronne d'étincelles : vague 4"),
            new Exemption("UI2Motion.Rarete.cs", "EtincellesCouronne", "nombre d'étincelles de la couronne (contenu) : vague 4"),
            new Exemption("UI2Motion.Rarete.cs", "FlecheDuVol", "géométrie de l'arc du vol de monnaie (part de la distance)"),
            new Exemption("UI2Motion.Rarete.cs", "DispersionDuVol", "géométrie du vol de monnaie (px)"),
            new Exemption("UI2Motion.Rarete.cs", "RetenueDuGainDiffere", "attente RÉSEAU d'un gain différé, pas un mouvement"),
            new Exemption("UI2Motion.Rarete.cs", "TenueDuGain", "texte flottant du gain : vague 4"),
            new Exemption("UI2Motion.Rarete.cs", "MonteeDuGain", "texte flottant du gain (px) : vague 4"),
            new Exemption("UI2Motion.Rarete.cs", "DecalageDuGain", "texte flottant du gain (px)"),
            new Exemption("UI2Motion.Rarete.cs", "TailleDuGain", "texte flottant du gain (corps)"),
            new Exemption("UI2Motion.Rarete.cs", "ContourDuGain", "texte flottant du gain (contour)"),
            new Exemption("UI2Motion.Rarete.cs", "EchelleElementAjoute", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 10)"),
            new Exemption("UI2Motion.Rarete.cs", "RespirationInviteAlphaBas", "opacité d'une invite qui respire (pas un temps)"),
            new Exemption("UI2Motion.Rarete.cs", "RespirationInviteAlphaHaut", "opacité d'une invite qui respire (pas un temps)"),
            new Exemption("UI2Motion.Rarete.cs", "PointsDAttente", "cadence des points d'attente « … » : vague 11 (attentes A)"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuRejeuPonctuel", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuRejeuEmote", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuRejeuMarge", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDashDuree", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDashRepos", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuApparitionVide", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuApparitionImpact", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuApparitionFinDuVerbe", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuApparitionTenue", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuApparitionChute", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuVictoireDebut", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuVictoireDureeDeLaPose", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuVictoireTenue", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDashSillageRalentiMin", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuFrisbeeTour", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisqueLance", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisqueLache", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisqueAller", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisqueRetour", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisquePilotage", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisqueReapparition", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisqueToursParSeconde", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisqueSceneLancer", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisqueSceneKo", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisqueSceneExplosion", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisqueSceneTeleport", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisqueSceneLeurre", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisqueSceneTelekinesie", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuDisqueSceneBouclier", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuPoseTrainee", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuPoseFrisbee", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuPoseApparition", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuPoseVictoire", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuPoseAura", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuRebond", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "ApercuRebondEchelle", "aperçu d'effet (contenu) : durée du clip, de la pose ou de la scène"),
            new Exemption("UI2Motion.Recompenses.cs", "EquipePop", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 8, Créatures)"),
            new Exemption("UI2Motion.Recompenses.cs", "RouePulsation", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 12)"),
            new Exemption("UI2Motion.Recompenses.cs", "RouePulsationEchelle", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 12)"),
            new Exemption("UI2Motion.Recompenses.cs", "GroupeFondu", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 8)"),
            new Exemption("UI2Motion.Recompenses.cs", "AchatCelebrationDuree", "retiré : la fête d'achat EST le moment commun (J11), à la vague 6"),
            new Exemption("UI2Motion.Recompenses.cs", "AchatCelebrationEchelle", "retiré : la fête d'achat EST le moment commun (J11), à la vague 6"),
            new Exemption("UI2Motion.Recompenses.cs", "ReclamationDuree", "retiré : pop `Court` à `Echelle.Halo` puis le vol ou le moment (§ 3.13), à la vague 7"),
            new Exemption("UI2Motion.Recompenses.cs", "ReclamationEchelle", "retiré : pop `Court` à `Echelle.Halo` puis le vol ou le moment (§ 3.13), à la vague 7"),
            new Exemption("UI2Motion.Recompenses.cs", "NouveauFondu", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 8)"),
            new Exemption("UI2Motion.Tactile.cs", "TactileRelache", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileAppuiEchelle", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactilePret", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileChargePleinePeriode", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileChargePleineAmplitude", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileEtincelles", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileEtincelleEchelle", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileBascule", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileStick", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileChevronRaideur", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileDashReference", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileDashArcMax", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileMeleeReference", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileRechargeFigee", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileChargeDebut", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileChargeDuree", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Tactile.cs", "TactileChargeConfirmation", "commande tactile de PARTIE (chantier controles-mobile) ; seule la réponse visuelle d'appui suit G1"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireTitre", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireTitrePop", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireTitreEchelle", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireCouronne", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireCouronneChute", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireLauriers", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireChip", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireEquipeColonne", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireEquipePas", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireBlocs", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireEtendard", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireEtendardDuree", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireSocle", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireCreature", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireCreatureDuree", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireCreatureEchelle", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireIcone", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoirePlaque", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoirePlaqueDuree", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireFete", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireLumiereDuree", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireLumiereEchelle", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireAvanceDuVainqueur", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireOndeDuree", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireEclairDuree", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireEchoDesAutres", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireTableau", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireTableauDuree", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireRangees", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireActions", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireActionsDuree", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireFin", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Victoire.cs", "VictoireColonne", "chorégraphie de fin de partie (VICTOIRE) : reprise par la vague 4 (moments, `ArriveeDeFinMax`)"),
            new Exemption("UI2Motion.Vitrine.cs", "VitrineDepartDeLaBande", "part de la transition casier → vitrine (un ratio sans unité, pas une durée) où la bande et la fiche partent ; inchangée (0,30), aucun jeton de ratio de la famille ne la porte (ronde 2, M3)"),
            new Exemption("UI2Motion.Vitrine.cs", "VitrineCascadeEmplacement", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 8, la bande des emplacements)"),
            new Exemption("UI2Motion.Vitrine.cs", "InertieDeListe", "physique du défilement (inertie), pas un geste"),
            new Exemption("UI2Motion.Vitrine.cs", "InertieArret", "physique du défilement (seuil d'arrêt, px/s)"),
            new Exemption("UI2Motion.Vitrine.cs", "DioramaTeinte", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 3)"),
            new Exemption("UI2Motion.cs", "CourbePression", "courbe à aligner sur une des sept de `Courbe` (§ 3.3), jugée EN MOUVEMENT (J18) : sa valeur change le geste, hors § 3.13"),
            new Exemption("UI2Motion.cs", "CourbeVoile", "courbe à aligner sur une des sept de `Courbe` (§ 3.3), jugée EN MOUVEMENT (J18) : sa valeur change le geste, hors § 3.13"),
            new Exemption("UI2Motion.cs", "Celebration", "durée d'ÉMISSION des particules d'une fête (contenu) : la table `Recompense.Particules` la reprend à la vague 4"),
            new Exemption("UI2Motion.cs", "CelebrationVie", "vie d'une particule (contenu, < 1,5 s) : vague 4"),
            new Exemption("UI2Motion.cs", "LectureHorsLigne", "cadence de relecture de l'état réseau : une sonde, pas un mouvement"),
            new Exemption("UI2Motion.cs", "EclatDoodle", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 9, profil)"),
            new Exemption("UI2Motion.cs", "PodiumMonte", "valeur jugée hors du § 3.13 (« pas encore l'inventaire complet ») : alignée ou exemptée à la vague de son écran, jamais en silence (vague 4, fin de partie)"),
            new Exemption("UI2Motion.cs", "OverlaySortie", "sortie d'un overlay de PARTIE (TAB maintenu) : famille H, vague 12"),
            new Exemption("UI2Motion.cs", "Battement", "l'ancien battement de JOUER, retiré avec l'ancien accueil à la bascule (§ 3.13)"),
            new Exemption("UI2Motion.cs", "BattementJouerPeriode", "l'ancien battement de JOUER, retiré à la bascule (§ 3.13 ; JOUER suit ME D4, § 3.8)"),
            new Exemption("UI2Motion.cs", "EchelleBattement", "l'ancien battement de JOUER, retiré à la bascule (§ 3.13)"),
            new Exemption("UI2Motion.cs", "EchelleBasculeSortie", "bascule de mot du titre de MANCHE (partie) : famille H, vague 12"),
            new Exemption("UI2Motion.cs", "EchelleBasculeEntree", "bascule de mot du titre de MANCHE (partie) : famille H, vague 12"),
            new Exemption("UI2Motion.cs", "GlissementPodium", "montée du podium : vague 4, fin de partie"),
            new Exemption("UI2Motion.cs", "LectureBase", "durée de LECTURE d'un texte passager (retouches-mobile 01/11), pas un mouvement"),
            new Exemption("UI2Motion.cs", "LectureParCaractere", "durée de LECTURE d'un texte passager, pas un mouvement"),
            new Exemption("UI2Motion.cs", "LecturePlafond", "durée de LECTURE d'un texte passager, pas un mouvement"),
            new Exemption("UI2Motion.cs", "CourbeBascule", "courbe à aligner sur une des sept de `Courbe` (§ 3.3), jugée EN MOUVEMENT (J18) : sa valeur change le geste, hors § 3.13"),
            new Exemption("UI2Motion.cs", "FocusLisereBalayage", "lisère du curseur de focus LEGACY (jeu de base) : sort avec lui"),
            new Exemption("UI2Motion.cs", "FocusLisereSortie", "lisère du curseur de focus LEGACY (jeu de base) : sort avec lui"),
            new Exemption("UI2Motion.cs", "CourbeFocusLisere", "courbe à aligner sur une des sept de `Courbe` (§ 3.3), jugée EN MOUVEMENT (J18) : sa valeur change le geste, hors § 3.13"),
            new Exemption("UI2Motion.cs", "CourbeCurseurDeFocus", "courbe à aligner sur une des sept de `Courbe` (§ 3.3), jugée EN MOUVEMENT (J18) : sa valeur change le geste, hors § 3.13"),
            new Exemption("UI2Motion.cs", "FonduDeBoot", "amendement d'Orlane (« 0,4 s sortie · 0,4 s révélation ») : valeur dictée"),
            new Exemption("UI2Motion.cs", "CourbeDeBoot", "courbe à aligner sur une des sept de `Courbe` (§ 3.3), jugée EN MOUVEMENT (J18) : sa valeur change le geste, hors § 3.13"),
            new Exemption("UI2Motion.cs", "ParticulesParFete", "nombre de particules d'une fête (contenu) : la table `Recompense.Particules` le reprend à la vague 4"),
            new Exemption("UI2Motion.cs", "ParticulesVitesse", "physique des particules d'une fête (px/s), pas un jeton de temps"),
            new Exemption("UI2Motion.cs", "ParticulesGravite", "physique des particules d'une fête (px/s²), pas un jeton de temps"),
            new Exemption("UI2Motion.Moment.cs", "MomentCreuxMax", "opacité d'encre plafond du creux de lumière (§ 7.2, règle d'Orlane : aucune zone sombre sur le fond clair) : jugée à la revue visuelle R1/R2 du 07/11 : pas un jeton de temps de la famille"),
            new Exemption("UI2Motion.Moment.cs", "MomentHaloDepart", "échelle de départ du halo qui se resserre à l'anticipation : géométrie du moment de récompense (vague 4, § 7.2), jugée à la revue visuelle R1/R2 du 07/11 : pas un jeton de temps de la famille"),
            new Exemption("UI2Motion.Moment.cs", "MomentRayonsOpacite", "opacité des rayons blancs de la révélation : géométrie du moment de récompense (vague 4, § 7.2), jugée à la revue visuelle R1/R2 du 07/11 : pas un jeton de temps de la famille"),
            new Exemption("UI2Motion.Moment.cs", "MomentRayonsVitesse", "vitesse de rotation des rayons blancs (°/s), pas un jeton de temps : géométrie du moment de récompense (vague 4, § 7.2), jugée à la revue visuelle R1/R2 du 07/11 : pas un jeton de temps de la famille"),
            new Exemption("UI2Motion.Moment.cs", "ResultatsDepartDesCompteurs", "départ des compteurs des Résultats après la première créature (J17, vague 4) : réglé sous `ArriveeDeFinMax`, sans miroir dans la façade"),
            new Exemption("UI2Motion.Moment.cs", "ResultatsImpulsionDeNiveau", "impulsion du numéro à chaque niveau franchi (J14, décision de l'orchestrateur du 07/11) : échelle propre à la tuile d'XP"),
            new Exemption("UI2Motion.Moment.cs", "ResultatsChute", "descente d'une créature des Résultats vers sa place (px du concept, vague 4) : distance de l'écran, sans miroir dans la façade"),
            new Exemption("UI2Motion.Moment.cs", "ResultatsGemmeEstompee", "opacité où l'ancienne gemme du Classé s'estompe (J13, vague 4) : une opacité, pas un mouvement"),
            new Exemption("UI2Motion.Moment.cs", "TiroirTourniquet", "tourniquet de « Préparation… » du tiroir (°/s, tourne aussi en réduit, M4) : attente, pas un jeton de temps"),
            new Exemption("UI2Motion.Moment.cs", "ResultatsRelectureDuRecu", "intervalle de relecture d'un reçu attendu (s) : cadence de DONNÉE, pas un mouvement"),
            new Exemption("UI2Motion.Moment.cs", "ResultatsVerificationDeLIdle", "intervalle de vérification de l'idle figé (images) : diagnostic, pas un mouvement"),
            new Exemption("UI2Motion.Moment.cs", "PlanchePasFin", "pas de la PLANCHE de mouvement de la vague 4 (§ 6 bis, outil de revue) : échantillonnage de l'image, pas un mouvement joué"),
            new Exemption("UI2Motion.Moment.cs", "PlanchePasLarge", "pas de la PLANCHE de mouvement de la vague 4 (§ 6 bis, outil de revue) : échantillonnage de l'image, pas un mouvement joué"),
            new Exemption("UI2Motion.Moment.cs", "PlancheAvantLaRevelation", "pas de la PLANCHE de mouvement de la vague 4 (§ 6 bis, outil de revue) : échantillonnage de l'image, pas un mouvement joué"),
            new Exemption("UI2Motion.Moment.cs", "PlancheTolerance", "pas de la PLANCHE de mouvement de la vague 4 (§ 6 bis, outil de revue) : échantillonnage de l'image, pas un mouvement joué"),
            new Exemption("UI2Motion.Moment.cs", "PlanchePasRapide", "pas de la PLANCHE de mouvement de la vague 4 (§ 6 bis, outil de revue) : échantillonnage de l'image, pas un mouvement joué"),
            new Exemption("UI2Motion.Moment.cs", "PlancheDebutRapide", "pas de la PLANCHE de mouvement de la vague 4 (§ 6 bis, outil de revue) : échantillonnage de l'image, pas un mouvement joué"),
            new Exemption("UI2Motion.Moment.cs", "PlancheNiveauDe", "pas de la PLANCHE de mouvement de la vague 4 (§ 6 bis, outil de revue) : échantillonnage de l'image, pas un mouvement joué"),
            new Exemption("UI2Motion.Moment.cs", "PlancheNiveauA", "pas de la PLANCHE de mouvement de la vague 4 (§ 6 bis, outil de revue) : échantillonnage de l'image, pas un mouvement joué"),
            new Exemption("UI2Motion.Moment.cs", "ResultatsPasDuCompte", "nombre de valeurs précalculées d'un compteur des Résultats (J14, garde du texte du player) : une taille de cache, pas un mouvement"),
            new Exemption("UI2Motion.Ecrin.cs", "EchelleFocusDeCarte", "écrin B+ au PC (07/11, écart accepté par l'orchestrateur, revue visuelle R1 BEAU) : la carte vivante focalisée se lève à ×1,04, un cran entre Echelle.SurvolCarte (×1,03) et Echelle.Focus (×1,06, le pop d'un bouton) — une grande carte de la colonne ne saute pas comme un bouton"),
            new Exemption("UI2Motion.Ecrin.cs", "HauteurDuSautDAmi", "écrin, lot E5 (08/11) : la hauteur du saut d'un ami qui arrive sur son socle, 46 unités 1080p (MISSION-ECRIN § 3.8, concept PC-ARRIVEE ; REGLES-MOTION V6, le saut en Recompense.SautAmi et Ressort.Franc) — aucune distance de la famille ne la porte"),
            new Exemption("UI2Motion.Passe.cs", "PasseMotReclame", "temps de LECTURE du mot « Réclamé » à la place de la pilule après le geste (MISSION-PASSE D19 : 2 s) : un délai d'affichage décidé par le brief, aucun objet ne bouge")
        };

        /// <summary>
        /// Choreography sheets: a name, the family it belongs to, its total duration, the number of
        /// pieces it moves, and a text describing its reduced variant. Fields that an initializer
        /// leaves out keep their struct defaults, so indicateurP11 is false unless it is set.
        /// </summary>
        public static readonly FicheDeChoregraphie[] Choregraphies = new FicheDeChoregraphie[]
        {
            new FicheDeChoregraphie
            {
                // This is the only sheet that sets indicateurP11, so the other six keep the
                // default false.
                nom = "passe-saut",
                famille = Famille.Navigation,
                dureeTotale = 0.4f,
                pieces = 1,
                indicateurP11 = true,
                varianteReduite = "M3 : le saut devient un fondu en Court (le contenu s'efface, se pose sur la fenêtre visée, reparaît) ; la désignation et le halo suivent."
            },
            new FicheDeChoregraphie
            {
                nom = "passe-levee",
                famille = Famille.Geste,
                dureeTotale = 0.1f,
                pieces = 2,
                varianteReduite = "M2 : la levée et le zoom de l'objet disparaissent, le halo de la station reste."
            },
            new FicheDeChoregraphie
            {
                nom = "passe-reclamer",
                famille = Famille.Geste,
                dureeTotale = 0.16f,
                pieces = 2,
                varianteReduite = "M3 : le pop devient un éclair de lumière en Bref sur la station ; ni vol de pièces ; la coche verte et le mot « Réclamé » suivent."
            },
            new FicheDeChoregraphie
            {
                nom = "cre8-categorie",
                famille = Famille.Navigation,
                dureeTotale = 0.278799f,
                pieces = 1,
                varianteReduite = "M1 : le même fondu de la grille (l'opacité reste, aucune échelle ni translation)."
            },
            new FicheDeChoregraphie
            {
                nom = "cre8-fiche",
                famille = Famille.Navigation,
                dureeTotale = 0.278799f,
                pieces = 4,
                varianteReduite = "M2, M3 : aucun glissement ; la fiche et la page passent la main en fondus de Court, relais T3 tenu."
            },
            new FicheDeChoregraphie
            {
                nom = "cre8-choisir",
                famille = Famille.Geste,
                dureeTotale = 0.22f,
                pieces = 2,
                varianteReduite = "M2, M3 : ni éclat ni pop ; la coche de la carte paraît en fondu de Court, le son et la plaque disent le choix."
            },
            new FicheDeChoregraphie
            {
                nom = "cre8-refus",
                famille = Famille.Geste,
                dureeTotale = 0.26f,
                pieces = 1,
                varianteReduite = "G7, M2 : aucune secousse ; la raison écrite et le son disent le refus."
            }
        };

        /// <summary>
        /// Shared duration ladder, in ascending order from Appui (0.06) to Compte and CameraRetour
        /// (0.5). Minuterie treats a delay as seconds, and these values use the same unit.
        /// </summary>
        public static class Duree
        {
            /// <summary>
            /// One sixtieth, about 0.01667: the length of one frame at 60 frames per second.
            /// </summary>
            public const float PasDeTempsInitial = 1f / 60f;
            public const float Appui = 0.06f;
            public const float Micro = 0.1f;
            public const float Bref = 0.12f;
            public const float Court = 0.16f;
            public const float Moyen = 0.22f;
            public const float Long = 0.3f;
            public const float Loin = 0.4f;
            public const float Compte = 0.5f;
            public const float CameraRetour = 0.5f;
        }

        /// <summary>
        /// Scale multipliers. Values below 1 shrink and values above 1 grow: Appui 0.95 turns 100
        /// px into 95 px, and Pic 1.15 turns it into 115 px. CameraRotationMax (3) sits in this
        /// class but is not a ratio.
        /// </summary>
        public static class Echelle
        {
            public const float Appui = 0.95f;
            public const float AppuiCarte = 0.97f;
            public const float SurvolCarte = 1.03f;
            public const float Focus = 1.06f;
            public const float Entree = 0.98f;
            public const float Cascade = 0.96f;
            public const float Modale = 0.96f;
            public const float CarteModale = 0.92f;
            public const float Souffle = 1.02f;
            public const float Halo = 1.04f;
            public const float Pulsation = 1.12f;
            public const float Pic = 1.15f;
            public const float DepartRevelation = 0.5f;
            public const float DepartScene = 0.85f;
            public const float Anticipation = 0.6f;
            public const float CameraPoussee = 1.04f;
            public const float CameraRotationMax = 3f;
        }

        /// <summary>
        /// Motion distances, mixed with a few values of other kinds. SecousseRefusDuree reads as a
        /// duration, equal to the cre8-refus sheet's 0.26. SecousseRefusVibrato is an integer
        /// count. SautDeFocus and FeuilleHaute are fractions of one third, about 0.333.
        /// </summary>
        public static class Distance
        {
            public const float GlissementEntree = 12f;
            public const float GlissementSortie = 4f;
            public const float GlissementToast = 16f;
            public const float GlissementLateral = 72f;
            public const float SecousseRefus = 8f;
            public const float SecousseRefusDuree = 0.26f;
            public const int SecousseRefusVibrato = 6;
            public const float DebordDeLueur = 10f;
            public const float AnnulationDoigt = 10f;
            public const float SautDeFocus = 1f / 3f;
            public const float FeuilleHaute = 1f / 3f;
            public const float DeriveDeScene = 6f;
            public const float VedetteAuRepos = 2f;
            public const float ChromeAuRepos = 0f;
        }

        /// <summary>
        /// The seven DOTween eases the motion tokens can use, as compile-time constants, so they
        /// can also serve as default parameter values.
        /// </summary>
        public static class Courbe
        {
            /// <summary>
            /// OutQuart starts fast and settles slowly, used for entrances. InQuad accelerates
            /// toward the end, used for exits.
            /// </summary>
            public const Ease Entree = Ease.OutQuart;
            public const Ease Sortie = Ease.InQuad;
            public const Ease Relais = Ease.OutQuad;
            public const Ease Trajet = Ease.InOutCubic;
            /// <summary>
            /// InOutSine gives a smooth, symmetric back-and-forth for repeating loops. OutBack
            /// overshoots slightly before settling, which gives the pop.
            /// </summary>
            public const Ease Boucle = Ease.InOutSine;
            public const Ease Lineaire = Ease.Linear;
            public const Ease Pop = Ease.OutBack;
        }

        /// <summary>
        /// Stagger offsets and caps. At 0.035 per item, eight items span 7 × 0.035 = 0.245 between
        /// the first start and the last. The phone cap (6) is lower than the general cap (8).
        /// </summary>
        public static class Decalage
        {
            public const float Cascade = 0.035f;
            public const int CascadePlafond = 8;
            public const int CascadePlafondTelephone = 6;
            public const float Vol = 0.05f;
            public const float Lent = 0.12f;
        }

        /// <summary>
        /// Durations for interaction state changes. Survol (0.08) is the shortest. Desactive (0.5)
        /// is much slower than the press and focus values of 0.1.
        /// </summary>
        public static class Etat
        {
            public const float Survol = 0.08f;
            public const float Focus = 0.1f;
            public const float Presse = 0.1f;
            public const float Glisse = 0.16f;
            public const float Desactive = 0.5f;
        }

        /// <summary>
        /// Spring settings. The two strengths Doux (1.15) and Franc (1.6) are followed by an
        /// overshoot threshold (0.01) and a cap on physical bounce (0.3).
        /// </summary>
        public static class Ressort
        {
            public const float Doux = 1.15f;
            public const float Franc = 1.6f;
            public const float DepassementVisibleGeste = 0.01f;
            public const float RebondPhysiqueMax = 0.3f;
        }

        /// <summary>
        /// Exit timings. DeMicro and DeLong equal Ratio (0.6) times Duree.Micro and Duree.Long
        /// exactly: 0.06 and 0.18. DeCourt and DeMoyen are rounded from 0.096 and 0.132. The
        /// remaining entries are overlap, gap and return ratios.
        /// </summary>
        public static class Sortie
        {
            public const float Ratio = 0.6f;
            public const float DeMicro = 0.06f;
            public const float DeCourt = 0.1f;
            public const float DeMoyen = 0.13f;
            public const float DeLong = 0.18f;
            public const float SortieSurvol = 0.08f;
            public const float Chevauchement = 0.7f;
            public const float ChevauchementRelais = 0.4523f;
            public const float SortantMax = 0.1f;
            public const float EntrantRepere = 0.5f;
            public const float VideMin = 0.15f;
            public const float RatioRetour = 0.7f;
            public const float RatioDistanceMax = 1.4f;
        }

        /// <summary>
        /// Idle and ambient loop settings: periods, spacing between ambient events, how many
        /// animated frames or live mini-scenes may run, and limits for a forbidden band.
        /// VedetteEvenementMin (4.5) equals VedetteEvenement (6) minus VedetteEvenementEcart (1.5).
        /// </summary>
        public static class Repos
        {
            public const float FocusRespiration = 1.6f;
            public const float VedetteSouffle = 2.4f;
            public const float VedetteReflet = 0.6f;
            public const float VedetteEvenement = 6f;
            public const float VedetteEvenementEcart = 1.5f;
            public const float VedetteEvenementMin = 4.5f;
            public const float EcartEntreEvenements = 1.5f;
            public const float HaloTenue = 4f;
            public const float ClignementCreatureMin = 2f;
            public const float ClignementCreatureMax = 6f;
            public const int OrbesMax = 5;
            public const float OrbesAlphaMax = 0.35f;
            public const float EcartDePeriodeMin = 0.15f;
            public const float DerivePeriodeMin = 12f;
            public const float LumierePeriodeMin = 8f;
            public const float Platine = 8f;
            public const float RayonsTour = 12f;
            public const int CadresAnimesMax = 3;
            public const int MiniScenesVivantesMax = 1;
            public const float BandeInterditeMin = 0.1f;
            public const float BandeInterditeMax = 0.3f;
            public const float BandePositionMax = 2f;
            public const float BandeEchelleMax = 1.04f;
            public const float VariationPeriode = 0.15f;

            /// <summary>
            /// One period per orb. The array has five entries, matching OrbesMax, and Boucles reads
            /// indexes 0 through 4, so shortening the array would throw when the class initializes.
            /// </summary>
            public static readonly float[] OrbesPeriode = { 2.8f, 3.3f, 4.7f, 5.5f, 6.4f };

            /// <summary>
            /// Catalogue of nine idle loops, each with its period, kind and amplitude. Platine
            /// turns 360 degrees every 8, which is 45 degrees per unit of time. FocusRespiration
            /// has an opacity amplitude of 0. Every entry sets visibleEnsemble to true.
            /// </summary>
            public static readonly Boucle[] Boucles =
            {
                new Boucle("FocusRespiration", FocusRespiration, Genre.Opacite, 0f, true),
                new Boucle("VedetteSouffle", VedetteSouffle, Genre.Echelle, Echelle.Souffle, true),
                new Boucle("HaloTenue", HaloTenue, Genre.Echelle, Echelle.Halo, true),
                new Boucle("Orbe0", OrbesPeriode[0], Genre.Opacite, OrbesAlphaMax, true),
                new Boucle("Orbe1", OrbesPeriode[1], Genre.Opacite, OrbesAlphaMax, true),
                new Boucle("Orbe2", OrbesPeriode[2], Genre.Opacite, OrbesAlphaMax, true),
                new Boucle("Orbe3", OrbesPeriode[3], Genre.Opacite, OrbesAlphaMax, true),
                new Boucle("Orbe4", OrbesPeriode[4], Genre.Opacite, OrbesAlphaMax, true),
                new Boucle("Platine", Platine, Genre.Rotation, 360f, true)
            };

            /// <summary>
            /// One idle loop: a name, a period, the property it drives, an amplitude whose unit
            /// depends on genre, and a flag saying whether it may be visible together with the
            /// others.
            /// </summary>
            public struct Boucle
            {
                public string nom;
                public float periode;
                public Genre genre;
                public float amplitude;
                public bool visibleEnsemble;

                public Boucle(string nom, float periode, Genre genre, float amplitude, bool visibleEnsemble)
                {
                    this.nom = nom;
                    this.periode = periode;
                    this.genre = genre;
                    this.amplitude = amplitude;
                    this.visibleEnsemble = visibleEnsemble;
                }
            }

            /// <summary>
            /// Property an idle loop drives. Lumiere and Position appear in no entry of Boucles.
            /// </summary>
            public enum Genre
            {
                Opacite,
                Echelle,
                Position,
                Rotation,
                Lumiere
            }
        }

        /// <summary>
        /// Performance limits. PasDeTempsMax caps PasDeTemps, and CapaciteTweens and
        /// CapaciteSequences are what Demarrer passes to DOTween. ImageMax (0.05) is a
        /// 20-frames-per-second frame. TweensActifsMax (40) is well below the 200-tween capacity.
        /// The per-platform particle caps (60 and 30) match the top entries of
        /// Recompense.ParticulesPc and ParticulesTelephone.
        /// </summary>
        public static class Budget
        {
            public const float ImageMax = 0.05f;
            public const int MesureImages = 500;
            public const float TravailSynchroneMax = 0.033f;
            public const float PasDeTempsMax = 0.1f;
            public const int ElementsAnimesSimultanes = 3;
            public const int TweensActifsMax = 40;
            public const int CapaciteTweens = 200;
            public const int CapaciteSequences = 50;
            public const int ParticulesUIPc = 60;
            public const int ParticulesUITelephone = 30;
            public const int Elements3DVivantsMoment = 2;
            public const int CouchesPleinEcranTelephone = 1;
            public const int RendusVivantsUI = 1;
            public const int CadenceRepos = 30;
            public const int CanevasParEcranMax = 4;
            public const float AttenteAvantMesure = 3f;
        }

        /// <summary>
        /// Timings for waits, loaders, tooltips and long presses. Delai (0.4) and TenueMin (0.3)
        /// are the shortest waiting values. Phrase (5) and Action (10) are the longest. AppuiLong
        /// and InfobulleDelai share the value 0.45.
        /// </summary>
        public static class Attente
        {
            public const float Delai = 0.4f;
            public const float TenueMin = 0.3f;
            public const float Phrase = 5f;
            public const float Action = 10f;
            public const float ChargementTour = 1f;
            public const float MiroitementPasse = 1.2f;
            public const float MiroitementPause = 0.8f;
            public const float MiroitementOpacite = 0.08f;
            public const float StagnationMax = 2f;
            public const float AstucePeriode = 7f;
            public const float AffichageReconnexion = 0.5f;
            public const float BotJoue = 3f;
            public const float SondeHorsLigne = 5f;
            public const float PiluleCadence = 1f;
            public const float InfobulleDelai = 0.45f;
            public const float InfobulleEnchainement = 0.3f;
            public const float InfobulleFocus = 0.6f;
            public const float AppuiLong = 0.45f;
            public const float LectureRefusMin = 3.5f;
            public const float InertieDeConfirmation = 0.4f;
            public const float PrevisualisationStable = 0.15f;
        }

        /// <summary>
        /// The five motion families. FicheDeChoregraphie and ISource both report one.
        /// </summary>
        public enum Famille
        {
            Navigation,
            Geste,
            Moment,
            Repos,
            Attente
        }

        /// <summary>
        /// One row of the Exemptions table. Its three fields are readonly and set only by the
        /// constructor.
        /// </summary>
        public struct Exemption
        {
            public readonly string fichier;
            public readonly string jeton;
            public readonly string raison;

            public Exemption(string fichier, string jeton, string raison)
            {
                this.fichier = fichier;
                this.jeton = jeton;
                this.raison = raison;
            }
        }

        /// <summary>
        /// Plain mutable sheet filled by object initializers in Choregraphies. An unset string
        /// stays null, and an unset flag stays false.
        /// </summary>
        public struct FicheDeChoregraphie
        {
            public string nom;
            public Famille famille;
            public float dureeTotale;
            public int pieces;
            public string varianteReduite;
            public bool indicateurP11;
        }

        /// <summary>
        /// Contract for something animated by hand alongside the facade. In bench mode, Avancer
        /// receives each clamped step in reverse order of registration. Suspendre(true) and
        /// Suspendre(false) arrive from Suspendre, Reprendre and Inscrire. Nom and Vivante are read
        /// by SourcesVivantes.
        /// </summary>
        public interface ISource
        {
            string Nom { get; }
            Famille Famille { get; }
            bool Vivante { get; }
            void Avancer(float pas);
            void Suspendre(bool suspendue);
        }

        /// <summary>
        /// Spaces out periodic reflection effects. Each registered key fires at its own period, but
        /// one Avancer launches at most one entry, and no two launches are closer than 1.5 units of
        /// its clock. An entry that falls due too soon is pushed back, not dropped.
        /// </summary>
        public sealed class OrdonnanceurDeReflets
        {
            /// <summary>
            /// One scheduled effect: its key, its period, the scheduler time of its next launch,
            /// and the action to invoke.
            /// </summary>
            private sealed class Entree
            {
                public object cle;
                public float periode;
                public float prochain;
                public System.Action lancer;
            }

            /// <summary>
            /// Entries in registration order, which decides ties between entries due at the same
            /// time.
            /// </summary>
            private readonly List<Entree> entrees = new List<Entree>();
            /// <summary>
            /// The scheduler's own clock, which grows only through Avancer. dernierLancement starts
            /// at negative infinity so the first due entry can always launch.
            /// </summary>
            private float temps;
            private float dernierLancement = float.NegativeInfinity;

            /// <summary>
            /// Time and key of each launch, recorded only while Journaliser is true. Nothing trims
            /// it except Vider.
            /// </summary>
            public readonly List<KeyValuePair<float, object>> Journal = new List<KeyValuePair<float, object>>();
            public bool Journaliser;

            /// <summary>
            /// Registers or replaces the effect for a key, since any old entry with that key is
            /// removed first. A null key or a period of 0 or less leaves the key unregistered. The
            /// first launch is due at the current time plus the phase, with a negative phase
            /// treated as 0.
            /// </summary>
            public void Inscrire(object cle, float periode, float phase, System.Action lancer)
            {
                Retirer(cle);
                if (cle == null || periode <= 0f)
                {
                    return;
                }

                entrees.Add(new Entree
                {
                    cle = cle,
                    periode = periode,
                    prochain = temps + Mathf.Max(0f, phase),
                    lancer = lancer
                });
            }

            public void Retirer(object cle)
            {
                // A key matches by reference or by Equals, so value-equal keys replace each other.
                entrees.RemoveAll(e => e.cle == cle || object.Equals(e.cle, cle));
            }

            /// <summary>
            /// Number of registered entries, counting those that have never fired.
            /// </summary>
            public int Inscrits => entrees.Count;

            /// <summary>
            /// Advances the clock and picks the due entry with the earliest due time. On a tie the
            /// earlier-registered entry wins, because the comparison is strict. Example: A has
            /// period 4 and is due at 4, B has period 2 and is due at 4.5. At 4.1, A fires and is
            /// next due at max(8, 5.6) = 8. At 4.5, B is only 0.4 after A, so B moves to 5.6. At
            /// 5.6, B fires and is next due at max(7.6, 7.1) = 7.6.
            /// </summary>
            public void Avancer(float pas)
            {
                // A negative step is treated as 0, so the clock never runs backwards.
                temps += Mathf.Max(0f, pas);
                Entree echue = null;
                foreach (var e in entrees)
                {
                    if (e.prochain <= temps && (echue == null || e.prochain < echue.prochain))
                    {
                        echue = e;
                    }
                }
                if (echue == null)
                {
                    return;
                }
                // When the last launch was under 1.5 ago, only the chosen entry is pushed back, to
                // exactly 1.5 after that launch. Other due entries keep their times and compete
                // again on the next step.
                if (temps - dernierLancement < 1.5f)
                {
                    echue.prochain = dernierLancement + 1.5f;
                    return;
                }
                dernierLancement = temps;
                // The next due time is at least 1.5 ahead. This also pulls forward an entry that
                // fell several periods behind after a large step, so it does not fire again on
                // each of the next steps.
                echue.prochain = Mathf.Max(echue.prochain + echue.periode, temps + 1.5f);
                if (Journaliser)
                {
                    Journal.Add(new KeyValuePair<float, object>(temps, echue.cle));
                }
                // A null action still counts as a launch: the entry is rescheduled and the gap
                // timer restarts.
                echue.lancer?.Invoke();
            }

            /// <summary>
            /// Returns the scheduler to its initial state. Entries and the journal are erased,
            /// logging is turned off, and both the clock and the last launch time are reset.
            /// </summary>
            public void Vider()
            {
                entrees.Clear();
                Journal.Clear();
                Journaliser = false;
                temps = 0f;
                dernierLancement = float.NegativeInfinity;
            }
        }

        /// <summary>
        /// Reward timings. Each six-entry array is one table indexed from 0 to 5, with values that
        /// rise or stay level along the index. Total tops out at 1.8, equal to ArriveeDeFinMax. For
        /// entry 5, Anticipation 0.6 plus Tenue 0.45 is 1.05 of that 1.8. Each ParticulesTelephone
        /// value is half its ParticulesPc value: 12 and 6 up to 60 and 30.
        /// </summary>
        public static class Recompense
        {
            public const float Revelation = 0.35f;
            public const float Essaye = 0.4f;
            public const float RatioPicRevelation = 0.6f;
            public const float PasserPose = 0.15f;
            public const float MaintienPasseTout = 0.5f;
            public const int FileResumeDes = 3;
            public const float NiveauEnPlus = 0.3f;
            public const float PlafondDeCompte = 1.5f;
            public const float ArriveeDeFinMax = 1.8f;
            public const float MomentSeuil = 0.6f;
            public const float VolDuree = 0.55f;
            /// <summary>
            /// PiecesDeVolMin and PiecesDeVolMax bound the number of pieces that fly, 6 to 10, and
            /// TicsVolMax caps the ticks at 5.
            /// </summary>
            public const int PiecesDeVolMin = 6;
            public const int PiecesDeVolMax = 10;
            public const int TicsVolMax = 5;
            public const float ConfettiMax = 24f;
            /// <summary>
            /// The minimum and maximum creature reaction times, declared together.
            /// </summary>
            public const float ReactionCreatureMin = 0.4f, ReactionCreatureMax = 0.8f;
            public const float SautAmi = 0.35f;
            public const float EntreeEcrinMax = 0.6f;

            /// <summary>
            /// The first two entries have no anticipation at all. From index 2 upward it grows by
            /// 0.15 per step, reaching 0.6.
            /// </summary>
            public static readonly float[]
                Anticipation = { 0f, 0f, 0.15f, 0.3f, 0.45f, 0.6f };

            /// <summary>
            /// Hold time per index, 0.25 for the first two entries, then rising by 0.05 per step to
            /// 0.45.
            /// </summary>
            public static readonly float[] Tenue = { 0.25f, 0.25f, 0.3f, 0.35f, 0.4f, 0.45f };

            public static readonly float[] Total = { 1.0f, 1.0f, 1.2f, 1.4f, 1.6f, 1.8f };
            public static readonly int[] ParticulesPc = { 12, 12, 20, 28, 40, 60 };
            public static readonly int[] ParticulesTelephone = { 6, 6, 10, 14, 20, 30 };

            /// <summary>
            /// The first four entries share 0.35, then the values jump to 0.6 and 0.85 for the last
            /// two.
            /// </summary>
            public static readonly float[] Eclair = { 0.35f, 0.35f, 0.35f, 0.35f, 0.6f, 0.85f };

            /// <summary>
            /// Vibration strengths rise from 0.3 to exactly 1 at the last index, the only entry at
            /// full strength.
            /// </summary>
            public static readonly float[] Vibration = { 0.3f, 0.3f, 0.4f, 0.55f, 0.75f, 1f };
        }
    }
}
