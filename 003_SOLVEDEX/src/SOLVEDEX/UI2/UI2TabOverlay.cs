using System;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Facade mince des ecrans du Tab : l'ecran s'ouvre par-dessus le jeu sans
    // toucher au timeScale, sur son propre canvas partage. Le rendu de l'ecran
    // passe sous ce canvas a l'ouverture, et revient exactement ou il etait a
    // la fermeture.
    //
    // Meme composition de camera que l'hote : s'il est un canvas d'overlay, le
    // partage en est un aussi ; un canvas de camera se construit avec la sienne,
    // plan-distance compris.
    public static class UI2TabOverlay
    {
        // Test seulement : remplace le chemin par-dessus le jeu. Remis a null
        // par ResetForTests.
        public static Func<string, bool> OuvertureHook { get; set; }

        // Test seulement : remplace la fermeture.
        public static Action FermetureHook { get; set; }

        // L'ecran monte par-dessus le jeu, tant qu'il l'est.
        public static UI2MenuBase EcranOuvert
        {
            get { return ecranOuvert; }
        }

        // Le canvas dedie, pour les appelants qui jugent leurs criteres
        // directement sur les canvases (hote, test).
        public static Canvas CanvasCourant
        {
            get { return canvasObjet != null ? canvasObjet.GetComponent<Canvas>() : null; }
        }

        // Ouvre l'ecran nomme sous le canvas dedie. Refus retournes faux et
        // journalises : inconnu du registre, deja ouvert, rendu sans
        // RectTransform, canvas dedie impossible a construire, ou Init qui leve.
        // Au succes le timeScale est laisse intact.
        public static bool Ouvrir(string nom)
        {
            // An unknown name is refused before any hook runs, so hooks only see registered
            // screens.
            UI2MenuBase ecran = UI2Menus.Get(nom);

            if (ecran == null)
            {
                Debug.LogError("[BBBUI2] " + EchecTag + " screen=" + nom
                               + " detail=ecran-inconnu consequence=aucune-ouverture");

                return false;
            }

            // A screen already open is refused, never opened twice.
            if (UI2Menus.IsScreenOpen(ecran))
            {
                Debug.LogWarning("[BBBUI2] " + EchecTag + " screen=" + nom
                                 + " detail=deja-ouvert consequence=aucune-seconde-ouverture");

                return false;
            }

            // The test hook skips reparenting and Init. On success only the open screen is
            // recorded.
            Func<string, bool> hook = OuvertureHook;

            if (hook != null)
            {
                if (!hook(nom))
                {
                    return false;
                }

                ecranOuvert = ecran;

                return true;
            }

            RectTransform rect = ecran.transform as RectTransform;

            if (rect == null)
            {
                Debug.LogError("[BBBUI2] " + EchecTag + " screen=" + nom
                               + " detail=pas-de-recttransform consequence=aucune-ouverture");

                return false;
            }

            Transform conteneur = PoserLeCanvas(rect);

            if (conteneur == null)
            {
                Debug.LogError("[BBBUI2] " + EchecTag + " screen=" + nom
                               + " detail=canvas-dedie-impossible consequence=aucune-ouverture");

                return false;
            }

            // A screen still mounted or still leaving is sent back first, so the origin slot only
            // ever holds one screen.
            FermerImmediatement();

            // The timeScale is captured so the log can show that opening left it unchanged.
            float avant = Time.timeScale;
            // Le parent et le rang d'origine, pour rendre l'ecran a la fermeture.
            parentDOrigine = rect.parent;
            rangDOrigine = rect.GetSiblingIndex();
            // With worldPositionStays false, the screen takes the dedicated canvas's space, and
            // Stretch makes it fill that canvas.
            rect.SetParent(conteneur, false);
            UI2Build.Stretch(rect);

            ecran.gameObject.SetActive(true);

            try
            {
                ecran.Init();
            }
            catch (Exception erreur)
            {
                Debug.LogError("[BBBUI2] " + EchecTag + " screen=" + nom
                               + " detail=init-a-leve type=" + erreur.GetType().Name
                               + " message=" + erreur.Message);
                // A failed Init deactivates the screen and sends it back to its origin.
                // ecranOuvert is never set, so nothing stays mounted.
                ecran.gameObject.SetActive(false);
                Rendre(rect);

                return false;
            }

            ecranOuvert = ecran;

            Debug.Log("[BBBUI2] " + OuvertTag + " screen=" + nom
                      + " tri=" + (CanvasCourant != null ? CanvasCourant.sortingOrder : 0)
                      + " timeScaleAvant=" + avant.ToString("F2")
                      + " timeScaleApres=" + Time.timeScale.ToString("F2")
                      + " intact=" + (Mathf.Approximately(avant, Time.timeScale) ? "oui" : "NON"));

            return true;
        }

        // Ferme l'ecran ouvert par sa sortie animee. Sans ecran ouvert : faux,
        // rien n'est touche.
        public static bool Fermer()
        {
            UI2MenuBase ecran = ecranOuvert;

            if (ecran == null)
            {
                return false;
            }

            // Test seulement : le repliement pur, hote ecarte.
            Action hook = FermetureHook;

            if (hook != null)
            {
                ecranOuvert = null;
                hook();

                return true;
            }

            // Une sortie deja en cours se termine, jamais ne se rejoue.
            if (UI2Transitions.EstEnSortie(ecran))
            {
                UI2Transitions.TerminerLaSortieEnCours();
            }
            else if (!UI2Transitions.JouerLaSortie(ecran, () => FermerMaintenant(ecran)))
            {
                FermerMaintenant(ecran);
            }

            return true;
        }

        // Ferme sans mouvement : le meme chemin que la fin de la sortie.
        public static void FermerImmediatement()
        {
            if (ecranOuvert == null)
            {
                return;
            }

            if (UI2Transitions.EstEnSortie(ecranOuvert))
            {
                UI2Transitions.TerminerLaSortieEnCours();
            }

            // Finishing the exit may already have closed the screen through its callback, so the
            // field is checked again.
            if (ecranOuvert != null)
            {
                FermerMaintenant(ecranOuvert);
            }
        }

        private static void FermerMaintenant(UI2MenuBase ecran)
        {
            if (ecran == null)
            {
                return;
            }

            float avant = Time.timeScale;
            RectTransform rect = ecran.transform as RectTransform;

            try
            {
                // An exception in Cleanup is logged, but the screen is still hidden and sent back
                // to its origin.
                ecran.Cleanup();
            }
            catch (Exception erreur)
            {
                Debug.LogError("[BBBUI2] " + EchecTag + " screen=" + ecran.ScreenName
                               + " detail=cleanup-a-leve type=" + erreur.GetType().Name
                               + " message=" + erreur.Message);
            }

            ecran.gameObject.SetActive(false);
            Rendre(rect);

            // The field is cleared only for this same screen, so a late callback for an older
            // screen leaves a newer one open.
            if (ecranOuvert == ecran)
            {
                ecranOuvert = null;
            }

            Debug.Log("[BBBUI2] " + FermeTag + " screen=" + ecran.ScreenName
                      + " timeScaleAvant=" + avant.ToString("F2")
                      + " timeScaleApres=" + Time.timeScale.ToString("F2")
                      + " intact=" + (Mathf.Approximately(avant, Time.timeScale) ? "oui" : "NON"));
        }

        // Rend un rendu a son parent et a son rang d'origine, a la fermeture
        // comme a l'annulation de l'ouverture.
        private static void Rendre(RectTransform rect)
        {
            // With no saved origin the screen stays where it is; only the slot is cleared.
            if (rect == null || parentDOrigine == null)
            {
                parentDOrigine = null;

                return;
            }

            rect.SetParent(parentDOrigine, false);
            // The sibling index is restored after the parent, so the screen returns to its exact
            // place among its siblings.
            rect.SetSiblingIndex(rangDOrigine);
            UI2Build.Stretch(rect);
            parentDOrigine = null;
        }

        // Le canvas dedie, cree a la premiere ouverture et conserve : camera ou
        // overlay de l'hote, scaler recopie de l'hote, calque des menus.
        private static Transform PoserLeCanvas(RectTransform ecran)
        {
            // The host is read from the screen's current root canvas before it is reparented, on
            // every opening.
            Canvas budget = ecran != null ? ecran.GetComponentInParent<Canvas>() : null;
            Canvas portee = budget != null ? budget.rootCanvas : null;
            Canvas hote;

            // The canvas is created once and reused. Host settings are copied again on each
            // opening.
            if (canvasObjet == null)
            {
                canvasObjet = new GameObject(ObjectName,
                    typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
                canvasObjet.hideFlags = HideFlags.DontSave;

                if (Application.isPlaying)
                {
                    UnityEngine.Object.DontDestroyOnLoad(canvasObjet);
                }

                int couche = UI2Build.ResolveMenuLayer();

                if (couche >= 0)
                {
                    canvasObjet.layer = couche;
                }
            }

            hote = canvasObjet.GetComponent<Canvas>();

            // Au-dessus du canvas de l'hote.
            if (portee != null)
            {
                hote.renderMode = portee.renderMode;
                hote.worldCamera = portee.worldCamera;
                hote.planeDistance = portee.planeDistance;
                hote.pixelPerfect = portee.pixelPerfect;
                hote.additionalShaderChannels = portee.additionalShaderChannels;
                hote.sortingLayerID = portee.sortingLayerID;
                // For example, a host at order 5 gives 105.
                hote.sortingOrder = portee.sortingOrder + CransAuDessusDeLHote;
            }
            else
            {
                // With no host, the canvas is a screen overlay at order 100.
                hote.renderMode = RenderMode.ScreenSpaceOverlay;
                hote.sortingOrder = CransAuDessusDeLHote;
            }

            PoserLeScaler(canvasObjet.GetComponent<CanvasScaler>(),
                portee != null ? portee.GetComponent<CanvasScaler>() : null);

            return canvasObjet.transform;
        }

        // Recopie du scaler de l'hote a l'identique, repli sur la reference de
        // l'interface.
        private static void PoserLeScaler(CanvasScaler mien, CanvasScaler hote)
        {
            if (mien == null)
            {
                return;
            }

            if (hote != null)
            {
                mien.uiScaleMode = hote.uiScaleMode;
                mien.referenceResolution = hote.referenceResolution;
                mien.screenMatchMode = hote.screenMatchMode;
                mien.matchWidthOrHeight = hote.matchWidthOrHeight;
                mien.referencePixelsPerUnit = hote.referencePixelsPerUnit;
            }
            else
            {
                // Without a host scaler, these reference values from the interface are used.
                mien.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                mien.referenceResolution = UI2Build.ReferenceResolution;
                mien.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
                mien.referencePixelsPerUnit = 100f;
            }
        }

        // Test seulement : le canvas est detruit entre les cas.
        public static void ResetForTests()
        {
            OuvertureHook = null;
            FermetureHook = null;
            ecranOuvert = null;
            parentDOrigine = null;
            rangDOrigine = 0;

            if (canvasObjet != null)
            {
                // The canvas is destroyed at once, so the next case builds a fresh one.
                UnityEngine.Object.DestroyImmediate(canvasObjet);
                canvasObjet = null;
            }
        }

        // Nom de l'objet dedie au rendu sur le jeu.
        public const string ObjectName = "UI2TabOverlayCanvas";

        public const string OuvertTag = "UI2_TAB_OVERLAY_OUVERT";
        public const string FermeTag = "UI2_TAB_OVERLAY_FERME";
        public const string EchecTag = "UI2_TAB_OVERLAY_ECHEC";

        private static int rangDOrigine;
        public const int CransAuDessusDeLHote = 100;

        private static GameObject canvasObjet;
        private static UI2MenuBase ecranOuvert;
        private static Transform parentDOrigine;
    }
}
