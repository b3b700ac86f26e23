/*
 * Lays out a screen with two states, a locker ("casier") at t = 0 and a showcase ("vitrine") at t
 * = 1, inside a zone RectTransform, and animates every piece between them. Calculer is a pure
 * static function that turns the zone size in concept units, the profile, the disposition and the
 * chrome reserves into a Plan of rectangles. Appliquer keeps that plan and rebuilds it only when
 * the size, profile, reserves, flags or rail scroll changed; Poser then interpolates each
 * RectTransform, CanvasGroup and touch area from it. A second plan, which gives one grid column to
 * the scene, is blended in through largeurDeScene. The rail's vertical scroll lives in a
 * UI2Defilement1D driven by drag and wheel events and advanced in LateUpdate; once the layout
 * rests in the locker, the locker's navigation is stitched by a nearest-neighbour search.
 */
namespace SOLVEDEX.UI2
{
    /// <summary>
    /// ExecuteAlways makes OnEnable, OnRectTransformDimensionsChange and LateUpdate lay the screen
    /// out in edit mode as well as in play. The four EventSystems interfaces deliver drags and
    /// wheel turns to this object, and they act only when they start or happen over a rail that
    /// scrolls.
    /// </summary>
    [UnityEngine.ExecuteAlways]
    [UnityEngine.DisallowMultipleComponent]
    public sealed class UI2MiseEnPageDeVitrine : UnityEngine.MonoBehaviour,
        UnityEngine.EventSystems.IBeginDragHandler, UnityEngine.EventSystems.IDragHandler,
        UnityEngine.EventSystems.IEndDragHandler, UnityEngine.EventSystems.IScrollHandler
    {
        /// <summary>
        /// Collection builds the three-panel locker (two tile columns, a foot row, the plate and
        /// AJUSTER) and a second plan for the wide scene. Carte builds two rows of tiles around the
        /// player card and gives the plate and AJUSTER zero-width locker boxes, which Poser treats
        /// as absent.
        /// </summary>
        public UI2MiseEnPageDeVitrine.Disposition disposition;
        /// <summary>
        /// Rail scroll in concept units. Its Position is baked into the plan's contenuDuRail, so
        /// every scroll change must rebuild the plan; LateUpdate and OnDrag set plan to null for
        /// that reason.
        /// </summary>
        private readonly SOLVEDEX.UI2.UI2Defilement1D defilementDuRail = new SOLVEDEX.UI2.UI2Defilement1D();
        /// <summary>
        /// Scratch output of Plan.Melanger, reused so that a mid-animation blend allocates nothing.
        /// Its arrays are planLarge's own arrays, not copies.
        /// </summary>
        private readonly UI2MiseEnPageDeVitrine.Plan planMelange = new UI2MiseEnPageDeVitrine.Plan();
        /// <summary>
        /// Bit mask of the live locker entries and edges at the last stitching. Starting at -1
        /// makes the first comparison in Appliquer differ, so the locker gets stitched once.
        /// </summary>
        private int vivantesCousues = -1;
        /// <summary>
        /// Locker selectables collected by EntreesDuCasier before each stitching and each mask.
        /// VersLeCasier uses it to tell links into the locker from links elsewhere.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.UI.Selectable> entreesCousues = new System.Collections.Generic.List<UnityEngine.UI.Selectable>();
        /// <summary>
        /// Edge selectables kept for stitching: the non-null entries of bordsDuCasier, without
        /// duplicates and without any that are already locker entries.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.UI.Selectable> bordsCousus = new System.Collections.Generic.List<UnityEngine.UI.Selectable>();
        /// <summary>
        /// Scratch list with two uses: the search pool (entries, then edges) in CoudreLeCasier, and
        /// a temporary buffer inside EntreesDuCasier, which clears it. CoudreLeCasier therefore
        /// fills it only after the entries are collected.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.UI.Selectable> candidatsDeCouture = new System.Collections.Generic.List<UnityEngine.UI.Selectable>();
        /// <summary>
        /// Buffer handed to UI2DecoupeDouce.AssurerSur for each rail entry; its initial capacity of
        /// 48 avoids regrowth.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.UI.MaskableGraphic> tamponDuRail = new System.Collections.Generic.List<UnityEngine.UI.MaskableGraphic>(48);
        /// <summary>
        /// Concept-unit size of the last computed plan. Appliquer recomputes when the size moves by
        /// more than 0.5 units (squared distance above 0.25).
        /// </summary>
        private UnityEngine.Vector2 tailleCalculee = new UnityEngine.Vector2(-1f, -1f);
        /// <summary>
        /// Reserves, in zone units, behind the last plan. The value -2 lies more than 0.5 away from
        /// the "none" value -1 and from 0, so the first check always reports a change.
        /// </summary>
        private float reserveHautCalculee = -2f;
        private float reserveBasCalculee = -2f;
        /// <summary>
        /// Zone units per concept unit: 1 on PC and 0.5555556 in compact. Every plan rectangle is
        /// multiplied by it when placed.
        /// </summary>
        private float echelle = 1f;
        /// <summary>
        /// Dirty flag read by LateUpdate. Appliquer clears it; MontrerLEntree, OnDrag, OnScroll and
        /// the lifecycle callbacks raise it.
        /// </summary>
        private bool aAppliquer = true;
        /// <summary>
        /// Corner buffer for GetWorldCorners in the reserve measurements. Being static, it is
        /// shared by every instance and is only used within a single call.
        /// </summary>
        private static readonly UnityEngine.Vector3[] coins = new UnityEngine.Vector3[4];
        [UnityEngine.TooltipAttribute("La zone (le Wrapper de l'écran) dont on dérive tout.")]
        public UnityEngine.RectTransform zone;
        [UnityEngine.TooltipAttribute("Le panneau de verre de la scène (porte le diorama, étiré dedans).")]
        public UnityEngine.RectTransform scene;
        [UnityEngine.TooltipAttribute("L'ancre de la pièce centrale : la vitrine 3D (Collection) ou la carte de joueur (« Ma carte »).")]
        public UnityEngine.RectTransform piece;
        [UnityEngine.TooltipAttribute("Le panneau du rail (verre), et le parent de ses entrées (il défile au téléphone).")]
        public UnityEngine.RectTransform rail;
        public UnityEngine.CanvasGroup railGroupe;
        public UnityEngine.RectTransform contenuDuRail;
        [UnityEngine.TooltipAttribute("Les touches Q / E en tête et en pied du rail (PC), et les filets entre les groupes.")]
        public UnityEngine.RectTransform toucheQ;
        public UnityEngine.RectTransform toucheE;
        [UnityEngine.TooltipAttribute("Les touches LT / RT du rail ne se montrent qu'au clavier et à la manette (l'écran le pose d'après le dernier appareil).")]
        public bool toucheVisibles = true;
        [UnityEngine.TooltipAttribute("La fiche (nom, rareté, gros bouton) : un bandeau sous la créature au PC, une carte à sa droite au téléphone.")]
        public UnityEngine.RectTransform fiche;
        public UnityEngine.CanvasGroup ficheGroupe;
        [UnityEngine.TooltipAttribute("La bande des cartes, et la rangée au-dessus (entrées de l'Atelier, « Tout voir », puces de source).")]
        public UnityEngine.RectTransform bande;
        public UnityEngine.CanvasGroup bandeGroupe;
        public UnityEngine.RectTransform rangeeDeBande;
        public UnityEngine.CanvasGroup rangeeGroupe;
        [UnityEngine.TooltipAttribute("« Glisse pour faire tourner », sous la créature dans la vitrine.")]
        public UnityEngine.RectTransform indiceRotation;
        [UnityEngine.TooltipAttribute("Le casier seul : la consigne en tête, et les entrées de l'Atelier au pied.")]
        public UnityEngine.RectTransform consigne;
        public UnityEngine.RectTransform atelierPilule;
        public UnityEngine.RectTransform atelierCreer;
        public UnityEngine.CanvasGroup casierGroupe;
        [UnityEngine.TooltipAttribute("Les tuiles du casier, dans l'ordre de lecture (colonne gauche, colonne droite, rangée du bas).")]
        public SOLVEDEX.UI2.UI2EmplacementDeVitrine[] emplacements = new SOLVEDEX.UI2.UI2EmplacementDeVitrine[0];
        [UnityEngine.TooltipAttribute("Les entrées du rail, dans le même ordre.")]
        public SOLVEDEX.UI2.UI2EntreeDeRail[] entrees = new SOLVEDEX.UI2.UI2EntreeDeRail[0];
        [UnityEngine.TooltipAttribute("Les indices où commence un groupe du rail (filet au-dessus) : Collection 4 et 8.")]
        public int[] debutsDeGroupe = new int[0];
        public UnityEngine.RectTransform[] filets = new UnityEngine.RectTransform[0];
        [UnityEngine.TooltipAttribute("⭐ refonte-ui-ux : les panneaux du casier (« Sur moi », « En partie », « Expression ») — Collection seulement.")]
        public UnityEngine.RectTransform[] panneauxDuCasier = new UnityEngine.RectTransform[0];
        [UnityEngine.TooltipAttribute("Les en-têtes des groupes du rail (« Sur moi », « En partie », « Expression »), dans le contenu du rail.")]
        public UnityEngine.RectTransform[] enTetesDeGroupe = new UnityEngine.RectTransform[0];
        [UnityEngine.TooltipAttribute("Les pièces de la chrome du HAUT (titre, soldes) : la zone commence sous la plus basse d'entre elles. Vide : `ReserveHaut*`.")]
        public UnityEngine.RectTransform[] reperesDuHaut = new UnityEngine.RectTransform[0];
        /// <summary>
        /// Besides flooring the measured top reserve in ReserveDuHautPosee, Poser uses this value
        /// to keep the creature's ceiling at least this far under the scene top.
        /// </summary>
        [UnityEngine.TooltipAttribute("« Hybride » au PC (H5) : sous le chrome, la réserve du haut ne descend jamais sous cette valeur (unités de la zone ; 124 : la ligne des sections). Négative : aucune.")]
        public float reserveHautMinimale = -1f;
        [UnityEngine.TooltipAttribute("« Hybride » au PC (revue R1, M6) : la réserve du bas ne descend jamais sous cette valeur (unités de la zone) — le panneau du pied du casier garde la marge d'écran de 32. Négative : aucune.")]
        public float reserveBasMinimale = -1f;
        [UnityEngine.TooltipAttribute("Sans repère du bas (« Ma carte » au téléphone : ni nav ni keycap au pied), la réserve du bas en unités de la zone ; négative : les jetons.")]
        public float reserveBasSansRepere = -1f;
        [UnityEngine.TooltipAttribute("Les entrées de la chrome qui BORDENT le casier (le retour du fil, AJUSTER, la nav basse) : le casier se coud à elles, et elles au casier — dans leurs sens libres ou déjà tournés vers lui seulement (leurs chaînes à elles ne bougent pas).")]
        public UnityEngine.UI.Selectable[] bordsDuCasier = new UnityEngine.UI.Selectable[0];
        /// <summary>
        /// Written by Poser(etat, entree). A value that matches no index leaves every rail entry
        /// inactive.
        /// </summary>
        [UnityEngine.TooltipAttribute("L'entrée active du rail (la famille ouverte), −1 au casier.")]
        public int active = -1;
        [UnityEngine.TooltipAttribute("Le panneau « Tout voir » (couvre toute la zone, le rail compris : concept 06).")]
        public UnityEngine.RectTransform toutVoir;
        [UnityEngine.TooltipAttribute("REJOUER : le bouton rond à droite de l'indice de rotation, dans la vitrine.")]
        public UnityEngine.RectTransform rejouer;
        [UnityEngine.TooltipAttribute("AJUSTER : au coin haut-droit de la scène (sa taille reste la sienne).")]
        public UnityEngine.RectTransform ajuster;
        [UnityEngine.TooltipAttribute("Le repère du PLAFOND de la créature (enfant de la scène, ancré à son bord haut) : sous la consigne au casier, plus haut dans la vitrine (`PlafondSousLeHautDeLaScene*`).")]
        public UnityEngine.RectTransform plafond;
        [UnityEngine.TooltipAttribute("La FENÊTRE des effets en direct de la vitrine (enfant de la scène, étirée) : elle monte avec le plafond au-dessus du bord haut de la scène — un effet qui a besoin de place déborde dans la bande haute (derrière le titre et les soldes, soulevés au-dessus de lui) plutôt que la créature ne rapetisse (passe de fidélité, 02/11).")]
        public UnityEngine.RectTransform fenetreDesEffets;
        [UnityEngine.TooltipAttribute("La plaque « Tu habilles le Général ▾ » (sous la créature, au casier et dans la vitrine).")]
        public UnityEngine.RectTransform plaque;
        [UnityEngine.TooltipAttribute("Le panneau de verre de droite (vitrine B), et ses blocs : les filtres, les Récents, la grille.")]
        public UnityEngine.RectTransform panneau;
        public UnityEngine.CanvasGroup panneauGroupe;
        public UnityEngine.RectTransform filtres;
        public UnityEngine.RectTransform recents;
        public UnityEngine.RectTransform grille;
        [UnityEngine.TooltipAttribute("Le gros bouton de la fiche (posé par le plan, dans la fiche).")]
        public UnityEngine.RectTransform boutonUnique;
        [UnityEngine.TooltipAttribute("Les Récents sont vides : la grille monte à leur place.")]
        public bool recentsVides;
        [UnityEngine.TooltipAttribute("AJUSTER prend la place du gros bouton (aucune action principale : un objet porté).")]
        public bool ajusterSeul;
        public bool ajusterAvecLeBouton;
        [UnityEngine.TooltipAttribute("L'écran tient la pièce (le gros plan d'une famille) : la mise en page ne la pose plus.")]
        public bool pieceTenueParLEcran;
        [UnityEngine.TooltipAttribute("La vitrine montre la créature en GROS PLAN de la tête (chapeaux, lunettes, visage) ; faux : en pied.")]
        public bool grosPlanDeLaTete;
        [UnityEngine.TooltipAttribute("⭐ `refonte-ui-ux` (03/11, fourche B) — au PC, la famille ouverte veut la SCÈNE LARGE (« En partie » de la Collection : auras, traînées, apparitions, victoires ; et le Disque) : le panneau rend une colonne de sa grille à la scène. L'écran le pose ; `largeurDeScene` l'anime.")]
        public bool sceneLarge;
        /// <summary>
        /// Blend factor between plan and planLarge, read by PlanEffectif. It only has an effect on
        /// PC in Collection, the only case where the two plans differ.
        /// </summary>
        [UnityEngine.RangeAttribute(0f, 1f)]
        [UnityEngine.TooltipAttribute("0 : la scène du panneau à trois colonnes ; 1 : la scène large (l'écran l'anime au changement de famille, 0,3 s au plus).")]
        public float largeurDeScene;
        /// <summary>
        /// Subtracted from the right edge in Calculer, so the panel, fiche, grid, buttons, the
        /// showcase scene width and the right side of toutVoir all move with it.
        /// </summary>
        [UnityEngine.TooltipAttribute("« Hybride » au PC (H5) : le panneau de droite se TRANSLATE de ce retrait vers la gauche (son bord droit à 1792, le rail du social), en unités de concept. 0 : aucun.")]
        public float retraitDroit;
        [UnityEngine.TooltipAttribute("La nav basse : la zone finit au-dessus d'elle (la réserve de 8 u de `UI2NavBasseReserveTests` comprise). Nulle : `ReserveBas*`.")]
        public UnityEngine.RectTransform repereDuBas;
        [UnityEngine.RangeAttribute(0f, 1f)]
        [UnityEngine.TooltipAttribute("0 : le casier, 1 : la vitrine (la transition l'anime).")]
        public float t;
        /// <summary>
        /// Read through Compact on every Appliquer; a change of profile is caught by the
        /// compactCalcule check.
        /// </summary>
        [UnityEngine.TooltipAttribute("Forcer le profil compact (planches) ; sinon la variante de l'écran décide.")]
        public bool forcerCompact;
        [UnityEngine.TooltipAttribute("« Tout voir » est ouvert : le rail, la bande, sa rangée, la fiche et l'indice se taisent (la grille prend la zone, concept 06).")]
        public bool masquerLaVitrine;
        [UnityEngine.TooltipAttribute("La rangée de la bande porte la roue des emotes : au téléphone elle grandit (emplacements de 48 dp).")]
        public bool rangeeHaute;
        /// <summary>
        /// Value of rangeeHaute when the plan was last computed; a difference makes Appliquer
        /// recompute.
        /// </summary>
        private bool rangeeHauteCalculee;
        /// <summary>
        /// Honoured only in compact, where it adds 64 units to the fiche height and lowers the
        /// button block. PlanPerime reports a stale plan until Appliquer catches up.
        /// </summary>
        [System.NonSerialized]
        public bool ligneSousLeNom;
        private bool ligneSousLeNomCalculee;
        /// <summary>
        /// Plan with no column given to the scene. The card size, the fiche button queries and the
        /// identity reserve read it directly.
        /// </summary>
        private UI2MiseEnPageDeVitrine.Plan plan;
        /// <summary>
        /// Plan with one grid column given to the scene. It is built only on PC in Collection;
        /// otherwise it is the same object as plan.
        /// </summary>
        private UI2MiseEnPageDeVitrine.Plan planLarge;
        /// <summary>
        /// Plan the locker was last stitched against; a different plan at rest triggers a new
        /// stitching.
        /// </summary>
        private UI2MiseEnPageDeVitrine.Plan planCousu;
        /// <summary>
        /// Set by Appliquer at rest when the plan or the live mask changed. LateUpdate consumes it
        /// and stitches only while t is below 0.01.
        /// </summary>
        private bool aCoudre;
        private bool compactCalcule;
        /// <summary>
        /// Measured content widths set from outside. The big button never becomes narrower than its
        /// plan box (or 256 when it sits beside AJUSTER on a phone). AJUSTER uses its content width
        /// when positive, else its plan width.
        /// </summary>
        [System.NonSerialized]
        public float largeurDuContenuDuBouton;
        [System.NonSerialized]
        public float largeurDuContenuDAjuster;
        /// <summary>
        /// RectMask2D of the rail, found or added lazily by TenirLeMasqueDuRail and disabled when
        /// the rail does not scroll.
        /// </summary>
        private UnityEngine.UI.RectMask2D masqueDuRail;
        /// <summary>
        /// Author values captured the first time each control is handled. Extended minimums and
        /// touch paddings are then always computed from the originals, not from earlier writes.
        /// </summary>
        private bool minimumDAjusterConnu;
        private UnityEngine.Vector2 minimumDAjusterDAuteur;
        private bool zoneDAjusterConnue;
        private bool zoneDuBoutonConnue;
        private bool zoneDeLaPlaqueConnue;
        private bool zoneDeRejouerConnue;
        private UnityEngine.Vector4 zoneDAjusterDAuteur;
        private UnityEngine.Vector4 zoneDuBoutonDAuteur;
        private UnityEngine.Vector4 zoneDeLaPlaqueDAuteur;
        private UnityEngine.Vector4 zoneDeRejouerDAuteur;
        /// <summary>
        /// Set once the soft-cut component has been ensured on every rail entry, so that pass runs
        /// a single time.
        /// </summary>
        private bool entreesDuRailDouces;
        /// <summary>
        /// Diorama found under the scene on first use. Its authored offsets are kept so the
        /// overhang in PoserLeDebordDuStudio is added to them instead of accumulating.
        /// </summary>
        private UI2DioramaDeVitrine studioDeLaScene;
        private UnityEngine.Vector2 margeBasStudio;
        private UnityEngine.Vector2 margeHautStudio;

        public bool PlanPerime
        {
            get
            {
                // True when no plan exists yet or when ligneSousLeNom changed since the last
                // computation; plan-based queries should wait for Appliquer.
                return plan == null || ligneSousLeNom != ligneSousLeNomCalculee;
            }
        }

        public static float EchelleDuProfil(bool compact)
        {
            // 0.5555556 is 1/1.8: a compact zone 1080 units tall is laid out as 1944 concept
            // units, and every box is then scaled back down by this factor.
            return compact ? 0.5555556f : 1f;
        }

        /// <summary>
        /// The plan actually applied, possibly the mid-animation blend held in planMelange.
        /// </summary>
        public UI2MiseEnPageDeVitrine.Plan PlanCourant { get { return PlanEffectif(); } }

        public UI2MiseEnPageDeVitrine.Plan PlanCible
        {
            // Destination of the wide-scene animation, not the blend: planLarge when sceneLarge is
            // set and a wide plan exists, else plan.
            get { return sceneLarge && planLarge != null ? planLarge : plan; }
        }

        public int RecentsMontrables
        {
            get
            {
                UI2MiseEnPageDeVitrine.Plan p = PlanCible;
                // Before any plan exists this returns 6, the PC upper bound used by Calculer.
                return p == null ? 6 : p.recentsMax;
            }
        }

        /// <summary>
        /// Le plan APPLIQUÉ : le mélange entre le panneau à trois colonnes et la scène large
        /// dans la mesure de `largeurDeScene`.
        /// </summary>
        private UI2MiseEnPageDeVitrine.Plan PlanEffectif()
        {
            // No blending when a plan is missing, when both are the same object (compact or
            // Carte), or when the factor is within 1e-4 of 0.
            if (plan == null || planLarge == null || planLarge == plan || largeurDeScene <= 1e-4f)
            {
                return plan;
            }
            if (largeurDeScene >= (1f - 1e-4f))
            {
                // Near 1 the wide plan is returned as is, which skips the blend.
                return planLarge;
            }
            // The factor is eased first: a largeurDeScene of 0.25 becomes Douce 0.0625, so the
            // showcase rectangles barely move at the start of the animation.
            UI2MiseEnPageDeVitrine.Plan.Melanger(plan, planLarge, Douce(largeurDeScene), planMelange);
            return planMelange;
        }

        public SOLVEDEX.UI2.UI2Defilement1D DefilementDuRail { get { return defilementDuRail; } }

        public static UI2MiseEnPageDeVitrine.Plan Calculer(UnityEngine.Vector2 taille, bool compact, UI2MiseEnPageDeVitrine.Disposition dispo, int nombre, System.Collections.Generic.IList<int> debuts, float defilementDuRail)
        {
            // Convenience overload. Reserves of -1 mean the default top reserve (118 compact, 122
            // PC) and no bottom reserve.
            return Calculer(taille, compact, dispo, nombre, debuts, defilementDuRail, -1f, -1f);
        }

        public static UI2MiseEnPageDeVitrine.Plan Calculer(UnityEngine.Vector2 taille, bool compact, UI2MiseEnPageDeVitrine.Disposition dispo, int nombre, System.Collections.Generic.IList<int> debuts, float defilementDuRail, float reserveHaut, float reserveBas)
        {
            return Calculer(taille, compact, dispo, nombre, debuts, defilementDuRail, reserveHaut, reserveBas, false);
        }

        public static UI2MiseEnPageDeVitrine.Plan Calculer(UnityEngine.Vector2 taille, bool compact, UI2MiseEnPageDeVitrine.Disposition dispo, int nombre, System.Collections.Generic.IList<int> debuts, float defilementDuRail, float reserveHaut, float reserveBas, bool rangeeHaute)
        {
            // Passes zero columns given to the scene, no line under the name and no right inset.
            return Calculer(taille, compact, dispo, nombre, debuts, defilementDuRail, reserveHaut, reserveBas, rangeeHaute, 0, false);
        }

        /// <summary>
        /// `colonnesRendues` : la scène LARGE du panneau — la grille perd ce nombre de COLONNES,
        /// rendues à la scène.
        /// </summary>
        public static UI2MiseEnPageDeVitrine.Plan Calculer(UnityEngine.Vector2 taille, bool compact, UI2MiseEnPageDeVitrine.Disposition dispo, int nombre, System.Collections.Generic.IList<int> debuts, float defilementDuRail, float reserveHaut, float reserveBas, bool rangeeHaute, int colonnesRendues, bool ligneSousLeNom = false, float retraitDroit = 0f)
        {
            // Pure layout. It builds a fresh Plan from its arguments only, in concept units
            // centred on the zone. Appliquer calls it with the live scroll position, and the
            // probes in RecalculerLeRail and MontrerLEntree call it at scroll 0.
            UI2MiseEnPageDeVitrine.Plan p = new UI2MiseEnPageDeVitrine.Plan();
            p.taille = taille;
            p.compact = compact;
            // The line under the name exists only in the compact profile.
            p.ligneSousLeNom = compact && ligneSousLeNom;
            // Sizes are floored at 1 so that later divisions and rectangles stay finite for a
            // collapsed zone.
            float l = UnityEngine.Mathf.Max(1f, taille.x);
            float h = UnityEngine.Mathf.Max(1f, taille.y);
            if (!compact)
            {
                // On PC the layout width is capped at 2580 units; a wider zone keeps the layout
                // centred with empty margins.
                l = UnityEngine.Mathf.Min(l, 2580f);
            }
            // Top of the usable area. For h = 1080 on PC with no reserve it is 540 - 122 = 418;
            // any reserve of 0 or more replaces the default.
            float haut = h * 0.5f - (reserveHaut >= 0f ? reserveHaut : (compact ? 118f : 122f));
            // Negative bottom reserves count as zero, so the area then reaches the zone's bottom
            // edge.
            float bas = -h * 0.5f + UnityEngine.Mathf.Max(0f, reserveBas);
            UnityEngine.Rect zone = UnityEngine.Rect.MinMaxRect(-l * 0.5f, bas, l * 0.5f, haut);
            p.zone = zone;
            bool collection = dispo == UI2MiseEnPageDeVitrine.Disposition.Collection;
            // Placeholder values. tailleCarte is recomputed from the grid width further down, and
            // the template aspect ratio of tailleRecente is read before it is overwritten.
            p.tailleCarte = compact ? UI2Clair.Vitrine.CarteGrilleBTel : UI2Clair.Vitrine.CarteGrilleBPc;
            p.tailleRecente = compact ? UI2Clair.Vitrine.CarteRecenteBTel : UI2Clair.Vitrine.CarteRecenteBPc;
            float centreX = zone.center.x;
            float ecart = 25f;
            UnityEngine.Vector2 plaque = compact ? UI2Clair.Vitrine.PlaqueTel : UI2Clair.Vitrine.PlaquePc;
            UnityEngine.Vector2 ajuster = compact ? UI2Clair.Vitrine.AjusterCasierTel : UI2Clair.Vitrine.AjusterCasierPc;
            // One box per tile; a negative count gives an empty array.
            p.tuiles = new UnityEngine.Rect[UnityEngine.Mathf.Max(0, nombre)];

            if (collection)
            {
                float clocheL = compact ? 456f : 330f;
                float ecartColonnes = compact ? 640f : 525f;
                // The column gap shrinks so each column's outer edge stays 40 units inside the
                // area. On PC at l = 1000, 500 - 40 - 165 = 295 replaces 525; at l = 1920 the 525
                // stays.
                ecartColonnes = UnityEngine.Mathf.Min(ecartColonnes, l * 0.5f - 40f - clocheL * 0.5f);
                float houppeH = compact ? 200f : 185f;
                float debordDuPied = 25f;
                // The foot row spans both columns plus 25 units on each side and rests 25 above
                // the area bottom.
                UnityEngine.Rect rangeeDuPied = UnityEngine.Rect.MinMaxRect(centreX - ecartColonnes - clocheL * 0.5f - debordDuPied, bas + ecart, centreX + ecartColonnes + clocheL * 0.5f + debordDuPied, bas + ecart + houppeH);
                // The left column runs from 25 above the foot row up to 12.5 below the area top;
                // the right column mirrors its height.
                UnityEngine.Rect gauche = UnityEngine.Rect.MinMaxRect(centreX - ecartColonnes - clocheL * 0.5f, rangeeDuPied.yMax + ecart, centreX - ecartColonnes + clocheL * 0.5f, haut - ecart * 0.5f);
                UnityEngine.Rect droite = UnityEngine.Rect.MinMaxRect(centreX + ecartColonnes - clocheL * 0.5f, gauche.yMin, centreX + ecartColonnes + clocheL * 0.5f, gauche.yMax);
                p.panneauxDuCasier = new UnityEngine.Rect[] { gauche, droite, rangeeDuPied };
                // Ten tiles split 4, 4 and 2. Six tiles split 4, 2 and 0, which leaves the foot
                // row empty.
                int i0 = UnityEngine.Mathf.Min(nombre, 4);
                int i1 = UnityEngine.Mathf.Min(UnityEngine.Mathf.Max(0, nombre - 4), 4);
                int pis = UnityEngine.Mathf.Max(0, nombre - 8);
                PoserLesCartesDUneColonne(p.tuiles, 0, i0, gauche, compact);
                PoserLesCartesDUneColonne(p.tuiles, i0, i1, droite, compact);
                PoserLesCartesDuPied(p.tuiles, i0 + i1, pis, rangeeDuPied, compact);
                // The plate and AJUSTER form one row, 28 units apart, centred on the area and
                // placed 37.5 units above the foot row.
                float largeurPaire = plaque.x + 28f + ajuster.x;
                float yPlaque = rangeeDuPied.yMax + ecart * 1.5f + plaque.y * 0.5f;
                p.plaqueCasier = Centree(centreX - largeurPaire * 0.5f + plaque.x * 0.5f, yPlaque, plaque.x, plaque.y);
                p.ajusterCasier = Centree(p.plaqueCasier.xMax + 28f + ajuster.x * 0.5f, yPlaque, ajuster.x, ajuster.y);
                p.echellePieceCasier = 1.07f;
                // The piece point sits 38 above the plate plus the part of the creature box below
                // its centre. The feet, not the centre, therefore land 38 above the plate.
                float yPiece = p.plaqueCasier.yMax + 38f;
                p.pieceCasier = new UnityEngine.Vector2(centreX, yPiece + PiedsSousLeCentre(compact, p.echellePieceCasier));
                // The locker scene spans the full zone height and reaches 25 units past the outer
                // column edges.
                p.sceneCasier = UnityEngine.Rect.MinMaxRect(gauche.xMin - ecart, -h * 0.5f, droite.xMax + ecart, h * 0.5f);
            }
            else
            {
                UnityEngine.Vector2 carteCasier = compact ? UI2Clair.Vitrine.CarteJoueurCasierTel : UI2Clair.Vitrine.CarteJoueurCasierPc;
                UnityEngine.Vector2 tuile = compact ? UI2Clair.Vitrine.TuileCasierTel : UI2Clair.Vitrine.TuileCasierPc;
                float interieurH = haut - bas - 2f * ecart;
                // Scale at which the player card fits between the two tile rows and their gaps,
                // capped at 1 and floored at 0.4.
                float f = UnityEngine.Mathf.Min(1f, (interieurH - 2f * (tuile.y + ecart)) / UnityEngine.Mathf.Max(1f, carteCasier.y));
                p.echellePieceCasier = UnityEngine.Mathf.Max(0.4f, f);
                // Le joueur entre les deux rangées de tuiles.
                float yTuileL1 = haut - ecart - tuile.y * 0.5f;
                // The top row hangs 25 below the area top and the bottom row sits 25 above its
                // bottom; the card is centred between them.
                float yTuileL2 = bas + ecart + tuile.y * 0.5f;
                p.pieceCasier = new UnityEngine.Vector2(centreX, (yTuileL1 + yTuileL2) * 0.5f);
                // Five tiles give three on top and two below; each row is centred on the area.
                int nL1 = UnityEngine.Mathf.Min(nombre, 3);
                int nL2 = UnityEngine.Mathf.Max(0, nombre - 3);
                PoserUneRangee(p.tuiles, 0, nL1, centreX, yTuileL1, tuile, ecart);
                PoserUneRangee(p.tuiles, nL1, nL2, centreX, yTuileL2, tuile, ecart);
                // Zero-width boxes. Poser hides the plate and skips AJUSTER when the locker width
                // is not positive.
                p.plaqueCasier = new UnityEngine.Rect(centreX, bas, 0f, 0f);
                p.ajusterCasier = new UnityEngine.Rect(centreX, bas, 0f, 0f);
                // Carte's locker scene covers the whole area width and the full zone height.
                p.sceneCasier = UnityEngine.Rect.MinMaxRect(zone.xMin, -h * 0.5f, zone.xMax, h * 0.5f);
            }

            // Le rail : tout au long du bord gauche.
            float largeurRailU = compact ? 350f : 312f;
            // The 40-unit margin insets the rail from the area's left edge and keeps it off the
            // zone bottom.
            float margeHorizontale = 40f;
            // The rail ends 40 above the zone bottom, or 25 above the reserved bottom when that is
            // higher: h = 1080 with a reserve of 100 gives max(-500, -415) = -415. float.MinValue
            // removes the reserve from the max when there is none.
            float basRail = UnityEngine.Mathf.Max(-h * 0.5f + margeHorizontale, reserveBas > 0f ? bas + ecart : float.MinValue);
            p.rail = UnityEngine.Rect.MinMaxRect(zone.xMin + margeHorizontale, basRail, zone.xMin + margeHorizontale + largeurRailU, haut);

            // La colonne droite : le panneau, sa fiche et sa grille.
            float bordDroit = zone.xMax - 38f - retraitDroit;
            // The panel width is a share of the capped width, for example 0.514 × 1920 = 986.88 on
            // PC.
            float largeurPanneau = l * (compact ? 0.46f : 0.514f);
            float pad = 30f;
            // Only PC can give columns to the scene; compact ignores colonnesRendues.
            int q = compact ? 0 : UnityEngine.Mathf.Max(0, colonnesRendues);
            if (q > 0)
            {
                float interespace = 16f;
                float interieur = largeurPanneau - 2f * pad;
                // Counts the full grid columns that fit the panel's inner width (at least 3), then
                // caps q so that at least one column remains. The panel then loses q column widths
                // plus their 16-unit gaps.
                int colonnesPleines = UnityEngine.Mathf.Max(3, UnityEngine.Mathf.FloorToInt((interieur + interespace) / UnityEngine.Mathf.Max(1f, UI2Clair.Vitrine.CarteGrilleBPc.x + interespace)));
                float largeurColonne = UnityEngine.Mathf.Floor((interieur - (colonnesPleines - 1) * interespace) / colonnesPleines);
                q = UnityEngine.Mathf.Min(q, colonnesPleines - 1);
                largeurPanneau -= q * (largeurColonne + interespace);
            }
            // Compact puts the fiche inside the bottom of the panel; PC gives it a band of its own
            // under the panel.
            p.ficheDansLePanneau = compact;
            if (compact)
            {
                // The compact panel starts 63 above the zone bottom whatever the bottom reserve.
                // The fiche fills its lower 205 units (269 with a line under the name), inset by
                // the padding.
                p.panneau = UnityEngine.Rect.MinMaxRect(bordDroit - largeurPanneau, -h * 0.5f + 63f, bordDroit, haut);
                p.fiche = UnityEngine.Rect.MinMaxRect(p.panneau.xMin + pad, p.panneau.yMin + pad * 0.5f, p.panneau.xMax - pad, p.panneau.yMin + 205f + (p.ligneSousLeNom ? 64f : 0f));
            }
            else
            {
                // PC fiche: a band 30 above the zone bottom, 192 tall, or 224 tall when columns
                // are given to the scene. The panel starts 13 above it.
                p.fiche = UnityEngine.Rect.MinMaxRect(bordDroit - largeurPanneau, -h * 0.5f + 30f, bordDroit, -h * 0.5f + 30f + 192f + (q > 0 ? 32f : 0f));
                p.panneau = UnityEngine.Rect.MinMaxRect(p.fiche.xMin, p.fiche.yMax + 13f, bordDroit, haut);
            }
            // Top inset of the panel content: the full 30 in compact, 12 on PC.
            float yPanneauHaut = p.panneau.yMax - (compact ? pad : pad * 0.4f);
            float hauteurFiltres = compact ? 84f : 56f;
            float ecartBlocs = 14f;
            p.filtres = UnityEngine.Rect.MinMaxRect(p.panneau.xMin + pad, yPanneauHaut - hauteurFiltres, p.panneau.xMax - pad, yPanneauHaut);
            // Height of the recents block: 173 in compact, 118 on PC. It sits 14 under the
            // filters.
            float hautRecents = (compact ? 30f : 32f) + (compact ? 143f : 86f);
            p.recents = UnityEngine.Rect.MinMaxRect(p.filtres.xMin, p.filtres.yMin - ecartBlocs - hautRecents, p.filtres.xMax, p.filtres.yMin - ecartBlocs);
            // The grid's floor is the fiche top in compact, because the fiche sits inside the
            // panel, and the panel bottom on PC.
            float basGrille = compact ? p.fiche.yMax + ecartBlocs : p.panneau.yMin + ecartBlocs;
            p.grille = UnityEngine.Rect.MinMaxRect(p.filtres.xMin, basGrille, p.filtres.xMax, p.recents.yMin - ecartBlocs);
            // Extra gap above the recents-less grid in compact: 82 / 0.5555556 = 147.6, minus the
            // 84 filter height, halved, gives 31.8, so the grid top sits 39.8 under the filters
            // instead of 14. On PC this term is 0 and the gap stays 14.
            float jourSup = compact ? UnityEngine.Mathf.Max(0f, 82f / UnityEngine.Mathf.Max(0.01f, EchelleDuProfil(true)) - hauteurFiltres) * 0.5f : 0f;
            p.grilleSansRecents = UnityEngine.Rect.MinMaxRect(p.filtres.xMin, basGrille, p.filtres.xMax, p.filtres.yMin - UnityEngine.Mathf.Max(ecartBlocs, jourSup + 8f));
            float interespaceX = compact ? 18f : 16f;
            UnityEngine.Vector2 gabarit = compact ? UI2Clair.Vitrine.CarteGrilleBTel : UI2Clair.Vitrine.CarteGrilleBPc;
            // Compact always has two columns. PC fits as many template-width columns as the grid
            // allows, but no fewer than 3 minus the columns given away.
            int colonnesMax = compact ? 2 : UnityEngine.Mathf.Max(3 - q, UnityEngine.Mathf.FloorToInt((p.grille.width + interespaceX) / UnityEngine.Mathf.Max(1f, gabarit.x + interespaceX)));
            p.colonnes = colonnesMax;
            // The card width is floored to whole units, and the height follows the template aspect
            // ratio, rounded.
            float carteL = UnityEngine.Mathf.Floor((p.grille.width - (colonnesMax - 1) * interespaceX) / colonnesMax);
            p.tailleCarte = new UnityEngine.Vector2(carteL, UnityEngine.Mathf.Round(carteL * gabarit.y / UnityEngine.Mathf.Max(1f, gabarit.x)));
            // Recents per row: 3 in compact; on PC as many as fit, between 1 and 6.
            int recentsMax = compact ? 3 : UnityEngine.Mathf.Min(6, UnityEngine.Mathf.Max(1, UnityEngine.Mathf.FloorToInt((p.recents.width + interespaceX) / UnityEngine.Mathf.Max(1f, UI2Clair.Vitrine.CarteRecenteBPc.x + interespaceX))));
            p.recentsMax = recentsMax;
            // The recent card never grows past its template width. The next line reads the
            // template width and height before replacing them, which keeps the template aspect
            // ratio.
            float recentL = UnityEngine.Mathf.Min(p.tailleRecente.x, UnityEngine.Mathf.Floor((p.recents.width - (recentsMax - 1) * interespaceX) / recentsMax));
            p.tailleRecente = new UnityEngine.Vector2(recentL, UnityEngine.Mathf.Round(recentL * p.tailleRecente.y / UnityEngine.Mathf.Max(1f, p.tailleRecente.x)));

            // Le gros bouton et AJUSTER, dans la fiche.
            UnityEngine.Vector2 bouton = compact ? UI2Clair.Vitrine.BoutonUniqueBTel : UI2Clair.Vitrine.BoutonUniqueBPc;
            // Sizes of the button and AJUSTER come from the shared constants, chosen by profile.
            UnityEngine.Vector2 ajusterB = compact ? UI2Clair.Vitrine.AjusterBTel : UI2Clair.Vitrine.AjusterBPc;
            float margeBouton = compact ? 12f : 16f;
            if (compact)
            {
                // Compact: the button is flush with the fiche's right edge minus 12, and AJUSTER
                // sits 12 to its left; both are centred on the fiche's height.
                p.boutonUnique = Centree(p.fiche.xMax - margeBouton - bouton.x * 0.5f, p.fiche.center.y, bouton.x, bouton.y);
                p.ajusterVitrine = Centree(p.boutonUnique.xMin - 12f - ajusterB.x * 0.5f, p.fiche.center.y, ajusterB.x, ajusterB.y);
            }
            else
            {
                // PC stacks AJUSTER 8 units above the button at the fiche's right edge. The stack
                // is centred on the fiche, or starts 12 above its bottom when the fiche grew for
                // the wide scene.
                float pile = bouton.y + 8f + ajusterB.y;
                float basPile = q > 0 ? p.fiche.yMin + 12f : p.fiche.center.y - pile * 0.5f;
                p.boutonUnique = Centree(p.fiche.xMax - margeBouton - bouton.x * 0.5f, basPile + bouton.y * 0.5f, bouton.x, bouton.y);
                p.ajusterVitrine = Centree(p.fiche.xMax - margeBouton - ajusterB.x * 0.5f, basPile + bouton.y + 8f + ajusterB.y * 0.5f, ajusterB.x, ajusterB.y);
            }

            // La scène de la vitrine : ce que le panneau ne prend pas, entre le rail et le bord.
            p.sceneVitrine = UnityEngine.Rect.MinMaxRect(p.rail.xMax, -h * 0.5f, p.panneau.xMin, haut);
            // The showcase scene fills the gap between the rail's right edge and the panel's left
            // edge, from the zone bottom up to the area top.
            UnityEngine.Rect sv = p.sceneVitrine;
            float plaqueVitrineDyU = compact ? 93f : 65f;
            // Collection puts the plate a fixed 65 (PC) or 93 (compact) above the zone bottom.
            // Carte has no plate, only a zero box at the area bottom.
            p.plaqueVitrine = collection ? Centree(sv.center.x, -h * 0.5f + plaqueVitrineDyU + plaque.y * 0.5f, plaque.x, plaque.y) : new UnityEngine.Rect(sv.center.x, bas, 0f, 0f);
            // How far the creature ceiling may rise above the scene top while staying 72 below the
            // zone top: with h = 1080 and haut = 418, 540 - 418 - 72 = 50.
            p.plafondAuDessusDeLaScene = UnityEngine.Mathf.Max(0f, h * 0.5f - sv.yMax - 72f);
            if (collection)
            {
                UnityEngine.Vector2 carteCollection = compact ? UI2Clair.Vitrine.BoiteCreatureTel : UI2Clair.Vitrine.BoiteCreaturePc;
                float marge = 16f;
                float basPiece = p.plaqueVitrine.yMax + 38f;
                // Scale that fits 93.2% of the creature box between 38 above the plate and 16
                // under the scene top, capped at 1.62. Both terms are floored at 1 so that the
                // divisor and the ratio stay positive.
                float rapport = UnityEngine.Mathf.Max(1f, sv.yMax - marge - basPiece) / UnityEngine.Mathf.Max(1f, 0.93200004f * carteCollection.y);
                p.echellePieceVitrine = UnityEngine.Mathf.Min(1.62f, rapport);
                p.pieceVitrine = new UnityEngine.Vector2(sv.center.x, basPiece + PiedsSousLeCentre(compact, p.echellePieceVitrine));
                // Head close-up: a fixed 1.86 scale, with the top of the scaled box held 16 under
                // the scene top.
                p.echellePieceVitrineTete = 1.86f;
                p.pieceVitrineTete = new UnityEngine.Vector2(sv.center.x, sv.yMax - marge - 0.5f * carteCollection.y * p.echellePieceVitrineTete);
            }
            else
            {
                // « Ma carte » : le joueur centré, il rapetisse plutôt que de déborder.
                UnityEngine.Vector2 carteJoueur = compact ? UI2Clair.Vitrine.CarteJoueurCasierTel : UI2Clair.Vitrine.CarteJoueurCasierPc;
                float largeurDispo = sv.width - 2f * ecart;
                float hauteurDispo = haut - bas - 2f * ecart;
                // Smallest of three values: the profile cap (1.14 compact, 0.95 PC), the width fit
                // and the height fit, each with 25-unit margins.
                p.echellePieceVitrine = UnityEngine.Mathf.Min(new float[] { compact ? 1.14f : 0.95f, largeurDispo / UnityEngine.Mathf.Max(1f, carteJoueur.x), hauteurDispo / UnityEngine.Mathf.Max(1f, carteJoueur.y) });
                p.pieceVitrine = new UnityEngine.Vector2(sv.center.x, (haut + bas) * 0.5f);
            }
            // REJOUER : à côté de la plaque, ou au-dessus d'elle quand la place manque.
            float diametreRejouer = 64f;
            // Compact keeps an extra 118.8 - 64 = 54.8 units clear of the plate. The value 118.8
            // equals 66 / 0.5555556, the compact touch target computed in TenirLaCibleAuDoigt.
            float retraitRejouer = compact ? UnityEngine.Mathf.Max(0f, 118.799995f - diametreRejouer) : 0f;
            float xRejouer = sv.xMax - ecart - diametreRejouer * 0.5f;
            // REJOUER sits beside the plate when its left edge, minus that clearance, stays 8
            // units past the plate's right edge. Carte always counts as beside.
            bool aCoteDeLaPlaque = !collection || xRejouer - diametreRejouer * 0.5f - retraitRejouer >= p.plaqueVitrine.xMax + 8f;
            p.rejouerAuDessusDeLaPlaque = collection && !aCoteDeLaPlaque;
            // Beside: level with the plate centre, which in Carte is 25 above the area bottom
            // because the plate is a zero box there. Otherwise REJOUER is stacked 8 above the
            // plate.
            p.rejouer = Centree(xRejouer, aCoteDeLaPlaque ? p.plaqueVitrine.center.y + (collection ? 0f : ecart) : p.plaqueVitrine.yMax + 8f + diametreRejouer * 0.5f, diametreRejouer, diametreRejouer);
            // « Tout voir » : couvre toute la zone, le rail compris.
            p.toutVoir = UnityEngine.Rect.MinMaxRect(p.rail.xMin, basRail, bordDroit, haut);

            // Rail rhythm: each entry takes a 60-unit step on PC (152 in compact), and its visible
            // box is 8 units shorter, centred in that step.
            float pasEntree = compact ? 152f : 60f;
            float hauteurEntree = compact ? 144f : 52f;
            float hauteurEnTete = compact ? 44f : 40f;
            float hauteurQ = compact ? 0f : 40f;
            // PC keys are 48 × 40 boxes placed 12 inside the rail's top (Q) and bottom (E);
            // compact gets zero boxes.
            p.toucheQ = compact ? new UnityEngine.Rect(0f, 0f, 0f, 0f) : Centree(p.rail.center.x, p.rail.yMax - 12f - hauteurQ * 0.5f, hauteurQ * 1.2f, hauteurQ);
            p.toucheE = compact ? new UnityEngine.Rect(0f, 0f, 0f, 0f) : Centree(p.rail.center.x, p.rail.yMin + 12f + hauteurQ * 0.5f, hauteurQ * 1.2f, hauteurQ);
            // The scroll window leaves 64 units for each key on PC (40 + 24) and 12 units in
            // compact.
            float hautFenetre = p.rail.yMax - (compact ? 12f : hauteurQ + 24f);
            float basFenetre = p.rail.yMin + (compact ? 12f : hauteurQ + 24f);
            p.fenetreDuRail = UnityEngine.Rect.MinMaxRect(p.rail.xMin, basFenetre, p.rail.xMax, hautFenetre);
            System.Collections.Generic.List<int> groupes = new System.Collections.Generic.List<int>();
            // Groups exist only when starts were given: 0 is added first, then each valid new
            // start in input order.
            if (debuts != null && debuts.Count > 0)
            {
                groupes.Add(0);
                for (int g = 0; g < debuts.Count; g++)
                {
                    if (debuts[g] > 0 && debuts[g] < nombre && !groupes.Contains(debuts[g]))
                    {
                        groupes.Add(debuts[g]);
                    }
                }
            }
            // Ten PC entries with groups at 0, 4 and 8 give 10 × 60 + 3 × 40 = 720 units of
            // content.
            float hauteurDuContenu = nombre * pasEntree + groupes.Count * hauteurEnTete;
            // A half-unit tolerance keeps content that nearly fits from scrolling.
            p.railDefile = hauteurDuContenu > p.fenetreDuRail.height + 0.5f;
            p.jourDuRail = p.railDefile ? UI2GrilleToutVoir.JourDeRepos(p.fenetreDuRail.height, pasEntree, 0f) : 0f;
            // Content top. When scrolling, it is the window top minus the rest gap plus the scroll
            // position, so a larger position lifts the content and shows later entries. Otherwise
            // it is the window top.
            float railDesceHaut = p.railDefile ? hautFenetre - p.jourDuRail + defilementDuRail : hautFenetre;
            p.contenuDuRail = UnityEngine.Rect.MinMaxRect(p.rail.xMin, railDesceHaut - hauteurDuContenu, p.rail.xMax, railDesceHaut);
            p.entrees = new UnityEngine.Rect[nombre];
            p.cibleDesTuiles = new UnityEngine.Vector2[nombre];
            p.enTetesDeGroupe = new UnityEngine.Rect[groupes.Count];
            float basEntree = railDesceHaut;
            int proch = 0;
            float vignette = compact ? 52f : 34f;
            for (int e = 0; e < nombre; e++)
            {
                // A header goes just before the first entry of its group and pushes the following
                // entries down by its height.
                if (proch < groupes.Count && groupes[proch] == e)
                {
                    p.enTetesDeGroupe[proch++] = UnityEngine.Rect.MinMaxRect(p.rail.xMin + 16f, basEntree - hauteurEnTete, p.rail.xMax - 12f, basEntree);
                    basEntree -= hauteurEnTete;
                }
                // Entry box inset 12 from the rail sides. With a step of 60 and a height of 52 it
                // runs from 56 to 4 units below the running cursor.
                UnityEngine.Rect tuile = UnityEngine.Rect.MinMaxRect(p.rail.xMin + 12f, basEntree - (pasEntree + hauteurEntree) * 0.5f, p.rail.xMax - 12f, basEntree - (pasEntree - hauteurEntree) * 0.5f);
                p.entrees[e] = tuile;
                // Where a locker tile lands on the rail: the thumbnail centre, 18 units in from
                // the left, on PC; the entry centre raised by 18% of its height in compact.
                float dx = compact ? tuile.center.x : tuile.xMin + 18f + vignette * 0.5f;
                float dy = compact ? tuile.center.y + hauteurEntree * 0.18f : tuile.center.y;
                p.cibleDesTuiles[e] = new UnityEngine.Vector2(dx, dy);
                basEntree -= pasEntree;
            }
            float maxH = 1f;
            for (int tu = 0; tu < p.tuiles.Length; tu++)
            {
                maxH = UnityEngine.Mathf.Max(maxH, p.tuiles[tu].height);
            }
            // Tiles shrink on the rail until the tallest is 1.5 thumbnails high. On PC, 34 × 1.5 =
            // 51 over a 200-unit tile gives 0.255, and the result is clamped to 0.2–1.
            p.echelleDesTuilesAuRail = UnityEngine.Mathf.Clamp(vignette * 1.5f / maxH, 0.2f, 1f);
            return p;
        }

        /// <summary>
        /// Stacks n equal-height tiles down a panel, from 44 under its top to 15 above its bottom,
        /// with 12 between them. A 600-unit panel with four tiles gives (600 - 59 - 36) / 4 =
        /// 126.25 each.
        /// </summary>
        private static void PoserLesCartesDUneColonne(UnityEngine.Rect[] tuiles, int debut, int n, UnityEngine.Rect panneau, bool compact)
        {
            if (n <= 0)
            {
                return;
            }
            float padDuPanneau = 15f;
            float interCartes = 12f;
            float yHaut = panneau.yMax - 44f;
            float totalH = (yHaut - (panneau.yMin + padDuPanneau) - (n - 1) * interCartes) / n;
            for (int i = 0; i < n; i++)
            {
                float yi = yHaut - i * (totalH + interCartes);
                tuiles[debut + i] = UnityEngine.Rect.MinMaxRect(panneau.xMin + padDuPanneau, yi - totalH, panneau.xMax - padDuPanneau, yi);
            }
        }

        /// <summary>
        /// Lays n tiles left to right in the foot row, inset 60 on each side with 24 between them.
        /// Three tiles take 40%, 32% and 28% of the width and any other count takes equal shares; a
        /// width of 1000 with three tiles shares 832 as 332.8, 266.24 and 232.96.
        /// </summary>
        private static void PoserLesCartesDuPied(UnityEngine.Rect[] tuiles, int debut, int n, UnityEngine.Rect panneau, bool compact)
        {
            if (n <= 0)
            {
                return;
            }
            float padDuPanneau = 15f;
            float interUneCouchee = 12f * 2f;
            float[] dosMeses = n == 3 ? new float[] { 0.40f, 0.32f, 0.28f } : null;
            float largeurTotale = panneau.width - 2f * padDuPanneau * 4f - (n - 1) * interUneCouchee;
            float curseur = panneau.xMin + padDuPanneau * 4f;
            float yPieds = panneau.yMax - 44f;
            for (int i = 0; i < n; i++)
            {
                float largeur = largeurTotale * (dosMeses != null ? dosMeses[i] : 1f / n);
                tuiles[debut + i] = UnityEngine.Rect.MinMaxRect(curseur, panneau.yMin + padDuPanneau, curseur + largeur, yPieds);
                curseur += largeur + interUneCouchee;
            }
        }

        /// <summary>Une rangée centrée, au pas de gabarit + espace (la rangée des cartes du casier).</summary>
        private static void PoserUneRangee(UnityEngine.Rect[] tuiles, int debut, int n, float x, float y, UnityEngine.Vector2 gabarit, float ecart)
        {
            // Row width including its gaps, for example 3 × w + 2 × 25 for three tiles. The first
            // tile centre sits half a tile in from the row's left end.
            float largeur = n * gabarit.x + UnityEngine.Mathf.Max(0, n - 1) * ecart;
            for (int i = 0; i < n; i++)
            {
                tuiles[debut + i] = Centree(x - largeur * 0.5f + gabarit.x * 0.5f + i * (gabarit.x + ecart), y, gabarit.x, gabarit.y);
            }
        }

        /// <summary>La part de la boîte SOUS le point de la pièce.</summary>
        public static float PiedsSousLeCentre(bool compact, float echellePiece)
        {
            UnityEngine.Vector2 carte = compact ? UI2Clair.Vitrine.BoiteCreatureTel : UI2Clair.Vitrine.BoiteCreaturePc;
            // A fixed 0.432 of the creature box height lies below the piece point, scaled with the
            // piece. Calculer adds it so that the feet, rather than the centre, land on a
            // baseline.
            return 0.432f * carte.y * echellePiece;
        }

        /// <summary>
        /// Rectangle built from a centre point and a size.
        /// </summary>
        private static UnityEngine.Rect Centree(float x, float y, float w, float h)
        {
            return new UnityEngine.Rect(x - w * 0.5f, y - h * 0.5f, w, h);
        }

        /// <summary>
        /// True when compact is forced or when UI2VarianteCompacte reports a variant; it is read on
        /// every Appliquer.
        /// </summary>
        public bool Compact { get { return forcerCompact || UI2VarianteCompacte.EstUneVariante(this); } }

        /// <summary>
        /// Reads plan directly, so it ignores the wide-scene blend; zero before the first layout.
        /// </summary>
        public UnityEngine.Vector2 TailleDesCartesDeLaGrille { get { return plan == null ? UnityEngine.Vector2.zero : plan.tailleCarte; } }

        public UnityEngine.Vector2 TailleDesRecentes { get { UI2MiseEnPageDeVitrine.Plan p = PlanCible; return p == null ? UnityEngine.Vector2.zero : p.tailleRecente; } }

        /// <summary>
        /// Raised by Appliquer when a newly computed plan moves the grid card size by more than 0.5
        /// units.
        /// </summary>
        public event System.Action TailleDesCartesChangee;

        /// <summary>
        /// Widens the plan button leftward to its content width while keeping its right edge. On a
        /// phone beside AJUSTER the button is at least 256 wide and takes the height of the fiche's
        /// lower block.
        /// </summary>
        private UnityEngine.Rect BoutonUniqueDansLaFiche(UI2MiseEnPageDeVitrine.Plan p)
        {
            UnityEngine.Rect b = p.boutonUnique;
            if (AjusterACoteDuBoutonAuTelephone(p))
            {
                UnityEngine.Rect bloc = BasDeLaFicheDuTelephone(p);
                float c = UnityEngine.Mathf.Max(256f, largeurDuContenuDuBouton);
                return UnityEngine.Rect.MinMaxRect(b.xMax - c, bloc.yMin, b.xMax, bloc.yMax);
            }
            float l = UnityEngine.Mathf.Max(b.width, largeurDuContenuDuBouton);
            return UnityEngine.Rect.MinMaxRect(b.xMax - l, b.yMin, b.xMax, b.yMax);
        }

        private bool AjusterACoteDuBoutonAuTelephone(UI2MiseEnPageDeVitrine.Plan p)
        {
            // Phone layout with AJUSTER beside the button: only in compact, only when requested,
            // and never when AJUSTER stands alone.
            return p.compact && ajusterAvecLeBouton && !ajusterSeul;
        }

        private static UnityEngine.Rect BasDeLaFicheDuTelephone(UI2MiseEnPageDeVitrine.Plan p)
        {
            // Lower block of the phone fiche, from 12 above its bottom up to under the name line
            // (12 + 56 + 8, plus 64 with a line under the name), and at least 1 unit tall.
            float yBasZone = p.fiche.yMin + 12f;
            float yHautBouton = p.fiche.yMax - 12f - 56f - 8f - (p.ligneSousLeNom ? 64f : 0f);
            return UnityEngine.Rect.MinMaxRect(p.fiche.xMin, yBasZone, p.fiche.xMax, UnityEngine.Mathf.Max(yBasZone + 1f, yHautBouton));
        }

        private UnityEngine.Rect AjusterDansLaFiche(UI2MiseEnPageDeVitrine.Plan p)
        {
            // AJUSTER alone takes the button's place: right-aligned with the button at the
            // showcase AJUSTER size, and vertically centred on the fiche.
            if (ajusterSeul)
            {
                float yS = p.compact ? p.ajusterVitrine.center.y : p.fiche.center.y;
                return UnityEngine.Rect.MinMaxRect(p.boutonUnique.xMax - p.ajusterVitrine.width, yS - p.ajusterVitrine.height * 0.5f, p.boutonUnique.xMax, yS + p.ajusterVitrine.height * 0.5f);
            }
            // Beside the button: 12 units left of the widened button, over the same vertical span,
            // as wide as its content or as its plan box.
            if (AjusterACoteDuBoutonAuTelephone(p))
            {
                UnityEngine.Rect bouton = BoutonUniqueDansLaFiche(p);
                float lAd = UnityEngine.Mathf.Max(1f, largeurDuContenuDAjuster > 0f ? largeurDuContenuDAjuster : p.ajusterVitrine.width);
                return UnityEngine.Rect.MinMaxRect(bouton.xMin - 12f - lAd, bouton.yMin, bouton.xMin - 12f, bouton.yMax);
            }
            // Otherwise AJUSTER keeps the position Calculer gave it.
            return p.ajusterVitrine;
        }

        /// <summary>Le bouton de la fiche dans les coordonnées LOCALES de la fiche.</summary>
        public UnityEngine.Rect BoutonDansLaFiche(bool avecAjuster = false)
        {
            // Uses the three-column plan, not the blend.
            UI2MiseEnPageDeVitrine.Plan p = plan;
            if (p == null) { return default(UnityEngine.Rect); }
            UnityEngine.Rect r = BoutonUniqueDansLaFiche(p);
            // With avecAjuster and a phone layout with AJUSTER beside the button, the rectangle
            // grows left to include AJUSTER.
            if (avecAjuster && AjusterACoteDuBoutonAuTelephone(p))
            {
                UnityEngine.Rect ad = AjusterDansLaFiche(p);
                r = UnityEngine.Rect.MinMaxRect(UnityEngine.Mathf.Min(r.xMin, ad.xMin), r.yMin, r.xMax, r.yMax);
            }
            // The origin is the fiche's right edge at its vertical centre, so x is negative. With
            // fiche xMax 900 and centre -400, a button at x 644–900 and y -428 to -372 becomes
            // (-256, -28, 256, 56).
            return new UnityEngine.Rect(r.x - p.fiche.xMax, r.y - p.fiche.center.y, r.width, r.height);
        }

        public bool AjusterACoteDuBoutonSousLeNom { get { return plan != null && AjusterACoteDuBoutonAuTelephone(plan); } }

        /// <summary>La place droite que la fiche prend au nom.</summary>
        public float ReserveDeLIdentite(bool bouton, bool ajusterDansLaFiche)
        {
            UI2MiseEnPageDeVitrine.Plan p = plan;
            if (p == null) { return 0f; }
            float y = p.fiche.xMax;
            if (bouton) { y = UnityEngine.Mathf.Min(y, BoutonUniqueDansLaFiche(p).xMin); }
            if (ajusterDansLaFiche) { y = UnityEngine.Mathf.Min(y, AjusterDansLaFiche(p).xMin); }
            // Space taken from the right of the fiche plus a 16-unit gap. With fiche xMax 900 and
            // a button starting at 644, the reserve is 272; when nothing is requested it is 0.
            return y < p.fiche.xMax ? p.fiche.xMax - y + 16f : 0f;
        }

        /// <summary>
        /// Main entry point, called from OnEnable, size changes, Poser(etat, entree) and
        /// LateUpdate. It measures the zone and reserves, recomputes plan and planLarge only when
        /// an input changed or the rail is moving, poses everything at t, and flags a stitching
        /// when at rest.
        /// </summary>
        public void Appliquer()
        {
            // Without a zone the component's own RectTransform serves as the zone; without either,
            // nothing happens.
            UnityEngine.RectTransform z = (zone != null) ? zone : transform as UnityEngine.RectTransform;
            if (z == null) { return; }
            bool compact = Compact;
            echelle = EchelleDuProfil(compact);

            // Concept size: a compact zone of 1920 × 1080 becomes 3456 × 1944.
            UnityEngine.Vector2 taille = z.rect.size / echelle;
            // Reserves are measured in zone units. EnConcept divides them by echelle before they
            // reach Calculer, so 90 compact units become 162.
            float reserveHaut = ReserveDuHautPosee(z);
            float reserveBas = ReserveDuBasPosee(z);
            // The plan is reused only if the size, profile, tall row, name line and both reserves
            // are within tolerance and the rail scroll is not moving.
            bool aJour = plan != null
                && !((taille - tailleCalculee).sqrMagnitude > 0.25f)
                && compact == compactCalcule
                && rangeeHaute == rangeeHauteCalculee
                && ligneSousLeNom == ligneSousLeNomCalculee
                && !defilementDuRail.EnMouvement
                && !(UnityEngine.Mathf.Abs(reserveHaut - reserveHautCalculee) > 0.5f)
                && !(UnityEngine.Mathf.Abs(reserveBas - reserveBasCalculee) > 0.5f);
            if (!aJour)
            {
                reserveHautCalculee = reserveHaut;
                reserveBasCalculee = reserveBas;
                // The scroll bounds are reset from a zero-scroll plan before the scroll Position
                // is read into the new plan.
                RecalculerLeRail(taille, compact);
                // The old card size is kept to decide whether TailleDesCartesChangee must be
                // raised.
                UnityEngine.Vector2 tailleDesCartes = plan != null ? plan.tailleCarte : UnityEngine.Vector2.zero;
                plan = Calculer(taille, compact, disposition, emplacements.Length, debutsDeGroupe, defilementDuRail.Position, EnConcept(reserveHaut), EnConcept(reserveBas), rangeeHaute, 0, ligneSousLeNom, retraitDroit);
                // The wide plan gives one column to the scene and drops the line under the name.
                // In compact or Carte it is the same object as plan, which switches blending off.
                planLarge = compact || disposition != UI2MiseEnPageDeVitrine.Disposition.Collection ? plan : Calculer(taille, compact, disposition, emplacements.Length, debutsDeGroupe, defilementDuRail.Position, EnConcept(reserveHaut), EnConcept(reserveBas), rangeeHaute, 1, false, retraitDroit);
                rangeeHauteCalculee = rangeeHaute;
                ligneSousLeNomCalculee = ligneSousLeNom;
                tailleCalculee = taille;
                compactCalcule = compact;
                if ((plan.tailleCarte - tailleDesCartes).sqrMagnitude > 0.25f && TailleDesCartesChangee != null) { TailleDesCartesChangee(); }
            }
            // t is clamped here, so an out-of-range value set in the inspector still poses a valid
            // state.
            Poser(UnityEngine.Mathf.Clamp01(t));
            // The stitching itself waits for LateUpdate, where it runs only while the state is
            // still at rest.
            aAppliquer = false;
            // La couture du casier se pose au repos seulement.
            if (t < 0.01f && (plan != planCousu || MasqueDesVivantes() != vivantesCousues)) { aCoudre = true; }
        }

        public void Poser(float etat, int entreeActive)
        {
            // Sets the state and the active entry, then lays out immediately instead of waiting
            // for LateUpdate.
            t = UnityEngine.Mathf.Clamp01(etat);
            active = entreeActive;
            aAppliquer = true;
            Appliquer();
        }

        /// <summary>Une réserve de la zone en unités de concept ; négative, elle reste telle quelle.</summary>
        private float EnConcept(float reserve) { return reserve < 0f ? reserve : reserve / UnityEngine.Mathf.Max(0.0001f, echelle); }

        /// <summary>
        /// Reserve under the top chrome. For each active mark it takes the lowest of the four
        /// corners in zone space; the result is the largest distance from the zone top to such a
        /// corner plus 12, or -1 when no mark is active, which Calculer turns into the default
        /// reserve.
        /// </summary>
        private float ReserveDuHaut(UnityEngine.RectTransform z)
        {
            float d = -1f;
            for (int i = 0; reperesDuHaut != null && i < reperesDuHaut.Length; i++)
            {
                UnityEngine.RectTransform c = reperesDuHaut[i];
                if (c == null || !c.gameObject.activeInHierarchy) { continue; }
                c.GetWorldCorners(coins);
                float basLePlusBas = float.MaxValue;
                for (int k = 0; k < 4; k++) { basLePlusBas = UnityEngine.Mathf.Min(basLePlusBas, z.InverseTransformPoint(coins[k]).y); }
                d = UnityEngine.Mathf.Max(d, z.rect.yMax - basLePlusBas + 12f);
            }
            return d;
        }

        private float ReserveDuBas(UnityEngine.RectTransform z)
        {
            UnityEngine.RectTransform c = repereDuBas;
            // Without an active bottom mark, returns reserveBasSansRepere when it is set, else -1
            // (no reserve).
            if (c == null || !c.gameObject.activeInHierarchy) { return reserveBasSansRepere >= 0f ? reserveBasSansRepere : -1f; }
            c.GetWorldCorners(coins);
            float hautLePlusHaut = float.MinValue;
            for (int k = 0; k < 4; k++) { hautLePlusHaut = UnityEngine.Mathf.Max(hautLePlusHaut, z.InverseTransformPoint(coins[k]).y); }
            // Distance from the zone bottom to the mark's highest corner, plus 12.
            return hautLePlusHaut - z.rect.yMin + 12f;
        }

        private void RecalculerLeRail(UnityEngine.Vector2 taille, bool compact)
        {
            // Probe plan at scroll 0 with the last measured reserves, used only to bound the
            // scroll.
            UI2MiseEnPageDeVitrine.Plan planZero = Calculer(taille, compact, disposition, emplacements.Length, debutsDeGroupe, 0f, EnConcept(reserveHautCalculee), EnConcept(reserveBasCalculee));
            if (!planZero.railDefile)
            {
                // Content that fits: the scroll is pinned to 0.
                defilementDuRail.Borner(0f, 0f);
                defilementDuRail.Poser(0f);
                return;
            }
            // Full travel is the content height minus the window height without its two rest gaps:
            // 720 of content, a 600 window and a 30 gap give 180.
            float courseEntiere = planZero.contenuDuRail.height - (planZero.fenetreDuRail.height - 2f * planZero.jourDuRail);
            defilementDuRail.Borner(0f, UnityEngine.Mathf.Max(0f, courseEntiere));
            // Le pas d'arrêt de la roulette et du fouet vise la pleine ligne.
            float ligneCourante = compact ? 152f : 60f;
            // Scroll stops snap to whole entry steps; on PC a position of 130 snaps to 120.
            defilementDuRail.PointDArret = (position) => UnityEngine.Mathf.Round(position / ligneCourante) * ligneCourante;
        }

        public void MontrerLEntree(int index, bool anime)
        {
            // Only meaningful when the rail scrolls and the index is in range.
            if (plan == null || !plan.railDefile || index < 0 || index >= plan.entrees.Length) { return; }
            UI2MiseEnPageDeVitrine.Plan probe = Calculer(plan.taille, plan.compact, disposition, emplacements.Length, debutsDeGroupe, 0f, EnConcept(reserveHautCalculee), EnConcept(reserveBasCalculee));
            float centreDeLEntree = probe.entrees[index].center.y;
            // Offset that brings the entry's centre to the window centre, measured at scroll 0 and
            // rounded to whole steps: 250 on PC rounds to 240.
            float sousLeVerre = probe.fenetreDuRail.center.y - centreDeLEntree;
            // Un repos en lignes ENTIÈRES.
            float ligne = plan.compact ? 152f : 60f;
            sousLeVerre = UnityEngine.Mathf.Round(sousLeVerre / ligne) * ligne;
            defilementDuRail.Aimanter(sousLeVerre, anime);
            // The scroll target changed, so LateUpdate redoes the layout.
            aAppliquer = true;
        }

        /// <summary>
        /// Keeps a RectMask2D on the rail that clips entries to the scroll window and softens its
        /// top and bottom edges. When the rail does not scroll the mask is disabled rather than
        /// removed.
        /// </summary>
        private void TenirLeMasqueDuRail(UI2MiseEnPageDeVitrine.Plan p)
        {
            if (rail == null) { return; }
            if (masqueDuRail == null) { masqueDuRail = rail.GetComponent<UnityEngine.UI.RectMask2D>(); }
            if (!p.railDefile)
            {
                if (masqueDuRail != null && masqueDuRail.enabled) { masqueDuRail.enabled = false; }
                return;
            }
            if (masqueDuRail == null) { masqueDuRail = rail.gameObject.AddComponent<UnityEngine.UI.RectMask2D>(); }
            if (!masqueDuRail.enabled) { masqueDuRail.enabled = true; }
            UnityEngine.Canvas racineE = rail.GetComponentInParent<UnityEngine.Canvas>();
            UnityEngine.Canvas racineCouche = racineE != null ? racineE.rootCanvas : null;
            // Ratio of the rail's vertical scale to the root canvas scale; it converts concept
            // units into the mask's padding units.
            float dE = racineCouche != null ? UnityEngine.Mathf.Abs(rail.lossyScale.y / UnityEngine.Mathf.Max(1e-6f, racineCouche.transform.lossyScale.y)) : 1f;
            // RectMask2D padding is ordered (left, bottom, right, top). The vertical insets are
            // the gaps between the rail box and its window, so the 64-unit PC insets clip the key
            // areas.
            UnityEngine.Vector4 padding = new UnityEngine.Vector4(0f, UnityEngine.Mathf.Max(0f, p.fenetreDuRail.yMin - p.rail.yMin), 0f, UnityEngine.Mathf.Max(0f, p.rail.yMax - p.fenetreDuRail.yMax)) * dE;
            // Written only on a real change, so an idle layout does not dirty the mask every
            // frame.
            if ((masqueDuRail.padding - padding).sqrMagnitude > 0.01f) { masqueDuRail.padding = padding; }
            float facteur = racineCouche != null ? UnityEngine.Mathf.Max(0.01f, racineCouche.scaleFactor) : 1f;
            // Vertical softness is the scaled rest gap, capped at 24 and at 32 divided by the
            // canvas scale factor, and at least 1. A gap of 30, a ratio of 1 and a scale factor of
            // 2 give min(30, 24, 16) = 16.
            int adoucissement = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.FloorToInt(UnityEngine.Mathf.Min(UnityEngine.Mathf.Min(UnityEngine.Mathf.Max(1f, p.jourDuRail * dE), 24f), 32f / facteur)));
            if (masqueDuRail.softness.y != adoucissement || masqueDuRail.softness.x != 0)
            {
                masqueDuRail.softness = new UnityEngine.Vector2Int(0, adoucissement);
            }
            // The soft-cut component is ensured on the rail entries only once per component
            // lifetime.
            if (!entreesDuRailDouces)
            {
                entreesDuRailDouces = true;
                for (int e = 0; entrees != null && e < entrees.Length; e++)
                {
                    if (entrees[e] != null) { UI2DecoupeDouce.AssurerSur(entrees[e].gameObject, tamponDuRail); }
                }
            }
        }

