using static SOLVEDEX.UI2.UI2Clair;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // La bande de verre du recit, dessinee par son propre shader (Releves §3.2) : sa tete
    // arrondie et retractee derriere Theo, ses poignets decales par profondeur, son OLED
    // d'un noir d'encre, son ruban Or, ses etincelles fixes, ses deux lueurs de depart.
    // C'est la meme bande que le passe joue dans le monde de jeu : ici, elle avance le long
    // de la route (Bout) et elle se vide a l'air (Verre) quand la bille y entre, pour que
    // tout bascule vers la ville sur une bande qui ne reapparait jamais (Bible §7.3).
    [DisallowMultipleComponent]
    public sealed class UI2BandeDuPasse : MaskableGraphic
    {
        public const string NomDuMateriau = "BandeDuPasse";
        public const string NomDuShader = "SOLVEDEX/UI2/BandeDuPasse";

        private const float MargeDuHaut = 30f;

        private static readonly int IdBoite = Shader.PropertyToID("_Boite");
        private static readonly int IdHaut = Shader.PropertyToID("_Haut");
        private static readonly int IdBas = Shader.PropertyToID("_Bas");
        private static readonly int IdForme = Shader.PropertyToID("_Forme");
        private static readonly int IdVerre = Shader.PropertyToID("_Verre");
        private static readonly int IdLigne = Shader.PropertyToID("_Ligne");
        private static readonly int IdLait = Shader.PropertyToID("_Lait");
        private static readonly int IdJante = Shader.PropertyToID("_Jante");
        private static readonly int IdJanteDouce = Shader.PropertyToID("_JanteDouce");
        private static readonly int IdOmbre = Shader.PropertyToID("_Ombre");

        public Vector4 boite = new Vector4(600f, 100f, 2010f, 900f);
        public float bout;
        public bool verreQuiSEfface;

        public Vector4 haut = new Vector4(146f, 188f, 648f, 1920f);
        public Vector4 bas = new Vector4(802f, 778f, 648f, 1920f);
        public bool perspective = true;
        public float rayon = 72f;
        public float tete = 648f;
        public float lait = 0.33f;
        public bool premiumPris;
        public Vector2 fondu = new Vector2(1790f, 1920f);
        public float ligne = 486f;
        private Material instance;

        public void PoserLeProfil(UI2Clair.Passe.Profil p)
        {
            haut = p.bordHaut;
            bas = p.bordBas;
            perspective = p.perspective;
            rayon = p.rayonDeTete;
            tete = p.bandeX0;
            lait = p.laitRuban;
            fondu = p.fondu;
            verreQuiSEfface = p.fonduDuVerre;
            ligne = p.ligne;
            // La boite du shader doit englober les poignets ET l'etreinte des forces (Releves §3.2.9 :
            // les etreintes sortent des bords).
            float xG = Mathf.Min(p.bordHaut.x, p.bordHaut.y);
            float xD = Mathf.Max(p.bordBas.x, p.bordBas.y);
            // The box widens the band by 40 px to the left and the top margin above the leftmost
            // top edge; its right end depends on whether the profile is a phone layout.
            boite = new Vector4(p.bandeX0 - 40f, xG - MargeDuHaut,
                p.telephone ? p.bandeX1 + 10f : p.format.x + 10f, xD + 90f);
            Appliquer();
        }

        public bool sansJante;

        // Le chemin de Mirabelle : une bande a un bord, la page-carte sur un tableau (Bible §7.3).
        // Quatre coins dans l'espace de la carte, posee comme Encyclo le fait pour Reveries :
        // ConclusionMirabelle prend ses mesures dans la page, la bande de la page suit le geste
        // d'ouverture sans raccord visible. Le bout sert a l'animation qui court le ruban.
        public void PoserUnRectangle(Vector4 rectangle, float r, float laitVoulu)
        {
            sansJante = true;
            // Both top-edge values take the rectangle's y and both bottom-edge values take its w,
            // so the band has flat edges spanning x to z with no depth offset.
            haut = new Vector4(rectangle.y, rectangle.y, rectangle.x, rectangle.z);
            bas = new Vector4(rectangle.w, rectangle.w, rectangle.x, rectangle.z);
            perspective = false;
            rayon = r;
            tete = rectangle.x;
            // The end starts at the right edge, so the band is shown full length until PoserLeBout
            // moves it.
            bout = rectangle.z;
            lait = laitVoulu;
            // Fade start and end are pushed far past any page width, so the fade never begins on
            // this path.
            fondu = new Vector2(100000f, 100001f);
            verreQuiSEfface = false;
            // A negative line position keeps the line left of any reachable x.
            ligne = -10000f;
            // Le halo derriere la RoadTige deborde de 40 px au-dessus du bord du haut et de 90 px en
            // dessous (Releves §3.2.9) : sans cette marge la fonte des deux halos opaques anthracite
            // est cadree en plein cadre et le tracer l'ecarte, comme dans le chemin Passe.
            boite = new Vector4(rectangle.x - 40f, rectangle.y - 40f,
                rectangle.z + 40f, rectangle.w + 90f);
            Appliquer();
        }

        public void PoserLeBout(float x)
        {
            // Skips the material rewrite when the end moves by less than 0.01 px, so an animation
            // that calls this every frame costs nothing while the end stands still.
            if (Mathf.Abs(bout - x) < 0.01f) return;
            bout = x;
            Appliquer();
        }

        public void PoserLePremium(bool pris)
        {
            // Same guard as the end: Appliquer only runs when the premium state actually changes.
            if (premiumPris == pris) return;
            premiumPris = pris;
            Appliquer();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            AssurerLeMateriau();
            Appliquer();
        }

        protected override void OnDestroy()
        {
            if (instance != null)
            {
                // Destroy is deferred and only valid in play mode; in the editor the instance must
                // go through DestroyImmediate or it leaks.
                if (Application.isPlaying) Destroy(instance);
                else DestroyImmediate(instance);
                instance = null;
            }

            base.OnDestroy();
        }

        public override Material material
        {
            // Rendering uses the per-component copy so property writes never touch the shared
            // source material; before the copy exists the assigned material is used.
            get => instance != null ? instance : base.material;
            set => base.material = value;
        }

        private void AssurerLeMateriau()
        {
            // The copy is made once; later calls reuse it.
            if (instance != null) return;
            var source = m_Material;
            // Without an assigned material there is nothing to copy, so Appliquer leaves the band
            // on the default material.
            if (source == null)
            {
                Debug.LogWarning(
                    "[BBBUI2] UI2_BANDE_SANS_MATERIAU nom=BandeDuPasse consequence=bande-au-materiau-par-defaut",
                    this);
                return;
            }

            instance = new Material(source)
            {
                name = $"{NomDuMateriau} (instance)",
                hideFlags = HideFlags.DontSave
            };
            // Tells uGUI to pick up the new material on the next rebuild.
            SetMaterialDirty();
        }

        // OnPopulateMesh cadre les quatre coins du flux UI dans l'espace de la boite du shader.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var coins = GetPixelAdjustedRect();
            var couleur = color;
            // UVs run 0 to 1 across the rect, which the shader maps into the box.
            vh.AddVert(new Vector3(coins.xMin, coins.yMin), couleur, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(coins.xMin, coins.yMax), couleur, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(coins.xMax, coins.yMax), couleur, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(coins.xMax, coins.yMin), couleur, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        public void Appliquer()
        {
            AssurerLeMateriau();
            // With no copy there is nowhere to write the properties.
            if (instance == null) return;

            instance.SetVector(IdBoite, boite);
            instance.SetVector(IdHaut, haut);
            instance.SetVector(IdBas, bas);
            instance.SetVector(IdForme, new Vector4(perspective ? 1f : 0f, rayon, tete, bout));
            // Warmth is 0 without a rim, 0.8 with premium taken and 0.55 otherwise.
            float chaleur = sansJante ? 0f : premiumPris ? 0.8f : 0.55f;
            instance.SetVector(IdVerre, new Vector4(lait, chaleur, fondu.x, fondu.y));
            instance.SetVector(IdLigne, new Vector4(ligne, verreQuiSEfface ? 1f : 0f,
                premiumPris ? 1f : 0f, 1f));
            instance.SetColor(IdLait, Passe.Lait);
            instance.SetColor(IdJante, Passe.JanteOr);
            instance.SetColor(IdJanteDouce, Passe.JanteOrDouce);
            var ombre = Passe.OmbreDeLaBande;
            // The shadow colour is forced fully opaque whatever alpha the palette gives.
            ombre.a = 1f;
            instance.SetColor(IdOmbre, ombre);
        }
    }

    // Une station du moteur en mode Panel. OnMove est neutralise, donc aucun
    // mouvement ne sort jamais du systeme de navigation Unity.
    public sealed class UI2EntreeDeStation : Selectable
    {
        /// <summary>
        /// Empty override: arrow and stick moves are swallowed, so focus never leaves this station
        /// through navigation.
        /// </summary>
        public override void OnMove(UnityEngine.EventSystems.AxisEventData eventData) { }
    }
}
