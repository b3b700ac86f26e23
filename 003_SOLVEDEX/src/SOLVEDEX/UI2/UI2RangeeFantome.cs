using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/* SKELETON TREE */
// SOLVEDEX.UI2 (Assets/Scripts/SOLVEDEX2/UI2/UI2RangeeFantome.cs)
//    UI2RangeeFantome : MonoBehaviour  [rangées vides qui pulsent avant leurs vraies cartes]

namespace SOLVEDEX.UI2
{
    /* CLASS API
        class UI2RangeeFantome : MonoBehaviour
            PUBLIC CONSTANTS
                Tag
                DureeDuFondu
                AlphaBas
                AlphaHaut
                DureeDeLaPulsation
            PUBLIC STATIC PROPERTIES
                SeuilSecondes
            PUBLIC STRUCTS
                Silhouette             (static factory De(float hauteur, float vignette, float ligneHaute, float ligneBasse))
            PUBLIC STATIC METHODS
                Installer(RectTransform conteneurDesVraiesRangees, Silhouette silhouette, int nombre)  -> UI2RangeeFantome
            PUBLIC INSTANCE PROPERTIES
                Visible                (get)
                Nombre                 (get)
                EnSursis               (get)
            PUBLIC METHODS
                PoserLeContenu(CanvasGroup groupeDuContenu)
                DeclarerLeChargement(bool enChargement)
                Rafraichir(float maintenant)
    */
    public sealed class UI2RangeeFantome : MonoBehaviour
    {
        /// <summary>
        /// Marker name for the placeholder; nothing in this file compares against it.
        /// </summary>
        public const string Tag = "UI2_RANGEE_FANTOME";
        public const float DureeDuFondu = 0.18f;
        public const float AlphaBas = 0.55f;
        /// <summary>
        /// The pulse starts at AlphaHaut and yoyos down to AlphaBas, so visible placeholders swing
        /// between 1 and 0.55 opacity.
        /// </summary>
        public const float AlphaHaut = 1f;
        public const float DureeDeLaPulsation = 1.6f;

        // <summary>
        // La dimension d'une ligne, dans ses proportions a lui : la page
        // les passe, ce fichier ne lit aucun espace du Theme.
        // </summary>
        public struct Silhouette
        {
            public float Hauteur;
            public float Ecart;
            public float Vignette;
            public float LigneHaute;
            public float LigneBasse;

            /// <summary>
            /// The gap between plates is always 8, whatever the caller passes; every plate moves y
            /// down by hauteur + 8.
            /// </summary>
            public static Silhouette De(float hauteur, float vignette, float ligneHaute, float ligneBasse)
            {
                return new Silhouette
                {
                    Hauteur = hauteur,
                    Ecart = 8f,
                    Vignette = vignette,
                    LigneHaute = ligneHaute,
                    LigneBasse = ligneBasse,
                };
            }
        }

        /// <summary>
        /// Static and writable: changing it moves the delay for every placeholder at once. With
        /// 0.3, a load shorter than 0.3 real seconds never shows placeholders.
        /// </summary>
        public static float SeuilSecondes = 0.3f;

        public bool Visible { get; private set; }
        public int Nombre { get; private set; }

        // <summary>
        // Vrai des l'appel, tant que le seuil n'a pas encore rendu la
        // rangee Visible.
        // </summary>
        public bool EnSursis
        {
            // demande is set on the first loading call and Visible only once the threshold passes,
            // so this is true during that first window.
            get { return demande && !Visible; }
        }

        private bool demande;
        private float demandeDepuis;
        private CanvasGroup groupe;
        private Tweener pulsation;

        private CanvasGroup contenu;
        private Tweener fondu;

        private UI2HoteDEcran hoteDEcran;

