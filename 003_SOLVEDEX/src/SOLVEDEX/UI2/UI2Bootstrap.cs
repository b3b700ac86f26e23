using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SOLVEDEX.Net.Contracts;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public static class UI2Bootstrap
    {
        public const string ScreenSetupFailedTag = "UI2_SCREEN_SETUP_FAILED";
        public const string ScreenLayerRealignedTag = "UI2_SCREEN_LAYER_REALIGNED";
        public const string InstallFailedTag = "UI2_BOOTSTRAP_INSTALL_FAILED";
        public const string EntryEnvironmentVariable = "SOLVEDEX_UI2_ENTRY";
        public const string DefaultEntryScreenName = "UI2TitleScreen";
        public const string LegacyCommandLineArgument = "-solvedex-legacy";
        public const string UiOnlyLegacyCommandLineArgument = "-solvedex-ui2-legacy";
        public const string BootEntryTag = "UI2_BOOT_ENTRY";
        public const string RuntimeAdaptersTag = "UI2_RUNTIME_ADAPTERS";
        public const string DevAutoAdvanceFileName = "ui2-auto-advance.once";
        public const string DevAutoAdvanceTag = "UI2_DEV_AUTO_ADVANCE";
        public const string WaitTimeoutTag = "UI2_BOOTSTRAP_WAIT_TIMEOUT";
        public const string WaitSlowTag = "UI2_BOOTSTRAP_ATTENTE_LENTE";
        public const string LateTakeoverTag = "UI2_BOOTSTRAP_REPRISE_TARDIVE";
        // B132 — Les fenêtres au-delà desquelles l'attente cesse d'être normale. Elles couvrent la pire
        // installation mesurée, jamais un instantané : entre l'acquisition des données du titre et son ouverture
        // réelle, il n'y a que l'assemblage du Canvas indépendant et la prise de main. Si elles venaient à rattraper
        // cette assez courte recherche pendant un chargement long et renvoyaient le Legacy, le cas précis que ce
        // bootstrap sert deviendrait systématique. Premier connu, puis attente mortelle, voient maintenant passer le
        // même temps : le joueur n'est jamais ramené derrière une UI2 prête qui ne les a pas encore reçus.
        public const float WaitTimeoutSeconds = 20f;
        public const int WaitTimeoutFrames = 1200;
        public const float WaitAbandonSeconds = 200f;
        public const int WaitAbandonFrames = 12000;
        // Une image où un appui était, ou venait d'être, dans l'image n'est pas une attente : l'ouverture est
        // déclenchée sur ce geste, la mano était honorée un téléchargement plus tard. L'abandon ne tombe donc pas
        // dessus. Sa durée est bornée : un contenu qui ne rend jamais la main ne doit pas retenir l'image pour
        // toujours. Un bug plus discret que l'image gelée serait inacceptable, mais un bouton mort l'est aussi.
        public const string WaitHeldTag = "UI2_BOOTSTRAP_ATTENTE_RETENUE";
        // N1932b : le secours — l'écran de réseau coupé, sur le pied de la caméra de l'Accueil, branché sur le
        // Legacy. Il n'est pas une façade : il ne sert que quand l'Accueil n'a pas pu ouvrir, __et seulement
        // là__. Perdue en état fini, puis plus d'une seule image : le bouton Réessayer est désarmé à l'état fini,
        // sinon sortir du secours armerait une attente qui finirait aussitôt.
        public const string SecoursTag = "UI2_BOOTSTRAP_SECOURS";
        // Le seul chemin où tomber dans le secours est vérifié de bout en bout et sans rien simuler : c'est
        // l'installation, provoquée une seule fois, dans un fragment coupé de l'Accueil, chemin rendu. Le
        // __<b>démarrage</b>__ est le seul qui n'a pas de chemin rendu, et le crochet qui teste un bootstrap ne sait
        // pas le dire : une panne y est donc __reçue__ (le pansement refermé le démontre, B2596a), mais il n'est
        // jamais __livré__ — B2609a le mesure par la machine, là où l'agent ne lit aucun résultat. C'est le seul lieu
        // où le crochet peut simuler ce démarrage : il ne peut ni dire `Setup()` cassé ni `start` cassé, il coupe donc
        // après le prefab livré posé dans l'hôte. Le chemin réel ne prend jamais cette coupure.
        public const string PanneDeDeveloppementVariable = "SOLVEDEX_UI2_DEV_PANNE_DU_BOOT";
        public const string PanneDeDeveloppementInstallation = "installation";
        // Consommée dès la première lecture, gagnante ou non : une coupure laissée disponible ne le resterait pas
        // assez longtemps pour ne viser qu'un événement attendu après l'instant voulu.
        static bool panneDeDeveloppementConsommee;
        static bool installed;

        // B2608 — le travail que le titre mène avant d'ouvrir est coupable, jamais innocent. Ce plafond borne les
        // deux sens : une image qui refuserait encore de rendre la main après celles-ci serait forcée de courte, et
        // surtout une image où le titre resterait __durablement__ fermé — un pansement sur le fond de la boîte
        // posé, un verre qui refuse longtemps, une île non rendue — tiendrait avec lui les quatre étapes un tour
        // sur deux, et le gel reviendrait sans rien montrer.
        public const int ImagesSauteesMaxiDePrechauffage = 1800;
        // B2610 — l'ouverture se fait dans l'événement même d'écoute. Le prochain dessin doit donc voir un écran
        // utilisable. Jusqu'à six millisecondes restantes, le galet installe les lotissements de données locales
        // qu'Collection s'apprêtait à garder pour son tour. Les premières installations Canvas restent plus coûteuses
        // que six millisecondes ; les lotissements et pansements gardent la prudence normale.
        public const float BudgetDesReservesParImageMs = 6f;

        static UI2BootstrapHost host;
        static bool studioPrepare;
        static bool lecturesDesRecompensesDemandees;
        static bool comptesSuivisAuTitre;

        /// B103 — Décide quoi faire de l'attente en cours. Le compte des deux horloges se fait ici, au même endroit
        /// que les seuils : la fin de l'attente et le changement de son ton ne peuvent plus diverger.
        public static Patience JugerLaPatience(float secondesEcoulees, int framesEcoulees)
        {
            // Both clocks must pass a threshold before it applies. For example, 250 s but only
            // 5000 frames stays Nominale, and 25 s with 1500 frames is Lente. Abandon is tested
            // first because its thresholds (200 s and 12000 frames) sit above the slow ones (20 s
            // and 1200 frames).
            if (secondesEcoulees >= WaitAbandonSeconds && framesEcoulees >= WaitAbandonFrames)
            {
                return Patience.Perdue;
            }
            if (secondesEcoulees >= WaitTimeoutSeconds && framesEcoulees >= WaitTimeoutFrames)
            {
                return Patience.Lente;
            }
            return Patience.Nominale;
        }

        /// <summary>
        /// realtimeSinceStartup does not follow Time.timeScale, so a paused or slowed game still
        /// advances the seconds side of the judgement.
        /// </summary>
        public static Patience JugerLaPatienceDepuis(float startedRealtime, int startedFrame) =>
            JugerLaPatience(Time.realtimeSinceStartup - startedRealtime, Time.frameCount - startedFrame);

        /// B135 — Le temps passé dans les images où l'écran se bâtit est du chargement, pas une patience à consommer.
        public static Patience JugerLaPatienceDuBoot(float secondesEcoulees, int framesEcoulees, bool retenuParLeContenu)
        {
            // A frame held by content always judges Nominale, even far past the abandon
            // thresholds.
            return retenuParLeContenu
                ? Patience.Nominale
                : JugerLaPatience(secondesEcoulees, framesEcoulees);
        }

        /// B132 — Ce que produit un échec de l'installation, selon le contexte dans lequel il s'est produit.
        public static IssueDeLaPanne IssueDUnePanne(bool captureArmee, string entree)
        {
            // Le harnais ne reçoit jamais le Legacy à la place du résultat qu'il attend : son négatif doit
            // pouvoir être prouvé. Il meurt, avec son message, là où il était venu vérifier.
            if (captureArmee)
            {
                return IssueDeLaPanne.EchecDuHarnais;
            }

            // An empty or null entry means UI2 was not asked for, so the Legacy takes over instead
            // of the fallback screen.
            return ShouldAttachRuntimeAdapters(entree)
                ? IssueDeLaPanne.EcranDeSecours
                : IssueDeLaPanne.RendreLaMainAuLegacy;
        }

        /// <summary>
        /// Une fois par session, et seulement quand la valeur réservée est celle de l'étape demandée. Sans variable,
        /// l'installation s'exécute pour de vrai : le chemin du harnais normal ne peut pas tomber dans le secours.
        /// </summary>
        public static bool ConsommerLaPanneDeDeveloppement(string etape)
        {
            // The flag is set only when the value matches the step, so a read that finds nothing
            // or another step does not consume the one-time failure.
            if (panneDeDeveloppementConsommee)
            {
                return false;
            }

            string valeur = UI2Dev.ReadGuardedEnvironmentVariable(PanneDeDeveloppementVariable);
            // The match ignores case, so "INSTALLATION" triggers the same step as "installation".
            if (string.IsNullOrEmpty(valeur) || !string.Equals(valeur, etape, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            panneDeDeveloppementConsommee = true;
            UnityEngine.Debug.LogWarning(
                "[BBBUI2] " + UI2Bootstrap.SecoursTag +
                " crochet=" + PanneDeDeveloppementVariable + " etape=" + etape +
                " consequence=echec-simule-une-fois");
            return true;
        }

        /// <summary>Le joueur a vu l'attente s'installer : on ne lui enlève pas la suite sans lui dire pourquoi.</summary>
        public static bool DoitRendreLaMain(Patience patience, bool captureArmee) =>
            patience == Patience.Perdue || patience == Patience.Lente && captureArmee;

        /// <summary>L'attente dure depuis trop longtemps : il faut en sortir, par l'ouverture ou par le repli.</summary>
        public static bool WaitExpired(float startedRealtime, int startedFrame) =>
            DoitRendreLaMain(JugerLaPatienceDepuis(startedRealtime, startedFrame), true);

        /// <summary>B2608 — Autorise une image de travail intermédiaire à s'arrêter là où elle en est. Sans un appui,
        /// aucune image ne peut céder : le tour doit aller au terme. Avec un appui, l'image en cours est déjà allée au
        /// bout de son contrat, et l'Accueil ouvert au tour suivant lit l'état posé sans rien désarmer.</summary>
        public static bool PrechauffageSauteLImage(bool appuiDansLImage, bool transitionEnVol) =>
            appuiDansLImage | transitionEnVol;

        /// <summary>Images où le travail a rendu la main pour laisser passer un geste. Sert à le mesurer.</summary>
        public static int ImagesDePrechauffageSautees { get; private set; }

        public static bool TourDePrechauffage(System.Func<bool> etape, out bool sautee)
        {
            // A frame may be skipped only while fewer than 1800 frames have been skipped. After
            // that the step always runs, even under a press. Nothing in this class lowers the
            // counter again.
            sautee = ImagesDePrechauffageSautees < ImagesSauteesMaxiDePrechauffage
                     && PrechauffageSauteLImage(UI2TitleScreen.UnAppuiConsommeCetteImage, UI2Transitions.UneTransitionEstEnVol);
            if (sautee)
            {
                ImagesDePrechauffageSautees++;
                // A skipped frame reports true, meaning work remains, so the caller comes back to
                // the step next frame.
                return true;
            }
            return etape();
        }

        public static bool IsInstalled => installed;
        public static int InstalledScreenCount { get; private set; }
        public static int FailedScreenCount { get; private set; }

        /// <summary>
        /// Démarre l'hôte UI2 une fois la première scène chargée. Le serveur dédié sans affichage n'en a pas.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void AutoInstall()
        {
            // The Null graphics device is what a display-less build reports. Without this return,
            // a host GameObject and its components would be created for nothing.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                // Le serveur dédié sans affichage ne doit pas avoir d'hôte UI2 ni de coroutine.
                return;
            }

            // B91 — avant EnsureHost : les premières captures doivent lire les événements du Bootstrap.
            UI2ObservationCombat.Brancher();
            // This must run before EnsureHost, in the order the B91 comment requires, so the first
            // captures see the bootstrap events.
            UI2Capture.ArmBackgroundRenderingIfNeeded();
            UI2Mouvement.Demarrer();
            EnsureHost();
        }

        /// <summary>
        /// L'hôte ne doit exister qu'une seule fois. Toutes les portes d'installation l'appellent,
        /// comme EnsureBackendClient du côté du titre : ainsi le démarrage ne dépend pas d'une
        /// méthode du script principal qu'on ne peut pas modifier.
        /// </summary>
        internal static void EnsureHost()
        {
            // Every install path calls this, so the null check is what keeps a single host.
            if (host != null)
            {
                return;
            }

            // HideAndDontSave keeps the host out of the hierarchy and out of scene saving.
            // DontDestroyOnLoad keeps it alive across scene loads, so its components live once per
            // session.
            GameObject hostObject = new GameObject("UI2BootstrapHost") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(hostObject);
            host = hostObject.AddComponent<UI2BootstrapHost>();
            // UI2 possède ses propres messages discrets : le Canvas Manifest reste la plateforme, et les panneaux
            // UI2 restent les faits du jeu. Les toasts ne touchent pas les écrans du menu principal Legacy.
            hostObject.AddComponent<UI2Toasts>();
            hostObject.AddComponent<UI2ConseilCombatPresentation>();
            hostObject.AddComponent<UI2MouvementHote>();
            hostObject.AddComponent<UI2HorlogeAttente>();
        }

        /// <summary>
        /// Ambiguïté 02 # 2 : un écran prêt pendant le gel d'écran du portail est une erreur,
        /// pas un cas normal. Au chemin normal, l'hôte attend l'ouverture du portail.
        /// </summary>
        public static bool IsReadyToInstall(UIManager manager)
        {
            // Returning false is not a failure: Install reports false and can be called again once
            // shakeRoot exists.
            return manager != null && manager.shakeRoot != null;
        }

        public static bool EcranInitialLegacyPose(UIManager manager)
        {
            // Checking HasMenu first keeps GetMenu from being asked for a menu the manager does
            // not know.
            if (manager == null || !manager.HasMenu(manager.initialMenu))
            {
                return false;
            }
            return manager.IsMenu(manager.GetMenu(manager.initialMenu));
        }

        /// <summary>
        /// Installe tous les écrans du catalogue sous UIManager.shakeRoot.
        /// Un écran qui ne se construit pas est perdu seul et annoncé : les autres restent disponibles.
        /// </summary>
        public static bool Install(UIManager manager)
        {
            // A second call is a no-op that reports success. The counters are reset only on the
            // first real install.
            if (installed)
            {
                return true;
            }

            if (!IsReadyToInstall(manager))
            {
                return false;
            }

            InstalledScreenCount = 0;
            FailedScreenCount = 0;

            // UI2 garde la mesure de l'écran en espace canvas : ses tables, boutons et cadres y
            // travaillent à leurs tailles naturelles, et le Scaler nous ramène aux pixels de l'écran.
            // On copie ce que l'hôte a choisi au lieu de le recalculer.
            Canvas sourceCanvas = ResolveSourceCanvas(manager);
            // The scaler can be null when shakeRoot has no Canvas above it. Appliquer then
            // receives null.
            UI2Echelle.Appliquer(ScalerRacine(sourceCanvas), UI2Appareil.Courant);

            foreach (UI2Catalog.Entry entry in UI2Catalog.Current.ValidEntries())
            {
                // Each screen is isolated inside InstallOneScreen, so one throwing screen does not
                // stop the loop.
                InstallOneScreen(manager, entry, sourceCanvas);
            }

            // Development screens are installed only when UI2Dev is enabled, after the catalogue
            // screens.
            if (UI2Dev.IsEnabled)
            {
                foreach (UI2Catalog.Entry entry in DevelopmentScreens())
                {
                    InstallOneScreen(manager, entry, sourceCanvas);
                }
            }

            // Failures of the glass and of the stubs are logged but do not undo the screens.
            // Install still marks itself installed and returns true.
            try
            {
                UI2Verre.Installer(sourceCanvas != null ? sourceCanvas.worldCamera : null);
            }
            catch (System.Exception exception)
            {
                UnityEngine.Debug.LogError("[BBBUI2] " + UI2Bootstrap.InstallFailedTag + " etape=verre" +
                                           " type=" + exception.GetType().Name +
                                           " message=" + exception.Message +
                                           " consequence=aucun-verre-le-jeu-rend-l-etat-A");
            }

            try
            {
                UI2Stubs.ArmerCapabilites();
            }
            catch (System.Exception exception)
            {
                UnityEngine.Debug.LogError("[BBBUI2] " + UI2Bootstrap.InstallFailedTag + " etape=stubs" +
                                           " type=" + exception.GetType().Name +
                                           " message=" + exception.Message +
                                           " consequence=ecrans-installes-mais-tout-grise");
            }

            // Installed is set even when some screens failed. FailedScreenCount is the only trace
            // of those losses.
            installed = true;
            return true;
        }

        static void InstallOneScreen(UIManager manager, UI2Catalog.Entry entry, Canvas sourceCanvas)
        {
            // Skipping here leaves both counters untouched, so an absent modal is neither
            // installed nor failed.
            if (entry.name == "UI2PreparationContenuModal" && !ContentUpdateFlag.Enabled)
            {
                // La modale ne se construit pas hors du drapeau : l'installeur ne la connaît pas du tout
                // et rapporterait une perte à chaque démarrage. Ce qui est absent n'est jamais perdu.
                return;
            }

            // created is assigned by the builders as soon as a root exists, so the catch destroys
            // only what this entry produced.
            GameObject created = null;
            try
            {
                UI2MenuBase screen = entry.IsCodeBuilt
                    ? BuildCodeScreen(manager, entry, sourceCanvas, out created)
                    : BuildPrefabScreen(manager, entry, sourceCanvas, out created);
                if (screen == null)
                {
                    // A builder or prefab without a UI2MenuBase is treated like a throw: counted
                    // failed and its object destroyed.
                    throw new InvalidOperationException("aucun composant UI2MenuBase produit");
                }

                // B125c — Le même test et la même réparation à l'installation et à l'ouverture d'un
                // écran qui a déjà joué : un prefab fabriqué ou hérité hors de la hiérarchie ne voit
                // pas ses ancêtres, et un rendu filtré par caméra le laisserait invisible (B125b).
                AlignScreenLayer(manager, entry.name, screen.gameObject);

                // The layer is aligned before Setup, so anything Setup creates under the root is
                // made on an already aligned root.
                screen.Setup();
                UI2Build.FitInsideOverscan(screen.Wrapper, manager.shakeRoot);
                UI2FondCadre.Poser(screen, manager.shakeRoot);
                UI2ZoneSure.PoserSiBesoin(screen, manager.shakeRoot);
                UI2TransitionDEcran.Poser(screen);
                // B53 : le groupe neutre de Setup() devient celui qu'utilise Open()/Close().
                screen.PoserLeGroupeDeCache();
                // The screen is inactive before registration, so a screen found through UI2Menus
                // starts closed.
                screen.gameObject.SetActive(false);

                // A refused registration, such as a duplicate name, destroys the freshly built
                // screen and counts it failed. The first registered screen under that name keeps
                // its place.
                if (!UI2Menus.Register(entry.name, screen))
                {
                    throw new InvalidOperationException("enregistrement refuse (doublon ?)");
                }

                InstalledScreenCount++;

                // N0029 : les indications `pull`/`push` restent des placements locaux.
                UI2PreparationDesHubs.ArmerALInstallation(entry.name, screen);
            }
            catch (Exception exception)
            {
                FailedScreenCount++;
                UnityEngine.Debug.LogError("[BBBUI2] " + UI2Bootstrap.ScreenSetupFailedTag +
                                           " screen=" + entry.name +
                                           " source=" + (entry.IsCodeBuilt ? "code" : entry.prefabResourcePath) +
                                           " type=" + exception.GetType().Name +
                                           " message=" + exception.Message +
                                           " consequence=cet-ecran-seul-est-perdu");
                if (created != null)
                {
                    // DestroyImmediate removes the partial root within this frame, so no
                    // half-built screen is left under shakeRoot for the next entry.
                    UnityEngine.Object.DestroyImmediate(created);
                }
            }
        }

        /// <summary>
        /// B125c — Ramène une racine d'écran de l'UI2 au Layer de l'hôte s'il en diffère.
        /// <para>
        /// Les chemins divergents restent possibles (prefab hérité, code 3D ancien) : ils rendent muet, sans
        /// erreur, tout ce que le rendu filtré par caméra lit. L'alignement maintient l'invariant
        /// de la hiérarchie partagée et signale tout écran fabriqué hors de cette hiérarchie.
        /// </para>
        /// </summary>
        internal static void AlignScreenLayer(UIManager manager, string screenName, GameObject screenRoot)
        {
            // Without a host root there is no reference layer, so nothing is changed.
            if (screenRoot == null || manager == null || manager.shakeRoot == null)
            {
                return;
            }
            int hostLayer = manager.shakeRoot.gameObject.layer;
            // A count of zero means the whole tree already matches the host layer and nothing is
            // logged.
            int mismatched = UI2Build.CountLayerMismatch(screenRoot, hostLayer);
            if (mismatched <= 0)
            {
                return;
            }
            UnityEngine.Debug.LogWarning("[BBBUI2] " + UI2Bootstrap.ScreenLayerRealignedTag +
                                         " screen=" + screenName +
                                         " objets=" + mismatched +
                                         " layerPrefab=" + screenRoot.layer +
                                         " layerHote=" + hostLayer + " (" + LayerMask.LayerToName(hostLayer) + ")" +
                                         " cause=prefab-fabrique-hors-hierarchie" +
                                         " consequence=realigne-a-l-installation-ecran-visible");
            // The warning is logged before the layer change so it still reports the root's old
            // layer.
            UI2Build.SetLayerRecursively(screenRoot, hostLayer);
        }

        /// <summary>
        /// B125c — Le même alignement, à l'ouverture d'un écran. Retourne false seulement hors
        /// `UIManager` ou écran absent.
        /// </summary>
        public static bool AlignScreenLayerAtOpen(UI2MenuBase screen)
        {
            if (screen == null || !Singleton<UIManager>.InstanceExists)
            {
                return false;
            }
            AlignScreenLayer(Singleton<UIManager>.Instance, screen.ScreenName, screen.gameObject);
            return true;
        }

        /// <summary>
        /// B125c — Variante d'ouverture qui laisse intacts les sous-arbres exclus, dont le Layer est propre.
        /// </summary>
        public static bool AlignScreenLayerAtOpen(
            UI2MenuBase screen,
            IList<Transform> exclus)
        {
            if (screen == null || !Singleton<UIManager>.InstanceExists)
            {
                return false;
            }
            UIManager manager = Singleton<UIManager>.Instance;
            // This returns true even when nothing could be checked. False is reserved for a
            // missing screen or a missing UIManager.
            if (screen.gameObject == null || manager == null || manager.shakeRoot == null)
            {
                return true;
            }
            int hostLayer = manager.shakeRoot.gameObject.layer;
            // Excluded subtrees are left out of both the count and the recursive set, so their
            // layers stay as they are.
            int mismatched = UI2Build.CountLayerMismatch(screen.gameObject, hostLayer, exclus);
            if (mismatched <= 0)
            {
                return true;
            }
            UnityEngine.Debug.LogWarning("[BBBUI2] " + UI2Bootstrap.ScreenLayerRealignedTag +
                                         " screen=" + screen.ScreenName +
                                         " objets=" + mismatched +
                                         " layerPrefab=" + screen.gameObject.layer +
                                         " layerHote=" + hostLayer + " (" + LayerMask.LayerToName(hostLayer) + ")" +
                                         " cause=prefab-fabrique-hors-hierarchie" +
                                         " consequence=realigne-a-l-installation-ecran-visible");
            UI2Build.SetLayerRecursively(screen.gameObject, hostLayer, exclus);
            return true;
        }

        static UI2MenuBase BuildCodeScreen(
            UIManager manager,
            UI2Catalog.Entry entry,
            Canvas sourceCanvas,
            out GameObject created)
        {
            created = null;
            // A code-built entry without a registered builder fails before any GameObject exists,
            // so nothing needs destroying.
            if (!UI2ScreenBuilders.TryGet(entry.name, out UI2ScreenBuilders.Builder builder))
            {
                throw new InvalidOperationException("aucun constructeur de code enregistre");
            }

            RectTransform root = PrepareScreenRoot(manager, entry.name, sourceCanvas);
            // created is set before the builder runs, so a throwing builder still gets its root
            // destroyed.
            created = root.gameObject;
            // The as cast gives null when the builder returns something other than a UI2MenuBase.
            // The caller turns that into a failure.
            return builder(root) as UI2MenuBase;
        }

        static UI2MenuBase BuildPrefabScreen(
            UIManager manager,
            UI2Catalog.Entry entry,
            Canvas sourceCanvas,
            out GameObject created)
        {
            created = null;
            // B113b — en compact, la variante préparée <prefab>.Compact est intégrée comme prefab propre.
            // Absence connue : prefab livré.
            string chemin = UI2VarianteCompacte.CheminAInstaller(
                entry.prefabResourcePath, UI2Appareil.EstCompact);
            GameObject prefab = null;
            // There are at most two loads: the compact path, then the delivered path. The loop
            // stops as soon as a prefab loads or the path tried is already the delivered one, so
            // the warning never repeats.
            for (int tentative = 0; prefab == null && tentative < 2; tentative++)
            {
                prefab = Resources.Load<GameObject>(chemin);
                if (prefab != null || string.Equals(chemin, entry.prefabResourcePath, StringComparison.Ordinal))
                {
                    break;
                }
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_COMPACT_ABSENT screen=" + entry.name +
                                             " variante=" + chemin +
                                             " cause=variante-connue-introuvable consequence=prefab-livre");
                // Le prefab soeur est absent du jeu (bundle plus ancien, ou régénération interrompue) :
                // l'écran s'installe tel quel, avec sa géométrie d'origine, plutôt que de ne pas s'installer.
                chemin = entry.prefabResourcePath;
            }
            if (prefab == null)
            {
                throw new InvalidOperationException("prefab introuvable sous Resources");
            }

            // worldPositionStays is false, so the prefab keeps its local layout under shakeRoot
            // instead of being offset to keep its world position.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, manager.shakeRoot, false);
            created = instance;
            instance.name = entry.name;
            // The instance is deactivated before the canvas and raycaster are added, so its
            // components do not run against a partial setup.
            instance.SetActive(false);

            RectTransform root = instance.transform as RectTransform;
            if (root == null)
            {
                throw new InvalidOperationException("le prefab n'a pas de RectTransform racine");
            }

            UI2Build.Stretch(root);
            UI2Build.CreateNestedCanvas(instance, sourceCanvas);
            // The check avoids adding a second GraphicRaycaster when the prefab already carries
            // one.
            if (instance.GetComponent<GraphicRaycaster>() == null)
            {
                instance.AddComponent<GraphicRaycaster>();
            }

            // This can return null when the prefab has no UI2MenuBase on its root.
            // InstallOneScreen treats that as a failure.
            return instance.GetComponent<UI2MenuBase>();
        }

        public static RectTransform PrepareScreenRoot(UIManager manager, string name, Canvas sourceCanvas)
        {
            RectTransform root = UI2Build.CreateStretchedRect(name, manager.shakeRoot);
            // The root is inactive before its nested Canvas is created, matching the prefab path.
            root.gameObject.SetActive(false);
            UI2Build.CreateNestedCanvas(root.gameObject, sourceCanvas);
            root.gameObject.AddComponent<GraphicRaycaster>();
            return root;
        }

        static CanvasScaler ScalerRacine(Canvas source)
        {
            // The root canvas is used, so a nested source canvas still finds the top-level
            // CanvasScaler.
            Canvas racine = source != null ? source.rootCanvas : null;
            return racine != null
                ? racine.GetComponent<CanvasScaler>()
                : null;
        }

        static Canvas ResolveSourceCanvas(UIManager manager)
        {
            // The Canvas is searched from shakeRoot upward, so the nearest enclosing Canvas wins.
            return manager.shakeRoot != null
                ? manager.shakeRoot.GetComponentInParent<Canvas>()
                : null;
        }

        /// <summary>
        /// Écrans de développement exclus de l'Observe. Sans eux, la porte 01 ne peut pas
        /// montrer qu'un composant inconnu sort sans bloquer les écrans connus.
        /// </summary>
        public static IEnumerable<UI2Catalog.Entry> DevelopmentScreens()
        {
            yield return new UI2Catalog.Entry
            {
                name = "UI2ScreenSmoke",
                prefabResourcePath = string.Empty
            };
        }

        public static string ReadEntryScreenName()
        {
            return UI2Dev.ReadGuardedEnvironmentVariable(EntryEnvironmentVariable);
        }

        public static string ResolveBootEntryScreenName()
        {
            return ResolveBootEntryScreenNameFrom(
                SolvedexArgumentsDuProcessus.Lire(),
                UI2Capture.IsArmed,
                ReadEntryScreenName());
        }

        public static string ResolveBootEntryScreenNameFrom(
            string[] arguments,
            bool captureArmed,
            string developmentEntry)
        {
            // The legacy arguments are honoured only when UI2Dev is enabled. Otherwise they have
            // no effect on the entry.
            if (UI2Dev.IsEnabled)
            {
                if (HasCommandLineArgument(arguments, LegacyCommandLineArgument) ||
                    HasCommandLineArgument(arguments, UiOnlyLegacyCommandLineArgument))
                {
                    // An empty entry means no UI2 entry screen, and ShouldAttachRuntimeAdapters
                    // then returns false.
                    return string.Empty;
                }
            }

            // Les chemins du harnais et la variable de développement gardent leur priorité
            // sur le démarrage par défaut : l'Accueil n'est résolu que si aucun des deux n'a répondu.
            if (captureArmed)
            {
                // An armed capture also yields no entry, and it wins over the development
                // variable.
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(developmentEntry))
            {
                // The value is trimmed, so a whitespace-only variable ends up as an empty entry,
                // meaning no UI2 entry.
                return developmentEntry.Trim();
            }

            return DefaultEntryScreenName;
        }

        /// <summary>
        /// Entre dans les menus UI2 par l'entrée choisie. L'issue (poussée, refusée ou en panne)
        /// est toujours annoncée à la mise à jour, même quand l'ouverture lève une exception.
        /// </summary>
        public static bool EntrerDansLesMenus(string entry)
        {
            // enPanne starts true and is cleared only after Open returns. If Open throws, finally
            // reports "entree-en-panne" and the exception still propagates.
            bool ouvert = false;
            bool enPanne = true;
            try
            {
                ouvert = UI2Menus.Open(entry);
                enPanne = false;
            }
            finally
            {
                UI2MiseAJour.EntreeDesMenusFaite(enPanne
                    ? "entree-en-panne"
                    : ouvert ? "entree-poussee" : "entree-refusee");
            }
            return ouvert;
        }

        public static bool EntreeDejaOuverte(string entry)
        {
            // An empty or null name counts as not open, without asking UI2Menus.
            UI2MenuBase screen = string.IsNullOrEmpty(entry) ? null : UI2Menus.Get(entry);
            return screen != null && UI2Menus.IsScreenOpen(screen);
        }

        public static bool ShouldAttachRuntimeAdapters(string entry)
        {
            return !string.IsNullOrEmpty(entry);
        }

        static bool HasCommandLineArgument(string[] arguments, string expected)
        {
            // A null argument list or an empty expected value never matches.
            if (arguments == null || string.IsNullOrEmpty(expected))
            {
                return false;
            }

            for (int index = 0; index < arguments.Length; index++)
            {
                // The comparison ignores case, so "-SOLVEDEX-LEGACY" also counts.
                if (string.Equals(arguments[index], expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool ShouldObserveDevAutoAdvance(bool isDebugBuild, bool isEditor) =>
            isDebugBuild | isEditor;

        public static string DevAutoAdvancePath()
        {
            // Combining with ".." puts the file in the parent folder of Application.dataPath, and
            // GetFullPath normalises the result.
            return Path.GetFullPath(Path.Combine(Application.dataPath, "..", DevAutoAdvanceFileName));
        }

        public static void ResetForTests()
        {
            // The host, the prewarm flags, the prepared-art set and the skipped-frame count are
            // not reset here.
            installed = false;
            InstalledScreenCount = 0;
            FailedScreenCount = 0;
            panneDeDeveloppementConsommee = false;
        }

        /// <summary>
        /// This is a public static switch. Setting it false skips the screen reserves and the hub
        /// preparation, but not the Accueil step or the JIT.
        /// </summary>
        public static bool PrechauffageDesReserves = true;

        /// <summary>
        /// Hubs dont la première ouverture se prépare derrière le titre, tant qu'ils sont encore cachés.
        /// </summary>
        public static readonly string[] HubsPreparesAuTitre = new string[]
        {
            "UI2CollectionScreen",
        };

        /// <summary>
        /// ODF-28 B2470 - Le profil du joueur est l'écran affiché quand le joueur vient avec un compte. Résoudre
        /// aussi son art pendant le titre éteint garde le prefab fermé : les décors, les Variables et les matériaux
        /// validés par B57R sont matérialisés à l'avance. Les gabarits de classe restent à l'ouverture.
        /// </summary>
        static readonly HashSet<string> artsDeProfilPrepares = new HashSet<string>(StringComparer.Ordinal);
        static int PrechaufferLesArtsDeLaCarteEtDesDisques()
        {
            foreach (UI2CatalogueDesRecompenses.Article article in UI2CatalogueDesRecompenses.Articles)
            {
                if (article.kind != "frame" &&
                    article.kind != "boomerang")
                {
                    continue;
                }
                string clef = article.kind + "/" + article.cle;
                // Add returns false for a key already prepared, so each frame or boomerang article
                // is prepared once per session.
                if (!artsDeProfilPrepares.Add(clef))
                {
                    continue;
                }

                UI2ContenuDeCarte.Prefab(article.kind, article.cle, null);
                // Only one article is prepared per call. A return of 1 means work was done this
                // frame; 0 means every matching article is already prepared.
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Une image de préchauffage derrière le titre : l'Accueil d'abord, puis les réserves des écrans dans le
        /// budget de l'image, puis le JIT. Rend vrai tant qu'il reste du travail.
        /// </summary>
        public static bool EtapeDePrechauffage()
        {
            bool finished;
            using (UI2MarqueursDOuverture.TitreAccueil.Auto())
            {
                finished = UI2PreparationDeLAccueil.UnPas();
            }
            // When UnPas returns true, this frame ends there and reports work left. Reserves and
            // the JIT wait for a later frame.
            if (finished)
            {
                UI2BootstrapHost.ImagesDePrechauffage++;
                return true;
            }

            int reserves = 0;
            if (PrechauffageDesReserves)
            {
                // N1979 Étape C/D : une image où Page des créatures n'a encore rien se consomme à nourrir les
                // stocks locaux des châsses et figures. Les ressources réclamées sautent ce tour ; l'installation
                // des canvas prend la première image suivante.
                using (UI2MarqueursDOuverture.TitreReserves.Auto())
                {
                    // The budget clock starts here, so the settings reserve is the only one that
                    // runs without a budget check.
                    long debutDesReserves = Stopwatch.GetTimestamp();
                    UI2SettingsScreen settingsScreen = UI2Menus.Get("UI2SettingsScreen") as UI2SettingsScreen;
                    if (settingsScreen != null)
                    {
                        // N1984 : la signalétique officielle doit déjà connaître ses deux langues avant une
                        // ouverture Accueil ou Création d'espace.
                        reserves += settingsScreen.PrechaufferLaReserve(1);
                    }

                    UI2PageDesCreatures creaturePage = UI2Menus.Get("UI2PageDesCreatures") as UI2PageDesCreatures;
                    UI2CollectionScreen collectionScreen = UI2Menus.Get("UI2CollectionScreen") as UI2CollectionScreen;
                    UI2CarteDeJoueurScreen playerPage = UI2Menus.Get("UI2CarteDeJoueurScreen") as UI2CarteDeJoueurScreen;
                    // Each reserve asks ReserveSuivante first. Once 6 ms have passed, the
                    // remaining reserves are refused for this frame.
                    if (playerPage != null && ReserveSuivante(debutDesReserves, ref reserves))
                    {
                        // B2602 — Préparer l'écran réserve aussi le DOM compilé de son art : le tapis
                        // ne part plus du Tests² GO forclos par le titre.
                        reserves += playerPage.PrechaufferLaReserve(1);
                    }
                    if (ReserveSuivante(debutDesReserves, ref reserves))
                    {
                        reserves += PrechaufferLesArtsDeLaCarteEtDesDisques();
                    }
                    if (ReserveSuivante(debutDesReserves, ref reserves))
                    {
                        // B2607 — Premier matériau d'un Préréglage de surface dessiné (RDVN35, HH:15:36:39) :
                        // B2598 cuit les bords et B2599/B2601 portent la teinte au shader, mais 13 arguments pour
                        // 10 propriétés du shader faisaient rendre la même main l'erreur unique du préréglage et
                        // tous les matériaux partagés retomber sur leur passe de secours. Le vitrail qui apparaissait
                        // derrière la boîte est resté lisible, flou et gris. Réciter le préréglage ici complète
                        // l'état derrière le verre, au lieu d'un retour au tapis dont le premier dessin est
                        // jeté et refait.
                        reserves += UI2Surface.PrechaufferUnMateriauDePreset();
                    }
                    // N1210 : la liste des demandes est appelée derrière le titre aussitôt qu'une session existe.
                    // Elle ne change pas l'onglet ouvert et ne lance aucune action serveur ; l'irréversible reste
                    // rejoué dans la fenêtre toujours masquée, puis seulement réimporté depuis l'état de la scène.
                    UI2SocialScreen preparationAmis = UI2Menus.Get("UI2SocialScreen") as UI2SocialScreen;
                    if (preparationAmis != null && ReserveSuivante(debutDesReserves, ref reserves))
                    {
                        reserves += preparationAmis.PrechaufferLesDemandes(1);
                    }
                    UI2MailboxScreen mailboxScreen = UI2Menus.Get("UI2MailboxScreen") as UI2MailboxScreen;
                    if (mailboxScreen != null && ReserveSuivante(debutDesReserves, ref reserves))
                    {
                        // N1228 : déjà recopiée derrière le titre, une carte peut être peinte avant
                        // le premier rideau jeté ; seule la lecture d'état se prolonge, aucun achat.
                        reserves += mailboxScreen.PrechaufferLesDemandes(1);
                    }
                    // N1931 : l'Accueil et Collection sont les seuls propriétaires autorisés du préchargement derrière
                    // le titre. Page des créatures possède une réserve propre, montée seulement ouverte.
                    if (creaturePage != null && ReserveSuivante(debutDesReserves, ref reserves))
                    {
                        // B53 : Page des créatures — le décor 3D et le titre neutres derrière le titre. Le
                        // TabsHeader pose une image de repli statique entre les résolutions ; le titre reste hors
                        // écran tant que Désaimante_Page ne l'a pas livré. Désactivé après son passage neutre.
                        reserves += creaturePage.Prechauffer(0, 1);
                    }
                    if (collectionScreen != null && ReserveSuivante(debutDesReserves, ref reserves))
                    {
                        // N1179 — cache d'état des six onglets : l'image et le compteur attendus au premier rendu.
                        reserves += collectionScreen.PrechaufferLaReserve(1);
                        // N1197 : même snapshot local, seulement pour les premières vignettes du Sac.
                        reserves += collectionScreen.PrechaufferLesVignettes(1);
                    }
                    UI2PassScreen passScreen = UI2Menus.Get("UI2PassScreen") as UI2PassScreen;
                    if (passScreen != null && ReserveSuivante(debutDesReserves, ref reserves))
                    {
                        reserves += passScreen.PrechaufferLesPaliers(1);
                    }
                    UI2AtelierScreen atelierScreen = UI2Menus.Get("UI2AtelierScreen") as UI2AtelierScreen;
                    if (atelierScreen != null && ReserveSuivante(debutDesReserves, ref reserves))
                    {
                        // N2128 : copie de l'état autorisé de l'Atelier avant l'ouverture du tapis. Les composants
                        // sont seulement préparés ; le bouton d'achat reste jusqu'au mandat réel de SOLVEDEX3 échangé.
                        reserves += atelierScreen.PrechaufferLaReserve(1);
                    }
                    UI2ApercuAtelierScreen apercuAtelierScreen = UI2Menus.Get("UI2ApercuAtelierScreen") as UI2ApercuAtelierScreen;
                    if (apercuAtelierScreen != null && ReserveSuivante(debutDesReserves, ref reserves))
                    {
                        // B55 : Catalogue local + Enumerable.Count + Resources.Load + Instantiate du studio 3D + pieds ombre
                        // — déplacés du premier frame du tapis vers le titre, comme UI2DesaimantationPage ci-dessus.
                        reserves += apercuAtelierScreen.PrechaufferLaReserve(1);
                    }

                    // B120.3 — Studio UI2 de miniatures : rendu hors écran, plein cadre uniquement. Le billet Atelier
                    // dessine vignette écrasée + portrait bleu/rouge ; le test (assets/miniatures/uv) et le rendu
                    // district (rendu/district-*) gardent deux caméras carrées jusqu'à preuve par contact sheets.
                    // La méthode n'est appelée qu'un tour après l'ouverture du titre : créer et rendre une RenderTexture
                    // dans la même image casse l'installation de la caméra document plein cadre (ERROR 65,
                    // dim=1053×1138, caméra HH:06:29:48). Le rendu passe au tour suivant, gardé du même budget que les
                    // autres réserves.
                    if (!studioPrepare)
                    {
                        studioPrepare = true;
                        UI2StudioDeMiniatures.PreparerLeStudio();
                    }
                    else if (!lecturesDesRecompensesDemandees && UI2BackendClient.Courant != null &&
                             UI2BackendClient.Courant.SessionVivante)
                    {
                        lecturesDesRecompensesDemandees = true;
                        // N3223f — Les lectures catalogue et compte démarrent derrière le rideau noir de l'Accueil :
                        // HH:22:12:17.812 le réseau parti à 12.664 aboutit à 12.859, mais l'ouverture réelle
                        // s'est produite à 12.150-12.154. Attendre cette ouverture gardait donc l'attente dormante
                        // personne jusqu'à l'utilisateur. La demande reste déclenchée pour tout Bootstrap, y compris
                        // harnais et jeu nu ; seule la repousse derrière le Tapis² démarre le gel Rendu HH:22:12:20.831.
                        UI2RecompensesDuCompte.Demander(false);
                        UI2CatalogueDesRecompenses.Demander();
                    }
                    else if (!comptesSuivisAuTitre && UI2BackendClient.Courant != null &&
                             UI2BackendClient.Courant.SessionVivante)
                    {
                        comptesSuivisAuTitre = true;
                        // N006 — Snapshot local Pass au premier arm : recadre un compte suspendu / supprimé
                        // pendant la session sans attendre Play ou un geste dans Collection.
                        UI2PremieresMinutes.SuivreLeCompte();
                        // N2731 — le préclassement des conseils se relit dans le Snapshot de session, sans serveur
                        // ni demande supplémentaires. La lecture reste mise en attente derrière le titre ; le panneau
                        // peut donc dire « en lecture » à l'ouverture exactement comme le soutien pendant le chargement.
                        UI2ConseilsCombat.SuivreLeCompte(false);
                    }
                }
            }

            if (PrechauffageDesReserves)
            {
                // Le premier Hub est aussi un écran réservé : on charge son décor, ses vitrines et ses boutons tant
                // qu'il est encore caché. À l'ouverture, Unity réactive simplement des objets déjà prêts.
                reserves += UI2Bootstrap.PreparerLaPremiereOuvertureDUnHub();
            }

            bool jitReste;
            using (UI2MarqueursDOuverture.TitreJit.Auto())
            {
                jitReste = UI2PrechauffageDuJit.Etape();
            }
            // The prewarm frame counter grows on both exits, the early Accueil return and this
            // one.
            UI2BootstrapHost.ImagesDePrechauffage++;
            // A refused reserve has already added 1 to reserves, so the caller keeps calling until
            // every reserve fits in a frame.
            return reserves > 0 || jitReste;
        }

        /// <summary>
        /// Autorise la réserve suivante tant que le budget de l'image n'est pas épuisé. Une réserve refusée
        /// compte comme du travail restant.
        /// </summary>
        static bool ReserveSuivante(long debutDesReserves, ref int reste)
        {
            // This converts Stopwatch ticks to milliseconds. For example, with Frequency
            // 10,000,000, a gap of 70,000 ticks gives 7 ms, which is over the 6 ms budget, so the
            // reserve is refused.
            double ecouleMs = (Stopwatch.GetTimestamp() - debutDesReserves) * 1000d / Stopwatch.Frequency;
            if (ecouleMs < BudgetDesReservesParImageMs)
            {
                return true;
            }

            // Counting the refusal as work keeps EtapeDePrechauffage returning true, so the
            // reserve gets another frame.
            reste = reste + 1;
            return false;
        }

        static int PreparerLaPremiereOuvertureDUnHub()
        {
            for (int index = 0; index < HubsPreparesAuTitre.Length; index++)
            {
                UI2HubScreen hub = UI2Menus.Get(HubsPreparesAuTitre[index]) as UI2HubScreen;
                if (hub != null && hub.PreparerLaPremiereOuverture())
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Mesure l'attente du démarrage sur deux horloges, secondes et images. Les images retenues par le
        /// contenu sont comptées à part et repoussent l'origine de la patience.
        /// </summary>
        public sealed class HorlogeDAttente
        {
            /// <summary>
            /// debutSecondes and debutImage never move. They feed the totals, while the origin
            /// fields are what patience is measured from.
            /// </summary>
            readonly float debutSecondes;
            readonly int debutImage;
            float origineSecondes;
            int origineImage;
            float dernieresSecondes;
            int derniereImage;
            // N3071 : une session d'ouverture noire doit retirer les retenues documentées de son sommaire,
            // tout en gardant les deux horloges publiques mesurées depuis l'armement du bootstrap.
            float retenueSecondes;
            int retenueImages;
            bool retenueVue;

            public HorlogeDAttente(float maintenant, int image)
            {
                debutSecondes = maintenant;
                debutImage = image;
                origineSecondes = maintenant;
                origineImage = image;
                dernieresSecondes = maintenant;
                derniereImage = image;
            }

            public bool RetenueVue => retenueVue;
            public float RetenueSecondes => retenueSecondes;
            public int RetenueImages => retenueImages;

            public UI2Bootstrap.Patience Avancer(float maintenant, int image, bool retenuParLeContenu)
            {
                // A held frame moves the origin to now, so patience restarts after the last held
                // frame. For example, a hold until 30 s followed by 25 free seconds and 1500
                // frames judges Lente, measured from 30 s.
                if (retenuParLeContenu)
                {
                    retenueVue = true;
                    // Max guards against a clock value lower than the last one, so the held totals
                    // never shrink.
                    retenueSecondes += Mathf.Max(0f, maintenant - dernieresSecondes);
                    retenueImages += Mathf.Max(0, image - derniereImage);
                    origineSecondes = maintenant;
                    origineImage = image;
                }
                // The last-seen values update on every call, so a held span counts only the gap
                // since the previous call.
                dernieresSecondes = maintenant;
                derniereImage = image;
                return UI2Bootstrap.JugerLaPatienceDuBoot(
                    maintenant - origineSecondes, image - origineImage, retenuParLeContenu);
            }

            /// <summary>
            /// Rearmer restarts patience without touching the totals or the held counters.
            /// </summary>
            public void Rearmer(float maintenant, int image)
            {
                origineSecondes = maintenant;
                origineImage = image;
                dernieresSecondes = maintenant;
                derniereImage = image;
            }

            /// <summary>
            /// The totals include held time, unlike the patience judgement.
            /// </summary>
            public float SecondesTotales(float maintenant) => maintenant - debutSecondes;
            public int ImagesTotales(int image) => image - debutImage;
        }

        /// <summary>Ce que l'attente ordonne au lieu d'insister.</summary>
        public enum Patience
        {
            Nominale,
            /// <summary>Ni le délai normal ni l'abandon : on le dit, l'écran peut apparaître plus tard.</summary>
            Lente,
            Perdue
        }

        /// <summary>Ce qu'il advient de l'écran derrière le titre quand l'ouverture ne peut pas avoir lieu.</summary>
        public enum IssueDeLaPanne
        {
            /// <summary>Le harnais attend un résultat honnête : il meurt, il n'est jamais servi à demi.</summary>
            EchecDuHarnais,
            /// <summary>Mode jeu nu : l'UI2 n'a pas été demandée, le Legacy devient l'interface.</summary>
            RendreLaMainAuLegacy,
            /// <summary>Le joueur entre par UI2 : il voit un écran utilisable, jamais un titre sans jeu.</summary>
            EcranDeSecours
        }
    }
}
