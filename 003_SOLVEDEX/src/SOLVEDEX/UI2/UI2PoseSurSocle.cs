using UnityEngine;
using UnityEngine.UI;
using SOLVEDEX.UI2;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Pose d'un sujet UGUI sur un socle : la face haute est lue depuis un
    /// mesh, le plan du sujet est placé dans cette face, puis l'ancrage
    /// engage le bas de l'encre du sujet dans le socle.
    /// </summary>
    public static class UI2PoseSurSocle
    {
        public const string EncreSansContourTag = "UI2_POSE_ENCRE_SANS_CONTOUR";

        public const float EngagementParDefaut = 0.25f;

        /// <summary>
        /// Returns false when the mesh has no vertices or the top face has no depth along the
        /// reference's z (spread of 0.0001 or less); zAvant and zArriere are then meaningless.
        /// </summary>
        public static bool ProfondeurDeLaFaceHaute(
            Mesh mesh, Transform pierre, Transform repere,
            out float zAvant, out float zArriere)
        {
            zAvant = float.MaxValue;
            zArriere = float.MinValue;
            if (mesh == null || pierre == null || repere == null) return false;
            Vector3[] sommets = mesh.vertices;
            if (!BorneDeFaceHaute(mesh, sommets, out float yMax, out float tolerance)) return false;
            for (int i = 0; i < sommets.Length; i++)
            {
                // A vertex belongs to the top face when it lies within the tolerance below the
                // highest y, so slightly uneven tops still count.
                if (yMax - sommets[i].y > tolerance) continue;
                // Vertices are mesh-local; they go through the stone's transform into world space,
                // then into the reference frame, so z is measured along the reference's depth
                // axis.
                Vector3 local = repere.InverseTransformPoint(
                    pierre.TransformPoint(sommets[i]));
                zAvant = Mathf.Min(zAvant, local.z);
                zArriere = Mathf.Max(zArriere, local.z);
            }
            return zAvant != float.MaxValue && zArriere - zAvant > 0.0001f;
        }

        /// <summary>
        /// Hauteur, après inclinaison, des sommets de la face haute du mesh
        /// unitaire au-dessus de son centre de face.
        /// </summary>
        public static float DemiProfondeurUnitaireDeLaFaceHaute(Mesh mesh, float inclinaisonDegres)
        {
            if (mesh == null) return 0f;
            Vector3[] sommets = mesh.vertices;
            if (!BorneDeFaceHaute(mesh, sommets, out float yMax, out float tolerance)) return 0f;
            // Tilting about X turns part of the top face's depth into height; the far edge rises
            // above the face centre.
            Quaternion pose = Quaternion.Euler(inclinaisonDegres, 0f, 0f);
            float zSommet = float.MinValue;
            for (int i = 0; i < sommets.Length; i++)
            {
                if (yMax - sommets[i].y > tolerance) continue;
                zSommet = Mathf.Max(zSommet, (pose * sommets[i]).y);
            }
            // The centre of the top face is taken at (0, yMax, 0), so this assumes the mesh is
            // centred on its Y axis.
            float zEpaisseur = (pose * new Vector3(0f, yMax, 0f)).y;
            // For example, a flat unit face at yMax 0.5 tilted 30° has corners at z ±0.5: the rear
            // rises 0.5·sin30 = 0.25 above the centre, giving 0.25.
            return zSommet == float.MinValue
                ? 0f
                : Mathf.Max(0f, zSommet - zEpaisseur);
        }

        private static bool BorneDeFaceHaute(
            Mesh mesh, Vector3[] sommets, out float yMax, out float tolerance)
        {
            yMax = float.MinValue;
            tolerance = 0f;
            if (sommets == null || sommets.Length == 0) return false;
            for (int i = 0; i < sommets.Length; i++)
                yMax = Mathf.Max(yMax, sommets[i].y);
            // Tolerance is 2% of the mesh height, but never below 0.0001, so a flat mesh still
            // selects its top vertices.
            tolerance = Mathf.Max(0.0001f, mesh.bounds.size.y * 0.02f);
            return true;
        }

        public static bool PlacerLePlanDansLaFaceHaute(
            Image sujet, Mesh mesh, Transform pierre, Transform repere)
        {
            if (sujet == null || mesh == null || pierre == null || repere == null) return false;
            if (!ProfondeurDeLaFaceHaute(mesh, pierre, repere, out float zAvant, out float zArriere))
                return false;
            Vector3 local = repere.InverseTransformPoint(sujet.rectTransform.position);
            // The subject is set to the middle depth of the top face; X and Y in the reference
            // frame stay as they were.
            local.z = (zAvant + zArriere) * 0.5f;
            sujet.rectTransform.position = repere.TransformPoint(local);
            return true;
        }

        /// <summary>
        /// Règle l'ancrage du sujet selon l'encre visible du sprite, puis le
        /// descend de la part voulue dans le socle.
        /// </summary>
        public static bool AlignerLAncrageSurLaBaseDuSujet(
            RectTransform ancrage,
            Image sujet,
            Mesh mesh,
            float rayon,
            Vector3 position,
            float inclinaisonDegres,
            float engagementRelatif,
            float borneEncreCuite)
        {
            if (ancrage == null || ancrage.parent == null || sujet == null) return false;
            float bas = BasDeLEncreDansLeParent(sujet, ancrage.parent, borneEncreCuite);
            float demiProfondeur = rayon * DemiProfondeurUnitaireDeLaFaceHaute(mesh, inclinaisonDegres);
            // The relative engagement is clamped to [0, 1], so the anchor sinks at most the full
            // tilted half-depth and never rises.
            float descente = Mathf.Clamp01(engagementRelatif) * demiProfondeur;
            Vector3 local = ancrage.localPosition;
            // The anchor's y is offset by the subject's position so that the ink's bottom, not the
            // rect's bottom, ends up at the descent point.
            local.y = (bas + descente) - position.y;
            ancrage.localPosition = local;
            return true;
        }

        /// <summary>
        /// Ramène le sujet à z = 0 dans son parent ; X/Y restent intacts.
        /// </summary>
        public static void ReposerLePlanSurLeCanvas(Image sujet)
        {
            if (sujet == null) return;
            Vector3 local = sujet.rectTransform.localPosition;
            local.z = 0f;
            sujet.rectTransform.localPosition = local;
        }

        /// <summary>
        /// Hauteur, dans le repère du parent, du bas de l'encre visible de
        /// l'image ; les pixels transparents ne comptent pas comme assise.
        /// </summary>
        public static float BasDeLEncreDansLeParent(Image image, Transform parent, float borneCuite)
        {
            Rect rect = image.rectTransform.rect;
            float largeur = rect.width;
            float hauteur = rect.height;
            Sprite sprite = image.sprite;
            // With preserveAspect the sprite is letterboxed inside the rect; the shown size is
            // fitted to the sprite ratio. E.g. a 2:1 sprite in a 100×100 rect is drawn 100×50.
            if (image.preserveAspect && sprite != null && sprite.rect.width > 0.0001f &&
                sprite.rect.height > 0.0001f && rect.width > 0.0001f && rect.height > 0.0001f)
            {
                float ratioSprite = sprite.rect.width / sprite.rect.height;
                float ratioRect = rect.width / rect.height;
                if (ratioSprite > ratioRect) hauteur = rect.width / ratioSprite;
                else largeur = rect.height * ratioSprite;
            }
            // Une `borneCuite` positive ou nulle est utilisée telle quelle ;
            // sinon la borne est lue dans les sommets du sprite.
            float alphaBas = borneCuite >= 0f
                ? Mathf.Clamp01(borneCuite)
                : BorneAlphaBasseNormalisee(sprite, image.name);
            // The bottom is computed relative to the rect centre, so a letterboxed sprite is
            // assumed centred in its rect.
            Vector3 bas = new Vector3(
                rect.center.x - largeur * 0.5f,
                rect.center.y - hauteur * 0.5f + hauteur * alphaBas,
                0f);
            return parent.InverseTransformPoint(
                image.rectTransform.TransformPoint(bas)).y;
        }

        /// <summary>
        /// Returns the lowest sprite vertex as a fraction of the sprite's pixel height, in [0, 1];
        /// 0 when there is no sprite or no geometry.
        /// </summary>
        public static float BorneAlphaBasseNormalisee(Sprite sprite, string contexte)
        {
            if (sprite == null || sprite.rect.height <= 0.0001f) return 0f;
            Vector2[] sommets = sprite.vertices;
            if (sommets == null || sommets.Length == 0) return 0f;
            // Avec quatre sommets ou moins, le sprite n'a pas de contour :
            // le bas de la boîte sert d'appui, et le cas est signalé.
            if (sommets.Length <= 4)
            {
                Debug.LogWarning(
                    "[BBBUI2] " + EncreSansContourTag + " sprite=" + sprite.name +
                    " site=" + contexte + " sommets=" + sommets.Length +
                    " consequence=point-d-appui-pris-au-bas-de-la-boite");
            }
            float yMin = float.MaxValue;
            for (int i = 0; i < sommets.Length; i++)
                yMin = Mathf.Min(yMin, sommets[i].y * sprite.pixelsPerUnit + sprite.pivot.y);
            return Mathf.Clamp01(yMin / sprite.rect.height);
        }
    }
}