        /// <summary>La surface TACTILE étendue d'un bouton : son `raycastPadding` atteint la cible minimale au doigt, depuis le rembourrage d'auteur.</summary>
        private void TenirLaCibleAuDoigt(UnityEngine.RectTransform bouton, UnityEngine.Vector2 boite, bool actif, ref bool connue, ref UnityEngine.Vector4 dAuteur, UI2MiseEnPageDeVitrine.Etendue vers = UI2MiseEnPageDeVitrine.Etendue.Symetrique, bool plancherSeul = false)
        {
            // Without a Graphic there is nothing to extend. The author padding is captured on the
            // first call and stays the base for every later call.
            UnityEngine.UI.Graphic graphique = bouton != null ? bouton.GetComponent<UnityEngine.UI.Graphic>() : null;
            if (graphique == null) { return; }
            if (!connue)
            {
                connue = true;
                dAuteur = graphique.raycastPadding;
            }
            // When the control is inactive, the author padding is restored.
            UnityEngine.Vector4 visee = dAuteur;
            if (actif)
            {
                // A touch target of 66 zone units, expressed in concept units: 66 on PC and 118.8
                // in compact.
                float cible = 66f / UnityEngine.Mathf.Max(0.01f, echelle);
                // Missing height per side plus half a unit, and missing width plus one unit. A
                // compact box 60 units tall gets (118.8 - 60) / 2 + 0.5 = 29.9 per side.
                float interne = UnityEngine.Mathf.Max(0f, cible - boite.y) * 0.5f + 0.5f;
                float transverse = UnityEngine.Mathf.Max(0f, cible - boite.x) + 1f;
                switch (vers)
                {
                    // raycastPadding is ordered (left, bottom, right, top), and negative values
                    // grow the hit area. Downward puts all the missing height below, keeps the
                    // author left and right values and sets the top to 0.
                    case UI2MiseEnPageDeVitrine.Etendue.VersLeBas:
                        visee = new UnityEngine.Vector4(dAuteur.x, -2f * interne, dAuteur.z, 0f);
                        break;
                    // Leftward puts all the missing width on the left and splits the missing
                    // height above and below.
                    case UI2MiseEnPageDeVitrine.Etendue.VersLaGauche:
                        visee = new UnityEngine.Vector4(-transverse, -interne, 0f, -interne);
                        break;
                    // Up and left puts the full missing width on the left and the full missing
                    // height above.
                    case UI2MiseEnPageDeVitrine.Etendue.VersLeHautEtLaGauche:
                        visee = new UnityEngine.Vector4(-transverse, 0f, 0f, -2f * interne);
                        break;
                    default:
                        // Symmetric: with plancherSeul the vertical growth is written outright;
                        // otherwise the author padding is kept wherever it already reaches
                        // further.
                        visee = plancherSeul
                            ? new UnityEngine.Vector4(dAuteur.x, -interne, dAuteur.z, -interne)
                            : new UnityEngine.Vector4(dAuteur.x, UnityEngine.Mathf.Min(dAuteur.y, -interne), dAuteur.z, UnityEngine.Mathf.Min(dAuteur.w, -interne));
                        break;
                }
            }
            // Written only on a change larger than a hundredth of a unit.
            if ((graphique.raycastPadding - visee).sqrMagnitude > 0.0001f)
            {
                graphique.raycastPadding = visee;
            }
        }

