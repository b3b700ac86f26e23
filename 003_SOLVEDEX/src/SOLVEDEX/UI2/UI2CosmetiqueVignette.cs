using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// Carte d'un article cosmétique dans la grille du magasin ou de la collection.
    ///
    /// La carte pose le visuel de l'article (miniature, repli hors-scène ou silhouette),
    /// le modèle 3D du chapeau sur le stage, le cadenas, le sceau d'équipement et les
    /// étoiles de rareté. Le bouton reste dessiné et câblé par la vue.
    ///
    /// Marqueur de sélection : la case passe en fondu du groupe de repos au groupe de
    /// sélection (et au halo) quand elle est choisie, focalisée ou survolée.
    public sealed class UI2CosmetiqueVignette : MonoBehaviour, UnityEngine.EventSystems.ISelectHandler,
        UnityEngine.EventSystems.IDeselectHandler, UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler, IUI2MarqueDeSelectionLocale
    {
        public UI2CosmeticStage stage;
        public Image miniature;
        /// Silhouette de secours, affichée quand l'article n'a ni visuel dédié
        /// ni rendu hors-scène.
        public GameObject silhouette;
        /// Texte « Preview unavailable », affiché dans le même cas que la silhouette.
        public TMPro.TextMeshProUGUI etatVignette;
        /// Halo de rareté sous la case, allumé dès qu'un article est montré.
        public UnityEngine.UI.Image lueur;
        /// Cadenas montré seulement quand le joueur ne possède pas l'article.
        public GameObject cadenas;
        /// Sceau réservé aux articles équipés.
        public GameObject sceauEquipe;
        /// Étoiles de rareté : seules les `rarete` premières entrées sont allumées.
        public Image[] etoiles;
        public UI2ButtonStyle bouton;
        public int index;

        /// Durée du fondu du marqueur au focus/désélection.
        public const float DureeDuFondu = 0.18f;
        /// Courbe du fondu du marqueur.
        public const DG.Tweening.Ease EaseDuFondu = DG.Tweening.Ease.OutCubic;

        /// Oui si cette case porte un marqueur de sélection.
        public bool MarqueDeSelectionActive => groupeCaseSelection != null;
        public UnityEngine.UI.Image cadre;
        public UnityEngine.UI.Image halo;
        /// Groupe de la case au repos.
        public CanvasGroup groupeCaseRepos;
        /// Groupe du marqueur de sélection.
        public CanvasGroup groupeCaseSelection;
        /// Halo derrière le marqueur, fondu en même temps que lui.
        public CanvasGroup groupeHalo;

        private bool possede;
        private DG.Tweening.Tweener fondu;
        private bool selectionAppliquee;
        private bool selectionRelevee;
        private bool choisi;
        private bool focalisee;
        private bool survolee;
        private string cle = string.Empty;

        private static readonly int IdCouleur = Shader.PropertyToID("_Color");

        /// Clé de l'article porté par cette case.
        public string Cle => cle;
        /// Oui si la case ne porte aucun article.
        public bool EstVide => string.IsNullOrEmpty(cle);
        /// Oui si le joueur possède l'article.
        public bool EstPossede => possede;

        /// Case sans article : tout retombe à zéro.
        public void Vider()
        {
            cle = string.Empty;
            possede = false;
            if (miniature != null)
            {
                UI2MiniScene.ViderSur(miniature);
                miniature.enabled = false;
            }
            Allumer(silhouette, false);
            if (etatVignette != null) etatVignette.gameObject.SetActive(false);
            if (stage != null) stage.Vider();
            Allumer(cadenas, false);
            Allumer(sceauEquipe, false);
            if (lueur != null) lueur.enabled = false;
            MontrerLesEtoiles(0);
            choisi = false;
            focalisee = false;
            // focalisee and choisi are reset first so the marker returns to rest immediately;
            // hover is kept, so a hovered empty card shows it again on its next refresh.
            PoserLaSelection(false, anime: false);
            if (bouton != null) bouton.SetUsable(false);
        }

        /// Montre l'article : miniature si elle existe, sinon rendu hors-scène,
        /// sinon silhouette et texte de repli ; pose le chapeau sur le stage.
        public void Montrer(UI2Stubs.Cosmetique objet, bool selectionne, bool equipe)
        {
            // A null key becomes an empty string, so EstVide stays true for an item without a key.
            cle = objet.cle ?? string.Empty;
            possede = objet.possede;
            if (miniature != null)
            {
                miniature.sprite = UI2CosmeticThumbnails.Charger(cle, objet.chapeau);
                // A clear colour with a missing sprite keeps the Image from drawing a white block.
                miniature.color = miniature.sprite != null ? Color.white : Color.clear;
                miniature.enabled = miniature.sprite != null;
                // The off-scene render is attempted even when a sprite was found; silhouette and
                // text show only when both sources fail.
                bool rendueHorsScene = UI2MiniScene.PoserSurLeRepli(miniature, cle, objet.chapeau);
                Allumer(silhouette, miniature.sprite == null && !rendueHorsScene);
                if (etatVignette != null)
                {
                    etatVignette.gameObject.SetActive(miniature.sprite == null && !rendueHorsScene);
                    etatVignette.text = UI2Strings.Resolve("ui2_cosmetique_vignette_absente", UI2Strings.CurrentLanguageCode(), "Preview unavailable");
                }
            }
            if (stage != null)
            {
                stage.Poser(objet.chapeau);
                // Passing null resets the hat's tint to white, so a colour from an earlier item
                // does not carry over.
                TeinterLeModele(stage.transform, null);
            }
            Allumer(cadenas, !possede);
            Allumer(sceauEquipe, equipe);
            if (lueur != null) lueur.enabled = true;
            MontrerLesEtoiles(objet.rarete);
            choisi = selectionne;
            // This goes through the same path as focus and hover, so an item shown while hovered
            // or focused keeps its marker.
            RafraichirLaCase(anime: true);
            if (bouton != null) bouton.SetUsable(true);
        }

        /// Pose la couleur `_Color` sur tous les rendus sous `racine` via un
        /// MaterialPropertyBlock ; null la remet en blanc. Retourne le nombre
        /// de rendus touchés.
        public static int TeinterLeModele(Transform racine, Color? couleur)
        {
            if (racine == null) return 0;
            int touches = 0;
            // One block is reused: GetPropertyBlock overwrites it with each renderer's own values,
            // so only _Color changes and other properties set per renderer remain.
            var bloc = new MaterialPropertyBlock();
            var rendus = new System.Collections.Generic.List<Renderer>();
            // Inactive children are included, so parts hidden now are already tinted when they
            // appear.
            racine.GetComponentsInChildren(true, rendus);
            for (int i = 0; i < rendus.Count; i++)
            {
                var rendu = rendus[i];
                if (rendu == null) continue;
                rendu.GetPropertyBlock(bloc);
                bloc.SetColor(IdCouleur, couleur ?? Color.white);
                rendu.SetPropertyBlock(bloc);
                touches += 1;
            }
            return touches;
        }

        /// Passe la case au marqueur (sélectionnée) ou au repos, en fondu si `anime`.
        /// Le premier appel, ou hors lecture, applique l'état immédiatement.
        public void PoserLaSelection(bool selectionne, bool anime)
        {
            // The first call always applies the state directly, even when it equals the requested
            // one, so the groups never keep their inspector alphas; later calls with an unchanged
            // state return early and leave a running fade alone.
            bool premier = !selectionRelevee;
            if (!premier && selectionAppliquee == selectionne) return;
            selectionRelevee = true;
            selectionAppliquee = selectionne;

            // Any fade still running is killed before a new target is set, otherwise two tweens
            // would write the same alphas and the older one could finish last.
            if (fondu != null)
            {
                DG.Tweening.TweenExtensions.Kill(fondu);
                fondu = null;
            }
            float cibleAlpha = selectionne ? 1f : 0f;
            // Outside play mode the tween is not created and the target alpha is written at once.
            if (premier || !anime || !Application.isPlaying)
            {
                AppliquerLaProgression(cibleAlpha);
                return;
            }
            // The fade starts from the marker's current alpha, so a reversal halfway through
            // resumes from there instead of jumping; with no marker group it starts from the
            // opposite end, e.g. 0 when the target is 1.
            float progression = groupeCaseSelection != null ? groupeCaseSelection.alpha : (1f - cibleAlpha);
            // The tween runs on unscaled time, so the marker still fades when the game's time
            // scale is 0, as in a paused menu.
            fondu = DG.Tweening.DOTween.To(() => progression,
                v => { progression = v; AppliquerLaProgression(v); }, cibleAlpha, DureeDuFondu)
                .SetEase(EaseDuFondu).SetUpdate(true);
        }

        /// alpha repos = 1 − t, alpha marqueur et halo = t.
        private void AppliquerLaProgression(float t)
        {
            // Rest and marker are complementary: at t = 0.25 the rest group shows at 0.75 and the
            // marker and halo at 0.25.
            if (groupeCaseRepos != null) groupeCaseRepos.alpha = 1f - t;
            if (groupeCaseSelection != null)
            {
                groupeCaseSelection.alpha = t;
            }
            if (groupeHalo != null) groupeHalo.alpha = t;
        }

        /// Anime le marqueur dès qu'un contrôleur ou le clavier atteint la case.
        public void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
        {
            // Select and deselect are ignored under a hidden hub, leaving the focus flag and
            // marker unchanged.
            if (UI2MenuBase.EstSousUnHubCache(this)) return;
            // Focus counts only when UI2FocusReel accepts the event; otherwise focalisee becomes
            // false even though the select event arrived.
            focalisee = UI2FocusReel.EstUnFocus(eventData);
            RafraichirLaCase(anime: true);
        }

        /// Quand le focus quitte la case, le marqueur revient au repos, sauf si
        /// la case est encore choisie ou survolée.
        public void OnDeselect(UnityEngine.EventSystems.BaseEventData eventData)
        {
            if (UI2MenuBase.EstSousUnHubCache(this)) return;
            focalisee = false;
            RafraichirLaCase(anime: true);
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            survolee = true;
            RafraichirLaCase(anime: true);
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            survolee = false;
            RafraichirLaCase(anime: true);
        }

        private void RafraichirLaCase(bool anime)
        {
            // The marker shows while any of the three sources holds, so losing one source alone
            // does not hide it.
            PoserLaSelection(choisi || focalisee || survolee, anime);
        }

        /// <summary>
        /// Focus and hover are cleared because their exit events may not arrive while the object is
        /// disabled; choisi is kept, and the fade is killed so it cannot write to the groups after
        /// disabling.
        /// </summary>
        private void OnDisable()
        {
            if (fondu != null)
            {
                DG.Tweening.TweenExtensions.Kill(fondu);
                fondu = null;
            }
            focalisee = false;
            survolee = false;
        }

        private void MontrerLesEtoiles(int rarete)
        {
            if (etoiles == null) return;
            for (int i = 0; i < etoiles.Length; i++)
            {
                // A rarity of 0 or less turns every star off; a rarity above the array length
                // simply lights them all.
                if (etoiles[i] != null) etoiles[i].gameObject.SetActive(i < rarete);
            }
        }

        private static void Allumer(GameObject cible, bool actif)
        {
            // SetActive is skipped when the state already matches, avoiding needless enable and
            // disable events.
            if (cible != null && cible.activeSelf != actif) cible.SetActive(actif);
        }
    }
}
