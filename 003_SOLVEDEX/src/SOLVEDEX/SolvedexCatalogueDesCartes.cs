using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

namespace SOLVEDEX
{
    /// <summary>
    /// Le catalogue des cartes publié avec le contenu (adresse « catalogue/cartes ») : par carte son
    /// id de réseau, sa clé, sa scène, son niveau, sa présence dans la rotation et ses noms.
    /// </summary>
    public sealed class SolvedexCatalogueDesCartes : ScriptableObject
    {
        [Serializable]
        public sealed class Entree
        {
            public int id;
            public string cle;
            public string cheminDeScene;
            public UnityEngine.Object niveau;
            public bool rotation;
            public string nomAnglais;
            public string nomFrancais;
        }

        public List<Entree> entrees = new List<Entree>();

        /// <summary>
        /// Les cartes dans l'ordre de leurs ids. Une entrée sans chemin de scène prend celui de son
        /// niveau.
        /// </summary>
        public IReadOnlyList<CarteDuCatalogue> Cartes()
        {
            var cartes = new List<CarteDuCatalogue>(entrees == null ? 0 : entrees.Count);
            if (entrees == null)
                return cartes;
            for (int i = 0; i < entrees.Count; i++)
            {
                Entree entree = entrees[i];
                if (entree == null)
                    continue;
                string chemin = !string.IsNullOrEmpty(entree.cheminDeScene)
                    ? entree.cheminDeScene
                    : (entree.niveau as LevelAsset) != null ? ((LevelAsset)entree.niveau).path : null;
                cartes.Add(new CarteDuCatalogue(entree.id, entree.cle, chemin, entree.rotation, entree.nomAnglais, entree.nomFrancais));
            }
            cartes.Sort((a, b) => a.Id.CompareTo(b.Id));
            return cartes;
        }
    }
}