        public UnityEngine.UI.RectMask2D MasqueDuRail { get { return masqueDuRail; } }

        /// <summary>
        /// Interpolates every piece between its locker box and its showcase box at etat. Geometry
        /// is eased by Douce, while fades and input liveness use their own windows of etat, and
        /// pieces not used by this layout are switched off on every call.
        /// </summary>
        private void Poser(float etat)
        {
            UI2MiseEnPageDeVitrine.Plan p = PlanEffectif();
            if (p == null) { return; }
            // Eased state used for all geometric interpolation below.
            float e = Douce(etat);
            PoserBoite(scene, Lerp(p.sceneCasier, p.sceneVitrine, e));
            PoserLeDebordDuStudio(p, e);
            // The piece is left alone while the screen holds it for a close-up.
            if (piece != null && !pieceTenueParLEcran)
            {
                bool surLaTete = grosPlanDeLaTete && p.echellePieceVitrineTete > 0f;
                UnityEngine.Vector2 aPiece = surLaTete ? p.pieceVitrineTete : p.pieceVitrine;
                float aEchelle = surLaTete ? p.echellePieceVitrineTete : p.echellePieceVitrine;
                piece.anchorMin = piece.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
                // Piece positions and scales are in concept units and are multiplied by echelle to
                // give zone units.
                piece.anchoredPosition = UnityEngine.Vector2.Lerp(p.pieceCasier, aPiece, e) * echelle;
                float a = UnityEngine.Mathf.Lerp(p.echellePieceCasier, aEchelle, e) * echelle;
                piece.localScale = new UnityEngine.Vector3(a, a, a);
            }

            // Le casier s'efface en tête de transition ; il n'est vivant qu'au repos.
            float f = masquerLaVitrine ? 0f : 1f - UnityEngine.Mathf.Clamp01(etat / 0.35f);
            // The locker fades out over the first 35% of the transition (half faded at etat 0.175)
            // and takes input only at rest.
            PoserAlpha(casierGroupe, f, etat < 0.01f && !masquerLaVitrine);
            for (int panneauCasier = 0; panneauCasier < panneauxDuCasier.Length; panneauCasier++)
            {
                // Scene panels beyond those the plan defines are hidden. Carte defines none, so
                // all of them are hidden there.
                bool surGrille = panneauCasier < p.panneauxDuCasier.Length;
                Allumer(panneauxDuCasier[panneauCasier], surGrille && etat < 0.999f && !masquerLaVitrine);
                if (surGrille)
                {
                    PoserBoite(panneauxDuCasier[panneauCasier], p.panneauxDuCasier[panneauCasier]);
                }
            }

            // Les tuiles du casier glissent vers leur entrée du rail, l'une après l'autre.
            int nombreDeTuiles = UnityEngine.Mathf.Min(emplacements.Length, p.tuiles.Length);
            // Staggered tiles: each starts 0.022 later and uses the rest of the range. Ten tiles
            // last 1 - 0.022 × 9 = 0.802 each, and the last starts at 0.198.
            float decalageDesTuiles = 0.022f;
            float dureeDUneTuile = UnityEngine.Mathf.Max(0.05f, 1f - decalageDesTuiles * UnityEngine.Mathf.Max(0, nombreDeTuiles - 1));
            for (int tu = 0; tu < nombreDeTuiles; tu++)
            {
                SOLVEDEX.UI2.UI2EmplacementDeVitrine emplacement = emplacements[tu];
                if (emplacement == null) { continue; }
                float etatDeLaTuile = UnityEngine.Mathf.Clamp01((etat - decalageDesTuiles * tu) / dureeDUneTuile);
                float eTuile = Douce(etatDeLaTuile);
                UnityEngine.RectTransform rtTuile = (UnityEngine.RectTransform)emplacement.transform;
                UnityEngine.Rect boiteTuile = p.tuiles[tu];
                rtTuile.anchorMin = rtTuile.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
                rtTuile.sizeDelta = boiteTuile.size;
                UnityEngine.Vector2 cibleTuile = tu < p.cibleDesTuiles.Length ? p.cibleDesTuiles[tu] : boiteTuile.center;
                rtTuile.anchoredPosition = UnityEngine.Vector2.Lerp(boiteTuile.center, cibleTuile, eTuile) * echelle;
                float echelleTuile = UnityEngine.Mathf.Lerp(1f, p.echelleDesTuilesAuRail, eTuile) * echelle;
                rtTuile.localScale = new UnityEngine.Vector3(echelleTuile, echelleTuile, 1f);
                if (emplacement.groupe != null)
                {
                    // Each tile fades between 55% and 95% of its own progress.
                    emplacement.groupe.alpha = 1f - UnityEngine.Mathf.Clamp01((etatDeLaTuile - 0.55f) / 0.4f);
                    // Tiles take input only at rest in the locker and when Tout voir is closed.
                    bool tuileVivante = etat < 0.01f && !masquerLaVitrine;
                    emplacement.groupe.blocksRaycasts = tuileVivante;
                    emplacement.groupe.interactable = tuileVivante;
                }
                // A tile is deactivated once it has fully reached the rail, or while Tout voir
                // hides the showcase.
                bool tuileAllumee = etatDeLaTuile < 0.999f && !masquerLaVitrine;
                if (emplacement.gameObject.activeSelf != tuileAllumee) { emplacement.gameObject.SetActive(tuileAllumee); }
            }

            // La plaque, du casier à la vitrine.
            bool plaqueAuCasier = p.plaqueCasier.width > 0f;
            // Only Collection has a plate in the locker; Carte's zero-width plate stays off.
            Allumer(plaque, plaqueAuCasier && !masquerLaVitrine);
            if (plaqueAuCasier)
            {
                UnityEngine.Rect boitePlaque = Lerp(p.plaqueCasier, p.plaqueVitrine, e);
                PoserBoite(plaque, boitePlaque);
                UI2ActionLayout miseDeLaPlaque = plaque.GetComponent<UI2ActionLayout>();
                // The touch height uses the layout minimum when one is set and is smaller than the
                // box, so the extension is measured from the visible plate.
                float hauteurPlaque = miseDeLaPlaque != null && miseDeLaPlaque.minimum.y > 0f ? UnityEngine.Mathf.Min(boitePlaque.height, miseDeLaPlaque.minimum.y) : boitePlaque.height;
                // Past mid-transition the plate grows its touch area downward instead of
                // symmetrically; this happens only in compact.
                TenirLaCibleAuDoigt(plaque, new UnityEngine.Vector2(boitePlaque.width, hauteurPlaque), p.compact, ref zoneDeLaPlaqueConnue, ref zoneDeLaPlaqueDAuteur, e >= 0.5f ? UI2MiseEnPageDeVitrine.Etendue.VersLeBas : UI2MiseEnPageDeVitrine.Etendue.Symetrique, true);
            }

            // AJUSTER, du casier à la fiche.
            if (ajuster != null && p.ajusterCasier.width > 0f)
            {
                // AJUSTER moves from its locker box to its fiche box. On PC the layout minimum
                // simply follows the box size.
                UnityEngine.Rect ajusterFiche = AjusterDansLaFiche(p);
                UnityEngine.Rect boiteAjuster = Lerp(p.ajusterCasier, ajusterFiche, e);
                PoserBoite(ajuster, boiteAjuster);
                if (!p.compact)
                {
                    TenirLeMinimum(ajuster, boiteAjuster.size);
                }
                else
                {
                    // Compact: the author minimum is captured once. Beside the button, the minimum
                    // grows from it toward the fiche size with e; otherwise it stays the author's
                    // value.
                    UI2ActionLayout miseDAjuster = ajuster.GetComponent<UI2ActionLayout>();
                    if (miseDAjuster != null && !minimumDAjusterConnu)
                    {
                        minimumDAjusterConnu = true;
                        minimumDAjusterDAuteur = miseDAjuster.minimum;
                    }
                    bool aCote = AjusterACoteDuBoutonAuTelephone(p);
                    TenirLeMinimum(ajuster, aCote ? UnityEngine.Vector2.Lerp(minimumDAjusterDAuteur, ajusterFiche.size, e) : minimumDAjusterDAuteur);
                    UnityEngine.Vector2 cibleAjuster = aCote ? boiteAjuster.size : new UnityEngine.Vector2(boiteAjuster.width, minimumDAjusterDAuteur.y > 0f ? UnityEngine.Mathf.Min(boiteAjuster.height, minimumDAjusterDAuteur.y) : boiteAjuster.height);
                    // In compact, AJUSTER's touch area is always extended.
                    TenirLaCibleAuDoigt(ajuster, cibleAjuster, true, ref zoneDAjusterConnue, ref zoneDAjusterDAuteur, UI2MiseEnPageDeVitrine.Etendue.Symetrique, true);
                }
            }

            // Le rail n'est vivant qu'à la vitrine posée.
            float r = UnityEngine.Mathf.Clamp01((etat - 0.15f) / 0.55f);
            // The rail fades in between etat 0.15 and 0.70, and takes input only past 0.99.
            PoserBoite(rail, p.rail);
            if (railGroupe != null)
            {
                railGroupe.alpha = r;
                bool vivant = etat > 0.99f;
                railGroupe.blocksRaycasts = vivant;
                railGroupe.interactable = vivant;
            }
            // The rail object is inactive at rest in the locker.
            if (rail != null && rail.gameObject.activeSelf != (etat > 0.001f)) { rail.gameObject.SetActive(etat > 0.001f); }
            // The content box carries the scroll offset. Entries and headers are placed from zone
            // coordinates through PositionDans into whatever parent they have.
            if (contenuDuRail != null) { PoserBoiteDans(contenuDuRail, rail, p.contenuDuRail); }
            bool compact = p.compact;
            TenirLeMasqueDuRail(p);
            for (int e0 = 0; e0 < entrees.Length && e0 < p.entrees.Length; e0++)
            {
                SOLVEDEX.UI2.UI2EntreeDeRail entree = entrees[e0];
                if (entree == null) { continue; }
                UnityEngine.RectTransform rtEntree = (UnityEngine.RectTransform)entree.transform;
                PoserBoiteDans(rtEntree, contenuDuRail != null ? contenuDuRail : rail, p.entrees[e0]);
                entree.PoserLEtat(e0 == active, true);
                if (entree.groupe != null)
                {
                    // Une entrée à moitié visible dans la fenêtre du rail reste cliquable.
                    float distInvert = p.fenetreDuRail.yMax - p.entrees[e0].yMax;
                    // Visible share of the entry in the window, from its distance below the window
                    // top. Partly shown entries stay drawn and take input when at least half is
                    // visible; a rail that does not scroll counts as fully visible.
                    float raePart = p.railDefile ? UI2GrilleToutVoir.PartVisible(distInvert, distInvert + p.entrees[e0].height, p.fenetreDuRail.height) : 1f;
                    entree.groupe.alpha = raePart > 0f ? 1f : 0f;
                    bool pris = raePart >= 0.5f;
                    entree.groupe.blocksRaycasts = pris;
                    entree.groupe.interactable = pris;
                }
            }
            for (int gr = 0; gr < enTetesDeGroupe.Length; gr++)
            {
                bool pose = gr < p.enTetesDeGroupe.Length;
                // Headers beyond the plan's count are switched off, for example when
                // debutsDeGroupe yields fewer groups.
                Allumer(enTetesDeGroupe[gr], pose);
                if (pose) { PoserBoiteDans(enTetesDeGroupe[gr], contenuDuRail != null ? contenuDuRail : rail, p.enTetesDeGroupe[gr]); }
            }
            PoserBoiteDans(toucheQ, rail, p.toucheQ);
            PoserBoiteDans(toucheE, rail, p.toucheE);
            // The keys show only on PC and only when the screen marks them visible.
            bool touches = !compact && toucheVisibles;
            Allumer(toucheQ, touches);
            Allumer(toucheE, touches);

            // Le panneau de droite entre en glissant depuis la droite.
            float k = UnityEngine.Mathf.Clamp01((etat - 0.3f) / 0.7f);
            // The panel side arrives between etat 0.3 and 1, eased. At 0.3 it is offset right by a
            // quarter of its width plus 80, for example 986.88 × 0.25 + 80 = 326.72.
            float kDoux = Douce(k);
            float depDroite = (p.panneau.width * 0.25f + 80f) * (1f - kDoux);
            PoserBoite(panneau, DecalerX(p.panneau, depDroite));
            PoserBoite(filtres, DecalerX(p.filtres, depDroite));
            // The recents show only outside the locker, when Tout voir is closed and when they are
            // not empty; otherwise the grid takes the recents-less box.
            Allumer(recents, !recentsVides && etat > 0.001f && !masquerLaVitrine);
            PoserBoite(recents, DecalerX(p.recents, depDroite));
            PoserBoite(grille, DecalerX(recentsVides ? p.grilleSansRecents : p.grille, depDroite));
            PoserBoite(fiche, DecalerX(p.fiche, depDroite));
            // The button is placed at its widened box and offset along with the panel.
            UnityEngine.Rect boutonDansLaFiche = BoutonUniqueDansLaFiche(p);
            PoserBoite(boutonUnique, DecalerX(boutonDansLaFiche, depDroite));
            // Compact only: the big button's layout minimum and touch area follow its box, and the
            // touch area extends only when AJUSTER sits beside it.
            if (p.compact)
            {
                TenirLeMinimum(boutonUnique, boutonDansLaFiche.size);
                TenirLaCibleAuDoigt(boutonUnique, boutonDansLaFiche.size, AjusterACoteDuBoutonAuTelephone(p), ref zoneDuBoutonConnue, ref zoneDuBoutonDAuteur, UI2MiseEnPageDeVitrine.Etendue.Symetrique, false);
            }
            // The panel and the fiche fade with k but take input only past 0.99.
            PoserAlpha(panneauGroupe, k, (etat > 0.99f));
            PoserAlpha(ficheGroupe, k, (etat > 0.99f));
            bool visible = etat > 0.001f && !masquerLaVitrine;
            Allumer(panneau, visible);
            Allumer(filtres, visible);
            Allumer(grille, visible);
            Allumer(fiche, visible);
            // Tout voir and REJOUER are placed at their showcase boxes with no interpolation.
            PoserBoite(toutVoir, p.toutVoir);
            PoserBoite(rejouer, p.rejouer);
            // REJOUER's touch area extends leftward, or up and left when it is stacked over the
            // plate; this happens only in compact.
            TenirLaCibleAuDoigt(rejouer, p.rejouer.size, p.compact, ref zoneDeRejouerConnue, ref zoneDeRejouerDAuteur, p.rejouerAuDessusDeLaPlaque ? UI2MiseEnPageDeVitrine.Etendue.VersLeHautEtLaGauche : UI2MiseEnPageDeVitrine.Etendue.VersLaGauche, false);
            // Tout voir covers the zone, so the rail and AJUSTER are switched off as well.
            if (masquerLaVitrine)
            {
                Allumer(rail, false);
                Allumer(ajuster, false);
            }
            // These pieces are always switched off by this layout.
            Allumer(bande, false);
            Allumer(rangeeDeBande, false);
            Allumer(consigne, false);
            Allumer(atelierPilule, false);
            Allumer(atelierCreer, false);
            Allumer(indiceRotation, false);
            for (int fi = 0; filets != null && fi < filets.Length; fi++)
            {
                Allumer(filets[fi], false);
            }

            // Le plafond de la créature monte au-dessus de la scène dans la vitrine, et la fenêtre des effets avec lui.
            if (plafond != null)
            {
                // The ceiling rises with e, except when Tout voir hides the showcase.
                float montee = masquerLaVitrine ? 0f : e;
                float sousLeHaut = 56f;
                float auDessus = p.plafondAuDessusDeLaScene;
                // A minimum top reserve keeps the ceiling at least that far under the scene top at
                // rest, and any part of it beyond 72 is removed from the rise. A reserve of 124 on
                // PC gives a rest position of 124 and takes 52 off the rise.
                if (reserveHautMinimale >= 0f)
                {
                    float reserve = EnConcept(reserveHautMinimale);
                    sousLeHaut = UnityEngine.Mathf.Max(sousLeHaut, reserve);
                    auDessus = UnityEngine.Mathf.Max(0f, auDessus - UnityEngine.Mathf.Max(0f, reserve - 72f));
                }
                // descente goes from sousLeHaut below the scene top at rest to auDessus above it
                // in the showcase; the anchored y is its negative.
                float descente = UnityEngine.Mathf.Lerp(sousLeHaut, -auDessus, montee);
                if (fenetreDesEffets != null)
                {
                    // The effects window's top edge rises with the ceiling, up to auDessus + 72 in
                    // the showcase, and its bottom offset is pinned to zero.
                    float hautDesEffets = UnityEngine.Mathf.Lerp(0f, auDessus + 72f, montee);
                    if (UnityEngine.Mathf.Abs(fenetreDesEffets.offsetMax.y - hautDesEffets) > 0.01f || fenetreDesEffets.offsetMin.sqrMagnitude > 0.0001f)
                    {
                        fenetreDesEffets.offsetMin = UnityEngine.Vector2.zero;
                        fenetreDesEffets.offsetMax = new UnityEngine.Vector2(0f, hautDesEffets);
                    }
                }
                // Written only on a change larger than a hundredth of a unit.
                if (UnityEngine.Mathf.Abs(plafond.anchoredPosition.y + descente) > 0.01f)
                {
                    plafond.anchoredPosition = new UnityEngine.Vector2(plafond.anchoredPosition.x, -descente);
                }
            }
        }

