using System;
using System.Collections.Generic;
using SOLVEDEX.UI2;
using UnityEngine.UI;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2GalerieVuesTests : System.IDisposable
    {
        private readonly BancDesVues banc = new BancDesVues();

        public void Dispose()
        {
            banc.Dispose();
            UI2Galerie.ResetForTests();
        }

        private static UI2Galerie.Fiche Fiche(string id, string auteur) => new UI2Galerie.Fiche
        {
            descripteur = new UI2ContenuDescripteur { id = id }, sorte = UI2Galerie.Sorte.Piece, auteur = auteur, version = 1,
            emplacement = UI2CreationContrat.Emplacement.Chapeaux, recuDExposition = "recu-1",
        };

        // A service that keeps each read pending until the test answers it.
        private sealed class GalerieEnAttente : UI2Galerie.IGalerie
        {
            public readonly List<UI2Galerie.Demande> Demandes = new List<UI2Galerie.Demande>();
            public readonly List<Action<UI2Galerie.Page>> Reponses = new List<Action<UI2Galerie.Page>>();
            public bool Disponible => true;
            public string Indisponibilite => string.Empty;
            public bool TriPopulairesServi => true;
            public void Lister(UI2Galerie.Demande demande, Action<UI2Galerie.Page> fini) { Demandes.Add(demande); Reponses.Add(fini); }
            public void Signaler(string clef, UI2Galerie.Rapport rapport, Action<UI2Creation.Reponse> fini) { }
        }

        // A filter picked while a page is still being read is fetched once that read answers.
        [Fact]
        public void UnFiltreChoisiPendantUneLectureEstLu()
        {
            var service = new GalerieEnAttente();
            UI2Galerie.Service = service;
            UI2Galerie.Relire();
            UI2Galerie.Filtrer(UI2Galerie.FiltreChapeaux);

            service.Reponses[0](new UI2Galerie.Page { succes = true, fiches = new List<UI2Galerie.Fiche>(), page = 0, pages = 1 });

            Assert.Equal(2, service.Demandes.Count);
            Assert.Equal(UI2Galerie.FiltreChapeaux, service.Demandes[1].filtre);
        }

        // A gallery entry opens in its own view, signed by its author, and the view closes on Close.
        [Fact]
        public void LaVueDUneCreationDitSonAuteur()
        {
            var galerie = new UI2Galerie.GalerieLocale();
            galerie.Poser(Fiche("cos_gal_0001", "Lea"), 1);
            UI2Galerie.Service = galerie;
            UI2Galerie.Relire();
            var ecran = banc.Installer<UI2GalleryViewModal>(UI2GalleryViewModal.CatalogName);

            Assert.True(UI2GalleryViewModal.Montrer("cos_gal_0001"));
            banc.Tourner();

            Assert.True(ecran.IsOpen);
            Assert.Equal("by Lea", ecran.auteur.text);
            Assert.Empty(banc.Erreurs);
            ecran.boutonFermer.GetComponent<Button>().onClick.Invoke();
            banc.Tourner(() => !ecran.IsOpen);
            Assert.False(ecran.IsOpen);
        }

        // Reporting a creation names its author and keeps the reason the player picks.
        [Fact]
        public void LeSignalementGardeLeMotifChoisi()
        {
            var ecran = banc.Installer<UI2SignalerCreationModal>(UI2SignalerCreationModal.CatalogName);

            Assert.True(UI2SignalerCreationModal.Montrer(Fiche("cos_gal_0002", "Lea")));
            banc.Tourner();
            Assert.Equal("by Lea", ecran.auteurSujet.text);

            ecran.motifs[5].GetComponent<Button>().onClick.Invoke();
            banc.Tourner();
            Assert.Equal(UI2Signalement.MotifAutre, ecran.MotifChoisi);
            Assert.Empty(banc.Erreurs);
        }
    }
}
