/*
 * Keeps a static list of enabled holders and, each frame through Publier, gives uncovered holders
 * their modal material, counts them, and only when exactly one remains projects its RectTransform
 * corners to camera pixels. That box is optionally refitted to the viewport (BANCSLICED), clamped
 * to the screen (RECTCLAMP) and inset, then published as shader globals along with the corner
 * radius and an active flag. Every failure path goes through Eteindre, which zeroes only the
 * active flag and records a reason. EtatAuDeclic reads that last outcome back as a diagnostic
 * line.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Pose, chaque frame, le rectangle écran du panneau modal UNIQUE devant la lentille. Un seul porteur non
    /// recouvert se publie ; plusieurs porteurs actifs signalent un conflit et éteignent le rectangle. Tant que la
    /// lentille est active, l'image du porteur reçoit son matériau modal ; sinon elle reprend son matériau
    /// d'authoring.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Image))]
    public sealed class UI2VerreRectEcran : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance; OnEnable adds without duplicates and OnDisable removes, but
        /// entries can still be destroyed objects, so every loop skips null.
        /// </summary>
        static readonly List<UI2VerreRectEcran> Actifs = new List<UI2VerreRectEcran>();
        /// <summary>
        /// Limits the conflict error to one log per episode; it is cleared whenever at most one
        /// holder is left, so a later conflict logs again.
        /// </summary>
        static bool conflitSignale;
        /// <summary>
        /// These fields record the last outcome of Publier and are only read by EtatAuDeclic; an
        /// empty reason while disarmed reads as never published.
        /// </summary>
        static bool dernierArme;
        static string derniereRaison = string.Empty;
        static Vector2 dernierMin, dernierMax;
        static string dernierPorteur = string.Empty;
        static Transform dernierPorteurTransform;
        /// <summary>
        /// One four-slot buffer reused by every BoiteEcran call, matching the four corners
        /// GetWorldCorners fills, so projection allocates nothing per frame.
        /// </summary>
        static readonly Vector3[] coinsTampon = new Vector3[4];

        RectTransform rect;
        [SerializeField] Material materiauModal;
        Material materiauDAuthoring;
        Image image;
        /// <summary>
        /// Makes the swap idempotent: the modal material is set once, and the authoring one is only
        /// restored if the swap actually happened.
        /// </summary>
        bool materiauModalPose;
        /// <summary>
        /// Expressed against a 1080-pixel reference height; Publier scales it by the camera height
        /// before use.
        /// </summary>
        [SerializeField] float insetPx;
        [SerializeField] float rayonPx;
        UI2Surface surfaceClaire;

        public static int NombreDActifs => Actifs.Count;

        /// <summary>
        /// Le porteur non recouvert quand il est seul, null sinon.
        /// </summary>
        public static UI2VerreRectEcran PorteurActif
        {
            // Null both when no holder is uncovered and when several are, since the out value is
            // then only the last one found.
            get { return CompterLesPorteursNonRecouverts(out var porteur) == 1 ? porteur : null; }
        }

        /// <summary>
        /// The out value ends as the last uncovered holder in list order; with [A covered, B, C]
        /// the count is 2 and porteur is C.
        /// </summary>
        static int CompterLesPorteursNonRecouverts(out UI2VerreRectEcran porteur)
        {
            porteur = null;
            int n = 0;
            for (int i = 0; i < Actifs.Count; i++)
            {
                var p = Actifs[i];
                if (p == null || UI2ScreenOrder.EstRecouvert(p.transform)) continue;
                porteur = p;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Matériau posé sur l'image tant que la lentille est active. Désarmé, l'image reprend son matériau
        /// d'authoring.
        /// </summary>
        public Material MateriauModal
        {
            get { return materiauModal; }
            set { materiauModal = value; }
        }

        /// <summary>
        /// Retrait du rectangle publié, en pixels d'une hauteur de référence de 1080.
        /// </summary>
        public float InsetPx
        {
            get { return insetPx; }
            set { insetPx = value; }
        }

        /// <summary>Rayon des coins publié aux shaders, en pixels.</summary>
        public float RayonPx
        {
            get { return rayonPx; }
            set { rayonPx = value; }
        }

        public string MateriauPorte
        {
            get
            {
                if (EstClair)
                    return "surface:" + surfaceClaire.preset;
                var img = image != null ? image : GetComponent<Image>();
                var m = img != null ? img.material : null;
                return m == null ? "aucun" : m.name;
            }
        }

        public bool EstClair
        {
            get
            {
                // Lazy lookup cached in surfaceClaire, so a missing UI2Surface is searched again
                // on every read.
                if (surfaceClaire == null)
                    surfaceClaire = GetComponent<UI2Surface>();
                return surfaceClaire != null;
            }
        }

        void OnEnable()
        {
            rect = transform as RectTransform;
            image = GetComponent<Image>();
            surfaceClaire = GetComponent<UI2Surface>();
            // Captures the authoring material only while the modal one is not on the image,
            // otherwise the modal material would be saved as the one to restore.
            if (image != null && !materiauModalPose)
                materiauDAuthoring = image.material;
            if (!Actifs.Contains(this)) Actifs.Add(this);
            // Matches the current lens state at once, so a holder enabled mid-session does not
            // wait for the next Publier.
            AppliquerLeMateriau(UI2Verre.EstActif);
        }

        void OnDisable()
        {
            AppliquerLeMateriau(false);
            Actifs.Remove(this);
            // Removing holders down to one or none ends the conflict episode.
            if (Actifs.Count <= 1) conflitSignale = false;
        }

        void AppliquerLeMateriau(bool actif)
        {
            if (image == null) image = GetComponent<Image>();
            if (image == null) return;
            // Holders carrying a UI2Surface are left alone in both directions.
            if (EstClair) return; // surface claire : matériaux pilotés ailleurs
            if (actif)
            {
                if (materiauModal == null || materiauModalPose) return;
                // Re-read at swap time, so any change to the image material made while disarmed is
                // what gets restored later.
                materiauDAuthoring = image.material;
                image.material = materiauModal;
                materiauModalPose = true;
                return;
            }
            if (!materiauModalPose) return;
            // When the saved material is the image's default, null is assigned instead, letting
            // the Image fall back to its default rather than pinning it.
            image.material = materiauDAuthoring == image.defaultMaterial ? null : materiauDAuthoring;
            materiauModalPose = false;
        }

        /// <summary>
        /// Pose ou retire le matériau modal de chaque porteur actif ; un porteur recouvert le retire.
        /// </summary>
        public static void AccorderLesMateriaux(bool actif)
        {
            // A covered holder receives false, so it drops the modal material even while the lens
            // is active.
            for (int i = 0; i < Actifs.Count; i++)
                if (Actifs[i] != null)
                    Actifs[i].AppliquerLeMateriau(actif && !UI2ScreenOrder.EstRecouvert(Actifs[i].transform));
        }

        /// <summary>
        /// Appelé chaque frame par la lentille. Retourne le nombre de porteurs non recouverts.
        /// </summary>
        public static int Publier(Camera camera)
        {
            // Materials are armed before any check, so uncovered holders keep the modal material
            // even when the rectangle is then switched off.
            AccorderLesMateriaux(true);

            int porteurs = CompterLesPorteursNonRecouverts(out var porteur);
            if (porteurs <= 1) conflitSignale = false;

            // Sans porteur unique ou sans caméra, le rectangle est éteint.
            if (porteurs != 1 || camera == null)
            {
                // Two covered holders give porteurs 0 with Actifs.Count 2, hence
                // "porteur-recouvert-par-le-sommet"; one holder with a null camera gives
                // "camera-nulle".
                string raison = porteurs == 0
                    ? (Actifs.Count == 0 ? "aucun-porteur-recense" : "porteur-recouvert-par-le-sommet")
                    : porteurs > 1
                    ? "plus-d-un-porteur-actif=" + porteurs
                    : "camera-nulle";
                Eteindre(porteurs, raison);
                if (porteurs > 1 && !conflitSignale)
                {
                    conflitSignale = true;
                    Debug.LogError("[BBBUI2] UI2_VERRE_RECT actifs=" + porteurs
                        + " detail=plus-d-un-panneau-de-la-classe-modale consequence=lentille-eteinte-sur-cette-classe");
                }
                return porteurs;
            }

            // The null test also catches a destroyed holder through Unity's overloaded equality;
            // rect is only set in OnEnable.
            if (porteur == null || porteur.rect == null)
            {
                Eteindre(porteurs, "porteur-detruit-ou-sans-rect");
                return porteurs;
            }

            // Refitting happens before measuring, so the published box reflects the resized
            // holder.
            RentrerDansLeViewport(porteur, camera);
            Vector2 min, max;
            if (!BoiteEcran(porteur.rect, camera, out min, out max))
            {
                Eteindre(porteurs, "boite-ecran-degeneree");
                return porteurs;
            }

            // At 0.5 or more the box is clipped to the camera pixels; on 1920x1080, min (-50,10)
            // and max (900,1200) become (0,10) and (900,1080).
            if (UI2Verre.Reglage("RECTCLAMP", 0f) >= 0.5f)
            {
                float w = Mathf.Max(camera.pixelWidth, 1);
                float h = Mathf.Max(camera.pixelHeight, 1);
                min = Vector2.Max(min, Vector2.zero);
                max = Vector2.Min(max, new Vector2(w, h));
                if (max.x - min.x <= 1f || max.y - min.y <= 1f)
                {
                    Eteindre(porteurs, "boite-rabattue-degeneree");
                    return porteurs;
                }
            }

            // With a 720-pixel camera and insetPx 12, the inset is 12 × 720/1080 = 8 px per side,
            // so a 100-pixel-wide box becomes 84.
            float hCam = Mathf.Max((float)camera.pixelHeight, 1f);
            float echelleEnCoordonneesDeReference = hCam / 1080f;
            float insetPos = Mathf.Max(porteur.insetPx, 0f) * echelleEnCoordonneesDeReference;
            if (insetPos > 0f)
            {
                Vector2 min2 = min + new Vector2(insetPos, insetPos);
                Vector2 max2 = max - new Vector2(insetPos, insetPos);
                // An inset that leaves 1 pixel or less on either axis switches the rectangle off
                // instead of publishing an inverted box.
                if (max2.x - min2.x <= 1f || max2.y - min2.y <= 1f)
                {
                    Eteindre(porteurs, "inset-superieur-a-la-demi-cote");
                    return porteurs;
                }
                min = min2;
                max = max2;
            }
            Shader.SetGlobalVector("_UI2VerreRectMin", min);
            Shader.SetGlobalVector("_UI2VerreRectMax", max);
            Shader.SetGlobalFloat("_UI2VerreRectActif", 1f);
            Shader.SetGlobalFloat("_UI2VerreRectRayonPx", Mathf.Max(porteur.rayonPx, 0f));
            // Recorded only after a successful publish, so EtatAuDeclic shows the box the shaders
            // actually received.
            dernierPorteurTransform = porteur.transform;
            dernierMin = min;
            dernierMax = max;
            dernierArme = true;
            derniereRaison = string.Empty;
            return porteurs;
        }

        /// <summary>
        /// Lists the material of every non-null holder, covered ones included, next to the
        /// uncovered count and the last publish result or reason.
        /// </summary>
        public static string EtatAuDeclic()
        {
            string materiaux = string.Empty;
            for (int i = 0; i < Actifs.Count; i++)
            {
                if (Actifs[i] == null) continue;
                materiaux += (materiaux.Length == 0 ? string.Empty : ",") + Actifs[i].MateriauPorte;
            }
            int porteurs = CompterLesPorteursNonRecouverts(out _);
            return "UI2_VERRE_RECT actifs=" + Actifs.Count + " nonRecouverts=" + porteurs
                + " materiaux=" + (materiaux.Length == 0 ? "aucun" : materiaux)
                + " arme=" + (dernierArme ? 1 : 0)
                + (dernierArme
                    ? " porteur=" + (dernierPorteurTransform != null ? Chemin(dernierPorteurTransform) : dernierPorteur)
                      + " min=" + dernierMin.x.ToString("F0") + "," + dernierMin.y.ToString("F0")
                      + " max=" + dernierMax.x.ToString("F0") + "," + dernierMax.y.ToString("F0")
                    : " raison=" + (derniereRaison.Length == 0 ? "jamais-publie" : derniereRaison));
        }

        /// <summary>
        /// Quand le réglage BANCSLICED est positif, redimensionne et recentre le porteur pour qu'il occupe la
        /// fenêtre de la caméra moins cette marge de chaque côté (au moins 16 px).
        /// </summary>
        static void RentrerDansLeViewport(UI2VerreRectEcran porteur, Camera camera)
        {
            // The BANCSLICED value is taken as a margin in camera pixels; zero or below leaves the
            // holder untouched.
            float marge = UI2Verre.Reglage("BANCSLICED", 0f);
            if (marge <= 0f) return;
            if (!BoiteEcran(porteur.rect, camera, out var min, out var max)) return;

            float w = Mathf.Max(camera.pixelWidth, 1);
            float h = Mathf.Max(camera.pixelHeight, 1);
            // On 1920x1080 with margin 40 the target is 1840x1000; with margin 1000 both sides
            // fall back to the 16-pixel floor.
            Vector2 cible = new Vector2(Mathf.Max(w - 2f * marge, 16f), Mathf.Max(h - 2f * marge, 16f));
            Vector2 observee = new Vector2(Mathf.Max(max.x - min.x, 1f), Mathf.Max(max.y - min.y, 1f));
            Rect localInitial = porteur.rect.rect;
            // Local units per screen pixel, from the current local size over its measured size;
            // with centered anchors and pivot, sizeDelta then equals the local size.
            Vector2 injectionVersLocal = new Vector2(
                localInitial.width / observee.x,
                localInitial.height / observee.y);

            porteur.rect.anchorMin = new Vector2(0.5f, 0.5f);
            porteur.rect.anchorMax = new Vector2(0.5f, 0.5f);
            porteur.rect.pivot = new Vector2(0.5f, 0.5f);
            porteur.rect.sizeDelta = new Vector2(cible.x * injectionVersLocal.x, cible.y * injectionVersLocal.y);

            // The holder is measured again after resizing, and anchoredPosition is shifted by the
            // pixel error times that same ratio; a center at (950,540) on 1920x1080 moves 10
            // pixels right.
            if (!BoiteEcran(porteur.rect, camera, out min, out max)) return;
            Vector2 centreCible = new Vector2(w * 0.5f, h * 0.5f);
            Vector2 centreObserve = (min + max) * 0.5f;
            Vector2 erreurLocale = centreCible - centreObserve;
            porteur.rect.anchoredPosition += new Vector2(
                erreurLocale.x * injectionVersLocal.x,
                erreurLocale.y * injectionVersLocal.y);
        }

        static void Eteindre(int actifs, string raison)
        {
            // Only the active flag is cleared; the min, max and radius globals keep their last
            // values.
            Shader.SetGlobalFloat("_UI2VerreRectActif", 0f);
            dernierArme = false;
            derniereRaison = raison;
        }

        static string Chemin(Transform t)
        {
            // Parents are prepended one by one, giving a root-first path such as
            // Canvas/Panel/Holder.
            var s = new StringBuilder(t.name);
            for (Transform p = t.parent; p != null; p = p.parent)
                s.Insert(0, '/').Insert(0, p.name);
            return s.ToString();
        }

        /// <summary>
        /// Boîte écran du rect monde, en pixels caméra. Les quatre coins projetés bornent toute la carte, débordement
        /// hors écran inclus. Retourne false sur une image dégénérée.
        /// </summary>
        public static bool BoiteEcran(RectTransform cible, Camera camera, out Vector2 minPx, out Vector2 maxPx)
        {
            minPx = Vector2.zero;
            maxPx = Vector2.zero;
            if (cible == null || camera == null) return false;
            var coins = coinsTampon;
            // Viewport coordinates are scaled to pixels without clamping, so corners off screen
            // extend the box beyond 0..w or 0..h.
            cible.GetWorldCorners(coins);
            float w = Mathf.Max(camera.pixelWidth, 1);
            float h = Mathf.Max(camera.pixelHeight, 1);
            for (int i = 0; i < coins.Length; i++)
            {
                Vector3 v = camera.WorldToViewportPoint(coins[i]);
                Vector2 p = new Vector2(v.x * w, v.y * h);
                if (i == 0) { minPx = p; maxPx = p; }
                else { minPx = Vector2.Min(minPx, p); maxPx = Vector2.Max(maxPx, p); }
            }
            // The box must exceed 1 pixel on both axes; an edge-on or collapsed rect returns
            // false.
            return maxPx.x - minPx.x > 1f && maxPx.y - minPx.y > 1f;
        }

        /// <summary>Nettoyage pour les tests EditMode : rend leur matériau d'authoring aux porteurs et les oublie.</summary>
        public static void ReinitialiserPourTests()
        {
            // Materials are restored before the list is cleared, since afterwards no holder could
            // be reached.
            AccorderLesMateriaux(false);
            Actifs.Clear();
            conflitSignale = false;
            dernierArme = false;
            derniereRaison = string.Empty;
        }
    }
}