        /// <summary>
        /// Shifts a rectangle horizontally by dx.
        /// </summary>
        private static UnityEngine.Rect DecalerX(UnityEngine.Rect r, float dx) { return new UnityEngine.Rect(r.x + dx, r.y, r.width, r.height); }

        /// <summary>L'adoucissement cubique (entrée et sortie) des transitions.</summary>
        public static float Douce(float x)
        {
            x = UnityEngine.Mathf.Clamp01(x);
            // Equals 4x³ below the middle and its mirror above: 0.25 gives 0.0625 and 0.75 gives
            // 0.9375. The input is clamped to 0–1 first.
            return x < 0.5f ? 4f * x * x * x : 1f - UnityEngine.Mathf.Pow(-2f * x + 2f, 3f) * 0.5f;
        }

        private static UnityEngine.Rect Lerp(UnityEngine.Rect a, UnityEngine.Rect b, float t)
        {
            // Corner-by-corner interpolation of two rectangles.
            return UnityEngine.Rect.MinMaxRect(UnityEngine.Mathf.Lerp(a.xMin, b.xMin, t), UnityEngine.Mathf.Lerp(a.yMin, b.yMin, t), UnityEngine.Mathf.Lerp(a.xMax, b.xMax, t), UnityEngine.Mathf.Lerp(a.yMax, b.yMax, t));
        }

