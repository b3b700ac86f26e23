using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Cosmetics
{
    public class CosmeticPerchoirPrecuitTests
    {
        [Fact]
        public void ABakedPerchFileBindsOnlyToTheSlugAndBodyItWasBakedFor()
        {
            var porteur = new GameObject("HermesCast_t5");
            porteur.AddComponent<CosmeticAnchors>().hatFitRadius = 0.2f;
            var corps = new GameObject("Corps");
            corps.transform.SetParent(porteur.transform);
            corps.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { vertices = new Vector3[12], triangles = new[] { 0, 1, 2, 3, 4, 5 } };
            try
            {
                Assert.True(CosmeticPerchoirPrecuit.EmpreinteDuPorteur.De(porteur, out var empreinte, out _, out _));
                var enregistrements = new List<CosmeticPerchoirPrecuit.Enregistrement>
                {
                    new CosmeticPerchoirPrecuit.Enregistrement { nature = CosmeticPerchoirPrecuit.Nature.Perchoir, apex = Vector3.up, cellule = 0.01f, demi = 1, hauteurs = new float[9], demiFin = 0, fin = new[] { 0.5f } },
                    new CosmeticPerchoirPrecuit.Enregistrement { nature = CosmeticPerchoirPrecuit.Nature.CarteBrute, poseSauvee = true, cellule = 0.02f, cote = 2, hauteurs = new[] { 1f, 2f, 3f, 4f } },
                };
                var lu = CosmeticPerchoirPrecuit.Lire(CosmeticPerchoirPrecuit.Ecrire("t5", empreinte, enregistrements));
                Assert.Equal(new[] { 1f, 2f, 3f, 4f }, lu.enregistrements[1].hauteurs);
                Assert.True(lu.enregistrements[1].poseSauvee);

                Assert.True(CosmeticPerchoirPrecuit.Lier("t5", porteur, lu));
                Assert.False(CosmeticPerchoirPrecuit.Lier("autre", porteur, lu));
                Assert.Contains("slug t5", CosmeticPerchoirPrecuit.DernierRefus);
                porteur.GetComponent<CosmeticAnchors>().hatFitRadius = 0.25f;
                Assert.False(CosmeticPerchoirPrecuit.Lier("t5", porteur, lu));
                Assert.Contains("porteur changé", CosmeticPerchoirPrecuit.DernierRefus);
            }
            finally
            {
                Object.DestroyImmediate(porteur);
            }
        }

        [Fact]
        public void ARawMapThatIsNotSquareIsRefused()
        {
            var carte = new CosmeticPerchoirPrecuit.Enregistrement { nature = CosmeticPerchoirPrecuit.Nature.CarteBrute, cote = 2, hauteurs = new float[3] };
            var octets = CosmeticPerchoirPrecuit.Ecrire("t5", default, new[] { carte });
            Assert.Throws<System.IO.InvalidDataException>(() => CosmeticPerchoirPrecuit.Lire(octets));
        }
    }
}
