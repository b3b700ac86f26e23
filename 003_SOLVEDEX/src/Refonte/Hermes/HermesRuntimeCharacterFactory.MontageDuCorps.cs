using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using GLTFast;

namespace Refonte.Hermes
{
    public static partial class HermesRuntimeCharacterFactory
    {
        /// <summary>
        /// Le montage du corps sur le châssis du donneur : corps ajusté et skinné sur l'échine,
        /// gags (tranche, galette), extrémités alignées et teintes, ancres cosmétiques et visage,
        /// puis Character câblé et basculé en HermesCharacter. Sans refus, <c>gabarit.Ok</c> passe à vrai.
        /// </summary>
        private static async Task Construire(Gabarit gabarit, HermesRuntimeDonorTemplate donor,
            HermesRuntimeCompilerCore.CharacterPackage package, HermesRuntimeCompilerCore.SourceMesh source,
            GameObject racine, HermesFabricationInvisible invisible, Action<float> progression)
        {
            Action<string> journal = ligne => gabarit.Journal.Add(ligne);
            Action<string, double> mesurer = (nom, secondes) => NoterSegment(gabarit, nom, secondes);
            IDeferAgent agent = invisible;
            string slug = package.slug;

            // Châssis du donneur, instancié sous la racine encore inactive.
            var operation = donor.InstancierLeChassisAsync(racine.transform);
            while (!operation.isDone) await BreakPoint(agent);
            GameObject chassis = donor.FinirLeChassis(operation.Result);
            EtatDeGagParDefaut(chassis);
            Transform modele = ModeleDuDonneur(chassis.transform);
            Transform noeudDuCorps = FindDeep(modele != null ? modele : chassis.transform, donor.BodyRendererName);
            var corps = noeudDuCorps != null ? noeudDuCorps.GetComponent<SkinnedMeshRenderer>() : null;
            var character = chassis.GetComponentInChildren<CharacterPlayer>(true);
            var animateur = modele != null ? modele.GetComponent<Animator>() : null;
            Transform hanches = FindDeep(chassis.transform, HermesRuntimeCosmeticAssembly.SymmetryJointName);
            if (corps == null || character == null || animateur == null || hanches == null || character.hatJoint == null)
            {
                Refuser(gabarit, "donneur-incomplet", "corps, CharacterPlayer, Animator, hanches ou hatJoint absent du châssis");
                return;
            }
            Transform tete = character.hatJoint.parent != null ? character.hatJoint.parent : character.hatJoint;
            Transform[] echine = Echine(hanches, tete);
            if (echine == null)
            {
                Refuser(gabarit, "donneur-incomplet", "la tête n'est pas sous les hanches du rig");
                return;
            }
            HermesRuntimeBodyPasses.SnapshotFabricationPose(chassis.transform);
            float azimut = HermesRuntimeCosmeticAssembly.MeasureDonorGazeAzimuth(
                FindDeep(chassis.transform, "Avo_Faceplate"), hanches, journal);
            progression?.Invoke(0.3f);

            // Corps : ajusté à l'enveloppe du donneur, skinné le long de l'échine.
            Bounds enveloppe = HermesRuntimeBodyPasses.MeasureDonorEnvelope(corps, journal);
            var ajuste = await HermesRuntimeBodyPasses.BuildFittedBodyAsync(source, enveloppe, slug, journal, agent, mesurer);
            Mesh maillage = ajuste.mesh;
            gabarit.Posseder(maillage);
            Material materiau = source.material;
            corps.sharedMaterial = materiau;
            await HermesRuntimeBodyPasses.ApplyCanonicalSkinAsync(maillage, corps, echine, journal, agent, mesurer);
            await HermesRuntimeCosmeticAssembly.CenterChassisLaterallyAsync(maillage, corps.transform, hanches, journal, agent, mesurer);
            progression?.Invoke(0.45f);

            // Gags : tranche et galette.
            var tranches = await HermesRuntimeBodyPasses.BuildSliceGagsAsync(chassis, corps, echine, materiau, slug, journal, agent, mesurer);
            gabarit.Posseder(tranches.bottomMesh);
            gabarit.Posseder(tranches.topMesh);
            gabarit.Posseder(tranches.capMaterial);
            var galette = await HermesRuntimeBodyPasses.BuildSquishGagAsync(chassis, corps, materiau, slug, journal, agent, mesurer);
            gabarit.Posseder(galette.PancakeMesh);
            HermesRuntimeBodyPasses.RetirerLeSkinDuPancakeStatique(galette.PancakeMesh, journal);
            HermesRuntimeBodyPasses.RecenterAndTransplantDebris(chassis, donor.SliceReference, "donneur", journal);
            progression?.Invoke(0.6f);

            // Extrémités : alignées au corps au repos, puis teintes de la couleur d'identité.
            AnimationClip repos = ResolveIdleClip(animateur);
            var extremites = await HermesRuntimeBodyPasses.AlignDonorExtremitiesAsync(chassis, animateur, repos, maillage, corps, echine,
                RuntimeSampleClip, 0f, null, journal, agent, mesurer, slug);
            if (extremites != null) foreach (var m in extremites) gabarit.Posseder(m);
            Color identite = await HermesExtremityTint.ComputeIdentityColorAsync(source.albedo, agent, mesurer);
            var teinte = await HermesExtremityTint.TintDonorExtremitiesAsync(chassis, identite, slug, gabarit.Journal, agent, mesurer);
            gabarit.Posseder(teinte.Item1);
            gabarit.Posseder(teinte.Item2);
            progression?.Invoke(0.75f);

            // Ancres cosmétiques et visage.
            var assemblage = await HermesRuntimeCosmeticAssembly.AssembleAsync(chassis, corps, tete, character.hatJoint,
                character.hatJoint.rotation, FindDeep(chassis.transform, donor.DeadFaceNodeName), package.faceAnchor, azimut,
                slug, journal, agent, mesurer);
            gabarit.Posseder(assemblage.deadFaceMesh);
            gabarit.Posseder(assemblage.faceMaterial);
            if (assemblage.face != null) gabarit.Posseder(assemblage.face.FaceMesh);
            progression?.Invoke(0.9f);

            // Character : câblé sur le nouveau corps, puis basculé en HermesCharacter.
            string ecart = ConfigurerLeCharacter(character, chassis, corps, tranches, galette.Renderer, materiau, identite,
                donor.GameplayController, donor.UiController, journal);
            if (ecart != null)
            {
                Refuser(gabarit, "character-incomplet", ecart);
                return;
            }
            var hermes = RemplacerParHermesCharacter(character, journal);
            if (hermes == null)
            {
                Refuser(gabarit, "bascule-hermes-impossible", "HermesCharacter non ajouté au châssis");
                return;
            }
            await HermesExtremityTint.AppliquerLaCouleurPrincipaleAsync(chassis, gabarit.Journal, agent, mesurer);
            HermesRuntimeBodyPasses.RestoreFabricationPose(chassis.transform);

            gabarit.Character = hermes;
            gabarit.Anchors = assemblage.anchors;
            gabarit.HatFitRadius = assemblage.hatFitRadius;
            gabarit.SommetsBruts = maillage.vertexCount;
            gabarit.SommetsSoudes = CompterLesSommetsSoudes(maillage);
            gabarit.Triangles = CompterLesTriangles(maillage);
            gabarit.Ok = true;
        }

        /// <summary>La chaîne des hanches à la tête, du bas vers le haut ; null si la tête n'en descend pas.</summary>
        static Transform[] Echine(Transform hanches, Transform tete)
        {
            var chaine = new List<Transform>();
            for (Transform t = tete; t != null; t = t.parent)
            {
                chaine.Add(t);
                if (t == hanches)
                {
                    chaine.Reverse();
                    return chaine.ToArray();
                }
            }
            return null;
        }
    }
}
