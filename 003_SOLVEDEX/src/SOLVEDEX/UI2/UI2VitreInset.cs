/*
 * Gives a UI node a glass effect in one of two ways: it swaps the host Image's material for a
 * glass material, or it builds a child Image inset by measured borders, optionally clipped by a
 * mask child. Borders come from child UI2CadreOuvert frames, a forced inset, or the host's sliced
 * sprite border. Every enabled instance joins the static registry Actifs. The static
 * Accorder(bool) checks the composition roots and then calls AccorderMoi on each instance, which
 * either builds the glass (Poser) or undoes it (Retirer). Poser records a refusal code in refus
 * whenever a guard stops it. Per-instance doses come from serialized fields or
 * environment-variable probes that name a path suffix; they are written into a cloned material,
 * along with a texture window that maps the host sheet behind the inset onto the glass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// W1 — Le verre affirmé : un Image ouvert par son inset mesuré derrière l'ornement déjà authoré.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2VitreInset : MonoBehaviour
    {
        /// <summary>
        /// Default name of the created glass GameObject; NomRuntime and Poser fall back to it when
        /// given an empty name.
        /// </summary>
        public const string NomDeLaVitre = "VitreInset";
        /// <summary>
        /// Name of the mask GameObject that PoserLeMasqueInterieur creates when the frames agree on
        /// a single silhouette sprite.
        /// </summary>
        public const string NomDuMasqueInterieur = "MasqueInterieurVerre";
        /// <summary>
        /// Prefix used in log lines and as the header of EtatAuDeclic.
        /// </summary>
        public const string Tag = "UI2_VITRE_INSET";
        public const string NomDeLaPlaqueDeLaNavHaute = "PlaqueVerreBandeau";
        /// <summary>
        /// Fond and Voile are the only two node names that EstUnMasquePlein accepts.
        /// </summary>
        public const string NomDuFond = "Fond";
        public const string NomDuVoile = "Voile";

        /// <summary>
        /// Source attendue pour la classe du nœud : un masque plein lit le monde, les autres la composition précédente.
        /// L'attribution est nominative.
        /// </summary>
        public static UI2SourceVerre SourceAttendueDeLaClasse(string nomDuNoeud)
        {
            // Example: "Fond" yields Monde, while a node named "Panneau" yields
            // CompositionPrecedente.
            return EstUnMasquePlein(nomDuNoeud) ? UI2SourceVerre.Monde : UI2SourceVerre.CompositionPrecedente;
        }

        public static bool EstUnMasquePlein(string nomDuNoeud)
        {
            // Exact ordinal comparison, so casing must match; null matches neither name and yields
            // false.
            return nomDuNoeud == NomDuFond || nomDuNoeud == NomDuVoile;
        }

        /// <summary>
        /// Shared glass material. Poser refuses without it, and MateriauDuPorteur clones it only
        /// when a local dose, window or corner radius is active.
        /// </summary>
        [SerializeField] private Material materiauVitre;
        /// <summary>
        /// The -1 sentinel means "use the global profile". The normalisers map any negative, NaN or
        /// infinite input to -1 and clamp the rest into the range named in the tooltip.
        /// </summary>
        [SerializeField] [UnityEngine.Tooltip("-1 = profil global ; valeur active absolue entre 0 et 1")]
        private float gainDeComposition = -1f;
        [SerializeField] [UnityEngine.Tooltip("-1 = profil global ; valeur active entre 0,35 et 1")]
        private float satDeComposition = -1f;
        [SerializeField] [UnityEngine.Tooltip("-1 = profil global ; valeur active absolue entre 0 et 1")]
        private float opaciteDeComposition = -1f;
        [SerializeField] [UnityEngine.Tooltip("-1 = profil global ; valeur active entre 0 et 0,3")]
        private float lumiereDeComposition = -1f;
        [SerializeField] [UnityEngine.Tooltip("-1 = profil global ; valeur active entre 0 et 0,2")]
        private float relevementDeComposition = -1f;
        [SerializeField] [UnityEngine.Tooltip("-1 = profil global ; 1 = la plaque porte l'habit authore")]
        private float habitDeComposition = -1f;
        /// <summary>
        /// Cache of every UI2CadreOuvert on this object and its descendants, including inactive
        /// ones. It is reused by all the frame queries below.
        /// </summary>
        private readonly List<UI2CadreOuvert> cadresMemo = new List<UI2CadreOuvert>();
        /// <summary>
        /// Cache key: the UI2CadreOuvert.Revision value and the hierarchy count at the last
        /// refresh. A value of -1 forces the next Cadres call to refetch.
        /// </summary>
        private int revisionCadres = -1;
        private int compteDeHierarchie = -1;

        /// <summary>
        /// Refetches the frame list only when the global frame revision or this transform's
        /// hierarchy count differs from the cached key. Example: adding a child raises
        /// hierarchyCount, so the next call rebuilds cadresMemo.
        /// </summary>
        private List<UI2CadreOuvert> Cadres()
        {
            int compte = transform.hierarchyCount;
            if (revisionCadres != UI2CadreOuvert.Revision || compteDeHierarchie != compte)
            {
                // This GetComponentsInChildren overload clears and refills the given list, so no
                // new list is allocated on refresh.
                GetComponentsInChildren(true, cadresMemo);
                revisionCadres = UI2CadreOuvert.Revision;
                compteDeHierarchie = compte;
            }
            return cadresMemo;
        }

        /// <summary>
        /// A child added or removed invalidates both cache keys, even when the count might end up
        /// equal after a swap.
        /// </summary>
        private void OnTransformChildrenChanged()
        {
            revisionCadres = -1;
            compteDeHierarchie = -1;
        }

        /// <summary>
        /// Reparenting may move this node under another screen, so the owning menu is resolved
        /// again immediately, alongside the cache reset.
        /// </summary>
        private void OnTransformParentChanged()
        {
            revisionCadres = -1;
            compteDeHierarchie = -1;
            ecranProprietaire = ResoudreLEcranProprietaire();
        }

        /// <summary>
        /// Lazily resolved. Unity's null check also treats a destroyed menu as missing, so a
        /// destroyed owner gets resolved again here.
        /// </summary>
        private UI2MenuBase EcranProprietaire
        {
            get
            {
                if (ecranProprietaire == null) ecranProprietaire = ResoudreLEcranProprietaire();
                return ecranProprietaire;
            }
        }

        /// <summary>
        /// Takes the nearest UI2MenuBase up the parent chain, inactive ones included. When there is
        /// none, it falls back to the origin screen that UI2CoucheModale reports for this
        /// transform.
        /// </summary>
        private UI2MenuBase ResoudreLEcranProprietaire()
        {
            UI2MenuBase ecran = GetComponentInParent<UI2MenuBase>(true);
            return ecran != null ? ecran : UI2CoucheModale.EcranDOrigineDe(transform);
        }

        /// <summary>
        /// True only for a Fond/Voile host in material-replace mode whose VOILE_DEPOLI setting
        /// (default 0) is at least 0.5. Only this case escapes Poser's full-canvas guard.
        /// </summary>
        private bool EstUnScrimDepoli()
        {
            return HoteEstUnMasquePlein() && remplacerMateriauHote && UI2Verre.Reglage(LevierVoileDepoli, 0f) >= 0.5f;
        }

        /// <summary>
        /// Name given to the created glass child; the NomRuntime setter never stores an empty
        /// value.
        /// </summary>
        [SerializeField] private string nomRuntime = NomDeLaVitre;
        /// <summary>
        /// When true, the host Image's own material is replaced and no child glass is created.
        /// Poser then returns before any inset check.
        /// </summary>
        [SerializeField] private bool remplacerMateriauHote;
        /// <summary>
        /// When true, the host Image is disabled while the glass is posed. Its previous enabled
        /// state is kept and restored by Retirer.
        /// </summary>
        [SerializeField] private bool masquerImageHoteSousVerre;
        [SerializeField] private bool teinterAvecHoteDansSondeDuos;
        [SerializeField] [Range(-1, 2)] private int etageDeCompositionSurcharge = -1;
        /// <summary>
        /// Only values above zero apply, and only when no frame governs the inset. They give the
        /// same inset on all four sides.
        /// </summary>
        [SerializeField] private float insetForce = -1f;
        /// <summary>
        /// A value of zero or more wins over any derived radius in RayonCoinResolu and is written
        /// to the clone's corner-radius property.
        /// </summary>
        [SerializeField] [UnityEngine.Tooltip("-1 = derive du cadre hote ; >= 0 = rayon impose, en px @1080p")]
        private float rayonCoinForcePx = -1f;
        /// <summary>
        /// Alpha of the glass tint and of the habit colour, clamped to 0..1 where it is used.
        /// </summary>
        [SerializeField] private float opacite = 0.72f;
        /// <summary>
        /// Only CompositionPrecedente hosts take part in composition roots, modal eviction and
        /// structural refusals.
        /// </summary>
        [SerializeField] private UI2SourceVerre coucheSource;
        /// <summary>
        /// Optional composition root. TryGetRacinesDeComposition requires it to contain this
        /// transform and uses the host's own RectTransform when it is unset.
        /// </summary>
        [SerializeField] private UnityEngine.RectTransform racineDeComposition;

        private Image hote;
        /// <summary>
        /// Host material captured before the swap, so that Retirer can restore it.
        /// </summary>
        private Material materiauDAuthoring;
        private Material materiauVitreLocal;
        /// <summary>
        /// The material the current clone was made from. A mismatch with materiauVitre makes
        /// MateriauDuPorteur rebuild the clone.
        /// </summary>
        private Material materiauSourceDuClone;
        /// <summary>
        /// True while the host carries the glass material. OnEnable checks it so the glass material
        /// is never captured as the authoring material.
        /// </summary>
        private bool materiauHotePose;
        private bool imageHoteMasquee;
        /// <summary>
        /// The host's enabled state before it was hidden; Retirer restores exactly this value.
        /// </summary>
        private bool imageHoteEtaitActive;
        private Image vitre;
        private GameObject masqueInterieurGo;
        /// <summary>
        /// Set when frames disagree on the mask silhouette; AppendHabit reports it.
        /// </summary>
        private bool silhouetteRefuseeCarAmbigue;
        private UI2MenuBase ecranProprietaire;
        /// <summary>
        /// True once a glass is in place. Retirer clears it, and Poser and the dose setters check
        /// it.
        /// </summary>
        private bool posee;
        /// <summary>
        /// Current refusal code, or null. Counted by NombreDeRefuses and listed by EtatAuDeclic.
        /// Poser also compares against it so that each refusal is logged once per change.
        /// </summary>
        private string refus;
        /// <summary>
        /// First reason noted during the last EmpriseDeriveeDesCadres pass, which resets it at the
        /// start.
        /// </summary>
        private string motifDuRefusDEmprise;
        /// <summary>
        /// Registry of enabled instances. OnEnable adds and OnDisable removes, and every static
        /// pass iterates it.
        /// </summary>
        private static readonly List<UI2VitreInset> Actifs = new List<UI2VitreInset>();
        /// <summary>
        /// Scratch list that TryGetRacinesDeComposition returns on success. Its contents are
        /// overwritten by the next call, so callers must read it before calling again.
        /// </summary>
        private static readonly List<UnityEngine.RectTransform> racinesTampon = new List<UnityEngine.RectTransform>();
        /// <summary>
        /// Shared four-corner buffer for GetWorldCorners calls, reused to avoid allocating each
        /// time.
        /// </summary>
        private static readonly Vector3[] coinsTampon = new Vector3[4];
        private static string dernierJournal = string.Empty;
        /// <summary>
        /// Memo for the environment probe root, reused while the path is unchanged and the root
        /// still contains an active host.
        /// </summary>
        private static UnityEngine.RectTransform racineDeSondeMemorisee;
        private static string cheminDeSondeMemorise = string.Empty;
        /// <summary>
        /// Last structural refusal that was logged; an empty string stands for no refusal.
        /// </summary>
        private static string refusDeCompositionJournalise = string.Empty;
        /// <summary>
        /// Texture scale (1,1) with offset (0,0), i.e. the whole texture. A habitFenetre that
        /// differs from it makes MateriauDuPorteur require a clone.
        /// </summary>
        public static readonly Vector4 FenetreNeutre = new Vector4(1f, 1f, 0f, 0f);

        /// <summary>
        /// Refusal codes stored in refus or habitRefus and written into logs. Poser compares
        /// against inline literals equal to some of these codes.
        /// </summary>
        public const string RefusInsetTropGrand = "inset-superieur-a-la-demi-cote";
        public const string RefusSilhouettesEnConflit = "silhouettes-de-masque-en-conflit";
        public const string RefusPorteurPleinEcran = "porteur-plein-ecran-nest-pas-un-ornement";
        public const string LevierVoileDepoli = "VOILE_DEPOLI";
        public const string RefusHabitRegionDegeneree = "habit-region-source-degeneree";
        public const string RefusHabitSpriteAtlase = "habit-planche-atlasee";
        public const string RefusHabitJumelleDeResolutionDifferente = "habit-jumelle-ppu-different";
        public const string RefusHabitTypeNonSupporte = "habit-type-d-image-non-supporte";
        public const string RefusHabitHoteAbsent = "habit-hote-absent";
        public const string RefusHabitFenetreNonUnitaire = "habit-fenetre-non-unitaire";
        public const string RefusHabitAspectPreserve = "habit-hote-preserve-aspect";
        public const string RefusHabitCentreNonRempli = "habit-hote-centre-non-rempli";
        public const string RefusHabitJumelleGardeSaMatiere = "habit-jumelle-garde-sa-matiere";
        public const string NomMainTex = "_MainTex";
        /// <summary>
        /// Tolerance used both for the sprite's outer UVs and for comparing texel rect edges in
        /// PlanchePleine.
        /// </summary>
        public const float UvTolerance = 0.0005f;
        /// <summary>
        /// Smallest width or height, in texels, that the sampled habit region may have before it is
        /// refused as degenerate.
        /// </summary>
        public const float HabitTexelsMinimum = 2f;
        public const string RefusCompositionTag = "UI2_VERRE_COMPOSITION_REFUSEE";
        public const string RefusRacineNonHebergeable = "racine-derivee-non-hebergeable";
        public const string RefusRecouvrementSecondEtage = "recouvrement-exige-un-second-etage";
        public const string RefusPlancheSansBordure = "planche-sans-bordure-rien-a-deriver";
        private const string RefusPlaqueMasquee = "plaque-hote-masquee-sans-evidement-mesure";
        private const string RefusJumelleSansPlanche = "jumelle-declaree-sans-planche-mesurable";

        /// <summary>
        /// Sprite created by this component for the habit, and therefore owned by it; LibererLHabit
        /// destroys it. It stays null when the glass shows a sprite it does not own.
        /// </summary>
        private Sprite habitDecoupe;
        /// <summary>
        /// Current habit refusal code. A repeated identical reason is not logged again.
        /// </summary>
        private string habitRefus;
        /// <summary>
        /// Largest amount by which a sliced border band extends past the glass inset, in rect
        /// units, never below zero.
        /// </summary>
        private float habitBandeResiduelle;
        /// <summary>
        /// AppliquerLHabit compares these memo fields to decide whether to recompute. The NaN
        /// starting values differ from any finite measurement, so the first pass after a reset
        /// always recomputes.
        /// </summary>
        private bool habitArmeMemo;
        private Sprite habitSourceMemo;
        private Image.Type habitTypeMemo;
        private bool habitAspectMemo;
        private float habitInsetMemo = float.NaN;
        private float habitPpuEffectifMemo = float.NaN;
        private Vector2 habitTailleMemo = new Vector2(float.NaN, float.NaN);
        private bool habitCentreMemo = true;
        /// <summary>
        /// Habit window: xy is the texture scale and zw the texture offset, written to _MainTex on
        /// the cloned material.
        /// </summary>
        private Vector4 habitFenetre = FenetreNeutre;

        /// <summary>Sonde de teinte duo ; absente, on garde la teinte unie existante.</summary>
        public const string SondeDuosTeinteeEnvironnement = "SOLVEDEX_UI2_W1_DUOS_TEINTE";
        /// <summary>
        /// Probe that names a composition root path when no registered host is composed;
        /// TryGetRacineDeComposition reads it.
        /// </summary>
        public const string SondeCompositionEnvironnement = "SOLVEDEX_UI2_VERRE_SOURCE_ETAGE";
        /// <summary>
        /// Matrix setting key. A value below 0.5 turns off the composition-root probe above.
        /// </summary>
        public const string SondeCompositionSuffixeDeMatrice = "SOURCEETAGE";
        /// <summary>
        /// Cache of environment variable values by name, compared ordinally. A missing variable is
        /// cached as null too, so each variable is read only once.
        /// </summary>
        private static readonly Dictionary<string, string> SitesDeSonde =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Each dose has a site variable, holding "path-suffix[=dose]" entries, and a matrix key
        /// that is read when a site matches without a dose.
        /// </summary>
        public const string SondeGainSiteEnvironnement = "SOLVEDEX_UI2_VERRE_GAIN_LOCAL_SITE";
        public const string SondeGainSuffixeMatrice = "GAINLOCAL";
        public const string SondeSatSiteEnvironnement = "SOLVEDEX_UI2_VERRE_SAT_LOCAL_SITE";
        public const string SondeSatSuffixeMatrice = "SATLOCAL";
        public const string SondeOpaciteSiteEnvironnement = "SOLVEDEX_UI2_VERRE_OPACITE_LOCAL_SITE";
        public const string SondeOpaciteSuffixeMatrice = "OPACITELOCAL";
        /// <summary>
        /// For every dose, Neutre (-1) defers to the global profile; Minimum and Maximum bound an
        /// active value.
        /// </summary>
        public const float GainCompositionNeutre = -1f;
        public const float GainCompositionMaximum = 1f;
        public const float SaturationCompositionNeutre = -1f;
        public const float SaturationCompositionMinimum = 0.35f;
        public const float SaturationCompositionMaximum = 1f;
        public const float OpaciteCompositionNeutre = -1f;
        public const float OpaciteCompositionMinimum = 0f;
        public const float OpaciteCompositionMaximum = 1f;
        public const string SondeLumiereSiteEnvironnement = "SOLVEDEX_UI2_VERRE_LUMIERE_LOCAL_SITE";
        public const string SondeLumiereSuffixeMatrice = "LUMIERELOCAL";
        public const string SondeRelevementSiteEnvironnement = "SOLVEDEX_UI2_VERRE_RELEVEMENT_LOCAL_SITE";
        public const string SondeRelevementSuffixeMatrice = "RELEVEMENTLOCAL";
        public const string SondeHabitSiteEnvironnement = "SOLVEDEX_UI2_VERRE_HABIT_LOCAL_SITE";
        public const string SondeHabitSuffixeMatrice = "HABITLOCAL";
        public const float LumiereCompositionNeutre = -1f;
        public const float LumiereCompositionMinimum = 0f;
        public const float LumiereCompositionMaximum = 0.3f;
        public const float RelevementCompositionNeutre = -1f;
        public const float RelevementCompositionMinimum = 0f;
        public const float RelevementCompositionMaximum = 0.2f;
        public const float HabitCompositionNeutre = -1f;
        public const float HabitCompositionMinimum = 0f;
        public const float HabitCompositionMaximum = 1f;

        /// <summary>
        /// Number of registered instances, posed or not.
        /// </summary>
        public static int NombreDeSites { get { return Actifs.Count; } }

        /// <summary>
        /// Counts registered instances that currently have a glass posed.
        /// </summary>
        public static int NombreDePosees
        {
            get
            {
                int n = 0;
                for (int i = 0; i < Actifs.Count; i++)
                {
                    if (Actifs[i] != null && Actifs[i].posee) n++;
                }
                return n;
            }
        }

        /// <summary>
        /// Counts instances with a current refusal. Retirer clears refus, so instances removed
        /// since then are not counted.
        /// </summary>
        public static int NombreDeRefuses
        {
            get
            {
                int n = 0;
                for (int i = 0; i < Actifs.Count; i++)
                {
                    if (Actifs[i] != null && Actifs[i].refus != null) n++;
                }
                return n;
            }
        }

        /// <summary>
        /// Null when nothing refused the glass.
        /// </summary>
        public string RaisonDuRefus { get { return refus; } }
        public string RaisonDuRefusDHabit { get { return habitRefus; } }
        public Vector4 FenetreDHabit { get { return habitFenetre; } }
        public float HabitBandeResiduelle { get { return habitBandeResiduelle; } }

        public Material MateriauVitre
        {
            get { return materiauVitre; }
            set
            {
                // Assigning the same reference changes nothing. Otherwise the old clone is
                // destroyed, and a posed glass gets a clone of the new material.
                if (ReferenceEquals(materiauVitre, value)) return;
                materiauVitre = value;
                DetruireMateriauVitreLocal();
                if (posee) AccorderMateriauDuPorteur();
            }
        }

        public int EtageDeCompositionSurcharge
        {
            get { return etageDeCompositionSurcharge; }
            // Any negative value becomes -1 and the rest is clamped to 1..2. Example: 0 becomes 1
            // and 5 becomes 2.
            set { etageDeCompositionSurcharge = value < 0 ? -1 : UnityEngine.Mathf.Clamp(value, 1, 2); }
        }
        public float InsetForce { get { return insetForce; } set { insetForce = value; } }
        public float RayonCoinForcePx { get { return rayonCoinForcePx; } set { rayonCoinForcePx = value; } }
        public float Opacite { get { return opacite; } set { opacite = value; } }
        /// <summary>-1 = profil global; valeur active absolue entre 0 et 1.</summary>
        public float GainDeComposition
        {
            // Reads are normalised too, so a field left out of range in serialized data still
            // reports -1 or a bounded value.
            get { return NormaliserGainDeComposition(gainDeComposition); }
            set
            {
                gainDeComposition = NormaliserGainDeComposition(value);
                // The material is reapplied at once when the glass is posed; otherwise the value
                // waits for the next Poser.
                if (posee) AccorderMateriauDuPorteur();
            }
        }
        /// <summary>-1 = profil global; valeur active entre 0,35 et 1.</summary>
        public float SatDeComposition
        {
            get { return NormaliserSatDeComposition(satDeComposition); }
            set
            {
                satDeComposition = NormaliserSatDeComposition(value);
                if (posee) AccorderMateriauDuPorteur();
            }
        }
        /// <summary>Porteur vivant du dosage direct du voile.</summary>
        public float OpaciteDeComposition
        {
            get { return NormaliserOpaciteDeComposition(opaciteDeComposition); }
            set
            {
                opaciteDeComposition = NormaliserOpaciteDeComposition(value);
                if (posee) AccorderMateriauDuPorteur();
            }
        }
        /// <summary>-1 = profil global; valeur active entre 0 et 0,3.</summary>
        public float LumiereDeComposition
        {
            get { return NormaliserLumiereDeComposition(lumiereDeComposition); }
            set
            {
                lumiereDeComposition = NormaliserLumiereDeComposition(value);
                if (posee) AccorderMateriauDuPorteur();
            }
        }
        /// <summary>-1 = profil global; valeur active entre 0 et 0,2.</summary>
        public float RelevementDeComposition
        {
            get { return NormaliserRelevementDeComposition(relevementDeComposition); }
            set
            {
                relevementDeComposition = NormaliserRelevementDeComposition(value);
                if (posee) AccorderMateriauDuPorteur();
            }
        }
        /// <summary>-1 = profil global ; 1 porte la plaque intacte.</summary>
        public float HabitDeComposition
        {
            get { return NormaliserHabitDeComposition(habitDeComposition); }
            set
            {
                habitDeComposition = NormaliserHabitDeComposition(value);
                if (posee) AccorderMateriauDuPorteur();
            }
        }
        public bool RemplacerMateriauHote { get { return remplacerMateriauHote; } set { remplacerMateriauHote = value; } }
        public bool MasquerImageHoteSousVerre { get { return masquerImageHoteSousVerre; } set { masquerImageHoteSousVerre = value; } }
        /// <summary>
        /// An empty or null name falls back to NomDeLaVitre.
        /// </summary>
        public string NomRuntime { get { return nomRuntime; } set { nomRuntime = string.IsNullOrEmpty(value) ? NomDeLaVitre : value; } }
        public bool TeinterAvecHoteDansSondeDuos
        {
            get { return teinterAvecHoteDansSondeDuos; }
            set { teinterAvecHoteDansSondeDuos = value; }
        }
        public UI2SourceVerre CoucheSource { get { return coucheSource; } set { coucheSource = value; } }
        public RectTransform RacineDeComposition { get { return racineDeComposition; } set { racineDeComposition = value; } }
        public Image VitreInstanciee { get { return vitre; } }

        /// <summary>
        /// Classe du porteur, résolue une fois par activation, pour ne pas refaire le filtre de nom à chaque appel.
        /// </summary>
        private bool classeNomResolue;
        private bool masquePleinMemo;
        /// <summary>
        /// Memoised check of the host name against Fond/Voile. OnEnable clears the memo, so a
        /// rename takes effect only after re-enabling.
        /// </summary>
        private bool HoteEstUnMasquePlein()
        {
            if (!classeNomResolue)
            {
                masquePleinMemo = EstUnMasquePlein(name);
                classeNomResolue = true;
            }
            return masquePleinMemo;
        }

        /// <summary>
        /// Only gain, saturation and opacity are normalised here; light, lift and habit are
        /// normalised whenever they are read.
        /// </summary>
        private void OnEnable()
        {
            classeNomResolue = false;
            gainDeComposition = NormaliserGainDeComposition(gainDeComposition);
            satDeComposition = NormaliserSatDeComposition(satDeComposition);
            opaciteDeComposition = NormaliserOpaciteDeComposition(opaciteDeComposition);
            TryGetComponent(out hote);
            // The authoring material is captured only while the glass material is not on the host,
            // so re-enabling never stores the glass material as the material to restore.
            if (hote != null && !materiauHotePose) materiauDAuthoring = hote.material;
            ecranProprietaire = ResoudreLEcranProprietaire();
            // The Contains check keeps the registry free of duplicates when enable runs again.
            if (!Actifs.Contains(this)) Actifs.Add(this);
        }

        /// <summary>
        /// Undoes all changes before deregistering, so later static passes never see a half-removed
        /// instance.
        /// </summary>
        private void OnDisable()
        {
            Retirer();
            Actifs.Remove(this);
        }

        /// <summary>Cause structurelle pour laquelle les composés ne sont pas armés. Null = armement licite.</summary>
        public static string RefusDeComposition { get; private set; }

        /// <summary>
        /// When activating, it asks for the composition roots. "aucune-source-composee" (no
        /// composed host) is not treated as a refusal, and deactivating clears any refusal. On
        /// success the reason is an empty string, which CompositionRefusee treats like null. It
        /// then applies the decision to every registered instance.
        /// </summary>
        public static void Accorder(bool actif)
        {
            string raison = null;
            if (actif && !TryGetRacinesDeComposition(out List<RectTransform> racinesGaranties, out raison) && raison == "aucune-source-composee")
                raison = null;
            RefusDeComposition = raison;
            // Null and empty compare equal here, so success and "no composed host" both mean "no
            // refusal", and a warning is logged only when the reason changes to a new non-empty
            // value.
            if (refusDeCompositionJournalise != (raison ?? string.Empty))
            {
                refusDeCompositionJournalise = raison ?? string.Empty;
                if (!string.IsNullOrEmpty(raison))
                    Debug.LogWarning("[BBBUI2] UI2_VERRE_ECHEC " + RefusCompositionTag + " detail=" + raison + " " + RecensementDesComposes() + " consequence=porteurs-composes-non-armes-etat-A");
            }
            for (int i = 0; i < Actifs.Count; i++)
            {
                if (Actifs[i] != null) Actifs[i].AccorderMoi(actif);
            }
        }

        /// <summary>
        /// Builds a summary for the refusal log: total registered, number of active composed hosts,
        /// and the paths of the first four. Example: with six composed hosts it lists four paths
        /// followed by ",…".
        /// </summary>
        private static string RecensementDesComposes()
        {
            int n = 0;
            System.Text.StringBuilder sites = new System.Text.StringBuilder();
            for (int i = 0; i < Actifs.Count; i++)
            {
                UI2VitreInset v = Actifs[i];
                if (v == null || !v.isActiveAndEnabled || v.coucheSource != UI2SourceVerre.CompositionPrecedente) continue;
                n++;
                if (n <= 4)
                {
                    if (sites.Length > 0) sites.Append(',');
                    sites.Append(Chemin(v.transform));
                }
            }
            return "recenses=" + Actifs.Count + " composes=" + n + " sites=[" + sites + (n > 4 ? ",…" : string.Empty) + "]";
        }

        /// <summary>
        /// Refus applicable aux seuls porteurs composés : refus de composition courant ou éviction par une modale.
        /// </summary>
        private bool CompositionRefusee
        {
            get { return coucheSource == UI2SourceVerre.CompositionPrecedente
                && (!string.IsNullOrEmpty(RefusDeComposition) || EvinceParUneModale(this)); }
        }

        /// <summary>
        /// A refused composed host is removed even if it was posed. Otherwise Poser runs and
        /// returns early when already posed, so the material refresh that follows also carries dose
        /// changes to an existing glass.
        /// </summary>
        private void AccorderMoi(bool actif)
        {
            if (actif && CompositionRefusee)
            {
                Retirer();
                return;
            }
            if (actif)
            {
                Poser();
                // This call also pushes the habit window computed during Poser into the material,
                // since Poser sets the material before calling AppliquerLHabit.
                if (posee) AccorderMateriauDuPorteur();
                // Hides the host again on repeated activation passes, because Poser returns early
                // and skips its own hiding when already posed.
                if (posee && masquerImageHoteSousVerre && hote != null) hote.enabled = false;
            }
            else
            {
                Retirer();
            }
        }

        /// <summary>
        /// Vrai uniquement si le Rect monde du porteur couvre le canevas logique entier.
        /// Les cotes du canevas sont relues vivantes pour suivre le CanvasScaler sans coder 1920x1080.
        /// </summary>
        private bool CouvreToutLeCanevas(out Vector2 cote, out Vector2 canevas)
        {
            cote = Vector2.zero;
            canevas = Vector2.zero;
            if (!(transform is RectTransform racine)) return false;
            // Prefers the host Image's canvas and otherwise looks up the nearest parent Canvas.
            Canvas canevasParent = hote != null && hote.canvas != null ? hote.canvas : GetComponentInParent<Canvas>();
            RectTransform canevasRect = canevasParent != null ? canevasParent.transform as RectTransform : null;
            if (canevasRect == null) return false;
            canevas = canevasRect.rect.size;
            if (canevas.x <= 1f || canevas.y <= 1f) return false;
            Vector3[] coins = coinsTampon;
            racine.GetWorldCorners(coins);
            Vector2 min = canevasRect.InverseTransformPoint(coins[0]);
            Vector2 max = min;
            for (int i = 1; i < 4; i++)
            {
                Vector2 local = canevasRect.InverseTransformPoint(coins[i]);
                min = Vector2.Min(min, local);
                max = Vector2.Max(max, local);
            }
            cote = max - min;
            Rect bornes = canevasRect.rect;
            const float tolerance = 0.5f;
            return min.x <= bornes.xMin + tolerance && max.x >= bornes.xMax - tolerance
                && min.y <= bornes.yMin + tolerance && max.y >= bornes.yMax - tolerance;
        }

        /// <summary>
        /// Runs the guards in order: material present, not full-canvas (unless it is the frosted
        /// veil), a single silhouette, then either the host material swap or, in child mode, insets
        /// that fit the box. Each refusal stores a code and is logged only when the code changes.
        /// In child mode it builds a stretched glass child under the mask or the host.
        /// </summary>
        private void Poser()
        {
            if (posee) return;
            if (materiauVitre == null)
            {
                Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC " + Tag + " site=" + Chemin(transform) + " detail=materiau-vitre-non-serialise consequence=aucune-vitre");
                return;
            }
            // Première garde : un porteur dont l'emprise est le canevas n'a pas d'inset à mesurer,
            // donc pas de verre à ouvrir. Seul le Voile dépoli, lui aussi borné par le canevas, en est exclu.
            if (CouvreToutLeCanevas(out Vector2 coteDuPorteur, out Vector2 canevasDuPorteur)
                && !EstUnScrimDepoli())
            {
                // Same text as RefusPorteurPleinEcran.
                const string motifOrnement = "porteur-plein-ecran-nest-pas-un-ornement";
                if (refus != motifOrnement)
                {
                    // A full-mask host in material mode that is not in frosted mode is logged as
                    // info; any other full-canvas host is logged as a warning.
                    bool voile = HoteEstUnMasquePlein() && remplacerMateriauHote;
                    string detail = "[BBBUI2] UI2_VERRE_REGLAGES " + Tag
                        + " site=" + Chemin(transform)
                        + " detail=" + motifOrnement
                        + " cote=" + coteDuPorteur.x.ToString("F0") + "x" + coteDuPorteur.y.ToString("F0")
                        + " canevas=" + canevasDuPorteur.x.ToString("F0") + "x" + canevasDuPorteur.y.ToString("F0")
                        + " consequence=aucun-verre-l-effet-reste-dans-les-ornements";
                    // Pas une erreur pour le voile : l'effet ne se fait pas, et c'est un cas licite.
                    if (voile) Debug.Log(detail + " classe=voile etat=decide levier=" + LevierVoileDepoli);
                    else Debug.LogWarning(detail + " classe=ornement etat=authoring-a-corriger");
                }
                refus = motifOrnement;
                return;
            }
            // Deuxième garde : des silhouettes de masque en désaccord ne laissent pas de masque choisissable ;
            // refuser laisse la plaque authorée intacte.
            if (!TrySilhouetteUnique(out Sprite silhouette))
            {
                silhouetteRefuseeCarAmbigue = true;
                if (refus != "silhouettes-de-masque-en-conflit")
                    Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC " + Tag + " site=" + Chemin(transform) + " detail=silhouettes-de-masque-en-conflit consequence=aucun-verre-la-plaque-authoree-reste-intacte");
                refus = "silhouettes-de-masque-en-conflit";
                return;
            }
            if (remplacerMateriauHote)
            {
                // Returns without setting refus, so the host is not counted as refused and is
                // tried again on the next pass.
                if (hote == null)
                {
                    Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC " + Tag + " site=" + Chemin(transform) + " detail=mode-materiau-sans-image consequence=aucun-verre");
                    return;
                }
                // Captures the current host material just before the swap, so Retirer restores
                // what was there at this moment.
                materiauDAuthoring = hote.material;
                if (masquerImageHoteSousVerre)
                {
                    imageHoteEtaitActive = hote.enabled;
                    hote.enabled = false;
                    imageHoteMasquee = true;
                }
                // This is the shared glass material, or a clone when a local dose, window or
                // radius is active.
                hote.material = MateriauDuPorteur();
                materiauHotePose = true;
                refus = null;
                posee = true;
                return;
            }
            if (!(transform is RectTransform surface))
            {
                Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC " + Tag + " site=" + Chemin(transform) + " detail=hote-sans-recttransform consequence=aucune-vitre");
                return;
            }
            // Inset order is x=left, y=bottom, z=right, w=top, matching sprite border order and
            // the offsetMin/offsetMax writes below. The largest side is used only in the log.
            Vector4 inset = InsetsMesures();
            float grand = Mathf.Max(Mathf.Max(inset.x, inset.y), Mathf.Max(inset.z, inset.w));
            float largeur = surface.rect.width;
            float hauteur = surface.rect.height;
            // A zero-sized rect returns silently without a refusal and is tried again on the next
            // pass.
            if (largeur <= 0f || hauteur <= 0f) return;
            // Garantie structurelle : des insets plus grands que la boîte inverseraient les bords de l'Image,
            // qui deviendrait invisible.
            if (inset.x + inset.z >= largeur || inset.y + inset.w >= hauteur)
            {
                if (refus != "inset-superieur-a-la-demi-cote")
                    Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC " + Tag + " site=" + Chemin(transform) + " detail=inset-superieur-a-la-demi-cote inset=" + grand.ToString("F1") + " boite=" + largeur.ToString("F1") + "x" + hauteur.ToString("F1") + " consequence=aucune-vitre");
                refus = "inset-superieur-a-la-demi-cote";
                return;
            }
            refus = null;
            // DontSave keeps the child out of saved scenes. Copying the layer keeps it visible to
            // the same camera culling masks as the host.
            GameObject porteur = new GameObject(string.IsNullOrEmpty(nomRuntime) ? NomDeLaVitre : nomRuntime, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            porteur.layer = gameObject.layer;
            porteur.hideFlags = HideFlags.DontSave;
            RectTransform prt = (RectTransform)porteur.transform;
            // The parent is the mask child when a silhouette exists, otherwise the host itself.
            prt.SetParent(PoserLeMasqueInterieur(), false);
            prt.anchorMin = Vector2.zero;
            prt.anchorMax = Vector2.one;
            prt.pivot = new Vector2(0.5f, 0.5f);
            // Stretch anchors with offsets shrink the child by the inset on each side. Example: a
            // 200x100 host with insets (12,8,12,8) gives a 176x84 glass.
            prt.offsetMin = new Vector2(inset.x, inset.y);
            prt.offsetMax = new Vector2(-inset.z, -inset.w);
            prt.localScale = Vector3.one;
            prt.localRotation = Quaternion.identity;
            // First sibling, so it draws beneath the host's other children; UI draws in sibling
            // order.
            prt.SetAsFirstSibling();
            vitre = porteur.GetComponent<Image>();
            vitre.type = Image.Type.Simple;
            vitre.color = TeinteDeLaVitre();
            // The glass does not take raycasts, so input still reaches the host and its children.
            vitre.raycastTarget = false;
            vitre.material = MateriauDuPorteur();
            // Must run after vitre is assigned, because AppliquerLHabit returns early while vitre
            // is null.
            AppliquerLHabit();
            if (masquerImageHoteSousVerre && hote != null)
            {
                imageHoteEtaitActive = hote.enabled;
                hote.enabled = false;
                imageHoteMasquee = true;
            }
            posee = true;
        }

        public const string LevierModalePrime = "MODALE_PRIME";

        /// <summary>Journal d'éviction à l'état, posé seul aux transitions.</summary>
        public const string EvictionSansVerreTag = "UI2_COMPOSITION_EVINCEE_PAR_MODALE_SANS_VERRE";
        private static UI2MenuBase dernierSommetEvince;
        private static UI2MenuBase dernierProprietaireEvince;

        /// <summary>
        /// Only active when the MODALE_PRIME setting (default 1) is at least 0.5. First, an active
        /// screen-rect carrier on another screen evicts a site that shares neither its screen root
        /// nor its owning menu. Then, any open top menu that differs from the site's owning menu
        /// evicts it. A missing top menu or owner means no eviction.
        /// </summary>
        private static bool EvinceParUneModale(UI2VitreInset site)
        {
            if (site == null || UI2Verre.Reglage(LevierModalePrime, 1f) < 0.5f) return false;
            UI2VerreRectEcran porteurActif = UI2VerreRectEcran.PorteurActif;
            if (porteurActif != null)
            {
                RectTransform racineEcran = UI2CoucheModale.RacineDEcran(porteurActif.transform);
                UI2MenuBase ecranDuPorteur = porteurActif.GetComponentInParent<UI2MenuBase>(true);
                if (ecranDuPorteur == null) ecranDuPorteur = UI2CoucheModale.EcranDOrigineDe(porteurActif.transform);
                bool memeEcran = ecranDuPorteur != null && ReferenceEquals(site.EcranProprietaire, ecranDuPorteur);
                if (racineEcran != null && !memeEcran && !site.transform.IsChildOf(racineEcran)) return true;
            }
            UI2MenuBase sommet = UI2Menus.SommetOuvert();
            UI2MenuBase proprietaire = site.EcranProprietaire;
            if (sommet == null || proprietaire == null || ReferenceEquals(sommet, proprietaire)) return false;
            // The log is written only when the (top menu, owner) pair differs from the last one
            // logged, so repeated passes in the same state stay silent.
            if (sommet != dernierSommetEvince || proprietaire != dernierProprietaireEvince)
            {
                dernierSommetEvince = sommet;
                dernierProprietaireEvince = proprietaire;
                Debug.Log("[BBBUI2] " + EvictionSansVerreTag
                    + " sommet=" + sommet.ScreenName
                    + " proprietaire=" + proprietaire.ScreenName
                    + " site=" + Chemin(site.transform)
                    + " consequence=chrome-rendu-a-la-camera-hote-donc-sous-la-modale");
            }
            return true;
        }

        /// <summary>
        /// Collects the distinct roots of active, composed, non-evicted hosts. It fails when a host
        /// has no RectTransform, when a root does not contain its host, when two roots overlap in
        /// world space, or when a root has no parent or carries its own Canvas. On success it
        /// returns the shared racinesTampon list with an empty reason.
        /// </summary>
        public static bool TryGetRacinesDeComposition(out List<RectTransform> racines, out string raison)
        {
            racines = null;
            raison = "aucune-source-composee";
            List<RectTransform> tampon = racinesTampon;
            tampon.Clear();
            for (int i = 0; i < Actifs.Count; i++)
            {
                UI2VitreInset v = Actifs[i];
                if (v == null || !v.isActiveAndEnabled || v.coucheSource != UI2SourceVerre.CompositionPrecedente || EvinceParUneModale(v)) continue;
                RectTransform racine = v.racineDeComposition != null ? v.racineDeComposition : v.transform as RectTransform;
                if (racine == null)
                {
                    racines = null;
                    raison = "porteur-compose-sans-recttransform";
                    return false;
                }
                if (!ReferenceEquals(v.transform, racine) && !v.transform.IsChildOf(racine))
                {
                    racines = null;
                    raison = "racine-ne-contient-pas-le-porteur";
                    return false;
                }
                if (!tampon.Contains(racine)) tampon.Add(racine);
            }
            // No composed host leaves the default "aucune-source-composee" reason, which callers
            // treat as "nothing to compose".
            if (tampon.Count == 0) return false;
            // Compares every pair of roots once. Any real overlap refuses, because the overlap
            // would need a second composition stage.
            for (int i = 0; i < tampon.Count; i++)
            {
                for (int j = i + 1; j < tampon.Count; j++)
                {
                    if (SeRecouvrent(BoiteMonde(tampon[i]), BoiteMonde(tampon[j])))
                    {
                        racines = null;
                        raison = RefusRecouvrementSecondEtage;
                        return false;
                    }
                }
            }
            for (int i = 0; i < tampon.Count; i++)
            {
                if (tampon[i].parent == null || tampon[i].TryGetComponent(out Canvas canevas))
                {
                    racines = null;
                    raison = RefusRacineNonHebergeable;
                    return false;
                }
            }
            racines = tampon;
            raison = string.Empty;
            return true;
        }

        /// <summary>
        /// Axis-aligned world bounds of the four corners, so rotated or scaled roots are still
        /// enclosed.
        /// </summary>
        private static Rect BoiteMonde(RectTransform racine)
        {
            Vector3[] coins = coinsTampon;
            racine.GetWorldCorners(coins);
            float xMin = coins[0].x;
            float xMax = coins[0].x;
            float yMin = coins[0].y;
            float yMax = coins[0].y;
            for (int i = 1; i < 4; i++)
            {
                xMin = Mathf.Min(xMin, coins[i].x);
                xMax = Mathf.Max(xMax, coins[i].x);
                yMin = Mathf.Min(yMin, coins[i].y);
                yMax = Mathf.Max(yMax, coins[i].y);
            }
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        /// <summary>
        /// Both axes must overlap by more than 0.01. Example: spans 0..10 and 10..20 only touch
        /// (overlap 0), so they do not count as overlapping.
        /// </summary>
        private static bool SeRecouvrent(Rect a, Rect b)
        {
            return Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin) > 0.01f
                && Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin) > 0.01f;
        }

        /// <summary>
        /// Uses the first registered root when possible. A failure other than "no composed host" is
        /// passed on. Otherwise the environment probe names a path suffix, and the root is the
        /// single ancestor of an active host whose path ends with it. The result is memoised while
        /// the path is unchanged and the root still holds an active host.
        /// </summary>
        public static bool TryGetRacineDeComposition(out RectTransform racine, out string raison)
        {
            racine = null;
            if (TryGetRacinesDeComposition(out List<RectTransform> racines, out raison))
            {
                racine = racines[0];
                return true;
            }
            if (raison != "aucune-source-composee") return false;
            string chemin = UI2Dev.ReadGuardedEnvironmentVariable(SondeCompositionEnvironnement);
            // Without a probe path it clears the memo and keeps the "no composed host" reason.
            if (string.IsNullOrWhiteSpace(chemin))
            {
                racineDeSondeMemorisee = null;
                cheminDeSondeMemorise = string.Empty;
                return false;
            }
            if (UI2Verre.Reglage(SondeCompositionSuffixeDeMatrice, 1f) < 0.5f)
            {
                raison = "sonde-source-composee-neutralisee";
                return false;
            }
            // Normalises the path. Example: " Canvas\Menu/ " becomes "Canvas/Menu".
            chemin = chemin.Trim().Replace('\\', '/').TrimEnd('/');
            if (racineDeSondeMemorisee != null && cheminDeSondeMemorise == chemin && ContientUnPorteurActif(racineDeSondeMemorisee))
            {
                racine = racineDeSondeMemorisee;
                raison = string.Empty;
                return true;
            }
            racineDeSondeMemorisee = null;
            cheminDeSondeMemorise = string.Empty;
            for (int i = 0; i < Actifs.Count; i++)
            {
                UI2VitreInset v = Actifs[i];
                if (v == null || !v.isActiveAndEnabled) continue;
                // Walks from each active host up to the scene root. The suffix test is
                // character-based, so "Menu" also matches a node named "SousMenu", and two
                // different matching ancestors make it fail.
                for (Transform t = v.transform; t != null; t = t.parent)
                {
                    if (!Chemin(t).Replace('\\', '/').EndsWith(chemin, StringComparison.Ordinal)) continue;
                    RectTransform candidate = t as RectTransform;
                    if (candidate == null)
                    {
                        racine = null;
                        raison = "sonde-racine-sans-recttransform";
                        return false;
                    }
                    if (racine != null && !ReferenceEquals(racine, candidate))
                    {
                        racine = null;
                        raison = "sonde-plusieurs-racines-composees";
                        return false;
                    }
                    racine = candidate;
                }
            }
            if (racine == null)
            {
                raison = "sonde-racine-composee-introuvable";
                return false;
            }
            racineDeSondeMemorisee = racine;
            cheminDeSondeMemorise = chemin;
            raison = string.Empty;
            return true;
        }

        /// <summary>
        /// True when an active registered host is the candidate itself or sits below it.
        /// </summary>
        private static bool ContientUnPorteurActif(RectTransform candidate)
        {
            for (int i = 0; i < Actifs.Count; i++)
            {
                UI2VitreInset v = Actifs[i];
                if (v == null || !v.isActiveAndEnabled) continue;
                if (ReferenceEquals(v.transform, candidate) || v.transform.IsChildOf(candidate)) return true;
            }
            return false;
        }

        /// <summary>
        /// Restores the host material (null when the authoring material was the Image default, so
        /// the Image keeps no explicit reference) and the host's enabled state. It then destroys
        /// the glass child, the mask child, the local clone and the owned habit sprite, and resets
        /// every habit memo and the refusal.
        /// </summary>
        private void Retirer()
        {
            if (materiauHotePose && hote != null)
                hote.material = ReferenceEquals(materiauDAuthoring, hote.defaultMaterial) ? null : materiauDAuthoring;
            materiauHotePose = false;
            if (imageHoteMasquee && hote != null) hote.enabled = imageHoteEtaitActive;
            imageHoteMasquee = false;
            if (vitre != null)
            {
                GameObject porteur = vitre.gameObject;
                // Deactivates the glass first so it stops drawing now; Destroy only takes effect
                // at the end of the frame.
                porteur.SetActive(false);
                vitre = null;
                // Outside play mode Destroy is not available, so DestroyImmediate is used.
                if (Application.isPlaying) Destroy(porteur);
                else DestroyImmediate(porteur);
            }
            if (masqueInterieurGo != null)
            {
                GameObject masque = masqueInterieurGo;
                masqueInterieurGo = null;
                if (Application.isPlaying) Destroy(masque);
                else DestroyImmediate(masque);
            }
            DetruireMateriauVitreLocal();
            LibererLHabit();
            habitRefus = null;
            habitBandeResiduelle = 0f;
            habitArmeMemo = false;
            habitSourceMemo = null;
            habitInsetMemo = float.NaN;
            habitPpuEffectifMemo = float.NaN;
            habitTailleMemo = new Vector2(float.NaN, float.NaN);
            habitAspectMemo = false;
            habitCentreMemo = true;
            habitFenetre = FenetreNeutre;
            refus = null;
            posee = false;
        }

        #region Dose déléguée à la matrice (W1, plan_v1.3.md §2.5)
        /// <summary>
        /// Normalise une dose de gain de composition. Négatif, NaN et infini simplifient en
        /// <see cref="GainCompositionNeutre"/> ; une valeur active est bornée à <c>0..1</c>.
        /// </summary>
        private static float NormaliserGainDeComposition(float valeur)
        {
            // Example: -0.2 and NaN give -1, 1.5 gives 1, and 0.4 stays 0.4.
            if (float.IsNaN(valeur) || float.IsInfinity(valeur) || valeur < 0f) return GainCompositionNeutre;
            return Mathf.Clamp(valeur, 0f, GainCompositionMaximum);
        }

        private static float NormaliserSatDeComposition(float valeur)
        {
            // Values below 0.35 are not raised to the minimum; they become neutral. Example: 0.2
            // gives -1 and 0.6 stays 0.6.
            if (float.IsNaN(valeur) || float.IsInfinity(valeur) || valeur < SaturationCompositionMinimum) return SaturationCompositionNeutre;
            return Mathf.Clamp(valeur, SaturationCompositionMinimum, SaturationCompositionMaximum);
        }

        /// <summary>
        /// Resolution order: the serialized value; then, if the site probe names this host, its
        /// dose; and if the entry has no dose, the GAINLOCAL matrix setting with the serialized
        /// value as default. Example: the entry "Menu/Panneau=0.6" on path "Canvas/Menu/Panneau"
        /// gives 0.6.
        /// </summary>
        private float GainDeCompositionResolue()
        {
            float local = NormaliserGainDeComposition(gainDeComposition);
            if (!LaSondeViseCePorteur(SondeGainSiteEnvironnement, out float dose)) return local;
            if (!float.IsNaN(dose)) return NormaliserGainDeComposition(dose);
            return NormaliserGainDeComposition(UI2Verre.Reglage(SondeGainSuffixeMatrice, local));
        }

        private float SatDeCompositionResolue()
        {
            float local = NormaliserSatDeComposition(satDeComposition);
            if (!LaSondeViseCePorteur(SondeSatSiteEnvironnement, out float dose)) return local;
            if (!float.IsNaN(dose)) return NormaliserSatDeComposition(dose);
            return NormaliserSatDeComposition(UI2Verre.Reglage(SondeSatSuffixeMatrice, local));
        }

        private static float NormaliserLumiereDeComposition(float valeur)
        {
            if (float.IsNaN(valeur) || float.IsInfinity(valeur) || valeur < 0f) return LumiereCompositionNeutre;
            return Mathf.Clamp(valeur, LumiereCompositionMinimum, LumiereCompositionMaximum);
        }

        private static float NormaliserRelevementDeComposition(float valeur)
        {
            if (float.IsNaN(valeur) || float.IsInfinity(valeur) || valeur < 0f) return RelevementCompositionNeutre;
            return Mathf.Clamp(valeur, RelevementCompositionMinimum, RelevementCompositionMaximum);
        }

        private static float NormaliserHabitDeComposition(float valeur)
        {
            if (float.IsNaN(valeur) || float.IsInfinity(valeur) || valeur < 0f) return HabitCompositionNeutre;
            return Mathf.Clamp(valeur, HabitCompositionMinimum, HabitCompositionMaximum);
        }

        private float LumiereDeCompositionResolue()
        {
            float local = NormaliserLumiereDeComposition(lumiereDeComposition);
            if (!LaSondeViseCePorteur(SondeLumiereSiteEnvironnement, out float dose)) return local;
            if (!float.IsNaN(dose)) return NormaliserLumiereDeComposition(dose);
            return NormaliserLumiereDeComposition(UI2Verre.Reglage(SondeLumiereSuffixeMatrice, local));
        }

        private float RelevementDeCompositionResolue()
        {
            float local = NormaliserRelevementDeComposition(relevementDeComposition);
            if (!LaSondeViseCePorteur(SondeRelevementSiteEnvironnement, out float dose)) return local;
            if (!float.IsNaN(dose)) return NormaliserRelevementDeComposition(dose);
            return NormaliserRelevementDeComposition(UI2Verre.Reglage(SondeRelevementSuffixeMatrice, local));
        }

        /// <summary>
        /// Unlike the other doses, a neutral result does not stay -1. It falls back to
        /// UI2Verre.DernierHabitPose, so AppliquerLHabit can still arm from the global value.
        /// </summary>
        private float HabitDeCompositionResolue()
        {
            float habit = NormaliserHabitDeComposition(habitDeComposition);
            if (LaSondeViseCePorteur(SondeHabitSiteEnvironnement, out float dose))
            {
                habit = float.IsNaN(dose)
                    ? NormaliserHabitDeComposition(UI2Verre.Reglage(SondeHabitSuffixeMatrice, habit))
                    : NormaliserHabitDeComposition(dose);
            }
            return habit < 0f ? UI2Verre.DernierHabitPose : habit;
        }

        private bool LaSondeViseCePorteur(string variableDeSite)
        {
            return LaSondeViseCePorteur(variableDeSite, out float dose);
        }

        /// <summary>
        /// Reads the cached site declaration and matches it against this transform's full path; the
        /// dose is NaN when no entry gives one.
        /// </summary>
        private bool LaSondeViseCePorteur(string variableDeSite, out float doseDeclaree)
        {
            string declaration = SiteDeSondeMemo(variableDeSite);
            doseDeclaree = float.NaN;
            if (string.IsNullOrEmpty(declaration)) return false;
            return DeclarationViseLeChemin(declaration, Chemin(transform), out doseDeclaree);
        }

        /// <summary>
        /// Splits on ';' and ','. Each entry is "site" or "site=dose", and the first entry whose
        /// site is a suffix of the path wins. Because ',' separates entries, a dose must use '.' as
        /// the decimal mark, parsed with the invariant culture. Example: "A/B=0.5;C" on "X/A/B"
        /// gives true with 0.5. An unparseable dose still matches, with a NaN dose.
        /// </summary>
        internal static bool DeclarationViseLeChemin(string declaration, string chemin, out float doseDeclaree)
        {
            doseDeclaree = float.NaN;
            if (string.IsNullOrEmpty(declaration) || string.IsNullOrEmpty(chemin)) return false;
            string cheminNormalise = chemin.Replace('\\', '/');
            foreach (string entree in declaration.Split(';', ','))
            {
                if (string.IsNullOrEmpty(entree)) continue;
                string site = entree;
                string dose = null;
                int egal = entree.IndexOf('=');
                if (egal >= 0)
                {
                    site = entree.Substring(0, egal);
                    dose = entree.Substring(egal + 1);
                }
                site = site.Trim().Replace('\\', '/').TrimEnd('/');
                if (site.Length == 0 || !cheminNormalise.EndsWith(site, StringComparison.Ordinal)) continue;
                if (dose != null
                    && float.TryParse(dose.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float valeur)
                    && !float.IsNaN(valeur) && !float.IsInfinity(valeur))
                    doseDeclaree = valeur;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The first read of each variable, null included, is kept for the rest of the process, so
        /// later environment changes are not seen.
        /// </summary>
        private static string SiteDeSondeMemo(string variable)
        {
            if (SitesDeSonde.TryGetValue(variable, out string declaration)) return declaration;
            declaration = UI2Dev.ReadGuardedEnvironmentVariable(variable);
            SitesDeSonde[variable] = declaration;
            return declaration;
        }

        private static float NormaliserOpaciteDeComposition(float valeur)
        {
            if (float.IsNaN(valeur) || float.IsInfinity(valeur) || valeur < 0f) return OpaciteCompositionNeutre;
            return Mathf.Clamp(valeur, OpaciteCompositionMinimum, OpaciteCompositionMaximum);
        }

        private float OpaciteDeCompositionResolue()
        {
            float local = NormaliserOpaciteDeComposition(opaciteDeComposition);
            if (!LaSondeViseCePorteur(SondeOpaciteSiteEnvironnement, out float dose)) return local;
            if (!float.IsNaN(dose)) return NormaliserOpaciteDeComposition(dose);
            return NormaliserOpaciteDeComposition(UI2Verre.Reglage(SondeOpaciteSuffixeMatrice, local));
        }
        #endregion

        /// <summary>
        /// When every dose, the radius and the window are neutral, it drops the clone and returns
        /// the shared material. Otherwise it keeps one clone per source material and writes all
        /// values into it. Negative doses are written as they are, and the habit window goes into
        /// the _MainTex scale and offset.
        /// </summary>
        private Material MateriauDuPorteur()
        {
            float gain = GainDeCompositionResolue();
            float sat = SatDeCompositionResolue();
            float opaciteLocale = OpaciteDeCompositionResolue();
            bool fenetreActive = habitFenetre != FenetreNeutre;
            float rayon = RayonCoinResolu();
            float lumiere = LumiereDeCompositionResolue();
            float relevement = RelevementDeCompositionResolue();
            // The habit dose is not part of this test; the habit reaches the clone only through a
            // non-neutral window.
            if (gain < 0f && sat < 0f && opaciteLocale < 0f && !fenetreActive && rayon < 0f && lumiere < 0f && relevement < 0f)
            {
                DetruireMateriauVitreLocal();
                return materiauVitre;
            }
            // Rebuilds the clone when there is none or when the source material has been swapped
            // since it was made.
            if (materiauVitreLocal == null || !ReferenceEquals(materiauSourceDuClone, materiauVitre))
            {
                DetruireMateriauVitreLocal();
                // HideAndDontSave keeps the clone out of the hierarchy and out of saved assets;
                // DetruireMateriauVitreLocal destroys it.
                materiauVitreLocal = new Material(materiauVitre)
                {
                    name = materiauVitre.name + " [Composition locale]",
                    hideFlags = HideFlags.HideAndDontSave
                };
                materiauSourceDuClone = materiauVitre;
            }
            materiauVitreLocal.SetFloat("_VerreGainComposition", gain);
            materiauVitreLocal.SetFloat("_VerreSatComposition", sat);
            materiauVitreLocal.SetFloat("_VerreOpaciteComposition", opaciteLocale);
            materiauVitreLocal.SetFloat("_VerreRayonCoinLocalPx", rayon);
            materiauVitreLocal.SetFloat("_VerreLumiereComposition", lumiere);
            materiauVitreLocal.SetFloat("_VerreRelevementComposition", relevement);
            materiauVitreLocal.SetTextureScale(NomMainTex, new Vector2(habitFenetre.x, habitFenetre.y));
            materiauVitreLocal.SetTextureOffset(NomMainTex, new Vector2(habitFenetre.z, habitFenetre.w));
            return materiauVitreLocal;
        }

        /// <summary>
        /// Updates the habit first, so the window is current, then builds the material. In material
        /// mode it goes onto the host (only while the swap is in place); otherwise it goes onto the
        /// glass child.
        /// </summary>
        private void AccorderMateriauDuPorteur()
        {
            if (materiauVitre == null) return;
            AppliquerLHabit();
            Material materiau = MateriauDuPorteur();
            if (remplacerMateriauHote)
            {
                if (materiauHotePose && hote != null) hote.material = materiau;
            }
            else if (vitre != null)
            {
                vitre.material = materiau;
            }
        }

        /// <summary>
        /// Needs a positive habit dose (the negated test also rejects NaN) and an existing glass
        /// child, so material mode never shows a habit. It is armed only when the duo tint probe is
        /// off and the drawing twin does not keep its own material. An unchanged key only refreshes
        /// the colour; otherwise it rebuilds the sprite and window, or falls back to the flat tint
        /// with a reason.
        /// </summary>
        private void AppliquerLHabit()
        {
            if (!(HabitDeCompositionResolue() > 0f))
            {
                // Turning the habit off resets the memos and the tint only if it had been armed.
                if (habitArmeMemo) DesarmerLHabit();
                return;
            }
            if (vitre == null) return;
            bool jumelleGarde = LaJumelleQuiDessineGardeSaMatiere();
            bool arme = !SondeDuosTeinteeActive() && !jumelleGarde;
            Vector2 taille = RectDEmploi().size;
            float inset = InsetMesure();
            Image source = SourceDeLHabit();
            Sprite planche = PlancheDeLHabit();
            Image.Type type = source != null ? source.type : Image.Type.Simple;
            float ppu = PpuEffectif();
            bool aspect = source != null && source.preserveAspect;
            bool centre = source == null || source.fillCenter;
            // The key covers arming, sheet, image type, aspect, fill-centre, inset, effective ppu
            // and rect size. Any change means a new window.
            if (arme == habitArmeMemo && ReferenceEquals(planche, habitSourceMemo) && type == habitTypeMemo
                && aspect == habitAspectMemo && centre == habitCentreMemo && inset.Equals(habitInsetMemo)
                && ppu.Equals(habitPpuEffectifMemo) && taille.Equals(habitTailleMemo))
            {
                // The colour is recomputed even on a key match, because it depends on opacite and
                // the palette, which are not part of the key.
                vitre.color = arme && habitRefus == null ? CouleurDeLHabit() : TeinteDeLaVitre();
                return;
            }
            habitArmeMemo = arme;
            habitSourceMemo = planche;
            habitTypeMemo = type;
            habitAspectMemo = aspect;
            habitCentreMemo = centre;
            habitInsetMemo = inset;
            habitPpuEffectifMemo = ppu;
            habitTailleMemo = taille;
            string refusPrecedent = habitRefus;
            habitRefus = null;
            habitBandeResiduelle = 0f;
            if (!arme)
            {
                RetomberSurLaDalleUnie();
                if (jumelleGarde) habitRefus = RefusHabitJumelleGardeSaMatiere;
                return;
            }
            if (!TryComposerLHabit(out Sprite composee, out Vector4 fenetre, out float bande, out string raison))
            {
                // Logs only when the reason differs from the one before this pass, so a persistent
                // refusal is logged once.
                if (refusPrecedent != raison)
                    Debug.LogWarning("[BBBUI2] UI2_VERRE_ECHEC " + Tag + " site=" + Chemin(transform) + " detail=" + raison + " consequence=habit-non-porte-dalle-unie-conservee");
                RetomberSurLaDalleUnie();
                habitRefus = raison;
                return;
            }
            habitBandeResiduelle = bande;
            // Frees the previous owned sprite before taking the new one. The new one is not yet in
            // habitDecoupe, so it survives.
            LibererLHabit();
            habitFenetre = fenetre;
            // The reference check on object avoids Unity's null overload. Only a sprite other than
            // the source sheet is recorded as owned; the source sprite is shown but never
            // destroyed here.
            habitDecoupe = (object)composee != null && !ReferenceEquals(composee, PlancheDeLHabit()) ? composee : null;
            vitre.sprite = composee;
            vitre.type = Image.Type.Simple;
            vitre.color = CouleurDeLHabit();
        }

        /// <summary>
        /// Drops the owned sprite and window, and shows the plain night tint; without a glass child
        /// only the state is reset.
        /// </summary>
        private void RetomberSurLaDalleUnie()
        {
            LibererLHabit();
            habitFenetre = FenetreNeutre;
            if (vitre == null) return;
            vitre.sprite = null;
            vitre.type = Image.Type.Simple;
            vitre.color = TeinteDeLaVitre();
        }

        private void DesarmerLHabit()
        {
            habitArmeMemo = false;
            habitSourceMemo = null;
            habitInsetMemo = float.NaN;
            habitPpuEffectifMemo = float.NaN;
            habitTailleMemo = new Vector2(float.NaN, float.NaN);
            habitAspectMemo = false;
            habitCentreMemo = true;
            habitRefus = null;
            habitBandeResiduelle = 0f;
            RetomberSurLaDalleUnie();
        }

        /// <summary>
        /// Blends the palette's deep night colour toward the source colour by the source alpha,
        /// then uses opacite as alpha. Example: a red (1,0,0) source at alpha 0.5 over (0,0,0.1)
        /// gives (0.5,0,0.05).
        /// </summary>
        private Color CouleurDeLHabit()
        {
            Image source = SourceDeLHabit();
            if (source == null) return TeinteDeLaVitre();
            Color fond = UI2Palette.Current.nightDeep;
            Color couleur = source.color;
            float part = Mathf.Clamp01(couleur.a);
            return new Color(
                Mathf.Lerp(fond.r, couleur.r, part),
                Mathf.Lerp(fond.g, couleur.g, part),
                Mathf.Lerp(fond.b, couleur.b, part),
                Mathf.Clamp01(opacite));
        }

        /// <summary>
        /// Reads the variable live on each call and requires exactly "1". Unlike the site probes,
        /// it is not cached.
        /// </summary>
        private bool SondeDuosTeinteeActive()
        {
            return teinterAvecHoteDansSondeDuos && hote != null
                && string.Equals(Environment.GetEnvironmentVariable(SondeDuosTeinteeEnvironnement), "1", StringComparison.Ordinal);
        }

        private void LibererLHabit()
        {
            Sprite decoupe = habitDecoupe;
            habitDecoupe = null;
            if (decoupe == null) return;
            if (Application.isPlaying) Destroy(decoupe);
            else DestroyImmediate(decoupe);
        }

        /// <summary>
        /// After refusing unsupported sources, it maps the glass edges from rect space into the
        /// sheet's texel space with nine-slice rules. It turns that region into a UV scale and
        /// offset over the full texture, then checks that the full-sheet sprite has outer UVs of
        /// 0..1 and no padding.
        /// </summary>
        private bool TryComposerLHabit(out Sprite planche, out Vector4 fenetre, out float bandeResiduelle, out string raison)
        {
            planche = null;
            fenetre = FenetreNeutre;
            bandeResiduelle = 0f;
            raison = null;
            Image source = SourceDeLHabit();
            Sprite plancheSource = PlancheDeLHabit();
            if (source == null)
            {
                raison = RefusHabitHoteAbsent;
                return false;
            }
            // Without a sheet it succeeds with a null sprite and the neutral window, leaving a
            // flat glass coloured by CouleurDeLHabit.
            if (plancheSource == null) return true;
            if (source.type != Image.Type.Simple && source.type != Image.Type.Sliced)
            {
                raison = RefusHabitTypeNonSupporte;
                return false;
            }
            // A twin sheet must have the same pixels per unit as the sprite the source Image
            // shows; otherwise texel measurements would not line up.
            if (source.sprite != null && plancheSource != source.sprite
                && !Mathf.Approximately(plancheSource.pixelsPerUnit, source.sprite.pixelsPerUnit))
            {
                raison = RefusHabitJumelleDeResolutionDifferente;
                return false;
            }
            if (source.preserveAspect)
            {
                raison = RefusHabitAspectPreserve;
                return false;
            }
            // A sliced source that does not fill its centre is refused unless a twin draws the
            // frame.
            if (source.type == Image.Type.Sliced && !source.fillCenter && JumelleQuiDessine() == null)
            {
                raison = RefusHabitCentreNonRempli;
                return false;
            }
            // Packed sprites are refused, since their texture rect sits inside a shared sheet.
            if (plancheSource.packed)
            {
                raison = RefusHabitSpriteAtlase;
                return false;
            }
            if (!(transform is RectTransform surface))
            {
                raison = RefusHabitRegionDegeneree;
                return false;
            }
            Texture2D texture = plancheSource.texture;
            if (texture == null || texture.width <= 0 || texture.height <= 0)
            {
                raison = RefusHabitRegionDegeneree;
                return false;
            }
            Vector4 insets = InsetsDeLHabit();
            Rect texRect = plancheSource.textureRect;
            Rect emploi = RectDEmploi();
            float largeur = emploi.width;
            float hauteur = emploi.height;
            if (largeur <= 1f || hauteur <= 1f || texRect.width <= 1f || texRect.height <= 1f)
            {
                raison = RefusHabitRegionDegeneree;
                return false;
            }
            // Only a sliced source stretches in bands; a simple one maps linearly, with zero
            // borders.
            Vector4 bordure = source.type == Image.Type.Sliced ? plancheSource.border : Vector4.zero;
            float ppu = PpuEffectif();
            // The border in texels divided by the effective ppu gives the band size in rect units.
            // BordureAjustee then rescales it from the surface rect to the pixel-adjusted rect.
            Vector4 bande = BordureAjustee(bordure / ppu, emploi, surface.rect);
            // Example with a simple source: a 200-wide rect over 100 texels with left inset 20
            // gives left = 20/200×100 = 10, and the right edge at 180 gives 90.
            float gauche = TexelDepuisRect(insets.x, largeur, texRect.width, bordure.x, bordure.z, bande.x, bande.z);
            float droite = TexelDepuisRect(largeur - insets.z, largeur, texRect.width, bordure.x, bordure.z, bande.x, bande.z);
            float bas = TexelDepuisRect(insets.y, hauteur, texRect.height, bordure.y, bordure.w, bande.y, bande.w);
            float haut = TexelDepuisRect(hauteur - insets.w, hauteur, texRect.height, bordure.y, bordure.w, bande.y, bande.w);
            if (droite - gauche < HabitTexelsMinimum || haut - bas < HabitTexelsMinimum)
            {
                raison = RefusHabitRegionDegeneree;
                return false;
            }
            // How far the border bands reach past the inset, taking the largest side. Example: a
            // 24-unit band with a 16-unit inset leaves 8.
            bandeResiduelle = Mathf.Max(Mathf.Max(bande.x - insets.x, bande.z - insets.z), Mathf.Max(bande.y - insets.y, bande.w - insets.w));
            bandeResiduelle = Mathf.Max(bandeResiduelle, 0f);
            float largeurTexture = texture.width;
            float hauteurTexture = texture.height;
            // Scale = region size over full texture size; offset = sprite rect origin plus region
            // start. Example: a 512-wide texture, rect x 128, left 10 and right 90 give a scale of
            // 80/512 = 0.15625 and an offset of 138/512 ≈ 0.2695.
            fenetre = new Vector4(
                (droite - gauche) / largeurTexture,
                (haut - bas) / hauteurTexture,
                (texRect.x + gauche) / largeurTexture,
                (texRect.y + bas) / hauteurTexture);
            // A sprite covering the whole texture, so that its 0..1 UVs match the window's
            // coordinates.
            planche = PlanchePleine(plancheSource, texture, out bool aNous);
            Vector4 uvExterieurs = UnityEngine.Sprites.DataUtility.GetOuterUV(planche);
            Vector4 marge = UnityEngine.Sprites.DataUtility.GetPadding(planche);
            if (Mathf.Abs(uvExterieurs.x) > UvTolerance || Mathf.Abs(uvExterieurs.y) > UvTolerance
                || Mathf.Abs(uvExterieurs.z - 1f) > UvTolerance || Mathf.Abs(uvExterieurs.w - 1f) > UvTolerance
                || marge != Vector4.zero)
            {
                // Destroys the full sheet only if it was created here.
                if (aNous) Detruire(planche);
                planche = null;
                fenetre = FenetreNeutre;
                raison = RefusHabitFenetreNonUnitaire;
                return false;
            }
            return true;
        }

        private static void Detruire(UnityEngine.Object cible)
        {
            if (cible == null) return;
            if (Application.isPlaying) Destroy(cible);
            else DestroyImmediate(cible);
        }

        /// <summary>
        /// Reuses the source sprite when its rect already covers the whole texture within
        /// tolerance. Otherwise it creates a hidden full-texture sprite with the same ppu and a
        /// FullRect mesh, which the caller then owns.
        /// </summary>
        private Sprite PlanchePleine(Sprite src, Texture2D texture, out bool aNous)
        {
            Rect rect = src.textureRect;
            if (rect.x <= UvTolerance && rect.y <= UvTolerance
                && Mathf.Abs(rect.width - texture.width) <= UvTolerance
                && Mathf.Abs(rect.height - texture.height) <= UvTolerance)
            {
                aNous = false;
                return src;
            }
            aNous = true;
            Sprite pleine = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), src.pixelsPerUnit, 0u, SpriteMeshType.FullRect);
            pleine.name = src.name + " [Planche pleine]";
            pleine.hideFlags = HideFlags.HideAndDontSave;
            return pleine;
        }

        /// <summary>
        /// Axis 0 scales the x and z borders and axis 1 the y and w borders, first by the
        /// adjusted/original size ratio, then shrunk so they never exceed the side. Example:
        /// borders 15+15 on a 20-unit side shrink by 2/3 to 10+10.
        /// </summary>
        private static Vector4 BordureAjustee(Vector4 bordure, Rect rectAjuste, Rect rectOrigine)
        {
            for (int axe = 0; axe <= 1; axe++)
            {
                float origine = axe == 0 ? rectOrigine.width : rectOrigine.height;
                float ajuste = axe == 0 ? rectAjuste.width : rectAjuste.height;
                if (origine != 0f)
                {
                    float echelle = ajuste / origine;
                    bordure[axe] *= echelle;
                    bordure[axe + 2] *= echelle;
                }
                float somme = bordure[axe] + bordure[axe + 2];
                if (ajuste < somme && somme != 0f)
                {
                    float reduction = ajuste / somme;
                    bordure[axe] *= reduction;
                    bordure[axe + 2] *= reduction;
                }
            }
            return bordure;
        }

        /// <summary>
        /// Piecewise-linear nine-slice mapping. A coordinate in the low band scales over the low
        /// border, one in the high band is measured from the far end, and one in the middle is
        /// stretched over the centre texels. Example: rect 100, 64 texels, 16-texel borders,
        /// 10-unit bands: u=5 gives 8, u=50 gives 16+40/80×32=32, and u=95 gives 64−5/10×16=56.
        /// </summary>
        private static float TexelDepuisRect(float u, float tailleRect, float tailleTexels, float bordureMin, float bordureMax, float bandeMin, float bandeMax)
        {
            if (bandeMin > 0f && u <= bandeMin) return u / bandeMin * bordureMin;
            if (bandeMax > 0f && u >= tailleRect - bandeMax) return tailleTexels - (tailleRect - u) / bandeMax * bordureMax;
            float centreRect = tailleRect - bandeMin - bandeMax;
            // When the bands consume the whole side, every centre coordinate collapses onto the
            // low border.
            if (centreRect <= 0f) return bordureMin;
            float centreTexels = tailleTexels - bordureMin - bordureMax;
            return bordureMin + (u - bandeMin) / centreRect * centreTexels;
        }

        /// <summary>
        /// Prefers the host Image's pixel-adjusted rect, then the plain rect, then an empty Rect.
        /// </summary>
        private Rect RectDEmploi()
        {
            if (hote != null) return hote.GetPixelAdjustedRect();
            RectTransform surface = transform as RectTransform;
            return surface != null ? surface.rect : default(Rect);
        }

        /// <summary>
        /// The source's pixels per unit times its multiplier, with the multiplier floored at 0.01.
        /// It is 1 when there is no source.
        /// </summary>
        private float PpuEffectif()
        {
            Image source = SourceDeLHabit();
            if (source == null) return 1f;
            return source.pixelsPerUnit * Mathf.Max(source.pixelsPerUnitMultiplier, 0.01f);
        }

        /// <summary>
        /// An enabled drawing twin's Image wins; otherwise the host Image, fetched lazily.
        /// </summary>
        private Image SourceDeLHabit()
        {
            Image cadre = CadreOuvertQuiDessine();
            if (cadre != null) return cadre;
            if (hote == null) TryGetComponent(out hote);
            return hote;
        }

        /// <summary>
        /// The drawing twin's closed sheet, otherwise the host sprite.
        /// </summary>
        private Sprite PlancheDeLHabit()
        {
            UI2CadreOuvert jumelle = JumelleQuiDessine();
            if (jumelle != null) return jumelle.PlancheFermee;
            return hote != null ? hote.sprite : null;
        }

        /// <summary>
        /// Returns the first cached frame with both sheets whose Image is enabled and active in the
        /// hierarchy. The order is the one GetComponentsInChildren returns, starting with this
        /// object.
        /// </summary>
        private UI2CadreOuvert JumelleQuiDessine()
        {
            List<UI2CadreOuvert> cadres = Cadres();
            for (int i = 0; i < cadres.Count; i++)
            {
                UI2CadreOuvert cadre = cadres[i];
                if (cadre == null || cadre.PlancheOuverte == null || cadre.PlancheFermee == null) continue;
                Image image = cadre.GetComponent<Image>();
                if (image == null || !image.enabled || !image.gameObject.activeInHierarchy) continue;
                return cadre;
            }
            return null;
        }

        public bool LaJumelleQuiDessineGardeSaMatiere()
        {
            UI2CadreOuvert jumelle = JumelleQuiDessine();
            return jumelle != null && jumelle.JumelleGardeDeLaMatiere;
        }

        private Image CadreOuvertQuiDessine()
        {
            UI2CadreOuvert jumelle = JumelleQuiDessine();
            return jumelle != null ? jumelle.GetComponent<Image>() : null;
        }

        /// <summary>
        /// Clears both fields before destroying, so a failed or repeated call never leaves a stale
        /// reference.
        /// </summary>
        private void DetruireMateriauVitreLocal()
        {
            Material local = materiauVitreLocal;
            materiauVitreLocal = null;
            materiauSourceDuClone = null;
            if (local == null) return;
            if (Application.isPlaying) Destroy(local);
            else DestroyImmediate(local);
        }

        /// <summary>
        /// Largest of the four measured insets.
        /// </summary>
        public float InsetMesure()
        {
            Vector4 insets = InsetsMesures();
            return Mathf.Max(Mathf.Max(insets.x, insets.y), Mathf.Max(insets.z, insets.w));
        }

        /// <summary>
        /// Keeps the per-side insets when frames govern them; otherwise uses the largest side on
        /// all four. Example: ungoverned (4,6,8,2) becomes (8,8,8,8).
        /// </summary>
        public Vector4 InsetsDeLHabit()
        {
            EmpriseDeriveeDesCadres(out bool gouvernee);
            if (gouvernee) return InsetsMesures();
            float inset = InsetMesure();
            return new Vector4(inset, inset, inset, inset);
        }

        private static bool TryInsetsDuCadre(UI2CadreOuvert cadre, out Vector4 insets)
        {
            return TryInsetsDuCadre(cadre, out insets, out string empechement);
        }

        /// <summary>
        /// The frame Image must be sliced and have a closed sheet with some positive border. Each
        /// border is divided by the effective ppu to give rect units. Example: a 48-texel border at
        /// an effective ppu of 2 gives 24. Missing pieces keep the default "twin without sheet"
        /// reason.
        /// </summary>
        private static bool TryInsetsDuCadre(UI2CadreOuvert cadre, out Vector4 insets, out string empechement)
        {
            insets = Vector4.zero;
            empechement = RefusJumelleSansPlanche;
            if (cadre == null) return false;
            Image image = cadre.GetComponent<Image>();
            Sprite planche = cadre.PlancheFermee;
            if (image == null || planche == null || image.type != Image.Type.Sliced) return false;
            Vector4 bordure = planche.border;
            if (bordure.x <= 0f && bordure.y <= 0f && bordure.z <= 0f && bordure.w <= 0f)
            {
                empechement = RefusPlancheSansBordure;
                return false;
            }
            float parUnite = ParUniteDe(image);
            // A non-positive ppu fails with the default reason.
            if (parUnite <= 0f) return false;
            insets = new Vector4(
                Mathf.Max(bordure.x, 0f) / parUnite,
                Mathf.Max(bordure.y, 0f) / parUnite,
                Mathf.Max(bordure.z, 0f) / parUnite,
                Mathf.Max(bordure.w, 0f) / parUnite);
            empechement = null;
            return true;
        }

        private static float ParUniteDe(Image img)
        {
            return img != null ? img.pixelsPerUnit * Mathf.Max(img.pixelsPerUnitMultiplier, 0.01f) : 0f;
        }

        private static bool TryInterieurVisuelDuCadre(UI2CadreOuvert cadre, out Vector4 interieur)
        {
            return TryInterieurVisuelDuCadre(cadre, out interieur, out string empechement);
        }

        /// <summary>
        /// When the frame has a measured hollow, that hollow replaces the full border, clamped per
        /// side to 0..border, so the interior never exceeds the border. Example: a 60-texel hollow
        /// on a 48-texel border counts as 48.
        /// </summary>
        private static bool TryInterieurVisuelDuCadre(UI2CadreOuvert cadre, out Vector4 interieur, out string empechement)
        {
            if (!TryInsetsDuCadre(cadre, out interieur, out empechement)) return false;
            if (!cadre.EvidementEstMesure) return true;
            Image image = cadre.GetComponent<Image>();
            Sprite planche = cadre.PlancheFermee;
            float parUnite = ParUniteDe(image);
            Vector4 evidement = cadre.EvidementTexels;
            Vector4 bordure = planche.border;
            interieur = new Vector4(
                Mathf.Clamp(evidement.x, 0f, Mathf.Max(bordure.x, 0f)) / parUnite,
                Mathf.Clamp(evidement.y, 0f, Mathf.Max(bordure.y, 0f)) / parUnite,
                Mathf.Clamp(evidement.z, 0f, Mathf.Max(bordure.z, 0f)) / parUnite,
                Mathf.Clamp(evidement.w, 0f, Mathf.Max(bordure.w, 0f)) / parUnite);
            return true;
        }

        private bool UnCadreDeclareUneJumelle()
        {
            List<UI2CadreOuvert> cadres = Cadres();
            for (int i = 0; i < cadres.Count; i++)
            {
                if (cadres[i] != null && cadres[i].PlancheOuverte != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps only the first reason of a pass; EmpriseDeriveeDesCadres clears it at the start of
        /// each pass.
        /// </summary>
        private void NoterLeRefus(string motif)
        {
            if (motifDuRefusDEmprise == null) motifDuRefusDEmprise = motif;
        }

        /// <summary>
        /// The glass takes the plate's place when the host Image is hidden or the host itself
        /// carries a frame with an open sheet.
        /// </summary>
        private bool LaVitreSubstitueLaPlaque()
        {
            if (masquerImageHoteSousVerre) return true;
            TryGetComponent(out UI2CadreOuvert cadre);
            return cadre != null && cadre.PlancheOuverte != null;
        }

        /// <summary>
        /// Pass one notes why any twin cannot be measured and whether any twin has a measured
        /// hollow. Pass two merges the twins' interiors by per-side maximum, keeping only measured
        /// ones when any exists. If the glass replaces the plate without a measured hollow, that
        /// result is refused. Failing that, bounding frames on other objects are merged the same
        /// way. Every call resets the stored reason.
        /// </summary>
        private Vector4 EmpriseDeriveeDesCadres(out bool gouvernee)
        {
            motifDuRefusDEmprise = null;
            gouvernee = false;
            Vector4 emprise = Vector4.zero;
            List<UI2CadreOuvert> cadres = Cadres();
            bool evidementMesure = false;
            for (int i = 0; i < cadres.Count; i++)
            {
                UI2CadreOuvert cadre = cadres[i];
                if (cadre == null || cadre.PlancheOuverte == null) continue;
                if (!TryInterieurVisuelDuCadre(cadre, out Vector4 interieur, out string empechement))
                    NoterLeRefus(empechement ?? RefusJumelleSansPlanche);
                else if (cadre.EvidementEstMesure)
                    evidementMesure = true;
            }
            for (int i = 0; i < cadres.Count; i++)
            {
                UI2CadreOuvert cadre = cadres[i];
                if (cadre == null || cadre.PlancheOuverte == null || !TryInterieurVisuelDuCadre(cadre, out Vector4 interieur)) continue;
                if (!evidementMesure || cadre.EvidementEstMesure)
                {
                    // Example: twin interiors (10,10,10,10) and (12,8,12,8) merge into
                    // (12,10,12,10).
                    emprise = gouvernee ? Vector4.Max(emprise, interieur) : interieur;
                    gouvernee = true;
                }
            }
            if (gouvernee && LaVitreSubstitueLaPlaque() && !evidementMesure)
            {
                NoterLeRefus(RefusPlaqueMasquee);
                gouvernee = false;
                emprise = Vector4.zero;
            }
            if (gouvernee) return emprise;
            for (int i = 0; i < cadres.Count; i++)
            {
                UI2CadreOuvert cadre = cadres[i];
                if (cadre == null || cadre.gameObject == gameObject || !cadre.BorneLEmpriseDuVerre) continue;
                // When the glass replaces the plate, a bounding frame without a measured hollow is
                // refused instead of used.
                if (LaVitreSubstitueLaPlaque() && !cadre.EvidementEstMesure)
                {
                    NoterLeRefus(RefusPlaqueMasquee);
                }
                else if (TryInterieurVisuelDuCadre(cadre, out Vector4 interieur))
                {
                    emprise = gouvernee ? Vector4.Max(emprise, interieur) : interieur;
                    gouvernee = true;
                }
            }
            return emprise;
        }

        /// <summary>
        /// Every twin with a mask sprite must use the same one; a second distinct sprite returns
        /// false. No masked twin gives true with a null silhouette.
        /// </summary>
        private bool TrySilhouetteUnique(out Sprite silhouette)
        {
            silhouette = null;
            List<UI2CadreOuvert> cadres = Cadres();
            for (int i = 0; i < cadres.Count; i++)
            {
                UI2CadreOuvert cadre = cadres[i];
                if (cadre == null || cadre.PlancheOuverte == null || cadre.MasqueInterieur == null) continue;
                if (silhouette != null && silhouette != cadre.MasqueInterieur)
                {
                    silhouette = null;
                    return false;
                }
                silhouette = cadre.MasqueInterieur;
            }
            return true;
        }

        /// <summary>
        /// Returns the host itself on conflict or when there is no silhouette. Otherwise it creates
        /// a stretched, first-sibling mask child with the silhouette sliced and filled;
        /// showMaskGraphic is false, so the shape clips the glass without being drawn.
        /// </summary>
        private Transform PoserLeMasqueInterieur()
        {
            if (!TrySilhouetteUnique(out Sprite silhouette))
            {
                silhouetteRefuseeCarAmbigue = true;
                return transform;
            }
            silhouetteRefuseeCarAmbigue = false;
            if (silhouette == null) return transform;
            GameObject masque = new GameObject(NomDuMasqueInterieur, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Mask));
            masque.layer = gameObject.layer;
            masque.hideFlags = HideFlags.DontSave;
            RectTransform mrt = (RectTransform)masque.transform;
            mrt.SetParent(transform, false);
            mrt.anchorMin = Vector2.zero;
            mrt.anchorMax = Vector2.one;
            mrt.pivot = new Vector2(0.5f, 0.5f);
            mrt.offsetMin = Vector2.zero;
            mrt.offsetMax = Vector2.zero;
            mrt.localScale = Vector3.one;
            mrt.localRotation = Quaternion.identity;
            mrt.SetAsFirstSibling();
            Image image = masque.GetComponent<Image>();
            image.sprite = silhouette;
            image.type = Image.Type.Sliced;
            image.fillCenter = true;
            image.color = Color.white;
            image.raycastTarget = false;
            masque.GetComponent<Mask>().showMaskGraphic = false;
            masqueInterieurGo = masque;
            return mrt;
        }

        private bool UneJumelleOuvreLeCadre()
        {
            return UnCadreDeclareUneJumelle();
        }

        public bool PorteUneJumelleAuCadre { get { return UneJumelleOuvreLeCadre(); } }

        /// <summary>
        /// True when any twin is declared, or when a bounding frame on another object has
        /// measurable insets. RayonCoinResolu then uses 0.
        /// </summary>
        private bool UnCadreDeclareBorneCePorteur()
        {
            if (UnCadreDeclareUneJumelle()) return true;
            List<UI2CadreOuvert> cadres = Cadres();
            for (int i = 0; i < cadres.Count; i++)
            {
                UI2CadreOuvert cadre = cadres[i];
                if (cadre != null && cadre.gameObject != gameObject && cadre.BorneLEmpriseDuVerre && TryInsetsDuCadre(cadre, out Vector4 insets))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each read re-runs the frame derivation, which refreshes the stored reason.
        /// </summary>
        public bool EmpriseRefuseeFauteDeMesure { get { return MotifDuRefusDEmprise != null; } }

        public string MotifDuRefusDEmprise
        {
            get
            {
                EmpriseDeriveeDesCadres(out bool gouvernee);
                return motifDuRefusDEmprise;
            }
        }

        public bool SilhouetteRefuseeCarAmbigue { get { return silhouetteRefuseeCarAmbigue; } }

        public bool LEmpriseEstGouverneeParUnCadre
        {
            get
            {
                EmpriseDeriveeDesCadres(out bool gouvernee);
                return gouvernee;
            }
        }

        /// <summary>
        /// Priority: frame-governed insets, then a positive forced inset, then the host's sliced
        /// border divided by its effective ppu, else zero. Example: border 24 on every side at ppu
        /// 1 with multiplier 2 gives 12 per side.
        /// </summary>
        public Vector4 InsetsMesures()
        {
            Vector4 emprise = EmpriseDeriveeDesCadres(out bool gouvernee);
            if (gouvernee) return emprise;
            if (insetForce > 0f) return new Vector4(insetForce, insetForce, insetForce, insetForce);
            if (hote == null) TryGetComponent(out hote);
            if (hote == null || hote.sprite == null || hote.type != Image.Type.Sliced) return Vector4.zero;
            Vector4 bordure = hote.sprite.border;
            if (bordure.x <= 0f && bordure.y <= 0f && bordure.z <= 0f && bordure.w <= 0f) return Vector4.zero;
            float parUnite = hote.pixelsPerUnit * Mathf.Max(hote.pixelsPerUnitMultiplier, 0.01f);
            if (parUnite <= 0f) return Vector4.zero;
            return new Vector4(
                Mathf.Max(bordure.x, 0f) / parUnite,
                Mathf.Max(bordure.y, 0f) / parUnite,
                Mathf.Max(bordure.z, 0f) / parUnite,
                Mathf.Max(bordure.w, 0f) / parUnite);
        }

        /// <summary>
        /// A forced radius of zero or more wins. A frame-bounded host gives 0, a forced inset gives
        /// -1, and any positive measured inset gives 0; otherwise -1. Any value of 0 or more makes
        /// MateriauDuPorteur use a clone.
        /// </summary>
        public float RayonCoinResolu()
        {
            if (rayonCoinForcePx >= 0f) return rayonCoinForcePx;
            if (UnCadreDeclareBorneCePorteur()) return 0f;
            if (insetForce > 0f) return -1f;
            Vector4 insets = InsetsMesures();
            if (!(insets.x > 0f || insets.y > 0f || insets.z > 0f || insets.w > 0f)) return -1f;
            return 0f;
        }

        /// <summary>
        /// With the duo probe on, it keeps the host colour's hue and raises saturation to at least
        /// 0.88 and value to at least 0.72. Otherwise it uses the palette's deep night colour.
        /// Alpha is always opacite clamped to 0..1.
        /// </summary>
        private Color TeinteDeLaVitre()
        {
            Color nuit = UI2Palette.Current.nightDeep;
            if (teinterAvecHoteDansSondeDuos && hote != null
                && string.Equals(Environment.GetEnvironmentVariable(SondeDuosTeinteeEnvironnement), "1", StringComparison.Ordinal))
            {
                Color.RGBToHSV(hote.color, out float teinte, out float saturation, out float valeur);
                Color duo = Color.HSVToRGB(teinte, Mathf.Max(saturation, 0.88f), Mathf.Max(valeur, 0.72f));
                return new Color(duo.r, duo.g, duo.b, Mathf.Clamp01(opacite));
            }
            return new Color(nuit.r, nuit.g, nuit.b, Mathf.Clamp01(opacite));
        }

        /// <summary>
        /// Appends the habit state for one site. Reading MotifDuRefusDEmprise re-runs the frame
        /// derivation.
        /// </summary>
        private static void AppendHabit(System.Text.StringBuilder s, UI2VitreInset v)
        {
            Image imageDuMasque = v.masqueInterieurGo != null ? v.masqueInterieurGo.GetComponent<Image>() : null;
            string masque = v.silhouetteRefuseeCarAmbigue
                ? "refus-silhouettes-en-conflit"
                : v.masqueInterieurGo != null
                    ? (imageDuMasque != null && imageDuMasque.sprite != null ? imageDuMasque.sprite.name : "pose-sans-planche")
                    : "aucun";
            s.Append(" habit=").Append(v.habitArmeMemo && v.habitRefus == null ? '1' : '0')
                .Append(" habitPlanche=").Append(v.vitre != null && v.vitre.sprite != null ? '1' : '0')
                .Append(" habitBande=").Append(v.habitBandeResiduelle.ToString("F1"))
                .Append(" habitFenetre=").Append(v.habitFenetre.x.ToString("F3", CultureInfo.InvariantCulture))
                .Append('x').Append(v.habitFenetre.y.ToString("F3", CultureInfo.InvariantCulture))
                .Append('+').Append(v.habitFenetre.z.ToString("F3", CultureInfo.InvariantCulture))
                .Append('+').Append(v.habitFenetre.w.ToString("F3", CultureInfo.InvariantCulture))
                .Append(" habitRefus=").Append(v.habitRefus ?? "aucun")
                .Append(" masque=").Append(masque)
                .Append(" refusEmprise=").Append(v.MotifDuRefusDEmprise ?? "aucun");
        }

        /// <summary>
        /// Builds a one-line diagnostic: counts, then per site either its refusal or its screen
        /// box, doses and material. It stores the line for DernierJournal. When no site produced a
        /// valid box, it picks one summary code: no site, then refusals with nothing posed, then
        /// nothing posed, else a degenerate box.
        /// </summary>
        public static string EtatAuDeclic()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append(Tag).Append(" sites=").Append(Actifs.Count).Append(" posees=").Append(NombreDePosees);
            int rendus = 0;
            for (int i = 0; i < Actifs.Count; i++)
            {
                UI2VitreInset v = Actifs[i];
                if (v == null) continue;
                if (v.refus != null)
                {
                    s.Append(" | ").Append(Chemin(v.transform)).Append(" inset=").Append(v.InsetMesure().ToString("F1")).Append(" raison=").Append(v.refus);
                    continue;
                }
                // The Image that carries the glass material: the host in material mode, otherwise
                // the glass child.
                Image offert = v.remplacerMateriauHote ? v.hote : v.vitre;
                if (!v.posee || offert == null) continue;
                Canvas canevas = offert.canvas;
                // The camera is null when the canvas has no world camera, as with overlay
                // canvases.
                Camera camera = canevas != null ? canevas.worldCamera : null;
                if (!UI2VerreRectEcran.BoiteEcran(offert.rectTransform, camera, out Vector2 min, out Vector2 max))
                {
                    s.Append(" | ").Append(Chemin(v.transform)).Append(" boite=degeneree");
                    AppendHabit(s, v);
                    continue;
                }
                rendus++;
                float gainLocal = v.GainDeCompositionResolue();
                float satLocal = v.SatDeCompositionResolue();
                s.Append(" | ").Append(Chemin(v.transform))
                    .Append(" inset=").Append(v.InsetMesure().ToString("F1"))
                    .Append(" gainComposition=").Append(gainLocal < 0f ? "global" : gainLocal.ToString("F2"))
                    .Append(" satComposition=").Append(satLocal < 0f ? "global" : satLocal.ToString("F2"))
                    .Append(" min=").Append(min.x.ToString("F0")).Append(',').Append(min.y.ToString("F0"))
                    .Append(" max=").Append(max.x.ToString("F0")).Append(',').Append(max.y.ToString("F0"))
                    .Append(" hoteEnabled=").Append(v.hote != null && v.hote.enabled ? '1' : '0')
                    .Append(" vitreEnabled=").Append(v.vitre != null && v.vitre.enabled ? '1' : '0')
                    .Append(" vitreAlpha=").Append(v.vitre != null ? v.vitre.color.a.ToString("F3") : "-")
                    .Append(" cull=").Append(v.vitre != null && v.vitre.canvasRenderer.cull ? '1' : '0')
                    .Append(" materiau=").Append(offert.material != null ? offert.material.name.Replace(' ', '_') : "UI_Default");
                AppendHabit(s, v);
            }
            if (rendus == 0)
                s.Append(" raison=").Append(Actifs.Count == 0 ? "aucun-site-recense" : NombreDeRefuses > 0 && NombreDePosees == 0 ? "inset-superieur-a-la-demi-cote" : NombreDePosees == 0 ? "verre-eteint-aucune-vitre-instanciee" : "boite-ecran-degeneree");
            dernierJournal = s.ToString();
            return dernierJournal;
        }
        public static string DernierJournal { get { return dernierJournal; } }

        /// <summary>
        /// Slash-joined names from the scene root down to t, e.g. "Canvas/Menu/Panneau". It is used
        /// for logs and for suffix matching of probe declarations.
        /// </summary>
        private static string Chemin(Transform t)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder(t.name);
            for (Transform p = t.parent; p != null; p = p.parent) s.Insert(0, '/').Insert(0, p.name);
            return s.ToString();
        }

        /// <summary>Réinitialisation pour les fronts de test partageant un process ; sans effet de production.</summary>
        public static void ReinitialiserPourTests()
        {
            // Deactivates every registered instance first, so each one undoes its changes before
            // the registry is cleared.
            Accorder(false);
            Actifs.Clear();
            UI2CoucheModale.ReinitialiserPourTests();
            racineDeSondeMemorisee = null;
            cheminDeSondeMemorise = string.Empty;
            dernierJournal = string.Empty;
            dernierProprietaireEvince = null;
            dernierSommetEvince = null;
        }
    }
}
