using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La <b>primitive canonique d'une surface</b> — infrastructure §22 I2.
    ///
    /// Elle comble la seule faille de l'API moteur : le vertex de l'UI ne porte pas
    /// le centre de l'élément, donc un shader ne sait pas où il est sur l'écran. Cette
    /// primitive le mesure dans <c>ModifyMesh</c> — <i>l(e rectTransform.rect des vertex
    /// fait foi, sans dépendance au pivot</i> (CI 3 du §21.3) — et passe au matériau :
    /// la demi-taille dans <c>uv2.xy</c>, la pilule dans <c>.z</c>, l'état dans <c>.w</c>.
    ///
    /// Entrées VOLONTAIRES, toutes éditables dans l'inspecteur : le <i>preset</i> (matériau
    /// partagé, défini une fois au drawer_manifest) et la géométrie par instance (rayons,
    /// pilule, marge). <i>Le style reste au shader</i> (§7) : cette primitive ne connaît
    /// aucune couleur ni aucun motif — elle porte la position, le rayon et l'état.
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(Image))]
    [DisallowMultipleComponent]
    public sealed class UI2Surface : BaseMeshEffect
    {
        [Tooltip("Le preset : matériau partagé et géométrie par défaut (jetons).")]
        public Preset preset;

        [Tooltip("Pilule : rayon = demi-hauteur. Phase 3 : EFFECTIF — le drapeau voyage dans uv2.z jusqu'au shader (un disque sur un preset de carte).")]
        public bool pilule;

        Image image;
        Material materiauPartage;

        /// <summary>
        /// Vrai quand le preset porte une face de verre (famille de surface) : le bord et le
        /// relief de la carte peinte ne commandent PAS ces presets, le shader verre les porte
        /// (bord poli imbriqué + relief de verre épais, D3/D4).
        /// </summary>
        public bool EstDuVerre => preset == Preset.Modale || preset == Preset.ModaleDense || preset == Preset.Carte
            || preset == Preset.CarteDouce || preset == Preset.CarteVoile || preset == Preset.CarteVoileLiseree
            || preset == Preset.VoileModal || preset == Preset.VoileClair
            || preset == Preset.CreationVerre || preset == Preset.CreationInterieur || preset == Preset.CreationVitrine
            || preset == Preset.SocialVerre || preset == Preset.SocialCarte
            || preset == Preset.PlaqueSociale;

        /// <summary>
        /// État peint de l'élément. Le style reste toujours au shader ; le script ne transporte
        /// que l'intention mesurée (normal, survol, pressé, sélectionné, désactivé) jusqu'à uv2.w.
        /// </summary>
        [Tooltip("État peint : normal, survol, pressé, sélectionné, désactivé. Voyage en uv2.w.")]
        public UI2Relief.Etat etat;

        /// <summary>
        /// V2 — formes fusionnées (≤ <see cref="FormesFusionneesMax"/>) : l'hôte se compose
        /// avec elles par SDF. Vide = la surface V1, mot pour mot.
        /// </summary>
        [Tooltip("V2 — formes fusionnées (≤ 2) : l'hôte se compose avec elles par SDF. Vide = la surface V1.")]
        public FormeFusionnee[] fusion = new FormeFusionnee[0];

        /// <summary>
        /// Nombre maximal de formes composées avec l'hôte : deux slots de sommet
        /// (tangent pour la première, uv3 pour la seconde).
        /// </summary>
        public const int FormesFusionneesMax = 2;

        /// <summary>
        /// V2 — rayon uniforme px de CET élément (≤ 0 = celui du preset). Ignoré en pilule.
        /// </summary>
        [Tooltip("V2 — rayon uniforme px de CET élément (≤ 0 = celui du preset). Ignoré en pilule.")]
        public float rayonElement = -1f;

        /// <summary>Rayons par coin en px canvas (HG, HD, BD, BG). Ignorés en pilule.</summary>
        [Tooltip("Rayons par coin en px canvas (HG, HD, BD, BG). Ignorés en pilule.")]
        public Vector4 rayons = new Vector4(28f, 28f, 28f, 28f);

        /// <summary>Marge d'ombre/bord ajoutée au mesh (px). Dérivée du preset si négative.</summary>
        [Tooltip("Marge d'ombre/bord ajoutée au mesh (px). Dérivée du preset si négative.")]
        public float marge = -1f;

        // Phases D3 : l'infobulle et la plaque de nom ne sont pas des cas techniques distincts mais des presets —
        // le matériau partagé porte l'encre propre du preset (verre ponctuel pour l'infobulle,
        // verre dense pour la plaque), la géométrie reste les jetons. Les valeurs numériques
        // de trace restent dans les matériaux/shaders régénérés, jamais dans cette primitive.

        // Les entrées d'état voyagent dans le stream uv2 (demi-taille, pilule, état peint) :
        // les matériaux d'état écrivent les PROPRIÉTÉS du preset et `_Pilule` dans l'ÉLÉMENT,
        // jamais des coordonnées de centre ni de formes divergentes.

        // La rampe de montée est désormais évaluée par le shader depuis la largeur/l'ombre
        // publiées par son matériau. Ne pas retirer cela sans remplacer l'invariant anti-halo.
        // Valeurs réelles du matériau au dernier GetVector effectué — FIXES entre redessins,
        // donc calculées une seule fois par (matériau, taille) ; sale si le matériau est
        // régénéré ou changé (les deux mettent SetVerticesDirty).
        struct LoiDeMarge
        {
            public bool ombreVisible;
            public float ombreFractions;
            public float croissance;   // 1 + max(montées × survol, ombre_sel)
            public float levee;        // levée nominale (saturation dégagée de l'inclinaison)
            public float hauteurMax;
            public float lueurFraction;   // lueur d'état (survol/sélection), * hauteur
            public float porteeHalo;      // halo de focus (preset editeur_focus)
            public float porteeSelection;
            public float adoucir;      // demi-épaisseur du cran d'anti-aliasement, canvas
            public float bord;         // bord de produit (max des deux)
            public float ombreDecalageX; // composantes AUTHENTIQUES de _OmbreFrac (faux
            public float ombreDecalageY; // décalage + faux étalement, c.f. le shader) :
            public float ombreDiffusion; // seules garantissent un rect couvrant pour
            public float survolOmbre;    // les vecteurs d'ombre diagonaux
            public static LoiDeMarge Lire(Material m)
            {
                // Only the absolute values of the _OmbreFrac components are kept, so an offset in
                // either direction reserves margin.
                var f = m.GetVector(IdOmbreFrac);
                return new LoiDeMarge
                {
                    ombreVisible = m.GetColor(IdOmbreCouleur).a > 0.001f,
                    ombreFractions = Mathf.Abs(f.y) + Mathf.Abs(f.z),
                    ombreDecalageX = Mathf.Abs(f.x),
                    ombreDecalageY = Mathf.Abs(f.y),
                    ombreDiffusion = Mathf.Abs(f.z),
                    survolOmbre = Mathf.Max(0f, m.GetFloat(IdSurvolOmbre)),
                    croissance = 1f + Mathf.Max(
                        Mathf.Max(0f, m.GetFloat(IdSurvolOmbre)),
                        m.HasProperty(IdSelectionOmbre) ? Mathf.Max(0f, m.GetFloat(IdSelectionOmbre)) : 0f),
                    levee = Mathf.Max(Mathf.Max(0f, m.GetFloat(IdSurvolLevee)),
                        m.HasProperty(IdSelectionLevee) ? Mathf.Max(0f, m.GetFloat(IdSelectionLevee)) : 0f),
                    hauteurMax = m.GetFloat(IdOmbreHauteurMax),
                    lueurFraction = m.GetColor(IdLueurCouleur).a > 0.001f
                        ? m.GetFloat(IdLueurFrac) : 0f,
                    porteeHalo = m.GetColor(IdHaloCouleur).a > 0.001f && m.IsKeywordEnabled(MotCleTravaille)
                        ? Mathf.Max(0f, m.GetFloat(IdHaloLargeur)) : 0f,
                    porteeSelection = m.GetColor(IdSelectionHaloCouleur).a > 0.001f
                        ? Mathf.Max(0f, m.GetFloat(IdSelectionHaloLargeur)) : 0f,
                    adoucir = Mathf.Max(0f, m.GetFloat(IdAdoucir)) * 2f,
                    bord = Mathf.Max(m.GetFloat(IdBordLargeur), m.GetFloat(IdSelectionLargeur))
                };
            }
        }

        // Keywords réellement en jeu pour ces valeurs : sans l'état canvas ni
        // l'état modifiable d'un matériau de préchauffe — sinon un variant instancié en
        // Play Mode rebattrait un matériau neutre hors transaction.
        const string MotCleTravaille = "_UI2_TRAVAILLE";
        static readonly int IdOmbreFrac = Shader.PropertyToID("_OmbreFrac");
        static readonly int IdOmbreCouleur = Shader.PropertyToID("_OmbreCouleur");
        static readonly int IdOmbreHauteurMax = Shader.PropertyToID("_OmbreHauteurMax");
        static readonly int IdLueurCouleur = Shader.PropertyToID("_LueurCouleur");
        static readonly int IdLueurFrac = Shader.PropertyToID("_LueurFrac");
        static readonly int IdBordLargeur = Shader.PropertyToID("_BordLargeur");
        static readonly int IdSelectionLargeur = Shader.PropertyToID("_SelectionLargeur");
        static readonly int IdSurvolLevee = Shader.PropertyToID("_SurvolLevee");
        static readonly int IdSurvolOmbre = Shader.PropertyToID("_SurvolOmbre");
        static readonly int IdSelectionLevee = Shader.PropertyToID("_SelectionLevee");
        static readonly int IdSelectionOmbre = Shader.PropertyToID("_SelectionOmbre");
        static readonly int IdSelectionHaloCouleur = Shader.PropertyToID("_SelectionHaloCouleur");
        static readonly int IdSelectionHaloLargeur = Shader.PropertyToID("_SelectionHaloLargeur");
        static readonly int IdHaloCouleur = Shader.PropertyToID("_HaloCouleur");
        static readonly int IdHaloLargeur = Shader.PropertyToID("_HaloLargeur");
        static readonly int IdAdoucir = Shader.PropertyToID("_Adoucir");
        static readonly int IdBrillanceCouleur = Shader.PropertyToID("_BrillanceCouleur");
        static readonly int IdBrillancePeriode = Shader.PropertyToID("_BrillancePeriode");
        static readonly int IdPilule = Shader.PropertyToID("_Pilule");
        static readonly int IdRayonAuto = Shader.PropertyToID("_RayonAuto");
        static readonly int IdRayons = Shader.PropertyToID("_Rayons");
        static readonly Dictionary<Material, LoiDeMarge> loisDeMarge =
            new Dictionary<Material, LoiDeMarge>();

        /// <summary>Marge uniforme de l'élément, mesurée sur la hauteur de son rectangle.</summary>
        public float Marge => MargeDe(image != null ? image.rectTransform.rect.height : 0f);

        /// <summary>Marges par côté de l'élément, mesurées sur son rectangle.</summary>
        public Vector4 Marges
        {
            get
            {
                var r = image != null ? image.rectTransform.rect : default(Rect);
                return MargesDe(r.width, r.height);
            }
        }

        /// <summary>Oublie les lois de marge mises en cache (matériaux régénérés).</summary>
        public static void OublierLesMarges()
        {
            loisDeMarge.Clear();
        }

        /// <summary>
        /// Couche d'ombre paint-only (crédits anneau/câble lumineux) : un détenteur dont les
        /// graphiques (barres, trajectoire, curseur) peignent EN DEHORS du rectangle
        /// reçoit une marge FIXE et sans neuf-tranche — les vertex bord_étendu
        /// sortent du rectangle dans les coins, leur ombre peinte par le shader aussi. La marge
        /// nominale reste le plancher (hauteur nulle, cartes déjà posées), la fixe l'élève :
        /// une marge non fixe ferait osciller le rayon ±X px à chaque frame du tilt.
        /// </summary>
        public float MargeDe(float hauteur)
        {
            // A non-negative inspector margin always wins, even 0, skipping both the floor and the
            // material law.
            if (marge >= 0f) return marge;
            float nominale = MargeDuPreset(preset);
            if (materiauPartage == null || hauteur <= 0f) return nominale;
            // The law is cached per material and never refreshed on its own; after materials
            // change, OublierLesMarges must be called or stale values persist.
            if (!loisDeMarge.TryGetValue(materiauPartage, out var m))
            {
                m = LoiDeMarge.Lire(materiauPartage);
                loisDeMarge[materiauPartage] = m;
            }
            // recouvrement NÉCESSAIRE — le max des étalements, pas leur somme : l'ombre
            // ET la lueur sont peintes derrière le bord ; deux marges séparées gonflaient le
            // mesh inutilement.
            float montee = m.hauteurMax > 0f ? Mathf.Min(hauteur, m.hauteurMax) : hauteur;
            float etalement = m.ombreVisible
                ? m.ombreFractions * montee * m.croissance + m.levee : 0f;
            float lueur = m.lueurFraction * hauteur;
            // anti-aliasement = un cran ; bord = _BordLargeur.
            float requis = Mathf.Max(Mathf.Max(etalement, lueur),
                Mathf.Max(m.porteeHalo, m.porteeSelection)) + m.bord + 2f + m.adoucir;
            // le PLANCHER nominal du preset reste garanti
            return Mathf.Max(nominale, requis);
        }

        /// <summary>
        /// Marges de mesh par côté, fonction du geste réel. Le neutre conserve la boîte du
        /// seul bord ; la pression et la montée ajoutent exactement l'ombre de contact et
        /// l'ombre portée/la lueur bornées par le shader au lieu d'assigner un plafond commun.
        /// </summary>
        public Vector4 MargesDe(float largeur, float hauteur)
        {
            // The per-side path applies only to button families and labels with a material and
            // positive height. Every other case returns the uniform MargeDe on all four sides.
            if (marge >= 0f || materiauPartage == null || hauteur <= 0f
                || FamilleDeBoutonDe(preset) == FamilleDeBouton.Aucune
                && !EstUneEtiquette(preset)) {
                float identique = MargeDe(hauteur);
                return new Vector4(identique, identique, identique, identique);
            }
            if (!loisDeMarge.TryGetValue(materiauPartage, out var m)) {
                m = LoiDeMarge.Lire(materiauPartage);
                loisDeMarge[materiauPartage] = m;
            }
            // Lift only counts in the hover state, weighted by the animated force, so margins
            // shrink as the hover fades.
            float levee = etat == UI2Relief.Etat.Survol ? ForceDeLEtat : 0f;
            float selection = etat == UI2Relief.Etat.Selectionne ? 1f : 0f;
            // The base box is anti-alias width + 1 + 2 px + border, kept even when no shadow is
            // visible.
            float adoucissement = m.adoucir + 1f + 2f + m.bord;
            float monteeLumineuse = m.levee * levee;
            float droite = 0f;
            float bas = 0f;
            if (m.ombreVisible) {
                float montee = m.hauteurMax > 0f ? Mathf.Min(hauteur, m.hauteurMax) : hauteur;
                float reponse = 1f + m.survolOmbre * levee;
                float diffusion = m.ombreDiffusion * montee * reponse;
                // The right side uses the X offset times the width, while the bottom uses montee
                // (height capped by hauteurMax).
                droite = m.ombreDecalageX * largeur * reponse + diffusion;
                bas = m.ombreDecalageY * montee * reponse + diffusion;
            }
            float lueurRequise = Mathf.Max(m.lueurFraction * hauteur * levee,
                Mathf.Max(m.porteeHalo, m.porteeSelection * selection));
            droite = adoucissement + Mathf.Max(droite, lueurRequise);
            bas = adoucissement + Mathf.Max(bas, lueurRequise);
            // Vector order is left, bottom, right, top. Left equals right; the top only takes lift
            // and glow, since the shadow never extends upward.
            return new Vector4(droite, bas, droite, adoucissement + monteeLumineuse + lueurRequise);
        }

        /// <summary>Les variantes colorées partagent une famille nommée sans remplacer leur nom de preset.</summary>
        public static FamilleDeBouton FamilleDeBoutonDe(Preset p) => p switch {
            Preset.PiluleJaune or Preset.PiluleJauneXL or Preset.TuileJaune or Preset.PiluleDoree
                or Preset.TuileDoree or Preset.TuileDoreeNette or Preset.HubOr => FamilleDeBouton.Jaune,
            Preset.PiluleContour or Preset.PiluleSecondaire or Preset.TuileSecondaire or Preset.DisqueBlanc => FamilleDeBouton.Clair,
            Preset.Pilule => FamilleDeBouton.Rail,
            Preset.PiluleDanger => FamilleDeBouton.Danger,
            Preset.PiluleDangerDouce or Preset.PiluleDangerContour => FamilleDeBouton.DangerDoux,
            Preset.PiluleEncre => FamilleDeBouton.Encre,
            Preset.AnneauFocus or Preset.AnneauFocusTuile => FamilleDeBouton.Focus,
            Preset.AnneauFocusSurJaune => FamilleDeBouton.FocusSurJaune,
            Preset.AnneauFocusProposition => FamilleDeBouton.FocusBleu,
            _ => FamilleDeBouton.Aucune,
        };

        /// <summary>Les étiquettes désignent deux paysages : aucun trait ne crée de cadre de bouton.</summary>
        public static bool EstUneEtiquette(Preset p)
            => p == Preset.ChipRarete || p == Preset.BandeauRarete;

        /// <summary>Marge nominale (px canvas) de chaque preset : le plancher de <see cref="MargeDe"/>.</summary>
        public static float MargeDuPreset(Preset p) => p switch {
            Preset.Modale or Preset.Infobulle or Preset.ModaleDense => 56f,
            Preset.PiluleJauneXL => 32f,
            Preset.PiluleJaune or Preset.TuileJaune or Preset.Pilule or Preset.PiluleTeinte
                or Preset.PiluleDanger or Preset.PiluleBlanche or Preset.PiluleEncre
                or Preset.PiluleDangerDouce or Preset.ChipRarete or Preset.DisqueBlanc
                or Preset.CarteFocus or Preset.PiluleSecondaire => 24f,
            Preset.PiluleDePartie => 18f,
            Preset.AnneauFocus or Preset.AnneauFocusSurJaune or Preset.TuileSelection
                or Preset.AnneauFocusTuile or Preset.AnneauCarteOr => 12f,
            Preset.AnneauVignette or Preset.PastilleOr => 8f,
            Preset.Keycap or Preset.CarteTeinte or Preset.EncartDoux or Preset.CadreVitrine
                or Preset.AnneauDore or Preset.Champ or Preset.PiluleContour or Preset.DisqueEtape
                or Preset.PiluleDangerContour or Preset.CarteRechargeInterieure
                or Preset.ChipPeintLisere => 4f,
            Preset.Chip or Preset.Tuile or Preset.VoileModal or Preset.VoileClair
                or Preset.BandeNom or Preset.PisteEteinte or Preset.AnneauRail or Preset.AnneauJauge
                or Preset.RemplissageJauge or Preset.ChipPeint or Preset.ChipPeintArrondie
                or Preset.CarteDanger or Preset.ZoneVitrine or Preset.ZoneDouce or Preset.BandeauOr
                or Preset.OngletOr or Preset.VoileAssombri or Preset.BadgeCoin or Preset.BadgeUrgence
                or Preset.OmbreDouce or Preset.HaloTitre or Preset.BandeNomFondue => 0f,
            Preset.PiluleDoree or Preset.TuileDoree => 40f,
            _ => 40f,
        };

        protected override void OnEnable()
        {
            base.OnEnable();
            image = GetComponent<Image>();
            AppliquerLeMateriau();
            AssurerLesCanauxDuCanvas();
            // Only fused surfaces join the per-frame guard.
            if (EstFusionnee) InscrireLaGardeDesCanaux(this);
            // Déclenche ModifyMesh pour agrandir immédiatement la fenêtre de mesh.
            if (image != null) image.SetVerticesDirty();
        }

        /// <summary>
        /// Garde de lot : les formes peintes au-delà du rectangle des matériaux
        /// conservés dépendent du canal <b>TexCoord3</b>, absent du quad Canvas standard. Aux bornes du lot d'une
        /// scène réelle, un matériau basculé autour d'un lot conservant un autre matériau a rendu un <b>trou noir</b>
        /// sous le bouton. La surface franchit alors le seuil par frame — ses vertices sont sales tant que ses sources
        /// bougent — ce qui garde aussi son canvas sur disque DEPUIS L'ÉDITEUR (<c>PlayModeStateChange</c> n'y répond
        /// pas) : le bouton FUSIONNÉ en force tient le disque, sinon il redevient une pose sans matériau conservé.
        /// </summary>
        void AssurerLesCanauxDuCanvas()
        {
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            var racine = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            HisserLesCanaux(racine);
            // Both root and nearest canvas get TexCoord1/2, since a nested canvas with
            // overrideSorting uses its own channel set.
            if (racine != canvas) HisserLesCanaux(canvas);
            if (!EstFusionnee) return;
            var lot = CanvasDeLot(plusProche: canvas, racine);
            // Fusion needs TexCoord3, normal and tangent on top of the base channels; they are
            // added only to the batching canvas.
            if (lot != null && (lot.additionalShaderChannels & ReqFusion) != ReqFusion)
                lot.additionalShaderChannels |= ReqFusion;
        }

        /// <summary>
        /// La sortie <b>racine secondaire</b> (<c>overrideSorting</c>) tient un disque ChatCanvas ENTIER pour elle
        /// seule — mesuré sur une capture Play Mode : 7 draws contre 29 dans le lot conservé, bud
        /// insertion quasi nul, mesh inchangé. Un hôte fusionné ne peut donc pas traverser ce
        /// seuil : il reçoit son propre canvas, VIDE et COPIÉ du préalable — les canaux TexCoord2/3
        /// rendent un lot, pas une surface. Sans copie l'hôte gardait <c>overrideSorting</c> et
        /// restait une sortie isolée — Play Mode : canvas Fusionne = 3 draws pour 0 sommet.
        /// </summary>
        Canvas CanvasDeLot(Canvas plusProche, Canvas racine)
        {
            // A nested canvas is used as the batch as is. Only a surface directly under the root
            // gets its own canvas on this object.
            if (plusProche != racine) return plusProche;
            var deMaison = GetComponent<Canvas>();
            if (deMaison != null) return deMaison;
            deMaison = gameObject.AddComponent<Canvas>();
            // DontSave keeps the added canvas and raycaster out of the scene and prefab on disk.
            deMaison.hideFlags = HideFlags.DontSave | HideFlags.DontUnloadUnusedAsset;
            deMaison.overrideSorting = false;
            // Channels are copied from the root so the new canvas does not drop those the root's
            // other surfaces need.
            deMaison.additionalShaderChannels = racine.additionalShaderChannels;
            bool interactive = false;
            // A raycaster is added only if some child graphic is a raycast target, so clicks keep
            // working under the new canvas.
            foreach (var graphic in GetComponentsInChildren<Graphic>(true))
                interactive |= graphic.raycastTarget;
            if (interactive && GetComponent<GraphicRaycaster>() == null) {
                var heritee = racine.GetComponent<GraphicRaycaster>();
                var raycaster = gameObject.AddComponent<GraphicRaycaster>();
                // hors sauvegarde (MCP §9) : le dons d'essai n'est pas une composante du prefab
                raycaster.hideFlags = HideFlags.DontSave | HideFlags.DontUnloadUnusedAsset;
                if (heritee != null) {
                    raycaster.ignoreReversedGraphics = heritee.ignoreReversedGraphics;
                    raycaster.blockingObjects = heritee.blockingObjects;
                    raycaster.blockingMask = heritee.blockingMask;
                }
            }
            return deMaison;
        }

        const AdditionalCanvasShaderChannels Req =
            AdditionalCanvasShaderChannels.TexCoord1 |
            AdditionalCanvasShaderChannels.TexCoord2;

        const AdditionalCanvasShaderChannels ReqFusion =
            Req |
            AdditionalCanvasShaderChannels.TexCoord3 |
            AdditionalCanvasShaderChannels.Normal |
            AdditionalCanvasShaderChannels.Tangent;

        static void HisserLesCanaux(Canvas canvas)
        {
            // Flags are written only when missing, so an already correct canvas is left untouched.
            if ((canvas.additionalShaderChannels & Req) != Req)
                canvas.additionalShaderChannels |= Req;
        }

        // ------------------------------------------------------------------
        // Garde des hôtes — une surface fusionnée ne peut plus mourir silencieusement.
        // Un hôte neutralisé par la garde de lot perdait uv2.z/.w et tous ses matériaux
        // conservés tout en restant peint : il redevenait un rectangle opaque sans aucun
        // avertissement, et le seul filet était un RecolleurDeNeufTranches externe par
        // écran. Un abonnement global re-vérifie chaque frame rendue uniquement les surfaces
        // FUSIONNÉES : sources bougées → vertices sales ⇒ MM repasse ET ses canaux sont
        // reposés dans le canvas (boutons ne redessinant qu'à l'occasion, F1
        // « Attendre l'adversaire »). Une signature par source évite aussi de figer
        // un hôte dont une source change seulement de matériau ou de masque.
        // Hyper scope : seules les surfaces fusionnées forment l'enregistrement global,
        // abonné seulement tant qu'il en existe ; chaque frame ne regarde donc pas tous les graphiques.
        // ------------------------------------------------------------------
        static readonly List<UI2Surface> surfacesFusionnees = new List<UI2Surface>();
        static bool gardeAbonnee;

        static void InscrireLaGardeDesCanaux(UI2Surface surface)
        {
            if (!surfacesFusionnees.Contains(surface)) surfacesFusionnees.Add(surface);
            // Subscribed once and never removed, even when the list empties; the flag prevents a
            // double subscription.
            if (!gardeAbonnee) {
                Canvas.willRenderCanvases += GarderLesCanaux;
                gardeAbonnee = true;
            }
        }

        static void GarderLesCanaux()
        {
            // Iterates backward so RemoveAt does not skip the next entry. Destroyed, disabled or
            // no-longer-fused surfaces leave the list here.
            for (int i = surfacesFusionnees.Count - 1; i >= 0; i--) {
                var surface = surfacesFusionnees[i];
                if (surface == null || !surface.isActiveAndEnabled || !surface.EstFusionnee)
                    surfacesFusionnees.RemoveAt(i);
                else {
                    surface.AssurerLesCanauxDuCanvas();
                    float signature = surface.SignatureDesSources();
                    // NaN never equals anything, so the first pass after a reset always dirties
                    // the mesh.
                    if (signature != surface.signatureDesSources) {
                        surface.signatureDesSources = signature;
                        surface.Salir();
                    }
                }
            }
        }

        [NonSerialized]
        float signatureDesSources = float.NaN;

        /// <summary>
        /// Signature géométrique des sources, dans le repère de l'hôte : une source qui se
        /// déplace, grandit ou rétrécit change l'empreinte même si le matériau, le masque et
        /// l'opération demeurent constants.
        /// </summary>
        float SignatureDesSources()
        {
            float somme = 0f;
            var hote = transform as RectTransform;
            // Reads at most two entries, the same bound ModifyMesh uses.
            for (int i = 0; i < fusion.Length && i < FormesFusionneesMax; i++) {
                var source = fusion[i].source;
                if (source == null || hote == null) continue;
                var origine = hote.InverseTransformPoint(source.TransformPoint(source.rect.center));
                var r = source.rect;
                // A rolling hash of center, size and slot index. Collisions are possible but only
                // cost a missed redraw.
                somme = somme * 31f + origine.x * 7f + origine.y * 13f + r.width * 17f + r.height * 19f + (i + 1) * 23f;
            }
            return somme;
        }

        /// <summary>
        /// Matériaux partagés, chargés une seule fois par Play Mode. Le Play Mode ne débute pas
        /// par recharger tous les domaines : sans cache, chaque OnEnable recharge son matériau,
        /// gonfle le tas Mono et déclenche un ramasse-miettes. Les Resources restent la source
        /// d'import.
        /// </summary>
        static readonly Dictionary<string, Material> cacheDesMateriaux = new Dictionary<string, Material>();

        static readonly Preset[] PresetsAPrechauffer = (Preset[])Enum.GetValues(typeof(Preset));
        static int prochainPresetAPrechauffer;
        static ResourceRequest requeteDeMateriau;
        static string nomDuMateriauEnVol;

        /// <summary>
        /// Matériau partagé : <c>Resources.Load</c> ne vit que dans l'idiome bornée
        /// <c>PrechaufferUnMateriauDePreset</c> (le Resources-audit recompte 0, asset par asset) ;
        /// le repli synchrone en Play, rare et COMPTÉ, met en cache comme avant —
        /// plus de chemin hors chargement pour casser un échange à froid.
        /// </summary>
        public static Material MateriauPartage(string nom)
        {
            // A cached null or a destroyed material (Unity's == null) falls through to a reload,
            // so missing materials are retried on every call and counted each time.
            if (cacheDesMateriaux.TryGetValue(nom, out var mat) && mat != null) return mat;
            ChargementsSynchrones++;
            mat = Resources.Load<Material>("UI2/Materiaux/" + nom);
            // Null is cached too when the load fails; the TryGetValue guard above still treats it
            // as missing.
            cacheDesMateriaux[nom] = mat;
            return mat;
        }

        /// <summary>Chargements Resources synchrones du repli hors préchauffe — doit
        /// rester flat sur un Play Mode entièrement préchauffé ; une remontée désigne un
        /// preset que la préchauffe n'a pas atteint.</summary>
        public static int ChargementsSynchrones { get; private set; }

        /// <summary>Chauffe UN matériau Resources (presets, puis figurines) : rend la main
        /// au frame — l'appelant itère jusqu'à 0.</summary>
        public static int PrechaufferUnMateriauDePreset()
        {
            // une requête déjà émise (figurine chargée PENDANT une frame entamée —
            // le coroutine saute le yield quand asset+cache existent au premier moveNext)
            if (requeteDeMateriau != null) {
                // Only one asynchronous request is in flight at a time; the caller keeps getting 1
                // until it completes and is stored.
                if (!requeteDeMateriau.isDone) return 1;
                RangerLeMateriauEnVol();
            }
            while (prochainPresetAPrechauffer < PresetsAPrechauffer.Length + UI2Glyphes.APrechauffer.Length) {
                // The cursor advances before the request is issued, so a material that fails to
                // load is not retried here; MateriauPartage falls back to a synchronous load and
                // counts it.
                var indice = prochainPresetAPrechauffer++;
                var nom = indice < PresetsAPrechauffer.Length
                    ? "UI2Surface_" + PresetsAPrechauffer[indice]
                    : UI2Glyphes.APrechauffer[indice - PresetsAPrechauffer.Length];
                // Names already cached are skipped without yielding, so a pass over fully cached
                // names finishes in one call and returns 0.
                if (cacheDesMateriaux.TryGetValue(nom, out var deja) && deja != null) continue;
                requeteDeMateriau = Resources.LoadAsync<Material>("UI2/Materiaux/" + nom);
                nomDuMateriauEnVol = nom;
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Écluse synchrone des BANCS seuls (<c>AttendreMateriauxUI2</c>) : une requête laissée
        /// pendante par l'atelier bornée par un délai attendait la frame seuil, qui saute les
        /// chaînes trop lentes — mesuré sur F0, <c>UI2Surface_SubLabel</c> chauffé ~7,0 s en diff
        /// d'image, soit bien après le premier cliché. Les menus n'y passent pas : la préchauffe
        /// y reste asynchrone et la frame d'interaction ne la subit pas.
        /// </summary>
        public static void TerminerLeMateriauEnVolPourLesBancs()
        {
            if (requeteDeMateriau != null) RangerLeMateriauEnVol();
        }

        static void RangerLeMateriauEnVol()
        {
            // A failed load leaves asset null, so nothing is cached and a later MateriauPartage
            // call loads it synchronously.
            if (requeteDeMateriau.asset is Material mat) cacheDesMateriaux[nomDuMateriauEnVol] = mat;
            requeteDeMateriau = null;
            nomDuMateriauEnVol = null;
        }

        /// <summary>Préparation sur disque du preset — sans matériau, le pipeline n'a rien à copier.</summary>
        public void PoserLePreset(Preset p, bool enPilule = false)
        {
            preset = p;
            pilule = enPilule;
            image = GetComponent<Image>();
            AppliquerLeMateriau();
            AssurerLesCanauxDuCanvas();
            if (image != null) image.SetVerticesDirty();
        }

        /// <summary>Pose l'intention dans l'élément même ; géométrie et état voyagent dans le stream des sommets.</summary>
        public void PoserLaFusion(params FormeFusionnee[] formes)
        {
            // A null array becomes empty, so later loops never see null.
            fusion = formes ?? new FormeFusionnee[0];
            // Clearing the signature makes the guard dirty the mesh on its next pass.
            signatureDesSources = float.NaN;
            if (EstFusionnee) {
                AssurerLesCanauxDuCanvas();
                // une surface désactivée n'est pas suivie ; elle s'inscrit à sa réactivation
                // (OnEnable)
                if (isActiveAndEnabled) InscrireLaGardeDesCanaux(this);
            }
            Salir();
        }

        /// <summary>
        /// Remplace UNE forme sans recréer la liste quand son contenu est inchangé, et sans bouger
        /// les indices des autres (une jauge d'état-de-partie garde ainsi sa carte au même rang). Redessine
        /// HORS du contexte du MOTEUR de fusion : l'appelant du contexte le coupe sur
        /// le graphique — sinon le Rebuild se poserait APRÈS sa propre boucle de moteur,
        /// dont la forme périmée d'un ancien saut serait peinte une frame de trop.
        /// </summary>
        public void PoserLaForme(int indice, FormeFusionnee forme)
        {
            // Indices outside 0..1 are ignored silently.
            if (indice < 0 || indice >= FormesFusionneesMax) return;
            var tableau = fusion ?? new FormeFusionnee[0];
            // An identical shape returns early so no redraw is triggered.
            if (tableau.Length > indice && MemeForme(tableau[indice], forme)) return;
            // Growing the array keeps its reference for entries beyond the old length, which stay
            // default.
            if (tableau.Length <= indice) System.Array.Resize(ref tableau, indice + 1);
            tableau[indice] = forme;
            PoserLaFusion(tableau);
        }

        static bool MemeForme(FormeFusionnee a, FormeFusionnee b)
            => a.source == b.source && a.centre == b.centre && a.taille == b.taille
               && Mathf.Approximately(a.rayon, b.rayon) && a.pilule == b.pilule
               && Mathf.Approximately(a.conge, b.conge) && a.operation == b.operation
               && a.teinteSecondaire == b.teinteSecondaire && Mathf.Approximately(a.retrait, b.retrait)
               && a.poche == b.poche;

        /// <summary>État peint de l'élément. Change uv2.w, sans reconstruire le mesh.</summary>
        public void PoserLEtat(UI2Relief.Etat e)
        {
            if (etat == e) return;
            etat = e;
            if (image == null) image = GetComponent<Image>();
            if (image != null) image.SetVerticesDirty();
        }

        /// <summary>
        /// D2 — force animée de l'état peint (survol/enfoncement). Elle voyage au shader sous
        /// forme d'atténuation (uv0.z) et borne la levée prise en compte par les marges.
        /// </summary>
        public float ForceDeLEtat => 1f - attenuationDeLEtat;
        [NonSerialized]
        float attenuationDeLEtat;

        [NonSerialized]
        float phaseDeBrillance;

        public void PoserLaForceDeLEtat(float force)
        {
            // Force is stored inverted as attenuation: force 1 gives 0. Changes under 0.0005 are
            // dropped to avoid a rebuild every frame.
            float prochaine = 1f - Mathf.Clamp01(force);
            if (Mathf.Abs(prochaine - attenuationDeLEtat) < 0.0005f) return;
            attenuationDeLEtat = prochaine;
            Salir();
        }

        public void PoserLaBrillance(float phase)
        {
            // The phase is clamped to 0..1 and travels in uv0.w.
            float prochaine = Mathf.Clamp01(phase);
            if (Mathf.Abs(prochaine - phaseDeBrillance) < 0.0005f) return;
            phaseDeBrillance = prochaine;
            Salir();
        }

        public bool PorteUneBrillance => materiauPartage != null
            && materiauPartage.GetColor(IdBrillanceCouleur).a > 0.001f;
        public bool BrillanceAutomatique => PorteUneBrillance
            && materiauPartage.GetFloat(IdBrillancePeriode) > 0.001f;

        /// <summary>La geometrie peinte-first publie dans <c>_Rayons</c> ; le shader n'invente pas une seconde mesure.</summary>
        public float RayonEffectif(Vector2 taille)
        {
            float plafond = Mathf.Min(Mathf.Abs(taille.x), Mathf.Abs(taille.y)) * 0.5f;
            // A pill, from the component or from the material's _Pilule, always uses half the
            // smaller side, ignoring every explicit radius.
            if (pilule || (materiauPartage != null && materiauPartage.GetFloat(IdPilule) > 0.5f)) return plafond;
            // Every radius is capped at half the smaller side.
            if (rayonElement > 0f) return Mathf.Min(rayonElement, plafond);
            return materiauPartage == null
                ? Mathf.Min(rayons.x, plafond)
                : materiauPartage.GetFloat(IdRayonAuto) > 0.5f
                    ? Mathf.Min(UI2Relief.RayonDe(taille.x, taille.y), plafond)
                    : Mathf.Min(materiauPartage.GetVector(IdRayons).x, plafond);
        }
        /// <summary>V2 : l'hôte se compose avec ≥ 1 forme — le chemin de la surface fusionnée.</summary>
        public bool EstFusionnee
        {
            get
            {
                if (fusion == null) return false;
                for (int i = 0; i < fusion.Length && i < FormesFusionneesMax; i++) {
                    // une forme INCLUSE ou une POCHE arme le lot : le canal étendu, la garde
                    // de lot et le disque à part ne sont pas le privilège des poches.
                    if (fusion[i].operation != OperationDeFusion.Union || fusion[i].poche) return true;
                }
                return false;
            }
        }

        // Point unique des déclencheurs d'affichage.
        void Salir()
        {
            if (image == null) image = GetComponent<Image>();
            if (image != null) image.SetVerticesDirty();
        }

        protected override void OnDisable()
        {
            // Dirtying before base.OnDisable makes the image rebuild its default mesh without this
            // effect.
            if (image != null) image.SetVerticesDirty();
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            if (image != null) image.SetVerticesDirty();
        }

        void AppliquerLeMateriau()
        {
            if (image == null) return;
            // TOUJOURS un matériau PARTAGÉ (propertyBlock forbidden) : l'image reçoit
            // l'asset du cache, jamais une copie instanciée.
            var nom = "UI2Surface_" + preset.ToString();
            materiauPartage = MateriauPartage(nom);
            if (materiauPartage == null) {
                // With no material found, the image keeps its previous material and ModifyMesh
                // still enlarges the quad.
                Debug.LogWarning($"[BBBUI2] UI2_SURFACE_MATERIAU_ABSENT preset={preset} chemin=UI2/Materiaux/{nom}", this);
                return;
            }
            // Assigned only when different, to avoid a material rebuild on every enable.
            if (image.material != materiauPartage) image.material = materiauPartage;
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || image == null) return;
            var rt = image.rectTransform;
            var rect = rt.rect;
            // Marge de ce preset (ombre + lueur + bord + montée ×2 interactif + épaisseur du bord),
            // par CÔTÉ : gauche, bas, droite, haut.
            var marges = MargesDe(rect.width, rect.height);
            // The radial fan uses a single radius, so it takes the largest of the four side
            // margins.
            float marge = Mathf.Max(Mathf.Max(marges.x, marges.y), Mathf.Max(marges.z, marges.w));
            var halfSize = new Vector2(rect.width * 0.5f, rect.height * 0.5f);
            var centreHote = rect.center;

            var couleur32 = (Color32)image.color;
            float pill = pilule ? 1f : 0f;
            // La demi-taille voyage dans uv2.xy. `_Etat`
            // stocke l'enum, jamais la force animée : la même carte peut monter au survol,
            // s'enfoncer sans rebond au press, puis garder sa sélection avec deux rampes
            // indépendantes (la force voyage en uv0.z, la brillance en uv0.w).
            float motState = (int)etat;
            // uv0.x carries 0.5 + element radius, so any value at or below 0.5 means no element
            // radius (rayonElement ≤ 0 clamps to 0). uv0.y is the image alpha in 0..1.
            var inputUv0 = new Vector4(0.5f + Mathf.Max(0f, rayonElement), couleur32.a / 255f,
                attenuationDeLEtat, phaseDeBrillance);
            var input = UIVertex.simpleVert;
            input.color = couleur32;
            input.uv0 = inputUv0;
            // uv2 = (half width, half height, pill 0/1, state enum as float); this is why
            // TexCoord2 must be enabled on the canvas.
            input.uv2 = new Vector4(halfSize.x, halfSize.y, pill, motState);

            // V2 — les formes fusionnées voyagent DANS le mesh : la première dans tangent,
            // la seconde dans uv3, leurs rayons dans normal. Lot conservé = le matériau de l'hôte
            // (le lot est peint en une passe dans SON état).
            float drapeaux = 0f;
            float congeHote = 0f;
            var unionMin = -halfSize;
            var unionMax = halfSize;
            if (EstFusionnee) {
                // The signature is refreshed here so the per-frame guard does not dirty the mesh
                // again for the same source layout.
                drapeaux = EcrireLaFusion(ref input, rt, centreHote, ref unionMin, ref unionMax, out congeHote);
                signatureDesSources = SignatureDesSources();
            }

            vh.Clear();
            // drapeaux is 0 when no shape was placed, so a fused host whose shapes are all skipped
            // unions takes the plain quad path.
            if (drapeaux > 0.5f) {
                // chemin fusionnée — le rect élargi à l'UNION des formes,
                // puis des marges de chaque côté
                AjouterSommet(vh, input, centreHote,
                    new Vector2(unionMin.x - marges.x, unionMin.y - marges.y), drapeaux, congeHote);
                AjouterSommet(vh, input, centreHote,
                    new Vector2(unionMin.x - marges.x, unionMax.y + marges.w), drapeaux, congeHote);
                AjouterSommet(vh, input, centreHote,
                    new Vector2(unionMax.x + marges.z, unionMax.y + marges.w), drapeaux, congeHote);
                AjouterSommet(vh, input, centreHote,
                    new Vector2(unionMax.x + marges.z, unionMin.y - marges.y), drapeaux, congeHote);
            } else if (image.type == Image.Type.Filled &&
                       image.fillMethod == Image.FillMethod.Radial360) {
                // jauge annulaire/circulaire : un secteur triangulé en éventail
                // autour du centre, de rayon la demi-diagonale plus la marge
                float fill = Mathf.Clamp01(image.fillAmount);
                // Empty fill returns after vh.Clear, so nothing is drawn at all.
                if (fill <= 0f) return;

                float originAngle;
                switch ((Image.Origin360)image.fillOrigin) {
                    case Image.Origin360.Top:    originAngle = 90f;  break;
                    case Image.Origin360.Right:  originAngle = 0f;   break;
                    case Image.Origin360.Bottom: originAngle = 270f; break;
                    default:                     originAngle = 180f; break;
                }
                float arc = 360f * fill;
                float sens = image.fillClockwise ? -1f : 1f;
                // The radius is the half diagonal plus the margin, so the fan covers the rect
                // corners and the margin at every angle.
                float margeRadiale = halfSize.magnitude + marge;
                // One segment per 6° or part of one, at least 1. Example: fill 0.25 gives a 90°
                // arc and 15 segments.
                int segments = Mathf.Max(1, Mathf.CeilToInt(arc / 6f));

                // Vertex 0 is the fan center; the triangles (0, i+1, i+2) below rely on that
                // index.
                AjouterSommet(vh, input, centreHote, Vector2.zero, 0f, 0f);
                for (int i = 0; i <= segments; i++) {
                    float ang = (originAngle + sens * arc * i / segments) * Mathf.Deg2Rad;
                    var local = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * margeRadiale;
                    AjouterSommet(vh, input, centreHote, local, 0f, 0f);
                }
                for (int i = 0; i < segments; i++) vh.AddTriangle(0, i + 1, i + 2);
                // Return here so the quad triangles at the end are not added to the fan.
                return;
            } else {
                // chemin standard (banc de capture B0/B5 — D1/D2 inchangé) ;
                // jauge Horizontale remplie depuis la gauche : le bord droit du quad
                // est tronqué à la proportion remplie
                float bordDroit = halfSize.x + marges.z;
                if (image.type == Image.Type.Filled &&
                    image.fillMethod == Image.FillMethod.Horizontal &&
                    image.fillOrigin == (int)Image.OriginHorizontal.Left) {
                    float fill = Mathf.Clamp01(image.fillAmount);
                    if (fill <= 0f) return; // aucune bande posée — rien à peindre
                    // bande partielle : tronquée ; jauge pleine : le quad garde sa marge droite
                    if (fill < 1f) bordDroit = Mathf.Lerp(-halfSize.x, halfSize.x, fill);
                }
                AjouterSommet(vh, input, centreHote,
                    new Vector2(-halfSize.x - marges.x, -halfSize.y - marges.y), 0f, 0f);
                AjouterSommet(vh, input, centreHote,
                    new Vector2(-halfSize.x - marges.x, halfSize.y + marges.w), 0f, 0f);
                AjouterSommet(vh, input, centreHote,
                    new Vector2(bordDroit, halfSize.y + marges.w), 0f, 0f);
                AjouterSommet(vh, input, centreHote,
                    new Vector2(bordDroit, -halfSize.y - marges.y), 0f, 0f);
            }
            // The two triangles assume vertex order bottom-left, top-left, top-right,
            // bottom-right.
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        static void AjouterSommet(VertexHelper vh, UIVertex gabarit, Vector2 centre,
            Vector2 local, float drapeaux, float k2)
        {
            var v = gabarit;
            v.position = centre + local;
            // uv1 holds the vertex offset from the host center plus flags and the second fillet,
            // so the shader can rebuild its position in the rect without relying on the pivot.
            v.uv1 = new Vector4(local.x, local.y, drapeaux, k2);
            vh.AddVert(v);
        }

        /// <summary>
        /// Empaquette les ≤ 2 formes : forme 1 → tangent, forme 2 → uv3 ; leurs rayons
        /// dans normal.x / normal.z, le congé de la première dans normal.y, celui de la
        /// seconde ressort en <paramref name="k2"/>. Drapeaux de la forme 1 : opération
        /// + 16 (teinte secondaire) + 64 (pilule) + 256 (poche) ; forme 2 : opération × 4
        /// + 32 + 128 + 512.
        ///
        /// Reprend le gabarit du sommet ; élargit l'enveloppe d'union réelle, que l'appelant
        /// utilise comme dimensions du rect.
        /// </summary>
        float EcrireLaFusion(ref UIVertex gabarit, RectTransform hote, Vector2 centreHote,
            ref Vector2 unionMin, ref Vector2 unionMax, out float k2)
        {
            float drapeaux = 0f;
            k2 = 0f;
            var p1 = Vector3.zero;
            int placees = 0;
            bool premiereEtendue = true;
            bool unionVue = true;
            for (int i = 0; i < fusion.Length && placees < FormesFusionneesMax; i++) {
                // une union simple (hors poche) ne se compose pas : elle est ignorée
                if (fusion[i].operation == OperationDeFusion.Union && !fusion[i].poche) continue;
                // la première forme prend le slot 1, sauf une poche arrivant tant que le
                // slot 2 n'a pas encore servi : elle passe alors au slot 2
                bool premiere = premiereEtendue && !(fusion[i].poche && unionVue);
                // Each branch consumes its slot flag, so at most one shape lands in each slot;
                // placees then stops the loop at two.
                if (premiere) premiereEtendue = false; else unionVue = false;
                var formeSourceUI = fusion[i].source;
                var centre = fusion[i].centre;
                var taille = fusion[i].taille;
                if (formeSourceUI != null && hote != null) {
                    var worldCentre = formeSourceUI.TransformPoint(formeSourceUI.rect.center);
                    // The source center is converted into the host's local space, then made
                    // relative to the host rect center, because vertex positions are written as
                    // centreHote + local.
                    centre = (Vector2)hote.InverseTransformPoint(worldCentre) - centreHote;
                    var sourceScale = formeSourceUI.lossyScale;
                    var hoteScale = hote.lossyScale;
                    // Size is rescaled by the lossy-scale ratio so a source under a different
                    // scale is measured in host units. Example: width 100, source scale 2, host
                    // scale 1 gives 200.
                    taille = new Vector2(
                        formeSourceUI.rect.width * SafeRatio(sourceScale.x, hoteScale.x),
                        formeSourceUI.rect.height * SafeRatio(sourceScale.y, hoteScale.y));
                }
                var demiLocale = new Vector2(
                    Mathf.Max(0.5f, Mathf.Abs(taille.x) * 0.5f - fusion[i].retrait),
                    Mathf.Max(0.5f, Mathf.Abs(taille.y) * 0.5f - fusion[i].retrait));
                var zone = new Vector4(centre.x, centre.y, demiLocale.x, demiLocale.y);
                float conge = Mathf.Max(0f, fusion[i].conge);
                float o = (int)fusion[i].operation;
                // Tangent gets the zone of shape 1 (center xy, half size zw); normal.x its radius
                // and normal.y its fillet.
                if (premiere) { gabarit.tangent = zone; p1.x = Mathf.Max(0f, fusion[i].rayon);
                    p1.y = conge;
                    // Flags pack into disjoint bits: the operation in the low bits, then 16/64/256
                    // for shape 1 and operation×4 plus 32/128/512 for shape 2. Operation values
                    // must stay below 4 or the two shapes overlap.
                    drapeaux += o
                        + (fusion[i].teinteSecondaire ? 16f : 0f) + (fusion[i].pilule ? 64f : 0f)
                        + (fusion[i].poche ? 256f : 0f); }
                else { gabarit.uv3 = zone; p1.z = Mathf.Max(0f, fusion[i].rayon); k2 = conge;
                    drapeaux += o * 4f
                        + (fusion[i].teinteSecondaire ? 32f : 0f) + (fusion[i].pilule ? 128f : 0f)
                        + (fusion[i].poche ? 512f : 0f); }
                // seule une forme en union élargit l'enveloppe du mesh ; les autres
                // opérations restent dans le rect de l'hôte
                if (fusion[i].operation == OperationDeFusion.Union) {
                    // The envelope is padded by the fillet so the blended joint still lies inside
                    // the mesh.
                    unionMin = Vector2.Min(unionMin, centre - demiLocale - Vector2.one * conge);
                    unionMax = Vector2.Max(unionMax, centre + demiLocale + Vector2.one * conge);
                }
                placees++;
            }
            // normal is written even when only one shape is placed; the unused normal.z stays 0.
            gabarit.normal = p1;
            return drapeaux;
        }

        static float SafeRatio(float a, float b)
            => Mathf.Abs(b) > 1e-6f ? a / b : 1f;

        public enum FamilleDeBouton
        {
            Aucune,
            /// <summary>
            /// Appended values shift nothing: inputs are stored by enum index, so new presets go at
            /// the end and existing ones are never reordered or removed.
            /// </summary>
            Jaune,
            Clair,
            Rail,
            Danger,
            DangerDoux,
            Encre,
            Focus,
            FocusSurJaune,
            FocusBleu,
        }

        public enum Preset
        {
            Carte,
            CarteDouce,
            CarteVoile,
            Modale,
            Pilule,
            PiluleJaune,
            PiluleTeinte,
            Tuile,
            Chip,
            Infobulle,
            PlaqueNom,
            AnneauFocus,
            CarteSelection,
            TuileSelection,
            CartePremium,
            VoileModal,
            PiluleDanger,
            CarteArt,
            BandeNom,
            PiluleBlanche,
            PisteEteinte,
            Keycap,
            CarteOr,
            CarteArgent,
            CarteTeinte,
            AnneauRail,
            AnneauJauge,
            PiluleEncre,
            ChipPeint,
            PiluleDangerDouce,
            CarteDanger,
            CarteRarete,
            ChipRarete,
            AnneauFocusTuile,
            PiluleJauneXL,
            TuileJaune,
            RemplissageJauge,
            CarteVitrine,
            EncartDoux,
            CadreVitrine,
            PiluleDoree,
            AnneauDore,
            CaseContour,
            PanneauDetails,
            ToucheClavier,
            Champ,
            PiluleContour,
            DisqueEtape,
            CarteInterieure,
            CarteContour,
            ZoneVitrine,
            ModaleDense,
            CarteRecharge,
            TuileDoree,
            ZoneDouce,
            PiluleDangerContour,
            BandeauOr,
            AnneauCarteOr,
            CarteRechargeInterieure,
            ModaleLegere,
            TuileBlanche,
            TuileContourVerre,
            CarteLaiteuse,
            PlaqueSociale,
            AnneauRailFin,
            AnneauJaugeFin,
            SiegePret,
            SiegePretInterieur,
            SiegeAttente,
            SiegeAttenteInterieur,
            CaseVerre,
            RefusCerne,
            CadreVignette,
            TuileDoreeNette,
            ChipPeintLisere,
            OngletArc,
            AnneauVignette,
            Squelette,
            CreationVerre,
            CreationInterieur,
            CreationVitrine,
            CreationNuance,
            HubCarte,
            HubBanniere,
            HubOr,
            SocialVerre,
            SocialCarte,
            SocialTeinte,
            PiluleSecondaire,
            CarteElue,
            CarteMode,
            CarteModeElue,
            CarteVedette,
            BadgeCoin,
            TuileVitrineTravaillee,
            OmbreDouce,
            CaseBulle,
            CaseBulleFocus,
            CarteFusionnee,
            HaloTitre,
            CarteCosmetique,
            CarteCosmetiqueElue,
            CarteCosmetiqueVerrou,
            CarteCreature,
            CarteCreatureElue,
            BandeNomFondue,
            PastilleOr,
            CarteOffre,
            CarteOffreElue,
            BandeauRarete,
            TuileSecondaire,
            CartePremiumElue,
            CartePalierElue,
            CartePalier,
            CartePalierDesignee,
            CartePremiumDesignee,
            VoilePhare,
            AnneauFocusProposition,
            InfoCerne,
            OngletOr,
            DisqueBlanc,
            CarteFocus,
            CarteOffreLueur,
            CarteOffreLegendaire,
            BandeauRecompenses,
            BadgeUrgence,
            CarteVoileLiseree,
            AnneauFocusSurJaune,
            PiluleDePartie,
            VoileAssombri,
            VoileClair,
            CartePleine,
            CartePleineDesignee,
            ChipPeintArrondie,
            Ivoire,
            Pierre,
            CarteDuMotifChoisi,
            CarteDuMotif,
            BulleMoi,
            BulleAutrui,
            Cream,
            ActionBonus,
            DangerSolide,
            CarrePateBrique,
            MarcheRivet,
            MarcheCuir,
            ClairActif,
            Ferme,
            BoutonNavPasse,
            FondPage,
            CarteInfo,
            BoutonPoseur,
            BoutonAchat,
            CartonClair,
            ContourClair,
            Or,
            Vide,
            Primaire,
            VoileSur,
            CarteDesignee,
            CarteABord,
            BandeauRareteMarque,
        }
    }
}