        /// <summary>
        /// Vertical counterpart of DecalerX.
        /// </summary>
        private static UnityEngine.Rect Decaler(UnityEngine.Rect r, float dy) { return new UnityEngine.Rect(r.x, r.y + dy, r.width, r.height); }

        private static void TenirLeMinimum(UnityEngine.RectTransform cible, UnityEngine.Vector2 boite)
        {
            UI2ActionLayout porte = cible != null ? cible.GetComponent<UI2ActionLayout>() : null;
            // Writes the minimum of a UI2ActionLayout only when it differs by more than about 0.1
            // unit.
            if (porte != null && (porte.minimum - boite).sqrMagnitude > 0.01f) { porte.minimum = boite; }
        }

        /// <summary>Le diorama de la scène déborde de ses bords à mesure que la vitrine s'ouvre.</summary>
        private void PoserLeDebordDuStudio(UI2MiseEnPageDeVitrine.Plan p, float e)
        {
            if (scene == null) { return; }
            if (studioDeLaScene == null)
            {
                // Looked up once, inactive children included, and its authored offsets are kept.
                studioDeLaScene = scene.GetComponentInChildren<UI2DioramaDeVitrine>(true);
                if (studioDeLaScene == null) { return; }
                margeBasStudio = studioDeLaScene.rectTransform.offsetMin;
                margeHautStudio = studioDeLaScene.rectTransform.offsetMax;
            }
            float fondu = UnityEngine.Mathf.Clamp(UI2Clair.Vitrine.DioramaFondu.x, 0f, 0.4f);
            // Each side grows by borne, so the scene width becomes the central (1 - 2 × fondu)
            // share of the diorama. A fondu of 0.2 at e = 1 adds a third of the scene width on
            // each side; fondu is clamped to 0–0.4 so the divisor stays positive.
            float borne = e * p.sceneVitrine.width * fondu / (1f - 2f * fondu);
            UnityEngine.RectTransform r = studioDeLaScene.rectTransform;
            UnityEngine.Vector2 bas = new UnityEngine.Vector2(margeBasStudio.x - borne, margeBasStudio.y);
            UnityEngine.Vector2 haut = new UnityEngine.Vector2(margeHautStudio.x + borne, margeHautStudio.y);
            // Written only on a real change.
            if ((r.offsetMin - bas).sqrMagnitude > 0.0001f || (r.offsetMax - haut).sqrMagnitude > 0.0001f)
            {
                r.offsetMin = bas;
                r.offsetMax = haut;
            }
        }

