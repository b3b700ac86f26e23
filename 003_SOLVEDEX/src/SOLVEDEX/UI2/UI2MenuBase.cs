using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using CaldeVik.TouchControls;
using Rewired;
using Rewired.Integration.UnityUI;
using TMPro;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Socle commun des deux UI2 : le shell <c>Screen_*</c> et le composant monté sur une vue de
    /// menu. Il apporte le conteneur de naissance, la pile globale des écrans ouverts, la
    /// pagination des toasts, le retour de tout ce qui a été construit (liens, coroutines,
    /// tweens) à la destruction, l'ordre de secours des sélecteurs et le poseur de collage mono
    /// ligne.
    /// </summary>
    public class UI2MenuBase : UIMenuBase
    {
        /// <summary>
        /// Levier de repli manuel. Allumé, les hubs se cachent aussi quand Unity n'est pas en
        /// lecture : utile aux bancs de mesure. Faux par défaut.
        /// </summary>
        public static bool CacheHorsPlayPourLesBancs;

        /// <summary>Interrupteur global de la cache des hubs.</summary>
        public static bool CacheActif = true;

        private static readonly List<UI2MenuBase> ecransCaches = new List<UI2MenuBase>();

        /// <summary>Plafond de transforms actifs allumés d'un bloc pendant la préparation.</summary>
        public const int TransformsParMorceau = 40;

        /// <summary>Budget d'un pas de la pose commune, en millisecondes.</summary>
        public const float BudgetDUnPasDePoseMs = 4f;

        private bool cache;
        private CanvasGroup groupeDeCache;
        private GraphicRaycaster raycasterDeCache;
        /// <summary>Vrai quand l'écran se cache et rouvre sans quitter la pile. L'hôte surcharge.</summary>
        protected virtual bool SeCacheHorsDeLAffichage => false;
        /// <summary>Concept nommé du chantier : vrai quand l'écran se cache et rouvre sans quitter.</summary>
        public bool EstUnHubQuiSeCache => SeCacheHorsDeLAffichage;
        /// <summary>Nombre d'écrans aujourd'hui cachés.</summary>
        public static int EcransCaches => ecransCaches.Count;
        /// <summary>Vrai quand l'écran se trouve aujourd'hui caché, en attendant sa reprise.</summary>
        public bool EstCache => cache;
        /// <summary>Entrées de cache depuis le démarrage, pour le banc de mesure.</summary>
        public int Caches { get; private set; }
        /// <summary>Reprises après cache depuis le démarrage, pour le banc de mesure.</summary>
        public int Retours { get; private set; }
        /// <summary>
        /// Sélectionnables que la cache a éteints et que la reprise rallumera.
        /// </summary>
        public int EntreesEteintesParLaCache => entreesCachees.Count;
        private readonly List<Selectable> entreesCachees = new List<Selectable>();
        private readonly List<IUI2SuspenduParLaCache> suspendus = new List<IUI2SuspenduParLaCache>();
        private readonly List<IUI2SuspenduParLaCache> tamponDesSuspendus = new List<IUI2SuspenduParLaCache>();
        private readonly List<RectMask2D> masquesCaches = new List<RectMask2D>();

        public void PoserLeGroupeDeCache()
        {
            // Only screens that hide instead of leaving get a CanvasGroup. An existing one is
            // reused.
            if (!SeCacheHorsDeLAffichage) return;
            groupeDeCache = GetComponent<CanvasGroup>();
            if (groupeDeCache == null) groupeDeCache = gameObject.AddComponent<CanvasGroup>();
        }

        /// <summary>
        /// Hiding needs the global switch, a screen that asks for it, play mode or the bench
        /// override, and a prepared group.
        /// </summary>
        protected bool CachePossible => CacheActif
            && SeCacheHorsDeLAffichage
            && (Application.isPlaying || CacheHorsPlayPourLesBancs)
            && groupeDeCache != null;

        public override void QuitterLAffichage(bool definitivement)
        {
            // A non-final exit tries to hide first. When hiding succeeds the screen stays in the
            // stack and the base exit is never called.
            if (!definitivement && Cacher()) return;
            // The hidden state is read before the base exit, since the base exit runs while the
            // screen may still be hidden. A screen that was hidden is shown again afterwards so it
            // does not stay invisible and disabled.
            bool reviendrait = cache;
            base.QuitterLAffichage(definitivement);
            if (reviendrait) Montrer();
        }

        public override void RevenirALAffichage()
        {
            base.RevenirALAffichage();
            Montrer();
        }

        private bool Cacher()
        {
            using (UI2MarqueursDOuverture.Cacher.Auto()) return CacherSansMarqueur();
        }

        private bool CacherSansMarqueur()
        {
            // Hiding twice counts as success without repeating the work, so Caches and the hidden
            // list grow only once per hide.
            if (cache) return true;
            // An inactive or disabled screen is not hidden. The caller then falls back to the
            // ordinary exit.
            if (!CachePossible || !gameObject.activeInHierarchy || !enabled) return false;
            if (Singleton<UIManager>.InstanceExists) Singleton<UIManager>.Instance.OublierLaSelectionSous(transform);
            cache = true;
            ecransCaches.Add(this);
            Caches++;
            // Disabling the component triggers OnDisable, which unbinds the links and settles
            // pending transitions while the screen is hidden.
            enabled = false;
            groupeDeCache.alpha = 0f;
            if (raycasterDeCache == null) raycasterDeCache = GetComponent<GraphicRaycaster>();
            if (raycasterDeCache != null) raycasterDeCache.enabled = false;
            // Les sélectables ne voient pas la raycast bloquée du groupe : on les éteint, et ils
            // se ravivent au retour.
            entreesCachees.Clear();
            // Only active children are collected. Of those, only the entries that were enabled are
            // kept, so showing again never enables an entry that was already off before the hide.
            GetComponentsInChildren(false, entreesCachees);
            // The loop runs backward so that RemoveAt does not skip the next element.
            for (int i = entreesCachees.Count - 1; i >= 0; i--)
            {
                Selectable entree = entreesCachees[i];
                if (entree != null && entree.enabled) entree.enabled = false;
                else entreesCachees.RemoveAt(i);
            }
            if (groupeDeCache != null) groupeDeCache.interactable = false;
            // The selection under the screen is forgotten again once its entries are switched off.
            if (Singleton<UIManager>.InstanceExists) Singleton<UIManager>.Instance.OublierLaSelectionSous(transform);
            // RectMask2D pas coupé par le groupe : on le sort des clippers le temps de la cache,
            // et on le remet au retour.
            masquesCaches.Clear();
            GetComponentsInChildren(false, masquesCaches);
            for (int i = masquesCaches.Count - 1; i >= 0; i--)
            {
                RectMask2D masque = masquesCaches[i];
                // An active mask is removed from the clipper registry while hidden. Inactive masks
                // are dropped from the list so showing again does not register them.
                if (masque != null && masque.isActiveAndEnabled) ClipperRegistry.Unregister(masque);
                else masquesCaches.RemoveAt(i);
            }
            SuspendreLesInscrits();
            UI2Menus.InvaliderRecouvrement();
            return true;
        }

        /// <summary>Nombre d'inscrits actuels, pour les bancs de mesure.</summary>
        public int InscritsSousLaCache => suspendus.Count;

        /// <summary>
        /// À appeler quand un composant apprend qu'il sera forcément sous un écran caché, avant
        /// même de savoir si l'écran tourne aujourd'hui.
        /// </summary>
        /// <remarks>
        /// Si l'hôte est déjà caché, la suspension part tout de suite ; sinon elle attend sa
        /// prochaine cache.
        /// </remarks>
        public static UI2MenuBase InscrireSousLaCache(Component enfant, IUI2SuspenduParLaCache suspendu)
        {
            // The host is searched upward including inactive parents, since the component may be
            // registering before its screen is shown. Null is returned when there is no host or
            // nothing to suspend.
            UI2MenuBase hote = enfant != null ? enfant.GetComponentInParent<UI2MenuBase>(true) : null;
            if (hote == null || suspendu == null) return null;
            // A duplicate registration is ignored, so each component is suspended and resumed once
            // per hide.
            if (!hote.suspendus.Contains(suspendu)) hote.suspendus.Add(suspendu);
            // A host already hidden suspends the newcomer at once, because its next hide event has
            // already passed.
            if (hote.cache) Suspendre(hote, suspendu);
            return hote;
        }

        public void DesinscrireSousLaCache(IUI2SuspenduParLaCache suspendu) => suspendus.Remove(suspendu);

        private void SuspendreLesInscrits()
        {
            // The inscribed list is copied before the loop because a suspension callback may
            // inscribe or remove entries. The buffer is emptied afterwards so it holds no
            // references between calls.
            tamponDesSuspendus.Clear();
            tamponDesSuspendus.AddRange(suspendus);
            for (int i = 0; i < tamponDesSuspendus.Count; i++) Suspendre(this, tamponDesSuspendus[i]);
            tamponDesSuspendus.Clear();
        }

        private void ReprendreLesInscrits()
        {
            tamponDesSuspendus.Clear();
            tamponDesSuspendus.AddRange(suspendus);
            for (int i = 0; i < tamponDesSuspendus.Count; i++)
            {
                // Each resume runs in its own try, so one failing component does not stop the
                // others from resuming; the failure is only logged.
                try { tamponDesSuspendus[i].ReprendreApresLaCache(); }
                catch (System.Exception exc)
                {
                    Debug.LogError("[BBBUI2] UI2_CACHE_REPRISE_ECHOUEE ecran=" + ScreenName + " type=" + exc.GetType().Name + " message=" + exc.Message);
                }
            }
            tamponDesSuspendus.Clear();
        }

        private static void Suspendre(UI2MenuBase hote, IUI2SuspenduParLaCache suspendu)
        {
            try { suspendu.SuspendreSousLaCache(); }
            catch (System.Exception exc)
            {
                Debug.LogError("[BBBUI2] UI2_CACHE_SUSPENSION_ECHOUEE ecran=" + hote.ScreenName + " type=" + exc.GetType().Name + " message=" + exc.Message);
            }
        }

        private void Montrer()
        {
            using (UI2MarqueursDOuverture.Montrer.Auto()) MontrerSansMarqueur();
        }

        private void MontrerSansMarqueur()
        {
            // A preparation still running is finished first, so every remaining piece is lit
            // before the hidden components are turned back on.
            FinirLaPreparationSiEnCours();
            // Showing the screen means the prepared laying may have been touched, so it no longer
            // counts as intact for a later reuse under the hide.
            preparationIntacte = false;
            // The intact flag is cleared even when the screen is not hidden.
            if (!cache) return;
            cache = false;
            ecransCaches.Remove(this);
            Retours++;
            if (groupeDeCache != null) groupeDeCache.interactable = true;
            for (int i = 0; i < entreesCachees.Count; i++)
                if (entreesCachees[i] != null) entreesCachees[i].enabled = true;
            entreesCachees.Clear();
            for (int i = 0; i < masquesCaches.Count; i++)
                if (masquesCaches[i] != null && masquesCaches[i].isActiveAndEnabled) ClipperRegistry.Register(masquesCaches[i]);
            masquesCaches.Clear();
            if (raycasterDeCache != null) raycasterDeCache.enabled = true;
            if (groupeDeCache != null) groupeDeCache.alpha = 1f;
            // The component is enabled only after the entries, masks, raycaster and alpha are
            // restored, so OnEnable relinks against a screen that is already interactive.
            enabled = true;
            ReprendreLesInscrits();
            UI2Menus.InvaliderRecouvrement();
        }

        private void MontrerSiCache()
        {
            if (cache) Montrer();
        }

        /// <summary>Retire l'écran de la liste des caches sans rien rallumer, pour le démontage.</summary>
        private void OublierLaCache()
        {
            // Only the hidden flag and the global list are reset. Nothing is switched back on,
            // since the object is being destroyed.
            if (cache) { cache = false; ecransCaches.Remove(this); }
        }

        /// <summary>Vrai si l'écran passé se trouve aujourd'hui caché, pour les coûts à l'ouverture.</summary>
        public static bool EstUnEcranCache(UIMenuBase menu) => menu is UI2MenuBase hote && hote != null && hote.cache;

        /// <summary>Vrai si le composant vit sous un hub aujourd'hui caché.</summary>
        public static bool EstSousUnHubCache(Component recepteur)
            => ecransCaches.Count > 0 && recepteur != null && EstSousUnEcranCache(recepteur.gameObject);

        /// <summary>Vrai si l'objet vit sous un écran aujourd'hui caché.</summary>
        public static bool EstSousUnEcranCache(GameObject objet)
        {
            // An empty hidden list returns at once, so the common case costs nothing. Otherwise
            // each hidden hub is tested with IsChildOf, so the cost grows with the number of
            // hidden screens.
            if (ecransCaches.Count == 0 || objet == null) return false;
            Transform transformDeObjet = objet.transform;
            for (int i = 0; i < ecransCaches.Count; i++)
            {
                UI2MenuBase hub = ecransCaches[i];
                if (hub != null && transformDeObjet.IsChildOf(hub.transform)) return true;
            }
            return false;
        }

        /// <summary>
        /// Branche l'`UIManager` et le module d'entrée sur le test de cache, qui décide pour quel
        /// objet la sélection compte comme morte.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AccrocherLaCache()
        {
            // These hooks are installed after the first scene loads. Before that, the manager and
            // the input module do not use this test.
            UIManager.SelectionCachee = EstSousUnEcranCache;
            RewiredStandaloneInputModule.SelectionInerte = EstSousUnEcranCache;
            RewiredStandaloneInputModule.SelectionDeRepli = RepliDUneSelectionCachee;
        }

        private static GameObject RepliDUneSelectionCachee(GameObject cachee)
        {
            if (!Singleton<UIManager>.InstanceExists) return null;
            return Singleton<UIManager>.Instance.RepliPourUneSelectionCachee(cachee);
        }

        /// <summary>Nom du dernier pas de mise en place, pour la trace d'ouverture.</summary>
        public string DernierPas { get; private set; }

        /// <summary>Oublie le geste de pose en cours. L'hôte surcharge ce qui le porte.</summary>
        protected virtual void OublierLaPoseEnCours() { }

        /// <summary>
        /// Les unités d'un geste reprennent là où elles se sont arrêtées si c'est la même étape ;
        /// une étape neuve repart du début.
        /// </summary>
        private IEnumerator<bool> unitesDeLEtape;
        private int etapeDesUnites = -1;

        /// <summary>Vrai quand toutes les unités du geste ont été jouées.</summary>
        protected bool AvancerLesUnites(System.Func<IEnumerable<bool>> fabrique, double budgetMs)
        {
            // A new enumerator is built only when none exists or the laying step changed. Repeated
            // calls for the same step resume the same sequence of units instead of starting over.
            if (unitesDeLEtape == null || etapeDesUnites != etapeDePose)
            {
                OublierLesUnites();
                unitesDeLEtape = fabrique().GetEnumerator();
                etapeDesUnites = etapeDePose;
            }
            bool fini;
            try { fini = UI2Tranche.Avancer(unitesDeLEtape, budgetMs); }
            catch { OublierLesUnites(); throw; }
            if (fini) OublierLesUnites();
            return fini;
        }

        /// <summary>Joue un geste d'un bloc, par exemple derrière une transition gardée.</summary>
        protected static void Drainer(IEnumerable<bool> unites)
        {
            // Runs every unit to the end with no budget. The enumerator is disposed even if a unit
            // throws.
            using (IEnumerator<bool> courant = unites.GetEnumerator()) while (courant.MoveNext()) { }
        }

        private void OublierLesUnites()
        {
            // The field is cleared before Dispose, so anything running during disposal already
            // sees no current sequence.
            IEnumerator<bool> courant = unitesDeLEtape;
            unitesDeLEtape = null;
            etapeDesUnites = -1;
            if (courant != null) courant.Dispose();
        }

        /// <summary>
        /// Nom d'une étape de pose, pour la trace. Le nom par défaut ne dit rien d'autre qu'un
        /// numéro.
        /// </summary>
        protected virtual string NomDeLEtapeDePose(int etape) => "etape-" + etape;

        private string langueDeLEtapeCommune;
        private int generationDeLEtapeCommune;
        private int phaseDeLEtapeCommune;
        private int indiceDesLibelles;
        private UI2LigneRendue.TranchesDesBoites boitesDeLEtapeCommune;
        private readonly List<TextMeshProUGUI> libellesDeLEtapeCommune = new List<TextMeshProUGUI>();
        private bool preparationEnCours;
        private bool preparationFaite;
        private bool preparationIntacte;

        /// <summary>Vrai pendant que la préparation découpe encore en plusieurs images.</summary>
        public bool PreparationEnCours => preparationEnCours;

        /// <summary>Vrai quand la préparation a tout allumé et peut s'ouvrir d'un seul coup.</summary>
        public bool PreparationFaite => preparationFaite;

        /// <summary>Morceaux allumés jusqu'ici, pour le banc.</summary>
        public int MorceauxAllumes { get; private set; }

        /// <summary>Étapes de pose déjà rendues, pour la trace.</summary>
        public int EtapesDePoseJouees { get; private set; }

        /// <summary>
        /// Vrai si l'écran doit reprendre sa pose quand la génération de session a changé depuis.
        /// </summary>
        protected virtual bool ReposeSaPoseSiLIdentiteChange => false;

        /// <summary>
        /// Vrai quand la pose préparée sous la cache appartient à une génération de session
        /// périmée.
        /// </summary>
        public bool PreparationPerimee => preparationFaite && preparationIntacte
            && cache && !IsOpen && ReposeSaPoseSiLIdentiteChange
            && generationDeLaPose >= 0 && generationDeLaPose != UI2Stubs.GenerationDeSession;

        /// <summary>
        /// Remet en route la pose d'un écran dont les données ou l'identité ont changé, et qui
        /// attend encore son ouverture. Vrai quand une reprise est partie ; faux si rien n'a
        /// changé depuis la pose courante.
        /// </summary>
        public bool ReprendreLaPoseSousLaCache()
        {
            string raison;
            // An identity change takes priority over a data change. Either one restarts the laying
            // at step 1 while staying hidden, and keeps the shared step zero.
            if (PreparationPerimee) raison = "identite";
            else if (PoseIntacteSousLaCache && LesDonneesDeLaPoseOntChange()) raison = "donnees";
            else return false;
            int generation = generationDeLaPose;
            preparationFaite = false;
            preparationEnCours = true;
            preparationIntacte = false;
            generationDeLaPose = -1;
            // Restarting at 1 and not 0 keeps the labels and boxes laid by the shared step.
            etapeDePose = 1;
            OublierLesUnites();
            OublierLaPoseEnCours();
            Debug.Log("[BBBUI2] UI2_POSE_REPRISE ecran=" + ScreenName
                + " raison=" + raison + " generation="
                + generation + "->" + UI2Stubs.GenerationDeSession
                + " consequence=bandeau-et-donnees-reposes-sous-la-cache");
            return true;
        }

        /// <summary>Vrai quand la cache détient encore la pose préparée, intacte.</summary>
        private bool PoseIntacteSousLaCache => preparationFaite && preparationIntacte
            && cache && !IsOpen && generationDeLaPose >= 0;

        /// <summary>
        /// Les données de la pose ont-elles changé depuis ? Le défaut dit non.
        /// </summary>
        protected virtual bool LesDonneesDeLaPoseOntChange() => false;

        /// <summary>Nombre d'étapes du poseur propre à l'écran, au-delà de la commune.</summary>
        protected virtual int EtapesDePoseDeLEcran => 0;

        /// <summary>Rend une étape du poseur propre, pour l'écran qui le déclare.</summary>
        protected virtual bool JouerUneEtapeDePose(int etape) => true;

        /// <summary>Vrai quand l'écran peut entamer sa pose découpée sous la cache.</summary>
        public bool PeutSePreparerSousLaCache => !preparationEnCours && !preparationFaite
            && CachePossible && groupeDeCache != null && !gameObject.activeSelf && !cache && !IsOpen;

        /// <summary>
        /// Avance la préparation découpée d'un pas : allumage des morceaux dans le budget, puis
        /// étapes de pose. Vrai quand tout est prêt ou que la préparation n'a pas pu commencer.
        /// </summary>
        public bool AvancerLaPreparationSousLaCache(double budgetMs)
        {
            // Once finished, every later call returns true without work.
            if (preparationFaite) return true;
            if (!preparationEnCours)
            {
                DernierPas = "debut";
                // A preparation that cannot start returns true, so a caller looping until true
                // stops instead of waiting for nothing.
                return !CommencerLaPreparation();
            }
            // A non-negative etapeDePose means the lighting is over and the laying steps have
            // begun. Minus one means lighting is still running or no preparation is under way.
            if (etapeDePose >= 0) return AvancerLaPose();
            DernierPas = "allumage";
            var pas = new UI2Tranche.Pas(budgetMs);
            // Pieces are taken from the front while the step's budget lasts. At least the test of
            // Encore decides whether even one piece is lit, so a step may light nothing if the
            // budget is already spent.
            while (morceauxEnAttente.Count > 0 && pas.Encore())
            {
                GameObject morceau = morceauxEnAttente[0];
                morceauxEnAttente.RemoveAt(0);
                AllumerOuDiviser(morceau);
            }
            // The switch to the laying steps happens only once the queue is empty. Selectables and
            // masks are switched off here, and not at the start, because the children did not
            // exist as active components while they were still switched off.
            if (morceauxEnAttente.Count == 0)
            {
                TerminerLAllumage();
                etapeDePose = 0;
            }
            return false;
        }

        private bool AvancerLaPose()
        {
            // Step zero is the shared labels-and-boxes step, and steps one to N are the screen's
            // own. For example, with EtapesDePoseDeLEcran at 2 there are three steps: 0, 1 and 2.
            int etapes = 1 + EtapesDePoseDeLEcran;
            // If the session generation changed after the screen's own steps began, and the screen
            // asks to relay on an identity change, the own steps restart at 1. The shared step
            // zero is not replayed.
            if (etapeDePose > 1 && generationDeLaPose >= 0
                && generationDeLaPose != UI2Stubs.GenerationDeSession && ReposeSaPoseSiLIdentiteChange)
            {
                etapeDePose = 1;
                generationDeLaPose = -1;
                OublierLesUnites();
                OublierLaPoseEnCours();
            }
            if (etapeDePose < etapes)
            {
                DernierPas = etapeDePose == 0 ? "commune" : NomDeLEtapeDePose(etapeDePose - 1);
                bool finie;
                // An exception in a step is logged and the step counts as finished. Without this,
                // a step that always throws would block the preparation forever; its work is left
                // for the opening.
                try { finie = etapeDePose == 0 ? PreposerLesLibellesEtLesBoites() : JouerUneEtapeDePose(etapeDePose - 1); }
                catch (System.Exception exc)
                {
                    Debug.LogWarning("[BBBUI2] UI2_PREPARATION_SOUS_LA_CACHE ecran=" + ScreenName
                        + " etape=" + etapeDePose + " type=" + exc.GetType().Name
                        + " message=" + exc.Message + " consequence=etape-laissee-a-l-ouverture");
                    finie = true;
                }
                if (finie)
                {
                    // The generation is stamped when the first own step finishes, not at step
                    // zero. A later check compares against the session generation that held while
                    // the screen's own data was laid.
                    if (etapeDePose >= 1 && generationDeLaPose < 0) generationDeLaPose = UI2Stubs.GenerationDeSession;
                    etapeDePose++;
                    EtapesDePoseJouees++;
                }
            }
            if (etapeDePose >= etapes)
            {
                TerminerLaPreparation();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Étape commune de la pose : libellés puis boîtes, chacun par tranches bornées.
        /// </summary>
        private bool PreposerLesLibellesEtLesBoites()
        {
            tamponDesSousArbres.Clear();
            // When the host declares subtrees that already hold their contracts, the shared step
            // is skipped entirely. Those subtrees are left to the host, and the buffer is emptied
            // again at once so nothing is kept from this check.
            bool sousArbresTenusIci = SousArbresAuxContratsTenus(tamponDesSousArbres, out bool tenusMaintenant)
                && tamponDesSousArbres.Count > 0;
            tamponDesSousArbres.Clear();
            if (sousArbresTenusIci) return true;
            string langue = UI2Strings.CurrentLanguageCode();
            // Boxes already held for the same language and metric generation make a fresh start of
            // the shared step needless. This test runs only at phase zero so that a pass already
            // under way is not cut short.
            if (phaseDeLEtapeCommune == 0 && boitesTenues && langueDesBoites == langue
                && generationDesBoites == UI2LigneRendue.Generation) return true;
            // Phase 0 collects the labels, including inactive ones, and records the language and
            // generation. Phase 1 applies labels slice by slice, phase 2 holds the boxes slice by
            // slice, and then the phase goes back to 0.
            if (phaseDeLEtapeCommune == 0)
            {
                libellesDeLEtapeCommune.Clear();
                GetComponentsInChildren(true, libellesDeLEtapeCommune);
                indiceDesLibelles = 0;
                langueDeLEtapeCommune = langue;
                generationDeLEtapeCommune = UI2LigneRendue.Generation;
                phaseDeLEtapeCommune = 1;
            }
            if (phaseDeLEtapeCommune == 1)
            {
                indiceDesLibelles = UI2Strings.ApplyParTranche(libellesDeLEtapeCommune, indiceDesLibelles, BudgetDUnPasDePoseMs);
                // Labels not yet all done leave the step unfinished. The index kept in
                // indiceDesLibelles lets the next step continue where this one stopped.
                if (indiceDesLibelles < libellesDeLEtapeCommune.Count) return false;
                libellesDeLEtapeCommune.Clear();
                boitesDeLEtapeCommune = UI2LigneRendue.PreparerLesTranches(transform);
                phaseDeLEtapeCommune = 2;
                return false;
            }
            if (!UI2LigneRendue.TenirUneTranche(boitesDeLEtapeCommune, BudgetDUnPasDePoseMs)) return false;
            boitesDeLEtapeCommune = null;
            phaseDeLEtapeCommune = 0;
            // If the language or the metric generation changed while the slices ran, the step
            // still ends, but the boxes are not marked as held. The opening will then hold them
            // again for the current values.
            if (langue != langueDeLEtapeCommune || UI2LigneRendue.Generation != generationDeLEtapeCommune) return true;
            boitesTenues = true;
            langueDesBoites = langue;
            generationDesBoites = UI2LigneRendue.Generation;
            return true;
        }

        private readonly List<GameObject> morceauxEnAttente = new List<GameObject>();
        private readonly List<GameObject> tamponDesEnfants = new List<GameObject>();

        private int etapeDePose = -1;
        private int generationDeLaPose = -1;

        /// <summary>
        /// Entre en cache sans passer par l'affichage : les enfants directs actifs sont éteints
        /// puis rallumés morceau par morceau aux pas suivants.
        /// </summary>
        private bool CommencerLaPreparation()
        {
            // Starting requires a screen whose own object is inactive, not hidden and not open.
            // The object is activated only after its active children are switched off, so nothing
            // heavy wakes at once.
            if (!PeutSePreparerSousLaCache) return false;
            cache = true;
            ecransCaches.Add(this);
            Caches++;
            enabled = false;
            groupeDeCache.alpha = 0f;
            groupeDeCache.interactable = false;
            if (raycasterDeCache == null) raycasterDeCache = GetComponent<GraphicRaycaster>();
            if (raycasterDeCache != null) raycasterDeCache.enabled = false;
            morceauxEnAttente.Clear();
            // Only direct children that were active are queued. Inactive children stay off and are
            // never lit by the preparation.
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject enfant = transform.GetChild(i).gameObject;
                if (enfant.activeSelf)
                {
                    enfant.SetActive(false);
                    morceauxEnAttente.Add(enfant);
                }
            }
            preparationEnCours = true;
            MorceauxAllumes = 0;
            // Activation happens while the component is disabled and the group is transparent and
            // non-interactive, so the screen is not seen or reachable during preparation.
            gameObject.SetActive(true);
            UI2Menus.InvaliderRecouvrement();
            return true;
        }

        /// <summary>
        /// Allume un morceau assez petit d'un bloc ; un plus gros s'allume seul et remet ses
        /// enfants actifs en tête de la file.
        /// </summary>
        private void AllumerOuDiviser(GameObject morceau)
        {
            if (morceau == null) return;
            // A piece is lit in one go when it has no children or when at most
            // TransformsParMorceau active transforms sit under it, root included. Counting stops
            // at the ceiling plus one, so a huge subtree costs no more than 41 visits to classify.
            // For example, 30 active transforms light at once, while 300 get split.
            if (morceau.transform.childCount == 0 || TransformsActifs(morceau.transform, TransformsParMorceau + 1) <= TransformsParMorceau)
            {
                morceau.SetActive(true);
                MorceauxAllumes++;
                return;
            }
            tamponDesEnfants.Clear();
            Transform racine = morceau.transform;
            for (int i = 0; i < racine.childCount; i++)
            {
                GameObject enfant = racine.GetChild(i).gameObject;
                if (enfant.activeSelf)
                {
                    enfant.SetActive(false);
                    tamponDesEnfants.Add(enfant);
                }
            }
            // A piece that is too large is lit on its own, with its active children switched off
            // first. Those children go to the front of the queue, so the same subtree keeps being
            // lit depth first across the following steps instead of waiting behind its siblings.
            morceau.SetActive(true);
            MorceauxAllumes++;
            morceauxEnAttente.InsertRange(0, tamponDesEnfants);
            tamponDesEnfants.Clear();
        }

        /// <summary>Compte les transforms actifs sous la racine, sans dépasser le plafond.</summary>
        private static int TransformsActifs(Transform racine, int plafond)
        {
            // The count starts at one for the root itself. Each child gets only the ceiling that
            // remains, so the total never goes far past the ceiling given by the caller.
            int compte = 1;
            for (int i = 0; i < racine.childCount && compte < plafond; i++)
            {
                Transform enfant = racine.GetChild(i);
                if (enfant.gameObject.activeSelf) compte += TransformsActifs(enfant, plafond - compte);
            }
            return compte;
        }

        private void TerminerLaPreparation()
        {
            preparationEnCours = false;
            preparationFaite = true;
            preparationIntacte = true;
            etapeDePose = -1;
            phaseDeLEtapeCommune = 0;
            libellesDeLEtapeCommune.Clear();
            indiceDesLibelles = 0;
            boitesDeLEtapeCommune = null;
            OublierLesUnites();
            OublierLaPoseEnCours();
        }

        /// <summary>
        /// Fin de l'allumage : les sélectables et les masques du sous-arbre sont éteints comme
        /// sous une cache ordinaire. La reprise les rallume.
        /// </summary>
        private void TerminerLAllumage()
        {
            entreesCachees.Clear();
            GetComponentsInChildren(false, entreesCachees);
            for (int i = entreesCachees.Count - 1; i >= 0; i--)
            {
                Selectable entree = entreesCachees[i];
                if (entree != null && entree.enabled) entree.enabled = false;
                else entreesCachees.RemoveAt(i);
            }
            masquesCaches.Clear();
            GetComponentsInChildren(false, masquesCaches);
            for (int i = masquesCaches.Count - 1; i >= 0; i--)
            {
                RectMask2D masque = masquesCaches[i];
                if (masque != null && masque.isActiveAndEnabled) ClipperRegistry.Unregister(masque);
                else masquesCaches.RemoveAt(i);
            }
            SuspendreLesInscrits();
            UI2Menus.InvaliderRecouvrement();
        }

        /// <summary>
        /// Arrêt anticipé : ce qui restait de morceaux s'allume ici d'un bloc.
        /// </summary>
        private void FinirLaPreparationSiEnCours()
        {
            if (!preparationEnCours) return;
            // An early stop lights every remaining piece at once, ignoring the budget.
            for (int i = 0; i < morceauxEnAttente.Count; i++)
                if (morceauxEnAttente[i] != null) { morceauxEnAttente[i].SetActive(true); MorceauxAllumes++; }
            morceauxEnAttente.Clear();
            TerminerLaPreparation();
            // The preparation is marked done but not intact, so the hidden laying cannot be reused
            // as is.
            preparationIntacte = false;
        }

        /// <summary>
        /// Sous-arbres qui tiennent déjà leurs contrats. L'hôte surcharge ; le défaut n'en
        /// déclare aucun.
        /// </summary>
        protected virtual bool SousArbresAuxContratsTenus(List<Transform> sortie, out bool tenusMaintenant)
        {
            tenusMaintenant = false;
            return false;
        }

        private readonly List<Transform> tamponDesSousArbres = new List<Transform>();

        /// <summary>
        /// Passe collective des contrats sur tous les sous-arbres. L'hôte surcharge ; le défaut
        /// ne fait rien.
        /// </summary>
        protected virtual void ContratsJouesSurTousLesSousArbres()
        {
        }

        private readonly List<Transform> sousArbresTenus = new List<Transform>();
        private bool passeCompleteAAnnoncer;

        /// <summary>
        /// Relève les sous-arbres exclus des contrats d'ouverture, ou null pour tout l'arbre.
        /// Quand les sous-arbres ne tiennent pas encore, la passe collective est annoncée.
        /// </summary>
        private List<Transform> ReleverLesSousArbresExclus()
        {
            sousArbresTenus.Clear();
            passeCompleteAAnnoncer = false;
            bool tenusMaintenant, tenus;
            try { tenus = SousArbresAuxContratsTenus(sousArbresTenus, out tenusMaintenant); }
            catch (System.Exception exc) { ReportContractFailure("sous-arbres", exc); sousArbresTenus.Clear(); return null; }
            // With no declared subtrees, or an empty list, nothing is excluded and the whole tree
            // gets the contracts.
            if (!tenus || sousArbresTenus.Count == 0) { sousArbresTenus.Clear(); return null; }
            // Subtrees that will hold their contracts but do not yet are not excluded. The whole
            // tree is processed now, and the collective pass is announced for the end of the
            // opening.
            if (!tenusMaintenant) { sousArbresTenus.Clear(); passeCompleteAAnnoncer = true; return null; }
            OuverturesAuxSousArbresTenus++;
            return sousArbresTenus;
        }

        /// <summary>
        /// Nombre d'ouvertures qui ont exclu des sous-arbres déjà tenus.
        /// </summary>
        public int OuverturesAuxSousArbresTenus { get; private set; }

        private List<Transform> exclusDeLOuverture;

        /// <summary>Lève les contrats d'une ouverture, et joue la passe collective si elle a été annoncée.</summary>
        private void TerminerLesContratsDeLOuverture()
        {
            exclusDeLOuverture = null;
            sousArbresTenus.Clear();
            // The announced pass runs once and is then cleared. A failure is only logged, so the
            // opening continues.
            if (passeCompleteAAnnoncer)
            {
                passeCompleteAAnnoncer = false;
                try { ContratsJouesSurTousLesSousArbres(); }
                catch (System.Exception exc) { ReportContractFailure("sous-arbres", exc); }
            }
        }
        [SerializeField]
        private string screenName = string.Empty;
        public string ScreenName
        {
            get => string.IsNullOrEmpty(screenName) ? gameObject.name : screenName;
            set => screenName = value;
        }

        public bool IsOpen => countedAsOpen;

        /// <summary>
        /// Conteneur dans lequel UI2 monte son contenu.
        /// </summary>
        public RectTransform Wrapper => wrapper;

        /// <summary>
        /// Conteneur où vivent les toasts. Par défaut le wrapper ; un écran monté sous une coque
        /// persistante le surcharge.
        /// </summary>
        public virtual RectTransform HoteDesToasts => wrapper;

        public virtual bool AfficheSonEtatHorsLigne => false;

        public virtual bool EstUnEcranDAttente => false;

        public virtual bool EstUnOverlayDeJeu => false;

        public virtual bool EstUnOngletDeNavigation => false;

        public virtual bool EstLaRacineDeLaNavigation => false;

        public virtual bool SurvitALaNavigation => false;

        /// <summary>
        /// Un cadre qui se ferme à son clic sur le fond hors de son panneau.
        /// </summary>
        public virtual bool SeFermeAuClicHorsDuPanneau => false;

        public virtual bool GestesDeSectionSuspendus => false;

        public virtual bool EstUneSousPageDeSection => false;

        /// <summary>
        /// Geste du Retour ; par défaut ferme l'écran du sommet.
        /// </summary>
        public virtual void RevenirParLeRetour() => UI2Menus.CloseTop();

        /// <summary>Vrai quand l'écran est le menu courant de l'`UIManager`.</summary>
        public bool IsTopMenu()
            => Singleton<UIManager>.InstanceExists && Singleton<UIManager>.Instance.GetCurrentMenu() == this;

        /// <summary>
        /// Vrai quand un remplissage asynchrone doit rendre le focus : manette ou navigation
        /// clavier actives.
        /// </summary>
        protected static bool UnRepeintAsynchroneDoitReposerLeFocus
            => UI2Peripherique.ManetteActive || UI2Peripherique.NavigationClavier;

        /// <summary>
        /// Vrai si cet écran occupe le sommet de la pile et doit réagir aux colis d'affichage.
        /// </summary>
        protected bool EstAuSommetDeLaPile
        {
            get
            {
                if (sommetForcePourLesBancs.HasValue) return sommetForcePourLesBancs.Value;
                return !Singleton<UIManager>.InstanceExists || IsTopMenu();
            }
        }

        /// <summary>Bench headless : force le résultat de <see cref="EstAuSommetDeLaPile"/> (null pour le réel).</summary>
        public static void ForcerLeSommetDeLaPilePourLesBancs(bool? valeur) => sommetForcePourLesBancs = valeur;

        private static bool? sommetForcePourLesBancs;

        public const string MenuIdMisuseTag = "UI2_SCREEN_MENUID_MISUSE";
        public const string OpeningContractFailedTag = "UI2_SCREEN_OPENING_CONTRACT_FAILED";
        public const string CancelAction = "UICancel";
        public const string RestoreAction = "UIRestore";
        public const string TabLeftAction = "UITabLeft";
        public const string TabRightAction = "UITabRight";
        public const string SubmitAction = "UISubmit";

        public const string WrapperName = "Wrapper";

        /// <summary>
        /// Le fond de la surcouche. Quand son sprite manque, `ValiderLeFond` pose un aplat
        /// `nightDeep`.
        /// </summary>
        public Image fond;

        /// <summary>
        /// Vrai quand le fond est voulu en aplat : `ValiderLeFond` ne le traite pas en oubli.
        /// </summary>
        public bool fondEstUnAplat;

        bool countedAsOpen;

        /// <summary>
        /// Dernier menu courant vu par <see cref="LateUpdate"/>.
        /// </summary>
        UIMenuBase lastKnownTopMenu;

        /// <summary>
        /// Vrai si l'écran a été désactivé alors qu'il était ouvert : sa reprise rejoue l'entrée.
        /// </summary>
        bool masqueDepuisLaSuspension;

        bool boitesTenues;
        string langueDesBoites;
        int generationDesBoites;

        private UI2RegistreDeLiens liens;

        int imageDeLaDerniereEntree = -1;

        /// <summary>Image de la dernière entrée complète ; -1 tant que l'écran n'a rien entré.</summary>
        public int ImageDeLaDerniereEntree => imageDeLaDerniereEntree;

        protected internal virtual void AvantLaSortieAnimee() { }

        protected internal virtual bool PrendreSaDesactivation() => false;

        /// <summary>
        /// Seule porte du Retour par image. Faux quand le Retour a déjà été pris cette image, quand
        /// une édition tactile est en cours, ou quand il vient du clavier pendant une saisie.
        /// </summary>
        public static bool ReadCancelDown()
        {
            // Back is refused when the lobby chat has already consumed it this frame, or when a
            // host took it, so a single press never closes two things.
            if (UI2ZoneChatLobby.RetourConsommeCetteFrame) return false;
            if (RetourPrisCetteImage) return false;
            // During a touch edit, the first Back press asks the edit to end and marks the frame.
            // Every read in that frame returns false, so the same press does not also close the
            // screen.
            if (TouchOverlay.EditionEnCours || imageDuRetourDEdition == Time.frameCount)
            {
                if (imageDuRetourDEdition != Time.frameCount && ReadActionDown(CancelAction))
                {
                    imageDuRetourDEdition = Time.frameCount;
                    EditionTactile.DemanderLaSortie();
                }
                return false;
            }
            bool saisieALaMain = UneSaisieDeTexteALaMain();
            if (saisieALaMain) imageDeLaDerniereSaisie = Time.frameCount;
            // Une image d'avance après la fin de saisie, le temps que la sélection se vide.
            if ((saisieALaMain || imageDeLaDerniereSaisie >= Time.frameCount - 1)
                && LeRetourVientDuClavier()) return false;
            return ReadActionDown(CancelAction);
        }

        /// <summary>
        /// Image où un hôte a pris le Retour pour l'un des siens : les lecteurs suivants lisent
        /// alors faux la même image.
        /// </summary>
        private static int imageDuRetourPris = -10;

        public static void PrendreLeRetour() => imageDuRetourPris = Time.frameCount;

        public static bool RetourPrisCetteImage => imageDuRetourPris == Time.frameCount;

        private static int imageDeLaDerniereSaisie = -10;
        private static int imageDuRetourDEdition = -10;

        /// <summary>Le focus est-il dans une saisie de texte ?</summary>
        public static bool UneSaisieDeTexteALaMain()
        {
            // Any exception while reading the selection counts as no text entry.
            try
            {
                GameObject selectionnee = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                if (selectionnee == null) return false;
                selectionnee.TryGetComponent<TMP_InputField>(out var tmp);
                if (tmp != null && tmp.isFocused) return true;
                selectionnee.TryGetComponent<InputField>(out var ui);
                return ui != null && ui.isFocused;
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>
        /// Le Retour d'un clavier physique, lu chez Rewired hors les liaisons nommées.
        /// </summary>
        private static bool LeRetourVientDuClavier()
        {
            try { return ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Escape); }
            catch (System.Exception) { return false; }
        }

        public static bool ReadActionDown(string action)
        {
            // An action bound to a key is refused while a text field has focus, because the
            // keystroke belongs to the field. Any exception, or a missing manager, reads as not
            // pressed.
            try { return Singleton<UIManager>.InstanceExists && Singleton<UIManager>.Instance.GetButtonDownFromEventSystem(action) && !RaccourciClavierPendantUneSaisie(action, false); }
            catch (System.Exception) { return false; }
        }

        /// <summary>
        /// Vrai quand l'action vient d'une touche du clavier pendant une saisie de texte : la
        /// frappe appartient alors au champ.
        /// </summary>
        private static bool RaccourciClavierPendantUneSaisie(string action, bool tenue)
        {
            return UneSaisieDeTexteALaMain() && LActionVientDuClavier(action, tenue);
        }

        private static bool LActionVientDuClavier(string action, bool tenue)
        {
            try
            {
                Keyboard clavier = ReInput.controllers.Keyboard;
                IList<Rewired.Player> joueurs = ReInput.players.AllPlayers;
                for (int i = 0; i < joueurs.Count; i++)
                {
                    Rewired.Player joueur = joueurs[i];
                    // Players not in play are skipped. A mapping without a key code is ignored,
                    // since it cannot come from a key.
                    if (joueur == null || !joueur.isPlaying) continue;
                    foreach (ActionElementMap map in joueur.controllers.maps.ButtonMapsWithAction(
                        ControllerType.Keyboard, action, true))
                    {
                        if (map.keyCode == KeyCode.None) continue;
                        // The held flag picks a check for a key that is held or one that went down
                        // this frame, matching the caller.
                        if (tenue ? clavier.GetKey(map.keyCode) : clavier.GetKeyDown(map.keyCode)) return true;
                    }
                }
                return false;
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>
        /// Branche le test de saisie de texte sur le clavier Rewired.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void BrancherLaSaisieSurLeClavier()
            => Keyboard.TextInputFocusProbe = UneSaisieDeTexteALaMain;

        /// <summary>
        /// Un champ de saisie sur une ligne reçoit un filtre qui retire les retours à la ligne
        /// d'un texte collé.
        /// </summary>
        /// <remarks>
        /// Seuls les champs mono ligne sans validation ni filtre propre le reçoivent ; un champ
        /// de mot de passe perd le nôtre s'il le portait.
        /// </remarks>
        public static void PoserLeCollageMonoLigne(Component racine)
        {
            if (racine == null) return;
            PoserLeCollageMonoLigneSur(racine, racine.GetComponentsInChildren<TMP_InputField>(true));
        }

        public static void PoserLeCollageMonoLigne(Component racine, System.Collections.Generic.IList<Transform> exclus)
        {
            if (racine == null) return;
            var champs = new System.Collections.Generic.List<TMP_InputField>();
            UI2ContratsDOuverture.Relever(racine, exclus, champs);
            PoserLeCollageMonoLigneSur(racine, champs);
        }

        private static void PoserLeCollageMonoLigneSur(Component racine, IList<TMP_InputField> champs)
        {
            var masques = new System.Collections.Generic.List<TMP_InputField>();
            if (racine is UI2MenuBase hoteCourant) hoteCourant.DeclarerLesChampsDeMotDePasse(masques);
            for (int i = 0; i < champs.Count; i++)
            {
                TMP_InputField champ = champs[i];
                if (champ == null) continue;
                // Our filter is recognised by the type of the delegate's target, so applying it
                // again never stacks a second filter.
                bool notreFiltre = champ.onValidateInput != null
                    && champ.onValidateInput.Target is FiltreMonoLigne;
                // Password fields, declared or configured, lose our filter if they carry it, and
                // never receive a new one.
                if (EstUnChampDeMotDePasse(champ, masques))
                {
                    if (notreFiltre) champ.onValidateInput = null;
                }
                else if (!notreFiltre
                    && champ.lineType == TMP_InputField.LineType.SingleLine
                    && champ.onValidateInput == null
                    && champ.characterValidation == TMP_InputField.CharacterValidation.None)
                    champ.onValidateInput = new FiltreMonoLigne(champ).Filtrer;
            }
        }

        /// <summary>Le champ ne s'active plus à la sélection, seulement sur un geste explicite.</summary>
        public static void SaisieAuGesteSeulement(TMP_InputField champ)
        {
            if (champ != null) champ.shouldActivateOnSelect = false;
        }

        /// <summary>Pendant du recul : le champ s'active de nouveau à la sélection.</summary>
        public static void SaisieDesLOuverture(TMP_InputField champ)
        {
            if (champ != null) champ.shouldActivateOnSelect = true;
        }

        /// <summary>
        /// Vrai quand le champ est en saisie et que son contenu n'est pas vide.
        /// </summary>
        public static bool UneValidationDeSaisie(TMP_InputField champ)
            => champ != null && champ.isFocused && !string.IsNullOrWhiteSpace(champ.text);

        /// <summary>
        /// Enveloppe un geste qui ne part que sur une validation de saisie ; le champ peut être
        /// réactivé après le geste.
        /// </summary>
        public static UnityAction<string> EnSaisieSeulement(TMP_InputField champ, System.Action geste, bool resterEnSaisie = false)
            => (string texte) =>
            {
                // The action runs only when the field has focus and holds more than blank text. An
                // empty submit does nothing.
                if (geste != null && UneValidationDeSaisie(champ))
                {
                    geste();
                    // The field is refocused after the action only when asked, and only if it
                    // still exists.
                    if (resterEnSaisie && champ != null) champ.ActivateInputField();
                }
            };

        /// <summary>Vrai si le champ est déclaré ou configuré comme mot de passe.</summary>
        public static bool EstUnChampDeMotDePasse(TMP_InputField champ, IList<TMP_InputField> declares)
        {
            if (champ == null) return false;
            if (declares != null && declares.Contains(champ)) return true;
            return champ.contentType == TMP_InputField.ContentType.Password
                || champ.inputType == TMP_InputField.InputType.Password;
        }

        /// <summary>
        /// Ajoute à la liste les champs de mot de passe que l'écran connaît en dehors de
        /// l'inspecteur.
        /// </summary>
        protected virtual void DeclarerLesChampsDeMotDePasse(List<TMP_InputField> champs) { }

        /// <summary>
        /// Retire les retours à la ligne, sauf quand le clavier du système est actif.
        /// </summary>
        public static char SansRetourALaLigne(char ajoute, bool clavierDuSysteme)
            => !clavierDuSysteme && (ajoute == '\n' || ajoute == '\r') ? '\0' : ajoute;

        public static bool ReadActionHeld(string action)
        {
            try { return Singleton<UIManager>.InstanceExists && Singleton<UIManager>.Instance.GetButtonFromEventSystem(action) && !RaccourciClavierPendantUneSaisie(action, true); }
            catch (System.Exception) { return false; }
        }

        public static bool ReadSubmitDown()
            => ReadActionDown(SubmitAction);

        /// <summary>
        /// Le registre où l'hôte dépose ses abonnements. Créé sur le besoin.
        /// </summary>
        public UI2RegistreDeLiens Liens
        {
            get
            {
                // The registry is created on first use and named after the screen at that time. A
                // later change of ScreenName does not rename it.
                if (liens == null)
                {
                    liens = new UI2RegistreDeLiens();
                    liens.Proprietaire = ScreenName;
                }
                return liens;
            }
        }

        /// <summary>
        /// Ajoute un geste de bouton sans casser ceux posés au câblage. Tolère bouton ou geste
        /// absents.
        /// </summary>
        protected void Lier(Button bouton, UnityAction geste)
        {
            if (bouton == null || geste == null) return;
            Lier(bouton.name + ".onClick", bouton.onClick, geste);
        }

        /// <summary>
        /// Ajoute un geste sur un événement Unity ordinaire.
        /// </summary>
        protected void Lier(string nom, UnityEvent evenement, UnityAction geste)
        {
            if (evenement == null || geste == null) return;
            Liens.Ajouter(nom,
                () => evenement.AddListener(geste),
                () => evenement.RemoveListener(geste));
        }

        /// <summary>Le lieur sur un événement typé : curseurs, champs, bascules.</summary>
        protected void Lier<T>(string nom, UnityEvent<T> evenement, UnityAction<T> geste)
        {
            if (evenement == null || geste == null) return;
            Liens.Ajouter(nom,
                () => evenement.AddListener(geste),
                () => evenement.RemoveListener(geste));
        }

        /// <summary>
        /// Le lieur pour ce que `AddListener` ne sait pas dire.
        /// </summary>
        protected void LierEvenement(string nom, System.Action abonner, System.Action desabonner)
            => Liens.Ajouter(nom, abonner, desabonner);

        /// <summary>
        /// Lance une coroutine suivie par le registre, arrêtée au déliement.
        /// </summary>
        protected Coroutine LancerCoroutine(System.Collections.IEnumerator routine)
        {
            if (routine == null) return null;
            // A coroutine cannot start on an inactive object, so the call logs and returns null.
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("[BBBUI2] UI2_LIEN_ECHEC ecran=" + ScreenName + " lien=coroutine"
                    + " geste=lancement detail=objet-inactif consequence=aucune-coroutine");
                return null;
            }
            var piste = new PisteDeCoroutine();
            // Coroutine interne pour pouvoir marquer la fin.
            piste.poignee = StartCoroutine(SuivreLaCoroutine(routine, piste));
            Liens.Suivre("coroutine",
                () => !piste.finie && piste.poignee != null,
                () =>
                {
                    // StopCoroutine is skipped when the component itself is already destroyed.
                    if (!piste.finie && piste.poignee != null && this != null) StopCoroutine(piste.poignee);
                    piste.finie = true;
                });
            return piste.poignee;
        }

        private sealed class PisteDeCoroutine
        {
            public Coroutine poignee;
            public bool finie;
        }

        private System.Collections.IEnumerator SuivreLaCoroutine(System.Collections.IEnumerator routine,
            PisteDeCoroutine piste)
        {
            while (routine.MoveNext()) yield return routine.Current;
            // The finished flag is set only when the routine ends normally.
            piste.finie = true;
        }

        /// <summary>
        /// Le lieur pour un tween : le tue au déliement.
        /// </summary>
        protected Tween Suivre(Tween tween)
        {
            if (tween == null) return null;
            Liens.Suivre("tween",
                () => tween.IsActive(),
                () => tween.Kill(false));
            return tween;
        }

        /// <summary>Le lieur pour un quelconque handle libérable.</summary>
        protected void SuivreHandle(string nom, System.Func<bool> vivant, System.Action liberer)
            => Liens.Suivre(nom, vivant, liberer);

        /// <summary>
        /// Le filtre mono ligne d'un champ.
        /// </summary>
        private sealed class FiltreMonoLigne
        {
            private readonly TMP_InputField champ;
            public FiltreMonoLigne(TMP_InputField champ) { this.champ = champ; }
            public char Filtrer(string texte, int position, char ajoute)
            {
                var clavier = champ != null ? champ.touchScreenKeyboard : null;
                // Line breaks are dropped unless the field's system touch keyboard is active. In
                // that case the character passes through unchanged.
                return SansRetourALaLigne(ajoute, clavier != null && clavier.active);
            }
        }

        /// <summary>Point d'entrée fixe du shell : impose <see cref="MenuID"/> à <c>None</c> et construit le wrapper.</summary>
        public sealed override void Setup()
        {
            // Any MenuID other than None is logged and forced back to None before the wrapper is
            // built.
            if ( MenuID != UIMenuBase.MenuType.None)
            {
                Debug.LogError("[BBBUI2] " + MenuIdMisuseTag + " screen=" + ScreenName + " menuId=" + MenuID + " consequence=force-a-None", this);
                 MenuID = UIMenuBase.MenuType.None;
            }
            wrapper = EnsureWrapper();
            ValiderLeFond();
            OnSetup();
        }

        /// <summary>
        /// Vérifie le fond de la surcouche : une image de fond sans sprite est signalée et
        /// reçoit un aplat `nightDeep`.
        /// </summary>
        protected void ValiderLeFond()
        {
            // A missing background, one meant to be flat, or one with a sprite is left alone. Only
            // a background with no sprite is logged and recoloured.
            if (fond == null || fondEstUnAplat || fond.sprite != null) return;
            Debug.LogError("[BBBUI2] UI2_SCREEN_SETUP_FAILED screen=" + ScreenName
                + " detail=sprite-de-fond-absent consequence=aplat-nightDeep-a-la-place", this);
            fond.color = UI2Palette.Current.nightDeep;
        }

        protected virtual void OnSetup()
        {
        }

        public override void Init()
        {
            // A hidden screen is shown before opening, so the contracts run on a visible, enabled
            // screen.
            MontrerSiCache();
            bool enModale;
            using (UI2MarqueursDOuverture.Contrats.Auto()) MarkOpen();
            // The modal state is detected after MarkOpen and before the base Init.
            enModale = UI2Transitions.DetecterModaleALOuverture(this);
            using (UI2MarqueursDOuverture.Base.Auto())
            {
                try { base.Init(); }
                catch (System.Exception)
                {
                    // If the base Init throws, the exclusions and any announced pass are dropped
                    // and the screen is counted as closed. The exception still propagates.
                    exclusDeLOuverture = null;
                    passeCompleteAAnnoncer = false;
                    MarkClosed();
                    throw;
                }
                UI2Focus.EntrerDansLEcran(this);
                // The exclusions recorded by ApplyOpeningContracts are reused for navigation,
                // paste filtering and the mobile keyboard. Null means the whole tree.
                List<Transform> exclus = exclusDeLOuverture;
                if (exclus == null) UI2NavigationDeSecours.Expliciter(this);
                else UI2NavigationDeSecours.Expliciter(this, exclus);
                if (exclus == null) PoserLeCollageMonoLigne(this);
                else PoserLeCollageMonoLigne(this, exclus);
                if (exclus == null) UI2ClavierMobile.PreparerLesChamps(this);
                else UI2ClavierMobile.PreparerLesChamps(this, exclus);
                // Les boîtes se tiennent une fois par langue et par génération des métriques.
                string langue = UI2Strings.CurrentLanguageCode();
                // Boxes are held again only when the language or metric generation changed since
                // the last hold. A failure is logged and leaves them unmarked, so the next opening
                // tries again.
                if (!boitesTenues || langueDesBoites != langue
                    || generationDesBoites != UI2LigneRendue.Generation)
                {
                    using (UI2MarqueursDOuverture.Boites.Auto())
                    {
                        try
                        {
                            if (exclus == null) UI2LigneRendue.TenirLesBoites(transform);
                            else UI2LigneRendue.TenirLesBoites(transform, exclus);
                            boitesTenues = true;
                            langueDesBoites = langue;
                            generationDesBoites = UI2LigneRendue.Generation;
                        }
                        catch (System.Exception exc) { ReportContractFailure("boites", exc); }
                    }
                }
                using (UI2MarqueursDOuverture.Entree.Auto())
                {
                    // Contracts are closed before the entry transition, so the collective pass
                    // runs before entry animation starts.
                    TerminerLesContratsDeLOuverture();
                    DeclencherLEntree(enModale);
                }
            }
        }

        /// <summary>
        /// Ouverture hors de la pile : les contrats d'ouverture s'appliquent sans transition
        /// d'entrée.
        /// </summary>
        public virtual void OuvrirHorsDeLaPile()
        {
            // The same contracts as Init, but with no base Init, no hidden-screen check and no
            // entry transition.
            MarkOpen();
            UI2Focus.EntrerDansLEcran(this);
            List<Transform> exclus = exclusDeLOuverture;
            if (exclus == null)
            {
                UI2NavigationDeSecours.Expliciter(this);
                PoserLeCollageMonoLigne(this);
                UI2ClavierMobile.PreparerLesChamps(this);
            }
            else
            {
                UI2NavigationDeSecours.Expliciter(this, exclus);
                PoserLeCollageMonoLigne(this, exclus);
                UI2ClavierMobile.PreparerLesChamps(this, exclus);
            }
            TerminerLesContratsDeLOuverture();
        }

        /// <summary>
        /// La transition d'entrée, lancée à l'image suivante quand le mouvement est animé.
        /// </summary>
        private void DeclencherLEntree(bool enModale)
        {
            // The flag is cleared before starting the entry, so a replay on Resume does not happen
            // twice.
            masqueDepuisLaSuspension = false;
            imageDeLaDerniereEntree = UI2Mouvement.Image;
            try
            {
                // With animated motion and an active object, the entry starts on the next frame.
                // Otherwise the final state is applied at once. A failure also falls back to the
                // final state, so the screen is never left mid-transition.
                if (Application.isPlaying) UI2Invites.ArmerLaTransition(this);
                UI2Transitions.JouerLEntree(this, enModale);
                if (UI2Mouvement.Anime && isActiveAndEnabled) UI2Mouvement.Lancer(this, DemarrerLEntreeALaFrameSuivante());
                else UI2Transitions.PoserLEtatFinalSiEnAttente(this);
            }
            catch (System.Exception exc) { ReportContractFailure("transition", exc); UI2Transitions.PoserLEtatFinalSiEnAttente(this); }
        }

        private System.Collections.IEnumerator DemarrerLEntreeALaFrameSuivante()
        {
            // Waiting one frame lets the layout settle before the entry starts.
            yield return null;
            UI2Transitions.DemarrerLEntreeEnAttente(this);
        }

        public override void Cleanup()
        {
            MarkClosed();
            // Links are unbound before the base cleanup. Leaving focus runs even if the base
            // cleanup throws.
            if (liens != null) liens.Delier();
            UI2CoucheModale.DemonterPourEcran(transform, "ecran-ferme");
            try { base.Cleanup(); }
            finally { UI2Focus.QuitterLEcran(this); }
        }

        public override void Suspend()
        {
            UI2TraceAffichage.EcranInterrompu(this, "ecran-suspendu");
            UI2Focus.Suspendre(this);
            base.Suspend();
        }

        /// <inheritdoc />
        public override void Resume()
        {
            MontrerSiCache();
            // The flag is read before the base Resume, which may reactivate the object and run
            // OnEnable.
            bool masqueDepuisLaSuspensionASaReprise = masqueDepuisLaSuspension;
            UI2Focus.DebutDeRestitution();
            try { base.Resume(); }
            finally
            {
                UI2Focus.Reprendre(this);
                // Focus restoration ends in finally, so a throwing base Resume does not leave it
                // half done.
                UI2Focus.FinDeRestitution();
                // Un écran désactivé pendant qu'il était ouvert rejoue son entrée à la reprise.
                if (masqueDepuisLaSuspensionASaReprise)
                {
                    DeclencherLEntree(false);
                }
            }
        }

        protected virtual void OnRectTransformDimensionsChange() => UI2Menus.InvaliderRecouvrement();

        protected virtual void OnEnable()
        {
            if (liens != null) liens.Relier();
            Activations++;
        }

        /// <summary>Activations cumulées pour les comptes de preuve.</summary>
        public int Activations { get; private set; }

        protected virtual void OnDisable()
        {
            UI2TraceAffichage.EcranInterrompu(this, "ecran-desactive");
            UI2Menus.InvaliderRecouvrement();
            if (liens != null) liens.Delier();
            // Disabling an open screen marks that its entry must replay on Resume.
            if (countedAsOpen) masqueDepuisLaSuspension = true;
            UI2CoucheModale.DemonterPourEcran(transform, "ecran-suspendu");
            // Any pending transition is forced to its final state, since a disabled object cannot
            // run it.
            UI2Transitions.PoserLEtatFinalSiEnAttente(this);
        }

        protected virtual void OnDestroy()
        {
            UI2TraceAffichage.EcranInterrompu(this, "ecran-detruit");
            // The screen is removed from the hidden list before destruction, so hidden tests never
            // hold a destroyed entry.
            OublierLaCache();
            MarkClosed();
            if (liens != null) liens.Vider();
            UI2Focus.QuitterLEcran(this);
        }

        private void MarkOpen()
        {
            // Opening twice is ignored, so contracts and the open notice run once per open.
            if (countedAsOpen) return;
            countedAsOpen = true;
            ApplyOpeningContracts();
            UI2Menus.NotifyScreenOpened(this);
        }

        /// <summary>
        /// Déclenche les contrats d'ouverture, un par un : une exception provoquée par l'un ne
        /// doit pas priver les autres.
        /// </summary>
        private void ApplyOpeningContracts()
        {
            // Each contract has its own try, so one failure is logged and the others still run.
            // The exclusions are computed first because the layer and label contracts depend on
            // them.
            exclusDeLOuverture = ReleverLesSousArbresExclus();
            try { if (exclusDeLOuverture == null) UI2Bootstrap.AlignScreenLayerAtOpen(this); else UI2Bootstrap.AlignScreenLayerAtOpen(this, exclusDeLOuverture); }
            catch (System.Exception exc) { ReportContractFailure("layer", exc); }
            try { if (exclusDeLOuverture == null) UI2Strings.Apply(gameObject); else UI2Strings.Apply(gameObject, exclusDeLOuverture); }
            catch (System.Exception exc) { ReportContractFailure("libelles", exc); }
            try { UI2Invites.PoserPourEcran(this); }
            catch (System.Exception exc) { ReportContractFailure("invites", exc); }
            // The top menu is recorded right after bringing to front, so LateUpdate reacts only to
            // later changes.
            try { UI2ScreenOrder.BringToFront(this); lastKnownTopMenu = ResolveTopMenu(); }
            catch (System.Exception exc) { ReportContractFailure("ordre", exc); }
        }

        private void ReportContractFailure(string which, System.Exception exception)
        {
            Debug.LogError("[BBBUI2] " + OpeningContractFailedTag + " screen=" + ScreenName
                + " contrat=" + which + " type=" + exception.GetType().Name
                + " message=" + exception.Message
                + " consequence=l-ecran-s-ouvre-quand-meme-sans-ce-filet", this);
        }

        /// <summary>
        /// Quand un menu non UI2 prend le sommet de la pile, l'écran ouvert se remet au premier
        /// plan.
        /// </summary>
        void LateUpdate()
        {
            if (!countedAsOpen || !Application.isPlaying) return;
            UIMenuBase top = ResolveTopMenu();
            // Work happens only when the top menu changes, not on every frame.
            if (top == lastKnownTopMenu) return;
            lastKnownTopMenu = top;
            // Only a top menu that is not a UI2 screen brings this one forward. UI2 screens handle
            // their own order.
            if (top != null && top != this && !(top is UI2MenuBase)) UI2ScreenOrder.BringToFront(this);
        }

        private static UIMenuBase ResolveTopMenu()
        {
            return Singleton<UIManager>.InstanceExists ? Singleton<UIManager>.Instance.GetCurrentMenu() : null;
        }

        private void MarkClosed()
        {
            // Closing is idempotent, so Cleanup followed by OnDestroy sends a single close notice.
            if (!countedAsOpen) return;
            countedAsOpen = false;
            UI2Menus.NotifyScreenClosed(this);
        }

        /// <summary>
        /// Réutilise un <c>Wrapper</c> existant ou en crée un.
        /// </summary>
        private RectTransform EnsureWrapper()
        {
            // Find looks only at direct children named Wrapper.
            Transform existing = transform.Find(WrapperName);
            if (existing != null)
            {
                if (existing is RectTransform rect)
                {
                    return rect;
                }

                // Un <c>Wrapper</c> sans RectTransform : on émet le tag et on en recrée un propre.
                existing.name = "Wrapper_SansRectTransform";
                Debug.LogError("[BBBUI2] " + MenuIdMisuseTag + " screen=" + ScreenName + " detail=wrapper-sans-recttransform consequence=wrapper-recree", this);
            }

            return UI2Build.CreateStretchedRect(WrapperName, transform as RectTransform);
        }
    }
}
