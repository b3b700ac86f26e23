using System;
using System.Collections;
using Rewired;
using Rewired.Integration.UnityUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'écran de préparation du contenu au démarrage : il est posé avant tout le reste,
    /// peint l'état de ContentUpdateService et cède quand le contenu est prêt ou que la
    /// coquille est périmée.
    /// </summary>
    public sealed class UI2PreparationDeBoot : MonoBehaviour
    {
        public const string Tag = "UI2_PREPARATION_DE_BOOT";

        /// <summary>Nom du porteur — connu de l'effacement.</summary>
        public const string NomDuPorteur = "UI2PreparationDeBoot";

        /// <summary>L'ordre de tri de la toile de l'écran.</summary>
        public const int OrdreDeTri = 2000;

        /// <summary>Nom du système d'événements posé si la scène n'en a pas.</summary>
        public const string NomDeLEventSystem = "UI2PreparationDeBootEventSystem";

        /// <summary>L'objet d'amorce Rewired dans la scène du jeu — posé une seule fois.</summary>
        public const string NomDeLAmorceDEntree = "UI2PreparationDeBootInput";

        /// <summary>La marge minimale entre l'écran recentré et les bords de la toile à
        /// l'échelle 1.</summary>
        public const float MargeALaToile = 16f;

        private static UI2PreparationDeBoot instance;
        public static UI2PreparationDeBoot Instance => instance;
        public static bool Pose => instance != null;

        /// <summary>L'empreinte peinte — int.MinValue garantit une première peinture.</summary>
        private int derniereRevision = int.MinValue;

        private UI2PreparationContenuModal ecran;

        /// <summary>Le système d'événements posé par l'écran — null s'il en existait déjà
        /// un, et alors on n'y touche pas.</summary>
        private GameObject eventSystemCree;
        private CanvasGroup groupe;
        private bool detruireAuNoir;
        private float alphaCible = 1f;

        public static UI2PreparationContenuModal EcranPose => instance ? instance.ecran : null;

        /// <summary>Pose l'écran s'il ne l'est pas déjà — en coroutine, pour charger le
        /// prefab en asynchrone avant de le monter.</summary>
        public static IEnumerator PoserLEcran()
        {
            // An earlier call may already have placed the screen; a second carrier would be left
            // orphaned.
            if (instance)
                yield break;

            ResourceRequest demande = Resources.LoadAsync<GameObject>(
                "UI2/Prefabs/UI2PreparationContenuModal");
            yield return demande;
            // Checked again after the load: another caller may have finished placing the screen
            // during the yield.
            if (instance)
                yield break;

            try
            {
                Monter(demande.asset as GameObject);
            }
            catch (Exception exception)
            {
                Debug.LogError("[BBBUI2] " + Tag + " montage=echoue type=" + exception.GetType().Name
                    + " message=" + exception.Message
                    + " consequence=le-boot-continue-sans-ecran-de-preparation");
                // Retirer also undoes a partial Monter, so the static instance does not keep
                // pointing at a half-built carrier.
                Retirer();
            }
        }

        private static UI2PreparationDeBoot Monter(GameObject prefab)
        {
            // A missing prefab is logged and gives null, so boot carries on without the screen
            // instead of throwing.
            if (prefab == null)
            {
                Debug.LogError("[BBBUI2] UI2_PREPARATION_CONTENU_ABSENT demandeur=UI2PreparationDeBoot"
                    + " chemin=UI2/Prefabs/UI2PreparationContenuModal"
                    + " consequence=preparation-invisible-au-boot");
                return null;
            }

            GameObject porteur = new GameObject(NomDuPorteur, typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster));
            int menuLayer = UI2Build.ResolveMenuLayer();
            if (menuLayer >= 0)
                porteur.layer = menuLayer;

            Canvas canvas = porteur.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = OrdreDeTri;

            CanvasScaler scaler = porteur.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = UI2SecoursDeBoot.ReferenceDuScalerCourante();
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.referencePixelsPerUnit = 100f;

            var r = porteur.AddComponent<UI2PreparationDeBoot>();
            // The instance is set before the prefab is instantiated, so a throw further down still
            // leaves something Retirer can remove.
            instance = r;
            r.groupe = porteur.AddComponent<CanvasGroup>();
            // The group starts invisible with a target of 1, so the screen fades in from
            // LateUpdate and does not pop up.
            r.groupe.alpha = 0f;
            r.alphaCible = 1f;

            r.eventSystemCree = AssurerLEventSystem();
            ArmerLEntree();

            GameObject instance2 = Instantiate(prefab, porteur.transform as RectTransform,
                worldPositionStays: false);
            instance2.name = "UI2PreparationContenuModal";
            var rt = instance2.transform as RectTransform;
            if (rt == null)
                throw new InvalidOperationException("le prefab n'a pas de RectTransform racine");
            UI2Build.Stretch(rt);
            // Instantiate keeps the prefab's own layers, so the whole subtree is set to the menu
            // layer, not just its root.
            if (menuLayer >= 0)
                AlignerLeLayer(instance2.transform, menuLayer);

            var e = instance2.GetComponent<UI2PreparationContenuModal>();
            if (e == null)
                throw new InvalidOperationException("aucun UI2PreparationContenuModal sur le prefab");
            r.ecran = e;
            e.Contexte = UI2PreparationContenuModal.ContexteDEcran.Boot;
            e.Setup();
            e.OuvrirHorsDeLaPile();
            // forcer bypasses the revision check, so the first paint always happens even when the
            // revision matches.
            r.Peindre(ContentUpdateService.Etat, forcer: true);

            // Subscribed only after the first paint; Retirer and ReinitialiserPourTests must
            // unsubscribe, or the static event keeps this object alive.
            ContentUpdateService.Change += r.Reagir;
            UI2PreparationDuContenu.PoserLePorteurDeBoot(r);

            Debug.Log("[BBBUI2] " + Tag + " pose=1 etat=" + ContentUpdateService.Etat.Etat
                + " eventsystem=" + (r.eventSystemCree ? "cree" : "existant")
                + " entree=" + (Rewired.ReInput.isReady ? "prete" : "absente")
                + " source_drapeau=" + ContentUpdateFlag.Source);
            return r;
        }

        /// <summary>Sans système d'événements, aucun bouton de l'écran ne recevrait un
        /// clic. On n'en pose un que si la scène en manque.</summary>
        internal static GameObject AssurerLEventSystem()
        {
            // Returns null when the scene already has a system, and Retirer takes null as "not
            // ours, leave it alone".
            if (EventSystem.current)
                return null;
            return new GameObject(NomDeLEventSystem, typeof(EventSystem),
                typeof(RewiredStandaloneInputModule));
        }

        /// <summary>L'écran lit Rewired : si l'objet d'amorce n'existe pas encore, c'est
        /// lui qui le pose.</summary>
        internal static void ArmerLEntree()
        {
            // The bootstrap object is created only once; if Rewired is already running, a second
            // InputManager is not created.
            if (ReInput.isReady)
                return;
            var objet = new GameObject(NomDeLAmorceDEntree, typeof(InputManager));
            Debug.Log("[BBBUI2] " + Tag + " entree=amorcee objet=" + objet.name
                + " prete=" + ReInput.isReady);
        }

        private static void AlignerLeLayer(Transform racine, int layer)
        {
            racine.gameObject.layer = layer;
            for (int i = 0; i < racine.childCount; i++)
                AlignerLeLayer(racine.GetChild(i), layer);
        }

        /// <summary>Le contenu est là ou la coquille est périmée : l'écran cède, en fondu
        /// s'il est visible, sinon détruit sur-le-champ.</summary>
        public static void Retirer()
        {
            var r = instance;
            // Cleared before anything else, so a second call, or one that comes during the
            // fade-out, returns at once.
            instance = null;
            if (!r)
                return;

            ContentUpdateService.Change -= r.Reagir;
            UI2PreparationDuContenu.RetirerLePorteurDeBoot(r);
            Debug.Log("[BBBUI2] " + Tag + " retire=1 etat=" + ContentUpdateService.Etat.Etat
                + " peint=" + (r.ecran ? r.ecran.EtatPeint.ToString() : "-"));

            if (r.eventSystemCree)
                Destroy(r.eventSystemCree);

            // It fades only when the screen can be seen and fades are on; otherwise it is
            // destroyed at once, including outside play mode.
            if (Application.isPlaying && r.groupe && r.groupe.alpha > 0f
                && UI2Motion.DureeClaire(0.13f) > 0f)
            {
                // Le fondu avance en LateUpdate, en temps non mis à l'échelle.
                r.alphaCible = 0f;
                r.detruireAuNoir = true;
            }
            else
            {
                Destroy(r.gameObject);
            }
        }

        /// <summary>L'alpha avance de sa valeur courante vers la cible ; une fois au noir,
        /// le porteur est détruit si on l'a demandé.</summary>
        private void AvancerLeFondu()
        {
            if (groupe == null)
                return;
            // Fade-in uses 0.22 s and fade-out 0.13 s, both through DureeClaire, which can return
            // 0 to mean no fade.
            float duree = UI2Motion.DureeClaire(alphaCible > groupe.alpha
                ? 0.22f
                : 0.13f);
            // The frame delta is capped at 0.05 s, so a long frame cannot skip the fade. With 0.13
            // s, one step is at most about 0.38 of alpha.
            float pas = duree > 0f ? Mathf.Min(Time.unscaledDeltaTime, 0.05f) / duree : 1f;
            groupe.alpha = Mathf.MoveTowards(groupe.alpha, alphaCible, pas);
            if (detruireAuNoir && groupe.alpha <= 0f)
            {
                // Cleared before Destroy, so a later LateUpdate in the same frame does not ask for
                // the destroy again.
                detruireAuNoir = false;
                Destroy(gameObject);
            }
        }

        private void LateUpdate()
        {
            AvancerLeFondu();

            // Sur un appareil compact, l'écran est tenu dans la toile en fin de trame.
            if (ecran != null && UI2Appareil.EstCompact)
                TenirDansLaToile(ecran.transform as RectTransform,
                    transform as RectTransform);
        }

        /// <summary>L'écran recentré peut déborder : il est borné par un seul scale sur les
        /// deux axes, à marges égales, jamais au-dessous de 0,1. Retourne le scale posé.</summary>
        public static float TenirDansLaToile(RectTransform racineDeLEcran, RectTransform toile)
        {
            if (racineDeLEcran == null || toile == null)
                return 1f;

            float scale = 1f;
            var cartouche = racineDeLEcran.Find("Wrapper/Cartouche") as RectTransform;
            if (cartouche != null && cartouche.gameObject.activeInHierarchy)
            {
                Bounds limites = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    racineDeLEcran, cartouche);
                Vector2 ancre = racineDeLEcran.rect.center;
                // Half-sizes are measured from the centre to the farthest edge, so a cartouche
                // placed off-centre is still fully kept inside.
                float demiHaut = Mathf.Max(limites.max.y - ancre.y, ancre.y - limites.min.y);
                float demiLarge = Mathf.Max(limites.max.x - ancre.x, ancre.x - limites.min.x);
                Vector2 demi = toile.rect.size * 0.5f;
                if (demiHaut > 0f)
                    scale = Mathf.Min(scale, (demi.y - MargeALaToile) / demiHaut);
                if (demiLarge > 0f)
                    scale = Mathf.Min(scale, (demi.x - MargeALaToile) / demiLarge);
                // The clamp holds the scale between 0.1 and 1. It also stops a negative ratio when
                // the canvas is smaller than two margins.
                scale = Mathf.Clamp(scale, 0.1f, 1f);
            }

            // sizeDelta grows the root so that after scaling it still covers the canvas. With
            // scale 0.5 and a 1920 width: 1920 × (2 - 1) = 1920, giving 3840 × 0.5 = 1920.
            Vector2 cible = toile.rect.size * (1f / scale - 1f);
            // Writes only when the value really changes, so the layout is not dirtied on every
            // frame.
            if (Mathf.Abs(racineDeLEcran.localScale.x - scale) > 0.001f
                || (racineDeLEcran.sizeDelta - cible).sqrMagnitude > 0.25f)
            {
                racineDeLEcran.localScale = new Vector3(scale, scale, 1f);
                racineDeLEcran.sizeDelta = cible;
            }
            return scale;
        }

        private void Reagir(EtatDeLaPreparation etat) => Peindre(etat, forcer: false);

        private void Peindre(EtatDeLaPreparation etat, bool forcer)
        {
            if (etat == null || ecran == null)
                return;
            // The revision is a fingerprint: if it has not changed, the repaint is skipped.
            if (!forcer && etat.Revision == derniereRevision)
                return;
            derniereRevision = etat.Revision;

            // Un état de préparation n'est une attente que pendant une relance en cours.
            bool enAttente = etat.Etat == EtatDeMiseAJourDeContenu.Preparation && ContentUpdateBoot.RelanceEnCours;

            bool sortir = etat.Etat == EtatDeMiseAJourDeContenu.Pret
                       || etat.Etat == EtatDeMiseAJourDeContenu.CoquillePerimee
                       || (etat.Etat == EtatDeMiseAJourDeContenu.Preparation && !enAttente);
            // SetActive is called only when the state flips, so the object is not toggled again
            // every time the state changes.
            if (ecran.gameObject.activeSelf == sortir)
                ecran.gameObject.SetActive(!sortir);
            if (sortir)
                return;    // le contenu est là : le boot continue

            ecran.Peindre(etat);
            // Only failure states are logged, each time a new revision arrives.
            if (etat.Etat == EtatDeMiseAJourDeContenu.Echec
                || etat.Etat == EtatDeMiseAJourDeContenu.ServiceIndisponible)
                // Le pourquoi visible : le code, le fichier refusé, le droit de relancer
                // et, sur un espace manquant, combien il faut libérer.
                Debug.LogWarning("[BBBUI2] " + Tag + " echec=" + (etat.Echec ?? "(nul)")
                    + " fichier=" + (etat.FichierRefuse ?? "(aucun)")
                    + " retentable=" + etat.Retentable
                    + " a_liberer=" + etat.OctetsALiberer
                    + " phrase=" + UI2PreparationContenuModal.FamilleDuCode(etat.Echec));
        }

        /// <summary>Remet le singleton — pour les tests.</summary>
        public static void ReinitialiserPourTests()
        {
            if (instance)
                ContentUpdateService.Change -= instance.Reagir;
            instance = null;
        }
    }
}
