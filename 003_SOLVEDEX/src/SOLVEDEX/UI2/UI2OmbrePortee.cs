/*
 * Renders a soft drop shadow for a set of renderers onto a plane and writes it into a ground
 * texture. Rendre first unions the world bounds of the occluders that have opaque materials;
 * skinned meshes are baked into cached meshes for this. It then sizes the render targets and
 * records one command buffer. That buffer captures depth seen from the sun, captures height above
 * the plane, builds a min-reduction chain plus centre and occupation maps, composites into sol and
 * can apply a separable blur. EmpreinteDesEntrees hashes every input the render reads, so a change
 * can be detected. Liberer frees the textures, the buffer and the baked meshes; the resolved
 * formats and the PCSS keyword state are static and shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Ombre portée d'un ensemble de renderers sur un plan. Elle utilise la profondeur vue du soleil,
    /// la hauteur au-dessus du plan et une pyramide de minimums. Le tout est composé dans une texture de sol.
    /// </summary>
    public sealed class UI2OmbrePortee
    {
        /// <summary>
        /// Names looked up through UI2Surface.MateriauPartage: the capture material draws occluders
        /// with passes 0 and 1, and the ground material runs passes 0 to 4 through Blit.
        /// </summary>
        public const string MateriauCapture = "UI2OmbrePorteeCapture";
        public const string MateriauSol = "UI2OmbrePorteeSol";
        public const string ChargementTag = "UI2_OMBRE_PORTEE";

        /// <summary>
        /// Optional hook: when set, Rendre passes the incoming settings through it before anything
        /// else, so whatever it returns replaces the caller's values for that render.
        /// </summary>
        public static Func<Reglages, Reglages> ReglageDeSonde;

        /// <summary>
        /// Property IDs are resolved once per process; each name must match the property the
        /// shaders read.
        /// </summary>
        private static readonly int IdAxe = Shader.PropertyToID("_UI2OP_Axe");
        private static readonly int IdEchelle = Shader.PropertyToID("_UI2OP_Echelle");
        private static readonly int IdProfondeur = Shader.PropertyToID("_UI2OP_Profondeur");
        private static readonly int IdDessous = Shader.PropertyToID("_UI2OP_Dessous");
        private static readonly int IdDessousTexel = Shader.PropertyToID("_UI2OP_Dessous_TexelSize");
        private static readonly int IdCentre = Shader.PropertyToID("_UI2OP_Centre");
        private static readonly int IdMin = Shader.PropertyToID("_UI2OP_Min");
        private static readonly int IdTexelSource = Shader.PropertyToID("_UI2OP_TexelSource");
        private static readonly int IdSeuils = Shader.PropertyToID("_UI2OP_Seuils");
        private static readonly int IdSolO = Shader.PropertyToID("_UI2OP_SolO");
        private static readonly int IdSolX = Shader.PropertyToID("_UI2OP_SolX");
        private static readonly int IdSolZ = Shader.PropertyToID("_UI2OP_SolZ");
        private static readonly int IdSolN = Shader.PropertyToID("_UI2OP_SolN");
        private static readonly int IdDesO = Shader.PropertyToID("_UI2OP_DesO");
        private static readonly int IdAxeX = Shader.PropertyToID("_UI2OP_AxeX");
        private static readonly int IdAxeZ = Shader.PropertyToID("_UI2OP_AxeZ");
        private static readonly int IdDesDemi = Shader.PropertyToID("_UI2OP_DesDemi");
        private static readonly int IdCible = Shader.PropertyToID("_UI2OP_Cible");
        private static readonly int IdLumU = Shader.PropertyToID("_UI2OP_LumU");
        private static readonly int IdLumV = Shader.PropertyToID("_UI2OP_LumV");
        private static readonly int IdLumD = Shader.PropertyToID("_UI2OP_LumD");
        private static readonly int IdPenombre = Shader.PropertyToID("_UI2OP_Penombre");
        private static readonly int IdContact = Shader.PropertyToID("_UI2OP_Contact");
        private static readonly int IdQualite = Shader.PropertyToID("_UI2OP_Qualite");
        private static readonly int IdFlou = Shader.PropertyToID("_UI2OP_Flou");
        private static readonly int IdFlouTampon = Shader.PropertyToID("_UI2OP_FlouTampon");
        public const string MotClePcssBasse = "UI2_PCSS_BASSE";
        /// <summary>
        /// Keyword state is kept statically: pcssBasse holds the last applied value and pcssPose
        /// says whether it was applied at all, so the global keyword is only toggled when the
        /// quality level changes.
        /// </summary>
        private static bool pcssBasse;
        private static bool pcssPose;

        /// <summary>
        /// 64-bit FNV-1a offset basis and prime, used by every Melanger overload.
        /// </summary>
        private const ulong FnvBase = 14695981039346656037UL;
        private const ulong FnvPremier = 1099511628211UL;

        /// <summary>
        /// Twelve temporary texture IDs, one per halving of the height map; at most 1024 texels
        /// (ten halvings) fit in them.
        /// </summary>
        private static readonly int[] IdsMin = CreerLesIdsMin();

        /// <summary>
        /// Times each Rendre call; the finally block stores the elapsed time in MsDernierRendu even
        /// on early return or exception.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch chrono = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Reused buffer for the eight corners of the combined bounds, filled in Rendre and read
        /// several times there.
        /// </summary>
        private readonly Vector3[] coins = new Vector3[8];
        /// <summary>
        /// Scratch list shared by Dessiner, AUnSousMaillageOpaque and EmpreinteDesEntrees; each of
        /// them clears it after use so no stale material references are kept.
        /// </summary>
        private readonly List<Material> materiauxDuRendu = new List<Material>(8);
        /// <summary>
        /// One cache entry per skinned renderer: baked mesh, local bounds and bone array. Entries
        /// are created lazily by CuissonDe and destroyed by ElaguerLesCuissons or Liberer.
        /// </summary>
        private readonly Dictionary<Renderer, Cuisson> cuissons = new Dictionary<Renderer, Cuisson>();
        /// <summary>
        /// Static scratch buffers shared by all instances; they are filled and cleared within one
        /// call.
        /// </summary>
        private static readonly List<Vector3> sommetsCuits = new List<Vector3>(8192);
        private static readonly List<Renderer> cuissonsMortes = new List<Renderer>(8);
        // Candidats pour les cartes de distance, par ordre de préférence ; le format doit accepter le blending.
        private static readonly RenderTextureFormat[] FormatsDeDistance = new[]
        {
            RenderTextureFormat.RHalf, RenderTextureFormat.ARGBHalf,
            RenderTextureFormat.RFloat, RenderTextureFormat.ARGBFloat,
        };
        /// <summary>
        /// ARGB32 fallbacks until ResoudreLesFormats runs; it runs once per process and its result
        /// serves every instance.
        /// </summary>
        private static RenderTextureFormat formatDeDistance = RenderTextureFormat.ARGB32;
        private static RenderTextureFormat formatDeMoyenne = RenderTextureFormat.ARGB32;
        private static bool formatsResolus;

        public UI2OmbrePortee() { }
        /// <summary>
        /// profondeur holds depth seen from the sun, dessous the height above the plane, occupation
        /// and centre are derived from dessous with mips, and sol is the composed result.
        /// </summary>
        private RenderTexture profondeur, dessous, occupation, centre, sol;
        /// <summary>
        /// Created on first render and reused: it is cleared at the start of each render and
        /// released only by Liberer.
        /// </summary>
        private CommandBuffer tampon;
        /// <summary>
        /// Number of temporary min levels obtained during the current recording; the same count is
        /// released at its end.
        /// </summary>
        private int niveauxMin;

        public RenderTexture Texture => sol;
        /// <summary>
        /// True only after a render that drew at least one submesh in the sun pass; set back to
        /// false on failure, when sol is recreated, or by Liberer.
        /// </summary>
        public bool Prete { get; private set; }
        /// <summary>
        /// Also requires the ground texture to still be created on the GPU, not just assigned.
        /// </summary>
        public bool Vivante => Prete && sol != null && sol.IsCreated();
        public int NombreDeCaptures { get; private set; }
        public double MsDernierRendu { get; private set; }

        /// <summary>
        /// Estimated GPU memory: two bytes per texel for the two distance maps, four for occupation
        /// and sol, eight for centre. The 4/3 factor covers the mip chain of the two textures
        /// created with mips; a 1024² depth map counts 1024×1024×2 = 2 MiB.
        /// </summary>
        public long Octets
        {
            get
            {
                long s = 0;
                if (profondeur != null) s += profondeur.width * (long)profondeur.height * 2;
                if (dessous != null) s += dessous.width * (long)dessous.height * 2;
                if (occupation != null) s += occupation.width * (long)occupation.height * 4 * 4 / 3;
                if (centre != null) s += centre.width * (long)centre.height * 8 * 4 / 3;
                if (sol != null) s += sol.width * (long)sol.height * 4;
                return s;
            }
        }

        /// <summary>
        /// Builds "_UI2OP_Min0" to "_UI2OP_Min11".
        /// </summary>
        private static int[] CreerLesIdsMin()
        {
            var id = new int[12];
            for (int i = 0; i < id.Length; i++) id[i] = Shader.PropertyToID("_UI2OP_Min" + i.ToString());
            return id;
        }

        /// <summary>
        /// Relève les renderers actifs sous la racine, sans les particules, traînées ni lignes.
        /// </summary>
        public static void ReleverLesOccultants(Transform racine, List<Renderer> sortie)
        {
            // The output is cleared first, so a null root leaves an empty list.
            sortie.Clear();
            if (racine == null) return;
            // includeInactive is false, so renderers on inactive GameObjects are never collected.
            racine.GetComponentsInChildren(false, sortie);
            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = sortie.Count - 1; i >= 0; i--)
            {
                Renderer r = sortie[i];
                if (r == null || !r.enabled || r.forceRenderingOff
                    || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                    sortie.RemoveAt(i);
            }
        }

        /// <summary>
        /// Syncs the global PCSS keyword with UI2VerrePanneau.QualiteBasseMaintenant; the first
        /// call always applies it.
        /// </summary>
        private static void AccorderLaQualiteDuPcss()
        {
            bool basse = UI2VerrePanneau.QualiteBasseMaintenant();
            if (pcssPose && basse == pcssBasse) return;
            pcssBasse = basse;
            pcssPose = true;
            if (basse) Shader.EnableKeyword(MotClePcssBasse);
            else Shader.DisableKeyword(MotClePcssBasse);
        }

        /// <summary>
        /// Calcule l'ombre. Retourne faux sans matériaux, sans repère valide ou sans occultant opaque.
        /// </summary>
        public bool Rendre(IList<Renderer> occultants, Repere repere, Vector3 versLaLumiere, Reglages reglages)
        {
            chrono.Restart();
            // Runs before validation, so the hook also changes what AssurerLesCartes and every
            // threshold below see.
            if (ReglageDeSonde != null) reglages = ReglageDeSonde(reglages);
            AccorderLaQualiteDuPcss();
            try
            {
            Material capture = UI2Surface.MateriauPartage(MateriauCapture);
            Material appliquer = UI2Surface.MateriauPartage(MateriauSol);
            // These early returns leave Prete as it was; only the no-occluder case below clears
            // it.
            if (capture == null || appliquer == null || occultants == null
                || repere.demiX <= 0f || repere.demiZ <= 0f)
                return false;

            // premier stays true until one renderer is enabled, active in the hierarchy and has an
            // opaque material; emprise becomes the union of those renderers' world bounds.
            bool premier = true;
            Bounds emprise = default;
            for (int i = 0; i < occultants.Count; i++)
            {
                Renderer r = occultants[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy
                    || !AUnSousMaillageOpaque(r))
                    continue;
                Bounds b = BornesMonde(r);
                if (premier) { emprise = b; premier = false; }
                else emprise.Encapsulate(b);
            }
            // Pruning runs before the empty check, so dead cache entries are freed even when
            // nothing casts a shadow.
            ElaguerLesCuissons();
            // Nothing to cast: the shadow is marked not ready and no buffer is recorded.
            if (premier) { Prete = false; return false; }

            // Targets must exist at their final size before their widths are used in the
            // projection math below.
            AssurerLesCartes(reglages);

            // — capture vue du soleil → profondeur —
            Vector3 n = repere.normale.normalized;
            // Gram–Schmidt step: removes the normal component from axeX, then builds axeZ as a
            // cross product and flips it to point the same way as the caller's axeZ. For n=(0,1,0)
            // and axeX=(1,0,0), the cross product gives (0,0,1); it is negated if repere.axeZ
            // points toward -Z.
            Vector3 ex = repere.axeX - n * Vector3.Dot(repere.axeX, n);
            Vector3 axeX = ex.normalized;
            Vector3 axeZ = Vector3.Cross(axeX, n);
            if (Vector3.Dot(axeZ, repere.axeZ) < 0f) axeZ = -axeZ;

            // Bits 0, 1 and 2 of c pick min or max on x, y and z; for example c=5 takes max.x,
            // min.y, max.z.
            for (int c = 0; c < 8; c++)
                coins[c] = new Vector3((c & 1) == 0 ? emprise.min.x : emprise.max.x,
                    (c & 2) == 0 ? emprise.min.y : emprise.max.y,
                    (c & 4) == 0 ? emprise.min.z : emprise.max.z);
            // Signed distances of the corners along n; distanceMin is the bottom of the bounds,
            // which serves as the shadow plane for both captures.
            float distanceMin = float.MaxValue, distanceMax = float.MinValue;
            for (int c = 0; c < 8; c++)
            {
                float d = Vector3.Dot(n, coins[c]);
                distanceMin = Mathf.Min(distanceMin, d); distanceMax = Mathf.Max(distanceMax, d);
            }
            // Thickness is floored so the scales derived from it never divide by zero for a flat
            // object.
            float epaisseur = Mathf.Max(1e-4f, distanceMax - distanceMin);
            // Slides the bounds centre along n down to distanceMin. A centre at distance 2 with
            // distanceMin 0.5 moves 1.5 units down.
            Vector3 centreAuSol = emprise.center - n * (Vector3.Dot(n, emprise.center) - distanceMin);

            // Half-extents of the footprint in the plane axes, floored at 1e-4 and then widened by
            // 35%. reculUtile adds a margin of 10% of the thickness on both sides of the height
            // range.
            float demiU = 1e-4f, demiV = 1e-4f;
            for (int c = 0; c < 8; c++)
            {
                demiU = Mathf.Max(demiU, Mathf.Abs(Vector3.Dot(axeX, coins[c] - centreAuSol)));
                demiV = Mathf.Max(demiV, Mathf.Abs(Vector3.Dot(axeZ, coins[c] - centreAuSol)));
            }
            demiU *= 1.35f; demiV *= 1.35f;
            float reculUtile = epaisseur * 0.1f;

            Vector3 versSoleil = versLaLumiere.normalized;
            // At elevation 30°, versSoleil becomes n×0.5 + horizontal×0.866. The value is clamped
            // to 1–89°, and a light parallel to n keeps its direction because it has no azimuth.
            if (reglages.elevationOmbre > 0.01f)
            {
                // Impose l'élévation du soleil au-dessus du plan en gardant son azimut.
                Vector3 horizontale = versSoleil - n * Vector3.Dot(n, versSoleil);
                if (horizontale.sqrMagnitude > 1e-6f)
                {
                    float radianes = Mathf.Deg2Rad *
                        Mathf.Clamp(reglages.elevationOmbre, 1f, 89f);
                    versSoleil = n * Mathf.Sin(radianes)
                        + horizontale.normalized * Mathf.Cos(radianes);
                }
            }
            // upSoleil points along the light's travel and is the depth axis of the sun view.
            // right is n with its component along the light removed; it falls back to axeZ when
            // the light is parallel to n.
            Vector3 upSoleil = -versSoleil;
            Vector3 right = n - upSoleil * Vector3.Dot(n, upSoleil);
            if (right.sqrMagnitude < 1e-6f) right = axeZ - upSoleil * Vector3.Dot(axeZ, upSoleil);
            right.Normalize();
            Vector3 fwd = Vector3.Cross(right, upSoleil);
            // Cosine between the normal and the direction toward the sun; it sets how far a point
            // slides along the light to reach the bottom plane.
            float az = -Vector3.Dot(n, upSoleil);
            float vMin = float.MaxValue, vMax = float.MinValue;
            float wMin = float.MaxValue, wMax = float.MinValue;
            float dMin = float.MaxValue, dMax = float.MinValue;
            // Samples sixteen points: the eight corners, then each corner moved along the light
            // down to the bottom plane, i.e. its shadow. A corner 2 units up with az=0.5 moves t=4
            // along upSoleil and drops 4×0.5=2. The 0.15 floor caps the slide at about 6.7 times
            // the height.
            for (int c = 0; c < 16; c++)
            {
                Vector3 p = coins[c & 7];
                if (c >= 8) { float t = (Vector3.Dot(n, p) - distanceMin) / Mathf.Max(0.15f, az); p += upSoleil * t; }
                float a = Vector3.Dot(fwd, p), b = Vector3.Dot(right, p), d = Vector3.Dot(upSoleil, p);
                vMin = Mathf.Min(vMin, a); vMax = Mathf.Max(vMax, a);
                wMin = Mathf.Min(wMin, b); wMax = Mathf.Max(wMax, b);
                dMin = Mathf.Min(dMin, d); dMax = Mathf.Max(dMax, d);
            }
            // Penumbra width per unit of depth: 2·tan(aperture/2). A 10° aperture gives 2×tan 5° ≈
            // 0.175. recul widens both half-sizes by the largest penumbra over the depth range.
            float eloigne = Mathf.Tan(Mathf.Deg2Rad * Mathf.Max(0.01f, reglages.ouvertureDegres) * 0.5f) * 2f;
            float etendue = Mathf.Max(1e-5f, dMax - dMin);
            float recul = etendue * eloigne * 0.5f;
            float moitieX = Mathf.Max(1e-5f, (vMax - vMin) * 0.5f + recul);
            float moitieY = Mathf.Max(1e-5f, (wMax - wMin) * 0.5f + recul);
            // Adds two texels of margin: at width 1024 the half-size grows by 2/1024 of itself.
            moitieX += 2f * moitieX / profondeur.width;
            moitieY += 2f * moitieY / profondeur.width;
            // Half the depth range, with 2% slack so the extreme points are not clipped by the
            // near and far planes.
            float ajoutEnDepth = etendue * 0.5f * 1.02f + 1e-4f;
            // Centre of the sampled points in light coordinates; the sun view is centred there so
            // the orthographic box is symmetric.
            float cx = (vMin + vMax) * 0.5f, cy = (wMin + wMax) * 0.5f, cz = (dMin + dMax) * 0.5f;
            Vector3 originereel = fwd * cx + right * cy + upSoleil * cz;

            // vueSoleil and proj frame all sixteen points seen along the light. vuePoint and
            // projPoint look along n from centreAuSol and cover the range from -reculUtile to
            // thickness+reculUtile.
            Matrix4x4 vueSoleil = Vue(fwd, right, upSoleil, originereel);
            Matrix4x4 proj = Matrix4x4.Ortho(-moitieX, moitieX, -moitieY, moitieY, -ajoutEnDepth, ajoutEnDepth);
            Matrix4x4 vuePoint = Vue(axeX, axeZ, n, centreAuSol);
            Matrix4x4 projPoint = Matrix4x4.Ortho(-demiU, demiU, -demiV, demiV, -reculUtile, epaisseur + reculUtile);

            tampon ??= new CommandBuffer { name = "UI2OmbrePortee" };
            tampon.Clear();
            niveauxMin = 0;
            tampon.SetRenderTarget(profondeur);
            // Cleared to white, i.e. the far end of the normalized range, so texels with no
            // occluder read as empty.
            tampon.ClearRenderTarget(false, true, Color.white);
            tampon.SetViewProjectionMatrices(vueSoleil, proj);
            // w holds the start of the depth range along the axis and IdEchelle the reciprocal of
            // its length, so the capture pass can map depth to 0–1.
            tampon.SetGlobalVector(IdAxe, new Vector4(upSoleil.x, upSoleil.y, upSoleil.z, cz - ajoutEnDepth));
            tampon.SetGlobalVector(IdEchelle, new Vector4(1f / (2f * ajoutEnDepth), 0, 0, 0));
            // Only the count from this sun pass decides Prete; the second pass draws the same
            // submeshes.
            int fragments = Dessiner(occultants, capture, 0);

            // — capture perpendiculaire au plan → hauteur au-dessus du plan —
            tampon.SetRenderTarget(dessous);
            // Second capture: the axis is now the plane normal, starting reculUtile below the
            // bottom of the bounds.
            tampon.ClearRenderTarget(false, true, Color.white);
            tampon.SetViewProjectionMatrices(vuePoint, projPoint);
            tampon.SetGlobalVector(IdAxe, new Vector4(n.x, n.y, n.z, distanceMin - reculUtile));
            tampon.SetGlobalVector(IdEchelle, new Vector4(1f / (epaisseur + reculUtile), 0, 0, 0));
            Dessiner(occultants, capture, 1);

            // Min-reduction chain: pass 2 halves the map until 1×1 or until twelve levels are
            // used. A 256 map gives 128, 64 … 1, i.e. eight levels; the last one is bound as
            // IdMin.
            RenderTargetIdentifier source = dessous;
            for (int taille = dessous.width; taille > 1 && niveauxMin < IdsMin.Length;)
            {
                int suivant = Mathf.Max(1, taille / 2);
                tampon.GetTemporaryRT(IdsMin[niveauxMin], suivant, suivant, 0, FilterMode.Point,
                    dessous.format, RenderTextureReadWrite.Linear);
                // Texel size and size of the level being read, not of the one being written.
                tampon.SetGlobalVector(IdTexelSource, new Vector4(1f / taille, 1f / taille,
                    taille, taille));
                tampon.Blit(source, IdsMin[niveauxMin], appliquer, 2);
                source = IdsMin[niveauxMin];
                niveauxMin++; taille = suivant;
            }
            tampon.SetGlobalTexture(IdMin, source);
            // Contact and wide heights, floored at 1e-4, and the ratio of the captured height
            // range to the real thickness.
            tampon.SetGlobalVector(IdSeuils, new Vector4(
                Mathf.Max(1e-4f, reglages.hauteurContact),
                Mathf.Max(1e-4f, reglages.hauteurLarge),
                (epaisseur + reculUtile) / epaisseur, 0f));
            // Mips are generated explicitly because Nouvelle turns automatic generation off.
            tampon.Blit(dessous, centre, appliquer, 3);
            tampon.GenerateMips(centre);
            tampon.Blit(dessous, occupation, appliquer, 1);
            tampon.GenerateMips(occupation);

            // — image sol —
            tampon.SetGlobalTexture(IdProfondeur, profondeur);
            // Everything below is read by ground pass 0: the three maps, the ground frame, the
            // footprint frame and the light projection.
            tampon.SetGlobalTexture(IdDessous, occupation);
            tampon.SetGlobalTexture(IdCentre, centre);
            tampon.SetGlobalVector(IdDessousTexel, new Vector4(1f / occupation.width, 1f / occupation.height,
                occupation.width, occupation.height));
            tampon.SetGlobalVector(IdSolO, repere.origine);
            // Half-axes of the ground quad, scaled by demiX and demiZ; w of IdCible is 1 when
            // recaler is set.
            tampon.SetGlobalVector(IdSolX, repere.axeX.normalized * repere.demiX);
            tampon.SetGlobalVector(IdSolZ, repere.axeZ.normalized * repere.demiZ);
            tampon.SetGlobalVector(IdSolN, new Vector4(n.x, n.y, n.z, epaisseur + reculUtile));
            tampon.SetGlobalVector(IdDesO, new Vector4(centreAuSol.x, centreAuSol.y, centreAuSol.z, reculUtile));
            tampon.SetGlobalVector(IdAxeX, axeX);
            tampon.SetGlobalVector(IdAxeZ, axeZ);
            tampon.SetGlobalVector(IdDesDemi, new Vector4(demiU, 0f, demiV, 0f));
            tampon.SetGlobalVector(IdCible, new Vector4(repere.cible.x, repere.cible.y, repere.cible.z,
                repere.recaler ? 1f : 0f));

            // Projection affine du monde vers la carte de profondeur vue du soleil : u, v et profondeur dans [0,1].
            float rx = 2f * moitieX, ry = 2f * moitieY, rz = 2f * ajoutEnDepth;
            // Each row gives a coordinate as dot(row, p) + w. A point at cx maps to u=0.5, and one
            // at cx+moitieX maps to u=1.
            tampon.SetGlobalVector(IdLumU, new Vector4(fwd.x / rx, fwd.y / rx, fwd.z / rx, 0.5f - cx / rx));
            tampon.SetGlobalVector(IdLumV, new Vector4(right.x / ry, right.y / ry, right.z / ry, 0.5f - cy / ry));
            tampon.SetGlobalVector(IdLumD, new Vector4(upSoleil.x / rz, upSoleil.y / rz, upSoleil.z / rz, -(cz - ajoutEnDepth) / rz));
            // One depth-map texel in UV. penombreMax converts the largest penumbra into UV width
            // units, the second value caps it at 0.25, and the third expresses 1.5 texels in
            // normalized depth units.
            float granularite = 1f / profondeur.width;
            float penombreMax = rz * eloigne / rx;
            tampon.SetGlobalVector(IdPenombre, new Vector4(penombreMax,
                Mathf.Min(0.25f, penombreMax), 1.5f * granularite * rx / rz, granularite));
            tampon.SetGlobalVector(IdContact, new Vector4(reglages.lodContact, reglages.lodLarge,
                reglages.forceContact, reglages.forceLarge));
            // A blur setting of 0.01 or below skips the blur passes and sets the flag in IdQualite
            // to 0.
            bool flouActif = reglages.flou > 0.01f;
            tampon.SetGlobalVector(IdQualite, new Vector4(Mathf.Clamp01(reglages.fonduBord),
                flouActif ? 1f : 0f, sol.width, sol.height));
            // Composes the ground shadow from the maps bound above.
            tampon.Blit(profondeur, sol, appliquer, 0);
            // Separable blur: a horizontal pass into a temporary texture, then a vertical pass
            // back into sol. The radius is half the setting, in texels.
            if (flouActif)
            {
                float rayon = reglages.flou * 0.5f;
                tampon.GetTemporaryRT(IdFlouTampon, sol.width, sol.height, 0, FilterMode.Bilinear,
                    sol.format, RenderTextureReadWrite.Linear);
                tampon.SetGlobalVector(IdFlou, new Vector4(rayon / sol.width, 0, 0, 0));
                tampon.Blit(sol, IdFlouTampon, appliquer, 4);
                tampon.SetGlobalVector(IdFlou, new Vector4(0, rayon / sol.height, 0, 0));
                tampon.Blit(IdFlouTampon, sol, appliquer, 4);
                tampon.ReleaseTemporaryRT(IdFlouTampon);
            }
            // Releases are recorded after every use, so the temporaries stay valid until the
            // buffer has run.
            for (int i = 0; i < niveauxMin; i++) tampon.ReleaseTemporaryRT(IdsMin[i]);
            // Executing the buffer changes the active render target; the previous target is
            // restored afterwards.
            var previous = RenderTexture.active;
            Graphics.ExecuteCommandBuffer(tampon);
            RenderTexture.active = previous;
            NombreDeCaptures++;
            // Drawing no submesh in the sun pass counts as failure even though the buffer ran.
            Prete = fragments > 0;
            return Prete;
            }
            catch (Exception e)
            {
                // Any exception during recording or execution is logged and leaves the shadow not
                // ready instead of propagating.
                Debug.LogWarning("[BBBUI2] UI2_OMBRE_PORTEE echec=" + e.GetType().Name + " " + e.Message + " consequence=ombre-absente");
                Prete = false;
                return false;
            }
            finally { chrono.Stop(); MsDernierRendu = chrono.Elapsed.TotalMilliseconds; }
        }

        /// <summary>
        /// Draws the opaque submeshes of each enabled, active occluder and returns how many draws
        /// were recorded. A skinned renderer uses its baked mesh (from BornesMonde) with the
        /// transform matrix when a cache entry exists. Otherwise DrawRenderer is used. Submesh
        /// count is capped by the number of materials.
        /// </summary>
        private int Dessiner(IList<Renderer> occultants, Material capture, int passe)
        {
            int fragments = 0;
            for (int i = 0; i < occultants.Count; i++)
            {
                Renderer r = occultants[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                Mesh maillage = null;
                var peau = r as SkinnedMeshRenderer;
                if (peau != null) maillage = peau.sharedMesh;
                else if (r.TryGetComponent<MeshFilter>(out var filtre)) maillage = filtre.sharedMesh;
                if (maillage == null) continue;
                Mesh cuit = null;
                if (peau != null && cuissons.TryGetValue(r, out var c) && c.maillage != null) cuit = c.maillage;
                r.GetSharedMaterials(materiauxDuRendu);
                int max = Mathf.Min((cuit != null ? cuit : maillage).subMeshCount, materiauxDuRendu.Count);
                for (int sous = 0; sous < max; sous++)
                {
                    Material m = materiauxDuRendu[sous];
                    // Render queues above 2500 (transparent range) are skipped, so only geometry
                    // and alpha-test materials cast shadows.
                    if (m == null || m.renderQueue > 2500) continue;
                    if (cuit != null) tampon.DrawMesh(cuit, r.transform.localToWorldMatrix, capture, sous, passe);
                    else tampon.DrawRenderer(r, capture, sous, passe);
                    fragments++;
                }
            }
            materiauxDuRendu.Clear();
            return fragments;
        }

        /// <summary>
        /// True as soon as one non-null material sits in queue 2500 or below; the loop stops at the
        /// first match.
        /// </summary>
        private bool AUnSousMaillageOpaque(Renderer r)
        {
            r.GetSharedMaterials(materiauxDuRendu);
            bool opaque = false;
            for (int i = 0; i < materiauxDuRendu.Count && !opaque; i++)
                opaque = materiauxDuRendu[i] != null && materiauxDuRendu[i].renderQueue <= 2500;
            materiauxDuRendu.Clear();
            return opaque;
        }

        /// <summary>
        /// Creates the entry on first use. The instant starts at MinValue so the first bake always
        /// scans vertices for bounds.
        /// </summary>
        private Cuisson CuissonDe(Renderer r)
        {
            if (!cuissons.TryGetValue(r, out var c))
            {
                c = new Cuisson
                {
                    maillage = new Mesh { name = "UI2OmbrePortee_Cuisson", hideFlags = HideFlags.HideAndDontSave },
                    instant = float.MinValue
                };
                cuissons[r] = c;
            }
            return c;
        }

        /// <summary>Empreinte des entrées du rendu : occultants, matériaux, os, repère et lumière.</summary>
        public ulong EmpreinteDesEntrees(IList<Renderer> occultants, Repere repere, Vector3 versLaLumiere)
        {
            // FNV-1a 64 bits.
            ulong h = FnvBase;
            // A null list hashes a count of -1, so it differs from an empty list.
            int n = occultants != null ? occultants.Count : -1;
            h = Melanger(h, n);
            for (int i = 0; i < n; i++)
            {
                Renderer r = occultants[i];
                // A null slot still mixes in a zero, so the position of each renderer in the list
                // affects the hash.
                if (r == null) { h = Melanger(h, 0); continue; }
                h = Melanger(h, r.GetInstanceID());
                // Enabled and active states are packed as bits 1 and 2, so toggling either changes
                // the hash.
                h = Melanger(h, (r.enabled ? 1 : 0) | (r.gameObject.activeInHierarchy ? 2 : 0));
                h = Melanger(h, r.transform.localToWorldMatrix);
                r.GetSharedMaterials(materiauxDuRendu);
                for (int s = 0; s < materiauxDuRendu.Count; s++)
                {
                    Material m = materiauxDuRendu[s];
                    h = Melanger(h, m != null ? m.GetInstanceID() : 0);
                    h = Melanger(h, m != null ? m.renderQueue : 0);
                }
                materiauxDuRendu.Clear();
                // Skinned renderers also hash the mesh ID, each bone's matrix and every blend
                // shape weight, because each of these moves the baked vertices.
                var sk = r as SkinnedMeshRenderer;
                if (sk != null)
                {
                    // Le maillage, la pose de chaque os et les poids de blend shapes entrent dans l'empreinte.
                    Mesh mesh = sk.sharedMesh;
                    int idMesh = mesh != null ? mesh.GetInstanceID() : 0;
                    h = Melanger(h, idMesh);
                    Transform[] os = OsDe(sk, idMesh);
                    bool osIncomplet = false;
                    for (int b = 0; b < os.Length; b++)
                    {
                        Transform t = os[b];
                        // A destroyed bone compares equal to null under Unity's overloaded ==
                        // while its reference is not null. In that case the cached array is
                        // dropped so OsDe fetches peau.bones again on the next call.
                        if (t == null) { osIncomplet |= !ReferenceEquals(t, null); h = Melanger(h, 0); continue; }
                        h = Melanger(h, t.localToWorldMatrix);
                    }
                    if (osIncomplet) CuissonDe(sk).os = null;
                    int chap = mesh != null ? mesh.blendShapeCount : 0;
                    for (int b = 0; b < chap; b++) h = Melanger(h, sk.GetBlendShapeWeight(b));
                }
                else h = Melanger(h, r.TryGetComponent<MeshFilter>(out var filtre) && filtre.sharedMesh != null
                    ? filtre.sharedMesh.GetInstanceID() : 0);
            }
            h = Melanger(h, repere.origine);
            h = Melanger(h, repere.axeX);
            h = Melanger(h, repere.axeZ);
            h = Melanger(h, repere.normale);
            h = Melanger(h, repere.demiX);
            h = Melanger(h, repere.demiZ);
            h = Melanger(h, repere.cible);
            h = Melanger(h, repere.recaler ? 1 : 0);
            h = Melanger(h, versLaLumiere);
            return h;
        }

        /// <summary>
        /// Returns the cached bone array, fetching peau.bones again only when the mesh ID changed
        /// or the cache was cleared. Calling it creates a cache entry and its baked mesh if none
        /// exists.
        /// </summary>
        private Transform[] OsDe(SkinnedMeshRenderer peau, int idMaillage)
        {
            Cuisson cuisson = CuissonDe(peau);
            if (cuisson.os == null || cuisson.maillageDesOs != idMaillage)
            {
                cuisson.os = peau.bones;
                cuisson.maillageDesOs = idMaillage;
            }
            return cuisson.os;
        }

        /// <summary>
        /// FNV-1a applied per 32-bit word instead of per byte: the uint cast zero-extends the
        /// value, which is XORed in before multiplying.
        /// </summary>
        private static ulong Melanger(ulong h, int v) { return (h ^ (uint)v) * FnvPremier; }
        /// <summary>
        /// Explicit layout overlays float and int so a float is hashed by its exact bits; 0 and -0
        /// therefore hash differently.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct BitsDeFlottant { [FieldOffset(0)] public float valeur; [FieldOffset(0)] public int bits; }
        private static ulong Melanger(ulong h, float v)
        {
            BitsDeFlottant b = new BitsDeFlottant { valeur = v };
            return Melanger(h, b.bits);
        }
        private static ulong Melanger(ulong h, Vector3 v) { return Melanger(Melanger(Melanger(h, v.x), v.y), v.z); }
        /// <summary>
        /// Mixes the sixteen entries row by row.
        /// </summary>
        private static ulong Melanger(ulong h, Matrix4x4 m)
        {
            h = Melanger(Melanger(Melanger(Melanger(h, m.m00), m.m01), m.m02), m.m03);
            h = Melanger(Melanger(Melanger(Melanger(h, m.m10), m.m11), m.m12), m.m13);
            h = Melanger(Melanger(Melanger(Melanger(h, m.m20), m.m21), m.m22), m.m23);
            return Melanger(Melanger(Melanger(Melanger(h, m.m30), m.m31), m.m32), m.m33);
        }

        /// <summary>
        /// maillage is the latest bake; locales holds its bounds as of the last vertex scan taken
        /// at instant; os holds the cached bones and maillageDesOs the mesh ID they were read for.
        /// </summary>
        private sealed class Cuisson
        {
            public Mesh maillage;
            public Bounds locales;
            public float instant;
            public Transform[] os;
            public int maillageDesOs;
        }

        /// <summary>
        /// Sizes are requested values: profondeur is rounded up to a power of two in 16–2048,
        /// dessous likewise in 16–1024, and the ground size is clamped to 8–1024. elevationOmbre
        /// and flou at 0.01 or below turn their effect off.
        /// </summary>
        public struct Reglages
        {
            public int profondeur;
            public int dessous;
            public int solLargeur;
            public int solHauteur;
            public float ouvertureDegres;
            public float hauteurContact;
            public float hauteurLarge;
            public float lodContact;
            public float lodLarge;
            public float forceContact;
            public float forceLarge;
            public float fonduBord;
            public float elevationOmbre;
            public float flou;
        }

        /// <summary>
        /// demiX and demiZ must be positive, otherwise Rendre returns false. The axes and normal
        /// need not be unit length or orthogonal, since Rendre normalizes and rebuilds them.
        /// </summary>
        public struct Repere
        {
            public Vector3 origine;
            public Vector3 axeX;
            public Vector3 axeZ;
            public Vector3 normale;
            public float demiX;
            public float demiZ;
            public Vector3 cible;
            public bool recaler;
        }

        /// <summary>
        /// Non-skinned renderers use Renderer.bounds. Skinned ones are baked on every call, so
        /// Dessiner draws the current pose, but vertices are rescanned for bounds at most every 0.5
        /// s in play mode and on every call in edit mode. The eight corners of the local box are
        /// transformed to world space.
        /// </summary>
        private Bounds BornesMonde(Renderer r)
        {
            if (!(r is SkinnedMeshRenderer peau) || peau.sharedMesh == null) return r.bounds;
            Cuisson c = CuissonDe(r);
            float now = Time.realtimeSinceStartup;
            peau.BakeMesh(c.maillage, false);
            if (!Application.isPlaying || now - c.instant >= 0.5f)
            {
                c.maillage.GetVertices(sommetsCuits);
                // An empty bake falls back to Renderer.bounds without updating the timestamp, so
                // the next call scans again.
                if (sommetsCuits.Count == 0) return r.bounds;
                Vector3 min = sommetsCuits[0], max = sommetsCuits[0];
                for (int i = 1; i < sommetsCuits.Count; i++) { min = Vector3.Min(min, sommetsCuits[i]); max = Vector3.Max(max, sommetsCuits[i]); }
                sommetsCuits.Clear();
                c.locales = new Bounds((min + max) * 0.5f, max - min); c.instant = now;
            }
            Matrix4x4 m = peau.transform.localToWorldMatrix;
            Bounds l = c.locales;
            var b = new Bounds(m.MultiplyPoint3x4(l.center), Vector3.zero);
            for (int k = 0; k < 8; k++) b.Encapsulate(m.MultiplyPoint3x4(new Vector3((k & 1) == 0 ? l.min.x : l.max.x, (k & 2) == 0 ? l.min.y : l.max.y, (k & 4) == 0 ? l.min.z : l.max.z)));
            return b;
        }

        /// <summary>
        /// Runs only once the cache holds 24 entries. Renderers that were destroyed compare equal
        /// to null, are gathered first (the dictionary cannot change while it is enumerated), and
        /// then have their baked meshes destroyed.
        /// </summary>
        private void ElaguerLesCuissons()
        {
            if (cuissons.Count < 24) return;
            foreach (var paire in cuissons) if (paire.Key == null) cuissonsMortes.Add(paire.Key);
            foreach (var r in cuissonsMortes)
            {
                if (cuissons.TryGetValue(r, out var c) && c.maillage != null) DetruireLeMaillage(c.maillage);
                cuissons.Remove(r);
            }
            cuissonsMortes.Clear();
        }

        /// <summary>
        /// Destroy is deferred and only allowed in play mode; edit mode needs DestroyImmediate.
        /// </summary>
        private static void DetruireLeMaillage(Mesh m)
        {
            if (Application.isPlaying) UnityEngine.Object.Destroy(m);
            else UnityEngine.Object.DestroyImmediate(m);
        }

        /// <summary>
        /// World-to-view matrix: rows are the basis vectors with translation −dot(axis, centre).
        /// The forward row is negated because Unity view space looks down −Z.
        /// </summary>
        private static Matrix4x4 Vue(Vector3 droite, Vector3 haut, Vector3 avant, Vector3 centre)
        {
            var m = Matrix4x4.identity;
            m.SetRow(0, new Vector4(droite.x, droite.y, droite.z, -Vector3.Dot(droite, centre)));
            m.SetRow(1, new Vector4(haut.x, haut.y, haut.z, -Vector3.Dot(haut, centre)));
            m.SetRow(2, new Vector4(-avant.x, -avant.y, -avant.z, Vector3.Dot(avant, centre)));
            m.SetRow(3, new Vector4(0, 0, 0, 1));
            return m;
        }

        private void AssurerLesCartes(Reglages r)
        {
            ResoudreLesFormats();
            RenderTextureFormat format = formatDeDistance;
            // For example, 700 rounds up to 1024 and 3000 is capped at 2048. A map is recreated
            // only when its width changes.
            int taille = Mathf.Clamp(Mathf.NextPowerOfTwo(Mathf.Max(16, r.profondeur)), 16, 2048);
            if (profondeur == null || profondeur.width != taille)
            {
                Liberer(ref profondeur);
                profondeur = Nouvelle("UI2OmbrePortee_Profondeur", taille, taille, format, FilterMode.Point, false);
            }
            // dessous, occupation and centre are always recreated together; centre is half the
            // size, so 300 gives 512 and 256.
            int petite = Mathf.Clamp(Mathf.NextPowerOfTwo(Mathf.Max(16, r.dessous)), 16, 1024);
            if (dessous == null || dessous.width != petite)
            {
                Liberer(ref dessous);
                Liberer(ref occupation);
                Liberer(ref centre);
                dessous = Nouvelle("UI2OmbrePortee_Dessous", petite, petite, format, FilterMode.Point, false);
                occupation = Nouvelle("UI2OmbrePortee_Occupation", petite, petite, RenderTextureFormat.ARGB32, FilterMode.Trilinear, true);
                centre = Nouvelle("UI2OmbrePortee_Centre", petite / 2, petite / 2, formatDeMoyenne, FilterMode.Bilinear, true);
            }
            int largeur = Mathf.Clamp(r.solLargeur, 8, 1024);
            int hauteur = Mathf.Clamp(r.solHauteur, 8, 1024);
            if (sol == null || sol.width != largeur || sol.height != hauteur)
            {
                Liberer(ref sol);
                sol = Nouvelle("UI2OmbrePortee_Sol", largeur, hauteur, RenderTextureFormat.ARGB32, FilterMode.Bilinear, false);
                // A new ground texture has no content, so the shadow is not ready until the next
                // successful render.
                Prete = false;
            }
        }

        /// <summary>
        /// Picks the first candidate that supports both rendering and blending, or ARGB32 if none
        /// does. ARGBHalf is used for centre when supported; the choice is made once per process.
        /// </summary>
        private static void ResoudreLesFormats()
        {
            if (formatsResolus) return;
            formatDeDistance = RenderTextureFormat.ARGB32;
            foreach (RenderTextureFormat candidat in FormatsDeDistance)
                if (SystemInfo.SupportsRenderTextureFormat(candidat) &&
                    SystemInfo.SupportsBlendingOnRenderTextureFormat(candidat)) { formatDeDistance = candidat; break; }
            formatDeMoyenne = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf) ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;
            formatsResolus = true;
        }

        private static RenderTexture Nouvelle(string nom, int largeur, int hauteur,
            RenderTextureFormat format, FilterMode filtre, bool mips)
        {
            // Linear, clamped, with no depth buffer and no MSAA. Mips are only generated by
            // explicit calls, and the object is hidden and never saved with the scene.
            var rt = new RenderTexture(largeur, hauteur, 0, format, RenderTextureReadWrite.Linear)
            {
                name = nom, filterMode = filtre, wrapMode = TextureWrapMode.Clamp,
                useMipMap = mips, autoGenerateMips = false, antiAliasing = 1,
                hideFlags = HideFlags.HideAndDontSave
            };
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Frees every GPU resource and baked mesh; a later Rendre recreates them, since
        /// AssurerLesCartes and the lazy buffer creation rebuild what is null.
        /// </summary>
        public void Liberer()
        {
            Liberer(ref profondeur); Liberer(ref dessous); Liberer(ref occupation); Liberer(ref centre); Liberer(ref sol);
            if (tampon != null) { tampon.Release(); tampon = null; }
            foreach (var c in cuissons.Values) if (c.maillage != null) DetruireLeMaillage(c.maillage);
            cuissons.Clear();
            Prete = false;
        }

        /// <summary>
        /// Releases the GPU memory, destroys the object by the same play/edit rule as meshes, and
        /// nulls the field so a repeated call does nothing.
        /// </summary>
        private static void Liberer(ref RenderTexture rt)
        {
            if (rt == null) return;
            rt.Release();
            if (Application.isPlaying) UnityEngine.Object.Destroy(rt);
            else UnityEngine.Object.DestroyImmediate(rt);
            rt = null;
        }
    }
}
