using System;
using SOLVEDEX.UI2;
using CaldeVik.TouchControls;
using TMPro;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.Echauffement
{
    /// <summary>
    /// L'aide de commande d'une étape de l'Échauffement : la clé du catalogue, la légende et l'aide
    /// résolue sur le périphérique actif.
    /// </summary>
    public readonly struct AideDeCommande
    {
        /// <summary>
        /// A plain value: it holds the resolved hint as it was at the moment it was built and does
        /// not follow later device changes.
        /// </summary>
        public AideDeCommande(EchauffementEtape etape, string cle, string termeDuTexte, UI2AideResolue resolue)
        {
            Etape = etape;
            Cle = cle;
            TermeDuTexte = termeDuTexte;
            Resolue = resolue;
        }

        /// <summary>L'étape visée : la légende de l'aide se lit d'elle.</summary>
        public EchauffementEtape Etape { get; }

        /// <summary>La clé du catalogue jouée, ou null quand l'étape n'en a pas.</summary>
        public string Cle { get; }

        /// <summary>La légende de l'étape, celle que <see cref="AideDeCommande.TermeDe"/> nomme.</summary>
        public string TermeDuTexte { get; }

        /// <summary>L'aide résolue du catalogue sur le périphérique actif.</summary>
        public UI2AideResolue Resolue { get; }

        /// <summary>Le périphérique actif n'a pas de commande pour cette étape.</summary>
        public bool SansTouche => Resolue.Nombre == 0;

        /// <summary>Le geste tactile visé par l'aide, ou aucun quand il n'y en a pas.</summary>
        public CommandeTactileVisee Tactile => CommandeTactileDe(Resolue);

        /// <summary>Le terme de la légende d'une étape.</summary>
        public static string TermeDe(EchauffementEtape etape)
        {
            // The term is built from the event name, so changing an Identifiant value also changes
            // the term it looks up in TermesDeLEchauffement.
            return "ui2_echauffement_etape_" + EchauffementDeroule.Identifiant(etape);
        }

        /// <summary>La clé du geste d'une étape dans l'UI2.jeu.*. Nulle quand elle n'a pas de commande.</summary>
        public static string CleDe(EchauffementEtape etape)
        {
            switch (etape)
            {
                case EchauffementEtape.Deplacement: return "jeu.deplacer";
                case EchauffementEtape.Lancer: return "jeu.lancer";
                case EchauffementEtape.Rattraper: return "jeu.rattraper";
                case EchauffementEtape.Foncer: return "jeu.foncer";
                case EchauffementEtape.Frapper: return "jeu.frapper";
                case EchauffementEtape.Pouvoir: return "jeu.pouvoir";
                // Manche, and any other step with no gesture, has no key, so it gets no key hint
                // and no ring.
                default: return null;
            }
        }

        /// <summary>
        /// L'aide d'une étape, résolue par le résolveur donné ; vide quand l'étape n'a pas de clé ou
        /// qu'il n'y a pas de résolveur.
        /// </summary>
        public static AideDeCommande Calculer(EchauffementEtape etape, Func<string, UI2AideResolue> resoudre)
        {
            string cle = CleDe(etape);
            UI2AideResolue resolue = cle != null && resoudre != null
                ? resoudre(cle)
                : default(UI2AideResolue);
            return new AideDeCommande(etape, cle, TermeDe(etape), resolue);
        }

        /// <summary>Les termes à charger dans la page partagée le jour d'une présentation.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> TermesDeLEchauffement =
            new[]
            {
                "ui2_echauffement_etape_move", "ui2_echauffement_etape_throw", "ui2_echauffement_etape_catch",
                "ui2_echauffement_etape_dash", "ui2_echauffement_etape_melee", "ui2_echauffement_etape_power",
                "ui2_echauffement_etape_round", "ui2_echauffement_menu_titre", "ui2_echauffement_reprendre",
                "ui2_echauffement_quitter"
            };

        public static CommandeTactileVisee CommandeTactileDe(UI2AideResolue resolue)
        {
            // Only touch devices aim a control; for keyboard and gamepad there is never a ring.
            if (resolue.Nombre == 0 || resolue.Genre != UI2Peripherique.Genre.Tactile)
                return CommandeTactileVisee.Aucune;

            // Only the first piece is read, so for a hint made of several pieces the later ones
            // never choose the ring.
            UI2PieceDAide piece = resolue[0];
            if (piece.Forme == UI2FormeDAide.Stick) return CommandeTactileVisee.Deplacement;
            if (piece.Forme != UI2FormeDAide.Toucher) return CommandeTactileVisee.Aucune;

            // Le geste se lit à l'icône de la première pièce.
            if (piece.Icone == "UI2_IcoClair_Frisbee") return CommandeTactileVisee.Lancer;
            if (piece.Icone == "UI2_IcoClair_HandFist") return CommandeTactileVisee.Frapper;
            if (piece.Icone == "UI2_IcoClair_Dash") return CommandeTactileVisee.Foncer;
            return CommandeTactileVisee.Aucune;
        }
    }

    /// <summary>
    /// Les aides de l'Échauffement : une pilule en bas de l'écran avec la légende de l'étape et son aide
    /// de touche, et un anneau autour de la commande tactile visée.
    /// </summary>
    internal sealed class EchauffementAides : MonoBehaviour
    {
        private static readonly ProfilerMarker MarqueurDeLEtape = new ProfilerMarker("SOLVEDEX.Echauffement.Aides.Etape");
        private static readonly ProfilerMarker MarqueurDeLaPose = new ProfilerMarker("SOLVEDEX.Echauffement.Aides.Pose");

        private const float CorpsDuTexte = 28f;

        /// <summary>La part de la hauteur de la toile gardée au minimum sous la pilule.</summary>
        internal const float MargeSureDeTele = 0.05f;

        /// <summary>L'épaisseur du liseré sombre de l'anneau.</summary>
        internal const float AnneauLisere = 3f;

        /// <summary>L'épaisseur du trait de l'anneau.</summary>
        internal const float AnneauTrait = 6f;

        private RectTransform cadre;
        private Canvas toile;
        private CanvasScaler echelle;
        private bool profilCompact;
        private RectTransform pilule;
        private TextMeshProUGUI texte;
        private UI2AideDeTouche aide;
        private RectTransform anneau;
        private Texture2D textureDeLAnneau;
        private Sprite spriteDeLAnneau;

        /// <summary>L'aide de touche de la pilule, ou null.</summary>
        internal UI2AideDeTouche Aide => aide;

        internal static EchauffementAides Creer(Transform parent)
        {
            GameObject racine = new GameObject(
                "EchauffementAides", typeof(RectTransform));
            racine.transform.SetParent(parent, false);
            EchauffementAides aides = racine.AddComponent<EchauffementAides>();
            aides.Construire();
            return aides;
        }

        /// <summary>La police de l'aide de touche du kit, ou null.</summary>
        internal static TMP_FontAsset PoliceDuKit()
        {
            GameObject cache = UI2Bricks.Load("AideDeTouche");
            TMP_Text etiquette = cache != null ? cache.GetComponentInChildren<TMP_Text>(true) : null;
            return etiquette != null ? etiquette.font : null;
        }

        private void Construire()
        {
            toile = gameObject.AddComponent<Canvas>();
            toile.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order keeps the hints drawn over the other overlay canvases.
            toile.sortingOrder = 29000;

            // La référence de la toile suit le profil de l'appareil.
            echelle = gameObject.AddComponent<CanvasScaler>();
            echelle.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Expand keeps the whole reference area on screen whatever the aspect ratio.
            echelle.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            profilCompact = UI2Appareil.EstCompact;
            echelle.referenceResolution = Reference(profilCompact);

            cadre = (RectTransform)transform;

            // En bas au centre.
            pilule = Rect("Pilule", cadre);
            pilule.anchorMin = pilule.anchorMax = new Vector2(0.5f, 0f);
            pilule.pivot = new Vector2(0.5f, 0f);

            Image fond = pilule.gameObject.AddComponent<Image>();
            fond.color = UI2Clair.Blanc;
            fond.raycastTarget = false;
            pilule.gameObject.AddComponent<UI2Surface>().PoserLePreset(UI2Surface.Preset.PiluleDePartie, true);

            HorizontalLayoutGroup mise = pilule.gameObject.AddComponent<HorizontalLayoutGroup>();
            int marge = Mathf.RoundToInt(24f);
            int demi = Mathf.RoundToInt(12f);
            mise.padding = new RectOffset(marge, marge, demi, demi);
            mise.spacing = 16f;
            mise.childAlignment = TextAnchor.MiddleCenter;
            // childForceExpand désactivé : chaque aide garde sa largeur de contenu.
            mise.childControlWidth = mise.childControlHeight = true;
            mise.childForceExpandWidth = mise.childForceExpandHeight = false;

            ContentSizeFitter ajustement = pilule.gameObject.AddComponent<ContentSizeFitter>();
            // The pill takes the size of its text plus its key hint, padded 24 on the sides and 12
            // above and below.
            ajustement.horizontalFit = ajustement.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            texte = Rect("Texte", pilule).gameObject.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset police = PoliceDuKit();
            if (police != null) texte.font = police;
            texte.fontSize = CorpsDuTexte;
            texte.color = UI2Clair.Encre;
            texte.alignment = TextAlignmentOptions.Center;
            texte.enableWordWrapping = false;
            texte.raycastTarget = false;

            // The hint starts on the move key; each step then puts its own key in place through
            // PoserLaCle.
            aide = UI2AidesDeTouche.Creer(
                pilule,
                "jeu.deplacer",
                UI2TailleDAide.Normale,
                true,
                true);
            if (aide == null) Debug.LogWarning("[Echauffement] AIDE_ABSENTE consequence=texte-seul");

            // L'anneau suit le geste de l'étape.
            anneau = Rect("Anneau", cadre);
            anneau.anchorMin = anneau.anchorMax = Vector2.zero;
            anneau.pivot = new Vector2(0.5f, 0.5f);
            Image image = anneau.gameObject.AddComponent<Image>();
            image.sprite = SpriteDeLAnneau();
            image.color = UI2Clair.Blanc;
            image.raycastTarget = false;
            anneau.gameObject.SetActive(false);
            // The pill starts hidden until the first Montrer.
            Cacher();
        }

        private static Vector2 Reference(bool compact)
        {
            return compact ? UI2Clair.Compact.ToileDeConception : UI2Build.ReferenceResolution;
        }

        internal void Montrer(AideDeCommande commande, string texteDeLEtape)
        {
            using (MarqueurDeLEtape.Auto()) MontrerLEtape(commande, texteDeLEtape);
        }

        private void MontrerLEtape(AideDeCommande commande, string texteDeLEtape)
        {
            Ouvrir(texteDeLEtape);
            // With no key hint, only the text is shown, and the ring is never placed.
            if (aide == null) return;

            if (commande.Cle == null)
            {
                // The ring is not hidden here directly; it goes away on the next LateUpdate,
                // because PlacerLAnneau finds the hint inactive.
                aide.gameObject.SetActive(false);
                return;
            }

            if (!aide.gameObject.activeSelf) aide.gameObject.SetActive(true);
            aide.PoserLaCle(commande.Cle, null);
            PlacerLAnneau();
        }

        /// <summary>La légende seule, sans aide de touche ni anneau.</summary>
        internal void MontrerTexte(string texteSeul)
        {
            using (MarqueurDeLEtape.Auto())
            {
                Ouvrir(texteSeul);
                if (aide != null && aide.gameObject.activeSelf) aide.gameObject.SetActive(false);
                anneau.gameObject.SetActive(false);
            }
        }

        internal void Cacher()
        {
            if (pilule.gameObject.activeSelf) pilule.gameObject.SetActive(false);
            anneau.gameObject.SetActive(false);
        }

        private void Ouvrir(string texteVoulu)
        {
            if (!pilule.gameObject.activeSelf) pilule.gameObject.SetActive(true);
            // The text is assigned only when it changes, so TextMeshPro does not rebuild its mesh
            // every step.
            if (texte.text != texteVoulu) texte.text = texteVoulu;
        }

        private void LateUpdate()
        {
            using (MarqueurDeLaPose.Auto())
            {
                if (profilCompact != UI2Appareil.EstCompact)
                {
                    profilCompact = UI2Appareil.EstCompact;
                    echelle.referenceResolution = Reference(profilCompact);
                    // Resetting to -1 forces the pill to be placed again under the new reference
                    // resolution.
                    basPose = -1f;
                }

                PoserLaPilule();
                PlacerLAnneau();
            }
        }

        private float basPose = -1f;

        /// <summary>
        /// Pose la pilule au-dessus de la zone sûre du bas de l'écran, ou d'une part de la hauteur de la
        /// toile si elle est plus grande, avec un écart fixe.
        /// </summary>
        private void PoserLaPilule()
        {
            float facteur = toile.scaleFactor > 0f ? toile.scaleFactor : 1f;
            // The safe area is in screen pixels and is divided by the scale to reach canvas units;
            // for example, 90 px at scale 1.5 gives 60, against 5 % of a 1080 high canvas, which
            // is 54, so 60 is used and the pill sits at 84.
            float bord = Mathf.Max(Screen.safeArea.yMin / facteur, cadre.rect.height * MargeSureDeTele);
            float bas = bord + 24f;
            // The position is written only when it moves, so the layout is not dirtied every
            // frame.
            if (Mathf.Approximately(bas, basPose)) return;
            basPose = bas;
            pilule.anchoredPosition = new Vector2(0f, bas);
        }

        private void PlacerLAnneau()
        {
            CaldeVik.TouchControls.TouchOverlay tactile = CaldeVik.TouchControls.TouchOverlay.CourantPourConseils;
            // The aimed control is read from the hint actually on display, not from the step, so
            // it follows whatever the hint resolved on the active device.
            CommandeTactileVisee visee = aide != null && aide.isActiveAndEnabled && aide.Visible && pilule.gameObject.activeSelf
                ? AideDeCommande.CommandeTactileDe(aide.Montree)
                : CommandeTactileVisee.Aucune;

            if (visee == CommandeTactileVisee.Aucune || tactile == null
                || !tactile.TryZoneDeLaCommandePixels(Commande(visee), out Rect zone))
            {
                if (anneau.gameObject.activeSelf) anneau.gameObject.SetActive(false);
                return;
            }

            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                cadre, zone.center, null, out local);

            float facteur = toile.scaleFactor > 0f ? toile.scaleFactor : 1f;
            // The ring is 1.3 times the larger side of the control, turned from pixels into canvas
            // units.
            float diametre = Mathf.Max(zone.width, zone.height) / facteur
                             * 1.3f;

            // The local point is measured from the frame's pivot, while the ring is anchored at
            // the bottom left, so the pivot offset is added back.
            anneau.anchoredPosition = local + cadre.rect.size * cadre.pivot;
            anneau.sizeDelta = new Vector2(diametre, diametre);
            if (!anneau.gameObject.activeSelf) anneau.gameObject.SetActive(true);
        }

        private static CommandeTactile Commande(CommandeTactileVisee visee)
        {
            switch (visee)
            {
                case CommandeTactileVisee.Deplacement: return CommandeTactile.Deplacement;
                case CommandeTactileVisee.Foncer: return CommandeTactile.Foncer;
                case CommandeTactileVisee.Lancer: return CommandeTactile.Lancer;
                // Every aimed control not listed here, including Aucune, maps to Frapper; callers
                // have already sorted out Aucune.
                default: return CommandeTactile.Frapper;
            }
        }

        /// <summary>Un anneau clair doublé d'un liseré sombre, dessiné dans une texture.</summary>
        private Sprite SpriteDeLAnneau()
        {
            const int taille = 128;
            textureDeLAnneau = new Texture2D(taille, taille, TextureFormat.RGBA32, false)
            { name = "EchauffementAnneau" };

            Color32[] pixels = new Color32[taille * taille];
            const float rayon = 62f;
            const float epaisseur = 12f;
            Color ligne = UI2Clair.Encre;
            Color centre = UI2Clair.Blanc;
            for (int y = 0; y < taille; y++)
            {
                for (int x = 0; x < taille; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(64f, 64f));
                    // The alpha is one pixel of soft edge on both sides of a band from radius 50
                    // to 62, giving a ring 12 pixels thick.
                    float alpha = Mathf.Clamp01(Mathf.Min(rayon - distance, distance - (rayon - epaisseur)) + .5f);
                    // The dark line is centred at a radius of 62 - 3 - 3 = 56 and stays opaque for
                    // about 3 pixels on each side.
                    float liseres = Mathf.Clamp01(AnneauLisere - Mathf.Abs(distance - (rayon - AnneauTrait * 0.5f - AnneauLisere)) + .5f);
                    Color couleur = Color.Lerp(centre, ligne, liseres);
                    couleur.a = alpha;
                    pixels[y * taille + x] = couleur;
                }
            }
            textureDeLAnneau.SetPixels32(pixels);
            // makeNoLongerReadable frees the CPU copy of the texture, so its pixels cannot be read
            // back afterwards.
            textureDeLAnneau.Apply(false, true);
            spriteDeLAnneau = Sprite.Create(textureDeLAnneau, new Rect(0, 0, taille, taille), new Vector2(.5f, .5f));
            return spriteDeLAnneau;
        }

        private void OnDestroy()
        {
            // The sprite and texture were made at runtime and belong to this component, so they
            // are destroyed along with it.
            if (spriteDeLAnneau != null) Destroy(spriteDeLAnneau);
            if (textureDeLAnneau != null) Destroy(textureDeLAnneau);
        }

        private static RectTransform Rect(string nom, RectTransform parent)
        {
            GameObject objet = new GameObject(nom, typeof(RectTransform));
            objet.transform.SetParent(parent, false);
            return (RectTransform)objet.transform;
        }
    }
}
