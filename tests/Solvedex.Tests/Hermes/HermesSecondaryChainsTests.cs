using System.Collections.Generic;
using Refonte.Hermes;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Hermes
{
    public class HermesSecondaryChainsTests
    {
        [Fact]
        public void OnlyTheEarAboveTheCoreAndTheArmOutOfItsBandStandOut()
        {
            var sommets = new List<Vector3>();
            // A core column of radius 0.2 around the y axis, from 0 to 1.
            for (int h = 0; h <= 20; h++)
                for (int a = 0; a < 8; a++)
                {
                    float angle = a * Mathf.PI / 4f;
                    sommets.Add(new Vector3(0.2f * Mathf.Cos(angle), h / 20f, 0.2f * Mathf.Sin(angle)));
                }
            int oreille = sommets.Count; sommets.Add(new Vector3(0f, 1.3f, 0f));
            int bras = sommets.Count; sommets.Add(new Vector3(0.6f, 0.5f, 0f));
            bool[] saillies = HermesSecondaryChains.ComputeProtrusionCandidates(sommets.ToArray(), Vector3.zero, Vector3.up, 1f);
            for (int i = 0; i < saillies.Length; i++)
                Assert.Equal(i == oreille || i == bras, saillies[i]);
        }

        [Fact]
        public void ASpringChainKeepsEachBoneAtItsRestOffsetWhenItStarts()
        {
            var racine = new GameObject("Queue0");
            try
            {
                var milieu = new GameObject("Queue1");
                milieu.transform.SetParent(racine.transform, false);
                milieu.transform.localPosition = new Vector3(0f, 0.2f, 0f);
                var bout = new GameObject("Queue2");
                bout.transform.SetParent(milieu.transform, false);
                bout.transform.localPosition = new Vector3(0f, 0.3f, 0f);
                var ressort = racine.AddComponent<CreatureSpringChain>();
                ressort.chain = new[] { racine.transform, milieu.transform, bout.transform };
                ressort.Init();
                Assert.Equal(new Vector3(0f, 0.2f, 0f), milieu.transform.localPosition);
                Assert.Equal(new Vector3(0f, 0.3f, 0f), bout.transform.localPosition);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(racine);
            }
        }
    }
}
