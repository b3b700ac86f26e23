/*
 * Routes face requests to a per-creature component and holds the atlas rules for a 4 x 4 grid. The
 * static class validates atlases and maps expressions to UV cells. VisageDeRecompense keeps the
 * requested key and a counter that acts as a request token, then loads the texture through
 * ChargeurDeRecompenses. When the texture arrives, a reply whose token is stale is ignored. A
 * valid atlas is pushed to each CreatureFaceController, and then to other mesh renderers that
 * share the face material. Refusals are counted every time but logged once per key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SOLVEDEX.Net.Skeleton;

namespace SOLVEDEX.Recompenses
{
    /// <summary>
    /// La demande d'un visage, la mise en place de l'atlas et la grille d'un atlas accepté.
    /// </summary>
    public static class VisagesDeCreature
    {
        /// <summary>
        /// Columns and rows are equal and only square atlases pass, so checking the width against
        /// Colonnes also makes the height divide into Lignes.
        /// </summary>
        public const int Colonnes = 4;
        public const int Lignes = 4;
        public const int CoteMinimal = 256;
        public const string Tag = "[Recompenses] VISAGE";

        /// <summary>
        /// Keys already warned about, compared ordinally; a null key is stored as the empty string,
        /// so null and "" share one entry.
        /// </summary>
        private static readonly HashSet<string> s_refusDits = new HashSet<string>(StringComparer.Ordinal);
        private static int s_refus;

        public static int AtlasRefuses => s_refus;

        public static bool EstCompatible(GameObject creature)
        {
            return creature != null && creature.GetComponentInChildren<CreatureFaceController>(true) != null;
        }

        /// <summary>
        /// Demande le visage d'un tag. Le jeton de la demande décide à l'arrivée si l'image est encore
        /// demandée.
        /// </summary>
        public static bool Poser(GameObject creature, string cle)
        {
            // On the server nothing is added or loaded, and the call reports failure.
            if (creature == null || VfxCosmetiques.SurLeServeur) return false;

            VisageDeRecompense marqueur = creature.GetComponent<VisageDeRecompense>();
            if (marqueur == null)
            {
                bool compatible = EstCompatible(creature);
                // With no marker yet, an empty key or an incompatible creature adds nothing. The
                // call then returns only compatibility, for example true for a compatible creature
                // asked with "".
                if (string.IsNullOrEmpty(cle) || !compatible) return compatible;
                marqueur = creature.AddComponent<VisageDeRecompense>();
            }
            // An existing marker receives even an empty key, which Demander turns into a clear.
            return marqueur.Demander(cle);
        }

        /// <summary>
        /// Pose les réglages du visage V30 sur chaque visage de la créature. Au serveur, rien n'est posé.
        /// </summary>
        public static bool PoserLesReglages(GameObject creature, ReglagesDuVisageV30 reglages)
        {
            if (creature == null || VfxCosmetiques.SurLeServeur) return false;
            CreatureFaceController[] patchs = creature.GetComponentsInChildren<CreatureFaceController>(true);
            // False when the creature has no face controller at all, including inactive children.
            if (patchs.Length == 0) return false;
            for (int i = 0; i < patchs.Length; i++)
            {
                if (patchs[i] != null) patchs[i].PoserLesReglages(reglages);
            }
            return true;
        }

        /// <summary>Le tag demandé par une créature, ou null.</summary>
        public static string CleDemandee(GameObject creature)
        {
            VisageDeRecompense marqueur = creature != null ? creature.GetComponent<VisageDeRecompense>() : null;
            return marqueur != null ? marqueur.CleDemandee : null;
        }

        /// <summary>L'atlas posé pour un tag, ou null.</summary>
        public static Texture2D AtlasPose(GameObject creature)
        {
            VisageDeRecompense marqueur = creature != null ? creature.GetComponent<VisageDeRecompense>() : null;
            return marqueur != null ? marqueur.AtlasPose : null;
        }

        public static bool EstUnAtlasValide(Texture atlas, out string raison)
        {
            raison = null;
            if (atlas == null) { raison = "atlas-absent"; return false; }
            if (atlas.width != atlas.height)
            {
                raison = "atlas-non-carre " + atlas.width + "x" + atlas.height;
                return false;
            }
            // 512 passes. 260 passes, being a multiple of 4 and at least 256. 252 fails the
            // minimum, and 258 fails the modulo.
            if (atlas.width % Colonnes != 0 || atlas.width < CoteMinimal)
            {
                raison = "atlas-hors-grille cote=" + atlas.width + " (4 x 4 cellules, cote >= " + CoteMinimal + ")";
                return false;
            }
            return true;
        }

        /// <summary>Là où se trouve la grille d'un atlas (origine en bas à gauche, axes Y d'UV).</summary>
        public static Rect RectangleDeCellule(FacialExpression expression)
        {
            // The cell index is the expression's integer value after idle and blink are remapped.
            int cellule = (int)ExpressionDeCellule(expression);
            float taille = 1f / Colonnes;
            // Column is index % 4 and row from the top is index / 4, flipped to a bottom-left UV
            // origin. Cell 5 gives x = 0.25, y = (4 - 1 - 1) * 0.25 = 0.5, size 0.25.
            return new Rect((cellule % Colonnes) * taille, (Lignes - 1 - cellule / Colonnes) * taille, taille, taille);
        }

        /// <summary>
        /// idle et blink n'ont pas de cellule ; ils empruntent celle de content et de blinkcontent.
        /// </summary>
        public static FacialExpression ExpressionDeCellule(FacialExpression expression)
        {
            switch (expression)
            {
                case FacialExpression.idle: return FacialExpression.content;
                case FacialExpression.blink: return FacialExpression.blinkcontent;
                default: return expression;
            }
        }

        internal static void DireLeRefus(string cle, string raison)
        {
            s_refus++;
            // HashSet.Add returns false for a key already seen, so the warning appears once per
            // key while s_refus still counts each refusal.
            if (s_refusDits.Add(cle ?? string.Empty))
            {
                Debug.LogWarning("[Recompenses] VISAGE_REFUSE cle=" + cle + " raison=" + raison
                                 + " consequence=visage-par-defaut");
            }
        }
    }

    /// <summary>
    /// Le visage demandé par une créature : la demande, l'attente et la mise en place.
    /// </summary>
    [DisallowMultipleComponent, AddComponentMenu("")]
    public sealed class VisageDeRecompense : MonoBehaviour
    {
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// A single block shared by every instance; it is refilled from the renderer before each
        /// use, so no state carries over.
        /// </summary>
        private static MaterialPropertyBlock s_bloc;

        private string cleDemandee;
        private Texture2D atlas;
        /// <summary>
        /// Incremented on each new key; an asynchronous reply is honoured only if its captured
        /// value still equals this.
        /// </summary>
        private int demande;
        private bool enAttente;
        private CreatureFaceController[] patchs;

        public string CleDemandee => cleDemandee;
        public Texture2D AtlasPose => atlas;
        public bool EnAttente => enAttente;

        public bool Demander(string cle)
        {
            // Empty is normalised to null so that "" and no key are treated alike.
            if (string.IsNullOrEmpty(cle)) cle = null;

            if (string.Equals(cle, cleDemandee, StringComparison.Ordinal))
            {
                // Same key means no new load; the atlas is reapplied only if controllers were
                // never found or one of them shows a different atlas.
                if (DoitReappliquer()) Appliquer();
                return patchs != null && patchs.Length > 0;
            }

            cleDemandee = cle;
            // Bumping the token makes every earlier pending load stale.
            int jeton = ++demande;
            if (cle == null)
            {
                enAttente = false;
                atlas = null;
                Appliquer();
                return patchs != null && patchs.Length > 0;
            }

            enAttente = true;
            ChargeurDeRecompenses.Asset<Texture2D>(
                "faceplate",
                cle,
                t => Arrive(jeton, cle, t));
            // Only on first use, this finds the controllers so the return value is meaningful; it
            // poses the atlas currently held, not the one being loaded.
            if (patchs == null) Appliquer();
            return patchs != null && patchs.Length > 0;
        }

        private bool DoitReappliquer()
        {
            if (patchs == null) return true;
            for (int i = 0; i < patchs.Length; i++)
            {
                if (patchs[i] == null || patchs[i].AtlasDuVisage != atlas) return true;
            }
            return false;
        }

        private void Arrive(int jeton, string cle, Texture2D arrive)
        {
            // Drops the reply if the component was destroyed (Unity's null check) or a newer
            // request was made since.
            if (this == null || jeton != demande) return;
            enAttente = false;
            // An invalid atlas is refused and replaced by null, so the creature falls back to its
            // default face, as it also does when nothing arrives.
            if (arrive != null && !VisagesDeCreature.EstUnAtlasValide(arrive, out string raison))
            {
                VisagesDeCreature.DireLeRefus(cle, raison);
                arrive = null;
            }
            atlas = arrive;
            Appliquer();
        }

        public void Appliquer()
        {
            try
            {
                // Controllers are re-queried on every call, so faces added after the first request
                // are picked up.
                patchs = GetComponentsInChildren<CreatureFaceController>(true);
                for (int i = 0; i < patchs.Length; i++)
                {
                    if (patchs[i] == null) continue;
                    patchs[i].PoserLAtlas(atlas);
                    Renderer rendu = patchs[i].Renderer;
                    Material subtituable = rendu != null ? rendu.sharedMaterial : null;
                    if (subtituable != null) PoserSurLesVisagesMorts(subtituable);
                }
            }
            catch (Exception exc)
            {
                // Any failure is reported through DireLEchec instead of propagating to the caller
                // or the load callback.
                VfxCosmetiques.DireLEchec("visage", exc);
            }
        }

        /// <summary>
        /// Les autres rendus qui portent le même matériau que le visage animé reçoivent le même atlas ;
        /// sans atlas, ils reprennent la texture du matériau.
        /// </summary>
        private void PoserSurLesVisagesMorts(Material overlay)
        {
            MeshRenderer[] rendus = GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < rendus.Length; i++)
            {
                MeshRenderer rendu = rendus[i];
                // Only renderers using exactly the face's shared material are touched. Those
                // carrying their own controller are skipped, since PoserLAtlas already handled
                // them.
                if (rendu == null || rendu.sharedMaterial != overlay) continue;
                if (rendu.GetComponent<CreatureFaceController>() != null) continue;

                if (s_bloc == null) s_bloc = new MaterialPropertyBlock();
                // Existing overrides are read first so other properties in the renderer's block
                // survive the write.
                rendu.GetPropertyBlock(s_bloc);
                if (atlas != null)
                {
                    s_bloc.SetTexture(MainTex, atlas);
                }
                else if (s_bloc.HasTexture(MainTex))
                {
                    Texture repli = overlay.HasProperty(MainTex) ? overlay.GetTexture(MainTex) : null;
                    if (repli != null) s_bloc.SetTexture(MainTex, repli);
                }
                rendu.SetPropertyBlock(s_bloc);
            }
        }
    }
}