        /// <summary>
        /// Places a RectTransform at a box given in concept units and centred on the zone: centre
        /// anchors and pivot, size from the box, then scale and position from echelle and
        /// PositionDans.
        /// </summary>
        private void PoserBoite(UnityEngine.RectTransform cible, UnityEngine.Rect boite)
        {
            if (cible == null) { return; }
            UnityEngine.RectTransform parent = cible.parent as UnityEngine.RectTransform;
            UnityEngine.RectTransform z = zone != null ? zone : transform as UnityEngine.RectTransform;
            // When RepereDe returns the parent itself, the parent's coordinates match the zone and
            // the box is scaled by echelle. Inside any other parent the scale stays 1 and the
            // position is converted through world space.
            bool piquee = parent == null || z == null || RepereDe(parent, z) == parent;
            cible.anchorMin = cible.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
            cible.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
            cible.sizeDelta = boite.size;
            float facteur = piquee ? echelle : 1f;
            if (UnityEngine.Mathf.Abs(cible.localScale.x - facteur) > 0.00001f || UnityEngine.Mathf.Abs(cible.localScale.y - facteur) > 0.00001f)
            {
                cible.localScale = new UnityEngine.Vector3(facteur, facteur, 1f);
            }
            // The centre is scaled to zone units before conversion.
            cible.anchoredPosition = PositionDans(parent, boite.center * echelle);
        }