        /// <summary>
        /// Returns null for a null container or a count of zero or less. If the container's parent
        /// already holds a placeholder, that one is returned and silhouette and nombre are ignored.
        /// </summary>
        public static UI2RangeeFantome Installer(RectTransform conteneurDesVraiesRangees, Silhouette silhouette, int nombre)
        {
            if (conteneurDesVraiesRangees == null || nombre <= 0)
            {
                return null;
            }
            // The placeholder goes beside the container, never inside it, so it stays outside the
            // real rows' layout.
            var vue = conteneurDesVraiesRangees.parent;
            if (vue == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_RANGEE_FANTOME etat=sans-parent conteneur=" + conteneurDesVraiesRangees.name + " consequence=aucun-fantome (on ne se met JAMAIS dans le contenu)");
                return null;
            }
            // Une seule par vue : celle qui existe deja est rendue.
            for (int i = 0; i < vue.childCount; i++)
            {
                var existante = vue.GetChild(i).GetComponent<UI2RangeeFantome>();
                if (existante != null)
                {
                    return existante;
                }
            }

            var racine = new GameObject("RangeesFantomes", typeof(RectTransform));
            var rectRacine = (RectTransform)racine.transform;
            rectRacine.SetParent(vue, false);
            racine.layer = vue.gameObject.layer;
            // Exactement la boite du conteneur : ancres, pivot, position et
            // dimensions lus tels quels, et mise a sa place, juste avant lui,
            // pour dessiner au-dessous.
            rectRacine.anchorMin = conteneurDesVraiesRangees.anchorMin;
            rectRacine.anchorMax = conteneurDesVraiesRangees.anchorMax;
            rectRacine.pivot = conteneurDesVraiesRangees.pivot;
            rectRacine.anchoredPosition = conteneurDesVraiesRangees.anchoredPosition;
            rectRacine.sizeDelta = conteneurDesVraiesRangees.sizeDelta;
            // Taking the container's sibling index pushes the container up by one, so the
            // placeholder draws first and sits underneath.
            rectRacine.SetSiblingIndex(conteneurDesVraiesRangees.GetSiblingIndex());

            var groupe = racine.AddComponent<CanvasGroup>();
            groupe.interactable = false;
            // Placeholders never take input, so taps still reach whatever is under them.
            groupe.blocksRaycasts = false;
            var fantome = racine.AddComponent<UI2RangeeFantome>();
            fantome.groupe = groupe;
            fantome.Nombre = nombre;

            float y = 0f;
            for (int i = 0; i < nombre; i++)
            {
                fantome.CuireUnePlaque(rectRacine, silhouette, ref y);
            }
            // The placeholder is created hidden; only Montrer(true) makes it opaque.
            groupe.alpha = 0f;
            return fantome;
        }

        // <summary>
        // Le groupe des vraies plaques, pour le fondu a la fin du chargement.
        // </summary>
        public void PoserLeContenu(CanvasGroup groupeDuContenu)
        {
            contenu = groupeDuContenu;
        }

        /// <summary>
        /// true starts or keeps the wait going; false hides the placeholder and fades the real
        /// content in. A false with no pending request and nothing shown does nothing, so the
        /// content never fades twice.
        /// </summary>
        public void DeclarerLeChargement(bool enChargement)
        {
            if (enChargement)
            {
                // On ne repart pas a zero quand l'etat change : l'intention
                // date du premier appel, pas du dixieme.
                if (!demande)
                {
                    demande = true;
                    demandeDepuis = Horloge();
                }
                Rafraichir(Horloge());
                return;
            }

            if (!demande && !Visible)
            {
                return;
            }
            // Clear the request first so a Rafraichir from Update cannot show the placeholder
            // again right after it is hidden.
            demande = false;
            Montrer(false);
            FondreLeContenu();
        }

        /// <summary>
        /// maintenant must be on the same clock as Horloge (real time). Shows the placeholder once
        /// the wait reaches SeuilSecondes; it never hides it.
        /// </summary>
        public void Rafraichir(float maintenant)
        {
            if (!demande)
            {
                return;
            }
            if (maintenant - demandeDepuis >= SeuilSecondes)
            {
                Montrer(true);
            }
        }

        private void Update()
        {
            // Ecran cache : la pulsation se met en pause et le seuil n'est
            // pas verifie.
            bool frozen = hoteDEcran.EstCache(this);
            // Only switch when the state differs: playing while frozen, or paused while not
            // frozen.
            if (pulsation != null && pulsation.IsActive() && pulsation.IsPlaying() == frozen)
            {
                if (frozen) pulsation.Pause(); else pulsation.Play();
            }
            if (frozen)
            {
                return;
            }
            Rafraichir(Horloge());
        }

