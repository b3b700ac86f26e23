/*
 * Renders a showcase backdrop as one quad with a private copy of the shared DioramaDeVitrine
 * material, and keeps that copy's shader properties in step with the layout. OnEnable creates the
 * copy, then pushes the palette from UI2Clair.Vitrine, the orbs and the size. LateUpdate then
 * re-tracks the feet point and the breathing switch, writing only on change. Aviver and Teinter
 * animate the pool strength and the rank light through DOTween. A static list of enabled instances
 * lets DuDessus find the one in the topmost menu.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [ExecuteAlways]
    [RequireComponent(typeof(CanvasRenderer))]
    [DisallowMultipleComponent]
    public sealed class UI2DioramaDeVitrine : MaskableGraphic
    {
        public const string NomDuMateriau = "DioramaDeVitrine";

        public const int OrbesMax = 5;

        /// <summary>
        /// When set, the feet point, height and shadow follow this stage's box. Otherwise repere is
        /// used, then piedsParDefaut.
        /// </summary>
        public UI2CreatureStage vitrine;
        [Tooltip("La largeur du SOL sous les pieds (repère de la boîte de la vitrine) : celle du socle peint que le diorama remplace (fiche 500, fête 420) ; 0 sans socle d'avant. Les mini-scènes de l'aperçu y gardent leur place au repos (`CadrageDeLaScene`).")]
        public float largeurDuSol;
        public RectTransform repere;

        /// <summary>
        /// Feet point in the quad's 0–1 UV space, used when neither vitrine nor repere provides
        /// one.
        /// </summary>
        public Vector2 piedsParDefaut = new Vector2(0.5f, 0.22f);
        /// <summary>
        /// At most OrbesMax entries are used. x and y reach the shader as given, z is raised to at
        /// least 10, and w is rounded to an index into the orb palette.
        /// </summary>
        public Vector4[] orbes = new Vector4[0];

        /// <summary>
        /// The -1 sentinels here and below never match a real value, so the first write of each
        /// property always goes through.
        /// </summary>
        private float respirationPosee = -1f;

        private Vector2 piedsPoses = new Vector2(-1f, -1f);
        private float hauteurPosee = -1f;
        private float ombrePosee = -1f;
        /// <summary>
        /// Rank set by Teinter. -1 means no rank yet, and in that case PoserLesParametres resets
        /// the colour to the neutral light.
        /// </summary>
        private int rangPose = -1;

        private Material instance;

        private static readonly List<UI2DioramaDeVitrine> actifs = new List<UI2DioramaDeVitrine>(4);
        private static readonly Vector3[] coins = new Vector3[4];
        private DG.Tweening.Tween teinte;

        private readonly Vector4[] positionsDesOrbes = new Vector4[OrbesMax];
        private readonly Vector4[] teintesDesOrbes = new Vector4[OrbesMax];

        private Vector2 taillePosee;

        private DG.Tweening.Tween avivement;
        private float avivementPose;

        private static readonly int IdCentre = Shader.PropertyToID("_Centre");
        private static readonly int IdFlaque = Shader.PropertyToID("_Flaque");
        private static readonly int IdOmbre = Shader.PropertyToID("_Ombre");
        private static readonly int IdBords = Shader.PropertyToID("_Bords");
        private static readonly int IdTaille = Shader.PropertyToID("_Taille");
        private static readonly int IdFondHaut = Shader.PropertyToID("_FondHaut");
        private static readonly int IdFondBas = Shader.PropertyToID("_FondBas");
        private static readonly int IdFondu = Shader.PropertyToID("_Fondu");
        private static readonly int IdHalo = Shader.PropertyToID("_Halo");
        private static readonly int IdLumiere = Shader.PropertyToID("_Lumiere");
        private static readonly int IdSol = Shader.PropertyToID("_Sol");
        private static readonly int IdRarete = Shader.PropertyToID("_Rarete");
        private static readonly int IdCyclo = Shader.PropertyToID("_Cyclo");
        private static readonly int IdMur = Shader.PropertyToID("_Mur");
        private static readonly int IdOrbeNombre = Shader.PropertyToID("_OrbeNombre");
        private static readonly int IdOrbePos = Shader.PropertyToID("_OrbePos");
        private static readonly int IdOrbeCol = Shader.PropertyToID("_OrbeCol");
        private static readonly int IdRespire = Shader.PropertyToID("_Respire");
        private static readonly int IdOrbePeriode = Shader.PropertyToID("_OrbePeriode");

        public static int NombreDActifs { get { return actifs.Count; } }

        /// <summary>
        /// Returns the enabled, unculled instance with a live material whose nearest UI2MenuBase
        /// parent has the highest sibling index. Instances without such a parent rank -1 but can
        /// still win. Destroyed entries are pruned along the way. Because the scan runs from the
        /// end with a strict comparison, a tie goes to the most recently registered instance.
        /// Returns null if none qualifies.
        /// </summary>
        public static UI2DioramaDeVitrine DuDessus()
        {
            UI2DioramaDeVitrine plusLHaut = null;
            int rangMax = int.MinValue;
            for (int i = actifs.Count - 1; i >= 0; i--)
            {
                UI2DioramaDeVitrine candidat = actifs[i];
                if (candidat == null)
                {
                    actifs.RemoveAt(i);
                    continue;
                }

                if (!candidat.isActiveAndEnabled || candidat.instance == null || candidat.canvasRenderer == null || candidat.canvasRenderer.cull)
                {
                    continue;
                }

                UI2MenuBase hote = candidat.GetComponentInParent<UI2MenuBase>();
                int rangCandidat = hote != null ? hote.transform.GetSiblingIndex() : -1;
                if (rangCandidat > rangMax)
                {
                    rangMax = rangCandidat;
                    plusLHaut = candidat;
                }
            }
            return plusLHaut;
        }

        /// <summary>
        /// Gives this rect's screen area in 0–1 viewport coordinates. With a camera on the root
        /// canvas, the corners go through WorldToViewportPoint. Otherwise world coordinates are
        /// pixels, so they are divided by the screen size. Fails without a canvas, without a usable
        /// screen size, or for an empty box.
        /// </summary>
        public bool TryBoiteNormalisee(out Rect boite)
        {
            boite = default;
            Canvas canvas = base.canvas;
            if (canvas == null)
            {
                return false;
            }

            Canvas canvasRacine = canvas.rootCanvas;
            Camera cameraUv = canvasRacine != null && canvasRacine.renderMode != RenderMode.ScreenSpaceOverlay ? canvasRacine.worldCamera : null;
            if (cameraUv == null && (Screen.width <= 0 || Screen.height <= 0))
            {
                return false;
            }

            rectTransform.GetWorldCorners(coins);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                Vector2 vp = cameraUv != null ? (Vector2)cameraUv.WorldToViewportPoint(coins[i]) : new Vector2(coins[i].x / Screen.width, coins[i].y / Screen.height);
                min = Vector2.Min(min, vp);
                max = Vector2.Max(max, vp);
            }

            boite = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            return boite.width > 0f && boite.height > 0f;
        }

        /// <summary>
        /// Builds the material copy only once. If the shared template is missing, it logs a warning
        /// and leaves instance null, which turns every later property write into a no-op.
        /// </summary>
        private void AssurerLeMateriau()
        {
            if (instance != null)
            {
                return;
            }

            Material gabarit = UI2Surface.MateriauPartage(NomDuMateriau);
            if (gabarit == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_DIORAMA_SANS_MATERIAU nom=DioramaDeVitrine consequence=diorama-eteint", this);
                return;
            }

            instance = new Material(gabarit)
            {
                name = "DioramaDeVitrine (instance)",
                hideFlags = HideFlags.DontSave,
            };
            SetMaterialDirty();
        }

        /// <summary>
        /// Hands the Graphic the private copy once it exists, so the properties set here reach the
        /// rendered quad.
        /// </summary>
        public override Material material
        {
            get { return instance != null ? instance : base.material; }
            set { base.material = value; }
        }

        /// <summary>
        /// Re-sends the whole palette. When only repere drives the layout, flaque.z and cyclo.w are
        /// zeroed; with neither vitrine nor repere, the wall's w is zeroed instead. Ends with the
        /// orbs, the size and a forced feet update.
        /// </summary>
        public void PoserLesParametres()
        {
            if (instance == null)
            {
                return;
            }

            instance.SetColor(IdFondHaut, UI2Clair.Vitrine.DioramaFondHaut);
            instance.SetColor(IdFondBas, UI2Clair.Vitrine.DioramaFondBas);
            instance.SetColor(IdLumiere, UI2Clair.Vitrine.DioramaLumiereNeutre);
            instance.SetColor(IdSol, UI2Clair.Vitrine.DioramaSol);
            instance.SetVector(IdRarete, UI2Clair.Vitrine.DioramaRarete);
            if (rangPose < 0)
            {
                Color lumiereAuRepos = LumiereDuRang(-1);
                if (color != lumiereAuRepos)
                {
                    color = lumiereAuRepos;
                }
            }
            Vector4 flaque = UI2Clair.Vitrine.DioramaFlaque;
            if (vitrine == null && repere != null)
            {
                flaque.z = 0f;
            }

            instance.SetVector(IdFlaque, flaque);
            Vector4 cyclo = UI2Clair.Vitrine.DioramaCyclo;
            if (vitrine == null && repere != null)
            {
                cyclo.w = 0f;
            }

            instance.SetVector(IdCyclo, cyclo);
            Vector4 mur = UI2Clair.Vitrine.DioramaMur;
            if (vitrine == null && repere == null)
            {
                mur.w = 0f;
            }

            instance.SetVector(IdMur, mur);
            PoserLesOrbes();
            instance.SetVector(IdBords, new Vector4(40f, 8f, 0f, 0f));
            Vector2 fondu = UI2Clair.Vitrine.DioramaFondu;
            instance.SetVector(IdFondu, new Vector4(fondu.x, fondu.y, 0f, 0f));
            instance.SetVector(IdHalo, UI2Clair.Vitrine.DioramaHalo);

            piedsPoses = new Vector2(-1f, -1f);
            PoserLaTaille();
            SuivreLesPieds(true);
        }

        private void PoserLaTaille()
        {
            if (instance == null)
            {
                return;
            }

            // Skips changes under half a unit (0.25 squared) to avoid rewriting the size on
            // rounding noise. The size sent is at least 1 on each axis.
            Vector2 tailleMeshCourante = rectTransform.rect.size;
            if ((tailleMeshCourante - taillePosee).sqrMagnitude < 0.25f)
            {
                return;
            }

            taillePosee = tailleMeshCourante;
            instance.SetVector(IdTaille, new Vector4(Mathf.Max(1f, tailleMeshCourante.x), Mathf.Max(1f, tailleMeshCourante.y), 0f, 0f));
        }

        /// <summary>
        /// Runs every frame, in edit mode too because of ExecuteAlways; both calls write only when
        /// their value has changed.
        /// </summary>
        private void LateUpdate()
        {
            SuivreLesPieds(false);
            PoserLaRespiration();
        }

        /// <summary>
        /// Tweens the brightening part toward 1 or 0 over about 0.1 s on unscaled time. Outside
        /// play mode, or with a zero duration, the change applies at once.
        /// </summary>
        public void Aviver(bool avive)
        {
            if (instance == null)
            {
                return;
            }

            float partVoulue = avive ? 1f : 0f;
            avivement = UI2Motion.TuerLeTween(avivement);
            float duree = Application.isPlaying ? UI2Motion.Duree(0.100f) : 0f;
            if (duree <= 0f)
            {
                PoserLAvivement(partVoulue);
                return;
            }

            avivement = DOTween.To(() => avivementPose, PoserLAvivement, partVoulue, duree)
                .SetUpdate(true).OnComplete(() => avivement = null);
        }

        private void PoserLAvivement(float part)
        {
            avivementPose = part;
            if (instance == null)
            {
                return;
            }

            Vector4 flaque = UI2Clair.Vitrine.DioramaFlaque;
            if (vitrine == null && repere != null)
            {
                flaque.z = 0f;
            }

            // At full brightening the pool strength is 1.6 times the palette value; at 0 it is
            // left unchanged.
            flaque.z *= 1f + 0.6f * part;
            instance.SetVector(IdFlaque, flaque);
        }

        private void PoserLesOrbes()
        {
            if (instance == null)
            {
                return;
            }

            Color[] teintes = UI2Clair.Vitrine.DioramaOrbesTeintes;
            int nombre = orbes != null ? Mathf.Min(orbes.Length, OrbesMax) : 0;
            for (int i = 0; i < OrbesMax; i++)
            {
                if (i < nombre)
                {
                    Vector4 roster = orbes[i];
                    // w holds a per-slot phase offset that grows by 2.39996307 for each index, so
                    // slot 0 starts at 0.
                    positionsDesOrbes[i] = new Vector4(roster.x, roster.y, Mathf.Max(10f, roster.z), i * 2.39996307f);
                    // The palette index is the rounded w clamped into range, so 1.6 picks entry 2
                    // and out-of-range values take the nearest end. An empty palette yields white.
                    Color teinte = teintes.Length != 0 ? teintes[Mathf.Clamp(Mathf.RoundToInt(roster.w), 0, teintes.Length - 1)] : Color.white;
                    teintesDesOrbes[i] = new Vector4(teinte.r, teinte.g, teinte.b, teinte.a);
                }
                else
                {
                    // Unused slots are zeroed, and the shader learns the live count through
                    // _OrbeNombre.
                    positionsDesOrbes[i] = Vector4.zero;
                    teintesDesOrbes[i] = Vector4.zero;
                }
            }

            instance.SetVectorArray(IdOrbePos, positionsDesOrbes);
            instance.SetVectorArray(IdOrbeCol, teintesDesOrbes);
            instance.SetFloat(IdOrbeNombre, nombre);
            instance.SetFloatArray(IdOrbePeriode, UI2Mouvement.Repos.OrbesPeriode);
            // Resetting the sentinel makes the breathing flag go out again even if its value is
            // unchanged.
            respirationPosee = -1f;
            PoserLaRespiration();
        }

        public void PoserLaRespiration()
        {
            if (instance == null)
            {
                return;
            }

            // Breathing is on only when motion is animated, the regime is Complet and there is at
            // least one orb.
            float respirant = UI2Mouvement.Anime && UI2Motion.RegimeClair == UI2Motion.Regime.Complet && orbes != null && orbes.Length != 0 ? 1f : 0f;
            if (Mathf.Abs(respirant - respirationPosee) < 0.001f)
            {
                return;
            }

            respirationPosee = respirant;
            instance.SetFloat(IdRespire, respirant);
        }

        public void SuivreMaintenant()
        {
            SuivreLesPieds(true);
        }

        /// <summary>
        /// Maps a local point into rect's 0–1 space, with the size floored at 0.001 so the division
        /// is never by zero. For a rect spanning x from -100 to 100, local x = 0 gives 0.5.
        /// </summary>
        public static Vector2 UvDuPoint(Rect rect, Vector2 local)
        {
            float largeur = Mathf.Max(0.001f, rect.width);
            float hauteur = Mathf.Max(0.001f, rect.height);
            return new Vector2((local.x - rect.xMin) / largeur, (local.y - rect.yMin) / hauteur);
        }

        private void SuivreLesPieds(bool force)
        {
            if (instance == null)
            {
                return;
            }

            Vector2 pieds = piedsParDefaut;
            float hauteur = 0f;
            if (vitrine != null)
            {
                RectTransform boite = vitrine.Boite();
                // With a nominal root, the feet are that root. The height is the UV distance from
                // the feet up to a point one box height above the root, and it is never negative.
                if (boite != null && vitrine.TryRacineNominale(out Vector2 racine, out float _))
                {
                    Vector3 sol = boite.TransformPoint(new Vector3(racine.x, racine.y, 0f));
                    pieds = UvDuPoint(rectTransform.rect, rectTransform.InverseTransformPoint(sol));
                    Vector3 toit = boite.TransformPoint(new Vector3(racine.x, racine.y + boite.rect.height, 0f));
                    hauteur = Mathf.Max(0f, UvDuPoint(rectTransform.rect, rectTransform.InverseTransformPoint(toit)).y - pieds.y);
                }
                else if (boite != null)
                {
                    // Without a root, the feet sit at the box centre, 12% of its height above its
                    // bottom.
                    Vector3 sol = boite.TransformPoint(new Vector3(boite.rect.center.x, boite.rect.yMin + boite.rect.height * 0.12f, 0f));
                    pieds = UvDuPoint(rectTransform.rect, rectTransform.InverseTransformPoint(sol));
                }
            }
            else if (repere != null)
            {
                Vector3 bas = repere.TransformPoint(new Vector3(repere.rect.center.x, repere.rect.yMin, 0f));
                pieds = UvDuPoint(rectTransform.rect, rectTransform.InverseTransformPoint(bas));
                // With repere alone, the feet are its bottom centre, lowered by 0.06 of the quad's
                // height.
                pieds.y -= 0.06f;
            }

            Vector2 ombre = UI2Clair.Vitrine.DioramaOmbre;
            // The shadow shows only while the stage's own GameObject is active; otherwise an
            // intensity of 0 is sent.
            float intensiteOmbre = vitrine != null && vitrine.gameObject.activeSelf ? ombre.y : 0f;
            // An unforced call skips the write when feet, height and shadow are all within tiny
            // tolerances of the last values sent.
            if (!force && (pieds - piedsPoses).sqrMagnitude < 1e-07f && Mathf.Abs(hauteur - hauteurPosee) < 0.0001f && Mathf.Abs(intensiteOmbre - ombrePosee) < 1e-05f)
            {
                return;
            }

            piedsPoses = pieds;
            hauteurPosee = hauteur;
            ombrePosee = intensiteOmbre;
            instance.SetVector(IdCentre, new Vector4(pieds.x, pieds.y, hauteur, 0f));
            instance.SetVector(IdOmbre, new Vector4(pieds.x, pieds.y, ombre.x, intensiteOmbre));
            // In stage-only layouts the wall follows the shadow: its w is zeroed whenever the
            // shadow is off.
            if (vitrine != null && repere == null)
            {
                Vector4 mur = UI2Clair.Vitrine.DioramaMur;
                if (intensiteOmbre <= 0f)
                {
                    mur.w = 0f;
                }

                instance.SetVector(IdMur, mur);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            AssurerLeMateriau();
            PoserLesParametres();
            if (!actifs.Contains(this))
            {
                actifs.Add(this);
            }
        }

        /// <summary>
        /// Tweens are killed and the brightening part is reset here. On re-enable,
        /// PoserLesParametres then writes the unbrightened pool strength.
        /// </summary>
        protected override void OnDisable()
        {
            actifs.Remove(this);
            teinte = UI2Motion.TuerLeTween(teinte);
            avivement = UI2Motion.TuerLeTween(avivement);
            avivementPose = 0f;
            base.OnDisable();
        }

        /// <summary>
        /// Builds a single quad with UVs running 0–1 across the rect, the same space UvDuPoint and
        /// the feet properties use. The vertex colour carries the rank light that Teinter sets;
        /// _Lumiere does not carry it.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = rectTransform.rect;
            Color32 teinte = color;
            vh.AddVert(new Vector3(rect.xMin, rect.yMin), teinte, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(rect.xMin, rect.yMax), teinte, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(rect.xMax, rect.yMax), teinte, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(rect.xMax, rect.yMin), teinte, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// The material copy belongs to this component, so it is destroyed here. Destroy only works
        /// in play mode, hence DestroyImmediate otherwise.
        /// </summary>
        protected override void OnDestroy()
        {
            teinte = UI2Motion.TuerLeTween(teinte);
            avivement = UI2Motion.TuerLeTween(avivement);
            if (instance != null)
            {
                if (Application.isPlaying)
                {
                    Object.Destroy(instance);
                }
                else
                {
                    Object.DestroyImmediate(instance);
                }

                instance = null;
            }

            base.OnDestroy();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            PoserLaTaille();
        }

        public Vector2 PiedsPoses { get { return piedsPoses; } }

        public float OmbrePosee { get { return ombrePosee; } }

        public int RangPose { get { return rangPose; } }

        /// <summary>
        /// A rank of 0 or below gives the neutral light, and higher ranks give the rarity colour.
        /// Alpha is always forced to 1.
        /// </summary>
        public static Color LumiereDuRang(int rang)
        {
            Color lumiere = rang <= 0 ? UI2Clair.Vitrine.DioramaLumiereNeutre : UI2Clair.Rarete.De(rang);
            lumiere.a = 1f;
            return lumiere;
        }

        /// <summary>
        /// Does nothing when the rank is unchanged and no tint tween is running. Otherwise it
        /// records the rank and moves the vertex colour to that rank's light over about 0.35 s,
        /// with cubic easing on unscaled time. The change is instant when not animated or outside
        /// play mode.
        /// </summary>
        public void Teinter(int rang, bool anime)
        {
            if (rang == rangPose && teinte == null)
            {
                return;
            }

            rangPose = rang;
            Color cible = LumiereDuRang(rang);
            teinte = UI2Motion.TuerLeTween(teinte);
            float duree = anime && Application.isPlaying ? UI2Motion.Duree(0.350f) : 0f;
            if (duree <= 0f)
            {
                color = cible;
                return;
            }

            teinte = DOTween.To(() => color, c => color = c, cible, duree)
                .SetEase(Ease.InOutCubic).SetUpdate(true)
                .OnComplete(() => teinte = null);
        }
    }
}
