/*
 * Builds and runs a small staged scene for previewing a reward. It makes frozen copies of the
 * character's renderers, a flat glowing disc used as a zone, and a tinted copy of the flying disc
 * for the opponent. Every object, mesh and material it creates is registered in objetsDeLaScene,
 * and the shown renderers are also added to rendus. AvancerLaSceneDuDisque is called with a
 * running time. It maps that time onto a repeating programme of steps, resets shared state
 * whenever a new step pass begins, and dispatches to the matching scene method. The flight helpers
 * give those scene methods disc positions along Bezier curves, in world space converted through
 * the model's parent.
 */
using System.Collections.Generic;
using UnityEngine;
using SOLVEDEX.Recompenses;
using UnityEngine.Rendering;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2ApercuDeRecompense : MonoBehaviour
    {
        /// <summary>
        /// Snapshots the character's visible renderers, taken in the Idle reference pose, as static
        /// copies under a new object placed at the character's position with identity rotation.
        /// Every copy starts hidden through forceRenderingOff and is returned through sesRendus, so
        /// a caller shows the copies with MontrerLesRendus. In neutral mode, piece anchors and face
        /// renderers are left out and one flat material replaces the originals.
        /// </summary>
        GameObject CopieFigeeDuCorps(Character corps, string nom, bool neutre, out Renderer[] sesRendus)
        {
            // An out parameter must be assigned on every path, so the early return below still
            // hands back AucunRendu rather than leaving it unset.
            sesRendus = AucunRendu;
            if (corps == null || corps.transform.parent == null) return null;
            Transform monde = corps.transform.parent;

            GameObject copie = new GameObject(nom);
            copie.hideFlags = HideFlags.DontSave;
            copie.layer = corps.gameObject.layer;
            copie.transform.SetParent(monde, false);
            copie.transform.position = corps.transform.position;
            copie.transform.rotation = Quaternion.identity;
            // Registered with every other created object, mesh and material of this scene.
            objetsDeLaScene.Add(copie);

            Material matNeutre = null;
            List<Renderer> lesCopies = new List<Renderer>(8);
            MaterialPropertyBlock bloc = new MaterialPropertyBlock();

            // Piece anchors and the cosmetic attachment are only looked up in neutral mode;
            // otherwise both stay null and their filters below are skipped.
            List<Transform> pieces = neutre ? AncresDesPieces(corps) : null;
            CosmeticAttach cosmetiques = neutre ? corps.GetComponentInChildren<CosmeticAttach>(true) : null;
            // The pose is entered before any renderer is read, so baked skinned meshes match the
            // Idle pose. The finally block restores the pose even if copying throws.
            CosmeticAttach.EntrerEnPoseDeReference(corps.gameObject, CosmeticAttach.ReferenceDePose.Idle, false);
            try
            {
                Renderer[] rendus = corps.GetComponentsInChildren<Renderer>(false);
                foreach (Renderer rendu in rendus)
                {
                    // Particle and trail renderers are never copied, and neither are disabled
                    // renderers.
                    if (rendu == null || !rendu.enabled ||
                        rendu is ParticleSystemRenderer || rendu is TrailRenderer) continue;
                    // A renderer already hidden by forceRenderingOff is skipped, unless
                    // cosmetiques.MasqueCePied returns true for it; in that case it is still
                    // copied.
                    bool poseParListeNoire = rendu.forceRenderingOff;
                    bool poseParCosmetiqueAllume = cosmetiques != null && cosmetiques.MasqueCePied(rendu);
                    if (poseParListeNoire && !poseParCosmetiqueAllume) continue;
                    // The held disc and anything under instance are left out, so the copy shows
                    // only the body.
                    if (rendu == renduDuDisqueTenu) continue;
                    if (instance != null && rendu.transform.IsChildOf(instance.transform)) continue;

                    if (pieces != null && SousUnePiece(rendu.transform, corps.transform, pieces)) continue;

                    bool estUnVisage = rendu.sharedMaterial != null && rendu.sharedMaterial.shader != null &&
                                       rendu.sharedMaterial.shader.name.StartsWith("SOLVEDEX/Visage", System.StringComparison.Ordinal);
                    // Face shaders are matched by an ordinal prefix test on the shader name and
                    // are dropped only in neutral mode.
                    if (neutre && estUnVisage) continue;

                    Mesh maillage = null;
                    bool bakee = false;
                    SkinnedMeshRenderer skinne = rendu as SkinnedMeshRenderer;
                    if (skinne != null)
                    {
                        maillage = new Mesh { name = nom + "_" + rendu.name, hideFlags = HideFlags.DontSave };
                        // BakeMesh without scale leaves the bake in the skinned renderer's space
                        // without its world scale, so the node below gets the renderer's world
                        // scale.
                        skinne.BakeMesh(maillage, false);
                        // Only baked meshes are new objects, so only they are registered at the
                        // end; a MeshFilter's shared mesh is reused without being registered.
                        bakee = true;
                    }
                    else if (!(rendu is SpriteRenderer))
                    {
                        // Mesh renderers without a MeshFilter or mesh produce no copy. Sprite
                        // renderers skip this branch and keep maillage null, since the sprite path
                        // below needs no mesh.
                        MeshFilter filtre = rendu.GetComponent<MeshFilter>();
                        maillage = filtre != null ? filtre.sharedMesh : null;
                        if (maillage == null) continue;
                    }

                    GameObject noeud = new GameObject(rendu.name);
                    noeud.hideFlags = HideFlags.DontSave;
                    noeud.layer = rendu.gameObject.layer;

                    // The node is placed by explicit world position and rotation right after
                    // parenting, so the choice of worldPositionStays has no effect on where it
                    // ends up.
                    noeud.transform.SetParent(copie.transform, true);
                    noeud.transform.SetPositionAndRotation(rendu.transform.position, rendu.transform.rotation);
                    // The local scale is the source's world scale divided by the copy's world
                    // scale, one component at a time, so the node's world scale matches the
                    // source. For example, a source at (2,2,2) under a copy at (0.5,0.5,0.5) gets
                    // a local scale of (4,4,4).
                    Vector3 echelleMonde = rendu.transform.lossyScale;
                    Vector3 echelleDeLaCopie = copie.transform.lossyScale;
                    noeud.transform.localScale = new Vector3(echelleMonde.x / echelleDeLaCopie.x, echelleMonde.y / echelleDeLaCopie.y, echelleMonde.z / echelleDeLaCopie.z);

                    Renderer nouveau;
                    if (rendu is SpriteRenderer gabarit)
                    {
                        SpriteRenderer copieSprite = noeud.AddComponent<SpriteRenderer>();
                        copieSprite.sprite = gabarit.sprite;
                        copieSprite.color = gabarit.color;
                        copieSprite.sharedMaterial = gabarit.sharedMaterial;
                        nouveau = copieSprite;
                    }
                    else
                    {
                        noeud.AddComponent<MeshFilter>().sharedMesh = maillage;
                        MeshRenderer nouveauMaillage = noeud.AddComponent<MeshRenderer>();
                        if (neutre)
                        {
                            // One neutral material is created lazily, from the first copied mesh
                            // renderer that has a material, and every later mesh copy shares it.
                            // Its main texture is cleared, _Color takes the preview target colour,
                            // and _TeamTint is set to white with zero alpha. Only a single
                            // material slot is assigned. If the source has no material yet, the
                            // renderer falls back to the source's own material.
                            if (matNeutre == null && rendu.sharedMaterial != null)
                            {
                                matNeutre = new Material(rendu.sharedMaterial)
                                {
                                    name = nom + "_Neutre",
                                    hideFlags = HideFlags.DontSave
                                };
                                if (matNeutre.HasProperty("_MainTex"))
                                    matNeutre.SetTexture("_MainTex", null);
                                if (matNeutre.HasProperty("_Color"))
                                    matNeutre.SetColor("_Color", UI2Clair.CollectionRecompenses.ApercuCibleCouleur);
                                if (matNeutre.HasProperty("_TeamTint"))
                                    matNeutre.SetColor("_TeamTint", new Color(1f, 1f, 1f, 0f));
                                objetsDeLaScene.Add(matNeutre);
                            }
                            nouveauMaillage.sharedMaterial = matNeutre != null ? matNeutre : rendu.sharedMaterial;
                        }
                        else
                        {
                            // Outside neutral mode, every material slot and the per-renderer
                            // property block are copied, so instance overrides such as colours
                            // carry over.
                            nouveauMaillage.sharedMaterials = rendu.sharedMaterials;
                            rendu.GetPropertyBlock(bloc);
                            nouveauMaillage.SetPropertyBlock(bloc);
                        }
                        nouveauMaillage.shadowCastingMode = rendu.shadowCastingMode;
                        nouveau = nouveauMaillage;
                    }
                    if (bakee) objetsDeLaScene.Add(maillage);
                    nouveau.sortingLayerID = rendu.sortingLayerID;
                    nouveau.sortingOrder = rendu.sortingOrder;
                    // Copies start hidden; MontrerLesRendus toggles them.
                    nouveau.forceRenderingOff = true;
                    lesCopies.Add(nouveau);
                }
            }
            finally { CosmeticAttach.SortirDeLaPoseDeReference(); }

            sesRendus = lesCopies.ToArray();
            return copie;
        }

        /// <summary>
        /// Only entries whose state differs are written, and null entries are skipped. montres=true
        /// turns forceRenderingOff off; false turns it back on.
        /// </summary>
        static void MontrerLesRendus(Renderer[] sesRendus, bool montres)
        {
            for (int i = 0; i < sesRendus.Length; i++)
                if (sesRendus[i] != null && sesRendus[i].forceRenderingOff == montres)
                    sesRendus[i].forceRenderingOff = !montres;
        }

        /// <summary>
        /// Builds a unit-radius disc in the local XY plane and gives it a cloned soft VFX material.
        /// Nothing is built if MateriauDeZoneDisponible finds no material. The zone starts disabled
        /// and is added to rendus once.
        /// </summary>
        void MonterLaZoneFactice(Character corps, Transform parent)
        {
            Material materiau = MateriauDeZoneDisponible();
            if (materiau == null) return;

            // The disc has 49 vertices: the centre at index 0 and 48 rim points. It has 48 fan
            // triangles, each made of three indices.
            Vector3[] coins = new Vector3[49];
            Vector2[] uv = new Vector2[49];
            Color[] couleurs = new Color[49];
            int[] faces = new int[48 * 3];
            coins[0] = Vector3.zero;
            uv[0] = new Vector2(0.5f, 0.5f);
            // The centre alpha of 0.35 and the rim alpha of 0.85 give a vertex-colour gradient
            // that brightens toward the edge.
            couleurs[0] = new Color(1f, 1f, 1f, 0.35f);
            for (int i = 0; i < 48; i++)
            {
                float angle = i * Mathf.PI * 2f / 48f;
                coins[i + 1] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                // The UVs map the unit circle into the 0..1 square, centred on (0.5, 0.5).
                uv[i + 1] = new Vector2(0.5f + 0.5f * Mathf.Cos(angle), 0.5f + 0.5f * Mathf.Sin(angle));
                couleurs[i + 1] = new Color(1f, 1f, 1f, 0.85f);
                faces[i * 3] = 0;
                faces[i * 3 + 1] = i + 1;
                // The modulo closes the fan. For i=47 the triangle is (0, 48, 1), joining the last
                // rim point back to the first.
                faces[i * 3 + 2] = ((i + 1) % 48) + 1;
            }
            maillageDeLaZone = new Mesh
            {
                name = "ZoneFactice",
                hideFlags = HideFlags.DontSave,
                vertices = coins,
                uv = uv,
                colors = couleurs,
                triangles = faces
            };
            objetsDeLaScene.Add(maillageDeLaZone);

            zoneFactice = new GameObject("ZoneFactice", typeof(MeshFilter), typeof(MeshRenderer))
            {
                hideFlags = HideFlags.DontSave,
                layer = corps.gameObject.layer
            };
            zoneFactice.transform.SetParent(parent, false);
            // The zone takes the world rotation mondeDuJeuDeLaVitrine, so it lies in the game's
            // floor plane whatever the parent's rotation.
            zoneFactice.transform.rotation = mondeDuJeuDeLaVitrine;

            MeshFilter filtre = zoneFactice.GetComponent<MeshFilter>();
            filtre.sharedMesh = maillageDeLaZone;
            renduDeLaZone = filtre.GetComponent<MeshRenderer>();

            materiauDeLaZone = new Material(materiau) { name = "ZoneFactice", hideFlags = HideFlags.DontSave };
            foreach (string nomTexture in new[] { "_MainTex", "_BaseMap" })
                if (materiauDeLaZone.HasProperty(nomTexture))
                    materiauDeLaZone.SetTexture(nomTexture, null);
            // The render queue starts from the source material's queue and is lowered to the
            // lowest queue found on any renderer of an explosion kit piece. It then drops one
            // below that and is floored at 2501, which keeps it in Unity's transparent range. For
            // example, a source at 3000 with an explosion at 2800 gives 2799, while an explosion
            // at 2450 gives 2501.
            int plusBasSurUnKitDeLaCachette = materiau.renderQueue;
            for (int k = 0; k < piecesDuKit.Length; k++)
                if (piecesDuKit[k] != null && KitDEvenements.EstUneExplosion(evenementsDuKit[k]))
                    foreach (Renderer rendu in piecesDuKit[k].GetComponentsInChildren<Renderer>(true))
                        if (rendu.sharedMaterial != null)
                            plusBasSurUnKitDeLaCachette = Mathf.Min(plusBasSurUnKitDeLaCachette, rendu.sharedMaterial.renderQueue);
            materiauDeLaZone.renderQueue = Mathf.Max(2501, plusBasSurUnKitDeLaCachette - 1);
            // Threshold and additive values are zeroed, opacity is forced to 1, and three effect
            // keywords are disabled, so the clone draws as a plain soft disc.
            foreach (string nom in new[] { "_Seuil", "_Additif" })
                if (materiauDeLaZone.HasProperty(nom)) materiauDeLaZone.SetFloat(nom, 0f);
            if (materiauDeLaZone.HasProperty("_Opacite")) materiauDeLaZone.SetFloat("_Opacite", 1f);
            materiauDeLaZone.DisableKeyword("_EROSION");
            materiauDeLaZone.DisableKeyword("_TOON");
            materiauDeLaZone.DisableKeyword("_BORD");
            objetsDeLaScene.Add(materiauDeLaZone);

            renduDeLaZone.sharedMaterial = materiauDeLaZone;
            renduDeLaZone.shadowCastingMode = ShadowCastingMode.Off;
            // The zone stays hidden until a step enables it; SortirDeLEtape disables it again on
            // every step change.
            renduDeLaZone.enabled = false;
            if (rendus.Contains(renduDeLaZone) == false) rendus.Add(renduDeLaZone);
            objetsDeLaScene.Add(zoneFactice);
        }

        /// <summary>
        /// Looks first in the kit pieces in order, then in instance, for a particle material using
        /// one of the two VFX shaders. If none is found, it lazily creates a fallback from the Doux
        /// shader, with render queue 2994. That fallback is cached in materiauDouxDeBase and
        /// returns null if the shader cannot be found.
        /// </summary>
        Material MateriauDeZoneDisponible()
        {
            Material materiau = null;
            for (int k = 0; k < piecesDuKit.Length && materiau == null; k++)
                if (piecesDuKit[k] != null) materiau = MateriauDouxDe(piecesDuKit[k]);
            if (materiau == null && instance != null) materiau = MateriauDouxDe(instance);
            if (materiau != null) return materiau;

            if (materiauDouxDeBase == null)
            {
                Shader doux = Shader.Find("SOLVEDEX/Vfx/Doux");
                if (doux != null)
                {
                    materiauDouxDeBase = new Material(doux) { name = "ZoneFactice_Base", hideFlags = HideFlags.DontSave, renderQueue = 2994 };
                    objetsDeLaScene.Add(materiauDouxDeBase);
                }
            }
            return materiauDouxDeBase;
        }

        static Material MateriauDouxDe(GameObject piece)
        {
            // Inactive children are searched too. The first particle renderer whose shader name
            // matches either shader exactly wins.
            foreach (ParticleSystemRenderer rendu in piece.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                Material materiau = rendu.sharedMaterial;
                if (materiau != null && materiau.shader != null &&
                    (materiau.shader.name == "SOLVEDEX/Vfx/Doux" || materiau.shader.name == "SOLVEDEX/Vfx/Energie"))
                    return materiau;
            }
            return null;
        }

        /// <summary>
        /// Builds a hidden copy of the in-flight disc, tinted with the opponent colour. It returns
        /// without building if the flying renderer, its mesh, materiauDuDisque or
        /// mailleDuDisqueEnVol is missing.
        /// </summary>
        void MonterLeDisqueAdverse(Character corps, Transform parent)
        {
            MeshFilter filtreEnVol = renduDuDisqueEnVol != null ? renduDuDisqueEnVol.GetComponent<MeshFilter>() : null;
            if (filtreEnVol == null || filtreEnVol.sharedMesh == null ||
                materiauDuDisque == null || mailleDuDisqueEnVol == null) return;

            disqueAdverse = new GameObject("DisqueAdverse");
            disqueAdverse.hideFlags = HideFlags.DontSave;
            disqueAdverse.layer = corps.gameObject.layer;
            disqueAdverse.transform.SetParent(parent, false);
            // The root copies the held disc's rotation and local scale, and the child copies the
            // flying mesh node's local transform, so the copy matches the flying disc's layout.
            disqueAdverse.transform.rotation = disque.transform.rotation;
            disqueAdverse.transform.localScale = disque.transform.localScale;

            GameObject maille = new GameObject("Maillage", typeof(MeshFilter), typeof(MeshRenderer))
            {
                hideFlags = HideFlags.DontSave,
                layer = corps.gameObject.layer
            };
            maille.transform.SetParent(disqueAdverse.transform, false);
            maille.transform.localPosition = mailleDuDisqueEnVol.localPosition;
            maille.transform.localRotation = mailleDuDisqueEnVol.localRotation;
            maille.transform.localScale = mailleDuDisqueEnVol.localScale;
            maille.GetComponent<MeshFilter>().sharedMesh = filtreEnVol.sharedMesh;

            // The material is cloned from materiauSourceDuDisque when present, otherwise from
            // materiauDuDisque. Both _Color and _BaseColor are tinted, so either shader convention
            // picks up the opponent colour.
            materiauAdverse = new Material(materiauSourceDuDisque != null ? materiauSourceDuDisque : materiauDuDisque)
            {
                name = "DisqueAdverse",
                hideFlags = HideFlags.DontSave
            };
            if (materiauAdverse.HasProperty("_Color"))
                materiauAdverse.SetColor("_Color", UI2Clair.CollectionRecompenses.ApercuAdversaireCouleur);
            if (materiauAdverse.HasProperty("_BaseColor"))
                materiauAdverse.SetColor("_BaseColor", UI2Clair.CollectionRecompenses.ApercuAdversaireCouleur);

            MeshRenderer rendu = maille.GetComponent<MeshRenderer>();
            rendu.sharedMaterial = materiauAdverse;
            rendu.enabled = false;
            renduDuDisqueAdverse = rendu;
            if (rendus.Contains(rendu) == false)
                rendus.Add(rendu);
            objetsDeLaScene.Add(materiauAdverse);
            objetsDeLaScene.Add(disqueAdverse);
        }

        /// <summary>
        /// La hauteur de la scène. On prend la valeur absolue de l’échelle : le personnage miroir la porte à l’envers, et tout le calcul plus bas attend une hauteur positive.
        /// </summary>
        float HauteurDeLaScene()
        {
            Character modele = modeleMonte;
            // For example, a mirrored model with scale.x of -1.5 gives 1.5 times SommetDuCrane.
            // Without a model the height is a fixed 200.
            return modele != null ? UI2CreatureSommet.SommetDuCrane * Mathf.Abs(modele.transform.localScale.x) : 200f;
        }

        float BordDroitDeLaScene(Vector3 pieds, float h)
        {
            float bas, haut;
            // When IntervalleLibre succeeds for the vertical span from the feet up to height h,
            // its upper bound is returned. Otherwise the edge is the feet x plus
            // RayonDExplosionEnVitrine times h.
            if (IntervalleLibre(pieds.y, pieds.y + h, out bas, out haut)) return haut;
            return pieds.x + UI2ApercuDeRecompense.RayonDExplosionEnVitrine * h;
        }

        /// <summary>
        /// Un point du milieu de la vitrine exprimé dans le monde.
        /// </summary>
        Vector3 VersLeMonde(Vector3 local)
        {
            Transform parent = modeleMonte != null ? modeleMonte.transform.parent : null;
            // With no mounted model or parent, the point is returned unchanged.
            return parent != null ? parent.TransformPoint(local) : local;
        }

        /// <summary>
        /// L’inverse : le point du monde ramené dans le repère du milieu de la vitrine, pour comparer avec la place où le modèle vit.
        /// </summary>
        Vector3 VersLaBoite(Vector3 monde)
        {
            Transform parent = modeleMonte != null ? modeleMonte.transform.parent : null;
            return parent != null ? parent.InverseTransformPoint(monde) : monde;
        }


        float RayonDuDisque()
        {
            Character modele = modeleMonte;
            // The radius scales with the absolute model scale. For example, scale.x of 1.33 gives
            // 0.7125. Without a model the radius is 20.
            return modele != null ? 0.7125f * Mathf.Abs(modele.transform.localScale.x) / 1.33f : 20f;
        }

        /// <summary>
        /// Le centre réel du disque en main : la maille, puis le point de main du modèle s’il n’y a pas encore de disque monté.
        /// </summary>
        Vector3 PointDeLaMain()
        {
            if (disqueTenu != null) return disqueTenu.transform.position;
            Character modele = modeleMonte;
            // The fallbacks run in order: the right-hand joint, then the model's own position,
            // then the world origin.
            return modele != null && modele.rightHandJoint != null ? modele.rightHandJoint.position : modele != null ? modele.transform.position : Vector3.zero;
        }


        /// <summary>
        /// Quadratic Bezier through control c; s is not clamped. For example, s=0.5 gives 0.25a +
        /// 0.5c + 0.25b.
        /// </summary>
        static Vector3 Bezier(Vector3 a, Vector3 c, Vector3 b, float s)
        {
            float miX = 1f - s;
            return miX * miX * a + 2f * miX * s * c + s * s * b;
        }

        /// <summary>
        /// Maps the time t onto a looping programme. The cycle is floor(t / cycleDuDisque), and the
        /// step is the first one whose end lies past the local time; the last step absorbs any
        /// overflow. For example, with cycleDuDisque 4, t=9.5 and steps ending at 1, 3 and 4, the
        /// cycle is 2, the local time is 1.5 and the index is 1. With three steps, passage is then
        /// 2*3+1 = 7.
        /// </summary>
        void AvancerLaSceneDuDisque(float t)
        {
            Character modele = Modele();
            if (modele == null || disque == null || programmeDuDisque.Length == 0) return;

            int cycle = Mathf.FloorToInt(t / cycleDuDisque);
            float local = t - cycle * cycleDuDisque;
            int index = 0;
            while (index < programmeDuDisque.Length - 1 && local >= programmeDuDisque[index].debut + programmeDuDisque[index].duree) index++;
            int passage = cycle * programmeDuDisque.Length + index;

            TenirLAnimateurDuDisque();

            Vector3 repos = PlaceDeReposDuCorps(modele);

            // passage grows across cycles, so replaying the same step index in the next cycle
            // still counts as a new pass. That resets the step bit flags, clears the catch time,
            // and first tears down the previous step.
            if (passage != passageDuDisque)
            {
                SortirDeLEtape(modele);
                passageDuDisque = passage;
                etapeDuDisque = index;
                faitsDeLEtape = 0;
                instantDuRattrapage = -1f;
                dernierTourDuKit = passage;
            }

            var etape = programmeDuDisque[index];
            // e is the time since the current step began; scene methods and catch tracking both
            // measure against it.
            float e = local - etape.debut;
            float h = HauteurDeLaScene();
            switch (etape.scene)
            {
                case SceneDuDisque.Lancer:
                    SceneDuLancer(modele, repos, h, e, true);
                    break;

                case SceneDuDisque.Ko:
                case SceneDuDisque.Mort:
                    SceneDuKo(modele, repos, h, e, etape);
                    break;

                case SceneDuDisque.Explosion:
                    SceneDeLExplosion(modele, repos, h, e, etape);
                    break;

                case SceneDuDisque.Teleport:
                    SceneDuTeleport(modele, repos, h, e, etape);
                    break;
                case SceneDuDisque.Leurre:
                    SceneDuLeurre(modele, repos, h, e, etape);
                    break;
                case SceneDuDisque.Telekinesie:
                    SceneDeLaTelekinesie(modele, repos, h, e, etape);
                    break;
                case SceneDuDisque.Bouclier:
                    SceneDuBouclier(modele, repos, h, e, etape);
                    break;
            }

            SuivreLeRattrapage(e);
        }

        /// <summary>
        /// The first call captures the model's local position as its rest. After that, a local
        /// position different from the last value this code wrote means something else moved the
        /// model, so the new position becomes the rest.
        /// </summary>
        Vector3 PlaceDeReposDuCorps(Character m)
        {
            if (!modeleDeplace) { reposDuModele = m.transform.localPosition; positionEcrite = reposDuModele; modeleDeplace = true; }
            else if (m.transform.localPosition != positionEcrite) { reposDuModele = m.transform.localPosition; positionEcrite = reposDuModele; }
            return reposDuModele;
        }

        void DeplacerLaCreature(Character m, Vector3 decalage)
        {
            // positionEcrite records the written value, so PlaceDeReposDuCorps does not take this
            // move for an outside one. The plinth is told it is displaced only when the offset is
            // longer than 0.01.
            positionEcrite = reposDuModele + decalage;
            if (m.transform.localPosition != positionEcrite) m.transform.localPosition = positionEcrite;
            TenirLeSocle(decalage.sqrMagnitude > 0.0001f, reposDuModele);
        }

        /// <summary>
        /// Undoes everything a step may have turned on. It stops and clears every particle system
        /// and trail, hides kit meshes, the frozen copies, the zone and the opponent disc, and puts
        /// the model back at rest. It then returns the disc to the hand, hidden from flight.
        /// </summary>
        void SortirDeLEtape(Character m)
        {
            for (int k = 0; k < piecesDuKit.Length; k++)
            {
                ArreterEtVider(systemesDuKit[k], traineesDuKit[k]);
                MontrerLesMaillages(k, false);
            }
            ArreterEtVider(systemesDeLEclat, traineesDeLEclat);
            ArreterEtVider(systemesDeLEtincelle, traineesDeLEtincelle);
            if (instance != null)
                ArreterEtVider(systemesDeLInstance, traineesDeLInstance);
            emissionDuVol = false;
            MontrerLesRendus(rendusDeLaCible, false);
            MontrerLesRendus(rendusDuDouble, false);
            if (renduDeLaZone != null) renduDeLaZone.enabled = false;
            if (renduDuDisqueAdverse != null) renduDuDisqueAdverse.enabled = false;
            CacherLeCorps(false);
            if (m != null && modeleDeplace) DeplacerLaCreature(m, Vector3.zero);
            PoserLeRappel(false);
            PoserLaVisibiliteDuDisque(false);
            PoserLeDisqueEnMain(true);
        }

        /// <summary>
        /// faitsDeLEtape bits record one-shot events in a step: 1 for the throw verb, 2 for the
        /// start of flight, and 8 for the catch. Before launch, the flying disc is kept at the hand
        /// and false is returned. With the verb, flight starts 0.03 later, so for example with
        /// lance 0.4, v=0.41 fires the verb and v=0.43 starts the flight.
        /// </summary>
        bool Lancer(float v, float lance, bool avecLeVerbe)
        {
            if (v >= lance && (faitsDeLEtape & 1) == 0)
            {
                faitsDeLEtape |= 1;
                if (avecLeVerbe) LancerLeVerbe(IdLancer, animateurALancer);
            }
            float depart = lance + (avecLeVerbe ? 0.03f : 0f);
            if (v < depart)
            {
                if ((faitsDeLEtape & 2) == 0 && !emissionDuVol)
                    PoserLeDisqueEnVol(PointDeLaMain(), 0f);
                return false;
            }
            if ((faitsDeLEtape & 2) == 0)
            {
                faitsDeLEtape |= 2;
                // departDuVol is fixed at the hand position on the first frame of flight, and it
                // is the starting point that flight curves use.
                departDuVol = PointDeLaMain();
                PoserLeDisqueEnMain(false);
                PoserLaVisibiliteDuDisque(true);
                PoserLEmissionDuVol(true);
            }
            return true;
        }

        /// <summary>
        /// Runs once per step, guarded by bit 8. It puts the disc back in the hand, stops flight
        /// emission and recall, and plays the catch piece at the hand while recording when it
        /// happened.
        /// </summary>
        void Rattraper(float v)
        {
            if ((faitsDeLEtape & 8) != 0) return;
            faitsDeLEtape |= 8;
            PoserLaVisibiliteDuDisque(false);
            PoserLEmissionDuVol(false);
            PoserLeRappel(false);
            PoserLeDisqueEnMain(true);
            if (pieceDuRattrapage >= 0 && piecesDuKit[pieceDuRattrapage] != null)
            {
                JouerLaPiece(pieceDuRattrapage, PointDeLaMain(), vueDeLaVitrine);
                instantDuRattrapage = v;
            }
        }

        /// <summary>
        /// For 0.8 of step time after a catch, the catch piece follows the hand; after that,
        /// tracking stops. A step change also ends it, because the catch time is reset to -1.
        /// </summary>
        void SuivreLeRattrapage(float v)
        {
            if (instantDuRattrapage < 0f || pieceDuRattrapage < 0 || piecesDuKit[pieceDuRattrapage] == null) return;
            if (v - instantDuRattrapage > 0.8f)
            {
                instantDuRattrapage = -1f;
                return;
            }
            piecesDuKit[pieceDuRattrapage].transform.position = PointDeLaMain();
        }

        /// <summary>
        /// Cubic Bezier from depart back to the hand, eased with SmoothStep. The hand is pushed out
        /// so its box z is at least 0.1h past rest, and both controls sit 0.9h out. For example,
        /// with h=200 the second control is at rest x-130, y+156, z+180.
        /// </summary>
        Vector3 PointDuRetour(Vector3 depart, Vector3 repos, float h, float s)
        {
            Vector3 main = PointDeLaMain();
            Vector3 mainDansLaBoite = VersLaBoite(main);
            if (mainDansLaBoite.z < repos.z + 0.1f * h)
                main = VersLeMonde(new Vector3(mainDansLaBoite.x, mainDansLaBoite.y, repos.z + 0.1f * h));
            Vector3 departDansLaBoite = VersLaBoite(depart);
            Vector3 premierAppui = VersLeMonde(new Vector3(departDansLaBoite.x, departDansLaBoite.y + 0.1f * h, repos.z + 0.9f * h));
            Vector3 secondAppui = VersLeMonde(new Vector3(repos.x - 0.65f * h, repos.y + 0.78f * h, repos.z + 0.9f * h));
            float u = Mathf.SmoothStep(0f, 1f, s);
            float reste = 1f - u;
            return reste * reste * reste * depart + 3f * u * reste * reste * premierAppui + 3f * u * u * reste * secondAppui + u * u * u * main;
        }

        static Vector3 PointDuVol(Vector3 depart, Vector3 arrivee, float hauteurDeCloche, Vector3 haut, float s)
        {
            // The apex control is raised by hauteurDeCloche along haut, but the curve itself peaks
            // at half of that, because at s=0.5 it gives the midpoint plus 0.5 times the raise.
            Vector3 sommet = 0.5f * (depart + arrivee) + haut * hauteurDeCloche;
            return Bezier(depart, sommet, arrivee, s);
        }

        /// <summary>
        /// The throw direction sens is +1 when the arrival's box x is at or past the model. A start
        /// already at least 0.2h ahead in that direction gets the plain arc. Otherwise a cubic
        /// curve swings 0.9h out in z and 0.9h to the side before landing. For example, with h=200
        /// the threshold is 40.
        /// </summary>
        Vector3 PointDuLancer(Vector3 depart, Vector3 arrivee, float hauteurDeCloche, float h, float s)
        {
            Character modele = modeleMonte;
            if (modele == null) return PointDuVol(depart, arrivee, hauteurDeCloche, HautDuMonde(), s);

            Vector3 place = modele.transform.localPosition;
            Vector3 departDansLaBoite = VersLaBoite(depart);
            float sens = VersLaBoite(arrivee).x >= place.x ? 1f : -1f;
            if ((departDansLaBoite.x - place.x) * sens >= 0.2f * h)
                return PointDuVol(depart, arrivee, hauteurDeCloche, HautDuMonde(), s);

            Vector3 premierAppui = VersLeMonde(new Vector3(departDansLaBoite.x, departDansLaBoite.y + 0.1f * h, place.z + 0.9f * h));
            Vector3 secondAppui = VersLeMonde(new Vector3(place.x + sens * 0.9f * h, place.y + 0.6f * h, place.z + 0.9f * h));
            // Unlike the return curve, the parameter is only clamped, not eased.
            float u = Mathf.Clamp01(s);
            float reste = 1f - u;
            return reste * reste * reste * depart + 3f * u * reste * reste * premierAppui + 3f * u * u * reste * secondAppui + u * u * u * arrivee;
        }

        Vector3 HautDuMonde()
        {
            Transform parent = modeleMonte != null ? modeleMonte.transform.parent : null;
            return parent != null ? parent.up : Vector3.up;
        }

        float EchelleDeLaBoite()
        {
            Transform parent = modeleMonte != null ? modeleMonte.transform.parent : null;
            // The absolute value keeps a mirrored parent from giving a negative scale; without a
            // parent the scale is 1.
            return parent != null ? Mathf.Abs(parent.lossyScale.y) : 1f;
        }

        Quaternion DansLaVitrine(Quaternion rotationDuJeu)
        {
            // Left multiplication applies the game rotation first and the showcase rotation after
            // it.
            return mondeDuJeuDeLaVitrine * rotationDuJeu;
        }

        Vector2 DansLeSolDuJeu(Vector3 directionMonde)
        {
            // The direction is taken into the game frame and its z is dropped before normalising.
            // Below a length of 0.001 the direction is ill-defined, so Vector2.right is returned.
            Vector3 dansLeJeu = Quaternion.Inverse(mondeDuJeuDeLaVitrine) * directionMonde;
            Vector2 plan = new Vector2(dansLeJeu.x, dansLeJeu.y);
            return plan.sqrMagnitude > 1e-06f ? plan.normalized : Vector2.right;
        }
    }
}
