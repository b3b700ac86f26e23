using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La plaque du fond de la pile, peinte en premier-frere de la racine
    /// overscan du menu de tete — de tete et non d'un Canvas frere : Les
    /// paliers du menu en testent encore ce contrat. Dans l'enfant overscan,
    /// elle croissait avec lui quand l'atmosphere du menu de tete s'etendait a
    /// son bord de tete : 6,2 Mpx d'un fond audio entier sous l'aura ouverte
    /// (2026-08-15), et a tout autre taux plus de fill et de draw. Legacy
    /// l'excluait tout court, caches delegues compris.
    /// Le composant vit hors scene : fond et calque changent en plein vol.
    /// </summary>
    public sealed class UI2FondPersistant : MonoBehaviour
    {
        public const string ObjectName = "UI2FondPersistant";
        public const string TagJournal = "UI2_FOND_PERSISTANT";

        private static UI2FondPersistant instance;
        /// <summary>
        /// Starts false: no plate is drawn until SetArmed(true), and LateUpdate turns it off
        /// whenever this is false.
        /// </summary>
        private static bool arme;

        private RectTransform racine;
        private Image plaque;
        private Canvas canvasCourant;
        private int revisionCanvas = -1;
        private string dernierMotif;
        private UI2MenuBase derniereSource;
        private UI2MenuBase sourceCanvas;
        private Sprite dernierePlanche;
        private Transform parentSourceCanvas;
        private Canvas toileSource;

        public static UI2FondPersistant Instance { get { return instance; } }

        /// <summary>Planche servie en mur, null s'il reste plafond ou pile vide.</summary>
        public static Sprite PlanchePortee
        {
            // Reads the enabled flag only, while Peint also checks that the GameObject is active
            // in the hierarchy.
            get
            {
                return instance != null && instance.plaque != null
                    && instance.plaque.enabled
                    ? instance.plaque.sprite : null;
            }
        }

        /// <summary>Le socle est en mur et actif dans la hierarchie.</summary>
        public static bool Peint
        {
            get
            {
                return instance != null && instance.plaque != null
                    && instance.plaque.enabled
                    && instance.plaque.gameObject.activeInHierarchy;
            }
        }

        /// <summary>Le socle ne dessine pas pendant une essence live des bancs :
        /// son maillage plein ecran noierait la scene en exact.</summary>
        public static void SetArmed(bool armed)
        {
            arme = armed;
            if (!armed)
            {
                if (instance != null)
                {
                    instance.Eteindre();
                }
                return;
            }
            // Le mode Edit des bancs ne remonte pas d'instance de la boucle
            // sans Play : un GameObject hors scene y serait detruit a son pas.
            if (!Application.isPlaying)
            {
                return;
            }
            EnsureInstance();
        }

        /// <summary>Sans Play ni instance : null, le composant ne vit qu'en jeu.</summary>
        public static UI2FondPersistant EnsureInstance()
        {
            if (instance != null)
            {
                return instance;
            }
            if (!Application.isPlaying)
            {
                return null;
            }
            // DontSave together with DontDestroyOnLoad keeps one instance alive across scene loads
            // and out of saved scenes.
            GameObject objet = new GameObject(ObjectName)
            {
                hideFlags = HideFlags.DontSave
            };
            DontDestroyOnLoad(objet);
            instance = objet.AddComponent<UI2FondPersistant>();
            return instance;
        }

        public static void ResetForTests()
        {
            arme = false;
            if (instance == null)
            {
                return;
            }
            // The root sits under a menu Canvas rather than under this object, so it must be
            // destroyed on its own.
            if (instance.racine != null) DestroyImmediate(instance.racine.gameObject);
            DestroyImmediate(instance.gameObject);
            instance = null;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        private void LateUpdate()
        {
            // Disarmed, the plate is switched off on every frame; Journaliser skips the repeated
            // log lines.
            if (!arme)
            {
                Eteindre();
                return;
            }
            UI2MenuBase source = UI2Menus.FondDeLaPile();
            if (source == null || source.fond == null)
            {
                Eteindre("aucune-atmosphere");
                return;
            }
            if (!EnsureVisuel(source))
            {
                Eteindre("aucun-canvas");
                return;
            }
            Image s = source.fond;
            // Sprite, type and pixels per unit are copied on every frame so that a change to the
            // bottom menu's background shows at once.
            plaque.sprite = s.sprite;
            plaque.type = s.type;
            plaque.pixelsPerUnitMultiplier = s.pixelsPerUnitMultiplier;
            // Le socle ne devine plus au dieme pres : l'intention publiee sort
            // du cycle masque du Canvas et le fondu parcourt ses deux tiers, de
            // 0,40 au repos au palier de 0,72 (2026-08-25). Toucher le color de
            // `s` aurait mute l'actif partage du fond du menu de tete.
            Color tint = s.color;
            // Only the copy's alpha is replaced, so the menu's own background colour is never
            // written.
            tint.a = UI2Transitions.AlphaDAuthoringDuVoile(source);
            plaque.color = tint;
            plaque.enabled = true;
            if (!plaque.gameObject.activeSelf)
            {
                plaque.gameObject.SetActive(true);
            }
            // Ordre de premier-frere (2026-08-25) : le socle domine l'overscan
            // du tronc commun mais passe sous les calques de la scene du tiroir.
            if (racine.GetSiblingIndex() != 0)
            {
                racine.SetAsFirstSibling();
            }
            Journaliser("pose", source, plaque.sprite);
        }

        private bool EnsureVisuel(UI2MenuBase source)
        {
            // La toile n'est re-resolue que quand la source ou l'UI change :
            // le GetComponentInParent remontait toute la hierarchie a chaque
            // rendu, y compris debout sous le hub de tete (2026-08-15, G2).
            if (sourceCanvas != source || parentSourceCanvas != source.transform.parent
                || revisionCanvas != UI2Menus.RevisionVisuelle
                || toileSource == null)
            {
                sourceCanvas = source;
                parentSourceCanvas = source.transform.parent;
                revisionCanvas = UI2Menus.RevisionVisuelle;
                toileSource = source.GetComponentInParent<Canvas>();
            }
            Canvas raw = toileSource;
            if (raw == null)
            {
                return false;
            }
            // The plate is hosted on the root Canvas, so a nested Canvas source still gets a
            // full-screen plate.
            Canvas canvas = raw.rootCanvas != null ? raw.rootCanvas : raw;
            RectTransform parent = canvas.transform as RectTransform;
            if (parent == null)
            {
                return false;
            }
            if (racine == null)
            {
                racine = UI2Build.CreateStretchedRect(
                    "UI2FondPersistantRacine", parent);
                racine.gameObject.hideFlags = HideFlags.DontSave;
                plaque = UI2Build.CreateImage("Plaque", racine, Color.white, null);
                plaque.raycastTarget = false;
                UI2Build.Stretch(plaque.rectTransform);
                canvasCourant = canvas;
            }
            else if (canvasCourant != canvas)
            {
                // Un Canvas subteruge depuis la pose : on reparente au
                // lieu de detruire une instance d'esprit persistant.
                racine.SetParent(parent, false);
                UI2Build.Stretch(racine);
                canvasCourant = canvas;
            }
            if (racine.gameObject.layer != parent.gameObject.layer)
            {
                // Layer is not inherited, so it is set on every descendant to keep the plate
                // visible to the same camera culling as its Canvas.
                AlignerLeLayer(racine.gameObject, parent.gameObject.layer);
            }
            return true;
        }

        private static void AlignerLeLayer(GameObject objet, int layer)
        {
            objet.layer = layer;
            Transform tr = objet.transform;
            for (int i = 0; i < tr.childCount; i++)
            {
                AlignerLeLayer(tr.GetChild(i).gameObject, layer);
            }
        }

        private void Eteindre()
        {
            // Le monitoring juge l'etat, pas l'intention passee : une
            // reconstruction du gabarit detache la racine du canvas, et le
            // garde ne sert alors que quand une source est bien pilotee.
            Eteindre("desarme");
        }

        /// <summary>
        /// Only the plate's GameObject is turned off; the root stays under its Canvas so it can be
        /// reused.
        /// </summary>
        private void Eteindre(string motif)
        {
            if (plaque != null && plaque.gameObject.activeSelf)
            {
                plaque.gameObject.SetActive(false);
            }
            Journaliser(motif, null, null);
        }

        private void Journaliser(string motif, UI2MenuBase source, Sprite planche)
        {
            // A log line is written only when the reason, the source or the sprite changes, so the
            // per-frame calls stay silent.
            if (motif == dernierMotif && source == derniereSource
                && planche == dernierePlanche)
            {
                return;
            }
            dernierMotif = motif;
            derniereSource = source;
            dernierePlanche = planche;
            Debug.Log("[BBBUI2] " + TagJournal + " etat=" + motif
                + " source=" + (source == null ? "(aucune)" : source.ScreenName)
                + " planche=" + (planche == null ? "(aucune)" : planche.name)
                + " ouverts=" + UI2Menus.OpenCount);
        }
    }
}
