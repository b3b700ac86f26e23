/*
 * Shrinks a screen and insets its wrapper so the content fits inside the device safe area under an
 * overlay canvas. The static helpers each compute one piece: Marges turns the safe-area rectangle
 * into canvas-unit margins, EchelleDansLaZoneUtile picks a scale no larger than the nominal one
 * that fits the design frame into the usable space, and Calculer derives offsets for the root, the
 * wrapper and the framed background. Poser and PoserSiBesoin attach or reuse the component and run
 * Appliquer at once. After that, OnEnable and LateUpdate re-run Appliquer only when the screen,
 * safe area, canvas factor or parent size differ from what the last run recorded.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Une zone sûre respirable pour un écran porté par un Canvas Screen Space Overlay live.
    [DisallowMultipleComponent]
    public sealed class UI2ZoneSure : MonoBehaviour
    {
        public const string ZoneSureTag = "UI2_ZONE_SURE";

        [SerializeField] private RectTransform wrapper;
        [SerializeField] private RectTransform surbalaye;
        [SerializeField] private RectTransform fondCadre;
        [SerializeField] private Vector2 cadreDeConception;

        /// <summary>
        /// True while the root is scaled below 1. The background offsets are saved only on the
        /// transition into this state, so repeated shrinking never overwrites the originals.
        /// </summary>
        private bool racineReduite;
        private bool fondReleve;
        private Vector2 fondOffsetMinAvant;
        private Vector2 fondOffsetMaxAvant;

        /// <summary>
        /// Inputs recorded by the last Appliquer, for AChange to compare against. A factor of -1
        /// never matches a real factor, which is always positive, so it forces the next check to
        /// report a change.
        /// </summary>
        private Rect derniereZone;
        private Vector2 dernierEcran;
        private Vector2 dernierParent;
        private float dernierFacteur = -1f;

        /// <summary>
        /// When set, margesDImposition replaces the margins measured from the safe area, and
        /// AChange stops reacting to device changes.
        /// </summary>
        private bool margesImposees;
        private Vector4 margesDImposition;
        /// <summary>
        /// Stays false until the first Appliquer, so the first run always logs.
        /// </summary>
        private bool margesDejaPosees;
        public float EchelleAppliquee { get; private set; } = 1f;
        private Transform parentDuPorteur;
        private Canvas porteur;

        [SerializeField] private float echelle = 1f;
        public float Echelle
        {
            get { return echelle; }
        }

        public Vector2 CadreDeConception
        {
            get { return cadreDeConception; }
        }

        public Vector4 MargesPosees { get; private set; }

        // Taille de racine nulle (aucun ancêtre dimensionné) : on retombe sur l'échelle nominale,
        // jamais sur la division par zéro.
        public static float EchelleDansLaZoneUtile(float echelleNominale, Vector2 cadre, Vector2 parent, Vector2 demiSurbalayage, Vector4 marges)
        {
            // A nominal value outside (0, 1) falls back to 1; for example, 0 or 1.5 both become 1.
            float nominale = echelleNominale > 0f && echelleNominale < 1f ? echelleNominale : 1f;
            if (cadre.x <= 0f || cadre.y <= 0f) return nominale;
            // For example, with parent 1000x600, half overscan (10,10), margins (40,0,40,0) and
            // frame 1920x1080, the usable size is 900x580. The ratios are about 0.469 and 0.537,
            // so with a nominal scale of 1 the result is 0.469.
            float largeurUtile = parent.x - demiSurbalayage.x * 2f - marges.x - marges.z;
            float hauteurUtile = parent.y - demiSurbalayage.y * 2f - marges.y - marges.w;
            if (largeurUtile <= 0f || hauteurUtile <= 0f) return nominale;
            // L'échelle vaut AU PLUS la nominale : c'est une réduction qu'on veut dicter, jamais un
            // GRANDISSEMENT.
            return Mathf.Min(nominale, Mathf.Min(largeurUtile / cadre.x, hauteurUtile / cadre.y));
        }

        public static UI2ZoneSure PoserSiBesoin(UI2MenuBase ecran, RectTransform surbalaye)
        {
            if (WrapperDe(ecran) == null) return null;
            // La réduction n'est faite que sur le compact résolu.
            bool compact = UI2Appareil.EstCompact;
            // Only mobile platforms or compact devices get a zone. A non-variant screen on a
            // compact device gets the fixed reduced scale, and every other case keeps 1.
            if (!UnityEngine.Device.Application.isMobilePlatform && !compact) return null;
            bool variante = UI2VarianteCompacte.EstUneVariante(ecran);
            float eq = compact && !variante ? 0.5555556f : 1f;
            if (eq < 1f) Debug.Log($"[BBBUI2] UI2_COMPACT_ABSENT screen={ecran.ScreenName} consequence=ecran-pc-reduit echelle={eq.ToString("0.###", CultureInfo.InvariantCulture)}");
            return Poser(ecran, surbalaye, eq);
        }

        public static UI2ZoneSure Poser(UI2MenuBase ecran, RectTransform surbalaye, float echelle)
        {
            RectTransform w = WrapperDe(ecran);
            if (w == null) return null;
            // Reuses an existing component, so repeated calls refresh the same instance instead of
            // stacking new ones.
            UI2ZoneSure z = ecran.GetComponent<UI2ZoneSure>();
            if (z == null) z = ecran.gameObject.AddComponent<UI2ZoneSure>();
            z.wrapper = w;
            z.surbalaye = surbalaye;
            // The background is adjusted only when it carries a UI2FondCadre.
            z.fondCadre = ecran.fond != null && ecran.fond.GetComponent<UI2FondCadre>() != null ? ecran.fond.rectTransform : null;
            z.echelle = echelle > 0f && echelle < 1f ? echelle : 1f;
            z.cadreDeConception = CadreDe(ecran);
            // If Appliquer returns early, this -1 keeps AChange reporting a change so LateUpdate
            // retries, unless margins are imposed.
            z.dernierFacteur = -1f;
            z.Appliquer();
            return z;
        }

        public static UnityEngine.Vector2 CadreDe(UI2MenuBase ecran)
        {
            // Compact variants get a zero frame, which makes EchelleDansLaZoneUtile return the
            // nominal scale without any fitting.
            return ecran != null && !UI2VarianteCompacte.EstUneVariante(ecran)
                ? UI2Build.ReferenceResolution
                : UnityEngine.Vector2.zero;
        }

        public static UnityEngine.RectTransform WrapperDe(UI2MenuBase ecran)
        {
            if (ecran == null) return null;
            // Falls back to a direct child named "Wrapper" when the screen has no Wrapper
            // reference.
            return ecran.Wrapper != null ? ecran.Wrapper : ecran.transform.Find("Wrapper") as UnityEngine.RectTransform;
        }

        // null = non imposées.
        public void ImposerLesMarges(Vector4? marges)
        {
            margesImposees = marges.HasValue;
            margesDImposition = marges.HasValue ? marges.Value : Vector4.zero;
            dernierFacteur = -1f;
            Appliquer();
        }

        public static Vector4 Marges(Rect zoneSurePx, float largeurPx, float hauteurPx, float facteur, bool symetrique)
        {
            // A non-positive screen size or factor gives zero margins, so the division below never
            // divides by zero.
            if (largeurPx <= 0f || hauteurPx <= 0f || facteur <= 0f) return Vector4.zero;
            // Each inset is clamped to the screen, so a safe area reaching past the screen edges
            // never produces a negative margin.
            float g = Mathf.Clamp(zoneSurePx.xMin, 0f, largeurPx);
            float haut = Mathf.Clamp(zoneSurePx.yMin, 0f, hauteurPx);
            float d = Mathf.Clamp(largeurPx - zoneSurePx.xMax, 0f, largeurPx);
            float bas = Mathf.Clamp(hauteurPx - zoneSurePx.yMax, 0f, hauteurPx);
            // Only the horizontal insets are made symmetric. For example, xMin 30 and xMax 960 on
            // a 1000 px screen give 30 and 40, so both sides become 40; a factor of 2 then makes
            // each 20 canvas units.
            if (symetrique) d = g = Mathf.Max(g, d);
            return new Vector4(g, haut, d, bas) / facteur;
        }

        public static void Calculer(Vector2 parent, Vector2 demiSurbalayage, Vector4 marges, float echelle,
            out Vector2 racineMin, out Vector2 racineMax,
            out Vector2 wrapperMin, out Vector2 wrapperMax,
            out Vector2 fondMin, out Vector2 fondMax)
        {
            float facteur = echelle > 0f && echelle < 1f ? echelle : 1f;
            // For example, with parent (800,600) and factor 0.5, (1/0.5 - 1) * 0.5 is 0.5, so the
            // retrait is (400,300). The root then spans 1600x1200 and, scaled by 0.5, covers the
            // 800x600 parent again.
            Vector2 retrait = parent * ((1f / facteur - 1f) * 0.5f);
            racineMin = -retrait;
            racineMax = retrait;

            Vector2 utile = demiSurbalayage + new Vector2(marges.x, marges.y);
            Vector2 droit = demiSurbalayage + new Vector2(marges.z, marges.w);
            // Dans la racine élargie, UN pixel mesuré devient 1/facteur unité.
            wrapperMin = utile / facteur;
            // Negative because offsetMax pulls the right and top edges inward. A 40-unit margin at
            // factor 0.5 becomes 80 units inside the enlarged root.
            wrapperMax = -droit / facteur;
            // The background is inset by the overscan only, not by the safe-area margins, so it
            // still reaches under the cut-out areas.
            fondMin = demiSurbalayage / facteur;
            fondMax = -demiSurbalayage / facteur;
        }

        public static Canvas CanvasPorteur(Transform depart)
        {
            // Walks up from depart, skipping inactive objects, and returns the first Canvas that
            // sits with an enabled CanvasScaler; it returns null if none is found.
            for (Transform t = depart; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                var scaler = t.GetComponent<CanvasScaler>();
                var canvas = scaler != null ? t.GetComponent<Canvas>() : null;
                if (canvas != null && scaler.enabled) return canvas;
            }
            return null;
        }

        public static float FacteurDuCanvasPorteur(Transform depart)
        {
            Canvas canvas = CanvasPorteur(depart);
            return canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        }

        private float FacteurCourant()
        {
            Transform p = transform.parent;
            // The canvas is cached per parent, and the walk is redone only when the parent changes
            // or the cached canvas is gone.
            if (p != parentDuPorteur || porteur == null)
            {
                parentDuPorteur = p;
                porteur = CanvasPorteur(p);
            }
            return porteur != null && porteur.scaleFactor > 0f ? porteur.scaleFactor : 1f;
        }

        public void Appliquer()
        {
            RectTransform racine = transform as RectTransform;
            if (racine == null || wrapper == null) return;
            RectTransform pere = racine.parent as RectTransform;
            Vector2 parent = pere != null ? pere.rect.size : Vector2.zero;
            // The overscan is read only when surbalaye stretches over its whole parent, where
            // sizeDelta is the extra size beyond that parent.
            Vector2 demi = surbalaye != null && surbalaye.anchorMin == Vector2.zero
                && surbalaye.anchorMax == Vector2.one ? surbalaye.sizeDelta * 0.5f : Vector2.zero;

            Rect zone = UnityEngine.Device.Screen.safeArea;
            float facteur = FacteurCourant();
            Vector2 ecranPx = new Vector2(UnityEngine.Device.Screen.width, UnityEngine.Device.Screen.height);
            // Imposed margins are used as given, without the division by the canvas factor that
            // measured ones go through.
            Vector4 marges = margesImposees ? margesDImposition : Marges(zone, ecranPx.x, ecranPx.y, facteur, true);
            float eq = EchelleDansLaZoneUtile(echelle, cadreDeConception, parent, demi, marges);
            Vector2 racMin, racMax, wMin, wMax, fMin, fMax;
            Calculer(parent, demi, marges, eq, out racMin, out racMax, out wMin, out wMax, out fMin, out fMax);
            if (eq < 1f)
            {
                // Saved once per shrink episode, so later calls while shrunk keep the true
                // originals for the restore.
                if (!racineReduite && fondCadre != null)
                {
                    fondOffsetMinAvant = fondCadre.offsetMin;
                    fondOffsetMaxAvant = fondCadre.offsetMax;
                    fondReleve = true;
                }
                // Stretching to the parent with a centred pivot makes localScale shrink around the
                // centre. The enlarged offsets from Calculer then keep the scaled root covering
                // the parent.
                racine.anchorMin = Vector2.zero;
                racine.anchorMax = Vector2.one;
                racine.pivot = new Vector2(0.5f, 0.5f);
                racine.offsetMin = racMin;
                racine.offsetMax = racMax;
                racine.localScale = new Vector3(eq, eq, eq);
                if (fondCadre != null)
                {
                    fondCadre.offsetMin = fMin;
                    fondCadre.offsetMax = fMax;
                }
                racineReduite = true;
            }
            else if (racineReduite)
            {
                // Going back to scale 1 clears the offsets and the scale but keeps the stretched
                // anchors and centred pivot set while shrunk.
                racine.offsetMin = Vector2.zero;
                racine.offsetMax = Vector2.zero;
                racine.localScale = Vector3.one;
                if (fondCadre != null && fondReleve)
                {
                    fondCadre.offsetMin = fondOffsetMinAvant;
                    fondCadre.offsetMax = fondOffsetMaxAvant;
                }
                racineReduite = false;
            }

            // Applied in both cases; at scale 1 the factor is 1, so the wrapper offsets are just
            // overscan plus margins.
            wrapper.offsetMin = wMin;
            wrapper.offsetMax = wMax;

            // Logs on the first run, when the margins differ, or when the applied scale moves.
            bool changement = !margesDejaPosees || MargesPosees != marges || margesDejaPosees && !Mathf.Approximately(EchelleAppliquee, eq);
            margesDejaPosees = true;
            MargesPosees = marges;
            EchelleAppliquee = eq;
            derniereZone = zone;
            dernierEcran = ecranPx;
            dernierParent = parent;
            dernierFacteur = facteur;
            if (changement) Debug.Log(
                $"[BBBUI2] UI2_ZONE_SURE screen={name} marges={Format(marges)} echelle={eq.ToString("0.###", CultureInfo.InvariantCulture)}" +
                (Mathf.Approximately(eq, echelle) ? string.Empty : $" nominale={echelle.ToString("0.###", CultureInfo.InvariantCulture)} regle=cadre") +
                $" source={(margesImposees ? "imposee" : "appareil")}");
        }

        private bool AChange()
        {
            // Imposed margins turn off automatic re-application; only ImposerLesMarges or Poser
            // re-apply them.
            if (margesImposees) return false;
            RectTransform racine = transform as RectTransform;
            RectTransform pere = racine != null ? racine.parent as RectTransform : null;
            Vector2 parent = pere != null ? pere.rect.size : Vector2.zero;
            if (UnityEngine.Device.Screen.safeArea != derniereZone
                || UnityEngine.Device.Screen.width != (int)dernierEcran.x
                || UnityEngine.Device.Screen.height != (int)dernierEcran.y
                || !Mathf.Approximately(FacteurCourant(), dernierFacteur)) return true;
            // Parent size changes under 0.1 units (a squared length of 0.01) are ignored, so
            // layout jitter does not re-apply every frame.
            return (parent - dernierParent).sqrMagnitude > 0.01f;
        }

        private void OnEnable()
        {
            // Skips a component whose wrapper is not assigned yet, because Appliquer would return
            // without doing anything.
            if (wrapper != null && AChange()) Appliquer();
        }

        private void LateUpdate()
        {
            if (AChange()) Appliquer();
        }

        private static string Format(Vector4 v)
        {
            // Uses invariant culture and one decimal, so the log reads the same on every locale.
            return "(" + v.x.ToString("0.#", CultureInfo.InvariantCulture)
                + "," + v.y.ToString("0.#", CultureInfo.InvariantCulture)
                + "," + v.z.ToString("0.#", CultureInfo.InvariantCulture)
                + "," + v.w.ToString("0.#", CultureInfo.InvariantCulture) + ")";
        }
    }
}
