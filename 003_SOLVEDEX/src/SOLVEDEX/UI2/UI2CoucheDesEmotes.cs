using System;
using UnityEngine;
using UnityEngine.UI;
using SOLVEDEX.Recompenses;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La couche qui joue l'ecran des emotes en partie : elle transfere l'ecran sous un canvas de
    /// jeu place juste sous le canvas racine, l'arme, puis le referme et le remet a sa place
    /// d'origine dans la hierarchie.
    /// </summary>
    public static class UI2CoucheDesEmotes
    {
        /// <summary>Le nom de l'objet canvas dans la hierarchie de scene.</summary>
        public const string ObjectName = "UI2EmotesCanvas";

        /// <summary>Les tags du journal : armement, desarmement, echec.</summary>
        public const string ArmeeTag = "UI2_EMOTES_ARMEES";
        public const string DesarmeeTag = "UI2_EMOTES_DESARMEES";
        public const string EchecTag = "UI2_EMOTES_ECHEC";

        /// <summary>Le nombre de crans de tri du canvas sous son canvas racine.</summary>
        public const int CransSousLHote = 1;

        static GameObject canvasObjet;
        static UI2EmotesScreen ecran;
        static Transform parentDOrigine;
        static int rangDOrigine;
        static bool armee;

        public static bool Armee => armee;
        public static UI2EmotesScreen Ecran => armee ? ecran : null;
        public static Canvas CanvasCourant
            => canvasObjet != null ? canvasObjet.GetComponent<Canvas>() : null;

        /// <summary>
        /// Pose ou leve l'armement. Une erreur est journalisee sans interrompre la partie.
        /// </summary>
        public static void Armer(bool valeur)
        {
            // Repeated calls with the current state do nothing, so the screen is never moved twice
            // and its original place is never overwritten.
            if (valeur == armee) return;
            try
            {
                if (valeur) Ouvrir();
                else Fermer();
            }
            catch (Exception bogue)
            {
                // Any failure to open or close is only logged; the match goes on without emotes.
                Debug.LogWarning($"[BBBUI2] {EchecTag} geste={(valeur ? "armer" : "desarmer")}"
                    + $" type={bogue.GetType().Name} message={bogue.Message} consequence=partie-intacte");
            }
        }

        /// <summary>
        /// Ouvre l'ecran au-dessus de la scene, sous un canvas dont l'ordre de tri passe juste SOUS
        /// celui du canvas racine de l'ecran.
        /// </summary>
        static void Ouvrir()
        {
            // Nothing is opened when VfxCosmetiques.SurLeServeur is set, nor outside play mode.
            if (Recompenses.VfxCosmetiques.SurLeServeur)
            {
                return;
            }
            if (!Application.isPlaying) return;
            var recue = UI2Menus.Get(UI2EmotesScreen.CatalogName) as UI2EmotesScreen;
            if (recue == null)
            {
                Debug.LogWarning($"[BBBUI2] {EchecTag} detail=ecran-absent screen={UI2EmotesScreen.CatalogName}"
                    + " consequence=aucune-emote-affichee");
                return;
            }
            var rect = recue.transform as RectTransform;
            var hote = PoserLeCanvas(rect);
            // Without a host the screen stays where it is and nothing is armed.
            if (hote == null) return;
            ecran = recue;
            // The parent and sibling index are saved before the move, so Fermer can put the screen
            // back where the menu system had it.
            parentDOrigine = rect.parent;
            rangDOrigine = rect.GetSiblingIndex();
            // worldPositionStays is false, so the screen takes the host's layout rather than
            // keeping its old world position; the stretch then fills the host.
            rect.SetParent(hote, false);
            UI2Build.Stretch(rect);
            ecran.gameObject.SetActive(true);
            // Set before Init, so that if Init throws, Fermer still runs with ecran and
            // parentDOrigine filled and undoes the move.
            armee = true;
            try
            {
                ecran.Init();
            }
            catch (Exception bogue)
            {
                Debug.LogWarning($"[BBBUI2] {EchecTag} detail=init-a-leve"
                    + $" type={bogue.GetType().Name} message={bogue.Message}");
                Fermer();
                return;
            }
            // Logs the host's sorting order, or 0 when there is no canvas.
            Debug.Log($"[BBBUI2] {ArmeeTag} tri={(CanvasCourant != null ? CanvasCourant.sortingOrder : 0)}");
        }

        /// <summary>
        /// Referme l'ecran : coupe l'armement de la roue et vide la sourdine, nettoie l'ecran, le
        /// desactive et le remet a sa place d'origine dans la hierarchie.
        /// </summary>
        static void Fermer()
        {
            // The screen is kept in a local and armee is cleared first, so the wheel flags and the
            // mute list are reset even when no screen was ever opened.
            var ouvert = ecran;
            armee = false;
            EmotesEnPartie.RoueArmee = false;
            EmotesEnPartie.RoueTientLaVisee = false;
            SourdineDesEmotes.Vider();
            // With no open screen there is nothing to clean or restore; the shared state above has
            // already been reset.
            if (ouvert == null) return;
            // A failing Cleanup is only logged, so the screen is still hidden and restored to its
            // place.
            try { ouvert.Cleanup(); }
            catch (Exception bogue)
            {
                Debug.LogWarning($"[BBBUI2] {EchecTag} detail=cleanup-a-leve"
                    + $" type={bogue.GetType().Name} message={bogue.Message}");
            }
            ouvert.gameObject.SetActive(false);
            var rect = ouvert.transform as RectTransform;
            if (rect != null && parentDOrigine != null)
            {
                rect.SetParent(parentDOrigine, false);
                // Clamped, because the parent may have fewer children than at opening; an index
                // past the end would otherwise be used as given.
                rect.SetSiblingIndex(Mathf.Min(rangDOrigine, parentDOrigine.childCount - 1));
                UI2Build.Stretch(rect);
            }
            parentDOrigine = null;
            ecran = null;
            Debug.Log($"[BBBUI2] {DesarmeeTag}");
        }

        static Transform PoserLeCanvas(RectTransform ecranRect)
        {
            var parent = ecranRect != null ? ecranRect.GetComponentInParent<Canvas>() : null;
            var root = parent != null ? parent.rootCanvas : null;

            // Created only once and kept across scene loads; later calls only re-copy the root
            // canvas settings, so the same host serves every opening.
            if (canvasObjet == null)
            {
                canvasObjet = new GameObject(
                    ObjectName,
                    typeof(RectTransform),
                    typeof(Canvas),
                    typeof(CanvasScaler));
                canvasObjet.hideFlags = HideFlags.DontSave;
                UnityEngine.Object.DontDestroyOnLoad(canvasObjet);

                int layerMenu = UI2Build.ResolveMenuLayer();
                if (layerMenu >= 0) canvasObjet.layer = layerMenu;
            }

            var canvas = canvasObjet.GetComponent<Canvas>();
            if (root != null)
            {
                canvas.renderMode = root.renderMode;
                canvas.worldCamera = root.worldCamera;
                canvas.planeDistance = root.planeDistance;
                canvas.pixelPerfect = root.pixelPerfect;
                // The root's own channels are kept, and the four channels the shape shader reads
                // from each vertex are added; without them uv1..uv3 and the tangent would not
                // reach the shader.
                canvas.additionalShaderChannels = root.additionalShaderChannels
                    | AdditionalCanvasShaderChannels.TexCoord1
                    | AdditionalCanvasShaderChannels.TexCoord2
                    | AdditionalCanvasShaderChannels.TexCoord3
                    | AdditionalCanvasShaderChannels.Tangent;
                canvas.sortingLayerID = root.sortingLayerID;
                // One step below the root canvas, so the emote layer draws just under the main
                // interface, never over it. With a root order of 0 this host gets -1.
                canvas.sortingOrder = root.sortingOrder - 1; // SOUS le canvas racine
            }
            else
            {
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1
                    | AdditionalCanvasShaderChannels.TexCoord2
                    | AdditionalCanvasShaderChannels.TexCoord3
                    | AdditionalCanvasShaderChannels.Tangent;
                canvas.sortingOrder = 0;
            }

            var scaler = canvasObjet.GetComponent<CanvasScaler>();
            var rootScaler = root != null ? root.GetComponent<CanvasScaler>() : null;
            if (rootScaler != null)
            {
                scaler.uiScaleMode = rootScaler.uiScaleMode;
                scaler.referenceResolution = rootScaler.referenceResolution;
                scaler.screenMatchMode = rootScaler.screenMatchMode;
                scaler.matchWidthOrHeight = rootScaler.matchWidthOrHeight;
                scaler.referencePixelsPerUnit = rootScaler.referencePixelsPerUnit;
            }
            else
            {
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = UI2Build.ReferenceResolution;
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
                scaler.referencePixelsPerUnit = 100f;
            }

            return canvasObjet.transform;
        }

        /// <summary>Remise a zero entre scenarios de test EditMode : referme et NE detruit PAS l'ecran (il appartient a la scene de test).</summary>
        public static void ResetForTests()
        {
            // Fermer runs only when armed; the fields are then cleared anyway, so a half-finished
            // opening leaves no trace.
            if (armee) Fermer();
            armee = false;
            ecran = null;
            parentDOrigine = null;
            rangDOrigine = 0;
            if (canvasObjet != null)
            {
                // DestroyImmediate, because edit-mode tests cannot wait for a deferred Destroy;
                // the next opening creates a fresh host.
                UnityEngine.Object.DestroyImmediate(canvasObjet);
                canvasObjet = null;
            }
        }
    }

    /// <summary>
    /// Le contenu d'une emote : sa forme, ses poses, ses autocollants et son glyphe, son arrivee
    /// et les reglages de son apparition.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2EmoteDeContenu : MonoBehaviour
    {
        /// <summary>L'arrivee de la bulle.</summary>
        public enum Entree
        {
            Pop,
            Colle,
            Monte,
        }

        [Tooltip("La forme de l'emote (K1 `emote.form`).")]
        public FormeDEmote forme;
        [Tooltip("ANIMATION (lot A1) : l'asset de POSES joué sur la créature par le lecteur d'emotes 3D " +
                 "(`LecteurDePoses`, deux familles de corps) — un asset de CONTENU (`PosesDEmote`), voyage avec la fiche.")]
        public PosesDEmote poses;
        [Tooltip("IMAGE : l'autocollant pour une petite taille d'emploi (la roue, ~66 px) — variante `128`.")]
        public Sprite autocollantPetit;
        [Tooltip("IMAGE : l'autocollant pour la bulle en partie (~88 px) et l'aperçu — variante `256`.")]
        public Sprite autocollantGrand;
        [Tooltip("ANIMATION (et TEXTE, facultatif) : le glyphe blanc de l'étiquette et du secteur de roue (teinté à l'encre par la coquille) — variante `glyphe`.")]
        public Sprite glyphe;
        [Tooltip("L'arrivée de la bulle.")]
        public Entree entree = Entree.Pop;
        [Tooltip("ANIMATION : la clé de la pose (`wave`, `hero`…) — le REPLI d'une fiche sans asset de poses : `wave` / `hero` rejouent le verbe du jeu de base.")]
        public string pose = string.Empty;
        [Tooltip("Les éclats de l'apparition : 0 = aucun, 1 = la gerbe du kit, jusqu'à 1,6.")]
        [Range(0f, 1.6f)]
        public float eclats = 1f;
        [Tooltip("La couleur des éclats ; blanc = la couleur du joueur (le défaut).")]
        public Color couleurDesEclats = Color.white;
        [Tooltip("Le rebond de l'apparition : 0 = aucun (montée), 1 = le ressort du kit, jusqu'à 1,5.")]
        [Range(0f, 1.5f)]
        public float rebond = 1f;
        [Tooltip("La vie de la tenue (flottement, balancement d'un autocollant) : 0 = immobile, 1 = le défaut du kit, jusqu'à 2.")]
        [Range(0f, 2f)]
        public float balance = 1f;
        [Tooltip("L'onde qui s'ouvre sous la bulle à son apparition.")]
        public bool onde = true;

        /// <summary>
        /// L'autocollant pour une taille d'emploi : la variante preferee pour cette taille, sinon
        /// l'autre variante.
        /// </summary>
        public Sprite Autocollant(float taille)
        {
            // Above 72 px the large sticker is preferred. A 66 px wheel slot takes the small one,
            // and an 88 px bubble takes the large one.
            var prefere = taille > 72f ? autocollantGrand : autocollantPetit;
            if (prefere != null) return prefere;
            // Falls back to the other variant, so it returns null only when both are missing.
            return autocollantGrand != null ? autocollantGrand : autocollantPetit;
        }
    }

    /// <summary>
    /// L'ecran des emotes : arme le moteur du geste a l'ouverture, le desarme au nettoyage, et
    /// transmet au moteur les emotes jouees recues du reseau.
    /// </summary>
    public sealed class UI2EmotesScreen : UI2MenuBase
    {
        /// <summary>Le nom de l'ecran au catalogue.</summary>
        public const string CatalogName = "UI2EmotesScreen";

        /// <summary>Le chemin du prefab de l'ecran dans les ressources.</summary>
        public const string PrefabResourcePath = "UI2/Prefabs/UI2EmotesScreen";

        /// <summary>Le moteur du geste.</summary>
        public UI2MoteurDesEmotes moteur;

        /// <summary>La roue des emotes.</summary>
        public UI2RoueDEmotes roue;

        bool recetteDeposee;
        System.Action<SOLVEDEX.Net.Skeleton.EmoteJoueeV29> surEmote;

        public override bool EstUnEcranDAttente => true;

        public override bool EstUnOverlayDeJeu => true;

        public override void Init()
        {
            base.Init();
            // The engine is armed after base.Init and disarmed before base.Cleanup, so it only
            // runs while the screen is set up.
            if (moteur != null) moteur.Armer();

            // Abonnement unique a l'arrivee des emotes jouees.
            if (!recetteDeposee)
            {
                recetteDeposee = true;
                surEmote = Recevoir;
                LierEvenement("OnlineRecompensesEnPartie.EmoteJouee",
                    () => { SOLVEDEX.Net.Skeleton.OnlineRecompensesEnPartie.EmoteJouee -= surEmote;
                            SOLVEDEX.Net.Skeleton.OnlineRecompensesEnPartie.EmoteJouee += surEmote; },
                    () => SOLVEDEX.Net.Skeleton.OnlineRecompensesEnPartie.EmoteJouee -= surEmote);
            }
        }

        public override void Cleanup()
        {
            if (moteur != null) moteur.Desarmer();
            base.Cleanup();
        }

        /// <summary>L'arrivee d'une emote jouee : transmise au moteur.</summary>
        void Recevoir(SOLVEDEX.Net.Skeleton.EmoteJoueeV29 emote)
        {
            if (moteur != null) moteur.Recevoir(emote);
        }

    }

}
