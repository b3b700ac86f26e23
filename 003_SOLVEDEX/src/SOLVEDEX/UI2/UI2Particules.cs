/*
 * Sprays star, sparkle and confetti images out of a UI anchor as a celebration burst, reusing
 * pooled objects. Celebrer checks play mode and motion settings, lazily loads a single persistent
 * instance, and starts Emettre. Emettre waits the delay, moves the overlay onto the anchor's menu
 * or canvas, and schedules births across a short window. Naitre fills a pooled particle obtained
 * from Libre, and Update moves, spins, scales and fades live ones. Update switches the object off
 * once nothing is alive and no burst is still waiting in its delay, which enAttente tracks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2Particules : MonoBehaviour
    {
        public const string Tag = "UI2_PARTICULES";

        public const string ResourcePath = "UI2/Prefabs/UI2Particules";

        /// <summary>
        /// Both the pool size limit and the per-burst maximum; Celebrer clamps requests to 1..96.
        /// </summary>
        public const int Plafond = 96;

        /// <summary>
        /// Used whenever the caller passes no palette or an empty one.
        /// </summary>
        [Tooltip("Les teintes tirees au sort (jetons).")]
        public Color[] teintes = new Color[]
        {
            UI2Clair.Primaire,
            UI2Clair.PrimaireClair,
            UI2Clair.Ciel,
            UI2Clair.Premium,
            UI2Clair.Surface,
        };

        [Tooltip("Gabarit ETOILE (glyphe EtoileQuatre), inactif.")]
        public Image etoile;

        [Tooltip("Gabarit ECLAT (glyphe Sparkle), inactif.")]
        public Image eclat;

        [Tooltip("Gabarit CONFETTI (rectangle), inactif.")]
        public Image confetti;

        /// <summary>
        /// Particles are recycled, never destroyed; the list only grows, up to Plafond.
        /// </summary>
        private readonly List<Particule> pool = new List<Particule>(Plafond);

        private int vivantes;

        /// <summary>
        /// Raised when an Emettre starts and lowered once its delay ends; while it is positive,
        /// Update keeps the object active even with no live particles.
        /// </summary>
        private int enAttente;

        private static UI2Particules instance;

        /// <summary>
        /// A positive value replaces unscaled frame time for both birth scheduling and motion,
        /// making steps deterministic.
        /// </summary>
        [System.NonSerialized]
        public float pasDeTempsFixe;

        /// <summary>
        /// Counts every birth since the instance was created; it is never reset.
        /// </summary>
        public int Emises { get; private set; }

        public int Vivantes => vivantes;

        public static void Celebrer(RectTransform ancre, float delai = 0f, int quantite = 28)
        {
            Celebrer(ancre, delai, quantite, null);
        }

        public static void Celebrer(RectTransform ancre, UI2Rarete.Reglage rarete, float delai = 0f)
        {
            Celebrer(ancre, delai, rarete.particules, rarete.palette);
        }

        /// <summary>
        /// Returns without effect for a null anchor, outside play mode, with motion disabled, or
        /// when the scaled 1.1 s duration is zero. An inactive instance still parented to a hidden
        /// menu is moved back to the root and re-marked DontDestroyOnLoad. The object must be
        /// active before StartCoroutine can run.
        /// </summary>
        public static void Celebrer(RectTransform ancre, float delai, int quantite, Color[] palette)
        {
            if (ancre == null || !Application.isPlaying)
            {
                return;
            }
            if (UI2Motion.RegimeClair == UI2Motion.Regime.Desactive
                || UI2Motion.DureeClaire(1.1f) <= 0f)
            {
                return;
            }

            UI2Particules comedien = Instance();
            if (comedien == null)
            {
                return;
            }
            if (!comedien.gameObject.activeInHierarchy && comedien.transform.parent != null)
            {
                comedien.transform.SetParent(null, false);
                Object.DontDestroyOnLoad(comedien.gameObject);
            }
            comedien.gameObject.SetActive(true);
            comedien.StartCoroutine(comedien.Emettre(ancre, delai,
                Mathf.Clamp(quantite, 1, Plafond), palette));
        }

        /// <summary>
        /// Sprite d'eclat de l'instance de celebration (a defaut, celui de
        /// l'etoile). Null hors lecture ou sans gabarit.
        /// </summary>
        public static Sprite SpriteDEclat()
        {
            UI2Particules comedien = Application.isPlaying ? Instance() : null;
            if (comedien != null && comedien.eclat != null)
            {
                return comedien.eclat.sprite;
            }
            if (comedien != null && comedien.etoile != null)
            {
                return comedien.etoile.sprite;
            }
            return null;
        }

        /// <summary>
        /// Loads the prefab once and starts it inactive. A missing prefab or component leaves the
        /// static null, so the next call tries again.
        /// </summary>
        private static UI2Particules Instance()
        {
            if (instance != null)
            {
                return instance;
            }
            GameObject gabarit = Resources.Load<GameObject>(ResourcePath);
            if (gabarit == null)
            {
                Debug.LogWarning("[BBBUI2] " + Tag
                    + " prefab-absent chemin=" + ResourcePath
                    + " consequence=aucune-fete");
                return null;
            }
            GameObject objet = Object.Instantiate(gabarit);
            objet.name = "UI2Particules";
            instance = objet.GetComponent<UI2Particules>();
            if (instance == null)
            {
                Object.Destroy(objet);
                return null;
            }
            Object.DontDestroyOnLoad(objet);
            objet.SetActive(false);
            return instance;
        }

        private IEnumerator Emettre(RectTransform ancre, float delai, int quantite, Color[] palette)
        {
            enAttente++;
            if (delai > 0f)
            {
                yield return new WaitForSecondsRealtime(delai);
            }
            enAttente = Mathf.Max(0, enAttente - 1);
            // An anchor destroyed or hidden during the delay cancels the whole burst.
            if (ancre == null || !ancre.gameObject.activeInHierarchy)
            {
                yield break;
            }

            // Prefers the enclosing menu as parent and falls back to the canvas; with neither,
            // nothing is emitted.
            UI2MenuBase menu = ancre.GetComponentInParent<UI2MenuBase>();
            Canvas canvas = menu == null ? ancre.GetComponentInParent<Canvas>() : null;
            RectTransform parent = menu != null
                ? (RectTransform)menu.transform
                : (canvas != null ? canvas.transform as RectTransform : null);
            if (parent == null)
            {
                yield break;
            }
            RectTransform soi = (RectTransform)transform;
            gameObject.SetActive(true);
            // Only on a parent change: stretches the overlay over the parent and copies its layer
            // so the same camera renders the particles.
            if (soi.parent != parent)
            {
                soi.SetParent(parent, false);
                soi.anchorMin = Vector2.zero;
                soi.anchorMax = Vector2.one;
                soi.offsetMin = Vector2.zero;
                soi.offsetMax = Vector2.zero;
                soi.localScale = Vector3.one;
                UI2Build.SetLayerRecursively(gameObject, parent.gameObject.layer);
            }
            // Drawn above the parent's other children.
            soi.SetAsLastSibling();

            // Converts the anchor's center into overlay space; demi, half the anchor size, bounds
            // the spawn spread.
            Vector3 centreMonde = ancre.TransformPoint(ancre.rect.center);
            Vector2 centre = soi.InverseTransformPoint(centreMonde);
            Vector2 demi = ancre.rect.size * 0.5f;
            bool complet = UI2Motion.RegimeClair == UI2Motion.Regime.Complet;
            float fenetre = UI2Motion.DureeClaire(0.35f);
            // Births are spread evenly over the window. For example, 28 particles over 0.35 s
            // gives one every 0.35 / 27 ≈ 0.013 s. Particle n is born once the clock reaches n ×
            // pas, so a slow frame can release several at once, and a single particle is born
            // immediately.
            float pas = quantite > 1 ? fenetre / (quantite - 1) : 0f;
            float horloge = 0f;
            int emis = 0;
            while (emis < quantite)
            {
                while (emis < quantite && emis * pas <= horloge)
                {
                    Naitre(centre, demi, complet, palette);
                    emis++;
                }
                yield return null;
                horloge += PasDeTemps();
            }
        }

        private void Naitre(Vector2 centre, Vector2 demi, bool complet, Color[] palette)
        {
            Particule particule = Libre();
            // When the pool is full, the particle is simply dropped.
            if (particule == null)
            {
                return;
            }

            // Picks a template at random; a missing one falls back to the star, then the confetti,
            // and with none the birth is skipped.
            int jet = Random.Range(0, 3);
            Image gabarit = jet == 0 ? etoile : (jet == 1 ? eclat : confetti);
            if (gabarit == null)
            {
                gabarit = etoile != null ? etoile : confetti;
            }
            if (gabarit == null)
            {
                return;
            }

            particule.image.sprite = gabarit.sprite;
            particule.image.preserveAspect = gabarit.preserveAspect;
            Color[] teintes = palette != null && palette.Length > 0 ? palette : this.teintes;
            particule.image.color = teintes != null && teintes.Length > 0
                ? teintes[Random.Range(0, teintes.Length)] : UI2Clair.Primaire;
            Vector2 dimension = gabarit.rectTransform.sizeDelta;
            particule.taille = Random.Range(0.7f, 1.2f);
            particule.rect.sizeDelta = dimension;
            // The offset spans half the anchor's width and 30% of its height around its center.
            particule.rect.anchoredPosition = centre + new Vector2(
                Random.Range(-demi.x, demi.x) * 0.5f,
                Random.Range(-demi.y, demi.y) * 0.3f);
            // Angles between 20° and 160° aim upward at 396 to 828 units/s. Outside the full
            // motion regime, particles neither move nor spin; they only scale and fade.
            float angle = Random.Range(20f, 160f) * Mathf.Deg2Rad;
            float vitesse = 720f * Random.Range(0.55f, 1.15f);
            particule.vitesse = complet
                ? new Vector2(Mathf.Cos(angle) * vitesse, Mathf.Sin(angle) * vitesse)
                : Vector2.zero;
            particule.rotation = complet ? Random.Range(-360f, 360f) : 0f;
            particule.rect.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            // Starts invisible at zero scale so Update grows it from nothing.
            particule.rect.localScale = Vector3.zero;
            particule.age = 0f;
            // Lifetime is 75% to 100% of the scaled 1.1 s.
            particule.vie = UI2Motion.DureeClaire(1.1f) * Random.Range(0.75f, 1f);
            particule.vivante = true;
            particule.rect.gameObject.SetActive(true);
            vivantes++;
            Emises++;
        }

        /// <summary>
        /// Reuses the first dead entry, otherwise creates one while under the cap. New images
        /// ignore raycasts and share the star template's material.
        /// </summary>
        private Particule Libre()
        {
            for (int i = 0; i < pool.Count; i++)
            {
                if (!pool[i].vivante)
                {
                    return pool[i];
                }
            }
            if (pool.Count >= Plafond)
            {
                return null;
            }

            GameObject objet = new GameObject("Particule", typeof(RectTransform), typeof(Image));
            objet.layer = gameObject.layer;
            RectTransform rect = (RectTransform)objet.transform;
            rect.SetParent(transform, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            Image image = objet.GetComponent<Image>();
            image.raycastTarget = false;
            image.material = etoile != null ? etoile.material : null;
            Particule particule = new Particule { rect = rect, image = image };
            objet.SetActive(false);
            pool.Add(particule);
            return particule;
        }

        private float PasDeTemps()
        {
            return pasDeTempsFixe > 0f ? pasDeTempsFixe : Time.unscaledDeltaTime;
        }

        /// <summary>
        /// Each step, gravity of 1500 units/s² is removed from vertical speed before moving.
        /// Particles whose rect was destroyed are retired too. The live count is rebuilt from
        /// scratch every frame.
        /// </summary>
        private void Update()
        {
            float pas = PasDeTemps();
            const float gravite = 1500f;
            int vivantes = 0;
            for (int i = 0; i < pool.Count; i++)
            {
                Particule particule = pool[i];
                if (!particule.vivante)
                {
                    continue;
                }
                particule.age += pas;
                if (particule.age >= particule.vie || particule.rect == null)
                {
                    particule.vivante = false;
                    if (particule.rect != null)
                    {
                        particule.rect.gameObject.SetActive(false);
                    }
                    continue;
                }
                vivantes++;
                float avance = particule.age / particule.vie;
                particule.vitesse.y -= gravite * pas;
                particule.rect.anchoredPosition += particule.vitesse * pas;
                particule.rect.localRotation *= Quaternion.Euler(0f, 0f, particule.rotation * pas);
                // Echelle elastique qui depasse 1 a l'epanouissement,
                // puis estompe des 0,66 d'age.
                float naissance = Mathf.Clamp01(avance * 10f);
                // Equals 0 at naissance 0, about 1.03 at 0.8 and exactly 1 from 0.1 of life
                // onward.
                float depassement = 1f + 2.15f * Mathf.Pow(naissance - 1f, 3f)
                    + 1.15f * Mathf.Pow(naissance - 1f, 2f);
                // At 83% of life, opacity is 1 − 0.17 / 0.34 = 0.5, and the size factor is
                // Lerp(0.6, 1, 0.5) = 0.8.
                float opacite = avance < 0.66f ? 1f : 1f - (avance - 0.66f) / 0.34f;
                float echelle = particule.taille * depassement * Mathf.Lerp(0.6f, 1f, opacite);
                particule.rect.localScale = new Vector3(echelle, echelle, 1f);
                Color teinte = particule.image.color;
                teinte.a = opacite;
                particule.image.color = teinte;
            }
            this.vivantes = vivantes;
            // Deactivating stops Update; the next Celebrer switches the object back on.
            if (vivantes == 0 && enAttente <= 0)
            {
                gameObject.SetActive(false);
            }
        }

        public static string DecrireEtat()
        {
            if (instance == null)
            {
                return "particules=absentes";
            }
            return "particules vivantes=" + instance.vivantes + " emises=" + instance.Emises
                + " attente=" + instance.enAttente
                + " actif=" + (instance.gameObject.activeSelf ? 1 : 0)
                + " pool=" + instance.pool.Count;
        }

        /// <summary>
        /// Destroy takes effect later, but the static is cleared at once so the next Instance loads
        /// a fresh copy.
        /// </summary>
        public static void ReinitialiserPourTests()
        {
            if (instance != null)
            {
                Object.Destroy(instance.gameObject);
            }
            instance = null;
        }

        /// <summary>
        /// A class rather than a struct, so the entries that Update reads from the list are changed
        /// in place.
        /// </summary>
        private sealed class Particule
        {
            public RectTransform rect;

            public Image image;

            public Vector2 vitesse;

            public float rotation;

            public float age;

            public float vie;

            public float taille;

            public bool vivante;
        }
    }
}