        private static float Horloge()
        {
            // Temps reel : le seuil ignore Time.timeScale.
            return Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Setting the same state again does nothing, so the pulse is not restarted on every frame.
        /// </summary>
        private void Montrer(bool visible)
        {
            if (Visible == visible)
            {
                return;
            }
            Visible = visible;
            if (!visible)
            {
                // Repartir de zero a chaque apparition, sans pulsation qui
                // reste figee en plein battement derriere le flag Visible.
                ArreterLaPulsation();
                if (groupe != null) groupe.alpha = 0f;
                return;
            }
            LancerLaPulsation();
        }

        /// <summary>
        /// Kills any earlier pulse first so two tweens never fight over the alpha.
        /// </summary>
        private void LancerLaPulsation()
        {
            ArreterLaPulsation();
            if (groupe == null)
            {
                return;
            }
            groupe.alpha = AlphaHaut;
            // Outside play mode, or with motion turned off, the placeholder stays fully opaque and
            // still.
            if (!Application.isPlaying || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                return;
            }
            // Aller-retour sans fin, jusqu'a ArreterLaPulsation.
            pulsation = groupe
                .DOFade(AlphaBas, DureeDeLaPulsation)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(true);
        }

        private void ArreterLaPulsation()
        {
            if (pulsation == null)
            {
                return;
            }
            pulsation.Kill();
            pulsation = null;
        }

        /// <summary>
        /// With no content group set, only the old fade is stopped. Without animation the content
        /// is simply set to alpha 1.
        /// </summary>
        private void FondreLeContenu()
        {
            if (fondu != null)
            {
                fondu.Kill();
                fondu = null;
            }
            if (contenu == null)
            {
                return;
            }
            contenu.alpha = 1f;
            if (!Application.isPlaying || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                return;
            }
            // Start from 0 so the content appears through a DureeDuFondu fade instead of popping
            // in.
            contenu.alpha = 0f;
            fondu = contenu
                .DOFade(1f, DureeDuFondu)
                .SetEase(Ease.OutQuad)
                .SetUpdate(true);
        }

        private void OnDisable()
        {
            // On ne compte sur aucun lien pour eteindre la pulsation.
            ArreterLaPulsation();
        }

        /// <summary>
        /// Both tweens are killed here, so none keeps targeting a destroyed CanvasGroup.
        /// </summary>
        private void OnDestroy()
        {
            ArreterLaPulsation();
            if (fondu != null)
            {
                fondu.Kill();
                fondu = null;
            }
        }

        /// <summary>
        /// Builds one plate at height y with an optional square thumbnail and two bars. Example:
        /// with Hauteur 80 and Ecart 8, y goes 0, -88, -176.
        /// </summary>
        private void CuireUnePlaque(RectTransform parent, Silhouette silhouette, ref float y)
        {
            // Les teintes viennent de la palette courante.
            Color plaque = UI2Palette.Current.nightRaised;
            Color creme = UI2Palette.Current.goldHairline;

            var racine = Boite("PlaqueFantome", parent, new Vector2(0f, y), new Vector2(0f, silhouette.Hauteur), plaque, true);
            // Inner margin on the left, and again after the thumbnail.
            float padding = 14f;
            float debut = padding;

            if (silhouette.Vignette > 0f)
            {
                var vignette = Boite("VignetteFantome", racine, new Vector2(debut, 0f), new Vector2(silhouette.Vignette, silhouette.Vignette), creme, false);
                vignette.anchorMin = new Vector2(0f, 0.5f);
                vignette.anchorMax = new Vector2(0f, 0.5f);
                vignette.pivot = new Vector2(0f, 0.5f);
                debut += silhouette.Vignette + padding;
            }

            float gauche = debut;
            // Reuses the 0.18 fade constant as a height ratio: with Hauteur 80 the bars sit 14.4
            // above and below the middle.
            float haut = silhouette.Hauteur * DureeDuFondu;
            float epaisseur = 10f;
            Ligne(racine, gauche, silhouette.LigneHaute, epaisseur, haut, creme);
            Ligne(racine, gauche, silhouette.LigneBasse, epaisseur, -haut, creme);

            y -= silhouette.Hauteur + silhouette.Ecart;
        }

        /// <summary>
        /// fraction is the bar's share of the plate width, clamped to 0..1; zero or less draws
        /// nothing.
        /// </summary>
        private static void Ligne(RectTransform plaque, float gauche, float fraction, float hauteur, float decalageY, Color teinte)
        {
            if (fraction <= 0f)
            {
                return;
            }
            var trait = Boite("LigneFantome", plaque, new Vector2(gauche, decalageY), new Vector2(0f, hauteur), teinte, true);
            trait.anchorMin = new Vector2(0f, 0.5f);
            trait.anchorMax = new Vector2(Mathf.Clamp01(fraction), 0.5f);
            trait.pivot = new Vector2(0f, 0.5f);
            // The offsets set last replace the position set by Boite, so the bar starts at gauche
            // and is hauteur thick, centred on decalageY.
            trait.offsetMin = new Vector2(gauche, decalageY - hauteur * 0.5f);
            trait.offsetMax = new Vector2(0f, decalageY + hauteur * 0.5f);
        }

        /// <summary>
        /// etire gives a full-width, top-anchored strip of height taille.y; otherwise taille is
        /// used as given. The tint's alpha is always forced to 1.
        /// </summary>
        private static RectTransform Boite(string nom, Transform parent, Vector2 position, Vector2 taille, Color teinte, bool etire)
        {
            var go = new GameObject(nom, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            if (etire)
            {
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
                // Les offsets a zero font la largeur du parent.
                rect.offsetMin = new Vector2(0f, 0f);
                rect.offsetMax = new Vector2(0f, 0f);
                rect.anchoredPosition = position;
                rect.sizeDelta = new Vector2(0f, taille.y);
            }
            else
            {
                rect.anchoredPosition = position;
                rect.sizeDelta = taille;
            }
            Graphic graphique = go.AddComponent<Image>();
            graphique.color = new Color(teinte.r, teinte.g, teinte.b, 1f);
            graphique.raycastTarget = false;
            return rect;
        }
    }
}
