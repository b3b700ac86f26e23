using System.IO;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Cosmetics
{
    public class CosmeticGardeDuBordTests
    {
        static CosmeticGardeDuBord.Table Table(string porteur, float facteur)
        {
            var table = CosmeticGardeDuBord.Table.Vide();
            var p = new CosmeticGardeDuBord.Porteur { cle = porteur, depart = 0.25f };
            p.empreinte.sommets = 812; p.empreinte.rayon = 0.31f; p.empreinte.cap = new Vector3(0f, 1.2f, 0.1f);
            p.pieces["cowboy"] = new CosmeticGardeDuBord.Piece { cle = "cowboy", calotte = 0.12f, facteur = facteur };
            table.porteurs[porteur] = p;
            return table;
        }

        [Fact]
        public void AWrittenTableReadsBackAndMountsButNotTwiceForOneCarrierNorUnderAnotherRule()
        {
            var lue = CosmeticGardeDuBord.Lire(CosmeticGardeDuBord.Ecrire(Table("studio:t5-fizz", 0.8f)));
            var p = lue.porteurs["studio:t5-fizz"];
            Assert.Equal((812, 0.31f, 1.2f, 0.25f), (p.empreinte.sommets, p.empreinte.rayon, p.empreinte.cap.y, p.depart));
            Assert.Equal(0.8f, p.pieces["cowboy"].facteur);
            try
            {
                Assert.True(CosmeticGardeDuBord.MonterUneTable("t5-a", lue));
                Assert.False(CosmeticGardeDuBord.MonterUneTable("t5-b", Table("studio:t5-fizz", 0.5f)));
                Assert.Contains("porteur-deja-couvert", CosmeticGardeDuBord.DerniereRaison);

                var autreRegle = Table("studio:t5-autre", 0.5f);
                autreRegle.regle = "v0";
                Assert.False(CosmeticGardeDuBord.MonterUneTable("t5-b", autreRegle));
            }
            finally
            {
                CosmeticGardeDuBord.MonterUneTable("t5-a", null);
            }
        }

        [Theory]
        [InlineData(new byte[0])]
        [InlineData(new byte[] { (byte)'B', (byte)'B', (byte)'B', (byte)'P', (byte)'R', (byte)'C', (byte)'H', 0, 1, 0, 0, 0 })]
        public void BytesThatAreNotAGuardFileAreRefused(byte[] octets)
        {
            Assert.Throws<InvalidDataException>(() => CosmeticGardeDuBord.Lire(octets));
        }
    }
}