        private void PoserBoiteDans(UnityEngine.RectTransform cible, UnityEngine.RectTransform parentAttendu, UnityEngine.Rect boiteDansLaZone)
        {
            // The box is in zone coordinates; PoserBoite finds the real parent frame by itself.
            PoserBoite(cible, boiteDansLaZone);
        }

        /// <summary>
        /// Places a RectTransform by its top-left or top-right corner at a concept-unit point,
        /// scaled by echelle.
        /// </summary>
        private void PoserLeCoinHaut(UnityEngine.RectTransform cible, UnityEngine.Vector2 coin, bool gauche)
        {
            cible.anchorMin = cible.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
            cible.pivot = new UnityEngine.Vector2(gauche ? 0f : 1f, 1f);
            if (UnityEngine.Mathf.Abs(cible.localScale.x - echelle) > 0.00001f)
            {
                cible.localScale = new UnityEngine.Vector3(echelle, echelle, 1f);
            }
            cible.anchoredPosition = PositionDans(cible.parent as UnityEngine.RectTransform, coin * echelle);
        }

        /// <summary>Un point de la zone, exprimé dans le repère de `parent`.</summary>
        private UnityEngine.Vector2 PositionDans(UnityEngine.RectTransform parent, UnityEngine.Vector2 point)
        {
            // Without a parent or a zone the point is returned unchanged.
            UnityEngine.RectTransform z = zone != null ? zone : transform as UnityEngine.RectTransform;
            if (parent == null || z == null) { return point; }
            UnityEngine.RectTransform repere = RepereDe(parent, z);
            // A parent that is its own reference frame takes the point directly as its anchored
            // position.
            if (parent == repere) { return point; }
            // Otherwise the point is read relative to the reference frame's centre, carried
            // through world space and re-expressed relative to the parent's centre.
            UnityEngine.Vector3 monde = repere.TransformPoint(new UnityEngine.Vector3(point.x + repere.rect.center.x, point.y + repere.rect.center.y, 0f));
            UnityEngine.Vector3 local = parent.InverseTransformPoint(monde);
            return new UnityEngine.Vector2(local.x - parent.rect.center.x, local.y - parent.rect.center.y);
        }

        /// <summary>
        /// Finds the frame whose coordinates match the zone for a given parent. Walking up to z,
        /// each ancestor that is not a full stretch moves the answer to its own parent, so the
        /// result is the parent of the highest non-stretched ancestor, or the parent itself when
        /// every level stretches. If z is not an ancestor, z is returned.
        /// </summary>
        private static UnityEngine.RectTransform RepereDe(UnityEngine.RectTransform parent, UnityEngine.RectTransform z)
        {
            UnityEngine.RectTransform piquee = parent;
            UnityEngine.RectTransform c = parent;
            while (c != null && c != z)
            {
                if (!EtirementPlein(c)) { piquee = c.parent as UnityEngine.RectTransform; }
                c = c.parent as UnityEngine.RectTransform;
            }
            return c == z && piquee != null ? piquee : z;
        }

        private static bool EtirementPlein(UnityEngine.RectTransform r)
        {
            // A full stretch has anchors at 0 and 1 and either offsets near zero, or equal offsets
            // on an object carrying UI2AvantPlanDeVitrine (the same size as its parent, shifted).
            if (r.anchorMin != UnityEngine.Vector2.zero || r.anchorMax != UnityEngine.Vector2.one) { return false; }
            if (r.offsetMin.sqrMagnitude < 0.01f && r.offsetMax.sqrMagnitude < 0.01f) { return true; }
            UI2AvantPlanDeVitrine avantPlan;
            return (r.offsetMin - r.offsetMax).sqrMagnitude < 0.01f && r.TryGetComponent(out avantPlan);
        }

        private static void PoserAlpha(UnityEngine.CanvasGroup groupe, float alpha, bool vivant)
        {
            // Sets alpha and, together, whether the group blocks raycasts and is interactable.
            if (groupe == null) { return; }
            groupe.alpha = alpha;
            groupe.blocksRaycasts = vivant;
            groupe.interactable = vivant;
        }

        /// <summary>Allume / éteint une pièce sans écriture redondante.</summary>
        private static void Allumer(UnityEngine.Component piece, bool allume)
        {
            // Avoids a redundant SetActive when the state already matches.
            if (piece != null && piece.gameObject.activeSelf != allume) { piece.gameObject.SetActive(allume); }
        }

        /// <summary>Coud la navigation du casier : ses entrées vers leurs voisines, et les bords de la chrome vers le casier. Rend le nombre de liens écrits.</summary>
        public int CoudreLeCasier()
        {
            // Geometry is compared in the space of the enclosing UI2MenuBase, or of this transform
            // when there is none.
            UI2MenuBase menu = GetComponentInParent<UI2MenuBase>(true);
            UnityEngine.Transform racine = menu != null ? menu.transform : transform;
            EntreesDuCasier(entreesCousues);
            bordsCousus.Clear();
            for (int i = 0; bordsDuCasier != null && i < bordsDuCasier.Length; i++)
            {
                UnityEngine.UI.Selectable bord = bordsDuCasier[i];
                if (bord != null && !entreesCousues.Contains(bord) && !bordsCousus.Contains(bord))
                {
                    bordsCousus.Add(bord);
                }
            }
            // Rows with a layout group are rebuilt first, so the positions that LePlusProche reads
            // are current.
            RebatirLaRangee(atelierPilule);
            for (int i = 0; i < bordsCousus.Count; i++)
            {
                RebatirLaRangee(bordsCousus[i].transform.parent as UnityEngine.RectTransform);
            }
            int ecrits = 0;
            candidatsDeCouture.Clear();
            // Entries may link to other entries or to edges.
            candidatsDeCouture.AddRange(entreesCousues);
            candidatsDeCouture.AddRange(bordsCousus);
            for (int i = 0; i < entreesCousues.Count; i++)
            {
                UnityEngine.UI.Selectable entree = entreesCousues[i];
                // Entries whose navigation is None, or that Vivante rejects, keep their links.
                if (!UI2NavigationDeSecours.Vivante(entree) || entree.navigation.mode == UnityEngine.UI.Navigation.Mode.None) { continue; }
                UnityEngine.UI.Navigation nav = entree.navigation;
                nav.mode = UnityEngine.UI.Navigation.Mode.Explicit;
                nav.selectOnUp = LePlusProche(entree, UnityEngine.Vector2.up, racine, candidatsDeCouture);
                nav.selectOnDown = LePlusProche(entree, UnityEngine.Vector2.down, racine, candidatsDeCouture);
                nav.selectOnLeft = LePlusProche(entree, UnityEngine.Vector2.left, racine, candidatsDeCouture);
                nav.selectOnRight = LePlusProche(entree, UnityEngine.Vector2.right, racine, candidatsDeCouture);
                entree.navigation = nav;
                // Four links are counted per entry, including directions where no candidate was
                // found and the link is null.
                ecrits += 4;
            }
            for (int i = 0; i < bordsCousus.Count; i++)
            {
                UnityEngine.UI.Selectable bord = bordsCousus[i];
                // Only edges already in Explicit mode are touched. Their links that point outside
                // the locker stay; empty links and links into the locker are re-aimed at the
                // nearest entry.
                if (!UI2NavigationDeSecours.Vivante(bord) || bord.navigation.mode != UnityEngine.UI.Navigation.Mode.Explicit) { continue; }
                UnityEngine.UI.Navigation nav = bord.navigation;
                nav.selectOnUp = VersLeCasier(bord, nav.selectOnUp, UnityEngine.Vector2.up, racine, ref ecrits);
                nav.selectOnDown = VersLeCasier(bord, nav.selectOnDown, UnityEngine.Vector2.down, racine, ref ecrits);
                nav.selectOnLeft = VersLeCasier(bord, nav.selectOnLeft, UnityEngine.Vector2.left, racine, ref ecrits);
                nav.selectOnRight = VersLeCasier(bord, nav.selectOnRight, UnityEngine.Vector2.right, racine, ref ecrits);
                bord.navigation = nav;
            }
            // Snapshot that lets Appliquer tell when the locker must be stitched again.
            planCousu = plan;
            vivantesCousues = MasqueDesVivantes();
            return ecrits;
        }

        private void EntreesDuCasier(System.Collections.Generic.List<UnityEngine.UI.Selectable> dans)
        {
            dans.Clear();
            for (int i = 0; emplacements != null && i < emplacements.Length; i++)
            {
                // Entries are the Selectable on each slot's bouton, then every selectable under
                // the Atelier pill (inactive ones included), then the Creer selectable if it is
                // not already present.
                UnityEngine.UI.Selectable s = emplacements[i] != null && emplacements[i].bouton != null ? emplacements[i].bouton.GetComponent<UnityEngine.UI.Selectable>() : null;
                if (s != null) { dans.Add(s); }
            }
            if (atelierPilule != null)
            {
                candidatsDeCouture.Clear();
                atelierPilule.GetComponentsInChildren<UnityEngine.UI.Selectable>(true, candidatsDeCouture);
                dans.AddRange(candidatsDeCouture);
                candidatsDeCouture.Clear();
            }
            UnityEngine.UI.Selectable creer = atelierCreer != null ? atelierCreer.GetComponent<UnityEngine.UI.Selectable>() : null;
            if (creer != null && !dans.Contains(creer)) { dans.Add(creer); }
        }

        /// <summary>Un bit par entrée du casier ou bord vivant (31 au plus).</summary>
        private int MasqueDesVivantes()
        {
            // Refreshes entreesCousues, then sets one bit for each live entry followed by each
            // live edge. Anything past 31 bits is ignored, which keeps the mask non-negative.
            EntreesDuCasier(entreesCousues);
            int masque = 0;
            int bit = 0;
            for (int i = 0; i < entreesCousues.Count && bit < 31; i++, bit++)
            {
                if (UI2NavigationDeSecours.Vivante(entreesCousues[i])) { masque |= 1 << bit; }
            }
            for (int i = 0; bordsDuCasier != null && i < bordsDuCasier.Length && bit < 31; i++, bit++)
            {
                if (UI2NavigationDeSecours.Vivante(bordsDuCasier[i])) { masque |= 1 << bit; }
            }
            return masque;
        }

        private static void RebatirLaRangee(UnityEngine.RectTransform rangee)
        {
            // Only active rows that carry a LayoutGroup are rebuilt.
            if (rangee != null && rangee.gameObject.activeInHierarchy && rangee.GetComponent<UnityEngine.UI.LayoutGroup>() != null)
            {
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(rangee);
            }
        }

