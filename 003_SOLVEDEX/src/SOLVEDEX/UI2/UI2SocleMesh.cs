/*
 * Builds a stepped round plinth mesh and places a painted plinth image under a scene's character.
 * UI2SocleMesh.Construire stacks Degres flat rings, each one HauteurDegre lower and wider than the
 * last, from RayonSommet out to 1, and gives each ring a vertical outer wall. All of these go into
 * shared vertex, normal, UV and index lists before one Mesh is built. UI2SoclePeint works
 * separately: each LateUpdate it finds the Character under the scene, sizes its Image from largeur
 * and echelle, and moves it just under the feet contact point, taking an optional plaque and
 * shadow along. TryBasDuSocle reports the image's lowest edge in any given transform's space.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Socle en degrés concentriques, ouvert au centre.
    /// </summary>
    public static class UI2SocleMesh
    {
        /// <summary>
        /// Each ring and wall has Segments + 1 vertex columns because the seam column is repeated
        /// so u can reach 1; with 3 steps that is 3 steps × 2 strips × 57 columns × 2 vertices =
        /// 684 vertices.
        /// </summary>
        public const int Segments = 56;
        /// <summary>
        /// Must be at least 2, because the radius fraction below divides by Degres - 1.
        /// </summary>
        public const int Degres = 3;
        public const float RayonSommet = 0.6f;
        public const float HauteurDegre = 0.11f;

        public static Mesh Construire()
        {
            var sommets = new System.Collections.Generic.List<Vector3>();
            var normales = new System.Collections.Generic.List<Vector3>();
            var uv = new System.Collections.Generic.List<Vector2>();
            var triangles = new System.Collections.Generic.List<int>();
            for (int i = 0; i < Degres; i++)
            {
                // With 3 steps the outer radii are 0.6, 0.8 and 1.0, and the ring tops sit at 0,
                // -0.11 and -0.22.
                float rayon = Mathf.Lerp(RayonSommet, 1f, i / (float)(Degres - 1));
                // Each ring starts at the previous step's outer radius, so the rings tile without
                // overlap; the first starts at 0, which fills the top as a full disc whose inner
                // vertices all meet at the centre.
                float interieur = i == 0 ? 0f : Mathf.Lerp(RayonSommet, 1f, (i - 1) / (float)(Degres - 1));
                float haut = -i * HauteurDegre;
                // A step's wall bottom equals the next step's top, so each wall meets the next
                // ring; the last wall ends at -0.33 with no bottom face.
                float bas = haut - HauteurDegre;
                AjouterAnneau(sommets, normales, uv, triangles, interieur, rayon, haut, Vector3.up);
                AjouterFlanc(sommets, normales, uv, triangles, rayon, haut, bas);
            }

            var mesh = new Mesh { name = "UI2_Socle3D" };
            mesh.SetVertices(sommets);
            mesh.SetNormals(normales);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AjouterAnneau(System.Collections.Generic.List<Vector3> sommets,
            System.Collections.Generic.List<Vector3> normales, System.Collections.Generic.List<Vector2> uv,
            System.Collections.Generic.List<int> triangles, float rayonInterieur, float rayonExterieur,
            float y, Vector3 normale)
        {
            // Indices are offset by the current vertex count because every strip is appended to
            // the same lists.
            int depart = sommets.Count;
            // Vertices come in inner/outer pairs per column, so column i starts at depart + 2i; u
            // runs from 0 to 1 around the ring, and v is 0 on the inner edge and 1 on the outer
            // edge.
            for (int i = 0; i <= Segments; i++)
            {
                float angle = Mathf.PI * 2f * i / Segments;
                float x = Mathf.Cos(angle), z = Mathf.Sin(angle);
                sommets.Add(new Vector3(x * rayonInterieur, y, z * rayonInterieur));
                normales.Add(normale);
                uv.Add(new Vector2(i / (float)Segments, 0f));
                sommets.Add(new Vector3(x * rayonExterieur, y, z * rayonExterieur));
                normales.Add(normale);
                uv.Add(new Vector2(i / (float)Segments, 1f));
            }
            for (int i = 0; i < Segments; i++)
            {
                int a = depart + i * 2;
                // Seen from above, these triangles wind clockwise, which is Unity's front-face
                // order and matches the up normal.
                triangles.Add(a); triangles.Add(a + 3); triangles.Add(a + 1);
                triangles.Add(a); triangles.Add(a + 2); triangles.Add(a + 3);
            }
        }

        private static void AjouterFlanc(System.Collections.Generic.List<Vector3> sommets,
            System.Collections.Generic.List<Vector3> normales, System.Collections.Generic.List<Vector2> uv,
            System.Collections.Generic.List<int> triangles, float rayon, float yHaut, float yBas)
        {
            // Wall vertices are not shared with the ring's vertices, so the top edge keeps
            // separate up and radial normals and renders as a hard crease.
            int depart = sommets.Count;
            for (int i = 0; i <= Segments; i++)
            {
                float angle = Mathf.PI * 2f * i / Segments;
                float x = Mathf.Cos(angle), z = Mathf.Sin(angle);
                // This is a unit radial normal, since cos² + sin² = 1.
                var normale = new Vector3(x, 0f, z);
                sommets.Add(new Vector3(x * rayon, yHaut, z * rayon));
                normales.Add(normale);
                uv.Add(new Vector2(i / (float)Segments, 1f));
                sommets.Add(new Vector3(x * rayon, yBas, z * rayon));
                normales.Add(normale);
                uv.Add(new Vector2(i / (float)Segments, 0f));
            }
            for (int i = 0; i < Segments; i++)
            {
                int a = depart + i * 2;
                // Same index order as the ring's; with top and bottom paired here, the wall faces
                // outward.
                triangles.Add(a); triangles.Add(a + 3); triangles.Add(a + 1);
                triangles.Add(a); triangles.Add(a + 2); triangles.Add(a + 3);
            }
        }
    }

    /// <summary>
    /// Peint le socle à l'écran sous le personnage de la scène, au contact de ses pieds.
    /// </summary>
    [DefaultExecutionOrder(201)]
    public sealed class UI2SoclePeint : MonoBehaviour
    {
        public UI2CreatureStage scene;

        /// <summary>Image qui porte l'art du socle.</summary>
        public UnityEngine.UI.Image image;

        /// <summary>
        /// Optional; repositioned from the image's placement on every Poser call.
        /// </summary>
        public RectTransform plaque;

        /// <summary>Facteur visuel appliqué à la largeur du socle.</summary>
        public float echelle = 1f;

        /// <summary>Largeur UI du socle; la hauteur s'en déduit.</summary>
        public float largeur;

        /// <summary>
        /// Quand elle est figée, l'origine du contact est <see cref="origineDuContact"/>
        /// plutôt que la position locale du modèle.
        /// </summary>
        [System.NonSerialized] public bool origineFigee;
        /// <summary>
        /// Only read while origineFigee is true; neither field is serialized, so both reset on
        /// load.
        /// </summary>
        [System.NonSerialized]
        public UnityEngine.Vector3 origineDuContact;

        /// <summary>
        /// Renderers of the current model's feet; refilled only when the model is looked up again.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.Renderer> pieds
            = new System.Collections.Generic.List<UnityEngine.Renderer>();
        // Tableau réutilisé pour ne pas allouer à chaque lecture des coins.
        private readonly UnityEngine.Vector3[] coins = new UnityEngine.Vector3[4];

        /// <summary>
        /// Cached model; OnEnable clears it so the first Poser after re-enabling searches the scene
        /// again.
        /// </summary>
        private Character modele;
        /// <summary>
        /// Created at most once and then kept, even if the sprite later changes.
        /// </summary>
        private UI2OmbreDeSocle ombre;
        private UnityEngine.Sprite spriteTente;
        private UI2HoteDEcran hoteDEcran;

        private void OnEnable()
        {
            modele = null;
        }

        private void LateUpdate()
        {
            if (hoteDEcran.EstCache(this))
                return;
            Poser();
        }

        public void Poser()
        {
            if (scene == null || image == null) return;
            // The cache is dropped when the model is gone, deactivated or moved out of the scene;
            // while no model is found, the search repeats on every call.
            if (modele == null || !modele.gameObject.activeInHierarchy
                || !modele.transform.IsChildOf(scene.transform))
            {
                modele = scene.GetComponentInChildren<Character>();
                UI2PoseVitrine.ReleverLesPieds(modele, pieds);
            }
            bool montre = modele != null && modele.gameObject.activeInHierarchy;
            // Garder la peinture et l'ombre ensemble évite des états orphelins.
            image.enabled = montre;
            // On vérifie la sprite visible plutôt que l'identité de l'objet:
            // chaque nouvelle sprite déclenche exactement une nouvelle tentative.
            if (ombre == null && image.sprite != spriteTente)
            {
                spriteTente = image.sprite;
                if (spriteTente != null && spriteTente.name == "UI2_Art_SocleHubOrne")
                    ombre = UI2OmbreDeSocle.Assurer(image);
            }
            if (ombre != null && ombre.enabled != montre) ombre.enabled = montre;
            if (!montre) return;
            // Without an anchor, the scene's own transform must be a RectTransform, or this cast
            // throws.
            RectTransform repere = scene.ancrage != null ? scene.ancrage : (RectTransform)scene.transform;
            // On suit le contact des pieds dans le repère du panneau.
            Vector3 contact = UI2PoseVitrine.ContactDesPieds(
                pieds, repere, origineFigee ? origineDuContact : modele.transform.localPosition,
                Quaternion.Euler(scene.inclinaisonDegres, 0f, 0f));
            // The 0.01 floor stops a zero or negative echelle from collapsing or flipping the
            // image; for example, largeur 330 and echelle 1 give 330 by 100.
            float largeurEcran = largeur * Mathf.Max(0.01f, echelle);
            float hauteurEcran = largeurEcran / 3.3f;
            var rect = image.rectTransform;
            rect.sizeDelta = new Vector2(largeurEcran, hauteurEcran);
            // The image's pivot goes 34% of its height below the contact point, so an image 100
            // high has its pivot 34 units lower.
            var depart = new Vector2(contact.x, contact.y - hauteurEcran * 0.34f);
            // The point goes from the frame's local space through world space into the image
            // parent's space; the image keeps its own z.
            var monde = repere.TransformPoint(depart);
            var deRacine = rect.parent.InverseTransformPoint(monde);
            rect.localPosition = new Vector3(deRacine.x, deRacine.y, rect.localPosition.z);
            if (plaque != null)
            {
                // A point about a tenth of the height below the image pivot, roughly 10 units for
                // a height of 100.
                var haut = rect.TransformPoint(new Vector3(0f, hauteurEcran * -0.100000024f, 0f));
                var local = plaque.parent.InverseTransformPoint(haut);
                // Quatre unités devant le socle.
                plaque.localPosition = new Vector3(local.x, local.y, local.z - 4f);
            }
            if (ombre != null)
                ombre.PoserLOmbre(modele.transform, repere, contact);
        }

        /// <summary>Bas du socle peint, exprimé dans le repère donné.</summary>
        public bool TryBasDuSocle(UnityEngine.Transform repere, out float bas)
        {
            // Stays +Infinity whenever false is returned.
            bas = float.PositiveInfinity;
            if (repere == null || image == null || !image.isActiveAndEnabled) return false;
            // Taking the minimum y over all four corners gives the lowest edge even if the image
            // is rotated or scaled relative to repere.
            image.rectTransform.GetWorldCorners(coins);
            foreach (var coin in coins)
                bas = UnityEngine.Mathf.Min(bas, repere.InverseTransformPoint(coin).y);
            return true;
        }
    }
}