        private UnityEngine.UI.Selectable VersLeCasier(UnityEngine.UI.Selectable bord, UnityEngine.UI.Selectable ecrite, UnityEngine.Vector2 sens, UnityEngine.Transform racine, ref int ecrits)
        {
            // A link already written to something outside the locker is kept. A null link or a
            // link into the locker is recomputed and counted.
            if (ecrite != null && !entreesCousues.Contains(ecrite)) { return ecrite; }
            ecrits++;
            return LePlusProche(bord, sens, racine, entreesCousues);
        }

        /// <summary>
        /// Picks the candidate ahead of the start in a direction with the best score, the advance
        /// divided by the squared distance (the cosine over the distance).
        /// </summary>
        private static UnityEngine.UI.Selectable LePlusProche(UnityEngine.UI.Selectable depuis, UnityEngine.Vector2 sens, UnityEngine.Transform racine, System.Collections.Generic.List<UnityEngine.UI.Selectable> candidats)
        {
            UnityEngine.Transform depart = depuis.transform;
            // The direction follows the start's rotation and is then expressed in the root's
            // space.
            UnityEngine.Vector2 direction = racine.InverseTransformDirection(depart.rotation * (UnityEngine.Vector3)sens);
            UnityEngine.RectTransform rtDepart = depart as UnityEngine.RectTransform;
            // The origin is the centre of the start's edge that faces the direction, for example
            // the top edge for up.
            UnityEngine.Vector3 bordLocal = rtDepart != null ? (UnityEngine.Vector3)(rtDepart.rect.center + UnityEngine.Vector2.Scale(rtDepart.rect.size, sens * 0.5f)) : UnityEngine.Vector3.zero;
            UnityEngine.Vector2 origine = racine.InverseTransformPoint(depart.TransformPoint(bordLocal));
            UnityEngine.UI.Selectable meilleure = null;
            float meilleurScore = float.NegativeInfinity;
            for (int i = 0; i < candidats.Count; i++)
            {
                UnityEngine.UI.Selectable candidat = candidats[i];
                if (candidat == null || candidat == depuis || !UI2NavigationDeSecours.Vivante(candidat)) { continue; }
                if (candidat.navigation.mode == UnityEngine.UI.Navigation.Mode.None) { continue; }
                UnityEngine.RectTransform rtCandidat = candidat.transform as UnityEngine.RectTransform;
                UnityEngine.Vector3 centre = candidat.transform.TransformPoint(rtCandidat != null ? (UnityEngine.Vector3)rtCandidat.rect.center : UnityEngine.Vector3.zero);
                UnityEngine.Vector2 vers = (UnityEngine.Vector2)racine.InverseTransformPoint(centre) - origine;
                float avance = UnityEngine.Vector2.Dot(direction, vers);
                // Candidates at or behind that edge are ignored.
                if (avance <= 0f) { continue; }
                // A candidate 100 units straight ahead scores 100 / 10000 = 0.01; one 80 ahead and
                // 60 aside scores 80 / 10000 = 0.008, so at equal distance the aligned candidate
                // wins.
                float score = avance / UnityEngine.Mathf.Max(0.0001f, vers.sqrMagnitude);
                if (score > meilleurScore)
                {
                    meilleurScore = score;
                    meilleure = candidat;
                }
            }
            return meilleure;
        }

        private void OnEnable()
        {
            // Setting plan to null forces a full computation even when the size has not changed.
            aAppliquer = true;
            plan = null;
            Appliquer();
        }

        private void OnRectTransformDimensionsChange()
        {
            aAppliquer = true;
            // The layout runs at once only while the component is active and enabled; otherwise
            // the flag waits.
            if (isActiveAndEnabled) { Appliquer(); }
        }

        private float ReserveDuHautPosee(UnityEngine.RectTransform z)
        {
            float reserve = ReserveDuHaut(z);
            // The minimum is applied in zone units, before the conversion to concept units.
            return reserveHautMinimale >= 0f ? UnityEngine.Mathf.Max(reserve, reserveHautMinimale) : reserve;
        }

        private float ReserveDuBasPosee(UnityEngine.RectTransform z)
        {
            float reserve = ReserveDuBas(z);
            return reserveBasMinimale >= 0f ? UnityEngine.Mathf.Max(reserve, reserveBasMinimale) : reserve;
        }

        private void LateUpdate()
        {
            // While the rail scroll advances or a drag is held, the plan is discarded every frame
            // because it holds the scroll position.
            if (defilementDuRail.Avancer(UnityEngine.Time.unscaledDeltaTime) || defilementDuRail.EnGlisse)
            {
                aAppliquer = true;
                plan = null;
            }
            UnityEngine.RectTransform z = zone != null ? zone : transform as UnityEngine.RectTransform;
            // Chrome that moves without a size change is caught here, since both reserves are
            // measured again every frame.
            if (z != null && (UnityEngine.Mathf.Abs(ReserveDuHautPosee(z) - reserveHautCalculee) > 0.5f || UnityEngine.Mathf.Abs(ReserveDuBasPosee(z) - reserveBasCalculee) > 0.5f))
            {
                aAppliquer = true;
            }
            if (aAppliquer) { Appliquer(); }
            // The stitching waits until the state is at rest.
            if (aCoudre && t < 0.01f)
            {
                aCoudre = false;
                CoudreLeCasier();
            }
        }

        private bool SurLeRail(UnityEngine.EventSystems.PointerEventData e)
        {
            // Uses the press position, so a drag belongs to the rail only if it began over the
            // rail; a rail that does not scroll ignores input.
            return rail != null && plan != null && plan.railDefile && UnityEngine.RectTransformUtility.RectangleContainsScreenPoint(rail, e.pressPosition, e.pressEventCamera);
        }

        public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (SurLeRail(eventData)) { defilementDuRail.CommencerAGlisser(); }
        }

        public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Only drags that the rail accepted at their start are handled.
            if (!defilementDuRail.EnGlisse || rail == null) { return; }
            UnityEngine.Vector2 ici;
            UnityEngine.Vector2 avant;
            // The current point and the previous one (position minus delta) are both mapped into
            // rail space, so the moved distance is in rail units; if either mapping fails the
            // event is dropped.
            if (!UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(rail, eventData.position, eventData.pressEventCamera, out ici)
                || !UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(rail, eventData.position - eventData.delta, eventData.pressEventCamera, out avant))
            {
                return;
            }
            // Moving the pointer up gives a positive delta, which lifts the content.
            defilementDuRail.Glisser(ici.y - avant.y, UnityEngine.Time.unscaledDeltaTime);
            aAppliquer = true;
            plan = null;
        }

        public void OnEndDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Releases only a drag that is in progress.
            if (defilementDuRail.EnGlisse) { defilementDuRail.Lacher(); }
        }

        public void OnScroll(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (!SurLeRail(eventData)) { return; }
            float ligne = plan.compact ? 152f : 60f;
            // One step per wheel event whatever its magnitude. Turning up lowers the destination
            // by 60 on PC (152 in compact), bringing earlier entries back into view.
            defilementDuRail.Aimanter(defilementDuRail.Destination - UnityEngine.Mathf.Sign(eventData.scrollDelta.y) * ligne, true);
            aAppliquer = true;
        }

        /// <summary>
        /// Plain data holder for the layout. Every rectangle is in concept units centred on the
        /// zone; the fields ending in Casier are for t = 0, those ending in Vitrine are for t = 1,
        /// and the rail and panel boxes do not move with t.
        /// </summary>
        public sealed class Plan
        {
            public UnityEngine.Vector2 taille;
            public bool compact;
            public UnityEngine.Rect sceneCasier;
            public UnityEngine.Rect sceneVitrine;
            public UnityEngine.Vector2 pieceCasier;
            public UnityEngine.Vector2 pieceVitrine;
            public UnityEngine.Vector2 pieceVitrineTete;
            public UnityEngine.Rect rail;
            public UnityEngine.Rect contenuDuRail;
            public UnityEngine.Rect fenetreDuRail;
            /// <summary>
            /// True when the rail content is taller than its window; it gates the mask, the drag
            /// and wheel input, and the scroll bounds.
            /// </summary>
            public bool railDefile;
            /// <summary>
            /// Rest gap from UI2GrilleToutVoir.JourDeRepos at each end of the window, or 0 when the
            /// rail does not scroll.
            /// </summary>
            public float jourDuRail;
            public UnityEngine.Rect toucheQ;
            public UnityEngine.Rect toucheE;
            public UnityEngine.Rect plaqueCasier;
            public UnityEngine.Rect plaqueVitrine;
            public UnityEngine.Rect ajusterCasier;
            public UnityEngine.Rect ajusterVitrine;
            public UnityEngine.Rect panneau;
            public UnityEngine.Rect filtres;
            public UnityEngine.Rect recents;
            public UnityEngine.Rect grille;
            public UnityEngine.Rect grilleSansRecents;
            public UnityEngine.Rect fiche;
            public UnityEngine.Rect boutonUnique;
            public bool ficheDansLePanneau;
            public UnityEngine.Vector2 tailleCarte;
            public UnityEngine.Vector2 tailleRecente;
            public UnityEngine.Rect zone;
            public UnityEngine.Rect rejouer;
            public UnityEngine.Rect toutVoir;
            public bool rejouerAuDessusDeLaPlaque;
            public bool ligneSousLeNom;
            /// <summary>
            /// Room for the creature ceiling to rise above the showcase scene top, in concept
            /// units.
            /// </summary>
            public float plafondAuDessusDeLaScene;
            public float echellePieceCasier = 1f;
            public float echellePieceVitrine = 1f;
            public float echellePieceVitrineTete = 1f;
            public UnityEngine.Rect[] tuiles = new UnityEngine.Rect[0];
            public UnityEngine.Rect[] entrees = new UnityEngine.Rect[0];
            public UnityEngine.Vector2[] cibleDesTuiles = new UnityEngine.Vector2[0];
            /// <summary>
            /// Tile scale once the tile reaches the rail, between 0.2 and 1.
            /// </summary>
            public float echelleDesTuilesAuRail = 0.5f;
            public UnityEngine.Rect[] enTetesDeGroupe = new UnityEngine.Rect[0];
            public UnityEngine.Rect[] panneauxDuCasier = new UnityEngine.Rect[0];
            public int colonnes = 1;
            public int recentsMax = 1;

            /// <summary>Mélange deux plans : le casier et le rail viennent de `b`, la vitrine est interpolée de `a` à `b`.</summary>
            public static void Melanger(UI2MiseEnPageDeVitrine.Plan a, UI2MiseEnPageDeVitrine.Plan b, float f, UI2MiseEnPageDeVitrine.Plan dest)
            {
                // The fields copied from b share b's arrays rather than copies.
                dest.taille = b.taille;
                dest.compact = b.compact;
                dest.sceneCasier = b.sceneCasier;
                dest.pieceCasier = b.pieceCasier;
                dest.echellePieceCasier = b.echellePieceCasier;
                dest.tuiles = b.tuiles;
                dest.entrees = b.entrees;
                dest.cibleDesTuiles = b.cibleDesTuiles;
                dest.echelleDesTuilesAuRail = b.echelleDesTuilesAuRail;
                dest.rail = b.rail;
                dest.contenuDuRail = b.contenuDuRail;
                dest.fenetreDuRail = b.fenetreDuRail;
                dest.railDefile = b.railDefile;
                dest.jourDuRail = b.jourDuRail;
                dest.toucheQ = b.toucheQ;
                dest.toucheE = b.toucheE;
                dest.enTetesDeGroupe = b.enTetesDeGroupe;
                dest.panneauxDuCasier = b.panneauxDuCasier;
                dest.plaqueCasier = b.plaqueCasier;
                dest.ajusterCasier = b.ajusterCasier;
                dest.ficheDansLePanneau = b.ficheDansLePanneau;
                dest.tailleCarte = b.tailleCarte;
                dest.tailleRecente = b.tailleRecente;
                dest.zone = b.zone;
                dest.toutVoir = b.toutVoir;
                dest.colonnes = b.colonnes;
                dest.recentsMax = b.recentsMax;
                dest.rejouerAuDessusDeLaPlaque = b.rejouerAuDessusDeLaPlaque;
                dest.ligneSousLeNom = b.ligneSousLeNom;
                // Only the showcase-side fields are interpolated: the scene, the piece and its
                // scales, the plate, AJUSTER, the panel blocks, the fiche, the button, REJOUER and
                // the ceiling rise.
                dest.sceneVitrine = LerpRect(a.sceneVitrine, b.sceneVitrine, f);
                dest.pieceVitrine = UnityEngine.Vector2.Lerp(a.pieceVitrine, b.pieceVitrine, f);
                dest.echellePieceVitrine = UnityEngine.Mathf.Lerp(a.echellePieceVitrine, b.echellePieceVitrine, f);
                dest.pieceVitrineTete = UnityEngine.Vector2.Lerp(a.pieceVitrineTete, b.pieceVitrineTete, f);
                dest.echellePieceVitrineTete = UnityEngine.Mathf.Lerp(a.echellePieceVitrineTete, b.echellePieceVitrineTete, f);
                dest.plaqueVitrine = LerpRect(a.plaqueVitrine, b.plaqueVitrine, f);
                dest.ajusterVitrine = LerpRect(a.ajusterVitrine, b.ajusterVitrine, f);
                dest.panneau = LerpRect(a.panneau, b.panneau, f);
                dest.filtres = LerpRect(a.filtres, b.filtres, f);
                dest.recents = LerpRect(a.recents, b.recents, f);
                dest.grille = LerpRect(a.grille, b.grille, f);
                dest.grilleSansRecents = LerpRect(a.grilleSansRecents, b.grilleSansRecents, f);
                dest.fiche = LerpRect(a.fiche, b.fiche, f);
                dest.boutonUnique = LerpRect(a.boutonUnique, b.boutonUnique, f);
                dest.rejouer = LerpRect(a.rejouer, b.rejouer, f);
                dest.plafondAuDessusDeLaScene = UnityEngine.Mathf.Lerp(a.plafondAuDessusDeLaScene, b.plafondAuDessusDeLaScene, f);
            }

            private static UnityEngine.Rect LerpRect(UnityEngine.Rect a, UnityEngine.Rect b, float f)
            {
                // Same corner-by-corner interpolation as the outer Lerp.
                return UnityEngine.Rect.MinMaxRect(UnityEngine.Mathf.Lerp(a.xMin, b.xMin, f), UnityEngine.Mathf.Lerp(a.yMin, b.yMin, f), UnityEngine.Mathf.Lerp(a.xMax, b.xMax, f), UnityEngine.Mathf.Lerp(a.yMax, b.yMax, f));
            }

            /// <summary>Les boîtes du casier : ses tuiles, puis la plaque et AJUSTER.</summary>
            public System.Collections.Generic.IEnumerable<UnityEngine.Rect> BoitesDuCasier()
            {
                // Yields every tile box, then the plate and AJUSTER boxes, even when those have
                // zero width as in Carte.
                foreach (UnityEngine.Rect tuile in tuiles)
                {
                    yield return tuile;
                }
                yield return plaqueCasier;
                yield return ajusterCasier;
            }
        }

        /// <summary>
        /// Chooses which locker Calculer builds and whether a wide-scene plan exists.
        /// </summary>
        public enum Disposition
        {
            Collection = 0,
            Carte = 1,
        }

        /// <summary>
        /// Direction in which TenirLaCibleAuDoigt grows a touch area.
        /// </summary>
        private enum Etendue
        {
            Symetrique = 0,
            VersLeBas = 1,
            VersLaGauche = 2,
            VersLeHautEtLaGauche = 3,
        }
    }
}
